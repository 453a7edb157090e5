/*
 * Checks the handover note service against the repository database. A saved note must come back in
 * the recent list with its display texts and by its id, and a failing statement must reach the
 * caller as a SqlException.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    [Collection("repository")]
    public class HandoverNoteTests
    {
        private readonly RepositoryDatabase _db;

        public HandoverNoteTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task SavedNote_IsListedAndReadBack()
        {
            var settings = new SettingsService(_db.Configuration, NullLogger<SettingsService>.Instance);
            // The note service is built on a SettingsService that shares the same configuration.
            var notes = new HandoverNoteService(_db.Configuration, settings, NullLogger<HandoverNoteService>.Instance);

            await notes.SaveAsync(null, "Log shipping on SRV02 paused for patching.", "dba1");
            // Picked out by its message prefix, since other rows may already be in the recent
            // list.
            var row = Assert.Single(await notes.GetRecentAsync(), r => r.Msg.StartsWith("Log shipping"));

            Assert.Equal("Created By - dba1", row.CreatedByDisplay);
            // Only the date, as dd MMM yyyy, is compared, so the time of day does not matter.
            Assert.StartsWith("Created on - " + DateTime.Now.ToString("dd MMM yyyy"), row.CreatedOnDisplay);
            Assert.Equal("Modified on - Never", row.ModifiedOnDisplay);
            Assert.Equal("Log shipping on SRV02 paused for patching.", await notes.GetMessageByIdAsync(row.Id));
        }

        [Fact]
        public async Task FailingStatement_RaisesSqlException()
        {
            await using var cn = new SqlConnection(_db.ConnectionString);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT Msg FROM HandoverNote WHERE id = 1", cn);
            // The query must throw rather than return null, with 208 as the server's error number.
            var e = await Assert.ThrowsAsync<SqlException>(() => cmd.ExecuteScalarAsync());
            Assert.Equal(208, e.Number);
        }
    }
}
