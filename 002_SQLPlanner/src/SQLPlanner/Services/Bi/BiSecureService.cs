using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi
{
    /// <summary>
    /// Viewer-safe entry points for reports. It holds no state of its own - it composes
    /// the dashboard lookup, the engine runs, and the export sheet shaping into the
    /// Run/Sheets verbs callers use.
    /// </summary>
    public class BiSecureService
    {
        private readonly BiDashboardService _dashboards;
        private readonly BiDatasetService _datasets;
        private readonly BiFileSourceService _files;
        private readonly BiWidgetEngine _widgetEngine;

        public BiSecureService(BiDashboardService dashboards, BiDatasetService datasets,
                               BiFileSourceService files, BiWidgetEngine widgetEngine)
        {
            _dashboards = dashboards;
            _datasets = datasets;
            _files = files;
            _widgetEngine = widgetEngine;
        }

        /// <summary>
        /// Run one widget by id with the viewer's parameter values (and a connection
        /// override, where permitted). <paramref name="overrideConnectionId"/> replaces the
        /// widget's own connection; file-backed datasets ignore it (those run against
        /// their own source).
        /// </summary>
        public async Task<BiExecResult> RunWidgetByIdAsync(int widgetId, int dashboardId,
            IDictionary<string, string> paramValues, int limit, bool forceLive = false, string? runId = null,
            long overrideConnectionId = 0)
        {
            var widgets = await _dashboards.GetWidgetsAsync(dashboardId);
            var target = widgets.FirstOrDefault(w => w.WidgetId == widgetId);
            // The widget is looked up among this dashboard's widgets, so pairing a widget id with
            // another dashboard's id returns an error.
            if (target == null) return new BiExecResult { ErrorMessage = "That widget is not part of this dashboard." };

            long connId = target.ConnectionId ?? 0;
            // A widget connection of 0 falls back to the dashboard's default connection. If that
            // is also missing, connId stays 0.
            if (connId == 0)
            {
                var dash = await _dashboards.GetDashboardAsync(dashboardId);
                connId = dash?.ConnectionId ?? 0;
            }
            string sql = target.QueryText;

            // Shared dataset override - the live query lives there; this widget kept its
            // own shaping (mapping/calc/filters/chart) applied below.
            if (target.DatasetId is > 0)
            {
                // A shared dataset replaces both the widget's SQL and its connection.
                var ds = await _datasets.GetAsync(target.DatasetId.Value);
                if (ds == null) return new BiExecResult { ErrorMessage = "This widget's shared dataset no longer exists." };
                connId = ds.ConnectionId;
                sql = ds.QueryText;
                // Excel/CSV datasets run against their own source, not a database
                // connection.
                var fileRes = await _files.RunDatasetMarkerAsync(sql, limit);
                // A file-backed dataset returns here. It bypasses both the engine and any
                // connection override, but still gets this widget's shaping.
                if (fileRes != null) return BiDataOpsService.Apply(fileRes, BiDataOpsService.FromChartConfig(target.ChartConfigJson));
            }

            // Connection override: mapping, calcs, filters and chart config stay as saved.
            if (overrideConnectionId > 0) connId = overrideConnectionId;

            var res = await _widgetEngine.RunWidgetAsync(connId, sql,
                dashboardId, paramValues, limit, forceLive, runId);
            // The widget's ChartConfigJson shaping is applied on top of whatever the run returned,
            // including an error result.
            return BiDataOpsService.Apply(res, BiDataOpsService.FromChartConfig(target.ChartConfigJson));
        }

        /// <summary>
        /// Build export sheets for a dashboard (one per widget) by running each against
        /// its connection with the given parameter values. widgetId &gt; 0 limits the
        /// export to that single widget.
        /// </summary>
        public async Task<List<BiSheet>> BuildSheetsAsync(int dashboardId,
            IDictionary<string, string> paramValues, int widgetId, int limit)
        {
            var widgets = await _dashboards.GetWidgetsAsync(dashboardId);
            // An unknown widgetId leaves no widgets, so the export has no sheets.
            if (widgetId > 0) widgets = widgets.Where(w => w.WidgetId == widgetId).ToList();

            var sheets = new List<BiSheet>();
            foreach (var w in widgets)
            {
                // Widgets with neither a query nor a dataset produce no sheet at all.
                if (string.IsNullOrWhiteSpace(w.QueryText) && (w.DatasetId ?? 0) <= 0) continue;
                // Export runs pass no runId, so they can't be stopped individually. They also pass
                // no connection override.
                var res = await RunWidgetByIdAsync(w.WidgetId, dashboardId, paramValues, limit);
                // An untitled widget is named after its id, e.g. "Widget 42".
                var sheet = new BiSheet { Name = string.IsNullOrWhiteSpace(w.Title) ? $"Widget {w.WidgetId}" : w.Title! };
                if (!string.IsNullOrEmpty(res.ErrorMessage))
                {
                    // A failing widget becomes a one-cell "Error" sheet, so the rest of the export
                    // still completes.
                    sheet.Columns.Add("Error"); sheet.Rows.Add(new List<object?> { res.ErrorMessage });
                }
                else
                {
                    sheet.Columns = res.Columns; sheet.Rows = res.Rows;
                }
                sheets.Add(sheet);
            }
            return sheets;
        }
    }
}
