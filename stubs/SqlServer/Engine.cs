// Stand-in for SQL Server: runs T-SQL batches and procedures of one session on SQLite.
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Variable
{
    public string Type;
    public SqlKind Kind;
    public object Value;          // stored form
    public string TableName;      // for table variables
}

public sealed class RpcParam
{
    public string Name;
    public object Value;
    public SqlKind Kind;
    public byte Scale;
    public bool Output;
    public string TypeName;       // T-SQL type text (for sp_executesql declarations and TVPs)
    public List<Column> TvpColumns;
    public List<object[]> TvpRows;
}

sealed class ReturnSignal : Exception { public int? Value; }
sealed class BreakSignal : Exception { public bool Continue; }

public sealed partial class Engine : IDisposable
{
    private readonly Catalog _catalog;
    private SqliteConnection _db;
    private readonly HashSet<string> _attached = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, Variable> _vars = new(StringComparer.OrdinalIgnoreCase);
    private List<Output> _out;
    private bool _noCount;
    private int _tranCount;
    private long _rowCount;
    private int _nesting;
    private int _functionDepth;
    private (int Number, string Message, int Severity, int State)? _error;

    public string CurrentDb { get; private set; }
    public string Login { get; }
    public bool InTransaction => _tranCount > 0;

    public Engine(Catalog catalog, string database, string login)
    {
        _catalog = catalog;
        Login = login;
        Use(database);
    }

    public void Dispose() { Live.TryRemove(Spid, out _); _db?.Dispose(); }

    public void Use(string database)
    {
        if (!_catalog.Exists(database)) throw new TsqlException(911, $"Database '{database}' does not exist. Make sure that the name is entered correctly.");
        // USE of the current database keeps the connection, and with it an open transaction
        if (_db != null && _catalog.CanonicalName(database).Equals(CurrentDb, StringComparison.OrdinalIgnoreCase)) return;
        var old = _db;
        _attached.Clear();
        CurrentDb = _catalog.CanonicalName(database);
        _db = _catalog.Open(CurrentDb);
        Functions.Register(_db, this);
        RegisterTarget(_db);
        MoveTempTables(old, _db);
        old?.Dispose();
    }

    private void Attach(string database)
    {
        if (_attached.Contains(database) || string.Equals(database, CurrentDb, StringComparison.OrdinalIgnoreCase)) return;
        if (!_catalog.Exists(database)) throw new TsqlException(911, $"Database '{database}' does not exist.");
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "ATTACH DATABASE $path AS \"" + database.Replace("\"", "") + "\"";
        cmd.Parameters.AddWithValue("$path", _catalog.PathOf(database));
        cmd.ExecuteNonQuery();
        _attached.Add(database);
    }

    public string LastErrorMessage => _error?.Message;
    public int? LastErrorNumber => _error?.Number;
    public int? LastErrorSeverity => _error?.Severity;
    public int? LastErrorState => _error?.State;

    // ───────────────────────────────────────────── entry points

    public List<Output> ExecuteBatch(string sql)
    {
        _out = new List<Output>();
        _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        Request(sql);
        try
        {
            var block = Parser.ParseBatch(sql);
            // under SET SHOWPLAN_XML ON a batch is planned, not run; SET SHOWPLAN_XML OFF alone runs
            if (_showplan && !(block.Body is [SqlStmt { Tokens: [_, var option, ..] }] && option.Is("SHOWPLAN_XML"))) Showplan(block);
            else Run(block);
        }
        catch (ReturnSignal) { }
        catch (TsqlException e) { Error(e); }
        Request(null);
        return _out;
    }

    public List<Output> ExecuteRpc(string proc, List<RpcParam> args)
    {
        _out = new List<Output>();
        _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var name = proc.Split('.').Last().Trim('[', ']');
            Request(name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && args.Count > 0 ? Convert.ToString(args[0].Value) : proc);
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) ExecuteSql(args);
            else if (TryRunSystemProcedure(name, () => args.Select(a => a.Name != null ? (object)new KeyValuePair<string, object>(a.Name, a.Value) : a.Value).ToList()))
                _out.Add(new ReturnStatusOutput { Value = 0 });
            else if (Builtins.TryRun(name, () => args.Where(a => a.Name != null).ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase)))
                _out.Add(new ReturnStatusOutput { Value = 0 });
            else
            {
                int status = CallProcedure(name, args.Select(a => (a.Name, (object)a, a.Output)).ToList(), out var outputs);
                int ordinal = 0;
                foreach (var a in args)
                {
                    if (a.Output && outputs.TryGetValue(a.Name ?? "", out var v))
                        _out.Add(new ReturnValueOutput { Ordinal = ordinal, Name = a.Name, Kind = a.Kind, Scale = a.Scale, Value = Types.FromStore(v, a.Kind) });
                    ordinal++;
                }
                _out.Add(new ReturnStatusOutput { Value = status });
            }
        }
        catch (TsqlException e) { Error(e); }
        Request(null);
        return _out;
    }

    private void ExecuteSql(List<RpcParam> args)
    {
        if (args.Count == 0) throw new TsqlException(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
        var sql = Convert.ToString(args[0].Value);
        _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        // The @params declaration text in args[1] is skipped. Parameters therefore bind with their
        // RpcParam types, and names missing from the declaration are not rejected, unlike SQL
        // Server, which checks each passed parameter against @params.
        for (int i = 2; i < args.Count; i++) Bind(args[i]);
        var block = Parser.ParseBatch(sql);
        var db = CurrentDb;
        try { Run(block); } catch (ReturnSignal) { }
        finally { if (CurrentDb != db) Use(db); }
        int ordinal = 0;
        foreach (var a in args)
        {
            if (a.Output && _vars.TryGetValue(a.Name, out var v))
                _out.Add(new ReturnValueOutput { Ordinal = ordinal, Name = a.Name, Kind = a.Kind, Scale = a.Scale, Value = Types.FromStore(v.Value, a.Kind) });
            ordinal++;
        }
    }

    private void Bind(RpcParam p)
    {
        var name = p.Name.ToLowerInvariant();
        if (p.TvpColumns != null)
        {
            var table = "@tvp_" + name.TrimStart('@') + "_" + Guid.NewGuid().ToString("N")[..8];
            CreateTempTable(table, p.TvpColumns.Select(c => (c.Name, KindTypeName(c))).ToList());
            foreach (var row in p.TvpRows)
                InsertRow(table, p.TvpColumns.Select(c => c.Name).ToList(), row.Select((v, i) => Types.ToStore(v, p.TvpColumns[i].Kind)).ToList());
            _vars[name] = new Variable { Type = "TABLE", TableName = table };
            return;
        }
        _vars[name] = new Variable { Type = p.TypeName, Kind = p.Kind, Value = Types.ToStore(p.Value, p.Kind) };
    }

    public static string KindTypeName(Column c) => c.Kind switch
    {
        SqlKind.Int => "INT", SqlKind.BigInt => "BIGINT", SqlKind.SmallInt => "SMALLINT", SqlKind.TinyInt => "TINYINT",
        SqlKind.Bit => "BIT", SqlKind.Float => "FLOAT", SqlKind.Decimal => "DECIMAL(38," + c.Scale + ")", SqlKind.DateTime => "DATETIME",
        SqlKind.DateTime2 => "DATETIME2", SqlKind.Date => "DATE", SqlKind.Guid => "UNIQUEIDENTIFIER", SqlKind.VarBinary => "VARBINARY",
        _ => "NVARCHAR",
    };

    private void Error(TsqlException e)
    {
        _out.Add(new MessageOutput { Error = true, Number = e.Number, Severity = e.Severity, Text = e.Message });
    }

    // ───────────────────────────────────────────── statements

    private void Run(Stmt s)
    {
        switch (s)
        {
            case BlockStmt b: foreach (var x in b.Body) Run(x); break;
            case NoopStmt: break;
            case SqlStmt q: RunSql(q.Tokens); break;
            case DeclareStmt d: Declare(d); break;
            case SetVarStmt sv: SetVar(sv); break;
            case IfStmt i:
                if (Truth(i.Cond)) Run(i.Then);
                else if (i.Else != null) Run(i.Else);
                break;
            case WhileStmt w:
                for (int guard = 0; Truth(w.Cond); guard++)
                {
                    // This guard ends a WHILE loop after a million passes with error 50000. SQL
                    // Server sets no such limit on loop iterations.
                    if (guard > 1_000_000) throw new TsqlException(50000, "WHILE loop ran too long.");
                    try { Run(w.Body); }
                    catch (BreakSignal br) { if (!br.Continue) break; }
                }
                break;
            case BreakStmt br: throw new BreakSignal { Continue = br.Continue };
            case ReturnStmt r when _functionDepth > 0: throw new FunctionReturn { Value = r.Expr == null ? null : Scalar(r.Expr) };
            case ReturnStmt r: throw new ReturnSignal { Value = r.Expr == null ? null : Convert.ToInt32(Scalar(r.Expr) ?? 0L) };
            case TryStmt t: RunTry(t); break;
            case TranStmt tr: Tran(tr.Kind); break;
            case PrintStmt p: _out.Add(new MessageOutput { Number = 0, Severity = 0, Text = Convert.ToString(Scalar(p.Expr), CultureInfo.InvariantCulture) }); break;
            case RaiseStmt r: Raise(r); break;
            case UseStmt u: Use(u.Db); break;
            case ExecStmt e: Exec(e); break;
            case CreateRoutineStmt c: CreateRoutine(c); break;
            case DropRoutineStmt d: _catalog.DropRoutine(_db, d.Kind, d.Name, d.IfExists); Done(0, false); break;
            default: throw new TsqlException(50000, "Statement not supported by the stand-in: " + s.GetType().Name);
        }
    }

    private void RunTry(TryStmt t)
    {
        int outMark = _out.Count;
        try { Run(t.Try); }
        catch (TsqlException e)
        {
            // the error is handled: it is not sent to the client
            _out.RemoveRange(outMark, _out.Count - outMark);
            // The state is always recorded as 1, and _error stays set after the CATCH block ends,
            // so a later bare THROW outside any CATCH rethrows it. In SQL Server, ERROR_STATE
            // returns the raised state, and THROW with no arguments outside CATCH raises error
            // 10704.
            _error = (e.Number, e.Message, e.Severity, 1);
            Run(t.Catch);
        }
    }

    private void Tran(string kind)
    {
        switch (kind)
        {
            case "BEGIN":
                if (_tranCount++ == 0) NonQuery("BEGIN");
                break;
            case "COMMIT":
                if (_tranCount == 0) throw new TsqlException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (--_tranCount == 0) { NonQuery("COMMIT"); _holdsWrite = false; }
                break;
            case "ROLLBACK":
                if (_tranCount == 0) throw new TsqlException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                _tranCount = 0;
                _holdsWrite = false;
                NonQuery("ROLLBACK");
                break;
        }
    }

    /// <summary>Transaction requests that come as TDS transaction-manager messages.</summary>
    public void BeginTransaction() => Tran("BEGIN");
    public void CommitTransaction() { if (_tranCount > 0) { _tranCount = 1; Tran("COMMIT"); } }
    public void RollbackTransaction() { if (_tranCount > 0) Tran("ROLLBACK"); }

    private void Raise(RaiseStmt r)
    {
        var args = Rewriter.SplitArgs(r.Args, r.Throw ? 0 : 1, r.Throw ? r.Args.Count : Rewriter.MatchParen(r.Args, 0));
        if (r.Throw)
        {
            if (args.Count == 0)
            {
                if (_error == null) throw new TsqlException(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                throw new TsqlException(_error.Value.Number, _error.Value.Message, (byte)_error.Value.Severity);
            }
            var number = Convert.ToInt32(Scalar(r.Args.GetRange(args[0].s, args[0].e - args[0].s)));
            var msg = Convert.ToString(Scalar(r.Args.GetRange(args[1].s, args[1].e - args[1].s)));
            throw new TsqlException(number, msg);
        }
        var values = args.Select(a => Scalar(r.Args.GetRange(a.s, a.e - a.s))).ToList();
        var text = Convert.ToString(values[0], CultureInfo.InvariantCulture) ?? "";
        int severity = values.Count > 1 ? Convert.ToInt32(values[1]) : 16;
        text = FormatMessage(text, values.Skip(3).ToList());
        if (severity > 10) throw new TsqlException(50000, text, (byte)severity);
        _out.Add(new MessageOutput { Number = 50000, Severity = (byte)severity, Text = text });
    }

    private static string FormatMessage(string format, List<object> args)
    {
        int k = 0;
        // Each format specifier becomes its argument's plain invariant text, with flags, width and
        // precision ignored. RAISERROR in SQL Server honours them, so '%5d' with 7 gives "7" here
        // but "    7" there.
        return System.Text.RegularExpressions.Regex.Replace(format, @"%[-+ 0#]*\d*(?:\.\d+)?[disuxXoc]", _ => k < args.Count ? Convert.ToString(args[k++], CultureInfo.InvariantCulture) : "");
    }

    private void Declare(DeclareStmt d)
    {
        foreach (var (name, type, init, tableDef) in d.Vars)
        {
            // A name declared again in the same batch silently replaces the earlier variable here.
            // SQL Server rejects the second DECLARE with error 134.
            var key = name.ToLowerInvariant();
            if (type == "TABLE")
            {
                var table = "@tv_" + key.TrimStart('@') + "_" + Guid.NewGuid().ToString("N")[..8];
                // Column text from NULL, NOT, PRIMARY, DEFAULT, IDENTITY or UNIQUE onward is
                // dropped, and so are PRIMARY KEY, UNIQUE, CONSTRAINT and INDEX items. The table
                // variable therefore enforces no key, nullability or default and has no identity,
                // unlike SQL Server.
                var cols = Rewriter.SplitArgs(tableDef, 1, tableDef.Count - 1)
                    .Select(a => tableDef.GetRange(a.s, a.e - a.s)).Where(c => c.Count > 1 && c[0].Kind is Tk.Word or Tk.QuotedIdent && !c[0].Is("PRIMARY") && !c[0].Is("UNIQUE") && !c[0].Is("CONSTRAINT") && !c[0].Is("INDEX"))
                    .Select(c => (c[0].Text, string.Concat(c.Skip(1).TakeWhile(x => !(x.Is("NULL") || x.Is("NOT") || x.Is("PRIMARY") || x.Is("DEFAULT") || x.Is("IDENTITY") || x.Is("UNIQUE"))).Select(x => x.Text)))).ToList();
                CreateTempTable(table, cols);
                _vars[key] = new Variable { Type = "TABLE", TableName = table };
                continue;
            }
            var kind = Types.FromName(type)?.Kind ?? SqlKind.NVarChar;
            var v = new Variable { Type = type, Kind = kind };
            _vars[key] = v;
            if (init != null) v.Value = Types.ToStore(Scalar(init), kind);
        }
    }

    private void SetVar(SetVarStmt s)
    {
        var key = s.Name.ToLowerInvariant();
        if (!_vars.TryGetValue(key, out var v)) throw new TsqlException(137, $"Must declare the scalar variable \"{s.Name}\".", 15);
        var value = Scalar(s.Expr);
        if (s.Op != "=")
        {
            var cur = v.Value;
            // A NULL operand counts as 0 here (1 as a divisor, empty text for strings), and
            // numbers are computed as double. A NULL variable thus gains a value, and decimal
            // values can lose digits. In SQL Server any NULL operand makes the result NULL, and
            // decimal arithmetic stays exact.
            value = s.Op switch
            {
                "+=" => v.Kind == SqlKind.NVarChar ? (object)(Convert.ToString(cur) + Convert.ToString(value)) : Convert.ToDouble(cur ?? 0L) + Convert.ToDouble(value ?? 0L),
                "-=" => Convert.ToDouble(cur ?? 0L) - Convert.ToDouble(value ?? 0L),
                "*=" => Convert.ToDouble(cur ?? 0L) * Convert.ToDouble(value ?? 0L),
                "/=" => Convert.ToDouble(cur ?? 0L) / Convert.ToDouble(value ?? 1L),
                _ => throw new TsqlException(102, $"Incorrect syntax near '{s.Op}'.", 15),
            };
            if (v.Kind is SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt && value is double dv) value = (long)dv;
        }
        v.Value = Types.ToStore(value, v.Kind);
    }

    private bool Truth(List<Token> cond)
    {
        var t = new List<Token> { new(Tk.Word, "CASE"), new(Tk.Word, "WHEN"), new(Tk.LParen, "(") };
        t.AddRange(cond);
        t.AddRange(new[] { new Token(Tk.RParen, ")"), new Token(Tk.Word, "THEN"), new Token(Tk.Number, "1"), new Token(Tk.Word, "ELSE"), new Token(Tk.Number, "0"), new Token(Tk.Word, "END") });
        return Convert.ToInt64(Scalar(t) ?? 0L) == 1;
    }

    /// <summary>The value of an expression, evaluated by SQLite with the session's variables.</summary>
    private object Scalar(List<Token> expr)
    {
        var t = new List<Token> { new(Tk.Word, "SELECT") };
        t.AddRange(expr);
        using var cmd = Command(t);
        try
        {
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }
        catch (SqliteException e) { throw Map(e, cmd.CommandText); }
    }

    private void NonQuery(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private void Done(long rows, bool hasCount, bool select = false) => _out.Add(new CountOutput { Rows = rows, HasCount = hasCount && !_noCount, Select = select });

    // ───────────────────────────────────────────── plain SQL

    private void RunSql(List<Token> tokens)
    {
        if (tokens.Count == 0) return;
        if (TryRunTarget(tokens)) return;
        var first = tokens[0];
        if (first.Is("SET"))
        {
            if (tokens.Count > 2 && tokens[1].Is("NOCOUNT")) _noCount = tokens[2].Is("ON");
            // Any other SET option is accepted and has no effect here, whereas SQL Server applies
            // it to the session.
            if (tokens.Count > 2 && tokens[1].Is("SHOWPLAN_XML")) _showplan = tokens[2].Is("ON");
            return;
        }
        if (first.Is("SELECT") && TryAssignmentSelect(tokens)) return;
        if (first.Is("CREATE") && tokens.Count > 2 && tokens[1].Is("TABLE")) { CreateTable(tokens); return; }
        // TRUNCATE runs as DELETE FROM the same table, so its done message carries the deleted row
        // count. SQL Server's TRUNCATE TABLE does not report one.
        if (first.Is("TRUNCATE")) tokens = new List<Token> { new(Tk.Word, "DELETE"), new(Tk.Word, "FROM") }.Concat(tokens.Skip(2)).ToList();
        if (first.Is("ALTER") && tokens.Count > 3 && tokens[1].Is("TABLE") && TryAlterTable(tokens)) return;
        if (first.Is("ALTER") && tokens.Count > 3 && tokens[1].Is("TABLE")) tokens = AlterTable(tokens);
        if (first.Is("DROP") && tokens.Count > 3 && tokens[1].Is("INDEX")) tokens = DropIndex(tokens);
        if (first.Is("DROP") && tokens.Count > 2 && tokens[1].Is("TABLE")) CheckDropTable(tokens);
        if (first.Is("CREATE") && tokens.Any(x => x.Is("INDEX"))) tokens = CreateIndex(tokens);
        if (first.Is("INSERT") && tokens.Any(x => x.Is("EXEC") || x.Is("EXECUTE"))) { InsertExec(tokens); return; }

        if (first.Is("MERGE")) { Merge(tokens); return; }
        tokens = Rewriter.SelectAliases(tokens);
        var hints = SelectHints(tokens);
        using var cmd = Command(tokens);
        // a write waits for the database's one writer while another session's transaction has written (dm_exec_requests shows whom it waits for)
        bool write = first.Is("INSERT") || first.Is("UPDATE") || first.Is("DELETE");
        if (write) _writeWait = DateTime.Now;
        try
        {
            using var r = cmd.ExecuteReader();
            _writeWait = null;
            if (write && _tranCount > 0) _holdsWrite = true;
            bool any = false;
            do
            {
                if (r.FieldCount > 0)
                {
                    _out.Add(ReadResult(r, hints));
                    any = true;
                }
            } while (r.NextResult());
            _rowCount = any ? ((ResultSetOutput)_out[^1]).Rows.Count : r.RecordsAffected;
            if (!any) Done(Math.Max(0, r.RecordsAffected), !(first.Is("CREATE") || first.Is("DROP") || first.Is("ALTER")));
            else Done(_rowCount, true, select: true);
        }
        catch (SqliteException e) { throw Map(e, cmd.CommandText); }
        finally { _writeWait = null; }
    }

    private SqliteCommand Command(List<Token> tokens)
    {
        var toks = PrepareVariables(OuterApplyAsSubqueries(ExpandTableFunctions(TargetTokens(tokens))));
        var sql = new Rewriter(CurrentDb, Attach).Rewrite(toks);
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var name in toks.Where(x => x.Kind == Tk.Variable).Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // the Rewriter writes @@ROWCOUNT and @@TRANCOUNT as these parameters, the other @@ functions as values
            if (name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) { cmd.Parameters.AddWithValue("@__rowcount", _rowCount); continue; }
            if (name.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase)) { cmd.Parameters.AddWithValue("@__trancount", (long)_tranCount); continue; }
            if (name.StartsWith("@@")) continue;
            if (!_vars.TryGetValue(name, out var v)) throw new TsqlException(137, $"Must declare the scalar variable \"{name}\".", 15);
            cmd.Parameters.AddWithValue(name, v.Value ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>Table variables become their temp tables; scalar variables are lower-cased for binding.</summary>
    private List<Token> PrepareVariables(List<Token> tokens)
    {
        var o = new List<Token>(tokens.Count);
        foreach (var t in tokens)
        {
            if (t.Kind == Tk.Variable && !t.Text.StartsWith("@@"))
            {
                var key = t.Text.ToLowerInvariant();
                if (_vars.TryGetValue(key, out var v) && v.TableName != null) { o.Add(new Token(Tk.QuotedIdent, v.TableName)); continue; }
                o.Add(new Token(Tk.Variable, key));
                continue;
            }
            o.Add(t);
        }
        return o;
    }

    private ResultSetOutput ReadResult(SqliteDataReader r, List<(SqlKind Kind, byte Scale)?> hints)
    {
        var rs = new ResultSetOutput();
        var raw = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            raw.Add(row);
        }
        DataTable schema = null;
        try { schema = r.GetSchemaTable(); } catch { }
        for (int i = 0; i < r.FieldCount; i++)
        {
            (SqlKind Kind, byte Scale)? kind = i < hints.Count ? hints[i] : null;
            if (kind == null && schema != null && i < schema.Rows.Count && schema.Rows[i]["BaseColumnName"] is string baseCol && baseCol.Length > 0)
            {
                var declared = r.GetDataTypeName(i);
                var table = schema.Rows[i]["BaseTableName"] as string;
                kind = _catalog.DeclaredType(_db, table, baseCol) ?? Types.FromName(declared);
            }
            var col = new Column { Name = r.GetName(i), Kind = kind?.Kind ?? Types.Infer(raw.Select(x => x[i])), Scale = kind?.Scale ?? 0 };
            if (col.Name.Contains('(') || col.Name.StartsWith("tsql_")) col.Name = "";
            rs.Columns.Add(col);
        }
        foreach (var row in raw)
        {
            for (int i = 0; i < row.Length; i++) row[i] = Types.FromStore(row[i], rs.Columns[i].Kind);
            rs.Rows.Add(row);
        }
        return rs;
    }

    /// <summary>Column kinds T-SQL would give the select list's CAST/CONVERT items and bare variables.</summary>
    private List<(SqlKind Kind, byte Scale)?> SelectHints(List<Token> tokens)
    {
        var hints = new List<(SqlKind, byte)?>();
        int sel = tokens.FindIndex(x => x.Is("SELECT"));
        if (sel < 0 || tokens.Take(sel).Any(x => x.Kind == Tk.LParen)) return hints;
        int from = Rewriter.FindTopLevel(tokens, sel + 1, tokens.Count, "FROM");
        int end = from < 0 ? tokens.Count : from;
        int start = sel + 1;
        if (start < end && tokens[start].Is("DISTINCT")) start++;
        if (start < end && tokens[start].Is("TOP")) start += tokens[start + 1].Kind == Tk.LParen ? Rewriter.MatchParen(tokens, start + 1) - start + 1 : 2;
        foreach (var (s, e) in Rewriter.SplitArgs(tokens, start, end))
        {
            var item = tokens.GetRange(s, e - s);
            int asAt = Rewriter.FindTopLevel(item, 0, item.Count, "AS");
            if (asAt > 0) item = item.GetRange(0, asAt);
            else if (item.Count >= 2 && item[^1].Kind is Tk.Word or Tk.QuotedIdent && item[^2].Kind is not Tk.Dot and not Tk.Op) item = item.GetRange(0, item.Count - 1);
            hints.Add(ItemHint(item, tokens, from, false));
        }
        return hints;
    }

    private (SqlKind Kind, byte Scale)? ItemHint(List<Token> item, List<Token> tokens, int from, bool nested)
    {
        (SqlKind, byte)? h = null;
        // a function call that is the whole item
        bool call = item.Count > 2 && item[0].Kind == Tk.Word && item[1].Kind == Tk.LParen && Rewriter.MatchParen(item, 1) == item.Count - 1;
        if (call && item.Count > 3 && (item[0].Is("CAST") || item[0].Is("TRY_CAST")))
        {
            int asIn = Rewriter.FindTopLevel(item, 2, item.Count - 1, "AS");
            if (asIn > 0) h = Types.FromName(string.Concat(item.GetRange(asIn + 1, item.Count - asIn - 2).Select(x => x.Text)));
        }
        else if (call && item.Count > 3 && (item[0].Is("CONVERT") || item[0].Is("TRY_CONVERT")))
        {
            var args = Rewriter.SplitArgs(item, 2, item.Count - 1);
            h = Types.FromName(string.Concat(item.GetRange(args[0].s, args[0].e - args[0].s).Select(x => x.Text)));
        }
        else if (item.Count == 1 && item[0].Kind == Tk.Variable && _vars.TryGetValue(item[0].Text, out var v) && v.TableName == null)
            h = (v.Kind, Types.FromName(v.Type)?.Scale ?? 0);
        else if (call && item[0].Is("COUNT")) h = (SqlKind.Int, 0);
        else if (call && item[0].Is("COUNT_BIG")) h = (SqlKind.BigInt, 0);
        else if (call && (item[0].Is("GETDATE") || item[0].Is("GETUTCDATE") || item[0].Is("SYSDATETIME") || item[0].Is("SYSUTCDATETIME") || item[0].Is("DATEADD"))) h = (SqlKind.DateTime, 0);
        else if (call && item[0].Is("NEWID")) h = (SqlKind.Guid, 0);
        else if (call && item[0].Is("SCOPE_IDENTITY")) h = (SqlKind.Decimal, 0);
        // ISNULL keeps its first argument's type; MAX and MIN their argument's
        else if (call && item.Count > 3 && (item[0].Is("ISNULL") || item[0].Is("MAX") || item[0].Is("MIN")))
        {
            var args = Rewriter.SplitArgs(item, 2, item.Count - 1);
            h = ItemHint(item.GetRange(args[0].s, args[0].e - args[0].s), tokens, from, true);
        }
        else if (call && item[0].Is("DATALENGTH")) h = (SqlKind.BigInt, 0);
        // SUM and AVG of an integer column are int (bigint for bigint), of decimal decimal(38, s), of float float
        else if (call && item.Count > 3 && (item[0].Is("SUM") || item[0].Is("AVG")))
        {
            var arg = item.GetRange(2, item.Count - 3);
            if (arg.Count > 0 && arg[0].Is("DISTINCT")) arg.RemoveAt(0);
            h = ItemHint(arg, tokens, from, true) switch
            {
                { Kind: SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int } => (SqlKind.Int, 0),
                { Kind: SqlKind.BigInt } => (SqlKind.BigInt, 0),
                { Kind: SqlKind.Decimal } d => (SqlKind.Decimal, item[0].Is("AVG") ? Math.Max(d.Scale, (byte)6) : d.Scale),
                { Kind: SqlKind.Float } => (SqlKind.Float, 0),
                _ => null,
            };
        }
        // an integer operand with an integer literal keeps the operand's type
        else if (item.Count > 2 && item[^1].Kind == Tk.Number && !item[^1].Text.Contains('.') && item[^2].Kind == Tk.Op && item[^2].Text is "+" or "-" or "*" or "/" or "%"
            && ItemHint(item.GetRange(0, item.Count - 2), tokens, from, nested) is { Kind: SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt } operand)
            h = operand;
        else if (nested && from >= 0 && (item.Count == 1 || item.Count == 3 && item[1].Kind == Tk.Dot) && item[^1].Kind is Tk.Word or Tk.QuotedIdent)
            h = ColumnHint(tokens, from, item.Count == 3 ? item[0].Text : null, item[^1].Text);
        return h;
    }
    /// <summary>The declared type of a column of one of the tables the FROM clause at from names.</summary>
    private (SqlKind Kind, byte Scale)? ColumnHint(List<Token> tokens, int from, string qualifier, string column)
    {
        int depth = 0;
        for (int i = from; i < tokens.Count; i++)
        {
            var x = tokens[i];
            if (x.Kind == Tk.LParen) depth++;
            else if (x.Kind == Tk.RParen) { if (--depth < 0) break; }
            if (depth == 0 && x.Kind == Tk.Word && x.Upper is "WHERE" or "GROUP" or "ORDER" or "HAVING" or "UNION") break;
            if (depth != 0 || !(x.Is("FROM") || x.Is("JOIN") || x.Kind == Tk.Comma)) continue;
            int e = i + 1;
            if (e >= tokens.Count || tokens[e].Kind is not (Tk.Word or Tk.QuotedIdent or Tk.Temp)) continue;
            while (e + 2 < tokens.Count && tokens[e + 1].Kind == Tk.Dot) e += 2;
            var table = tokens[e].Text;
            int a = e + 1 < tokens.Count && tokens[e + 1].Is("AS") ? e + 2 : e + 1;
            var alias = a < tokens.Count && tokens[a].Kind is Tk.Word or Tk.QuotedIdent ? tokens[a].Text : table;
            if (qualifier != null && !qualifier.Equals(alias, StringComparison.OrdinalIgnoreCase) && !qualifier.Equals(table, StringComparison.OrdinalIgnoreCase)) continue;
            var kind = _catalog.DeclaredType(_db, table, column);
            if (kind == null)
            {
                using var cmd = _db.CreateCommand();
                cmd.CommandText = "SELECT type FROM pragma_table_info($t) WHERE name = $c COLLATE NOCASE";
                cmd.Parameters.AddWithValue("$t", table);
                cmd.Parameters.AddWithValue("$c", column);
                kind = Types.FromName(cmd.ExecuteScalar() as string);
            }
            if (kind != null || qualifier != null) return kind;
        }
        return null;
    }

    /// <summary>SELECT @a = x, @b = y FROM ...: the variables take the last row's values.</summary>
    private bool TryAssignmentSelect(List<Token> tokens)
    {
        int start = 1;
        if (start < tokens.Count && tokens[start].Is("TOP")) start += tokens[start + 1].Kind == Tk.LParen ? Rewriter.MatchParen(tokens, start + 1) - start + 1 : 2;
        if (!(start + 1 < tokens.Count && tokens[start].Kind == Tk.Variable && tokens[start + 1].Kind == Tk.Op && tokens[start + 1].Text is "=" or "+=")) return false;
        int from = Rewriter.FindTopLevel(tokens, start, tokens.Count, "FROM");
        int end = from < 0 ? tokens.Count : from;
        var names = new List<(string Name, string Op)>();
        var select = tokens.GetRange(0, start).ToList();
        var items = Rewriter.SplitArgs(tokens, start, end);
        for (int k = 0; k < items.Count; k++)
        {
            var (s, e) = items[k];
            if (tokens[s].Kind != Tk.Variable || !(tokens[s + 1].Kind == Tk.Op)) throw new TsqlException(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
            // @t = @t + x over text gathers each row's x, as += does
            bool gather = tokens[s + 1].IsOp("=") && e - s > 4 && tokens[s + 2].Text.Equals(tokens[s].Text, StringComparison.OrdinalIgnoreCase) && tokens[s + 3].IsOp("+")
                && _vars.TryGetValue(tokens[s].Text, out var text) && text.Kind == SqlKind.NVarChar && text.Value != null;
            int expr = gather ? s + 4 : s + 2;
            names.Add((tokens[s].Text.ToLowerInvariant(), gather ? "+=" : tokens[s + 1].Text));
            if (k > 0) select.Add(new Token(Tk.Comma, ","));
            select.AddRange(tokens.GetRange(expr, e - expr));
        }
        select.AddRange(tokens.Skip(end));
        using var cmd = Command(select);
        try
        {
            using var r = cmd.ExecuteReader();
            long n = 0;
            while (r.Read())
            {
                n++;
                for (int i = 0; i < names.Count; i++)
                {
                    if (!_vars.TryGetValue(names[i].Name, out var v)) throw new TsqlException(137, $"Must declare the scalar variable \"{names[i].Name}\".", 15);
                    var val = r.IsDBNull(i) ? null : r.GetValue(i);
                    if (names[i].Op == "+=") val = Convert.ToString(v.Value) + Convert.ToString(val);
                    v.Value = Types.ToStore(val, v.Kind);
                }
            }
            _rowCount = n;
            Done(n, true);
        }
        catch (SqliteException e) { throw Map(e, cmd.CommandText); }
        return true;
    }

    private static TsqlException Map(SqliteException e, string sql)
    {
        var m = e.Message;
        var noTable = System.Text.RegularExpressions.Regex.Match(m, "no such table: (?:[^.']+\\.)?([^']+)'");
        if (noTable.Success) return new TsqlException(208, $"Invalid object name '{noTable.Groups[1].Value}'.");
        var noCol = System.Text.RegularExpressions.Regex.Match(m, "no such column: ([^']+)'");
        if (noCol.Success) return new TsqlException(207, $"Invalid column name '{noCol.Groups[1].Value}'.");
        // Every unique failure becomes error 2627 here. SQL Server raises 2601 for a duplicate in
        // a unique index and names the violated constraint or index in its message.
        if (m.Contains("UNIQUE constraint failed")) return new TsqlException(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key. " + m, 14);
        if (m.Contains("NOT NULL constraint failed")) return new TsqlException(515, "Cannot insert the value NULL into a column that does not allow nulls. " + m);
        if (m.Contains("FOREIGN KEY constraint failed")) return new TsqlException(547, "The statement conflicted with a FOREIGN KEY constraint.");
        if (m.Contains("already exists")) return new TsqlException(2714, "There is already an object with that name in the database. " + m);
        // a T-SQL conversion error raised inside a function comes back as its own text
        var conversion = System.Text.RegularExpressions.Regex.Match(m, "'(Conversion failed.*)'");
        if (conversion.Success) return new TsqlException(conversion.Value.Contains("uniqueidentifier") ? 8169 : conversion.Value.Contains("date") ? 241 : 245, conversion.Groups[1].Value);
        return new TsqlException(50000, "The stand-in cannot run this statement (" + m.Replace("SQLite Error 1: ", "") + "): " + (sql.Length > 400 ? sql[..400] + "..." : sql));
    }
}
