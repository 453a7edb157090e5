/*
 * Serves the AI dashboard to signed-in users. Two views, Index and Security, get their data
 * through ViewBag from the dashboard service and the query catalog. JSON endpoints cover read-only
 * user status, permission scripts, provisioning, dashboard generation, catalog search and reload,
 * ad-hoc SQL and Excel export. Most actions catch exceptions, log them and return a 500 JSON error
 * or a text error. GetPermissionScript, GetCatalog, ReloadCatalog and ExecuteCustomQuery do not
 * catch, so their exceptions propagate. Ad-hoc SQL always passes ValidateQuerySafetyAsync before
 * ExecuteAdHocQueryAsync is called.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;
using SQLPlanner.Services.Bi;

namespace SQLPlanner.Controllers;

[Authorize]
public class AiDashboardController : Controller
{
    private readonly IAiDashboardService _aiDashboard;
    private readonly IQueryCatalogService _catalogService;
    private readonly ILogger<AiDashboardController> _logger;

    public AiDashboardController(
        IAiDashboardService aiDashboard,
        IQueryCatalogService catalogService,
        ILogger<AiDashboardController> logger)
    {
        _aiDashboard    = aiDashboard;
        _catalogService = catalogService;
        _logger         = logger;
    }

    /// <summary>
    /// Prefers the "UserId" claim and falls back to the session value. Single quotes are trimmed
    /// from the session value, so a stored "'42'" becomes "42". Returns an empty string when
    /// neither source has a value.
    /// </summary>
    private string GetUserId()
    {
        string? userId = User?.FindFirst("UserId")?.Value;
        if (!string.IsNullOrEmpty(userId)) return userId;
        return HttpContext.Session.GetString("_APP_User_ID")?.Trim('\'') ?? "";
    }

    [HttpGet]
    public async Task<IActionResult> Index(string? jobId)
    {
        try
        {
            var servers = await _aiDashboard.GetServerListAsync(GetUserId());
            ViewBag.Servers = servers;
            // With no jobId in the query string, the view selects the "ALL" entry.
            ViewBag.SelectedJobId = jobId ?? "ALL";
            ViewBag.OllamaOnline = await _aiDashboard.IsOllamaOnlineAsync();

            var (url, model) = await _aiDashboard.GetOllamaTargetAsync();
            ViewBag.OllamaUrl = url;
            ViewBag.OllamaModel = model;
            ViewBag.AiProvider = await _aiDashboard.GetAiProviderLabelAsync();
            ViewBag.CatalogSections = _catalogService.GetSections();
            // This total covers every catalog entry, not a filtered search.
            ViewBag.CatalogCount = _catalogService.GetAll().Count;

            ViewBag.ReadOnlyStatus = await _aiDashboard.GetReadOnlyUserStatusAsync();

            return View("Index");
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error in AiDashboardController.Index");
            return Content("Error in AiDashboard Index: " + ex.ToString());
        }
    }

    [HttpGet]
    public async Task<IActionResult> Security()
    {
        try
        {
            var status = await _aiDashboard.GetReadOnlyUserStatusAsync();
            ViewBag.ReadOnlyStatus = status;
            ViewBag.PermissionScript = status.PermissionScript;
            // The status is passed both as the view model and through ViewBag, together with its
            // permission script.
            return View("Security", status);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error loading AI Security screen");
            return Content("Error loading AI Security screen: " + ex.Message);
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetReadOnlyStatus()
    {
        try
        {
            var status = await _aiDashboard.GetReadOnlyUserStatusAsync();
            return Json(new { success = true, status });
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error getting read-only status.");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpGet]
    public IActionResult GetPermissionScript(string loginName, string password)
    {
        // The default login and password apply only when the bound value is null.
        string script = _aiDashboard.GeneratePermissionScript(loginName ?? "SQLPlanner_ReadOnly", password ?? "YourStrongPassword!123");
        return Json(new { success = true, script });
    }

    [HttpPost]
    public async Task<IActionResult> ProvisionReadOnlyUser([FromBody] ReadOnlyUserProvisionRequest request)
    {
        try
        {
            var status = await _aiDashboard.ProvisionReadOnlyUserAsync(request);
            // Success mirrors CanConnect, so a call that completes can still report false with
            // HTTP 200.
            return Json(new { success = status.CanConnect, status });
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error provisioning read-only user.");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> SaveReadOnlyCredentials([FromBody] ReadOnlyUserProvisionRequest request)
    {
        try
        {
            // Forcing SaveOnly is the only difference from ProvisionReadOnlyUser; both use the
            // same service call. A null body throws here and is returned as a 500.
            request.SaveOnly = true;
            var status = await _aiDashboard.ProvisionReadOnlyUserAsync(request);
            return Json(new { success = status.CanConnect, status });
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error saving read-only user credentials.");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Generate([FromBody] AiDashboardRequest request)
    {
        try
        {
            var response = await _aiDashboard.GenerateDashboardAsync(request);
            return Json(response);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error generating AI dashboard.");
            return StatusCode(500, new { success = false, error = "Failed to generate dashboard: " + ex.Message });
        }
    }

    // GET: list catalog (optionally filtered by ?q=)
    [HttpGet]
    public IActionResult GetCatalog(string? q)
    {
        // A missing query is searched as an empty string.
        var entries = _catalogService.Search(q ?? "");
        return Json(new { success = true, count = entries.Count, entries });
    }

    // POST: force reload catalog from disk
    [HttpPost]
    public async Task<IActionResult> ReloadCatalog()
    {
        await _catalogService.ReloadAsync();
        // The count is read after the reload finishes, so it reflects the reloaded catalog.
        return Json(new { success = true, message = "Query catalog successfully reloaded from disk.", count = _catalogService.GetAll().Count });
    }

    // POST: manually execute a custom user-typed query
    [HttpPost]
    public async Task<IActionResult> ExecuteCustomQuery([FromBody] CustomQueryRequest req)
    {
        // The null-conditional catches a missing body as well as blank SQL; both return 400.
        if (string.IsNullOrWhiteSpace(req?.Sql))
            return BadRequest(new { success = false, error = "SQL statement is required." });

        // A denial returns 400 with the service's reason, and the SQL is never executed.
        var (isSafe, denialReason) = await _aiDashboard.ValidateQuerySafetyAsync(req.Sql);
        if (!isSafe)
            return BadRequest(new { success = false, error = denialReason });

        // JobId may be null; it is passed to the service unchanged.
        var response = await _aiDashboard.ExecuteAdHocQueryAsync(req.Sql, req.JobId);
        return Json(response);
    }

    [HttpPost]
    public IActionResult ExportToExcel([FromBody] AiExportRequest req)
    {
        try
        {
            // A null request, null sheet list or empty sheet list all return 400 before any
            // workbook is built.
            if (req == null || req.Sheets == null || req.Sheets.Count == 0)
                return BadRequest(new { success = false, error = "No tabular data provided for export." });

            var sheets = new System.Collections.Generic.List<BiSheet>();
            foreach (var s in req.Sheets)
            {
                // A blank sheet name becomes "Data", and null columns become an empty list, so
                // every BiSheet has non-null members.
                var biSheet = new BiSheet
                {
                    Name = string.IsNullOrWhiteSpace(s.Name) ? "Data" : s.Name.Trim(),
                    Columns = s.Columns ?? new System.Collections.Generic.List<string>(),
                    Rows = new System.Collections.Generic.List<System.Collections.Generic.List<object?>>()
                };
                if (s.Rows != null)
                {
                    foreach(var r in s.Rows)
                    {
                        // Each row is copied into a new list of object? values, the shape BiSheet
                        // rows use.
                        biSheet.Rows.Add(r.Select(val => (object?)val).ToList());
                    }
                }
                sheets.Add(biSheet);
            }

            var bytes = BiExcelBuilder.Build(sheets);
            var title = string.IsNullOrWhiteSpace(req.Title) ? "AI_Diagnostic_Report" : req.Title.Trim();
            // Every character other than a letter, digit, '-' or '_' becomes '_', and edge
            // underscores are trimmed. For example, "Q3 Report!" becomes "Q3_Report_" and then
            // "Q3_Report".
            var safeTitle = new string(title.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()).Trim('_');
            // A title made only of symbols, such as "!!!", trims to empty and falls back to the
            // default name.
            if (string.IsNullOrEmpty(safeTitle)) safeTitle = "AI_Diagnostic_Report";
            // Local time, truncated to the minute, is appended in yyyyMMdd_HHmm form.
            var fileName = $"SQLPlanner_{safeTitle}_{System.DateTime.Now:yyyyMMdd_HHmm}.xlsx";

            return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error generating AI Excel export");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }
}

/// <summary>
/// Body for ExecuteCustomQuery. Sql defaults to empty, so an omitted property fails the
/// required-SQL check.
/// </summary>
public class CustomQueryRequest
{
    public string? JobId { get; set; }
    public string Sql { get; set; } = string.Empty;
}
