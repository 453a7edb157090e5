/*
 * Samples the active sessions of one PostgreSQL server about once a second for close to a minute
 * and counts how often each combination of wait type, wait event, database and query identity is
 * seen. CollectAndStore drives the run: it opens one Npgsql connection, calls SampleOnce
 * repeatedly to fill three dictionaries kept for the whole run, then passes them to WriteMinutely
 * and WriteQueryText. Each of those sends a DataTable to a SQL Server stored procedure through
 * ExecTvp. Query identity is a 16-character hex string, built from either query_id or an MD5
 * prefix of the whitespace-collapsed text, which HexToBytes later turns into 8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Npgsql;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// PostgreSQL Top Waits collector.
    ///
    /// Samples pg_stat_activity at 58 samples/minute, groups active
    /// sessions (excluding its own backend) by wait type+wait event+
    /// db+query hash, then writes the per-bucket sample counts and the
    /// normalized query texts into the repository database. Runs
    /// synchronously per target; owns its own Npgsql connection lifetime.
    /// </summary>
    public static class PostgresWaitCollector
    {
        /// <summary>
        /// Grouping key for one bucket. SampleOnce always sets Hash, and stores WaitEvent and Db as
        /// null rather than empty so they reach the repository as DBNull.
        /// </summary>
        private struct BucketKey : IEquatable<BucketKey>
        {
            public string Hash;
            public string WaitType;
            public string WaitEvent;
            public string Db;

            public bool Equals(BucketKey o)
            {
                // Here null equals only null, while GetHashCode treats null as empty. Keys that
                // are equal still hash alike, which is all Dictionary needs.
                return Hash == o.Hash && WaitType == o.WaitType
                    && WaitEvent == o.WaitEvent && Db == o.Db;
            }

            public override bool Equals(object o)
            {
                return o is BucketKey && Equals((BucketKey)o);
            }

            public override int GetHashCode()
            {
                // unchecked lets the multiply-and-add wrap around on overflow instead of throwing
                // when arithmetic checking is on.
                unchecked
                {
                    int h = 17;
                    h = (h * 31) + (Hash ?? "").GetHashCode();
                    h = (h * 31) + (WaitType ?? "").GetHashCode();
                    h = (h * 31) + (WaitEvent ?? "").GetHashCode();
                    h = (h * 31) + (Db ?? "").GetHashCode();
                    return h;
                }
            }
        }

        /// <summary>
        /// 58 samples with a 1000 ms sleep between them means 57 sleeps, so a run takes at least 57
        /// seconds plus the time of every query.
        /// </summary>
        private const int SamplesPerMinute = 58;
        private const int SampleGapMs = 1000;

        /// <summary>
        /// Holds the exception from the latest failed CollectAndStore call. It is cleared at the
        /// start of each call, so read it right after a -1 result.
        /// </summary>
        public static Exception LastError = null;

        /// <summary>
        /// Run one minute's sampling for one PostgreSQL target
        /// connection string, then persist. Returns the number of buckets
        /// written, or -1 if an exception occurred.
        /// </summary>
        public static int CollectAndStore(long serverId, string pgConnectionString)
        {
            LastError = null;
            try
            {
                // The interval is taken before sampling starts, so rows are stamped with the
                // minute the run began. For example, 12:34:56.789 becomes 12:34:00, although with
                // 57 seconds of sleeps the sampling ends in the next minute.
                DateTime nowUtc = DateTime.UtcNow;
                // Floor to the exact minute start (seconds/ms zeroed).
                DateTime intervalUtc = new DateTime(
                    nowUtc.Year, nowUtc.Month, nowUtc.Day,
                    nowUtc.Hour, nowUtc.Minute, 0, DateTimeKind.Utc);

                // --- Phase 1: sample ---
                Dictionary<BucketKey, int> buckets = new Dictionary<BucketKey, int>();
                // textByHash keeps the first normalized text seen for a hash. dbByHash keeps the
                // last non-empty database name seen for it.
                Dictionary<string, string> textByHash = new Dictionary<string, string>();
                Dictionary<string, string> dbByHash = new Dictionary<string, string>();

                using (NpgsqlConnection cn = new NpgsqlConnection(pgConnectionString))
                {
                    cn.Open();
                    for (int s = 0; s < SamplesPerMinute; s++)
                    {
                        SampleOnce(cn, buckets, textByHash, dbByHash);
                        // No sleep follows the final sample, so the write starts straight away.
                        if (s < SamplesPerMinute - 1)
                        {
                            Thread.Sleep(SampleGapMs);
                        }
                    }
                }

                // Every row read adds a bucket and, for a new hash, a text entry, so an empty
                // buckets map also means there is no text to write.
                if (buckets.Count == 0)
                {
                    return 0; // Nothing waited this minute; skip the write.
                }

                // --- Phase 2: write back ---
                WriteMinutely(serverId, intervalUtc, buckets);
                // This runs after the minutely write. If it throws, the counts are already stored
                // and the call still returns -1.
                WriteQueryText(serverId, textByHash, dbByHash);
                return buckets.Count;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return -1;
            }
        }

        private static void SampleOnce(
            NpgsqlConnection cn,
            Dictionary<BucketKey, int> buckets,
            Dictionary<string, string> textByHash,
            Dictionary<string, string> dbByHash)
        {
            // COALESCE keeps columns 0 to 3 non-null, so GetString reads them without a DBNull
            // check. A session with no wait event type counts as CPU. The filter drops non-active
            // sessions and this collector's own backend.
            const string sql = @"
SELECT
    COALESCE(wait_event_type, 'CPU') AS wtype,
    COALESCE(wait_event, '')             AS wevent,
    COALESCE(datname, '')                AS dbname,
    COALESCE(query, '')                  AS query,
    query_id
FROM pg_stat_activity
WHERE state = 'active'
  AND pid <> pg_backend_pid();";

            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, cn))
            {
                // Five seconds per sample. A timeout throws and ends the whole run through the
                // catch in CollectAndStore.
                cmd.CommandTimeout = 5;
                using (NpgsqlDataReader r = cmd.ExecuteReader(CommandBehavior.Default))
                {
                    while (r.Read())
                    {
                        string wType = r.GetString(0);
                        string wEvent = r.GetString(1);
                        string dbname = r.GetString(2);
                        string query = r.GetString(3);
                        // Only query_id can be NULL, so it is read as a nullable long.
                        long? queryId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4);

                        string normalized = NormalizeQuery(query);
                        string hashHex;
                        if (queryId.HasValue)
                        {
                            hashHex = QueryIdHex(queryId.Value);
                        }
                        else
                        {
                            // No query_id available: MD5 of normalized text.
                            hashHex = HashHex(normalized);
                        }
                        // Only the first text per hash is kept, cut to 8000 characters. Later
                        // sightings of the same hash do not replace it.
                        if (!textByHash.ContainsKey(hashHex))
                        {
                            textByHash[hashHex] = Truncate(normalized, 8000);
                        }
                        if (!string.IsNullOrEmpty(dbname))
                        {
                            dbByHash[hashHex] = dbname;
                        }

                        // Empty wait event and database names become null here, so WriteMinutely
                        // writes them as DBNull.
                        BucketKey key = new BucketKey
                        {
                            Hash = hashHex,
                            WaitType = wType,
                            WaitEvent = string.IsNullOrEmpty(wEvent) ? null : wEvent,
                            Db = string.IsNullOrEmpty(dbname) ? null : dbname
                        };
                        int existing;
                        // TryGetValue leaves existing at 0 for a new key, so a first sighting
                        // stores 1 and each later one adds 1.
                        buckets.TryGetValue(key, out existing);
                        buckets[key] = existing + 1;
                    }
                }
            }
        }

        private static void WriteMinutely(
            long serverId, DateTime intervalUtc,
            Dictionary<BucketKey, int> buckets)
        {
            // Rows are added positionally, so the order of values in each object array must follow
            // the order in which these columns are added.
            DataTable tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("IntervalUtc", typeof(DateTime));
            tvp.Columns.Add("QueryHash", typeof(byte[]));
            tvp.Columns.Add("WaitEventType", typeof(string));
            tvp.Columns.Add("WaitEvent", typeof(string));
            tvp.Columns.Add("DatabaseName", typeof(string));
            tvp.Columns.Add("SampleCount", typeof(int));

            foreach (KeyValuePair<BucketKey, int> kv in buckets)
            {
                tvp.Rows.Add(new object[] {
                    serverId, intervalUtc, HexToBytes(kv.Key.Hash),
                    kv.Key.WaitType,
                    (object)kv.Key.WaitEvent ?? DBNull.Value,
                    (object)kv.Key.Db ?? DBNull.Value,
                    kv.Value });
            }

            ExecTvp("dbo.sqlp_pgwait_usp_BulkInsert_Minutely",
                "@Waits", "dbo.sqlp_pgwait_MinutelyType", tvp);
        }

        private static void WriteQueryText(
            long serverId,
            Dictionary<string, string> textByHash,
            Dictionary<string, string> dbByHash)
        {
            if (textByHash.Count == 0) return;

            DataTable tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("QueryHash", typeof(byte[]));
            tvp.Columns.Add("QueryText", typeof(string));
            tvp.Columns.Add("DatabaseName", typeof(string));

            foreach (KeyValuePair<string, string> kv in textByHash)
            {
                string db;
                // A hash whose sessions never reported a database leaves db null, and it is
                // written as DBNull.
                dbByHash.TryGetValue(kv.Key, out db);
                tvp.Rows.Add(new object[] {
                    serverId, HexToBytes(kv.Key),
                    (object)kv.Value ?? DBNull.Value,
                    (object)db ?? DBNull.Value });
            }

            ExecTvp("dbo.sqlp_pgwait_usp_UpsertQueryText",
                "@Texts", "dbo.sqlp_pgwait_QueryTextType", tvp);
        }

        private static void ExecTvp(string proc, string param, string typeName, DataTable tvp)
        {
            // A fresh repository connection is opened for each table sent and closed when the
            // procedure returns.
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(proc, cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlParameter p = cmd.Parameters.AddWithValue(param, tvp);
                    p.SqlDbType = SqlDbType.Structured;
                    p.TypeName = typeName;
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static string NormalizeQuery(string q)
        {
            // Null or empty input gives an empty string, which HashHex then hashes like any other
            // text.
            if (string.IsNullOrEmpty(q)) return "";
            // Collapse whitespace (literals are preserved as written;
            // no constant parameterization is done).
            StringBuilder sb = new StringBuilder(q.Length);
            bool lastWasSpace = false;
            foreach (char c in q)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!lastWasSpace) sb.Append(' ');
                    lastWasSpace = true;
                }
                else
                {
                    sb.Append(c);
                    lastWasSpace = false;
                }
            }
            // Trace: "SELECT  1;\n" collapses to "SELECT 1; ", trims to "SELECT 1;", and loses
            // every trailing semicolon to give "SELECT 1". A space between two semicolons stops
            // TrimEnd at that space.
            return sb.ToString().Trim().TrimEnd(';').Trim();
        }

        private static string HashHex(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(16);
                // Only the first 8 of the 16 MD5 bytes are kept. This gives 16 hex characters, the
                // same length QueryIdHex produces, so both kinds of hash become 8 bytes in
                // HexToBytes.
                for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Render a Postgres query_id (a signed 64-bit integer; may be
        /// negative) as 16 lowercase hex characters, one pair per byte in
        /// the machine's byte order.
        /// </summary>
        private static string QueryIdHex(long queryId)
        {
            // For example, a query_id of 1 gives "0100000000000000" on a little-endian machine,
            // and -1 gives "ffffffffffffffff".
            byte[] b = BitConverter.GetBytes(queryId); // little-endian on x64
            StringBuilder sb = new StringBuilder(16);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }

        private static byte[] HexToBytes(string hex)
        {
            // Two hex digits are read per byte. With an odd length the last digit is ignored, and
            // a non-hex pair throws. Inputs here are always 16 characters, giving 8 bytes.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static string Truncate(string s, int max)
        {
            // Null and empty strings come back unchanged. The cut counts UTF-16 chars, not bytes.
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length > max ? s.Substring(0, max) : s;
        }

        private static string RepositoryConnectionString
        {
            get
            {
                // Read from the application configuration on every access; nothing is cached.
                return System.Configuration.ConfigurationManager
                    .ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            }
        }
    }
}
