// Stand-in for SQL Server: splits a T-SQL batch into statements and control-flow blocks.
namespace SqlServerStandIn;

/// <summary>
/// Splits a T-SQL batch's tokens into a tree of statements. Statement dispatches on the first word,
/// and control-flow keywords recurse into nested statements. Other statements take tokens through
/// GenericTail up to the next word in StartWords at parenthesis and CASE depth zero. IsContinuation
/// keeps words such as SELECT after UNION, or SET after UPDATE, inside the current statement.
/// </summary>
public abstract class Stmt { }
public sealed class BlockStmt : Stmt { public List<Stmt> Body = new(); }
public sealed class IfStmt : Stmt { public List<Token> Cond; public Stmt Then; public Stmt Else; }
public sealed class WhileStmt : Stmt { public List<Token> Cond; public Stmt Body; }
public sealed class DeclareStmt : Stmt { public List<(string Name, string Type, List<Token> Init, List<Token> TableDef)> Vars = new(); }
public sealed class SetVarStmt : Stmt { public string Name; public string Op; public List<Token> Expr; }
public sealed class ReturnStmt : Stmt { public List<Token> Expr; }
public sealed class ExecStmt : Stmt { public string ReturnVar; public string Proc; public List<Token> Dynamic; public List<(string Name, List<Token> Value, bool Output)> Args = new(); }
public sealed class TryStmt : Stmt { public BlockStmt Try = new(); public BlockStmt Catch = new(); }
public sealed class TranStmt : Stmt { public string Kind; }
public sealed class SqlStmt : Stmt { public List<Token> Tokens; }
public sealed class NoopStmt : Stmt { }
public sealed class PrintStmt : Stmt { public List<Token> Expr; }
public sealed class RaiseStmt : Stmt { public List<Token> Args; public bool Throw; }
public sealed class UseStmt : Stmt { public string Db; }
public sealed class CreateRoutineStmt : Stmt { public string Kind; public string Name; public List<Token> Tokens; public bool OrAlter; }
public sealed class DropRoutineStmt : Stmt { public string Kind; public string Name; public bool IfExists; }
public sealed class BreakStmt : Stmt { public bool Continue; }

public sealed class Parser
{
    private readonly List<Token> _t;
    private int _p;
    private readonly HashSet<string> _declared = new(StringComparer.OrdinalIgnoreCase);   // a batch's variables: each is declared once

    private static readonly HashSet<string> StartWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "WHILE", "RETURN",
        "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "TRUNCATE", "PRINT", "RAISERROR", "THROW", "COMMIT", "ROLLBACK",
        "USE", "GO", "WITH", "BREAK", "CONTINUE",
    };

    public Parser(List<Token> tokens) { _t = tokens; }

    public static BlockStmt ParseBatch(string sql)
    {
        var p = new Parser(Lexer.Lex(sql));
        var block = new BlockStmt();
        // a procedure name opening a batch is called as if EXEC came before it
        p.SkipSemis();
        if (p.Peek() is { Kind: Tk.Word or Tk.QuotedIdent } first && !StartWords.Contains(first.Text) && p.Peek(1)?.Kind is null or Tk.String or Tk.Number or Tk.Variable or Tk.Dot or Tk.Semicolon)
            block.Body.Add(p.Exec(keyword: false));
        while (true)
        {
            p.SkipSemis();
            if (p._p >= p._t.Count) break;
            block.Body.Add(p.Statement());
        }
        return block;
    }

    private Token Peek(int k = 0) => _p + k < _t.Count ? _t[_p + k] : null;
    private bool PeekIs(string w, int k = 0) => Peek(k)?.Is(w) == true;
    private void SkipSemis() { while (Peek()?.Kind == Tk.Semicolon) _p++; }
    private Token Next() => _t[_p++];

    private Exception Syntax(string near) => new TsqlException(102, $"Incorrect syntax near '{near}'.", 15);

    public Stmt Statement()
    {
        SkipSemis();
        var t = Peek() ?? throw Syntax("end of batch");
        if (t.Kind == Tk.Word)
        {
            switch (t.Upper)
            {
                // GO is a client-side separator that SQL Server itself rejects. Here it is
                // accepted inside a batch and clears the declared variables. Any repeat count
                // after it is skipped, so the batch is not run that many times as sqlcmd would.
                case "GO": _p++; _declared.Clear(); if (Peek()?.Kind == Tk.Number) _p++; return new NoopStmt();
                case "BEGIN":
                    if (PeekIs("TRAN", 1) || PeekIs("TRANSACTION", 1)) { _p += 2; SkipTranName(); return new TranStmt { Kind = "BEGIN" }; }
                    if (PeekIs("TRY", 1)) return TryCatch();
                    _p++;
                    return Block("END");
                case "COMMIT":
                case "ROLLBACK":
                    _p++;
                    if (PeekIs("TRAN") || PeekIs("TRANSACTION") || PeekIs("WORK")) _p++;
                    SkipTranName();
                    return new TranStmt { Kind = t.Upper };
                case "IF":
                    {
                        _p++;
                        var cond = UntilStatementStart();
                        var then = Statement();
                        SkipSemis();
                        Stmt els = null;
                        if (PeekIs("ELSE")) { _p++; els = Statement(); }
                        return new IfStmt { Cond = cond, Then = then, Else = els };
                    }
                case "WHILE":
                    {
                        _p++;
                        var cond = UntilStatementStart();
                        return new WhileStmt { Cond = cond, Body = Statement() };
                    }
                case "BREAK": _p++; return new BreakStmt();
                case "CONTINUE": _p++; return new BreakStmt { Continue = true };
                case "DECLARE" when Peek(1)?.Kind is Tk.Word or Tk.QuotedIdent:
                    {
                        // DECLARE name CURSOR ... FOR SELECT ...: one statement, the cursor's query included
                        var head = new List<Token>();
                        while (Peek() != null && !PeekIs("FOR")) head.Add(Next());
                        if (Peek() != null) head.Add(Next());
                        return new SqlStmt { Tokens = head.Concat(GenericTail()).ToList() };
                    }
                case "DECLARE": return Declare();
                case "SET":
                    if (Peek(1)?.Kind == Tk.Variable)
                    {
                        _p++;
                        var name = Next().Text;
                        var op = Next();
                        if (op.Kind != Tk.Op) throw Syntax(op.Text);
                        return new SetVarStmt { Name = name, Op = op.Text, Expr = GenericTail() };
                    }
                    _p++;
                    return new SqlStmt { Tokens = new List<Token> { t }.Concat(GenericTail()).ToList() };
                case "RETURN":
                    {
                        _p++;
                        var n = Peek();
                        if (n == null || n.Kind == Tk.Semicolon || (n.Kind == Tk.Word && StartWords.Contains(n.Text) && !n.Is("SELECT"))) return new ReturnStmt();
                        return new ReturnStmt { Expr = GenericTail() };
                    }
                case "EXEC":
                case "EXECUTE": return Exec();
                case "PRINT": _p++; return new PrintStmt { Expr = GenericTail() };
                case "RAISERROR": _p++; return new RaiseStmt { Args = GenericTail() };
                case "THROW": _p++; return new RaiseStmt { Args = GenericTail(), Throw = true };
                case "USE": _p++; return new UseStmt { Db = Next().Text };
                case "CREATE":
                case "ALTER":
                    {
                        int k = 1; bool orAlter = false;
                        if (PeekIs("OR", 1) && PeekIs("ALTER", 2)) { k = 3; orAlter = true; }
                        var kind = Peek(k)?.Upper;
                        // SQL Server requires CREATE PROCEDURE, FUNCTION, VIEW and TRIGGER to
                        // start a batch. Here they may follow other statements, and every one of
                        // these kinds, TYPE included, takes all remaining tokens of the batch as
                        // its body.
                        if (kind is "PROCEDURE" or "PROC" or "FUNCTION" or "TYPE" or "VIEW" or "TRIGGER")
                        {
                            var nameTokens = new List<Token>();
                            int j = _p + k + 1;
                            while (j < _t.Count && (_t[j].Kind is Tk.Word or Tk.QuotedIdent || _t[j].Kind == Tk.Dot)) { nameTokens.Add(_t[j]); j++; if (j < _t.Count && _t[j].Kind != Tk.Dot && nameTokens[^1].Kind != Tk.Dot) break; }
                            var name = nameTokens.Where(x => x.Kind != Tk.Dot).Last().Text;
                            var tokens = _t.GetRange(_p, _t.Count - _p);
                            _p = _t.Count;
                            return new CreateRoutineStmt { Kind = kind == "PROC" ? "PROCEDURE" : kind, Name = name, Tokens = tokens, OrAlter = orAlter || t.Is("ALTER") };
                        }
                        return new SqlStmt { Tokens = GenericTail() };
                    }
                case "DROP":
                    {
                        var kind = Peek(1)?.Upper;
                        if (kind is "PROCEDURE" or "PROC" or "FUNCTION" or "TYPE" or "VIEW" or "TRIGGER")
                        {
                            var toks = GenericTail();
                            bool ifExists = toks.Count > 3 && toks[2].Is("IF");
                            // Only the last name is kept, so DROP PROCEDURE a, b drops just b
                            // here, while SQL Server drops each listed routine.
                            var name = toks.Last(x => x.Kind is Tk.Word or Tk.QuotedIdent).Text;
                            return new DropRoutineStmt { Kind = kind == "PROC" ? "PROCEDURE" : kind, Name = name, IfExists = ifExists };
                        }
                        return new SqlStmt { Tokens = GenericTail() };
                    }
            }
        }
        return new SqlStmt { Tokens = GenericTail() };
    }

    private void SkipTranName()
    {
        var n = Peek();
        if (n != null && (n.Kind == Tk.Variable || (n.Kind == Tk.Word && !StartWords.Contains(n.Text)))) _p++;
    }

    private BlockStmt Block(string endWord)
    {
        var b = new BlockStmt();
        while (true)
        {
            SkipSemis();
            if (Peek() == null) throw Syntax("end of batch");
            if (PeekIs(endWord)) { _p++; return b; }
            b.Body.Add(Statement());
        }
    }

    private Stmt TryCatch()
    {
        _p += 2;
        var s = new TryStmt();
        while (true)
        {
            SkipSemis();
            if (PeekIs("END") && PeekIs("TRY", 1)) { _p += 2; break; }
            if (Peek() == null) throw Syntax("end of batch");
            s.Try.Body.Add(Statement());
        }
        SkipSemis();
        if (!(PeekIs("BEGIN") && PeekIs("CATCH", 1))) throw Syntax(Peek()?.Text ?? "end of batch");
        _p += 2;
        while (true)
        {
            SkipSemis();
            if (PeekIs("END") && PeekIs("CATCH", 1)) { _p += 2; break; }
            if (Peek() == null) throw Syntax("end of batch");
            s.Catch.Body.Add(Statement());
        }
        return s;
    }

    private Stmt Declare()
    {
        _p++;
        var d = new DeclareStmt();
        while (true)
        {
            var name = Next();
            if (name.Kind != Tk.Variable) throw Syntax(name.Text);
            if (!_declared.Add(name.Text)) throw new TsqlException(134, $"The variable name '{name.Text}' has already been declared. Variable names must be unique within a query batch or stored procedure.", 15);
            if (PeekIs("AS")) _p++;
            if (PeekIs("TABLE"))
            {
                _p++;
                int close = Rewriter.MatchParen(_t, _p);
                var def = _t.GetRange(_p, close - _p + 1);
                _p = close + 1;
                d.Vars.Add((name.Text, "TABLE", null, def));
            }
            else
            {
                var type = TypeTokens();
                List<Token> init = null;
                if (Peek()?.IsOp("=") == true)
                {
                    _p++;
                    init = new List<Token>();
                    int depth = 0, caseDepth = 0;
                    while (Peek() != null)
                    {
                        var x = Peek();
                        if (x.Kind == Tk.LParen) depth++;
                        else if (x.Kind == Tk.RParen) depth--;
                        else if (depth == 0 && x.Is("CASE")) caseDepth++;
                        else if (depth == 0 && caseDepth > 0 && x.Is("END")) caseDepth--;
                        else if (depth == 0 && caseDepth == 0 && (x.Kind == Tk.Comma || x.Kind == Tk.Semicolon || IsStart(x, init))) break;
                        init.Add(Next());
                    }
                }
                d.Vars.Add((name.Text, type, init, null));
            }
            if (Peek()?.Kind == Tk.Comma) { _p++; continue; }
            break;
        }
        return d;
    }

    private string TypeTokens()
    {
        var sb = new System.Text.StringBuilder(Next().Text);
        if (Peek()?.Kind == Tk.LParen)
        {
            int close = Rewriter.MatchParen(_t, _p);
            sb.Append(string.Concat(_t.GetRange(_p, close - _p + 1).Select(x => x.Text)));
            _p = close + 1;
        }
        return sb.ToString().ToUpperInvariant();
    }

    private Stmt Exec(bool keyword = true)
    {
        if (keyword) _p++;
        var e = new ExecStmt();
        if (Peek()?.Kind == Tk.LParen)
        {
            int close = Rewriter.MatchParen(_t, _p);
            e.Dynamic = _t.GetRange(_p + 1, close - _p - 1);
            _p = close + 1;
            return e;
        }
        if (Peek()?.Kind == Tk.Variable && Peek(1)?.IsOp("=") == true) { e.ReturnVar = Next().Text; _p++; }
        var name = new List<string>();
        while (Peek() != null && (Peek().Kind is Tk.Word or Tk.QuotedIdent or Tk.Dot))
        {
            var x = Next();
            if (x.Kind != Tk.Dot) name.Add(x.Text);
            if (Peek()?.Kind != Tk.Dot && x.Kind != Tk.Dot) break;
        }
        if (name.Count == 0 && Peek()?.Kind == Tk.Variable) { e.Dynamic = new List<Token> { Next() }; return e; }
        e.Proc = string.Join(".", name);
        // a statement right after the name (no ;) is the next statement, not an argument
        var tail = Peek() is { Kind: Tk.Word } next && StartWords.Contains(next.Text) ? new List<Token>() : GenericTail();
        foreach (var (s, en) in Rewriter.SplitArgs(tail, 0, tail.Count))
        {
            var arg = tail.GetRange(s, en - s);
            string pname = null; bool output = false;
            if (arg.Count >= 2 && arg[0].Kind == Tk.Variable && arg[1].IsOp("=")) { pname = arg[0].Text; arg = arg.GetRange(2, arg.Count - 2); }
            if (arg.Count > 0 && (arg[^1].Is("OUTPUT") || arg[^1].Is("OUT"))) { output = true; arg = arg.GetRange(0, arg.Count - 1); }
            e.Args.Add((pname, arg, output));
        }
        return e;
    }

    /// <summary>Condition of IF/WHILE: tokens up to the first statement start at depth 0.</summary>
    private List<Token> UntilStatementStart()
    {
        var list = new List<Token>();
        int depth = 0, caseDepth = 0;
        while (Peek() != null)
        {
            var x = Peek();
            if (x.Kind == Tk.LParen) depth++;
            else if (x.Kind == Tk.RParen) depth--;
            else if (depth == 0 && x.Is("CASE")) caseDepth++;
            else if (depth == 0 && caseDepth > 0 && x.Is("END")) caseDepth--;
            else if (depth == 0 && caseDepth == 0 && x.Kind == Tk.Word && StartWords.Contains(x.Text) && !x.Is("WITH")) break;
            list.Add(Next());
        }
        return list;
    }

    private bool IsStart(Token x, List<Token> cur) => x.Kind == Tk.Word && StartWords.Contains(x.Text) && !IsContinuation(x, cur);

    /// <summary>Tokens of one plain statement: up to the next statement start at depth 0.</summary>
    private List<Token> GenericTail()
    {
        var list = new List<Token>();
        int depth = 0, caseDepth = 0;
        bool merge = PeekIs("MERGE");
        while (Peek() != null)
        {
            var x = Peek();
            if (x.Kind == Tk.Semicolon && depth == 0) break;
            if (x.Kind == Tk.LParen) depth++;
            else if (x.Kind == Tk.RParen) depth--;
            else if (depth == 0 && x.Is("CASE")) caseDepth++;
            else if (depth == 0 && caseDepth > 0 && x.Is("END")) caseDepth--;
            else if (depth == 0 && caseDepth == 0 && list.Count > 0 && !merge && IsStart(x, list)) break;
            list.Add(Next());
        }
        return list;
    }

    private static bool IsContinuation(Token x, List<Token> cur)
    {
        var first = cur.Count > 0 ? cur[0] : null;
        var prev = cur.Count > 0 ? cur[^1] : null;
        if (prev != null && prev.Kind == Tk.Dot) return true;
        // GRANT SELECT / EXECUTE ... ON ...: permission names, not statements
        if (first != null && (first.Is("GRANT") || first.Is("DENY") || first.Is("REVOKE"))) return true;
        switch (x.Upper)
        {
            case "SELECT":
                if (prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) return true;
                if (first != null && first.Is("INSERT") && !TopLevelHas(cur, "SELECT", "VALUES", "EXEC", "EXECUTE")) return true;
                if (first != null && first.Is("WITH") && !TopLevelHas(cur, "SELECT", "INSERT", "UPDATE", "DELETE")) return true;
                if (first != null && (first.Is("CREATE") || first.Is("ALTER")) && prev != null && prev.Is("AS")) return true;
                return false;
            case "SET":
                if (first != null && first.Is("UPDATE") && !TopLevelHas(cur, "SET")) return true;
                return false;
            case "INSERT": case "UPDATE": case "DELETE":
                return first != null && first.Is("WITH") && !TopLevelHas(cur, "SELECT", "INSERT", "UPDATE", "DELETE");
            case "EXEC": case "EXECUTE":
                return first != null && first.Is("INSERT") && !TopLevelHas(cur, "SELECT") && !TopLevelHas(cur, "VALUES");
            case "WITH":
                return true;
            case "ALTER": case "DROP":
                // ALTER TABLE t ALTER COLUMN / DROP CONSTRAINT|COLUMN: the table's action
                return first != null && first.Is("ALTER") && cur.Count > 1 && cur[1].Is("TABLE") && !TopLevelHas(cur, "ALTER", "ADD", "DROP");
            case "IF":
                return prev != null && (prev.Is("TABLE") || prev.Is("VIEW") || prev.Is("INDEX") || prev.Is("PROCEDURE") || prev.Is("FUNCTION") || prev.Is("TYPE") || prev.Is("TRIGGER") || prev.Is("DATABASE"));
            default:
                return false;
        }
    }

    private static bool TopLevelHas(List<Token> cur, params string[] words)
    {
        int depth = 0;
        for (int i = 1; i < cur.Count; i++)
        {
            if (cur[i].Kind == Tk.LParen) depth++;
            else if (cur[i].Kind == Tk.RParen) depth--;
            else if (depth == 0 && words.Any(w => cur[i].Is(w))) return true;
        }
        return false;
    }
}
