/*
 * Exercises the audit trail's integrity chain and the features built on captured change rows. Rows
 * go in through InsertChange, get sealed by the usp_Aud_Seal_Chain procedure, and are then checked
 * by AuditIntegrityService. Tampering tests edit a sealed row, expect verification to name it, and
 * restore it in a finally block, because the repository fixture is shared with other test classes.
 * Other tests check seal counts, how dashboard chart slices open the log page filtered to their
 * apps, and how many rows an exclusion rule would match.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Controllers;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>The integrity hash chain over captured changes, and exclusion-rule matching.</summary>
    [Collection("repository")]
    public class AuditChainTests
    {
        private readonly RepositoryDatabase _db;
        public AuditChainTests(RepositoryDatabase db) { _db = db; }

        /// <summary>
        /// Writes one change row dated daysAgo days back and returns its RowID. Callers pass a
        /// server name of their own when they need the id, because the id is read back as the
        /// highest RowID for that server.
        /// </summary>
        private long InsertChange(string server, string database, string table, string operation, string after, string? app = null, int daysAgo = 0)
        {
            _db.Execute("INSERT INTO dbo.Aud_CDC_DML_Data (JobID, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, ChangeDateTime, PrimaryKey_Values, After_Values, AppName) VALUES (@j, @s, @d, 'dbo', @t, @o, @c, 'Id=1', @a, @app)",
                ("@j", Guid.NewGuid()), ("@s", server), ("@d", database), ("@t", table), ("@o", operation), ("@c", DateTime.Now.AddDays(-daysAgo)), ("@a", after), ("@app", app));
            // This is only the new row's id while no other row for the same server is written in
            // between, which the unique server names below ensure.
            return Convert.ToInt64(_db.Execute("SELECT MAX(RowID) FROM dbo.Aud_CDC_DML_Data WHERE ServerAddress = @s", ("@s", server)));
        }

        [Fact]
        public async Task SealedChain_VerifiesOk_AndATamperedRowIsTheFirstBadRow()
        {
            // Eight hex characters of a fresh GUID make the server name unique, so MAX(RowID) per
            // server returns exactly these three rows.
            var server = "chain-" + Guid.NewGuid().ToString("N")[..8];
            var ids = new[] { "Qty=1", "Qty=2", "Qty=3" }.Select(after => InsertChange(server, "Sales", "Orders", "INSERT", after)).ToList();

            // the job runner seals after each pull (cdc_Methods.SealAuditChain)
            using (var cn = new SqlConnection(_db.ConnectionString))
            using (var seal = new SqlCommand("usp_Aud_Seal_Chain", cn) { CommandType = CommandType.StoredProcedure })
            {
                cn.Open();
                // Sealing must come after the inserts; rows that are not yet sealed have no hash
                // for VerifyChainAsync to compare against.
                seal.ExecuteNonQuery();
            }
            var integrity = new AuditIntegrityService(_db.Configuration, NullLogger<AuditIntegrityService>.Instance);

            // The range is inclusive of both ends: ids[0]..ids[2] covers the three rows just
            // sealed, hence RowsChecked 3.
            var ok = await integrity.VerifyChainAsync(ids[0], ids[2]);
            Assert.True(ok.Ok, ok.Status);
            Assert.Equal(3, ok.RowsChecked);
            Assert.Null(ok.FirstBadRowID);

            // Rewriting the middle row's values without resealing makes its stored hash stale, so
            // verification must stop at ids[1], not at the rows before or after it.
            _db.Execute("UPDATE dbo.Aud_CDC_DML_Data SET After_Values = 'Qty=200' WHERE RowID = @id", ("@id", ids[1]));
            try
            {
                var broken = await integrity.VerifyChainAsync(ids[0], ids[2]);
                Assert.False(broken.Ok);
                Assert.Equal("BROKEN", broken.Status);
                Assert.Equal(ids[1], broken.FirstBadRowID);
            }
            finally
            {
                // The original value goes back even if the asserts fail, because a broken chain
                // left in the shared database would fail other tests that verify it.
                _db.Execute("UPDATE dbo.Aud_CDC_DML_Data SET After_Values = 'Qty=2' WHERE RowID = @id", ("@id", ids[1]));
            }
            // With the value restored the same range verifies again, so the check is recomputed
            // from the current row contents each time.
            Assert.True((await integrity.VerifyChainAsync(ids[0], ids[2])).Ok);
        }

        [Fact]
        public async Task ArchivedRows_KeepTheChain_AndAnEditedArchivedRowBreaksIt()
        {
            var server = "arch-" + Guid.NewGuid().ToString("N")[..8];
            // The first two rows are 400 days old and the third is from today, so archiving should
            // move the first two and leave the last in the live table.
            var ids = new[] { 400, 400, 0 }.Select((days, i) => InsertChange(server, "Sales", "Orders", "INSERT", "Qty=" + i, daysAgo: days)).ToList();
            _db.Execute("EXEC usp_Aud_Seal_Chain");
            // At least two rows: older rows from other tests may be archived in the same pass.
            Assert.True(await new AuditArchiveService(_db.Configuration).ArchiveNowAsync() >= 2);
            var integrity = new AuditIntegrityService(_db.Configuration, NullLogger<AuditIntegrityService>.Instance);

            // The range now spans the archive table and the live table, and all three rows are
            // still checked as one chain.
            var ok = await integrity.VerifyChainAsync(ids[0], ids[2]);
            Assert.Equal(("OK", 3L), (ok.Status, ok.RowsChecked));

            // Edits the archived copy directly, to show that archived rows stay under the chain's
            // check.
            _db.Execute("UPDATE dbo.Aud_CDC_DML_Data_Archive SET After_Values = 'Qty=9' WHERE RowID = @id", ("@id", ids[1]));
            try
            {
                var broken = await integrity.VerifyChainAsync(ids[0], ids[2]);
                Assert.Equal(("BROKEN", ids[1]), (broken.Status, broken.FirstBadRowID));
            }
            finally
            {
                _db.Execute("UPDATE dbo.Aud_CDC_DML_Data_Archive SET After_Values = 'Qty=1' WHERE RowID = @id", ("@id", ids[1]));
            }
        }

        [Fact]
        public async Task ChangeSourceSlices_OpenTheLogsOfTheirOwnApps()
        {
            // App names end in this tag so the assertions can pick out this test's apps among all
            // the apps already in the database.
            var tag = Guid.NewGuid().ToString("N")[..8];
            InsertChange("src-srv", "Sales", "Orders", "INSERT", "a", "Microsoft SQL Server Management Studio " + tag);
            InsertChange("src-srv", "Sales", "Orders", "INSERT", "b", "Billing " + tag);
            var logs = new AuditLogService(_db.Configuration);
            // The filter cache is rebuilt with force so the two new app names are among the
            // options before the log page is asked for them.
            await logs.GetFilterCacheAsync(force: true);
            var chart = (await new AuditDashboardService(_db.Configuration, NullLogger<AuditDashboardService>.Instance).GetDashboardAsync()).Chart;
            // Every dependency except the log service is null, so the AuditLogs calls below must
            // be served by that service alone.
            var controller = new AuditController(null!, logs, null!, null!, null!, null!, null!, null!, null!, NullLogger<AuditController>.Instance);

            var opened = new Dictionary<string, List<string>>();
            foreach (var slice in chart.Src.Labels)
            {
                // Each chart label is passed as the slice argument, and the app list the page
                // comes back with is kept, narrowed to this test's tag.
                var model = (AuditLogsViewModel)((ViewResult)await controller.AuditLogs(null, null, null, null, null, slice, null)).Model!;
                opened[slice] = model.SelectedApps.Where(a => a.EndsWith(tag)).ToList();
            }
            // Each slice must open exactly its own app: the slice holding the Management Studio
            // app selects only that app, and the Billing slice only Billing.
            Assert.Equal(new[] { "Microsoft SQL Server Management Studio " + tag }, opened.Values.Single(a => a.Any(x => x.StartsWith("Microsoft"))));
            Assert.Equal(new[] { "Billing " + tag }, opened.Values.Single(a => a.Any(x => x.StartsWith("Billing"))));
        }

        [Fact]
        public async Task SealStatus_CountsSealedAndUnsealedRows()
        {
            var integrity = new AuditIntegrityService(_db.Configuration, NullLogger<AuditIntegrityService>.Instance);
            // Counts are taken relative to this starting point, because the shared database
            // already holds rows from other tests.
            var before = await integrity.GetSealStatusAsync();
            InsertChange("seal-srv", "Sales", "Orders", "INSERT", "a");
            InsertChange("seal-srv", "Sales", "Orders", "DELETE", "b");
            _db.Execute("EXEC usp_Aud_Seal_Chain");

            var sealedAll = await integrity.GetSealStatusAsync();
            Assert.Null(sealedAll.StatusError);
            // One seal leaves nothing unsealed, so it seals every pending row and not just this
            // test's: both Total and Sealed grow by 2.
            Assert.Equal((before.Total + 2, before.Total + 2, 0L), (sealedAll.Total, sealedAll.Sealed, sealedAll.Unsealed));

            InsertChange("seal-srv", "Sales", "Orders", "UPDATE (new)", "c");
            var one = await integrity.GetSealStatusAsync();
            // A row added after the seal raises Total by one and Unsealed to 1, and leaves Sealed
            // unchanged.
            Assert.Equal((sealedAll.Total + 1, sealedAll.Sealed, 1L), (one.Total, one.Sealed, one.Unsealed));
        }

        [Fact]
        public async Task ExclusionPreview_CountsTheRowsARuleMatchesInTheLast30Days()
        {
            // A fresh database name keeps other tests' rows out of these counts.
            var database = "Excl" + Guid.NewGuid().ToString("N")[..8];
            InsertChange("excl-srv", database, "Orders", "INSERT", "a");
            InsertChange("excl-srv", database, "Orders", "UPDATE (new)", "b");
            InsertChange("excl-srv", database, "Customers", "DELETE", "c");
            InsertChange("excl-srv", database, "Orders", "INSERT", "older than 30 days", daysAgo: 31);
            var exclusions = new AuditExclusionService(_db.Configuration);

            // "Ord%" works as a LIKE pattern: it matches the two recent Orders rows, while the
            // 31-day-old Orders row is outside the 30-day window.
            Assert.Equal(2, await exclusions.PreviewAsync(new AuditExclusionSaveRequest { MatchDatabase = database, MatchTable = "Ord%" }));
            // Spaces around the database name are ignored, and the operation narrows the match to
            // the one DELETE row on Customers.
            Assert.Equal(1, await exclusions.PreviewAsync(new AuditExclusionSaveRequest { MatchDatabase = " " + database + " ", MatchOperation = "DELETE" }));
            // A rule with only a database matches all three recent rows, and a table with no rows
            // matches none.
            Assert.Equal(3, await exclusions.PreviewAsync(new AuditExclusionSaveRequest { MatchDatabase = database }));
            Assert.Equal(0, await exclusions.PreviewAsync(new AuditExclusionSaveRequest { MatchDatabase = database, MatchTable = "Invoices" }));
        }
    }
}
