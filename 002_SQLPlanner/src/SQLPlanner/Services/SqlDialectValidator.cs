namespace SQLPlanner.Services;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Validates that a candidate rewrite is COMPLETE and DIALECT-CLEAN for the selected engine, and
/// rejects T-SQL spellings such as TOP or NOLOCK that are wrong for a different database.
/// </summary>
/// <remarks>
/// This is a QUERY dialect checker, not a full SQL parser: it works on tokens (after stripping
/// string literals and comments) and pattern-matches the constructs that differ between the
/// engines. The interesting failures are not "grammatically wrong" but "grammatically valid yet
/// the wrong dialect", which only a dialect-aware checker can see.
/// </remarks>
public static class SqlDialectValidator
{
    /// <summary>Validates <paramref name="sql"/> for <paramref name="engine"/> ("PostgreSQL", "MySQL", "Oracle"; anything else is SQL Server).</summary>
    public static Result Validate(string sql, string engine)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return Result.Fail("The statement was empty.");

        // Literals and comments are blanked first, so a keyword, ';' or '::' inside a string or
        // comment never trips a later check. A lexing error wins over every other reason.
        var (code, lexError) = StripLiteralsAndComments(sql, engine);
        if (lexError.Length > 0)
            return Result.Fail(lexError);

        // Unbalanced parentheses mean the statement cannot parse.
        if (!AreBracketsBalanced(code))
            return Result.Fail("The statement has unbalanced parentheses, so it would not parse.");

        // The leading keyword: the rewrite must actually be a query, not a statement that
        // merely contains the word SELECT.
        var leading = Regex.Match(code.TrimStart(), @"^\s*([A-Za-z]+)").Groups[1].Value.ToUpperInvariant();
        bool dataChanging = leading is "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "CREATE"
                                    or "ALTER" or "DROP" or "TRUNCATE" or "GRANT" or "REVOKE"
                                    or "EXEC" or "EXECUTE";
        // The listed keywords start with a vowel and take "an": "an UPDATE statement", but "a
        // DELETE statement".
        if (dataChanging)
            return Result.Fail($"It is {(leading is "INSERT" or "UPDATE" or "ALTER" or "EXEC" or "EXECUTE" ? "an" : "a")} {leading} " +
                               "statement, not a query - a rewrite must return the same rows as the original SELECT.");
        // An empty keyword also fails here, as in a statement that opens with '(' rather than a
        // word.
        if (leading != "SELECT" && leading != "WITH")
            return Result.Fail("It does not begin with SELECT or WITH, so it is not a query rewrite.");

        // More than one statement separated by ';'.
        string trimmed = code.TrimEnd().TrimEnd(';');
        // Trailing semicolons are dropped first, so "SELECT 1;;" passes. Any ';' left over
        // separates two statements.
        if (trimmed.Contains(';'))
            return Result.Fail("It contains more than one statement; a rewrite must be a single query.");

        // The engine name must match exactly and is case-sensitive; "postgresql" is checked as SQL
        // Server.
        return engine switch
        {
            "PostgreSQL"    => ValidatePostgres(code),
            "MySQL"         => ValidateMySql(code),
            "Oracle"        => ValidateOracle(code),
            _               => ValidateSqlServer(code),
        };
    }

    // Rejects spellings from the other engines: LIMIT, FROM DUAL, ROWNUM, NVL/IFNULL, SYSDATE,
    // backtick quoting and the '::' cast.
    private static Result ValidateSqlServer(string code)
    {
        if (HasWord(code, "LIMIT"))
            return Result.Fail("It uses LIMIT, which SQL Server does not support - TOP (n) or OFFSET/FETCH is required.");
        if (Regex.IsMatch(code, @"\bFROM\s+DUAL\b", RegexOptions.IgnoreCase))
            return Result.Fail("It selects FROM DUAL, which is Oracle-only syntax.");
        if (HasWord(code, "ROWNUM"))
            return Result.Fail("It uses ROWNUM, which is Oracle-only.");
        if (HasFunc(code, "NVL") || HasFunc(code, "IFNULL"))
            return Result.Fail("It uses NVL/IFNULL; SQL Server spells that ISNULL (or COALESCE).");
        if (HasWord(code, "SYSDATE"))
            return Result.Fail("It uses SYSDATE, which is Oracle-only; SQL Server uses GETDATE() or SYSDATETIME().");
        // Stripping leaves a `` placeholder for every backtick-quoted name, so this check still
        // sees backtick quoting even though the name itself is gone.
        if (code.Contains('`'))
            return Result.Fail("It quotes identifiers with backticks, which is MySQL-only syntax.");
        if (code.Contains("::"))
            return Result.Fail("It uses the :: cast operator, which is PostgreSQL-only syntax.");
        return Result.Pass();
    }

    private static Result ValidatePostgres(string code)
    {
        // TOP must be followed by a digit or '(' to count, so a column named top does not match.
        if (HasSelectTop(code))
            return Result.Fail("It uses SELECT TOP, which PostgreSQL does not support - LIMIT is required.");
        if (HasNoLock(code))
            return Result.Fail("It uses WITH (NOLOCK), which is SQL Server-only syntax.");
        if (HasFunc(code, "ISNULL") || HasFunc(code, "NVL") || HasFunc(code, "IFNULL"))
            return Result.Fail("It uses ISNULL/NVL/IFNULL; PostgreSQL spells that COALESCE.");
        if (HasFunc(code, "GETDATE") || HasWord(code, "SYSDATE"))
            return Result.Fail("It uses GETDATE()/SYSDATE; PostgreSQL uses NOW() or CURRENT_TIMESTAMP.");
        if (HasWord(code, "ROWNUM"))
            return Result.Fail("It uses ROWNUM, which is Oracle-only.");
        if (Regex.IsMatch(code, @"\bFROM\s+DUAL\b", RegexOptions.IgnoreCase))
            return Result.Fail("It selects FROM DUAL, which is Oracle-only syntax.");
        if (code.Contains('`'))
            return Result.Fail("It quotes identifiers with backticks, which is MySQL-only syntax.");
        // This matches only [name].[ or a bracketed name after FROM, JOIN, UPDATE or INTO whose
        // first character is a letter or '_'. A subscript such as arr[1] is not matched.
        if (HasTSqlBracketQuoting(code))
            return Result.Fail("It quotes identifiers with [square brackets], which is SQL Server-only syntax.");
        return Result.Pass();
    }

    private static Result ValidateMySql(string code)
    {
        if (HasSelectTop(code))
            return Result.Fail("It uses SELECT TOP, which MySQL does not support - LIMIT is required.");
        if (HasNoLock(code))
            return Result.Fail("It uses WITH (NOLOCK), which is SQL Server-only syntax.");
        if (HasFunc(code, "NVL"))
            return Result.Fail("It uses NVL; MySQL spells that IFNULL (or COALESCE).");
        if (HasFunc(code, "GETDATE") || HasWord(code, "SYSDATE"))
            return Result.Fail("It uses GETDATE()/SYSDATE; MySQL uses NOW() or CURRENT_TIMESTAMP.");
        if (HasWord(code, "ROWNUM"))
            return Result.Fail("It uses ROWNUM, which is Oracle-only.");
        if (code.Contains("::"))
            return Result.Fail("It uses the :: cast operator, which is PostgreSQL-only syntax.");
        if (HasTSqlBracketQuoting(code))
            return Result.Fail("It quotes identifiers with [square brackets], which is SQL Server-only syntax.");
        return Result.Pass();
    }

    private static Result ValidateOracle(string code)
    {
        if (HasSelectTop(code))
            return Result.Fail("It uses SELECT TOP, which Oracle does not support - ROWNUM or FETCH FIRST is required.");
        if (HasWord(code, "LIMIT"))
            return Result.Fail("It uses LIMIT, which Oracle does not support - ROWNUM or FETCH FIRST is required.");
        if (HasNoLock(code))
            return Result.Fail("It uses WITH (NOLOCK), which is SQL Server-only syntax.");
        if (HasFunc(code, "ISNULL") || HasFunc(code, "IFNULL"))
            return Result.Fail("It uses ISNULL/IFNULL; Oracle spells that NVL (or COALESCE).");
        if (HasFunc(code, "GETDATE"))
            return Result.Fail("It uses GETDATE(); Oracle uses SYSDATE or CURRENT_TIMESTAMP.");
        if (code.Contains('`'))
            return Result.Fail("It quotes identifiers with backticks, which is MySQL-only syntax.");
        if (code.Contains("::"))
            return Result.Fail("It uses the :: cast operator, which is PostgreSQL-only syntax.");
        if (HasTSqlBracketQuoting(code))
            return Result.Fail("It quotes identifiers with [square brackets], which is SQL Server-only syntax.");
        // An Oracle SELECT without FROM must end in FROM DUAL.
        if (Regex.IsMatch(code, @"^\s*SELECT\b", RegexOptions.IgnoreCase) && !HasWord(code, "FROM"))
            return Result.Fail("A SELECT with no FROM clause needs FROM DUAL in Oracle.");
        // FROM anywhere counts, including inside a subquery, so an outer SELECT with no FROM can
        // still pass.
        return Result.Pass();
    }

    // --- token helpers (literals and comments already removed) ---------------------------------

    private static bool HasSelectTop(string code) =>
        Regex.IsMatch(code, @"\bSELECT\s+(DISTINCT\s+|ALL\s+)?TOP\s*[(\d]", RegexOptions.IgnoreCase);

    /// <summary>
    /// NOLOCK matches as a bare word anywhere, not only inside WITH (...).
    /// </summary>
    private static bool HasNoLock(string code) => Regex.IsMatch(code, @"\bNOLOCK\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// The name must be followed by '(' after optional spaces, so a column called NVL does not
    /// match.
    /// </summary>
    private static bool HasFunc(string code, string name) =>
        Regex.IsMatch(code, @"\b" + Regex.Escape(name) + @"\s*\(", RegexOptions.IgnoreCase);

    /// <summary>
    /// Word boundaries treat '_' as a word character, so LIMIT matches neither LIMITS nor MY_LIMIT.
    /// </summary>
    private static bool HasWord(string code, string word) =>
        Regex.IsMatch(code, @"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase);

    /// <summary>True when a [bracketed] identifier appears - T-SQL quoting that the other engines reject.</summary>
    private static bool HasTSqlBracketQuoting(string code) =>
        Regex.IsMatch(code, @"\[[A-Za-z_][\w ]*\]\s*\.\s*\[", RegexOptions.IgnoreCase)
        || Regex.IsMatch(code, @"\b(FROM|JOIN|UPDATE|INTO)\s+\[[A-Za-z_][\w ]*\]", RegexOptions.IgnoreCase);

    /// <summary>
    /// Only parentheses are counted. Depth may never go negative, so ")(" fails even though the
    /// counts match.
    /// </summary>
    private static bool AreBracketsBalanced(string code)
    {
        int depth = 0;
        foreach (char c in code)
        {
            if (c == '(') depth++;
            else if (c == ')' && --depth < 0) return false;
        }
        return depth == 0;
    }

    /// <summary>
    /// Blanks out string literals, quoted identifiers and comments so that a keyword such as TOP
    /// inside a comment or a string does not trip the dialect checks. MySQL also treats backslash as
    /// an escape inside a string, handled here so an escaped quote does not end the literal early.
    /// </summary>
    private static (string code, string error) StripLiteralsAndComments(string sql, string engine)
    {
        var sb = new StringBuilder(sql.Length);
        // '#' comments and backslash escapes apply only when the engine is exactly "MySQL".
        bool backslashEscapes = engine == "MySQL";
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            // Each comment becomes one space so the words on either side do not merge:
            // "SELECT--x\n1" becomes "SELECT \n1". The loop stops on the '\n', which the next pass
            // copies.
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')          // -- line comment
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                sb.Append(' ');
            }
            else if (engine == "MySQL" && c == '#')                            // # line comment (MySQL only)
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                sb.Append(' ');
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')      // /* block comment */
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) return ("", "The statement has an unclosed /* block comment, so it is incomplete.");
                i = end + 2;
                sb.Append(' ');
            }
            else if (c == '\'')                                               // 'string literal'
            {
                i++;
                bool closed = false;
                while (i < sql.Length)
                {
                    // A backslash is only an escape in MySQL, where 'It\'s' is one literal. A
                    // backslash as the last character is not skipped, so the literal still counts
                    // as unterminated.
                    if (backslashEscapes && sql[i] == '\\' && i + 1 < sql.Length) { i += 2; continue; }
                    if (sql[i] == '\'')
                    {
                        // A doubled quote stays inside the literal: 'it''s' is one literal, not
                        // two.
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { i += 2; continue; }   // doubled quote
                        i++; closed = true; break;
                    }
                    i++;
                }
                if (!closed) return ("", "The statement has an unterminated string literal, so it is incomplete.");
                // The literal becomes a spaced empty pair, so it stays a separate token and its
                // contents (TOP, ';', '::') disappear.
                sb.Append(" '' ");
            }
            else if (c == '"')                                                // "identifier" (kept cheap - dialects use "" inside)
            {
                i++;
                bool closed = false;
                while (i < sql.Length)
                {
                    if (backslashEscapes && sql[i] == '\\' && i + 1 < sql.Length) { i += 2; continue; }
                    if (sql[i] == '"')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '"') { i += 2; continue; }
                        i++; closed = true; break;
                    }
                    i++;
                }
                if (!closed) return ("", "The statement has an unterminated double-quoted name, so it is incomplete.");
                sb.Append(" \"\" ");
            }
            else if (c == '`')                                                // `identifier` (MySQL)
            {
                // A backtick name has no escape handling; it ends at the next backtick.
                int end = sql.IndexOf('`', i + 1);
                if (end < 0) return ("", "The statement has an unterminated `quoted` name, so it is incomplete.");
                sb.Append("``");
                i = end + 1;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        // An empty error string means success; the caller tests its length.
        return (sb.ToString(), "");
    }

    /// <summary>The outcome of a validation pass.</summary>
    /// <param name="Ok">True when the statement is complete and correct for the engine.</param>
    /// <param name="Problem">Reason for rejection; empty when <see cref="Ok"/> is true.</param>
    public readonly record struct Result(bool Ok, string Problem)
    {
        /// <summary>A passing result.</summary>
        public static Result Pass() => new(true, "");

        /// <summary>A failing result with a reason.</summary>
        public static Result Fail(string why) => new(false, why);
    }
}
