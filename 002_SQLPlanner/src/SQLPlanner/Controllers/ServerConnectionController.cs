/*
 * Serves the page and JSON endpoints for registering database servers for wait-stats collection,
 * handing listing, editing, connection tests, saving and deletion to IServerConnectionService.
 * Index renders the page only after the license gate passes, then fills the view with the server
 * list, the time zones and any provisioning credentials left in the session. The AJAX actions
 * return JSON; Save and Delete require the Admin role, and Save also runs the licensed-quantity
 * check before passing the model to the service. Each license check calls
 * ValidateForCurrentMachineAsync again instead of sharing one result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// Provisioning wizard screen. Registers database servers for wait-stats
/// collection only (no alert thresholds).
/// </summary>
[Authorize]
public class ServerConnectionController : Controller
{
    private readonly IServerConnectionService _svc;
    private readonly ILicenseChecker _licenseChecker;
    private readonly ILogger<ServerConnectionController> _logger;

    public ServerConnectionController(
        IServerConnectionService svc,
        ILicenseChecker licenseChecker,
        ILogger<ServerConnectionController> logger)
    {
        _svc = svc;
        _licenseChecker = licenseChecker;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // A non-null result is a redirect to the license error or expired page, returned before
        // any server data is loaded.
        if (await CheckLicenseGateAsync() is { } gate) return gate;

        ViewData["Title"]        = "Create / Manage DB Server Wait Stats Collector";
        ViewData["PageTitle"]    = "Create / Manage DB Server Wait Stats Collector";
        ViewData["PageSubtitle"] = "Register a SQL Server, PostgreSQL, MySQL, or Oracle server for wait-stats collection only (no alerts are raised).";

        ViewBag.Servers   = await _svc.GetServersAsync();
        ViewBag.TimeZones = _svc.GetTimeZones();

        // One-time pickup of provisioning credentials stashed in the session.
        if (Request.Query["fromprov"] == "1" && HttpContext.Session.GetString("prov_user") is not null)
        {
            ViewBag.ProvEngine = HttpContext.Session.GetString("prov_engine");
            ViewBag.ProvUser = HttpContext.Session.GetString("prov_user");
            ViewBag.ProvPwd  = HttpContext.Session.GetString("prov_pwd");
            // All four keys are cleared, including prov_windows, which is not read here. A later
            // request with fromprov=1 then finds no prov_user and shows no credentials.
            HttpContext.Session.Remove("prov_user");
            HttpContext.Session.Remove("prov_pwd");
            HttpContext.Session.Remove("prov_engine");
            HttpContext.Session.Remove("prov_windows");
        }

        var model = new ServerConnectionFormModel();
        return View(model);
    }

    /// <summary>Reloads the server list without a full page reload.</summary>
    [HttpGet]
    public async Task<IActionResult> GetServers()
    {
        var servers = await _svc.GetServersAsync();
        return Json(servers);
    }

    /// <summary>Returns the full form-shaped row for the server being edited.</summary>
    [HttpGet]
    public async Task<IActionResult> Edit(long id)
    {
        var server = await _svc.GetServerForEditAsync(id);
        // A missing id gives a 404 whose body is a JSON message rather than a view.
        if (server is null) return NotFound(new { message = "Server not found." });
        return Json(server);
    }

    /// <summary>AJAX: test the connection using the form's credentials, no save.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Test(ServerConnectionFormModel model)
    {
        var result = await _svc.TestConnectionAsync(model);
        return Json(result);
    }

    /// <summary>AJAX: save the server registration after the admin and license-usage checks.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save(ServerConnectionFormModel model)
    {
        // The role check runs before the license check. Non-admins get Ok = false inside a normal
        // JSON response rather than an HTTP error status, so the client must inspect Ok.
        if (!User.IsInRole("Admin"))
            return Json(new ServerConnectionSaveResult { Ok = false, Message = "Only administrators may register or edit monitored servers." });

        if (await CheckOverUsageAsync() is { } overUsage)
            return Json(new ServerConnectionSaveResult { Ok = false, Message = overUsage });

        var result = await _svc.SaveAsync(model);
        return Json(result);
    }

    /// <summary>AJAX: remove a monitored server.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(long serverId)
    {
        if (!User.IsInRole("Admin"))
            return Json(new ServerConnectionSaveResult { Ok = false, Message = "Only administrators may delete monitored servers." });

        // Deletion checks only the role; the licensed-quantity check is not applied here.
        var result = await _svc.DeleteAsync(serverId);
        return Json(result);
    }

    /// <summary>Returns the trial/license-expired redirect if the user has no valid access.</summary>
    private async Task<IActionResult?> CheckLicenseGateAsync()
    {
        var validation = await _licenseChecker.ValidateForCurrentMachineAsync();
        if (!validation.IsValidForThisMachine)
            return RedirectToAction(nameof(LicenseController.Error), "License");

        // A license that is valid for this machine but has no DBSERVERMONITOR app entry also
        // counts as no access.
        if (LicenseChecker.FindApp(validation.Config, "DBSERVERMONITOR") is null)
            return RedirectToAction(nameof(LicenseController.Error), "License");

        // Only an expired trial goes to Expired, and the trial dates travel to that page through
        // TempData. A license that is not a trial, or an unexpired trial, returns null and lets
        // the page load.
        if (validation.IsTrial && validation.IsTrialExpired)
        {
            TempData["TrialInstallDate"] = validation.TrialInstallDate;
            TempData["TrialExpiryDate"] = validation.TrialExpiryDate;
            return RedirectToAction(nameof(LicenseController.Expired), "License");
        }
        return null;
    }

    /// <summary>
    /// Server Monitor licenses by max monitored server count. Returns a user-facing
    /// error string if the current count has exceeded the licensed quantity,
    /// otherwise null. Called before any save.
    /// </summary>
    private async Task<string?> CheckOverUsageAsync()
    {
        var validation = await _licenseChecker.ValidateForCurrentMachineAsync();
        var app = LicenseChecker.FindApp(validation.Config, "DBSERVERMONITOR");
        // With no DBSERVERMONITOR entry, the limit falls back to int.MaxValue, so the comparison
        // below cannot return the message.
        var licensedQty = app?.LicensePurchasedQty ?? int.MaxValue;
        var currentCount = await _svc.GetCurrentUsageCountAsync();
        // The cast to long keeps licensedQty + 1 from overflowing when licensedQty is
        // int.MaxValue. Example: with 5 licensed, a count of 6 passes, and a count of 7 returns
        // the message.
        if (currentCount > (long)licensedQty + 1)
            return $"Your licensed quantity ({licensedQty}) for DB Server Monitoring has been reached (currently monitoring {currentCount} servers). Please contact your account representative to increase your license.";
        return null;
    }
}
