using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SQLPlanner.Models;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>
    /// Wait-Time Analysis stays behind its licence check here (License/Error), so its view is rendered in-process with a model
    /// built as the action builds it.
    /// </summary>
    [Collection("repository")]
    public class WaitAnalysisViewTests
    {
        private readonly WebApplicationFactory<Program> _app;

        public WaitAnalysisViewTests(RepositoryDatabase db)
        {
            _app = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
                c.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SQLPlanner_Compact_DB"] = db.ConnectionString })));
        }

        [Fact]
        public async Task View_RendersOnTheLayout_WithTheServersTheDataCallAndTheDetailForm()
        {
            using var scope = _app.Services.CreateScope();
            var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            http.SetEndpoint(new Endpoint(null, null, "Analysis/WaitAnalysis"));
            var route = new RouteData();
            route.Values["controller"] = "Analysis";
            route.Values["action"] = "WaitAnalysis";
            var view = scope.ServiceProvider.GetRequiredService<ICompositeViewEngine>().GetView(null, "~/Views/Analysis/WaitAnalysis.cshtml", true).View!;
            var model = new WaitAnalysisViewModel
            {
                Servers = { new ServerItem { Value = "0", Text = "All Servers" }, new ServerItem { Value = "42", Text = "PG15" } },
                Timeframes = { new TimeframeItem { Value = "1h", Text = "Last 1 Hour" }, new TimeframeItem { Value = "24h", Text = "Last 24 Hours", Selected = true } },
                SelectedServer = "42",
                LicenseOverUsageMessage = "DBSERVERMONITOR license overused: 3 servers in use, but only 1 are licensed.",
            };
            var viewData = new ViewDataDictionary<WaitAnalysisViewModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
            using var html = new StringWriter();

            await view.RenderAsync(new ViewContext(new ActionContext(http, route, new ActionDescriptor()), view, viewData,
                new TempDataDictionary(http, scope.ServiceProvider.GetRequiredService<ITempDataProvider>()), html, new HtmlHelperOptions()));

            var page = html.ToString();
            Assert.Contains("Wait-Time Analysis</title>", page);
            Assert.Contains("<option value=\"42\" selected=\"selected\">PG15</option>", page);
            Assert.Contains("<option value=\"24h\" selected=\"selected\">Last 24 Hours</option>", page);
            Assert.Contains(model.LicenseOverUsageMessage, page);
            Assert.Contains("'/Analysis/LoadData'", page);
            Assert.Matches("<form method=\"post\" id=\"waOpenForm\" action=\"/Analysis/OpenQueryDetail\">[^/]*(<input[^>]*>\\s*)+<input name=\"__RequestVerificationToken\"", page);
        }
    }
}
