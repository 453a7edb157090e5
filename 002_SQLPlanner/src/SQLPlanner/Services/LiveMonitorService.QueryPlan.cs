using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// The interface entry for the plan analysis; AnalyzePlanAsync does the work. The SQL handle
    /// goes in as its sqlHash argument.
    /// </summary>
    public Task<LiveQueryPlanAnalysisResult> GetQueryPlanAndAnalysisAsync(
        long serverId, string? queryHash, string? queryText, string? databaseName, string? planHandle, string? sqlHandle,
        int? stmtStart = null, int? stmtEnd = null)
    {
        return AnalyzePlanAsync(serverId, planHandle, stmtStart, stmtEnd, queryText, sqlHandle, databaseName, queryHash);
    }
}
