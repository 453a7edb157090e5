/*
 * Serves a server-health page and a set of JSON data endpoints for one monitored server, which is
 * identified by a jobId, to authenticated users. Each data action first calls OwnsJobAsync, which
 * requires the jobId to appear in the caller's alert-server list unless the caller is an admin. It
 * then turns days/startDate/endDate into a from/to window with ResolveDateRange, queries the
 * health service, and serializes the result with one shared option set. Open and Index share three
 * one-shot session keys: Open stores a validated selection and redirects, and Index reads the
 * keys, clears them and passes the values to the view. The deadlock, blocking and query-range
 * actions also write tokens onto the returned rows through session-based helpers before
 * serializing them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;
using System.Text.Json;
using System.Text.Json.Serialization;
using static SQLPlanner.Services.AiSubjectStore;
using static SQLPlanner.Services.QueryPlanLinkStore;
using static SQLPlanner.Services.AiSubjectTokens;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Any authenticated user may call these actions; access to a particular server is decided per
    /// request by OwnsJobAsync, not by this attribute.
    /// </summary>
    [Authorize]
    public class ServerHealthController : Controller
    {
        private readonly IServerHealthService _healthService;
        private readonly IReportService _reportService;
        private readonly ILogger<ServerHealthController> _logger;

        /// <summary>
        /// Shared by every JSON response here: property names go out in camelCase, and properties
        /// whose value is null are left out of the payload entirely instead of being written as
        /// null.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        // Remembered-selection session keys (see POST actions below). They
        // are consumed once by Index() so stale values do not reappear on a
        // later visit.
        private const string SessionKey_Server = "_ServerHealth_PreServer";
        private const string SessionKey_Days  = "_ServerHealth_PreDays";
        private const string SessionKey_Tab = "_ServerHealth_PreTab";
        /// <summary>
        /// Only "tab-health" can be remembered; any other tab value posted to Open is silently
        /// dropped, so a new tab id in the view has no effect on the remembered selection unless it
        /// is added here.
        /// </summary>
        private static readonly HashSet<string> AllowedTabs = new() { "tab-health" };
        // Allowed range values (1d .. 30d). Anything else submitted via
        // Open() is not remembered.
        private static readonly HashSet<int> AllowedDays = new() { 1, 2, 3, 7, 15, 30 };

        public ServerHealthController(
            IServerHealthService healthService,
            IReportService reportService,
            ILogger<ServerHealthController> logger)
        {
            _healthService = healthService;
            _reportService = reportService;
            _logger = logger;
        }

        /// <summary>
        /// Prefers the "UserId" claim and only falls back to the session value, with surrounding
        /// single quotes stripped, when the claim is missing or empty; if neither exists the result
        /// is an empty string, which is still passed on to the server-list lookup.
        /// </summary>
        private string GetUserId()
        {
            var claim = User.FindFirst("UserId")?.Value;
            if (!string.IsNullOrEmpty(claim)) return claim;
            return HttpContext.Session.GetString("_APP_User_ID")?.Trim('\'') ?? "";
        }

        /// <summary>
        /// Non-admins trigger a fresh server-list query on every data request. The posted jobId is
        /// trimmed and compared case-insensitively with each server's JobID string, so " ABC "
        /// matches a JobID whose string form is "abc".
        /// </summary>
        private async Task<bool> OwnsJobAsync(string? jobId)
        {
            // Admins see every server (udf_get_users_access_to_server), so only others are matched.
            if (User.IsInRole("Admin")) return true;
            var servers
 = await _reportService.GetAlertServerListAsync(GetUserId());
            return servers.Any(s =>
                string.Equals(s.JobID?.ToString(), jobId?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the query window; the end is always the last millisecond of today unless explicit
        /// dates are used. With days = 7, from is midnight seven days ago, so the window covers
        /// today plus the seven preceding calendar days.
        /// </summary>
        private static (DateTime from, DateTime to) ResolveDateRange(int days, string? startDate, string? endDate)
        {
            DateTime to = DateTime.Today.AddDays(1).AddMilliseconds(-1);
            // Negative days are clamped to 0, giving a window from midnight today to the end of
            // today.
            DateTime from = DateTime.Today.AddDays(-Math.Max(0, days));
            // Explicit dates win only when days is zero or negative and both strings parse under
            // the current culture; otherwise the days-based window stays. The parsed end date is
            // used as given, with no extension to the end of that day.
            if (days <= 0 &&
                DateTime.TryParse(startDate, out var parsedStart) &&
                DateTime.TryParse(endDate, out var parsedEnd))
            {
                from = parsedStart;
                to = parsedEnd;
            }
            return (from, to);
        }
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            // The user's server list is the view model; the same lookup backs the ownership check,
            // so the page only offers servers the data actions will accept for non-admins.
            var servers = await _reportService.GetAlertServerListAsync(GetUserId());

            // Surface a remembered selection (posted to Open) as view state.
            var preServer = HttpContext.Session.GetString(SessionKey_Server);
            var preDays  = HttpContext.Session.GetString(SessionKey_Days);
            var preTab = HttpContext.Session.GetString(SessionKey_Tab);
            // One-shot: clear so later visits do not resurface stale values.
            HttpContext.Session.Remove(SessionKey_Server);
            HttpContext.Session.Remove(SessionKey_Days);
            HttpContext.Session.Remove(SessionKey_Tab);
            // Each value is null when Open stored nothing for it, for example when the posted days
            // were not in AllowedDays.
            ViewBag.PreServer = preServer;
            ViewBag.PreDays = preDays;
            ViewBag.PreTab = preTab;

            return View(servers);
        }

        /// <summary>
        /// Re-resolves the posted server against the same list Index uses,
        /// validates days and tab against allowlists, and remembers just the
        /// selection in the session before redirecting to Index.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Open(string jobId, int days = 1, string? tab = null)
        {
            // The list is fetched again instead of trusting the posted id, so only a server the
            // caller actually has can be remembered.
            var servers = await _reportService.GetAlertServerListAsync(GetUserId());

            // The jobId is only matched against the user's own server list.
            var match = servers.FirstOrDefault(s =>
                string.Equals(s.JobID?.ToString(), jobId?.Trim(), StringComparison.OrdinalIgnoreCase));
            // When nothing matches, no key is written at all, including days and tab, but the
            // redirect still happens.
            if (match is not null)
            {
                // Stores the server's own JobID string rather than the posted text, so differences
                // in case or whitespace in the request are not carried into the session.
                HttpContext.Session.SetString(SessionKey_Server, match.JobID.ToString());
                // Only an allowed range value is remembered.
                if (AllowedDays.Contains(days))
                    HttpContext.Session.SetString(SessionKey_Days, days.ToString());
                // Only a known tab id is remembered.
                if (tab != null && AllowedTabs.Contains(tab))
                    HttpContext.Session.SetString(SessionKey_Tab, tab);
            }

            // Redirecting after the post means Index renders on a GET and consumes the keys just
            // written.
            return RedirectToAction(nameof(Index));
        }

        [HttpGet]
        public async Task<IActionResult> ExpensiveQueriesData(string jobId, string sortBy = "cpu", int days = 1, string? startDate = null, string? endDate = null)
        {
            // The ownership check sits outside the try block, so a refusal returns 403 rather than
            // being logged as a 500, and an exception thrown by the server-list lookup is not
            // handled by this action's catch.
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // sortBy is forwarded unchanged and defaults to "cpu" when not supplied.
                var rows = await _healthService.GetExpensiveQueriesAsync(jobId, sortBy, from, to);
                // Rows are wrapped in an object under "data" rather than returned as a bare array.
                return Json(new { data = rows }, JsonOpts);
            }
            catch (Exception ex)
            {
                // The full exception is only logged; the client receives a fixed message, so
                // exception details never appear in the response body. All actions below follow
                // the same pattern.
                _logger.LogError(ex, "Error loading expensive queries.");
                return StatusCode(500, new { error = "Failed to load expensive query data." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> DeadlockData(string jobId, int days = 1, string? startDate = null, string? endDate = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                var report = await _healthService.GetDeadlockReportAsync(jobId, from, to);
                Guid.TryParse(jobId, out var dlJid);
                // For each detail row the selector builds a subject only when at least one
                // process's detail text is non-blank, and returns null otherwise. The callback
                // writes the issued token onto the row's AiToken, which must happen before the
                // report is serialized below. Objects joins only the non-blank names with " | ",
                // so ObjectName1 "A" and a blank ObjectName2 give just "A".
                HttpContext.Session.IssueMany(report.Details,
                    d => (!string.IsNullOrWhiteSpace(d.ProcessId1Details) ||
                          !string.IsNullOrWhiteSpace(d.ProcessId2Details))
                        ? new AiSubject
                        {
                            Kind = "deadlock",
                            JobId = dlJid,
                            When = d.DateTime,
                            PartyA = d.ProcessId1Details,
                            PartyB = d.ProcessId2Details,
                            Objects = string.Join(" | ",
                                new[] { d.ObjectName1, d.ObjectName2 }
                                    .Where(o => !string.IsNullOrWhiteSpace(o))),
                            Extra = $"Victim process id: {d.VictimProcessId}; surviving process id: {d.NormalProcessId}"
                        }
                        : null,
                    (d, t) => d.AiToken = t);
                // The report is serialized after the tokens were written into report.Details, so
                // they go out with the rows.
                return Json(report, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading deadlock report.");
                return StatusCode(500, new { error = "Failed to load deadlock data." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> BlockingData(string jobId, int days = 1, string? startDate = null, string? endDate = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                var report = await _healthService.GetBlockingReportAsync(jobId, from, to);
                Guid.TryParse(jobId, out var blJid);
                // A subject is built when either the blocked or the blocking detail text is
                // non-blank, and its timestamp is the batch start time. Both wait values are
                // formatted with one decimal in the current culture, so 12.06 seconds appears as
                // "12.1 s".
                HttpContext.Session.IssueMany(report.Details,
                    b => (!string.IsNullOrWhiteSpace(b.BlockedDetails) ||
                          !string.IsNullOrWhiteSpace(b.BlockingDetails))
                        ? new AiSubject
                        {
                            Kind = "blocking",
                            JobId = blJid,
                            When = b.LastBatchStarted,
                            PartyA = b.BlockedDetails,
                            PartyB = b.BlockingDetails,
                            Extra = $"Blocked process id: {b.BlockedProcessId}; blocked wait: {b.BlockedWaitSeconds:F1} s; blocking wait: {b.BlockingWaitSeconds:F1} s"
                        }
                        : null,
                    (b, t) => b.AiToken = t);
                return Json(report, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading blocking report.");
                return StatusCode(500, new { error = "Failed to load blocking data." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> FilterInfo(string jobId)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                // No date window applies here; the filter info depends only on the job.
                var info = await _healthService.GetServerFilterInfoAsync(jobId);
                return Json(info, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server filter info.");
                return StatusCode(500, new { error = "Failed to load server filter info." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> CpuMemoryData(string jobId, string osType, int days = 1, string? startDate = null, string? endDate = null, string? database = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                // The five queries run one after another, not concurrently, and a failure in any
                // one of them fails the whole response with a 500.
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // osType and the optional database filter reach only the CPU query; the RAM,
                // compilation, buffer-cache and page-life queries get just the job and the window.
                var cpu = await _healthService.GetCpuUsageAsync(jobId, osType, from, to, database);
                var ram = await _healthService.GetRamUsageAsync(jobId, from, to);
                var compilation = await _healthService.GetSqlCompilationAsync(jobId, from, to);
                var bufferCache = await _healthService.GetBufferCacheHitRatioAsync(jobId, from, to);
                var pageLifeExpectancy = await _healthService.GetPageLifeExpectancyAsync(jobId, from, to);
                // The anonymous object gives the client five top-level properties, one per metric
                // series.
                return Json(new { cpu, ram, compilation, bufferCache, pageLifeExpectancy }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading CPU & Memory report.");
                return StatusCode(500, new { error = "Failed to load CPU & Memory data." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> ConnectivityData(string jobId, int days = 1, string? startDate = null, string? endDate = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // The response is serialized exactly as the service returns it, with no wrapper.
                var resp = await _healthService.GetConnectivityAsync(jobId, from, to);
                return Json(resp, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading connectivity report.");
                return StatusCode(500, new { error = "Failed to load connectivity data." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> SqlErrorLogCount(string jobId, string osType, int days = 1, string? startDate = null, string? endDate = null, string? database = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // osType and database are forwarded unchanged, and database may be null.
                var resp = await _healthService.GetSqlErrorLogCountAsync(jobId, osType, from, to, database);
                return Json(resp, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading SQL error log count.");
                return StatusCode(500, new { error = "Failed to load SQL error log count." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> SqlErrorLogGroups(string jobId, string osType, int days = 1, string? startDate = null, string? endDate = null, string? database = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // Repeats the condition ResolveDateRange uses to choose explicit dates, so the
                // service can tell whether from/to came from the dates or from days. The raw days
                // value is passed as well. If ResolveDateRange changes, this check must change
                // with it.
                bool useDateRange = days <= 0 && DateTime.TryParse(startDate, out _) && DateTime.TryParse(endDate, out _);
                var resp = await _healthService.GetSqlErrorLogGroupsAsync(jobId, osType, days, from, to, useDateRange, database);
                return Json(resp, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading SQL error log groups.");
                return StatusCode(500, new { error = "Failed to load SQL error log groups." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> SqlErrorLogDetail(string jobId, string descriptionGroup, int days = 1, string? startDate = null, string? endDate = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // The same check as in SqlErrorLogGroups, and it must stay in step with
                // ResolveDateRange for the same reason.
                bool useDateRange = days <= 0 && DateTime.TryParse(startDate, out _) && DateTime.TryParse(endDate, out _);
                // descriptionGroup selects which group of error-log entries the detail rows belong
                // to.
                var rows = await _healthService.GetSqlErrorLogDetailAsync(jobId, days, from, to, useDateRange, descriptionGroup);
                return Json(new { data = rows }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading SQL error log detail.");
                return StatusCode(500, new { error = "Failed to load SQL error log detail." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> AzureErrorLogDetail(string jobId, string databaseName, string eventSubtypeDesc, int days = 1, string? startDate = null, string? endDate = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // This detail query receives only the resolved window, without the raw days value
                // or the explicit-dates flag that the SQL error-log actions pass.
                var rows = await _healthService.GetAzureErrorLogDetailAsync(jobId, from, to, databaseName, eventSubtypeDesc);
                return Json(new { data = rows }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading Azure SQL DB error log detail.");
                return StatusCode(500, new { error = "Failed to load Azure SQL DB error log detail." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> ServerConfigData(string jobId)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                // Configuration is fetched for the job without any date window.
                var dto = await _healthService.GetServerConfigAsync(jobId);
                return Json(dto, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server config.");
                return StatusCode(500, new { error = "Failed to load server config." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> ExecutedQueriesData(string jobId, int days = 1, string? startDate = null, string? endDate = null, string? database = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // The optional database filter is passed through unchanged, and null is allowed.
                var resp = await _healthService.GetExecutedQueriesAsync(jobId, from, to, database);
                return Json(resp, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading executed queries report.");
                return StatusCode(500, new { error = "Failed to load executed queries data." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> QueryRangeDetailData(string jobId, string range, string? rangeId = null, int days = 1, string? startDate = null, string? endDate = null, string? database = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // range is required and rangeId is optional; both are passed unchanged to the
                // service together with the window and the database filter.
                var rows = await _healthService.GetQueryRangeDetailAsync(jobId, range, from, to, database, rangeId);

                // Plan-link tokens for rows that have a plan, then AI subject
                // tokens built from the full statement text.
                if (Guid.TryParse(jobId, out var qrJid))
                {
                    // Plan tokens go only to rows whose HasPlan is true. Each token is built from
                    // the database name, the plan handle and the three plan-warning flags, then
                    // written to PlanToken. When jobId does not parse as a Guid, this block and
                    // the one below are skipped and the rows are returned without tokens.
                    HttpContext.Session.IssueTokens(qrJid, rows,
                        r => r.HasPlan,
                        r => (r.DatabaseName, r.PlanHandle, r.ImplicitConversionFound,
                              r.IndexScanFound, r.MissingIndexFound),
                        (r, token) => r.PlanToken = token);
                    // The selector supplies the statement texts, plan handle and flags, timing and
                    // I/O metrics, counts, start time and client application name; each issued
                    // token is written onto the row's AiToken.
                    HttpContext.Session.IssueForQueryRows(qrJid, "", rows,
                        r => (r.DatabaseName, r.SqlText, r.Statement, r.PlanHandle,
                              r.HasPlan, r.ImplicitConversionFound, r.IndexScanFound,
                              r.MissingIndexFound, r.CpuTimeSec, r.DurationSec,
                              r.PhysicalReadsMb, r.LogicalReadsMb, r.WritesMb,
                              r.RowCount, r.ExecutedCount, r.StartTime, r.ClientAppName),
                        (r, token) => r.AiToken = token);
                }

                // Serialization happens only after both token passes, so any issued tokens are
                // included in the "data" rows.
                return Json(new { data = rows }, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading query range detail.");
                return StatusCode(500, new { error = "Failed to load query range detail." });
            }
        }

        [HttpGet]
        public async Task<IActionResult> IoStatsData(string jobId, int days = 1, string? startDate = null, string? endDate = null, string? database = null)
        {
            if (!await OwnsJobAsync(jobId)) return Forbid();
            try
            {
                var (from, to) = ResolveDateRange(days, startDate, endDate);
                // The database filter is optional, and the service result is returned without a
                // wrapper.
                var resp = await _healthService.GetIoStatsAsync(jobId, from, to, database);
                return Json(resp, JsonOpts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading IO stats report.");
                return StatusCode(500, new { error = "Failed to load IO stats data." });
            }
        }

    }
}
