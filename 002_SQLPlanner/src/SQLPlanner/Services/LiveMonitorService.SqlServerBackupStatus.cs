/*
 * Collects per-database backup recency for one SQL Server target as a list of
 * MissingBackupDetailItem rows. It opens a connection and first decides whether the target is
 * Azure SQL Database, by host name or by the engine edition the server reports; if so, it returns
 * one synthetic row and queries no backup history. Otherwise a single T-SQL batch reads
 * sys.databases and msdb.dbo.backupset and computes on the server the ages, display text, RPO
 * status and advice for each row. The C# loop then copies these values, overriding the full-backup
 * fields for RDS hosts that show no full backup. If an exception occurs before any row is added,
 * it reconnects, lists database names and marks each row WARNING.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Errors are logged and caught here rather than passed to the caller. A failure partway
        /// through reading keeps the rows already added, because the fallback only runs when the
        /// list is still empty.
        /// </summary>
        private async Task<List<MissingBackupDetailItem>> GetMsSqlBackupStatusDirectAsync(ServerDbInfo srv)
        {
            var list = new List<MissingBackupDetailItem>();
            try
            {
                var cs = BuildSqlServerCs(srv, 5);
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync();

                // Both checks are case-insensitive substring matches on the host name. A null
                // HostName would throw here and land in the outer catch.
                var isAzureSql = srv.HostName.Contains(".database.windows.net", StringComparison.OrdinalIgnoreCase);
                var isRdsSql = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
                // Stays 0 when the property query fails or returns NULL. A value of 0 never
                // matches the Azure check below, so detection then depends on the host name alone.
                int engineEdition = 0;
                try
                {
                    await using var engCmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT)", conn);
                    engCmd.CommandTimeout = 2;
                    var scalar = await engCmd.ExecuteScalarAsync();
                    // The empty catch after this block makes a failed edition probe non-fatal; the
                    // connection stays open for the main query.
                    if (scalar != null && scalar != DBNull.Value) engineEdition = Convert.ToInt32(scalar);
                }
                catch { }

                // Either signal is enough: an Azure host suffix, or EngineEdition 5 on a host with
                // another name. The single row uses DefaultDatabase, or "AzureSqlDb" when that is
                // null or empty, because this path never enumerates databases.
                if (isAzureSql || engineEdition == 5)
                {
                    string dbName = !string.IsNullOrEmpty(srv.DefaultDatabase) ? srv.DefaultDatabase : "AzureSqlDb";
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = dbName,
                        RecoveryModel = "FULL (Azure PITR)",
                        StateDesc = "ONLINE",
                        LastFullBackupText = "Continuous Azure Automated Backup",
                        FullAge = "< 1h (PITR)",
                        LastLogBackupText = "Continuous (every 5-10m)",
                        LogAge = "< 10m",
                        RpoStatus = "OK",
                        Status = "OK",
                        RiskAssessment = "Azure SQL Database automated backups active with 1-35 days Point-In-Time Restore (PITR) SLA."
                    });
                    // Returning here skips the msdb query and the RDS handling entirely.
                    return list;
                }

                // Thresholds are 1440 minutes for full backups and 60 for log backups. OUTER APPLY
                // keeps databases with no backup history, giving NULL dates that the CASE
                // expressions turn into NEVER or -1. Only ONLINE databases other than tempdb are
                // included. Status is checked in order: CRITICAL for a missing or overdue full
                // backup, or a missing or overdue log backup under FULL or BULK_LOGGED. WARNING
                // applies past 75% of a threshold, that is, a full backup older than 1080 minutes
                // or a log backup older than 45 minutes. SIMPLE databases are never judged on log
                // age. Age text for 1565 minutes reads 1565/1440=1 d, (1565%1440)/60=2 h,
                // 1565%60=5 m, so "1d 2h 5m". DaysSinceFullBackup for the same age is about 1.087.
                // Rows with a missing full backup, or a missing log backup under FULL or
                // BULK_LOGGED, sort first, then by name.
                await using var cmd = new SqlCommand(@"
                DECLARE @FullBackupMaxMinutes INT = 24 * 60;
                DECLARE @LogBackupMaxMinutes  INT = 60;

                ;WITH DBBackupStatus AS
                (
                    SELECT
                        d.name AS DatabaseName,
                        d.recovery_model_desc AS RecoveryModel,
                        d.state_desc AS StateDesc,
                        FullBackup.LastFullBackup,
                        LogBackup.LastLogBackup
                    FROM sys.databases d
                    OUTER APPLY
                    (
                        SELECT TOP (1)
                            bs.backup_finish_date AS LastFullBackup
                        FROM msdb.dbo.backupset bs
                        WHERE bs.database_name = d.name
                          AND bs.type = 'D'
                        ORDER BY bs.backup_finish_date DESC
                    ) FullBackup
                    OUTER APPLY
                    (
                        SELECT TOP (1)
                            bs.backup_finish_date AS LastLogBackup
                        FROM msdb.dbo.backupset bs
                        WHERE bs.database_name = d.name
                          AND bs.type = 'L'
                        ORDER BY bs.backup_finish_date DESC
                    ) LogBackup
                    WHERE d.state_desc = 'ONLINE'
                      AND d.name <> 'tempdb'
                )
                SELECT
                    DatabaseName,
                    RecoveryModel,
                    StateDesc,
                    LastFullBackup,
                    CASE
                        WHEN LastFullBackup IS NULL THEN 'NEVER'
                        ELSE CONVERT(varchar(19), LastFullBackup, 120)
                    END AS LastFullBackupText,
                    CASE
                        WHEN LastFullBackup IS NULL THEN -1
                        ELSE CAST(DATEDIFF(MINUTE, LastFullBackup, GETDATE()) / 1440.0 AS FLOAT)
                    END AS DaysSinceFullBackup,
                    CASE
                        WHEN LastFullBackup IS NULL THEN 'NEVER'
                        ELSE
                            CAST(DATEDIFF(MINUTE, LastFullBackup, GETDATE()) / 1440 AS varchar(10))
                            + 'd ' +
                            CAST((DATEDIFF(MINUTE, LastFullBackup, GETDATE()) % 1440) / 60 AS varchar(10))
                            + 'h ' +
                            CAST(DATEDIFF(MINUTE, LastFullBackup, GETDATE()) % 60 AS varchar(10))
                            + 'm'
                    END AS FullAge,
                    LastLogBackup,
                    CASE
                        WHEN RecoveryModel = 'SIMPLE' THEN 'N/A'
                        WHEN LastLogBackup IS NULL THEN 'NEVER'
                        ELSE CONVERT(varchar(19), LastLogBackup, 120)
                    END AS LastLogBackupText,
                    CASE
                        WHEN RecoveryModel = 'SIMPLE' THEN -1
                        WHEN LastLogBackup IS NULL THEN -1
                        ELSE CAST(DATEDIFF(MINUTE, LastLogBackup, GETDATE()) AS FLOAT)
                    END AS MinutesSinceLogBackup,
                    CASE
                        WHEN RecoveryModel = 'SIMPLE' THEN 'N/A (Simple)'
                        WHEN LastLogBackup IS NULL THEN 'NEVER'
                        ELSE
                            CAST(DATEDIFF(MINUTE, LastLogBackup, GETDATE()) / 1440 AS varchar(10))
                            + 'd ' +
                            CAST((DATEDIFF(MINUTE, LastLogBackup, GETDATE()) % 1440) / 60 AS varchar(10))
                            + 'h ' +
                            CAST(DATEDIFF(MINUTE, LastLogBackup, GETDATE()) % 60 AS varchar(10))
                            + 'm'
                    END AS LogAge,
                    CASE
                        WHEN LastFullBackup IS NULL THEN 'CRITICAL'
                        WHEN DATEDIFF(MINUTE, LastFullBackup, GETDATE()) > @FullBackupMaxMinutes THEN 'CRITICAL'
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND LastLogBackup IS NULL THEN 'CRITICAL'
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND DATEDIFF(MINUTE, LastLogBackup, GETDATE()) > @LogBackupMaxMinutes THEN 'CRITICAL'
                        WHEN DATEDIFF(MINUTE, LastFullBackup, GETDATE()) > (@FullBackupMaxMinutes * 0.75) THEN 'WARNING'
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND DATEDIFF(MINUTE, LastLogBackup, GETDATE()) > (@LogBackupMaxMinutes * 0.75) THEN 'WARNING'
                        ELSE 'OK'
                    END AS RpoStatus,
                    CASE
                        WHEN LastFullBackup IS NULL THEN 'Ensure automated full backup schedule is enabled.'
                        WHEN DATEDIFF(MINUTE, LastFullBackup, GETDATE()) > @FullBackupMaxMinutes THEN 'Full backup is overdue. Check the backup schedule/job.'
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND LastLogBackup IS NULL THEN 'Ensure automated transaction log backup schedule is enabled.'
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND DATEDIFF(MINUTE, LastLogBackup, GETDATE()) > @LogBackupMaxMinutes THEN 'Transaction log backup is overdue. Check the backup job.'
                        WHEN DATEDIFF(MINUTE, LastFullBackup, GETDATE()) > (@FullBackupMaxMinutes * 0.75) THEN 'Full backup is approaching the configured RPO threshold.'
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND DATEDIFF(MINUTE, LastLogBackup, GETDATE()) > (@LogBackupMaxMinutes * 0.75) THEN 'Transaction log backup is approaching the configured RPO threshold.'
                        ELSE 'Backup status is within the configured RPO thresholds.'
                    END AS RiskAssessment
                FROM DBBackupStatus
                ORDER BY
                    CASE
                        WHEN LastFullBackup IS NULL THEN 1
                        WHEN RecoveryModel IN ('FULL', 'BULK_LOGGED') AND LastLogBackup IS NULL THEN 1
                        ELSE 2
                    END,
                    DatabaseName;", conn);

                // This applies only to the main query; the edition probe above uses 2 seconds.
                cmd.CommandTimeout = 8;

                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by name. The `as string ?? default` fallbacks apply only
                    // when the value is DBNull or not a string.
                    var dbName = reader["DatabaseName"] as string ?? "";
                    var recoveryModel = reader["RecoveryModel"] as string ?? "SIMPLE";
                    var stateDesc = reader["StateDesc"] as string ?? "ONLINE";

                    DateTime? lastFull = reader["LastFullBackup"] == DBNull.Value ? null : Convert.ToDateTime(reader["LastFullBackup"]);
                    string lastFullText = reader["LastFullBackupText"] as string ?? "NEVER";
                    // The SQL already returns -1 when there is no full backup, so both NULL and
                    // "never backed up" reach the model as -1.
                    double daysFull = reader["DaysSinceFullBackup"] != DBNull.Value ? Convert.ToDouble(reader["DaysSinceFullBackup"]) : -1;
                    string fullAge = reader["FullAge"] as string ?? "NEVER";
                    DateTime? lastLog = reader["LastLogBackup"] == DBNull.Value ? null : Convert.ToDateTime(reader["LastLogBackup"]);
                    string lastLogText = reader["LastLogBackupText"] as string ?? "N/A";
                    double minLog = reader["MinutesSinceLogBackup"] != DBNull.Value ? Convert.ToDouble(reader["MinutesSinceLogBackup"]) : -1;
                    // This fallback repeats the SQL CASE, so a NULL LogAge still reads "N/A
                    // (Simple)" for SIMPLE and "NEVER" otherwise.
                    string logAge = reader["LogAge"] as string ?? (recoveryModel == "SIMPLE" ? "N/A (Simple)" : "NEVER");
                    string rpoStatus = reader["RpoStatus"] as string ?? "CRITICAL";
                    string risk = reader["RiskAssessment"] as string ?? "Ensure automated full backup schedule is enabled.";

                    // Gives the age of the last full backup in hours; for example, 1.087 days
                    // becomes about 26.1. When no full backup exists (-1), the value is set to
                    // 9999 instead.
                    double hoursOverdue = daysFull >= 0 ? (daysFull * 24) : 9999;

                    // The override fires only when no full backup is recorded. It replaces the
                    // full-backup text, age, status and advice, but leaves log fields and the -1
                    // day count unchanged. RDS rows that do have a full backup keep the
                    // SQL-computed status.
                    if (isRdsSql)
                    {
                        if (lastFullText == "NEVER" || daysFull < 0)
                        {
                            lastFullText = "AWS RDS Automated Snapshot";
                            fullAge = "< 24h (SLA Managed)";
                            rpoStatus = "OK";
                            risk = "Protected by AWS RDS daily automated snapshot and continuous transaction log backup.";
                        }
                    }

                    // Status and RpoStatus receive the same value.
                    list.Add(new MissingBackupDetailItem
                    {
                        DatabaseName = dbName,
                        RecoveryModel = recoveryModel,
                        StateDesc = stateDesc,
                        LastFullBackupDate = lastFull,
                        LastFullBackupText = lastFullText,
                        DaysSinceFullBackup = daysFull,
                        FullAge = fullAge,
                        LastLogBackupDate = lastLog,
                        LastLogBackupText = lastLogText,
                        MinutesSinceLogBackup = minLog,
                        LogAge = logAge,
                        HoursOverdue = hoursOverdue,
                        Status = rpoStatus,
                        RpoStatus = rpoStatus,
                        RiskAssessment = risk
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to query MSSQL backups directly for {Server}", srv.HostName);
                // Without this check, a failure after some rows were read would append duplicate
                // fallback rows for the same databases.
                if (list.Count == 0)
                {
                    try
                    {
                        // A new connection is needed because the first one was disposed when the
                        // exception left the try block's scope.
                        var cs = BuildSqlServerCs(srv, 5);
                        await using var conn = new SqlConnection(cs);
                        await conn.OpenAsync();

                        // This query has no state filter, so it can list databases the main query
                        // skips; each row still gets StateDesc "ONLINE".
                        await using var cmd = new SqlCommand("SELECT name, recovery_model_desc FROM sys.databases WHERE name NOT IN ('tempdb') ORDER BY name;", conn);
                        cmd.CommandTimeout = 3;
                        await using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            var dbName = reader["name"] as string ?? "Database";
                            var recModel = reader["recovery_model_desc"] as string ?? "SIMPLE";
                            // Each fallback row is WARNING, with placeholder backup text and
                            // advice to grant SELECT on msdb.dbo.backupset.
                            list.Add(new MissingBackupDetailItem
                            {
                                DatabaseName = dbName,
                                RecoveryModel = recModel,
                                StateDesc = "ONLINE",
                                LastFullBackupText = "Permission Required",
                                FullAge = "Unknown",
                                LastLogBackupText = "N/A",
                                LogAge = "Unknown",
                                RpoStatus = "WARNING",
                                Status = "WARNING",
                                RiskAssessment = "Grant SELECT on msdb.dbo.backupset to SQLPlanner login to inspect detailed backup recency."
                            });
                        }
                    }
                    catch { }
                }
            }
            // The list can be empty if both the main query and the fallback failed, or if the
            // server had no matching databases.
            return list;
        }
    }
}
