/*
 * Keeps recent successful widget query results in one process-wide concurrent dictionary. BuildKey
 * turns the connection id, row limit, SQL text and filter values into a SHA-256 hex key. Put
 * stores a result under that key, and Get returns a new result marked FromCache with AsOfMs set to
 * when it was stored. The time-to-live comes from SQLP_BI_CacheSeconds through sqlp_bi_AppConfig
 * on every call, and Put prunes whenever more than 300 entries are held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Widget-level result cache keyed by a hash of connection, row limit, SQL and filter values.
    /// Entries live for the configured TTL; TTL <= 0 disables caching.
    /// The entry count is bounded: expired entries are dropped first, then the oldest.
    /// </summary>
    public static class sqlp_bi_Cache
    {
        private class Entry
        {
            public BiExecResult Result;
            public DateTime StoredUtc;
        }

        private static readonly ConcurrentDictionary<string, Entry> _map
            = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        private const int MaxEntries = 300;

        private static int TtlSeconds
        {
            // Allowed range is 0 to 86400 seconds. Out-of-range text falls back to 600 rather than
            // to 0, so "-5" keeps caching on and only an explicit 0 turns it off.
            get { return sqlp_bi_AppConfig.GetInt("SQLP_BI_CacheSeconds", 600, 0, 86400); }
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, the same scale Clone uses for AsOfMs.
        /// </summary>
        public static long NowMs()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>key = hash(connId | limit | sql | raw filter values). Raw = pre-clamp so the same request shares a key.</summary>
        public static string BuildKey(long connectionId, string sql, int limit, IDictionary<string, string> raw)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(connectionId).Append('|').Append(limit).Append('|').Append(sql ?? "");
            if (raw != null && raw.Count > 0)
            {
                List<string> names = new List<string>(raw.Keys);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string n in names)
                {
                    string v;
                    raw.TryGetValue(n, out v);
                    sb.Append('\u0001').Append(n).Append('=').Append(v ?? "");
                }
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder(h.Length * 2);
                // 32 hash bytes become 64 lowercase hex characters.
                for (int i = 0; i < h.Length; i++) hex.Append(h[i].ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>Fresh entry only. Returns a clone flagged FromCache; null on miss or when disabled.</summary>
        public static BiExecResult Get(string key)
        {
            int ttl = TtlSeconds;
            if (ttl <= 0 || string.IsNullOrEmpty(key)) return null;
            Entry e;
            if (!_map.TryGetValue(key, out e) || e == null) return null;
            // Expiry is strictly greater than the TTL: with 600 s, an entry 600 s old is still
            // served and one 601 s old is removed and reported as a miss.
            if ((DateTime.UtcNow - e.StoredUtc).TotalSeconds > ttl)
            {
                Entry dead;
                _map.TryRemove(key, out dead);
                return null;
            }
            return Clone(e.Result, e.StoredUtc);
        }

        /// <summary>Stores successful results only; errors are never cached.</summary>
        public static void Put(string key, BiExecResult result)
        {
            if (TtlSeconds <= 0 || string.IsNullOrEmpty(key)) return;
            // Nothing is stored when caching is off, when the key is empty, or when the result is
            // null or carries an ErrorMessage.
            if (result == null || !string.IsNullOrEmpty(result.ErrorMessage)) return;
            // Overwrites any entry under the same key and restarts its age from now.
            _map[key] = new Entry { Result = result, StoredUtc = DateTime.UtcNow };
            if (_map.Count > MaxEntries) Prune();
        }

        public static void Clear()
        {
            _map.Clear();
        }

        private static void Prune()
        {
            // Drop expired first, then oldest, until under the cap.
            int ttl = TtlSeconds;
            DateTime now = DateTime.UtcNow;
            // Works on a snapshot sorted oldest first, so concurrent Puts don't disturb the walk.
            List<KeyValuePair<string, Entry>> all = new List<KeyValuePair<string, Entry>>(_map);
            all.Sort(delegate (KeyValuePair<string, Entry> a, KeyValuePair<string, Entry> b)
            {
                return a.Value.StoredUtc.CompareTo(b.Value.StoredUtc);
            });
            foreach (KeyValuePair<string, Entry> kv in all)
            {
                // Stops as soon as the count is back at 300 or below, so expired entries beyond
                // that point are left for Get to remove.
                if (_map.Count <= MaxEntries) return;
                if (ttl > 0 && (now - kv.Value.StoredUtc).TotalSeconds > ttl)
                {
                    Entry dead;
                    _map.TryRemove(kv.Key, out dead);
                }
            }
            // Second pass drops the oldest entries in snapshot order until the count is within the
            // cap. Keys already removed in the first pass are harmless no-ops; with 301 fresh
            // entries, only the oldest one goes.
            for (int i = 0; i < all.Count && _map.Count > MaxEntries; i++)
            {
                Entry drop;
                _map.TryRemove(all[i].Key, out drop);
            }
        }

        private static BiExecResult Clone(BiExecResult src, DateTime storedUtc)
        {
            // AsOfMs records when the data was fetched, not when it was read from the cache, so
            // the caller can show how old it is.
            return new BiExecResult
            {
                Columns      = src.Columns,
                Rows         = src.Rows,
                ErrorMessage = src.ErrorMessage,
                Truncated    = src.Truncated,
                RowCap       = src.RowCap,
                Notice       = src.Notice,
                FromCache    = true,
                AsOfMs       = (long)(storedUtc - Epoch).TotalMilliseconds
            };
        }
    }
}
