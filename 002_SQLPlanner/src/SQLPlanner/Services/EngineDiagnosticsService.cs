/*
 * Builds a plain-text live health report for a PostgreSQL, MySQL or Oracle server, and optionally
 * one chart for the frontend. CollectAsync picks a per-engine collector from the engine name. Each
 * collector opens one connection and awaits a long, fixed sequence of sections on it, one after
 * another. Every section writes into a single shared StringBuilder through TrySection. After the
 * text is built, a static chart builder reuses the same connection to add at most one chart,
 * picked by keywords in the question. BuildChartsAsync runs only that chart step on a new
 * connection of its own. For MySQL, GetStatusAsync and GetVariableAsync read single server
 * counters and settings by name.
 */
using System.Text;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Collects live monitoring/health/performance metrics from PostgreSQL, MySQL, or Oracle using
    /// each engine's own system views (pg_stat_* for PostgreSQL, performance_schema/information_schema
    /// for MySQL, v$ and dba_ views for Oracle) with read-only queries.
    /// Each individual metric block is collected independently: a single query failing (a view
    /// that's missing in this DB version, a privilege the connecting account doesn't have, a
    /// disabled extension like pg_stat_statements) never aborts the entire collection -- the
    /// failing section is reported as unavailable rather than failing the whole request.
    /// </summary>
    public class EngineDiagnosticsService : IEngineDiagnosticsService
    {
        /// <summary>
        /// Receives a warning for each failed section and each failed chart build. In the returned
        /// report, a failure shows only as a one-line bracketed message.
        /// </summary>
        private readonly ILogger<EngineDiagnosticsService> _logger;

        public EngineDiagnosticsService(ILogger<EngineDiagnosticsService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Matching is exact and case-sensitive on "PostgreSQL", "MySQL" or "Oracle". Any other
        /// value, including null, falls to the discard arm and returns an empty report with no
        /// charts. The collectors name the first tuple element Text; the tuple converts by
        /// position, so it arrives here as Context.
        /// </summary>
        public async Task<(string Context, List<AIAssistantChart> Charts)> CollectAsync(string engineType, ServerConnectionFormModel model, string password, string question)
        {
            // Each collector catches its own connection failure and returns it as report text.
            // Callers therefore usually get a result rather than an exception.
            return engineType switch
            {
                "PostgreSQL" => await CollectPostgresAsync(model, password, question),
                "MySQL" => await CollectMySqlAsync(model, password, question),
                "Oracle" => await CollectOracleAsync(model, password, question),
                _ => ("", new List<AIAssistantChart>())
            };
        }

        /// <summary>
        /// Re-runs just the chart query for the given engine on a fresh connection and returns
        /// the resulting chart data. This lets a standalone "data-only" request still ship a
        /// charting dataset to the frontend without re-collecting the entire diagnostics text.
        /// </summary>
        public async Task<List<AIAssistantChart>> BuildChartsAsync(string engineType, ServerConnectionFormModel model, string password, string question)
        {
            // Stays empty when the engine name is not recognised, when the chart builder returns
            // null, or when anything in the try block throws.
            var charts = new List<AIAssistantChart>();
            // A single try covers opening the connection and building the chart. A refused login
            // or a failing query gives an empty list and a logged warning, and no exception
            // reaches the caller.
            try
            {
                switch (engineType)
                {
                    case "PostgreSQL":
                        // Passes 10 as the third argument where the full collection passes 15. The
                        // connection is disposed as soon as the chart is built.
                        await using (var conn = new NpgsqlConnection(ServerConnectionService.BuildPostgresConnectionString(model, password, 10)))
                        {
                            await conn.OpenAsync();
                            // Yields null when the chosen query returns no rows. Null results are
                            // dropped, so the list holds zero or one chart.
                            var pgChart = await BuildPgChartAsync(conn, question);
                            if (pgChart != null) charts.Add(pgChart);
                        }
                        break;

                    case "MySQL":
                        await using (var conn = new MySqlConnection(ServerConnectionService.BuildMySqlConnectionString(model, password, 10)))
                        {
                            await conn.OpenAsync();
                            var myChart = await BuildMySqlChartAsync(conn, question);
                            if (myChart != null) charts.Add(myChart);
                        }
                        break;

                    case "Oracle":
                        await using (var conn = new OracleConnection(ServerConnectionService.BuildOracleConnectionString(model, password, 10)))
                        {
                            await conn.OpenAsync();
                            var oraChart = await BuildOracleChartAsync(conn, question);
                            if (oraChart != null) charts.Add(oraChart);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The warning includes the engine name. Because Add is the last step in each case,
                // a failure never leaves a partial chart in the list.
                _logger.LogWarning(ex, "Chart-only build failed for engine {Engine}.", engineType);
            }
            return charts;
        }

        /// <summary>
        /// Eight colours. Each size chart reads at most 8 rows and takes the first labels.Count
        /// colours, so every slice gets a different colour. Bar charts use one fixed index: 0 for
        /// PostgreSQL and Oracle SQL time, 2 for MySQL, 4 for Oracle waits.
        /// </summary>
        private static readonly string[] ChartColors = ["#4f9cf9", "#10b981", "#f59e0b", "#ef4444", "#8b5cf6", "#ec4899", "#06b6d4", "#14b8a6"];

        /// <summary>
        /// Runs one report section and turns any exception into a line such as "[Label unavailable:
        /// message]", so later sections still run. The section writes into the same StringBuilder,
        /// so its header and any rows already read stay above the error line. The section's closing
        /// blank line is skipped. For example, if the pg_stat_statements query fails, the report
        /// keeps the "--- TOP 10 QUERIES ... ---" header followed directly by the bracketed
        /// message.
        /// </summary>
        private async Task TrySection(StringBuilder sb, string label, Func<Task> section)
        {
            try { await section(); }
            catch (Exception ex)
            {
                sb.AppendLine($"[{label} unavailable: {ex.Message}]");
                _logger.LogWarning(ex, "Engine diagnostics: {Label} collection failed.", label);
            }
        }

        // ----- PostgreSQL (pg_stat_* system views) -----

        private async Task<(string Text, List<AIAssistantChart> Charts)> CollectPostgresAsync(ServerConnectionFormModel model, string password, string question)
        {
            // Every section lambda below captures this builder and the connection. The sections
            // must stay awaited one at a time so their lines do not interleave.
            var sb = new StringBuilder();
            sb.AppendLine("=== LIVE POSTGRESQL MONITORING DATA ===");
            // DateTime.Now is the local clock of the machine running this service, not the
            // database server's clock.
            sb.AppendLine($"Collected at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            // Uses the same model and password as the chart-only path, but with 15 as the third
            // argument.
            var connStr = ServerConnectionService.BuildPostgresConnectionString(model, password, 15);
            // The connection stays open through every section and the final chart query. It is
            // disposed only when the method returns.
            await using var conn = new NpgsqlConnection(connStr);
            // If the connection cannot be opened, the report holds only the header and the error.
            // No section or chart is attempted.
            try { await conn.OpenAsync(); }
            catch (Exception ex)
            {
                sb.AppendLine($"[Could not connect to the PostgreSQL server: {ex.Message}]");
                return (sb.ToString(), new List<AIAssistantChart>());
            }

            await TrySection(sb, "Version & uptime", async () =>
            {
                sb.AppendLine("--- SERVER VERSION & UPTIME ---");
                // One row: the full version string, the postmaster start timestamp, and the uptime
                // interval, which is read as a TimeSpan.
                await using var cmd = new NpgsqlCommand("SELECT version(), pg_postmaster_start_time(), now() - pg_postmaster_start_time() AS uptime", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                // With no row, the section prints only its header and a blank line.
                if (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)} | started {r.GetDateTime(1):yyyy-MM-dd HH:mm} | uptime {r.GetTimeSpan(2)}");
                sb.AppendLine();
            });

            await TrySection(sb, "Sessions by state", async () =>
            {
                sb.AppendLine("--- SESSIONS BY STATE ---");
                // pid <> pg_backend_pid() leaves out the session running this query. COALESCE
                // turns a null state into '(none)', so GetString never meets DBNull. ORDER BY 2
                // DESC lists the busiest state first.
                await using var cmd = new NpgsqlCommand("SELECT COALESCE(state,'(none)') AS state, COUNT(*) FROM pg_stat_activity WHERE pid <> pg_backend_pid() GROUP BY state ORDER BY 2 DESC", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} session(s)");
                sb.AppendLine();
            });

            await TrySection(sb, "Active queries", async () =>
            {
                sb.AppendLine("--- ACTIVE QUERIES (running > 1s) ---");
                // Keeps only statements in the active state that started more than one second ago.
                // It excludes this session, lists the longest-running first, caps the list at 10,
                // and truncates query text to 180 characters.
                await using var cmd = new NpgsqlCommand(@"
                SELECT pid, usename, datname, EXTRACT(EPOCH FROM (now()-query_start))::int AS secs, LEFT(query,180) AS q
                FROM pg_stat_activity
                WHERE state = 'active' AND pid <> pg_backend_pid() AND now()-query_start > interval '1 second'
                ORDER BY secs DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                // Counts the rows printed. An empty result then gets an explanatory line instead
                // of a bare header.
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  pid {r.GetInt32(0)} ({r.GetString(1)}@{r.GetString(2)}), running {r.GetInt32(3)}s: {r.GetString(4)}");
                }
                if (n == 0) sb.AppendLine("  No queries have been running longer than 1 second.");
                sb.AppendLine();
            });

            await TrySection(sb, "Top queries by total time", async () =>
            {
                sb.AppendLine("--- TOP 10 QUERIES BY TOTAL EXECUTION TIME (pg_stat_statements) ---");
                // Needs the pg_stat_statements extension. If the view is missing, the query throws
                // and TrySection reports the section as unavailable. Times are rounded in SQL to
                // numeric, so the reader uses GetDecimal for them.
                await using var cmd = new NpgsqlCommand(@"
                SELECT LEFT(query,180) AS q, calls, ROUND(total_exec_time::numeric,1) AS total_ms,
                       ROUND(mean_exec_time::numeric,2) AS avg_ms, rows
                FROM pg_stat_statements ORDER BY total_exec_time DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  {r.GetString(0)}  [{r.GetInt64(1)}x, {r.GetDecimal(2)}ms total, {r.GetDecimal(3)}ms avg, {r.GetInt64(4)} rows]");
                }
                if (n == 0) sb.AppendLine("  pg_stat_statements returned no rows.");
                sb.AppendLine();
            });

            await TrySection(sb, "Top queries by call count", async () =>
            {
                sb.AppendLine("--- TOP 10 QUERIES BY CALL COUNT (pg_stat_statements) ---");
                // Same source view ranked by calls. There is no row counter here, so an empty view
                // leaves only the header.
                await using var cmd = new NpgsqlCommand(@"
                SELECT LEFT(query,150) AS q, calls, ROUND(mean_exec_time::numeric,2) AS avg_ms
                FROM pg_stat_statements ORDER BY calls DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}  [{r.GetInt64(1)}x, {r.GetDecimal(2)}ms avg]");
                sb.AppendLine();
            });

            await TrySection(sb, "Blocking locks", async () =>
            {
                sb.AppendLine("--- BLOCKING LOCKS ---");
                // Self-joins pg_locks. bl is a lock request that has not been granted. kl is a
                // granted lock on the same target held by a different pid. IS NOT DISTINCT FROM
                // lets null columns match each other; for example, relation is null on a
                // transactionid lock. Both pids are joined to pg_stat_activity for user and query
                // text. One waiter with several holders yields several rows, and LIMIT 10 caps the
                // number of pairs.
                await using var cmd = new NpgsqlCommand(@"
                SELECT bl.pid AS blocked_pid, a.usename AS blocked_user, LEFT(a.query,120) AS blocked_query,
                       kl.pid AS blocking_pid, ka.usename AS blocking_user, LEFT(ka.query,120) AS blocking_query
                FROM pg_catalog.pg_locks bl
                JOIN pg_catalog.pg_stat_activity a ON a.pid = bl.pid
                JOIN pg_catalog.pg_locks kl ON kl.locktype = bl.locktype AND kl.database IS NOT DISTINCT FROM bl.database
                    AND kl.relation IS NOT DISTINCT FROM bl.relation AND kl.transactionid IS NOT DISTINCT FROM bl.transactionid
                    AND kl.virtualxid IS NOT DISTINCT FROM bl.virtualxid AND kl.pid != bl.pid AND kl.granted
                JOIN pg_catalog.pg_stat_activity ka ON ka.pid = kl.pid
                WHERE NOT bl.granted LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // Columns are printed out of select order. Ordinals 0–2 belong to the blocked
                    // session and 3–5 to the blocker.
                    sb.AppendLine($"  pid {r.GetInt32(0)} ({r.GetString(1)}) blocked by pid {r.GetInt32(3)} ({r.GetString(4)}): waiting on [{r.GetString(2)}], holder running [{r.GetString(5)}]");
                }
                if (n == 0) sb.AppendLine("  No blocking locks detected right now.");
                sb.AppendLine();
            });

            await TrySection(sb, "Table scans & dead tuples", async () =>
            {
                sb.AppendLine("--- TABLE ACTIVITY: SEQ SCANS & DEAD TUPLES (top 10 by dead tuples) ---");
                // Sorts by dead tuples, so the tables with the most dead rows come first. The same
                // view's sequential scan counts are printed alongside.
                await using var cmd = new NpgsqlCommand(@"
                SELECT relname, seq_scan, seq_tup_read, n_live_tup, n_dead_tup
                FROM pg_stat_user_tables ORDER BY n_dead_tup DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} seq scans ({r.GetInt64(2)} rows read), {r.GetInt64(3)} live rows, {r.GetInt64(4)} dead rows");
                sb.AppendLine();
            });

            await TrySection(sb, "Index usage", async () =>
            {
                sb.AppendLine("--- INDEX USAGE (lowest scan count first, 10 rows) ---");
                // Ascending idx_scan puts indexes with zero scans at the top. tbl is already
                // "schema.table", so each line reads schema.table.index.
                await using var cmd = new NpgsqlCommand(@"
                SELECT schemaname||'.'||relname AS tbl, indexrelname, idx_scan, idx_tup_read
                FROM pg_stat_user_indexes ORDER BY idx_scan ASC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}.{r.GetString(1)}: scanned {r.GetInt64(2)}x, {r.GetInt64(3)} tuples read");
                sb.AppendLine();
            });

            await TrySection(sb, "Database sizes", async () =>
            {
                sb.AppendLine("--- DATABASE SIZES ---");
                // Calls pg_database_size twice per row: once as a readable string for display and
                // once as raw bytes for sorting. Template databases are excluded.
                await using var cmd = new NpgsqlCommand(@"
                SELECT datname, pg_size_pretty(pg_database_size(datname)) AS sz, pg_database_size(datname) AS bytes
                FROM pg_database WHERE datistemplate = false ORDER BY bytes DESC", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetString(1)}");
                sb.AppendLine();
            });

            await TrySection(sb, "Largest tables", async () =>
            {
                sb.AppendLine("--- LARGEST TABLES IN CURRENT DATABASE (top 10) ---");
                // pg_statio_user_tables lists only tables of the database this connection is
                // attached to. Sorting uses raw bytes while display uses the pretty string.
                await using var cmd = new NpgsqlCommand(@"
                SELECT relname, pg_size_pretty(pg_total_relation_size(relid)) AS sz, pg_total_relation_size(relid) AS bytes
                FROM pg_catalog.pg_statio_user_tables ORDER BY bytes DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetString(1)}");
                sb.AppendLine();
            });

            await TrySection(sb, "Cache hit ratio", async () =>
            {
                sb.AppendLine("--- BUFFER CACHE HIT RATIO ---");
                // Ratio = hits / (hits + reads) × 100, rounded to 2 places. For example, 9,900
                // hits and 100 reads give 99.00. The CASE returns NULL when both sums are zero, so
                // the SQL never divides by zero.
                await using var cmd = new NpgsqlCommand(@"
                SELECT CASE WHEN SUM(heap_blks_hit)+SUM(heap_blks_read) = 0 THEN NULL
                       ELSE ROUND(100.0 * SUM(heap_blks_hit) / (SUM(heap_blks_hit)+SUM(heap_blks_read)), 2) END AS hit_ratio_pct
                FROM pg_statio_user_tables", conn);
                // An aggregate without GROUP BY always returns one row, so a NULL ratio arrives as
                // DBNull and selects the "no I/O" message.
                var v = await cmd.ExecuteScalarAsync();
                sb.AppendLine("  " + (v == null || v == DBNull.Value ? "No I/O has been recorded yet." : $"{v}% of table reads served from cache"));
                sb.AppendLine();
            });

            await TrySection(sb, "Checkpoint activity", async () =>
            {
                sb.AppendLine("--- CHECKPOINT & BACKGROUND WRITER ---");
                // Only the first two columns are reported, although six are selected.
                await using var cmd = new NpgsqlCommand("SELECT checkpoints_timed, checkpoints_req, buffers_checkpoint, buffers_clean, maxwritten_clean, buffers_backend FROM pg_stat_bgwriter", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    sb.AppendLine($"  Scheduled checkpoints: {r.GetInt64(0)}, forced (requested) checkpoints: {r.GetInt64(1)} " +
                        $"({(r.GetInt64(1) > r.GetInt64(0) ? "more forced than scheduled -- checkpoint_timeout/max_wal_size may be too low" : "healthy ratio")})");
                sb.AppendLine();
            });

            await TrySection(sb, "Replication status", async () =>
            {
                sb.AppendLine("--- REPLICATION (standby servers attached to this one) ---");
                // Lag intervals are cast to text, with 'n/a' when null. client_addr stays a raw
                // value read through GetValue, so a null address prints as empty instead of
                // throwing.
                await using var cmd = new NpgsqlCommand("SELECT application_name, client_addr, state, COALESCE(write_lag::text,'n/a'), COALESCE(replay_lag::text,'n/a') FROM pg_stat_replication", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // GetValue(1) is the client address. Its text depends on the type Npgsql maps
                    // it to.
                    sb.AppendLine($"  {r.GetString(0)} ({r.GetValue(1)}): {r.GetString(2)}, write lag {r.GetString(3)}, replay lag {r.GetString(4)}");
                }
                if (n == 0) sb.AppendLine("  No standby servers are currently streaming from this instance.");
                sb.AppendLine();
            });

            await TrySection(sb, "Connection headroom", async () =>
            {
                sb.AppendLine("--- CONNECTIONS VS MAX_CONNECTIONS ---");
                // pg_settings.setting is text, and Convert.ToInt32 parses it.
                await using var cmdMax = new NpgsqlCommand("SELECT setting FROM pg_settings WHERE name='max_connections'", conn);
                int max = Convert.ToInt32(await cmdMax.ExecuteScalarAsync());
                await using var cmdCur = new NpgsqlCommand("SELECT COUNT(*) FROM pg_stat_activity", conn);
                // This count covers every row in pg_stat_activity, including this session, unlike
                // the state breakdown above.
                int cur = Convert.ToInt32(await cmdCur.ExecuteScalarAsync());
                // Percentage = cur × 100 / max with no decimals. For example, 45 of 200 prints "45
                // / 200 connections in use (23%)", because 22.5 rounds to 23.
                sb.AppendLine($"  {cur} / {max} connections in use ({(cur * 100.0 / max):F0}%)");
                sb.AppendLine();
            });

            await TrySection(sb, "Autovacuum activity", async () =>
            {
                sb.AppendLine("--- LAST AUTOVACUUM / AUTOANALYZE (top 10 tables needing it most) ---");
                // Only tables with dead tuples qualify, largest first. An empty result therefore
                // means no table has dead rows waiting for cleanup.
                await using var cmd = new NpgsqlCommand(@"
                SELECT relname, n_dead_tup, last_autovacuum, last_autoanalyze
                FROM pg_stat_user_tables WHERE n_dead_tup > 0 ORDER BY n_dead_tup DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // A null timestamp means the table has never been autovacuumed; the same check
                    // applies to autoanalyze on the next line.
                    string lastVac = r.IsDBNull(2) ? "never" : r.GetDateTime(2).ToString("yyyy-MM-dd HH:mm");
                    string lastAnalyze = r.IsDBNull(3) ? "never" : r.GetDateTime(3).ToString("yyyy-MM-dd HH:mm");
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} dead tuples, last autovacuum {lastVac}, last autoanalyze {lastAnalyze}");
                }
                if (n == 0) sb.AppendLine("  No tables currently have dead tuples pending cleanup.");
                sb.AppendLine();
            });

            await TrySection(sb, "Idle-in-transaction sessions", async () =>
            {
                sb.AppendLine("--- IDLE-IN-TRANSACTION SESSIONS ---");
                await using var cmd = new NpgsqlCommand(@"
                SELECT pid, usename, EXTRACT(EPOCH FROM (now()-state_change))::int AS idle_secs, LEFT(query,120)
                FROM pg_stat_activity WHERE state = 'idle in transaction' ORDER BY idle_secs DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  pid {r.GetInt32(0)} ({r.GetString(1)}), idle {r.GetInt32(2)}s, last statement: {r.GetString(3)}");
                }
                if (n == 0) sb.AppendLine("  No sessions are idle-in-transaction (good -- these hold locks and block vacuum).");
                sb.AppendLine();
            });

            await TrySection(sb, "Deadlocks", async () =>
            {
                sb.AppendLine("--- DEADLOCKS PER DATABASE (since stats reset) ---");
                // Rows with a null datname are excluded. Only named databases are ranked by
                // deadlock count.
                await using var cmd = new NpgsqlCommand("SELECT datname, deadlocks, conflicts FROM pg_stat_database WHERE datname IS NOT NULL ORDER BY deadlocks DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} deadlocks, {r.GetInt64(2)} recovery conflicts");
                sb.AppendLine();
            });

            await TrySection(sb, "Temp file usage", async () =>
            {
                sb.AppendLine("--- TEMP FILE USAGE (queries spilling to disk) ---");
                // temp_files > 0 means only databases that have spilled to disk are listed. Size
                // is shown in readable form, and the ordering uses raw temp_bytes.
                await using var cmd = new NpgsqlCommand("SELECT datname, temp_files, pg_size_pretty(temp_bytes) FROM pg_stat_database WHERE datname IS NOT NULL AND temp_files > 0 ORDER BY temp_bytes DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} temp files, {r.GetString(2)} total -- consider raising work_mem");
                }
                if (n == 0) sb.AppendLine("  No database has spilled queries to temp files.");
                sb.AppendLine();
            });

            await TrySection(sb, "WAL generation", async () =>
            {
                sb.AppendLine("--- WRITE-AHEAD LOG POSITION ---");
                // Returns a single pg_lsn value. It is printed through the ToString of whatever
                // type the provider maps it to.
                await using var cmd = new NpgsqlCommand("SELECT pg_current_wal_lsn()", conn);
                var v = await cmd.ExecuteScalarAsync();
                sb.AppendLine($"  Current WAL position: {v}");
                sb.AppendLine();
            });

            await TrySection(sb, "Installed extensions", async () =>
            {
                sb.AppendLine("--- INSTALLED EXTENSIONS ---");
                await using var cmd = new NpgsqlCommand("SELECT extname, extversion FROM pg_extension ORDER BY extname", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var names = new List<string>();
                while (await r.ReadAsync())
                    names.Add($"{r.GetString(0)} ({r.GetString(1)})");
                sb.AppendLine($"  {string.Join(", ", names)}");
                sb.AppendLine();
            });

            // Follow-up chart data: a second focused query on the same connection, chosen by
            // the topic of the question.
            var charts = new List<AIAssistantChart>();
            // Runs on the still-open connection after every section. It has its own try, so a
            // chart failure only drops the chart and the text report is still returned.
            try
            {
                var chart = await BuildPgChartAsync(conn, question);
                if (chart != null) charts.Add(chart);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "PostgreSQL chart build failed."); }

            return (sb.ToString(), charts);
        }

        private static async Task<AIAssistantChart?> BuildPgChartAsync(NpgsqlConnection conn, string question)
        {
            // A null question becomes an empty string. It then matches no keyword and falls
            // through to the top-queries chart.
            var q = (question ?? "").ToLowerInvariant();
            // Uses plain substring tests on the lower-cased question. For example, "Why is disk
            // usage growing?" contains "disk" and selects the database-size doughnut; any word
            // containing "size" or "space" also matches.
            bool wantsSize = q.Contains("disk") || q.Contains("size") || q.Contains("storage") || q.Contains("space");

            if (wantsSize)
            {
                // Lists at most 8 non-template databases, which matches the eight ChartColors
                // entries.
                await using var cmd = new NpgsqlCommand("SELECT datname, pg_database_size(datname) FROM pg_database WHERE datistemplate=false ORDER BY 2 DESC LIMIT 8", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                // Bytes are converted to MB and rounded to one decimal place. For example,
                // 1,572,864 bytes gives 1.5.
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Math.Round(r.GetInt64(1) / 1024.0 / 1024.0, 1)); }
                // No rows gives null instead of an empty chart. Exceptions in this branch are
                // outside the inner try, so they reach the caller's catch.
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Database Sizes (MB)",
                    Type = "doughnut",
                    Data = new WidgetChartData { Labels = labels, Unit = "MB", Datasets = new() { new WidgetChartDataset { Label = "Size (MB)", Data = vals, BackgroundColors = ChartColors.Take(labels.Count).ToList() } } }
                };
            }
            // Only the top-queries branch swallows its own errors. If pg_stat_statements cannot be
            // queried, there is no chart and no log entry.
            try
            {
                await using var cmd = new NpgsqlCommand("SELECT LEFT(query,40), total_exec_time FROM pg_stat_statements ORDER BY total_exec_time DESC LIMIT 6", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                // total_exec_time is double precision, so it is read with GetDouble and rounded to
                // 0.1 ms. Labels keep only the first 40 characters of each statement.
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Math.Round(r.GetDouble(1), 1)); }
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Top Queries by Total Time (ms)",
                    Type = "bar",
                    Data = new WidgetChartData { Labels = labels, Unit = "ms", Datasets = new() { new WidgetChartDataset { Label = "Total time (ms)", Data = vals, BorderColor = ChartColors[0], BackgroundColor = ChartColors[0] } } }
                };
            }
            catch { return null; /* pg_stat_statements not enabled on this server */ }
        }

        // ----- MySQL (information_schema / performance_schema) -----
        private async Task<(string Text, List<AIAssistantChart> Charts)> CollectMySqlAsync(ServerConnectionFormModel model, string password, string question)
        {
            // Mirrors the PostgreSQL collector: a header, a local timestamp, one connection opened
            // with 15 as the third argument, then sections each guarded by TrySection.
            var sb = new StringBuilder();
            sb.AppendLine("=== LIVE MYSQL MONITORING DATA ===");
            sb.AppendLine($"Collected at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            var connStr = ServerConnectionService.BuildMySqlConnectionString(model, password, 15);
            await using var conn = new MySqlConnection(connStr);
            // A failed open returns only the header and the error message, with no sections and no
            // chart.
            try { await conn.OpenAsync(); }
            catch (Exception ex)
            {
                sb.AppendLine($"[Could not connect to the MySQL server: {ex.Message}]");
                return (sb.ToString(), new List<AIAssistantChart>());
            }

            await TrySection(sb, "Version & uptime", async () =>
            {
                sb.AppendLine("--- SERVER VERSION & UPTIME ---");
                await using var cmd = new MySqlCommand("SELECT VERSION()", conn);
                var v = await cmd.ExecuteScalarAsync();
                // Uptime comes back as a string of seconds and is turned into a TimeSpan. For
                // example, "93784" prints as 1.02:03:04. If the counter is missing, the nullable
                // TimeSpan interpolates as empty text.
                var uptime = await GetStatusAsync(conn, "Uptime");
                sb.AppendLine($"  MySQL {v}, uptime {(uptime == null ? (TimeSpan?)null : TimeSpan.FromSeconds(double.Parse(uptime)))}");
                sb.AppendLine();
            });

            await TrySection(sb, "Connections", async () =>
            {
                sb.AppendLine("--- CONNECTIONS ---");
                // All three values are strings taken straight from SHOW output. A missing name
                // prints as an empty gap.
                var cur = await GetStatusAsync(conn, "Threads_connected");
                var max = await GetVariableAsync(conn, "max_connections");
                var running = await GetStatusAsync(conn, "Threads_running");
                sb.AppendLine($"  {cur} / {max} connections in use, {running} actively running a query");
                sb.AppendLine();
            });

            await TrySection(sb, "Process list", async () =>
            {
                sb.AppendLine("--- ACTIVE PROCESSES (running > 0s, top 10) ---");
                // Excludes connections whose command is Sleep, lists the longest-running first,
                // and replaces a null info column with an empty string.
                await using var cmd = new MySqlCommand("SELECT id, user, db, command, time, LEFT(COALESCE(info,''),150) FROM information_schema.processlist WHERE command <> 'Sleep' ORDER BY time DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // db is null for connections with no default schema, and prints as "-".
                    sb.AppendLine($"  id {r.GetInt64(0)} ({r.GetString(1)}@{(r.IsDBNull(2) ? "-" : r.GetString(2))}) {r.GetString(3)} for {r.GetInt64(4)}s: {r.GetString(5)}");
                }
                if (n == 0) sb.AppendLine("  No non-sleeping connections right now.");
                sb.AppendLine();
            });

            await TrySection(sb, "Top queries by total latency", async () =>
            {
                sb.AppendLine("--- TOP 10 QUERIES BY TOTAL LATENCY (performance_schema) ---");
                // performance_schema timer columns count picoseconds, so dividing by 1,000,000,000
                // gives milliseconds. For example, a sum_timer_wait of 2,500,000,000,000 gives
                // 2500.0 ms.
                await using var cmd = new MySqlCommand(@"
                SELECT LEFT(digest_text,180), count_star, sum_timer_wait/1000000000 AS total_ms, avg_timer_wait/1000000000 AS avg_ms
                FROM performance_schema.events_statements_summary_by_digest
                WHERE digest_text IS NOT NULL ORDER BY sum_timer_wait DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  {r.GetString(0)}  [{r.GetInt64(1)}x, {r.GetDouble(2):F1}ms total, {r.GetDouble(3):F2}ms avg]");
                }
                if (n == 0) sb.AppendLine("  No statement digests recorded yet.");
                sb.AppendLine();
            });

            await TrySection(sb, "Top queries by call count", async () =>
            {
                sb.AppendLine("--- TOP 10 QUERIES BY CALL COUNT ---");
                // Same digest table ranked by count_star. There is no row counter, so an empty
                // result leaves only the header.
                await using var cmd = new MySqlCommand(@"
                SELECT LEFT(digest_text,150), count_star, avg_timer_wait/1000000000 AS avg_ms
                FROM performance_schema.events_statements_summary_by_digest
                WHERE digest_text IS NOT NULL ORDER BY count_star DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}  [{r.GetInt64(1)}x, {r.GetDouble(2):F2}ms avg]");
                sb.AppendLine();
            });

            await TrySection(sb, "Long-running transactions", async () =>
            {
                sb.AppendLine("--- LONG-RUNNING INNODB TRANSACTIONS ---");
                // Reads InnoDB's open-transaction view. Age is TIMESTAMPDIFF in seconds from
                // trx_started to now, oldest first, and a null current query becomes an empty
                // string.
                await using var cmd = new MySqlCommand(@"
                SELECT trx_id, trx_state, TIMESTAMPDIFF(SECOND, trx_started, NOW()) AS secs, LEFT(COALESCE(trx_query,''),150)
                FROM information_schema.INNODB_TRX ORDER BY secs DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // trx_id is read with GetValue, so its column type does not matter for
                    // printing.
                    sb.AppendLine($"  trx {r.GetValue(0)} [{r.GetString(1)}], running {r.GetInt64(2)}s: {r.GetString(3)}");
                }
                if (n == 0) sb.AppendLine("  No open transactions.");
                sb.AppendLine();
            });

            await TrySection(sb, "Lock waits", async () =>
            {
                sb.AppendLine("--- CURRENT LOCK WAITS ---");
                // Each row pairs a waiting engine transaction with the transaction holding the
                // lock. The ids can be matched against the transaction list above.
                await using var cmd = new MySqlCommand("SELECT requesting_engine_transaction_id, blocking_engine_transaction_id FROM performance_schema.data_lock_waits LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  transaction {r.GetValue(0)} is waiting on a lock held by transaction {r.GetValue(1)}");
                }
                if (n == 0) sb.AppendLine("  No sessions are currently waiting on a row/table lock.");
                sb.AppendLine();
            });

            await TrySection(sb, "Buffer pool hit ratio", async () =>
            {
                sb.AppendLine("--- INNODB BUFFER POOL ---");
                var reqs = await GetStatusAsync(conn, "Innodb_buffer_pool_read_requests");
                var miss = await GetStatusAsync(conn, "Innodb_buffer_pool_reads");
                // Hit ratio = (1 − disk reads / logical read requests) × 100. For example,
                // 1,000,000 requests and 5,000 disk reads give 99.50%. The r1 > 0 check prevents
                // dividing by zero. When either counter is missing or unparsable, only the pool
                // size line follows.
                if (reqs != null && miss != null && double.TryParse(reqs, out var r1) && double.TryParse(miss, out var r2) && r1 > 0)
                    sb.AppendLine($"  Hit ratio: {(1 - r2 / r1) * 100:F2}% ({r1:N0} logical reads, {r2:N0} went to disk)");
                // Printed as the raw value string from SHOW VARIABLES, with no unit conversion.
                var bp = await GetVariableAsync(conn, "innodb_buffer_pool_size");
                sb.AppendLine($"  innodb_buffer_pool_size = {bp}");
                sb.AppendLine();
            });

            await TrySection(sb, "Largest tables", async () =>
            {
                sb.AppendLine("--- LARGEST TABLES (top 10 by data+index size) ---");
                // Skips the four system schemas. Size is data plus index length in MB to one
                // decimal. table_rows is marked "~" in the output.
                await using var cmd = new MySqlCommand(@"
                SELECT table_schema, table_name, ROUND((data_length+index_length)/1024/1024,1) AS mb, table_rows
                FROM information_schema.TABLES
                WHERE table_schema NOT IN ('mysql','information_schema','performance_schema','sys')
                ORDER BY (data_length+index_length) DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}.{r.GetString(1)}: {r.GetDecimal(2)} MB, ~{r.GetUInt64(3)} rows");
                sb.AppendLine();
            });

            await TrySection(sb, "Table fragmentation", async () =>
            {
                sb.AppendLine("--- FRAGMENTED TABLES (reclaimable free space, top 10) ---");
                // Only tables reporting data_free above zero are listed. The value is shown in MB
                // to one decimal.
                await using var cmd = new MySqlCommand(@"
                SELECT table_schema, table_name, ROUND(data_free/1024/1024,1) AS free_mb
                FROM information_schema.TABLES
                WHERE table_schema NOT IN ('mysql','information_schema','performance_schema','sys') AND data_free > 0
                ORDER BY data_free DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  {r.GetString(0)}.{r.GetString(1)}: {r.GetDecimal(2)} MB reclaimable -- consider OPTIMIZE TABLE");
                }
                if (n == 0) sb.AppendLine("  No significant fragmentation detected.");
                sb.AppendLine();
            });

            await TrySection(sb, "Replication status", async () =>
            {
                sb.AppendLine("--- REPLICATION (this server as a replica) ---");
                // Returns no rows on a server that is not a replica, which selects the else
                // branch.
                await using var cmd = new MySqlCommand("SHOW SLAVE STATUS", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // Columns are found by name with GetOrdinal instead of position, because the
                    // status result has many columns.
                    int ioRunning = r.GetOrdinal("Slave_IO_Running");
                    int sqlRunning = r.GetOrdinal("Slave_SQL_Running");
                    int secBehind = r.GetOrdinal("Seconds_Behind_Master");
                    sb.AppendLine($"  IO thread: {r.GetString(ioRunning)}, SQL thread: {r.GetString(sqlRunning)}, " +
                        $"lag: {(r.IsDBNull(secBehind) ? "unknown" : r.GetValue(secBehind) + "s")}");
                }
                else
                {
                    sb.AppendLine("  This server is not configured as a replica of another server.");
                }
                sb.AppendLine();
            });

            await TrySection(sb, "Slow query log config", async () =>
            {
                sb.AppendLine("--- SLOW QUERY LOG CONFIGURATION ---");
                // The two awaited lookups inside the interpolation run left to right, one after
                // the other, on the same connection.
                sb.AppendLine($"  slow_query_log = {await GetVariableAsync(conn, "slow_query_log")}, long_query_time = {await GetVariableAsync(conn, "long_query_time")}s");
                sb.AppendLine();
            });

            await TrySection(sb, "Disk temp tables", async () =>
            {
                sb.AppendLine("--- TEMP TABLES CREATED ON DISK ---");
                var disk = await GetStatusAsync(conn, "Created_tmp_disk_tables");
                var total = await GetStatusAsync(conn, "Created_tmp_tables");
                sb.AppendLine($"  {disk} / {total} temporary tables were created on disk rather than in memory" +
                    (disk != null && total != null && double.Parse(disk) / Math.Max(1, double.Parse(total)) > 0.25 ? " -- consider raising tmp_table_size / max_heap_table_size" : ""));
                sb.AppendLine();
            });

            await TrySection(sb, "Table lock contention", async () =>
            {
                sb.AppendLine("--- TABLE LOCK CONTENTION ---");
                // Both counters are printed raw. No ratio or threshold is applied here, unlike the
                // temp-table check.
                var waited = await GetStatusAsync(conn, "Table_locks_waited");
                var immediate = await GetStatusAsync(conn, "Table_locks_immediate");
                sb.AppendLine($"  Table_locks_waited = {waited}, Table_locks_immediate = {immediate}");
                sb.AppendLine();
            });

            await TrySection(sb, "Table cache", async () =>
            {
                sb.AppendLine("--- TABLE OPEN CACHE ---");
                var open = await GetStatusAsync(conn, "Open_tables");
                var limit = await GetVariableAsync(conn, "table_open_cache");
                // Opened_tables is shown next to the cache limit, with no computed judgement.
                var misses = await GetStatusAsync(conn, "Opened_tables");
                sb.AppendLine($"  Open_tables = {open}, table_open_cache = {limit}, " +
                    $"Opened_tables (cache misses since startup) = {misses}");
                sb.AppendLine();
            });

            await TrySection(sb, "Full table scan indicator", async () =>
            {
                sb.AppendLine("--- FULL TABLE SCAN INDICATOR ---");
                // Raw counters are shown as-is, with the meaning of each given in the output text.
                var rndNext = await GetStatusAsync(conn, "Handler_read_rnd_next");
                var readKey = await GetStatusAsync(conn, "Handler_read_key");
                sb.AppendLine($"  Handler_read_rnd_next (rows read via full scan) = {rndNext}, " +
                    $"Handler_read_key (rows read via an index) = {readKey}");
                sb.AppendLine();
            });

            await TrySection(sb, "Recent error log entries", async () =>
            {
                sb.AppendLine("--- RECENT ERROR LOG ENTRIES (last 10) ---");
                // Newest 10 entries, with subsystem cut to 20 characters and message text to 150.
                // If the error_log table cannot be read, the section is reported as unavailable.
                await using var cmd = new MySqlCommand("SELECT logged, prio, LEFT(subsystem,20), LEFT(data,150) FROM performance_schema.error_log ORDER BY logged DESC LIMIT 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  {r.GetDateTime(0):yyyy-MM-dd HH:mm:ss} [{r.GetString(1)}] {r.GetString(2)}: {r.GetString(3)}");
                }
                if (n == 0) sb.AppendLine("  No recent entries.");
                sb.AppendLine();
            });

            await TrySection(sb, "Binary log status", async () =>
            {
                sb.AppendLine("--- BINARY LOG STATUS ---");
                // No row means binary logging is off. Otherwise column 0 is the current log file
                // name and column 1 the position.
                await using var cmd = new MySqlCommand("SHOW MASTER STATUS", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    sb.AppendLine($"  File: {r.GetString(0)}, Position: {r.GetValue(1)}");
                else
                    sb.AppendLine("  Binary logging is not enabled on this server.");
                sb.AppendLine();
            });

            await TrySection(sb, "Throughput", async () =>
            {
                sb.AppendLine("--- THROUGHPUT ---");
                var questions = await GetStatusAsync(conn, "Questions");
                var uptime = await GetStatusAsync(conn, "Uptime");
                // Average rate = Questions / Uptime. For example, 360,000 questions over 3,600 s
                // prints 100.0 queries/sec. If either counter is missing or uptime is zero, only
                // the header is printed.
                if (questions != null && uptime != null && double.Parse(uptime) > 0)
                    sb.AppendLine($"  {double.Parse(questions) / double.Parse(uptime):F1} queries/sec average since startup ({questions} questions over {uptime}s)");
                sb.AppendLine();
            });

            await TrySection(sb, "Key server variables", async () =>
            {
                sb.AppendLine("--- KEY SERVER VARIABLES ---");
                // Three settings are fetched one after another and printed on one line.
                sb.AppendLine($"  innodb_flush_log_at_trx_commit = {await GetVariableAsync(conn, "innodb_flush_log_at_trx_commit")}, " +
                    $"sync_binlog = {await GetVariableAsync(conn, "sync_binlog")}, " +
                    $"innodb_file_per_table = {await GetVariableAsync(conn, "innodb_file_per_table")}");
                sb.AppendLine();
            });

            // Targeted follow-up chart data (see CollectPostgresAsync for the same pattern).
            var charts = new List<AIAssistantChart>();
            // Same pattern as PostgreSQL. A chart failure is logged and does not affect the text
            // report.
            try
            {
                var chart = await BuildMySqlChartAsync(conn, question);
                if (chart != null) charts.Add(chart);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "MySQL chart build failed."); }

            return (sb.ToString(), charts);
        }

        private static async Task<AIAssistantChart?> BuildMySqlChartAsync(MySqlConnection conn, string question)
        {
            // A null question becomes an empty string and selects the top-queries chart.
            var q = (question ?? "").ToLowerInvariant();
            // The keyword list is the same as PostgreSQL's; for MySQL a match selects a chart of
            // the largest tables rather than databases.
            bool wantsSize = q.Contains("disk") || q.Contains("size") || q.Contains("storage") || q.Contains("space");

            if (wantsSize)
            {
                await using var cmd = new MySqlCommand(@"
                SELECT CONCAT(table_schema,'.',table_name), (data_length+index_length)
                FROM information_schema.TABLES
                WHERE table_schema NOT IN ('mysql','information_schema','performance_schema','sys')
                ORDER BY (data_length+index_length) DESC LIMIT 8", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Math.Round(Convert.ToDouble(r.GetValue(1)) / 1024.0 / 1024.0, 1)); }
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Largest Tables (MB)",
                    Type = "doughnut",
                    Data = new WidgetChartData { Labels = labels, Unit = "MB", Datasets = new() { new WidgetChartDataset { Label = "Size (MB)", Data = vals, BackgroundColors = ChartColors.Take(labels.Count).ToList() } } }
                };
            }
            // Only this fallback query has its own catch. An unreadable digest table gives no
            // chart and no log entry.
            try
            {
                await using var cmd = new MySqlCommand(@"
                SELECT LEFT(digest_text,40), sum_timer_wait/1000000000
                FROM performance_schema.events_statements_summary_by_digest
                WHERE digest_text IS NOT NULL ORDER BY sum_timer_wait DESC LIMIT 6", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                // The division in SQL already gives milliseconds, as in the digest section. This
                // is rounded to 0.1 ms and drawn in ChartColors[2].
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Math.Round(r.GetDouble(1), 1)); }
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Top Queries by Total Time (ms)",
                    Type = "bar",
                    Data = new WidgetChartData { Labels = labels, Unit = "ms", Datasets = new() { new WidgetChartDataset { Label = "Total time (ms)", Data = vals, BorderColor = ChartColors[2], BackgroundColor = ChartColors[2] } } }
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads one global status counter. varName is a LIKE pattern passed as a parameter, so '_'
        /// matches any single character. The Value column (ordinal 1) of the first returned row is
        /// used; no match gives null.
        /// </summary>
        private static async Task<string?> GetStatusAsync(MySqlConnection conn, string varName)
        {
            await using var cmd = new MySqlCommand("SHOW GLOBAL STATUS LIKE @p", conn);
            cmd.Parameters.AddWithValue("@p", varName);
            await using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? r.GetString(1) : null;
        }

        /// <summary>
        /// Same lookup against SHOW VARIABLES without GLOBAL, which MySQL answers with
        /// session-scope values. Unknown names give null, which callers print as an empty gap.
        /// </summary>
        private static async Task<string?> GetVariableAsync(MySqlConnection conn, string varName)
        {
            await using var cmd = new MySqlCommand("SHOW VARIABLES LIKE @p", conn);
            cmd.Parameters.AddWithValue("@p", varName);
            await using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? r.GetString(1) : null;
        }

        // ----- Oracle (v$ dynamic performance views) -----
        private async Task<(string Text, List<AIAssistantChart> Charts)> CollectOracleAsync(ServerConnectionFormModel model, string password, string question)
        {
            // Mirrors the other collectors: a header, a local timestamp, one connection opened
            // with 15 as the third argument, and TrySection-guarded sections.
            var sb = new StringBuilder();
            sb.AppendLine("=== LIVE ORACLE MONITORING DATA ===");
            sb.AppendLine($"Collected at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            var connStr = ServerConnectionService.BuildOracleConnectionString(model, password, 15);
            await using var conn = new OracleConnection(connStr);
            // On failure the report contains only the header and the error. No section or chart is
            // tried.
            try { await conn.OpenAsync(); }
            catch (Exception ex)
            {
                sb.AppendLine($"[Could not connect to the Oracle server: {ex.Message}]");
                return (sb.ToString(), new List<AIAssistantChart>());
            }

            await TrySection(sb, "Instance & version", async () =>
            {
                sb.AppendLine("--- INSTANCE & VERSION ---");
                // Reads the one-row instance view. Without privileges on v$ views, this and most
                // sections below show as unavailable.
                await using var cmd = new OracleCommand("SELECT instance_name, status, version, startup_time FROM v$instance", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)} [{r.GetString(1)}], version {r.GetString(2)}, started {r.GetDateTime(3):yyyy-MM-dd HH:mm}");
                sb.AppendLine();
            });

            await TrySection(sb, "Active sessions", async () =>
            {
                sb.AppendLine("--- ACTIVE SESSIONS (top 10) ---");
                // ORDER BY runs inside the subquery and ROWNUM is applied outside it. This pattern
                // gives a true top 10, because ROWNUM is assigned before ORDER BY within the same
                // query level.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT sid, serial#, username, status, SUBSTR(sql_id,1,20) AS sql_id, seconds_in_wait
                  FROM v$session WHERE username IS NOT NULL AND status = 'ACTIVE' ORDER BY seconds_in_wait DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // Sessions are shown as "sid,serial#". A null sql_id prints as "-".
                    sb.AppendLine($"  sid {r.GetInt32(0)},{r.GetInt32(1)} ({r.GetString(2)}) [{r.GetString(3)}] sql_id={(r.IsDBNull(4) ? "-" : r.GetString(4))}, waiting {r.GetInt32(5)}s");
                }
                if (n == 0) sb.AppendLine("  No active user sessions right now.");
                sb.AppendLine();
            });

            await TrySection(sb, "Top SQL by elapsed time", async () =>
            {
                sb.AppendLine("--- TOP 10 SQL BY ELAPSED TIME ---");
                // elapsed_time is in microseconds, so dividing by 1000 gives ms.
                // GREATEST(executions,1) guards the average's divisor. For example, 5,000,000 µs
                // over 20 executions prints 5000.0ms total and 250.00ms avg.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT SUBSTR(sql_text,1,150) AS sql_text, executions, ROUND(elapsed_time/1000,1) AS elapsed_ms, ROUND(elapsed_time/1000/GREATEST(executions,1),2) AS avg_ms
                  FROM v$sql WHERE executions > 0 ORDER BY elapsed_time DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}  [{r.GetInt64(1)}x, {r.GetDecimal(2)}ms total, {r.GetDecimal(3)}ms avg]");
                sb.AppendLine();
            });

            await TrySection(sb, "Top SQL by CPU time", async () =>
            {
                sb.AppendLine("--- TOP 10 SQL BY CPU TIME ---");
                // cpu_time is also in microseconds and is converted the same way. Buffer gets and
                // disk reads are shown as raw counts.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT SUBSTR(sql_text,1,150) AS sql_text, ROUND(cpu_time/1000,1) AS cpu_ms, buffer_gets, disk_reads
                  FROM v$sql WHERE cpu_time > 0 ORDER BY cpu_time DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}  [{r.GetDecimal(1)}ms CPU, {r.GetInt64(2)} buffer gets, {r.GetInt64(3)} disk reads]");
                sb.AppendLine();
            });

            await TrySection(sb, "Top wait events", async () =>
            {
                sb.AppendLine("--- TOP WAIT EVENTS (excluding idle waits) ---");
                // Leaves out waits in the Idle class and ranks events by cumulative time waited,
                // converted to ms.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT event, total_waits, ROUND(time_waited_micro/1000,1) AS ms
                  FROM v$system_event WHERE wait_class <> 'Idle' ORDER BY time_waited_micro DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} waits, {r.GetDecimal(2)}ms total");
                sb.AppendLine();
            });

            await TrySection(sb, "Current session waits", async () =>
            {
                sb.AppendLine("--- SESSIONS CURRENTLY WAITING (top 10) ---");
                // Joins current waits to v$session so only user sessions are listed. The ms column
                // is not rounded in SQL, so it is read as a decimal.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT sw.sid, s.username, sw.event, sw.wait_time_micro/1000 AS ms
                  FROM v$session_wait sw JOIN v$session s ON s.sid = sw.sid
                  WHERE s.username IS NOT NULL AND sw.wait_class <> 'Idle' ORDER BY sw.wait_time_micro DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  sid {r.GetInt32(0)} ({r.GetString(1)}): waiting on {r.GetString(2)} ({r.GetDecimal(3)}ms)");
                }
                if (n == 0) sb.AppendLine("  No session is currently waiting on a non-idle event.");
                sb.AppendLine();
            });

            await TrySection(sb, "Blocking sessions", async () =>
            {
                sb.AppendLine("--- BLOCKING SESSIONS ---");
                // Self-joins v$lock. bl is a lock flagged as blocking (block = 1), wl is a request
                // (request > 0) on the same id1/id2 resource. Each side is then joined to
                // v$session, and each waiter–holder pair becomes one row.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT bs.sid AS blocker_sid, bu.username AS blocker, ws.sid AS waiter_sid, wu.username AS waiter, wl.type
                  FROM v$lock bl
                  JOIN v$lock wl ON bl.id1 = wl.id1 AND bl.id2 = wl.id2 AND bl.block = 1 AND wl.request > 0
                  JOIN v$session bs ON bs.sid = bl.sid
                  JOIN v$session ws ON ws.sid = wl.sid
                  LEFT JOIN v$session bu ON bu.sid = bs.sid
                  LEFT JOIN v$session wu ON wu.sid = ws.sid
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    // Printed as waiter first, then blocker. The usernames are read with GetValue.
                    sb.AppendLine($"  sid {r.GetInt32(2)} ({r.GetValue(3)}) blocked by sid {r.GetInt32(0)} ({r.GetValue(1)}) on lock type {r.GetString(4)}");
                }
                if (n == 0) sb.AppendLine("  No blocking locks detected right now.");
                sb.AppendLine();
            });

            await TrySection(sb, "Tablespace usage", async () =>
            {
                sb.AppendLine("--- TABLESPACE USAGE ---");
                // Totals data-file bytes per tablespace and left-joins summed free space. NVL
                // treats "no free extents" as 0 MB free, which shows as 100% used. For example,
                // 1024 MB total and 256 MB free give 75.0% used. Only tablespaces listed in
                // dba_data_files appear.
                await using var cmd = new OracleCommand(@"
                SELECT df.tablespace_name,
                       ROUND(df.bytes/1024/1024,1) AS total_mb,
                       ROUND(NVL(fs.bytes,0)/1024/1024,1) AS free_mb,
                       ROUND((df.bytes - NVL(fs.bytes,0)) * 100.0 / df.bytes, 1) AS pct_used
                FROM (SELECT tablespace_name, SUM(bytes) bytes FROM dba_data_files GROUP BY tablespace_name) df
                LEFT JOIN (SELECT tablespace_name, SUM(bytes) bytes FROM dba_free_space GROUP BY tablespace_name) fs
                  ON fs.tablespace_name = df.tablespace_name
                ORDER BY pct_used DESC", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetDecimal(3)}% used ({r.GetDecimal(1) - r.GetDecimal(2)}/{r.GetDecimal(1)} MB)");
                sb.AppendLine();
            });

            await TrySection(sb, "SGA breakdown", async () =>
            {
                sb.AppendLine("--- SGA MEMORY BREAKDOWN (top 10 pools) ---");
                // Sums bytes per pool and component name, leaves out rows with no pool, and keeps
                // the 10 largest.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT pool, name, ROUND(SUM(bytes)/1024/1024,1) AS mb FROM v$sgastat
                  WHERE pool IS NOT NULL GROUP BY pool, name ORDER BY SUM(bytes) DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  [{r.GetString(0)}] {r.GetString(1)}: {r.GetDecimal(2)} MB");
                sb.AppendLine();
            });

            await TrySection(sb, "PGA usage", async () =>
            {
                sb.AppendLine("--- PGA MEMORY USAGE ---");
                // Reads three named PGA statistics and converts each from bytes to MB.
                await using var cmd = new OracleCommand("SELECT name, ROUND(value/1024/1024,1) FROM v$pgastat WHERE name IN ('total PGA allocated','total PGA used for auto workareas','maximum PGA allocated')", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetDecimal(1)} MB");
                sb.AppendLine();
            });

            await TrySection(sb, "Buffer cache hit ratio", async () =>
            {
                sb.AppendLine("--- BUFFER CACHE HIT RATIO ---");
                // Takes one row each from v$sysstat under three aliases. Ratio = (1 − physical
                // reads / (db block gets + consistent gets)) × 100. For example, 1,000 physical
                // reads against 10,000 + 90,000 logical gets give 99.00.
                await using var cmd = new OracleCommand(@"
                SELECT ROUND((1 - (phy.value / (cur.value + con.value))) * 100, 2)
                FROM v$sysstat phy, v$sysstat cur, v$sysstat con
                WHERE phy.name = 'physical reads' AND cur.name = 'db block gets' AND con.name = 'consistent gets'", conn);
                var v = await cmd.ExecuteScalarAsync();
                sb.AppendLine($"  {v}% of block reads served from the buffer cache");
                sb.AppendLine();
            });

            await TrySection(sb, "Library cache hit ratio", async () =>
            {
                sb.AppendLine("--- LIBRARY CACHE (SQL parsing reuse) ---");
                // Hit percentage = (1 − reloads / pins) × 100, with GREATEST keeping the divisor
                // at least 1. For example, 50 reloads over 10,000 pins give 99.50.
                await using var cmd = new OracleCommand("SELECT namespace, pins, reloads, ROUND((1-(reloads/GREATEST(pins,1)))*100,2) AS hit_pct FROM v$librarycache WHERE namespace = 'SQL AREA'", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    sb.AppendLine($"  SQL AREA: {r.GetDecimal(3)}% hit ratio ({r.GetInt64(1)} pins, {r.GetInt64(2)} reloads -- reloads mean a cached plan was evicted and re-parsed)");
                sb.AppendLine();
            });

            await TrySection(sb, "Redo log status", async () =>
            {
                sb.AppendLine("--- REDO LOG GROUPS ---");
                // One line per redo log group in group# order: its status, its size in whole MB,
                // and its number of members.
                await using var cmd = new OracleCommand("SELECT group#, status, ROUND(bytes/1024/1024,0) AS mb, members FROM v$log ORDER BY group#", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  Group {r.GetInt32(0)} [{r.GetString(1)}]: {r.GetDecimal(2)} MB, {r.GetInt32(3)} member(s)");
                sb.AppendLine();
            });

            await TrySection(sb, "Long-running operations", async () =>
            {
                sb.AppendLine("--- LONG-RUNNING OPERATIONS (in progress) ---");
                // Keeps only unfinished operations (sofar < totalwork). Progress = sofar × 100 /
                // totalwork. For example, 300 of 1,200 blocks prints 25.0%. A null target prints
                // as "-".
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT sid, opname, target, ROUND(sofar*100/GREATEST(totalwork,1),1) AS pct_done, time_remaining
                  FROM v$session_longops WHERE totalwork > 0 AND sofar < totalwork ORDER BY time_remaining DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  sid {r.GetInt32(0)} {r.GetString(1)} on {(r.IsDBNull(2) ? "-" : r.GetString(2))}: {r.GetDecimal(3)}% done, ~{r.GetInt32(4)}s remaining");
                }
                if (n == 0) sb.AppendLine("  No long-running operations in progress.");
                sb.AppendLine();
            });

            await TrySection(sb, "Invalid objects", async () =>
            {
                sb.AppendLine("--- INVALID OBJECTS (top 10) ---");
                // No ORDER BY, so the 10 rows are whichever invalid objects ROWNUM meets first,
                // outside SYS and SYSTEM.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT owner, object_name, object_type FROM dba_objects WHERE status = 'INVALID' AND owner NOT IN ('SYS','SYSTEM')
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await r.ReadAsync())
                {
                    n++;
                    sb.AppendLine($"  {r.GetString(0)}.{r.GetString(1)} ({r.GetString(2)})");
                }
                if (n == 0) sb.AppendLine("  No invalid objects outside SYS/SYSTEM.");
                sb.AppendLine();
            });

            await TrySection(sb, "Undo usage", async () =>
            {
                sb.AppendLine("--- UNDO TABLESPACE ACTIVITY ---");
                // Looks at intervals that began within the last day, since SYSDATE − 1 means 24
                // hours. With no such rows, MAX returns NULL and the IsDBNull check prints
                // nothing.
                await using var cmd = new OracleCommand(@"SELECT ROUND(MAX(undoblks),0), ROUND(AVG(maxquerylen),0) FROM v$undostat WHERE begin_time > SYSDATE - 1", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync() && !r.IsDBNull(0))
                    sb.AppendLine($"  Peak undo blocks/interval (last 24h): {r.GetDecimal(0)}, avg longest query: {r.GetDecimal(1)}s");
                sb.AppendLine();
            });

            await TrySection(sb, "Datafile I/O", async () =>
            {
                sb.AppendLine("--- DATAFILE I/O (top 10 by total reads+writes) ---");
                // readtim is counted in hundredths of a second, so ×10 gives ms, and it is divided
                // by read count with a floor of 1. For example, readtim 500 over 1,000 reads gives
                // 5.00ms.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT df.name, fs.phyrds, fs.phywrts, ROUND(fs.readtim*10/GREATEST(fs.phyrds,1),2) AS avg_read_ms
                  FROM v$filestat fs JOIN v$datafile df ON df.file# = fs.file#
                  ORDER BY (fs.phyrds + fs.phywrts) DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt64(1)} reads, {r.GetInt64(2)} writes, {r.GetDecimal(3)}ms avg read time");
                sb.AppendLine();
            });

            await TrySection(sb, "Largest segments", async () =>
            {
                sb.AppendLine("--- LARGEST SEGMENTS (top 10) ---");
                // Ranks segments outside SYS and SYSTEM by byte size and shows each in MB to one
                // decimal.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT owner, segment_name, segment_type, ROUND(bytes/1024/1024,1) AS mb FROM dba_segments
                  WHERE owner NOT IN ('SYS','SYSTEM') ORDER BY bytes DESC
                ) WHERE ROWNUM <= 10", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}.{r.GetString(1)} ({r.GetString(2)}): {r.GetDecimal(3)} MB");
                sb.AppendLine();
            });

            await TrySection(sb, "Session & process limits", async () =>
            {
                sb.AppendLine("--- SESSION & PROCESS LIMITS ---");
                // limit_value is read as a string because the view stores it as text. Current and
                // peak use are read as integers.
                await using var cmd = new OracleCommand("SELECT resource_name, current_utilization, max_utilization, limit_value FROM v$resource_limit WHERE resource_name IN ('sessions','processes')", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)}: {r.GetInt32(1)} current, {r.GetInt32(2)} peak, limit {r.GetString(3)}");
                sb.AppendLine();
            });

            await TrySection(sb, "Key parameters", async () =>
            {
                sb.AppendLine("--- KEY INITIALIZATION PARAMETERS ---");
                // Values are printed as stored strings, with no unit conversion.
                await using var cmd = new OracleCommand("SELECT name, value FROM v$parameter WHERE name IN ('sga_target','pga_aggregate_target','processes','open_cursors','db_block_size')", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    sb.AppendLine($"  {r.GetString(0)} = {r.GetString(1)}");
                sb.AppendLine();
            });

            // Targeted follow-up chart data (see CollectPostgresAsync for the same pattern).
            var charts = new List<AIAssistantChart>();
            // Same pattern as the other engines. Only a chart failure is logged here, and the text
            // report is still returned.
            try
            {
                var chart = await BuildOracleChartAsync(conn, question);
                if (chart != null) charts.Add(chart);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Oracle chart build failed."); }

            return (sb.ToString(), charts);
        }

        private static async Task<AIAssistantChart?> BuildOracleChartAsync(OracleConnection conn, string question)
        {
            var q = (question ?? "").ToLowerInvariant();
            // Adds "tablespace" to the size keywords used for the other engines.
            bool wantsSize = q.Contains("disk") || q.Contains("size") || q.Contains("storage") || q.Contains("space") || q.Contains("tablespace");
            // Size is checked before wait. For example, "which waits fill the tablespace?" matches
            // both and still gets the size doughnut.
            bool wantsWait = q.Contains("wait");

            if (wantsSize)
            {
                // Totals data-file bytes per tablespace, as in the usage section but without free
                // space, and keeps the 8 largest.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT df.tablespace_name, ROUND(df.bytes/1024/1024,1) AS mb
                  FROM (SELECT tablespace_name, SUM(bytes) bytes FROM dba_data_files GROUP BY tablespace_name) df
                  ORDER BY df.bytes DESC
                ) WHERE ROWNUM <= 8", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Convert.ToDouble(r.GetValue(1))); }
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Tablespace Sizes (MB)",
                    Type = "doughnut",
                    Data = new WidgetChartData { Labels = labels, Unit = "MB", Datasets = new() { new WidgetChartDataset { Label = "Size (MB)", Data = vals, BackgroundColors = ChartColors.Take(labels.Count).ToList() } } }
                };
            }
            if (wantsWait)
            {
                // Ranks non-idle system wait events by total time in ms, as in the wait-events
                // section but capped at 8.
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT event, ROUND(time_waited_micro/1000,1) AS ms FROM v$system_event
                  WHERE wait_class <> 'Idle' ORDER BY time_waited_micro DESC
                ) WHERE ROWNUM <= 8", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Convert.ToDouble(r.GetValue(1))); }
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Top Wait Events (ms)",
                    Type = "bar",
                    Data = new WidgetChartData { Labels = labels, Unit = "ms", Datasets = new() { new WidgetChartDataset { Label = "Wait time (ms)", Data = vals, BorderColor = ChartColors[4], BackgroundColor = ChartColors[4] } } }
                };
            }
            // Only this fallback has its own catch. Errors in the size or wait branches propagate
            // to the caller, which logs them.
            try
            {
                await using var cmd = new OracleCommand(@"
                SELECT * FROM (
                  SELECT SUBSTR(sql_text,1,40) AS sql_text, ROUND(elapsed_time/1000,1) AS ms FROM v$sql
                  WHERE executions > 0 ORDER BY elapsed_time DESC
                ) WHERE ROWNUM <= 6", conn);
                await using var r = await cmd.ExecuteReaderAsync();
                var labels = new List<string>(); var vals = new List<double>();
                // Labels are the first 40 characters of each statement, and values are total
                // elapsed ms from the SQL rounding.
                while (await r.ReadAsync()) { labels.Add(r.GetString(0)); vals.Add(Convert.ToDouble(r.GetValue(1))); }
                return labels.Count == 0 ? null : new AIAssistantChart
                {
                    Title = "Top SQL by Elapsed Time (ms)",
                    Type = "bar",
                    Data = new WidgetChartData { Labels = labels, Unit = "ms", Datasets = new() { new WidgetChartDataset { Label = "Elapsed (ms)", Data = vals, BorderColor = ChartColors[0], BackgroundColor = ChartColors[0] } } }
                };
            }
            catch { return null; }
        }
    }
}
