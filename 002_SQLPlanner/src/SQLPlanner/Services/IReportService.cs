/*
 * Declares the asynchronous reporting contract, covering disk and database space, AlwaysOn,
 * alerts, backups, storage, server estate, size trends, agent jobs, KPI trends and AlwaysOn
 * historical errors. Most calls take a string job id or user id. Some also take a day count or
 * start and end dates as strings. Results come back as row lists, dropdown items or response
 * objects. Server list calls return ServerDropdownItem lists and accept an optional site id. The
 * KPI trend call takes DateTime bounds rather than strings.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IReportService
{
    Task<List<ReportDiskSpaceRow>> GetDiskSpaceReportAsync(string userId);
    Task<List<DbSpaceReportRow>> GetDbSpaceReportAsync();
    Task<List<AlwaysOnReplicaRow>> GetAlwaysOnDashboardAsync();
    Task<List<AlwaysOnDbRow>> GetAlwaysOnDbDetailAsync(string jobId, string replicaServerName, string roleDesc);
    Task<List<ServerDropdownItem>> GetAlertServerListAsync(string userId, string? siteId = null);
    /// <summary>
    /// Takes a day count alongside optional startDate and endDate strings, both of which default to
    /// null.
    /// </summary>
    Task<List<AlertNotificationRow>> GetAlertNotificationsAsync(string jobId, int days, string userId, string? startDate = null, string? endDate = null);
    Task<SpecificAlertResponse> GetSpecificAlertDetailsAsync(string jobId, string userId, string? alertCategoryName, int days, string? startDate = null, string? endDate = null);
    Task<List<ServerDropdownItem>> GetBackupServerListAsync(string userId, string? siteId = null);
    Task<List<DbNameItem>> GetBackupDbNamesAsync(string jobId);
    /// <summary>
    /// userId defaults to an empty string rather than null, so omitting it passes an empty value.
    /// </summary>
    Task<List<BackupHistoryRow>> GetBackupHistoryAsync(string jobId, string dbNames, string userId = "");
    /// <summary>
    /// backupType defaults to the string ALL when the caller does not give one.
    /// </summary>
    Task<List<BackupLocationDetailRow>> GetBackupLocationDetailsAsync(string jobId, string databaseName, string backupType = "ALL");
    Task<List<ServerDropdownItem>> GetStorageServerListAsync(string userId);
    Task<List<DbNameItem>> GetStorageDbNamesAsync(string jobId);
    Task<List<DriveNameItem>> GetStorageDriveNamesAsync(string jobId);
    Task<List<ServerEstateRow>> GetServerEstateAsync(string userId);
    Task<ServerEstateDetailDto?> GetServerEstateDetailAsync(string jobId, string userId);
    /// <summary>
    /// Returns the export content as raw bytes paired with the file name to save it under.
    /// </summary>
    Task<(byte[] Bytes, string FileName)> BuildServerEstateExportAsync(string userId);
    /// <summary>
    /// Every filter after jobId is a nullable string, the day count included.
    /// </summary>
    Task<List<DbSizeTrendRow>> GetDbSizeTrendAsync(string jobId, string? days, string? startDate, string? endDate, string? dbNames);
    /// <summary>
    /// Takes the same job, day and date filters as GetDbSizeTrendAsync but no database names, and
    /// returns a single count.
    /// </summary>
    Task<int> GetDbTrendDatabaseCountAsync(string jobId, string? days, string? startDate, string? endDate);
    Task<List<DiskDriveSnapshotRow>> GetDiskSnapshotAsync(string jobId, string? driveName);
    Task<List<DiskGrowthTrendRow>> GetDiskGrowthTrendAsync(string jobId, string? days, string? startDate, string? endDate, string? driveName);
    Task<List<OverallDbSizeRow>> GetOverallDbSizeAsync(string jobId, string dbNames = "1=1 and ");
    Task<List<DbHealthTableSpaceRow>> GetDbTableSpaceTrendAsync(string jobId, string dbName, string days, string? startDate = null, string? endDate = null);
    Task<List<DbHealthOverallRow>> GetDbSpaceOverallAsync(string jobId, string dbName);
    Task<List<DbHealthTableSpaceRow>> GetDbTableSpaceOverallAsync(string jobId, string dbName);
    Task<List<ServerDropdownItem>> GetAgentJobServerListAsync(string userId, string? siteId = null);
    /// <summary>
    /// jobId is nullable here, unlike most job-keyed calls in this interface.
    /// </summary>
    Task<List<DropdownItem>> GetAgentJobNamesAsync(string? jobId);
    Task<List<DropdownItem>> GetAgentJobRunStatusAsync(string? jobId);
    /// <summary>
    /// Agent job ids and run outcomes each arrive as one string, and the date bounds are
    /// non-nullable strings.
    /// </summary>
    Task<AgentJobReportResponse> GetAgentJobDetailsAsync(string jobId, string agentJobIds, string lastRunOutcomes, int days, string startDate, string endDate);

    /// <summary>
    /// Synchronous, unlike the rest, and returns read-only key and label pairs; GetKpiTrendAsync
    /// takes a metric key as a string.
    /// </summary>
    IReadOnlyList<(string Key, string Label)> GetKpiMetricCatalog();
    Task<ChartPayload> GetKpiTrendAsync(string jobId, string metricKey, DateTime fromDate, DateTime toDate);
    Task<AlwaysOnHistoricalErrorFilterData> GetAlwaysOnHistoricalErrorFiltersAsync();
    /// <summary>
    /// Every filter is a nullable string, including days and the date bounds.
    /// </summary>
    Task<AlwaysOnHistoricalErrorResponse> GetAlwaysOnHistoricalErrorsAsync(string? serverName, string? agName, string? replicaServer, string? roleDesc, string? days, string? startDate, string? endDate);
}
