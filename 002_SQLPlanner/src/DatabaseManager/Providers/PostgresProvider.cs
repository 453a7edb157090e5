/*
 * Builds PostgreSQL connection strings, catalog listings, CREATE scripts, diagram and lineage
 * queries, and EXPLAIN plans on top of the helpers inherited from AdoProviderBase. The listing
 * methods hand fixed catalog SQL to inherited helpers and leave out the pg_catalog and
 * information_schema schemas. GetObjectScript branches on the object type string: most branches go
 * through Scalar or Joined, procedures use a reader, and tables go through BuildFullTableDdl with
 * a column-only fallback. Every catalog query binds object names as parameters (@o, @t, @s, @n),
 * and each helper call opens its own connection. Scripting errors come back as "-- " comment text
 * instead of being thrown.
 */
using DatabaseManager.Core;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace DatabaseManager.Providers
{
    /// <summary>
    /// Created by ProviderFactory for PostgreSQL, Redshift and Greenplum technology strings;
    /// connection settings are read from the inherited _info.
    /// </summary>
    public class PostgresProvider : AdoProviderBase
    {
        public PostgresProvider(ConnectionInfo info) : base(info) { }

        /// <summary>
        /// An expression-bodied property, so DbFactoryResolver.Get runs again on every access to
        /// Factory.
        /// </summary>
        protected override DbProviderFactory Factory =>
            DbFactoryResolver.Get("Npgsql", "Npgsql.NpgsqlFactory, Npgsql");

        protected override string BuildConnectionString(string databaseName)
        {
            // An explicit database name wins. A null or empty name falls back to DefaultDatabase,
            // then to "postgres". For example, GetDatabases passes null and so connects to the
            // default database.
            string db = !string.IsNullOrEmpty(databaseName) ? databaseName : (_info.DefaultDatabase ?? "postgres");
            var b = new StringBuilder();
            b.Append("Host=").Append(_info.Host).Append(';');
            // An unset port becomes the standard PostgreSQL port 5432.
            b.Append("Port=").Append(_info.Port.HasValue ? _info.Port.Value : 5432).Append(';');
            // Username and password go through AppendKeyValuePair, which quotes a value that
            // contains ';' or quote characters, so a password such as a;b stays one value.
            DbConnectionStringBuilder.AppendKeyValuePair(b, "Username", _info.Username ?? "");
            b.Append(';');

            DbConnectionStringBuilder.AppendKeyValuePair(b, "Password", _info.Password ?? "");
            b.Append(';');
            b.Append("Database=").Append(db).Append(';');
            b.Append("Timeout=15;");
            b.Append("Maximum Pool Size=").Append(DbTuning.MaxPoolSize).Append(';');
            // VerifyFull requires an encrypted connection and checks the server certificate and
            // host name. When UseEncryption is false, no SSL Mode key is written and the driver's
            // default applies.
            if (_info.UseEncryption)
                b.Append("SSL Mode=VerifyFull;");
            return b.ToString();
        }

        /// <summary>
        /// Template databases and databases that refuse connections are left out.
        /// </summary>
        public override List<DatabaseObject> GetDatabases() =>
            Query1(null, "SELECT datname FROM pg_database WHERE datistemplate=false AND datallowconn ORDER BY datname", "Database");

        /// <summary>
        /// Names come back as schema.table, the form that GetColumns and GetObjectScript take as
        /// input.
        /// </summary>
        public override List<DatabaseObject> GetTables(string databaseName) =>
            Query1(databaseName, "SELECT table_schema || '.' || table_name FROM information_schema.tables WHERE table_type='BASE TABLE' AND table_schema NOT IN ('pg_catalog','information_schema') ORDER BY 1", "Table");

        public override List<DatabaseObject> GetViews(string databaseName) =>
            Query1(databaseName, "SELECT table_schema || '.' || table_name FROM information_schema.views WHERE table_schema NOT IN ('pg_catalog','information_schema') ORDER BY 1", "View");

        /// <summary>
        /// Functions and procedures both come from pg_proc, one row per signature, so an overloaded
        /// name appears once for each overload.
        /// </summary>
        public override List<DatabaseObject> GetProcedures(string databaseName) =>
            Query1(databaseName, "SELECT n.nspname || '.' || p.proname FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname NOT IN ('pg_catalog','information_schema') ORDER BY 1", "Procedure");

        public override List<TableColumn> GetColumns(string databaseName, string tableName)
        {
            // The schema comes from FirstPart with "public" as its fallback argument. Both parts
            // are bound unquoted, so they must match the catalog spelling exactly.
            string schema = FirstPart(tableName, "public");
            string table = LastPart(tableName);
            return Columns(databaseName,
                "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema=@s AND table_name=@t ORDER BY ordinal_position",
                new Dictionary<string, object> { { "@s", schema }, { "@t", table } });
        }

        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            // Any exception from the branches below is caught at the end and returned as "--
            // message", so callers always get a string.
            try
            {
                string schema = FirstPart(objectName, "public");
                string name = LastPart(objectName);
                // Both parts are double-quoted, so to_regclass resolves them case-sensitively. For
                // example, schema public and name Orders give "public"."Orders", which finds only
                // a mixed-case table and not orders. A missing object makes to_regclass return
                // NULL, so the query yields no row and the branch returns its "not found" comment.
                string reg = QuoteIdent(schema) + "." + QuoteIdent(name);

                // objects PostgreSQL has no built-in scripter for: build their CREATE
                // statement from the catalog (format_type, pg_get_viewdef, pg_enum...)
                if (objectType == "View")
                {
                    // format('%I.%I') quotes identifiers only where needed, and pg_get_viewdef
                    // with true gives pretty-printed SQL.
                    string ddl = Scalar(databaseName, reg,
                        "SELECT 'CREATE OR REPLACE VIEW ' || format('%I.%I', n.nspname, c.relname) || ' AS' || E'\\n' || pg_get_viewdef(c.oid, true) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = to_regclass(@o)");
                    return ddl ?? ("-- view not found: " + objectName);
                }
                if (objectType == "MaterializedView")
                {
                    // The relkind 'm' filter makes a plain view name report not found here. The
                    // view definition has its trailing semicolon trimmed so that WITH DATA or WITH
                    // NO DATA can follow, chosen by relispopulated. A table in the default
                    // tablespace has no pg_tablespace match, so COALESCE drops the TABLESPACE
                    // clause.
                    string head = Scalar(databaseName, reg,
                        "SELECT 'CREATE MATERIALIZED VIEW ' || format('%I.%I', (SELECT nspname FROM pg_namespace WHERE oid = c.relnamespace), c.relname) || "
                        + "  COALESCE(' TABLESPACE ' || quote_ident(ts.spcname), '') || ' AS' || E'\\n' || rtrim(rtrim(pg_get_viewdef(c.oid, true)), ';') "
                        + "  || E'\\nWITH ' || CASE WHEN c.relispopulated THEN '' ELSE 'NO ' END || 'DATA;' "
                        + "FROM pg_class c LEFT JOIN pg_tablespace ts ON ts.oid = c.reltablespace WHERE c.oid = to_regclass(@o) AND c.relkind = 'm'");
                    if (head == null) return "-- materialized view not found: " + objectName;
                    // append the materialized view's indexes
                    string indexes = Joined(databaseName, reg, "SELECT pg_get_indexdef(indexrelid) || ';' FROM pg_index WHERE indrelid = to_regclass(@o)");
                    return head + (indexes.Length > 0 ? "\n\n" + indexes : "");
                }
                if (objectType == "Sequence")
                {
                    // the CREATE statement, its owning column (OWNED BY), and the current
                    // value kept as a comment only, never executed
                    string ddl = Scalar(databaseName, reg,
                        "SELECT 'CREATE SEQUENCE ' || quote_ident(s.schemaname) || '.' || quote_ident(s.sequencename) || E'\\n' || "
                        + "  '    AS ' || s.data_type::text || E'\\n' || "
                        + "  '    INCREMENT BY ' || s.increment_by || E'\\n' || "
                        + "  '    MINVALUE ' || s.min_value || E'\\n' || "
                        + "  '    MAXVALUE ' || s.max_value || E'\\n' || "
                        + "  '    START WITH ' || s.start_value || E'\\n' || "
                        + "  '    CACHE ' || s.cache_size || E'\\n' || "
                        + "  '    ' || CASE WHEN s.cycle THEN 'CYCLE' ELSE 'NO CYCLE' END || ';' || "
                        + "  COALESCE((SELECT E'\\n\\n' || CASE d.deptype WHEN 'i' THEN '-- belongs to the identity column ' || d.refobjid::regclass || '.' || quote_ident(a.attname) || ' and is created with that table' "
                        + "       ELSE 'ALTER SEQUENCE ' || quote_ident(s.schemaname) || '.' || quote_ident(s.sequencename) || ' OWNED BY ' || d.refobjid::regclass || '.' || quote_ident(a.attname) || ';' END "
                        + "       FROM pg_depend d "
                        + "       JOIN pg_attribute a ON a.attrelid = d.refobjid AND a.attnum = d.refobjsubid "
                        + "      WHERE d.objid = to_regclass(@o) AND d.classid = 'pg_class'::regclass AND d.refclassid = 'pg_class'::regclass AND d.deptype IN ('a','i') LIMIT 1), '') || "
                        + "  COALESCE(E'\\n\\n-- current value: ' || s.last_value, E'\\n\\n-- not used yet (nextval has never been called)') "
                        + "FROM pg_sequences s WHERE (quote_ident(s.schemaname) || '.' || quote_ident(s.sequencename))::regclass = to_regclass(@o)");
                    return ddl ?? ("-- sequence not found: " + objectName);
                }
                if (objectType == "Type")
                {
                    // enum / range / composite / domain, each form read from its own catalog
                    string ddl = Scalar(databaseName, reg,
                        "SELECT 'CREATE TYPE ' || format_type(t.oid, NULL) || ' AS ' || CASE t.typtype "
                        + "  WHEN 'e' THEN 'ENUM (' || E'\\n    ' || (SELECT string_agg(quote_literal(e.enumlabel), E',\\n    ' ORDER BY e.enumsortorder) FROM pg_enum e WHERE e.enumtypid = t.oid) || E'\\n);' "
                        + "  WHEN 'r' THEN 'RANGE (' || E'\\n    SUBTYPE = ' || format_type(r.rngsubtype, NULL) || "
                        + "       COALESCE(E',\\n    SUBTYPE_OPCLASS = ' || quote_ident(oc.opcname), '') || "
                        + "       COALESCE(E',\\n    COLLATION = ' || quote_ident(co.collname), '') || "
                        + "       CASE WHEN r.rngcanonical::oid <> 0 THEN E',\\n    CANONICAL = ' || r.rngcanonical::regproc ELSE '' END || "
                        + "       CASE WHEN r.rngsubdiff::oid <> 0 THEN E',\\n    SUBTYPE_DIFF = ' || r.rngsubdiff::regproc ELSE '' END || E'\\n);' "
                        + "  WHEN 'c' THEN '(' || E'\\n    ' || (SELECT string_agg(quote_ident(a.attname) || ' ' || format_type(a.atttypid, a.atttypmod), E',\\n    ' ORDER BY a.attnum) "
                        + "       FROM pg_attribute a WHERE a.attrelid = t.typrelid AND a.attnum > 0 AND NOT a.attisdropped) || E'\\n);' "
                        + "  WHEN 'd' THEN NULL END "
                        + "FROM pg_type t LEFT JOIN pg_range r ON r.rngtypid = t.oid "
                        + "LEFT JOIN pg_opclass oc ON oc.oid = r.rngsubopc "
                        + "LEFT JOIN pg_collation co ON co.oid = r.rngcollation AND r.rngcollation <> 0 "
                        + "WHERE t.oid = to_regtype(@o)");
                    // Matches only typtype 'd', so a base type, or another kind the CASE above
                    // does not list, returns null here too and ends at "type not found". Domain
                    // constraints are listed by name.
                    if (ddl == null)
                        ddl = Scalar(databaseName, reg,
                            "SELECT 'CREATE DOMAIN ' || format_type(t.oid, NULL) || ' AS ' || format_type(t.typbasetype, t.typtypmod) || "
                            + "  COALESCE(' DEFAULT ' || t.typdefault, '') || CASE WHEN t.typnotnull THEN ' NOT NULL' ELSE '' END || "
                            + "  COALESCE((SELECT string_agg(E'\\n    CONSTRAINT ' || quote_ident(c.conname) || ' ' || pg_get_constraintdef(c.oid), '' ORDER BY c.conname) FROM pg_constraint c WHERE c.contypid = t.oid), '') || ';' "
                            + "FROM pg_type t WHERE t.oid = to_regtype(@o) AND t.typtype = 'd'");
                    return ddl ?? ("-- type not found: " + objectName);
                }
                if (objectType == "Extension")
                {
                    // CREATE EXTENSION IF NOT EXISTS with its schema and version, followed by
                    // its description, a note on a newer available version and the objects it
                    // installed (at most 200), all as comments
                    string ddl = Scalar(databaseName, objectName,
                        "SELECT 'CREATE EXTENSION IF NOT EXISTS ' || quote_ident(e.extname) || E'\\n    SCHEMA ' || quote_ident(n.nspname) || "
                        + "  E'\\n    VERSION ' || quote_literal(e.extversion) || ';' || "
                        + "  COALESCE(E'\\n\\n-- ' || replace(a.comment, E'\\n', E'\\n-- '), '') || "
                        + "  CASE WHEN a.default_version IS NOT NULL AND a.default_version <> e.extversion "
                        + "       THEN E'\\n-- a newer version is available: ALTER EXTENSION ' || quote_ident(e.extname) || ' UPDATE TO ' || quote_literal(a.default_version) || ';' ELSE '' END || "
                        + "  COALESCE(E'\\n\\n-- objects it installed (' || (SELECT count(*) FROM pg_depend d WHERE d.refobjid = e.oid AND d.deptype = 'e') || '):' "
                        + "    || (SELECT string_agg(E'\\n--   ' || pg_describe_object(d.classid, d.objid, d.objsubid), '' ORDER BY pg_describe_object(d.classid, d.objid, d.objsubid)) FROM (SELECT * FROM pg_depend d WHERE d.refobjid = e.oid AND d.deptype = 'e' LIMIT 200) d), '') "
                        + "FROM pg_extension e JOIN pg_namespace n ON n.oid = e.extnamespace LEFT JOIN pg_available_extensions a ON a.name = e.extname WHERE e.extname = @o");
                    return ddl ?? ("-- extension not found: " + objectName);
                }
                if (objectType == "Procedure" || objectType == "Function")
                {
                    // a PostgreSQL "procedure" is a PROCEDURE or FUNCTION, scripted from its catalog
                    var sb = new StringBuilder();
                    using (var conn = OpenConnection(databaseName))
                    using (var cmd = NewCommand(conn))
                    {
                        // Schema and name are bound unquoted and matched exactly. Every overload
                        // with that name returns a row, and each definition is appended.
                        cmd.CommandText = "SELECT pg_get_functiondef(p.oid) FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
                            "WHERE n.nspname=@s AND p.proname=@n";
                        AddParam(cmd, "@s", schema);
                        AddParam(cmd, "@n", name);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                if (!reader.IsDBNull(0))
                                {
                                    // A blank line separates consecutive overload definitions. A
                                    // NULL definition is skipped.
                                    if (sb.Length > 0) sb.Append("\n\n");
                                    sb.Append(reader.GetValue(0).ToString());
                                }
                        }
                    }
                    // When no row gave a definition, this returns a "not found" comment instead of
                    // an empty string.
                    return sb.Length > 0 ? sb.ToString() : "-- definition not found for " + objectName;
                }

                // table (or anything else): columns plus constraints and indexes
                string regClass = reg;
                // Any failure in the full DDL path is swallowed and falls through to the
                // column-only script. A table that is not found does not fall through, because
                // BuildFullTableDdl returns its own "not found" comment instead of throwing.
                try { return BuildFullTableDdl(databaseName, regClass); }
                catch { /* fall back to column-only DDL if the extended query fails */ }

                var cols = GetColumns(databaseName, objectName);
                // The fallback uses objectName as given and information_schema data_type only, so
                // lengths, nullability, defaults and constraints are left out.
                var s = new StringBuilder("CREATE TABLE " + objectName + " (\n");
                s.Append(string.Join(",\n", cols.Select(c => "    \"" + c.ColumnName + "\" " + c.DataType)));
                s.Append("\n);");
                return s.ToString();
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        // a quoted/unquoted schema-qualified name, the form to_regclass and ::regclass resolve
        private static string QuoteIdent(string s)
        {
            // A null name becomes "". An already-quoted name is unwrapped and its doubled quotes
            // undone before quoting again, so quoting never nests. For example, My"Tab and
            // "My""Tab" both become "My""Tab".
            s = s ?? "";
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2).Replace("\"\"", "\"");
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // the first column of the first row, or null when there is nothing to report
        private string Scalar(string databaseName, string o, string sql)
        {
            // Opens a fresh connection for each call and binds the single parameter @o that every
            // query passed here uses.
            using (var conn = OpenConnection(databaseName))
            using (var cmd = NewCommand(conn))
            {
                cmd.CommandText = sql;
                AddParam(cmd, "@o", o);
                object v = cmd.ExecuteScalar();
                // Null, DBNull and an empty string all become null, so the callers can use ?? to
                // supply their "not found" text.
                return v == null || v == DBNull.Value || v.ToString().Length == 0 ? null : v.ToString();
            }
        }

        // several rows of one column, joined with newlines
        private string Joined(string databaseName, string o, string sql)
        {
            // NULL values are skipped, and no rows gives an empty string, which the materialized
            // view branch checks by Length.
            var lines = new List<string>();
            using (var conn = OpenConnection(databaseName))
            using (var cmd = NewCommand(conn))
            {
                cmd.CommandText = sql;
                AddParam(cmd, "@o", o);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (!r.IsDBNull(0)) lines.Add(r.GetValue(0).ToString());
            }
            return string.Join("\n", lines);
        }

        private string BuildFullTableDdl(string databaseName, string reg)
        {
            var sb = new StringBuilder();
            // One connection serves four commands in order: the columns, the display name, the
            // constraints, then the indexes. The column list must come first because an empty list
            // ends the method early.
            using (var conn = OpenConnection(databaseName))
            {
                // columns (incl. defaults and identity)
                var cols = new List<string>();
                string qualified;
                using (var c1 = NewCommand(conn))
                {
                    // format_type includes the type modifier, so a column comes out as character
                    // varying(50) rather than character varying.
                    c1.CommandText =
                        "SELECT a.attname, format_type(a.atttypid, a.atttypmod), a.attnotnull, " +
                        "       pg_get_expr(d.adbin, d.adrelid), a.attidentity::text " +
                        "FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum " +
                        "WHERE a.attrelid = to_regclass(@t) AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum";
                    AddParam(c1, "@t", reg);
                    using (var r = c1.ExecuteReader())
                        while (r.Read())
                        {
                            string col = "    \"" + r.GetString(0) + "\" " + r.GetString(1);
                            // attidentity is a single character that becomes "" as text for
                            // ordinary columns. Identity therefore takes precedence, and a DEFAULT
                            // expression is added only when the column has no identity.
                            string identity = r.IsDBNull(4) ? "" : r.GetValue(4).ToString();
                            if (identity == "a") col += " GENERATED ALWAYS AS IDENTITY";
                            else if (identity == "d") col += " GENERATED BY DEFAULT AS IDENTITY";
                            else if (!r.IsDBNull(3)) col += " DEFAULT " + r.GetValue(3);
                            // Convert.ToBoolean reads attnotnull whatever boxed type the reader
                            // returns, and NOT NULL is added only when it is true.
                            if (!r.IsDBNull(2) && Convert.ToBoolean(r.GetValue(2))) col += " NOT NULL";
                            cols.Add(col);
                        }
                }
                // No columns means to_regclass found no relation, so the method returns a comment
                // instead of a header with an empty body.
                if (cols.Count == 0) return "-- table not found: " + reg;

                // identifier-safe schema-qualified name for the CREATE TABLE header
                qualified = reg;
                using (var cq = NewCommand(conn))
                {
                    cq.CommandText = "SELECT format('%I.%I', n.nspname, c.relname) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = to_regclass(@t)";
                    AddParam(cq, "@t", reg);
                    object id = cq.ExecuteScalar();
                    if (id != null && id != DBNull.Value) qualified = id.ToString();
                }
                sb.Append("CREATE TABLE ").Append(qualified).Append(" (\n").Append(string.Join(",\n", cols)).Append("\n);\n");

                // constraints: primary key, then unique, foreign keys, checks
                using (var c2 = NewCommand(conn))
                {
                    // The order is primary key, unique, foreign keys, then checks, with names
                    // breaking ties. Primary and unique keys come before foreign keys, so keys in
                    // the same script exist before foreign keys that may refer to them.
                    // conrelid::regclass prints the table name the way the current search_path
                    // resolves it.
                    c2.CommandText = "SELECT 'ALTER TABLE ' || conrelid::regclass || ' ADD CONSTRAINT ' || quote_ident(conname) || ' ' || pg_get_constraintdef(oid) || ';' " +
                                     "FROM pg_constraint WHERE conrelid = to_regclass(@t) AND contype IN ('p','u','f','c') ORDER BY CASE contype WHEN 'p' THEN 0 WHEN 'u' THEN 1 WHEN 'f' THEN 2 ELSE 3 END, conname";
                    AddParam(c2, "@t", reg);
                    using (var r = c2.ExecuteReader())
                    {
                        bool any = false;
                        // A single blank line goes before the first constraint only, and none is
                        // written when the table has no constraints.
                        while (r.Read()) { if (!any) { sb.Append('\n'); any = true; } sb.Append(r.GetString(0)).Append('\n'); }
                    }
                }
                // indexes not backing a constraint
                using (var c3 = NewCommand(conn))
                {
                    // Leaves out the primary key index and any index that a constraint uses
                    // through conindid, because the ALTER TABLE statements above already create
                    // those.
                    c3.CommandText = "SELECT pg_get_indexdef(i.indexrelid) || ';' FROM pg_index i WHERE i.indrelid = to_regclass(@t) " +
                                     "AND NOT i.indisprimary AND NOT EXISTS (SELECT 1 FROM pg_constraint c WHERE c.conindid = i.indexrelid)";
                    AddParam(c3, "@t", reg);
                    using (var r = c3.ExecuteReader())
                    {
                        bool any = false;
                        while (r.Read()) { if (!any) { sb.Append('\n'); any = true; } sb.Append(r.GetString(0)).Append('\n'); }
                    }
                }
            }
            // Removes the trailing newline left by the last section.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Types get their length or precision appended. For example, character varying with length
        /// 50 gives character varying(50), and numeric with precision 10 and no scale gives
        /// numeric(10,0). The fourth column is '1' for a primary key column and '0' otherwise.
        /// </summary>
        public override DiagramResult GetDatabaseDiagram(string databaseName) =>
            BuildDiagram(databaseName,
                "SELECT c.table_name, c.column_name, " +
                "c.data_type || CASE " +
                "    WHEN c.character_maximum_length IS NOT NULL THEN '(' || c.character_maximum_length || ')' " +
                "    WHEN c.data_type IN ('numeric','decimal') AND c.numeric_precision IS NOT NULL " +
                "      THEN '(' || c.numeric_precision || ',' || COALESCE(c.numeric_scale,0) || ')' " +
                "    ELSE '' END, " +
                "CASE WHEN pk.column_name IS NOT NULL THEN '1' ELSE '0' END " +
                "FROM information_schema.columns c " +
                "LEFT JOIN (SELECT kcu.table_schema, kcu.table_name, kcu.column_name " +
                "  FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.key_column_usage kcu " +
                "    ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='PRIMARY KEY') pk " +
                "  ON pk.table_schema=c.table_schema AND pk.table_name=c.table_name AND pk.column_name=c.column_name " +
                "WHERE c.table_schema NOT IN ('pg_catalog','information_schema') " +
                "ORDER BY c.table_name, c.ordinal_position",
                null,
                "SELECT tc.table_name, kcu.column_name, ccu.table_name, ccu.column_name " +
                "FROM information_schema.table_constraints tc " +
                "JOIN information_schema.key_column_usage kcu " +
                "  ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema " +
                "JOIN information_schema.constraint_column_usage ccu " +
                "  ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "WHERE tc.constraint_type='FOREIGN KEY' AND tc.table_schema NOT IN ('pg_catalog','information_schema')",
                null);
        public override LineageResult GetObjectLineage(string databaseName, string objectName)
        {
            // The schema and name are bound as @s and @n to both queries below.
            string schema = FirstPart(objectName, "public");
            string name = LastPart(objectName);
            // Upstream covers the tables a view reads plus the tables this table's foreign keys
            // reference. Downstream covers the views that read this object plus the tables whose
            // foreign keys reference it. UNION removes duplicates.
            string upstream =
                "SELECT DISTINCT table_schema, table_name FROM information_schema.view_table_usage " +
                "  WHERE view_schema=@s AND view_name=@n " +
                "UNION SELECT DISTINCT ccu.table_schema, ccu.table_name FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.constraint_column_usage ccu " +
                "    ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='FOREIGN KEY' AND tc.table_schema=@s AND tc.table_name=@n";
            string downstream =
                "SELECT DISTINCT view_schema, view_name FROM information_schema.view_table_usage " +
                "  WHERE table_schema=@s AND table_name=@n " +
                "UNION SELECT DISTINCT tc.table_schema, tc.table_name FROM information_schema.table_constraints tc " +
                "  JOIN information_schema.constraint_column_usage ccu " +
                "    ON ccu.constraint_name=tc.constraint_name AND ccu.table_schema=tc.table_schema " +
                "  WHERE tc.constraint_type='FOREIGN KEY' AND ccu.table_schema=@s AND ccu.table_name=@n";
            var prm = new System.Collections.Generic.Dictionary<string, object> { { "@s", schema }, { "@n", name } };
            return BuildLineage(databaseName, upstream, downstream, prm);
        }

        public override TuningPlan GetTuningPlan(string databaseName, string query, bool actual)
        {
            var plan = new TuningPlan { Format = "pg-json" };
            try
            {
                // With actual set, ANALYZE runs the statement for real, so a statement that
                // changes data takes effect. The query text is appended after the EXPLAIN prefix
                // as given.
                string sql = actual
                    ? "EXPLAIN (ANALYZE, BUFFERS, FORMAT JSON) " + query
                    : "EXPLAIN (FORMAT JSON) " + query;
                plan.Raw = RunPlanText(databaseName, sql);
            }
            catch (Exception e) { plan.ErrorMessage = e.Message; }
            return plan;
        }
    }
}
