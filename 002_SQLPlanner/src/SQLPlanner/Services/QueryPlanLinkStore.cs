/*
 * Keeps a per-session list of plan links, serialized as JSON under a single session key, that maps
 * random hex tokens to a job id, database, plan handle and three flags. IssueTokens loads the list
 * and looks for a link whose job, handle, database (ignoring case) and flags all match. It reuses
 * that link or appends a new one, returns the token through the setToken callback, and writes the
 * list back only if something was added. Resolve reads the same list and finds a link by exact
 * token. Both go through Load, which turns a missing, empty or malformed session value into an
 * empty list.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Caches captured query plans by opaque token in the user's Session so they can
    /// be opened directly without a plan re-capture.
    /// </summary>
    public static class QueryPlanLinkStore
    {
        private const string SessionKey = "QP_PlanLinks";
        private const int MaxEntries = 1000;            // per session, FIFO trimmed
        private static readonly JsonSerializerOptions JsonOpts = new();

        /// <summary>
        /// One entry per token; the fields after Token form the key IssueTokens matches on.
        /// </summary>
        public sealed class PlanLink
        {
            public string Token { get; set; } = "";
            public Guid JobId { get; set; }
            public string Database { get; set; } = "";
            public string PlanHandle { get; set; } = "";
            public bool ImplicitConversion { get; set; }
            public bool IndexScan { get; set; }
            public bool MissingIndex { get; set; }
        }

        /// <summary>
        /// Get-or-create a token for each item that has a captured plan.
        /// </summary>
        public static void IssueTokens<T>(ISession session, Guid jobId, IEnumerable<T> items,
                                          Func<T, bool>      hasPlan,
                                          Func<T, (string Db, string Handle, bool ImplicitConversion, bool IndexScan, bool MissingIndex)> key,
                                          Action<T, string>  setToken)
        {
            var list = Load(session);
            var dirty = false;

            foreach (var it in items)
            {
                if (!hasPlan(it)) continue;
                var k = key(it);
                // An item that passes the plan check but has no handle gets no token, and setToken
                // is not called for it.
                if (string.IsNullOrEmpty(k.Handle)) continue;

                // Linear scan over up to 1000 entries for each item.
                var existing = list.FirstOrDefault(l =>
                    l.JobId == jobId && l.PlanHandle == k.Handle &&
                    string.Equals(l.Database, k.Db, StringComparison.OrdinalIgnoreCase) &&
                    l.ImplicitConversion == k.ImplicitConversion && l.IndexScan == k.IndexScan &&
                    l.MissingIndex == k.MissingIndex);

                if (existing is null)
                {
                    var tok = NewToken();
                    existing = new PlanLink { Token = tok, JobId = jobId,
                        Database = k.Db, PlanHandle = k.Handle,
                        ImplicitConversion = k.ImplicitConversion, IndexScan = k.IndexScan, MissingIndex = k.MissingIndex };
                    list.Add(existing);
                    dirty = true;
                }
                // Runs for reused and new links alike, so a repeat call for the same plan returns
                // the same token.
                setToken(it, existing.Token);
            }

            // If nothing was added, the session is left untouched.
            if (!dirty) return;

            // New links are appended, so the oldest sit at the front; with 1003 entries the first
            // 3 are removed and their tokens stop resolving.
            if (list.Count > MaxEntries)
                list.RemoveRange(0, list.Count - MaxEntries);

            session.SetString(SessionKey, JsonSerializer.Serialize(list, JsonOpts));
        }

        public static PlanLink? Resolve(ISession session, string? token)
        {
            // Blank tokens return null without reading the session.
            if (string.IsNullOrWhiteSpace(token)) return null;
            return Load(session).FirstOrDefault(l => string.Equals(l.Token, token, StringComparison.Ordinal));
        }

        private static List<PlanLink> Load(ISession session)
        {
            var json = session.GetString(SessionKey);
            // No stored value yet means an empty list.
            if (string.IsNullOrEmpty(json)) return new();
            try
            {
                return JsonSerializer.Deserialize<List<PlanLink>>(json, JsonOpts) ?? new();
            }
            catch (JsonException)
            {
                // Unparseable JSON is treated as an empty list, so the next write replaces it.
                return new();
            }
        }

        /// <summary>
        /// 16 bytes from the cryptographic random generator, rendered as lowercase hex.
        /// </summary>
        private static string NewToken() =>
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();   // 32 hex chars
    }
}
