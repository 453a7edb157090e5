// Stand-in for SQL Server: T-SQL statement forms SQLite has no spelling for, turned into forms it has.
namespace SqlServerStandIn;

public sealed partial class Rewriter
{
    /// <summary>The forms below, applied to one statement before it is rewritten token by token.</summary>
    public static List<Token> Forms(List<Token> t)
    {
        t = SelectAliases(t);
        t = ForXmlPath(t);
        t = DeleteTop(t);
        t = UpdateDeleteFrom(t);
        return t;
    }

    private static readonly HashSet<string> SelectListEnds = new(StringComparer.OrdinalIgnoreCase)
    { "FROM", "INTO", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "OPTION", "FOR" };

    /// <summary>Where the select list that begins at start ends (a clause word, a closing parenthesis or the end).</summary>
    public static int SelectListEnd(List<Token> t, int start)
    {
        int depth = 0;
        for (int i = start; i < t.Count; i++)
        {
            if (t[i].Kind == Tk.LParen) depth++;
            else if (t[i].Kind == Tk.RParen) { if (--depth < 0) return i; }
            else if (depth == 0 && (t[i].Kind == Tk.Semicolon || t[i].Kind == Tk.Word && SelectListEnds.Contains(t[i].Text))) return i;
        }
        return t.Count;
    }

    /// <summary>The first item of the select list after the SELECT at sel (past DISTINCT and TOP n).</summary>
    public static int SelectListStart(List<Token> t, int sel)
    {
        int start = sel + 1;
        if (start < t.Count && (t[start].Is("DISTINCT") || t[start].Is("ALL"))) start++;
        if (start + 1 < t.Count && t[start].Is("TOP")) start += t[start + 1].Kind == Tk.LParen ? MatchParen(t, start + 1) - start + 1 : 2;
        if (start + 1 < t.Count && t[start].Is("PERCENT")) start++;
        return start;
    }

    /// <summary>SELECT Alias = expr: the item becomes expr AS Alias.</summary>
    public static List<Token> SelectAliases(List<Token> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("SELECT")) continue;
            int start = SelectListStart(t, i);
            foreach (var (s, e) in SplitArgs(t, start, SelectListEnd(t, start)))
            {
                if (e - s < 3 || t[s].Kind is not (Tk.Word or Tk.QuotedIdent or Tk.String) || !t[s + 1].IsOp("=")) continue;
                var o = t.GetRange(0, s);
                o.AddRange(t.GetRange(s + 2, e - s - 2));
                o.Add(new Token(Tk.Word, "AS"));
                o.Add(new Token(Tk.QuotedIdent, t[s].Text));
                o.AddRange(t.Skip(e));
                return SelectAliases(o);
            }
        }
        return t;
    }

    /// <summary>
    /// (SELECT items FROM ... FOR XML PATH('')[, TYPE])[.value('.', type)]: the rows' items joined into one
    /// string, as text (value) or as XML, where a named item is its element and text is escaped.
    /// </summary>
    private static List<Token> ForXmlPath(List<Token> t)
    {
        int k = t.FindIndex(x => x.Is("FOR"));
        while (k >= 0 && !(k + 5 < t.Count && t[k + 1].Is("XML") && t[k + 2].Is("PATH") && t[k + 3].Kind == Tk.LParen))
            k = t.FindIndex(k + 1, x => x.Is("FOR"));
        if (k < 0) return t;
        // any FOR XML form other than PATH('') throws here, while SQL Server also runs RAW, AUTO,
        // EXPLICIT and PATH with a row element name.
        if (!(t[k + 4].Kind == Tk.String && t[k + 4].Text == "" && t[k + 5].Kind == Tk.RParen))
            throw new TsqlException(50000, "The stand-in runs FOR XML only as PATH('').");
        int open = k - 1, depth = 0;
        for (; open >= 0; open--)
        {
            if (t[open].Kind == Tk.RParen) depth++;
            else if (t[open].Kind == Tk.LParen && depth-- == 0) break;
        }
        // a FOR XML query at the outer level throws here; SQL Server also runs one that is not
        // inside a subquery.
        if (open < 0 || !t[open + 1].Is("SELECT")) throw new TsqlException(50000, "The stand-in runs FOR XML only in a subquery.");
        int close = MatchParen(t, open);
        // TYPE is found but changes nothing below: the result is always a string, where SQL Server
        // gives a value of type xml.
        bool typed = t.GetRange(k + 6, close - k - 6).Any(x => x.Is("TYPE"));
        int after = close + 1;
        bool value = after + 3 < t.Count && t[after].Kind == Tk.Dot && t[after + 1].Is("value") && t[after + 2].Kind == Tk.LParen;
        if (value) after = MatchParen(t, after + 2) + 1;
        int start = SelectListStart(t, open + 1), end = SelectListEnd(t, start);
        var row = new List<Token>();
        foreach (var (s, e) in SplitArgs(t, start, end))
        {
            var item = t.GetRange(s, e - s);
            string name = null;
            int asAt = FindTopLevel(item, 0, item.Count, "AS");
            if (asAt > 0) { name = item[^1].Text; item = item.GetRange(0, asAt); }
            else if (item.Count >= 2 && item[^1].Kind is Tk.Word or Tk.QuotedIdent && item[^2].Kind is not (Tk.Dot or Tk.Op)) { name = item[^1].Text; item = item.GetRange(0, item.Count - 1); }
            else if ((item.Count == 1 || item.Count == 3 && item[1].Kind == Tk.Dot) && item[^1].Kind is Tk.Word or Tk.QuotedIdent) name = item[^1].Text;
            if (row.Count > 0) row.Add(new Token(Tk.Op, "||"));
            var text = new List<Token> { new(Tk.Word, "ifnull"), new(Tk.LParen, "(") };
            text.AddRange(item);
            text.AddRange(new[] { new Token(Tk.Comma, ","), new Token(Tk.String, ""), new Token(Tk.RParen, ")") });
            if (value) { row.AddRange(text); continue; }
            if (name != null) row.AddRange(new[] { new Token(Tk.String, "<" + name + ">"), new Token(Tk.Op, "||") });
            row.AddRange(new[] { new Token(Tk.Word, "tsql_xml_escape"), new Token(Tk.LParen, "(") });
            row.AddRange(text);
            row.Add(new Token(Tk.RParen, ")"));
            if (name != null) row.AddRange(new[] { new Token(Tk.Op, "||"), new Token(Tk.String, "</" + name + ">") });
        }
        var o = t.GetRange(0, open + 1);
        o.AddRange(new[] { new Token(Tk.Word, "SELECT"), new Token(Tk.Word, "group_concat"), new Token(Tk.LParen, "("), new Token(Tk.QuotedIdent, "__xml"),
            new Token(Tk.Comma, ","), new Token(Tk.String, ""), new Token(Tk.RParen, ")"), new Token(Tk.Word, "FROM"), new Token(Tk.LParen, "(") });
        o.AddRange(t.GetRange(open + 1, start - open - 1));
        o.AddRange(row);
        o.AddRange(new[] { new Token(Tk.Word, "AS"), new Token(Tk.QuotedIdent, "__xml") });
        o.AddRange(t.GetRange(end, k - end));
        o.Add(new Token(Tk.RParen, ")"));
        o.Add(t[close]);
        o.AddRange(t.Skip(after));
        return ForXmlPath(o);
    }

    /// <summary>DELETE TOP (n) [FROM] t WHERE ...: the first n rows that match, by rowid.</summary>
    private static List<Token> DeleteTop(List<Token> t)
    {
        if (!(t.Count > 3 && t[0].Is("DELETE") && t[1].Is("TOP"))) return t;
        int at = t[2].Kind == Tk.LParen ? MatchParen(t, 2) + 1 : 3;
        var top = t.GetRange(1, at - 1);
        if (at < t.Count && t[at].Is("FROM")) at++;
        int where = FindTopLevel(t, at, t.Count, "WHERE");
        var table = t.GetRange(at, (where < 0 ? t.Count : where) - at);
        var o = new List<Token> { new(Tk.Word, "DELETE"), new(Tk.Word, "FROM") };
        o.AddRange(table);
        o.AddRange(new[] { new Token(Tk.Word, "WHERE"), new Token(Tk.Word, "rowid"), new Token(Tk.Word, "IN"), new Token(Tk.LParen, "("), new Token(Tk.Word, "SELECT") });
        o.AddRange(top);
        o.AddRange(new[] { new Token(Tk.Word, "rowid"), new Token(Tk.Word, "FROM") });
        o.AddRange(table);
        if (where >= 0) o.AddRange(t.Skip(where));
        o.Add(new Token(Tk.RParen, ")"));
        return o;
    }

    /// <summary>
    /// UPDATE alias SET ... FROM t alias JOIN ... and DELETE alias FROM t alias JOIN ...: the rows of t
    /// the join finds, matched by rowid.
    /// </summary>
    private static List<Token> UpdateDeleteFrom(List<Token> t)
    {
        if (t.Count < 4 || t[1].Kind is not (Tk.Word or Tk.QuotedIdent) || t[1].Is("FROM") || t[1].Is("TOP")) return t;
        bool delete = t[0].Is("DELETE") && t[2].Is("FROM");
        int from = t[0].Is("UPDATE") && t[2].Is("SET") ? FindTopLevel(t, 3, t.Count, "FROM") : delete ? 2 : -1;
        if (from < 0) return t;
        var alias = t[1].Text;
        int where = FindTopLevel(t, from + 1, t.Count, "WHERE");
        int fromEnd = where < 0 ? t.Count : where;
        // the table whose alias (or name) the statement names first
        List<Token> table = null;
        for (int i = from + 1; i < fromEnd && table == null; i++)
        {
            if (!(i == from + 1 || t[i].Is("JOIN") || t[i].Kind == Tk.Comma)) continue;
            int s = i == from + 1 ? i : i + 1, e = s;
            while (e + 2 < fromEnd && t[e + 1].Kind == Tk.Dot) e += 2;
            int a = e + 1 < fromEnd && t[e + 1].Is("AS") ? e + 2 : e + 1;
            if (a < fromEnd && t[a].Text.Equals(alias, StringComparison.OrdinalIgnoreCase) || t[e].Text.Equals(alias, StringComparison.OrdinalIgnoreCase))
                table = t.GetRange(s, e - s + 1);
        }
        if (table == null) return t;
        var rowid = new List<Token> { new(Tk.QuotedIdent, alias), new(Tk.Dot, "."), new(Tk.Word, "rowid") };
        var o = new List<Token>();
        if (delete)
        {
            o.AddRange(new[] { new Token(Tk.Word, "DELETE"), new Token(Tk.Word, "FROM") });
            o.AddRange(table);
            o.AddRange(new[] { new Token(Tk.Word, "WHERE"), new Token(Tk.Word, "rowid"), new Token(Tk.Word, "IN"), new Token(Tk.LParen, "("), new Token(Tk.Word, "SELECT") });
            o.AddRange(rowid);
            o.AddRange(t.Skip(from));
            o.Add(new Token(Tk.RParen, ")"));
            return o;
        }
        o.Add(t[0]);
        o.AddRange(table);
        o.AddRange(new[] { new Token(Tk.Word, "AS"), new Token(Tk.QuotedIdent, "__target"), new Token(Tk.Word, "SET") });
        foreach (var (s, e) in SplitArgs(t, 3, from))
        {
            if (o[^1].Kind != Tk.Word || !o[^1].Is("SET")) o.Add(new Token(Tk.Comma, ","));
            int c = s;
            while (c + 2 < e && t[c + 1].Kind == Tk.Dot) c += 2;     // alias.column = ... names the column alone
            o.AddRange(t.GetRange(c, e - c));
        }
        o.AddRange(t.GetRange(from, fromEnd - from));
        o.Add(new Token(Tk.Word, "WHERE"));
        o.AddRange(rowid);
        o.AddRange(new[] { new Token(Tk.Op, "="), new Token(Tk.QuotedIdent, "__target"), new Token(Tk.Dot, "."), new Token(Tk.Word, "rowid") });
        if (where >= 0)
        {
            o.AddRange(new[] { new Token(Tk.Word, "AND"), new Token(Tk.LParen, "(") });
            o.AddRange(t.Skip(where + 1));
            o.Add(new Token(Tk.RParen, ")"));
        }
        return o;
    }
}
