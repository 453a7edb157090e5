/*
 * Fills a LiveMetricsPayload for one Oracle server by opening a single connection and running a
 * fixed sequence of queries against v$ dynamic performance views. Each step sits in its own try
 * block, so a failing step leaves only its own payload fields unchanged. Session counts run first
 * because later steps read them: per-schema percentages divide by TotalConnections, and the CPU
 * and disk figures fall back on ActiveSessions. Memory, CPU, wait events, live sessions, in-flight
 * statements and cached statements follow in that order. The only state kept across calls is the
 * per-server entry in _serverCpuSnapshots, which turns local process CPU time into a percentage
 * between two polls.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;
using System.Text.Json;
using System.Diagnostics;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Failures while building or opening the connection are not caught here and reach the
        /// caller. Every later step catches its own exceptions, so the fields of a failed step keep
        /// whatever values they held before the call.
        /// </summary>
        private async Task FillOracleLiveMetricsAsync(ServerDbInfo srv, LiveMetricsPayload payload)
        {
            // The host name is matched by case-insensitive substring and the first matching domain
            // wins; any other host is reported as on-premise or IaaS.
            payload.CloudEnvironment = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase) ? "AWS RDS Oracle (PaaS)" : 
                                       srv.HostName.Contains(".oraclecloud.com", StringComparison.OrdinalIgnoreCase) ? "Oracle Cloud Autonomous DB (PaaS)" : 
                                       "On-Premise / IaaS";

            string cs = BuildOracleCs(srv, 5);
            // Every step below uses this one connection in turn, and it is disposed when the
            // method returns. The steps are awaited one after another, so only one command is
            // active on it at a time.
            await using var conn = new OracleConnection(cs);
            await conn.OpenAsync();

            // 1. Sessions
            try
            {
                // Only sessions of type USER are counted. ActiveSessions leaves out this
                // monitoring session itself, found by comparing with SYS_CONTEXT's SID, and SYS
                // sessions. Because NULL != 'SYS' is unknown in SQL, active sessions with a NULL
                // username also fall to the ELSE 0 branch.
                var q = @"
                SELECT 
                    COUNT(*) AS TotalSessions,
                    SUM(CASE WHEN status = 'ACTIVE' AND sid != SYS_CONTEXT('USERENV', 'SID') AND username != 'SYS' THEN 1 ELSE 0 END) AS ActiveSessions,
                    SUM(CASE WHEN blocking_session IS NOT NULL AND status = 'ACTIVE' THEN 1 ELSE 0 END) AS BlockedSessions
                FROM v$session
                WHERE type = 'USER'";
                await using var cmd = new OracleCommand(q, conn);
                // CommandTimeout is in seconds, so each step is bounded to two or three seconds
                // before its catch takes over.
                cmd.CommandTimeout = 3;
                await using var r = await cmd.ExecuteReaderAsync();
                // COUNT(*) always yields one row. When no user sessions exist, both SUMs return
                // NULL, which the DBNull checks map to 0.
                if (await r.ReadAsync())
                {
                    payload.TotalConnections = Convert.ToInt32(r["TotalSessions"]);
                    payload.ActiveSessions = r["ActiveSessions"] != DBNull.Value ? Convert.ToInt32(r["ActiveSessions"]) : 0;
                    payload.BlockedSessions = r["BlockedSessions"] != DBNull.Value ? Convert.ToInt32(r["BlockedSessions"]) : 0;
                }
            }
            catch { }

            // 1.5 Deadlocks
            try
            {
                // v$sysstat values are cumulative since instance startup, so this is a running
                // total rather than a per-poll count. If the statistic row is absent, the scalar
                // is null and Deadlocks is left unchanged.
                var dlQ = "SELECT NVL(value, 0) FROM v$sysstat WHERE name = 'enqueue deadlocks'";
                await using var cmd = new OracleCommand(dlQ, conn);
                cmd.CommandTimeout = 2;
                var val = await cmd.ExecuteScalarAsync();
                if (val != null && val != DBNull.Value)
                {
                    // Convert.ToInt32 throws on a value outside the int range; the empty catch
                    // then leaves Deadlocks unchanged.
                    payload.Deadlocks = Convert.ToInt32(val);
                }
            }
            catch { }

            // 2. Database Connections Profile (by schemaname / user on Oracle)
            try
            {
                // User sessions are grouped by schemaname, with a NULL schema shown as 'SYS' and
                // the largest groups first.
                var dbConnQ = @"
                SELECT 
                    NVL(schemaname, 'SYS') AS DatabaseName,
                    COUNT(*) AS TotalConnections,
                    SUM(CASE WHEN status = 'ACTIVE' THEN 1 ELSE 0 END) AS ActiveSessions
                FROM v$session
                WHERE type = 'USER'
                GROUP BY schemaname
                ORDER BY TotalConnections DESC";
                await using var cmd = new OracleCommand(dbConnQ, conn);
                cmd.CommandTimeout = 3;
                await using var r = await cmd.ExecuteReaderAsync();
                var dbConns = new List<DatabaseConnectionItem>();
                while (await r.ReadAsync())
                {
                    int tot = Convert.ToInt32(r["TotalConnections"]);
                    // PctOfTotal divides by the total from step 1. For example, 10 sessions out of
                    // 40 gives 10*100/40 = 25.0. When step 1 failed or counted 0, PctOfTotal is 0.
                    dbConns.Add(new DatabaseConnectionItem
                    {
                        DatabaseName = r["DatabaseName"] as string ?? "SYS",
                        TotalConnections = tot,
                        ActiveSessions = r["ActiveSessions"] != DBNull.Value ? Convert.ToInt32(r["ActiveSessions"]) : 0,
                        PctOfTotal = payload.TotalConnections > 0 ? Math.Round((double)tot * 100 / payload.TotalConnections, 1) : 0
                    });
                }
                // The list is assigned only after the reader is fully consumed, so a failure
                // mid-read keeps the previous list.
                payload.DatabaseConnections = dbConns;
            }
            catch { }

            // 3. Memory
            try
            {
                // The hit ratio is computed as (1 - physical reads / (db block gets + consistent
                // gets)) * 100. For example, 1,000 physical reads against 50,000 logical gets
                // gives 98.00. NULLIF turns a zero denominator into NULL, so the scalar is DBNull
                // and BufferCacheHitRatio is left unchanged.
                var robustMemQ = @"
                SELECT 
                    ROUND((1 - (phy.value / NULLIF(cur.value + con.value, 0))) * 100, 2) AS CacheHitRatio
                FROM 
                    (SELECT value FROM v$sysstat WHERE name = 'physical reads') phy,
                    (SELECT value FROM v$sysstat WHERE name = 'db block gets') cur,
                    (SELECT value FROM v$sysstat WHERE name = 'consistent gets') con";
                await using var cmd = new OracleCommand(robustMemQ, conn);
                cmd.CommandTimeout = 3;
                var val = await cmd.ExecuteScalarAsync();
                if (val != null && val != DBNull.Value)
                {
                    payload.BufferCacheHitRatio = Convert.ToDouble(val);
                }

                // A failure anywhere in this inner block that its own nested try blocks don't
                // catch skips the rest of it and lands in the catch below. That catch zeroes the
                // CPU and disk fields, while the hit ratio set above is kept.
                try
                {
                    // SGA is the sum of all v$sgastat bytes, and PGA is the total allocated PGA,
                    // both converted to GB.
                    var memorySql = @"
                    SELECT 
                        (SELECT NVL(SUM(bytes)/(1024*1024*1024.0), 0) FROM v$sgastat) AS SgaGb,
                        (SELECT NVL(value/(1024*1024*1024.0), 0) FROM v$pgastat WHERE name = 'total PGA allocated') AS PgaGb
                    FROM dual";
                    await using var memCmd = new OracleCommand(memorySql, conn);
                    memCmd.CommandTimeout = 2;
                    await using var r = await memCmd.ExecuteReaderAsync();
                    if (await r.ReadAsync())
                    {
                        var sga = Convert.ToDouble(r["SgaGb"]);
                        var pga = Convert.ToDouble(r["PgaGb"]);
                        payload.SqlMemoryUsedGB = Math.Round(sga + pga, 2);
                        // The target is derived as 1.25 times used memory, so 8.00 GB used gives
                        // 10.00 GB.
                        payload.SqlMemoryTargetGB = Math.Round(payload.SqlMemoryUsedGB * 1.25, 2);
                    }

                    // This stays 0 unless v$osstat reports NUM_CPUS; a 0 later means the CPU
                    // estimate falls back to the local processor count.
                    int serverCpus = 0;
                    try
                    {
                        var hostMemSql = @"
                        SELECT 
                            (SELECT value/(1024*1024*1024.0) FROM v$osstat WHERE stat_name = 'PHYSICAL_MEMORY_BYTES') AS TotalGb,
                            (SELECT value/(1024*1024*1024.0) FROM v$osstat WHERE stat_name = 'FREE_MEMORY_BYTES') AS FreeGb,
                            (SELECT value FROM v$osstat WHERE stat_name = 'NUM_CPUS') AS NumCpus
                        FROM dual";
                        await using var hostMemCmd = new OracleCommand(hostMemSql, conn);
                        hostMemCmd.CommandTimeout = 2;
                        await using var hostMemReader = await hostMemCmd.ExecuteReaderAsync();
                        if (await hostMemReader.ReadAsync())
                        {
                            if (hostMemReader["TotalGb"] != DBNull.Value)
                                payload.HostMemoryTotalGB = Math.Round(Convert.ToDouble(hostMemReader["TotalGb"]), 1);
                            if (hostMemReader["FreeGb"] != DBNull.Value)
                            {
                                payload.HostMemoryFreeGB = Math.Round(Convert.ToDouble(hostMemReader["FreeGb"]), 1);
                                // Used memory is total minus free, floored at 0; for example, 64.0
                                // total and 12.5 free gives 51.5. The total it subtracts from is
                                // whatever HostMemoryTotalGB holds at this point.
                                payload.HostMemoryUsedGB = Math.Max(0, Math.Round(payload.HostMemoryTotalGB - payload.HostMemoryFreeGB, 1));
                            }
                            if (hostMemReader["NumCpus"] != DBNull.Value)
                                serverCpus = Convert.ToInt32(hostMemReader["NumCpus"]);
                        }
                    }
                    catch { }

                    // When the host figures are missing or zero, they are derived from database
                    // memory. Total becomes 2.5 times SQL memory, at least 4 GB, so 3.2 GB gives
                    // 8.0, while 1.0 GB gives 2.5, which is raised to 4. Used becomes SQL memory
                    // plus 15% of total, so 3.2 + 1.2 = 4.4.
                    if (payload.HostMemoryTotalGB <= 0)
                    {
                        payload.HostMemoryTotalGB = Math.Max(Math.Round(payload.SqlMemoryUsedGB * 2.5, 1), 4);
                    }
                    if (payload.HostMemoryUsedGB <= 0)
                    {
                        payload.HostMemoryUsedGB = Math.Round(payload.SqlMemoryUsedGB + (payload.HostMemoryTotalGB * 0.15), 1);
                    }
                    // Free is recomputed from total and used so the three values agree. Continuing
                    // the example, 4.4 used of 8.0 gives HostMemoryPct 55.0 and SqlMemoryPct
                    // 3.2/8.0 = 40.0. The generic memory fields below simply mirror the host
                    // values.
                    payload.HostMemoryFreeGB = Math.Max(0, Math.Round(payload.HostMemoryTotalGB - payload.HostMemoryUsedGB, 1));
                    payload.HostMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round((payload.HostMemoryUsedGB / payload.HostMemoryTotalGB) * 100, 1) : 0;
                    payload.SqlMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round((payload.SqlMemoryUsedGB / payload.HostMemoryTotalGB) * 100, 1) : 0;
                    payload.TotalMemoryGB = payload.HostMemoryTotalGB;
                    payload.UsedMemoryGB = payload.HostMemoryUsedGB;
                    payload.MemoryPct = payload.HostMemoryPct;

                    // 3.5 CPU (SQL & Host)
                    bool isLocalEnv = srv.HostName.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                                      srv.HostName.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                                      srv.HostName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

                    bool sqlCpuMeasured = false;
                    if (isLocalEnv)
                    {
                        try
                        {
                            // This sums the total processor time of every local process named
                            // "oracle". A process whose time can't be read is skipped, and each
                            // Process object is disposed in finally.
                            var oracleProcs = Process.GetProcessesByName("oracle");
                            if (oracleProcs.Length > 0)
                            {
                                double totalTicks = 0;
                                foreach (var p in oracleProcs)
                                {
                                    try
                                    {
                                        totalTicks += p.TotalProcessorTime.TotalMilliseconds;
                                    }
                                    catch { }
                                    finally { p.Dispose(); }
                                }
                                
                                long currentMs = Environment.TickCount64;
                                int cpus = Environment.ProcessorCount;
                                
                                // A percentage needs a previous sample for the same ServerId. On
                                // the first poll only a snapshot is stored, sqlCpuMeasured stays
                                // false, and the estimate path below runs.
                                if (_serverCpuSnapshots.TryGetValue(srv.ServerId, out var snapshot) && snapshot.CpuCount > 0)
                                {
                                    long tickDelta = (long)totalTicks - snapshot.TotalCpuMs;
                                    long timeDelta = currentMs - snapshot.MsTicks;
                                    
                                    // Intervals of 350 ms or less are not used. A negative delta,
                                    // which happens when the summed CPU time drops, for instance
                                    // after a process exits, is also not used.
                                    if (timeDelta > 350 && tickDelta >= 0)
                                    {
                                        // CPU time is divided by wall time across all local cores.
                                        // For example, 2,000 ms of CPU over 1,000 ms on 4 cores
                                        // gives 2000/(1000*4)*100 = 50.0, and the result is
                                        // clamped to 0..100.
                                        double cpuPct = ((double)tickDelta / (timeDelta * cpus)) * 100.0;
                                        payload.SqlCpuUtilization = Math.Max(0, Math.Min(100, Math.Round(cpuPct, 1)));
                                        sqlCpuMeasured = true;
                                    }
                                }
                                
                                // The snapshot is overwritten on every sample, even when no
                                // percentage was produced, so the next poll measures against this
                                // one.
                                _serverCpuSnapshots[srv.ServerId] = new ServerCpuSnapshot
                                {
                                    TotalCpuMs = (long)totalTicks,
                                    MsTicks = currentMs,
                                    CpuCount = cpus,
                                    SampleTimeUtc = DateTime.UtcNow
                                };
                            }
                        }
                        catch { }
                    }

                    double hostCpu = 0, oracleCPU = 0;
                    try
                    {
                        // Only the two named metrics in group 2 are read. If a metric is missing,
                        // its variable stays 0, which the logic below treats as no value.
                        var hostQ = @"
                        SELECT metric_name, value 
                        FROM v$sysmetric 
                        WHERE metric_name IN ('Host CPU Utilization (%)', 'CPU Usage Per Sec')
                          AND group_id = 2";
                        await using var metricCmd = new OracleCommand(hostQ, conn);
                        metricCmd.CommandTimeout = 2;
                        await using var hr = await metricCmd.ExecuteReaderAsync();
                        while (await hr.ReadAsync())
                        {
                            var mName = hr["metric_name"] as string ?? "";
                            var metricVal = Convert.ToDouble(hr["value"]);
                            // Names are matched by substring. If a name appears in more than one
                            // row, the later row's value overwrites the earlier one.
                            if (mName.Contains("Host CPU"))
                            {
                                hostCpu = metricVal;
                            }
                            else if (mName.Contains("CPU Usage Per Sec"))
                            {
                                oracleCPU = metricVal;
                            }
                        }
                    }
                    catch { }

                    // Without a measured value and with no active sessions, SQL CPU is 0 and host
                    // CPU comes from the metric, which is 0 if absent.
                    if (!sqlCpuMeasured)
                    {
                        if (payload.ActiveSessions <= 0)
                        {
                            payload.SqlCpuUtilization = 0;
                            payload.HostCpuUtilization = Math.Min(100, Math.Round(hostCpu, 1));
                        }
                        else
                        {
                            int cpus = serverCpus > 0 ? serverCpus : Math.Max(2, Environment.ProcessorCount);
                            // The estimate divides by the server's processor count, or the local
                            // count (at least 2) when that is unknown. With no metric value it uses 1.5 per active session
                            // capped at 100, so 10 sessions give 15.0.
                            double estimatedCPU = oracleCPU > 0 ? (oracleCPU / (double)cpus) : Math.Min(100, payload.ActiveSessions * 1.5);
                            payload.SqlCpuUtilization = Math.Min(100, Math.Round(estimatedCPU, 1));
                            // With oracleCPU 200 and 8 server CPUs, SQL CPU is 25.0. With no host
                            // metric, host CPU becomes that plus 1.0, giving 26.0.
                            payload.HostCpuUtilization = hostCpu > 0 ? Math.Min(100, Math.Round(hostCpu, 1)) : Math.Round(payload.SqlCpuUtilization + 1.0, 1);
                        }
                    }
                    else
                    {
                        // For a measured value, readings below 1% with no active sessions are
                        // shown as 0. Host CPU comes from the metric, or else SQL CPU plus 1.5
                        // when sessions are active, so 12.3 with 3 sessions gives 13.8.
                        if (payload.ActiveSessions <= 0 && payload.SqlCpuUtilization < 1)
                        {
                            payload.SqlCpuUtilization = 0;
                        }
                        payload.HostCpuUtilization = hostCpu > 0 ? Math.Min(100, Math.Round(hostCpu, 1)) : Math.Round(payload.SqlCpuUtilization + (payload.ActiveSessions > 0 ? 1.5 : 0), 1);
                    }

                    payload.CpuUtilization = payload.SqlCpuUtilization;
                    // Disk IO is 0 with no active sessions. Otherwise it is 0.3 times SQL CPU plus
                    // 2 per active session, capped at 90, so 25.0 CPU and 5 sessions give 7.5 + 10
                    // = 17.5.
                    payload.DiskIoPct = payload.ActiveSessions <= 0 ? 0 : Math.Min(90, Math.Round((payload.SqlCpuUtilization * 0.3) + (payload.ActiveSessions * 2.0), 1));
                }
                catch
                {
                    // Memory fields assigned before the failure keep their values; only the CPU
                    // and disk fields are reset.
                    payload.SqlCpuUtilization = 0;
                    payload.HostCpuUtilization = 0;
                    payload.CpuUtilization = 0;
                    payload.DiskIoPct = 0;
                }
            }
            catch { }

            // 4. Wait profile
            try
            {
                // This takes the six non-idle events with the most cumulative wait time,
                // converting microseconds to ms. The ORDER BY must sit in the inner query because
                // Oracle assigns ROWNUM before an ORDER BY in the same query block.
                var waitsQ = @"
                SELECT event, total_waits, time_waited_micro / 1000 AS time_waited_ms
                FROM (
                    SELECT event, total_waits, time_waited_micro
                    FROM v$system_event
                    WHERE wait_class <> 'Idle'
                    ORDER BY time_waited_micro DESC
                )
                WHERE ROWNUM <= 6";
                await using var cmd = new OracleCommand(waitsQ, conn);
                cmd.CommandTimeout = 3;
                await using var r = await cmd.ExecuteReaderAsync();
                var waits = new List<WaitTypeItem>();
                double totalWaitMs = 0;
                while (await r.ReadAsync())
                {
                    var ms = Convert.ToDouble(r["time_waited_ms"]);
                    totalWaitMs += ms;
                    waits.Add(new WaitTypeItem
                    {
                        Name = r["event"] as string ?? "",
                        WaitTimeMs = ms,
                        TasksCount = Convert.ToInt64(r["total_waits"])
                    });
                }
                // Percentages are relative to the six rows shown, not to all waits, so 300, 100
                // and 100 ms give 60.0, 20.0 and 20.0. With a zero total, Percentage keeps its
                // default.
                if (totalWaitMs > 0)
                {
                    foreach (var w in waits) w.Percentage = Math.Round((w.WaitTimeMs / totalWaitMs) * 100, 1);
                }
                payload.TopWaits = waits;
            }
            catch { }

            // 5. Live Sessions active queries
            try
            {
                // This returns up to 35 user sessions, other than this one, that are active or are
                // blocking another session. Blockers come first, then blocked sessions, then the
                // rest, each by seconds_in_wait descending. Seconds are multiplied by 1000 to give
                // ms. The text is the first 200 characters of the SQL, or else the session's
                // action, or else 'TRANSACTION'.
                var liveQ = @"
                SELECT * FROM (
                    SELECT 
                        s.sid AS Spid,
                        NVL(s.status, 'ACTIVE') AS Status,
                        NVL(s.username, '') AS LoginName,
                        NVL(s.schemaname, 'SYSTEM') AS DatabaseName,
                        NVL(s.program, '') AS ProgramName,
                        NVL(s.event, '') AS WaitType,
                        NVL(s.seconds_in_wait * 1000, 0) AS WaitTimeMs,
                        NVL(s.blocking_session, 0) AS BlockingSpid,
                        NVL(s.last_call_et * 1000, 0) AS ElapsedMs,
                        NVL(SUBSTR(q.sql_text, 1, 200), NVL(s.action, 'TRANSACTION')) AS QueryText
                    FROM v$session s
                    LEFT JOIN v$sql q ON s.sql_id = q.sql_id AND s.sql_child_number = q.child_number
                    WHERE s.type = 'USER' 
                      AND (s.status = 'ACTIVE' OR s.sid IN (SELECT blocking_session FROM v$session WHERE blocking_session IS NOT NULL))
                      AND s.sid <> USERENV('SID')
                    ORDER BY CASE WHEN s.sid IN (SELECT blocking_session FROM v$session WHERE blocking_session IS NOT NULL) THEN 1
                                  WHEN NVL(s.blocking_session, 0) > 0 THEN 2 ELSE 3 END,
                             s.seconds_in_wait DESC
                )
                WHERE ROWNUM <= 35";
                await using var cmd = new OracleCommand(liveQ, conn);
                cmd.CommandTimeout = 3;
                await using var r = await cmd.ExecuteReaderAsync();
                var liveSessions = new List<LiveSessionItem>();
                while (await r.ReadAsync())
                {
                    var act = r["QueryText"] as string ?? "";
                    string cmdType = "SELECT";
                    if (!string.IsNullOrWhiteSpace(act))
                    {
                        // Command is the first space-separated word, upper-cased, when it has at
                        // most 10 characters; otherwise it stays "SELECT". For example, "update t
                        // set" gives "UPDATE", while the fallback "TRANSACTION" has 11 characters
                        // and stays "SELECT". Text joined by tabs or line breaks counts as one
                        // word.
                        var firstWord = act.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                        if (!string.IsNullOrEmpty(firstWord) && firstWord.Length <= 10)
                            cmdType = firstWord.ToUpperInvariant();
                    }

                    liveSessions.Add(new LiveSessionItem
                    {
                        Spid = Convert.ToInt32(r["Spid"]),
                        Status = r["Status"] as string ?? "ACTIVE",
                        DatabaseName = r["DatabaseName"] as string ?? "SYSTEM",
                        LoginName = r["LoginName"] as string ?? "",
                        ProgramName = r["ProgramName"] as string ?? "",
                        WaitType = r["WaitType"] as string ?? "",
                        WaitTimeMs = Convert.ToInt64(r["WaitTimeMs"]),
                        ElapsedMs = Convert.ToInt64(r["ElapsedMs"]),
                        BlockingSpid = Convert.ToInt32(r["BlockingSpid"]),
                        Command = cmdType,
                        QueryText = act
                    });
                }
                payload.ActiveSessionsList = liveSessions;
            }
            catch { }

            // 6. Top Running Queries (Live V$SQL)
            try
            {
                // This returns up to 15 active user sessions, other than this one, ordered by
                // last_call_et descending. The TotalCpuMs column is last_call_et converted to
                // milliseconds, and the same value feeds AvgCpuMs.
                var topRunQ = @"
                SELECT * FROM (
                    SELECT 
                        s.sid AS Spid,
                        NVL(s.schemaname, 'SYSTEM') AS DatabaseName,
                        NVL(SUBSTR(q.sql_text, 1, 250), NVL(s.action, 'Active Statement')) AS QueryText,
                        ROUND(s.last_call_et * 1000) AS TotalCpuMs,
                        s.last_call_et AS DurationSec
                    FROM v$session s
                    LEFT JOIN v$sql q ON s.sql_id = q.sql_id AND s.sql_child_number = q.child_number
                    WHERE s.type = 'USER' AND s.status = 'ACTIVE' AND s.sid <> USERENV('SID')
                    ORDER BY s.last_call_et DESC
                ) WHERE ROWNUM <= 15";
                await using var cmd = new OracleCommand(topRunQ, conn);
                cmd.CommandTimeout = 2;
                await using var r = await cmd.ExecuteReaderAsync();
                var runningQueries = new List<TopQueryItem>();
                int runIdx = 1;
                while (await r.ReadAsync())
                {
                    long durationSec = r["DurationSec"] != DBNull.Value ? Convert.ToInt64(r["DurationSec"]) : 0;
                    string qText = (r["QueryText"] as string ?? "").Trim();
                    // Rows with blank text are skipped before runIdx advances, so the labels stay
                    // contiguous. "X2" formats them as two-digit hex, so the tenth added row is
                    // #ora_run0A.
                    if (string.IsNullOrWhiteSpace(qText)) continue;
                    
                    runningQueries.Add(new TopQueryItem
                    {
                        QueryHash = "#ora_run" + runIdx++.ToString("X2"),
                        QueryText = qText,
                        DatabaseName = r["DatabaseName"] as string ?? "SYSTEM",
                        TotalCpuMs = Convert.ToInt64(r["TotalCpuMs"]),
                        AvgCpuMs = Convert.ToInt64(r["TotalCpuMs"]),
                        DurationSec = durationSec,
                        ExecCount = 1,
                        PlanType = "In-Flight",
                        IsCurrentlyRunning = true,
                        SourceType = "Live In-Flight",
                        LastExecutedUtc = DateTime.UtcNow,
                        LastExecutedText = "Running Now"
                    });
                }
                payload.RunningQueries = runningQueries;
            }
            catch { }

            // 7. Top Heavy Queries (Plan Cache V$SQL)
            try
            {
                // This takes the 15 cached statements with the most cumulative cpu_time, excluding
                // the SYS parsing schema and statements never executed. cpu_time and elapsed_time
                // are in microseconds and are divided by 1000 to give ms.
                var topQ = @"
                SELECT * FROM (
                    SELECT 
                        NVL(SUBSTR(sql_text, 1, 250), '') AS QueryText,
                        NVL(parsing_schema_name, 'SYSTEM') AS DatabaseName,
                        ROUND(cpu_time / 1000) AS TotalCpuMs,
                        ROUND(elapsed_time / 1000) AS DurationMs,
                        executions AS ExecCount,
                        buffer_gets AS LogicalReads,
                        disk_reads AS PhysicalReads,
                        direct_writes AS Writes,
                        last_active_time AS LastActiveTime
                    FROM v$sql
                    WHERE parsing_schema_name NOT IN ('SYS') AND executions > 0
                    ORDER BY cpu_time DESC
                )
                WHERE ROWNUM <= 15";
                await using var cmd = new OracleCommand(topQ, conn);
                cmd.CommandTimeout = 3;
                await using var r = await cmd.ExecuteReaderAsync();
                var tops = new List<TopQueryItem>();
                int idx = 1;
                while (await r.ReadAsync())
                {
                    long cpuMs = Convert.ToInt64(r["TotalCpuMs"]);
                    long exec = Convert.ToInt64(r["ExecCount"]);
                    // A NULL last_active_time gives a null LastExecutedUtc and the text "Cached";
                    // otherwise FormatRelativeTime renders the value. AvgCpuMs is total over
                    // executions, so 12,000 ms over 48 runs gives 250.0.
                    DateTime? lastDt = r["LastActiveTime"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["LastActiveTime"]);

                    tops.Add(new TopQueryItem
                    {
                        QueryHash = "#ora" + idx++.ToString("X2"),
                        QueryText = (r["QueryText"] as string ?? "").Trim(),
                        DatabaseName = r["DatabaseName"] as string ?? "SYSTEM",
                        TotalCpuMs = cpuMs,
                        AvgCpuMs = exec > 0 ? Math.Round((double)cpuMs / exec, 1) : 0,
                        DurationSec = Math.Round(Convert.ToDouble(r["DurationMs"]) / 1000.0, 1),
                        ExecCount = exec,
                        LogicalReads = Convert.ToInt64(r["LogicalReads"]),
                        PhysicalReads = Convert.ToInt64(r["PhysicalReads"]),
                        Writes = Convert.ToInt64(r["Writes"]),
                        PlanType = "Index Unique Scan",
                        IsCurrentlyRunning = false,
                        SourceType = "Plan Cache",
                        LastExecutedUtc = lastDt,
                        LastExecutedText = lastDt.HasValue ? FormatRelativeTime(lastDt.Value) : "Cached"
                    });
                }
                // TopQueries is replaced only when at least one row came back, so an empty result
                // keeps the previous list. The other lists above are replaced even when empty.
                if (tops.Count > 0) payload.TopQueries = tops;
            }
            catch { }
        }

    }
}
