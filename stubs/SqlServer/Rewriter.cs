// Stand-in for SQL Server: rewrites one T-SQL statement into SQLite SQL.
namespace SqlServerStandIn;

public sealed partial class Rewriter
{
    private readonly string _currentDb;
    private readonly Action<string> _useDatabase;   // called for every other database named, so it can be attached
    private readonly HashSet<string> _aliases = new(StringComparer.OrdinalIgnoreCase);   // names after AS or ")": derived tables and aliases, never databases

    public Rewriter(string currentDb, Action<string> useDatabase)
    {
        _currentDb = currentDb;
        _useDatabase = useDatabase;
    }

    private static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
    { "NOLOCK", "READUNCOMMITTED", "READCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "XLOCK", "READPAST", "NOWAIT", "SERIALIZABLE", "REPEATABLEREAD", "FORCESEEK" };

    /// <summary>
    /// LEN becomes length, which counts trailing spaces that SQL Server's LEN leaves out.
    /// </summary>
    private static readonly Dictionary<string, string> Renamed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ISNULL"] = "ifnull", ["LEN"] = "length", ["SUBSTRING"] = "substr", ["STRING_AGG"] = "group_concat",
        ["GETDATE"] = "tsql_getdate", ["SYSDATETIME"] = "tsql_getdate", ["CURRENT_TIMESTAMP"] = "tsql_getdate",
        ["GETUTCDATE"] = "tsql_getutcdate", ["SYSUTCDATETIME"] = "tsql_getutcdate", ["NEWID"] = "tsql_newid",
        ["CHARINDEX"] = "tsql_charindex", ["RIGHT"] = "tsql_right", ["LEFT"] = "tsql_left", ["FLOOR"] = "tsql_floor",
        ["CEILING"] = "tsql_ceiling", ["SCOPE_IDENTITY"] = "last_insert_rowid", ["DB_NAME"] = "tsql_db_name",
        ["SUSER_SNAME"] = "tsql_login", ["SUSER_NAME"] = "tsql_login", ["HOST_NAME"] = "tsql_host_name",
        ["SERVERPROPERTY"] = "tsql_serverproperty", ["OBJECT_ID"] = "tsql_object_id", ["FORMAT"] = "tsql_format",
        ["EOMONTH"] = "tsql_eomonth", ["POWER"] = "tsql_power", ["SQRT"] = "tsql_sqrt", ["DATEFROMPARTS"] = "tsql_datefromparts",
        ["STUFF"] = "tsql_stuff", ["REPLICATE"] = "tsql_replicate", ["SPACE"] = "tsql_space", ["REVERSE"] = "tsql_reverse",
        ["PATINDEX"] = "tsql_patindex", ["COL_LENGTH"] = "tsql_col_length", ["DATALENGTH"] = "tsql_datalength", ["QUOTENAME"] = "tsql_quotename", ["TRY_CAST"] = "CAST", ["LOG"] = "tsql_log",
    };

    /// <summary>Functions whose first argument is a date part written as a bare word.</summary>
    private static readonly HashSet<string> DatePartFunctions = new(StringComparer.OrdinalIgnoreCase) { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME", "DATEDIFF_BIG" };

    public string Rewrite(List<Token> tokens)
    {
        var t = Forms(new List<Token>(tokens));
        for (int i = 1; i < t.Count; i++)
            if ((t[i - 1].Is("AS") || t[i - 1].Kind == Tk.RParen) && t[i].Kind is Tk.Word or Tk.QuotedIdent) _aliases.Add(t[i].Text);
        MoveOutputClause(t);
        var output = RewriteRange(t, 0, t.Count);
        return Lexer.Render(output);
    }

    /// <summary>INSERT ... OUTPUT INSERTED.x VALUES/SELECT ... becomes ... RETURNING x.</summary>
    private static void MoveOutputClause(List<Token> t)
    {
        int o = t.FindIndex(x => x.Is("OUTPUT"));
        if (o < 0) return;
        int end = o + 1;
        while (end < t.Count && !(t[end].Is("VALUES") || t[end].Is("SELECT") || t[end].Is("WHERE") || t[end].Is("FROM") || t[end].Is("DEFAULT"))) end++;
        // DELETED is dropped just like INSERTED, so in an UPDATE a DELETED column gives the new
        // value through SQLite's RETURNING, where SQL Server gives the value from before the
        // change.
        var cols = t.GetRange(o + 1, end - o - 1)
            .Where(x => !(x.Is("INSERTED") || x.Is("DELETED")) )
            .ToList();
        // drop the "." that followed INSERTED/DELETED
        var clean = new List<Token>();
        for (int i = 0; i < cols.Count; i++)
            if (!(cols[i].Kind == Tk.Dot && (i == 0 || cols[i - 1].Kind == Tk.Comma))) clean.Add(cols[i]);
        t.RemoveRange(o, end - o);
        int semi = t.Count;
        t.Insert(semi, new Token(Tk.Word, "RETURNING"));
        t.InsertRange(semi + 1, clean);
    }

    private List<Token> RewriteRange(List<Token> t, int start, int end)
    {
        var o = new List<Token>();
        List<Token> pendingLimit = null;
        for (int i = start; i < end; i++)
        {
            var tok = t[i];

            // WITH (NOLOCK) and friends, and a bare (NOLOCK)
            if ((tok.Is("WITH") && i + 2 < end && t[i + 1].Kind == Tk.LParen && t[i + 2].Kind == Tk.Word && TableHints.Contains(t[i + 2].Text))
                || (tok.Kind == Tk.LParen && i + 1 < end && t[i + 1].Kind == Tk.Word && TableHints.Contains(t[i + 1].Text) && o.Count > 0 && o[^1].Kind is Tk.Word or Tk.QuotedIdent or Tk.Temp))
            {
                // the hint is dropped along with its parentheses, so the locking or isolation it
                // asks for in SQL Server has no effect here.
                int j = tok.Kind == Tk.LParen ? i : i + 1;
                int close = MatchParen(t, j);
                i = close;
                continue;
            }

            // TOP n / TOP (n) -> LIMIT n at the end of this query level
            if (tok.Is("TOP") && i + 1 < end)
            {
                List<Token> limit;
                if (t[i + 1].Kind == Tk.LParen) { int c = MatchParen(t, i + 1); limit = RewriteRange(t, i + 2, c); i = c; }
                else { limit = new List<Token> { t[i + 1] }; i++; }
                // PERCENT is skipped, so TOP n PERCENT takes n rows here rather than n percent of
                // the rows as in SQL Server.
                if (i + 1 < end && t[i + 1].Is("PERCENT")) i++;
                // WITH TIES is skipped too: the limit stops at n rows, where SQL Server also
                // returns the rows that tie with the last one on the ORDER BY.
                if (i + 1 < end && t[i + 1].Is("WITH") && i + 2 < end && t[i + 2].Is("TIES")) i += 2;
                pendingLimit = new List<Token> { new Token(Tk.Word, "LIMIT") };
                pendingLimit.AddRange(limit);
                continue;
            }

            // xml.value('xpath', 'type') on a column (alias.column)
            if (tok.Kind is Tk.Word or Tk.QuotedIdent && (o.Count == 0 || o[^1].Kind != Tk.Dot))
            {
                int j = i;
                while (j + 2 < end && t[j + 1].Kind == Tk.Dot && t[j + 2].Kind is Tk.Word or Tk.QuotedIdent) j += 2;
                if (j > i && t[j].Is("value") && j + 1 < end && t[j + 1].Kind == Tk.LParen)
                {
                    int close = MatchParen(t, j + 1);
                    o.Add(new Token(Tk.Word, "tsql_xml_value"));
                    o.Add(new Token(Tk.LParen, "("));
                    o.AddRange(RewriteRange(t, i, j - 1));
                    o.Add(new Token(Tk.Comma, ","));
                    o.AddRange(RewriteRange(t, j + 2, close));
                    o.Add(t[close]);
                    i = close; continue;
                }
            }

            // object names: [db].[schema].[name], db..name, dbo.name
            if (tok.Kind is Tk.Word or Tk.QuotedIdent && i + 2 < end && t[i + 1].Kind == Tk.Dot)
            {
                var parts = new List<Token> { tok };
                int j = i + 1;
                while (j + 1 < end && t[j].Kind == Tk.Dot)
                {
                    if (t[j + 1].Kind == Tk.Dot) { parts.Add(null); j += 1; continue; }   // db..name
                    if (t[j + 1].Kind is Tk.Word or Tk.QuotedIdent or Tk.Temp) { parts.Add(t[j + 1]); j += 2; }
                    else if (t[j + 1].IsOp("*")) { parts.Add(t[j + 1]); j += 2; }
                    else break;
                }
                if (parts.Count >= 2)
                {
                    o.AddRange(ObjectName(parts));
                    i = j - 1;
                    continue;
                }
            }

            // function calls needing a different form
            if (tok.Kind == Tk.Word && i + 1 < end && t[i + 1].Kind == Tk.LParen)
            {
                int close = MatchParen(t, i + 1);
                var args = SplitArgs(t, i + 2, close);
                string name = tok.Upper;
                if (DatePartFunctions.Contains(name) && args.Count >= 1)
                {
                    o.Add(new Token(Tk.Word, "tsql_" + name.ToLowerInvariant()));
                    o.Add(new Token(Tk.LParen, "("));
                    o.Add(new Token(Tk.String, Lexer.Render(t.GetRange(args[0].s, args[0].e - args[0].s)).Trim('"', '\'').ToLowerInvariant()));
                    for (int a = 1; a < args.Count; a++) { o.Add(new Token(Tk.Comma, ",")); o.AddRange(RewriteRange(t, args[a].s, args[a].e)); }
                    o.Add(new Token(Tk.RParen, ")"));
                    i = close; continue;
                }
                if ((name == "CAST" || name == "TRY_CAST" || name == "TRY_CONVERT" || name == "CONVERT"))
                {
                    List<Token> expr, type; List<Token> style = null;
                    int exprAt, exprEnd;
                    if (name.EndsWith("CAST"))
                    {
                        int asAt = FindTopLevel(t, i + 2, close, "AS");
                        if (asAt < 0) { o.Add(tok); continue; }
                        (exprAt, exprEnd) = (i + 2, asAt);
                        expr = RewriteRange(t, i + 2, asAt);
                        type = t.GetRange(asAt + 1, close - asAt - 1);
                    }
                    else
                    {
                        type = t.GetRange(args[0].s, args[0].e - args[0].s);
                        (exprAt, exprEnd) = (args[1].s, args[1].e);
                        expr = RewriteRange(t, args[1].s, args[1].e);
                        if (args.Count > 2) style = RewriteRange(t, args[2].s, args[2].e);
                    }
                    // a column (uniqueidentifier, text, ...) cast to text still compares without case, as under the server's case-insensitive collation
                    bool column = Types.FromName(TypeText(type))?.Kind == SqlKind.NVarChar && (exprEnd - exprAt) % 2 == 1
                        && Enumerable.Range(exprAt, exprEnd - exprAt).All(k => (k - exprAt) % 2 == 0 ? t[k].Kind is Tk.Word or Tk.QuotedIdent : t[k].Kind == Tk.Dot);
                    if (column) o.Add(new Token(Tk.LParen, "("));
                    o.Add(new Token(Tk.Word, name.StartsWith("TRY_") ? "tsql_try_convert" : "tsql_convert"));
                    o.Add(new Token(Tk.LParen, "("));
                    o.Add(new Token(Tk.String, TypeText(type)));
                    o.Add(new Token(Tk.Comma, ","));
                    o.AddRange(expr);
                    o.Add(new Token(Tk.Comma, ","));
                    o.AddRange(style ?? new List<Token> { new Token(Tk.Word, "NULL") });
                    o.Add(new Token(Tk.RParen, ")"));
                    if (column) o.AddRange(new[] { new Token(Tk.Word, "COLLATE"), new Token(Tk.Word, "NOCASE"), new Token(Tk.RParen, ")") });
                    i = close; continue;
                }
                if (name == "IIF") { o.Add(new Token(Tk.Word, "iif")); continue; }
                // STRING_SPLIT(s, sep): its rows are json_each's, whose column is value too
                if (name == "STRING_SPLIT")
                {
                    o.AddRange(new[] { new Token(Tk.Word, "json_each"), new Token(Tk.LParen, "("), new Token(Tk.Word, "tsql_split_json"), new Token(Tk.LParen, "(") });
                    o.AddRange(RewriteRange(t, i + 2, close));
                    o.AddRange(new[] { new Token(Tk.RParen, ")"), new Token(Tk.RParen, ")") });
                    i = close; continue;
                }
                if (Renamed.TryGetValue(name, out var renamed)) { o.Add(new Token(Tk.Word, renamed)); continue; }
            }
            if (tok.Kind == Tk.Word && (tok.Is("CURRENT_TIMESTAMP"))) { o.Add(new Token(Tk.Word, "tsql_getdate()")); continue; }
            if (tok.Kind == Tk.Word && tok.Is("SYSTEM_USER") && !(o.Count > 0 && o[^1].Kind == Tk.Dot)) { o.Add(new Token(Tk.Word, "tsql_login()")); continue; }
            if (tok.Kind == Tk.Variable && tok.Text.StartsWith("@@"))
            {
                switch (tok.Upper)
                {
                    case "@@IDENTITY": o.Add(new Token(Tk.Word, "last_insert_rowid()")); continue;
                    case "@@ROWCOUNT": o.Add(new Token(Tk.Variable, "@__rowcount")); continue;
                    // @@ERROR is always 0 here, where SQL Server gives the error number of the
                    // statement before it.
                    case "@@ERROR": o.Add(new Token(Tk.Number, "0")); continue;
                    case "@@TRANCOUNT": o.Add(new Token(Tk.Variable, "@__trancount")); continue;
                    case "@@SERVERNAME": o.Add(new Token(Tk.Word, "tsql_serverproperty('ServerName')")); continue;
                    case "@@VERSION": o.Add(new Token(Tk.Word, "tsql_serverproperty('Version')")); continue;
                    // @@SPID is always 51 here, where SQL Server gives the id of the current
                    // session.
                    case "@@SPID": o.Add(new Token(Tk.Number, "51")); continue;
                }
            }
            // CLUSTERED and NONCLUSTERED are dropped, so a key or index is made without the
            // storage choice SQL Server would apply.
            if (tok.Kind == Tk.Word && (tok.Is("CLUSTERED") || tok.Is("NONCLUSTERED"))) continue;
            if (tok.Kind == Tk.Temp) { o.Add(new Token(Tk.QuotedIdent, tok.Text)); continue; }

            if (tok.Kind == Tk.LParen)
            {
                int close = MatchParen(t, i);
                o.Add(tok);
                o.AddRange(RewriteRange(t, i + 1, close));
                o.Add(t[close]);
                i = close;
                continue;
            }
            o.Add(tok);
        }
        if (pendingLimit != null) o.AddRange(pendingLimit);
        return Concat(o);
    }

    /// <summary>T-SQL adds strings with +; a + b at one level becomes tsql_add(a, b).</summary>
    private static List<Token> Concat(List<Token> o)
    {
        if (!o.Any(x => x.IsOp("+"))) return o;
        o = WrapCase(o);
        // operands end at separators of lower precedence than +
        var result = new List<Token>();
        int i = 0;
        while (i < o.Count)
        {
            int segEnd = i, depth = 0;
            while (segEnd < o.Count)
            {
                var x = o[segEnd];
                if (depth == 0 && ((segEnd > i && IsAlias(x, o[segEnd - 1])) || IsSeparator(x, segEnd > 0 ? o[segEnd - 1] : null))) break;
                if (x.Kind == Tk.LParen) depth++;
                else if (x.Kind == Tk.RParen) depth--;
                segEnd++;
            }
            if (segEnd == i) { result.Add(o[i]); i++; continue; }
            result.AddRange(FoldPlus(o.GetRange(i, segEnd - i)));
            i = segEnd;
        }
        return result;
    }

    /// <summary>Each CASE ... END at this level goes in parentheses, so it is one operand of a +.</summary>
    private static List<Token> WrapCase(List<Token> o)
    {
        var r = new List<Token>(o.Count + 4);
        int depth = 0;
        for (int i = 0; i < o.Count; i++)
        {
            var x = o[i];
            if (x.Kind == Tk.LParen) depth++;
            else if (x.Kind == Tk.RParen) depth--;
            if (depth == 0 && x.Is("CASE"))
            {
                int end = i + 1, nest = 0, d = 0;
                for (; end < o.Count; end++)
                {
                    if (o[end].Kind == Tk.LParen) d++;
                    else if (o[end].Kind == Tk.RParen) d--;
                    else if (d == 0 && o[end].Is("CASE")) nest++;
                    else if (d == 0 && o[end].Is("END") && nest-- == 0) break;
                }
                if (end < o.Count)
                {
                    r.Add(new Token(Tk.LParen, "("));
                    r.Add(x);
                    r.AddRange(Concat(o.GetRange(i + 1, end - i - 1)));
                    r.Add(o[end]);
                    r.Add(new Token(Tk.RParen, ")"));
                    i = end;
                    continue;
                }
            }
            r.Add(x);
        }
        return r;
    }

    /// <summary>An identifier right after a value starts a column alias written without AS.</summary>
    private static bool IsAlias(Token t, Token prev) =>
        t.Kind is Tk.QuotedIdent or Tk.Word && prev.Kind is Tk.QuotedIdent or Tk.Number or Tk.String or Tk.Variable or Tk.RParen
        && !(t.Kind == Tk.Word && t.Upper is "OVER" or "COLLATE" or "IS" or "NOT" or "LIKE" or "IN" or "BETWEEN" or "AND" or "OR");

    private static bool IsSeparator(Token t, Token prev)
    {
        if (t.Kind is Tk.Comma or Tk.Semicolon) return true;
        if (t.Kind == Tk.Op && t.Text is "=" or "<" or ">" or "<=" or ">=" or "<>" or "!=" or "+=" or "-=") return true;
        if (t.Kind == Tk.Word && t.Upper is "AND" or "OR" or "NOT" or "THEN" or "ELSE" or "WHEN" or "END" or "CASE" or "AS" or "FROM" or "WHERE"
            or "SELECT" or "ON" or "IS" or "IN" or "LIKE" or "BETWEEN" or "SET" or "VALUES" or "ORDER" or "GROUP" or "BY" or "HAVING" or "RETURNING"
            or "LIMIT" or "JOIN" or "LEFT" or "INNER" or "UNION" or "ALL" or "ASC" or "DESC" or "INTO" or "UPDATE" or "DELETE" or "INSERT" or "EXISTS" or "DISTINCT" or "ESCAPE")
            return !(prev != null && prev.Kind == Tk.Dot);
        return false;
    }

    private static List<Token> FoldPlus(List<Token> seg)
    {
        // split at top-level + and - (parentheses are already single nested runs in seg)
        var operands = new List<List<Token>>();
        var ops = new List<string>();
        var cur = new List<Token>();
        int depth = 0;
        for (int k = 0; k < seg.Count; k++)
        {
            var x = seg[k];
            if (x.Kind == Tk.LParen) depth++;
            if (x.Kind == Tk.RParen) depth--;
            bool unary = cur.Count == 0;
            if (depth == 0 && x.Kind == Tk.Op && (x.Text == "+" || x.Text == "-") && !unary)
            {
                operands.Add(cur); ops.Add(x.Text); cur = new List<Token>();
                continue;
            }
            cur.Add(x);
        }
        operands.Add(cur);
        if (!ops.Contains("+")) return seg;
        var acc = operands[0];
        for (int k = 0; k < ops.Count; k++)
        {
            var next = new List<Token>();
            if (ops[k] == "+")
            {
                next.Add(new Token(Tk.Word, "tsql_add")); next.Add(new Token(Tk.LParen, "("));
                next.AddRange(acc); next.Add(new Token(Tk.Comma, ",")); next.AddRange(operands[k + 1]);
                next.Add(new Token(Tk.RParen, ")"));
            }
            else
            {
                next.Add(new Token(Tk.LParen, "(")); next.AddRange(acc); next.Add(new Token(Tk.Op, "-"));
                next.AddRange(operands[k + 1]); next.Add(new Token(Tk.RParen, ")"));
            }
            acc = next;
        }
        return acc;
    }

    private IEnumerable<Token> ObjectName(List<Token> parts)
    {
        // db.schema.name, db..name, schema.name, alias.column
        if (parts.Count == 3 && !_aliases.Contains(parts[0].Text))
        {
            string db = parts[0].Text;
            var name = parts[2];
            if (IsSysObject(parts[1], name)) return SysName(name);
            if (string.Equals(db, _currentDb, StringComparison.OrdinalIgnoreCase)) return new[] { Ident(name) };
            _useDatabase(db);
            return new[] { new Token(Tk.QuotedIdent, db), new Token(Tk.Dot, "."), Ident(name) };
        }
        if (parts.Count == 2 && parts[0].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)) return new[] { Ident(parts[1]) };
        if (parts.Count == 2 && IsSysObject(parts[0], parts[1])) return SysName(parts[1]);
        var o = new List<Token>();
        for (int k = 0; k < parts.Count; k++)
        {
            if (k > 0) o.Add(new Token(Tk.Dot, "."));
            if (parts[k] != null) o.Add(parts[k].IsOp("*") ? parts[k] : Ident(parts[k]));
        }
        return o;
    }

    private static bool IsSysObject(Token schema, Token name) =>
        schema != null && (schema.Text.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Text.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<Token> SysName(Token name) => new[] { new Token(Tk.QuotedIdent, "sys." + name.Text.ToLowerInvariant()) };

    private static Token Ident(Token t) => t.Kind == Tk.Temp ? new Token(Tk.QuotedIdent, t.Text) : new Token(Tk.QuotedIdent, t.Text);

    private static string TypeText(List<Token> type) => string.Concat(type.Select(x => x.Text)).ToLowerInvariant();

    public static int MatchParen(List<Token> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].Kind == Tk.LParen) depth++;
            else if (t[i].Kind == Tk.RParen && --depth == 0) return i;
        }
        throw new TsqlException(102, "Incorrect syntax: a parenthesis is not closed.");
    }

    public static List<(int s, int e)> SplitArgs(List<Token> t, int start, int end)
    {
        var list = new List<(int, int)>();
        int depth = 0, s = start;
        for (int i = start; i < end; i++)
        {
            if (t[i].Kind == Tk.LParen) depth++;
            else if (t[i].Kind == Tk.RParen) depth--;
            else if (t[i].Kind == Tk.Comma && depth == 0) { list.Add((s, i)); s = i + 1; }
        }
        if (end > start) list.Add((s, end));
        return list;
    }

    public static int FindTopLevel(List<Token> t, int start, int end, string word)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            if (t[i].Kind == Tk.LParen) depth++;
            else if (t[i].Kind == Tk.RParen) depth--;
            else if (depth == 0 && t[i].Is(word)) return i;
        }
        return -1;
    }
}

public sealed class TsqlException : Exception
{
    public int Number { get; }
    public byte Severity { get; }
    public TsqlException(int number, string message, byte severity = 16) : base(message) { Number = number; Severity = severity; }
}
