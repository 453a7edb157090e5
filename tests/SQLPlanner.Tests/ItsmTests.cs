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
            await using var serviceNow = ServiceNow::ServiceNowStandIn.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await serviceNow.StartAsync();
            var url = serviceNow.Urls.First();
            var itsm = new ItsmService(_db.Configuration, NullLogger<ItsmService>.Instance);
            await itsm.SaveServiceNowSettingsAsync(new ItsmServiceNowSettingsSaveRequest
                { ServiceNowUser = "snuser", ServiceNowPassword = "snpass", ServiceNowWebUrl = url + "/", TicketCreationMode = "manual" });

            // a Windows CPU alert of the last hour, in a category that requires a ticket
            _db.Execute("INSERT INTO ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES ('ITSM_CPU', 'CPU', 'WIN', 1)");
            _db.Execute("INSERT INTO Alert_Session_Data_Found_Warning_Critical (ServerGuid, ThresholdCategoryName, Warning_Or_Critical, Max_Value, EventDateServer_FromTime, EventDateServer_EndTime) " +
                        "VALUES ('itsm-srv-guid', 'ITSM_CPU', 'CRITICAL', '97', DATEADD(MINUTE, -20, GETDATE()), GETDATE())");
            await itsm.DetectNewTicketsAsync();
            var queued = Assert.Single(await itsm.GetTicketsAsync(null), t => t.AlertCategoryName == "ITSM_CPU");

            var message = await itsm.CreateTicketAsync(queued.Id);
            await itsm.EnsureStatusMasterPopulatedAsync();
            var created = Assert.Single(await itsm.GetTicketsAsync(null), t => t.Id == queued.Id);
            Assert.Equal($"ServiceNow ticket created. Number: {created.IncidentId}, State: 1", message);
            Assert.StartsWith("INC", created.IncidentId);
            Assert.Equal("New", created.TicketStatus);

            // an agent takes the incident in ServiceNow; bulk refresh reads the new state back
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("agent:pw"u8.ToArray()));
            (await http.PatchAsJsonAsync($"{url}/api/now/table/incident/{created.TicketItsmSysId}", new { state = "2" })).EnsureSuccessStatusCode();
            Assert.Equal("ITSM Ticket status refresh completed.", await itsm.BulkRefreshAsync());
            Assert.Equal("In Progress", Assert.Single(await itsm.GetTicketsAsync("In Progress"), t => t.Id == queued.Id).TicketStatus);
        }
    }
}
