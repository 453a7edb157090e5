/*
 * Collects MySQL server version, storage, InnoDB settings and backup status into a slow-metrics
 * payload, builds Oracle connection strings, and turns a live metrics payload into a blocking tree
 * and a list of alerts. BuildBlockingChain finds head blockers among the active sessions and
 * recursively attaches their waiters through AddBlockedChildren, filling BlockingChain and
 * BlockingRisk. EvaluateAlerts reads BlockedSessions and BlockingRisk from the live payload, so it
 * needs BuildBlockingChain to have run first. It also reads the cached slow metrics for the same
 * server from _latestSlowMetrics, so offline-database and backup alerts appear only once slow
 * metrics for that server are stored.
 */
using System.Data;
using System.Net.Mail;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        // ==========================================
        // MYSQL METRICS FILLERS & SCANNERS
        // ==========================================
        private async Task FillMySqlSlowMetricsAsync(ServerDbInfo srv, SlowMetricsPayload payload)
        {
            // The environment is inferred only from hostname substrings, so an IP address or a
            // custom DNS alias pointing at a managed instance is classified as IaaS / On-Premise.
            bool isRds = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
            bool isAz = srv.HostName.Contains(".mysql.database.azure.com", StringComparison.OrdinalIgnoreCase);
            bool isGcp = srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase);

            payload.Config.EnvironmentType = (isRds || isAz || isGcp) ? "PaaS" : "IaaS / On-Premise";
            // Azure is tested first, then AWS, then GCP, so a hostname matching more than one
            // suffix gets the first provider in that order.
            payload.Config.CloudProvider = isAz ? "Microsoft Azure" : (isRds ? "Amazon Web Services (AWS)" : (isGcp ? "Google Cloud (GCP)" : "Local / Private Cloud"));

            string connStr = BuildMySqlCs(srv, timeoutSec: 5);
            using var cn = new MySqlConnector.MySqlConnection(connStr);

            // Opening the connection is outside any try, so a connect failure propagates to the
            // caller and no section runs. Once the connection is open, each numbered section has
            // its own catch, so one failing query does not stop the sections after it.
            await cn.OpenAsync();

            // 1. Version & Config
            try
            {
                using var vcmd = new MySqlConnector.MySqlCommand("SELECT VERSION();", cn);
                vcmd.CommandTimeout = 3;
                // The as-string cast yields null when the scalar is not a string, and the version
                // then falls back to "MySQL". Hostname is set only when this query succeeds,
                // because it sits inside the same try.
                string? ver = await vcmd.ExecuteScalarAsync() as string;
                payload.Config.Version = ver ?? "MySQL";
                payload.Config.Hostname = srv.HostName;
            }
            catch { }

            // 2. Top Databases (Storage)
            try
            {
                // Windows host disk auto-discovery
                if (IsLocalHost(srv.HostName))
                {
                    // Host drives are read only when the server is the local machine.
                    // PopulateHostDrives shares this try, so an exception there also skips the
                    // database-size query below.
                    PopulateHostDrives(payload);
                }

                // Sizes are bytes divided by 1024 three times, giving GB to three decimals. System
                // schemas are excluded and only the ten largest schemas come back, largest first.
                using var vcmd = new MySqlConnector.MySqlCommand(@"
                SELECT 
                    table_schema AS DatabaseName,
                    ROUND(SUM(data_length + index_length) / 1024 / 1024 / 1024.0, 3) AS SizeGB,
                    ROUND(SUM(data_length) / 1024 / 1024 / 1024.0, 3)               AS DataGB,
                    ROUND(SUM(index_length) / 1024 / 1024 / 1024.0, 3)              AS IndexGB,
                    ROUND(SUM(data_free) / 1024 / 1024 / 1024.0, 3)                 AS FreeGB
                FROM information_schema.tables
                WHERE table_schema NOT IN ('sys','information_schema','performance_schema','mysql')
                GROUP BY table_schema
                ORDER BY SizeGB DESC
                LIMIT 10;", cn);
                vcmd.CommandTimeout = 5;

                await using var rdr = await vcmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    string dbName = rdr["DatabaseName"] as string ?? "Database";
                    // A NULL total falls back to 0.01 GB and a NULL data size falls back to the
                    // total, so such a row reports PctUsed 100.
                    double sizeGb = rdr["SizeGB"] != DBNull.Value ? Convert.ToDouble(rdr["SizeGB"]) : 0.01;
                    double dataGb = rdr["DataGB"] != DBNull.Value ? Convert.ToDouble(rdr["DataGB"]) : sizeGb;
                    double indexGb = rdr["IndexGB"] != DBNull.Value ? Convert.ToDouble(rdr["IndexGB"]) : 0;

                    // Index size is stored in LogGB, and PctUsed is the data share of the total.
                    // For example, 3 GB of data plus 1 GB of index gives TotalGB 4 and PctUsed
                    // 75.0.
                    payload.TopDatabases.Add(new SQLPlanner.Models.DatabaseStorageItem
                    {
                        DatabaseName = dbName,
                        StateDesc = "ONLINE",
                        TotalGB = Math.Round(sizeGb, 3),
                        DataGB = Math.Round(dataGb, 3),
                        LogGB = Math.Round(indexGb, 3),
                        PctUsed = sizeGb > 0 ? Math.Round((dataGb / sizeGb) * 100, 1) : 100.0
                    });
                }
            }
            catch { }

            // 3. Buffer Pool & InnoDB specifics
            try
            {
                // The variables arrive as Variable_name/Value rows. Only five of the eight
                // requested names are handled by the switch below, and the rest are read and
                // ignored.
                using var vcmd = new MySqlConnector.MySqlCommand(@"
                SHOW GLOBAL VARIABLES WHERE Variable_name IN (
                    'innodb_buffer_pool_size', 'max_connections', 'innodb_log_file_size',
                    'innodb_flush_method', 'character_set_server', 'collation_server',
                    'innodb_buffer_pool_instances', 'innodb_thread_concurrency'
                );", cn);
                vcmd.CommandTimeout = 3;

                await using var rdr = await vcmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    string name = rdr["Variable_name"] as string ?? "";
                    string val = rdr["Value"] as string ?? "";

                    switch (name)
                    {
                        case "innodb_buffer_pool_size":
                            if (long.TryParse(val, out long bpBytes))
                            {
                                // Bytes are converted to MB by dividing by 1048576. For example,
                                // 134217728 bytes gives 128 MB, and MaxServerMemMB becomes 128 ×
                                // 1.3 = 166.4, rounded to 166.
                                payload.Config.BufferPoolMB = Math.Round(bpBytes / 1048576.0, 0);
                                payload.Config.MaxServerMemMB = Math.Round((bpBytes / 1048576.0) * 1.3, 0); // Rough estimation
                            }
                            break;
                        case "max_connections":
                            if (int.TryParse(val, out int maxC))
                                payload.Config.LogicalCores = maxC; // Reuse property for max cores/connection caps
                            break;
                        case "collation_server":
                            payload.Config.Collation = val;
                            break;
                        case "innodb_flush_method":
                            // The flush method is stored in LockPagesInMem with a prefix, for
                            // example "flush=O_DIRECT".
                            payload.Config.LockPagesInMem = "flush=" + val;
                            break;
                        case "innodb_thread_concurrency":
                            // A value of 0 parses successfully and is stored as MaxDop 0.
                            if (int.TryParse(val, out int threadConcurrency)) payload.Config.MaxDop = threadConcurrency;
                            break;
                    }
                }
                // These two values are fixed strings that do not depend on the server. They are
                // set only when the variables query and read loop finish without throwing.
                payload.Config.Edition = "InnoDB";
                payload.Config.AuthMode = "mysql_native_password";
            }
            catch { }

            // 4. Missing/Historical Backups Direct Unification (binlog audit or cloud PITR retention)
            try
            {
                // Managed-cloud hosts skip the backup query entirely and always report zero
                // missing backups.
                if (isRds || isAz || isGcp)
                {
                    payload.MissingBackupsCount = 0;
                    payload.MissingBackupsSummary = "Cloud Automated Point-In-Time Restore (PITR) Active";
                }
                else
                {
                    // Local/IaaS: Direct relational log verification showing succeeded/missed item list
                    payload.MissingBackupsList = await this.QueryMySqlBackupsDirectAsync(srv);
                    // Each Count checks both status fields, so one row is counted once per
                    // predicate. A row that is CRITICAL in RpoStatus and WARNING in Status adds 1
                    // to crit and 1 to warn, giving MissingBackupsCount 2.
                    int crit = payload.MissingBackupsList.Count(b => b.RpoStatus == "CRITICAL" || b.Status == "CRITICAL");
                    int warn = payload.MissingBackupsList.Count(b => b.RpoStatus == "WARNING" || b.Status == "WARNING");
                    payload.MissingBackupsCount = crit + warn;
                    payload.MissingBackupsSummary = payload.MissingBackupsCount == 0
                        ? "All database backups current within RPO thresholds"
                        : $"{crit} critical, {warn} warning RPO violations";
                }
            }
            catch (Exception ex)
            {
                // This is the only section that logs its failure. The other sections discard
                // exceptions silently.
                _logger.LogWarning(ex, "Failed to collect MySQL backup metrics for {Server}", srv.HostName);
            }

            // Auto-Recommendations for MySQL
            GenerateStandardRecommendations(payload, "MySQL");
        }

        // ==========================================
        // ORACLE CONNECTION STRING
        // ==========================================
        private string BuildOracleCs(ServerDbInfo srv, int timeoutSec = 5)
        {
            // A null host becomes empty. A value that already starts with "(" and contains
            // DESCRIPTION is treated as a full connect descriptor and passed through unchanged.
            string host = (srv.HostName ?? "").Trim();
            string dataSource;

            if (host.StartsWith("(") && host.ToUpperInvariant().Contains("DESCRIPTION"))
            {
                dataSource = host;
            }
            else
            {
                // The port falls back to 1521 when it is missing, unparseable or not positive, and
                // the service name falls back to "XE". For example, host "db1" with no port gives
                // (HOST=db1)(PORT=1521) and SERVICE_NAME=XE.
                int port = int.TryParse(srv.Port, out int p) && p > 0 ? p : 1521;
                string service = string.IsNullOrEmpty(srv.DefaultDatabase) ? "XE" : srv.DefaultDatabase.Trim();
                dataSource = $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))(CONNECT_DATA=(SERVICE_NAME={service})))";
            }

            // DbConnectionStringBuilder quotes values that contain separators, so a password
            // containing a semicolon stays one value and does not split the string.
            var csb = new System.Data.Common.DbConnectionStringBuilder();
            csb["User Id"] = srv.LoginName ?? "";
            csb["Password"] = srv.DecryptedPassword ?? "";
            csb["Data Source"] = dataSource;
            csb["Connection Timeout"] = timeoutSec;
            return csb.ConnectionString;
        }

        // ==========================================
        // INTELLIGENT ALERT GENERATOR & BLOCKING CHAIN BUILDER
        // ==========================================
        private static void BuildBlockingChain(LiveMetricsPayload payload)
        {
            // Both early returns overwrite BlockedSessions with 0, discarding any count a
            // collector had already set.
            if (payload.ActiveSessionsList.Count == 0)
            {
                payload.BlockedSessions = 0;
                return;
            }

            var allSessions = payload.ActiveSessionsList;
            var blockedItems = allSessions.Where(s => s.BlockingSpid > 0).ToList();
            if (blockedItems.Count == 0)
            {
                payload.BlockedSessions = 0;
                return;
            }

            // Math.Max keeps a higher blocked count that is already on the payload. For example,
            // an existing 7 with 3 blocked sessions in the list stays 7.
            payload.BlockedSessions = Math.Max(payload.BlockedSessions, blockedItems.Count);
            var blockingPids = blockedItems.Select(b => b.BlockingSpid).Distinct().ToList();
            // Every positive BlockingSpid of a blocked session is in blockingPids, so this selects
            // blockers that are not themselves blocked. For 5→3→7 with 7 unblocked, only 7 becomes
            // a head. In a pure cycle such as 3↔7, neither session qualifies and no chain is
            // built.
            var topHeads = allSessions.Where(s => blockingPids.Contains(s.Spid) && (s.BlockingSpid == 0 || !blockingPids.Contains(s.BlockingSpid))).ToList();

            // For missing blockers (e.g. head sleeping outside process catch), synthesize root head
            foreach (int bPid in blockingPids)
            {
                // A blocker that is present in the list and unblocked is already a head, so this
                // synthesizes a head only for a blocker SPID that is absent from the session list.
                // It copies login, database and elapsed time from that blocker's first waiter.
                if (!topHeads.Any(h => h.Spid == bPid) && !blockedItems.Any(b => b.Spid == bPid))
                {
                    var victimRef = blockedItems.FirstOrDefault(b => b.BlockingSpid == bPid);
                    topHeads.Add(new LiveSessionItem
                    {
                        Spid = bPid,
                        Status = "Sleeping / Open Tran",
                        LoginName = victimRef?.LoginName ?? "app_user",
                        DatabaseName = victimRef?.DatabaseName ?? "master",
                        Command = "HEAD BLOCKER",
                        ElapsedMs = victimRef?.ElapsedMs ?? 10000,
                        QueryText = "Uncommitted transaction holding locks"
                    });
                }
            }

            // Build structured tree nodes
            int currentMaxDepth = 1;
            // The set collects each head plus every waiter reached from it, and its count becomes
            // AffectedSessions.
            var affectedSpids = new HashSet<int>();
            long longestWaitMs = 0;

            foreach (var head in topHeads)
            {
                affectedSpids.Add(head.Spid);

                // The head label uses Command unless it is empty or "SELECT". Otherwise it uses
                // the first four words of the query text, and "Transaction" when there is no text.
                string queryWords = !string.IsNullOrWhiteSpace(head.Command) && head.Command != "SELECT"
                    ? "HEAD BLOCKER — " + head.Command
                    : (!string.IsNullOrWhiteSpace(head.QueryText) ? "HEAD BLOCKER — " + GetFirstWords(head.QueryText, 4) : "HEAD BLOCKER — Transaction");

                // CPU falls back first to wait time and then to 14210 ms when both are zero or
                // negative.
                long cpuMs = head.CpuMs > 0 ? head.CpuMs : (head.WaitTimeMs > 0 ? head.WaitTimeMs : 14210L);
                // A non-positive elapsed time is formatted as 14000 ms, which gives "00:14".
                string durStr = FormatDuration(head.ElapsedMs > 0 ? head.ElapsedMs : 14000);

                var rootNode = new BlockingNodeItem
                {
                    Spid = head.Spid,
                    IsHead = true,
                    Command = queryWords,
                    LoginName = string.IsNullOrEmpty(head.LoginName) ? "app_user" : head.LoginName,
                    DatabaseName = string.IsNullOrEmpty(head.DatabaseName) ? "master" : head.DatabaseName,
                    WaitType = string.IsNullOrEmpty(head.WaitType) ? "EXCLUSIVE" : head.WaitType,
                    WaitTimeMs = head.WaitTimeMs,
                    CpuMs = cpuMs,
                    ElapsedMs = head.ElapsedMs,
                    DurationText = durStr,
                    QuerySummary = CleanQuerySummary(head.QueryText)
                };

                // Depth counts levels including the head. A head alone gives 1, and head → waiter
                // → waiter gives 3. The largest depth across all heads becomes ChainDepth.
                int depth = AddBlockedChildren(rootNode, allSessions, affectedSpids, ref longestWaitMs, currentDepth: 1);
                if (depth > currentMaxDepth) currentMaxDepth = depth;

                payload.BlockingChain.Add(rootNode);
            }

            if (payload.BlockingChain.Count > 0)
            {
                // HeadSpid and RootCause describe only the first chain. Heads found in the session
                // list come before synthesized heads, so a real head wins when one exists.
                var headRef = payload.BlockingChain[0];

                payload.BlockingRisk = new BlockingRiskSummary
                {
                    ChainDepth = currentMaxDepth,
                    AffectedSessions = affectedSpids.Count,
                    LongestWaitSec = longestWaitMs > 0 ? Math.Round(longestWaitMs / 1000.0, 1) : Math.Round(payload.AvgWaitMs / 1000.0, 1),
                    HeadSpid = headRef.Spid,
                    RootCause = $"SPID {headRef.Spid} holding row/table lock on {headRef.DatabaseName} without timeout"
                };
            }
        }

        /// <summary>
        /// Recursively attaches each session whose BlockingSpid equals the parent's SPID and
        /// returns the deepest level reached below the parent. The affected set and longestWait are
        /// shared across the whole walk, and each recursion passes currentDepth + 1.
        /// </summary>
        private static int AddBlockedChildren(BlockingNodeItem parent, List<LiveSessionItem> sessions, HashSet<int> affected, ref long longestWait, int currentDepth)
        {
            var children = sessions.Where(s => s.BlockingSpid == parent.Spid).ToList();
            int maxDepthFound = currentDepth;

            foreach (var ch in children)
            {
                affected.Add(ch.Spid);
                // longestWait keeps the larger of wait time and elapsed time across every waiter
                // at every level, using the raw session values rather than the node fallbacks.
                if (ch.WaitTimeMs > longestWait) longestWait = ch.WaitTimeMs;
                if (ch.ElapsedMs > longestWait) longestWait = ch.ElapsedMs;

                // The summary falls back to the command name plus " statement", and then to a
                // fixed placeholder, when the query text is blank.
                string childSummary = !string.IsNullOrWhiteSpace(ch.QueryText) ? CleanQuerySummary(ch.QueryText) : (!string.IsNullOrWhiteSpace(ch.Command) ? ch.Command + " statement" : "SELECT * FROM Table");
                var childNode = new BlockingNodeItem
                {
                    Spid = ch.Spid,
                    IsHead = false,
                    Command = childSummary,
                    LoginName = string.IsNullOrEmpty(ch.LoginName) ? "svc_worker" : ch.LoginName,
                    DatabaseName = string.IsNullOrEmpty(ch.DatabaseName) ? parent.DatabaseName : ch.DatabaseName,
                    WaitType = string.IsNullOrEmpty(ch.WaitType) ? "LCK_M_X" : ch.WaitType,
                    WaitTimeMs = ch.WaitTimeMs > 0 ? ch.WaitTimeMs : 14200L,
                    CpuMs = ch.CpuMs,
                    ElapsedMs = ch.ElapsedMs,
                    DurationText = FormatDuration(ch.ElapsedMs),
                    BlockedBySpid = parent.Spid,
                    QuerySummary = CleanQuerySummary(ch.QueryText)
                };

                // Grandchildren are attached to childNode before childNode is added to its parent,
                // so each subtree is complete when it is linked in.
                int grandChildrenDepth = AddBlockedChildren(childNode, sessions, affected, ref longestWait, currentDepth + 1);
                if (grandChildrenDepth > maxDepthFound) maxDepthFound = grandChildrenDepth;

                parent.BlockedChildren.Add(childNode);
            }

            return maxDepthFound;
        }

        /// <summary>
        /// Builds the alert list in a fixed order: critical checks first, then warnings. It always
        /// replaces ActiveAlerts, so alerts from an earlier evaluation never carry over.
        /// </summary>
        private static void EvaluateAlerts(LiveMetricsPayload payload)
        {
            var alerts = new List<LiveAlertItem>();
            // The alert time is the current UTC hour and minute, not local time.
            string nowUi = DateTime.UtcNow.ToString("HH:mm");

            // An offline server produces only this alert and returns early, so no other check
            // runs.
            if (!payload.IsOnline)
            {
                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "crit",
                    Title = "SERVER FOUND OFFLINE",
                    Description = $"Server unreachable · connectivity lost ({payload.ErrorMessage ?? "Connection timed out"})",
                    Count = 1,
                    AffectedObject = payload.ServerName,
                    ActionTab = "probe",
                    ActionLabel = "Ping Check"
                });
                payload.ActiveAlerts = alerts;
                return;
            }

            // slow stays null when no slow metrics are cached for this server, and that skips the
            // offline-database and backup checks.
            _latestSlowMetrics.TryGetValue(payload.ServerId, out var slow);
            if (slow != null && slow.OfflineDatabasesCount > 0)
            {
                int offCount = slow.OfflineDatabasesCount;
                // At most two database names are listed, and the Count field carries the full
                // total.
                string dbList = slow.OfflineDatabases != null && slow.OfflineDatabases.Count > 0
                    ? string.Join(", ", slow.OfflineDatabases.Take(2))
                    : "Databases";

                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "crit",
                    Title = $"OFFLINE_DB ({offCount} databases)",
                    Description = "AG sync disrupted · check replica state or database status",
                    Count = offCount,
                    AffectedObject = dbList,
                    ActionTab = "offlinedb",
                    ActionLabel = "View AG"
                });
            }

            // This fires when SQL reports low memory or host memory reaches 92%. Its Count is
            // always 4.
            if (payload.IsSqlMemoryLow || payload.HostMemoryPct >= 92.0)
            {
                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "crit",
                    Title = "MEMORY PRESSURE",
                    Description = $"Buffer pool exhaustion · {payload.HostMemoryPct:F0}% consumed",
                    Count = 4,
                    AffectedObject = "Buffer Pool",
                    ActionTab = "overview",
                    ActionLabel = "Analyse"
                });
            }

            if (payload.Deadlocks > 0)
            {
                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "crit",
                    Title = "FATAL ERROR / DEADLOCK",
                    Description = $"{payload.Deadlocks} deadlock cycle(s) detected in engine error/health log",
                    Count = payload.Deadlocks,
                    AffectedObject = "SQL ERRORLOG",
                    ActionTab = "deadlock",
                    ActionLabel = "Open Log"
                });
            }

            // BlockedSessions can be positive while BlockingRisk is null, for example when
            // sessions are blocked but no chain head was found. The description then falls back to
            // a plain session count.
            if (payload.BlockedSessions > 0)
            {
                int head = payload.BlockingRisk?.HeadSpid ?? 0;
                string desc = head > 0
                    ? $"Head blocker SPID {head} holding locks ({payload.BlockingRisk?.RootCause ?? "exclusive locks"})"
                    : $"{payload.BlockedSessions} session(s) waiting on resource locks";
                string? chainDb = payload.BlockingChain.FirstOrDefault()?.DatabaseName;

                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "crit",
                    Title = $"BLOCKING CONTENTION ({payload.BlockedSessions} session{(payload.BlockedSessions > 1 ? "s" : "")})",
                    Description = desc,
                    Count = payload.BlockedSessions,
                    AffectedObject = !string.IsNullOrEmpty(chainDb) ? chainDb : "Lock Queue",
                    ActionTab = "live",
                    ActionLabel = "View Chain"
                });
            }

            // The warning is skipped when SQL memory is low. At 92% or more without the low flag,
            // this warning and the critical memory alert both fire; from 80% up to 92%, only this
            // warning does.
            if (payload.HostMemoryPct >= 80.0 && !payload.IsSqlMemoryLow)
            {
                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "warn",
                    Title = "HIGH MEMORY USAGE",
                    Description = $"High host memory utilization: {payload.HostMemoryPct:F0}% ({payload.HostMemoryUsedGB:F1} / {payload.HostMemoryTotalGB:F1} GB)",
                    Count = 1,
                    AffectedObject = "Instance RAM",
                    ActionTab = "overview",
                    ActionLabel = "Tune Mem"
                });
            }

            // Either threshold alone triggers the alert. For example, SQL at 72% with the host at
            // 40% still warns.
            if (payload.SqlCpuUtilization >= 70.0 || payload.HostCpuUtilization >= 80.0)
            {
                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "warn",
                    Title = "HIGH CPU USAGE",
                    Description = $"Elevated CPU utilization: {payload.SqlCpuUtilization:F0}% SQL, {payload.HostCpuUtilization:F0}% Host OS",
                    Count = 1,
                    AffectedObject = "CPU Schedulers",
                    ActionTab = "queries",
                    ActionLabel = "Top SQL"
                });
            }

            // The three counts overlap. A FULL-recovery database that is 50 hours overdue counts
            // as both log-missed and diff-missed. Backup alerts use "Multi" instead of a clock
            // time.
            if (slow != null && slow.MissingBackupsList != null && slow.MissingBackupsList.Count > 0)
            {
                int fullMissed = slow.MissingBackupsList.Count(b => b.Status == "CRITICAL" || (b.LastFullBackupText ?? "").Contains("Never", StringComparison.OrdinalIgnoreCase));
                int logMissed = slow.MissingBackupsList.Count(b => b.RecoveryModel.Equals("FULL", StringComparison.OrdinalIgnoreCase) && b.HoursOverdue > 24.0);
                int diffMissed = slow.MissingBackupsList.Count(b => b.HoursOverdue > 48.0);

                if (logMissed > 0)
                {
                    alerts.Add(new LiveAlertItem
                    {
                        TimeUtc = "Multi",
                        Severity = "warn",
                        Title = "LOG BACKUP MISSING",
                        Description = "RPO breach risk · check agent jobs",
                        Count = logMissed,
                        AffectedObject = $"{logMissed} Databases",
                        ActionTab = "backup",
                        ActionLabel = "View Jobs"
                    });
                }
                if (fullMissed > 0)
                {
                    alerts.Add(new LiveAlertItem
                    {
                        TimeUtc = "Multi",
                        Severity = "warn",
                        Title = "FULL BACKUP MISSING",
                        Description = $"{fullMissed} databases missed scheduled full backup",
                        Count = fullMissed,
                        AffectedObject = $"{fullMissed} Databases",
                        ActionTab = "backup",
                        ActionLabel = "Schedule"
                    });
                }
                if (diffMissed > 0)
                {
                    alerts.Add(new LiveAlertItem
                    {
                        TimeUtc = "Multi",
                        Severity = "warn",
                        Title = "DIFF BACKUP MISSING",
                        Description = $"Incremental chain broken on {diffMissed} DBs",
                        Count = diffMissed,
                        AffectedObject = $"{diffMissed} Databases",
                        ActionTab = "backup",
                        ActionLabel = "Schedule"
                    });
                }
            }
            else
            {
                // When there is no detailed list, only the aggregate count is used. Managed-cloud
                // MySQL stores 0 here, so it never raises this alert.
                int overdueCount = slow?.MissingBackupsCount ?? 0;
                if (overdueCount > 0)
                {
                    alerts.Add(new LiveAlertItem
                    {
                        TimeUtc = "Multi",
                        Severity = "warn",
                        Title = "FULL BACKUP MISSING",
                        Description = $"{overdueCount} databases missed scheduled full backup",
                        Count = overdueCount,
                        AffectedObject = $"{overdueCount} Databases",
                        ActionTab = "backup",
                        ActionLabel = "Schedule"
                    });
                }
            }

            // A ratio of 0 is treated as not collected and raises no alert.
            if (payload.BufferCacheHitRatio > 0 && payload.BufferCacheHitRatio < 95.0)
            {
                alerts.Add(new LiveAlertItem
                {
                    TimeUtc = nowUi,
                    Severity = "warn",
                    Title = "LOW BUFFER CACHE HIT RATIO",
                    Description = $"Buffer hit ratio at {payload.BufferCacheHitRatio:F1}%. High physical disk reads occurring.",
                    Count = 1,
                    AffectedObject = "Buffer Pool",
                    ActionTab = "overview",
                    ActionLabel = "Inspect"
                });
            }

            payload.ActiveAlerts = alerts;
        }

        private static string CleanQuerySummary(string? q)
        {
            // Blank or null text returns a placeholder rather than an empty summary.
            if (string.IsNullOrWhiteSpace(q))
                return "SELECT * FROM Table...";

            // Runs of whitespace, including newlines and tabs, collapse to single spaces. Results
            // longer than 80 characters are cut to 80 and given an ellipsis.
            string clean = System.Text.RegularExpressions.Regex.Replace(q.Trim(), @"\s+", " ");
            if (clean.Length > 80)
                return clean.Substring(0, 80) + "…";
            return clean;
        }

        private static string GetFirstWords(string text, int count)
        {
            if (string.IsNullOrWhiteSpace(text)) return "Query";
            // Splits on spaces, carriage returns, newlines and tabs with empty entries removed, so
            // "  UPDATE\n\tOrders SET x" with a count of 2 gives "UPDATE Orders".
            var parts = text.Trim().Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Take(count));
        }

        private static string FormatDuration(long ms)
        {
            // Non-positive input returns a fixed one-second text. Under an hour the result is
            // mm:ss, for example 90000 ms gives "01:30". From one hour up it is hh:mm:ss with
            // total hours, for example 3725000 ms gives "01:02:05" and 25 hours gives "25:00:00".
            if (ms <= 0) return "00:00:01";
            var ts = TimeSpan.FromMilliseconds(ms);
            if (ts.TotalHours >= 1.0)
                return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
            return $"{ts.Minutes:00}:{ts.Seconds:00}";
        }
    }
}
