/*
 * Reads the active PostgreSQL rows of sqlp_wta_Monitored_Servers, decrypts their passwords into
 * PgServerConfig objects and builds from each an Npgsql connection string for the wait collector.
 * The plan-capture and query-statistics collectors instead get a MonitoredServer reloaded by the
 * same id. The loop runs on one thread-pool thread, and the returned Task ends after the last
 * server. LastPolledUtc is stamped only after every step for a server has succeeded.
 */
using MySQLBackupWebApp;
using Npgsql;
using SQLTaskRunConsoleApp.Collector;
using SQLTaskRunConsoleApp.Shared;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// "monitor_postgresql": one collection pass over every active PostgreSQL server of the
    /// repository (sqlp_wta_Monitored_Servers, EngineType PostgreSQL): a minute of wait sampling,
    /// the pending plan captures and the pg_stat_statements snapshot, server after server (the
    /// collectors keep their state in static fields, so they do not run side by side). A server that
    /// fails is logged and the pass goes on with the next.
    /// </summary>
    public static class PgCollector
    {
        /// <summary>
        /// This is read from configuration on every use. If SQLPlanner_Compact_DB is absent, the
        /// indexer gives null and the property throws NullReferenceException.
        /// </summary>
        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        public static Task CollectAllServersOnceAsync()
        {
            // LoadServers runs outside the per-server try. A failure while reading the list
            // therefore faults the returned Task, and no server is polled.
            return Task.Run(delegate
            {
                List<PgServerConfig> servers = LoadServers();
                foreach (PgServerConfig pg in servers)
                {
                    try
                    {
                        // The 10 seconds bound both connecting and each command. The rows count
                        // serves only the console line below.
                        int rows = PostgresWaitCollector.CollectAndStore(pg.PgServerId, BuildConnectionString(pg, 10));
                        // A failure kept in LastError is rethrown so that the server drops to the
                        // catch, which skips plan capture, query statistics and MarkPolled.
                        if (PostgresWaitCollector.LastError != null) throw PostgresWaitCollector.LastError;
                        // When LoadById gives null, plan capture and query statistics are skipped,
                        // but the server is still marked polled with only wait data collected.
                        MonitoredServer server = MonitoredServer.LoadById(pg.PgServerId, CE_connString);
                        if (server != null)
                        {
                            PlanCaptureCollector.Capture(server);
                            PgQueryStatsCollector.Collect(server);
                        }
                        MarkPolled(pg.PgServerId);
                        Console.WriteLine("PostgreSQL " + pg.DisplayName + ": " + rows + " wait row(s) stored.");
                    }
                    catch (Exception ex)
                    {
                        // The log file name carries the time to the second, so failures within the
                        // same second share one file name.
                        LogWriter.LogWrite(DateTime.Now.ToString() + " PostgreSQL monitor, server " + pg.DisplayName + " (" + pg.HostName + ":" + pg.Port + ") : " + ex.Message,
                            string.Format("PostgreSQL_Data_Pull_Error_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));
                    }
                }
            });
        }

        /// <summary>The active PostgreSQL servers with their passwords decrypted (SqlPlanner.CryptoKey).</summary>
        public static List<PgServerConfig> LoadServers()
        {
            List<PgServerConfig> list = new List<PgServerConfig>();
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT ServerId, FriendlyName, HostName, Port, DefaultDatabase, LoginName, EncryptedPassword, SslMode, SampleIntervalMs " +
                "FROM dbo.sqlp_wta_Monitored_Servers WHERE IsActive = 1 AND EngineType = @Engine ORDER BY ServerId", conn))
            {
                // Rows of other engines in the shared table are left out, and ORDER BY ServerId
                // fixes the order in which servers are polled.
                cmd.Parameters.AddWithValue("@Engine", MonitoredServer.ENGINE_POSTGRES);
                conn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Any SslMode text other than empty or None (in any case) turns SSL on.
                        // Prefer, for instance, gives UseSsl true and so Require in
                        // BuildConnectionString.
                        string ssl = r["SslMode"] as string;
                        // Null columns fall back to defaults: port 5432, database postgres (also
                        // when empty), an empty password, and HostName as the display name.
                        // SampleIntervalMs becomes whole seconds by integer division with a floor
                        // of 1: 2500 gives 2, 500 gives 1, and null gives 1.
                        list.Add(new PgServerConfig
                        {
                            PgServerId = Convert.ToInt32(r["ServerId"]),
                            DisplayName = r["FriendlyName"] as string ?? r["HostName"] as string,
                            HostName = r["HostName"] as string,
                            Port = r["Port"] == DBNull.Value ? 5432 : Convert.ToInt32(r["Port"]),
                            DatabaseName = r["DefaultDatabase"] == DBNull.Value || string.IsNullOrEmpty(r["DefaultDatabase"] as string) ? "postgres" : (string)r["DefaultDatabase"],
                            UserName = r["LoginName"] as string,
                            DecryptedPassword = r["EncryptedPassword"] == DBNull.Value ? "" : CryptoHelper.Decrypt((string)r["EncryptedPassword"]),
                            UseSsl = !string.IsNullOrEmpty(ssl) && !string.Equals(ssl, "None", StringComparison.OrdinalIgnoreCase),
                            SampleFrequencySec = r["SampleIntervalMs"] == DBNull.Value ? 1 : Math.Max(1, Convert.ToInt32(r["SampleIntervalMs"]) / 1000)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>Npgsql connection string of a server; SSL required when UseSsl.</summary>
        public static string BuildConnectionString(PgServerConfig pg, int timeoutSeconds)
        {
            // The port and database fallbacks repeat those of LoadServers. A PgServerConfig built
            // elsewhere with Port 0 or no database still reaches 5432 and postgres.
            NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder
            {
                Host = pg.HostName,
                Port = pg.Port > 0 ? pg.Port : 5432,
                Database = string.IsNullOrEmpty(pg.DatabaseName) ? "postgres" : pg.DatabaseName,
                Username = pg.UserName,
                Password = pg.DecryptedPassword,
                Timeout = timeoutSeconds,
                CommandTimeout = timeoutSeconds,
                SslMode = pg.UseSsl ? SslMode.Require : SslMode.Disable,
                ApplicationName = "SQLPlanner PostgreSQL monitor"
            };
            return b.ConnectionString;
        }

        /// <summary>
        /// The stamp comes from the repository server's UTC clock through GETUTCDATE, not from this
        /// machine's clock.
        /// </summary>
        private static void MarkPolled(long serverId)
        {
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand("UPDATE dbo.sqlp_wta_Monitored_Servers SET LastPolledUtc = GETUTCDATE() WHERE ServerId = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
