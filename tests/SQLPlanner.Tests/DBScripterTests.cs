/*
 * Points DBScripterService at the same SQL Server that holds the repository, using server and
 * login values parsed from the fixture's connection string. It lists that server's databases and
 * the repository database's tables, then saves a scripting job for two of those tables. The job is
 * read back by joining its DB_Scripter row to the matching JobMaster entry.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>DB Scripter against the stand-in as the target server: its databases, their tables, and the scripting job saved for them.</summary>
    [Collection("repository")]
    public class DBScripterTests
    {
        private readonly RepositoryDatabase _db;

        public DBScripterTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task TablesOfATargetDatabase_AreListedAndSavedAsAScriptingJob()
        {
            var target = new SqlConnectionStringBuilder(_db.ConnectionString);
            var scripter = new DBScripterService(_db.Configuration, NullLogger<DBScripterService>.Instance);
            // DefaultDb is master, so databases can be listed before any one of them is chosen.
            var conn = new DBScripterConnectState { Server = target.DataSource, UserId = target.UserID, Password = target.Password, DefaultDb = "master" };

            Assert.Contains("SQLPlanner_Compact_DB", await scripter.GetDatabasesAsync(conn));
            var tables = await scripter.GetTablesAsync(conn, "SQLPlanner_Compact_DB");
            Assert.Contains("JobMaster", tables);
            Assert.Contains("DB_Scripter", tables);

            var name = "scripts-" + Guid.NewGuid().ToString("N");
            await scripter.SaveJobAsync(conn, new DBScripterFormModel { DbName = "SQLPlanner_Compact_DB", JobName = name, SelectedTables = new List<string> { "JobMaster", "DB_Scripter" }, ScriptFileName = "repo.sql", ScriptSchema = true });

            // The selected tables are stored in the order given, joined by "~#~". The job is found
            // by its unique name with JobType 11.
            Assert.Equal("JobMaster~#~DB_Scripter", _db.Execute("SELECT d.SelectedTablesArray FROM DB_Scripter d JOIN JobMaster j ON j.JobID = d.JobID WHERE j.JobName = @n AND j.JobType = 11", ("@n", name)));
        }
    }
}
