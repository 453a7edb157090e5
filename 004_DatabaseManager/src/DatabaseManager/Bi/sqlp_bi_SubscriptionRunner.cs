using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mime;
using System.Text;
using System.Web.Script.Serialization;
using DatabaseManager.Core;
using DatabaseManager.Providers;

namespace DatabaseManager.Bi {
	/// <summary>
	/// Runs SQL Planner scheduled reports ("subscriptions"): re-runs the dashboard's widget queries,
	/// renders the results as an HTML email (optionally with an attached file) and sends it to every
	/// recipient. Send must be assigned once at application start, before the first Run.
	/// </summary>
	public static class sqlp_bi_SubscriptionRunner {
		/// <summary>Email transport — (to, subject, htmlBody, attachmentPath-or-null). A failure for one
		/// recipient is logged and the others are still sent.</summary>
		public static Action<string, string, string, string> Send;

		/// <summary>Optional opening markup, used instead of the default document shell.
		/// Empty = a clean minimal document.</summary>
		public static string HtmlPrefix;

		/// <summary>Optional body trailer for HtmlPrefix.</summary>
		public static string HtmlSuffix;

		/// <summary>Optional base URL, e.g. "https://planner.example/DBManager.aspx".
		/// When set, each email gets an Open-the-report link.</summary>
		public static string ViewerBaseUrl;

		/// <summary>
		/// Runs one subscription. Returns the outcome text (Success / Skipped / Inactive / Failed) and records it.
		/// Never throws for data reasons — those go to Bi_Log, because one bad subscription must not stop
		/// the rest of a scheduled run.
		/// </summary>
		public static string Run(int subscriptionId) {
			// Declared outside the try so the catch can add the dashboard title to the log entry
			// once the subscription has loaded.
			sqlp_bi_Subscription s = null;
			string attachment = null;

			try {
				s = sqlp_bi_SubscriptionStore.Get(subscriptionId);
				if (s == null) {
					sqlp_bi_Log.Error("Subscription " + subscriptionId, "No subscription with that id exists.");
					return "Failed";
				}
				if (!s.IsActive) {
					// An inactive subscription is recorded as Skipped but returned as Inactive.
					sqlp_bi_SubscriptionStore.RecordRun(subscriptionId, "Skipped", 0, "Subscription is inactive.");
					return "Inactive";
				}
				// Checked after the inactive test, so an inactive subscription never fails for
				// want of a transport. The throw lands in the catch below and is recorded as
				// Failed.
				if (Send == null) throw new Exception(
					"No email transport is configured. Set sqlp_bi_SubscriptionRunner.Send at application start.");

				// Recipients are checked before any query runs, so an empty list costs no database
				// work.
				List<string> recipients = SplitRecipients(s.Recipients);
				if (recipients.Count == 0) throw new Exception("The subscription has no valid recipient address.");

				IDictionary<string, string> pv = ParseParams(s.ParamSnapshotJson);

				// Re-run the widget queries → one Sheet per widget.
				List<sqlp_bi_Sheet> sheets = sqlp_bi_Secure.BuildSheets(
					s.DashboardId, pv,
					s.WidgetId.HasValue ? s.WidgetId.Value : 0,   // 0 = every widget; a saved send-report keeps its one widget
					s.MaxRowsPerWidget <= 0 ? 500 : s.MaxRowsPerWidget);

				// total counts every row, including the one message row of an error sheet, so a
				// failed widget adds 1 to total.
				int total = 0;
				string firstError = null;
				foreach (sqlp_bi_Sheet sh in sheets) {
					total += (sh.Rows == null ? 0 : sh.Rows.Count);
					// A sheet whose only column is "Error" carries the widget's failure text in
					// its first cell. Only the first such text is kept for the run detail.
					// AppendSheet uses the same test.
					if (firstError == null && sh.Columns != null && sh.Columns.Count == 1
						&& string.Equals(sh.Columns[0], "Error", StringComparison.OrdinalIgnoreCase)
						&& sh.Rows != null && sh.Rows.Count > 0 && sh.Rows[0].Count > 0)
						firstError = Convert.ToString(sh.Rows[0][0]);
				}

				// MinRows skip — nothing to send, so nothing to email. Logged as Skipped so the owner
				// can tell this apart from a mis-set schedule.
				if (s.MinRowsThreshold > 0 && total < s.MinRowsThreshold) {
					// The threshold is inclusive. With MinRowsThreshold 10, 9 rows are skipped and
					// 10 rows are sent.
					sqlp_bi_SubscriptionStore.RecordRun(subscriptionId, "Skipped", total,
						"Only " + total + " row(s); threshold is " + s.MinRowsThreshold + ".");
					// Purge also runs on this early return, not only after sending.
					sqlp_bi_ReportFiles.Purge();
					return "Skipped";
				}

				// Every format other than HTML asks for an attachment. HTML means the body alone.
				if (!string.Equals(s.ExportFormat, "HTML", StringComparison.OrdinalIgnoreCase)) {
					try { attachment = sqlp_bi_ReportFiles.Write(s.DashboardTitle, s.ExportFormat, sheets); }
					catch (Exception expA) {
						// An attachment must never cost the user their email — the HTML body stands alone.
						sqlp_bi_Log.Error("Writing the attachment for subscription " + subscriptionId, expA);
						attachment = null;
					}
				}

				// attachment is null here if writing failed, so the body leaves out the
				// attached-file note.
				string html = BuildHtml(s, sheets, pv, total, attachment);
				string subject = Substitute(s.Subject, s, total);

				// One delivery is enough for Success. With 2 of 3 sent, the outcome is Success and
				// the third address goes into detail.
				int delivered = 0;
				List<string> failures = new List<string>();
				foreach (string to in recipients) {
					try { Send(to, subject, html, attachment); delivered++; }
					catch (Exception expS) { failures.Add(to + ": " + expS.Message); sqlp_bi_Log.Error("Sending subscription " + subscriptionId + " to " + to, expS); }
				}

				string detail = null;
				// Widget errors never make the outcome Failed. They only appear in detail.
				if (firstError != null) detail = "One or more widgets failed: " + firstError;
				// Both parts are joined with "  |  " when a widget error and a delivery failure
				// happen together.
				if (failures.Count > 0) detail = (detail == null ? "" : detail + "  |  ") + "Delivery failed for " + string.Join("; ", failures.ToArray());

				string outcome = delivered > 0 ? "Success" : "Failed";
				sqlp_bi_SubscriptionStore.RecordRun(subscriptionId, outcome, total, detail);
				sqlp_bi_Log.Info("Subscription " + subscriptionId + " (" + s.DashboardTitle + "): " + outcome
					+ ", " + delivered + "/" + recipients.Count + " sent, " + total + " rows"
					+ (attachment == null ? "" : ", attached " + Path.GetFileName(attachment)));
				sqlp_bi_ReportFiles.Purge();
				return outcome;
			}
			catch (Exception ex) {
				// Recorded AND returned, on purpose. A scheduled run that dies silently looks exactly
				// like a run that never fired.
				string logId = sqlp_bi_Log.Error("Subscription " + subscriptionId + (s == null ? "" : " (" + s.DashboardTitle + ")"), ex);
				// The log id is appended so the run record points at the full exception entry.
				sqlp_bi_SubscriptionStore.RecordRun(subscriptionId, "Failed", 0, ex.Message + (logId == null ? "" : "  [see " + logId + "]"));
				return "Failed";
			}
		}

		/// <summary>Runs every active subscription for a dashboard — the "Run all" button.</summary>
		public static string RunAllForDashboard(int dashboardId) {
			int ok = 0, bad = 0, skipped = 0;
			foreach (sqlp_bi_Subscription s in sqlp_bi_SubscriptionStore.ListForDashboard(dashboardId)) {
				// Inactive subscriptions are passed over here without a run record. When Run is
				// called directly for one, it records Skipped.
				if (!s.IsActive) continue;
				string r = Run(s.SubscriptionId);
				// Every result other than Success or Skipped is counted as failed.
				if (r == "Success") ok++; else if (r == "Skipped") skipped++; else bad++;
			}
			return ok + " sent, " + skipped + " skipped, " + bad + " failed.";
		}

		// ---- pieces --------------------------------------------------------

		private static IDictionary<string, string> ParseParams(string json) {
			// Keys match ignoring case, so "Region" and "region" end up as one entry and the later
			// value wins.
			Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (string.IsNullOrWhiteSpace(json)) return d;
			// Malformed JSON is logged and gives an empty dictionary rather than stopping the run.
			try {
				JavaScriptSerializer js = new JavaScriptSerializer();
				foreach (KeyValuePair<string, object> kv in js.Deserialize<Dictionary<string, object>>(json))
					d[kv.Key] = kv.Value == null ? null : kv.Value.ToString();
			}
			catch (Exception ex) { sqlp_bi_Log.Error("Parsing ParamSnapshotJson", ex); }
			return d;
		}

		/// <summary>";" , "," or newline separated → distinct, trimmed, containing "@". Public so the
		/// caller can split the same lists it wrote.</summary>
		public static List<string> SplitRecipients(string s) {
			List<string> r = new List<string>();
			if (string.IsNullOrWhiteSpace(s)) return r;
			// '\r' and '\n' are both separators, so CRLF lists produce empty parts, which are
			// dropped below.
			foreach (string part in s.Split(new char[] { ';', ',', '\n', '\r' })) {
				string e = part.Trim();
				if (e.Length == 0) continue;
				// '@' must follow at least one character, so "bob" and "@host" are dropped.
				// Duplicates are compared case-sensitively.
				if (e.IndexOf('@') <= 0 || r.Contains(e)) continue;
				r.Add(e);
			}
			return r;
		}

		private static string Substitute(string text, sqlp_bi_Subscription sub, int rows) {
			// A single timestamp feeds every token, so date and time agree within one text. The
			// month name follows the current culture.
			DateTime n = DateTime.Now;
			string t = text ?? "";
			return t.Replace("{ReportName}", sub.DashboardTitle ?? "Report")
					.Replace("{RunDate}", n.ToString("dd MMM yyyy"))
					.Replace("{RunTime}", n.ToString("HH:mm"))
					.Replace("{RunDateTime}", n.ToString("dd MMM yyyy HH:mm"))
					.Replace("{RowCount}", rows.ToString());
		}

		private const string C_DARK = "#06213a", C_LINE = "#dfe4ea", C_ALT = "#f7f9fb", C_MUTED = "#7a8794";

		private static string Esc(object v) {
			if (v == null) return "";
			return v.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		private static bool LooksNumeric(object v) {
			if (v == null) return false;
			double d;
			// Parsed with the current culture and its thousands separator, so under en-US "1,234"
			// counts as numeric and is right-aligned.
			return double.TryParse(Convert.ToString(v), out d);
		}

		private static string BuildHtml(sqlp_bi_Subscription sub, List<sqlp_bi_Sheet> sheets,
			IDictionary<string, string> pv, int totalRows, string attachment) {

			StringBuilder sb = new StringBuilder(16 * 1024);
			// HtmlPrefix replaces both opening wrappers of the default shell. HtmlSuffix then has
			// to close whatever HtmlPrefix opened, because the default closing tags are written
			// only when HtmlSuffix is empty.
			if (!string.IsNullOrEmpty(HtmlPrefix)) sb.Append(HtmlPrefix);
			else { sb.Append("<html><body style=\"margin:0;padding:0;background:#eef1f5;\">"); sb.Append("<div style=\"font-family:Segoe UI,Arial,Helvetica,sans-serif;font-size:14px;").Append("color:#1f2933;max-width:900px;margin:0 auto;padding:18px;\">"); }

			sb.Append("<div style=\"background:").Append(C_DARK).Append(";color:#ffffff;padding:16px 20px;border-radius:8px 8px 0 0;\">");
			sb.Append("<div style=\"font-size:19px;font-weight:600;\">").Append(Esc(sub.DashboardTitle ?? "Report")).Append("</div>");
			sb.Append("<div style=\"font-size:12px;opacity:.85;margin-top:3px;\">Generated ")
			  .Append(DateTime.Now.ToString("dd MMM yyyy HH:mm")).Append("</div>");
			sb.Append("</div>");

			sb.Append("<div style=\"background:#ffffff;border:1px solid ").Append(C_LINE).Append(";border-top:0;border-radius:0 0 8px 8px;padding:18px 20px;\">");

			if (!string.IsNullOrWhiteSpace(sub.MessageBody)) {
				// Tokens are substituted and the result escaped before the <br/> is added, so the
				// <br/> stays markup and is not turned into text.
				sb.Append("<p style=\"margin:0 0 14px;line-height:1.5;\">")
				  .Append(Esc(Substitute(sub.MessageBody, sub, totalRows)).Replace("\n", "<br/>"))
				  .Append("</p>");
			}
			if (!string.IsNullOrEmpty(attachment)) {
				sb.Append("<div style=\"background:#eef6ee;border:1px solid #cfe6cf;color:#2d6a4f;")
				  .Append("padding:9px 12px;border-radius:6px;margin-bottom:14px;font-size:12px;\">")
				  .Append("&#128206; The full data set is attached as <b>").Append(Esc(Path.GetFileName(attachment))).Append("</b>.</div>");
			}
			// Each filter is shown with its value; an empty value reads "(all)".
			if (pv != null && pv.Count > 0) {
				sb.Append("<div style=\"background:").Append(C_ALT).Append(";border:1px solid ").Append(C_LINE)
				  .Append(";border-radius:6px;padding:9px 12px;margin-bottom:16px;font-size:12px;color:")
				  .Append(C_MUTED).Append(";\"><b>Filters:</b> ");
				bool first = true;
				foreach (KeyValuePair<string, string> kv in pv) {
					if (!first) sb.Append("&nbsp;&nbsp;&middot;&nbsp;&nbsp;");
					sb.Append(Esc(kv.Key)).Append(" = <b>")
					  .Append(string.IsNullOrEmpty(kv.Value) ? "(all)" : Esc(kv.Value)).Append("</b>");
					first = false;
				}
				sb.Append("</div>");
			}

			if (sub.IncludeData) {
				foreach (sqlp_bi_Sheet sh in sheets) AppendSheet(sb, sh, sub.MaxRowsPerWidget);
				if (sheets.Count == 0)
					sb.Append("<p style=\"color:").Append(C_MUTED).Append(";\">This report has no widgets with data.</p>");
			}
			else {
				// totalRows includes error message rows.
				sb.Append("<p style=\"color:").Append(C_MUTED).Append(";\">")
				  .Append(totalRows).Append(" row(s) available. Open the report to view the detail.</p>");
			}

			sb.Append("<hr style=\"border:0;border-top:1px solid ").Append(C_LINE).Append(";margin:20px 0 10px;\" />");
			sb.Append("<div style=\"font-size:11px;color:").Append(C_MUTED).Append(";\">");
			// "?id=" is appended directly, so ViewerBaseUrl must not already carry a query string.
			if (!string.IsNullOrEmpty(ViewerBaseUrl))
				sb.Append("<a href=\"").Append(ViewerBaseUrl).Append("?id=").Append(sub.DashboardId)
				  .Append("\" style=\"color:#1B6CA8;\">Open this report in SQL Planner</a> &nbsp;&middot;&nbsp; ");
			sb.Append("Sent automatically by SQL Planner. To stop these emails, remove the subscription ")
			  .Append("in the report's Subscribe dialog.");
			// Closes the footer div and the card opened above; the shell's wrappers are closed
			// after this.
			sb.Append("</div></div>");

			if (!string.IsNullOrEmpty(HtmlSuffix)) sb.Append(HtmlSuffix);
			else sb.Append("</div></body></html>");
			return sb.ToString();
		}

		private static void AppendSheet(StringBuilder sb, sqlp_bi_Sheet sh, int maxRows) {
			// Null columns or rows are treated as empty and fall through to "No rows.".
			List<string> cols = sh.Columns ?? new List<string>();
			List<List<object>> rows = sh.Rows ?? new List<List<object>>();

			sb.Append("<div style=\"margin-bottom:22px;\">");
			sb.Append("<div style=\"font-size:15px;font-weight:600;color:").Append(C_DARK).Append(";")
			  .Append("border-left:4px solid ").Append(C_DARK).Append(";padding-left:9px;margin-bottom:8px;\">")
			  .Append(Esc(sh.Name)).Append("</div>");

			if (cols.Count == 1 && string.Equals(cols[0], "Error", StringComparison.OrdinalIgnoreCase)) {
				string e = rows.Count > 0 && rows[0].Count > 0 ? Convert.ToString(rows[0][0]) : "Unknown error.";
				sb.Append("<div style=\"background:#fdecea;border:1px solid #f5c2c0;color:#a4232b;")
				  .Append("padding:9px 12px;border-radius:6px;font-size:12px;\">").Append(Esc(e)).Append("</div></div>");
				return;
			}
			if (cols.Count == 0 || rows.Count == 0) {
				sb.Append("<div style=\"color:").Append(C_MUTED).Append(";font-size:12px;\">No rows.</div></div>");
				return;
			}

			// Table markup carries the whole look — no <style> block, because mail clients ignore or
			// mangle it.
			sb.Append("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" ")
			  .Append("style=\"border-collapse:collapse;width:100%;font-size:12px;\"><thead><tr>");
			foreach (string c in cols)
				sb.Append("<th style=\"background:").Append(C_DARK).Append(";color:#ffffff;text-align:left;padding:7px 9px;font-weight:600;")
				  .Append("border:1px solid ").Append(C_DARK).Append(";white-space:nowrap;\">").Append(Esc(c)).Append("</th>");
			sb.Append("</tr></thead><tbody>");

			// Same 500-row default that Run passes when building the sheets.
			int limit = maxRows <= 0 ? 500 : maxRows;
			int shown = 0;
			foreach (List<object> r in rows) {
				if (shown >= limit) break;
				// Stripes follow the rendered index: row 0 is white, row 1 is shaded, and so on.
				string bg = (shown % 2 == 1) ? C_ALT : "#ffffff";
				sb.Append("<tr>");
				for (int i = 0; i < cols.Count; i++) {
					// Short rows are padded with empty cells so every row has cols.Count cells.
					object v = i < r.Count ? r[i] : null;
					string align = LooksNumeric(v) ? "right" : "left";
					sb.Append("<td style=\"background:").Append(bg).Append(";padding:6px 9px;border:1px solid ")
					  .Append(C_LINE).Append(";text-align:").Append(align).Append(";\">").Append(Esc(v)).Append("</td>");
				}
				sb.Append("</tr>");
				shown++;
			}
			sb.Append("</tbody></table>");

			sb.Append("<div style=\"font-size:11px;color:").Append(C_MUTED).Append(";margin-top:5px;\">");
			if (rows.Count > limit)
				sb.Append("Showing ").Append(limit).Append(" of ").Append(rows.Count).Append(" rows.");
			else
				sb.Append(rows.Count).Append(" row(s).");
			sb.Append("</div></div>");
		}
	}
}
