/*
 * Samples active foreground statements on a MySQL-family server once a second and stores
 * per-minute counts keyed by statement text hash, wait category, wait event and schema.
 * CollectAndStore holds one source connection open while SampleOnce runs 58 times. Each pass
 * increments counters in a shared bucket dictionary and records the first normalized text seen for
 * each hash. After sampling, the buckets and then the query texts go to the repository, each
 * through ExecTvp as one table-valued procedure call on its own connection. Failures surface only
 * through LastError and a -1 result.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using MySql.Data.MySqlClient;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// Samples MySQL/Percona/MariaDB performance_schema over each cycle and
    /// writes per-minute wait buckets to the repository.
    ///
    /// Technique: 58 SELECTs over the cycle, one second apart; each
    /// active (non-idle) thread+wait is counted into a per-minute bucket keyed
    /// on (normalized-query-hash, wait category, wait event, database). This is a
    /// sampling approximation of wait-time-per-query, accurate enough to rank and
    /// trend without per-event storage.
    ///
    /// Connection: the caller passes the source connection string explicitly.
    /// </summary>
    public static class MySqlWaitCollector
    {
        /// <summary>
        /// There is a 1000 ms sleep between samples but none after the last, so one call sleeps 57
        /// seconds plus the time of 58 queries.
        /// </summary>
        private const int SamplesPerMinute = 58;
        private const int SampleGapMs = 1000;   // one sample per second

        /// <summary>
        /// Reset at the start of each CollectAndStore and set only on the -1 path; as a static, it
        /// is shared by all callers.
        /// </summary>
        public static Exception LastError;


        /// <summary>
        /// Dictionary key for one bucket. Two keys match only when all four strings match
        /// ordinally, with null kept distinct from empty.
        /// </summary>
        private struct BucketKey : IEquatable<BucketKey>
        {
            public string Hash;
            public string WaitType;
            public string WaitEvent;
            public string Db;

            public bool Equals(BucketKey o) =>
                Hash == o.Hash && WaitType == o.WaitType &&
                WaitEvent == o.WaitEvent && Db == o.Db;

            public override bool Equals(object o) =>
                o is BucketKey && Equals((BucketKey)o);

            /// <summary>
            /// Nulls hash as empty strings, so a null and an empty field share a hash while Equals
            /// still tells them apart, which keeps the hash contract intact. unchecked lets the
            /// multiply-and-add wrap on overflow even when the project enables overflow checking.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = 17;
                    h = h * 31 + (Hash ?? "").GetHashCode();
                    h = h * 31 + (WaitType ?? "").GetHashCode();
                    h = h * 31 + (WaitEvent ?? "").GetHashCode();
                    h = h * 31 + (Db ?? "").GetHashCode();
                    return h;
                }
            }
        }

        private static string RepositoryConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }


        public static int CollectAndStore(long serverId, string myConnectionString)
        {
            LastError = null;
            try
            {
                DateTime nowUtc = DateTime.UtcNow;
                // The interval is the start time truncated to the minute and taken before
                // sampling. A run begun at 10:15:42 is stored under 10:15:00 even though its
                // samples reach into 10:16.
                DateTime minuteUtc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day,
                                                  nowUtc.Hour, nowUtc.Minute, 0, DateTimeKind.Utc);

                // Counts are sample hits: a statement seen in 10 of the 58 passes with the same
                // wait and schema ends with a count of 10.
                var buckets = new Dictionary<BucketKey, int>();
                // Maps each hash to its normalized text, keeping only the first text seen for that
                // hash.
                var textByHash = new Dictionary<string, string>();

                using (var cn = new MySqlConnection(myConnectionString))
                {
                    cn.Open();
                    for (int i = 0; i < SamplesPerMinute; i++)
                    {
                        SampleOnce(cn, buckets, textByHash);
                        // Skipping the sleep after the final pass avoids an idle second before the
                        // writes.
                        if (i < SamplesPerMinute - 1) System.Threading.Thread.Sleep(SampleGapMs);
                    }
                }

                // If no sample found an active statement, neither repository write happens.
                if (buckets.Count == 0) return 0;

                WriteMinutely(serverId, minuteUtc, buckets);
                // Text is written after the minute rows, in a separate call. If it fails the
                // method returns -1 even though the minute rows were already written.
                WriteQueryText(serverId, textByHash);
                // The return is the number of distinct buckets, not the number of samples taken or
                // statements seen.
                return buckets.Count;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return -1;
            }
        }

        /// <summary>
        /// Each query row is one in-progress statement on another foreground connection. A thread
        /// with no open wait gets the name RUNNING, which CategorizeWait maps to CPU and the key
        /// stores as a null WaitEvent. The COALESCEs make every column non-null, so GetString never
        /// meets a DBNull here.
        /// </summary>
        private static void SampleOnce(MySqlConnection cn,
                                       Dictionary<BucketKey, int> buckets,
                                       Dictionary<string, string> textByHash)
        {
            // One SELECT over performance_schema: active (non-idle) thread/waits
            // joined to the running statement. Excludes this connection.
            const string sql = @"
SELECT
    COALESCE(w.EVENT_NAME, 'RUNNING')  AS wait_name,
    COALESCE(s.CURRENT_SCHEMA, '')     AS db_name,
    COALESCE(s.SQL_TEXT, '')           AS sql_text
FROM performance_schema.threads t
JOIN performance_schema.events_statements_current s ON s.THREAD_ID = t.THREAD_ID
LEFT JOIN performance_schema.events_waits_current w
       ON w.THREAD_ID = t.THREAD_ID AND w.END_EVENT_ID IS NULL
WHERE t.PROCESSLIST_ID IS NOT NULL
  AND t.TYPE = 'FOREGROUND'
  AND s.SQL_TEXT IS NOT NULL
  AND s.END_EVENT_ID IS NULL
  AND t.PROCESSLIST_ID <> CONNECTION_ID();";

            using (var cmd = new MySqlCommand(sql, cn))
            {
                // Each sample gets five seconds; a timeout throws and ends the whole collection
                // with -1.
                cmd.CommandTimeout = 5;
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string waitEvent = rd.GetString(0);
                        string db        = rd.GetString(1);
                        string query     = rd.GetString(2);

                        string waitType  = CategorizeWait(waitEvent);
                        string normalized = NormalizeQuery(query);
                        string hashHex   = HashHex(normalized);

                        if (!textByHash.ContainsKey(hashHex))
                            textByHash[hashHex] = Truncate(normalized, 8000);

                        // WaitEvent is capped at 120 characters and the stored query text at 8000.
                        var key = new BucketKey
                        {
                            Hash = hashHex,
                            WaitType = waitType,
                            WaitEvent = waitEvent == "RUNNING" ? null : Truncate(waitEvent, 120),
                            Db = string.IsNullOrEmpty(db) ? null : db
                        };
                        int cur;
                        // TryGetValue leaves cur at 0 for a new key, so the first hit stores 1.
                        buckets.TryGetValue(key, out cur);
                        buckets[key] = cur + 1;
                    }
                }
            }
        }

        // Maps a performance_schema event name into the app's Wait_Type palette.
        private static string CategorizeWait(string ev)
        {
            // Prefix checks run first, so an event such as wait/io/socket/... counts as IO, not
            // Network. The Network test only catches names no prefix matched. Null, empty and
            // RUNNING all count as CPU.
            if (string.IsNullOrEmpty(ev) || ev == "RUNNING") return "CPU";
            string e = ev.ToLowerInvariant();
            if (e.StartsWith("wait/io"))    return "IO";
            if (e.StartsWith("wait/lock"))  return "Lock";
            if (e.StartsWith("wait/synch")) return "Synch";
            if (e.Contains("/net") || e.Contains("network")) return "Network";
            if (e.StartsWith("idle")) return "Idle";
            return "Other";
        }

        private static void WriteMinutely(long serverId, DateTime intervalUtc,
                                          Dictionary<BucketKey, int> buckets)
        {
            // Rows.Add fills columns by position, so the value order below must follow this column
            // order.
            var tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("IntervalUtc", typeof(DateTime));
            tvp.Columns.Add("QueryHash", typeof(byte[]));
            tvp.Columns.Add("WaitEventType", typeof(string));
            tvp.Columns.Add("WaitEvent", typeof(string));
            tvp.Columns.Add("DatabaseName", typeof(string));
            tvp.Columns.Add("SampleCount", typeof(int));

            foreach (var kv in buckets)
            {
                // The 16-character hex hash becomes its 8 raw bytes here, and null wait events and
                // schemas go as DBNull.
                tvp.Rows.Add(serverId, intervalUtc, HexToBytes(kv.Key.Hash),
                             kv.Key.WaitType,
                             kv.Key.WaitEvent == null ? (object)DBNull.Value : kv.Key.WaitEvent,
                             kv.Key.Db        == null ? (object)DBNull.Value : kv.Key.Db,
                             kv.Value);
            }

            ExecTvp("dbo.sqlp_mywait_usp_BulkInsert_Minutely", "@Waits",
                    "dbo.sqlp_mywait_MinutelyType", tvp);
        }

        private static void WriteQueryText(long serverId, Dictionary<string, string> textByHash)
        {
            // A non-empty bucket set always comes with at least one text, since SampleOnce fills
            // both in the same step.
            if (textByHash.Count == 0) return;

            var tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("QueryHash", typeof(byte[]));
            tvp.Columns.Add("QueryText", typeof(string));

            foreach (var kv in textByHash)
                tvp.Rows.Add(serverId, HexToBytes(kv.Key),
                             kv.Value == null ? (object)DBNull.Value : kv.Value);

            ExecTvp("dbo.sqlp_mywait_usp_UpsertQueryText", "@Texts",
                    "dbo.sqlp_mywait_QueryTextType", tvp);
        }

        /// <summary>
        /// Opens a fresh repository connection per call, so the minute and text writes do not share
        /// a transaction.
        /// </summary>
        private static void ExecTvp(string proc, string param, string typeName, DataTable tvp)
        {
            using (var cn = new SqlConnection(RepositoryConnectionString))
            using (var cmd = new SqlCommand(proc, cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                var p = cmd.Parameters.AddWithValue(param, tvp);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName  = typeName;
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        // ---------------- helpers ----------------

        // Collapse whitespace for a stable, diff-resistant hash/grouping key.
        private static string NormalizeQuery(string q)
        {
            // Any run of whitespace collapses to one space; then the edges are trimmed and
            // trailing semicolons removed. Example: "SELECT  *\n FROM t ;" becomes "SELECT * FROM
            // t ;" and then "SELECT * FROM t". Literals and letter case are kept, so statements
            // differing only in a constant hash apart.
            if (string.IsNullOrEmpty(q)) return "";
            var sb = new StringBuilder(q.Length);
            bool lastSpace = false;
            foreach (char c in q)
            {
                if (char.IsWhiteSpace(c)) { if (!lastSpace) sb.Append(' '); lastSpace = true; }
                else { sb.Append(c); lastSpace = false; }
            }
            return sb.ToString().Trim().TrimEnd(';').Trim();
        }

        // MD5 of the normalized text, returned as lowercase hex. MD5 here is only a
        // dedup/grouping key, never used cryptographically.
        private static string HashHex(string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder(16);
                // Only the first 8 of the 16 digest bytes are kept, giving 16 lowercase hex
                // characters.
                for (int i = 0; i < 8; i++) sb.Append(b[i].ToString("x2")); // first 8 bytes = "hash"
                return sb.ToString();
            }
        }

        /// <summary>
        /// Expects an even-length hex string such as HashHex produces; 16 characters yield 8 bytes.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static string Truncate(string s, int max)
        {
            // Null and empty strings pass through unchanged; otherwise the first max characters
            // are kept.
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
