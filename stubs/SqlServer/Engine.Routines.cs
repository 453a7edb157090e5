// Stand-in for SQL Server: DDL forms SQLite spells differently, and procedures, functions and types.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    /// <summary>
    /// CREATE TABLE: an IDENTITY column becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT (its
    /// T-SQL type is kept aside for the result metadata); filegroups, index options and MAX
    /// lengths are dropped.
    /// </summary>
    private void CreateTable(List<Token> tokens)
    {
        int open = tokens.FindIndex(x => x.Kind == Tk.LParen);
        var nameTokens = tokens.GetRange(2, open - 2).Where(x => x.Kind is Tk.Word or Tk.QuotedIdent or Tk.Temp).ToList();
        var table = nameTokens.Last().Text;
        // a stored procedure's text comes back from the catalog with #names quoted
        bool temp = nameTokens.Last().Kind == Tk.Temp || table.StartsWith('#');
        int close = Rewriter.MatchParen(tokens, open);
        var defs = Rewriter.SplitArgs(tokens, open + 1, close).Select(a => tokens.GetRange(a.s, a.e - a.s)).ToList();
        string identity = null;
        var outDefs = new List<List<Token>>();
        var declared = new List<(string Col, string Type)>();
        foreach (var d in defs)
        {
            var def = StripMax(d);
            if (def.Count == 0) continue;
            if (def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY") || def[0].Is("UNIQUE") || def[0].Is("FOREIGN") || def[0].Is("CHECK") || def[0].Is("INDEX"))
            {
                var body = def[0].Is("CONSTRAINT") ? def.Skip(2).ToList() : def;
                if (body.Count > 0 && body[0].Is("INDEX")) continue;
                if (identity != null && body.Count > 1 && body[0].Is("PRIMARY"))
                {
                    // the key's columns are the first parenthesis after PRIMARY KEY [CLUSTERED]
                    int keyOpen = body.FindIndex(x => x.Kind == Tk.LParen);
                    var cols = keyOpen < 0 ? new List<string>() : body.GetRange(keyOpen, Rewriter.MatchParen(body, keyOpen) - keyOpen).Where(x => x.Kind is Tk.Word or Tk.QuotedIdent && !x.Is("ASC") && !x.Is("DESC")).Select(x => x.Text).ToList();
                    if (cols.Count == 1 && cols[0].Equals(identity, StringComparison.OrdinalIgnoreCase)) continue;
                }
                outDefs.Add(StripOptions(def));
                continue;
            }
            var col = def[0].Text;
            var typeText = def.Count > 1 ? def[1].Text + (def.Count > 2 && def[2].Kind == Tk.LParen ? string.Concat(def.GetRange(2, Rewriter.MatchParen(def, 2) - 1).Select(x => x.Text)) : "") : "";
            declared.Add((col, typeText.ToUpperInvariant()));
            int idAt = def.FindIndex(x => x.Is("IDENTITY"));
            if (idAt > 0)
            {
                identity = col;
                // The seed and increment in IDENTITY(seed, increment) are ignored here: the column
                // always becomes AUTOINCREMENT, so keys start at 1 and step by 1, unlike SQL
                // Server, which starts at the seed and adds the increment.
                var rest = new List<Token> { def[0], new(Tk.Word, "INTEGER"), new(Tk.Word, "PRIMARY"), new(Tk.Word, "KEY"), new(Tk.Word, "AUTOINCREMENT") };
                outDefs.Add(rest);
                continue;
            }
            outDefs.Add(CaseInsensitive(StripOptions(def), typeText));
        }
        // a table-level primary key on the identity column was dropped above; any other key on it stays
        var create = new List<Token> { new(Tk.Word, "CREATE"), new(Tk.Word, temp ? "TEMP" : ""), new(Tk.Word, "TABLE"), new(Tk.QuotedIdent, table), new(Tk.LParen, "(") };
        for (int i = 0; i < outDefs.Count; i++)
        {
            if (i > 0) create.Add(new Token(Tk.Comma, ","));
            create.AddRange(outDefs[i]);
        }
        create.Add(new Token(Tk.RParen, ")"));
        using (var cmd = Command(create.Where(x => x.Text != "").ToList()))
        {
            try { cmd.ExecuteNonQuery(); }
            catch (SqliteException e) { throw Map(e, cmd.CommandText); }
        }
        if (!temp)
            foreach (var (c, t) in declared)
                if (Types.FromName(t) != null) _catalog.SetDeclaredType(_db, table, c, t);
        Done(0, false);
    }

    /// <summary>
    /// Text and uniqueidentifier columns compare, group and sort without regard to case, as under SQL Server's default collation;
    /// a collation named in the definition becomes SQLite's NOCASE, or BINARY for a case-sensitive or binary one.
    /// </summary>
    private static List<Token> CaseInsensitive(List<Token> def, string type)
    {
        int collate = def.FindIndex(x => x.Is("COLLATE"));
        if (collate >= 0 && collate + 1 < def.Count)
        {
            var name = def[collate + 1].Text.ToUpperInvariant();
            if (name is "NOCASE" or "BINARY" or "RTRIM") return def;
            var o = def.ToList();
            o[collate + 1] = new Token(Tk.Word, name.Contains("_CS") || name.Contains("_BIN") ? "BINARY" : "NOCASE");
            return o;
        }
        if (Types.FromName(type) is not { Kind: SqlKind.NVarChar or SqlKind.Guid }) return def;
        // SQLite's NOCASE folds only ASCII letters and is accent-sensitive, so non-ASCII text
        // still compares by case here, unlike SQL Server's default case-insensitive,
        // accent-sensitive collation, which folds case across Unicode.
        return def.Concat(new[] { new Token(Tk.Word, "COLLATE"), new Token(Tk.Word, "NOCASE") }).ToList();
    }

    /// <summary>
    /// Only (MAX) is removed; other lengths stay in the text, but SQLite enforces no lengths, so
    /// values longer than the declared size are stored whole instead of failing with a truncation
    /// error as in SQL Server.
    /// </summary>
    private static List<Token> StripMax(List<Token> def)
    {
        var o = new List<Token>();
        for (int i = 0; i < def.Count; i++)
        {
            if (def[i].Kind == Tk.LParen && i + 2 < def.Count && def[i + 1].Is("MAX") && def[i + 2].Kind == Tk.RParen) { i += 2; continue; }
            o.Add(def[i]);
        }
        return o;
    }

    /// <summary>Drops ON [PRIMARY], TEXTIMAGE_ON, WITH (index options) and ROWGUIDCOL.</summary>
    private static List<Token> StripOptions(List<Token> def)
    {
        var o = new List<Token>();
        for (int i = 0; i < def.Count; i++)
        {
            // a filegroup, not the table an index is on ([schema].[table] or [table] (columns))
            if ((def[i].Is("ON") || def[i].Is("TEXTIMAGE_ON")) && i + 1 < def.Count && (def[i + 1].Is("PRIMARY") || def[i + 1].Kind == Tk.QuotedIdent && !(i + 2 < def.Count && def[i + 2].Kind is Tk.Dot or Tk.LParen))) { i++; continue; }
            if (def[i].Is("WITH") && i + 1 < def.Count && def[i + 1].Kind == Tk.LParen) { i = Rewriter.MatchParen(def, i + 1); continue; }
            if (def[i].Is("ROWGUIDCOL") || def[i].Is("SPARSE")) continue;
            // SQLite takes a function call as a default only in parentheses
            if (def[i].Is("DEFAULT") && i + 2 < def.Count && def[i + 1].Kind == Tk.Word && def[i + 2].Kind == Tk.LParen)
            {
                int c = Rewriter.MatchParen(def, i + 2);
                o.Add(def[i]);
                o.Add(new Token(Tk.LParen, "("));
                o.AddRange(def.GetRange(i + 1, c - i));
                o.Add(new Token(Tk.RParen, ")"));
                i = c;
                continue;
            }
            o.Add(def[i]);
        }
        return o;
    }

    private List<Token> AlterTable(List<Token> tokens)
    {
        // ALTER TABLE t ADD c type -> ADD COLUMN; several added columns run one by one
        int add = tokens.FindIndex(x => x.Is("ADD"));
        if (add < 0 || (add + 1 < tokens.Count && (tokens[add + 1].Is("COLUMN") || tokens[add + 1].Is("CONSTRAINT")))) return tokens;
        var head = tokens.GetRange(0, add);
        var cols = Rewriter.SplitArgs(tokens, add + 1, tokens.Count);
        for (int i = 0; i < cols.Count - 1; i++)
        {
            var one = head.Concat(new[] { new Token(Tk.Word, "ADD"), new Token(Tk.Word, "COLUMN") }).Concat(AddedColumn(tokens.GetRange(cols[i].s, cols[i].e - cols[i].s))).ToList();
            using var cmd = Command(one);
            try { cmd.ExecuteNonQuery(); } catch (SqliteException e) { throw Map(e, cmd.CommandText); }
        }
        var last = cols[^1];
        return head.Concat(new[] { new Token(Tk.Word, "ADD"), new Token(Tk.Word, "COLUMN") }).Concat(AddedColumn(tokens.GetRange(last.s, last.e - last.s))).ToList();
    }

    private static List<Token> AddedColumn(List<Token> def) => CaseInsensitive(StripMax(def), def.Count > 1 ? def[1].Text : "");

    private static List<Token> CreateIndex(List<Token> tokens)
    {
        var o = new List<Token>();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Is("INCLUDE") && i + 1 < tokens.Count && tokens[i + 1].Kind == Tk.LParen) { i = Rewriter.MatchParen(tokens, i + 1); continue; }
            o.Add(tokens[i]);
        }
        return StripOptions(o);
    }

    private void CreateTempTable(string table, List<(string Name, string Type)> cols)
    {
        var sql = "CREATE TEMP TABLE \"" + table + "\" (" + string.Join(", ", cols.Select(c => "\"" + c.Name.Replace("\"", "\"\"") + "\" " + (c.Type.Contains("IDENTITY", StringComparison.OrdinalIgnoreCase) ? "INTEGER" : c.Type.Replace("(MAX)", "", StringComparison.OrdinalIgnoreCase))
            + (Types.FromName(c.Type) is { Kind: SqlKind.NVarChar or SqlKind.Guid } ? " COLLATE NOCASE" : ""))) + ")";
        NonQuery(sql);
    }

    private void InsertRow(string table, List<string> cols, List<object> values)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT INTO \"" + table + "\" (" + string.Join(", ", cols.Select(c => "\"" + c + "\"")) + ") VALUES (" + string.Join(", ", values.Select((_, i) => "$p" + i)) + ")";
        for (int i = 0; i < values.Count; i++) cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>INSERT INTO t [(cols)] EXEC proc ...: the procedure's first result set is inserted.</summary>
    private void InsertExec(List<Token> tokens)
    {
        int exec = tokens.FindIndex(x => x.Is("EXEC") || x.Is("EXECUTE"));
        var parser = new Parser(tokens.GetRange(exec, tokens.Count - exec));
        var saved = _out;
        _out = new List<Output>();
        Run(parser.Statement());
        // Only the first result set is inserted and any later ones are discarded, unlike SQL
        // Server, where INSERT ... EXEC inserts the rows of every result set the procedure
        // returns.
        var rs = _out.OfType<ResultSetOutput>().FirstOrDefault();
        _out = saved;
        var head = PrepareVariables(tokens.GetRange(0, exec));
        int open = head.FindIndex(x => x.Kind == Tk.LParen);
        var target = head.Skip(1).Where(x => !x.Is("INTO")).TakeWhile(x => x.Kind != Tk.LParen).ToList();
        var cols = open < 0 ? null : head.Skip(open + 1).Where(x => x.Kind is Tk.Word or Tk.QuotedIdent).Select(x => x.Text).ToList();
        long n = 0;
        if (rs != null)
            foreach (var row in rs.Rows)
            {
                var sql = new Rewriter(CurrentDb, Attach).Rewrite(new List<Token> { new(Tk.Word, "INSERT"), new(Tk.Word, "INTO") }.Concat(target).ToList());
                using var cmd = _db.CreateCommand();
                cmd.CommandText = sql + (cols != null ? " (" + string.Join(", ", cols.Select(c => "\"" + c + "\"")) + ")" : "") + " VALUES (" + string.Join(", ", row.Select((_, i) => "$p" + i)) + ")";
                for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("$p" + i, Types.ToStore(row[i]) ?? DBNull.Value);
                n += cmd.ExecuteNonQuery();
            }
        _rowCount = n;
        Done(n, true);
    }

    /// <summary>
    /// MERGE target [AS] t USING source [AS] s ON cond WHEN MATCHED THEN UPDATE SET ... WHEN NOT MATCHED THEN
    /// INSERT (...) VALUES (...): the source rows are kept aside with whether each matches a target row; the
    /// matched target rows are updated, then the unmatched source rows inserted.
    /// </summary>
    private void Merge(List<Token> t)
    {
        int usingAt = Rewriter.FindTopLevel(t, 1, t.Count, "USING");
        int onAt = usingAt < 0 ? -1 : Rewriter.FindTopLevel(t, usingAt + 1, t.Count, "ON");
        int whenAt = onAt < 0 ? -1 : Rewriter.FindTopLevel(t, onAt + 1, t.Count, "WHEN");
        if (whenAt < 0) throw new TsqlException(102, "Incorrect syntax near 'MERGE'.", 15);
        var target = t.GetRange(1, usingAt - 1).Where(x => !x.Is("INTO") && !x.Is("AS")).ToList();
        var targetAlias = target.Count > 1 && target[^2].Kind != Tk.Dot ? target[^1] : null;
        if (targetAlias != null) target.RemoveAt(target.Count - 1);
        var source = t.GetRange(usingAt + 1, onAt - usingAt - 1);
        var sourceAlias = source[^1];
        var cond = t.GetRange(onAt + 1, whenAt - onAt - 1);
        var temp = "__merge_" + Guid.NewGuid().ToString("N")[..8];
        List<Token> W(params string[] words) => words.Select(w => new Token(Tk.Word, w)).ToList();
        var aliased = targetAlias == null ? target : target.Append(new Token(Tk.Word, "AS")).Append(targetAlias).ToList();

        var keep = W("CREATE", "TEMP", "TABLE").Append(new Token(Tk.QuotedIdent, temp)).Concat(W("AS", "SELECT")).Append(sourceAlias)
            .Append(new Token(Tk.Dot, ".")).Append(new Token(Tk.Op, "*")).Append(new Token(Tk.Comma, ",")).Concat(W("EXISTS")).Append(new Token(Tk.LParen, "("))
            .Concat(W("SELECT", "1", "FROM")).Concat(aliased).Concat(W("WHERE")).Concat(cond).Append(new Token(Tk.RParen, ")"))
            .Concat(W("AS", "__matched", "FROM")).Concat(source).ToList();
        long rows = 0;
        void Run(List<Token> statement)
        {
            using var cmd = Command(statement);
            try { rows += cmd.ExecuteNonQuery(); }
            catch (SqliteException e) { throw Map(e, cmd.CommandText); }
        }
        // A target row matched by several source rows is updated from one of them without error,
        // unlike SQL Server, which fails the MERGE when a target row matches more than one source
        // row.
        Run(keep);
        rows = 0;
        try
        {
            var fromKept = W("FROM").Append(new Token(Tk.QuotedIdent, temp)).Append(new Token(Tk.Word, "AS")).Append(sourceAlias).ToList();
            var clauses = new List<int>();
            for (int i = whenAt; i >= 0; i = Rewriter.FindTopLevel(t, i + 1, t.Count, "WHEN")) clauses.Add(i);
            clauses.Add(t.Count);
            for (int c = 0; c + 1 < clauses.Count; c++)
            {
                var clause = t.GetRange(clauses[c] + 1, clauses[c + 1] - clauses[c] - 1).Where(x => x.Kind != Tk.Semicolon).ToList();
                int then = clause.FindIndex(x => x.Is("THEN"));
                var head = string.Join(" ", clause.Take(then).Select(x => x.Upper));
                var action = clause.Skip(then + 1).ToList();
                if (head == "MATCHED" && action.Count > 2 && action[0].Is("UPDATE") && action[1].Is("SET"))
                {
                    // UPDATE target AS t SET ... FROM kept AS s WHERE s.__matched = 1 AND (cond)
                    var sets = new List<Token>();
                    foreach (var (s, e) in Rewriter.SplitArgs(action, 2, action.Count))
                    {
                        if (sets.Count > 0) sets.Add(new Token(Tk.Comma, ","));
                        int k = s;
                        while (k + 2 < e && action[k + 1].Kind == Tk.Dot) k += 2;
                        sets.AddRange(action.GetRange(k, e - k));
                    }
                    Run(W("UPDATE").Concat(aliased).Concat(W("SET")).Concat(sets).Concat(fromKept).Concat(W("WHERE")).Append(sourceAlias)
                        .Append(new Token(Tk.Dot, ".")).Concat(W("__matched")).Append(new Token(Tk.Op, "=")).Concat(W("1", "AND"))
                        .Append(new Token(Tk.LParen, "(")).Concat(cond).Append(new Token(Tk.RParen, ")")).ToList());
                }
                else if (head is "NOT MATCHED" or "NOT MATCHED BY TARGET" && action.Count > 1 && action[0].Is("INSERT"))
                {
                    // INSERT INTO target (cols) SELECT values FROM kept AS s WHERE s.__matched = 0
                    int values = Rewriter.FindTopLevel(action, 1, action.Count, "VALUES");
                    if (values < 0) throw new TsqlException(50000, "The stand-in runs MERGE's INSERT only with VALUES.");
                    var list = action.GetRange(values + 2, Rewriter.MatchParen(action, values + 1) - values - 2);
                    Run(W("INSERT", "INTO").Concat(target).Concat(action.GetRange(1, values - 1)).Concat(W("SELECT")).Concat(list).Concat(fromKept)
                        .Concat(W("WHERE")).Append(sourceAlias).Append(new Token(Tk.Dot, ".")).Concat(W("__matched")).Append(new Token(Tk.Op, "=")).Concat(W("0")).ToList());
                }
                else throw new TsqlException(50000, "The stand-in runs MERGE only with WHEN MATCHED THEN UPDATE and WHEN NOT MATCHED THEN INSERT: " + Lexer.Render(clause));
            }
        }
        finally { NonQuery("DROP TABLE IF EXISTS temp.\"" + temp + "\""); }
        _rowCount = rows;
        Done(rows, true);
    }

    // ───────────────────────────────────────────── routines

    private void CreateRoutine(CreateRoutineStmt c)
    {
        var text = Lexer.Render(c.Tokens);
        switch (c.Kind)
        {
            case "VIEW":
                {
                    int asAt = c.Tokens.FindIndex(x => x.Is("AS"));
                    var name = c.Name;
                    if (c.OrAlter) NonQuery("DROP VIEW IF EXISTS \"" + name + "\"");
                    var body = c.Tokens.Skip(asAt + 1).ToList();
                    var sql = new Rewriter(CurrentDb, Attach).Rewrite(PrepareVariables(body));
                    NonQuery("CREATE VIEW \"" + name + "\" AS " + sql);
                    _catalog.SaveRoutine(_db, "VIEW", name, text, true);   // its T-SQL, for sys.sql_modules
                    break;
                }
            case "TYPE":
            case "PROCEDURE":
            case "FUNCTION":
            case "TRIGGER":
                // Procedure, function, type and trigger text is only stored in the catalog and is
                // parsed only when called, so a syntax error surfaces at run time, unlike SQL
                // Server, which rejects it at CREATE.
                _catalog.SaveRoutine(_db, c.Kind, c.Name, text, c.OrAlter);
                if (c.Kind == "FUNCTION") Functions.RegisterUserFunction(_db, this, c.Name);
                break;
        }
        Done(0, false);
    }

    private void Exec(ExecStmt e)
    {
        if (e.Dynamic != null)
        {
            var sql = Convert.ToString(Scalar(e.Dynamic), CultureInfo.InvariantCulture);
            var saved = _vars;
            var db = CurrentDb;
            _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            // Temp tables created inside the dynamic batch are not dropped when it ends, unlike
            // SQL Server, where a #table created in EXEC(string) is dropped when that batch
            // finishes.
            try { Run(Parser.ParseBatch(sql)); }
            catch (ReturnSignal) { }
            finally { _vars = saved; if (CurrentDb != db) Use(db); }
            return;
        }
        var name = e.Proc.Split('.').Last();
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var sql = Convert.ToString(Scalar(e.Args[0].Value), CultureInfo.InvariantCulture);
            var decls = e.Args.Count > 1 ? Convert.ToString(Scalar(e.Args[1].Value), CultureInfo.InvariantCulture) : "";
            var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            var declared = ParseParams(Lexer.Lex(decls ?? ""));
            var outputs = new List<(string Inner, string Outer)>();
            for (int i = 2; i < e.Args.Count; i++)
            {
                var a = e.Args[i];
                var pname = (a.Name ?? (i - 2 < declared.Count ? declared[i - 2].Name : null))?.ToLowerInvariant();
                var decl = declared.FirstOrDefault(d => d.Name.Equals(pname, StringComparison.OrdinalIgnoreCase));
                var kind = Types.FromName(decl.Type)?.Kind ?? SqlKind.NVarChar;
                scope[pname] = new Variable { Type = decl.Type, Kind = kind, Value = Types.ToStore(Scalar(a.Value), kind) };
                if (a.Output && a.Value.Count == 1 && a.Value[0].Kind == Tk.Variable) outputs.Add((pname, a.Value[0].Text.ToLowerInvariant()));
            }
            var saved = _vars;
            _vars = scope;
            try { Run(Parser.ParseBatch(sql)); }
            catch (ReturnSignal) { }
            finally { _vars = saved; }
            foreach (var (inner, outer) in outputs)
                if (_vars.TryGetValue(outer, out var target)) target.Value = Types.ToStore(scope[inner].Value, target.Kind);
            return;
        }
        if (e.Proc.Equals("AS", StringComparison.OrdinalIgnoreCase)) { Done(0, false); return; }   // EXECUTE AS: every session runs as its login
        if (TryRunSystemProcedure(name, () => e.Args.Select(a => a.Name != null ? (object)new KeyValuePair<string, object>(a.Name, Scalar(a.Value)) : Scalar(a.Value)).ToList())) return;
        if (Builtins.TryRun(name, () => e.Args.Select((a, i) => (Name: a.Name ?? "@" + i, Value: Scalar(a.Value))).ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase))) return;
        var args = e.Args.Select(a => (a.Name, (object)a.Value, a.Output)).ToList();
        int status = CallProcedure(name, args, out var outValues);
        foreach (var a in e.Args.Where(x => x.Output && x.Value.Count == 1 && x.Value[0].Kind == Tk.Variable))
        {
            var key = a.Name ?? "";
            if (outValues.TryGetValue(key, out var v) && _vars.TryGetValue(a.Value[0].Text.ToLowerInvariant(), out var target)) target.Value = Types.ToStore(v, target.Kind);
        }
        if (e.ReturnVar != null && _vars.TryGetValue(e.ReturnVar.ToLowerInvariant(), out var rv)) rv.Value = (long)status;
    }

    private static List<(string Name, string Type, List<Token> Default, bool Output, bool ReadOnly)> ParseParams(List<Token> t)
    {
        var list = new List<(string, string, List<Token>, bool, bool)>();
        foreach (var (s, e) in Rewriter.SplitArgs(t, 0, t.Count))
        {
            var p = t.GetRange(s, e - s);
            if (p.Count < 2 || p[0].Kind != Tk.Variable) continue;
            int i = 1;
            if (p[i].Is("AS")) i++;
            var type = p[i].Text;
            int j = i + 1;
            if (j < p.Count && p[j].Kind == Tk.Dot) { type = p[j + 1].Text; j += 2; }
            if (j < p.Count && p[j].Kind == Tk.LParen) { int c = Rewriter.MatchParen(p, j); type += string.Concat(p.GetRange(j, c - j + 1).Select(x => x.Text)); j = c + 1; }
            List<Token> def = null;
            bool output = false, ro = false;
            for (; j < p.Count; j++)
            {
                if (p[j].IsOp("=")) { def = new List<Token>(); j++; while (j < p.Count && !(p[j].Is("OUTPUT") || p[j].Is("OUT") || p[j].Is("READONLY"))) def.Add(p[j++]); j--; continue; }
                if (p[j].Is("OUTPUT") || p[j].Is("OUT")) output = true;
                if (p[j].Is("READONLY")) ro = true;
            }
            list.Add((p[0].Text, type, def, output, ro));
        }
        return list;
    }

    /// <summary>
    /// Runs a stored procedure. Each argument is an RpcParam (from the client) or a token list
    /// (from EXEC); returns the RETURN status and the final values of OUTPUT parameters.
    /// </summary>
    public int CallProcedure(string name, List<(string Name, object Value, bool Output)> args, out Dictionary<string, object> outputs)
    {
        outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var def = _catalog.Routine(_db, "PROCEDURE", name)
            ?? throw new TsqlException(2812, $"Could not find stored procedure '{name}'.");
        var tempBefore = TempTables();
        var tokens = Lexer.Lex(def);
        int nameEnd = tokens.FindIndex(x => x.Is("PROCEDURE") || x.Is("PROC")) + 1;
        while (nameEnd + 1 < tokens.Count && tokens[nameEnd + 1].Kind == Tk.Dot) nameEnd += 2;
        int asAt = Rewriter.FindTopLevel(tokens, nameEnd + 1, tokens.Count, "AS");
        var paramTokens = tokens.GetRange(nameEnd + 1, asAt - nameEnd - 1);
        if (paramTokens.Count > 0 && paramTokens[0].Kind == Tk.LParen) paramTokens = paramTokens.GetRange(1, Rewriter.MatchParen(paramTokens, 0) - 1);
        int bodyStart = asAt + 1;
        while (bodyStart < tokens.Count && (tokens[bodyStart].Is("WITH") || tokens[bodyStart].Is("RECOMPILE") || tokens[bodyStart].Is("EXECUTE") && false)) bodyStart++;
        var parameters = ParseParams(paramTokens);

        var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        var given = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Count; i++)
        {
            var (argName, value, _) = args[i];
            var p = argName != null ? parameters.FirstOrDefault(x => x.Name.Equals(argName, StringComparison.OrdinalIgnoreCase)) : (i < parameters.Count ? parameters[i] : default);
            if (p.Name == null) throw new TsqlException(8145, $"{argName ?? "@" + i} is not a parameter for procedure {name}.");
            given.Add(p.Name);
            var key = p.Name.ToLowerInvariant();
            if (value is RpcParam rp)
            {
                if (rp.TvpColumns != null) { var copy = new RpcParam { Name = p.Name, TvpColumns = rp.TvpColumns, TvpRows = rp.TvpRows }; var savedVars = _vars; _vars = scope; Bind(copy); _vars = savedVars; continue; }
                var kind = Types.FromName(p.Type)?.Kind ?? rp.Kind;
                scope[key] = new Variable { Type = p.Type, Kind = kind, Value = Types.ToStore(rp.Value, kind) };
            }
            else
            {
                var toks = (List<Token>)value;
                if (toks.Count == 1 && toks[0].Kind == Tk.Variable && _vars.TryGetValue(toks[0].Text.ToLowerInvariant(), out var tv) && tv.TableName != null)
                { scope[key] = tv; continue; }
                var kind = Types.FromName(p.Type)?.Kind ?? SqlKind.NVarChar;
                var v = toks.Count == 1 && toks[0].Is("DEFAULT") ? (p.Default != null ? Scalar(p.Default) : null) : Scalar(toks);
                scope[key] = new Variable { Type = p.Type, Kind = kind, Value = Types.ToStore(v, kind) };
            }
        }
        foreach (var p in parameters.Where(p => !given.Contains(p.Name)))
        {
            var kind = Types.FromName(p.Type)?.Kind ?? SqlKind.NVarChar;
            if (p.ReadOnly) { var t = "@tvp_" + p.Name.TrimStart('@') + "_" + Guid.NewGuid().ToString("N")[..8]; CreateTempTable(t, TableTypeColumns(p.Type)); scope[p.Name.ToLowerInvariant()] = new Variable { Type = "TABLE", TableName = t }; continue; }
            // An OUTPUT parameter with no default that the caller leaves out starts as NULL here,
            // unlike SQL Server, which raises error 201 for it as for any other parameter without
            // a default.
            if (p.Default == null && !p.Output) throw new TsqlException(201, $"Procedure or function '{name}' expects parameter '{p.Name}', which was not supplied.");
            scope[p.Name.ToLowerInvariant()] = new Variable { Type = p.Type, Kind = kind, Value = p.Default == null ? null : Types.ToStore(Scalar(p.Default), kind) };
        }

        var body = new Parser(tokens.GetRange(bodyStart, tokens.Count - bodyStart));
        var savedScope = _vars;
        bool savedNoCount = _noCount;
        _vars = scope;
        _nesting++;
        int status = 0;
        try
        {
            var block = new BlockStmt();
            while (true)
            {
                var st = NextStatement(body);
                if (st == null) break;
                block.Body.Add(st);
            }
            Run(block);
        }
        catch (ReturnSignal r) { status = r.Value ?? 0; }
        finally
        {
            _nesting--;
            _vars = savedScope;
            _noCount = savedNoCount;
            // temp tables and table variables of the procedure end with it, also when it fails
            foreach (var t in TempTables().Except(tempBefore)) NonQuery("DROP TABLE IF EXISTS temp.\"" + t.Replace("\"", "\"\"") + "\"");
        }
        foreach (var p in parameters.Where(p => p.Output))
            outputs[p.Name] = scope[p.Name.ToLowerInvariant()].Value;
        // OUTPUT arguments passed by name are reported under the caller's name too
        foreach (var a in args.Where(a => a.Output && a.Name != null))
            if (scope.TryGetValue(a.Name.ToLowerInvariant(), out var v)) outputs[a.Name] = v.Value;
        return status;
    }

    private HashSet<string> TempTables()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT name FROM temp.sqlite_master WHERE type = 'table'";
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>
    /// An inline table-valued function (RETURNS TABLE AS RETURN SELECT ...) named after FROM, JOIN,
    /// APPLY or a comma becomes a derived table of its SELECT, with the arguments in place of its
    /// parameters and the function's name as alias when none follows.
    /// </summary>
    private List<Token> ExpandTableFunctions(List<Token> t)
    {
        for (int pass = 0; pass < 8; pass++)
        {
            var o = new List<Token>(t.Count);
            bool expanded = false;
            for (int i = 0; i < t.Count; i++)
            {
                o.Add(t[i]);
                if (!(t[i].Is("FROM") || t[i].Is("JOIN") || t[i].Is("APPLY") || t[i].Kind == Tk.Comma)) continue;
                int j = i + 1;
                while (j + 2 < t.Count && t[j].Kind is Tk.Word or Tk.QuotedIdent && t[j + 1].Kind == Tk.Dot) j += 2;
                if (j + 1 >= t.Count || t[j].Kind is not (Tk.Word or Tk.QuotedIdent) || t[j + 1].Kind != Tk.LParen) continue;
                var fn = InlineTableFunction(t[j].Text);
                if (fn == null) continue;
                int close = Rewriter.MatchParen(t, j + 1);
                var args = Rewriter.SplitArgs(t, j + 2, close).Select(a => t.GetRange(a.s, a.e - a.s)).ToList();
                o.Add(new Token(Tk.LParen, "("));
                foreach (var x in fn.Value.Body)
                {
                    int k = x.Kind == Tk.Variable ? fn.Value.Params.FindIndex(p => p.Equals(x.Text, StringComparison.OrdinalIgnoreCase)) : -1;
                    if (k < 0) { o.Add(x); continue; }
                    o.Add(new Token(Tk.LParen, "("));
                    // A missing argument or DEFAULT becomes NULL, ignoring the parameter's
                    // declared default, unlike SQL Server, which fails when too few arguments are
                    // given and uses the declared default for DEFAULT.
                    o.AddRange(k < args.Count && !(args[k].Count == 1 && args[k][0].Is("DEFAULT")) ? args[k] : new List<Token> { new(Tk.Word, "NULL") });
                    o.Add(new Token(Tk.RParen, ")"));
                }
                o.Add(new Token(Tk.RParen, ")"));
                var next = close + 1 < t.Count ? t[close + 1] : null;
                bool aliased = next != null && (next.Is("AS") || next.Kind == Tk.QuotedIdent
                    || next.Kind == Tk.Word && next.Upper is not ("WHERE" or "JOIN" or "INNER" or "LEFT" or "RIGHT" or "FULL" or "CROSS" or "OUTER" or "ON"
                        or "ORDER" or "GROUP" or "HAVING" or "UNION" or "EXCEPT" or "INTERSECT" or "OPTION" or "WITH"));
                if (!aliased) o.Add(new Token(Tk.QuotedIdent, t[j].Text));
                i = close;
                expanded = true;
            }
            if (!expanded) return o;
            t = o;
        }
        return t;
    }

    /// <summary>
    /// OUTER APPLY (SELECT [TOP n] a AS x, b AS y FROM ...) alias: each alias.x becomes the scalar
    /// subquery (SELECT [TOP n] a FROM ...), and the APPLY goes.
    /// </summary>
    private static List<Token> OuterApplyAsSubqueries(List<Token> t)
    {
        while (true)
        {
            int at = t.FindIndex(x => x.Is("OUTER"));
            while (at >= 0 && !(at + 2 < t.Count && t[at + 1].Is("APPLY") && t[at + 2].Kind == Tk.LParen)) at = t.FindIndex(at + 1, x => x.Is("OUTER"));
            if (at < 0) return t;
            int close = Rewriter.MatchParen(t, at + 2);
            int aliasAt = close + 1 < t.Count && t[close + 1].Is("AS") ? close + 2 : close + 1;
            if (aliasAt >= t.Count || t[aliasAt].Kind is not (Tk.Word or Tk.QuotedIdent)) throw new TsqlException(102, "Incorrect syntax near 'APPLY'.", 15);
            var alias = t[aliasAt].Text;
            var inner = t.GetRange(at + 3, close - at - 3);
            int start = 1;
            if (inner[0].Is("SELECT") && start < inner.Count && inner[start].Is("TOP")) start += inner[start + 1].Kind == Tk.LParen ? Rewriter.MatchParen(inner, start + 1) - start + 1 : 2;
            int from = Rewriter.FindTopLevel(inner, start, inner.Count, "FROM");
            if (!inner[0].Is("SELECT") || from < 0) throw new TsqlException(50000, "The stand-in runs OUTER APPLY only over a SELECT ... FROM.");
            var columns = new Dictionary<string, List<Token>>(StringComparer.OrdinalIgnoreCase);
            bool star = false;
            foreach (var (s, e) in Rewriter.SplitArgs(inner, start, from))
            {
                var item = inner.GetRange(s, e - s);
                if (item[^1].IsOp("*")) { star = true; continue; }
                int asAt = Rewriter.FindTopLevel(item, 0, item.Count, "AS");
                var name = item[^1].Text;
                var expr = asAt > 0 ? item.GetRange(0, asAt) : item.Count > 1 && item[^2].Kind != Tk.Dot ? item.GetRange(0, item.Count - 1) : item;
                columns[name] = inner.GetRange(0, start).Concat(expr).Concat(inner.Skip(from)).ToList();
            }
            var o = t.GetRange(0, at).Concat(t.Skip(aliasAt + 1)).ToList();
            var r = new List<Token>(o.Count);
            for (int i = 0; i < o.Count; i++)
            {
                if (i + 2 < o.Count && o[i].Kind is Tk.Word or Tk.QuotedIdent && o[i].Text.Equals(alias, StringComparison.OrdinalIgnoreCase) && o[i + 1].Kind == Tk.Dot
                    && !(i > 0 && o[i - 1].Kind == Tk.Dot)
                    && (columns.TryGetValue(o[i + 2].Text, out var sub) || star && (sub = inner.GetRange(0, start).Append(o[i + 2]).Concat(inner.Skip(from)).ToList()) != null))
                {
                    // a select item that is only alias.column keeps the column's name
                    bool item = (i + 3 == o.Count || o[i + 3].Kind == Tk.Comma || o[i + 3].Is("FROM")) && IsSelectItemStart(r);
                    // The scalar subquery gives at most one row per column, so an applied SELECT
                    // that yields several rows does not multiply the outer rows as OUTER APPLY
                    // does in SQL Server.
                    r.Add(new Token(Tk.LParen, "("));
                    r.AddRange(sub);
                    r.Add(new Token(Tk.RParen, ")"));
                    if (item) { r.Add(new Token(Tk.Word, "AS")); r.Add(new Token(Tk.QuotedIdent, o[i + 2].Text)); }
                    i += 2;
                    continue;
                }
                r.Add(o[i]);
            }
            t = r;
        }
    }

    /// <summary>True when what follows the tokens so far starts an item of a select list.</summary>
    private static bool IsSelectItemStart(List<Token> before)
    {
        if (before.Count == 0 || !(before[^1].Kind == Tk.Comma || before[^1].Is("SELECT") || before[^1].Is("DISTINCT"))) return false;
        int depth = 0;
        for (int k = before.Count - 1; k >= 0; k--)
        {
            var x = before[k];
            if (x.Kind == Tk.RParen) depth++;
            else if (x.Kind == Tk.LParen && depth-- == 0) return false;
            else if (depth == 0 && x.Is("SELECT")) return true;
            else if (depth == 0 && x.Kind == Tk.Word && x.Upper is "FROM" or "WHERE" or "ON" or "BY" or "HAVING" or "JOIN" or "SET" or "VALUES") return false;
        }
        return false;
    }

    private (List<string> Params, List<Token> Body)? InlineTableFunction(string name)
    {
        var def = _catalog.Routine(_db, "FUNCTION", name);
        if (def == null) return null;
        var tokens = Lexer.Lex(def);
        int open = tokens.FindIndex(x => x.Kind == Tk.LParen);
        int close = Rewriter.MatchParen(tokens, open);
        int returns = Rewriter.FindTopLevel(tokens, close + 1, tokens.Count, "RETURNS");
        if (returns < 0 || returns + 4 >= tokens.Count || !tokens[returns + 1].Is("TABLE") || !tokens[returns + 2].Is("AS") || !tokens[returns + 3].Is("RETURN")) return null;
        var body = tokens.Skip(returns + 4).ToList();
        while (body.Count > 0 && body[^1].Kind == Tk.Semicolon) body.RemoveAt(body.Count - 1);
        if (body.Count > 0 && body[0].Kind == Tk.LParen && Rewriter.MatchParen(body, 0) == body.Count - 1) body = body.GetRange(1, body.Count - 2);
        return (ParseParams(tokens.GetRange(open + 1, close - open - 1)).Select(p => p.Name).ToList(), body);
    }

    private static Stmt NextStatement(Parser p)
    {
        try { return p.Statement(); }
        catch (TsqlException e) when (e.Message.Contains("end of batch")) { return null; }
    }

    private List<(string Name, string Type)> TableTypeColumns(string typeName)
    {
        var def = _catalog.Routine(_db, "TYPE", typeName.Split('.').Last())
            ?? throw new TsqlException(2715, $"Column, parameter, or variable: Cannot find data type {typeName}.");
        var t = Lexer.Lex(def);
        int open = t.FindIndex(x => x.Kind == Tk.LParen);
        int close = Rewriter.MatchParen(t, open);
        // Only each column's name and first type word are kept, so lengths, NOT NULL, DEFAULT and
        // CHECK on a table type are not enforced on variables of that type, unlike SQL Server.
        return Rewriter.SplitArgs(t, open + 1, close).Select(a => t.GetRange(a.s, a.e - a.s))
            .Where(c => c.Count > 1 && !c[0].Is("PRIMARY") && !c[0].Is("INDEX") && !c[0].Is("UNIQUE"))
            .Select(c => (c[0].Text, c[1].Text)).ToList();
    }

    public List<Column> TableTypeDefinition(string typeName) =>
        TableTypeColumns(typeName).Select(c => { var k = Types.FromName(c.Type); return new Column { Name = c.Name, Kind = k?.Kind ?? SqlKind.NVarChar, Scale = k?.Scale ?? 0 }; }).ToList();

    /// <summary>Runs a user scalar function for a SQLite call.</summary>
    public object CallFunction(string name, object[] args)
    {
        var def = _catalog.Routine(_db, "FUNCTION", name) ?? throw new TsqlException(4121, $"Cannot find the function '{name}'.");
        var tokens = Lexer.Lex(def);
        int open = tokens.FindIndex(x => x.Kind == Tk.LParen);
        int close = Rewriter.MatchParen(tokens, open);
        var parameters = ParseParams(tokens.GetRange(open + 1, close - open - 1));
        int returns = Rewriter.FindTopLevel(tokens, close + 1, tokens.Count, "RETURNS");
        int asAt = Rewriter.FindTopLevel(tokens, returns + 1, tokens.Count, "AS");
        var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < parameters.Count; i++)
        {
            var kind = Types.FromName(parameters[i].Type)?.Kind ?? SqlKind.NVarChar;
            // Parameters without an argument become NULL and declared defaults are not applied,
            // unlike SQL Server, which requires every function argument, with DEFAULT to use the
            // declared default.
            scope[parameters[i].Name.ToLowerInvariant()] = new Variable { Type = parameters[i].Type, Kind = kind, Value = Types.ToStore(i < args.Length ? args[i] : null, kind) };
        }
        var savedVars = _vars; var savedOut = _out; var savedRows = _rowCount;
        _vars = scope; _out = new List<Output>(); _functionDepth++;
        try
        {
            var p = new Parser(tokens.GetRange(asAt + 1, tokens.Count - asAt - 1));
            var block = new BlockStmt();
            while (true) { var st = NextStatement(p); if (st == null) break; block.Body.Add(st); }
            try { Run(block); } catch (ReturnSignal) { }
            return null;
        }
        catch (FunctionReturn r) { return r.Value; }
        finally { _vars = savedVars; _out = savedOut; _rowCount = savedRows; _functionDepth--; }
    }
}

sealed class FunctionReturn : Exception { public object Value; }
