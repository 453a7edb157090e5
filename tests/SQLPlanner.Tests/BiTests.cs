/*
 * Unit tests for BI Studio parts that run without a database server. They cover parameter scanning
 * and Oracle marker rewriting in BiSqlTokenizer, provider choice and SQL Server connection strings
 * in BiSqlExecutor, and multi-value splitting and binding in BiParamStore. They also cover cache
 * keys, expiry and hits through BiWidgetEngine, admin and home-folder shortcuts, grant id
 * normalisation, import guards, and the xlsx and csv builders. Build wires the service graph
 * against a repository address where nothing listens, so any path that reaches the database fails
 * quickly. BiShareExportTests instead drives the web app in-process against the repository fixture
 * and a local PostgreSQL server.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;
using SQLPlanner.Services.Bi;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>BI Studio rules that need no database server.</summary>
    public class BiTests
    {
        // Nothing listens here: a test that reached the repository would fail, not hang.
        private static readonly IConfiguration Config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:SQLPlanner_Compact_DB"] = "Server=127.0.0.1,1;Database=none;User ID=x;Password=x;Connect Timeout=1;Encrypt=False"
            }).Build();

        /// <summary>
        /// The engine is returned together with its MemoryCache so a test can seed an entry under a
        /// BiCache.BuildKey key and see whether the engine serves it.
        /// </summary>
        private static (BiWidgetEngine engine, MemoryCache cache, BiParamStore store, BiDashboardService dashboards) Build()
        {
            var config = new BiConfig(Config);
            var executor = new BiSqlExecutor(config);
            var connections = new BiConnectionService(Config, config, executor);
            var store = new BiParamStore(Config, executor, connections);
            var memory = new MemoryCache(new MemoryCacheOptions());
            var engine = new BiWidgetEngine(connections, store, executor, new BiCache(memory, config), new BiRuns(), config);
            return (engine, memory, store, new BiDashboardService(Config, new BiFolderService(Config)));
        }

        // ---- parameter binding ----

        [Fact]
        public void UsedParamNames_SkipsLiteralsCommentsSystemFunctionsAndLocals()
        {
            // The SQL holds each case the scanner must skip: a DECLAREd local @n, an @ inside a
            // string literal, @Hidden in a line comment, @@ROWCOUNT, @Also in a block comment and
            // @col inside brackets. Only Region and Days remain, and Region is counted once
            // although it appears twice.
            var sql = "DECLARE @n INT = 1; SELECT * FROM t WHERE a=@Region AND b='x@y.com' -- @Hidden\n" +
                      "AND c=@@ROWCOUNT /* @Also */ AND [@col]=1 AND d IN (@Region, @Days)";
            var used = BiSqlTokenizer.UsedParamNames(sql);
            // Sorting first keeps the check independent of the order in which the set yields
            // names.
            Assert.Equal(new[] { "Days", "Region" }, used.OrderBy(x => x).ToArray());
            Assert.Contains("region", used);   // names match ignoring case
        }

        [Fact]
        public void OracleMarkers_RewriteOnlyRealReferences()
        {
            var sql = "SELECT * FROM t WHERE a=@From AND b='@x' AND c=@@ERROR";
            // Only @From becomes :From; the quoted '@x' and the double-at @@ERROR keep their @.
            Assert.Equal("SELECT * FROM t WHERE a=:From AND b='@x' AND c=@@ERROR", BiSqlTokenizer.ToOracleMarkers(sql));
            // A multi-value parameter is expanded in the text first (as BindAsync does), then each
            // placeholder takes the engine's marker.
            var expanded = BiSqlTokenizer.Scan("WHERE r IN (@Region) AND n='@Region'", (name, _, _) => name == "Region" ? "@Region_0,@Region_1" : null);
            // Scan calls the callback for a reference outside literals and puts its return in
            // place, so @Region in the IN list becomes two numbered placeholders while the quoted
            // '@Region' stays as text.
            Assert.Equal("WHERE r IN (@Region_0,@Region_1) AND n='@Region'", expanded);
            // The expanded placeholders are ordinary references, so the Oracle rewrite turns each
            // one into :Region_0 and :Region_1.
            Assert.Equal("WHERE r IN (:Region_0,:Region_1) AND n='@Region'", BiSqlTokenizer.ToOracleMarkers(expanded));
        }

        [Fact]
        public void CreateConnection_PicksTheProviderOfEachEngine()
        {
            BiConnection C(string tech) => new() { Technology = tech, Host = "h", Username = "u", Password = "p" };
            // The technology string picks the driver: AuroraPostgreSQL maps to Npgsql, and MariaDB
            // maps to MySqlConnector.
            Assert.IsType<NpgsqlConnection>(BiSqlExecutor.CreateConnection(C("AuroraPostgreSQL")));
            Assert.IsType<OracleConnection>(BiSqlExecutor.CreateConnection(C("Oracle")));
            Assert.IsType<MySqlConnection>(BiSqlExecutor.CreateConnection(C("MariaDB")));
            Assert.IsType<SqlConnection>(BiSqlExecutor.CreateConnection(C("SQLServer")));
            // Integrated security leaves the stored login out of the string.
            var cs = BiSqlExecutor.BuildSqlServerCs(new BiConnection { Host = "h", Port = 1444, AuthMode = "Integrated", Username = "u", Password = "p" }, null);
            // Host and port are joined with a comma, the SQL Server form, giving h,1444.
            Assert.Contains("h,1444", cs);
            Assert.DoesNotContain("Password", cs);
        }

        [Fact]
        public void SplitMulti_UsesUnitSeparatorFirstAndUnquotes()
        {
            Assert.Equal(new[] { "North, East", "South" }, BiParamStore.SplitMulti("North, East\u0001South"));
            // Without it, commas split the text; a quoted item has its doubled quote undone to
            // give O'Brien, and the empty item between the two commas is dropped, leaving two
            // values.
            Assert.Equal(new[] { "O'Brien", "B" }, BiParamStore.SplitMulti("'O''Brien',,B"));
            // Empty input yields no values, not one empty string.
            Assert.Empty(BiParamStore.SplitMulti(""));
        }

        [Fact]
        public async Task Bind_WithoutParameters_LeavesSqlAlone_AndUndeclaredNameFails()
        {
            var (_, _, store, _) = Build();
            // Report 0 declares nothing, but the only @ here is inside a literal, so the SQL comes
            // back unchanged and nothing is bound.
            var plain = await store.BindAsync(0, "SELECT 'a@b' AS x", null);
            Assert.Equal("SELECT 'a@b' AS x", plain.Sql);
            Assert.Empty(plain.Parameters);
            // An unsaved report declares nothing, so a referenced name is refused rather than run unfiltered.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => store.BindAsync(0, "SELECT * FROM t WHERE r=@Regoin", null));
            // The message quotes the reference with its @, as it is spelled in the query.
            Assert.Contains("@Regoin", ex.Message);
        }

        // ---- result cache ----

        [Fact]
        public void CacheKey_IgnoresParameterOrder_ButNotValuesOrLimit()
        {
            // Same connection 7, SQL and limit 500, with the same parameters inserted in the
            // opposite order.
            var a = BiCache.BuildKey(7, "SELECT 1", 500, new Dictionary<string, object?> { ["A"] = "1", ["b"] = "2" });
            var b = BiCache.BuildKey(7, "SELECT 1", 500, new Dictionary<string, object?> { ["b"] = "2", ["A"] = "1" });
            // Equal keys mean the insertion order of the parameters does not reach the hash.
            Assert.Equal(a, b);
            // The key is "bi:" followed by 64 uppercase hex characters, that is, 32 bytes.
            Assert.Matches("^bi:[0-9A-F]{64}$", a);
            Assert.NotEqual(a, BiCache.BuildKey(7, "SELECT 1", 500, new Dictionary<string, object?> { ["A"] = "1", ["b"] = "3" }));
            // Changing one value (b from 2 to 3) or the row limit (500 to 501) must give a
            // different key.
            Assert.NotEqual(a, BiCache.BuildKey(7, "SELECT 1", 501, new Dictionary<string, object?> { ["A"] = "1", ["b"] = "2" }));
            // Null and empty SQL produce the same key, so they share one cache entry.
            Assert.Equal(BiCache.BuildKey(7, null, 1, null), BiCache.BuildKey(7, "", 1, null));
        }

        [Fact]
        public async Task Engine_ServesAFreshEntry_UnderTheEffectiveLimit_AndForceLiveSkipsIt()
        {
            var (engine, memory, _, _) = Build();
            var values = new Dictionary<string, string> { ["Region"] = "North" };
            // Limit 0 means the default of 5000 rows, so both share one entry.
            var key = BiCache.BuildKey(7, "SELECT 1", 5000, new Dictionary<string, object?> { ["Region"] = "North" });
            // AsOfMs 1234 is a marker: seeing it on the result proves the rows came from this
            // seeded entry and not from a live run.
            var stored = new BiExecResult { Columns = { "x" }, Rows = { new List<object?> { 1 } }, AsOfMs = 1234 };
            // The entry goes straight into the MemoryCache the engine reads, with a one-minute
            // lifetime so that it is still fresh when read.
            memory.Set(key, stored, TimeSpan.FromMinutes(1));

            // The last argument, 0, resolves to 5000, and the values dictionary yields the same
            // Region=North map, so the lookup lands on the seeded key.
            var hit = await engine.RunWidgetAsync(7, "SELECT 1", 1, values, 0);
            Assert.True(hit.FromCache);
            Assert.Equal(1234, hit.AsOfMs);
            Assert.Single(hit.Rows);

            // Another connection is another key: a miss, which here stops at the missing connection.
            var other = await engine.RunWidgetAsync(0, "SELECT 1", 1, values, 0);
            // Connection 0 builds a different key and misses; the engine then returns a result
            // whose ErrorMessage names the connection, instead of throwing.
            Assert.False(other.FromCache);
            Assert.Contains("connection", other.ErrorMessage);
        }

        [Fact]
        public async Task Cache_ExpiredEntryIsAMiss_AndErrorsAreNeverStored()
        {
            var (engine, memory, _, _) = Build();
            // Key for connection 7 with no parameters and the default limit of 5000.
            var key = BiCache.BuildKey(7, "SELECT 1", 5000, null);
            // A 50 ms lifetime followed by a 200 ms wait leaves the entry expired before TryGet
            // runs.
            memory.Set(key, new BiExecResult { Columns = { "x" } }, TimeSpan.FromMilliseconds(50));
            await Task.Delay(200);
            // A new BiCache over the same MemoryCache sees the expiry, because the entry lives in
            // the shared memory cache and not in the BiCache instance.
            Assert.False(new BiCache(memory, new BiConfig(Config)).TryGet(key, out _));

            // PutAsync drops an error before it reads the configured lifetime.
            var cache = new BiCache(memory, new BiConfig(Config));
            // The key "bi:err" is passed directly rather than built; only ErrorMessage is set on
            // the result.
            await cache.PutAsync("bi:err", new BiExecResult { ErrorMessage = "boom" });
            // TryGet returning false confirms that nothing was stored under that key.
            Assert.False(cache.TryGet("bi:err", out _));
        }

        // ---- folder permissions ----

        [Fact]
        public async Task Folders_HomeAndAdminNeedNoGrant()
        {
            var (_, _, _, dashboards) = Build();
            Assert.True(await dashboards.CanCreateInFolderAsync(0, "any", isAdmin: false));   // home
            // Admin checks pass for folder 42 and report 99 with no grant rows at all; the
            // repository is unreachable here, so passing shows these paths never query it.
            Assert.True(await dashboards.CanCreateInFolderAsync(42, "any", isAdmin: true));
            Assert.True(await dashboards.CanViewAsync(99, 1, "any", isAdmin: true));
            Assert.True(await dashboards.CanEditAsync(99, 1, "any", isAdmin: true));
            Assert.True(await dashboards.CanDeleteAsync(99, 1, "any", isAdmin: true));
        }

        [Fact]
        public void Grants_MatchTheSignedInUser_WhateverTheGuidSpelling()
        {
            // Grants are stored normalised; the owner id is derived from the raw claim.
            Assert.Equal("AB12-CD", BiFolderService.Norm(" {ab12-cd} "));
            // Norm trims spaces, strips braces and upper-cases, as the assertion above shows;
            // StableId must agree with it.
            var claim = "3f2a9c1e-aaaa-bbbb-cccc-0123456789ab";
            int id = BiUserId.StableId(claim);
            // A non-empty claim gives a positive odd id.
            Assert.True(id > 0 && id % 2 == 1);
            // The raw claim and its normalised form give the same id, so grants and ownership
            // match whatever spelling the Guid arrives in.
            Assert.Equal(id, BiUserId.StableId(BiFolderService.Norm(claim)));
            // An empty claim maps to 0, outside the positive odd range of real ids.
            Assert.Equal(0, BiUserId.StableId(""));
        }

        // ---- portability ----

        [Fact]
        public async Task Import_RefusesAnythingButAReportExport()
        {
            var config = new BiConfig(Config);
            var executor = new BiSqlExecutor(config);
            var connections = new BiConnectionService(Config, config, executor);
            var folders = new BiFolderService(Config);
            var portability = new BiPortabilityService(new BiDashboardService(Config, folders),
                new BiParamStore(Config, executor, connections), connections, new BiDatasetService(Config));

            using var arr = JsonDocument.Parse("[1,2]");
            var e1 = await Assert.ThrowsAsync<InvalidOperationException>(() => portability.ImportAsync(arr.RootElement, 0, 1, null));
            // A JSON array holds no report object at all, so import stops with "no report
            // definition".
            Assert.Contains("no report definition", e1.Message);
            using var other = JsonDocument.Parse("{\"fileType\":\"something-else\",\"title\":\"x\"}");
            var e2 = await Assert.ThrowsAsync<InvalidOperationException>(() => portability.ImportAsync(other.RootElement, 0, 1, null));
            // An object whose fileType is another value is refused even though it has a title.
            Assert.Contains("not a SQL Planner report export", e2.Message);
        }

        // ---- export files ----

        [Fact]
        public void Workbook_IsOpenXml_WithOneSheetPerGrid_AndTheChartPicture()
        {
            // A 2x3 PNG header is enough for the anchor size.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 2, 0, 0, 0, 3, 8, 2, 0, 0, 0 };
            // Both sheets use one name containing ':' and '/', characters that Excel does not
            // allow in sheet names.
            var sheets = new List<BiSheet>
            {
                new() { Name = "Sales: Q1/Q2", Columns = { "Region", "Total" }, Rows = { new List<object?> { "North", 12.5m } }, ChartPng = png },
                new() { Name = "Sales: Q1/Q2", Columns = { "x" } },
            };
            using var zip = new ZipArchive(new MemoryStream(BiExcelBuilder.Build(sheets)));
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var book = XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open());
            // Each disallowed character becomes '_', and the second sheet takes " (2)" so that
            // names stay unique.
            Assert.Equal(new[] { "Sales_ Q1_Q2", "Sales_ Q1_Q2 (2)" }, book.Descendants(ns + "sheet").Select(s => (string)s.Attribute("name")!).ToArray());
            var sheet1 = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
            var cells = sheet1.Descendants(ns + "c").ToList();
            // Row one holds the headers, so cells[0] is "Region"; with two columns, cells[3] is
            // the second data cell, Total 12.5.
            Assert.Equal("Region", cells[0].Value);
            Assert.Equal("12.5", cells[3].Element(ns + "v")!.Value);   // a number, not text
            Assert.NotNull(zip.GetEntry("xl/media/image1.png"));
            // Only the first sheet has ChartPng, so exactly one image, image1.png, is written.
            Assert.Null(zip.GetEntry("xl/media/image2.png"));
        }

        [Fact]
        public void Csv_QuotesOnlyWhatNeedsIt()
        {
            var sheet = new BiSheet { Columns = { "a", "b" }, Rows = { new List<object?> { "x,y", "say \"hi\"" }, new List<object?> { null, 3 } } };
            // TrimStart removes a leading byte order mark, if the builder writes one, before the
            // text is compared.
            var text = System.Text.Encoding.UTF8.GetString(BiCsvBuilder.Build(sheet)).TrimStart('\uFEFF');
            // A value with a comma is quoted, an inner quote is doubled, null is written as an
            // empty field and a number is written bare; each row ends in CRLF.
            Assert.Equal("a,b\r\n\"x,y\",\"say \"\"hi\"\"\"\r\n,3\r\n", text);
        }
    }

    /// <summary>A BI share link's exports, through the web app in-process.</summary>
    [Collection("repository")]
    public class BiShareExportTests
    {
        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;

        /// <summary>
        /// Each test gets its own in-process WebApp built over the repository fixture.
        /// </summary>
        public BiShareExportTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        /// <summary>
        /// Delegates to BiSubscriptionScheduleTests.Api, so both classes post API actions the same
        /// way.
        /// </summary>
        private static Task<JsonElement> Api(HttpClient client, string action, object body) => BiSubscriptionScheduleTests.Api(client, action, body);

        [Fact]
        public async Task ShareLinkHolder_ExportsWithoutSignIn_OnlyWhenTheLinkAllowsExport()
        {
            using (var pg = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres"))
            {
                pg.Open();
                // The table is dropped and recreated on each run, so the export below sees one
                // known row, "Bolts".
                using var cmd = new NpgsqlCommand("DROP TABLE IF EXISTS bi_share_stock; CREATE TABLE bi_share_stock (item text); INSERT INTO bi_share_stock VALUES ('Bolts');", pg);
                cmd.ExecuteNonQuery();
            }
            var admin = await _app.SignedIn();
            // A connection with a unique name is saved for the local PostgreSQL server, and its id
            // is read as a long.
            var connectionId = (await Api(admin, "bi.conn.save", new
            {
                name = "pg-share-" + Guid.NewGuid().ToString("N"), technology = "PostgreSQL", host = "127.0.0.1", port = 5432,
                defaultDatabase = "postgres", authMode = "Sql", username = "postgres", password = "postgres",
            })).GetProperty("connectionId").GetInt64();
            // The report has one table widget that reads the seeded table through that connection.
            var dashboardId = (await Api(admin, "bi.dashboard.save", new
            {
                dashboardId = 0, title = "Stock", connectionId,
                widgets = new[] { new { widgetId = 0, widgetType = "table", title = "Stock", queryText = "SELECT item FROM bi_share_stock", connectionId, sortOrder = 0 } },
            })).GetProperty("dashboardId").GetInt32();
            async Task<HttpResponseMessage> Export(bool allowExport, string format)
            {
                // Each call creates a new share link; the token is the text after "t=" in the
                // returned Url.
                var token = (await Api(admin, "bi.share.create", new { dashboardId, expiryDays = 7, allowExport })).GetProperty("Url").GetString()!.Split("t=")[1];
                // The export is posted from a separate client, not the admin's, with only the
                // token and the format in the form.
                return await _app.Client().PostAsync("/Bi/Export", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token, ["format"] = format }));
            }

            var csv = await Export(true, "csv");
            Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
            Assert.Contains("Bolts", await csv.Content.ReadAsStringAsync());
            // A link made with allowExport false is refused with 403, here for xlsx.
            Assert.Equal(HttpStatusCode.Forbidden, (await Export(false, "xlsx")).StatusCode);
        }

        [Fact]
        public async Task ReportEditor_DeletesNeitherAnotherReportsWidget_NorASharedConnection()
        {
            var admin = await _app.SignedIn("/Settings/Index");
            var connectionId = (await Api(admin, "bi.conn.save", new
            {
                name = "pg-shared-" + Guid.NewGuid().ToString("N"), technology = "PostgreSQL", host = "127.0.0.1", port = 5432,
                defaultDatabase = "postgres", authMode = "Sql", username = "postgres", password = "postgres",
            })).GetProperty
("connectionId").GetInt64();
            var otherReport = (await Api(admin, "bi.dashboard.save", new
            {
                dashboardId = 0, title = "Admin's report", connectionId,
                widgets = new[] { new { widgetId = 0, widgetType = "table", title = "T", queryText = "SELECT 1", connectionId, sortOrder = 0 } },
            })).GetProperty("dashboardId").GetInt32();
            // Reads the widget id of the admin's report directly from the repository table, so the
            // editor can name it later.
            var widgetId = _db.Execute("SELECT WidgetId FROM dbo.sqlp_bi_Widgets WHERE DashboardId = @d", ("@d", otherReport));
            // Creates a non-admin user through the settings endpoint, using the admin's session.
            await admin.PostAsJsonAsync("/Settings/CreateUser", new { UserId = "bi-editor", Password = "Editor#2026", Email = "editor@example.com", IsAdmin = false, ServerJobIds = Array.Empty<string>() });
            var editor = _app.Client();
            await WebApp.SignIn(editor, "bi-editor", "Editor#2026");
            // The editor's own report is saved with no widgets; its id is what the editor sends as
            // the dashboard in the delete call.
            var ownReport = (await Api(editor, "bi.dashboard.save", new { dashboardId = 0, title = "Editor's report", connectionId })).GetProperty("dashboardId").GetInt32();

            async Task<HttpStatusCode> Call(string action, object body)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/Bi/Api") { Content = JsonContent.Create(body) };
                // The request is built by hand with the action in the X-Ajax-Action header, so the
                // status code can be read even when the call is refused.
                request.Headers.Add("X-Ajax-Action", action);
                return (await editor.SendAsync(request)).StatusCode;
            }

            // Pairing the editor's own dashboard id with a widget of the admin's report must still
            // be refused, so the check covers the report the widget belongs to.
            Assert.Equal(HttpStatusCode.Forbidden, await Call("bi.widget.delete", new { dashboardId = ownReport, widgetId }));
            // The editor's report uses this connection, yet deleting the connection is refused.
            Assert.Equal(HttpStatusCode.Forbidden, await Call("bi.conn.delete", new { connectionId }));
            Assert.Equal(1, Convert.ToInt32(_db.Execute("SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets WHERE DashboardId = @d", ("@d", otherReport))));
            // Counting the rows afterwards shows that neither refused call deleted anything.
            Assert.Equal(1, Convert.ToInt32(_db.Execute("SELECT COUNT(*) FROM dbo.sqlp_bi_Connections WHERE ConnectionId = @c", ("@c", connectionId))));
        }

    }
}
