/*
 * Keeps the registry of monitored database servers in the planner's own SQL Server database, in
 * dbo.sqlp_wta_Monitored_Servers: it lists, loads, tests, probes, saves and deletes those rows and
 * manages the Windows Scheduled Tasks that launch the external collector for each server. Tests
 * and probes dispatch on EngineType to SQL Server, PostgreSQL, MySQL or Oracle helpers. Each
 * helper builds its own connection string from the same form model and a password taken either
 * from the form or from the stored encrypted value. SaveAsync runs in a fixed order: validate,
 * resolve and encrypt the password, test the connection, write the row, then, for new servers
 * only, register the collector task and the shared rollup task. Task problems never fail a save;
 * they come back as warnings.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using SQLPlanner.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using System.Security.Cryptography;
using Task = System.Threading.Tasks.Task;

namespace SQLPlanner.Services
{
    public class ServerConnectionService : IServerConnectionService
    {
        /// <summary>
        /// Connection string of the planner database that holds the server registry; every registry
        /// read and write opens a fresh SqlConnection with it.
        /// </summary>
        private readonly string _plannerCs;
        /// <summary>
        /// Key handed to AlertCryptoHelper both when passwords are encrypted on save and when they
        /// are decrypted on test, probe and credential lookup, so rows written under one value of
        /// this setting are read back with that same value.
        /// </summary>
        private readonly string _monitoredServerCryptoKey;
        /// <summary>
        /// Executable that the Scheduled Tasks launch; it may be null or blank, and then task
        /// registration is skipped (RegisterScheduledTask adds a warning, EnsureRollupTask stays
        /// silent).
        /// </summary>
        private readonly string _consoleAppPath;
        private readonly Microsoft.Extensions.Logging.ILogger<ServerConnectionService> _logger;

        /// <summary>
        /// Shared by TestSqlServerAsync, which starts its rejection message with this text, and
        /// SaveAsync, which recognises that rejection by the same prefix to word its reply; keeping
        /// it in one constant keeps both in step.
        /// </summary>
        private const string UnsupportedPrefix = "Wait analysis is not supported on this platform.";

        public ServerConnectionService(IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<ServerConnectionService> logger)
        {
            // A missing planner connection string stops construction, because every method here
            // depends on it.
            _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _monitoredServerCryptoKey = configuration["AlertCrypto:MonitoredServerKey"]
                ?? "REPLACE_WITH_MONITORED_SERVER_KEY";
            _consoleAppPath = configuration["ConsoleApplicationPath"];
            _logger = logger;
        }

        /// <summary>List registered monitored servers of any engine for the card grid.</summary>
        public async Task<List<MonitoredServerRow>> GetServersAsync()
        {
            // The CASE turns the stored AuthType into display text: 1 reads as 'SQL', and any
            // other value, NULL included, reads as 'Windows'. Rows come back sorted by
            // FriendlyName for the grid.
            const string sql = @"SELECT ServerId, FriendlyName, HostName, EngineType,
       CASE AuthType WHEN 1 THEN 'SQL' ELSE 'Windows' END AS AuthText,
       LastPolledUtc FROM dbo.sqlp_wta_Monitored_Servers ORDER BY FriendlyName;";
            var rows = new List<MonitoredServerRow>();
            await using var cn = new SqlConnection(_plannerCs);
            await using var cmd = new SqlCommand(sql, cn);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            // NULL text columns become "" and a NULL EngineType becomes "SqlServer", the same
            // default TestConnectionAsync and SaveAsync use; a NULL LastPolledUtc stays null so
            // the card can tell a never-polled server from a real time.
            while (await rdr.ReadAsync())
                rows.Add(new MonitoredServerRow
                {
                    ServerId = Convert.ToInt64(rdr["ServerId"]),
                    FriendlyName = rdr["FriendlyName"] as string ?? "",
                    HostName = rdr["HostName"] as string ?? "",
                    EngineType = rdr["EngineType"] as string ?? "SqlServer",
                    AuthText = rdr["AuthText"] as string ?? "",
                    LastPolledUtc = rdr["LastPolledUtc"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rdr["LastPolledUtc"])
                });
            return rows;
        }

        /// <summary>Load one registered server (any engine) for editing.</summary>
        public async Task<ServerConnectionFormModel> GetServerForEditAsync(long serverId)
        {
            // SELECT * makes the reader depend on column names, not positions, so every column
            // read below must exist in the table.
            const string sql = "SELECT * FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id;";
            await using var cn = new SqlConnection(_plannerCs);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@id", serverId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            // An unknown ServerId gives null rather than an exception;
            // GetConnectionCredentialsAsync and ProbeEngineAsync both check for that null.
            if (!await rdr.ReadAsync()) return null;
            // Password is left blank so that a later SaveAsync with the box untouched keeps the
            // stored password; EditServerId carries the id back as text, and a NULL Port becomes
            // "" so the form shows an empty box.
            return new ServerConnectionFormModel
            {
                EditServerId = serverId.ToString(),
                FriendlyName = rdr["FriendlyName"] as string ?? "",
                HostName = rdr["HostName"] as string ?? "",
                DefaultDatabase = rdr["DefaultDatabase"] as string ?? "",
                LoginName = rdr["LoginName"] as string ?? "",
                Password = "", // never expose stored password
                EngineType = rdr["EngineType"] as string ?? "SqlServer",
                Port = rdr["Port"] == DBNull.Value ? "" : Convert.ToString(rdr["Port"]),
                SampleIntervalMs = Convert.ToInt32(rdr["SampleIntervalMs"]),
                AuthType = Convert.ToByte(rdr["AuthType"]),
                TimeZoneId = rdr["TimeZoneId"] as string ?? "UTC",
                SslMode = rdr["SslMode"] as string ?? "None"
            };
        }

        /// <summary>
        /// Every failure, whether an unreachable host, bad credentials or a capability query that
        /// throws, is turned into Ok=false with a hint from FriendlyError, so callers never see an
        /// exception. SQL Server can also return Ok=false without throwing when
        /// UnsupportedWaitPlatform rejects the edition.
        /// </summary>
        public async Task<ServerConnectionTestResult> TestConnectionAsync(ServerConnectionFormModel model)
        {
            // A blank EngineType is treated as SQL Server, matching the default used when rows are
            // read back; an engine name that is not recognised also falls to the SQL Server test.
            var engine = string.IsNullOrEmpty(model.EngineType) ? "SqlServer" : model.EngineType;
            try
            {
                return engine switch
                {
                    "PostgreSQL" => await TestPostgresAsync(model),
                    "MySQL" => await TestMySqlAsync(model),
                    "Oracle" => await TestOracleAsync(model),
                    _ => await TestSqlServerAsync(model)
                };
            }
            catch (Exception ex)
            {
                return new ServerConnectionTestResult { Ok = false, Message = FriendlyError(engine, ex) };
            }
        }

        /// <summary>Resolve the connection password for a monitored server: use the
        /// form value when supplied, otherwise the stored encrypted password.</summary>
        private async Task<string> ResolvePasswordAsync(ServerConnectionFormModel model)
        {
            // Precedence: a non-empty form password always wins. Only otherwise is the stored
            // encrypted password looked up, and only when EditServerId parses as a number. A new
            // server with no password gets "", and its connection attempt then fails on
            // authentication.
            if (!string.IsNullOrEmpty(model.Password)) return model.Password;
            long sid;
            if (!string.IsNullOrEmpty(model.EditServerId) && long.TryParse(model.EditServerId, out sid))
            {
                var stored = await LoadStoredEncryptedPasswordAsync(sid);
                // A null from LoadStoredEncryptedPasswordAsync stands for a missing row, a NULL
                // column or a failed query alike, and each of these ends with "".
                if (!string.IsNullOrEmpty(stored))
                    return AlertCryptoHelper.Decrypt(stored, _monitoredServerCryptoKey);
            }
            return "";
        }

        public async Task<(ServerConnectionFormModel, string)> GetConnectionCredentialsAsync(long serverId)
        {
            var model = await GetServerForEditAsync(serverId);
            if (model == null) return (null, "");
            // The throwaway model with Password null sends ResolvePasswordAsync down the
            // stored-password path, so callers always get the decrypted saved password and never a
            // form value. An unregistered id gives (null, "").
            var pwd = await ResolvePasswordAsync(new ServerConnectionFormModel { EditServerId = serverId.ToString(), Password = null });
            return (model, pwd);
        }

        /// <summary>Best-effort, read-only scan of a monitored server's details. Each
        /// section is a separate simple query; sections the login cannot read are
        /// skipped and listed under SkippedSections so the page shows what it could fetch.</summary>
        public async Task<EngineProbeDto> ProbeEngineAsync(long serverId)
        {
            // The DTO is always returned; Ok becomes true only when an engine-specific probe ran
            // to the end, and Error carries the reason in every other case.
            var dto = new EngineProbeDto();
            try
            {
                var model = await GetServerForEditAsync(serverId);
                if (model == null) { dto.Error = "That server is no longer registered."; return dto; }
                dto.EngineType = model.EngineType;
                // Same stored-password lookup as GetConnectionCredentialsAsync: with Password
                // null, only the saved encrypted value is used.
                var password = await ResolvePasswordAsync(new ServerConnectionFormModel { EditServerId = serverId.ToString(), Password = null });
                switch (model.EngineType)
                {
                    case "PostgreSQL": await ProbePostgresAsync(model, password, dto); break;
                    case "MySQL": await ProbeMySqlAsync(model, password, dto); break;
                    case "Oracle": await ProbeOracleAsync(model, password, dto); break;
                    // SQL Server rows, and any other engine name, land here with Ok left false;
                    // only the three listed engines have probe routines.
                    default: dto.Error = "Engine '" + model.EngineType + "' is not probed here."; return dto;
                }
                dto.Ok = true;
            }
            catch (Exception ex)
            {
                dto.Ok = false;
                // GetBaseException gives the innermost exception's message, which for driver
                // errors is usually the server's own text rather than a wrapper's.
                dto.Error = ex.GetBaseException().Message;
                _logger.LogWarning(ex, "Estate probe failed for ServerId={ServerId}.", serverId);
            }
            return dto;
        }

        /// <summary>
        /// Blank results are dropped instead of being shown as empty rows, so a setting that
        /// returns null, "" or whitespace does not appear. Example: AddItem(dto, "Log bin", null)
        /// adds nothing, while AddItem(dto, "Log bin", 1) adds the value "1".
        /// </summary>
        private static void AddItem(EngineProbeDto dto, string label, object value)
        {
            var text = value == null ? "" : (Convert.ToString(value) ?? "");
            if (!string.IsNullOrWhiteSpace(text))
                dto.Items.Add(new EngineProbeItem { Label = label, Value = text });
        }

        /// <summary>Render a byte count as gigabytes (up to two decimals), or "" when unknown.</summary>
        private static string GbFromBytes(object bytes)
        {
            if (bytes == null) return "";
            // Anything that is not a positive number gives "", including null, "abc", "0" and
            // "-1". The value is turned into text first, so numeric types and numeric strings are
            // both accepted.
            if (!double.TryParse(Convert.ToString(bytes), out var b) || b <= 0) return "";
            // Example: 2147483648 bytes divided by 1024 three times is 2.0, printed as "2";
            // 1610612736 bytes gives 1.5, printed as "1.5". The "0.##" format drops trailing
            // zeros.
            return Math.Round(b / 1024.0 / 1024.0 / 1024.0, 2).ToString("0.##");
        }

        /// <summary>Whole days between now and a started-at timestamp, or "".</summary>
        private static string DaysSince(object start)
        {
            // Only a boxed DateTime counts; strings and other types give "". The start is compared
            // with local DateTime.Now, and a start in the future is clamped to "0". Example: a
            // start 3.9 days ago truncates to "3".
            if (start is DateTime dt)
                return Math.Max(0, (int)(DateTime.Now - dt).TotalDays).ToString();
            return "";
        }

        private async Task ProbePostgresAsync(ServerConnectionFormModel model, string password, EngineProbeDto dto)
        {
            // Probe connections use a 10-second limit both for connecting and for each command
            // (see BuildPostgresConnectionString).
            await using var cn = new NpgsqlConnection(BuildPostgresConnectionString(model, password, 10));
            await cn.OpenAsync();

            // This first query is not wrapped in try, so a failure here aborts the whole probe and
            // ProbeEngineAsync reports it as the error; each later section is optional on its own.
            await using (var cmd = new NpgsqlCommand(
                "SELECT version(), current_setting('server_version'), inet_server_addr()::text,"
                + " pg_postmaster_start_time(), current_setting('max_connections'), current_setting('shared_buffers')", cn))
            {
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    // Column 1 (server_version) becomes the short Version field, while column 0,
                    // the full version() banner, is listed only as an item.
                    dto.Version = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                    AddItem(dto, "Full version banner", rdr.IsDBNull(0) ? "" : rdr.GetString(0));
                    // inet_server_addr() is NULL over a Unix-socket connection, and then the host
                    // name typed in the form is shown instead.
                    dto.HostName = rdr.IsDBNull(2) ? model.HostName : rdr.GetString(2);
                    if (!rdr.IsDBNull(3))
                    {
                        var st = rdr.GetDateTime(3);
                        dto.StartTime = st.ToString("dd MMM yyyy HH:mm:ss");
                        dto.UptimeDays = DaysSince(st);
                    }
                    dto.MaxConnections = rdr.IsDBNull(4) ? "" : rdr.GetString(4);
                    AddItem(dto, "shared_buffers", rdr.IsDBNull(5) ? "" : rdr.GetString(5));
                }
            }

            // Each optional section has its own try. On failure a short reason is appended to
            // SkippedSections, a single semicolon-separated string that the page displays as it
            // is.
            try
            {
                await using var cmd = new NpgsqlCommand(
                    "SELECT count(*) FROM pg_database WHERE datallowconn AND NOT datistemplate", cn);
                // Counts only databases that accept connections and are not templates.
                dto.DatabaseCount = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? "";
            }
            catch { dto.SkippedSections += "database count (pg_database); "; }

            // pg_database_size needs CONNECT on each database, so a single unreadable database
            // makes the whole sum fail and the section is skipped rather than reported partly.
            try
            {
                await using var cmd = new NpgsqlCommand(
                    "SELECT pg_size_pretty(sum(pg_database_size(datname))) FROM pg_database WHERE datallowconn", cn);
                AddItem(dto, "Total database size", await cmd.ExecuteScalarAsync());
            }
            catch { dto.SkippedSections += "database sizes (needs CONNECT on each database); "; }

            // Fixed list of setting names; they are concatenated into the SQL text, and they come
            // only from this constant array.
            var cfg = new[] {
                (Label: "work_mem", Setting: "work_mem"),
                (Label: "effective_cache_size", Setting: "effective_cache_size"),
                (Label: "Data directory", Setting: "data_directory"),
                (Label: "WAL level", Setting: "wal_level")
            };
            // Failures in this loop are swallowed with no SkippedSections entry, so an unreadable
            // setting just leaves out its row.
            foreach (var kv in cfg)
            {
                try
                {
                    await using var cmd = new NpgsqlCommand("SELECT current_setting('" + kv.Setting + "')", cn);
                    AddItem(dto, kv.Label, await cmd.ExecuteScalarAsync());
                }
                catch { }
            }
        }

        private async Task ProbeMySqlAsync(ServerConnectionFormModel model, string password, EngineProbeDto dto)
        {
            // Same 10-second connect limit as the other probes; the connection string also carries
            // the SSL clause from MySqlSslClause.
            await using var cn = new MySqlConnection(BuildMySqlConnectionString(model, password, 10));
            await cn.OpenAsync();

            // Not wrapped, like the PostgreSQL header query, so a failure here ends the probe with
            // an error.
            await using (var cmd = new MySqlCommand(
                "SELECT VERSION(), @@version_comment, @@hostname, @@max_connections, @@innodb_buffer_pool_size", cn))
            {
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    dto.Version = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                    AddItem(dto, "Distribution", rdr.IsDBNull(1) ? "" : rdr.GetString(1));
                    dto.HostName = rdr.IsDBNull(2) ? model.HostName : rdr.GetString(2);
                    dto.MaxConnections = rdr.IsDBNull(3) ? "" : (Convert.ToString(rdr.GetValue(3)) ?? "");
                    // innodb_buffer_pool_size is what fills MemoryGb, so the MySQL memory figure
                    // is the buffer pool size. Example: 134217728 bytes rounds to "0.12".
                    dto.MemoryGb = GbFromBytes(rdr.IsDBNull(4) ? null : rdr.GetValue(4));
                    // The item reads like "0.12 GB" only when a size was found; otherwise AddItem
                    // drops the empty text.
                    AddItem(dto, "InnoDB buffer pool", dto.MemoryGb.Length > 0 ? dto.MemoryGb + " GB" : "");
                }
            }

            // Uptime is read from performance_schema, so a server with Performance Schema off or
            // unreadable skips this section.
            try
            {
                await using var cmd = new MySqlCommand(
                    "SELECT VARIABLE_VALUE FROM performance_schema.global_status WHERE VARIABLE_NAME='Uptime'", cn);
                var v = await cmd.ExecuteScalarAsync();
                if (v != null && double.TryParse(Convert.ToString(v), out var secs))
                {
                    // Seconds become whole days by truncation: 90000 seconds is 1.04 days, shown
                    // as "1". The start time is worked back from local now, so it follows the
                    // probing machine's clock.
                    dto.UptimeDays = ((int)(secs / 86400.0)).ToString();
                    dto.StartTime = DateTime.Now.AddSeconds(-secs).ToString("dd MMM yyyy HH:mm:ss");
                }
            }
            catch { dto.SkippedSections += "uptime (performance_schema.global_status); "; }

            try
            {
                await using var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name NOT IN ('information_schema','performance_schema','mysql','sys')", cn);
                // Counts only user schemas and leaves out the four system schemas listed.
                dto.DatabaseCount = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? "";
            }
            catch { dto.SkippedSections += "database count (information_schema.schemata); "; }

            // Each entry is a server variable expression used directly as the SELECT list; like
            // the PostgreSQL list, these come only from this array.
            var cfg = new[] {
                (Label: "Default storage engine", System: "@@default_storage_engine"),
                (Label: "Character set", System: "@@character_set_server"),
                (Label: "Collation", System: "@@collation_server"),
                (Label: "Read only", System: "@@read_only"),
                (Label: "Log bin", System: "@@log_bin")
            };
            foreach (var kv in cfg)
            {
                try
                {
                    // Read only and Log bin come back as 0 or 1 and are shown as that number.
                    await using var cmd = new MySqlCommand("SELECT " + kv.System, cn);
                    AddItem(dto, kv.Label, await cmd.ExecuteScalarAsync());
                }
                catch { }
            }
        }

        private async Task ProbeOracleAsync(ServerConnectionFormModel model, string password, EngineProbeDto dto)
        {
            // Once connected, every Oracle section is optional; only a failure to open the
            // connection fails the probe.
            await using var cn = new OracleConnection(BuildOracleConnectionString(model, password, 10));
            await cn.OpenAsync();

            // Without access to v$instance, HostName, Version, StartTime and UptimeDays stay at
            // their defaults and one skip entry explains why.
            try
            {
                await using var cmd = new OracleCommand(
                    "SELECT instance_name, host_name, version, startup_time, status, database_status FROM v$instance", cn);
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    AddItem(dto, "Instance name", rdr.IsDBNull(0) ? "" : rdr.GetString(0));
                    dto.HostName = rdr.IsDBNull(1) ? model.HostName : rdr.GetString(1);
                    dto.Version = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
                    // startup_time is formatted the same way as PostgreSQL's start time, so both
                    // engines show alike on the page.
                    if (!rdr.IsDBNull(3))
                    {
                        var st = rdr.GetDateTime(3);
                        dto.StartTime = st.ToString("dd MMM yyyy HH:mm:ss");
                        dto.UptimeDays = DaysSince(st);
                    }
                    AddItem(dto, "Status", rdr.IsDBNull(4) ? "" : rdr.GetString(4));
                    AddItem(dto, "Database status", rdr.IsDBNull(5) ? "" : rdr.GetString(5));
                }
            }
            catch { dto.SkippedSections += "instance details (needs SELECT on v$instance); "; }

            try
            {
                await using var cmd = new OracleCommand("SELECT banner FROM v$version WHERE ROWNUM = 1", cn);
                // A failure is ignored silently, since the banner is only an extra row.
                AddItem(dto, "Full version banner", await cmd.ExecuteScalarAsync());
            }
            catch { }

            var cfg = new[] {
                (Label: "cpu_count", Setting: "cpu_count"),
                (Label: "sga_target", Setting: "sga_target"),
                (Label: "pga_aggregate_target", Setting: "pga_aggregate_target"),
                (Label: "memory_target", Setting: "memory_target"),
                (Label: "db_block_size", Setting: "db_block_size")
            };
            foreach (var kv in cfg)
            {
                try
                {
                    // The bind variable :p carries the parameter name; the SQL uses Oracle's ":"
                    // prefix while the OracleParameter name leaves it out.
                    await using var cmd = new OracleCommand("SELECT value FROM v$parameter WHERE name = :p", cn);
                    cmd.Parameters.Add(new OracleParameter("p", kv.Setting));
                    var val = await cmd.ExecuteScalarAsync();
                    var s = Convert.ToString(val) ?? "";
                    // An empty value, from a missing row or a NULL, skips the item without
                    // counting as a failure.
                    if (s.Length == 0) continue;
                    // cpu_count fills the dedicated CpuCount field. sga_target fills MemoryGb only
                    // when nothing set it before, and GbFromBytes returns "" for 0, so an SGA
                    // target of 0 leaves MemoryGb blank.
                    if (kv.Setting == "cpu_count") dto.CpuCount = s;
                    else if (kv.Setting == "sga_target" && dto.MemoryGb.Length == 0)
                        dto.MemoryGb = GbFromBytes(s);
                    // Names ending in "target" are byte sizes shown in GB when positive:
                    // sga_target "2147483648" shows "2 GB", while "0" makes GbFromBytes return ""
                    // and the raw "0" is shown. cpu_count and db_block_size are always shown raw.
                    AddItem(dto, kv.Label, kv.Setting.EndsWith("target") ? (GbFromBytes(s) is string g && g.Length > 0 ? g + " GB" : s) : s);
                }
                catch
                {
                    // The first failure ends the loop and records one skip entry, since every
                    // remaining name is read from the same view.
                    dto.SkippedSections += "parameters (needs SELECT on v$parameter); ";
                    break;
                }
            }

            // Pluggable databases (12c+); when they cannot be read, fall back to counting schemas
            try
            {
                // If this query throws, the schema count below is tried instead.
                await using var cmd = new OracleCommand("SELECT COUNT(*) FROM v$pdbs", cn);
                var n = await cmd.ExecuteScalarAsync();
                dto.DatabaseCount = Convert.ToString(n) ?? "";
                AddItem(dto, "Pluggable databases", dto.DatabaseCount);
            }
            catch
            {
                // Schemas
                try
                {
                    await using var cmd = new OracleCommand("SELECT COUNT(DISTINCT username) FROM all_users", cn);
                    // The fallback only adds an item; DatabaseCount stays unset when schemas are
                    // counted.
                    AddItem(dto, "Schemas (all_users)", await cmd.ExecuteScalarAsync());
                }
                catch { dto.SkippedSections += "database/schema count; "; }
            }
        }

        /// <summary>
        /// Goes through ResolvePasswordAsync, so a blank form password on an existing server is
        /// tested with the stored one.
        /// </summary>
        private async Task<ServerConnectionTestResult> TestSqlServerAsync(ServerConnectionFormModel model)
        {
            var password = await ResolvePasswordAsync(model);
            var cs = BuildSqlServerConnectionString(model, password, 10);
            await using var cn = new SqlConnection(cs);
            await cn.OpenAsync();
            // EngineEdition is cast to INT so GetInt32 can read it directly; a NULL edition
            // becomes 0, which UnsupportedWaitPlatform treats as supported.
            await using var cmd = new SqlCommand("SELECT @@VERSION AS Ver, CAST(SERVERPROPERTY('EngineEdition') AS INT) AS EngineEdition;", cn);
            string ver = null;
            int engineEdition = 0;
            await using (var rdr = await cmd.ExecuteReaderAsync())
            {
                if (await rdr.ReadAsync())
                {
                    ver = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                    engineEdition = rdr.IsDBNull(1) ? 0 : rdr.GetInt32(1);
                }
            }
            // A reachable server on a rejected platform still counts as failed, because the
            // collector could not sample it; this is the result that later blocks SaveAsync.
            var unsupported = UnsupportedWaitPlatform(engineEdition);
            if (unsupported != null)
                return new ServerConnectionTestResult { Ok = false, Message = UnsupportedPrefix + " " + unsupported, Detail = (ver ?? "").Split('\n')[0].Trim() };
            return new ServerConnectionTestResult { Ok = true, Message = "SQL Server connection succeeded.", Detail = (ver ?? "").Split('\n')[0].Trim() };
        }

        /// <summary>Returns a platform-specific friendly message when the server is an Azure
        /// platform whose DMVs the wait collector can't read; null for supported platforms
        /// (boxed SQL Server / Azure SQL MI) or unknown edition.</summary>
        private static string UnsupportedWaitPlatform(int engineEdition) => engineEdition switch
        {
            5 => "Azure SQL Database is a single-database service and does not expose the instance-wide wait DMVs this collector samples. Azure SQL Managed Instance, SQL Server on a VM (IaaS) and on-premises SQL Server are supported.",
            6 => "Azure Synapse Analytics (dedicated SQL pool) does not expose the instance-wide wait DMVs this collector samples.",
            11 => "Azure Synapse Analytics (serverless SQL pool) does not expose the instance-wide wait DMVs this collector samples.",
            _ => null
        };

        /// <summary>
        /// The PostgreSQL test has no try around the capability query, so a login that cannot read
        /// pg_stat_activity fails through FriendlyError with the raw driver message.
        /// </summary>
        private async Task<ServerConnectionTestResult> TestPostgresAsync(ServerConnectionFormModel model)
        {
            var password = await ResolvePasswordAsync(model);
            var cs = BuildPostgresConnectionString(model, password, 10);
            await using var cn = new NpgsqlConnection(cs);
            await cn.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT version();", cn);
            // ver holds the full version() banner and goes to Detail unchanged.
            var ver = Convert.ToString(await cmd.ExecuteScalarAsync());
            // Prove pg_stat_activity is readable for this login.
            await using var capCmd = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity;", cn);
            await capCmd.ExecuteScalarAsync();
            return new ServerConnectionTestResult { Ok = true, Message = "PostgreSQL connection succeeded.", Detail = ver };
        }

        private async Task<ServerConnectionTestResult> TestMySqlAsync(ServerConnectionFormModel model)
        {
            var password = await ResolvePasswordAsync(model);
            var cs = BuildMySqlConnectionString(model, password, 10);
            await using var cn = new MySqlConnection(cs);
            await cn.OpenAsync();
            await using var cmd = new MySqlCommand("SELECT VERSION();", cn);
            var ver = Convert.ToString(await cmd.ExecuteScalarAsync());
            // Performance Schema must be enabled + readable for wait capture.
            try
            {
                // A failure here is reported as Ok=false with a specific instruction instead of
                // FriendlyError, because the login itself worked.
                await using var capCmd = new MySqlCommand("SELECT COUNT(*) FROM performance_schema.threads;", cn);
                await capCmd.ExecuteScalarAsync();
            }
            catch
            {
                return new ServerConnectionTestResult { Ok = false, Message = "Connected, but performance_schema is not accessible. Enable Performance Schema and grant SELECT on it (+ PROCESS) so waits can be sampled." };
            }
            // Detail is "MySQL " followed by the VERSION() string.
            return new ServerConnectionTestResult { Ok = true, Message = "MySQL connection succeeded.", Detail = "MySQL " + ver };
        }

        private async Task<ServerConnectionTestResult> TestOracleAsync(ServerConnectionFormModel model)
        {
            var password = await ResolvePasswordAsync(model);
            var cs = BuildOracleConnectionString(model, password, 10);
            await using var cn = new OracleConnection(cs);
            await cn.OpenAsync();
            await using var cmd = new OracleCommand("SELECT banner FROM v$version WHERE ROWNUM = 1", cn);
            var ver = Convert.ToString(await cmd.ExecuteScalarAsync());
            // v$session reads prove v$-view access (SELECT_CATALOG_ROLE / v_$session grant).
            try
            {
                // Same pattern as MySQL: the connection worked, so only the missing grant is
                // reported.
                await using var capCmd = new OracleCommand("SELECT COUNT(*) FROM v$session WHERE ROWNUM = 1", cn);
                await capCmd.ExecuteScalarAsync();
            }
            catch
            {
                return new ServerConnectionTestResult { Ok = false, Message = "Connected, but v$session is not accessible. Grant SELECT_CATALOG_ROLE (or SELECT on v_$session) so waits can be sampled." };
            }
            return new ServerConnectionTestResult { Ok = true, Message = "Oracle connection succeeded.", Detail = ver };
        }

        /// <summary>
        /// Builds "&lt;engine&gt; connection failed: &lt;message&gt;" and appends one hint from the
        /// first matching keyword group, checked in the order timeout, credentials, name
        /// resolution. Example: "Login failed for user 'x'." lowercases to text containing "login",
        /// so the credential hint is added. Only the outer exception's Message is inspected.
        /// </summary>
        private static string FriendlyError(string engine, Exception ex)
        {
            var msg = engine + " connection failed: " + ex.Message;
            var lower = ex.Message.ToLowerInvariant();
            if (lower.Contains("timeout") || lower.Contains("timed out"))
                msg += "  (Check host/port and that the server allows remote connections / firewall.)";
            else if (lower.Contains("password") || lower.Contains("authentication") || lower.Contains("login"))
                msg += "  (Check the login and password.)";
            else if (lower.Contains("no such host") || lower.Contains("not known") || lower.Contains("could not translate"))
                msg += "  (Host name could not be resolved.)";
            return msg;
        }

        /// <summary>
        /// Blank, non-numeric, zero or negative text gives the engine default: PortOr("", 5432) is
        /// 5432 and PortOr("6543", 5432) is 6543.
        /// </summary>
        private static int PortOr(string port, int fallback)
            => int.TryParse(port, out var p) && p > 0 ? p : fallback;

        private static string BuildSqlServerConnectionString(ServerConnectionFormModel m, string password, int timeoutSeconds)
        {
            // Host and port are joined with a comma, SQL Server's syntax, only when Port parses,
            // so "db1" with Port "1433" becomes "db1,1433" and a blank port leaves "db1". A blank
            // database falls back to master. TrustServerCertificate accepts the server's
            // certificate without checking its chain.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = (!string.IsNullOrEmpty(m.Port) && int.TryParse(m.Port, out var p)) ? $"{m.HostName},{p}" : m.HostName,
                InitialCatalog = string.IsNullOrEmpty(m.DefaultDatabase) ? "master" : m.DefaultDatabase,
                ConnectTimeout = timeoutSeconds,
                ApplicationName = "SQLPlanner.ServerConnection",
                Pooling = true,
                TrustServerCertificate = true
            };
            // Windows auth uses the identity of the running process, and any typed login and
            // password are then ignored.
            if (m.AuthType == MonitoredServerEngines.AuthWindows) b.IntegratedSecurity = true;
            else { b.IntegratedSecurity = false; b.UserID = m.LoginName; b.Password = password; }
            return b.ConnectionString;
        }

        public static string BuildPostgresConnectionString(ServerConnectionFormModel m, string password, int timeoutSeconds)
        {
            // A blank database defaults to postgres.
            var db = string.IsNullOrEmpty(m.DefaultDatabase) ? "postgres" : m.DefaultDatabase;
            var b = new NpgsqlConnectionStringBuilder
            {
                Host = m.HostName,
                Port = PortOr(m.Port, 5432),
                Database = db,
                Username = m.LoginName ?? "",
                Password = password ?? "",
                Timeout = timeoutSeconds,
                CommandTimeout = timeoutSeconds
            };
            // The builder output is extended as plain text: the SSL keywords and Pooling are
            // appended after a ";" separator, so the builder itself never sees SslMode.
            return b.ConnectionString + ";" + PostgresSslClause(m.SslMode) + "Pooling=true;";
        }

        /// <summary>Translate the monitored server's SslMode into the Npgsql
        /// connection-string SSL keywords. Npgsql 9+ no longer accepts a bare
        /// Require keyword, so the value must be emitted as "SSL Mode=...".
        /// Unset (legacy rows) and "None" keep the original SSL-disabled behavior.</summary>
        public static string PostgresSslClause(string sslMode)
        {
            // The value is trimmed and lowercased before matching, so " Required " and "REQUIRED"
            // both select Require. Any value not listed, including "None" or a misspelling, falls
            // to Disable.
            var mode = string.IsNullOrEmpty(sslMode) ? "None" : sslMode.Trim();
            return mode.ToLowerInvariant() switch
            {
                "required" => "SSL Mode=Require;Trust Server Certificate=true;",
                "verifyca" => "SSL Mode=VerifyCA;",
                "preferred" => "SSL Mode=Prefer;Trust Server Certificate=true;",
                _ => "SSL Mode=Disable;",
            };
        }

        public static string BuildMySqlConnectionString(ServerConnectionFormModel m, string password, int timeoutSeconds)
        {
            // A blank database defaults to information_schema.
            var db = string.IsNullOrEmpty(m.DefaultDatabase) ? "information_schema" : m.DefaultDatabase;
            var b = new MySqlConnectionStringBuilder
            {
                Server = m.HostName,
                Port = (uint)PortOr(m.Port, 3306),
                Database = db,
                UserID = m.LoginName ?? "",
                Password = password ?? "",
                ConnectionTimeout = (uint)timeoutSeconds
            };
            // Same append approach as PostgreSQL. AllowPublicKeyRetrieval lets MySqlConnector
            // fetch the server's RSA key for sha256-based password logins over connections without
            // TLS.
            return b.ConnectionString + ";" + MySqlSslClause(m.SslMode) + "AllowPublicKeyRetrieval=true;Pooling=true;";
        }

        /// <summary>Translate the monitored server's SslMode into the MySqlConnector
        /// connection-string keywords (MySQL uses SslMode/TlsVersion, unlike SQL Server's Encrypt).
        /// Unset (legacy rows) and "None" keep the original SSL-disabled behavior.</summary>
        public static string MySqlSslClause(string sslMode)
        {
            // Same normalisation as PostgresSslClause; every mode that turns SSL on pins TLS 1.2,
            // and "None" or any other text gives SslMode=None.
            var mode = string.IsNullOrEmpty(sslMode) ? "None" : sslMode.Trim();
            return mode.ToLowerInvariant() switch
            {
                "required" => "SslMode=Required;TlsVersion=TLS 1.2;",
                "verifyca" => "SslMode=VerifyCA;TlsVersion=TLS 1.2;",
                "preferred" => "SslMode=Preferred;TlsVersion=TLS 1.2;",
                _ => "SslMode=None;",
            };
        }

        public static string BuildOracleConnectionString(ServerConnectionFormModel m, string password, int timeoutSeconds)
        {
            // Prefer a full easy-connect / TNS descriptor when the host field contains
            // "/" or "(" (e.g. "(DESCRIPTION=(ADDRESS=...)(CONNECT_DATA=(SERVICE_NAME=x)))").
            var dataSource = BuildOracleDataSource(m);
            // Only user, password, data source and timeout are set here; SslMode reaches Oracle
            // only through the protocol chosen in BuildOracleDataSource.
            var b = new OracleConnectionStringBuilder
            {
                UserID = m.LoginName ?? "",
                Password = password ?? "",
                DataSource = dataSource,
                ConnectionTimeout = timeoutSeconds
            };
            return b.ConnectionString;
        }

        /// <summary>Compose the Oracle Data Source from the form fields. A full descriptor
        /// typed in Host is used as-is. Otherwise host + port + service/SID are combined:
        /// DefaultDatabase may be a service name, an SID (prefix "SID:"), or a service (prefix "SERVICE:").
        /// SslMode Required/VerifyCA selects the TCPS protocol (Oracle over SSL); Preferred/None uses TCP.</summary>
        private static string BuildOracleDataSource(ServerConnectionFormModel m)
        {
            // Host is trimmed, and a null host becomes "", which ends up as an empty HOST in the
            // descriptor.
            var host = (m.HostName ?? "").Trim();
            // A pasted descriptor is returned unchanged, so Port, DefaultDatabase and SslMode are
            // all ignored for it.
            if (host.StartsWith("(") && host.ToUpperInvariant().Contains("DESCRIPTION"))
                return host; // already a descriptor
            // Any "/" marks an easy-connect string such as "dbhost:1521/ORCLPDB", which is also
            // used as it stands, with the form's port, database and SSL ignored.
            if (host.Contains('/') || host.Contains('('))
                return host; // easy connect string with protocol/port embedded

            var srv = (m.DefaultDatabase ?? "").Trim();
            string connect;
            // The prefix match ignores case and the text after it is trimmed: "sid: ORCL" gives
            // "(SID=ORCL)", "SERVICE:sales" gives "(SERVICE_NAME=sales)", plain "sales" gives the
            // same, and a blank value falls back to service name xe.
            if (srv.StartsWith("SID:", StringComparison.OrdinalIgnoreCase))
                connect = "(SID=" + srv.Substring(4).Trim() + ")";
            else if (srv.StartsWith("SERVICE:", StringComparison.OrdinalIgnoreCase))
                connect = "(SERVICE_NAME=" + srv.Substring(8).Trim() + ")";
            else if (!string.IsNullOrEmpty(srv))
                connect = "(SERVICE_NAME=" + srv + ")";
            else
                connect = "(SERVICE_NAME=xe)";

            // Only Required and VerifyCA, compared without case, switch to TCPS; Preferred, None
            // and everything else stay on TCP.
            var protocol = (string.IsNullOrEmpty(m.SslMode) ? "None" : m.SslMode.Trim()) switch
            {
                var s when s.Equals("Required", StringComparison.OrdinalIgnoreCase) ||
                            s.Equals("VerifyCA", StringComparison.OrdinalIgnoreCase) => "TCPS",
                _ => "TCP"
            };
            var port = PortOr(m.Port, 1521);
            // Example: host "dbhost", blank port, DefaultDatabase "SID:ORCL" and SslMode "None"
            // give
            // (DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=dbhost)(PORT=1521))(CONNECT_DATA=(SID=ORCL))).
            // The default port stays 1521 for TCPS too, so an SSL listener on another port must be
            // entered in Port.
            return $"(DESCRIPTION=(ADDRESS=(PROTOCOL={protocol})(HOST={host})(PORT={port}))(CONNECT_DATA={connect}))";
        }

        /// <summary>Create or update a connection. A newly created server also gets its
        /// collector Scheduled Task registered.</summary>
        public async Task<ServerConnectionSaveResult> SaveAsync(ServerConnectionFormModel model)
        {
            // Validate.
            var validationError = Validate(model);
            // Validation touches no database, so a bad form is turned down before any password
            // lookup or connection test.
            if (validationError != null)
                return new ServerConnectionSaveResult { Ok = false, Message = validationError };

            // An EditServerId that is blank or not a number makes this a create.
            bool isEdit = !string.IsNullOrEmpty(model.EditServerId) && long.TryParse(model.EditServerId, out var serverId);
            var engine = string.IsNullOrEmpty(model.EngineType) ? "SqlServer" : model.EngineType;
            // Every engine other than SQL Server always uses a login and password; SQL Server uses
            // them only when AuthType is the SQL value.
            var isSqlAuth = engine != MonitoredServerEngines.SqlServer || model.AuthType == MonitoredServerEngines.AuthSql;
            var passwordForStorage = model.Password ?? "";
            var encryptedForStorage = "";
            if (isSqlAuth)
            {
                if (string.IsNullOrWhiteSpace(model.LoginName))
                    return new ServerConnectionSaveResult { Ok = false, Message = engine + " requires a login." };
                // Rules for a blank password: on edit, the stored ciphertext is reused unchanged
                // and is also decrypted so the connection test can use it; on create, a password
                // is required.
                if (string.IsNullOrEmpty(passwordForStorage))
                {
                    // Edit with blank password: keep the already-stored encrypted password.
                    if (isEdit && long.TryParse(model.EditServerId, out var sid2))
                    {
                        var stored = await LoadStoredEncryptedPasswordAsync(sid2);
                        if (string.IsNullOrEmpty(stored))
                            return new ServerConnectionSaveResult { Ok = false, Message = "No stored password found for this server; please enter one." };
                        encryptedForStorage = stored;
                        passwordForStorage = AlertCryptoHelper.Decrypt(stored, _monitoredServerCryptoKey);
                    }
                    else
                        return new ServerConnectionSaveResult { Ok = false, Message = engine + " requires both a login and a password." };
                }
                else
                {
                    // A new password is encrypted once here, and this ciphertext is what the
                    // UPDATE or INSERT writes.
                    encryptedForStorage = AlertCryptoHelper.Encrypt(passwordForStorage, _monitoredServerCryptoKey);
                }
            }

            // Verify the connection BEFORE registering, and block the save if it fails —
            // an unreachable server would later be polled by the Scheduled Task forever.
            // Test Connection stays independent so the user can iterate; this gate is only
            // on Register/Save itself.
            {
                // The test gets a fresh model carrying the resolved plain password, so
                // ResolvePasswordAsync returns it directly without reading the database again. A
                // Windows-auth SQL Server is tested with the identity of this process, not with
                // the account the task will later use.
                var test = await TestConnectionAsync(new ServerConnectionFormModel
                {
                    EditServerId = model.EditServerId,
                    HostName = model.HostName,
                    Port = model.Port,
                    DefaultDatabase = model.DefaultDatabase,
                    EngineType = engine,
                    AuthType = model.AuthType,
                    LoginName = model.LoginName,
                    Password = passwordForStorage,
                    SslMode = model.SslMode
                });
                if (!test.Ok)
                {
                    // A platform rejection starts with UnsupportedPrefix; fixing the connection
                    // would not help there, so the "fix and test" advice is left out for it.
                    var unsupported = (test.Message ?? "").StartsWith(UnsupportedPrefix, StringComparison.OrdinalIgnoreCase);
                    return new ServerConnectionSaveResult
                    {
                        Ok = false,
                        Message = unsupported
                            ? "Not saved -- " + test.Message
                            : "Not saved -- " + test.Message + " Fix the connection and use Test Connection to confirm before saving."
                    };
                }
            }

            var warnings = new List<string>();

            try
            {
                // An edit only rewrites the row; the server's collector task is neither registered
                // again nor changed.
                if (isEdit)
                {
                    // ---- UPDATE ----
                    long sid = long.Parse(model.EditServerId);
                    const string updSql = @"UPDATE dbo.sqlp_wta_Monitored_Servers SET
  FriendlyName=@FriendlyName, HostName=@HostName, DefaultDatabase=@DefaultDatabase,
  AuthType=@AuthType, LoginName=@LoginName, EncryptedPassword=@EncryptedPassword,
  SampleIntervalMs=@SampleIntervalMs, EngineType=@EngineType, Port=@Port,
  TimeZoneId=@TimeZoneId, SslMode=@SslMode WHERE ServerId=@ServerId;";
                    await using var cn = new SqlConnection(_plannerCs);
                    await using var cmd = new SqlCommand(updSql, cn);
                    cmd.Parameters.AddWithValue("@ServerId", sid);
                    // Trim() here relies on FriendlyName and HostName being non-blank, which
                    // Validate already enforced.
                    cmd.Parameters.AddWithValue("@FriendlyName", model.FriendlyName.Trim());
                    cmd.Parameters.AddWithValue("@HostName", model.HostName.Trim());
                    cmd.Parameters.AddWithValue("@DefaultDatabase", AsParam(model.DefaultDatabase));
                    cmd.Parameters.AddWithValue("@AuthType", model.AuthType);
                    cmd.Parameters.AddWithValue("@LoginName", AsParam(model.LoginName));
                    cmd.Parameters.AddWithValue("@EncryptedPassword", AsParam(encryptedForStorage));
                    cmd.Parameters.AddWithValue("@SampleIntervalMs", model.SampleIntervalMs);
                    cmd.Parameters.AddWithValue("@EngineType", (object)engine);
                    // A blank or invalid port is stored as NULL, so the connection builders fall
                    // back to each engine's default port.
                    cmd.Parameters.AddWithValue("@Port", PortOrNull(model.Port));
                    cmd.Parameters.AddWithValue("@TimeZoneId", string.IsNullOrEmpty(model.TimeZoneId) ? "UTC" : model.TimeZoneId);
                    cmd.Parameters.AddWithValue("@SslMode", string.IsNullOrEmpty(model.SslMode) ? "None" : model.SslMode);
                    await cn.OpenAsync();
                    // Zero rows affected means the id no longer exists in the table.
                    var affected = await cmd.ExecuteNonQueryAsync();
                    if (affected == 0)
                        return new ServerConnectionSaveResult { Ok = false, Message = "Update failed: the server row was not found." };
                    return new ServerConnectionSaveResult { Ok = true, Message = "Server updated. The collector picks up the new settings on its next run; all collected history is preserved." };
                }
                else
                {
                    // ---- CREATE ----
                    var sid = await GetUniqueServerIdAsync();
                    // ServerId is supplied by the application, not generated by the database, so
                    // the same value is written here and embedded in the task name.
                    const string insSql = @"INSERT INTO dbo.sqlp_wta_Monitored_Servers
 (ServerId, FriendlyName, HostName, DefaultDatabase, AuthType, LoginName, EncryptedPassword, SampleIntervalMs, EngineType, Port, TimeZoneId, SslMode)
 VALUES (@ServerId, @FriendlyName, @HostName, @DefaultDatabase, @AuthType, @LoginName, @EncryptedPassword, @SampleIntervalMs, @EngineType, @Port, @TimeZoneId, @SslMode);";
                    await using (var cn = new SqlConnection(_plannerCs))
                    await using (var cmd = new SqlCommand(insSql, cn))
                    {
                        cmd.Parameters.AddWithValue("@ServerId", sid);
                        cmd.Parameters.AddWithValue("@FriendlyName", model.FriendlyName.Trim());
                        cmd.Parameters.AddWithValue("@HostName", model.HostName.Trim());
                        cmd.Parameters.AddWithValue("@DefaultDatabase", AsParam(model.DefaultDatabase));
                        cmd.Parameters.AddWithValue("@AuthType", model.AuthType);
                        cmd.Parameters.AddWithValue("@LoginName", AsParam(model.LoginName));
                        cmd.Parameters.AddWithValue("@EncryptedPassword", AsParam(encryptedForStorage));
                        cmd.Parameters.AddWithValue("@SampleIntervalMs", model.SampleIntervalMs);
                        cmd.Parameters.AddWithValue("@EngineType", (object)engine);
                        cmd.Parameters.AddWithValue("@Port", PortOrNull(model.Port));
                        cmd.Parameters.AddWithValue("@TimeZoneId", string.IsNullOrEmpty(model.TimeZoneId) ? "UTC" : model.TimeZoneId);
                        cmd.Parameters.AddWithValue("@SslMode", string.IsNullOrEmpty(model.SslMode) ? "None" : model.SslMode);
                        await cn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Register the wait data pull Scheduled Task at the polling interval.
                    bool isWinAuth = model.AuthType == MonitoredServerEngines.AuthWindows;
                    // The task name and its argument both embed the ServerId, and DeleteAsync
                    // finds the task by that name. Validate limits SampleIntervalMs to 250..60000,
                    // so whole minutes are 0 below 60000 and become 1, and 60000 also gives 1; the
                    // task therefore repeats every minute. A PostgreSQL server gets the argument
                    // "PgWaits|<ServerId>".
                    RegisterScheduledTask("SQLMaint_WaitsAnalysis_DataPull_" + sid.ToString(),
                        Math.Max(1, model.SampleIntervalMs / 60000 == 0 ? 1 : model.SampleIntervalMs / 60000),
                        EngineTaskArg(engine) + "|" + sid.ToString(),
                        isWinAuth, model.LoginName, passwordForStorage, warnings);

                    // Ensure the 15-minute wait rollup task is registered.
                    EnsureRollupTask(warnings);

                    // Ok is true even when task registration failed; those problems appear only in
                    // Warnings.
                    return new ServerConnectionSaveResult { Ok = true, Message = $"Server '{model.FriendlyName.Trim()}' ({engine}) saved.", Warnings = warnings };
                }
            }
            catch (SqlException sx) when (sx.Number == 2601 || sx.Number == 2627)
            {
                // These two SQL Server error numbers are the duplicate-key violations of a unique
                // index or a unique constraint, raised by either the UPDATE or the INSERT.
                return new ServerConnectionSaveResult { Ok = false, Message = "A server with that Friendly Name (or Host) already exists." };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ServerConnection Save failed");
                // Other failures, including errors reaching the planner database, are logged and
                // returned as text, and nothing escapes to the caller.
                return new ServerConnectionSaveResult { Ok = false, Message = "Save failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Maps the engine to the first part of the collector's argument; names not listed,
        /// SqlServer included, get WaitsAnalysis.
        /// </summary>
        private static string EngineTaskArg(string engine) => engine switch
        {
            "PostgreSQL" => "PgWaits",
            "MySQL" => "MyWaits",
            "Oracle" => "OrWaits",
            _ => "WaitsAnalysis"
        };

        /// <summary>
        /// Empty text becomes DBNull so the column stores NULL rather than ""; AddWithValue needs
        /// DBNull.Value, not a C# null, to send NULL.
        /// </summary>
        private static object AsParam(string value) => string.IsNullOrEmpty(value) ? (object)DBNull.Value : value;
        /// <summary>
        /// "0", "-5" and "abc" all store NULL, while "5432" stores the integer 5432.
        /// </summary>
        private static object PortOrNull(string port) => int.TryParse(port, out var p) && p > 0 ? (object)p : DBNull.Value;

        // ------------------------------------------------------------------ validate

        private string Validate(ServerConnectionFormModel m)
        {
            // Both checks use IsNullOrWhiteSpace, so "   " counts as missing.
            if (string.IsNullOrWhiteSpace(m.FriendlyName) || string.IsNullOrWhiteSpace(m.HostName))
                return "Friendly Name and Host are required.";
            // A blank port is allowed and the engine default applies; any text present must parse
            // and lie in 1..65535, so "0" and "70000" are both turned down.
            if (!string.IsNullOrWhiteSpace(m.Port) && (!int.TryParse(m.Port, out var p) || p < 1 || p > 65535))
                return "Port must be a number between 1 and 65535.";
            // Both bounds are inclusive: 250 and 60000 pass, 249 fails.
            if (m.SampleIntervalMs < 250 || m.SampleIntervalMs > 60000)
                return "Sample Interval must be between 250 and 60000 ms.";
            return null;
        }

        // ------------------------------------------------------------------ helpers

        private async Task<string> LoadStoredEncryptedPasswordAsync(long serverId)
        {
            // Every failure returns null, whether a missing row, a NULL column or an unreachable
            // database; callers read null as having no stored password.
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                await using var cmd = new SqlCommand("SELECT EncryptedPassword FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id;", cn);
                cmd.Parameters.AddWithValue("@id", serverId);
                await cn.OpenAsync();
                var val = await cmd.ExecuteScalarAsync();
                return val == null || val == DBNull.Value ? null : Convert.ToString(val);
            }
            catch { return null; }
        }

        private async Task<long> GetUniqueServerIdAsync()
        {
            // Starts from local time as a 14-digit yyyyMMddHHmmss number, so two servers added in
            // the same second start from the same candidate; the loop then walks upward one at a
            // time.
            var candidate = Convert.ToInt64(DateTime.Now.ToString("yyyyMMddHHmmss"));
            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();
            // Up to 100 consecutive candidates are checked over the one open connection, each with
            // its own command.
            for (int i = 0; i < 100; i++)
            {
                await using var chk = new SqlCommand("SELECT COUNT(*) FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id;", cn);
                chk.Parameters.AddWithValue("@id", candidate);
                var cnt = await chk.ExecuteScalarAsync();
                if (Convert.ToInt32(cnt) == 0) return candidate;
                candidate++;
            }
            // Reached only after 100 taken ids; the value returned is then the one after the last
            // id checked.
            return candidate;
        }

        // ------------------------------------------------------------------ DELETE

        public async Task<ServerConnectionSaveResult> DeleteAsync(long serverId)
        {
            // The stored procedure does the database side of the delete.
            const string sql = "dbo.sqlp_wta_usp_Delete_Server";
            // Remove the server's scheduled task first (best-effort; non-fatal)
            var taskName = "SQLMaint_WaitsAnalysis_DataPull_" + serverId.ToString();
            string taskError = null;
            // Task removal comes first and its errors are only remembered, so a missing task or
            // lacking rights never stops the database delete.
            try
            {
                using (var ts = new TaskService())
                    ts.RootFolder.DeleteTask(taskName, false);
            }
            catch (Exception tex)
            {
                taskError = tex.Message;
            }
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                await using var cmd = new SqlCommand(sql, cn) { CommandType = CommandType.StoredProcedure };
                cmd.Parameters.AddWithValue("@ServerId", serverId);
                await cn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
                var msg = "Server deleted, along with all its collected data and its collector task.";
                var warnings = new List<string>();
                // A task failure still reports Ok=true, with the reason in Warnings.
                if (taskError != null)
                    warnings.Add("The scheduled task may not have existed or could not be removed: " + taskError);
                return new ServerConnectionSaveResult { Ok = true, Message = msg, Warnings = warnings };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ServerConnection Delete failed for ServerId {ServerId}", serverId);
                // If the procedure fails, the task may already be gone while the row stays.
                return new ServerConnectionSaveResult { Ok = false, Message = "Delete failed: " + ex.Message };
            }
        }

        public async Task<int> GetCurrentUsageCountAsync()
        {
            await using var cn = new SqlConnection(_plannerCs);
            // UNION removes duplicates, so a host that is both an active monitored server and an
            // AlertMe address counts once, while different spellings of one host count separately.
            // NOLOCK lets the count read uncommitted rows instead of waiting on locks.
            await using var cmd = new SqlCommand(
                "select count(*) from (select HostName from sqlp_wta_Monitored_Servers with(nolock) where IsActive = 1 union select ServerAddress as HostName from AlertMe with(nolock)) x", cn);
            await cn.OpenAsync();
            var rv = await cmd.ExecuteScalarAsync();
            return rv == null ? 0 : Convert.ToInt32(rv);
        }

        // ------------------------------------------------------------------ timezones

        public List<(string Abbreviation, string DisplayName)> GetTimeZones()
        {
            // UTC is put first and skipped in the loop so it appears exactly once, at the top; for
            // the other entries the first tuple element holds the system Id, the value stored as
            // TimeZoneId.
            var result = new List<(string, string)> { ("UTC", "UTC") };
            foreach (var tz in TimeZoneInfo.GetSystemTimeZones())
            {
                if (tz.Id != "UTC")
                    result.Add((tz.Id, tz.DisplayName));
            }
            return result;
        }

        // ------------------------------------------------------------------ scheduled task reconciliation

        private void RegisterScheduledTask(string taskName, int intervalMinutes, string args, bool isWindowsAuth, string user, string password, List<string> warnings)
        {
            // Without a console path nothing is registered, and the save still succeeds with a
            // warning.
            if (string.IsNullOrWhiteSpace(_consoleAppPath))
            {
                warnings.Add("Scheduled task '" + taskName + "' not registered: ConsoleApplicationPath is not configured.");
                return;
            }
            try
            {
                using (var ts = new TaskService())
                {
                    var td = ts.NewTask();
                    td.RegistrationInfo.Description = "SQL Planner data pull: " + taskName;
                    // Repeats from now at the given interval, floored at 1 minute; no end boundary
                    // or duration is set here.
                    td.Triggers.Add(new TimeTrigger { StartBoundary = DateTime.Now, Repetition = { Interval = TimeSpan.FromMinutes(Math.Max(1, intervalMinutes)) } });
                    // The argument string, such as "MyWaits|<ServerId>", is passed unchanged to
                    // the console app.
                    td.Actions.Add(new ExecAction(_consoleAppPath, args, null));
                    // Windows-auth (Integrated Security) → store the Password logon so the task runs
                    // unattended as that domain account; SQL-auth / engine tasks read their credentials
                    // from the planner DB and run under SYSTEM.
                    if (isWindowsAuth && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                    {
                        // Registers under the supplied Windows account with a stored password. If
                        // that is refused as access denied, the task is registered for the current
                        // process identity with an interactive token, which runs only while that
                        // user is logged on.
                        try { ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, user, password, TaskLogonType.Password, null); }
                        catch (Exception aex) when (aex is UnauthorizedAccessException || aex.HResult == unchecked((int)0x80070005) || aex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                        {
                            var currentUser = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
                            td.Principal.UserId = currentUser;
                            td.Principal.LogonType = TaskLogonType.InteractiveToken;
                            ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, currentUser, null, TaskLogonType.InteractiveToken, null);
                        }
                    }
                    else
                    {
                        // Tasks without Windows credentials run as SYSTEM, and registering them
                        // needs administrative rights; access denied falls back to the current
                        // user as in the branch above.
                        try
                        {
                            td.Principal.UserId = @"NT AUTHORITY\SYSTEM";
                            td.Principal.LogonType = TaskLogonType.ServiceAccount;
                            ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, @"NT AUTHORITY\SYSTEM", null, TaskLogonType.ServiceAccount, null);
                        }
                        catch (Exception aex) when (aex is UnauthorizedAccessException || aex.HResult == unchecked((int)0x80070005) || aex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                        {
                            var currentUser = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
                            td.Principal.UserId = currentUser;
                            td.Principal.LogonType = TaskLogonType.InteractiveToken;
                            ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, currentUser, null, TaskLogonType.InteractiveToken, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a failure of the fallback itself, ends here as a
                // warning and never reaches SaveAsync.
                warnings.Add($"Scheduled task '{taskName}' registration failed: {ex.Message} (Run as Administrator to register tasks under SYSTEM)");
                _logger.LogWarning(ex, "RegisterScheduledTask failed for {TaskName}", taskName);
            }
        }

        private void EnsureRollupTask(List<string> warnings)
        {
            // Returns silently because RegisterScheduledTask has already added the missing-path
            // warning in the same save.
            if (string.IsNullOrWhiteSpace(_consoleAppPath)) return;
            try
            {
                using (var ts = new TaskService())
                {
                    var existing = ts.GetTask("SQLMaint_wait_Rollupjob_Every15minute");
                    // All servers share the rollup task. It is kept as it is when its first action
                    // already runs this console app (path compared without case); otherwise it is
                    // created, or replaced through CreateOrUpdate, for example after the app
                    // moves.
                    if (existing != null && existing.Definition.Actions.Count > 0 && existing.Definition.Actions[0] is ExecAction act && string.Equals(act.Path, _consoleAppPath, StringComparison.OrdinalIgnoreCase))
                        return; // already pointing at this console app — leave it alone
                    var td = ts.NewTask();
                    td.RegistrationInfo.Description = "SQLMaint 15-Minute Wait Rollup Job";
                    td.Triggers.Add(new TimeTrigger { StartBoundary = DateTime.Now, Repetition = { Interval = TimeSpan.FromMinutes(15) } });
                    // Unlike the per-server tasks, the rollup argument carries no ServerId.
                    td.Actions.Add(new ExecAction(_consoleAppPath, "WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE", null));
                    try
                    {
                        td.Principal.UserId = @"NT AUTHORITY\SYSTEM";
                        td.Principal.LogonType = TaskLogonType.ServiceAccount;
                        // Same SYSTEM-then-current-user fallback as RegisterScheduledTask.
                        ts.RootFolder.RegisterTaskDefinition("SQLMaint_wait_Rollupjob_Every15minute", td, TaskCreation.CreateOrUpdate, @"NT AUTHORITY\SYSTEM", null, TaskLogonType.ServiceAccount, null);
                    }
                    catch (Exception aex) when (aex is UnauthorizedAccessException || aex.HResult == unchecked((int)0x80070005) || aex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    {
                        var currentUser = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
                        td.Principal.UserId = currentUser;
                        td.Principal.LogonType = TaskLogonType.InteractiveToken;
                        ts.RootFolder.RegisterTaskDefinition("SQLMaint_wait_Rollupjob_Every15minute", td, TaskCreation.CreateOrUpdate, currentUser, null, TaskLogonType.InteractiveToken, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reported only as a warning, like the per-server task.
                warnings.Add($"15-minute rollup task registration failed: {ex.Message} (Run as Administrator to register tasks)");
                _logger.LogWarning(ex, "EnsureRollupTask failed");
            }
        }
    }
}
