/*
 * Holds the settings and output of one schema comparison. ComparisonOptions carries kind filters,
 * case-insensitive schema and name exclusions, ignore flags, and a progress callback whose
 * failures are swallowed. Each ObjectDifference records one object's status, detail lines and both
 * definitions, and derives a key and display labels. ComparisonResult collects those differences
 * and derives its per-status counts and change flag by rescanning the list on every read.
 */
using System;
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    /// <summary>User-selected options that drive what gets compared.</summary>
    public class ComparisonOptions
    {
        public ComparisonOptions()
        {
            // The defaults cover every kind named in this initializer. Removing a kind from the
            // set makes IsKindIncluded return false for it.
            IncludedKinds = new HashSet<DbObjectKind>
            {
                DbObjectKind.Table, DbObjectKind.View, DbObjectKind.StoredProcedure,
                DbObjectKind.Function, DbObjectKind.Trigger, DbObjectKind.Sequence,
                DbObjectKind.Synonym, DbObjectKind.Principal,
                DbObjectKind.Package, DbObjectKind.MaterializedView,
                DbObjectKind.UserDefinedType, DbObjectKind.DbLevelObject
            };
            // The OrdinalIgnoreCase comparers let "DBO" and "dbo" match the same exclusion entry.
            ExcludedSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ExcludedObjectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            IgnoreWhitespaceInDefinitions = true;
            IgnoreCommentsInDefinitions = false;
            IgnoreColumnCollation = false;
            IgnoreFillFactorAndStorage = true;
            IncludeDropsForTargetOnlyObjects = false;
            IgnoreConstraintAndIndexNames = false;
            IgnoreIdentitySeedAndIncrement = false;
            IgnoreColumnOrder = true;
            IgnoreDescriptions = true;
            UseGuardedDdl = true;
        }

        /// <summary>Optional progress callback: (phase, done, total). Always invoked under
        /// try/catch so a broken reporter can't break a compare.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Action<string, long, long> Progress { get; set; }

        public void ReportProgress(string phase, long done, long total)
        {
            // The delegate is copied to a local first, so a concurrent assignment of null to
            // Progress after the check cannot lead to a null invocation.
            var report = Progress;
            if (report == null) return;
            // Any exception the reporter throws is discarded, and the caller carries on as if the
            // report succeeded.
            try { report(phase, done, total); }
            catch { /* progress reporting must never break the compare */ }
        }

        public HashSet<DbObjectKind> IncludedKinds { get; set; }
        public HashSet<string> ExcludedSchemas { get; set; }
        public HashSet<string> ExcludedObjectNames { get; set; }

        public bool IgnoreWhitespaceInDefinitions { get; set; }   // default true
        public bool IgnoreCommentsInDefinitions { get; set; }     // default false
        public bool IgnoreColumnCollation { get; set; }           // default false
        public bool IgnoreFillFactorAndStorage { get; set; }      // default true
        public bool IncludeDropsForTargetOnlyObjects { get; set; } // default false
        public bool IgnoreConstraintAndIndexNames { get; set; }   // default false
        public bool IgnoreIdentitySeedAndIncrement { get; set; }  // default false
        public bool IgnoreColumnOrder { get; set; }               // default true
        public bool IgnoreDescriptions { get; set; }              // default true
        public bool UseGuardedDdl { get; set; }                  // default true
        /// <summary>
        /// This is a plain set membership test, so a kind absent from the set counts as not
        /// included.
        /// </summary>
        public bool IsKindIncluded(DbObjectKind kind) { return IncludedKinds.Contains(kind); }

        public bool IsExcluded(string schema, string qualifiedName)
        {
            // A match on either the schema or the qualified name is enough to exclude an object. A
            // null argument skips its check, so an object with both values null is never excluded.
            // For example, with "sales" in ExcludedSchemas, every object in that schema is
            // excluded whatever its name.
            if (schema != null && ExcludedSchemas.Contains(schema)) return true;
            if (qualifiedName != null && ExcludedObjectNames.Contains(qualifiedName)) return true;
            return false;
        }
    }

    /// <summary>One object-level difference between source and target.</summary>
    public class ObjectDifference
    {
        public ObjectDifference()
        {
            Details = new List<string>();
        }

        public DbObjectKind Kind { get; set; }
        public string Name { get; set; }
        public DiffStatus Status { get; set; }
        public List<string> Details { get; set; }
        public string SourceDefinition { get; set; }
        public string TargetDefinition { get; set; }
        /// <summary>
        /// The key joins the enum name and the object name. For example, Kind Table with Name
        /// "dbo.Orders" gives "Table::dbo.Orders", and two differences with the same kind and name
        /// share one key.
        /// </summary>
        public string Key { get { return Kind + "::" + Name; } }

        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case DbObjectKind.Table: return "Table";
                    case DbObjectKind.View: return "View";
                    case DbObjectKind.StoredProcedure: return "Stored Procedure";
                    case DbObjectKind.Function: return "Function";
                    case DbObjectKind.Trigger: return "Trigger";
                    case DbObjectKind.Package: return "Package";
                    case DbObjectKind.MaterializedView: return "Materialized View";
                    case DbObjectKind.UserDefinedType: return "User-Defined Type";
                    case DbObjectKind.DbLevelObject: return "Database Object";
                    case DbObjectKind.Sequence: return "Sequence";
                    case DbObjectKind.Synonym: return "Synonym";
                    case DbObjectKind.Principal: return "User / Role";
                    // Any kind not listed above falls back to its enum member name.
                    default: return Kind.ToString();
                }
            }
        }

        public string StatusLabel
        {
            get
            {
                switch (Status)
                {
                    case DiffStatus.OnlyInSource: return "Only in source";
                    case DiffStatus.OnlyInTarget: return "Only in target";
                    case DiffStatus.Different: return "Different";
                    case DiffStatus.Identical: return "Identical";
                    // Any status not listed above falls back to its enum member name.
                    default: return Status.ToString();
                }
            }
        }
    }

    /// <summary>The output of one schema comparison.</summary>
    public class ComparisonResult
    {
        public ComparisonResult()
        {
            Differences = new List<ObjectDifference>();
            // The timestamp is taken when the result is constructed, in UTC, not when the
            // differences are added.
            ComparedOnUtc = DateTime.UtcNow;
        }

        public string SourceDatabase { get; set; }
        public string TargetDatabase { get; set; }
        public string Platform { get; set; }
        public DateTime ComparedOnUtc { get; set; }
        public List<ObjectDifference> Differences { get; set; }

        /// <summary>
        /// Each count property walks the whole Differences list on every read, so HasChanges can
        /// scan the list up to three times.
        /// </summary>
        public int OnlyInSourceCount { get { return Count(DiffStatus.OnlyInSource); } }
        public int OnlyInTargetCount { get { return Count(DiffStatus.OnlyInTarget); } }
        public int DifferentCount { get { return Count(DiffStatus.Different); } }
        public int IdenticalCount { get { return Count(DiffStatus.Identical); } }
        /// <summary>
        /// Identical entries never count as changes. An empty list, or one holding only Identical
        /// entries, gives false.
        /// </summary>
        public bool HasChanges { get { return OnlyInSourceCount > 0 || OnlyInTargetCount > 0 || DifferentCount > 0; } }

        private int Count(DiffStatus status)
        {
            int total = 0;
            // Counting is a linear pass with no caching, so adding to Differences is reflected
            // immediately in every count.
            foreach (ObjectDifference d in Differences) { if (d.Status == status) total++; }
            return total;
        }
    }
}
