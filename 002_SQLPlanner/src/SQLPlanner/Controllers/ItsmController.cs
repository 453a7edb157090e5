/*
 * Serves the ITSM (ServiceNow) pages and JSON endpoints for ticket history, alert rules and
 * connection settings, and leaves all data work to IItsmService. The page actions (Index,
 * TicketRules, ServiceNowSettings) build a view model with an IsAdmin flag taken from the Admin
 * role. If the service fails, they log the error and still render the page. The JSON and POST
 * actions turn away non-admins with 403. TicketsData reports a failure as a 500, while the POST
 * actions answer with success=false JSON that carries the exception message. Index runs ticket
 * detection and status-list population before it reads the filter options.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

[Authorize]
public class ItsmController : Controller
{
    private readonly IItsmService _itsmService;
    private readonly ILogger<ItsmController> _logger;

    /// <summary>
    /// Passed only to the Json call in TicketsData; the other actions serialize with the
    /// framework's configured options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ItsmController(IItsmService itsmService, ILogger<ItsmController> logger)
    {
        _itsmService = itsmService;
        _logger      = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // IsAdmin is set before the early return, so the view can use it to hide the admin
        // controls.
        var model = new ItsmTicketHistoryViewModel
        {
            IsAdmin = User.IsInRole("Admin")
        };

        // Read-only users get the page without any data.
        if (!model.IsAdmin)
            return View(model);

        // On failure the error is logged and the page is still returned, with StatusOptions left
        // at the view model's default.
        try
        {
            // Detect new tickets and make sure the status list is filled
            // before the filter dropdown is built.
            await _itsmService.DetectNewTicketsAsync();
            await _itsmService.EnsureStatusMasterPopulatedAsync();

            model.StatusOptions = await _itsmService.GetTicketStatusFilterOptionsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing ITSM ticket history page.");
        }

        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> TicketsData(string? status)
    {
        // The role is checked in each action because [Authorize] on the class only requires a
        // signed-in user, not the Admin role.
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: Viewing data is disabled on this page." });

        try
        {
            // The status filter is passed through unchanged, null included.
            var rows = await _itsmService.GetTicketsAsync(status);
            return Json(rows, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading ITSM tickets (status='{Status}').", status);
            return StatusCode(500, new { error = "Failed to load ticket history." });
        }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateTicket(int id)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: Permission Denied." });

        try
        {
            var msg = await _itsmService.CreateTicketAsync(id);
            // The service reports failure through its message text, not an exception. Any message
            // that starts with "ERROR" in any case, such as "error: no config", gives
            // success=false. Anything else, an empty string included, counts as success.
            var success = !msg.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase);
            return Json(new { success, message = msg });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating ServiceNow ticket for row {Id}.", id);
            // A thrown exception still returns HTTP 200 with success=false, so the client must
            // check the flag; the exception text is passed to the client.
            return Json(new { success = false, message = "Error creating ServiceNow ticket: " + ex.Message });
        }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteTicket(int id)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: Permission Denied." });

        try
        {
            await _itsmService.DeleteTicketAsync(id);
            // The success message only echoes the id and does not say whether a matching row
            // existed.
            return Json(new { success = true, message = $"Row deleted (ID={id})." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting ITSM ticket row {Id}.", id);
            return Json(new { success = false, message = "Error deleting row: " + ex.Message });
        }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> BulkRefresh()
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: Permission Denied." });

        try
        {
            // The service's summary message is returned to the client unchanged.
            var message = await _itsmService.BulkRefreshAsync();
            return Json(new { success = true, message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during ITSM bulk status refresh.");
            return Json(new { success = false, message = "Error during bulk status refresh: " + ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> TicketRules()
    {
        // Any signed-in user can open this page, and rules are loaded whatever the role; only the
        // save endpoint checks for Admin.
        var model = new ItsmAlertRulesViewModel
        {
            IsAdmin = User.IsInRole("Admin")
        };
        try
        {
            model.Rows = await _itsmService.GetAlertRulesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading ITSM alert rule list.");
        }
        return View(model);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveAlertRules([FromBody] List<ItsmAlertRuleUpdate>? updates)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: Permission Denied." });

        try
        {
            // A missing or unbindable body arrives as null and becomes an empty list, so the
            // service is called with zero updates.
            await _itsmService.SaveAlertRulesAsync(updates ?? new List<ItsmAlertRuleUpdate>());
            return Json(new { success = true, message = "Alert configuration saved successfully." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving ITSM alert rule list.");
            return Json(new { success = false, message = "Error while saving changes: " + ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> ServiceNowSettings()
    {
        var model = new ItsmServiceNowSettingsViewModel
        {
            IsAdmin = User.IsInRole("Admin")
        };
        try
        {
            var settings = await _itsmService.GetServiceNowSettingsAsync();
            model.ServiceNowUser = settings.ServiceNowUser;
            // The password is copied only for admins; other users get the view model's default for
            // that field.
            if (model.IsAdmin)
                model.ServiceNowPassword = settings.ServiceNowPassword;
            model.ServiceNowWebUrl = settings.ServiceNowWebUrl;
            model.TicketCreationMode = settings.TicketCreationMode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading ServiceNow settings.");
        }
        return View(model);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveServiceNowSettings([FromBody] ItsmServiceNowSettingsSaveRequest? request)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: Permission Denied." });

        try
        {
            // A null body is replaced by a request holding default values, and that request is
            // saved as usual.
            await _itsmService.SaveServiceNowSettingsAsync(request ?? new ItsmServiceNowSettingsSaveRequest());
            return Json(new { success = true, message = "ServiceNow configuration saved successfully." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving ServiceNow settings.");
            return Json(new { success = false, message = "Error saving ServiceNow settings: " + ex.Message });
        }
    }
}
