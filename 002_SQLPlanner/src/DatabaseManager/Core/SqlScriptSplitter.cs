using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DatabaseManager.Core
{
    /// <summary>
    /// Splits a script into individually executable statements for engines whose
    /// client APIs accept one statement per call (SQL Server batches delimited by
    /// GO lines, and Oracle statements delimited by top-level semicolons or a
    /// slash on its own line).
    /// </summary>
    public static class SqlScriptSplitter
    {
        /// <summary>
        /// Splits a SQL Server script on GO lines, the way SSMS and sqlcmd do.
        /// GO is recognised only as its own line (with an optional repeat count
        /// and trailing comment), so text such as PRINT 'Go ahead' or a value
        /// merely containing "go" is left untouched.
        /// </summary>
        public static List<string> SplitSqlServerBatches(string script)
        {
            var batches = new List<string>();
            if (string.IsNullOrEmpty(script)) return batches;

            var current = new StringBuilder();
            // A repeat count is accepted on a GO line, but the batch is still added once.
            var goLine = new Regex(@"^\s*GO(\s+\d+)?\s*(--.*)?$", RegexOptions.IgnoreCase);

            foreach (var line in script.Replace("\r\n", "\n").Split('\n'))
            {
                if (goLine.IsMatch(line))
                {
                    var b = current.ToString().Trim();
                    // Consecutive GO lines yield no empty batches.
                    if (b.Length > 0) batches.Add(b);
                    current.Length = 0;
                    continue;
                }
                current.Append(line).Append('\n');
            }

            var last = current.ToString().Trim();
            if (last.Length > 0) batches.Add(last);
            return batches;
        }

        /// <summary>
        /// Splits an Oracle worksheet script.
        ///
        /// Oracle's OCI accepts exactly one statement per execute call and rejects
        /// a trailing semicolon, so a script must be divided here. The splitter
        /// follows SQL*Plus rules: a semicolon ends a statement, a line holding a
        /// lone slash ends a block (PL/SQL or CREATE compilation units), while
        /// semicolons and slashes inside string literals, quoted identifiers and
        /// comments are ignored. PL/SQL blocks keep their internal semicolons and
        /// end at a slash line or at the end of the script.
        /// </summary>
        public static List<string> SplitOracle(string sql)
        {
            var statements = new List<string>();
            if (string.IsNullOrEmpty(sql)) return statements;

            var buffer = new StringBuilder();
            int i = 0, n = sql.Length;

            while (i < n)
            {
                char c = sql[i];
                char next = (i + 1 < n) ? sql[i + 1] : '\0';

                // Quoted string literal — copy verbatim; '' is an escaped quote.
                if (c == '\'')
                {
                    // '' inside a literal is skipped as one escaped quote. An unterminated literal
                    // runs to the end of the script and is copied whole, so no later semicolon
                    // splits.
                    int j = i + 1;
                    while (j < n)
                    {
                        if (sql[j] == '\'' && j + 1 < n && sql[j + 1] == '\'') { j += 2; continue; }
                        if (sql[j] == '\'') { j++; break; }
                        j++;
                    }
                    buffer.Append(sql, i, Math.Min(j, n) - i);
                    i = j;
                    continue;
                }

                // Quoted identifier — copy verbatim up to the closing quote.
                if (c == '"')
                {
                    int j = i + 1;
                    while (j < n && sql[j] != '"') j++;
                    if (j < n) j++;
                    buffer.Append(sql, i, Math.Min(j, n) - i);
                    i = j;
                    continue;
                }

                // Line comment
                if (c == '-' && next == '-')
                {
                    // The newline is copied with the comment, so a semicolon inside the comment
                    // never splits.
                    int j = sql.IndexOf('\n', i);
                    if (j < 0) j = n; else j += 1;
                    buffer.Append(sql, i, j - i);
                    i = j;
                    continue;
                }

                // Block comment
                if (c == '/' && next == '*')
                {
                    // An unterminated block comment swallows the rest of the script.
                    int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    j = (j < 0) ? n : j + 2;
                    buffer.Append(sql, i, j - i);
                    i = j;
                    continue;
                }

                // A slash alone on a line terminates a CREATE OR REPLACE PROCEDURE / PL/SQL block.
                if (c == '/' && AtLineStart(sql, i) && RestOfLineBlank(sql, i + 1))
                {
                    Flush(statements, buffer, atEnd: true);
                    int j = sql.IndexOf('\n', i);
                    i = (j < 0) ? n : j + 1;
                    continue;
                }

                // Semicolon — but inside a PL/SQL block it is a statement terminator,
                // not a batch terminator.
                if (c == ';')
                {
                    // The buffer's leading keyword decides this. Once a statement starts as a
                    // PL/SQL block, its semicolons are kept until a slash line or the end of the
                    // script. An ordinary statement's semicolon is dropped, since OCI rejects it.
                    if (IsPlSqlBlock(buffer.ToString()))
                    {
                        buffer.Append(c);
                        i++;
                        continue;
                    }
                    Flush(statements, buffer, atEnd: false);
                    i++;
                    continue;
                }

                buffer.Append(c);
                i++;
            }

            Flush(statements, buffer, atEnd: true);
            return statements;
        }

        public static bool IsPlSqlBlock(string stmt)
        {
            // Leading comments are skipped, so "-- note\nBEGIN ..." still counts as a block.
            string t = StripLeading(stmt);
            if (t.Length == 0) return false;
            if (StartsWithWord(t, "DECLARE") || StartsWithWord(t, "BEGIN")) return true;
            if (StartsWithWord(t, "CREATE"))
            {
                string rest = SkipWord(t, "CREATE");
                rest = StripLeading(rest);
                if (StartsWithWord(rest, "OR"))
                {
                    rest = StripLeading(SkipWord(rest, "OR"));
                    if (StartsWithWord(rest, "REPLACE")) rest = StripLeading(SkipWord(rest, "REPLACE"));
                }
                if (StartsWithWord(rest, "EDITIONABLE")) rest = StripLeading(SkipWord(rest, "EDITIONABLE"));
                if (StartsWithWord(rest, "NONEDITIONABLE")) rest = StripLeading(SkipWord(rest, "NONEDITIONABLE"));

                // The word test also matches PACKAGE BODY and TYPE BODY. Other CREATE forms
                // (TABLE, VIEW) return false and split on semicolons.
                return StartsWithWord(rest, "PROCEDURE") || StartsWithWord(rest, "FUNCTION")
                    || StartsWithWord(rest, "PACKAGE") || StartsWithWord(rest, "TRIGGER")
                    || StartsWithWord(rest, "TYPE");
            }
            return false;
        }

        private static void Flush(List<string> outp, StringBuilder buf, bool atEnd)
        {
            string stmt = buf.ToString().Trim();
            buf.Length = 0;
            if (stmt.Length == 0) return;
            // Chunks holding only comments, such as a trailing "-- end", are dropped.
            if (IsOnlyComments(stmt)) return;
            outp.Add(stmt);
        }

        /// <summary>
        /// True when only spaces, tabs or \r precede i on its line, or when i is at the start of
        /// the string.
        /// </summary>
        private static bool AtLineStart(string s, int i)
        {
            for (int p = i - 1; p >= 0; p--)
            {
                if (s[p] == '\n') return true;
                if (s[p] != ' ' && s[p] != '\t' && s[p] != '\r') return false;
            }
            return true;
        }

        /// <summary>
        /// The end of the string counts as the end of the line, so a final "/" with no newline
        /// still terminates.
        /// </summary>
        private static bool RestOfLineBlank(string s, int i)
        {
            for (int p = i; p < s.Length; p++)
            {
                if (s[p] == '\n') return true;
                if (s[p] != ' ' && s[p] != '\t' && s[p] != '\r') return false;
            }
            return true;
        }

        /// <summary>
        /// An unterminated leading comment leaves nothing, so the result is "".
        /// </summary>
        private static string StripLeading(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i])) { i++; continue; }
                if (s[i] == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    int nl = s.IndexOf('\n', i);
                    if (nl < 0) return "";
                    i = nl + 1;
                    continue;
                }
                if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int nl = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (nl < 0) return "";
                    i = nl + 2;
                    continue;
                }
                break;
            }
            return (i < s.Length) ? s.Substring(i) : "";
        }

        private static bool IsOnlyComments(string s)
        {
            return StripLeading(s).Length == 0;
        }

        private static bool StartsWithWord(string s, string word)
        {
            if (s.Length < word.Length) return false;
            if (string.Compare(s, 0, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (s.Length == word.Length) return true;
            char nx = s[word.Length];
            // _, $ and # count as identifier characters, so "BEGIN_X" or "BEGIN$" is not the
            // keyword.
            return !char.IsLetterOrDigit(nx) && nx != '_' && nx != '$' && nx != '#';
        }

        private static string SkipWord(string s, string word)
        {
            // Callers check StartsWithWord first; this only drops the word's length in characters.
            if (s.Length < word.Length) return "";
            return s.Substring(word.Length);
        }
    }
}
