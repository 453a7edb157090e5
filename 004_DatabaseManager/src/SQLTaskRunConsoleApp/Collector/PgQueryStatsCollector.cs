/*
 * Snapshots PostgreSQL's pg_stat_statements for one monitored server and stores the cumulative
 * totals, one row per queryid, in the SQL Server repository. Collect skips non-PostgreSQL servers,
 * then on a single connection checks that the extension exists and which execution-time column
 * this server version has, before running one aggregate query. Every row carries the same capture
 * time, and all rows go to the repository in a single table-valued stored procedure call. Callers
 * read 0 as nothing to store and -1 as failure, with the exception left in LastError.
 */
namespace SQLTaskRunConsoleApp.Collector
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using Npgsql;
    using SQLTaskRunConsoleApp.Shared;

    /// <summary>
    /// Collects per-statement aggregates from PostgreSQL's pg_stat_statements extension
    /// (query, calls, total execution time) — the PostgreSQL counterpart of SQL Server's
    /// sys.dm_exec_query_stats. pg_stat_statements has NO per-execution timestamps and no
    /// per-execution history, so this stores the CUMULATIVE values at the moment of capture.
    /// </summary>
    public static class PgQueryStatsCollector
    {
        public static Exception LastError;

        /// <summary>Returns the number of statements captured, 0 when the server is not
        /// PostgreSQL or the extension is absent on the target, or -1 on error (LastError
        /// holds the exception).</summary>
        public static int Collect(MonitoredServer server)
        {
            LastError = null;
            // Returns before any connection is opened, so the engine check costs nothing.
            if (server == null || server.EngineType != "PostgreSQL") return 0;
            try
            {
                DataTable tvp = BuildTvp();
                // One timestamp for the whole snapshot, so all rows of a capture share the same
                // IntervalUtc.
                DateTime captureTimeUtc = DateTime.UtcNow;
                int count = 0;
                using (NpgsqlConnection pg = new NpgsqlConnection(server.BuildPostgresConnectionString(10)))
                {
                    pg.Open();
                    // Returning inside the using still closes the connection; a missing extension
                    // is treated as nothing to collect.
                    if (!ExtensionPresent(pg)) return 0;
                    string timeCol = TimeColumn(pg);
                    // pg_stat_statements keeps separate rows per user and database for one
                    // queryid; GROUP BY queryid sums them into one row per statement.
                    using (NpgsqlCommand cmd = new NpgsqlCommand(
                        "SELECT queryid, SUM(calls), SUM(" + timeCol + ") AS total_time, SUM(rows), " +
                        "       SUM(shared_blks_read), SUM(shared_blks_hit) " +
                        "FROM pg_stat_statements WHERE calls > 0 AND queryid IS NOT NULL GROUP BY queryid", pg))

                    {
                        cmd.CommandTimeout = 10;
                        using (NpgsqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Defensive, as the WHERE clause already excludes null queryids.
                                if (r.IsDBNull(0)) continue;
                                byte[] key = QueryIdBytes(r.GetInt64(0));
                                long calls = ToLong(r, 1);
                                double totalMs = ToDouble(r, 2);
                                long rowsP = ToLong(r, 3);
                                long readsP = ToLongN(r, 4);
                                long hitsP = ToLongN(r, 5);
                                // Values follow the column order set up in BuildTvp.
                                tvp.Rows.Add(server.ServerId, key, captureTimeUtc, calls,
                                    totalMs, rowsP, readsP, hitsP);
                                count++;
                            }
                        }
                    }
                }
                // An empty snapshot makes no repository call.
                if (count > 0) Store(tvp);
                return count;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return -1;
            }
        }

        private static bool ExtensionPresent(NpgsqlConnection pg)
        {
            try
            {
                using (NpgsqlCommand c = new NpgsqlCommand(
                    "SELECT 1 FROM pg_extension WHERE extname = 'pg_stat_statements'", pg))
                {
                    object o = c.ExecuteScalar();
                    // No row means the extension is not installed in the database this connection
                    // points at.
                    return o != null && o != DBNull.Value;
                }
            }
            catch
            {
                // Any failure of the probe counts as absent, which makes Collect return 0 rather
                // than -1.
                return false;
            }
        }

        private static string TimeColumn(NpgsqlConnection pg)
        {
            // PostgreSQL 13+ names the column total_exec_time; older builds total_time.
            try
            {
                using (NpgsqlCommand c = new NpgsqlCommand(
                    "SELECT 1 FROM information_schema.columns " +
                    "WHERE table_name = 'pg_stat_statements' AND column_name = 'total_exec_time'", pg))
                {
                    object o = c.ExecuteScalar();
                    return (o != null && o != DBNull.Value) ? "total_exec_time" : "total_time";
                }
            }
            catch
            {
                // If the probe itself fails, the older column name is assumed.
                return "total_time";
            }
        }

        private static DataTable BuildTvp()
        {
            DataTable t = new DataTable();
            t.Columns.Add("ServerId", typeof(long));
            t.Columns.Add("QueryHash", typeof(byte[]));
            t.Columns.Add("IntervalUtc", typeof(DateTime));
            t.Columns.Add("Calls", typeof(long));
            t.Columns.Add("TotalTimeMs", typeof(double));
            t.Columns.Add("RowsProcessed", typeof(long));
            t.Columns.Add("SharedBlksRead", typeof(long));
            t.Columns.Add("SharedBlksHit", typeof(long));
            return t;
        }

        private static void Store(DataTable tvp)
        {
            using (SqlConnection cn = new SqlConnection(RepositoryCs))
            using (SqlCommand cmd = new SqlCommand("dbo.sqlp_pgwait_usp_InsertQueryStats", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Sent as a table-valued parameter of the named repository table type.
                SqlParameter p = cmd.Parameters.AddWithValue("@Stats", tvp);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.sqlp_pgwait_QueryStatsType";
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static string RepositoryCs { get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; } }

        private static byte[] QueryIdBytes(long queryId)
        {
            // Raw 8 bytes of the signed queryid.
            return BitConverter.GetBytes(queryId);
        }

        private static long ToLong(IDataRecord r, int i)
        {
            // Convert.ToInt64 accepts the numeric type PostgreSQL returns for SUM over bigint;
            // NULL becomes 0.
            return r.IsDBNull(i) ? 0L : Convert.ToInt64(r.GetValue(i));
        }

        private static long ToLongN(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? 0L : Convert.ToInt64(r.GetValue(i));
        }

        private static double ToDouble(IDataRecord r, int i)
        {
            // NULL totals become 0.
            return r.IsDBNull(i) ? 0d : Convert.ToDouble(r.GetValue(i));
        }
    }
}
