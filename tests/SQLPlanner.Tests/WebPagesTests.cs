/*
 * Drives the web app in-process through an HttpClient: each test signs in as the seeded
 * administrator, writes the rows it needs straight into the shared repository database, fetches a
 * page and checks the rendered HTML for those rows. Seeded names carry eight hex digits of a new
 * Guid, so they can be picked out among rows that other tests leave in the same database. Form and
 * JSON posts first read an antiforgery token off a rendered page and send it back with the post.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;
using static SQLPlanner.Tests.WebApp;

namespace SQLPlanner.Tests
{
    /// <summary>The pages of the menu, dashboard, licence, customers, handover notes, job log and event log, rendered in-process for the signed-in administrator.</summary>
    [Collection("repository")]
    public class WebPagesTests
    {
        /// <summary>
        /// Shared by every class in the "repository" collection, so rows written here stay for
        /// later tests; xUnit runs the tests of one collection one at a time.
        /// </summary>
        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own WebApp around the
        /// one shared database.
        /// </summary>
        public WebPagesTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>A client signed in as the seeded administrator.</summary>
        private async Task<HttpClient> SignedIn()
        {
            var client = _app.Client();
            // Sign-in answers with a redirect on success; any other status fails the test here,
            // before any page is fetched.
            Assert.Equal(HttpStatusCode.Redirect, (await SignIn(client, "admin", "Admin#2026")).StatusCode);
            return client;
        }

        private static async Task<string> Page(HttpClient client, string url)
        {
            // Any status but 200 fails the test, a redirect back to sign-in included, so callers
            // always get a page body.
            var response = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task Menu_ListsEverySiteNavigationItem_AndTheHeaderLinksToIt()
        {
            var html = await Page(await SignedIn(), "/Menu/Index");

            Assert.Contains("href=\"/Menu/Index\"", html);
            // The page must render exactly one action list item per navigation item, summed over
            // all categories; one link too many or too few changes the count.
            Assert.Equal(SQLPlanner.Helpers.SiteNavigation.Categories.Sum(c => c.Items.Count), Regex.Matches(html, "class=\"list-group-item list-group-item-action\"").Count);
            Assert.Contains("href=\"/Help/AutomateBackup\" title=\"How to automate Backup, AutoRestore and DBCC CheckDB.\"", html);
            Assert.Contains("href=\"https://product-docs.example/docs/\"", html);
        }

        [Fact]
        public async Task Dashboard_ShowsCpuSeriesDisksAndLongQueryRanges()
        {
            var job = Guid.NewGuid();
            var server = "dashpage-" + job.ToString("N")[..8];
            // The JobMaster and AlertMe rows tie the job to the server address, which labels the
            // chart series; the three metric rows below hang off the same job id and are stamped
            // an hour back.
            _db.Execute("INSERT INTO dbo.JobMaster (JobID, JobName, JobType, IsDeleted) VALUES (@j, 'dash page', 2, 0)", ("@j", job));
            _db.Execute("INSERT INTO dbo.AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, @a, 0)", ("@j", job), ("@a", server));
            _db.Execute("INSERT INTO dbo.Alert_CPU_Usage (JobID, EventDateTime, SQLCPU_Usage) VALUES (@j, @t, 41)", ("@j", job), ("@t", DateTime.Now.AddHours(-1)));
            _db.Execute("INSERT INTO dbo.Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB) VALUES (@j, @t, 'Q:\\', 100, 25)", ("@j", job), ("@t", DateTime.Now.AddHours(-1)));
            _db.Execute("INSERT INTO dbo.Alert_LongRunningQuery_Monitoring_ExEv (JobID, QueryCompletedEndDatetime, _database_name, CPU_Time_Sec) VALUES (@j, @t, 'Sales', 12)", ("@j", job), ("@t", DateTime.Now.AddHours(-1)));

            var html = await Page(await SignedIn(), "/Dashboard/Index");

            // The regex finds the dataset labelled with this server and requires 41 somewhere in
            // its data array before the closing bracket.
            Assert.Matches("\"label\":\"" + server + "\",\"data\":\\[[^\\]]*41", html);
            Assert.Contains($"data-server=\"{server}\" data-drive=\"Q:\\\"", html);
            // Compared ignoring case, so the Guid may be written in upper or lower case in the
            // attribute.
            Assert.Contains($"data-job=\"{job}\" data-db=\"Sales\" data-range=\"4\"", html, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public async Task License_ShowsMachineIdsAndUsage_AndOffersTheUpdateForm()
        {
            var server = "licpage-" + Guid.NewGuid().ToString("N")[..8];
            // Only ServerAddress matters to this page; the JobID is a throwaway Guid.
            _db.Execute("INSERT INTO dbo.AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, @a, 0)", ("@j", Guid.NewGuid()), ("@a", server));

            var html = await Page(await SignedIn(), "/License/Index");

            Assert.Contains("Current CPU ID", html);
            // The server must show as a list item of its own among the listed servers.
            Assert.Contains($"<li class=\"list-group-item\">{server}</li>", html);
            Assert.Contains("action=\"/License/Update\"", html);
        }

        [Fact]
        public async Task Customer_BlankNameIsRefused_ANewCustomerIsListed()
        {
            var client = await SignedIn();
            // The token is read once from the rendered Customer page and sent as a form field with
            // both posts.
            var token = Token(await Page(client, "/Customer/Index"));
            var name = "Cust " + Guid.NewGuid().ToString("N")[..8];
            // A local helper, so the refused and the accepted post differ only in the name.
            Task<HttpResponseMessage> Create(string n) => client.PostAsync("/Customer/Create", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["name"] = n, ["city"] = "Oslo", ["country"] = "Norway", ["__RequestVerificationToken"] = token,
            }));

            // A name of spaces only counts as blank: the response carries the validation message
            // instead of a redirect.
            Assert.Contains("Customer Name is required.", await (await Create("  ")).Content.ReadAsStringAsync());
            var created = await Create(name);
            // A successful create redirects back to the list.
            Assert.Equal("/Customer/Index", created.Headers.Location!.OriginalString);

            var html = await Page(client, "/Customer/Index");
            Assert.Contains("Customer added successfully.", html);
            // The new name shows up as an input value on the list page.
            Assert.Contains($"value=\"{name}\"", html);
        }

        [Fact]
        public async Task HandoverNote_TooShortIsRefused_ASavedNoteIsListedAndEditable()
        {
            var client = await SignedIn();
            // JSON posts carry no form fields, so the token goes in a default request header and
            // rides on every later call of this client.
            client.DefaultRequestHeaders.Add("RequestVerificationToken", Token(await Page(client, "/HandoverNotes/Create")));
            var text = "Disk Q: on SQL09 at 91 %, ticket " + Guid.NewGuid().ToString("N")[..8];

            // A two-character message is refused with the message checked below.
            var tooShort = await client.PostAsJsonAsync("/HandoverNotes/Save", new { message = "ok" });
            Assert.Contains("Please enter Handover information.", await tooShort.Content.ReadAsStringAsync());
            var saved = await client.PostAsJsonAsync("/HandoverNotes/Save", new { message = text });
            Assert.Contains("\"success\":true", await saved.Content.ReadAsStringAsync());

            var list = await Page(client, "/HandoverNotes/Index");
            // The edit id is taken from the link that follows this note's paragraph and its
            // "Created By - admin" line; an empty group means no such link was rendered.
            var id = Regex.Match(list, Regex.Escape(text) + "</p>\\s*<div[^>]*>[^<]*Created By - admin[^<]*</div>\\s*<a[^>]*href=\"/HandoverNotes/Edit/(\\d+)\"").Groups[1].Value;
            Assert.NotEmpty(id);
            // The edit page must hold the saved text inside its textarea.
            Assert.Contains(text + "</textarea>", await Page(client, "/HandoverNotes/Edit/" + id));
        }

        [Fact]
        public async Task JobLog_OffersTheServersOfTheMaintenanceJobs()
        {
            var server = "logpage-" + Guid.NewGuid().ToString("N")[..8];
            // Only a BackupJobConfiguration row is seeded, yet its server must show in the job
            // log's server dropdown.
            _db.Execute("INSERT INTO dbo.BackupJobConfiguration (BackupID, JobID, ServerAddress) VALUES (@b, @j, @s)", ("@b", Guid.NewGuid()), ("@j", Guid.NewGuid()), ("@s", server));

            var html = await Page(await SignedIn(), "/JobExecLog/Index");

            Assert.Contains($"<option value=\"{server}\">{server}</option>", html);
        }

        [Fact]
        public async Task EventLog_AnalyticsOffersServersWithEvents_AndTheSelectionPageRenders()
        {
            var guid = "EVPAGE-" + Guid.NewGuid().ToString("N")[..8];
            // The ServerGuid is put in no monitoring list, so the analytics page labels it with
            // that note.
            _db.Execute("INSERT INTO dbo.EventLogMonitoring (ServerGuid, ComputerName, EventSource, EventType, Message, TimeGenerated) VALUES (@g, 'EVHOST', 'Disk', 'Error', 'bad block', @t)",
                ("@g", guid), ("@t", DateTime.Now));
            var client = await SignedIn();

            var html = await Page(client, "/EventLog/Analytics");
            Assert.Contains($"<option value=\"{guid}\">EVHOST (not in event-log monitoring list)</option>", html);
            // The selection page only has to render its server table.
            Assert.Contains("id=\"tblServers\"", await Page(client, "/EventLog/ServerSelection"));
        }
    }
}
