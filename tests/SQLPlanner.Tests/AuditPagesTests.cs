/*
 * Renders the audit area's pages and drives its job pages through the web app running in-process.
 * The theory renders each view with a sample model on the shared layout, with fired-alert rows
 * passed in view data, and looks for a marker the model should produce. The job test signs in,
 * connects to the fixture's server, saves a server-level audit job, and checks the three places
 * the job then exists: the repository tables, a Windows scheduled task, and the server's audit
 * specification. It then deletes the job through the index page and checks the task is gone.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32.TaskScheduler;
using SQLPlanner.Models;
using Task = System.Threading.Tasks.Task;
using Xunit;
using static SQLPlanner.Tests.WebApp;

namespace SQLPlanner.Tests
{
    /// <summary>The audit pages and the audit jobs, in the web app in-process, the stand-in as the audited server.</summary>
    [Collection("repository")]
    public class AuditPagesTests
    {
        private readonly WebApp _app;
        private readonly RepositoryDatabase _db;

        /// <summary>
        /// Each test class gets its own WebApp over the same shared repository database.
        /// </summary>
        public AuditPagesTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>
        /// Each row is controller, action, model and a string the rendered page must contain. A
        /// null model stands for a page rendered without one.
        /// </summary>
        public static TheoryData<string, string, object?, string> Views() => new()
        {
            { "Audit", "Index", new AuditDashboardViewModel { ByServer = { new() { ServerAddress = "sql01", TotalDML = 3 } } }, "/Audit/AuditLogs?server=sql01" },
            { "Audit", "AuditLogs", new AuditLogsViewModel { ServerOptions = { "sql01", "sql02" }, SelectedServers = { "sql02" } }, "<option value=\"sql02\" selected=\"selected\">" },
            { "Audit", "Export", new AuditExportViewModel { UserOptions = { "joe" } }, "<option>joe</option>" },
            { "Audit", "Integrity", new AuditIntegrityViewModel { Sealed = 1234, StatusError = "seal failed" }, "1,234" },
            { "Audit", "Exclusions", new List<AuditExclusionRuleRow> { new() { RuleID = 5, RuleName = "svc", MatchLogin = "svc%" } }, "Login LIKE svc%" },
            { "Audit", "Alerts", new List<AuditAlertRuleRow> { new() { AlertRuleID = 3, RuleName = "Drops", MatchActionId = "DR" } }, "Failed login rule" },
            { "Audit", "PermissionDenied", new AuditPermissionDeniedViewModel { ServerOptions = { "sql01" } }, "/Audit/PermissionDeniedData" },
            { "Audit", "NewJob", null, "/AuditJob/CreateCdc" },
            { "AuditJob", "Index", new AuditJobsIndexModel { Cdc = { new() { JobId = "j22", JobType = 22, JobName = "cdc1" } } }, "/AuditJob/CreateCdc?jobId=j22" },
            { "AuditJob", "CreateServerLevel", new CreateServerLevelAuditFormModel { Connected = true, ServerName = "sql01", Groups = { new() { ActionGroupName = "FAILED_LOGIN_GROUP", Selected = true } } },
              "value=\"FAILED_LOGIN_GROUP\" checked=\"checked\"" },
            { "AuditJob", "EditServerLevel", new EditServerLevelAuditFormModel { JobId = "j21", AuditJobs = { new("j21", "sql01 | audit") } }, "<option value=\"j21\" selected=\"selected\">" },
            { "AuditJob", "CreateCdc", new CreateCdcAuditFormModel { EditJobId = "j22", Connected = true, Databases = { "Sales" },
              SelectedObjects = { new() { DatabaseName = "Sales", SchemaName = "dbo", TableName = "Orders", Ins = true } } }, "\"tableName\":\"Orders\"" },
        };

        [Theory]
        [MemberData(nameof(Views))]
        public async Task Page_RendersItsModel_OnTheLayout(string controller, string action, object? model, string marker)
        {
            // "Fired" is passed with every page, so the layout is rendered with fired alerts to
            // show whichever page is asked for.
            var html = await _app.Render(controller, action, model, ("Fired", new List<AuditAlertFiredRow> { new() { RuleName = "Failed login rule", LoginName = "hacker" } }));

            // The shell class and the Integrity link come from the layout and the area's
            // navigation, which proves the page was rendered inside the layout.
            Assert.Contains("class=\"sp-shell\"", html);
            Assert.Contains("/Audit/Integrity", html);   // the area's links
            Assert.Contains(marker, html);
        }

        [Fact]
        public async Task ServerLevelAuditJob_SavedOnTheTarget_RegistersItsTask_AndDeleteRemovesIt()
        {
            var client = await _app.SignedIn();
            var target = new SqlConnectionStringBuilder(_db.ConnectionString);
            var page = await (await client.GetAsync("/AuditJob/CreateServerLevel")).Content.ReadAsStringAsync();

            // Only the login category is switched on, and the page that comes back must show its
            // FAILED_LOGIN_GROUP already ticked.
            page = await (await client.PostAsync("/AuditJob/ConnectServerLevel", Form(page, ("ServerName", target.DataSource), ("UserID", target.UserID),
                ("Password", target.Password), ("CategoryLogin", "true"), ("CategoryDdl", "false"), ("CategoryOperation", "false"), ("CategorySecurity", "false")))).Content.ReadAsStringAsync();
            Assert.Contains("value=\"FAILED_LOGIN_GROUP\" checked=\"checked\"", page);
            var job = "audit-" + Guid.NewGuid().ToString("N")[..8];
            // No selectedGroups field is posted, so the save must be refused with this message and
            // no job created.
            var noGroup = await Json(client.PostAsync("/AuditJob/SaveServerLevelJob", Form(page, ("ServerName", target.DataSource), ("JobName", job))));
            Assert.Equal("Please select at least one Audit Group name.", noGroup.GetProperty("message").GetString());

            // selectedGroups is posted twice, once for each group, and both groups have to reach
            // the audit specification checked below.
            var saved = await Json(client.PostAsync("/AuditJob/SaveServerLevelJob", Form(page, ("ServerName", target.DataSource), ("JobName", job),
                ("ExtendedDataPathNonWindows", Path.GetTempPath()), ("selectedGroups", "FAILED_LOGIN_GROUP"), ("selectedGroups", "SUCCESSFUL_LOGIN_GROUP"))));
            Assert.True(saved.GetProperty("success").GetBoolean(), saved.GetProperty("message").GetString());
            // Type 21 is the type this test saves server-level audit jobs under; IsDeleted = 0
            // picks the live row.
            var jobId = _db.Execute("SELECT JobID FROM JobMaster WHERE JobName = @n AND JobType = 21 AND IsDeleted = 0", ("@n", job))!.ToString()!;
            var taskName = (string)_db.Execute("SELECT ScheduleName FROM ScheduleDetailMaster WHERE JobID = @j AND IsDataPullType = 1", ("@j", jobId))!;
            // The schedule row's name is the Windows task's name, and the task's single action
            // passes the job id as its argument.
            using (var ts = new TaskService())
                Assert.Equal(jobId, Assert.Single(ts.GetTask(taskName)!.Definition.Actions).Arguments);
            // The audit specification is read in the server's master database, where the two
            // chosen groups must now be listed.
            using (var master = new SqlConnection(new SqlConnectionStringBuilder(_db.ConnectionString) { InitialCatalog = "master" }.ConnectionString))
            using (var specs = new SqlCommand("SELECT COUNT(*) FROM sys.server_audit_specification_details WHERE audit_action_name IN ('FAILED_LOGIN_GROUP', 'SUCCESSFUL_LOGIN_GROUP')", master))
            {
                master.Open();
                Assert.Equal(2, Convert.ToInt32(specs.ExecuteScalar()));
            }

            var list = await (await client.GetAsync("/AuditJob/Index")).Content.ReadAsStringAsync();
            Assert.Contains($"data-id=\"{jobId}\"", list);
            // The delete is posted from the index page's HTML, and keeps historical data.
            var deleted = await Json(client.PostAsync("/AuditJob/DeleteJob", Form(list, ("jobId", jobId), ("deleteHistoricalData", "false"))));
            Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.GetProperty("message").GetString());
            using (var ts = new TaskService())
                Assert.Null(ts.GetTask(taskName));
            // Deleting leaves the job row in place and flags it with IsDeleted = 1, while the
            // scheduled task is removed.
            Assert.Equal(1, Convert.ToInt32(_db.Execute("SELECT IsDeleted FROM JobMaster WHERE JobID = @j", ("@j", jobId))));
        }

        /// <summary>
        /// Awaits the response and returns the root of its JSON body; the calls above read success
        /// and message from it.
        /// </summary>
        private static async Task<JsonElement> Json(Task<HttpResponseMessage> response) =>
            JsonDocument.Parse(await (await response).Content.ReadAsStringAsync()).RootElement;
    }
}
