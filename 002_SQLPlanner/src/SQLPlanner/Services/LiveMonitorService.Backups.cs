/*
 * Gathers per-database backup recency and recovery-point status from SQL Server, Oracle,
 * PostgreSQL and MySQL servers, and collects SQL Server deadlock history for the same monitor
 * service. Each backup method opens its own connection from a ServerDbInfo and reads catalog or
 * system views. It turns timestamps into ages (days since the full backup, minutes since the log
 * backup), grades them as OK, WARNING or CRITICAL, and returns a list of MissingBackupDetailItem.
 * Any failure is logged, and the method returns the items added before it. The PostgreSQL path can
 * consult local pgAdmin history through GetPgAdminBackups. GetDeadlockDetailsAsync resolves the
 * server first and then dispatches by engine type to a filler that writes into a shared
 * DeadlockDetailsResult.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Returns one item per database in sys.databases except tempdb, or an empty or partial
        /// list when connecting or reading fails, since the catch only logs. The thresholds depend
        /// on the recovery model: SIMPLE is graded on the full backup's age in days, and any other
        /// model on the newest log backup in minutes against a 15-minute target. Ages are measured
        /// against the local clock of this process via DateTime.Now.
        /// </summary>
        private async Task<List<MissingBackupDetailItem>> QueryMssqlBackupsDirectAsync(ServerDbInfo srv)
        {
            var list = new List<MissingBackupDetailItem>();
            try
            {
                // Each call opens and disposes its own connection, so nothing is shared between
                // servers or between calls.
                string cs = BuildSqlServerCs(srv, 5);
                using var cn = new Microsoft.Data.SqlClient.SqlConnection(cs);
                await cn.OpenAsync();

                string backupQuery = @"
                    SELECT 
                        d.name AS database_name, 
                        d.recovery_model_desc,
                        d.state_desc,
                        (SELECT TOP 1 b.backup_finish_date FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type = 'D' ORDER BY b.backup_finish_date DESC) AS last_full,
                        (SELECT TOP 1 b.backup_finish_date FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type = 'L' ORDER BY b.backup_finish_date DESC) AS last_log,
                        (SELECT TOP 1 b.backup_finish_date FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type = 'I' ORDER BY b.backup_finish_date DESC) AS last_diff,
                        (SELECT TOP 1 b.type FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type IN ('D', 'L', 'I') ORDER BY b.backup_finish_date DESC) AS last_type,
                        ISNULL((SELECT TOP 1 m.physical_device_name FROM msdb.dbo.backupmediafamily m JOIN msdb.dbo.backupset b ON m.media_set_id = b.media_set_id WHERE b.database_name = d.name ORDER BY b.backup_finish_date DESC), '') AS backup_path
                    FROM sys.databases d
                    WHERE d.name NOT IN ('tempdb')
                    ORDER BY d.name;";

                // A timeout raises an exception that lands in the catch below, so the method
                // returns only the items added before it.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(backupQuery, cn) { CommandTimeout = 5 };
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Null or non-string columns fall back to defaults, so a missing recovery
                    // model is treated as FULL and a missing state as ONLINE.
                    string dbName = rdr["database_name"] as string ?? "unknown";
                    string recModel = rdr["recovery_model_desc"] as string ?? "FULL";
                    string stateDesc = rdr["state_desc"] as string ?? "ONLINE";
                    string backupPath = rdr["backup_path"] as string ?? "";

                    // Any state whose text contains OFFLINE is reported as SKIPPED without age
                    // grading. Its log fields read OFFLINE only under the FULL model and N/A
                    // otherwise.
                    if (stateDesc.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(new MissingBackupDetailItem
                        {
                            DatabaseName = dbName,
                            RecoveryModel = recModel,
                            StateDesc = stateDesc,
                            LastFullBackupText = "OFFLINE",
                            FullAge = "Database Offline",
                            LastLogBackupText = recModel == "FULL" ? "OFFLINE" : "N/A",
                            LogAge = recModel == "FULL" ? "Database Offline" : "N/A",
                            RpoStatus = "OFFLINE",
                            Status = "SKIPPED",
                            RiskAssessment = $"Database '{dbName}' is in an {stateDesc} state. Backup checks skipped."
                        });
                        // Skips the date parsing, file fallback and RPO grading below for this
                        // row.
                        continue;
                    }

                    // DBNull marks a database with no backup of that type. Those dates stay null
                    // and later become -1 ages, which the grading treats as never.
                    DateTime? lastFull = rdr["last_full"] != DBNull.Value ? Convert.ToDateTime(rdr["last_full"]) : null;
                    DateTime? lastLog = rdr["last_log"] != DBNull.Value ? Convert.ToDateTime(rdr["last_log"]) : null;
                    DateTime? lastDiff = rdr["last_diff"] != DBNull.Value ? Convert.ToDateTime(rdr["last_diff"]) : null;
                    string? lastTypeCode = rdr["last_type"] as string;
                    // Maps the newest backup's type code to a label; an unknown or null code gives
                    // an empty label, which later defaults to Full.
                    string lastTypeDesc = lastTypeCode == "D" ? "Full" : (lastTypeCode == "L" ? "Log" : (lastTypeCode == "I" ? "Differential" : ""));

                    // -1 is the sentinel for no backup, and every check below compares against 0
                    // rather than testing for null. Example: a full backup finished 36 hours ago
                    // gives daysFull 1.5.
                    double daysFull = lastFull.HasValue ? (DateTime.Now - lastFull.Value).TotalDays : -1.0;
                    double minLog = lastLog.HasValue ? (DateTime.Now - lastLog.Value).TotalMinutes : -1.0;
                    // When msdb has no full backup, the newest file in the folder of the last
                    // recorded backup device, searched recursively, stands in for it.
                    if (daysFull < 0)
                    {
                        // A backup path with no directory part, or a folder that does not exist as
                        // seen from this process, skips the fallback and the database stays at
                        // never.
                        var backupDir = System.IO.Path.GetDirectoryName(backupPath);
                        if (!string.IsNullOrEmpty(backupDir) && System.IO.Directory.Exists(backupDir))
                        {
                            // Files of every extension count, ordered by newest LastWriteTime;
                            // only the single newest file is used.
                            var latestFile = System.IO.Directory.GetFiles(backupDir, "*.*", System.IO.SearchOption.AllDirectories)
                                .Select(f => new System.IO.FileInfo(f))
                                .OrderByDescending(f => f.LastWriteTime)
                                .FirstOrDefault();

                            if (latestFile != null)
                            {
                                daysFull = (DateTime.Now - latestFile.LastWriteTime).TotalDays;
                                lastFull = latestFile.LastWriteTime;
                                // .bak, .trn and .dif map to Full, Log and Differential, and any
                                // other extension is labelled Full. In every case the file's write
                                // time becomes lastFull and sets daysFull.
                                lastTypeDesc = latestFile.Extension.Equals(".bak", StringComparison.OrdinalIgnoreCase) ? "Full" :
                                               latestFile.Extension.Equals(".trn", StringComparison.OrdinalIgnoreCase) ? "Log" :
                                               latestFile.Extension.Equals(".dif", StringComparison.OrdinalIgnoreCase) ? "Differential" : "Full";
                            }
                        }
                    }

                    // The bracketed label names the type of the newest backup, which may differ
                    // from the full backup whose date follows it; for example, [Log] appears when
                    // a log backup was the latest.
                    string lastTypeStr = !string.IsNullOrEmpty(lastTypeDesc) ? lastTypeDesc : "Full";
                    string fullDateText = lastFull.HasValue ? $"[{lastTypeStr}] " + lastFull.Value.ToString("yyyy-MM-dd HH:mm:ss") : "NEVER";
                    // Days are shown to one decimal, e.g. 1.5d ago, or NEVER when neither msdb nor
                    // the file fallback found a date.
                    string fullAge = lastFull.HasValue ? $"{daysFull:F1}d ago" : "NEVER";

                    // Without any log backup, the text depends on whether a differential exists,
                    // not on the recovery model read above: NO LOGS when there is one, N/A
                    // (Simple) when there is none.
                    string logDateText = lastLog.HasValue ? "[Log] " + lastLog.Value.ToString("yyyy-MM-dd HH:mm:ss") : (lastDiff.HasValue ? "NO LOGS" : "N/A (Simple)");
                    // Minutes are rounded to whole numbers, e.g. 45m ago.
                    string logAge = lastLog.HasValue ? $"{minLog:F0}m ago" : (lastDiff.HasValue ? "Missing Logs" : "Simple Mode");

                    string rpoStatus = "OK";
                    double hoursOverdue = 0;

                    // SIMPLE grading is in days. Never is CRITICAL with the 9999 sentinel in
                    // hoursOverdue, over 1 day is CRITICAL, and over 0.8 days (19.2 hours) is
                    // WARNING. Anything newer stays OK, because rpoStatus starts as OK.
                    if (recModel.Equals("SIMPLE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (daysFull < 0)
                        {
                            rpoStatus = "CRITICAL";
                            fullAge = "NEVER";
                            hoursOverdue = 9999;
                        }
                        else if (daysFull > 1.0)
                        {
                            // Overdue hours count from the one-day mark: daysFull 1.5 gives (1.5 -
                            // 1.0) * 24 = 12.0.
                            rpoStatus = "CRITICAL";
                            hoursOverdue = Math.Round((daysFull - 1.0) * 24.0, 1);
                        }
                        else if (daysFull > 0.8)
                        {
                            rpoStatus = "WARNING";
                        }
                        else if (daysFull > 5.0 / (24.0 * 60.0))
                        {
                            // The 5.0 / (24 * 60) bound is five minutes expressed in days; both
                            // this branch and the fall-through leave the status at OK.
                            rpoStatus = "OK";
                        }
                    }
                    else // FULL or BULK_LOGGED — RPO threshold: 15 minutes
                    {
                        // The database is CRITICAL outright only when it has neither a full nor a
                        // log backup; having either one moves grading to the minutes check.
                        if (daysFull < 0 && minLog < 0)
                        {
                            rpoStatus = "CRITICAL";
                            fullAge = "NEVER";
                            hoursOverdue = 9999;
                        }
                        else
                        {
                            // The newest log backup's age is used when present. Otherwise the full
                            // backup's age is converted to minutes, so a database whose only
                            // backup is a full from 2 days ago gets 2880 minutes and is CRITICAL.
                            double effectiveMin = (minLog >= 0) ? minLog : (daysFull * 24.0 * 60.0);

                            if (effectiveMin > 15.0)
                            {
                                rpoStatus = "CRITICAL";
                                // Hours overdue count past the 15-minute target: a log backup 75
                                // minutes old gives (75 - 15) / 60 = 1.0.
                                hoursOverdue = Math.Round((effectiveMin - 15.0) / 60.0, 1);
                            }
                            else if (effectiveMin > 12.0)
                            {
                                // More than 12 and up to 15 minutes is WARNING; 12 minutes or less
                                // stays OK from the initial value.
                                rpoStatus = "WARNING";
                            }
                            else if (effectiveMin > 5.0)
                            {
                                rpoStatus = "OK";
                            }
                        }
                    }

                    // Status mirrors RpoStatus; in this method RiskAssessment is set only for
                    // offline databases.
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = dbName,
                        RecoveryModel = recModel,
                        StateDesc = stateDesc,
                        LastFullBackupDate = lastFull,
                        LastFullBackupText = fullDateText,
                        DaysSinceFullBackup = daysFull,
                        FullAge = fullAge,
                        LastLogBackupDate = lastLog,
                        LastLogBackupText = logDateText,
                        MinutesSinceLogBackup = minLog,
                        LogAge = logAge,
                        HoursOverdue = hoursOverdue,
                        RpoStatus = rpoStatus,
                        Status = rpoStatus
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged with the host name and swallowed, so callers receive the items
                // built before the failure, possibly none.
                _logger.LogError(ex, "Failed to query MSSQL backups directly for {Server}", srv.HostName);
            }
            return list;
        }

        /// <summary>
        /// Reads one database per connection, so the list holds at most one item. Grading follows
        /// the SQL Server rules: NOARCHIVELOG takes the role of SIMPLE, and ARCHIVELOG is graded on
        /// the newest archived log that has been backed up.
        /// </summary>
        private async Task<List<MissingBackupDetailItem>> QueryOracleBackupsDirectAsync(ServerDbInfo srv)
        {
            var list = new List<MissingBackupDetailItem>();
            try
            {
                // Builds a TCP connect descriptor from the host, port and service name; a port
                // that does not parse as a positive integer falls back to 1521.
                string dsn = $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={srv.HostName})(PORT={(int.TryParse(srv.Port, out var oraPort) && oraPort > 0 ? oraPort : 1521)}))(CONNECT_DATA=(SERVICE_NAME={srv.ConnectionDatabase}))";
                // DbConnectionStringBuilder quotes values that contain separators such as ; or =,
                // and null credentials become empty strings.
                string cs = new DbConnectionStringBuilder { ["User Id"] = srv.UserName ?? "", ["Password"] = srv.DecryptedPassword ?? "", ["Data Source"] = dsn, ["Connection Timeout"] = 5 }.ConnectionString;

                using var cn = new Oracle.ManagedDataAccess.Client.OracleConnection(cs);
                await cn.OpenAsync();

                // Datafile backup sets with no incremental level or level 0 count toward last_ts; levels
                // above 0 count toward last_ti. An archived log counts only once it has itself
                // been backed up (backup_count > 0).
                string backupQuery = @"
                    SELECT 
                        (SELECT status FROM v$instance) AS inst_status,
                        (SELECT log_mode FROM v$database) AS log_mode,
                        d.name AS database_name,
                        (SELECT MAX(c.completion_time) FROM v$backup_set c 
                         WHERE c.backup_type IN ('D', 'I') AND (c.incremental_level IS NULL OR c.incremental_level = 0)
                           AND EXISTS (SELECT 1 FROM v$backup_datafile f WHERE f.set_stamp = c.set_stamp AND f.set_count = c.set_count AND f.file# > 0)) AS last_ts,
                        (SELECT MAX(c.completion_time) FROM v$backup_set c 
                         WHERE c.incremental_level IS NOT NULL AND c.incremental_level > 0) AS last_ti,
                        (SELECT MAX(a.completion_time) FROM v$archived_log a 
                         WHERE a.backup_count > 0) AS last_log
                    FROM v$database d";

                // Only the first row is read, which matches a query built on the single row of
                // v$database.
                using var cmd = new Oracle.ManagedDataAccess.Client.OracleCommand(backupQuery, cn) { CommandTimeout = 5 };
                using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    // Null columns fall back to OPEN, ARCHIVELOG and ORCL, so a missing log mode
                    // is graded as ARCHIVELOG.
                    string instStatus = rdr["inst_status"] as string ?? "OPEN";
                    string logMode = rdr["log_mode"] as string ?? "ARCHIVELOG";
                    string dbName = rdr["database_name"] as string ?? "ORCL";

                    DateTime? lastFullTs = rdr["last_ts"] != DBNull.Value ? Convert.ToDateTime(rdr["last_ts"]) : null;
                    DateTime? lastFullTi = rdr["last_ti"] != DBNull.Value ? Convert.ToDateTime(rdr["last_ti"]) : null;
                    DateTime? lastArch = rdr["last_log"] != DBNull.Value ? Convert.ToDateTime(rdr["last_log"]) : null;

                    // A full or level-0 backup takes precedence; an incremental above level 0
                    // serves as the full date only when no full or level-0 backup exists.
                    DateTime? effectiveFull = lastFullTs ?? lastFullTi;
                    // Ages are measured against DateTime.Now, with -1 marking no backup or no
                    // backed-up archived log.
                    double daysFull = effectiveFull.HasValue ? (DateTime.Now - effectiveFull.Value).TotalDays : -1.0;
                    double minLog = lastArch.HasValue ? (DateTime.Now - lastArch.Value).TotalMinutes : -1.0;

                    string rpoStatus = "OK";
                    string fullAge = effectiveFull.HasValue ? $"{daysFull:F1}d ago" : "NEVER";
                    string logAge = lastArch.HasValue ? $"{minLog:F0}m ago" : "NEVER";
                    double hoursOverdue = 0;

                    // NOARCHIVELOG uses the same day-based thresholds as SIMPLE in the SQL Server
                    // method; for example, 1.5 days gives CRITICAL with 12.0 hours overdue.
                    if (logMode.Equals("NOARCHIVELOG", StringComparison.OrdinalIgnoreCase))
                    {
                        if (daysFull < 0)
                        {
                            rpoStatus = "CRITICAL";
                            fullAge = "NEVER";
                            logAge = "N/A";
                            hoursOverdue = 9999;
                        }
                        else if (daysFull > 1.0)
                        {
                            rpoStatus = "CRITICAL";
                            hoursOverdue = Math.Round((daysFull - 1.0) * 24.0, 1);
                        }
                        else if (daysFull > 0.8)
                        {
                            rpoStatus = "WARNING";
                        }
                        else if (daysFull > 5.0 / (24.0 * 60.0))
                        {
                            rpoStatus = "OK";
                        }
                    }
                    else // ARCHIVELOG
                    {
                        // ARCHIVELOG is CRITICAL outright only when there is neither a datafile
                        // backup nor a backed-up archived log.
                        if (daysFull < 0 && minLog < 0)
                        {
                            rpoStatus = "CRITICAL";
                            fullAge = "NEVER";
                            logAge = "NEVER";
                            hoursOverdue = 9999;
                        }
                        else
                        {
                            // The archived log's age is preferred. Without one, the full backup's
                            // age in minutes is compared with the 15-minute target, so a backup
                            // 135 minutes old with no archived log is CRITICAL with (135 - 15) /
                            // 60 = 2.0 hours overdue.
                            double effectiveMin = (minLog >= 0) ? minLog : (daysFull * 24.0 * 60.0);

                            if (effectiveMin > 15.0)
                            {
                                rpoStatus = "CRITICAL";
                                hoursOverdue = Math.Round((effectiveMin - 15.0) / 60.0, 1);
                            }
                            else if (effectiveMin > 12.0)
                            {
                                rpoStatus = "WARNING";
                            }
                            else if (effectiveMin > 5.0)
                            {
                                rpoStatus = "OK";
                            }
                        }
                    }

                    // Summarises both datafile backup kinds as month-day hour:minute. Both present
                    // shows TS and TI, one present shows only that one, and neither shows NEVER.
                    string rmanDesc = lastFullTs.HasValue && lastFullTi.HasValue
                        ? $"TS {lastFullTs:MM-dd HH:mm} / TI {lastFullTi:MM-dd HH:mm}"
                        : (lastFullTs.HasValue ? $"TS {lastFullTs:MM-dd HH:mm}" : (lastFullTi.HasValue ? $"TI {lastFullTi:MM-dd HH:mm}" : "NEVER"));

                    // NO LOGS appears only when the mode reads ARCHIVELOG, ignoring case; any
                    // other mode with no archived log shows N/A (NoArchiveLog).
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = dbName,
                        RecoveryModel = logMode,
                        StateDesc = instStatus,
                        LastFullBackupDate = effectiveFull,
                        LastFullBackupText = rmanDesc,
                        DaysSinceFullBackup = daysFull,
                        FullAge = fullAge,
                        LastLogBackupDate = lastArch,
                        LastLogBackupText = lastArch.HasValue ? "[Arch Log] " + lastArch.Value.ToString("yyyy-MM-dd HH:mm:ss") : (logMode.Equals("ARCHIVELOG", StringComparison.OrdinalIgnoreCase) ? "NO LOGS" : "N/A (NoArchiveLog)"),
                        MinutesSinceLogBackup = minLog,
                        LogAge = logAge,
                        HoursOverdue = hoursOverdue,
                        RpoStatus = rpoStatus,
                        Status = rpoStatus
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed; because only one row is read, the list is
                // either empty or holds that one item.
                _logger.LogError(ex, "Failed to query Oracle backups directly for {Server}", srv.HostName);
            }
            return list;
        }

        /// <summary>
        /// Builds a map from database name to the newest successful pg_dump run recorded in local
        /// pgAdmin 4 SQLite stores. Each entry holds the completion time in UTC and the --file
        /// value, which is empty when absent. Names compare case-insensitively. Errors, per file or
        /// overall, are swallowed, so the result is empty rather than an exception when nothing can
        /// be read.
        /// </summary>
        private static Dictionary<string, (DateTime CompleteTime, string Arguments)> GetPgAdminBackups()
        {
            var pgDumpHistory = new Dictionary<string, (DateTime CompleteTime, string Arguments)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var candidatePaths = new List<string>();
                var appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // The roaming app-data path and the profile-based roaming path can be the same
                // file; reading it twice adds nothing, because existing names are kept.
                if (!string.IsNullOrEmpty(appDataRoaming))
                    candidatePaths.Add(System.IO.Path.Combine(appDataRoaming, "pgadmin", "pgadmin4.db"));
                if (!string.IsNullOrEmpty(appDataLocal))
                    candidatePaths.Add(System.IO.Path.Combine(appDataLocal, "pgadmin", "pgadmin4.db"));
                if (!string.IsNullOrEmpty(userProfile))
                    candidatePaths.Add(System.IO.Path.Combine(userProfile, "AppData", "Roaming", "pgadmin", "pgadmin4.db"));

                try
                {
                    // Also probes each profile folder under C:\Users and adds paths not already
                    // listed; a failure to enumerate that folder is ignored by the empty catch.
                    var usersDir = new System.IO.DirectoryInfo(@"C:\Users");
                    if (usersDir.Exists)
                    {
                        foreach (var userDir in usersDir.GetDirectories())
                        {
                            var path = System.IO.Path.Combine(userDir.FullName, "AppData", "Roaming", "pgadmin", "pgadmin4.db");
                            if (!candidatePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                                candidatePaths.Add(path);
                        }
                    }
                }
                catch { }

                // Order matters: when a database appears in several stores, the first store in
                // candidatePaths wins, because later rows never overwrite an existing name.
                foreach (var dbPath in candidatePaths)
                {
                    if (System.IO.File.Exists(dbPath))
                    {
                        try
                        {
                            // The store is opened read-only and without pooling, so it is not
                            // written to and the connection is fully closed when it is disposed.
                            var csb = new SqliteConnectionStringBuilder
                            {
                                DataSource = dbPath,
                                Mode = SqliteOpenMode.ReadOnly,
                                Pooling = false
                            };

                            using var sqlite = new SqliteConnection(csb.ConnectionString);
                            sqlite.Open();

                            using var sqliteCmd = sqlite.CreateCommand();
                            // Takes up to the 100 newest runs with exit code 0 whose command or
                            // arguments mention pg_dump. The newest-first order is what lets the
                            // first row per database stand as its latest backup.
                            sqliteCmd.CommandText = @"
                        SELECT arguments, end_time, exit_code 
                        FROM process 
                        WHERE (command LIKE '%pg_dump%' OR arguments LIKE '%pg_dump%')
                          AND exit_code = 0
                        ORDER BY end_time DESC LIMIT 100;";

                            using var sqliteRdr = sqliteCmd.ExecuteReader();
                            while (sqliteRdr.Read())
                            {
                                // Rows whose arguments or end_time are not text, or are blank, are
                                // skipped.
                                string args = sqliteRdr["arguments"] as string ?? "";
                                string endTimeStr = sqliteRdr["end_time"] as string ?? "";
                                if (string.IsNullOrWhiteSpace(args) || string.IsNullOrWhiteSpace(endTimeStr))
                                    continue;

                                // Robust parsing of time formats using InvariantCulture:
                                // "2026-05-26 14:09:30.335456+00:00", "2026-05-27 09:59:44.319474Z", "2026-05-28 00:44:46.985213"
                                string cleanTime = endTimeStr.Split('+')[0].Trim();
                                // Any offset after '+' is dropped and a trailing Z removed,
                                // leaving a bare timestamp that is parsed as UTC with the
                                // invariant culture. If that fails, a parse with the current
                                // culture is tried. Either way the result is marked as UTC.
                                if (cleanTime.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
                                    cleanTime = cleanTime.TrimEnd('Z');

                                if (DateTime.TryParse(cleanTime, System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime utcTime) ||
                                    DateTime.TryParse(cleanTime, out utcTime))
                                {
                                    utcTime = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);

                                    // Smart backup filename extraction from pg_dump command arguments:
                                    // Prefer --file argument value, else pick database name (last unquoted argument without '-' or '=' prefix)
                                    var tokens = args.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    // The arguments are split on commas into tokens, and each
                                    // token is trimmed of quotes and spaces before matching.
                                    string dbName = "";
                                    string backupFile = "";

                                    // The token after --file becomes the backup path; if --file
                                    // appears more than once, the last one wins.
                                    for (int i = 0; i < tokens.Length; i++)
                                    {
                                        string arg = tokens[i].Trim('"', '\'', ' ');
                                        if (arg.Equals("--file", StringComparison.OrdinalIgnoreCase) && i + 1 < tokens.Length)
                                        {
                                            backupFile = tokens[i + 1].Trim('"', '\'', ' ');
                                        }
                                    }

                                    // Scans from the end for the first token that does not start
                                    // with '-' and contains no '=', backslash or slash, and takes
                                    // it as the database name. Example: tokens --file,
                                    // C:\dumps\sales.dump, --format=c, sales give the file
                                    // C:\dumps\sales.dump and the name sales.
                                    for (int i = tokens.Length - 1; i >= 0; i--)
                                    {
                                        string arg = tokens[i].Trim('"', '\'', ' ');
                                        if (!arg.StartsWith("-") && !arg.Contains("=") && !arg.Contains("\\") && !arg.Contains("/"))
                                        {
                                            dbName = arg;
                                            break;
                                        }
                                    }

                                    // Rows with no usable name are dropped, and a name already
                                    // present keeps its earlier entry, which is the newer one.
                                    if (!string.IsNullOrEmpty(dbName) && !pgDumpHistory.ContainsKey(dbName))
                                    {
                                        pgDumpHistory[dbName] = (utcTime, backupFile);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // The map is returned even when empty, so callers cannot tell a missing store from an
            // unreadable one.
            return pgDumpHistory;
        }

        /// <summary>
        /// Lists every non-template database on the server and assigns each a backup method and an
        /// RPO status. Hosts whose name matches a cloud provider pattern get fixed OK descriptions
        /// without any backup lookup. Otherwise a matching pgAdmin pg_dump record, read only for
        /// local hosts via IsLocalHost and GetPgAdminBackups, is graded against a one-day limit.
        /// Failing that, the server-wide WAL archiver state decides between PITR and CRITICAL.
        /// </summary>
        private async Task<List<MissingBackupDetailItem>> QueryPostgresBackupsDirectAsync(ServerDbInfo srv)
        {
            var list = new List<MissingBackupDetailItem>();
            try
            {
                string cs = BuildPostgresCs(srv, 5, null);
                await using var cn = new Npgsql.NpgsqlConnection(cs);
                await cn.OpenAsync();

                // Cloud provider detection (AWS RDS, Azure Flexible Server, Google Cloud SQL)
                bool isRds = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
                bool isAz = srv.HostName.Contains(".postgres.database.azure.com", StringComparison.OrdinalIgnoreCase);
                // The provider checks are plain substring tests on the host name, so an address or
                // alias without these suffixes falls through to the local checks.
                bool isGcp = srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase);

                // Pre-load local pgAdmin 4 backup jobs (for local on-premises file systems)
                var pgAdminBackups = IsLocalHost(srv.HostName) ? GetPgAdminBackups() : new Dictionary<string, (DateTime CompleteTime, string Arguments)>(StringComparer.OrdinalIgnoreCase);

                // 1. Query native WAL archiving status
                string lastArchWal = "";
                // The archiver figures are read once per server and applied to every database
                // below, because pg_stat_archiver has a single row for the whole cluster.
                DateTime? lastArchTime = null;
                long archivedCount = 0;
                try
                {
                    // A failure here, such as a missing permission, leaves archivedCount at 0 and
                    // no time. Databases without a pgAdmin record then end up CRITICAL.
                    await using var aCmd = new Npgsql.NpgsqlCommand("SELECT archived_count, last_archived_wal, last_archived_time FROM pg_stat_archiver;", cn)
                    {
                        CommandTimeout = 3
                    };
                    await using var aRdr = await aCmd.ExecuteReaderAsync();
                    if (await aRdr.ReadAsync())
                    {
                        archivedCount = aRdr["archived_count"] != DBNull.Value ? Convert.ToInt64(aRdr["archived_count"]) : 0;
                        lastArchWal = aRdr["last_archived_wal"] as string ?? "";
                        if (aRdr["last_archived_time"] != DBNull.Value)
                            lastArchTime = Convert.ToDateTime(aRdr["last_archived_time"]);
                    }
                }
                catch { } // ignore if the login lacks pg_monitor access

                // Template databases are excluded. The archiver reader has already been disposed,
                // so the same connection can run this query.
                string dbQuery = "SELECT datname FROM pg_database WHERE datistemplate = false ORDER BY datname;";
                await using var cmd = new Npgsql.NpgsqlCommand(dbQuery, cn) { CommandTimeout = 4 };
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    string dbName = rdr["datname"] as string ?? "postgres";

                    // Each branch below assigns every one of these strings except backupFileName,
                    // which is used only inside the branches that set it. The cloud branches keep
                    // the -1 ages and the 0 overdue hours.
                    string rpoMethod, rpoStatus, fullBackupDesc, fullColor, backupFileName, logBackupDesc, logColor, riskAssessment;
                    DateTime? fullDate = null, logDate = null;
                    double daysSinceFull = -1.0, minSinceLog = -1.0, hoursOverdue = 0.0;

                    // The cloud branches report OK with descriptive text only; their dates stay
                    // null and their ages stay -1, so they carry no measured recency.
                    if (isRds)
                    {
                        rpoMethod = "WAL Streaming (AWS RDS)";
                        rpoStatus = "OK";
                        fullBackupDesc = "AWS RDS Automated Daily Snapshot";
                        fullColor = "< 24h";
                        logBackupDesc = "Continuous WAL Stream to S3";
                        logColor = "Continuous";
                        riskAssessment = "AWS RDS automated storage snapshots and continuous WAL streaming active with 1-35 day retention.";
                    }
                    else if (isAz)
                    {
                        rpoMethod = "WAL Archiving (Azure Flexible)";
                        rpoStatus = "OK";
                        fullBackupDesc = "Azure Automated Daily Backup";
                        fullColor = "< 24h";
                        logBackupDesc = "Continuous Azure WAL Backup";
                        logColor = "Continuous";
                        riskAssessment = "Azure Database for PostgreSQL automated backups active with Point-In-Time Restore (PITR).";
                    }
                    else if (isGcp)
                    {
                        rpoMethod = "WAL Archiving (Google Cloud SQL)";
                        rpoStatus = "OK";
                        fullBackupDesc = "Google Cloud SQL Daily Backup";
                        fullColor = "< 24h";
                        logBackupDesc = "Google Cloud WAL Log Retention";
                        logColor = "Continuous";
                        riskAssessment = "Google Cloud SQL automated backup and continuous transaction log archiving active.";
                    }
                    else if (pgAdminBackups.TryGetValue(dbName, out var backupInfo))
                    {
                        // CompleteTime is in UTC. It is shown in local time, while the ages are
                        // computed against UtcNow and clamped at zero, so a record stamped ahead
                        // of this machine's clock reads as age 0.
                        fullDate = backupInfo.CompleteTime.ToLocalTime();
                        daysSinceFull = Math.Max(0.0, (DateTime.UtcNow - backupInfo.CompleteTime).TotalDays);
                        minSinceLog = Math.Max(0.0, (DateTime.UtcNow - backupInfo.CompleteTime).TotalMinutes);
                        rpoMethod = "Logical Backup (pg_dump)";
                        fullBackupDesc = fullDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
                        // Only the file-name part of the --file value is shown; with no --file
                        // value, the label is pg_dump.dump.
                        backupFileName = !string.IsNullOrEmpty(backupInfo.Arguments) ? System.IO.Path.GetFileName(backupInfo.Arguments) : "pg_dump.dump";
                        logBackupDesc = backupFileName;
                        logColor = $"{minSinceLog:F0} min(s) ago";

                        // One day is the limit. Under 0.04 days (about 58 minutes) reads < 1h ago,
                        // and 0.5 days reads < 24h (12.0h ago). 1.5 days is CRITICAL with 12.0
                        // hours overdue.
                        if (daysSinceFull <= 1.0)
                        {
                            rpoStatus = "OK";
                            fullColor = daysSinceFull < 0.04 ? "< 1h ago" : $"< 24h ({daysSinceFull * 24.0:F1}h ago)";
                            riskAssessment = "Full database backup (" + backupFileName + ") completed successfully via pgAdmin within RPO threshold.";
                        }
                        else
                        {
                            rpoStatus = "CRITICAL";
                            fullColor = $"{daysSinceFull:F1}d ago";
                            hoursOverdue = Math.Round((daysSinceFull - 1.0) * 24.0, 1);
                            riskAssessment = "Database backup is overdue (" + fullColor + "). Check scheduled maintenance.";
                        }
                    }
                    else
                    {
                        // Check for active WAL archiving (indicates PITR capability)
                        bool isArchivingActive = archivedCount > 0 && (!string.IsNullOrEmpty(lastArchWal) || lastArchTime.HasValue);

                        // Archiving counts as active when anything has ever been archived and a
                        // WAL name or time is known. A time is required here because every age
                        // below is measured from it.
                        if (isArchivingActive && lastArchTime.HasValue)
                        {
                            rpoMethod = "WAL Archiving (PITR)";
                            // The last archived segment's time stands in for both the full and log
                            // dates. Example: a last archive 30 hours ago gives 1.25 days, which
                            // is a WARNING with (1.25 - 1.0) * 24 = 6.0 hours overdue; stale
                            // archiving is graded WARNING rather than CRITICAL.
                            daysSinceFull = Math.Max(0.0, (DateTime.UtcNow - lastArchTime.Value).TotalDays);
                            minSinceLog = Math.Max(0.0, (DateTime.UtcNow - lastArchTime.Value).TotalMinutes);

                            fullDate = lastArchTime.Value;
                            logDate = lastArchTime.Value;

                            fullBackupDesc = lastArchTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
                            backupFileName = !string.IsNullOrEmpty(lastArchWal) ? lastArchWal : "WAL Active";
                            logBackupDesc = backupFileName;
                            logColor = $"{minSinceLog:F0} min(s) ago";

                            if (daysSinceFull <= 1.0)
                            {
                                rpoStatus = "OK";
                                fullColor = $"< 24h ({daysSinceFull * 24.0:F1}h ago)";
                                riskAssessment = "Continuous WAL archiving active with Point-In-Time recovery capability.";
                            }
                            else
                            {
                                rpoStatus = "WARNING";
                                fullColor = $"{daysSinceFull:F1}d ago";
                                hoursOverdue = Math.Round((daysSinceFull - 1.0) * 24.0, 1);
                                riskAssessment = "WAL archiving active but last archive occurred " + fullColor + ". Check archive_command health.";
                            }
                        }
                        else
                        {
                            // With no cloud host, no pgAdmin record and no usable archiver data,
                            // the database is CRITICAL with the 9999 overdue sentinel, matching
                            // the never case of the other engines.
                            rpoMethod = "Standard (Local WAL)";
                            rpoStatus = "CRITICAL";
                            fullBackupDesc = "NEVER";
                            fullColor = "NEVER";
                            daysSinceFull = -1.0;
                            logBackupDesc = "N/A (Archiving Inactive)";
                            logColor = "NEVER";
                            hoursOverdue = 9999;
                            riskAssessment = "No database backup or WAL archiving detected. Point-in-time recovery is impossible; high risk of permanent data loss.";
                        }
                    }

                    // StateDesc is fixed at ONLINE for every item this method builds, and Status
                    // mirrors RpoStatus.
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = dbName, RecoveryModel = rpoMethod, StateDesc = "ONLINE",
                        LastFullBackupDate = fullDate, LastFullBackupText = fullBackupDesc,
                        DaysSinceFullBackup = daysSinceFull, FullAge = fullColor,
                        LastLogBackupDate = logDate, LastLogBackupText = logBackupDesc,
                        MinutesSinceLogBackup = minSinceLog, LogAge = logColor,
                        HoursOverdue = hoursOverdue, RpoStatus = rpoStatus, Status = rpoStatus,
                        RiskAssessment = riskAssessment
                    });
                }
            }
            catch (Exception ex)
            {
                // As with the other engines, failures are logged and the items built so far are
                // returned.
                _logger.LogError(ex, "Failed to query PostgreSQL backups directly for {Server}", srv.HostName);
            }
            return list;
        }

        /// <summary>
        /// Lists every user schema and grades each against server-wide facts gathered first. Those
        /// facts are whether binary logging is on, the current binlog file, and the newest backup
        /// recorded in mysql.backup_history or, failing that, a completed clone. Each probe
        /// swallows its own errors, so a missing table or privilege only leaves its value unset and
        /// the schema listing still runs.
        /// </summary>
        private async Task<List<MissingBackupDetailItem>> QueryMySqlBackupsDirectAsync(ServerDbInfo srv)
        {
            var list = new List<MissingBackupDetailItem>();
            try
            {
                string cs = BuildMySqlCs(srv, 5, null);
                await using var cn = new MySqlConnector.MySqlConnection(cs);
                await cn.OpenAsync();

                // Cloud provider detection (AWS RDS, Azure MySQL Flexible, Google Cloud SQL)
                bool isRds = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
                // Uses the same substring-based provider detection as the PostgreSQL path, with
                // the MySQL suffix for Azure.
                bool isAz = srv.HostName.Contains(".mysql.database.azure.com", StringComparison.OrdinalIgnoreCase);
                bool isGcp = srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase);

                // 1. Detect if binlog is active
                bool binlogOn = false;
                // currentBinlog stays empty unless log_bin reads ON or 1 and the status query
                // returns a row.
                string currentBinlog = "";
                try
                {
                    await using var bCmd = new MySqlConnector.MySqlCommand("SHOW VARIABLES LIKE 'log_bin';", cn) { CommandTimeout = 3 };
                    await using var bRdr = await bCmd.ExecuteReaderAsync();
                    if (await bRdr.ReadAsync())
                    {
                        string val = bRdr["Value"] as string ?? "";
                        // ON or 1 turns binlog on; any other value, a missing row or a failed
                        // query leaves it off.
                        binlogOn = val.Equals("ON", StringComparison.OrdinalIgnoreCase) || val == "1";
                    }
                }
                catch { }

                if (binlogOn)
                {
                    try
                    {
                        // The File column names the binlog currently being written; a null value
                        // is shown as binlog active.
                        await using var bCmd = new MySqlConnector.MySqlCommand("SHOW MASTER STATUS;", cn) { CommandTimeout = 3 };
                        await using var bRdr = await bCmd.ExecuteReaderAsync();
                        if (await bRdr.ReadAsync())
                        {
                            currentBinlog = bRdr["File"] as string ?? "binlog active";
                        }
                    }
                    catch { }
                }

                // 2. Query last native online backup (mysql.backup_history, else the Clone Plugin)
                DateTime? lastBackupDate = null;
                // Only the newest row counts. A row with a null end_time leaves lastBackupDate
                // null but still sets the type text, and a null type reads MEB Full.
                string backupTypeDesc = "";
                try
                {
                    await using var bCmd = new MySqlConnector.MySqlCommand(@"
                    SELECT end_time, backup_type 
                    FROM mysql.backup_history 
                    WHERE backup_type IN ('FULL', 'INCREMENTAL', 'DIFFERENTIAL') 
                    ORDER BY end_time DESC LIMIT 1;", cn) { CommandTimeout = 3 };
                    await using var bRdr = await bCmd.ExecuteReaderAsync();
                    if (await bRdr.ReadAsync())
                    {
                        if (bRdr["end_time"] != DBNull.Value)
                            lastBackupDate = Convert.ToDateTime(bRdr["end_time"]);
                        backupTypeDesc = bRdr["backup_type"] as string ?? "MEB Full";
                    }
                }
                catch { }

                // The clone status check runs only when backup_history gave no date, and a result
                // from it is labelled Clone Snapshot.
                if (lastBackupDate == null)
                {
                    try
                    {
                        // Clone Plugin check
                        await using var bCmd = new MySqlConnector.MySqlCommand(@"
                        SELECT end_time, 'Clone Physical' AS btype 
                        FROM performance_schema.clone_status 
                        WHERE state = 'Completed' 
                        ORDER BY end_time DESC LIMIT 1;", cn) { CommandTimeout = 3 };
                        await using var bRdr = await bCmd.ExecuteReaderAsync();
                        if (await bRdr.ReadAsync())
                        {
                            if (bRdr["end_time"] != DBNull.Value)
                                lastBackupDate = Convert.ToDateTime(bRdr["end_time"]);
                            backupTypeDesc = "Clone Snapshot";
                        }
                    }
                    catch { }
                }

                // 3. List User Databases
                string dbQuery = @"
                SELECT SCHEMA_NAME 
                FROM information_schema.SCHEMATA 
                WHERE SCHEMA_NAME NOT IN ('information_schema', 'performance_schema', 'sys', 'mysql')
                ORDER BY SCHEMA_NAME;";
                // System schemas are excluded; every remaining schema shares the server-wide
                // backup date and binlog facts gathered above.
                await using var cmd = new MySqlConnector.MySqlCommand(dbQuery, cn) { CommandTimeout = 4 };
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    string dbName = rdr["SCHEMA_NAME"] as string ?? "mysql";

                    string rpoMethod, fullDesc, fullColor, logDesc, logColor, rpoStatus, riskMsg;
                    DateTime? fullDate = null;
                    double daysSinceFull = -1.0, hoursOverdue = 0.0;

                    // The cloud branches mirror the PostgreSQL ones: fixed OK text, a null date
                    // and a -1 age.
                    if (isRds)
                    {
                        rpoMethod = "Binary Log (AWS RDS)";
                        fullDesc = "AWS RDS Automated Daily Snapshot";
                        fullColor = "< 24h";
                        logDesc = "AWS Continuous Binlog Sync";
                        logColor = "Continuous";
                        rpoStatus = "OK";
                        riskMsg = "AWS RDS automated storage snapshot and continuous transaction binlog archiving active.";
                    }
                    else if (isAz)
                    {
                        rpoMethod = "Binary Log (Azure MySQL)";
                        fullDesc = "Azure Automated Daily Backup";
                        fullColor = "< 24h";
                        logDesc = "Azure Continuous Binlog Stream";
                        logColor = "Continuous";
                        rpoStatus = "OK";
                        riskMsg = "Azure Database for MySQL automated backups active with Point-In-Time Restore (PITR).";
                    }
                    else if (isGcp)
                    {
                        rpoMethod = "Binary Log (Google Cloud SQL)";
                        fullDesc = "Google Cloud SQL Daily Backup";
                        fullColor = "< 24h";
                        logDesc = "Google Cloud Binlog Stream";
                        logColor = "Continuous";
                        rpoStatus = "OK";
                        riskMsg = "Google Cloud SQL automated daily backup and continuous binary logging active.";
                    }
                    else if (lastBackupDate.HasValue)
                    {
                        // The age uses DateTime.Now and is clamped at zero. Example: a backup 30
                        // hours ago gives 1.25 days, CRITICAL, with (1.25 - 1.0) * 24 = 6.0 hours
                        // overdue; a backup 6 hours ago gives OK and < 24h (6.0h ago).
                        fullDate = lastBackupDate.Value;
                        daysSinceFull = Math.Max(0.0, (DateTime.Now - lastBackupDate.Value).TotalDays);

                        // The method label reflects the binlog state only; the status depends on
                        // the backup age alone.
                        rpoMethod = binlogOn ? "Binary Log (PITR)" : "No Archiving (Simple)";
                        fullDesc = lastBackupDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
                        logDesc = binlogOn ? (!string.IsNullOrEmpty(currentBinlog) ? currentBinlog : "Binlog Active") : "N/A (Disabled)";
                        logColor = binlogOn ? "Continuous" : "N/A (Disabled)";

                        if (daysSinceFull <= 1.0)
                        {
                            rpoStatus = "OK";
                            fullColor = $"< 24h ({daysSinceFull * 24.0:F1}h ago)";
                            riskMsg = "Completed " + backupTypeDesc + " within RPO threshold.";
                        }
                        else
                        {
                            rpoStatus = "CRITICAL";
                            fullColor = $"{daysSinceFull:F1}d ago";
                            hoursOverdue = Math.Round((daysSinceFull - 1.0) * 24.0, 1);
                            riskMsg = "Full backup is overdue (" + fullColor + "). Configure scheduled backups via SQL Planner or mysqldump.";
                        }
                    }
                    else
                    {
                        // With no recorded backup, the schema is CRITICAL with the 9999 sentinel
                        // whether or not binlog is on; the binlog state only changes the wording.
                        rpoMethod = binlogOn ? "Binary Log (No Base Backup)" : "No Archiving (Simple)";
                        fullDesc = "NEVER";
                        fullColor = "NEVER";
                        daysSinceFull = -1.0;
                        logDesc = binlogOn ? (!string.IsNullOrEmpty(currentBinlog) ? currentBinlog : "Binlog Active (No Base)") : "Disabled";
                        logColor = binlogOn ? "Continuous" : "N/A";

                        hoursOverdue = 9999;
                        rpoStatus = "CRITICAL";
                        riskMsg = binlogOn
                            ? "Binary logging is active, but NO full backup has ever been taken. Binary logs cannot restore databases without an initial full backup."
                            : "No database backups detected and binary logging is disabled. High risk of total data loss.";
                    }

                    // Log recency is never measured for MySQL, so the log date is always null and
                    // the minutes always -1.
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = dbName, RecoveryModel = rpoMethod, StateDesc = "ONLINE",
                        LastFullBackupDate = fullDate, LastFullBackupText = fullDesc,
                        DaysSinceFullBackup = daysSinceFull, FullAge = fullColor,
                        LastLogBackupDate = null, LastLogBackupText = logDesc,
                        MinutesSinceLogBackup = -1.0, LogAge = logColor,
                        HoursOverdue = hoursOverdue, RpoStatus = rpoStatus, Status = rpoStatus,
                        RiskAssessment = riskMsg
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to query MySQL backups directly for {Server}", srv.HostName);
            }
            return list;
        }
        /// <summary>
        /// Looks up the server through GetServerInfoAsync and fails fast with Server not found when
        /// it returns null. SQL Server gets the ring-buffer reader. mysql and mariadb are tagged
        /// innodb_status before FillMySqlDeadlockDetailsAsync runs. Any other engine gets only an
        /// explanatory note with HasDetailedData false. Engine names compare case-insensitively.
        /// </summary>
        public async Task<DeadlockDetailsResult> GetDeadlockDetailsAsync(long serverId)
        {
            var result = new DeadlockDetailsResult();
            var srv = await GetServerInfoAsync(serverId);
            if (srv == null)
            {
                result.Success = false;
                result.ErrorMessage = "Server not found.";
                return result;
            }

            if (string.Equals(srv.EngineType, "sqlserver", StringComparison.OrdinalIgnoreCase))
            {
                await FillSqlServerDeadlockDetailsAsync(srv, result);
            }
            else if (string.Equals(srv.EngineType, "mysql", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(srv.EngineType, "mariadb", StringComparison.OrdinalIgnoreCase))
            {
                result.DataSource = "innodb_status";
                await FillMySqlDeadlockDetailsAsync(srv, result);
            }
            else
            {
                // perf_counter signals that only a counted figure exists; no Ring data is attached
                // on this path.
                result.DataSource = "perf_counter";
                result.PermissionNote = srv.EngineType + " does not expose individual deadlock graphs via monitored system views. " +
                                        "The deadlock count comes from engine performance counters.";
                result.HasDetailedData = false;
            }

            return result;
        }

        /// <summary>
        /// Reads the system_health session's ring_buffer target as XML, parses it with
        /// ParseDeadlockRingBufferXml, removes repeated XML file entries and fills the display text
        /// on result. A permission gap, a missing session or an empty buffer returns early with
        /// only PermissionNote set; any other error sets Success to false and records the exception
        /// message.
        /// </summary>
        private async Task FillSqlServerDeadlockDetailsAsync(ServerDbInfo srv, DeadlockDetailsResult result)
        {
            try
            {
                // Uses the server's stored connection string directly, whereas the backup methods
                // build theirs through BuildSqlServerCs.
                using var cn = new SqlConnection(srv.ConnectionString);
                await cn.OpenAsync();

                // TOP 1 picks the ring_buffer target of the running system_health session.
                // interval_seconds is always NULL in this query, so the 5-second default below is
                // what gets reported.
                const string ringQuery = @"
                    SELECT TOP 1
                        CAST(t.target_data AS XML) AS xd,
                        CAST(NULL AS int) AS interval_seconds
                    FROM sys.dm_xe_session_targets t
                        JOIN sys.dm_xe_sessions s
                          ON s.address = t.event_session_address
                    WHERE s.name = 'system_health' AND t.target_name = 'ring_buffer';";

                string? xmlData = null;
                int intervalSeconds = 5;
                try
                {
                    using var cmd = new SqlCommand(ringQuery, cn) { CommandTimeout = srv.CommandTimeout };
                    using var rdr = await cmd.ExecuteReaderAsync();
                    if (await rdr.ReadAsync())
                    {
                        xmlData = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                        // A null target leaves xmlData null, and a null interval falls back to 5.
                        intervalSeconds = rdr.IsDBNull(1) ? 5 : rdr.GetInt32(1);
                    }
                    else
                    {
                        // No row means the session is not running; the method returns with Ring
                        // and DataSource left unset.
                        result.PermissionNote = "The built-in system_health Extended Events session is not running on this instance, so no detailed deadlock history is available.";
                        return;
                    }
                }
                catch (SqlException ex) when (ex.Number == 297 || ex.Number == 300 || ex.Message.Contains("VIEW SERVER STATE", StringComparison.OrdinalIgnoreCase))
                {
                    // Only errors numbered 297 or 300, or messages naming VIEW SERVER STATE,
                    // become this note; other SQL errors reach the outer catch and mark the result
                    // as failed.
                    result.PermissionNote = "The login is missing VIEW SERVER STATE, so the deadlock ring buffer cannot be queried.";
                    return;
                }

                // An empty or whitespace-only XML payload is treated as no retained deadlocks
                // rather than as an error.
                if (string.IsNullOrWhiteSpace(xmlData))
                {
                    result.PermissionNote = "No deadlock entries currently retained in the system_health ring buffer.";
                    return;
                }

                var ring = new DeadlockRingBufferResult();
                ParseDeadlockRingBufferXml(xmlData, ring);

                // Dedupe XML files by keeping only the most recent entry per unique file path / host display
                if (ring.XmlFiles != null && ring.XmlFiles.Count > 0)
                {
                    // After ordering by LoggedDisplay descending, the first entry per key is kept.
                    // The key is XmlPath, or HostDisplay when the path is empty, compared
                    // case-insensitively.
                    var deduped = new List<DeadlockXmlFileInfo>();
                    var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Process newest records first in case of multiple log entries
                    var sortedFiles = ring.XmlFiles.OrderByDescending(f => f.LoggedDisplay).ToList();
                    foreach (var f in sortedFiles)
                    {
                        string name = !string.IsNullOrEmpty(f.XmlPath) ? f.XmlPath : f.HostDisplay;
                        if (seenNames.Add(name))
                        {
                            deduped.Add(f);
                        }
                    }
                    ring.XmlFiles = deduped;
                }

                // DataSource becomes xe_system_health only after parsing has run, so the early
                // returns above leave it untouched.
                result.Ring = ring;
                result.DataSource = "xe_system_health";
                result.RingBufferRefreshSeconds = intervalSeconds;

                // Recent Deadlocks Logged text
                if (ring.TotalDeadlocks > 0)
                {
                    // List with index prefix, e.g. #103 3/5/2026 9:12:45 AM
                    var summaries = ring.Reports.Select((r, i) => $"#{i + 1} {r.EventTimeDisplay}").ToList();
                    // Entries are numbered from 1 in the order ring.Reports holds them and joined
                    // with a bullet separator.
                    result.RecentDeadlocksText = string.Join("  •  ", summaries);
                    // RecordingText prefers the XML file count, then a single saved path, then the
                    // ring buffer's timestamp precision. It stays unset when no deadlocks were
                    // counted.
                    if (ring.XmlCount > 0)
                    {
                        result.RecordingText = $"{ring.XmlCount} XML file(s) · Monitored at 0 microsecond precision";
                    }
                    else if (!string.IsNullOrWhiteSpace(ring.XmlPath))
                    {
                        result.RecordingText = "Saved to: " + ring.XmlPath;
                    }
                    else
                    {
                        result.RecordingText = "Monitored via Ring Buffer at " + ring.TimestampPrecision;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning, and ErrorMessage passes the raw exception text to the
                // caller.
                _logger.LogWarning(ex, "Deadlock detail query failed for SQL Server {Server}", srv.HostName);
                result.Success = false;
                result.ErrorMessage = "Failed to query deadlock history: " + ex.Message;
            }
        }
    }
}
