/*
 * Drives ItsmService against a ServiceNow-compatible server started in-process on a free port.
 * Alert rows are inserted into the repository, and DetectNewTicketsAsync queues tickets only for
 * categories switched on in the ticket rules. CreateTicketAsync sends a queued ticket, and
 * BulkRefreshAsync reads incident states back. Each test first switches on its category with
 * RequireTicket.
 */
extern alias ServiceNow;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>ITSM tickets through ItsmService, against the ServiceNow replacement on a free port.</summary>
    [Collection("repository")]
    public class ItsmTests
    {
        private readonly RepositoryDatabase _db;

        public ItsmTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task TicketForAnAlert_IsCreated_AndBulkRefreshReadsItsNewState()
        {
            // Port 0 lets the server bind any free port; the actual address is read from Urls
            // after it starts.
            await using var serviceNow = ServiceNow::ServiceNowStandIn.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await serviceNow.StartAsync();
            var url = serviceNow.Urls.First();
            var itsm = new ItsmService(_db.Configuration, NullLogger<ItsmService>.Instance);
            // The settings point the service at that server. Manual mode matches the flow here,
            // where detection queues a ticket and CreateTicketAsync is called explicitly.
            await itsm.SaveServiceNowSettingsAsync(new ItsmServiceNowSettingsSaveRequest
                { ServiceNowUser = "snuser", ServiceNowPassword = "snpass", ServiceNowWebUrl = url + "/", TicketCreationMode = "manual" });

            // a Windows CPU alert of the last hour, its seeded category switched on as Ticket Rules saves it
            await RequireTicket(itsm, "WIN", "CPU");
            _db.Execute("INSERT INTO Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, Max_Value, EventDateServer_FromTime, EventDateServer_EndTime) " +
                        "VALUES ('itsm-srv-guid', 'CPU', 'CRITICAL', '97', DATEADD(MINUTE, -20, GETDATE()), GETDATE())");
            // Detection must queue exactly one ticket, with the alert's server GUID as its
            // ServerName.
            await itsm.DetectNewTicketsAsync();
            var queued = Assert.Single(await itsm.GetTicketsAsync(null), t => t.ServerName == "itsm-srv-guid");

            var message = await itsm.CreateTicketAsync(queued.Id);
            // Run before reading the ticket back, so its stored state 1 shows as the status text
            // New.
            await itsm.EnsureStatusMasterPopulatedAsync();
            var created = Assert.Single(await itsm.GetTicketsAsync(null), t => t.Id == queued.Id);
            Assert.Equal($"ServiceNow ticket created. Number: {created.IncidentId}, State: 1", message);
            Assert.StartsWith("INC", created.IncidentId);
            Assert.Equal("New", created.TicketStatus);

            // an agent takes the incident in ServiceNow; bulk refresh reads the new state back
            using var http = new HttpClient();
            // The "u8" literal yields the UTF-8 bytes of agent:pw for the Basic header.
            http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("agent:pw"u8.ToArray()));
            (await http.PatchAsJsonAsync($"{url}/api/now/table/incident/{created.TicketItsmSysId}", new { state = "2" })).EnsureSuccessStatusCode();
            Assert.Equal("ITSM Ticket status refresh completed.", await itsm.BulkRefreshAsync());
            Assert.Equal("In Progress", Assert.Single(await itsm.GetTicketsAsync("In Progress"), t => t.Id == queued.Id).TicketStatus);
        }

        [Fact]
        public async Task SeededSqlCategory_SwitchedOn_IsDetected_AndOneLeftOff_IsNot()
        {
            var itsm = new ItsmService(_db.Configuration, NullLogger<ItsmService>.Instance);
            await RequireTicket(itsm, "SQL", "DEADLOCK");
            var job = Guid.NewGuid();
            // The AlertMe row ties the job to a server address, which the queued ticket then
            // reports as its ServerName.
            _db.Execute("INSERT INTO AlertMe (JobID, ServerAddress, IsDeleted) VALUES (@j, 'itsm-sql-srv', 0)", ("@j", job));
            // the two findings as the alert collector (AlertMethods.Raise) writes them
            foreach (var category in new[] { "DEADLOCK", "BLOCKING" })
                _db.Execute("INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime, Dismiss) VALUES (@j, @c, '1', GETDATE(), GETDATE(), 0)",
                    ("@j", job), ("@c", category));
            await itsm.DetectNewTicketsAsync();
            var queued = Assert.Single(await itsm.GetTicketsAsync(null), t => t.ServerName == "itsm-sql-srv");
            // Only DEADLOCK is queued: BLOCKING's finding exists too, but its rule stays off.
            Assert.Equal(("DEADLOCK", "SQL", "NEW"), (queued.AlertCategoryName, queued.ServerTypeSqlWin, queued.TicketStatus));
        }

        /// <summary>Switches on a seeded category, off on a fresh install, as the Ticket Rules page saves it.</summary>
        private static async Task RequireTicket(ItsmService itsm, string source, string category)
        {
            // The rule must still be off before it is switched on. Only IsRequired is sent, keyed
            // by the rule's id.
            var rule = Assert.Single(await itsm.GetAlertRulesAsync(), r => r.SourceSqlWin == source && r.AlertCategoryName == category);
            Assert.False(rule.IsRequired);
            await itsm.SaveAlertRulesAsync(new List<ItsmAlertRuleUpdate> { new() { Id = rule.Id, IsRequired = true } });
        }
    }
}
