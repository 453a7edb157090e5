/*
 * Renders a ComparisonResult as one self-contained HTML page: header details, a small table of the
 * four counts, then one section per status built by AppendGroup. The style sheet is inline, so the
 * file needs nothing beside it to display. Every piece of text taken from the comparison passes
 * through Enc before it is written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Builds the stand-alone HTML report offered by "Download report": the summary counts, then
    /// every difference grouped by status, with its details. All database text goes through Enc.
    /// </summary>
    public class HtmlReportGenerator
    {
        public string Generate(ComparisonResult result)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>Schema comparison report</title>");
            sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;font-size:13px;margin:24px;color:#1f2937}");
            sb.Append("h1{font-size:20px}h2{font-size:16px;margin-top:24px}table{border-collapse:collapse;width:100%}");
            sb.Append("th,td{border:1px solid #d1d5db;padding:4px 8px;text-align:left;vertical-align:top}th{background:#f3f4f6}");
            sb.Append(".add{color:#15803d}.rem{color:#b91c1c}.diff{color:#b45309}.same{color:#6b7280}</style></head><body>");
            sb.Append("<h1>Schema comparison report</h1>");
            sb.Append("<p>Platform: " + Enc(result.Platform) + "<br />Source: " + Enc(result.SourceDatabase) +
                      "<br />Target: " + Enc(result.TargetDatabase) +
                      "<br />Compared on (UTC): " + result.ComparedOnUtc.ToString("yyyy-MM-dd HH:mm:ss") + "</p>");
            sb.Append("<table style=\"width:auto\"><tr><th>Only in source</th><th>Only in target</th><th>Different</th><th>Identical</th></tr>");
            sb.Append("<tr><td class=\"add\">" + result.OnlyInSourceCount + "</td><td class=\"rem\">" + result.OnlyInTargetCount +
                      "</td><td class=\"diff\">" + result.DifferentCount + "</td><td class=\"same\">" + result.IdenticalCount + "</td></tr></table>");

            // Sections always appear in this fixed order, differences first, whatever order the
            // results arrive in.
            AppendGroup(sb, result, DiffStatus.Different, "Different objects", "diff");
            AppendGroup(sb, result, DiffStatus.OnlyInSource, "Only in source", "add");
            AppendGroup(sb, result, DiffStatus.OnlyInTarget, "Only in target", "rem");
            AppendGroup(sb, result, DiffStatus.Identical, "Identical objects", "same");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        private static void AppendGroup(StringBuilder sb, ComparisonResult result, DiffStatus status, string title, string css)
        {
            var items = new List<ObjectDifference>();
            foreach (var d in result.Differences) if (d.Status == status) items.Add(d);
            // Within a section, rows sort by KindLabel, compared ordinally and therefore
            // case-sensitively, then by Name ignoring case.
            items.Sort((a, b) => { int c = string.CompareOrdinal(a.KindLabel, b.KindLabel); return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            sb.Append("<h2 class=\"" + css + "\">" + Enc(title) + " (" + items.Count + ")</h2>");
            // An empty status still gets its heading with a count of 0, followed by "None" instead
            // of an empty table.
            if (items.Count == 0) { sb.Append("<p>None</p>"); return; }
            sb.Append("<table><tr><th>Type</th><th>Name</th><th>Details</th></tr>");
            // A difference without Details gets an empty cell. Several details are joined with ";
            // " into a single cell.
            foreach (var d in items)
                sb.Append("<tr><td>" + Enc(d.KindLabel) + "</td><td>" + Enc(d.Name) + "</td><td>" +
                          Enc(string.Join("; ", (d.Details ?? new List<string>()).ToArray())) + "</td></tr>");
            sb.Append("</table>");
        }

        private static string Enc(string s) => SchemaCompareRenderer.Enc(s);
    }
}
