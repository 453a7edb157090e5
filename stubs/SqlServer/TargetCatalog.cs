// Stand-in for SQL Server as a target: the catalog views (sys.*, INFORMATION_SCHEMA.*) and dynamic
// views a statement names are made, just before it runs, as temp tables of the session's SQLite
// connection, from the databases' own files, the server state kept in master and the live sessions.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    /// <summary>Column lists of the views the stand-in answers (only the columns the product reads).</summary>
    private static readonly Dictionary<string, string> Views = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.databases"] = "name SYSNAME, database_id INT, source_database_id INT, owner_sid VARBINARY, create_date DATETIME, compatibility_level TINYINT, collation_name SYSNAME, user_access TINYINT, user_access_desc NVARCHAR, is_read_only BIT, is_auto_close_on BIT, is_auto_shrink_on BIT, state TINYINT, state_desc NVARCHAR, is_in_standby BIT, recovery_model TINYINT, recovery_model_desc NVARCHAR, page_verify_option_desc NVARCHAR, is_encrypted BIT, is_cdc_enabled BIT, is_query_store_on BIT, log_reuse_wait_desc NVARCHAR, snapshot_isolation_state_desc NVARCHAR, is_read_committed_snapshot_on BIT, containment TINYINT, replica_id UNIQUEIDENTIFIER",
        ["sys.master_files"] = "database_id INT, file_id INT, file_guid UNIQUEIDENTIFIER, type TINYINT, type_desc NVARCHAR, data_space_id INT, name SYSNAME, physical_name NVARCHAR, state TINYINT, state_desc NVARCHAR, size INT, max_size INT, growth INT, is_percent_growth BIT, is_read_only BIT",
        ["sys.database_files"] = "file_id INT, file_guid UNIQUEIDENTIFIER, type TINYINT, type_desc NVARCHAR, data_space_id INT, name SYSNAME, physical_name NVARCHAR, state TINYINT, state_desc NVARCHAR, size INT, max_size INT, growth INT, is_percent_growth BIT, is_read_only BIT",
        ["sys.schemas"] = "name SYSNAME, schema_id INT, principal_id INT",
        ["sys.objects"] = "name SYSNAME, object_id INT, principal_id INT, schema_id INT, parent_object_id INT, type NVARCHAR, type_desc NVARCHAR, create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT, is_published BIT, is_schema_published BIT",
        ["sys.tables"] = "name SYSNAME, object_id INT, principal_id INT, schema_id INT, parent_object_id INT, type NVARCHAR, type_desc NVARCHAR, create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT, lob_data_space_id INT, is_tracked_by_cdc BIT, temporal_type TINYINT, is_memory_optimized BIT, is_external BIT",
        ["sys.views"] = "name SYSNAME, object_id INT, principal_id INT, schema_id INT, parent_object_id INT, type NVARCHAR, type_desc NVARCHAR, create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT",
        ["sys.procedures"] = "name SYSNAME, object_id INT, principal_id INT, schema_id INT, parent_object_id INT, type NVARCHAR, type_desc NVARCHAR, create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT",
        ["sys.sql_modules"] = "object_id INT, definition NVARCHAR, uses_ansi_nulls BIT, uses_quoted_identifier BIT, is_schema_bound BIT",
        ["sys.columns"] = "object_id INT, name SYSNAME, column_id INT, system_type_id TINYINT, user_type_id INT, max_length SMALLINT, precision TINYINT, scale TINYINT, collation_name SYSNAME, is_nullable BIT, is_identity BIT, is_computed BIT, is_sparse BIT, is_rowguidcol BIT, default_object_id INT, rule_object_id INT",
        ["sys.types"] = "name SYSNAME, system_type_id TINYINT, user_type_id INT, schema_id INT, principal_id INT, max_length SMALLINT, precision TINYINT, scale TINYINT, collation_name SYSNAME, is_nullable BIT, is_user_defined BIT, is_assembly_type BIT, is_table_type BIT",
        ["sys.table_types"] = "name SYSNAME, system_type_id TINYINT, user_type_id INT, schema_id INT, is_user_defined BIT, is_table_type BIT, type_table_object_id INT",
        ["sys.identity_columns"] = "object_id INT, name SYSNAME, column_id INT, seed_value BIGINT, increment_value BIGINT, last_value BIGINT",
        ["sys.default_constraints"] = "name SYSNAME, object_id INT, schema_id INT, parent_object_id INT, parent_column_id INT, type NVARCHAR, definition NVARCHAR",
        ["sys.computed_columns"] = "object_id INT, name SYSNAME, column_id INT, definition NVARCHAR, is_persisted BIT",
        ["sys.check_constraints"] = "name SYSNAME, object_id INT, parent_object_id INT, parent_column_id INT, definition NVARCHAR, is_disabled BIT",
        ["sys.key_constraints"] = "name SYSNAME, object_id INT, schema_id INT, parent_object_id INT, type NVARCHAR, type_desc NVARCHAR, unique_index_id INT",
        ["sys.indexes"] = "object_id INT, name SYSNAME, index_id INT, type TINYINT, type_desc NVARCHAR, is_unique BIT, data_space_id INT, ignore_dup_key BIT, is_primary_key BIT, is_unique_constraint BIT, fill_factor TINYINT, is_padded BIT, is_disabled BIT, is_hypothetical BIT, allow_row_locks BIT, allow_page_locks BIT, has_filter BIT, filter_definition NVARCHAR",
        ["sys.index_columns"] = "object_id INT, index_id INT, index_column_id INT, column_id INT, key_ordinal TINYINT, partition_ordinal TINYINT, is_descending_key BIT, is_included_column BIT",
        ["sys.foreign_keys"] = "name SYSNAME, object_id INT, schema_id INT, parent_object_id INT, type NVARCHAR, referenced_object_id INT, key_index_id INT, is_disabled BIT, is_not_trusted BIT, delete_referential_action TINYINT, delete_referential_action_desc NVARCHAR, update_referential_action TINYINT, update_referential_action_desc NVARCHAR",
        ["sys.foreign_key_columns"] = "constraint_object_id INT, constraint_column_id INT, parent_object_id INT, parent_column_id INT, referenced_object_id INT, referenced_column_id INT",
        ["sys.partitions"] = "partition_id BIGINT, object_id INT, index_id INT, partition_number INT, hobt_id BIGINT, rows BIGINT, data_compression TINYINT, data_compression_desc NVARCHAR",
        ["sys.data_spaces"] = "name SYSNAME, data_space_id INT, type NVARCHAR, type_desc NVARCHAR, is_default BIT",
        ["sys.filegroups"] = "name SYSNAME, data_space_id INT, type NVARCHAR, type_desc NVARCHAR, is_default BIT, is_read_only BIT",
        ["sys.stats"] = "object_id INT, name SYSNAME, stats_id INT, auto_created BIT, user_created BIT, no_recompute BIT",
        ["sys.extended_properties"] = "class TINYINT, class_desc NVARCHAR, major_id INT, minor_id INT, name SYSNAME, value NVARCHAR",
        ["sys.sequences"] = "name SYSNAME, object_id INT, schema_id INT, user_type_id INT, start_value BIGINT, increment BIGINT, minimum_value BIGINT, maximum_value BIGINT, is_cycling BIT",
        ["sys.synonyms"] = "name SYSNAME, object_id INT, schema_id INT, base_object_name NVARCHAR",
        ["sys.partition_functions"] = "name SYSNAME, function_id INT",
        ["sys.partition_schemes"] = "name SYSNAME, data_space_id INT, function_id INT",
        ["sys.xml_schema_collections"] = "name SYSNAME, xml_collection_id INT, schema_id INT",
        ["sys.assemblies"] = "name SYSNAME, assembly_id INT, permission_set_desc NVARCHAR, is_user_defined BIT",
        ["sys.fulltext_catalogs"] = "name SYSNAME, fulltext_catalog_id INT",
        ["sys.services"] = "name SYSNAME, service_id INT",
        ["information_schema.tables"] = "TABLE_CATALOG SYSNAME, TABLE_SCHEMA SYSNAME, TABLE_NAME SYSNAME, TABLE_TYPE NVARCHAR",
        ["information_schema.columns"] = "TABLE_CATALOG SYSNAME, TABLE_SCHEMA SYSNAME, TABLE_NAME SYSNAME, COLUMN_NAME SYSNAME, ORDINAL_POSITION INT, COLUMN_DEFAULT NVARCHAR, IS_NULLABLE NVARCHAR, DATA_TYPE NVARCHAR, CHARACTER_MAXIMUM_LENGTH INT, NUMERIC_PRECISION TINYINT, NUMERIC_SCALE INT, DATETIME_PRECISION SMALLINT, COLLATION_NAME SYSNAME",
        ["information_schema.schemata"] = "CATALOG_NAME SYSNAME, SCHEMA_NAME SYSNAME, SCHEMA_OWNER SYSNAME",
        ["information_schema.views"] = "TABLE_CATALOG SYSNAME, TABLE_SCHEMA SYSNAME, TABLE_NAME SYSNAME, VIEW_DEFINITION NVARCHAR",
        ["information_schema.routines"] = "ROUTINE_CATALOG SYSNAME, ROUTINE_SCHEMA SYSNAME, ROUTINE_NAME SYSNAME, ROUTINE_TYPE NVARCHAR, ROUTINE_DEFINITION NVARCHAR",
    };

    private sealed class ColumnMeta
    {
        public int Id; public string Name, Type, Default; public bool Nullable, Identity;
        public int TypeId, UserTypeId, MaxLength, Precision, Scale;
    }

    private sealed class IndexMeta
    {
        public int Id; public string Name, Filter; public bool Unique, Primary, UniqueConstraint;
        public List<(int Column, bool Desc)> Columns = new();
    }

    private sealed class TableMeta
    {
        public long Id; public string Name, Sql, Type; public long Rows;
        public List<ColumnMeta> Columns = new();
        public List<IndexMeta> Indexes = new();
        public List<(string Name, string Table, List<(string From, string To)> Cols, string OnDelete, string OnUpdate)> ForeignKeys = new();
    }

    private sealed class ModuleMeta { public long Id; public long Parent; public string Name, Type, TypeDesc, Definition; }

    // T-SQL type name -> system_type_id, max_length, precision, scale
    private static readonly Dictionary<string, (int Id, int Length, int Precision, int Scale)> SystemTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image"] = (34, 16, 0, 0), ["text"] = (35, 16, 0, 0), ["uniqueidentifier"] = (36, 16, 0, 0), ["date"] = (40, 3, 10, 0),
        ["time"] = (41, 5, 16, 7), ["datetime2"] = (42, 8, 27, 7), ["datetimeoffset"] = (43, 10, 34, 7), ["tinyint"] = (48, 1, 3, 0),
        ["smallint"] = (52, 2, 5, 0), ["int"] = (56, 4, 10, 0), ["smalldatetime"] = (58, 4, 16, 0), ["real"] = (59, 4, 24, 0),
        ["money"] = (60, 8, 19, 4), ["datetime"] = (61, 8, 23, 3), ["float"] = (62, 8, 53, 0), ["sql_variant"] = (98, 8016, 0, 0),
        ["ntext"] = (99, 16, 0, 0), ["bit"] = (104, 1, 1, 0), ["decimal"] = (106, 17, 18, 0), ["numeric"] = (108, 17, 18, 0),
        ["smallmoney"] = (122, 4, 10, 4), ["bigint"] = (127, 8, 19, 0), ["varbinary"] = (165, 8000, 0, 0), ["varchar"] = (167, 8000, 0, 0),
        ["binary"] = (173, 8000, 0, 0), ["char"] = (175, 8000, 0, 0), ["timestamp"] = (189, 8, 0, 0), ["nvarchar"] = (231, 8000, 0, 0),
        ["nchar"] = (239, 8000, 0, 0), ["xml"] = (241, -1, 0, 0), ["sysname"] = (231, 256, 0, 0),
    };

    private static readonly string[] TableFunctions = { "dm_exec_sql_text", "dm_exec_query_plan", "dm_exec_text_query_plan", "dm_exec_plan_attributes", "dm_db_index_physical_stats", "dm_io_virtual_file_stats", "dm_os_volume_stats" };

    private List<TableMeta> _tablesMeta;
    private List<ModuleMeta> _modulesMeta;

    /// <summary>
    /// Before a statement runs: names of system views become their temp tables (made now),
    /// APPLY over a table-valued dynamic view becomes a join on its argument, and @@SPID,
    /// @@FETCH_STATUS and a trailing OPTION (...) take their T-SQL meaning.
    /// </summary>
    private List<Token> TargetTokens(List<Token> t)
    {
        if (!t.Any(x => x.Kind == Tk.Variable && x.Text.StartsWith("@@") || x.Kind is Tk.Word or Tk.QuotedIdent && (x.Text.Equals("sys", StringComparison.OrdinalIgnoreCase) || x.Text.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) || x.Text.Equals("msdb", StringComparison.OrdinalIgnoreCase) || x.Is("OPTION"))))
            return t;
        _tablesMeta = null; _modulesMeta = null;
        var o = new List<Token>(t.Count);
        var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Kind == Tk.Variable && x.Upper == "@@SPID") { o.Add(new Token(Tk.Number, Spid.ToString(CultureInfo.InvariantCulture))); continue; }
            if (x.Kind == Tk.Variable && x.Upper == "@@FETCH_STATUS") { o.Add(new Token(Tk.Number, _fetchStatus.ToString(CultureInfo.InvariantCulture))); continue; }
            // OPTION (...) is dropped together with its whole parenthesised list, so query hints
            // such as MAXDOP or RECOMPILE have no effect in this stub, whereas SQL Server applies
            // them.
            if (x.Is("OPTION") && i + 1 < t.Count && t[i + 1].Kind == Tk.LParen) { i = Rewriter.MatchParen(t, i + 1); continue; }
            if (x.Is("msdb") && i + 1 < t.Count && t[i + 1].Kind == Tk.Dot) EnsureMsdb();
            if (x.Is("msdb") && i + 5 < t.Count && t[i + 4].Is("agent_datetime") && t[i + 5].Kind == Tk.LParen) { o.Add(new Token(Tk.Word, "tsql_agent_datetime")); i += 4; continue; }
            // [db.]sys.name / [db.]INFORMATION_SCHEMA.name
            int s = i;
            if (x.Kind is Tk.Word or Tk.QuotedIdent && i + 4 < t.Count && t[i + 1].Kind == Tk.Dot && IsSystemSchema(t[i + 2]) && t[i + 3].Kind == Tk.Dot) s = i + 2;
            if (!(IsSystemSchema(t[s]) && s + 2 < t.Count && t[s + 1].Kind == Tk.Dot && t[s + 2].Kind is Tk.Word or Tk.QuotedIdent) || (i > 0 && t[i - 1].Kind == Tk.Dot)) { o.Add(x); continue; }
            var view = t[s].Text.ToLowerInvariant() + "." + t[s + 2].Text.ToLowerInvariant();
            i = s + 2;
            List<List<Token>> args = null;
            if (TableFunctions.Contains(t[s + 2].Text.ToLowerInvariant()) && i + 1 < t.Count && t[i + 1].Kind == Tk.LParen)
            {
                int close = Rewriter.MatchParen(t, i + 1);
                args = Rewriter.SplitArgs(t, i + 2, close).Select(a => t.GetRange(a.s, a.e - a.s)).ToList();
                i = close;
            }
            bool apply = o.Count >= 2 && o[^1].Is("APPLY") && (o[^2].Is("CROSS") || o[^2].Is("OUTER")) && args != null;
            if (apply)
            {
                // CROSS/OUTER APPLY sys.f(x) a  ->  [LEFT] JOIN "sys.f" a ON a.__arg = (x)
                bool outer = o[^2].Is("OUTER");
                o.RemoveRange(o.Count - 2, 2);
                if (outer) o.Add(new Token(Tk.Word, "LEFT"));
                o.Add(new Token(Tk.Word, "JOIN"));
                o.Add(new Token(Tk.QuotedIdent, view));
                string alias = view;
                if (i + 1 < t.Count && t[i + 1].Is("AS")) i++;
                if (i + 1 < t.Count && (t[i + 1].Kind == Tk.QuotedIdent || t[i + 1].Kind == Tk.Word && t[i + 1].Upper is not ("WHERE" or "JOIN" or "INNER" or "LEFT" or "RIGHT" or "CROSS" or "OUTER" or "ON" or "ORDER" or "GROUP" or "HAVING" or "UNION" or "OPTION" or "FULL"))) { alias = t[i + 1].Text; o.Add(t[i + 1]); i++; }
                o.AddRange(new[] { new Token(Tk.Word, "ON"), new Token(Tk.QuotedIdent, alias), new Token(Tk.Dot, "."), new Token(Tk.QuotedIdent, "__arg"), new Token(Tk.Op, "="), new Token(Tk.LParen, "(") });
                o.AddRange(args.Count > 0 ? args[0] : new List<Token> { new(Tk.Word, "NULL") });
                o.Add(new Token(Tk.RParen, ")"));
                args = null;
            }
            List<object> values = null;
            try { values = args?.Select(a => a.Count == 1 && a[0].Is("DEFAULT") ? null : Scalar(a)).ToList(); }
            catch (TsqlException e) when (e.Number == 207 && args.Count > 0)
            {
                // an argument naming a column of the outer query: sys.f(x) -> (SELECT * FROM "sys.f" WHERE __arg = (x)), over all its rows
                o.AddRange(new[] { new Token(Tk.LParen, "("), new Token(Tk.Word, "SELECT"), new Token(Tk.Op, "*"), new Token(Tk.Word, "FROM"), new Token(Tk.QuotedIdent, view),
                    new Token(Tk.Word, "WHERE"), new Token(Tk.QuotedIdent, "__arg"), new Token(Tk.Op, "="), new Token(Tk.LParen, "(") });
                o.AddRange(args[0]);
                o.AddRange(new[] { new Token(Tk.RParen, ")"), new Token(Tk.RParen, ")") });
                if (made.Add(view)) Materialize(view, null);
                continue;
            }
            if (!apply) o.Add(new Token(Tk.QuotedIdent, view));
            if (made.Add(view)) Materialize(view, values);
        }
        return o;
    }

    private static bool IsSystemSchema(Token x) => x.Kind is Tk.Word or Tk.QuotedIdent && (x.Text.Equals("sys", StringComparison.OrdinalIgnoreCase) || x.Text.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase));

    /// <summary>(Re)makes one view as a temp table of this connection; unknown views are left to fail as invalid objects.</summary>
    private void Materialize(string view, List<object> args)
    {
        var spec = Views.TryGetValue(view, out var known) ? known : TargetViews.TryGetValue(view, out var other) ? other : null;
        if (spec == null) return;
        var cols = spec.Split(',').Select(c => c.Trim().Split(' ')).Select(c => (Name: c[0], Type: c[1])).ToList();
        if (view.Length > 4 && TableFunctions.Contains(view[4..])) cols.Insert(0, ("__arg", "VARBINARY"));
        var rows = ViewRows(view, args ?? new List<object>()).ToList();
        NonQuery("SAVEPOINT standin_view");
        NonQuery("DROP TABLE IF EXISTS temp.\"" + view + "\"");
        NonQuery("CREATE TEMP TABLE \"" + view + "\" (" + string.Join(", ", cols.Select(c => "\"" + c.Name + "\" " + c.Type + (c.Type is "SYSNAME" or "NVARCHAR" ? " COLLATE NOCASE" : ""))) + ")");
        if (rows.Count > 0)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO temp.\"" + view + "\" VALUES (" + string.Join(", ", cols.Select((_, k) => "$p" + k)) + ")";
            var ps = cols.Select((_, k) => cmd.Parameters.Add(new SqliteParameter("$p" + k, null))).ToList();
            foreach (var row in rows)
            {
                for (int k = 0; k < ps.Count; k++) ps[k].Value = (k < row.Length ? Types.ToStore(row[k]) : null) ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }
        NonQuery("RELEASE standin_view");
    }

    private IEnumerable<object[]> ViewRows(string view, List<object> args)
    {
        string db = CurrentDb;
        switch (view)
        {
            case "sys.databases":
                // Every database gets the same compatibility level, collation, state and user
                // access (160, SQL_Latin1_General_CP1_CI_AS, ONLINE, MULTI_USER). Any recovery
                // model other than FULL gets code 3, which SQL Server uses only for SIMPLE; there,
                // BULK_LOGGED is 2.
                foreach (var d in Databases())
                    yield return new object[] { d.Name, d.Id, null, d.OwnerSid, d.Created, 160, "SQL_Latin1_General_CP1_CI_AS", 0, "MULTI_USER", false, false, false, 0, "ONLINE", false,
                        d.Recovery == "FULL" ? 1 : 3, d.Recovery, "CHECKSUM", false, d.Cdc, false, "NOTHING", "OFF", false, 0, null };
                break;
            case "sys.master_files":
                foreach (var d in Databases())
                    foreach (var f in DatabaseFiles(d.Name)) yield return new object[] { d.Id }.Concat(f).ToArray();
                break;
            case "sys.database_files":
                foreach (var f in DatabaseFiles(db)) yield return f;
                break;
            case "sys.schemas":
                // Only dbo, guest, INFORMATION_SCHEMA and sys are listed, plus cdc when CDC is on.
                // SQL Server also lists the fixed database role schemas, such as db_owner and
                // db_datareader.
                yield return new object[] { "dbo", 1, 1 };
                yield return new object[] { "guest", 2, 2 };
                yield return new object[] { "INFORMATION_SCHEMA", 3, 3 };
                yield return new object[] { "sys", 4, 4 };
                if (State("CDC_DB", db).Count > 0) yield return new object[] { "cdc", 5, 5 };
                break;
            case "sys.objects":
                foreach (var row in ObjectRows()) yield return row.Concat(new object[] { false, false }).ToArray();
                break;
            case "sys.tables":
                var tracked = State("CDC_TABLE", db).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var tb in TablesMeta().Where(x => x.Type == "U"))
                    yield return ObjectRow(tb.Name, tb.Id, 0, "U", "USER_TABLE").Concat(new object[] { 0, tracked.Contains("dbo." + tb.Name), 0, false, false }).ToArray();
                break;
            case "sys.views":
                foreach (var tb in TablesMeta().Where(x => x.Type == "V")) yield return ObjectRow(tb.Name, tb.Id, 0, "V", "VIEW");
                break;
            case "sys.procedures":
                foreach (var m in ModulesMeta().Where(m => m.Type == "P")) yield return ObjectRow(m.Name, m.Id, 0, "P", m.TypeDesc);
                break;
            case "sys.sql_modules":
                // uses_ansi_nulls and uses_quoted_identifier are always true here. SQL Server
                // instead records the SET options that were in force when each module was created.
                foreach (var tb in TablesMeta().Where(x => x.Type == "V")) yield return new object[] { tb.Id, tb.Sql, true, true, false };
                foreach (var m in ModulesMeta().Where(m => m.Type is not ("TT" or "AT"))) yield return new object[] { m.Id, m.Definition, true, true, false };
                break;
            case "sys.columns":
                foreach (var tb in TablesMeta())
                    foreach (var c in tb.Columns)
                        yield return new object[] { tb.Id, c.Name, c.Id, c.TypeId, c.UserTypeId, c.MaxLength, c.Precision, c.Scale, IsText(c.TypeId) ? "SQL_Latin1_General_CP1_CI_AS" : null,
                            c.Nullable, c.Identity, false, false, false, c.Default != null ? ConstraintId(tb, 100 + c.Id) : 0, 0 };
                foreach (var m in ModulesMeta().Where(m => m.Type == "TT"))
                    foreach (var (c, k) in TableTypeColumns(m.Name).Select((c, k) => (c, k)))
                    {
                        var ty = ColumnType(c.Type, false);
                        yield return new object[] { m.Id, c.Name, k + 1, ty.TypeId, ty.UserTypeId, ty.MaxLength, ty.Precision, ty.Scale, IsText(ty.TypeId) ? "SQL_Latin1_General_CP1_CI_AS" : null, true, false, false, false, false, 0, 0 };
                    }
                break;
            case "sys.types":
                foreach (var (name, ty) in SystemTypes)
                    yield return new object[] { name, ty.Id, name == "sysname" ? 256 : ty.Id, 4, null, ty.Length, ty.Precision, ty.Scale, IsText(ty.Id) ? "SQL_Latin1_General_CP1_CI_AS" : null, name != "sysname", false, false, false };
                foreach (var m in ModulesMeta().Where(m => m.Type == "TT"))
                    yield return new object[] { m.Name, 243, m.Id - 100000 + 256, 1, null, -1, 0, 0, null, false, true, false, true };
                break;
            case "sys.table_types":
                foreach (var m in ModulesMeta().Where(m => m.Type == "TT")) yield return new object[] { m.Name, 243, m.Id - 100000 + 256, 1, true, true, m.Id };
                break;
            case "sys.identity_columns":
                // Seed and increment are always reported as 1 and last_value as null. SQL Server
                // gives the declared seed and increment and the last identity value actually
                // generated.
                foreach (var tb in TablesMeta()) foreach (var c in tb.Columns.Where(c => c.Identity)) yield return new object[] { tb.Id, c.Name, c.Id, 1L, 1L, null };
                break;
            case "sys.default_constraints":
                foreach (var tb in TablesMeta()) foreach (var c in tb.Columns.Where(c => c.Default != null))
                    yield return new object[] { "DF_" + tb.Name + "_" + c.Name, ConstraintId(tb, 100 + c.Id), 1, tb.Id, c.Id, "D", c.Default };
                break;
            case "sys.key_constraints":
                foreach (var tb in TablesMeta()) foreach (var ix in tb.Indexes.Where(i => i.Primary || i.UniqueConstraint))
                    yield return new object[] { ix.Name, ConstraintId(tb, ix.Id), 1, tb.Id, ix.Primary ? "PK" : "UQ", ix.Primary ? "PRIMARY_KEY_CONSTRAINT" : "UNIQUE_CONSTRAINT", ix.Id };
                break;
            case "sys.indexes":
                foreach (var tb in TablesMeta().Where(x => x.Type == "U"))
                {
                    if (!tb.Indexes.Any(ix => ix.Id == 1)) yield return new object[] { tb.Id, null, 0, 0, "HEAP", false, 1, false, false, false, 0, false, false, false, true, true, false, null };
                    foreach (var ix in tb.Indexes)
                        yield return new object[] { tb.Id, ix.Name, ix.Id, ix.Id == 1 ? 1 : 2, ix.Id == 1 ? "CLUSTERED" : "NONCLUSTERED", ix.Unique, 1, false, ix.Primary, ix.UniqueConstraint, 0, false, false, false, true, true, ix.Filter != null, ix.Filter };
                }
                break;
            case "sys.index_columns":
                foreach (var tb in TablesMeta()) foreach (var ix in tb.Indexes)
                    for (int k = 0; k < ix.Columns.Count; k++) yield return new object[] { tb.Id, ix.Id, k + 1, ix.Columns[k].Column, k + 1, 0, ix.Columns[k].Desc, false };
                break;
            case "sys.foreign_keys":
                foreach (var tb in TablesMeta())
                    for (int k = 0; k < tb.ForeignKeys.Count; k++)
                    {
                        var fk = tb.ForeignKeys[k];
                        var target = TablesMeta().FirstOrDefault(x => x.Name.Equals(fk.Table, StringComparison.OrdinalIgnoreCase));
                        yield return new object[] { fk.Name, ConstraintId(tb, 50 + k), 1, tb.Id, "F", target?.Id ?? 0, 1, false, false, Action(fk.OnDelete).Code, Action(fk.OnDelete).Desc, Action(fk.OnUpdate).Code, Action(fk.OnUpdate).Desc };
                    }
                break;
            case "sys.foreign_key_columns":
                foreach (var tb in TablesMeta())
                    for (int k = 0; k < tb.ForeignKeys.Count; k++)
                    {
                        var fk = tb.ForeignKeys[k];
                        var target = TablesMeta().FirstOrDefault(x => x.Name.Equals(fk.Table, StringComparison.OrdinalIgnoreCase));
                        for (int c = 0; c < fk.Cols.Count; c++)
                        {
                            var pk = target?.Indexes.FirstOrDefault(ix => ix.Primary)?.Columns;
                            var to = fk.Cols[c].To ?? (pk != null && c < pk.Count ? target.Columns[pk[c].Column - 1].Name : null);
                            yield return new object[] { ConstraintId(tb, 50 + k), c + 1, tb.Id, ColumnId(tb, fk.Cols[c].From), target?.Id ?? 0, target == null ? 0 : ColumnId(target, to) };
                        }
                    }
                break;
            case "sys.partitions":
                foreach (var tb in TablesMeta().Where(x => x.Type == "U"))
                {
                    if (!tb.Indexes.Any(ix => ix.Id == 1)) yield return new object[] { tb.Id * 1000, tb.Id, 0, 1, tb.Id * 1000, tb.Rows, 0, "NONE" };
                    foreach (var ix in tb.Indexes) yield return new object[] { tb.Id * 1000 + ix.Id, tb.Id, ix.Id, 1, tb.Id * 1000 + ix.Id, tb.Rows, 0, "NONE" };
                }
                break;
            case "sys.data_spaces":
            case "sys.filegroups":
                yield return new object[] { "PRIMARY", 1, "FG", "ROWS_FILEGROUP", true, false };
                break;
            case "sys.stats":
                // Only one row per index is given here. Column statistics, whether auto-created or
                // made by CREATE STATISTICS, never appear, though SQL Server lists them in
                // sys.stats too.
                foreach (var tb in TablesMeta()) foreach (var ix in tb.Indexes) yield return new object[] { tb.Id, ix.Name, ix.Id, false, false, false };
                break;
            case "information_schema.tables":
                foreach (var tb in TablesMeta()) yield return new object[] { db, "dbo", tb.Name, tb.Type == "U" ? "BASE TABLE" : "VIEW" };
                break;
            case "information_schema.columns":
                foreach (var tb in TablesMeta())
                    foreach (var c in tb.Columns)
                    {
                        var type = SystemTypes.FirstOrDefault(x => x.Value.Id == c.TypeId && !x.Key.Equals("sysname", StringComparison.OrdinalIgnoreCase)).Key;
                        bool text = IsText(c.TypeId), unicode = c.TypeId is 231 or 239 or 99;
                        yield return new object[] { db, "dbo", tb.Name, c.Name, c.Id, c.Default, c.Nullable ? "YES" : "NO", type,
                            text || c.TypeId is 165 or 173 ? (c.MaxLength == -1 ? -1 : unicode ? c.MaxLength / 2 : c.MaxLength) : null,
                            c.TypeId is 48 or 52 or 56 or 127 or 106 or 108 or 60 or 122 or 62 or 59 ? c.Precision : null, c.TypeId is 106 or 108 or 60 or 122 or 48 or 52 or 56 or 127 ? c.Scale : null,
                            c.TypeId is 40 or 41 or 42 or 43 or 58 or 61 ? c.Scale : null, text ? "SQL_Latin1_General_CP1_CI_AS" : null };
                    }
                break;
            case "information_schema.schemata":
                foreach (var s in new[] { "dbo", "guest", "INFORMATION_SCHEMA", "sys" }) yield return new object[] { db, s, s };
                break;
            case "information_schema.views":
                foreach (var tb in TablesMeta().Where(x => x.Type == "V")) yield return new object[] { db, "dbo", tb.Name, tb.Sql };
                break;
            case "information_schema.routines":
                foreach (var m in ModulesMeta().Where(m => m.Type is "P" or "FN" or "IF" or "TF")) yield return new object[] { db, "dbo", m.Name, m.Type == "P" ? "PROCEDURE" : "FUNCTION", m.Definition };
                break;
            default:
                foreach (var row in TargetViewRows(view, args)) yield return row;
                break;
        }
    }

    private IEnumerable<object[]> ObjectRows()
    {
        foreach (var tb in TablesMeta())
        {
            yield return ObjectRow(tb.Name, tb.Id, 0, tb.Type, tb.Type == "U" ? "USER_TABLE" : "VIEW");
            foreach (var ix in tb.Indexes.Where(i => i.Primary || i.UniqueConstraint))
                yield return ObjectRow(ix.Name, ConstraintId(tb, ix.Id), tb.Id, ix.Primary ? "PK" : "UQ", ix.Primary ? "PRIMARY_KEY_CONSTRAINT" : "UNIQUE_CONSTRAINT");
            for (int k = 0; k < tb.ForeignKeys.Count; k++) yield return ObjectRow(tb.ForeignKeys[k].Name, ConstraintId(tb, 50 + k), tb.Id, "F", "FOREIGN_KEY_CONSTRAINT");
            foreach (var c in tb.Columns.Where(c => c.Default != null)) yield return ObjectRow("DF_" + tb.Name + "_" + c.Name, ConstraintId(tb, 100 + c.Id), tb.Id, "D", "DEFAULT_CONSTRAINT");
        }
        foreach (var m in ModulesMeta().Where(m => m.Type is not ("TT" or "AT"))) yield return ObjectRow(m.Name, m.Id, m.Parent, m.Type, m.TypeDesc);
    }

    private object[] ObjectRow(string name, long id, long parent, string type, string desc)
    {
        // Every object gets the database file's creation time as both create_date and modify_date,
        // and schema_id is always 1. SQL Server keeps each object's own times, updates modify_date
        // on ALTER, and reports the object's real schema.
        var created = File.GetCreationTime(_catalog.PathOf(CurrentDb));
        return new object[] { name, id, null, 1, parent, type, desc, created, created, false };
    }

    private static long ConstraintId(TableMeta tb, int k) => 1_000_000 + tb.Id * 1000 + k;
    private static int ColumnId(TableMeta tb, string name) => tb.Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
    private static bool IsText(int typeId) => typeId is 35 or 99 or 167 or 175 or 231 or 239;

    private static (int Code, string Desc) Action(string a) => (a ?? "").ToUpperInvariant() switch
    {
        "CASCADE" => (1, "CASCADE"), "SET NULL" => (2, "SET_NULL"), "SET DEFAULT" => (3, "SET_DEFAULT"), _ => (0, "NO_ACTION"),
    };

    /// <summary>type_name, max_length, precision and scale of a declared T-SQL type (as sys.columns gives them).</summary>
    private static ColumnMeta ColumnType(string declared, bool identity)
    {
        var m = Regex.Match(declared ?? "", @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        var name = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "nvarchar";
        name = name switch { "integer" => identity ? "int" : "bigint", "boolean" => "bit", "double" => "float", "blob" => "varbinary", "rowversion" => "timestamp", _ => name };
        if (!SystemTypes.TryGetValue(name, out var ty)) { name = "nvarchar"; ty = SystemTypes[name]; }
        var c = new ColumnMeta { Type = name, TypeId = ty.Id, UserTypeId = name == "sysname" ? 256 : ty.Id, MaxLength = ty.Length, Precision = ty.Precision, Scale = ty.Scale };
        string a = m.Groups[2].Value, b = m.Groups[3].Value;
        if (name is "varchar" or "char" or "varbinary" or "binary" or "nvarchar" or "nchar")
        {
            int n = a.Length == 0 || a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a, CultureInfo.InvariantCulture);
            c.MaxLength = n == -1 ? -1 : name.StartsWith('n') ? n * 2 : n;
        }
        else if (name is "decimal" or "numeric")
        {
            c.Precision = a.Length > 0 ? int.Parse(a, CultureInfo.InvariantCulture) : 18;
            c.Scale = b.Length > 0 ? int.Parse(b, CultureInfo.InvariantCulture) : 0;
            c.MaxLength = c.Precision <= 9 ? 5 : c.Precision <= 19 ? 9 : c.Precision <= 28 ? 13 : 17;
        }
        else if (name is "datetime2" or "time" or "datetimeoffset" && a.Length > 0) c.Scale = int.Parse(a, CultureInfo.InvariantCulture);
        return c;
    }

    /// <summary>The tables and views of the current database, read from its SQLite schema.</summary>
    private List<TableMeta> TablesMeta()
    {
        if (_tablesMeta != null) return _tablesMeta;
        var list = new List<TableMeta>();
        foreach (var row in Query("SELECT rowid, name, type, sql FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND substr(name, 1, 10) <> '__standin_'"))
            list.Add(new TableMeta { Id = (long)row[0], Name = (string)row[1], Type = (string)row[2] == "table" ? "U" : "V", Sql = row[3] as string });
        // a view's T-SQL as it was created (older views keep SQLite's text)
        foreach (var v in Query("SELECT name, definition FROM main.__standin_routines WHERE kind = 'VIEW'"))
            if (list.FirstOrDefault(t => t.Type == "V" && t.Name.Equals((string)v[0], StringComparison.OrdinalIgnoreCase)) is { } view) view.Sql = (string)v[1];
        foreach (var tb in list)
        {
            var declared = Query("SELECT col, type FROM main.__standin_types WHERE tbl = $a", tb.Name).ToDictionary(r => (string)r[0], r => (string)r[1], StringComparer.OrdinalIgnoreCase);
            var identity = Regex.Match(tb.Sql ?? "", "(?:\"([^\"]+)\"|(\\w+))\\s+INTEGER\\s+PRIMARY\\s+KEY\\s+AUTOINCREMENT", RegexOptions.IgnoreCase);
            var identityCol = identity.Success ? identity.Groups[1].Value + identity.Groups[2].Value : null;
            var pk = new List<(int, int)>();
            foreach (var c in Query("SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_info($a)", tb.Name))
            {
                var name = (string)c[1];
                bool isIdentity = name.Equals(identityCol, StringComparison.OrdinalIgnoreCase);
                var col = ColumnType(declared.TryGetValue(name, out var t) ? t : c[2] as string, isIdentity);
                col.Id = (int)(long)c[0] + 1; col.Name = name; col.Identity = isIdentity;
                col.Nullable = (long)c[3] == 0 && (long)c[5] == 0;
                col.Default = c[4] is string d ? "(" + Regex.Replace(d, @"\btsql_(\w+)\(", "$1(") + ")" : null;
                tb.Columns.Add(col);
                if ((long)c[5] > 0) pk.Add(((int)(long)c[5], col.Id));
            }
            if (tb.Type != "U") continue;
            tb.Rows = Convert.ToInt64(Query("SELECT COUNT(*) FROM main.\"" + tb.Name.Replace("\"", "\"\"") + "\"")[0][0], CultureInfo.InvariantCulture);
            if (pk.Count > 0)
            {
                var named = Regex.Match(tb.Sql ?? "", "CONSTRAINT\\s+[\"\\[]?([^\"\\]\\s]+)[\"\\]]?\\s+PRIMARY\\s+KEY", RegexOptions.IgnoreCase);
                var ix = new IndexMeta { Id = 1, Name = named.Success ? named.Groups[1].Value : "PK_" + tb.Name, Unique = true, Primary = true };
                ix.Columns.AddRange(pk.OrderBy(p => p.Item1).Select(p => (p.Item2, false)));
                tb.Indexes.Add(ix);
            }
            int next = 2, uq = 0;
            foreach (var i in Query("SELECT name, \"unique\", origin, partial FROM pragma_index_list($a) ORDER BY seq DESC", tb.Name).Where(i => (string)i[2] != "pk"))
            {
                bool constraint = (string)i[2] == "u";
                var sql = constraint ? null : Query("SELECT sql FROM main.sqlite_master WHERE name = $a", i[0])[0][0] as string;
                var filter = (long)i[3] == 1 && sql != null ? Regex.Match(sql, @"\bWHERE\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim() : null;
                var ix = new IndexMeta { Id = next++, Name = constraint ? "UQ_" + tb.Name + "_" + ++uq : (string)i[0], Unique = (long)i[1] == 1, UniqueConstraint = constraint, Filter = filter };
                foreach (var k in Query("SELECT cid, \"desc\" FROM pragma_index_xinfo($a) WHERE key = 1 AND cid >= 0 ORDER BY seqno", i[0]))
                    ix.Columns.Add(((int)(long)k[0] + 1, (long)k[1] == 1));
                tb.Indexes.Add(ix);
            }
            var fkNames = Regex.Matches(tb.Sql ?? "", "CONSTRAINT\\s+[\"\\[]?([^\"\\]\\s]+)[\"\\]]?\\s+FOREIGN\\s+KEY", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).ToList();
            foreach (var g in Query("SELECT id, seq, \"table\", \"from\", \"to\", on_update, on_delete FROM pragma_foreign_key_list($a) ORDER BY id DESC, seq", tb.Name).GroupBy(r => (long)r[0]))
            {
                var rows = g.ToList();
                int k = tb.ForeignKeys.Count;
                tb.ForeignKeys.Add((k < fkNames.Count ? fkNames[k] : "FK_" + tb.Name + "_" + rows[0][2] + "_" + (k + 1), (string)rows[0][2],
                    rows.Select(r => ((string)r[3], r[4] as string)).ToList(), rows[0][6] as string, rows[0][5] as string));
            }
        }
        return _tablesMeta = list;
    }

    /// <summary>Procedures, functions, triggers and table types kept by the stand-in for the current database.</summary>
    private List<ModuleMeta> ModulesMeta()
    {
        if (_modulesMeta != null) return _modulesMeta;
        var list = new List<ModuleMeta>();
        foreach (var r in Query("SELECT rowid, kind, name, definition FROM main.__standin_routines WHERE kind <> 'VIEW'"))
        {
            var def = (string)r[3];
            var (type, desc) = (string)r[1] switch
            {
                "PROCEDURE" => ("P", "SQL_STORED_PROCEDURE"),
                "TRIGGER" => ("TR", "SQL_TRIGGER"),
                "TYPE" => (Regex.IsMatch(def, @"\bAS\s+TABLE\b", RegexOptions.IgnoreCase) ? "TT" : "AT", "TYPE"),
                _ => Regex.IsMatch(def, @"\bRETURNS\s+TABLE\b", RegexOptions.IgnoreCase) ? ("IF", "SQL_INLINE_TABLE_VALUED_FUNCTION")
                   : Regex.IsMatch(def, @"\bRETURNS\s+@\w+\s+TABLE\b", RegexOptions.IgnoreCase) ? ("TF", "SQL_TABLE_VALUED_FUNCTION") : ("FN", "SQL_SCALAR_FUNCTION"),
            };
            long parent = 0;
            var on = type == "TR" ? Regex.Match(def, @"\bON\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase) : null;
            if (on is { Success: true }) parent = TablesMeta().FirstOrDefault(t => t.Name.Equals(on.Groups[1].Value, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            list.Add(new ModuleMeta { Id = 100000 + (long)r[0], Parent = parent, Name = (string)r[2], Type = type, TypeDesc = desc, Definition = def });
        }
        return _modulesMeta = list;
    }

    /// <summary>Rows of a query on the current connection, each as an array of SQLite values.</summary>
    private List<object[]> Query(string sql, params object[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        for (int k = 0; k < args.Length; k++) cmd.Parameters.AddWithValue("$" + (char)('a' + k), args[k] ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            for (int k = 0; k < row.Length; k++) row[k] = r.IsDBNull(k) ? null : r.GetValue(k);
            rows.Add(row);
        }
        return rows;
    }
}
