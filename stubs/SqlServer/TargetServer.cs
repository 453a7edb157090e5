// Stand-in for SQL Server as a target: its sessions, the server state kept in master (logins,
// users, permissions, roles, audits, CDC, event sessions) and the admin statements that change it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    private static readonly ConcurrentDictionary<int, Engine> Live = new();
    private static int _lastSpid = 50;
    private static readonly HashSet<string> MsdbReady = new();

    public int Spid { get; private set; }
    private string _host = "", _program = "", _loginDb;
    private DateTime _loginTime = DateTime.Now, _lastStart = DateTime.Now, _lastEnd = DateTime.Now;
    private string _requestText, _lastText = "";
    private DateTime? _writeWait;
    private bool _holdsWrite;
    private int _fetchStatus = -1;
    private readonly Dictionary<string, (List<Token> Query, List<object[]> Rows, int Pos)> _cursors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A TDS client logged in: the session gets its spid and shows in the dm_exec views.</summary>
    public void Connected(string host, string program)
    {
        Spid = Interlocked.Increment(ref _lastSpid);
        _host = host; _program = program; _loginDb = CurrentDb;
        Live[Spid] = this;
    }

    /// <summary>The client's reset-connection flag: back to the login database, without temp tables and cursors.</summary>
    public void ResetConnection()
    {
        _cursors.Clear();
        _showplan = false;
        foreach (var t in TempTables()) NonQuery("DROP TABLE IF EXISTS temp.\"" + t.Replace("\"", "\"\"") + "\"");
        if (_loginDb != null && !CurrentDb.Equals(_loginDb, StringComparison.OrdinalIgnoreCase)) Use(_loginDb);
    }

    /// <summary>Marks the session running (text) or idle (null), for dm_exec_requests.</summary>
    private void Request(string text)
    {
        if (text != null) { _requestText = _lastText = text; _lastStart = DateTime.Now; Interlocked.Increment(ref _batches); }
        else { if (_requestText != null) Ran(_requestText); _requestText = null; _lastEnd = DateTime.Now; }
    }

    /// <summary>A text run, as the plan cache keeps it (dm_exec_query_stats): runs, times, last run.</summary>
    private sealed class QueryStat { public long Runs, TotalUs, LastUs, MinUs = long.MaxValue, MaxUs, Pages; public DateTime Created = DateTime.Now, Last; public int Db; }
    private static readonly ConcurrentDictionary<string, QueryStat> QueryStats = new();
    /// <summary>Page reads and writes of each database's file (dm_io_virtual_file_stats): reads, read ms, writes, write ms; the page cache's hits and lookups.</summary>
    private static readonly ConcurrentDictionary<string, long[]> FileIo = new(StringComparer.OrdinalIgnoreCase);
    private static long _batches, _compilations, _cacheHits, _cacheLookups, _spills;
    private long _cachePages;

    /// <summary>A request ended: its time into its text's stats, SQLite's page cache hits, misses (file reads) and writes since the last one into the database's.</summary>
    private void Ran(string text)
    {
        var now = DateTime.Now;
        long us = (long)((now - _lastStart).TotalMilliseconds * 1000), ms = us / 1000;
        SQLitePCL.raw.sqlite3_db_status(_db.Handle, SQLitePCL.raw.SQLITE_DBSTATUS_CACHE_HIT, out int hits, out _, 1);
        SQLitePCL.raw.sqlite3_db_status(_db.Handle, SQLitePCL.raw.SQLITE_DBSTATUS_CACHE_MISS, out int misses, out _, 1);
        SQLitePCL.raw.sqlite3_db_status(_db.Handle, SQLitePCL.raw.SQLITE_DBSTATUS_CACHE_WRITE, out int writes, out _, 1);
        Interlocked.Add(ref _cacheHits, hits);
        Interlocked.Add(ref _cacheLookups, hits + misses);
        // pages a full cache wrote to the file before the commit (SQLITE_DBSTATUS_CACHE_SPILL); the pages the session's cache holds
        SQLitePCL.raw.sqlite3_db_status(_db.Handle, 12, out int spills, out _, 1);
        SQLitePCL.raw.sqlite3_db_status(_db.Handle, SQLitePCL.raw.SQLITE_DBSTATUS_CACHE_USED, out int cached, out _, 0);
        Interlocked.Add(ref _spills, spills);
        _cachePages = cached / 4096;
        var io = FileIo.GetOrAdd(CurrentDb, _ => new long[4]);
        lock (io) { io[0] += misses; io[1] += misses > 0 ? ms : 0; io[2] += writes; io[3] += writes > 0 ? ms : 0; }
        var stat = QueryStats.GetOrAdd(text, _ => { Interlocked.Increment(ref _compilations); return new QueryStat { Db = DatabaseId(CurrentDb) }; });
        lock (stat) { stat.Runs++; stat.TotalUs += us; stat.LastUs = us; stat.MinUs = Math.Min(stat.MinUs, us); stat.MaxUs = Math.Max(stat.MaxUs, us); stat.Pages += hits + misses; stat.Last = now; }
    }

    private static byte[] Handle(string text) => System.Security.Cryptography.SHA1.HashData(Encoding.Unicode.GetBytes(text ?? ""));

    /// <summary>After USE: the session's temp tables and table variables come along to the new database's connection.</summary>
    private static void MoveTempTables(SqliteConnection from, SqliteConnection to)
    {
        if (from == null) return;
        using var list = from.CreateCommand();
        list.CommandText = "SELECT name, sql FROM temp.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sys.%' AND name NOT LIKE 'information_schema.%'";
        var tables = new List<(string, string)>();
        using (var r = list.ExecuteReader()) while (r.Read()) tables.Add((r.GetString(0), r.GetString(1)));
        foreach (var (name, sql) in tables)
        {
            using (var create = to.CreateCommand()) { create.CommandText = sql.Replace("CREATE TABLE", "CREATE TEMP TABLE"); create.ExecuteNonQuery(); }
            using var read = from.CreateCommand();
            read.CommandText = "SELECT * FROM temp.\"" + name.Replace("\"", "\"\"") + "\"";
            using var rows = read.ExecuteReader();
            using var insert = to.CreateCommand();
            insert.CommandText = "INSERT INTO temp.\"" + name.Replace("\"", "\"\"") + "\" VALUES (" + string.Join(", ", Enumerable.Range(0, rows.FieldCount).Select(k => "$p" + k)) + ")";
            var ps = Enumerable.Range(0, rows.FieldCount).Select(k => insert.Parameters.Add(new SqliteParameter("$p" + k, null))).ToList();
            while (rows.Read())
            {
                for (int k = 0; k < ps.Count; k++) ps[k].Value = rows.GetValue(k);
                insert.ExecuteNonQuery();
            }
        }
    }

    /// <summary>The built-in functions a target's catalog queries call.</summary>
    private void RegisterTarget(SqliteConnection cn)
    {
        string NameById(long id) => Query(id >= 100000 && id < 1_000_000 ? "SELECT name FROM main.__standin_routines WHERE rowid = $a" : "SELECT name FROM main.sqlite_master WHERE rowid = $a", id >= 100000 && id < 1_000_000 ? id - 100000 : id).FirstOrDefault()?[0] as string;
        cn.CreateFunction("tsql_db_name", (long? id) => id == null ? null : Databases().FirstOrDefault(d => d.Id == id)?.Name);
        cn.CreateFunction("db_id", () => (long?)DatabaseId(CurrentDb));
        cn.CreateFunction("db_id", (string name) => Databases().FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id is int id ? (long?)id : null);
        cn.CreateFunction("object_name", (long? id) => id == null ? null : NameById(id.Value));
        cn.CreateFunction("object_name", (long? id, long? db) => id == null || db != null && db != DatabaseId(CurrentDb) ? null : NameById(id.Value));
        // object_schema_name gives "dbo" for every id that names an object in this stub. SQL
        // Server gives the schema the object actually belongs to.
        cn.CreateFunction("object_schema_name", (long? id) => id == null || NameById(id.Value) == null ? null : "dbo");
        // schema_name() with no argument always gives "dbo" here, whoever is signed in. SQL Server
        // gives the caller's default schema.
        cn.CreateFunction("schema_name", () => "dbo");
        cn.CreateFunction("schema_name", (long? id) => id switch { 1 => "dbo", 2 => "guest", 3 => "INFORMATION_SCHEMA", 4 => "sys", 5 => "cdc", _ => null });
        cn.CreateFunction("schema_id", (string name) => name?.ToLowerInvariant() switch { "dbo" => 1L, "guest" => 2L, "information_schema" => 3L, "sys" => 4L, "cdc" => 5L, _ => (long?)null });
        cn.CreateFunction("type_name", (long? id) => id == 256 ? "sysname" : SystemTypes.FirstOrDefault(x => x.Value.Id == id && x.Key != "sysname").Key
            ?? ModulesMeta().FirstOrDefault(m => m.Type == "TT" && m.Id - 100000 + 256 == id)?.Name);
        cn.CreateFunction("user_id", (string name) => DatabasePrincipals(CurrentDb).Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (long?)p.Id).FirstOrDefault());
        cn.CreateFunction("database_principal_id", (string name) => DatabasePrincipals(CurrentDb).Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (long?)p.Id).FirstOrDefault());
        // user_name() with no argument always gives "dbo" in this stub, whatever login is
        // connected. SQL Server gives the current database user's name.
        cn.CreateFunction("user_name", () => "dbo");
        cn.CreateFunction("user_name", (long? id) => DatabasePrincipals(CurrentDb).FirstOrDefault(p => p.Id == id).Name);
        cn.CreateFunction("is_srvrolemember", (string role) => IsSrvRoleMember(role, Login));
        cn.CreateFunction("is_srvrolemember", (string role, string login) => IsSrvRoleMember(role, login));
        // is_member here gives 1 whenever the role has any member at all, or when the login is sa,
        // whoever that member is, and 0 otherwise. SQL Server gives 1 only when the current user
        // is a member, 0 when not, and NULL for a name that is not a role.
        cn.CreateFunction("is_member", (string role) => Login.Equals("sa", StringComparison.OrdinalIgnoreCase) || State("ROLE_MEMBER", CurrentDb).Any(m => m.Parent.Equals(role, StringComparison.OrdinalIgnoreCase)) ? 1L : 0L);
        cn.CreateFunction("fileproperty", (string name, string property) => "SpaceUsed".Equals(property, StringComparison.OrdinalIgnoreCase)
            ? DatabaseFiles(CurrentDb).FirstOrDefault(f => ((string)f[5]).Equals(name, StringComparison.OrdinalIgnoreCase))?[9] as long? : null);
        cn.CreateFunction("xml_schema_namespace", (string schema, string collection) => (string)null);   // no XML schema collections are kept
        // msdb.dbo.agent_datetime(run_date, run_time): yyyymmdd and hhmmss as a datetime
        cn.CreateFunction("tsql_agent_datetime", (long? date, long? time) => date == null || time == null ? null
            : new DateTime((int)(date / 10000), (int)(date / 100 % 100), (int)(date % 100), (int)(time / 10000), (int)(time / 100 % 100), (int)(time % 100)).ToString(Types.DateFormat, CultureInfo.InvariantCulture));
        // has_perms_by_name always answers 1 here, whatever the securable, class or permission.
        // SQL Server checks the caller's effective permission and can give 0, or NULL for an
        // unknown securable or permission.
        cn.CreateFunction("has_perms_by_name", (string securable, string cls, string perm) => 1L);
        cn.CreateFunction("has_dbaccess", (string name) => DatabaseId(name) == 0 ? (long?)null : 1L);   // every login may open every database here
        // ismsshipped is always 0 here, even for system objects. Any property not listed gives
        // NULL, and SQL Server also gives NULL for a property it does not know.
        cn.CreateFunction("objectproperty", (long? id, string property) => id == null ? null : property?.ToLowerInvariant() switch
        {
            "tablehasidentity" => Query("SELECT sql FROM main.sqlite_master WHERE rowid = $a", id).FirstOrDefault()?[0] is string sql && sql.Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) ? 1L : 0L,
            "isusertable" => Query("SELECT type FROM main.sqlite_master WHERE rowid = $a", id).FirstOrDefault()?[0] as string == "table" ? 1L : 0L,
            "isview" => Query("SELECT type FROM main.sqlite_master WHERE rowid = $a", id).FirstOrDefault()?[0] as string == "view" ? 1L : 0L,
            "isprocedure" => id >= 100000 && Query("SELECT kind FROM main.__standin_routines WHERE rowid = $a", id - 100000).FirstOrDefault()?[0] as string == "PROCEDURE" ? 1L : 0L,
            "ismsshipped" => 0L,
            _ => (long?)null,
        });
        cn.CreateFunction("tsql_quotename", (string s, string q) => s == null ? null : q switch
        {
            "'" => "'" + s.Replace("'", "''") + "'", "\"" => "\"" + s.Replace("\"", "\"\"") + "\"", "(" or ")" => "(" + s + ")", "<" or ">" => "<" + s + ">", "{" or "}" => "{" + s + "}", "`" => "`" + s + "`",
            _ => "[" + s.Replace("]", "]]") + "]",
        });
    }

    private long IsSrvRoleMember(string role, string login) =>
        login != null && (login.Equals("sa", StringComparison.OrdinalIgnoreCase) && role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase)
            || State("SERVER_ROLE_MEMBER").Any(m => m.Name.Equals(login, StringComparison.OrdinalIgnoreCase) && m.Parent.Equals(role, StringComparison.OrdinalIgnoreCase))) ? 1L : 0L;

    // ───────────────────────────────────────────── state kept in master

    private SqliteConnection Master()
    {
        var cn = _catalog.Open("master");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS __standin_objects (db TEXT NOT NULL COLLATE NOCASE, kind TEXT NOT NULL, name TEXT NOT NULL COLLATE NOCASE, parent TEXT NOT NULL COLLATE NOCASE, detail TEXT, created TEXT, PRIMARY KEY (db, kind, name, parent))";
        cmd.ExecuteNonQuery();
        return cn;
    }

    private List<(string Name, string Parent, string Detail, DateTime Created)> State(string kind, string db = "")
    {
        using var cn = Master();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT name, parent, detail, created FROM __standin_objects WHERE db = $d AND kind = $k ORDER BY rowid";
        cmd.Parameters.AddWithValue("$d", db ?? "");
        cmd.Parameters.AddWithValue("$k", kind);
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string, string, DateTime)>();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? DateTime.Now : DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture)));
        return list;
    }

    private void SetState(string kind, string name, string parent, string detail, string db = "")
    {
        using var cn = Master();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO __standin_objects (db, kind, name, parent, detail, created) VALUES ($d, $k, $n, $p, $x, $c) ON CONFLICT (db, kind, name, parent) DO UPDATE SET detail = excluded.detail";
        cmd.Parameters.AddWithValue("$d", db ?? "");
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$p", parent ?? "");
        cmd.Parameters.AddWithValue("$x", (object)detail ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString(Types.DateFormat, CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    private int ClearState(string kind, string name, string parent = null, string db = "")
    {
        using var cn = Master();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM __standin_objects WHERE db = $d AND kind = $k AND ($n IS NULL OR name = $n) AND ($p IS NULL OR parent = $p)";
        cmd.Parameters.AddWithValue("$d", db ?? "");
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$n", (object)name ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$p", (object)parent ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    private static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };

    private sealed record DatabaseInfo(string Name, int Id, DateTime Created, string Recovery, bool Cdc, byte[] OwnerSid, string Path);

    /// <summary>The databases: the four system ones and one per database file of the data folder (ids kept in master).</summary>
    private List<DatabaseInfo> Databases()
    {
        var folder = Path.GetDirectoryName(_catalog.PathOf("master"));
        var names = SystemDatabases.Concat(Directory.GetFiles(folder, "*.sqlite").Select(Path.GetFileNameWithoutExtension)
            .Where(n => !SystemDatabases.Contains(n, StringComparer.OrdinalIgnoreCase) && !_catalog.Refused(n))).ToList();
        var ids = State("DATABASE").ToDictionary(x => x.Name, x => int.Parse(x.Detail, CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
        var cdc = State("CDC_DB").Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var owners = State("OWNER").ToDictionary(x => x.Name, x => x.Detail, StringComparer.OrdinalIgnoreCase);
        var logins = State("LOGIN").ToDictionary(x => x.Name, x => x.Detail, StringComparer.OrdinalIgnoreCase);
        var list = new List<DatabaseInfo>();
        foreach (var n in names)
        {
            int k = Array.FindIndex(SystemDatabases, s => s.Equals(n, StringComparison.OrdinalIgnoreCase));
            int id = k >= 0 ? k + 1 : ids.TryGetValue(n, out var known) ? known : 0;
            if (id == 0)
            {
                id = Math.Max(4, ids.Values.DefaultIfEmpty(4).Max()) + 1;
                ids[n] = id;
                SetState("DATABASE", n, "", id.ToString(CultureInfo.InvariantCulture));
            }
            var path = _catalog.PathOf(n);
            byte[] sid = new byte[] { 1 };
            if (owners.TryGetValue(n, out var owner) && !owner.Equals("sa", StringComparison.OrdinalIgnoreCase)) sid = logins.ContainsKey(owner) ? Sid(owner) : null;
            list.Add(new DatabaseInfo(n, id, File.Exists(path) ? File.GetCreationTime(path) : DateTime.Today, k >= 0 && k != 2 ? "SIMPLE" : "FULL", cdc.Contains(n), sid, path));
        }
        return list.OrderBy(d => d.Id).ToList();
    }

    private static byte[] Sid(string login) => login.Equals("sa", StringComparison.OrdinalIgnoreCase) ? new byte[] { 1 } : System.Security.Cryptography.MD5.HashData(Encoding.Unicode.GetBytes(login.ToLowerInvariant()));

    /// <summary>sys.database_files rows of one database: its SQLite file as data file, its WAL as log.</summary>
    private static IEnumerable<object[]> DatabaseFiles(string db, string path)
    {
        long Pages(string f) => File.Exists(f) ? (new FileInfo(f).Length + 8191) / 8192 : 0;
        yield return new object[] { 1, null, 0, "ROWS", 1, db, path, 0, "ONLINE", Pages(path), -1, 8192, false, false };
        yield return new object[] { 2, null, 1, "LOG", 0, db + "_log", path + "-wal", 0, "ONLINE", Math.Max(1, Pages(path + "-wal")), 268435456, 8192, false, false };
    }

    private IEnumerable<object[]> DatabaseFiles(string db) => DatabaseFiles(db, _catalog.PathOf(db));

    /// <summary>msdb's backup history and agent tables exist before the first read.</summary>
    private void EnsureMsdb()
    {
        var path = _catalog.PathOf("msdb");
        lock (MsdbReady) if (!MsdbReady.Add(path)) return;
        using var cn = _catalog.Open("msdb");
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            "CREATE TABLE IF NOT EXISTS backupmediaset (media_set_id INTEGER PRIMARY KEY AUTOINCREMENT, name NVARCHAR, software_name NVARCHAR, is_compressed BIT, is_encrypted BIT);" +
            "CREATE TABLE IF NOT EXISTS backupmediafamily (media_set_id INT, family_sequence_number TINYINT, physical_device_name NVARCHAR, device_type TINYINT, logical_device_name NVARCHAR);" +
            "CREATE TABLE IF NOT EXISTS backupset (backup_set_id INTEGER PRIMARY KEY AUTOINCREMENT, media_set_id INT, position INT, name NVARCHAR, description NVARCHAR, user_name NVARCHAR, database_name NVARCHAR, server_name NVARCHAR, machine_name NVARCHAR, type NCHAR, backup_start_date DATETIME, backup_finish_date DATETIME, backup_size DECIMAL(20,0), compressed_backup_size DECIMAL(20,0), is_copy_only BIT, recovery_model NVARCHAR, first_lsn DECIMAL(25,0), last_lsn DECIMAL(25,0), database_backup_lsn DECIMAL(25,0), checkpoint_lsn DECIMAL(25,0), software_major_version TINYINT, has_backup_checksums BIT, is_damaged BIT, database_creation_date DATETIME);" +
            "CREATE TABLE IF NOT EXISTS restorehistory (restore_history_id INTEGER PRIMARY KEY AUTOINCREMENT, restore_date DATETIME, destination_database_name NVARCHAR, user_name NVARCHAR, backup_set_id INT, restore_type NCHAR, replace BIT, recovery BIT);" +
            "CREATE TABLE IF NOT EXISTS sysjobs (job_id UNIQUEIDENTIFIER, name NVARCHAR, enabled TINYINT, description NVARCHAR, date_created DATETIME, date_modified DATETIME, category_id INT, owner_sid VARBINARY);" +
            "CREATE TABLE IF NOT EXISTS sysjobhistory (instance_id INTEGER PRIMARY KEY AUTOINCREMENT, job_id UNIQUEIDENTIFIER, step_id INT, step_name NVARCHAR, sql_severity INT, message NVARCHAR, run_status INT, run_date INT, run_time INT, run_duration INT, retries_attempted INT);" +
            "CREATE TABLE IF NOT EXISTS sysjobactivity (session_id INT, job_id UNIQUEIDENTIFIER, run_requested_date DATETIME, start_execution_date DATETIME, stop_execution_date DATETIME, last_executed_step_id INT);";
        cmd.ExecuteNonQuery();
    }

    // ───────────────────────────────────────────── views of the server state and the sessions

    private static readonly Dictionary<string, string> TargetViews = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.server_principals"] = "name SYSNAME, principal_id INT, sid VARBINARY, type NVARCHAR, type_desc NVARCHAR, is_disabled BIT, create_date DATETIME, modify_date DATETIME, default_database_name SYSNAME, is_fixed_role BIT",
        ["sys.database_principals"] = "name SYSNAME, principal_id INT, type NVARCHAR, type_desc NVARCHAR, default_schema_name SYSNAME, create_date DATETIME, modify_date DATETIME, owning_principal_id INT, sid VARBINARY, is_fixed_role BIT, authentication_type_desc NVARCHAR",
        ["sys.database_role_members"] = "role_principal_id INT, member_principal_id INT",
        ["sys.database_permissions"] = "class TINYINT, class_desc NVARCHAR, major_id INT, minor_id INT, grantee_principal_id INT, grantor_principal_id INT, type NVARCHAR, permission_name NVARCHAR, state NVARCHAR, state_desc NVARCHAR",
        ["sys.server_audits"] = "audit_id INT, name SYSNAME, audit_guid UNIQUEIDENTIFIER, create_date DATETIME, modify_date DATETIME, principal_id INT, type NVARCHAR, type_desc NVARCHAR, on_failure TINYINT, on_failure_desc NVARCHAR, is_state_enabled BIT, queue_delay INT, predicate NVARCHAR",
        ["sys.server_file_audits"] = "audit_id INT, name SYSNAME, audit_guid UNIQUEIDENTIFIER, is_state_enabled BIT, max_file_size BIGINT, max_files INT, log_file_path NVARCHAR, log_file_name NVARCHAR",
        ["sys.dm_server_audit_status"] = "audit_id INT, name SYSNAME, status SMALLINT, status_desc NVARCHAR, status_time DATETIME2, audit_file_path NVARCHAR, audit_file_size BIGINT",
        ["sys.server_audit_specifications"] = "server_specification_id INT, name SYSNAME, create_date DATETIME, modify_date DATETIME, audit_guid UNIQUEIDENTIFIER, is_state_enabled BIT",
        ["sys.server_audit_specification_details"] = "server_specification_id INT, audit_action_id NVARCHAR, audit_action_name NVARCHAR, class TINYINT, class_desc NVARCHAR, major_id INT, minor_id INT, audited_principal_id INT, audited_result NVARCHAR, is_group BIT",
        ["sys.database_audit_specifications"] = "database_specification_id INT, name SYSNAME, create_date DATETIME, modify_date DATETIME, audit_guid UNIQUEIDENTIFIER, is_state_enabled BIT",
        ["sys.database_audit_specification_details"] = "database_specification_id INT, audit_action_id NVARCHAR, audit_action_name NVARCHAR, class TINYINT, class_desc NVARCHAR, major_id INT, minor_id INT, audited_principal_id INT, audited_result NVARCHAR, is_group BIT",
        ["sys.server_event_sessions"] = "event_session_id INT, name SYSNAME, event_retention_mode_desc NVARCHAR, max_dispatch_latency INT, max_memory INT, startup_state BIT",
        ["sys.dm_xe_sessions"] = "address VARBINARY, name NVARCHAR, create_time DATETIME, total_buffer_size BIGINT, dropped_event_count INT, blocking_target_dump_interval_seconds INT",
        ["sys.dm_xe_session_targets"] = "event_session_address VARBINARY, target_name NVARCHAR, target_data NVARCHAR, execution_count BIGINT",
        ["sys.database_event_sessions"] = "event_session_id INT, name SYSNAME, startup_state BIT",
        ["sys.dm_exec_sessions"] = "session_id SMALLINT, login_time DATETIME, host_name NVARCHAR, program_name NVARCHAR, host_process_id INT, client_interface_name NVARCHAR, login_name NVARCHAR, original_login_name NVARCHAR, nt_user_name NVARCHAR, status NVARCHAR, cpu_time INT, memory_usage INT, total_scheduled_time INT, total_elapsed_time INT, last_request_start_time DATETIME, last_request_end_time DATETIME, reads BIGINT, writes BIGINT, logical_reads BIGINT, is_user_process BIT, transaction_isolation_level SMALLINT, row_count BIGINT, database_id SMALLINT, open_transaction_count INT",
        ["sys.dm_exec_requests"] = "session_id SMALLINT, request_id INT, start_time DATETIME, status NVARCHAR, command NVARCHAR, sql_handle VARBINARY, statement_start_offset INT, statement_end_offset INT, plan_handle VARBINARY, database_id SMALLINT, user_id INT, connection_id UNIQUEIDENTIFIER, blocking_session_id SMALLINT, wait_type NVARCHAR, wait_time INT, last_wait_type NVARCHAR, wait_resource NVARCHAR, open_transaction_count INT, percent_complete REAL, cpu_time INT, total_elapsed_time INT, reads BIGINT, writes BIGINT, logical_reads BIGINT, row_count BIGINT, granted_query_memory INT, transaction_isolation_level SMALLINT, query_hash VARBINARY, query_plan_hash VARBINARY, dop INT",
        ["sys.dm_exec_connections"] = "session_id INT, most_recent_session_id INT, connect_time DATETIME, net_transport NVARCHAR, protocol_type NVARCHAR, encrypt_option NVARCHAR, auth_scheme NVARCHAR, num_reads INT, num_writes INT, last_read DATETIME, last_write DATETIME, client_net_address NVARCHAR, client_tcp_port INT, local_net_address NVARCHAR, local_tcp_port INT, connection_id UNIQUEIDENTIFIER, most_recent_sql_handle VARBINARY",
        ["sys.dm_exec_sql_text"] = "dbid SMALLINT, objectid INT, number SMALLINT, encrypted BIT, text NVARCHAR",
        ["sys.dm_exec_query_plan"] = "dbid SMALLINT, objectid INT, number SMALLINT, encrypted BIT, query_plan NVARCHAR",
        ["sys.dm_exec_text_query_plan"] = "dbid SMALLINT, objectid INT, number SMALLINT, encrypted BIT, query_plan NVARCHAR",
        ["sys.dm_exec_plan_attributes"] = "attribute NVARCHAR, value NVARCHAR, is_cache_key BIT",
        ["sys.dm_exec_query_stats"] = "sql_handle VARBINARY, statement_start_offset INT, statement_end_offset INT, plan_handle VARBINARY, creation_time DATETIME, last_execution_time DATETIME, execution_count BIGINT, total_worker_time BIGINT, last_worker_time BIGINT, min_worker_time BIGINT, max_worker_time BIGINT, total_physical_reads BIGINT, total_logical_writes BIGINT, total_logical_reads BIGINT, total_elapsed_time BIGINT, last_elapsed_time BIGINT, min_elapsed_time BIGINT, max_elapsed_time BIGINT, total_rows BIGINT, query_hash VARBINARY, query_plan_hash VARBINARY, total_grant_kb BIGINT, total_spills BIGINT",
        ["sys.dm_os_performance_counters"] = "object_name NCHAR, counter_name NCHAR, instance_name NCHAR, cntr_value BIGINT, cntr_type INT",
        ["sys.dm_os_wait_stats"] = "wait_type NVARCHAR, waiting_tasks_count BIGINT, wait_time_ms BIGINT, max_wait_time_ms BIGINT, signal_wait_time_ms BIGINT",
        ["sys.dm_os_waiting_tasks"] = "waiting_task_address VARBINARY, session_id SMALLINT, exec_context_id INT, wait_duration_ms BIGINT, wait_type NVARCHAR, resource_address VARBINARY, blocking_task_address VARBINARY, blocking_session_id SMALLINT, resource_description NVARCHAR",
        ["sys.dm_os_sys_info"] = "cpu_count INT, hyperthread_ratio INT, physical_memory_kb BIGINT, committed_kb BIGINT, committed_target_kb BIGINT, ms_ticks BIGINT, sqlserver_start_time DATETIME, scheduler_count INT, max_workers_count INT, virtual_machine_type_desc NVARCHAR, socket_count INT, cores_per_socket INT, numa_node_count INT, visible_target_kb BIGINT",
        ["sys.dm_os_sys_memory"] = "total_physical_memory_kb BIGINT, available_physical_memory_kb BIGINT, total_page_file_kb BIGINT, available_page_file_kb BIGINT, system_memory_state_desc NVARCHAR",
        ["sys.dm_os_process_memory"] = "physical_memory_in_use_kb BIGINT, locked_page_allocations_kb BIGINT, memory_utilization_percentage INT, process_physical_memory_low BIT, process_virtual_memory_low BIT, available_commit_limit_kb BIGINT, process_memory_limit_mb BIGINT",
        ["sys.dm_os_threads"] = "thread_address VARBINARY, usermode_time BIGINT, kernel_time BIGINT",
        ["sys.dm_os_schedulers"] = "scheduler_id INT, cpu_id INT, status NVARCHAR, is_online BIT, current_tasks_count INT, runnable_tasks_count INT, current_workers_count INT, active_workers_count INT, work_queue_count BIGINT, pending_disk_io_count INT",
        ["sys.dm_os_ring_buffers"] = "ring_buffer_address VARBINARY, ring_buffer_type NVARCHAR, timestamp BIGINT, record NVARCHAR",
        ["sys.dm_io_virtual_file_stats"] = "database_id SMALLINT, file_id SMALLINT, sample_ms BIGINT, num_of_reads BIGINT, num_of_bytes_read BIGINT, io_stall_read_ms BIGINT, num_of_writes BIGINT, num_of_bytes_written BIGINT, io_stall_write_ms BIGINT, io_stall BIGINT, size_on_disk_bytes BIGINT",
        ["sys.dm_os_volume_stats"] = "database_id INT, file_id INT, volume_mount_point NVARCHAR, logical_volume_name NVARCHAR, file_system_type NVARCHAR, total_bytes BIGINT, available_bytes BIGINT",
        ["sys.dm_db_resource_stats"] = "end_time DATETIME, avg_cpu_percent DECIMAL(5,2), avg_data_io_percent DECIMAL(5,2), avg_log_write_percent DECIMAL(5,2), avg_memory_usage_percent DECIMAL(5,2), avg_instance_cpu_percent DECIMAL(5,2), avg_instance_memory_percent DECIMAL(5,2)",
        ["sys.dm_db_file_space_usage"] = "database_id SMALLINT, file_id SMALLINT, total_page_count BIGINT, allocated_extent_page_count BIGINT, unallocated_extent_page_count BIGINT, version_store_reserved_page_count BIGINT, user_object_reserved_page_count BIGINT, internal_object_reserved_page_count BIGINT",
        ["sys.dm_db_partition_stats"] = "partition_id BIGINT, object_id INT, index_id INT, partition_number INT, in_row_data_page_count BIGINT, used_page_count BIGINT, reserved_page_count BIGINT, row_count BIGINT",
        ["sys.dm_db_index_physical_stats"] = "database_id SMALLINT, object_id INT, index_id INT, partition_number INT, index_type_desc NVARCHAR, alloc_unit_type_desc NVARCHAR, index_depth TINYINT, index_level TINYINT, avg_fragmentation_in_percent FLOAT, fragment_count BIGINT, avg_fragment_size_in_pages FLOAT, page_count BIGINT, avg_page_space_used_in_percent FLOAT, record_count BIGINT",
        ["sys.dm_hadr_availability_replica_states"] = "replica_id UNIQUEIDENTIFIER, group_id UNIQUEIDENTIFIER, is_local BIT, role_desc NVARCHAR, operational_state_desc NVARCHAR, connected_state_desc NVARCHAR, synchronization_health_desc NVARCHAR",
        ["sys.availability_groups"] = "group_id UNIQUEIDENTIFIER, name SYSNAME",
        ["sys.servers"] = "server_id INT, name SYSNAME, product NVARCHAR, data_source NVARCHAR, is_linked BIT",
        ["sys.configurations"] = "configuration_id INT, name NVARCHAR, value INT, minimum INT, maximum INT, value_in_use INT, description NVARCHAR, is_dynamic BIT, is_advanced BIT",
    };

    /// <summary>
    /// A view named in TargetViews with no case below, such as sys.dm_os_wait_stats,
    /// sys.dm_os_schedulers or sys.dm_xe_session_targets, yields no rows in this stub. In SQL
    /// Server those views are never empty on a running server.
    /// </summary>
    private IEnumerable<object[]> TargetViewRows(string view, List<object> args)
    {
        var logins = State("LOGIN");
        int LoginId(string name) => name.Equals("sa", StringComparison.OrdinalIgnoreCase) ? 1 : ServerRoles.Contains(name, StringComparer.OrdinalIgnoreCase) ? 3 + Array.FindIndex(ServerRoles, r => r.Equals(name, StringComparison.OrdinalIgnoreCase)) : 256 + logins.FindIndex(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        string db = CurrentDb;
        switch (view)
        {
            case "sys.server_principals":
                yield return new object[] { "sa", 1, new byte[] { 1 }, "S", "SQL_LOGIN", false, _loginTime.Date, _loginTime.Date, "master", false };
                yield return new object[] { "public", 2, new byte[] { 2 }, "R", "SERVER_ROLE", false, _loginTime.Date, _loginTime.Date, null, false };
                foreach (var role in ServerRoles) yield return new object[] { role, LoginId(role), new byte[] { (byte)LoginId(role) }, "R", "SERVER_ROLE", false, _loginTime.Date, _loginTime.Date, null, true };
                // is_disabled is always false and default_database_name always master here,
                // because ALTER LOGIN records only a new password. SQL Server applies ENABLE,
                // DISABLE and DEFAULT_DATABASE and shows them in this view.
                foreach (var l in logins)
                    yield return new object[] { l.Name, LoginId(l.Name), Sid(l.Name), l.Detail, l.Detail == "S" ? "SQL_LOGIN" : l.Detail == "E" ? "EXTERNAL_LOGIN" : "WINDOWS_LOGIN", false, l.Created, l.Created, "master", false };
                break;
            case "sys.database_principals":
                foreach (var row in DatabasePrincipals(db)) yield return new object[] { row.Name, row.Id, row.Type, row.TypeDesc, row.Type is "S" or "U" or "E" ? "dbo" : null, _loginTime.Date, _loginTime.Date, row.Type == "R" ? 1 : null, row.Sid, row.Fixed, row.Type == "R" ? "NONE" : "INSTANCE" };
                break;
            case "sys.database_role_members":
                {
                    var ps = DatabasePrincipals(db);
                    int Id(string n) => ps.FirstOrDefault(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)).Id;
                    yield return new object[] { 16384, 1 };
                    foreach (var m in State("ROLE_MEMBER", db)) yield return new object[] { Id(m.Parent), Id(m.Name) };
                    break;
                }
            case "sys.database_permissions":
                {
                    var ps = DatabasePrincipals(db);
                    foreach (var p in State("PERMISSION", db))
                    {
                        var parts = p.Detail.Split('|');
                        long major = parts[1].Length == 0 ? 0 : Scalar(Lexer.Lex("OBJECT_ID(" + Lexer.Render(new[] { new Token(Tk.String, parts[1]) }) + ")")) is long id ? id : 0;
                        yield return new object[] { major == 0 ? 0 : 1, major == 0 ? "DATABASE" : "OBJECT_OR_COLUMN", major, 0, ps.FirstOrDefault(x => x.Name.Equals(p.Parent, StringComparison.OrdinalIgnoreCase)).Id, 1, "", p.Name, StateCode(parts[0]), parts[0] };
                    }
                    break;
                }
            case "sys.server_audits":
            case "sys.server_file_audits":
            case "sys.dm_server_audit_status":
                {
                    var audits = State("SERVER_AUDIT");
                    for (int k = 0; k < audits.Count; k++)
                    {
                        var a = audits[k];
                        var (on, path) = (a.Detail.StartsWith("ON|"), a.Detail[(a.Detail.IndexOf('|') + 1)..]);
                        var guid = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(a.Name)));
                        yield return view switch
                        {
                            "sys.server_audits" => new object[] { 65536 + k, a.Name, guid, a.Created, a.Created, 1, "FL", "FILE", 0, "CONTINUE", on, 2000, null },
                            "sys.server_file_audits" => new object[] { 65536 + k, a.Name, guid, on, 50L, 10, path, a.Name + "*.sqlaudit" },
                            _ => new object[] { 65536 + k, a.Name, on ? 1 : 0, on ? "STARTED" : "NOT_STARTED", a.Created, path, 0L },
                        };
                    }
                    break;
                }
            case "sys.server_audit_specifications":
            case "sys.database_audit_specifications":
                {
                    bool server = view.StartsWith("sys.server");
                    var specs = State(server ? "SERVER_AUDIT_SPEC" : "DB_AUDIT_SPEC", server ? "" : db);
                    for (int k = 0; k < specs.Count; k++)
                        yield return new object[] { 65536 + k, specs[k].Name, specs[k].Created, specs[k].Created, new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(specs[k].Parent))), specs[k].Detail == "ON" };
                    break;
                }
            case "sys.server_audit_specification_details":
            case "sys.database_audit_specification_details":
                {
                    bool server = view.StartsWith("sys.server");
                    var specs = State(server ? "SERVER_AUDIT_SPEC" : "DB_AUDIT_SPEC", server ? "" : db);
                    var items = State(server ? "SERVER_AUDIT_SPEC_DETAIL" : "DB_AUDIT_SPEC_DETAIL", server ? "" : db);
                    foreach (var d in items)
                    {
                        int k = specs.FindIndex(s => s.Name.Equals(d.Parent, StringComparison.OrdinalIgnoreCase));
                        if (k < 0) continue;
                        var on = d.Name.IndexOf(" ON ", StringComparison.OrdinalIgnoreCase);
                        var action = on < 0 ? d.Name : d.Name[..on];
                        var obj = on < 0 ? null : Regex.Match(d.Name[on..], @"::(\S+)").Groups[1].Value;
                        long major = string.IsNullOrEmpty(obj) ? 0 : Scalar(Lexer.Lex("OBJECT_ID(" + Lexer.Render(new[] { new Token(Tk.String, obj) }) + ")")) is long id ? id : 0;
                        yield return new object[] { 65536 + k, action.Length > 4 ? action[..4].ToUpperInvariant() : action, action, server ? 100 : 1, server ? "SERVER" : "OBJECT_OR_COLUMN", major, 0, 0, "SUCCESS AND FAILURE", server };
                    }
                    break;
                }
            case "sys.server_event_sessions":
            case "sys.dm_xe_sessions":
                {
                    var sessions = State("EVENT_SESSION");
                    for (int k = 0; k < sessions.Count; k++)
                    {
                        var s = sessions[k];
                        if (view == "sys.server_event_sessions") yield return new object[] { 65536 + k, s.Name, "ALLOW_SINGLE_EVENT_LOSS", 30000, 4096, Regex.Matches(s.Detail, @"STARTUP_STATE\s*=\s*(\w+)", RegexOptions.IgnoreCase).LastOrDefault()?.Groups[1].Value.Equals("ON", StringComparison.OrdinalIgnoreCase) == true };
                        else if (s.Parent == "RUNNING") yield return new object[] { BitConverter.GetBytes(65536L + k), s.Name, s.Created, 4194304L, 0, 0 };
                    }
                    break;
                }
            case "sys.dm_exec_sessions":
                foreach (var e in Live.Values.OrderBy(e => e.Spid))
                    yield return new object[] { e.Spid, e._loginTime, e._host, e._program, 0, "Core Microsoft SqlClient Data Provider", e.Login, e.Login, "", e._requestText != null ? "running" : "sleeping", 0, 2, 0, 0,
                        e._lastStart, e._lastEnd, 0L, 0L, 0L, true, 2, 0L, DatabaseId(e.CurrentDb), e._tranCount };
                break;
            case "sys.dm_exec_requests":
                foreach (var e in Live.Values.OrderBy(e => e.Spid))
                {
                    // read once: the session may end its request meanwhile
                    var text = e._requestText;
                    if (text == null) continue;
                    var command = Regex.Match(text.TrimStart(), @"^\w+").Value.ToUpperInvariant();
                    int ms = (int)(DateTime.Now - e._lastStart).TotalMilliseconds;
                    // a write waiting while another session of its database holds the writer lock in an open transaction
                    var waitFrom = e._writeWait;
                    var blocker = waitFrom == null ? null : Live.Values.FirstOrDefault(o => o != e && o._holdsWrite && o.CurrentDb.Equals(e.CurrentDb, StringComparison.OrdinalIgnoreCase));
                    int waited = blocker == null ? 0 : (int)(DateTime.Now - waitFrom.Value).TotalMilliseconds;
                    yield return new object[] { e.Spid, 0, e._lastStart, blocker != null ? "suspended" : e == this ? "running" : "runnable", command.Length == 0 ? "SELECT" : command, Handle(text), 0, -1, Handle("plan:" + text), DatabaseId(e.CurrentDb), 1, null,
                        blocker?.Spid ?? 0, blocker == null ? null : "LCK_M_X", waited, "", blocker == null ? "" : "DATABASE: " + DatabaseId(e.CurrentDb), e._tranCount, 0f, ms, ms, 0L, 0L, 0L, 0L, 0, 2, null, null, 1 };
                }
                break;
            case "sys.dm_exec_connections":
                foreach (var e in Live.Values.OrderBy(e => e.Spid))
                    yield return new object[] { e.Spid, e.Spid, e._loginTime, "TCP", "TSQL", "FALSE", "SQL", 0, 0, e._lastEnd, e._lastEnd, "127.0.0.1", 0, "127.0.0.1", 0, null, Handle(e._lastText) };
                break;
            case "sys.dm_exec_sql_text":
                {
                    // one row a text: the sessions' and the plan cache's
                    var texts = new HashSet<string>();
                    foreach (var e in Live.Values)
                    {
                        if (texts.Add(e._lastText)) yield return new object[] { Handle(e._lastText), DatabaseId(e.CurrentDb), null, null, false, e._lastText };
                        if (e._requestText != null && texts.Add(e._requestText)) yield return new object[] { Handle(e._requestText), DatabaseId(e.CurrentDb), null, null, false, e._requestText };
                    }
                    foreach (var (text, q) in QueryStats) if (texts.Add(text)) yield return new object[] { Handle(text), q.Db, null, null, false, text };
                    break;
                }
            case "sys.dm_exec_query_stats":
                foreach (var (text, q) in QueryStats)
                    lock (q) yield return new object[] { Handle(text), 0, -1, Handle("plan:" + text), q.Created, q.Last, q.Runs, q.TotalUs, q.LastUs, q.MinUs, q.MaxUs, 0L, 0L, q.Pages, q.TotalUs, q.LastUs, q.MinUs, q.MaxUs, 0L, null, null, 0L, 0L };
                break;
            case "sys.dm_os_performance_counters":
                // per second counters as their running totals (cntr_type 272696576), the hit ratio over its base, the page life as the time since start (nothing leaves SQLite's cache for memory)
                yield return new object[] { "SQLServer:SQL Statistics", "Batch Requests/sec", "", Interlocked.Read(ref _batches), 272696576 };
                yield return new object[] { "SQLServer:SQL Statistics", "SQL Compilations/sec", "", Interlocked.Read(ref _compilations), 272696576 };
                yield return new object[] { "SQLServer:SQL Statistics", "SQL Re-Compilations/sec", "", 0L, 272696576 };
                yield return new object[] { "SQLServer:Buffer Manager", "Buffer cache hit ratio", "", Interlocked.Read(ref _cacheHits), 537003264 };
                yield return new object[] { "SQLServer:Buffer Manager", "Buffer cache hit ratio base", "", Interlocked.Read(ref _cacheLookups), 1073939712 };
                yield return new object[] { "SQLServer:Buffer Manager", "Page life expectancy", "", (long)(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds, 65792 };
                {
                    // the buffer: the sessions' page caches; checkpoints: the pages written to the write-ahead logs, which they copy into the files;
                    // lazy writes: the cache spills; the plan cache: a page a cached text's 8 KB (no lock memory: SQLite's locks are the files')
                    long written = FileIo.Values.Sum(io => { lock (io) return io[2]; }), plans = QueryStats.Keys.Sum(text => 1L + text.Length * 2 / 8192);
                    yield return new object[] { "SQLServer:Buffer Manager", "Database pages", "", Live.Values.Sum(e => e._cachePages), 65792 };
                    yield return new object[] { "SQLServer:Buffer Manager", "Checkpoint pages/sec", "", written, 272696576 };
                    yield return new object[] { "SQLServer:Buffer Manager", "Lazy writes/sec", "", Interlocked.Read(ref _spills), 272696576 };
                    yield return new object[] { "SQLServer:Plan Cache", "Cache Pages", "_Total", plans, 65792 };
                    yield return new object[] { "SQLServer:Memory Manager", "SQL Cache Memory (KB)", "", plans * 8, 65792 };
                }
                break;
            case "sys.dm_io_virtual_file_stats":
                // page reads of a database's file, page writes to its log (SQLite's write-ahead log)
                foreach (var d in Databases().Where(d => args.Count == 0 || args[0] == null || Convert.ToInt64(args[0], CultureInfo.InvariantCulture) == d.Id))
                {
                    var io = FileIo.GetOrAdd(d.Name, _ => new long[4]);
                    long page = 4096, size = File.Exists(d.Path) ? new FileInfo(d.Path).Length : 0, log = File.Exists(d.Path + "-wal") ? new FileInfo(d.Path + "-wal").Length : 0;
                    lock (io)
                    {
                        if (args.Count < 2 || args[1] == null || Convert.ToInt64(args[1], CultureInfo.InvariantCulture) == 1)
                            yield return new object[] { null, d.Id, 1, Environment.TickCount64, io[0], io[0] * page, io[1], 0L, 0L, 0L, io[1], size };
                        if (args.Count < 2 || args[1] == null || Convert.ToInt64(args[1], CultureInfo.InvariantCulture) == 2)
                            yield return new object[] { null, d.Id, 2, Environment.TickCount64, 0L, 0L, 0L, io[2], io[2] * page, io[3], io[3], log };
                    }
                }
                break;
            case "sys.dm_db_partition_stats":
                foreach (var s in IndexPhysicalStats(new List<object>()))
                    yield return new object[] { Convert.ToInt64(s[2]) * 1000 + Convert.ToInt64(s[3]), s[2], s[3], 1, s[12], s[12], s[12], s[14] };
                break;
            case "sys.dm_db_index_physical_stats":
                foreach (var row in IndexPhysicalStats(args)) yield return row;
                break;
            // the machine the stand-in runs on, and its own process
            case "sys.dm_os_sys_info":
                {
                    var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024;
                    int cpus = Environment.ProcessorCount;
                    yield return new object[] { cpus, 1, memory, Environment.WorkingSet / 1024, memory, Environment.TickCount64, System.Diagnostics.Process.GetCurrentProcess().StartTime, cpus, 512, "NONE", 1, cpus, 1, memory };
                    break;
                }
            case "sys.dm_os_sys_memory":
                {
                    var info = File.Exists("/proc/meminfo") ? File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':')).Where(l => l.Length == 2).ToDictionary(l => l[0], l => long.Parse(l[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture)) : new Dictionary<string, long>();
                    long total = info.GetValueOrDefault("MemTotal", GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024);
                    // system_memory_state_desc is the same fixed text here whatever the figures
                    // above say. SQL Server reports the state the operating system signals.
                    yield return new object[] { total, info.GetValueOrDefault("MemAvailable", total), info.GetValueOrDefault("SwapTotal"), info.GetValueOrDefault("SwapFree"), "Available physical memory is high" };
                    break;
                }
            case "sys.dm_os_process_memory":
                yield return new object[] { Environment.WorkingSet / 1024, 0L, 100, false, false, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024, 0L };
                break;
            case "sys.servers":
                {
                    yield return new object[] { 0, Environment.MachineName, "SQL Server", Environment.MachineName, false };
                    var linked = State("LINKED_SERVER");
                    for (int k = 0; k < linked.Count; k++) yield return new object[] { k + 1, linked[k].Name, linked[k].Parent, linked[k].Detail, true };
                    break;
                }
            case "sys.configurations":
                // Only this one option is listed here, with a fixed value. Values set through
                // sp_configure are kept in master but never show in this view, unlike SQL Server,
                // which lists every option with its configured and running value.
                yield return new object[] { 1544, "max server memory (MB)", 2147483647, 128, 2147483647, 2147483647, "Maximum size of server memory (MB)", true, true };
                break;
        }
    }

    private static string StateCode(string state) => state == "GRANT_WITH_GRANT_OPTION" ? "W" : state[..1];

    private static readonly string[] ServerRoles = { "sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin", "diskadmin", "dbcreator", "bulkadmin" };
    private static readonly string[] DatabaseRoles = { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };
    private static readonly string[] MsdbRoles = { "SQLAgentUserRole", "SQLAgentReaderRole", "SQLAgentOperatorRole", "DatabaseMailUserRole", "db_ssisadmin", "db_ssisoperator", "db_ssisltduser" };

    private int DatabaseId(string name) => Databases().FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;

    /// <summary>The principals of a database: dbo, guest, the fixed roles, and the users and roles made in it.</summary>
    private List<(string Name, int Id, string Type, string TypeDesc, byte[] Sid, bool Fixed)> DatabasePrincipals(string db)
    {
        var list = new List<(string, int, string, string, byte[], bool)>
        {
            ("dbo", 1, "S", "SQL_USER", new byte[] { 1 }, false), ("guest", 2, "S", "SQL_USER", new byte[] { 0 }, false),
            ("INFORMATION_SCHEMA", 3, "S", "SQL_USER", null, false), ("sys", 4, "S", "SQL_USER", null, false), ("public", 0, "R", "DATABASE_ROLE", null, false),
        };
        for (int k = 0; k < DatabaseRoles.Length; k++) list.Add((DatabaseRoles[k], 16384 + k, "R", "DATABASE_ROLE", null, true));
        if (db.Equals("msdb", StringComparison.OrdinalIgnoreCase))
            for (int k = 0; k < MsdbRoles.Length; k++) list.Add((MsdbRoles[k], 10 + k, "R", "DATABASE_ROLE", null, false));
        int next = 5;
        foreach (var u in State("USER", db)) { while (next is >= 10 and < 17) next++; list.Add((u.Name, next++, u.Detail, u.Detail == "S" ? "SQL_USER" : u.Detail == "E" ? "EXTERNAL_USER" : "WINDOWS_USER", u.Parent.Length > 0 ? Sid(u.Parent) : null, false)); }
        foreach (var r in State("ROLE", db)) { while (next is >= 10 and < 17) next++; list.Add((r.Name, next++, "R", "DATABASE_ROLE", null, false)); }
        return list;
    }

    // ───────────────────────────────────────────── admin statements

    /// <summary>Statements a target gets from the tools that SQLite has no form of; true when handled.</summary>
    private bool TryRunTarget(List<Token> t)
    {
        string W(int k) => k < t.Count && t[k].Kind == Tk.Word ? t[k].Upper : "";
        string N(int k) => k < t.Count ? t[k].Text : "";
        var first = W(0);
        if (first is "CREATE" or "ALTER" or "DROP")
        {
            int k = 1;
            bool server = W(1) == "SERVER";
            if (server) k++;
            switch (W(k))
            {
                case "LOGIN" when !server: LoginStatement(first, N(k + 1), t.Skip(k + 2).ToList()); return true;
                case "USER" when !server: UserStatement(first, t.Skip(k + 1).ToList()); return true;
                case "ROLE": RoleStatement(first, server, t.Skip(k + 1).ToList()); return true;
                case "AUDIT" when server && W(k + 1) == "SPECIFICATION": AuditSpec(first, true, t.Skip(k + 2).ToList()); return true;
                case "AUDIT" when server: ServerAudit(first, t.Skip(k + 1).ToList()); return true;
                case "DATABASE" when W(k + 1) == "AUDIT" && W(k + 2) == "SPECIFICATION": AuditSpec(first, false, t.Skip(k + 3).ToList()); return true;
                case "EVENT" when W(k + 1) == "SESSION": EventSession(first, t.Skip(k + 2).ToList()); return true;
                case "INDEX" when first == "ALTER": AlterIndex(t); return true;
                case "AUTHORIZATION" when first == "ALTER":
                    {
                        int to = t.FindIndex(x => x.Is("TO"));
                        var dbName = t.Take(to).Last(x => x.Kind is Tk.Word or Tk.QuotedIdent).Text;
                        // Any ALTER AUTHORIZATION is recorded as the owner of a database, named by
                        // the last name before TO, whatever the securable class. No check is made
                        // that the new owner exists. SQL Server changes the owner of the named
                        // securable and rejects an unknown principal.
                        SetState("OWNER", dbName, "", N(to + 1));
                        Done(0, false);
                        return true;
                    }
            }
            return false;
        }
        switch (first)
        {
            case "GRANT": case "DENY": case "REVOKE": Permission(first, t); return true;
            // REVERT does nothing here and always succeeds. SQL Server switches the session back
            // from a context set by EXECUTE AS.
            case "REVERT": Done(0, false); return true;
            case "BACKUP": Backup(t); return true;
            case "RESTORE": Restore(t); return true;
            case "DBCC": Dbcc(t); return true;
            // UPDATE STATISTICS runs SQLite's ANALYZE with no arguments, so every table is
            // analysed, not only the one named. Options such as FULLSCAN or the index list are
            // ignored.
            case "UPDATE" when W(1) == "STATISTICS": NonQuery("ANALYZE"); Done(0, false); return true;
            case "CHECKPOINT": NonQuery("PRAGMA wal_checkpoint(PASSIVE)"); Done(0, false); return true;
            case "RECONFIGURE": Done(0, false); return true;
            case "WAITFOR" when W(1) == "DELAY": Thread.Sleep(TimeSpan.Parse(Convert.ToString(Scalar(t.Skip(2).ToList()), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)); return true;
            case "DECLARE" when t.Count > 2 && t[1].Kind is Tk.Word or Tk.QuotedIdent:
                {
                    int f = t.FindIndex(x => x.Is("FOR"));
                    _cursors[t[1].Text] = (t.Skip(f + 1).ToList(), null, 0);
                    return true;
                }
            case "OPEN": case "CLOSE": case "DEALLOCATE": case "FETCH": Cursor(first, t); return true;
        }
        return false;
    }

    private void Cursor(string verb, List<Token> t)
    {
        int at = verb == "FETCH" ? t.FindIndex(x => x.Is("FROM")) + 1 : 1;
        if (at < 1 || at >= t.Count) at = 2;
        if (t[at].Is("GLOBAL")) at++;
        var name = t[at].Text;
        if (!_cursors.TryGetValue(name, out var c)) throw new TsqlException(16916, $"A cursor with the name '{name}' does not exist.");
        switch (verb)
        {
            case "OPEN":
                {
                    var saved = _out;
                    _out = new List<Output>();
                    RunSql(c.Query);
                    var rs = _out.OfType<ResultSetOutput>().FirstOrDefault();
                    _out = saved;
                    // OPEN runs the query once and keeps every row. Later changes to the tables
                    // never show in FETCH, as with a STATIC cursor, whatever cursor options the
                    // DECLARE gave.
                    _cursors[name] = (c.Query, rs?.Rows.Select(r => r.Select(v => Types.ToStore(v)).ToArray()).ToList() ?? new List<object[]>(), 0);
                    break;
                }
            case "FETCH":
                {
                    if (c.Rows == null) throw new TsqlException(16917, "Cursor is not open.");
                    int into = t.FindIndex(x => x.Is("INTO"));
                    var targets = into < 0 ? new List<string>() : t.Skip(into + 1).Where(x => x.Kind == Tk.Variable).Select(x => x.Text.ToLowerInvariant()).ToList();
                    if (c.Pos >= c.Rows.Count) { _fetchStatus = -1; break; }
                    // FETCH always takes the next row. PRIOR, FIRST, LAST, ABSOLUTE and RELATIVE
                    // are not read, unlike SQL Server, which honours them on a scrollable cursor.
                    var row = c.Rows[c.Pos];
                    for (int k = 0; k < targets.Count && k < row.Length; k++)
                    {
                        if (!_vars.TryGetValue(targets[k], out var v)) throw new TsqlException(137, $"Must declare the scalar variable \"{targets[k]}\".", 15);
                        v.Value = Types.ToStore(row[k], v.Kind);
                    }
                    _cursors[name] = (c.Query, c.Rows, c.Pos + 1);
                    _fetchStatus = 0;
                    break;
                }
            case "CLOSE": _cursors[name] = (c.Query, null, 0); break;
            case "DEALLOCATE": _cursors.Remove(name); break;
        }
    }

    private bool LoginExists(string name) => name.Equals("sa", StringComparison.OrdinalIgnoreCase) || State("LOGIN").Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private void LoginStatement(string verb, string name, List<Token> rest)
    {
        bool exists = LoginExists(name);
        if (verb == "CREATE")
        {
            if (exists) throw new TsqlException(15025, $"The server principal '{name}' already exists.");
            var type = rest.Count > 1 && rest[0].Is("FROM") ? (rest[1].Is("WINDOWS") ? "U" : "E") : "S";
            SetState("LOGIN", name, "", type);
        }
        else if (!exists) throw new TsqlException(15151, $"Cannot {verb.ToLowerInvariant()} the login '{name}', because it does not exist or you do not have permission.");
        else if (verb == "DROP") { ClearState("LOGIN", name); ClearState("LOGIN_PASSWORD", name); ClearState("SERVER_ROLE_MEMBER", name); ClearState("PERMISSION", null, name); }
        int pwd = rest.FindIndex(x => x.Is("PASSWORD"));
        if (verb != "DROP" && pwd >= 0 && pwd + 2 < rest.Count && rest[pwd + 2].Kind == Tk.String) SetState("LOGIN_PASSWORD", name, "", PasswordHash(rest[pwd + 2].Text));
        Done(0, false);
    }

    private static string PasswordHash(string password) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.Unicode.GetBytes(password)));

    /// <summary>A SQL login made with CREATE LOGIN ... WITH PASSWORD signs in with that password.</summary>
    public static bool AcceptsLogin(Catalog catalog, string user, string password)
    {
        using var cn = catalog.Open("master");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE name = '__standin_objects'";
        if (cmd.ExecuteScalar() == null) return false;
        cmd.CommandText = "SELECT detail FROM __standin_objects WHERE db = '' AND kind = 'LOGIN_PASSWORD' AND name = $n";
        cmd.Parameters.AddWithValue("$n", user);
        return cmd.ExecuteScalar() as string == PasswordHash(password);
    }

    private void UserStatement(string verb, List<Token> rest)
    {
        bool ifExists = rest.Count > 2 && rest[0].Is("IF") && rest[1].Is("EXISTS");
        if (ifExists) rest = rest.Skip(2).ToList();
        var name = rest[0].Text;
        bool exists = DatabasePrincipals(CurrentDb).Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (verb == "CREATE")
        {
            if (exists) throw new TsqlException(15023, $"User, group, or role '{name}' already exists in the current database.");
            int forAt = rest.FindIndex(x => x.Is("LOGIN"));
            string login = "", type = "S";
            if (forAt > 0 && rest[forAt - 1].Kind == Tk.Word && rest[forAt - 1].Upper is "FOR" or "FROM")
            {
                login = rest[forAt + 1].Text;
                if (!LoginExists(login)) throw new TsqlException(15007, $"'{login}' is not a valid login or you do not have permission.");
                type = State("LOGIN").FirstOrDefault(l => l.Name.Equals(login, StringComparison.OrdinalIgnoreCase)).Detail ?? "S";
            }
            else if (rest.Any(x => x.Is("EXTERNAL"))) type = "E";
            SetState("USER", name, login, type, CurrentDb);
        }
        else if (!exists) { if (!ifExists) throw new TsqlException(15151, $"Cannot {verb.ToLowerInvariant()} the user '{name}', because it does not exist or you do not have permission."); }
        else if (verb == "DROP") { ClearState("USER", name, null, CurrentDb); ClearState("ROLE_MEMBER", name, null, CurrentDb); ClearState("PERMISSION", null, name, CurrentDb); }
        Done(0, false);
    }

    /// <summary>CREATE/DROP ROLE and ALTER [SERVER] ROLE r ADD|DROP MEMBER m.</summary>
    private void RoleStatement(string verb, bool server, List<Token> rest)
    {
        var role = rest[0].Text;
        string db = server ? "" : CurrentDb;
        // CREATE ROLE overwrites rather than refusing a name already in use. A role made with
        // CREATE SERVER ROLE is never accepted by ALTER SERVER ROLE below, since only the fixed
        // server roles count there. SQL Server rejects duplicate role names and lets user-defined
        // server roles take members.
        if (verb == "CREATE") { SetState("ROLE", role, "", "", db); Done(0, false); return; }
        bool known = server ? ServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase) : DatabasePrincipals(db).Any(p => p.Type == "R" && p.Name.Equals(role, StringComparison.OrdinalIgnoreCase));
        if (!known) throw new TsqlException(15151, $"Cannot {verb.ToLowerInvariant()} the role '{role}', because it does not exist or you do not have permission.");
        if (verb == "DROP") { ClearState("ROLE", role, null, db); Done(0, false); return; }
        int member = rest.FindIndex(x => x.Is("MEMBER"));
        if (member < 0) { Done(0, false); return; }
        var who = rest[member + 1].Text;
        bool add = rest[member - 1].Is("ADD");
        if (server ? !LoginExists(who) : !DatabasePrincipals(db).Any(p => p.Name.Equals(who, StringComparison.OrdinalIgnoreCase)))
            throw new TsqlException(15151, $"Cannot add the principal '{who}', because it does not exist or you do not have permission.");
        if (add) SetState(server ? "SERVER_ROLE_MEMBER" : "ROLE_MEMBER", who, role, "", db);
        else ClearState(server ? "SERVER_ROLE_MEMBER" : "ROLE_MEMBER", who, role, db);
        Done(0, false);
    }

    private static readonly string[] ServerPermissions = { "CONNECT SQL", "VIEW SERVER STATE", "VIEW ANY DEFINITION", "VIEW ANY DATABASE", "ALTER ANY EVENT SESSION", "CONTROL SERVER", "ALTER ANY LOGIN", "ALTER SERVER STATE", "ALTER TRACE", "ALTER ANY DATABASE", "CREATE ANY DATABASE", "AUTHENTICATE SERVER", "ALTER SETTINGS", "VIEW SERVER PERFORMANCE STATE", "VIEW SERVER SECURITY STATE", "ALTER ANY SERVER AUDIT", "EXTERNAL ACCESS ASSEMBLY", "SHUTDOWN" };

    /// <summary>GRANT/DENY/REVOKE p[, p] [ON [class::]object] TO|FROM who[, who]: kept per server or database.</summary>
    private void Permission(string verb, List<Token> t)
    {
        int on = Rewriter.FindTopLevel(t, 1, t.Count, "ON");
        int to = t.FindIndex(x => x.Is("TO") || x.Is("FROM"));
        if (to < 0) throw new TsqlException(102, $"Incorrect syntax near '{verb}'.", 15);
        var perms = Rewriter.SplitArgs(t, 1, on > 0 ? on : to).Select(a => string.Join(" ", t.GetRange(a.s, a.e - a.s).Select(x => x.Text.ToUpperInvariant()))).ToList();
        string target = "";
        if (on > 0)
        {
            var obj = t.GetRange(on + 1, to - on - 1);
            int colons = obj.FindLastIndex(x => x.IsOp(":"));
            if (colons >= 0) obj = obj.Skip(colons + 1).ToList();
            target = string.Join(".", obj.Where(x => x.Kind != Tk.Dot).Select(x => x.Text));
        }
        var grantees = t.Skip(to + 1).TakeWhile(x => !x.Is("WITH") && !x.Is("AS") && !x.Is("CASCADE")).Where(x => x.Kind is Tk.Word or Tk.QuotedIdent).Select(x => x.Text).ToList();
        bool grantOption = t.Any(x => x.Is("OPTION"));
        foreach (var who in grantees)
        {
            foreach (var p in perms)
            {
                bool server = on < 0 && ServerPermissions.Contains(p) || target.Equals("SERVER", StringComparison.OrdinalIgnoreCase) && t.Any(x => x.Is("SERVER"));
                string db = server ? "" : CurrentDb;
                bool known = server ? LoginExists(who) : DatabasePrincipals(db).Any(x => x.Name.Equals(who, StringComparison.OrdinalIgnoreCase));
                if (!known) throw new TsqlException(15151, $"Cannot find the {(server ? "login" : "user")} '{who}', because it does not exist or you do not have permission.");
                if (verb == "REVOKE") { ClearState("PERMISSION", p, who, db); continue; }
                var state = verb == "DENY" ? "DENY" : grantOption ? "GRANT_WITH_GRANT_OPTION" : "GRANT";
                SetState("PERMISSION", p, who, server ? state : state + "|" + target, db);
            }
        }
        Done(0, false);
    }

    /// <summary>CREATE/ALTER/DROP SERVER AUDIT: the audit, its file folder and its state.</summary>
    private void ServerAudit(string verb, List<Token> rest)
    {
        var name = rest[0].Text;
        var audit = State("SERVER_AUDIT").FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (verb == "CREATE")
        {
            if (audit.Name != null) throw new TsqlException(15530, $"The SERVER AUDIT with name \"{name}\" already exists.");
            int fp = rest.FindIndex(x => x.Is("FILEPATH"));
            var path = fp > 0 ? rest[fp + 2].Text : "";
            if (path.Length > 0 && !Directory.Exists(LocalPath(path)))
                throw new TsqlException(33072, $"The audit log file path '{path}' is invalid.");
            SetState("SERVER_AUDIT", name, "", "OFF|" + path);
        }
        else if (audit.Name == null) throw new TsqlException(33071, $"Cannot find the audit '{name}' because it does not exist or you do not have permission.");
        else if (verb == "DROP") ClearState("SERVER_AUDIT", name);
        else
        {
            var state = StateOption(rest);
            if (state != null) SetState("SERVER_AUDIT", name, "", state + audit.Detail[audit.Detail.IndexOf('|')..]);
        }
        Done(0, false);
    }

    private static string StateOption(List<Token> t)
    {
        int s = t.FindIndex(x => x.Is("STATE"));
        return s >= 0 && s + 2 < t.Count ? t[s + 2].Upper : null;
    }

    /// <summary>CREATE/ALTER/DROP SERVER|DATABASE AUDIT SPECIFICATION: its audit, its ADD/DROP (…) items and state.</summary>
    private void AuditSpec(string verb, bool server, List<Token> rest)
    {
        var name = rest[0].Text;
        string kind = server ? "SERVER_AUDIT_SPEC" : "DB_AUDIT_SPEC", db = server ? "" : CurrentDb;
        var spec = State(kind, db).FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (verb == "CREATE")
        {
            if (spec.Name != null) throw new TsqlException(15530, $"The {(server ? "SERVER" : "DATABASE")} AUDIT SPECIFICATION with name \"{name}\" already exists.");
            int fa = rest.FindIndex(x => x.Is("AUDIT"));
            var audit = rest[fa + 1].Text;
            if (!State("SERVER_AUDIT").Any(a => a.Name.Equals(audit, StringComparison.OrdinalIgnoreCase)))
                throw new TsqlException(33071, $"Cannot find the audit '{audit}' because it does not exist or you do not have permission.");
            if (server && State(kind).Any(s => s.Parent.Equals(audit, StringComparison.OrdinalIgnoreCase)))
                throw new TsqlException(33230, $"An audit specification for audit '{audit}' already exists.");
            SetState(kind, name, audit, StateOption(rest) ?? "OFF", db);
        }
        else if (spec.Name == null) throw new TsqlException(15151, $"Cannot find the audit specification '{name}', because it does not exist or you do not have permission.");
        else if (verb == "DROP") { ClearState(kind, name, null, db); ClearState(kind + "_DETAIL", null, name, db); Done(0, false); return; }
        else if (StateOption(rest) is { } st) SetState(kind, name, spec.Parent, st, db);
        for (int k = 0; k + 1 < rest.Count; k++)
        {
            if (!(rest[k].Is("ADD") || rest[k].Is("DROP")) || rest[k + 1].Kind != Tk.LParen) continue;
            int close = Rewriter.MatchParen(rest, k + 1);
            var item = rest.GetRange(k + 2, close - k - 2);
            var text = new StringBuilder();
            for (int x = 0; x < item.Count; x++)
            {
                bool tight = x == 0 || item[x].Kind is Tk.Dot or Tk.Comma || item[x].IsOp(":") || item[x - 1].Kind == Tk.Dot || item[x - 1].IsOp(":");
                text.Append(tight ? "" : " ").Append(item[x].Kind == Tk.QuotedIdent ? "[" + item[x].Text + "]" : item[x].Text);
            }
            // a database item names its actions on one object: one row per action, as SQL Server lists them
            int onAt = text.ToString().IndexOf(" ON ", StringComparison.OrdinalIgnoreCase);
            var actions = server || onAt < 0 ? new[] { text.ToString() } : text.ToString()[..onAt].Split(',').Select(x => x.Trim() + text.ToString()[onAt..]).ToArray();
            foreach (var action in actions)
                if (rest[k].Is("ADD")) SetState(kind + "_DETAIL", action, name, "", db);
                else ClearState(kind + "_DETAIL", action, name, db);
            k = close;
        }
        Done(0, false);
    }

    /// <summary>CREATE/ALTER/DROP EVENT SESSION s ON SERVER|DATABASE: kept with its text; STATE = START|STOP runs or stops it.</summary>
    private void EventSession(string verb, List<Token> rest)
    {
        var name = rest[0].Text;
        var session = State("EVENT_SESSION").FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (verb == "CREATE")
        {
            if (session.Name != null) throw new TsqlException(25631, $"The event session, \"{name}\", already exists.  Choose a unique name for the event session.");
            SetState("EVENT_SESSION", name, "STOPPED", Lexer.Render(rest));
        }
        else if (session.Name == null) throw new TsqlException(15151, $"Cannot {verb.ToLowerInvariant()} the event session '{name}', because it does not exist or you do not have permission.");
        else if (verb == "DROP") ClearState("EVENT_SESSION", name);
        else
        {
            var state = StateOption(rest);
            ClearState("EVENT_SESSION", name);
            SetState("EVENT_SESSION", name, state == "START" ? "RUNNING" : state == "STOP" ? "STOPPED" : session.Parent, session.Detail + " " + Lexer.Render(rest));
        }
        Done(0, false);
    }

    /// <summary>System procedures of a target; true when name is one (its result sets are added).</summary>
    private bool TryRunSystemProcedure(string name, Func<List<object>> args)
    {
        switch (name.ToLowerInvariant())
        {
            case "xp_fixeddrives":
                {
                    // xp_fixeddrives reports a single drive "C" with the free space of this
                    // machine's root file system. SQL Server lists each fixed drive with its own
                    // free space.
                    var free = new DriveInfo("/").AvailableFreeSpace / (1024 * 1024);
                    AddResult(new[] { ("drive", SqlKind.NVarChar), ("MB free", SqlKind.Int) }, new List<object[]> { new object[] { "C", free } });
                    return true;
                }
            case "xp_dirtree":
                {
                    var a = args();
                    var root = LocalPath(Convert.ToString(a.ElementAtOrDefault(0)) ?? "");
                    int depth = a.Count > 1 && a[1] != null ? Convert.ToInt32(a[1]) : 0;
                    bool files = a.Count > 2 && a[2] != null && Convert.ToInt32(a[2]) != 0;
                    var rows = new List<object[]>();
                    void Walk(string dir, int level)
                    {
                        IEnumerable<string> subs, found;
                        try { subs = Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.Ordinal); found = files ? Directory.GetFiles(dir).OrderBy(x => x, StringComparer.Ordinal) : Array.Empty<string>(); }
                        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return; }
                        foreach (var s in subs)
                        {
                            rows.Add(files ? new object[] { Path.GetFileName(s), level, 0 } : new object[] { Path.GetFileName(s), level });
                            if (depth == 0 || level < depth) Walk(s, level + 1);
                        }
                        foreach (var f in found) rows.Add(new object[] { Path.GetFileName(f), level, 1 });
                    }
                    if (Directory.Exists(root)) Walk(root, 1);
                    AddResult(files ? new[] { ("subdirectory", SqlKind.NVarChar), ("depth", SqlKind.Int), ("file", SqlKind.Int) } : new[] { ("subdirectory", SqlKind.NVarChar), ("depth", SqlKind.Int) }, rows);
                    return true;
                }
            case "xp_create_subdir":
                {
                    var path = LocalPath(Convert.ToString(args().ElementAtOrDefault(0)) ?? "");
                    try { Directory.CreateDirectory(path); }
                    catch (Exception e) when (e is UnauthorizedAccessException or IOException) { throw new TsqlException(22048, "xp_create_subdir() returned error 5, 'Access is denied.'"); }
                    return true;
                }
            case "xp_delete_file":
                {
                    // xp_delete_file file_type, folder, extension, cutoff date[, subfolders]
                    var a = args();
                    var folder = LocalPath(Convert.ToString(a.ElementAtOrDefault(1)) ?? "");
                    var ext = (Convert.ToString(a.ElementAtOrDefault(2)) ?? "").TrimStart('.');
                    var cutoff = a.Count > 3 && a[3] != null ? Functions.Date(Types.ToStore(a[3])) : DateTime.MaxValue;
                    bool deep = a.Count > 4 && a[4] != null && Convert.ToInt32(a[4]) != 0;
                    // The file type in the first argument is not read, so any file with the
                    // extension older than the cutoff is deleted. With no cutoff given, every such
                    // file is deleted. SQL Server deletes only backup or maintenance report files
                    // whose header matches that type.
                    if (File.Exists(folder)) File.Delete(folder);
                    else if (Directory.Exists(folder))
                        foreach (var f in Directory.GetFiles(folder, ext.Length == 0 ? "*" : "*." + ext, deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                            if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
                    return true;
                }
            case "xp_servicecontrol":
                // there is no SQL Server Agent beside the stand-in
                AddResult(new[] { ("Current Service State", SqlKind.NVarChar) }, new List<object[]> { new object[] { "Stopped." } });
                return true;
            case "xp_readerrorlog":
            case "sp_readerrorlog":
                // The error log is always an empty result set here. SQL Server returns the log's
                // lines.
                AddResult(new[] { ("LogDate", SqlKind.DateTime), ("ProcessInfo", SqlKind.NVarChar), ("Text", SqlKind.NVarChar) }, new List<object[]>());
                return true;
            case "sp_msforeachtable":
                {
                    // @command1 runs once for each user table of the current database, ? standing for its quoted two-part name
                    var command = Convert.ToString(NamedArgs(args(), "@command1")["@command1"]) ?? "";
                    var saved = _vars;
                    _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // Only @command1 runs, and ? always becomes a [dbo]-qualified name,
                        // whatever schema the table is in. @command2, @command3, @whereand and
                        // @replacechar are ignored, though SQL Server's procedure honours them.
                        foreach (var table in TablesMeta().Where(x => x.Type == "U").Select(x => x.Name).ToList())
                            Run(Parser.ParseBatch(command.Replace("?", "[dbo].[" + table.Replace("]", "]]") + "]")));
                    }
                    finally { _vars = saved; }
                    return true;
                }
            case "sp_cdc_enable_db":
                if (State("CDC_DB").Any(x => x.Name.Equals(CurrentDb, StringComparison.OrdinalIgnoreCase)))
                    throw new TsqlException(22906, $"The database '{CurrentDb}' is already enabled for Change Data Capture. Ensure that the correct database context is set, and retry the operation.");
                // Enabling CDC only records the database here. SQL Server also creates the cdc
                // schema, the cdc user and the change tables and functions.
                SetState("CDC_DB", CurrentDb, "", "");
                return true;
            case "sp_cdc_disable_db":
                ClearState("CDC_DB", CurrentDb);
                ClearState("CDC_TABLE", null, null, CurrentDb);
                return true;
            case "sp_cdc_enable_table":
            case "sp_cdc_disable_table":
                {
                    var a = NamedArgs(args(), "@source_schema", "@source_name", "@role_name", "@capture_instance", "@supports_net_changes", "@index_name", "@captured_column_list");
                    var table = Convert.ToString(a["@source_schema"]) + "." + Convert.ToString(a["@source_name"]);
                    if (!State("CDC_DB").Any(x => x.Name.Equals(CurrentDb, StringComparison.OrdinalIgnoreCase)))
                        throw new TsqlException(22901, $"The database '{CurrentDb}' is not enabled for Change Data Capture. Ensure that the correct database context is set and retry the operation. To report on the databases enabled for Change Data Capture, query the is_cdc_enabled column in the sys.databases catalog view.");
                    bool on = State("CDC_TABLE", CurrentDb).Any(x => x.Name.Equals(table, StringComparison.OrdinalIgnoreCase));
                    if (name.EndsWith("enable_table", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Scalar(Lexer.Lex("OBJECT_ID(" + Lexer.Render(new[] { new Token(Tk.String, table) }) + ")")) == null)
                            throw new TsqlException(22931, $"Source table '{table}' does not exist in the current database. Ensure that the correct database context is set. Specify a valid schema and table name for the database.");
                        if (on) throw new TsqlException(22926, $"Could not create a capture instance because the capture instance name '{a["@capture_instance"]}' already exists in the current database.");
                        // Enabling a table only records its capture instance. No change table is
                        // created and no changes are captured. SQL Server creates the change table
                        // and capture job and records every change to the source table.
                        SetState("CDC_TABLE", table, "", Convert.ToString(a["@capture_instance"]) ?? table.Replace('.', '_'), CurrentDb);
                    }
                    else ClearState("CDC_TABLE", table, null, CurrentDb);
                    return true;
                }
            case "sp_addlinkedserver":
                {
                    var a = NamedArgs(args(), "@server", "@srvproduct", "@provider", "@datasrc");
                    var server = Convert.ToString(a["@server"]);
                    if (State("LINKED_SERVER").Any(x => x.Name.Equals(server, StringComparison.OrdinalIgnoreCase)))
                        throw new TsqlException(15028, $"The server '{server}' already exists.");
                    SetState("LINKED_SERVER", server, Convert.ToString(a["@srvproduct"]), a["@datasrc"] as string ?? server);
                    return true;
                }
            case "sp_addlinkedsrvlogin":
                {
                    var a = NamedArgs(args(), "@rmtsrvname", "@useself", "@locallogin", "@rmtuser", "@rmtpassword");
                    var server = Convert.ToString(a["@rmtsrvname"]);
                    if (!State("LINKED_SERVER").Any(x => x.Name.Equals(server, StringComparison.OrdinalIgnoreCase)))
                        throw new TsqlException(15015, $"The server '{server}' does not exist. Use sp_helpserver to show available servers.");
                    SetState("LINKED_LOGIN", Convert.ToString(a["@locallogin"]) ?? "", server, Convert.ToString(a["@rmtuser"]));
                    return true;
                }
            case "sp_configure":
                {
                    // the options set are kept; RECONFIGURE has nothing more to install
                    var a = NamedArgs(args(), "@configname", "@configvalue");
                    var option = Convert.ToString(a["@configname"]);
                    var value = Convert.ToString(a["@configvalue"], CultureInfo.InvariantCulture);
                    var old = State("CONFIGURATION").FirstOrDefault(x => x.Name.Equals(option, StringComparison.OrdinalIgnoreCase)).Detail ?? "0";
                    // Any option name is accepted and stored. Calling with no arguments writes a
                    // change message rather than a listing. SQL Server rejects an unknown option
                    // with an error and lists the options when no name is given.
                    SetState("CONFIGURATION", option, "", value);
                    _out.Add(new MessageOutput { Number = 15457, Severity = 0, Text = $"Configuration option '{option}' changed from {old} to {value}. Run the RECONFIGURE statement to install." });
                    return true;
                }
            case "sp_addrolemember":
            case "sp_droprolemember":
                {
                    var a = args();
                    var verb = name.StartsWith("sp_add", StringComparison.OrdinalIgnoreCase) ? "ADD" : "DROP";
                    RoleStatement("ALTER", false, Lexer.Lex($"[{Convert.ToString(a[0])}] {verb} MEMBER [{Convert.ToString(a[1])}]"));
                    return true;
                }
            default: return false;
        }
    }

    /// <summary>Positional or named (@name) arguments of a system procedure, by parameter name.</summary>
    private static Dictionary<string, object> NamedArgs(List<object> given, params string[] names)
    {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int k = 0; k < given.Count; k++)
        {
            if (given[k] is KeyValuePair<string, object> kv) d[kv.Key] = kv.Value;
            else if (k < names.Length) d[names[k]] = given[k];
        }
        foreach (var n in names) d.TryAdd(n, null);
        return d;
    }

    private void AddResult((string Name, SqlKind Kind)[] cols, List<object[]> rows)
    {
        var rs = new ResultSetOutput();
        rs.Columns.AddRange(cols.Select(c => new Column { Name = c.Name, Kind = c.Kind }));
        rs.Rows.AddRange(rows.Select(r => r.Select((v, k) => Types.FromStore(Types.ToStore(v), cols[k].Kind)).ToArray()));
        _out.Add(rs);
        _rowCount = rows.Count;
        Done(rows.Count, true, select: true);
    }

    /// <summary>A path the client names, on this machine: C:\dir\file is /dir/file, as SQL Server on Linux reads it.</summary>
    public static string LocalPath(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar == '\\') return path;
        var p = Regex.Replace(path, @"^[A-Za-z]:", "");
        p = p.Replace('\\', '/');
        return p.Length == 0 ? "/" : p;
    }
}
