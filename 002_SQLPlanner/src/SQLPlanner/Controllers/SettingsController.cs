/*
 * Serves the Settings page as JSON endpoints, each forwarding straight to ISettingsService and
 * serializing whatever it returns, with no checks or reshaping here except in ResetPassword and
 * ChangeMyPassword. Reads are GET actions guarded only by the class-level [Authorize]. Every POST
 * demands an antiforgery token, and every POST but ChangeMyPassword also carries AdminOnly. The
 * injected service is the only shared state, and no action depends on another having run first.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// The Settings page: each tab reads and saves through ISettingsService. Reads and changing one's
/// own password need only sign-in; every other change is AdminOnly.
/// </summary>
[Authorize]
public class SettingsController : Controller
{
    /// <summary>
    /// The single dependency, supplied through the constructor; every action below delegates its
    /// work to it.
    /// </summary>
    private readonly ISettingsService _settings;

    public SettingsController(ISettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Returns the view with no model, so the page gets no settings data from this action itself.
    /// </summary>
    [HttpGet]
    public IActionResult Index() => View();

    // ── Email server settings ──
    [HttpGet]
    public async Task<IActionResult> GetEmailSettings() => Json(await _settings.GetEmailSettingsAsync());

    /// <summary>
    /// The request object is bound from a JSON body, so the antiforgery token cannot travel as a
    /// form field of that body and has to arrive with the request some other way, such as a header.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> SaveEmailSettings([FromBody] SaveEmailSettingsRequest req) => Json(await _settings.SaveEmailSettingsAsync(req));

    // ── AI settings ──
    [HttpGet]
    public async Task<IActionResult> GetAiSettings() => Json(await _settings.GetAiSettingsAsync());

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> SaveAiSettings([FromBody] SaveAiSettingsRequest req) => Json(await _settings.SaveAiSettingsAsync(req));

    // ── Configuration ──
    [HttpGet]
    public async Task<IActionResult> GetAppConfig() => Json(await _settings.GetAppConfigAsync());

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> SaveAppConfig([FromBody] SaveAppConfigRequest req) => Json(await _settings.SaveAppConfigAsync(req));

    // ── Users ──
    [HttpGet]
    public async Task<IActionResult> GetUsers() => Json(await _settings.GetUsersAsync());

    /// <summary>
    /// forUserId is bound by name from the route or query string, is null when absent, and is
    /// passed on unchanged.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAvailableServers(string forUserId) => Json(await _settings.GetAvailableServersAsync(forUserId));

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> CreateUser([FromBody] CreateUserRequest req) => Json(await _settings.CreateUserAsync(req));

    /// <summary>
    /// userId is a simple parameter rather than [FromBody], so it is bound from the form, route or
    /// query string, never from a JSON body.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> DeleteUser(string userId) => Json(await _settings.DeleteUserAsync(userId));

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> ResetPassword(string userId)
    {
        // The service returns a tuple; the response flattens it into one object holding Success
        // and Message beside the generated password, so the client reads all three from the same
        // JSON.
        var (result, generatedPassword) = await _settings.ResetPasswordAsync(userId);
        return Json(new { result.Success, result.Message, generatedPassword });
    }

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> SetUserServerAccess([FromBody] SetUserServerAccessRequest req) => Json(await _settings.SetUserServerAccessAsync(req));

    /// <summary>
    /// Has no AdminOnly, so any signed-in user may call it. The account comes from the sign-in
    /// identity rather than the request, so callers can only name themselves, and a null name or
    /// password becomes an empty string before the service sees it.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ChangeMyPassword(string currentPassword, string newPassword)
        => Json(await _settings.ChangeMyPasswordAsync(User.Identity?.Name ?? "", currentPassword ?? "", newPassword ?? ""));

    // ── Backup, tuning and cleanup ──
    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> PurgeOldData(int retainDays) => Json(await _settings.PurgeOldDataAsync(retainDays));

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> RefreshParamCache() => Json(await _settings.RefreshParamCacheAsync());

    // ── Monitoring status ──
    [HttpGet]
    public async Task<IActionResult> GetServerMonitoringStatus() => Json(await _settings.GetServerMonitoringStatusAsync());

    [HttpGet]
    public async Task<IActionResult> GetAuditMonitoringStatus() => Json(await _settings.GetAuditMonitoringStatusAsync());

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> UpdateMonitoringStatus([FromBody] UpdateMonitoringStatusRequest req) => Json(await _settings.UpdateMonitoringStatusAsync(req));

    /// <summary>
    /// azureDatabase is optional and arrives as null when the request omits it.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetExtendedEventStatus(string jobId, string? azureDatabase) => Json(await _settings.GetExtendedEventStatusAsync(jobId, azureDatabase));

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> RunExtendedEventAction([FromBody] ExtendedEventActionRequest req) => Json(await _settings.RunExtendedEventActionAsync(req));

    // ── E-mail escalation ──
    [HttpGet]
    public async Task<IActionResult> GetEmailEscalation() => Json(await _settings.GetEmailEscalationAsync());

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> SaveEmailEscalation([FromBody] SaveEmailEscalationRequest req) => Json(await _settings.SaveEmailEscalationAsync(req));

    // ── OS monitor jobs ──
    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> CreateOsMonitorJobs(int frequencyMinutes) => Json(await _settings.CreateOsMonitorJobsAsync(frequencyMinutes));

    /// <summary>
    /// Stop and resume take no arguments; which jobs they act on is decided entirely by the
    /// service.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> StopOsMonitorJobs() => Json(await _settings.StopOsMonitorJobsAsync());

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> ResumeOsMonitorJobs() => Json(await _settings.ResumeOsMonitorJobsAsync());

    // ── Satellite servers ──
    [HttpGet]
    public async Task<IActionResult> GetSatelliteSettings() => Json(await _settings.GetSatelliteSettingsAsync());

    [HttpPost, ValidateAntiForgeryToken, AdminOnly]
    public async Task<IActionResult> AddSatelliteServer([FromBody] AddSatelliteServerRequest req) => Json(await _settings.AddSatelliteServerAsync(req));
}
