/*
 * Drives the web app's BI subscription actions in-process. Saving an active subscription registers
 * a scheduled task through TaskService, deleting the subscription removes that task, and send-now
 * mails the report as an Excel workbook. Api posts a JSON body to /Bi/Api, names the action in the
 * X-Ajax-Action header, asserts 200 and returns the parsed root element; BiShareExportTests reuses
 * it. The module initializer runs once when the test assembly loads, so every TaskService in any
 * test sees the same temporary task folder. The tests rely on the repository fixture and on a
 * PostgreSQL server on the local machine.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.TaskScheduler;
using MimeKit;
using Npgsql;
using Task = System.Threading.Tasks.Task;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>BI subscriptions and their scheduled tasks, through the web app in-process.</summary>
    [Collection("repository")]
    public class BiSubscriptionScheduleTests
    {
        /// <summary>The tests' scheduled tasks go to a folder of their own, not the machine's.</summary>
        [ModuleInitializer]
        internal static void TaskFolder() =>
            Environment.SetEnvironmentVariable("TASKSCHEDULER_FOLDER", Path.Combine(Path.GetTempPath(), "tasks-" + Guid.NewGuid().ToString("N")));

        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;

        public BiSubscriptionScheduleTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>
        /// Any status other than OK fails inside the helper, so callers only ever receive bodies
        /// from successful calls.
        /// </summary>
        internal static async Task<JsonElement> Api(HttpClient client, string action, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/Bi/Api") { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Ajax-Action", action);
            var response = await client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        [Fact]
        public async Task ActiveSubscription_RegistersItsTask_AndDeletingItRemovesTheTask()
        {
            var client = await _app.SignedIn();
            var dashboardId = Convert.ToInt32(_db.Execute(
                "INSERT INTO sqlp_bi_Dashboards (Title, OwnerAppUserId, IsPublished) VALUES ('Scheduled sales', 1, 1); SELECT SCOPE_IDENTITY()"));

            var saved = await Api(client, "bi.subs.save", new
            {
                dashboardId, recipients = "sched@example.test", scheduleType = "Weekly", scheduleTime = "07:30",
                scheduleDays = "Mon,Fri", exportFormat = "HTML", isActive = true,
            });

            // A null scheduleError means the task was registered. The task name is the fixed
            // prefix plus the new id; for example, id 12 gives SQLMaint_BIReportSubscription_12.
            Assert.Equal(JsonValueKind.Null, saved.GetProperty("scheduleError").ValueKind);
            var id = saved.GetProperty("subscriptionId").GetInt32();
            Assert.Equal("SQLMaint_BIReportSubscription_" + id, saved.GetProperty("taskName").GetString());
            using (var ts = new TaskService())
            {
                var task = ts.GetTask("SQLMaint_BIReportSubscription_" + id);
                Assert.NotNull(task);
                var action = Assert.Single(task.Definition.Actions);
                // The action runs the runner built for net10.0. Its arguments are the same
                // "BIReport_Subscription|<id>" string that the runner's Main receives.
                Assert.EndsWith("net10.0/SQLPlannerBiReportRunner", action.Path);
                Assert.Equal("BIReport_Subscription|" + id, action.Arguments);
                // scheduleDays "Mon,Fri" becomes one weekly trigger with the Monday and Friday
                // flags set, and scheduleTime "07:30" becomes the time of day of the trigger's
                // start boundary.
                var trigger = Assert.IsType<WeeklyTrigger>(Assert.Single(task.Definition.Triggers));
                Assert.Equal(DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, trigger.DaysOfWeek);
                Assert.Equal(new TimeSpan(7, 30, 0), trigger.StartBoundary.TimeOfDay);
            }
            Assert.Equal("SQLMaint_BIReportSubscription_" + id,
                _db.Execute("SELECT TaskName FROM sqlp_bi_Subscriptions WHERE SubscriptionId = @id", ("@id", id)));

            // Deleting the subscription also unregisters its task, so GetTask then finds nothing.
            await Api(client, "bi.subs.delete", new { subscriptionId = id });

            using (var ts = new TaskService())
                Assert.Null(ts.GetTask("SQLMaint_BIReportSubscription_" + id));
        }

        [Fact]
        public async Task ExcelSubscription_SentNow_MailsTheReportAsAWorkbook()
        {
            // The table is rebuilt with exactly two rows, so the subject's {RowCount} renders as
            // 2.
            using (var pg = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres"))
            {
                pg.Open();
                using var cmd = new NpgsqlCommand("DROP TABLE IF EXISTS bi_sendnow_stock; CREATE TABLE bi_sendnow_stock (item text, qty int); " +
                                                  "INSERT INTO bi_sendnow_stock VALUES ('Bolts', 40), ('Nuts', 25);", pg);
                cmd.ExecuteNonQuery();
            }
            var client = await _app.SignedIn();
            // Every object here is created through the API, so the app encrypts the connection
            // password itself, unlike the direct inserts in BiReportRunnerTests.
            var connectionId = (await Api(client, "bi.conn.save", new
            {
                name = "pg-sendnow-" + Guid.NewGuid().ToString("N"), technology = "PostgreSQL", host = "127.0.0.1", port = 5432,
                defaultDatabase = "postgres", authMode = "Sql", username = "postgres", password = "postgres",
            })).GetProperty("connectionId").GetInt64();
            var dashboardId = (await Api(client, "bi.dashboard.save", new
            {
                dashboardId = 0, title = "Stock levels", connectionId,
                widgets = new[] { new { widgetId = 0, widgetType = "table", title = "Stock", queryText = "SELECT item, qty FROM bi_sendnow_stock ORDER BY item", connectionId, sortOrder = 0 } },
            })).GetProperty("dashboardId").GetInt32();
            var subscriptionId = (await Api(client, "bi.subs.save", new
            {
                dashboardId, recipients = "stock-excel@example.test", subject = "{ReportName}: {RowCount} rows", exportFormat = "Excel",
                scheduleType = "Daily", scheduleTime = "06:00", includeData = true, isActive = true,
            })).GetProperty("subscriptionId").GetInt32();

            // Send-now runs the subscription immediately, and its "error" property carries the run
            // status, "Success" on a good run.
            var sent = await Api(client, "bi.subs.sendnow", new { subscriptionId });

            Assert.Equal("Success", sent.GetProperty("error").GetString());
            var mail = Assert.Single(_db.Mail.To("stock-excel@example.test"));
            Assert.Equal("Stock levels: 2 rows", mail.Subject);
            var file = Assert.Single(mail.Attachments.OfType<MimePart>());
            // The attachment name is the report title with its space replaced by an underscore,
            // then a 14-digit stamp and .xlsx.
            Assert.Matches("^Stock_levels_[0-9]{14}\\.xlsx$", file.FileName);
            using var content = new MemoryStream();
            file.Content.DecodeTo(content);
            // An .xlsx file is a zip archive. Finding both item names in the first worksheet's XML
            // shows that the query rows reached the workbook.
            using var zip = new ZipArchive(new MemoryStream(content.ToArray()));
            var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
            Assert.Contains("Bolts", sheet);
            Assert.Contains("Nuts", sheet);
        }
    }
}
