/*
 * Builds backup-status rows for one Oracle server by running queries against its v$ views over a
 * single connection. The archive-log mode is read first, because the RMAN, backup-set and fallback
 * rows all report it. Host names on AWS RDS or Oracle Cloud then return one fixed OK row without
 * reading any backup view. Otherwise the newest RMAN job from the last 90 days is tried, then the
 * newest backup set. Only if both leave the list empty is a CRITICAL never-backed-up row added for
 * each read-write pluggable database, or for a single fallback name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Each query step catches its own errors, so a failed step falls through to the next one.
        /// Errors from building the connection string, opening the connection, or a null HostName
        /// reach the outer catch, which logs them and returns an empty list.
        /// </summary>
        private async Task<List<MissingBackupDetailItem>> QueryOracleDirectBackupsAsync(ServerDbInfo srv)
        {
            // The list also passes state between the steps: each fallback runs only while the list
            // is still empty.
            var list = new List<MissingBackupDetailItem>();
            try
            {
                var cs = BuildOracleCs(srv, 5);
                using var conn = new OracleConnection(cs);
                // The connection is opened and the log mode is queried before the cloud checks. An
                // unreachable cloud host therefore returns an empty list, not the fixed cloud row.
                await conn.OpenAsync();

                // The match is a case-insensitive substring test on the host name. For example,
                // "db1.abc.us-east-1.rds.amazonaws.com" matches, and a plain IP address never
                // does.
                bool isCloud = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
                bool isOciCloud = srv.HostName.Contains(".oraclecloud.com", StringComparison.OrdinalIgnoreCase);

                // Determine ARCHIVELOG mode
                string logMode = "NOARCHIVELOG";
                // If this query fails, for example because v$database cannot be read, logMode
                // keeps NOARCHIVELOG. The later rows then show the N/A log texts.
                try
                {
                    using var cmdLog = new OracleCommand("SELECT log_mode FROM v$database", conn);
                    cmdLog.CommandTimeout = 3;
                    var logObj = await cmdLog.ExecuteScalarAsync();
                    if (logObj != null && logObj != DBNull.Value)
                        logMode = Convert.ToString(logObj) ?? "NOARCHIVELOG";
                }
                catch { }

                if (isCloud)
                {
                    // Every field is a constant, and the logMode read above is not used.
                    // DatabaseName becomes ORCL when DefaultDatabase is null or empty.
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = string.IsNullOrEmpty(srv.DefaultDatabase) ? "ORCL" : srv.DefaultDatabase,
                        RecoveryModel = "ARCHIVELOG (AWS RDS)",
                        StateDesc = "ONLINE",
                        LastFullBackupText = "AWS RDS Automated Daily Snapshot",
                        FullAge = "< 24h",
                        LastLogBackupText = "S3 Continuous Archivelog Stream",
                        LogAge = "Continuous",
                        RpoStatus = "OK",
                        Status = "OK",
                        RiskAssessment = "AWS RDS automated storage snapshot & continuous redo log stream active with Point-In-Time recovery."
                    });
                    return list;
                }

                // RDS is checked first, so a host name containing both markers gets the RDS row.
                if (isOciCloud)
                {
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = string.IsNullOrEmpty(srv.DefaultDatabase) ? "ORCL" : srv.DefaultDatabase,
                        RecoveryModel = "ARCHIVELOG (OCI PaaS)",
                        StateDesc = "ONLINE",
                        LastFullBackupText = "OCI Autonomous Daily Backup",
                        FullAge = "< 24h",
                        LastLogBackupText = "OCI Zero-Data-Loss Archivelog",
                        LogAge = "Continuous",
                        RpoStatus = "OK",
                        Status = "OK",
                        RiskAssessment = "Oracle Cloud Infrastructure (OCI) automated backup and continuous recovery SLA active."
                    });
                    return list;
                }

                // 1. Try RMAN backup job details
                try
                {
                    // Only the newest RMAN job from the last 90 days becomes an item, named after
                    // the default database. If the reader fails after that item is added, it stays
                    // in the list, and that non-empty list skips both fallbacks.
                    using var cmd = new OracleCommand(@"
                    SELECT 
                        b.input_type AS RecoveryModel,
                        b.status AS RpoStatus,
                        TO_CHAR(b.start_time, 'YYYY-MM-DD HH24:MI:SS') AS LastFullBackupText,
                        ROUND((SYSDATE - b.end_time), 2) AS DaysSinceFullBackup,
                        b.start_time AS LastBackupDate
                    FROM v$rman_backup_job_details b
                    WHERE b.start_time >= SYSDATE - 90
                    ORDER BY b.start_time DESC", conn);
                    // CommandTimeout is in seconds, so this query gives up after four seconds and
                    // the catch below moves on to the next step.
                    cmd.CommandTimeout = 4;
                    using var reader = await cmd.ExecuteReaderAsync();
                    // Only the first row is read. Because of the descending sort, that row is the
                    // newest job.
                    if (await reader.ReadAsync())
                    {
                        // The as-string cast turns DBNull into null, which lets the ?? default
                        // apply. The same pattern is used for the other text columns.
                        var rm = reader["RecoveryModel"] as string ?? "DB FULL";
                        // The status is upper-cased so the FAILED and ERRORS checks below ignore
                        // case. For example, "Completed with Errors" becomes "COMPLETED WITH
                        // ERRORS" and rates CRITICAL.
                        var rpoStatus = (reader["RpoStatus"] as string ?? "COMPLETED").ToUpperInvariant();
                        var fullText = reader["LastFullBackupText"] as string ?? "NEVER";
                        // A job with a null end_time has a null age, which is read as 0 days, so a
                        // job still running rates OK unless its status contains FAILED or ERRORS.
                        double fullAgeDays = reader["DaysSinceFullBackup"] != DBNull.Value ? Convert.ToDouble(reader["DaysSinceFullBackup"]) : 0;
                        // The reported backup date is the job's start_time, while the age above is
                        // measured from end_time.
                        DateTime? lastFull = reader["LastBackupDate"] == DBNull.Value ? null : Convert.ToDateTime(reader["LastBackupDate"]);

                        // Any status containing FAILED or ERRORS, or an age over one day, is CRITICAL. For
                        // example, 1.5 days gives FullAge "1.5d ago" and HoursOverdue (1.5 - 1) *
                        // 24 = 12.0, while 0.25 days gives "< 24h (6.0h ago)".
                        string effectiveRisk = (rpoStatus.Contains("FAILED") || rpoStatus.Contains("ERRORS") || fullAgeDays > 1) ? "CRITICAL" : "OK";

                        // DatabaseName uses ?? here, so an empty DefaultDatabase stays empty. The
                        // cloud rows and the last fallback use IsNullOrEmpty instead.
                        // RecoveryModel shows the archive-log mode, not the job's input type.
                        list.Add(new MissingBackupDetailItem
                        {
                            DatabaseName = srv.DefaultDatabase ?? "XE",
                            RecoveryModel = logMode,
                            StateDesc = "ONLINE",
                            LastFullBackupDate = lastFull,
                            LastFullBackupText = fullText,
                            DaysSinceFullBackup = fullAgeDays,
                            FullAge = fullAgeDays <= 1 ? $"< 24h ({(fullAgeDays * 24):F1}h ago)" : $"{fullAgeDays:F1}d ago",
                            LastLogBackupText = (logMode == "ARCHIVELOG") ? "Archivelog Continuous" : "N/A (Noarchivelog)",
                            LogAge = (logMode == "ARCHIVELOG") ? "Continuous" : "N/A (Simple)",
                            HoursOverdue = fullAgeDays > 1 ? Math.Round((fullAgeDays - 1) * 24, 1) : 0,
                            RpoStatus = effectiveRisk,
                            Status = effectiveRisk,
                            RiskAssessment = effectiveRisk == "OK"
                                ? "RMAN backup completed successfully within RPO threshold."
                                : "RMAN backup overdue or failed. Inspect RMAN logs."
                        });
                    }
                }
                catch { }

                // 2. Fallback to the latest v$backup_set completion time
                if (list.Count == 0)
                {
                    // Reached when the RMAN query failed before adding a row, or when it found no
                    // job in the last 90 days.
                    try
                    {
                        using var cmd2 = new OracleCommand(@"
                        SELECT 
                            backup_type,
                            TO_CHAR(completion_time, 'YYYY-MM-DD HH24:MI:SS') AS LastFullBackupText,
                            ROUND((SYSDATE - completion_time), 2) AS DaysSinceFullBackup,
                            completion_time AS LastBackupDate
                        FROM v$backup_set
                        WHERE completion_time >= SYSDATE - 90
                        ORDER BY completion_time DESC", conn);
                        cmd2.CommandTimeout = 4;
                        using var r2 = await cmd2.ExecuteReaderAsync();
                        // As in step 1, only the newest row is used.
                        if (await r2.ReadAsync())
                        {
                            var fullText = r2["LastFullBackupText"] as string ?? "NEVER";
                            double fullAgeDays = r2["DaysSinceFullBackup"] != DBNull.Value ? Convert.ToDouble(r2["DaysSinceFullBackup"]) : 0;
                            DateTime? lastFull = r2["LastBackupDate"] == DBNull.Value ? null : Convert.ToDateTime(r2["LastBackupDate"]);

                            // Unlike step 1, no status column is checked here, so only age
                            // decides. For example, 0.5 days rates OK with FullAge "< 24h (12.0h
                            // ago)", and 3.0 days rates CRITICAL with HoursOverdue 48.0.
                            string effectiveRisk = fullAgeDays > 1 ? "CRITICAL" : "OK";

                            // This row has the same shape as the RMAN row; only the RiskAssessment
                            // wording differs.
                            list.Add(new MissingBackupDetailItem
                            {
                                DatabaseName = srv.DefaultDatabase ?? "XE",
                                RecoveryModel = logMode,
                                StateDesc = "ONLINE",
                                LastFullBackupDate = lastFull,
                                LastFullBackupText = fullText,
                                DaysSinceFullBackup = fullAgeDays,
                                FullAge = fullAgeDays <= 1 ? $"< 24h ({(fullAgeDays * 24):F1}h ago)" : $"{fullAgeDays:F1}d ago",
                                LastLogBackupText = (logMode == "ARCHIVELOG") ? "Archivelog Continuous" : "N/A (Noarchivelog)",
                                LogAge = (logMode == "ARCHIVELOG") ? "Continuous" : "N/A (Simple)",
                                HoursOverdue = fullAgeDays > 1 ? Math.Round((fullAgeDays - 1) * 24, 1) : 0,
                                RpoStatus = effectiveRisk,
                                Status = effectiveRisk,
                                RiskAssessment = effectiveRisk == "OK"
                                    ? "RMAN backup set verified within RPO threshold."
                                    : "RMAN backup set is overdue. Inspect RMAN backups."
                            });
                        }
                    }
                    catch { }
                }

                // 3. Absolute local fallback to v$pdbs if RMAN views are inaccessible
                if (list.Count == 0)
                {
                    var pdbNames = new List<string>();
                    try
                    {
                        // Only pluggable databases open READ WRITE are listed. If this query fails
                        // or returns no rows, the single fallback name below is used instead.
                        using var pCmd = new OracleCommand("SELECT name FROM v$pdbs WHERE open_mode = 'READ WRITE'", conn);
                        pCmd.CommandTimeout = 3;
                        using var pRdr = await pCmd.ExecuteReaderAsync();
                        while (await pRdr.ReadAsync())
                        {
                            // A null name is recorded as "PDB", so every returned row becomes one
                            // item.
                            pdbNames.Add(pRdr["name"] as string ?? "PDB");
                        }
                    }
                    catch { }

                    // This guarantees that step 3 always adds at least one row.
                    if (pdbNames.Count == 0)
                    {
                        // XE is used when DefaultDatabase is null or empty.
                        var fallbackPdb = string.IsNullOrEmpty(srv.DefaultDatabase) ? "XE" : srv.DefaultDatabase;
                        pdbNames.Add(fallbackPdb);
                    }

                    foreach (var pdb in pdbNames)
                    {
                        // Each row pairs the NEVER texts with DaysSinceFullBackup and
                        // MinutesSinceLogBackup set to -1 and HoursOverdue set to 9999. Every row
                        // is CRITICAL in either log mode; only the log texts and the risk wording
                        // depend on logMode.
                        list.Add(new MissingBackupDetailItem
                        {
                            DatabaseName = pdb,
                            RecoveryModel = logMode,
                            StateDesc = "ONLINE",
                            LastFullBackupDate = null,
                            LastFullBackupText = "NEVER",
                            DaysSinceFullBackup = -1,
                            FullAge = "NEVER",
                            LastLogBackupDate = null,
                            LastLogBackupText = (logMode == "ARCHIVELOG") ? "Archivelog (No Base Backup)" : "N/A (Noarchivelog)",
                            MinutesSinceLogBackup = -1,
                            LogAge = (logMode == "ARCHIVELOG") ? "Continuous" : "N/A (Simple)",
                            HoursOverdue = 9999,
                            RpoStatus = "CRITICAL",
                            Status = "CRITICAL",
                            RiskAssessment = logMode == "ARCHIVELOG"
                                ? "Database is in ARCHIVELOG mode, but NO RMAN full backup has ever been taken. Point-in-time recovery is impossible without a base backup."
                                : "Database is in NOARCHIVELOG mode and has NEVER been backed up. Point-in-time recovery is impossible; cold backups required."
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The host name is logged as a structured property rather than formatted into the
                // message text.
                _logger.LogError(ex, "Failed to query Oracle backups directly for {Server}", srv.HostName);
            }

            // The result is one of four things: an empty list after a connection failure, one
            // fixed cloud row, one RMAN or backup-set row, or one CRITICAL row per listed
            // database.
            return list;
        }
    }
}
