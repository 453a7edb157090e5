/*
 * Reads one dashboard and its joined schedule from the planner database, runs the dashboard's
 * saved query against the registered server it names, and emails the result as an HTML report.
 * Generate drives the whole path. It loads the settings and stops with a text-log line when
 * recipients or the query are missing. It then reads table options and the title from the layout
 * JSON, resolves and decrypts the connection, applies the row threshold, and finally builds the
 * subject and body and sends. Threshold skips, successful sends and caught errors also add a row
 * to DbManager_ReportLog when that table exists. Exceptions are caught inside Generate, so callers
 * learn the outcome only from these logs.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseManager.Core;
using DatabaseManager.Providers;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Runs SQL Planner scheduled dashboard reports: loads the dashboard and its schedule, runs the
    /// saved query against the registered server, and emails the result as HTML.
    /// </summary>
    public static class DBManagerReportGenerator
    {
        /// <summary>
        /// Read fresh on every access; if the SQLPlanner_Compact_DB entry is absent the indexer
        /// yields null and reading ConnectionString throws, which Generate's catch turns into an
        /// ERROR log.
        /// </summary>
        private static string PlannerCs
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>
        /// Returns nothing; every outcome, including "not found", goes only to the text log or the
        /// report-log table.
        /// </summary>
        public static void Generate(long dashboardId)
        {
            try
            {
                // The schedule columns come through a LEFT JOIN, so a dashboard without a schedule
                // row reads them as DBNull; recipients then stays null and the run stops at the
                // recipients check.
                string dashName = null, dbName = null, query = null, recipients = null, userId = null, layout = null;
                int    serverId  = 0;
                bool   includeData = true;
                int    minRows = 0;
                DateTime? createdOn = null;
                string emailSubject = null;

                using (SqlConnection cn = new SqlConnection(PlannerCs))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT d.Name, d.ServerId, d.DbName, d.QueryText, d.AppUserId, d.LayoutJson, d.CreatedOn," +
                    "        s.Recipients, s.IncludeData, s.MinRows, s.EmailSubject" +
                    " FROM DbManager_Dashboards d" +
                    " LEFT JOIN DbManager_ScheduledReports s ON s.DashboardId = d.DashboardId" +
                    " WHERE d.DashboardId = @id", cn))
                {
                    cmd.Parameters.AddWithValue("@id", dashboardId);
                    cn.Open();
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // Only the first row is read, so if several schedule rows exist for one
                        // dashboard, the others are ignored.
                        if (!r.Read()) { Log("Dashboard " + dashboardId + " not found."); return; }
                        dashName  = r["Name"]     as string;
                        serverId  = r["ServerId"] == DBNull.Value ? 0 : Convert.ToInt32(r["ServerId"]);
                        dbName    = r["DbName"]   as string;
                        query     = r["QueryText"] as string;
                        userId    = r["AppUserId"] as string;
                        layout    = r["LayoutJson"] as string;
                        createdOn = r["CreatedOn"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["CreatedOn"]);
                        recipients = r["Recipients"] as string;
                        // A NULL IncludeData counts as true, so the table is suppressed only by an
                        // explicit false or by rawOn being off in the layout.
                        includeData = r["IncludeData"] == DBNull.Value || Convert.ToBoolean(r["IncludeData"]);
                        minRows = r["MinRows"] == DBNull.Value ? 0 : Convert.ToInt32(r["MinRows"]);
                        emailSubject = r["EmailSubject"] as string;
                    }
                }

                if (string.IsNullOrWhiteSpace(recipients))
                {
                    Log("No recipients configured for dashboard " + dashboardId + ".");
                    return;
                }
                if (string.IsNullOrWhiteSpace(query)) { Log("Dashboard " + dashboardId + " has no saved query."); return; }

                // The raw-table flag, its row cap and the report title from the saved layout.
                bool rawOn;
                int  rawCap;
                string reportTitle;
                ReadLayout(layout, out rawOn, out rawCap, out reportTitle);
                // The table needs both switches: the schedule's IncludeData and the layout's
                // rawOn, which defaults to false when absent.
                bool showTable = includeData && rawOn;
                // Without a report title the email heading is the dashboard's name.
                string emailTitle = string.IsNullOrEmpty(reportTitle) ? dashName : reportTitle;

                // A NULL ServerId becomes 0 here, and when no server row matches, recipients get a
                // short failure email instead of a report.
                ConnectionInfo info = LoadConnection(serverId);
                if (info == null) { LogAndMail(recipients, dashName, dashboardId, "The target connection could not be loaded.", true); return; }

                // The query fetches every row so the threshold and the Rows figure use the true
                // count. BuildHtml limits the table to rawCap rows.
                QueryResult res = ProviderFactory.GetProvider(info).ExecuteQuery(dbName, query, int.MaxValue);
                DataTable data = res != null ? res.Data : null;
                int rows = data == null ? 0 : data.Rows.Count;

                // The threshold means "more than": with minRows 5, a result of 5 rows is skipped
                // and 6 rows are sent; minRows 0 or less turns the check off.
                if (minRows > 0 && rows <= minRows)
                {
                    Log("Dashboard " + dashboardId + ": " + rows + " row(s) found, need more than " + minRows + " — no email sent.");
                    LogRun(dashboardId, userId, recipients, "SKIPPED", rows + " row(s); threshold is more than " + minRows);
                    return;
                }

                string html    = BuildHtml(emailTitle, dbName, info, data, showTable, createdOn, rawCap);
                string subject = BuildSubject(emailSubject, emailTitle, rows, dbName, info);

                // The recipient string goes to the sender exactly as stored; no splitting or
                // validation happens here.
                SQLTaskRunConsoleApp.SendEmailToClient.SendEmail(recipients, subject, html);
                LogRun(dashboardId, userId, recipients, "OK",
                    "Sent " + (data==null?0:data.Rows.Count) + " rows.");
                Log("Report for dashboard " + dashboardId + " sent to " + recipients);
            }
            catch (Exception ex)
            {
                Log("Report generation failed for dashboard " + dashboardId + ": " + ex.Message);
                // No user or recipients are known at this point, so the ERROR row stores NULL for
                // both.
                try { LogRun(dashboardId, null, null, "ERROR", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns null when no RegisteredServers row matches; a NULL password is decrypted as an
        /// empty string, using the key exposed by SendEmailToClient.
        /// </summary>
        private static ConnectionInfo LoadConnection(int serverId)
        {
            using (SqlConnection cn = new SqlConnection(PlannerCs))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT Technology, ServerName, Host, Port, Username, EncryptedPassword, DefaultDatabase, UseEncryption" +
                " FROM RegisteredServers WHERE ServerId = @id", cn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                cn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // Text columns use ToString, so a DBNull Technology, ServerName, Host or
                    // Username becomes an empty string rather than null.
                    return new ConnectionInfo
                    {
                        Technology = r["Technology"].ToString(),
                        ServerName = r["ServerName"].ToString(),
                        Host = r["Host"].ToString(),
                        Port = r["Port"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["Port"]),
                        Username = r["Username"].ToString(),
                        Password = CryptoEngine.Decrypt(r["EncryptedPassword"] == DBNull.Value ? "" : r["EncryptedPassword"].ToString(), SQLTaskRunConsoleApp.SendEmailToClient.CredentialKey),
                        DefaultDatabase = r["DefaultDatabase"] == DBNull.Value ? null : r["DefaultDatabase"].ToString(),
                        UseEncryption = r["UseEncryption"] != DBNull.Value && Convert.ToBoolean(r["UseEncryption"])
                    };
                }
            }
        }

        // Pulls the raw-data flag and cap out of the dashboard's saved configuration JSON.
        // rawOn -> data table included, rawCap -> how many rows to put in it.
        private static void ReadLayout(string layoutJson, out bool rawOn, out int rawCap)
        {
            string reportTitle;
            // Keeps the older two-value signature working by calling the four-value overload and
            // discarding the title.
            ReadLayout(layoutJson, out rawOn, out rawCap, out reportTitle);
        }

        private static string BuildSubject(string template, string displayName, int rowCount, string dbName, ConnectionInfo info)
        {
            // The fallback name fills both {dashboard} and the default subject when the title is
            // null.
            string name = displayName ?? "Dashboard";
            // No subject saved → the default one.
            if (string.IsNullOrWhiteSpace(template))
                return "SQL Planner report: " + name + " (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")";

            string t = template;
            // Tokens match in any case, so {Dashboard} and {DASHBOARD} both work; for example
            // "{dashboard}: {rows} rows" with title Sales and 42 rows becomes "Sales: 42 rows".
            t = Regex.Replace(t, @"\{dashboard\}", name,                              RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\{rows\}",      rowCount.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\{date\}",      DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\{db\}",        dbName ?? "",                        RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\{server\}",    info == null ? "" : (info.ServerName ?? ""), RegexOptions.IgnoreCase);

            // Email subjects must fit on one line.
            t = t.Replace("\r", " ").Replace("\n", " ").Trim();
            if (t.Length == 0) t = "SQL Planner report: " + name;
            // Subjects longer than 300 characters are cut at exactly 300, with no marker added.
            return t.Length > 300 ? t.Substring(0, 300) : t;
        }

        /// <summary>
        /// The defaults hold whenever the JSON is empty or a key is missing: no table, a 1000-row
        /// cap and no title.
        /// </summary>
        private static void ReadLayout(string layoutJson, out bool rawOn, out int rawCap, out string reportTitle)
        {
            rawOn    = false;
            rawCap   = 1000;
            reportTitle = null;
            if (string.IsNullOrEmpty(layoutJson)) return;

            try
            {
                Match m;
                // A regex is used instead of a JSON parser, so the first "rawOn" anywhere in the
                // text wins, even one inside a nested object.
                m = Regex.Match(layoutJson, "\"rawOn\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
                if (m.Success) rawOn = m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);

                Match c = Regex.Match(layoutJson, "\"rawCap\"\\s*:\\s*(\\d+)");
                int parsed;
                // The cap is clamped to 5000: a saved 8000 becomes 5000, while 0, or digits too
                // large for int.TryParse, leave the default 1000.
                if (c.Success && int.TryParse(c.Groups[1].Value, out parsed) && parsed > 0)
                    rawCap = Math.Min(parsed, 5000);

                // The pattern accepts a quoted string with backslash escapes, so a title
                // containing \" is matched whole instead of ending at the escaped quote.
                Match tm = Regex.Match(layoutJson, "\"reportTitle\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (tm.Success)
                {
                    // Only \" and \\ are unescaped; other JSON escapes such as \n stay as literal
                    // backslash text, and a whitespace-only title is ignored.
                    string t = tm.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                    if (t.Trim().Length > 0) reportTitle = t;
                }
            }
            catch { /* fall back to the defaults — header only */ }
        }

        /// <summary>
        /// Builds one self-contained HTML fragment with inline styles: a header band, a KPI strip,
        /// then either the data table or a note saying it is hidden.
        /// </summary>
        private static string BuildHtml(string name, string dbName, ConnectionInfo info, DataTable data,
                                        bool showTable, DateTime? createdOn, int rawCap)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<div style='font-family:Segoe UI,Arial,sans-serif;color:#222;'>");
            sb.Append("<div style='background:#0f2238;color:#fff;padding:14px 18px;border-radius:6px 6px 0 0;'>")
              .Append("<h2 style='margin:0;font-size:18px;'>SQL Planner — ").Append(Enc(name ?? "Dashboard")).Append("</h2>")
              .Append("<div style='opacity:.8;font-size:12px;'>").Append(Enc(info == null ? "" : info.ServerName)).Append(" · ")
              .Append(Enc(dbName ?? "")).Append("</div>")
              .Append("<div style='opacity:.8;font-size:12px;margin-top:2px;'>")
              .Append(createdOn.HasValue ? "Dashboard created " + createdOn.Value.ToString("yyyy-MM-dd HH:mm") + " UTC · " : "")
              .Append("Data run ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append(" (server local time)")
              .Append("</div></div>");

            // These counts cover the full result set, not the capped table, so the Rows KPI
            // reports the true total.
            int rows = data == null ? 0 : data.Rows.Count;
            int cols = data == null ? 0 : data.Columns.Count;

            sb.Append("<div style='padding:14px 18px;border:1px solid #e3e8ee;border-top:none;'>");

            // KPI strip — row and column counts
            sb.Append("<table cellpadding='0' cellspacing='0' style='width:100%;margin-bottom:12px;'><tr>");
            sb.Append(Kpi("Rows", rows.ToString("N0", CultureInfo.InvariantCulture)));
            sb.Append(Kpi("Columns", cols.ToString(CultureInfo.InvariantCulture)));
            sb.Append("</tr></table>");

            // Either the raw-data table (when the user had it on in the dashboard) or a short
            // explanation of how to get it.
            if (showTable && data != null)
            {
                sb.Append("<table cellpadding='6' cellspacing='0' style='border-collapse:collapse;width:100%;font-size:12px;'>");
                sb.Append("<tr>");
                foreach (DataColumn c in data.Columns)
                    sb.Append("<th style='background:#eef3f8;border:1px solid #d9e0e7;text-align:left;'>")
                      .Append(Enc(c.ColumnName)).Append("</th>");
                sb.Append("</tr>");

                // The 1000 fallback repeats ReadLayout's default for callers that pass a cap of
                // zero or less.
                int limit = rawCap > 0 ? rawCap : 1000;
                int shown = 0;
                foreach (DataRow r in data.Rows)
                {
                    // The post-increment compares before counting, so with limit 2 rows one and
                    // two are written and the third stops the loop.
                    if (shown++ >= limit) break;
                    sb.Append("<tr>");
                    foreach (DataColumn c in data.Columns)
                        sb.Append("<td style='border:1px solid #eef1f4;'>")
                          .Append(Enc(Convert.ToString(r[c]))).Append("</td>");
                    sb.Append("</tr>");
                }
                sb.Append("</table>");

                // The footnote appears only when rows were actually cut, for example "Showing the
                // first 1,000 of 2,345 rows."
                if (rows > limit)
                    sb.Append("<p style='color:#888;font-size:11px;'>Showing the first ")
                      .Append(limit.ToString("N0", CultureInfo.InvariantCulture)).Append(" of ")
                      .Append(rows.ToString("N0", CultureInfo.InvariantCulture)).Append(" rows.</p>");
            }
            else if (!showTable)
            {
                sb.Append("<p style='color:#888;font-size:12px;'>The data table is not included in this ")
                  .Append("report. Turn on <b>Raw data</b> in the dashboard (and save it) to include ")
                  .Append("the rows here.</p>");
            }

            sb.Append("<p style='color:#9aa5b1;font-size:11px;margin-top:14px;'>Automated report from SQL Planner Database Manager.</p>");
            sb.Append("</div></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Both label and value are escaped, so callers may pass raw text; the value is already
        /// formatted by the caller.
        /// </summary>
        private static string Kpi(string label, string value)
        {
            return "<td style='padding:6px 10px;'><div style='border:1px solid #e3e8ee;border-radius:6px;padding:10px 14px;'>"
                 + "<div style='font-size:22px;font-weight:700;color:#2f6fb3;'>" + Enc(value) + "</div>"
                 + "<div style='font-size:11px;color:#8a97a5;text-transform:uppercase;'>" + Enc(label) + "</div>"
                 + "</div></td>";
        }

        // One row per run in DbManager_ReportLog, when that table exists.
        private static void LogRun(long dashboardId, string appUserId, string recipients, string status, string detail)
        {
            try
            {
                // The OBJECT_ID guard turns the insert into a no-op when the log table is absent,
                // and CreatedOn comes from the database's UTC clock.
                using (SqlConnection cn = new SqlConnection(PlannerCs))
                using (SqlCommand cmd = new SqlCommand(
                    "IF OBJECT_ID('dbo.DbManager_ReportLog','U') IS NOT NULL " +
                    "INSERT INTO DbManager_ReportLog (DashboardId, AppUserId, Recipients, Status, Detail, CreatedOn) VALUES (@d,@u,@r,@s,@x,GETUTCDATE())", cn))
                {
                    cmd.Parameters.AddWithValue("@d", dashboardId);
                    // Nulls are sent as DBNull because AddWithValue with a null value would leave
                    // the parameter without a value and the command would fail.
                    cmd.Parameters.AddWithValue("@u", (object)appUserId  ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@r", (object)recipients ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@s", (object)status     ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@x", (object)detail     ?? DBNull.Value);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { /* logging must never cost the email */ }
        }

        private static void LogAndMail(string recipients, string name, long id, string message, bool isError)
        {
            // Still email the recipients so they know it failed
            try
            {
                // The failure email carries only the escaped message; a send error is swallowed so
                // the text log line below is still written.
                SQLTaskRunConsoleApp.SendEmailToClient.SendEmail(recipients,
                    "SQL Planner report issue: " + (name ?? "#" + id),
                    "<p>" + Enc(message) + "</p>");
            }
            catch { }
            Log(message);
        }

        private static void Log(string msg)
        {
            try
            {
                // The setting is used as a prefix, not a folder: "logs\" yields
                // logs\DBManagerReport.txt, and an empty setting writes nothing.
                string logBase = ConfigurationManager.AppSettings["LogFilePath"];
                if (!string.IsNullOrEmpty(logBase))
                    File.AppendAllText(logBase + "DBManagerReport.txt",
                        DateTime.Now + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Null and empty both give "".
        /// </summary>
        private static string Enc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The ampersand is replaced first so that the &lt; and &gt; entities added afterwards
            // are not escaped a second time.
            return s.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;");
        }

    }
}
