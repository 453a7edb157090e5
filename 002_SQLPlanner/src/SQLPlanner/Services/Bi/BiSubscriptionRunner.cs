/*
 * Runs one saved report subscription: it loads the row, checks that it is active and has usable
 * addresses, and runs the dashboard through BiSecureService with the stored parameter snapshot. It
 * then either skips the run for a low row count, or builds an HTML body and an optional CSV or
 * Excel file and sends one email per recipient. Once the row is found, every exit records a
 * status, row count and message on it. The returned string ("Success", "Skipped", "Failed",
 * "Inactive") is what RunAllForDashboardAsync tallies. Old report files are purged after each
 * skipped or sent run.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Runs one BI report subscription end to end: executes the dashboard with its saved parameter snapshot (via <see cref="BiSecureService"/>),
/// builds the report body and an optional file attachment, and hands both to <see cref="BiEmailSender"/> for every recipient.
/// </summary>
public class BiSubscriptionRunner
{
    private readonly BiSubscriptionService _subscriptions;
    private readonly BiSecureService _secure;
    private readonly BiConfig _config;
    private readonly BiEmailSender _email;
    private readonly ILogger<BiSubscriptionRunner> _logger;

    /// <summary>Base URL of the web app, used for the "open the report" link in the message body. Optional -- the link is omitted when empty.</summary>
    public string? ViewerBaseUrl { get; set; }

    public BiSubscriptionRunner(BiSubscriptionService subscriptions, BiSecureService secure, BiConfig config, BiEmailSender email,
        ILogger<BiSubscriptionRunner> logger)
    {
        _subscriptions = subscriptions;
        _secure = secure;
        _config = config;
        _email = email;
        _logger = logger;
    }

    // -- recipients -----------------------------------------------------------

    public static List<string> SplitRecipients(string? recipients)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(recipients)) return list;
        foreach (var raw in recipients.Split(new[] { ';', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var e = raw.Trim();
            if (e.IndexOf('@') > 0 && !list.Contains(e, StringComparer.OrdinalIgnoreCase)) list.Add(e);
        }
        return list;
    }

    // -- the run --------------------------------------------------------------

    /// <summary>Executes a single subscription and records the outcome. Failures are recorded on the subscription row and logged.</summary>
    public async Task<string> RunAsync(int subscriptionId)
    {
        var sub = await _subscriptions.GetAsync(subscriptionId);
        // With no row there is nothing to record against, so this path only logs.
        if (sub == null) { _logger.LogWarning("BI subscription {Id} not found.", subscriptionId); return "Failed"; }
        // Recorded as "Skipped" but returned as "Inactive", which RunAllForDashboardAsync counts
        // in none of its totals.
        if (!sub.IsActive) { await _subscriptions.RecordRunAsync(subscriptionId, "Skipped", 0, "Subscription is inactive."); return "Inactive"; }

        try
        {
            var recipients = SplitRecipients(sub.Recipients);
            if (recipients.Count == 0)
            {
                await _subscriptions.RecordRunAsync(subscriptionId, "Failed", 0, "No valid recipient addresses.");
                return "Failed";
            }

            // 1. run the dashboard with the saved params
            var paramSnapshot = ParseParamSnapshot(sub.ParamSnapshotJson);
            // A missing widget id is passed as 0, and a row cap of zero or below falls back to
            // 500; BuildHtml repeats the same 500 fallback, so both places must change together.
            var sheets = await _secure.BuildSheetsAsync(sub.DashboardId, paramSnapshot, sub.WidgetId.GetValueOrDefault(), sub.MaxRowsPerWidget <= 0 ? 500 : sub.MaxRowsPerWidget);
            var totalRows = sheets.Sum(s => s.Rows.Count);

            // A threshold of 0 or less disables the check; with a threshold of 10 and 7 rows, 7 is
            // recorded and no mail goes out.
            if (sub.MinRowsThreshold > 0 && totalRows < sub.MinRowsThreshold)
            {
                await _subscriptions.RecordRunAsync(subscriptionId, "Skipped", totalRows,
                    $"Only {totalRows} row(s) -- below the configured threshold of {sub.MinRowsThreshold}.");
                await PurgeOldReportsAsync();
                return "Skipped";
            }

            // 2. optional file attachment
            string? attachmentPath = null;
            // Any format except "HTML", including null, asks for a file, and WriteAttachmentAsync
            // writes Excel for anything that is not "CSV". A write failure leaves attachmentPath
            // null and the mail still goes out.
            if (!string.Equals(sub.ExportFormat, "HTML", StringComparison.OrdinalIgnoreCase))
            {
                try { attachmentPath = await WriteAttachmentAsync(sub.DashboardTitle, sub.ExportFormat, sheets); }
                catch (Exception ex) { _logger.LogWarning(ex, "BI subscription {Id}: attachment write failed, sending HTML-only.", subscriptionId); }
            }

            // 3. email every recipient (best effort overall -- a single bad address shouldn't sink the whole blast)
            var subject = Substitute(sub.Subject ?? "SQL Planner report", sub.DashboardTitle, totalRows);
            // The body is built once and reused for every recipient.
            var htmlBody = BuildHtml(sub, sheets, totalRows);
            var sent = 0;
            var errors = new List<string>();
            foreach (var to in recipients)
            {
                // Each address is sent on its own; a failure is stored as "address: message" and
                // the loop moves on.
                try { await _email.SendAsync(to, subject, htmlBody, attachmentPath); sent++; }
                catch (Exception ex) { errors.Add(to + ": " + ex.Message); }
            }

            // One successful send is enough for "Success"; with three recipients and two failures
            // the run is a success whose message holds both errors joined by "; ".
            var status = sent > 0 ? "Success" : "Failed";
            await _subscriptions.RecordRunAsync(subscriptionId, status, totalRows,
                errors.Count > 0 ? string.Join("; ", errors) : null);

            await PurgeOldReportsAsync();
            return status;
        }
        catch (Exception ex)
        {
            // Reached by any exception from parsing, querying or recording, and it records 0 rows
            // even if sheets were already built.
            _logger.LogError(ex, "BI subscription {Id} failed.", subscriptionId);
            await _subscriptions.RecordRunAsync(subscriptionId, "Failed", 0, ex.Message);
            return "Failed";
        }
    }

    /// <summary>Runs every active subscription attached to a dashboard.</summary>
    public async Task<string> RunAllForDashboardAsync(int dashboardId)
    {
        var subs = await _subscriptions.ListForDashboardAsync(dashboardId);
        int ok = 0, skip = 0, fail = 0;
        foreach (var s in subs.Where(s => s.IsActive))
        {
            // Subscriptions run one after another, and RunAsync re-reads each row, so its own
            // active check still applies.
            var result = await RunAsync(s.SubscriptionId);
            if (result == "Success") ok++;
            else if (result == "Skipped") skip++;
            else if (result == "Failed") fail++;
        }
        // Results other than the three counted strings are not tallied, so the totals can add up
        // to fewer than the active subscriptions.
        return $"{ok} sent, {skip} skipped, {fail} failed.";
    }

    // -- param snapshot deserialisation: a JSON object map, or a legacy URL query string (e.g. "p_Days=28&p_DbFilter=1"). Handle both. -------

    private static Dictionary<string, string> ParseParamSnapshot(string? json)
    {
        // Keys are case-insensitive, so "p_Days" and "P_DAYS" land in one entry and the later
        // value wins.
        var list = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return list;
        var trimmed = json.TrimStart();
        // Anything whose first non-blank character is not "{" takes the query-string path,
        // including a JSON array.
        if (!trimmed.StartsWith("{"))
        {
            // Legacy URL query string form -- percent-encoded values are decoded by BiFormValues.FromQueryString.
            foreach (var kv in BiFormValues.FromQueryString(json))
                if (!string.IsNullOrEmpty(kv.Key)) list[kv.Key] = kv.Value;
            return list;
        }
        // Canonical JSON object map
        try
        {
            using var doc = JsonDocument.Parse(json);
            // String values are taken as they are; other kinds keep their JSON text, so 28 becomes
            // "28". A root that is not an object throws here, and the catch leaves the map empty.
            foreach (var prop in doc.RootElement.EnumerateObject())
                list[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? ""
                    : prop.Value.ToString();
        }
        catch { /* a malformed snapshot just means the report runs with its defaults */ }
        return list;
    }

    // -- replaces the {ReportName}, {RunDate}, {RunTime}, {RunDateTime} and {RowCount} placeholders in a subject or message template.
    private static string Substitute(string template, string reportName, int rowCount)
    {
        // The time is read once so that every placeholder shows the same instant, in local time
        // with current-culture month names. Matching is case-sensitive, and a null report name
        // removes {ReportName}.
        var now = DateTime.Now;
        return template
            .Replace("{ReportName}", reportName)
            .Replace("{RunDate}", now.ToString("dd MMM yyyy"))
            .Replace("{RunTime}", now.ToString("HH:mm"))
            .Replace("{RunDateTime}", now.ToString("dd MMM yyyy HH:mm"))
            .Replace("{RowCount}", rowCount.ToString());
    }

    // -- attachment -----------------------------------------------------------

    private async Task<string?> WriteAttachmentAsync(string? reportName, string? format, List<BiSheet> sheets)
    {
        // Database Mail opens the file on the database server, so the path it gets is absolute.
        var dir = Path.GetFullPath(await _config.ReportPathAsync());
        Directory.CreateDirectory(dir);
        // Characters other than letters, digits, '_' and '-' become '_' and edge underscores are
        // trimmed, so "Sales: Q1/Q2" becomes "Sales__Q1_Q2".
        var safe = Regex.Replace(reportName ?? "Report", @"[^A-Za-z0-9_-]", "_").Trim('_');
        if (safe.Length > 80) safe = safe.Substring(0, 80);
        // A name made only of symbols trims down to nothing and falls back to "Report".
        if (safe.Length == 0) safe = "Report";
        var stamp = DateTime.Now.ToString("ddMMyyyyHHmmss");

        if (string.Equals(format, "CSV", StringComparison.OrdinalIgnoreCase))
        {
            var path = Path.Combine(dir, safe + "_" + stamp + ".csv");
            // CSV carries only the first sheet; with no sheets an empty "Sheet1" is passed to the
            // builder.
            var sheet = sheets.FirstOrDefault() ?? new BiSheet { Name = "Sheet1" };
            await File.WriteAllBytesAsync(path, BiCsvBuilder.Build(sheet));
            return path;
        }
        else // Excel
        {
            var path = Path.Combine(dir, safe + "_" + stamp + ".xlsx");
            // Excel gets every sheet.
            await File.WriteAllBytesAsync(path, BiExcelBuilder.Build(sheets));
            return path;
        }
    }

    private async Task PurgeOldReportsAsync()
    {
        try
        {
            var dir = await _config.ReportPathAsync();
            if (!Directory.Exists(dir)) return;
            var days = await _config.RetentionDaysAsync();
            // With a retention of 30, any file in the folder last written more than 30 days ago is
            // deleted, whether or not this class wrote it. With 0, the cutoff is now, so the file
            // just sent also qualifies.
            var cutoff = DateTime.Now.AddDays(-days);
            foreach (var f in Directory.GetFiles(dir))
                if (File.GetLastWriteTime(f) < cutoff)
                    try { File.Delete(f); } catch { /* swallowed -- retention is strictly best-effort housekeeping */ }
        }
        catch { /* ditto -- a retention-purge failure must never break the next report send */ }
    }

    // -- HTML body ------------------------------------------------------------

    private string BuildHtml(BiSubscription sub, List<BiSheet> sheets, int totalRows)
    {
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:'Segoe UI',Roboto,Arial,sans-serif;color:#1f2933;font-size:14px\">");
        if (!string.IsNullOrWhiteSpace(sub.MessageBody))
            sb.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(Substitute(sub.MessageBody, sub.DashboardTitle, totalRows)).Replace("\n", "<br/>")).Append("</p>");

        if (!sub.IncludeData)
        {
            // N0 adds current-culture group separators, e.g. 12345 shows as "12,345" under an
            // English culture.
            sb.Append($"<p>{totalRows:N0} row(s) available. Open the report in SQL Planner to view the full data.</p>");
        }
        else
        {
            foreach (var sheet in sheets)
            {
                sb.Append("<h3 style=\"margin:18px 0 6px;color:#06213a\">").Append(System.Net.WebUtility.HtmlEncode(sheet.Name)).Append("</h3>");
                AppendSheetTable(sb, sheet, sub.MaxRowsPerWidget <= 0 ? 500 : sub.MaxRowsPerWidget);
            }
        }

        if (!string.IsNullOrEmpty(ViewerBaseUrl))
            sb.Append($"<p style=\"margin-top:18px;font-size:12px;color:#8a95a3\">Open this report in <a href=\"{ViewerBaseUrl}?id={sub.DashboardId}\">SQL Planner</a>.</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    private static void AppendSheetTable(StringBuilder sb, BiSheet sheet, int cap)
    {
        // A sheet with no columns shows "No data." even if it holds rows.
        if (sheet.Columns.Count == 0) { sb.Append("<p style=\"color:#8a95a3\">No data.</p>"); return; }
        sb.Append("<table style=\"border-collapse:collapse;width:100%;font-size:12.5px\">");
        sb.Append("<thead><tr>");
        foreach (var c in sheet.Columns)
            sb.Append("<th style=\"background:#06213a;color:#fff;text-align:left;padding:6px 9px\">").Append(System.Net.WebUtility.HtmlEncode(c)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        int n = 0;
        foreach (var row in sheet.Rows)
        {
            if (n >= cap) break;
            sb.Append("<tr>");
            foreach (var cell in row)
            {
                var s = cell?.ToString() ?? "";
                // Cells whose text parses as a number under the current culture, such as "1234.5"
                // or "-7", are right-aligned; "N/A" stays left.
                bool num = double.TryParse(s, out _);
                sb.Append($"<td style=\"padding:5px 9px;border-bottom:1px solid #eef1f5;{(num ? "text-align:right" : "")}\">")
                  .Append(System.Net.WebUtility.HtmlEncode(s)).Append("</td>");
            }
            sb.Append("</tr>");
            n++;
        }
        sb.Append("</tbody></table>");
        if (sheet.Rows.Count > cap)
            sb.Append($"<div style=\"color:#8a95a3;font-size:11.5px;margin-top:4px\">Showing {cap:N0} of {sheet.Rows.Count:N0} rows.</div>");
    }
}
