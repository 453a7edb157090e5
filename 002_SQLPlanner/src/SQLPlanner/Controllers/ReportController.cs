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
        private readonly IReportService _reportService;
        private readonly ILogger<ReportController> _logger;

        public ReportController(IReportService reportService, ILogger<ReportController> logger)
        {
            _reportService = reportService;
            _logger = logger;
        }

        private string GetUserId()
        {
            var claimUserId = User.FindFirst("UserId")?.Value;
            if (!string.IsNullOrEmpty(claimUserId)) return claimUserId;
            return HttpContext.Session.GetString("_APP_User_ID")?.Trim('\'') ?? "";
        }

        [HttpGet]
        public async Task<IActionResult> HighAvailability()
        {
            var replicas = await _reportService.GetAlwaysOnDashboardAsync();
            return View(replicas);
        }

        [HttpGet]
        public async Task<IActionResult> AnalyzeServerPerformanceKPI()
        {
            var servers = await _reportService.GetAlertServerListAsync(GetUserId());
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
            var rows = await _reportService.GetDiskSpaceReportAsync(GetUserId());
            return View(rows);
        }

        [HttpGet]
        public async Task<IActionResult> DbSpaceReport()
        {
            var rows = await _reportService.GetDbSpaceReportAsync();
            return View(rows);
        }

        [HttpGet]
        public async Task<IActionResult> BackupHistory()
        {
            var servers = await _reportService.GetBackupServerListAsync(GetUserId());
            return View(servers);
        }
    }
}
