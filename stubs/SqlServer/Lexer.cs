// Stand-in for SQL Server: a T-SQL tokenizer (enough for the statements the product sends).
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Turns T-SQL text into tokens for the parser, and Render joins tokens back into SQLite text, with
/// identifiers double-quoted, strings re-escaped and 0x literals written as X'..' blobs.
/// </summary>
public enum Tk { Word, QuotedIdent, Number, String, Variable, Temp, Op, LParen, RParen, Comma, Dot, Semicolon, Binary }

public sealed class Token
{
    public Tk Kind;
    public string Text;        // source text (identifiers unquoted for QuotedIdent)
    public bool Unicode;       // N'...'
    public Token(Tk k, string t) { Kind = k; Text = t; }
    public bool Is(string word) => (Kind == Tk.Word) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == Tk.Op && Text == op;
    public string Upper => Text.ToUpperInvariant();
    public override string ToString() => Text;
}

public static class Lexer
{
    public static List<Token> Lex(string sql)
    {
        var list = new List<Token>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (i < n && depth > 0);
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { var t = ReadString(sql, ref i, 1); t.Unicode = true; list.Add(t); continue; }
            if (c == '\'') { list.Add(ReadString(sql, ref i, 0)); continue; }
            if (c == '[')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (sql[i] == ']') { if (i + 1 < n && sql[i + 1] == ']') { sb.Append(']'); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                list.Add(new Token(Tk.QuotedIdent, sb.ToString())); continue;
            }
            if (c == '"')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (sql[i] == '"') { if (i + 1 < n && sql[i + 1] == '"') { sb.Append('"'); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                list.Add(new Token(Tk.QuotedIdent, sb.ToString())); continue;
            }
            if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
            {
                int s = i; i += 2; while (i < n && Uri.IsHexDigit(sql[i])) i++;
                list.Add(new Token(Tk.Binary, sql[s..i])); continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int s = i;
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
                list.Add(new Token(Tk.Number, sql[s..i])); continue;
            }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                int s = i; i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                var text = sql[s..i];
                list.Add(new Token(c == '@' ? Tk.Variable : c == '#' ? Tk.Temp : Tk.Word, text)); continue;
            }
            switch (c)
            {
                case '(': list.Add(new Token(Tk.LParen, "(")); i++; continue;
                case ')': list.Add(new Token(Tk.RParen, ")")); i++; continue;
                case ',': list.Add(new Token(Tk.Comma, ",")); i++; continue;
                case '.': list.Add(new Token(Tk.Dot, ".")); i++; continue;
                case ';': list.Add(new Token(Tk.Semicolon, ";")); i++; continue;
            }
            string two = i + 1 < n ? sql.Substring(i, 2) : "";
            // Only these pairs form one operator, so %=, &=, |= and ^=, which T-SQL accepts as
            // compound assignments, come out as two single-character Op tokens.
            if (two is "<=" or ">=" or "<>" or "!=" or "+=" or "-=" or "*=" or "/=" or "!<" or "!>" or "||")
            { list.Add(new Token(Tk.Op, two)); i += 2; continue; }
            list.Add(new Token(Tk.Op, c.ToString())); i++;
        }
        return list;
    }

    /// <summary>
    /// An unclosed string or N'' literal simply ends at the end of the text here, where SQL Server
    /// raises an unclosed quotation mark error.
    /// </summary>
    private static Token ReadString(string sql, ref int i, int prefix)
    {
        var sb = new StringBuilder();
        i += prefix + 1;
        while (i < sql.Length)
        {
            if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
            sb.Append(sql[i++]);
        }
        return new Token(Tk.String, sb.ToString());
    }

    /// <summary>Text of tokens, re-joined for SQLite (identifiers double-quoted, strings single-quoted).</summary>
    public static string Render(IEnumerable<Token> tokens)
    {
        var sb = new StringBuilder();
        Token prev = null;
        foreach (var t in tokens)
        {
            if (prev != null && NeedsSpace(prev, t)) sb.Append(' ');
            switch (t.Kind)
            {
                case Tk.QuotedIdent: sb.Append('"').Append(t.Text.Replace("\"", "\"\"")).Append('"'); break;
                case Tk.Temp: sb.Append('"').Append(t.Text).Append('"'); break;
                case Tk.String: sb.Append('\'').Append(t.Text.Replace("'", "''")).Append('\''); break;
                case Tk.Binary: sb.Append("X'").Append(t.Text.Length > 2 ? t.Text[2..] : "").Append('\''); break;
                default: sb.Append(t.Text); break;
            }
            prev = t;
        }
        return sb.ToString();
    }

    private static bool NeedsSpace(Token a, Token b)
    {
        if (b.Kind is Tk.RParen or Tk.Comma or Tk.Dot or Tk.Semicolon) return false;
        if (a.Kind is Tk.LParen or Tk.Dot) return false;
        if (b.Kind == Tk.LParen && (a.Kind == Tk.Word || a.Kind == Tk.QuotedIdent)) return false;
        return true;
    }
}
