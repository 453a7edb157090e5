/*
 * Reads reporting data from one configured SQL Server database and maps each result row into a
 * model list: disk and database space, Always On replica and database status, alert notifications,
 * and the servers a user can pick for alerts. Each public method opens its own connection with the
 * shared connection string, runs a stored procedure or inline query with typed parameters, and
 * reads every row through the null-tolerant helpers S and I. Any exception is logged and
 * swallowed, so callers always get a list, which may be empty or partly filled. The server list is
 * passed through DistinctServers before it is returned.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Globalization;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    // ReportService – reads the disk space (usp_all_srvr_disk_space_rpt), database space
    // (usp_get_all_db_space_rpt), Always On (usp_get_alwaysOn_Dashboard /
    // usp_get_always_on_db_lvl_rpt) and Alert Notifications
    // (usp_analyseAlert_Notifications_details) reports. All use the same
    // SQLPlanner_Compact_DB connection string. No writes.
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// Connection string shared by every query; each call builds and disposes its own
        /// SqlConnection from it, so no connection is held between calls.
        /// </summary>
        private readonly string _cs;
        private readonly ILogger<ReportService> _logger;
        private readonly string _cryptoKey;
        private readonly IServerConnectionService _serverConnections;

        /// <summary>
        /// Fails fast: if either the connection string or the encryption key setting is absent,
        /// construction throws InvalidOperationException instead of failing later inside a report
        /// call.
        /// </summary>
        public ReportService(Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<ReportService> logger, IServerConnectionService serverConnections)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _serverConnections = serverConnections;
            _logger = logger;
        }

        /// <summary>
        /// Reads a column as text: a DBNull becomes an empty string, and other values are formatted
        /// with the invariant culture, so a decimal 12.5 renders as "12.5" whatever the server's
        /// locale. A column name missing from the result set throws, which the calling method's
        /// catch turns into a logged error.
        /// </summary>
        private static string S(SqlDataReader r, string col)
        {
            var v = r[col];
            return v == DBNull.Value ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Reads a column as an int, with DBNull mapped to 0. Convert.ToInt32 rounds non-integral
        /// numbers to the nearest even integer, so 72.6 becomes 73 and 72.5 becomes 72; a value
        /// outside the int range throws and ends the read.
        /// </summary>
        private static int I(SqlDataReader r, string col)
        {
            var v = r[col];
            return v == DBNull.Value ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        // ---------------- Disk Space ----------------

        public async Task<List<ReportDiskSpaceRow>> GetDiskSpaceReportAsync(string userId)
        {
            // Declared outside the try so that a failure part-way through reading still returns
            // the rows already added rather than nothing.
            var rows = new List<ReportDiskSpaceRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // The user id is passed to the procedure, which decides which servers appear; the
                // rows are not filtered again here.
                await using var cmd = new SqlCommand("EXEC usp_all_srvr_disk_space_rpt @UserID", cn);
                cmd.Parameters.AddWithValue("@UserID", userId);
                // 200 seconds instead of the 30-second default.
                cmd.CommandTimeout = 200;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Sizes stay as text exactly as the procedure formats them; only the used
                    // percentage is turned into a number, which makes blanks read as 0.
                    rows.Add(new ReportDiskSpaceRow
                    {
                        ServerAddress = S(rdr, "ServerAddress"),
                        Drive_Name = S(rdr, "Drive_Name"),
                        Drive_Size_GB = S(rdr, "Drive_Size_GB"),
                        UsedSpace = S(rdr, "UsedSpace"),
                        Free_Space_GB = S(rdr, "Free_Space_GB"),
                        Space_Used_Percent = I(rdr, "Space_Used_Percent")
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching disk space report."); }
            // On error this is the empty or partial list, so an empty result can mean either no
            // data or a logged failure.
            return rows;
        }

        // ---------------- Database Space ----------------

        public async Task<List<DbSpaceReportRow>> GetDbSpaceReportAsync()
        {
            var rows = new List<DbSpaceReportRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // Takes no user or site parameter, so it returns the same report for every caller.
                await using var cmd = new SqlCommand("EXEC usp_get_all_db_space_rpt", cn);
                cmd.CommandTimeout = 200;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // The two percentages are read as decimals, keeping their fraction, with
                    // DBNull becoming 0; the max-size columns are read by their lower-case names
                    // from the result set.
                    rows.Add(new DbSpaceReportRow
                    {
                        ServerAddress = S(rdr, "ServerAddress"),
                        DB_Names = S(rdr, "DB_Names"),
                        TotalSize_GB = S(rdr, "TotalSize_GB"),
                        DataSize_GB = S(rdr, "DataSize_GB"),
                        Max_Data_Size_GB = S(rdr, "max_data_size_GB"),
                        Log_Size_GB = S(rdr, "Log_Size_GB"),
                        Max_Log_Size_GB = S(rdr, "max_log_size_GB"),
                        Comment = S(rdr, "Comment"),
                        Data_Space_Used_Percent = rdr["Data_Space_Used_Percent"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["Data_Space_Used_Percent"], CultureInfo.InvariantCulture),
                        Log_Space_Used_Percent = rdr["Log_Space_Used_Percent"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["Log_Space_Used_Percent"], CultureInfo.InvariantCulture)
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching DB space report."); }
            return rows;
        }

        private const string LiveProbeSql = @"
SET NOCOUNT ON;
DECLARE @cpu INT, @hyper INT, @physMemMB BIGINT, @startTime DATETIME,
        @osTotalMB BIGINT, @osFreeMB BIGINT,
        @maxMem BIGINT, @minMem BIGINT, @maxdop INT, @costThreshold INT,
        @adhoc INT, @backupComp INT, @dbCount INT, @skipped NVARCHAR(400) = N'';

DECLARE @cuLevel NVARCHAR(100) = NULL;
BEGIN TRY SET @cuLevel = CAST(SERVERPROPERTY('ProductUpdateLevel') AS NVARCHAR(100)); END TRY BEGIN CATCH SET @cuLevel = NULL; END CATCH

BEGIN TRY
    EXEC sp_executesql
        N'SELECT @c = cpu_count, @h = hyperthread_ratio,
                 @m = physical_memory_kb / 1024, @s = sqlserver_start_time
          FROM sys.dm_os_sys_info;',
        N'@c INT OUTPUT, @h INT OUTPUT, @m BIGINT OUTPUT, @s DATETIME OUTPUT',
        @c = @cpu OUTPUT, @h = @hyper OUTPUT, @m = @physMemMB OUTPUT, @s = @startTime OUTPUT;
END TRY
BEGIN CATCH SET @skipped = @skipped + N'CPU/memory (needs VIEW SERVER STATE); '; END CATCH

BEGIN TRY
    EXEC sp_executesql
        N'SELECT @t = total_physical_memory_kb / 1024, @f = available_physical_memory_kb / 1024
          FROM sys.dm_os_sys_memory;',
        N'@t BIGINT OUTPUT, @f BIGINT OUTPUT',
        @t = @osTotalMB OUTPUT, @f = @osFreeMB OUTPUT;
END TRY
BEGIN CATCH SET @skipped = @skipped + N'host memory (needs VIEW SERVER STATE); '; END CATCH

BEGIN TRY
    EXEC sp_executesql
        N'SELECT @mx = MAX(CASE WHEN name = ''max server memory (MB)'' THEN CAST(value_in_use AS BIGINT) END),
                 @mn = MAX(CASE WHEN name = ''min server memory (MB)'' THEN CAST(value_in_use AS BIGINT) END),
                 @dp = MAX(CASE WHEN name = ''max degree of parallelism'' THEN CAST(value_in_use AS INT) END),
                 @ct = MAX(CASE WHEN name = ''cost threshold for parallelism'' THEN CAST(value_in_use AS INT) END),
                 @ah = MAX(CASE WHEN name = ''optimize for ad hoc workloads'' THEN CAST(value_in_use AS INT) END),
                 @bc = MAX(CASE WHEN name = ''backup compression default'' THEN CAST(value_in_use AS INT) END)
          FROM sys.configurations;',
        N'@mx BIGINT OUTPUT, @mn BIGINT OUTPUT, @dp INT OUTPUT, @ct INT OUTPUT, @ah INT OUTPUT, @bc INT OUTPUT',
        @mx = @maxMem OUTPUT, @mn = @minMem OUTPUT, @dp = @maxdop OUTPUT,
        @ct = @costThreshold OUTPUT, @ah = @adhoc OUTPUT, @bc = @backupComp OUTPUT;
END TRY
BEGIN CATCH SET @skipped = @skipped + N'instance settings (sys.configurations); '; END CATCH

BEGIN TRY
    EXEC sp_executesql N'SELECT @n = COUNT(*) FROM sys.databases;', N'@n INT OUTPUT', @n = @dbCount OUTPUT;
END TRY
BEGIN CATCH SET @skipped = @skipped + N'database count (sys.databases); '; END CATCH

SELECT
    MachineName = CAST(SERVERPROPERTY('MachineName') AS NVARCHAR(200)),
    InstanceName = ISNULL(CAST(SERVERPROPERTY('InstanceName') AS NVARCHAR(200)), N'MSSQLSERVER'),
    Edition = CAST(SERVERPROPERTY('Edition') AS NVARCHAR(200)),
    ProductVersion = CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(200)),
    ProductLevel = CAST(SERVERPROPERTY('ProductLevel') AS NVARCHAR(200)),
    ProductUpdateLevel = @cuLevel,
    EngineEdition = CAST(SERVERPROPERTY('EngineEdition') AS INT),
    IsClustered = CAST(SERVERPROPERTY('IsClustered') AS NVARCHAR(10)),
    IsHadrEnabled = CAST(SERVERPROPERTY('IsHadrEnabled') AS NVARCHAR(10)),
    Collation = CAST(SERVERPROPERTY('Collation') AS NVARCHAR(200)),
    IsIntegratedSecurityOnly = CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS NVARCHAR(10)),
    NetBIOS = CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS NVARCHAR(200)),
    CpuCount = @cpu, HyperthreadRatio = @hyper, PhysicalMemoryMB = @physMemMB,
    SqlServerStartTime = @startTime,
    UptimeDays = CASE WHEN @startTime IS NULL THEN NULL ELSE DATEDIFF(DAY, @startTime, GETDATE()) END,
    OsTotalMemoryMB = @osTotalMB, OsFreeMemoryMB = @osFreeMB,
    MaxServerMemoryMB = @maxMem, MinServerMemoryMB = @minMem,
    MaxDop = @maxdop, CostThresholdForParallelism = @costThreshold,
    OptimizeForAdHoc = @adhoc, BackupCompressionDefault = @backupComp,
    DatabaseCount = @dbCount,
    HasViewServerState = HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE'),
    HasViewAnyDatabase = HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW ANY DATABASE'),
    SkippedSections = NULLIF(@skipped, N'');";

        // ---------------- Always On ----------------

        public async Task<List<AlwaysOnReplicaRow>> GetAlwaysOnDashboardAsync()
        {
            // Same error contract as the other readers: exceptions are logged and the rows read so
            // far are returned.
            var rows = new List<AlwaysOnReplicaRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // The dashboard procedure takes no parameters; each row is one replica of an
                // availability group together with the job it belongs to.
                await using var cmd = new SqlCommand("EXEC usp_get_alwaysOn_Dashboard", cn);
                cmd.CommandTimeout = 120;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    rows.Add(new AlwaysOnReplicaRow
                    {
                        JobID = S(rdr, "JobID"), Availability_Group_Name = S(rdr, "Availability_Group_Name"),
                        Availability_Replica_Server_Name = S(rdr, "Availability_Replica_Server_Name"), role_desc = S(rdr, "role_desc"),
                        failover_mode_desc = S(rdr, "failover_mode_desc"), replica_synchronization_health_desc = S(rdr, "replica_synchronization_health_desc"),
                        connected_state_desc = S(rdr, "connected_state_desc"), availability_mode_desc = S(rdr, "availability_mode_desc"),
                        Server_Name = S(rdr, "Server_Name"), PulldateTime = S(rdr, "PulldateTime")
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching Always On dashboard."); }
            return rows;
        }

        /// <summary>
        /// Drills into one replica: the job id, replica server name and role text take the same
        /// kinds of values as the JobID, Availability_Replica_Server_Name and role_desc columns of
        /// the dashboard rows.
        /// </summary>
        public async Task<List<AlwaysOnDbRow>> GetAlwaysOnDbDetailAsync(string jobId, string replicaServerName, string roleDesc)
        {
            var rows = new List<AlwaysOnDbRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // Arguments are passed positionally in this order, so the parameter order must
                // match the procedure's signature.
                await using var cmd = new SqlCommand("EXEC usp_get_always_on_db_lvl_rpt @JobID, @replica_server_name, @role_desc", cn);
                cmd.Parameters.AddWithValue("@JobID", jobId);
                cmd.Parameters.AddWithValue("@replica_server_name", replicaServerName);
                cmd.Parameters.AddWithValue("@role_desc", roleDesc);
                // Every column, including the lag in seconds and the suspended flag, is kept as
                // text for display.
                cmd.CommandTimeout = 120;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    rows.Add(new AlwaysOnDbRow
                    {
                        PullDateTime = S(rdr, "PullDateTime"), replica_server_name = S(rdr, "replica_server_name"),
                        Availability_DBName = S(rdr, "Availability_DBName"), database_synchronization_health_desc = S(rdr, "database_synchronization_health_desc"),
                        database_synchronization_state_desc = S(rdr, "database_synchronization_state_desc"), FailoverReady = S(rdr, "FailoverReady"),
                        is_suspended = S(rdr, "is_suspended"), suspend_reason_desc = S(rdr, "suspend_reason_desc"),
                        secondary_lag_seconds = S(rdr, "secondary_lag_seconds"), Remedy = S(rdr, "Remedy")
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching Always On DB detail."); }
            return rows;
        }

        // ---------------- Alert Notifications ----------------

        public async Task<List<ServerDropdownItem>> GetAlertServerListAsync(string userId, string? siteId = null)
        {
            // Collected raw and deduplicated only at the end, so the SQL itself may return the
            // same server more than once.
            var items = new List<ServerDropdownItem>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // WHERE 1=1 lets the optional site filter be appended with a plain AND; access is
                // limited to the job ids that the user-access function returns for @UserID.
                var sql = @"SELECT A.[JobID], [ServerAddress]
                           FROM [vw_get_server_address] A WITH(NOLOCK)
                           INNER JOIN [JobMaster] J WITH(NOLOCK) ON A.JobID = J.JobID
                           WHERE 1=1 AND A.JobID IN (SELECT jobid FROM udf_get_users_access_to_server(@UserID)) ";
                // A site id of five characters or fewer is treated as absent, so no site filter is
                // applied and servers from every site the user can reach are listed.
                if (!string.IsNullOrWhiteSpace(siteId) && siteId.Length > 5)
                    sql += " AND J.[Cust_ID] = @SiteID ";
                sql += " ORDER BY [ServerAddress]";
                await using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@UserID", userId);
                // This repeats the exact condition used when building the SQL, so @SiteID is added
                // exactly when the query text references it; changing one check without the other
                // would break the query.
                if (!string.IsNullOrWhiteSpace(siteId) && siteId.Length > 5)
                    cmd.Parameters.AddWithValue("@SiteID", siteId);
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    items.Add(new ServerDropdownItem { JobID = S(rdr, "JobID"), ServerAddress = S(rdr, "ServerAddress") });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching alert server list."); }
            // Deduplication preserves the ORDER BY sequence, since only later duplicates are
            // dropped.
            return DistinctServers(items);
        }

        /// <summary>
        /// Reads alert notification details for one job, or for all jobs when jobId is blank, over
        /// a date window. A non-blank jobId that is not a valid Guid makes Guid.Parse throw, which
        /// is caught and logged, and an empty list is returned.
        /// </summary>
        public async Task<List<AlertNotificationRow>> GetAlertNotificationsAsync(string? jobId, int days, string userId, string? startDate = null, string? endDate = null)
        {
            var rows = new List<AlertNotificationRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                await using var cmd = new SqlCommand("[usp_analyseAlert_Notifications_details]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                // @JobID is sent as a typed UNIQUEIDENTIFIER, NULL when no job is selected.
                if (string.IsNullOrWhiteSpace(jobId))
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = DBNull.Value });
                else
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });

                // Use explicit date range when parsable, otherwise fall back to Days relative to today.
                DateTime fromDt, toDt;
                // Both dates must be present and parse with the current culture; if either one
                // fails, both values come from the days fallback. The start date is used exactly
                // as parsed, with no adjustment to its time.
                if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate) &&
                    DateTime.TryParse(startDate, out fromDt) &&
                    DateTime.TryParse(endDate, out toDt))
                {
                    // If end is date-only at midnight, push to end of day so the whole day is included.
                    if (toDt.TimeOfDay == TimeSpan.Zero) toDt = toDt.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                }
                else
                {
                    // With days = 7 the window runs from midnight seven days before today through
                    // 23:59:59 today, so it covers eight calendar days including today.
                    fromDt = DateTime.Today.AddDays(-days);
                    toDt = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);
                }
                // Both dates go in as DateTime values in local server-process time, with no time
                // zone conversion.
                cmd.Parameters.AddWithValue("@FromDate", fromDt);
                cmd.Parameters.AddWithValue("@ToDate", toDt);
                // The report type is fixed, so this method only ever asks the procedure for this
                // one kind of result.
                cmd.Parameters.AddWithValue("@RptType", "TOTAL_ALERT_COUNT");
                // @UserID is uniqueidentifier; a user id that doesn't parse as a Guid falls back
                // to the all-zeros Guid so the query still completes.
                if (Guid.TryParse(userId, out var parsedUserGuid))
                    cmd.Parameters.Add(new SqlParameter("@UserID", SqlDbType.UniqueIdentifier) { Value = parsedUserGuid });
                else
                    cmd.Parameters.Add(new SqlParameter("@UserID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse("00000000-0000-0000-0000-000000000000") });
                // Only four columns are read from the result; any further columns the procedure
                // returns are ignored.
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Each row keeps the category, comment, remedy and root cause as text, with
                    // NULLs shown as empty strings.
                    rows.Add(new AlertNotificationRow
                    {
                        ThresholdCategoryName = S(rdr, "ThresholdCategoryName"),
                        comment = S(rdr, "comment"),
                        Remedy = S(rdr, "Remedy"),
                        Root_Cause = S(rdr, "Root_Cause")
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching alert notifications."); }
            // Empty or partial on failure, as with the other readers.
            return rows;
        }

        /// <summary>
        /// Dedupes a server list: key = JobID (or "addr:"+address), drops blanks and
        /// "All Servers"/"All Instances" pseudo-rows so dropdowns never carry duplicate entries.
        /// </summary>
        private static List<ServerDropdownItem> DistinctServers(IEnumerable<ServerDropdownItem> items)
        {
            // Keys are compared ignoring case, so job ids that differ only in letter case count as
            // one entry.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<ServerDropdownItem>();
            foreach (var it in items)
            {
                var addr = (it.ServerAddress ?? "").Trim();
                // Blank addresses and pseudo-rows are skipped. The pattern tolerates punctuation
                // around the words and a singular or plural ending, so "All", "All Servers", "all
                // instance" and "-- All Instances --" all match, while "AllServer01" does not
                // because letters follow directly after "all".
                if (addr.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(addr, @"^\W*all(\s+(servers?|instances?))?\W*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    continue;
                // A row with a job id is keyed by that trimmed id, so one job listed under two
                // addresses appears once; a row without a job id falls back to its trimmed
                // address. The "job:" and "addr:" prefixes keep an id and an address with the same
                // text from colliding.
                var key = string.IsNullOrWhiteSpace(it.JobID) ? "addr:" + addr : "job:" + it.JobID.Trim();
                // HashSet.Add returns false for a key already seen, so the first row for each key
                // is kept and later ones are dropped.
                if (seen.Add(key)) list.Add(it);
            }
            return list;
        }
    }
}
