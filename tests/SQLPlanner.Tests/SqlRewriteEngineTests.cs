/*
 * Checks SqlRewriteEngine.Analyze, which returns rewritten alternates, advisories with Ids and a
 * Declined reason that is empty when a rewrite was made. Alternates are compared as exact SQL text
 * and carry a BusinessLogicPreserved flag, an IndexHintColumn and a GainPct. Some shapes are
 * declined when a rewrite could change results or does not fit the engine.
 */
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    public class SqlRewriteEngineTests
    {
        [Fact]
        public void NotIn_BecomesNotExists_WithTheOuterColumnQualified_AndIsNotClaimedEquivalent()
        {
            // The unqualified outer Id is qualified with the alias c, and the inner column with
            // the table name Orders. The subquery's own WHERE is wrapped in parentheses and joined
            // with AND.
            var r = SqlRewriteEngine.Analyze("SELECT c.Name FROM dbo.Customers c WHERE Id NOT IN (SELECT CustomerId FROM dbo.Orders WHERE Status = 1)", "SqlServer");

            var alt = Assert.Single(r.Alternates);
            Assert.Equal("SELECT c.Name FROM dbo.Customers c WHERE NOT EXISTS (SELECT 1 FROM dbo.Orders WHERE Orders.CustomerId = c.Id AND (Status = 1))", alt.Sql);
            // The rewrite is still offered even though it is not marked as preserving results.
            Assert.False(alt.BusinessLogicPreserved);   // NULLs make NOT IN and NOT EXISTS differ
            Assert.Equal("Orders.CustomerId", alt.IndexHintColumn);
            Assert.Contains(r.Advisories, a => a.Id == "NOT-IN");
            Assert.Equal("", r.Declined);
        }

        /// <summary>
        /// Each engine gets its own date literal form: 'yyyymmdd' for SQL Server and 'yyyy-mm-dd'
        /// for MySQL.
        /// </summary>
        [Theory]
        [InlineData("SqlServer", "SELECT o.Id FROM dbo.Orders o WHERE (o.OrderDate >= '20240101' AND o.OrderDate < '20250101')")]
        [InlineData("MySQL", "SELECT o.Id FROM dbo.Orders o WHERE (o.OrderDate >= '2024-01-01' AND o.OrderDate < '2025-01-01')")]
        public void YearFilter_BecomesAHalfOpenRange(string engine, string expected)
        {
            var alt = Assert.Single(SqlRewriteEngine.Analyze("SELECT o.Id FROM dbo.Orders o WHERE YEAR(o.OrderDate) = 2024", engine).Alternates);

            Assert.Equal(expected, alt.Sql);
            // The range from 2024-01-01 up to but not including 2025-01-01 holds exactly the rows
            // where YEAR is 2024, so this rewrite is marked as preserving results.
            Assert.True(alt.BusinessLogicPreserved);
        }

        [Fact]
        public void Advisories_PassArithmeticAndRowSourceFunctions_AndFindADeleteAfterAnotherStatement()
        {
            // Plain arithmetic raises no advisory, a function used as a FROM row source is not a
            // scalar UDF, and a DELETE after an earlier statement is still found.
            Assert.Empty(SqlRewriteEngine.Analyze("SET @n = @n + 1", "SqlServer").Advisories);
            Assert.DoesNotContain(SqlRewriteEngine.Analyze("SELECT o.Id FROM dbo.fn_GetOrders(@c) o", "SqlServer").Advisories, a => a.Id == "SCALAR-UDF");
            Assert.Contains(SqlRewriteEngine.Analyze("SELECT 1; DELETE FROM dbo.Orders", "SqlServer").Advisories, a => a.Id == "UPDATE-NO-WHERE");
        }

        [Fact]
        public void CountExistenceTest_BecomesExists()

        {
            var alt = Assert.Single(SqlRewriteEngine.Analyze("IF (SELECT COUNT(*) FROM dbo.Orders WHERE Status = 1) > 0 PRINT 'open'", "SqlServer").Alternates);

            // A COUNT(*) > 0 test becomes EXISTS over SELECT 1 with the same WHERE clause, and the
            // rest of the IF stays as it was.
            Assert.Equal("IF EXISTS (SELECT 1 FROM dbo.Orders WHERE Status = 1) PRINT 'open'", alt.Sql);
        }

        [Fact]
        public void RepeatedXmlConvert_IsDoneOnceInACrossApply()
        {
            var alt = Assert.Single(SqlRewriteEngine.Analyze(
                "SELECT CONVERT(XML, d.Payload).value('(/a/@x)[1]','int') AS x, CONVERT(XML, d.Payload).value('(/a/@y)[1]','int') AS y FROM dbo.Docs d WHERE d.Id > 5",
                "SqlServer").Alternates);

            // Both CONVERT(XML, d.Payload) calls become xmlsrc.x, and a single CROSS APPLY is
            // placed after the FROM source and before the WHERE.
            Assert.Equal("SELECT xmlsrc.x.value('(/a/@x)[1]','int') AS x, xmlsrc.x.value('(/a/@y)[1]','int') AS y FROM dbo.Docs d " +
                         "CROSS APPLY (SELECT CONVERT(XML, d.Payload) AS x) AS xmlsrc WHERE d.Id > 5", alt.Sql);
            Assert.Equal(50, alt.GainPct);
        }

        [Theory]
        [InlineData("SqlServer", "SELECT o.OrderId, o.Total FROM dbo.Orders o WHERE o.CustomerId = @id")]
        // the shapes only appear inside a comment and a literal
        [InlineData("SqlServer", "-- WHERE Id NOT IN (SELECT x FROM t)\nSELECT a FROM t WHERE b = 'YEAR(d) = 2024'")]
        // an unqualified column could bind to the inner table of the same name
        [InlineData("SqlServer", "SELECT Id FROM Orders WHERE Id NOT IN (SELECT Id FROM Orders WHERE Status = 2)")]
        // YEAR() is not PostgreSQL's, and IF/CROSS APPLY are SQL Server's only
        [InlineData("PostgreSQL", "SELECT id FROM orders WHERE YEAR(created) = 2024")]
        public void StatementsWithoutASafeRewrite_AreLeftAlone(string engine, string sql)
        {
            var r = SqlRewriteEngine.Analyze(sql, engine);

            Assert.Empty(r.Alternates);
            // A declined statement has no alternates and must give a non-empty reason.
            Assert.NotEqual("", r.Declined);
        }
    }
}
