using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32.TaskScheduler;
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
        private readonly WebApplicationFactory<Program> _app;

        public BiSubscriptionScheduleTests(RepositoryDatabase db)
        {
            _db = db;
            _app = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
                c.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SQLPlanner_Compact_DB"] = db.ConnectionString })));
        }

        private static async Task<JsonElement> Api(HttpClient client, string action, object body)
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
            var client = _app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            var form = await (await client.GetAsync("/")).Content.ReadAsStringAsync();
            var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            await client.PostAsync("/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["UserName"] = "admin", ["Password"] = "Admin#2026", ["__RequestVerificationToken"] = token,
            }));
            var dashboardId = Convert.ToInt32(_db.Execute(
                "INSERT INTO sqlp_bi_Dashboards (Title, OwnerAppUserId, IsPublished) VALUES ('Scheduled sales', 1, 1); SELECT SCOPE_IDENTITY()"));

            var saved = await Api(client, "bi.subs.save", new
            {
                dashboardId, recipients = "sched@example.test", scheduleType = "Weekly", scheduleTime = "07:30",
                scheduleDays = "Mon,Fri", exportFormat = "HTML", isActive = true,
            });

            Assert.Equal(JsonValueKind.Null, saved.GetProperty("scheduleError").ValueKind);
            var id = saved.GetProperty("subscriptionId").GetInt32();
            Assert.Equal("SQLMaint_BIReportSubscription_" + id, saved.GetProperty("taskName").GetString());
            using (var ts = new TaskService())
            {
                var task = ts.GetTask("SQLMaint_BIReportSubscription_" + id);
                Assert.NotNull(task);
                var action = Assert.Single(task.Definition.Actions);
                Assert.EndsWith("net10.0/SQLPlannerBiReportRunner", action.Path);
                Assert.Equal("BIReport_Subscription|" + id, action.Arguments);
                var trigger = Assert.IsType<WeeklyTrigger>(Assert.Single(task.Definition.Triggers));
                Assert.Equal(DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, trigger.DaysOfWeek);
                Assert.Equal(new TimeSpan(7, 30, 0), trigger.StartBoundary.TimeOfDay);
            }
            Assert.Equal("SQLMaint_BIReportSubscription_" + id,
                _db.Execute("SELECT TaskName FROM sqlp_bi_Subscriptions WHERE SubscriptionId = @id", ("@id", id)));

            await Api(client, "bi.subs.delete", new { subscriptionId = id });

            using (var ts = new TaskService())
                Assert.Null(ts.GetTask("SQLMaint_BIReportSubscription_" + id));
        }
    }
}
