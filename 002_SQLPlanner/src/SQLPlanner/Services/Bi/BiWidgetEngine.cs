using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Runs one widget query: result cache first, then the connection, the report's parameter
/// binding and the provider executor. The run is registered under its run id so a stop
/// request can cancel it.
/// </summary>
public class BiWidgetEngine
{
    private readonly BiConnectionService _connections;
    private readonly BiParamStore _params;
    private readonly BiSqlExecutor _executor;
    private readonly BiCache _cache;
    private readonly BiRuns _runs;
    private readonly BiConfig _config;

    public BiWidgetEngine(BiConnectionService connections, BiParamStore paramStore, BiSqlExecutor executor,
        BiCache cache, BiRuns runs, BiConfig config)
    {
        _connections = connections;
        _params = paramStore;
        _executor = executor;
        _cache = cache;
        _runs = runs;
        _config = config;
    }

    /// <summary>
    /// Never throws: every failure comes back in ErrorMessage. forceLive skips reading the cache
    /// but still stores the fresh result.
    /// </summary>
    public async Task<BiExecResult> RunWidgetAsync(long connectionId, string? sql, int dashboardId,
        IDictionary<string, string>? paramValues, int limit, bool forceLive = false, string? runId = null)
    {
        // The key uses the effective limit, so 0 and the default share one entry, and the raw
        // values, so the same request hits before any binding work.
        int effLimit = limit <= 0 ? _config.DefaultRowLimit : limit;
        var key = BiCache.BuildKey(connectionId, sql, effLimit,
            paramValues?.ToDictionary(kv => kv.Key, kv => (object?)kv.Value));
        if (!forceLive && _cache.TryGet(key, out var hit) && hit != null)
        {
            // A copy flagged FromCache; AsOfMs stays the time the rows were read.
            return new BiExecResult
            {
                Columns = hit.Columns,
                Rows = hit.Rows,
                ErrorMessage = hit.ErrorMessage,
                Truncated = hit.Truncated,
                RowCap = hit.RowCap,
                Notice = hit.Notice,
                FromCache = true,
                AsOfMs = hit.AsOfMs,
            };
        }

        BiExecResult res;
        using var cts = _runs.Register(runId ?? "");
        try
        {
            if (string.IsNullOrWhiteSpace(sql))
                return new BiExecResult { ErrorMessage = "This widget has no SQL query yet." };
            if (connectionId == 0)
                return new BiExecResult { ErrorMessage = "Pick a connection (data source) for this widget first." };
            var conn = await _connections.GetAsync(connectionId, includePassword: true);
            if (conn == null)
                return new BiExecResult { ErrorMessage = "That connection no longer exists." };

            var bound = await _params.BindAsync(dashboardId, sql, paramValues);
            res = await _executor.ExecuteAsync(conn, bound.Sql, bound.Parameters, effLimit, cts.Token);
        }
        catch (Exception ex)
        {
            // A parameter the report does not define, a bad value, or the repository itself.
            return new BiExecResult { ErrorMessage = ex.Message };
        }
        finally
        {
            _runs.Done(runId ?? "");
        }

        res.FromCache = false;
        res.AsOfMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await _cache.PutAsync(key, res);
        return res;
    }
}
