/*
 * Records BI report views in dbo.sqlp_bi_UsageLog and reads them back as a summary for the usage
 * page. Log writes one row per call and swallows any failure. Summary runs six queries on one
 * connection over a window of the last N days. Four of them honour the optional report and user
 * filters; the other two ignore them so they can fill the filter dropdowns. The row classes carry
 * results with timestamps already turned into local-time display text. Without a connection
 * string, Log does nothing and Summary returns empty lists.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DatabaseManager.Bi
{
    /// <summary>Simple view log for the BI pages — which reports get opened and by whom.</summary>
    public class sqlp_bi_UsageRow
    {
        /// <summary>
        /// One shape serves three lists. Top reports fill DashboardId, Title, Views and LastText;
        /// by-user rows fill UserName and Views; filter options fill DashboardId and Title. Fields
        /// a list does not use keep their defaults.
        /// </summary>
        public int    DashboardId { get; set; }
        public string Title       { get; set; }
        public string UserName    { get; set; }
        public int    Views       { get; set; }
        public string LastText    { get; set; }   // already formatted in local time for display
    }

    /// <summary>
    /// One log entry for the recent-activity list. A NULL UserName arrives as "(anonymous)" and
    /// WhenText is local display text.
    /// </summary>
    public class sqlp_bi_UsageRecent
    {
        public int    DashboardId { get; set; }
        public string Title       { get; set; }
        public string UserName    { get; set; }
        public string Action      { get; set; }
        public string WhenText    { get; set; }
    }

    public class sqlp_bi_UsageSummary
    {
        /// <summary>
        /// The window actually used, after a non-positive request has been defaulted to 30.
        /// </summary>
        public int                       Days        { get; set; }
        public int                       TotalViews  { get; set; }
        public List<sqlp_bi_UsageRow>    TopReports  { get; set; }
        public List<sqlp_bi_UsageRow>    ByUser      { get; set; }
        public List<sqlp_bi_UsageRecent> Recent      { get; set; }
        public List<sqlp_bi_UsageRow>    FilterReports { get; set; }   // distinct report options for the filter dropdown
        public List<string>              FilterUsers   { get; set; }   // distinct user options for the filter dropdown
    }

    public static class sqlp_bi_UsageStore
    {
        /// <summary>
        /// Returns null instead of throwing, so Log and Summary can quietly do nothing.
        /// </summary>
        static string Cs
        {
            get
            {
                var cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                return cs != null ? cs.ConnectionString : null;
            }
        }

        // WhenUtc is stored as UTC. Convert to the server's local time for display.
        static string Fmt(object utc)
        {
            // NULL gives an empty string. The value is marked as UTC before conversion, so what is
            // shown depends on the server's time zone. The format is day, short month name,
            // four-digit year and 24-hour time.
            if (utc == null || utc == DBNull.Value) return "";
            var d = DateTime.SpecifyKind(Convert.ToDateTime(utc), DateTimeKind.Utc);
            return d.ToLocalTime().ToString("dd MMM yyyy HH:mm");
        }

        /// <summary>Writes a usage row.</summary>
        public static void Log(int dashboardId, int userId, string userName, string action, string source)
        {
            try
            {
                var cs = Cs;
                // A missing connection string or a dashboard id of 0 or less skips the write. The
                // insert does not supply WhenUtc.
                if (string.IsNullOrEmpty(cs) || dashboardId <= 0) return;
                using (var cn = new System.Data.SqlClient.SqlConnection(cs))
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO dbo.sqlp_bi_UsageLog(DashboardId,Action,AppUserId,UserName,Source) VALUES(@d,@a,@u,@un,@s)";
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@d",  System.Data.SqlDbType.Int)       { Value = dashboardId });
                    // A null action becomes "open" and a null source becomes an empty string. A
                    // userId of 0 or less and an empty userName are stored as NULL. The summary
                    // queries show a NULL name as "(anonymous)".
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@a",  System.Data.SqlDbType.NVarChar, 20) { Value = action ?? "open" });
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@u",  System.Data.SqlDbType.Int)       { Value = userId > 0 ? (object)userId : DBNull.Value });
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@un", System.Data.SqlDbType.NVarChar, 200) { Value = string.IsNullOrEmpty(userName) ? (object)DBNull.Value : userName });
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@s",  System.Data.SqlDbType.NVarChar, 20) { Value = source ?? "" });
                    // A 10-second limit keeps a slow database from holding up the page for long.
                    cmd.CommandTimeout = 10;
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { /* logging must never break the page load */ }
        }

        /// <summary>Pulls the usage summary for the BI usage page. Defaults to the last 30 days.</summary>
        public static sqlp_bi_UsageSummary Summary(int days, int dashboardId, string userName)
        {
            // For example, days = 7 sets since to now (UTC) minus 7 × 24 hours, and every query
            // compares WhenUtc against that.
            if (days <= 0) days = 30;
            bool hasUser = !string.IsNullOrEmpty(userName);
            var s = new sqlp_bi_UsageSummary
            {
                Days = days,
                TopReports = new List<sqlp_bi_UsageRow>(),
                ByUser = new List<sqlp_bi_UsageRow>(),
                Recent = new List<sqlp_bi_UsageRecent>(),
                FilterReports = new List<sqlp_bi_UsageRow>(),
                FilterUsers = new List<string>()
            };
            var cs = Cs;
            // Returning early still gives non-empty list objects, so the page can render with
            // nothing in them.
            if (string.IsNullOrEmpty(cs)) return s;

            DateTime since = DateTime.UtcNow.AddDays(-days);   // stored as UTC

            // @dash = 0 means "all reports". @user is NULL when no user filter is applied.
            Action<SqlCommand> addFilters = cmd =>
            {
                // The lambda captures since, dashboardId and hasUser, so all four filtered queries
                // use the same window. The user filter compares against
                // ISNULL(UserName,'(anonymous)'), so passing "(anonymous)" selects the rows logged
                // without a name.
                cmd.Parameters.Add(new SqlParameter("@since", System.Data.SqlDbType.DateTime2) { Value = since });
                cmd.Parameters.Add(new SqlParameter("@dash",  System.Data.SqlDbType.Int)        { Value = dashboardId });
                cmd.Parameters.Add(new SqlParameter("@user",  System.Data.SqlDbType.NVarChar, 200) { Value = hasUser ? (object)userName : DBNull.Value });
            };

            using (var cn = new SqlConnection(cs))
            {
                // One connection serves all six queries. Each reader is disposed before the next
                // command runs, since the connection holds only one open reader at a time.
                cn.Open();
                // Top reports by views — shows only reports that have > 0 views in the window
                using (var cmd = cn.CreateCommand())
                {
                    // The join drops log rows whose dashboard no longer exists. Reports with equal
                    // view counts come back in no fixed order.
                    cmd.CommandText =
                        "SELECT TOP 20 u.DashboardId, d.Title, COUNT(*) AS Views, MAX(u.WhenUtc) AS LastUtc " +
                        "FROM dbo.sqlp_bi_UsageLog u JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=u.DashboardId " +
                        " WHERE u.WhenUtc >= @since AND (@dash = 0 OR u.DashboardId = @dash) " +
                        " AND (@user IS NULL OR ISNULL(u.UserName,'(anonymous)') = @user) " +
                        "GROUP BY u.DashboardId, d.Title ORDER BY Views DESC";
                    addFilters(cmd);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            s.TopReports.Add(new sqlp_bi_UsageRow
                            {
                                DashboardId = Convert.ToInt32(r["DashboardId"]),
                                Title       = r["Title"] as string,
                                Views       = Convert.ToInt32(r["Views"]),
                                LastText    = Fmt(r["LastUtc"])
                            });
                }

                // Most active users by views — shows only users with > 0 views in the window
                using (var cmd = cn.CreateCommand())
                {
                    // There is no dashboard join here, so views of dashboards that no longer exist
                    // still count. This list and the total can therefore include more than the
                    // top-reports list shows.
                    cmd.CommandText =
                        "SELECT TOP 20 ISNULL(u.UserName,'(anonymous)') AS UserName, COUNT(*) AS Views " +
                        "FROM dbo.sqlp_bi_UsageLog u " +
                        " WHERE u.WhenUtc >= @since AND (@dash = 0 OR u.DashboardId = @dash) " +
                        " AND (@user IS NULL OR ISNULL(u.UserName,'(anonymous)') = @user) " +
                        "GROUP BY ISNULL(u.UserName,'(anonymous)') ORDER BY Views DESC";
                    addFilters(cmd);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            s.ByUser.Add(new sqlp_bi_UsageRow
                            {
                                UserName = r["UserName"] as string,
                                Views    = Convert.ToInt32(r["Views"])
                            });
                }

                // Recent activity
                using (var cmd = cn.CreateCommand())
                {
                    // The 40 newest entries in the window. NULL names are mapped to "(anonymous)"
                    // in C#, matching the ISNULL used in the other queries.
                    cmd.CommandText =
                        "SELECT TOP 40 u.DashboardId, d.Title, u.UserName, u.Action, u.WhenUtc " +
                        "FROM dbo.sqlp_bi_UsageLog u JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=u.DashboardId " +
                        " WHERE u.WhenUtc >= @since AND (@dash = 0 OR u.DashboardId = @dash) " +
                        " AND (@user IS NULL OR ISNULL(u.UserName,'(anonymous)') = @user) " +
                        "ORDER BY u.WhenUtc DESC";
                    addFilters(cmd);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            s.Recent.Add(new sqlp_bi_UsageRecent
                            {
                                DashboardId = Convert.ToInt32(r["DashboardId"]),
                                Title       = r["Title"] as string,
                                UserName    = r["UserName"] == DBNull.Value ? "(anonymous)" : r["UserName"] as string,
                                Action      = r["Action"] as string,
                                WhenText    = Fmt(r["WhenUtc"])
                            });
                }

                // Total count (for headline "total views" tile)
                using (var cmd = cn.CreateCommand())
                {
                    // Also unjoined, so it counts every matching log row, whether or not its
                    // dashboard still exists.
                    cmd.CommandText =
                        "SELECT COUNT(*) FROM dbo.sqlp_bi_UsageLog u " +
                        " WHERE u.WhenUtc >= @since AND (@dash = 0 OR u.DashboardId = @dash) " +
                        " AND (@user IS NULL OR ISNULL(u.UserName,'(anonymous)') = @user) ";
                    addFilters(cmd);
                    s.TotalViews = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Distinct reports / users seen in the window — for the filter dropdowns.
                // These stay independent of dashboardId/userName so the dropdowns always
                // show all available choices (otherwise picking one would hide the others).
                using (var cmd = cn.CreateCommand())
                {
                    // Binds only @since, leaving out the report and user filters. DISTINCT applies
                    // to the (DashboardId, Title) pair.
                    cmd.CommandText =
                        "SELECT DISTINCT u.DashboardId, d.Title FROM dbo.sqlp_bi_UsageLog u " +
                        "JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=u.DashboardId " +
                        "WHERE u.WhenUtc >= @since ORDER BY d.Title";
                    cmd.Parameters.Add(new SqlParameter("@since", System.Data.SqlDbType.DateTime2) { Value = since });
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            s.FilterReports.Add(new sqlp_bi_UsageRow
                            {
                                DashboardId = Convert.ToInt32(r["DashboardId"]),
                                Title       = r["Title"] as string
                            });
                }
                using (var cmd = cn.CreateCommand())
                {
                    // ORDER BY 1 sorts on the computed name column, so "(anonymous)" takes its
                    // place among the real names.
                    cmd.CommandText =
                        "SELECT DISTINCT ISNULL(UserName,'(anonymous)') AS UserName " +
                        "FROM dbo.sqlp_bi_UsageLog WHERE WhenUtc >= @since ORDER BY 1";
                    cmd.Parameters.Add(new SqlParameter("@since", System.Data.SqlDbType.DateTime2) { Value = since });
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            s.FilterUsers.Add(r["UserName"] as string);
                }
            }
            return s;
        }
    }
}
