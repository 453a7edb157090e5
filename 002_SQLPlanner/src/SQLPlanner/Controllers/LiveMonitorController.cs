/*
 * Serves the live monitoring page and its JSON endpoints, each handing a server id to
 * ILiveMonitorService and wrapping the result. Every JSON reply uses one shape: success true with
 * data, or success false with a message. Service exceptions are logged and returned in that
 * failure shape with HTTP 200. Read endpoints take the id as text and parse it first; only the
 * spreadsheet export answers errors with 400 or 500, because its caller expects a file.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// Class-level Authorize requires a signed-in user for every action; ResetPostgresStats narrows
/// this further to the Admin role.
/// </summary>
[Authorize]
public class LiveMonitorController : Controller
{
    private readonly ILiveMonitorService _liveService;
    private readonly ILogger<LiveMonitorController> _logger;

    public LiveMonitorController(ILiveMonitorService liveService, ILogger<LiveMonitorController> logger)
    {
        _liveService = liveService;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // The same server list is put in ViewBag.Servers and also passed as the view model, so the
        // view can read it either way.
        ViewData["Title"] = "Live Activity Monitor";
        var servers = await _liveService.GetMonitoredServersAsync();
        ViewBag.Servers = servers;
        return View(servers);
    }

    [HttpGet]
    public async Task<IActionResult> GetServers()
    {
        try
        {
            // Returns the same list that Index renders, as JSON, so it can be fetched after the
            // page has loaded.
            var servers = await _liveService.GetMonitoredServersAsync();
            return Json(new { success = true, data = servers });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching monitored servers for live monitor");
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> LiveMetrics(string serverId)
    {
        // A malformed id is answered with a JSON failure before the service is called: "42" parses
        // to 42 and goes on, while "abc" or an empty value returns success false.
        if (!long.TryParse(serverId, out long id))
        {
            return Json(new { success = false, message = "Invalid ServerId format." });
        }

        try
        {
            var metrics = await _liveService.GetLiveMetricsAsync(id);
            return Json(new { success = true, data = metrics });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching live metrics for server {ServerId}", serverId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> SlowMetrics(string serverId)
    {
        if (!long.TryParse(serverId, out long id))
        {
            return Json(new { success = false, message = "Invalid ServerId format." });
        }

        try
        {
            var metrics = await _liveService.GetSlowMetricsAsync(id);
            return Json(new { success = true, data = metrics });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching slow metrics for server {ServerId}", serverId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> ServerStatuses()
    {
        try
        {
            // Takes no id because the service probes every monitored server in one call; if that
            // call throws, the reply is a single failure with no partial list.
            var statuses = await _liveService.ProbeAllServersStatusAsync();
            return Json(new { success = true, data = statuses });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error probing server statuses");
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Unlike the read endpoints, this requires the Admin role and a valid anti-forgery token, and
    /// serverId is bound as a long straight from the query string even though the request is a
    /// POST.
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Admin")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetPostgresStats([FromQuery] long serverId)
    {
        try
        {
            // A false result from the service and a thrown exception both give success false, but
            // only the exception is logged and only it carries the underlying message.
            var success = await _liveService.ResetPostgresStatsAsync(serverId);
            return Json(new { success = success, message = success ? "PostgreSQL pg_stat_statements query counters reset successfully." : "Failed to reset stats." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting PostgreSQL stats for server {ServerId}", serverId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> GetQueryPlanAndAnalysis([FromBody] QueryPlanAnalysisRequest req)
    {
        // A body that cannot be bound arrives as null; it is rejected here, as is a ServerId of
        // zero or below, before the service is called.
        if (req == null || req.ServerId <= 0)
        {
            return Json(new { success = false, message = "Invalid query plan request parameters." });
        }

        try
        {
            // The plain handle wins unless it is null, empty or whitespace; otherwise the hex
            // field is passed on as is, even if it is empty too.
            var effectivePlanHandle = !string.IsNullOrWhiteSpace(req.PlanHandle) 
                ? req.PlanHandle 
                : req.PlanHandleHex;
                
            var effectiveSqlHandle = !string.IsNullOrWhiteSpace(req.SqlHandle) 
                ? req.SqlHandle 
                : req.SqlHandleHex;

            // Arguments are positional, so their order must match the service method: id, hash,
            // text, database, plan handle, SQL handle, then the start and end offsets.
            var result = await _liveService.GetQueryPlanAndAnalysisAsync(
                req.ServerId,
                req.QueryHash,
                req.QueryText,
                req.DatabaseName,
                effectivePlanHandle,
                effectiveSqlHandle,
                req.StatementStartOffset,
                req.StatementEndOffset);

            return Json(new { success = true, data = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving query plan and analysis for server {ServerId} query {QueryHash}", req.ServerId, req.QueryHash);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> MissingBackupsDetail(string serverId)
    {
        if (!long.TryParse(serverId, out long id))
        {
            return Json(new { success = false, message = "Invalid ServerId format." });
        }

        try
        {
            var items = await _liveService.GetMissingBackupsDetailAsync(id);
            return Json(new { success = true, data = items });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving backup details for server {ServerId}", serverId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> DeadlockDetails(string serverId)
    {
        if (!long.TryParse(serverId, out long id))
        {
            return Json(new { success = false, message = "Invalid ServerId format." });
        }

        try
        {
            var details = await _liveService.GetDeadlockDetailsAsync(id);
            return Json(new { success = true, data = details });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving deadlock details for server {ServerId}", serverId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> ServerLogs(string serverId)
    {
        if (!long.TryParse(serverId, out long id))
        {
            return Json(new { success = false, message = "Invalid ServerId format." });
        }

        try
        {
            var result = await _liveService.GetServerLogsAsync(id);
            return Json(new { success = true, data = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving server logs for server {ServerId}", serverId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// hours defaults to 12 when the query string omits it and is passed through unchanged; an
    /// unparsable id gets 400 rather than a JSON 200, because the caller expects a file.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ExportServerHealthReport(string serverId, int hours = 12)
    {
        if (!long.TryParse(serverId, out long id))
        {
            return BadRequest(new { success = false, message = "Invalid ServerId format." });
        }

        try
        {
            var (content, fileName) = await _liveService.GenerateServerHealthReportAsync(id, hours);
            // Browsers hide Content-Disposition from cross-origin script unless it is listed in
            // Access-Control-Expose-Headers, so both headers are needed for script to read the
            // file name.
            Response.Headers["Content-Disposition"] = $"attachment; filename=\"{fileName}\"";
            Response.Headers["Access-Control-Expose-Headers"] = "Content-Disposition";
            return File(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export server health report for server {ServerId}", serverId);
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }
}
