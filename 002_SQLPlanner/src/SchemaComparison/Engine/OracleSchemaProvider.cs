/*
 * Reads one Oracle schema (a database user) into a SchemaModel and runs generated sync scripts
 * against a target. ReadSchema opens a single connection and calls the private readers in a fixed
 * order. ReadTables fills the shared _byName map, and every table-bound reader (columns, indexes,
 * keys, checks) attaches its rows through Find. Because of that, tables must be read first, and
 * indexes must exist before MarkPrimaryKeys flags them. Script text comes from
 * OracleScriptGenerator. ExecuteScript and ExecuteScriptSafe cut the script with SplitOracle and
 * run the pieces one at a time on their own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace SchemaComparison.Engine;

/// <summary>
/// Oracle provider. A database in Oracle is a schema (user), so the database
/// list is all non-system users. The Oracle.ManagedDataAccess driver is loaded
/// through its provider factory.
/// </summary>
public class OracleSchemaProvider : ISchemaProvider
{
    /// <summary>
    /// Usernames are upper-cased before an exact lookup in this array, and any match is hidden from
    /// ListDatabases. A name not listed here, even a system-like one, is still shown.
    /// </summary>
    private static readonly string[] SystemSchemas = new[]
    {
        "SYS","SYSTEM","OUTLN","XDB","CTXSYS","MDSYS","DBSNMP","APPQOSSYS","DVSYS",
        "LBACSYS","ORDSYS","ORDDATA","ORDPLUGINS","SI_INFORMTN_SCHEMA","WMSYS","OLAPSYS",
        "GSMADMIN_INTERNAL","AUDSYS","DIP","ORACLE_OCM","REMOTE_SCHEDULER_AGENT",
        "SYSBACKUP","SYSDG","SYSKM","SYSRAC","GGSYS","ANONYMOUS","APEX_PUBLIC_USER",
        "FLOWS_FILES","PUBLIC"
    };

    public DbPlatform Platform => DbPlatform.Oracle;

    /// <summary>
    /// Called on every Open, so the factory is resolved through DbFactoryLoader each time a
    /// connection is made.
    /// </summary>
    private static System.Data.Common.DbProviderFactory Factory()
    {
        return DbFactoryLoader.Load(new[] { "Oracle.ManagedDataAccess" },
            "Oracle.ManagedDataAccess.Client.OracleClientFactory", "Oracle");
    }

    /// <summary>Builds an Oracle connection string. Supports both legacy host:port/service_name
    /// and full DESCRIPTION format for TCPS/SSL connections.</summary>
    public string BuildConnectionString(ConnectionInfo c)
    {
        // Parse 'host:port/service_name' format (e.g. 'server1:1521/ORCLPDB1')
        string host = c.Server ?? "";
        // Splits "host[:port]/service". For "server1:1521/ORCLPDB1" this gives serviceName
        // "ORCLPDB1" and host "server1:1521". Without a slash, serviceName stays empty and the
        // whole Server value is used unchanged further down.
        string serviceName = "";
        int slashIdx = host.IndexOf('/');
        if (slashIdx >= 0)
        {
            serviceName = host.Substring(slashIdx + 1);
            host = host.Substring(0, slashIdx);
        }
        int hostPort = 0;
        int colonIdx = host.LastIndexOf(':');
        // The port is stripped only when a service name was found. If the text after the last
        // colon is not numeric, TryParse leaves hostPort at 0 and host keeps that text. For
        // "server1:1521" this leaves host "server1" and hostPort 1521.
        if (serviceName.Length > 0 && colonIdx >= 0 && int.TryParse(host.Substring(colonIdx + 1), out hostPort))
            host = host.Substring(0, colonIdx);

        // Only the normalized modes Require and VerifyFull switch to TCPS. Any other mode builds a
        // plain TCP data source.
        bool useTcps = c.NormalizedSslMode == "Require" || c.NormalizedSslMode == "VerifyFull";

        string dataSource;
        if (serviceName.Length > 0 && useTcps)
        {
            // Full DESCRIPTION format for TCPS
            int tcpsPort = hostPort > 0 ? hostPort : (c.Port > 0 ? c.Port : 2484);
            // With host server1, port 2484, service ORCLPDB1 and VerifyFull, this yields a
            // descriptor ending in SSL_SERVER_DN_MATCH=YES. Under Require the same descriptor
            // carries NO, so server DN matching is turned off.
            dataSource = "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCPS)(HOST=" + host + ")(PORT=" + tcpsPort + "))" +
                         "(CONNECT_DATA=(SERVICE_NAME=" + serviceName + "))" +
                         "(SECURITY=(SSL_SERVER_DN_MATCH=" + (c.NormalizedSslMode == "VerifyFull" ? "YES" : "NO") + ")))";
        }
        else if (serviceName.Length > 0)
        {
            // Legacy format: host:port/service_name (standard TCP)
            int tcpPort = hostPort > 0 ? hostPort : (c.Port > 0 ? c.Port : 1521);
            // Same precedence as the TCPS branch, but falling back to 1521. "server1/ORCLPDB1"
            // with c.Port 0 becomes "server1:1521/ORCLPDB1".
            dataSource = host + ":" + tcpPort + "/" + serviceName;
        }
        else
        {
            // SID format or SID-based EZ Connect
            dataSource = c.Server;
        }

        // The builder quotes values that contain separators such as ';' or '=', so such characters
        // in a password do not split the connection string. A timeout of zero or below becomes 30
        // seconds.
        var b = new System.Data.Common.DbConnectionStringBuilder();
        b["Data Source"] = dataSource;
        b["User Id"] = c.UserName ?? "";
        b["Password"] = c.Password ?? "";
        b["Connection Timeout"] = c.ConnectTimeoutSeconds > 0 ? c.ConnectTimeoutSeconds : 30;
        return b.ConnectionString;
    }

    /// <summary>
    /// The returned connection is already open, and the caller owns and disposes it. Every public
    /// operation in this class opens its own.
    /// </summary>
    private System.Data.Common.DbConnection Open(ConnectionInfo c)
    {
        var conn = Factory().CreateConnection();
        conn.ConnectionString = BuildConnectionString(c);
        conn.Open();
        return conn;
    }

    private static System.Data.Common.DbCommand Cmd(System.Data.Common.DbConnection conn, string sql)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A CommandTimeout of 0 means the command never times out. Catalog queries over large
        // schemas and long scripts are therefore not cut off.
        cmd.CommandTimeout = 0;
        return cmd;
    }

    /// <summary>Configures long fetch on a command so view/package/trigger source in LONG
    /// columns is not truncated. Set via reflection so an older driver without the
    /// property keeps working (truncation only).</summary>
    private static void EnableLongFetch(System.Data.Common.DbCommand cmd)
    {
        // InitialLONGFetchSize is looked up on the command's runtime type because DbCommand does
        // not declare it. -1 asks for the whole LONG value. If the property is missing, read-only
        // or throws, the command keeps its default fetch size.
        var p = cmd.GetType().GetProperty("InitialLONGFetchSize");
        if (p != null && p.CanWrite) { try { p.SetValue(cmd, -1, null); } catch { } }
    }

    public void TestConnection(ConnectionInfo connection)
    {
        // Succeeds silently. Any failure to open or to run the query propagates to the caller as
        // an exception.
        using var conn = Open(connection);
        using var cmd = Cmd(conn, "SELECT 1 FROM dual");
        cmd.ExecuteScalar();
    }

    public List<string> ListDatabases(ConnectionInfo connection)
    {
        var list = new List<string>();
        using var conn = Open(connection);
        // Lists every user visible in all_users, already sorted by the query. Names are compared
        // upper-cased against SystemSchemas, but the original spelling is returned.
        using var cmd = Cmd(conn, "SELECT username FROM all_users ORDER BY username");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string name = r.GetString(0);
            if (Array.IndexOf(SystemSchemas, name.ToUpperInvariant()) < 0)
                list.Add(name);
        }
        return list;
    }

    public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
    {
        var model = new SchemaModel { DatabaseName = connection.Database };
        // The owner string from DbRead.Lit is spliced directly into the text of every catalog
        // query below. _byName is cleared because it is instance state and would otherwise still
        // resolve tables from an earlier read.
        string owner = DbRead.Lit(connection.Database);
        _byName.Clear();

        using var conn = Open(connection);
        // Each step reports 0 of -1 before it starts, and some report the real count once it is
        // known.
        options.ReportProgress("Reading tables", 0, -1);
        ReadTables(conn, owner, model);
        options.ReportProgress("Tables", model.Tables.Count, model.Tables.Count);
        options.ReportProgress("Reading columns", 0, -1);
        ReadColumns(conn, owner, model);
        options.ReportProgress("Reading indexes & keys", 0, -1);
        ReadIndexes(conn, owner, model);
        // Must follow ReadIndexes: it only flags IndexModel entries that already exist and creates
        // none.
        MarkPrimaryKeys(conn, owner, model);
        ReadForeignKeys(conn, owner, model);
        ReadCheckConstraints(conn, owner, model);
        options.ReportProgress("Reading sequences", 0, -1);
        ReadSequences(conn, owner, model);
        options.ReportProgress("Sequences", model.Sequences.Count, model.Sequences.Count);
        options.ReportProgress("Reading synonyms", 0, -1);
        ReadSynonyms(conn, owner, model);
        options.ReportProgress("Synonyms", model.Synonyms.Count, model.Synonyms.Count);
        ReadViews(conn, owner, model);
        options.ReportProgress("Reading code objects", 0, -1);
        ReadSource(conn, owner, model);          // procedures, functions, triggers
        // Materialized views and packages are read only when their kind is included. All other
        // kinds are always read.
        if (options.IsKindIncluded(DbObjectKind.MaterializedView))
            ReadMaterializedViews(conn, owner, model);
        if (options.IsKindIncluded(DbObjectKind.Package))
            ReadPackages(conn, owner, model);    // ALL_SOURCE holds the package body too
        // Runs last so the tables and their columns already exist to receive descriptions.
        ReadComments(conn, owner, model);
        return model;
    }

    private void ReadComments(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        try
        {
            // Rows are matched by lower-cased TABLE_NAME against model.Tables. Comments on views
            // or on anything not in the model are skipped.
            using (var cmd = Cmd(conn, "SELECT TABLE_NAME, COMMENTS FROM ALL_TAB_COMMENTS WHERE OWNER = '" + owner.Replace("'", "''") + "' AND COMMENTS IS NOT NULL"))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string t = r.GetString(0).ToLowerInvariant();
                    if (model.Tables.ContainsKey(t))
                        model.Tables[t].Description = r.IsDBNull(1) ? null : r.GetString(1);
                }
            }

            using (var cmd = Cmd(conn, "SELECT TABLE_NAME, COLUMN_NAME, COMMENTS FROM ALL_COL_COMMENTS WHERE OWNER = '" + owner.Replace("'", "''") + "' AND COMMENTS IS NOT NULL"))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string t = r.GetString(0).ToLowerInvariant();
                    if (!model.Tables.ContainsKey(t)) continue;
                    string cname = r.GetString(1);
                    // Linear, case-insensitive search through the table's columns. The first
                    // column with a matching name takes the comment.
                    foreach (var col in model.Tables[t].Columns)
                        if (string.Equals(col.Name, cname, StringComparison.OrdinalIgnoreCase))
                        {
                            col.Description = r.IsDBNull(2) ? null : r.GetString(2);
                            break;
                        }
                }
            }
        }
        catch (Exception ex) { model.ReadWarnings.Add("Table/column comments could not be read (" + ex.Message + "). Comparison continues without them."); }
    }

    // ---------- tables / columns ----------

    private void ReadTables(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // all_tables also lists the container tables of materialized views. These are filtered out
        // so the same object is not reported both as a table and as a materialized view.
        using var cmd = Cmd(conn, "SELECT table_name FROM all_tables WHERE owner='" + owner + "'" +
            " AND table_name NOT IN (SELECT mview_name FROM all_mviews WHERE owner='" + owner + "') ORDER BY table_name");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Schema is left empty, so objects read from this schema are unqualified. _byName is
            // keyed by the raw table name and ignores case.
            var t = new TableModel { Schema = "", Name = r.GetString(0) };
            model.Tables[t.QualifiedName.ToLowerInvariant()] = t;
            _byName[t.Name] = t;
        }
    }

    private void ReadColumns(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // The first query asks for identity_column. If Oracle answers with ORA-00904 naming
        // IDENTITY_COLUMN, the same query is rerun without that column and no column is marked
        // identity. Any other error propagates.
        bool idAvailable = true;
        System.Data.Common.DbCommand cmd;
        System.Data.Common.DbDataReader r;
        try
        {
            cmd = Cmd(conn, "SELECT table_name, column_name, column_id, data_type, data_length, data_precision, " +
                "data_scale, char_length, nullable, identity_column, virtual_column, data_default " +
                "FROM all_tab_cols WHERE owner='" + owner + "' AND hidden_column='NO' ORDER BY table_name, column_id");
            // DATA_DEFAULT is a LONG column, so without long fetch the default or virtual-column
            // expression could come back truncated.
            EnableLongFetch(cmd);
            r = cmd.ExecuteReader();
        }
        catch (DbException ex) when (ex.Message.IndexOf("ORA-00904", StringComparison.OrdinalIgnoreCase) >= 0
            && ex.Message.IndexOf("IDENTITY_COLUMN", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            idAvailable = false;
            cmd = Cmd(conn, "SELECT table_name, column_name, column_id, data_type, data_length, data_precision, " +
                "data_scale, char_length, nullable, virtual_column, data_default " +
                "FROM all_tab_cols WHERE owner='" + owner + "' AND hidden_column='NO' ORDER BY table_name, column_id");
            EnableLongFetch(cmd);
            r = cmd.ExecuteReader();
        }

        // cmd and r are declared outside the try so that whichever pair succeeded is disposed
        // here.
        using (cmd)
        using (r)
        {
            while (r.Read())
            {
                var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
                // all_tab_cols also returns columns of views and of objects left out by
                // ReadTables. Find returns null for those rows, so they are skipped.
                if (t == null) continue;
                // For a virtual column, DATA_DEFAULT holds the generating expression rather than a
                // default value.
                bool computed = string.Equals(DbRead.Str(r, "VIRTUAL_COLUMN"), "YES", StringComparison.OrdinalIgnoreCase);
                string dataDef = TrimDefault(DbRead.Str(r, "DATA_DEFAULT"));
                var col = new ColumnModel
                {
                    Name = DbRead.Str(r, "COLUMN_NAME"),
                    OrdinalPosition = DbRead.Int(r, "COLUMN_ID"),
                    DataType = BuildOracleType(DbRead.Str(r, "DATA_TYPE"), DbRead.Int(r, "DATA_LENGTH"),
                        r.IsDBNull(r.GetOrdinal("DATA_PRECISION")) ? -1 : DbRead.Int(r, "DATA_PRECISION"),
                        r.IsDBNull(r.GetOrdinal("DATA_SCALE")) ? -1 : DbRead.Int(r, "DATA_SCALE"),
                        DbRead.Int(r, "CHAR_LENGTH")),
                    IsNullable = string.Equals(DbRead.Str(r, "NULLABLE"), "Y", StringComparison.OrdinalIgnoreCase),
                    IsIdentity = idAvailable && string.Equals(DbRead.Str(r, "IDENTITY_COLUMN"), "YES", StringComparison.OrdinalIgnoreCase)
                };
                // A virtual column stores its expression as ComputedDefinition. For an identity
                // column the default is not recorded, and any other non-empty default becomes
                // DefaultDefinition.
                if (computed) { col.IsComputed = true; col.ComputedDefinition = dataDef; }
                else if (!col.IsIdentity && !string.IsNullOrEmpty(dataDef)) col.DefaultDefinition = dataDef;
                t.Columns.Add(col);
            }
        }
    }

    // ---------- indexes / keys ----------

    private void ReadIndexes(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // Returns one row per index column, ordered so that FindOrAddIndex gathers each index and
        // its KeyColumns arrive in position order. Both index and table must belong to owner, so a
        // primary-key index owned by another schema is not read.
        using var cmd = Cmd(conn,
            "SELECT ic.table_name, ic.index_name, i.uniqueness, ic.column_name, ic.column_position, ic.descend, " +
            "e.column_expression " +
            "FROM all_ind_columns ic JOIN all_indexes i ON i.owner = ic.index_owner AND i.index_name = ic.index_name " +
            "LEFT JOIN all_ind_expressions e ON e.index_owner = ic.index_owner AND e.index_name = ic.index_name AND e.column_position = ic.column_position " +
            "WHERE ic.index_owner='" + owner + "' AND ic.table_owner='" + owner + "' ORDER BY ic.table_name, ic.index_name, ic.column_position");
        EnableLongFetch(cmd);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            var idx = FindOrAddIndex(t, DbRead.Str(r, "INDEX_NAME"));
            // Reassigned on each row of the index with the same value.
            idx.IsUnique = string.Equals(DbRead.Str(r, "UNIQUENESS"), "UNIQUE", StringComparison.OrdinalIgnoreCase);
            string dir = string.Equals(DbRead.Str(r, "DESCEND"), "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC";
            string col = DbRead.Str(r, "COLUMN_NAME");
            string expr = (DbRead.Str(r, "COLUMN_EXPRESSION") ?? "").Trim();
            // Function-based and descending key columns appear under SYS_NC names, so the
            // expression text is used instead. An expression that is only a quoted identifier,
            // such as "\"NAME\"", becomes NAME. Anything else, such as UPPER("NAME"), is kept as
            // written.
            if (expr.Length > 0 && col.StartsWith("SYS_NC", StringComparison.OrdinalIgnoreCase))
            {
                var m = System.Text.RegularExpressions.Regex.Match(expr, @"^""([^""]+)""$");
                col = m.Success ? m.Groups[1].Value : expr;
            }
            // Each entry carries its direction, e.g. "NAME ASC" or "NAME DESC".
            idx.KeyColumns.Add(col + dir);
        }
    }

    private void MarkPrimaryKeys(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // index_name is the index that enforces the primary key. Constraints without one are
        // excluded by the query.
        using var cmd = Cmd(conn, "SELECT table_name, index_name FROM all_constraints WHERE owner='" + owner + "' AND constraint_type='P' AND index_name IS NOT NULL");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            string pkIdx = DbRead.Str(r, "INDEX_NAME");
            foreach (var idx in t.Indexes)
                if (string.Equals(idx.Name, pkIdx, StringComparison.OrdinalIgnoreCase)) { idx.IsPrimaryKey = true; idx.IsUnique = true; }
        }
    }

    private void ReadForeignKeys(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // Referencing and referenced columns are paired on equal position, and rows are sorted by
        // position. This keeps Columns and ReferencedColumns aligned index for index inside each
        // constraint.
        using var cmd = Cmd(conn,
            "SELECT ac.constraint_name, ac.table_name, acc.column_name, acc.position, " +
            "rac.table_name AS ref_table, racc.column_name AS ref_col, ac.delete_rule " +
            "FROM all_constraints ac " +
            "JOIN all_cons_columns acc ON acc.owner = ac.owner AND acc.constraint_name = ac.constraint_name " +
            "JOIN all_constraints rac ON rac.owner = ac.r_owner AND rac.constraint_name = ac.r_constraint_name " +
            "JOIN all_cons_columns racc ON racc.owner = rac.owner AND racc.constraint_name = rac.constraint_name AND racc.position = acc.position " +
            "WHERE ac.owner='" + owner + "' AND ac.constraint_type='R' ORDER BY ac.table_name, ac.constraint_name, acc.position");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            var fk = FindOrAddForeignKey(t, DbRead.Str(r, "CONSTRAINT_NAME"));
            fk.ReferencedSchema = ""; fk.ReferencedTable = DbRead.Str(r, "REF_TABLE");
            fk.Columns.Add(DbRead.Str(r, "COLUMN_NAME")); fk.ReferencedColumns.Add(DbRead.Str(r, "REF_COL"));
            // The delete rule goes through Rule, so "SET NULL" is stored as "SET_NULL". OnUpdate
            // is set to NO_ACTION for every key.
            fk.OnDelete = Rule(DbRead.Str(r, "DELETE_RULE")); fk.OnUpdate = "NO_ACTION"; // Oracle has no ON UPDATE
        }
    }

    private void ReadCheckConstraints(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // generated='USER NAME' keeps only constraints with user-given names. An unnamed NOT NULL
        // constraint, which all_constraints also lists as type C, is therefore not read here;
        // nullability comes from ReadColumns. LONG fetch keeps SEARCH_CONDITION whole.
        using var cmd = Cmd(conn, "SELECT table_name, constraint_name, search_condition FROM all_constraints WHERE owner='" + owner + "' AND constraint_type='C' AND generated='USER NAME'");
        EnableLongFetch(cmd);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            t.CheckConstraints.Add(new CheckConstraintModel { Name = DbRead.Str(r, "CONSTRAINT_NAME"), Definition = DbRead.Str(r, "SEARCH_CONDITION") });
        }
    }

    private void ReadSequences(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        using var cmd = Cmd(conn, "SELECT sequence_name, min_value, max_value, increment_by, cycle_flag, last_number FROM all_sequences WHERE sequence_owner='" + owner + "' ORDER BY sequence_name");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // All values are kept as text, so very large MAX_VALUE figures are not converted.
            // StartValue is taken from LAST_NUMBER, the sequence's current high-water value, not
            // from the value it was first created with.
            var s = new SequenceModel
            {
                Schema = "", Name = DbRead.Str(r, "SEQUENCE_NAME"), DataType = "NUMBER",
                StartValue = DbRead.Str(r, "LAST_NUMBER"), Increment = DbRead.Str(r, "INCREMENT_BY"),
                MinValue = DbRead.Str(r, "MIN_VALUE"), MaxValue = DbRead.Str(r, "MAX_VALUE"),
                IsCycling = string.Equals(DbRead.Str(r, "CYCLE_FLAG"), "Y", StringComparison.OrdinalIgnoreCase)
            };
            model.Sequences[s.QualifiedName.ToLowerInvariant()] = s;
        }
    }

    private void ReadSynonyms(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        using var cmd = Cmd(conn, "SELECT synonym_name, table_owner, table_name, db_link FROM all_synonyms WHERE owner='" + owner + "' ORDER BY synonym_name");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // BaseObject is built as owner.object@link. The owner is added only when it differs
            // from this schema, and the link name is appended unquoted. A synonym for HR.EMP over
            // link REMOTE gives "HR"."EMP"@REMOTE.
            string obj = Quote(DbRead.Str(r, "TABLE_NAME"));
            string towner = DbRead.Str(r, "TABLE_OWNER");
            if (!string.IsNullOrEmpty(towner) && !string.Equals(towner, owner, StringComparison.OrdinalIgnoreCase))
                obj = Quote(towner) + "." + obj;
            string link = DbRead.Str(r, "DB_LINK");
            if (!string.IsNullOrEmpty(link)) obj += "@" + link;
            var syn = new SynonymModel { Schema = "", Name = DbRead.Str(r, "SYNONYM_NAME"), BaseObject = obj };
            model.Synonyms[syn.QualifiedName.ToLowerInvariant()] = syn;
        }
    }

    private void ReadViews(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // TEXT is a LONG column, which is why long fetch is enabled. A NULL text becomes an empty
        // body.
        using var cmd = Cmd(conn, "SELECT view_name, text FROM all_views WHERE owner='" + owner + "' ORDER BY view_name");
        EnableLongFetch(cmd);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string name = DbRead.Str(r, "VIEW_NAME");
            string body = DbRead.Str(r, "TEXT") ?? "";
            model.Views[name.ToLowerInvariant()] = new ModuleModel
            {
                Kind = DbObjectKind.View, Schema = "", Name = name,
                Definition = "CREATE VIEW " + Quote(name) + " AS\r\n" + body
            };
        }
    }

    private void ReadMaterializedViews(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        try
        {
            using var cmd = Cmd(conn, "SELECT MVIEW_NAME, QUERY, REFRESH_MODE, REFRESH_METHOD FROM ALL_MVIEWS WHERE OWNER='" + owner + "'");
            EnableLongFetch(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string name = DbRead.Str(r, "MVIEW_NAME");
                string body = DbRead.Str(r, "QUERY");
                string def;
                // When QUERY comes back empty, the materialized view is still added to the model
                // but with a null Definition, and a warning is recorded.
                if (string.IsNullOrEmpty(body))
                {
                    def = null;   // couldn't read the LONG text => report only
                    model.ReadWarnings.Add("Materialized view " + name + ": definition query could not be read (LONG column or permission). It is reported but skipped by the script.");
                }
                else
                {
                    string method = DbRead.Str(r, "REFRESH_METHOD");
                    // A REFRESH_METHOD of FAST gives: CREATE MATERIALIZED VIEW "MV" REFRESH FAST
                    // AS, then CRLF and the trimmed query.
                    string refresh = string.IsNullOrEmpty(method) ? "" : " REFRESH " + method;
                    def = "CREATE MATERIALIZED VIEW " + Quote(name) + refresh + " AS\r\n" + body.Trim();
                }
                model.MaterializedViews[name.ToLowerInvariant()] = new ModuleModel
                {
                    Kind = DbObjectKind.MaterializedView, Schema = "", Name = name, Definition = def
                };
            }
        }
        catch (Exception ex) { model.ReadWarnings.Add("Materialized views could not be read (" + ex.Message + ")."); }
    }

    private void ReadPackages(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // A package's TYPE in ALL_SOURCE is 'PACKAGE' (specification) and/or 'PACKAGE BODY'.
        // Group each by name and rebuild "CREATE OR REPLACE PACKAGE ..." / "... BODY ...".
        try
        {
            // Specification and body text are collected separately, keyed by package name without
            // regard to case. Lines arrive in line order and are appended with no separator, so
            // line breaks come only from the stored text.
            var spec = new Dictionary<string, System.Text.StringBuilder>(StringComparer.OrdinalIgnoreCase);
            var body = new Dictionary<string, System.Text.StringBuilder>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = Cmd(conn, "SELECT name, type, line, text FROM all_source WHERE owner='" + owner + "' AND type IN ('PACKAGE','PACKAGE BODY') ORDER BY name, type, line"))
            using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string name = DbRead.Str(r, "NAME");
                string ptype = DbRead.Str(r, "TYPE");
                var target = ptype == "PACKAGE BODY" ? body : spec;
                if (!target.ContainsKey(name)) target[name] = new System.Text.StringBuilder();
                target[name].Append(DbRead.Str(r, "TEXT"));
            }

            // Used as a set, so a package that has only a specification or only a body is still
            // emitted once.
            var names = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in spec.Keys) names[k] = true;
            foreach (var k in body.Keys) names[k] = true;

            foreach (string name in names.Keys)
            {
                var sb = new System.Text.StringBuilder();
                if (spec.ContainsKey(name) && spec[name].ToString().Trim().Length > 0)
                {
                    sb.Append("CREATE OR REPLACE ").Append(spec[name].ToString().Trim());
                    // Each part ends with a line holding only "/", which SplitOracle treats as the
                    // end of a PL/SQL unit. A package with both parts therefore splits into two
                    // statements.
                    sb.Append("\r\n/\r\n");
                }
                if (body.ContainsKey(name) && body[name].ToString().Trim().Length > 0)
                {
                    sb.Append("CREATE OR REPLACE ").Append(body[name].ToString().Trim());
                    sb.Append("\r\n/\r\n");
                }
                string d = sb.ToString().Trim();
                model.Packages[name.ToLowerInvariant()] = new ModuleModel
                {
                    Kind = DbObjectKind.Package, Schema = "", Name = name,
                    Definition = d.Length == 0 ? null : d
                };
                // If both parts are empty after trimming, the package is kept with a null
                // Definition and a warning.
                if (d.Length == 0)
                    model.ReadWarnings.Add("Package " + name + ": source could not be read (wrapped/encrypted or permission). Reported but skipped by the script.");
            }
        }
        catch (Exception ex) { model.ReadWarnings.Add("Packages could not be read (" + ex.Message + ")."); }
    }

    private void ReadSource(System.Data.Common.DbConnection conn, string owner, SchemaModel model)
    {
        // ALL_SOURCE returns the full body one line at a time
        var bodies = new Dictionary<string, System.Text.StringBuilder>(StringComparer.OrdinalIgnoreCase);
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = Cmd(conn, "SELECT name, type, line, text FROM all_source WHERE owner='" + owner + "' AND type IN ('PROCEDURE','FUNCTION','TRIGGER') ORDER BY name, type, line"))
        using (var r = cmd.ExecuteReader())
        while (r.Read())
        {
            string name = DbRead.Str(r, "NAME");
            string ptype = DbRead.Str(r, "TYPE");
            // The key joins type and name, e.g. "TRIGGER::AUDIT_T", so a trigger and a procedure
            // with the same name are kept apart.
            string key = ptype + "::" + name;
            if (!bodies.ContainsKey(key)) { bodies[key] = new System.Text.StringBuilder(); types[key] = ptype; }
            bodies[key].Append(DbRead.Str(r, "TEXT"));
        }

        foreach (var kv in bodies)
        {
            string ptype = types[kv.Key];
            // The name is recovered by skipping the type plus the two-character "::". For
            // "FUNCTION::GET_RATE" this is 8 + 2 = 10 characters, leaving "GET_RATE".
            string name = kv.Key.Substring(ptype.Length + 2);
            string src = kv.Value.ToString().Trim();
            // Objects whose source is empty are skipped without any warning.
            if (src.Length == 0) continue;
            string ddl = "CREATE OR REPLACE " + src;
            DbObjectKind kind;
            Dictionary<string, ModuleModel> dict;
            if (string.Equals(ptype, "FUNCTION", StringComparison.OrdinalIgnoreCase)) { kind = DbObjectKind.Function; dict = model.Functions; }
            else if (string.Equals(ptype, "TRIGGER", StringComparison.OrdinalIgnoreCase)) { kind = DbObjectKind.Trigger; dict = model.Triggers; }
            else { kind = DbObjectKind.StoredProcedure; dict = model.Procedures; }
            // The type decides which dictionary is filled. FUNCTION and TRIGGER have their own,
            // and everything else, which here can only be PROCEDURE, goes to Procedures.
            dict[name.ToLowerInvariant()] = new ModuleModel { Kind = kind, Schema = "", Name = name, Definition = ddl };
        }
    }

    // ---------- script & execution ----------

    public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
    {
        // A new generator is built for each call from the caller's options. The header uses a
        // default ComparisonOptions.
        return new OracleScriptGenerator(options).Generate(source, target, result);
    }

    public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
    {
        return new OracleScriptGenerator(options).GenerateUnits(source, target, result);
    }

    public string GetScriptHeader(SchemaModel source, SchemaModel target)
    {
        return new OracleScriptGenerator(new ComparisonOptions()).BuildHeader(source, target);
    }

    public void ExecuteScript(ConnectionInfo target, string script)
    {
        // The whole script is split before the connection opens. Execution stops at the first
        // failing statement, whose exception propagates, and statements that already ran remain
        // applied.
        var stmts = SplitOracle(script);
        using var conn = Open(target);
        foreach (var s in stmts)
        {
            string t = s.Trim();
            if (t.Length == 0) continue;
            using var cmd = Cmd(conn, t);
            cmd.ExecuteNonQuery();
        }
    }

    public DeploymentResult ExecuteScriptSafe(ConnectionInfo target, string script)
    {
        // Oracle performs every CREATE/DROP/ALTER as an implicit commit, so the
        // "transaction" cannot be rolled back. Run statement-by-statement (which is
        // how Oracle behaves anyway) and record where it stopped — never report a
        // rollback that did not happen.
        var result = new DeploymentResult { SupportsTransactionalDdl = false };
        // Blank pieces are dropped first so that TotalStatements and the numbers passed to LogOk
        // and LogFail count only statements that actually run.
        var stmts = new List<string>();
        foreach (var s in SplitOracle(script)) if (s.Trim().Length > 0) stmts.Add(s.Trim());
        result.TotalStatements = stmts.Count;

        using var conn = Open(target);
        int n = 0;
        try
        {
            foreach (var t in stmts)
            {
                // n is the 1-based number of the statement about to run, so inside catch it points
                // at the one that failed. With five statements and a failure on the third:
                // LogFail(3, stmts[2]) and ExecutedStatements 2. A failure to open the connection
                // happens before the try and propagates.
                n++;
                using (var cmd = Cmd(conn, t)) cmd.ExecuteNonQuery();
                result.LogOk(n, t);
            }
            result.Succeeded = true;
        }
        catch (Exception ex)
        {
            result.LogFail(n, n >= 1 && n <= stmts.Count ? stmts[n - 1] : "", ex);
            result.ExecutedStatements = n - 1;
            result.RolledBack = false;   // Oracle auto-committed everything already applied
        }
        return result;
    }

    /// <summary>Splits a sync script: PL/SQL units end at a line containing only "/",
    /// other statements at a trailing semicolon.</summary>
    public static List<string> SplitOracle(string script)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(script)) return list;

        var cur = new System.Text.StringBuilder();
        bool inPlsql = false;
        // Line endings are normalized to "\n" first so "\r\n" and "\n" scripts split the same way.
        foreach (var rawLine in script.Replace("\r\n", "\n").Split('\n'))
        {
            string line = rawLine.Trim();
            // A lone "/" closes the current chunk in either mode and resets it. An empty chunk
            // before it adds nothing.
            if (line == "/")
            {
                // a lone "/" is a unit terminator
                string done = cur.ToString().Trim();
                if (done.Length > 0) list.Add(done);
                cur.Length = 0; inPlsql = false;
                continue;
            }
            // Measured before the line is appended, so it is true only for the first line of a new
            // chunk.
            bool atStart = cur.ToString().Trim().Length == 0;
            // skip comment lines that begin a new (empty) chunk so they don't confuse detection
            if (line.StartsWith("--", StringComparison.Ordinal) && atStart)
                continue;
            cur.Append(rawLine).Append("\n");
            // The mode is decided once per chunk, from its first non-empty line.
            if (atStart && line.Length > 0) inPlsql = StartsPlsqlUnit(line);

            // a simple statement (non-PL/SQL) ends at a line ending with a semicolon
            if (!inPlsql)
            {
                // Outside PL/SQL, the first line that leaves the buffer ending in ";" closes the
                // statement, and only that final semicolon is removed. "ALTER TABLE T\nADD (C
                // NUMBER);" becomes "ALTER TABLE T\nADD (C NUMBER)". Inside PL/SQL, semicolons are
                // kept until "/".
                string current = cur.ToString().TrimEnd();
                if (current.EndsWith(";", StringComparison.Ordinal))
                {
                    string stmt = current.Substring(0, current.Length - 1).Trim();
                    if (stmt.Length > 0) list.Add(stmt);
                    cur.Length = 0;
                }
            }
        }
        // Text left without a terminator still becomes a final statement, with any trailing
        // semicolons removed.
        string tail = cur.ToString().Trim();
        if (tail.Length > 0) list.Add(tail.TrimEnd(';'));
        return list;
    }

    private static bool StartsPlsqlUnit(string firstTrimmedLine)
    {
        // Matching is done on the upper-cased line. BEGIN or DECLARE opens an anonymous block.
        string u = firstTrimmedLine.ToUpperInvariant();
        if (u.StartsWith("BEGIN") || u.StartsWith("DECLARE")) return true;
        if (!u.StartsWith("CREATE")) return false;
        // Only the first line is checked: a CREATE line whose object keyword is one of these
        // words, e.g. CREATE OR REPLACE PACKAGE BODY, opens a PL/SQL unit.
        return System.Text.RegularExpressions.Regex.IsMatch(u,
            @"^CREATE\s+(OR\s+REPLACE\s+)?((NON)?EDITIONABLE\s+)?(PROCEDURE|FUNCTION|TRIGGER|PACKAGE|TYPE)\b");
    }

    // ---------- helpers ----------

    private static string BuildOracleType(string type, int length, int precision, int scale, int charLength)
    {
        string t = (type ?? "").ToUpperInvariant();
        if (t == "VARCHAR2" || t == "NVARCHAR2" || t == "CHAR" || t == "NCHAR" || t == "VARCHAR")
        {
            int size = charLength > 0 ? charLength : length;
            return t + "(" + size + ")";
        }
        if (t == "NUMBER")
        {
            // With precision and scale both -1 the result is NUMBER. Precision -1 with scale 0
            // gives NUMBER(*,0), precision 10 with scale 0 gives NUMBER(10), and 10 and 2 give
            // NUMBER(10,2).
            if (precision < 0) return scale >= 0 ? "NUMBER(*," + scale + ")" : "NUMBER";
            if (scale <= 0) return "NUMBER(" + precision + ")";
            return "NUMBER(" + precision + "," + scale + ")";
        }
        if (t == "FLOAT")
        {
            // FLOAT with precision 126 gives FLOAT(126). A missing or zero precision gives plain
            // FLOAT.
            if (precision <= 0) return "FLOAT";
            return "FLOAT(" + precision + ")";
        }
        if (t == "RAW") return "RAW(" + length + ")";
        // Any other type name is returned upper-cased with no size attached.
        return t; // DATE, TIMESTAMP, CLOB, BLOB, LONG, XMLTYPE ...
    }

    private static string TrimDefault(string s)
    {
        // Null stays null. A default of "'N' \n" comes back as "'N'".
        if (s == null) return null;
        return s.Trim().TrimEnd('\r', '\n').Trim();
    }

    private static string Rule(string r)
    {
        // Null or empty gives NO_ACTION. Any other rule is upper-cased with spaces replaced by
        // underscores.
        if (string.IsNullOrEmpty(r)) return "NO_ACTION";
        return r.Trim().ToUpperInvariant().Replace(' ', '_');
    }

    private static string Quote(string name)
    {
        // Embedded double quotes are doubled, so My"T becomes "My""T". Null yields an empty quoted
        // identifier.
        if (name == null) return "\"\"";
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Shared per instance: it is filled by ReadTables and cleared at the start of ReadSchema.
    /// Calls to ReadSchema on one instance therefore must not overlap.
    /// </summary>
    private readonly Dictionary<string, TableModel> _byName = new Dictionary<string, TableModel>(StringComparer.OrdinalIgnoreCase);

    private TableModel Find(SchemaModel model, string table)
    {
        // A null table name is looked up as "". An unknown name returns null, and callers skip
        // that row.
        string k = table ?? "";
        return _byName.ContainsKey(k) ? _byName[k] : null;
    }

    private static IndexModel FindOrAddIndex(TableModel t, string name)
    {
        // Case-insensitive linear search. The multiple rows of one index all resolve to the same
        // IndexModel, which is created on first sight.
        foreach (var i in t.Indexes) if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        var idx = new IndexModel { Name = name }; t.Indexes.Add(idx); return idx;
    }

    private static ForeignKeyModel FindOrAddForeignKey(TableModel t, string name)
    {
        // Works the same way as FindOrAddIndex, so the per-column rows of one foreign key all
        // accumulate into a single ForeignKeyModel.
        foreach (var f in t.ForeignKeys) if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
        var fk = new ForeignKeyModel { Name = name }; t.ForeignKeys.Add(fk); return fk;
    }
}
