/*
 * MVC controller behind the Windows server monitoring pages: view actions render page shells, and
 * JSON actions feed them health rows, alert history, disk, process and uptime data, and monitoring
 * configuration, all read or written through the injected health service. Index first passes a
 * license gate (machine validity, trial expiry, a WINDOWSERVERMONITOR app entry with a quantity
 * and an unexpired date) before it builds the dashboard model. Most JSON actions wrap their
 * service call, log failures and answer with an error body, and they serialize service results
 * through the shared camelCase JsonOpts. Actions that change monitoring data check the Admin role
 * inside the action and require an antiforgery token. AlertDetails reads a server guid that
 * SelectServerAndViewDetails or UpdateSelectedServer must first store in session under one shared
 * key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Services;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using System.Linq;
using System.Globalization;
using System.Text.Json;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Admits any authenticated user to every action here. Read-only users can reach all GET pages
    /// and data. Each action that changes monitoring data adds its own Admin check and returns 403
    /// with a JSON error body.
    /// </summary>
    [Authorize]
    public class WindowsServerController : Controller
    {
        /// <summary>
        /// Every server, alert, disk, process and configuration read or write in this controller
        /// goes through this service, and no action touches storage directly.
        /// </summary>
        private readonly IWindowsServerHealthService _healthService;
        /// <summary>
        /// Used only by Index, to gate the dashboard on the license.
        /// </summary>
        private readonly ILicenseChecker _licenseChecker;
        /// <summary>
        /// Consulted only for IsRegisteredAsync, by Index and ProcessPerformance, to decide whether
        /// the view shows a registration prompt.
        /// </summary>
        private readonly IWaitAnalysisService _waitAnalysisService;
        private readonly ILogger<WindowsServerController> _logger;

        /// <summary>
        /// SelectServerAndViewDetails and UpdateSelectedServer write a guid or "ALL" under this
        /// key, and AlertDetails reads it back. Changing the key for only some of them breaks the
        /// hand-off.
        /// </summary>
        private const string SelectedServerSessionKey = "WSD_SelectedServerGuid";

        public WindowsServerController(
            IWindowsServerHealthService healthService,
            ILicenseChecker licenseChecker,
            IWaitAnalysisService waitAnalysisService,
            ILogger<WindowsServerController> logger)
        {
            // All four dependencies come from dependency injection and are kept for the lifetime
            // of the controller instance.
            _healthService = healthService;
            _licenseChecker = licenseChecker;
            _waitAnalysisService = waitAnalysisService;
            _logger = logger;
        }

        // default landing page
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // Licensing gate.
            var license = await _licenseChecker.ValidateForCurrentMachineAsync();
            // A license that fails machine validation or has no config goes to the License error
            // page before the trial and app checks run, because the later steps read
            // license.Config.
            if (!license.IsValidForThisMachine || license.Config == null)
                return RedirectToAction("Error", "License");

            // Treat explicit trial - drive off IsTrial, IsTrialExpired, and TrialExpiryDate directly.
            if (license.IsTrial && license.IsTrialExpired)
            {
                // TempData carries the trial install and expiry dates across the redirect so the
                // License Expired page can show them.
                TempData["TrialInstallDate"] = license.TrialInstallDate;
                TempData["TrialExpiryDate"] = license.TrialExpiryDate;
                return RedirectToAction("Expired", "License");
            }

            // Looks up this monitor's entry in the license config by its app code. Without an
            // entry, the product is not licensed here and the user gets the error page.
            var app = LicenseChecker.FindApp(license.Config, "WINDOWSERVERMONITOR");
            if (app == null)
                return RedirectToAction("Error", "License");

            // A null purchased quantity counts as 0 here. The branch below then either rejects it
            // (paid license) or raises it to 1 (trial).
            var licensedQty = app.LicensePurchasedQty ?? 0;
            // Rebuilds the valid-until value as a midnight DateTime, dropping any time part. A
            // missing date becomes DateTime.MinValue, which the expiry check further down always
            // treats as already expired.
            var expirationDate = app.ValidUptoDate is { } expDate
                ? new DateTime(expDate.Year, expDate.Month, expDate.Day)
                : DateTime.MinValue;

            // For a paid license the app entry must carry a positive purchased quantity. For
            // example, LicensePurchasedQty null or 0 redirects to the error page, while 3
            // continues with licensedQty 3.
            if (!license.IsTrial)
            {
                var isLicensedApp = app.LicensePurchasedQty.GetValueOrDefault(0) > 0;
                if (licensedQty <= 0 || !isLicensedApp)
                    return RedirectToAction("Error", "License");
            }
            else if (licensedQty <= 0)
            {
                // Trial users get a default of 1 server even if the trial entry
                // was not explicitly configured with LicensePurchasedQty.
                licensedQty = 1;
            }

            // Applies to trial and paid licenses alike. On the last valid day Today equals the
            // midnight expirationDate and the comparison is strict, so access lasts through that
            // whole day and the redirect starts the next day.
            if (DateTime.Today > expirationDate)
            {
                // Same TempData hand-off as the trial branch, so the Expired page shows the trial
                // dates even when the app entry's own date caused the redirect.
                TempData["TrialInstallDate"] = license.TrialInstallDate;
                TempData["TrialExpiryDate"] = license.TrialExpiryDate;
                return RedirectToAction("Expired", "License");
            }

            // License usage check is best-effort - a failure just leaves the message blank.
            string? overUsageMessage = null;
            try
            {
                // Any exception from the count is caught below and only logged, so the dashboard
                // still loads without a usage message.
                var activeCount = await _healthService.GetActiveServerCountAsync();
                // Up to five servers above the licensed count are tolerated silently. With
                // licensedQty 10, 15 active servers show nothing and 16 show the warning.
                if (activeCount > licensedQty + 5)
                    overUsageMessage =
                        $"Windows SERVER MONITOR license overused: {activeCount} servers in use, " +
                        $"but only {licensedQty} are licensed. Please buy additional licenses to stay compliant.";
            }
            catch (Exception ex)
            {
                // Logged as a warning only; overUsageMessage stays null and the view gets no
                // message.
                _logger.LogWarning(ex, "Error checking Windows Server Monitor license usage.");
            }

            // Starts as false, so if the registration check throws, the prompt stays hidden and
            // the page still loads.
            var showReg = false;
            try
            {
                // The prompt is shown when the service reports that this instance is not
                // registered.
                showReg = !await _waitAnalysisService.IsRegisteredAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking registration status.");
            }

            // The model is built before the server list loads. If GetServerListAsync throws, the
            // page still renders with the usage message, the registration flag and the model's
            // default Servers value.
            var model = new WindowsServerDashboardViewModel
            {
                ShowRegistration = showReg,
                LicenseOverUsageMessage = overUsageMessage
            };

            try
            {
                // This list fills the dashboard's server filter. A failure is logged as an error,
                // but the view is still returned.
                model.Servers = await _healthService.GetServerListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server filter list.");
            }

            return View(model);
        }

        // JSON endpoint driving the health table: one row per monitored server.
        [HttpGet]
        public async Task<IActionResult> Data(string serverName = "")
        {
            try
            {
                // serverName defaults to an empty string and is passed straight through.
                // GetServerBoxDataAsync decides what an empty name selects.
                var rows = await _healthService.GetServerBoxDataAsync(serverName);
                // JsonOpts gives the serialized rows camelCase property names.
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading Windows server health data for '{ServerName}'.", serverName);
                // Failures become a 500 with a fixed error message, and the exception detail goes
                // only to the log.
                return StatusCode(500, new { error = "Failed to load server health data." });
            }
        }

        // GET /WindowsServer/HistoricalAlerts page.
        [HttpGet]
        public IActionResult HistoricalAlerts()
        {
            // Page shell only; its data comes from HistoricalAlertsData and
            // HistoricalAlertDetailsData.
            return View();
        }

        // JSON: historical alert list for the last N days.
        [HttpGet]
        public async Task<IActionResult> HistoricalAlertsData(int days = 7, string severity = "", string serverContains = "")
        {
            try
            {
                // Math.Max enforces at least one day, so days=0 or days=-5 both look back 24
                // hours. days=7 starts exactly seven days before the current moment, not at
                // midnight.
                var fromDate = DateTime.Now.AddDays(-Math.Max(1, days));
                // Null query values become empty strings before they reach the service.
                var items = await _healthService.GetHistoricalAlertsAsync(fromDate, severity ?? "", serverContains ?? "");
                // Serializes as from, count and items, where @from is only the C# escape for the
                // from keyword. Here from is formatted to the minute, while the details endpoint
                // formats it to the second.
                return Json(new
                {
                    @from = fromDate.ToString("yyyy-MM-dd HH:mm"),
                    count = items.Count,
                    items
                }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading historical alert list (days={Days}, severity='{Severity}', serverContains='{ServerContains}').", days, severity, serverContains);
                return StatusCode(500, new { error = "Failed to load historical alert list." });
            }
        }

        // JSON per-server + category drill-down.
        [HttpGet]
        public async Task<IActionResult> HistoricalAlertDetailsData(string serverName, string category, string severity = "", int days = 7)
        {
            try
            {
                // Same at-least-one-day window as HistoricalAlertsData, measured back from the
                // current moment.
                var fromDate = DateTime.Now.AddDays(-Math.Max(1, days));
                var rows = await _healthService.GetHistoricalAlertDetailsAsync(
                    serverName ?? "", category ?? "", severity ?? "", fromDate);
                // Echoes the normalized filters and the window start, then projects each row to
                // server, category, eventEnd, severity and value, so only those fields reach the
                // client. A missing event end time becomes an empty string.
                return Json(new
                {
                    server   = serverName ?? "",
                    category = category ?? "",
                    severity = severity ?? "",
                    from     = fromDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    count    = rows.Count,
                    items    = rows.Select(r => new
                    {
                        server   = r.ServerName,
                        category = r.ThresholdCategoryName,
                        eventEnd = r.EventDateServerEndTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",
                        severity = r.WarningOrCritical,
                        @value   = r.CurrentUsageValue
                    })
                }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading historical alert details (server='{ServerName}', category='{Category}', severity='{Severity}', days={Days}).", serverName, category, severity, days);
                return StatusCode(500, new { error = "Failed to load historical alert details." });
            }
        }

        // Remove Server page. JSON shape:
        //   { canModify: bool, rows: [ ... ] }
        [HttpGet]
        public IActionResult RemoveServer()
        {
            return View();
        }

        /// <summary>
        /// This endpoint produces the { canModify, rows } shape described above for the Remove
        /// Server page.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> RemoveServerData(string search = "")
        {
            try
            {
                // A null search becomes an empty string before the lookup.
                var rows = await _healthService.GetServersWithExclusionFlagAsync(search ?? "");
                // canModify matches the Admin check in ExcludeServer and IncludeServer, so the
                // page knows in advance which requests those POST actions would refuse with 403.
                return Json(new
                {
                    canModify = User.IsInRole("Admin"),
                    rows
                }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading excluded-servers list (search='{Search}').", search);
                return StatusCode(500, new { error = "Failed to load server list." });
            }
        }

        // POST: mark a server as excluded from monitoring.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ExcludeServer(string serverName, string dnsHostName)
        {
            // The role check runs before any service call, so a non-Admin request never reaches
            // ExcludeServerAsync.
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-only access: you do not have permission to perform this action." });

            try
            {
                // Nulls become empty strings. Both names are forwarded, but only dnsHostName is
                // logged if the call fails.
                await _healthService.ExcludeServerAsync(serverName ?? "", dnsHostName ?? "");
                return Json(new { ok = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error excluding server '{DnsHostName}'.", dnsHostName);
                // Unlike the read endpoints, this 500 body appends the exception message to the
                // error text.
                return StatusCode(500, new { error = "Failed to exclude server: " + ex.Message });
            }
        }

        // POST: re-include a previously excluded server.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> IncludeServer(string dnsHostName)
        {
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-only access: you do not have permission to perform this action." });

            try
            {
                // Re-inclusion is keyed by DNS host name alone, while exclusion also takes the
                // server name.
                await _healthService.IncludeServerAsync(dnsHostName ?? "");
                return Json(new { ok = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error including server '{DnsHostName}'.", dnsHostName);
                return StatusCode(500, new { error = "Failed to include server: " + ex.Message });
            }
        }

        // GET /WindowsServer/EditAlert - page with one server picker driving a JSON load
        // of the alert threshold settings.
        [HttpGet]
        public async Task<IActionResult> EditAlert()
        {
            var vm = new WindowsServerDashboardViewModel();
            // A failed server list load is logged, and the page still renders so the picker can
            // appear with the model's default list.
            try { vm.Servers = await _healthService.GetServerListAsync(); }
            catch (Exception ex) { _logger.LogError(ex, "Error loading server list for Edit Alert."); }
            return View(vm);
        }

        // GET /WindowsServer/EditAlertData?serverGuid=
        [HttpGet]
        public async Task<IActionResult> EditAlertData(string serverGuid)
        {
            // A null or empty guid returns 400 before any lookup.
            if (string.IsNullOrEmpty(serverGuid))
                return StatusCode(400, new { error = "Server does not exist." });
            try
            {
                // The settings object is serialized with camelCase keys for the edit form.
                var settings = await _healthService.GetServerAlertThresholdSettingsAsync(serverGuid);
                return Json(settings, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading alert threshold settings for server '{ServerGuid}'.", serverGuid);
                return StatusCode(500, new { error = "Failed to load threshold settings." });
            }
        }

        // POST /WindowsServer/EditAlertSave?serverGuid= - persists the edit-alert
        // form, then returns { success, result }.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditAlertSave(string serverGuid, ServerAlertThresholdSettings settings)
        {
            // Authorization is checked before input validation, so a non-Admin request without a
            // server still gets 403, not 400.
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-only Access: You do not have permission to perform this action." });

            if (string.IsNullOrEmpty(serverGuid))
                return StatusCode(400, new { error = "Please select a server first." });

            try
            {
                // settings is model-bound from the posted form and passed on unchanged, together
                // with the guid from the query or form.
                await _healthService.SaveServerAlertThresholdSettingsAsync(serverGuid, settings);
                return Json(new { success = true, result = "SUCCESS: All settings saved!" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving alert threshold settings for server '{ServerGuid}'.", serverGuid);
                return StatusCode(500, new { error = "ERROR: " + ex.Message });
            }
        }

        // GET /WindowsServer/ServiceConfig - page shell.
        [HttpGet]
        public IActionResult ServiceConfig()
        {
            return View();
        }

        // GET /WindowsServer/ServiceConfigServers - server dropdown options shared
        // by every Service Config panel.
        [HttpGet]
        public async Task<IActionResult> ServiceConfigServers()
        {
            try
            {
                // One list feeds every Service Config panel, so a failure here leaves all of their
                // dropdowns empty.
                var servers = await _healthService.GetServersForServiceConfigAsync();
                return Json(servers, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server list for Service Configuration.");
                return StatusCode(500, new { error = "Error loading servers: " + ex.Message });
            }
        }

        // GET /WindowsServer/ServiceConfigAvailable?serverGuid=&search=
        // Service names on the picked server that can be added for monitoring.
        [HttpGet]
        public async Task<IActionResult> ServiceConfigAvailable(string serverGuid, string search)
        {
            try
            {
                // serverGuid and search are forwarded as received, including null.
                var rows = await _healthService.GetAvailableServiceNamesAsync(serverGuid, search);
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading available services for server '{ServerGuid}'.", serverGuid);
                return StatusCode(500, new { error = "Error loading services: " + ex.Message });
            }
        }

        // GET /WindowsServer/ServiceConfigSaved?serverGuid= - services already
        // configured for monitoring on the picked server.
        [HttpGet]
        public async Task<IActionResult> ServiceConfigSaved(string serverGuid)
        {
            try
            {
                // Returns the names already saved for this server, which the page shows apart from
                // the available list.
                var rows = await _healthService.GetConfiguredServiceNamesAsync(serverGuid);
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading saved services for server '{ServerGuid}'.", serverGuid);
                return StatusCode(500, new { error = "Error loading saved services: " + ex.Message });
            }
        }

        // POST /WindowsServer/ServiceConfigAdd?serverGuid= - body carries serverGuid plus
        // multi-valued serviceNames.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ServiceConfigAdd(string serverGuid, List<string> serviceNames)
        {
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-Only Access: You do not have permission to perform this action." });

            // A missing server is reported as a 200 JSON body with success=false, keeping the same
            // { success, result } shape as the other outcomes of this action.
            if (string.IsNullOrEmpty(serverGuid))
                return Json(new { success = false, result = "Please select a server first" });

            try
            {
                // A null list becomes empty. The service returns how many names it added: 0 is
                // reported as "nothing selected", and 2 produces "Added 2 service(s)".
                var added = await _healthService.AddConfiguredServiceNamesAsync(serverGuid, serviceNames ?? new List<string>());
                if (added > 0)
                    return Json(new { success = true, result = $"✓ Added {added} service(s) successfully!" });
                return Json(new { success = false, result = "Please select at least one service to add" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding services for server '{ServerGuid}'.", serverGuid);
                // Exceptions also come back as 200 with success=false and the message, unlike the
                // read endpoints, which use 500.
                return Json(new { success = false, result = "Error adding services: " + ex.Message });
            }
        }

        // POST /WindowsServer/ServiceConfigRemove?serverGuid=&serviceName=
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ServiceConfigRemove(string serverGuid, string serviceName)
        {
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-Only Access: You do not have permission to perform this action." });

            try
            {
                // The service answers true or false, and false is reported as "Service not found".
                var ok = await _healthService.RemoveConfiguredServiceNameAsync(serverGuid, serviceName);
                // Both branches build anonymous objects with the same property names and types,
                // which lets the conditional expression compile to a single type.
                return Json(ok
                    ? new { success = true, result = "✓ Service '" + serviceName + "' removed successfully" }
                    : new { success = false, result = "Service not found" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing service '{ServiceName}' for server '{ServerGuid}'.", serviceName, serverGuid);
                return Json(new { success = false, result = "Error removing service: " + ex.Message });
            }
        }

        // GET /WindowsServer/IisConfig - IIS configuration page.
        [HttpGet]
        public IActionResult IisConfig() => View();

        // GET /WindowsServer/IisConfigAvailable?serverGuid= - IIS sites/pools
        // on the picked server that can be added for monitoring.
        [HttpGet]
        public async Task<IActionResult> IisConfigAvailable(string serverGuid)
        {
            try
            {
                // Same pattern as ServiceConfigAvailable, but without a search filter.
                var rows = await _healthService.GetAvailableIisSiteNamesAsync(serverGuid);
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading available IIS sites/pools for server '{ServerGuid}'.", serverGuid);
                return StatusCode(500, new { error = "Error loading services: " + ex.Message });
            }
        }

        // GET /WindowsServer/IisConfigSaved?serverGuid= - IIS sites/pools
        // configured for monitoring on the picked server.
        [HttpGet]
        public async Task<IActionResult> IisConfigSaved(string serverGuid)
        {
            try
            {
                // Lists the IIS sites and pools already saved for monitoring on this server.
                var rows = await _healthService.GetConfiguredIisSiteNamesAsync(serverGuid);
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading saved IIS sites/pools for server '{ServerGuid}'.", serverGuid);
                return StatusCode(500, new { error = "Error loading saved services: " + ex.Message });
            }
        }

        // POST /WindowsServer/IisConfigAdd?serverGuid=
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> IisConfigAdd(string serverGuid, List<string> siteNames)
        {
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-Only Access: You do not have permission to perform this action." });

            if (string.IsNullOrEmpty(serverGuid))
                return Json(new { success = false, result = "Please select a server first" });

            try
            {
                // Same add contract as ServiceConfigAdd: a null list becomes empty, and a zero
                // count is reported as "nothing selected".
                var added = await _healthService.AddConfiguredIisSiteNamesAsync(serverGuid, siteNames ?? new List<string>());
                if (added > 0)
                    return Json(new { success = true, result = $"✓ Added {added} service(s) successfully!" });
                return Json(new { success = false, result = "Please select at least one service to add" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding IIS sites/pools for server '{ServerGuid}'.", serverGuid);
                return Json(new { success = false, result = "Error adding services: " + ex.Message });
            }
        }

        // POST /WindowsServer/IisConfigRemove?serverGuid=&siteName=
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> IisConfigRemove(string serverGuid, string siteName)
        {
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { error = "Read-Only Access: You do not have permission to perform this action." });

            try
            {
                // Same true/false removal contract as ServiceConfigRemove, reusing the same
                // "Service" wording in the result text.
                var ok = await _healthService.RemoveConfiguredIisSiteNameAsync(serverGuid, siteName);
                return Json(ok
                    ? new { success = true, result = "✓ Service '" + siteName + "' removed successfully" }
                    : new { success = false, result = "Service not found" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing IIS site/pool '{SiteName}' for server '{ServerGuid}'.", siteName, serverGuid);
                return Json(new { success = false, result = "Error removing service: " + ex.Message });
            }
        }

        // GET /WindowsServer/DiskUsage - disk usage page.
        [HttpGet]
        public IActionResult DiskUsage()
        {
            return View();
        }

        // GET /WindowsServer/DiskUsageData?sortBy=&direction= - thin passthrough to
        // GetDiskStorageAsync with the standard JsonOpts (camelCase keys).
        [HttpGet]
        public async Task<IActionResult> DiskUsageData(string sortBy = "ServerName", string direction = "ASC")
        {
            try
            {
                // sortBy and direction go to the service as received, so the service decides which
                // column names and directions it accepts.
                var rows = await _healthService.GetDiskStorageAsync(sortBy, direction);
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading disk storage data (sortBy='{SortBy}', direction='{Direction}').", sortBy, direction);
                return StatusCode(500, new { error = "Failed to load disk storage data." });
            }
        }

        // POST /WindowsServer/DriveTrend - per-drive trend payload (1 to 180 days).
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DriveTrend(string serverGuid, string drive, int days = 90)
        {
            // Returns 400 unless drive is non-blank and at most 20 characters long, and serverGuid
            // parses as a Guid.
            if (string.IsNullOrWhiteSpace(drive) || drive.Length > 20 || !Guid.TryParse(serverGuid, out var guid))
                return BadRequest(new { error = "Invalid drive request." });
            // Keeps the window between 1 and 180 days; for example, 0 becomes 1 and 365 becomes
            // 180.
            days = Math.Clamp(days, 1, 180);

            // The parsed Guid is passed in its standard lowercase hyphenated form, so braces or
            // upper case in the posted value are normalized. The drive name is trimmed of
            // surrounding spaces.
            var trend = await _healthService.GetDriveTrendAsync(guid.ToString(), drive.Trim(), days);
            return Json(trend, JsonOpts);
        }

        // GET /WindowsServer/ProcessPerformance - wrapper page; data loaded
        // client-side via AJAX calls.
        [HttpGet]
        public async Task<IActionResult> ProcessPerformance()
        {
            var vm = new WindowsServerDashboardViewModel();

            // Registration gate - show a prompt if this instance isn't registered yet.
            try
            {
                var registered = await _waitAnalysisService.IsRegisteredAsync();
                // If the check throws, ShowRegistration keeps the model's default value.
                vm.ShowRegistration = !registered;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking registration status.");
            }

            try
            {
                // This page uses the DNS-aware server list, unlike Index and EditAlert.
                vm.Servers = await _healthService.GetServerListWithDnsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server list for Process Performance.");
            }

            return View(vm);
        }

        // JSON: combined process-performance payload. daysBack=0 reads
        // startDate / endDate.
        [HttpGet]
        public async Task<IActionResult> ProcessPerformanceData(
            int daysBack           = 1,
            string? startDate      = null,
            string? endDate        = null,
            int topServers         = 5,
            int topProcesses       = 5,
            string? serverGuid     = null)
        {
            try
            {
                DateTime fromDate;
                DateTime toDate;
                // daysBack=0 switches from a rolling day count to the explicit startDate/endDate
                // pair.
                if (daysBack == 0)
                {
                    // When the client omits a date, fall back to yesterday through today.
                    fromDate = DateTime.TryParse(startDate, out var s) ? s.Date : DateTime.Today.AddDays(-1);
                    // toDate becomes the next midnight minus 3 ms, i.e. 23:59:59.997 on the given
                    // date, so the whole end day is included; an endDate at noon still runs to the
                    // end of that day.
                    toDate   = DateTime.TryParse(endDate,   out var e) ? e.Date.AddDays(1).AddMilliseconds(-3) : DateTime.Today.AddDays(1).AddMilliseconds(-3);
                }
                else
                {
                    // With daysBack=3, the range starts at midnight three days ago and ends at
                    // 23:59:59.997 today, covering three full days plus today.
                    fromDate = DateTime.Today.AddDays(-daysBack);
                    toDate   = DateTime.Today.AddDays(1).AddMilliseconds(-3);
                }

                // Client sends "ALL" for the no-filter case - pass null instead.
                var effectiveServer = string.IsNullOrEmpty(serverGuid) || serverGuid == "ALL"
                    ? null
                    : serverGuid;

                // topServers and topProcesses are passed as given, and a null server means no
                // server filter.
                var result = await _healthService.GetProcessAnalysisAsync(
                    fromDate, toDate, topServers, topProcesses, effectiveServer);
                return Json(result, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading process performance analysis.");
                return StatusCode(500, new { error = "Failed to load process analysis data." });
            }
        }

        // POST /WindowsServer/SelectServerAndViewDetails?guid= -
        // writes the chosen server guid into session, then redirects to AlertDetails
        // where the GET reads it back to pre-select the dropdown.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SelectServerAndViewDetails(string guid)
        {
            // A blank or missing guid is stored as "ALL", so AlertDetails always finds a value.
            // The redirect keeps the guid out of the AlertDetails URL.
            HttpContext.Session.SetString(SelectedServerSessionKey, string.IsNullOrWhiteSpace(guid) ? "ALL" : guid);
            return RedirectToAction(nameof(AlertDetails));
        }

        // GET /WindowsServer/AlertDetails - page with server picker (servers that
        // crossed a threshold) + alert category drill-down + uptime drill-down chart.
        [HttpGet]
        public async Task<IActionResult> AlertDetails()
        {
            var vm = new WindowsServerDashboardViewModel();
            try
            {
                // Only servers that crossed a threshold fill the picker. A failure leaves the
                // picker at the model default, but the selection below is still read.
                vm.Servers = await _healthService.GetServersCrossedThresholdAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server list for Alert Details.");
            }

            // Read back the guid stored in session earlier (defaults to "ALL").
            // Passed to the view so the dropdown pre-selects.
            var sessionGuid = HttpContext.Session.GetString(SelectedServerSessionKey) ?? "ALL";
            // Falls back to "ALL" when this session has never stored a guid.
            ViewData["SelectedServer"] = sessionGuid;

            return View(vm);
        }

        // POST: stash the chosen server guid (or "ALL") into session.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult UpdateSelectedServer(string guid)
        {
            // Same blank-to-"ALL" rule as SelectServerAndViewDetails, but it returns 200 with no
            // body, so client script can change the stored choice without navigating.
            HttpContext.Session.SetString(SelectedServerSessionKey, string.IsNullOrWhiteSpace(guid) ? "ALL" : guid);
            return Ok();
        }

        // JSON: alert details for the selected server and time range.
        [HttpGet]
        public async Task<IActionResult> AlertDetailsData(string server, int hours = 24, string? fromDate = null, string? toDate = null)
        {
            try
            {
                // A blank server becomes "ALL", which the service receives as a literal value.
                var serverValue = string.IsNullOrWhiteSpace(server) ? "ALL" : server;
                // The shared helper resolves the range, so this action and
                // AlertCategoryDetailsData treat hours and dates the same way.
                var (fd, td) = ResolveAlertDetailsRange(hours, fromDate, toDate);
                var result = await _healthService.GetAlertDetailsAsync(serverValue, fd, td);
                return Json(result, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading alert details for server '{Server}'.", server);
                return StatusCode(500, new { error = "Failed to load alert details." });
            }
        }

        /// <summary>
        /// Uses the explicit range only when hours is zero or negative and both dates parse.
        /// Otherwise it returns a rolling window ending now: hours=6 gives now minus 6 hours to
        /// now, and hours=0 with an unparseable toDate falls back to the last 24 hours. Parsed
        /// dates are used as is, with no end-of-day widening.
        /// </summary>
        private static (DateTime from, DateTime to) ResolveAlertDetailsRange(int hours, string? fromDate, string? toDate)
        {
            var now = DateTime.Now;
            if (hours <= 0 && DateTime.TryParse(fromDate, out var f) && DateTime.TryParse(toDate, out var t))
                return (f, t);
            return (now.AddHours(hours > 0 ? -hours : -24), now);
        }

        // JSON drill-down: per-category details for the selected server.
        [HttpGet]
        public async Task<IActionResult> AlertCategoryDetailsData(string server, string category, int hours = 24, string? fromDate = null, string? toDate = null)
        {
            // Unlike AlertDetailsData, the server must be a real Guid, so "ALL" or a blank value
            // gets 400 before any service call. The category must also be non-blank.
            if (!Guid.TryParse(server, out _) || string.IsNullOrWhiteSpace(category))
                return BadRequest(new { error = "Choose a server and an alert category." });

            try
            {
                var (fd, td) = ResolveAlertDetailsRange(hours, fromDate, toDate);
                var result = await _healthService.GetAlertCategoryDetailsAsync(server, category, fd, td);
                return Json(result, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading alert category details for server '{Server}', category '{Category}'.", server, category);
                return StatusCode(500, new { error = "Failed to load alert details." });
            }
        }

        // JSON: separate uptime/downtime breakdown for the drill-down chart.
        [HttpGet]
        public async Task<IActionResult> UptimeDetailsData(string server, int hours = 24, string? fromDate = null, string? toDate = null)
        {
            try
            {
                // Blank becomes "ALL", as in AlertDetailsData.
                var serverValue = string.IsNullOrWhiteSpace(server) ? "ALL" : server;
                var now = DateTime.Now;
                DateTime fd;
                DateTime td;
                // Repeats the ResolveAlertDetailsRange rule inline: a custom range needs hours <=
                // 0 and both dates to parse; otherwise a rolling window of hours (default 24) ends
                // now.
                if (hours <= 0 && DateTime.TryParse(fromDate, out var f) && DateTime.TryParse(toDate, out var t))
                {
                    fd = f; td = t;
                }
                else
                {
                    fd = now.AddHours(hours > 0 ? -hours : -24);
                    td = now;
                }

                var rows = await _healthService.GetUptimeDowntimeDetailsAsync(serverValue, fd, td);
                return Json(rows, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading uptime details for server '{Server}'.", server);
                return StatusCode(500, new { error = "Failed to load uptime details." });
            }
        }

        // GET /WindowsServer/DiskStorageTrendData?serverGuid=&diskDriveName= -
        // chart payload for the last 30 days.
        [HttpGet]
        public async Task<IActionResult> DiskStorageTrendData(string serverGuid, string diskDriveName)
        {
            try
            {
                // The window is the 30 days up to the current moment, not aligned to midnight.
                var now  = DateTime.Now;
                var past = now.AddDays(-30);
                // serverGuid and diskDriveName are passed unvalidated, unlike DriveTrend, which
                // checks both first.
                var payload = await _healthService.GetDiskStorageTrendAsync(serverGuid, diskDriveName, past, now);
                return Json(payload, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading disk storage trend for '{Server}'/'{Drive}'.", serverGuid, diskDriveName);
                return StatusCode(500, new { error = "Failed to load disk storage trend." });
            }
        }

        // GET /WindowsServer/ProcessDetailData?serverGuid=&processName=&fromDate=&toDate= -
        // per-row drill-down.
        [HttpGet]
        public async Task<IActionResult> ProcessDetailData(
            string serverGuid,
            string processName,
            string? category,
            string? fromDate,
            string? toDate)
        {
            try
            {
                // Mirror the main summary range from ProcessPerformanceData.
                DateTime fd = default, td = default;

                // With RoundtripKind, a value marked as UTC (for example ending in Z) parses with
                // Kind Utc and is converted to server local time below. A value without zone
                // information is kept as written.
                if (!string.IsNullOrWhiteSpace(fromDate) &&
                    DateTime.TryParse(fromDate, null, DateTimeStyles.RoundtripKind, out var fdParsed))
                {
                    fd = fdParsed.Kind == DateTimeKind.Utc ? fdParsed.ToLocalTime() : fdParsed;
                }
                if (!string.IsNullOrWhiteSpace(toDate) &&
                    DateTime.TryParse(toDate, null, DateTimeStyles.RoundtripKind, out var tdParsed))
                {
                    td = tdParsed.Kind == DateTimeKind.Utc ? tdParsed.ToLocalTime() : tdParsed;
                }

                // A missing toDate ends at the last moment of today. A toDate at exactly midnight,
                // or dated today or later, is widened to 23:59:59.997 of its own date, so a
                // midnight value selects that whole day. A past toDate with a time of day is kept
                // exactly.
                if (td == default) { td = DateTime.Today.AddDays(1).AddMilliseconds(-3); }
                else if (td.TimeOfDay == TimeSpan.Zero || td.Date >= DateTime.Today) { td = td.Date.AddDays(1).AddMilliseconds(-3); }
                // A missing fromDate starts at midnight of the day before td's date. When toDate
                // is also missing, this gives the same range as daysBack=1 in
                // ProcessPerformanceData.
                if (fd == default) { fd = td.Date.AddDays(-1); }

                // category may be null and is passed through, so filtering by category is decided
                // by the service.
                var rows = await _healthService.GetProcessIndividualUsageAsync(
                    fd, td, serverGuid, category, processName);

                // The reply echoes processName next to the rows so the drill-down can label its
                // result.
                return Json(new { processName, rows }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading process individual usage for '{Process}' on '{Server}'.", processName, serverGuid);
                return StatusCode(500, new { error = "Failed to load process detail." });
            }
        }

        /// <summary>
        /// One shared static options instance with camelCase naming, passed to the Json calls that
        /// return service objects. Reusing one instance lets System.Text.Json cache type metadata
        /// across requests. The small ok and success/result replies use the framework's default
        /// settings instead.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
}
