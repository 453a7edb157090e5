/*
 * Serves the wait-time analysis area to signed-in users: HTML pages, plus JSON endpoints that
 * their scripts call for wait data, collector health and wait alerts. WaitAnalysis first runs the
 * license gate and passes any redirect straight back. Query detail works in two steps:
 * OpenQueryDetail checks a server id and plan hash and stores them in session, and QueryDetail,
 * DownloadPlan and QueryAiAnalyze read them back and check them again through TryParseParams. Most
 * JSON endpoints log failures and answer 500 with a generic message, while the two AI endpoints
 * answer with a DTO that carries the problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Every action, including the static-helper-free views like Document, requires an
    /// authenticated user.
    /// </summary>
    [Authorize]
    public class AnalysisController : Controller
    {
        private readonly IWaitAnalysisService _waitService;
        private readonly IQueryDetailService _queryDetailService;
        private readonly ICollectorHealthService _healthService;
        private readonly IWaitAlertService _alertService;
        /// <summary>
        /// Advisor used by the two AI endpoints for status and per-query analysis.
        /// </summary>
        private readonly IQueryAiAdvisorService _queryAi;
        /// <summary>
        /// Used only by the license gate that WaitAnalysis calls.
        /// </summary>
        private readonly ILicenseChecker _licenseChecker;
        private readonly Microsoft.Extensions.Logging.ILogger<AnalysisController> _logger;

        public AnalysisController(
            IWaitAnalysisService waitService,
            IQueryDetailService queryDetailService,
            ICollectorHealthService healthService,
            IWaitAlertService alertService,
            IQueryAiAdvisorService queryAi,
            ILicenseChecker licenseChecker,
            Microsoft.Extensions.Logging.ILogger<AnalysisController> logger)
        {
            _waitService = waitService;
            _queryDetailService = queryDetailService;
            _healthService = healthService;
            _alertService = alertService;
            _queryAi = queryAi;
            _licenseChecker = licenseChecker;
            _logger = logger;
        }

        /// <summary>
        /// The license gate runs before any server data is loaded, so a redirect costs no database
        /// work.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> WaitAnalysis(string server = null, string serverId = null)
        {
            var gate = await CheckDbServerMonitorLicenseAsync();
            if (gate.Result != null)
                return gate.Result;

            var servers = await _waitService.GetServersAsync();
            bool notRegistered = !await _waitService.IsRegisteredAsync();
            string selected = "0";

            // The server argument takes priority over serverId, and a whitespace-only value counts
            // as absent.
            string requestedServer = !string.IsNullOrWhiteSpace(server)
                ? server.Trim()
                : !string.IsNullOrWhiteSpace(serverId)
                    ? serverId.Trim()
                    : null;

            if (!string.IsNullOrWhiteSpace(requestedServer))
            {
                // FirstOrDefault returns the first server in list order for which any test passes,
                // so an earlier entry wins even on a loose match. For example, a request of
                // "SQL01" matches text "SQL01\INST" through the backslash prefix test, a request
                // of "SQL01\INST" matches text "SQL01", and the two-way Contains tests let "SQL"
                // match "SQL01".
                var matchedServer = servers.FirstOrDefault(s =>
                    string.Equals(s.Value, requestedServer, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.Text, requestedServer, StringComparison.OrdinalIgnoreCase) ||
                    (s.Text != null && (
                        s.Text.Equals(requestedServer, StringComparison.OrdinalIgnoreCase) ||
                        s.Text.StartsWith(requestedServer + "\\", StringComparison.OrdinalIgnoreCase) ||
                        s.Text.EndsWith("\\" + requestedServer, StringComparison.OrdinalIgnoreCase) ||
                        requestedServer.StartsWith(s.Text + "\\", StringComparison.OrdinalIgnoreCase) ||
                        requestedServer.EndsWith("\\" + s.Text, StringComparison.OrdinalIgnoreCase) ||
                        s.Text.Contains(requestedServer, StringComparison.OrdinalIgnoreCase) ||
                        requestedServer.Contains(s.Text, StringComparison.OrdinalIgnoreCase)
                    )));

                // With no match the selection stays "0".
                if (matchedServer != null)
                    selected = matchedServer.Value;
            }

            // "24h" is preselected, matching the default timeframe of LoadData.
            var timeframes = new List<TimeframeItem>
            {
                new TimeframeItem { Value = "1h", Text = "Last 1 Hour" },
                new TimeframeItem { Value = "24h", Text = "Last 24 Hours", Selected = true },
                new TimeframeItem { Value = "3d", Text = "Last 3 Days" },
                new TimeframeItem { Value = "7d", Text = "Last 7 Days" },
                new TimeframeItem { Value = "15d", Text = "Last 15 Days" },
                new TimeframeItem { Value = "30d", Text = "Last 30 Days" },
                new TimeframeItem { Value = "60d", Text = "Last 60 Days" },
                new TimeframeItem { Value = "90d", Text = "Last 90 Days" }
            };

            // OverUsageMessage is null unless the license gate found more monitored servers than
            // licensed.
            var viewModel = new WaitAnalysisViewModel
            {
                Servers = servers,
                Timeframes = timeframes,
                SelectedServer = selected,
                ShowRegistration = notRegistered,
                LicenseOverUsageMessage = gate.OverUsageMessage
            };

            return View(viewModel);
        }

        /// <summary>
        /// Returns a non-null Result when the caller must redirect, otherwise a null Result and an
        /// optional over-use warning. Checks run in order: machine validity, expired trial, app
        /// entry, paid quantity, expiry date, then usage count.
        /// </summary>
        private async Task<(IActionResult Result, string OverUsageMessage)> CheckDbServerMonitorLicenseAsync()
        {
            var result = await _licenseChecker.ValidateForCurrentMachineAsync();
            if (!result.IsValidForThisMachine || result.Config == null)
                return (RedirectToAction("Error", "License"), null);

            if (result.IsTrial && result.IsTrialExpired)
            {
                // The trial dates go into TempData so the Expired page receives them after the
                // redirect.
                TempData["TrialInstallDate"] = result.TrialInstallDate;
                TempData["TrialExpiryDate"] = result.TrialExpiryDate;
                return (RedirectToAction("Expired", "License"), null);
            }

            var app = LicenseChecker.FindApp(result.Config, "DBSERVERMONITOR");
            if (app == null)
                return (RedirectToAction("Error", "License"), null);

            // A missing quantity counts as 0. A missing ValidUptoDate becomes DateTime.MinValue,
            // so the expiry test below always redirects to Expired. Only the date part of
            // ValidUptoDate is kept.
            int licensedQty = app.LicensePurchasedQty ?? 0;
            var expiry = app.ValidUptoDate != null
                ? new DateTime(app.ValidUptoDate.Year, app.ValidUptoDate.Month, app.ValidUptoDate.Day)
                : DateTime.MinValue;

            // A non-trial license needs a positive purchased quantity, otherwise the user goes to
            // the Error page.
            if (!result.IsTrial)
            {
                bool isPaid = (app.LicensePurchasedQty ?? 0) > 0;
                if (licensedQty <= 0 || !isPaid)
                    return (RedirectToAction("Error", "License"), null);
            }
            else if (licensedQty <= 0)
            {
                // A trial with no purchased quantity is treated as licensed for one server.
                licensedQty = 1;
            }

            // The comparison is by date, so access still passes on the expiry day itself and
            // redirects from the next day.
            if (DateTime.Today > expiry)
            {
                TempData["TrialInstallDate"] = result.TrialInstallDate;
                TempData["TrialExpiryDate"] = result.TrialExpiryDate;
                return (RedirectToAction("Expired", "License"), null);
            }

            // A failure while counting usage is only logged, and the page loads without a warning.
            string overUsageMessage = null;
            try
            {
                int monitoredCount = await _waitService.GetMonitoredServerUsageCountAsync();
                // For example, 3 monitored servers against 2 licensed gives the over-use message.
                // 2 against 2 gives none.
                if (monitoredCount > licensedQty)
                {
                    overUsageMessage = $"DBSERVERMONITOR license overused: {monitoredCount} servers in use, but only {licensedQty} are licensed. Please buy additional licenses to stay compliant.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking DB Server Monitor license usage.");
            }

            return (null, overUsageMessage);
        }

        /// <summary>
        /// All filters, paging and drill arguments go to the service unchanged. The result is
        /// serialized in camelCase with null properties left out, which the page script has to
        /// expect.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> LoadData(long server = 0, string timeframe = "24h", int page = 0, int pageSize = 20, string excluded = null, int? drillIndex = null, string drillState = null, string[] databases = null)
        {
            try
            {
                var result = await _waitService.LoadDataAsync(server, timeframe, page, pageSize, excluded, drillIndex, drillState, databases);
                return Json(result, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading wait analysis data.");
                return StatusCode(500, new { error = "Failed to load data. Please try again." });
            }
        }

        /// <summary>
        /// Session keys shared by OpenQueryDetail, QueryDetail, DownloadPlan and QueryAiAnalyze,
        /// which together hold the current query selection.
        /// </summary>
        const string SessQdServer = "QD_ServerId";
        const string SessQdHash = "QD_HashHex";

        /// <summary>
        /// Invalid input clears any earlier selection, so QueryDetail then shows its error instead
        /// of a stale query. An ai value of "1" sets a one-request TempData flag that survives the
        /// redirect.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult OpenQueryDetail(string server, string hash, string ai)
        {
            if (TryParseParams(server, hash, out long serverId, out string hashHex))
            {
                HttpContext.Session.SetString(SessQdServer, serverId.ToString());
                HttpContext.Session.SetString(SessQdHash, hashHex);
                if (ai == "1")
                    TempData["QdAutoAi"] = "1";
            }
            else
            {
                HttpContext.Session.Remove(SessQdServer);
                HttpContext.Session.Remove(SessQdHash);
            }
            return RedirectToAction("QueryDetail");
        }

        [HttpGet]
        public async Task<IActionResult> QueryDetail()
        {
            // Session values are parsed again because the session may be empty or expired by now.
            string s = HttpContext.Session.GetString(SessQdServer);
            string h = HttpContext.Session.GetString(SessQdHash);

            if (!TryParseParams(s, h, out long serverId, out string hashHex))
            {
                var empty = new QueryDetailViewModel { ParamError = "No query selected. Go back to Wait-Time Analysis and click a statement." };
                return View(empty);
            }

            var viewModel = await _queryDetailService.LoadAsync(serverId, hashHex);
            return View(viewModel);
        }

        [HttpGet]
        public async Task<IActionResult> DownloadPlan()
        {
            string s = HttpContext.Session.GetString(SessQdServer);
            string h = HttpContext.Session.GetString(SessQdHash);
            // Answers 404 both when nothing is selected and when the service returns no plan XML.
            if (!TryParseParams(s, h, out long serverId, out string hashHex))
                return NotFound();

            var xml = await _queryDetailService.GetPlanXmlAsync(serverId, hashHex);
            if (string.IsNullOrEmpty(xml))
                return NotFound();

            // Only a lowercase "0x" is removed, so a hash stored with "0X", which TryParseParams
            // accepts, keeps that prefix in the name. For example, 0x1A2B3C4D5E6F7A8B becomes
            // plan_1A2B3C4D5E6F7A8B.sqlplan.
            var fileName = "plan_" + hashHex.Replace("0x", string.Empty) + ".sqlplan";
            var bytes = System.Text.Encoding.UTF8.GetBytes(xml);
            return File(bytes, "application/xml", fileName);
        }

        /// <summary>
        /// A failure here still answers with a normal JSON DTO holding a problem and a suggested
        /// action, not a 500.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> QueryAiStatus()
        {
            try
            {
                var status = await _queryAi.GetStatusAsync();
                return Json(status);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AI status check failed.");
                return Json(new QueryAiStatusDto { Problem = "Could not read the AI configuration.", Action = "Check Settings → AI API Settings." });
            }
        }

        /// <summary>
        /// force is passed to the advisor unchanged. With no valid selection the answer is
        /// Success=false JSON rather than an HTTP error.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> QueryAiAnalyze(bool force = false)
        {
            string s = HttpContext.Session.GetString(SessQdServer);
            string h = HttpContext.Session.GetString(SessQdHash);
            if (!TryParseParams(s, h, out long serverId, out string hashHex))
            {
                return Json(new QueryAiAnalysisDto { Success = false, Error = "No query is selected. Open a statement from Wait-Time Analysis first." });
            }

            var result = await _queryAi.AnalyzeAsync(serverId, hashHex, force);
            return Json(result);
        }

        /// <summary>
        /// The server must parse as a long. After trimming, the hash must start with "0x"
        /// (case-insensitive) and be 18 characters long, that is 16 hex digits. For example, "
        /// 0xABCDEF0123456789 " passes and is stored trimmed, while "0xABC" fails. On failure the
        /// outputs are 0 and "".
        /// </summary>
        static bool TryParseParams(string server, string hash, out long serverId, out string hashHex)
        {
            serverId = 0; hashHex = "";
            if (!long.TryParse(server, out serverId)) return false;
            if (string.IsNullOrEmpty(hash)) return false;
            var h = hash.Trim();
            if (!h.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || h.Length != 18) return false;
            for (int i = 2; i < h.Length; i++)
                if (!Uri.IsHexDigit(h[i])) return false;
            hashHex = h;
            return true;
        }

        /// <summary>
        /// Returns only the page shell. Its data comes from CollectorHealthData.
        /// </summary>
        [HttpGet]
        public IActionResult CollectorHealth()
        {
            return View();
        }

        [HttpGet]
        public async Task<IActionResult> CollectorHealthData()
        {
            try
            {
                var result = await _healthService.GetHealthDataAsync();
                return Json(result, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading collector health data.");
                return StatusCode(500, new { error = "Failed to load collector health data." });
            }
        }

        /// <summary>
        /// The alert service's server list is the view model.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> WaitAlerts()
        {
            var servers = await _alertService.GetServersAsync();
            return View(servers);
        }

        /// <summary>
        /// The defaults of server 0, "Open" and "Any" go to the service as they are.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> WaitAlertsData(long server = 0, string status = "Open", string severity = "Any")
        {
            try
            {
                var result = await _alertService.GetAlertsAsync(server, status, severity);
                return Json(result, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading wait alerts.");
                return StatusCode(500, new { error = "Failed to load wait alerts." });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> WaitAlertAction(long alertId, string action)
        {
            try
            {
                // The acting user is recorded as the identity name, or "web" when there is none.
                string user = User.Identity?.Name ?? "web";
                // Action names match case-insensitively. Anything other than Ack or Resolve
                // returns 400 before the service is called.
                if (string.Equals(action, "Ack", StringComparison.OrdinalIgnoreCase))
                    await _alertService.AcknowledgeAsync(alertId, user);
                else if (string.Equals(action, "Resolve", StringComparison.OrdinalIgnoreCase))
                    await _alertService.ResolveAsync(alertId, user);
                else
                    return BadRequest(new { error = "Invalid action." });
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating alert {AlertId}.", alertId);
                return StatusCode(500, new { error = "Failed to update alert." });
            }
        }

        [HttpGet]
        public IActionResult Document()
        {
            return View();
        }

        /// <summary>
        /// Picks the largest fitting unit with one decimal, formatted in the current culture. For
        /// example, 999 gives "999 ms", 45000 gives "45.0 s", 90000 gives "1.5 min" and 7200000
        /// gives "2.0 hr".
        /// </summary>
        public static string FormatWait(long ms)
        {
            double v = ms;
            if (v < 1000) return v.ToString("N0") + " ms";
            if (v < 60000) return (v / 1000.0).ToString("N1") + " s";
            if (v < 3600000) return (v / 60000.0).ToString("N1") + " min";
            return (v / 3600000.0).ToString("N1") + " hr";
        }

        /// <summary>
        /// Null or empty text gives a placeholder label. Every whitespace run, including line
        /// breaks, becomes one space, and text over 140 characters is cut to 140 plus an ellipsis,
        /// so the result is at most 141 characters.
        /// </summary>
        public static string TrimSql(string value)
        {
            if (string.IsNullOrEmpty(value)) return "(unattributed / no active request)";
            string t = System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " ").Trim();
            if (t.Length > 140) t = t.Substring(0, 140) + "…";
            return t;
        }
    }
}
