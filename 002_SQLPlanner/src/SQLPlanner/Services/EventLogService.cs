/*
 * Reads and maintains the SQL Server tables behind an event-log monitoring page. It covers the
 * list of servers chosen for monitoring, a warning on/off flag in a configuration table, a server
 * drop-down and analytics over stored events. Each public method opens and disposes its own
 * connection, and GetEventLogAnalyticsAsync runs four queries in turn on one connection. Filtered
 * queries are built by WithSourceFilter, which expands a marker into an IN list. AddFilterParams
 * then binds values, including the @src placeholders, and it must run after the text is final
 * because it inspects the command text. Grouped counts are shaped by BuildChart, and the SafeGet
 * helpers turn null or unreadable columns into defaults.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using System.Data;

namespace SQLPlanner.Services;

public class EventLogService : IEventLogService
{
    /// <summary>
    /// Fixed at construction, so every query in the service targets the same database.
    /// </summary>
    private readonly string _connectionString;
    private readonly Microsoft.Extensions.Logging.ILogger<EventLogService> _logger;

    // Caps how many event sources one query may name.
    private const int MaxSourceFilter = 500;

    public EventLogService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<EventLogService> logger)
    {
        // A missing connection string fails when the service is constructed, not at its first
        // query.
        _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _logger = logger;
    }

    public async Task<List<EventLogServerRow>> GetServersWithSelectionFlagAsync(string search = "")
    {
        // A null, empty or whitespace search adds no WHERE clause, so every row of the view is
        // returned.
        var searchFilter = string.IsNullOrWhiteSpace(search)
            ? ""
            : " WHERE M.Name LIKE @SearchText OR M.DNSHostName LIKE @SearchText";

        var rows = new List<EventLogServerRow>();
        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand(
            "SELECT M.ServerGuid, M.Name, M.DNSHostName, M.IPAddress, IsSelected FROM [vw_select_server_to_monitor_event_log] M WITH (NOLOCK)"
            + searchFilter + " ORDER BY M.Name", cn);
        // This condition must match the one that appended the WHERE clause, or the text would name
        // @SearchText without the parameter being bound. A search of " web " becomes "%web%", and
        // any % or _ typed by the user acts as a LIKE wildcard.
        if (!string.IsNullOrWhiteSpace(search))
            cmd.Parameters.AddWithValue("@SearchText", "%" + search.Trim() + "%");
        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // IsSelected comes from the view; a NULL or unreadable value is read as false by
            // SafeGetBool.
            rows.Add(new EventLogServerRow
            {
                ServerGuid = SafeGetString(reader, "ServerGuid"),
                Name = SafeGetString(reader, "Name"),
                DnsHostName = SafeGetString(reader, "DNSHostName"),
                IpAddress = SafeGetString(reader, "IPAddress"),
                IsSelected = SafeGetBool(reader, "IsSelected")
            });
        }
        return rows;
    }

    /// <summary>
    /// Adding is idempotent: if the ServerGuid already has a row, nothing changes. A new row starts
    /// with LevelToMonitor '1,2,3,4,5' and IsActive 1.
    /// </summary>
    public async Task AddServerToSelectionAsync(string serverGuid, string serverName, string dnsHostName, string ipAddress)
    {
        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand(@"
            IF NOT EXISTS (SELECT 1 FROM SelectedServers_ToMonitor_EventLog WITH (NOLOCK) WHERE ServerGuid = @ServerGuid)
            BEGIN
                INSERT INTO SelectedServers_ToMonitor_EventLog (ServerGuid, ServerName, DNSHostName, IPAddress, LevelToMonitor, IsActive)
                VALUES (@ServerGuid, @ServerName, @DNSHostName, @IPAddress, '1,2,3,4,5', 1)
            END", cn);
        // A C# null is mapped to DBNull so the parameter is still sent, as SQL NULL.
        cmd.Parameters.AddWithValue("@ServerGuid", serverGuid ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ServerName", serverName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@DNSHostName", dnsHostName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@IPAddress", ipAddress ?? (object)DBNull.Value);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes every row with that ServerGuid; a guid with no row affects nothing and raises no
    /// error.
    /// </summary>
    public async Task RemoveServerFromSelectionAsync(string serverGuid)
    {
        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand(
            "DELETE FROM SelectedServers_ToMonitor_EventLog WHERE ServerGuid = @ServerGuid", cn);
        cmd.Parameters.AddWithValue("@ServerGuid", serverGuid ?? (object)DBNull.Value);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Any failure, such as an unreachable database, is logged and read as disabled, so callers
    /// never see an exception from this read.
    /// </summary>
    public async Task<bool> GetWarningCategoryEnabledAsync()
    {
        try
        {
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                "SELECT [Keys] FROM ApplicationConfiguration WITH (NOLOCK) WHERE ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'", cn);
            await cn.OpenAsync();
            var raw = await cmd.ExecuteScalarAsync();
            // A missing row or a NULL value counts as "0". The value is trimmed first, so " 1 "
            // becomes "1" and returns true; anything else returns false.
            var val = raw == null || raw == DBNull.Value ? "0" : raw.ToString()!.Trim();
            return val == "1";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading OS_SERVER_EVENT_LOG_WARNING_INFO config.");
            return false;
        }
    }

    /// <summary>
    /// Only updates an existing row; if the configuration row is absent nothing is written and
    /// GetWarningCategoryEnabledAsync keeps returning false.
    /// </summary>
    public async Task SetWarningCategoryEnabledAsync(bool enabled)
    {
        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand(
            "UPDATE ApplicationConfiguration SET [Keys] = @Keys WHERE ParameterDetails = 'OS_SERVER_EVENT_LOG_WARNING_INFO'", cn);
        cmd.Parameters.AddWithValue("@Keys", enabled ? "1" : "0");
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// UNION removes duplicate rows. The second tier groups by ComputerName with MIN(ServerGuid),
    /// so a computer name seen under several guids appears once. If ServerName or DNSHostName is
    /// NULL, the concatenated label is NULL under the default NULL-concatenation setting and
    /// arrives as an empty text.
    /// </summary>
    public async Task<List<SelectListItem>> GetActiveEventLogServersAsync()
    {
        // Two tiers: active selection-list members first, then every other
        // server with stored event-log rows, labeled "not in event-log
        // monitoring list". Value = ServerGuid, DNS host goes in the text.
        const string activeServersSql = @"
            SELECT ServerGuid, ServerName FROM (
                SELECT ServerGuid, ServerName + ' (' + DNSHostName + ')' AS ServerName, 0 AS SortOrder
                FROM SelectedServers_ToMonitor_EventLog WITH (NOLOCK)
                WHERE IsActive = 1
                UNION
                SELECT MIN(CAST(E.ServerGuid AS nvarchar(50))) AS ServerGuid,
                       E.ComputerName + ' (not in event-log monitoring list)' AS ServerName, 1 AS SortOrder
                FROM EventLogMonitoring E WITH (NOLOCK)
                WHERE NOT EXISTS (SELECT 1 FROM SelectedServers_ToMonitor_EventLog S WITH (NOLOCK)
                                  WHERE S.ServerGuid = E.ServerGuid AND S.IsActive = 1)
                GROUP BY E.ComputerName
            ) x ORDER BY SortOrder, ServerName";

        var list = new List<SelectListItem>();
        await using var cn = new SqlConnection(_connectionString);
        // 900 seconds, the same long timeout the analytics queries use.
        await using var cmd = new SqlCommand(activeServersSql, cn) { CommandTimeout = 900 };
        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // SelectListItem takes the display text first and the value second.
            list.Add(new SelectListItem(
                SafeGetString(reader, "ServerName"),
                SafeGetString(reader, "ServerGuid")));
        }
        return list;
    }

    /// <summary>
    /// The four commands share one open connection, and each reader is disposed at the end of its
    /// using block. A connection without multiple active result sets allows only one open reader at
    /// a time, so this order is required.
    /// </summary>
    public async Task<EventLogAnalyticsResult> GetEventLogAnalyticsAsync(EventLogFilter filter)
    {
        var result = new EventLogAnalyticsResult();
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();

        // 1) the event rows (capped so the UI stays responsive).
        await using (var cmd = new SqlCommand(WithSourceFilter(filter,
@"
            SELECT TOP 5000 E.ServerGuid, EventLogSource, EventType, EventSource, Message, ComputerName, TimeGenerated
            FROM EventLogMonitoring E WITH (NOLOCK)
            -- No join to SelectedServers_ToMonitor_EventLog: a server removed from that list still
            -- has stored events, and the charts count them. Joining made the grid show fewer servers
            -- than the charts, so drilling into such a bar opened an empty grid.
            WHERE 1 = 1
                AND (@ServerGuid IS NULL OR E.ServerGuid LIKE @ServerGuidLike)
                AND (@EventSource IS NULL OR EventSource LIKE @EventSourceLike)
                /*SOURCES*/
                AND (@Message IS NULL OR Message LIKE @MessageLike)
                AND (@EventType IS NULL OR EventType = @EventType)
                AND (@FromDate IS NULL OR TimeGenerated >= @FromDate)
                AND (@ToDate IS NULL OR TimeGenerated <= @ToDate)
                -- drill-down to one hour (grid only; the charts stay on the full range)
                AND (@HourStart IS NULL OR (TimeGenerated >= @HourStart AND TimeGenerated < DATEADD(hour, 1, @HourStart)))
            ORDER BY TimeGenerated DESC"), cn) { CommandTimeout = 900 })
        {
            // Runs after WithSourceFilter has produced the final text, so the @src placeholders it
            // added get bound.
            AddFilterParams(cmd, filter);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL TimeGenerated becomes DateTime.MinValue because the row model needs a
                // non-null time.
                result.Rows.Add(new EventLogEntryRow
                {
                    ServerGuid = SafeGetString(reader, "ServerGuid"),
                    EventLogSource = SafeGetString(reader, "EventLogSource"),
                    EventType = SafeGetString(reader, "EventType"),
                    EventSource = SafeGetString(reader, "EventSource"),
                    Message = SafeGetString(reader, "Message"),
                    ComputerName = SafeGetString(reader, "ComputerName"),
                    TimeGenerated = SafeGetDateTime(reader, "TimeGenerated") ?? DateTime.MinValue
                });
            }
        }

        // 2) hourly x EventType
        var hourly = new List<(string hour, string type, int cnt)>();
        // DATEADD(hour, DATEDIFF(hour, 0, t), 0) truncates each time to its hour, so 14:37:12
        // counts in the 14:00 bucket. @HourStart is bound but not used here, so the chart keeps
        // the full date range.
        await using (var cmd = new SqlCommand(WithSourceFilter(filter,
@"
            SELECT DATEADD(hour, DATEDIFF(hour, 0, E.TimeGenerated), 0) AS TimeGenerated, EventType, COUNT(*) _cnt
            FROM EventLogMonitoring E WITH (NOLOCK)
            -- Same scope as the grid: every server with stored events (see the grid query).
            WHERE 1 = 1
                AND (@ServerGuid IS NULL OR E.ServerGuid LIKE @ServerGuidLike)
                AND (@EventSource IS NULL OR EventSource LIKE @EventSourceLike)
                /*SOURCES*/
                AND (@Message IS NULL OR Message LIKE @MessageLike)
                AND (@EventType IS NULL OR EventType = @EventType)
                AND (@FromDate IS NULL OR TimeGenerated >= @FromDate)
                AND (@ToDate IS NULL OR TimeGenerated <= @ToDate)
            GROUP BY DATEADD(hour, DATEDIFF(hour, 0, E.TimeGenerated), 0), EventType"), cn) { CommandTimeout = 900 })
        {
            AddFilterParams(cmd, filter);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The "yyyy-MM-dd HH:00" label sorts as text in time order, which the OrderBy
                // below relies on. Rows whose hour is NULL or unreadable are dropped.
                var hour = SafeGetDateTime(reader, "TimeGenerated");
                if (hour.HasValue)
                    hourly.Add((hour.Value.ToString("yyyy-MM-dd HH:00"), SafeGetString(reader, "EventType"), SafeGetInt(reader, "_cnt")));
            }
        }
        // Labels are the distinct hours in order, each bar group gets fill opacity 0.3 and border
        // width 2, and hours with no events are not added.
        result.HourlyChart = BuildChart(hourly,
            hourly.Select(h => h.hour).Distinct().OrderBy(h => h).ToList(), 0.3, 2);

        // 3) per-server x EventType, with a name -> guid map for drill-down.
        var perServer = new List<(string server, string type, int cnt)>();
        var serverGuidByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TOP 50 limits ComputerName × EventType groups, not servers, so the chart can show fewer
        // than 50 servers. MIN picks one guid per name for the drill-down map.
        await using (var cmd = new SqlCommand(WithSourceFilter(filter,
@"
            SELECT TOP 50 ComputerName, MIN(CAST(E.ServerGuid AS nvarchar(100))) AS ServerGuid, EventType, COUNT(*) _cnt
            FROM EventLogMonitoring E WITH (NOLOCK)
            -- Same scope as the grid (see the grid query).
            WHERE 1 = 1
                AND (@ServerGuid IS NULL OR E.ServerGuid LIKE @ServerGuidLike)
                AND (@EventSource IS NULL OR EventSource LIKE @EventSourceLike)
                /*SOURCES*/
                AND (@Message IS NULL OR Message LIKE @MessageLike)
                AND (@EventType IS NULL OR EventType = @EventType)
                AND (@FromDate IS NULL OR TimeGenerated >= @FromDate)
                AND (@ToDate IS NULL OR TimeGenerated <= @ToDate)
            GROUP BY ComputerName, EventType ORDER BY _cnt DESC"), cn) { CommandTimeout = 900 })
        {
            AddFilterParams(cmd, filter);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = SafeGetString(reader, "ComputerName");
                perServer.Add((name, SafeGetString(reader, "EventType"), SafeGetInt(reader, "_cnt")));
                var guid = SafeGetString(reader, "ServerGuid");
                // Only non-empty names and guids are mapped. Keys ignore case, and a later row for
                // the same name overwrites the earlier guid.
                if (name.Length > 0 && guid.Length > 0)
                    serverGuidByName[name] = guid;
            }
        }
        // Servers are ordered by their total across all event types. For example, A with Error 5
        // and Warning 3 (8) comes before B with Error 7 (7). Equal totals keep their first-seen
        // order, because OrderByDescending is stable.
        var order = perServer
            .GroupBy(x => x.server)
            .Select(g => (name: g.Key, total: g.Sum(x => x.cnt)))
            .OrderByDescending(x => x.total)
            .Select(x => x.name)
            .ToList();
        // The projection only renames the tuple fields to the shape BuildChart takes; opacity 0.6
        // and border 1 style these bars.
        result.ServerChart = BuildChart(
            perServer.Select(p => (p.server, p.type, p.cnt)).ToList(), order, 0.6, 1);
        // Mode and ServerMap let the client turn a clicked server bar into a ServerGuid filter.
        result.ServerChart.Mode = "servers";
        result.ServerChart.ServerMap = serverGuidByName;

        // 4) Distinct EventSource list for the filter popup, counted over
        //    every filter except the EventSource filter itself.
        await using (var cmd = new SqlCommand(
@"
            SELECT EventSource, COUNT(*) _cnt
            FROM EventLogMonitoring E WITH (NOLOCK)
            WHERE 1 = 1
                AND (@ServerGuid IS NULL OR E.ServerGuid LIKE @ServerGuidLike)
                AND (@Message IS NULL OR Message LIKE @MessageLike)
                AND (@EventType IS NULL OR EventType = @EventType)
                AND (@FromDate IS NULL OR TimeGenerated >= @FromDate)
                AND (@ToDate IS NULL OR TimeGenerated <= @ToDate)
            GROUP BY EventSource
            ORDER BY EventSource", cn) { CommandTimeout = 900 })
        {
            AddFilterParams(cmd, filter);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = SafeGetString(reader, "EventSource");
                // Blank source names are skipped so the popup offers no empty choice.
                if (name.Length == 0) continue;
                result.Sources.Add(new EventSourceOption
                {
                    Name = name,
                    Count = SafeGetInt(reader, "_cnt")
                });
            }
        }

        return result;
    }

    // --- helpers ------------------------------------------------------

    private static List<string> SelectedSources(EventLogFilter filter) =>
        (filter.EventSources ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxSourceFilter)              // server-side guard
            .ToList();

    // Replaces /*SOURCES*/ with one @src{i} placeholder per selected source;
    // an empty list removes the marker.
    private static string WithSourceFilter(EventLogFilter filter, string sql)
    {
        // SelectedSources drops blank entries, keeps the first of any names that differ only by
        // case, and stops at 500. Its result is the same here and in AddFilterParams, so
        // placeholder indexes line up with bound values.
        var sources = SelectedSources(filter);
        // For sources ["App", "Sys"] this yields "AND EventSource IN (@src0, @src1)"; an empty
        // list yields "" and removes the marker.
        var clause = sources.Count == 0
            ? ""
            : $"AND EventSource IN ({string.Join(", ", sources.Select((_, i) => "@src" + i).ToArray())})";
        return sql.Replace("/*SOURCES*/", clause);
    }

    private static void AddFilterParams(SqlCommand cmd, EventLogFilter filter)
    {
        cmd.Parameters.AddWithValue("@ServerGuid", filter.ServerGuid ?? (object)DBNull.Value);
        // Each text filter gets a contains-pattern: "ab" becomes "%ab%". The plain parameter stays
        // beside it only for the IS NULL test that switches the filter off.
        cmd.Parameters.AddWithValue("@ServerGuidLike", string.IsNullOrEmpty(filter.ServerGuid) ? DBNull.Value : (object)$"%{filter.ServerGuid}%");
        cmd.Parameters.AddWithValue("@EventSource", filter.EventSource ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@EventSourceLike", string.IsNullOrEmpty(filter.EventSource) ? DBNull.Value : (object)$"%{filter.EventSource}%");
        cmd.Parameters.AddWithValue("@Message", filter.Message ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@MessageLike", string.IsNullOrEmpty(filter.Message) ? DBNull.Value : (object)$"%{filter.Message}%");
        cmd.Parameters.AddWithValue("@EventType", filter.EventType ?? (object)DBNull.Value);
        // Typed DateTime parameters: unambiguous whatever SET LANGUAGE the session has.
        cmd.Parameters.Add("@FromDate", SqlDbType.DateTime).Value =
            filter.FromDate.HasValue ? (object)filter.FromDate.Value.Date : DBNull.Value;
        // A ToDate on day D becomes D 23:59:59.997. That is the last value a SQL datetime holds
        // that day, since datetime stores time in steps of 1/300 second, so the whole end day is
        // included.
        cmd.Parameters.Add("@ToDate", SqlDbType.DateTime).Value =
            filter.ToDate.HasValue ? (object)filter.ToDate.Value.Date.AddDays(1).AddMilliseconds(-3) : DBNull.Value;
        // Always present: queries that do not declare @HourStart just ignore it.
        cmd.Parameters.AddWithValue("@HourStart", (object?)filter.HourStart ?? DBNull.Value);

        // @src0 appears only when WithSourceFilter inserted an IN list, so commands without one
        // get no source parameters.
        if (cmd.CommandText.Contains("@src0"))
        {
            var sources = SelectedSources(filter);
            for (int i = 0; i < sources.Count; i++)
                cmd.Parameters.Add("@src" + i, SqlDbType.NVarChar, 256).Value = sources[i];
        }

    }

    /// <summary>
    /// Builds one dataset per event type, with one value per label equal to the summed counts for
    /// that label and type. The grouped rows [(10:00, Error, 3), (11:00, Warning, 2)] with labels
    /// [10:00, 11:00] give Error [3, 0] and Warning [0, 2].
    /// </summary>
    private static ChartPayload BuildChart(
        List<(string label, string type, int cnt)> grouped,
        List<string> labels,
        double fillOpacity,
        int borderWidth)
    {
        var types = grouped.Select(g => g.type)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct()
            .OrderBy(t =>
            {
                // Known types sort in the order Error, Warning, Information, Critical. Any other
                // type gets 99, so it sorts after them in first-seen order.
                var idx = Array.IndexOf(new[] { "Error", "Warning", "Information", "Critical" }, t);
                return idx < 0 ? 99 : idx;
            })
            .ToList();
        var datasets = new List<ChartDataset>();
        foreach (var t in types)
        {
            var data = labels
                .Select(l => (double)grouped.Where(g => g.label == l && g.type == t).Sum(g => g.cnt))
                .ToArray();
            // A type whose values are all zero for these labels gets no dataset, keeping empty
            // series out of the legend.
            if (data.Any(v => v > 0))
            {
                datasets.Add(new ChartDataset
                {
                    Label = t,
                    Data = data,
                    BackgroundColor = BgColor(t, fillOpacity),
                    BorderColor = BgColor(t, 1.0),
                    BorderWidth = borderWidth
                });
            }
        }
        return new ChartPayload { Labels = labels, Datasets = datasets };
    }

    /// <summary>
    /// Fill uses the caller's opacity and the border uses 1.0, so both share a hue. Unknown event
    /// types fall back to the grey entry.
    /// </summary>
    private static string BgColor(string eventType, double opacity) => eventType switch
    {
        "Error" => $"rgba(217, 83, 79, {opacity})",
        "Warning" => $"rgba(240, 173, 78, {opacity})",
        "Information" => $"rgba(91, 192, 222, {opacity})",
        "Critical" => $"rgba(155, 89, 182, {opacity})",
        _ => $"rgba(149, 165, 166, {opacity})"
    };

    /// <summary>
    /// Returns 0 for a NULL, a missing column or a value that cannot convert to int.
    /// </summary>
    private static int SafeGetInt(SqlDataReader reader, string columnName)
    {
        try
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns null for a NULL, a missing column or a value that cannot convert to a DateTime;
    /// callers decide the fallback.
    /// </summary>
    private static DateTime? SafeGetDateTime(SqlDataReader reader, string columnName)
    {
        try
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal));
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns "" rather than null, so callers can test Length without a null check.
    /// </summary>
    private static string SafeGetString(SqlDataReader reader, string columnName)
    {
        try
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.GetValue(ordinal)) ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns false for a NULL, a missing column or a value that cannot convert to a boolean.
    /// </summary>
    private static bool SafeGetBool(SqlDataReader reader, string columnName)
    {
        try
        {
            var ordinal = reader.GetOrdinal(columnName);
            return !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal));
        }
        catch { return false; }
    }
}
