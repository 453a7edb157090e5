/*
 * Connects to PostgreSQL through Npgsql and reads the catalogs to list databases, plus the
 * schema-qualified tables, views and routines of one database. It also rebuilds object DDL and
 * supplies diagram, lineage and JSON execution-plan data. Unlike the Oracle provider, the chosen
 * database goes into the connection string, so most queries pass databaseName on to the inherited
 * helpers and need no owner filter. Object names are split with FirstPart and LastPart, using
 * "public" as the schema fallback, and double-quoted with QuoteIdent where they are cast to
 * regclass. Table DDL comes from pg_catalog queries, with a columns-only fallback when that fails.
 */
using DatabaseManager.Core;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace DatabaseManager.Providers
{
    /// <summary>PostgreSQL manager — via Npgsql (ADO.NET provider). Add the
    /// "Npgsql" NuGet package to the project. Uses standard catalog queries.</summary>
    public class PostgresProvider : AdoProviderBase
    {
        public PostgresProvider(Core.ConnectionInfo info) : base(info) { }

        /// <summary>
        /// The factory is resolved by the "Npgsql" invariant name, with the assembly-qualified
        /// NpgsqlFactory type as the second argument to DbFactoryResolver.Get.
        /// </summary>
        protected override DbProviderFactory Factory
            => DbFactoryResolver.Get("Npgsql", "Npgsql.NpgsqlFactory, Npgsql");

        /// <summary>
        /// This produces Npgsql keywords such as Host, Port, Username, Database, Timeout and
        /// Maximum Pool Size.
        /// </summary>
        protected override string BuildConnectionString(string databaseName)
        {
            // An empty or null databaseName falls back to DefaultDatabase, and a null default
            // falls back to "postgres". An empty DefaultDatabase is used as it is.
            string db = !string.IsNullOrEmpty(databaseName) ? databaseName
                      : (_info.DefaultDatabase ?? "postgres");
            var sb = new System.Text.StringBuilder();
            sb.Append("Host=").Append(_info.Host).Append(';');
            sb.Append("Port=").Append(_info.Port.HasValue ? _info.Port.Value : 5432).Append(';');
            // The username and password go through AppendKeyValuePair, which quotes values that
            // hold separators. The host and database name are appended unchanged.
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "Username", _info.Username ?? ""); sb.Append(';');
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", _info.Password ?? ""); sb.Append(';');
            sb.Append("Database=").Append(db).Append(';');
            sb.Append("Timeout=15;");
            sb.Append("Maximum Pool Size=").Append(DbTuning.MaxPoolSize).Append(';');
            // UseEncryption maps to SSL Mode=Require. Otherwise no SSL Mode is written and
            // Npgsql's own default applies.
            if (_info.UseEncryption)
                sb.Append("SSL Mode=Require;");
            return sb.ToString();
        }

        /// <summary>
        /// Templates and databases that refuse connections are left out. The null database means
        /// this runs against the fallback database.
        /// </summary>
        public override List<DatabaseObject> GetDatabases()
            => Query1(null,
                "SELECT datname FROM pg_database WHERE datistemplate=false AND datallowconn ORDER BY datname",
                "Database", null);

        /// <summary>
        /// Names come back as "schema.table", and ORDER BY 1 sorts on that joined text. The catalog
        /// schemas are excluded.
        /// </summary>
        public override List<DatabaseObject> GetTables(string databaseName)
            => Query1(databaseName,
                "SELECT table_schema || '.' || table_name FROM information_schema.tables " +
                "WHERE table_type='BASE TABLE' AND table_schema NOT IN ('pg_catalog','information_schema') " +
                "ORDER BY 1", "Table", null);

        public override List<DatabaseObject> GetViews(string databaseName)
            => Query1(databaseName,
                "SELECT table_schema || '.' || table_name FROM information_schema.views " +
                "WHERE table_schema NOT IN ('pg_catalog','information_schema') ORDER BY 1", "View", null);

        /// <summary>
        /// pg_proc lists functions as well as procedures, and each overload is its own row, so the
        /// same qualified name can appear more than once.
        /// </summary>
        public override List<DatabaseObject> GetProcedures(string databaseName)
            => Query1(databaseName,
                "SELECT n.nspname || '.' || p.proname FROM pg_proc p " +
                "JOIN pg_namespace n ON n.oid = p.pronamespace " +
                "WHERE n.nspname NOT IN ('pg_catalog','information_schema') ORDER BY 1", "Procedure", null);

        public override List<TableColumn> GetColumns(string databaseName, string tableName)
        {
            string schema = FirstPart(tableName, "public");
            string tbl = LastPart(tableName);
            return Columns(databaseName,
                "SELECT column_name, data_type FROM information_schema.columns " +
                "WHERE table_schema=@s AND table_name=@t ORDER BY ordinal_position",
                new Dictionary<string, object> { { "@s", schema }, { "@t", tbl } });
        }

        /// <summary>
        /// The objectType tests are exact and case-sensitive. Any type other than "View",
        /// "Procedure" or "Function", including null, is scripted as a table.
        /// </summary>
        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            try
            {
                string schema = FirstPart(objectName, "public");
                string name = LastPart(objectName);

                if (objectType == "View")
                {
                    using (DbConnection conn = OpenConnection(databaseName))
                    using (DbCommand cmd = NewCommand(conn))
                    {
                        cmd.CommandText = "SELECT pg_get_viewdef(@o::regclass, true)";
                        // The quoted "schema"."name" text is cast to regclass on the server, so
                        // mixed-case or special-character names resolve exactly. The true argument
                        // asks pg_get_viewdef for pretty-printed output.
                        AddParam(cmd, "@o", QuoteIdent(schema) + "." + QuoteIdent(name));
                        object v = cmd.ExecuteScalar();
                        // The header uses objectName exactly as it was passed, without quoting. A
                        // null definition leaves only the header.
                        return "CREATE OR REPLACE VIEW " + objectName + " AS\n" + (v == null ? "" : v.ToString());
                    }
                }
                if (objectType == "Procedure" || objectType == "Function")
                {
                    // pg_get_functiondef gives exact DDL for ONE routine. We fetch
                    // every overload/definition and join them (needed for routines
                    // that are defined more than once).
                    var scripts = new System.Text.StringBuilder();
                    using (DbConnection conn = OpenConnection(databaseName))
                    using (DbCommand cmd = NewCommand(conn))
                    {
                        // Every routine with this schema and name matches, so all overloads come
                        // back, each as its own full CREATE OR REPLACE statement.
                        cmd.CommandText =
                            "SELECT pg_get_functiondef(p.oid) FROM pg_proc p " +
                            "JOIN pg_namespace n ON n.oid = p.pronamespace " +
                            "WHERE n.nspname=@s AND p.proname=@n";
                        AddParam(cmd, "@s", schema);
                        AddParam(cmd, "@n", name);
                        using (DbDataReader rd = cmd.ExecuteReader())
                            while (rd.Read())
                            {
                                if (rd.IsDBNull(0)) continue;
                                // A blank line goes between definitions, but not before the first
                                // one.
                                if (scripts.Length > 0) scripts.Append("\n\n");
                                scripts.Append(rd.GetValue(0).ToString());
                            }
                    }
                    // No matching routine, or only NULL definitions, gives a comment naming the
                    // object instead of empty text.
                    return scripts.Length > 0 ? scripts.ToString() : ("-- definition not found for " + objectName);
                }
                // Tables: complete DDL (columns, defaults, keys, indexes) via pg_*
                // catalogs — reconstructing from columns alone drops the primary key.
                string reg = QuoteIdent(schema) + "." + QuoteIdent(name);
                // Any exception from the full rebuild falls back to a columns-only CREATE TABLE. A
                // "table not found" result is returned as a string, not thrown, so it does not
                // reach the fallback.
                try { return BuildFullTableDdl(databaseName, reg); }
                catch
                {
                    // Fallback: columns only (name + type)
                    var cols = GetColumns(databaseName, objectName);
                    // The fallback quotes each column name and leaves out defaults, NOT NULL, keys
                    // and indexes.
                    var fb = new System.Text.StringBuilder("CREATE TABLE " + objectName + " (\n");
                    fb.Append(string.Join(",\n", cols.Select(c => "    \"" + c.ColumnName + "\" " + c.DataType)));
                    fb.Append("\n);");
                    return fb.ToString();
                }
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        /// <summary>
        /// This wraps the identifier in double quotes and doubles any quote inside it, so my"tbl
        /// becomes "my""tbl".
        /// </summary>
        private static string QuoteIdent(string s)
        {
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Reconstructs a complete, executable CREATE TABLE (columns with
        /// defaults/identity/NOT NULL, then constraints, then standalone indexes).</summary>
        private string BuildFullTableDdl(string databaseName, string reg)
        {
            // All three queries share one connection and use to_regclass(@t), which yields NULL
            // for a missing table instead of raising an error. A missing table therefore gives
            // zero column rows and the "table not found" comment.
            var sb = new System.Text.StringBuilder();
            using (DbConnection conn = OpenConnection(databaseName))
            {
                var columns = new List<string>();
                using (DbCommand cmd = NewCommand(conn))
                {
                    // attnum > 0 skips system columns, and attisdropped hides dropped columns that
                    // still hold slots. format_type renders typmods, so varchar(20) keeps its
                    // length.
                    cmd.CommandText =
                        "SELECT a.attname, format_type(a.atttypid, a.atttypmod), a.attnotnull, " +
                        "       pg_get_expr(d.adbin, d.adrelid), a.attidentity::text " +
                        "FROM pg_attribute a LEFT JOIN pg_attrdef d " +
                        "ON d.adrelid = a.attrelid AND d.adnum = a.attnum " +
                        "WHERE a.attrelid = to_regclass(@t) AND a.attnum > 0 AND NOT a.attisdropped " +
                        "ORDER BY a.attnum";
                    AddParam(cmd, "@t", reg);
                    using (DbDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string col = "    \"" + r.GetString(0) + "\" " + r.GetString(1);
                            // attidentity is 'a' for GENERATED ALWAYS, 'd' for BY DEFAULT, or
                            // empty. An identity clause is written in place of any DEFAULT
                            // expression.
                            string ident = r.IsDBNull(4) ? "" : r.GetValue(4).ToString();
                            if (ident == "a") col += " GENERATED ALWAYS AS IDENTITY";
                            else if (ident == "d") col += " GENERATED BY DEFAULT AS IDENTITY";
                            else if (!r.IsDBNull(3)) col += " DEFAULT " + r.GetValue(3);
                            // NOT NULL is appended after the identity or default clause.
                            if (!r.IsDBNull(2) && Convert.ToBoolean(r.GetValue(2))) col += " NOT NULL";
                            columns.Add(col);
                        }
                }
                // An empty column list means the name did not resolve to a table with columns, so
                // nothing more is queried.
                if (columns.Count == 0) return "-- table not found: " + reg;
                sb.Append("CREATE TABLE ").Append(reg).Append(" (\n")
                  .Append(string.Join(",\n", columns)).Append("\n);\n");

                // Constraints (primary key / unique / foreign key / check)
                using (DbCommand cmd = NewCommand(conn))
                {
                    // Constraints are written as separate ALTER TABLE statements after the CREATE
                    // TABLE. The order is primary key, then unique, foreign and check constraints,
                    // with ties sorted by name. conrelid::regclass prints the table name
                    // schema-qualified only when its schema is off the search path.
                    cmd.CommandText =
                        "SELECT 'ALTER TABLE ' || conrelid::regclass || ' ADD CONSTRAINT ' || " +
                        "quote_ident(conname) || ' ' || pg_get_constraintdef(oid) || ';' " +
                        "FROM pg_constraint WHERE conrelid = to_regclass(@t) AND contype IN ('p','u','f','c') " +
                        "ORDER BY CASE contype WHEN 'p' THEN 0 WHEN 'u' THEN 1 WHEN 'f' THEN 2 ELSE 3 END, conname";
                    AddParam(cmd, "@t", reg);
                    using (DbDataReader r = cmd.ExecuteReader())
                    {
                        bool first = true;
                        while (r.Read())
                        {
                            if (first) { sb.Append('\n'); first = false; }
                            sb.Append(r.GetString(0)).Append('\n');
                        }
                    }
                }
                // Standalone indexes (not backing a constraint)
                using (DbCommand cmd = NewCommand(conn))
                {
                    // Indexes that back any constraint are skipped because the ALTER TABLE
                    // statements above already create them. The primary-key test excludes the
                    // primary-key index directly.
                    cmd.CommandText =
                        "SELECT pg_get_indexdef(i.indexrelid) || ';' FROM pg_index i " +
                        "WHERE i.indrelid = to_regclass(@t) AND NOT i.indisprimary " +
                        "AND NOT EXISTS (SELECT 1 FROM pg_constraint c WHERE c.conindid = i.indexrelid)";
                    AddParam(cmd, "@t", reg);
                    using (DbDataReader r = cmd.ExecuteReader())
                    {
                        bool first = true;
                        while (r.Read())
                        {
                            if (first) { sb.Append('\n'); first = false; }
                            sb.Append(r.GetString(0)).Append('\n');
                        }
                    }
                }
            }
            // TrimEnd removes the trailing newline left by the last statement.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Both queries run in the chosen database and skip the catalog schemas, so tables from
        /// every user schema appear.
        /// </summary>
        public override DiagramResult GetDatabaseDiagram(string databaseName)
        {
            // Types get a length or precision suffix, so varchar(100) becomes "character
            // varying(100)" and numeric(12,2) stays "numeric(12,2)". The last column is '1' for
            // primary-key columns and '0' otherwise.
            const string tableSql =
                "SELECT c.table_name, c.column_name, " +
                "  c.data_type || CASE " +
                "    WHEN c.character_maximum_length IS NOT NULL THEN '(' || c.character_maximum_length || ')' " +
                "    WHEN c.data_type IN ('numeric','decimal') AND c.numeric_precision IS NOT NULL " +
                "      THEN '(' || c.numeric_precision || ',' || COALESCE(c.numeric_scale,0) || ')' " +
                "    ELSE '' END, " +
                "  CASE WHEN pk.column_name IS NOT NULL THEN '1' ELSE '0' END " +
                "FROM information_schema.columns c " +
                "LEFT JOIN (SELECT kcu.table_schema, kcu.table_name, kcu.column_name " +
                "  FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.key_column_usage kcu " +
                "    ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='PRIMARY KEY') pk " +
                "  ON pk.table_schema=c.table_schema AND pk.table_name=c.table_name AND pk.column_name=c.column_name " +
                "WHERE c.table_schema NOT IN ('pg_catalog','information_schema') " +
                "ORDER BY c.table_name, c.ordinal_position";
            // This returns one row per foreign-key column and referenced column, taken from
            // key_column_usage and constraint_column_usage for the same constraint.
            const string fkSql =
                "SELECT tc.table_name, kcu.column_name, ccu.table_name, ccu.column_name " +
                "FROM information_schema.table_constraints tc " +
                "JOIN information_schema.key_column_usage kcu " +
                "  ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema " +
                "JOIN information_schema.constraint_column_usage ccu " +
                "  ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "WHERE tc.constraint_type='FOREIGN KEY' AND tc.table_schema NOT IN ('pg_catalog','information_schema')";
            return BuildDiagram(databaseName, tableSql, null, fkSql, null);
        }

        /// <summary>
        /// Tables and views are matched by schema and name. Routines have no rows in these
        /// information_schema views.
        /// </summary>
        public override LineageResult GetObjectLineage(string databaseName, string objectName)
        {
            string schema = FirstPart(objectName, "public");
            string name = LastPart(objectName);
            // Upstream: objects this one reads from. Views via view_table_usage;
            // FK tables via constraints.
            const string upSql =
                "SELECT DISTINCT table_schema, table_name FROM information_schema.view_table_usage " +
                "  WHERE view_schema=@s AND view_name=@n " +
                "UNION SELECT DISTINCT ccu.table_schema, ccu.table_name " +
                "FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.constraint_column_usage ccu " +
                "    ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='FOREIGN KEY' AND tc.table_schema=@s AND tc.table_name=@n";
            // Downstream rows are the views that read this object, plus the tables whose foreign
            // keys point at it. UNION removes duplicates across the two halves.
            const string downSql =
                "SELECT DISTINCT view_schema, view_name FROM information_schema.view_table_usage " +
                "  WHERE table_schema=@s AND table_name=@n " +
                "UNION SELECT DISTINCT tc.table_schema, tc.table_name " +
                "FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.constraint_column_usage ccu " +
                "    ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='FOREIGN KEY' AND ccu.table_schema=@s AND ccu.table_name=@n";
            var p = new Dictionary<string, object> { { "@s", schema }, { "@n", name } };
            return BuildLineage(databaseName, upSql, downSql, p);
        }

        public override TuningPlan GetTuningPlan(string databaseName, string query, bool actual)
        {
            var plan = new TuningPlan { Format = "pg-json" };
            try
            {
                // With ANALYZE the statement really runs, so a data-changing query takes effect.
                // BUFFERS adds buffer counts, and the plain form only estimates the plan.
                string sql = actual ? "EXPLAIN (ANALYZE, BUFFERS, FORMAT JSON) " + query
                                    : "EXPLAIN (FORMAT JSON) " + query;
                plan.Raw = RunPlanText(databaseName, sql);
            }
            catch (Exception ex) { plan.ErrorMessage = ex.Message; }
            return plan;
        }
    }
}
