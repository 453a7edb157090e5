using System.Text;
using System.Text.RegularExpressions;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Rule-based, offline rewrite suggestions for one statement. Findings come from
    /// SqlAdvisoryCatalog; an alternate statement is only offered for the few shapes that can be
    /// transformed mechanically, and each says whether it returns exactly the same rows. Anything
    /// else is declined: the statement is left as written and Declined says why.
    ///
    /// All matching runs against MASKED text (literal contents and comments blanked, every offset
    /// unchanged), so keywords inside strings or comments never trigger a rule; the rewritten
    /// statement is cut from the original text at the same offsets.
    /// </summary>
    public static class SqlRewriteEngine
    {
        public sealed class Alternate
        {
            public string Sql { get; set; } = "";
            public string Approach { get; set; } = "";
            public string Rationale { get; set; } = "";
            public string TradeOff { get; set; } = "";
            public bool BusinessLogicPreserved { get; set; }
            public string BusinessLogicNote { get; set; } = "";
            /// <summary>Rough expected saving in percent; a guide for ordering, not a measurement.</summary>
            public int GainPct { get; set; }
            /// <summary>The column an index should lead with for the rewrite to pay off, or null.</summary>
            public string? IndexHintColumn { get; set; }
        }

        public sealed class Advisory
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string Severity { get; set; } = "INFO";
            /// <summary>The catalog's detail paragraph followed by its remedy.</summary>
            public string Detail { get; set; } = "";
        }

        public sealed class Result
        {
            public List<Alternate> Alternates { get; set; } = new();
            public List<Advisory> Advisories { get; set; } = new();
            /// <summary>Why no alternate was offered; empty when at least one was.</summary>
            public string Declined { get; set; } = "";
        }

        // an identifier, optionally qualified: dbo.Orders, o.[Customer Id], "t"."c", `t`.`c`
        private const string Ident = @"(?:\[[^\]]+\]|""[^""]+""|`[^`]+`|[A-Za-z_@#][\w@#$]*)(?:\s*\.\s*(?:\[[^\]]+\]|""[^""]+""|`[^`]+`|[A-Za-z_@#][\w@#$]*))*";
        private const string Reserved = @"(?:WHERE|GROUP|ORDER|HAVING|UNION|EXCEPT|INTERSECT|OPTION|JOIN|INNER|LEFT|RIGHT|FULL|CROSS|OUTER|ON|LIMIT|FETCH|FOR|WITH|INTO|AND|OR)\b";

        /// <summary>
        /// engine is SqlServer, PostgreSQL, MySQL or Oracle (exact casing, as the catalog compares
        /// it); anything else is analysed as SqlServer.
        /// </summary>
        public static Result Analyze(string sql, string engine)
        {
            var result = new Result();
            if (string.IsNullOrWhiteSpace(sql))
            {
                result.Declined = "There is no statement text to analyse.";
                return result;
            }
            if (engine != "PostgreSQL" && engine != "MySQL" && engine != "Oracle") engine = "SqlServer";

            var masked = Mask(sql);
            foreach (var f in SqlAdvisoryCatalog.Evaluate(sql, engine, masked))
                result.Advisories.Add(new Advisory
                {
                    Id = f.Id, Title = f.Title, Severity = f.Severity,
                    Detail = string.IsNullOrEmpty(f.Fix) ? f.Detail : f.Detail + " " + f.Fix
                });

            TryNotInToNotExists(sql, masked, result);
            TryYearToRange(sql, masked, engine, result);
            TryCountToExists(sql, masked, engine, result);
            TryRepeatedXmlConvert(sql, masked, engine, result);

            if (result.Alternates.Count == 0)
                result.Declined = result.Advisories.Count > 0
                    ? "No rewrite is offered: the issues found need a change that cannot be made safely from the statement text alone (the schema, the data or the intent decides). The findings say what to change."
                    : "No specific issue was found, so the statement is left as written.";
            return result;
        }

        // ------------------------------------------------------------------
        // Rules
        // ------------------------------------------------------------------

        /// <summary>
        /// col NOT IN (SELECT c FROM t [a] [WHERE ...]) becomes NOT EXISTS (SELECT 1 FROM t [a]
        /// WHERE a.c = col [AND (...)]). Only a flat subquery without GROUP BY, joins or nested
        /// parentheses qualifies, and the outer column must be attributable to the outer source.
        /// </summary>
        private static void TryNotInToNotExists(string sql, string masked, Result result)
        {
            var rx = new Regex(@"(?<col>" + Ident + @")\s+NOT\s+IN\s*\(\s*SELECT\s+(?<sub>" + Ident + @")\s+FROM\s+(?<tbl>" + Ident + @")" +
                               @"(?:\s+(?:AS\s+)?(?!" + Reserved + @")(?<alias>" + Ident + @"))?(?<rest>[^()]*)\)", RegexOptions.IgnoreCase);
            var edits = new List<(int Pos, int Len, string Text)>();
            string? hint = null, subCol = null, outerColText = null;
            foreach (Match m in rx.Matches(masked))
            {
                var rest = m.Groups["rest"].Value.Trim();
                string extra = "";
                if (rest.Length > 0)
                {
                    var w = Regex.Match(rest, @"^WHERE\b(?<c>[\s\S]+)$", RegexOptions.IgnoreCase);
                    if (!w.Success || Regex.IsMatch(rest, @"\b(GROUP|HAVING|UNION|EXCEPT|INTERSECT|ORDER|JOIN|TOP|LIMIT)\b", RegexOptions.IgnoreCase)) continue;
                    int cStart = m.Groups["rest"].Index + m.Groups["rest"].Value.IndexOf(w.Groups["c"].Value, StringComparison.Ordinal);
                    extra = " AND (" + sql.Substring(cStart, w.Groups["c"].Value.Length).Trim() + ")";
                }

                var tbl = Orig(sql, m.Groups["tbl"]);
                var alias = m.Groups["alias"].Success ? Orig(sql, m.Groups["alias"]) : null;
                var qualifier = alias ?? LastPart(tbl);
                var sub = Orig(sql, m.Groups["sub"]);
                var innerCol = sub.Contains('.') ? sub : qualifier + "." + sub;

                var col = Orig(sql, m.Groups["col"]);
                if (!col.Contains('.'))
                {
                    // An unqualified outer column would bind to the inner table inside EXISTS, so it
                    // is qualified with the outer FROM source, which must be unambiguous.
                    var outer = OuterSource(masked, sql, m.Index);
                    if (outer == null || string.Equals(outer, qualifier, StringComparison.OrdinalIgnoreCase)) continue;
                    col = outer + "." + col;
                }

                edits.Add((m.Index, m.Length,
                    "NOT EXISTS (SELECT 1 FROM " + tbl + (alias != null ? " " + alias : "") + " WHERE " + innerCol + " = " + col + extra + ")"));
                hint ??= LastPart(tbl) + "." + LastPart(sub);
                subCol ??= sub;
                outerColText ??= col;
            }
            if (edits.Count == 0) return;

            result.Alternates.Add(new Alternate
            {
                Sql = Apply(sql, edits),
                Approach = "NOT IN (subquery) rewritten as NOT EXISTS",
                Rationale = "NOT EXISTS stops at the first matching row and usually plans as an anti-semi-join, where NOT IN has to account for NULLs coming back from the subquery.",
                TradeOff = "Pays off when the subquery's column is indexed; without that index both forms scan.",
                BusinessLogicPreserved = false,
                BusinessLogicNote = "Returns the same rows only while " + subCol + " and " + outerColText + " can never be NULL. If the subquery returns a NULL, NOT IN returns no rows at all while NOT EXISTS returns the unmatched ones, and outer rows whose value is NULL are kept by NOT EXISTS but dropped by NOT IN. Check both columns are NOT NULL first.",
                GainPct = 30,
                IndexHintColumn = hint
            });
        }

        /// <summary>
        /// YEAR(col) = 2024 becomes a half-open range on the bare column (SQL Server and MySQL,
        /// which both have YEAR()).
        /// </summary>
        private static void TryYearToRange(string sql, string masked, string engine, Result result)
        {
            if (engine != "SqlServer" && engine != "MySQL") return;
            var rx = new Regex(@"\bYEAR\s*\(\s*(?<c>" + Ident + @")\s*\)\s*=\s*(?<y>\d{4})\b", RegexOptions.IgnoreCase);
            var edits = new List<(int Pos, int Len, string Text)>();
            string? col = null;
            foreach (Match m in rx.Matches(masked))
            {
                var c = Orig(sql, m.Groups["c"]);
                int y = int.Parse(m.Groups["y"].Value);
                // SQL Server reads 'yyyyMMdd' the same under every language and DATEFORMAT setting.
                string sep = engine == "SqlServer" ? "" : "-";
                edits.Add((m.Index, m.Length, "(" + c + " >= '" + y.ToString("0000") + sep + "01" + sep + "01' AND " + c + " < '" + (y + 1).ToString("0000") + sep + "01" + sep + "01')"));
                col ??= c;
            }
            if (edits.Count == 0) return;

            result.Alternates.Add(new Alternate
            {
                Sql = Apply(sql, edits),
                Approach = "YEAR() on the column replaced by a date range",
                Rationale = "With the column bare, an index on it can be seeked for the year's range instead of computing YEAR() for every row.",
                TradeOff = "None for date and date/time columns.",
                BusinessLogicPreserved = true,
                BusinessLogicNote = "Selects the same rows for date and date/time columns of any precision. If the column holds dates as text, the range compares strings and must be checked against its format.",
                GainPct = 60,
                IndexHintColumn = col
            });
        }

        /// <summary>
        /// IF (SELECT COUNT(*) FROM ...) &gt; 0 becomes IF EXISTS (SELECT 1 FROM ...), SQL Server only.
        /// </summary>
        private static void TryCountToExists(string sql, string masked, string engine, Result result)
        {
            if (engine != "SqlServer") return;
            var rx = new Regex(@"\bIF\s*\(\s*SELECT\s+COUNT\s*\(\s*(?:\*|1)\s*\)\s+(?<body>FROM\b[^()]*)\)\s*(?:>\s*0|>=\s*1)(?!\d)", RegexOptions.IgnoreCase);
            var edits = new List<(int Pos, int Len, string Text)>();
            foreach (Match m in rx.Matches(masked))
            {
                if (Regex.IsMatch(m.Groups["body"].Value, @"\b(GROUP|HAVING)\b", RegexOptions.IgnoreCase)) continue;
                edits.Add((m.Index, m.Length, "IF EXISTS (SELECT 1 " + Orig(sql, m.Groups["body"]).TrimEnd() + ")"));
            }
            if (edits.Count == 0) return;

            result.Alternates.Add(new Alternate
            {
                Sql = Apply(sql, edits),
                Approach = "COUNT(*) existence test replaced by EXISTS",
                Rationale = "EXISTS stops at the first qualifying row; COUNT(*) has to find and count all of them before the comparison.",
                TradeOff = "None.",
                BusinessLogicPreserved = true,
                BusinessLogicNote = "The condition is true exactly when at least one row qualifies, in both forms.",
                GainPct = 40
            });
        }

        /// <summary>
        /// The same column converted to XML more than once becomes one CONVERT in a CROSS APPLY,
        /// read as xmlsrc.x everywhere. SQL Server only, and only for a single SELECT over a
        /// single FROM source with no joins or APPLY of its own.
        /// </summary>
        private static void TryRepeatedXmlConvert(string sql, string masked, string engine, Result result)
        {
            if (engine != "SqlServer") return;
            if (Regex.Matches(masked, @"\bSELECT\b", RegexOptions.IgnoreCase).Count != 1) return;
            if (Regex.IsMatch(masked, @"\b(JOIN|APPLY|UNION)\b", RegexOptions.IgnoreCase)) return;

            var conv = new Regex(@"\bCONVERT\s*\(\s*XML\s*,\s*(?<c>" + Ident + @")\s*\)|\bCAST\s*\(\s*(?<c>" + Ident + @")\s+AS\s+XML\s*\)", RegexOptions.IgnoreCase);
            var groups = conv.Matches(masked).Cast<Match>()
                             .GroupBy(m => Regex.Replace(m.Groups["c"].Value, @"\s+", ""), StringComparer.OrdinalIgnoreCase)
                             .Where(g => g.Count() >= 2)
                             .OrderByDescending(g => g.Count())
                             .FirstOrDefault();
            if (groups == null) return;

            var from = Regex.Match(masked, @"\bFROM\s+(?<t>" + Ident + @")(?:\s+(?:AS\s+)?(?!" + Reserved + @")(?<a>" + Ident + @"))?", RegexOptions.IgnoreCase);
            if (!from.Success || groups.Any(m => m.Index > from.Index && m.Index < from.Index + from.Length)) return;

            var column = Orig(sql, groups.First().Groups["c"]);
            var edits = new List<(int Pos, int Len, string Text)>();
            foreach (var m in groups) edits.Add((m.Index, m.Length, "xmlsrc.x"));
            edits.Add((from.Index + from.Length, 0, " CROSS APPLY (SELECT CONVERT(XML, " + column + ") AS x) AS xmlsrc"));
            int n = groups.Count();

            result.Alternates.Add(new Alternate
            {
                Sql = Apply(sql, edits),
                Approach = "Repeated CONVERT(XML) done once in a CROSS APPLY",
                Rationale = "The column was parsed into XML " + n + " times per row; the CROSS APPLY parses it once and every extraction reads the same document.",
                TradeOff = "None; the APPLY adds no rows because it always returns exactly one.",
                BusinessLogicPreserved = true,
                BusinessLogicNote = "Every value is read from the same converted document, so the result is unchanged.",
                GainPct = (n - 1) * 100 / n
            });
        }

        // ------------------------------------------------------------------
        // Text helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Blanks the contents of string literals and comments with spaces, keeping the quotes,
        /// line breaks and every offset, so positions found in the result index the original.
        /// </summary>
        public static string Mask(string sql)
        {
            var sb = new StringBuilder(sql);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'')
                        {
                            // a doubled quote is an escaped quote inside the literal
                            if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb[i] = ' '; sb[i + 1] = ' '; i += 2; continue; }
                            break;
                        }
                        if (sql[i] != '\n' && sql[i] != '\r') sb[i] = ' ';
                        i++;
                    }
                    i++;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') { if (sql[i] != '\r') sb[i] = ' '; i++; }
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                    for (; i < end; i++) if (sql[i] != '\n' && sql[i] != '\r') sb[i] = ' ';
                }
                else i++;
            }
            return sb.ToString();
        }

        private static string Orig(string sql, Group g) => sql.Substring(g.Index, g.Length);

        private static string LastPart(string name)
        {
            int dot = name.LastIndexOf('.');
            return (dot >= 0 ? name.Substring(dot + 1) : name).Trim();
        }

        /// <summary>The alias, or failing that the table name, of the first FROM source before pos; null when there is none.</summary>
        private static string? OuterSource(string masked, string sql, int pos)
        {
            var m = Regex.Match(masked.Substring(0, pos), @"\bFROM\s+(?<t>" + Ident + @")(?:\s+(?:AS\s+)?(?!" + Reserved + @")(?<a>" + Ident + @"))?", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return m.Groups["a"].Success ? Orig(sql, m.Groups["a"]) : LastPart(Orig(sql, m.Groups["t"]));
        }

        /// <summary>Applies non-overlapping edits, last first, so earlier offsets stay valid.</summary>
        private static string Apply(string sql, List<(int Pos, int Len, string Text)> edits)
        {
            var sb = new StringBuilder(sql);
            foreach (var e in edits.OrderByDescending(e => e.Pos))
                sb.Remove(e.Pos, e.Len).Insert(e.Pos, e.Text);
            return sb.ToString();
        }
    }
}
