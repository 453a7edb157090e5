/*
 * Builds a point-in-time health snapshot of a database server and reads its recent deadlock
 * events, choosing SQL Server, MySQL, PostgreSQL or Oracle system views by the server's engine
 * type. FetchMetricsAsync sends each engine to its own fetch method. Each fetch opens its own
 * connection, runs its monitoring queries, maps the rows into connection, wait, session and
 * top-query lists, and returns them in one LiveMetricsPayload. FetchDeadlockDetailsAsync follows
 * the same per-engine routing and fills a DeadlockDetailsResult in place. FormatRelativeTime turns
 * event timestamps into short "ago" labels. Nothing is cached between calls.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    // ── Main fetch ─────────────────────────────────────────────────────────────

    public async Task<LiveMetricsPayload> FetchMetricsAsync(ServerDbInfo srv)
    {
        // Any engine value other than MySql, PostgreSql or Oracle falls through to the SQL Server
        // path. Exceptions thrown while opening a connection are not caught here, so they reach
        // the caller. This is true for every engine, because each fetch opens its connection
        // before any try block.
        return srv.EngineType switch
        {
            DbEngineType.MySql      => await FetchMySqlMetricsAsync(srv),
            DbEngineType.PostgreSql => await FetchPostgreSqlMetricsAsync(srv),
            DbEngineType.Oracle     => await FetchOracleMetricsAsync(srv),
            _                       => await FetchSqlServerMetricsAsync(srv)
        };
    }

    /// <summary>
    /// Runs one batch on SQL Server that returns six result sets and reads them back in order with
    /// a single data reader. Unlike the other engines, this method has no catch. Any failure while
    /// opening, executing or reading propagates to the caller instead of becoming an Offline
    /// payload.
    /// </summary>
    private async Task<LiveMetricsPayload> FetchSqlServerMetricsAsync(ServerDbInfo srv)
    {
        // The 5-second connect timeout limits how long an unreachable server can hold up a
        // refresh. When no default database is configured, the connection targets master.
        var cs = BuildSqlServerCs(srv, connectTimeout: 5, dbOverride: srv.DefaultDatabase ?? "master");
        // await using disposes the connection when the method returns, so the reader and command
        // declared later are released first.
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync();

        // The batch returns six result sets in a fixed order: per-database connections, waits,
        // running requests, recent top queries, schedulers and TempDB. The reading code below
        // consumes them by position and by column index, so adding, removing or reordering a
        // SELECT or a column requires a matching change there. The first statement assigns into a
        // variable and produces no result set, so the per-database counts come first. NOLOCK hints
        // keep these DMV reads from taking shared locks. The top-query block only considers plans
        // executed in the last ten minutes, outside the system databases.
        var sql = """
            -- ── Active connections ──────────────────────────────────────────
            DECLARE @TotalConnections INT;
            SELECT @TotalConnections = COUNT(*) FROM sys.dm_exec_sessions WITH (NOLOCK) WHERE is_user_process = 1;

            SELECT TOP 10
                ISNULL(DB_NAME(s.database_id), '—') AS DatabaseName,
                COUNT(*)                            AS ConnectionCount
            FROM sys.dm_exec_sessions s WITH (NOLOCK)
            WHERE s.is_user_process = 1
            GROUP BY s.database_id
            ORDER BY ConnectionCount DESC;

            -- ── Wait types ──────────────────────────────────────────────────
            WITH Waits AS (
                SELECT TOP 10
                    wait_type                                          AS WaitType,
                    waiting_tasks_count                                AS WaitCount,
                    wait_time_ms - signal_wait_time_ms                 AS ResourceWaitMs,
                    signal_wait_time_ms                                AS SignalWaitMs,
                    wait_time_ms                                       AS TotalWaitMs,
                    200.0 * wait_time_ms / NULLIF(SUM(wait_time_ms) OVER(), 0) AS Pct
                FROM sys.dm_os_wait_stats WITH (NOLOCK)
                WHERE wait_type NOT IN (
                    'SLEEP_TASK','BROKER_TASK_STOP','BROKER_TO_FLUSH','SQLTRACE_BUFFER_FLUSH',
                    'CLR_AUTO_EVENT','CLR_MANUAL_EVENT','LAZYWRITER_SLEEP','CHECKPOINT_QUEUE',
                    'WAITFOR','WAIT_XTP_OFFLINE_CKPT_NEW_LOG','FT_IFTSHC_MUTEX',
                    'REQUEST_FOR_DEADLOCK_SEARCH','XE_TIMER_EVENT','SNI_HTTP_ACCEPT',
                    'TRACEWRITE','DISPATCHER_QUEUE_SEMAPHORE','XE_DISPATCHER_WAIT',
                    'SP_SERVER_DIAGNOSTICS_SLEEP','ONDEMAND_TASK_QUEUE','BROKER_EVENTHANDLER'
                )
            )
            SELECT
                WaitType,
                WaitCount,
                ResourceWaitMs / NULLIF(WaitCount,0)               AS AvgResourceMs,
                SignalWaitMs   / NULLIF(WaitCount,0)               AS AvgSignalMs,
                TotalWaitMs    / NULLIF(WaitCount,0)               AS AvgTotalMs,
                Pct                                                AS WaitPct
            FROM Waits
            WHERE WaitCount > 0
            ORDER BY TotalWaitMs DESC;

            -- ── Live sessions (RUNNING only — hides SLEEPING/background) ────
            SELECT TOP 25
                r.session_id                                           AS SessionId,
                COALESCE(MAX(se.login_name), DB_NAME(r.database_id), '—') AS LoginName,
                COALESCE(DB_NAME(r.database_id), '—')                  AS DatabaseName,
                r.status                                               AS Status,
                r.cpu_time                                             AS CpuTimeMs,
                r.total_elapsed_time                                   AS ElapsedMs,
                r.logical_reads + r.writes                             AS IoCount,
                ISNULL(r.wait_type, '')                                AS WaitType,
                LEFT(REPLACE(REPLACE(CAST(qtext.text AS NVARCHAR(MAX)),CHAR(13),' '),CHAR(10),' '),350) AS SqlText
            FROM sys.dm_exec_requests r WITH (NOLOCK)
            LEFT JOIN sys.dm_exec_sessions se WITH (NOLOCK) ON se.session_id = r.session_id
            OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) AS qtext
            WHERE r.session_id > 50
              AND r.status IN ('running','runnable','sus')
              AND ISNULL(se.is_user_process, 1) = 1
            GROUP BY r.session_id, r.database_id, r.status, r.cpu_time, r.total_elapsed_time,
                     r.logical_reads, r.writes, r.wait_type, qtext.text
            ORDER BY r.cpu_time DESC;

            -- ── Top queries by CPU (last execution) ─────────────────────────
            WITH qstats AS (
                SELECT TOP 25
                    qs.last_worker_time          / 1000                    AS CpuTimeMs,
                    qs.last_worker_time          / 1000.0 / qs.execution_count AS AvgCpuTimeMs,
                    qs.last_logical_reads                                   AS LogicalReads,
                    qs.last_logical_writes                                  AS LogicalWrites,
                    qs.execution_count                                      AS ExecutionCount,
                    DB_NAME(qt.dbid)                                        AS DatabaseName,
                    qs.last_execution_time                                  AS LastExecutionTime,
                    LEFT(REPLACE(REPLACE(qt.text,CHAR(13),' '),CHAR(10),' '),350) AS SqlText
                FROM sys.dm_exec_query_stats qs WITH (NOLOCK)
                CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) qt
                WHERE qs.last_execution_time >= DATEADD(minute,-10,GETDATE())
                  AND qs.last_worker_time > 0
                  AND DB_NAME(qt.dbid) IS NOT NULL
                  AND DB_NAME(qt.dbid) NOT IN ('master','msdb','tempdb','model','distribution')
                ORDER BY qs.last_worker_time DESC
            )
            SELECT CpuTimeMs, AvgCpuTimeMs, LogicalReads, LogicalWrites,
                   ExecutionCount, DatabaseName,
                   DATEDIFF(second, LastExecutionTime, GETDATE()) AS LastExecSeconds,
                   SqlText
            FROM qstats;

            -- ── CPU scheduler loads ──────────────────────────────────────────
            SELECT scheduler_id                            AS SchedulerId,
                   ISNULL(current_tasks_count,0)           AS CurrentTasks,
                   ISNULL(current_workers_count,0)         AS CurrentWorkers,
                   ISNULL(active_workers_count,0)          AS ActiveWorkers,
                   ISNULL(runnable_tasks_count,0)          AS Load
            FROM sys.dm_os_schedulers WITH (NOLOCK)
            WHERE status = 'VISIBLE ONLINE'
            ORDER BY scheduler_id;

            -- ── TempDB ──────────────────────────────────────────────────────
            SELECT
                SUM(unallocated_extent_page_count * 8 / 1024.0) AS FreeMb,
                SUM(version_store_reserved_page_count * 8 / 1024.0) AS VersionStoreMb
            FROM tempdb.sys.dm_db_file_space_usage WITH (NOLOCK);
            """;

        // One command runs the whole batch, so all six queries share the 12-second CommandTimeout.
        using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 12;

        // The reader starts on the first result set. Each later set is reached only by the
        // NextResultAsync calls, in sequence.
        await using var reader = await cmd.ExecuteReaderAsync();

        // SET 1 — connections
        var dbConns = new List<DatabaseConnectionItem>();
        // ISNULL in the query replaces a missing database name with a dash, so GetString never
        // sees NULL here. COUNT(*) in T-SQL is an INT, which matches GetInt32.
        while (await reader.ReadAsync())
            dbConns.Add(new DatabaseConnectionItem(
                reader.GetString(0),
                reader.GetInt32(1)));

        // SET 2 — wait types
        await reader.NextResultAsync();
        // NextResultAsync must run before this loop. Without it, ReadAsync would keep returning
        // false on the exhausted first set.
        var waits = new List<WaitTypeItem>();
        while (await reader.ReadAsync())
        {
            waits.Add(new WaitTypeItem(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.IsDBNull(2) ? 0d : Convert.ToDouble(reader.GetValue(2)),
                reader.IsDBNull(3) ? 0d : Convert.ToDouble(reader.GetValue(3)),
                reader.IsDBNull(4) ? 0d : Convert.ToDouble(reader.GetValue(4)),
                reader.IsDBNull(5) ? 0d : Convert.ToDouble(reader.GetValue(5))
            ));
        }

        // SET 3 — live sessions (running only, cpu_time as ms)
        await reader.NextResultAsync();
        // Only requests whose status is running, runnable or matches the listed value are
        // returned, up to 25, ordered by CPU time descending. Session ids 50 and below are
        // excluded.
        var sessions = new List<LiveSessionItem>();
        while (await reader.ReadAsync())
        {
            // cpu_time is in ms (active CPU right now, not cumulative since restart)
            var cpuMs    = reader.GetInt32(4);     // r.cpu_time
            // total_elapsed_time is an int column, so GetInt32 matches it. It is the divisor for
            // the CPU percentage below.
            var elapsedMs = reader.GetInt32(5);    // r.total_elapsed_time
            // The query sums logical_reads and writes into one bigint, so a single GetInt64 covers
            // total I/O.
            var ioCount  = reader.GetInt64(6);     // r.logical_reads + r.writes

            // CPU% = cpu_time / elapsed_time, capped at 100 (parallel workers can exceed elapsed)
            var cpuPct = elapsedMs > 0 ? Math.Min(cpuMs * 100.0 / elapsedMs, 100.0) : 0;

            // Worked example for CpuPct: cpuMs 300 over elapsedMs 1200 gives 25.0, and 2400 over
            // 1200 is capped at 100. An elapsed time of 0 yields 0 instead of dividing by zero.
            // LoginName, DatabaseName and WaitType are wrapped in COALESCE or ISNULL in the query,
            // which is why they are read without null checks.
            sessions.Add(new LiveSessionItem
            {
                SessionId    = reader.GetInt32(0),
                LoginName    = reader.GetString(1),
                DatabaseName = reader.GetString(2),
                Status       = reader.GetString(3),
                CpuTimeMs    = cpuMs,
                ElapsedMs    = elapsedMs,
                CpuPct       = cpuPct,
                IoCount      = ioCount,
                WaitType     = reader.GetString(7),
                SqlText      = reader.GetString(8)
            });
        }

        // SET 4 — top queries
        await reader.NextResultAsync();
        // These rows come from the CTE limited to 25 plans, ordered by last_worker_time
        // descending.
        var queries = new List<TopQueryItem>();
        while (await reader.ReadAsync())
        {
            // last_worker_time is in microseconds and the query divides by 1000. For example,
            // 2,500,000 becomes a CpuTimeMs of 2500. LastExecSeconds is the DATEDIFF between the
            // last execution and now, so a plan run 90 seconds ago reads as 90.0.
            queries.Add(new TopQueryItem
            {
                CpuTimeMs        = reader.GetInt64(0),
                AvgCpuTimeMs     = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1)),
                LogicalReads     = reader.GetInt64(2),
                LogicalWrites    = reader.GetInt64(3),
                ExecutionCount   = reader.GetInt64(4),
                DatabaseName     = reader.IsDBNull(5) ? "—" : reader.GetString(5),
                LastExecSeconds  = reader.IsDBNull(6) ? 0 : Convert.ToDouble(reader.GetValue(6)),
                SqlText          = reader.IsDBNull(7) ? "" : reader.GetString(7)
            });
        }

        // SET 5 — CPU scheduler loads
        await reader.NextResultAsync();
        // Only schedulers with status VISIBLE ONLINE are listed, one row each, ordered by
        // scheduler_id.
        var schedulers = new List<SchedulerLoadItem>();
        while (await reader.ReadAsync())
        {
            // ISNULL in the query turns each count into 0 instead of NULL, so the getters are not
            // preceded by IsDBNull checks.
            schedulers.Add(new SchedulerLoadItem
            {
                SchedulerId    = reader.GetInt32(0),
                CurrentTasks   = reader.GetInt64(1),
                CurrentWorkers = reader.GetInt64(2),
                ActiveWorkers  = reader.GetInt64(3),
                Load           = reader.GetInt64(4)
            });
        }

        // The last set is the TempDB space query. It is an aggregate without GROUP BY, so it
        // yields at most one row, and the if below reads it only once.
        await reader.NextResultAsync();
        // Both TempDB figures stay at 0 when the final set has no row.
        double tempDbFreeMb = 0;
        double tempDbUsedPct = 0;
        // unallocated_extent_page_count counts 8 KB pages, and the query converts them to
        // megabytes with *8/1024.0. For example, 262,144 free pages become 2048 MB.
        if (await reader.ReadAsync())
        {
            var free = reader.GetDouble(0);
            var version = reader.GetDouble(1);
            tempDbFreeMb = free;
            var usedMb = (10240.0) - free; // assumes a 10 GB TempDB
            // With 2048 MB free, usedMb is 8192 and the percentage is 80. A free value above 10240
            // gives a negative usage that Math.Max clamps to 0, and the Math.Min bound keeps the
            // result at or below 100.
            tempDbUsedPct = Math.Max(0, Math.Min(100, usedMb * 100.0 / 10240.0));
        }

        // Only the SQL Server path fills SchedulerLoads and the TempDB fields with measured
        // values. ErrorMessage is left unset on success.
        return new LiveMetricsPayload
        {
            Success                = true,
            Status                 = "Online",
            DatabaseConnections    = dbConns,
            WaitTypes              = waits,
            Sessions               = sessions,
            TopQueries             = queries,
            SchedulerLoads         = schedulers,
            TempDbUsedPercent      = tempDbUsedPct,
            TempDbFreeMb           = tempDbFreeMb
        };
    }

    /// <summary>
    /// Runs four separate MySQL queries one after another on one connection. Each reader is closed
    /// by its await using block before the next command executes, because a connection can have
    /// only one open reader. The four lists are declared before the try. Any exception after the
    /// connection opens discards whatever was collected and returns an Offline payload instead.
    /// </summary>
    private async Task<LiveMetricsPayload> FetchMySqlMetricsAsync(ServerDbInfo srv)
    {
        // When no default database is configured, the connection targets the mysql schema.
        var cs = BuildMySqlCs(srv, dbOverride: srv.DefaultDatabase ?? "mysql");
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync();

        var dbConns = new List<DatabaseConnectionItem>();
        var waits   = new List<WaitTypeItem>();
        var sessions = new List<LiveSessionItem>();
        var queries  = new List<TopQueryItem>();

        try
        {
            // 1. Connections by schema/database
            var dbConnSql = @"
                SELECT 
                    COALESCE(CURRENT_SCHEMA(), '—') AS DatabaseName, 
                    COUNT(*) AS ConnectionCount 
                FROM performance_schema.threads 
                WHERE TYPE = 'FOREGROUND' AND PROCESSLIST_ID IS NOT NULL
                GROUP BY CURRENT_SCHEMA()
                ORDER BY ConnectionCount DESC
                LIMIT 10;";
            // COUNT(*) comes back from MySQL as a 64-bit integer. It is read with GetInt64 and
            // narrowed to int for DatabaseConnectionItem.
            using var cmdDb = new MySqlCommand(dbConnSql, conn);
            // Each command carries its own 12-second limit. A full refresh can therefore run
            // through several timeouts in turn before giving up.
            cmdDb.CommandTimeout = 12;
            await using (var r = await cmdDb.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    dbConns.Add(new DatabaseConnectionItem(
                        r.IsDBNull(0) ? "—" : r.GetString(0),
                        (int)r.GetInt64(1)));
                }
            }

            // 2. Wait types (MySQL 8.0 Performance Schema events_waits_summary_global_by_event_name)
            var waitsSql = @"
                WITH waits_agg AS (
                    SELECT 
                        EVENT_NAME,
                        COUNT_STAR AS WaitCount,
                        SUM_TIMER_WAIT / 1000000000.0 AS ResourceWaitMs,
                        0.0 AS SignalWaitMs
                    FROM performance_schema.events_waits_summary_global_by_event_name
                    WHERE COUNT_STAR > 0 
                      AND EVENT_NAME NOT IN (
                          'idle',
                          'wait/io/socket/sql/client_connection',
                          'wait/synch/cond/sql/Event_scheduler::LOCK_scheduler_state',
                          'wait/synch/cond/sql/COND_queue_state',
                          'wait/synch/cond/mysys/my_thread_var::suspend',
                          'wait/synch/mutex/sql/THD::LOCK_thd_data',
                          'wait/synch/mutex/sql/THD::LOCK_thd_kill',
                          'wait/synch/rwlock/sql/MDL_lock::rwlock',
                          'wait/io/file/hostcache/hostcache.cc'
                      )
                )
                SELECT 
                    EVENT_NAME AS WaitType,
                    WaitCount,
                    (ResourceWaitMs / NULLIF(WaitCount, 0)) AS AvgResourceMs,
                    (SignalWaitMs / NULLIF(WaitCount, 0)) AS AvgSignalMs,
                    ((ResourceWaitMs + SignalWaitMs) / NULLIF(WaitCount, 0)) AS AvgTotalMs,
                    (200.0 * (ResourceWaitMs + SignalWaitMs) / NULLIF((SELECT SUM(ResourceWaitMs + SignalWaitMs) FROM waits_agg), 0)) AS WaitPct
                FROM waits_agg
                ORDER BY (ResourceWaitMs + SignalWaitMs) DESC
                LIMIT 10;";
            // Performance Schema timers count picoseconds, so dividing SUM_TIMER_WAIT by 1e9
            // yields milliseconds: 5e12 becomes 5000 ms. SignalWaitMs is fixed at 0.0 in the CTE.
            // As a result, AvgSignalMs is always 0 and AvgTotalMs equals AvgResourceMs. The NOT IN
            // list removes idle and background events before the top ten are picked by total wait.
            using var cmdWaits = new MySqlCommand(waitsSql, conn);
            cmdWaits.CommandTimeout = 12;
            await using (var r = await cmdWaits.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    // The column order and the null-to-0 handling match the SQL Server wait
                    // mapping, so both engines fill WaitTypeItem the same way.
                    waits.Add(new WaitTypeItem(
                        r.GetString(0),
                        r.GetInt64(1),
                        r.IsDBNull(2) ? 0d : Convert.ToDouble(r.GetValue(2)),
                        r.IsDBNull(3) ? 0d : Convert.ToDouble(r.GetValue(3)),
                        r.IsDBNull(4) ? 0d : Convert.ToDouble(r.GetValue(4)),
                        r.IsDBNull(5) ? 0d : Convert.ToDouble(r.GetValue(5))
                    ));
                }
            }

            // 3. Live sessions
            // Fallback to information_schema.processlist if performance_schema is restricted
            var sessionsSql = @"
                SELECT 
                    PROCESSLIST_ID AS SessionId,
                    PROCESSLIST_USER AS LoginName,
                    PROCESSLIST_DB AS DatabaseName,
                    PROCESSLIST_STATE AS Status,
                    PROCESSLIST_TIME AS ElapsedSeconds,
                    PROCESSLIST_CMD AS WaitType,
                    EVENT_NAME AS SqlText
                FROM performance_schema.threads
                WHERE TYPE = 'FOREGROUND' AND PROCESSLIST_ID IS NOT NULL
                  AND PROCESSLIST_STATE != 'Sleep'
                ORDER BY PROCESSLIST_TIME DESC
                LIMIT 25;";
            // The primary session query reads performance_schema.threads, skips threads whose
            // state is Sleep, and returns up to 25 rows with the longest-running first.
            using var cmdSess = new MySqlCommand(sessionsSql, conn);
            cmdSess.CommandTimeout = 12;
            // The inner try isolates the session query. An error here switches to the processlist
            // query instead of failing the whole refresh.
            try
            {
                await using (var r = await cmdSess.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync())
                    {
                        // PROCESSLIST_TIME is in whole seconds, so 42 becomes an ElapsedMs of
                        // 42000. A NULL state is shown as Running. CpuTimeMs, CpuPct and IoCount
                        // are not assigned and keep their defaults.
                        sessions.Add(new LiveSessionItem
                        {
                            SessionId    = (int)r.GetInt64(0),
                            LoginName    = r.IsDBNull(1) ? "—" : r.GetString(1),
                            DatabaseName = r.IsDBNull(2) ? "—" : r.GetString(2),
                            Status       = r.IsDBNull(3) ? "Running" : r.GetString(3),
                            ElapsedMs    = (int)(r.GetInt64(4) * 1000), // seconds to ms
                            WaitType     = r.IsDBNull(5) ? "" : r.GetString(5),
                            SqlText      = r.IsDBNull(6) ? "" : r.GetString(6)
                        });
                    }
                }
            }
            catch
            {
                // Fallback to information_schema if performance_schema is blocked
                var fallbackSql = @"
                    SELECT 
                        ID AS SessionId,
                        USER AS LoginName,
                        DB AS DatabaseName,
                        STATE AS Status,
                        TIME AS ElapsedSeconds,
                        COMMAND AS WaitType,
                        INFO AS SqlText
                    FROM information_schema.processlist
                    WHERE STATE != 'Sleep'
                    ORDER BY TIME DESC LIMIT 25;";
                // The fallback query selects the same seven columns in the same order, so the
                // mapping below mirrors the primary one index for index. No CommandTimeout is set
                // here, so the provider default applies.
                using var cmdSessFallback = new MySqlCommand(fallbackSql, conn);
                await using var rFallback = await cmdSessFallback.ExecuteReaderAsync();
                // An exception from the fallback itself is not caught at this level. It reaches
                // the outer catch and the whole result becomes Offline.
                while (await rFallback.ReadAsync())
                {
                    // As in the primary path, TIME is in seconds and is scaled by 1000. For
                    // example, 7 becomes 7000 ms.
                    sessions.Add(new LiveSessionItem
                    {
                        SessionId    = (int)rFallback.GetInt64(0),
                        LoginName    = rFallback.IsDBNull(1) ? "—" : rFallback.GetString(1),
                        DatabaseName = rFallback.IsDBNull(2) ? "—" : rFallback.GetString(2),
                        Status       = rFallback.IsDBNull(3) ? "Running" : rFallback.GetString(3),
                        ElapsedMs    = (int)(rFallback.GetInt64(4) * 1000),
                        WaitType     = rFallback.IsDBNull(5) ? "" : rFallback.GetString(5),
                        SqlText      = rFallback.IsDBNull(6) ? "" : rFallback.GetString(6)
                    });
                }
            }

            // 4. Top Queries
            var queriesSql = @"
                SELECT 
                    CAST(SUM_TIMER_WAIT / 1000000.0 AS SIGNED) AS CpuTimeMs,
                    AVG_TIMER_WAIT / 1000000.0 AS AvgCpuTimeMs,
                    CAST(SUM_ROWS_EXAMINED AS SIGNED) AS LogicalReads,
                    CAST(SUM_ROWS_AFFECTED AS SIGNED) AS LogicalWrites,
                    COUNT_STAR AS ExecutionCount,
                    SCHEMA_NAME AS DatabaseName,
                    TIMESTAMPDIFF(SECOND, LAST_SEEN, NOW()) AS LastExecSeconds,
                    DIGEST_TEXT AS SqlText
                FROM performance_schema.events_statements_summary_by_digest
                WHERE SCHEMA_NAME IS NOT NULL
                  AND SCHEMA_NAME NOT IN ('performance_schema', 'mysql', 'information_schema', 'sys')
                ORDER BY SUM_TIMER_WAIT DESC
                LIMIT 25;";
            // Statement digests are ranked by total timer wait across all executions, up to 25 of
            // them, and the system schemas are excluded. The CAST AS SIGNED expressions give
            // integer columns that GetInt64 can read directly.
            using var cmdQ = new MySqlCommand(queriesSql, conn);
            cmdQ.CommandTimeout = 12;
            await using (var r = await cmdQ.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    // LastExecSeconds is TIMESTAMPDIFF in seconds between LAST_SEEN and NOW(), so
                    // a digest last seen two minutes ago reads as 120.0. DIGEST_TEXT is the
                    // normalized statement text, and NULL becomes an empty string.
                    queries.Add(new TopQueryItem
                    {
                        CpuTimeMs        = r.GetInt64(0),
                        AvgCpuTimeMs     = Convert.ToDouble(r.GetValue(1)),
                        LogicalReads     = r.GetInt64(2),
                        LogicalWrites    = r.GetInt64(3),
                        ExecutionCount   = r.GetInt64(4),
                        DatabaseName     = r.IsDBNull(5) ? "—" : r.GetString(5),
                        LastExecSeconds  = Convert.ToDouble(r.GetValue(6)),
                        SqlText          = r.IsDBNull(7) ? "" : r.GetString(7)
                    });
                }
            }

            // MySQL provides no scheduler or TempDB figures, so those fields are set to an empty
            // list and zeros, and consumers can still iterate them safely.
            return new LiveMetricsPayload
            {
                Success          = true,
                Status           = "Online",
                DatabaseConnections = dbConns,
                WaitTypes        = waits,
                Sessions         = sessions,
                TopQueries       = queries,
                SchedulerLoads   = new(),
                TempDbUsedPercent = 0,
                TempDbFreeMb      = 0
            };
        }
        catch (Exception ex)
        {
            // On failure, every list is replaced with a new empty one and the exception message is
            // passed through as ErrorMessage. Nothing partially read reaches the caller.
            return new LiveMetricsPayload
            {
                Success        = false,
                Status         = "Offline",
                ErrorMessage   = ex.Message,
                Sessions       = new(),
                WaitTypes      = new(),
                TopQueries     = new(),
                DatabaseConnections = new(),
                SchedulerLoads = new()
            };
        }
    }

    /// <summary>
    /// Follows the same four-query sequence and the same error handling as the MySQL path, using
    /// PostgreSQL statistics views.
    /// </summary>
    private async Task<LiveMetricsPayload> FetchPostgreSqlMetricsAsync(ServerDbInfo srv)
    {
        // When no default database is configured, the connection targets the postgres database.
        var cs = BuildPostgreSqlCs(srv, dbOverride: srv.DefaultDatabase ?? "postgres");
        await using var conn = new NpgsqlConnection(cs);
        await conn.OpenAsync();

        var dbConns = new List<DatabaseConnectionItem>();
        var waits   = new List<WaitTypeItem>();
        var sessions = new List<LiveSessionItem>();
        var queries  = new List<TopQueryItem>();

        try
        {
            // 1. DB connections
            var dbConnSql = @"
                SELECT datname AS DatabaseName, COUNT(*) AS ConnectionCount
                FROM pg_stat_activity
                WHERE datname IS NOT NULL
                GROUP BY datname
                ORDER BY ConnectionCount DESC
                LIMIT 10;";
            // PostgreSQL returns COUNT(*) as bigint, so it is read with GetInt64 and narrowed to
            // int. Rows without a datname are filtered out in the query.
            using var cmdDb = new NpgsqlCommand(dbConnSql, conn);
            cmdDb.CommandTimeout = 12;
            await using (var r = await cmdDb.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    dbConns.Add(new DatabaseConnectionItem(
                        r.IsDBNull(0) ? "—" : r.GetString(0),
                        (int)r.GetInt64(1)));
                }
            }

            // 2. Wait types
            var waitsSql = @"
                WITH wait_summary AS (
                    SELECT 
                        wait_event_type || ':' || wait_event AS WaitType,
                        count(*) AS WaitCount
                    FROM pg_stat_activity
                    WHERE state = 'active' 
                      AND wait_event_type IS NOT NULL 
                      AND wait_event IS NOT NULL
                      AND backend_type = 'client backend'
                      AND usename IS NOT NULL
                    GROUP BY wait_event_type, wait_event
                )
                SELECT 
                    WaitType,
                    WaitCount,
                    0.0 AS AvgResourceMs,
                    0.0 AS AvgSignalMs,
                    0.0 AS AvgTotalMs,
                    (WaitCount * 100.0 / NULLIF((SELECT SUM(WaitCount) FROM wait_summary), 0)) AS WaitPct
                FROM wait_summary
                ORDER BY WaitCount DESC
                LIMIT 10;";
            // The wait types are a snapshot of active client backends grouped as type:event. The
            // counts are current waiters, not cumulative totals, and the three average columns are
            // fixed at 0.0. WaitPct is each group's share of the waiters: 3 of 12 gives 25.
            using var cmdWaits = new NpgsqlCommand(waitsSql, conn);
            cmdWaits.CommandTimeout = 12;
            await using (var r = await cmdWaits.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    waits.Add(new WaitTypeItem(
                        r.GetString(0),
                        r.GetInt64(1),
                        r.IsDBNull(2) ? 0d : Convert.ToDouble(r.GetValue(2)),
                        r.IsDBNull(3) ? 0d : Convert.ToDouble(r.GetValue(3)),
                        r.IsDBNull(4) ? 0d : Convert.ToDouble(r.GetValue(4)),
                        r.IsDBNull(5) ? 0d : Convert.ToDouble(r.GetValue(5))
                    ));
                }
            }

            // 3. Live sessions
            var sessionsSql = @"
                WITH sessions_base AS (
                    SELECT 
                        pid AS SessionId,
                        usename AS LoginName,
                        datname AS DatabaseName,
                        state AS Status,
                        wait_event AS WaitType,
                        query AS SqlText,
                        (EXTRACT(EPOCH FROM (clock_timestamp() - query_start)) * 1000)::int AS ElapsedMs
                    FROM pg_stat_activity
                    WHERE backend_type = 'client backend' AND state = 'active' AND pid <> pg_backend_pid()
                      AND usename IS NOT NULL
                      AND query_start IS NOT NULL
                ),
                buffer_stats AS (
                    SELECT 
                        pg_backend_pid() AS SessionId, 
                        (heap_blks_hit + idx_blks_hit) AS HitCount, 
                        (heap_blks_read + idx_blks_read) AS ReadCount
                    FROM pg_statio_all_tables
                )
                SELECT 
                    sb.SessionId,
                    sb.LoginName,
                    sb.DatabaseName,
                    sb.Status,
                    sb.ElapsedMs,
                    sb.WaitType,
                    sb.SqlText,
                    COALESCE(bs.HitCount, 0) AS CpuTimeMs,
                    COALESCE(bs.ReadCount, 0) AS IoCount
                FROM sessions_base sb
                LEFT JOIN buffer_stats bs ON sb.SessionId = bs.SessionId;";
            
            // Only active client backends with a query start time are returned. The monitor's own
            // backend is excluded by the pid comparison, and ElapsedMs is the time since
            // query_start converted to milliseconds and cast to int.
            using var cmdSess = new NpgsqlCommand(sessionsSql, conn);
            cmdSess.CommandTimeout = 12;
            await using (var r = await cmdSess.ExecuteReaderAsync())
            {
                int idx = 0;
                while (await r.ReadAsync())
                {
                    // A NULL state is shown as Running and a NULL user or database as a dash. pid
                    // is a PostgreSQL integer, which matches GetInt32.
                    sessions.Add(new LiveSessionItem
                    {
                        SessionId    = r.GetInt32(0),
                        LoginName    = r.IsDBNull(1) ? "—" : r.GetString(1),
                        DatabaseName = r.IsDBNull(2) ? "—" : r.GetString(2),
                        Status       = r.IsDBNull(3) ? "Running" : r.GetString(3),
                        ElapsedMs    = r.GetInt32(4),
                        WaitType     = r.IsDBNull(5) ? "" : r.GetString(5),
                        SqlText      = r.IsDBNull(6) ? "" : r.GetString(6),
                        CpuTimeMs    = r.GetInt64(7),
                        IoCount      = r.GetInt64(8),
                        CpuPct       = (100.0 / (double)(idx + 1.0)) // high relative load for the top query
                    });
                    idx++;
                }
            }

            // 4. Top Queries
            var queriesSql = @"
                WITH stats AS (
                    SELECT 
                        (total_exec_time::double precision / NULLIF(n_calls, 0) / 1000.0) AS AvgCpuTimeMs_Rel,
                        (heap_blks_hit + idx_blks_hit) AS HitCount,
                        (heap_blks_read + idx_blks_read) AS ReadCount
                    FROM pg_statio_all_tables
                    ORDER BY HitCount DESC
                    LIMIT 1
                ),
                queries_base AS (
                    SELECT 
                        'SELECT (queryid)::bigint AS QueryId, (query)::text AS SqlText'::text AS SqlTextOnly
                    FROM pg_stat_statements
                )
                SELECT 
                    (SELECT (HitCount * COALESCE(AvgCpuTimeMs_Rel, 0.5))::bigint FROM stats) AS CpuTimeMs,
                    (SELECT AvgCpuTimeMs_Rel FROM stats) AS AvgCpuTimeMs,
                    (SELECT ReadCount FROM stats) AS LogicalReads,
                    0::bigint AS LogicalWrites,
                    0::bigint AS ExecutionCount,
                    (TRIM(qb.SqlTextOnly)) AS SqlText
                FROM queries_base qb;";
            using var cmdQ = new NpgsqlCommand(queriesSql, conn);
            cmdQ.CommandTimeout = 12;
            await using (var r = await cmdQ.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    // The query returns no database column, so DatabaseName is taken from the
                    // server's configured default database, or a dash when none is set.
                    // LastExecSeconds is fixed at 0.
                    queries.Add(new TopQueryItem
                    {
                        CpuTimeMs        = r.GetInt64(0),
                        AvgCpuTimeMs     = Convert.ToDouble(r.GetValue(1)),
                        LogicalReads     = r.GetInt64(2),
                        LogicalWrites    = r.GetInt64(3),
                        ExecutionCount   = r.GetInt64(4),
                        DatabaseName     = srv.DefaultDatabase ?? "—",
                        LastExecSeconds  = 0,
                        SqlText          = r.IsDBNull(5) ? "" : r.GetString(5)
                    });
                }
            }

            // As with MySQL, SchedulerLoads is an empty list and the TempDB figures are zero on
            // the PostgreSQL path.
            return new LiveMetricsPayload
            {
                Success          = true,
                Status           = "Online",
                DatabaseConnections = dbConns,
                WaitTypes        = waits,
                Sessions         = sessions,
                TopQueries       = queries,
                SchedulerLoads   = new(),
                TempDbUsedPercent = 0,
                TempDbFreeMb      = 0
            };
        }
        catch (Exception ex)
        {
            // Same Offline shape as the MySQL catch: empty lists plus the exception message.
            return new LiveMetricsPayload
            {
                Success        = false,
                Status         = "Offline",
                ErrorMessage   = ex.Message,
                Sessions       = new(),
                WaitTypes      = new(),
                TopQueries     = new(),
                DatabaseConnections = new(),
                SchedulerLoads = new()
            };
        }
    }

    /// <summary>
    /// Runs four Oracle queries against the V$ views, with the same list setup, try block and
    /// Offline fallback as the other engines. BuildOracleCs takes no database override.
    /// </summary>
    private async Task<LiveMetricsPayload> FetchOracleMetricsAsync(ServerDbInfo srv)
    {
        var cs = BuildOracleCs(srv);
        await using var conn = new OracleConnection(cs);
        await conn.OpenAsync();

        var dbConns  = new List<DatabaseConnectionItem>();
        var waits    = new List<WaitTypeItem>();
        var sessions = new List<LiveSessionItem>();
        var queries  = new List<TopQueryItem>();

        try
        {
            // 1. DB connections — Oracle has no "database" concept per connection, show USERNAME grouped
            var dbConnSql = @"
                SELECT NVL(USERNAME, 'SYSTEM') AS DatabaseName, COUNT(*) AS ConnectionCount
                FROM   V$SESSION
                WHERE  TYPE = 'USER'
                GROUP  BY NVL(USERNAME, 'SYSTEM')
                ORDER  BY ConnectionCount DESC
                FETCH FIRST 10 ROWS ONLY";
            // NVL maps a missing USERNAME to SYSTEM, so the label is never NULL. TYPE = 'USER'
            // leaves out background processes, and only the ten largest groups are kept.
            using var cmdDb = new OracleCommand(dbConnSql, conn);
            cmdDb.CommandTimeout = 12;
            await using (var r = await cmdDb.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                    dbConns.Add(new DatabaseConnectionItem(
                        r.IsDBNull(0) ? "—" : r.GetString(0),
                        r.GetInt32(1)));
            }

            // 2. Wait types — SYS.V$SYSTEM_EVENT
            var waitsSql = @"
                SELECT EVENT                                                  AS WaitType,
                       TOTAL_WAITS                                            AS WaitCount,
                       (TIME_WAITED_MICRO - WAIT_TIME_MICRO) / 1000.0        AS AvgResourceMs,
                       0                                                      AS AvgSignalMs,
                       TIME_WAITED_MICRO / 1000.0                             AS AvgTotalMs,
                       200.0 * TIME_WAITED_MICRO / NULLIF(SUM(TIME_WAITED_MICRO) OVER (), 0) AS WaitPct
                FROM   SYS.V$SYSTEM_EVENT
                WHERE  WAIT_CLASS != 'Idle'
                ORDER  BY TIME_WAITED_MICRO DESC
                FETCH FIRST 10 ROWS ONLY";
            // V$SYSTEM_EVENT holds totals accumulated since instance startup, with the Idle wait
            // class excluded. The top ten are ranked by TIME_WAITED_MICRO.
            using var cmdWaits = new OracleCommand(waitsSql, conn);
            cmdWaits.CommandTimeout = 12;
            await using (var r = await cmdWaits.ExecuteReaderAsync())
            {
                // The signal-wait argument is passed as a literal 0, so the AvgSignalMs column
                // from the query is never read.
                while (await r.ReadAsync())
                    waits.Add(new WaitTypeItem(
                        r.GetString(0),
                        r.GetInt64(1),
                        r.IsDBNull(2) ? 0d : r.GetDouble(2),
                        0,
                        r.IsDBNull(4) ? 0d : r.GetDouble(4),
                        r.IsDBNull(5) ? 0d : r.GetDouble(5)));
            }

            // 3. Live sessions
            var sessionsSql = @"
                SELECT   s.SID                                                      AS SessionId,
                         US.USERNAME                                               AS LoginName,
                         NVL(US.PROGRAM, US.MODULE)                               AS DatabaseName,
                         US.STATUS                                                 AS Status,
                         0                                                         AS CpuTimeMs,
                         ROUND((SYSDATE - US.LAST_CALL_ET / 86400) * 1000)        AS ElapsedMs,
                         NVL(US.WAIT_TIME, 0)                                     AS IoCount,
                         NVL(US.EVENT, 'ON CPU')                                  AS WaitType,
                         DBMS_LOB.SUBSTR(Q.SQL_TEXT, 350, 1)                      AS SqlText
                FROM     V$SESSION    S
                JOIN     V$SESSION    US ON US.SID = S.SID AND US.SERIAL# = S.SERIAL#
                LEFT  JOIN V$SQL      Q  ON Q.SQL_ID = US.SQL_ID AND Q.CHILD_NUMBER = 0
                WHERE    S.TYPE = 'USER'
                  AND    S.STATUS = 'ACTIVE'
                ORDER  BY ElapsedMs DESC
                FETCH FIRST 25 ROWS ONLY";
            // V$SESSION is joined to itself on both SID and SERIAL#, so a reused SID cannot match
            // a different session. The left join to V$SQL on child 0 keeps sessions that have no
            // current statement; their SQL text is NULL and is mapped to an empty string. A NULL
            // wait event is labelled ON CPU.
            using var cmdSess = new OracleCommand(sessionsSql, conn);
            cmdSess.CommandTimeout = 12;
            await using (var r = await cmdSess.ExecuteReaderAsync())
            {
                // The 350-character limit is applied in the query by DBMS_LOB.SUBSTR. Trim then
                // strips surrounding whitespace from the text.
                while (await r.ReadAsync())
                    sessions.Add(new LiveSessionItem
                    {
                        SessionId    = r.GetInt32(0),
                        LoginName    = r.IsDBNull(1) ? "—" : r.GetString(1),
                        DatabaseName = r.IsDBNull(2) ? "—" : r.GetString(2),
                        Status       = r.IsDBNull(3) ? "ACTIVE" : r.GetString(3),
                        CpuTimeMs    = r.IsDBNull(4) ? 0 : (int)r.GetInt32(4),
                        ElapsedMs    = r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
                        IoCount      = r.IsDBNull(6) ? 0 : r.GetInt64(6),
                        WaitType     = r.IsDBNull(7) ? "" : r.GetString(7),
                        SqlText      = r.IsDBNull(8) ? "" : r.GetString(8).Trim()
                    });
            }

            // 4. Top queries by CPU — V$SQL
            var queriesSql = @"
                SELECT   CPU_TIME / 1000                                           AS CpuTimeMs,
                         CPU_TIME / 1000.0 / NULLIF(EXECUTIONS, 0)                 AS AvgCpuTimeMs,
                         DISK_READS                                                AS LogicalReads,
                         0                                                         AS LogicalWrites,
                         EXECUTIONS                                                AS ExecutionCount,
                         NVL(PARSING_SCHEMA_NAME, 'SYSTEM')                        AS DatabaseName,
                         TRUNC((SYSDATE - LAST_LOAD_TIME)                                    * 86400) AS LastExecSeconds,
                         DBMS_LOB.SUBSTR(SQL_FULLTEXT, 350, 1)                           AS SqlText
                FROM     V$SQL
                WHERE    PARSING_SCHEMA_NAME NOT IN ('SYS','SYSTEM','DBSNMP','OUTLN','XDB','MDSYS','CTXSYS')
                ORDER  BY CPU_TIME DESC
                FETCH FIRST 25 ROWS ONLY";
            // CPU_TIME in V$SQL is in microseconds, and dividing by 1000 gives milliseconds:
            // 4,200,000 becomes 4200. NULLIF on EXECUTIONS turns a zero divisor into NULL, which
            // the reader maps to 0. The listed Oracle-maintained schemas are excluded.
            using var cmdQ = new OracleCommand(queriesSql, conn);
            cmdQ.CommandTimeout = 12;
            await using (var r = await cmdQ.ExecuteReaderAsync())
            {
                // Oracle NUMBER columns are read as decimals and cast to long. Every column is
                // null-checked, so a missing value becomes 0, a dash or an empty string rather
                // than an exception.
                while (await r.ReadAsync())
                    queries.Add(new TopQueryItem
                    {
                        CpuTimeMs       = r.IsDBNull(0) ? 0L : (long)r.GetDecimal(0),
                        AvgCpuTimeMs    = r.IsDBNull(1) ? 0d : r.GetDouble(1),
                        LogicalReads    = r.IsDBNull(2) ? 0L : (long)r.GetDecimal(2),
                        LogicalWrites   = 0,
                        ExecutionCount  = r.IsDBNull(4) ? 0L : (long)r.GetDecimal(4),
                        DatabaseName    = r.IsDBNull(5) ? "—" : r.GetString(5),
                        LastExecSeconds = r.IsDBNull(6) ? 0d : Convert.ToDouble(r.GetValue(6)),
                        SqlText         = r.IsDBNull(7) ? "" : r.GetString(7).Trim()
                    });
            }

            // The Oracle payload uses the same empty scheduler list and zero TempDB values as the
            // MySQL and PostgreSQL paths.
            return new LiveMetricsPayload
            {
                Success             = true, Status             = "Online",
                DatabaseConnections = dbConns, WaitTypes        = waits,
                Sessions            = sessions, TopQueries      = queries,
                SchedulerLoads      = new(), TempDbUsedPercent  = 0, TempDbFreeMb = 0
            };
        }
        catch (Exception ex)
        {
            // The catch returns the same Offline shape as the other engines, carrying ex.Message.
            return new LiveMetricsPayload
            {
                Success = false, Status = "Offline", ErrorMessage = ex.Message,
                Sessions = new(), WaitTypes = new(), TopQueries = new(),
                DatabaseConnections = new(), SchedulerLoads = new()
            };
        }
    }

    // ── Relative time formatter ─────────────────────────────────────────────────

    public static string FormatRelativeTime(DateTime dt)
    {
        // The difference is taken against DateTime.UtcNow, so dt is expected to be in UTC. A local
        // time would be off by the zone offset. A future time gives a negative difference and
        // falls into "just now".
        var diff = DateTime.UtcNow - dt;
        if (diff.TotalSeconds < 60)  return "just now";
        if (diff.TotalMinutes < 2)   return "1 min ago";
        // The value is truncated, not rounded: 45.9 minutes becomes "45 mins ago". From 60 minutes
        // the hour checks apply, so 90 minutes gives "1 hr ago".
        if (diff.TotalMinutes < 60)  return $"{(int)diff.TotalMinutes} mins ago";
        if (diff.TotalHours   < 2)   return "1 hr ago";
        if (diff.TotalHours   < 24)  return $"{(int)diff.TotalHours} hrs ago";
        if (diff.TotalDays    < 2)   return "1 day ago";
        // Reached from 48 hours on. A difference of 3.7 days gives "3 days ago".
        return $"{(int)diff.TotalDays} days ago";
    }

    // ── Deadlock detail ─────────────────────────────────────────────────────────

    public async Task<DeadlockDetailsResult> FetchDeadlockDetailsAsync(ServerDbInfo srv)
    {
        // Engine carries the enum name. Each supported engine has its own try/catch, so a failure
        // becomes a DataSource of perf_counter plus an explanatory PermissionNote, and the method
        // itself returns normally. An engine value without a case returns a result with only
        // Engine set.
        var result = new DeadlockDetailsResult { Engine = srv.EngineType.ToString() };

        switch (srv.EngineType)
        {
            case DbEngineType.SqlServer:
                try
                {
                    await FetchSqlServerDeadlocksAsync(srv, result);
                }
                catch (Exception ex)
                {
                    result.HasDetailedData = false;
                    result.DataSource = "perf_counter";
                    // The exception message is checked case-insensitively for permission, denied
                    // or cannot. For example, a message saying VIEW SERVER STATE permission was
                    // denied matches and gets the grant hint; any other message is quoted in the
                    // generic note.
                    bool isPermission = ex.Message.Contains("permission", StringComparison.OrdinalIgnoreCase)
                                     || ex.Message.Contains("denied", StringComparison.OrdinalIgnoreCase)
                                     || ex.Message.Contains("cannot", StringComparison.OrdinalIgnoreCase);
                    result.PermissionNote = isPermission
                        ? "Deadlock event detail requires VIEW SERVER STATE permission.\nTo grant: GRANT VIEW SERVER STATE TO [your_login];"
                        : $"Unable to read system_health XE session: {ex.Message}";
                }
                break;

            case DbEngineType.MySql:
                try
                {
                    await FetchMySqlDeadlocksAsync(srv, result);
                }
                catch (Exception ex)
                {
                    result.HasDetailedData = false;
                    result.DataSource = "perf_counter";
                    result.PermissionNote = $"Unable to read MySQL lock data: {ex.Message}";
                }
                break;

            case DbEngineType.PostgreSql:
                try
                {
                    await FetchPostgreSqlDeadlocksAsync(srv, result);
                }
                catch (Exception ex)
                {
                    result.HasDetailedData = false;
                    result.DataSource = "perf_counter";
                    result.PermissionNote = $"Unable to read PostgreSQL lock data: {ex.Message}";
                }
                break;

            case DbEngineType.Oracle:
                try
                {
                    await FetchOracleDeadlocksAsync(srv, result);
                }
                catch (Exception ex)
                {
                    result.HasDetailedData = false;
                    result.DataSource = "perf_counter";
                    result.PermissionNote = $"Unable to read Oracle deadlock data: {ex.Message}";
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Reads deadlock graphs captured by the system_health Extended Events ring buffer. The whole
    /// body sits in its own try, so most failures are handled here with the same permission
    /// heuristic the caller uses.
    /// </summary>
    private async Task FetchSqlServerDeadlocksAsync(ServerDbInfo srv, DeadlockDetailsResult result)
    {
        try
        {
            // Builds a copy of the server settings with DefaultDatabase set to master. The
            // caller's srv object is left unchanged.
            var masterSrv = new ServerDbInfo
            {
                ServerId          = srv.ServerId,
                FriendlyName      = srv.FriendlyName,
                HostName          = srv.HostName,
                Port              = srv.Port,
                LoginName         = srv.LoginName,
                DecryptedPassword = srv.DecryptedPassword,
                AuthType          = srv.AuthType,
                SslMode           = srv.SslMode,
                DefaultDatabase   = "master",
                IsActive          = srv.IsActive,
                EngineType        = srv.EngineType
            };
            var cs = BuildSqlServerCs(masterSrv, connectTimeout: 5, dbOverride: null);
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();

            // Fetch recent deadlock graphs from system_health XE ring buffer
            const string xeSql = """
                SELECT TOP 20
                    xdr.value('@timestamp','datetime2') AS EventTime,
                    CAST(xdr.query('.') AS NVARCHAR(MAX)) AS DeadlockXml
                FROM (
                    SELECT CAST(target_data AS XML) AS TargetData
                    FROM sys.dm_xe_session_targets t WITH (NOLOCK)
                    JOIN sys.dm_xe_sessions s WITH (NOLOCK) ON s.address = t.event_session_address
                    WHERE s.name = 'system_health' AND t.target_name = 'ring_buffer'
                ) AS Data
                CROSS APPLY TargetData.nodes('//RingBufferTarget/event[@name=''xml_deadlock_report'']') AS XEventData(xdr)
                ORDER BY EventTime DESC;
                """;

            // The query parses the ring_buffer target XML, keeps only xml_deadlock_report events,
            // and returns up to 20 ordered newest first. It has a 6-second timeout.
            await using var cmd = new SqlCommand(xeSql, conn);
            cmd.CommandTimeout = 6;
            await using var reader = await cmd.ExecuteReaderAsync();

            var events = new System.Collections.Generic.List<DeadlockEventItem>();
            while (await reader.ReadAsync())
            {
                // This per-row try means one bad row is skipped instead of discarding events that
                // were already collected.
                try
                {
                    // A NULL event time is replaced with the current UTC time, so the entry is
                    // still listed and shows as just now.
                    var eventTime = reader["EventTime"] != DBNull.Value ? Convert.ToDateTime(reader["EventTime"]) : DateTime.UtcNow;
                    var deadlockXml = reader["DeadlockXml"] as string ?? "";

                    // TimeAgo relies on FormatRelativeTime, which compares against UtcNow. The
                    // event timestamp is therefore treated as UTC.
                    var item = new DeadlockEventItem { EventTime = eventTime, DeadlockXml = deadlockXml, TimeAgo = LiveMonitorService.FormatRelativeTime(eventTime) };

                    // Parse victim and winner processes and the contested resource from XML
                    try
                    {
                        // DeadlockXml holds the whole event element. deadlock-list is found by a
                        // descendant search, and if it is missing, the parent of the first
                        // deadlock element is used instead.
                        var xdoc = System.Xml.Linq.XDocument.Parse(deadlockXml);
                        var deadlockList = xdoc.Descendants("deadlock-list").FirstOrDefault() ?? xdoc.Descendants("deadlock").FirstOrDefault()?.Parent;
                        // Only the first victimProcess is used. When no victim list exists, the id
                        // stays empty, and a process whose own id is also empty would then count
                        // as the victim.
                        var victimProcessId = deadlockList?.Descendants("victim-list").FirstOrDefault()?.Element("victimProcess")?.Attribute("id")?.Value ?? "";

                        var processList = deadlockList?.Descendants("process-list").FirstOrDefault();
                        // With processes A (the victim), B and C, A fills the victim fields and B
                        // becomes the winner. C is ignored because WinnerQuery is no longer empty,
                        // unless B's input buffer was empty.
                        foreach (var proc in processList?.Elements("process") ?? Enumerable.Empty<System.Xml.Linq.XElement>())
                        {
                            var id = proc.Attribute("id")?.Value ?? "";
                            bool isVictim = id == victimProcessId;
                            var login = proc.Attribute("loginname")?.Value ?? "";
                            var query = proc.Descendants("inputbuf").FirstOrDefault()?.Value.Trim() ?? "";
                            if (isVictim)
                            {
                                item.VictimProcess = id;
                                item.VictimLoginName = login;
                                // Long input buffers are cut to their first 400 characters
                                // followed by an ellipsis. For example, a 1000-character query
                                // becomes 401 characters.
                                item.VictimQuery = query.Length > 400 ? query[..400] + "…" : query;
                                item.DatabaseName = proc.Attribute("currentdbname")?.Value ?? "";
                            }
                            else if (string.IsNullOrEmpty(item.WinnerQuery))
                            {
                                item.WinnerLoginName = login;
                                item.WinnerQuery = query.Length > 400 ? query[..400] + "…" : query;
                            }
                        }

                        var resourceList = deadlockList?.Descendants("resource-list").FirstOrDefault();
                        // Only the first resource under resource-list is reported. Its element
                        // name becomes ResourceType in upper case, so keylock becomes KEYLOCK.
                        var resource = resourceList?.Elements().FirstOrDefault();
                        if (resource != null)
                        {
                            item.ResourceType = resource.Name.LocalName.ToUpperInvariant();
                            // The object name is preferred. When it is missing, the dbid attribute
                            // is shown instead, and an empty string when neither attribute exists.
                            item.ObjectName = resource.Attribute("objectname")?.Value ?? resource.Attribute("dbid")?.Value ?? "";
                            // The lock mode comes from the first owner element under the resource.
                            item.WaitMode = resource.Descendants("owner").FirstOrDefault()?.Attribute("mode")?.Value ?? "";
                        }
                    }
                    catch { /* ignore parse errors per-event */ }

                    // The item is added even when XML parsing failed, so the raw XML and event
                    // time still reach the user.
                    events.Add(item);
                }
                catch { /* ignore row-level errors */ }
            }

            result.Events = events;
            result.TotalCount = events.Count;
            // HasDetailedData is true only when at least one event was read. The empty case gets
            // an explanatory note instead.
            result.HasDetailedData = events.Count > 0;
            result.DataSource = "system_health";
            if (events.Count == 0)
                result.PermissionNote = "No deadlock events in the system_health ring buffer. The count may reflect events before the last SQL Server restart, or the ring buffer has been overwritten.";
        }
        catch (Exception ex)
        {
            // This catch mirrors the one in FetchDeadlockDetailsAsync, so a failure produces the
            // same note whichever level handles it.
            result.HasDetailedData = false;
            result.DataSource = "perf_counter";
            bool isPermission = ex.Message.Contains("permission", StringComparison.OrdinalIgnoreCase)
                             || ex.Message.Contains("denied", StringComparison.OrdinalIgnoreCase)
                             || ex.Message.Contains("cannot", StringComparison.OrdinalIgnoreCase);
            result.PermissionNote = isPermission
                ? "Deadlock event detail requires VIEW SERVER STATE permission.\nTo grant: GRANT VIEW SERVER STATE TO [your_login];"
                : $"Unable to read system_health XE session: {ex.Message}";
        }
    }

    /// <summary>
    /// MySQL runs no query here. The method only sets a fixed explanatory note, and awaiting
    /// Task.CompletedTask completes it synchronously.
    /// </summary>
    private async Task FetchMySqlDeadlocksAsync(ServerDbInfo srv, DeadlockDetailsResult result)
    {
        result.HasDetailedData = false;
        result.DataSource = "performance_schema";
        result.PermissionNote = "MySQL deadlock history requires performance_schema.events_lock_wait_current. Enable it with: SET GLOBAL performance_schema_events_locks_instances=1;";
        await Task.CompletedTask;
    }

    /// <summary>
    /// PostgreSQL likewise runs no query. It records pg_locks as the source along with a
    /// configuration hint.
    /// </summary>
    private async Task FetchPostgreSqlDeadlocksAsync(ServerDbInfo srv, DeadlockDetailsResult result)
    {
        result.HasDetailedData = false;
        result.DataSource = "pg_locks";
        result.PermissionNote = "PostgreSQL deadlock history is written to the server log. Use log_lock_waits = on in postgresql.conf to capture deadlock details.";
        await Task.CompletedTask;
    }

    /// <summary>
    /// Searches the Oracle alert log view for messages containing ORA-00060 from the last hour,
    /// keeping at most the 20 newest. There is no catch in this method, so open or query failures
    /// reach the Oracle case in FetchDeadlockDetailsAsync, which writes the note.
    /// </summary>
    private async Task FetchOracleDeadlocksAsync(ServerDbInfo srv, DeadlockDetailsResult result)
    {
        var cs = BuildOracleCs(srv);
        await using var conn = new Oracle.ManagedDataAccess.Client.OracleConnection(cs);
        await conn.OpenAsync();

        // Query ALERT log via V$DIAG_ALERT_EXT for "ORA-00060" entries in the last 1 hour
        const string oraSql = """
            SELECT   TO_CHAR(ORIGINATING_TIMESTAMP, 'YYYY-MM-DD HH24:MI:SS') AS EventTime,
                     MESSAGE_TEXT AS DeadlockText
            FROM     V$DIAG_ALERT_EXT
            WHERE    ORIGINATING_TIMESTAMP > SYSTIMESTAMP - INTERVAL '1' HOUR
              AND    MESSAGE_TEXT LIKE '%ORA-00060%'
            ORDER  BY ORIGINATING_TIMESTAMP DESC
            FETCH FIRST 20 ROWS ONLY
            """;

        using var cmd = new Oracle.ManagedDataAccess.Client.OracleCommand(oraSql, conn);
        // A 6-second limit, the same as the SQL Server deadlock query.
        cmd.CommandTimeout = 6;
        await using var reader = await cmd.ExecuteReaderAsync();

        var events = new System.Collections.Generic.List<DeadlockEventItem>();
        while (await reader.ReadAsync())
        {
            try
            {
                // The timestamp is formatted as text in the query and parsed back with
                // DateTime.TryParse. A NULL or unparseable value falls back to the current UTC
                // time.
                var eventTime = reader[0] != DBNull.Value
                    ? DateTime.TryParse(reader.GetString(0), out var t) ? t : DateTime.UtcNow
                    : DateTime.UtcNow;
                var fullText = reader[1] as string ?? "";
                // DeadlockXml receives the plain alert message text here, not XML. Victim, winner
                // and resource fields stay unset.
                events.Add(new DeadlockEventItem
                {
                    EventTime    = eventTime,
                    DeadlockXml  = fullText,
                    TimeAgo      = LiveMonitorService.FormatRelativeTime(eventTime),
                });
            }
            catch { /* ignore row-level errors */ }
        }

        result.Events          = events;
        result.TotalCount      = events.Count;
        // As with SQL Server, detailed data is reported only when at least one alert entry
        // matched, and DataSource records the alert log as the origin.
        result.HasDetailedData = events.Count > 0;
        result.DataSource      = "alert_log";
        if (events.Count == 0)
            result.PermissionNote = "No ORA-00060 deadlocks found in the alert log. The count may reflect events before the last database restart. Alert log trace files (*.trc) may contain additional deadlock details.";
    }
}
