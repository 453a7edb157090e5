using System.Text;
using System.Text.RegularExpressions;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Token-aware walk over widget SQL: finds the @name parameter references outside string
/// literals, quoted identifiers and comments, and rewrites them where asked.
/// </summary>
public static class BiSqlTokenizer
{
    /// <summary>Every parameter name a query mentions, less the locals it declares for itself.</summary>
    public static HashSet<string> UsedParamNames(string? sql)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A raw regex would also pick up e-mail addresses in literals, @@ERROR / @@ROWCOUNT and
        // names in comments, and then demand a binding for a parameter that does not exist.
        Scan(sql, (name, _, _) => { set.Add(name); return null; });
        foreach (var local in DeclaredLocals(sql)) set.Remove(local);
        return set;
    }

    /// <summary>Names the SQL declares (DECLARE @a ..., SET @a = ...), never report parameters.</summary>
    public static HashSet<string> DeclaredLocals(string? sql)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(sql)) return set;
        foreach (Match stmt in Regex.Matches(sql, @"\bDECLARE\b[^;\r\n]*", RegexOptions.IgnoreCase))
            foreach (Match v in Regex.Matches(stmt.Value, @"(?:\bDECLARE\s+|,\s*)@([A-Za-z_][A-Za-z0-9_]*)(?=\s+[A-Za-z])", RegexOptions.IgnoreCase))

                set.Add(v.Groups[1].Value);
        foreach (Match a in Regex.Matches(sql, @"\bSET\s+@([A-Za-z_][A-Za-z0-9_]*)\s*=", RegexOptions.IgnoreCase))
            set.Add(a.Groups[1].Value);
        return set;
    }

    /// <summary>
    /// Walks T-SQL skipping '...' strings, "..." and [..] identifiers, -- and /* */ comments, and
    /// hands every @name token (name, start, end) to onToken. A non-null return replaces the token.
    /// Returns the rebuilt text.
    /// </summary>
    public static string Scan(string? sql, Func<string, int, int, string?> onToken)
    {
        if (string.IsNullOrEmpty(sql)) return sql ?? "";
        var b = new StringBuilder(sql.Length + 64);
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            char n2 = i + 1 < n ? sql[i + 1] : '\0';

            if (c == '\'')
            {
                // A doubled quote is an escaped quote and stays inside the literal.
                int j = i + 1;
                while (j < n)
                {
                    if (sql[j] == '\'' && j + 1 < n && sql[j + 1] == '\'') { j += 2; continue; }
                    if (sql[j] == '\'') { j++; break; }
                    j++;
                }
                b.Append(sql, i, Math.Min(j, n) - i);
                i = j;
                continue;
            }
            if (c == '"')
            {
                int j = i + 1;
                while (j < n && sql[j] != '"') j++;
                if (j < n) j++;
                b.Append(sql, i, j - i);
                i = j;
                continue;
            }
            if (c == '[')
            {
                int j = sql.IndexOf(']', i + 1);
                j = j < 0 ? n : j + 1;
                b.Append(sql, i, j - i);
                i = j;
                continue;
            }
            if (c == '-' && n2 == '-')
            {
                int j = sql.IndexOf('\n', i);
                j = j < 0 ? n : j + 1;
                b.Append(sql, i, j - i);
                i = j;
                continue;
            }
            if (c == '/' && n2 == '*')
            {
                int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                j = j < 0 ? n : j + 2;
                b.Append(sql, i, j - i);
                i = j;
                continue;
            }
            // @@ERROR, @@ROWCOUNT: a system function, copied whole so its name is never a parameter.
            if (c == '@' && n2 == '@')
            {
                int j = i + 2;
                while (j < n && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
                b.Append(sql, i, j - i);
                i = j;
                continue;
            }
            if (c == '@' && (char.IsLetter(n2) || n2 == '_'))
            {
                int j = i + 1;
                while (j < n && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
                var name = sql.Substring(i + 1, j - i - 1);
                b.Append(onToken(name, i, j) ?? sql.Substring(i, j - i));
                i = j;
                continue;
            }
            b.Append(c);
            i++;
        }
        return b.ToString();
    }

    /// <summary>Oracle binds ":name": rewrites each @name reference, leaving literals and comments alone.</summary>
    public static string ToOracleMarkers(string? sql) => Scan(sql, (name, _, _) => ":" + name);
}
