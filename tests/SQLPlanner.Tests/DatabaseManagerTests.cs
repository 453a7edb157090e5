/*
 * Drives the Database Manager pages through a signed-in client of the in-process web app, against
 * the PostgreSQL server on the loopback address. Servers are saved and tested, queries come back
 * as JSON columns and rows, and a server owned by another user answers 404. A saved dashboard
 * registers a scheduled task and, when its report runs, mails its rows and logs the run. Post and
 * SavePostgres wrap the form posts both tests repeat. Each test builds its own client on the
 * shared repository fixture, so every row it writes is tied to that signed-in user.
 */
extern alias ReportGenerator;
using System.Net;
using System.Text.Json;
using Microsoft.Win32.TaskScheduler;
using ReportGenerator::DatabaseManagerReportGenerator;
using SQLPlanner.Services;
using Task = System.Threading.Tasks.Task;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>DB Manager (Query Studio) through the web app in-process, against PostgreSQL on this machine.</summary>
    [Collection("repository")]
    public class DatabaseManagerTests
    {
        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;

        public DatabaseManagerTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>
        /// Posts a URL-encoded form to a DatabaseManager action and fails the test on any status
        /// but 200. It returns the parsed JSON root, so callers read success, serverId or rows
        /// straight from it.
        /// </summary>
        private static async Task<JsonElement> Post(HttpClient client, string action, Dictionary<string, string> form)
        {
            var response = await client.PostAsync("/DatabaseManager/" + action, new FormUrlEncodedContent(form));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// Saves a PostgreSQL server on the default port 5432 with the given password and returns
        /// the new serverId as text, ready to post back as a form value. A wrong password still
        /// saves; only TestServer shows the difference.
        /// </summary>
        private static async Task<string> SavePostgres(HttpClient client, string name, string password)
        {
            var saved = await Post(client, "SaveServer", new()
            {
                ["ServerName"] = name, ["Technology"] = "PostgreSQL", ["Host"] = "127.0.0.1", ["Port"] = "5432",
                ["DefaultDatabase"] = "postgres", ["Username"] = "postgres", ["Password"] = password,
            });
            return saved.GetProperty("serverId").GetInt32().ToString();
        }

        /// <summary>
        /// The inline VALUES list needs no table. Ordering by amount descending makes North (120)
        /// the first of the two rows.
        /// </summary>
        private const string Sql = "SELECT region, amount FROM (VALUES ('North', 120), ('South', 80)) v(region, amount) ORDER BY amount DESC";

        [Fact]
        public async Task RegisteredServer_IsTheUsers_TestsAndAnswersQueries()
        {
            var client = await _app.SignedIn("/DatabaseManager/Index");
            var serverId = await SavePostgres(client, "pg-query", "postgres");
            // Saved with a wrong password, so TestServer below must answer success false for this
            // server while the first one answers true.
            var wrongId = await SavePostgres(client, "pg-wrong", "not-the-password");

            Assert.True((await Post(client, "TestServer", new() { ["serverId"] = serverId })).GetProperty("success").GetBoolean());
            Assert.False((await Post(client, "TestServer", new() { ["serverId"] = wrongId })).GetProperty("success").GetBoolean());
            // The query runs on the postgres database of the saved server; the JSON holds column
            // names in select order and rows as arrays of values.
            var result = await Post(client, "Query", new() { ["serverId"] = serverId, ["db"] = "postgres", ["sql"] = Sql });
            Assert.Equal(new[] { "region", "amount" }, result.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
            Assert.Equal("North", result.GetProperty("rows")[0][0].GetString());
            Assert.Equal(2, result.GetProperty("rows").GetArrayLength());
            // the licence usage counts the user by the quoted id the server row carries
            Assert.Contains(await new LicenseEntryService(_db.Configuration).GetDbManagerUsageAsync(), u => u.UserName == "admin");

            // Writes a server owned by a different AppUserId straight into the table and takes its
            // identity. Querying it through this user's client must answer 404 rather than run the
            // SQL on another user's server.
            var otherId = _db.Execute("INSERT INTO RegisteredServers (AppUserId, ServerName, Technology, Host) VALUES (@u, 'theirs', 'PostgreSQL', '127.0.0.1'); SELECT SCOPE_IDENTITY()", ("@u", "'someone-else'"));
            var response = await client.PostAsync("/DatabaseManager/Query", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["serverId"] = Convert.ToString(otherId)!, ["db"] = "postgres", ["sql"] = Sql }));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task ScheduledDashboard_RegistersItsTask_And001MailsItsRows()
        {
            var client = await _app.SignedIn("/DatabaseManager/Index");
            var serverId = await SavePostgres(client, "pg-report", "postgres");

            // EmailSubject's {dashboard} is filled from ReportTitle, not Name, and {rows} from the
            // row count, which gives "Sales by region: 2 rows" below. MinRows 0 lets the report go
            // out whatever its row count.
            var saved = await Post(client, "SaveDashboard", new()
            {
                ["ServerId"] = serverId, ["DbName"] = "postgres", ["Name"] = "Regions", ["QueryText"] = Sql,
                ["RawOn"] = "true", ["RawCap"] = "100", ["ReportTitle"] = "Sales by region",
                ["Recipients"] = "regions@example.test", ["EmailSubject"] = "{dashboard}: {rows} rows", ["IncludeData"] = "true",
                ["MinRows"] = "0", ["IntervalMinutes"] = "60",
            });
            var id = saved.GetProperty("dashboardId").GetInt64();
            // Saving must register one scheduled task named SQLMaint_DBManagerReport_ plus the id.
            // Its single action runs the report generator, with the action name and dashboard id
            // joined by a pipe as arguments.
            using (var ts = new TaskService())
            {
                var action = Assert.Single(ts.GetTask("SQLMaint_DBManagerReport_" + id).Definition.Actions);
                Assert.EndsWith("net10.0/DatabaseManagerReportGenerator", action.Path);
                Assert.Equal("DBManager_ReportGenerate|" + id, action.Arguments);
            }

            // Runs the report in-process instead of waiting for the task. It gets the repository
            // connection string, its crypto key and the dashboard id.
            await ReportRunner.GenerateAsync(_db.ConnectionString, RepositoryDatabase.CryptoKey, id, null);

            // Exactly one message must reach the recipient.
            var mail = Assert.Single(_db.Mail.To("regions@example.test"));
            Assert.Equal("Sales by region: 2 rows", mail.Subject);
            // Matching >North< and >120< checks that the values appear as element text in the HTML
            // body, not merely somewhere in the markup.
            Assert.Contains(">North<", mail.HtmlBody);
            Assert.Contains(">120<", mail.HtmlBody);
            // The report log for the dashboard must list this run first with status OK.
            var log = await Post(client, "ReportLog", new() { ["dashboardId"] = id.ToString() });
            Assert.Equal("OK", log.GetProperty("rows")[0].GetProperty("status").GetString());
        }
    }
}
