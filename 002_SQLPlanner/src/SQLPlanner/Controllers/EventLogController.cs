/*
 * Serves the event-log pages: a server-selection screen and an analytics screen. The selection
 * endpoints return JSON. One lists servers with a selection flag, the warning-category setting and
 * whether the caller is an admin. The others let admins add or remove a server or toggle the
 * warning category. The analytics endpoint turns loose query-string values into an EventLogFilter.
 * All data work goes to IEventLogService. This controller only checks the Admin role on writes,
 * normalizes input, and turns exceptions into a logged error response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using SQLPlanner.Models;
using SQLPlanner.Services;
using System.Globalization;
using System.Text.Json;

namespace SQLPlanner.Controllers;

[Authorize]
public class EventLogController : Controller
{
    private readonly IEventLogService _eventLogService;
    private readonly ILogger<EventLogController> _logger;
    /// <summary>
    /// Reused for every JSON response so C# names such as IsAdmin go out as isAdmin. It is static
    /// because the options instance never changes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public EventLogController(IEventLogService eventLogService, ILogger<EventLogController> logger)
    {
        _eventLogService = eventLogService;
        _logger = logger;
    }

    // ---- Server Selection ------------------------------------------------

    [HttpGet]
    public IActionResult ServerSelection() => View();

    [HttpGet]
    public async Task<IActionResult> ServerSelectionData(string search = "")
    {
        try
        {
            // A null search becomes an empty string. isAdmin is sent with the rows so the caller
            // can tell whether the write endpoints below will accept this user.
            var rows = await _eventLogService.GetServersWithSelectionFlagAsync(search ?? "");
            bool warningEnabled = await _eventLogService.GetWarningCategoryEnabledAsync();
            return Json(new { isAdmin = User.IsInRole("Admin"), warning = warningEnabled, rows }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading event-log server selection (search='{Search}').", search);
            return StatusCode(500, new { message = "Failed to load server list." });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddServer(string serverGuid, string serverName, string dnsHostName, string ipAddress)
    {
        // The class-level [Authorize] only requires sign-in, so the Admin check is done here. It
        // runs before the try, so a non-admin gets 403 instead of a 500.
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { message = "Read-Only Access: Permission Denied." });

        try
        {
            // Missing form fields reach the service as empty strings, never as null.
            await _eventLogService.AddServerToSelectionAsync(serverGuid ?? "", serverName ?? "", dnsHostName ?? "", ipAddress ?? "");
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding server '{ServerGuid}' to event-log monitoring.", serverGuid);
            return StatusCode(500, new { message = "Failed to add server: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RemoveServerSelection(string serverGuid)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { message = "Read-Only Access: Permission Denied." });

        try
        {
            await _eventLogService.RemoveServerFromSelectionAsync(serverGuid ?? "");
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing server '{ServerGuid}' from event-log monitoring.", serverGuid);
            return StatusCode(500, new { message = "Failed to remove server: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetWarningCategory(bool enabled)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { message = "Read-Only Access: Permission Denied." });

        try
        {
            await _eventLogService.SetWarningCategoryEnabledAsync(enabled);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting event-log warning category.");
            return StatusCode(500, new { message = "Failed to update setting: " + ex.Message });
        }
    }

    // ---- Analytics -------------------------------------------------------

    [HttpGet]
    public async Task<IActionResult> Analytics()
    {
        // The model is built before the try, so if loading fails the view still renders with its
        // default server list and the error is only logged.
        var model = new EventLogAnalyticsViewModel();
        try
        {
            model.Servers = await _eventLogService.GetActiveEventLogServersAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading active event-log server list.");
        }
        return View(model);
    }

    /// <summary>
    /// Tries the exact form yyyy-MM-dd first, then a general invariant-culture parse cut back to
    /// midnight, so a value with a time part still selects a whole day. A blank or unparseable
    /// value gives null, which leaves that bound off the filter.
    /// </summary>
    private static DateTime? ParseDay(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return d.Date;
        return null;
    }

    [HttpGet]
    public async Task<IActionResult> AnalyticsData(string? serverGuid, string? eventSource, string? message,
        string? eventType, string? fromDate, string? toDate, string? hour, [FromQuery] List<string>? eventSources)
    {
        try
        {
            // Blank strings become null so the filter treats them as absent rather than as a match
            // on empty text.
            var filter = new EventLogFilter
            {
                ServerGuid  = string.IsNullOrWhiteSpace(serverGuid)  ? null : serverGuid,
                EventSource = string.IsNullOrWhiteSpace(eventSource) ? null : eventSource,
                Message     = string.IsNullOrWhiteSpace(message)     ? null : message,
                EventType   = string.IsNullOrWhiteSpace(eventType)   ? null : eventType,
                FromDate    = ParseDay(fromDate),
                ToDate      = ParseDay(toDate),
                HourStart   = DateTime.TryParse(hour, out var h)
                                ? new DateTime(h.Year, h.Month, h.Day, h.Hour, 0, 0)
                                : null,
                EventSources = eventSources,
            };
            var result = await _eventLogService.GetEventLogAnalyticsAsync(filter);
            return Json(result, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading event-log analytics.");
            return StatusCode(500, new { message = "Failed to load event log data." });
        }
    }
}
