/*
 * Moves a dashboard with its widgets and parameters between installs, and clones it within one
 * install. Export reads the dashboard through BiService and the parameters through
 * sqlp_bi_ParamStore, and returns an anonymous object tree ready for serialising. Import takes
 * that tree back as parsed dictionaries, read through the S, L, I, B, Obj and Arr helpers, and
 * rebuilds connection references by name. Import and Duplicate both save the dashboard first, so
 * that its new id can own the widgets and parameters saved after it. Duplicate copies ids straight
 * across, because the source and the copy share one database.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Export / import / duplicate for dashboards and reports.
    ///
    /// A report is exported WITH ITS WIDGETS and its PARAMETERS, because a report without its
    /// parameters is an empty shell and a report without its queries is nothing at all. Two things
    /// are deliberately dropped on the way out:
    ///
    ///  - The connection's password. A password encrypted by THIS install is useless anywhere else,
    ///    and is still worth keeping out of a file.
    ///  - The dashboard's FolderId. Folder ids are local; a dashboard dropped into somebody else's
    ///    folder 4 would land in whatever they happened to store in id 4.
    ///
    /// Connections are matched on the way IN by NAME, because "SQL Server #1" in one install is not
    /// "SQL Server #1" in another. See the note on Import().
    /// </summary>
    public static class sqlp_bi_Portability
    {
        // ------------------------------------------------------------ JSON value helpers
        // Kept local so this file stands alone.

        private static string S(IDictionary<string, object> d, string k)
        {
            object v;
            // A null dictionary, a missing key or a null value all give null. Any other value is
            // turned into its string form.
            return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static long L(IDictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v) && v != null)
            {
                // The value is parsed from its string form, so any numeric type or numeric string
                // is accepted. Text that is not a whole number gives 0, the same as a missing key.
                long n; return long.TryParse(Convert.ToString(v), out n) ? n : 0;
            }
            return 0;
        }

        /// <summary>
        /// Narrows L's result to int. Missing or invalid values give 0.
        /// </summary>
        private static int I(IDictionary<string, object> d, string k) { return (int)L(d, k); }

        private static bool B(IDictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v) && v != null)
            {
                // A real boolean is used as is. Otherwise the trimmed text true, 1 or yes, in any
                // case, means true, and anything else means false.
                if (v is bool) return (bool)v;
                var s = Convert.ToString(v).Trim().ToLowerInvariant();
                return s == "true" || s == "1" || s == "yes";
            }
            return false;
        }

        /// <summary>
        /// Returns null for anything that is not a dictionary, and callers skip such entries.
        /// </summary>
        private static IDictionary<string, object> Obj(object o) { return o as IDictionary<string, object>; }

        private static IEnumerable<object> Arr(IDictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v) && v != null)
            {
                // Accepts either a generic object sequence or an object array. A missing key or
                // any other kind of value gives an empty sequence, so the import loops simply run
                // zero times.
                var e = v as IEnumerable<object>;
                if (e != null) return e;
                var arr = v as object[];
                if (arr != null) return arr;
            }
            return new object[0];
        }

        // ----------------------------------------------------------------- EXPORT

        /// <summary>
        /// Builds the portable definition of one dashboard.
        /// Returns null when the dashboard does not exist -- the caller decides what a miss means.
        /// </summary>
        public static object Export(int dashboardId, BiService svc)
        {
            var dash = svc.GetDashboard(dashboardId);
            // A missing dashboard gives null rather than an exception.
            if (dash == null) return null;

            // A null list from either store is treated as empty, so a dashboard with no widgets or
            // parameters still exports.
            var widgets = svc.GetWidgets(dashboardId) ?? new List<BiWidget>();
            var parms = sqlp_bi_ParamStore.List(dashboardId) ?? new List<sqlp_bi_Parameter>();

            // Every connection any of it references, WITHOUT its password.
            // Keyed by the connection id (a string, as a JSON dictionary demands).
            // On import these are matched up by NAME, because connection ids are local and a
            // report moved between installs must land on its OWN database, not on whatever
            // happened to be stored at that id over there.
            var connIds = new HashSet<long>();
            // Connection ids are gathered from the dashboard, every widget and every parameter
            // lookup into one set, so a connection used many times is listed once.
            if (dash.ConnectionId.HasValue)
                connIds.Add(dash.ConnectionId.Value);
            foreach (var w in widgets)
                if (w.ConnectionId.HasValue)
                    connIds.Add(w.ConnectionId.Value);
            foreach (var p in parms)
                if (p.LookupConnectionId.HasValue)
                    connIds.Add(p.LookupConnectionId.Value);

            var connections = new Dictionary<string, object>();
            foreach (var cid in connIds)
            {
                var c = sqlp_bi_ConnectionStore.Get(cid, false);
                // A referenced connection that no longer exists is left out of the map. If other
                // connections make the map non-empty, Import then stores that reference as NULL.
                if (c == null) continue;
                // Import reads only the name from this entry.
                connections[cid.ToString()] = new { name = c.Name, technology = c.Technology };   // no password
            }

            // Ids with no value are written as 0, which Import's MapConn turns back into null.
            // Widgets and parameters are written in SortOrder, and fileType is the string that
            // Import checks for.
            return new
            {
                fileType = "sqlplanner-bi-report",
                version = 1,
                exportedUtc = DateTime.UtcNow.ToString("o"),
                title = dash.Title,
                description = dash.Description,
                connectionId = dash.ConnectionId ?? 0,
                settingsJson = dash.ReportSettingsJson,
                layoutJson = dash.LayoutJson,
                connections = connections,
                widgets = widgets.OrderBy(w => w.SortOrder).Select(w => new
                {
                    widgetType = w.WidgetType, title = w.Title,
                    connectionId = w.ConnectionId ?? 0, datasetId = w.DatasetId ?? 0,
                    queryText = w.QueryText, layoutJson = w.LayoutJson,
                    chartConfigJson = w.ChartConfigJson, customJs = w.CustomScriptJS,
                    sortOrder = w.SortOrder
                }).ToList(),
                parameters = parms.OrderBy(x => x.SortOrder).Select(x => new
                {
                    paramName = x.ParamName, dataType = x.DataType, defaultValue = x.DefaultValue,
                    label = x.Label, sqlQueryForLookup = x.SqlQueryForLookup,
                    lookupConnectionId = x.LookupConnectionId ?? 0,
                    isRequired = x.IsRequired, allowMultiple = x.AllowMultiple, sortOrder = x.SortOrder
                }).ToList()
            };
        }

        // ----------------------------------------------------------------- IMPORT

        /// <summary>
        /// Recreates a report from an exported definition, under folderId.
        /// Returns the new DashboardId.
        ///
        /// Connections are matched BY NAME against this database's connection list -- ids are
        /// assigned by IDENTITY and differ per install. When the export carries a connection map,
        /// a referenced connection with no local match is stored as NULL. An export without a
        /// connection map keeps its connection ids unchanged.
        /// </summary>
        public static int Import(IDictionary<string, object> data, int folderId, int userId, string titleOverride)
        {
            if (data == null) throw new Exception("There was no report definition to import.");

            var fileType = S(data, "fileType");
            // A file with no fileType is still accepted. Only a different, non-empty type is
            // refused.
            if (!string.IsNullOrEmpty(fileType) && fileType != "sqlplanner-bi-report")
                throw new Exception("That JSON is not a SQL Planner report export.");

            // ---- 1. Build a remap of CONNECTION ids: exported id -> local id, by NAME.
            var remap = new Dictionary<long, long>();
            var connEntries = Obj(data.ContainsKey("connections") ? data["connections"] : null);
            // A missing or empty connections object counts as no map at all, which changes how
            // MapConn treats ids it cannot remap.
            bool haveConnMap = connEntries != null && connEntries.Count > 0;

            if (haveConnMap)
            {
                var local = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // Names compare case-insensitively. When several local connections share a name,
                // the first one listed wins.
                foreach (var c in sqlp_bi_ConnectionStore.List())
                    if (!string.IsNullOrEmpty(c.Name) && !local.ContainsKey(c.Name))
                        local[c.Name] = c.ConnectionId;

                foreach (var kv in connEntries)
                {
                    long oldId;
                    // Keys that are not numeric cannot match any exported id and are ignored.
                    if (!long.TryParse(kv.Key, out oldId)) continue;
                    var meta = Obj(kv.Value);
                    var name = meta != null ? S(meta, "name") : null;
                    long newId;
                    // Example: the export lists "7" with name Sales, and the local list has Sales
                    // with id 3. remap then gets 7 -> 3, and every reference to 7 below becomes 3.
                    if (!string.IsNullOrEmpty(name) && local.TryGetValue(name, out newId))
                        remap[oldId] = newId;
                    // No name match: no remap entry, so the FK is dropped (NULL) below rather than
                    // imported pointing at a connection number that may belong to somebody else's install.
                }
            }

            // null means "do not carry this id at all".
            Func<long, long?> MapConn = oldId =>
            {
                // 0 and negative ids mean no connection, matching the 0 that Export writes for a
                // missing one. A remapped id always comes before the fallback.
                if (oldId <= 0) return null;
                if (remap.ContainsKey(oldId)) return remap[oldId];
                // No connection map leaves nothing to match by NAME against. Keep the id as-is
                // rather than NULLing it, so the export at least looks the same as it did on its own install.
                return haveConnMap ? (long?)null : (long?)oldId;
            };

            var incomingConnId = L(data, "connectionId");

            // ---- 2. The dashboard row.
            var service = new BiService();
            // The folder comes only from the folderId argument, never from the file, and 0 or less
            // leaves FolderId null. A non-empty titleOverride replaces the exported title, and a
            // file without a title gets a fixed one. The import always starts unpublished.
            var dashboard = new BiDashboard
            {
                DashboardId = 0,
                Title = string.IsNullOrEmpty(titleOverride) ? (S(data, "title") ?? "Imported report") : titleOverride,
                Description = S(data, "description"),
                ConnectionId = MapConn(incomingConnId),
                LayoutJson = S(data, "layoutJson"),
                ReportSettingsJson = S(data, "settingsJson"),
                FolderId = folderId > 0 ? (int?)folderId : null,
                IsPublished = false
            };
            // The dashboard is saved first because every widget and parameter below needs its new
            // id.
            var newDashId = service.SaveDashboard(dashboard, userId);

            // ---- 3. Widgets.
            foreach (var o in Arr(data, "widgets"))
            {
                var w = Obj(o);
                // Entries that are not objects are skipped rather than failing the import.
                if (w == null) continue;
                var wConn = L(w, "connectionId");
                // DatasetId is carried over as written, with no remap. Only a value of 0 or less
                // becomes null.
                var wDataset = L(w, "datasetId");
                var widget = new BiWidget
                {
                    WidgetId = 0,
                    DashboardId = newDashId,
                    WidgetType = S(w, "widgetType") ?? "table",
                    Title = S(w, "title"),
                    ConnectionId = MapConn(wConn),
                    DatasetId = wDataset > 0 ? (long?)wDataset : null,
                    QueryText = S(w, "queryText"),
                    LayoutJson = S(w, "layoutJson"),
                    ChartConfigJson = S(w, "chartConfigJson"),
                    CustomScriptJS = S(w, "customJs"),
                    SortOrder = I(w, "sortOrder")
                };
                service.SaveWidget(widget);
            }

            // ---- 4. Parameters.
            foreach (var o in Arr(data, "parameters"))
            {
                var p = Obj(o);
                // Entries that are not objects are skipped here too.
                if (p == null) continue;
                var lk = L(p, "lookupConnectionId");
                var param = new sqlp_bi_Parameter
                {
                    ParamId = 0,
                    DashboardId = newDashId,
                    ParamName = S(p, "paramName"),
                    DataType = S(p, "dataType") ?? "string",
                    DefaultValue = S(p, "defaultValue"),
                    Label = S(p, "label"),
                    SqlQueryForLookup = S(p, "sqlQueryForLookup"),
                    LookupConnectionId = MapConn(lk),
                    IsRequired = B(p, "isRequired"),
                    AllowMultiple = B(p, "allowMultiple"),
                    SortOrder = I(p, "sortOrder")
                };
                // Saved through sqlp_bi_ParamStore.Save, so its name validation and duplicate-name
                // error also apply to imported parameters.
                sqlp_bi_ParamStore.Save(param);
            }

            return newDashId;
        }

        // ------------------------------------------------------------ DUPLICATE

        /// <summary>
        /// Copies a report to its OWN database row: every widget and every parameter, but as
        /// brand new ids. The copy starts unpublished.
        /// Returns the new DashboardId.
        /// </summary>
        public static int Duplicate(int dashboardId, int userId, BiService svc)
        {
            var src = svc.GetDashboard(dashboardId);
            // Unlike Export, a missing source is an error here.
            if (src == null) throw new Exception("That report no longer exists.");

            var widgets = svc.GetWidgets(dashboardId) ?? new List<BiWidget>();
            var parms = sqlp_bi_ParamStore.List(dashboardId) ?? new List<sqlp_bi_Parameter>();

            var service = new BiService();
            // Unlike Import, the folder and every connection and dataset id are kept, because the
            // copy lives in the same database.
            var newDashId = service.SaveDashboard(new BiDashboard
            {
                DashboardId = 0,
                Title = (src.Title ?? "Report") + " (copy)",
                Description = src.Description,
                ConnectionId = src.ConnectionId,          // same database: no remap needed
                LayoutJson = src.LayoutJson,
                ReportSettingsJson = src.ReportSettingsJson,
                FolderId = src.FolderId,
                IsPublished = false                       // a copy is not live until someone decides it is
            }, userId);

            // Widgets are saved in SortOrder, each with WidgetId 0 and the new DashboardId.
            foreach (var w in widgets.OrderBy(x => x.SortOrder))
            {
                service.SaveWidget(new BiWidget
                {
                    WidgetId = 0,
                    DashboardId = newDashId,
                    WidgetType = w.WidgetType,
                    Title = w.Title,
                    ConnectionId = w.ConnectionId,
                    DatasetId = w.DatasetId,
                    QueryText = w.QueryText,
                    LayoutJson = w.LayoutJson,
                    ChartConfigJson = w.ChartConfigJson,
                    CustomScriptJS = w.CustomScriptJS,
                    SortOrder = w.SortOrder
                });
            }

            // The parameter objects returned by List are reused and changed in place. They are not
            // read again afterwards.
            foreach (var p in parms.OrderBy(x => x.SortOrder))
            {
                p.ParamId = 0;                            // sqlp_bi_ParamStore.Save keys off this alone
                // The new DashboardId also satisfies Save's check that a parameter belongs to a
                // saved report.
                p.DashboardId = newDashId;
                sqlp_bi_ParamStore.Save(p);
            }

            return newDashId;
        }
    }
}
