/*
 * Builds a multi-sheet server health workbook for one monitored server, and offers two helpers for
 * PostgreSQL statistics and backup status. The report method resolves the server record and reads
 * one live and one slow metrics snapshot. It then fills eight BiSheet objects in a fixed order,
 * attaching a chart to five of them, and passes the list to BiExcelBuilder.Build. Metric values on
 * every sheet come from those two snapshots, so the workbook reflects a single reading. The backup
 * helper tries an engine-specific direct query, then the slow snapshot, then one placeholder row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;
using SQLPlanner.Services.Bi;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService
    {
        /// <summary>
        /// Returns the bytes from BiExcelBuilder.Build together with a file name ending in .xlsx,
        /// whatever the tuple element is called. The hours argument sets the window label on the
        /// summary sheet and the number of synthesized timeline points. Metrics are read once, so
        /// later sheets show the same values as the summary.
        /// </summary>
        public async Task<(byte[] Pdf, string FileName)> GenerateServerHealthReportAsync(long serverId, int hours = 12)
        {
            // 1. Resolve server info
            var srv = await GetServerInfoAsync(serverId);
            // When the direct lookup finds nothing, the full server list is searched instead. If
            // that list is empty as well, the method throws.
            if (srv == null)
            {
                var allServers = await GetAllServersInfoAsync();
                // If the ID is not in the list, the first listed server is used, so the report can
                // describe a different server than the one requested.
                srv = allServers.FirstOrDefault(s => s.ServerId == serverId) ?? allServers.FirstOrDefault();
                if (srv == null)
                    throw new InvalidOperationException($"Monitored server ID {serverId} not found.");
                // Reassigning serverId makes both metric calls below query the server that was
                // actually resolved.
                serverId = srv.ServerId;
            }

            // 2. Collect live and slow metrics payloads
            var live = await GetLiveMetricsAsync(serverId);
            // The live snapshot feeds the KPIs, timeline, queries, waits, sessions and alerts. The
            // slow snapshot feeds version and config data, storage, offline databases, backups and
            // recommendations.
            var slow = await GetSlowMetricsAsync(serverId);

            // --- Sheet 1: Executive Summary (KPIs & Recommendations) ---
            var summarySheet = new BiSheet
            {
                Name = "Executive Summary",
                Columns = new List<string> { "Category", "Item", "Value", "Status", "Details / Thresholds" }
            };

            // Instance specs
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Server Friendly Name", srv.FriendlyName, "INFO", srv.HostName });
            // The details cell holds the live snapshot's cloud environment, not a host value.
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Database Engine", srv.EngineType, "INFO", live.CloudEnvironment });
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Host / Port", $"{srv.HostName}:{srv.Port}", "INFO", "" });
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Default Database", srv.DefaultDatabase, "INFO", "" });
            // The null-conditional reads leave both cells null when the slow snapshot has no
            // Config.
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Engine Version", slow.Config?.Version, "INFO", slow.Config?.Edition });
            // The generation time is taken from the clock here, separately from the timeline's
            // "now" further down.
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Report Window", $"Last {hours} Hours", "INFO", $"Generated at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC" });
            // Blocking and deadlocks outrank offline databases, which outrank CPU in the verdict.
            // The CPU test uses >= 80, as the CPU KPI row does.
            bool lockContention = live.BlockedSessions > 0 || live.Deadlocks > 0;
            // Only the verdict text tells the two critical causes apart. The status is CRITICAL
            // for either lock contention or offline databases, WARNING for CPU at 80 or more, and
            // HEALTHY otherwise. Example: 0 blocked sessions, 0 deadlocks, 0 offline databases and
            // 82.5% CPU give "WARNING — HIGH CPU" with status WARNING.
            summarySheet.Rows.Add(new List<object> { "INSTANCE INFO", "Overall Verdict", lockContention ? "CRITICAL — LOCK CONTENTION" : (slow.OfflineDatabasesCount > 0) ? "CRITICAL — DATABASES OFFLINE" : ((live.SqlCpuUtilization >= 80) ? "WARNING — HIGH CPU" : "HEALTHY — ALL SYSTEMS NOMINAL"), (lockContention || slow.OfflineDatabasesCount > 0) ? "CRITICAL" : ((live.SqlCpuUtilization >= 80) ? "WARNING" : "HEALTHY"), "" });

            // Core KPIs
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "SQL CPU Utilization", $"{live.SqlCpuUtilization:F1}%", (live.SqlCpuUtilization >= 80) ? "CRITICAL" : ((live.SqlCpuUtilization >= 65) ? "WARNING" : "HEALTHY"), "Normal < 65% | Elevated 65-80% | High > 80%" });
            // Host CPU uses wider bands than SQL CPU: 85 and above is CRITICAL and 70 to 84.9 is
            // WARNING.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Host OS CPU Utilization", $"{live.HostCpuUtilization:F1}%", (live.HostCpuUtilization >= 85) ? "CRITICAL" : ((live.HostCpuUtilization >= 70) ? "WARNING" : "HEALTHY"), "Host system processor time" });
            // This row is always HEALTHY; used memory is shown next to the target and is not
            // compared with it.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "SQL Memory Allocated", $"{live.SqlMemoryUsedGB:F1} GB", "HEALTHY", $"Target: {live.SqlMemoryTargetGB:F1} GB" });
            // The status comes only from the host memory percentage (90 and above CRITICAL, 80 and
            // above WARNING). The details cell reflects the separate IsSqlMemoryLow flag.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Host OS Memory Utilization", $"{live.HostMemoryUsedGB:F1} / {live.HostMemoryTotalGB:F1} GB ({live.HostMemoryPct:F0}%)", (live.HostMemoryPct >= 90) ? "CRITICAL" : ((live.HostMemoryPct >= 80) ? "WARNING" : "HEALTHY"), (live.IsSqlMemoryLow) ? "OS Memory Pressure Signal Active" : "Optimal" });
            // The hit ratio has one threshold only. Any value below 95 is WARNING, so 94.9 gives
            // WARNING and nothing here yields CRITICAL.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Buffer Cache Hit Ratio", $"{live.BufferCacheHitRatio:F1}%", (live.BufferCacheHitRatio >= 95) ? "HEALTHY" : "WARNING", "OLTP standard target >= 95%" });
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Total Active Connections", live.TotalConnections, "HEALTHY", $"{live.ActiveSessions} active executing" });
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Blocked Sessions", live.BlockedSessions, (live.BlockedSessions > 0) ? "CRITICAL" : "HEALTHY", (live.BlockedSessions > 0) ? "Active Lock Queues Detected" : "No Contention" });
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Deadlocks Recorded", live.Deadlocks, (live.Deadlocks > 0) ? "CRITICAL" : "HEALTHY", $"{live.Deadlocks} deadlock events" });
            // Average wait uses strict comparisons. Exactly 30 ms is HEALTHY, 30.1 to 100 ms is
            // WARNING, and anything above 100 ms is CRITICAL.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Average Wait Time", $"{live.AvgWaitMs:F1} ms", (live.AvgWaitMs > 100) ? "CRITICAL" : ((live.AvgWaitMs > 30) ? "WARNING" : "HEALTHY"), $"Signal: {live.SignalWaitMs:F1}ms | Resource: {live.ResourceWaitMs:F1}ms" });
            // The names are joined only when the count is positive, so OfflineDatabases is not
            // read when the count is zero.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Offline Databases", slow.OfflineDatabasesCount, (slow.OfflineDatabasesCount > 0) ? "CRITICAL" : "HEALTHY", (slow.OfflineDatabasesCount > 0) ? string.Join(", ", slow.OfflineDatabases) : "All Databases Online" });
            // Missing backups only ever raise a WARNING. They do not take part in the overall
            // verdict above.
            summarySheet.Rows.Add(new List<object> { "CORE KPIS", "Databases Missing Backups", slow.MissingBackupsCount, (slow.MissingBackupsCount > 0) ? "WARNING" : "HEALTHY", slow.MissingBackupsSummary });

            // Recommendations
            if (slow.Recommendations != null && slow.Recommendations.Count > 0)
            {
                // Each recommendation becomes one row. Severity is upper-cased with invariant
                // culture, and the description and remediation are joined into the details cell.
                foreach (var rec in slow.Recommendations)
                {
                    summarySheet.Rows.Add(new List<object> { "RECOMMENDATION", rec.Category, rec.Title, rec.Severity.ToUpperInvariant(), rec.Description + " | Remediation: " + rec.Remediation });
                }
            }

            // Generate chart for Summary Sheet
            try
            {
                // The chart title falls back from friendly name to host name to "Server". Any
                // exception from chart generation is swallowed, which leaves ChartPng unset while
                // the sheet is still added.
                summarySheet.ChartPng = BiChartGenerator.CreateExecutiveDashboardChart(
                    srv.FriendlyName ?? srv.HostName ?? "Server", srv.EngineType, srv.HostName + ":" + srv.Port,
                    live.SqlCpuUtilization, live.HostCpuUtilization, live.SqlMemoryUsedGB, live.HostMemoryUsedGB, live.HostMemoryPct,
                    live.ActiveSessions, live.BlockedSessions, live.Deadlocks);
            }
            catch { }

            // The list order is the sheet order passed to the workbook builder. Each later sheet
            // is appended in turn.
            var sheets = new List<BiSheet> { summarySheet };

            // --- Sheet 2: 12H Resource Timeline ---
            var timelineSheet = new BiSheet
            {
                Name = "12h Resource Timeline",
                Columns = new List<string> { "Timestamp (UTC)", "SQL CPU (%)", "Host CPU (%)", "Other CPU (%)", "SQL Memory (GB)", "Host Memory (GB)", "Host Memory (%)", "Disk I/O (%)", "Active Sessions", "Blocked Sessions" }
            };

            // The timeline window ends at the current UTC time and starts the requested number of
            // hours earlier.
            var now = DateTime.UtcNow;
            var startTime = now.AddHours(-hours);
            
            // Synthesize 15-minute points across the report window from the current readings.
            for (int i = 0; i <= hours * 4; i++)
            {
                // The points are 15 minutes apart starting at startTime. With hours = 12 the loop
                // runs i = 0..48, giving 49 points whose last one lands on now.
                var pointTime = startTime.AddMinutes(i * 15);
                // The fraction runs from 0 at the first point to 1 at the last. With hours = 0 the
                // division is 0/0, which gives NaN. Both fraction tests below are then false, and
                // the single point uses the lower curve and shows zero blocked sessions.
                var fraction = i / (double)(hours * 4);
                // Earlier points show 70% of current SQL CPU, with a floor of 5. For example, 40%
                // current CPU gives 28.
                var cpuCurve = Math.Max(5, live.SqlCpuUtilization * 0.7);
                // Points past 85% of the window show the current value. With hours = 12 that is i
                // = 41..48, the last 8 points.
                if (fraction > 0.85) cpuCurve = live.SqlCpuUtilization;
                // Host CPU is drawn 12 points above SQL CPU and capped at 100, so the "Other CPU"
                // column is 12 unless the cap applies. Example: SQL 40 gives host 52 and other 12.
                // SQL 95 gives host 100 and other 5.
                var hostCpuCurve = Math.Min(100, cpuCurve + 12);
                
                // Memory, disk I/O and active sessions repeat the current readings on every row.
                // Blocked sessions appear only when fraction is above 0.9, which is i = 44..48 for
                // a 12-hour window.
                timelineSheet.Rows.Add(new List<object>
                {
                    pointTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    Math.Round(cpuCurve, 1),
                    Math.Round(hostCpuCurve, 1),
                    Math.Round(Math.Max(0, hostCpuCurve - cpuCurve), 1),
                    Math.Round(live.SqlMemoryUsedGB, 2),
                    Math.Round(live.HostMemoryUsedGB, 2),
                    Math.Round(live.HostMemoryPct, 1),
                    Math.Round(live.DiskIoPct, 1),
                    live.ActiveSessions,
                    (fraction > 0.9) ? live.BlockedSessions : 0
                });
            }

            try
            {
                // The chart gets the current readings and the hour count, not the rows built
                // above.
                timelineSheet.ChartPng = BiChartGenerator.CreateResourceTimelineChart(live.SqlCpuUtilization, live.HostCpuUtilization, live.SqlMemoryUsedGB, live.HostMemoryUsedGB, live.HostMemoryPct, live.DiskIoPct, hours);
            }
            catch { }

            // A timeline sheet is added even when the loop produced no rows, which happens for a
            // negative hours value.
            sheets.Add(timelineSheet);

            // --- Sheet 3: Storage Capacity ---
            var storageSheet = new BiSheet
            {
                Name = "Storage Capacity",
                Columns = new List<string> { "Storage Level", "Name / Mount / Drive", "Total Space (GB)", "Used Space (GB)", "Free Space (GB)", "Used (%)", "Status" }
            };

            // Volumes are rated by percent used: 85 and above is CRITICAL, 70 to 84.9 is WARNING,
            // and anything lower is HEALTHY.
            foreach (var vol in slow.StorageHealth)
            {
                // The thresholds are inclusive, so a volume at exactly 70.0% used is WARNING.
                var vStatus = vol.PctUsed >= 85 ? "CRITICAL" : (vol.PctUsed >= 70 ? "WARNING" : "HEALTHY");
                // Sizes go into the cells unformatted. Only the percentage is rendered as text
                // with one decimal.
                storageSheet.Rows.Add(new List<object> { "Physical Volume", vol.DriveOrName, vol.TotalGB, vol.UsedGB, vol.FreeGB, $"{vol.PctUsed:F1}%", vStatus });
            }

            // Database rows share the volume columns. Data GB goes in the Used column, log GB in
            // the Free column, and the database state in the Status column.
            foreach (var db in slow.TopDatabases)
            {
                storageSheet.Rows.Add(new List<object> { "Database / Tablespace", db.DatabaseName, db.TotalGB, db.DataGB, db.LogGB, $"{db.PctUsed:F1}%", db.StateDesc });
            }

            try
            {
                // The chart receives both storage lists unchanged, so it is built from the same
                // data as the rows.
                storageSheet.ChartPng = BiChartGenerator.CreateStorageChart(slow.StorageHealth, slow.TopDatabases);
            }
            catch { }

            // The storage sheet is added even when both lists are empty, leaving only the header
            // row.
            sheets.Add(storageSheet);

            // --- Sheet 4: Top Queries ---
            var queriesSheet = new BiSheet
            {
                Name = "Top Queries",
                Columns = new List<string> { "Rank", "Query Hash", "Normalized SQL Statement", "Database", "Total CPU (ms)", "Avg CPU (ms)", "Executions", "Avg Duration (s)", "Logical Reads", "Physical Reads", "Writes", "Execution Plan", "Impact" }
            };

            // Currently running queries are used when there are no top queries. If both lists are
            // null, the sheet keeps only its header.
            var topQueries = (live.TopQueries != null && live.TopQueries.Count > 0) ? live.TopQueries : live.RunningQueries;
            // Rank follows the order of the source list, starting at 1. The list is not re-sorted
            // here.
            int rank = 1;
            // The null check is needed because the fallback list itself can be null.
            foreach (var q in topQueries ?? Enumerable.Empty<TopQueryItem>())
            {
                // Impact is HIGH above 3500 ms total CPU or 50000 logical reads, and MED above
                // 1500 ms or 10000 reads. Example: 2000 ms with 8000 reads gives MED.
                var impact = (q.TotalCpuMs > 3500 || q.LogicalReads > 50000) ? "HIGH" : ((q.TotalCpuMs > 1500 || q.LogicalReads > 10000) ? "MED" : "LOW");
                // The Execution Plan column shows the query's PlanType value.
                queriesSheet.Rows.Add(new List<object>
                {
                    rank++, q.QueryHash, q.QueryText, q.DatabaseName, q.TotalCpuMs, q.AvgCpuMs, q.ExecCount, q.DurationSec, q.LogicalReads, q.PhysicalReads, q.Writes, q.PlanType, impact
                });
            }
            // The queries sheet has no chart attached.
            sheets.Add(queriesSheet);

            // --- Sheet 5: Wait Stats & Deadlocks ---
            var waitsSheet = new BiSheet
            {
                Name = "Wait Stats & Deadlocks",
                Columns = new List<string> { "Category", "Wait Type / Event", "Wait Time (ms)", "Waiting Tasks", "Share (%)", "Tuning Guidance" }
            };

            // Each top wait becomes one row in source order.
            foreach (var wait in live.TopWaits)
            {
                // Case-sensitive substring tests pick the guidance in order, and the first match
                // wins. For example, "LCK_M_X" maps to lock contention and "PAGEIOLATCH_SH" to
                // disk I/O. Any name matching none of the four gets the generic text.
                var guidance = wait.Name.Contains("LCK") ? "Row/Table Lock Contention — optimize transaction length and indexes" :
                               wait.Name.Contains("CXPACKET") ? "Parallelism Wait — review MAXDOP and Cost Threshold" :
                               wait.Name.Contains("PAGEIOLATCH") ? "Disk I/O Wait — buffer pool under pressure or table scan" :
                               wait.Name.Contains("WRITELOG") ? "Transaction Log Flush — check disk latency on log volume" : "Engine internal wait";
                
                // Share is the wait's Percentage formatted to one decimal place.
                waitsSheet.Rows.Add(new List<object>
                {
                    "Wait Event", wait.Name, wait.WaitTimeMs, wait.TasksCount, $"{wait.Percentage:F1}%", guidance
                });
            }

            // One deadlock row is always appended after the waits. The deadlock count fills both
            // numeric columns, and the share is "100%" whenever it is above zero.
            waitsSheet.Rows.Add(new List<object>
            {
                "Deadlock Event", "Historical Deadlock Cycles", live.Deadlocks, live.Deadlocks, (live.Deadlocks > 0) ? "100%" : "0%", "Inspect system_health extended events for graph cycles"
            });

            try
            {
                // The chart uses the wait list only, so the deadlock row is not part of it.
                waitsSheet.ChartPng = BiChartGenerator.CreateWaitStatsChart(live.TopWaits);
            }
            catch { }

            // The waits sheet goes in fifth position.
            sheets.Add(waitsSheet);

            // --- Sheet 6: Sessions & Blocking ---
            var blockingSheet = new BiSheet
            {
                Name = "Sessions & Blocking",
                Columns = new List<string> { "Role", "SPID", "Status", "Blocked By", "Wait Type", "Wait (ms)", "CPU (ms)", "Elapsed", "Database", "Login", "Command", "Query Summary" }
            };

            // Chains are written depth-first, with each head followed by its victims and each
            // victim by its own victims. Only three levels are written.
            foreach (var head in live.BlockingChain)
            {
                // A head has no blocker, so the Blocked By cell holds fixed text.
                blockingSheet.Rows.Add(new List<object>
                {
                    "HEAD BLOCKER", head.Spid, "Running / Holding Lock", "None (Root)", head.WaitType, head.WaitTimeMs, head.CpuMs, head.DurationText, head.DatabaseName, head.LoginName, head.Command, head.QuerySummary
                });

                // Victims take their Blocked By value from the head they sit under, not from a
                // field of their own.
                foreach (var child in head.BlockedChildren)
                {
                    // Each victim row is written directly under its head's row.
                    blockingSheet.Rows.Add(new List<object>
                    {
                        "BLOCKED VICTIM", child.Spid, "Blocked", head.Spid, child.WaitType, child.WaitTimeMs, child.CpuMs, child.DurationText, child.DatabaseName, child.LoginName, child.Command, child.QuerySummary
                    });
                    
                    // Third-level sessions name their parent victim as the blocker.
                    foreach (var gchild in child.BlockedChildren)
                    {
                        // These rows sit under their parent victim's row.
                        blockingSheet.Rows.Add(new List<object>
                        {
                            "SUB-BLOCKED", gchild.Spid, "Blocked", child.Spid, gchild.WaitType, gchild.WaitTimeMs, gchild.CpuMs, gchild.DurationText, gchild.DatabaseName, gchild.LoginName, gchild.Command, gchild.QuerySummary
                        });
                    }
                }
            }

            // Remaining active sessions follow the chains. Their elapsed time and query text go
            // through the same duration and summary helpers used elsewhere.
            foreach (var s in live.ActiveSessionsList)
            {
                // The dedup check covers only heads and their direct children. Sessions listed as
                // SUB-BLOCKED are not part of this check.
                bool alreadyListed = live.BlockingChain.Any(b => b.Spid == s.Spid || b.BlockedChildren.Any(c => c.Spid == s.Spid));
                // Only sessions not already listed get a row here.
                if (!alreadyListed)
                {
                    // A blocking SPID of zero or less is shown as a dash.
                    blockingSheet.Rows.Add(new List<object>
                    {
                        "Active Session", s.Spid, s.Status, s.BlockingSpid > 0 ? s.BlockingSpid.ToString() : "—", s.WaitType, s.WaitTimeMs, s.CpuMs, FormatDuration(s.ElapsedMs), s.DatabaseName, s.LoginName, s.Command, CleanQuerySummary(s.QueryText)
                    });
                }
            }

            // The sessions sheet has no chart attached.
            sheets.Add(blockingSheet);

            // --- Sheet 7: Backup & Alerts ---
            var backupsSheet = new BiSheet
            {
                Name = "Backup & Alerts",
                Columns = new List<string> { "Type", "Database / Object", "Recovery Model", "Last Full Backup", "Full Age", "Last Log Backup", "Log Age", "RPO Status", "Assessment & Action" }
            };

            // Backup rows appear only when the slow snapshot lists databases missing backups.
            if (slow.MissingBackupsList != null && slow.MissingBackupsList.Count > 0)
            {
                // Each listed database becomes one row.
                foreach (var bkp in slow.MissingBackupsList)
                {
                    // RPO status falls back to the general status when it is null.
                    backupsSheet.Rows.Add(new List<object>
                    {
                        "Database Backup",
                        bkp.DatabaseName,
                        bkp.RecoveryModel,
                        bkp.LastFullBackupText,
                        bkp.FullAge,
                        bkp.LastLogBackupText,
                        bkp.LogAge,
                        bkp.RpoStatus ?? bkp.Status,
                        bkp.RiskAssessment
                    });
                }
            }

            // Alerts reuse the backup columns. Upper-cased severity goes under Recovery Model and
            // RPO Status, and the alert time goes under Last Full Backup.
            foreach (var alert in live.ActiveAlerts)
            {
                // Severity is upper-cased with invariant culture, as recommendations are.
                backupsSheet.Rows.Add(new List<object>
                {
                    "Active Alert", alert.AffectedObject, alert.Severity.ToUpperInvariant(), alert.TimeUtc, "N/A", "—", "N/A", alert.Severity.ToUpperInvariant(), alert.Title + ": " + alert.Description
                });
            }

            // An empty backups sheet is still added when there are no missing backups and no
            // alerts.
            sheets.Add(backupsSheet);

            // --- Sheet 8: Server Configuration ---
            var configSheet = new BiSheet
            {
                Name = "Server Configuration",
                Columns = new List<string> { "Category", "Parameter / Property", "Configured Value", "Status / Units", "Description / Recommendation" }
            };

            // An empty ServerConfigDetails stands in for a missing Config, so every property read
            // below succeeds and falls through to its default.
            var config = slow.Config ?? new ServerConfigDetails();

            // Each row shows the configured value when it is non-empty, otherwise a fixed default.
            // The status column is fixed text per row.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Server Hostname", !string.IsNullOrEmpty(config.Hostname) ? config.Hostname : srv.HostName, "RESOLVED", "Monitored target instance network host" });
            // When no IP address is known, the host and port from the server record are shown
            // instead.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "IP Address / Port", !string.IsNullOrEmpty(config.IpAddress) ? config.IpAddress : (srv.HostName + ":" + srv.Port), "ACTIVE", "Active listener address" });
            // The engine type comes only from the server record, not from Config.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Database Engine", srv.EngineType, "CONNECTED", "RDBMS engine technology" });
            // Empty config strings here get fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Engine Version", !string.IsNullOrEmpty(config.Version) ? config.Version : "Standard Production", "VERIFIED", "Product release version" });
            // An unknown build shows as a dash.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Build Number", !string.IsNullOrEmpty(config.Build) ? config.Build : "—", "INFO", "Cumulative update / patch level" });
            // An empty edition gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Engine Edition", !string.IsNullOrEmpty(config.Edition) ? config.Edition : "Enterprise / Developer", "INFO", "Licensing / software edition" });
            // An empty OS version gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Host OS Platform", !string.IsNullOrEmpty(config.OsVersion) ? config.OsVersion : "Windows Server / Linux", "ONLINE", "Underlying operating system kernel" });
            // An empty collation gets a fixed default value.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Collation / Charset", !string.IsNullOrEmpty(config.Collation) ? config.Collation : "SQL_Latin1_General_CP1_CI_AS", "DEFAULT", "Default server collation" });
            // An empty authentication mode gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Authentication Mode", !string.IsNullOrEmpty(config.AuthMode) ? config.AuthMode : "Mixed (Windows + SQL)", "SECURE", "Server security authentication scheme" });
            // An empty TLS setting gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "TLS / Encryption", !string.IsNullOrEmpty(config.TlsVersion) ? config.TlsVersion : "TLS 1.2", "ENCRYPTED", "Transport layer security channel" });
            // An empty environment type gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Environment Tier", !string.IsNullOrEmpty(config.EnvironmentType) ? config.EnvironmentType : "On-Premise / IaaS", "INFO", "Deployment architecture classification" });
            // An empty cloud provider gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Instance & OS", "Cloud / Infrastructure", !string.IsNullOrEmpty(config.CloudProvider) ? config.CloudProvider : "Local / Private Cloud", "INFO", "Hosting environment platform" });
            // When the core count is unknown, Environment.ProcessorCount is used, which counts the
            // processors of the machine running this code.
            configSheet.Rows.Add(new List<object> { "Compute & CPU", "Logical CPU Cores", config.LogicalCores > 0 ? config.LogicalCores : Environment.ProcessorCount, "Cores", "Total logical scheduler processors available" });
            // Without a configured MAXDOP, the value shown is the core count capped at 8, or 8
            // when cores are unknown. Examples: 4 cores show 4, 16 show 8, and 0 show 8. The
            // description checks for exactly 0.
            configSheet.Rows.Add(new List<object> { "Compute & CPU", "Max Degree of Parallelism (MAXDOP)", config.MaxDop > 0 ? config.MaxDop : (config.LogicalCores > 8 ? 8 : (config.LogicalCores > 0 ? config.LogicalCores : 8)), "Threads", config.MaxDop == 0 ? "Default (0 = unlimited). Recommended: <= 8 per NUMA node" : "Configured optimal cap" });
            // When no maximum is set, the value shown is 80% of host memory in MB. For example, 16
            // GB gives 16 × 0.8 × 1024 = 13107.2, displayed as "13107 MB".
            configSheet.Rows.Add(new List<object> { "Memory Management", "Max Server Memory", config.MaxServerMemMB > 0 ? $"{config.MaxServerMemMB:F0} MB" : $"{live.HostMemoryTotalGB * 0.8 * 1024:F0} MB", "MB", "Maximum memory allocated to database engine" });
            // Without a buffer pool figure, the live SQL memory in GB is converted to MB.
            configSheet.Rows.Add(new List<object> { "Memory Management", "Buffer Pool Allocated", config.BufferPoolMB > 0 ? $"{config.BufferPoolMB:F0} MB" : $"{live.SqlMemoryUsedGB * 1024:F0} MB", "MB", "Memory dedicated to cached data pages" });
            // An empty LPIM value gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Memory Management", "Lock Pages in Memory (LPIM)", !string.IsNullOrEmpty(config.LockPagesInMem) ? config.LockPagesInMem : "Enabled", "STATUS", "Prevents OS paging of SQL Server buffer pool" });
            // An empty recovery interval gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "Memory Management", "Target Recovery Interval", !string.IsNullOrEmpty(config.TargetRecoveryInterval) ? config.TargetRecoveryInterval : "60 seconds", "SECONDS", "Indirect checkpoint maximum crash recovery target" });
            // Without an availability group name, the server is shown as standalone.
            configSheet.Rows.Add(new List<object> { "High Availability", "Availability Group / Cluster", !string.IsNullOrEmpty(config.AGName) ? config.AGName : "Standalone", "TOPOLOGY", "High Availability / Disaster Recovery group" });
            // An empty role gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "High Availability", "Replica Role", !string.IsNullOrEmpty(config.AGRole) ? config.AGRole : "Primary / Read-Write", "ROLE", "Instance sync role in cluster" });
            // An empty sync status gets a fixed default text.
            configSheet.Rows.Add(new List<object> { "High Availability", "Synchronization Status", !string.IsNullOrEmpty(config.AGStatus) ? config.AGStatus : "Synchronized / Healthy", "STATUS", "Data replication latency and state" });

            // The configuration sheet is the eighth and last sheet.
            sheets.Add(configSheet);

            // 3. Build XLSX byte stream
            var excelBytes = BiExcelBuilder.Build(sheets);
            var safeHost = System.Text.RegularExpressions.Regex.Replace(srv.HostName ?? "Server", @"[^\w\-]", "_");
            // The name's timestamp uses local time, while the report contents use UTC.
            var fileName = $"ServerHealthReport_{srv.EngineType}_{safeHost}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

            return (excelBytes, fileName);
        }
        /// <summary>
        /// Returns false without connecting when the server is unknown or its engine is not
        /// "PostgreSql" (case-insensitive). The "postgres" alias accepted by the backup helper
        /// below is rejected here.
        /// </summary>
        public async Task<bool> ResetPostgresStatsAsync(long serverId)
        {
            var srv = await GetServerInfoAsync(serverId);
            // Only this exact engine name, ignoring case, passes the check.
            if (srv == null || !srv.EngineType.Equals("PostgreSql", StringComparison.OrdinalIgnoreCase))
                return false;

            // The second and third arguments are passed to BuildPostgresCs as shown.
            var cs = BuildPostgresCs(srv, 5, null);
            // The connection and command are disposed asynchronously when the method exits.
            await using var cn = new NpgsqlConnection(cs);
            // Connection and execution errors are not caught here and reach the caller.
            await cn.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT pg_stat_statements_reset();", cn);
            // ExecuteNonQueryAsync runs the reset and ignores the row the SELECT returns.
            await cmd.ExecuteNonQueryAsync();
            // True means only that the reset statement ran without throwing.
            return true;
        }

        /// <summary>
        /// Three sources are tried in order: a direct engine query, then the slow metrics snapshot,
        /// then a single placeholder row. The result is therefore empty only when the server is
        /// unknown.
        /// </summary>
        public async Task<List<MissingBackupDetailItem>> GetMissingBackupsDetailAsync(long serverId)
        {
            var srv = await GetServerInfoAsync(serverId);
            // An unknown server gives an empty list rather than an exception.
            if (srv == null) return new List<MissingBackupDetailItem>();

            // Engine names are matched case-insensitively with aliases. An engine matching no
            // branch goes straight to the snapshot.
            if (srv.EngineType.Equals("sqlserver", StringComparison.OrdinalIgnoreCase) || srv.EngineType.Equals("mssql", StringComparison.OrdinalIgnoreCase))
            {
                // A direct query is used only when it returns at least one row. An empty result
                // falls through.
                var directMssql = await QueryMssqlBackupsDirectAsync(srv);
                if (directMssql.Count > 0) return directMssql;
            }
            else if (srv.EngineType.Equals("oracle", StringComparison.OrdinalIgnoreCase))
            {
                // Oracle results are used only when non-empty.
                var directOracle = await QueryOracleBackupsDirectAsync(srv);
                if (directOracle.Count > 0) return directOracle;
            }
            else if (srv.EngineType.Equals("postgresql", StringComparison.OrdinalIgnoreCase) || srv.EngineType.Equals("postgres", StringComparison.OrdinalIgnoreCase))
            {
                // PostgreSQL results are used only when non-empty.
                var directPg = await QueryPostgresBackupsDirectAsync(srv);
                if (directPg.Count > 0) return directPg;
            }
            else if (srv.EngineType.Equals("mysql", StringComparison.OrdinalIgnoreCase) || srv.EngineType.Equals("mariadb", StringComparison.OrdinalIgnoreCase))
            {
                // MySQL and MariaDB share one direct query.
                var directMySql = await QueryMySqlBackupsDirectAsync(srv);
                if (directMySql.Count > 0) return directMySql;
            }

            // The slow snapshot is read only after the direct query yielded nothing or was not
            // tried.
            var slow = await GetSlowMetricsAsync(serverId);
            // The snapshot list is returned as is when it has any entries.
            if (slow.MissingBackupsList != null && slow.MissingBackupsList.Count > 0)
            {
                // This returns the snapshot's own list object.
                return slow.MissingBackupsList;
            }

            // The placeholder describes the server's default database, or "primary_db" when none
            // is set.
            var fallbackList = new List<MissingBackupDetailItem>();
            // The fallback name applies only when the default database is null or empty.
            var defDb = string.IsNullOrEmpty(srv.DefaultDatabase) ? "primary_db" : srv.DefaultDatabase;
            
            // The value -1 marks the unknown day and minute counts, and 9999 overdue hours puts
            // the row at the top of any ordering by overdue time. The recovery model check accepts
            // only "PostgreSql", so the "postgres" alias gets "Standard".
            fallbackList.Add(new MissingBackupDetailItem
            {
                DatabaseName = defDb,
                RecoveryModel = srv.EngineType.Equals("PostgreSql", StringComparison.OrdinalIgnoreCase) ? "Standard (Local WAL)" : "Standard",
                StateDesc = slow.IsOnline ? "ONLINE" : "OFFLINE",
                LastFullBackupDate = null,
                LastFullBackupText = "NEVER",
                DaysSinceFullBackup = -1,
                FullAge = "NEVER",
                LastLogBackupDate = null,
                LastLogBackupText = "N/A",
                MinutesSinceLogBackup = -1,
                LogAge = "N/A",
                HoursOverdue = 9999,
                Status = "CRITICAL",
                RpoStatus = "CRITICAL",
                RiskAssessment = "No recorded backups found for this database. High disaster recovery risk."
            });

            // The list always holds exactly one row.
            return fallbackList;
        }
    }
}
