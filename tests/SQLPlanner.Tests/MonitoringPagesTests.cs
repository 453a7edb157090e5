/*
 * Exercises the monitoring pages through the in-process web app, which runs over the shared
 * repository database. The view theory gives each controller/action pair a prepared model. It then
 * checks that the output sits inside the layout shell and carries a marker that only that view
 * should produce. The remaining facts either seed rows straight into the repository with
 * RepositoryDatabase.Execute or post forms as a signed-in client, then read JSON endpoints back to
 * see the effect. The repository collection shares one database across tests, so seeded rows are
 * keyed by fresh GUIDs or random names to keep one test's data apart from another's.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;
using static SQLPlanner.Tests.WebApp;

namespace SQLPlanner.Tests
{
    /// <summary>The monitoring pages (server connections, monitoring jobs, server health, Windows servers) in the web app in-process.</summary>
    [Collection("repository")]
    public class MonitoringPagesTests
    {
        private readonly WebApp _app;
        private readonly RepositoryDatabase _db;

        /// <summary>
        /// Each test instance builds its own WebApp over the collection's database, so every app
        /// reads and writes the same repository.
        /// </summary>
        public MonitoringPagesTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>
        /// A single-entry server list shared by the Windows server rows of the theory below.
        /// </summary>
        private static readonly List<SelectListItem> Servers = new() { new("WEB01", "B2400000-0000-4000-8000-000000000001") };

        /// <summary>
        /// Each row holds a controller, an action, a model and a marker string, and a null model
        /// covers views rendered without one. Markers such as a selected option check that the
        /// model's selection reached the HTML. For example, the Analysis row selects "42", so that
        /// option alone should carry selected="selected".
        /// </summary>
        public static TheoryData<string, string, object?, string> Views() => new()
        {
            { "ServerConnection", "Index", new ServerConnectionFormModel(), "name=\"SampleIntervalMs\"" },
            { "Alert", "Create", new AlertFormModel { Connected = true, ServerName = "sql01", OsType = "WINDOWS", AvailableDatabases = { "sales" }, AvailableDrives = { "C", "D" }, MdfCheckDatabases = { "sales" } },
              "<option selected=\"selected\">sales</option>" },
            { "Alert", "Edit", new AlertFormModel { IsEdit = true, JobName = "nightly", ServerName = "sql01", Frequency = 5 }, "action=\"/Alert/Connect\"" },
            { "MonitoredJobList", "Index", new MonitoredJobListViewModel { IsAdmin = true, ServerFilterOptions = { new("- ALL SERVER", "- ALL SERVER") } }, "/Alert/OpenEdit" },
            { "ServerHealth", "Index", new List<ServerDropdownItem> { new() { JobID = "a1", ServerAddress = "sql01 | nightly" } }, "id=\"tab-io\"" },
            { "WindowsServer", "Index", new WindowsServerDashboardViewModel { Servers = Servers, LicenseOverUsageMessage = "overused" }, "overused" },
            { "WindowsServer", "HistoricalAlerts", null, "HistoricalAlertDetailsData" },
            { "WindowsServer", "EditAlert", new WindowsServerDashboardViewModel { Servers = Servers }, "name=\"ServiceNotRunningCheck\"" },
            { "WindowsServer", "ServiceConfig", null, "ServiceConfigAdd" },
            { "WindowsServer", "IisConfig", null, "IisConfigAdd" },
            { "WindowsServer", "DiskUsage", null, "DiskStorageTrendData" },
            { "WindowsServer", "ProcessPerformance", new WindowsServerDashboardViewModel { Servers = Servers }, "id=\"processDetailModal\"" },
            { "WindowsServer", "AlertDetails", new WindowsServerDashboardViewModel { Servers = Servers }, "AlertCategoryDetailsData" },
            { "Analysis", "WaitAnalysis", new WaitAnalysisViewModel { Servers = { new() { Value = "0", Text = "All Servers" }, new() { Value = "42", Text = "PG15" } }, SelectedServer = "42" },
              "<option value=\"42\" selected=\"selected\">PG15</option>" },
        };

        [Theory]
        [MemberData(nameof(Views))]
        public async Task Page_RendersItsModel_OnTheLayout(string controller, string action, object? model, string marker)
        {
            // The same Servers and TimeZones pairs go to Render for every row, whatever the view,
            // so one call shape serves all of them.
            var html = await _app.Render(controller, action, model, ("Servers", new List<MonitoredServerRow> { new() { ServerId = 7, FriendlyName = "pg-local", EngineType = "PostgreSQL" } }),
                ("TimeZones", new List<(string, string)> { ("UTC", "UTC") }));

            // sp-shell is the outer class of the layout, so finding it shows the view was rendered
            // within the layout rather than on its own.
            Assert.Contains("class=\"sp-shell\"", html);
            Assert.Contains(marker, html);
        }

        [Fact]
        public async Task SavedServer_IsListed()
        {
            var client = await _app.SignedIn();
            // The page is fetched first so that Token can take the request verification token from
            // it; the Save post below sends that token as __RequestVerificationToken.
            var page = await (await client.GetAsync("/ServerHealth/Index")).Content.ReadAsStringAsync();
            // Eight hex characters of a new GUID give a name that earlier runs against the shared
            // repository are unlikely to have listed already.
            var name = "pg-" + Guid.NewGuid().ToString("N")[..8];

            var save = await client.PostAsync("/ServerConnection/Save", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["FriendlyName"] = name, ["EngineType"] = "PostgreSQL", ["HostName"] = "127.0.0.1", ["Port"] = "5432", ["DefaultDatabase"] = "postgres",
                ["AuthType"] = "1", ["LoginName"] = "postgres", ["Password"] = "postgres", ["SampleIntervalMs"] = "1000", ["TimeZoneId"] = "UTC",
                ["SslMode"] = "None", ["__RequestVerificationToken"] = Token(page),
            }));
            // Save answers with JSON holding ok and message, and the message is the failure text
            // the assertion shows when ok is false.
            var result = JsonDocument.Parse(await save.Content.ReadAsStringAsync()).RootElement;
            Assert.True(result.GetProperty("ok").GetBoolean(), result.GetProperty("message").GetString());

            var list = await client.GetStringAsync("/ServerConnection/GetServers");
            // Matches the three properties as one adjacent camelCase run, so a change in JSON
            // naming or property order fails the test just as a missing row would.
            Assert.Contains($"\"friendlyName\":\"{name}\",\"hostName\":\"127.0.0.1\",\"engineType\":\"PostgreSQL\"", list);
        }

        [Fact]
        public async Task DismissAlerts_LowersTheOpenAlertCount()
        {
            var job = Guid.NewGuid();
            // JobMaster, AlertMe and one Alert_Session_Data_Found row are seeded under a fresh
            // JobID, which gives this job exactly one open alert whose event runs from two hours
            // ago to one hour ago.
            _db.Execute("INSERT INTO JobMaster (JobID, JobName, JobType, IsDeleted) VALUES (@j, N'Dismiss monitor', 8, 0)", ("@j", job));
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, UserID, Pwd, DBName, IsDeleted) VALUES (@j, N'DISMISS01', N'sa', N'', N'master', 0)", ("@j", job));
            _db.Execute("INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime) " +
                        "VALUES (@j, N'CPU', N'CPU at 95%', DATEADD(HOUR, -2, GETDATE()), DATEADD(HOUR, -1, GETDATE()))", ("@j", job));
            var client = await _app.SignedIn("/MonitoredJobList/Index");
            // Reads this job's alertSummary from the health data; Single throws if the job is
            // absent or listed twice, so the count can't come from another row.
            async Task<string?> Count() => JsonDocument.Parse(await client.GetStringAsync("/MonitoredJobList/ServerHealthData")).RootElement
                .EnumerateArray().Single(r => r.GetProperty("jobId").GetGuid() == job).GetProperty("alertSummary").GetString();

            Assert.Equal("1", await Count());
            // DismissAlert takes the job ID as a form field and reports success in its JSON, after
            // which the count is read again from the same endpoint.
            var dismiss = await client.PostAsync("/MonitoredJobList/DismissAlert", new FormUrlEncodedContent(new Dictionary<string, string> { ["jobId"] = job.ToString() }));
            Assert.True(JsonDocument.Parse(await dismiss.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
            Assert.Equal("0", await Count());
        }

        [Fact]
        public async Task ProcessDetail_WhenTheProcedureFindsNoSamples_ReadsThemByNamePrefix()
        {
            const string server = "C2400000-0000-4000-8000-000000000001";
            // Two sqlservr samples, twenty and ten minutes old, with 40 and 60 percent CPU; the
            // expected order of 40 then 60 means the rows come back oldest first.
            foreach (var (minutesAgo, cpu) in new[] { (20, 40.0), (10, 60.0) })
                _db.Execute("INSERT INTO Srvr_Process_by_CPU_Performance (ServerGuid, Timestamp, ProcessName, CPU_UsagePercent, Memory_UsagePercent, NetworkUsageMB) " +
                            "VALUES (@g, DATEADD(MINUTE, -@m, GETDATE()), 'sqlservr', @c, 30, 2)", ("@g", server), ("@m", minutesAgo), ("@c", cpu));
            // The service is built directly over the repository configuration with a null logger,
            // so this test goes around the web app and its sign-in.
            var service = new WindowsServerHealthService(_db.Configuration, NullLogger<WindowsServerHealthService>.Instance);

            // the procedure matches the process name exactly; "sqlserv" is only its beginning
            var rows = await service.GetProcessIndividualUsageAsync(DateTime.Today.AddDays(-1), DateTime.Now, server, "PROCESS_DTL_BY_CPU_OR_NETWORK", "sqlserv");

            Assert.Equal(new[] { 40, 60 }, rows.Select(r => r.AvgCpu));
            Assert.All(rows, r => Assert.Equal("sqlservr", r.Process));
        }

        [Fact]
        public async Task ErrorLogDetail_ListsTheLinesOfTheClickedGroup()
        {
            var job = Guid.NewGuid();
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, UserID, Pwd, DBName, IsDeleted) VALUES (@j, N'ERRLOG01', N'sa', N'', N'master', 0)", ("@j", job));
            // Two login failures that differ only in the client, and two recovery lines, one with
            // extra text, are all logged ten minutes ago for this job.
            foreach (var line in new[] { "Login failed for user 'sa'. Reason: Password did not match. [CLIENT: 10.0.0.5]", "Login failed for user 'sa'. Reason: Password did not match. [CLIENT: 10.0.0.9]",
                                         "Recovery is complete.", "Recovery is complete. This is an informational message only." })
                _db.Execute("INSERT INTO Alert_SQL_Error_Log (JobID, LogDate, Descriptions) VALUES (@j, DATEADD(MINUTE, -10, GETDATE()), @d)", ("@j", job), ("@d", line));
            // early on the first day of the range: a day's groups count from midnight
            _db.Execute("INSERT INTO Alert_SQL_Error_Log (JobID, LogDate, Descriptions) VALUES (@j, @at, N'Recovery is complete.')", ("@j", job), ("@at", DateTime.Today.AddDays(-1).AddMinutes(5)));
            var client = await _app.SignedIn();
            // onPremGroups holds one element per description group, each with its descriptions
            // text and a counts value, covering one day of this job's log.
            var groups = JsonDocument.Parse(await client.GetStringAsync($"/ServerHealth/SqlErrorLogGroups?jobId={job}&osType=WINDOWS&days=1")).RootElement.GetProperty("onPremGroups");

            // Five rows fold into three groups. Each group's counts must then equal the number of
            // lines the detail endpoint returns for that description, which ties the two
            // endpoints' grouping together.
            Assert.Equal(3, groups.GetArrayLength());
            foreach (var group in groups.EnumerateArray())
            {
                // The group text holds spaces, quotes, brackets and colons, so it is escaped
                // before it goes into the query string.
                var detail = await client.GetStringAsync($"/ServerHealth/SqlErrorLogDetail?jobId={job}&days=1&descriptionGroup={Uri.EscapeDataString(group.GetProperty("descriptions").GetString()!)}");
                Assert.Equal(group.GetProperty("counts").GetInt32(), JsonDocument.Parse(detail).RootElement.GetProperty("data").GetArrayLength());
            }
        }
    }
}
