/*
 * Reads monitoring data stored per job in one SQL Server database and turns it into report objects
 * for server health pages. It covers expensive queries, deadlocks, blocking, CPU and RAM usage,
 * performance counters, connectivity, error logs, configuration, executed-query duration ranges
 * and IO statistics. Each public method opens its own connection from the configured connection
 * string and runs inline queries or stored procedures filtered by the job's GUID and a date
 * window. Rows are mapped through small typed readers that turn DBNull into empty text, zero or
 * false. Methods that run several commands reuse one connection in sequence, closing each reader
 * before the next command starts. Errors raised while querying are logged and not rethrown, so
 * callers get an empty or partly filled result instead of an exception.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using System.Data;
using System.Globalization;
using SQLPlanner.Helpers;

namespace SQLPlanner.Services
{
    /// <summary>
    /// The only state is the two readonly fields set in the constructor, so each call works on its
    /// own connection and no call depends on another having run first.
    /// </summary>
    public class ServerHealthService : IServerHealthService
    {
        /// <summary>
        /// Connection string read once at construction; every method creates a new SqlConnection
        /// from it and disposes it with await using before returning.
        /// </summary>
        private readonly string _cs;
        private readonly ILogger<ServerHealthService> _logger;
        /// <summary>
        /// Database filter value meaning "no single database". It is sent to the deadlock and
        /// blocking procedures, substituted for blank input by BuildDbFilterLiteral, mapped to
        /// "ALL" by the range-detail filter and to "ALL_DATABASES" by the IO filter.
        /// </summary>
        private const string AllDatabasesSentinel = "- All Databases";

        /// <summary>
        /// Throws InvalidOperationException when the named connection string is absent. A
        /// misconfigured host therefore fails when the service is created, not later inside a
        /// report call where the catch blocks would only log the error.
        /// </summary>
        public ServerHealthService(IConfiguration configuration, ILogger<ServerHealthService> logger)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        /// <summary>
        /// Reads a column as text using the invariant culture. A DBNull cell becomes an empty
        /// string, and the ?? turns a null result into "". A date read this way takes the invariant
        /// default layout (month/day/year, 24-hour), not the DT layout.
        /// </summary>
        private static string S(SqlDataReader r, string col) =>
            Convert.ToString(r[col], CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// DBNull becomes 0, so an absent measurement looks the same as a real zero to the caller.
        /// Any convertible numeric column type (int, decimal, float) is accepted.
        /// </summary>
        private static double D(SqlDataReader r, string col) =>
            r[col] != DBNull.Value ? Convert.ToDouble(r[col], CultureInfo.InvariantCulture) : 0;

        /// <summary>
        /// Same DBNull handling as D, but converts to Int32. Convert.ToInt32 rounds a fractional
        /// value to the nearest even integer, so 2.5 becomes 2 and 3.5 becomes 4. A value outside
        /// the Int32 range throws OverflowException, which the calling method's catch block logs.
        /// </summary>
        private static int I(SqlDataReader r, string col) =>
            r[col] != DBNull.Value ? Convert.ToInt32(r[col], CultureInfo.InvariantCulture) : 0;

        /// <summary>
        /// 64-bit variant, used where a summed value such as the total execution count can go
        /// beyond the Int32 range.
        /// </summary>
        private static long L(SqlDataReader r, string col) =>
            r[col] != DBNull.Value ? Convert.ToInt64(r[col], CultureInfo.InvariantCulture) : 0;

        /// <summary>
        /// DBNull reads as false. A numeric value converts as true when it is non-zero. A string
        /// must be "True" or "False" in any letter case, otherwise Convert.ToBoolean throws and the
        /// caller's catch takes over.
        /// </summary>
        private static bool B(SqlDataReader r, string col) =>
            r[col] != DBNull.Value && Convert.ToBoolean(r[col], CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats a date as yyyy-MM-dd HH:mm:ss on a 24-hour clock, dropping fractions of a
        /// second; a time of 14:05:09.750 appears as 14:05:09. DBNull gives "".
        /// </summary>
        private static string DT(SqlDataReader r, string col) =>
            r[col] != DBNull.Value ? Convert.ToDateTime(r[col], CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "";

        /// <summary>
        /// Returns at most 20 groups, one per distinct query text and database, aggregated over
        /// every row collected for the job whose last execution time falls in the window.
        /// </summary>
        public async Task<List<ExpensiveQueryRow>> GetExpensiveQueriesAsync(
            string jobId, string sortBy, DateTime fromDate, DateTime toDate)
        {
            var rows = new List<ExpensiveQueryRow>();
            try
            {
                // Maps sortBy to an aggregate expression. "elapsed" ranks by average elapsed time
                // and "io" by average logical reads; any other value, null included, ranks by
                // average worker (CPU) time. Only these three fixed strings can reach the SQL
                // text. Ranking uses the raw millisecond aggregate, which orders rows the same way
                // as the seconds columns.
                string orderCol = sortBy switch
                {
                    "elapsed" => "AVG(Avg_Elapsed_Time_ms)",
                    "io"      => "AVG(Avg_Logical_Reads_MB)",
                    _         => "AVG(Avg_Worker_Time_ms)"
                };

                // AVG is taken over the stored per-row averages, so each collected row counts
                // equally whatever its execution count. Millisecond times are divided by 1000.0,
                // so an average worker time of 2500 ms gives AvgCpuSec 2.5. BETWEEN includes both
                // ends of the window. {0} is the only brace pair in the text, which string.Format
                // needs in order to succeed.
                const string sqlTemplate = @"
                SELECT TOP (20)
                    [query] AS QueryText,
                    ISNULL(_db_name,'') AS DbName,
                    AVG(Avg_Worker_Time_ms) / 1000.0 AS AvgCpuSec,
                    SUM(Total_Worker_Time_ms) / 1000.0 AS TotalCpuSec,
                    AVG(Avg_Elapsed_Time_ms) / 1000.0 AS AvgElapsedSec,
                    SUM(Total_Elapsed_Time_ms) / 1000.0 AS TotalElapsedSec,
                    AVG(Avg_Logical_Reads_MB) AS AvgReadMb,
                    SUM(Total_Logical_Reads_MB) AS TotalReadMb,
                    SUM(Execution_Count) AS ExecCount,
                    MAX(last_execution_time) AS LastExecTime
                FROM [Srvr_Perf_QRY_DurationWise] WITH (NOLOCK)
                WHERE JobID = @JobID AND last_execution_time BETWEEN @FromDate AND @ToDate
                GROUP BY [query], _db_name
                ORDER BY {0} DESC";

                string orderBy = orderCol;
                // Puts the chosen ORDER BY expression into the template. The job id and dates stay
                // as typed parameters.
                string sql = string.Format(sqlTemplate, orderBy);

                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
                // Guid.Parse throws FormatException for a jobId that is not a GUID. The catch
                // below logs it, and the method returns the still-empty list; the other methods
                // follow the same pattern.
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                // AddWithValue infers the SQL parameter type from the C# DateTime value.
                cmd.Parameters.AddWithValue("@FromDate", fromDate);
                cmd.Parameters.AddWithValue("@ToDate", toDate);

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // LastExecTime is read with S rather than DT, so it uses the invariant default
                    // date layout, for example "MM/dd/yyyy HH:mm:ss".
                    rows.Add(new ExpensiveQueryRow
                    {
                        QueryText     = S(rdr, "QueryText"),
                        DbName        = S(rdr, "DbName"),
                        AvgCpuSec     = D(rdr, "AvgCpuSec"),
                        TotalCpuSec   = D(rdr, "TotalCpuSec"),
                        AvgElapsedSec = D(rdr, "AvgElapsedSec"),
                        TotalElapsedSec = D(rdr, "TotalElapsedSec"),
                        AvgReadMb     = D(rdr, "AvgReadMb"),
                        TotalReadMb   = D(rdr, "TotalReadMb"),
                        ExecCount     = L(rdr, "ExecCount"),
                        LastExecTime  = S(rdr, "LastExecTime"),
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching expensive queries for JobID={JobId}", jobId); }
            // If reading fails part-way, the rows already added are still returned after the error
            // is logged.
            return rows;
        }

        /// <summary>
        /// Calls the same deadlock procedure twice over one connection. The first call returns
        /// per-database deadlock counts and the second returns one detail row per deadlock, both
        /// across all databases.
        /// </summary>
        public async Task<DeadlockReportResponse> GetDeadlockReportAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            var response = new DeadlockReportResponse();
            try
            {
                // A single connection serves both procedure calls. They run strictly one after the
                // other.
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                await using var cmd = new SqlCommand("[usp_get_deadlock_report]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd.Parameters.Add(new SqlParameter("@JobID",    SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@FromDate", fromDate);
                cmd.Parameters.AddWithValue("@ToDate",   toDate);
                // DB_WISE_NO asks for the count result set, read through its DBNAME, cnt and
                // comment columns.
                cmd.Parameters.AddWithValue("@RptType",  "DB_WISE_NO");
                cmd.Parameters.AddWithValue("@database", AllDatabasesSentinel);

                // The using block disposes the first reader before cmd2 executes. A SqlConnection
                // without multiple active result sets allows only one open reader, so executing
                // cmd2 while rdr is still open would throw.
                await using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                        response.Counts.Add(new DeadlockCountRow
                        {
                            DbName = S(rdr, "DBNAME"),
                            Count  = I(rdr, "cnt"),
                            Comment = S(rdr, "comment"),
                        });
                }

                // The second call differs only in @RptType. Process detail text goes through
                // DelimitedTextFormatter.FormatFull and object names through FormatCompact before
                // they are stored in the row.
                await using var cmd2 = new SqlCommand("[usp_get_deadlock_report]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd2.Parameters.Add(new SqlParameter("@JobID",    SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd2.Parameters.AddWithValue("@FromDate", fromDate);
                cmd2.Parameters.AddWithValue("@ToDate",   toDate);
                cmd2.Parameters.AddWithValue("@RptType",  "DEADLOCK_QRY_DETAILS");
                cmd2.Parameters.AddWithValue("@database", AllDatabasesSentinel);

                // This reader stays open until the method ends, which is fine because no further
                // command uses the connection.
                await using var rdr2 = await cmd2.ExecuteReaderAsync();
                while (await rdr2.ReadAsync())
                    response.Details.Add(new DeadlockDetailRow
                    {
                        DateTime           = S(rdr2, "datetimes"),
                        VictimProcessId    = S(rdr2, "Victim_Process_ID"),
                        NormalProcessId    = S(rdr2, "Normal_Process_ID"),
                        ProcessId1Details  = DelimitedTextFormatter.FormatFull(S(rdr2, "ProcessID1_Details")),
                        ProcessId2Details  = DelimitedTextFormatter.FormatFull(S(rdr2, "ProcessID2_Details")),
                        ObjectName1        = DelimitedTextFormatter.FormatCompact(S(rdr2, "ObjectName1")),
                        ObjectName2        = DelimitedTextFormatter.FormatCompact(S(rdr2, "ObjectName2")),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching deadlock report for JobID={JobId}", jobId); }
            // If the second call fails, the response still carries the counts from the first call,
            // with an empty Details list.
            return response;
        }

        public async Task<BlockingReportResponse> GetBlockingReportAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            var response = new BlockingReportResponse();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                await using var cmd = new SqlCommand("[usp_get_blocking_query_rpt]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@FromDate", fromDate);
                cmd.Parameters.AddWithValue("@ToDate",   toDate);
                // Day-level totals are read with I, so a fractional number of wait seconds is
                // rounded to a whole number.
                cmd.Parameters.AddWithValue("@RptType",  "TOTAL_BLOCK_TIME_DAY_LEVEL");
                cmd.Parameters.AddWithValue("@database", AllDatabasesSentinel);

                // The using statement's body is the while loop, so the reader is disposed as soon
                // as the loop ends and before cmd2 executes on the same connection.
                await using (var rdr = await cmd.ExecuteReaderAsync())
                    while (await rdr.ReadAsync())
                        response.ByDay.Add(new BlockingDayRow
                        {
                            DateTime         = S(rdr, "Date_Time"),
                            TotalWaitSeconds = I(rdr, "Total_Blocked_Process_waittime_second"),
                            Comment          = S(rdr, "comment"),
                        });

                await using var cmd2 = new SqlCommand("[usp_get_blocking_query_rpt]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd2.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd2.Parameters.AddWithValue("@FromDate", fromDate);
                cmd2.Parameters.AddWithValue("@ToDate",   toDate);
                // TOTAL_BLOCK_CNT_DB_LEVEL returns one row per blocked process's current database,
                // with its block count.
                cmd2.Parameters.AddWithValue("@RptType",  "TOTAL_BLOCK_CNT_DB_LEVEL");
                cmd2.Parameters.AddWithValue("@database", AllDatabasesSentinel);

                await using (var rdr2 = await cmd2.ExecuteReaderAsync())
                    while (await rdr2.ReadAsync())
                        response.ByDb.Add(new BlockingDbRow
                        {
                            DbName         = S(rdr2, "Blocked_process_currentdb"),
                            TotalBlockCount = I(rdr2, "TotalBlockCount"),
                            Comment        = S(rdr2, "comment"),
                        });

                // Third call. It starts only after the second reader has been disposed by its
                // using statement.
                await using var cmd3 = new SqlCommand("[usp_get_blocking_query_rpt]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd3.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd3.Parameters.AddWithValue("@FromDate", fromDate);
                cmd3.Parameters.AddWithValue("@ToDate",   toDate);
                // Detail rows read the wait seconds as doubles through D, unlike the day-level
                // total, which is rounded to an int.
                cmd3.Parameters.AddWithValue("@RptType",  "BLOCKING_QRY_DETAILS");
                cmd3.Parameters.AddWithValue("@database", AllDatabasesSentinel);

                await using var rdr3 = await cmd3.ExecuteReaderAsync();
                while (await rdr3.ReadAsync())
                    response.Details.Add(new BlockingDetailRow
                    {
                        LastBatchStarted     = S(rdr3, "Blocked_Process_lastbatchstarted"),
                        BlockedProcessId     = S(rdr3, "blocked_process_id_"),
                        BlockedWaitSeconds   = D(rdr3, "Blocked_Process_waittime_second"),
                        BlockingWaitSeconds  = D(rdr3, "Blocking_Process_waittime_second"),
                        BlockedDetails       = DelimitedTextFormatter.FormatFull(S(rdr3, "Blocked_Details")),
                        BlockingDetails      = DelimitedTextFormatter.FormatFull(S(rdr3, "Blocking_Details")),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching blocking report for JobID={JobId}", jobId); }
            // Each list is filled independently, so a failure in a later call leaves the lists
            // from earlier calls populated.
            return response;
        }

        /// <summary>
        /// Builds a quoted T-SQL string literal that is interpolated directly into exec batch text.
        /// Blank input becomes the all-databases value, and single quotes are doubled: Q'1 becomes
        /// 'Q''1', while null becomes '- All Databases'.
        /// </summary>
        private static string BuildDbFilterLiteral(string? database)
        {
            var db = string.IsNullOrWhiteSpace(database) ? AllDatabasesSentinel : database!;
            return "'" + db.Replace("'", "''") + "'";
        }

        // ── GetServerFilterInfoAsync ─────────────────────────────────────────
        public async Task<ServerFilterInfoDto> GetServerFilterInfoAsync(string jobId)
        {
            // Collects what a filter bar needs for one job: the hosting OS type and the list of
            // monitored databases, from two commands on one connection.
            var dto = new ServerFilterInfoDto();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // OsType
                await using (var cmd = new SqlCommand(
                    "SELECT SQL_Hosted_OSType FROM AlertMe WITH(nolock) WHERE JobID = @JobID;", cn))
                {
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    // ExecuteScalar returns null when no AlertMe row matches and DBNull when the
                    // column is null. Both default to "WINDOWS". The (string) cast throws if the
                    // column is not a string type; that error is caught and logged like any other.
                    var ostype = await cmd.ExecuteScalarAsync();
                    dto.OsType = ostype is null or DBNull ? "WINDOWS" : (string)ostype;
                }
                // Exact, case-sensitive comparison with the same literal that GetCpuUsageAsync,
                // GetSqlErrorLogCountAsync and GetSqlErrorLogGroupsAsync compare their osType
                // argument to. Passing dto.OsType back to those methods unchanged therefore
                // selects the matching branch.
                dto.IsAzureManagedDb = dto.OsType == "SQL Database (ManagedDB)";

                // Database list
                await using (var cmd = new SqlCommand("[usp_get_value_for_application]", cn)
                {
                    CommandType = CommandType.StoredProcedure
                })
                {
                    // Here the job id is sent as text through AddWithValue rather than as a
                    // UniqueIdentifier. A malformed id has already been rejected by Guid.Parse in
                    // the first command.
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    // ONPREM_OR_AZURE_MONITORED_DBLIST selects the database-name list. Each DBName
                    // value is appended in the order the procedure returns it.
                    cmd.Parameters.AddWithValue("@WhatData", "ONPREM_OR_AZURE_MONITORED_DBLIST");
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        dto.Databases.Add(S(rdr, "DBName"));
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching server filter info for JobID={JobId}", jobId); }

            return dto;
        }

        // ── GetCpuUsageAsync ─────────────────────────────────────────────────
        public async Task<CpuUsageResponse> GetCpuUsageAsync(string jobId, string osType, DateTime fromDate, DateTime toDate, string? database)
        {
            // IsAzure is set before the try block, so the response reports which branch applies
            // even when the query fails.
            var result = new CpuUsageResponse { IsAzure = osType == "SQL Database (ManagedDB)" };
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                if (result.IsAzure)
                {
                    // The Azure branch reads DTU and instance resource percentages from a
                    // dedicated procedure and fills only result.Azure.
                    await using var cmd = new SqlCommand("[usp_get_azure_sqldb_cpu_resource_usage]", cn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = 120
                    };
                    cmd.Parameters.Add(new SqlParameter("@JobId",             SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@sinceLastHowManyDay", "Custom Date");
                    // A blank database becomes "" instead of null. A parameter whose Value is null
                    // is not sent at all, and SQL Server rejects a procedure call that lacks a
                    // parameter with no default.
                    cmd.Parameters.AddWithValue("@database",            string.IsNullOrWhiteSpace(database) ? "" : database);
                    cmd.Parameters.AddWithValue("@StDt",                fromDate);
                    cmd.Parameters.AddWithValue("@EdDt",                toDate);

                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        result.Azure.Add(new AzureDtuPointDto
                        {
                            DateTime      = S(rdr, "EventDateTime"),
                            Dtu           = D(rdr, "DTU_AVG_Percent"),
                            InstanceCpu   = D(rdr, "avg_instance_cpu_percent"),
                            Memory        = D(rdr, "DTU_Memory_AVG_usage_percent"),
                            InstanceMemory= D(rdr, "avg_instance_memory_percent"),
                            XtpStorage    = D(rdr, "xtp_storage_percent"),
                            Worker        = D(rdr, "max_worker_percent"),
                            Session       = D(rdr, "max_session_percent"),
                            LoginRate     = D(rdr, "avg_login_rate_percent"),
                            Log           = D(rdr, "avg_log_write_percent"),
                            DataIo        = D(rdr, "avg_data_io_percent"),
                        });
                }
                else
                {
                    // On WINDOWS the other-process percentage comes from Idle_CPU_Percent, and the
                    // total is the sum: SQL 35 plus other 20 gives 55. Any other OS type gets a
                    // literal 0 for other processes and a total equal to the SQL CPU value. Only
                    // these two fixed strings are interpolated.
                    string cpuSelectCols = osType == "WINDOWS"
                        ? "SQLCPU_Usage, Idle_CPU_Percent, (SQLCPU_Usage + Idle_CPU_Percent) Total_CPU_Usage"
                        : "SQLCPU_Usage, 0 Idle_CPU_Percent, SQLCPU_Usage Total_CPU_Usage";
                    // CreateDateTime rebuilds EventDateTime from its date, hour and minute with
                    // seconds set to zero, so an event at 10:07:42 is charted at 10:07:00.
                    // DISTINCT merges rows identical in all selected columns, but two samples in
                    // the same minute with different values stay as separate points.
                    string sql = $@"
                    SELECT DISTINCT {cpuSelectCols},
                        cast(cast(Cast([EventDateTime] as date) as varchar) + ' ' + cast(DatePart(hour,[EventDateTime]) as varchar) + ':' + cast(DatePart(MINUTE,[EventDateTime]) as varchar) + ':00.000' as datetime) CreateDateTime
                    FROM Alert_CPU_Usage C WITH(nolock)
                    WHERE JobID = @JobID AND C.[EventDateTime] >= @FromDate AND C.[EventDateTime] <= @ToDate
                    ORDER BY CreateDateTime ASC";

                    await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd.Parameters.AddWithValue("@ToDate",   toDate);

                    await using var rdr = await cmd.ExecuteReaderAsync();
                    // The minute timestamp is read with S, so it reaches the caller in the
                    // invariant default date layout.
                    while (await rdr.ReadAsync())
                        result.OnPrem.Add(new CpuUsagePointDto
                        {
                            DateTime             = S(rdr, "CreateDateTime"),
                            SqlCpuPercent        = D(rdr, "SQLCPU_Usage"),
                            OtherProcessCpuPercent = D(rdr, "Idle_CPU_Percent"),
                            TotalCpuPercent      = D(rdr, "Total_CPU_Usage"),
                        });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching CPU usage for JobID={JobId}", jobId); }
            // Exactly one of result.Azure or result.OnPrem can receive rows, as chosen by IsAzure.
            return result;
        }

        // ── GetRamUsageAsync (inline query) ──────────────────────────────────
        public async Task<RamUsageResponse> GetRamUsageAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            // Fills a time series of memory percentages plus the largest physical memory size
            // seen.
            var response = new RamUsageResponse();
            try
            {
                // Percentages are computed in SQL at one decimal place. With 12.0 GB used of 16.0
                // GB, the total is 75.0. If SQL Server uses 9.0 GB of that, the other-process
                // share is (12 − 9) / 16 × 100 = 18.75, stored as 18.8. A physical memory value of
                // 0 makes the division fail, which ends the read and is logged. DISTINCT in the
                // inner query drops repeated samples.
                string sql = @"
                SELECT Total_Physical_Memory_GB, CreateDateTime,
                    cast((cast(Total_Memory_Used_GB as numeric(16,1)) / cast(Total_Physical_Memory_GB as numeric(16,1))) * 100 as numeric(16,1)) Total_Memory_Used_Percent,
                    cast((cast(Total_SQL_Server_instance_Memory_used_GB as numeric(16,1)) / cast(Total_Physical_Memory_GB as numeric(16,1))) * 100 as numeric(16,1)) Total_SQL_Server_instance_Memory_used_Percent,
                    cast((cast((Total_Memory_Used_GB - Total_SQL_Server_instance_Memory_used_GB) as numeric(16,1)) / cast(Total_Physical_Memory_GB as numeric(16,1))) * 100 as numeric(16,1)) RAMUsedBy_OtherProcess_Percent
                FROM (
                    SELECT DISTINCT Total_Physical_Memory_GB, Total_Memory_Used_GB, Total_SQL_Server_instance_Memory_used_GB, CreateDateTime
                    FROM Alert_RAM_Usage C WITH(nolock)
                    WHERE C.JobID = @JobID AND C.CreateDateTime >= @FromDate AND C.CreateDateTime <= @ToDate
                ) a ORDER BY CreateDateTime ASC";

                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@FromDate", fromDate);
                cmd.Parameters.AddWithValue("@ToDate",   toDate);

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Keeps the largest physical memory across all rows, truncating each value by
                    // the int cast: rows of 15.9 and 16.0 give 15 and then 16, leaving 16.
                    response.TotalPhysicalMemoryGb = Math.Max(response.TotalPhysicalMemoryGb,
                        (int)D(rdr, "Total_Physical_Memory_GB"));
                    response.Points.Add(new RamUsagePointDto
                    {
                        DateTime                      = S(rdr, "CreateDateTime"),
                        TotalMemoryUsedPercent        = D(rdr, "Total_Memory_Used_Percent"),
                        SqlServerMemoryUsedPercent    = D(rdr, "Total_SQL_Server_instance_Memory_used_Percent"),
                        OtherProcessMemoryUsedPercent = D(rdr, "RAMUsedBy_OtherProcess_Percent"),
                    });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching RAM usage for JobID={JobId}", jobId); }
            // Points collected before any failure are returned together with the maximum reached
            // so far.
            return response;
        }

        // ── Perf counter helper ──────────────────────────────────────────────
        private async Task<List<T>> RunPerfCntrAsync<T>(
            string jobId, DateTime fromDate, DateTime toDate,
            string perfCntrName, string rptLevel,
            Func<SqlDataReader, T> map)
        {
            // Shared runner for the performance-counter procedure. It has no catch of its own, so
            // errors propagate to the public caller, while await using still disposes the reader,
            // command and connection. map is applied to each row in the order the rows arrive.
            var list = new List<T>();
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Timeout of 300 seconds, longer than the 120 used by most other reports.
            await using var cmd = new SqlCommand("[usp_rpt_srvr_performace_cntr]", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };
            // perfCntrName and rptLevel choose the counter and its aggregation level. @RecordType
            // is fixed to the detail record type for every caller.
            cmd.Parameters.AddWithValue("@Perf_Cntr_Name", perfCntrName);
            cmd.Parameters.Add(new SqlParameter("@JobID",  SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
            cmd.Parameters.AddWithValue("@StartDate",  fromDate);
            cmd.Parameters.AddWithValue("@EndDate",    toDate);
            cmd.Parameters.AddWithValue("@RecordType", "PERFORMANCE_COUNTER_DETAILS");
            cmd.Parameters.AddWithValue("@RptLevel",   rptLevel);

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(map(rdr));
            return list;
        }

        // ── GetSqlCompilationAsync ───────────────────────────────────────────
        public async Task<List<SqlCompilationPointDto>> GetSqlCompilationAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // Sends an empty counter name with the SQL_COMPILATION level and reads three
                // series per row. The list is built inside the helper, so on failure the catch
                // returns a new empty list and discards any rows read before the error.
                return await RunPerfCntrAsync(jobId, fromDate, toDate, "", "SQL_COMPILATION",
                    rdr => new SqlCompilationPointDto
                    {
                        DateTime      = S(rdr, "CreateDateTime"),
                        BatchRequests = D(rdr, "BatchRequests"),
                        Compilations  = D(rdr, "SQL_Compilations"),
                        ReCompilations = D(rdr, "SQL_Re_Compilations"),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching SQL compilation for JobID={JobId}", jobId); return new(); }
        }

        // ── GetBufferCacheHitRatioAsync ──────────────────────────────────────
        public async Task<List<PerfCounterPointDto>> GetBufferCacheHitRatioAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // MINUTE level with a single Val column per point.
                return await RunPerfCntrAsync(jobId, fromDate, toDate, "BufferCacheHitRatio", "MINUTE",
                    rdr => new PerfCounterPointDto { DateTime = S(rdr, "CreateDateTime"), Value = D(rdr, "Val") });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching buffer cache hit ratio for JobID={JobId}", jobId); return new(); }
        }

        // ── GetPageLifeExpectancyAsync ───────────────────────────────────────
        public async Task<List<PerfCounterPointDto>> GetPageLifeExpectancyAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // The counter name is sent verbatim, spelling included, so any change to this text
                // changes which counter the procedure is asked for. The level here is
                // COUNTS_MINUTE.
                return await RunPerfCntrAsync(jobId, fromDate, toDate, "Page Life Expectency in seconds", "COUNTS_MINUTE",
                    rdr => new PerfCounterPointDto { DateTime = S(rdr, "CreateDateTime"), Value = D(rdr, "Val") });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching page life expectancy for JobID={JobId}", jobId); return new(); }
        }

        // ── GetConnectivityAsync ─────────────────────────────────────────────
        public async Task<ConnectivityResponse> GetConnectivityAsync(string jobId, DateTime fromDate, DateTime toDate)
        {
            // Fills a grouped summary and a newest-first minute list from the connectivity table,
            // using two commands on one connection.
            var response = new ConnectivityResponse();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // Summary
                const string sqlDetail = @"
                SELECT CASE WHEN [ServerConnected] = '0' THEN 'Server Not Reachable.' ELSE 'Connected Successfully.' END [ServerConnected],
                    COUNT(CASE WHEN [ServerConnected] = '0' THEN 0 ELSE 1 END) ConnectionMinute,
                    CASE WHEN [ServerConnected] = '0' THEN 'Server Not Reachable ' ELSE 'Server was Live for ' END + CAST(COUNT(CASE WHEN [ServerConnected] = '0' THEN 0 ELSE 1 END) AS nvarchar(100)) + ' Minutes approximately.' Comment
                FROM Alert_SQL_Server_Connectivity c WITH(nolock)
                INNER JOIN AlertMe a WITH(nolock) ON c.jobid = a.jobid
                WHERE CreateDateTime >= @FromDate AND CreateDateTime <= @ToDate AND c.JobID = @JobID
                GROUP BY [ServerConnected];";

                // Groups the window's rows by the ServerConnected text, where '0' means not
                // reachable. Both CASE branches in COUNT are non-null, so ConnectionMinute equals
                // the number of rows in each group. For example, 1430 connected rows produce
                // "Server was Live for 1430 Minutes approximately." The inner join keeps only rows
                // whose job also exists in AlertMe.
                await using (var cmd1 = new SqlCommand(sqlDetail, cn))
                {
                    cmd1.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd1.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd1.Parameters.AddWithValue("@ToDate",   toDate);
                    // The using block around cmd1 disposes r1 before cmd2 runs on the same
                    // connection.
                    await using var r1 = await cmd1.ExecuteReaderAsync();
                    while (await r1.ReadAsync())
                        response.Summary.Add(new ConnectivitySummaryRow
                        {
                            ServerConnected   = S(r1, "ServerConnected"),
                            ConnectionMinutes = I(r1, "ConnectionMinute"),
                            Comment           = S(r1, "Comment"),
                        });
                }

                // Minute-by-minute
                const string sqlMinute = @"
                SELECT TOP 2000 CASE WHEN [ServerConnected] = '0' THEN 'Server was Not Reachable.' ELSE 'Connected Successfully.' END [ServerConnected],
                    [Descriptions], [CreateDateTime]
                FROM Alert_SQL_Server_Connectivity c WITH(nolock)
                INNER JOIN AlertMe a WITH(nolock) ON c.jobid = a.jobid
                WHERE c.CreateDateTime >= @FromDate AND c.CreateDateTime <= @ToDate AND c.JobID = @JobID
                ORDER BY [CreateDateTime] DESC;";

                // Lists up to 2000 rows, newest first; at one row per minute that is about 33
                // hours of history. Its not-reachable label differs in wording from the one used
                // in the summary query.
                await using (var cmd2 = new SqlCommand(sqlMinute, cn))
                {
                    cmd2.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd2.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd2.Parameters.AddWithValue("@ToDate",   toDate);
                    await using var r2 = await cmd2.ExecuteReaderAsync();
                    while (await r2.ReadAsync())
                        response.Details.Add(new ConnectivityDetailRow
                        {
                            ServerConnected  = S(r2, "ServerConnected"),
                            Descriptions     = S(r2, "Descriptions"),
                            CreateDateTime   = S(r2, "CreateDateTime"),
                        });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching connectivity report for JobID={JobId}", jobId); }
            // Summary rows survive even if the minute-level query fails.
            return response;
        }

        // ── GetSqlErrorLogCountAsync ─────────────────────────────────────────
        public async Task<SqlErrorLogCountResponse> GetSqlErrorLogCountAsync(string jobId, string osType, DateTime fromDate, DateTime toDate, string? database)
        {
            // Produces a single error-log count, taken from the Azure procedure or from the
            // on-premises error log table depending on osType.
            var result = new SqlErrorLogCountResponse();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // Matches the same exact ManagedDB literal used elsewhere. Both branches use a
                // 60-second timeout.
                if (osType == "SQL Database (ManagedDB)")
                {
                    await using var cmd = new SqlCommand("[usp_get_AzureSQL_DB_error_log_rpt]", cn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = 60
                    };
                    // ONLY_CNT asks for a result set whose first column of the first row is read
                    // as the count.
                    cmd.Parameters.AddWithValue("@Rpt_Type",   "ONLY_CNT");
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@start_time", fromDate);
                    cmd.Parameters.AddWithValue("@end_time",   toDate);
                    cmd.Parameters.AddWithValue("@database",   string.IsNullOrWhiteSpace(database) ? "" : database);
                    var val = await cmd.ExecuteScalarAsync();
                    // ExecuteScalar returns null when there is no row, and that case, like DBNull,
                    // gives 0. Any other value goes through Convert.ToInt32.
                    result.Count = val is null or DBNull ? 0 : Convert.ToInt32(val);
                }
                else
                {
                    // On-premises count over an inclusive LogDate window for the job.
                    await using var cmd = new SqlCommand("SELECT COUNT(1) FROM Alert_SQL_Error_Log WITH(nolock) WHERE LogDate >= @FromDate AND LogDate <= @ToDate AND JobID = @JobID;", cn)
                    {
                        CommandTimeout = 60
                    };
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd.Parameters.AddWithValue("@ToDate",   toDate);
                    var val = await cmd.ExecuteScalarAsync();
                    result.Count = val is null or DBNull ? 0 : Convert.ToInt32(val);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching SQL error log count for JobID={JobId}", jobId); }
            return result;
        }

        // ── GetSqlErrorLogGroupsAsync ────────────────────────────────────────
        public async Task<SqlErrorLogGroupsResponse> GetSqlErrorLogGroupsAsync(string jobId, string osType, int days, DateTime fromDate, DateTime toDate, bool isCustomRange, string? database)
        {
            // IsAzure is set before the try block, so callers know which of AzureGroups or
            // OnPremGroups to read even after a failure.
            var result = new SqlErrorLogGroupsResponse { IsAzure = osType == "SQL Database (ManagedDB)" };
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                if (result.IsAzure)
                {
                    await using var cmd = new SqlCommand("[usp_get_AzureSQL_DB_error_log_rpt]", cn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = 120
                    };
                    // ERROR_LOG_CNT returns counts per database and event subtype, which become
                    // the rows of AzureGroups.
                    cmd.Parameters.AddWithValue("@Rpt_Type",   "ERROR_LOG_CNT");
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@start_time", fromDate);
                    cmd.Parameters.AddWithValue("@end_time",   toDate);
                    cmd.Parameters.AddWithValue("@database",   string.IsNullOrWhiteSpace(database) ? "" : database);

                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        result.AzureGroups.Add(new AzureErrorLogGroupRow
                        {
                            DatabaseName      = S(rdr, "database_name"),
                            EventSubtypeDesc  = S(rdr, "event_subtype_desc"),
                            ErrCnt            = I(rdr, "err_cnt"),
                        });
                }
                else
                {
                    // A custom range filters by both exact bounds. Otherwise only the date part of
                    // FromDate is a lower bound and ToDate is not referenced, so a FromDate of
                    // 08:30 includes entries from midnight of that day onward with no upper limit.
                    string dateFilter = isCustomRange
                        ? "LogDate >= @FromDate AND LogDate <= @ToDate"
                        : "CAST(LogDate AS date) >= CAST(@FromDate AS date)";

                    // Groups by the first 50 characters of each message, so messages that differ
                    // only after character 50 share one group. The displayed text removes single
                    // quotes and appends "..." even to short messages: "Login failed" shows as
                    // "Login failed...". Groups are ordered from most to least frequent.
                    string sql = $"SELECT REPLACE(SUBSTRING(Descriptions,1,50),'''','') + '...' Descriptions, COUNT(1) Counts FROM Alert_SQL_Error_Log WITH(nolock) WHERE {dateFilter} AND JobID = @JobID GROUP BY SUBSTRING(Descriptions,1,50) ORDER BY Counts DESC";

                    await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
                    cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd.Parameters.AddWithValue("@ToDate",   toDate);

                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        result.OnPremGroups.Add(new SqlErrorLogGroupRow
                        {
                            Descriptions = S(rdr, "Descriptions"),
                            Counts       = I(rdr, "Counts"),
                        });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching SQL error log groups for JobID={JobId}", jobId); }
            return result;
        }

        // ── GetSqlErrorLogDetailAsync ────────────────────────────────────────
        public async Task<List<SqlErrorLogDetailRow>> GetSqlErrorLogDetailAsync(string jobId, int days, DateTime fromDate, DateTime toDate, bool isCustomRange, string? descriptionGroup)
        {
            // Returns the individual error-log rows for one description group.
            var rows = new List<SqlErrorLogDetailRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                await using var cmd = new SqlCommand("[usp_get_sql_log_err_detail]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd.Parameters.Add(new SqlParameter("@Jobid",           SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                // A custom range sends "Custom Date"; otherwise the day count is sent as text, so
                // 7 becomes "7".
                cmd.Parameters.AddWithValue("@SinceLastNday",  isCustomRange ? "Custom Date" : days.ToString());
                cmd.Parameters.AddWithValue("@StartDate",      fromDate);
                cmd.Parameters.AddWithValue("@ToDate",         toDate);
                // A null group becomes "" so the parameter is still sent, since a null Value would
                // leave it out.
                cmd.Parameters.AddWithValue("@Desc",           descriptionGroup ?? "");

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    rows.Add(new SqlErrorLogDetailRow
                    {
                        ServerAddress = S(rdr, "ServerAddress"),
                        LogDate       = S(rdr, "LogDate"),
                        Descriptions  = S(rdr, "Descriptions"),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching SQL error log detail for JobID={JobId}", jobId); }
            return rows;
        }

        // ── GetAzureErrorLogDetailAsync ──────────────────────────────────────
        public async Task<List<AzureErrorLogDetailRow>> GetAzureErrorLogDetailAsync(string jobId, DateTime fromDate, DateTime toDate, string? databaseName, string? eventSubtypeDesc)
        {
            // Returns Azure error-log events filtered by database and event subtype within the
            // window.
            var rows = new List<AzureErrorLogDetailRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                await using var cmd = new SqlCommand("[usp_get_AzureSQL_DB_error_log_rpt]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd.Parameters.AddWithValue("@Rpt_Type",           "ERROR_LOG_DETAIL");
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                // Null filters become "" so both parameters are always present in the call.
                cmd.Parameters.AddWithValue("@database",           databaseName ?? "");
                cmd.Parameters.AddWithValue("@event_subtype_desc", eventSubtypeDesc ?? "");
                cmd.Parameters.AddWithValue("@start_time",         fromDate);
                cmd.Parameters.AddWithValue("@end_time",           toDate);

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    rows.Add(new AzureErrorLogDetailRow
                    {
                        DatabaseName       = S(rdr, "database_name"),
                        StartTime          = S(rdr, "start_time"),
                        EventSubtypeDesc   = S(rdr, "event_subtype_desc"),
                        Severity           = S(rdr, "severity"),
                        EventCount         = I(rdr, "event_count"),
                        Description        = S(rdr, "description"),
                        AdditionalData     = S(rdr, "additional_data"),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching Azure SQL DB error log detail for JobID={JobId}", jobId); }
            return rows;
        }

        /// <summary>
        /// Loads the newest configuration snapshot stored for the job.
        /// </summary>
        public async Task<ServerConfigDto> GetServerConfigAsync(string jobId)
        {
            var dto = new ServerConfigDto();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // TOP 1 with ORDER BY CreateDateTime DESC picks the latest snapshot.
                // CreateDateTime is formatted in SQL by dbo.fn_format_date_time with the
                // 'DD_MON_YYYY' option, while ResourceLastUpdateDateTime is read raw through S. No
                // CommandTimeout is set, so SqlClient's default of 30 seconds applies.
                const string sql = @"
                SELECT TOP 1 MajorVersion, Edition, ProductVersion, ServerProductLevel, IsClustered, ServerName, Collation, Single_Multi_User,
                    dbo.[fn_format_date_time]('DD_MON_YYYY', CreateDateTime) CreateDateTime, ResourceLastUpdateDateTime, IsIntegratedSecurityOnly,
                    ComputerNamePhysicalNetBIOS, LicenseType, IsFullTextInstalled, SqlCharSetName, SqlSortOrderName
                FROM Srvr_Config WHERE JobID = @JobID ORDER BY Srvr_Config.CreateDateTime DESC;";

                await using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                await using var rdr = await cmd.ExecuteReaderAsync();
                // Found is set true only when a row exists. With no snapshot, every other property
                // keeps whatever value the DTO starts with.
                if (await rdr.ReadAsync())
                {
                    dto.Found = true;
                    dto.MajorVersion                = S(rdr, "MajorVersion");
                    dto.Edition                     = S(rdr, "Edition");
                    dto.ProductVersion              = S(rdr, "ProductVersion");
                    dto.ServerProductLevel          = S(rdr, "ServerProductLevel");
                    dto.IsClustered                 = S(rdr, "IsClustered");
                    dto.ServerName                  = S(rdr, "ServerName");
                    dto.Collation                   = S(rdr, "Collation");
                    dto.SingleMultiUser             = S(rdr, "Single_Multi_User");
                    dto.CreateDateTime              = S(rdr, "CreateDateTime");
                    dto.ResourceLastUpdateDateTime  = S(rdr, "ResourceLastUpdateDateTime");
                    dto.IsIntegratedSecurityOnly    = S(rdr, "IsIntegratedSecurityOnly");
                    dto.ComputerNamePhysicalNetBIOS = S(rdr, "ComputerNamePhysicalNetBIOS");
                    dto.LicenseType                 = S(rdr, "LicenseType");
                    dto.IsFullTextInstalled         = S(rdr, "IsFullTextInstalled");
                    dto.SqlCharSetName              = S(rdr, "SqlCharSetName");
                    dto.SqlSortOrderName            = S(rdr, "SqlSortOrderName");
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching server config for JobID={JobId}", jobId); }
            return dto;
        }

        /// <summary>
        /// Runs three executed-query reports from one procedure: CPU by database, CPU by client
        /// application, and counts per duration range.
        /// </summary>
        public async Task<ExecutedQueriesResponse> GetExecutedQueriesAsync(string jobId, DateTime fromDate, DateTime toDate, string? database)
        {
            var response = new ExecutedQueriesResponse();
            // The database literal is built once outside the try block and reused by all three
            // batches.
            string dbFilter = BuildDbFilterLiteral(database);
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // Local function sharing cn, jobId, the dates and dbFilter. The report type and
                // database literal are written into the exec text, while the job id and dates go
                // in as @P_ parameters bound to the procedure's arguments. Only the constant
                // report types below are passed as rptType.
                async Task<List<ExecutedQueryByDimRow>> ByDim(string rptType, string nameCol)
                {
                    var rows = new List<ExecutedQueryByDimRow>();
                    string sql = $"exec [usp_get_long_qry_graph_rpt] @JobID = @P_JobID, @FromDate = @P_From, @ToDate = @P_To, @RptType = '{rptType}', @DBName = {dbFilter};";
                    await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
                    cmd.Parameters.Add(new SqlParameter("@P_JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@P_From", fromDate);
                    cmd.Parameters.AddWithValue("@P_To", toDate);
                    // The reader is disposed when ByDim returns, which frees the connection for
                    // the next command.
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        rows.Add(new ExecutedQueryByDimRow
                        {
                            Name = S(rdr, nameCol),
                            QryEventName = S(rdr, "Qry_event_name"),
                            TotalCpuSec = D(rdr, "TotalCPU"),
                            Comment = S(rdr, "comment"),
                        });
                    return rows;
                }

                // The two calls are awaited one after the other because one SqlConnection cannot
                // run two commands at once; starting both before awaiting would fail.
                response.ByDb = await ByDim("EXP_QRY_BY_DB", "DB_Names");
                response.ByApp = await ByDim("EXP_QRY_BY_APP", "client_app_name");

                {
                    // Third report. Its block scopes cmd and rdr so that they are disposed as the
                    // block ends.
                    string sql = $"exec [usp_get_long_qry_graph_rpt] @JobID = @P_JobID, @FromDate = @P_From, @ToDate = @P_To, @DBName = {dbFilter}, @RptType = 'EXP_QRY_OVERALL_CNT_RPT_AT_SRVR_ANALYSIS';";
                    await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
                    cmd.Parameters.Add(new SqlParameter("@P_JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@P_From", fromDate);
                    cmd.Parameters.AddWithValue("@P_To", toDate);
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    // One row per duration range, with its id, label, CPU seconds and counts of
                    // index scans, absent-index findings and implicit conversions.
                    while (await rdr.ReadAsync())
                        response.ByRange.Add(new ExecutedQueryRangeRow
                        {
                            Id = S(rdr, "Id"),
                            Range = S(rdr, "_Range"),
                            CpuTimeSec = D(rdr, "CPU_Time_Sec"),
                            IndexScanFound = I(rdr, "INDEX_SCAN_Found"),
                            MissingIndexFound = I(rdr, "Missing_INDEX_Found"),
                            ImplicitConversionsFound = I(rdr, "IMPLICIT_CONVERSIONS_Found"),
                        });
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching executed queries report for JobID={JobId}", jobId); }
            // Lists assigned before a failure are kept in the returned response.
            return response;
        }

        /// <summary>
        /// Lists individual long-running query events for one duration bucket. It then marks which
        /// of them have a stored execution plan by matching against a second query.
        /// </summary>
        public async Task<List<QueryRangeDetailRow>> GetQueryRangeDetailAsync(string jobId, string range, DateTime fromDate, DateTime toDate, string? database, string? rangeId = null)
        {
            var rows = new List<QueryRangeDetailRow>();
            // A jobId that is not a GUID returns the empty list at once, without logging, unlike
            // the methods that rely on Guid.Parse.
            if (!Guid.TryParse(jobId, out var jid)) return rows;

            string qryRangeId = ResolveRangeId(range, rangeId);
            // Blank input, the all-databases value, "ALL" and "ALL_DATABASES" in any letter case
            // all map to "ALL"; anything else is trimmed, so " db1 " becomes "db1".
            string dbFilter = string.IsNullOrWhiteSpace(database) || database.Equals(AllDatabasesSentinel, StringComparison.OrdinalIgnoreCase)
                || database.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                || database.Equals("ALL_DATABASES", StringComparison.OrdinalIgnoreCase)
                    ? "ALL" : database.Trim();

            try
            {
                await using var cn = new SqlConnection(_cs);
                // The command is built before the connection opens. SqlClient only needs the
                // connection to be open when the command executes, which happens after the
                // OpenAsync call below.
                await using var cmd = new SqlCommand("[usp_get_long_running_qry_exEv]", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };
                cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = jid;
                // The window bounds are sent as nvarchar text in invariant yyyy-MM-dd HH:mm:ss.fff
                // form, so 14:05:09.75 becomes 14:05:09.750 regardless of the server's culture.
                cmd.Parameters.Add("@FromDatetime", SqlDbType.NVarChar, 100).Value =
                    fromDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                cmd.Parameters.Add("@EndDatetime", SqlDbType.NVarChar, 100).Value =
                    toDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                cmd.Parameters.Add("@database", SqlDbType.NVarChar, 4000).Value = dbFilter;
                cmd.Parameters.Add("@QRY_RANGE_ID", SqlDbType.NVarChar, 100).Value = qryRangeId;

                await cn.OpenAsync();
                await using (var rdr = await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        // Start and end times use the DT layout. The metric columns are kept as
                        // text through S, and the three finding columns become booleans through B.
                        rows.Add(new QueryRangeDetailRow
                        {
                            DatabaseName          = S(rdr, "_database_name"),
                            EventName             = S(rdr, "Qry_event_name"),
                            StartTime             = DT(rdr, "QueryCompletedStartDatetime"),
                            EndTime               = DT(rdr, "QueryCompletedEndDatetime"),
                            CpuTimeSec            = S(rdr, "CPU_Time_Sec"),
                            DurationSec           = S(rdr, "duration"),
                            PhysicalReadsMb       = S(rdr, "physical_reads_MB"),
                            LogicalReadsMb        = S(rdr, "logical_reads_MB"),
                            WritesMb              = S(rdr, "writes_MB"),
                            RowCount              = S(rdr, "row_count"),
                            ExecutedCount         = S(rdr, "Executed_Count"),
                            ClientAppName         = S(rdr, "client_app_name"),
                            ClientHostName        = S(rdr, "client_hostname"),
                            NtUserName            = S(rdr, "session_nt_username"),
                            UserName              = S(rdr, "username"),
                            SqlText               = S(rdr, "sql_text"),
                            Statement             = S(rdr, "_statement"),
                            ImplicitConversionFound = B(rdr, "IMPLICIT_CONVERSIONS_Found"),
                            IndexScanFound        = B(rdr, "INDEX_SCAN_Found"),
                            MissingIndexFound     = B(rdr, "Missing_INDEX_Found"),
                            PlanHandle            = S(rdr, "plan_handle")
                        });
                    }
                }

                // The plan lookup runs only when there are rows to mark, and only after the first
                // reader is closed.
                if (rows.Count > 0)
                {
                    // Selects rows for the job whose end or start time falls in the window and
                    // whose Query_plan is present and is not 'NA' or 'DISABLED'. These dates are
                    // typed DateTime parameters, unlike the text dates used by the procedure.
                    const string planSql = @"SELECT _database_name, plan_handle, IMPLICIT_CONVERSIONS_Found, INDEX_SCAN_Found, Missing_INDEX_Found
                        FROM Alert_LongRunningQuery_Monitoring_ExEv WITH (NOLOCK)
                        WHERE JobID = @JobID
                          AND (QueryCompletedEndDatetime BETWEEN @From AND @To OR QueryCompletedStartDatetime BETWEEN @From AND @To)
                          AND Query_plan IS NOT NULL AND Query_plan NOT IN (N'NA', N'DISABLED')";
                    await using var planCmd = new SqlCommand(planSql, cn) { CommandTimeout = 120 };
                    planCmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = jid;
                    planCmd.Parameters.Add("@From", SqlDbType.DateTime).Value = fromDate;
                    planCmd.Parameters.Add("@To", SqlDbType.DateTime).Value = toDate;

                    // Key set compared without regard to letter case. Each key is the database
                    // name, plan handle and three finding flags joined by "|".
                    var withPlan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    await using (var rdr = await planCmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                            withPlan.Add(S(rdr, "_database_name") + "|" + PlanKey(
                                S(rdr, "plan_handle"),
                                B(rdr, "IMPLICIT_CONVERSIONS_Found"),
                                B(rdr, "INDEX_SCAN_Found"),
                                B(rdr, "Missing_INDEX_Found")));
                    }

                    foreach (var row in rows)
                    {
                        // HasPlan is true only when the row has a handle and a planned row matches
                        // its database, handle and all three flags. A matching handle with
                        // different flags gives false.
                        row.HasPlan = !string.IsNullOrEmpty(row.PlanHandle)
                            && withPlan.Contains(row.DatabaseName + "|" + PlanKey(row.PlanHandle,
                                row.ImplicitConversionFound, row.IndexScanFound, row.MissingIndexFound));
                    }
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching query range detail for JobID={JobId}, Range={Range}, RangeId={RangeId}", jobId, range, qryRangeId); }
            // Failures are logged with the range text and the resolved range id. Rows read before
            // the error are still returned.
            return rows;
        }

        /// <summary>
        /// Joins the handle with bool.ToString values ("True" or "False"). The keys in the set and
        /// the lookups both come from this method, so their formats agree.
        /// </summary>
        private static string PlanKey(string planHandle, bool implicitConversion, bool indexScan, bool missingIndex) =>
            planHandle + "|" + implicitConversion + "|" + indexScan + "|" + missingIndex;

        /// <summary>
        /// Resolves a duration bucket id from "1" to "7", or "ALL". A valid numeric rangeId wins,
        /// then a numeric or text range, then "ALL".
        /// </summary>
        private static string ResolveRangeId(string? range, string? rangeId)
        {
            // rangeId counts only when it trims to an integer from 1 to 7. Values such as "9" or
            // "x" fall through to range.
            if (!string.IsNullOrWhiteSpace(rangeId) && int.TryParse(rangeId.Trim(), out var id) && id is >= 1 and <= 7)
                return id.ToString();
            if (!string.IsNullOrWhiteSpace(range))
            {
                string? r = range.Trim();
                // A range that trims to an integer from 1 to 7 is returned as that number.
                if (int.TryParse(r, out var n) && n is >= 1 and <= 7) return n.ToString();
                // Text labels are matched after lower-casing, with both "to" and "and" wordings
                // accepted, so "Between 5 And 10 Seconds" resolves to "3". Unrecognised text
                // resolves to "ALL".
                return r.ToLowerInvariant() switch
                {
                    "less than 3 seconds" or "1" => "1",
                    "between 3 to 5 seconds" or "between 3 and 5 seconds" or "2" => "2",
                    "between 5 to 10 seconds" or "between 5 and 10 seconds" or "3" => "3",
                    "between 10 to 30 seconds" or "between 10 and 30 seconds" or "4" => "4",
                    "between 30 to 60 seconds" or "between 30 and 60 seconds" or "5" => "5",
                    "between 1 to 5 minutes" or "between 1 minute to 5 minutes" or "6" => "6",
                    "more than 5 minutes" or "greater than 5 minutes" or "7" => "7",
                    _ => "ALL"
                };
            }
            // Null or blank input for both arguments resolves to "ALL".
            return "ALL";
        }

        /// <summary>
        /// IO variant of the database literal. Blank input or an exact, case-sensitive match of the
        /// all-databases value becomes 'ALL_DATABASES', and single quotes in other names are
        /// doubled.
        /// </summary>
        private static string BuildIoDbFilterLiteral(string? database)
        {
            string db = string.IsNullOrWhiteSpace(database) || database == AllDatabasesSentinel ? "ALL_DATABASES" : database!;
            return "'" + db.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Runs five IO report types from one procedure and assigns each result list to the
        /// response in turn.
        /// </summary>
        public async Task<IoStatsResponse> GetIoStatsAsync(string jobId, DateTime fromDate, DateTime toDate, string? database)
        {
            var response = new IoStatsResponse();
            string dbFilter = BuildIoDbFilterLiteral(database);
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // Generic local function sharing the connection, job id, dates and literal. The
                // caller's map turns each row into the report-specific row type.
                async Task<List<T>> Run<T>(string rptType, Func<SqlDataReader, T> map)
                {
                    var rows = new List<T>();
                    string sql = $"exec [usp_get_IO_Stats] @JobID = @P_JobID, @FromDate = @P_From, @ToDate = @P_To, @RptType = '{rptType}', @DBName = {dbFilter};";
                    await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
                    cmd.Parameters.Add(new SqlParameter("@P_JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmd.Parameters.AddWithValue("@P_From", fromDate);
                    cmd.Parameters.AddWithValue("@P_To", toDate);
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync()) rows.Add(map(rdr));
                    return rows;
                }

                // Each call is awaited before the next starts on the shared connection. A failure
                // part-way leaves the later lists at their initial values and keeps the ones
                // already assigned.
                response.OverallByDb = await Run("OVERALL", rdr => new IoOverallRow { DbName = S(rdr, "DB_Name"), TotalReadWriteMb = D(rdr, "TotalReadWrite") });
                response.ByLogicalFile = await Run("READ_WRITE_BY_LOGICALFILE", rdr => new IoLogicalFileRow { LogicalName = S(rdr, "Logical_Name"), ReadMb = D(rdr, "Read_MB"), WriteMb = D(rdr, "Write_MB") });
                response.ReadTrendByDb = await Run("READ_TREND_BY_DBNAME", rdr => new IoTrendRow { Date = S(rdr, "dates"), DbName = S(rdr, "DB_Name"), ReadMb = D(rdr, "ReadData_MB"), WriteMb = D(rdr, "WriteData_MB") });
                response.LatencyHourly = await Run("DISK_LATENCY_HOURLY_BASIS_DB_WISE", rdr => new IoLatencyHourlyRow { DbName = S(rdr, "DB_Name"), AvgReadLatencyMs = D(rdr, "Average_Read_latency"), AvgWriteLatencyMs = D(rdr, "Average_Write_latency"), AvgTotalLatencyMs = D(rdr, "Average_Total_Latency"), CreateDateTime = S(rdr, "CreateDateTime") });
                response.LatencyLatest = await Run("DISK_LATENCY_LATEST_DB_LOGICAL_FILE_WISE", rdr => new IoLatencyLatestRow { DbName = S(rdr, "DB_Name"), LogicalName = S(rdr, "Logical_Name"), PhysicalFileLocName = S(rdr, "PhysicalFileLoc_Name"), AvgReadLatencyMs = D(rdr, "Average_Read_latency"), AvgWriteLatencyMs = D(rdr, "Average_Write_latency"), AvgTotalLatencyMs = D(rdr, "Average_Total_Latency"), CreateDateTime = S(rdr, "CreateDateTime") });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching IO stats report for JobID={JobId}", jobId); }
            // Returned after logging even if some report types failed.
            return response;
        }
    }
}
