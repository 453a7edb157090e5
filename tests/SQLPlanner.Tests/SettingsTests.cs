/*
 * Drives the Settings page's endpoints through the in-process web app over the shared repository
 * database. Each test signs in, posts JSON or form data, and then checks the effect through a
 * read-back endpoint, direct SQL or the mail captured by the database fixture. The "repository"
 * collection shares one RepositoryDatabase across its classes, and xUnit runs tests in the same
 * collection one after another.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>The Settings page's calls, through the web app in-process, signed in as its users.</summary>
    [Collection("repository")]
    public class SettingsTests
    {
        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own WebApp over the
        /// same shared database.
        /// </summary>
        public SettingsTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>Signs in and returns a client that sends the Settings page's antiforgery token.</summary>
        private async Task<(HttpClient Client, HttpResponseMessage SignIn)> SignIn(string user, string password)
        {
            var client = _app.Client();
            var signIn = await WebApp.SignIn(client, user, password);
            // Only a redirect means the sign-in succeeded; the Settings page is then loaded so the
            // client carries its antiforgery token on later posts. A failed sign-in returns the
            // client unprepared, with the response left for the caller to check.
            if (signIn.StatusCode == HttpStatusCode.Redirect)
                await WebApp.SendsTokenOf(client, "/Settings/Index");
            return (client, signIn);
        }

        /// <summary>
        /// The body is parsed without checking the status code, so an HTML error page makes the
        /// parse throw.
        /// </summary>
        private static async Task<JsonElement> Json(HttpResponseMessage response) =>
            JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        [Fact]
        public async Task SavedEmailSettings_AreReadBack_AndTheTestMailArrives()
        {
            var (admin, _) = await SignIn("admin", "Admin#2026");
            // Reuses the SMTP value already stored in the configuration table; the null-forgiving
            // cast assumes that row exists.
            var smtp = (string)_db.Execute("SELECT val FROM ApplicationConfiguration WHERE ParameterDetails = 'EMAILSETTING' AND [Keys] = 'SMTP'")!;

            var saved = await Json(await admin.PostAsJsonAsync("/Settings/SaveEmailSettings", new
            {
                Mode = "DBMAIL", Smtp = smtp, Port = "SQLPlanner", UserId = "sa", Password = "StandIn#2026", SslRequired = true,
                SendTestEmailTo = "settings-test@example.com",
            }));
            var read = await Json(await admin.GetAsync("/Settings/GetEmailSettings"));

            Assert.True(saved.GetProperty("success").GetBoolean(), saved.GetProperty("message").GetString());
            Assert.Equal("DBMAIL", read.GetProperty("mode").GetString());
            Assert.Equal(smtp, read.GetProperty("smtp").GetString());
            Assert.True(read.GetProperty("sslRequired").GetBoolean());
            // Exactly one captured message for the test address shows that saving with a test
            // recipient sends one test mail.
            Assert.Single(_db.Mail.To("settings-test@example.com"));

            // the page never shows the stored password, so a re-save sends it blank and keeps it
            await admin.PostAsJsonAsync("/Settings/SaveEmailSettings", new { Mode = "DBMAIL", Smtp = smtp, Port = "SQLPlanner", UserId = "sa", Password = "", SendTestEmailTo = "settings-resave@example.com" });
            // The second test mail arriving shows that a save with a blank password still sends
            // mail.
            Assert.Single(_db.Mail.To("settings-resave@example.com"));
        }

        [Fact]
        public async Task CreatedUser_SignsIn_SeesOnlyTheirServer_AndIsRefusedAdminActions()
        {
            // Both servers get a job, a monitoring row, a disk-space row and a CPU alert from the
            // last two hours, so an unrestricted user would see both.
            var (serverA, serverB) = (Guid.NewGuid(), Guid.NewGuid());
            foreach (var (job, server) in new[] { (serverA, "settings-srv-a"), (serverB, "settings-srv-b") })
            {
                _db.Execute("INSERT INTO JobMaster (JobID, JobName, JobType) VALUES (@j, @s, 1)", ("@j", job), ("@s", server));
                _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, Is_Monitoring, IsDeleted) VALUES (@j, @s, 1, 0)", ("@j", job), ("@s", server));
                _db.Execute("INSERT INTO Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB) VALUES (@j, GETDATE(), 'C:', 100, 50)", ("@j", job));
                _db.Execute("INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime) VALUES (@j, N'CPU', N'CPU at 91%', DATEADD(HOUR, -2, GETDATE()), DATEADD(HOUR, -1, GETDATE()))", ("@j", job));
            }
            var (admin, _) = await SignIn("admin", "Admin#2026");

            var created = await Json(await admin.PostAsJsonAsync("/Settings/CreateUser", new
            {
                UserId = "settings-reader", Password = "Reader#2026", Email = "reader@example.com", IsAdmin = false,
                ServerJobIds = new[] { serverA.ToString() },
            }));
            // The new user is limited to server A through ServerJobIds, and its sign-in response
            // is kept to check where it redirects.
            var (reader, signIn) = await SignIn("settings-reader", "Reader#2026");
            var dashboard = await reader.GetStringAsync("/Dashboard/Index");
            // An empty jobId asks for every server, so the result must still be cut down to the
            // servers the user may see.
            var alertDetails = await reader.GetStringAsync("/Report/SpecificAlertDetailsData?jobId=&alertCategoryName=CPU&days=7");
            var ownConfig = await reader.GetAsync($"/ServerHealth/ServerConfigData?jobId={serverA}");
            var otherConfig = await reader.GetAsync($"/ServerHealth/ServerConfigData?jobId={serverB}");
            var refused = await reader.PostAsync("/Settings/DeleteUser", new FormUrlEncodedContent(new Dictionary<string, string> { ["userId"] = "admin" }));
            var deleted = await Json(await admin.PostAsync("/Settings/DeleteUser", new FormUrlEncodedContent(new Dictionary<string, string> { ["userId"] = "settings-reader" })));

            Assert.True(created.GetProperty("success").GetBoolean(), created.GetProperty("message").GetString());
            Assert.Equal("/Dashboard/Index", signIn.Headers.Location!.OriginalString);
            Assert.Contains("settings-srv-a", dashboard);
            Assert.DoesNotContain("settings-srv-b", dashboard);
            Assert.Contains("settings-srv-a", alertDetails);
            Assert.DoesNotContain("settings-srv-b", alertDetails);
            Assert.Equal(HttpStatusCode.OK, ownConfig.StatusCode);
            // Only a non-OK status is required for another server's config; the exact refusal
            // status is left open.
            Assert.NotEqual(HttpStatusCode.OK, otherConfig.StatusCode);

            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.True(deleted.GetProperty("success").GetBoolean());
            // After the delete, the sign-in comes back OK, which here means the login page was
            // shown again rather than a redirect to the dashboard.
            Assert.Equal(HttpStatusCode.OK, (await SignIn("settings-reader", "Reader#2026")).SignIn.StatusCode);
        }
    }
}
