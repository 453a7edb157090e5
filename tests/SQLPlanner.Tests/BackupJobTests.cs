/*
 * Drives the Create SQL Backup Job page through the in-process web app, using the fixture's server
 * both as the backup target and as the restore-test server. It connects, is refused twice by
 * Save's checks, connects the test server, and saves a job for two databases. Then it checks what
 * the save left: the job list and its detail text, the encrypted password, the restore-test
 * settings, and the scheduled task. Finally it runs each stored backup command on master the way
 * the job runner would, and checks the backup files it names were written.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.TaskScheduler;
using SQLPlanner.Services;
using Task = System.Threading.Tasks.Task;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>Create SQL Backup Job through the web app in-process, with the stand-in as the target server.</summary>
    [Collection("repository")]
    public class BackupJobTests
    {
        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;

        public BackupJobTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>
        /// Posts the body as JSON to a BackupJob action. A status other than 200 fails the test
        /// here, so callers only read the success and message fields.
        /// </summary>
        private static async Task<JsonElement> Post(HttpClient client, string action, object body)
        {
            var response = await client.PostAsync("/BackupJob/" + action, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        [Fact]
        public async Task BackupJobForTwoDatabases_IsListedWithItsOptionsAndTask_AndItsSqlReturnsTheWrittenFiles()
        {
            // Signs in with the create page as the starting point.
            var client = await _app.SignedIn("/BackupJob/Create");
            var target = new SqlConnectionStringBuilder(_db.ConnectionString) { InitialCatalog = "master" };
            // Connecting lists the server's databases, and msdb must be among them.
            var connected = await Post(client, "Connect", new { serverName = target.DataSource, userId = target.UserID, password = target.Password });
            Assert.Contains("msdb", connected.GetProperty("databases").EnumerateArray().Select(d => d.GetString()));

            var folder = Directory.CreateTempSubdirectory("backups-").FullName;
            var name = "backup-" + Guid.NewGuid().ToString("N");
            // One settings object for every save, differing only in its database list. It turns on
            // compression, verify, checksum, deletion after 7 days and a daily 22:00 schedule, and
            // asks for a restore to a test server.
            object Job(params string[] databases) => new
            {
                databases, jobName = name, storageLocationPath = folder, compression = true, verifyBackup = true, performChecksum = true,
                isEnabledDeleteBackupFile = true, deleteAfterNday = 7, sendEmailOn = 2, emailAddress = "dba@example.test",
                schedule = new { mode = "DAILY", recurEveryNDay = 1, occurOnceAtCheckBox = true, occurOnceAtTime = "22:00" },
                restoreToAnotherTestSrvr = true, sharedDirectoryPath = folder, testServerRestoreDirectoryPath = folder, testServerDBName = name,
                testServerDropDBIfExists = true, restoreWithRecovery = true, testServerPerformDBCCCheckDB = true,
            };
            // With no databases the save is refused before anything else is checked.
            Assert.Equal("Select at least one database to back up.", (await Post(client, "Save", Job())).GetProperty("message").GetString());
            // With a database chosen, the save is still refused while no test server is connected,
            // because the job restores to one.
            Assert.Equal("Connect to the test server the backups are restored on.", (await Post(client, "Save", Job("msdb"))).GetProperty("message").GetString());
            // The query flag makes Connect register the server as the restore-test server rather
            // than as the backup target.
            Assert.True((await Post(client, "Connect?testServer=true", new { serverName = target.DataSource, userId = target.UserID, password = target.Password })).GetProperty("success").GetBoolean());
            Assert.True((await Post(client, "Save", Job("SQLPlanner_Compact_DB", "msdb"))).GetProperty("success").GetBoolean());

            // Type 1 is the type this test saves backup jobs under; the name is unique, so exactly
            // one row matches.
            var jobId = (Guid)_db.Execute("SELECT JobID FROM JobMaster WHERE JobName = @n AND JobType = 1", ("@n", name))!;
            var jobs = new MonitoredJobListService(_db.Configuration, NullLogger<MonitoredJobListService>.Instance);
            Assert.Contains(await jobs.GetMaintenanceJobsAsync(null), j => j.JobId == jobId && j.JobType == 1);
            var details = await jobs.GetJobDetailsAsync(1, jobId);
            Assert.Contains("Database = SQLPlanner_Compact_DB,msdb, Backup Type = FULL, storagetype = SERVER_DISK", details);
            Assert.Contains("Compression = True, Copyonly = False, continueonerror = False, verifybackup = True, performchecksum = True", details);
            Assert.Contains("Scheduled details = Occurs every 1 day(s), starting at 22:00.", details);
            Assert.Contains("Delete backup file enabled = True , after 7 days", details);
            // The password is stored encrypted, and decrypting it with the fixture's key must give
            // back the password that was posted.
            Assert.Equal(target.Password, CryptoEngine.Decrypt((string)_db.Execute("SELECT PWD FROM BackupJobConfiguration WHERE JobID = @j", ("@j", jobId))!, RepositoryDatabase.CryptoKey));
            Assert.True((bool)_db.Execute("SELECT RestoreToAnotherTestSrvr FROM BackupJobConfiguration WHERE JobID = @j", ("@j", jobId))!);
            // TestServerName, database name and recovery setting are joined with spaces, and the
            // row must also have the DBCC check flag set.
            Assert.Equal($"{target.DataSource} {name} RECOVERY", _db.Execute("SELECT TestServerName + ' ' + TestServer_DBName + ' ' + RestoreWithRecovery FROM BackupFile_Restore_Test_Server WHERE JobID = @j AND TestServer_PerformDBCCCheckDB = 1", ("@j", jobId)));

            var taskName = (string)_db.Execute("SELECT ScheduleName FROM ScheduleDetailMaster WHERE JobID = @j", ("@j", jobId))!;
            // The job's scheduled task has one action, and that action passes the job id as its
            // argument.
            using (var ts = new TaskService())
                Assert.Equal(jobId.ToString(), Assert.IsType<ExecAction>(Assert.Single(ts.GetTask(taskName).Definition.Actions)).Arguments);

            // as the job runner: each database's prepared SQL on master, its scalar the backup file's name
            var commands = new List<string>();
            // One prepared statement is stored per database, so two databases give two commands.
            using (var cn = new SqlConnection(_db.ConnectionString))
            using (var cmd = new SqlCommand("SELECT ShowPreparedSQL FROM Backup_DB_One_OR_MultiDB_ForBackup WHERE JobID = @JobID", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId.ToString());
                cn.Open();
                using var r = cmd.ExecuteReader();
                while (r.Read()) commands.Add(r.GetString(0));
            }
            Assert.Equal(2, commands.Count);
            var files = new List<string>();
            using (var master = new SqlConnection(target.ConnectionString))
            {
                master.Open();
                // Each command runs on master and returns the name of the file it wrote.
                foreach (var sql in commands)
                    files.Add((string)new SqlCommand(sql, master).ExecuteScalar()!);
            }
            // Ordinal order puts "SQLPlanner_Compact_DB" before "msdb", because uppercase letters
            // sort before lowercase. Each name is the database, FULL, and an eight-digit and a
            // six-digit number.
            Assert.Collection(files.Order(StringComparer.Ordinal), f => Assert.Matches(@"^SQLPlanner_Compact_DB_FULL_\d{8}_\d{6}\.bak$", f), f => Assert.Matches(@"^msdb_FULL_\d{8}_\d{6}\.bak$", f));
            Assert.All(files, f => Assert.True(File.Exists(Path.Combine(folder, f)), f));
            // The temporary folder is removed only when every assertion above has passed.
            Directory.Delete(folder, true);
        }
    }
}
