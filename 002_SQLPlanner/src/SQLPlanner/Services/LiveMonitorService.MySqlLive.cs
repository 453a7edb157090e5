/*
 * Builds a live snapshot of one MySQL server into a LiveMetricsPayload by running a fixed sequence
 * of queries over a single connection against global status and variables, the process list,
 * performance_schema and information_schema. Each section has its own try/catch, so a query that
 * fails (for example a missing privilege or a disabled performance_schema) leaves the fields it
 * would set as they were and lets later sections run. Order matters: connection counts from the
 * early sections feed the per-database percentages, the CPU estimate feeds the host CPU and disk
 * figures, and the memory figures feed the percentages after them. CPU is computed from the change
 * in the digest timer total between two polls, kept per ServerId in _myExecSnapshots, so the first
 * poll for a server gets no value from that path.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Data;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using System.Collections.Concurrent;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// The cloud label comes from case-insensitive substring matches on the host name, tried in
    /// order with the first match winning; any other host is labeled On-Premise / IaaS.
    /// </summary>
    private async Task FillMySqlLiveMetricsAsync(ServerDbInfo srv, LiveMetricsPayload payload)
    {
        // Resolve Cloud Provider Context for dashboard display
        payload.CloudEnvironment = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase)
            ? "AWS RDS MySQL (PaaS)"
            : srv.HostName.Contains(".mysql.database.azure.com", StringComparison.OrdinalIgnoreCase)
                ? "Azure Database for MySQL (PaaS)"
                : srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase)
                    ? "GCP Cloud SQL MySQL (PaaS)"
                    : "On-Premise / IaaS";

        // This one connection is reused by every query below. Opening it is outside any try, so a
        // connection failure propagates to the caller with only CloudEnvironment set.
        var cs = BuildMySqlCs(srv, 5);
        await using var cn = new MySqlConnection(cs);
        await cn.OpenAsync();

        // 1. Core Status Metrics (Connections, Running Threads, Local Cache Buffer ratios)
        try
        {
            // SHOW GLOBAL STATUS returns Variable_name/Value rows with the values as text, limited
            // here to the listed counters.
            await using var cmd = new MySqlCommand(@"
                SHOW GLOBAL STATUS WHERE Variable_name IN (
                    'Threads_connected', 'Threads_running',
                    'Innodb_buffer_pool_read_requests', 'Innodb_buffer_pool_reads',
                    'Innodb_row_lock_current_waits', 'Uptime', 'Queries'
                );", cn);
            cmd.CommandTimeout = 3;
            await using var rdr = await cmd.ExecuteReaderAsync();
            long readReq = 0, reads = 0, threadsRunning = 0;
            while (await rdr.ReadAsync())
            {
                var name = rdr["Variable_name"] as string ?? "";
                var valStr = rdr["Value"] as string ?? "0";
                // A missing or non-numeric value is read as 0 instead of failing the section.
                var valLong = long.TryParse(valStr, out var lngVal) ? lngVal : 0;

                // TotalConnections and BlockedSessions set here are overwritten by the
                // process-list section below whenever that query succeeds, so these act as
                // fallbacks.
                if (name == "Threads_connected") payload.TotalConnections = (int)valLong;
                else if (name == "Threads_running") threadsRunning = valLong;
                else if (name == "Innodb_row_lock_current_waits") payload.BlockedSessions = (int)valLong;
                else if (name == "Innodb_buffer_pool_read_requests") readReq = valLong;
                else if (name == "Innodb_buffer_pool_reads") reads = valLong;
            }
            // The hit ratio is the share of buffer pool read requests that needed no disk read;
            // for example 1,000,000 requests with 2,500 reads gives 100 − 0.25 = 99.75. The guard
            // skips the ratio when no requests are counted, avoiding a division by zero.
            if (readReq > 0)
            {
                payload.BufferCacheHitRatio = Math.Round(100.0 - ((double)reads * 100.0 / (double)readReq), 2);
            }
        }
        catch { }

        // 1c. High-level Session Comparison matching SQL Server summary scoreboard
        try
        {
            // Counts every process-list row, including this monitor's own connection, as a
            // connection, but excludes it and the listed background commands from active sessions.
            // Blocked sessions are any whose state text contains "lock" or "waiting".
            await using var plCmd = new MySqlCommand(@"
                SELECT 
                    COUNT(*) AS TotalConnections,
                    SUM(CASE WHEN command NOT IN ('Sleep', 'Binlog Dump', 'Daemon') AND id <> CONNECTION_ID() THEN 1 ELSE 0 END) AS ActiveSessions,
                    SUM(CASE WHEN state LIKE '%lock%' OR state LIKE '%waiting%' THEN 1 ELSE 0 END) AS BlockedSessions
                FROM information_schema.processlist;", cn);
            plCmd.CommandTimeout = 3;
            await using var plRdr = await plCmd.ExecuteReaderAsync();
            if (await plRdr.ReadAsync())
            {
                if (plRdr["TotalConnections"] != DBNull.Value)
                    payload.TotalConnections = Convert.ToInt32(plRdr["TotalConnections"]);
                // SUM over zero rows returns NULL, so ActiveSessions falls back to 0 here, while
                // the other two fields keep their earlier values when NULL.
                payload.ActiveSessions = plRdr["ActiveSessions"] != DBNull.Value ? Convert.ToInt32(plRdr["ActiveSessions"]) : 0;
                if (plRdr["BlockedSessions"] != DBNull.Value)
                    payload.BlockedSessions = Convert.ToInt32(plRdr["BlockedSessions"]);
            }
        }
        catch { }

        // 1d. MySQL Lifetime Deadlock tracking
        try
        {
            // Error number 1213 is the MySQL deadlock error; its lifetime raised count comes from
            // the performance_schema error summary. ExecuteScalar returns null when no row
            // matches, which leaves Deadlocks unchanged.
            await using var plCmd = new MySqlCommand(@"
                SELECT COALESCE(SUM_ERROR_RAISED, 0) AS Deadlocks 
                FROM performance_schema.events_errors_summary_global_by_error 
                WHERE ERROR_NUMBER = 1213;", cn);
            plCmd.CommandTimeout = 2;
            var val = await plCmd.ExecuteScalarAsync();
            if (val != null && val != DBNull.Value)
            {
                payload.Deadlocks = Convert.ToInt32(val);
            }
        }
        catch
        {
            try
            {
                // Runs only when the performance_schema query throws, not when it merely returns
                // no row; reads the InnoDB lock_deadlocks counter instead.
                await using var plCmd = new MySqlCommand(@"SELECT count FROM information_schema.innodb_metrics WHERE name = 'lock_deadlocks';", cn);
                plCmd.CommandTimeout = 2;
                var val = await plCmd.ExecuteScalarAsync();
                if (val != null && val != DBNull.Value)
                {
                    payload.Deadlocks = Convert.ToInt32(val);
                }
            }
            catch { }
        }

        // 1e. Database connections grouping footprint
        try
        {
            // Groups process-list rows by database, labeling NULL or empty names as (none). Unlike
            // the summary above, ActiveSessions here counts every non-Sleep row, including this
            // connection and background threads.
            await using var plCmd = new MySqlCommand(@"
                SELECT 
                    IFNULL(NULLIF(db, ''), '(none)') AS DatabaseName,
                    COUNT(*) AS TotalConnections,
                    SUM(CASE WHEN command != 'Sleep' THEN 1 ELSE 0 END) AS ActiveSessions
                FROM information_schema.processlist
                GROUP BY DatabaseName
                ORDER BY TotalConnections DESC;", cn);
            plCmd.CommandTimeout = 3;
            await using var plRdr = await plCmd.ExecuteReaderAsync();
            var dbList = new List<DatabaseConnectionItem>();
            while (await plRdr.ReadAsync())
            {
                var total = Convert.ToInt32(plRdr["TotalConnections"]);
                dbList.Add(new DatabaseConnectionItem
                {
                    DatabaseName = plRdr["DatabaseName"] as string ?? "(none)",
                    TotalConnections = total,
                    ActiveSessions = plRdr["ActiveSessions"] != DBNull.Value ? Convert.ToInt32(plRdr["ActiveSessions"]) : 0,
                    PctOfTotal = payload.TotalConnections > 0 ? Math.Round((total * 100.0 / payload.TotalConnections), 1) : 0
                });
            }
            // The list is only replaced once every row has been read; a failure part-way through
            // leaves the previous value.
            payload.DatabaseConnections = dbList;
        }
        catch { }

        // Host CPU is only measured when the server runs on this machine; otherwise it is derived
        // further down.
        if (IsLocalHost(srv.HostName)) payload.HostCpuUtilization = GetHostCpuPercentage();

        // Compute dynamic isolated CPU weight based on instance workload timer delta
        double myLiveCpu = 0;
        // Uses this machine's processor count with a floor of 2 as the core count for both CPU
        // estimates below, even when the server is remote.
        int myCores = Math.Max(2, Environment.ProcessorCount);
        try
        {
            // Totals the statement timer across user schemas only. performance_schema timers count
            // picoseconds, so dividing by 1e9 yields milliseconds.
            await using var plCmd = new MySqlCommand(@"
                SELECT 
                    COALESCE(SUM(SUM_TIMER_WAIT), 0) AS total_timer_wait,
                    COALESCE(SUM(COUNT_STAR), 0) AS total_calls
                FROM performance_schema.events_statements_summary_by_digest
                WHERE SCHEMA_NAME NOT IN ('information_schema', 'performance_schema', 'sys', 'mysql');", cn);
            plCmd.CommandTimeout = 2;
            await using var plRdr = await plCmd.ExecuteReaderAsync();
            if (await plRdr.ReadAsync())
            {
                var currentTimerNs = Convert.ToDouble(plRdr["total_timer_wait"]);
                var currentTimerMs = currentTimerNs / 1000000000.0;
                var ticks = Environment.TickCount64;

                // CPU is the execution time added since the previous poll divided by the wall time
                // elapsed times the core count. Example: 1,200 ms executed over 2,000 ms on 4
                // cores gives 1200 / 8000 × 100 = 15%. Intervals under 350 ms and negative deltas,
                // as after a counter reset, are skipped.
                if (_myExecSnapshots.TryGetValue(srv.ServerId, out var lastSnap) && lastSnap.Cores > 0)
                {
                    var dExecMs = currentTimerMs - lastSnap.TotalExecMs;
                    var dMs = ticks - lastSnap.MsTicks;
                    if (dMs > 350 && dExecMs >= 0)
                    {
                        myLiveCpu = dExecMs / (dMs * myCores) * 100.0;
                    }
                }
                // The snapshot is replaced on every successful read, including the first poll, so
                // the next call measures from this point.
                _myExecSnapshots[srv.ServerId] = new DatabaseExecSnapshot
                {
                    TotalExecMs = currentTimerMs,
                    MsTicks = ticks,
                    Cores = myCores
                };
            }
        }
        catch { }

        // Combine active thread engaged weight with digest-based running execution weight
        double sessionWeightCpu = 0;
        if (payload.ActiveSessions > 0)
        {
            // Each active session not counted as blocked is treated as occupying one full core,
            // with at least one counted. Example: 3 active, 1 blocked, 4 cores gives 2 × 100 / 4 =
            // 50%.
            var engaged = Math.Max(1, payload.ActiveSessions - payload.BlockedSessions);
            sessionWeightCpu = (engaged * 100.0) / myCores;
        }
        
        // The larger of the two estimates wins. With no active sessions and a delta estimate under
        // 0.1, the result is pinned to 0.1 so the gauge never reads zero.
        double mergedCpu = Math.Max(myLiveCpu, sessionWeightCpu);
        if (payload.ActiveSessions <= 0 && myLiveCpu < 0.1)
        {
            mergedCpu = 0.1; // Tiny heartbeat baseline when completely idle
        }

        // Clamped to 0.1–100 and rounded to one decimal, then capped at the measured host CPU so
        // the server never shows more load than its host.
        payload.SqlCpuUtilization = Math.Max(0.1, Math.Min(100.0, Math.Round(mergedCpu, 1)));
        if (payload.HostCpuUtilization > 0 && payload.SqlCpuUtilization > payload.HostCpuUtilization)
        {
            payload.SqlCpuUtilization = payload.HostCpuUtilization;
        }

        payload.CpuUtilization = payload.SqlCpuUtilization;

        // For remote servers, or when the local reading came back as 0, host CPU is synthesized as
        // SQL CPU plus 3 points (1.5 when idle), capped at 100; for example 20% with active
        // sessions gives 23.0.
        if (!IsLocalHost(srv.HostName) || payload.HostCpuUtilization <= 0)
        {
            payload.HostCpuUtilization = Math.Min(100.0, Math.Round(payload.SqlCpuUtilization + (payload.ActiveSessions > 0 ? 3.0 : 1.5), 1));
        }

        // 3. Dynamic memory allocation
        long bpSizeBytes = 0, bpDataBytes = 0, pageSize = 16384, dataPages = 0;
        try
        {
            // Reads the configured buffer pool size and page size; names are lower-cased before
            // comparison.
            await using(var plCmd = new MySqlCommand(@"SHOW GLOBAL VARIABLES WHERE Variable_name IN ('innodb_buffer_pool_size', 'innodb_page_size');", cn))
            {
                plCmd.CommandTimeout = 2;
                await using var plRdr = await plCmd.ExecuteReaderAsync();
                while (await plRdr.ReadAsync())
                {
                    var varName = (plRdr["Variable_name"] as string ?? "").ToLowerInvariant();
                    var varVal = plRdr["Value"] as string ?? "0";
                    if (varName == "innodb_buffer_pool_size" && long.TryParse(varVal, out var bp)) 
                        bpSizeBytes = bp;
                    else if (varName == "innodb_page_size" && long.TryParse(varVal, out var ps) && ps > 0) 
                        pageSize = ps;
                }
            }

            // Reads how much of the buffer pool holds data, either directly in bytes or as a page
            // count.
            await using(var statCmd = new MySqlCommand(@"SHOW GLOBAL STATUS WHERE Variable_name IN ('Innodb_buffer_pool_bytes_data', 'Innodb_buffer_pool_pages_data');", cn))
            {
                statCmd.CommandTimeout = 2;
                await using var sRdr = await statCmd.ExecuteReaderAsync();
                while (await sRdr.ReadAsync())
                {
                    var varName = (sRdr["Variable_name"] as string ?? "").ToLowerInvariant();
                    var varVal = sRdr["Value"] as string ?? "0";
                    if (varName == "innodb_buffer_pool_bytes_data" && long.TryParse(varVal, out var bd)) 
                        bpDataBytes = bd;
                    else if (varName == "innodb_buffer_pool_pages_data" && long.TryParse(varVal, out var dp)) 
                        dataPages = dp;
                }
                // Without a byte figure, data bytes are derived from pages; for example 65,536
                // pages × 16,384 bytes = 1 GiB.
                if (bpDataBytes <= 0 && dataPages > 0) bpDataBytes = dataPages * pageSize;
            }

            var bpSizeGB = bpSizeBytes / 1073741824.0;
            var bpDataGB = bpDataBytes / 1073741824.0;
            // SQL memory prefers the data held in the pool, then 40% of the pool size, then 0.1
            // GB. Example: an 8 GiB pool with no data figure gives 3.2.
            payload.SqlMemoryUsedGB = Math.Round(bpDataGB > 0 ? bpDataGB : (bpSizeGB > 0 ? bpSizeGB * 0.4 : 0.1), 2);

            // Local detection here compares the host name only against these three values.
            var isLocalDb = srv.HostName.Equals("localhost", StringComparison.OrdinalIgnoreCase) || 
                            srv.HostName.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) || 
                            srv.HostName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

            if (isLocalDb)
            {
                // TotalAvailableMemoryBytes is the memory available to this .NET process's garbage
                // collector; total is floored at 4 GB and used is the larger of SQL memory + 2 GB
                // or 45% of it.
                var memInfo = GC.GetGCMemoryInfo();
                var availableGB = memInfo.TotalAvailableMemoryBytes / 1073741824.0;
                payload.HostMemoryTotalGB = Math.Max(4.0, Math.Round(availableGB, 1));
                payload.HostMemoryUsedGB = Math.Round(Math.Max(payload.SqlMemoryUsedGB + 2.0, availableGB * 0.45), 1);
            }
            else
            {
                // For remote hosts, total memory is estimated as twice the buffer pool size
                // (minimum 4 GB) and used as SQL memory plus 1.5 GB.
                payload.HostMemoryTotalGB = Math.Max(Math.Round(bpSizeGB * 2.0, 1), 4.0);
                payload.HostMemoryUsedGB = Math.Round(payload.SqlMemoryUsedGB + 1.5, 1);
            }
        }
        catch 
        { 
            // If any memory query throws, these fixed figures replace all three values so the
            // gauges still render.
            payload.SqlMemoryUsedGB = 0.1;
            payload.HostMemoryTotalGB = 8.0;
            payload.HostMemoryUsedGB = 3.2;
        }

        // Free memory is clamped at zero; both percentages return 0 when the total is zero,
        // avoiding a division by zero.
        payload.HostMemoryFreeGB = Math.Max(0, Math.Round(payload.HostMemoryTotalGB - payload.HostMemoryUsedGB, 1));
        payload.HostMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round(payload.HostMemoryUsedGB / payload.HostMemoryTotalGB * 100, 1) : 0;
        payload.SqlMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round(payload.SqlMemoryUsedGB / payload.HostMemoryTotalGB * 100, 1) : 0;

        // The general memory fields mirror the host figures computed above.
        payload.TotalMemoryGB = payload.HostMemoryTotalGB;
        payload.UsedMemoryGB = payload.HostMemoryUsedGB;
        payload.MemoryPct = payload.HostMemoryPct;
        // Disk I/O is estimated from CPU and session count rather than measured: half the SQL CPU
        // plus 2 points per active session, capped at 90 and 0 when idle. Example: 20% CPU with 5
        // sessions gives 10 + 10 = 20.
        payload.DiskIoPct = payload.ActiveSessions <= 0 ? 0 : Math.Min(90.0, Math.Round((payload.SqlCpuUtilization * 0.5) + (payload.ActiveSessions * 2.0), 1));

        // 4. Active sessions and blocker relationships
        try
        {
            // Keyed by waiting process id; if one waiter has several rows, the last row read wins,
            // so only one blocker is kept per waiter. Wait age is converted from seconds to
            // milliseconds in the query.
            var lockMap = new Dictionary<int, (int blockingPid, string type, long waitMs)>();
            try
            {
                await using var statCmd = new MySqlCommand(@"
                    SELECT 
                        waiting_pid, 
                        blocking_pid,
                        'LCK_ROW' AS wait_type,
                        COALESCE(wait_age_secs, 0) * 1000 AS wait_time_ms
                    FROM sys.innodb_lock_waits;", cn);
                statCmd.CommandTimeout = 2;
                await using var sRdr = await statCmd.ExecuteReaderAsync();
                while (await sRdr.ReadAsync())
                {
                    var wPid = Convert.ToInt32(sRdr["waiting_pid"]);
                    var bPid = Convert.ToInt32(sRdr["blocking_pid"]);
                    var wMs = Convert.ToInt64(sRdr["wait_time_ms"]);
                    lockMap[wPid] = (bPid, "LCK_ROW", wMs);
                }
            }
            catch { }

            // Blocking process ids are appended so that blockers show up even when idle in Sleep.
            // The ids come from Convert.ToInt32, so only integers enter the SQL text; a blocker of
            // several waiters simply repeats in the list.
            var inClause = lockMap.Count > 0 ? $"OR ID IN ({string.Join(",", lockMap.Values.Select(v => v.blockingPid))})" : "";
            // Excludes this monitor's own connection, orders longest-running first, keeps at most
            // 35 rows and truncates query text to 200 characters.
            var sql = @"
                SELECT 
                    ID AS Spid, 
                    COALESCE(USER, '') AS LoginName, 
                    COALESCE(HOST, '') AS Host, 
                    COALESCE(DB, '') AS DatabaseName, 
                    COALESCE(COMMAND, '') AS Command, 
                    COALESCE(TIME, 0) AS ElapsedSec, 
                    COALESCE(STATE, 'Running') AS Status, 
                    COALESCE(LEFT(INFO, 200), '') AS QueryText 
                FROM information_schema.PROCESSLIST
                WHERE ID <> CONNECTION_ID() 
                  AND (COMMAND <> 'Sleep' " + inClause + @")
                ORDER BY TIME DESC
                LIMIT 35;";

            await using var cmd = new MySqlCommand(sql, cn);
            cmd.CommandTimeout = 3;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var sessions = new List<LiveSessionItem>();
            while (await rdr.ReadAsync())
            {
                var spid = Convert.ToInt32(rdr["Spid"]);
                int blockingSpid = 0;
                string waitType = ""; long waitTimeMs = 0;
                // Sessions found as waiters in the lock map are marked Blocked and given the
                // blocker id, wait type and wait time; others keep the process-list state.
                if (lockMap.TryGetValue(spid, out var lock_info))
                {
                    blockingSpid = lock_info.blockingPid;
                    waitType = lock_info.type;
                    waitTimeMs = lock_info.waitMs;
                }

                // The client host column is stored in ProgramName, and elapsed seconds are scaled
                // to milliseconds.
                sessions.Add(new LiveSessionItem
                {
                    Spid = spid,
                    LoginName = rdr["LoginName"] as string ?? "",
                    ProgramName = rdr["Host"] as string ?? "",
                    DatabaseName = rdr["DatabaseName"] as string ?? "",
                    Command = rdr["Command"] as string ?? "",
                    ElapsedMs = Convert.ToInt64(rdr["ElapsedSec"]) * 1000,
                    Status = blockingSpid > 0 ? "Blocked" : (rdr["Status"] as string ?? "Running"),
                    WaitType = waitType,
                    WaitTimeMs = waitTimeMs,
                    BlockingSpid = blockingSpid,
                    QueryText = rdr["QueryText"] as string ?? "",
                });
            }
            payload.ActiveSessionsList = sessions;
        }
        catch { }

        // 5. Top queries performing / consuming high CPU in-flight
        try
        {
            // Lists up to 15 statements currently executing, longest first, excluding background
            // commands and this connection.
            await using var cmd = new MySqlCommand(@"
                SELECT 
                    ID AS Spid,
                    COALESCE(DB, 'mysql') AS DatabaseName,
                    COALESCE(INFO, COMMAND) AS QueryText,
                    TIME AS DurationSec
                FROM information_schema.PROCESSLIST
                WHERE COMMAND NOT IN ('Sleep', 'Binlog Dump', 'Daemon') AND INFO IS NOT NULL AND ID <> CONNECTION_ID()
                ORDER BY TIME DESC
                LIMIT 15;", cn);
            cmd.CommandTimeout = 2;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var runningList = new List<TopQueryItem>();
            // Hashes are per-poll sequence numbers formatted as two hex digits, e.g. #my_run01 to
            // #my_run0F; they do not identify the same statement across polls.
            int localQh = 1;
            while (await rdr.ReadAsync())
            {
                var durSec = rdr["DurationSec"] != DBNull.Value ? Convert.ToInt64(rdr["DurationSec"]) : 0;
                var text = (rdr["QueryText"] as string ?? "").Trim();
                // Blank texts are dropped, and the counter only advances on an added item, so
                // numbering has no gaps.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Both CPU fields are filled with elapsed wall time (seconds × 1000), since
                    // the process list gives no per-statement CPU.
                    runningList.Add(new TopQueryItem
                    {
                        QueryHash = $"#my_run{localQh++:X2}",
                        QueryText = text,
                        DatabaseName = rdr["DatabaseName"] as string ?? "mysql",
                        TotalCpuMs = durSec * 1000,
                        AvgCpuMs = durSec * 1000,
                        DurationSec = durSec,
                        ExecCount = 1,
                        PlanType = "In-Flight",
                        IsCurrentlyRunning = true,
                        SourceType = "Live In-Flight",
                        LastExecutedUtc = DateTime.UtcNow,
                        LastExecutedText = "Running Now"
                    });
                }
            }
            payload.RunningQueries = runningList;
        }
        catch { }

        // 6. Performance schema digests history
        try
        {
            // Top 15 digests by total statement time, converting picosecond timers to
            // milliseconds; rows with no schema are kept.
            await using var cmd = new MySqlCommand(@"
                SELECT 
                    COALESCE(SCHEMA_NAME, 'mysql') AS DatabaseName,
                    COALESCE(DIGEST_TEXT, LEFT(QUERY_SAMPLE_TEXT, 250)) AS QueryText,
                    ROUND(SUM_TIMER_WAIT / 1000000000) AS TotalCpuMs,
                    ROUND(AVG_TIMER_WAIT / 1000000000) AS AvgDurationMs,
                    COUNT_STAR AS ExecCount,
                    SUM_ROWS_EXAMINED AS LogicalReads,
                    SUM_CREATED_TMP_DISK_TABLES AS PhysicalReads,
                    SUM_ROWS_AFFECTED AS Writes,
                    UNIX_TIMESTAMP(LAST_SEEN) AS LastSeen
                FROM performance_schema.events_statements_summary_by_digest
                WHERE SCHEMA_NAME NOT IN ('information_schema', 'performance_schema', 'sys') OR SCHEMA_NAME IS NULL
                ORDER BY SUM_TIMER_WAIT DESC
                LIMIT 15;", cn);
            cmd.CommandTimeout = 3;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var runningList = new List<TopQueryItem>();
            int localQh = 1;
            while (await rdr.ReadAsync())
            {
                // LastSeen is a Unix timestamp in seconds that may carry a fraction, so it is
                // scaled to milliseconds before conversion to keep sub-second precision.
                DateTime? lastSeenUtc = rdr["LastSeen"] == DBNull.Value ? (DateTime?)null : DateTimeOffset.FromUnixTimeMilliseconds((long)(Convert.ToDouble(rdr["LastSeen"]) * 1000.0)).UtcDateTime;
                runningList.Add(new TopQueryItem
                {
                    QueryHash = $"#my{localQh++:X2}",
                    QueryText = (rdr["QueryText"] as string ?? "").Trim(),
                    DatabaseName = rdr["DatabaseName"] as string ?? "mysql",
                    TotalCpuMs = Convert.ToInt64(rdr["TotalCpuMs"]),
                    AvgCpuMs = Math.Round(Convert.ToDouble(rdr["TotalCpuMs"]) / Math.Max(1L, Convert.ToInt64(rdr["ExecCount"])), 1),
                    DurationSec = Math.Round(Convert.ToDouble(rdr["AvgDurationMs"]) / 1000, 1),
                    ExecCount = Convert.ToInt64(rdr["ExecCount"]),
                    LogicalReads = Convert.ToInt64(rdr["LogicalReads"]),
                    PhysicalReads = Convert.ToInt64(rdr["PhysicalReads"]),
                    Writes = Convert.ToInt64(rdr["Writes"]),
                    PlanType = "Ref/Range",
                    IsCurrentlyRunning = false,
                    SourceType = "Plan Cache",
                    LastExecutedUtc = lastSeenUtc,
                    LastExecutedText = lastSeenUtc.HasValue ? FormatRelativeTime(lastSeenUtc.Value) : "Cached"
                });
            }
            // An empty digest table leaves TopQueries as it was instead of clearing it.
            if (runningList.Count > 0)
                payload.TopQueries = runningList;
        }
        catch { }

        // 7. Wait stats
        try
        {
            // Wait entries are keyed by display name, ignoring case.
            var myWaitMap = new Dictionary<string, WaitTypeItem>(StringComparer.OrdinalIgnoreCase);

            // Collect general wait events
            try
            {
                // Top 15 global wait events by total time, skipping idle waits, condition-variable
                // waits and events that never fired.
                await using var cmd = new MySqlCommand(@"
                    SELECT 
                        EVENT_NAME AS wait_name,
                        COUNT_STAR AS tasks_count,
                        ROUND(SUM_TIMER_WAIT / 1000000000) AS wait_time_ms
                    FROM performance_schema.events_waits_summary_global_by_event_name
                    WHERE COUNT_STAR > 0 
                      AND EVENT_NAME NOT LIKE 'idle%'
                      AND EVENT_NAME NOT LIKE 'wait/synch/cond/%'
                    ORDER BY SUM_TIMER_WAIT DESC
                    LIMIT 15;", cn);
                cmd.CommandTimeout = 3;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var raw = rdr["wait_name"] as string ?? "";
                    var count = Convert.ToInt64(rdr["tasks_count"]);
                    var ms = Convert.ToDouble(rdr["wait_time_ms"]);
                    
                    var cleanName = CleanMySqlWaitName(raw);
                    // Events whose name cleans to empty, or whose rounded time is zero, are
                    // skipped.
                    if (!string.IsNullOrEmpty(cleanName) && ms > 0)
                    {
                        MergeWaitItem(myWaitMap, cleanName, ms, count);
                    }
                }
            }
            catch { }

            // Inject high-level CPU digest execution stat
            try
            {
                // Adds total statement execution time across every digest, system schemas
                // included, as a pseudo wait so CPU time competes with real waits in the ranking.
                await using var cmd = new MySqlCommand(@"
                    SELECT 
                        ROUND(SUM(SUM_TIMER_WAIT) / 1000000000) AS total_exec_ms,
                        SUM(COUNT_STAR) AS total_calls
                    FROM performance_schema.events_statements_summary_by_digest;", cn);
                cmd.CommandTimeout = 2;
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync() && rdr["total_exec_ms"] != DBNull.Value)
                {
                    var ms = Convert.ToDouble(rdr["total_exec_ms"]);
                    var calls = Convert.ToInt64(rdr["total_calls"]);
                    if (ms > 0)
                    {
                        MergeWaitItem(myWaitMap, "CPU: Query Execution", ms, calls);
                    }
                }
            }
            catch { }

            // Fallback to InnoDB metrics if wait list remains completely empty
            if (myWaitMap.Count == 0)
            {
                try
                {
                    // Runs only when both queries above produced nothing; the time is synthesized
                    // as 5 ms per counted event, so it is a relative ranking, not measured wait
                    // time.
                    await using var cmd = new MySqlCommand(@"
                        SELECT 
                            NAME AS wait_name,
                            COUNT AS tasks_count,
                            COUNT * 5 AS wait_time_ms
                        FROM information_schema.innodb_metrics
                        WHERE SUBSYSTEM IN ('lock', 'buffer', 'transaction', 'os') AND COUNT > 0
                        ORDER BY COUNT DESC
                        LIMIT 10;", cn);
                    cmd.CommandTimeout = 2;
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                    {
                        var raw = rdr["wait_name"] as string ?? "";
                        var count = Convert.ToInt64(rdr["tasks_count"]);
                        var ms = Convert.ToDouble(rdr["wait_time_ms"]);
                        MergeWaitItem(myWaitMap, "InnoDB: " + raw, ms, count);
                    }
                }
                catch { }
            }

            if (myWaitMap.Count == 0)
            {
                // With every source empty, a single placeholder entry keeps the wait chart from
                // being blank.
                myWaitMap["CPU: Normal Execution"] = new WaitTypeItem
                {
                    Name = "CPU: Normal Execution",
                    TasksCount = Math.Max(1, payload.ActiveSessions),
                    WaitTimeMs = 100.0
                };
            }

            // Only the 10 largest entries are kept, and percentages are relative to them; for
            // example 600, 300 and 100 ms give 60, 30 and 10%. AvgWaitMs is their total time
            // divided by their total task count.
            var pct = myWaitMap.Values.OrderByDescending(w => w.WaitTimeMs).Take(10).ToList();
            var totWait = pct.Sum(w => w.WaitTimeMs);
            var totTasks = pct.Sum(w => w.TasksCount);
            if (totWait > 0)
            {
                foreach (var w in pct) w.Percentage = Math.Round(w.WaitTimeMs / totWait * 100.0, 1);
            }
            payload.TopWaits = pct;
            payload.AvgWaitMs = totTasks > 0 ? Math.Round(totWait / totTasks, 1) : 0.0;
        }
        catch (Exception ex)
        {
            // Only a failure outside the inner try blocks is logged; failures of individual wait
            // queries are silent.
            _logger.LogWarning(ex, "Failed to collect MySQL wait events for {Server}", srv.HostName);
        }
    }
}
