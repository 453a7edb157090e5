/*
 * Checks SqlScriptSplitter, which cuts SQL Server scripts into batches at GO lines and Oracle
 * scripts into statements at semicolons or "/" lines. Text inside literals, quoted identifiers and
 * comments never splits. IsPlSqlBlock decides, from a statement's leading keywords, whether its
 * semicolons belong inside a block.
 */
using DatabaseManager.Core;
using Xunit;

namespace SQLPlanner.Tests
{
    public class SqlScriptSplitterTests
    {
        [Fact]
        public void SqlServer_SplitsOnlyOnStandaloneGoLines()
        {
            // Only a line that is just GO, optionally with a count and a trailing comment, is a
            // separator. GO inside a literal or a comment is not, and the empty batch between the
            // last two separators is dropped. Lines within a batch are rejoined with "\n" even
            // though the input uses "\r\n".
            var script = string.Join("\r\n",
                "CREATE TABLE t (id int)",
                "GO",
                "PRINT 'Go ahead'",
                "INSERT INTO t VALUES (1) -- go",
                "  go 2 -- run twice",
                "GO",
                "SELECT * FROM t");

            Assert.Equal(new[]
            {
                "CREATE TABLE t (id int)",
                "PRINT 'Go ahead'\nINSERT INTO t VALUES (1) -- go",
                "SELECT * FROM t",
            }, SqlScriptSplitter.SplitSqlServerBatches(script));
        }

        [Fact]
        public void Oracle_IgnoresSemicolonsInLiteralsIdentifiersAndComments()
        {
            // The ending semicolon is removed from each statement, and the trailing comment-only
            // line produces no statement.
            var script = string.Join("\n",
                "SELECT 'a;b' FROM dual;",
                "SELECT \"odd;col\" FROM t;",
                "SELECT 1 -- one; two",
                "FROM dual /* ; */;",
                "-- end; of script");

            Assert.Equal(new[]
            {
                "SELECT 'a;b' FROM dual",
                "SELECT \"odd;col\" FROM t",
                "SELECT 1 -- one; two\nFROM dual /* ; */",
            }, SqlScriptSplitter.SplitOracle(script));
        }

        [Fact]
        public void Oracle_PlSqlBlocksKeepSemicolonsUntilSlashLineOrEnd()
        {
            var proc = "CREATE OR REPLACE PROCEDURE p AS\nBEGIN\n  INSERT INTO t VALUES (1);\n  COMMIT;\nEND;";
            var anon = "-- half of ten\nDECLARE\n  x NUMBER := 10\n  / 2;\nBEGIN\n  NULL;\nEND;";
            // A line holding only "/" (surrounding spaces allowed) ends a PL/SQL block, so "  /
            // 2;" inside the DECLARE is division. The last block ends at the end of the script
            // with its semicolons kept, and a block's leading comment stays with it.
            var script = proc + "\n/\n" + anon + "\n  /  \nSELECT 1 FROM dual;\nBEGIN p; END;";

            Assert.Equal(new[] { proc, anon, "SELECT 1 FROM dual", "BEGIN p; END;" },
                SqlScriptSplitter.SplitOracle(script));
        }

        [Theory]
        [InlineData("begin null; end;", true)]
        [InlineData("/* header */ DECLARE n NUMBER;", true)]
        [InlineData("CREATE OR REPLACE EDITIONABLE PACKAGE BODY pkg AS", true)]
        [InlineData("CREATE NONEDITIONABLE TRIGGER trg BEFORE INSERT ON t", true)]
        [InlineData("CREATE OR REPLACE VIEW v AS SELECT 1 x FROM dual", false)]
        [InlineData("SELECT 1 FROM dual", false)]
        [InlineData("-- only a comment", false)]
        public void IsPlSqlBlock_DecidesByLeadingKeywords(string statement, bool expected)
        {
            // Leading comments are skipped and the EDITIONABLE and NONEDITIONABLE modifiers are
            // allowed, while CREATE VIEW and plain SELECT are not blocks.
            Assert.Equal(expected, SqlScriptSplitter.IsPlSqlBlock(statement));
        }
    }
}
