using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Tokenized AI actions. Instead of shipping the whole query text / deadlock XML in a
    /// link or querystring, we park the subject in the session under an opaque token and
    /// only the token travels.
    /// </summary>
    public static class AiSubjectStore
    {
        private const string SessionKey = "AI_Subjects";
        private const int MaxEntries = 1500;      // bound the session blob
        private const int MaxFieldChars = 6000;   // no single query needs more to analyse

        public sealed class AiSubject
        {
            public string Token { get; set; } = "";
            public string Kind { get; set; } = "longquery"; // longquery | deadlock | blocking
            public Guid JobId { get; set; }
            public string ServerName { get; set; } = "";
            public string Database { get; set; } = "";
            public string PlanHandle { get; set; } = "";
            public string SqlText { get; set; } = "";
            public string Statement { get; set; } = "";
            public List<string> Metrics { get; set; } = new();
            public bool ImplicitConversion { get; set; }
            public bool IndexScan { get; set; }
            public bool MissingIndex { get; set; }
            public bool HasPlan { get; set; }
            public string When { get; set; } = "";
            public string PartyA { get; set; } = "";
            public string PartyB { get; set; } = "";
            public string Objects { get; set; } = "";
            public string Extra { get; set; } = "";

            /// <summary>
            /// Stable identity of the subject, used to reuse an already issued token.
            /// </summary>
            public string ContentHash()
            {
                // plan handle stands in for the text of long-query rows,
                // plus the plan flags.
                var s = ResolvesTextFromRepository
                    ? string.Join("\u001F", Kind, JobId.ToString(), Database, PlanHandle,
                        ImplicitConversion + "|" + IndexScan + "|" + MissingIndex)
                    : string.Join("\u001F", Kind, JobId.ToString(), Database, PlanHandle,
                        ImplicitConversion + "|" + IndexScan + "|" + MissingIndex,
                        SqlText, Statement, When, PartyA, PartyB, Objects, Extra);
                // Fields are joined with the unit separator U+001F so neighbouring values cannot
                // merge, e.g. ("a","bc") and ("ab","c") hash differently. The identity is the
                // first 16 bytes of SHA-256, written as 32 lowercase hex characters.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..32].ToLowerInvariant();
            }

            /// <summary>
            /// True when SqlText / Statement are empty and must be re-read from the repository
            /// instead of trusting the (forgeable) session state.
            /// </summary>
            public bool ResolvesTextFromRepository =>
                Kind == AiSubjectStore.KindLongQuery && !string.IsNullOrEmpty(PlanHandle);
        }

        public const string KindLongQuery = "longquery";
        public const string KindDeadlock = "deadlock";
        public const string KindBlocking = "blocking";

        public static string Issue(ISession session, AiSubject subject)
        {
            // Clip runs before hashing so a subject's hash matches its stored copy, which is also
            // clipped and, for long queries, has blanked text.
            Clip(subject);
            var list = Load(session);
            var hash = subject.ContentHash();
            // Every stored entry is rehashed on each call. An identical subject gets back its
            // existing token, not a new one.
            var existing = list.FirstOrDefault(s => s.ContentHash() == hash);
            if (existing is not null) return existing.Token;

            // The token is 128 random bits written as 32 lowercase hex characters.
            subject.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            list.Add(subject);
            // Entries are only appended, so index 0 is the oldest. Trimming from the front drops
            // the oldest tokens, and Resolve then returns null for them.
            if (list.Count > MaxEntries) list.RemoveRange(0, list.Count - MaxEntries);
            session.SetString(SessionKey, JsonSerializer.Serialize(list));
            return subject.Token;
        }

        /// <summary>
        /// Issue many subjects in one session Load/Serialize round trip.
        /// build returns null to skip a row; setToken receives the issued token.
        /// </summary>
        public static void IssueMany<T>(ISession session, IEnumerable<T> items, Func<T, AiSubject> build,
            Action<T, string> setToken)
        {
            var list = Load(session);
            // ToDictionary throws on a repeated hash. The issue paths here only append a subject
            // whose hash is not already present.
            var byHash = list.ToDictionary(s => s.ContentHash(), s => s);
            var changed = false;
            foreach (var item in items)
            {
                var subject = build(item);
                if (subject is null) continue;
                Clip(subject);
                var hash = subject.ContentHash();
                if (byHash.TryGetValue(hash, out var existing))
                {
                    // Move a reused entry to the end so the trim below keeps its token alive.
                    list.Remove(existing);
                    list.Add(existing);
                    setToken(item, existing.Token);
                    continue;
                }
                subject.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                list.Add(subject);
                // Registering the new hash lets a later identical row in the same batch reuse this
                // token.
                byHash[hash] = subject;
                changed = true;
                setToken(item, subject.Token);
            }
            // If every row was skipped or reused a token, nothing is written to the session.
            if (!changed) return;
            if (list.Count > MaxEntries) list.RemoveRange(0, list.Count - MaxEntries);
            session.SetString(SessionKey, JsonSerializer.Serialize(list));
        }

        public static AiSubject? Resolve(ISession session, string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            // The token must match exactly, ordinal and case-sensitive. An unknown or evicted
            // token gives null.
            return Load(session).FirstOrDefault(s => string.Equals(s.Token, token, StringComparison.Ordinal));
        }

        private static void Clip(AiSubject s)
        {
            // Null becomes empty. Anything longer keeps only its first MaxFieldChars (6000)
            // characters.
            string Cut(string v) => !string.IsNullOrEmpty(v) && v.Length > MaxFieldChars ? v[..MaxFieldChars] : v ?? "";
            // Long-query text is re-read by handle — never taken from a forgeable
            // session, and the hash must not depend on replayable client payloads.
            if (s.ResolvesTextFromRepository)
            {
                s.SqlText = "";
                s.Statement = "";
            }

            s.SqlText = Cut(s.SqlText);
            s.Statement = Cut(s.Statement);
            s.PartyA = Cut(s.PartyA);
            s.PartyB = Cut(s.PartyB);
            s.Objects = Cut(s.Objects);
            s.Extra = Cut(s.Extra);
        }

        private static List<AiSubject> Load(ISession session)
        {
            var raw = session.GetString(SessionKey);
            // Missing or unparsable session data counts as an empty list. The request goes on, but
            // every earlier token stops resolving.
            if (string.IsNullOrEmpty(raw)) return new List<AiSubject>();
            try { return JsonSerializer.Deserialize<List<AiSubject>>(raw) ?? new List<AiSubject>(); }
            catch (JsonException) { return new List<AiSubject>(); }
        }
    }
}
