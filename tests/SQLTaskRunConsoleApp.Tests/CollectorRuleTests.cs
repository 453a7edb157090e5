/*
 * Checks the pure rules the collectors rest on by calling them by name through Hidden.Call with
 * plain inputs, with no database involved. The rules covered are which statements can be explained
 * and why others are refused, how query text is folded and hashed, and how wait events and agent
 * job names are sorted into categories. Also covered are how agent run times become seconds, how a
 * PostgreSQL connection string is built, and what the plan analyzer finds in a SQL Server plan.
 */
using System;
using System.Collections.Generic;
using SQLTaskRunConsoleApp.Collector;
using SQLTaskRunConsoleApp.Shared;
using Xunit;

namespace SQLTaskRunConsoleApp.Tests
{
    /// <summary>The rules the wait, plan and job-history collectors rest on.</summary>
    public class CollectorRuleTests
    {
        [Theory]
        [InlineData("SELECT 1", true)]
        [InlineData("  with x as (select 1) select * from x", true)]
        [InlineData("SELECT 1;", true)]
        [InlineData("SELECT 1; SELECT 2", false)]
        [InlineData("SET search_path = x", false)]
        [InlineData("-- c\nSELECT 1", false)]
        [InlineData("", false)]
        public void OnlyASingleQueryOrDmlIsExplained(string sql, bool explainable)
        {
            Assert.Equal(explainable, Hidden.Call<bool>(typeof(PlanCaptureCollector), "IsExplainable", sql));
        }

        [Fact]
        public void RefusalsSayWhy()
        {
            // Each refusal reason starts with a fixed word for its kind: a second statement, a DO
            // block, or a SHOW.
            Assert.StartsWith("Multi-statement", Hidden.Call<string>(typeof(PlanCaptureCollector), "NotExplainableReason", "SELECT 1; SELECT 2"));
            Assert.StartsWith("Anonymous PL/pgSQL", Hidden.Call<string>(typeof(PlanCaptureCollector), "NotExplainableReason", "DO $$ BEGIN END $$"));
            Assert.StartsWith("Session/utility", Hidden.Call<string>(typeof(PlanCaptureCollector), "NotExplainableReason", "SHOW work_mem"));
        }

        [Fact]
        public void QueryTextIsHashedAfterWhitespaceFolding()
        {
            // Runs of spaces, CR, LF and tabs fold to one space, and the trailing space is
            // dropped.
            string a = Hidden.Call<string>(typeof(OracleWaitCollector), "NormalizeQuery", "select  *\r\n\tfrom dual ");
            Assert.Equal("select * from dual", a);
            string h = Hidden.Call<string>(typeof(OracleWaitCollector), "HashHex", a);
            // First 8 bytes of MD5 as 16 lower-case hex digits, the width of QueryHash BINARY(8).
            Assert.Equal(16, h.Length);
            // The MySQL collector hashes the same folded text to the same value, so hashes match
            // across collectors.
            Assert.Equal(h, Hidden.Call<string>(typeof(MySqlWaitCollector), "HashHex", "select * from dual"));
            // Each pair of hex digits becomes one byte.
            Assert.Equal(new byte[] { 0x0a, 0x1b }, Hidden.Call<byte[]>(typeof(OracleWaitCollector), "HexToBytes", "0a1b"));
        }

        [Theory]
        [InlineData(null, "CPU")]
        [InlineData("RUNNING", "CPU")]
        [InlineData("wait/io/file/innodb/innodb_data_file", "IO")]
        [InlineData("wait/lock/table/sql/handler", "Lock")]
        [InlineData("wait/synch/mutex/innodb/buf_pool_mutex", "Synch")]
        [InlineData("wait/io/socket/sql/client_connection", "IO")]
        [InlineData("idle", "Idle")]
        public void MySqlWaitsFallIntoThePalette(string ev, string category)
        {
            Assert.Equal(category, Hidden.Call<string>(typeof(MySqlWaitCollector), "CategorizeWait", ev));
        }

        [Theory]
        [InlineData("Nightly backup index rebuild", "Backup")]
        [InlineData("IndexOptimize - USER_DATABASES", "Index")]
        [InlineData("DatabaseIntegrityCheck", "Integrity")]
        [InlineData("syspolicy_purge_history", "Maintenance")]
        [InlineData("", "Other")]
        public void AgentJobsAreCategorisedByName(string name, string category)
        {
            Assert.Equal(category, Hidden.Call<string>(typeof(JobHistoryCollector), "Categorize", name));
        }

        [Fact]
        public void AgentRunTimeHhmmssBecomesSeconds()
        {
            // 13005 read as hh mm ss is 1 h 30 min 05 s, which is 3600 + 1800 + 5 = 5405 seconds;
            // 0 stays 0.
            Assert.Equal(5405, Hidden.Call<int>(typeof(JobHistoryCollector), "HhmmssToSeconds", 13005));
            Assert.Equal(0, Hidden.Call<int>(typeof(JobHistoryCollector), "HhmmssToSeconds", 0));
        }

        [Theory]
        [InlineData("Required", "SSL Mode=Require;Trust Server Certificate=true;")]
        [InlineData("verifyca", "SSL Mode=VerifyCA;")]
        [InlineData(null, "SSL Mode=Disable;")]
        [InlineData("bogus", "SSL Mode=Disable;")]
        public void PostgresSslModeMapsToNpgsql(string mode, string clause)
        {
            Assert.Equal(clause, MonitoredServer.PostgresSslClause(mode));
        }

        [Fact]
        public void PostgresConnectionUsesTheDecryptedPasswordAndDefaults()
        {
            // Port and database are left unset so the defaults show; the password goes in
            // encrypted, the way it is stored.
            var s = new MonitoredServer { HostName = "127.0.0.1", LoginName = "monitor", EncryptedPassword = CryptoHelper.Encrypt("pg#pw"), SslMode = "None" };
            string cs = s.BuildPostgresConnectionString(10);
            Assert.Contains("Port=5432;", cs);
            Assert.Contains("Database=postgres;", cs);
            Assert.Contains("Password=pg#pw;", cs);
            Assert.Contains("SSL Mode=Disable;", cs);
            // a password with a semicolon stays one value
            s.EncryptedPassword = CryptoHelper.Encrypt("pg;pw");
            // Parsing the built string back with DbConnectionStringBuilder shows the password is
            // quoted, so its semicolon does not end the value.
            Assert.Equal("pg;pw", new System.Data.Common.DbConnectionStringBuilder { ConnectionString = s.BuildPostgresConnectionString(10) }["Password"]);
        }


        [Fact]
        public void PlanAnalyzerFindsMissingIndexScanAndImplicitConversion()
        {
            // A one-statement plan with a missing index on Orders (impact 87.5), a plan-affecting
            // convert warning and a clustered index scan.
            const string plan = "<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\"><BatchSequence><Batch><Statements><StmtSimple><QueryPlan>" +
                "<MissingIndexes><MissingIndexGroup Impact=\"87.5\"><MissingIndex Database=\"[Shop]\" Schema=\"[dbo]\" Table=\"[Orders]\">" +
                "<ColumnGroup Usage=\"EQUALITY\"><Column Name=\"[CustomerId]\" /></ColumnGroup><ColumnGroup Usage=\"INCLUDE\"><Column Name=\"[Total]\" /></ColumnGroup>" +
                "</MissingIndex></MissingIndexGroup></MissingIndexes><Warnings><PlanAffectingConvert ConvertIssue=\"Seek Plan\" Expression=\"x\" /></Warnings>" +
                "<RelOp PhysicalOp=\"Clustered Index Scan\" LogicalOp=\"Clustered Index Scan\" /></QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>";
            PlanFindings f = PlanAnalyzer.Analyze(plan);
            Assert.True(f.HasMissingIndex);
            Assert.True(f.HasImplicitConversion);
            Assert.True(f.HasScan);
            // The index is named after the table and the equality column, with the INCLUDE column
            // added.
            Assert.Contains("CREATE NONCLUSTERED INDEX [IX_Orders_CustomerId]", f.MissingIndexDdl);
            Assert.Contains("INCLUDE ([Total])", f.MissingIndexDdl);
            // The 87.5 impact shows rounded to 88 at the head of the token string.
            Assert.StartsWith("MissingIndex:88", f.ToTokenString());
            // Text that is not XML gives a null token string, not an exception.
            Assert.Null(PlanAnalyzer.Analyze("not xml").ToTokenString());
        }
    }
}
