/*
 * Runs one report from start to end. GenerateAsync reads the dashboard row joined to its schedule
 * row and stops with a log line when the dashboard, its recipients or its query is missing. It
 * then parses display settings with ReadLayout and loads the target server through LoadConnection.
 * Next it runs the saved query through a provider and applies the MinRows threshold. Last,
 * BuildHtml and BuildSubject produce the message, which goes to EmailSender. Outcomes are recorded
 * two ways: Log writes a text file or the console, and LogRun inserts an audit row.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using DatabaseManager.Core;
using DatabaseManager.Providers;

namespace DatabaseManagerReportGenerator;

// Runs one saved dashboard (looked up in DbManager_Dashboards by its numeric id), rebuilds
// the data part -- rows + KPI summary -- from the saved query text, and emails it to the
// recipients stored in DbManager_ScheduledReports. includeData still applies: when off,
// only the KPI summary is emailed.
public static class ReportRunner
{
    /// <summary>
    /// Every exception is caught inside this method, so a caller cannot tell success from failure
    /// by an exception; results show only in the logs.
    /// </summary>
    public static async Task GenerateAsync(string connectionString, string cryptoKey, long dashboardId, string? logFilePath)
    {
        try
        {
            string? name = null, dbName = null, queryText = null, layoutJson = null;
            int serverId = 0;
            string? recipients = null, appUserId = null, emailSubjectTemplate = null;
            bool includeData = true;
            int minRows = 0;
            // These defaults match the LEFT JOIN: with no DbManager_ScheduledReports row the
            // schedule columns are NULL, so includeData stays true and minRows 0, while the null
            // recipients stop the run below.
            DateTime? createdOn = null;

            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(@"SELECT d.Name, d.ServerId, d.DbName, d.QueryText, d.AppUserId, d.LayoutJson, d.CreatedOn,
       s.Recipients, s.IncludeData, s.MinRows, s.EmailSubject
  FROM DbManager_Dashboards d LEFT JOIN DbManager_ScheduledReports s ON s.DashboardId = d.DashboardId
 WHERE d.DashboardId = @id", connection))
            {
                command.Parameters.AddWithValue("@id", dashboardId);
                connection.Open();
                using var reader = command.ExecuteReader();
                // Only the first row is read, so if several schedule rows share a DashboardId,
                // only the first one returned is used.
                if (!reader.Read()) { Log(logFilePath, "Dashboard " + dashboardId + " not found."); return; }
                name = reader["Name"] as string;
                // A NULL ServerId becomes 0, and LoadConnection then looks up ServerId 0.
                serverId = reader["ServerId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ServerId"]);
                dbName = reader["DbName"] as string;
                queryText = reader["QueryText"] as string;
                appUserId = reader["AppUserId"] as string;
                layoutJson = reader["LayoutJson"] as string;
                createdOn = reader["CreatedOn"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["CreatedOn"]);
                recipients = reader["Recipients"] as string;
                // A NULL IncludeData counts as true, so only an explicit false hides the table.
                includeData = reader["IncludeData"] == DBNull.Value || Convert.ToBoolean(reader["IncludeData"]);
                minRows = reader["MinRows"] == DBNull.Value ? 0 : Convert.ToInt32(reader["MinRows"]);
                emailSubjectTemplate = reader["EmailSubject"] as string;
            }

            if (string.IsNullOrWhiteSpace(recipients))
            {
                Log(logFilePath, "No recipients configured for dashboard " + dashboardId + ".");
                return;
            }
            if (string.IsNullOrWhiteSpace(queryText))
            {
                Log(logFilePath, "Dashboard " + dashboardId + " has no saved query.");
                return;
            }

            ReadLayout(layoutJson, out bool rawOn, out int rawCap, out string? reportTitle);
            // The table appears only when both the schedule and the saved layout allow it; e.g.
            // includeData true with no rawOn key in the layout gives false, because ReadLayout
            // defaults rawOn to false.
            bool showTable = includeData && rawOn;
            // A custom title wins over the dashboard name, and "Dashboard" is used when neither is
            // set.
            string displayName = string.IsNullOrEmpty(reportTitle) ? (name ?? "Dashboard") : reportTitle;

            var info = LoadConnection(connectionString, cryptoKey, serverId);
            if (info == null)
            {
                LogRun(connectionString, dashboardId, appUserId, recipients, "ERROR", "The target connection could not be loaded.");
                Log(logFilePath, "Dashboard " + dashboardId + ": target connection could not be loaded.");
                return;
            }
            var provider = ProviderFactory.GetProvider(info);
            // The query itself is not capped here, so the row count and the MinRows check see every
            // row. BuildHtml caps the rendered table at rawCap.
            var queryResult = provider.ExecuteQuery(dbName!, queryText!, int.MaxValue);
            var data = queryResult?.Data;
            // A null result or null Data counts as zero rows, so it is treated as an empty result
            // and not as an error.
            int rowCount = data?.Rows.Count ?? 0;

            // The threshold is "more than": with MinRows 5, five rows are skipped and six are
            // sent; a MinRows of 0 or NULL turns the check off.
            if (minRows > 0 && rowCount <= minRows)
            {
                Log(logFilePath, "Dashboard " + dashboardId + ": " + rowCount + " row(s) found, need more than " + minRows + " -- no email sent.");
                LogRun(connectionString, dashboardId, appUserId, recipients, "SKIPPED", rowCount + " row(s); threshold is more than " + minRows);
                return;
            }

            string html = BuildHtml(displayName, dbName, info, data, showTable, createdOn, rawCap);
            string subject = BuildSubject(emailSubjectTemplate, displayName, rowCount, dbName, info);
            // The recipients are passed as one string; how it is split depends on the delivery
            // route EmailSender picks.
            await EmailSender.SendAsync(connectionString, cryptoKey, recipients!, subject, html);
            // The OK row is written only after SendAsync returns; a failed send goes to the catch
            // block and is logged as ERROR.
            LogRun(connectionString, dashboardId, appUserId, recipients, "OK", "Sent " + rowCount + " rows.");
            Log(logFilePath, "Report for dashboard " + dashboardId + " sent to " + recipients);
        }
        catch (Exception ex)
        {
            Log(logFilePath, "Report generation failed for dashboard " + dashboardId + ": " + ex.Message);
            // The locals read inside the try are not in scope here, so this audit row carries only
            // the id, the status and the message.
            try { LogRun(connectionString, dashboardId, null, null, "ERROR", ex.Message); } catch { }
        }
    }

    /// <summary>
    /// Returns null when no RegisteredServers row matches, and GenerateAsync reports that as ERROR.
    /// NULL text columns become "" through DBNull.ToString, NULL Port and DefaultDatabase stay
    /// null, a NULL EncryptedPassword is decrypted as "", and a NULL UseEncryption is false.
    /// </summary>
    private static ConnectionInfo? LoadConnection(string connectionString, string cryptoKey, int serverId)
    {
        using var connection = new SqlConnection(connectionString);
        using var command = new SqlCommand("SELECT Technology, ServerName, Host, Port, Username, EncryptedPassword, DefaultDatabase, UseEncryption FROM RegisteredServers WHERE ServerId = @id", connection);
        command.Parameters.AddWithValue("@id", serverId);
        connection.Open();
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new ConnectionInfo
        {
            Technology = reader["Technology"].ToString()!,
            ServerName = reader["ServerName"].ToString()!,
            Host = reader["Host"].ToString()!,
            Port = reader["Port"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["Port"]),
            Username = reader["Username"].ToString()!,
            Password = SQLPlanner.Services.CryptoEngine.Decrypt(reader["EncryptedPassword"] == DBNull.Value ? "" : reader["EncryptedPassword"].ToString()!, cryptoKey),
            DefaultDatabase = reader["DefaultDatabase"] == DBNull.Value ? null : reader["DefaultDatabase"].ToString(),
            UseEncryption = reader["UseEncryption"] != DBNull.Value && Convert.ToBoolean(reader["UseEncryption"]),
        };
    }

    /// <summary>
    /// Fills the placeholders {dashboard}, {rows}, {date}, {db} and {server}, matched
    /// case-insensitively. E.g. "{Dashboard}: {rows} rows" with name Sales and 1234 rows gives
    /// "Sales: 1234 rows", with no group separator. The lambdas keep any "$" in the values literal,
    /// since a MatchEvaluator result is not read as a substitution pattern.
    /// </summary>
    private static string BuildSubject(string? template, string displayName, int rowCount, string? dbName, ConnectionInfo info)
    {
        string safeName = displayName ?? "Dashboard";
        if (string.IsNullOrWhiteSpace(template))
            return "SQL Planner report: " + safeName + " (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")";
        string subject = template!;
        subject = Regex.Replace(subject, @"\{dashboard\}", _ => safeName, RegexOptions.IgnoreCase);
        subject = Regex.Replace(subject, @"\{rows\}", _ => rowCount.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
        subject = Regex.Replace(subject, @"\{date\}", _ => DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegexOptions.IgnoreCase);
        subject = Regex.Replace(subject, @"\{db\}", _ => dbName ?? "", RegexOptions.IgnoreCase);
        subject = Regex.Replace(subject, @"\{server\}", _ => info.ServerName ?? "", RegexOptions.IgnoreCase);
        // Line breaks become spaces so the subject stays a single header line; a template that
        // trims to nothing falls back to the default subject.
        subject = subject.Replace("\r", " ").Replace("\n", " ").Trim();
        if (subject.Length == 0) subject = "SQL Planner report: " + safeName;
        // Subjects longer than 300 characters are cut to their first 300.
        return subject.Length > 300 ? subject.Substring(0, 300) : subject;
    }

    // Pulls the display settings out of the saved layout JSON with regexes.
    // rawOn: was the "Raw data" toggle on? rawCap: the row cap it was saved with.
    // reportTitle: the optional custom header title.
    private static void ReadLayout(string? layoutJson, out bool rawOn, out int rawCap, out string? reportTitle)
    {
        // These defaults stand for any layout that lacks a key, is null or empty, or throws during
        // matching.
        rawOn = false; rawCap = 1000; reportTitle = null;
        if (string.IsNullOrEmpty(layoutJson)) return;
        try
        {
            // Each regex takes the first match anywhere in the text rather than parsing the JSON,
            // so a nested key with the same name also counts.
            var mOn = Regex.Match(layoutJson!, @"""rawOn""\s*:\s*(true|false)", RegexOptions.IgnoreCase);
            if (mOn.Success) rawOn = mOn.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            var mCap = Regex.Match(layoutJson!, @"""rawCap""\s*:\s*(\d+)");
            // The cap is clamped: 0 keeps 1000, 20000 becomes 5000, and digits too large for int
            // fail TryParse and keep 1000.
            if (mCap.Success && int.TryParse(mCap.Groups[1].Value, out int cap) && cap > 0) rawCap = Math.Min(cap, 5000);
            var mTitle = Regex.Match(layoutJson!, @"""reportTitle""\s*:\s*""((?:[^""\\]|\\.)*)""");
            if (mTitle.Success)
            {
                string t = mTitle.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                if (t.Trim().Length > 0) reportTitle = t;
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds the mail body: a header with title, server, database and times, then a KPI strip of
    /// row and column counts, then the capped data table or a note saying the table is left out.
    /// </summary>
    private static string BuildHtml(string name, string? dbName, ConnectionInfo info, DataTable? data, bool showTable, DateTime? createdOn, int rawCap)
    {
        var sb = new StringBuilder();
        sb.Append("<div style='font-family:Segoe UI,Arial,sans-serif;color:#222;'>");
        sb.Append("<div style='background:#0f2238;color:#fff;padding:14px 18px;border-radius:6px 6px 0 0;'>")
          .Append("<h2 style='margin:0;font-size:18px;'>SQL Planner — ").Append(Enc(name)).Append("</h2>")
          .Append("<div style='opacity:.8;font-size:12px;'>").Append(Enc(info.ServerName)).Append(" &middot; ").Append(Enc(dbName ?? "")).Append("</div>")
          .Append("<div style='opacity:.8;font-size:12px;margin-top:2px;'>").Append(createdOn.HasValue ? "Dashboard created " + createdOn.Value.ToString("yyyy-MM-dd HH:mm") + " UTC &middot; " : "").Append("Data run ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append(" (server local time)").Append("</div></div>");

        // The count is taken from the full result, so the KPI shows the total even when the table
        // is cut short.
        int rows = data?.Rows.Count ?? 0;
        int cols = data?.Columns.Count ?? 0;
        sb.Append("<div style='padding:14px 18px;border:1px solid #e3e8ee;border-top:none;'>");
        sb.Append("<table cellpadding='0' cellspacing='0' style='width:100%;margin-bottom:12px;'><tr>");
        // N0 with the invariant culture groups digits, e.g. 12345 becomes "12,345".
        sb.Append(Kpi("Rows", rows.ToString("N0", CultureInfo.InvariantCulture)));
        sb.Append(Kpi("Columns", cols.ToString(CultureInfo.InvariantCulture)));
        sb.Append("</tr></table>");

        // When showTable is true but data is null, neither a table nor a note is written; only the
        // zero KPIs appear.
        if (showTable && data != null)
        {
            sb.Append("<table cellpadding='6' cellspacing='0' style='border-collapse:collapse;width:100%;font-size:12px;'>");
            sb.Append("<tr>");
            foreach (DataColumn col in data.Columns)
                sb.Append("<th style='background:#eef3f8;border:1px solid #d9e0e7;text-align:left;'>").Append(Enc(col.ColumnName)).Append("</th>");
            sb.Append("</tr>");
            // ReadLayout already yields 1 to 5000; this keeps 1000 for any non-positive cap.
            int cap = rawCap > 0 ? rawCap : 1000;
            int count = 0;
            foreach (DataRow row in data.Rows)
            {
                // The post-increment lets exactly cap rows through: with cap 3, rows 0 to 2 are
                // written and the fourth breaks out.
                if (count++ >= cap) break;
                sb.Append("<tr>");
                foreach (DataColumn col in data.Columns)
                    sb.Append("<td style='border:1px solid #eef1f4;'>").Append(Enc(Convert.ToString(row[col]))).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");
            // The footnote appears only when rows were cut, e.g. cap 1000 with 2500 rows gives
            // "Showing the first 1,000 of 2,500 rows."
            if (rows > cap)
                sb.Append("<p style='color:#888;font-size:11px;'>Showing the first ").Append(cap.ToString("N0", CultureInfo.InvariantCulture)).Append(" of ").Append(rows.ToString("N0", CultureInfo.InvariantCulture)).Append(" rows.</p>");
        }
        else if (!showTable)
        {
            sb.Append("<p style='color:#888;font-size:12px;'>The data table is not included in this report. Turn on <b>Raw data</b> in the dashboard (and save it) to include the rows here.</p>");
        }

        sb.Append("<p style='color:#9aa5b1;font-size:11px;margin-top:14px;'>Automated report from SQL Planner Database Manager.</p>");
        sb.Append("</div></div>");
        return sb.ToString();
    }

    /// <summary>
    /// One KPI cell; the value and the label are both HTML-encoded.
    /// </summary>
    private static string Kpi(string label, string value) =>
        "<td style='padding:6px 10px;'><div style='border:1px solid #e3e8ee;border-radius:6px;padding:10px 14px;'><div style='font-size:22px;font-weight:700;color:#2f6fb3;'>" + Enc(value) + "</div><div style='font-size:11px;color:#8a97a5;text-transform:uppercase;'>" + Enc(label) + "</div></div></td>";

    // Writes one row to DbManager_ReportLog (OK/SKIPPED/ERROR) when that table exists.
    // Best-effort only -- never throws, since losing an audit row must not fail the report itself.
    private static void LogRun(string connectionString, long dashboardId, string? appUserId, string? recipients, string status, string? detail)
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            // The OBJECT_ID check runs in the same batch, so the insert is skipped quietly when
            // the table is absent, and CreatedOn uses the database server's UTC clock.
            using var command = new SqlCommand("IF OBJECT_ID('dbo.DbManager_ReportLog','U') IS NOT NULL INSERT INTO DbManager_ReportLog (DashboardId, AppUserId, Recipients, Status, Detail, CreatedOn) VALUES (@d,@u,@r,@s,@x,GETUTCDATE())", connection);
            command.Parameters.AddWithValue("@d", dashboardId);
            command.Parameters.AddWithValue("@u", (object?)appUserId ?? DBNull.Value);
            command.Parameters.AddWithValue("@r", (object?)recipients ?? DBNull.Value);
            command.Parameters.AddWithValue("@s", (object?)status ?? DBNull.Value);
            command.Parameters.AddWithValue("@x", (object?)detail ?? DBNull.Value);
            connection.Open();
            command.ExecuteNonQuery();
        }
        catch { }
    }

    private static void Log(string? logFilePath, string msg)
    {
        try
        {
            // The setting is treated as a directory holding a fixed file name, with each line
            // stamped in local time; a null or empty path writes to the console.
            if (!string.IsNullOrEmpty(logFilePath))
                System.IO.File.AppendAllText(System.IO.Path.Combine(logFilePath, "DBManagerReport.txt"), DateTime.Now + "  " + msg + Environment.NewLine);
            else
                Console.WriteLine(msg);
        }
        catch { }
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities added by the later replacements are not encoded a
    /// second time.
    /// </summary>
    private static string Enc(string? s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
