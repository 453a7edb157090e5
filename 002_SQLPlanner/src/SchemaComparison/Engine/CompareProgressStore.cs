using System;
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Tiny in-memory progress mailbox used during a Compare Schema run. The comparison
    /// runner publishes short status lines from its worker thread; the UI polls them and
    /// shows the most recent one as live feedback. Entries are keyed by a per-run token
    /// so concurrent requests don’t step on each other, and are pruned once they are
    /// older than two hours.
    /// </summary>
    public static class CompareProgressStore
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// The timestamp is set on a token's first report and never refreshed, so the two-hour age
        /// counts from the start of the run, not from its last line.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, List<string>>> _items =
            new Dictionary<string, KeyValuePair<DateTime, List<string>>>(StringComparer.Ordinal);

        public static void Report(string token, string line)
        {
            if (string.IsNullOrEmpty(token)) return;
            lock (_lock)
            {
                // Pruning runs only on Report, so entries for finished runs stay until some later
                // Report.
                Prune();
                // The line must be non-null, because IndexOf is called on it below.
                if (!_items.ContainsKey(token)) _items[token] = new KeyValuePair<DateTime, List<string>>(DateTime.UtcNow, new List<string>());
                var list = _items[token].Value;
                // Collapse a repeated "Loading X: N" ticker into the most recent entry - only
                // keep the latest line per category so the panel doesn't overflow.
                string key = line.IndexOf(':') > 0 ? line.Substring(0, line.IndexOf(':')) : line;
                // Key is the text before the first colon, or the whole line when there is none or
                // it leads. Example: last "Loading tables: 10", new "Loading tables: 20" gives a
                // replace, not an append.
                if (list.Count > 0 && list[list.Count - 1].StartsWith(key, StringComparison.Ordinal))
                    list[list.Count - 1] = line;
                else
                    list.Add(line);
                // Keep the list bounded in case the UI isn't polling.
                if (list.Count > 40) list.RemoveAt(0);
            }
        }

        public static string Get(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            lock (_lock)
            {
                // An unknown or pruned token reads the same as a run with no lines yet: an empty
                // string.
                if (!_items.ContainsKey(token)) return "";
                return string.Join("\n", _items[token].Value.ToArray());
            }
        }

        public static void Done(string token)
        {
            // The sentinel has no colon, so its key is the whole text and it collapses only into
            // an earlier "__DONE__".
            Report(token, "__DONE__");
        }

        // Remove entries that are older than 2 hours (stale runs).
        private static void Prune()
        {
            // Materialize the expired keys into a list before removing - can't
            // mutate the dictionary while iterating it.
            var removeKeys = new System.Collections.Generic.List<string>();
            foreach (var kv in _items)
            {
                if ((DateTime.UtcNow - kv.Value.Key).TotalHours > 2) removeKeys.Add(kv.Key);
            }
            foreach (var k in removeKeys) _items.Remove(k);
        }
    }
}
