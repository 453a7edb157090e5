/*
 * Builds a MySQL script that changes the target database model until it matches the source model.
 * GenerateUnits matches SchemaModel dictionaries by key and produces one ScriptUnit per object.
 * Drops for target-only objects come first, then CREATE or ALTER TABLE for tables, then
 * replacement scripts for views, functions, procedures, triggers and events. The list is returned
 * through DependencyOrderer.Order. Generate puts BuildHeader in front and joins the unit SQL,
 * leaving out drop units unless the options ask for them. GenerateUnits sets _sourceDbQualifier,
 * which BuildModuleSqlCore later reads, so view scripts depend on that field having been set by
 * the current comparison. Render gives the text of a single object instead, with tables rendered
 * from the same CREATE TABLE builder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    // Script generator for MySQL / MariaDB targets.
    //
    // Direction is the same as SqlScriptGenerator: the emitted script
    // transforms TARGET into SOURCE.
    //
    // MySQL has no schemas, so objects are addressed by bare backtick names and
    // the script switches to the target database with USE.
    //
    // MySQL does not support transactional DDL, so a failed statement should be
    // investigated rather than expecting a rollback.
    public class MySqlScriptGenerator : IObjectSqlRenderer
    {
        /// <summary>
        /// Options drive exclusion, whether drops are written, guarded CREATE TABLE,
        /// whitespace-insensitive definition comparison and whether column collation is compared.
        /// </summary>
        private readonly ComparisonOptions _options;

        // Backtick-quoted source database prefix (`source_db`.). It is removed from
        // view definitions so they resolve against the target database.
        private string _sourceDbQualifier;

        public MySqlScriptGenerator(ComparisonOptions options)
        {
            // A null argument is replaced by default options, so later reads of _options need no
            // null check.
            _options = options ?? new ComparisonOptions();
        }

        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The lookup key is the lowercased name, so an entry is found only when the model
            // dictionary uses that form as its key. A null name becomes the empty key and normally
            // yields "".
            string key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                case DbObjectKind.Table:
                    if (!model.Tables.ContainsKey(key)) return "";
                    // A table is shown as the CREATE TABLE text the script itself would use, with
                    // its leading "-- Create table" line removed.
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key]));
                // Every non-table kind returns the stored definition with LF line endings and
                // trailing whitespace trimmed, or "" when the object or definition is absent.
                case DbObjectKind.View:               return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure:    return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function:           return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger:            return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                case DbObjectKind.DbLevelObject:      return ObjectTextRenderer.ModuleDefinition(model.DbLevelObjects, key);
                case DbObjectKind.MaterializedView:   return ObjectTextRenderer.ModuleDefinition(model.MaterializedViews, key);
                case DbObjectKind.Package:            return ObjectTextRenderer.ModuleDefinition(model.Packages, key);
                // Kinds with no case here, such as sequences or synonyms, render as an empty
                // string.
                default: return "";
            }
        }

        // Whole-script convenience.
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));

            // GenerateUnits always includes drop units for target-only objects; the choice to
            // write them is made in the loop below.
            List<ScriptUnit> units = GenerateUnits(source, target, result);
            bool anyChanges = false;
            foreach (ScriptUnit u in units)
            {
                // Drop units are skipped unless IncludeDropsForTargetOnlyObjects is set, so by
                // default the script never removes objects.
                if (u.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;
                // Each unit is trimmed and followed by one blank line, giving a single empty line
                // between statements.
                sb.AppendLine(u.Sql.TrimEnd());
                sb.AppendLine();
                anyChanges = true;
            }

            // When every unit was skipped or none existed, a harmless SELECT is written so the
            // script still runs and reports that nothing changed.
            if (!anyChanges)
            {
                sb.AppendLine("SELECT 'No schema changes required.' AS message;");
            }
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Header
        // -----------------------------------------------------------------
        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (MySQL)");
            sb.AppendLine("-- Direction : make target match source");
            // Safe replaces line breaks with spaces, so a database name containing a newline stays
            // inside this comment line.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            // The timestamp is in UTC and is the only part of the header that changes between runs
            // on the same models.
            sb.AppendLine("-- Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Review every statement before running it against a live database.");
            sb.AppendLine("-- MySQL DDL is not transactional: statements that succeed are not rolled back.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();
            // USE is written only when the target name is known; otherwise the statements run
            // against whatever database the session already uses, because every object name below
            // is unqualified.
            if (!string.IsNullOrEmpty(target.DatabaseName))
            {
                sb.AppendLine("USE " + Tick(target.DatabaseName) + ";");
                sb.AppendLine();
            }
            // Foreign key checks are turned off so a table or constraint can reference a table
            // created later in the script without MySQL rejecting it.
            sb.AppendLine("SET FOREIGN_KEY_CHECKS = 0;");
            sb.AppendLine();
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Script units
        // -----------------------------------------------------------------
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // View definitions may qualify objects with the source database; that prefix
            // is stripped so the views are created against the target database.
            _sourceDbQualifier = string.IsNullOrEmpty(source.DatabaseName)
                ? null : "`" + source.DatabaseName.Replace("`", "``") + "`.";

            // For a source database named shop, the qualifier built above is "`shop`."; a backtick
            // inside the name is doubled, so a`b gives "`a``b`.". With no source name the
            // qualifier is null and views are left as they are.
            List<ScriptUnit> units = new List<ScriptUnit>();

            // Drop units are added to the list before any create or alter unit; their final
            // position is decided by DependencyOrderer.Order.
            AddDropUnits(source, target, units); // target-only objects with NO equivalent in source -> remove

            // Tables
            foreach (KeyValuePair<string, TableModel> kvp in source.Tables)
            {
                TableModel s = kvp.Value;
                // An excluded table gets neither a CREATE nor an ALTER. Target-only tables are
                // checked for exclusion separately in AddDropUnits.
                if (_options.IsExcluded(s.Schema, s.QualifiedName)) continue;

                // A table is matched by dictionary key. If no target table has that key, the whole
                // table is created from the source model.
                if (!target.Tables.ContainsKey(kvp.Key))
                {
                    units.Add(new ScriptUnit(DbObjectKind.Table, s.QualifiedName,
                        DiffStatus.OnlyInSource, BuildCreateTable(s)));
                    continue;
                }

                // BuildAlterTable returns "" when columns, indexes, foreign keys, checks and
                // comment all match, so an unchanged table adds no unit.
                string alter = BuildAlterTable(s, target.Tables[kvp.Key]);
                if (alter.Trim().Length > 0)
                {
                    units.Add(new ScriptUnit(DbObjectKind.Table, s.QualifiedName,
                        DiffStatus.Different, alter));
                }
            }

            // Views, functions, procedures and triggers share one routine. Events use
            // AddEventUnits, which compares definitions exactly and drops before recreating.
            AddModuleUnits(source.Views, target.Views, units);
            AddModuleUnits(source.Functions, target.Functions, units);
            AddModuleUnits(source.Procedures, target.Procedures, units);
            AddModuleUnits(source.Triggers, target.Triggers, units);
            AddEventUnits(source.DbLevelObjects, target.DbLevelObjects, units);

            // The list returned is whatever DependencyOrderer.Order produces from these units and
            // the two models.
            return DependencyOrderer.Order(units, source, target);
        }

        // -----------------------------------------------------------------
        // Tables
        // -----------------------------------------------------------------
        private string BuildCreateTable(TableModel t)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create table " + t.QualifiedName);
            // With UseGuardedDdl the statement becomes CREATE TABLE IF NOT EXISTS, so an existing
            // table of that name is left as it is. The name is unqualified and relies on the USE
            // in the header.
            sb.AppendLine("CREATE TABLE " + (_options.UseGuardedDdl ? "IF NOT EXISTS " : "") + Tick(t.Name) + " (");

            List<string> defs = new List<string>();
            // Columns are written in OrdinalPosition order, not in list order.
            List<ColumnModel> cols = SortColumns(t.Columns);
            foreach (ColumnModel c in cols)
                defs.Add("  " + BuildColumnDefinition(c));

            // Only the first index flagged as primary key is used. It becomes an unnamed inline
            // PRIMARY KEY clause.
            IndexModel pk = FindPrimaryKey(t);
            if (pk != null)
            {
                defs.Add("  PRIMARY KEY (" + JoinKeyColumns(pk.KeyColumns) + ")");
            }

            foreach (IndexModel ix in t.Indexes)
            {
                // The primary key was already written above, so it is skipped here to avoid a
                // second PRIMARY KEY clause.
                if (ix.IsPrimaryKey) continue;
                string kind = ix.IsUnique ? "UNIQUE KEY" : "KEY";
                defs.Add("  " + kind + " " + Tick(ix.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ")");
            }

            foreach (ForeignKeyModel fk in t.ForeignKeys)
                defs.Add("  " + BuildForeignKeyClause(fk));

            foreach (CheckConstraintModel ck in t.CheckConstraints)
                defs.Add("  " + (ck.Name != null ? "CONSTRAINT " + Tick(ck.Name) + " " : "") + "CHECK (" + ck.Definition + ")");

            // Joining with a comma and CRLF leaves no trailing comma after the last definition.
            sb.AppendLine(string.Join(",\r\n", defs.ToArray()));
            if (string.IsNullOrEmpty(t.Description))
            {
                sb.AppendLine(");");
            }
            else
            {
                // The captured remark, carried onto the recreated table so it is not lost.
                sb.AppendLine(") COMMENT='" + EscQ(t.Description) + "';");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Doubles backslashes and single quotes so text can sit inside a single-quoted MySQL
        /// literal, where backslash is an escape character by default. For example, C:\x becomes
        /// C:\\x and it's becomes it''s; null becomes "".
        /// </summary>
        private static string EscQ(string s)
        {
            return s == null ? "" : s.Replace("\\", "\\\\").Replace("'", "''");
        }

        // MySQL ALTER TABLE can add/modify/drop columns, indexes and keys all in one statement.
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            // Column, index, foreign key and check clauses are collected here and written as a
            // single ALTER TABLE statement.
            List<string> alterParts = new List<string>();

            // columns
            Dictionary<string, ColumnModel> tCols = IndexColumnsByName(t);
            // Both column maps use lowercased names, so columns that differ only in letter case
            // are treated as the same column. A renamed column appears as one DROP COLUMN and one
            // ADD COLUMN.
            Dictionary<string, ColumnModel> sCols = IndexColumnsByName(s);

            // Source columns are visited in ordinal order. ADD COLUMN without a position clause
            // appends each new column at the end of the table in that order.
            foreach (ColumnModel sc in SortColumns(s.Columns))
            {
                if (!tCols.ContainsKey(sc.Name.ToLowerInvariant()))
                {
                    alterParts.Add("  ADD COLUMN " + BuildColumnDefinition(sc));
                }
                else
                {
                    ColumnModel tc = tCols[sc.Name.ToLowerInvariant()];
                    if (ColumnDiffers(sc, tc))
                    {
                        // MODIFY COLUMN restates the full source definition, including type,
                        // nullability, default, AUTO_INCREMENT and comment.
                        alterParts.Add("  MODIFY COLUMN " + BuildColumnDefinition(sc));
                    }
                }
            }
            // Any target column with no source column of the same lowercased name is dropped.
            foreach (ColumnModel tc in t.Columns)
            {
                if (!sCols.ContainsKey(tc.Name.ToLowerInvariant()))
                {
                    alterParts.Add("  DROP COLUMN " + Tick(tc.Name));
                }
            }

            // indexes (non-PK) — add missing / changed / removed
            Dictionary<string, IndexModel> tIdx = IndexesByName(t);
            // Index maps are case-insensitive by name. Primary keys are skipped in both directions
            // below, so a primary key difference produces no clause here.
            Dictionary<string, IndexModel> sIdx = IndexesByName(s);
            foreach (KeyValuePair<string, IndexModel> kvp in sIdx)
            {
                IndexModel ix = kvp.Value;
                if (ix.IsPrimaryKey) continue;
                if (!tIdx.ContainsKey(kvp.Key))
                {
                    string kind = ix.IsUnique ? "ADD UNIQUE INDEX" : "ADD INDEX";
                    alterParts.Add("  " + kind + " " + Tick(ix.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ")");
                }
                else if (IndexSignature(ix) != IndexSignature(tIdx[kvp.Key]))
                {
                    alterParts.Add("  DROP INDEX " + Tick(ix.Name));
                    string kind = ix.IsUnique ? "ADD UNIQUE INDEX" : "ADD INDEX";
                    alterParts.Add("  " + kind + " " + Tick(ix.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ")");
                }
            }
            foreach (KeyValuePair<string, IndexModel> kvp in tIdx)
            {
                if (kvp.Value.IsPrimaryKey) continue;
                if (!sIdx.ContainsKey(kvp.Key))
                    alterParts.Add("  DROP INDEX " + Tick(kvp.Value.Name));
            }

            // foreign keys
            Dictionary<string, ForeignKeyModel> tFk = ForeignKeysByName(t);
            Dictionary<string, ForeignKeyModel> sFk = ForeignKeysByName(s);
            // Foreign keys are compared only by name. A key with the same name but different
            // columns, table or actions produces no clause.
            foreach (KeyValuePair<string, ForeignKeyModel> kvp in sFk)
            {
                if (!tFk.ContainsKey(kvp.Key))
                {
                    alterParts.Add("  ADD " + BuildForeignKeyClause(kvp.Value));
                }
            }
            foreach (KeyValuePair<string, ForeignKeyModel> kvp in tFk)
            {
                if (!sFk.ContainsKey(kvp.Key))
                {
                    // MySQL drops a foreign key by its constraint name, which is why the target
                    // key's Name is used.
                    alterParts.Add("  DROP FOREIGN KEY " + Tick(kvp.Value.Name));
                }
            }

            // Check constraints (MySQL 8.0.16+). There is no REPLACE CONSTRAINT: change one
            // by dropping and re-adding it. The expression is the information_schema
            // canonical form, which MySQL accepts back as CHECK (...).
            Dictionary<string, CheckConstraintModel> sCk = CheckConstraintsByName(s);
            Dictionary<string, CheckConstraintModel> tCk = CheckConstraintsByName(t);
            // Drop rows no longer wanted / changed.
            foreach (KeyValuePair<string, CheckConstraintModel> kvp in tCk)
            {
                // A check counts as unchanged only if a source check has the same name and a
                // definition equal ignoring case. Checks with null names never reach these maps,
                // so unnamed checks are never added or dropped here.
                bool same = sCk.ContainsKey(kvp.Key) && StringEqCk(sCk[kvp.Key].Definition, kvp.Value.Definition);
                if (!same)
                    alterParts.Add("  DROP CHECK " + Tick(kvp.Value.Name));
            }
            // Add rows in source not in target / changed.
            foreach (KeyValuePair<string, CheckConstraintModel> kvp in sCk)
            {
                bool same = tCk.ContainsKey(kvp.Key) && StringEqCk(tCk[kvp.Key].Definition, kvp.Value.Definition);
                if (!same)
                    alterParts.Add("  ADD CONSTRAINT " + Tick(kvp.Value.Name) + " CHECK (" + kvp.Value.Definition + ")");
            }

            // Null and empty descriptions count as equal, and the comparison ignores case, so a
            // comment that differs only in case does not by itself produce an ALTER.
            if (alterParts.Count == 0 && StringEqCk(t.Description, s.Description)) return "";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);

            // All column/index/FK/check clauses go into a single ALTER TABLE statement.
            if (alterParts.Count > 0)
            {
                // Clause order inside the statement is columns, then indexes, then foreign key
                // adds and drops, then check drops and adds.
                sb.AppendLine("ALTER TABLE " + Tick(s.Name));
                sb.AppendLine(string.Join(",\r\n", alterParts.ToArray()) + ";");
            }

            // The table comment is applied only if it actually changed.
            if (!StringEqCk(t.Description, s.Description))
            {
                // The comment goes in its own ALTER TABLE statement. A null source description is
                // written as COMMENT='', which clears the target comment.
                sb.AppendLine("ALTER TABLE " + Tick(s.Name) + " COMMENT='" + EscQ(s.Description ?? "") + "';");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unnamed checks are left out. If two checks share a name ignoring case, the later one
        /// replaces the earlier.
        /// </summary>
        private static Dictionary<string, CheckConstraintModel> CheckConstraintsByName(TableModel t)
        {
            Dictionary<string, CheckConstraintModel> d = new Dictionary<string, CheckConstraintModel>(StringComparer.OrdinalIgnoreCase);
            foreach (CheckConstraintModel c in t.CheckConstraints)
                if (c.Name != null) d[c.Name] = c;
            return d;
        }

        /// <summary>
        /// Treats null as "" and ignores case, so null, "" and differing letter case all compare
        /// equal.
        /// </summary>
        private static bool StringEqCk(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        // -----------------------------------------------------------------
        // Drops for target-only objects
        // -----------------------------------------------------------------
        // Each object in the target with no equivalent in the source gets a DROP ... IF EXISTS.
        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            // Only triggers, procedures, functions, views and tables are dropped here; events
            // present only in the target get no unit. Each drop uses the bare name and IF EXISTS,
            // and is marked OnlyInTarget so Generate can leave it out.
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Triggers)
            {
                if (!source.Triggers.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Trigger, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, "DROP TRIGGER IF EXISTS " + Tick(kvp.Value.Name) + ";"));
            }
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Procedures)
            {
                if (!source.Procedures.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, "DROP PROCEDURE IF EXISTS " + Tick(kvp.Value.Name) + ";"));
            }
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Functions)
            {
                if (!source.Functions.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Function, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, "DROP FUNCTION IF EXISTS " + Tick(kvp.Value.Name) + ";"));
            }
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Views)
            {
                if (!source.Views.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.View, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, "DROP VIEW IF EXISTS " + Tick(kvp.Value.Name) + ";"));
            }
            foreach (KeyValuePair<string, TableModel> kvp in target.Tables)
            {
                if (!source.Tables.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName))
                    units.Add(new ScriptUnit(DbObjectKind.Table, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, "DROP TABLE IF EXISTS " + Tick(kvp.Value.Name) + ";"));
            }
        }

        // -----------------------------------------------------------------
        // Views, functions, procedures, triggers
        // -----------------------------------------------------------------
        // MySQL CREATE VIEW/PROCEDURE/FUNCTION/TRIGGER statements already carry a
        // complete definition, so a new or changed object is replaced with the definition itself.
        private void AddModuleUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> kvp in source)
            {
                ModuleModel s = kvp.Value;
                // Excluded modules are skipped before any comparison, so they get neither a create
                // nor a replace.
                if (_options.IsExcluded(s.Schema, s.QualifiedName)) continue;

                bool exists = target.ContainsKey(kvp.Key);
                // A missing object becomes OnlyInSource and a changed one becomes Different. Both
                // get the same script from BuildModuleSql, which drops and recreates or uses
                // CREATE OR REPLACE.
                if (!exists || DefinitionDiffers(s, target[kvp.Key]))
                    units.Add(new ScriptUnit(s.Kind, s.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, BuildModuleSql(s)));
                }
        }

        // Database-level objects (MySQL events), matched by name. An event that already
        // exists in the target with an identical definition is skipped; a changed one is
        // dropped and recreated, and a missing one is created. Target-only events are not
        // touched here.
        private void AddEventUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> kvp in source)
            {
                ModuleModel s = kvp.Value;
                bool exists = target.ContainsKey(kvp.Key);
                // Unlike DefinitionDiffers, event definitions are compared with exact ordinal
                // equality, so any whitespace or case change counts as a difference. Two null
                // definitions compare equal and are skipped.
                bool differs = exists && !string.Equals(s.Definition ?? "", target[kvp.Key].Definition ?? "", StringComparison.Ordinal);
                if (exists && !differs) continue;

                StringBuilder sb = new StringBuilder();
                if (s.Definition == null)
                {
                    // When the source definition is missing, the unit holds only this comment, so
                    // running it changes nothing.
                    sb.AppendLine("-- SKIPPED " + s.Name + ": source unavailable. Target left untouched.");
                }
                else
                {
                    // Names carrying an "EVT:" prefix have it removed for DROP EVENT; for example,
                    // EVT:nightly is dropped as `nightly`.
                    string evName = s.Name.StartsWith("EVT:") ? s.Name.Substring(4) : s.Name;
                    if (exists)
                        sb.AppendLine("DROP EVENT IF EXISTS `" + evName.Replace("`", "``") + "`;");
                    // Trailing semicolons are removed. The event body is wrapped in a DELIMITER
                    // block so semicolons inside it do not end the statement early.
                    sb.AppendLine("DELIMITER $$");
                    // The definition is written as captured, so it must itself be a complete
                    // CREATE EVENT statement.
                    sb.AppendLine(s.Definition.Trim().TrimEnd(';'));
                    sb.AppendLine("$$");
                    sb.AppendLine("DELIMITER ;");
                }

                units.Add(new ScriptUnit(DbObjectKind.DbLevelObject, s.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, sb.ToString()));
            }
        }

        private string BuildModuleSql(ModuleModel m)
        {
            // A missing definition still produces a unit, but its SQL is only comments, so the
            // object is reported and left unchanged.
            if (m.Definition == null)
            {
                StringBuilder skip = new StringBuilder();
                skip.AppendLine("-- SKIPPED " + m.Kind.ToString() + " " + m.QualifiedName + ": source definition unavailable (encrypted or inaccessible).");
                skip.AppendLine("-- No changes were applied to the target for this object - script it manually if needed.");
                return skip.ToString();
            }
            // A DEFINER clause references a user that may not exist on the target server,
            // so the CREATE fails. Flag it so it can be fixed up or removed before running.
            if (m.Definition.IndexOf("DEFINER=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                StringBuilder warn = new StringBuilder();
                warn.AppendLine("-- NOTE: this definition contains a DEFINER clause. If that user/host does not exist");
                warn.AppendLine("-- on the target server, the CREATE will fail - remove or adjust DEFINER before running.");
                // The note is placed in front of the normal script; the definition itself is not
                // changed.
                return warn.ToString() + BuildModuleSqlCore(m);
            }
            return BuildModuleSqlCore(m);
        }

        private string BuildModuleSqlCore(ModuleModel m)
        {
            StringBuilder sb = new StringBuilder();
            // Each script begins with a comment naming the object's kind and qualified name.
            sb.AppendLine("-- " + m.Kind.ToString() + " " + m.QualifiedName);

            if (m.Kind == DbObjectKind.View)
            {
                // Remove the source database prefix so the view resolves in the target database.
                string stripped = (m.Definition ?? "").Trim();
                // Every occurrence of the qualifier is removed anywhere in the text, including
                // inside string literals. For example, `shop`.`orders` becomes `orders` when the
                // source is shop.
                if (_sourceDbQualifier != null)
                    stripped = stripped.Replace(_sourceDbQualifier, "");

                // CREATE VIEW errors if it already exists, so make it replacing.
                if (stripped.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)
                    && stripped.IndexOf("OR REPLACE", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Substring(6) drops the leading "CREATE". For example, "CREATE
                    // ALGORITHM=UNDEFINED VIEW v AS ..." becomes "CREATE OR REPLACE
                    // ALGORITHM=UNDEFINED VIEW v AS ...". The check looks for OR REPLACE anywhere
                    // in the text, not only right after CREATE.
                    stripped = "CREATE OR REPLACE" + stripped.Substring(6);
                }

                // Trailing semicolons are removed and exactly one is added back. Views need no
                // DELIMITER block because their body is a single statement.
                sb.AppendLine(stripped.TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }

            // Any kind other than trigger or function is treated as a procedure here, since views
            // returned earlier.
            string keyword = m.Kind == DbObjectKind.Trigger ? "TRIGGER"
                : m.Kind == DbObjectKind.Function ? "FUNCTION" : "PROCEDURE";

            // These objects are dropped first and then recreated from the source definition, so
            // the target keeps no separate version in between.
            sb.AppendLine("DROP " + keyword + " IF EXISTS " + Tick(m.Name) + ";");
            // DELIMITER $$ lets semicolons inside the body stay part of the statement; the lone $$
            // ends it and DELIMITER ; restores the normal terminator.
            sb.AppendLine("DELIMITER $$");
            if (m.Definition == null)
                sb.AppendLine("-- Definition unavailable for " + m.QualifiedName + "; script it manually.");
            else
                sb.AppendLine(m.Definition.Trim().TrimEnd(';'));
            sb.AppendLine("$$");
            sb.AppendLine("DELIMITER ;");
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------
        private bool DefinitionDiffers(ModuleModel a, ModuleModel b)
        {
            // Both definitions go through the same normalisation; null becomes "" so a missing and
            // an empty definition compare equal.
            string da = Normalize(a.Definition);
            string db = Normalize(b.Definition);
            return da != db;
        }

        /// <summary>
        /// With IgnoreWhitespaceInDefinitions, runs of spaces, tabs and line breaks become single
        /// spaces and the text is lowercased; for example "SELECT  a\n FROM t" becomes "select a
        /// from t". Otherwise only outer whitespace is trimmed and case still matters.
        /// </summary>
        private string Normalize(string s)
        {
            if (s == null) return "";
            if (_options.IgnoreWhitespaceInDefinitions)
            {
                string[] parts = s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return string.Join(" ", parts).ToLowerInvariant();
            }
            return s.Trim();
        }

        /// <summary>
        /// Compares type, nullability, default text, AUTO_INCREMENT and, unless
        /// IgnoreColumnCollation is set, collation, all ignoring case. Column comment and generated
        /// expression are not compared.
        /// </summary>
        private bool ColumnDiffers(ColumnModel a, ColumnModel b)
        {
            if (!StringEq(a.DataType, b.DataType)) return true;
            if (a.IsNullable != b.IsNullable) return true;
            if (!StringEq(N(a.DefaultDefinition), N(b.DefaultDefinition))) return true;
            if (a.IsIdentity != b.IsIdentity) return true;
            if (!_options.IgnoreColumnCollation && !StringEq(N(a.Collation), N(b.Collation))) return true;
            return false;
        }

        private static string IndexSignature(IndexModel ix)
        {
            // For example, a unique index on id and name DESC gives "U:id,name DESC". The !=
            // comparison is case-sensitive and depends on column order.
            return (ix.IsUnique ? "U:" : "N:") + string.Join(",", ix.KeyColumns.ToArray());
        }

        private static Dictionary<string, ColumnModel> IndexColumnsByName(TableModel t)
        {
            Dictionary<string, ColumnModel> d = new Dictionary<string, ColumnModel>();
            // Keys are lowercased names. Columns whose names match ignoring case overwrite each
            // other, so the last one wins.
            foreach (ColumnModel c in t.Columns) d[c.Name.ToLowerInvariant()] = c;
            return d;
        }

        private static Dictionary<string, IndexModel> IndexesByName(TableModel t)
        {
            Dictionary<string, IndexModel> d = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive by name; a later index with the same name replaces an earlier one.
            foreach (IndexModel i in t.Indexes) d[i.Name] = i;
            return d;
        }

        private static Dictionary<string, ForeignKeyModel> ForeignKeysByName(TableModel t)
        {
            Dictionary<string, ForeignKeyModel> d = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive by constraint name; a later key with the same name replaces an
            // earlier one.
            foreach (ForeignKeyModel f in t.ForeignKeys) d[f.Name] = f;
            return d;
        }

        private static IndexModel FindPrimaryKey(TableModel t)
        {
            // Returns the first primary key in list order, or null when the table has none.
            foreach (IndexModel ix in t.Indexes)
                if (ix.IsPrimaryKey) return ix;
            return null;
        }

        private static List<ColumnModel> SortColumns(List<ColumnModel> cols)
        {
            // Sorts a copy, so the caller's list keeps its order. Sort is not stable, so columns
            // with equal positions may come out in either order.
            List<ColumnModel> copy = new List<ColumnModel>(cols);
            copy.Sort(delegate(ColumnModel a, ColumnModel b) { return a.OrdinalPosition.CompareTo(b.OrdinalPosition); });
            return copy;
        }

        private string JoinKeyColumns(List<string> keyColumns)
        {
            List<string> out_ = new List<string>();
            foreach (string raw in keyColumns)
            {
                string name = raw;
                string dir = "";
                // A key column may carry a trailing direction word after its last space. sp > 0
                // ignores a space at position 0.
                int sp = raw.LastIndexOf(' ');
                if (sp > 0)
                {
                    string last = raw.Substring(sp + 1).ToUpperInvariant();
                    // "created_at DESC" becomes `created_at` DESC, and "id ASC" becomes just `id`
                    // because ASC is the default. "order id" is quoted whole, because its last
                    // word is not a direction.
                    if (last == "ASC" || last == "DESC")
                    {
                        name = raw.Substring(0, sp);
                        if (last == "DESC") dir = " DESC";
                    }
                }
                out_.Add(Tick(name) + dir);
            }
            return string.Join(", ", out_.ToArray());
        }

        private string BuildColumnDefinition(ColumnModel c)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Tick(c.Name)).Append(" ");
            // Generated/stored columns must be EXACTLY `expr GENERATED ALWAYS AS (expr) STORED`
            // with no DEFAULT/NOT NULL/AUTO_INCREMENT/KEY after them.
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
            {
                if (!string.IsNullOrEmpty(c.DataType)) sb.Append(c.DataType).Append(" ");
                // STORED is always written, whatever storage the source column used.
                sb.Append("GENERATED ALWAYS AS (").Append(c.ComputedDefinition).Append(") STORED");
                return sb.ToString();
            }
            sb.Append(c.DataType);
            if (!string.IsNullOrEmpty(c.Collation)) sb.Append(" COLLATE ").Append(c.Collation);
            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
            // The default text is written as captured, without quoting, so it must already be
            // valid SQL such as a quoted literal or CURRENT_TIMESTAMP.
            if (!string.IsNullOrEmpty(c.DefaultDefinition)) sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            if (c.IsIdentity) sb.Append(" AUTO_INCREMENT");
            // The column comment is escaped like the table comment so quotes and backslashes stay
            // inside the literal.
            if (!string.IsNullOrEmpty(c.Description)) sb.Append(" COMMENT '").Append(EscQ(c.Description)).Append("'");
            return sb.ToString();
        }

        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Tick(fk.Name)).Append(" FOREIGN KEY (");
            sb.Append(JoinPlainColumns(fk.Columns)).Append(") REFERENCES ");
            // The referenced table is written by bare name without a database, so it resolves in
            // the database selected by USE.
            sb.Append(Tick(fk.ReferencedTable)).Append(" (").Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");
            // NO_ACTION, compared case-sensitively, is left out. Other actions have underscores
            // turned into spaces, so SET_NULL becomes SET NULL.
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "NO_ACTION")
                sb.Append(" ON UPDATE ").Append(fk.OnUpdate.Replace('_', ' '));
            return sb.ToString();
        }

        private string JoinPlainColumns(List<string> columns)
        {
            List<string> out_ = new List<string>();
            // Each column is quoted on its own, with no direction handling, unlike JoinKeyColumns.
            foreach (string c in columns) out_.Add(Tick(c));
            return string.Join(", ", out_.ToArray());
        }

        /// <summary>
        /// Turns null into "" for the comparisons in ColumnDiffers.
        /// </summary>
        private static string N(string s) { return s ?? ""; }

        private static bool StringEq(string a, string b)
        {
            // Null-safe and case-insensitive, like StringEqCk.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static string Safe(string s)
        {
            // Keeps header values on one line; null becomes "".
            return s == null ? "" : s.Replace("\r", " ").Replace("\n", " ");
        }

        // MySQL identifier quoting uses backticks.
        private static string Tick(string name)
        {
            // A null name becomes the empty identifier ``. An embedded backtick is doubled, so a`b
            // becomes `a``b`.
            return name == null ? "``" : "`" + name.Replace("`", "``") + "`";
        }
    }
}
