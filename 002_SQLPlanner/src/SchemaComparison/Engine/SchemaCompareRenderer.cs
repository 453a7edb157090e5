/*
 * Builds the HTML fragments and the script payload for a schema comparison page, and helps deploy
 * only the objects the user picks. RenderGroups sorts each difference into a bucket by status and
 * passes each bucket to RenderGroup, which writes one table row per object and adds a checkbox
 * only where the object's Key has a deployable script. RenderClientData writes the script units
 * into window.scData, and BuildScriptFromSelection later matches a newline-separated key list
 * against the same ScriptUnit.Key values. FilterModelByKeys reduces a SchemaModel to the objects
 * named by "Kind::QualifiedName" keys. Names, labels, messages and keys placed in markup pass
 * through Enc, and values placed in script pass through J.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    public static class SchemaCompareRenderer
    {
        /// <summary>
        /// Writes four badges in a fixed order: only in source, only in target, different,
        /// identical. The counts are integers, so they need no encoding.
        /// </summary>
        public static string RenderSummary(ComparisonResult result)
        {
            return "<span class=\"sc-add\"><span class=\"bi bi-plus-circle-fill\"></span> <span class=\"sc-num\">" + result.OnlyInSourceCount + "</span> only in source</span>"
                 + "<span class=\"sc-rem\"><span class=\"bi bi-dash-circle-fill\"></span> <span class=\"sc-num\">" + result.OnlyInTargetCount + "</span> only in target</span>"
                 + "<span class=\"sc-diff\"><span class=\"bi bi-arrow-left-right\"></span> <span class=\"sc-num\">" + result.DifferentCount + "</span> different</span>"
                 + "<span class=\"sc-same\"><span class=\"bi bi-patch-check-fill\"></span> <span class=\"sc-num\">" + result.IdenticalCount + "</span> identical</span>";
        }

        public static string RenderDiffHeads(string srcLabel, string tgtLabel)
        {
            // Both labels pass through Enc, so a null label gives a heading with no name instead
            // of failing.
            return "<div class=\"sc-diff-h sc-diff-h-left\">Source &mdash; " + Enc(srcLabel) + "</div><div class=\"sc-diff-h sc-diff-h-right\">Target &mdash; " + Enc(tgtLabel) + "</div>";
        }

        public static string RenderReadNotes(List<string> notes)
        {
            // A null or empty list yields an empty string, so callers can append the result
            // without checking it first.
            if (notes == null || notes.Count == 0) return "";
            var sb = new StringBuilder();
            sb.Append("<div class=\"sc-readnotes\"><b>Read notes</b> - some optional information could not be read; the comparison continued without it:");
            foreach (var w in notes) sb.Append("<div class=\"sc-readnote\">" + Enc(w) + "</div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        public static string RenderRisks(List<RiskWarning> risks)
        {
            if (risks == null || risks.Count == 0) return "";
            // This sorts the caller's list in place, highest Severity value first, so the caller
            // also sees the new order. List.Sort is not stable, so risks with equal severity may
            // change places.
            risks.Sort((a, b) => ((int)b.Severity).CompareTo((int)a.Severity));
            var sb = new StringBuilder();
            sb.Append("<div class=\"sc-risks\"><h5>Review before deploying (" + risks.Count + ")</h5>");
            foreach (var r in risks)
            {
                // Any severity other than DataLoss or Warning gets the info style.
                string cls = r.Severity == RiskSeverity.DataLoss ? "sc-risk-dataloss" : (r.Severity == RiskSeverity.Warning ? "sc-risk-warning" : "sc-risk-info");
                sb.Append("<div class=\"sc-risk " + cls + "\"><span class=\"sc-risk-sev\">" + Enc(r.SeverityLabel) + "</span> <b>" + Enc(r.ObjectName) + "</b> &mdash; " + Enc(r.Message) + "</div>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Only the presence of a key in unitKeys is checked, never its bool value. A row whose Key
        /// is absent gets no checkbox of its own.
        /// </summary>
        public static string RenderGroups(ComparisonResult result, Dictionary<string, bool> unitKeys /* keys that have a deployable script */)
        {
            var diff = new List<ObjectDifference>();
            var only = new List<ObjectDifference>();
            var rem = new List<ObjectDifference>();
            var same = new List<ObjectDifference>();
            foreach (var d in result.Differences)
            {
                switch (d.Status)
                {
                    case DiffStatus.Different: diff.Add(d); break;
                    case DiffStatus.OnlyInSource: only.Add(d); break;
                    case DiffStatus.OnlyInTarget: rem.Add(d); break;
                    // Any status not named above, Identical included, goes into the identical
                    // group.
                    default: same.Add(d); break;
                }
            }
            var sb = new StringBuilder();
            // Groups always appear in this order. Different and only-in-source rows start checked,
            // only-in-target rows have checkboxes that start unchecked, and identical rows have no
            // checkboxes.
            sb.Append(RenderGroup("Different objects", "diff", "bi-arrow-left-right", diff, unitKeys, true, true));
            sb.Append(RenderGroup("Only in source", "src", "bi-plus-circle-fill", only, unitKeys, true, true));
            sb.Append(RenderGroup("Only in target", "tgt", "bi-dash-circle-fill", rem, unitKeys, true, false));
            sb.Append(RenderGroup("Identical objects", "same", "bi-patch-check-fill", same, unitKeys, false, false));
            return sb.ToString();
        }

        private static string RenderGroup(string title, string cssKey, string icon, List<ObjectDifference> items, Dictionary<string, bool> unitKeys, bool showChecks, bool defaultChecked)
        {
            // Sorts in place by KindLabel using the current culture, then by Name ignoring case.
            // For two tables named "Orders" and "customers", "customers" comes first.
            items.Sort((a, b) => { int c = a.KindLabel.CompareTo(b.KindLabel); if (c == 0) return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); return c; });
            var sb = new StringBuilder();
            // The identical group is recognised by its cssKey rather than by a parameter. That
            // flag picks a different caret entity and hides the body with an inline style.
            bool identical = cssKey == "same";
            sb.Append("<div class=\"sc-group sc-group-" + cssKey + "\">");
            sb.Append("<div class=\"sc-group-h\" data-toggle-group=\"1\">");
            // The select-all box is written only for groups that show checks and have at least one
            // row.
            if (showChecks && items.Count > 0)
                sb.Append("<input type=\"checkbox\" class=\"sc-pick-all\" title=\"Select all in group\" " + (defaultChecked ? "checked " : "") + "/> ");
            sb.Append("<span class=\"bi " + icon + " sc-grp-ico\"></span>");
            sb.Append("<span class=\"sc-group-t\">" + Enc(title) + "</span> ");
            sb.Append("<span class=\"sc-gcount\">(" + items.Count + ")</span>");
            sb.Append("<span class=\"sc-caret-wrap\"><span class=\"sc-caret-hint\">Click to collapse / expand</span><span class=\"sc-caret\">" + (identical ? "&#9656;" : "&#9662;") + "</span></span>");
            sb.Append("</div>");
            // identical-objects group starts collapsed - it can be the largest list and is rarely needed
            sb.Append("<div class=\"sc-group-b\"" + (identical ? " style=\"display:none\"" : "") + ">");
            if (items.Count == 0)
            {
                sb.Append("<div class=\"sc-empty\">None</div>");
            }
            else
            {
                sb.Append("<table class=\"sc-tbl\"><tbody>");
                foreach (var d in items)
                {
                    // A row can be picked only when its Key has a deployable script, so some rows
                    // in a checked group may have no checkbox.
                    bool pickable = unitKeys.ContainsKey(d.Key);
                    // The key is encoded because it goes inside a double-quoted attribute, where a
                    // quote or angle bracket in an object name would otherwise break the markup.
                    sb.Append("<tr class=\"sc-row\" data-key=\"" + Enc(d.Key) + "\">");
                    sb.Append("<td class=\"sc-c-pick\">");
                    if (showChecks && pickable)
                        sb.Append("<input type=\"checkbox\" class=\"sc-pick\" data-key=\"" + Enc(d.Key) + "\" " + (defaultChecked ? "checked" : "") + " />");
                    sb.Append("</td>");
                    sb.Append("<td class=\"sc-c-type\"><span class=\"bi " + KindIcon(d.Kind) + " sc-kind-ico\"></span> " + Enc(d.KindLabel) + "</td>");
                    sb.Append("<td class=\"sc-c-stat\">" + StatusIcon(d.Status) + "</td>");
                    sb.Append("<td class=\"sc-c-name\">" + Enc(d.Name) + "</td>");
                    // All detail lines go into one cell, joined with "; " and encoded as a whole.
                    sb.Append("<td class=\"sc-c-det\">" + Enc(string.Join("; ", d.Details.ToArray())) + "</td>");
                    sb.Append("</tr>");
                }
                sb.Append("</tbody></table>");
            }
            sb.Append("</div></div>");
            return sb.ToString();
        }

        /// <summary>
        /// Maps each object kind to an icon class. Kinds not listed fall back to a generic file
        /// icon.
        /// </summary>
        private static string KindIcon(DbObjectKind kind)
        {
            switch (kind)
            {
                case DbObjectKind.Table: return "bi-list-ul";
                case DbObjectKind.View: return "bi-eye-fill";
                case DbObjectKind.StoredProcedure: return "bi-gear-fill";
                case DbObjectKind.Function: return "bi-lightning-fill";
                case DbObjectKind.Trigger: return "bi-bell-fill";
                case DbObjectKind.Sequence: return "bi-sort-down-alt";
                case DbObjectKind.Synonym: return "bi-link-45deg";
                case DbObjectKind.MaterializedView: return "bi-files";
                case DbObjectKind.Package: return "bi-briefcase-fill";
                case DbObjectKind.UserDefinedType: return "bi-tags-fill";
                case DbObjectKind.DbLevelObject: return "bi-hdd";
                case DbObjectKind.Principal: return "bi-person-fill";
                default: return "bi-file-earmark-fill";
            }
        }

        /// <summary>
        /// The title text tells the user what deploying will do for each status. Any status not
        /// listed gets the identical icon.
        /// </summary>
        private static string StatusIcon(DiffStatus status)
        {
            switch (status)
            {
                case DiffStatus.OnlyInSource:
                    return "<span class=\"bi bi-arrow-right sc-st sc-st-add\" title=\"Only on source - will be deployed to target\"></span>";
                case DiffStatus.OnlyInTarget:
                    return "<span class=\"bi bi-x-circle-fill sc-st sc-st-rem\" title=\"Only on target - selected for removal only if drops are enabled\"></span>";
                case DiffStatus.Different:
                    return "<span class=\"bi bi-arrow-left-right sc-st sc-st-diff\" title=\"Different - target will be updated to match source\"></span>";
                default:
                    return "<span class=\"bi bi-check-circle-fill sc-st sc-st-same\" title=\"Identical\"></span>";
            }
        }

        /// <summary>
        /// The outer class is "ok" or "fail", taken from Succeeded. Each log line is encoded and
        /// ends with a newline.
        /// </summary>
        public static string RenderDeployLog(DeploymentResult dep)
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"sc-deploylog " + (dep.Succeeded ? "ok" : "fail") + "\">");
            foreach (var line in dep.Log) sb.Append(Enc(line)).Append("\n");
            sb.Append("</div>");
            return sb.ToString();
        }

        // --- individual drop-script export ---

        // data consumed by schemacompare.js to build the per-object code panel under SCRIPTS -> Individual drop scripts
        public static string RenderClientData(string scriptElementId, string hiddenFieldId, string header, List<ScriptUnit> units)
        {
            // Output looks like
            // window.scData={scriptId:"s",hfId:"h",header:"",order:["a"],units:{"a":"x"}};. The
            // order array keeps the sequence of the units list next to the keyed map. If a key
            // repeats, it appears twice in order, but the units object keeps only the last SQL for
            // it.
            var sb = new StringBuilder();
            sb.Append("window.scData={");
            sb.Append("scriptId:").Append(J(scriptElementId)).Append(",");
            sb.Append("hfId:").Append(J(hiddenFieldId)).Append(",");
            sb.Append("header:").Append(J(header ?? "")).Append(",");
            sb.Append("order:[");
            for (int i = 0; i < units.Count; i++) { if (i > 0) sb.Append(","); sb.Append(J(units[i].Key)); }
            sb.Append("],units:{");
            for (int i = 0; i < units.Count; i++) { if (i > 0) sb.Append(","); sb.Append(J(units[i].Key)).Append(":").Append(J(units[i].Sql)); }
            sb.Append("}};");
            return sb.ToString();
        }

        public static string BuildScriptFromSelection(List<ScriptUnit> units, string header, string selectedKeysValue)
        {
            // With no units only the header is returned.
            if (units == null) return header ?? "";
            // Keys are matched ignoring case, and repeated keys collapse into one entry.
            var set = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // CRLF is turned into LF before splitting. Each line is then trimmed, and blank lines
            // are dropped. For example, "Table::dbo.A\r\n\r\n View::dbo.V " gives the two keys
            // Table::dbo.A and View::dbo.V.
            if (!string.IsNullOrEmpty(selectedKeysValue))
                foreach (var k in selectedKeysValue.Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.None))
                {
                    string t = k.Trim(); if (t.Length > 0) set[t] = true;
                }
            var sb = new StringBuilder();
            // The header is appended as it is, and a null header adds nothing. Units are written
            // in the order of the units list, not the order of the selection.
            sb.Append(header);
            bool any = false;
            foreach (var u in units)
            {
                if (!set.ContainsKey(u.Key)) continue;
                // Trailing whitespace is trimmed from each unit's SQL, and one blank line
                // separates units.
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine();
                any = true;
            }
            // When nothing matched there is nothing to deploy, so the result is empty, not the header alone.
            return any ? sb.ToString() : "";
        }

        /// <summary>
        /// Builds a new SchemaModel that refers to the same table and module objects as full; none
        /// are copied. Each collection is checked against its own fixed prefix, ignoring case. For
        /// example, the key "Table::dbo.Orders" keeps the table whose QualifiedName is dbo.Orders,
        /// and "Table::Orders" matches a table with no schema. DatabaseName is carried over, but
        /// ReadWarnings start empty.
        /// </summary>
        public static SchemaModel FilterModelByKeys(SchemaModel full, List<string> keys)
        {
            var set = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in keys) set[k] = true;
            var m = new SchemaModel { DatabaseName = full.DatabaseName };
            foreach (var kv in full.Tables) if (set.ContainsKey("Table::" + kv.Value.QualifiedName)) m.Tables[kv.Key] = kv.Value;
            foreach (var kv in full.Views) if (set.ContainsKey("View::" + kv.Value.QualifiedName)) m.Views[kv.Key] = kv.Value;
            foreach (var kv in full.Procedures) if (set.ContainsKey("StoredProcedure::" + kv.Value.QualifiedName)) m.Procedures[kv.Key] = kv.Value;
            foreach (var kv in full.Functions) if (set.ContainsKey("Function::" + kv.Value.QualifiedName)) m.Functions[kv.Key] = kv.Value;
            foreach (var kv in full.Triggers) if (set.ContainsKey("Trigger::" + kv.Value.QualifiedName)) m.Triggers[kv.Key] = kv.Value;
            foreach (var kv in full.MaterializedViews) if (set.ContainsKey("MaterializedView::" + kv.Value.QualifiedName)) m.MaterializedViews[kv.Key] = kv.Value;
            foreach (var kv in full.Packages) if (set.ContainsKey("Package::" + kv.Value.QualifiedName)) m.Packages[kv.Key] = kv.Value;
            foreach (var kv in full.UserDefinedTypes) if (set.ContainsKey("UserDefinedType::" + kv.Value.QualifiedName)) m.UserDefinedTypes[kv.Key] = kv.Value;
            foreach (var kv in full.DbLevelObjects) if (set.ContainsKey("DbLevelObject::" + kv.Value.QualifiedName)) m.DbLevelObjects[kv.Key] = kv.Value;
            foreach (var kv in full.Sequences) if (set.ContainsKey("Sequence::" + kv.Value.QualifiedName)) m.Sequences[kv.Key] = kv.Value;
            foreach (var kv in full.Synonyms) if (set.ContainsKey("Synonym::" + kv.Value.QualifiedName)) m.Synonyms[kv.Key] = kv.Value;
            foreach (var kv in full.Principals) if (set.ContainsKey("Principal::" + kv.Value.QualifiedName)) m.Principals[kv.Key] = kv.Value;
            return m;
        }

        public static string Enc(string s)
        {
            if (s == null) return "";
            // The ampersand is replaced first so the entities added by the later replacements are
            // not escaped a second time. For example, a<b & "c" becomes a&lt;b &amp;
            // &quot;c&quot;.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        // JSON string literal for safe embedding inside a script tag
        public static string J(string s)
        {
            // A null value becomes the empty JSON string, never the null literal.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    // Escaping the slash turns a closing script tag inside SQL text into
                    // <\/script>, so it cannot end the surrounding script element.
                    case '/': sb.Append("\\/"); break;
                    default:
                        if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        // --- user-friendly error messages ---

        // turns a raw exception (often SQL Server specific) into plain-English guidance;
        // the technical detail is appended so nothing is lost for support
        public static string FriendlyError(Exception ex)
        {
            // Both checks are case-insensitive substring tests on the whole flattened chain, inner
            // exceptions included. The timeout check runs first and wins when both match. Any
            // other error is returned unchanged.
            string raw = Flatten(ex);
            string low = raw.ToLowerInvariant();
            if (low.Contains("timeout") || low.Contains("timed out"))
                return "the operation took longer than the server allows. Please try again, or narrow the comparison (exclude schemas / fewer object kinds) for very large databases. Details: " + raw;
            if (low.Contains("object reference not set"))
                return "an object could not be read (this can happen with encrypted or inaccessible modules). The comparison now skips such definitions with a note; if you still see this, please report which database it happens on. Details: " + raw;
            return raw;
        }

        public static string Flatten(Exception ex)
        {
            var sb = new StringBuilder();
            Exception e = ex;
            // Messages run from the outermost exception inward. An outer "Deploy failed" wrapping
            // "Timeout expired" gives "Deploy failed  ->  Timeout expired", and a null exception
            // gives an empty string.
            while (e != null) { if (sb.Length > 0) sb.Append("  ->  "); sb.Append(e.Message); e = e.InnerException; }
            return sb.ToString();
        }
    }
}
