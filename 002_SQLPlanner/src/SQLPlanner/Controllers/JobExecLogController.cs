/*
 * Serves the job execution log page and two JSON endpoints, all backed by IJobExecLogService.
 * Index fills the filter view model with the server list, JobListData returns the jobs for one
 * server, and LogData returns the log rows for a posted search. There is no role check, so any
 * signed-in user can use all three actions.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

[Authorize]
public class JobExecLogController : Controller
{
    private readonly IJobExecLogService _jobExecLogService;
    private readonly ILogger<JobExecLogController> _logger;

    /// <summary>
    /// Used for the JSON returned by JobListData and LogData.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public JobExecLogController(IJobExecLogService jobExecLogService, ILogger<JobExecLogController> logger)
    {
        _jobExecLogService = jobExecLogService;
        _logger            = logger;
    }

    // GET: /JobExecLog
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var model = new JobExecLogFilterViewModel();

        try
        {
            // If loading fails, Servers keeps the model's default and the page still renders.
            model.Servers = await _jobExecLogService.GetServerListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading JobExecLog server list.");
        }

        return View(model);
    }

    // GET: /JobExecLog/JobListData?serverName=...
    [HttpGet]
    public async Task<IActionResult> JobListData(string serverName)
    {
        try
        {
            // A missing serverName is passed as an empty string, not null.
            var jobs = await _jobExecLogService.GetJobListAsync(serverName ?? "");
            return Json(jobs, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading job list for server '{ServerName}'.", serverName);
            return StatusCode(500, new { error = "Failed to load job list." });
        }
    }

    // POST: /JobExecLog/LogData
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> LogData([FromBody] JobExecLogSearchRequest request)
    {
        try
        {
            // A null or unbindable body becomes a default search request.
            var rows = await _jobExecLogService.GetLogsAsync(request ?? new JobExecLogSearchRequest());
            // Rows are wrapped in a "data" property, while JobListData returns its list without a
            // wrapper.
            return Json(new { data = rows }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading job execution log.");
            // Unlike JobListData, this 500 body includes the exception message.
            return StatusCode(500, new { error = "Failed to load job execution log: " + ex.Message });
        }
    }
}
