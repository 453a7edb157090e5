/*
 * Builds heuristic deployment warnings by comparing a source and a target schema model, along with
 * the computed difference list. When drops are enabled, Analyze first runs a check for a whole
 * category being wiped. It then walks each difference: target-only objects become drop warnings,
 * modules with no readable source definition get a skip warning, and differing tables go through
 * column, clustered-key and temporal checks in AnalyzeTable. A final pass flags source foreign
 * keys whose referenced table is absent from the source. CheckSelectionDependencies is a separate
 * entry point that works on ticked script units and returns plain message strings.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Heuristic risk warnings for a deployment. Surface them before
    /// executing script that touch production-sensitive objects.
    /// </summary>
    public class RiskWarning
    {
        public string ObjectKey { get; set; }
        public string ObjectName { get; set; }
        public RiskSeverity Severity { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Derived text for display. Info, and any severity other than DataLoss and Warning, reads
        /// as Note.
        /// </summary>
        public string SeverityLabel
        {
            get
            {
                switch (Severity)
                {
                    case RiskSeverity.DataLoss: return "Possible data loss";
                    case RiskSeverity.Warning:  return "Warning";
                    default: return "Note";
                }
            }
        }
    }

    public static class RiskAnalyzer
    {
        /// <summary>
        /// Warnings come out in a fixed order. Category wipes come first, then per-difference
        /// warnings in the order of result.Differences, and foreign-key integrity warnings are
        /// appended last.
        /// </summary>
        public static List<RiskWarning> Analyze(ComparisonResult result, SchemaModel source, SchemaModel target, ComparisonOptions options)
        {
            var warnings = new List<RiskWarning>();

            // Whole-category wipe guard: if the source read produced zero
            // objects of a category but the target has five or more, deploying with
            // IncludeDropsForTargetOnlyObjects would DROP everything - almost
            // always caused by an incomplete source read (missing catalog
            // permissions), not a real intent to delete. Flag it up front so
            // it surfaces even when nothing else changed between the two.
            if (options.IncludeDropsForTargetOnlyObjects)
            {
                CheckCategoryWipe(warnings, "tables",             source.Tables.Count,     target.Tables.Count);
                CheckCategoryWipe(warnings, "views",              source.Views.Count,      target.Views.Count);
                CheckCategoryWipe(warnings, "stored procedures",  source.Procedures.Count, target.Procedures.Count);
                CheckCategoryWipe(warnings, "functions",          source.Functions.Count,  target.Functions.Count);
                CheckCategoryWipe(warnings, "triggers",            source.Triggers.Count,   target.Triggers.Count);
            }

            foreach (var d in result.Differences)
            {
                // Target-only objects stop here whether or not drops are enabled, so they never
                // reach the module or table checks below.
                if (d.Status == DiffStatus.OnlyInTarget)
                {
                    if (options.IncludeDropsForTargetOnlyObjects)
                        warnings.Add(Make(d, RiskSeverity.DataLoss, d.KindLabel + " exists only in target and will be DROPPED."));
                    continue;
                }
                if (d.Kind == DbObjectKind.View || d.Kind == DbObjectKind.StoredProcedure || d.Kind == DbObjectKind.Function || d.Kind == DbObjectKind.Trigger)
                {
                    // A found module with a null Definition is treated as an unreadable source. A
                    // module missing from the source dictionary yields null and gives no warning.
                    ModuleModel sm = FindModule(source, d.Kind, d.Name);
                    if (sm != null && sm.Definition == null)
                        warnings.Add(Make(d, RiskSeverity.Warning, "Source definition is unavailable (encrypted or inaccessible). This object is SKIPPED by the deployment script and the target copy is left untouched - script it manually if needed."));
                }
                // Modules that passed the check above also leave here, since only tables with a
                // Different status get column analysis.
                if (d.Kind != DbObjectKind.Table || d.Status != DiffStatus.Different)
                    continue;

                TableModel s;
                TableModel t;
                // Table dictionaries are keyed by the lower-cased name, so the difference name is
                // lowered before lookup. A table missing on either side is skipped without a
                // warning.
                string key = d.Name.ToLowerInvariant();
                s = source.Tables.ContainsKey(key) ? source.Tables[key] : null;
                t = target.Tables.ContainsKey(key) ? target.Tables[key] : null;
                if (s == null || t == null) continue;

                AnalyzeTable(d, s, t, warnings);
            }
            CheckForeignKeyIntegrity(warnings, result, source);
            return warnings;
        }

        // A FK whose referenced table doesn't exist in the source will fail
        // at the target unless that table is created by some other object
        // being deployed alongside it. Only flag tables being created or
        // re-created (Different) - an unchanged existing table can't have
        // gained a dangling FK without flagging itself as Different first.
        private static void CheckForeignKeyIntegrity(List<RiskWarning> warnings, ComparisonResult result, SchemaModel source)
        {
            foreach (var d in result.Differences)
            {
                if (d.Kind != DbObjectKind.Table)
                    continue;
                // OnlyInSource tables count here, unlike in the column analysis, because a newly
                // created table can also carry a dangling key.
                if (d.Status != DiffStatus.Different && d.Status != DiffStatus.OnlyInSource)
                    continue;
                string key = d.Name.ToLowerInvariant();
                if (!source.Tables.ContainsKey(key))
                    continue;
                TableModel st = source.Tables[key];
                foreach (var fk in st.ForeignKeys)
                {
                    // For example, schema dbo and table Orders give the key dbo.orders, while an
                    // empty schema gives just orders.
                    string refKey = string.IsNullOrEmpty(fk.ReferencedSchema)
                        ? fk.ReferencedTable.ToLowerInvariant()
                        : (fk.ReferencedSchema + "." + fk.ReferencedTable).ToLowerInvariant();
                    if (source.Tables.ContainsKey(refKey))
                        continue;
                    // Some providers (SQL Server, MySQL) store the bare
                    // referenced name without the schema - fall back to
                    // matching on the bare name too before calling it
                    // unresolvable, so this doesn't false-positive on the
                    // common same-schema FK case.
                    if (source.Tables.ContainsKey((fk.ReferencedTable ?? "").ToLowerInvariant()))
                        continue;
                    string refDisplay = string.IsNullOrEmpty(fk.ReferencedSchema) ? fk.ReferencedTable : fk.ReferencedSchema + "." + fk.ReferencedTable;
                    warnings.Add(Make(d, RiskSeverity.Warning,
                        "Foreign key '" + fk.Name + "' references " + refDisplay + ", which does not exist in the source schema. " +
                        "Deploying this table will fail until that table is created too."));
                }
            }
        }

        private static void AnalyzeTable(ObjectDifference d, TableModel s, TableModel t, List<RiskWarning> warnings)
        {
            // Source columns are indexed case-insensitively, and with duplicate names the last one
            // wins. Only target columns are walked, so columns that exist only in the source
            // produce no warning.
            var sc = new Dictionary<string, ColumnModel>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in s.Columns) sc[c.Name] = c;

            foreach (var col in t.Columns)
            {
                if (!sc.ContainsKey(col.Name))
                {
                    warnings.Add(Make(d, RiskSeverity.DataLoss, "Column '" + col.Name + "' exists only in target and will be DROPPED with its data."));
                    continue;
                }
                ColumnModel sCol = sc[col.Name];
                // Types are compared ignoring case, with null treated as empty, so nvarchar(50)
                // and NVARCHAR(50) count as equal.
                if (!string.Equals(NullSafe(sCol.DataType), NullSafe(col.DataType), StringComparison.OrdinalIgnoreCase))
                {
                    // The target type goes first and the source type second, because deployment
                    // moves the target column to the source's type.
                    if (IsNarrowing(col.DataType, sCol.DataType))
                        warnings.Add(Make(d, RiskSeverity.DataLoss, "Column '" + col.Name + "' will change " + col.DataType + " -> " + sCol.DataType + "; existing values may be truncated or fail to convert."));
                    else
                        warnings.Add(Make(d, RiskSeverity.Warning, "Column '" + col.Name + "' type will change " + col.DataType + " -> " + sCol.DataType + "."));
                }
                // Only the change from nullable to NOT NULL is flagged. The message adds a note
                // when the source column has no default to fill existing NULLs.
                if (col.IsNullable && !sCol.IsNullable)
                    warnings.Add(Make(d, RiskSeverity.Warning, "Column '" + col.Name + "' becomes NOT NULL; the change fails if the target has NULL values" + (string.IsNullOrEmpty(sCol.DefaultDefinition) ? " (no default is defined to backfill them)." : ".")));
            }

            string sourcePk = ClusteredSig(s);
            string targetPk = ClusteredSig(t);
            // Signatures are compared as exact strings, so the same columns in another order or
            // letter case count as different. When neither side has a clustered index, both
            // strings are empty and no warning is raised.
            if (sourcePk != targetPk && (sourcePk.Length > 0 || targetPk.Length > 0))
                warnings.Add(Make(d, RiskSeverity.Warning, "Clustered index / primary key differs; applying it rebuilds the table (time and log heavy on large tables)."));

            // This is raised when either side is temporal, including when only the target is.
            if (s.IsTemporal || t.IsTemporal)
                warnings.Add(Make(d, RiskSeverity.Info, "Table is system-versioned (temporal). Versioning and history tables are not scripted - review manually."));
        }

        // Flags foreign keys of ticked tables whose referenced table isn't
        // ticked too - deploying the ticked table without its referenced
        // parent leaves the FK dangling until that parent gets deployed.
        // Only fires when the referenced table is missing from the target
        // or is itself ticked to be dropped there.
        public static List<string> CheckSelectionDependencies(
            List<ScriptUnit> units, HashSet<string> selectedKeys,
            SchemaModel source, SchemaModel target)
        {
            var warnings = new List<string>();
            // Holds the names of every ticked table unit, compared case-insensitively. A foreign
            // key whose referenced name appears here is treated as satisfied.
            var selectedTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var u in units)
                if (u.Kind == DbObjectKind.Table && selectedKeys.Contains(u.Key))
                    selectedTableNames.Add(u.Name);
            // Ticked target-only tables are about to be dropped, so their existing target copy
            // cannot satisfy a foreign key.
            var droppedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var u in units)
                if (u.Kind == DbObjectKind.Table && u.Status == DiffStatus.OnlyInTarget && selectedKeys.Contains(u.Key))
                    droppedTables.Add(u.Name);

            foreach (var u in units)
            {
                if (u.Kind != DbObjectKind.Table) continue;
                if (!selectedKeys.Contains(u.Key)) continue;
                if (u.Status != DiffStatus.OnlyInSource && u.Status != DiffStatus.Different) continue;
                string tkey = u.Name.ToLowerInvariant();
                if (!source.Tables.ContainsKey(tkey)) continue;
                var st = source.Tables[tkey];
                foreach (var fk in st.ForeignKeys)
                {
                    string refName = fk.ReferencedTable ?? "";
                    string refFullName = string.IsNullOrEmpty(fk.ReferencedSchema) ? refName : fk.ReferencedSchema + "." + refName;
                    // Both the schema-qualified and bare names are tried against the target and
                    // against the drop set. For example, a key to sales.Region is satisfied if the
                    // target has sales.region or region and neither name is ticked for dropping.
                    bool targetHasIt = (target.Tables.ContainsKey(refFullName.ToLowerInvariant()) || target.Tables.ContainsKey(refName.ToLowerInvariant()))
                        && !droppedTables.Contains(refFullName) && !droppedTables.Contains(refName);
                    // Also satisfied if the referenced table is itself
                    // ticked - no warning needed, process ordering
                    // already handles it.
                    if (selectedTableNames.Contains(refFullName) || selectedTableNames.Contains(refName)) continue;
                    if (targetHasIt) continue; // already exists, no dependency issue
                    warnings.Add(u.Name + "'s foreign key '" + fk.Name + "' references " + refFullName +
                        ", which isn't ticked for deployment and doesn't already exist on the target.");
                }
            }
            return warnings;
        }

        private static void CheckCategoryWipe(List<RiskWarning> warnings, string label, int sourceCount, int targetCount)
        {
            // This fires only when the source has none of the category and the target has at least
            // five. For example, 0 source views against 4 target views stays silent, while against
            // 5 it warns.
            if (sourceCount != 0 || targetCount < 5) return;
            // The key category::label is not a difference key, so these warnings belong to no
            // single object. TrimEnd('s') turns tables into table for the singular wording.
            warnings.Add(new RiskWarning
            {
                ObjectKey = "category::" + label,
                ObjectName = "ALL " + label,
                Severity = RiskSeverity.DataLoss,
                Message = "The source contains 0 " + label + " while the target has " + targetCount +
                    ". If the source read was incomplete (e.g. missing VIEW DEFINITION / catalog permissions), " +
                    "deploying with drops enabled would DROP every " + label.TrimEnd('s') + " on the target. " +
                    "Verify the source connection's permissions before deploying."
            });
        }

        private static ModuleModel FindModule(SchemaModel m, DbObjectKind kind, string name)
        {
            string key = name.ToLowerInvariant();
            Dictionary<string, ModuleModel> dict;
            switch (kind)
            {
                case DbObjectKind.View:             dict = m.Views; break;
                case DbObjectKind.StoredProcedure:  dict = m.Procedures; break;
                case DbObjectKind.Function:         dict = m.Functions; break;
                // Any kind other than the first three falls through to triggers. Analyze calls
                // this only for the four module kinds.
                default:                            dict = m.Triggers; break;
            }
            return dict.ContainsKey(key) ? dict[key] : null;
        }

        private static string ClusteredSig(TableModel t)
        {
            foreach (var i in t.Indexes)
                if (i.IsClustered) return string.Join(",", i.KeyColumns.ToArray());
            return string.Empty;
        }

        /// <summary>True if going from <paramref name="fromType"/> to <paramref name="toType"/> is a shrink (length cut or lossy type change).</summary>
        private static bool IsNarrowing(string fromType, string toType)
        {
            if (fromType == null || toType == null) return false;
            string f = fromType.Trim().ToLowerInvariant();
            string t = toType.Trim().ToLowerInvariant();

            // The pattern captures the base type name and the first length argument, which is
            // either max or digits. For example, decimal(18,2) gives decimal and 18, while plain
            // int has no parenthesis and does not match.
            Match mf = Regex.Match(f, @"^([a-z0-9_ ]+?)\s*\(\s*(max|\d+)");
            Match mt = Regex.Match(t, @"^([a-z0-9_ ]+?)\s*\(\s*(max|\d+)");
            if (mf.Success && mt.Success && mf.Groups[1].Value.Trim() == mt.Groups[1].Value.Trim())
            {
                // Length cuts count only when both types share a base name. varchar(max) to
                // varchar(200) is narrowing, nvarchar(100) to nvarchar(50) is narrowing because 50
                // < 100, and varchar(50) to varchar(max) is not.
                if (mf.Groups[2].Value == "max" && mt.Groups[2].Value != "max") return true;
                if (mf.Groups[2].Value != "max" && mt.Groups[2].Value != "max")
                {
                    int fv = int.Parse(mf.Groups[2].Value), tv = int.Parse(mt.Groups[2].Value);
                    if (tv < fv) return true;
                }
            }

            // If no length argument matched, the whole lower-cased type text serves as the base
            // name, so bigint and int compare directly.
            string fb = mf.Success ? mf.Groups[1].Value.Trim() : f;
            string tb = mt.Success ? mt.Groups[1].Value.Trim() : t;
            // Each row is a from/to pair of base types treated as lossy. For example, nvarchar(50)
            // to varchar(50) passes the length test with equal lengths but matches the
            // nvarchar-to-varchar row and returns true. The reverse direction has no row and
            // returns false.
            string[,] widening =
            {
                { "bigint","int" },{ "bigint","smallint" },{ "bigint","tinyint" },
                { "int","smallint" },{ "int","tinyint" },{ "smallint","tinyint" },
                { "nvarchar","varchar" },{ "nchar","char" },{ "ntext","text" },
                { "datetime2","datetime" },{ "datetime","smalldatetime" },
                { "float","real" },{ "decimal","int" },{ "numeric","int" },
                { "text","varchar" },{ "clob","varchar2" },{ "number","integer" }
            };
            for (int i = 0; i < widening.GetLength(0); i++)
                if (fb == widening[i, 0] && tb == widening[i, 1]) return true;

            return false;
        }

        private static RiskWarning Make(ObjectDifference d, RiskSeverity sev, string message)
        {
            // Copies the key and name from the difference, so each warning carries the same
            // ObjectKey as the difference it came from.
            return new RiskWarning { ObjectKey = d.Key, ObjectName = d.Name, Severity = sev, Message = message };
        }

        private static string NullSafe(string s) { return s ?? string.Empty; }
    }
}
