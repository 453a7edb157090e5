/*
 * Serves the audit area of the web app: the compliance dashboard, audit log browsing, zip export,
 * seal-chain verification, exclusion and alert rules, the permission-denied report, the compliance
 * wizard and archive management. Each action hands its work to one of the injected services. Page
 * actions render a view, and the data and command actions return JSON for client-side scripts.
 * Several pages fill their dropdowns from one shared filter cache read through
 * GetFilterCacheAsync, and only RefreshFilterCache forces it to be rebuilt. Most actions catch
 * service errors, log them, and answer with a success=false payload, a 500 status or TempData plus
 * a redirect.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// The attribute sits on the class and no action here overrides it, so every action below goes
/// through the app's authorization policy.
/// </summary>
[Authorize]
public class AuditController : Controller
{
    private readonly IAuditDashboardService _dashboard;
    private readonly IAuditLogService _logs;
    private readonly IAuditExportService _export;
    private readonly IAuditIntegrityService _integrity;
    private readonly IAuditExclusionService _exclusions;
    private readonly IAuditAlertRuleService _alerts;
    private readonly IAuditPermissionDeniedService _permissionDenied;
    private readonly IAuditComplianceWizardService _wizard;
    private readonly IAuditArchiveService _archive;
    private readonly ILogger<AuditController> _logger;

    /// <summary>
    /// All services come from dependency injection and are stored as given; the controller keeps no
    /// other state between requests.
    /// </summary>
    public AuditController(
        IAuditDashboardService dashboard,
        IAuditLogService logs,
        IAuditExportService export,
        IAuditIntegrityService integrity,
        IAuditExclusionService exclusions,
        IAuditAlertRuleService alerts,
        IAuditPermissionDeniedService permissionDenied,
        IAuditComplianceWizardService wizard,
        IAuditArchiveService archive,
        ILogger<AuditController> logger)
    {
        _dashboard = dashboard;
        _logs = logs;
        _export = export;
        _integrity = integrity;
        _exclusions = exclusions;
        _alerts = alerts;
        _permissionDenied = permissionDenied;
        _wizard = wizard;
        _archive = archive;
        _logger = logger;
    }

    // ── Compliance Dashboard ──────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        try
        {
            // On failure an empty view model is rendered so the page still loads, with the error
            // text placed in TempData for the same request's view.
            var model = await _dashboard.GetDashboardAsync();
            return View(model);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading compliance dashboard.");
            TempData["Error"] = "Error loading dashboard: " + ex.Message;
            return View(new AuditDashboardViewModel());
        }
    }

    // ── Audit Logs ────────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> AuditLogs(
        string? server, string? db, string? table,
        string? user, string? op, string? src, string? cat)
    {
        // The model is built before the cache is read, so if the cache read fails the page still
        // renders, just with whatever option lists the model starts with.
        var model = new AuditLogsViewModel();

        // Populate filter dropdown options from the cache
        try
        {
            // force: false reuses the cached option lists rather than rebuilding them; rebuilding
            // is left to RefreshFilterCache.
            var options = await _logs.GetFilterCacheAsync(force: false);
            model.ServerOptions = options.Servers;
            model.DbOptions = options.Dbs;
            model.TableOptions = options.Tables;
            model.UserOptions = options.Users;
            model.AppOptions = options.Apps;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading audit log filter options.");
        }

        // Pre-apply filter values from query string
        if (!string.IsNullOrEmpty(server)) model.SelectedServers = [server];
        if (!string.IsNullOrEmpty(db)) model.SelectedDbs = [db];
        if (!string.IsNullOrEmpty(table)) model.SelectedTables = [table];
        if (!string.IsNullOrEmpty(user)) model.SelectedUsers = [user];
        if (!string.IsNullOrEmpty(op)) model.SelectedOps = [op];
        if (!string.IsNullOrEmpty(cat)) model.Category = cat;
        // This must run after the cache block because it filters AppOptions. Given AppOptions
        // ["SSMS 19", "MyService"]: src "Direct" selects ["SSMS 19"] via IsDirectApp; src "App"
        // selects ["MyService"]; src "Unknown" makes the predicate false for every app and selects
        // none. "Direct" is tested first, so a value containing both words picks the direct apps.
        if (!string.IsNullOrEmpty(src))
        {
            bool direct = src.Contains("Direct", StringComparison.OrdinalIgnoreCase);
            bool unknown = src.Contains("Unknown", StringComparison.OrdinalIgnoreCase);
            model.SelectedApps = model.AppOptions
                .Where(a => direct ? IsDirectApp(a) : !unknown && !IsDirectApp(a))
                .ToList();
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RefreshFilterCache()
    {
        try
        {
            // force: true rebuilds the cache. The rebuilt option lists are returned so the
            // client can repopulate its dropdowns.
            var cache = await _logs.GetFilterCacheAsync(force: true);
            // The rebuilt cache is serialized with JsonOpts, so the client sees camelCase property
            // names.
            return Json(cache, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing audit filter cache.");
            // Only a generic message goes back here; the exception detail is written to the log
            // alone.
            return StatusCode(500, new { error = "Failed to refresh filter parameters." });
        }
    }

    [HttpGet]
    public async Task<IActionResult> AuditLogsData(
        [FromQuery] List<string>? servers,
        [FromQuery] List<string>? dbs,
        [FromQuery] List<string>? tables,
        [FromQuery] List<string>? ops,
        [FromQuery] List<string>? users,
        [FromQuery] List<string>? apps,
        string? from,
        string? to,
        bool includeArchive,
        string? category,
        string sortCol = "ChangeDateTime",
        string sortDir = "DESC",
        int pageIndex = 0)
    {
        try
        {
            // Filters, dates, sort and paging are passed on unchanged. This action does not parse
            // from or to, and it does not check sortCol, sortDir or pageIndex. With no parameters
            // the defaults are ChangeDateTime, DESC, page 0, and includeArchive is false.
            var query = new AuditLogQuery
            {
                Servers = servers,
                Dbs = dbs,
                Tables = tables,
                Ops = ops,
                Users = users,
                Apps = apps,
                From = from,
                To = to,
                IncludeArchive = includeArchive,
                Category = category,
                SortCol = sortCol,
                SortDir = sortDir,
                PageIndex = pageIndex
            };

            var result = await _logs.GetLogPageAsync(query);
            return Json(result, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading audit log page.");
            return StatusCode(500, new { error = "Failed to load audit logs." });
        }
    }

    /// <summary>
    /// One static options instance is shared by every Json call that passes it, and also by the
    /// deserialization in ApplySuggested, so changing the naming policy changes both the output and
    /// the expected input shape.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    // ── Export ────────────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> Export()
    {
        // Same option loading as AuditLogs, but with no query-string preselection.
        var model = new AuditExportViewModel();

        try
        {
            var cache = await _logs.GetFilterCacheAsync(force: false);
            model.ServerOptions = cache.Servers;
            model.DbOptions = cache.Dbs;
            model.TableOptions = cache.Tables;
            model.UserOptions = cache.Users;
            model.AppOptions = cache.Apps;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading export filter options.");
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ExportDownload([FromForm] AuditExportRequest request)
    {
        try
        {
            // The export service returns a path to a zip file, and the whole file is read into
            // memory before it is sent.
            var zipPath = await _export.ExportAsync(request);
            var fileBytes = await System.IO.File.ReadAllBytesAsync(zipPath);
            // The download name carries the server's local time to the minute, formatted as
            // yyyyMMdd_HHmm.
            var fileName = $"AuditExport_{DateTime.Now:yyyyMMdd_HHmm}.zip";
            return File(fileBytes, "application/zip", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting audit data.");
            TempData["Error"] = "Export failed: " + ex.Message;
            // A redirect is used instead of a view so the TempData error survives to the Export
            // page's next request.
            return RedirectToAction(nameof(Export));
        }
    }

    // ── Integrity ─────────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> Integrity()
    {
        // There is no try/catch here, so an exception from the service propagates out of the
        // action.
        var model = await _integrity.GetSealStatusAsync();
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> VerifyChain(string? fromId, string? toId)
    {
        try
        {
            // Unparseable or empty ids become null instead of failing: "42" gives 42, while "abc"
            // or null gives null, and the nulls are passed to VerifyChainAsync as they are.
            long? fromLong = long.TryParse(fromId, out var f) ? f : null;
            long? toLong = long.TryParse(toId, out var t) ? t : null;

            var result = await _integrity.VerifyChainAsync(fromLong, toLong);
            return Json(new { success = true, result }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error verifying audit chain.");
            // Failure still returns HTTP 200, so the client has to check the success flag rather
            // than the status code.
            return Json(new { success = false, message = ex.Message });
        }
    }

    // ── Exclusion Rules ───────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> Exclusions()
    {
        // As with Integrity, service errors are not caught here.
        var rules = await _exclusions.GetRulesAsync();
        return View(rules);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveExclusionRule([FromForm] AuditExclusionSaveRequest request)
    {
        try
        {
            // The caller's identity name is recorded when the user is authenticated and the name
            // is non-null; in every other case "web" is passed.
            var changedBy = User.Identity?.IsAuthenticated == true
                ? User.Identity.Name ?? "web"
                : "web";
            await _exclusions.SaveRuleAsync(request, changedBy);
            return Json(new { success = true, message = "Saved." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving exclusion rule.");
            return Json(new { success = false, message = "Error saving rule: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PreviewExclusionRule([FromForm] AuditExclusionSaveRequest request)
    {
        try
        {
            var count = await _exclusions.PreviewAsync(request);
            // N0 formatting adds group separators under the current culture, for example 12345
            // becomes "12,345". The 30-day wording is fixed text here, and PreviewAsync receives
            // no time window from this action.
            return Json(new { success = true, message = $"This rule matches {count:N0} row(s) in the last 30 days." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error previewing exclusion rule.");
            return Json(new { success = false, message = "Error previewing rule: " + ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetExclusionRule(long id)
    {
        var rule = await _exclusions.GetRuleAsync(id);
        // A missing rule answers success=false rather than a 404, and the rule is only serialized
        // when it was found.
        if (rule == null) return Json(new { success = false });
        return Json(new { success = true, rule }, JsonOpts);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteExclusionRule(long id)
    {
        try
        {
            // Delete errors are reported back with the raw exception message in the JSON body.
            await _exclusions.DeleteRuleAsync(id);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting exclusion rule {Id}.", id);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleExclusionRule(long id)
    {
        try
        {
            // No target state is sent; ToggleRuleAsync is given only the id.
            await _exclusions.ToggleRuleAsync(id);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error toggling exclusion rule {Id}.", id);
            return Json(new { success = false, message = ex.Message });
        }
    }

    // ── Alert Rules ───────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> Alerts()
    {
        // Recently fired alerts travel to the view through ViewData, while the rule list is the
        // typed model.
        ViewData["Fired"] = await _alerts.GetRecentFiredAsync();
        var rules = await _alerts.GetRulesAsync();
        return View(rules);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveAlertRule([FromForm] AuditAlertRuleSaveRequest request)
    {
        try
        {
            await _alerts.SaveRuleAsync(request);
            return Json(new { success = true, message = "Saved." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving alert rule.");
            return Json(new { success = false, message = "Error saving rule: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddAlertPresets()
    {
        try
        {
            await _alerts.SeedPresetsAsync();
            return Json(new { success = true, message = "Preset rules added (if none existed)." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error seeding alert presets.");
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EvaluateAlerts()
    {
        try
        {
            // EvaluateAsync returns the count of new alerts. The recent list is read only after it
            // finishes, so the response includes any alerts fired by this run.
            var fired = await _alerts.EvaluateAsync();
            var recent = await _alerts.GetRecentFiredAsync();
            return Json(new
            {
                success = true,
                message = $"{fired} new alert(s) found.",
                fired = recent
            }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error evaluating alert rules.");
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetAlertRule(long id)
    {
        // Same lookup pattern as GetExclusionRule: not found gives success=false.
        var rule = await _alerts.GetRuleAsync(id);
        if (rule == null) return Json(new { success = false });
        return Json(new { success = true, rule }, JsonOpts);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteAlertRule(long id)
    {
        try
        {
            await _alerts.DeleteRuleAsync(id);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting alert rule {Id}.", id);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleAlertRule(long id)
    {
        try
        {
            await _alerts.ToggleRuleAsync(id);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error toggling alert rule {Id}.", id);
            return Json(new { success = false, message = ex.Message });
        }
    }

    // ── Permission Denied Report ──────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> PermissionDenied()
    {
        // This report only offers a server filter, so only the server list is copied from the
        // cache.
        var model = new AuditPermissionDeniedViewModel();
        try
        {
            var cache = await _logs.GetFilterCacheAsync(force: false);
            model.ServerOptions = cache.Servers;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading permission-denied server list.");
        }
        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> PermissionDeniedData(
        [FromQuery] List<string>? servers,
        string? user,
        string? from,
        string? to)
    {
        try
        {
            var rows = await _permissionDenied.GetRowsAsync(new AuditPermissionDeniedQuery
            {
                Servers = servers,
                User = user,
                From = from,
                To = to
            });
            // capped is derived purely from the row count: 1999 rows gives false and 2000 gives
            // true. No row limit is applied in this action.
            return Json(new { rows, total = rows.Count, capped = rows.Count >= 2000 }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading permission-denied report.");
            return StatusCode(500, new { error = "Failed to load report." });
        }
    }

    // ── Compliance Wizard ─────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> ComplianceWizard()
    {
        var model = new AuditComplianceWizardViewModel();
        try
        {
            // The two reads run in sequence inside one try, so if the regulations read fails,
            // Scope is never loaded either.
            model.Regulations = await _wizard.GetRegulationsAsync();
            model.Scope = await _wizard.GetScopeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading compliance wizard.");
        }
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ScanSuggest(string regulation)
    {
        try
        {
            // The regulation string is passed through as posted, with no check in this action.
            var suggestions = await _wizard.ScanSuggestAsync(regulation);
            return Json(new { success = true, suggestions }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning compliance suggestions.");
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ApplySuggested(string selectedJson)
    {
        try
        {
            // selectedJson is a JSON array posted as a single form field. With the camelCase
            // policy and the default case-sensitive matching, keys must be camelCase, such as
            // databaseName. A literal "null" yields an empty list, and a null field makes
            // Deserialize throw, which lands in the catch below.
            var selected = System.Text.Json.JsonSerializer.Deserialize<List<AuditComplianceAddScopeRequest>>(
                selectedJson, JsonOpts) ?? new List<AuditComplianceAddScopeRequest>();
            // Entries are added one at a time, so a failure partway leaves the earlier entries
            // added while the response reports an error.
            foreach (var s in selected)
            {
                // The default note is applied only when Notes is null; an empty string is kept as
                // sent.
                if (s.Notes == null) s.Notes = "auto-suggested";
                await _wizard.AddScopeAsync(s);
            }
            var scope = await _wizard.GetScopeAsync();
            return Json(new
            {
                success = true,
                message = $"{selected.Count} mapping(s) added.",
                scope
            }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying suggested compliance scope.");
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddManualScope([FromForm] AuditComplianceAddScopeRequest request)
    {
        try
        {
            // Manual entries need both names; whitespace-only values are rejected before the
            // service is called.
            if (string.IsNullOrWhiteSpace(request.DatabaseName) || string.IsNullOrWhiteSpace(request.TableName))
            {
                return Json(new { success = false, message = "Database and Table are required." });
            }
            await _wizard.AddScopeAsync(request);
            // The scope list is re-read after the add so the client can redraw the whole table
            // from the response.
            var scope = await _wizard.GetScopeAsync();
            return Json(new { success = true, scope }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding manual compliance scope.");
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteScope(long id)
    {
        try
        {
            await _wizard.DeleteScopeAsync(id);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting compliance scope {Id}.", id);
            return Json(new { success = false, message = ex.Message });
        }
    }

    // ── Archive Management ────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> Archive()
    {
        var model = new AuditArchiveViewModel();
        try
        {
            // Stats are read before the log. If GetLogAsync throws, Stats is already set but the
            // two overrides below are skipped.
            model.Stats = await _archive.GetStatsAsync();
            model.Log = await _archive.GetLogAsync();

            // The model's own defaults for archive name and retention stay in place unless the
            // stats supply a value.
            if (!string.IsNullOrEmpty(model.Stats.ArchiveDbName))
                model.ArchiveDbName = model.Stats.ArchiveDbName;
            if (model.Stats.RetentionDays.HasValue)
                model.RetentionDays = model.Stats.RetentionDays.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading archive status.");
        }
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ArchiveSetup(string? archiveDbName, int retentionDays)
    {
        try
        {
            // A missing retentionDays field binds as 0. The stats are re-read after setup so the
            // client sees the state it produced.
            var message = await _archive.SetupAsync(archiveDbName, retentionDays);
            var stats = await _archive.GetStatsAsync();
            return Json(new { success = true, message, stats }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting up audit archive.");
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ArchiveNow()
    {
        try
        {
            // The move runs first, and then stats and log are re-read so both reflect the rows
            // just archived.
            var moved = await _archive.ArchiveNowAsync();
            var stats = await _archive.GetStatsAsync();
            var log = await _archive.GetLogAsync();
            return Json(new
            {
                success = true,
                message = $"Archived {moved:N0} row(s).",
                stats,
                log
            }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error running audit archive now.");
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }

    [HttpGet]
    public IActionResult NewJob()
    {
        // Renders a view with no model and no service calls.
        return View();
    }

    [HttpGet]
    public IActionResult Help()
    {
        // Renders a view with no model and no service calls.
        return View();
    }

    /// <summary>
    /// Matches client tools that connect directly to SQL Server,
    /// e.g. SSMS, Azure Data Studio, sqlcmd.
    /// </summary>
    internal static bool IsDirectApp(string app) =>
        app.Contains("Management Studio", StringComparison.OrdinalIgnoreCase) ||
        app.Contains("SSMS", StringComparison.OrdinalIgnoreCase) ||
        app.Contains("Azure Data Studio", StringComparison.OrdinalIgnoreCase) ||
        app.Contains("sqlcmd", StringComparison.OrdinalIgnoreCase);
}
