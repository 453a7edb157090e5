/*
 * Drives the monitored job list page. Index builds the page model, and JSON endpoints supply the
 * server health and maintenance rows and carry out dismiss, delete and detail requests. If no jobs
 * exist at all, the user is sent to the Help WhereToStart page after the license service has been
 * called. Admin actions check the role themselves and answer non-admins with 403 and a JSON error.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

[Authorize]
public class MonitoredJobListController : Controller
{
    private readonly IMonitoredJobListService _service;
    private readonly ITrialLicenseService _trialLicenseService;
    private readonly IDashboardService _dashboardService;
    private readonly ILogger<MonitoredJobListController> _logger;

    public MonitoredJobListController(
        IMonitoredJobListService service,
        ITrialLicenseService trialLicenseService,
        IDashboardService dashboardService,
        ILogger<MonitoredJobListController> logger)
    {
        _service = service;
        _trialLicenseService = trialLicenseService;
        _dashboardService = dashboardService;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        try
        {
            // When the job count is zero, a license record is ensured, the install date is updated
            // with "TRIAL", and only then does the redirect happen, so the list page is never
            // shown.
            var totalJobs = await _dashboardService.GetTotalJobCountAsync();
            if (totalJobs == 0)
            {
                await _trialLicenseService.EnsureLicenseExistsAsync();
                await _trialLicenseService.UpdateInstallDateAsync("TRIAL");
                
                return RedirectToAction("WhereToStart", "Help");
            }
        }
        catch (Exception ex)
        {
            // A failure of this check is only logged as a warning, so the list page still renders
            // instead of redirecting.
            _logger.LogWarning(ex, "Error checking total job count.");
        }

        // IsAdmin is worked out once from the current user's roles for the view; the admin actions
        // below check the role again rather than relying on it.
        var model = new MonitoredJobListViewModel
        {
            IsAdmin = User.IsInRole("Admin"),
        };

        // Each load has its own try block, so if one fails only that property stays at its default
        // and the page still renders.
        try
        {
            model.LicenseInfoMessage = await _trialLicenseService.GetLicenseInfoMessageAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading license info message.");
        }

        try
        {
            model.ServerFilterOptions = await _service.GetServerFilterOptionsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading server filter options.");
        }

        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> ServerHealthData()
    {
        try
        {
            var rows = await _service.GetServerHealthJobsAsync();
            // Rows are serialized with JsonOpts to give camelCase names; a failure returns 500
            // with a generic error, and the exception goes only to the log.
            return Json(rows, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading server health job list.");
            return StatusCode(500, new { error = "Failed to load the server monitoring job list." });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DismissAlert(Guid jobId)
    {
        // The role check runs inside the action and answers non-admins with 403 and a JSON error
        // body.
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "You are not authorised (Non-Admin) to perform this task." });

        try
        {
            await _service.DismissAlertAsync(jobId);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dismissing alert for job {JobId}.", jobId);
            // Service errors come back as HTTP 200 with success false and a prefixed exception
            // message, unlike the list endpoints, which use 500.
            return Json(new { success = false, message = "Error dismissing alert: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteAlertJob(Guid jobId)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Insufficient Permission, Only Admin can perform this task." });

        try
        {
            var message = await _service.DeleteAlertJobAsync(jobId);
            return Json(new { success = true, message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting monitoring job {JobId}.", jobId);
            return Json(new { success = false, message = "Error deleting job: " + ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> MaintenanceJobsData(string serverFilter)
    {
        try
        {
            // serverFilter is forwarded exactly as received, including null when the query string
            // omits it.
            var rows = await _service.GetMaintenanceJobsAsync(serverFilter);
            return Json(rows, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading maintenance job list (serverFilter='{ServerFilter}').", serverFilter);
            return StatusCode(500, new { error = "Failed to load the maintenance job list." });
        }
    }

    [HttpGet]
    public async Task<IActionResult> JobDetails(Guid jobId, int jobType)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "you are not an admin and do not have priviledge to execute this task." });

        try
        {
            // jobType tells the service which kind of job the id belongs to; the service returns
            // ready-made HTML, sent as the html field of the JSON reply.
            var html = await _service.GetJobDetailsAsync(jobType, jobId);
            return Json(new { success = true, html });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading job details for job {JobId} (type {JobType}).", jobId, jobType);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteMaintenanceJob(Guid jobId)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Insufficient Permission, Only Admin can perform this task." });

        try
        {
            var message = await _service.DeleteMaintenanceJobAsync(jobId);
            return Json(new { success = true, message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting job {JobId}.", jobId);
            return Json(new { success = false, message = "Error deleting job: " + ex.Message });
        }
    }

    /// <summary>
    /// Created once and shared by all requests; with camelCase naming, a property named ServerName
    /// would be written as serverName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
