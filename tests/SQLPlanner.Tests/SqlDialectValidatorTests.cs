/*
 * Table-driven checks of SqlDialectValidator.Validate, which returns an Ok flag and a Problem
 * message. Shared checks cover emptiness, balanced parentheses, literals and comments, the
 * statement kind and the statement count, and they apply to every engine. The remaining rows are
 * dialect rules chosen by the exact engine string. Rejections assert only that the message
 * contains the given fragment.
 */
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    public class SqlDialectValidatorTests
    {
        /// <summary>
        /// The ')' inside a literal does not count toward balancing. A lower-case "postgresql"
        /// still gets LIMIT refused, so it does not select the PostgreSQL rules. PostgreSQL treats
        /// a backslash in 'It\'s' as ordinary text, which leaves the literal open, while MySQL
        /// accepts the same text.
        /// </summary>
        [Theory]
        // shared checks, run before any engine rule
        [InlineData("  ", "SqlServer", "empty")]
        [InlineData("SELECT ')' FROM t WHERE (a = 1", "SqlServer", "unbalanced parentheses")]
        [InlineData("SELECT a FROM t) (", "SqlServer", "unbalanced parentheses")]
        [InlineData("SELECT 'abc FROM t", "SqlServer", "unterminated string literal")]
        [InlineData("SELECT 1 /* open", "SqlServer", "unclosed /* block comment")]
        [InlineData("UPDATE t SET a = 1", "SqlServer", "an UPDATE statement")]
        [InlineData("DELETE FROM t", "SqlServer", "a DELETE statement")]
        [InlineData("(SELECT 1)", "SqlServer", "does not begin with SELECT or WITH")]
        [InlineData("SELECT 1; SELECT 2", "SqlServer", "more than one statement")]
        // engine rules
        [InlineData("SELECT a FROM t LIMIT 5", "SqlServer", "LIMIT")]
        [InlineData("SELECT a FROM t LIMIT 5", "postgresql", "LIMIT")]   // engine name is case-sensitive
        [InlineData("SELECT `a` FROM t", "SqlServer", "backticks")]
        [InlineData("SELECT TOP 5 a FROM t", "PostgreSQL", "SELECT TOP")]
        [InlineData("SELECT a FROM t WITH (NOLOCK)", "MySQL", "NOLOCK")]
        [InlineData("SELECT a FROM [dbo].[t]", "PostgreSQL", "square brackets")]
        [InlineData("SELECT NVL(a, 0) FROM t", "MySQL", "NVL")]
        [InlineData("SELECT 1", "Oracle", "FROM DUAL")]
        [InlineData("SELECT a FROM t WHERE ROWNUM < 5 LIMIT 5", "Oracle", "LIMIT")]
        [InlineData(@"SELECT 'It\'s' FROM t", "PostgreSQL", "unterminated string literal")]
        public void Rejects(string sql, string engine, string reason)
        {
            // A rejection must set Ok to false and give a Problem that names the reason.
            var r = SqlDialectValidator.Validate(sql, engine);

            Assert.False(r.Ok);
            Assert.Contains(reason, r.Problem);
        }

        /// <summary>
        /// Repeated trailing semicolons still count as one statement. Words that appear only inside
        /// literals, -- comments or MySQL # comments are ignored. Bare words such as top and nvl
        /// are not the TOP n or NVL( forms, and a CTE is allowed to begin the query.
        /// </summary>
        [Theory]
        [InlineData("SELECT TOP (5) a FROM t;;", "SqlServer")]
        [InlineData("SELECT 'a::int; LIMIT 5' AS s -- LIMIT 1\nFROM t", "SqlServer")]   // literals and comments are blanked
        [InlineData("SELECT a FROM t LIMIT 5", "PostgreSQL")]
        [InlineData("SELECT top, nvl FROM t", "PostgreSQL")]                         // words, not TOP n / NVL(
        [InlineData("SELECT arr[1] FROM t", "PostgreSQL")]
        [InlineData(@"SELECT 'It\'s' FROM t # SELECT TOP 5", "MySQL")]
        [InlineData("WITH x AS (SELECT 1 AS n FROM DUAL) SELECT n FROM x", "Oracle")]
        public void Accepts(string sql, string engine)
        {
            var r = SqlDialectValidator.Validate(sql, engine);

            // Problem is passed as the failure message, so a wrong rejection shows its reason.
            Assert.True(r.Ok, r.Problem);
        }
    }
}
