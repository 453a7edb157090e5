/*
 * Fills a LiveMetricsPayload for one PostgreSQL server by running a fixed sequence of statistics
 * and settings queries over a single connection. Each numbered step has its own try/catch, so a
 * query that fails for any reason leaves that step's payload fields as they were and the next step
 * still runs; only opening the connection can throw out of the method. Local values carry forward
 * between steps: session counts from step 1 feed the per-database percentages and the CPU and disk
 * estimates in step 3. Query load is derived from the change in pg_stat_statements execution time
 * between calls, using a per-server snapshot kept in _pgExecSnapshots. Wait figures from eight
 * sources are merged by name into one dictionary, then ranked into the top ten.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Data;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// Writes its results straight into payload, so fields a failed step never reaches keep
    /// whatever the caller passed in. Steps run one after another because they share one
    /// connection.
    /// </summary>
    private async Task FillPostgreSqlLiveMetricsAsync(ServerDbInfo srv, LiveMetricsPayload payload)
    {
        // Case-insensitive substring checks on the host name, tried in order with the first match
        // winning; any host matching none of the three suffixes is reported as "On-Premise /
        // IaaS".
        payload.CloudEnvironment = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase) ? "AWS RDS PostgreSQL (PaaS)" :
                                   srv.HostName.Contains(".postgres.database.azure.com", StringComparison.OrdinalIgnoreCase) ? "Azure Database for PostgreSQL (PaaS)" :
                                   srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase) ? "GCP Cloud SQL (PaaS)" : "On-Premise / IaaS";

        // Every later query reuses this one connection. Each command and reader is scoped to its
        // own try block with await using, so it is disposed before the next command starts; Npgsql
        // allows only one open reader per connection.
        string cs = BuildPostgresCs(srv, 5);
        await using var conn = new NpgsqlConnection(cs);
        // Opened outside any try, so a connection failure propagates to the caller after
        // CloudEnvironment has already been set.
        await conn.OpenAsync();

        // Counts active sessions with no wait event; it stays 0 if step 1 fails. Step 3 uses it
        // for both the CPU estimate and the disk estimate.
        int cpuSessions = 0;
        // Fallback used as the core count for CPU percentages when the settings query does not
        // return max_worker_processes.
        int maxWorkers = 8;
        int maxCons = 100;

        // 1. Verified Core Execution Metrics
        try
        {
            // Excludes this session via pg_backend_pid and rows with a null usename. The NOT LIKE
            // filters drop monitoring queries that read pg_stat_activity or pg_settings.
            // cpu_sessions uses the same conditions as active_sessions plus a null
            // wait_event_type, so it is always a subset of active_sessions.
            await using var cmd = new NpgsqlCommand(@"
                SELECT 
                    count(*) FILTER (WHERE usename IS NOT NULL) AS total_connections,
                    count(*) FILTER (WHERE state = 'active' AND usename IS NOT NULL AND query NOT LIKE '%pg_stat_activity%' AND query NOT LIKE '%pg_settings%') AS active_sessions,
                    count(*) FILTER (WHERE state = 'active' AND usename IS NOT NULL AND cardinality(pg_blocking_pids(pid)) > 0) AS blocked_sessions,
                    count(*) FILTER (WHERE state = 'active' AND usename IS NOT NULL AND wait_event_type IS NULL AND query NOT LIKE '%pg_stat_activity%' AND query NOT LIKE '%pg_settings%') AS cpu_sessions
                FROM pg_stat_activity 
                WHERE pid <> pg_backend_pid();", conn);
            // Command timeout is in seconds; step queries use 2 or 3 seconds.
            cmd.CommandTimeout = 3;

            await using var rdr = await cmd.ExecuteReaderAsync();
            if (await rdr.ReadAsync())
            {
                // A missing row or a null value leaves the count at 0. No-row case: the four
                // payload fields keep their incoming values.
                payload.TotalConnections = rdr["total_connections"] != DBNull.Value ? Convert.ToInt32(rdr["total_connections"]) : 0;
                payload.ActiveSessions = rdr["active_sessions"] != DBNull.Value ? Convert.ToInt32(rdr["active_sessions"]) : 0;
                payload.BlockedSessions = rdr["blocked_sessions"] != DBNull.Value ? Convert.ToInt32(rdr["blocked_sessions"]) : 0;
                cpuSessions = rdr["cpu_sessions"] != DBNull.Value ? Convert.ToInt32(rdr["cpu_sessions"]) : 0;
            }
        }
        catch { }

        // 2. Deadlocks
        try
        {
            // Sums the cumulative deadlock counters over all databases; coalesce turns an empty
            // view into 0 rather than NULL.
            await using var cmd = new NpgsqlCommand("SELECT coalesce(sum(deadlocks), 0) FROM pg_stat_database;", conn);
            cmd.CommandTimeout = 2;
            var dl = await cmd.ExecuteScalarAsync();
            if (dl != null && dl != DBNull.Value) payload.Deadlocks = Convert.ToInt32(dl);
        }
        catch { }

        // 2b. Per-database connection breakdown
        try
        {
            // Counts every backend that has a database, without step 1's usename filter. The
            // percentages divide by step 1's total, so they need not add up to 100. Because of the
            // WHERE clause, the 'all' fallback name only applies through the C# null check.
            await using var cmd = new NpgsqlCommand(@"
                SELECT 
                    COALESCE(datname, 'all') AS DatabaseName,
                    count(*) AS TotalConnections,
                    count(*) FILTER (WHERE state = 'active' AND usename IS NOT NULL AND query NOT LIKE '%pg_stat_activity%') AS ActiveSessions
                FROM pg_stat_activity 
                WHERE pid <> pg_backend_pid() AND datname IS NOT NULL
                GROUP BY datname
                ORDER BY TotalConnections DESC;", conn);
            cmd.CommandTimeout = 3;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var dbConns = new List<DatabaseConnectionItem>();
            while (await rdr.ReadAsync())
            {
                var total = Convert.ToInt32(rdr["TotalConnections"]);
                // PctOfTotal example: a database with 12 connections when step 1 counted 40 gives
                // 12 * 100 / 40 = 30.0. If step 1 failed or counted 0, every row gets 0 instead of
                // dividing by zero.
                dbConns.Add(new DatabaseConnectionItem
                {
                    DatabaseName = rdr["DatabaseName"] as string ?? "all",
                    TotalConnections = total,
                    ActiveSessions = Convert.ToInt32(rdr["ActiveSessions"]),
                    PctOfTotal = payload.TotalConnections > 0 ? Math.Round(total * 100.0 / payload.TotalConnections, 1) : 0
                });
            }
            // Assigned only after all rows are read, so an error mid-read keeps the previous list.
            payload.DatabaseConnections = dbConns;
        }
        catch { }

        // 3. Buffer cache hit ratio, then verified Memory & CPU parameter registry fetching
        try
        {
            // nullif turns a zero block total into NULL, avoiding division by zero. Example: 9,900
            // hits and 100 reads give 9900 * 100 / 10000 = 99.00.
            await using var cmd = new NpgsqlCommand(@"
                SELECT round(sum(blks_hit) * 100.0 / nullif(sum(blks_hit + blks_read), 0), 2) AS cache_hit_ratio
                FROM pg_stat_database;", conn);
            cmd.CommandTimeout = 3;
            var hitRatio = await cmd.ExecuteScalarAsync();
            if (hitRatio != null && hitRatio != DBNull.Value) payload.BufferCacheHitRatio = Convert.ToDouble(hitRatio);

            // A failure in this inner block lands in the catch that sets fallback CPU values and
            // keeps the hit ratio already stored. A failure of the hit-ratio query skips this
            // whole block, CPU and memory included.
            try
            {
                // Converts settings counted in 8 kB pages to GB. Example: shared_buffers of 65536
                // pages is 65536 * 8 / 1024 / 1024 = 0.5 GB.
                await using var cmdSettings = new NpgsqlCommand(@"
                    SELECT 
                        (SELECT setting::bigint * 8.0 / 1024.0 / 1024.0 FROM pg_settings WHERE name = 'shared_buffers') AS shared_buf_gb,
                        (SELECT setting::bigint * 8.0 / 1024.0 / 1024.0 FROM pg_settings WHERE name = 'effective_cache_size') AS eff_cache_gb,
                        (SELECT setting::int FROM pg_settings WHERE name = 'max_worker_processes') AS max_workers,
                        (SELECT setting::int FROM pg_settings WHERE name = 'max_connections') AS max_conns;", conn);
                cmdSettings.CommandTimeout = 2;

                await using var rdr = await cmdSettings.ExecuteReaderAsync();
                // Defaults used when the settings row is missing or a value is null; they feed the
                // memory estimates below.
                double sharedBuffersGb = 0.5;
                double effectiveCacheGb = 4.0;

                if (await rdr.ReadAsync())
                {
                    if (rdr["shared_buf_gb"] != DBNull.Value) sharedBuffersGb = Convert.ToDouble(rdr["shared_buf_gb"]);
                    if (rdr["eff_cache_gb"] != DBNull.Value) effectiveCacheGb = Convert.ToDouble(rdr["eff_cache_gb"]);
                    if (rdr["max_workers"] != DBNull.Value) maxWorkers = Convert.ToInt32(rdr["max_workers"]);
                    if (rdr["max_conns"] != DBNull.Value) maxCons = Convert.ToInt32(rdr["max_conns"]);
                }

                // Only a local host gets a measured host CPU figure from GetHostCpuPercentage; any
                // other host is given an estimate further down.
                bool isLocalHost = IsLocalHost(srv.HostName);

                if (isLocalHost)
                {
                    payload.HostCpuUtilization = GetHostCpuPercentage();
                }

                // Treats max_worker_processes as the core count, with a floor of 2. The local
                // ProcessorCount is used only when the setting is 0 or negative. Example:
                // max_worker_processes 8 gives 8; a value of 1 gives 2.
                int coresForPg = Math.Max(2, maxWorkers > 0 ? maxWorkers : Environment.ProcessorCount);

                // Delta-based trailing window sampling of pg_stat_statements total_exec_time (older versions expose total_time)
                double queryLoadPct = 0;
                try
                {
                    // Only total_exec_ms is read from this query. It is a cumulative counter, so
                    // it is meaningful only as a difference from the previous sample.
                    await using var cmdExec = new NpgsqlCommand(@"
                        SELECT 
                            COALESCE(SUM(total_exec_time), 0) AS total_exec_ms,
                            COALESCE(SUM(calls), 0) AS total_calls
                        FROM pg_stat_statements;", conn);
                    cmdExec.CommandTimeout = 2;
                    await using var rdrExec = await cmdExec.ExecuteReaderAsync();
                    if (await rdrExec.ReadAsync())
                    {
                        double currentTotalExecMs = Convert.ToDouble(rdrExec["total_exec_ms"]);
                        long currentTicks = Environment.TickCount64;

                        // Needs a stored snapshot, more than 350 ms elapsed and a non-decreasing
                        // total. A counter reset makes the delta negative, so that round is
                        // skipped. Example: 120,000 ms before, 121,600 ms now, 2,000 ticks apart,
                        // 8 cores gives 1600 / (2000 * 8) * 100 = 10%. The first call for a server
                        // only stores a snapshot, so queryLoadPct stays 0.
                        if (_pgExecSnapshots.TryGetValue(srv.ServerId, out var prevExec) && prevExec.Cores > 0)
                        {
                            double deltaMs = currentTotalExecMs - prevExec.TotalExecMs;
                            long deltaTicks = currentTicks - prevExec.MsTicks;
                            if (deltaTicks > 350 && deltaMs >= 0)
                            {
                                queryLoadPct = (deltaMs / (deltaTicks * coresForPg)) * 100.0;
                            }
                        }
                        // Overwritten on every successful read, whether or not a load was
                        // computed, so the next call measures from this point.
                        _pgExecSnapshots[srv.ServerId] = new DatabaseExecSnapshot { TotalExecMs = currentTotalExecMs, MsTicks = currentTicks, Cores = coresForPg };
                    }
                }
                catch
                {
                    // Runs when the total_exec_time query throws for any reason. It applies the
                    // same delta rule and snapshot update to the total_time column; if this also
                    // fails, queryLoadPct stays 0.
                    try
                    {
                        await using var cmdLegacy = new NpgsqlCommand("SELECT COALESCE(SUM(total_time), 0) AS total_exec_ms FROM pg_stat_statements;", conn);
                        cmdLegacy.CommandTimeout = 2;
                        var legacyExecMs = await cmdLegacy.ExecuteScalarAsync();
                        if (legacyExecMs != null && legacyExecMs != DBNull.Value)
                        {
                            double currentTotalExecMs = Convert.ToDouble(legacyExecMs);
                            long currentTicks = Environment.TickCount64;

                            if (_pgExecSnapshots.TryGetValue(srv.ServerId, out var prevExec) && prevExec.Cores > 0)
                            {
                                double deltaMs = currentTotalExecMs - prevExec.TotalExecMs;
                                long deltaTicks = currentTicks - prevExec.MsTicks;
                                if (deltaTicks > 350 && deltaMs >= 0)
                                {
                                    queryLoadPct = (deltaMs / (deltaTicks * coresForPg)) * 100.0;
                                }
                            }
                            _pgExecSnapshots[srv.ServerId] = new DatabaseExecSnapshot { TotalExecMs = currentTotalExecMs, MsTicks = currentTicks, Cores = coresForPg };
                        }
                    }
                    catch { }
                }

                // Session-based estimate: each on-CPU session counts as one busy core. Example: 3
                // sessions on 8 cores gives 37.5. With no on-CPU sessions but some active ones,
                // each adds 0.5, capped at 10; 4 active gives 2.0.
                double sessionCpuLoad = 0;
                if (cpuSessions > 0)
                    sessionCpuLoad = (double)cpuSessions * 100.0 / coresForPg;
                else if (payload.ActiveSessions > 0)
                    sessionCpuLoad = Math.Min(10.0, payload.ActiveSessions * 0.5);

                // Takes the larger of the two estimates, rounds it to one decimal and clamps it to
                // 0.1–100. Example: query load 10 and session load 37.5 gives 37.5.
                payload.SqlCpuUtilization = Math.Max(0.1, Math.Min(100.0, Math.Round(Math.Max(queryLoadPct, sessionCpuLoad), 1)));
            
                // Keeps the server's share from exceeding the host figure whenever a positive host
                // value is already present.
                if (payload.HostCpuUtilization > 0 && payload.SqlCpuUtilization > payload.HostCpuUtilization)
                {
                    payload.SqlCpuUtilization = payload.HostCpuUtilization;
                }

                payload.CpuUtilization = payload.SqlCpuUtilization;
                // Without a measured host value, host CPU is set slightly above SQL CPU: +3 with
                // active sessions, otherwise +1.5, capped at 100. Example: 37.5 becomes 40.5.
                if (!isLocalHost || payload.HostCpuUtilization <= 0)
                {
                    payload.HostCpuUtilization = Math.Min(100.0, Math.Round(payload.SqlCpuUtilization + (payload.ActiveSessions > 0 ? 3.0 : 1.5), 1));
                }

                // Memory is estimated from settings, not measured. SQL memory is shared_buffers
                // plus 0.004 GB per active session. Host total is the larger of
                // effective_cache_size and three times shared_buffers. Host used is SQL memory
                // plus a quarter of that total. Example: 0.5 GB shared, 4.0 GB cache, 25 active
                // sessions gives SQL 0.6, total 4.0, used 1.6, free 2.4, host 40.0%, SQL 15.0%.
                double incrementPerSession = 0.004;
                payload.SqlMemoryUsedGB = Math.Round(sharedBuffersGb + (payload.ActiveSessions * incrementPerSession), 2);
                payload.HostMemoryTotalGB = Math.Max(Math.Round(effectiveCacheGb, 1), Math.Round(sharedBuffersGb * 3.0, 1));
                payload.HostMemoryUsedGB = Math.Round(payload.SqlMemoryUsedGB + (payload.HostMemoryTotalGB * 0.25), 1);
                payload.HostMemoryFreeGB = Math.Max(0.0, Math.Round(payload.HostMemoryTotalGB - payload.HostMemoryUsedGB, 1));
                payload.HostMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round((payload.HostMemoryUsedGB / payload.HostMemoryTotalGB) * 100.0, 1) : 0;
                payload.SqlMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round((payload.SqlMemoryUsedGB / payload.HostMemoryTotalGB) * 100.0, 1) : 0;
            
                // The generic memory fields mirror the host-level values just computed.
                payload.TotalMemoryGB = payload.HostMemoryTotalGB;
                payload.UsedMemoryGB = payload.HostMemoryUsedGB;
                payload.MemoryPct = payload.HostMemoryPct;

                // Heuristic disk figure: 0 with no active sessions; otherwise 4 per blocked
                // session plus 2.5 per active session that is waiting (active minus on-CPU),
                // capped at 90. Example: 1 blocked, 6 active, 2 on CPU gives 4 + 10 = 14.0.
                payload.DiskIoPct = payload.ActiveSessions <= 0 ? 0 : Math.Min(90.0, Math.Round(payload.BlockedSessions * 4.0 + (payload.ActiveSessions - cpuSessions) * 2.5, 1));
            }
            catch 
            {
                // Settings or estimate failure: CPU gets minimal placeholder values and disk is
                // zeroed. Memory fields are not touched.
                payload.SqlCpuUtilization = 0.1;
                payload.HostCpuUtilization = IsLocalHost(srv.HostName) ? GetHostCpuPercentage() : 2.0;
                payload.CpuUtilization = payload.SqlCpuUtilization;
                payload.DiskIoPct = 0;
            }
        }
        catch { }

        // 4. Comprehensive PostgreSQL Wait Events & I/O Stats
        try
        {
            // Case-insensitive, so names differing only in letter case from different sources land
            // in one entry. Every source below calls MergeWaitItem with a name, a time weight and
            // a count.
            var waitDict = new Dictionary<string, WaitTypeItem>(StringComparer.OrdinalIgnoreCase);

            // A. Standard session wait types
            try
            {
                // Groups sessions that are active or idle in a transaction, skipping Client and
                // Activity waits. Names are prefixed by wait type, and active sessions with no
                // wait become "CPU: Active Execution". BufferPin keeps no event detail.
                await using var cmd1 = new NpgsqlCommand(@"
                    SELECT 
                        COALESCE(
                            CASE 
                                WHEN wait_event_type = 'Lock' THEN 'Lock: ' || wait_event
                                WHEN wait_event_type = 'IO' THEN 'IO: ' || wait_event
                                WHEN wait_event_type = 'LWLock' THEN 'LWLock: ' || wait_event
                                WHEN wait_event_type = 'BufferPin' THEN 'BufferPin'
                                WHEN wait_event_type = 'IPC' THEN 'IPC: ' || wait_event
                                WHEN wait_event_type = 'Timeout' THEN 'Timeout: ' || wait_event
                                WHEN wait_event_type IS NULL AND state = 'active' THEN 'CPU: Active Execution'
                                ELSE wait_event_type || ': ' || COALESCE(wait_event, 'Wait')
                            END,
                            'CPU: Active Execution'
                        ) AS wait_type,
                        COUNT(*) AS session_count
                    FROM pg_stat_activity
                    WHERE pid <> pg_backend_pid()
                      AND (wait_event_type NOT IN ('Client', 'Activity') OR wait_event_type IS NULL)
                      AND state IN ('active', 'idle in transaction')
                    GROUP BY 1
                    ORDER BY session_count DESC;", conn);
                cmd1.CommandTimeout = 2;
                await using var rdr1 = await cmd1.ExecuteReaderAsync();
                while (await rdr1.ReadAsync())
                {
                    string wt = rdr1["wait_type"] as string ?? "CPU: Active Execution";
                    long count = Convert.ToInt64(rdr1["session_count"]);
                    // pg_stat_activity gives counts, not wait durations, so each session is
                    // weighted a fixed 3000 ms. Example: 4 sessions on the same lock name give
                    // 12000 ms with count 4.
                    MergeWaitItem(waitDict, wt, count * 3000L, count);
                }
            }
            catch { }

            // B. Heavy Lock & Conflict Wait profiling
            try
            {
                // Counts lock requests not yet granted, grouped by lock type and mode; each
                // waiting request weighs 5000 ms.
                await using var cmd2 = new NpgsqlCommand(@"
                    SELECT 
                        'Lock: ' || locktype || ' (' || mode || ')' AS lock_name,
                        COUNT(*) AS lock_count
                    FROM pg_locks
                    WHERE NOT granted
                    GROUP BY locktype, mode;", conn);
                cmd2.CommandTimeout = 2;
                await using var rdr2 = await cmd2.ExecuteReaderAsync();
                while (await rdr2.ReadAsync())
                {
                    string ln = rdr2["lock_name"] as string ?? "Lock: Contention";
                    long lc = Convert.ToInt64(rdr2["lock_count"]);
                    MergeWaitItem(waitDict, ln, lc * 5000L, lc);
                }
            }
            catch { }

            // C. High-Fidelity Database I/O Triggers (reads/writes/fsyncs latencies)
            try
            {
                // Top 8 pg_stat_io targets by read plus write operations, named by backend type,
                // object and context. The three replacements shorten common backend names in the
                // label.
                await using var cmd3 = new NpgsqlCommand(@"
                    SELECT 
                        backend_type || ' ' || object || ' ' || context AS io_target,
                        COALESCE(SUM(reads), 0) AS io_reads,
                        COALESCE(SUM(read_time), 0) AS read_ms,
                        COALESCE(SUM(writes), 0) AS io_writes,
                        COALESCE(SUM(write_time), 0) AS write_ms,
                        COALESCE(SUM(fsyncs), 0) AS io_fsyncs,
                        COALESCE(SUM(fsync_time), 0) AS fsync_ms
                    FROM pg_stat_io
                    WHERE reads > 0 OR writes > 0 OR fsyncs > 0
                    GROUP BY 1
                    ORDER BY (COALESCE(SUM(reads), 0) + COALESCE(SUM(writes), 0)) DESC
                    LIMIT 8;", conn);
                cmd3.CommandTimeout = 2;
                await using var rdr3 = await cmd3.ExecuteReaderAsync();
                while (await rdr3.ReadAsync())
                {
                    string ioTarget = rdr3["io_target"] as string ?? "relation";
                    string friendlyIoTarget = ioTarget.Replace("client backend", "Client")
                                                      .Replace("background writer", "BgWriter")
                                                      .Replace("checkpointer", "Ckpt");

                    double readMs = Convert.ToDouble(rdr3["read_ms"]);
                    long ioReads = Convert.ToInt64(rdr3["io_reads"]);
                    double writeMs = Convert.ToDouble(rdr3["write_ms"]);
                    long ioWrites = Convert.ToInt64(rdr3["io_writes"]);
                    double fsyncMs = Convert.ToDouble(rdr3["fsync_ms"]);
                    long ioFsyncs = Convert.ToInt64(rdr3["io_fsyncs"]);

                    // Uses recorded timing when it is positive. Otherwise it falls back to a fixed
                    // cost per operation: 2.0 per read, 1.5 per write, 5.0 per fsync. Example:
                    // 1,000 reads with zero read_ms gives 2000.
                    if (ioReads > 0)
                    {
                        MergeWaitItem(waitDict, $"IO: {friendlyIoTarget} Read", readMs > 0 ? readMs : ioReads * 2.0, ioReads);
                    }
                    if (ioWrites > 0)
                    {
                        MergeWaitItem(waitDict, $"IO: {friendlyIoTarget} Write", writeMs > 0 ? writeMs : ioWrites * 1.5, ioWrites);
                    }
                    if (ioFsyncs > 0)
                    {
                        MergeWaitItem(waitDict, $"IO: {friendlyIoTarget} Fsync", fsyncMs > 0 ? fsyncMs : ioFsyncs * 5.0, ioFsyncs);
                    }
                }
            }
            catch { }

            // D. Checkpoints & BGWriter Flushes (extremely useful for storage write spikes)
            try
            {
                // Cumulative checkpoint and background-writer counters, with each column coalesced
                // to 0.
                await using var cmd4 = new NpgsqlCommand(@"
                    SELECT 
                        COALESCE(checkpoint_write_time, 0) AS ckpt_write_ms,
                        COALESCE(checkpoint_sync_time, 0) AS ckpt_sync_ms,
                        COALESCE(buffers_checkpoint, 0) AS ckpt_bufs,
                        COALESCE(buffers_clean, 0) AS clean_bufs,
                        COALESCE(buffers_backend_fsync, 0) AS backend_fsync
                    FROM pg_stat_bgwriter;", conn);
                cmd4.CommandTimeout = 2;
                await using var rdr4 = await cmd4.ExecuteReaderAsync();
                if (await rdr4.ReadAsync())
                {
                    double ckpWriteMs = Convert.ToDouble(rdr4["ckpt_write_ms"]);
                    double ckpSyncMs = Convert.ToDouble(rdr4["ckpt_sync_ms"]);
                    long ckpBufs = Convert.ToInt64(rdr4["ckpt_bufs"]);
                    long cleanBufs = Convert.ToInt64(rdr4["clean_bufs"]);
                    long backendFsync = Convert.ToInt64(rdr4["backend_fsync"]);

                    if (ckpWriteMs > 0 || ckpBufs > 0)
                    {
                        // Write time is used when present, otherwise 2.0 per checkpoint buffer.
                        // The count falls back to 1 when only the time is non-zero.
                        MergeWaitItem(waitDict, "IO: Checkpoint Write", ckpWriteMs > 0 ? ckpWriteMs : ckpBufs * 2.0, ckpBufs > 0 ? ckpBufs : 1);
                    }
                    if (ckpSyncMs > 0)
                    {
                        // The sync count is derived as a tenth of the checkpoint buffers, at least
                        // 1. Example: 250 buffers gives 25.
                        MergeWaitItem(waitDict, "IO: Checkpoint Sync", ckpSyncMs, Math.Max(1, ckpBufs / 10));
                    }
                    if (cleanBufs > 0)
                    {
                        MergeWaitItem(waitDict, "IO: BgWriter Clean", cleanBufs * 1.5, cleanBufs);
                    }
                    if (backendFsync > 0)
                    {
                        MergeWaitItem(waitDict, "IO: Backend Fsync", backendFsync * 10.0, backendFsync);
                    }
                }
            }
            catch { }

            // E. Write-Ahead Log (WAL) Latencies & Segment Writes
            try
            {
                // Cumulative WAL counters. Time columns are preferred; otherwise a write costs 0.5
                // and a sync 2.0 per operation. Each time a WAL buffer was full costs 15.0 under
                // an LWLock name.
                await using var cmd5 = new NpgsqlCommand(@"
                    SELECT 
                        COALESCE(wal_write_time, 0) AS wal_write_ms,
                        COALESCE(wal_sync_time, 0) AS wal_sync_ms,
                        COALESCE(wal_write, 0) AS wal_writes,
                        COALESCE(wal_sync, 0) AS wal_syncs,
                        COALESCE(wal_buffers_full, 0) AS bufs_full
                    FROM pg_stat_wal;", conn);
                cmd5.CommandTimeout = 2;
                await using var rdr5 = await cmd5.ExecuteReaderAsync();
                if (await rdr5.ReadAsync())
                {
                    double walWriteMs = Convert.ToDouble(rdr5["wal_write_ms"]);
                    double walSyncMs = Convert.ToDouble(rdr5["wal_sync_ms"]);
                    long walWrites = Convert.ToInt64(rdr5["wal_writes"]);
                    long walSyncs = Convert.ToInt64(rdr5["wal_syncs"]);
                    long bufsFull = Convert.ToInt64(rdr5["bufs_full"]);

                    if (walWriteMs > 0 || walWrites > 0)
                    {
                        MergeWaitItem(waitDict, "IO: WAL Write", walWriteMs > 0 ? walWriteMs : walWrites * 0.5, walWrites > 0 ? walWrites : 1);
                    }
                    if (walSyncMs > 0 || walSyncs > 0)
                    {
                        MergeWaitItem(waitDict, "IO: WAL Sync", walSyncMs > 0 ? walSyncMs : walSyncs * 2.0, walSyncs > 0 ? walSyncs : 1);
                    }
                    if (bufsFull > 0)
                    {
                        MergeWaitItem(waitDict, "LWLock: WALBufMapping", bufsFull * 15.0, bufsFull);
                    }
                }
            }
            catch { }

            // F. Query-level disk I/O metrics from pg_stat_statements (blk_read_time, blk_write_time, total_exec_time)
            try
            {
                // Splits total statement time into I/O and the rest. Example: 50,000 ms total with
                // 8,000 read and 2,000 write gives 40,000 ms CPU. The DataFile counts are fixed
                // fractions of total calls: 1,000 calls give 500 and 250.
                await using var cmd6 = new NpgsqlCommand(@"
                    SELECT 
                        COALESCE(SUM(total_exec_time), 0) AS total_exec_ms,
                        COALESCE(SUM(blk_read_time), 0) AS blk_read_ms,
                        COALESCE(SUM(blk_write_time), 0) AS blk_write_ms,
                        COALESCE(SUM(calls), 0) AS total_calls
                    FROM pg_stat_statements;", conn);
                cmd6.CommandTimeout = 2;
                await using var rdr6 = await cmd6.ExecuteReaderAsync();
                if (await rdr6.ReadAsync())
                {
                    double totExec = Convert.ToDouble(rdr6["total_exec_ms"]);
                    double blkRead = Convert.ToDouble(rdr6["blk_read_ms"]);
                    double blkWrite = Convert.ToDouble(rdr6["blk_write_ms"]);
                    long totCalls = Convert.ToInt64(rdr6["total_calls"]);

                    double cpuBoundMs = Math.Max(0, totExec - (blkRead + blkWrite));
                    if (cpuBoundMs > 0)
                    {
                        MergeWaitItem(waitDict, "CPU: Query Execution", cpuBoundMs, totCalls);
                    }
                    if (blkRead > 0)
                    {
                        MergeWaitItem(waitDict, "IO: DataFileRead", blkRead, totCalls / 2);
                    }
                    if (blkWrite > 0)
                    {
                        MergeWaitItem(waitDict, "IO: DataFileWrite", blkWrite, totCalls / 4);
                    }
                }
            }
            catch { }

            // G. Database level cumulative DB reads / writes / conflicts
            try
            {
                await using var cmd7 = new NpgsqlCommand(@"
                    SELECT 
                        COALESCE(SUM(blk_read_time), 0) AS blk_read_ms,
                        COALESCE(SUM(blk_write_time), 0) AS blk_write_ms,
                        COALESCE(SUM(temp_files), 0) AS temp_files,
                        COALESCE(SUM(temp_bytes), 0) AS temp_bytes,
                        COALESCE(SUM(deadlocks), 0) AS deadlocks,
                        COALESCE(SUM(conflicts), 0) AS conflicts
                    FROM pg_stat_database;", conn);
                cmd7.CommandTimeout = 2;
                await using var rdr7 = await cmd7.ExecuteReaderAsync();
                if (await rdr7.ReadAsync())
                {
                    double dbReadMs = Convert.ToDouble(rdr7["blk_read_ms"]);
                    double dbWriteMs = Convert.ToDouble(rdr7["blk_write_ms"]);
                    long dbTemp = Convert.ToInt64(rdr7["temp_files"]);
                    long dbDeadlocks = Convert.ToInt64(rdr7["deadlocks"]);
                    long dbConflicts = Convert.ToInt64(rdr7["conflicts"]);

                    // The database-level block times are added only when step F did not already
                    // record DataFileRead or DataFileWrite, so the two sources do not stack.
                    // Counts are estimated as one per 5 ms, at least 1; 42 ms gives 8.
                    if (dbReadMs > 0 && !waitDict.ContainsKey("IO: DataFileRead"))
                    {
                        MergeWaitItem(waitDict, "IO: DataFileRead", dbReadMs, Math.Max(1, (long)(dbReadMs / 5.0)));
                    }
                    if (dbWriteMs > 0 && !waitDict.ContainsKey("IO: DataFileWrite"))
                    {
                        MergeWaitItem(waitDict, "IO: DataFileWrite", dbWriteMs, Math.Max(1, (long)(dbWriteMs / 5.0)));
                    }
                    // Each temporary file weighs 25. Deadlocks and recovery conflicts are combined
                    // at 1000 each.
                    if (dbTemp > 0)
                    {
                        MergeWaitItem(waitDict, "IO: TempFileSpill", dbTemp * 25.0, dbTemp);
                    }
                    if (dbDeadlocks > 0 || dbConflicts > 0)
                    {
                        MergeWaitItem(waitDict, "Lock: Deadlock Conflict", (dbDeadlocks + dbConflicts) * 1000.0, dbDeadlocks + dbConflicts);
                    }
                }
            }
            catch { }

            // H. Table-specific physical file Reads (heap_blks_read, idx_blks_read, toast_blks_read)
            try
            {
                // Top 6 user tables by blocks read from disk. Each kind gets its own per-table
                // entry, weighted 3.0 per heap block, 1.5 per index block and 2.0 per TOAST block.
                await using var cmd8 = new NpgsqlCommand(@"
                    SELECT 
                        relname,
                        COALESCE(heap_blks_read, 0) AS heap_read,
                        COALESCE(idx_blks_read, 0) AS idx_read,
                        COALESCE(toast_blks_read, 0) AS toast_read
                    FROM pg_statio_user_tables
                    WHERE heap_blks_read > 0 OR idx_blks_read > 0 OR toast_blks_read > 0
                    ORDER BY (COALESCE(heap_blks_read, 0) + COALESCE(idx_blks_read, 0) + COALESCE(toast_blks_read, 0)) DESC
                    LIMIT 6;", conn);
                cmd8.CommandTimeout = 2;
                await using var rdr8 = await cmd8.ExecuteReaderAsync();
                while (await rdr8.ReadAsync())
                {
                    string rel = rdr8["relname"] as string ?? "table";
                    long hRead = Convert.ToInt64(rdr8["heap_read"]);
                    long iRead = Convert.ToInt64(rdr8["idx_read"]);
                    long tRead = Convert.ToInt64(rdr8["toast_read"]);

                    if (hRead > 0) MergeWaitItem(waitDict, $"IO: TableScan ({rel})", hRead * 3.0, hRead);
                    if (iRead > 0) MergeWaitItem(waitDict, $"IO: IndexRead ({rel})", iRead * 1.5, iRead);
                    if (tRead > 0) MergeWaitItem(waitDict, $"IO: ToastRead ({rel})", tRead * 2.0, tRead);
                }
            }
            catch { }

            // Final Fallback
            if (waitDict.Count == 0)
            {
                // Applies when every source failed or returned nothing, so TopWaits always holds
                // at least one entry. Its count is the active session count, at least 1.
                waitDict["CPU: Normal Execution"] = new WaitTypeItem { Name = "CPU: Normal Execution", TasksCount = Math.Max(1, payload.ActiveSessions), WaitTimeMs = 100 };
            }

            // Ranks by weight, which mixes measured milliseconds with the fixed per-item weights
            // used above, and keeps ten.
            var topWaits = waitDict.Values
                .OrderByDescending(w => w.WaitTimeMs)
                .Take(10)
                .ToList();

            var totalWait = topWaits.Sum(w => w.WaitTimeMs);
            var totalCount = topWaits.Sum(w => w.TasksCount);

            // Percentages are relative to the kept ten only. Example: weights 3000 and 1000 give
            // 75.0 and 25.0.
            if (totalWait > 0)
            {
                foreach (var w in topWaits)
                {
                    w.Percentage = Math.Round((w.WaitTimeMs / totalWait) * 100.0, 1);
                }
            }

            payload.TopWaits = topWaits;
            // Average weight per counted item. Example: a total of 4000 over 5 items gives 800.0.
            payload.AvgWaitMs = totalCount > 0 ? Math.Round(totalWait / totalCount, 1) : 0;
        }
        catch (Exception ex)
        {
            // Only this step logs its failure. Errors in the sub-queries are swallowed earlier and
            // never reach here.
            _logger.LogWarning(ex, "Failed to collect PostgreSQL wait events for {Server}", srv.HostName);
        }

        // 5. Active Session Queue Snapshot (includes blocking Spids & queries in flight)
        try
        {
            // Lists sessions that are active, idle in a transaction, blocked, or blocking another
            // session. Blockers sort first, then blocked sessions, then the rest, each by longest
            // running, capped at 35. blocking_spid is the first blocker or 0. Duration runs from
            // query_start, else xact_start, else 0. command is the upper-cased first word of the
            // query, or the state when the query is empty.
            await using var cmd = new NpgsqlCommand(@"
                SELECT 
                    a.pid AS spid,
                    coalesce(a.state, 'active') AS status,
                    coalesce(a.datname, '') AS database_name,
                    coalesce(a.usename, '') AS login_name,
                    coalesce(a.client_addr::text, '') AS client_ip,
                    coalesce(a.wait_event, coalesce(a.wait_event_type, '')) AS wait_type,
                    round(extract(epoch from (now() - coalesce(a.query_start, a.xact_start, now()))) * 1000) AS duration_ms,
                    coalesce(left(a.query, 200), '') AS query_text,
                    upper(coalesce(nullif(split_part(trim(a.query), ' ', 1), ''), a.state)) AS command,
                    coalesce((pg_blocking_pids(a.pid))[1], 0) AS blocking_spid
                FROM pg_stat_activity a
                WHERE a.pid <> pg_backend_pid() 
                  AND (a.state = 'active' 
                       OR a.state = 'idle in transaction' 
                       OR cardinality(pg_blocking_pids(a.pid)) > 0
                       OR a.pid IN (SELECT unnest(pg_blocking_pids(p.pid)) FROM pg_stat_activity p))
                ORDER BY CASE WHEN a.pid IN (SELECT unnest(pg_blocking_pids(p.pid)) FROM pg_stat_activity p) THEN 1 
                              WHEN cardinality(pg_blocking_pids(a.pid)) > 0 THEN 2 ELSE 3 END,
                         duration_ms DESC NULLS LAST
                LIMIT 35;", conn);
            cmd.CommandTimeout = 3;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var list = new List<LiveSessionItem>();
            while (await rdr.ReadAsync())
            {
                // The client address is stored in ProgramName.
                list.Add(new LiveSessionItem
                {
                    Spid = Convert.ToInt32(rdr["spid"]),
                    Status = rdr["status"] as string ?? "active",
                    DatabaseName = rdr["database_name"] as string ?? "",
                    LoginName = rdr["login_name"] as string ?? "",
                    ProgramName = rdr["client_ip"] as string ?? "",
                    WaitType = rdr["wait_type"] as string ?? "",
                    ElapsedMs = rdr["duration_ms"] != DBNull.Value ? Convert.ToInt64(rdr["duration_ms"]) : 0,
                    BlockingSpid = Convert.ToInt32(rdr["blocking_spid"]),
                    Command = rdr["command"] as string ?? "SELECT",
                    QueryText = rdr["query_text"] as string ?? ""
                });
            }
            // Replaced even when the list is empty, so a quiet server clears sessions from an
            // earlier call.
            payload.ActiveSessionsList = list;
        }
        catch { }

        // 6. Real-Time In-Flight Operations Queue (running queries, joins, complex aggregations)
        try
        {
            // Groups active queries by database and by text with $n parameter markers replaced by
            // '?'. Example: "id = $1" and "id = $2" become one row. Texts of 5 characters or fewer
            // are skipped. The 15 longest-running groups are kept.
            await using var cmd = new NpgsqlCommand(@"
                SELECT
                    coalesce(datname, 'postgres') AS database_name,
                    regexp_replace(query, '\$\d+', '?', 'g') AS query_norm,
                    count(*) AS concurrent_count,
                    max(round(extract(epoch from (now() - query_start))*1000)) AS max_duration_ms,
                    min(round(extract(epoch from (now() - query_start))*1000)) AS min_duration_ms,
                    min(query_start) AS earliest_start
                FROM pg_stat_activity
                WHERE state = 'active'
                  AND pid <> pg_backend_pid()
                  AND length(query) > 5
                GROUP BY datname, regexp_replace(query, '\$\d+', '?', 'g')
                ORDER BY max_duration_ms DESC
                LIMIT 15;", conn);
            cmd.CommandTimeout = 2;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var list = new List<TopQueryItem>();
            // Restarts at 1 on every call, so the generated labels identify a row's position, not
            // a statement.
            int runCounter = 1;
            while (await rdr.ReadAsync())
            {
                // Null-guarded because extract over a null query_start yields NULL.
                long durationMs = rdr["max_duration_ms"] != DBNull.Value ? Convert.ToInt64(rdr["max_duration_ms"]) : 0;
                long minMs = rdr["min_duration_ms"] != DBNull.Value ? Convert.ToInt64(rdr["min_duration_ms"]) : 0;
                long concurrency = rdr["concurrent_count"] != DBNull.Value ? Convert.ToInt64(rdr["concurrent_count"]) : 1;
                DateTime? earliest = rdr["earliest_start"] != DBNull.Value ? Convert.ToDateTime(rdr["earliest_start"]) : null;

                // The label is a two-digit hex sequence: row 10 gets "#pg_run0A". TotalCpuMs holds
                // the longest elapsed time. AvgCpuMs is the midpoint of longest and shortest: 9000
                // and 3000 give 6000. Since count(*) is at least 1, the concurrency > 0 branch
                // applies to every grouped row.
                list.Add(new TopQueryItem
                {
                    QueryHash = "#pg_run" + (runCounter++).ToString("X2"),
                    QueryText = (rdr["query_norm"] as string ?? "").Trim(),
                    DatabaseName = rdr["database_name"] as string ?? "postgres",
                    TotalCpuMs = durationMs,
                    AvgCpuMs = concurrency > 0 ? Math.Round((durationMs + minMs) / 2.0, 0) : durationMs,
                    DurationSec = Math.Round(durationMs / 1000.0, 1),
                    ExecCount = concurrency,
                    PlanType = "In-Flight",
                    IsCurrentlyRunning = true,
                    SourceType = "Live In-Flight",
                    LastExecutedUtc = earliest ?? DateTime.UtcNow,
                    LastExecutedText = concurrency > 1 ? $"Running ×{concurrency}" : "Running Now"
                });
            }
            // Replaced even when empty, so finished queries drop out between calls.
            payload.RunningQueries = list;
        }
        catch { }

        // 7. Historical Top Queries via pg_stat_statements (cumulative plan-cache properties)
        try
        {
            // Top 15 statements by cumulative execution time. Texts containing pg_stat are
            // excluded, and the database name falls back to 'postgres' when the join finds none.
            // Logical reads are shared buffer hits plus reads.
            await using var cmd = new NpgsqlCommand(@"
                SELECT 
                    coalesce(datname, 'postgres') AS database_name,
                    query,
                    calls,
                    round(total_exec_time::numeric, 1) AS total_cpu_ms,
                    round(mean_exec_time::numeric, 1) AS avg_duration_ms,
                    coalesce(shared_blks_hit + shared_blks_read, 0) AS logical_reads,
                    coalesce(shared_blks_read, 0) AS physical_reads,
                    coalesce(shared_blks_written, 0) AS writes
                FROM pg_stat_statements s
                LEFT JOIN pg_database d ON s.dbid = d.oid
                WHERE query NOT LIKE '%pg_stat%'
                ORDER BY total_exec_time DESC
                LIMIT 15;", conn);
            cmd.CommandTimeout = 3;
            await using var rdr = await cmd.ExecuteReaderAsync();
            var list = new List<TopQueryItem>();
            int qCounter = 1;
            while (await rdr.ReadAsync())
            {
                // AvgCpuMs divides total time by calls, treating zero calls as one. Example:
                // 12,345.6 ms over 100 calls gives 123.5. DurationSec comes from mean_exec_time in
                // seconds. Every row is labelled as a cumulative plan-cache entry.
                list.Add(new TopQueryItem
                {
                    QueryHash = "#pg" + (qCounter++).ToString("X2"),
                    QueryText = (rdr["query"] as string ?? "").Trim(),
                    DatabaseName = rdr["database_name"] as string ?? "postgres",
                    TotalCpuMs = Convert.ToInt64(rdr["total_cpu_ms"]),
                    AvgCpuMs = Math.Round(Convert.ToDouble(rdr["total_cpu_ms"]) / Math.Max(1, Convert.ToInt64(rdr["calls"])), 1),
                    DurationSec = Math.Round(Convert.ToDouble(rdr["avg_duration_ms"]) / 1000.0, 1),
                    ExecCount = Convert.ToInt64(rdr["calls"]),
                    LogicalReads = Convert.ToInt64(rdr["logical_reads"]),
                    PhysicalReads = Convert.ToInt64(rdr["physical_reads"]),
                    Writes = Convert.ToInt64(rdr["writes"]),
                    PlanType = "Seq Scan",
                    IsCurrentlyRunning = false,
                    SourceType = "Plan Cache",
                    LastExecutedText = "Cumulative Cache"
                });
            }
            // Unlike RunningQueries, an empty result keeps the previous TopQueries.
            if (list.Count > 0)
            {
                payload.TopQueries = list;
            }
        }
        catch { }
    }

}
