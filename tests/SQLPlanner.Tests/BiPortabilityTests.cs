/*
 * Checks that a report exported by BiPortabilityService and then imported becomes a separate
 * report with the same widgets and parameters. It also checks that import links a widget to a
 * local dataset by name, not by the id carried in the bundle. Each test builds the service graph
 * by hand over the repository fixture's configuration. Each writes rows through the same services
 * it later reads them back from. The export is serialized to a JsonElement before import, so
 * import sees the JSON shape a saved file would carry.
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
        /// <summary>
        /// Fixture of the "repository" collection; its Configuration points every service at one
        /// database, and xUnit does not run tests of one collection in parallel.
        /// </summary>
        private readonly RepositoryDatabase _db;

        public BiPortabilityTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task ExportedReport_ImportsAsACopy_WithItsWidgetsAndParameters()
        {
            var config = new BiConfig(_db.Configuration);
            var executor = new BiSqlExecutor(config);
            var connections = new BiConnectionService(_db.Configuration, config, executor);
            var dashboards = new BiDashboardService(_db.Configuration, new BiFolderService(_db.Configuration));
            var parameters = new BiParamStore(_db.Configuration, executor, connections);
            // The portability service is built over the same dashboard, parameter, connection and
            // dataset services the assertions query, so what import writes is what the test reads.
            var portability = new BiPortabilityService(dashboards, parameters, connections, new BiDatasetService(_db.Configuration));

            // SaveDashboardAsync returns the new id, which the widgets and the parameter below are
            // attached to.
            var id = await dashboards.SaveDashboardAsync(new BiDashboard { Title = "Monthly sales", Description = "by region" }, 1);
            await dashboards.SaveWidgetAsync(new BiWidget { DashboardId = id, WidgetType = "table", Title = "Top regions", QueryText = "SELECT region FROM sales WHERE yr = @Year", SortOrder = 0 });
            await dashboards.SaveWidgetAsync(new BiWidget { DashboardId = id, WidgetType = "kpi", Title = "Total", QueryText = "SELECT SUM(amount) FROM sales", SortOrder = 1 });
            // The parameter is declared without the @, while the first widget's query refers to it
            // as @Year; the test later checks that this query text survives import unchanged.
            await parameters.SaveAsync(new BiParameter { DashboardId = id, ParamName = "Year", Label = "Year", DataType = "int", DefaultValue = "2026" });

            // Serializing the export to a JsonElement makes ImportAsync read the serialized
            // property names, as it would from a downloaded file.
            var export = JsonSerializer.SerializeToElement(await portability.ExportAsync(id));
            // The last argument gives the copy its title; the assertions below show it replaces
            // the exported title while the description is kept.
            var copy = await portability.ImportAsync(export, 0, 2, "Monthly sales (copy)");

            // A different id shows that import inserted a new report instead of overwriting the
            // source.
            Assert.NotEqual(id, copy);
            var imported = await dashboards.GetDashboardAsync(copy);
            Assert.Equal("Monthly sales (copy)", imported!.Title);
            Assert.Equal("by region", imported.Description);
            var widgets = await dashboards.GetWidgetsAsync(copy);
            // Widgets come back in SortOrder 0 then 1, so the titles are compared as an ordered
            // sequence.
            Assert.Equal(new[] { "Top regions", "Total" }, widgets.Select(w => w.Title));
            Assert.Equal("SELECT region FROM sales WHERE yr = @Year", widgets[0].QueryText);
            // Assert.Single fails on zero or on several parameters, so a parameter lost or
            // duplicated by import shows here.
            var p = Assert.Single(await parameters.ListAsync(copy));
            Assert.Equal(("Year", "int", "2026"), (p.ParamName, p.DataType, p.DefaultValue));
        }

        [Fact]
        public async Task Import_PointsAWidgetAtTheSharedDatasetOfTheSameName()
        {
            var config = new BiConfig(_db.Configuration);
            var executor = new BiSqlExecutor(config);
            var connections = new BiConnectionService(_db.Configuration, config, executor);
            var dashboards = new BiDashboardService(_db.Configuration, new BiFolderService(_db.Configuration));
            var datasets = new BiDatasetService(_db.Configuration);
            var portability = new BiPortabilityService(dashboards, new BiParamStore(_db.Configuration, executor, connections), connections, datasets);
            // A random suffix keeps the dataset names unique across runs on the shared database,
            // which matters because import matches by name.
            string salesName = "Sales " + Guid.NewGuid().ToString("N");
            // Saving "other" first gives it an id different from "sales"; the bundle below reuses
            // that id so that an id match and a name match disagree.
            var other = await datasets.SaveAsync(new BiDataset { Name = "Other " + Guid.NewGuid().ToString("N"), QueryText = BiDatasetService.FileMarker + "a.csv" }, 1);
            var sales = await datasets.SaveAsync(new BiDataset { Name = salesName, QueryText = BiDatasetService.FileMarker + "b.csv" }, 1);

            // A bundle from another install, where the dataset named salesName had the id that is "other" here.
            var bundle = JsonSerializer.SerializeToElement(new
            {
                title = "Sales board",
                widgets = new[] { new { widgetType = "table", title = "By region", datasetId = other } },
                datasets = new Dictionary<string, object> { [other.ToString()] = new { name = salesName } },
            });
            // The widget's datasetId is looked up in the bundle's datasets table, which gives the
            // name salesName, and that name resolves to the local dataset "sales".
            var id = await portability.ImportAsync(bundle, 0, 1, null);

            // Getting "sales" rather than "other" shows the name lookup won over the raw id.
            Assert.Equal(sales, Assert.Single(await dashboards.GetWidgetsAsync(id)).DatasetId);
            var export = JsonSerializer.SerializeToElement(await portability.ExportAsync(id));
            // A re-export keys the datasets table by the local id and keeps the name beside it, so
            // importing it again resolves the same way.
            Assert.Equal(salesName, export.GetProperty("datasets").GetProperty(sales.ToString()).GetProperty("name").GetString());
        }
    }
}
