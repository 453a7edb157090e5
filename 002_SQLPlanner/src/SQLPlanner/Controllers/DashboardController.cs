using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SQLPlanner.Controllers;

/// <summary>
/// Every action requires an authenticated user. DriveTrend additionally requires the antiforgery
/// token.
/// </summary>
[Authorize]
public class DashboardController : Controller
{
    private readonly IDashboardService _dashboardService;
    private readonly ITrialLicenseService _trialLicenseService;
    private readonly ILogger<DashboardController> _logger;

    public DashboardController(
        IDashboardService dashboardService,
        ITrialLicenseService trialLicenseService,
        ILogger<DashboardController> logger)
    {
        _dashboardService = dashboardService;
        _trialLicenseService = trialLicenseService;
        _logger = logger;
    }

    /// <summary>
    /// One Query-Analysis statement's full plan rows for the requested range
    /// (7D..1Y). Backs the range column in the modal: each entry arrives
    /// with a plan token attached.
    /// Rejects anything that isn't a well-formed JobID + range ID
    /// rather than 500ing on to the view.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> LongQueryDetails(string jobId, string database, int rangeId)
    {
        // The accepted range IDs are 1 to 7, matching the 7D..1Y columns. A null database is
        // passed on as empty.
        if (!Guid.TryParse(jobId, out var jid) || rangeId < 1 || rangeId > 7)
        {
            return BadRequest(new { error = "Invalid query range request." });
        }

        try
        {
            var rowRange = await _dashboardService.GetLongQueryDetailsAsync(jid, database ?? "", rangeId);
            // Plan tokens are attached to the rows before they are serialized at the return below,
            // so this must stay ahead of it. Only rows with HasPlan get a token. The tuple saved
            // with each token is exactly what DownloadQueryPlan later hands back to the service.
            QueryPlanLinkStore.IssueTokens(
                HttpContext.Session, jid, rowRange,
                r => r.HasPlan,
                r => (r.DatabaseName, r.PlanHandle, r.ImplicitConversionFound, r.IndexScanFound, r.MissingIndexFound),
                (r, token) => r.PlanToken = token);

            AiSubjectTokens.IssueForQueryRows(
                HttpContext.Session, jid, "", rowRange,
                r => (r.DatabaseName, r.SqlText, r.Statement, r.PlanHandle, r.HasPlan, r.ImplicitConversionFound, r.IndexScanFound,
                      r.MissingIndexFound, r.CpuTimeSec, r.DurationSec, r.PhysicalReadsMb, r.LogicalReadsMb, r.WritesMb, r.RowCount,
                       r.ExecutedCount, r.StartTime, r.ClientAppName),
                (r, token) => r.AiToken = token);

            return Json(new { data = rowRange });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading long query details for JobID={JobId}, Range={RangeId}.", jid, rangeId);
            return StatusCode(500, new { error = "Failed to load query details." });
        }
    }

    /// <summary>
    /// Streams one statement's execution plan (raw ShowPlanXML) as a
    /// .sqlplan attachment.
    ///
    /// Token-gated: the {token} must have been issued for a plan shown in
    /// the grid, so only such a plan can be downloaded.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> DownloadQueryPlan(string token)
    {
        // A null result covers any token not issued in this session, including one from another
        // user's session or an expired one. All of these end in a 404.
        var link = QueryPlanLinkStore.Resolve(HttpContext.Session, token);
        if (link is null)
        {
            return NotFound("This download link has expired. Reopen the query details and click Download Plan again.");
        }

        var planXml = await _dashboardService.GetLongQueryPlanXmlAsync(
            link.JobId, link.Database, link.PlanHandle,
            link.ImplicitConversion, link.IndexScan, link.MissingIndex);

        // The service signals absence with the exact, case-sensitive strings "NA" and "DISABLED",
        // so a real plan is anything else that isn't blank.
        if (string.IsNullOrWhiteSpace(planXml) || planXml == "NA")
        {
            return NotFound("Execution Plan was not found: it was not captured, or SQL Server had already evicted it from the plan cache.");
        }

        if (planXml == "DISABLED")
        {
            return NotFound("Execution Plan collection is not enabled for this server's monitoring job.");
        }

        return File(Encoding.UTF8.GetBytes(planXml), "application/xml", "Query_Exec_Plan.sqlplan");
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // If no jobs exist yet for this user, treat as first login:
        // - Ensure a trial license exists.
        // - Set trial start date to now.
        // - Redirect to Help › Where To Start.
        var totalJobs = await _dashboardService.GetTotalJobCountAsync();
        if (totalJobs == 0)
        {
            try
            {
                // The license must exist before its install date is set. A failure here is logged
                // and swallowed so the first-login redirect still happens.
                await _trialLicenseService.EnsureLicenseExistsAsync();
                await _trialLicenseService.UpdateInstallDateAsync("TRIAL");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while ensuring trial license on first login.");
            }

            return RedirectToAction("WhereToStart", "Help");
        }

        // A missing UserId claim is passed to the service as an empty string.
        var userId = User.FindFirst("UserId")?.Value ?? "";

        // Fire the independent queries in parallel instead of awaiting them
        // one-after-another.
        var licenseTask = _trialLicenseService.GetLicenseInfoMessageAsync();
        var cpuChartTask = _dashboardService.GetCpuUsageChartAsync(userId);
        var alertsTask = _dashboardService.GetAlertsAsync(userId);
        var deadlockTask = _dashboardService.GetDeadlockBlockingAsync(userId);
        var diskSpaceTask = _dashboardService.GetDiskSpaceAsync(userId);
        var agentJobsTask = _dashboardService.GetAgentJobsAsync(userId);
        var queryCpuTask = _dashboardService.GetQueryCpuRangesAsync(userId);
        await Task.WhenAll(licenseTask, cpuChartTask, alertsTask, deadlockTask,
                           diskSpaceTask, agentJobsTask, queryCpuTask);

        // Every task has completed by this point, so these awaits only unwrap the results.
        var vm = new DashboardViewModel
        {
            LicenseInfoMessage = await licenseTask,
            CpuChart           = await cpuChartTask,
            Alerts             = await alertsTask,
            DeadlockBlocking   = await deadlockTask,
            DiskSpace          = await diskSpaceTask,
            AgentJobs          = await agentJobsTask,
            QueryCpuRanges     = await queryCpuTask,
        };

        return View(vm);
    }

    /// <summary>
    /// One Alert Detail card's rows + trend, scoped to the
    /// server selector's job. Backs the Alert Detail modal.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> AlertDetail(string category, string jobId = "BLANK", int days = 1)
    {
        try
        {
            var userId = User.FindFirst("UserId")?.Value ?? "";
            var result = await _dashboardService.GetAlertDetailAsync(category, jobId, days, userId);
            // The modal reads camelCase names, and null properties are left out of the payload.
            return Json(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading alert detail for '{Category}'.", category);
            return StatusCode(500, new { error = "Failed to load alert detail." });
        }
    }

    /// <summary>
    /// The Alert Detail modal's rows as a CSV download with four columns:
    /// server address, from/to time, descriptions.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> AlertDetailExport(string category, string jobId = "BLANK", int days = 1)
    {
        var userId = User.FindFirst("UserId")?.Value ?? "";
        var result = await _dashboardService.GetAlertDetailAsync(category, jobId, days, userId);

        var sb = new StringBuilder();
        sb.AppendLine("Server Address,From Time,To Time,Descriptions");
        foreach (var row in result.Rows)
        {
            sb.AppendLine($"\"{Csv(row.ServerAddress)}\",\"{Csv(row.FromTime)}\",\"{Csv(row.ToTime)}\",\"{Csv(row.Descriptions)}\"");
        }

        var fileName = "Historical_" + category + "_Alert_List.csv";
        return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", fileName);
    }

    /// <summary>
    /// Null becomes empty and quotes are doubled, so a"b becomes a""b. Callers wrap each field in
    /// quotes, which keeps commas and line breaks inside one column.
    /// </summary>
    private static string Csv(string? v) => (v ?? "").Replace("\"", "\"\"");

    /// <summary>
    /// One agent job execution's detail rows as a CSV download.
    /// Fields are CSV-escaped: an agent job or step name can contain
    /// commas, which a raw "," join would shift every later column by.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> AgentJobDetailExport(string jobId, string agentJobId, string startDateTime, string jobName = "AgentJob")
    {
        // No validation happens here; null arguments become empty strings before the lookup.
        var rows = await _dashboardService.GetAgentJobDetailsAsync(jobId ?? "", agentJobId ?? "", startDateTime ?? "");

        var sb = new StringBuilder();
        sb.AppendLine("Job Completed Date Time,Agent Job Name,Step Name,Job Outcome,Execution Message,Retries attempt");
        foreach (var row in rows)
        {
            sb.AppendLine($"\"{Csv(row.JobCompletedDateTime)}\",\"{Csv(row.AgentJobName)}\",\"{Csv(row.StepName)}\",\"{Csv(row.LastRunOutcome)}\",\"{Csv(row.JobExecResultMessage)}\",\"{Csv(row.RetriesAttempt)}\"");
        }

        // Every run of characters other than word characters and hyphens becomes one underscore,
        // so "Nightly Backup (full)" becomes "Nightly_Backup_full_". This keeps separators out of
        // the download filename.
        var safeName = Regex.Replace(jobName ?? "AgentJob", @"[^\w\-]+", "_");
        return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", safeName + "_Job_Details.csv");
    }

    // ── Drive space trend ──

    /// <summary>
    /// Drive Space / Drive Space History modal data for one drive over
    /// the range.
    /// POST like every other side-effecting action: the client adds
    /// the CSRF header; a GET here would needlessly expose it to cross-site
    /// navigation.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DriveTrend(string server, string jobId, string drive, int days = 90, string? liveServerId = null)
    {
        // Strict input validation: a malformed id / GUID / unsafe drive
        // letter is rejected up front instead of flowing straight into the
        // data-access layer.
        long? id = null;
        // liveServerId is optional, but when given it must parse as a long.
        if (!string.IsNullOrWhiteSpace(liveServerId))
        {
            if (!long.TryParse(liveServerId, out var parsedId))
                return BadRequest(new { error = "Invalid drive request." });
            id = parsedId;
        }
        if (string.IsNullOrWhiteSpace(drive) || drive.Length > 20)
            return BadRequest(new { error = "Invalid drive request." });

        Guid? jobGuid = null;
        if (!string.IsNullOrWhiteSpace(jobId))
        {
            if (!Guid.TryParse(jobId, out var parsedGuid))
                return BadRequest(new { error = "Invalid drive request." });
            jobGuid = parsedGuid;
        }
        // At least one locator is required: a job GUID, a live server id, or a non-blank server
        // name of at most 300 characters.
        if (jobGuid is null && id is null && (string.IsNullOrWhiteSpace(server) || server.Length > 300))
            return BadRequest(new { error = "Invalid drive request." });

        // Out-of-range values are coerced rather than rejected: 365 becomes 180, and 0 becomes 1.
        days = Math.Clamp(days, 1, 180);
        try
        {
            var userId = User.FindFirst("UserId")?.Value ?? "";
            // A null server stays null. The drive is trimmed only after the length check, so
            // surrounding spaces count toward the 20-character cap.
            var result = await _dashboardService.GetDriveTrendAsync(userId, server?.Trim(), jobGuid, drive.Trim(), days, id);
            return Json(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading drive trend for drive '{Drive}'.", drive);
            return StatusCode(500, new { error = "Failed to load drive history." });
        }
    }

    /// <summary>
    /// The agent job detail dialog: detail rows for one agent job
    /// execution, matched by the monitoring job ID + Agent_job_ID +
    /// started timestamp.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> AgentJobDetail(string jobId, string agentJobId, string startDateTime)
    {
        try
        {
            var rows = await _dashboardService.GetAgentJobDetailsAsync(jobId ?? "", agentJobId ?? "", startDateTime ?? "");
            return Json(new { data = rows }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading agent job detail for JobID='{JobId}', Agent_job_ID='{AgentJobId}'.", jobId, agentJobId);
            return StatusCode(500, new { error = "Failed to load agent job detail." });
        }
    }
}
