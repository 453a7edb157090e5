/*
 * Parses a SQL Server XML showplan and reports what the engine itself flagged: a missing-index
 * recommendation, plan-affecting implicit conversions, sort or tempdb spills, and scan or lookup
 * operators. Analyze loads the XML with external resolution off, queries it with XPath under the
 * showplan namespace, and fills a PlanFindings object that ToTokenString can turn into a short
 * semicolon-separated label. For the missing index it picks the group with the highest parsable
 * Impact and asks BuildIndexDdl to turn that group's column groups into a CREATE NONCLUSTERED
 * INDEX statement. Empty or malformed XML yields findings with every flag false.
 */
namespace SQLTaskRunConsoleApp.Collector
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Engine-side indicators found inside a Microsoft showplan. Every value is a literal
    /// element/attribute from <c>http://schemas.microsoft.com/sqlserver/2004/07/showplan</c> —
    /// nothing is inferred beyond what the engine wrote into the plan.
    /// </summary>
    public sealed class PlanFindings
    {
        public bool HasMissingIndex;
        public decimal? MissingIndexImpact;          // 0–100, only when present
        public string MissingIndexDdl;               // only when the recommendation has key columns
        public bool HasImplicitConversion;           // PlanAffectingConvert in the plan
        public bool HasScan;                         // Table/Index(Clustered)/Index scan operator
        public bool HasKeyLookup;                    // Key/RID lookup operator
        public bool HasSortSpill;                    // SpillToTempDb or SortWarning in the plan

        /// <summary>Compact CSV-safe token of the findings, null when the plan had none.</summary>
        public string ToTokenString()
        {
            // Tokens are added in a fixed order, e.g. impact 87.6 with a scan gives
            // "MissingIndex:88;Scan"; Convert.ToInt32 rounds half to even.
            List<string> tokens = new List<string>();
            if (HasMissingIndex)
            {
                tokens.Add(MissingIndexImpact.HasValue
                    ? "MissingIndex:" + Convert.ToInt32(MissingIndexImpact.Value).ToString(CultureInfo.InvariantCulture)
                    : "MissingIndex");
            }
            if (HasImplicitConversion) tokens.Add("ImplicitConversion");
            if (HasKeyLookup) tokens.Add("KeyLookup");
            if (HasScan) tokens.Add("Scan");
            if (HasSortSpill) tokens.Add("Spill");
            return tokens.Count == 0 ? null : string.Join(";", tokens.ToArray());
        }
    }

    /// <summary>
    /// Reads indicators that Microsoft SQL Server wrote into the showplan itself: the
    /// <c>&lt;MissingIndexGroup&gt;</c> recommendation (with the engine's own 0–100
    /// <c>Impact</c> figure and a <c>CREATE INDEX</c> built directly from the engine's own
    /// column/usage metadata), the <c>PlanAffectingConvert</c> warning, and plan operators.
    /// Nothing is inferred — every value comes from a documented showplan element.
    /// </summary>
    public static class PlanAnalyzer
    {
        private const string Ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

        public static PlanFindings Analyze(string planXml)
        {
            PlanFindings f = new PlanFindings();
            // Null or empty input returns findings with every flag false.
            if (string.IsNullOrEmpty(planXml)) return f;

            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities in the plan are not fetched.
            doc.XmlResolver = null;
            // Unparsable XML is not an error here; the caller just gets empty findings.
            try { doc.LoadXml(planXml); }
            catch { return f; }
            // Showplan elements live in the showplan namespace, so every XPath uses the sp prefix.
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("sp", Ns);

            // ---- Missing index recommendation (engine-written) ----
            XmlNodeList mig = doc.SelectNodes("//sp:MissingIndexGroup", ns);
            if (mig != null && mig.Count > 0)
            {
                // -1 marks no parsable Impact yet; any parsed value of 0 or more replaces it.
                decimal best = -1;
                XmlNode bestGroup = null;
                foreach (XmlNode group in mig)
                {
                    decimal impact;
                    if (group.Attributes != null && group.Attributes["Impact"] != null
                        && decimal.TryParse(group.Attributes["Impact"].Value, NumberStyles.Any,
                            CultureInfo.InvariantCulture, out impact))
                    {
                        if (impact > best) { best = impact; bestGroup = group; }
                    }
                    else if (bestGroup == null)
                    {
                        bestGroup = group;
                    }
                }
                if (bestGroup != null)
                {
                    f.HasMissingIndex = true;
                    // Impact stays null when no group had a parsable value.
                    if (best >= 0) f.MissingIndexImpact = best;
                    // May be null even though HasMissingIndex is true, when the group has no key
                    // columns.
                    f.MissingIndexDdl = BuildIndexDdl(bestGroup, ns, best);
                }
            }

            // ---- Plan-affecting implicit convert warning ----
            if (doc.SelectSingleNode("//sp:Warnings/sp:PlanAffectingConvert", ns) != null)
                f.HasImplicitConversion = true;

            // ---- Spill / sort warnings ----
            if (doc.SelectSingleNode("//sp:Warnings/sp:SpillToTempDb", ns) != null
                || doc.SelectSingleNode("//sp:SortWarning", ns) != null)
                f.HasSortSpill = true;

            // ---- Plan operators ----
            XmlNodeList relOps = doc.SelectNodes("//sp:RelOp", ns);
            if (relOps != null)
            {
                foreach (XmlNode op in relOps)
                {
                    if (op.Attributes == null || op.Attributes["PhysicalOp"] == null) continue;
                    string physical = op.Attributes["PhysicalOp"].Value;
                    // Any scan or lookup anywhere in the plan sets the flag; a RelOp is checked
                    // for lookup only when it is not one of the scans.
                    if (physical == "Table Scan" || physical == "Clustered Index Scan" || physical == "Index Scan")
                        f.HasScan = true;
                    else if (physical == "Key Lookup" || physical == "RID Lookup")
                        f.HasKeyLookup = true;
                }
            }
            return f;
        }

        /// <summary>
        /// Builds a CREATE INDEX statement from the engine's own MissingIndex group — no
        /// heuristics, no invented columns: equality → leading key columns, inequality
        /// → trailing key columns, include → INCLUDE.
        /// </summary>
        private static string BuildIndexDdl(XmlNode group, XmlNamespaceManager ns, decimal impact)
        {
            XmlNode mi = group.SelectSingleNode("sp:MissingIndex", ns);
            if (mi == null || mi.Attributes == null) return null;
            // Missing or empty Schema and Table attributes fall back to [dbo] and [Table].
            string schema = AttrOr(mi, "Schema", "[dbo]");
            string table = AttrOr(mi, "Table", "[Table]");

            List<string> eq = ColumnsFor(mi, "EQUALITY", ns);
            List<string> ineq = ColumnsFor(mi, "INEQUALITY", ns);
            List<string> include = ColumnsFor(mi, "INCLUDE", ns);

            List<string> keys = new List<string>();
            // Equality columns lead and inequality columns follow, each in document order.
            keys.AddRange(eq);
            keys.AddRange(ineq);
            // A recommendation with only INCLUDE columns produces no DDL.
            if (keys.Count == 0) return null;

            // Example: table [Orders] with keys [CustomerId] and [Order Date] gives
            // Orders_CustomerId_Order_Date.
            string nameBase = StripBrackets(table) + "_" + string.Join("_", CleanForName(keys).ToArray());
            // The base is cut to 110 characters so that with the IX_ prefix it stays well under
            // SQL Server's 128-character identifier limit.
            if (nameBase.Length > 110) nameBase = nameBase.Substring(0, 110);

            StringBuilder ddl = new StringBuilder();
            // The comment header appears only when an Impact was parsed; -1 means none.
            if (impact >= 0)
            {
                ddl.Append("/* Suggested by the query optimizer, estimated impact ")
                   .Append(Convert.ToInt32(impact).ToString(CultureInfo.InvariantCulture))
                   .Append("%. Review before applying. */").Append("\r\n");
            }
            ddl.Append("CREATE NONCLUSTERED INDEX [IX_").Append(nameBase).Append("]\r\n");
            ddl.Append("    ON ").Append(schema).Append(".").Append(table)
                .Append(" (").Append(string.Join(", ", keys.ToArray())).Append(")");
            // INCLUDE is written only when the engine listed include columns.
            if (include.Count > 0)
            {
                ddl.Append("\r\n    INCLUDE (").Append(string.Join(", ", include.ToArray())).Append(")");
            }
            ddl.Append(";");
            return ddl.ToString();
        }

        private static List<string> ColumnsFor(XmlNode missingIndex, string usage, XmlNamespaceManager ns)
        {
            List<string> cols = new List<string>();
            XmlNodeList groups = missingIndex.SelectNodes("sp:ColumnGroup", ns);
            if (groups == null) return cols;
            foreach (XmlNode group in groups)
            {
                if (group.Attributes == null || group.Attributes["Usage"] == null) continue;
                // Usage is matched case-insensitively against EQUALITY, INEQUALITY or INCLUDE.
                if (!string.Equals(group.Attributes["Usage"].Value, usage, StringComparison.OrdinalIgnoreCase)) continue;
                XmlNodeList columns = group.SelectNodes("sp:Column", ns);
                if (columns == null) continue;
                foreach (XmlNode col in columns)
                {
                    // Columns without a Name attribute are skipped.
                    if (col.Attributes == null || col.Attributes["Name"] == null) continue;
                    cols.Add(col.Attributes["Name"].Value);
                }
            }
            return cols;
        }

        private static List<string> CleanForName(List<string> cols)
        {
            List<string> r = new List<string>();
            foreach (string c in cols) r.Add(StripBrackets(c));
            return r;
        }

        private static string StripBrackets(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Removes brackets and turns spaces into underscores so column names can form part of
            // the index name; null or empty comes back unchanged.
            return s.Replace("[", string.Empty).Replace("]", string.Empty).Replace(" ", "_");
        }

        private static string AttrOr(XmlNode node, string name, string fallback)
        {
            // A missing or empty attribute returns the fallback.
            if (node.Attributes != null && node.Attributes[name] != null && !string.IsNullOrEmpty(node.Attributes[name].Value))
                return node.Attributes[name].Value;
            return fallback;
        }
    }
}
