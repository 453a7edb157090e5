/*
 * Fills a slow-refresh metrics payload for a PostgreSQL server and builds MySQL connection
 * strings. The PostgreSQL routine first classifies the host from its name, then opens one
 * connection and runs four sections in order: storage, version, configuration and backups. Each
 * section has its own try, so a failure skips only the rest of that section. The cloud flags
 * computed at the start are reused by the backup section to choose its branch, and recommendations
 * are generated last from whatever the payload then holds. The MySQL builder stands apart and
 * turns a server record into a connection string.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        private async Task FillPostgreSqlSlowMetricsAsync(ServerDbInfo srv, SlowMetricsPayload payload)
        {
            // HostName is dereferenced here, before any try, so a null host name throws to the
            // caller.
            bool isRds = srv.HostName.Contains(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase);
            bool isAz = srv.HostName.Contains(".postgres.database.azure.com", StringComparison.OrdinalIgnoreCase);
            bool isGcp = srv.HostName.Contains(".cloudsql.", StringComparison.OrdinalIgnoreCase);

            // A match on any of the three cloud suffixes marks the server as PaaS. The backup
            // section later tests the same three flags.
            payload.Config.EnvironmentType = isRds || isAz || isGcp ? "PaaS" : "IaaS / On-Premise";
            // Azure is tested first, so a host matching several suffixes is reported as Azure.
            // Hosts matching none, including bare IPs, count as local or private.
            payload.Config.CloudProvider = isAz ? "Microsoft Azure" : isRds ? "Amazon Web Services (AWS)" : isGcp ? "Google Cloud (GCP)" : "Local / Private Cloud";

            string cs = BuildPostgresCs(srv, 5);
            // The connection is disposed when the method returns, after recommendations have run.
            await using var cn = new NpgsqlConnection(cs);
            // The one connection serves all four sections, which fail independently. An open
            // failure here is not caught and reaches the caller.
            await cn.OpenAsync();

            // 1. Storage & Databases
            try
            {
                // Host drives are added only for hosts that IsLocalHost accepts. This call sits
                // inside the storage try, so if it throws, the database list is skipped too.
                if (IsLocalHost(srv.HostName))
                {
                    PopulateHostDrives(payload);
                }

                // Databases the login cannot CONNECT to get a placeholder of 0.01 GB instead of a
                // measured size. Sizes are in GB rounded to three places; for example, 1610612736
                // bytes becomes 1.5. Template databases are excluded, and only the ten largest
                // rows come back.
                await using var cmd = new NpgsqlCommand(@"
                SELECT 
                    datname AS database_name,
                    CASE WHEN has_database_privilege(datname, 'CONNECT') 
                         THEN round(CAST(pg_database_size(datname) / (1024.0*1024.0*1024.0) AS numeric), 3) 
                         ELSE 0.01 
                    END AS size_gb
                FROM pg_database
                WHERE datistemplate = false
                ORDER BY size_gb DESC
                LIMIT 10;", cn);
                ((System.Data.Common.DbCommand)cmd).CommandTimeout = 5;
                await using var rdr = await cmd.ExecuteReaderAsync();
                // If no rows come back, TopDatabases is left as it was.
                while (await rdr.ReadAsync())
                {
                    string db = rdr["database_name"] as string ?? "Database";
                    // A NULL size gets the same 0.01 placeholder as a database without CONNECT
                    // rights.
                    double size = rdr["size_gb"] != DBNull.Value ? Convert.ToDouble(rdr["size_gb"]) : 0.01;
                    // The whole size goes into both TotalGB and DataGB, with LogGB set to 0 and
                    // PctUsed to 100. Every row is labelled ONLINE.
                    payload.TopDatabases.Add(new DatabaseStorageItem
                    {
                        DatabaseName = db,
                        StateDesc = "ONLINE",
                        TotalGB = Math.Round(size, 3),
                        DataGB = Math.Round(size, 3),
                        LogGB = 0,
                        PctUsed = 100.0
                    });
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to collect PostgreSQL storage metrics for {Host}", srv.HostName); }

            // 2. Version
            try
            {
                await using var cmd = new NpgsqlCommand("SELECT version();", cn);
                ((System.Data.Common.DbCommand)cmd).CommandTimeout = 5;
                // A result that is not a string becomes null here, so the version falls back to
                // "PostgreSQL".
                string? ver = await cmd.ExecuteScalarAsync() as string;
                // Keeps the text before the first comma, dropping the compiler details; for
                // example, "PostgreSQL 16.2 on x86_64-pc-linux-gnu, compiled by gcc" becomes
                // "PostgreSQL 16.2 on x86_64-pc-linux-gnu".
                payload.Config.Version = ver?.Split(',')[0] ?? "PostgreSQL";
                // The host name is recorded only after the version query succeeds, because it sits
                // in the same try.
                payload.Config.Hostname = srv.HostName;
            }
            catch { }

            // 3. Configuration
            try
            {
                // shared_buffers and effective_cache_size are read as 8 kB page counts and
                // converted to MB with integer division; for example, 16384 pages times 8 divided
                // by 1024 gives 128. A missing setting makes its subselect NULL.
                await using var cmd = new NpgsqlCommand(@"
                SELECT 
                    (SELECT setting FROM pg_settings WHERE name = 'server_encoding') AS encoding,
                    (SELECT setting FROM pg_settings WHERE name = 'lc_collate') AS collation,
                    (SELECT setting::bigint * 8 / 1024 FROM pg_settings WHERE name = 'shared_buffers') AS shared_buf_mb,
                    (SELECT setting::bigint * 8 / 1024 FROM pg_settings WHERE name = 'effective_cache_size') AS eff_cache_mb,
                    (SELECT setting FROM pg_settings WHERE name = 'work_mem') AS work_mem_kb,
                    (SELECT setting::int FROM pg_settings WHERE name = 'max_connections') AS max_conns,
                    (SELECT setting::int FROM pg_settings WHERE name = 'max_worker_processes') AS max_workers,
                    (SELECT setting::int FROM pg_settings WHERE name = 'max_parallel_workers') AS max_parallel;", cn);
                ((System.Data.Common.DbCommand)cmd).CommandTimeout = 3;
                await using var rdr = await cmd.ExecuteReaderAsync();
                // The query always returns a single row, so only one read is needed.
                if (await rdr.ReadAsync())
                {
                    // With a missing encoding the text still starts with UTF8, for example "UTF8 /
                    // " when the collation is also missing.
                    string enc = rdr["encoding"] as string ?? "UTF8";
                    string col = rdr["collation"] as string ?? "";
                    payload.Config.Collation = enc + " / " + col;
                    // Edition and authentication mode are fixed labels, not values read from the
                    // server.
                    payload.Config.Edition = "PostgreSQL Community";
                    payload.Config.AuthMode = "pg_hba.conf";
                    double sbMb = rdr["shared_buf_mb"] != DBNull.Value ? Convert.ToDouble(rdr["shared_buf_mb"]) : 0;
                    double ecMb = rdr["eff_cache_mb"] != DBNull.Value ? Convert.ToDouble(rdr["eff_cache_mb"]) : 0;
                    // effective_cache_size fills the max-memory field and shared_buffers fills the
                    // buffer-pool field.
                    payload.Config.MaxServerMemMB = ecMb;
                    payload.Config.BufferPoolMB = sbMb;
                    // The defaults 100, 8 and 2 are used only when the matching setting comes back
                    // NULL.
                    int conns = rdr["max_conns"] != DBNull.Value ? Convert.ToInt32(rdr["max_conns"]) : 100;
                    int workers = rdr["max_workers"] != DBNull.Value ? Convert.ToInt32(rdr["max_workers"]) : 8;
                    int parallel = rdr["max_parallel"] != DBNull.Value ? Convert.ToInt32(rdr["max_parallel"]) : 2;
                    // The shared config fields carry PostgreSQL values. LogicalCores holds
                    // max_worker_processes, MaxDop holds max_parallel_workers, and LockPagesInMem
                    // holds the max_connections text.
                    payload.Config.LogicalCores = workers;
                    payload.Config.MaxDop = parallel;
                    payload.Config.LockPagesInMem = $"max_connections={conns}";
                }
            }
            catch { }

            // 4. Backup Metrics / PITR
            try
            {
                // Managed hosts skip the backup query entirely and report zero missing backups.
                if (isRds || isAz || isGcp)
                {
                    payload.MissingBackupsCount = 0;
                    payload.MissingBackupsSummary = "Cloud Automated Point-In-Time Restore (PITR) Active";
                }
                else
                {
                    // The list returned here replaces any earlier list. If the query throws, the
                    // count and summary keep their previous values and a warning is logged.
                    payload.MissingBackupsList = await QueryPostgresBackupsDirectAsync(srv);
                    // An entry counts as critical or warning if either its RPO status or its
                    // backup status says so.
                    int crit = payload.MissingBackupsList.Count(b => b.RpoStatus == "CRITICAL" || b.Status == "CRITICAL");
                    // An entry whose RPO status is CRITICAL and whose backup status is WARNING
                    // counts once in each tally. That single entry then gives a total of 2, so the
                    // count can exceed the list length.
                    int warn = payload.MissingBackupsList.Count(b => b.RpoStatus == "WARNING" || b.Status == "WARNING");
                    payload.MissingBackupsCount = crit + warn;
                    payload.MissingBackupsSummary = payload.MissingBackupsCount == 0
                        ? "All database backups current within RPO thresholds"
                        : $"{crit} critical, {warn} warning RPO violations";
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to collect PostgreSQL backup metrics for {Server}", srv.HostName); }

            // Runs even when earlier sections failed, so recommendations see whatever parts of the
            // payload were filled.
            GenerateStandardRecommendations(payload, "PostgreSQL");
        }

        /// <summary>
        /// Builds a MySqlConnector connection string, passing timeoutSec through as the connect
        /// timeout in seconds.
        /// </summary>
        private string BuildMySqlCs(ServerDbInfo srv, int timeoutSec = 5, string? database = null)
        {
            // The database is chosen from the argument first, then the server default, then
            // information_schema.
            string db = !string.IsNullOrEmpty(database) ? database : (string.IsNullOrEmpty(srv.DefaultDatabase) ? "information_schema" : srv.DefaultDatabase);
            // An unparsable, zero or negative port falls back to 3306.
            int port = int.TryParse(srv.Port, out int p) && p > 0 ? p : 3306;
            // Pooling is on, and public key retrieval is allowed for the login.
            var csb = new MySqlConnectionStringBuilder
            {
                Server = srv.HostName,
                Port = (uint)port,
                Database = db,
                UserID = srv.LoginName,
                Password = srv.DecryptedPassword,
                ConnectionTimeout = (uint)timeoutSec,
                Pooling = true,
                AllowPublicKeyRetrieval = true
            };
            // The SSL clause is appended as text after a semicolon, outside the builder, so the
            // builder does not check it.
            return $"{csb.ConnectionString};{ServerConnectionService.MySqlSslClause(srv.SslMode)}";
        }
    }
}
