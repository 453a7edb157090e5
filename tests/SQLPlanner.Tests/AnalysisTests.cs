/*
 * Seeds repository rows for a freshly drawn server id, then checks two wait-time services against
 * them. The first test builds a statement with its text, plan and stats and reads it back through
 * QueryDetailService by the hex hash the grid links with. The second adds one lock wait and checks
 * that WaitAnalysisService files it under the locking category. Both classes in the "repository"
 * collection share one RepositoryDatabase fixture, so each test keys its rows by its own server id
 * rather than clearing tables.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>Wait-time analysis: a statement's detail page, found by the hash the grid links with.</summary>
    [Collection("repository")]
    public class AnalysisTests
    {
        private readonly RepositoryDatabase _db;
        public AnalysisTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task QueryDetail_IsFoundByItsHash()
        {
            // The id is drawn at random so these rows don't meet rows other tests left in the
            // shared database; every service call below is filtered by it.
            long serverId = Random.Shared.NextInt64(1_000_000, 9_000_000);
            // The grid's link for this hash is the eight bytes written as 0x-prefixed uppercase
            // hex, "0x0A1B2C3D4E5F6071", so LoadAsync has to turn that string back into these
            // bytes to find the rows.
            var hash = new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F, 0x60, 0x71 };
            _db.Execute("INSERT INTO dbo.sqlp_wta_Monitored_Servers (ServerId, FriendlyName, HostName, EngineType, IsActive) VALUES (@s, 'detail', '127.0.0.1', 'SqlServer', 1)", ("@s", serverId));
            _db.Execute("INSERT INTO dbo.sqlp_wta_SqlText (ServerId, SqlHash, IsAdHoc, SqlText) VALUES (@s, @h, 1, 'SELECT * FROM Orders WHERE CustomerId = 7')", ("@s", serverId), ("@h", hash));
            // The plan row ties back to the statement through the same SqlHash, and its PlanHash
            // bytes 1..8 must come back as "0x0102030405060708".
            _db.Execute("INSERT INTO dbo.sqlp_wta_QueryPlans (ServerId, PlanHash, SqlHash, PlanXml, MissingIndexDdl, FirstSeenUtc, LastSeenUtc) VALUES (@s, @p, @h, '<ShowPlanXML />', 'CREATE INDEX IX_Orders_CustomerId ON Orders (CustomerId)', @t, @t)",
                ("@s", serverId), ("@p", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }), ("@h", hash), ("@t", DateTime.UtcNow));
            _db.Execute("INSERT INTO dbo.sqlp_wta_QueryStats (ServerId, IntervalUtc, SqlHash, ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads) VALUES (@s, @t, @h, 4, 1500, 2000, 800)",
                ("@s", serverId), ("@t", DateTime.UtcNow), ("@h", hash));
            var service = new QueryDetailService(_db.Configuration, NullLogger<QueryDetailService>.Instance);

            var detail = await service.LoadAsync(serverId, "0x0A1B2C3D4E5F6071");

            Assert.Equal("SELECT * FROM Orders WHERE CustomerId = 7", detail.SqlText);
            Assert.Equal("0x0102030405060708", detail.PlanHashHex);
            Assert.Equal("CREATE INDEX IX_Orders_CustomerId ON Orders (CustomerId)", detail.MissingIndexDdl);
            // ExecCount is the stored count as text, and AvgWorker is worker time per execution:
            // 1500 ms / 4 = 375, shown with two decimals as "375.00".
            Assert.Equal(("4", "375.00"), (detail.ExecCount, detail.AvgWorker));
            Assert.Equal("<ShowPlanXML />", await service.GetPlanXmlAsync(serverId, "0x0A1B2C3D4E5F6071"));
            // Changing only the last byte, 71 to 72, matches no SqlText row; LoadAsync still
            // returns a detail, with this fixed placeholder as its text.
            Assert.Equal("(statement text not captured)", (await service.LoadAsync(serverId, "0x0A1B2C3D4E5F6072")).SqlText);
        }

        [Fact]
        public async Task LoadData_PutsALockWait_UnderLockingBlocking()
        {
            long serverId = Random.Shared.NextInt64(1_000_000, 9_000_000);
            _db.Execute("INSERT INTO dbo.sqlp_wta_Monitored_Servers (ServerId, FriendlyName, HostName, EngineType, IsActive) VALUES (@s, 'locks', '127.0.0.1', 'SqlServer', 1)", ("@s", serverId));
            // The sample is ten minutes old, inside the "1h" window asked for below, and LCK_M_X
            // is the wait type the category mapping must recognise.
            _db.Execute("INSERT INTO dbo.sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount) VALUES (@s, @t, @h, 'LCK_M_X', 'sales', 4000, 2)",
                ("@s", serverId), ("@t", DateTime.UtcNow.AddMinutes(-10)), ("@h", new byte[] { 1, 1, 2, 3, 5, 8, 13, 21 }));
            var service = new WaitAnalysisService(_db.Configuration, NullLogger<WaitAnalysisService>.Instance);

            var data = await service.LoadDataAsync(serverId, "1h");

            // With only this wait stored for the server, the chart has exactly one dataset and the
            // grid exactly one row, both labelled with the category.
            Assert.Equal("Locking / Blocking", Assert.Single(data.Chart.Datasets).Label);
            Assert.Equal("Locking / Blocking", Assert.Single(data.GridRows).Category);
        }
    }
}
