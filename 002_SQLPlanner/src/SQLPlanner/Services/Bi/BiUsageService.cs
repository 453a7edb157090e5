/*
 * Records report views in sqlp_bi_UsageLog and summarises them. LogAsync writes one row per call
 * and turns every failure into a warning log, so callers can fire it on each open without guarding
 * it. SummaryAsync opens one connection and runs six queries over a trailing window. Each command
 * is built by a local helper that binds the window start and, for the filtered queries, the report
 * and user filters. A missing user name is grouped as "(anonymous)" so it can be picked like any
 * other name.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>View log for BI reports (sqlp_bi_UsageLog): which reports get opened, and by whom.</summary>
public class BiUsageService
{
    private readonly string _cs;
    private readonly ILogger<BiUsageService> _logger;

    public BiUsageService(Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<BiUsageService> logger)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _logger = logger;
    }

    /// <summary>WhenUtc is stored as UTC; shown in the server's local time.</summary>
    private static string Fmt(object? v)
    {
        // Null or DBNull gives an empty string, so a missing time shows as blank.
        if (v == null || v == DBNull.Value) return "";
        return DateTime.SpecifyKind(Convert.ToDateTime(v), DateTimeKind.Utc).ToLocalTime().ToString("dd MMM yyyy HH:mm");
    }

    /// <summary>Writes a usage row. Never throws: logging must not break the page.</summary>
    public async Task LogAsync(int dashboardId, int userId, string? userName, string action, string? source)
    {
        // Rows without a real report are never logged.
        if (dashboardId <= 0) return;
        try
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(
                "INSERT INTO dbo.sqlp_bi_UsageLog(DashboardId,Action,AppUserId,UserName,Source,WhenUtc) VALUES(@d,@a,@u,@un,@s,SYSUTCDATETIME())", cn);
            cmd.Parameters.AddWithValue("@d", dashboardId);
            // A null action is stored as "open".
            cmd.Parameters.AddWithValue("@a", action ?? "open");
            // An anonymous viewer (share link) has no user id or name; those rows count as
            // "(anonymous)" in the summaries.
            cmd.Parameters.AddWithValue("@u", userId > 0 ? userId : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@un", string.IsNullOrEmpty(userName) ? DBNull.Value : (object)userName);
            // A null source is stored as an empty string rather than NULL.
            cmd.Parameters.AddWithValue("@s", source ?? "");
            // A ten-second command timeout keeps a slow log insert from holding the page for the
            // default thirty seconds.
            cmd.CommandTimeout = 10;
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            // The exception is logged as a warning and not rethrown.
            _logger.LogWarning(ex, "Could not log BI usage for report {Id}.", dashboardId);
        }
    }

    /// <summary>
    /// Usage over the last <paramref name="days"/> days (30 when not positive). dashboardId 0 means
    /// every report; a null or empty userName means every user.
    /// </summary>
    public async Task<BiUsageSummary> SummaryAsync(int days, int dashboardId, string? userName)
    {
        // For example, days of 0 or -5 both become 30, and since is then 30 days before now in
        // UTC.
        if (days <= 0) days = 30;
        var s = new BiUsageSummary { Days = days };
        var since = DateTime.UtcNow.AddDays(-days);
        // "@dash = 0" and "@user IS NULL" each switch their filter off. The user test maps NULL
        // names to "(anonymous)", so that choice from FilterUsers matches those rows. The string
        // has leading and trailing spaces because it is placed between the FROM or JOIN and the
        // GROUP BY or ORDER BY.
        const string filter = " WHERE u.WhenUtc >= @since AND (@dash = 0 OR u.DashboardId = @dash)" +
                              " AND (@user IS NULL OR ISNULL(u.UserName,'(anonymous)') = @user) ";

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        // Every command shares the one open connection and the same window start. With filtered
        // set, it also adds @dash and @user, which only the queries containing the filter text
        // use. Each reader is disposed before the next command runs.
        SqlCommand Cmd(string sql, bool filtered)
        {
            var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@since", System.Data.SqlDbType.DateTime2).Value = since;
            if (filtered)
            {
                cmd.Parameters.AddWithValue("@dash", dashboardId);
                // A fixed NVarChar(200) type keeps the parameter typed for the IS NULL test when
                // no user is chosen.
                cmd.Parameters.Add("@user", System.Data.SqlDbType.NVarChar, 200).Value =
                    string.IsNullOrEmpty(userName) ? DBNull.Value : (object)userName;
            }
            return cmd;
        }

        // Top reports by views in the window.
        await using (var cmd = Cmd("SELECT TOP 20 u.DashboardId, d.Title, COUNT(*) AS Views, MAX(u.WhenUtc) AS LastUtc " +
                                   "FROM dbo.sqlp_bi_UsageLog u JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=u.DashboardId" + filter +
                                   "GROUP BY u.DashboardId, d.Title ORDER BY Views DESC", true))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                s.TopReports.Add(new BiUsageRow
                {
                    DashboardId = Convert.ToInt32(r["DashboardId"]),
                    Title = r["Title"] as string,
                    Views = Convert.ToInt32(r["Views"]),
                    LastText = Fmt(r["LastUtc"])
                });

        // Most active users.
        await using (var cmd = Cmd("SELECT TOP 20 ISNULL(u.UserName,'(anonymous)') AS UserName, COUNT(*) AS Views " +
                                   "FROM dbo.sqlp_bi_UsageLog u" + filter +
                                   "GROUP BY ISNULL(u.UserName,'(anonymous)') ORDER BY Views DESC", true))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                s.ByUser.Add(new BiUsageRow { UserName = r["UserName"] as string, Views = Convert.ToInt32(r["Views"]) });

        // Recent activity.
        await using (var cmd = Cmd("SELECT TOP 40 u.DashboardId, d.Title, u.UserName, u.Action, u.WhenUtc " +
                                   "FROM dbo.sqlp_bi_UsageLog u JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=u.DashboardId" + filter +
                                   "ORDER BY u.WhenUtc DESC", true))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                s.Recent.Add(new BiUsageRecent
                {
                    DashboardId = Convert.ToInt32(r["DashboardId"]),
                    Title = r["Title"] as string,
                    UserName = r["UserName"] == DBNull.Value ? "(anonymous)" : r["UserName"] as string,
                    Action = r["Action"] as string,
                    WhenText = Fmt(r["WhenUtc"])
                });

        // Counts every matching row, so TotalViews can exceed the sum of TopReports, which keeps
        // only the top 20.
        await using (var cmd = Cmd("SELECT COUNT(*) FROM dbo.sqlp_bi_UsageLog u" + filter, true))
            s.TotalViews = Convert.ToInt32(await cmd.ExecuteScalarAsync());

        // The filter choices ignore the report/user filters, so picking one never hides the others.
        await using (var cmd = Cmd("SELECT DISTINCT u.DashboardId, d.Title FROM dbo.sqlp_bi_UsageLog u " +
                                   "JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=u.DashboardId WHERE u.WhenUtc >= @since ORDER BY d.Title", false))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                s.FilterReports.Add(new BiUsageRow { DashboardId = Convert.ToInt32(r["DashboardId"]), Title = r["Title"] as string });

        // ORDER BY 1 sorts by the first selected column, the user name after the anonymous
        // mapping.
        await using (var cmd = Cmd("SELECT DISTINCT ISNULL(UserName,'(anonymous)') AS UserName FROM dbo.sqlp_bi_UsageLog " +
                                   "WHERE WhenUtc >= @since ORDER BY 1", false))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                s.FilterUsers.Add(r["UserName"] as string ?? "");

        // The result's lists stay empty when the window holds no rows, and TotalViews is then 0.
        return s;
    }
}
