/*
 * Runs the repository's stored procedures against a real database, either directly or through the
 * services that read their results. Each test inserts its own rows under a fresh GUID, a random
 * server id or a random name, then asserts only on those rows. All five classes take the
 * RepositoryDatabase fixture of the repository collection, so xUnit runs them one after another
 * against one database. That database keeps rows from earlier tests, so unique keys and Single
 * with a predicate keep other tests' data out of each assertion.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>Wait collection: the job runner's hourly rollup (sqlp_wta_usp_Run_Due_Jobs) as the wait analysis page reads it.</summary>
    [Collection("repository")]
    public class WaitRollupProcedureTests
    {
        private readonly RepositoryDatabase _db;
        public WaitRollupProcedureTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task DueJobs_RollMinutelyWaitsIntoHours_ThatTheWeekViewReads()
        {
            // A random id keeps this server's rows apart from every other test's rows in the
            // shared wait tables.
            long serverId = Random.Shared.NextInt64(1_000_000, 9_000_000);
            // This is the start of the previous UTC hour, so the samples at minutes 5 and 20 fall
            // into one hour that has already closed and lies inside the seven-day window.
            var hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour - 1);
            foreach (var (minute, ms) in new[] { (5, 300L), (20, 200L) })
                _db.Execute("INSERT INTO dbo.sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount) VALUES (@s, @t, @h, 'PAGEIOLATCH_SH', 'Sales', @ms, 1)",
                    ("@s", serverId), ("@t", hour.AddMinutes(minute)), ("@h", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }), ("@ms", ms));
            // The service reads the repository through the fixture's Configuration, the same
            // database the inserts went to.
            var service = new WaitAnalysisService(_db.Configuration, NullLogger<WaitAnalysisService>.Instance);

            // the 7-day view reads the hourly table only
            Assert.Empty((await service.LoadDataAsync(serverId, "7d")).GridRows);
            // The job run rolls the two minutely rows into one hourly row, so 300 + 200 ms gives
            // the 500 asserted below.
            _db.Execute("EXEC sqlp_wta_usp_Run_Due_Jobs");

            var row = Assert.Single((await service.LoadDataAsync(serverId, "7d")).GridRows);
            Assert.Equal("PAGEIOLATCH_SH", row.WaitType);
            Assert.Equal(500, row.TotalWaitMs);
        }
    }

    /// <summary>SQL Server dashboard: deadlock and blocking counts of the last day (usp_get_top_servers_Overall_dashboard).</summary>
    [Collection("repository")]
    public class DashboardProcedureTests
    {
        private readonly RepositoryDatabase _db;
        public DashboardProcedureTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task DeadlockBlocking_CountsTheLastDayPerServer()
        {
            var job = Guid.NewGuid();
            _db.Execute("INSERT INTO dbo.AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, @a, 0)", ("@j", job), ("@a", "dash-" + job));
            // Deadlocks are placed 1, 3 and 30 hours ago. Only the first two lie within the last
            // day, so the expected count is 2.
            foreach (var hoursAgo in new[] { 1, 3, 30 })
                _db.Execute("INSERT INTO dbo.Alert_Deadlock_Data (JobID, EventDateTime, DBNAME) VALUES (@j, @t, 'Sales')", ("@j", job), ("@t", DateTime.Now.AddHours(-hoursAgo)));
            _db.Execute("INSERT INTO dbo.Alert_Blocking_Data (JobID, EventDateTime, Blocked_process_currentdb) VALUES (@j, @t, 'Sales')", ("@j", job), ("@t", DateTime.Now.AddHours(-2)));
            // The service is called as the seeded admin user, whose UserID is read back as a
            // string.
            var admin = (string)_db.Execute("SELECT UserID FROM dbo.Application_User WHERE UserName = 'admin'")!;

            var rows = await new DashboardService(_db.Configuration, NullLogger<DashboardService>.Instance).GetDeadlockBlockingAsync(admin);

            // The ServerAddress built from the job GUID singles out this test's server among all
            // the others the dashboard returns.
            var row = Assert.Single(rows, r => r.ServerName == "dash-" + job);
            Assert.Equal(job.ToString(), row.JobId, ignoreCase: true);
            Assert.Equal(2, row.DeadlockCount);
            Assert.Equal(1, row.BlockedCount);
        }
    }

    /// <summary>Alerts: the dashboard's alert summary per category, with the category's cause and remedy (usp_analyseAlert_Notifications_details), and the job runner's orchestrated threshold checks (USP_ORCHESTRATE_SERVER_ALERTING_CHECKS).</summary>
    [Collection("repository")]
    public class AlertProcedureTests
    {
        private readonly RepositoryDatabase _db;
        public AlertProcedureTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task AlertSummary_CountsPerCategory_WithTheSeededRemedy()
        {
            var job = Guid.NewGuid();
            // The two HIGH_VLF rows on one job give the "2 alert(s) on 1 server(s)" comment, and
            // ZZ_NO_MASTER_ROW has no row in Alert_Category_Master.
            foreach (var category in new[] { "HIGH_VLF", "HIGH_VLF", "ZZ_NO_MASTER_ROW" })
                _db.Execute("INSERT INTO dbo.Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime, Dismiss) VALUES (@j, @c, '1', @f, @e, 0)",
                    ("@j", job), ("@c", category), ("@f", DateTime.Now.AddMinutes(-30)), ("@e", DateTime.Now.AddMinutes(-10)));
            var admin = (string)_db.Execute("SELECT UserID FROM dbo.Application_User WHERE UserName = 'admin'")!;
            // The expected remedy is read from the seeded master row, so the test follows whatever
            // text the seed holds.
            var remedy = (string)_db.Execute("SELECT Remedy FROM dbo.Alert_Category_Master WHERE CategoryName = 'HIGH_VLF'")!;

            var rows = await new DashboardService(_db.Configuration, NullLogger<DashboardService>.Instance).GetAlertsAsync(admin);

            var vlf = Assert.Single(rows, r => r.Category == "HIGH_VLF");
            Assert.StartsWith("2 alert(s) on 1 server(s)", vlf.Comment);
            // This check comes first so that the equality below cannot pass by comparing two empty
            // strings.
            Assert.False(string.IsNullOrEmpty(remedy));
            Assert.Equal(remedy, vlf.Remedy);
            Assert.NotEmpty(vlf.RootCause);
            // A category with no master row comes back with an empty Remedy rather than null.
            Assert.Equal("", Assert.Single(rows, r => r.Category == "ZZ_NO_MASTER_ROW").Remedy);
        }

        [Fact]
        public void OrchestratedChecks_RaiseADiskAlert_WhenFreeSpaceIsBelowTheThreshold()
        {
            Guid full = Guid.NewGuid(), roomy = Guid.NewGuid();
            foreach (var (job, freePercent) in new[] { (full, 10.0), (roomy, 80.0) })
            {
                _db.Execute("INSERT INTO dbo.AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, @a, 0)", ("@j", job), ("@a", "disk-" + job));
                // Both jobs get the same DISKDRIVE threshold, with Parameter1 at 15 and
                // ThresholdRequired set; only their free space differs.
                _db.Execute("INSERT INTO dbo.AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired) VALUES (@j, 'DISKDRIVE', '15', 'NOT_REQUIRED', 1)", ("@j", job));
                // With a 100 GB drive, free gigabytes and free percentage are the same number, so
                // one parameter fills both columns.
                _db.Execute("INSERT INTO dbo.Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage) VALUES (@j, GETDATE(), 'C:', 100, @p, @p)", ("@j", job), ("@p", freePercent));
            }

            // The procedure runs with no arguments; the assertions count only rows of these two
            // jobs.
            _db.Execute("EXEC dbo.USP_ORCHESTRATE_SERVER_ALERTING_CHECKS");

            long Alerts(Guid job) => Convert.ToInt64(_db.Execute("SELECT COUNT(*) FROM dbo.Alert_Session_Data_Found WHERE JobID = @j AND ThresholdCategoryName = 'DISKDRIVE'", ("@j", job)));
            // The job with 10 percent free is under the threshold of 15 and gets one DISKDRIVE
            // alert; the job with 80 percent free gets none.
            Assert.Equal((1L, 0L), (Alerts(full), Alerts(roomy)));
        }
    }

    /// <summary>Audit: the audit dashboard's per-server figures over captured changes (usp_Aud_CDC_Dashboard).</summary>
    [Collection("repository")]
    public class AuditProcedureTests
    {
        private readonly RepositoryDatabase _db;
        public AuditProcedureTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task AuditDashboard_CountsChangesAndUsersPerServer()
        {
            // Eight hex characters of a new GUID give a server name that no other test uses.
            var server = "aud-" + Guid.NewGuid().ToString("N")[..8];
            // Every row gets its own JobID, so the per-server figures can only come from grouping
            // by ServerAddress. The rows are two INSERTs, one "UPDATE (new)" and one DELETE, made
            // by two logins.
            foreach (var (op, login) in new[] { ("INSERT", "anna"), ("INSERT", "anna"), ("UPDATE (new)", "anna"), ("DELETE", "bob") })
                _db.Execute("INSERT INTO dbo.Aud_CDC_DML_Data (JobID, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, ChangeDateTime, LoginName) VALUES (@j, @s, 'Sales', 'dbo', 'Orders', @o, @t, @l)",
                    ("@j", Guid.NewGuid()), ("@s", server), ("@o", op), ("@t", DateTime.Now.AddHours(-1)), ("@l", login));

            var model = await new AuditDashboardService(_db.Configuration, NullLogger<AuditDashboardService>.Instance).GetDashboardAsync();

            var row = Assert.Single(model.ByServer, r => r.ServerAddress == server);
            // "UPDATE (new)" counts as an update, the total is 2 + 1 + 1 = 4, and Users counts
            // distinct logins, which is 2.
            Assert.Equal((2, 1, 1, 4, 2), (row.Inserts, row.Updates, row.Deletes, row.TotalDML, row.Users));
        }
    }

    /// <summary>Windows servers and monitoring jobs: the server list of open threshold alerts, and deleting a monitoring job's data.</summary>
    [Collection("repository")]
    public class WindowsAndJobProcedureTests
    {
        private readonly RepositoryDatabase _db;
        public WindowsAndJobProcedureTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task ServersCrossedThreshold_ListsServersWithOpenAlertsOnly()
        {
            string open = Guid.NewGuid().ToString(), dismissed = Guid.NewGuid().ToString();
            // Both servers are enabled and each has a CPU Warning alert ending now; they differ
            // only in Dismiss.
            foreach (var (guid, name, dismiss) in new[] { (open, "win-open-" + open[..8], 0), (dismissed, "win-dismissed-" + dismissed[..8], 1) })
            {
                _db.Execute("INSERT INTO dbo.MonitoredServers (ServerGuid, Name, IsEnabled) VALUES (@g, @n, 1)", ("@g", guid), ("@n", name));
                _db.Execute("INSERT INTO dbo.Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, EventDateServer_EndTime, Dismiss) VALUES (@g, 'CPU', 'Warning', @t, @d)",
                    ("@g", guid), ("@t", DateTime.Now), ("@d", dismiss));
            }

            var list = await new WindowsServerHealthService(_db.Configuration, NullLogger<WindowsServerHealthService>.Instance).GetServersCrossedThresholdAsync();

            // The list opens with an ALL entry ahead of any server.
            Assert.Equal("ALL", list[0].Value);
            // Each server entry carries its ServerGuid as Value and its name as Text.
            Assert.Contains(list, i => i.Value == open && i.Text == "win-open-" + open[..8]);
            Assert.DoesNotContain(list, i => i.Value == dismissed);

            // the alert history (udf_win_server_alert_list_summary) keeps dismissed detections too
            var history = await new WindowsServerHealthService(_db.Configuration, NullLogger<WindowsServerHealthService>.Instance)
                .GetHistoricalAlertsAsync(DateTime.Now.AddHours(-1), "Warning", "win-dismissed-" + dismissed[..8]);
            // The history is looked up by server name over the last hour, so it finds the
            // dismissed alert that the list above leaves out.
            Assert.Equal(1, Assert.Single(history).AlertCount);
        }

        [Fact]
        public async Task DeleteAlertJob_RemovesTheJobsMonitoringAndWaitData_Only()
        {
            Guid job = Guid.NewGuid(), other = Guid.NewGuid();
            // This range, 10,000,000 to 90,000,000, does not overlap the 1,000,000 to 9,000,000
            // range of the wait rollup test, so the two never pick the same server id.
            long serverId = Random.Shared.NextInt64(10_000_000, 90_000_000);
            _db.Execute("INSERT INTO dbo.JobMaster (JobID, JobName, JobType, IsDeleted) VALUES (@j, 'del-job', 1, 0)", ("@j", job));
            // AlertMe is the only row that ties this job to serverId; the wait row inserted below
            // carries only ServerId.
            _db.Execute("INSERT INTO dbo.AlertMe (JobID, ServerAddress, ServerId, IsDeleted) VALUES (@j, '', @s, 0)", ("@j", job), ("@s", serverId));
            // The other job gets a deadlock row too, so the test can show the delete leaves other
            // jobs' rows in place.
            foreach (var j in new[] { job, other })
                _db.Execute("INSERT INTO dbo.Alert_Deadlock_Data (JobID, EventDateTime) VALUES (@j, @t)", ("@j", j), ("@t", DateTime.Now));
            _db.Execute("INSERT INTO dbo.Agent_Job_History (JobID, Agent_job_id, AgentJobName, run_datetime, LastRunOutcome) VALUES (@j, 'a1', 'nightly', @t, 'Failed')", ("@j", job), ("@t", DateTime.Now));
            _db.Execute("INSERT INTO dbo.sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, WaitType, TotalWaitTimeMs) VALUES (@s, @t, 'CXPACKET', 10)", ("@s", serverId), ("@t", DateTime.UtcNow));

            await new MonitoredJobListService(_db.Configuration, NullLogger<MonitoredJobListService>.Instance).DeleteAlertJobAsync(job);

            // This helper runs a COUNT query with its key bound to @k and converts the scalar
            // result to long.
            long Count(string sql, object key) => Convert.ToInt64(_db.Execute(sql, ("@k", key)));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM dbo.AlertMe WHERE JobID = @k", job));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM dbo.JobMaster WHERE JobID = @k", job));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM dbo.Alert_Deadlock_Data WHERE JobID = @k", job));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM dbo.Agent_Job_History WHERE JobID = @k", job));
            // The wait row has no JobID, so its removal shows that the delete reached it through
            // the job's ServerId.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM dbo.sqlp_wta_Minutely_Waits WHERE ServerId = @k", serverId));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM dbo.Alert_Deadlock_Data WHERE JobID = @k", other));
        }
    }
}
