/*
 * Scans one SQL statement for performance and correctness anti-patterns with regular expressions
 * and returns a list of findings, each carrying a severity, an explanation and a remedy. Evaluate
 * makes three passes: the Structural rule list, filtered by engine and optionally narrowed by an
 * Extra predicate; a generated check built from the SargabilityKillers table; and a single
 * quoted-numeric check. The caller supplies both the raw SQL and its masked form. Most rules read
 * the masked form, while UseOriginalText rules and the quoted-numeric check read the raw text. All
 * rule data sits in static readonly fields, and the order of the lists fixes the order of the
 * findings.
 */
using System.Text.RegularExpressions;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Structural anti-pattern rules. Each rule carries a title, a detail paragraph
    /// and a concrete remedy so the reviewer can act without leaving the page.
    ///
    /// All matching runs against MASKED text (strings and comments blanked out), so a
    /// keyword inside a literal or a comment cannot trigger a finding - these were the
    /// main source of false positives in the first cut.
    /// </summary>
    public static class SqlAdvisoryCatalog
    {
        /// <summary>
        /// Declarative description of one structural check. Evaluate matches Pattern
        /// case-insensitively, then Extra if one is set, and on success copies Id, Title, Severity,
        /// Detail and Fix into a Finding. Because the fields have defaults, a rule declared without
        /// Engines applies to every engine, and a rule without Extra needs only its pattern.
        /// </summary>
        public sealed class Rule
        {
            /// <summary>
            /// Copied unchanged into the Finding, so two rules sharing an Id would be
            /// indistinguishable in the output.
            /// </summary>
            public string Id = "";
            public string Title = "";
            public string Severity = "INFO";   // INFO | MED | HIGH
            public string Detail = "";
            public string Fix = "";
            public string Pattern = "";        // case-insensitive regex
            /// <summary>
            /// Compared to the engine argument with exact, case-sensitive string equality, so a
            /// rule listing "SqlServer" is skipped when the engine is passed as "sqlserver".
            /// </summary>
            public string[] Engines = Array.Empty<string>(); // empty = all engines
            /// <summary>
            /// Called only after Pattern has matched. It always receives the masked text, even when
            /// UseOriginalText is set. Returning false suppresses the finding, and throwing skips
            /// the rule.
            /// </summary>
            public Func<string, bool>? Extra;  // optional extra condition on masked sql
            /// <summary>
            /// When true, the pattern runs against the raw SQL. The hit is kept only if the
            /// character where the match begins is identical in the masked text, which relies on
            /// both strings sharing offsets.
            /// </summary>
            public bool UseOriginalText = false;   // match against the unmasked SQL (string literals)
        }

        /// <summary>
        /// Output record for one reported problem. Structural findings reuse the rule's Id.
        /// Generated sargability findings use "SARG-" plus the function name, for example
        /// SARG-YEAR, and the quoted-numeric check uses IMPLICIT-CONV.
        /// </summary>
        public sealed class Finding
        {
            public string Id = "";
            public string Title = "";
            /// <summary>
            /// Set by whichever code produces the finding: structural findings take the rule's
            /// value, every sargability finding is HIGH and IMPLICIT-CONV is MED.
            /// </summary>
            public string Severity = "INFO";
            public string Detail = "";
            public string Fix = "";
        }

        // function applied to a COLUMN in a filter. listed separately because the obvious rewrite
        // (store the derived value, or move the function onto the literal) is per-function and the
        // fix text owns that nuance.
        private static readonly (string Name, string Family, string Fix)[] SargabilityKillers =
        {
            ("YEAR","date part","Compare the column to a half-open date range instead: col >= '2024-01-01' AND col < '2025-01-01'."),
            ("MONTH","date part","Derive an explicit date range for the month and compare the bare column to it."),
            ("DAY","date part","Derive an explicit date range and compare the bare column to it."),
            ("DATEPART","date part","Derive an explicit date range and compare the bare column to it."),
            ("DATENAME","date part","Derive an explicit date range and compare the bare column to it."),
            ("YEARWEEK","date part","Derive an explicit date range and compare the bare column to it."),
            ("DATE_FORMAT","date formatting","Compare the bare column to a date range instead of formatting every row."),
            ("TO_CHAR","date formatting","Compare the bare column to a date or number range instead of converting every row."),
            ("CONVERT","type conversion","Convert the LITERAL to the column's type instead of converting the column."),
            ("CAST","type conversion","Cast the literal, not the column, so the column stays comparable to the index."),
            ("TRUNC","date truncation","Use a half-open range covering the same day rather than truncating every value."),
            ("DATE_TRUNC","date truncation","Use a half-open range covering the same period rather than truncating every value."),
            ("FLOOR","arithmetic","Express the test as a range on the bare column."),
            ("ROUND","arithmetic","Express the test as a range on the bare column."),
            ("ABS","arithmetic","Split it into the two explicit ranges it represents."),
            ("UPPER","case folding","Rely on a case-insensitive collation, or index a computed/expression column."),
            ("LOWER","case folding","Rely on a case-insensitive collation, or index a computed/expression column."),
            ("LTRIM","trimming","Clean the data on write instead of trimming on every read."),
            ("RTRIM","trimming","Clean the data on write instead of trimming on every read."),
            ("TRIM","trimming","Clean the data on write instead of trimming on every read."),
            ("SUBSTRING","string slicing","A prefix test can become col LIKE 'abc%', which is seekable."),
            ("SUBSTR","string slicing","A prefix test can become col LIKE 'abc%', which is seekable."),
            ("LEFT","string slicing","A prefix test can become col LIKE 'abc%', which is seekable."),
            ("RIGHT","string slicing","Store and index a reversed or suffix column if you must match the end."),
            ("CONCAT","concatenation","Compare the columns separately instead of joining them into one value."),
            ("LEN","length","Store the length as its own indexed column if you must filter on it."),
            ("DATALENGTH","length","Store the length as its own indexed column if you must filter on it."),
            ("CHARINDEX","string search","For a prefix test use LIKE 'abc%'; for a contains test use full-text search."),
            ("PATINDEX","string search","For a prefix test use LIKE 'abc%'; for a contains test use full-text search."),
            ("REPLACE","string edit","Normalise the value on write so the stored column is directly comparable."),
            ("REVERSE","string edit","Store a reversed copy of the column and index that instead."),
            ("FORMAT","formatting","FORMAT() is markedly slower than CONVERT() in SQL Server - compare the raw column to a range instead."),
            ("STR","formatting","Compare the numeric column directly rather than converting it to text."),
            ("DATEDIFF","date maths","Rearrange so the column stands alone: col >= DATEADD(day, -7, GETDATE())."),
            ("DATEADD","date maths","Apply the arithmetic to the parameter, not to the column."),
            ("COALESCE","null handling","Use an explicit (col = x OR col IS NULL) test so the column stays seekable."),
            ("ISNULL","null handling","Use an explicit (col = x OR col IS NULL) test so the column stays seekable."),
            ("NVL","null handling","Use an explicit (col = x OR col IS NULL) test so the column stays seekable."),
            ("IFNULL","null handling","Use an explicit (col = x OR col IS NULL) test so the column stays seekable."),
        };

        /// <summary>
        /// Builds the findings for one statement. sql is the raw text, maskedCode its masked
        /// counterpart, and engine selects which engine-specific rules run. Findings are appended
        /// in a fixed order: structural rules in list order, then at most one sargability finding
        /// per function family, then the quoted-numeric check. A rule that does not apply simply
        /// contributes nothing.
        /// </summary>
        public static List<Finding> Evaluate(string sql, string engine, string maskedCode)
        {
            var found = new List<Finding>();
            // Blank or whitespace-only input returns an empty list before any check runs,
            // including those that read only the raw text. maskedCode is not inspected on this
            // path.
            if (string.IsNullOrWhiteSpace(sql)) return found;

            // Rules are visited in declaration order, so moving a rule in Structural moves its
            // finding in the output.
            foreach (var r in Structural)
            {
                // A rule with no engines listed runs everywhere. Otherwise the engine string must
                // appear verbatim in the rule's list.
                if (r.Engines.Length > 0 && !r.Engines.Contains(engine)) continue;

                // Any exception from the regex calls or from an Extra delegate, for example a null
                // maskedCode or a malformed pattern, lands in the empty catch. Only this rule is
                // dropped, and the loop carries on with the next one.
                try
                {
                    if (r.UseOriginalText)
                    {
                        // the thing being examined is a string literal, which masking blanks out,
                        // so it has to be matched against the unmasked SQL - but only where the
                        // match sits inside the same kind of literal (same offset, still quoted).
                        var om = Regex.Match(sql, r.Pattern, RegexOptions.IgnoreCase);
                        // Regex.Match returns only the first occurrence, so that single occurrence
                        // decides the rule. Later occurrences in the raw text are not tried.
                        if (!om.Success) continue;
                        // A hit is discarded if its start offset lies past the end of the masked
                        // text, or if its first character differs between the two texts. That
                        // first character is the rule's leading keyword, such as the L of LIKE or
                        // the B of BETWEEN, so the keyword itself must survive masking. The
                        // literal that follows it is still read from the raw SQL.
                        if (om.Index >= maskedCode.Length || maskedCode[om.Index] != sql[om.Index]) continue;
                    }
                    else if (!Regex.IsMatch(maskedCode, r.Pattern, RegexOptions.IgnoreCase))
                    {
                        continue;
                    }
                    // Evaluated after the pattern test in both text modes, and always against
                    // maskedCode.
                    if (r.Extra != null && !r.Extra(maskedCode)) continue;
                }
                catch { continue; }

                // Only the presentation fields are copied. Pattern, Engines and Extra stay on the
                // rule.
                found.Add(new Finding
                {
                    Id = r.Id, Title = r.Title, Severity = r.Severity,
                    Detail = r.Detail, Fix = r.Fix
                });
            }

            // one generic rule covers every function used as a bare predicate operand, so the
            // list above can grow without adding code.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each entry becomes its own regex at call time. Entries are tried in array order,
            // which decides which function names a family when several from the same family match.
            foreach (var (fn, family, fix) in SargabilityKillers)
            {
                // the paren group has to be balanced, because CONVERT(VARCHAR(30), Date, 100)
                // nests one level deeper than a simple call.
                var pat = @"\b" + Regex.Escape(fn) + @"\s*\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)\s*(=|<>|!=|<|>|<=|>=|\bLIKE\b|\bBETWEEN\b|\bIN\b)";
                // The atomic group consumes runs of non-parenthesis characters; each ( pushes a
                // capture onto d and each ) pops one, and (?(d)(?!)) fails if anything is left
                // unpopped. Trace: in WHERE YEAR(OrderDate) = 2024, \bYEAR matches, OrderDate is
                // consumed with d empty, the closing parenthesis matches, and = satisfies the
                // operator list. The operator must follow the call, so 2024 = YEAR(OrderDate) is
                // not matched.
                bool hit;
                // A regex exception skips only this function name, and the remaining entries are
                // still tried.
                try { hit = Regex.IsMatch(maskedCode, pat, RegexOptions.IgnoreCase); }
                catch { continue; }
                if (!hit) continue;
                // avoid restating the same "wrap the column" warning once per function family hit
                if (!seen.Add(family)) continue;
                // seen is keyed by family, and HashSet.Add returns false on a repeat, so the first
                // function in array order wins. Example: a filter with both MONTH(d) = 1 and
                // YEAR(d) = 2024 yields only SARG-YEAR, because YEAR precedes MONTH and both
                // belong to the date part family.
                found.Add(new Finding
                {
                    Id = "SARG-" + fn,
                    Severity = "HIGH",
                    Title = fn + "() applied to a column in a filter (" + family + ")",
                    Detail = "Wrapping the column in " + fn + "() means the engine must evaluate it for every row before it can compare, so an index on that column cannot be seeked and the filter degrades into a scan.",
                    Fix = fix,
                });
            }

            // quoted numeric literal compared to a column - the engine converts the whole column
            if (Regex.IsMatch(sql, @"[\w\.\""\[\]`]+\s*=\s*N?'\d+'", RegexOptions.IgnoreCase))
            {
                // This check reads the raw sql, because the quoted digits it looks for are blanked
                // in the masked text. The pattern needs an identifier of word characters, dots,
                // quotes, brackets or backticks, then =, an optional N prefix and a quoted run of
                // digits only. CustomerId = '42' and [o].Id = N'7' match; CustomerId = 42 and Code
                // = 'ab1' do not. The check runs for every engine and adds at most one finding,
                // however many comparisons match.
                found.Add(new Finding
                {
                    Id = "IMPLICIT-CONV",
                    Severity = "MED",
                    Title = "Numeric value compared as a quoted string",
                    Detail = "If the column is numeric, the engine converts every row's value to match the literal's type. That conversion happens per row and stops the index being used - one of the quietest causes of a sudden full scan.",
                    Fix = "Write the literal in the column's own type (drop the quotes for a numeric column), so no conversion is needed.",
                });
            }

            // Never null; the list is empty when nothing matched.
            return found;
        }

        /// <summary>
        /// Counts one per structural rule, one per SargabilityKillers entry and one for
        /// IMPLICIT-CONV. Sargability findings are de-duplicated by family and engine-specific
        /// rules may be skipped, so this is the number of checks defined, not the most findings one
        /// statement can produce.
        /// </summary>
        public static int RuleCount => Structural.Count + SargabilityKillers.Length + 1;

        /// <summary>
        /// The structural rules, evaluated in this order for every statement. Most are a single
        /// pattern. Where a pattern alone is too loose, Extra adds a count threshold, a
        /// nearby-keyword test or a second extraction, and rules listing Engines run only for those
        /// engines. Adding an entry here changes RuleCount automatically.
        /// </summary>
        private static readonly List<Rule> Structural = new()
        {
            new Rule
            {
                // The optional DISTINCT/ALL and TOP n groups let SELECT TOP (10) * and SELECT
                // DISTINCT * match. The negative lookahead leaves SELECT * INTO unreported.
                Id = "SEL-STAR", Severity = "MED", Title = "SELECT * returns every column",
                Pattern = @"\bSELECT\s+(DISTINCT\s+|ALL\s+)?(TOP\s*\(?\s*\d+\s*\)?\s+)?\*(?!\s*INTO\b)",
                Detail = "Every column is read and sent, including large ones the caller may ignore. It also blocks a covering index: the engine cannot answer from the index alone, so it must visit the table for every row.",
                Fix = "Name only the columns actually used. That alone often turns a lookup-per-row plan into an index-only scan.",
            },
            new Rule
            {
                Id = "LIKE-LEAD", Severity = "HIGH", Title = "LIKE pattern begins with a wildcard",
                Pattern = @"\bLIKE\s+N?'\s*%", UseOriginalText = true,
                Detail = "A pattern starting with % has no fixed prefix, so a B-tree index cannot be positioned and every row must be tested.",
                Fix = "If you are searching for words, use a full-text or trigram index. If you are matching a suffix, store a reversed copy of the column and index that.",
            },
            new Rule
            {
                Id = "ORDER-RAND", Severity = "HIGH", Title = "Ordering by a random value",
                Pattern = @"\bORDER\s+BY\s+(RAND|RANDOM|NEWID|DBMS_RANDOM\.VALUE)\s*\(",
                Detail = "A random value has to be generated for every row and the whole set sorted before a single row can be returned, so the cost grows with the table, not with the number of rows you wanted.",
                Fix = "Pick random keys first (for example by sampling the id range or using TABLESAMPLE) and fetch just those rows.",
            },
            new Rule
            {
                Id = "EQ-NULL", Severity = "HIGH", Title = "Comparing to NULL with = or <>",
                Pattern = @"(=|<>|!=)\s*NULL\b",
                // guard against `SET @x = NULL`, `EXEC proc @a = NULL`, CTE definitions etc. -
                // the finding is only valid when the comparison sits inside a predicate, which
                // in practice means an enclosing WHERE / HAVING / ON / AND / OR with no
                // statement terminator in between.
                Extra = code =>
                {
                    // Re-finds every comparison to NULL so each one is judged by its own context.
                    // The first one that sits inside a predicate makes the rule fire.
                    foreach (Match m in Regex.Matches(code, @"(=|<>|!=)\s*NULL\b", RegexOptions.IgnoreCase))
                    {
                        // The look-back window is capped at 240 characters and clamped at the
                        // start of the text. A predicate keyword further back than that is not
                        // seen by this test.
                        var start = Math.Max(0, m.Index - 240);
                        // The range yields the text of the window, ending just before the
                        // comparison operator.
                        string before = code[start..m.Index];
                        // find the nearest keyword that opens a predicate AND nothing between it and
                        // here that terminates a statement
                        int predKeyAt = LastIndexOfAny(before, new[] { "WHERE", "HAVING", " AND ", " OR ", " ON " });
                        // A terminator found later than the last predicate keyword makes the
                        // comparison count as outside a predicate. This covers an assignment,
                        // declaration, call, list separator or opening parenthesis. The predicate
                        // needles AND, OR and ON are padded with spaces, so words such as ORDER or
                        // BAND do not count as predicate keywords.
                        int termAt    = LastIndexOfAny(before, new[] { "SET ", "DECLARE", "EXEC", "EXECUTE", "UPDATE", ",", "(" });
                        // Both values are start offsets of the last occurrence, found
                        // case-insensitively, and -1 when absent. Example: in SELECT * FROM t
                        // WHERE a = NULL the window holds WHERE and no terminator, so the rule
                        // fires. In UPDATE t SET a = NULL WHERE b = 1, the window before the only
                        // match is UPDATE t SET a; SET is found and WHERE is not, so the match is
                        // ignored.
                        if (predKeyAt > termAt) return true;
                    }
                    // No match had a predicate keyword closer than every terminator, so the rule
                    // stays silent even though Pattern matched.
                    return false;
                },
                Detail = "In SQL, comparing anything to NULL yields UNKNOWN, never true - so this predicate silently matches no rows at all. This is usually a correctness bug rather than only a performance one.",
                Fix = "Use IS NULL or IS NOT NULL.",
            },
            new Rule
            {
                Id = "UNION-DEDUP", Severity = "MED", Title = "UNION removes duplicates on every run",
                Pattern = @"\bUNION\b(?!\s+ALL)",
                Detail = "UNION sorts or hashes the combined result to discard duplicates. When the branches cannot overlap that work is pure overhead.",
                Fix = "Use UNION ALL when the branches are already disjoint. This is not rewritten automatically because proving they cannot overlap needs knowledge of the data.",
            },
            new Rule
            {
                Id = "IMPLICIT-JOIN", Severity = "MED", Title = "Tables joined in the WHERE clause",
                Pattern = @"\bFROM\s+[\w\.\""\[\]`]+(\s+(AS\s+)?[\w\""\[\]`]+)?\s*,\s*[\w\.\""\[\]`]+",
                Detail = "Comma-separated tables with the join condition in WHERE make a missing condition invisible - and a missing one produces a Cartesian product that multiplies the row count.",
                Fix = "Use explicit JOIN ... ON syntax so every join carries its condition where it can be seen.",
            },
            new Rule
            {
                Id = "SCALAR-SUBQ", Severity = "HIGH", Title = "Subquery inside the SELECT list",
                Pattern = @"\bSELECT\b(?:(?!\bFROM\b|\bINTO\b)[^()])*?\(\s*SELECT\b",
                Detail = "A scalar subquery in the select list is evaluated once per output row. At a few hundred rows this is invisible; at a million it dominates the query.",
                Fix = "Join to a pre-aggregated derived table or CTE once, or use a window function, so the work happens a single time instead of per row.",
            },
            new Rule
            {
                Id = "NULLSAFE-BOTH", Severity = "HIGH", Title = "Null-safe comparison wraps BOTH sides in ISNULL/COALESCE",
                Pattern = @"\b(ISNULL|COALESCE|IFNULL|NVL)\s*\((?>[^()]+|\((?<n>)|\)(?<-n>))*(?(n)(?!))\)\s*=\s*\b(ISNULL|COALESCE|IFNULL|NVL)\s*\(",
                Detail = "This is the usual way to make NULL = NULL come out true, but it costs a full scan: the column is buried in a function call, so no index on it can be seeked, and the comparison also forces the sentinel value ('' here) to be materialised for every row.",
                Fix = "Keep the column bare. Where the column is NOT NULL the whole wrapper is redundant and can simply be dropped. Where it is nullable, a persisted computed column holding the coalesced value can be indexed and compared directly. NOTE: the obvious hand-rewrite (col = @p OR (col IS NULL AND @p IS NULL)) is NOT equivalent when the column can hold the sentinel itself - an empty string would match under ISNULL(col,'') but not under the rewritten form - which is exactly why this tool reports it instead of rewriting it for you.",
            },
            new Rule
            {
                Id = "DISTINCT-JOIN", Severity = "MED", Title = "DISTINCT used to clean up after a join",
                Pattern = @"\bSELECT\s+DISTINCT\b", Extra = code => Regex.IsMatch(code, @"\bJOIN\b", RegexOptions.IgnoreCase),
                Detail = "DISTINCT over a join usually means the join multiplied rows and the duplicates are being discarded afterwards - the engine still builds every duplicate first, then sorts them away.",
                Fix = "If you only need existence from the joined table, use EXISTS instead of joining; if the join is on a non-unique key, aggregate that side first.",
            },
            new Rule
            {
                Id = "NOT-IN", Severity = "HIGH", Title = "NOT IN against a subquery",
                Pattern = @"\bNOT\s+IN\s*\(\s*SELECT\b",
                Detail = "If the subquery returns even one NULL, NOT IN returns no rows at all - a silent, total change in result. It also tends to produce a worse plan than the anti-join form.",
                Fix = "Use NOT EXISTS, which is NULL-safe and usually plans as an anti-semi-join. The rewrite tab offers this transformation when the shape is simple enough to do mechanically.",
            },
            new Rule
            {
                Id = "OR-CHAIN", Severity = "MED", Title = "OR chain across predicates",
                Pattern = @"\bOR\b", Extra = code => Regex.Matches(code, @"\bOR\b", RegexOptions.IgnoreCase).Count >= 3,
                Detail = "A long OR chain often stops the optimiser using an index and forces a scan, especially when the branches touch different columns.",
                Fix = "For one column, use an IN list. For several columns, a UNION ALL of separately indexable branches is frequently faster.",
            },
            new Rule
            {
                Id = "NEG-PRED", Severity = "INFO", Title = "Negative predicate (<>, !=, NOT LIKE, NOT BETWEEN)",
                Pattern = @"(?<!<)(<>|!=)|\bNOT\s+(LIKE|BETWEEN)\b",
                Detail = "A negative test usually matches most of the table, and an index is rarely worth using for it.",
                Fix = "Where only a few values are excluded, list the ones you want with IN instead.",
            },
            new Rule
            {
                Id = "COUNT-EXISTS", Severity = "MED", Title = "COUNT(*) used only to test existence",
                Pattern = @"\bCOUNT\s*\([^()]*\)(?:[^()]*\))?\s*(>\s*0\b|>=\s*1\b|=\s*0\b)",
                Detail = "Counting every matching row to find out whether at least one exists does far more work than needed - the engine cannot stop at the first match.",
                Fix = "Use EXISTS (or NOT EXISTS), which short-circuits as soon as one row is found.",
            },
            new Rule
            {
                Id = "HAVING-NOAGG", Severity = "MED", Title = "HAVING filtering something that is not an aggregate",
                Pattern = @"\bHAVING\b",
                Extra = code =>
                {
                    // Only the first HAVING is examined. The lazy group p stops at the first ORDER
                    // BY after it. Otherwise, with Singleline letting . cross line breaks, it runs
                    // to the end of the text.
                    var m = Regex.Match(code, @"\bHAVING\b(?<p>.*?)(\bORDER\s+BY\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    // Fires when that clause calls none of the listed aggregates. HAVING Region =
                    // 'EU' fires, and HAVING COUNT(*) > 1 does not. HAVING SUM(x) > 0 AND Region =
                    // 'EU' does not fire either, since one aggregate anywhere in the clause is
                    // enough.
                    return m.Success && !Regex.IsMatch(m.Groups["p"].Value, @"\b(COUNT|SUM|AVG|MIN|MAX|STDEV|VAR|GROUP_CONCAT|STRING_AGG|LISTAGG)\s*\(", RegexOptions.IgnoreCase);
                },
                Detail = "HAVING runs after grouping, so rows that were never wanted are still grouped first.",
                Fix = "Move the predicate to WHERE so the rows are discarded before the grouping work happens.",
            },
            new Rule
            {
                Id = "MANY-JOINS", Severity = "INFO", Title = "Large number of joined tables",
                Pattern = @"\bJOIN\b", Extra = code => Regex.Matches(code, @"\bJOIN\b", RegexOptions.IgnoreCase).Count >= 8,
                Detail = "Past roughly eight tables the optimiser stops exhaustively searching join orders and starts guessing, so plan quality becomes unpredictable and can change without warning.",
                Fix = "Split the query, materialise a stable intermediate result, or reduce the joined set to the tables the output actually needs.",
            },
            new Rule
            {
                Id = "SUBQ-DEPTH", Severity = "INFO", Title = "Deeply nested subqueries",
                Pattern = @"\bSELECT\b", Extra = code => Regex.Matches(code, @"\bSELECT\b", RegexOptions.IgnoreCase).Count >= 5,
                Detail = "Several layers of nesting make cardinality estimates compound: a bad guess at the bottom becomes a badly wrong plan at the top.",
                Fix = "Flatten into joins or name the stages as CTEs so each step can be checked on its own.",
            },
            new Rule
            {
                Id = "ARITH-COL", Severity = "HIGH", Title = "Arithmetic applied to a column in a filter",
                Pattern = @"\bWHERE\b[^;]*?[\w\.\""\[\]`]+\s*[\+\-\*/]\s*\d+\s*(=|<|>|<=|>=)",
                Detail = "Doing arithmetic on the column means the engine must compute a value for every row before it can compare, which rules out an index seek.",
                Fix = "Rearrange so the column stands alone: write col = 100 + 10 rather than col - 10 = 100.",
            },
            new Rule
            {
                Id = "LIKE-NOWILD", Severity = "INFO", Title = "LIKE with no wildcard at all",
                Pattern = @"\bLIKE\s+N?'[^%_']*'", UseOriginalText = true,
                Detail = "Without a wildcard this is simple equality, but written as LIKE it can still be treated as a pattern match and may prevent some optimisations.",
                Fix = "Use = instead.",
            },
            new Rule
            {
                Id = "TOP-NO-ORDER", Severity = "MED", Title = "Row limit without an ORDER BY",
                Pattern = @"\b(SELECT\s+(DISTINCT\s+|ALL\s+)?TOP\s*\(?\s*\d+|LIMIT\s+\d+|FETCH\s+(FIRST|NEXT)\s+\d+)",
                Extra = code => !Regex.IsMatch(code, @"\bORDER\s+BY\b", RegexOptions.IgnoreCase),
                Detail = "With no ORDER BY, which rows come back is undefined and can change between runs or after a plan change - the result looks stable until the day it is not.",
                Fix = "Add an ORDER BY that makes the choice deterministic, ideally on an indexed column.",
            },
            new Rule
            {
                Id = "ORDER-ORDINAL", Severity = "INFO", Title = "ORDER BY / GROUP BY using column position",
                Pattern = @"\b(ORDER|GROUP)\s+BY\s+\d+\b",
                Detail = "Referring to a column by its position breaks silently the moment the select list is reordered.",
                Fix = "Order or group by the column name.",
            },
            new Rule
            {
                Id = "NOLOCK", Severity = "MED", Title = "NOLOCK / READ UNCOMMITTED hint",
                Pattern = @"\bNOLOCK\b|\bREAD\s+UNCOMMITTED\b", Engines = new[] { "SqlServer" },
                Detail = "Dirty reads are not just uncommitted data: under page splits this can also skip rows or return the same row twice, which looks like random data corruption to the caller.",
                Fix = "Use READ COMMITTED SNAPSHOT for readers that must not block, rather than opting out of consistency.",
            },
            new Rule
            {
                Id = "CURSOR", Severity = "HIGH", Title = "Cursor or row-by-row loop",
                Pattern = @"\b(DECLARE\s+\w+\s+CURSOR|OPEN\s+\w+|FETCH\s+NEXT\s+FROM)\b", Engines = new[] { "SqlServer" },
                Detail = "A cursor processes one row per round trip, so the cost is per row rather than per set - typically orders of magnitude slower than the equivalent set-based statement.",
                Fix = "Express the work as a single set-based statement wherever the logic allows.",
            },
            new Rule
            {
                Id = "SP-PREFIX", Severity = "INFO", Title = "Procedure named with the sp_ prefix",
                Pattern = @"\bEXEC(UTE)?\s+sp_\w+", Engines = new[] { "SqlServer" },
                Detail = "SQL Server looks in master first for anything starting sp_, adding a lookup and risking resolving to the wrong object.",
                Fix = "Rename without the sp_ prefix and schema-qualify the call.",
            },
            new Rule
            {
                Id = "FN-IN-JOIN", Severity = "INFO", Title = "Function call on a column inside a join condition",
                Pattern = @"\bON\b[^;]{0,80}?\b(UPPER|LOWER|CAST|CONVERT|SUBSTRING|LTRIM|RTRIM|TRIM|COALESCE|ISNULL|NVL)\s*\(",
                Detail = "A function in the join predicate stops the engine using an index for the join, usually forcing a hash or nested-loop scan of the whole table.",
                Fix = "Store the values in a directly comparable form so the join matches columns to columns.",
            },
            new Rule
            {
                Id = "OFFSET-DEEP", Severity = "MED", Title = "Deep OFFSET paging",
                Pattern = @"\bOFFSET\s+(\d{4,})\b",
                Detail = "OFFSET still reads and discards every skipped row, so page 1000 costs a thousand times page 1.",
                Fix = "Use keyset pagination: remember the last key seen and filter with WHERE key > @last ORDER BY key.",
            },
            new Rule
            {
                Id = "IN-LARGE", Severity = "MED", Title = "Very large IN list",
                Pattern = @"\bIN\s*\(", Extra = code =>
                {
                    // Finds the first IN list whose body has at least 200 characters and no
                    // parentheses. A subquery or a list containing a function call never
                    // qualifies.
                    var m = Regex.Match(code, @"\bIN\s*\((?<body>[^()]{200,})\)", RegexOptions.IgnoreCase);
                    // Fifty or more commas means at least 51 items. A 200-character list with
                    // fewer commas, such as a few long values, does not fire. Only the list
                    // selected above is counted.
                    return m.Success && m.Groups["body"].Value.Count(ch => ch == ',') >= 50;
                },
                Detail = "A very long IN list makes the statement text itself large, defeats plan reuse when the length varies, and can push the optimiser into a scan.",
                Fix = "Pass the values as a table-valued parameter, a temporary table, or a join to a real table.",
            },
            new Rule
            {
                Id = "DISTINCT-AGG", Severity = "INFO", Title = "COUNT(DISTINCT ...)",
                Pattern = @"\bCOUNT\s*\(\s*DISTINCT\b",
                Detail = "Counting distinct values requires sorting or hashing all of them, which cannot be computed incrementally the way COUNT(*) can.",
                Fix = "If an approximate figure is acceptable, use the engine's approximate distinct count; otherwise pre-aggregate the distinct set once rather than per query.",
            },
            new Rule
            {
                Id = "CROSS-APPLY-SCALAR", Severity = "INFO", Title = "SELECT DISTINCT combined with ORDER BY",
                Pattern = @"\bSELECT\s+DISTINCT\b[\s\S]*\bORDER\s+BY\b",
                Detail = "DISTINCT and ORDER BY each need the rows ordered or hashed; together they frequently produce two separate sorts over the same data.",
                Fix = "An index covering the distinct columns in the required order can satisfy both at once.",
            },
            new Rule
            {
                Id = "WILDCARD-BOTH", Severity = "HIGH", Title = "LIKE wrapped in wildcards on both sides",
                Pattern = @"\bLIKE\s+N?'%[^']*%'", UseOriginalText = true,
                Detail = "A contains-search can never use a B-tree index, so the whole table is examined every time.",
                Fix = "Use the engine's full-text search, or a trigram index on PostgreSQL.",
            },
            new Rule
            {
                Id = "SCALAR-UDF", Severity = "HIGH", Title = "Scalar user-defined function called per row",
                // a schema-qualified call (dbo.fn_Foo(...)) is almost always a user function rather
                // than a built-in, so flag it - unless what precedes it marks it as a statement
                // target, object name or row source (INSERT/UPDATE/DELETE/MERGE target,
                // CREATE/ALTER, REFERENCES, EXEC, INTO, FROM, JOIN, APPLY).
                Pattern = @"\b(?!sys\.)[\w\[\]""]+\s*\.\s*\[?\w+\]?\s*\(",
                Engines = new[] { "SqlServer" },
                Extra = code =>
                {
                    // Walks every dotted call in order. The sys. lookahead keeps calls on
                    // sys-qualified objects out of the candidates.
                    foreach (Match cm in Regex.Matches(code, @"\b(?!sys\.)[\w\[\]""]+\s*\.\s*\[?\w+\]?\s*\(", RegexOptions.IgnoreCase))
                    {
                        // Takes up to 80 characters before the match, clamped at zero, as the
                        // context to test.
                        var before = code[Math.Max(0, cm.Index - 80)..cm.Index];   // what precedes {schema}.
                        // The lookbehind text must end in a statement-target or row-source keyword, optionally
                        // followed by further dotted qualifiers. The optional [ or " covers a
                        // bracketed name, where the match starts after the bracket. INSERT INTO
                        // dbo.Orders( and EXEC [dbo].Proc( are therefore skipped, while SELECT
                        // dbo.fn_Tax(Amount) returns true. The first call that is not a statement
                        // target decides the rule.
                        if (!Regex.IsMatch(before, @"\b(INSERT\s+(INTO\s+)?|UPDATE\s+|DELETE\s+FROM\s+|MERGE\s+(INTO\s+)?|CREATE\s+(OR\s+ALTER\s+)?(PROC(EDURE)?|FUNCTION|TABLE|VIEW|TRIGGER)\s+|ALTER\s+\w+\s+|REFERENCES\s+|EXEC(UTE)?\s+|INTO\s+|FROM\s+|JOIN\s+|APPLY\s+)([\w\]""]+\s*\.\s*)*[\[""]?\s*$", RegexOptions.IgnoreCase)) return true;
                    }
                    // Every dotted call followed a target or row-source keyword, or there were
                    // none, so nothing is reported.
                    return false;
                },
                Detail = "A scalar UDF is executed once for every row, and before SQL Server 2019 it also forces the whole statement to run single-threaded - so the cost scales with row count and parallelism is lost.",
                Fix = "Rewrite it as an inline table-valued function so the optimiser can fold the logic into the outer query, or inline the expression directly. On SQL Server 2019+ check that the database compatibility level is high enough for automatic scalar UDF inlining.",
            },
            new Rule
            {
                Id = "CATCH-ALL", Severity = "HIGH", Title = "Optional-parameter (catch-all) predicate",
                Pattern = @"\(\s*@\w+\s+IS\s+NULL\s+OR\b", Engines = new[] { "SqlServer" },
                Detail = "A '(@p IS NULL OR col = @p)' filter is compiled once for whichever parameters were supplied first, and that single plan is then reused for every other combination. One caller gets a good plan and everyone else inherits a bad one.",
                Fix = "Add OPTION (RECOMPILE) so each call gets a plan for its own parameters, or build the statement dynamically with sp_executesql so each shape is compiled and cached separately.",
            },
            new Rule
            {
                Id = "BETWEEN-DATE", Severity = "HIGH", Title = "BETWEEN with date-only literals on a date/time column",
                Pattern = @"\bBETWEEN\s+N?'\d{4}-\d{2}-\d{2}'\s+AND\s+N?'\d{4}-\d{2}-\d{2}'", UseOriginalText = true,
                Detail = "A date-only literal means midnight. 'BETWEEN 2024-01-01 AND 2024-01-31' therefore stops at 2024-01-31 00:00:00 and silently drops everything recorded during that final day.",
                Fix = "Use a half-open range instead: col >= '2024-01-01' AND col < '2024-02-01'. It includes the whole last day and stays correct whatever the column's time precision is.",
            },
            new Rule
            {
                Id = "TABLE-VAR-JOIN", Severity = "MED", Title = "Table variable used in a join",
                Pattern = @"\bJOIN\s+@\w+", Engines = new[] { "SqlServer" },
                Detail = "Table variables carry no column statistics, so the optimiser assumes a single row regardless of how many there really are. Joining a large one typically produces a nested-loop plan that is catastrophically wrong at scale.",
                Fix = "Use a #temp table, which does get statistics. If a table variable is required, OPTION (RECOMPILE) lets the optimiser see the real row count at execution time.",
            },
            new Rule
            {
                Id = "DYN-CONCAT", Severity = "HIGH", Title = "Dynamic SQL built by string concatenation",
                Pattern = @"\bEXEC(UTE)?\s*\(\s*@\w+|\bSET\s+@\w+\s*=[^;]{0,160}?('\s*\+|\+\s*N?')",

                Engines = new[] { "SqlServer" },
                Detail = "Concatenating values into the statement text is an SQL-injection route, and it also defeats plan reuse: every distinct value compiles and caches its own plan, bloating the plan cache.",
                Fix = "Use sp_executesql with typed parameters. The text stays constant, one plan is reused, and the values can no longer alter the statement.",
            },
            new Rule
            {
                Id = "QUERY-HINT", Severity = "INFO", Title = "Hard-coded query or index hint",
                Pattern = @"\bWITH\s*\(\s*(INDEX|FORCESEEK|FORCESCAN)\b|\bOPTION\s*\(\s*(MAXDOP|LOOP\s+JOIN|MERGE\s+JOIN|HASH\s+JOIN|FORCE\s+ORDER)", Engines = new[] { "SqlServer" },
                Detail = "A hint freezes a decision that was right for yesterday's data. As volumes and statistics change the optimiser is forbidden from adapting, and hinted queries tend to become the slow ones later.",
                Fix = "Remove the hint and fix the underlying cause - usually stale statistics, a missing index, or parameter sniffing. Keep hints as a temporary, documented measure.",
            },
            new Rule
            {
                Id = "RECOMPILE-HINT", Severity = "INFO", Title = "RECOMPILE hint on the statement",
                Pattern = @"\bOPTION\s*\(\s*RECOMPILE\b|\bWITH\s+RECOMPILE\b", Engines = new[] { "SqlServer" },
                Detail = "Recompiling every execution gives a plan tailored to the current parameters, but pays full compilation cost each time. On a statement run thousands of times a minute that compilation becomes the bottleneck.",
                Fix = "Keep it for genuinely skewed, infrequently-run statements. For high-frequency ones, address the underlying parameter sensitivity instead.",
            },
            new Rule
            {
                Id = "CTE-REUSE", Severity = "MED", Title = "CTE referenced more than once",
                Pattern = @"\bWITH\s+(?<n>[\w\[\]""]+)\s+AS\s*\(", Engines = new[] { "SqlServer" },
                Extra = code =>
                {
                    // Only the first WITH name AS ( is checked. Further CTEs in the same WITH
                    // list, or in later statements, are not considered.
                    var m = Regex.Match(code, @"\bWITH\s+(?<n>[\w\[\]""]+)\s+AS\s*\(", RegexOptions.IgnoreCase);
                    if (!m.Success) return false;
                    // Escaping keeps a bracketed or quoted name from being read as regex syntax.
                    var name = Regex.Escape(m.Groups["n"].Value);
                    // The count includes the definition itself, so more than two whole-word hits
                    // means at least two references after it. Example: WITH x AS (SELECT 1 AS v)
                    // SELECT * FROM x a JOIN x b ON a.v = b.v gives three hits and fires. A CTE
                    // referenced once gives two hits and does not.
                    return Regex.Matches(code, @"\b" + name + @"\b", RegexOptions.IgnoreCase).Count > 2;
                },
                Detail = "SQL Server does not materialise a CTE. Every reference re-executes its definition, so a CTE used three times runs three times.",
                Fix = "Materialise it once into a #temp table when the CTE is expensive and referenced repeatedly.",
            },
            new Rule
            {
                Id = "NOCOUNT-MISSING", Severity = "INFO", Title = "Procedure without SET NOCOUNT ON",
                Pattern = @"\bCREATE\s+(OR\s+ALTER\s+)?PROC(EDURE)?\b", Engines = new[] { "SqlServer" },
                Extra = code => !Regex.IsMatch(code, @"\bSET\s+NOCOUNT\s+ON\b", RegexOptions.IgnoreCase),
                Detail = "Without it the server sends a DONE_IN_PROC message after every statement. In a procedure that loops or runs many statements this is measurable extra network chatter for no benefit.",
                Fix = "Add SET NOCOUNT ON as the first statement in the procedure body.",
            },
            new Rule
            {
                Id = "ORDER-IN-VIEW", Severity = "MED", Title = "ORDER BY inside a view or derived table",
                Pattern = @"\bCREATE\s+(OR\s+ALTER\s+)?VIEW\b[\s\S]*\bORDER\s+BY\b", Engines = new[] { "SqlServer" },
                Detail = "Ordering inside a view does not guarantee the order of the outer query's result - SQL Server is free to ignore it - but the sort may still be performed, so you pay for it without being able to rely on it.",
                Fix = "Remove the ORDER BY from the view and order in the outer query that actually needs it.",
            },
            new Rule
            {
                Id = "ADHOC-LITERALS", Severity = "MED", Title = "Filter values hard-coded instead of parameterised",
                Pattern = @"\bWHERE\b", Engines = new[] { "SqlServer" },
                Extra = code => {
                    // Any @name anywhere in the text, including a table variable or a local used
                    // for something unrelated, disables the rule for the whole statement.
                    if (Regex.IsMatch(code, @"@\w+")) return false;      // already parameterised
                    // Reads at most 400 characters after the first WHERE. Literals further on, or
                    // in later WHERE clauses, are outside the window.
                    var m = Regex.Match(code, @"\bWHERE\b(?<b>[\s\S]{0,400})", RegexOptions.IgnoreCase);
                    if (!m.Success) return false;
                    var where = m.Groups["b"].Value;
                    // Counts comparisons to numbers of two or more digits. WHERE Qty > 100 AND
                    // Price = 25 gives two and fires. WHERE Flag = 1 AND Qty > 100 gives one,
                    // because single-digit values are not counted.
                    return Regex.Matches(where, @"(=|<|>|<=|>=|\bIN\b)\s*\d{2,}").Count >= 2;
                },
                Detail = "With literal values baked into the text, two runs that differ only by value are different statements to the engine, so each compiles and caches its own plan and none of them is reused.",
                Fix = "Parameterise with sp_executesql or client-side parameters. If the text cannot be changed, 'optimize for ad hoc workloads' limits the cache damage.",
            },
            new Rule
            {
                Id = "REPEAT-CONVERT", Severity = "HIGH", Title = "Same column converted repeatedly in one statement",
                Pattern = @"\bCONVERT\s*\(\s*XML\s*,|\bCAST\s*\(\s*[\w\.\""\[\]`]+\s+AS\s+XML\s*\)",
                Extra = code =>
                {
                    // Collects each CONVERT(XML, col) and CAST(col AS XML) whose operand is a bare
                    // identifier. The operand lands in group c or c2 depending on which form
                    // matched. A CONVERT with a style argument after the column is not captured,
                    // because ) must follow the operand directly.
                    var matches = Regex.Matches(code, @"\bCONVERT\s*\(\s*XML\s*,\s*(?<c>[\w\.\""\[\]`]+)\s*\)|\bCAST\s*\(\s*(?<c2>[\w\.\""\[\]`]+)\s+AS\s+XML\s*\)", RegexOptions.IgnoreCase);
                    // With fewer than two captured conversions no column can repeat. Grouping
                    // below ignores case, so CONVERT(XML, Payload) and CAST(payload AS XML) count
                    // as one column, while conversions of two different columns do not fire.
                    if (matches.Count < 2) return false;
                    // two conversions of the SAME column = the classic shred-by-attribute pattern
                    return matches.Cast<Match>()
                                  .Select(m => (m.Groups["c"].Success ? m.Groups["c"] : m.Groups["c2"]).Value)
                                  .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
                                  .Any(g => g.Count() >= 2);
                },
                Detail = "Converting a column to XML is one of the most expensive things a statement can do per row, and doing it once per extracted value means the same document is parsed several times for every single row. Shredding eight attributes parses it eight times.",
                Fix = "Convert once in a CROSS APPLY - CROSS APPLY (SELECT CONVERT(XML, col) AS x) AS xmlsrc - and read xmlsrc.x everywhere else. The Alternate Faster Query tab performs this rewrite automatically when the statement has a single FROM source and no joins.",
            },
            new Rule
            {
                Id = "UDF-BOTH-SIDES", Severity = "HIGH", Title = "Scalar function applied to a column and to a parameter",
                Pattern = @"\b[\w\[\]""]+\s*\.\s*\[?\w+\]?\s*\([^()]*\)\s*=\s*[\w\[\]""]+\s*\.\s*\[?\w+\]?\s*\(",
                Engines = new[] { "SqlServer" },
                Detail = "The same user-defined function is called on the column and on the comparison value. The column side runs once per row and cannot use an index, so the filter becomes a scan no matter how selective it is.",
                Fix = "Compute the function over the parameter once into a variable, then compare the BARE column to it - which usually means storing the derived value (for example a truncated hour) as its own indexed column. This is not rewritten automatically because the function's behaviour is not knowable from the statement text.",
            },
            new Rule
            {
                Id = "INSERT-EXEC", Severity = "MED", Title = "INSERT ... EXEC to capture a procedure's result",
                Pattern = @"\bINSERT\b[^;]{0,120}?\bEXEC(UTE)?\b", Engines = new[] { "SqlServer" },
                Detail = "The whole result set is materialised into the target before anything else can run, the statement cannot be nested inside another INSERT...EXEC, and it holds a transaction open for the entire duration of the called procedure.",
                Fix = "Where the logic allows, convert the procedure into an inline table-valued function and SELECT from it, so the optimiser can fold it into the calling query instead of buffering the result.",
            },
            new Rule
            {
                Id = "TVF-MULTISTMT", Severity = "HIGH", Title = "Multi-statement table-valued function",
                Pattern = @"\bRETURNS\s+@\w+\s+TABLE\b", Engines = new[] { "SqlServer" },
                Detail = "A multi-statement TVF is a black box to the optimiser: it assumes a fixed, tiny row estimate regardless of the real size, which routinely produces a nested-loop plan that collapses at scale.",
                Fix = "Rewrite as an inline TVF (RETURNS TABLE AS RETURN SELECT ...) wherever the body can be expressed as a single query. The optimiser can then see through it and estimate properly.",
            },
            new Rule
            {
                Id = "NESTED-VIEW", Severity = "MED", Title = "View selecting from another view",
                Pattern = @"\bCREATE\s+(OR\s+ALTER\s+)?VIEW\b[\s\S]*?\bFROM\s+\[?(vw_|v_)\w+", Engines = new[] { "SqlServer" },
                Detail = "Layered views make the optimiser expand every level before it can simplify, so the same table is often joined several times and predicates cannot be pushed down to where they would cut the most rows.",
                Fix = "Flatten the layers for the queries that matter, referencing the base tables directly, or materialise the inner view as an indexed view if its result is stable.",
            },
            new Rule
            {
                Id = "LIKE-CONCAT", Severity = "HIGH", Title = "LIKE pattern built by concatenation",
                Pattern = @"\bLIKE\s+('%'\s*\+|@\w+\s*\+|\w+\s*\+\s*'%')",
                Detail = "Building the pattern from a column or variable puts a wildcard at the front, so no index can be seeked - and when a column is concatenated in, the comparison is evaluated for every row.",
                Fix = "If it is a prefix search, concatenate only on the right ('abc%') so the pattern stays anchored. For a contains-search, a full-text or trigram index is the only form that scales.",
            },
            new Rule
            {
                Id = "TABLEVAR-DECL", Severity = "INFO", Title = "Table variable declared", Engines = new[] { "SqlServer" },
                Pattern = @"\bDECLARE\s+@\w+\s+TABLE\b",
                Detail = "Table variables carry no column statistics, so the optimiser assumes one row however many there really are. That is harmless for a handful of rows and damaging for thousands.",
                Fix = "Keep it for small, known-tiny sets. Use a #temp table when the row count can grow or when the variable is joined, since #temp tables do get statistics.",
            },
            new Rule
            {
                Id = "UPDATE-NO-WHERE", Severity = "HIGH", Title = "Data-modifying statement without a WHERE clause",
                Pattern = @"(?:^|;)\s*(UPDATE|DELETE)\b(?![^;]*\bWHERE\b)",
                Detail = "Every row in the table is modified. Besides the runtime, this generates a transaction-log entry per row and can block every other session touching that table.",
                Fix = "Add a WHERE clause, and for large volumes process in batches so the log and locks stay bounded.",
            },
        };

        // last index in haystack of any of the given needles, or -1 if none present
        private static int LastIndexOfAny(string haystack, string[] needles)
        {
            // Starts below every valid index, so -1 comes back when no needle occurs.
            int best = -1;
            foreach (var n in needles)
            {
                // Ordinal, case-insensitive search. Only each needle's starting position is
                // compared, so the winner is the occurrence that begins last, not the one that
                // ends last.
                int i = haystack.LastIndexOf(n, StringComparison.OrdinalIgnoreCase);
                if (i > best) best = i;
            }
            // Callers compare two such results. Because both use -1 for absent, a missing
            // predicate keyword can never outrank a terminator that was found.
            return best;
        }
    }
}
