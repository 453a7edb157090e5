using System.Text.Json;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi
{
    /// <summary>
    /// Export / import / duplicate of whole reports.
    ///
    /// Export captures everything that makes a report a report - layout, widgets, data
    /// sources, formatting/conditional-format config, and parameters - into one portable
    /// JSON document, and records the name and technology of every connection it references
    /// so the file can be opened on a DIFFERENT SQL Planner install than the one it came
    /// from. Import maps connection references to whatever connections exist on the target
    /// install, matching by name.
    ///
    /// One known limitation, by design: the CONTENTS of a local Excel/CSV file used as a
    /// data source aren't embedded. That file lives on the originating server's disk, not
    /// in the report, so there is nothing here to carry across - and pretending otherwise
    /// (shipping an arbitrary amount of uploaded data inside a JSON blob) would be the
    /// wrong trade. The SOURCE reference is preserved; re-upload the file on the target.
    /// </summary>
    public class BiPortabilityService
    {
        private readonly BiDashboardService _dashboards;
        private readonly BiParamStore _params;
        private readonly BiConnectionService _connections;
        private readonly BiDatasetService _datasets;

        public BiPortabilityService(BiDashboardService dashboards, BiParamStore paramStore,
                                    BiConnectionService connections, BiDatasetService datasets)
        {
            _dashboards = dashboards;
            _params = paramStore;
            _connections = connections;
            _datasets = datasets;
        }

        /// <summary>Serialise a report to the portable bundle, or null if it doesn't exist.</summary>
        public async Task<object?> ExportAsync(int dashboardId)
        {
            var dash = await _dashboards.GetDashboardAsync(dashboardId);
            if (dash == null) return null;

            var widgets = await _dashboards.GetWidgetsAsync(dashboardId);
            var parameters = await _params.ListAsync(dashboardId);

            // Collects every connection the report touches: the dashboard default, each widget,
            // and each parameter lookup. Ids of 0 or less mean none. The set lists a connection
            // shared by many widgets only once.
            var usedConnIds = new HashSet<long>();
            if (dash.ConnectionId.HasValue && dash.ConnectionId > 0) usedConnIds.Add(dash.ConnectionId.Value);
            foreach (var w in widgets) if (w.ConnectionId.HasValue && w.ConnectionId > 0) usedConnIds.Add(w.ConnectionId.Value);
            foreach (var p in parameters) if (p.LookupConnectionId.HasValue && p.LookupConnectionId > 0) usedConnIds.Add(p.LookupConnectionId.Value);

            // Keyed by the id as a string, because JSON object keys are strings. ImportAsync looks
            // entries up with oldId.ToString().
            var connMap = new Dictionary<string, object?>();
            foreach (var cid in usedConnIds)
            {
                var c = await _connections.GetAsync(cid, false);
                // A connection the lookup can't find is left out of the map, so the import treats
                // that reference as unmatched.
                if (c != null) connMap[cid.ToString()] = new { name = c.Name, technology = c.Technology };
            }
            // Shared datasets are recorded by name the same way, for ImportAsync to match.
            var datasetMap = new Dictionary<string, object?>();
            foreach (var w in widgets)
            {
                var ds = w.DatasetId is > 0 ? await _datasets.GetAsync(w.DatasetId.Value) : null;
                if (ds != null) datasetMap[ds.DatasetId.ToString()] = new { name = ds.Name };
            }

            // ImportAsync checks fileType. A null connection id is written as 0, which ImportAsync
            // reads as "no connection".
            return new
            {
                fileType = "sqlplanner-bi-report",
                exportVersion = 1,
                exportedAt = DateTime.UtcNow.ToString("o"),

                title = dash.Title,
                description = dash.Description,
                connectionId = dash.ConnectionId ?? 0L,
                settingsJson = dash.ReportSettingsJson,
                layoutJson = dash.LayoutJson,

                connections = connMap,
                datasets = datasetMap,

                widgets = widgets.OrderBy(w => w.SortOrder).Select(w => new
                {
                    widgetType = w.WidgetType,
                    title = w.Title,
                    connectionId = w.ConnectionId ?? 0L,
                    datasetId = w.DatasetId ?? 0L,
                    queryText = w.QueryText,
                    layoutJson = w.LayoutJson,
                    chartConfigJson = w.ChartConfigJson,   // formatting lives here
                    customJs = w.CustomScriptJS,
                    sortOrder = w.SortOrder,
                }),

                parameters = parameters.OrderBy(p => p.SortOrder).Select(p => new
                {
                    paramName = p.ParamName,
                    dataType = p.DataType,
                    defaultValue = p.DefaultValue,
                    label = p.Label,
                    sqlQueryForLookup = p.SqlQueryForLookup,
                    lookupConnectionId = p.LookupConnectionId ?? 0L,
                    isRequired = p.IsRequired,
                    allowMultiple = p.AllowMultiple,
                    sortOrder = p.SortOrder,
                }),
            };
        }

        /// <summary>
        /// Recreate a report from an exported bundle - into a folder, under
        /// <paramref name="userId"/>. Returns the new dashboard id. Connections and shared
        /// datasets are matched by name onto the target install; a reference with no name
        /// match is left without one. A bundle without a connection (or dataset) map
        /// carries the recorded ids forward as-is.
        /// </summary>
        public async Task<int> ImportAsync(JsonElement data, int folderId, int userId, string? titleOverride)
        {
            // JsonElement.TryGetProperty throws on anything but an object, so a non-object body is
            // turned away here with a readable message instead.
            if (data.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("There was no report definition to import.");
            // A missing or empty fileType is accepted. Only a different non-empty string is
            // rejected.
            if (data.TryGetProperty("fileType", out var ft) && ft.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(ft.GetString()) && ft.GetString() != "sqlplanner-bi-report")
                throw new InvalidOperationException("That JSON is not a SQL Planner report export.");

            // Build the connection remap once: match by name. A bundle that has no
            // connection map at all carries every recorded id forward as-is.
            bool haveConnMap = data.TryGetProperty("connections", out var connMapEl)
                               && connMapEl.ValueKind == JsonValueKind.Object;

            var allConns = await _connections.ListAsync();
            // Names match case-insensitively, so "Sales" in the bundle maps to "sales" here.
            // If two local connections share a name when case is ignored, the first listed wins.
            var byName = allConns.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.First().ConnectionId, StringComparer.OrdinalIgnoreCase);
            // Keys are the id strings written by ExportAsync, e.g. "7". Values are the connection
            // names recorded on the source install.
            var exportedNames = new Dictionary<string, string>();   // oldIdString -> name
            if (haveConnMap)
            {
                foreach (var p in connMapEl.EnumerateObject())
                {
                    // An entry without a string name is skipped, so references to that id resolve
                    // to no connection.
                    if (p.Value.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                        exportedNames[p.Name] = n.GetString() ?? "";
                }
            }

            // Example: the bundle maps "7" to name "Sales", and the local "sales" connection has
            // id 12, so 7 becomes 12. An id of 0 or less always gives null. With a map present, an
            // id missing from it also gives null.
            long? Resolve(long oldId)
            {
                if (oldId <= 0) return null;
                // No map at all: carry the id forward untouched (the legacy fallback).
                if (!haveConnMap) return oldId;
                if (exportedNames.TryGetValue(oldId.ToString(), out var nm) && byName.TryGetValue(nm, out var mapped))
                    return mapped;
                return null;
            }

            // Shared datasets resolve the same way, by the names in the bundle's dataset map.
            bool haveDatasetMap = data.TryGetProperty("datasets", out var datasetMapEl)
                                  && datasetMapEl.ValueKind == JsonValueKind.Object;
            var datasetsByName = (await _datasets.ListAsync()).GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.First().DatasetId, StringComparer.OrdinalIgnoreCase);
            long? ResolveDataset(long oldId)
            {
                if (oldId <= 0) return null;
                if (!haveDatasetMap) return oldId;
                if (datasetMapEl.TryGetProperty(oldId.ToString(), out var e) && e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    && datasetsByName.TryGetValue(n.GetString() ?? "", out var mapped))
                    return mapped;
                return null;
            }

            // The import always lands unpublished. A folderId of 0 or less stores no folder. A
            // blank override falls back to the bundle title, then to "Imported report".
            var dash = new BiDashboard
            {
                DashboardId = 0,
                Title = string.IsNullOrWhiteSpace(titleOverride) ? (Str(data, "title") ?? "Imported report") : titleOverride!,
                Description = Str(data, "description"),
                ConnectionId = Resolve(Long(data, "connectionId")),
                ReportSettingsJson = Str(data, "settingsJson"),
                LayoutJson = Str(data, "layoutJson"),
                FolderId = folderId > 0 ? folderId : null,
                IsPublished = false,
            };
            // The dashboard is saved before its widgets and parameters, because they need newId.
            int newId = await _dashboards.SaveDashboardAsync(dash, userId);

            if (data.TryGetProperty("widgets", out var wEl) && wEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var w in wEl.EnumerateArray())
                {
                    var widget = new BiWidget
                    {
                        WidgetId = 0,
                        DashboardId = newId,
                        WidgetType = Str(w, "widgetType") ?? "table",
                        Title = Str(w, "title"),
                        ConnectionId = Resolve(Long(w, "connectionId")),
                        DatasetId = ResolveDataset(Long(w, "datasetId")),
                        QueryText = Str(w, "queryText"),
                        LayoutJson = Str(w, "layoutJson"),
                        ChartConfigJson = Str(w, "chartConfigJson"),
                        CustomScriptJS = Str(w, "customJs"),
                        SortOrder = Int(w, "sortOrder"),
                    };
                    await _dashboards.SaveWidgetAsync(widget);
                }
            }

            if (data.TryGetProperty("parameters", out var pEl) && pEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in pEl.EnumerateArray())
                {
                    var prm = new BiParameter
                    {
                        ParamId = 0,
                        DashboardId = newId,
                        ParamName = Str(p, "paramName") ?? "",
                        DataType = Str(p, "dataType") ?? "string",
                        DefaultValue = Str(p, "defaultValue"),
                        Label = Str(p, "label"),
                        SqlQueryForLookup = Str(p, "sqlQueryForLookup"),
                        LookupConnectionId = Resolve(Long(p, "lookupConnectionId")),
                        IsRequired = Bool(p, "isRequired"),
                        AllowMultiple = Bool(p, "allowMultiple"),
                        SortOrder = Int(p, "sortOrder"),
                    };
                    // Parameters with a blank name are dropped. The rest are saved in bundle
                    // order.
                    if (!string.IsNullOrWhiteSpace(prm.ParamName)) await _params.SaveAsync(prm);
                }
            }

            return newId;
        }

        /// <summary>
        /// Duplicate a report where it stands: same dashboard, same folder, copied
        /// widgets and parameters, unpublished. Connection references are carried as-is
        /// - the copy points at the same sources, which is the point of duplicating on
        /// the same install.
        /// </summary>
        public async Task<int> DuplicateAsync(int dashboardId, int userId)
        {
            // Unlike ExportAsync, a missing report throws here instead of returning null.
            var src = await _dashboards.GetDashboardAsync(dashboardId)
                      ?? throw new InvalidOperationException("That report no longer exists.");
            var widgets = await _dashboards.GetWidgetsAsync(dashboardId);
            var parameters = await _params.ListAsync(dashboardId);

            // "Sales" becomes "Sales (copy)", and a second duplicate becomes "Sales (copy)
            // (copy)". Unlike the export bundle, GlobalParamsJson is copied too.
            var copy = new BiDashboard
            {
                Title = src.Title + " (copy)",
                Description = src.Description,
                ConnectionId = src.ConnectionId,
                LayoutJson = src.LayoutJson,
                GlobalParamsJson = src.GlobalParamsJson,
                ReportSettingsJson = src.ReportSettingsJson,
                FolderId = src.FolderId,
                IsPublished = false,
            };
            // Saved first so the copied widgets and parameters can point at newId.
            int newId = await _dashboards.SaveDashboardAsync(copy, userId);

            foreach (var w in widgets)
            {
                await _dashboards.SaveWidgetAsync(new BiWidget
                {
                    DashboardId = newId,
                    WidgetType = w.WidgetType,
                    Title = w.Title,
                    ConnectionId = w.ConnectionId,
                    DatasetId = w.DatasetId,
                    QueryText = w.QueryText,
                    LayoutJson = w.LayoutJson,
                    ChartConfigJson = w.ChartConfigJson,
                    CustomScriptJS = w.CustomScriptJS,
                    SortOrder = w.SortOrder,
                });
            }

            foreach (var p in parameters)
            {
                // Parameters are copied as they stand, with no blank-name filter as in
                // ImportAsync.
                await _params.SaveAsync(new BiParameter
                {
                    DashboardId = newId,
                    ParamName = p.ParamName,
                    DataType = p.DataType,
                    DefaultValue = p.DefaultValue,
                    Label = p.Label,
                    SqlQueryForLookup = p.SqlQueryForLookup,
                    LookupConnectionId = p.LookupConnectionId,
                    IsRequired = p.IsRequired,
                    AllowMultiple = p.AllowMultiple,
                    SortOrder = p.SortOrder,
                });
            }

            return newId;
        }

        /// <summary>
        /// Missing or wrongly typed properties fall back to null, 0, 0 and false.
        /// </summary>
        private static string? Str(JsonElement el, string prop) =>
            el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// A number that isn't a whole value or doesn't fit in 64 bits reads as 0, which means "no
        /// connection".
        /// </summary>
        private static long Long(JsonElement el, string prop) =>
            el.TryGetProperty(prop, out var v) && v.TryGetInt64(out var n) ? n : 0L;
        private static int Int(JsonElement el, string prop) =>
            el.TryGetProperty(prop, out var v) && v.TryGetInt32(out var n) ? n : 0;
        /// <summary>
        /// Only a literal JSON true counts. "true" as a string or 1 reads as false.
        /// </summary>
        private static bool Bool(JsonElement el, string prop) =>
            el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
