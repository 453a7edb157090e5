/*
 * Declares wait analysis loading for one server and time frame. Paging defaults to page 0 with 20
 * rows. Exclusion, drill-down and database filters are optional.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IWaitAnalysisService
{
    Task<List<ServerItem>> GetServersAsync();
    Task<bool> IsRegisteredAsync();
    Task<int> GetMonitoredServerUsageCountAsync();
    Task<WaitAnalysisDataResponse> LoadDataAsync(long serverId, string timeFrame, int page = 0, int pageSize = 20, string? excluded = null, int? drillIndex = null, string? drillState = null, IList<string>? databases = null);
}
