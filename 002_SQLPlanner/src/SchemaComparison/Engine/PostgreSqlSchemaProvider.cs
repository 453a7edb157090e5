/*
 * Reads a PostgreSQL database's schema from the system catalogs into a SchemaModel, and runs sync
 * scripts against a target database. ReadSchema opens one connection and calls the Read* methods
 * in a fixed order. Tables are read first and keyed by lower-cased schema-qualified name, and the
 * column, index, key, check and comment readers attach rows only to tables already in that map.
 * Script text comes from PostgreSqlScriptGenerator. ExecuteScript and ExecuteScriptSafe split the
 * script with SplitPostgres and run every statement in a single transaction; the Safe variant logs
 * each statement's outcome instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace SchemaComparison.Engine
{
    public class PostgreSqlSchemaProvider : ISchemaProvider
    {
        // user schemas only — pg_catalog, information_schema and pg toast/temp schemas are excluded.
        private const string UserSchemaFilter =
            "n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg_%'";

        public DbPlatform Platform { get { return DbPlatform.PostgreSql; } }

        /// <summary>
        /// Resolves the Npgsql DbProviderFactory at run time through DbFactoryLoader, from the
        /// assembly and type names given. Open calls this again for every connection it creates.
        /// </summary>
        private static DbProviderFactory Factory()
        {
            return DbFactoryLoader.Load(new[] { "Npgsql" }, "Npgsql.NpgsqlFactory", "PostgreSQL");
        }

        /// <summary>
        /// Applies defaults before handing values to the driver: port 5432 unless c.Port is
        /// positive, database "postgres" when none is given, a 30 second connect timeout when the
        /// setting is not positive, and empty strings for null credentials. For example, Port 0 and
        /// Database null give Port=5432 and Database=postgres, unless HostPort.Split changes the
        /// port.
        /// </summary>
        public string BuildConnectionString(ConnectionInfo c)
        {
            // A plain DbConnectionStringBuilder is used, so the keys below are written as Npgsql's
            // connection-string key names in literal strings.
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
            int port = c.Port > 0 ? c.Port : 5432;
            // The port is passed by ref, so HostPort.Split can replace the default or configured
            // port with one taken from the server text.
            string host = HostPort.Split(c.Server, ref port);
            csb["Host"] = host;
            csb["Port"] = port;
            csb["Database"] = string.IsNullOrEmpty(c.Database) ? "postgres" : c.Database;
            csb["Username"] = c.UserName ?? "";
            csb["Password"] = c.Password ?? "";
            csb["Timeout"] = c.ConnectTimeoutSeconds > 0 ? c.ConnectTimeoutSeconds : 30;
            // Only these four normalized values set an SSL Mode key, and each is passed through
            // unchanged.
            switch (c.NormalizedSslMode)
            {
                case "Disable": csb["SSL Mode"] = "Disable"; break;
                case "Prefer": csb["SSL Mode"] = "Prefer"; break;
                case "Require": csb["SSL Mode"] = "Require"; break;
                case "VerifyFull": csb["SSL Mode"] = "VerifyFull"; break;
                // Any other value: no SSL Mode key, so the driver's default applies.
            }
            return csb.ConnectionString;
        }

        /// <summary>
        /// Returns a connection that is already open. Each caller owns it and disposes it in a
        /// using block.
        /// </summary>
        private DbConnection Open(ConnectionInfo c)
        {
            DbConnection conn = Factory().CreateConnection();
            conn.ConnectionString = BuildConnectionString(c);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// A CommandTimeout of 0 removes the ADO.NET command time limit, so long catalog reads and
        /// DDL statements are not cut off. Every command built here therefore runs without a limit.
        /// </summary>
        private static DbCommand Cmd(DbConnection conn, string sql)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 0;
            return cmd;
        }

        /// <summary>
        /// Succeeds when no exception is thrown. Errors from opening the connection or from running
        /// SELECT 1 reach the caller unchanged.
        /// </summary>
        public void TestConnection(ConnectionInfo connection)
        {
            using (DbConnection conn = Open(connection))
            using (DbCommand cmd = Cmd(conn, "SELECT 1"))
                cmd.ExecuteScalar();
        }

        /// <summary>
        /// Lists only databases that are not templates and that accept connections, sorted by name.
        /// The connection used is the one described by the given ConnectionInfo.
        /// </summary>
        public List<string> ListDatabases(ConnectionInfo connection)
        {
            List<string> result = new List<string>();
            using (DbConnection conn = Open(connection))
            using (DbCommand cmd = Cmd(conn, "SELECT datname FROM pg_database WHERE datistemplate = false AND datallowconn = true ORDER BY datname"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                    result.Add(r.GetString(0));
            return result;
        }

        /// <summary>
        /// All catalog reads share one open connection and fill the same model. Materialized views
        /// and user-defined types are read only when options include their kind; every other kind
        /// is read whatever the options say.
        /// </summary>
        public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
        {
            SchemaModel model = new SchemaModel();
            model.DatabaseName = connection.Database;
            using (DbConnection conn = Open(connection))
            {
                // Progress is reported with -1 as the total while a count is unknown, then with
                // count of count once a collection is filled.
                options.ReportProgress("Reading tables", 0, -1);
                // Must run first. Every later table-level reader looks its rows up through Find
                // and drops any row whose table is not already in model.Tables.
                ReadTables(conn, model);
                options.ReportProgress("Tables", model.Tables.Count, model.Tables.Count);

                options.ReportProgress("Reading columns", 0, -1);
                ReadColumns(conn, model);

                options.ReportProgress("Reading indexes & keys", 0, -1);
                ReadIndexes(conn, model);
                ReadForeignKeys(conn, model);
                ReadCheckConstraints(conn, model);

                options.ReportProgress("Reading sequences", 0, -1);
                ReadSequences(conn, model);
                options.ReportProgress("Sequences", model.Sequences.Count, model.Sequences.Count);

                options.ReportProgress("Reading views", 0, -1);
                ReadViews(conn, model);
                options.ReportProgress("Reading routines", 0, -1);
                ReadRoutines(conn, model);
                if (options.IsKindIncluded(DbObjectKind.MaterializedView))
                    ReadMaterializedViews(conn, model);

                options.ReportProgress("Reading triggers", 0, -1);
                ReadTriggers(conn, model);
                options.ReportProgress("Triggers", model.Triggers.Count, model.Triggers.Count);

                // Runs after ReadColumns because it writes Description onto ColumnModel objects
                // that must already exist.
                ReadComments(conn, model);

                if (options.IsKindIncluded(DbObjectKind.UserDefinedType))
                    ReadUserDefinedTypes(conn, model);
            }
            return model;
        }

        // Table and column comments come from obj_description/col_description, which are PostgreSQL-only.
        private void ReadComments(DbConnection conn, SchemaModel model)
        {
            // Any failure here becomes one read warning rather than failing the schema read. Table
            // descriptions set before a failing column query stay in the model.
            try
            {
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 0;
                    cmd.CommandText =
                        "SELECT n.nspname, c.relname, obj_description(c.oid, 'pg_class') " +
                        "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
                        "WHERE c.relkind = 'r' AND n.nspname NOT IN ('pg_catalog','information_schema') AND obj_description(c.oid, 'pg_class') IS NOT NULL";
                    using (DbDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // The schema filter in these queries is narrower than
                            // UserSchemaFilter. Rows from pg_% schemas still have no effect,
                            // because no table key was created for them.
                            string key = (r.GetString(0) + "." + r.GetString(1)).ToLowerInvariant();
                            if (model.Tables.ContainsKey(key))
                                model.Tables[key].Description = r.IsDBNull(2) ? null : r.GetString(2);
                        }
                }
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 0;
                    cmd.CommandText =
                        "SELECT n.nspname, c.relname, a.attname, col_description(c.oid, a.attnum) " +
                        "FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
                        "WHERE c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped AND n.nspname NOT IN ('pg_catalog','information_schema') " +
                        "AND col_description(c.oid, a.attnum) IS NOT NULL";
                    using (DbDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string key = (r.GetString(0) + "." + r.GetString(1)).ToLowerInvariant();
                            if (!model.Tables.ContainsKey(key)) continue;
                            string col = r.GetString(2);
                            // Each comment row triggers a linear, case-insensitive search of the
                            // table's columns, and the search stops at the first match.
                            foreach (ColumnModel c in model.Tables[key].Columns)
                                if (string.Equals(c.Name, col, StringComparison.OrdinalIgnoreCase))
                                {
                                    c.Description = r.IsDBNull(3) ? null : r.GetString(3);
                                    break;
                                }
                        }
                }
            }
            catch (Exception ex)
            {
                model.ReadWarnings.Add("Table/column comments could not be read (" + ex.Message + "). Comparison continues without them.");
            }
        }

        /// <summary>
        /// Only relkind 'r' rows, ordinary tables, become TableModel entries. The lower-cased
        /// qualified name is the key that Find reproduces for every later lookup.
        /// </summary>
        private void ReadTables(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, c.relname AS name " +
                "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE c.relkind = 'r' AND " + UserSchemaFilter + " ORDER BY n.nspname, c.relname"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    TableModel t = new TableModel { Schema = DbRead.Str(r, "schema"), Name = DbRead.Str(r, "name") };
                    model.Tables[t.QualifiedName.ToLowerInvariant()] = t;
                }
        }

        /// <summary>
        /// Rows are ordered by attnum, so each table's Columns list is filled in ordinal order.
        /// Dropped columns and system columns (attnum &lt;= 0) are excluded in SQL, and the
        /// nullable flag is the negation of attnotnull.
        /// </summary>
        private void ReadColumns(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, c.relname AS tbl, a.attname AS col, a.attnum AS ord, " +
                "format_type(a.atttypid, a.atttypmod) AS data_type, NOT a.attnotnull AS is_nullable, " +
                "COALESCE(pg_get_expr(ad.adbin, ad.adrelid), '') AS default_expr, a.attidentity AS ident, " +
                "a.attgenerated AS gen, coll.collname AS collation " +
                "FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "LEFT JOIN pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum " +
                "LEFT JOIN pg_collation coll ON coll.oid = a.attcollation " +
                "WHERE c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped AND " + UserSchemaFilter +
                " ORDER BY n.nspname, c.relname, a.attnum"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    TableModel t = Find(model, DbRead.Str(r, "schema"), DbRead.Str(r, "tbl"));
                    if (t == null) continue;
                    // attidentity is a single character. The trims make an empty, blank or NUL
                    // value count as no identity, so only a real code such as 'a' or 'd' sets
                    // IsIdentity.
                    string ident = DbRead.Str(r, "ident") ?? "";
                    string identChar = ident.Trim().Trim('\0');
                    string gen = DbRead.Str(r, "gen") ?? "";
                    string defExpr = DbRead.Str(r, "default_expr") ?? "";
                    ColumnModel col = new ColumnModel
                    {
                        Name = DbRead.Str(r, "col"),
                        OrdinalPosition = DbRead.Int(r, "ord"),
                        DataType = DbRead.Str(r, "data_type"),
                        IsNullable = DbRead.Bool(r, "is_nullable"),
                        IsIdentity = identChar.Length > 0,
                        Collation = DbRead.Str(r, "collation"),
                    };
                    // For a stored generated column (attgenerated 's'), pg_attrdef holds the
                    // generation expression. That expression goes to ComputedDefinition, not to
                    // DefaultDefinition.
                    if (gen == "s")
                    {
                        col.IsComputed = true;
                        col.ComputedDefinition = defExpr;
                    }
                    else if (identChar.Length == 0 && defExpr.Length > 0)
                    {
                        col.DefaultDefinition = defExpr;
                    }
                    t.Columns.Add(col);
                }
        }

        /// <summary>
        /// Reads one row per index key column and groups the rows into one IndexModel per index
        /// name. An expression entry (0 in indkey) matches no pg_attribute row, so it adds no key
        /// column.
        /// </summary>
        private void ReadIndexes(DbConnection conn, SchemaModel model)
        {
            // indexes including their owning-constraint flag (PK) and uniqueness; one row per index column,
            // ordered by position, descending flag taken from the indoption bit with value 1.
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, t.relname AS tbl, ic.relname AS idx, ix.indisunique AS is_unique, " +
                "ix.indisprimary AS is_primary, a.attname AS col, array_position(string_to_array(ix.indkey::text, ' ')::int[], a.attnum::int) AS pos, " +
                "COALESCE((string_to_array(ix.indoption::text, ' ')::int[])[array_position(string_to_array(ix.indkey::text, ' ')::int[], a.attnum::int)] & 1, 0) AS is_desc " +
                "FROM pg_index ix JOIN pg_class t ON t.oid = ix.indrelid JOIN pg_class ic ON ic.oid = ix.indexrelid " +
                "JOIN pg_namespace n ON n.oid = t.relnamespace JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = ANY(ix.indkey) " +
                "WHERE " + UserSchemaFilter + " ORDER BY n.nspname, t.relname, ic.relname, pos"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    TableModel t = Find(model, DbRead.Str(r, "schema"), DbRead.Str(r, "tbl"));
                    if (t == null) continue;
                    IndexModel ix = FindOrAddIndex(t, DbRead.Str(r, "idx"));
                    // The uniqueness and primary-key flags are rewritten on every row of the same
                    // index, each time with the same value.
                    ix.IsUnique = DbRead.Bool(r, "is_unique");
                    ix.IsPrimaryKey = DbRead.Bool(r, "is_primary");
                    // COALESCE in the query makes is_desc 0 when indoption has no element at that
                    // position, so a missing flag reads as ascending.
                    bool desc = Convert.ToInt32(r["is_desc"]) == 1;
                    // Key columns are stored as "name ASC" or "name DESC" in key order, which the
                    // ORDER BY on pos guarantees.
                    ix.KeyColumns.Add(DbRead.Str(r, "col") + (desc ? " DESC" : " ASC"));
                }
        }

        /// <summary>
        /// generate_subscripts yields each 1-based position in conkey, and the same position in
        /// confkey gives the referenced column. For example, conkey {2,3} and confkey {1,2} give
        /// two rows pairing local attnum 2 with referenced attnum 1, then 3 with 2.
        /// </summary>
        private void ReadForeignKeys(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT con.conname AS name, n.nspname AS schema, cl.relname AS tbl, fn.nspname AS ref_schema, fcl.relname AS ref_table, " +
                "att.attname AS col, fatt.attname AS ref_col, ord.n AS pos, con.confdeltype AS del, con.confupdtype AS upd " +
                "FROM pg_constraint con JOIN pg_class cl ON cl.oid = con.conrelid JOIN pg_namespace n ON n.oid = cl.relnamespace " +
                "JOIN pg_class fcl ON fcl.oid = con.confrelid JOIN pg_namespace fn ON fn.oid = fcl.relnamespace " +
                "JOIN LATERAL generate_subscripts(con.conkey, 1) AS ord(n) ON true " +
                "JOIN pg_attribute att ON att.attrelid = con.conrelid AND att.attnum = con.conkey[ord.n] " +
                "JOIN pg_attribute fatt ON fatt.attrelid = con.confrelid AND fatt.attnum = con.confkey[ord.n] " +
                "WHERE con.contype = 'f' AND " + UserSchemaFilter + " ORDER BY n.nspname, cl.relname, con.conname, ord.n"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    TableModel t = Find(model, DbRead.Str(r, "schema"), DbRead.Str(r, "tbl"));
                    if (t == null) continue;
                    // Rows of one constraint arrive together in position order, so Columns and
                    // ReferencedColumns grow in parallel and stay index-aligned.
                    ForeignKeyModel fk = FindOrAddForeignKey(t, DbRead.Str(r, "name"));
                    fk.ReferencedSchema = DbRead.Str(r, "ref_schema");
                    fk.ReferencedTable = DbRead.Str(r, "ref_table");
                    fk.Columns.Add(DbRead.Str(r, "col"));
                    fk.ReferencedColumns.Add(DbRead.Str(r, "ref_col"));
                    // The action codes and referenced names are rewritten on every row of the
                    // constraint, each time with the same values.
                    fk.OnDelete = FkAction(DbRead.Str(r, "del"));
                    fk.OnUpdate = FkAction(DbRead.Str(r, "upd"));
                }
        }

        /// <summary>
        /// The query has no ORDER BY, so each table's CheckConstraints list follows the order the
        /// server returns.
        /// </summary>
        private void ReadCheckConstraints(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, cl.relname AS tbl, con.conname AS name, pg_get_constraintdef(con.oid) AS def " +
                "FROM pg_constraint con JOIN pg_class cl ON cl.oid = con.conrelid JOIN pg_namespace n ON n.oid = cl.relnamespace " +
                "WHERE con.contype = 'c' AND " + UserSchemaFilter))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    TableModel t = Find(model, DbRead.Str(r, "schema"), DbRead.Str(r, "tbl"));
                    if (t == null) continue;
                    string def = DbRead.Str(r, "def") ?? "";
                    // pg_get_constraintdef returns text such as "CHECK ((qty > 0))". Removing the
                    // six-character prefix stores "((qty > 0))".
                    if (def.StartsWith("CHECK ", StringComparison.OrdinalIgnoreCase)) def = def.Substring(6);
                    t.CheckConstraints.Add(new CheckConstraintModel { Name = DbRead.Str(r, "name"), Definition = def });
                }
        }

        /// <summary>
        /// Runs in two passes. The descriptive query's reader is closed before the per-sequence
        /// queries run on the same connection. Tuple items are schema, name, data type, increment,
        /// min, max and the cycle flag, in that order.
        /// </summary>
        private void ReadSequences(DbConnection conn, SchemaModel model)
        {
            // Sequence metadata comes from pg_sequences, with the data type from information_schema.sequences.
            // The *current* value (last_value) can only be read from the sequence's own relation,
            // hence the per-sequence query below.
            List<Tuple<string, string, string, string, string, string, bool>> described = new List<Tuple<string, string, string, string, string, string, bool>>();
            using (DbCommand cmd = Cmd(conn,
                "SELECT ps.schemaname AS schema, ps.sequencename AS name, isq.data_type AS data_type, " +
                "ps.increment_by AS increment, ps.min_value, ps.max_value, ps.cycle " +
                "FROM pg_sequences ps " +
                "JOIN information_schema.sequences isq " +
                "  ON isq.sequence_schema = ps.schemaname AND isq.sequence_name = ps.sequencename " +
                "WHERE ps.schemaname NOT IN ('pg_catalog','information_schema') ORDER BY ps.schemaname, ps.sequencename"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                    described.Add(Tuple.Create(
                        DbRead.Str(r, "schema"),
                        DbRead.Str(r, "name"),
                        DbRead.Str(r, "data_type"),
                        DbRead.Str(r, "increment"),
                        DbRead.Str(r, "min_value"),
                        DbRead.Str(r, "max_value"),
                        DbRead.Bool(r, "cycle")));

            foreach (Tuple<string, string, string, string, string, string, bool> seq in described)
            {
                // Stays null when the current-value query fails or returns no row, so the sequence
                // is still recorded, only without a StartValue.
                string startValue = null;
                try
                {
                    using (DbCommand cur = Cmd(conn, "SELECT last_value, is_called FROM " + QuoteSeq(seq.Item1, seq.Item2)))
                    using (DbDataReader rr = cur.ExecuteReader())
                    {
                        if (rr.Read())
                        {
                            long last = Convert.ToInt64(rr.GetValue(0));
                            bool isCalled = DbRead.Bool(rr, "is_called");
                            // last_value has not been issued yet when is_called is false, so the next value is last_value itself.
                            long step, parsedInc;
                            // StartValue holds the next value the sequence would hand out, not its
                            // declared START. With last_value 10 and increment 5, is_called true
                            // gives 15 and false gives 10. An increment that does not parse falls
                            // back to 1.
                            step = long.TryParse(seq.Item4, out parsedInc) ? parsedInc : 1;
                            startValue = (isCalled ? last + step : last).ToString();
                        }
                    }
                }
                catch
                {
                    // A racing DROP, or a sequence the caller lacks privilege on, must not fail the whole comparison.
                }

                SequenceModel sequence = new SequenceModel
                {
                    Schema = seq.Item1,
                    Name = seq.Item2,
                    DataType = seq.Item3,
                    StartValue = startValue,
                    Increment = seq.Item4,
                    MinValue = seq.Item5,
                    MaxValue = seq.Item6,
                    IsCycling = seq.Item7,
                };
                // Keyed by the lower-cased qualified name, so a later entry with the same key
                // replaces an earlier one.
                model.Sequences[sequence.QualifiedName.ToLowerInvariant()] = sequence;
            }
        }

        /// <summary>
        /// Wraps each part in double quotes and doubles any embedded quote. For example, schema
        /// public and name order"s give "public"."order""s".
        /// </summary>
        private static string QuoteSeq(string schema, string name)
        {
            return "\"" + schema.Replace("\"", "\"\"") + "\".\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// pg_get_viewdef with true returns the pretty-printed SELECT body. A CREATE VIEW header
        /// with quoted names and a CRLF is put before it, so Definition is a complete statement.
        /// </summary>
        private void ReadViews(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, c.relname AS name, pg_get_viewdef(c.oid, true) AS def " +
                "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE c.relkind = 'v' AND " + UserSchemaFilter + " ORDER BY n.nspname, c.relname"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string schema = DbRead.Str(r, "schema");
                    string name = DbRead.Str(r, "name");
                    string def = DbRead.Str(r, "def") ?? "";
                    // The key is built directly from the unquoted schema and name, lower-cased.
                    model.Views[(schema + "." + name).ToLowerInvariant()] = new ModuleModel
                    {
                        Kind = DbObjectKind.View,
                        Schema = schema,
                        Name = name,
                        Definition = "CREATE VIEW " + Q(schema) + "." + Q(name) + " AS\r\n" + def,
                    };
                }
        }

        /// <summary>
        /// Enums, composites and domains are read in one try block. A failure in a later section
        /// leaves the entries already added and adds a single warning.
        /// </summary>
        private void ReadUserDefinedTypes(DbConnection conn, SchemaModel model)
        {
            // Enums, composites and domains are read; range types are not.
            try
            {
                // ---- enums ----
                Dictionary<string, List<string>> enumLabels = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Both maps compare ids case-insensitively. The schema and name recorded are those
                // of the first row seen for each id.
                Dictionary<string, Tuple<string, string>> enumKey = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
                using (DbCommand cmd = Cmd(conn,
                    "SELECT n.nspname AS schema, t.typname AS name, e.enumlabel AS label " +
                    "FROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace JOIN pg_enum e ON e.enumtypid = t.oid " +
                    "WHERE t.typtype = 'e' AND " + UserSchemaFilter + " ORDER BY n.nspname, t.typname, e.enumsortorder"))
                using (DbDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string schema = DbRead.Str(r, "schema");
                        string name = DbRead.Str(r, "name");
                        string id = schema + "." + name;
                        List<string> labels;
                        // Rows come sorted by type and then by enumsortorder, so appending keeps
                        // the labels in declared order.
                        if (!enumLabels.TryGetValue(id, out labels))
                        {
                            enumLabels[id] = labels = new List<string>();
                            enumKey[id] = Tuple.Create(schema, name);
                        }
                        labels.Add(DbRead.Str(r, "label"));
                    }
                foreach (KeyValuePair<string, List<string>> kv in enumLabels)
                {
                    Tuple<string, string> key = enumKey[kv.Key];
                    // order matters for enums and changing it forces a rebuild, so the label sequence must survive verbatim
                    string values = string.Join(", ", kv.Value.ConvertAll(delegate(string l) { return "'" + l.Replace("'", "''") + "'"; }));
                    // Quotes each label as a string literal, doubling any single quote, while
                    // schema and type names stay unquoted. For example, labels new and it's give
                    // CREATE TYPE public.state AS ENUM ('new', 'it''s');
                    string def = "CREATE TYPE " + key.Item1 + "." + key.Item2 + " AS ENUM (" + values + ");";
                    model.UserDefinedTypes[kv.Key.ToLowerInvariant()] = new ModuleModel
                    {
                        Kind = DbObjectKind.UserDefinedType, Schema = key.Item1, Name = key.Item2, Definition = def
                    };
                }

                // ---- composites ----
                Dictionary<string, List<string>> attrs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, Tuple<string, string>> compKey = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
                // relkind 'c' = a composite type's backing relation; excludes the implicit row type of a table
                // (relkind 'r'), which would otherwise be spuriously reported as a composite type here.
                using (DbCommand cmd = Cmd(conn,
                    "SELECT n.nspname AS schema, t.typname AS name, a.attname AS col, format_type(a.atttypid, a.atttypmod) AS coltype " +
                    "FROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace JOIN pg_class c ON c.oid = t.typrelid AND c.relkind = 'c' " +
                    "JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped " +
                    "WHERE t.typtype = 'c' AND " + UserSchemaFilter + " ORDER BY n.nspname, t.typname, a.attnum"))
                using (DbDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string schema = DbRead.Str(r, "schema");
                        string name = DbRead.Str(r, "name");
                        string id = schema + "." + name;
                        List<string> cols;
                        if (!attrs.TryGetValue(id, out cols))
                        {
                            attrs[id] = cols = new List<string>();
                            compKey[id] = Tuple.Create(schema, name);
                        }
                        // Each attribute becomes "name type", using format_type so modifiers such
                        // as varchar length are kept. Rows are ordered by attnum.
                        cols.Add(DbRead.Str(r, "col") + " " + DbRead.Str(r, "coltype"));
                    }
                foreach (KeyValuePair<string, List<string>> kv in attrs)
                {
                    Tuple<string, string> key = compKey[kv.Key];
                    // Example: attributes x integer and y integer of public.pt give CREATE TYPE
                    // public.pt AS (x integer, y integer);
                    string def = "CREATE TYPE " + key.Item1 + "." + key.Item2 + " AS (" + string.Join(", ", kv.Value) + ");";
                    model.UserDefinedTypes[kv.Key.ToLowerInvariant()] = new ModuleModel
                    {
                        Kind = DbObjectKind.UserDefinedType, Schema = key.Item1, Name = key.Item2, Definition = def
                    };
                }

                // ---- domains ----
                // Domain check constraints live in pg_constraint with contypid pointing at the domain.
                Dictionary<uint, string> domainChecks = new Dictionary<uint, string>();
                // contypid <> 0 limits this query to domain constraints. string_agg joins them
                // with spaces, sorted by name, each as CONSTRAINT quoted-name definition. No
                // schema filter is applied, but only domains read below are looked up.
                using (DbCommand cmd = Cmd(conn,
                    "SELECT con.contypid AS type_oid, " +
                    "string_agg('CONSTRAINT ' || quote_ident(con.conname) || ' ' || pg_get_constraintdef(con.oid), ' ' ORDER BY con.conname) AS checks " +
                    "FROM pg_constraint con WHERE con.contype = 'c' AND con.contypid <> 0 GROUP BY con.contypid"))
                using (DbDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        domainChecks[Convert.ToUInt32(r.GetValue(0))] = DbRead.Str(r, "checks") ?? "";
                using (DbCommand cmd = Cmd(conn,
                    "SELECT n.nspname AS schema, t.typname AS name, t.oid AS type_oid, format_type(t.typbasetype, t.typtypmod) AS basetype, " +
                    "t.typnotnull, pg_get_expr(t.typdefaultbin, 0) AS default_expr " +
                    "FROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace WHERE t.typtype = 'd' AND " + UserSchemaFilter))
                using (DbDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string schema = DbRead.Str(r, "schema");
                        string name = DbRead.Str(r, "name");
                        uint typeOid = Convert.ToUInt32(r.GetValue(r.GetOrdinal("type_oid")));
                        string baseType = DbRead.Str(r, "basetype");
                        string defaultExpr = DbRead.Str(r, "default_expr");
                        bool notNull = DbRead.Bool(r, "typnotnull");
                        // Parts are appended in the order DEFAULT, NOT NULL, constraints. For
                        // example, this gives CREATE DOMAIN public.qty AS integer DEFAULT 1 NOT
                        // NULL CONSTRAINT positive CHECK ((VALUE > 0));
                        StringBuilder sb = new StringBuilder("CREATE DOMAIN " + schema + "." + name + " AS " + baseType);
                        if (!string.IsNullOrEmpty(defaultExpr)) sb.Append(" DEFAULT ").Append(defaultExpr);
                        if (notNull) sb.Append(" NOT NULL");
                        string checks;
                        if (domainChecks.TryGetValue(typeOid, out checks) && !string.IsNullOrEmpty(checks))
                            sb.Append(' ').Append(checks);
                        sb.Append(';');
                        string id = (schema + "." + name).ToLowerInvariant();
                        model.UserDefinedTypes[id] = new ModuleModel
                        {
                            Kind = DbObjectKind.UserDefinedType, Schema = schema, Name = name, Definition = sb.ToString()
                        };
                    }
            }
            catch (Exception ex)
            {
                model.ReadWarnings.Add("User-defined types could not be read (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Errors become one read warning. Entries added before a failure stay in the model.
        /// </summary>
        private void ReadMaterializedViews(DbConnection conn, SchemaModel model)
        {
            // pg_matviews.definition holds the SELECT body without the CREATE wrapper, so build it here.
            try
            {
                using (DbCommand cmd = Cmd(conn,
                    "SELECT schemaname, matviewname, definition FROM pg_matviews " +
                    "WHERE schemaname NOT IN ('pg_catalog','information_schema')"))
                using (DbDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string schema = DbRead.Str(r, "schemaname");
                        string name = DbRead.Str(r, "matviewname");
                        string select = DbRead.Str(r, "definition");
                        // A null or empty definition gives a null Definition, and the view still
                        // gets an entry. Otherwise the names are wrapped in double quotes without
                        // doubling embedded quotes, and the body is trimmed.
                        string full = string.IsNullOrEmpty(select)
                            ? null
                            : "CREATE MATERIALIZED VIEW \"" + schema + "\".\"" + name + "\" AS\n" + select.Trim();
                        model.MaterializedViews[(schema + "." + name).ToLowerInvariant()] = new ModuleModel
                        {
                            Kind = DbObjectKind.MaterializedView, Schema = schema, Name = name, Definition = full
                        };
                        // A matview with no definition is still reported, with a warning.
                        if (full == null)
                            model.ReadWarnings.Add("Materialized view " + schema + "." + name
                                + ": definition unavailable; reported but skipped.");
                    }
            }
            catch (Exception ex)
            {
                model.ReadWarnings.Add("Materialized views could not be read (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Only functions ('f') and procedures ('p') are read. The identity argument list becomes
        /// part of Name and of the key, so overloads stay separate. For example, add(integer,
        /// integer) in public is keyed "public.add(integer, integer)".
        /// </summary>
        private void ReadRoutines(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, p.proname AS name, p.prokind AS kind, " +
                "pg_get_function_identity_arguments(p.oid) AS args, pg_get_functiondef(p.oid) AS def " +
                "FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
                "WHERE p.prokind IN ('f','p') AND " + UserSchemaFilter + " ORDER BY n.nspname, p.proname"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string schema = DbRead.Str(r, "schema");
                    string name = DbRead.Str(r, "name");
                    string kind = DbRead.Str(r, "kind"); // 'f' = function, 'p' = procedure
                    string args = DbRead.Str(r, "args");
                    string def = DbRead.Str(r, "def");
                    bool isProcedure = kind == "p";
                    string luKey = name + "(" + args + ")";
                    ModuleModel routine = new ModuleModel
                    {
                        Kind = isProcedure ? DbObjectKind.StoredProcedure : DbObjectKind.Function,
                        Schema = schema,
                        Name = luKey,
                        Definition = string.IsNullOrEmpty(def) ? null : def,
                    };
                    (isProcedure ? model.Procedures : model.Functions)[(schema + "." + luKey).ToLowerInvariant()] = routine;
                }
        }

        /// <summary>
        /// tgisinternal excludes triggers the server creates internally, such as those behind
        /// foreign-key constraints. pg_get_triggerdef with true returns the pretty-printed CREATE
        /// TRIGGER text.
        /// </summary>
        private void ReadTriggers(DbConnection conn, SchemaModel model)
        {
            using (DbCommand cmd = Cmd(conn,
                "SELECT n.nspname AS schema, c.relname AS tbl, tg.tgname AS name, pg_get_triggerdef(tg.oid, true) AS def " +
                "FROM pg_trigger tg JOIN pg_class c ON c.oid = tg.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
                "WHERE NOT tg.tgisinternal AND " + UserSchemaFilter + " ORDER BY n.nspname, tg.tgname"))
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string schema = DbRead.Str(r, "schema");
                    string name = DbRead.Str(r, "name");
                    // The key is schema, table and trigger name, so same-named triggers on
                    // different tables in one schema stay apart.
                    string tbl = DbRead.Str(r, "tbl");
                    model.Triggers[(schema + "." + tbl + "." + name).ToLowerInvariant()] = new ModuleModel
                    {
                        Kind = DbObjectKind.Trigger,
                        Schema = schema, Name = name,
                        Definition = DbRead.Str(r, "def"),
                    };
                }
        }

        /// <summary>
        /// Each call builds a new generator from the given options, so no generator state carries
        /// over between calls.
        /// </summary>
        public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new PostgreSqlScriptGenerator(options).Generate(source, target, result);
        }

        public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            return new PostgreSqlScriptGenerator(options).GenerateUnits(source, target, result);
        }

        public string GetScriptHeader(SchemaModel source, SchemaModel target)
        {
            // The header is built with default ComparisonOptions rather than the caller's options.
            return new PostgreSqlScriptGenerator(new ComparisonOptions()).BuildHeader(source, target);
        }

        /// <summary>
        /// Blank statements are skipped. On any error the rollback is attempted, and its own
        /// failure is swallowed so the original exception is rethrown with its stack trace.
        /// </summary>
        public void ExecuteScript(ConnectionInfo target, string script)
        {
            // Postgres DDL is transactional, so the whole script runs in one transaction — all-or-nothing.
            List<string> statements = SplitPostgres(script);
            using (DbConnection conn = Open(target))
            using (DbTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    foreach (string stmt in statements)
                    {
                        string s = stmt.Trim();
                        if (s.Length == 0) continue;
                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandTimeout = 0;
                            // Each command must be enlisted in the transaction explicitly, or it
                            // would not run as part of it.
                            cmd.Transaction = tx;
                            cmd.CommandText = s;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Never rethrows statement failures. The outcome is returned in DeploymentResult, with
        /// per-statement log entries, the executed count and whether the rollback worked. Failures
        /// in Open or BeginTransaction happen outside the try and still propagate.
        /// </summary>
        public DeploymentResult ExecuteScriptSafe(ConnectionInfo target, string script)
        {
            DeploymentResult result = new DeploymentResult { SupportsTransactionalDdl = true };
            List<string> statements = new List<string>();
            // Statements are trimmed and blanks dropped before counting, so TotalStatements and
            // the 1-based indexes in the log refer to the same list.
            foreach (string stmt in SplitPostgres(script))
                if (stmt.Trim().Length > 0) statements.Add(stmt.Trim());
            result.TotalStatements = statements.Count;

            using (DbConnection conn = Open(target))
            using (DbTransaction tx = conn.BeginTransaction())
            {
                int idx = 0;
                try
                {
                    foreach (string s in statements)
                    {
                        // idx is incremented before execution, so on failure it is the 1-based
                        // number of the failing statement. For example, if the third of five
                        // fails, LogFail gets 3 and statements[2], and ExecutedStatements is 2.
                        idx++;
                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandTimeout = 0;
                            cmd.Transaction = tx;
                            cmd.CommandText = s;
                            cmd.ExecuteNonQuery();
                        }
                        result.LogOk(idx, s);
                    }
                    tx.Commit();
                    result.Succeeded = true;
                }
                catch (Exception ex)
                {
                    // The range check gives empty statement text when no statement had started,
                    // that is when idx is 0.
                    result.LogFail(idx, (idx >= 1 && idx <= statements.Count) ? statements[idx - 1] : "", ex);
                    result.ExecutedStatements = idx - 1; // the failing statement is not counted as applied
                    // RolledBack is false when the rollback itself throws. That exception is not
                    // reported further.
                    try { tx.Rollback(); result.RolledBack = true; } catch { result.RolledBack = false; }
                }
            }
            return result;
        }

        /// <summary>
        /// Splits a Postgres SQL script into statements. Semicolons inside single-quoted strings, dollar-quoted
        /// blocks (function bodies may contain ';') and comments are left alone; -- and /* */ comments are kept in
        /// the output so the report stays readable.
        /// </summary>
        public static List<string> SplitPostgres(string script)
        {
            // Scans the script one character at a time. A semicolon outside quotes and comments
            // ends the current statement and is not kept. Text after the last semicolon becomes a
            // final statement. A piece that holds only whitespace is dropped, but a comment-only
            // piece is kept.
            List<string> statements = new List<string>();
            if (string.IsNullOrEmpty(script)) return statements;
            StringBuilder cur = new StringBuilder();
            int i = 0, n = script.Length;
            while (i < n)
            {
                char c = script[i];
                // The line comment is copied up to but not including the newline, which the next
                // pass appends as ordinary text.
                if (c == '-' && i + 1 < n && script[i + 1] == '-')
                {
                    // line comment
                    while (i < n && script[i] != '\n') { cur.Append(script[i]); i++; }
                }
                else if (c == '/' && i + 1 < n && script[i + 1] == '*')
                {
                    // block comment
                    cur.Append("/*"); i += 2;
                    while (i + 1 < n && !(script[i] == '*' && script[i + 1] == '/')) { cur.Append(script[i]); i++; }
                    if (i + 1 < n) { cur.Append("*/"); i += 2; }
                }
                else if (c == '\'')
                {
                    // single-quoted string; '' is an escaped quote
                    cur.Append(c); i++;
                    // A doubled quote stays inside the string. For example, in 'it''s; x' the
                    // semicolon is not a split point. An unterminated string runs to the end of
                    // the script.
                    while (i < n)
                    {
                        cur.Append(script[i]);
                        if (script[i] == '\'')
                        {
                            if (i + 1 < n && script[i + 1] == '\'') { cur.Append(script[i + 1]); i += 2; continue; }
                            i++; break;
                        }
                        i++;
                    }
                }
                else if (c == '$')
                {
                    // dollar quote: $tag$ ... $tag$ (tag optional)
                    string tag = ReadDollarTag(script, i);
                    // The body is copied up to the next occurrence of the same tag, so semicolons
                    // inside $fn$ ... $fn$ do not split. Without a closing tag, the rest of the
                    // script joins the current statement.
                    if (tag != null)
                    {
                        cur.Append(tag);
                        i += tag.Length;
                        int end = script.IndexOf(tag, i, StringComparison.Ordinal);
                        if (end < 0) { cur.Append(script.Substring(i)); i = n; continue; }
                        cur.Append(script.Substring(i, end - i));
                        cur.Append(tag);
                        i = end + tag.Length;
                        continue;
                    }
                    // A $ that does not open a tag, as in the parameter $1, is copied as an
                    // ordinary character.
                    cur.Append(c); i++;
                }
                else if (c == ';')
                {
                    if (cur.ToString().Trim().Length > 0) statements.Add(cur.ToString());
                    cur.Length = 0;
                    i++;
                }
                else
                {
                    cur.Append(c); i++;
                }
            }
            if (cur.ToString().Trim().Length > 0) statements.Add(cur.ToString());
            return statements;
        }

        /// <summary>If the text at pos is a dollar-quote opening tag ($$ or $identifier$), returns the tag; otherwise null.</summary>
        private static string ReadDollarTag(string s, int pos)
        {
            // Reads letters, digits and underscores after the $ and returns a tag only if another
            // $ follows. For example, "$$" gives "$$", "$body$" gives "$body$", and "$1 " gives
            // null. char.IsLetterOrDigit also accepts non-ASCII letters.
            int j = pos + 1;
            StringBuilder tag = new StringBuilder("$");
            while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) { tag.Append(s[j]); j++; }
            if (j < s.Length && s[j] == '$') { tag.Append('$'); return tag.ToString(); }
            return null;
        }

        /// <summary>
        /// Maps pg_constraint action codes to the model's action names. Null is treated as 'a', and
        /// 'a' and any unknown code give NO_ACTION.
        /// </summary>
        private static string FkAction(string code)
        {
            switch ((code ?? "a").ToLowerInvariant())
            {
                case "c": return "CASCADE";
                case "n": return "SET_NULL";
                case "d": return "SET_DEFAULT";
                case "r": return "RESTRICT";
                default: return "NO_ACTION";
            }
        }

        /// <summary>
        /// Doubles embedded double quotes, so my"view becomes "my""view". Null gives an empty
        /// quoted identifier.
        /// </summary>
        private static string Q(string name)
        {
            return name == null ? "\"\"" : "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds the same lower-cased schema.table key that the table map uses, falling back to
        /// the bare table name when the schema is empty. Returns null when the table is absent, and
        /// callers then skip the row.
        /// </summary>
        private static TableModel Find(SchemaModel model, string schema, string table)
        {
            string key = (string.IsNullOrEmpty(schema) ? table : schema + "." + table).ToLowerInvariant();
            return model.Tables.ContainsKey(key) ? model.Tables[key] : null;
        }

        /// <summary>
        /// A linear, case-insensitive search by name, so every row of one index is merged into a
        /// single IndexModel. The cost grows with the table's index count for each row.
        /// </summary>
        private static IndexModel FindOrAddIndex(TableModel t, string name)
        {
            foreach (IndexModel x in t.Indexes)
                if (string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) return x;
            IndexModel ix = new IndexModel { Name = name };
            t.Indexes.Add(ix);
            return ix;
        }

        /// <summary>
        /// Same merge rule as FindOrAddIndex. Multi-column constraints arrive as several rows and
        /// collect into one ForeignKeyModel per name.
        /// </summary>
        private static ForeignKeyModel FindOrAddForeignKey(TableModel t, string name)
        {
            foreach (ForeignKeyModel x in t.ForeignKeys)
                if (string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) return x;
            ForeignKeyModel fk = new ForeignKeyModel { Name = name };
            t.ForeignKeys.Add(fk);
            return fk;
        }
    }
}
