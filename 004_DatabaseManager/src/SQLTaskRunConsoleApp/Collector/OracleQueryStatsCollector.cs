/*
 * Takes one snapshot of per-statement totals from an Oracle server's v$sqlstats and stores it in
 * the repository as a single interval. Collect reads the grouped rows and hashes each sql_id into
 * an 8-byte key. It converts the time columns to milliseconds and adds a row to the table from
 * BuildTvp. Store then sends that table in one stored-procedure call, and errors are reported
 * through LastError with a -1 result.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using SQLTaskRunConsoleApp.Shared;

namespace SQLTaskRunConsoleApp.Collector
{
    public static class OracleQueryStatsCollector
    {
        public static Exception LastError;

        /// <summary>
        /// Pulls per-statement stats from v$sqlstats (one bulk SELECT,
        /// sql_id-keyed) and writes them to the repository as one interval.
        /// Excludes cursors parsed by SYS. Returns rows inserted.
        /// </summary>
        public static int Collect(MonitoredServer server)
        {
            LastError = null;
            // A null server, or any EngineType other than the exact, case-sensitive "Oracle",
            // returns 0 with no query.
            if (server == null || server.EngineType != "Oracle") return 0;

            try
            {
                var tvp = BuildTvp();
                // The stamp is taken before the query, keeps seconds and fractions, and is shared
                // by every row of this call.
                DateTime intervalUtc = DateTime.UtcNow;
                int n = 0;

                using (var cn = new OracleConnection(server.BuildOracleConnectionString(10)))
                {
                    cn.Open();

                    // A sql_id is dropped if any v$sql row for it was parsed by SYS, and the SUMs
                    // fold the view's rows for one sql_id into one row. The values are the view's
                    // totals at query time; no difference against an earlier snapshot is taken
                    // here.
                    const string sql = @"
SELECT sql_id, SUM(executions), SUM(elapsed_time), SUM(cpu_time), SUM(buffer_gets), SUM(disk_reads), SUM(rows_processed)
FROM   v$sqlstats s
WHERE  executions > 0
   AND sql_id IS NOT NULL
   AND NOT EXISTS (
         SELECT 1 FROM v$sql q
         WHERE q.sql_id = s.sql_id AND q.parsing_schema_name = 'SYS'
       )
GROUP BY sql_id";

                    using (var cmd = new OracleCommand(sql, cn))
                    {
                        cmd.CommandTimeout = 10;
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string sqlId = rd.IsDBNull(0) ? null : rd.GetString(0);
                                // Rows with a null or empty sql_id are skipped, so every stored
                                // row has a hash source.
                                if (string.IsNullOrEmpty(sqlId)) continue;

                                byte[] hash   = HashBytes(sqlId);
                                long execs    = ToLong(rd, 1);
                                // v$sqlstats reports times in microseconds, so dividing by 1000
                                // gives milliseconds: 2,500,000 becomes 2500.
                                double elapMs = ToDouble(rd, 2) / 1000.0;
                                double cpuMs  = ToDouble(rd, 3) / 1000.0;
                                long bufG     = ToLongN(rd, 4);
                                long dskR     = ToLongN(rd, 5);
                                long rowsP    = ToLongN(rd, 6);

                                // Values go in BuildTvp's column order, since Rows.Add fills
                                // columns by position.
                                tvp.Rows.Add(server.ServerId, hash, intervalUtc,
                                             execs, elapMs, cpuMs, bufG, dskR, rowsP);
                                n++;
                            }
                        }
                    }
                }

                // A call that found no rows never opens a repository connection.
                if (n > 0) Store(tvp);
                return n;
            }
            catch (Exception ex) { LastError = ex; return -1; }
        }

        private static DataTable BuildTvp()
        {
            var t = new DataTable();
            t.Columns.Add("ServerId",      typeof(long));
            t.Columns.Add("QueryHash",     typeof(byte[]));
            t.Columns.Add("IntervalUtc",   typeof(DateTime));
            t.Columns.Add("Executions",    typeof(long));
            t.Columns.Add("ElapsedMs",     typeof(double));
            t.Columns.Add("CpuMs",         typeof(double));
            t.Columns.Add("BufferGets",    typeof(long));
            t.Columns.Add("DiskReads",     typeof(long));
            t.Columns.Add("RowsProcessed", typeof(long));
            return t;
        }

        private static void Store(DataTable tvp)
        {
            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand("dbo.sqlp_orwait_usp_InsertQueryStats", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                var p = cmd.Parameters.AddWithValue("@Stats", tvp);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName  = "dbo.sqlp_orwait_QueryStatsType";
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static string RepositoryCs
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        private static byte[] HashBytes(string s)
        {
            using (var md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                // The first 8 digest bytes form the key, so every QueryHash value is exactly 8
                // bytes.
                byte[] b = new byte[8]; Array.Copy(h, b, 8);
                return b;
            }
        }

        /// <summary>
        /// NULL becomes 0. A value outside the long range makes Convert throw, which Collect turns
        /// into -1.
        /// </summary>
        private static long ToLong(IDataRecord r, int i)  { return r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i)); }
        private static long ToLongN(IDataRecord r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i)); }
        private static double ToDouble(IDataRecord r, int i) { return r.IsDBNull(i) ? 0.0 : Convert.ToDouble(r.GetValue(i)); }
    }
}
