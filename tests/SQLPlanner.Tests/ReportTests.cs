/*
 * Calls the JSON and export actions of the report pages over HTTP as the signed-in administrator
 * and checks them against one monitored server, RPTSQL01. The constructor writes that server's
 * collector rows once: alerts, backups, sizes, disks, table space, agent jobs, connection
 * counters, configuration and AlwaysOn state. These rows are timed relative to now, so filters
 * such as days=7 find them. Get asserts a 200 response and parses the body; Values reads one
 * property of every row as text, so numbers are compared in their JSON form. Some tests add a
 * second server of their own to check lookups by JobID.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>
    /// The report pages' data actions of ReportController, signed in as the seeded administrator,
    /// over one monitored server whose collector rows are written here.
    /// </summary>
    [Collection("repository")]
    public class ReportTests
    {
        /// <summary>
        /// The fixed job id lets the constructor tell whether the shared database is already
        /// seeded, and lets every URL name the same server.
        /// </summary>
        private const string Job = "25250000-0000-0000-0000-000000000025";
        private readonly WebApp _app;
        private readonly RepositoryDatabase _db;

        // One collector round per time: @old two days ago, @new an hour ago, @m20/@m10 minutes ago.
        private const string Rows = @"
INSERT INTO JobMaster (JobID, JobName, JobType, IsDeleted) VALUES (@j, N'Report monitor', 8, 0)
INSERT INTO AlertMe (JobID, ServerAddress, UserID, Pwd, DBName, IsDeleted) VALUES (@j, N'RPTSQL01', N'sa', N'', N'master', 0)
INSERT INTO ScheduleDetailMaster (JobID, ScheduleName, IsDataPullType, IsDeleted) VALUES (@j, N'pull', 1, 0)
INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime) VALUES (@j, N'CPU', N'CPU at 93%', DATEADD(HOUR, -5, GETDATE()), DATEADD(HOUR, -4, GETDATE()))
INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime) VALUES (@j, N'CPU', N'CPU at 97%', DATEADD(HOUR, -3, GETDATE()), DATEADD(HOUR, -2, GETDATE()))
INSERT INTO DB_Backup_Set_Location_Duration (JobID, DatabaseName, ServerName, BackupType, BackupStartDate, BackupFinishDate, BackupSizeGB, CompressedSizeGB, BackupDeviceName, RecoveryModel, CheckedDate) VALUES (@j, N'Sales', N'RPTSQL01', N'FULL', DATEADD(MINUTE, -10, @old), @old, 12.5, 3.2, N'/backup/Sales_full.bak', N'FULL', GETDATE())
INSERT INTO DB_Backup_Set_Location_Duration (JobID, DatabaseName, ServerName, BackupType, BackupStartDate, BackupFinishDate, BackupSizeGB, CompressedSizeGB, BackupDeviceName, RecoveryModel, CheckedDate) VALUES (@j, N'Sales', N'RPTSQL01', N'LOG', DATEADD(MINUTE, -2, @new), @new, 0.4, 0.1, N'/backup/Sales_log.trn', N'FULL', GETDATE())
INSERT INTO Alert_DBSIZE (JobID, CreateDateTime, DB_Names, TotalSize_GB, DataSize_GB, Log_Size_GB, DB_STATE) VALUES (@j, @old, N'Sales', 40, 30, 10, N'ONLINE')
INSERT INTO Alert_DBSIZE (JobID, CreateDateTime, DB_Names, TotalSize_GB, DataSize_GB, Log_Size_GB, DB_STATE) VALUES (@j, @new, N'Sales', 45.5, 34.5, 11, N'ONLINE')
INSERT INTO Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage) VALUES (@j, @new, N'C:', 100, 35, 35)
INSERT INTO Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage) VALUES (@j, @new, N'D:', 500, 30, 6)
INSERT INTO DB_Table_Space (JobID, AsOnDatetime, DBNAME, tablename, RowCounts, reserved_mb, data_mb, index_size_mb, unused_mb) VALUES (@j, @new, N'Sales', N'dbo.Orders', 1000000, 950, 700, 220, 30)
INSERT INTO Agent_Job_History (JobID, Agent_job_id, AgentJobName, step_id, step_name, run_datetime, LastRunOutcome, job_exec_result_message, retries_attempt) VALUES (@j, N'AJ-1', N'Nightly ETL', 1, N'Load stage', DATEADD(HOUR, -6, GETDATE()), N'Failed', N'Login failed for user etl.', 1)
INSERT INTO Agent_Job_History (JobID, Agent_job_id, AgentJobName, step_id, step_name, run_datetime, LastRunOutcome, job_exec_result_message, retries_attempt) VALUES (@j, N'AJ-2', N'Index maintenance', 1, N'Rebuild', DATEADD(HOUR, -3, GETDATE()), N'Succeeded', N'The job succeeded.', 0)
INSERT INTO Srvr_Perf_Counter (JobID, CreateDateTime, RecordType, Perf_Cntr_Name, Instance_Name, val) VALUES (@j, @m20, N'NUMBEROFCONNECTION_DETAILS', N'RPTSQL01', N'Sales', 35)
INSERT INTO Srvr_Perf_Counter (JobID, CreateDateTime, RecordType, Perf_Cntr_Name, Instance_Name, val) VALUES (@j, @m20, N'NUMBEROFCONNECTION_DETAILS', N'RPTSQL01', N'HR', 5)
INSERT INTO Srvr_Perf_Counter (JobID, CreateDateTime, RecordType, Perf_Cntr_Name, Instance_Name, val) VALUES (@j, @m10, N'NUMBEROFCONNECTION_DETAILS', N'RPTSQL01', N'Sales', 48)
INSERT INTO Srvr_Config (JobID, CreateDateTime, Edition, ProductVersion, ServerProductLevel, ServerName) VALUES (@j, @new, N'Enterprise Edition (64-bit)', N'16.0.4135.4', N'RTM', N'RPTSQL01')
INSERT INTO AlwaysOn_Replica_Status (JobID, PullDateTime, Server_Name, Availability_Group_Name, Availability_Replica_Server_Name, role_desc, replica_synchronization_health_desc, connected_state_desc) VALUES (@j, @m10, N'RPTSQL01', N'AG_Rpt', N'RPTDR02', N'SECONDARY', N'NOT_HEALTHY', N'CONNECTED')
INSERT INTO AlwaysOn_DB_Status (JobID, PullDateTime, Availability_Group_Name, replica_server_name, role_desc, Availability_DBName, database_synchronization_health_desc, is_suspended, suspend_reason_desc, secondary_lag_seconds) VALUES (@j, @m10, N'AG_Rpt', N'RPTDR02', N'SECONDARY', N'Sales', N'NOT_HEALTHY', 1, N'SUSPEND_FROM_USER', 42)";

        public ReportTests(RepositoryDatabase db)
        {
            var (now, job) = (DateTime.Now, Guid.Parse(Job));
            // The rows go in only when no JobMaster row has this id, so later classes reuse the
            // first seed. Each INSERT sits on its own line, so splitting on newlines, with empty
            // entries removed and entries trimmed, yields one statement per Execute call. Each
            // call gets every parameter, whether or not the statement uses it.
            if (Convert.ToInt32(db.Execute("SELECT COUNT(*) FROM JobMaster WHERE JobID = @j", ("@j", job))) == 0)
                foreach (var insert in Rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    db.Execute(insert, ("@j", job), ("@old", now.AddDays(-2)), ("@new", now.AddHours(-1)), ("@m20", now.AddMinutes(-20)), ("@m10", now.AddMinutes(-10)));
            // The web app is built over the same repository database the rows were written to.
            _app = new WebApp(db);
            _db = db;
        }

        private async Task<JsonElement> Get(string path)
        {
            // SignedIn gives a client holding the administrator's session. Any status other than
            // 200 fails the test here, before the body is parsed.
            var response = await (await _app.SignedIn()).GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// ToString on a JsonElement gives a string's own value and a number's raw text, such as
        /// 45.5 or 2.
        /// </summary>
        private static List<string> Values(JsonElement rows, string name) => rows.EnumerateArray().Select(r => r.GetProperty(name).ToString()).ToList();

        [Fact]
        public async Task Alerts_PerCategory_AndTheirOccurrences()
        {
            // days=7 covers both CPU rows, which ended 4 and 2 hours ago, so the one category
            // counts two alerts on the one server.
            var categories = await Get($"/Report/AlertNotificationsData?jobId={Job}&days=7");
            var cpu = Assert.Single(categories.EnumerateArray());
            Assert.Equal("CPU", cpu.GetProperty("thresholdCategoryName").GetString());
            Assert.StartsWith("2 alert(s) on 1 server(s)", cpu.GetProperty("comment").GetString());

            var detail = await Get($"/Report/SpecificAlertDetailsData?jobId={Job}&alertCategoryName=CPU&days=7");
            // Rows come newest first, so the 97 percent alert, which ended 2 hours ago, precedes
            // the 93 percent one. Each description is the category, a colon and CurrentUsageValue.
            Assert.Equal(new[] { "CPU: CPU at 97%", "CPU: CPU at 93%" }, Values(detail.GetProperty("rows"), "descriptions"));
        }

        [Fact]
        public async Task AlertDetails_ListTheServersOfTheirRows()
        {
            var detail = await Get($"/Report/SpecificAlertDetailsData?jobId={Job}&alertCategoryName=CPU&days=7");
            var server = Assert.Single(detail.GetProperty("servers").EnumerateArray());
            // The server entry gives the JobID in the same string form as the constant, together
            // with the AlertMe address.
            Assert.Equal((Job, "RPTSQL01"), (server.GetProperty("jobID").GetString(), server.GetProperty("serverAddress").GetString()));
        }

        [Fact]
        public async Task AlertDetails_OfOneServer_ChosenByItsJobIdInLowerCase()
        {
            // the page sends the server's JobID as a Guid prints it, in lower case
            var job = Guid.Parse("2525abcd-0000-0000-0000-0000000000ef");
            // The hex letters in this id are what make its lower-case form differ from an
            // upper-case one.
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, N'RPTSQL02', 0)", ("@j", job));
            _db.Execute("INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime) VALUES (@j, N'CPU', N'CPU at 88%', DATEADD(HOUR, -2, GETDATE()), DATEADD(HOUR, -1, GETDATE()))", ("@j", job));

            var detail = await Get($"/Report/SpecificAlertDetailsData?jobId={job}&alertCategoryName=CPU&days=7");
            // Only the new server's alert comes back, not the two alerts of the seeded server.
            Assert.Equal(new[] { "CPU: CPU at 88%" }, Values(detail.GetProperty("rows"), "descriptions"));
        }

        [Fact]
        public async Task Backups_LastBackupPerDatabase_AndTheSetsOfOneType()
        {
            // Sales is the only database with backup sets for this job.
            Assert.Equal(new[] { "Sales" }, Values(await Get($"/Report/BackupDbNamesData?jobId={Job}"), "dbName"));

            var sales = Assert.Single((await Get($"/Report/BackupHistoryData?jobId={Job}&dbNames=Sales")).EnumerateArray());
            Assert.Equal("RPTSQL01", sales.GetProperty("serverName").GetString());
            // fullDays is 2 because the last FULL backup finished two days ago. dbTotalSizeGB is
            // the latest size sample, 45.5, not the older 40.
            Assert.Equal("2", sales.GetProperty("fullDays").GetString());
            Assert.Equal("45.5", sales.GetProperty("dbTotalSizeGB").GetString());

            var sets = await Get($"/Report/BackupLocationDetailsData?jobId={Job}&databaseName=Sales&backupType=LOG");
            // backupType LOG returns only the .trn set and leaves out the FULL one.
            Assert.Equal(new[] { "/backup/Sales_log.trn" }, Values(sets, "backupDeviceName"));
        }

        [Fact]
        public async Task Backups_OfAllServers_ListTheDatabasesOfEveryServer()
        {
            // The ALL_SERVERS marker is sent with its leading dash and with its space encoded as
            // %20.
            Assert.Contains("Sales", Values(await Get("/Report/BackupDbNamesData?jobId=-%20ALL_SERVERS"), "dbName"));
            // a second server with a database of the same name: its row opens its own sets, by the row's JobID as the page sends it
            var job = Guid.NewGuid();
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, N'RPTSQL03', 0)", ("@j", job));
            _db.Execute("INSERT INTO DB_Backup_Set_Location_Duration (JobID, DatabaseName, BackupType, BackupStartDate, BackupFinishDate, BackupDeviceName) VALUES (@j, N'Sales', N'FULL', GETDATE(), GETDATE(), N'/backup/rptsql03/Sales.bak')", ("@j", job));
            var history = (await Get("/Report/BackupHistoryData?jobId=-%20ALL_SERVERS")).EnumerateArray().ToList();
            Assert.Contains("RPTSQL01", history.Select(r => r.GetProperty("serverName").GetString()));
            var second = history.Single(r => r.GetProperty("serverName").GetString() == "RPTSQL03");
            // The second server's row is opened with the jobID the history returned for it. Only
            // that server's own set comes back, even though both servers have a database named
            // Sales.
            var sets = await Get($"/Report/BackupLocationDetailsData?jobId={second.GetProperty("jobID").GetString()}&databaseName=Sales&backupType=ALL");
            Assert.Equal(new[] { "/backup/rptsql03/Sales.bak" }, Values(sets, "backupDeviceName"));
        }

        [Fact]
        public async Task Storage_DatabaseAndDriveSizes_AndTheTablesOfADatabase()
        {
            var sizes = await Get($"/Report/OverallDbSizeData?jobId={Job}");
            // The overall size is the latest sample, 45.5.
            Assert.Equal("45.5", Assert.Single(sizes.EnumerateArray()).GetProperty("totalSizeGB").GetString());
            // The trend lists both samples oldest first, 40 then 45.5.
            Assert.Equal(new[] { "40", "45.5" }, Values(await Get($"/Report/DbSizeTrendData?jobId={Job}&days=7"), "totalSizeGB"));
            // driveName=ALL returns every drive of the round, C: and D:.
            Assert.Equal(new[] { "C:", "D:" }, Values(await Get($"/Report/DiskSnapshotData?jobId={Job}&driveName=ALL"), "drive_Name"));

            // the latest table sizes are read with no date range
            var table = Assert.Single((await Get($"/Report/DbTableSpaceOverallData?jobId={Job}&dbName=Sales")).EnumerateArray());
            // reservedMB holds the reserved_mb value 950, compared as text.
            Assert.Equal(("dbo.Orders", "950"), (table.GetProperty("tableName").GetString(), table.GetProperty("reservedMB").GetString()));
        }

        [Fact]
        public async Task AgentJobs_FilteredByOutcome()
        {
            // Each LastRunOutcome appears once, with Failed listed before Succeeded.
            Assert.Equal(new[] { "Failed", "Succeeded" }, Values(await Get($"/Report/AgentJobRunStatusData?jobId={Job}"), "value"));

            // Only the failed run, from six hours ago, falls within 7 days and matches the Failed
            // filter.
            var failed = await Get($"/Report/AgentJobDetailsData?jobId={Job}&lastRunOutcomes=Failed&days=7");
            var run = Assert.Single(failed.GetProperty("rows").EnumerateArray());
            Assert.Equal(("Nightly ETL", "Login failed for user etl."), (run.GetProperty("agentJobName").GetString(), run.GetProperty("jobExecResultMessage").GetString()));
        }

        [Fact]
        public async Task KpiTrend_ConnectionsByDatabase_OneSeriesPerDatabaseOverTheSamples()
        {
            // The "s" format gives a sortable date with a T between date and time. The window from
            // a day back to an hour ahead covers both samples, taken 20 and 10 minutes ago.
            var from = DateTime.Now.AddDays(-1).ToString("s");
            var to = DateTime.Now.AddHours(1).ToString("s");
            var chart = await Get($"/Report/KpiTrendData?jobId={Job}&metricKey=conn_db&fromDate={from}&toDate={to}");

            // There are two labels, one per sample time.
            Assert.Equal(2, chart.GetProperty("labels").GetArrayLength());
            var series = chart.GetProperty("datasets").EnumerateArray().ToDictionary(d => d.GetProperty("label").GetString()!, d => d.GetProperty("data").EnumerateArray().Select(v => v.GetDouble()).ToArray());
            Assert.Equal(new double[] { 35, 48 }, series["Sales"]);
            // HR has a sample only at the earlier time, so its second point is 0 rather than
            // missing, and every series has one value per label.
            Assert.Equal(new double[] { 5, 0 }, series["HR"]);
        }

        [Fact]
        public async Task AlwaysOn_ReplicaDatabases_AndTheSuspendedCountOfTheHistory()
        {
            // Filtered to the RPTDR02 secondary replica, the one database row carries the suspend
            // reason.
            var db = Assert.Single((await Get($"/Report/AlwaysOnDbDetailData?jobId={Job}&replicaServerName=RPTDR02&roleDesc=SECONDARY")).EnumerateArray());
            Assert.Equal("SUSPEND_FROM_USER", db.GetProperty("suspend_reason_desc").GetString());

            var history = await Get("/Report/AlwaysOnHistoricalErrorsData?serverName=RPTSQL01&days=7");
            // The history is looked up by server name, and the single is_suspended row of the
            // Sales database counts as one suspended database.
            Assert.Equal(1, history.GetProperty("kpis").GetProperty("suspendedDatabasesCount").GetInt32());
        }

        [Fact]
        public async Task EstateExport_IsAWorkbookWithTheCapturedServer()
        {
            // The export is read as a raw response, because the body is a workbook rather than
            // JSON.
            var response = await (await _app.SignedIn()).GetAsync("/Report/ServerEstateExport");

            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);
            Assert.StartsWith("SQL_Server_Estate_", response.Content.Headers.ContentDisposition!.FileName);
            // An .xlsx file is a zip archive, and the test expects the server name and edition as
            // text inside the first worksheet's XML itself.
            using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
            var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
            Assert.Contains("RPTSQL01", sheet);
            // The edition comes from the Srvr_Config row seeded for this server.
            Assert.Contains("Enterprise Edition (64-bit)", sheet);
        }
    }
}
