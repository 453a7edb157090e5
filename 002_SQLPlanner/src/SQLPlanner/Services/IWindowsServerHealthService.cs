/*
 * Declares Windows server health operations, starting with server boxes and lists, historical
 * alerts and their details, and server exclusion. It also covers per-server alert thresholds, disk
 * storage and drive trends, process analysis, and uptime details. Configured service and IIS site
 * names are managed here too. Most calls address a server by a string serverGuid, while exclusion
 * and historical alert calls use server or DNS host names. Several list calls return ASP.NET Core
 * MVC SelectListItem values for view dropdowns.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IWindowsServerHealthService
{
    /// <summary>
    /// serverName defaults to an empty string rather than null.
    /// </summary>
    Task<List<ServerBoxInfo>> GetServerBoxDataAsync(string serverName = "");

    Task<List<SelectListItem>> GetServerListAsync();

    Task<int> GetActiveServerCountAsync();

    Task<List<HistoricalAlertRow>> GetHistoricalAlertsAsync(DateTime fromDate, string severity, string serverContains);

    Task<List<HistoricalAlertDetailRow>> GetHistoricalAlertDetailsAsync(string serverName, string category, string severity, DateTime fromDate);

    Task<List<ExcludedServerRow>> GetServersWithExclusionFlagAsync(string search = "");

    /// <summary>
    /// Exclusion takes both the server name and the DNS host name, while IncludeServerAsync takes
    /// only the DNS host name.
    /// </summary>
    Task ExcludeServerAsync(string serverName, string dnsHostName);

    Task IncludeServerAsync(string dnsHostName);

    Task<ServerAlertThresholdSettings> GetServerAlertThresholdSettingsAsync(string serverGuid);

    Task SaveServerAlertThresholdSettingsAsync(string serverGuid, ServerAlertThresholdSettings settings);

    Task<List<DiskStorageRow>> GetDiskStorageAsync(string sortBy, string direction);

    Task<DriveTrendResponse> GetDriveTrendAsync(string serverGuid, string driveName, int days);

    Task<List<SelectListItem>> GetServerListWithDnsAsync();

    /// <summary>
    /// topServers and topProcesses are plain counts, and serverGuid is nullable here, unlike most
    /// calls.
    /// </summary>
    Task<ProcessAnalysisResult> GetProcessAnalysisAsync(DateTime startDate, DateTime endDate, int topServers, int topProcesses, string? serverGuid);

    Task<List<SelectListItem>> GetServersCrossedThresholdAsync();

    Task<AlertDetailsResult> GetAlertDetailsAsync(string serverGuid, DateTime fromDate, DateTime toDate);

    Task<List<UptimeDetailRow>> GetUptimeDowntimeDetailsAsync(string serverGuid, DateTime fromDate, DateTime toDate);

    Task<AlertCategoryDetailResult> GetAlertCategoryDetailsAsync(string serverGuid, string category, DateTime fromDate, DateTime toDate);

    /// <summary>
    /// Returns a nullable ChartPayload, and diskDriveName may also be null.
    /// </summary>
    Task<ChartPayload?> GetDiskStorageTrendAsync(string serverGuid, string? diskDriveName, DateTime fromDate, DateTime toDate);

    Task<List<ProcessIndividualUsageRow>> GetProcessIndividualUsageAsync(DateTime startDate, DateTime endDate, string serverGuid, string categoryFocused, string? processName);

    Task<List<SelectListItem>> GetServersForServiceConfigAsync();

    Task<List<string>> GetAvailableServiceNamesAsync(string serverGuid, string search);

    Task<List<string>> GetConfiguredServiceNamesAsync(string serverGuid);

    /// <summary>
    /// Add calls return an int and remove calls a bool, for both services and IIS sites.
    /// </summary>
    Task<int> AddConfiguredServiceNamesAsync(string serverGuid, List<string> serviceNames);

    Task<bool> RemoveConfiguredServiceNameAsync(string serverGuid, string serviceName);

    Task<List<string>> GetAvailableIisSiteNamesAsync(string serverGuid);

    Task<List<string>> GetConfiguredIisSiteNamesAsync(string serverGuid);

    Task<int> AddConfiguredIisSiteNamesAsync(string serverGuid, List<string> siteNames);

    Task<bool> RemoveConfiguredIisSiteNameAsync(string serverGuid, string siteName);
}
