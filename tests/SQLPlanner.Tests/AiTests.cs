using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>The AI Dashboard and the AI Assistant through the web app's own services, against the AI model stand-in.</summary>
    [Collection("repository")]
    public class AiTests : IAsyncDisposable
    {
        private readonly RepositoryDatabase _db;
        private readonly WebApp _app;
        private readonly WebApplication _model = AiModelStandIn.Program.Start(0, new[] { "llama3" });

        public AiTests(RepositoryDatabase db) { _db = db; _app = new WebApp(db); }

        public async ValueTask DisposeAsync()
        {
            await _model.DisposeAsync();
            await _app.DisposeAsync();
        }

        /// <summary>
        /// Climbs from the test output folder through its parents until one holds 002_SQLPlanner.
        /// If none does, GetDirectoryName returns null at the root, and the next Path.Combine
        /// throws instead of looping forever.
        /// </summary>
        private static string SourceFolder()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "002_SQLPlanner"))) dir = Path.GetDirectoryName(dir)!;
            return Path.Combine(dir, "002_SQLPlanner", "src");
        }

        /// <summary>The AI settings as the Settings page saves them: Ollama on the stand-in.</summary>
        private async Task<IServiceScope> OllamaConfigured()
        {
            // The caller owns this scope and disposes it with using. The saved settings and the
            // services resolved afterwards come from the same scope.
            var scope = _app.Services.CreateScope();
            var saved = await scope.ServiceProvider.GetRequiredService<ISettingsService>().SaveAiSettingsAsync(new SaveAiSettingsRequest
            {
                Provider = "Ollama", ApiUrl = _model.Urls.First(), Model = "llama3", MaxTokens = "1500", AgreeTerms = true,
            });
            Assert.True(saved.Success, saved.Message);
            return scope;
        }

        [Fact]
        public void Catalog_LoadsTheShippedFile_EachEntryRunningARepositoryProcedure()
        {
            var src = SourceFolder();
            var scripts = string.Join("\n", Directory.GetFiles(Path.Combine(src, "Database"), "*.sql").Select(File.ReadAllText));

            var catalog = new QueryCatalogService(new HostingEnvironment { ContentRootPath = src }, NullLogger<QueryCatalogService>.Instance).GetAll();

            Assert.NotEmpty(catalog);
            // The count of distinct Ids equals the count of entries, so no two catalog entries
            // share an Id.
            Assert.Equal(catalog.Count, catalog.Select(c => c.Id).Distinct().Count());
            foreach (var entry in catalog)
            {
                // Dropping "\r" lets scripts saved with CRLF line endings match. The "\n" after
                // the name stops a procedure whose name merely starts with QueryProcName from
                // counting as a match.
                Assert.Contains("CREATE PROCEDURE " + entry.QueryProcName + "\n", scripts.Replace("\r", ""));
                Assert.StartsWith("EXEC " + entry.QueryProcName, entry.ExampleCommand);
            }
        }

        [Fact]
        public async Task Generate_RunsTheCatalogQueriesTheModelPicksForTheQuestion()
        {
            var job = Guid.NewGuid();
            // A fresh JobID keeps this server's rows apart from other tests' rows in the shared
            // database. The test needs one monitored server and one drive row for it.
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, Is_Monitoring, IsDeleted) VALUES (@j, 'ai-dashboard-srv', 1, 0)", ("@j", job));
            _db.Execute("INSERT INTO Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB) VALUES (@j, GETDATE(), 'E:', 200, 20)", ("@j", job));
            using var scope = await OllamaConfigured();

            // JobId "ALL" asks for a dashboard across every monitored server, so the seeded server
            // must show up among the rows.
            var dashboard = await scope.ServiceProvider.GetRequiredService<IAiDashboardService>().GenerateDashboardAsync(
                new AiDashboardRequest { JobId = "ALL", Prompt = "Show the free space of every drive", Days = 7 });

            Assert.True(dashboard.Success, dashboard.Error);
            Assert.Equal("llama3", dashboard.Model);
            Assert.All(dashboard.Widgets, w => Assert.Null(w.Error));
            // Exactly one widget must have run the all-servers disk space procedure. Its rows are
            // matched by column: server address first, then drive name.
            var drives = Assert.Single(dashboard.Widgets, w => w.Sql == "EXEC dbo.usp_all_srvr_disk_space_rpt");
            Assert.Contains(drives.Rows, r => r[0] == "ai-dashboard-srv" && r[1] == "E:");
        }

        [Fact]
        public async Task Ask_InTheOllamaShape_AnswersFromTheServersDataAndKeepsTheConversation()
        {
            var job = Guid.NewGuid().ToString();
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, Is_Monitoring, IsDeleted) VALUES (@j, 'ai-assistant-srv', 1, 0)", ("@j", job));
            _db.Execute("INSERT INTO Agent_Job_History (JobID, Agent_job_id, AgentJobName, step_id, step_name, run_datetime, LastRunOutcome) VALUES (@j, 'a1', 'Nightly index rebuild', 0, '(Job outcome)', GETDATE(), 'Failed')", ("@j", job));
            using var scope = await OllamaConfigured();
            var session = Guid.NewGuid().ToString();

            // The null argument sits between the question and the session id. The "admin" user is
            // the last argument.
            var reply = await scope.ServiceProvider.GetRequiredService<IAIAssistantService>().AskAsync(job, "Did an agent job fail?", null, session, "admin");

            Assert.True(reply.Success, reply.Error);
            Assert.Contains("Did an agent job fail?", reply.Answer);
            Assert.Contains("\"Nightly index rebuild\"", reply.Answer);
            Assert.True(reply.TokensUsed > 0);
            // The new session id makes this count independent of other tests. The two expected
            // rows come from the single ask made above.
            Assert.Equal(2, Convert.ToInt32(_db.Execute("SELECT COUNT(*) FROM AIChat_History WHERE SessionId = @s", ("@s", session))));
        }
    }
}
