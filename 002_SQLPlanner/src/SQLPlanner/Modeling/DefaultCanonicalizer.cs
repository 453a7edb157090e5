/*
 * Rewrites a column default expression from a non-SQL Server source into SQL Server syntax,
 * returning null when no DEFAULT clause should be emitted. SQL Server sources pass through
 * trimmed. PostgreSQL casts are stripped by StripPgCasts with WrapsWhole. Then a fixed sequence of
 * rewrites runs and the first match wins; unmatched text comes back trimmed.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SQLPlanner.Modeling;

/// <summary>
/// Rewrites a source column <em>default</em> into a literal the target SQL Server can evaluate at
/// <c>CREATE TABLE</c> time. Null means the column gets no <c>DEFAULT</c> clause.
/// </summary>
public static class DefaultCanonicalizer
{
    public static string ToCanonical(string raw, string canonicalType, string sourceDialect)
    {
        if (raw == null) return null;
        var d = raw.Trim();
        if (d.Length == 0) return null;                       // MySQL/Oracle can emit a genuinely empty DEFAULT
        if (DbEngineCatalog.FamilyOf(sourceDialect) == "SqlServer") return d; // same-engine path: don't touch

        // stringish marks target types whose defaults must be quoted literals: "datetime2(0)" and
        // "nvarchar(50)" qualify, "int" does not.
        var ct = (canonicalType ?? "").ToLowerInvariant();
        var stringish = ct.Contains("char") || ct.Contains("text") || ct.StartsWith("date") || ct.StartsWith("time")
                        || ct == "uniqueidentifier" || ct == "xml" || ct.StartsWith("smalldatetime");

        if (DbEngineCatalog.FamilyOf(sourceDialect) == "PostgreSql")
        {
            if (Regex.IsMatch(d, @"^nextval\s*\(", RegexOptions.IgnoreCase)) return null; // sequence
            // Casts are removed before every later check, so "NULL::character varying" reaches the
            // NULL test as "NULL".
            d = StripPgCasts(d);
        }

        if (string.Equals(d, "NULL", StringComparison.OrdinalIgnoreCase)) return null;

        // Whitespace is removed and case is folded, so "CURRENT_TIMESTAMP ( 3 )" compares as
        // "current_timestamp(3)".
        var norm = Regex.Replace(d, @"\s+", "").ToLowerInvariant();
        if (norm is "current_timestamp" or "current_timestamp()" or "now()" or "localtimestamp"
                 or "localtimestamp()" or "localtime" or "sysdate()" or "localtime()" or "sysdate"
                 or "systimestamp" or "statement_timestamp()"
         || Regex.IsMatch(norm, @"^current_timestamp\(\d\)$")
         || Regex.IsMatch(norm, @"^now\(\d\)$"))
            return "getdate()";

        if (norm is "uuid()" or "gen_random_uuid()" or "uuid_generate_v4()" or "sys_guid()") return "newid()";

        // MySQL bit literal such as b'0' becomes its integer value.
        if (DbEngineCatalog.FamilyOf(sourceDialect) == "MySql"
            && Regex.IsMatch(d, @"^b'[01]+'$", RegexOptions.IgnoreCase))
            return Convert.ToInt64(d.Substring(2, d.Length - 3), 2).ToString();

        // A MySQL b'101' default, handled just above, becomes 5 by base-2 parsing. Here PostgreSQL
        // true and false become 1 and 0.
        if (DbEngineCatalog.FamilyOf(sourceDialect) == "PostgreSql" && (norm == "true" || norm == "false"))
            return norm == "true" ? "1" : "0";

        if (d.StartsWith("'") && d.EndsWith("'") && d.Length >= 2)
            return d;

        // Numbers such as -1.5, .5 or 1E2 stay bare for numeric columns, but 0 on a varchar column
        // becomes '0'.
        if (Numeric.IsMatch(d))
            return stringish ? "'" + d + "'" : d; // keep Oracle "1E2"-style scalars unquoted

        // Embedded quotes are doubled, so it's becomes 'it''s'. Text containing a parenthesis is
        // left as an expression.
        if (DbEngineCatalog.FamilyOf(sourceDialect) == "MySql" && stringish && !d.Contains('('))
            return "'" + d.Replace("'", "''") + "'";

        return d;
    }

    /// <summary>
    /// Drops each :: cast outside quoted text, together with its type name, length arguments and []
    /// suffixes, then peels enclosing parentheses. For example, "('a'::text)" becomes "'a'".
    /// </summary>
    internal static string StripPgCasts(string s)
    {
        var sb = new StringBuilder();
        var inStr = false;
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == '\'') { inStr = !inStr; sb.Append(ch); continue; }
            if (!inStr && ch == ':' && i + 1 < s.Length && s[i + 1] == ':')
            {
                var j = i + 2;
                var m = Regex.Match(s.Substring(j), @"^""?[A-Za-z_][A-Za-z0-9_ ]*""?(\(\d+(,\d+)?\))?(\[\])*");
                // i lands on the cast's last character so the loop resumes after it. If no type
                // name matches, both colons are still skipped.
                i = j + m.Length - 1;
                continue;
            }
            sb.Append(ch);
        }
        var outer = sb.ToString().Trim();
        while (outer.Length > 1 && outer[0] == '(' && outer[^1] == ')' && WrapsWhole(outer)) outer = outer.Substring(1, outer.Length - 2).Trim();
        return outer;
    }

    private static bool WrapsWhole(string s)
    {
        var depth = 0;
        var inStr = false;
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == '\'') { inStr = !inStr; continue; }
            if (inStr) continue;
            if (ch == '(') depth++;
            else if (ch == ')' && --depth == 0 && i < s.Length - 1) return false;
        }
        return true;
    }

    private static readonly Regex Numeric = new(@"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$", RegexOptions.Compiled);
}
