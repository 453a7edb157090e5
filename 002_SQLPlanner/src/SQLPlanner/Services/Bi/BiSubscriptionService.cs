/*
 * Stores, reads and deletes email report subscriptions in a SQL Server table, joined to the
 * dashboards table to supply each report's title. Every public method opens its own connection
 * from the configured connection string, runs one parameterized command and disposes everything
 * before returning, so calls share no connection state. The list and single lookups share the Cols
 * column list and the Read mapper. SaveAsync checks its input and then inserts or updates
 * depending on whether SubscriptionId is zero, returning the row id either way. RecordRunAsync
 * stamps the outcome of a run and swallows any failure.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Report subscriptions. One row per email job, stored in sqlp_bi_Subscriptions.
/// </summary>
public class BiSubscriptionService
{
    /// <summary>
    /// Read once at construction; each method builds a fresh SqlConnection from it.
    /// </summary>
    private readonly string _cs;

    public BiSubscriptionService(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // A missing connection string makes construction throw, so the service fails when it is
        // created rather than at its first query.
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
    }

    /// <summary>
    /// These columns use the aliases s and d, so every query that uses Cols must alias the
    /// subscriptions table as s and join dashboards as d. The names must also match the ones Read
    /// looks up.
    /// </summary>
    private const string Cols =
        "s.SubscriptionId,s.DashboardId,d.Title AS DashboardTitle,s.WidgetId,s.Recipients,s.Subject,s.MessageBody,s.ScheduleType,s.ScheduleTime,s.ScheduleDays,s.ScheduleDayOfMonth,s.IntervalMinutes,s.ExportFormat,s.MinRowsThreshold,s.MaxRowsPerWidget,s.IncludeData,s.IncludeSubReports,s.IncludeCharts,s.ParamSnapshotJson,s.IsActive,s.TaskName,s.LastRunUtc,s.LastStatus,s.LastError,s.CreatedByAppUserId";

    private static BiSubscription Read(SqlDataReader r)
    {
        // A null LastRunUtc becomes "never run". Otherwise the stored value is marked as UTC,
        // converted to the server's local time and formatted as day, short month name, four-digit
        // year and 24-hour time.
        DateTime? lastRun = r["LastRunUtc"] == DBNull.Value ? null : Convert.ToDateTime(r["LastRunUtc"]);
        // Nullable text columns fall back to "", "Daily" or "HTML". The integer and boolean
        // columns are converted directly, because Convert throws on DBNull, so those columns must
        // hold values.
        return new BiSubscription
        {
            SubscriptionId = Convert.ToInt32(r["SubscriptionId"]),
            DashboardId = Convert.ToInt32(r["DashboardId"]),
            DashboardTitle = r["DashboardTitle"] as string ?? "",
            WidgetId = r["WidgetId"] == DBNull.Value ? null : Convert.ToInt32(r["WidgetId"]),
            Recipients = r["Recipients"] as string ?? "",
            Subject = r["Subject"] as string,
            MessageBody = r["MessageBody"] as string,
            ScheduleType = r["ScheduleType"] as string ?? "Daily",
            ScheduleTime = r["ScheduleTime"] as string,
            ScheduleDays = r["ScheduleDays"] as string,
            ScheduleDayOfMonth = r["ScheduleDayOfMonth"] == DBNull.Value ? null : Convert.ToInt32(r["ScheduleDayOfMonth"]),
            IntervalMinutes = r["IntervalMinutes"] == DBNull.Value ? null : Convert.ToInt32(r["IntervalMinutes"]),
            ExportFormat = r["ExportFormat"] as string ?? "HTML",
            MinRowsThreshold = Convert.ToInt32(r["MinRowsThreshold"]),
            MaxRowsPerWidget = Convert.ToInt32(r["MaxRowsPerWidget"]),
            IncludeData = Convert.ToBoolean(r["IncludeData"]),
            IncludeSubReports = Convert.ToBoolean(r["IncludeSubReports"]),
            IncludeCharts = Convert.ToBoolean(r["IncludeCharts"]),
            ParamSnapshotJson = r["ParamSnapshotJson"] as string,
            IsActive = Convert.ToBoolean(r["IsActive"]),
            TaskName = r["TaskName"] as string,
            LastRunText = lastRun == null ? "never run" : DateTime.SpecifyKind(lastRun.Value, DateTimeKind.Utc).ToLocalTime().ToString("dd MMM yyyy HH:mm"),
            LastStatus = r["LastStatus"] as string,
            LastError = r["LastError"] as string,
            CreatedByAppUserId = Convert.ToInt32(r["CreatedByAppUserId"])
        };
    }

    /// <summary>All subscriptions defined against one report.</summary>
    public async Task<List<BiSubscription>> ListForDashboardAsync(int dashboardId)
    {
        // Starts empty, so a dashboard with no subscriptions yields an empty list, not null.
        var list = new List<BiSubscription>();
        await using var cn = new SqlConnection(_cs);
        // The inner join drops subscriptions whose dashboard row does not exist. Newest-created
        // rows come first.
        await using var cmd = new SqlCommand(
            $"SELECT {Cols} FROM dbo.sqlp_bi_Subscriptions s " +
            "JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=s.DashboardId " +
            "WHERE s.DashboardId=@d ORDER BY s.CreatedUtc DESC", cn);
        cmd.Parameters.AddWithValue("@d", dashboardId);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(Read(rdr));
        return list;
    }

    public async Task<BiSubscription?> GetAsync(int subscriptionId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand(
            $"SELECT {Cols} FROM dbo.sqlp_bi_Subscriptions s " +
            "JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=s.DashboardId " +
            "WHERE s.SubscriptionId=@id", cn);
        cmd.Parameters.AddWithValue("@id", subscriptionId);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        // Only the first row is mapped; no matching row returns null.
        return await rdr.ReadAsync() ? Read(rdr) : null;
    }

    /// <summary>
    /// Insert or update a subscription. ScheduleCron is always written
    /// empty on insert; scheduling is driven by ScheduleType/Time/Days/Interval.
    /// </summary>
    public async Task<int> SaveAsync(BiSubscription s, int userId)
    {
        // A DashboardId of zero means the report has not been saved yet, so there is nothing to
        // attach the subscription to.
        if (s.DashboardId == 0) throw new InvalidOperationException("Save the report first, then add a subscription.");
        if (string.IsNullOrWhiteSpace(s.Recipients)) throw new InvalidOperationException("Enter at least one recipient email address.");
        // The default subject is written back onto the caller's object as well as stored.
        if (string.IsNullOrWhiteSpace(s.Subject)) s.Subject = "SQL Planner report";
        // Server-side PDF is blocked; the scheduler cannot produce it.
        if (string.Equals(s.ExportFormat, "PDF", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("PDF is produced in the browser and cannot be generated by the scheduler. Choose HTML, Excel or CSV.");

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        await using var cmd = cn.CreateCommand();
        // A SubscriptionId of zero selects the insert branch; any other value updates that row.
        if (s.SubscriptionId == 0)
        {
            // ScheduleCron is stored as an empty literal. SCOPE_IDENTITY returns the identity
            // created in this batch, and the cast to INT lets ExecuteScalar yield an int.
            cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Subscriptions(DashboardId,WidgetId,ScheduleCron,Recipients,Subject,MessageBody,ScheduleType,ScheduleTime,ScheduleDays,ScheduleDayOfMonth,IntervalMinutes,ExportFormat,MinRowsThreshold,MaxRowsPerWidget,IncludeData,IncludeSubReports,IncludeCharts,ParamSnapshotJson,IsActive,CreatedByAppUserId) " +
                              "VALUES(@d,@w,'',@rcp,@subj,@body,@st,@stime,@sdays,@sdom,@imin,@fmt,@minrows,@maxrows,@incdata,@incsub,@inccharts,@psnap,@act,@u); SELECT CAST(SCOPE_IDENTITY() AS INT);";
            // The creating user is recorded only on insert; the update branch leaves
            // CreatedByAppUserId and DashboardId as they are.
            cmd.Parameters.AddWithValue("@u", userId);
        }
        else
        {
            // The trailing SELECT returns the given id, so both branches hand an id to
            // ExecuteScalar.
            cmd.CommandText = "UPDATE dbo.sqlp_bi_Subscriptions SET WidgetId=@w,Recipients=@rcp,Subject=@subj,MessageBody=@body,ScheduleType=@st,ScheduleTime=@stime,ScheduleDays=@sdays,ScheduleDayOfMonth=@sdom,IntervalMinutes=@imin,ExportFormat=@fmt,MinRowsThreshold=@minrows,MaxRowsPerWidget=@maxrows,IncludeData=@incdata,IncludeSubReports=@incsub,IncludeCharts=@inccharts,ParamSnapshotJson=@psnap,IsActive=@act WHERE SubscriptionId=@id; SELECT @id;";
            cmd.Parameters.AddWithValue("@id", s.SubscriptionId);
        }
        cmd.Parameters.AddWithValue("@d", s.DashboardId);
        // A WidgetId of zero is stored as NULL, the same as null.
        cmd.Parameters.AddWithValue("@w", s.WidgetId == null || s.WidgetId == 0 ? (object)DBNull.Value : s.WidgetId.Value);
        cmd.Parameters.AddWithValue("@rcp", s.Recipients);
        cmd.Parameters.AddWithValue("@subj", s.Subject);
        cmd.Parameters.AddWithValue("@body", (object?)s.MessageBody ?? DBNull.Value);
        // An empty schedule type is stored as "Daily", the same default Read applies.
        cmd.Parameters.AddWithValue("@st", string.IsNullOrEmpty(s.ScheduleType) ? "Daily" : s.ScheduleType);
        cmd.Parameters.AddWithValue("@stime", (object?)s.ScheduleTime ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sdays", (object?)s.ScheduleDays ?? DBNull.Value);
        // A day of month of zero and an interval of zero are stored as NULL, the same as null.
        cmd.Parameters.AddWithValue("@sdom", s.ScheduleDayOfMonth == null || s.ScheduleDayOfMonth == 0 ? (object)DBNull.Value : s.ScheduleDayOfMonth.Value);
        cmd.Parameters.AddWithValue("@imin", s.IntervalMinutes == null || s.IntervalMinutes == 0 ? (object)DBNull.Value : s.IntervalMinutes.Value);
        cmd.Parameters.AddWithValue("@fmt", s.ExportFormat);
        cmd.Parameters.AddWithValue("@minrows", s.MinRowsThreshold);
        // Non-positive limits fall back to 500: 0 or -5 becomes 500, while 200 stays 200.
        cmd.Parameters.AddWithValue("@maxrows", s.MaxRowsPerWidget <= 0 ? 500 : s.MaxRowsPerWidget);
        cmd.Parameters.AddWithValue("@incdata", s.IncludeData);
        cmd.Parameters.AddWithValue("@incsub", s.IncludeSubReports);
        cmd.Parameters.AddWithValue("@inccharts", s.IncludeCharts);
        cmd.Parameters.AddWithValue("@psnap", (object?)s.ParamSnapshotJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@act", s.IsActive);

        // Returns the first column of the first row, which comes from the SELECT that ends either
        // batch.
        var o = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(o);
    }

    /// <summary>
    /// Updates only TaskName. An unknown id matches no row and changes nothing.
    /// </summary>
    public async Task SetTaskNameAsync(int subscriptionId, string taskName)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("UPDATE dbo.sqlp_bi_Subscriptions SET TaskName=@t WHERE SubscriptionId=@id", cn);
        cmd.Parameters.AddWithValue("@t", taskName);
        cmd.Parameters.AddWithValue("@id", subscriptionId);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes the row outright. An unknown id affects no rows and raises no error.
    /// </summary>
    public async Task DeleteAsync(int subscriptionId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_Subscriptions WHERE SubscriptionId=@id", cn);
        cmd.Parameters.AddWithValue("@id", subscriptionId);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> DashboardOfAsync(int subscriptionId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("SELECT DashboardId FROM dbo.sqlp_bi_Subscriptions WHERE SubscriptionId=@id", cn);
        cmd.Parameters.AddWithValue("@id", subscriptionId);
        await cn.OpenAsync();
        var o = await cmd.ExecuteScalarAsync();
        // ExecuteScalar gives null when no row matches, so a missing subscription yields 0, the
        // same value SaveAsync treats as an unsaved dashboard.
        return o == null ? 0 : Convert.ToInt32(o);
    }

    /// <summary>Records the outcome of a run.</summary>
    public async Task RecordRunAsync(int subscriptionId, string status, int rowCount, string? error)
    {
        // Any exception while recording is swallowed, so a failed status write never breaks the
        // caller's run.
        try
        {
            await using var cn = new SqlConnection(_cs);
            // The timestamp comes from the database server's UTC clock, which Read later treats as
            // UTC when it builds LastRunText.
            await using var upd = new SqlCommand("UPDATE dbo.sqlp_bi_Subscriptions SET LastRunUtc=SYSUTCDATETIME(),LastStatus=@s,LastError=@e WHERE SubscriptionId=@id", cn);
            upd.Parameters.AddWithValue("@s", status);
            upd.Parameters.AddWithValue("@e", (object?)error ?? DBNull.Value);
            upd.Parameters.AddWithValue("@id", subscriptionId);
            await cn.OpenAsync();
            await upd.ExecuteNonQueryAsync();
        }
        catch { /* ignored */ }
    }
}
