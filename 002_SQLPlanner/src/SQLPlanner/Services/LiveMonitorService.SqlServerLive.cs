/*
 * Collects one live snapshot of a SQL Server instance into the LiveMetricsPayload passed in, by
 * running a fixed series of dynamic management view queries over a single opened connection. The
 * engine edition decides whether CPU and memory come from Azure SQL Database views or from the
 * instance-wide OS views. The later sections run the same way on both: connections, per-database
 * counts, deadlocks, waits, the session list, and in-flight and cached queries. CPU and disk I/O
 * rates need two polls: each call compares cumulative counters with the previous call's values,
 * kept per ServerId in _serverCpuSnapshots and _serverIoSnapshots, and then overwrites them. Each
 * section has its own try block, so a failing query leaves its payload fields as they were while
 * the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Data;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// Fills payload in place rather than returning values, so any field a section cannot read
    /// keeps the value the payload carried on entry. srv supplies the connection details, the
    /// HostName used for the cloud label and log messages, and the ServerId that keys the CPU and
    /// I/O snapshots between polls.
    /// </summary>
    private async Task ComputeFreshMetricsAsync(ServerDbInfo srv, LiveMetricsPayload payload)
    {
        // The connection string comes from BuildSqlServerCs with the arguments shown, and every
        // query below runs on the one connection built from it.
        var cs = BuildSqlServerCs(srv, 5, null);

        // The connection is disposed when the method returns, after all sections have run one
        // after another on it; no query here runs in parallel with another.
        await using var conn = new SqlConnection(cs);
        // Opening sits outside any try block, so an unreachable server or a login failure ends the
        // whole method with an exception for the caller instead of producing a half-filled
        // payload.
        await conn.OpenAsync();

        // 0. Identify Cloud Platform / Environment
        int editionType = 0;
        // EngineEdition is read as an integer. If the query fails or returns NULL, editionType
        // stays 0, which matches neither Azure value below and sends the code down the
        // instance-wide paths.
        try
        {
            await using var identCmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT);", conn);
            // Each metric query gets a command timeout of two or three seconds, so one slow view
            // can hold up the poll only briefly before its section gives up.
            identCmd.CommandTimeout = 2;
            var identObj = await identCmd.ExecuteScalarAsync();
            if (identObj != null && identObj != DBNull.Value)
                editionType = Convert.ToInt32(identObj);
        }
        catch { }

        // These two flags are the only ones taken from the engine itself, and only
        // isAzureSQLDatabase changes which CPU and memory queries run; edition 8 gets the same
        // queries as an on-premise instance.
        bool isAzureSQLDatabase = (editionType == 5);
        bool isManagedInstance = (editionType == 8);
        // Label order matters: the edition checks win first, then the host name suffixes. A host
        // ending in .database.windows.net whose edition query failed is labelled Azure SQL
        // Database here, but it still gets the instance-wide CPU and memory queries, because
        // isAzureSQLDatabase stays false.
        payload.CloudEnvironment = isAzureSQLDatabase ? "Azure SQL Database (PaaS)" 
                                 : isManagedInstance ? "Azure SQL Managed Instance (PaaS)" 
                                 : srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase) ? "AWS RDS SQL Server (PaaS)"
                                 : srv.HostName.Contains(".database.windows.net", StringComparison.OrdinalIgnoreCase) ? "Azure SQL Database (PaaS)"
                                 : "On-Premise / IaaS";

        // 1. Server CPU Utilization Sampling
        try
        {
            // On Azure SQL Database the newest row of sys.dm_db_resource_stats gives both figures
            // directly, with no delta sampling. HostCpu falls back to the database CPU when the
            // instance column is NULL.
            if (isAzureSQLDatabase)
            {
                // Azure SQL Database: Query sys.dm_db_resource_stats
                await using var cpuCmd = new SqlCommand(@"
                SELECT TOP 1 
                    CAST(avg_cpu_percent AS INT) AS SqlCpu,
                    CAST(ISNULL(avg_instance_cpu_percent, avg_cpu_percent) AS INT) AS HostCpu
                FROM sys.dm_db_resource_stats WITH (NOLOCK)
                ORDER BY end_time DESC;", conn);
                cpuCmd.CommandTimeout = 2;
                await using var reader = await cpuCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // A NULL column becomes 0 for SQL CPU, and host CPU then copies SQL CPU. If no
                    // row comes back, all three CPU fields keep their entry values.
                    payload.SqlCpuUtilization = reader["SqlCpu"] != DBNull.Value ? Convert.ToInt32(reader["SqlCpu"]) : 0;
                    payload.HostCpuUtilization = reader["HostCpu"] != DBNull.Value ? Convert.ToInt32(reader["HostCpu"]) : payload.SqlCpuUtilization;
                    payload.CpuUtilization = payload.SqlCpuUtilization;
                }
            }
            else
            {
                // 1A. SQL Server process CPU % — Delta-sampling dm_os_threads (usermode_time + kernel_time)
                try
                {
                    // Returns one row holding the thread CPU time summed over all threads, the
                    // logical CPU count and the server's ms_ticks clock. These cumulative values
                    // become a rate only when compared with the previous poll.
                    await using var threadCmd = new SqlCommand(@"
                    SELECT 
                        (SELECT CAST(SUM(CAST(usermode_time AS BIGINT) + CAST(kernel_time AS BIGINT)) AS BIGINT) FROM sys.dm_os_threads WITH (NOLOCK)) AS TotalCpuMs,
                        (SELECT cpu_count FROM sys.dm_os_sys_info WITH (NOLOCK)) AS CpuCount,
                        (SELECT ms_ticks FROM sys.dm_os_sys_info WITH (NOLOCK)) AS MsTicks;", conn);
                    threadCmd.CommandTimeout = 2;
                    await using var threadReader = await threadCmd.ExecuteReaderAsync();
                    if (await threadReader.ReadAsync() && threadReader["TotalCpuMs"] != DBNull.Value)
                    {
                        long totalCpuMs = Convert.ToInt64(threadReader["TotalCpuMs"]);
                        // A NULL CPU count or ms_ticks falls back to this client machine's
                        // processor count and tick counter.
                        int cpuCount = threadReader["CpuCount"] != DBNull.Value
                            ? Convert.ToInt32(threadReader["CpuCount"])
                            : Environment.ProcessorCount;
                        long msTicks = threadReader["MsTicks"] != DBNull.Value
                            ? Convert.ToInt64(threadReader["MsTicks"])
                            : Environment.TickCount64;

                        // Delta-sample: compare with previous snapshot for this server
                        if (_serverCpuSnapshots.TryGetValue(srv.ServerId, out var prevCpu) && prevCpu.CpuCount > 0)
                        {
                            // A rate needs a previous snapshot with a positive CPU count. On the
                            // first poll for a server nothing is computed here, and only the
                            // snapshot below is stored.
                            long deltaMs = totalCpuMs - prevCpu.TotalCpuMs;
                            long deltaTicks = msTicks - prevCpu.MsTicks;
                            // The sample is used only if more than 300 ms of server time passed
                            // and the CPU total did not go down. Otherwise SqlCpuUtilization is
                            // left as it is, while the snapshot is still replaced.
                            if (deltaTicks > 300 && deltaMs >= 0)
                            {
                                // CPU % = (delta_cpu_ms / delta_elapsed_ms) / cpu_count * 100
                                double cpuPct = ((double)deltaMs / (deltaTicks * prevCpu.CpuCount)) * 100.0;
                                // Worked example: 4,000 ms of thread CPU over 1,000 ms of ticks on
                                // 8 CPUs gives 4000 / (1000 × 8) × 100 = 50.0. The result is
                                // rounded to one decimal and clamped to 0–100, and the divisor
                                // uses the previous snapshot's CPU count, not the current one.
                                payload.SqlCpuUtilization = Math.Max(0, Math.Min(100, Math.Round(cpuPct, 1)));
                            }
                        }

                        // Store current snapshot for next poll delta
                        _serverCpuSnapshots[srv.ServerId] = new ServerCpuSnapshot
                        {
                            TotalCpuMs = totalCpuMs,
                            MsTicks = msTicks,
                            CpuCount = cpuCount,
                            SampleTimeUtc = DateTime.UtcNow
                        };
                    }
                }
                catch { }

                // 1B. Ring Buffer SystemHealth: SQL Server process CPU and system idle
                int sqlCpuPct = 0;
                // These defaults stand when the ring buffer read fails or returns no row: SQL CPU
                // 0 and idle 50. With them, the host estimate below assumes other processes take
                // 50%.
                int hostIdlePct = 50;
                try
                {
                    // Reads the scheduler monitor ring buffer and keeps only records carrying a
                    // SystemHealth element. It takes the record with the highest id as the latest
                    // and extracts the SQL process CPU and the system idle percentage from its
                    // XML.
                    await using var ringCmd = new SqlCommand(@"
                    SELECT TOP 1 
                        record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS SqlCpu,
                        record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS SystemIdle
                    FROM (
                        SELECT CAST(record AS xml) AS record 
                        FROM sys.dm_os_ring_buffers WITH (NOLOCK)
                        WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' 
                          AND record LIKE '%<SystemHealth>%'
                    ) AS x
                    ORDER BY record.value('(./Record/@id)[1]', 'int') DESC;", conn);
                    ringCmd.CommandTimeout = 2;
                    await using var reader = await ringCmd.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        hostIdlePct = reader["SystemIdle"] != DBNull.Value ? Convert.ToInt32(reader["SystemIdle"]) : 50;
                        sqlCpuPct = reader["SqlCpu"] != DBNull.Value ? Convert.ToInt32(reader["SqlCpu"]) : 0;
                    }
                }
                catch { }

                // Use the ring buffer SQL CPU only when thread sampling produced no value
                if (payload.SqlCpuUtilization == 0 && sqlCpuPct > 0)
                {
                    // The ring buffer figure is already a percentage, so it is only clamped to
                    // 0–100. It is used only when SqlCpuUtilization is still zero at this point,
                    // so a thread-based delta always takes precedence.
                    payload.SqlCpuUtilization = Math.Max(0, Math.Min(100, sqlCpuPct));
                }

                // Host CPU = SQL CPU plus CPU used by other processes (100 - idle - SQL)
                double otherCpuPct = Math.Max(0, 100 - hostIdlePct - sqlCpuPct);
                // The ring buffer's own SQL CPU is subtracted to get the share used by other
                // processes, which is then added to the chosen SQL CPU. Example: idle 60 and ring
                // SQL 25 give other = 15, so a thread-sampled SQL CPU of 30 makes host 45. Max
                // keeps host from falling below SQL CPU, and Min caps it at 100.
                payload.HostCpuUtilization = Math.Max(payload.SqlCpuUtilization, Math.Min(100, Math.Round(payload.SqlCpuUtilization + otherCpuPct, 1)));
                // On both paths, CpuUtilization mirrors the SQL process figure, not the host
                // figure.
                payload.CpuUtilization = payload.SqlCpuUtilization;
            }
        }
        catch { }

        // 2. Server Memory Utilization Sampling
        try
        {
            // The Azure SQL Database branch has no OS-wide memory view here, so the job object's
            // process memory limit serves as the total and the SQL process's physical memory
            // serves as the used amount.
            if (isAzureSQLDatabase)
            {
                // Azure SQL Database: Query sys.dm_os_process_memory
                await using var memCmd = new SqlCommand(@"
                SELECT 
                    (SELECT process_memory_limit_mb / 1024.0 FROM sys.dm_os_job_object WITH (NOLOCK)) AS TotalMemGB,
                    physical_memory_in_use_kb / 1024.0 / 1024.0 AS UsedMemGB,
                    memory_utilization_percentage AS SqlMemPct,
                    process_physical_memory_low AS SqlMemLow
                FROM sys.dm_os_process_memory WITH (NOLOCK);", conn);
                memCmd.CommandTimeout = 2;
                await using var reader = await memCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    if (reader["TotalMemGB"] != DBNull.Value)
                        payload.HostMemoryTotalGB = Math.Round(Convert.ToDouble(reader["TotalMemGB"]), 1);
                    if (reader["UsedMemGB"] != DBNull.Value)
                        payload.SqlMemoryUsedGB = Math.Round(Convert.ToDouble(reader["UsedMemGB"]), 2);

                    // Host used, free and percentage are all derived from the SQL process here.
                    // Example: a 16.0 GB limit with 4.00 GB in use gives free 12.0 and 25.0%. A
                    // zero total gives 0% rather than dividing by zero.
                    payload.HostMemoryUsedGB = payload.SqlMemoryUsedGB;
                    payload.HostMemoryFreeGB = Math.Max(0.0, payload.HostMemoryTotalGB - payload.HostMemoryUsedGB);
                    payload.HostMemoryPct = payload.HostMemoryTotalGB > 0 ? Math.Round((payload.HostMemoryUsedGB / payload.HostMemoryTotalGB) * 100.0, 1) : 0;
                    payload.SqlMemoryPct = payload.HostMemoryPct;
                    // Memory pressure comes only from process_physical_memory_low, and a NULL
                    // counts as no pressure.
                    payload.IsSqlMemoryLow = reader["SqlMemLow"] != DBNull.Value && Convert.ToBoolean(reader["SqlMemLow"]);
                    payload.SqlMemoryState = payload.IsSqlMemoryLow ? "OS Memory Pressure" : "Optimal (PaaS Limit)";
                    // Aliases
                    payload.TotalMemoryGB = payload.HostMemoryTotalGB;
                    // These alias fields repeat the host figures under the generic names, and both
                    // branches set them.
                    payload.UsedMemoryGB = payload.HostMemoryUsedGB;
                    payload.MemoryPct = payload.HostMemoryPct;
                }
            }
            else
            {
                // 2A. OS-Level Memory (sys.dm_os_sys_memory — more accurate than process_memory for host %)
                await using var osMemCmd = new SqlCommand(@"
                SELECT 
                    (SELECT total_physical_memory_kb / 1024.0 / 1024.0 FROM sys.dm_os_sys_memory WITH (NOLOCK)) AS HostTotalGB,
                    (SELECT available_physical_memory_kb / 1024.0 / 1024.0 FROM sys.dm_os_sys_memory WITH (NOLOCK)) AS HostAvailGB,
                    (SELECT physical_memory_in_use_kb / 1024.0 / 1024.0 FROM sys.dm_os_process_memory WITH (NOLOCK)) AS SqlProcGB,
                    (SELECT memory_utilization_percentage FROM sys.dm_os_process_memory WITH (NOLOCK)) AS SqlMemPct,
                    (SELECT process_physical_memory_low FROM sys.dm_os_process_memory WITH (NOLOCK)) AS SqlMemLow,
                    (SELECT cntr_value / 1024.0 / 1024.0 FROM sys.dm_os_performance_counters WITH (NOLOCK) 
                     WHERE counter_name = 'Total Server Memory (KB)' AND object_name LIKE '%:Memory Manager%') AS TotalServerMemGB,
                    (SELECT cntr_value / 1024.0 / 1024.0 FROM sys.dm_os_performance_counters WITH (NOLOCK) 
                     WHERE counter_name = 'Target Server Memory (KB)' AND object_name LIKE '%:Memory Manager%') AS TargetServerMemGB,
                    (SELECT CAST(value_in_use AS FLOAT) / 1024.0 FROM sys.configurations WITH (NOLOCK) WHERE configuration_id = 1544) AS MaxServerMemGB;", conn);
                // The query above returns one row in GB: host totals from sys.dm_os_sys_memory,
                // the SQL process's own use, the Memory Manager's total and target server memory
                // counters, and the sys.configurations row selected by id and read as
                // MaxServerMemGB.
                osMemCmd.CommandTimeout = 2;
                await using var osReader = await osMemCmd.ExecuteReaderAsync();
                if (await osReader.ReadAsync())
                {
                    if (osReader["HostTotalGB"] != DBNull.Value)
                        payload.HostMemoryTotalGB = Math.Round(Convert.ToDouble(osReader["HostTotalGB"]), 1);
                    if (osReader["HostAvailGB"] != DBNull.Value)
                        payload.HostMemoryFreeGB = Math.Round(Convert.ToDouble(osReader["HostAvailGB"]), 1);
                    
                    // Calculate used from total - available (more reliable than physical_memory_in_use_kb % etc.)
                    payload.HostMemoryUsedGB = Math.Max(0.0, Math.Round(payload.HostMemoryTotalGB - payload.HostMemoryFreeGB, 1));
                    // Used memory is total minus available, both already rounded to one decimal
                    // and floored at 0. Example: 32.0 GB total and 8.0 GB available give 24.0 used
                    // and 75.0%. With a total of 0, the percentage keeps its entry value rather
                    // than dividing by zero.
                    if (payload.HostMemoryTotalGB > 0)
                    {
                        payload.HostMemoryPct = Math.Round((payload.HostMemoryUsedGB / payload.HostMemoryTotalGB) * 100.0, 1);
                    }
                    
                    // SQL Server process memory
                    if (osReader["SqlProcGB"] != DBNull.Value)
                        payload.SqlMemoryUsedGB = Math.Round(Convert.ToDouble(osReader["SqlProcGB"]), 2);
                    
                    // Target / Total / Max
                    if (osReader["TargetServerMemGB"] != DBNull.Value)
                        payload.SqlMemoryTargetGB = Math.Round(Convert.ToDouble(osReader["TargetServerMemGB"]), 2);
                    if (osReader["TotalServerMemGB"] != DBNull.Value)
                        payload.SqlMemoryTotalGB = Math.Round(Convert.ToDouble(osReader["TotalServerMemGB"]), 2);
                    if (osReader["MaxServerMemGB"] != DBNull.Value)
                        payload.SqlMaxMemoryGB = Math.Round(Convert.ToDouble(osReader["MaxServerMemGB"]), 1);
                    
                    // Unlike the Azure branch, a NULL low-memory flag here leaves IsSqlMemoryLow
                    // as it was on entry.
                    if (osReader["SqlMemLow"] != DBNull.Value)
                        payload.IsSqlMemoryLow = Convert.ToBoolean(osReader["SqlMemLow"]);
                    
                    // SQL as % of host total (NOT process_memory_utilization_percentage which is vs buffer pool target)
                    if (payload.HostMemoryTotalGB > 0)
                    {
                        // Example: a 12.00 GB SQL process on a 32.0 GB host gives 37.5%.
                        payload.SqlMemoryPct = Math.Round((payload.SqlMemoryUsedGB / payload.HostMemoryTotalGB) * 100.0, 1);
                    }
                    
                    // OS pressure wins over high usage. Host usage above 85% is still reported
                    // when SQL itself shows no low-memory flag.
                    payload.SqlMemoryState = payload.IsSqlMemoryLow ? "OS Memory Pressure" 
                                            : payload.HostMemoryPct > 85 ? "High Host Usage" 
                                            : "Optimal (No OS Signal)";
                    // Aliases
                    payload.TotalMemoryGB = payload.HostMemoryTotalGB;
                    payload.UsedMemoryGB = payload.HostMemoryUsedGB;
                    payload.MemoryPct = payload.HostMemoryPct;
                }
            }

            // 3. Buffer Cache Hit Ratio
            await using var pleCmd = new SqlCommand(@"
            SELECT CAST(CAST(a.cntr_value AS FLOAT) / NULLIF(CAST(b.cntr_value AS FLOAT), 0) * 100.0 AS DECIMAL(5,2)) AS HitRatio
            FROM sys.dm_os_performance_counters a WITH (NOLOCK)
            CROSS JOIN sys.dm_os_performance_counters b WITH (NOLOCK)
            WHERE a.counter_name = 'Buffer cache hit ratio' 
              AND b.counter_name = 'Buffer cache hit ratio base'
              AND a.object_name LIKE '%:Buffer Manager%' 
              AND b.object_name LIKE '%:Buffer Manager%';", conn);
            // This and the I/O sample below sit inside the memory section's try block, so any
            // memory query failure skips both. The hit ratio is the counter divided by its base
            // counter times 100; a zero base becomes NULL via NULLIF and leaves
            // BufferCacheHitRatio untouched.
            pleCmd.CommandTimeout = 2;
            var bchr = await pleCmd.ExecuteScalarAsync();
            if (bchr != null && bchr != DBNull.Value)
            {
                payload.BufferCacheHitRatio = Convert.ToDouble(bchr);
            }

            // 4. Disk I/O Throughput sampling (dm_io_virtual_file_stats)
            try
            {
                // Sums reads, writes and bytes over every database file. Like the CPU figures,
                // these cumulative totals become rates only against the previous poll's snapshot.
                await using var ioCmd = new SqlCommand(@"
                SELECT 
                    CAST(SUM(num_of_reads + num_of_writes) AS BIGINT) AS TotalIoCount,
                    CAST(SUM(num_of_bytes_read + num_of_bytes_written) / (1024.0 * 1024.0) AS FLOAT) AS TotalIoMB
                FROM sys.dm_io_virtual_file_stats(NULL, NULL);", conn);
                ioCmd.CommandTimeout = 2;
                await using var reader = await ioCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    if (reader["TotalIoCount"] != DBNull.Value)
                    {
                        long currentIoCount = Convert.ToInt64(reader["TotalIoCount"]);
                        double currentIoMb = reader["TotalIoMB"] != DBNull.Value ? Convert.ToDouble(reader["TotalIoMB"]) : 0.0;
                        // Elapsed time for the rate is measured with this machine's UTC clock, not
                        // the server's.
                        DateTime now = DateTime.UtcNow;
                    
                        if (_serverIoSnapshots.TryGetValue(srv.ServerId, out var prevIo))
                        {
                            long deltaIos = currentIoCount - prevIo.TotalIoCount;
                            double deltaMb = currentIoMb - prevIo.TotalIoMB;
                            // Elapsed time is floored at 0.5 s, so two polls close together cannot
                            // divide by a tiny or zero interval.
                            double timeSec = Math.Max(0.5, (now - prevIo.SampleTimeUtc).TotalSeconds);
                        
                            // A drop in the I/O count skips the rate for this poll and leaves
                            // DiskIoPct as it was. The snapshot below is still replaced, so the
                            // next poll measures from the new totals.
                            if (deltaIos >= 0)
                            {
                                double deltaIosPerSec = deltaIos / timeSec;
                                double deltaMbPerSec = Math.Max(0, deltaMb / timeSec);
                            
                                // The score treats 150 IOPS as 50 points and 15 MB/s as 30 points,
                                // then clamps the result to 2–98; a fully idle interval reports
                                // 0.5. Example: 75 IOPS and 3 MB/s give 25 + 6 = 31.0, while 300
                                // IOPS and 6 MB/s give 112, clamped to 98.0.
                                double ioPct = (deltaIosPerSec > 0 || deltaMbPerSec > 0) 
                                    ? Math.Min(98.0, Math.Max(2.0, (deltaIosPerSec / 150.0) * 50.0 + (deltaMbPerSec / 15.0) * 30.0)) 
                                    : 0.5;
                                payload.DiskIoPct = Math.Round(ioPct, 1);
                            }
                        }
                        else
                        {
                            // With no previous snapshot, the percentage is estimated from host CPU
                            // and ActiveSessions and clamped to 5–95. ActiveSessions is assigned
                            // by the sessions section further down, so here it holds the payload's
                            // entry value. Example: host CPU 40 and 5 sessions give 12 + 15 = 27.
                            payload.DiskIoPct = Math.Min(95.0, Math.Max(5.0, payload.HostCpuUtilization * 0.3 + payload.ActiveSessions * 3.0));
                        }
                    
                        // The snapshot is overwritten on every successful read, so each rate
                        // covers only the time since the previous poll for this ServerId.
                        _serverIoSnapshots[srv.ServerId] = new ServerIoSnapshot
                        {
                            TotalIoCount = currentIoCount,
                            TotalIoMB = currentIoMb,
                            SampleTimeUtc = now
                        };
                    }
                }
            }
            catch
            {
                // If the I/O query fails, the same CPU-and-sessions estimate is used and no
                // snapshot is stored.
                payload.DiskIoPct = Math.Min(95.0, Math.Max(5.0, payload.HostCpuUtilization * 0.3 + payload.ActiveSessions * 3.0));
            }
        }
        catch { }

        // 4. Connections & Sessions
        try
        {
            // Counts user sessions three ways: all of them; those above session id 50 with a
            // request or an open transaction; and requests waiting on another session. The total
            // feeds PctOfTotal in the next section, which therefore has to run after this one.
            await using var connCmd = new SqlCommand(@"
            SELECT 
                COUNT(*) AS TotalConnections,
                SUM(CASE WHEN (r.status IS NOT NULL OR s.open_transaction_count > 0) AND s.session_id > 50 THEN 1 ELSE 0 END) AS ActiveSessions,
                SUM(CASE WHEN r.blocking_session_id <> 0 THEN 1 ELSE 0 END) AS BlockedSessions
            FROM sys.dm_exec_sessions s WITH (NOLOCK)
            LEFT JOIN sys.dm_exec_requests r WITH (NOLOCK) ON s.session_id = r.session_id
            WHERE s.is_user_process = 1;", conn);
            connCmd.CommandTimeout = 3;
            await using var reader = await connCmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // NULL sums, as when no user sessions exist, are read as 0.
                payload.TotalConnections = reader["TotalConnections"] != DBNull.Value ? Convert.ToInt32(reader["TotalConnections"]) : 0;
                payload.ActiveSessions = reader["ActiveSessions"] != DBNull.Value ? Convert.ToInt32(reader["ActiveSessions"]) : 0;
                payload.BlockedSessions = reader["BlockedSessions"] != DBNull.Value ? Convert.ToInt32(reader["BlockedSessions"]) : 0;
            }
        }
        catch (Exception dbEx)
        {
            // Unlike most sections, a failure here is logged with the host name instead of being
            // ignored.
            _logger.LogWarning(dbEx, "Failed to query connections and sessions for {Server}", srv.HostName);
        }

        // 4.5 Connections by Database (database connection distribution)
        try
        {
            // Groups user sessions by database, and a database id with no name resolves to master.
            // ActiveSessions here counts only sessions with a request, without the
            // open-transaction and id rules of the section above.
            await using var dbConnCmd = new SqlCommand(@"
            SELECT 
                ISNULL(DB_NAME(s.database_id), 'master') AS DatabaseName,
                COUNT(*) AS TotalConnections,
                SUM(CASE WHEN r.status IS NOT NULL THEN 1 ELSE 0 END) AS ActiveSessions
            FROM sys.dm_exec_sessions s WITH (NOLOCK)
            LEFT JOIN sys.dm_exec_requests r WITH (NOLOCK) ON s.session_id = r.session_id
            WHERE s.is_user_process = 1
            GROUP BY s.database_id
            ORDER BY TotalConnections DESC;", conn);
            dbConnCmd.CommandTimeout = 3;
            await using var dbReader = await dbConnCmd.ExecuteReaderAsync();
            var dbConnList = new List<DatabaseConnectionItem>();
            while (await dbReader.ReadAsync())
            {
                int total = Convert.ToInt32(dbReader["TotalConnections"]);
                // PctOfTotal is this database's count over the instance total from the section
                // above. Example: 30 of 120 connections gives 25.0, and if that total is 0 the
                // share is 0.
                dbConnList.Add(new DatabaseConnectionItem
                {
                    DatabaseName = dbReader["DatabaseName"] as string ?? "master",
                    TotalConnections = total,
                    ActiveSessions = dbReader["ActiveSessions"] != DBNull.Value ? Convert.ToInt32(dbReader["ActiveSessions"]) : 0,
                    PctOfTotal = payload.TotalConnections > 0 ? Math.Round((total * 100.0 / payload.TotalConnections), 1) : 0
                });
            }
            // The list is assigned only after every row is read, so a failure partway leaves the
            // payload's existing DatabaseConnections in place.
            payload.DatabaseConnections = dbConnList;
        }
        catch { }

        // 5. Deadlocks counter (from performance_counters)
        try
        {
            // Reads the _Total instance of the deadlocks counter as its raw cntr_value, with no
            // delta against an earlier poll.
            await using var dlCmd = new SqlCommand(@"
            SELECT cntr_value 
            FROM sys.dm_os_performance_counters WITH (NOLOCK)
            WHERE counter_name = 'Number of Deadlocks/sec' AND instance_name = '_Total';", conn);
            dlCmd.CommandTimeout = 3;
            var dlObj = await dlCmd.ExecuteScalarAsync();
            if (dlObj != null && dlObj != DBNull.Value)
            {
                payload.Deadlocks = Convert.ToInt32(dlObj);
            }
        }
        catch { }

        // 5.5 SQL Server Wait Stats — Top wait types for diagnostics
        try
        {
            // Takes the ten wait types with the most wait time, after excluding the types named in
            // the NOT IN list.
            await using var waitCmd = new SqlCommand(@"
            SELECT TOP 10 
                wait_type, 
                waiting_tasks_count, 
                wait_time_ms, 
                signal_wait_time_ms
            FROM sys.dm_os_wait_stats WITH (NOLOCK)
            WHERE wait_type NOT IN (
                'CLR_SEMAPHORE','LAZYWRITER_SLEEP','RESOURCE_QUEUE','SLEEP_TASK',
                'SLEEP_SYSTEMTASK','SQLTRACE_BUFFER_FLUSH','WAITFOR','LOGMGR_QUEUE',
                'CHECKPOINT_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH','XE_TIMER_EVENT',
                'BROKER_TO_FLUSH','BROKER_TASK_STOP','CLR_MANUAL_EVENT','CLR_AUTO_EVENT',
                'DISPATCHER_QUEUE_SEMAPHORE','FT_IFTS_SCHEDULER_IDLE_WAIT','XE_DISPATCHER_WAIT',
                'XE_DISPATCHER_JOIN','DIRTY_PAGE_POLL','HADR_FILESTREAM_IOMGR_IOCOMPLETION','QDS_PERSIST_TASK_MAIN_LOOP_SLEEP',
                'PREEMPTIVE_OS_AUTHENTICATIONOPS','BROKER_RECEIVE_WAITFOR','SP_SERVER_DIAGNOSTICS_SLEEP'
            )
            ORDER BY wait_time_ms DESC;", conn);
            waitCmd.CommandTimeout = 3;
            await using var waitReader = await waitCmd.ExecuteReaderAsync();
            var waitList = new List<WaitTypeItem>();
            double totalWaitTime = 0;
            while (await waitReader.ReadAsync())
            {
                double waitTime = Convert.ToDouble(waitReader["wait_time_ms"]);
                // The running total covers only these ten rows, so each Percentage is a share of
                // the top ten, not of all waits.
                totalWaitTime += waitTime;
                waitList.Add(new WaitTypeItem
                {
                    Name = waitReader["wait_type"] as string ?? "",
                    WaitTimeMs = waitTime,
                    TasksCount = Convert.ToInt64(waitReader["waiting_tasks_count"])
                });
            }
            // Calculate percentages
            if (totalWaitTime > 0)
            {
                foreach (var w in waitList)
                {
                    // Example: waits of 600, 300 and 100 ms give 60.0, 30.0 and 10.0%.
                    w.Percentage = Math.Round((w.WaitTimeMs / totalWaitTime) * 100.0, 1);
                }
            }
            payload.TopWaits = waitList;
            if (waitList.Count > 0)
            {
                // AvgWaitMs describes only the top wait type: its wait time divided by its task
                // count, with the count floored at 1. Example: 5,000 ms over 200 tasks gives 25.0.
                payload.AvgWaitMs = Math.Round(waitList[0].WaitTimeMs / Math.Max(1L, waitList[0].TasksCount), 1);
            }
        }
        catch { }

        // 6. Active Sessions & Blocking Sessions (sampled for top view)
        try
        {
            // Lists up to 40 user sessions, other than this connection, that have a request, hold
            // an open transaction or are blocking another request. Head blockers come first, then
            // blocked requests, then other running requests, then the rest, each group ordered by
            // longest wait and then most CPU.
            await using var actCmd = new SqlCommand(@"
            SELECT TOP 40
                s.session_id AS Spid,
                ISNULL(r.status, s.status) AS Status,
                ISNULL(DB_NAME(ISNULL(r.database_id, s.database_id)), '') AS DatabaseName,
                ISNULL(s.login_name, '') AS LoginName,
                ISNULL(s.program_name, '') AS ProgramName,
                ISNULL(r.wait_type, '') AS WaitType,
                ISNULL(CAST(r.wait_time AS BIGINT), 0) AS WaitTimeMs,
                ISNULL(r.blocking_session_id, 0) AS BlockingSpid,
                ISNULL(CAST(r.cpu_time AS BIGINT), CAST(s.cpu_time AS BIGINT)) AS CpuMs,
                ISNULL(CAST(r.total_elapsed_time AS BIGINT), CAST(ISNULL(DATEDIFF(second, s.last_request_start_time, GETDATE()), 0) AS BIGINT) * 1000) AS ElapsedMs,
                ISNULL(r.command, CASE WHEN s.open_transaction_count > 0 THEN 'OPEN TRAN (' + CAST(s.open_transaction_count AS VARCHAR) + ')' ELSE s.status END) AS Command,
                ISNULL(SUBSTRING(t.text, (ISNULL(r.statement_start_offset, 0)/2)+1, 
                    ((CASE ISNULL(r.statement_end_offset, -1) WHEN -1 THEN DATALENGTH(t.text) ELSE r.statement_end_offset END - ISNULL(r.statement_start_offset, 0))/2) + 1), ISNULL(t.text, '')) AS QueryText
            FROM sys.dm_exec_sessions s WITH (NOLOCK)
            LEFT JOIN sys.dm_exec_requests r WITH (NOLOCK) ON s.session_id = r.session_id
            LEFT JOIN sys.dm_exec_connections c WITH (NOLOCK) ON s.session_id = c.session_id
            OUTER APPLY sys.dm_exec_sql_text(ISNULL(r.sql_handle, c.most_recent_sql_handle)) t
            WHERE s.session_id <> @@SPID AND s.is_user_process = 1
              AND (r.session_id IS NOT NULL 
                   OR s.open_transaction_count > 0 
                   OR s.session_id IN (SELECT blocking_session_id FROM sys.dm_exec_requests WITH (NOLOCK) WHERE blocking_session_id > 0))
            ORDER BY CASE WHEN s.session_id IN (SELECT blocking_session_id FROM sys.dm_exec_requests WITH (NOLOCK) WHERE blocking_session_id > 0) THEN 1
                          WHEN ISNULL(r.blocking_session_id, 0) > 0 THEN 2
                          WHEN r.session_id IS NOT NULL THEN 3 ELSE 4 END,
                     ISNULL(r.wait_time, 0) DESC, ISNULL(r.cpu_time, s.cpu_time) DESC;", conn);
            // Sessions without a request fall back to the session's status and CPU, the
            // connection's most recent SQL text, and whole seconds since the last request start
            // times 1000 as elapsed time. The statement is cut from the batch by halving the byte
            // offsets into characters, with -1 meaning the end of the text.
            actCmd.CommandTimeout = 3;
            await using var actReader = await actCmd.ExecuteReaderAsync();
            var activeList = new List<LiveSessionItem>();
            while (await actReader.ReadAsync())
            {
                // ISNULL in the query already supplies every column, so the C# defaults here apply
                // only if a column still comes back NULL.
                activeList.Add(new LiveSessionItem
                {
                    Spid = Convert.ToInt32(actReader["Spid"]),
                    Status = actReader["Status"] as string ?? "Running",
                    DatabaseName = actReader["DatabaseName"] as string ?? "",
                    LoginName = actReader["LoginName"] as string ?? "",
                    ProgramName = actReader["ProgramName"] as string ?? "",
                    WaitType = actReader["WaitType"] as string ?? "",
                    WaitTimeMs = Convert.ToInt64(actReader["WaitTimeMs"]),
                    BlockingSpid = Convert.ToInt32(actReader["BlockingSpid"]),
                    CpuMs = Convert.ToInt64(actReader["CpuMs"]),
                    ElapsedMs = Convert.ToInt64(actReader["ElapsedMs"]),
                    Command = actReader["Command"] as string ?? "",
                    QueryText = actReader["QueryText"] as string ?? ""
                });
            }
            payload.ActiveSessionsList = activeList;
        }
        catch (Exception activeEx)
        {
            _logger.LogWarning(activeEx, "Failed to query active sessions list for {Server}", srv.HostName);
        }

        // 7. Running Queries — In-Flight requests grouped by statement
        try
        {
            // Groups in-flight requests by sql_handle and text, so several sessions running the
            // same batch become one row. CPU and reads are summed, duration is the longest, start
            // time is the earliest, and ConcurrentSessions counts distinct sessions; the top 15 by
            // summed CPU are kept.
            await using var rqCmd = new SqlCommand(@"
            SELECT TOP 15
                ISNULL(SUBSTRING(st.text, (MAX(r.statement_start_offset)/2)+1,
                    ((CASE MAX(r.statement_end_offset) WHEN -1 THEN DATALENGTH(st.text) ELSE MAX(r.statement_end_offset) END - MAX(r.statement_start_offset))/2) + 1), st.text) AS QueryText,
                ISNULL(DB_NAME(MAX(r.database_id)), 'master') AS DatabaseName,
                SUM(r.cpu_time) AS TotalCpuMs,
                MAX(r.total_elapsed_time) AS DurationMs,
                SUM(r.logical_reads) AS LogicalReads,
                SUM(r.reads) AS PhysicalReads,
                SUM(r.writes) AS Writes,
                MIN(r.start_time) AS StartTime,
                COUNT(DISTINCT r.session_id) AS ConcurrentSessions,
                CONVERT(VARCHAR(128), MAX(r.plan_handle), 1) AS PlanHandleHex,
                CONVERT(VARCHAR(128), r.sql_handle, 1) AS SqlHandleHex,
                MAX(r.statement_start_offset) AS StmtStart,
                MAX(r.statement_end_offset) AS StmtEnd
            FROM sys.dm_exec_requests r WITH (NOLOCK)
            CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) st
            WHERE r.session_id <> @@SPID AND r.status <> 'background' AND r.command NOT IN ('TASK MANAGER', 'SIGNAL MONITOR')
            GROUP BY r.sql_handle, st.text
            ORDER BY TotalCpuMs DESC;", conn);
            rqCmd.CommandTimeout = 2;
            await using var rqReader = await rqCmd.ExecuteReaderAsync();
            var rqList = new List<TopQueryItem>();
            int counter = 1;
            while (await rqReader.ReadAsync())
            {
                // Rows whose text is blank after trimming are skipped before the counter advances,
                // so the labels stay consecutive.
                string qText = (rqReader["QueryText"] as string ?? "").Trim();
                if (string.IsNullOrWhiteSpace(qText)) continue;

                long durationMs = Convert.ToInt64(rqReader["DurationMs"]);
                long sessions = rqReader["ConcurrentSessions"] != DBNull.Value ? Convert.ToInt64(rqReader["ConcurrentSessions"]) : 1;
                DateTime? startTime = rqReader["StartTime"] != DBNull.Value ? Convert.ToDateTime(rqReader["StartTime"]) : (DateTime?)null;

                // QueryHash is a positional label: the first kept row is #live01 and the tenth is
                // #live0A. AvgCpuMs is set to the same summed CPU as TotalCpuMs, and ExecCount
                // holds the number of concurrent sessions.
                rqList.Add(new TopQueryItem
                {
                    QueryHash = "#live" + (counter++).ToString("X2"),
                    QueryText = qText,
                    DatabaseName = rqReader["DatabaseName"] as string ?? "master",
                    TotalCpuMs = Convert.ToInt64(rqReader["TotalCpuMs"]),
                    AvgCpuMs = Convert.ToInt64(rqReader["TotalCpuMs"]),
                    DurationSec = Math.Round(durationMs / 1000.0, 1),
                    ExecCount = sessions,
                    LogicalReads = rqReader["LogicalReads"] != DBNull.Value ? Convert.ToInt64(rqReader["LogicalReads"]) : 0,
                    PhysicalReads = rqReader["PhysicalReads"] != DBNull.Value ? Convert.ToInt64(rqReader["PhysicalReads"]) : 0,
                    Writes = rqReader["Writes"] != DBNull.Value ? Convert.ToInt64(rqReader["Writes"]) : 0,
                    PlanType = "In-Flight",
                    IsCurrentlyRunning = true,
                    SourceType = "Live In-Flight",
                    LastExecutedUtc = startTime ?? DateTime.UtcNow,
                    LastExecutedText = sessions > 1 ? $"Running ×{sessions}" : "Running Now",
                    PlanHandleHex = rqReader["PlanHandleHex"] as string,
                    SqlHandleHex = rqReader["SqlHandleHex"] as string,
                    StatementStartOffset = rqReader["StmtStart"] != DBNull.Value ? Convert.ToInt32(rqReader["StmtStart"]) : (int?)null,
                    StatementEndOffset = rqReader["StmtEnd"] != DBNull.Value ? Convert.ToInt32(rqReader["StmtEnd"]) : (int?)null
                });
            }
            payload.RunningQueries = rqList;
        }
        catch { }

        // 8. Top queries (plan_cache fallback — dm_exec_query_stats)
        try
        {
            // Reads the plan cache: the 20 cached statements with the most total worker time,
            // converted from microseconds to ms by dividing by 1000. The database comes from the
            // plan's dbid attribute, then from the text's dbid, then defaults to master.
            await using var tqCmd = new SqlCommand(@"
            SELECT TOP 20
                ISNULL(SUBSTRING(st.text, (qs.statement_start_offset/2)+1, 
                    ((CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END - qs.statement_start_offset)/2) + 1), '') AS QueryText,
                ISNULL(DB_NAME(p_db.dbid), ISNULL(DB_NAME(st.dbid), 'master')) AS DatabaseName,
                qs.total_worker_time / 1000 AS TotalCpuMs,
                qs.total_elapsed_time / 1000 AS DurationMs,
                qs.execution_count AS ExecCount,
                qs.total_logical_reads AS LogicalReads,
                qs.total_physical_reads AS PhysicalReads,
                qs.total_logical_writes AS Writes,
                qs.last_execution_time AS LastExecutionTime,
                CONVERT(VARCHAR(128), qs.plan_handle, 1) AS PlanHandleHex,
                CONVERT(VARCHAR(128), qs.sql_handle, 1) AS SqlHandleHex,
                qs.statement_start_offset AS StmtStart,
                qs.statement_end_offset AS StmtEnd
            FROM sys.dm_exec_query_stats qs WITH (NOLOCK)
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
            OUTER APPLY (
                SELECT TOP 1 CAST(pa.value AS INT) AS dbid
                FROM sys.dm_exec_plan_attributes(qs.plan_handle) pa
                WHERE pa.attribute = 'dbid'
            ) p_db
            WHERE qs.total_worker_time > 0
            ORDER BY qs.total_worker_time DESC;", conn);
            tqCmd.CommandTimeout = 3;
            await using var tqReader = await tqCmd.ExecuteReaderAsync();
            var list = new List<TopQueryItem>();
            int counter = 1;
            while (await tqReader.ReadAsync())
            {
                long totCpu = Convert.ToInt64(tqReader["TotalCpuMs"]);
                long execs = Convert.ToInt64(tqReader["ExecCount"]);
                string qText = (tqReader["QueryText"] as string ?? "").Trim();

                if (string.IsNullOrWhiteSpace(qText)) continue;

                long lr = tqReader["LogicalReads"] != DBNull.Value ? Convert.ToInt64(tqReader["LogicalReads"]) : 0;
                long pr = tqReader["PhysicalReads"] != DBNull.Value ? Convert.ToInt64(tqReader["PhysicalReads"]) : 0;
                long w = tqReader["Writes"] != DBNull.Value ? Convert.ToInt64(tqReader["Writes"]) : 0;

                // PlanType is a label chosen from counters and text, not read from the plan. More
                // than 500 physical or 50,000 logical reads gives Tbl Scan; otherwise JOIN or
                // GROUP BY in the text gives Hash Match, else Idx Seek. Example: 60,000 logical
                // reads yields Tbl Scan even for a JOIN.
                string planType = "Idx Seek";
                if (pr > 500 || lr > 50000) planType = "Tbl Scan";
                else if (qText.Contains("JOIN", StringComparison.OrdinalIgnoreCase) || qText.Contains("GROUP BY", StringComparison.OrdinalIgnoreCase)) planType = "Hash Match";

                DateTime? lastExec = tqReader["LastExecutionTime"] != DBNull.Value ? Convert.ToDateTime(tqReader["LastExecutionTime"]) : (DateTime?)null;

                // Labels run #q01, #q02 and so on in CPU order among kept rows. Example: 9,000 ms
                // of CPU over 300 executions gives AvgCpuMs 30.0. Without a last execution time
                // the text reads Cached.
                list.Add(new TopQueryItem
                {
                    QueryHash = "#q" + (counter++).ToString("X2"),
                    QueryText = qText,
                    DatabaseName = tqReader["DatabaseName"] as string ?? "master",
                    TotalCpuMs = totCpu,
                    AvgCpuMs = execs > 0 ? Math.Round((double)totCpu / execs, 1) : 0,
                    DurationSec = Math.Round(Convert.ToDouble(tqReader["DurationMs"]) / 1000.0, 1),
                    ExecCount = execs,
                    LogicalReads = lr,
                    PhysicalReads = pr,
                    Writes = w,
                    PlanType = planType,
                    IsCurrentlyRunning = false,
                    SourceType = "Plan Cache",
                    LastExecutedUtc = lastExec,
                    LastExecutedText = lastExec != null ? FormatRelativeTime(lastExec.Value) : "Cached",
                    PlanHandleHex = tqReader["PlanHandleHex"] as string,
                    SqlHandleHex = tqReader["SqlHandleHex"] as string,
                    StatementStartOffset = tqReader["StmtStart"] != DBNull.Value ? Convert.ToInt32(tqReader["StmtStart"]) : (int?)null,
                    StatementEndOffset = tqReader["StmtEnd"] != DBNull.Value ? Convert.ToInt32(tqReader["StmtEnd"]) : (int?)null
                });
            }
            // TopQueries is replaced only when the whole read succeeds; on failure it keeps the
            // payload's existing list.
            payload.TopQueries = list;
        }
        catch { }
    }
}
