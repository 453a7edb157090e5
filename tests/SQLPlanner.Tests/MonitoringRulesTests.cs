/*
 * Checks the monitoring rule code with fixed inputs and no database server. The plan advisor tests
 * feed it a SQL Server showplan, a PostgreSQL JSON plan and an Oracle JSON plan, then check
 * findings, operator cost shares and index suggestions. The drive trend tests build samples with
 * MakePoint and pass them to Compute for growth and forecast figures. The wait category tests run
 * the service's private CASE expression inside in-memory SQLite, and the KPI tests read the metric
 * catalog from a ReportService built on in-memory configuration.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    public class MonitoringRulesTests
    {
        // ---------------------------------------------------------------- QueryPlanAdvisor

        // One statement whose only operator, a Table Scan, carries the whole cost, plus a
        // missing-index group the optimizer rates at 85% impact.
        private const string ScanPlanWithMissingIndex = @"<?xml version=""1.0"" encoding=""utf-16""?>
<ShowPlanXML xmlns=""http://schemas.microsoft.com/sqlserver/2004/07/showplan"" Version=""1.5"">
  <BatchSequence><Batch><Statements>
    <StmtSimple StatementText=""SELECT * FROM dbo.Orders WHERE CustomerId = 42"" StatementSubTreeCost=""2.5"">
      <QueryPlan DegreeOfParallelism=""1"">
        <MissingIndexes>
          <MissingIndexGroup Impact=""85.1"">
            <MissingIndex Database=""[Shop]"" Schema=""[dbo]"" Table=""[Orders]"">
              <ColumnGroup Usage=""EQUALITY""><Column Name=""[CustomerId]"" ColumnId=""2"" /></ColumnGroup>
            </MissingIndex>
          </MissingIndexGroup>
        </MissingIndexes>
        <RelOp NodeId=""0"" PhysicalOp=""Table Scan"" LogicalOp=""Table Scan"" EstimateRows=""12"" EstimateIO=""2.2"" EstimateCPU=""0.3"" EstimatedTotalSubtreeCost=""2.5"">
          <TableScan><Object Database=""[Shop]"" Schema=""[dbo]"" Table=""[Orders]"" /></TableScan>
        </RelOp>
      </QueryPlan>
    </StmtSimple>
  </Statements></Batch></BatchSequence>
</ShowPlanXML>";

        [Fact]
        public void QueryPlanAdvisor_FlagsDominantScanAndMissingIndex()
        {
            var a = QueryPlanAdvisor.Analyze(ScanPlanWithMissingIndex, "sqlxml", "SELECT * FROM dbo.Orders WHERE CustomerId = 42");

            Assert.True(a.Ok, a.Message);
            Assert.Equal("SQL Server", a.Engine);
            // The lone operator's subtree cost of 2.5 equals the statement's 2.5, a 100% share.
            Assert.Equal(100, a.Operators.Single().CostPct);
            // HIGH findings sort ahead of the MED "SELECT *" one.
            Assert.Equal(new[] { "HIGH", "HIGH", "MED" }, a.Findings.Select(f => f.Severity));
            Assert.Equal("Dominant operator: Table Scan", a.Findings[0].Title);
            // The group's impact of 85.1 is shown rounded as ~85.
            Assert.Equal("Missing index (impact ~85%)", a.Findings[1].Title);
            Assert.Equal("SELECT *", a.Findings[2].Title);
            // The name joins IX_, the table and the equality column, with the plan's brackets
            // stripped and re-added around identifiers.
            Assert.Equal("CREATE INDEX [IX_Orders_CustomerId] ON [dbo].[Orders] ([CustomerId]);", a.IndexSuggestions.Single());
            // IO share of the operator's estimates: 2.2 / (2.2 + 0.3) = 0.88, shown as 88.
            Assert.Equal(88, a.Resources.IoPct);
        }

        [Fact]
        public void QueryPlanAdvisor_SuggestsAnIndexOnTheFilteredColumn_PastACastOrQuotes()
        {
            // The filter wraps the column in parentheses and a ::text cast, yet the suggestion
            // names the bare column status.
            var pg = QueryPlanAdvisor.Analyze(@"[{""Plan"":{""Node Type"":""Seq Scan"",""Relation Name"":""orders"",""Total Cost"":21.25,""Plan Rows"":4,""Filter"":""((status)::text = 'open'::text)""}}]",
                "pgjson", "SELECT id FROM orders WHERE status = 'open'");
            // The Oracle filter reaches the column through the quoted alias O; the index goes on
            // the object ORDERS and keeps the upper-case names.
            var oracle = QueryPlanAdvisor.Analyze(@"[{""id"":0,""op"":""SELECT STATEMENT"",""cost"":3},{""id"":1,""parent"":0,""op"":""TABLE ACCESS"",""opt"":""FULL"",""object"":""ORDERS"",""rows"":4,""cost"":3,""filter"":""\""O\"".\""STATUS\""='open'""}]",
                "orjson", "SELECT id FROM orders o WHERE o.status = 'open'");

            Assert.Equal("CREATE INDEX ix_orders_status ON orders (status);", pg.IndexSuggestions.Single());
            Assert.Equal("CREATE INDEX ix_ORDERS_STATUS ON ORDERS (STATUS);", oracle.IndexSuggestions.Single());
        }

        [Fact]
        public void QueryPlanAdvisor_NoPlanIsNotOk()
        {
            // A whitespace-only plan counts as no plan.
            var a = QueryPlanAdvisor.Analyze("  ", "sqlxml", "SELECT 1");
            Assert.False(a.Ok);
            Assert.Empty(a.Findings);
        }

        // ---------------------------------------------------------------- DriveTrendMath

        [Fact]
        public void DriveTrendMath_MakePoint_DerivesUsedSpace()
        {
            // 200 GB total with 50 GB free gives 150 GB used, 75%; the timestamp is written
            // without a zone.
            var p = DriveTrendMath.MakePoint(new DateTime(2026, 3, 1, 10, 0, 0), 200, 50);
            Assert.Equal("2026-03-01T10:00:00", p.T);
            Assert.Equal(150, p.UsedGb);
            Assert.Equal(75.0, p.UsedPct);

            // Free larger than total never gives negative used space; a zero total gives 0%.
            Assert.Equal(0, DriveTrendMath.MakePoint(DateTime.Today, 10, 12).UsedGb);
            Assert.Equal(0, DriveTrendMath.MakePoint(DateTime.Today, 0, 0).UsedPct);
        }

        [Fact]
        public void DriveTrendMath_Compute_FitsGrowthAndDaysToFull()
        {
            var start = new DateTime(2026, 3, 1);
            // Used grows 2 GB a day on a 100 GB drive: 40, 42, 44, 46 GB.
            var pts = Enumerable.Range(0, 4)
                .Select(i => DriveTrendMath.MakePoint(start.AddDays(i), 100, 60 - 2 * i))
                .ToList();

            // Compute can return null, as the empty list below shows, hence the null-forgiving
            // operator.
            var k = DriveTrendMath.Compute(pts)!;

            // Used space rises exactly 2 GB per day across the four daily samples.
            Assert.Equal(2.0, k.GrowthPerDayGb);
            Assert.Equal(27, k.DaysToFull);      // 54 GB free / 2 GB a day
            // ChangeGb is last minus first used space: 46 - 40.
            Assert.Equal(6.0, k.ChangeGb);
            // The largest used share is 46 GB of 100, reached at the last sample.
            Assert.Equal(46.0, k.PeakUsedPct);
            Assert.Equal(pts[3].T, k.PeakAt);
            Assert.Equal(4, k.Samples);
        }

        [Fact]
        public void DriveTrendMath_Compute_NeedsEnoughSpanAndGrowthForAForecast()
        {
            var start = new DateTime(2026, 3, 1);
            // Three samples within six hours: too short a span to trust a rate.
            var shortSpan = Enumerable.Range(0, 3)
                .Select(i => DriveTrendMath.MakePoint(start.AddHours(3 * i), 100, 60 - i)).ToList();
            // The three samples span six hours in all.
            var k1 = DriveTrendMath.Compute(shortSpan)!;
            Assert.Null(k1.GrowthPerDayGb);
            Assert.Null(k1.DaysToFull);

            // A shrinking drive has a rate but no "days to full".
            var shrinking = Enumerable.Range(0, 3)
                .Select(i => DriveTrendMath.MakePoint(start.AddDays(i), 100, 60 + i)).ToList();
            // Free space rises 60, 61, 62 GB, so used space falls 1 GB a day.
            var k2 = DriveTrendMath.Compute(shrinking)!;
            Assert.Equal(-1.0, k2.GrowthPerDayGb);
            Assert.Null(k2.DaysToFull);

            // An empty list yields no summary at all.
            Assert.Null(DriveTrendMath.Compute(new List<DriveTrendPoint>()));
        }

        // ---------------------------------------------------------------- wait categories

        // The mapping is the CASE expression WaitAnalysisService builds for the repository query;
        // it is evaluated here by SQLite with the wait type bound as @w. T-SQL's literal "[_]" is
        // read as SQLite's single-character "_".
        private static string Categorize(string engine, string waitType)
        {
            // The CASE builder is private and static, so it is fetched by reflection; renaming it
            // or changing its signature breaks these tests at run time, not at compile time.
            var method = typeof(WaitAnalysisService).GetMethod("WaitCategorySql", BindingFlags.NonPublic | BindingFlags.Static)!;
            // The arguments are the SQL text used as the wait-type operand and the engine name.
            var caseSql = ((string)method.Invoke(null, new object[] { "@w", engine })!).Replace("[_]", "_");
            using var cn = new SqliteConnection("Data Source=:memory:");
            cn.Open();
            using var cmd = cn.CreateCommand();
            // Selecting the bare expression returns the category as a single scalar.
            cmd.CommandText = "SELECT " + caseSql;
            cmd.Parameters.AddWithValue("@w", waitType);
            return (string)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// One SQL Server wait type per category, with SLEEP_TASK falling through to Other.
        /// </summary>
        [Theory]
        [InlineData("WRITELOG", "Transaction Log")]
        [InlineData("PAGEIOLATCH_SH", "Disk I/O")]
        [InlineData("PAGELATCH_EX", "Buffer Latch")]
        [InlineData("RESOURCE_SEMAPHORE", "Memory")]
        [InlineData("SOS_SCHEDULER_YIELD", "CPU")]
        [InlineData("CXPACKET", "Parallelism")]
        [InlineData("LCK_M_X", "Locking / Blocking")]
        [InlineData("ASYNC_NETWORK_IO", "Network / Client")]
        [InlineData("PREEMPTIVE_HADR_LEASE_MECHANISM", "High Availability")]
        [InlineData("PREEMPTIVE_OS_WRITEFILE", "External / OS")]
        [InlineData("SLEEP_TASK", "Other")]
        public void WaitCategory_SqlServer(string waitType, string category)
            => Assert.Equal(category, Categorize("SqlServer", waitType));

        /// <summary>
        /// Each engine passes its own wait names: PostgreSQL wait event types, MySQL instrument
        /// paths and Oracle wait classes.
        /// </summary>
        [Theory]
        [InlineData("PostgreSQL", "IO", "Disk I/O")]
        [InlineData("PostgreSQL", "LWLock", "Buffer Latch")]
        [InlineData("PostgreSQL", "IPC", "Parallelism")]
        [InlineData("PostgreSQL", "Timeout", "Other")]
        [InlineData("MySQL", "wait/io/file/innodb/innodb_data_file", "Disk I/O")]
        [InlineData("MySQL", "wait/io/redo_log_flush", "Transaction Log")]
        [InlineData("MySQL", "wait/lock/table/sql/handler", "Locking / Blocking")]
        [InlineData("Oracle", "User I/O", "Disk I/O")]
        [InlineData("Oracle", "Commit", "Transaction Log")]
        [InlineData("Oracle", "Configuration", "Memory")]
        [InlineData("Oracle", "Idle", "Other")]
        public void WaitCategory_OtherEngines(string engine, string waitType, string category)
            => Assert.Equal(category, Categorize(engine, waitType));

        // ---------------------------------------------------------------- KPI metric catalog

        private static ReportService NewReportService()
        {
            // Only the repository connection string and the encryption key are configured.
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["ConnectionStrings:SQLPlanner_Compact_DB"] = "Server=127.0.0.1;Database=SQLPlanner_Compact_DB;User ID=sa;Password=x",
                    ["CryptoEngine:EncryptionKey"] = RepositoryDatabase.CryptoKey
                })
                .Build();
            return new ReportService(config, NullLogger<ReportService>.Instance, null!);
        }

        [Fact]
        public void KpiMetricCatalog_ListsEveryMetricOnceInOrder()
        {
            var catalog = NewReportService().GetKpiMetricCatalog();

            // Twelve metrics with no repeated key; the first and last entries pin where the
            // ordered list starts and ends.
            Assert.Equal(12, catalog.Count);
            Assert.Equal(catalog.Count, catalog.Select(m => m.Key).Distinct().Count());
            Assert.Equal(("conn_db", "Connections by Database"), (catalog[0].Key, catalog[0].Label));
            Assert.Equal(("sql_compilation", "SQL Compilations/sec"), (catalog[^1].Key, catalog[^1].Label));
        }

        [Theory]
        [InlineData("page_life_expectancy", "Page Life Expectancy (sec)")]
        [InlineData("buffer_cache_hit_ratio", "Buffer Cache Hit Ratio (%)")]
        [InlineData("buffer_pool_memory", "Buffer Pool Memory (MB)")]
        [InlineData("lazy_writes_sec", "Lazy Writes/sec")]
        public void KpiMetricCatalog_LooksUpLabelByKey(string key, string label)
        {
            var catalog = NewReportService().GetKpiMetricCatalog();
            // Single fails the test if the key is missing or appears twice.
            Assert.Equal(label, catalog.Single(m => m.Key == key).Label);
        }
    }
}
