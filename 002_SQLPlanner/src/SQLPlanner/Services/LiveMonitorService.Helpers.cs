/*
 * Shared helpers for the live monitoring service. Static snapshot dictionaries hold counter
 * readings per long key, and `_latestSlowMetrics` holds the latest slow-metrics payload per key;
 * being static, they are shared by every instance of the service. `FillMySqlDeadlockDetailsAsync`
 * parses the InnoDB status text into one deadlock event. `GetServerLogsAsync` dispatches on engine
 * type to build a log listing. The remaining static helpers turn plan data into JSON or HTML
 * fragments, format row counts and relative times, decide whether a host name points at this
 * machine, and append this machine's fixed drives to a payload's storage list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Npgsql;
using MySqlConnector;
using System.Security.Cryptography;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        // Stores raw CPU tick counters to calculate differential CPU deltas between polling cycles
        private class ServerCpuSnapshot
        {
            public long TotalCpuMs { get; set; }
            public long MsTicks { get; set; }
            public int CpuCount { get; set; }
            /// <summary>
            /// Defaults to the moment the snapshot object is created, so a snapshot built without
            /// setting it is stamped with its creation time in UTC.
            /// </summary>
            public DateTime SampleTimeUtc { get; set; } = DateTime.UtcNow;
        }

        // Stores raw IO requests/megabytes counters to calculate differential IO load deltas
        private class ServerIoSnapshot
        {
            public long TotalIoCount { get; set; }
            public double TotalIoMB { get; set; }
            public DateTime SampleTimeUtc { get; set; } = DateTime.UtcNow;
        }

        // Cached host CPU sampling manager metrics
        private static readonly ConcurrentDictionary<long, ServerCpuSnapshot> _serverCpuSnapshots = new();
        /// <summary>
        /// Also static and keyed by long, like the CPU snapshots. Entries persist for the life of
        /// the process unless removed elsewhere.
        /// </summary>
        private static readonly ConcurrentDictionary<long, ServerIoSnapshot> _serverIoSnapshots = new();
        private static readonly ConcurrentDictionary<long, SlowMetricsPayload> _latestSlowMetrics = new();

        // Stores cumulative execution ticks for PostgreSQL / MySQL databases
        private class DatabaseExecSnapshot
        {
            public double TotalExecMs { get; set; }
            public long MsTicks { get; set; }
            public int Cores { get; set; }
            public DateTime SampleTimeUtc { get; set; } = DateTime.UtcNow;
        }
        /// <summary>
        /// PostgreSQL and MySQL readings live in separate dictionaries, so an entry for one engine
        /// never overwrites the other's entry under the same key.
        /// </summary>
        private static readonly ConcurrentDictionary<long, DatabaseExecSnapshot> _pgExecSnapshots = new();
        private static readonly ConcurrentDictionary<long, DatabaseExecSnapshot> _myExecSnapshots = new();

        // Stores the latest calculated dedicated host machine CPU utilization percentage 
        private static double _lastHostCpuPercent = 0.0;
        private static readonly object _hostCpuLock = new();

        /// <summary>
        /// The serializer's default maximum depth is 64. Each plan level adds two JSON levels (the
        /// node object and its children array), so 512 allows roughly 255 nested plan operators
        /// before serialization throws.
        /// </summary>
        private static readonly JsonSerializerOptions TreeJsonOptions = new JsonSerializerOptions { MaxDepth = 512 };

        // Win32 FILETIME layout
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct SystemFileTime
        {
            /// <summary>
            /// Sequential layout keeps the low half first, matching the native FILETIME order, so
            /// the struct can be filled by interop calls.
            /// </summary>
            public uint LowDateTime;
            public uint HighDateTime;

            /// <summary>
            /// Rebuilds the 64-bit tick count from its halves. For example, High 1 and Low 5 give
            /// 4294967296 + 5 = 4294967301.
            /// </summary>
            public ulong Value => ((ulong)HighDateTime << 32) | LowDateTime;
        }

        public partial class ServerDbInfo
        {
            /// <summary>
            /// Every string defaults to a non-null value, so callers can compare or concatenate
            /// without null checks. SslMode starts as "None" and IsActive as true.
            /// </summary>
            public long ServerId { get; set; }
            public byte AuthType { get; set; }
            public string FriendlyName { get; set; } = "";
            public string HostName { get; set; } = "";
            public string EngineType { get; set; } = "";
            public string DefaultDatabase { get; set; } = "";
            public string Port { get; set; } = "";
            public string LoginName { get; set; } = "";
            public string DecryptedPassword { get; set; } = "";
            public string SslMode { get; set; } = "None";
            public bool IsActive { get; set; } = true;
        }

        /// <summary>
        /// Fills `result` in place and never throws: any failure becomes a `PermissionNote`. If the
        /// status query returns no row, `result` is left untouched.
        /// </summary>
        private async Task FillMySqlDeadlockDetailsAsync(ServerDbInfo srv, DeadlockDetailsResult result)
        {
            try
            {
                string cs = BuildMySqlCs(srv, 5, null);
                using var cn = new MySqlConnection(cs);
                await cn.OpenAsync();

                using var cmd = new MySqlCommand("SHOW ENGINE INNODB STATUS;", cn);
                cmd.CommandTimeout = 4;
                using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    // `SHOW ENGINE INNODB STATUS` returns the columns Type, Name and Status, so
                    // ordinal 2 is the full multi-line status text.
                    string status = rdr.GetString(2);
                    int start = status.IndexOf("LATEST DETECTED DEADLOCK", StringComparison.OrdinalIgnoreCase);
                    if (start >= 0)
                    {
                        // Looks for the first run of eight dashes after the line that underlines
                        // the header. IndexOf returns -1 when none follows, and the section is
                        // then capped at 3000 characters. For example, start 100 in a
                        // 2500-character status gives Min(3100, 2500) - 100 = 2400 characters.
                        int headerEol = status.IndexOf('\n', start);
                        int underlineEol = headerEol >= 0 ? status.IndexOf('\n', headerEol + 1) : -1;
                        int end = status.IndexOf("--------", underlineEol >= 0 ? underlineEol : Math.Min(start + 30, status.Length), StringComparison.OrdinalIgnoreCase);
                        // If the dash search fails or lands at or before `start`, a fixed-length
                        // slice is taken instead. `Math.Min` keeps that slice inside the string.
                        string section = end > start
                            ? status.Substring(start, end - start)
                            : status.Substring(start, Math.Min(start + 3000, status.Length) - start);

                        var item = new DeadlockEventItem
                        {
                            EventTime = DateTime.UtcNow,
                            DeadlockXml = section,
                            ResourceType = "InnoDB Row",
                            DatabaseName = srv.DefaultDatabase,
                            TimeAgo = "Last detected"
                        };

                        // Walks the section line by line. The first header containing
                        // "TRANSACTION" (any case) and "ACTIVE" (exact case) opens the victim
                        // transaction, and the next one switches to the winner. A third header
                        // sets both flags, so later statements go to the victim builder again.
                        var lines = section.Split('\n');
                        bool inFirstTxn = false;
                        bool inSecondTxn = false;
                        var victimSql = new StringBuilder();
                        var winnerSql = new StringBuilder();
                        foreach (var line in lines)
                        {
                            if (line.Contains("TRANSACTION", StringComparison.OrdinalIgnoreCase) && line.Contains("ACTIVE"))
                            {
                                if (!inFirstTxn)
                                {
                                    inFirstTxn = true;
                                }
                                else
                                {
                                    inSecondTxn = true;
                                    inFirstTxn = false;
                                }
                                continue;
                            }

                            if (inFirstTxn || inSecondTxn)
                            {
                                string trimmed = line.TrimStart();
                                // Only lines starting with one of these four keywords plus a space
                                // are captured. Continuation lines of a multi-line statement are
                                // not.
                                if (trimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase) ||
                                    trimmed.StartsWith("INSERT ", StringComparison.OrdinalIgnoreCase) ||
                                    trimmed.StartsWith("UPDATE ", StringComparison.OrdinalIgnoreCase) ||
                                    trimmed.StartsWith("DELETE ", StringComparison.OrdinalIgnoreCase))
                                {
                                    (inFirstTxn ? victimSql : winnerSql).AppendLine(line.Trim());
                                    continue;
                                }
                            }

                            // This check runs for every line, inside or outside a transaction
                            // block. It only marks that a rollback was reported; the victim query
                            // text still comes from the first transaction block.
                            if (line.Contains("WE ROLL BACK TRANSACTION", StringComparison.OrdinalIgnoreCase))
                            {
                                item.VictimProcess = "(rolled back)";
                            }
                        }

                        item.VictimQuery = victimSql.Length > 0 ? victimSql.ToString().Trim() : "(not captured in InnoDB log)";
                        item.WinnerQuery = winnerSql.Length > 0 ? winnerSql.ToString().Trim() : "(not captured in InnoDB log)";
                        result.Events.Add(item);
                        result.HasDetailedData = true;
                        // The InnoDB status holds only the latest deadlock, so at most one event
                        // is produced and the method returns right after adding it.
                        result.TotalCount = 1;
                        return;
                    }

                    // Reached when a status row exists but has no deadlock section.
                    // `HasDetailedData` keeps whatever value it had before the call.
                    result.PermissionNote = "No LATEST DETECTED DEADLOCK section in InnoDB status. The deadlock counter may reflect a historical event cleared after server restart.";
                }
            }
            catch (Exception ex)
            {
                result.HasDetailedData = false;
                result.PermissionNote = "Unable to read InnoDB status (" + ex.Message + "). Ensure the monitoring login has PROCESS privilege.";
            }
        }

        /// <summary>
        /// Returns a result even on failure. A missing server sets `Success` false, while query
        /// failures only set `ErrorMessage`, and any entries read before the failure stay in
        /// `Entries`.
        /// </summary>
        public async Task<ServerLogsResult> GetServerLogsAsync(long serverId)
        {
            var result = new ServerLogsResult();
            var srv = await GetServerInfoAsync(serverId);
            if (srv == null)
            {
                result.Success = false;
                result.ErrorMessage = "Server not found.";
                return result;
            }

            result.ServerName = srv.FriendlyName;
            result.EngineType = srv.EngineType;

            if (string.Equals(srv.EngineType, "sqlserver", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(srv.EngineType, "mssql", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string cs = BuildSqlServerCs(srv, 5);
                    using var cn = new SqlConnection(cs);
                    await cn.OpenAsync();

                    // `xp_readerrorlog` with arguments 0 and 1 reads the current SQL Server error
                    // log. Its rows are staged in a temp table so they can be filtered and sorted:
                    // the 60 newest entries, minus known startup boilerplate. The temp table is
                    // dropped in the same batch.
                    string sql = @"
                    CREATE TABLE #errlog (LogDate DATETIME, ProcessInfo VARCHAR(50), [Text] NVARCHAR(MAX));
                    INSERT INTO #errlog EXEC xp_readerrorlog 0, 1;
                    SELECT TOP 60 
                        LogDate, 
                        ProcessInfo, 
                        [Text]
                    FROM #errlog
                    WHERE [Text] NOT LIKE '%Logging SQL Server messages in file%'
                      AND [Text] NOT LIKE '%Registry startup parameters%'
                      AND [Text] NOT LIKE '%This is an informational message%'
                      AND [Text] NOT LIKE '%All rights reserved.%'
                      AND [Text] NOT LIKE '%Microsoft Corporation%'
                    ORDER BY LogDate DESC;
                    DROP TABLE #errlog;";

                    using var cmd = new SqlCommand(sql, cn);
                    cmd.CommandTimeout = 5;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                    {
                        // A NULL log date falls back to the current UTC time, so the row still
                        // sorts and formats.
                        var dt = rdr["LogDate"] != DBNull.Value ? Convert.ToDateTime(rdr["LogDate"]) : DateTime.UtcNow;
                        var procInfo = rdr["ProcessInfo"] as string ?? "";
                        var msg = rdr["Text"] as string ?? "";
                        var severity = "Info";
                        // Order matters here. "Login failed" is tested before the general error
                        // words because it also contains "failed"; otherwise "Login failed for
                        // user" would be classed as Error. Messages matching nothing stay "Info".
                        if (msg.Contains("Login failed", StringComparison.OrdinalIgnoreCase))
                        {
                            severity = "Login Failed";
                        }
                        else if (msg.Contains("Error:", StringComparison.OrdinalIgnoreCase) ||
                                 msg.Contains("severity:", StringComparison.OrdinalIgnoreCase) ||
                                 msg.Contains("deadlock", StringComparison.OrdinalIgnoreCase) ||
                                 msg.Contains("fatal", StringComparison.OrdinalIgnoreCase) ||
                                 msg.Contains("corruption", StringComparison.OrdinalIgnoreCase) ||
                                 msg.Contains("failed", StringComparison.OrdinalIgnoreCase))
                        {
                            severity = "Error";
                        }
                        else if (msg.Contains("warning", StringComparison.OrdinalIgnoreCase) ||
                                 msg.Contains("warn", StringComparison.OrdinalIgnoreCase))
                        {
                            severity = "Warning";
                        }

                        result.Entries.Add(new ServerLogEntryItem
                        {
                            LogDate = dt,
                            LogDateText = dt.ToString("yyyy-MM-dd HH:mm:ss"),
                            ProcessInfo = procInfo,
                            Severity = severity,
                            Message = msg
                        });
                    }
                    result.TotalCount = result.Entries.Count;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to retrieve SQL Server error log for {Server}", srv.HostName);
                    result.ErrorMessage = "Failed to read ERRORLOG: " + ex.Message + ". Ensure SQLPlanner login has ALTER SETTINGS or sysadmin role.";
                }
            }
            else if (string.Equals(srv.EngineType, "postgresql", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(srv.EngineType, "postgres", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string cs = BuildPostgresCs(srv, 4);
                    using var cn = new NpgsqlConnection(cs);
                    await cn.OpenAsync();

                    // Query pg_stat_activity for current connection activity and states as PG diagnostic log stream
                    string sql = @"
                    SELECT 
                        now() AS log_time,
                        pid::text AS proc_info,
                        'DB: ' || coalesce(datname, 'none') || ' | User: ' || coalesce(usename, 'none') || ' | State: ' || coalesce(state, 'unknown') || ' | ' || coalesce(left(query, 120), '') AS msg
                    FROM pg_stat_activity
                    WHERE pid <> pg_backend_pid()
                    ORDER BY query_start DESC NULLS LAST LIMIT 30;";

                    using var cmd = new NpgsqlCommand(sql, cn);
                    cmd.CommandTimeout = 3;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                    {
                        result.Entries.Add(new ServerLogEntryItem
                        {
                            LogDate = Convert.ToDateTime(rdr["log_time"]),
                            LogDateText = Convert.ToDateTime(rdr["log_time"]).ToString("yyyy-MM-dd HH:mm:ss"),
                            ProcessInfo = rdr["proc_info"] as string ?? "postgres",
                            Severity = "Info",
                            Message = rdr["msg"] as string ?? ""
                        });
                    }
                    result.TotalCount = result.Entries.Count;
                }
                catch (Exception ex)
                {
                    // Unlike the SQL Server branch, this failure is not written to the logger; it
                    // only appears in `ErrorMessage`.
                    result.ErrorMessage = "Failed to query PostgreSQL activity logs: " + ex.Message;
                }
            }
            else
            {
                // Every engine other than the SQL Server and PostgreSQL spellings, MySQL included,
                // gets this single informational entry and a count of 1.
                result.Entries.Add(new ServerLogEntryItem
                {
                    LogDate = DateTime.UtcNow,
                    LogDateText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    ProcessInfo = srv.EngineType,
                    Severity = "Info",
                    Message = $"Diagnostic logs for {srv.EngineType} are managed through platform audit mechanisms."
                });
                result.TotalCount = 1;
            }

            return result;
        }

        // ==========================================
        // HELPER UTILITIES
        // ==========================================

        private static bool IsSafeSelectQuery(string qText)
        {
            // Null, empty or blank text is rejected before trimming.
            if (string.IsNullOrWhiteSpace(qText)) return false;
            string clean = qText.Trim().ToUpperInvariant();
            // A pure prefix test on the upper-cased text. For example, "  with cte as (...)"
            // passes, but text that begins with a comment or an opening parenthesis returns false.
            return clean.StartsWith("SELECT") || clean.StartsWith("WITH");
        }

        private static string BuildTreeJson(QueryPlanAdvisor.PlanNode root)
        {
            // JSON-serializable graph tree mapped to QueryPlanAdvisor.PlanNode model
            return JsonSerializer.Serialize(NodeToDict(root), TreeJsonOptions);
        }
 
        /// <summary>
        /// Recurses depth-first, building the children before the parent's dictionary. Null strings
        /// become "", and "children" is always present, empty for leaf nodes, so consumers never
        /// meet a missing key.
        /// </summary>
        private static Dictionary<string, object?> NodeToDict(QueryPlanAdvisor.PlanNode n)
        {
            var children = new List<object?>();
            foreach (var c in n.Children) children.Add(NodeToDict(c));
            return new Dictionary<string, object?>
            {
                ["op"] = n.Op ?? "",
                ["obj"] = n.Obj ?? "",
                ["rows"] = n.Rows,
                ["cost"] = n.CostPct,
                ["scan"] = n.IsScan,
                ["seek"] = n.IsSeek,
                ["detail"] = n.Detail ?? "",
                ["children"] = children
            };
        }

        private static string ResourceBars(QueryPlanAdvisor.ResProfile r)
        {
            var sb = new StringBuilder();
            // IO is appended before CPU, so the rows always render in that order.
            sb.Append(Bar("IO", "adv-bar-io", r.IoPct));
            sb.Append(Bar("CPU", "adv-bar-cpu", r.CpuPct));
            return sb.ToString();
        }

        private static string Bar(string label, string cls, int pct)
        {
            // Clamps the percentage to the 0–100 range so the fill width stays within the track.
            // For example, 130 renders as 100% and -5 as 0%.
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            // `label` and `cls` are inserted into the markup exactly as given.
            return $"<div class=\"adv-bar-row\"><span class=\"adv-bar-lbl\">{label}</span><span class=\"adv-bar-track\"><span class=\"adv-bar-fill {cls}\" style=\"width:{pct}%;\"></span></span><span class=\"adv-bar-val\">{pct}%</span></div>";
        }

        private static string ResourcePills(QueryPlanAdvisor.ResProfile r)
        {
            var sb = new StringBuilder();
            // Each pill appears only when its condition holds, so a profile with no data yields an
            // empty string. The cost is rounded to three decimals and formatted with the current
            // culture, because interpolation uses it.
            if (r.HasCost) sb.Append($"<span class=\"pill\">Est. cost {Math.Round(r.EstCost, 3)}</span>");
            if (r.Dop > 1) sb.Append($"<span class=\"pill\">DOP {r.Dop}</span>");
            if (r.LogicalReads > 0) sb.Append($"<span class=\"pill\">Logical reads {r.LogicalReads}</span>");
            if (r.EstRows > 0) sb.Append($"<span class=\"pill\">Est. rows {FmtRows(r.EstRows)}</span>");
            if (r.MemPct > 0) sb.Append("<span class=\"pill\">Memory grant used</span>");
            return sb.ToString();
        }

        private static string FmtRows(double d)
        {
            // Thresholds are checked before rounding. So 999,960 is at least 1,000 and gives
            // 999.96, rounded to 1000, shown as "1000K" rather than "1M". Similarly, 1,234,567
            // becomes "1.2M".
            if (d >= 1_000_000) return (Math.Round(d / 1_000_000, 1)).ToString(CultureInfo.InvariantCulture) + "M";
            if (d >= 1_000) return (Math.Round(d / 1_000, 1)).ToString(CultureInfo.InvariantCulture) + "K";
            // Invariant culture keeps the decimal separator a dot whatever the server locale.
            return Math.Round(d, 0).ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatRelativeTime(DateTime dt)
        {
            // A time of Unspecified kind is treated as local time by `ToUniversalTime`. A future
            // time gives a negative difference and falls into "Just now".
            var diff = DateTime.UtcNow - dt.ToUniversalTime();
            if (diff.TotalSeconds < 60) return "Just now";
            // Whole units are truncated, not rounded. For example, 90 minutes is past the minute
            // check and shows as "1h ago".
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
            // Seven days or older shows the absolute time, formatted from `dt` as passed in, not
            // converted to UTC.
            return dt.ToString("yyyy-MM-dd HH:mm");
        }

        private static bool IsLocalHost(string hostName)
        {
            // A blank host name is treated as local.
            if (string.IsNullOrWhiteSpace(hostName)) return true;
            
            string host = hostName.Trim();
            // The suffixes are stripped in sequence. For example, "localhost\SQLEXPRESS,1433"
            // loses ",1433" and then "\SQLEXPRESS", leaving "localhost".
            if (host.Contains(',')) host = host.Split(',')[0].Trim(); // Handle port suffixes like 127.0.0.1,1433
            // The colon split is skipped when the whole text parses as an IP address, so "::1" is
            // not cut down to an empty string.
            if (host.Contains(':') && !IPAddress.TryParse(host, out _)) host = host.Split(':')[0].Trim();  // Handle port suffixes like localhost:5432
            if (host.Contains('\\')) host = host.Split('\\')[0].Trim(); // Handle instances like localhost\SQLEXPRESS
            if (host.Contains('/')) host = host.Split('/')[0].Trim();  // Handle unix socket paths fallback

            // Cheap name checks run first, so the common local spellings return without any DNS
            // call.
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("::1", StringComparison.OrdinalIgnoreCase) ||
                host.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                string localHostName = Dns.GetHostName();
                if (host.Equals(localHostName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Only literal IP addresses get the loopback and local-address checks. A
                // remote-looking host name is never resolved, so it returns false unless it equals
                // the local DNS host name.
                if (IPAddress.TryParse(host, out var targetIp))
                {
                    if (IPAddress.IsLoopback(targetIp))
                    {
                        return true;
                    }

                    // This is a blocking DNS lookup of this machine's own name. A match with any
                    // of its addresses counts as local.
                    var localIps = Dns.GetHostEntry(localHostName);
                    if (localIps.AddressList.Any(ip => ip.Equals(targetIp)))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Resolution failures default to treating as remote
            }

            return false;
        }

        // Populates host-level drive disk storage statistics directly from OS file system
        private static void PopulateHostDrives(SlowMetricsPayload payload)
        {
            try
            {
                // Existing entry names are gathered case-insensitively, so a drive already
                // reported under the same label is not appended twice.
                var existingDrives = new HashSet<string>(payload.StorageHealth.Select(s => (s.DriveOrName ?? "").ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Drives that are not ready are skipped, as are non-fixed ones such as
                    // removable and network drives.
                    if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                    {
                        // For example, "C:\" becomes "Drive C:", "/" becomes "Mount / (root)", and
                        // "/data" becomes "Mount /data".
                        string driveLabel = drive.Name.StartsWith("/") 
                            ? (drive.Name == "/" ? "Mount / (root)" : "Mount " + drive.Name) 
                            : "Drive " + drive.Name.TrimEnd('\\');
                        
                        if (existingDrives.Add(driveLabel.ToUpperInvariant()))
                        {
                            double totalGb = Math.Round(drive.TotalSize / (1024.0 * 1024.0 * 1024.0), 1);
                            double freeGb = Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 1);
                            // Used space and percentage come from the already rounded values. For
                            // example, a 500.0 GB drive with 120.25 GB free shows 120.3 free,
                            // 379.7 used and 75.9%.
                            double usedGb = Math.Round(totalGb - freeGb, 1);
                            // A zero total reports 0% instead of dividing by zero.
                            double pctUsed = totalGb > 0 ? Math.Round((usedGb / totalGb) * 100.0, 1) : 0.0;
                            
                            payload.StorageHealth.Add(new StorageVolumeItem
                            {
                                DriveOrName = driveLabel,
                                TotalGB = totalGb,
                                FreeGB = freeGb,
                                UsedGB = usedGb,
                                PctUsed = pctUsed
                            });
                        }
                    }
                }
            }
            catch { /* Fallback silent */ }
        }
    }
}
