/*
 * Serves the report pages and the JSON and file endpoints those pages call, each a thin
 * pass-through to IReportService. Page actions load the first model, usually a server list for the
 * caller, and data actions forward query-string values, sometimes with defaults, and serialize the
 * service's result as JSON. The caller's id comes from GetUserId, which prefers the UserId claim
 * and falls back to the session. Only the service calls that take a user id receive one.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// The report pages the sidebar and the site navigation link to. Each page loads its first
    /// data (or its server list) from ReportService.
    /// </summary>
    [Authorize]
    public class ReportController : Controller
    {
        /// <summary>
        /// All data work lives in the service; the controller keeps no state of its own beyond
        /// these fields.
        /// </summary>
        private readonly IReportService _reportService;
        private readonly ILogger<ReportController> _logger;

        public ReportController(IReportService reportService, ILogger<ReportController> logger)
        {
            _reportService = reportService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the claim value when present; otherwise it uses the session value with quotes
        /// trimmed from both ends, so '42' becomes 42, and an empty string when neither exists.
        /// </summary>
        private string GetUserId()
        {
            var claimUserId = User.FindFirst("UserId")?.Value;
            if (!string.IsNullOrEmpty(claimUserId)) return claimUserId;
            return HttpContext.Session.GetString("_APP_User_ID")?.Trim('\'') ?? "";
        }

        [HttpGet]
        public async Task<IActionResult> HighAvailability()
        {
            // This page's data is loaded without a user id.
            var replicas = await _reportService.GetAlwaysOnDashboardAsync();
            return View(replicas);
        }

        [HttpGet]
        public async Task<IActionResult> AnalyzeServerPerformanceKPI()
        {
            // The same alert server list feeds AlertNotifications.
            var servers = await _reportService.GetAlertServerListAsync(GetUserId());
            // The metric catalog is projected to key and label pairs and turned into a list before
            // it reaches the view.
            ViewBag.Metrics = _reportService.GetKpiMetricCatalog()
                .Select(m => new KpiMetricOption { Key = m.Key, Label = m.Label })
                .ToList();
            return View(servers);
        }

        [HttpGet]
        public async Task<IActionResult> AnalyzeDbDriveStorage()
        {
            var servers = await _reportService.GetStorageServerListAsync(GetUserId());
            return View(servers);
        }

        [HttpGet]
        public async Task<IActionResult> ServerEstate()
        {
            // This page receives estate rows rather than a server list.
            var rows = await _reportService.GetServerEstateAsync(GetUserId());
            return View(rows);
        }

        [HttpGet]
        public async Task<IActionResult> AlertNotifications()
        {
            var servers = await _reportService.GetAlertServerListAsync(GetUserId());
            return View(servers);
        }

        [HttpGet]
        public async Task<IActionResult> AgentJobReport()
        {
            var servers = await _reportService.GetAgentJobServerListAsync(GetUserId());
            return View(servers);
        }

        [HttpGet]
        public async Task<IActionResult> DiskSpaceReport()
        {
            // Disk rows are loaded directly for the caller, without a server list to choose from.
            var rows = await _reportService.GetDiskSpaceReportAsync(GetUserId());
            return View(rows);
        }

        [HttpGet]
        public async Task<IActionResult> DbSpaceReport()
        {
            // This report is loaded without a user id.
            var rows = await _reportService.GetDbSpaceReportAsync();
            return View(rows);
        }

        [HttpGet]
        public async Task<IActionResult> BackupHistory()
        {
            var servers = await _reportService.GetBackupServerListAsync(GetUserId());
            return View(servers);
        }

        // ── Data the report pages load (JSON, or the estate export file) ──

        [HttpGet]
        public async Task<IActionResult> AlwaysOnDbDetailData(string jobId, string replicaServerName, string roleDesc)
            => Json(await _reportService.GetAlwaysOnDbDetailAsync(jobId, replicaServerName, roleDesc));

        [HttpGet]
        public async Task<IActionResult> AlwaysOnHistoricalErrorFiltersData()
            => Json(await _reportService.GetAlwaysOnHistoricalErrorFiltersAsync());

        /// <summary>
        /// When days is missing it defaults to "7"; the other filters reach the service as null.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> AlwaysOnHistoricalErrorsData(string? serverName, string? agName, string? replicaServer, string? roleDesc, string? days, string? startDate, string? endDate)
            => Json(await _reportService.GetAlwaysOnHistoricalErrorsAsync(serverName, agName, replicaServer, roleDesc, days ?? "7", startDate, endDate));

        /// <summary>
        /// A missing fromDate or toDate binds to default(DateTime) rather than failing the request.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> KpiTrendData(string jobId, string metricKey, DateTime fromDate, DateTime toDate)
            => Json(await _reportService.GetKpiTrendAsync(jobId, metricKey, fromDate, toDate));

        [HttpGet]
        public async Task<IActionResult> StorageDbNamesData(string jobId)
            => Json(await _reportService.GetStorageDbNamesAsync(jobId));

        [HttpGet]
        public async Task<IActionResult> StorageDriveNamesData(string jobId)
            => Json(await _reportService.GetStorageDriveNamesAsync(jobId));

        /// <summary>
        /// Here days reaches the service as null when missing, unlike DbTableSpaceTrendData.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> DbSizeTrendData(string jobId, string? days, string? startDate, string? endDate, string? dbNames)
            => Json(await _reportService.GetDbSizeTrendAsync(jobId, days, startDate, endDate, dbNames));

        /// <summary>
        /// A missing dbNames becomes an empty string before the call.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> OverallDbSizeData(string jobId, string? dbNames)
            => Json(await _reportService.GetOverallDbSizeAsync(jobId, dbNames ?? ""));

        [HttpGet]
        public async Task<IActionResult> DiskSnapshotData(string jobId, string? driveName)
            => Json(await _reportService.GetDiskSnapshotAsync(jobId, driveName));

        [HttpGet]
        public async Task<IActionResult> DiskGrowthTrendData(string jobId, string? days, string? startDate, string? endDate, string? driveName)
            => Json(await _reportService.GetDiskGrowthTrendAsync(jobId, days, startDate, endDate, driveName));

        [HttpGet]
        public async Task<IActionResult> DbTableSpaceOverallData(string jobId, string dbName)
            => Json(await _reportService.GetDbTableSpaceOverallAsync(jobId, dbName));

        /// <summary>
        /// When days is missing it defaults to "15".
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> DbTableSpaceTrendData(string jobId, string dbName, string? days, string? startDate, string? endDate)
            => Json(await _reportService.GetDbTableSpaceTrendAsync(jobId, dbName, days ?? "15", startDate, endDate));

        [HttpGet]
        public async Task<IActionResult> ServerEstateDetailData(string jobId)
            => Json(await _reportService.GetServerEstateDetailAsync(jobId, GetUserId()));

        [HttpGet]
        public async Task<IActionResult> ServerEstateExport()
        {
            // The service supplies both the bytes and the file name, and the content type marks
            // the file as an xlsx workbook.
            var (bytes, fileName) = await _reportService.BuildServerEstateExportAsync(GetUserId());
            return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        /// <summary>
        /// The ! operator leaves the value unchanged, so a missing jobId still reaches the service
        /// as null; days defaults to 7.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> AlertNotificationsData(string? jobId, int days = 7, string? startDate = null, string? endDate = null)
            => Json(await _reportService.GetAlertNotificationsAsync(jobId!, days, GetUserId(), startDate, endDate));

        [HttpGet]
        public async Task<IActionResult> SpecificAlertDetailsData(string? jobId, string? alertCategoryName, int days = 7, string? startDate = null, string? endDate = null)
            => Json(await _reportService.GetSpecificAlertDetailsAsync(jobId!, GetUserId(), alertCategoryName, days, startDate, endDate));

        [HttpGet]
        public async Task<IActionResult> AgentJobNamesData(string? jobId)
            => Json(await _reportService.GetAgentJobNamesAsync(jobId));

        [HttpGet]
        public async Task<IActionResult> AgentJobRunStatusData(string? jobId)
            => Json(await _reportService.GetAgentJobRunStatusAsync(jobId));

        /// <summary>
        /// A missing jobId, job ids, outcomes or dates all reach the service as null despite the !
        /// operators.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> AgentJobDetailsData(string? jobId, string? agentJobIds, string? lastRunOutcomes, int days = 7, string? startDate = null, string? endDate = null)
            => Json(await _reportService.GetAgentJobDetailsAsync(jobId!, agentJobIds!, lastRunOutcomes!, days, startDate!, endDate!));

        [HttpGet]
        public async Task<IActionResult> BackupDbNamesData(string? jobId)
            => Json(await _reportService.GetBackupDbNamesAsync(jobId!));

        [HttpGet]
        public async Task<IActionResult> BackupHistoryData(string? jobId, string? dbNames)
            => Json(await _reportService.GetBackupHistoryAsync(jobId!, dbNames!, GetUserId()));

        /// <summary>
        /// When backupType is missing it defaults to "ALL".
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> BackupLocationDetailsData(string? jobId, string databaseName, string? backupType)
            => Json(await _reportService.GetBackupLocationDetailsAsync(jobId!, databaseName, backupType ?? "ALL"));
    }
}
