using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using MySqlConnector;

namespace SchemaComparison.Engine;

/// <summary>
/// MySQL provider. Uses MySQL-native catalog views (INFORMATION_SCHEMA) accessed through
/// MySqlConnector (or MySql.Data). A MySQL "schema" is a database; the connection's Database selects it.
///
/// SSL: explicit Normalized SslMode switches MySqlSslMode (None/Preferred/Required/VerifyFull);
/// a pristine target (SslMode unset) first tries Required then falls back to None so legacy
/// servers still work.
/// </summary>
public class MySqlSchemaProvider : ISchemaProvider
{
    public DbPlatform Platform => DbPlatform.MySql;

    private static DbProviderFactory Factory() =>
        DbFactoryLoader.Load(new[] { "MySqlConnector", "MySql.Data" },
                             new[] { "MySqlConnector.MySqlConnectorFactory", "MySql.Data.MySqlClient.MySqlClientFactory" },
                             "MySQL");

    public string BuildConnectionString(ConnectionInfo c)
    {
        string mode = c.NormalizedSslMode;
        string sslMode = (mode is "Default" or "Disable") ? "None" : MySqlSslMode(mode);
        return BuildConnectionString(c, sslMode);
    }

    private static string MySqlSslMode(string mode)
    {
        switch (mode)
        {
            case "Disable":    return "None";
            case "Prefer":     return "Preferred";
            case "VerifyFull": return "VerifyFull";
            default:           return "Required";
        }
    }

    private string BuildConnectionString(ConnectionInfo c, string sslMode)
    {
        var sb = new System.Data.Common.DbConnectionStringBuilder();
        int port = c.Port > 0 ? c.Port : 3306;
        var server = HostPort.Split(c.Server, ref port);
        sb["Server"] = server;
        sb["Port"] = port;
        if (!string.IsNullOrEmpty(c.Database)) sb["Database"] = c.Database;
        sb["Uid"] = c.UserName ?? "";
        sb["Pwd"] = c.Password ?? "";
        sb["SslMode"] = sslMode;
        // Allow RSA key retrieval when we explicitly opt out of SSL; otherwise the driver still
        // attempts to retrieve the server public key and fails with "unable to retrieve RSA public
        // key. Enable 'AllowPublicKeyRetrieval' or use an encrypted connection".
        if (sslMode == "None" || sslMode == "Preferred")
            sb["AllowPublicKeyRetrieval"] = "True";
        // Test from the UI can supply a timeout; let the target catalog reader wait for busy hosts.
        sb["Connection Timeout"] = c.ConnectTimeoutSeconds > 0 ? c.ConnectTimeoutSeconds : 30;
        return sb.ConnectionString;
    }

    private DbConnection Open(ConnectionInfo c)
    {
        var f = Factory();
        string mode = c.NormalizedSslMode;
        if (mode != "Default")
        {
            var conn = f.CreateConnection();
            conn.ConnectionString = BuildConnectionString(c, MySqlSslMode(mode));
            conn.Open();
            return conn;
        }
        try
        {
            var conn = f.CreateConnection();
            conn.ConnectionString = BuildConnectionString(c, "Required");
            conn.Open();
            return conn;
        }
        catch
        {
            var conn = f.CreateConnection();
            conn.ConnectionString = BuildConnectionString(c, "None");
            conn.Open();
            return conn;
        }
    }

    private static DbCommand Cmd(DbConnection conn, string sql)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 0;
        return cmd;
    }

    public void TestConnection(ConnectionInfo connection)
    {
        using var conn = Open(connection);
        using var cmd = Cmd(conn, "SELECT 1"); cmd.ExecuteScalar();
    }

    public List<string> ListDatabases(ConnectionInfo connection)
    {
        var result = new List<string>();
        using var conn = Open(connection);
        using var cmd = Cmd(conn, "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA " +
            "WHERE SCHEMA_NAME NOT IN ('information_schema','performance_schema','mysql','sys') " +
            "ORDER BY SCHEMA_NAME");
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(r.GetString(0));
        return result;
    }

    // ------------- Read ------------------------------------------------

    public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
    {
        var model = new SchemaModel { DatabaseName = connection.Database };
        string db = DbRead.Lit(connection.Database);
        _byName.Clear();

        using var conn = Open(connection);
        options.ReportProgress("Reading tables", 0, -1);
        ReadTables(conn, db, model);
        options.ReportProgress("Tables", model.Tables.Count, model.Tables.Count);

        options.ReportProgress("Reading columns", 0, -1);
        ReadColumns(conn, db, model);

        options.ReportProgress("Reading indexes & keys", 0, -1);
        ReadIndexes(conn, db, model);
        ReadForeignKeys(conn, db, model);
        ReadCheckConstraints(conn, db, model);

        options.ReportProgress("Reading views", 0, -1);
        ReadViews(conn, db, model);
        options.ReportProgress("Reading routines", 0, -1);
        ReadRoutines(conn, db, connection.Database, model);
        options.ReportProgress("Reading triggers", 0, -1);
        ReadTriggers(conn, db, model);
        options.ReportProgress("Triggers", model.Triggers.Count, model.Triggers.Count);
        ReadComments(conn, db, model);
        // Events are database-owned ("database-level" programmability) and only read when that
        // kind is included. Needs EVENT privilege; absence is tolerated.
        if (options.IsKindIncluded(DbObjectKind.DbLevelObject))
            ReadEvents(conn, db, model);
        return model;
    }

    // DATABASE-LEVEL programmability: MySQL events, read live with SHOW CREATE EVENT.
    private void ReadEvents(DbConnection conn, string db, SchemaModel model)
    {
        try
        {
            var names = new List<string>();
            using (var cmd = Cmd(conn, "SELECT EVENT_NAME FROM INFORMATION_SCHEMA.EVENTS " +
                                       "WHERE EVENT_SCHEMA = '" + db.Replace("'", "''") + "'"))
            using (var r = cmd.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0));

            foreach (var name in names)
            {
                string def = null;
                try
                {
                    using var c = Cmd(conn, "SHOW CREATE EVENT `" + name.Replace("`", "``") + "`");
                    using var r = c.ExecuteReader();
                    if (r.Read()) def = DbRead.Str(r, "Create Event");
                }
                catch { }
                if (string.IsNullOrEmpty(def))
                    model.ReadWarnings.Add($"Event {name}: create text could not be read; reported but skipped.");
                string key = "EVT:" + name;
                model.DbLevelObjects[key.ToLowerInvariant()] = new ModuleModel
                    { Kind = DbObjectKind.DbLevelObject, Schema = "", Name = key, Definition = def };
            }
        }
        catch (Exception ex)
        {
            model.ReadWarnings.Add($"MySQL events could not be read ({ex.Message}).");
        }
    }

    // Table and column comments from INFORMATION_SCHEMA. Best effort.
    private void ReadComments(DbConnection conn, string db, SchemaModel model)
    {
        try
        {
            using (var cmd = Cmd(conn, "SELECT TABLE_NAME, TABLE_COMMENT FROM INFORMATION_SCHEMA.TABLES " +
                                       "WHERE TABLE_SCHEMA = '" + db.Replace("'", "''") + "' AND TABLE_TYPE = 'BASE TABLE'"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string name = r.GetString(0).ToLowerInvariant();
                    string text = r.IsDBNull(1) ? null : r.GetString(1);
                    if (!string.IsNullOrEmpty(text) && model.Tables.ContainsKey(name))
                        model.Tables[name].Description = text;
                }

            using (var cmd = Cmd(conn, "SELECT TABLE_NAME, COLUMN_NAME, COLUMN_COMMENT FROM INFORMATION_SCHEMA.COLUMNS " +
                                       "WHERE TABLE_SCHEMA = '" + db.Replace("'", "''") + "' AND COLUMN_COMMENT <> ''"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string table = r.GetString(0).ToLowerInvariant();
                    if (!model.Tables.ContainsKey(table)) continue;
                    string col = r.GetString(1);
                    string text = r.IsDBNull(2) ? null : r.GetString(2);
                    foreach (var c in model.Tables[table].Columns)
                        if (string.Equals(c.Name, col, StringComparison.OrdinalIgnoreCase)) { c.Description = text; break; }
                }
        }
        catch (Exception ex)
        {
            model.ReadWarnings.Add($"Table/column comments could not be read ({ex.Message}). Comparison continues without them.");
        }
    }

    private void ReadTables(DbConnection conn, string db, SchemaModel model)
    {
        using var cmd = Cmd(conn, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES " +
                                  "WHERE TABLE_SCHEMA='" + db + "' AND TABLE_TYPE='BASE TABLE' ORDER BY TABLE_NAME");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // MySQL has no user schemas; empty Schema avoids phantom schema ALTERs.
            var t = new TableModel { Schema = "", Name = r.GetString(0) };
            model.Tables[t.QualifiedName.ToLowerInvariant()] = t;
            _byName[t.Name] = t;   // MySQL is schema-agnostic: resolve children of all schemas by name
        }
    }

    private void ReadColumns(DbConnection conn, string db, SchemaModel model)
    {
        string sql =
            "SELECT TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, COLUMN_TYPE, IS_NULLABLE, " +
            "COLUMN_DEFAULT, EXTRA, COLLATION_NAME, GENERATION_EXPRESSION " +
            "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='" + db + "' " +
            "ORDER BY TABLE_NAME, ORDINAL_POSITION";
        using var cmd = Cmd(conn, sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string table = DbRead.Str(r, "TABLE_NAME");
            var t = Find(model, table);
            if (t == null) continue;

            string extra = DbRead.Str(r, "EXTRA") ?? "";
            string gen = DbRead.Str(r, "GENERATION_EXPRESSION") ?? "";   // non-empty => computed
            var col = new ColumnModel
            {
                Name = DbRead.Str(r, "COLUMN_NAME"),
                OrdinalPosition = DbRead.Int(r, "ORDINAL_POSITION"),
                DataType = DbRead.Str(r, "COLUMN_TYPE"),                 // e.g. varchar(50), int(11), decimal(10,2)
                IsNullable = string.Equals(DbRead.Str(r, "IS_NULLABLE"), "YES", StringComparison.OrdinalIgnoreCase),
                IsIdentity = extra.IndexOf("auto_increment", StringComparison.OrdinalIgnoreCase) >= 0,
                DefaultDefinition = DbRead.Str(r, "COLUMN_DEFAULT"),
                Collation = DbRead.Str(r, "COLLATION_NAME"),
            };
            if (gen.Length > 0) { col.IsComputed = true; col.ComputedDefinition = gen; }
            t.Columns.Add(col);
        }
    }

    private void ReadIndexes(DbConnection conn, string db, SchemaModel model)
    {
        string sql =
            "SELECT TABLE_NAME, INDEX_NAME, NON_UNIQUE, SEQ_IN_INDEX, COLUMN_NAME, COLLATION " +
            "FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA='" + db + "' " +
            "ORDER BY TABLE_NAME, INDEX_NAME, SEQ_IN_INDEX";
        using var cmd = Cmd(conn, sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            string name = DbRead.Str(r, "INDEX_NAME");
            var idx = FindOrAddIndex(t, name);
            idx.IsUnique = DbRead.Int(r, "NON_UNIQUE") == 0;
            idx.IsPrimaryKey = string.Equals(name, "PRIMARY", StringComparison.OrdinalIgnoreCase);
            string dir = string.Equals(DbRead.Str(r, "COLLATION"), "D", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC";
            idx.KeyColumns.Add($"{DbRead.Str(r, "COLUMN_NAME")}{dir}");
        }
    }

    private void ReadForeignKeys(DbConnection conn, string db, SchemaModel model)
    {
        string sql =
            "SELECT k.CONSTRAINT_NAME, k.TABLE_NAME, k.COLUMN_NAME, k.ORDINAL_POSITION, " +
            "k.REFERENCED_TABLE_NAME, k.REFERENCED_COLUMN_NAME, " +
            "rc.DELETE_RULE, rc.UPDATE_RULE " +
            "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k " +
            "JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc " +
            "  ON rc.CONSTRAINT_SCHEMA=k.CONSTRAINT_SCHEMA AND rc.CONSTRAINT_NAME=k.CONSTRAINT_NAME " +
            "WHERE k.CONSTRAINT_SCHEMA='" + db + "' AND k.REFERENCED_TABLE_NAME IS NOT NULL " +
            "ORDER BY k.TABLE_NAME, k.CONSTRAINT_NAME, k.ORDINAL_POSITION";
        using var cmd = Cmd(conn, sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            var fk = FindOrAddForeignKey(t, DbRead.Str(r, "CONSTRAINT_NAME"));
            fk.ReferencedSchema = "";   // empty = consumer's default database (see TableModel.Schema note)
            fk.ReferencedTable = DbRead.Str(r, "REFERENCED_TABLE_NAME");
            fk.Columns.Add(DbRead.Str(r, "COLUMN_NAME"));
            fk.ReferencedColumns.Add(DbRead.Str(r, "REFERENCED_COLUMN_NAME"));
            fk.OnDelete = Rule(DbRead.Str(r, "DELETE_RULE"));
            fk.OnUpdate = Rule(DbRead.Str(r, "UPDATE_RULE"));
        }
    }

    private void ReadCheckConstraints(DbConnection conn, string db, SchemaModel model)
    {
        // MariaDB names a column CHECK after its column (unnamed ones CONSTRAINT_1), so one name can
        // sit on several tables; its CHECK_CONSTRAINTS has TABLE_NAME. MySQL 8's has not (names are
        // unique per schema there), so that query fails and the join by name below is used.
        try
        {
            using var cmd = Cmd(conn, "SELECT TABLE_NAME, CONSTRAINT_NAME, CHECK_CLAUSE FROM INFORMATION_SCHEMA.CHECK_CONSTRAINTS WHERE CONSTRAINT_SCHEMA=@db");
            var prm = cmd.CreateParameter();
            prm.ParameterName = "@db";
            prm.Value = db;
            cmd.Parameters.Add(prm);
            AddCheckConstraints(cmd, model);
            return;
        }
        catch { }
        try
        {
            string sql =
                "SELECT tc.TABLE_NAME, cc.CONSTRAINT_NAME, cc.CHECK_CLAUSE " +
                "FROM INFORMATION_SCHEMA.CHECK_CONSTRAINTS cc " +
                "JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc " +
                "  ON tc.CONSTRAINT_SCHEMA=cc.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME=cc.CONSTRAINT_NAME " +
                "WHERE cc.CONSTRAINT_SCHEMA='" + db + "'";
            using var cmd = Cmd(conn, sql);
            AddCheckConstraints(cmd, model);
        }
        catch { /* CHECK_CONSTRAINTS is MySQL 8.0.16+; absence on older servers is fine */ }
    }

    private void AddCheckConstraints(DbCommand cmd, SchemaModel model)
    {
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var t = Find(model, DbRead.Str(r, "TABLE_NAME"));
            if (t == null) continue;
            t.CheckConstraints.Add(new CheckConstraintModel
            {
                Name = DbRead.Str(r, "CONSTRAINT_NAME"),
                Definition = DbRead.Str(r, "CHECK_CLAUSE"),
            });
        }
    }


    private void ReadViews(DbConnection conn, string db, SchemaModel model)
    {
        // MySQL's VIEW_DEFINITION is stored fully qualified (`<schema>`.`table`). Strip the
        // database qualifier so the view resolves against whatever database it is executed in.
        string prefix = "`" + db.Replace("`", "``") + "`.";
        string sql =
            "SELECT TABLE_NAME, VIEW_DEFINITION FROM INFORMATION_SCHEMA.VIEWS " +
            "WHERE TABLE_SCHEMA='" + db + "' ORDER BY TABLE_NAME";
        using var cmd = Cmd(conn, sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string name = DbRead.Str(r, "TABLE_NAME");
            string body = (DbRead.Str(r, "VIEW_DEFINITION") ?? "").Replace(prefix, "");
            string ddl = "CREATE VIEW `" + name.Replace("`", "``") + "` AS\r\n" + body;
            model.Views[name.ToLowerInvariant()] = new ModuleModel
                { Kind = DbObjectKind.View, Schema = "", Name = name, Definition = ddl };
        }
    }

    private void ReadRoutines(DbConnection conn, string db, string dbRaw, SchemaModel model)
    {
        // Collect the routine names first, then read each body with SHOW CREATE so the returned
        // CREATE PROCEDURE/FUNCTION statement is used verbatim (handles DELIMITER $$ block bodies,
        // which parse awkwardly from information_schema.routines).
        var routines = new List<string[]>();
        using (var cmd = Cmd(conn, "SELECT ROUTINE_NAME, ROUTINE_TYPE FROM INFORMATION_SCHEMA.ROUTINES " +
                                  "WHERE ROUTINE_SCHEMA='" + db + "' ORDER BY ROUTINE_NAME"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) routines.Add(new[] { DbRead.Str(r, "ROUTINE_NAME"), DbRead.Str(r, "ROUTINE_TYPE") });

        foreach (var row in routines)
        {
            string name = row[0]; bool isFn = string.Equals(row[1], "FUNCTION", StringComparison.OrdinalIgnoreCase);
            // backtick-quote database and routine so names with spaces/reserved words still resolve
            string sqlCmd = (isFn ? "SHOW CREATE FUNCTION `" : "SHOW CREATE PROCEDURE `") + dbRaw.Replace("`", "``") + "`.`" + name.Replace("`", "``") + "`";
            string kind = isFn ? "FUNCTION" : "PROCEDURE";
            string ddl = null;
            try
            {
                using var c2 = Cmd(conn, sqlCmd);
                using var r2 = c2.ExecuteReader();
                if (r2.Read()) ddl = DbRead.Str(r2, (isFn ? "Create Function" : "Create Procedure"));
            }
            catch { ddl = null; }   // routine unreadable (no privilege) - kept without a definition rather than crash
            // An unreadable routine stays in the model with no definition, so the comparison
            // reports it and the script skips it instead of creating or dropping it.
            if (string.IsNullOrEmpty(ddl))
            {
                ddl = null;
                model.ReadWarnings.Add($"{kind} {name}: create text could not be read; reported but skipped.");
            }
            else ddl = StripDefiner(ddl);
            var mkind = isFn ? DbObjectKind.Function : DbObjectKind.StoredProcedure;
            var m = new ModuleModel { Kind = mkind, Schema = "", Name = name, Definition = ddl };
            (isFn ? model.Functions : model.Procedures)[name.ToLowerInvariant()] = m;
        }
    }

    private void ReadTriggers(DbConnection conn, string db, SchemaModel model)
    {
        // INFORMATION_SCHEMA.TRIGGERS does not carry the full source, but it does expose timing,
        // event, table and body - enough to rebuild the CREATE TRIGGER for comparison and deploy.
        string sql =
            "SELECT TRIGGER_NAME, ACTION_TIMING, EVENT_MANIPULATION, EVENT_OBJECT_TABLE, ACTION_STATEMENT " +
            "FROM INFORMATION_SCHEMA.TRIGGERS WHERE TRIGGER_SCHEMA='" + db + "' ORDER BY TRIGGER_NAME";
        using var cmd = Cmd(conn, sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string name = DbRead.Str(r, "TRIGGER_NAME");
            string timing = DbRead.Str(r, "ACTION_TIMING");
            string evt = DbRead.Str(r, "EVENT_MANIPULATION");
            string tbl = DbRead.Str(r, "EVENT_OBJECT_TABLE");
            string body = DbRead.Str(r, "ACTION_STATEMENT");
            string ddl = $"CREATE TRIGGER `{name.Replace("`", "``")}` {timing} {evt} ON `{(tbl ?? "").Replace("`", "``")}` FOR EACH ROW\r\n{body}";
            model.Triggers[name.ToLowerInvariant()] = new ModuleModel
                { Kind = DbObjectKind.Trigger, Schema = "", Name = name, Definition = ddl };
        }
    }

    // ------------- Script ----------------------------------------------

    public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        => new MySqlScriptGenerator(options).Generate(source, target, result);
    public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        => new MySqlScriptGenerator(options).GenerateUnits(source, target, result);
    public string GetScriptHeader(SchemaModel source, SchemaModel target) => new MySqlScriptGenerator(new ComparisonOptions()).BuildHeader(source, target);

    public void ExecuteScript(ConnectionInfo target, string script)
    {
        // DDL autocommits anyway; run each complete statement (SplitMySql is delimiter-aware so
        // routine/trigger bodies that contain ';' are sent whole).
        var statements = SplitMySql(script);
        using var conn = Open(target);
        foreach (var s in statements)
        {
            string trimmed = s.Trim();
            if (trimmed.Length == 0) continue;
            using var cmd = Cmd(conn, trimmed);
            cmd.ExecuteNonQuery();
        }
    }

    public DeploymentResult ExecuteScriptSafe(ConnectionInfo target, string script)
    {
        var result = new DeploymentResult { SupportsTransactionalDdl = false };
        var statements = new List<string>();
        foreach (var s in SplitMySql(script)) { if (s.Trim().Length > 0) statements.Add(s.Trim()); }
        result.TotalStatements = statements.Count;
        using var conn = Open(target);
        int executed = 0;
        try
        {
            foreach (var s in statements)
            {
                executed++;
                using var cmd = Cmd(conn, s);
                cmd.ExecuteNonQuery();
                result.LogOk(executed, s);
            }
            result.Succeeded = true;
        }
        catch (Exception ex)
        {
            result.LogFail(executed, executed >= 1 && executed <= statements.Count ? statements[executed - 1] : "", ex);
            result.ExecutedStatements = executed - 1;
            result.RolledBack = false;   // MySQL DDL autocommits; no changes are rolled back
        }
        return result;
    }

    /// <summary>
    /// Splits a MySQL script on statement delimiters while respecting `DELIMITER &lt;token&gt;`
    /// directives, so routine/trigger bodies (defined under e.g. DELIMITER $$) are returned whole.
    /// </summary>
    public static List<string> SplitMySql(string script)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(script)) return result;

        string delim = ";";
        var buffer = new StringBuilder();
        var lines = script.Replace("\r\n", "\n").Split('\n');
        foreach (var raw in lines)
        {
            string line = raw;
            string trimmed = line.Trim();

            if (trimmed.StartsWith("DELIMITER ", StringComparison.OrdinalIgnoreCase))
            {
                FlushBuffer(result, buffer, delim);
                delim = trimmed.Substring("DELIMITER ".Length).Trim();
                continue;
            }

            // Standalone comment lines before any statement content are dropped; otherwise pass through.
            if (trimmed.StartsWith("--") && buffer.Length == 0) continue;

            buffer.Append(line).Append('\n');
            string accumulated = buffer.ToString().TrimEnd();
            if (accumulated.EndsWith(delim, StringComparison.Ordinal))
            {
                // Strip only the TRAILING delimiter, so an identical substring inside the
                // statement body is left untouched.
                string stmt = accumulated.Substring(0, accumulated.Length - delim.Length);
                if (stmt.Trim().Length > 0) result.Add(stmt);
                buffer.Length = 0;
            }
        }
        FlushBuffer(result, buffer, delim);
        return result;
    }

    private static void FlushBuffer(List<string> result, StringBuilder buffer, string delim)
    {
        string stmt = buffer.ToString().TrimEnd();
        if (stmt.EndsWith(delim, StringComparison.Ordinal)) stmt = stmt.Substring(0, stmt.Length - delim.Length);
        if (stmt.Trim().Length > 0) result.Add(stmt);
        buffer.Length = 0;
    }

    // ------------- helpers ---------------------------------------------

    private static string Rule(string r)
    {
        if (string.IsNullOrEmpty(r)) return "NO_ACTION";   // MySQL REFERENTIAL_CONSTRAINTS gives 'NO ACTION'
        return r.Trim().ToUpperInvariant().Replace(' ', '_');
    }

    /// <summary>Removes the DEFINER=`user`@`host` clause from a SHOW CREATE statement so the
    /// source's definer is not replayed onto the target (auto-adopting the connection user).</summary>
    private static string StripDefiner(string ddl)
    {
        if (string.IsNullOrEmpty(ddl)) return ddl;
        int idx = ddl.IndexOf("DEFINER=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return ddl;
        int end = idx + "DEFINER=".Length;
        // consume up to and including the first space after the definer
        int spaces = 0;
        while (end < ddl.Length && spaces < 1)
        {
            if (ddl[end] == ' ') spaces++;
            end++;
        }
        return ddl.Substring(0, idx) + ddl.Substring(end);
    }

    private TableModel Find(SchemaModel model, string table)
    {
        if (!_byName.TryGetValue(table ?? "", out var t)) return null;
        return t;
    }
    private static IndexModel FindOrAddIndex(TableModel t, string name)
    {
        foreach (var i in t.Indexes) if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        var idx = new IndexModel { Name = name }; t.Indexes.Add(idx); return idx;
    }
    private static ForeignKeyModel FindOrAddForeignKey(TableModel t, string name)
    {
        foreach (var f in t.ForeignKeys) if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
        var fk = new ForeignKeyModel { Name = name }; t.ForeignKeys.Add(fk); return fk;
    }

    // MySQL is schema-agnostic: resolve children of all schemas by name.
    private readonly Dictionary<string, TableModel> _byName = new(StringComparer.OrdinalIgnoreCase);
}
