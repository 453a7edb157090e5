/*
 * Compares two database schema snapshots and builds a list of per-object differences. Compare
 * checks each object kind that the options include, in a fixed order, so the result lists tables
 * first, then the module kinds, then sequences, synonyms and principals. Each kind walks the
 * case-insensitive, sorted union of both sides' keys and skips excluded names. It marks each
 * object as only in source, only in target, identical or different, and attaches rendered text for
 * both sides. Table, index, constraint and module checks all rely on the same signature builders
 * and on definition normalization, which the options control.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Compares two SchemaModels and produces a ComparisonResult.
    /// Tables are compared member by member; modules are compared by their
    /// definitions, and sequences, synonyms and principals by their key properties.
    /// </summary>
    public class SchemaComparer
    {
        /// <summary>
        /// Read by nearly every helper, so the options decide which kinds are compared, what is
        /// ignored and how indexes and constraints are matched.
        /// </summary>
        private readonly ComparisonOptions _options;

        /// <summary>
        /// A null argument falls back to a default ComparisonOptions instance, so _options is never
        /// null after construction.
        /// </summary>
        public SchemaComparer(ComparisonOptions options)
        {
            _options = options != null ? options : new ComparisonOptions();
        }

        /// <summary>
        /// Both models are dereferenced at once, so neither may be null. The platform string is
        /// only copied onto the result here. Each kind adds its entries to result.Differences in
        /// the order of the checks below, and a kind that is not included adds nothing.
        /// </summary>
        public ComparisonResult Compare(SchemaModel source, SchemaModel target, string platform)
        {
            ComparisonResult result = new ComparisonResult();
            result.SourceDatabase = source.DatabaseName;
            result.TargetDatabase = target.DatabaseName;
            result.Platform = platform;

            if (_options.IsKindIncluded(DbObjectKind.Table))
            {
                CompareTables(source, target, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.View))
            {
                CompareModules(source.Views, target.Views, DbObjectKind.View, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.StoredProcedure))
            {
                CompareModules(source.Procedures, target.Procedures, DbObjectKind.StoredProcedure, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Function))
            {
                CompareModules(source.Functions, target.Functions, DbObjectKind.Function, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Trigger))
            {
                CompareModules(source.Triggers, target.Triggers, DbObjectKind.Trigger, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.MaterializedView))
            {
                CompareModules(source.MaterializedViews, target.MaterializedViews, DbObjectKind.MaterializedView, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Package))
            {
                CompareModules(source.Packages, target.Packages, DbObjectKind.Package, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.UserDefinedType))
            {
                CompareModules(source.UserDefinedTypes, target.UserDefinedTypes, DbObjectKind.UserDefinedType, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.DbLevelObject))
            {
                CompareModules(source.DbLevelObjects, target.DbLevelObjects, DbObjectKind.DbLevelObject, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Sequence))
            {
                CompareSequences(source, target, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Synonym))
            {
                CompareSynonyms(source, target, result);
            }
            if (_options.IsKindIncluded(DbObjectKind.Principal))
            {
                ComparePrincipals(source, target, result);
            }
            return result;
        }

        // ------------------------------ tables -------------------------------

        private void CompareTables(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // The union comes from UnionKeys, which merges keys ignoring case and sorts them, so
            // tables appear in a stable alphabetical order whatever order the dictionaries
            // enumerate in.
            List<string> keys = UnionKeys(source.Tables.Keys, target.Tables.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Tables.ContainsKey(key);
                bool inTarget = target.Tables.ContainsKey(key);
                // Whichever side lacks the key gets a null model. That null is passed on to the
                // renderer below, so the rendered text reflects a missing object on that side.
                TableModel s = inSource ? source.Tables[key] : null;
                TableModel t = inTarget ? target.Tables[key] : null;

                // The name and schema come from the source copy when it exists, otherwise from the
                // target. The exclusion filter therefore sees the source spelling for tables found
                // on both sides.
                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;
                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference diff = new ObjectDifference();
                diff.Kind = DbObjectKind.Table;
                diff.Name = name;

                if (inSource && !inTarget)
                {
                    diff.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    diff.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Details are assigned only when the table exists on both sides. Identical
                    // means the detail list came back empty, so every check in
                    // DescribeTableDifferences counts towards the status.
                    List<string> details = DescribeTableDifferences(s, t);
                    diff.Status = details.Count == 0 ? DiffStatus.Identical : DiffStatus.Different;
                    diff.Details = details;
                }

                diff.SourceDefinition = ObjectTextRenderer.Table(s);
                diff.TargetDefinition = ObjectTextRenderer.Table(t);
                result.Differences.Add(diff);
            }
        }

        /// <summary>
        /// Both tables must be non-null. Wording runs from source towards target: a column present
        /// only in source is reported as "added" and one present only in target as "removed".
        /// Columns are matched by name ignoring case, so renaming only the case of a column
        /// produces no detail.
        /// </summary>
        private List<string> DescribeTableDifferences(TableModel s, TableModel t)
        {
            List<string> details = new List<string>();
            Dictionary<string, ColumnModel> sCols = ToColumnMap(s.Columns);
            Dictionary<string, ColumnModel> tCols = ToColumnMap(t.Columns);

            foreach (KeyValuePair<string, ColumnModel> kv in sCols)
            {
                if (!tCols.ContainsKey(kv.Key))
                {
                    details.Add("Column added: " + kv.Value.Name);
                    continue;
                }
                DescribeColumnDifferences(kv.Value, tCols[kv.Key], details);
            }
            foreach (KeyValuePair<string, ColumnModel> kv in tCols)
            {
                if (!sCols.ContainsKey(kv.Key))
                {
                    details.Add("Column removed: " + kv.Value.Name);
                }
            }

            // When names are ignored, a renamed index with the same structure produces no detail.
            // In name mode the same rename shows up as one "added" and one "removed" entry.
            if (_options.IgnoreConstraintAndIndexNames)
            {
                // Content-only comparison: match by structural signature rather than name.
                CompareBySignature<IndexModel>(s.Indexes, t.Indexes, "Index", new System.Func<IndexModel, string>(IndexSignature), new System.Func<IndexModel, string>(IndexDisplay), details);
                CompareBySignature<ForeignKeyModel>(s.ForeignKeys, t.ForeignKeys, "Foreign key", new System.Func<ForeignKeyModel, string>(FkSignature), new System.Func<ForeignKeyModel, string>(FkDisplay), details);
                CompareBySignature<CheckConstraintModel>(s.CheckConstraints, t.CheckConstraints, "Check constraint", new System.Func<CheckConstraintModel, string>(CheckSignature), new System.Func<CheckConstraintModel, string>(CheckDisplay), details);
            }
            else
            {
                CompareNamedSet<IndexModel>(IndexMap(s.Indexes), IndexMap(t.Indexes), "Index", new System.Func<IndexModel, string>(IndexSignature), details);
                CompareNamedSet<ForeignKeyModel>(FkMap(s.ForeignKeys), FkMap(t.ForeignKeys), "Foreign key", new System.Func<ForeignKeyModel, string>(FkSignature), details);
                CompareNamedSet<CheckConstraintModel>(CheckMap(s.CheckConstraints), CheckMap(t.CheckConstraints), "Check constraint", new System.Func<CheckConstraintModel, string>(CheckSignature), details);
            }

            // Descriptions use an ordinal, case-sensitive comparison, unlike most other text
            // checks here. A change of case alone still counts, and null equals empty through
            // NullSafe.
            if (!_options.IgnoreDescriptions && !string.Equals(NullSafe(s.Description), NullSafe(t.Description), StringComparison.Ordinal))
            {
                details.Add("Table description changed");
            }

            // A temporal mismatch is only reported as a detail. The message text tells the reader
            // it must be handled by hand.
            if (s.IsTemporal != t.IsTemporal)
            {
                details.Add("System-versioning (temporal) differs - review manually; versioning is not scripted");
            }

            return details;
        }

        /// <summary>
        /// Every check appends on its own, so one column can add several details. For example, a
        /// type change from int to bigint together with NOT NULL to NULL gives two lines.
        /// </summary>
        private void DescribeColumnDifferences(ColumnModel s, ColumnModel t, List<string> details)
        {
            // Types, defaults, collations and computed expressions compare ignoring case. Null and
            // empty count as equal, so a missing default on both sides matches.
            if (!string.Equals(NullSafe(s.DataType), NullSafe(t.DataType), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' type changed: " + s.DataType + " -> " + t.DataType);
            }
            if (s.IsNullable != t.IsNullable)
            {
                details.Add("Column '" + s.Name + "' nullability changed: " + (s.IsNullable ? "NULL" : "NOT NULL") + " -> " + (t.IsNullable ? "NULL" : "NOT NULL"));
            }
            if (!string.Equals(NullSafe(s.DefaultDefinition), NullSafe(t.DefaultDefinition), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' default changed: " + DisplayOrNone(s.DefaultDefinition) + " -> " + DisplayOrNone(t.DefaultDefinition));
            }
            if (s.IsIdentity != t.IsIdentity)
            {
                details.Add("Column '" + s.Name + "' identity flag changed");
            }
            // Seed and increment are compared only when both columns are identity columns. A flip
            // of the identity flag itself is already reported above, so seed values on a
            // non-identity side are never looked at.
            if (!_options.IgnoreIdentitySeedAndIncrement && s.IsIdentity && t.IsIdentity)
            {
                if (s.IdentitySeed != t.IdentitySeed || s.IdentityIncrement != t.IdentityIncrement)
                {
                    details.Add("Column '" + s.Name + "' identity seed/increment changed: (" + s.IdentitySeed + "," + s.IdentityIncrement + ") -> (" + t.IdentitySeed + "," + t.IdentityIncrement + ")");
                }
            }
            // Ordinal positions are compared by the number stored in each column, not by the
            // column's place in the list. For example, 3 -> 4 is reported even when only an
            // earlier column was dropped.
            if (!_options.IgnoreColumnOrder && s.OrdinalPosition != t.OrdinalPosition)
            {
                details.Add("Column '" + s.Name + "' position changed: " + s.OrdinalPosition + " -> " + t.OrdinalPosition);
            }
            if (!_options.IgnoreDescriptions && !string.Equals(NullSafe(s.Description), NullSafe(t.Description), StringComparison.Ordinal))
            {
                details.Add("Column '" + s.Name + "' description changed");
            }
            if (!_options.IgnoreColumnCollation && !string.Equals(NullSafe(s.Collation), NullSafe(t.Collation), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' collation changed: " + DisplayOrNone(s.Collation) + " -> " + DisplayOrNone(t.Collation));
            }
            if (!string.Equals(NullSafe(s.ComputedDefinition), NullSafe(t.ComputedDefinition), StringComparison.OrdinalIgnoreCase))
            {
                details.Add("Column '" + s.Name + "' computed expression changed");
            }
        }

        // ------------------------------ modules ------------------------------

        private void CompareModules(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, DbObjectKind kind, ComparisonResult result)
        {
            // Shared by all module-like kinds. The kind argument only labels each entry, so views,
            // procedures, functions, triggers, packages and the rest follow identical rules.
            List<string> keys = UnionKeys(source.Keys, target.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.ContainsKey(key);
                bool inTarget = target.ContainsKey(key);
                ModuleModel s = inSource ? source[key] : null;
                ModuleModel t = inTarget ? target[key] : null;

                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;
                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference diff = new ObjectDifference();
                diff.Kind = kind;
                diff.Name = name;

                if (inSource && !inTarget)
                {
                    diff.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    diff.Status = DiffStatus.OnlyInTarget;
                }
                else if (s.Definition == null || t.Definition == null)
                {
                    diff.Status = DiffStatus.Different;
                    if (s.Definition == null)
                    {
                        diff.Details.Add("Cannot compare: SOURCE definition is unavailable (encrypted or inaccessible). The deployment script SKIPS this object and leaves the target untouched - script it manually if needed.");
                    }
                    if (t.Definition == null)
                    {
                        diff.Details.Add("Cannot compare: TARGET definition is unavailable (encrypted or inaccessible).");
                    }
                }
                else
                {
                    // Both bodies go through NormalizeDefinition and are then compared ignoring
                    // case. Depending on the options, text that differs only in case, layout or
                    // comments can be Identical.
                    bool same = string.Equals(NormalizeDefinition(s.Definition), NormalizeDefinition(t.Definition), StringComparison.OrdinalIgnoreCase);
                    diff.Status = same ? DiffStatus.Identical : DiffStatus.Different;
                    if (!same)
                    {
                        diff.Details.Add("Definition differs");
                    }
                }

                diff.SourceDefinition = ObjectTextRenderer.Module(s);
                diff.TargetDefinition = ObjectTextRenderer.Module(t);
                result.Differences.Add(diff);
            }
        }

        // --------------------------- sequences/synonyms ----------------------

        private void CompareSequences(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // Sequences follow the same walk as tables. A pair on both sides is compared through
            // one flattened signature string, so any single property difference produces the same
            // single detail.
            List<string> keys = UnionKeys(source.Sequences.Keys, target.Sequences.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Sequences.ContainsKey(key);
                bool inTarget = target.Sequences.ContainsKey(key);
                SequenceModel s = inSource ? source.Sequences[key] : null;
                SequenceModel t = inTarget ? target.Sequences[key] : null;

                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;
                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference diff = new ObjectDifference();
                diff.Kind = DbObjectKind.Sequence;
                diff.Name = name;

                if (inSource && !inTarget)
                {
                    diff.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    diff.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    string sSig = SequenceSignature(s);
                    string tSig = SequenceSignature(t);
                    // The == on strings is an ordinal comparison, so a difference in case in the
                    // data type or any value text makes the sequence Different.
                    diff.Status = (sSig == tSig) ? DiffStatus.Identical : DiffStatus.Different;
                    if (sSig != tSig)
                    {
                        diff.Details.Add("Sequence definition differs");
                    }
                }

                diff.SourceDefinition = ObjectTextRenderer.Sequence(s);
                diff.TargetDefinition = ObjectTextRenderer.Sequence(t);
                result.Differences.Add(diff);
            }
        }

        private void CompareSynonyms(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // Synonyms on both sides are compared only by their base object, ignoring case. The
            // printed detail shows the raw values, which may be null.
            List<string> keys = UnionKeys(source.Synonyms.Keys, target.Synonyms.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Synonyms.ContainsKey(key);
                bool inTarget = target.Synonyms.ContainsKey(key);
                SynonymModel s = inSource ? source.Synonyms[key] : null;
                SynonymModel t = inTarget ? target.Synonyms[key] : null;

                string name = inSource ? s.QualifiedName : t.QualifiedName;
                string schema = inSource ? s.Schema : t.Schema;
                if (_options.IsExcluded(schema, name))
                {
                    continue;
                }

                ObjectDifference diff = new ObjectDifference();
                diff.Kind = DbObjectKind.Synonym;
                diff.Name = name;

                if (inSource && !inTarget)
                {
                    diff.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    diff.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    bool same = string.Equals(NullSafe(s.BaseObject), NullSafe(t.BaseObject), StringComparison.OrdinalIgnoreCase);
                    diff.Status = same ? DiffStatus.Identical : DiffStatus.Different;
                    if (!same)
                    {
                        diff.Details.Add("Base object differs: " + s.BaseObject + " -> " + t.BaseObject);
                    }
                }

                diff.SourceDefinition = ObjectTextRenderer.Synonym(s);
                diff.TargetDefinition = ObjectTextRenderer.Synonym(t);
                result.Differences.Add(diff);
            }
        }

        /// <summary>
        /// Principals are walked like the other kinds but have no schema.
        /// </summary>
        private void ComparePrincipals(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            List<string> keys = UnionKeys(source.Principals.Keys, target.Principals.Keys);
            foreach (string key in keys)
            {
                bool inSource = source.Principals.ContainsKey(key);
                bool inTarget = target.Principals.ContainsKey(key);
                PrincipalModel s = inSource ? source.Principals[key] : null;
                PrincipalModel t = inTarget ? target.Principals[key] : null;

                string name = inSource ? s.QualifiedName : t.QualifiedName;
                // Null is passed as the schema, so only the name-based side of the exclusion rules
                // can apply to principals.
                if (_options.IsExcluded(null, name))
                {
                    continue;
                }

                ObjectDifference diff = new ObjectDifference();
                diff.Kind = DbObjectKind.Principal;
                diff.Name = name;

                if (inSource && !inTarget)
                {
                    diff.Status = DiffStatus.OnlyInSource;
                }
                else if (!inSource && inTarget)
                {
                    diff.Status = DiffStatus.OnlyInTarget;
                }
                else
                {
                    // Type and default schema must both match, ignoring case. A single combined
                    // detail does not say which of the two differed.
                    bool same = string.Equals(NullSafe(s.PrincipalType), NullSafe(t.PrincipalType), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(NullSafe(s.DefaultSchema), NullSafe(t.DefaultSchema), StringComparison.OrdinalIgnoreCase);
                    diff.Status = same ? DiffStatus.Identical : DiffStatus.Different;
                    if (!same)
                    {
                        diff.Details.Add("Principal type or default schema differs");
                    }
                }

                diff.SourceDefinition = ObjectTextRenderer.Principal(s);
                diff.TargetDefinition = ObjectTextRenderer.Principal(t);
                result.Differences.Add(diff);
            }
        }

        // ------------------------------ signatures ---------------------------

        private string IndexSignature(IndexModel i)
        {
            // Builds a string that is equal for indexes of the same structure. Key column order
            // matters, so (A,B) and (B,A) differ. Without option parts, a clustered primary key on
            // Id with no includes or filter gives "PK|C|Id|INC:|FILTER:".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The primary-key flag wins over the unique flag, so a unique primary key still reads
            // "PK".
            sb.Append(i.IsPrimaryKey ? "PK|" : (i.IsUnique ? "UQ|" : "IX|"));
            sb.Append(i.IsClustered ? "C|" : "NC|");
            sb.Append(string.Join(",", i.KeyColumns.ToArray()));
            sb.Append("|INC:");
            sb.Append(string.Join(",", i.IncludedColumns.ToArray()));
            sb.Append("|FILTER:");
            sb.Append(NullSafe(i.FilterDefinition));
            // With storage options included, the five flags become a five-digit bit string. For
            // example, "|OPT:00011|FF:0|FG:PRIMARY" means row and page locks allowed, fill factor
            // 0 and no file group.
            if (!_options.IgnoreFillFactorAndStorage)
            {
                sb.Append("|OPT:");
                sb.Append(i.PadIndex ? "1" : "0");
                sb.Append(i.StatisticsNoRecompute ? "1" : "0");
                sb.Append(i.IgnoreDupKey ? "1" : "0");
                sb.Append(i.AllowRowLocks ? "1" : "0");
                sb.Append(i.AllowPageLocks ? "1" : "0");
                sb.Append("|FF:").Append(i.FillFactor);
                // An empty or null file group is written as PRIMARY, so an index with no file
                // group matches one that names PRIMARY explicitly.
                sb.Append("|FG:").Append(string.IsNullOrEmpty(i.FileGroup) ? "PRIMARY" : i.FileGroup);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Column lists keep their order, and the referenced schema, table and actions are
        /// included. A key on CustomerId referencing dbo.Customer(Id) with delete CASCADE and no
        /// update action gives "CustomerId=&gt;dbo.Customer(Id)|D:CASCADE|U:".
        /// </summary>
        private string FkSignature(ForeignKeyModel f)
        {
            return string.Join(",", f.Columns.ToArray())
                + "=>" + NullSafe(f.ReferencedSchema) + "." + NullSafe(f.ReferencedTable)
                + "(" + string.Join(",", f.ReferencedColumns.ToArray()) + ")"
                + "|D:" + NullSafe(f.OnDelete) + "|U:" + NullSafe(f.OnUpdate);
        }

        /// <summary>
        /// The signature is the normalized expression, so the comment and whitespace options apply
        /// to checks as well. The callers compare signatures by ordinal rules, so unlike module
        /// bodies, a change of case alone counts.
        /// </summary>
        private string CheckSignature(CheckConstraintModel c)
        {
            return NormalizeDefinition(c.Definition);
        }

        /// <summary>
        /// Values are joined as text without being parsed, so "1" and "01" for the same start value
        /// give different signatures.
        /// </summary>
        private string SequenceSignature(SequenceModel s)
        {
            return NullSafe(s.DataType)
                + "|start:" + NullSafe(s.StartValue)
                + "|inc:" + NullSafe(s.Increment)
                + "|min:" + NullSafe(s.MinValue)
                + "|max:" + NullSafe(s.MaxValue)
                + "|cycle:" + s.IsCycling;
        }

        /// <summary>
        /// Keys ignore case. If a table lists two columns whose names differ only in case, the
        /// later one replaces the earlier.
        /// </summary>
        private Dictionary<string, ColumnModel> ToColumnMap(List<ColumnModel> cols)
        {
            Dictionary<string, ColumnModel> map = new Dictionary<string, ColumnModel>(StringComparer.OrdinalIgnoreCase);
            foreach (ColumnModel c in cols)
            {
                map[c.Name] = c;
            }
            return map;
        }

        /// <summary>
        /// Entries with a null name are skipped, so unnamed indexes never take part when matching
        /// by name. A duplicate name keeps the last index.
        /// </summary>
        private Dictionary<string, IndexModel> IndexMap(List<IndexModel> items)
        {
            Dictionary<string, IndexModel> map = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase);
            foreach (IndexModel i in items)
            {
                if (i.Name != null)
                {
                    map[i.Name] = i;
                }
            }
            return map;
        }

        /// <summary>
        /// Same rules as IndexMap: null-named keys are left out, names are matched ignoring case,
        /// and the last duplicate wins.
        /// </summary>
        private Dictionary<string, ForeignKeyModel> FkMap(List<ForeignKeyModel> items)
        {
            Dictionary<string, ForeignKeyModel> map = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase);
            foreach (ForeignKeyModel f in items)
            {
                if (f.Name != null)
                {
                    map[f.Name] = f;
                }
            }
            return map;
        }

        /// <summary>
        /// Same rules as IndexMap: null-named checks are left out, names are matched ignoring case,
        /// and the last duplicate wins.
        /// </summary>
        private Dictionary<string, CheckConstraintModel> CheckMap(List<CheckConstraintModel> items)
        {
            Dictionary<string, CheckConstraintModel> map = new Dictionary<string, CheckConstraintModel>(StringComparer.OrdinalIgnoreCase);
            foreach (CheckConstraintModel c in items)
            {
                if (c.Name != null)
                {
                    map[c.Name] = c;
                }
            }
            return map;
        }

        // Matches objects by structural signature (ignores their names).
        private void CompareBySignature<T>(List<T> source, List<T> target, string label, System.Func<T, string> signature, System.Func<T, string> display, List<string> details)
        {
            // Signatures are the keys, so items with the same structure on one side collapse into
            // one. Two identical indexes in source against one in target therefore report nothing.
            Dictionary<string, T> sigS = new Dictionary<string, T>(StringComparer.Ordinal);
            Dictionary<string, T> sigT = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (T item in source)
            {
                sigS[signature(item)] = item;
            }
            foreach (T item in target)
            {
                sigT[signature(item)] = item;
            }

            foreach (KeyValuePair<string, T> kv in sigS)
            {
                // Wording follows the same direction as columns. A signature only in source is
                // "added" and one only in target is "removed", and the item shown is the last one
                // stored under that signature.
                if (!sigT.ContainsKey(kv.Key))
                {
                    details.Add(label + " added: " + display(kv.Value));
                }
            }
            foreach (KeyValuePair<string, T> kv in sigT)
            {
                if (!sigS.ContainsKey(kv.Key))
                {
                    details.Add(label + " removed: " + display(kv.Value));
                }
            }
        }

        /// <summary>
        /// Gives the label shown when an index is matched by signature. A null name falls back to
        /// "(unnamed)".
        /// </summary>
        private static string IndexDisplay(IndexModel i)
        {
            return i.Name != null ? i.Name : "(unnamed)";
        }

        /// <summary>
        /// Gives the label shown when a foreign key is matched by signature. A null name falls back
        /// to "(unnamed)".
        /// </summary>
        private static string FkDisplay(ForeignKeyModel f)
        {
            return f.Name != null ? f.Name : "(unnamed)";
        }

        /// <summary>
        /// Gives the label shown when a check constraint is matched by signature. A null name falls
        /// back to "(unnamed)".
        /// </summary>
        private static string CheckDisplay(CheckConstraintModel c)
        {
            return c.Name != null ? c.Name : "(unnamed)";
        }

        /// <summary>
        /// Items are paired by the name keys of the maps, which come from IndexMap, FkMap or
        /// CheckMap and so ignore case. A pair is "changed" when their signatures differ by ordinal
        /// comparison. Detail lines print the name stored in the map.
        /// </summary>
        private void CompareNamedSet<T>(Dictionary<string, T> source, Dictionary<string, T> target, string label, Func<T, string> signature, List<string> details)
        {
            foreach (KeyValuePair<string, T> kv in source)
            {
                if (!target.ContainsKey(kv.Key))
                {
                    details.Add(label + " added: " + kv.Key);
                    continue;
                }
                if (signature(kv.Value) != signature(target[kv.Key]))
                {
                    details.Add(label + " changed: " + kv.Key);
                }
            }
            foreach (KeyValuePair<string, T> kv in target)
            {
                if (!source.ContainsKey(kv.Key))
                {
                    details.Add(label + " removed: " + kv.Key);
                }
            }
        }

        /// <summary>
        /// Duplicates are found ignoring case, and HashSet.Add keeps the first spelling it sees,
        /// which is the first collection's. For example, "dbo.T" in a and "DBO.t" in b give the
        /// single key "dbo.T". Sorting makes the output order repeatable.
        /// </summary>
        private static List<string> UnionKeys(IEnumerable<string> a, IEnumerable<string> b)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in a)
            {
                set.Add(s);
            }
            foreach (string s in b)
            {
                set.Add(s);
            }
            List<string> list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        // Normalizes a module body / expression so formatting-only differences
        // are not reported. String literals are not interpreted.
        private string NormalizeDefinition(string def)
        {
            // Null becomes an empty string, so a null check definition gives the same signature as
            // an empty one.
            if (def == null)
            {
                return string.Empty;
            }
            string text = def;
            if (_options.IgnoreCommentsInDefinitions)
            {
                // Block comments are removed first, with a lazy match that may span lines. Each is
                // replaced by a space so the words on either side do not join.
                text = Regex.Replace(text, @"/\*.*?\*/", " ", RegexOptions.Singleline);
                // Line comments run to the next newline and also become a space. This happens
                // before whitespace folding, so the extra spaces collapse later.
                text = Regex.Replace(text, @"--[^\n]*", " ");
            }
            if (_options.IgnoreWhitespaceInDefinitions)
            {
                // Runs after comment removal. For example, "SELECT  1 -- x\nFROM t" becomes
                // "SELECT  1  \nFROM t" and then "SELECT 1 FROM t".
                text = Regex.Replace(text, @"\s+", " ").Trim();
            }
            return text;
        }

        /// <summary>
        /// Treats null as an empty string, so null and empty compare as equal wherever this is
        /// used.
        /// </summary>
        private static string NullSafe(string s)
        {
            return s != null ? s : string.Empty;
        }

        /// <summary>
        /// Used only in detail messages, so that a null or empty default or collation reads as
        /// "(none)" rather than as a blank.
        /// </summary>
        private static string DisplayOrNone(string s)
        {
            return string.IsNullOrEmpty(s) ? "(none)" : s;
        }
    }
}
