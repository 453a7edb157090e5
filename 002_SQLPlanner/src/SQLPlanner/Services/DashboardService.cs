/*
 * Builds the data for the monitoring dashboard panels and their drill-down modals. It reads from
 * one repository database whose connection string is fixed at construction. Each public method
 * opens its own short-lived SqlConnection, runs a query or stored procedure, and maps each row
 * into model objects through the private GetString, GetDouble, GetBool and date helpers, which
 * turn DBNull into empty text, zero or false. Most methods catch any exception, log a warning and
 * return whatever was built so far; GetLongQueryDetailsAsync and GetLongQueryPlanXmlAsync let
 * exceptions reach the caller. Rows from GetLongQueryDetailsAsync carry the plan handle and three
 * flags that GetLongQueryPlanXmlAsync takes back as its lookup key.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Reads dashboard panels straight from the monitoring repository:
///   total servers  -> SELECT COUNT(*) FROM JobMaster
///   cpu chart      -> EXEC [usp_get_top_servers_Overall_dashboard] 'CPU', @UserID, 1
///   alerts         -> EXEC [usp_analyseAlert_Notifications_details] (TOTAL_ALERT_COUNT)
///   deadlock/block -> EXEC [usp_get_top_servers_Overall_dashboard] 'DEADLOCK_BLOCKED_CNT_GRIDVIEW', @UserID, 1
/// </summary>
public class DashboardService : IDashboardService
{
    /// <summary>
    /// Repository connection string, read once in the constructor and used for every connection
    /// this service opens.
    /// </summary>
    private readonly string _repositoryCs;
    private readonly ILogger<DashboardService> _logger;

    // Colour palette cycled across server series.
    private static readonly string[] SeriesPalette =
    {
        "#337ab7", "#5cb85c", "#f0ad4e", "#d9534f", "#5bc0de",
        "#8e79c9", "#e67e22", "#16a085", "#2c3e50", "#c0392b"
    };

    // Categories flagged as critical on the dashboard.
    private static readonly string[] CriticalAlertKeywords =
    {
        "OFFLINE_DB", "SERVER FOUND OFFLINE", "EMERGENCY_DB", "SUSPECT_DB", "RECOVERING_DB",
        "RECOVERY_PENDING_DB", "CORRUPTION ERROR", "MEMORY PRESSURE", "SEVERE ERROR",
        "OPERATING SYSTEM ERROR", "HIGH DTU USAGE", "FATAL ERROR", "AGENT JOB FAILED",
        "DEADLOCK", "FULL BACKUP MISSING", "INVALID_LOGIN"
    };

    public DashboardService(IConfiguration configuration, ILogger<DashboardService> logger)
    {
        // A missing connection string stops construction with an exception, so an instance never
        // exists without one.
        _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException(
                "Connection string 'SQLPlanner_Compact_DB' is not configured. Please set it in appsettings.json.");
        _logger = logger;
    }

    /// <summary>
    /// A DBNull becomes an empty string and any other value is rendered with the invariant culture.
    /// For example, a decimal 12.5 becomes "12.5" whatever the server's locale is.
    /// </summary>
    private static string GetString(SqlDataReader rdr, string column)
        => rdr[column] == DBNull.Value ? "" : Convert.ToString(rdr[column], CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Formats a date/datetime column as a chart label, truncating
    /// seconds/milliseconds by default (e.g. MM/dd HH:mm).
    /// </summary>
    private static string GetDateTimeLabel(SqlDataReader rdr, string column, string format = "MM/dd HH:mm")
    {
        // A DateTime or DateTimeOffset is formatted with the given pattern; the default "MM/dd
        // HH:mm" drops seconds, so nearby events can share one chart label. Any other type, such
        // as a string column, is passed through as text without formatting.
        var value = rdr[column];
        if (value is DBNull) return "";
        if (value is DateTime dt) return dt.ToString(format, CultureInfo.InvariantCulture);
        if (value is DateTimeOffset dto) return dto.ToString(format, CultureInfo.InvariantCulture);
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>Reads a numeric column whose wire type varies (tinyint, int, bigint, float, ...).</summary>
    private static double GetDouble(SqlDataReader rdr, string column)
    {
        // Common numeric CLR types are converted directly. Anything else is converted to invariant
        // text, a trailing '%' is removed, and the rest is parsed: a tinyint 42 arrives as a byte
        // and becomes "42" and then 42.0, and "85%" becomes 85.0.
        var value = rdr[column];
        if (value is DBNull) return 0;
        if (value is double d) return d;
        if (value is float f) return f;
        if (value is decimal m) return (double)m;
        if (value is int i) return i;
        if (value is long l) return l;
        if (value is short s) return s;
        var raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0";
        // The TryParse result is ignored on purpose. Text that cannot be parsed leaves parsed at
        // 0, so bad data yields 0 and does not throw.
        double.TryParse(raw.TrimEnd('%'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed);
        return parsed;
    }

    /// <summary>
    /// Counts every row of JobMaster and uses that count as the dashboard's total-servers figure.
    /// </summary>
    public async Task<int> GetTotalJobCountAsync()
    {
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            // NOLOCK reads without taking shared locks, so the count is not blocked by writers but
            // may include uncommitted rows.
            await using var cmd = new SqlCommand("SELECT COUNT(*) FROM JobMaster WITH (NOLOCK);", cn);
            await cn.OpenAsync();
            var result = await cmd.ExecuteScalarAsync();
            // A null or DBNull scalar gives 0; a failure is logged and also gives 0, so the caller
            // cannot tell an empty table from an error.
            return result is null or DBNull ? 0 : Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read job count; defaulting to 0.");
            return 0;
        }
    }

    /// <summary>
    /// CPU usage chart: one line series per server over shared time buckets.
    /// </summary>
    public async Task<CpuChartPayload> GetCpuUsageChartAsync(string userId)
    {
        // The payload is created before the try block, so a failure still returns an object rather
        // than null.
        var payload = new CpuChartPayload();
        try
        {
            // 1) Read the repository CPU rows: (ServerAddress, EventDateTime label, Total_CPU).
            var rows = new List<(string Server, string Label, double Cpu)>();
            // The connection and reader are disposed at the end of this block, before the
            // in-memory shaping starts, so the database is released as early as possible.
            await using (var cn = new SqlConnection(_repositoryCs))
            await using (var cmd = new SqlCommand("EXEC [usp_get_top_servers_Overall_dashboard] 'CPU', @UserID, 1;", cn))
            {
                // The trailing literal 1 is passed to the procedure as its third argument, and the
                // user id decides which servers the procedure reports.
                cmd.Parameters.AddWithValue("@UserID", userId);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var server = GetString(rdr, "ServerAddress");
                    var label = GetDateTimeLabel(rdr, "EventDateTime");
                    var cpu = GetDouble(rdr, "Total_CPU");
                    rows.Add((server, label, cpu));
                }
            }

            // 2) Distinct time buckets (first-seen order) become the chart labels.
            var labels = rows.Select(r => r.Label).Distinct().ToList();
            // Maps each label to its column position. Distinct keeps first-seen order, so for
            // labels L1, L2, L1, L3 the map is L1→0, L2→1, L3→2.
            var labelIndex = labels.Select((l, i) => (l, i)).ToDictionary(x => x.l, x => x.i);

            // 3) One series per server; points align to the shared label buckets.
            var byServer = new Dictionary<string, double?[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // Worked example: rows (A,L1,30), (B,L1,40), (A,L2,35) give A=[30,35] and
                // B=[40,null]. A null leaves a gap where that server has no reading. If a server
                // repeats a label, the later row overwrites the earlier value.
                if (!byServer.TryGetValue(row.Server, out var points))
                {
                    points = new double?[labels.Count];
                    byServer[row.Server] = points;
                }
                points[labelIndex[row.Label]] = row.Cpu;
            }

            // 4) Emit Chart.js datasets — colour cycles across servers (i % palette.Length).
            int colorIndex = 0;
            // Series are sorted by server name so colours are assigned in a stable order. With ten
            // palette entries, the eleventh server gets the first colour again (10 % 10 = 0).
            foreach (var kvp in byServer.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                payload.Datasets.Add(new CpuChartDataset
                {
                    Label = kvp.Key,
                    Data = kvp.Value.ToList(),
                    BorderColor = SeriesPalette[colorIndex % SeriesPalette.Length],
                });
                colorIndex++;
            }
            // Labels are assigned only after every dataset is built. If an earlier step throws,
            // the payload keeps whatever defaults it was constructed with.
            payload.Labels = labels;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load CPU usage chart data.");
        }
        return payload;
    }

    /// <summary>Alert Notifications: TOTAL_ALERT_COUNT for yesterday→today.</summary>
    public async Task<List<AlertRow>> GetAlertsAsync(string userId)
    {
        // The list is created outside the try block, so on failure the caller gets the rows read
        // before the exception, or an empty list.
        var rows = new List<AlertRow>();
        try
        {
            // The window runs from yesterday 00:00:00 to today 23:59:59 local time;
            // AddDays(1).AddSeconds(-1) lands one second before tomorrow's midnight.
            var start = DateTime.Today.AddDays(-1);
            var end = DateTime.Today.AddDays(1).AddSeconds(-1);
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "EXEC [usp_analyseAlert_Notifications_details] @FromDate=@FromDate, @ToDate=@ToDate, @RptType='TOTAL_ALERT_COUNT', @UserID=@UserID;", cn);
            cmd.Parameters.AddWithValue("@FromDate", start);
            cmd.Parameters.AddWithValue("@ToDate", end);
            cmd.Parameters.AddWithValue("@UserID", userId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var category = GetString(rdr, "ThresholdCategoryName");
                var comment = GetString(rdr, "comment");
                // A row is critical when any keyword occurs anywhere in its category or its
                // comment, ignoring case. For example, a category "Agent Job Failed - nightly"
                // matches "AGENT JOB FAILED" even though it contains more text.
                var critical = CriticalAlertKeywords.Any(k =>
                    category.Contains(k, StringComparison.OrdinalIgnoreCase)
                    || comment.Contains(k, StringComparison.OrdinalIgnoreCase));
                rows.Add(new AlertRow
                {
                    Category = category,
                    Comment = comment,
                    Remedy = GetString(rdr, "Remedy"),
                    RootCause = GetString(rdr, "Root_Cause"),
                    IsCritical = critical
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load alerts.");
        }
        return rows;
    }

    /// <summary>Deadlock / Blocking counts: DEADLOCK_BLOCKED_CNT_GRIDVIEW.</summary>
    public async Task<List<DeadlockBlockingRow>> GetDeadlockBlockingAsync(string userId)
    {
        // Like the other panel readers, this returns an empty or partial list after a logged
        // failure, never null.
        var rows = new List<DeadlockBlockingRow>();
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "EXEC [usp_get_top_servers_Overall_dashboard] 'DEADLOCK_BLOCKED_CNT_GRIDVIEW', @UserID, 1;", cn);
            cmd.Parameters.AddWithValue("@UserID", userId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // Counts are read through GetDouble so tinyint, int, bigint or numeric text all
                // work. The cast to long then drops any fraction, so 3.9 becomes 3.
                rows.Add(new DeadlockBlockingRow
                {
                    JobId = GetString(rdr, "Jobid"),
                    ServerName = GetString(rdr, "ServerName"),
                    DeadlockCount = (long)GetDouble(rdr, "deadlock_count"),
                    BlockedCount = (long)GetDouble(rdr, "Blocked_count"),
                    Comment = GetString(rdr, "Comment")
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load deadlock/blocking counts.");
        }
        return rows;
    }

    /// <summary>
    /// Drive Free Space History backing table + header KPIs: matches the drive at the
    /// SERVER level so all its instances show on one chart, keeps Alert_ServerDiskSpace
    /// rows within the last @Days, applies the user's server access
    /// (udf_get_users_access_to_server), and builds the points with
    /// <see cref="DriveTrendMath.MakePoint"/> so the chart and the KPI header agree.
    /// </summary>
    public async Task<DriveTrendResponse> GetDriveTrendAsync(string userId, string? serverAddress, Guid? jobId,
        string driveName, int days, long? liveServerId = null)
    {
        // The response starts with the requested server, drive and day count, so an early return
        // or a failure still echoes what was asked.
        var resp = new DriveTrendResponse { Server = serverAddress ?? "", Drive = driveName, Days = days };
        try
        {
            // One connection serves both the host lookup and the history query, so it is closed
            // between the two; OpenAsync on a connection that is already open throws.
            await using var cn = new SqlConnection(_repositoryCs);

            // Live-server path: resolve the selected server to its HostName and match
            // vw_get_server_address's suffixed label by hostname prefix, so every
            // instance sharing the disk is merged.
            if (liveServerId.HasValue && !jobId.HasValue)
            {
                // This path is used only when no job id is given. The monitored-server id is
                // replaced by its HostName, which then acts as the @Server prefix below.
                await using var hostCmd = new SqlCommand(
                    "SELECT HostName FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id;", cn);
                hostCmd.Parameters.AddWithValue("@id", liveServerId.Value);
                await cn.OpenAsync();
                // The 'as string' cast yields null for no row or a DBNull value. In that case the
                // method returns the response with no points and no KPIs.
                serverAddress = await hostCmd.ExecuteScalarAsync() as string;
                await cn.CloseAsync();
                if (string.IsNullOrWhiteSpace(serverAddress)) return resp;
            }
            // driveBare and @DriveSlash cover both stored spellings. "C:\" gives "C:" and "C:\",
            // and "C:" gives the same pair, so the IN list matches either form as well as the
            // exact input.
            var driveBare = driveName.TrimEnd('\\');
            // A given job id takes precedence and the server match is skipped. Otherwise a row
            // matches when the address equals @Server exactly or starts with @Server followed by "
            // | ". For example, "HOST1" matches "HOST1" and "HOST1 | INST2" but not "HOST10". When
            // both are null, no row can match. The udf_get_users_access_to_server subquery limits
            // results to the user's jobs, and ORDER BY returns the points oldest first.
            await using var cmd = new SqlCommand(@"
                SELECT d.CreateDateTime, d.Drive_Size_GB, d.Free_Space_GB, v.ServerAddress
                FROM   Alert_ServerDiskSpace d WITH (NOLOCK)
                JOIN   vw_get_server_address v WITH (NOLOCK) ON v.JobID = d.JobID
                WHERE  d.Drive_Name IN (@Drive, @DriveBare, @DriveSlash)
                  AND  d.CreateDateTime >= DATEADD(DAY, -@Days, GETDATE())
                  AND  d.JobID IN (SELECT jobid FROM udf_get_users_access_to_server(@UserID))
                  AND  ( (@JobId IS NOT NULL AND d.JobID = @JobId)
                      OR (@JobId IS NULL     AND (v.ServerAddress = @Server
                                                  OR LEFT(v.ServerAddress, LEN(@Server) + 3) = @Server + N' | ')) )
                ORDER BY d.CreateDateTime;", cn);
            cmd.Parameters.AddWithValue("@Drive", driveName);
            cmd.Parameters.AddWithValue("@DriveBare", driveBare);
            cmd.Parameters.AddWithValue("@DriveSlash", driveBare + "\\");
            cmd.Parameters.AddWithValue("@Days", days);
            cmd.Parameters.AddWithValue("@UserID", userId);
            // Nullable values are sent as DBNull with explicit types, so the "IS NULL" branches in
            // the SQL see a real NULL.
            cmd.Parameters.Add(new SqlParameter("@JobId", SqlDbType.UniqueIdentifier) { Value = (object?)jobId ?? DBNull.Value });
            // The NVarChar length of 300 is the declared size of @Server; the prefix comparison in
            // the SQL uses this value.
            cmd.Parameters.Add(new SqlParameter("@Server", SqlDbType.NVarChar, 300) { Value = (object?)serverAddress ?? DBNull.Value });

            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // If the caller passed no server name, the label of the first row with a non-null
                // address fills it in; later rows do not change it.
                if (string.IsNullOrEmpty(resp.Server) && !rdr.IsDBNull(3)) resp.Server = rdr.GetString(3);
                // A NULL size or free-space value is passed as 0 instead of skipping the row, so
                // every reading time still produces a point.
                resp.Points.Add(DriveTrendMath.MakePoint(
                    rdr.GetDateTime(0),
                    rdr.IsDBNull(1) ? 0 : Convert.ToDouble(rdr.GetValue(1)),
                    rdr.IsDBNull(2) ? 0 : Convert.ToDouble(rdr.GetValue(2))));
            }
            // KPIs are computed only after all points are read, from the same point list the chart
            // uses. On an exception partway through, points may be partial and Kpis keeps its
            // initial value.
            resp.Kpis = DriveTrendMath.Compute(resp.Points);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load drive history for {Server}/{JobId} {Drive}.",
                serverAddress, jobId, driveName);
        }
        return resp;
    }

    /// <summary>
    /// Storage panel backing table: per-drive disk space report (usp_all_srvr_disk_space_rpt)
    /// for the servers the user can access.
    /// </summary>
    public async Task<List<DiskSpaceRow>> GetDiskSpaceAsync(string userId)
    {
        var rows = new List<DiskSpaceRow>();
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            // The procedure receives the user id as its only argument, so the report lists only
            // that user's servers.
            await using var cmd = new SqlCommand("EXEC usp_all_srvr_disk_space_rpt @UserID;", cn);
            cmd.Parameters.AddWithValue("@UserID", userId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // Size and free-space columns are kept as the text the procedure returns. Only the
                // percentage is made numeric: "87.6%" or 87.6 both become 87 after GetDouble and
                // the int cast.
                rows.Add(new DiskSpaceRow
                {
                    ServerAddress = GetString(rdr, "ServerAddress"),
                    DriveName = GetString(rdr, "Drive_Name"),
                    DriveSizeGB = GetString(rdr, "Drive_Size_GB"),
                    UsedSpace = GetString(rdr, "UsedSpace"),
                    FreeSpaceGB = GetString(rdr, "Free_Space_GB"),
                    SpaceUsedPercent = (int)GetDouble(rdr, "Space_Used_Percent"),
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load disk space report.");
        }
        return rows;
    }

    /// <summary>Agent Job Status Overview: FAILED_AGENT_JOB_SUMMARY.</summary>
    public async Task<List<AgentJobRow>> GetAgentJobsAsync(string userId)
    {
        var rows = new List<AgentJobRow>();
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "EXEC [usp_get_top_servers_Overall_dashboard] 'FAILED_AGENT_JOB_SUMMARY', @UserID, 1;", cn);
            cmd.Parameters.AddWithValue("@UserID", userId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // The outcome is read once and reused for both the display text and the failure
                // flag.
                var outcome = GetString(rdr, "LastRunOutcome");
                // IsFailed is true only when the outcome is exactly "Fail", ignoring case; any
                // other value, including an empty one, counts as not failed. run_date is shown as
                // yyyy-MM-dd when it is a date type, and as its raw text otherwise.
                rows.Add(new AgentJobRow
                {
                    RunDate = GetDateTimeLabel(rdr, "run_date", "yyyy-MM-dd"),
                    ServerAddress = GetString(rdr, "ServerAddress"),
                    AgentJobName = GetString(rdr, "AgentJobName"),
                    LastRunOutcome = outcome,
                    TotalCount = GetString(rdr, "TotalCount"),
                    TotalDuration = GetString(rdr, "TotalDuration"),
                    IsFailed = outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase),
                    JobId = GetString(rdr, "JobID"),
                    AgentJobId = GetString(rdr, "Agent_job_id"),
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load agent job status.");
        }
        return rows;
    }

    /// <summary>
    /// Failed Agent Job details modal: repository SP [usp_analyze_Agent_job] with
    /// @RptType='SPECIFIC_AGENT_JOB_DETAILS_DASHBORAD_POPUP'.
    /// </summary>
    public async Task<List<AgentJobDetailRow>> GetAgentJobDetailsAsync(string jobId, string agentJobId, string startDateTime)
    {
        var rows = new List<AgentJobDetailRow>();
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            // Called as a stored procedure with named parameters, so the order of the Add calls
            // does not matter. The 120-second timeout replaces the SqlCommand default of 30
            // seconds.
            await using var cmd = new SqlCommand("[usp_analyze_Agent_job]", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 120,
            };
            // The report-type literal, with its spelling, is the value sent to the procedure.
            cmd.Parameters.AddWithValue("@RptType", "SPECIFIC_AGENT_JOB_DETAILS_DASHBORAD_POPUP");
            // The start time is passed as the caller's string without parsing, so the procedure
            // decides how to read it.
            cmd.Parameters.AddWithValue("@StartDateTime", startDateTime);
            cmd.Parameters.AddWithValue("@Agent_job_ID", agentJobId);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                rows.Add(new AgentJobDetailRow
                {
                    JobCompletedDateTime = GetDateTimeLabel(rdr, "JobCompleted_DateTime", "yyyy-MM-dd HH:mm:ss"),
                    AgentJobName = GetString(rdr, "AgentJobName"),
                    StepName = GetString(rdr, "step_name"),
                    LastRunOutcome = GetString(rdr, "LastRunOutcome"),
                    JobExecResultMessage = GetString(rdr, "job_exec_result_message"),
                    RetriesAttempt = GetString(rdr, "retries_attempt"),
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load agent job details for JobID={JobId}, Agent_job_ID={AgentJobId}.",
                jobId, agentJobId);
        }
        return rows;
    }

    /// <summary>
    /// Long running query breakdown tables: EXEC
    /// [usp_get_top_servers_Overall_dashboard] 'OVERALL_QRY_CPU_TIME_RANGE' per
    /// user, then for each CPU range 'QRY_CPU_TIME_RANGE_BY_SRVR_DB' by QryId.
    /// </summary>
    public async Task<List<QueryCpuRangeRow>> GetQueryCpuRangesAsync(string userId)
    {
        // The parent rows are filled first. Each one then gets its own child query, so a list of N
        // ranges costs N+1 procedure calls.
        var rows = new List<QueryCpuRangeRow>();
        try
        {
            // This connection and reader are disposed before the child loop begins, so the outer
            // result set is fully read and closed first.
            await using (var cn = new SqlConnection(_repositoryCs))
            await using (var cmd = new SqlCommand(
                "EXEC [usp_get_top_servers_Overall_dashboard] 'OVERALL_QRY_CPU_TIME_RANGE', @UserID, 1;", cn))
            {
                cmd.Parameters.AddWithValue("@UserID", userId);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    rows.Add(new QueryCpuRangeRow
                    {
                        Id = GetString(rdr, "Id"),
                        Range = GetString(rdr, "_Range"),
                        SessionCount = GetString(rdr, "No_Of_QrySession"),
                        TotalCpuTimeSec = GetString(rdr, "Total_CPU_Time_Sec"),
                    });
                }
            }

            // Each range opens a fresh connection, passing the range's Id text as @QryId. If one
            // child call throws, the catch returns all ranges, with children filled only for the
            // ranges that finished.
            foreach (var row in rows)
            {
                await using var cn = new SqlConnection(_repositoryCs);
                await using var cmd = new SqlCommand(
                    "EXEC [usp_get_top_servers_Overall_dashboard] 'QRY_CPU_TIME_RANGE_BY_SRVR_DB', @UserID, @QryId;", cn);
                cmd.Parameters.AddWithValue("@UserID", userId);
                cmd.Parameters.AddWithValue("@QryId", row.Id);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    row.Children.Add(new QueryCpuRangeDetailRow
                    {
                        JobId = GetString(rdr, "JobID"),
                        ServerAddress = GetString(rdr, "ServerAddress"),
                        DatabaseName = GetString(rdr, "_database_name"),
                        SessionCount = GetString(rdr, "No_Of_QrySession"),
                        TotalCpuTimeSec = GetString(rdr, "Total_CPU_Time_Sec"),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load query CPU range breakdown.");
        }
        return rows;
    }

    /// <summary>
    /// Long running query detail modal: repository SP
    /// [usp_get_long_running_qry_exEv] with yesterday 00:00:00 → today 23:59:59
    /// window strings.
    /// </summary>
    public async Task<List<LongQueryDetailRow>> GetLongQueryDetailsAsync(Guid jobId, string database, int rangeId)
    {
        // The window is yesterday 00:00:00 through today 23:59:59. It is sent as text to the
        // procedure and as DateTime values to the plan query below, so both cover the same span.
        var from = DateTime.Today.AddDays(-1);                       // yesterday 00:00:00
        var to = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59); // today 23:59:59
        var rows = new List<LongQueryDetailRow>();
        // This method has no try/catch, so connection, timeout or SQL errors reach the caller
        // instead of producing an empty list.
        await using var cn = new SqlConnection(_repositoryCs);
        await using var cmd = new SqlCommand("[usp_get_long_running_qry_exEv]", cn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 120,
        };
        cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = jobId;
        // Times are formatted with the invariant culture as "yyyy-MM-dd HH:mm:ss.fff". This gives
        // the procedure the same text whatever the machine locale is.
        cmd.Parameters.Add("@FromDatetime", SqlDbType.NVarChar, 100).Value = from.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        cmd.Parameters.Add("@EndDatetime", SqlDbType.NVarChar, 100).Value = to.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        cmd.Parameters.Add("@database", SqlDbType.NVarChar, 8000).Value = database;
        // The numeric range id is sent as invariant text because the parameter is declared as
        // NVarChar.
        cmd.Parameters.Add("@QRY_RANGE_ID", SqlDbType.NVarChar, 100).Value = rangeId.ToString(CultureInfo.InvariantCulture);
        await cn.OpenAsync();
        // The explicit using block disposes the reader before planCmd runs on the same connection.
        // Without multiple active result sets, a second command cannot execute while a reader is
        // still open.
        await using (var rdr = await cmd.ExecuteReaderAsync())
        {
            while (await rdr.ReadAsync())
            {
                rows.Add(new LongQueryDetailRow
                {
                    DatabaseName = GetString(rdr, "_database_name"),
                    EventName = GetString(rdr, "Qry_event_name"),
                    StartTime = GetDateTimeText(rdr, "QueryCompletedStartDatetime"),
                    EndTime = GetDateTimeText(rdr, "QueryCompletedEndDatetime"),
                    CpuTimeSec = GetString(rdr, "CPU_Time_Sec"),
                    DurationSec = GetString(rdr, "duration"),
                    PhysicalReadsMb = GetString(rdr, "physical_reads_MB"),
                    LogicalReadsMb = GetString(rdr, "logical_reads_MB"),
                    WritesMb = GetString(rdr, "writes_MB"),
                    RowCount = GetString(rdr, "row_count"),
                    ExecutedCount = GetString(rdr, "Executed_Count"),
                    ClientAppName = GetString(rdr, "client_app_name"),
                    ClientHostName = GetString(rdr, "client_hostname"),
                    NtUserName = GetString(rdr, "session_nt_username"),
                    UserName = GetString(rdr, "username"),
                    SqlText = GetString(rdr, "sql_text"),
                    Statement = GetString(rdr, "_statement"),
                    ImplicitConversionFound = GetBool(rdr, "IMPLICIT_CONVERSIONS_Found"),
                    IndexScanFound = GetBool(rdr, "INDEX_SCAN_Found"),
                    MissingIndexFound = GetBool(rdr, "Missing_INDEX_Found"),
                    PlanHandle = GetString(rdr, "plan_handle"),
                });
            }
        }

        // Plan availability flags are keyed on (plan_handle, conversions, scan, missing)
        // within JobID+database+window.
        if (rows.Count > 0)
        {
            // Only rows whose Query_plan is present and is neither 'NA' nor 'DISABLED' count as
            // having a plan. The event may have started or ended inside the window.
            await using var planCmd = new SqlCommand(
                "SELECT plan_handle, IMPLICIT_CONVERSIONS_Found, INDEX_SCAN_Found, Missing_INDEX_Found " +
                "FROM Alert_LongRunningQuery_Monitoring_ExEv WITH (NOLOCK) " +
                "WHERE JobID = @JobID AND _database_name = @Database " +
                "AND (QueryCompletedEndDatetime BETWEEN @From AND @To " +
                "OR QueryCompletedStartDatetime BETWEEN @From AND @To) " +
                "AND Query_plan IS NOT NULL AND Query_plan NOT IN (N'NA', N'DISABLED')", cn)
            { CommandTimeout = 120 };
            planCmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = jobId;
            planCmd.Parameters.Add("@Database", SqlDbType.NVarChar, 256).Value = database;
            planCmd.Parameters.Add("@From", SqlDbType.DateTime).Value = from;
            planCmd.Parameters.Add("@To", SqlDbType.DateTime).Value = to;
            // The set holds one composite key per row that has a plan; case-insensitive comparison
            // lets handles match regardless of letter case.
            var withPlan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var planRdr = await planCmd.ExecuteReaderAsync();
            while (await planRdr.ReadAsync())
            {
                withPlan.Add(PlanKey(
                    GetString(planRdr, "plan_handle"),
                    GetBool(planRdr, "IMPLICIT_CONVERSIONS_Found"),
                    GetBool(planRdr, "INDEX_SCAN_Found"),
                    GetBool(planRdr, "Missing_INDEX_Found")));
            }
            // A row is marked as having a plan only when its plan handle is non-empty and its
            // handle and three flags together match a stored row. The same handle with a different
            // flag combination is treated as a separate plan.
            foreach (var r in rows)
                r.HasPlan = !string.IsNullOrEmpty(r.PlanHandle)
                            && withPlan.Contains(PlanKey(r.PlanHandle, r.ImplicitConversionFound,
                                                         r.IndexScanFound, r.MissingIndexFound));
        }
        return rows;
    }

    /// <summary>Composite lookup key: plan handle + 3 flags.</summary>
    private static string PlanKey(string planHandle, bool implicitConversion, bool indexScan, bool missingIndex)
        => planHandle + "|" + implicitConversion + "|" + indexScan + "|" + missingIndex;

    /// <summary>
    /// Query plan fetch: the Query_plan XML for the matching event row
    /// (same JobID + database + plan handle + the 3 flags).
    /// </summary>
    public async Task<string?> GetLongQueryPlanXmlAsync(Guid jobId, string database, string planHandle,
        bool implicitConversion, bool indexScan, bool missingIndex)
    {
        // Finds the stored plan using the same key HasPlan was derived from, plus job and
        // database. There is no try/catch, so errors reach the caller.
        await using var cn = new SqlConnection(_repositoryCs);
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 Query_plan FROM Alert_LongRunningQuery_Monitoring_ExEv WITH (NOLOCK) " +
            "WHERE plan_handle = @PlanHandle AND _database_name = @Database AND JobID = @JobID " +
            "AND IMPLICIT_CONVERSIONS_Found = @ImplicitConversion AND INDEX_SCAN_Found = @IndexScan " +
            "AND Missing_INDEX_Found = @MissingIndex", cn)
        { CommandTimeout = 120 };
        cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = jobId;
        cmd.Parameters.Add("@PlanHandle", SqlDbType.NVarChar, 4000).Value = planHandle;
        cmd.Parameters.Add("@Database", SqlDbType.NVarChar, 256).Value = database;
        // The flags are sent as typed Bit parameters so they compare directly with the bit
        // columns.
        cmd.Parameters.Add("@ImplicitConversion", SqlDbType.Bit).Value = implicitConversion;
        cmd.Parameters.Add("@IndexScan", SqlDbType.Bit).Value = indexScan;
        cmd.Parameters.Add("@MissingIndex", SqlDbType.Bit).Value = missingIndex;
        await cn.OpenAsync();
        var val = await cmd.ExecuteScalarAsync();
        // Returns null when no row matches or the stored plan is NULL; otherwise the value is
        // returned as text.
        return val is null or DBNull ? null : Convert.ToString(val, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// DBNull gives an empty string. Any other value is converted to DateTime and shown day-first
    /// (dd-MM-yyyy HH:mm:ss), which is a different order from the other date helpers.
    /// </summary>
    private static string GetDateTimeText(SqlDataReader rdr, string column)
    {
        var value = rdr[column];
        return value is DBNull
            ? ""
            : Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// DBNull reads as false. Otherwise Convert.ToBoolean handles bit columns directly and text
    /// such as "True" or "False".
    /// </summary>
    private static bool GetBool(SqlDataReader rdr, string column)
        => rdr[column] is not DBNull && Convert.ToBoolean(rdr[column], CultureInfo.InvariantCulture);

    /// <summary>Alert detail modal: repository SP [usp_alert_details_specific_report].</summary>
    public async Task<AlertDetailResponse> GetAlertDetailAsync(string alertCategory, string jobId, int days, string userId)
    {
        // The category is echoed in the response even when loading fails, so the modal can still
        // show its title.
        var resp = new AlertDetailResponse { CategoryName = alertCategory };
        try
        {
            // Math.Max raises days of 0 or less to 1. With days = 7, the window starts 7 days
            // before today at midnight and ends today at 23:59:59.
            var start = DateTime.Today.AddDays(-Math.Max(days, 1));
            var end = DateTime.Today.AddDays(1).AddSeconds(-1);
            // A blank or whitespace job id is replaced by the literal "BLANK" before it is passed
            // to the procedure.
            var safeJobId = string.IsNullOrWhiteSpace(jobId) ? "BLANK" : jobId;

            await using (var cn = new SqlConnection(_repositoryCs))
            await using (var cmd = new SqlCommand(
                "EXEC [usp_alert_details_specific_report] @JobID=@JobID, @FromDate=@FromDate, @ToDate=@ToDate, @Alert_CategoryName=@Cat;", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", safeJobId);
                cmd.Parameters.AddWithValue("@FromDate", start);
                cmd.Parameters.AddWithValue("@ToDate", end);
                cmd.Parameters.AddWithValue("@Cat", alertCategory);
                // Both procedure calls in this method allow up to 600 seconds instead of the
                // 30-second SqlCommand default.
                cmd.CommandTimeout = 600;
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    resp.Rows.Add(new AlertDetailRow
                    {
                        ServerAddress = GetString(rdr, "ServerAddress"),
                        FromTime = GetString(rdr, "From_Time"),
                        ToTime = GetString(rdr, "To_Time"),
                        Descriptions = GetString(rdr, "_Descriptions"),
                    });
                }
            }

            // Scoped server filter list — the repository's own
            // usp_alert_details_specific_report_serverList procedure, dedup by JobID|label.
            var seenServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The server list uses a second connection opened after the first is disposed. It
            // passes the same filters plus the user id, so the filter list is limited to servers
            // the user can access.
            await using (var cn = new SqlConnection(_repositoryCs))
            await using (var cmd = new SqlCommand(
                "EXEC [usp_alert_details_specific_report_serverList] @JobID=@JobID, @FromDate=@FromDate, @ToDate=@ToDate, @Alert_CategoryName=@Cat, @UserID=@UID;", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", safeJobId);
                cmd.Parameters.AddWithValue("@FromDate", start);
                cmd.Parameters.AddWithValue("@ToDate", end);
                cmd.Parameters.AddWithValue("@Cat", alertCategory);
                cmd.Parameters.AddWithValue("@UID", userId);
                cmd.CommandTimeout = 600;
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var label = GetString(rdr, "ServerAddress");
                    var jid = GetString(rdr, "JobID");
                    // The label and job id together form the key, compared case-insensitively. A
                    // repeated pair is skipped, so servers keep their first-seen order without
                    // duplicates.
                    var key = label + "|" + jid;
                    if (seenServers.Add(key)) resp.Servers.Add(new ServerItem { Text = label, Value = jid });
                }
            }
        }
        catch (Exception ex)
        {
            // If the server-list call fails, the detail rows already read are still returned, with
            // an empty or partial server list.
            _logger.LogWarning(ex, "Could not load alert detail for category '{Cat}'.", alertCategory);
        }
        return resp;
    }
}
