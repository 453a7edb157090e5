/*
 * Turns two schema models and their comparison into a PostgreSQL script that brings the target
 * database in line with the source, and also renders a single object as DDL text for a
 * side-by-side view. Generate writes a header and then asks GenerateUnits for one script unit per
 * changed object. GenerateUnits adds drops for target-only objects first, then table creates or
 * ALTER blocks, sequences, views, functions, procedures, triggers, materialized views and
 * user-defined types, and passes the list to DependencyOrderer.Order before returning it. Each
 * unit carries a kind, qualified name, diff status and SQL text, and Generate filters out drop
 * units unless the options allow them. The options set in the constructor decide exclusions, the
 * IF NOT EXISTS guards and how module definitions are normalised before they are compared.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Produces a PostgreSQL migration script that makes the target match the source.
    /// Uses ALTER TABLE/DROP, "CREATE OR REPLACE" for views, ADD CONSTRAINT for foreign
    /// keys and CREATE/DROP for indexes.
    /// </summary>
    public class PostgreSqlScriptGenerator : IObjectSqlRenderer
    {
        /// <summary>
        /// Options read by every unit builder and by Normalize; the constructor guarantees this is
        /// never null.
        /// </summary>
        private readonly ComparisonOptions _options;

        public PostgreSqlScriptGenerator(ComparisonOptions options)
        {
            // A null argument falls back to a default ComparisonOptions, so no later member has to
            // null-check _options.
            _options = options ?? new ComparisonOptions();
        }

        // ================================================================
        // Single-object rendering (backs the compare page's side-by-side view)
        // ================================================================

        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The name is lowercased before lookup, so it only matches dictionary entries whose
            // keys are stored in lower case; a null name becomes the empty key and finds nothing.
            string key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                case DbObjectKind.Table:
                    // A missing table yields an empty string rather than an exception; the
                    // Sequence case behaves the same way.
                    if (!model.Tables.ContainsKey(key)) return "";
                    // Strip the leading '-- Create table' comment so the pane starts with the DDL.
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key]));
                case DbObjectKind.View:
                    // Module kinds are handed to ObjectTextRenderer.ModuleDefinition with the same
                    // lowercased key; only tables and sequences have their DDL generated in this
                    // class.
                    return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure:
                    return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function:
                    return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger:
                    return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                case DbObjectKind.MaterializedView:
                    return ObjectTextRenderer.ModuleDefinition(model.MaterializedViews, key);
                case DbObjectKind.Package:
                    return ObjectTextRenderer.ModuleDefinition(model.Packages, key);
                case DbObjectKind.Sequence:
                    if (!model.Sequences.ContainsKey(key)) return "";
                    // Same leading-comment strip as Table.
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateSequence(model.Sequences[key]));
                case DbObjectKind.UserDefinedType:
                    return ObjectTextRenderer.ModuleDefinition(model.UserDefinedTypes, key);
                // Any other kind renders as empty text.
                default:
                    return "";
            }
        }

        // ================================================================
        // Whole-script generation
        // ================================================================

        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // The script is the header followed by the SQL of each kept unit, trailing whitespace
            // trimmed and a blank line after it, in exactly the order GenerateUnits returned.
            StringBuilder sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));

            List<ScriptUnit> units = GenerateUnits(source, target, result);
            bool anyChanges = false;
            foreach (ScriptUnit u in units)
            {
                // Target-only units are the drops built by AddDropUnits; without
                // IncludeDropsForTargetOnlyObjects they are skipped and do not count as a change.
                if (u.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine();
                anyChanges = true;
            }

            // When every unit was filtered out, or none existed, the header is followed by a
            // single note, so the output is never just a header.
            if (!anyChanges)
                sb.AppendLine("-- No schema changes required.");

            return sb.ToString();
        }

        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            // Every header line is an SQL comment, so running the script never executes it.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (PostgreSQL)");
            sb.AppendLine("-- Direction : make target match source");
            // Safe turns line breaks in the database name into spaces, so the name cannot end the
            // comment line and leak into executable SQL.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            // The timestamp is taken at call time in UTC, so two scripts built from identical
            // schemas still differ in this line.
            sb.AppendLine("-- Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Connect to the target database before running. In psql:");
            // The psql meta-command stays commented out, and the name goes through Quote, e.g. a
            // target named sales gives \connect "sales".
            sb.AppendLine("--   \\connect " + Quote(target.DatabaseName));
            sb.AppendLine("-- Review every statement. PostgreSQL DDL is transactional; run inside a transaction.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Builds the list of script units (one per object change), starting with drops for
        /// target-only objects, and hands it to the dependency orderer.
        /// </summary>
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // Units are gathered in a fixed kind order (drops, tables, sequences, then modules),
            // and that list order is what DependencyOrderer.Order receives.
            List<ScriptUnit> units = new List<ScriptUnit>();

            AddDropUnits(source, target, units);

            // Tables
            foreach (KeyValuePair<string, TableModel> pair in source.Tables)
            {
                TableModel st = pair.Value;
                // Excluded objects are skipped before any lookup, so they never yield create or
                // alter units.
                if (_options.IsExcluded(st.Schema, st.QualifiedName)) continue;

                TableModel tt;
                // Source and target tables are paired by dictionary key, not by QualifiedName.
                if (!target.Tables.TryGetValue(pair.Key, out tt))
                {
                    // A new table's single unit carries CREATE TABLE, its secondary indexes, CHECK
                    // and foreign key additions, and then the COMMENT ON statements from
                    // BuildComments.
                    units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.OnlyInSource,
                        BuildCreateTable(st) + BuildComments(st)));
                    continue;
                }

                string inner = BuildAlterTable(st, tt);
                // BuildAlterTable returns an empty string when nothing differs, so an identical
                // table produces no unit.
                if (inner.Trim().Length > 0)
                    units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.Different, inner));
            }

            // Sequences
            foreach (KeyValuePair<string, SequenceModel> pair in source.Sequences)
            {
                SequenceModel ss = pair.Value;
                if (_options.IsExcluded(ss.Schema, ss.QualifiedName)) continue;

                SequenceModel ts;
                // A sequence missing from the target is created; otherwise the two are compared by
                // SequenceSignature, and any difference produces an ALTER SEQUENCE that restates
                // the source's settings.
                if (!target.Sequences.TryGetValue(pair.Key, out ts))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, ss.QualifiedName, DiffStatus.OnlyInSource, BuildCreateSequence(ss)));
                }
                else if (SequenceSignature(ss) != SequenceSignature(ts))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, ss.QualifiedName, DiffStatus.Different, BuildAlterSequence(ss)));
                }
            }

            // Views, functions, procedures, triggers, material views, types
            AddModuleUnits(source.Views, target.Views, units);
            AddModuleUnits(source.Functions, target.Functions, units);
            AddModuleUnits(source.Procedures, target.Procedures, units);
            AddModuleUnits(source.Triggers, target.Triggers, units);
            // Materialized views and user-defined types get their own builders because an existing
            // one is dropped and re-created rather than replaced.
            AddMatViewUnits(source.MaterializedViews, target.MaterializedViews, units);
            AddUserDefinedTypeUnits(source.UserDefinedTypes, target.UserDefinedTypes, units);

            // Both models are passed to the orderer, whose result is the list the caller sees.
            return DependencyOrderer.Order(units, source, target);
        }

        /// <summary>
        /// Adds a unit for each non-excluded source type that is missing in the target or whose
        /// definition text differs; the comparison is a plain case-insensitive text match with null
        /// read as empty, without the Normalize step used for other modules.
        /// </summary>
        private void AddUserDefinedTypeUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> pair in source)
            {
                ModuleModel st = pair.Value;
                if (_options.IsExcluded(st.Schema, st.QualifiedName)) continue;

                bool existsInTarget = target.ContainsKey(pair.Key);
                bool different = existsInTarget && !StringEq(N(st.Definition), N(target[pair.Key].Definition));
                if (existsInTarget && !different) continue;

                // PostgreSQL user-defined types are either CREATE TYPE or CREATE DOMAIN; the
                // definition text tells which.
                bool isDomain = (st.Definition ?? "").TrimStart().StartsWith("CREATE DOMAIN", System.StringComparison.OrdinalIgnoreCase);
                StringBuilder psb = new StringBuilder();
                psb.AppendLine("-- " + (existsInTarget ? "Alter" : "Create") + " " + (isDomain ? "domain" : "type") + " " + st.QualifiedName);
                // An existing type is dropped before the source's CREATE text is replayed as
                // written; with a null source definition no drop is written, so the target type
                // stays in place.
                if (existsInTarget && st.Definition != null)
                    psb.AppendLine((isDomain ? "DROP DOMAIN " : "DROP TYPE ") + QName(st.Schema, st.Name) + ";");
                // A null definition yields a SKIPPED comment instead of DDL, but the unit is still
                // added with its status.
                psb.AppendLine(st.Definition == null
                    ? "-- SKIPPED " + st.QualifiedName + ": source definition unavailable."
                    : st.Definition.Trim());
                units.Add(new ScriptUnit(DbObjectKind.UserDefinedType, st.QualifiedName, existsInTarget ? DiffStatus.Different : DiffStatus.OnlyInSource, psb.ToString()));
            }
        }

        /// <summary>
        /// Emits COMMENT ON statements for the non-empty table and column descriptions, with single
        /// quotes doubled, e.g. it's becomes 'it''s'. Each statement starts with a line break so it
        /// follows the CREATE TABLE text on a new line; a table with no descriptions returns an
        /// empty string.
        /// </summary>
        private string BuildComments(TableModel t)
        {
            StringBuilder sb = new StringBuilder();
            string qualified = Quote(t.Schema) + "." + Quote(t.Name);
            if (!string.IsNullOrEmpty(t.Description))
            {
                sb.AppendLine();
                sb.Append("COMMENT ON TABLE " + qualified + " IS '" + t.Description.Replace("'", "''") + "';");
            }
            foreach (ColumnModel c in t.Columns)
            {
                if (!string.IsNullOrEmpty(c.Description))
                {
                    sb.AppendLine();
                    sb.Append("COMMENT ON COLUMN " + qualified + "." + Quote(c.Name) + " IS '" + c.Description.Replace("'", "''") + "';");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the columns in ordinal order and the primary key inline, then separate statements
        /// for secondary indexes, CHECK constraints and foreign keys, which need the table to exist
        /// first.
        /// </summary>
        private string BuildCreateTable(TableModel t)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create table " + t.QualifiedName);
            // UseGuardedDdl adds IF NOT EXISTS here and to the CREATE INDEX statements below; the
            // ALTER TABLE ADD statements that follow carry no guard.
            sb.AppendLine("CREATE TABLE " + (_options.UseGuardedDdl ? "IF NOT EXISTS " : "") + QName(t.Schema, t.Name) + " (");

            List<string> defs = new List<string>();
            foreach (ColumnModel c in SortColumns(t.Columns))
                defs.Add("  " + BuildColumnDefinition(c));

            // Only the first index flagged as primary key is written inline; the index loop below
            // skips every primary key index.
            IndexModel pk = FindPrimaryKey(t);
            if (pk != null)
            {
                // An unnamed primary key takes PostgreSQL's default naming pattern, e.g. table
                // orders gives "orders_pkey".
                string pkName = string.IsNullOrEmpty(pk.Name) ? (t.Name + "_pkey") : pk.Name;
                defs.Add("  CONSTRAINT " + Quote(pkName) + " PRIMARY KEY (" + JoinKeyColumns(pk.KeyColumns) + ")");
            }

            // Joining with ",\r\n" leaves the last definition without a trailing comma.
            sb.AppendLine(string.Join(",\r\n", defs.ToArray()));
            sb.AppendLine(");");

            foreach (IndexModel index in t.Indexes)
            {
                if (index.IsPrimaryKey) continue;
                sb.AppendLine(BuildCreateIndex(t, index));
            }

            foreach (CheckConstraintModel ck in t.CheckConstraints)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name) + " ADD " + BuildCheckConstraintClause(ck) + ";");

            foreach (ForeignKeyModel fk in t.ForeignKeys)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name) + " ADD " + BuildForeignKeyClause(fk) + ";");

            return sb.ToString();
        }

        /// <summary>
        /// The stored definition is appended verbatim after CHECK, so any parentheses it needs must
        /// come from that text, as in "(qty &gt; 0)".
        /// </summary>
        private string BuildCheckConstraintClause(CheckConstraintModel ck)
        {
            return "CONSTRAINT " + Quote(ck.Name) + " CHECK " + ck.Definition;
        }

        /// <summary>
        /// Builds the ALTER TABLE block bringing target table t in line with source table s.
        /// Statements run in this order: FK drops, CHECK drops, index drops, column changes,
        /// index creates, CHECK adds, FK adds, comments.
        /// </summary>
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            // Statements are first sorted into separate buckets and joined in the order described
            // above. The order matters because a constraint or index that uses a column has to be
            // gone before that column is dropped or retyped, and new ones need new columns to
            // exist. The table reference uses the source's schema and name, which is the same
            // table because the pair was matched by key.
            string tableRef = QName(s.Schema, s.Name);
            List<string> preAlter = new List<string>();
            List<string> preAlterIndex = new List<string>();
            List<string> alter = new List<string>();
            List<string> postAlterIndex = new List<string>();
            List<string> postAlter = new List<string>();
            List<string> fkDrops = new List<string>();
            List<string> fkAdds = new List<string>();

            // The lookups use case-insensitive names, so FK_Order and fk_order count as the same
            // constraint; with duplicate names the last one wins.
            Dictionary<string, ForeignKeyModel> targetFks = ForeignKeysByName(t);
            Dictionary<string, ForeignKeyModel> sourceFks = ForeignKeysByName(s);

            // FK constraints no longer in the source are dropped; ones new in the source are added
            foreach (KeyValuePair<string, ForeignKeyModel> pair in targetFks)
            {
                // Foreign keys are matched by name only, so a key whose name exists on both sides
                // is left alone even if its columns or actions differ.
                if (!sourceFks.ContainsKey(pair.Key))
                    fkDrops.Add("ALTER TABLE " + tableRef + " DROP CONSTRAINT " + Quote(pair.Value.Name) + ";");
            }
            foreach (KeyValuePair<string, ForeignKeyModel> pair in sourceFks)
            {
                if (!targetFks.ContainsKey(pair.Key))
                    fkAdds.Add("ALTER TABLE " + tableRef + " ADD " + BuildForeignKeyClause(pair.Value) + ";");
            }

            // CHECK constraints no longer in the source (or changed) are dropped; changed/new ones are added
            Dictionary<string, CheckConstraintModel> targetChecks = CheckConstraintsByName(t);
            Dictionary<string, CheckConstraintModel> sourceChecks = CheckConstraintsByName(s);
            foreach (KeyValuePair<string, CheckConstraintModel> pair in targetChecks)
            {
                // CHECK constraints are matched by name and compared on definition text, ignoring
                // case; a changed definition, e.g. "(qty > 0)" against "(qty >= 0)", gives a drop
                // here and an add in the next loop.
                bool existsAndSame = sourceChecks.ContainsKey(pair.Key) && StringEq(sourceChecks[pair.Key].Definition, pair.Value.Definition);
                if (!existsAndSame)
                    preAlter.Add("ALTER TABLE " + tableRef + " DROP CONSTRAINT " + Quote(pair.Value.Name) + ";");
            }
            foreach (KeyValuePair<string, CheckConstraintModel> pair in sourceChecks)
            {
                bool existsAndSame = targetChecks.ContainsKey(pair.Key) && StringEq(targetChecks[pair.Key].Definition, pair.Value.Definition);
                if (!existsAndSame)
                    postAlter.Add("ALTER TABLE " + tableRef + " ADD " + BuildCheckConstraintClause(pair.Value) + ";");
            }

            Dictionary<string, IndexModel> targetIndexes = IndexesByName(t);
            Dictionary<string, IndexModel> sourceIndexes = IndexesByName(s);

            // Indexes no longer in the source (or changed) are dropped
            foreach (KeyValuePair<string, IndexModel> pair in targetIndexes)
            {
                // Primary keys are skipped on both sides, so a primary key change never produces
                // statements in this method.
                if (pair.Value.IsPrimaryKey) continue;
                // A same-named index whose signature differs, e.g. "U:a,b" against "N:a,b", is
                // dropped here and re-created in the next loop.
                if (!sourceIndexes.ContainsKey(pair.Key)
                    || IndexSignature(sourceIndexes[pair.Key]) != IndexSignature(pair.Value))
                {
                    // The drop is qualified with the target table's schema, because DROP INDEX
                    // names no table and a PostgreSQL index lives in its table's schema.
                    preAlterIndex.Add("DROP INDEX " + QName(t.Schema, pair.Value.Name) + ";");
                }
            }

            foreach (KeyValuePair<string, IndexModel> pair in sourceIndexes)
            {
                if (pair.Value.IsPrimaryKey) continue;
                bool existsAndSame = targetIndexes.ContainsKey(pair.Key)
                    && IndexSignature(targetIndexes[pair.Key]) == IndexSignature(pair.Value);
                if (!existsAndSame)
                    postAlterIndex.Add(BuildCreateIndex(s, pair.Value));
            }

            // Columns
            Dictionary<string, ColumnModel> targetCols = ColumnsByName(t);
            Dictionary<string, ColumnModel> sourceCols = ColumnsByName(s);

            // Source columns are walked in ordinal order, so the ADD COLUMN statements append new
            // columns in source order.
            foreach (ColumnModel sc in SortColumns(s.Columns))
            {
                // Keys are lowercased to match ColumnsByName, so OrderId and orderid pair up.
                string key = sc.Name.ToLowerInvariant();
                if (!targetCols.ContainsKey(key))
                {
                    alter.Add("ALTER TABLE " + tableRef + " ADD COLUMN "
                              + (_options.UseGuardedDdl ? "IF NOT EXISTS " : "")
                              + BuildColumnDefinition(sc) + ";");
                    continue;
                }
                ColumnModel tc = targetCols[key];

                // Types are compared as text, ignoring case; a change emits ALTER COLUMN ... TYPE
                // with no USING clause.
                if (!StringEq(sc.DataType, tc.DataType))
                    alter.Add("ALTER TABLE " + tableRef + " ALTER COLUMN " + Quote(sc.Name) + " TYPE " + sc.DataType + ";");

                if (sc.IsNullable != tc.IsNullable)
                    alter.Add("ALTER TABLE " + tableRef + " ALTER COLUMN " + Quote(sc.Name)
                              + (sc.IsNullable ? " DROP NOT NULL;" : " SET NOT NULL;"));

                // Defaults are compared as text with null read as empty; an empty source default
                // drops the target's default and any other text is set verbatim.
                if (!StringEq(N(sc.DefaultDefinition), N(tc.DefaultDefinition)))
                {
                    if (string.IsNullOrEmpty(sc.DefaultDefinition))
                        alter.Add("ALTER TABLE " + tableRef + " ALTER COLUMN " + Quote(sc.Name) + " DROP DEFAULT;");
                    else
                        alter.Add("ALTER TABLE " + tableRef + " ALTER COLUMN " + Quote(sc.Name)
                                  + " SET DEFAULT " + sc.DefaultDefinition + ";");
                }
            }

            // Target columns absent from the source are dropped in the same bucket, after the adds
            // and alters from the loop above.
            foreach (ColumnModel tc in t.Columns)
            {
                if (!sourceCols.ContainsKey(tc.Name.ToLowerInvariant()))
                    alter.Add("ALTER TABLE " + tableRef + " DROP COLUMN " + Quote(tc.Name) + ";");
            }

            // Table/column comments
            List<string> commentChanges = new List<string>();
            // An empty source description gives IS NULL, which removes the comment on the target
            // table.
            if (!StringEq(N(t.Description), N(s.Description)))
            {
                commentChanges.Add("COMMENT ON TABLE " + tableRef + " IS " + (string.IsNullOrEmpty(s.Description) ? "NULL" : "'" + s.Description.Replace("'", "''") + "'") + ";");
            }
            foreach (ColumnModel sc in s.Columns)
            {
                ColumnModel tm;
                // A column that is new in the source has no target description, so any description
                // it has is scripted after its ADD COLUMN.
                string targetDesc = targetCols.TryGetValue(sc.Name.ToLowerInvariant(), out tm) ? tm.Description : null;
                if (!StringEq(N(targetDesc), N(sc.Description)))
                {
                    commentChanges.Add("COMMENT ON COLUMN " + tableRef + "." + Quote(sc.Name) + " IS "
                        + (string.IsNullOrEmpty(sc.Description) ? "NULL" : "'" + sc.Description.Replace("'", "''") + "'") + ";");
                }
            }

            List<string> all = new List<string>();
            foreach (string a in fkDrops) all.Add(a);
            foreach (string a in preAlter) all.Add(a);
            foreach (string a in preAlterIndex) all.Add(a);
            foreach (string a in alter) all.Add(a);
            foreach (string a in postAlterIndex) all.Add(a);
            foreach (string a in postAlter) all.Add(a);
            foreach (string a in fkAdds) all.Add(a);
            foreach (string a in commentChanges) all.Add(a);

            // An empty result tells GenerateUnits to skip the table; otherwise the block opens
            // with a comment naming it.
            if (all.Count == 0) return "";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);
            foreach (string a in all) sb.AppendLine(a);
            return sb.ToString();
        }

        /// <summary>
        /// Unnamed constraints are left out of the map, so BuildAlterTable never drops or adds
        /// them; with duplicate names the last one wins.
        /// </summary>
        private static Dictionary<string, CheckConstraintModel> CheckConstraintsByName(TableModel t)
        {
            Dictionary<string, CheckConstraintModel> map = new Dictionary<string, CheckConstraintModel>(StringComparer.OrdinalIgnoreCase);
            foreach (CheckConstraintModel ck in t.CheckConstraints)
            {
                if (ck.Name != null)
                    map[ck.Name] = ck;
            }
            return map;
        }

        /// <summary>
        /// Builds one column's definition for CREATE TABLE and ADD COLUMN.
        /// </summary>
        private string BuildColumnDefinition(ColumnModel c)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Quote(c.Name)).Append(" ");

            // A computed column with a definition gets only its type and the STORED expression and
            // returns early, e.g. "total" numeric GENERATED ALWAYS AS (qty * price) STORED, with
            // no collation, identity, default or nullability.
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
            {
                sb.Append(c.DataType).Append(" GENERATED ALWAYS AS (").Append(c.ComputedDefinition).Append(") STORED");
                return sb.ToString();
            }

            sb.Append(c.DataType);
            if (!string.IsNullOrEmpty(c.Collation))
                sb.Append(" COLLATE ").Append(Quote(c.Collation));
            // Identity is written in the BY DEFAULT form.
            if (c.IsIdentity)
                sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
            if (!string.IsNullOrEmpty(c.DefaultDefinition))
                sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            // Nullability is written explicitly in every non-computed definition, NULL included.
            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");

            return sb.ToString();
        }

        /// <summary>
        /// The index name is quoted without a schema, since PostgreSQL puts the index in the
        /// table's schema; only uniqueness, name and key columns are written.
        /// </summary>
        private string BuildCreateIndex(TableModel t, IndexModel ix)
        {
            string unique = ix.IsUnique ? "UNIQUE " : "";
            return "CREATE " + unique + "INDEX "
                   + (_options.UseGuardedDdl ? "IF NOT EXISTS " : "")
                   + Quote(ix.Name) + " ON "
                   + QName(t.Schema, t.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ");";
        }

        /// <summary>
        /// Builds the CONSTRAINT ... FOREIGN KEY ... REFERENCES clause used after ALTER TABLE ...
        /// ADD, quoting each column.
        /// </summary>
        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Quote(fk.Name)).Append(" FOREIGN KEY (");
            sb.Append(JoinPlainColumns(fk.Columns)).Append(") REFERENCES ");
            sb.Append(QName(fk.ReferencedSchema, fk.ReferencedTable)).Append(" (")
              .Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");

            // The action codes use underscores: an empty code or NO_ACTION is left out because
            // that is PostgreSQL's default, and the rest have their underscores turned into
            // spaces, e.g. SET_NULL becomes ON DELETE SET NULL.
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "NO_ACTION")
                sb.Append(" ON UPDATE ").Append(fk.OnUpdate.Replace('_', ' '));

            return sb.ToString();
        }

        /// <summary>
        /// Optional parts are written only when their text is non-empty, so missing ones take
        /// PostgreSQL's defaults; cycling is always stated explicitly.
        /// </summary>
        private string BuildCreateSequence(SequenceModel s)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create sequence " + s.QualifiedName);
            sb.Append("CREATE SEQUENCE ")
              .Append(_options.UseGuardedDdl ? "IF NOT EXISTS " : "")
              .Append(QName(s.Schema, s.Name));
            if (!string.IsNullOrEmpty(s.DataType))
                sb.Append(" AS ").Append(s.DataType);
            if (!string.IsNullOrEmpty(s.Increment))
                sb.Append(" INCREMENT BY ").Append(s.Increment);
            if (!string.IsNullOrEmpty(s.MinValue))
                sb.Append(" MINVALUE ").Append(s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue))
                sb.Append(" MAXVALUE ").Append(s.MaxValue);
            if (!string.IsNullOrEmpty(s.StartValue))
                sb.Append(" START WITH ").Append(s.StartValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        /// <summary>
        /// The statement restates every non-empty source property, not only the ones that changed.
        /// </summary>
        private string BuildAlterSequence(SequenceModel s)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Alter sequence " + s.QualifiedName);
            sb.Append("ALTER SEQUENCE ").Append(QName(s.Schema, s.Name));
            if (!string.IsNullOrEmpty(s.DataType))
                sb.Append(" AS ").Append(s.DataType);
            if (!string.IsNullOrEmpty(s.Increment))
                sb.Append(" INCREMENT BY ").Append(s.Increment);
            if (!string.IsNullOrEmpty(s.MinValue))
                sb.Append(" MINVALUE ").Append(s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue))
                sb.Append(" MAXVALUE ").Append(s.MaxValue);
            // START WITH records the source's start value in the target without moving where the
            // target sequence currently stands.
            if (!string.IsNullOrEmpty(s.StartValue))
                sb.Append(" START WITH ").Append(s.StartValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        /// <summary>
        /// Joins every compared property with a label, e.g.
        /// "bigint|start:1|inc:1|min:1|max:|cycle:False". The caller compares signatures with
        /// ordinal ==, so a difference in case alone, such as BIGINT against bigint, also counts as
        /// a change.
        /// </summary>
        private static string SequenceSignature(SequenceModel s)
        {
            return s.DataType + "|start:" + s.StartValue + "|inc:" + s.Increment
                   + "|min:" + s.MinValue + "|max:" + s.MaxValue + "|cycle:" + s.IsCycling;
        }

        /// <summary>
        /// Handles views, functions, procedures and triggers. The unit's kind comes from the
        /// module's own Kind, and definitions are compared through Normalize.
        /// </summary>
        private void AddModuleUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> pair in source)
            {
                ModuleModel st = pair.Value;
                if (_options.IsExcluded(st.Schema, st.QualifiedName)) continue;

                ModuleModel tt;
                bool existsInTarget = target.TryGetValue(pair.Key, out tt);
                if (!existsInTarget || DefinitionDiffers(st, tt))
                {
                    string sql = BuildModuleSql(st, existsInTarget);
                    units.Add(new ScriptUnit(st.Kind, st.QualifiedName, existsInTarget ? DiffStatus.Different : DiffStatus.OnlyInSource, sql));
                }
            }
        }

        private void AddMatViewUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> pair in source)
            {
                ModuleModel st = pair.Value;
                if (_options.IsExcluded(st.Schema, st.QualifiedName)) continue;

                ModuleModel tt;
                bool existsInTarget = target.TryGetValue(pair.Key, out tt);
                // An unchanged materialized view produces no unit.
                if (existsInTarget && !DefinitionDiffers(st, tt)) continue;

                StringBuilder sb = new StringBuilder();
                if (st.Definition == null)
                {
                    // With no source definition, only a skip note is written, so an existing
                    // target view stays in place.
                    sb.AppendLine("-- SKIPPED Materialized view " + st.QualifiedName + ": source definition unavailable. Target left untouched.");
                }
                else
                {
                    sb.AppendLine("-- Materialized view " + st.QualifiedName);
                    // PostgreSQL has no CREATE OR REPLACE MATERIALIZED VIEW.
                    if (existsInTarget)
                        sb.AppendLine("DROP MATERIALIZED VIEW IF EXISTS " + Quote(st.Schema) + "." + Quote(st.Name) + ";");
                    // Every trailing semicolon is trimmed before one is appended, so text ending
                    // in ";;" ends up with a single one.
                    sb.AppendLine(st.Definition.Trim().TrimEnd(';') + ";");
                }
                units.Add(new ScriptUnit(DbObjectKind.MaterializedView, st.QualifiedName, existsInTarget ? DiffStatus.Different : DiffStatus.OnlyInSource, sb.ToString()));
            }
        }

        /// <summary>
        /// Builds the SQL for one view, function, procedure or trigger; a null definition returns
        /// only a skip note, and the caller still records the unit's status.
        /// </summary>
        private string BuildModuleSql(ModuleModel m, bool exists = false)
        {
            if (m.Definition == null)
            {
                StringBuilder skip = new StringBuilder();
                skip.AppendLine("-- SKIPPED " + m.Kind + " " + m.QualifiedName + ": source definition unavailable (encrypted or inaccessible).");
                skip.AppendLine("-- No changes were applied to the target for this object - script it manually if needed.");
                return skip.ToString();
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- " + m.Kind + " " + m.QualifiedName);
            if (m.Kind == DbObjectKind.View)
            {
                // An existing view is dropped first, since CREATE OR REPLACE fails when the
                // column list changes shape.
                string def = (m.Definition ?? "").Trim();
                // An existing view is dropped and its stored text replayed; a new view gets OR
                // REPLACE inserted after CREATE, e.g. "CREATE VIEW v AS ..." becomes "CREATE OR
                // REPLACE VIEW v AS ...". That rewrite only happens when "OR REPLACE" does not
                // already appear anywhere in the text.
                if (exists)
                    sb.AppendLine("DROP VIEW IF EXISTS " + Quote(m.Schema) + "." + Quote(m.Name) + ";");
                else if (def.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase) && def.IndexOf("OR REPLACE", StringComparison.OrdinalIgnoreCase) < 0)
                    def = "CREATE OR REPLACE" + def.Substring("CREATE".Length);
                sb.AppendLine(def.TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }
            else
            {
                // For a trigger the owning table is parsed from its definition. An existing
                // trigger is dropped first only when that table is found, and functions and
                // procedures get no drop, relying on their own definition text.
                string triggerTable = m.Kind == DbObjectKind.Trigger ? ExtractTriggerTable(m.Definition, m.Schema) : null;
                if (exists && triggerTable != null)
                    sb.AppendLine("DROP TRIGGER IF EXISTS " + Quote(m.Name) + " ON " + triggerTable + ";");
                if (m.Definition == null)
                    sb.AppendLine("-- Definition unavailable for " + m.QualifiedName + "; script it manually.");
                else
                    sb.AppendLine(m.Definition.Trim().TrimEnd(';') + ";");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds one drop unit for each non-excluded target object whose key is missing from the
        /// source, in a fixed kind order, and every drop uses IF EXISTS. Generate leaves these
        /// units out unless the drop option is set.
        /// </summary>
        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> pair in target.Procedures)
                if (!source.Procedures.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP PROCEDURE IF EXISTS " + QName(pair.Value.Schema, pair.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> pair in target.Functions)
                if (!source.Functions.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Function, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP FUNCTION IF EXISTS " + QName(pair.Value.Schema, pair.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> pair in target.Views)
                if (!source.Views.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.View, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP VIEW IF EXISTS " + QName(pair.Value.Schema, pair.Value.Name) + ";"));

            foreach (KeyValuePair<string, SequenceModel> pair in target.Sequences)
                if (!source.Sequences.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP SEQUENCE IF EXISTS " + QName(pair.Value.Schema, pair.Value.Name) + ";"));

            foreach (KeyValuePair<string, TableModel> pair in target.Tables)
                if (!source.Tables.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Table, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP TABLE IF EXISTS " + QName(pair.Value.Schema, pair.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> pair in target.MaterializedViews)
                if (!source.MaterializedViews.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.MaterializedView, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        "DROP MATERIALIZED VIEW IF EXISTS " + QName(pair.Value.Schema, pair.Value.Name) + ";"));

            foreach (KeyValuePair<string, ModuleModel> pair in target.UserDefinedTypes)
                if (!source.UserDefinedTypes.ContainsKey(pair.Key) && !_options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName))
                {
                    // Domain or type is decided from the target's stored definition, just as
                    // AddUserDefinedTypeUnits does for the source.
                    bool isDomain = (pair.Value.Definition ?? "").TrimStart().StartsWith("CREATE DOMAIN", System.StringComparison.OrdinalIgnoreCase);
                    units.Add(new ScriptUnit(DbObjectKind.UserDefinedType, pair.Value.QualifiedName, DiffStatus.OnlyInTarget,
                        (isDomain ? "DROP DOMAIN IF EXISTS " : "DROP TYPE IF EXISTS ") + QName(pair.Value.Schema, pair.Value.Name) + ";"));
                }

            foreach (KeyValuePair<string, ModuleModel> pair in target.Triggers)
            {
                if (source.Triggers.ContainsKey(pair.Key) || _options.IsExcluded(pair.Value.Schema, pair.Value.QualifiedName)) continue;

                // DROP TRIGGER needs its table; when that can't be parsed, the unit carries only a
                // SKIPPED comment, which Generate still writes when drops are included.
                string table = ExtractTriggerTable(pair.Value.Definition, pair.Value.Schema);
                string dropSql = table != null
                    ? "DROP TRIGGER IF EXISTS " + Quote(pair.Value.Name) + " ON " + table + ";"
                    : "-- SKIPPED: could not determine the owning table for trigger " + pair.Value.QualifiedName + "; drop it manually.";
                units.Add(new ScriptUnit(DbObjectKind.Trigger, pair.Value.QualifiedName, DiffStatus.OnlyInTarget, dropSql));
            }
        }

        /// <summary>
        /// Reads the schema-qualified table from the "... ON schema.table ..." part of a
        /// trigger definition, for use in its DROP TRIGGER statement.
        /// </summary>
        private static string ExtractTriggerTable(string triggerDef, string schema)
        {
            // An empty or null definition gives null, which callers treat as an unknown table.
            if (string.IsNullOrEmpty(triggerDef)) return null;
            // Captures the first "ON [schema.]table", with bare or double-quoted identifiers kept
            // exactly as written. For example, "... AFTER INSERT ON public.orders FOR EACH ROW ..."
            // yields public.orders. pg_get_triggerdef(oid, true) leaves out the schema of a table on
            // the search_path ("... ON orders ..."); a trigger lives in its table's schema, so that
            // schema is put in front: "public".orders.
            Match m = Regex.Match(triggerDef, @"\bON\s+((?:""[^""]+""|[\w]+)\.)?(""[^""]+""|[\w]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // Group 1 includes the dot, so an explicit schema is kept as written, quotes and all,
            // e.g. ON "Sales"."Orders" gives "Sales"."Orders".
            if (m.Groups[1].Success) return m.Groups[1].Value + m.Groups[2].Value;
            // With no schema in the text and none passed in, the bare table name is returned.
            return string.IsNullOrEmpty(schema) ? m.Groups[2].Value : Quote(schema) + "." + m.Groups[2].Value;
        }


        /// <summary>
        /// Two definitions match when their normalised forms are equal, ignoring case.
        /// </summary>
        private bool DefinitionDiffers(ModuleModel a, ModuleModel b)
        {
            return !string.Equals(Normalize(a.Definition), Normalize(b.Definition), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null becomes empty. Comment stripping and whitespace collapsing each depend on an
        /// option, e.g. "SELECT  a\n FROM t -- x" with both options set becomes "select a from t".
        /// </summary>
        private string Normalize(string s)
        {
            if (s == null) return "";
            string t = s;

            if (_options.IgnoreCommentsInDefinitions)
            {
                // Block comments are matched non-greedily and across lines, and each comment is
                // replaced by a space so the words on either side do not join.
                t = Regex.Replace(t, @"/\*.*?\*/", " ", RegexOptions.Singleline);
                t = Regex.Replace(t, @"--[^\n]*", " ");
            }

            if (_options.IgnoreWhitespaceInDefinitions)
            {
                char[] seps = new char[] { ' ', '\t', '\r', '\n' };
                string[] parts = t.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                return string.Join(" ", parts).ToLowerInvariant();
            }
            // Without the whitespace option, only the outer whitespace is trimmed and the case is
            // kept.
            return t.Trim();
        }

        // ----------------------------------------------------------------
        // Small helpers
        // ----------------------------------------------------------------

        /// <summary>
        /// Signature covering uniqueness and the ordered key columns.
        /// </summary>
        private static string IndexSignature(IndexModel ix)
        {
            // Key column text is used as stored, so "a DESC" and "a" give different signatures; a
            // unique index on a and b gives "U:a,b".
            return (ix.IsUnique ? "U:" : "N:") + string.Join(",", ix.KeyColumns.ToArray());
        }

        /// <summary>
        /// Uses the default case-sensitive comparer with lowercased keys, so every lookup must
        /// lowercase too, as BuildAlterTable does; with duplicate names the last column wins.
        /// </summary>
        private static Dictionary<string, ColumnModel> ColumnsByName(TableModel t)
        {
            Dictionary<string, ColumnModel> map = new Dictionary<string, ColumnModel>();
            foreach (ColumnModel c in t.Columns)
                map[c.Name.ToLowerInvariant()] = c;
            return map;
        }

        /// <summary>
        /// Index names are matched ignoring case, and with duplicate names the last index wins.
        /// </summary>
        private static Dictionary<string, IndexModel> IndexesByName(TableModel t)
        {
            Dictionary<string, IndexModel> map = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase);
            foreach (IndexModel ix in t.Indexes)
                map[ix.Name] = ix;
            return map;
        }

        private static Dictionary<string, ForeignKeyModel> ForeignKeysByName(TableModel t)
        {
            Dictionary<string, ForeignKeyModel> map = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase);
            foreach (ForeignKeyModel fk in t.ForeignKeys)
                map[fk.Name] = fk;
            return map;
        }

        /// <summary>
        /// Returns the first index flagged as primary key, or null when the table has none.
        /// </summary>
        private static IndexModel FindPrimaryKey(TableModel t)
        {
            foreach (IndexModel ix in t.Indexes)
                if (ix.IsPrimaryKey) return ix;
            return null;
        }

        /// <summary>
        /// Sorts a copy so the model's own column list keeps its order; List.Sort is not stable, so
        /// columns with equal ordinals may swap.
        /// </summary>
        private static List<ColumnModel> SortColumns(List<ColumnModel> cols)
        {
            List<ColumnModel> copy = new List<ColumnModel>(cols);
            copy.Sort(delegate(ColumnModel a, ColumnModel b) { return a.OrdinalPosition.CompareTo(b.OrdinalPosition); });
            return copy;
        }

        /// <summary>
        /// Join KeyColumns, quoting each column name (stripping a trailing ASC/DESC entry, which
        /// the entry string may carry) and keeping a DESC sort order.
        /// </summary>
        private string JoinKeyColumns(List<string> keyColumns)
        {
            List<string> parts = new List<string>();
            foreach (string raw in keyColumns)
            {
                string columnName = raw;
                string suffix = "";
                // Only a trailing ASC or DESC word is split off, e.g. "created_at DESC" gives
                // "created_at" DESC and "name ASC" gives "name", while "my col" is quoted whole as
                // "my col".
                int spacePos = raw.LastIndexOf(' ');
                if (spacePos > 0)
                {
                    string tail = raw.Substring(spacePos + 1).ToUpperInvariant();
                    if (tail == "ASC" || tail == "DESC")
                    {
                        columnName = raw.Substring(0, spacePos);
                        if (tail == "DESC") suffix = " DESC"; // ASC is the default, nothing to add
                    }
                }
                parts.Add(Quote(columnName) + suffix);
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Quotes each name as is and does no ASC/DESC handling, for foreign key column lists.
        /// </summary>
        private string JoinPlainColumns(List<string> columns)
        {
            List<string> parts = new List<string>();
            foreach (string c in columns) parts.Add(Quote(c));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Maps null to empty so comparisons treat missing and empty text alike.
        /// </summary>
        private static string N(string s)
        {
            return s ?? "";
        }

        /// <summary>
        /// Null and empty compare equal, and letters are compared ignoring case.
        /// </summary>
        private static bool StringEq(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static string Safe(string s)
        {
            // Turns CR and LF into spaces so the text fits on one header comment line.
            return s == null ? "" : s.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// With no schema, the name is written unqualified and resolved through the search_path.
        /// </summary>
        private static string QName(string schema, string name)
        {
            if (!string.IsNullOrEmpty(schema))
                return Quote(schema) + "." + Quote(name);
            return Quote(name);
        }

        /// <summary>
        /// Every name is quoted, so its case is kept (Orders does not fold to orders); embedded
        /// quotes are doubled, so my"tab becomes "my""tab", and null becomes an empty quoted
        /// identifier.
        /// </summary>
        private static string Quote(string name)
        {
            if (name == null) return "\"\"";
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
