/*
 * Serves the wait-analysis page from a repository database. LoadDataAsync turns a time-frame code,
 * or a drilled bar, into a UTC window and a bucket resolution, and checks whether minutely rows
 * exist. It then runs the chart, grid, job-annotation and database-list queries at the same time
 * and packs the results into one response. Each query is built as text from per-engine pieces
 * chosen by the server's EngineType: table prefix, wait-type and hash columns, magnitude
 * expression and category CASE. User values travel only as @sid, @start, @end and numbered @ex,
 * @x, @sx and @db parameters. ServerId 0 switches every path to an all-servers overview read from
 * a UNION ALL over whichever ring tables exist, with the existence checks cached on the instance.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using SQLPlanner.Helpers;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Instance state is only the connection string, the logger and the table-existence cache. Every
/// query opens and disposes its own SqlConnection, which is what lets LoadDataAsync run four
/// queries at once without sharing a connection.
/// </summary>
public class WaitAnalysisService : IWaitAnalysisService
{
    /// <summary>
    /// Connection string of the repository database that holds the monitored-server list, the wait
    /// ring tables and their text, stats and plan tables. It is set once in the constructor and
    /// never changes.
    /// </summary>
    private readonly string _repositoryCs;
    private readonly ILogger<WaitAnalysisService> _logger;

    // Color palette per wait category.
    private static readonly Dictionary<string, string> CategoryColors = new(StringComparer.OrdinalIgnoreCase)
    {
        { "CPU", "#e67e22" },
        { "Parallelism", "#f0ad4e" },
        { "Memory", "#9b59b6" },
        { "Disk I/O", "#337ab7" },
        { "Transaction Log", "#5bc0de" },
        { "Buffer Latch", "#16a085" },
        { "Locking / Blocking", "#d9534f" },
        { "Network / Client", "#2ecc71" },
        { "High Availability", "#34495e" },
        { "External / OS", "#95a5a6" },
        { "Other", "#bdc3c7" },
    };

    /// <summary>
    /// Fallback color for a single-server series whose label is not a key in CategoryColors.
    /// ServerColor also returns it for an empty server name.
    /// </summary>
    private const string DefaultColor = "#7f8c8d";
    /// <summary>
    /// Used both inside DbNameExpr's SQL and as the reader fallback, so NULL, empty and
    /// whitespace-only database names all group and display under this one label.
    /// </summary>
    private const string NoDatabaseLabel = "(no database)";
    private const int MaxDatabaseFilter = 1000;

    /// <summary>
    /// Built once when the type initializes. ServerColor indexes it with a name hash modulo its
    /// length, so the length must stay above zero.
    /// </summary>
    private static readonly string[] ServerPalette = BuildServerPalette(256);

    // Bucket granularity of the chart and grid.
    private enum Resolution { FiveMin, Hour, Day }

    // Per-engine wait-ring table layout. `HashCol`/`WaitTypeCol`/`MagnitudeSql` differ per engine
    // so the generic wait SQL can reference the right columns. For SqlServer this maps to the
    // historical TotalWaitTimeMs magnitude. For PG/MySQL/Oracle magnitude is SampleCount*1000
    // (sample counts synthesized to ms so the chart scale reads in ms).
    private sealed class WaitColumns
    {
        /// <summary>
        /// These defaults describe the SQL Server layout, so the bare new WaitColumns() returned by
        /// ColumnsFor's fallback arm targets the sqlp_wta tables.
        /// </summary>
        public string Engine = "SqlServer";
        public string Prefix = "sqlp_wta";
        public string WaitTypeCol = "WaitType";
        public string HashCol = "SqlHash";
        /// <summary>
        /// This is a SQL fragment, not a column name. It is pasted inside SUM(...) and depends on
        /// the wait table carrying the alias w in every query that uses it.
        /// </summary>
        public string MagnitudeSql = "w.TotalWaitTimeMs";
    }

    // Table-existence cache so the all-engines UNION branches that can't apply (no such ring
    // table on this database) silently drop out instead of raising invalid-object errors.
    private readonly ConcurrentDictionary<string, bool> _tableExistsCache = new();

    /// <summary>
    /// Throws InvalidOperationException when the connection string is absent, so no other method
    /// has to handle a null _repositoryCs.
    /// </summary>
    public WaitAnalysisService(
        IConfiguration configuration,
        ILogger<WaitAnalysisService> logger)
    {
        _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured. Please set it in appsettings.json.");
        _logger = logger;
    }

    /// <summary>
    /// Returns the active monitored servers sorted by friendly name, with ServerId turned into text
    /// as the option value.
    /// </summary>
    public async Task<List<ServerItem>> GetServersAsync()
    {
        var servers = new List<ServerItem>();

        await using var cn = new SqlConnection(_repositoryCs);
        await using var cmd = new SqlCommand("SELECT ServerId, FriendlyName FROM dbo.sqlp_wta_Monitored_Servers WHERE IsActive = 1 ORDER BY FriendlyName;", cn);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync())
        {
            // A DBNull column becomes an empty string here, not null, because DBNull.ToString
            // returns an empty string.
            servers.Add(new ServerItem { Value = rdr["ServerId"].ToString()!, Text = rdr["FriendlyName"].ToString()! });
        }

        // "All Servers" overview option first, hard in the code (a 0 sentinel).
        if (servers.Count > 0)
            servers.Insert(0, new ServerItem { Value = "0", Text = "◉ All Servers (overview)" });
        else
            servers.Add(new ServerItem { Value = "0", Text = "(no servers registered)" });

        // The list is never empty. It always holds the value-0 entry, either ahead of the servers
        // or alone as the placeholder.
        return servers;
    }

    /// <summary>
    /// Reports true only when the stored val trims to YES, in any letter case. A missing row gives
    /// a null scalar, and the null-propagating chain then ends in false.
    /// </summary>
    public async Task<bool> IsRegisteredAsync()
    {
        try
        {
            await using var conn = new SqlConnection(_repositoryCs);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(
                "SELECT val FROM ApplicationConfiguration WHERE ParameterDetails = 'IS_SQLPLANNER_REGISTERED'", conn);
            var result = await cmd.ExecuteScalarAsync();
            return result?.ToString()?.Trim().Equals("YES", StringComparison.OrdinalIgnoreCase) ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not check registration status.");
            return true; // Fail-open: don't nag a tenant because of a transient DB issue.
        }
    }

    /// <summary>
    /// Counts distinct host identifiers across active monitored servers and AlertMe server
    /// addresses. UNION, unlike UNION ALL, removes duplicates, so a host listed in both tables
    /// counts once.
    /// </summary>
    public async Task<int> GetMonitoredServerUsageCountAsync()
    {
        await using var conn = new SqlConnection(_repositoryCs);
        await using var cmd = new SqlCommand(
            @"SELECT COUNT(*) FROM (
                SELECT HostName FROM dbo.sqlp_wta_Monitored_Servers WITH (NOLOCK) WHERE IsActive = 1
                UNION
                SELECT ServerAddress AS HostName FROM dbo.AlertMe WITH (NOLOCK)
            ) AS x;", conn);
        await conn.OpenAsync();
        var result = await cmd.ExecuteScalarAsync();
        // COUNT(*) always returns one row. The null and DBNull guard still turns any absent scalar
        // into 0 before conversion.
        return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// Steps run in a fixed order: window and resolution, optional drill-down, filter
    /// normalisation, minutely probe, then the four concurrent queries. The probe must come before
    /// the queries because it can change both the resolution and the table they read.
    /// </summary>
    public async Task<WaitAnalysisDataResponse> LoadDataAsync(
        long serverId, string timeFrame, int page = 0, int pageSize = 20,
        string? excluded = null, int? drillIndex = null, string? drillState = null,
        IList<string>? databases = null)
    {
        // The end instant is taken once, so every query in this call shares the same upper bound.
        var endUtc = DateTime.UtcNow;
        // Maps the time-frame code to a start and a bucket size. An unknown or null code falls to
        // the discard arm, which is a 24-hour window with hourly buckets. Example: 7d gives seven
        // days split into daily buckets.
        var (startUtc, res) = timeFrame switch
        {
            "1h"  => (endUtc.AddHours(-1),  Resolution.FiveMin),
            "24h" => (endUtc.AddHours(-24), Resolution.Hour),
            "3d"  => (endUtc.AddDays(-3),   Resolution.Hour),
            "7d"  => (endUtc.AddDays(-7),   Resolution.Day),
            "15d" => (endUtc.AddDays(-15),  Resolution.Day),
            "30d" => (endUtc.AddDays(-30),  Resolution.Day),
            "60d" => (endUtc.AddDays(-60),  Resolution.Day),
            "90d" => (endUtc.AddDays(-90),  Resolution.Day),
            _     => (endUtc.AddHours(-24), Resolution.Hour),
        };

        // Chart-drill: an indexed bar zooms into that bucket with the next finer grid.
        // drillState = bucketStartsJson|<Resolution name>.
        if (drillIndex is int di && drillState is not null)
        {
            // drillState pairs the JSON array of bucket starts from an earlier response's
            // BucketStarts with the resolution name used to build them. A string without a '|'
            // skips the drill and keeps the time-frame window.
            var parts = drillState.Split('|');
            if (parts.Length >= 2)
            {
                // A JSON null deserializes to null and becomes an empty list. No index is then in
                // range, so the window stays unchanged.
                var starts = JsonSerializer.Deserialize<List<string>>(parts[0]) ?? new List<string>();
                // Enum.Parse throws on a name that is not a Resolution member, so an unrecognised
                // state fails the whole call instead of being ignored.
                var baseRes = Enum.Parse<Resolution>(parts[1]);
                // An out-of-range index keeps the time-frame window, but because drillIndex is
                // set, the response is still marked as drilled further down.
                if (di >= 0 && di < starts.Count)
                {
                    // RoundtripKind restores whatever Kind the 'o' string encodes, so the parsed
                    // start matches the bucket value that BuildChartAsync wrote out.
                    startUtc = DateTime.Parse(starts[di], CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                    // Example: drilling an hourly bar that starts at 10:00 gives 10:00 to 11:00
                    // with five-minute buckets. Drilling a daily bar gives that one day with
                    // hourly buckets.
                    endUtc = startUtc.Add(WidthFor(baseRes));
                    res = FinerThan(baseRes);
                }
            }
        }

        // Excluded values are series labels: category names for one server, server friendly names
        // in the overview. The two cases are bound as different parameter families further down.
        var excludedList = ParseExcluded(excluded);
        // The database filter applies to the chart and grid only. LoadDatabasesAsync does not
        // receive it, so the picker keeps offering every database in the window.
        var dbFilter = NormalizeDatabases(databases);

        // Without minutely rows in the range, reads fall back to the hourly table.
        var forceHourly = false;
        // Day grain already reads the hourly table, so the probe only runs for FiveMin and Hour.
        // If the minutely table has no row in the window, every query below reads the hourly table
        // instead.
        if (res != Resolution.Day && !await MinutelyHasDataAsync(serverId, startUtc, endUtc))
        {
            forceHourly = true;
            // Five-minute buckets over hourly rows would leave eleven empty slots per hour, so the
            // grain widens to Hour. An Hour resolution keeps its grain and only switches table.
            if (res == Resolution.FiveMin) res = Resolution.Hour;
        }

        // The server column is shown only for the overview, matching the grid SQL, which returns
        // ServerName only in that case.
        var response = new WaitAnalysisDataResponse
        {
            Page = page,
            PageSize = pageSize,
            ShowServerColumn = serverId == 0
        };

        // All four tasks start before any await, so their queries overlap. This works because each
        // opens its own connection and the only shared mutable state is the concurrent table
        // cache.
        var chartTask = BuildChartAsync(serverId, startUtc, endUtc, res, forceHourly, excludedList, dbFilter);
        var gridTask = BuildGridAsync(serverId, startUtc, endUtc, res, forceHourly, excludedList, dbFilter, page, pageSize);
        var jobsTask = LoadJobAnnotationsAsync(serverId, startUtc, endUtc);
        var dbListTask = LoadDatabasesAsync(serverId, startUtc, endUtc, res, forceHourly, excludedList);

        // Chart, grid and database-list failures come out of WhenAll and leave LoadDataAsync. The
        // annotation loader handles errors from its own query block itself.
        await Task.WhenAll(chartTask, gridTask, jobsTask, dbListTask);

        // These tasks have already completed, so awaiting them again only unwraps their results.
        var (chart, bucketStarts) = await chartTask;
        response.Chart = chart;
        response.BucketStarts = bucketStarts;
        response.GridRows = await gridTask;
        response.JobAnnotations = await jobsTask;
        response.Databases = await dbListTask;

        // TotalGridRows is the number of rows returned.
        response.TotalGridRows = response.GridRows.Count;

        if (drillIndex is not null)
        {
            response.IsDrilled = true;
            // The drill range text is formatted in UTC from the narrowed window, while chart
            // labels use the display zone chosen in BuildChartAsync.
            response.DrillRangeText =
                startUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " – " +
                endUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (UTC)";
        }

        return response;
    }

    /// <summary>
    /// The overview id 0, an unknown id, an empty or NULL EngineType and any query error all give
    /// SqlServer, which selects the default column layout.
    /// </summary>
    private async Task<string> EngineForServerAsync(long serverId)
    {
        if (serverId == 0) return "SqlServer";
        var engine = "SqlServer";
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "SELECT EngineType FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId=@sid;", cn);
            cmd.Parameters.AddWithValue("@sid", serverId);
            await cn.OpenAsync();
            var r = await cmd.ExecuteScalarAsync();
            if (r != null && r != DBNull.Value && !string.IsNullOrEmpty(r.ToString()))
                engine = r.ToString()!;
        }
        catch { engine = "SqlServer"; }
        return engine;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so any engine string other than these three spellings
    /// gets the SQL Server layout and the sqlp_wta tables.
    /// </summary>
    private static WaitColumns ColumnsFor(string engine)
    {
        return engine switch
        {
            "PostgreSQL" => new WaitColumns
            {
                Engine = "PostgreSQL",
                Prefix = "sqlp_pgwait",
                WaitTypeCol = "WaitEventType",
                HashCol = "QueryHash",
                MagnitudeSql = "(w.SampleCount * 1000)",
            },
            "MySQL" => new WaitColumns
            {
                Engine = "MySQL",
                Prefix = "sqlp_mywait",
                WaitTypeCol = "WaitEventType",
                HashCol = "QueryHash",
                MagnitudeSql = "(w.SampleCount * 1000)",
            },
            "Oracle" => new WaitColumns
            {
                Engine = "Oracle",
                Prefix = "sqlp_orwait",
                WaitTypeCol = "WaitEventType",
                HashCol = "QueryHash",
                MagnitudeSql = "(w.SampleCount * 1000)",
            },
            _ => new WaitColumns(),
        };
    }

    /// <summary>
    /// Returns the hourly table for Day grain or when forced, and the minutely table otherwise.
    /// Example: prefix sqlp_pgwait at Hour grain without forcing gives
    /// dbo.sqlp_pgwait_Minutely_Waits.
    /// </summary>
    private static string TableFor(Resolution res, WaitColumns c, bool forceHourly)
    {
        var suffix = (res == Resolution.Day || forceHourly) ? "_Hourly_Waits" : "_Minutely_Waits";
        return $"dbo.{c.Prefix}{suffix}";
    }

    /// <summary>
    /// Floors IntervalUtc to its bucket start: count whole units from SQL Server's date 0, then add
    /// them back. Example: at FiveMin, 10:37 gives 637 minutes into the day, 637/5*5 = 635, which
    /// is 10:35. Callers rewrite IntervalUtc to w.IntervalUtc before use.
    /// </summary>
    private static string BucketExprFor(Resolution res) => res switch
    {
        Resolution.FiveMin => "DATEADD(MINUTE,(DATEDIFF(MINUTE,0,IntervalUtc)/5)*5,0)",
        Resolution.Day     => "DATEADD(DAY,DATEDIFF(DAY,0,IntervalUtc),0)",
        _                  => "DATEADD(HOUR,DATEDIFF(HOUR,0,IntervalUtc),0)",
    };

    /// <summary>
    /// The Hour format includes month and day because an Hour window can span up to three days, or
    /// more when a wider frame is forced to Hour.
    /// </summary>
    private static string LabelFormatFor(Resolution res) => res switch
    {
        Resolution.FiveMin => "HH:mm",
        Resolution.Day     => "MM/dd",
        _                  => "MM/dd HH:00",
    };

    /// <summary>
    /// The width of one bucket. LoadDataAsync adds it to a drilled bucket's start to get the new
    /// end, so it must match the flooring in BucketExprFor.
    /// </summary>
    private static TimeSpan WidthFor(Resolution res) => res switch
    {
        Resolution.FiveMin => TimeSpan.FromMinutes(5),
        Resolution.Day     => TimeSpan.FromDays(1),
        _                  => TimeSpan.FromHours(1),
    };

    /// <summary>
    /// Day drills to Hour, while both Hour and FiveMin drill to FiveMin. Drilling a five-minute bar
    /// therefore shows a single five-minute bucket.
    /// </summary>
    private static Resolution FinerThan(Resolution res) => res switch
    {
        Resolution.Day  => Resolution.Hour,
        _               => Resolution.FiveMin,
    };

    // ServerId = 0 is the hard-coded "All Servers" overview sentinel.
    private static string ServerPredicate(long serverId, string alias) =>
        serverId != 0 ? (string.IsNullOrEmpty(alias) ? "ServerId" : alias + ".ServerId") + " = @sid" : "1=1";

    /// <summary>
    /// Splits on '|', trims each part and drops blanks. Order and duplicates are kept, and each
    /// entry later becomes one numbered parameter. Example: ' CPU | |Memory' gives CPU and Memory.
    /// </summary>
    private static List<string> ParseExcluded(string? csv)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(csv)) return list;
        foreach (var v in csv.Split('|'))
        {
            var t = v.Trim();
            if (t.Length > 0) list.Add(t);
        }
        return list;
    }

    // One SQL expression: the wait's database name, or the "(no database)" bucket for rows where
    // the collector had no database context.
    private static string DbNameExpr(string alias) =>
        "COALESCE(NULLIF(LTRIM(RTRIM(" + alias + ".DatabaseName)), N''), N'" + NoDatabaseLabel + "')";

    /// <summary>
    /// Trims, drops null or blank names and case-insensitive duplicates, keeping the first
    /// spelling, then stops at MaxDatabaseFilter names. Example: db1, DB1 and a space give only
    /// db1. A null input gives an empty list, which means no filter.
    /// </summary>
    private static List<string> NormalizeDatabases(IList<string>? databases)
    {
        var list = new List<string>();
        if (databases is null) return list;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in databases)
        {
            var t = raw?.Trim();
            if (string.IsNullOrEmpty(t) || !seen.Add(t)) continue;
            list.Add(t);
            if (list.Count >= MaxDatabaseFilter) break;
        }
        return list;
    }

    private static string ExClause(string column, List<string> excluded) =>
        excluded.Count == 0 ? "" : " AND " + column + " NOT IN (" +
            string.Join(",", excluded.Select((_, i) => "@ex" + i)) + ")";

    // Posted-set filter from the toolbar's Choose Database(s) list. Empty = no database
    // restriction. Values parameterize via @dbN (see AddDbParams).
    private static string DbFilterClause(string column, List<string> dbs) =>
        dbs.Count == 0 ? "" : " AND " + column + " IN (" +
            string.Join(",", dbs.Select((_, i) => "@db" + i)) + ")";

    private static void AddDbParams(SqlCommand cmd, List<string> dbs)
    {
        for (var i = 0; i < dbs.Count; i++)
            cmd.Parameters.AddWithValue("@db" + i, dbs[i]);
    }

    // Distinct databases carrying waits in the current window, magnitude-descending - fed to
    // the toolbar's Choose Database(s) control. Respects server filter, category exclusion and
    // the hourly/minutely resolution choice so the list matches what the charts show.
    private async Task<List<WaitDatabaseItem>> LoadDatabasesAsync(
        long serverId, DateTime startUtc, DateTime endUtc, Resolution res, bool forceHourly, List<string> excluded)
    {
        string sql;
        string catExpr;

        // In the overview, DbName arrives already normalised from the union source, and exclusions
        // compare server friendly names through the join. For one server, the normalising
        // expression and the category CASE are inlined, so GROUP BY and ORDER BY repeat the same
        // expression text.
        if (serverId == 0)
        {
            var sourceSql = await AllEnginesWaitSourceAsync(res, forceHourly);
            catExpr = "ms.FriendlyName";   // Overview exclusions are server names
            sql = "SELECT w.DbName AS DbName, SUM(w.WaitMs) AS WaitMs " +
                  "FROM (" + sourceSql + ") AS w " +
                  "INNER JOIN dbo.sqlp_wta_Monitored_Servers ms " +
                  "        ON ms.ServerId = w.ServerId AND ms.IsActive = 1 " +
                  "WHERE w.IntervalUtc >= @start AND w.IntervalUtc < @end" + ExClause(catExpr, excluded) +
                  " GROUP BY w.DbName ORDER BY SUM(w.WaitMs) DESC, w.DbName;";
        }
        else
        {
            // The engine decides both the table and the category CASE, so the exclusion list here
            // must hold that engine's category labels.
            var engine = await EngineForServerAsync(serverId);
            var c = ColumnsFor(engine);
            catExpr = WaitCategorySql("w." + c.WaitTypeCol, c.Engine);
            sql = "SELECT " + DbNameExpr("w") + " AS DbName, SUM(" + c.MagnitudeSql + ") AS WaitMs " +
                  "FROM " + TableFor(res, c, forceHourly) + " AS w " +
                  "WHERE w.ServerId = @sid AND w.IntervalUtc >= @start AND w.IntervalUtc < @end" +
                  ExClause(catExpr, excluded) +
                  " GROUP BY " + DbNameExpr("w") + " ORDER BY SUM(" + c.MagnitudeSql + ") DESC, " +
                  DbNameExpr("w") + ";";
        }

        var list = new List<WaitDatabaseItem>();
        await using var cn = new SqlConnection(_repositoryCs);
        await using var cmd = new SqlCommand(sql, cn);
        // @sid is bound only when the SQL uses it. The overview query has no @sid.
        if (serverId != 0) cmd.Parameters.AddWithValue("@sid", serverId);
        cmd.Parameters.AddWithValue("@start", startUtc);
        cmd.Parameters.AddWithValue("@end", endUtc);
        // Binds @exN in the same order ExClause numbered the placeholders.
        for (var i = 0; i < excluded.Count; i++)
            cmd.Parameters.AddWithValue("@ex" + i, excluded[i]);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync())
        {
            list.Add(new WaitDatabaseItem
            {
                Name = rdr["DbName"]?.ToString() ?? NoDatabaseLabel,
                WaitMs = rdr["WaitMs"] != DBNull.Value ? Convert.ToInt64(rdr["WaitMs"]) : 0
            });
        }
        return list;
    }

    // Existence probe used by the all-engines fan-out. Cached per service instance so each
    // table check happens at most once.
    private async Task<bool> TableExistsAsync(string tableName)
    {
        // A cached answer skips the round trip. Misses are not serialised, so two first calls for
        // one name may both query, and both write the same answer.
        if (_tableExistsCache.TryGetValue(tableName, out var cached))
            return cached;

        var exists = false;
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "SELECT OBJECT_ID('dbo.' + @t, 'U');", cn);
            cmd.Parameters.AddWithValue("@t", tableName);
            await cn.OpenAsync();
            var r = await cmd.ExecuteScalarAsync();
            exists = r != null && r != DBNull.Value;
        }
        catch
        {
            // A probe error counts as absent and is cached like a real miss. That table then stays
            // out of the unions for the rest of this instance's life.
            exists = false;
        }
        _tableExistsCache[tableName] = exists;
        return exists;
    }

    // Does the Minutely table hold rows in range for this server (or for any engine in the
    // overview)?
    private async Task<bool> MinutelyHasDataAsync(long serverId, DateTime startUtc, DateTime endUtc)
    {
        try
        {
            string source;
            if (serverId == 0)
            {
                // All-engines overview: probe the union of each engine's minutely ring rather than
                // assuming the SqlServer table.
                source = await AllEnginesWaitSourceAsync(Resolution.Hour, false);
            }
            else
            {
                var engine = await EngineForServerAsync(serverId);
                var c = ColumnsFor(engine);
                // Passing Hour with forceHourly false makes TableFor return the minutely table,
                // which is the table this probe must inspect.
                source = "SELECT ServerId, IntervalUtc FROM " +
                         TableFor(Resolution.Hour, c, false);
            }

            // TOP (1) stops at the first match. The scalar is 1 when any row exists in the window
            // and null when none does.
            var sql = "SELECT TOP (1) 1 FROM (" + source + ") AS q" +
                      " WHERE " + (serverId == 0 ? "1=1" : "q.ServerId = @sid") +
                      " AND q.IntervalUtc >= @start AND q.IntervalUtc < @end;";
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(sql, cn);
            if (serverId != 0) cmd.Parameters.AddWithValue("@sid", serverId);
            cmd.Parameters.AddWithValue("@start", startUtc);
            cmd.Parameters.AddWithValue("@end", endUtc);
            await cn.OpenAsync();
            var r = await cmd.ExecuteScalarAsync();
            // Any exception in the block returns true, which keeps the minutely table and the
            // requested grain.
            return r != null && r != DBNull.Value;
        }
        catch { return true; /* fail-open */ }
    }

    // UNION ALL of each engine's per-server rows, projected to a common
    // (ServerId, IntervalUtc, WaitMs, DbName) shape. Direct ring tables (sqlp_wta_*,
    // sqlp_pgwait_*, sqlp_mywait_*, sqlp_orwait_*); magnitudes are normalized to milliseconds.
    private async Task<string> AllEnginesWaitSourceAsync(Resolution res, bool forceHourly)
    {
        // Chooses the same hourly-or-minutely suffix as TableFor, so the overview and
        // single-server paths read the same grain.
        var suffix = (res == Resolution.Day || forceHourly)
            ? "_Hourly_Waits"
            : "_Minutely_Waits";
        var parts = new List<string>();
        var db = DbNameExpr("t");

        // Each engine is added only when its table exists, so a repository without some engines
        // still gets valid SQL. WaitMs is TotalWaitTimeMs for SQL Server and SampleCount*1000
        // elsewhere. Example: 4 samples become 4000.
        if (await TableExistsAsync("sqlp_wta" + suffix))
            parts.Add(
                "SELECT t.ServerId, t.IntervalUtc, t.TotalWaitTimeMs AS WaitMs, " + db + " AS DbName FROM dbo.sqlp_wta" + suffix + " t");

        if (await TableExistsAsync("sqlp_pgwait" + suffix))
            parts.Add(
                "SELECT t.ServerId, t.IntervalUtc, t.SampleCount * 1000 AS WaitMs, " + db + " AS DbName FROM dbo.sqlp_pgwait" + suffix + " t");

        if (await TableExistsAsync("sqlp_mywait" + suffix))
            parts.Add(
                "SELECT t.ServerId, t.IntervalUtc, t.SampleCount * 1000 AS WaitMs, " + db + " AS DbName FROM dbo.sqlp_mywait" + suffix + " t");

        if (await TableExistsAsync("sqlp_orwait" + suffix))
            parts.Add(
                "SELECT t.ServerId, t.IntervalUtc, t.SampleCount * 1000 AS WaitMs, " + db + " AS DbName FROM dbo.sqlp_orwait" + suffix + " t");

        if (parts.Count == 0)
        {
            // Defensive: never hand back invalid UNION-less SQL when no ring tables exist.
            parts.Add(
                "SELECT t.ServerId, t.IntervalUtc, t.TotalWaitTimeMs AS WaitMs, " + db + " AS DbName FROM dbo.sqlp_wta" + suffix + " t");
        }

        // Callers wrap this in parentheses as a derived table aliased w or q. Every branch must
        // therefore keep the same four columns in the same order.
        return string.Join(" UNION ALL ", parts);
    }

    // Same fan-out for the grid (per-bucket, per-query rows with the query text riding along).
    private async Task<string> AllEnginesGridSourceAsync(Resolution res, bool forceHourly)
    {
        var suffix = (res == Resolution.Day || forceHourly)
            ? "_Hourly_Waits"
            : "_Minutely_Waits";
        var parts = new List<string>();
        // The trailing comma lets this fragment sit between WType and WaitMs in each SELECT list.
        var db = DbNameExpr("w") + " AS DbName, ";

        if (await TableExistsAsync("sqlp_wta" + suffix))
            parts.Add(
                "SELECT w.ServerId, w.IntervalUtc, w.SqlHash AS QHash, w.WaitType AS WType, " + db +
                "       w.TotalWaitTimeMs AS WaitMs, tx.SqlText AS SqlText " +
                "FROM dbo.sqlp_wta" + suffix + " w " +
                "LEFT JOIN dbo.sqlp_wta_SqlText tx ON tx.ServerId = w.ServerId AND tx.SqlHash = w.SqlHash");

        // Non-SQL Server branches join their QueryText table, so they also need it to exist. If it
        // is missing, that engine drops out of the grid, even though the chart source still
        // includes it.
        if (await TableExistsAsync("sqlp_pgwait" + suffix) &&
            await TableExistsAsync("sqlp_pgwait_QueryText"))
            parts.Add(
                "SELECT w.ServerId, w.IntervalUtc, w.QueryHash AS QHash, w.WaitEventType AS WType, " + db +
                "       w.SampleCount * 1000 AS WaitMs, tx.QueryText AS SqlText " +
                "FROM dbo.sqlp_pgwait" + suffix + " w " +
                "LEFT JOIN dbo.sqlp_pgwait_QueryText tx ON tx.ServerId = w.ServerId AND tx.QueryHash = w.QueryHash");

        if (await TableExistsAsync("sqlp_mywait" + suffix) &&
            await TableExistsAsync("sqlp_mywait_QueryText"))
            parts.Add(
                "SELECT w.ServerId, w.IntervalUtc, w.QueryHash AS QHash, w.WaitEventType AS WType, " + db +
                "       w.SampleCount * 1000 AS WaitMs, tx.QueryText AS SqlText " +
                "FROM dbo.sqlp_mywait" + suffix + " w " +
                "LEFT JOIN dbo.sqlp_mywait_QueryText tx ON tx.ServerId = w.ServerId AND tx.QueryHash = w.QueryHash");

        if (await TableExistsAsync("sqlp_orwait" + suffix) &&
            await TableExistsAsync("sqlp_orwait_QueryText"))
            parts.Add(
                "SELECT w.ServerId, w.IntervalUtc, w.QueryHash AS QHash, w.WaitEventType AS WType, " + db +
                "       w.SampleCount * 1000 AS WaitMs, tx.QueryText AS SqlText " +
                "FROM dbo.sqlp_orwait" + suffix + " w " +
                "LEFT JOIN dbo.sqlp_orwait_QueryText tx ON tx.ServerId = w.ServerId AND tx.QueryHash = w.QueryHash");

        if (parts.Count == 0)
        {
            // The fallback has no text join and returns a typed NULL SqlText, so its columns keep
            // the grid shape the outer query expects.
            parts.Add(
                "SELECT w.ServerId, w.IntervalUtc, w.SqlHash AS QHash, w.WaitType AS WType, " + db +
                "       w.TotalWaitTimeMs AS WaitMs, CAST(NULL AS NVARCHAR(MAX)) AS SqlText " +
                "FROM dbo.sqlp_wta" + suffix + " w");
        }

        // Consumed only by BuildGridAsync's overview CTE, which filters by window and database and
        // then groups by ServerId, DbName, QHash and WType.
        return string.Join(" UNION ALL ", parts);
    }

    // Server-side wait category SQL. SQL Server keeps the historical LIKE expression;
    // PG/MySQL/Oracle use their own mapping so the chart categories match the per-engine wait naming.
    private static string WaitCategorySql(string c, string engine) => engine switch
    {
        // PostgreSQL pg_wait_sampling event types.
        "PostgreSQL" =>
            "CASE WHEN " + c + " IN ('CPU','Running') THEN 'CPU'" +
            " WHEN " + c + " = 'IO' THEN 'Disk I/O'" +
            " WHEN " + c + " IN ('Lock') THEN 'Locking / Blocking'" +
            " WHEN " + c + " = 'LWLock' THEN 'Buffer Latch'" +
            " WHEN " + c + " = 'BufferPin' THEN 'Buffer Latch'" +
            " WHEN " + c + " = 'Client' THEN 'Network / Client'" +
            " WHEN " + c + " IN ('IPC','Extension') THEN 'Parallelism'" +
            " WHEN " + c + " = 'Timeout' THEN 'Other'" +
            " ELSE 'Other' END",
        // MySQL wait/io/*, wait/lock/*, wait/synch/mutex/innodb/buf_pool_mutex, redo_log.
        "MySQL" =>
            "CASE WHEN " + c + " IN ('CPU','Running') THEN 'CPU'" +
            " WHEN " + c + " LIKE 'wait/io/file%' THEN 'Disk I/O'" +
            " WHEN " + c + " LIKE 'wait/io/table%' THEN 'Disk I/O'" +
            " WHEN " + c + " LIKE 'wait/io/redo%' OR " + c + " LIKE '%redo_log%' THEN 'Transaction Log'" +
            " WHEN " + c + " LIKE 'wait/lock%' OR " + c + " LIKE '%lock%' THEN 'Locking / Blocking'" +
            " WHEN " + c + " LIKE 'wait/synch/mutex%' OR " + c + " LIKE 'wait/synch%' THEN 'Buffer Latch'" +
            " WHEN " + c + " LIKE '%net%' THEN 'Network / Client'" +
            " ELSE 'Other' END",
        // Oracle V$ wait classes (DBMS Wait Class names).
        "Oracle" =>
            "CASE WHEN " + c + " IN ('CPU','Running') THEN 'CPU'" +
            " WHEN " + c + " IN ('User I/O','System I/O') THEN 'Disk I/O'" +
            " WHEN " + c + " = 'Commit' THEN 'Transaction Log'" +
            " WHEN " + c + " IN ('Application','Concurrency') THEN 'Locking / Blocking'" +
            " WHEN " + c + " = 'Network' THEN 'Network / Client'" +
            " WHEN " + c + " = 'Configuration' THEN 'Memory'" +
            " WHEN " + c + " IN ('Scheduler','Cluster') THEN 'Parallelism'" +
            " ELSE 'Other' END",
        _ =>
            "CASE WHEN " + c + " = 'WRITELOG' OR " + c + " LIKE 'LOGMGR%' OR " + c + " LIKE 'LOGBUFFER%' OR " + c + " LIKE 'LOGPOOL%' THEN 'Transaction Log'" +
            " WHEN " + c + " LIKE 'PAGEIOLATCH%' OR " + c + " IN ('IO_COMPLETION','ASYNC_IO_COMPLETION','WRITE_COMPLETION','BACKUPIO','BACKUPBUFFER') THEN 'Disk I/O'" +
            " WHEN " + c + " LIKE 'PAGELATCH[_]%' THEN 'Buffer Latch'" +
            " WHEN " + c + " IN ('RESOURCE_SEMAPHORE','RESOURCE_SEMAPHORE_QUERY_COMPILE','CMEMTHREAD') OR " + c + " LIKE 'MEMORY[_]%' OR " + c + " LIKE '%MEMORY_ALLOCATION%' THEN 'Memory'" +
            " WHEN " + c + " IN ('SOS_SCHEDULER_YIELD','THREADPOOL') THEN 'CPU'" +
            " WHEN " + c + " LIKE 'CX%' OR " + c + " = 'EXCHANGE' THEN 'Parallelism'" +
            " WHEN " + c + " LIKE 'LCK[_]%' THEN 'Locking / Blocking'" +
            " WHEN " + c + " IN ('ASYNC_NETWORK_IO','NETWORK_IO') THEN 'Network / Client'" +
            " WHEN " + c + " LIKE 'HADR%' OR " + c + " LIKE 'DBMIRROR%' OR " + c + " LIKE 'REPL[_]%' OR " + c + " LIKE 'PREEMPTIVE[_]HADR%' THEN 'High Availability'" +
            " WHEN " + c + " LIKE 'PREEMPTIVE%' THEN 'External / OS'" +
            " ELSE 'Other' END"
    };

    // Per-engine Findings classifier for the grid column. The PG/MySQL/Oracle ring tables
    // don't carry a plan-level findings rollup the way sqlp_wta_QueryPlans does for SqlServer,
    // so each non-default branch labels the plan's dominant access operator. Unknown shapes
    // return NULL `Findings`.
    private static string NonSqlServerFindingsCase(string planTextCol, string engine) => engine switch
    {
        "PostgreSQL" =>
            "CASE WHEN " + planTextCol + " LIKE '%Seq Scan%' THEN 'SeqScan'" +
            " WHEN " + planTextCol + " LIKE '%Bitmap Heap Scan%' THEN 'BitmapScan'" +
            " WHEN " + planTextCol + " LIKE '%Index Only Scan%' THEN 'IndexOnlyScan'" +
            " WHEN " + planTextCol + " LIKE '%Index Scan%' THEN 'IndexScan'" +
            " WHEN " + planTextCol + " LIKE '%Function Scan%' THEN 'FunctionScan'" +
            " WHEN " + planTextCol + " LIKE '%Hash Join%' THEN 'HashJoin'" +
            " WHEN " + planTextCol + " LIKE '%Merge Join%' THEN 'MergeJoin'" +
            " WHEN " + planTextCol + " LIKE '%Nested Loop%' THEN 'NestedLoop'" +
            " WHEN " + planTextCol + " LIKE '%Sort%' THEN 'Sort'" +
            " WHEN " + planTextCol + " LIKE '%Aggregate%' THEN 'Aggregate'" +
            " ELSE NULL END",
        "Oracle" =>
            "CASE WHEN " + planTextCol + " LIKE '%TABLE ACCESS FULL%' THEN 'FullScan'" +
            " WHEN " + planTextCol + " LIKE '%INDEX RANGE SCAN%' THEN 'IndexRangeScan'" +
            " WHEN " + planTextCol + " LIKE '%INDEX UNIQUE SCAN%' THEN 'IndexUniqueScan'" +
            " WHEN " + planTextCol + " LIKE '%INDEX FULL SCAN%' THEN 'IndexFullScan'" +
            " WHEN " + planTextCol + " LIKE '%HASH JOIN%' THEN 'HashJoin'" +
            " WHEN " + planTextCol + " LIKE '%MERGE JOIN%' THEN 'MergeJoin'" +
            " WHEN " + planTextCol + " LIKE '%NESTED LOOPS%' THEN 'NestedLoop'" +
            " WHEN " + planTextCol + " LIKE '%SORT%' THEN 'Sort'" +
            " ELSE NULL END",
        "MySQL" =>
            "CASE WHEN " + planTextCol + " LIKE '%\"access_type\": \"ALL\"%' THEN 'FullScan'" +
            " WHEN " + planTextCol + " LIKE '%\"access_type\": \"index\"%' THEN 'IndexScan'" +
            " WHEN " + planTextCol + " LIKE '%\"access_type\": \"range\"%' THEN 'RangeScan'" +
            " WHEN " + planTextCol + " LIKE '%\"access_type\": \"ref\"%' OR " + planTextCol + " LIKE '%\"access_type\": \"eq_ref\"%' THEN 'RefScan'" +
            " WHEN " + planTextCol + " LIKE '%using_temporary_table%' THEN 'TempTable'" +
            " WHEN " + planTextCol + " LIKE '%using_join_buffer%' THEN 'NestedLoop'" +
            " WHEN " + planTextCol + " LIKE '%using_filesort%' THEN 'Sort'" +
            " ELSE NULL END",
        _ => "CAST(NULL AS NVARCHAR(400))"
    };

    /// <summary>
    /// Returns the stacked-bar payload plus the bucket starts that the client sends back for
    /// drilling. SQL yields one row per bucket and series. The method indexes buckets, totals each
    /// series, folds small series into Other, picks a display unit and builds labelled datasets.
    /// </summary>
    private async Task<(ChartPayload Chart, List<string> BucketStarts)> BuildChartAsync(
        long serverId, DateTime startUtc, DateTime endUtc, Resolution res, bool forceHourly, List<string> excluded,
        List<string> dbFilter)
    {
        var allServers = serverId == 0;
        // BucketExprFor uses the bare column name. The replace qualifies it for the aliased
        // source, in both the SELECT and the GROUP BY copies.
        var bucketExpr = BucketExprFor(res).Replace("IntervalUtc", "w.IntervalUtc");

        // sql: Bucket, Series, WaitMs - Series is the category (single server) or the server name
        // (all-servers overview).
        string sql;
        if (allServers)
        {
            // Overview series are friendly names of active servers, and w.ServerId rides along to
            // fill ServerMap. Exclusions are not in this SQL: an excluded series is still returned
            // and only hidden.
            var sourceSql = await AllEnginesWaitSourceAsync(res, forceHourly);
            sql = "SELECT " + bucketExpr + " AS Bucket, w.ServerId AS Sid, " +
                  "       ms.FriendlyName AS Series, " +
                  "       SUM(w.WaitMs) AS WaitMs " +
                  "FROM (" + sourceSql + ") AS w " +
                  "INNER JOIN dbo.sqlp_wta_Monitored_Servers ms " +
                  "        ON ms.ServerId = w.ServerId AND ms.IsActive = 1 " +
                  "WHERE w.IntervalUtc >= @start AND w.IntervalUtc < @end" + DbFilterClause("w.DbName", dbFilter) +
                  " GROUP BY " + bucketExpr + ", w.ServerId, ms.FriendlyName ORDER BY Bucket;";
        }
        else
        {
            var engine = await EngineForServerAsync(serverId);
            var c      = ColumnsFor(engine);
            var catExpr = WaitCategorySql("w." + c.WaitTypeCol, c.Engine);
            // Single-server series are categories computed in SQL by the engine's CASE. The same
            // expression text is repeated in GROUP BY.
            sql = "SELECT " + bucketExpr + " AS Bucket, " + catExpr + " AS Series, SUM(" + c.MagnitudeSql + ") AS WaitMs " +
                  "FROM " + TableFor(res, c, forceHourly) + " AS w " +
                  "WHERE " + ServerPredicate(serverId, "w") +
                  " AND w.IntervalUtc >= @start AND w.IntervalUtc < @end" + DbFilterClause(DbNameExpr("w"), dbFilter) +
                  " GROUP BY " + bucketExpr + ", " + catExpr + " ORDER BY Bucket;";
        }

        // Buckets come only from returned rows, so a period with no waits gets no slot or label.
        // ORDER BY Bucket makes first-seen order chronological, and bucketIndex maps each start to
        // its array slot.
        var buckets = new List<DateTime>();
        var bucketIndex = new Dictionary<DateTime, int>();
        var waitTotals = new Dictionary<string, long>(StringComparer.Ordinal);
        var rows = new List<(DateTime Bucket, string Series, long WaitMs)>();

        // Series (server name) -> server id in the overview.
        var serverMap = new Dictionary<string, string>(StringComparer.Ordinal);

        await using (var cn = new SqlConnection(_repositoryCs))
        await using (var cmd = new SqlCommand(sql, cn))
        {
            if (serverId != 0) cmd.Parameters.AddWithValue("@sid", serverId);
            cmd.Parameters.AddWithValue("@start", startUtc);
            cmd.Parameters.AddWithValue("@end", endUtc);
            AddDbParams(cmd, dbFilter);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var b = (DateTime)rdr["Bucket"];
                // A NULL series value lands in the Other series.
                var s = rdr["Series"] as string ?? "Other";
                var w = Convert.ToInt64(rdr["WaitMs"]);
                // ServerMap keeps the first id seen for a friendly name. Two active servers with
                // the same name therefore share one series and one id.
                if (allServers && !serverMap.ContainsKey(s))
                    serverMap[s] = Convert.ToString(rdr["Sid"])!;
                if (!bucketIndex.ContainsKey(b))
                {
                    bucketIndex[b] = buckets.Count;
                    buckets.Add(b);
                }
                // TryGetValue leaves prev at 0 for a new series, so the first row simply stores
                // its own total.
                waitTotals.TryGetValue(s, out var prev);
                waitTotals[s] = prev + w;
                rows.Add((b, s, w));
            }
        }

        // Cap the series: top 30 servers in the overview, top 8 categories otherwise; the rest
        // fold into "Other".
        var visibleCap = allServers ? 30 : 8;
        // Ties are kept in first-seen order, because OrderByDescending is stable. Example: with
        // ten categories and a cap of 8, the two smallest fold into Other. A real category named
        // Other receives those values as well.
        var displayed = new HashSet<string>(
            waitTotals.OrderByDescending(kv => kv.Value).Take(visibleCap).Select(kv => kv.Key),
            StringComparer.Ordinal);

        // Each series array has one slot per bucket, so a series absent from a bucket shows 0
        // there.
        var series = new Dictionary<string, long[]>(StringComparer.Ordinal);
        foreach (var (b, s, w) in rows)
        {
            var target = displayed.Contains(s) ? s : "Other";
            if (!series.TryGetValue(target, out var arr))
            {
                arr = new long[buckets.Count];
                series[target] = arr;
            }
            arr[bucketIndex[b]] += w;
        }

        // Y-axis scale: ms below 1s, s below 1min, min below 1h, hr at/above 1h.
        var excludedSet = new HashSet<string>(excluded, StringComparer.Ordinal);
        // The unit comes from the tallest stacked bar counting visible series only, so hiding a
        // large series can rescale the axis. Example: a peak of 125,000 ms picks min, and
        // 125,000/60,000 rounds to 2.1.
        var maxBucketTotal = 0L;
        for (var i = 0; i < buckets.Count; i++)
        {
            long s = 0;
            foreach (var kv in series)
                if (!excludedSet.Contains(kv.Key)) s += kv.Value[i];
            if (s > maxBucketTotal) maxBucketTotal = s;
        }
        double divisor; string unit;
        if (maxBucketTotal >= 3_600_000)      { divisor = 3_600_000.0; unit = "hr"; }
        else if (maxBucketTotal >= 60_000)    { divisor = 60_000.0;    unit = "min"; }
        else if (maxBucketTotal >= 1_000)     { divisor = 1_000.0;     unit = "s"; }
        else                                  { divisor = 1.0;         unit = "ms"; }

        var labelFmt = LabelFormatFor(res);
        // A single server's labels use the zone TzDisplay gives for that server; the overview uses
        // the viewer zone. Only the labels are converted, and the zone Id is returned as Tz.
        var dispTz = serverId != 0 ? TzDisplay.ZoneForServer(serverId, _repositoryCs)
                                   : TzDisplay.ViewerZone();
        var labels = buckets.Select(b => TzDisplay.ToZone(b, dispTz)
            .ToString(labelFmt, CultureInfo.InvariantCulture)).ToList();
        var datasets = new List<ChartDataset>();
        // Datasets are ordered by their total across all buckets, largest first, so the biggest
        // series lists first.
        foreach (var s in series.OrderByDescending(s => s.Value.Sum()))
        {
            string color;
            // Category names keep their fixed colors, and so does an overview Other, since it is a
            // CategoryColors key. Other overview names get a palette color.
            if (!CategoryColors.TryGetValue(s.Key, out color))
                color = allServers ? ServerColor(s.Key) : DefaultColor;
            datasets.Add(new ChartDataset
            {
                Label = s.Key,
                Data  = Array.ConvertAll(s.Value, x => Math.Round(x / divisor, 1)),
                BackgroundColor = color,
                Hidden = excludedSet.Contains(s.Key)
            });
        }

        var chart = new ChartPayload
        {
            Labels = labels,
            Datasets = datasets,
            Unit = unit,
            Mode = allServers ? "servers" : "category",
            ServerMap = serverMap,
            Tz = dispTz.Id
        };
        // The 'o' strings keep the Kind, so the RoundtripKind parse in LoadDataAsync restores the
        // same instants for a drilled bar.
        var bucketStarts = buckets.Select(b => b.ToString("o", CultureInfo.InvariantCulture)).ToList();
        return (chart, bucketStarts);
    }

    /// <summary>
    /// Returns up to 50 rows, one per query and wait type, ranked by wait time. Each carries its
    /// percent share, an execution count and a plan finding. Three SQL shapes exist: the
    /// all-engines overview, SQL Server with its own text, stats and plan tables, and the other
    /// engines with theirs.
    /// </summary>
    private async Task<List<WaitGridRow>> BuildGridAsync(
        long serverId, DateTime startUtc, DateTime endUtc, Resolution res, bool forceHourly, List<string> excluded,
        List<string> dbFilter, int page, int pageSize)
    {
        var allServers = serverId == 0;

        // Resolve the server's engine once and pick the matching wait source. Drives the SQL
        // shape built below in every branch.
        var singleServerEngine = await EngineForServerAsync(serverId);
        // For the overview, EngineForServerAsync returns SqlServer, so wc is the default layout.
        // The overview branch builds its SQL without it.
        var wc = ColumnsFor(singleServerEngine);
        // True only for the sqlp_wta prefix. It selects the SQL Server branch, which reads
        // SqlHash, WaitType and TotalWaitTimeMs directly.
        var grainColumns = wc.Prefix == "sqlp_wta";
        var hashCol   = wc.HashCol;
        var nameCol   = DbNameExpr("w");

        // Exclusions: the overview drops excluded servers by name (@sxN); a single server drops
        // excluded wait categories inside the waits CTE (@xN).
        var exClause = "";
        var srvExClause = "";
        var serverExParams = new List<string>();
        if (excluded.Count > 0)
        {
            // The overview compares server friendly names through the monitored-server join,
            // outside the waits CTE.
            if (allServers)
            {
                var names = new string[excluded.Count];
                for (int i = 0; i < excluded.Count; i++)
                {
                    names[i] = "@sx" + i;
                    serverExParams.Add(excluded[i]);
                }
                srvExClause = " AND ms.FriendlyName NOT IN (" + string.Join(",", names) + ")";
            }
            else
            {
                var names = new string[excluded.Count];
                for (int i = 0; i < excluded.Count; i++)
                    names[i] = "@x" + i;
                // Excluded categories are filtered inside the waits CTE, before the percent window
                // runs. Their waits therefore drop out of the percentages, whereas the chart only
                // hides them.
                exClause = " AND " + WaitCategorySql("w." + wc.WaitTypeCol, wc.Engine) +
                           " NOT IN (" + string.Join(",", names) + ")";
            }
        }

        string execSql;
        if (allServers)
        {
            var sourceSql = await AllEnginesGridSourceAsync(res, forceHourly);
            // waits groups by server, database, hash and wait type, and MAX(SqlText) picks one
            // text per group. stats unions the counter tables, each reduced to a window delta.
            // Example: counts 120 then 150 give 30, while a flat 150 gives 150. The outer MAX
            // picks one value per server and hash. Findings take the first non-null of the
            // latest-plan lookups. Pct is computed over all grouped rows before TOP, so shares
            // refer to the whole window, not just the fifty returned. Style 1 in CONVERT renders a
            // binary hash as 0x-prefixed hex.
            execSql =
                "WITH waits AS ( " +
                "   SELECT x.ServerId, x.DbName, x.QHash, x.WType, SUM(x.WaitMs) AS TotalWaitMs, " +
                "          MAX(x.SqlText) AS SqlText " +
                "   FROM ( " + sourceSql + " ) AS x " +
                "   WHERE x.IntervalUtc >= @start AND x.IntervalUtc < @end" + DbFilterClause("x.DbName", dbFilter) +
                "   GROUP BY x.ServerId, x.DbName, x.QHash, x.WType " +
                "), stats AS ( " +
                "   SELECT ServerId, QHash, MAX(Execs) AS Execs FROM (" +
                // SqlServer QueryStats holds a cumulative execution count - window
                // execs = MAX - MIN across the chart window (falling back to MAX).
                "      SELECT ServerId, SqlHash AS QHash, CASE WHEN MAX(ExecutionCount) - MIN(ExecutionCount) > 0 THEN MAX(ExecutionCount) - MIN(ExecutionCount) ELSE MAX(ExecutionCount) END AS Execs" +
                "      FROM dbo.sqlp_wta_QueryStats WHERE IntervalUtc >= @start AND IntervalUtc < @end" +
                "      GROUP BY ServerId, SqlHash" +
                "      UNION ALL" +
                // PG calls / Oracle executions are cumulative counters too - same window rule.
                "      SELECT ServerId, QueryHash, CASE WHEN MAX(Calls) - MIN(Calls) > 0 THEN MAX(Calls) - MIN(Calls) ELSE MAX(Calls) END" +
                "      FROM dbo.sqlp_pgwait_QueryStats WHERE IntervalUtc >= @start AND IntervalUtc < @end" +
                "      GROUP BY ServerId, QueryHash" +
                "      UNION ALL" +
                "      SELECT ServerId, QueryHash, CASE WHEN MAX(Executions) - MIN(Executions) > 0 THEN MAX(Executions) - MIN(Executions) ELSE MAX(Executions) END" +
                "      FROM dbo.sqlp_orwait_QueryStats WHERE IntervalUtc >= @start AND IntervalUtc < @end" +
                "      GROUP BY ServerId, QueryHash" +
                "   ) u GROUP BY ServerId, QHash " +
                ") SELECT TOP (50) " +
                "   ms.FriendlyName AS ServerName, ms.EngineType AS Engine, waits.DbName AS DatabaseName, waits.ServerId AS SidVal, " +
                "   CONVERT(VARCHAR(18), waits.QHash, 1) AS SqlHashHex, " +
                "   waits.SqlText AS SqlText, " +
                "   waits.WType AS WaitType, " +
                "   CASE ms.EngineType WHEN 'PostgreSQL' THEN " + WaitCategorySql("waits.WType", "PostgreSQL") +
                "   WHEN 'MySQL' THEN " + WaitCategorySql("waits.WType", "MySQL") +
                "   WHEN 'Oracle' THEN " + WaitCategorySql("waits.WType", "Oracle") +
                "   ELSE " + WaitCategorySql("waits.WType", "SqlServer") + " END AS Category, " +
                "   waits.TotalWaitMs AS TotalWaitMs, " +
                "   CAST(100.0 * waits.TotalWaitMs / NULLIF(SUM(waits.TotalWaitMs) OVER (), 0) AS DECIMAL(5,2)) AS Pct, " +
                "   stats.Execs AS ExecCount, " +
                "   COALESCE(sqp.Findings, pgf.Findings, orf.Findings, myf.Findings) AS Findings " +
                "FROM waits " +
                "INNER JOIN dbo.sqlp_wta_Monitored_Servers ms ON ms.ServerId = waits.ServerId AND ms.IsActive = 1" + srvExClause +
                " LEFT JOIN stats ON stats.ServerId = waits.ServerId AND stats.QHash = waits.QHash " +
                " OUTER APPLY ( SELECT TOP 1 pp.Findings FROM dbo.sqlp_wta_QueryPlans pp " +
                "               WHERE pp.ServerId = waits.ServerId AND pp.SqlHash = waits.QHash " +
                "               ORDER BY pp.LastSeenUtc DESC ) AS sqp " +
                " OUTER APPLY ( SELECT TOP 1 " + NonSqlServerFindingsCase("pl.PlanText", "PostgreSQL") + " AS Findings " +
                "               FROM dbo.sqlp_pgwait_QueryPlans pl " +
                "               WHERE pl.ServerId = waits.ServerId AND pl.QueryHash = waits.QHash " +
                "               ORDER BY pl.LastSeenUtc DESC ) AS pgf " +
                " OUTER APPLY ( SELECT TOP 1 " + NonSqlServerFindingsCase("pl.PlanText", "MySQL") + " AS Findings " +
                "               FROM dbo.sqlp_mywait_QueryPlans pl " +
                "               WHERE pl.ServerId = waits.ServerId AND pl.QueryHash = waits.QHash " +
                "               ORDER BY pl.LastSeenUtc DESC ) AS myf " +
                " OUTER APPLY ( SELECT TOP 1 " + NonSqlServerFindingsCase("pl.PlanText", "Oracle") + " AS Findings " +
                "               FROM dbo.sqlp_orwait_QueryPlans pl " +
                "               WHERE pl.ServerId = waits.ServerId AND pl.QueryHash = waits.QHash " +
                "               ORDER BY pl.LastSeenUtc DESC ) AS orf " +
                "ORDER BY waits.TotalWaitMs DESC;";
        }
        else if (grainColumns)
        {
            // Text and plan lookups bind @sid directly, and the stats CTE uses ServerPredicate
            // without an alias. The category exclusion and the database filter both sit inside
            // waits. The latest plan by LastSeenUtc supplies Findings.
            execSql =
                "WITH waits AS ( " +
                "   SELECT w.SqlHash, " + nameCol + " AS DbName, w.WaitType, SUM(w.TotalWaitTimeMs) AS TotalWaitMs " +
                "   FROM " + TableFor(res, wc, forceHourly) + " AS w " +
                "   WHERE " + ServerPredicate(serverId, "w") + " AND w.IntervalUtc >= @start AND w.IntervalUtc < @end" +
                exClause + DbFilterClause(nameCol, dbFilter) +
                "   GROUP BY w.SqlHash, " + nameCol + ", w.WaitType " +
                "), stats AS ( " +
                // Window execs = MAX - MIN of the cumulative ExecutionCount; a zero delta
                // falls back to MAX.
                "   SELECT SqlHash, CASE WHEN MAX(ExecutionCount) - MIN(ExecutionCount) > 0 THEN MAX(ExecutionCount) - MIN(ExecutionCount) ELSE MAX(ExecutionCount) END AS Execs" +
                "   FROM dbo.sqlp_wta_QueryStats" +
                "   WHERE " + ServerPredicate(serverId, "") + " AND IntervalUtc >= @start AND IntervalUtc < @end" +
                "   GROUP BY SqlHash " +
                ") SELECT TOP (50) " +
                "   @sid AS SidVal, 'SqlServer' AS Engine, waits.DbName AS DatabaseName, " +
                "   CONVERT(VARCHAR(18), waits.SqlHash, 1) AS SqlHashHex, " +
                "   t.SqlText, " +
                "   waits.WaitType, " + WaitCategorySql("waits.WaitType", "SqlServer") + " AS Category, " +
                "   waits.TotalWaitMs AS TotalWaitMs, " +
                "   CAST(100.0 * waits.TotalWaitMs / NULLIF(SUM(waits.TotalWaitMs) OVER (), 0) AS DECIMAL(5,2)) AS Pct, " +
                "   s.Execs AS ExecCount, " +
                "   p.Findings AS Findings " +
                "FROM waits " +
                "LEFT JOIN dbo.sqlp_wta_SqlText AS t ON t.ServerId = @sid AND t.SqlHash = waits.SqlHash " +
                "LEFT JOIN stats AS s ON s.SqlHash = waits.SqlHash " +
                "OUTER APPLY ( SELECT TOP 1 pp.Findings FROM dbo.sqlp_wta_QueryPlans pp " +
                "               WHERE pp.ServerId = @sid AND pp.SqlHash = waits.SqlHash " +
                "               ORDER BY pp.LastSeenUtc DESC ) AS p " +
                "ORDER BY waits.TotalWaitMs DESC;";
        }
        else
        {
            // Single-server PostgreSQL / MySQL / Oracle: the text comes from the engine's
            // QueryText table, ExecCount from its QueryStats table where one exists.
            var engLower = wc.Engine == "PostgreSQL";
            // The stats source is PostgreSQL's Calls or Oracle's Executions, and none for MySQL.
            // engLower is true only for PostgreSQL.
            var isOra    = wc.Engine == "Oracle";
            var engStatsTable = engLower ? "dbo.sqlp_pgwait_QueryStats"
                               : isOra    ? "dbo.sqlp_orwait_QueryStats"
                               : null;   // MySQL grid does not read a QueryStats table
            // When engStatsTable is null, this column name never reaches the SQL.
            var engStatsCol   = engLower ? "Calls"
                               : "Executions";

            // PostgreSQL/Oracle QueryStats are cumulative counters - the window value is
            // MAX - MIN over the window samples, falling back to MAX; MySQL has no QueryStats
            // table, so its ExecCount is NULL.
            var execDelta = "(MAX(" + engStatsCol + ") - MIN(" + engStatsCol + "))";
            // The stats CTE, its join and the ExecCount CASE appear together only when a stats
            // table exists, so no clause references a missing CTE. A hash with no stats row gets
            // NULL, a positive delta gets the delta, and anything else gets the maximum. Findings
            // use a plain LEFT JOIN on the engine's plan table, not a TOP 1 lookup.
            var execSql2 =
                "WITH waits AS ( " +
                "   SELECT w." + hashCol + " AS QHash, " + nameCol + " AS DbName, w." + wc.WaitTypeCol + " AS WType, " +
                "          SUM(" + wc.MagnitudeSql + ") AS TotalWaitMs " +
                "   FROM " + TableFor(res, wc, forceHourly) + " AS w " +
                "   WHERE " + ServerPredicate(serverId, "w") + " AND w.IntervalUtc >= @start AND w.IntervalUtc < @end" +
                exClause + DbFilterClause(nameCol, dbFilter) +
                "   GROUP BY w." + hashCol + ", " + nameCol + ", w." + wc.WaitTypeCol + " ) " +
                (engStatsTable is not null
                    ? ", stats AS ( " +
                      "   SELECT QueryHash, " +
                      "          " + execDelta + " AS WindowExecs, " +
                      "          MAX(" + engStatsCol + ") AS TotalExecs, COUNT(*) AS Samples " +
                      "   FROM " + engStatsTable + " " +
                      "   WHERE ServerId = @sid AND IntervalUtc >= @start AND IntervalUtc < @end " +
                      "   GROUP BY QueryHash ) "
                    : "") +
                "SELECT TOP (50) " +
                "   @sid AS SidVal, '" + wc.Engine + "' AS Engine, waits.DbName AS DatabaseName, " +
                "   CONVERT(VARCHAR(18), waits.QHash, 1) AS SqlHashHex, " +
                "   t.QueryText AS SqlText, " +
                "   waits.WType AS WaitType, " + WaitCategorySql("waits.WType", wc.Engine) + " AS Category, " +
                "   waits.TotalWaitMs AS TotalWaitMs, " +
                "   CAST(100.0 * waits.TotalWaitMs / NULLIF(SUM(waits.TotalWaitMs) OVER (), 0) AS DECIMAL(5,2)) AS Pct, " +
                "   " + (engStatsTable is not null
                    ? "CASE WHEN st.QueryHash IS NULL THEN NULL " +
                      "     WHEN st.WindowExecs > 0 THEN st.WindowExecs " +
                      "     ELSE st.TotalExecs END"
                    : "CAST(NULL AS BIGINT)") +
                " AS ExecCount, " +
                "   " + (wc.Engine == "PostgreSQL"
                       ? NonSqlServerFindingsCase("pl.PlanText", "PostgreSQL") + " AS Findings "
                       : wc.Engine == "Oracle"
                            ? NonSqlServerFindingsCase("pl.PlanText", "Oracle") + " AS Findings "
                            : wc.Engine == "MySQL"
                                 ? NonSqlServerFindingsCase("pl.PlanText", "MySQL") + " AS Findings "
                                 : "CAST(NULL AS NVARCHAR(400)) AS Findings ") +
                "FROM waits " +
                "LEFT JOIN dbo." + wc.Prefix + "_QueryText AS t " +
                "       ON t.ServerId = @sid AND t.QueryHash = waits.QHash " +
                (engStatsTable is not null
                    ? "LEFT JOIN stats AS st ON st.QueryHash = waits.QHash "
                    : "") +
                (wc.Engine == "PostgreSQL"
                    ? "LEFT JOIN dbo.sqlp_pgwait_QueryPlans pl ON pl.ServerId = @sid AND pl.QueryHash = waits.QHash "

                    : wc.Engine == "Oracle"
                            ? "LEFT JOIN dbo.sqlp_orwait_QueryPlans pl ON pl.ServerId = @sid AND pl.QueryHash = waits.QHash "

                            : wc.Engine == "MySQL"
                                 ? "LEFT JOIN dbo.sqlp_mywait_QueryPlans pl ON pl.ServerId = @sid AND pl.QueryHash = waits.QHash "

                                 : "") +
                "ORDER BY waits.TotalWaitMs DESC;";
            execSql = execSql2;
        }

        var gridRows = new List<WaitGridRow>();
        await using (var cn = new SqlConnection(_repositoryCs))
        await using (var cmdGrid = new SqlCommand(execSql, cn))
        {
            // @sid is bound only for a single server, whose SQL references it. The overview SQL
            // does not.
            if (serverId != 0)
                cmdGrid.Parameters.AddWithValue("@sid", serverId);
            cmdGrid.Parameters.AddWithValue("@start", startUtc);
            cmdGrid.Parameters.AddWithValue("@end", endUtc);
            AddDbParams(cmdGrid, dbFilter);
            // The overview binds excluded server names as @sxN; a single server binds excluded
            // categories as @xN.
            if (allServers)
            {
                // These bind the @sxN names placed in srvExClause, in the same order.
                for (int i = 0; i < serverExParams.Count; i++)
                    cmdGrid.Parameters.AddWithValue("@sx" + i, serverExParams[i]);
            }
            else
            {
                // These bind the @xN names placed in exClause, in the same order.
                for (int i = 0; i < excluded.Count; i++)
                    cmdGrid.Parameters.AddWithValue("@x" + i, excluded[i]);
            }
            await cn.OpenAsync();
            await using var rdrGrid = await cmdGrid.ExecuteReaderAsync();
            while (await rdrGrid.ReadAsync())
            {
                // DBNull columns fall back to empty text, the no-database label, the SqlServer
                // engine, or a 0 wait and percent. ExecCount and Findings stay null rather than
                // becoming 0 or empty.
                gridRows.Add(new WaitGridRow
                {
                    ServerName = allServers && rdrGrid["ServerName"] != DBNull.Value ? rdrGrid["ServerName"].ToString()! : "",
                    DatabaseName = rdrGrid["DatabaseName"] == DBNull.Value ? NoDatabaseLabel : rdrGrid["DatabaseName"]?.ToString() ?? NoDatabaseLabel,
                    SidVal = rdrGrid["SidVal"]?.ToString() ?? "",
                    SqlHashHex = rdrGrid["SqlHashHex"]?.ToString() ?? "",
                    SqlText = rdrGrid["SqlText"] == DBNull.Value ? "" : rdrGrid["SqlText"]?.ToString() ?? "",
                    WaitType = rdrGrid["WaitType"]?.ToString() ?? "",
                    Engine = rdrGrid["Engine"] == DBNull.Value ? "SqlServer" : rdrGrid["Engine"]?.ToString() ?? "SqlServer",
                    Category = rdrGrid["Category"]?.ToString() ?? "Other",
                    TotalWaitMs = rdrGrid["TotalWaitMs"] != DBNull.Value ? Convert.ToInt64(rdrGrid["TotalWaitMs"]) : 0,
                    Pct = rdrGrid["Pct"] != DBNull.Value ? Convert.ToDecimal(rdrGrid["Pct"]) : 0m,
                    ExecCount = rdrGrid["ExecCount"] == DBNull.Value ? null : Convert.ToInt64(rdrGrid["ExecCount"]),
                    Findings = rdrGrid["Findings"] == DBNull.Value ? null : rdrGrid["Findings"]?.ToString()
                });
            }
        }
        return gridRows;
    }

    /// <summary>
    /// Reads job runs from a stored procedure for chart annotations. Errors in the query block give
    /// an empty list instead of failing LoadDataAsync.
    /// </summary>
    private async Task<List<JobAnnotation>> LoadJobAnnotationsAsync(long serverId, DateTime startUtc, DateTime endUtc)
    {
        var jobs = new List<JobAnnotation>();
        // The zone is resolved outside the try, with the same choice BuildChartAsync makes for its
        // labels.
        var jobTz = serverId != 0 ? TzDisplay.ZoneForServer(serverId, _repositoryCs) : TzDisplay.ViewerZone();
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand("dbo.sqlp_wta_usp_Get_Job_Annotations", cn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@ServerId", serverId);
            cmd.Parameters.AddWithValue("@FromUtc", startUtc);
            cmd.Parameters.AddWithValue("@ToUtc", endUtc);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var utc = Convert.ToDateTime(rdr["RunStartUtc"]);
                jobs.Add(new JobAnnotation
                {
                    Name = Convert.ToString(rdr["JobName"])!,
                    Utc = utc.ToString("o", CultureInfo.InvariantCulture),
                    Local = TzDisplay.ToZone(utc, jobTz).ToString("yyyy-MM-dd HH:mm:ss"),
                    Cat = Convert.ToString(rdr["Category"])!,
                    Dur = rdr["DurationSec"] != DBNull.Value ? Convert.ToInt32(rdr["DurationSec"]) : null,
                    Status = rdr["RunStatus"] != DBNull.Value ? Convert.ToInt32(rdr["RunStatus"]) : null
                });
            }
        }
        catch
        {
            // Discards any rows read before the failure, so a partial list is never returned.
            jobs.Clear();
        }
        return jobs;
    }

    // 256-entry distinct palette for the all-servers overview: a golden-angle hue walk through
    // mid-dark values, so a busy fleet's stacked segments stay distinguishable. Deterministic
    // (computed once) -> the same server name keeps its color across reloads.
    private static string[] BuildServerPalette(int count)
    {
        var colors = new string[count];
        double hue = 0.0;
        // Saturation changes at every index, and lightness advances every third index. That gives
        // nine saturation and lightness pairs while the hue keeps rotating. Example: i=4 uses
        // saturation 0.48 and lightness 0.45.
        double[] satSteps = { 0.62, 0.48, 0.76 };
        double[] lightSteps = { 0.55, 0.45, 0.63 };
        for (int i = 0; i < count; i++)
        {
            var s = satSteps[(i) % satSteps.Length];
            var l = lightSteps[(i / satSteps.Length) % lightSteps.Length];
            colors[i] = HslToHex(hue, s, l);
            // Wrapping keeps the hue within 0 to 360 without drifting upward.
            hue += 137.508;
            if (hue >= 360) hue -= 360;
        }
        return colors;
    }

    /// <summary>
    /// HSL to RGB conversion: chroma c, secondary component x and offset m, with the 60-degree
    /// sector picking which channel gets c or x. Example: h=0, s=1, l=0.5 gives c=1, x=0, m=0,
    /// which is #FF0000.
    /// </summary>
    private static string HslToHex(double h, double s, double l)
    {
        // Brings any hue, including negative ones, into the range 0 to 360 before choosing a
        // sector.
        h = ((h % 360) + 360) % 360;
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        var m = l - c / 2;

        double r, g, b;
        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }

        // Adding m and scaling by 255 gives channels from 0 to 255 for inputs in range. X2 then
        // writes each as two uppercase hex digits.
        int rr = (int)Math.Round((r + m) * 255);
        int gg = (int)Math.Round((g + m) * 255);
        int bb = (int)Math.Round((b + m) * 255);

        return $"#{rr:X2}{gg:X2}{bb:X2}";
    }

    private static string ServerColor(string name)
    {
        // Another path to DefaultColor besides a failed category lookup.
        if (string.IsNullOrEmpty(name)) return DefaultColor;
        // Keep the overview fold ("Other" = the servers past the top-N cap) the neutral tone.
        if (name == "Other") return "#bdc3c7";
        // The hash is masked to 31 bits after each step, so it stays non-negative and the modulo
        // is a valid index. The same name always maps to the same color, though different names
        // can share one.
        var hash = 0;
        foreach (var ch in name)
            hash = (hash * 31 + ch) & 0x7fffffff;
        return ServerPalette[hash % ServerPalette.Length];
    }
}
