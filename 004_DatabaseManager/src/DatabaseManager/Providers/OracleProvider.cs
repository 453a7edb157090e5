/*
 * Connects to Oracle and reads its data dictionary to list users as databases, list the tables,
 * views, procedures and columns each one owns, script object DDL, and supply diagram, lineage and
 * execution-plan data. The connection string always targets the service named by DefaultDatabase;
 * the chosen database only becomes an upper-cased owner filter in the all_* dictionary queries,
 * which are handed with a null database to the inherited helpers. The script and plan methods
 * catch errors and return them as text or as an ErrorMessage. The plan methods run EXPLAIN PLAN
 * and then read the plan back over the same open connection.
 */
using DatabaseManager.Core;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace DatabaseManager.Providers
{
    /// <summary>Oracle manager — via Oracle Managed ODP.NET
    /// (Oracle.ManagedDataAccess). In Oracle a database
    /// ≈ a schema (owner); databaseName = the OWNER.</summary>
    public class OracleProvider : AdoProviderBase
    {
        public OracleProvider(Core.ConnectionInfo info) : base(info) { }

        /// <summary>
        /// Oracle scripts get their own splitter, SqlScriptSplitter.SplitOracle, instead of the
        /// base class's splitting.
        /// </summary>
        protected override IList<string> SplitStatements(string script)
            => SqlScriptSplitter.SplitOracle(script);

        /// <summary>
        /// The factory is looked up by provider invariant name, with the assembly-qualified
        /// OracleClientFactory type name as the second argument to DbFactoryResolver.Get.
        /// </summary>
        protected override DbProviderFactory Factory
            => DbFactoryResolver.Get("Oracle.ManagedDataAccess.Client",
                   "Oracle.ManagedDataAccess.Client.OracleClientFactory, Oracle.ManagedDataAccess");

        /// <summary>
        /// databaseName is ignored here, so every connection goes to the same service and the owner
        /// is chosen only in the queries.
        /// </summary>
        protected override string BuildConnectionString(string databaseName)
        {
            // The stored default database is used as the Oracle SERVICE_NAME, not as a schema.
            string svc = _info.DefaultDatabase;
            // With no port set, this falls back to 1521, Oracle's standard listener port.
            int port = _info.Port.HasValue ? _info.Port.Value : 1521;
            string ds =
                "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + _info.Host + ")(PORT=" + port + "))" +
                "(CONNECT_DATA=(SERVICE_NAME=" + svc + ")))";
            var pwd = new System.Text.StringBuilder();
            // Only the password goes through AppendKeyValuePair, which quotes the value when it
            // holds characters such as ';' or '=' that would otherwise split the connection
            // string. A null password becomes an empty value.
            DbConnectionStringBuilder.AppendKeyValuePair(pwd, "Password", _info.Password ?? "");
            // The host, port and service form an inline TNS descriptor, so no tnsnames.ora entry
            // is needed. The pool size comes from the shared DbTuning setting.
            return "Data Source=" + ds + ";User Id=" + _info.Username + ";" + pwd +
                   ";Connection Timeout=15;Max Pool Size=" + DbTuning.MaxPoolSize + ";";

        }

        /// <summary>
        /// Each Oracle user is listed as a database, since a schema and its owner are the same
        /// thing here.
        /// </summary>
        public override List<DatabaseObject> GetDatabases()
            => Query1(null, "SELECT username FROM all_users ORDER BY username", "Database", null);

        /// <summary>
        /// Dictionary views store unquoted identifiers in upper case, so the owner is upper-cased
        /// before it is compared. A null databaseName becomes an empty owner and matches no rows.
        /// </summary>
        public override List<DatabaseObject> GetTables(string databaseName)
            => Query1(null, "SELECT table_name FROM all_tables WHERE owner = :o ORDER BY table_name", "Table",
                new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } });

        public override List<DatabaseObject> GetViews(string databaseName)
            => Query1(null, "SELECT view_name FROM all_views WHERE owner = :o ORDER BY view_name", "View",
                new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } });

        /// <summary>
        /// all_procedures also holds functions, packages and triggers, so object_type = 'PROCEDURE'
        /// keeps only standalone procedures.
        /// </summary>
        public override List<DatabaseObject> GetProcedures(string databaseName)
            => Query1(null, "SELECT object_name FROM all_procedures WHERE owner = :o AND object_type = 'PROCEDURE' ORDER BY object_name",
                "Procedure", new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() } });

        /// <summary>
        /// column_id keeps the columns in table order, and the table name is reduced with LastPart
        /// and upper-cased, just as the owner is.
        /// </summary>
        public override List<TableColumn> GetColumns(string databaseName, string tableName)
            => Columns(null,
                "SELECT column_name, data_type FROM all_tab_columns WHERE owner = :o AND table_name = :t ORDER BY column_id",
                new Dictionary<string, object> { { ":o", (databaseName ?? "").ToUpper() }, { ":t", LastPart(tableName).ToUpper() } });

        /// <summary>
        /// The DDL comes from DBMS_METADATA.GET_DDL. Any failure is returned as a one-line SQL
        /// comment beginning with "-- " rather than thrown.
        /// </summary>
        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            try
            {
                string owner = (databaseName ?? "").ToUpper();
                string name = LastPart(objectName).ToUpper();
                var sb = new System.Text.StringBuilder();
                using (DbConnection conn = OpenConnection(null))
                {
                    using (DbCommand cmd = NewCommand(conn))
                    {
                        // GET_DDL takes the object type, the name and the owner in that order. A
                        // null objectType is sent as TABLE.
                        cmd.CommandText = "SELECT DBMS_METADATA.GET_DDL(:typ, :name, :owner) FROM dual";
                        AddParam(cmd, ":typ", (objectType ?? "TABLE").ToUpper());
                        AddParam(cmd, ":name", name);
                        AddParam(cmd, ":owner", owner);
                        object v = cmd.ExecuteScalar();
                        // ExecuteScalar returns null only when no row came back. The placeholder
                        // text is returned then, and the index lookup is skipped.
                        if (v == null) return "-- definition not available";
                        sb.Append(v.ToString().Trim());
                    }

                    // Tables: also fetch the indexes (skip the PK backing index)
                    if ((objectType ?? "").Equals("Table", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (DbCommand cmd = NewCommand(conn))
                            {
                                // The subquery drops any index named after a constraint on the
                                // same table, which removes the primary key's and unique keys'
                                // backing indexes. Their definitions already appear in the table
                                // DDL.
                                cmd.CommandText =
                                    "SELECT DBMS_METADATA.GET_DDL('INDEX', index_name, owner) FROM all_indexes " +
                                    "WHERE table_owner = :o AND table_name = :t " +
                                    "AND index_name NOT IN (SELECT constraint_name FROM all_constraints WHERE owner = :o2 AND table_name = :t2)";
                                // Each placeholder gets its own parameter, including the two
                                // repeats as :o2 and :t2, and they are added in the order the
                                // placeholders appear in the text.
                                AddParam(cmd, ":o", owner);
                                AddParam(cmd, ":t", name);
                                AddParam(cmd, ":o2", owner);
                                AddParam(cmd, ":t2", name);
                                using (DbDataReader r = cmd.ExecuteReader())
                                {
                                    bool first = true;
                                    while (r.Read())
                                    {
                                        // NULL DDL rows are skipped. The "-- Indexes" header is
                                        // written only once at least one index has real DDL.
                                        if (r.IsDBNull(0)) continue;
                                        if (first) { sb.Append("\n\n-- Indexes"); first = false; }
                                        sb.Append('\n').Append(r.GetValue(0).ToString().Trim());
                                    }
                                }
                            }
                        }
                        catch { /* index DDL optional */ }
                    }
                }
                // If the index query fails, the catch above swallows the error and the table DDL
                // alone is returned.
                return sb.ToString();
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        /// <summary>
        /// BuildDiagram receives two queries that both filter by the upper-cased owner.
        /// </summary>
        public override DiagramResult GetDatabaseDiagram(string databaseName)
        {
            string owner = (databaseName ?? "").ToUpper();
            // This returns one row per column with the table, the column, a formatted type and a
            // '1' or '0' primary-key flag. For example, a VARCHAR2 with data_length 50 becomes
            // VARCHAR2(50). A NUMBER with precision 10 and a null scale becomes NUMBER(10,0).
            // Other types get no suffix.
            const string tableSql =
                "SELECT tc.table_name, tc.column_name, " +
                "  tc.data_type || CASE " +
                "    WHEN tc.data_type IN ('VARCHAR2','CHAR','NVARCHAR2','NCHAR','RAW') " +
                "THEN '(' || tc.data_length || ')' " +
                "    WHEN tc.data_type = 'NUMBER' AND tc.data_precision IS NOT NULL " +
                "      THEN '(' || tc.data_precision || ',' || NVL(tc.data_scale,0) || ')' " +
                "    ELSE '' END, " +
                "  CASE WHEN pkc.column_name IS NOT NULL THEN '1' ELSE '0' END " +
                "FROM all_tab_columns tc " +
                "LEFT JOIN (SELECT acc.table_name, acc.column_name FROM all_constraints ac " +
                "  JOIN all_cons_columns acc ON acc.constraint_name=ac.constraint_name AND acc.owner=ac.owner " +
                "  WHERE ac.constraint_type='P' AND ac.owner=:o) pkc " +
                "  ON pkc.table_name=tc.table_name AND pkc.column_name=tc.column_name " +
                "WHERE tc.owner=:o ORDER BY tc.table_name, tc.column_id";
            // Each foreign-key column is paired with the referenced column at the same position,
            // so each column of a composite key maps to its counterpart. The r_owner join lets the
            // referenced table belong to another owner.
            const string fkSql =
                "SELECT ac.table_name, acc.column_name, rac.table_name, racc.column_name " +
                "FROM all_constraints ac " +
                "JOIN all_cons_columns acc ON acc.constraint_name=ac.constraint_name AND acc.owner=ac.owner " +
                "JOIN all_constraints rac ON rac.constraint_name=ac.r_constraint_name AND rac.owner=ac.r_owner " +
                "JOIN all_cons_columns racc ON racc.constraint_name=rac.constraint_name AND racc.owner=rac.owner AND racc.position=acc.position " +
                "WHERE ac.constraint_type='R' AND ac.owner=:o";
            return BuildDiagram(null, tableSql, new Dictionary<string, object> { { ":o", owner } }, fkSql,
                new Dictionary<string, object> { { ":o", owner } });
        }

        /// <summary>
        /// Lineage is read from all_dependencies, with the owner and name upper-cased in the same
        /// way as the other lookups.
        /// </summary>
        public override LineageResult GetObjectLineage(string databaseName, string objectName)
        {
            string owner = (databaseName ?? "").ToUpper();
            string name = LastPart(objectName).ToUpper();
            // Upstream rows are the objects this one depends on. DISTINCT folds together rows that
            // differ only in dependency type.
            const string upSql =
                "SELECT DISTINCT referenced_owner, referenced_name FROM all_dependencies " +
                "WHERE owner=:o AND name=:n AND referenced_name IS NOT NULL";
            // Downstream rows are the objects that depend on this one, returned as owner and name
            // pairs.
            const string downSql =
                "SELECT DISTINCT owner, name FROM all_dependencies WHERE referenced_owner=:o AND referenced_name=:n";
            var p = new Dictionary<string, object> { { ":o", owner }, { ":n", name } };
            return BuildLineage(null, upSql, downSql, p);
        }
        /// <summary>
        /// databaseName is not used, so names in the query resolve as they would for the connecting
        /// user.
        /// </summary>
        public override ExplainResult ExplainPlan(string databaseName, string query)
        {
            var r = new ExplainResult();
            try
            {
                // EXPLAIN PLAN writes into PLAN_TABLE for this session, so the second command must
                // run on the same open connection to read back the plan just written.
                using (DbConnection conn = OpenConnection(null))
                {
                    // Requires PLAN_TABLE (EXPLAIN PLAN FOR writes there, then
                    // display it).
                    using (DbCommand ex = NewCommand(conn)) { ex.CommandText = "EXPLAIN PLAN FOR " + query; ex.ExecuteNonQuery(); }
                    using (DbCommand cmd = NewCommand(conn))
                    {
                        // DBMS_XPLAN.DISPLAY() with no arguments formats the most recent plan in
                        // PLAN_TABLE as text rows for ReadExplain.
                        cmd.CommandText = "SELECT plan_table_output FROM TABLE(DBMS_XPLAN.DISPLAY())";
                        using (DbDataReader rd = cmd.ExecuteReader()) ReadExplain(rd, r);
                    }
                }
            }
            catch (Exception ex) { r.ErrorMessage = ex.Message; }
            return r;
        }

        /// <summary>
        /// The actual flag is not read. EXPLAIN PLAN only estimates and never runs the query.
        /// </summary>
        public override TuningPlan GetTuningPlan(string databaseName, string query, bool actual)
        {
            var plan = new TuningPlan { Format = "oracle-text" };
            try
            {
                using (DbConnection conn = OpenConnection(null))
                {
                    using (DbCommand ex = NewCommand(conn)) { ex.CommandText = "EXPLAIN PLAN FOR " + query; ex.ExecuteNonQuery(); }
                    var sb = new System.Text.StringBuilder();
                    using (DbCommand cmd = NewCommand(conn))
                    {
                        // The 'ALL' format adds projection, alias and predicate sections to the
                        // basic plan output.
                        cmd.CommandText = "SELECT plan_table_output FROM TABLE(DBMS_XPLAN.DISPLAY(NULL,NULL,'ALL'))";
                        using (DbDataReader rd = cmd.ExecuteReader())
                            while (rd.Read()) sb.AppendLine(rd.IsDBNull(0) ? "" : rd.GetValue(0).ToString());
                    }
                    // Each output row becomes one line of Raw, and NULL rows become empty lines.
                    plan.Raw = sb.ToString();
                }
            }
            catch (Exception ex) { plan.ErrorMessage = ex.Message; }
            return plan;
        }
    }
}
