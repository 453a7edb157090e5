/*
 * Declares asynchronous health reports for one monitored server. Each is keyed by a string job id,
 * and most are bounded by a fromDate and toDate pair of DateTime values. Several calls also take
 * an optional OS type or database name. Error log calls come at three levels: a count, groups, and
 * detail rows for one description group. A separate Azure detail call is keyed by database name
 * and event subtype.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IServerHealthService
{
    Task<List<ExpensiveQueryRow>> GetExpensiveQueriesAsync(string jobId, string sortBy, DateTime fromDate, DateTime toDate);

    Task<DeadlockReportResponse> GetDeadlockReportAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<BlockingReportResponse> GetBlockingReportAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<ServerFilterInfoDto> GetServerFilterInfoAsync(string jobId);

    Task<CpuUsageResponse> GetCpuUsageAsync(string jobId, string? osType, DateTime fromDate, DateTime toDate, string? database);

    Task<RamUsageResponse> GetRamUsageAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<List<SqlCompilationPointDto>> GetSqlCompilationAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<List<PerfCounterPointDto>> GetBufferCacheHitRatioAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<List<PerfCounterPointDto>> GetPageLifeExpectancyAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<ConnectivityResponse> GetConnectivityAsync(string jobId, DateTime fromDate, DateTime toDate);

    Task<SqlErrorLogCountResponse> GetSqlErrorLogCountAsync(string jobId, string? osType, DateTime fromDate, DateTime toDate, string? database);

    /// <summary>
    /// Takes days as well as fromDate and toDate, with isCustomRange passed alongside them.
    /// </summary>
    Task<SqlErrorLogGroupsResponse> GetSqlErrorLogGroupsAsync(string jobId, string? osType, int days, DateTime fromDate, DateTime toDate, bool isCustomRange, string? database);

    Task<List<SqlErrorLogDetailRow>> GetSqlErrorLogDetailAsync(string jobId, int days, DateTime fromDate, DateTime toDate, bool isCustomRange, string descriptionGroup);

    Task<List<AzureErrorLogDetailRow>> GetAzureErrorLogDetailAsync(string jobId, DateTime fromDate, DateTime toDate, string databaseName, string eventSubtypeDesc);

    Task<ServerConfigDto> GetServerConfigAsync(string jobId);

    Task<ExecutedQueriesResponse> GetExecutedQueriesAsync(string jobId, DateTime fromDate, DateTime toDate, string? database);

    /// <summary>
    /// range is required while rangeId is optional and defaults to null.
    /// </summary>
    Task<List<QueryRangeDetailRow>> GetQueryRangeDetailAsync(string jobId, string range, DateTime fromDate, DateTime toDate, string? database, string? rangeId = null);

    Task<IoStatsResponse> GetIoStatsAsync(string jobId, DateTime fromDate, DateTime toDate, string? database);
}
