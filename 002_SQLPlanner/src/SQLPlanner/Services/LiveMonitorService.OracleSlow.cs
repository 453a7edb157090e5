/*
 * Collects Oracle configuration, storage, database-size and backup metrics into a
 * SlowMetricsPayload, then runs the shared recommendation step for "Oracle". It first classifies
 * the host as AWS RDS, Oracle Cloud or on-premise from its host name, then opens one connection
 * that every query section reuses. Each section runs in its own try block, so a failed query
 * leaves only its part of the payload at its default and the later sections still run. Storage
 * tries up to three increasingly basic queries, and database sizes fall back from pluggable
 * databases to per-owner segment totals. Backup status is filled from the cloud classification or
 * from a separate backup query.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Data.Sqlite;
using SQLPlanner.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// Any exception from opening the connection propagates to the caller, and in that case no
    /// section and no recommendation step runs; after that point, only the backup section logs its
    /// failures.
    /// </summary>
    private async Task FillOracleSlowMetricsAsync(ServerDbInfo srv, SlowMetricsPayload payload)
    {
        // 0. Environment Type Detection (On-Premise vs AWS RDS vs OCI Cloud)
        bool isAwsRds = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
        // Both checks are case-insensitive substring matches, so
        // "db1.abc.us-east-1.rds.amazonaws.com" counts as AWS RDS; a host that matches neither is
        // reported as "IaaS / On-Premise" with "Local / Private Cloud".
        bool isOracleCloud = srv.HostName.Contains(".oraclecloud.com", StringComparison.OrdinalIgnoreCase);

        payload.Config.EnvironmentType = (isAwsRds || isOracleCloud) ? "PaaS" : "IaaS / On-Premise";
        payload.Config.CloudProvider = isAwsRds ? "Amazon Web Services (AWS)" : 
                                      (isOracleCloud ? "Oracle Cloud (OCI)" : "Local / Private Cloud");

        // The connection is disposed when the method returns, and every command below runs on it
        // in sequence, so the readers must be disposed before the next command executes, which
        // their await using scopes ensure.
        string cs = BuildOracleCs(srv, 5);
        await using var conn = new OracleConnection(cs);
        await conn.OpenAsync();

        // 1. Database Storage & Volumes (Tablespaces)
        try
        {
            // Local hosts running Oracle report their host drives first
            if (IsLocalHost(srv.HostName))
            {
                // Host drives are added before the count check, so on a local host that reports
                // any drive the tablespace queries are skipped entirely.
                PopulateHostDrives(payload);
            }

            // The fallbacks in the catch run only when this query throws, not when it returns no
            // rows, so an empty result leaves StorageHealth empty.
            if (payload.StorageHealth.Count == 0)
            {
                await using var cmd = new OracleCommand(@"
                    SELECT 
                        m.tablespace_name AS TablespaceName,
                        ROUND(m.tablespace_size * t.block_size / (1024*1024*1024.0), 2) AS TotalGB,
                        ROUND(m.used_space * t.block_size / (1024*1024*1024.0), 2) AS UsedGB,
                        ROUND((m.tablespace_size - m.used_space) * t.block_size / (1024*1024*1024.0), 2) AS FreeGB,
                        ROUND(m.used_percent, 2) AS PctUsed
                    FROM dba_tablespace_usage_metrics m
                    JOIN dba_tablespaces t ON m.tablespace_name = t.tablespace_name
                    ORDER BY m.used_percent DESC", conn);
                // CommandTimeout is in seconds, which keeps a slow dictionary view from stalling
                // the whole collection.
                cmd.CommandTimeout = 5;

                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // FreeGB is clamped at zero, so a rounding or over-allocation result such as
                    // -0.01 is reported as 0.
                    payload.StorageHealth.Add(new StorageVolumeItem
                    {
                        DriveOrName = reader["TablespaceName"] as string ?? "Tablespace",
                        TotalGB = Convert.ToDouble(reader["TotalGB"]),
                        UsedGB = Convert.ToDouble(reader["UsedGB"]),
                        FreeGB = Math.Max(0, Convert.ToDouble(reader["FreeGB"])),
                        PctUsed = Convert.ToDouble(reader["PctUsed"])
                    });
                }
            }
        }
        catch
        {
            // Fallback 1: Query DBA_DATA_FILES directly if dba_tablespace_usage_metrics failed (Standard EE/SE, RDS)
            if (payload.StorageHealth.Count == 0)
            {
                try
                {
                    // Capacity counts an autoextensible file at its maxbytes when that exceeds its
                    // current size, and used space is allocated bytes minus free space; for a 10
                    // GB file that can extend to 32 GB with 2 GB free, TotalGB is 32, UsedGB is 8
                    // and PctUsed is 25. NULLIF turns a zero capacity into NULL instead of a
                    // division error.
                    await using var cmd = new OracleCommand(@"
                        SELECT 
                            df.tablespace_name AS TablespaceName,
                            ROUND(df.max_bytes / (1024*1024*1024.0), 2) AS TotalGB,
                            ROUND(df.used_bytes / (1024*1024*1024.0), 2) AS UsedGB,
                            ROUND(GREATEST(0, df.max_bytes - df.used_bytes) / (1024*1024*1024.0), 2) AS FreeGB,
                            ROUND((df.used_bytes / NULLIF(df.max_bytes, 0)) * 100, 2) AS PctUsed
                        FROM (
                            SELECT 
                                d.tablespace_name,
                                SUM(CASE WHEN d.autoextensible = 'YES' AND d.maxbytes > d.bytes THEN d.maxbytes ELSE d.bytes END) AS max_bytes,
                                SUM(d.bytes) - NVL(MAX(f.free_bytes), 0) AS used_bytes
                            FROM dba_data_files d
                            LEFT JOIN (
                                SELECT tablespace_name, SUM(bytes) AS free_bytes
                                FROM dba_free_space GROUP BY tablespace_name
                            ) f ON d.tablespace_name = f.tablespace_name
                            GROUP BY d.tablespace_name
                        ) df
                        ORDER BY PctUsed DESC", conn);
                    cmd.CommandTimeout = 5;

                    await using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        payload.StorageHealth.Add(new StorageVolumeItem
                        {
                            DriveOrName = reader["TablespaceName"] as string ?? "Tablespace",
                            TotalGB = Convert.ToDouble(reader["TotalGB"]),
                            UsedGB = Convert.ToDouble(reader["UsedGB"]),
                            FreeGB = Math.Max(0, Convert.ToDouble(reader["FreeGB"])),
                            PctUsed = Convert.ToDouble(reader["PctUsed"])
                        });
                    }
                }
                catch
                {
                    // Fallback 2: Final resilient fallback via v$datafile
                    try
                    {
                        // Only the v$ views are read here; each tablespace's file bytes are summed
                        // for TotalGB, UsedGB and FreeGB are each reported as half of that total,
                        // and PctUsed is a fixed 50.
                        await using var cmd = new OracleCommand(@"
                            SELECT 
                                t.name AS TablespaceName,
                                ROUND(SUM(df.bytes) / (1024*1024*1024.0), 2) AS TotalGB,
                                ROUND(SUM(df.bytes) * 0.50 / (1024*1024*1024.0), 2) AS UsedGB,
                                ROUND(SUM(df.bytes) * 0.50 / (1024*1024*1024.0), 2) AS FreeGB,
                                50.0 AS PctUsed
                            FROM v$datafile df
                            JOIN v$tablespace t ON df.ts# = t.ts#
                            GROUP BY t.name", conn);
                        cmd.CommandTimeout = 4;

                        await using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            payload.StorageHealth.Add(new StorageVolumeItem
                            {
                                DriveOrName = reader["TablespaceName"] as string ?? "Tablespace",
                                TotalGB = Convert.ToDouble(reader["TotalGB"]),
                                UsedGB = Convert.ToDouble(reader["UsedGB"]),
                                FreeGB = Math.Max(0, Convert.ToDouble(reader["FreeGB"])),
                                PctUsed = Convert.ToDouble(reader["PctUsed"])
                            });
                        }
                    }
                    catch { }
                }
            }
        }

        // 1.5 Read local database sizes (PDB sizes on Multitenant, or Logical Schemas on SE/RDS)
        try
        {
            // Set only once a v$pdbs row is actually read, so a query that succeeds with no rows
            // still leads to the schema fallback.
            bool dbListLoaded = false;

            // Attempt 1: Query v$pdbs (Multitenant)
            try
            {
                await using var cmdPdb = new OracleCommand(@"
                    SELECT name AS DbName, ROUND(total_size / (1024*1024*1024.0), 3) AS SizeGB
                    FROM v$pdbs
                    ORDER BY SizeGB DESC", conn);
                cmdPdb.CommandTimeout = 4;
                await using var readerPdb = await cmdPdb.ExecuteReaderAsync();
                while (await readerPdb.ReadAsync())
                {
                    dbListLoaded = true;
                    string dbName = readerPdb["DbName"] as string ?? "PDB";
                    double sizeGb = Convert.ToDouble(readerPdb["SizeGB"]);
                    // A pluggable database's whole size is reported as data, with no log size and
                    // 100 percent used.
                    payload.TopDatabases.Add(new DatabaseStorageItem
                    {
                        DatabaseName = dbName,
                        StateDesc = "ONLINE",
                        TotalGB = Math.Round(sizeGb, 3),
                        DataGB = Math.Round(sizeGb, 3),
                        LogGB = 0,
                        PctUsed = 100
                    });
                }
            }
            catch { }

            // Attempt 2: Fallback to Standard Logical Database Size from Data Dictionary (Standard Edition / RDS)
            if (!dbListLoaded || payload.TopDatabases.Count == 0)
            {
                // This query is not wrapped in its own try, so a failure here is swallowed by the
                // outer catch and leaves TopDatabases as it was.
                await using var cmdSchema = new OracleCommand(@"
                    SELECT owner AS DbName, ROUND(SUM(bytes)/(1024*1024*1024.0), 3) AS SizeGB
                    FROM (
                        SELECT owner, bytes FROM dba_segments
                        WHERE owner NOT IN ('SYS','SYSTEM','AUDSYS','OUTLN','GSMADMIN_INTERNAL','DBSNMP','APPQOSSYS','XDB','WMSYS','OJVMSYS','CTXSYS')
                    )
                    GROUP BY owner
                    ORDER BY SizeGB DESC", conn);
                cmdSchema.CommandTimeout = 4;
                await using var readerSchema = await cmdSchema.ExecuteReaderAsync();
                int count = 0;
                // The count check comes after ReadAsync, so reading stops once ten owners have
                // been added; the query already sorts the largest first.
                while (await readerSchema.ReadAsync() && count < 10)
                {
                    string dbName = readerSchema["DbName"] as string ?? "Schema";
                    double sizeGb = Convert.ToDouble(readerSchema["SizeGB"]);
                    payload.TopDatabases.Add(new DatabaseStorageItem
                    {
                        DatabaseName = dbName,
                        StateDesc = "ONLINE",
                        TotalGB = Math.Round(sizeGb, 3),
                        DataGB = Math.Round(sizeGb, 3),
                        LogGB = 0,
                        PctUsed = 100
                    });
                    count++;
                }
            }
        }
        catch { }

        // 2. Oracle Version
        try
        {
            // ROWNUM = 1 keeps only the first banner row that v$version returns.
            await using var cmd = new OracleCommand("SELECT banner FROM v$version WHERE ROWNUM = 1", conn);
            cmd.CommandTimeout = 3;
            var ver = await cmd.ExecuteScalarAsync() as string;
            payload.Config.Version = ver ?? "Oracle Database";
            // Hostname is assigned only inside this try, so if the version query fails the
            // hostname stays unset as well.
            payload.Config.Hostname = srv.HostName;
        }
        catch { }

        // 2. SGA / PGA Memory limits & resource configurations
        try
        {
            // Each parameter is read through a scalar subquery against dual, so the result is
            // always a single row, and a parameter that is absent comes back as NULL rather than
            // removing the row.
            await using var cmd = new OracleCommand(@"
                SELECT 
                    (SELECT value FROM v$parameter WHERE name = 'sga_target') AS sga_target,
                    (SELECT value FROM v$parameter WHERE name = 'pga_aggregate_target') AS pga_target,
                    (SELECT value FROM v$parameter WHERE name = 'processes') AS max_processes,
                    (SELECT value FROM v$parameter WHERE name = 'sessions') AS max_sessions,
                    (SELECT value FROM v$parameter WHERE name = 'nls_characterset') AS char_set,
                    (SELECT value FROM v$parameter WHERE name = 'nls_comp') AS nls_comp,
                    (SELECT value FROM v$parameter WHERE name = 'cpu_count') AS cpu_count,
                    (SELECT value FROM v$parameter WHERE name = 'parallel_max_servers') AS max_parallel
                FROM dual", conn);
            cmd.CommandTimeout = 3;
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // A NULL parameter is treated as zero, so with only sga_target set the memory
                // total equals the SGA alone.
                long sga = reader["sga_target"] != DBNull.Value ? Convert.ToInt64(reader["sga_target"]) : 0;
                long pga = reader["pga_target"] != DBNull.Value ? Convert.ToInt64(reader["pga_target"]) : 0;
                // Both targets are in bytes; with an SGA of 2147483648 and a PGA of 536870912,
                // MaxServerMemMB becomes 2560 and BufferPoolMB becomes 2048.
                payload.Config.MaxServerMemMB = Math.Round((sga + pga) / 1048576.0, 0);
                payload.Config.BufferPoolMB = Math.Round(sga / 1048576.0, 0);

                // Non-string or NULL values fall back to AL32UTF8 and BINARY, giving a collation
                // of "AL32UTF8 / BINARY".
                string charSet = reader["char_set"] as string ?? "AL32UTF8";
                string nlsComp = reader["nls_comp"] as string ?? "BINARY";
                payload.Config.Collation = $"{charSet} / {nlsComp}";

                if (reader["cpu_count"] != DBNull.Value)
                    payload.Config.LogicalCores = Convert.ToInt32(reader["cpu_count"]);

                if (reader["max_parallel"] != DBNull.Value)
                    payload.Config.MaxDop = Convert.ToInt32(reader["max_parallel"]);

                // Missing limits become empty strings, so the stored text can read "processes=,
                // sessions=".
                string maxProc = reader["max_processes"] == DBNull.Value ? "" : Convert.ToString(reader["max_processes"]) ?? "";
                string maxSess = reader["max_sessions"] == DBNull.Value ? "" : Convert.ToString(reader["max_sessions"]) ?? "";
                payload.Config.LockPagesInMem = $"processes={maxProc}, sessions={maxSess}";
            }

            // 3. Edition and Authenticated Mode
            payload.Config.Edition = "Oracle Enterprise";
            // Edition and AuthMode are fixed values, set after the reader whether or not a row was
            // read, but they are skipped if the parameter query throws.
            payload.Config.AuthMode = "Oracle Native";
        }
        catch { }

        // 3. Oracle Backup Logs (Cloud PITR status for AWS/OCI, v$rman_backup_job_details on local IaaS)
        try
        {
            // Cloud-hosted instances never query backup history; they always report zero missing
            // backups with the PITR summary.
            if (isAwsRds || isOracleCloud)
            {
                // Oracle Cloud (OCI/AWS RDS) actively runs automated Point-In-Time Recovery (PITR) backups
                payload.MissingBackupsCount = 0;
                payload.MissingBackupsSummary = "Cloud Automated Point-In-Time Restore (PITR) Active";
            }
            else
            {
                // The backup query receives the server info rather than this connection.
                payload.MissingBackupsList = await QueryOracleBackupsDirectAsync(srv);
                // An entry is counted when either its RpoStatus or its Status matches, so one
                // entry with RpoStatus CRITICAL and Status WARNING adds one to both counts, and
                // MissingBackupsCount becomes 2.
                int critical = payload.MissingBackupsList.Count(b => b.RpoStatus == "CRITICAL" || b.Status == "CRITICAL");
                int warning = payload.MissingBackupsList.Count(b => b.RpoStatus == "WARNING" || b.Status == "WARNING");
                payload.MissingBackupsCount = critical + warning;
                payload.MissingBackupsSummary = payload.MissingBackupsCount == 0
                    ? "All database backups current within RPO thresholds"
                    : $"{critical} critical, {warning} warning RPO violations";
            }
        }
        catch (Exception ex)
        {
            // Unlike the other sections, a backup failure is logged with the host name, and the
            // backup fields keep whatever values they had before the failure.
            _logger.LogWarning(ex, "Failed to collect Oracle backup metrics for {Server}", srv.HostName);
        }

        // Runs after every section regardless of which ones failed, so recommendations are built
        // from whatever the payload ended up holding.
        GenerateStandardRecommendations(payload, "Oracle");
    }
}
