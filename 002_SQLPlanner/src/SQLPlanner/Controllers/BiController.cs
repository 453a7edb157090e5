/*
 * Runs the BI module's web surface: page shells for the builder, report list, viewer, help and
 * admin settings, plus two JSON gateways. Api serves signed-in users. It reads an action name from
 * the X-Ajax-Action header and a JSON body that ReadBodyAsync turns into a case-insensitive bag.
 * Each case checks rights through the dashboard service and then hands off to one injected
 * service. ShareApi and the token path of Export are the anonymous routes, and each re-checks a
 * share token on every call. The typed extractors and mappers turn the bag into models, and
 * JsonOpts leaves nulls out of every JSON reply that passes it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Services.Bi;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Every action needs a signed-in user unless it carries [AllowAnonymous]. Viewer, BiHelp,
    /// ShareApi and Export opt out, and each makes its own token or login check in its body.
    /// </summary>
    [Authorize]
    public class BiController : Controller
    {
        /// <summary>
        /// Besides loading and saving reports, this service answers every permission question here:
        /// CanView, CanEdit, CanDelete and CanCreateInFolder gate nearly all Api cases.
        /// </summary>
        private readonly BiDashboardService _dashboards;
        private readonly BiConnectionService _connections;
        private readonly BiDatasetService _datasets;
        private readonly BiFolderService _folders;
        private readonly BiParamStore _params;
        private readonly BiSubReportService _subReports;
        private readonly BiSubscriptionService _subscriptions;
        /// <summary>
        /// Used only by the subscription cases: an active subscription is (re)scheduled on save,
        /// and an inactive or deleted one is unscheduled.
        /// </summary>
        private readonly BiSubscriptionScheduler _scheduler;
        /// <summary>
        /// Its ViewerBaseUrl property is set right before each send-now run, so the base URL it
        /// holds is whatever the last send-now request resolved.
        /// </summary>
        private readonly BiSubscriptionRunner _runner;
        private readonly BiShareService _share;
        private readonly BiUsageService _usage;
        private readonly BiPortabilityService _portability;
        private readonly BiFileSourceService _files;
        private readonly BiSecureService _secure;
        private readonly BiWidgetEngine _widgetEngine;
        /// <summary>
        /// Tracks in-flight query runs by a client-chosen run id, so the cancel actions can stop
        /// them by that id.
        /// </summary>
        private readonly BiRuns _runs;
        /// <summary>
        /// Source of the admin settings shown and saved by Settings, of the configured viewer
        /// address, and of the export row cap.
        /// </summary>
        private readonly BiConfig _config;
        private readonly BiNotesStore _notes;
        private readonly Microsoft.Extensions.Logging.ILogger<BiController> _logger;

        /// <summary>
        /// Every dependency comes from the DI container and is stored as given, with no checks; the
        /// controller holds no other state between requests.
        /// </summary>
        public BiController(BiDashboardService dashboards, BiConnectionService connections,
                            BiDatasetService datasets, BiFolderService folders, BiParamStore paramStore,
                            BiSubReportService subReports, BiSubscriptionService subscriptions,
                            BiSubscriptionScheduler scheduler, BiSubscriptionRunner runner,
                            BiShareService share, BiUsageService usage,
                            BiPortabilityService portability, BiFileSourceService files,
                            BiSecureService secure, BiWidgetEngine widgetEngine, BiRuns runs,
                            BiConfig config, BiNotesStore notes, Microsoft.Extensions.Logging.ILogger<BiController> logger)
        {
            _dashboards = dashboards;
            _connections = connections;
            _datasets = datasets;
            _folders = folders;
            _params = paramStore;
            _subReports = subReports;
            _subscriptions = subscriptions;
            _scheduler = scheduler;
            _runner = runner;
            _share = share;
            _usage = usage;
            _portability = portability;
            _files = files;
            _secure = secure;
            _widgetEngine = widgetEngine;
            _runs = runs;
            _config = config;
            _notes = notes;
            _logger = logger;
        }

        // ---------------------------------------------------------------- //
        //  Identity helpers                                                 //
        // ---------------------------------------------------------------- //

        /// <summary>The signed-in SQL Planner user, as our integer key.</summary>
        private int GetUserId() => BiUserId.StableId(GetUserGuid());

        /// <summary>The SQL Planner user id, kept as its original string. It is
        /// handed to the client as an opaque identifier.</summary>
        private string GetUserGuid() =>
            User.FindFirst("UserId")?.Value ?? "";

        /// <summary>True when the current user holds the Admin role.</summary>
        private bool IsAdmin() => User.IsInRole("Admin");

        /// <summary>The user's login name - the actor recorded on notes.</summary>
        private string GetUserName() => User.Identity?.Name ?? "";

        /// <summary>
        /// Builds the absolute viewer address that goes into share links and subscription mail.
        /// Example: a configured "X/Bi/Viewer/" is trimmed to "X/Bi/Viewer", its suffix is cut to
        /// give "X", and the action path is appended, which yields "X/Bi/Viewer".
        /// </summary>
        private async Task<string> ViewerUrlAsync()
        {
            // Prefer the configured public address; otherwise build one from
            // the current request so it always resolves on the right host/port.
            var viewerPath = Url.Action(nameof(Viewer), "Bi") ?? "/Bi/Viewer";
            // Whitespace-only or missing configuration falls through to the request-based address
            // below.
            var configured = await _config.ViewerUrlAsync();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                // Trailing slashes go first, so the suffix test below also matches a value entered
                // with a trailing slash.
                var b = configured.TrimEnd('/');
                // The configured value is the app's root URL, so a stray
                // "/Bi/Viewer" already on the end is stripped before our path
                // is appended - otherwise links end up "/Bi/Viewer/Bi/Viewer/?t=".
                if (b.EndsWith("/Bi/Viewer", System.StringComparison.OrdinalIgnoreCase))
                    b = b.Substring(0, b.Length - "/Bi/Viewer".Length).TrimEnd('/');
                // viewerPath starts with a slash, so joining it to a slash-free base gives exactly
                // one separator.
                return b + viewerPath;
            }
            // Without configuration the link copies this request's scheme and host, so it points
            // wherever the caller reached the app.
            return $"{Request.Scheme}://{Request.Host}{viewerPath}";
        }

        // ---------------------------------------------------------------- //
        //  Shell views                                                      //
        // ---------------------------------------------------------------- //

        [HttpGet]
        public IActionResult Builder(int id = 0, int smart = 0)
        {
            // The view reads the dashboard id from ViewBag; 0 opens an empty builder for a new
            // report.
            ViewBag.DashboardId = id;
            ViewBag.Smart = smart;   // 1 means "open the Smart Create prompt"
            return View();
        }

        /// <summary>
        /// Plain shell: the report list page loads its data itself through the Api gateway.
        /// </summary>
        [HttpGet]
        public IActionResult Reports()
        {
            return View();
        }

        /// <summary>
        /// Serves both kinds of viewer: a share-link visit by token, with no login, and a signed-in
        /// user opening a report by id.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public IActionResult Viewer(int id = 0, string t = null)
        {
            // Public share link: no login, just the token.
            if (!string.IsNullOrEmpty(t))
            {
                // Apostrophes and backslashes are removed from the token before it reaches the
                // view. DashboardId stays 0 because a share visit learns its report only from
                // ShareApi's token check.
                return View(new BiViewModel { Mode = "share", Token = t.Replace("'", "").Replace("\\", ""), DashboardId = 0 });
            }

            // No token and no login sends the user to sign in. returnUrl carries the full path and
            // query, so they come back to the same report.
            if (User.Identity?.IsAuthenticated != true)
                return Redirect(Url.Action("Login", "Account", new { returnUrl = Request.Path + Request.QueryString }));

            // Mode "user" tells the page to load the report through the authenticated Api rather
            // than ShareApi.
            return View(new BiViewModel { Mode = "user", Token = "", DashboardId = id });
        }

        /// <summary>The searchable in-page help for the BI module, served from
        /// wwwroot so it can open straight from the navigation - including
        /// from a share/viewer link.</summary>
        [AllowAnonymous]
        [HttpGet("Bi/BiHelp.html")]
        [HttpGet("BiHelp.html")]
        [HttpGet("Bi/Help")]
        public IActionResult BiHelp()
        {
            // The path is built from the process's current directory rather than the host's web
            // root, so it finds the file only when the app runs from its content folder.
            var path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(),
                "wwwroot", "bi-help", "BiHelp.html");
            // PhysicalFile streams the page straight from disk with an explicit UTF-8 HTML content
            // type.
            if (System.IO.File.Exists(path))
                return PhysicalFile(path, "text/html; charset=utf-8");
            // When the file is not where expected, the browser is sent to the static URL so the
            // static-file middleware can serve it instead.
            return Redirect("/bi-help/BiHelp.html");
        }

        /// <summary>
        /// Admin-only settings form. Forbid() lets the authentication handler produce the refusal,
        /// unlike the JSON 403 that Deny returns.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Settings()
        {
            if (!IsAdmin()) return Forbid();
            // Each value is read from BiConfig in turn. ViewerUrl is coalesced to an empty string
            // so the form shows a blank field rather than null.
            var model = new BiSettingsModel
            {
                ReportPath = await _config.ReportPathAsync(),
                LogPath = await _config.LogPathAsync(),
                RetentionDays = await _config.RetentionDaysAsync(),
                MaxRowsPerWidget = await _config.MaxRowsPerWidgetAsync(),
                CacheSeconds = await _config.CacheSecondsAsync(),
                CommandTimeoutSeconds = await _config.CommandTimeoutSecondsAsync(),
                ViewerUrl = await _config.ViewerUrlAsync() ?? ""
            };
            return View(model);
        }

        /// <summary>
        /// Saves the settings form. The anti-forgery attribute makes the posted form carry the
        /// token the view renders, and the admin check repeats because a POST can arrive without
        /// the GET.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Settings(BiSettingsModel model)
        {
            if (!IsAdmin()) return Forbid();
            // Config keys are written one by one with no transaction, so a failure part-way leaves
            // the earlier keys saved.
            await _config.SetAsync("ReportPath", model.ReportPath ?? "");
            await _config.SetAsync("LogPath", model.LogPath ?? "");
            // The model's RetentionDays is stored under the key "ReportRetentionDays"; the numbers
            // go through ToString, so they are kept as text.
            await _config.SetAsync("ReportRetentionDays", model.RetentionDays.ToString());
            await _config.SetAsync("MaxRowsPerWidget", model.MaxRowsPerWidget.ToString());
            await _config.SetAsync("CacheSeconds", model.CacheSeconds.ToString());
            await _config.SetAsync("CommandTimeoutSeconds", model.CommandTimeoutSeconds.ToString());
            // An empty ViewerUrl is stored as "", which ViewerUrlAsync treats as unset and
            // replaces with the request's own host.
            await _config.SetAsync("ViewerUrl", model.ViewerUrl ?? "");
            // TempData survives the redirect below, so the page can show a one-time saved notice
            // after Post-Redirect-Get.
            TempData["BiSettingsSaved"] = "1";
            // Redirecting to the GET action stops a browser refresh from posting the form again.
            return RedirectToAction(nameof(Settings));
        }

        // ---------------------------------------------------------------- //
        //  JSON gateway                                                     //
        // ---------------------------------------------------------------- //

        [HttpPost]
        [RequestSizeLimit(1024L * 1024 * 1024)]   // 1 GB, for data-source uploads
        public async Task<IActionResult> Api()
        {
            // The action name travels in a header rather than the URL, so every Api call posts to
            // the same route; a missing header gives "" and ends in the 400 default case.
            var action = Request.Headers["X-Ajax-Action"].ToString();
            // The body is read before the try block, so the catch blocks below do not handle a
            // malformed body.
            var p = await ReadBodyAsync();

            // Identity is resolved once and passed to every permission check; userGuid is the raw
            // claim string and userId its integer form from BiUserId.StableId.
            var userId = GetUserId();
            var userGuid = GetUserGuid();
            var isAdmin = IsAdmin();

            // Service-layer validation errors (InvalidOperationException) return as a 200 JSON
            // error; anything else is logged and returned as a 500 with the message.
            try
            {
                switch (action)
                {
                    // ---------------- Dashboards ---------------- //

                    case "bi.dashboard.list":
                        // The service receives the user's id, GUID and admin flag, so the list it
                        // returns is built for this caller.
                        return Json(await _dashboards.ListDashboardsAsync(userId, userGuid, isAdmin), JsonOpts);

                    // The database connections this user can use - feeds the
                    // connection picker on the builder and in Smart Create.
                    case "bi.connections.list":
                        // Takes no user argument here; the list comes straight from
                        // ResolveListAsync.
                        return Json(await _connections.ResolveListAsync(), JsonOpts);

                    // The user navigated away from the Viewer: stop the run's
                    // in-flight queries now rather than letting them finish.
                    // Fire-and-forget from the client, so this just cuts work
                    // short and never blocks anything.
                    case "bi.widget.cancel":
                        // A missing runId reaches Cancel as null; the reply is always ok because
                        // the client does not wait on it.
                        _runs.Cancel(GetStr(p, "runId"));
                        return Json(new { ok = true });

                    // ---------------- Shared datasets ---------------- //

                    case "bi.dataset.list":
                        // No access check: every report designer reads every
                        // dataset.
                        return Json(await _datasets.ListAsync(), JsonOpts);
                    // A missing or non-numeric datasetId reaches the service as 0.
                    case "bi.dataset.get":
                        return Json(await _datasets.GetAsync(GetLong(p, "datasetId")), JsonOpts);
                    // Covers both create and update: a datasetId of 0 reaches SaveAsync together
                    // with the user id, and the id it returns goes back to the client.
                    case "bi.dataset.save":
                    {
                        // The SQL arrives under "sql" but is stored as QueryText; absent name or
                        // SQL become empty strings rather than null.
                        var d = new BiDataset
                        {
                            DatasetId = GetLong(p, "datasetId"),
                            Name = GetStr(p, "name") ?? "",
                            Description = GetStr(p, "description"),
                            ConnectionId = GetLong(p, "connectionId"),
                            QueryText = GetStr(p, "sql") ?? ""
                        };
                        var id = await _datasets.SaveAsync(d, userId);
                        return Json(new { datasetId = id });
                    }
                    // Deleting a shared dataset is admin-only.
                    case "bi.dataset.delete":
                        // Deny is returned before the service runs, so a refused call changes
                        // nothing.
                        if (!isAdmin) return Deny();
                        await _datasets.DeleteAsync(GetLong(p, "datasetId"));
                        return Json(new { ok = true });

                    // ---------------- File data sources ---------------- //

                    case "bi.file.run":
                    {
                        // Reads an uploaded file by its stored name. A missing delimiter reaches
                        // the service as null, and a missing limit as 0.
                        var result = await _files.RunAsync(GetStr(p, "fileName"),
                            GetStr(p, "delimiter"), GetBool(p, "hasHeader"), GetInt(p, "limit"));
                        // dataOps is passed through as the raw JSON value, or null when absent,
                        // and BiDataOpsService applies it to the file's result before it is
                        // serialized.
                        return Json(BiDataOpsService.Apply(result, GetRawElement(p, "dataOps")), JsonOpts);
                    }

                    // ---------------- Usage analytics ---------------- //

                    case "bi.usage.summary":
                    {
                        // Days defaults to 30 when missing, zero or negative; for example,
                        // {"days":-5} reports the last 30 days.
                        int days = GetInt(p, "days");
                        if (days <= 0) days = 30;
                        // A dashboardId of 0 and a null userName reach the service as they are,
                        // with no filter applied in this code.
                        var s = await _usage.SummaryAsync(days, GetInt(p, "dashboardId"), GetStr(p, "userName"));
                        return Json(s, JsonOpts);
                    }

                    // The signed-in user's identity, for the client.
                    case "bi.whoami":
                        // email is always sent as null, and isSuperAdmin simply mirrors the Admin
                        // role check.
                        return Json(new { userGuid = userGuid, username = GetUserName(), isSuperAdmin = isAdmin, userId = userId, email = (string)null });

                    // ---------------- Folders ---------------- //

                    case "bi.folder.list":
                        // Any signed-in user may read the folder list; only changes to folders are
                        // admin-only.
                        return Json(await _folders.ListAsync(), JsonOpts);

                    // A folderId of 0 reaches SaveAsync together with the name, and the folder id
                    // it returns goes back as folderId.
                    case "bi.folder.save":
                        if (!isAdmin) return Deny();
                        return Json(new { folderId = await _folders.SaveAsync(GetInt(p, "folderId"), GetStr(p, "name") ?? "", userId) });

                    // Admin-only; the folder id goes straight to the service with no check on what
                    // it contains.
                    case "bi.folder.delete":
                        if (!isAdmin) return Deny();
                        await _folders.DeleteAsync(GetInt(p, "folderId"));
                        return Json(new { ok = true });

                    // Moves a report into another folder (Move dialog, drag-and-drop).
                    case "bi.dashboard.setfolder":
                    {
                        // Both ids come from the body; a missing folderId is 0.
                        var dashboardId = GetInt(p, "dashboardId");
                        var folderId = GetInt(p, "folderId");
                        // Moving needs two rights: edit on the report, and create in the target
                        // folder. Otherwise a user could drop a report into a folder they cannot
                        // add to.
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        if (!await _dashboards.CanCreateInFolderAsync(folderId, userGuid, isAdmin)) return Deny();
                        // Runs only after both checks pass, so a refused move leaves the report
                        // where it was.
                        await _dashboards.SetFolderAsync(dashboardId, folderId);
                        return Json(new { ok = true });
                    }

                    // Lists users for the folder-permission dialog; admin-only like every
                    // folderperm action.
                    case "bi.folderperm.users":
                        if (!isAdmin) return Deny();
                        return Json(await _folders.UsersAsync(), JsonOpts);

                    // Returns the per-user rights already set on one folder.
                    case "bi.folderperm.list":
                        if (!isAdmin) return Deny();
                        return Json(await _folders.ListForFolderAsync(GetInt(p, "folderId")), JsonOpts);

                    // Sets four separate flags for one user on one folder. Any flag absent from
                    // the body is read as false by GetBool, so a partial body clears the flags it
                    // leaves out.
                    case "bi.folderperm.set":
                        if (!isAdmin) return Deny();
                        await _folders.SetAsync(GetInt(p, "folderId"), GetStr(p, "guid") ?? "",
                            GetStr(p, "userName"), GetBool(p, "view"), GetBool(p, "create"),
                            GetBool(p, "write"), GetBool(p, "delete"));
                        return Json(new { ok = true });


                    // Copy Report. Anyone who can view a report may copy it.
                    case "bi.dashboard.duplicate":
                    {
                        // View rights are enough to copy. The copy is created with the caller's
                        // userId, not the original report's.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanViewAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // The id of the new report is returned, so the client can open the copy.
                        var id = await _portability.DuplicateAsync(dashboardId, userId);
                        return Json(new { dashboardId = id });
                    }

                    // Export a report to the .json contract envelope. Gated
                    // exactly like Duplicate.
                    case "bi.report.export":
                    {
                        // Same view check as duplicate: whoever may see a report may take its
                        // definition away as JSON.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanViewAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // A null envelope means the report is gone by the time of export, which is
                        // reported as a friendly error rather than a failure.
                        var env = await _portability.ExportAsync(dashboardId);
                        if (env == null) return Json(new { error = "That report no longer exists." });
                        return Json(env, JsonOpts);
                    }

                    // Import a contract envelope as a new report. Creating
                    // needs the same folder permission saving a new report
                    // does; a bare folderId 0 means "my home folder".
                    case "bi.report.import":
                    {
                        // A missing, zero or negative folderId all resolve to the home folder
                        // before the permission check, so the check always runs on a real folder
                        // id.
                        var folderId = GetInt(p, "folderId");
                        if (folderId <= 0)
                            folderId = await _folders.HomeIdAsync();
                        // CanCreateInFolderAsync takes the user's GUID, not
                        // the integer id.
                        if (!await _dashboards.CanCreateInFolderAsync(folderId, userGuid, isAdmin)) return Deny();
                        // The report definition must be present as a JSON value, whatever its
                        // kind; a missing "report" key ends with the error below.
                        var report = GetRawElement(p, "report");
                        if (!(report is System.Text.Json.JsonElement root))
                            return Json(new { error = "There was no report definition to import." });
                        // The optional title reaches ImportAsync as given, or as null when absent.
                        var id = await _portability.ImportAsync(root, folderId, userId, GetStr(p, "title"));
                        return Json(new { dashboardId = id });
                    }

                    // Loads a whole report for the builder or viewer in one round trip, after the
                    // view check.
                    case "bi.dashboard.get":
                    {
                        var id = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanViewAsync(id, userId, userGuid, isAdmin)) return Deny();
                        // "open" feeds open-count, last-viewed and Most Viewed.
                        await _usage.LogAsync(id, userId, GetUserName(), "open", "app");
                        // canEdit and canDelete are worked out for this caller here, so the client
                        // can hide controls. The actions themselves still re-check those rights.
                        return Json(new
                        {
                            dashboard = await _dashboards.GetDashboardAsync(id),
                            widgets = await _dashboards.GetWidgetsAsync(id),
                            parameters = await _params.ListAsync(id),
                            subReports = await _subReports.ListForDashboardAsync(id),
                            canEdit = await _dashboards.CanEditAsync(id, userId, userGuid, isAdmin),
                            canDelete = await _dashboards.CanDeleteAsync(id, userId, userGuid, isAdmin)
                        }, JsonOpts);
                    }

                    // Saves the report and, optionally, its widgets. All checks run before
                    // anything is written, so a denial leaves both the report and its widgets
                    // untouched.
                    case "bi.dashboard.save":
                    {
                        // MapDashboard turns a zero connectionId or folderId into null; a
                        // dashboardId of 0 means a new report.
                        var dash = MapDashboard(p);
                        if (dash.DashboardId != 0)
                        {
                            // An existing report needs edit rights; its folder move is not checked
                            // in this branch.
                            if (!await _dashboards.CanEditAsync(dash.DashboardId, userId, userGuid, isAdmin)) return Deny();
                        }
                        else if (!await _dashboards.CanCreateInFolderAsync(dash.FolderId ?? await _folders.HomeIdAsync(), userGuid, isAdmin))
                        {
                            // A new report with no folder is checked against the home folder, the
                            // same fallback that import uses.
                            return Deny();
                        }
                        // Every widget with a nonzero id must already belong to this report. For a
                        // new report ownWidgets is null, so any nonzero widget id is refused; new
                        // widgets must come with id 0.
                        if (p.TryGetValue("widgets", out var wCheck) && wCheck.ValueKind == JsonValueKind.Array)
                        {
                            // Widgets are loaded only for an existing report, because a new one
                            // has none to compare against.
                            var ownWidgets = dash.DashboardId != 0 ? await _dashboards.GetWidgetsAsync(dash.DashboardId) : null;
                            if (wCheck.EnumerateArray().Select(MapWidget).Any(x => x.WidgetId != 0 &&
                                    (ownWidgets == null || !ownWidgets.Any(o => o.WidgetId == x.WidgetId))))
                                return Deny();
                        }
                        // Returns the saved report's id, which is the new id when dashboardId was
                        // 0. The widgets below are tied to this returned id.
                        var id = await _dashboards.SaveDashboardAsync(dash, userId);

                        // A full save may carry widgets. Save each one so a
                        // single dashboard save persists the whole layout.
                        if (p.TryGetValue("widgets", out var wid) && wid.ValueKind == JsonValueKind.Array)
                        {
                            // Widgets are saved one by one with no transaction, so a failure
                            // part-way leaves the earlier widgets saved.
                            foreach (var item in wid.EnumerateArray())
                            {
                                var w = MapWidget(item);
                                // The parent id is forced to the saved report, whatever the
                                // widget's own JSON says.
                                w.DashboardId = id;
                                await _dashboards.SaveWidgetAsync(w);
                            }
                        }
                        return Json(new { dashboardId = id });
                    }

                    // Delete has its own right, separate from edit.
                    case "bi.dashboard.delete":
                    {
                        // The id comes from the body, and the same id is checked and then deleted.
                        var id = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanDeleteAsync(id, userId, userGuid, isAdmin)) return Deny();
                        await _dashboards.DeleteDashboardAsync(id);
                        return Json(new { ok = true });
                    }

                    // Deleting a widget needs edit rights on the dashboard named in the body, plus
                    // proof the widget is on that dashboard.
                    case "bi.widget.delete":
                    {
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        var widgetId = GetInt(p, "widgetId");
                        // Without this membership test, edit rights on one report would let a
                        // caller delete a widget from any other report by naming its id.
                        if (!(await _dashboards.GetWidgetsAsync(dashboardId)).Any(x => x.WidgetId == widgetId)) return Deny();
                        await _dashboards.DeleteWidgetAsync(widgetId);
                        return Json(new { ok = true });
                    }

                    // ---------------- Widget execution ---------------- //

                    // The authenticated widget runner. Reads the widget's
                    // own stored SQL and connection - the browser supplies
                    // only parameter values, never SQL. See
                    // BiSecureService.RunWidgetByIdAsync.
                    case "bi.widget.run":
                    {
                        // Only view rights are needed to run a widget, since the runner reads the
                        // stored query rather than one from the browser.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanViewAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // forceLive and the override connection come from the body. A runId lets
                        // bi.widget.cancel stop this run later.
                        var result = await _secure.RunWidgetByIdAsync(
                            GetInt(p, "widgetId"), dashboardId,
                            GetDict(p, "params"), GetInt(p, "limit"),
                            GetBool(p, "forceLive"), GetStr(p, "runId"),
                            GetLong(p, "overrideConnectionId"));
                        return Json(result, JsonOpts);
                    }

                    // ---------------- Widget execution ---------------- //

                    case "bi.widget.execute":
                        // Handled in its own method because this path may execute SQL sent by the
                        // client.
                        return await HandleWidgetExecuteAsync(p, userId, userGuid, isAdmin);

                    // ---------------- Connections ---------------- //

                    case "bi.conn.list":
                        // The full connection list, in contrast to the filtered list
                        // bi.connections.list gives.
                        return Json(await _connections.ListAsync(), JsonOpts);

                    // The false second argument goes to GetAsync with the connection id.
                    case "bi.conn.get":
                        return Json(await _connections.GetAsync(GetLong(p, "connectionId"), false), JsonOpts);

                    case "bi.conn.save":
                    {
                        // MapConnection builds the model from the form's fields; a connectionId of
                        // 0 creates a new connection.
                        var c = MapConnection(p);
                        var id = await _connections.SaveAsync(c, userId);
                        return Json(new { connectionId = id });
                    }

                    // Deleting a connection is admin-only.
                    case "bi.conn.delete":
                        if (!isAdmin) return Deny();
                        await _connections.DeleteAsync(GetLong(p, "connectionId"));
                        return Json(new { ok = true });

                    // Nothing is saved: the test runs on a model built from the body, so unsaved
                    // changes can be tried.
                    case "bi.conn.test":
                    {
                        // Test the values as currently entered, so the user
                        // can verify before they save.
                        var result = await _connections.TestAsync(MapConnection(p));
                        return Json(result, JsonOpts);
                    }

                    // List the databases on a server so the connection form can
                    // offer them in a dropdown instead of making you type a name.
                    // Takes the connection as entered on the form - the same shape
                    // conn.test uses - and asks the server itself, not a saved record.
                    case "bi.conn.databases":
                    {
                        // This case catches its own errors, so a failure appears in the form as a
                        // message rather than reaching the gateway's 500 handler.
                        try
                        {
                            // The connection comes from the body, so the databases listed are
                            // those of the server as typed, not of any saved record.
                            var dbs = await _connections.ListDatabasesAsync(MapConnection(p));
                            return Json(new { databases = dbs });
                        }
                        catch (System.Exception ex)
                        {
                            return Json(new { error = ex.Message });
                        }
                    }

                    // ---------------- Report notes ---------------- //

                    case "bi.notes.list":
                    {
                        // A dashboardId of 0 skips the view check and is passed to ListAsync as 0.
                        var id = GetInt(p, "dashboardId");
                        if (id > 0 && !await _dashboards.CanViewAsync(id, userId, userGuid, isAdmin)) return Deny();
                        return Json(await _notes.ListAsync(id), JsonOpts);
                    }

                    case "bi.notes.save":
                    {
                        // Saving a note needs a real report the caller may view; id 0 or below is
                        // refused at once.
                        var id = GetInt(p, "dashboardId");
                        if (id <= 0 || !await _dashboards.CanViewAsync(id, userId, userGuid, isAdmin)) return Deny();

                        // Only the note's author or an admin may edit it.
                        var noteId = GetStr(p, "id");
                        if (!string.IsNullOrEmpty(noteId))
                        {
                            // The note is looked up only among those ListAsync returns for this
                            // report id.
                            var existing = (await _notes.ListAsync(id)).FirstOrDefault(n => n.Id == noteId);
                            if (existing == null)
                                return Json(new { error = "That note no longer exists." });
                            // The author match is case-insensitive on the login name. For example,
                            // a note by "ANNA" may be edited by "anna".
                            if (existing != null && !isAdmin &&
                                !string.Equals(existing.CreatedBy, GetUserName(), System.StringComparison.OrdinalIgnoreCase))
                                return Json(new { error = "Only the person who wrote this note (or an admin) can change it." });
                        }

                        try
                        {
                            // allReports stores the note against report 0 rather than this report;
                            // the author is always the caller's login name.
                            var note = await _notes.SaveAsync(noteId,
                                GetStr(p, "label") ?? "", GetStr(p, "text") ?? "",
                                GetBool(p, "allReports") ? 0 : id, GetUserName());
                            return Json(note, JsonOpts);
                        }
                        catch (System.InvalidOperationException ex)
                        {
                            // Service validation errors stay in this case as a JSON message, so
                            // they never reach the outer handler.
                            return Json(new { error = ex.Message });
                        }
                    }

                    case "bi.notes.delete":
                    {
                        // Delete looks the note up by the dashboardId and id sent, then applies
                        // the same author-or-admin rule as save.
                        var id = GetInt(p, "dashboardId");
                        var noteId = GetStr(p, "id") ?? "";
                        // An empty id matches no note, so it ends in the "no longer exists" reply.
                        var existing = (await _notes.ListAsync(id)).FirstOrDefault(n => n.Id == noteId);
                        if (existing == null)
                            return Json(new { error = "That note no longer exists." });
                        if (!isAdmin &&
                            !string.Equals(existing.CreatedBy, GetUserName(), System.StringComparison.OrdinalIgnoreCase))
                            return Json(new { error = "Only the person who wrote this note (or an admin) can delete it." });
                        // Only the note id goes to the service; the dashboard id served just for
                        // the lookup.
                        await _notes.DeleteAsync(noteId);
                        return Json(new { ok = true });
                    }

                    // ---------------- Parameters ---------------- //

                    case "bi.param.list":
                    {
                        // A dashboardId of 0 skips the view check and reaches ListAsync as 0.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (dashboardId > 0 && !await _dashboards.CanViewAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        return Json(await _params.ListAsync(dashboardId), JsonOpts);
                    }

                    case "bi.param.save":
                    {
                        // MapParam reads dashboardId from the body; the edit check below uses that
                        // same value.
                        var param = MapParam(p);
                        // Saving a parameter changes the shared definition, so
                        // it is a report *edit* - not granted by merely viewing.
                        if (!await _dashboards.CanEditAsync(param.DashboardId, userId, userGuid, isAdmin)) return Deny();
                        // An existing parameter must already belong to the report whose edit
                        // rights were checked, or edit rights on one report could overwrite
                        // another report's parameter by id.
                        if (param.ParamId != 0 && !(await _params.ListAsync(param.DashboardId)).Any(x => x.ParamId == param.ParamId)) return Deny();
                        // The saved or new parameter id is returned, so the builder can track it.
                        var id = await _params.SaveAsync(param);

                        return Json(new { paramId = id });
                    }

                    // Delete follows the same two steps as save: edit rights, then proof the
                    // parameter is on that report.
                    case "bi.param.delete":
                    {
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // The id is read as a long to match ParamId; a missing id is 0, which
                        // matches no parameter and is refused.
                        var paramId = GetLong(p, "paramId");
                        if (!(await _params.ListAsync(dashboardId)).Any(x => x.ParamId == paramId)) return Deny();
                        await _params.DeleteAsync(paramId);
                        return Json(new { ok = true });
                    }

                    // Runs a lookup query as entered in the builder, so the
                    // parameter's dropdown values can be previewed.
                    case "bi.param.lookup":
                        // The connection id and lookup SQL come from the body; a missing SQL
                        // string becomes "".
                        return Json(await _params.LookupAsync(GetLong(p, "connectionId"), GetStr(p, "sql") ?? ""), JsonOpts);

                    // ---------------- Sub-reports ---------------- //

                    case "bi.sub.list":
                    {
                        // The builder asks for one widget's sub-reports; the
                        // viewer asks by dashboard instead.
                        var dashboardId = GetInt(p, "dashboardId");
                        // widgetId above 0 picks the per-widget list; 0 or missing lists every
                        // sub-report on the dashboard.
                        var widgetId = GetInt(p, "widgetId");
                        if (!await _dashboards.CanViewAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // A named widget must sit on the dashboard whose view rights were checked.
                        if (widgetId > 0 && !(await _dashboards.GetWidgetsAsync(dashboardId)).Any(x => x.WidgetId == widgetId)) return Deny();
                        return Json(widgetId > 0
                            ? await _subReports.ListForWidgetAsync(widgetId)
                            : await _subReports.ListForDashboardAsync(dashboardId), JsonOpts);
                    }

                    case "bi.sub.save":
                    {
                        // Edit rights are checked on the dashboard from the body; the checks that
                        // follow tie the sub-report to it.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        var subDef = MapSub(p);
                        // An existing sub-report must already belong to this dashboard; a new one
                        // (id 0) skips this test.
                        if (subDef.SubReportId != 0)
                        {
                            var existingSub = await _subReports.GetAsync(subDef.SubReportId);
                            if (existingSub != null && existingSub.ParentDashboardId != dashboardId) return Deny();
                        }
                        // The parent widget must be one of this dashboard's widgets. A missing
                        // parentWidgetId is 0, which matches no widget and is refused.
                        if (!(await _dashboards.GetWidgetsAsync(dashboardId)).Any(x => x.WidgetId == subDef.ParentWidgetId)) return Deny();
                        var id = await _subReports.SaveAsync(subDef);
                        return Json(new { subReportId = id });
                    }

                    // Delete checks edit rights, then that the sub-report's parent dashboard
                    // matches the one checked.
                    case "bi.sub.delete":
                    {
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        var subReportId = GetInt(p, "subReportId");
                        var existingSub = await _subReports.GetAsync(subReportId);
                        // If GetAsync finds nothing, the ownership test is skipped and DeleteAsync
                        // still runs with the id.
                        if (existingSub != null && existingSub.ParentDashboardId != dashboardId) return Deny();
                        await _subReports.DeleteAsync(subReportId);
                        return Json(new { ok = true });
                    }

                    // Runs a drill-down. The dashboard to check comes from the stored sub-report,
                    // not from the body, so the client cannot pick which report's rights apply.
                    case "bi.sub.run":
                    {
                        var sub = await _subReports.GetAsync(GetInt(p, "subReportId"));
                        // An unknown id returns 404 before any rights are checked.
                        if (sub == null) return StatusCode(404, new { error = "Drill-down not found." });
                        if (!await _dashboards.CanViewAsync(sub.ParentDashboardId, userId, userGuid, isAdmin)) return Deny();
                        // The clicked row's values go in as a case-insensitive string map, and a
                        // missing limit is 0.
                        var result = await _subReports.RunAsync(
                            sub, GetDict(p, "values"), GetInt(p, "limit"));
                        return Json(result, JsonOpts);
                    }

                    // ---------------- Subscriptions ---------------- //

                    case "bi.subs.list":
                    {
                        // Viewing a report is enough to list its subscriptions.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanViewAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        return Json(await _subscriptions.ListForDashboardAsync(dashboardId), JsonOpts);
                    }

                    case "bi.subs.save":
                    {
                        // MapSubscription fills defaults; the dashboard in the body is the one
                        // whose edit rights are checked.
                        var s = MapSubscription(p);
                        if (!await _dashboards.CanEditAsync(s.DashboardId, userId, userGuid, isAdmin)) return Deny();
                        // For an existing subscription the report it belongs to now is checked
                        // too, so moving a subscription needs edit rights on both the old and the
                        // new report.
                        if (s.SubscriptionId != 0 &&
                            !await _dashboards.CanEditAsync(await _subscriptions.DashboardOfAsync(s.SubscriptionId), userId, userGuid, isAdmin))
                            return Deny();
                        var savedId = await _subscriptions.SaveAsync(s, userId);
                        // Copies the saved id onto the model, because ScheduleAsync and Unschedule
                        // use s.SubscriptionId and a new row had 0 until now.
                        s.SubscriptionId = savedId;           // keep the in-memory copy consistent

                        // A saved-but-inactive subscription must not leave a
                        // live task behind. An active one gets (re)scheduled
                        // from the row we just wrote, so the task always agrees
                        // with the database.
                        string taskName = null;
                        string schedErr = null;
                        // Scheduling runs only after the row is saved; a scheduler error is
                        // returned as scheduleError rather than undoing the save.
                        if (s.IsActive)
                        {
                            try { taskName = await _scheduler.ScheduleAsync(s); }
                            catch (System.Exception exh) { schedErr = exh.Message; }
                        }
                        else
                        {
                            // Unschedule errors are swallowed: an inactive subscription may have
                            // no task to remove.
                            try { _scheduler.Unschedule(s.SubscriptionId); } catch { }
                        }
                        // scheduleError, when present, means the database row
                        // saved but its scheduled task was not created.
                        return Json(new
                        {
                            subscriptionId = savedId,
                            taskName,
                            scheduleError = schedErr
                        });
                    }

                    case "bi.subs.delete":
                    {
                        // The owning report comes from the stored subscription, never the body, so
                        // the rights check follows the real owner.
                        var subscriptionId = GetInt(p, "subscriptionId");
                        var dashboardId = await _subscriptions.DashboardOfAsync(subscriptionId);
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();

                        // Unschedule before the row goes away.
                        try { _scheduler.Unschedule(subscriptionId); } catch { }
                        // Runs after the unschedule attempt, whether or not that attempt failed.
                        await _subscriptions.DeleteAsync(subscriptionId);
                        return Json(new { ok = true });
                    }

                    case "bi.subs.sendnow":
                    {
                        // Sending on demand needs edit rights, like saving, on the report that
                        // owns the subscription.
                        var subscriptionId = GetInt(p, "subscriptionId");
                        var dashboardId = await _subscriptions.DashboardOfAsync(subscriptionId);
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // The viewer address is set first, so links in this run resolve to the
                        // same base that share links use.
                        _runner.ViewerBaseUrl = await ViewerUrlAsync();
                        // RunAsync returns the error text, or null when there is none, for this
                        // immediate run.
                        var sendErr = await _runner.RunAsync(subscriptionId);
                        // Reads the subscription after the run, so the response shows its current
                        // LastError and LastRunText.
                        var sub = await _subscriptions.GetAsync(subscriptionId);
                        return Json(new { error = sendErr, lastError = sub?.LastError ?? "", lastRunText = sub?.LastRunText ?? "" });
                    }

                    // ---------------- Sharing ---------------- //

                    case "bi.share.list":
                    {
                        // A dashboardId of 0 skips the edit check; otherwise only report editors
                        // may see its share links.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (dashboardId != 0 && !await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin))
                            return Deny();
                        // The viewer address goes to the list call along with the dashboard and
                        // user ids.
                        return Json(await _share.ListAsync(dashboardId, userId, await ViewerUrlAsync()), JsonOpts);
                    }

                    case "bi.share.create":
                    {
                        // Creating a share link needs edit rights; viewers cannot publish a
                        // report.
                        var dashboardId = GetInt(p, "dashboardId");
                        if (!await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin)) return Deny();
                        // expiryDays, passcode and allowExport come from the body (missing values
                        // become 0, null and false), and the viewer address is passed along.
                        return Json(await _share.CreateAsync(
                            dashboardId, GetStr(p, "label"), GetInt(p, "expiryDays"),
                            GetStr(p, "passcode"), GetBool(p, "allowExport"), userId,
                            await ViewerUrlAsync()), JsonOpts);
                    }

                    case "bi.share.revoke":
                    {
                        // The report behind a share is looked up from the share id, so rights are
                        // checked on the real owner and not on a value from the body.
                        var shareId = GetInt(p, "shareId");
                        if (!await _dashboards.CanEditAsync(await _share.DashboardOfAsync(shareId), userId, userGuid, isAdmin))
                            return Deny();
                        // The revoked flag goes to RevokeAsync as sent, so the same action serves
                        // both revoking and restoring; a missing flag reads as false.
                        await _share.RevokeAsync(shareId, GetBool(p, "revoked"));
                        return Json(new { ok = true });
                    }

                    case "bi.share.delete":
                    {
                        // Delete uses the same owner lookup and edit check as revoke.
                        var shareId = GetInt(p, "shareId");
                        if (!await _dashboards.CanEditAsync(await _share.DashboardOfAsync(shareId), userId, userGuid, isAdmin))
                            return Deny();
                        await _share.DeleteAsync(shareId);
                        return Json(new { ok = true });
                    }

                    // Any unlisted action name, including an empty header, gets a 400 that echoes
                    // the name it received.
                    default:
                        return StatusCode(400, new { error = "Unknown action: " + action });
                }
            }
            catch (System.InvalidOperationException ex)
            {
                // Validation messages raised in the service layer.
                return Json(new { error = ex.Message });
            }
            catch (System.Exception ex)
            {
                // The action name is logged as a structured property, so failures can be grouped
                // by action.
                _logger.LogError(ex, "BI /Bi/Api action {Action} failed.", action);
                // The exception message is sent back in the 500 body as well as logged.
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Executes a widget query from the builder: either the SQL and
        /// connection sent by the client, or those of a shared dataset. A
        /// file-backed dataset marker runs against its source file; anything
        /// else goes through the widget engine, optionally on an override
        /// connection. Naming a dashboard requires the right to edit it.
        /// </summary>
        private async Task<IActionResult> HandleWidgetExecuteAsync(
            Dictionary<string, JsonElement> p, int userId, string userGuid, bool isAdmin)
        {
            // Naming a dashboard requires edit rights; dashboardId 0 skips the check entirely.
            var dashboardId = GetInt(p, "dashboardId");
            if (dashboardId != 0 && !await _dashboards.CanEditAsync(dashboardId, userId, userGuid, isAdmin))
                return Deny();

            // Each request field is read once up front; the dataset branch may then replace the
            // connection and the SQL.
            var execConn = GetLong(p, "connectionId");   // the connection whose engine will execute
            var execSql = GetStr(p, "sql");              // the SQL that engine actually receives
            var datasetId = GetLong(p, "datasetId");
            var limit = GetInt(p, "limit");
            var paramValues = GetDict(p, "params");
            var forceLive = GetBool(p, "forceLive");
            var runId = GetStr(p, "runId");
            // A positive override connection wins over both the request's connection and a
            // dataset's.
            var overrideConn = GetLong(p, "overrideConnectionId");

            // A dataset id makes the stored SQL and connection replace whatever the client sent.
            if (datasetId > 0)
            {
                var ds = await _datasets.GetAsync(datasetId);
                // A dataset deleted since the builder loaded gives an error result in the normal
                // result shape, not a failure.
                if (ds == null)
                    return Json(new BiExecResult { ErrorMessage = "The selected dataset no longer exists." }, JsonOpts);

                execConn = ds.ConnectionId;
                execSql = ds.QueryText;
            }

            // The file service gets the first try; a null result from it hands the SQL to the
            // widget engine. The engine runs on the override connection when one is set.
            var result = await _files.RunDatasetMarkerAsync(execSql, limit)
                ?? await _widgetEngine.RunWidgetAsync(overrideConn > 0 ? overrideConn : execConn, execSql,
                    dashboardId, paramValues, limit, forceLive, runId);
            // dataOps run after execution on the returned rows, in the same way as bi.file.run.
            return Json(BiDataOpsService.Apply(result, GetRawElement(p, "dataOps")), JsonOpts);
        }

        // ---------------------------------------------------------------- //
        //  Share & publish                                                  //
        // ---------------------------------------------------------------- //

        /// <summary>
        /// Everything the public viewer needs, gated by a share token that is
        /// checked on EVERY call rather than once when the page loads - so
        /// revoking a link, or it expiring, cuts off an already-open viewer
        /// with no token reissued and no session to invalidate. Deliberately
        /// separate from Api, which stays authenticated; this action's whole
        /// job (with Export's token path) is to be the one place an anonymous
        /// caller can reach and still go nowhere the token doesn't cover.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> ShareApi()
        {
            // The action name comes from the header, as in Api. The body is read before the try
            // block.
            var action = Request.Headers["X-Ajax-Action"].ToString();
            var p = await ReadBodyAsync();

            try
            {
                // A run being cancelled is browser plumbing, not a token-gated
                // read: it carries no data and lets at most a queue entry be
                // abandoned.
                if (action == "share.cancel")
                {
                    // Cancellation happens before the token check, so a viewer whose link has just
                    // expired can still stop its queries.
                    _runs.Cancel(GetStr(p, "runId"));
                    return Json(new { ok = true });
                }

                // Every other action passes the token and passcode through CheckAsync. The third
                // argument is true only for share.open.
                var check = await _share.CheckAsync(
                    GetStr(p, "token"), GetStr(p, "passcode"), action == "share.open");

                // When the check fails, the dispatch below never runs, so nothing after this point
                // is reached without a valid token.
                if (!check.Ok)
                    // 401 = the passcode box, not a hard denial: the viewer
                    // keys off this to show that box rather than an error.
                    return StatusCode(check.NeedsPasscode ? 401 : 403,
                        new { error = check.Message, needsPasscode = check.NeedsPasscode });

                switch (action)
                {
                    // The share's report id comes only from the token check; the body cannot name
                    // a different report.
                    case "share.open":
                    {
                        // Logged with user id 0 and no name, under the "share-open" kind, so
                        // anonymous opens stay apart from app opens.
                        await _usage.LogAsync(check.DashboardId, 0, null, "share-open", "share");
                        return Json(new
                        {
                            dashboard = await _dashboards.GetDashboardAsync(check.DashboardId),
                            widgets = await _dashboards.GetWidgetsAsync(check.DashboardId),
                            parameters = await _params.ListAsync(check.DashboardId),
                            subReports = await _subReports.ListForDashboardAsync(check.DashboardId),
                            // Lets the viewer decide whether to offer Export.
                            allowExport = check.AllowExport
                        }, JsonOpts);
                    }

                    // The dashboard id comes from the token. RunWidgetByIdAsync receives it
                    // together with the widget id from the body.
                    case "share.run":
                    {
                        // The shared widget runner: anonymous, proven only by
                        // the token above, which is checked on every call.
                        var result = await _secure.RunWidgetByIdAsync(
                            GetInt(p, "widgetId"), check.DashboardId,
                            GetDict(p, "params"), GetInt(p, "limit"),
                            false,
                            // Lets this run be cancelled.
                            GetStr(p, "runId"),
                            0L);
                        // Serialized with JsonOpts, the same as the authenticated runner.
                        return Json(result, JsonOpts);
                    }

                    // The widget id comes from the body and the dashboard id from the token; both
                    // go to RunForWidgetAsync together.
                    case "share.file.run":
                    {
                        // Runs a shared widget's file data source.
                        var r2 = await _files.RunForWidgetAsync(
                            GetLong(p, "widgetId"), check.DashboardId, GetInt(p, "limit"));
                        // The file result goes back as it is; unlike the builder's file path, no
                        // dataOps are applied here.
                        return Json(r2, JsonOpts);
                    }

                    case "share.sub":
                    {
                        // A drill-down, like the authenticated one it copies, but
                        // not taken on faith: the row must name a sub-report that
                        // belongs to THIS share's report, or an unchecked
                        // subReportId from any report would be runnable from here.
                        var sub = await _subReports.GetAsync(GetInt(p, "subReportId"));
                        // A missing sub-report and one from another report get the same 403.
                        if (sub == null || sub.ParentDashboardId != check.DashboardId)
                            return StatusCode(403, new { error = "That drill-down is not part of this report." });

                        // The values map and limit come from the body; the sub-report itself is
                        // the stored row just checked.
                        var result = await _subReports.RunAsync(
                            sub, GetDict(p, "values"), GetInt(p, "limit"));
                        return Json(result, JsonOpts);
                    }

                    // Only the notes of the token's report are listed.
                    case "share.notes":
                        // Notes for the report being viewed.
                        return Json(await _notes.ListAsync(check.DashboardId), JsonOpts);

                    // Only a stored parameter's lookup runs, and it must be one of the token's
                    // report's parameters.
                    case "share.lookup":
                    {
                        // Runs the stored lookup of one of this report's
                        // parameters - the SQL never comes from the browser.
                        var stored = (await _params.ListAsync(check.DashboardId))
                                     .FirstOrDefault(x => x.ParamId == GetLong(p, "paramId"));
                        // A parameter that is not found, has no lookup connection, or has
                        // connection 0 gives an empty list rather than an error.
                        if (stored?.LookupConnectionId is not long lc || lc == 0)
                            return Json(new List<BiLookupItem>());
                        // Missing lookup SQL is passed as "", and the connection id is the stored
                        // one.
                        return Json(await _params.LookupAsync(lc, stored.SqlQueryForLookup ?? ""), JsonOpts);
                    }

                    // Unlike Api, the unknown-action reply does not echo the name that was sent.
                    default:
                        return StatusCode(400, new { error = "Unknown action." });
                }
            }
            catch (System.Exception ex)
            {
                // This handler catches every exception type, including the
                // InvalidOperationException that Api turns into a 200 message.
                _logger.LogError(ex, "BI /Bi/ShareApi action {Action} failed.", action);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        // ---------------------------------------------------------------- //
        //  Export                                                            //
        // ---------------------------------------------------------------- //

        /// <summary>
        /// Downloads a report's widgets as an Excel workbook - each widget on
        /// its own sheet - or as a single CSV. Returns a file, so it is a plain
        /// form post rather than a JSON action. View rights are checked first;
        /// a share link's holder, not signed in, passes its token instead.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [HttpGet]
        public async Task<IActionResult> Export(int dashboardId, int widgetId = 0, string format = "xlsx", string token = null, string passcode = null)
        {
            // The token is checked as ShareApi checks it, and the link must allow export.
            if (!string.IsNullOrEmpty(token))
            {
                // The passcode is checked as well, so a passcode-protected link cannot export
                // without it.
                var check = await _share.CheckAsync(token, passcode, false);
                // A valid token on a link without export rights gets its own message; an invalid
                // token returns the checker's message.
                if (!check.Ok || !check.AllowExport)
                    return StatusCode(403, check.Ok ? "This link does not allow export." : check.Message);
                // The token's report replaces whatever dashboardId the form sent, so a share
                // holder can only export the report their link covers.
                dashboardId = check.DashboardId;
            }
            else if (User.Identity?.IsAuthenticated != true)
                return Challenge();

            // Reached both by a bad signed-in request and by a token check that returned no report
            // id.
            if (dashboardId <= 0)
                return BadRequest("No dashboard was specified.");

            // The view check below applies only to signed-in callers; the token path was fully
            // checked above.
            var userId = GetUserId();
            if (string.IsNullOrEmpty(token) && !await _dashboards.CanViewAsync(dashboardId, userId, GetUserGuid(), IsAdmin()))
                return Forbid();

            // Parameter values the user had set in the viewer.
            var values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // Parameter values come from the form on a POST and from the query string otherwise;
            // the two sources are never merged.
            foreach (var k in Request.HasFormContentType ? Request.Form.Keys : Request.Query.Keys)
            {
                // Only keys starting with "p_" count, with the prefix removed: "p_Region=West"
                // becomes Region = West. Because the map is case-insensitive, "p_region" and
                // "p_Region" land in one entry, and the last one wins.
                if (k.StartsWith("p_", System.StringComparison.Ordinal))
                    values[k.Substring(2)] = Request.HasFormContentType
                        ? Request.Form[k].ToString() : Request.Query[k].ToString();
            }

            // widgetId 0 means every widget on the dashboard; a positive id
            // is that single widget.
            var sheets = await _secure.BuildSheetsAsync(dashboardId, values, widgetId, _config.ExportRowCap);

            // The title is read only for the file name; a missing report becomes "report".
            var dash = await _dashboards.GetDashboardAsync(dashboardId);
            var baseName = Clean(dash?.Title);
            // Local server time at minute precision, as year-month-day, underscore, hour and
            // minute.
            var stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmm");

            // Any format other than "csv" (case-insensitive) falls through to the Excel workbook.
            if (string.Equals(format, "csv", System.StringComparison.OrdinalIgnoreCase))
            {
                // CSV has no notion of sheets, so a multi-widget report
                // exports its first widget.
                var first = sheets.FirstOrDefault() ?? new BiSheet { Name = "Sheet1" };
                // When there are no sheets at all, an empty one named Sheet1 is used, so the
                // download still returns a file.
                var csv = BiCsvBuilder.Build(first);
                return File(csv, "text/csv", baseName + "_" + stamp + ".csv");
            }

            // One sheet per widget, as BuildSheetsAsync returned them.
            var workbook = BiExcelBuilder.Build(sheets);
            return File(workbook,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                baseName + "_" + stamp + ".xlsx");
        }

        /// <summary>Turns a title into something safe to put in a file name.</summary>
        private static string Clean(string title)
        {
            // A null, empty or whitespace title becomes "report".
            if (string.IsNullOrWhiteSpace(title)) return "report";
            // Every character other than a letter, digit, hyphen or underscore becomes an
            // underscore, then outer underscores are trimmed. For example, "Q1 Sales / West"
            // becomes "Q1_Sales___West".
            var cleaned = new string(title
                .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()).Trim('_');
            // A title made only of symbols, such as "!!!", turns into underscores, trims to empty,
            // and falls back to "report".
            return string.IsNullOrEmpty(cleaned) ? "report" : cleaned;
        }

        // ---------------------------------------------------------------- //
        //  Portability                                                       //
        // ---------------------------------------------------------------- //

        /// <summary>Downloads one report as a .json envelope, with its file
        /// name set so the browser saves it sensibly instead of as "Api".</summary>
        [HttpGet]
        public async Task<IActionResult> ExportPackage(int dashboardId)
        {
            // Failures here come back as JSON error bodies with status 200, not as HTTP error
            // codes.
            if (dashboardId <= 0)
                return Json(new { error = "No report was specified." });

            var userId = GetUserId();
            // The same view gate as bi.report.export, so the two export routes agree.
            if (!await _dashboards.CanViewAsync(dashboardId, userId, GetUserGuid(), IsAdmin()))
                return Json(new { error = "You cannot export this report." });

            var env = await _portability.ExportAsync(dashboardId);
            if (env == null)
                return Json(new { error = "That report no longer exists." });

            // Serialized with the same JsonOpts as the Api route, so both produce the same JSON
            // with nulls left out.
            var json = System.Text.Json.JsonSerializer.Serialize(env, JsonOpts);
            // Setting Content-Disposition makes the browser save an attachment named by report id,
            // e.g. bi-report-42.json for report 42.
            Response.Headers.ContentDisposition = $"attachment; filename=\"bi-report-{dashboardId}.json\"";
            return Content(json, "application/json");
        }

        // ---------------------------------------------------------------- //
        //  File upload                                                      //
        // ---------------------------------------------------------------- //

        [HttpPost]
        public async Task<IActionResult> UploadImage(Microsoft.AspNetCore.Http.IFormFile file)
        {
            // Uploading changes what every report referencing the URL shows, so
            // this demands a signed-in user.
            if (string.IsNullOrEmpty(User.FindFirst("UserId")?.Value))
                return StatusCode(401, new { error = "Your session has ended. Please sign in again." });

            // Every later failure, including disk errors, returns a JSON error with status 200
            // rather than an exception.
            try
            {
            // The web root is fetched from the request's services rather than through the
            // constructor.
            var env = HttpContext.RequestServices.GetRequiredService<IWebHostEnvironment>();
            var folder = Path.Combine(env.WebRootPath, "bi-uploads");
            // CreateDirectory does nothing if the folder already exists. It runs before the file
            // checks, so the folder is created even when the upload is then refused.
            Directory.CreateDirectory(folder);

            // A missing file and an empty file are refused alike.
            if (file == null || file.Length == 0)
                return Json(new { error = "No file was uploaded." });
            // The limit is 4 × 1024 × 1024 = 4,194,304 bytes; a file one byte larger is refused.
            if (file.Length > 4L * 1024 * 1024)
                return Json(new { error = "That image is larger than 4 MB." });

            // Only the extension is checked, compared in lower case, so "LOGO.PNG" passes as
            // ".png".
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            // A name with no extension gives "", which is not in this list and is refused.
            string[] allowed = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".ico", ".bmp" };
            if (!allowed.Contains(ext))
                return Json(new { error = "Only image files (png, jpg, gif, webp, ico, bmp) are allowed." });

            // A safe, unique file name - no spaces or odd characters.
            var safeBase = System.Text.RegularExpressions.Regex.Replace(
                Path.GetFileNameWithoutExtension(file.FileName), "[^A-Za-z0-9_-]", "_");
            // The cleaned base is cut to 40 characters so stored names stay short.
            if (safeBase.Length > 40) safeBase = safeBase.Substring(0, 40);
            // A name made only of an extension, such as ".png", has an empty base and becomes
            // "image".
            if (safeBase.Length == 0) safeBase = "image";
            // A millisecond timestamp keeps names apart. For example, "My Logo!.png" becomes
            // "My_Logo_" followed by the timestamp and ".png".
            var name = $"{safeBase}_{System.DateTime.Now:yyyyMMddHHmmssfff}{ext}";

            // FileMode.Create overwrites any existing file of the same name.
            using (var fs = new FileStream(Path.Combine(folder, name), FileMode.Create))
                await file.CopyToAsync(fs);

            // PathBase is prefixed, so the returned URL still works when the app is hosted under a
            // sub-path.
            var basePath = Request.PathBase.HasValue ? Request.PathBase.Value.TrimEnd('/') : "";
            // The URL is relative to the site, and fileName is the stored name, not the uploaded
            // one.
            return Json(new { url = basePath + "/bi-uploads/" + name, fileName = name });
            }
            catch (System.Exception ex) { return Json(new { error = ex.Message }); }

        }

        /// <summary>
        /// Saves an uploaded CSV or Excel file as a data source and returns
        /// its stored name.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UploadDataFile(Microsoft.AspNetCore.Http.IFormFile file)
        {
            // Same gate as UploadImage.
            if (string.IsNullOrEmpty(User.FindFirst("UserId")?.Value))
                return StatusCode(401, new { error = "Your session has ended. Please sign in again." });

            // Checks, naming and storage are all up to BiFileSourceService; any exception it
            // raises is returned as a JSON message.
            try
            {
                // The stored name returned here is what bi.file.run later takes as fileName.
                string savedName = await _files.SaveAsync(file);
                return Json(new { fileName = savedName });
            }
            catch (System.Exception ex)
            {
                return Json(new { error = ex.Message });
            }
        }

        // ---------------------------------------------------------------- //
        //  Helpers                                                          //
        // ---------------------------------------------------------------- //

        private async Task<Dictionary<string, JsonElement>> ReadBodyAsync()
        {
            // The whole body is read as text; disposing the reader also disposes the request body
            // stream.
            using var reader = new StreamReader(Request.Body);
            var raw = await reader.ReadToEndAsync();
            // Keys are case-insensitive, so "dashboardId" and "DashboardId" are the same entry,
            // and if both are sent the later one wins.
            var map = new Dictionary<string, JsonElement>(System.StringComparer.OrdinalIgnoreCase);
            // An empty body gives an empty bag, so every extractor then returns its default.
            if (string.IsNullOrWhiteSpace(raw)) return map;
            // The body must be one JSON object; Parse throws on malformed JSON, and
            // EnumerateObject needs an object root.
            using var doc = JsonDocument.Parse(raw);
            // Each value is cloned because the JsonDocument is disposed when this method returns;
            // uncloned elements would point into freed memory.
            foreach (var prop in doc.RootElement.EnumerateObject())
                map[prop.Name] = prop.Value.Clone();
            return map;
        }

        /// <summary>
        /// Builds a JSON 403 with a fixed message, unlike Forbid(), which goes through the
        /// authentication handler.
        /// </summary>
        private static IActionResult Deny() =>
            new ObjectResult(new { error = "You do not have permission for this action." }) { StatusCode = 403 };

        // ---- typed extractors for the JSON bag ---- //

        private static int GetInt(Dictionary<string, JsonElement> p, string k) =>
            p.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32()
                : p.TryGetValue(k, out var s) && s.ValueKind == JsonValueKind.String && int.TryParse(s.GetString(), out var n)
                    ? n : 0;

        /// <summary>
        /// Same rules as GetInt but 64-bit: a number or numeric string is accepted, anything else
        /// or a missing key gives 0L, so "abc" and null both become 0.
        /// </summary>
        private static long GetLong(Dictionary<string, JsonElement> p, string k) =>
            p.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt64()
                : p.TryGetValue(k, out var s) && s.ValueKind == JsonValueKind.String && long.TryParse(s.GetString(), out var n)
                    ? n : 0L;

        /// <summary>
        /// Strings come back unquoted; other kinds come back as JsonElement.ToString() text, so 42
        /// gives "42" and an object its raw JSON. Only a missing key gives null.
        /// </summary>
        private static string GetStr(Dictionary<string, JsonElement> p, string k) =>
            p.TryGetValue(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) : null;

        /// <summary>
        /// Only a JSON true, the string "1", or a string bool.TryParse reads as true (any case)
        /// give true.
        /// </summary>
        private static bool GetBool(Dictionary<string, JsonElement> p, string k)
        {
            if (!p.TryGetValue(k, out var v)) return false;
            // A number such as 1 is not a String, so it falls to the last line and returns false.
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            // For example, "True" and "1" give true, while "yes", "0" and the number 1 give false.
            return v.ValueKind == JsonValueKind.String && (v.GetString() == "1" || bool.TryParse(v.GetString(), out var b) && b);
        }

        /// <summary>
        /// Returns a raw JSON value as an object, so it can be passed through
        /// without being stringified. Null when absent.
        /// </summary>
        private static object GetRawElement(Dictionary<string, JsonElement> p, string k) =>
            p.TryGetValue(k, out var v) ? (object)v : null;

        /// <summary>
        /// Flattens a JSON object of parameter values into a case-insensitive string map for the
        /// query runners.
        /// </summary>
        private static Dictionary<string, string> GetDict(Dictionary<string, JsonElement> p, string k)
        {
            var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // A missing key or a non-object value gives an empty map, not null.
            if (!p.TryGetValue(k, out var v) || v.ValueKind != JsonValueKind.Object) return d;
            // Preserve multi-valued parameters as a unit-separator joined
            // string.
            foreach (var pr in v.EnumerateObject())
            {
                if (pr.Value.ValueKind == JsonValueKind.Array)
                    d[pr.Name] = string.Join('\u0001'.ToString(),
                        pr.Value.EnumerateArray().Select(x => x.ToString()));
                else
                    d[pr.Name] = pr.Value.ValueKind == JsonValueKind.Null ? null
                        : pr.Value.ValueKind == JsonValueKind.String ? pr.Value.GetString()
                        : pr.Value.ToString();
            }
            // Each new name overwrites an earlier one that differs only in case.
            return d;
        }

        // ---- entity mappers ---- //

        private static BiDashboard MapDashboard(Dictionary<string, JsonElement> p) => new BiDashboard
        {
            DashboardId = GetInt(p, "dashboardId"),
            Title = GetStr(p, "title") ?? "",
            Description = GetStr(p, "description"),
            ConnectionId = GetLong(p, "connectionId") == 0 ? (long?)null : GetLong(p, "connectionId"),
            FolderId = GetInt(p, "folderId") == 0 ? (int?)null : GetInt(p, "folderId"),
            LayoutJson = GetStr(p, "layoutJson"),
            ReportSettingsJson = GetStr(p, "reportSettingsJson")
        };

        /// <summary>
        /// Maps one element of a "widgets" array. Building a case-insensitive bag from its
        /// properties lets the same extractors read nested widgets and top-level bodies.
        /// </summary>
        private static BiWidget MapWidget(JsonElement item)
        {
            // ToDictionary throws on names that differ only in case, unlike ReadBodyAsync, which
            // lets the later one win.
            var p = item.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.Clone(), System.StringComparer.OrdinalIgnoreCase);
            // A missing widget type defaults to "table", and a connectionId or datasetId of 0 is
            // stored as null, meaning none.
            return new BiWidget
            {
                WidgetId = GetInt(p, "widgetId"),
                WidgetType = GetStr(p, "widgetType") ?? "table",
                Title = GetStr(p, "title"),
                QueryText = GetStr(p, "queryText"),
                ConnectionId = GetLong(p, "connectionId") == 0 ? (long?)null : GetLong(p, "connectionId"),
                DatasetId = GetLong(p, "datasetId") == 0 ? (long?)null : GetLong(p, "datasetId"),
                LayoutJson = GetStr(p, "layoutJson"),
                ChartConfigJson = GetStr(p, "chartConfigJson"),
                CustomScriptJS = GetStr(p, "customScriptJS"),
                SortOrder = GetInt(p, "sortOrder")
            };
        }

        /// <summary>
        /// A port of 0 or below becomes null; AuthMode defaults to "Sql"; the password is taken as
        /// sent.
        /// </summary>
        private static BiConnection MapConnection(Dictionary<string, JsonElement> p) => new BiConnection
        {
            ConnectionId = GetLong(p, "connectionId"),
            Name = GetStr(p, "name") ?? "",
            Technology = GetStr(p, "technology") ?? "",
            Host = GetStr(p, "host") ?? "",
            Port = GetInt(p, "port") <= 0 ? (int?)null : GetInt(p, "port"),
            DefaultDatabase = GetStr(p, "defaultDatabase"),
            AuthMode = GetStr(p, "authMode") ?? "Sql",
            Username = GetStr(p, "username"),
            Password = GetStr(p, "password"),
            UseEncryption = GetBool(p, "useEncryption"),
            Color = GetStr(p, "color")
        };

        /// <summary>
        /// A missing data type defaults to "string", and a lookup connection of 0 is stored as
        /// null. share.lookup treats that null as "no lookup".
        /// </summary>
        private static BiParameter MapParam(Dictionary<string, JsonElement> p) => new BiParameter
        {
            ParamId = GetLong(p, "paramId"),
            DashboardId = GetInt(p, "dashboardId"),
            ParamName = GetStr(p, "paramName") ?? "",
            DataType = GetStr(p, "dataType") ?? "string",
            DefaultValue = GetStr(p, "defaultValue"),
            Label = GetStr(p, "label"),
            SqlQueryForLookup = GetStr(p, "sqlQueryForLookup"),
            LookupConnectionId = GetLong(p, "lookupConnectionId") == 0 ? (long?)null : GetLong(p, "lookupConnectionId"),
            IsRequired = GetBool(p, "isRequired"),
            AllowMultiple = GetBool(p, "allowMultiple"),
            SortOrder = GetInt(p, "sortOrder")
        };

        /// <summary>
        /// RenderMode defaults to "Popup"; child dashboard and child connection ids of 0 become
        /// null, and a missing isActive reads as false.
        /// </summary>
        private static BiSubReport MapSub(Dictionary<string, JsonElement> p) => new BiSubReport
        {
            SubReportId = GetInt(p, "subReportId"),
            ParentWidgetId = GetInt(p, "parentWidgetId"),
            Title = GetStr(p, "title"),
            RenderMode = GetStr(p, "renderMode") ?? "Popup",
            ChildDashboardId = GetInt(p, "childDashboardId") == 0 ? (int?)null : GetInt(p, "childDashboardId"),
            ChildQueryText = GetStr(p, "childQueryText"),
            ChildConnectionId = GetLong(p, "childConnectionId") == 0 ? (long?)null : GetLong(p, "childConnectionId"),
            ParamMapJson = GetStr(p, "paramMapJson"),
            TriggerColumn = GetStr(p, "triggerColumn"),
            SortOrder = GetInt(p, "sortOrder"),
            IsActive = GetBool(p, "isActive")
        };

        /// <summary>
        /// Schedule type defaults to "Daily" and export format to "HTML". Day-of-month and interval
        /// of 0 become null, and missing row limits stay 0. paramSnapshot is kept as given: a
        /// string passes through unchanged, while an object such as {"a":1} is stored as its raw
        /// JSON text.
        /// </summary>
        private static BiSubscription MapSubscription(Dictionary<string, JsonElement> p) => new BiSubscription
        {
            SubscriptionId = GetInt(p, "subscriptionId"),
            DashboardId = GetInt(p, "dashboardId"),
            WidgetId = GetInt(p, "widgetId") == 0 ? (int?)null : GetInt(p, "widgetId"),
            Recipients = GetStr(p, "recipients") ?? "",
            Subject = GetStr(p, "subject"),
            MessageBody = GetStr(p, "messageBody"),
            ScheduleType = GetStr(p, "scheduleType") ?? "Daily",
            ScheduleTime = GetStr(p, "scheduleTime"),
            ScheduleDays = GetStr(p, "scheduleDays"),
            ScheduleDayOfMonth = GetInt(p, "scheduleDayOfMonth") == 0 ? (int?)null : GetInt(p, "scheduleDayOfMonth"),
            IntervalMinutes = GetInt(p, "intervalMinutes") == 0 ? (int?)null : GetInt(p, "intervalMinutes"),
            ExportFormat = GetStr(p, "exportFormat") ?? "HTML",
            MinRowsThreshold = GetInt(p, "minRowsThreshold"),
            MaxRowsPerWidget = GetInt(p, "maxRowsPerWidget"),
            IncludeData = GetBool(p, "includeData"),
            IncludeSubReports = GetBool(p, "includeSubReports"),
            ParamSnapshotJson = GetRawElement(p, "paramSnapshot") is JsonElement pe
                ? (pe.ValueKind == JsonValueKind.String ? pe.GetString() : pe.GetRawText())
                : null,
            IsActive = GetBool(p, "isActive")
        };

        // Leaves null properties out of serialized responses.
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
