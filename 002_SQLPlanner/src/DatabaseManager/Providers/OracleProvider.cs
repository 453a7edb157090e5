/*
 * Implements the Oracle side of the ADO provider base. It builds a TNS-descriptor connection
 * string and lists schemas, tables, views, procedures and columns from the ALL_* dictionary views.
 * It fetches object DDL through DBMS_METADATA, and hands diagram and lineage SQL to base-class
 * helpers. Owner and object names are upper-cased before binding. Explain and tuning both write a
 * plan under a fresh statement id, read it back on the same open connection, and delete those plan
 * rows in a finally block.
 */
using System.Data.Common;
using System.Text;
using DatabaseManager.Core;

namespace DatabaseManager.Providers;

/// <summary>Oracle — Oracle.ManagedDataAccess.Client (pure managed, no Oracle Client needed).
/// Databases = schemas (users).</summary>
public class OracleProvider : AdoProviderBase
{
    public OracleProvider(ConnectionInfo info) : base(info) { }

    protected override IList<string> SplitStatements(string script) => SqlScriptSplitter.SplitOracle(script);

    /// <summary>
    /// The factory is looked up by invariant name, with the assembly-qualified factory type name
    /// passed alongside it.
    /// </summary>
    protected override DbProviderFactory Factory { get =>
        DbFactoryResolver.Get("Oracle.ManagedDataAccess.Client",
            "Oracle.ManagedDataAccess.Client.OracleClientFactory, Oracle.ManagedDataAccess"); }

    protected override string BuildConnectionString(string databaseName)
    {
        // The service name is taken from DefaultDatabase, not from the databaseName argument.
        var service = _info.DefaultDatabase;
        // An explicit port wins; otherwise TLS uses 2484 and plain TCP 1521, so a null Port with
        // UseEncryption on gives 2484.
        int port = _info.Port ?? (_info.UseEncryption ? 2484 : 1521);

        // Full TNS descriptor — protocol TCP normally, TCPS for TLS, with SSL server DN match on.
        var proto = _info.UseEncryption ? "TCPS" : "TCP";
        // With host H, port 1521 and service S this yields
        // (DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=H)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=S)));
        // the SECURITY clause is added only for TCPS.
        string t = $"(DESCRIPTION=(ADDRESS=(PROTOCOL={proto})(HOST={_info.Host})(PORT={port}))" +
                   $"(CONNECT_DATA=(SERVICE_NAME={service}))" +
                   (_info.UseEncryption ? "(SECURITY=(SSL_SERVER_DN_MATCH=TRUE))" : "") + ")";

        var pwd = new StringBuilder();
        // AppendKeyValuePair quotes the password when needed, so a semicolon or quote inside it
        // cannot split the connection string; a null password becomes empty.
        DbConnectionStringBuilder.AppendKeyValuePair(pwd, "Password", _info.Password ?? "");
        // The builder already holds the full "Password=..." pair, so its text is inserted as is
        // between the other keys.
        return $"Data Source={t};User Id={_info.Username};{pwd};" +

               $"Connection Timeout=15;Max Pool Size={DbTuning.MaxPoolSize};";
    }

    // ---------------------------------------------------------------

    public override List<DatabaseObject> GetDatabases() =>
        Query1(null, "SELECT username FROM all_users ORDER BY username", "Database");

    /// <summary>
    /// A null database name binds an empty string, which Oracle treats as NULL, so no owner matches
    /// and no rows come back.
    /// </summary>
    public override List<DatabaseObject> GetTables(string databaseName) =>
        Query1(null, "SELECT table_name FROM all_tables WHERE owner = :o ORDER BY table_name", "Table",
               new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } });

    public override List<DatabaseObject> GetViews(string databaseName) =>
        Query1(null, "SELECT view_name FROM all_views WHERE owner = :o ORDER BY view_name", "View",
               new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } });

    public override List<DatabaseObject> GetProcedures(string databaseName) =>
        Query1(null, "SELECT object_name FROM all_procedures WHERE owner = :o AND object_type = 'PROCEDURE' "
                    + "ORDER BY object_name", "Procedure",
               new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } });

    /// <summary>
    /// Ordering by column_id returns columns in their defined order; the table name is reduced by
    /// LastPart and upper-cased to match the dictionary.
    /// </summary>
    public override List<TableColumn> GetColumns(string databaseName, string tableName) =>
        Columns(null, "SELECT column_name, data_type FROM all_tab_columns WHERE owner = :o AND table_name = :t "
                     + "ORDER BY column_id", new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() },
              { ":t", LastPart(tableName).ToUpper() } });

    // ---------------------------------------------------------------
    // Script — DBMS_METADATA.GET_DDL, with index DDL appended for tables

    private static readonly Dictionary<string, string> OraTypes = new(StringComparer.Ordinal)
    {
        ["MaterializedView"] = "MATERIALIZED_VIEW",
        ["DbLink"]           = "DB_LINK",
        ["Package"]          = "PACKAGE",
        ["Type"]             = "TYPE",
    };

    /// <summary>
    /// Always returns text: either the DDL, a placeholder when none is found, or the exception
    /// message prefixed with "--".
    /// </summary>
    public override string GetObjectScript(string databaseName, string objectName, string objectType)
    {
        try
        {
            var owner = (databaseName ?? "").ToUpper();
            // DbLink names are passed whole; every other type goes through LastPart first.
            var name  = objectType == "DbLink" ? objectName : LastPart(objectName);
            // Known app type names map through OraTypes (e.g. "DbLink" to "DB_LINK"); others are
            // upper-cased ("View" to "VIEW"), and a null type becomes "TABLE".
            objectType = objectType != null && OraTypes.TryGetValue(objectType, out var t) ? t : (objectType ?? "TABLE").ToUpper();
            var sb = new StringBuilder();
            using var conn = OpenConnection();
            object? ddl = null;

            // A mixed-case name is tried exactly first, then upper-cased; an all-upper name is
            // tried once. A failure on the exact try is swallowed by the catch filter, but a
            // failure on the upper-case try reaches the outer catch.
            foreach (var candidate in name == name.ToUpper() ? new[] { name } : new[] { name, name.ToUpper() })
            {
                try
                {
                    using var cmd = NewCommand(conn);
                    cmd.CommandText = "SELECT DBMS_METADATA.GET_DDL(:typ, :name, :owner) FROM dual";
                    AddParam(cmd, ":typ", objectType);
                    AddParam(cmd, ":name", candidate);
                    AddParam(cmd, ":owner", owner);
                    ddl = cmd.ExecuteScalar();
                    // The matching spelling is kept so the index lookup below uses the same case.
                    name = candidate;
                    break;
                }
                catch when (candidate != name.ToUpper()) { }
            }

            // A NULL result from GET_DDL gives the placeholder instead of an empty script.
            if (ddl == null || ddl == DBNull.Value) return "-- definition not available";
            sb.Append(ddl.ToString()!.Trim());

            // Tables: index DDL gets appended separately (constraint-backed indexes excluded)
            if ((objectType ?? "").Equals("Table", StringComparison.OrdinalIgnoreCase))
            {
                // objectType is upper-case by now, so "TABLE" matches case-insensitively. Index
                // failures are swallowed so the table DDL is still returned.
                try
                {
                    using var cmd = NewCommand(conn);
                    // Indexes whose name equals one of the table's constraint names are skipped,
                    // which leaves out indexes created for primary or unique keys.
                    cmd.CommandText = "SELECT DBMS_METADATA.GET_DDL('INDEX', index_name, owner) FROM all_indexes "
                                     + "WHERE table_owner = :o AND table_name = :t "
                                     + "AND index_name NOT IN (SELECT constraint_name FROM all_constraints WHERE owner = :o2 AND table_name = :t2)";
                    // Owner and name are each bound twice, once per placeholder, because the
                    // subquery uses its own :o2 and :t2 names.
                    AddParam(cmd, ":o", owner); AddParam(cmd, ":t", name); AddParam(cmd, ":o2", owner); AddParam(cmd, ":t2", name);
                    using var r = cmd.ExecuteReader();
                    bool first = true;
                    while (r.Read())
                    {
                        if (!r.IsDBNull(0))
                        {
                            // The "-- Indexes" header is written once, before the first non-null
                            // index DDL, so a table without extra indexes gets no header.
                            if (first) { sb.Append("\n\n-- Indexes"); first = false; }
                            sb.Append('\n').Append(r.GetValue(0).ToString()!.Trim());
                        }
                    }
                }
                catch { }
            }
            return sb.ToString();
        }
        catch (Exception ex) { return "-- " + ex.Message; }
    }

    // ---------------------------------------------------------------

    public override DiagramResult GetDatabaseDiagram(string databaseName)
    {
        var owner = (databaseName ?? "").ToUpper();

        // Builds display types: VARCHAR2 with data_length 50 gives VARCHAR2(50), and NUMBER with
        // precision 10 and no scale gives NUMBER(10,0). The last column is '1' for primary-key
        // columns and '0' otherwise.
        const string colSql =
            @"SELECT tc.table_name, tc.column_name,
                    tc.data_type || CASE
                      WHEN tc.data_type IN ('VARCHAR2','CHAR','NVARCHAR2','NCHAR','RAW') THEN '(' || tc.data_length || ')'
                      WHEN tc.data_type = 'NUMBER' AND tc.data_precision IS NOT NULL
                        THEN '(' || tc.data_precision || ',' || NVL(tc.data_scale,0) || ')'
                      ELSE '' END,
                    CASE WHEN pkc.column_name IS NOT NULL THEN '1' ELSE '0' END
               FROM all_tab_columns tc
               LEFT JOIN (SELECT acc.table_name, acc.column_name
                          FROM all_constraints ac
                          JOIN all_cons_columns acc ON acc.constraint_name=ac.constraint_name AND acc.owner=ac.owner
                          WHERE ac.constraint_type='P' AND ac.owner=:o) pkc
                 ON pkc.table_name=tc.table_name AND pkc.column_name=tc.column_name
               WHERE tc.owner=:o
               ORDER BY tc.table_name, tc.column_id";

        // Pairs each foreign-key column with the referenced column at the same position, so
        // composite keys map column to column.
        const string relSql =
            @"SELECT ac.table_name, acc.column_name, rac.table_name, racc.column_name
                FROM all_constraints ac
                JOIN all_cons_columns acc ON acc.constraint_name=ac.constraint_name AND acc.owner=ac.owner
                JOIN all_constraints rac  ON rac.constraint_name=ac.r_constraint_name AND rac.owner=ac.r_owner
                JOIN all_cons_columns racc ON racc.constraint_name=rac.constraint_name AND racc.owner=rac.owner
                                          AND racc.position=acc.position
               WHERE ac.constraint_type='R' AND ac.owner=:o";

        // Both queries take only the owner; colSql uses :o twice under one parameter.
        return BuildDiagram(null, colSql, new Dictionary<string, object> { { ":o", owner } },
                            relSql, new Dictionary<string, object> { { ":o", owner } });
    }

    // ---------------------------------------------------------------
    // Lineage — from/to object via ALL_DEPENDENCIES (owner+name pairs)

    public override Core.LineageResult GetObjectLineage(string databaseName, string objectName)
    {
        var owner = (databaseName ?? "").ToUpper();
        // Only the last name part is used, upper-cased, to match ALL_DEPENDENCIES.
        var name  = LastPart(objectName).ToUpper();

        // outSql finds what the object depends on; inSql finds the objects that depend on it.
        const string outSql = "SELECT DISTINCT referenced_owner, referenced_name FROM all_dependencies "
                            + "WHERE owner=:o AND name=:n AND referenced_name IS NOT NULL";
        const string inSql  = "SELECT DISTINCT owner, name FROM all_dependencies "
                            + "WHERE referenced_owner=:o AND referenced_name=:n";

        return BuildLineage(null, outSql, inSql, new Dictionary<string, object> { { ":o", owner }, { ":n", name } });
    }

    // ---------------------------------------------------------------

    public override ExplainResult ExplainPlan(string databaseName, string query)
    {
        // Any failure is stored in ErrorMessage, and the partly filled result is still returned.
        var res = new ExplainResult();
        try
        {
            using var conn = OpenConnection();
            var sid = ExplainInto(conn, query);
            // The finally block removes this statement id's plan rows even when reading the plan
            // throws.
            try
            {
                using (var cmd = NewCommand(conn))
                {
                    // The TYPICAL format gives the standard text plan; GetTuningPlan asks for ALL
                    // instead.
                    cmd.CommandText = "SELECT plan_table_output FROM TABLE(DBMS_XPLAN.DISPLAY('PLAN_TABLE', :sid, 'TYPICAL'))";
                    AddParam(cmd, ":sid", sid);
                    using var r = cmd.ExecuteReader();
                    AdoProviderBase.ReadExplain(r, res);
                }
                // Tree stays null if the plan_table rows cannot be read.
                res.Tree = ReadPlanTree(conn, sid);
            }
            finally { DeletePlan(conn, sid); }
        }
        catch (Exception ex) { res.ErrorMessage = ex.Message; }
        return res;
    }

    public override TuningPlan GetTuningPlan(string databaseName, string query, bool actual)
    {
        var res = new TuningPlan { Format = "oracle-text" };
        try
        {
            using var conn = OpenConnection();
            var sid = ExplainInto(conn, query);
            try
            {
                var sb = new StringBuilder();
                using (var cmd = NewCommand(conn))
                {
                    cmd.CommandText = "SELECT plan_table_output FROM TABLE(DBMS_XPLAN.DISPLAY('PLAN_TABLE', :sid, 'ALL'))";
                    AddParam(cmd, ":sid", sid);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) sb.AppendLine(r.IsDBNull(0) ? "" : r.GetValue(0).ToString());
                }
                res.Raw = sb.ToString();
                res.Tree = ReadPlanTree(conn, sid);
            }
            finally { DeletePlan(conn, sid); }
        }
        catch (Exception ex) { res.ErrorMessage = ex.Message; }
        return res;
    }

    private string ExplainInto(DbConnection conn, string query)
    {
        // The id is "SQLP" plus 24 upper-case hex digits, 28 characters in all, and unique per
        // call, so concurrent plans in plan_table do not mix.
        var sid = "SQLP" + Guid.NewGuid().ToString("N")[..24].ToUpperInvariant();
        using (var cmd = NewCommand(conn))
        {
            // The id holds only letters and digits, so it can be written directly inside the
            // quotes.
            cmd.CommandText = "EXPLAIN PLAN SET STATEMENT_ID = '" + sid + "' FOR " + query;
            cmd.ExecuteNonQuery();
        }
        return sid;
    }

    private Core.PlanTree? ReadPlanTree(DbConnection conn, string sid)
    {
        try
        {
            var rows = new List<IDictionary<string, object?>>();
            using (var cmd = NewCommand(conn))
            {
                cmd.CommandText = "SELECT id, parent_id, operation, options, object_owner, object_name, "
                                + "object_type, object_alias, object_node, cost, cardinality, bytes, time, "
                                + "cpu_cost, io_cost, temp_space, access_predicates, filter_predicates, "
                                + "partition_start, partition_stop, distribution, other_tag, optimizer, "
                                + "qblock_name, search_columns, projection, other "
                                + "FROM plan_table WHERE statement_id = :sid ORDER BY id";
                AddParam(cmd, ":sid", sid);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Column names are upper-cased and the dictionary ignores case, so lookups by
                    // "COST" or "cost" both work; NULL values are stored as null.
                    var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < r.FieldCount; i++)
                        d[r.GetName(i).ToUpperInvariant()] = r.IsDBNull(i) ? null : r.GetValue(i);
                    rows.Add(d);
                }
            }
            // Rows arrive ordered by id, so each parent row precedes its children.
            return PlanTreeBuilder.FromOracleRows(rows);
        }
        catch { return null; }
    }

    /// <summary>
    /// Errors are ignored, so a failed cleanup never replaces the plan result or the original
    /// exception.
    /// </summary>
    private void DeletePlan(DbConnection conn, string sid)
    {
        try
        {
            using var cmd = NewCommand(conn);
            cmd.CommandText = "DELETE FROM plan_table WHERE statement_id = :sid";
            AddParam(cmd, ":sid", sid);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }
}
