/*
 * Samples Oracle's V$SESSION once a second for about a minute and counts how often active user
 * sessions are seen on CPU or in each non-Idle wait, keyed by statement hash, wait class, event
 * and database. CollectAndStore drives everything on one Oracle connection: it reads the database
 * name, probes for multitenant support, runs SampleOnce 58 times into a shared bucket dictionary,
 * then looks up statement text for every sql_id seen. Buckets whose statement was parsed under SYS
 * are then dropped. The rest go to the SQL Server repository as one row per bucket for the minute,
 * followed by the statement texts, both through table-valued stored procedure calls.
 */
namespace SQLTaskRunConsoleApp.Collector
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Oracle.ManagedDataAccess.Client;

    /// <summary>
    /// Collects "what the session is waiting on" from Oracle's V$SESSION. This is a sampled
    /// measure: a session seen waiting in 2 of the 58 samples counts 2 toward its bucket.
    /// Sampling is brief (58 × ~1s) and aggregated into per-minute buckets, which are stored
    /// in the repository together with the statement text.
    /// </summary>
    public static class OracleWaitCollector
    {
        // Sample ~58× per cycle (one per second), aggregated into ONE record per minute.
        private const int SamplesPerMinute = 58;
        private const int SampleGapMs = 1000;

        public static Exception LastError;

        /// <summary>
        /// Identifies one bucket; string == makes two null fields equal, and GetHashCode treats
        /// null as "" so equal keys always hash alike.
        /// </summary>
        private struct BucketKey : IEquatable<BucketKey>
        {
            public string Hash, WaitType, WaitEvent, Db;
            public bool Equals(BucketKey o) { return Hash == o.Hash && WaitType == o.WaitType && WaitEvent == o.WaitEvent && Db == o.Db; }
            public override bool Equals(object o) { return o is BucketKey && Equals((BucketKey)o); }
            /// <summary>
            /// Folds the four field hashes with the usual 17/31 multiply-and-add; unchecked lets
            /// the arithmetic wrap on overflow instead of throwing.
            /// </summary>
            public override int GetHashCode() { unchecked { return ((((17 * 31 + (Hash ?? "").GetHashCode()) * 31 + (WaitType ?? "").GetHashCode()) * 31 + (WaitEvent ?? "").GetHashCode()) * 31 + (Db ?? "").GetHashCode()); } }
        }

        /// <summary>Returns rows bucketed (per minute), 0 when nothing was sampled, or -1 on error (LastError holds the exception).</summary>
        public static int CollectAndStore(long serverId, string oracleConnectionString)
        {
            // Cleared on each call so a value left here always belongs to the most recent failed
            // run.
            LastError = null;
            try
            {
                DateTime now = DateTime.UtcNow;
                // Cuts the start time down to its minute, e.g. 14:37:52 UTC becomes 14:37:00;
                // every bucket of the run is stamped with this value.
                DateTime interval = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
                Dictionary<BucketKey, int> buckets = new Dictionary<BucketKey, int>();
                HashSet<string> sqlIdsSeen = new HashSet<string>(StringComparer.Ordinal);
                // Filled by ResolveSqlText keyed by statement hash, not by sql_id, and later
                // written keyed the same way.
                Dictionary<string, string> textBySqlId = new Dictionary<string, string>();
                Dictionary<string, string> hashBySqlId = new Dictionary<string, string>(StringComparer.Ordinal);
                // Receives the hashes of statements whose v$sql parsing schema is SYS.
                HashSet<string> sysHashes = new HashSet<string>(StringComparer.Ordinal);

                using (OracleConnection cn = new OracleConnection(oracleConnectionString))
                {
                    cn.Open();
                    // Returns null when the name is empty or unreadable; SampleOnce then binds
                    // DBNull for :dbname.
                    string dbName = ResolveDbName(cn);   // captured once
                    bool pdbMode = TryPdbMode(cn);       // con_id available only on multitenant hosts
                    for (int i = 0; i < SamplesPerMinute; i++)
                    {
                        SampleOnce(cn, buckets, sqlIdsSeen, hashBySqlId, dbName, pdbMode);
                        // Skips the sleep after the last sample, so a run has 57 one-second gaps
                        // plus the time of the queries.
                        if (i < SamplesPerMinute - 1) Thread.Sleep(SampleGapMs);
                    }

                    // Hash SQL Text lookup via sql_id.
                    ResolveSqlText(cn, sqlIdsSeen, hashBySqlId, textBySqlId, sysHashes);
                }

                // Drop every bucket whose statement was parsed under the SYS schema.
                if (sysHashes.Count > 0)
                {
                    // Keys are gathered first because a Dictionary cannot be modified while its
                    // Keys collection is being enumerated.
                    List<BucketKey> remove = new List<BucketKey>();
                    foreach (BucketKey k in buckets.Keys)
                        if (sysHashes.Contains(k.Hash)) remove.Add(k);
                    foreach (BucketKey k in remove) buckets.Remove(k);
                }

                // When nothing survived sampling and SYS filtering, nothing is written to the
                // repository.
                if (buckets.Count == 0) return 0;
                WriteMinutely(serverId, interval, buckets);
                // Each write opens its own repository connection, so the per-minute rows are
                // already stored if the text write then throws.
                WriteQueryText(serverId, textBySqlId);
                return buckets.Count;
            }
            catch (Exception ex)
            {
                // Any failure, Oracle or repository, ends up here; buckets gathered so far are
                // discarded.
                LastError = ex;
                return -1;
            }
        }

        /// <summary>Oracle 12c+ multitenant: con_id/v$containers exist only when the DB is a CDB.
        /// Probe once so the sampling query can attribute waits to the right PDB.</summary>
        private static bool TryPdbMode(OracleConnection cn)
        {
            try
            {
                // The join fails with an OracleException when v$containers or the con_id column
                // does not exist, which selects non-PDB mode; other exception types propagate to
                // the caller.
                using (OracleCommand cmd = new OracleCommand("SELECT COUNT(*) FROM v$session s, v$containers c WHERE c.con_id = s.con_id AND ROWNUM <= 1", cn))
                { cmd.CommandTimeout = 5; cmd.ExecuteScalar(); return true; }
            }
            catch (OracleException) { return false; }
        }

        /// <summary>Database name from v$database, trimmed and cut to 128 characters;
        /// null when empty or not readable.</summary>
        private static string ResolveDbName(OracleConnection cn)
        {
            try
            {
                using (OracleCommand cmd = new OracleCommand("SELECT name FROM v$database", cn))
                {
                    cmd.CommandTimeout = 5;
                    object v = cmd.ExecuteScalar();
                    // No row or a NULL name both give null.
                    if (v == null || v == DBNull.Value) return null;
                    string s = v.ToString().Trim();
                    return s.Length == 0 ? null : Truncate(s, 128);
                }
            }
            catch (OracleException) { return null; }
        }

        // Runs SamplesPerMinute times per cycle; kept on one round trip and capped at a few
        // seconds so a slow database can never outlast the cycle. DBNAME carries the database
        // (or PDB) each session is in.
        private static void SampleOnce(OracleConnection cn, Dictionary<BucketKey, int> buckets, HashSet<string> sqlIdsSeen, Dictionary<string, string> hashBySqlId, string dbName, bool pdbMode)
        {
            // Only USER sessions that are ACTIVE, either on CPU or in a non-Idle wait,
            // excluding our own monitoring session.
            string dbExpr = pdbMode ? "NVL((SELECT c.name FROM v$containers c WHERE c.con_id = s.con_id), :dbname)" : ":dbname";
            // {DB} is a placeholder replaced below with either the bind variable or the
            // container-name subquery.
            const string sqlBase = @"
SELECT
    CASE WHEN s.state = 'WAITING' THEN NVL(s.wait_class, 'Other')
         ELSE 'CPU' END                            AS wclass,
    CASE WHEN s.state = 'WAITING' THEN NVL(s.event, '')
         ELSE '' END                               AS wevent,
    NVL(s.sql_id, '')                              AS sql_id,
    " + "{DB}" + @"                                AS dbn
FROM v$session s
WHERE s.type = 'USER'
  AND s.status = 'ACTIVE'
  AND s.sid <> SYS_CONTEXT('USERENV','SID')
  AND (s.state <> 'WAITING' OR s.wait_class IS NULL OR s.wait_class <> 'Idle')";
            // In PDB mode the subquery names the container of each session and falls back to
            // :dbname when no container matches.
            string sql = sqlBase.Replace("{DB}", dbExpr);
            using (OracleCommand cmd = new OracleCommand(sql, cn))
            {
                cmd.CommandTimeout = 5;   // never let a slow V$SESSION read outlast the 60s cycle
                // Binds :dbname by name; it can appear inside the subquery and in NVL, so
                // position-based binding would not fit.
                cmd.BindByName = true;
                cmd.Parameters.Add(new OracleParameter("dbname", OracleDbType.Varchar2, 128)
                { Value = string.IsNullOrEmpty(dbName) ? (object)DBNull.Value : dbName });
                using (OracleDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Column 0 is never NULL: the CASE yields CPU or NVL of the wait class
                        // with 'Other'.
                        string wclass = r.GetString(0);
                        string wevent = r.IsDBNull(1) ? "" : r.GetString(1);
                        string sqlId = r.IsDBNull(2) ? "" : r.GetString(2);
                        string dbn = r.IsDBNull(3) ? "" : r.GetString(3);
                        // Sessions with no sql_id are all hashed from the same literal, so they
                        // share one bucket per wait type, event and database.
                        string qhash = HashHex(string.IsNullOrEmpty(sqlId) ? "unknown" : sqlId);
                        if (!string.IsNullOrEmpty(sqlId))
                        {
                            sqlIdsSeen.Add(sqlId);
                            // HashHex is deterministic, so keeping the first hash per sql_id is
                            // enough for ResolveSqlText to map rows back.
                            if (!hashBySqlId.ContainsKey(sqlId)) hashBySqlId[sqlId] = qhash;
                        }
                        // CPU rows and rows with no event get a null WaitEvent, stored as NULL;
                        // events longer than 120 characters are cut.
                        BucketKey key = new BucketKey { Hash = qhash, WaitType = wclass, WaitEvent = wclass == "CPU" || wclass == "Running" || string.IsNullOrEmpty(wevent) ? null : Truncate(wevent, 120), Db = string.IsNullOrEmpty(dbn) ? null : dbn };
                        // TryGetValue leaves c at 0 for a new key, so a session waiting on the
                        // same event in 3 of the samples ends with a count of 3.
                        int c; buckets.TryGetValue(key, out c); buckets[key] = c + 1;
                    }
                }
            }
        }

        private static void ResolveSqlText(OracleConnection cn, HashSet<string> sqlIds, Dictionary<string, string> hashBySqlId, Dictionary<string, string> textByHash, HashSet<string> sysHashes)
        {
            if (sqlIds.Count == 0) return;
            // Copied into a List so GetRange can slice it.
            List<string> ids = new List<string>(sqlIds);
            // Chunk the IN() list into groups of 200 bind parameters.
            for (int off = 0; off < ids.Count; off += 200)
            {
                // Example: 450 ids run as three queries of 200, 200 and 50 bind variables.
                List<string> chunk = ids.GetRange(off, Math.Min(200, ids.Count - off));
                StringBuilder sb = new StringBuilder("SELECT sql_id, sql_text, parsing_schema_name FROM v$sql WHERE sql_id IN (");
                for (int i = 0; i < chunk.Count; i++) sb.Append(i == 0 ? ":p" + i : ",:p" + i);
                sb.Append(")");
                using (OracleCommand cmd = new OracleCommand(sb.ToString(), cn))
                {
                    cmd.CommandTimeout = 8;
                    cmd.BindByName = true;   // match {"p0".."pn"} to :p0.. instead of positional order
                    // Parameter names p0..pn match the :p0..:pn placeholders built above.
                    for (int i = 0; i < chunk.Count; i++) cmd.Parameters.Add("p" + i, chunk[i]);
                    using (OracleDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string sqlId = r.GetString(0);
                            string text = r.IsDBNull(1) ? "" : r.GetString(1);
                            string schema = r.IsDBNull(2) ? "" : r.GetString(2);
                            string hash;
                            // v$sql can return several child cursors per sql_id; only ids recorded
                            // during sampling are used.
                            if (!hashBySqlId.TryGetValue(sqlId, out hash)) continue;
                            // Any SYS-parsed row marks the hash for removal, even if another row
                            // for it was parsed elsewhere.
                            if (string.Equals(schema, "SYS", StringComparison.OrdinalIgnoreCase))
                            {
                                sysHashes.Add(hash);
                            }
                            else if (!textByHash.ContainsKey(hash))
                            {
                                // The first non-SYS text per hash wins; whitespace is collapsed
                                // before the 8000-character cut.
                                textByHash[hash] = Truncate(NormalizeQuery(text), 8000);
                            }
                        }
                    }
                }
            }
        }

        private static void WriteMinutely(long serverId, DateTime intervalUtc, Dictionary<BucketKey, int> buckets)
        {
            // Column names, order and types must line up with the repository table type named in
            // ExecTvp.
            DataTable tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long)); tvp.Columns.Add("IntervalUtc", typeof(DateTime));
            tvp.Columns.Add("QueryHash", typeof(byte[])); tvp.Columns.Add("WaitEventType", typeof(string));
            tvp.Columns.Add("WaitEvent", typeof(string)); tvp.Columns.Add("DatabaseName", typeof(string));
            tvp.Columns.Add("SampleCount", typeof(int));
            foreach (KeyValuePair<BucketKey, int> kv in buckets)
                tvp.Rows.Add(serverId, intervalUtc, HexToBytes(kv.Key.Hash), kv.Key.WaitType,
                    (object)kv.Key.WaitEvent ?? DBNull.Value, (object)kv.Key.Db ?? DBNull.Value, kv.Value);
            ExecTvp("dbo.sqlp_orwait_usp_BulkInsert_Minutely", "@Waits", "dbo.sqlp_orwait_MinutelyType", tvp);
        }

        private static void WriteQueryText(long serverId, Dictionary<string, string> textByHash)
        {
            // No text rows means no repository call at all.
            if (textByHash.Count == 0) return;
            DataTable tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long)); tvp.Columns.Add("QueryHash", typeof(byte[])); tvp.Columns.Add("QueryText", typeof(string));
            foreach (KeyValuePair<string, string> kv in textByHash)
                tvp.Rows.Add(serverId, HexToBytes(kv.Key), (object)kv.Value ?? DBNull.Value);
            ExecTvp("dbo.sqlp_orwait_usp_UpsertQueryText", "@Texts", "dbo.sqlp_orwait_QueryTextType", tvp);
        }

        /// <summary>
        /// Read on every call; a missing entry throws when .ConnectionString is read, which
        /// CollectAndStore reports as -1.
        /// </summary>
        private static string RepositoryConnectionString { get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; } }

        private static void ExecTvp(string proc, string param, string typeName, DataTable tvp)
        {
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(proc, cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                SqlParameter p = cmd.Parameters.AddWithValue(param, tvp);
                // Structured plus TypeName are what make SqlClient send the DataTable as a
                // table-valued parameter.
                p.SqlDbType = SqlDbType.Structured; p.TypeName = typeName;
                cn.Open(); cmd.ExecuteNonQuery();
            }
        }

        private static string NormalizeQuery(string q)
        {
            if (string.IsNullOrEmpty(q)) return "";
            StringBuilder sb = new StringBuilder(q.Length);
            bool lastWs = false;
            foreach (char c in q)
            {
                // Any run of whitespace becomes one space, e.g. "SELECT\n\t  *  FROM t " gives
                // "SELECT * FROM t " and then the trim below.
                if (char.IsWhiteSpace(c)) { if (!lastWs) sb.Append(' '); lastWs = true; continue; }
                sb.Append(c); lastWs = false;
            }
            string s = sb.ToString().Trim();
            return s;
        }

        private static string HashHex(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                // MD5 of the UTF-8 bytes; null is hashed as "".
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(16);
                // Only the first 8 of the 16 digest bytes are kept, as 16 lowercase hex
                // characters.
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            // Two hex characters per byte, so 16 characters give 8 bytes; an odd final character
            // is ignored.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
        /// <summary>
        /// Null and empty strings come back unchanged.
        /// </summary>
        private static string Truncate(string s, int max) { return string.IsNullOrEmpty(s) ? s : (s.Length > max ? s.Substring(0, max) : s); }
    }
}
