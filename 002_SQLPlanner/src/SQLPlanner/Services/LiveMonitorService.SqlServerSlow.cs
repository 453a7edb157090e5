/*
 * Gathers slow-changing SQL Server health data into a SlowMetricsPayload over one connection
 * opened against master, then derives alerts from what was gathered. First it classifies the
 * instance as Azure SQL Database, Azure SQL Managed Instance or another host, and that result
 * picks which catalog queries run and which fallbacks apply. Storage, offline databases, backups,
 * instance settings, memory and availability groups are each filled in order, mostly inside their
 * own try blocks, so a restricted view leaves its fields at their defaults and later steps still
 * run. GenerateStandardRecommendations then reads the filled payload, so it must run last;
 * BuildPostgresCs assembles an Npgsql connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Queries storage volumes, disk capacity, configurations and database volume disk stats for SQL Server (MSSQL),
        /// including standard backup verifications. Failsafe try-catch blocks are utilized on system diagnostic views
        /// to ensure cloud/restricted instances (e.g. Azure SQL DB, AWS RDS) degrade gracefully to active file statistics.
        /// </summary>
        private async Task FillSqlServerSlowMetricsAsync(ServerDbInfo srv, SlowMetricsPayload payload)
        {
            // Copies the connection details of srv with DefaultDatabase forced to "master", so the
            // server-wide catalog queries below run from master while srv itself keeps its own
            // default database for later use.
            var masterSrv = new ServerDbInfo
            {
                ServerId = srv.ServerId, FriendlyName = srv.FriendlyName, HostName = srv.HostName, Port = srv.Port,
                LoginName = srv.LoginName, DecryptedPassword = srv.DecryptedPassword, AuthType = srv.AuthType,
                SslMode = srv.SslMode, DefaultDatabase = "master", IsActive = srv.IsActive, EngineType = srv.EngineType
            };
            string cs = BuildSqlServerCs(masterSrv, 5);
            using var cn = new SqlConnection(cs);
            // Opening is not wrapped in a try, so a connection failure propagates to the caller
            // and no payload section is filled.
            await cn.OpenAsync();
            
            // Cloud Provider & Environment Type Classification
            int engineEdition = 0;
            // If the edition lookup fails or returns NULL, engineEdition stays 0, which matches
            // neither Azure flag, so the instance is then classified only by its host name.
            try
            {
                using var edCmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT);", cn);
                // Each command in this method gets a short timeout of two to five seconds so one
                // slow diagnostic view cannot stall the whole collection.
                edCmd.CommandTimeout = 2;
                var edVal = await edCmd.ExecuteScalarAsync();
                if (edVal != null && edVal != DBNull.Value)
                {
                    engineEdition = Convert.ToInt32(edVal);
                }
            }
            catch { }

            // EngineEdition 5 is Azure SQL Database and 8 is Azure SQL Managed Instance; these two
            // flags drive most branching below.
            bool isAzureSqlDb = (engineEdition == 5);
            bool isAzureSqlMi = (engineEdition == 8);
            
            // PaaS is chosen for either Azure edition or an RDS host name; for example
            // "db1.abc.rds.amazonaws.com" gives PaaS, while a ".cloudsql." host stays "IaaS /
            // On-Premise" because it is not tested here.
            payload.Config.EnvironmentType = (isAzureSqlDb || isAzureSqlMi || srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase))
                ? "PaaS" : "IaaS / On-Premise";

            // Checks run in order: Azure edition or ".windows.net" host first, then RDS, then
            // ".cloudsql.", otherwise "Local / Private Cloud"; the first match wins.
            payload.Config.CloudProvider = (isAzureSqlDb || isAzureSqlMi || srv.HostName.Contains(".windows.net", StringComparison.OrdinalIgnoreCase))
                ? "Microsoft Azure"
                : (srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase)
                    ? "Amazon Web Services (AWS)"
                    : (srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase) ? "Google Cloud (GCP)" : "Local / Private Cloud"));

            // 1. Storage volumes, free space, and disk utilization capacity (IaaS-aware failsafe)
            try
            {
                // Volume statistics are skipped entirely on Azure SQL Database, leaving
                // StorageHealth empty so the fallbacks below can apply.
                if (!isAzureSqlDb)
                {
                    try
                    {
                    // Groups every database file by its upper-cased mount point so each volume
                    // yields one row; MAX picks the volume totals shared by its files, and NULLIF
                    // turns a zero total into NULL instead of a divide error. Example: 500 GB
                    // total with 100 GB available gives PctUsed 80.00.
                    using var stCmd = new SqlCommand(@"
                    SELECT 
                        UPPER(RTRIM(volume_mount_point)) AS Drive,
                        MAX(total_bytes) / (1024*1024*1024.0) AS TotalGB,
                        MAX(available_bytes) / (1024*1024*1024.0) AS FreeGB,
                        CAST(100.0 * (MAX(total_bytes) - MAX(available_bytes)) / NULLIF(MAX(total_bytes), 0) AS DECIMAL(5,2)) AS PctUsed
                    FROM sys.master_files AS f WITH (NOLOCK)
                    CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id)
                    GROUP BY UPPER(RTRIM(volume_mount_point));", cn);
                    stCmd.CommandTimeout = 4;
                    
                    using var stRdr = await stCmd.ExecuteReaderAsync();
                    // A second de-duplication in C# strips a trailing backslash, so "C:\" and "C:"
                    // collapse to one entry; the raw name of the first row seen is the one stored.
                    var seenDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    while (await stRdr.ReadAsync())
                    {
                        var driveRaw = stRdr["Drive"] as string ?? "Disk";
                        var driveNorm = driveRaw.TrimEnd('\\').ToUpperInvariant();

                        if (seenDrives.Add(driveNorm))
                        {
                            // Totals are rounded to one decimal before UsedGB is derived from
                            // them, e.g. 499.96 and 100.04 become 500.0 and 100.0, giving UsedGB
                            // 400.0.
                            double total = Math.Round(Convert.ToDouble(stRdr["TotalGB"]), 1);
                            double freeGB = Math.Round(Convert.ToDouble(stRdr["FreeGB"]), 1);
                            double pct = Convert.ToDouble(stRdr["PctUsed"]);

                            payload.StorageHealth.Add(new StorageVolumeItem
                            {
                                DriveOrName = driveRaw,
                                TotalGB = total,
                                FreeGB = freeGB,
                                UsedGB = Math.Round(total - freeGB, 1),
                                PctUsed = pct
                            });
                        }
                    }
                    }
                    catch (Exception exVolumes)
                    {
                        // The failure is only logged, so StorageHealth may stay empty and the
                        // fallbacks below get their chance.
                        _logger.LogWarning(exVolumes, "Failed to collect volume stats for {Host}", srv.HostName);
                    }
                }

                // Fallback for self-hosted, dev container or restricted managed endpoints
                if (payload.StorageHealth.Count == 0 && IsLocalHost(srv.HostName))
                {
                    PopulateHostDrives(payload);
                }

                // Extra fallback for Azure SQL / managed SQL where volumes are restricted but database file sizes are ready
                if (payload.StorageHealth.Count == 0 && (isAzureSqlDb || isAzureSqlMi))
                {
                    // This query has no inner try, so an error here jumps to the outer catch and
                    // also skips the per-database storage step that follows.
                    using var stCmd2 = new SqlCommand(@"
                    SELECT 
                        name AS Drive,
                        CAST(size * 8.0 / 1024 / 1024 AS DECIMAL(10,2)) AS TotalGB,
                        CAST((size - FILEPROPERTY(name, 'SpaceUsed')) * 8.0 / 1024 / 1024 AS DECIMAL(10,2)) AS FreeGB,
                        CAST(FILEPROPERTY(name, 'SpaceUsed') * 100.0 / NULLIF(size, 0) AS DECIMAL(5,2)) AS PctUsed
                    FROM sys.database_files WITH (NOLOCK);", cn);
                    stCmd2.CommandTimeout = 3;
                    
                    using var stRdr2 = await stCmd2.ExecuteReaderAsync();
                    while (await stRdr2.ReadAsync())
                    {
                        double total = Convert.ToDouble(stRdr2["TotalGB"]);
                        double free = Convert.ToDouble(stRdr2["FreeGB"]);
                        payload.StorageHealth.Add(new StorageVolumeItem
                        {
                            DriveOrName = (stRdr2["Drive"] as string) ?? "Database File",
                            TotalGB = total,
                            FreeGB = free,
                            UsedGB = Math.Round(total - free, 2),
                            PctUsed = Convert.ToDouble(stRdr2["PctUsed"])
                        });
                    }
                }

                // 2a. Database specific storage utilization (Data File vs Log File Size)
                try
                {
                    // Returns the ten databases with the largest allocated size; sizes are cast to
                    // BIGINT before summing so large page counts do not overflow int, and type 0
                    // files count as data and type 1 as log, with any other file type counted only
                    // in the total.
                    using var dbStorageCmd = new SqlCommand(@"
                    SELECT TOP 10
                        d.name AS DatabaseName,
                        d.state_desc AS StateDesc,
                        CAST(SUM(CAST(f.size AS BIGINT)) * 8.0 / 1024 / 1024 AS DECIMAL(10,2)) AS TotalGB,
                        CAST(SUM(CASE WHEN f.type = 0 THEN CAST(f.size AS BIGINT) ELSE 0 END) * 8.0 / 1024 / 1024 AS DECIMAL(10,2)) AS DataGB,
                        CAST(SUM(CASE WHEN f.type = 1 THEN CAST(f.size AS BIGINT) ELSE 0 END) * 8.0 / 1024 / 1024 AS DECIMAL(10,2)) AS LogGB
                    FROM sys.databases AS d WITH (NOLOCK)
                    JOIN sys.master_files AS f WITH (NOLOCK) ON d.database_id = f.database_id
                    GROUP BY d.name, d.state_desc
                    ORDER BY SUM(CAST(f.size AS BIGINT)) DESC;", cn);
                    dbStorageCmd.CommandTimeout = 4;
                    using var dbStorageRdr = await dbStorageCmd.ExecuteReaderAsync();
                    while (await dbStorageRdr.ReadAsync())
                    {
                        double dbTotal = Convert.ToDouble(dbStorageRdr["TotalGB"]);
                        double dbData = Convert.ToDouble(dbStorageRdr["DataGB"]);
                        double dbLog = Convert.ToDouble(dbStorageRdr["LogGB"]);
                        payload.TopDatabases.Add(new DatabaseStorageItem
                        {
                            DatabaseName = (dbStorageRdr["DatabaseName"] as string) ?? "Database",
                            StateDesc = (dbStorageRdr["StateDesc"] as string) ?? "ONLINE",
                            TotalGB = dbTotal,
                            DataGB = dbData,
                            LogGB = dbLog,
                            PctUsed = dbTotal > 0 ? Math.Round((dbData / dbTotal) * 100.0, 1) : 100.0
                        });
                    }
                }
                catch (Exception exDbStorage)
                {
                    _logger.LogWarning(exDbStorage, "Failed to collect top database storage for {Host}", srv.HostName);
                }
            }
            catch { /* Managed storage views restricted in Cloud container — safe fallback defaults applied */ }

            // 2. Offline or inaccessible databases
            try
            {
                // On Azure SQL Database only the connection's current database status is checked,
                // and the name recorded when it is not ONLINE is srv.DefaultDatabase with the
                // count set to 1.
                if (isAzureSqlDb)
                {
                    var dbStatusObj = await new SqlCommand("SELECT CAST(DATABASEPROPERTYEX(DB_NAME(), 'Status') AS VARCHAR(50));", cn).ExecuteScalarAsync();
                    var dbStatus = Convert.ToString(dbStatusObj) ?? "ONLINE";
                    if (!string.Equals(dbStatus, "ONLINE", StringComparison.OrdinalIgnoreCase))
                    {
                        payload.OfflineDatabases.Add(srv.DefaultDatabase);
                        payload.OfflineDatabasesCount = 1;
                    }
                }
                else
                {
                    // Elsewhere every database whose state is anything but ONLINE (for example
                    // RESTORING or SUSPECT) is listed, and the count is taken from the list
                    // afterwards.
                    using var offCmd = new SqlCommand("SELECT name FROM sys.databases WITH (NOLOCK) WHERE state_desc <> 'ONLINE';", cn);
                    offCmd.CommandTimeout = 4;
                    using var offRdr = await offCmd.ExecuteReaderAsync();
                    while (await offRdr.ReadAsync())
                    {
                        payload.OfflineDatabases.Add((offRdr["name"] as string) ?? "");
                    }
                    payload.OfflineDatabasesCount = payload.OfflineDatabases.Count;
                }
            }
            catch { /* View restricted in Cloud SQL — skip gracefully */ }

            // 3. Detailed backup logs with last full / log backup date and calculated RPO time since backup
            // For Cloud PaaS (Azure SQL DB / MI), PITR backups are managed natively, so we don't raise false alarms
            try
            {
                // Both Azure flavors report zero missing backups with a fixed summary, so no
                // backup recommendation is raised for them; MissingBackupsList is left as it was.
                if (isAzureSqlDb || isAzureSqlMi)
                {
                    payload.MissingBackupsCount = 0;
                    payload.MissingBackupsSummary = "Azure Automated Point-In-Time Restore (PITR) Active";
                }
                else
                {
                    // The backup query is given the original srv rather than the master copy.
                    payload.MissingBackupsList = await QueryMssqlBackupsDirectAsync(srv);
                    // An entry counts as critical if either its RpoStatus or its Status is
                    // CRITICAL, and likewise for WARNING, so an entry with RpoStatus CRITICAL and
                    // Status WARNING is counted once in each, adding 2 to the total.
                    int critCount = payload.MissingBackupsList.Count(b => b.RpoStatus == "CRITICAL" || b.Status == "CRITICAL");
                    int warnCount = payload.MissingBackupsList.Count(b => b.RpoStatus == "WARNING" || b.Status == "WARNING");
                    
                    payload.MissingBackupsCount = critCount + warnCount;
                    payload.MissingBackupsSummary = payload.MissingBackupsCount == 0 
                        ? "All database backups current within RPO thresholds" 
                        : $"{critCount} critical, {warnCount} warning RPO violations";
                }
            }
            catch (Exception exBackup)
            {
                _logger.LogWarning(exBackup, "Failed to collect backup metrics for {Server}", srv.HostName);
            }

            // 4. SQL Server Instance Details & Standard Configurations & Memory/RAM under pressure
            try
            {
                // Reads one row of server properties plus the logical CPU count from
                // sys.dm_os_sys_info.
                using var cfgCmd = new SqlCommand(@"
                SELECT 
                    CAST(SERVERPROPERTY('MachineName') AS VARCHAR(100)) AS Hostname,
                    CAST(SERVERPROPERTY('ProductVersion') AS VARCHAR(50)) AS Version,
                    CAST(SERVERPROPERTY('ProductLevel') AS VARCHAR(50)) AS Build,
                    CAST(SERVERPROPERTY('Edition') AS VARCHAR(100)) AS Edition,
                    CAST(SERVERPROPERTY('Collation') AS VARCHAR(100)) AS Collation,
                    CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS INT) AS IsWindowsOnly,
                    cpu_count AS LogicalCores
                FROM sys.dm_os_sys_info WITH (NOLOCK);", cn);
                cfgCmd.CommandTimeout = 5;
                using var cfgRdr = await cfgCmd.ExecuteReaderAsync();
                if (await cfgRdr.ReadAsync())
                {
                    // A NULL machine name falls back to the configured host name; the other text
                    // properties fall back to empty strings.
                    payload.Config.Hostname = (cfgRdr["Hostname"] as string) ?? srv.HostName;
                    payload.Config.Version = (cfgRdr["Version"] as string) ?? "";
                    payload.Config.Build = (cfgRdr["Build"] as string) ?? "";
                    payload.Config.Edition = (cfgRdr["Edition"] as string) ?? "";
                    payload.Config.Collation = (cfgRdr["Collation"] as string) ?? "";
                    // IsIntegratedSecurityOnly 1 means Windows authentication only, any other
                    // number means mixed mode; a NULL here throws inside the try, so fields
                    // assigned before it keep their new values and the rest keep their defaults.
                    payload.Config.AuthMode = Convert.ToInt32(cfgRdr["IsWindowsOnly"]) == 1 ? "Windows Only" : "Mixed Mode";
                    payload.Config.LogicalCores = Convert.ToInt32(cfgRdr["LogicalCores"]);
                }
            }
            catch { /* config fields defaults preserved in PaaS restrictions */ }

            // The remaining instance-level checks are skipped on Azure SQL Database; each one has
            // its own try so a failure in one does not stop the others.
            if (!isAzureSqlDb)
            {
                // sp_configure queries (IaaS standard full-access configs)
                try
                {
                    using var spCmd = new SqlCommand(@"
                    SELECT name, value_in_use
                    FROM sys.configurations WITH (NOLOCK)
                    WHERE name IN (
                        'max server memory (MB)',
                        'min server memory (MB)',
                        'max degree of parallelism',
                        'recovery interval (min)',
                        'cost threshold for parallelism',
                        'optimize for ad hoc workloads'
                    );", cn);
                    spCmd.CommandTimeout = 4;
                    using var spRdr = await spCmd.ExecuteReaderAsync();
                    double maxMemMb = 0;
                    double minMemMb = 0;
                    int maxDop = 0;
                    int recInt = 0;

                    while (await spRdr.ReadAsync())
                    {
                        string nameStr = (spRdr["name"] as string) ?? "";
                        // A NULL value_in_use is treated as 0.
                        double value = spRdr["value_in_use"] != DBNull.Value ? Convert.ToDouble(spRdr["value_in_use"]) : 0;

                        switch (nameStr)
                        {
                            case "max server memory (MB)": maxMemMb = value; break;
                            case "min server memory (MB)": minMemMb = value; break;
                            case "max degree of parallelism": maxDop = (int)value; break;
                            case "recovery interval (min)": recInt = (int)value; break;
                        }
                    }
                    // 2147483647 is the unlimited default for max server memory, so only an
                    // explicit positive cap below it is stored; otherwise MaxServerMemMB keeps its
                    // prior value.
                    if (maxMemMb > 0 && maxMemMb < 2147483647) payload.Config.MaxServerMemMB = maxMemMb;
                    payload.Config.MaxDop = maxDop;
                    // A recovery interval of 0 is shown as automatic, while 5 is shown as "5 min".
                    payload.Config.TargetRecoveryInterval = recInt == 0 ? "Auto (≈60s)" : $"{recInt} min";
                }
                catch { }

                // Current Buffer Pool / SQL Memory usage pressure
                try
                {
                    // Converts the process's physical memory in use from KB to MB, e.g. 4194304 KB
                    // becomes 4096, rounded to a whole number.
                    using var memCmd = new SqlCommand(@"
                    SELECT physical_memory_in_use_kb / 1024.0 AS BufferPoolMB
                    FROM sys.dm_os_process_memory WITH (NOLOCK);", cn);
                    memCmd.CommandTimeout = 3;
                    var bpRes = await memCmd.ExecuteScalarAsync();
                    if (bpRes != null && bpRes != DBNull.Value) payload.Config.BufferPoolMB = Math.Round(Convert.ToDouble(bpRes), 0);
                }
                catch { }

                // Lock Pages In Memory (LPIM) status verification
                try
                {
                    using var lpimCmd = new SqlCommand(@"
                    SELECT sql_memory_model_desc AS LpimMode
                    FROM sys.dm_os_sys_info WITH (NOLOCK);", cn);
                    lpimCmd.CommandTimeout = 3;
                    var mode = await lpimCmd.ExecuteScalarAsync() as string;
                    // Known memory models are mapped to readable labels, an unrecognized value is
                    // shown as returned, and NULL or any query error gives "Unknown".
                    payload.Config.LockPagesInMem = mode switch {
                        "LOCK_PAGES" => "Enabled (LPIM)",
                        "CONVENTIONAL" => "Disabled",
                        "LARGE_PAGES" => "Large Pages Mode",
                        _ => mode ?? "Unknown"
                    };
                }
                catch { payload.Config.LockPagesInMem = "Unknown"; }

                // High Availability Group details
                try
                {
                    // Only the local replica row is selected; with several groups just the first
                    // row read is used, and with none the AG fields stay unchanged.
                    using var agCmd = new SqlCommand(@"
                    SELECT 
                        ag.name AS AGName,
                        ar.role_desc AS AGRole,
                        ar.synchronization_health_desc AS AGStatus

                    FROM sys.dm_hadr_availability_replica_states ar WITH (NOLOCK)
                    JOIN sys.availability_groups ag WITH (NOLOCK) ON ar.group_id = ag.group_id
                    WHERE ar.is_local = 1;", cn);
                    agCmd.CommandTimeout = 3;
                    using var agRdr = await agCmd.ExecuteReaderAsync();
                    if (await agRdr.ReadAsync())
                    {
                        payload.Config.AGName = (agRdr["AGName"] as string) ?? "";
                        payload.Config.AGRole = (agRdr["AGRole"] as string) ?? "";
                        payload.Config.AGStatus = (agRdr["AGStatus"] as string) ?? "";
                    }
                }
                catch { }
            }

            // 5. Standard Server recommendations
            GenerateStandardRecommendations(payload, "SQL Server");
        }

        /// <summary>
        /// Appends up to three recommendations to payload.Recommendations from fields already
        /// filled, each rule checked independently; engineName is put into the texts and picks the
        /// SQL Server specific remediation for offline databases.
        /// </summary>
        private static void GenerateStandardRecommendations(SlowMetricsPayload payload, string engineName)
        {
            // Fires whenever any offline database was counted, listing the recorded names joined
            // by commas.
            if (payload.OfflineDatabasesCount > 0)
            {
                payload.Recommendations.Add(new RecommendationItem
                {
                    Severity = "crit",
                    Category = "High Availability & Databases",
                    Title = $"{payload.OfflineDatabasesCount} {engineName} database(s) offline or inaccessible",
                    Description = $"Databases: {string.Join(", ", payload.OfflineDatabases)}. Offline or inaccessible databases disrupt application workloads and prevent HA replication.",
                    Remediation = engineName == "SQL Server"
                        ? "Inspect SQL Server error logs, check volume mounts, and execute ALTER DATABASE [db] SET ONLINE; review sys.databases state_desc."
                        : $"Inspect {engineName} server logs and mount points, verify service status and execute database recovery commands."
                });
            }

            // Fires when the combined critical and warning backup count is above zero; the Azure
            // path sets that count to 0, so it never fires there.
            if (payload.MissingBackupsCount > 0)
            {
                payload.Recommendations.Add(new RecommendationItem
                {
                    Severity = "warn",
                    Category = "Disaster Recovery & Backups",
                    Title = $"{payload.MissingBackupsCount} databases without recent full backup",
                    Description = $"{payload.MissingBackupsSummary}. Databases in FULL recovery model risk uncontrolled transaction log growth without regular log and full backups.",
                    Remediation = "Configure SQL Planner automated daily backup schedules or maintenance plans to guarantee point-in-time recovery compliance."
                });
            }

            // The 85 percent threshold is strict, so exactly 85.0 is not flagged; severity becomes
            // "crit" if any volume exceeds 92. Volumes at 88 and 93 are both listed with "crit", a
            // single one at 90 gives "warn".
            if (payload.StorageHealth.Any(s => s.PctUsed > 85.0))
            {
                // N0 formatting rounds each percentage to a whole number in the text, so 88.6
                // appears as "89%".
                var criticalDrives = string.Join(", ", payload.StorageHealth.Where(s => s.PctUsed > 85.0).Select(s => $"{s.DriveOrName} ({s.PctUsed:N0}%)"));
                payload.Recommendations.Add(new RecommendationItem
                {
                    Severity = payload.StorageHealth.Any(s => s.PctUsed > 92.0) ? "crit" : "warn",
                    Category = "Storage Capacity",
                    Title = $"Critical storage volume capacity alert on {engineName}",
                    Description = $"Volumes exceeding 85% utilization threshold: {criticalDrives}. High disk pressure can cause sudden database halts and log write failures.",
                    Remediation = $"Expand storage volume capacity, archive inactive tables, or shrink fragmented transaction logs after executing backups on {engineName}."
                });
            }
        }

        /// <summary>
        /// Builds a pooled Npgsql connection string in which timeoutSec is used for both the
        /// connect and the command timeout, then appends the clause PostgresSslClause returns for
        /// srv.SslMode after a semicolon.
        /// </summary>
        private string BuildPostgresCs(ServerDbInfo srv, int timeoutSec = 5, string? database = null)
        {
            // An explicit database argument wins, then srv.DefaultDatabase, and "postgres" is used
            // only when both are null or empty.
            var db = !string.IsNullOrEmpty(database) ? database : (string.IsNullOrEmpty(srv.DefaultDatabase) ? "postgres" : srv.DefaultDatabase);
            // A port that does not parse or is not positive, such as "abc" or "0", falls back to
            // 5432.
            int pPort = int.TryParse(srv.Port, out int p) && p > 0 ? p : 5432;
            var csb = new Npgsql.NpgsqlConnectionStringBuilder { Host = srv.HostName, Port = pPort, Database = db, Username = srv.LoginName, Password = srv.DecryptedPassword, Timeout = timeoutSec, CommandTimeout = timeoutSec, Pooling = true };
            return $"{csb.ConnectionString};{ServerConnectionService.PostgresSslClause(srv.SslMode)}";
        }
    }
}
