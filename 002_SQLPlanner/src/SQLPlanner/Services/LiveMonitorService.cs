/*
 * Collects live health data for monitored database servers whose connection details and encrypted
 * passwords are stored in a planner SQL Server database. Each request loads the server row,
 * decrypts its password, and then picks a code path from the engine type: PostgreSQL,
 * MySQL/MariaDB, Oracle, or SQL Server when the type matches none of these. Per-second counter
 * rates and host CPU use are worked out from the difference between successive samples kept in
 * static state, so all instances share them, and a counter rate reads zero until a second sample
 * exists. The SQL Server live path reads result sets from the target database and from master in a
 * fixed order, fills one payload, and trims it at the end.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Connection string for the planner database that holds dbo.sqlp_wta_Monitored_Servers;
        /// each lookup in this class opens a new connection with it.
        /// </summary>
        private readonly string _plannerCs;
        /// <summary>
        /// Key passed to AlertCryptoHelper.Decrypt for every stored server password; set once in
        /// the constructor.
        /// </summary>
        private readonly string _monitoredServerCryptoKey;
        private readonly ILogger<LiveMonitorService> _logger;

        // --- OS Level CPU usage using kernel32.dll (GetSystemTimes) ---
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out SystemFileTime lpIdleTime, out SystemFileTime lpKernelTime, out SystemFileTime lpUserTime);

        /// <summary>
        /// Previous GetSystemTimes readings, static so every instance shares one baseline; a kernel
        /// value of zero means no baseline has been taken yet. They are read and written only under
        /// _hostCpuLock.
        /// </summary>
        private static ulong _lastHostIdleTime = 0;
        private static ulong _lastHostKernelTime = 0;
        private static ulong _lastHostUserTime = 0;

        /// <summary>
        /// Last raw value and UTC time for each "serverId|counter" key, used by GetCounterRate to
        /// turn cumulative counters into per-second rates; concurrent because live requests for
        /// several servers can run at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (double Value, DateTime At)> _lastPerfCounterSamples = new();

        /// <summary>
        /// Returns the per-second growth of a cumulative counter since the previous call for the
        /// same server and counter, then stores the new sample. For example, a previous value of
        /// 1000 and a new value of 1600 taken 3 seconds later give (1600 - 1000) / 3 = 200 per
        /// second. The first call for a key returns 0 because there is nothing to compare against.
        /// </summary>
        private static double GetCounterRate(long serverId, string counter, double total)
        {
            var now = DateTime.UtcNow;
            // The server id is part of the key, so two servers that report the same counter name
            // keep separate baselines.
            var key = serverId + "|" + counter;
            double rate = 0;
            if (_lastPerfCounterSamples.TryGetValue(key, out var prev))
            {
                var secs = (now - prev.At).TotalSeconds;
                // A counter that went down (for example after a server restart reset it) or a zero
                // time gap gives a rate of 0 instead of a negative or infinite value.
                if (secs > 0 && total >= prev.Value) rate = (total - prev.Value) / secs;
            }
            // The sample is stored even when the rate was 0, so after a counter drop the next call
            // measures from the new, lower value.
            _lastPerfCounterSamples[key] = (total, now);
            return rate;
        }

        /// <summary>
        /// Returns machine-wide CPU busy percentage for the host running this code, measured from
        /// the change in GetSystemTimes idle, kernel and user tick counts between two readings.
        /// Kernel time from GetSystemTimes includes idle time, so busy share is 1 - idle / (kernel
        /// + user).
        /// </summary>
        private static double GetHostCpuPercentage()
        {
            // GetSystemTimes is a Windows API, so on other platforms the method reports 0 and
            // skips the native call.
            if (!OperatingSystem.IsWindows()) return 0;

            // The lock keeps the three baseline fields and the cached percent consistent when
            // several requests sample at the same time.
            lock (_hostCpuLock)
            {
                try
                {
                    // If the native call returns false, nothing is updated and the cached percent
                    // from the previous reading is returned.
                    if (GetSystemTimes(out var idleTime, out var kernelTime, out var userTime))
                    {
                        ulong curIdle = idleTime.Value;
                        ulong curKernel = kernelTime.Value;
                        ulong curUser = userTime.Value;

                        // First call execution: Wait 50ms to calculate baseline CPU usage interval
                        if (_lastHostKernelTime == 0)
                        {
                            System.Threading.Thread.Sleep(50);
                            if (GetSystemTimes(out var idle2, out var kernel2, out var user2))
                            {
                                // Example: kernel grew by 800 ticks, user by 200 and idle by 600,
                                // so sysDelta is 1000 and busy CPU is (1 - 600 / 1000) * 100 = 40
                                // percent.
                                ulong sysDelta = (kernel2.Value - curKernel) + (user2.Value - curUser);
                                ulong idleDelta = idle2.Value - curIdle;
                                if (sysDelta > 0)
                                {
                                    // The result is rounded to one decimal and clamped to 0..100
                                    // so rounding or odd tick values cannot give an out-of-range
                                    // percentage.
                                    double cpu = (1.0 - (double)idleDelta / sysDelta) * 100.0;
                                    _lastHostCpuPercent = Math.Max(0, Math.Min(100, Math.Round(cpu, 1)));
                                }
                                // The second reading becomes the stored baseline, so the next call
                                // measures from the end of this 50 ms window.
                                curIdle = idle2.Value;
                                curKernel = kernel2.Value;
                                curUser = user2.Value;
                            }
                        }
                        else
                        {
                            // After the first call, the interval is simply the time since the
                            // previous caller, so its length depends on how often this method is
                            // called.
                            ulong sysDelta = (curKernel - _lastHostKernelTime) + (curUser - _lastHostUserTime);
                            ulong idleDelta = curIdle - _lastHostIdleTime;
                            // When no ticks passed between readings, the old percentage is kept
                            // instead of dividing by zero.
                            if (sysDelta > 0)
                            {
                                double cpu = (1.0 - (double)idleDelta / sysDelta) * 100.0;
                                _lastHostCpuPercent = Math.Max(0, Math.Min(100, Math.Round(cpu, 1)));
                            }
                        }

                        // Saving the current readings makes them the baseline for the next call.
                        _lastHostIdleTime = curIdle;
                        _lastHostKernelTime = curKernel;
                        _lastHostUserTime = curUser;
                    }
                }
                catch { /* Ignore native OS cpu errors */ }
                // Returns the most recent successful value, which is still the old percentage
                // after a failed native call or a zero-length interval.
                return _lastHostCpuPercent;
            }
        }

        /// <summary>
        /// Adds a wait entry keyed by name, or merges it into an existing one by keeping the larger
        /// wait time and the larger task count instead of summing them. Blank names and
        /// non-positive waits are ignored. Example: an existing entry of 120.0 ms and 2 tasks
        /// merged with 95 ms and 5 tasks becomes 120.0 ms and 5 tasks.
        /// </summary>
        private static void MergeWaitItem(Dictionary<string, WaitTypeItem> map, string name, double waitMs, long count)
        {
            if (string.IsNullOrWhiteSpace(name) || waitMs <= 0) return;
            if (map.TryGetValue(name, out var existing))
            {
                existing.WaitTimeMs = Math.Max(existing.WaitTimeMs, Math.Round(waitMs, 1));
                existing.TasksCount = Math.Max(existing.TasksCount, count);
            }
            else
            {
                // A new entry always counts at least one task, even when the caller passes 0.
                map[name] = new WaitTypeItem { Name = name, WaitTimeMs = Math.Round(waitMs, 1), TasksCount = Math.Max(1, count) };
            }
        }

        /// <summary>
        /// Turns a MySQL performance-schema wait event name into a shorter label by replacing a
        /// known prefix with a category tag; each Substring length equals its prefix length. The
        /// more specific innodb prefixes are checked before the general file and mutex prefixes, so
        /// for example "wait/synch/mutex/innodb/x" becomes "MUTEX: x" and not "MUTEX: innodb/x".
        /// </summary>
        private static string CleanMySqlWaitName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Example: "wait/io/file/innodb/data" has the 20-character prefix removed and becomes
            // "IO: data".
            if (raw.StartsWith("wait/io/file/innodb/", StringComparison.OrdinalIgnoreCase)) return "IO: " + raw.Substring(20);
            if (raw.StartsWith("wait/io/file/", StringComparison.OrdinalIgnoreCase)) return "IO: " + raw.Substring(13);
            if (raw.StartsWith("wait/io/table/", StringComparison.OrdinalIgnoreCase)) return "IO Table: " + raw.Substring(14);
            if (raw.StartsWith("wait/lock/table/", StringComparison.OrdinalIgnoreCase)) return "LOCK: " + raw.Substring(16);
            if (raw.StartsWith("wait/synch/mutex/innodb/", StringComparison.OrdinalIgnoreCase)) return "MUTEX: " + raw.Substring(24);
            if (raw.StartsWith("wait/synch/sxlock/innodb/", StringComparison.OrdinalIgnoreCase)) return "SXLOCK: " + raw.Substring(25);
            if (raw.StartsWith("wait/synch/mutex/", StringComparison.OrdinalIgnoreCase)) return "MUTEX: " + raw.Substring(17);
            if (raw.StartsWith("wait/synch/rwlock/", StringComparison.OrdinalIgnoreCase)) return "RWLOCK: " + raw.Substring(18);
            if (raw.StartsWith("wait/io/socket/", StringComparison.OrdinalIgnoreCase)) return "NET: " + raw.Substring(15);
            // Any other "wait/" name only loses that prefix; names without it are returned
            // unchanged, and blank input gives an empty string.
            if (raw.StartsWith("wait/", StringComparison.OrdinalIgnoreCase)) return raw.Substring(5);
            return raw;
        }

        /// <summary>
        /// Fails at construction if the planner connection string is missing, because no method
        /// here works without it.
        /// </summary>
        public LiveMonitorService(IConfiguration configuration, ILogger<LiveMonitorService> logger)
        {
            _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                          ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            // When no key is configured, a fixed literal is used, and the Decrypt calls below run
            // with it.
            _monitoredServerCryptoKey = configuration["AlertCrypto:MonitoredServerKey"]
                                        ?? "MONITORED_SERVER_KEY_PLACEHOLDER";
            _logger = logger;
        }

        /// <summary>
        /// Returns the list used to choose a server, without passwords. Any database error is
        /// logged and the rows read so far are returned (an empty list when the connection fails),
        /// so callers never get an exception from here.
        /// </summary>
        public async Task<List<ServerSelectorItem>> GetMonitoredServersAsync()
        {
            var result = new List<ServerSelectorItem>();
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                // One fixed ServerId is sorted first and the rest follow by FriendlyName; Port is
                // cast to text so the reader can treat it as a string.
                await using var cmd = new SqlCommand(@"
            SELECT ServerId, FriendlyName, HostName, EngineType, 
                   ISNULL(DefaultDatabase, '') AS DefaultDatabase, 
                   ISNULL(CAST(Port AS VARCHAR(10)), '') AS Port, 
                   IsActive 
            FROM dbo.sqlp_wta_Monitored_Servers 
            ORDER BY CASE WHEN ServerId = 20260705224619788 THEN 0 ELSE 1 END, FriendlyName;", cn);

                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Null text columns become empty strings and a null EngineType becomes
                    // "SqlServer"; a null IsActive counts as inactive here, unlike in
                    // GetServerInfoAsync.
                    result.Add(new ServerSelectorItem
                    {
                        ServerId = Convert.ToInt64(rdr["ServerId"]),
                        FriendlyName = rdr["FriendlyName"] as string ?? "",
                        HostName = rdr["HostName"] as string ?? "",
                        EngineType = rdr["EngineType"] as string ?? "SqlServer",
                        DefaultDatabase = rdr["DefaultDatabase"] as string ?? "",
                        Port = rdr["Port"] as string ?? "",
                        IsActive = rdr["IsActive"] != DBNull.Value && Convert.ToBoolean(rdr["IsActive"])
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load monitored servers from database.");
            }
            return result;
        }

        /// <summary>
        /// Loads one server row with its decrypted password, or null when the id does not exist.
        /// Database errors are not caught here and go to the caller.
        /// </summary>
        private async Task<ServerDbInfo?> GetServerInfoAsync(long serverId)
        {
            await using var cn = new SqlConnection(_plannerCs);
            await using var cmd = new SqlCommand(@"SELECT * FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id;", cn);
            cmd.Parameters.AddWithValue("@id", serverId);

            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync()) return null;

            var encrypted = rdr["EncryptedPassword"] as string ?? "";
            var decrypted = "";
            if (!string.IsNullOrEmpty(encrypted))
            {
                // A password that fails to decrypt is logged and left empty, so later connection
                // attempts go ahead with an empty password and fail at the server.
                try { decrypted = AlertCryptoHelper.Decrypt(encrypted, _monitoredServerCryptoKey); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to decrypt password for server {ServerId}", serverId); }
            }

            // Port can come from a numeric column, so it is converted to text; a null AuthType
            // means SQL login, a null SslMode means "None", and a null IsActive counts as active.
            return new ServerDbInfo
            {
                ServerId = serverId,
                FriendlyName = rdr["FriendlyName"] as string ?? "",
                HostName = rdr["HostName"] as string ?? "",
                EngineType = rdr["EngineType"] as string ?? "SqlServer",
                DefaultDatabase = rdr["DefaultDatabase"] as string ?? "",
                Port = rdr["Port"] != DBNull.Value ? Convert.ToString(rdr["Port"]) ?? "" : "",
                LoginName = rdr["LoginName"] as string ?? "",
                DecryptedPassword = decrypted,
                AuthType = rdr["AuthType"] == DBNull.Value ? MonitoredServerEngines.AuthSql : Convert.ToByte(rdr["AuthType"]),
                SslMode = rdr["SslMode"] as string ?? "None",
                IsActive = rdr["IsActive"] == DBNull.Value || Convert.ToBoolean(rdr["IsActive"])
            };
        }

        /// <summary>
        /// Same mapping as GetServerInfoAsync but for every row in one read. Decrypt failures
        /// quietly leave the password empty, and a load error is logged and returns the rows read
        /// so far.
        /// </summary>
        private async Task<List<ServerDbInfo>> GetAllServersInfoAsync()
        {
            var list = new List<ServerDbInfo>();
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                await using var cmd = new SqlCommand(@"SELECT * FROM dbo.sqlp_wta_Monitored_Servers ORDER BY CASE WHEN ServerId = 20260705224619788 THEN 0 ELSE 1 END, FriendlyName;", cn);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var encrypted = rdr["EncryptedPassword"] as string ?? "";
                    var decrypted = "";
                    if (!string.IsNullOrEmpty(encrypted))
                    {
                        try { decrypted = AlertCryptoHelper.Decrypt(encrypted, _monitoredServerCryptoKey); } catch { }
                    }
                    list.Add(new ServerDbInfo
                    {
                        ServerId = Convert.ToInt64(rdr["ServerId"]),
                        FriendlyName = rdr["FriendlyName"] as string ?? "",
                        HostName = rdr["HostName"] as string ?? "",
                        EngineType = rdr["EngineType"] as string ?? "SqlServer",
                        DefaultDatabase = rdr["DefaultDatabase"] as string ?? "",
                        Port = rdr["Port"] != DBNull.Value ? Convert.ToString(rdr["Port"]) ?? "" : "",
                        LoginName = rdr["LoginName"] as string ?? "",
                        DecryptedPassword = decrypted,
                        AuthType = rdr["AuthType"] == DBNull.Value ? MonitoredServerEngines.AuthSql : Convert.ToByte(rdr["AuthType"]),
                        SslMode = rdr["SslMode"] as string ?? "None",
                        IsActive = rdr["IsActive"] == DBNull.Value || Convert.ToBoolean(rdr["IsActive"])
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load all monitored servers info.");
            }
            return list;
        }

        /// <summary>
        /// Checks whether every stored server can be reached by opening a connection with a
        /// 5-second timeout and running a trivial query. Inactive servers are probed too, since no
        /// filter is applied.
        /// </summary>
        public async Task<List<ServerStatusProbeItem>> ProbeAllServersStatusAsync()
        {
            var servers = await GetAllServersInfoAsync();
            // All probes start at once and run concurrently; a failure in one probe is caught
            // inside its own lambda, so it cannot fail Task.WhenAll for the others.
            var tasks = servers.Select(async srv =>
            {
                var status = new ServerStatusProbeItem
                {
                    ServerId = srv.ServerId,
                    FriendlyName = srv.FriendlyName,
                    EngineType = srv.EngineType,
                    IsOnline = false,
                    ErrorMessage = ""
                };

                var sw = Stopwatch.StartNew();
                try
                {
                    // A null or unrecognised engine type falls to the default branch and is probed
                    // as SQL Server.
                    switch (srv.EngineType?.ToLowerInvariant())
                    {
                        case "postgresql":
                        case "postgres":
                            {
                                // A missing port uses 5432 and a missing database uses "postgres";
                                // a non-numeric port makes int.Parse throw, which the catch below
                                // reports as offline. SslMode "Required" maps to Require,
                                // "Preferred" to Prefer, and every other value turns TLS off.
                                var csb = new NpgsqlConnectionStringBuilder
                                {
                                    Host = srv.HostName,
                                    Port = string.IsNullOrEmpty(srv.Port) ? 5432 : int.Parse(srv.Port),
                                    Database = string.IsNullOrEmpty(srv.DefaultDatabase) ? "postgres" : srv.DefaultDatabase,
                                    Username = srv.LoginName,
                                    Password = srv.DecryptedPassword,
                                    Timeout = 5,
                                    CommandTimeout = 5,
                                    SslMode = srv.SslMode switch
                                    {
                                        "Required" => Npgsql.SslMode.Require,
                                        "Preferred" => Npgsql.SslMode.Prefer,
                                        _ => Npgsql.SslMode.Disable
                                    }
                                };
                                using var cn = new NpgsqlConnection(csb.ConnectionString);
                                await cn.OpenAsync();
                                await using var cmd = cn.CreateCommand();
                                cmd.CommandText = "SELECT 1;";
                                await cmd.ExecuteScalarAsync();
                                status.IsOnline = true;
                                break;
                            }
                        case "mysql":
                        case "mariadb":
                            {
                                // The connection strings for MySQL and Oracle are built by
                                // BuildMySqlCs and BuildOracleCs with the same 5-second timeout.
                                using var conn = new MySqlConnection(BuildMySqlCs(srv, 5));
                                await conn.OpenAsync();
                                await using var cmd = conn.CreateCommand();
                                cmd.CommandText = "SELECT 1;";
                                await cmd.ExecuteScalarAsync();
                                status.IsOnline = true;
                                break;
                            }
                        case "oracle":
                            {
                                using var conn = new OracleConnection(BuildOracleCs(srv, 5));
                                await conn.OpenAsync();
                                await using var cmd = conn.CreateCommand();
                                cmd.CommandText = "SELECT 1 FROM DUAL";
                                await cmd.ExecuteScalarAsync();
                                status.IsOnline = true;
                                break;
                            }
                        default:
                            {
                                // SQL Server is first checked through master so that the
                                // reachability check does not depend on access to a particular
                                // database.
                                using var masterConn = new SqlConnection(BuildSqlServerCs(srv, 5, "master"));
                                await masterConn.OpenAsync();
                                await using var cmd = masterConn.CreateCommand();
                                cmd.CommandText = "SELECT 1;";
                                await cmd.ExecuteScalarAsync();
                                status.IsOnline = true;

                                // If a non-master default database is set, it is also opened; if
                                // that fails, the catch marks the whole server offline even though
                                // master answered, and DefaultDatabase is filled in only after it
                                // opens.
                                if (!string.IsNullOrWhiteSpace(srv.DefaultDatabase) &&
                                    !srv.DefaultDatabase.Equals("master", StringComparison.OrdinalIgnoreCase))
                                {
                                    using var dbConn = new SqlConnection(BuildSqlServerCs(srv, 5, srv.DefaultDatabase));
                                    await dbConn.OpenAsync();
                                    status.DefaultDatabase = srv.DefaultDatabase;
                                }
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // The exception message becomes the user-visible error and overrides any
                    // earlier IsOnline = true.
                    status.IsOnline = false;
                    status.ErrorMessage = ex.Message;
                }
                finally
                {
                    sw.Stop();
                }
                return status;
            }).ToList();

            // Results keep the same order as the server list because WhenAll returns results in
            // the order of its tasks.
            var results = await Task.WhenAll(tasks);
            return results.ToList();
        }

        /// <summary>
        /// Builds the fast-refresh payload for one server by choosing the collector from the engine
        /// type, with SQL Server as the default. Collector failures are logged and turned into an
        /// offline payload, and BuildBlockingChain and EvaluateAlerts run on the payload either
        /// way.
        /// </summary>
        public async Task<LiveMetricsPayload> GetLiveMetricsAsync(long serverId)
        {
            // This lookup is outside the try block, so a planner-database failure reaches the
            // caller as an exception, while a missing row returns an offline payload.
            var srv = await GetServerInfoAsync(serverId);
            if (srv == null)
                return new LiveMetricsPayload { ServerId = serverId, IsOnline = false, ErrorMessage = "Server record not found." };

            var result = new LiveMetricsPayload
            {
                ServerId = serverId,
                ServerName = srv.FriendlyName,
                EngineType = srv.EngineType
            };

            try
            {
                // Engine names are compared in lower case, so "PostgreSQL", "postgres" and
                // "POSTGRES" take the same branch.
                switch (srv.EngineType?.ToLowerInvariant())
                {
                    case "postgresql":
                    case "postgres":
                        await FillPostgreSqlLiveMetricsAsync(srv, result);
                        break;
                    case "mysql":
                    case "mariadb":
                        await FillMySqlLiveMetricsAsync(srv, result);
                        break;
                    case "oracle":
                        await FillOracleLiveMetricsAsync(srv, result);
                        break;
                    default:
                        await ComputeFreshMetricsAsync(srv, result);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to collect live metrics for server {ServerId} ({FriendlyName})", serverId, srv.FriendlyName);
                result.IsOnline = false;
                result.ErrorMessage = ex.Message;
            }

            // These run after the catch, so they see the payload whether collection succeeded,
            // partly filled it, or failed.
            BuildBlockingChain(result);
            EvaluateAlerts(result);

            return result;
        }

        /// <summary>
        /// Builds the slower-refresh payload for one server, choosing the collector by engine type
        /// in the same way as GetLiveMetricsAsync.
        /// </summary>
        public async Task<SlowMetricsPayload> GetSlowMetricsAsync(long serverId)
        {
            var srv = await GetServerInfoAsync(serverId);
            if (srv == null)
                return new SlowMetricsPayload { ServerId = serverId, IsOnline = false, ErrorMessage = "Server record not found." };

            var result = new SlowMetricsPayload
            {
                ServerId = serverId
            };

            try
            {
                switch (srv.EngineType?.ToLowerInvariant())
                {
                    case "postgresql":
                    case "postgres":
                        await FillPostgreSqlSlowMetricsAsync(srv, result);
                        break;
                    case "mysql":
                    case "mariadb":
                        await FillMySqlSlowMetricsAsync(srv, result);
                        break;
                    case "oracle":
                        await FillOracleSlowMetricsAsync(srv, result);
                        break;
                    default:
                        await FillSqlServerSlowMetricsAsync(srv, result);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to collect slow metrics for server {ServerId} ({FriendlyName})", serverId, srv.FriendlyName);
                result.IsOnline = false;
                result.ErrorMessage = ex.Message;
            }

            // The result is cached per server id even when collection failed, so the stored entry
            // always reflects the latest attempt.
            _latestSlowMetrics[serverId] = result;
            return result;
        }

        /// <summary>
        /// Builds a SqlClient connection string for a monitored server: an explicit database
        /// argument wins, then the server's default database, then master.
        /// </summary>
        private static string BuildSqlServerCs(ServerDbInfo srv, int timeoutSec = 5, string? database = null)
        {
            // Example: database "master" gives master; no argument with default "Sales" gives
            // Sales; no argument and no default gives master.
            var dbName = !string.IsNullOrEmpty(database) 
                           ? database 
                           : (string.IsNullOrEmpty(srv.DefaultDatabase) ? "master" : srv.DefaultDatabase);
            // A port is joined as "host,port", the SqlClient form for a fixed TCP port, and the
            // server certificate is accepted without chain validation.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(srv.Port) ? srv.HostName : $"{srv.HostName},{srv.Port}",
                InitialCatalog = dbName,
                ConnectTimeout = timeoutSec,
                ApplicationName = "SQLPlanner.LiveMonitor",
                Pooling = true,
                TrustServerCertificate = true
            };

            // Only AuthWindows uses the identity of the running process; every other AuthType
            // value uses the stored login and decrypted password.
            if (srv.AuthType == MonitoredServerEngines.AuthWindows)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = srv.LoginName;
                builder.Password = srv.DecryptedPassword;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Fills a live payload for a SQL Server instance in three steps: sessions, job history and
        /// backup log from the default database, then waits, counters, session counts and uptime
        /// from master, then error log lines from master when events are still short of 50. Both
        /// connections use a 4-second timeout and are opened before anything runs, so either
        /// failing to open throws to the caller.
        /// </summary>
        private async Task FillSqlServerLiveMetricsAsync(ServerDbInfo srv, LiveMetricsPayload payload)
        {
            using var targetConn = new SqlConnection(BuildSqlServerCs(srv, 4));
            await targetConn.OpenAsync();

            // A second connection pinned to master is needed because the server-wide queries and
            // xp_readerrorlog are run there no matter which database is the default.
            using var masterConn = new SqlConnection(BuildSqlServerCs(srv, 4, "master"));
            await masterConn.OpenAsync();

            payload.RecentEvents = new List<LogEventItem>();
            // Set whenever the master error log should fill the event list, including when step 1
            // is skipped or fails.
            bool needMoreLogsFromMaster = false;

            // 1. Connect to target default database first to fetch specific job & log events
            if (!string.IsNullOrEmpty(srv.DefaultDatabase) && !srv.DefaultDatabase.Equals("master", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var targetCmd = targetConn.CreateCommand();
                    // Three result sets come back in this order: running user requests with their
                    // current statement, the last 8 job outcomes, and the last 12 rows of
                    // dbo.sqlp_alrt_Backup_Logs. The statement offsets are byte positions in
                    // Unicode text, hence the division by 2, and an end offset of -1 means the
                    // statement runs to the end of the batch.
                    targetCmd.CommandText = @"
SET NOCOUNT ON;
SELECT TOP 30
    r.session_id,
    r.blocking_session_id,
    ISNULL(s.login_name, N'Unknown') AS login_name,
    r.wait_type,
    r.wait_time AS wait_time_ms,
    DB_NAME(r.database_id) AS database_name,
    SUBSTRING(st.text, (r.statement_start_offset/2)+1,
        ((CASE r.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) ELSE r.statement_end_offset END
          - r.statement_start_offset)/2) + 1) AS sql_text
FROM sys.dm_exec_requests r
JOIN sys.dm_exec_sessions s ON r.session_id = s.session_id
OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) st
WHERE r.session_id <> @@SPID AND s.is_user_process = 1;

SELECT TOP 8
    j.name AS job_name,
    jh.run_date,
    jh.run_time,
    jh.run_status,
    jh.run_duration,
    jh.message
FROM msdb.dbo.sysjobhistory jh
JOIN msdb.dbo.sysjobs j ON jh.job_id = j.job_id
WHERE jh.step_id = 0
ORDER BY jh.instance_id DESC;

SELECT TOP 12
    database_name,
    start_time,
    status,
    error_message,
    duration_seconds,
    backup_file_path
FROM dbo.sqlp_alrt_Backup_Logs
ORDER BY start_time DESC;
";
                    using var rdr = await targetCmd.ExecuteReaderAsync();
                    // queryIndex follows NextResultAsync, so each branch below reads the result
                    // set at the same position in the batch.
                    int queryIndex = 0;
                    do
                    {
                        if (queryIndex == 0)
                        {
                            while (await rdr.ReadAsync())
                            {
                                payload.Queries.Add(new LiveQueryItem
                                {
                                    DatabaseName = rdr["database_name"] as string ?? "",
                                    SessionId = Convert.ToInt32(rdr["session_id"]),
                                    SqlText = rdr["sql_text"] as string ?? "",
                                    WaitTimeMs = Convert.ToDouble(rdr["wait_time_ms"]),
                                    WaitTypeName = rdr["wait_type"] as string ?? "",
                                    HostName = rdr["login_name"] as string ?? "",
                                    LoginName = rdr["login_name"] as string ?? "",
                                    BlockingSessionId = rdr["blocking_session_id"] == DBNull.Value ? null : Convert.ToInt32(rdr["blocking_session_id"])
                                });
                            }
                        }
                        else if (queryIndex == 1)
                        {
                            while (await rdr.ReadAsync())
                            {
                                // run_date and run_time are integers in yyyyMMdd and HHmmss form;
                                // padding to six digits makes a run_time of 93005 read as
                                // "093005", giving 09:30:05.
                                string runDateStr = Convert.ToString(rdr["run_date"])?.Trim() ?? "";
                                string runTimeStr = Convert.ToString(rdr["run_time"])?.Trim().PadLeft(6, '0') ?? "000000";
                                
                                DateTime runTime;
                                if (runDateStr.Length == 8)
                                {
                                    runTime = new DateTime(
                                        Convert.ToInt32(runDateStr.Substring(0, 4)),
                                        Convert.ToInt32(runDateStr.Substring(4, 2)),
                                        Convert.ToInt32(runDateStr.Substring(6, 2)),
                                        Convert.ToInt32(runTimeStr.Substring(0, 2)),
                                        Convert.ToInt32(runTimeStr.Substring(2, 2)),
                                        Convert.ToInt32(runTimeStr.Substring(4, 2))
                                    );
                                }
                                else
                                {
                                    // A run_date that is not eight digits long cannot be parsed,
                                    // so the current time is used to keep the event.
                                    runTime = DateTime.UtcNow;
                                }

                                int status = Convert.ToInt32(rdr["run_status"]);
                                // run_status 0 maps to Error, 1 to Info, and every other status to
                                // Warning.
                                string type = status == 0 ? "Error" : status == 1 ? "Info" : "Warning";

                                payload.RecentEvents.Add(new LogEventItem
                                {
                                    Id = payload.RecentEvents.Count + 1,
                                    Type = type,
                                    Message = $"[{rdr["job_name"]}] {rdr["message"]}",
                                    Time = runTime
                                });
                            }
                        }
                        else if (queryIndex == 2)
                        {
                            while (await rdr.ReadAsync())
                            {
                                string status = Convert.ToString(rdr["status"]) ?? "Success";
                                // Backup status "Error" maps to Error, "In Progress" to Info, and
                                // every other value to Success; an empty error message is replaced
                                // with a success text.
                                string type = status == "Error" ? "Error" : status == "In Progress" ? "Info" : "Success";
                                string errorMessage = rdr["error_message"] as string ?? "";
                                if (string.IsNullOrWhiteSpace(errorMessage)) errorMessage = "Backup completed successfully.";

                                // The duration is appended only when positive, and start_time is
                                // treated as local time on this machine before conversion to UTC,
                                // which is also how the error log dates are handled below.
                                payload.RecentEvents.Add(new LogEventItem
                                {
                                    Id = payload.RecentEvents.Count + 1,
                                    Type = type,
                                    Message = $"[Backup {rdr["database_name"]}] {errorMessage}" + 
                                              (Convert.ToInt32(rdr["duration_seconds"]) > 0 ? $" ({rdr["duration_seconds"]}s)" : ""),
                                    Time = DateTime.SpecifyKind(Convert.ToDateTime(rdr["start_time"]), DateTimeKind.Local).ToUniversalTime()
                                });
                            }
                        }
                        queryIndex++;
                    } while (await rdr.NextResultAsync());

                    // The two event sets return at most 8 + 12 = 20 rows, so this flag ends up set
                    // whenever this batch completes.
                    if (payload.RecentEvents.Count < 50)
                        needMoreLogsFromMaster = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to gather query/job/log data from target database {DB} on {Host}", srv.DefaultDatabase, srv.HostName);
                    // A failure here does not stop the master queries; it is logged and the error
                    // log is used for events instead.
                    needMoreLogsFromMaster = true;
                }
            }
            else
            {
                needMoreLogsFromMaster = true;
            }

            // 2. Connect to master database for live server-level waiting tasks and system total counters
            using var masterCmd = masterConn.CreateCommand();
            // Four result sets come back in this order: current waits of user sessions with common
            // idle wait types excluded, three performance counters, user session totals, and CPU
            // count with instance start time. The order matters because the session-count branch
            // reads the waits collected from the first set.
            masterCmd.CommandText = @"
SET NOCOUNT ON;

/* 1. WAITING TASKS */
SELECT 
    wt.session_id,
    wt.wait_type,
    wt.wait_duration_ms,
    wt.blocking_session_id
FROM sys.dm_os_waiting_tasks wt
JOIN sys.dm_exec_sessions s ON wt.session_id = s.session_id
WHERE s.is_user_process = 1 AND wt.session_id <> @@SPID
  AND wt.wait_type NOT IN ('BROKER_TASK_STOP', 'BROKER_RECEIVE_WAITFOR', 'SLEEP_TASK', 'WAITFOR',
                           'DIRTY_PAGE_POLL', 'HADR_FILESTREAM_IOMGR_IOCOMPLETION',
                           'XE_DISPATCHER_WAIT', 'XE_TIMER_EVENT', 'XE_LIVE_TARGET_TVF');

/* 2. SERVER-WIDE TOTAL COUNTERS */
SELECT 
    counter_name,
    cntr_value, 
    cntr_type 
FROM sys.dm_os_performance_counters 
WHERE (object_name = 'SQLServer:SQL Statistics' AND counter_name IN ('Batch Requests/sec', 'SQL Compilations/sec'))
   OR (object_name = 'SQLServer:Workload Group Stats' AND counter_name = 'CPU usage %');

/* 3. PROCESSES COUNTERS */
SELECT 
    COUNT(session_id) AS user_processes,
    SUM(CASE WHEN status = 'running' THEN 1 ELSE 0 END) AS active_requests
FROM sys.dm_exec_sessions
WHERE is_user_process = 1;

/* 4. SERVER CPU COUNTER */
SELECT TOP 1 
    cpu_count,
    sqlserver_start_time
FROM sys.dm_os_sys_info;
";
            // masterIdx follows NextResultAsync in the same way as queryIndex above.
            using var masterRdr = await masterCmd.ExecuteReaderAsync();
            int masterIdx = 0;
            do
            {
                if (masterIdx == 0)
                {
                    while (await masterRdr.ReadAsync())
                    {
                        var wait = new WaitItem
                        {
                            SessionId = Convert.ToInt32(masterRdr["session_id"]),
                            WaitType = masterRdr["wait_type"] as string ?? "",
                            WaitDurationMs = Convert.ToDouble(masterRdr["wait_duration_ms"]),
                            PotentialSpid = masterRdr["blocking_session_id"] == DBNull.Value ? null : Convert.ToInt32(masterRdr["blocking_session_id"])
                        };
                        payload.Waits.Add(wait);
                        // A wait of 10 seconds or more, or one blocked by another session, adds a
                        // High alert for every such row.
                        if (wait.WaitDurationMs >= 10000 || (wait.PotentialSpid != null && wait.PotentialSpid != 0))
                            payload.Alerts.Add(new LiveAlert { Severity = "High", Title = "Session Wait Detected", Message = $"SPID {wait.SessionId} is waiting on {wait.WaitType} ({wait.WaitDurationMs}ms)." });
                    }
                }
                else if (masterIdx == 1)
                {
                    while (await masterRdr.ReadAsync())
                    {
                        string counter = (Convert.ToString(masterRdr["counter_name"]) ?? "").Trim();
                        double val = Convert.ToDouble(masterRdr["cntr_value"]);
                        switch (counter)
                        {
                            case "Batch Requests/sec":
                                // These counters are cumulative in sys.dm_os_performance_counters,
                                // so GetCounterRate turns them into a per-second rate, which is 0
                                // on the first sample for this server.
                                payload.BatchRequestsPerSec = Math.Round(GetCounterRate(srv.ServerId, counter, val), 1);
                                break;
                            case "SQL Compilations/sec":
                                payload.SqlCompilationsPerSec = Math.Round(GetCounterRate(srv.ServerId, counter, val), 1);
                                break;
                            case "CPU usage %":
                                // The CPU counter is used as is; zero is ignored so that the local
                                // host reading below can take its place.
                                if (val > 0)
                                {
                                    payload.OsCpuPercent = Math.Min(100, Math.Max(0, Math.Round(val, 1)));
                                }
                                break;
                        }
                    }
                }
                else if (masterIdx == 2)
                {
                    if (await masterRdr.ReadAsync())
                    {
                        payload.SessionCount = Convert.ToInt32(masterRdr["user_processes"]);
                        payload.ActiveRequests = Convert.ToInt32(masterRdr["active_requests"]);
                        // Blocked sessions are counted from the waits read in the first result
                        // set, which have already been fully read at this point.
                        payload.BlockedSessions = payload.Waits.Count(w => w.PotentialSpid != null && w.PotentialSpid != 0);
                    }
                }
                else if (masterIdx == 3)
                {
                    if (await masterRdr.ReadAsync())
                    {
                        // Only a server on this machine can take this machine's CPU reading.
                        if ((payload.OsCpuPercent == 0 || payload.OsCpuPercent > 100) && IsLocalHost(srv.HostName))
                        {
                            // The host reading is clamped to at least 1 percent, so a local server
                            // never reports 0 once this fallback has run.
                            double localCpu = GetHostCpuPercentage();
                            payload.OsCpuPercent = Math.Min(100, Math.Max(1, Math.Round(localCpu, 1)));
                        }
                        
                        // The start time is treated as local when converted to UTC, and a negative
                        // difference is clamped to 0 minutes of uptime.
                        var start = Convert.ToDateTime(masterRdr["sqlserver_start_time"]);
                        payload.SqlServerUptimeMinutes = Math.Max(0, (int)(DateTime.UtcNow - start.ToUniversalTime()).TotalMinutes);
                    }
                }
                masterIdx++;
            } while (await masterRdr.NextResultAsync());

            // 3. Connect to master for general server log events
            if (needMoreLogsFromMaster)
            {
                using var logCmd = masterConn.CreateCommand();
                // Reads the current error log file and up to five archived ones, ignoring any file
                // that cannot be read, and returns only enough of the newest lines to bring the
                // event list to 50. With 20 events already collected, this becomes TOP 30. Login
                // success and failure messages are filtered out by text.
                logCmd.CommandText = @"
SET NOCOUNT ON;
DECLARE @LogLoad TABLE (LogDate datetime, ProcessInfo nvarchar(50), [Text] nvarchar(max));
DECLARE @i int = 0;
WHILE @i < 6
BEGIN
  BEGIN TRY
    INSERT INTO @LogLoad EXEC xp_readerrorlog @i, 1, NULL, NULL, NULL, NULL;
  END TRY
  BEGIN CATCH
  END CATCH
  SET @i = @i + 1;
END

SELECT TOP " + (50 - payload.RecentEvents.Count) + @"
    LogDate, ProcessInfo, [Text]
FROM @LogLoad
WHERE [Text] NOT LIKE '%Intento de inicio de sesión%'
  AND [Text] NOT LIKE '%Login failed for user%'
  AND [Text] NOT LIKE '%Client connection from Host%'
ORDER BY LogDate DESC;
";
                using var logRdr = await logCmd.ExecuteReaderAsync();
                while (await logRdr.ReadAsync())
                {
                    var text = logRdr["Text"] as string ?? "";
                    // A line that contains "error", "fail" or "err" in any case is tagged Error,
                    // otherwise one that contains "warn" is tagged Warning, and all other lines
                    // are Info.
                    string type = text.Contains("error", StringComparison.OrdinalIgnoreCase) || text.Contains("fail", StringComparison.OrdinalIgnoreCase) || text.Contains("err", StringComparison.OrdinalIgnoreCase)
                                  ? "Error"
                                  : text.Contains("warn", StringComparison.OrdinalIgnoreCase)
                                     ? "Warning"
                                     : "Info";

                    // Ids keep counting on from the target-database events, so they stay unique
                    // within the list until the final sort reorders it.
                    payload.RecentEvents.Add(new LogEventItem
                    {
                        Id = payload.RecentEvents.Count + 1,
                        Type = type,
                        Message = text,
                        Time = DateTime.SpecifyKind(Convert.ToDateTime(logRdr["LogDate"]), DateTimeKind.Local).ToUniversalTime()
                    });
                }
            }

            // The final lists are capped: 30 queries, the 50 newest events across all sources, and
            // the 10 longest waits.
            payload.Queries = payload.Queries.Take(30).ToList();
            payload.RecentEvents = payload.RecentEvents.OrderByDescending(e => e.Time).Take(50).ToList();
            payload.Waits = payload.Waits.OrderByDescending(w => w.WaitDurationMs).Take(10).ToList();
        }
    }
}
