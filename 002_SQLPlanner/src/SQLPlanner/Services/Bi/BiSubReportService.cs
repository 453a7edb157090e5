/*
 * Stores drill-down definitions for report widgets and runs their detail queries. Every read goes
 * through QueryAsync, which joins each drill-down to its parent widget so the result also carries
 * that widget's report id. SaveAsync checks that the fields a render mode needs are present before
 * writing. RunAsync loads the target connection through BiConnectionService and binds the clicked
 * row's values to the parameter names the detail query uses, with Coerce picking a type for each.
 * It then hands the query to BiSqlExecutor with a row limit, falling back to the configured
 * default.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Drill-downs (sqlp_bi_SubReports): a widget's clicked row opens a detail query (Popup,
/// ExpandBelow) or another report (DrillThrough), fed by the clicked row's values.
/// </summary>
public class BiSubReportService
{
    /// <summary>
    /// Read looks values up by these names. DashboardId comes from the widget alias w, so every
    /// query using this list must join the widgets table as w.
    /// </summary>
    private const string Cols = "s.SubReportId,s.ParentWidgetId,s.Title,s.RenderMode,s.ChildDashboardId,s.ChildConnectionId,s.ChildQueryText,s.ParamMapJson,s.TriggerColumn,s.SortOrder,s.IsActive,w.DashboardId";

    private readonly string _cs;
    private readonly BiConnectionService _connections;
    private readonly BiSqlExecutor _executor;
    private readonly BiConfig _config;

    public BiSubReportService(Microsoft.Extensions.Configuration.IConfiguration configuration,
        BiConnectionService connections, BiSqlExecutor executor, BiConfig config)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _connections = connections;
        _executor = executor;
        _config = config;
    }

    /// <summary>
    /// Nullable ids become null and a NULL SortOrder becomes 0. ChildConnectionId is read as a
    /// long, while the other ids are read as ints.
    /// </summary>
    private static BiSubReport Read(SqlDataReader r) => new()
    {
        SubReportId = Convert.ToInt32(r["SubReportId"]),
        ParentWidgetId = Convert.ToInt32(r["ParentWidgetId"]),
        ParentDashboardId = Convert.ToInt32(r["DashboardId"]),
        Title = r["Title"] as string,
        RenderMode = r["RenderMode"] as string,
        ChildDashboardId = r["ChildDashboardId"] == DBNull.Value ? null : Convert.ToInt32(r["ChildDashboardId"]),
        ChildConnectionId = r["ChildConnectionId"] == DBNull.Value ? null : Convert.ToInt64(r["ChildConnectionId"]),
        ChildQueryText = r["ChildQueryText"] as string,
        ParamMapJson = r["ParamMapJson"] as string,
        TriggerColumn = r["TriggerColumn"] as string,
        SortOrder = r["SortOrder"] == DBNull.Value ? 0 : Convert.ToInt32(r["SortOrder"]),
        // A NULL IsActive counts as active.
        IsActive = r["IsActive"] == DBNull.Value || Convert.ToBoolean(r["IsActive"]),
    };

    /// <summary>
    /// Callers below splice in fixed filter and order text, each filter with one int value bound by
    /// name.
    /// </summary>
    private async Task<List<BiSubReport>> QueryAsync(string where, string orderBy, string name, int value)
    {
        var list = new List<BiSubReport>();
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand(
            $"SELECT {Cols} FROM dbo.sqlp_bi_SubReports s JOIN dbo.sqlp_bi_Widgets w ON w.WidgetId=s.ParentWidgetId WHERE {where} ORDER BY {orderBy}", cn);
        cmd.Parameters.AddWithValue(name, value);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(Read(rdr));
        return list;
    }

    /// <summary>All of one widget's drill-downs, inactive ones included so they can be edited.</summary>
    public Task<List<BiSubReport>> ListForWidgetAsync(int widgetId) =>
        QueryAsync("s.ParentWidgetId=@w", "s.SortOrder, s.SubReportId", "@w", widgetId);

    /// <summary>The active drill-downs of every widget on a report, for the viewer.</summary>
    public Task<List<BiSubReport>> ListForDashboardAsync(int dashboardId) =>
        QueryAsync("w.DashboardId=@d AND s.IsActive=1", "s.ParentWidgetId, s.SortOrder", "@d", dashboardId);

    /// <summary>
    /// Returns null when no row matches, which RunAsync reports as a missing drill-down.
    /// </summary>
    public async Task<BiSubReport?> GetAsync(int subReportId) =>
        (await QueryAsync("s.SubReportId=@id", "s.SubReportId", "@id", subReportId)).FirstOrDefault();

    /// <summary>Insert (SubReportId 0) or update; returns the id.</summary>
    public async Task<int> SaveAsync(BiSubReport s)
    {
        // A ParentWidgetId of 0 means the widget has not been saved yet.
        if (s.ParentWidgetId == 0) throw new InvalidOperationException("Save the report before adding a drill-down.");
        // A missing mode is saved as Popup. The comparison below is case-sensitive, so "popup" is
        // rejected.
        var mode = s.RenderMode ?? "Popup";
        if (mode != "Popup" && mode != "ExpandBelow" && mode != "DrillThrough")
            throw new InvalidOperationException("Render mode must be Popup, ExpandBelow or DrillThrough.");
        // DrillThrough needs only a target report; the other modes run their own query.
        if (mode == "DrillThrough")
        {
            // "is null or 0" rejects both an unset id and a zero id.
            if (s.ChildDashboardId is null or 0) throw new InvalidOperationException("Choose the report to drill through to.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(s.ChildQueryText)) throw new InvalidOperationException("Enter the detail query for this drill-down.");
            // Both the query text and its connection are required, because RunAsync stops with an
            // error when either is missing.
            if (s.ChildConnectionId is null or 0) throw new InvalidOperationException("Choose the connection the detail query runs on.");
        }

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        // SubReportId 0 inserts and returns the new identity. Any other id updates that row and
        // selects the id back, so both paths end in a single scalar.
        if (s.SubReportId == 0)
            cmd.CommandText = "INSERT INTO dbo.sqlp_bi_SubReports(ParentWidgetId,Title,RenderMode,ChildDashboardId,ChildConnectionId,ChildQueryText,ParamMapJson,TriggerColumn,SortOrder,IsActive) VALUES(@w,@t,@m,@cd,@cc,@q,@pm,@tc,@so,@ia); SELECT CAST(SCOPE_IDENTITY() AS INT);";
        else
        {
            // An update never moves a drill-down to another widget.
            cmd.CommandText = "UPDATE dbo.sqlp_bi_SubReports SET Title=@t,RenderMode=@m,ChildDashboardId=@cd,ChildConnectionId=@cc,ChildQueryText=@q,ParamMapJson=@pm,TriggerColumn=@tc,SortOrder=@so,IsActive=@ia WHERE SubReportId=@id; SELECT @id;";
            cmd.Parameters.AddWithValue("@id", s.SubReportId);
        }
        // @w is added on both paths, but only the INSERT uses it.
        cmd.Parameters.AddWithValue("@w", s.ParentWidgetId);
        // Empty strings are stored as NULL, so Read later returns them as null rather than empty.
        cmd.Parameters.AddWithValue("@t", string.IsNullOrEmpty(s.Title) ? DBNull.Value : (object)s.Title);
        cmd.Parameters.AddWithValue("@m", mode);
        cmd.Parameters.AddWithValue("@cd", (object?)s.ChildDashboardId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cc", (object?)s.ChildConnectionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@q", string.IsNullOrEmpty(s.ChildQueryText) ? DBNull.Value : (object)s.ChildQueryText);
        cmd.Parameters.AddWithValue("@pm", string.IsNullOrEmpty(s.ParamMapJson) ? DBNull.Value : (object)s.ParamMapJson);
        cmd.Parameters.AddWithValue("@tc", string.IsNullOrEmpty(s.TriggerColumn) ? DBNull.Value : (object)s.TriggerColumn);
        cmd.Parameters.AddWithValue("@so", s.SortOrder);
        cmd.Parameters.AddWithValue("@ia", s.IsActive);
        // An update that matches no row changes nothing, yet the id is still returned.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task DeleteAsync(int subReportId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_SubReports WHERE SubReportId=@id", cn);
        cmd.Parameters.AddWithValue("@id", subReportId);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs a drill-down's detail query with the clicked row's values (parameter name -> value).
    /// Never throws; a failure comes back in ErrorMessage.
    /// </summary>
    public async Task<BiExecResult> RunAsync(BiSubReport sub, IDictionary<string, string>? values, int limit)
    {
        // The whole body, including the connection lookup and execution, sits inside the try, so
        // any exception becomes ErrorMessage.
        try
        {
            // These checks repeat SaveAsync's rules because stored rows and switched-off
            // drill-downs can still arrive here. A DrillThrough row has no query and stops at the
            // query check.
            if (sub == null) return new BiExecResult { ErrorMessage = "That drill-down no longer exists." };
            if (!sub.IsActive) return new BiExecResult { ErrorMessage = "This drill-down is switched off." };
            if (string.IsNullOrWhiteSpace(sub.ChildQueryText)) return new BiExecResult { ErrorMessage = "This drill-down has no detail query." };
            if (sub.ChildConnectionId == null) return new BiExecResult { ErrorMessage = "This drill-down has no connection." };

            // The connection is loaded with includePassword set and passed on to the executor.
            var conn = await _connections.GetAsync(sub.ChildConnectionId.Value, includePassword: true);
            if (conn == null) return new BiExecResult { ErrorMessage = "The drill-down connection no longer exists." };

            // Only the names the detail query uses are bound; one with no value binds as NULL.
            var bind = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Names come from scanning the query text, so a supplied value the query never
            // mentions is dropped. Keys match names without regard to case, and the first match
            // wins.
            foreach (var name in BiSqlTokenizer.UsedParamNames(sub.ChildQueryText))
            {
                string? raw = null;
                if (values != null)
                    foreach (var kv in values)
                        if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { raw = kv.Value; break; }
                // A name with no supplied value gets a null raw value, which Coerce turns into
                // DBNull.
                bind[name] = Coerce(raw);
            }
            // A limit of zero or less uses BiConfig's DefaultRowLimit; for example, 0 takes the
            // default while 50 stays 50.
            return await _executor.ExecuteAsync(conn, sub.ChildQueryText, bind, limit <= 0 ? _config.DefaultRowLimit : limit);
        }
        catch (Exception ex)
        {
            return new BiExecResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// A clicked cell arrives as text; give SQL the narrowest type it will accept (whole number,
    /// then decimal, then a date of 8+ characters). Empty or "NULL" binds as NULL.
    /// </summary>
    private static object Coerce(string? s)
    {
        // "NULL" is matched exactly. A lowercase "null" is too short to be a date, so it falls
        // through every test and binds as text.
        if (string.IsNullOrEmpty(s) || s == "NULL") return DBNull.Value;
        // Order matters: "42" becomes a long before decimal can claim it, while "42.5" fails as a
        // long and becomes a decimal.
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        // NumberStyles.Any also allows thousands separators, so "1,234" fails as a long but
        // becomes the decimal 1234.
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
        // The 8-character floor keeps short text such as "1/2" from being read as a date, while a
        // full 10-character ISO date passes.
        if (s.Length >= 8 && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return dt;
        // Anything else binds as the original string.
        return s;
    }
}
