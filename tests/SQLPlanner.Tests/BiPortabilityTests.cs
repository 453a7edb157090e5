/*
 * Round-trips a BI Studio report through export and import against the repository database. The
 * services are wired by hand, sharing one config, SQL executor and connection service. A dashboard
 * with two widgets and a parameter is saved, exported, serialized to a JsonElement and imported
 * under a new title. The checks confirm the copy is a separate dashboard that keeps the
 * description, widgets, query text and parameter.
 */
using System.Text.Json;
using SQLPlanner.Models;
using SQLPlanner.Services.Bi;
using BiWidget = DatabaseManager.Bi.BiWidget;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>BI Studio's export and import of a report, through the repository database.</summary>
    [Collection("repository")]
    public class BiPortabilityTests
    {
        private readonly RepositoryDatabase _db;

        public BiPortabilityTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task ExportedReport_ImportsAsACopy_WithItsWidgetsAndParameters()
        {
            // The dashboard and parameter services that create the original are the same ones the
            // portability service exports from and imports into.
            var config = new BiConfig(_db.Configuration);
            var executor = new BiSqlExecutor(config);
            var connections = new BiConnectionService(_db.Configuration, config, executor);
            var dashboards = new BiDashboardService(_db.Configuration, new BiFolderService(_db.Configuration));
            var parameters = new BiParamStore(_db.Configuration, executor, connections);
            var portability = new BiPortabilityService(dashboards, parameters, connections);

            var id = await dashboards.SaveDashboardAsync(new BiDashboard { Title = "Monthly sales", Description = "by region" }, 1);
            // SortOrder 0 and 1 fix the order the widgets must come back in, on both the original
            // and the copy.
            await dashboards.SaveWidgetAsync(new BiWidget { DashboardId = id, WidgetType = "table", Title = "Top regions", QueryText = "SELECT region FROM sales WHERE yr = @Year", SortOrder = 0 });
            await dashboards.SaveWidgetAsync(new BiWidget { DashboardId = id, WidgetType = "kpi", Title = "Total", QueryText = "SELECT SUM(amount) FROM sales", SortOrder = 1 });
            await parameters.SaveAsync(new BiParameter { DashboardId = id, ParamName = "Year", Label = "Year", DataType = "int", DefaultValue = "2026" });

            // The export is turned into a JsonElement, which is the form ImportAsync takes.
            var export = JsonSerializer.SerializeToElement(await portability.ExportAsync(id));
            var copy = await portability.ImportAsync(export, 0, 2, "Monthly sales (copy)");

            // Importing creates a new dashboard instead of overwriting the one it came from.
            Assert.NotEqual(id, copy);
            var imported = await dashboards.GetDashboardAsync(copy);
            Assert.Equal("Monthly sales (copy)", imported!.Title);
            Assert.Equal("by region", imported.Description);
            var widgets = await dashboards.GetWidgetsAsync(copy);
            Assert.Equal(new[] { "Top regions", "Total" }, widgets.Select(w => w.Title));
            // The query text, including its @Year reference, is copied unchanged.
            Assert.Equal("SELECT region FROM sales WHERE yr = @Year", widgets[0].QueryText);
            // Exactly one parameter comes across, with its name, type and default value intact.
            var p = Assert.Single(await parameters.ListAsync(copy));
            Assert.Equal(("Year", "int", "2026"), (p.ParamName, p.DataType, p.DefaultValue));
        }
    }
}
