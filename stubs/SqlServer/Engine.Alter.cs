// Stand-in for SQL Server: ALTER TABLE forms SQLite has no statement for (ALTER COLUMN, ADD and DROP
// CONSTRAINT), done by writing the table's changed definition, and DROP INDEX ... ON.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    /// <summary>ALTER TABLE t [WITH CHECK|NOCHECK] ALTER COLUMN / ADD CONSTRAINT / DROP CONSTRAINT; false for the other forms.</summary>
    private bool TryAlterTable(List<Token> tokens)
    {
        int at = 2;
        while (at < tokens.Count && !(tokens[at].Is("ALTER") || tokens[at].Is("ADD") || tokens[at].Is("DROP") || tokens[at].Is("WITH"))) at++;
        if (at == 2 || at + 2 >= tokens.Count) return false;
        var table = tokens[at - 1].Text;
        bool check = true;
        if (tokens[at].Is("WITH")) { check = tokens[at + 1].Is("CHECK"); at += 2; }
        var verb = tokens[at];
        if (!(verb.Is("ALTER") && tokens[at + 1].Is("COLUMN") || (verb.Is("ADD") || verb.Is("DROP")) && tokens[at + 1].Is("CONSTRAINT"))) return false;
        var rest = tokens.Skip(at + 2).Where(x => x.Kind != Tk.Semicolon).ToList();
        if (verb.Is("ALTER")) ChangeTable(table, (name, defs) => AlterColumn(name, defs, rest), convertColumn: rest[0].Text);
        else if (verb.Is("DROP"))
        {
            bool ifExists = rest.Count > 2 && rest[0].Is("IF") && rest[1].Is("EXISTS");
            var name = rest[ifExists ? 2 : 0].Text;
            if (ifExists && !ConstraintNames(table).Contains(name, StringComparer.OrdinalIgnoreCase)) { Done(0, false); return true; }
            ChangeTable(table, (_, defs) => DropConstraint(defs, name));
        }
        else
        {
            var name = rest[0].Text;
            var body = rest.Skip(1).ToList();
            if (ConstraintNames(table).Contains(name, StringComparer.OrdinalIgnoreCase))
                throw new TsqlException(2714, $"There is already an object named '{name}' in the database.");
            if (body.Count > 0 && (body[0].Is("PRIMARY") || body[0].Is("UNIQUE")))
                throw new TsqlException(50000, "The stand-in adds a PRIMARY KEY or UNIQUE constraint only in CREATE TABLE.");
            ChangeTable(table, (_, defs) =>
            {
                if (body.Count > 3 && body[0].Is("DEFAULT") && body[^2].Is("FOR"))
                {
                    // ADD CONSTRAINT df DEFAULT expr FOR col: the column's definition gets the default
                    int k = ColumnDef(defs, body[^1].Text, table);
                    var value = body.GetRange(1, body.Count - 3);
                    defs[k] = defs[k].Concat(new[] { new Token(Tk.Word, "CONSTRAINT"), new Token(Tk.QuotedIdent, name), new Token(Tk.Word, "DEFAULT"), new Token(Tk.LParen, "(") })
                        .Concat(Lexer.Lex(new Rewriter(CurrentDb, Attach).Rewrite(value))).Append(new Token(Tk.RParen, ")")).ToList();
                }
                else defs.Add(new[] { new Token(Tk.Word, "CONSTRAINT"), new Token(Tk.QuotedIdent, name) }.Concat(Lexer.Lex(new Rewriter(CurrentDb, Attach).Rewrite(StripOptions(body)))).ToList());
                return defs;
            }, checkForeignKey: check && body.Count > 0 && body[0].Is("FOREIGN") ? name : null);
        }
        Done(0, false);
        return true;
    }

    /// <summary>ALTER COLUMN c type [COLLATE x] [NULL | NOT NULL]: the column's type, collation and nullability change, its default and keys stay.</summary>
    private List<List<Token>> AlterColumn(string table, List<List<Token>> defs, List<Token> rest)
    {
        var column = rest[0].Text;
        int k = ColumnDef(defs, column, table);
        var old = defs[k];
        int typeEnd = TypeEnd(rest, 1);
        var type = StripMax(rest.GetRange(1, typeEnd - 1));
        var typeText = string.Concat(type.Select(x => x.Text)).ToUpperInvariant();
        if (Types.FromName(typeText) != null) _catalog.SetDeclaredType(_db, table, old[0].Text, typeText);
        // an identity column keeps SQLite's INTEGER PRIMARY KEY; only its T-SQL type changes
        if (old.Any(x => x.Is("AUTOINCREMENT"))) return defs;
        bool notNull = rest.Skip(typeEnd).Any(x => x.Is("NOT"));
        if (notNull && Query($"SELECT 1 FROM \"{table.Replace("\"", "\"\"")}\" WHERE \"{old[0].Text.Replace("\"", "\"\"")}\" IS NULL LIMIT 1").Count > 0)
            throw new TsqlException(515, $"Cannot insert the value NULL into column '{old[0].Text}', table '{CurrentDb}.dbo.{table}'; column does not allow nulls. UPDATE fails.");
        var def = new List<Token> { old[0] };
        def.AddRange(type);
        def.AddRange(rest.Skip(typeEnd).Where(x => !x.Is("NOT") && !x.Is("NULL")));
        def = CaseInsensitive(def, typeText);
        def.AddRange(notNull ? new[] { new Token(Tk.Word, "NOT"), new Token(Tk.Word, "NULL") } : new[] { new Token(Tk.Word, "NULL") });
        // what the old definition holds past its type and nullability (constraints, defaults)
        for (int i = TypeEnd(old, 1); i < old.Count; i++)
        {
            if (old[i].Is("NOT") || old[i].Is("NULL")) continue;
            if (old[i].Is("COLLATE")) { i++; continue; }
            int end = old[i].Kind == Tk.LParen ? Rewriter.MatchParen(old, i) : i;
            def.AddRange(old.GetRange(i, end - i + 1));
            i = end;
        }
        defs[k] = def;
        return defs;
    }

    /// <summary>DROP CONSTRAINT name: a table constraint of that name, or a named constraint in a column's definition.</summary>
    private static List<List<Token>> DropConstraint(List<List<Token>> defs, string name)
    {
        bool Named(List<Token> d, int i) => d[i].Is("CONSTRAINT") && i + 1 < d.Count && d[i + 1].Text.Equals(name, StringComparison.OrdinalIgnoreCase);
        int table = defs.FindIndex(d => Named(d, 0));
        if (table >= 0 && defs[table].Count > 2 && (defs[table][2].Is("PRIMARY") || defs[table][2].Is("UNIQUE")))
            throw new TsqlException(50000, "The stand-in drops a PRIMARY KEY or UNIQUE constraint only with its table.");
        if (table >= 0) { defs.RemoveAt(table); return defs; }
        foreach (var d in defs)
            for (int i = 1; i < d.Count; i++)
            {
                if (!Named(d, i)) continue;
                // the constraint runs to the next constraint of the column
                int end = i + 3;
                while (end < d.Count && !(d[end].Kind == Tk.Word && d[end].Upper is "CONSTRAINT" or "NOT" or "NULL" or "PRIMARY" or "UNIQUE" or "CHECK" or "DEFAULT" or "REFERENCES" or "COLLATE"))
                    end = d[end].Kind == Tk.LParen ? Rewriter.MatchParen(d, end) + 1 : end + 1;
                d.RemoveRange(i, end - i);
                return defs;
            }
        throw new TsqlException(3728, $"'{name}' is not a constraint.");
    }

    /// <summary>The index of the definition of a column (not of a table constraint).</summary>
    private static int ColumnDef(List<List<Token>> defs, string column, string table)
    {
        int k = defs.FindIndex(d => d.Count > 0 && d[0].Text.Equals(column, StringComparison.OrdinalIgnoreCase) && !(d[0].Kind == Tk.Word && d[0].Upper is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK"));
        if (k < 0) throw new TsqlException(4924, $"ALTER TABLE ALTER COLUMN failed because column '{column}' does not exist in table '{table}'.");
        return k;
    }

    /// <summary>Where a type written from index start ends (its name and an optional parenthesis).</summary>
    private static int TypeEnd(List<Token> t, int start) =>
        start + 1 < t.Count && t[start + 1].Kind == Tk.LParen ? Rewriter.MatchParen(t, start + 1) + 1 : Math.Min(start + 1, t.Count);

    private List<string> ConstraintNames(string table)
    {
        var sql = Query("SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = $a COLLATE NOCASE", table).FirstOrDefault()?[0] as string ?? "";
        var t = Lexer.Lex(sql);
        return t.Select((x, i) => (x, i)).Where(p => p.x.Is("CONSTRAINT") && p.i + 1 < t.Count).Select(p => t[p.i + 1].Text).ToList();
    }

    /// <summary>
    /// Writes the table's definition anew as edit changes it, in its schema entry: its rows, indexes and the
    /// tables that refer to it stay as they are (SQLite's way for changes that leave the stored rows as they
    /// are). The new definition is tried on a scratch table first; all runs in one savepoint, so a failure
    /// leaves the table as it was. A changed column's values take its new type; with a foreign key to check,
    /// rows that break it fail the statement as under WITH CHECK.
    /// </summary>
    private void ChangeTable(string table, Func<string, List<List<Token>>, List<List<Token>>> edit, string convertColumn = null, string checkForeignKey = null)
    {
        var row = Query("SELECT name, sql FROM main.sqlite_master WHERE type = 'table' AND name = $a COLLATE NOCASE", table).FirstOrDefault()
            ?? throw new TsqlException(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
        var name = (string)row[0];
        var t = Lexer.Lex((string)row[1]);
        int open = t.FindIndex(x => x.Kind == Tk.LParen), close = Rewriter.MatchParen(t, open);
        string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        NonQuery("SAVEPOINT standin_alter");
        try
        {
            var defs = edit(name, Rewriter.SplitArgs(t, open + 1, close).Select(a => t.GetRange(a.s, a.e - a.s)).ToList());
            var body = "(" + string.Join(", ", defs.Select(Lexer.Render)) + ")";
            NonQuery("CREATE TABLE \"__standin_alter\" " + body);
            NonQuery("DROP TABLE \"__standin_alter\"");
            long version = (long)Query("PRAGMA schema_version")[0][0];
            NonQuery("PRAGMA writable_schema = ON");
            try
            {
                using (var cmd = _db.CreateCommand())
                {
                    cmd.CommandText = "UPDATE main.sqlite_master SET sql = $sql WHERE type = 'table' AND name = $name";
                    cmd.Parameters.AddWithValue("$sql", "CREATE TABLE " + Q(name) + " " + body);
                    cmd.Parameters.AddWithValue("$name", name);
                    cmd.ExecuteNonQuery();
                }
                NonQuery("PRAGMA schema_version = " + (version + 1));
            }
            finally { NonQuery("PRAGMA writable_schema = OFF"); }
            if (convertColumn != null) NonQuery($"UPDATE {Q(name)} SET {Q(convertColumn)} = {Q(convertColumn)}");
            if (checkForeignKey != null && Query("SELECT parent FROM pragma_foreign_key_check($a)", name).FirstOrDefault() is { } broken)
                throw new TsqlException(547, $"The ALTER TABLE statement conflicted with the FOREIGN KEY constraint \"{checkForeignKey}\". The conflict occurred in database \"{CurrentDb}\", table \"dbo.{broken[0]}\".");
            NonQuery("RELEASE standin_alter");
        }
        catch (Exception e)
        {
            NonQuery("ROLLBACK TO standin_alter");
            NonQuery("RELEASE standin_alter");
            if (e is SqliteException s) throw Map(s, "ALTER TABLE " + name);
            throw;
        }
    }

    /// <summary>DROP TABLE: a table another table's foreign key refers to is not dropped.</summary>
    private void CheckDropTable(List<Token> tokens)
    {
        int at = tokens.Count > 4 && tokens[2].Is("IF") && tokens[3].Is("EXISTS") ? 4 : 2;
        foreach (var (s, e) in Rewriter.SplitArgs(tokens, at, tokens.Count))
        {
            var table = tokens[e - 1].Text;
            if (Query("SELECT 1 FROM main.sqlite_master m JOIN pragma_foreign_key_list(m.name) f WHERE m.type = 'table' AND f.\"table\" = $a COLLATE NOCASE AND m.name <> $a COLLATE NOCASE LIMIT 1", table).Count > 0)
                throw new TsqlException(3726, $"Could not drop object 'dbo.{table}' because it is referenced by a FOREIGN KEY constraint.");
        }
    }

    /// <summary>DROP INDEX ix ON t: SQLite names the index alone.</summary>
    private static List<Token> DropIndex(List<Token> tokens)
    {
        int on = Rewriter.FindTopLevel(tokens, 2, tokens.Count, "ON");
        return on < 0 ? tokens : tokens.Take(on).ToList();
    }
}
