/*
 * Builds T-SQL text that makes a target schema model match a source model, and renders
 * single-object text for display. GenerateUnits walks the source and target dictionaries and
 * yields one ScriptUnit per change: drops of target-only objects, table creates or column, index
 * and constraint alters, module drop-and-recreate, and sequences, synonyms, principals and types.
 * DependencyOrderer then reorders the units, and a filegroup warning block is put in front.
 * Generate adds a header and leaves drops out unless the options allow them. While table and index
 * text is built, every non-PRIMARY filegroup is recorded in _referencedFileGroups, so the guard
 * block can only be built after that text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Generates a T-SQL synchronisation script that will make the TARGET database match the SOURCE database.
    /// The script is designed for review and is intentionally conservative:
    ///   * Missing tables are created (including constraints, indexes and descriptions riding along).
    ///   * Differing tables are altered with ALTER statements where T-SQL allows it.
    ///   * Missing views / functions / procedures are created.
    ///   * Differing modules are dropped (if present) and re-created.
    ///   * Objects that exist only on the target are dropped only when the caller explicitly opts in.
    /// IMPORTANT: Review before running against any non-development database.
    /// </summary>
    public class SqlServerScriptGenerator : IObjectSqlRenderer
    {
        /// <summary>
        /// Never null once the constructor has run. Every guard, exclusion, comparison and ignore
        /// setting used below is read from it.
        /// </summary>
        private readonly ComparisonOptions _options;
        /// <summary>
        /// Used as a case-insensitive set of non-PRIMARY filegroup names, so "FG1" and "fg1" give
        /// one guard. GenerateUnits replaces it at the start of each run. While it is null,
        /// SafeFileGroupClause records nothing. Text built later through Render can add entries,
        /// but the next GenerateUnits call replaces the set before reading it.
        /// </summary>
        private Dictionary<string, bool> _referencedFileGroups;

        public SqlServerScriptGenerator(ComparisonOptions options)
        {
            // A null argument falls back to default options, so no later _options read needs a
            // null check.
            _options = options ?? new ComparisonOptions();
        }

        // ------------------------------------------------------------------
        // Inline text rendering (used by the UI "view text" popout)
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns just the raw stored definition for the requested object, e.g. the CREATE VIEW /
        /// CREATE PROCEDURE / CREATE FUNCTION / CREATE TRIGGER body as it exists in the database.
        /// For tables this renders a reconstructed CREATE TABLE script with its indexes, constraints
        /// and descriptions. For anything missing it returns an empty string; callers are expected to
        /// show a "not available / comparison-generated" message instead.
        /// </summary>
        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The requested name is lowercased before lookup, and a null name counts as empty. For
            // example, "Sales.Orders" is looked up as "sales.orders".
            string key = (qualifiedName ?? "").ToLowerInvariant();

            // Kinds with no case here, such as Synonym or Principal, reach the default branch and
            // yield an empty string.
            switch (kind)
            {
                case DbObjectKind.Table:
                    // The key is checked first because the dictionary indexer below would throw on
                    // a missing key.
                    if (!model.Tables.ContainsKey(key)) return "";
                    // Inline view shows the whole table script (keys, defaults, FKs, indexes, checks,
                    // descriptions) without a leading comment banner.
                    return ObjectTextRenderer.StripLeadingComments(BuildFullTableScript(model.Tables[key]));
                case DbObjectKind.View:
                    // Module-like kinds hand both the lookup and the missing-key handling to
                    // ObjectTextRenderer.ModuleDefinition.
                    return ObjectTextRenderer.ModuleDefinition(model.Views, key);
                case DbObjectKind.StoredProcedure:
                    return ObjectTextRenderer.ModuleDefinition(model.Procedures, key);
                case DbObjectKind.Function:
                    return ObjectTextRenderer.ModuleDefinition(model.Functions, key);
                case DbObjectKind.Trigger:
                    return ObjectTextRenderer.ModuleDefinition(model.Triggers, key);
                case DbObjectKind.UserDefinedType:
                    return ObjectTextRenderer.ModuleDefinition(model.UserDefinedTypes, key);
                case DbObjectKind.DbLevelObject:
                    return ObjectTextRenderer.ModuleDefinition(model.DbLevelObjects, key);
                case DbObjectKind.MaterializedView:
                    return ObjectTextRenderer.ModuleDefinition(model.MaterializedViews, key);
                case DbObjectKind.Package:
                    return ObjectTextRenderer.ModuleDefinition(model.Packages, key);
                case DbObjectKind.Sequence:
                {
                    // BuildCreateSequence rebuilds the sequence text from the model's fields
                    // rather than reading a stored definition.
                    if (!model.Sequences.ContainsKey(key)) return "";
                    // strip the "comparison-generated" banner comments - just emit the bare CREATE SEQUENCE
                    return ObjectTextRenderer.StripLeadingComments(BuildCreateSequence(model.Sequences[key]));
                }
                default:
                    return "";
            }
        }

        /// <summary>Produces a complete script. 'source' is the source of truth; 'target' will be modified to match it.</summary>
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // The header comes first. The units follow in the order GenerateUnits returns them.
            var sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));

            // ORDER matters for both constraint-FKs and view/function dependencies.
            var units = GenerateUnits(source, target, result);

            // Records whether any unit got past the drop filter. If none did, a PRINT line keeps
            // the script non-empty and runnable.
            bool anyBody = false;
            foreach (var unit in units)
            {
                // GenerateUnits always returns target-only drops. They are filtered out only here,
                // so anything that consumes GenerateUnits directly must apply
                // IncludeDropsForTargetOnlyObjects itself.
                if (unit.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects)
                    continue;
                // Trailing whitespace is trimmed and one blank line is added, so every unit is
                // separated by exactly one empty line.
                sb.AppendLine(unit.Sql.TrimEnd());
                sb.AppendLine();
                anyBody = true;
            }

            if (!anyBody)
            {
                sb.AppendLine("PRINT 'No schema changes required. Source and target are equivalent.';");
                sb.AppendLine("GO");
            }

            return sb.ToString();
        }

        /// <summary>Header banner for the generated script.</summary>
        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            // The banner is a single block comment holding the database names and a UTC timestamp.
            // Two runs on the same inputs therefore differ at least in the timestamp line.
            var sb = new StringBuilder();
            sb.AppendLine("/* ============================================================");
            sb.AppendLine("   Schema synchronisation script");
            sb.AppendLine("   Direction : make target match source");
            sb.AppendLine("   Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("   Target    : " + Safe(target.DatabaseName));
            sb.AppendLine("   Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("   Review every statement before running it against a live database.");
            sb.AppendLine("   ============================================================ */");
            sb.AppendLine();
            // The USE statement is written only when the target name is known. Otherwise the
            // script runs in whatever database the connection is already using.
            if (!string.IsNullOrEmpty(target.DatabaseName))
            {
                sb.AppendLine("USE " + Bracket(target.DatabaseName) + ";");
                sb.AppendLine("GO");
                sb.AppendLine();
            }
            // XACT_ABORT is a session setting, so it stays on across every GO-separated batch that
            // follows. A run-time error then aborts the batch and rolls back any open transaction.
            sb.AppendLine("SET XACT_ABORT ON;");
            sb.AppendLine("GO");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>Same generation logic as Generate(), but returns each object change as a discrete ScriptUnit.</summary>
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            // Each run starts with an empty unit list and a fresh filegroup set.
            var units = new List<ScriptUnit>();
            // The set is reset before any table or index text is built, because
            // SafeFileGroupClause writes into it while that text is built.
            _referencedFileGroups = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            // --- 1. DROPS (Deletion + scripted) -------------------------------------------------
            // Drop target-only programmable / usable objects FIRST (triggers, procs, views, funcs,
            // synonyms, sequences, tables), before creates so dependencies resolve.
            AddDropUnits(source, target, units);

            // --- 2. CREATE / ALTER tables ----------------------------------------------------
            foreach (var kv in source.Tables)
            {
                var st = kv.Value;
                // Excluded tables are skipped for both create and alter. The target table is
                // looked up under the same key as the source entry.
                if (_options.IsExcluded(st.Schema, st.QualifiedName)) continue;
                if (!target.Tables.TryGetValue(kv.Key, out var tt))
                {
                    // Create path: the table does not exist on the target.
                    var createSql = new StringBuilder();
                    createSql.AppendLine("/* Create table " + st.QualifiedName + " */");
                    if (_options.UseGuardedDdl)
                    {
                        // Esc doubles single quotes for the N'...' literal, so a schema named
                        // O'Brien becomes O''Brien. The 'U' type limits the check to user tables.
                        createSql.AppendLine("IF OBJECT_ID(N'" + Esc(st.Schema) + "." + Esc(st.Name) + "', 'U') IS NULL");
                        createSql.AppendLine("BEGIN");
                        // With guarded DDL only the CREATE TABLE sits inside BEGIN/END. The
                        // descriptions, indexes and constraints added below are not guarded.
                        createSql.AppendLine(BuildCreateTable(st));
                        createSql.AppendLine("END");
                    }
                    else
                    {
                        createSql.AppendLine(BuildCreateTable(st));
                    }
                    // Extended properties (MS_Description) go in before the indexes/keys.
                    EmitDescriptions(st, createSql);
                    // This GO closes the batch holding the CREATE TABLE and any description calls.
                    // The constraint and index statements that follow each end with their own GO.
                    createSql.AppendLine("GO");
                    // Constraints + indexes (keys/FKs) added afterwards.
                    EmitTableConstraintsAndIndexes(st, createSql);
                    // A newly created table is tagged OnlyInSource, so Generate never filters it
                    // out.
                    units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.OnlyInSource, createSql.ToString()));
                }
                else
                {
                    var alterSql = new StringBuilder();
                    // EmitAlterTable writes nothing when the two tables match on columns, keys,
                    // indexes, checks and, unless ignored, descriptions.
                    EmitAlterTable(st, tt, alterSql);
                    // The Trim check stops a whitespace-only builder from becoming an empty unit.
                    if (alterSql.ToString().Trim().Length > 0)
                        units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.Different, alterSql.ToString()));
                }
            }

            // --- 3. Modules, objects & sequences / synonyms / principals ---------------------
            // Views + functions first (generation can reference each other), then procedures,
            // then sequences / synonyms / principals. The dependency orderer re-sorts afterwards.
            AddModuleUnits(source.Views, target.Views, units);
            // Each module kind is compared only against the same kind on the target.
            // DependencyOrderer reorders these units later.
            AddModuleUnits(source.Functions, target.Functions, units);
            AddModuleUnits(source.Procedures, target.Procedures, units);
            AddModuleUnits(source.Triggers, target.Triggers, units);

            // Sequences
            foreach (var kv in source.Sequences)
            {
                var s = kv.Value;
                if (_options.IsExcluded(s.Schema, s.QualifiedName)) continue;
                // A sequence missing from the target gets a full CREATE SEQUENCE.
                if (!target.Sequences.ContainsKey(kv.Key))
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("/* Create sequence " + s.QualifiedName + " */");
                    sb.AppendLine(BuildCreateSequence(s));
                    sb.AppendLine("GO");
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, s.QualifiedName, DiffStatus.OnlyInSource, sb.ToString()));
                }
                else if (SequenceSignature(s) != SequenceSignature(target.Sequences[kv.Key]))
                {
                    // This branch runs when SequenceSignature differs. The signature covers data
                    // type and start value as well, but BuildAlterSequence writes only increment,
                    // bounds and cycle. A start-only difference therefore still yields an ALTER
                    // that restates those options.
                    var sb = new StringBuilder();
                    sb.AppendLine("/* Alter sequence " + s.QualifiedName + " */");
                    sb.AppendLine(BuildAlterSequence(s));
                    sb.AppendLine("GO");
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, s.QualifiedName, DiffStatus.Different, sb.ToString()));
                }
            }

            // Synonyms
            foreach (var kv in source.Synonyms)
            {
                var sy = kv.Value;
                if (_options.IsExcluded(sy.Schema, sy.QualifiedName)) continue;
                bool inTarget = target.Synonyms.ContainsKey(kv.Key);
                // A unit is needed when the synonym is missing, or when its base object text
                // differs by StringEq (case-insensitive, null treated as empty). For example,
                // [dbo].[A] and [DBO].[a] count as equal and produce nothing.
                bool needs = !inTarget || (inTarget && !StringEq(target.Synonyms[kv.Key].BaseObject, sy.BaseObject));
                if (!needs) continue;

                var sb = new StringBuilder();
                sb.AppendLine("/* " + (inTarget ? "Replace" : "Create") + " synonym " + sy.QualifiedName + " */");
                // CREATE SYNONYM cannot redefine an existing synonym, so a changed one is dropped
                // first in the same batch.
                if (inTarget) sb.AppendLine("DROP SYNONYM " + Bracket(sy.Schema) + "." + Bracket(sy.Name) + ";");
                // The base object is written exactly as stored in the model, without bracketing.
                sb.AppendLine("CREATE SYNONYM " + Bracket(sy.Schema) + "." + Bracket(sy.Name) + " FOR " + sy.BaseObject + ";");
                sb.AppendLine("GO");
                units.Add(new ScriptUnit(DbObjectKind.Synonym, sy.QualifiedName,
                    (inTarget ? DiffStatus.Different : DiffStatus.OnlyInSource), sb.ToString()));
            }

            // Principals
            foreach (var kv in source.Principals)
            {
                var p = kv.Value;
                // Principals have no schema, so the exclusion check passes null and matches on the
                // qualified name alone.
                if (_options.IsExcluded(null, p.QualifiedName)) continue;
                // Only principals missing from the target are scripted. Existing ones are never
                // altered here, and AddDropUnits never drops principals.
                if (!target.Principals.ContainsKey(kv.Key))
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("/* Create database user/role " + p.Name + " */");
                    // A type containing "ROLE" anywhere, in any case, becomes a role. For example,
                    // "DATABASE_ROLE" gives CREATE ROLE, while "SQL_USER" or a null type gives a
                    // user.
                    if (p.PrincipalType != null && p.PrincipalType.IndexOf("ROLE", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sb.AppendLine("CREATE ROLE " + Bracket(p.Name) + ";");
                    }
                    else
                    {
                        // WITHOUT LOGIN creates a database user with no server login mapped to it.
                        // Login mappings from the source are not carried over.
                        sb.Append("CREATE USER " + Bracket(p.Name) + " WITHOUT LOGIN");
                        if (!string.IsNullOrEmpty(p.DefaultSchema)) sb.Append(" WITH DEFAULT_SCHEMA = " + Bracket(p.DefaultSchema));
                        sb.AppendLine(";");
                    }
                    sb.AppendLine("GO");
                    units.Add(new ScriptUnit(DbObjectKind.Principal, p.QualifiedName, DiffStatus.OnlyInSource, sb.ToString()));
                }
            }

            // User-defined types, XML schema collections, message types, contracts
            AddTypeUnits(source.UserDefinedTypes, target.UserDefinedTypes, units, DbObjectKind.UserDefinedType);
            // DB-level objects share the type path. AddTypeUnits tells XML schema collections
            // apart from informational entries by name prefix and definition text.
            AddTypeUnits(source.DbLevelObjects, target.DbLevelObjects, units, DbObjectKind.DbLevelObject);

            // Reorder by dependency.
            List<ScriptUnit> ordered = DependencyOrderer.Order(units, source, target);

            // Filegroup safety: ensure any referenced filegroup exists before objects use it.
            string fg = BuildFileGroupGuards();
            // BuildFileGroupGuards reads the set filled while table and index text was built
            // above. That is why it runs after all of that text.
            if (fg.Length > 0)
                ordered.Insert(0, new ScriptUnit(DbObjectKind.DbLevelObject, "__filegroups__", DiffStatus.OnlyInSource, fg));

            return ordered;
        }

        /// <summary>
        /// Compares user-defined types or DB-level objects by normalised definition and emits a
        /// unit for each one that is missing or different. Objects that exist only on the target
        /// are ignored.
        /// </summary>
        private void AddTypeUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target,
            List<ScriptUnit> units, DbObjectKind kind)
        {
            foreach (var kv in source)
            {
                var o = kv.Value;
                if (_options.IsExcluded(o.Schema, o.QualifiedName)) continue;
                bool inTarget = target.ContainsKey(kv.Key);
                // DefinitionDiffers applies the comment and whitespace options, then compares
                // case-insensitively.
                bool differ = inTarget && DefinitionDiffers(o, target[kv.Key]);
                if (inTarget && !differ) continue;

                var sb = new StringBuilder();
                // With no source definition, the unit holds only a single-line skip comment. It is
                // still added, with its status, so the change stays visible.
                if (o.Definition == null)
                {
                    sb.AppendLine("-- SKIPPED " + o.Name + ": source definition unavailable. Target left untouched.");
                }
                else if (kind == DbObjectKind.DbLevelObject && o.Name.StartsWith("XSC:", StringComparison.Ordinal))
                {
                    // XML schema collection: definition is the stored schema body. Recreate it.
                    string xscName = o.Name.Substring("XSC:".Length);
                    // The prefix marks an XML schema collection, and the name follows it. For
                    // example, "XSC:Orders" in schema dbo gives [dbo].[Orders].
                    string coll = Bracket(o.Schema) + ".[" + xscName + "]";
                    // The stored schema body becomes an N'...' literal, with each single quote
                    // doubled.
                    string body = "N'" + o.Definition.Replace("'", "''") + "'";
                    // CREATE XML SCHEMA COLLECTION fails if the collection exists, so one already
                    // on the target is dropped first, in its own batch.
                    if (inTarget)
                    {
                        if (_options.UseGuardedDdl)
                        {
                            // The guard looks up the collection by schema name and collection name
                            // in the catalog views.
                            sb.AppendLine("IF EXISTS (SELECT 1 FROM sys.xml_schema_collections x JOIN sys.schemas sch ON x.schema_id = sch.schema_id " +
                                          "WHERE sch.name = N'" + Esc(o.Schema) + "' AND x.name = N'" + Esc(xscName) + "')");
                            sb.AppendLine("    DROP XML SCHEMA COLLECTION " + coll + ";");
                        }
                        else sb.AppendLine("DROP XML SCHEMA COLLECTION " + coll + ";");
                        sb.AppendLine("GO");
                    }
                    sb.AppendLine("CREATE XML SCHEMA COLLECTION " + coll + " AS " + body + ";");
                    sb.AppendLine("GO");
                }
                else if (o.Definition.TrimStart().StartsWith("/*"))
                {
                    // e.g. message types / contracts - no DDL, informational script already embedded
                    sb.AppendLine(o.Definition.Trim());
                }
                else if (kind == DbObjectKind.UserDefinedType)
                {
                    // The header says "Alter" when the type exists, although the type is actually
                    // dropped and created again.
                    sb.AppendLine("/* " + (inTarget ? "Alter" : "Create") + " type " + o.QualifiedName + " */");
                    // CREATE TYPE fails if the type exists, so a type on the target is dropped
                    // first; with guarded DDL the drop checks TYPE_ID, which takes the
                    // schema-qualified name as a single string.
                    if (_options.UseGuardedDdl || inTarget)
                    {
                        if (_options.UseGuardedDdl) sb.AppendLine("IF TYPE_ID(N'" + Esc(o.QualifiedName) + "') IS NOT NULL");
                        // Without guarded DDL this line is written only when the type is on the
                        // target. With guarded DDL it is written in every case and runs only if
                        // TYPE_ID finds the type.
                        sb.AppendLine("    DROP TYPE " + Bracket(o.Schema) + ".[" + o.Name + "];");
                        sb.AppendLine("GO");
                    }
                    sb.AppendLine(o.Definition.Trim());
                    sb.AppendLine("GO");
                }
                else
                {
                    // Any other definition is emitted verbatim, followed by GO. No drop is written
                    // for an object that already exists on the target.
                    sb.AppendLine(o.Definition.Trim());
                    sb.AppendLine("GO");
                }
                units.Add(new ScriptUnit(kind, o.QualifiedName, inTarget ? DiffStatus.Different : DiffStatus.OnlyInSource, sb.ToString()));
            }
        }

        /// <summary>
        /// Builds a drop-and-recreate unit for each source module that is missing from the target
        /// or whose normalised definition differs. Modules that exist only on the target are
        /// handled by AddDropUnits.
        /// </summary>
        private void AddModuleUnits(Dictionary<string, ModuleModel> source,
                                    Dictionary<string, ModuleModel> target,
                                    List<ScriptUnit> units)
        {
            foreach (var kv in source)
            {
                var sm = kv.Value;
                if (_options.IsExcluded(sm.Schema, sm.QualifiedName)) continue;

                bool inTarget = target.ContainsKey(kv.Key);
                if (!inTarget || DefinitionDiffers(sm, target[kv.Key]))
                {
                    // Only the header comment uses the action word. The DDL is a drop followed by
                    // the stored CREATE, whether the module is new or changed.
                    string action = inTarget ? "Alter" : "Create";
                    var sb = new StringBuilder();
                    if (sm.Definition == null)
                    {
                        // Source stored no definition (typically an encrypted module, or one the source
                        // login cannot read). We must NOT emit "CREATE ..." with no body - that is invalid
                        // T-SQL and forces errors on the target. Instead emit a clear no-op skip note so
                        // the script still runs, and the object can be scripted elsewhere if needed.
                        sb.AppendLine("/* SKIPPED " + sm.Kind.ToString() + " " + sm.QualifiedName +
                                      ": source definition unavailable (encrypted or inaccessible). */");
                        sb.AppendLine("/* No changes were applied to the target for this object - script it manually if needed. */");
                    }
                    else
                    {
                        sb.AppendLine("/* " + action + " " + sm.Kind.ToString() + " " + sm.QualifiedName + " */");
                        // The guarded drop is written even for new modules, where it does nothing.
                        // This makes the unit rerunnable.
                        sb.AppendLine(BuildDropModuleIfExists(sm));
                        // GO separates the drop from the CREATE, because CREATE VIEW, PROCEDURE,
                        // FUNCTION and TRIGGER must each be the first statement of a batch.
                        sb.AppendLine("GO");
                        // The source definition text is emitted as stored, so it must itself be a
                        // full CREATE statement.
                        sb.AppendLine(sm.Definition.Trim());
                        sb.AppendLine("GO");
                    }
                    units.Add(new ScriptUnit(sm.Kind, sm.QualifiedName,
                        inTarget ? DiffStatus.Different : DiffStatus.OnlyInSource, sb.ToString()));
                }
            }
        }

        /// <summary>
        /// Drops go from dependents to the objects they use: triggers, procedures, views,
        /// functions, synonyms, sequences, then tables. Objects excluded by IsExcluded are not dropped.
        /// </summary>
        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            // Triggers / programmable objects first
            foreach (var kv in target.Triggers)
            {
                // A target object is dropped only when no source object of the same kind has its
                // key and it is not excluded. Each unit is tagged OnlyInTarget, so Generate drops
                // it only when IncludeDropsForTargetOnlyObjects is on.
                if (source.Triggers.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                // These units are joined with explicit \r\n rather than AppendLine. The guard is
                // an IF OBJECT_ID(...) IS NOT NULL that prefixes the DROP as one statement, and it
                // does not check the object's type.
                string sql = "/* Drop trigger " + kv.Value.QualifiedName + " */\r\n" +
                             (_options.UseGuardedDdl ? "IF OBJECT_ID(N'" + Esc(kv.Value.Schema) + "." + Esc(kv.Value.Name) + "') IS NOT NULL\r\n    " : "") +
                             "DROP TRIGGER " + Bracket(kv.Value.Schema) + "." + Bracket(kv.Value.Name) + ";\r\nGO";
                units.Add(new ScriptUnit(DbObjectKind.Trigger, kv.Value.QualifiedName, DiffStatus.OnlyInTarget, sql));
            }
            foreach (var kv in target.Procedures)
            {
                if (source.Procedures.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                string sql = "/* Drop procedure " + kv.Value.QualifiedName + " */\r\n" +
                             (_options.UseGuardedDdl ? "IF OBJECT_ID(N'" + Esc(kv.Value.Schema) + "." + Esc(kv.Value.Name) + "') IS NOT NULL\r\n    " : "") +
                             "DROP PROCEDURE " + Bracket(kv.Value.Schema) + "." + Bracket(kv.Value.Name) + ";\r\nGO";
                units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, kv.Value.QualifiedName, DiffStatus.OnlyInTarget, sql));
            }
            foreach (var kv in target.Views)
            {
                if (source.Views.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                string sql = "/* Drop view " + kv.Value.QualifiedName + " */\r\n" +
                             (_options.UseGuardedDdl ? "IF OBJECT_ID(N'" + Esc(kv.Value.Schema) + "." + Esc(kv.Value.Name) + "') IS NOT NULL\r\n    " : "") +
                             "DROP VIEW " + Bracket(kv.Value.Schema) + "." + Bracket(kv.Value.Name) + ";\r\nGO";
                units.Add(new ScriptUnit(DbObjectKind.View, kv.Value.QualifiedName, DiffStatus.OnlyInTarget, sql));
            }
            foreach (var kv in target.Functions)
            {
                if (source.Functions.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                string sql = "/* Drop function " + kv.Value.QualifiedName + " */\r\n" +
                             (_options.UseGuardedDdl ? "IF OBJECT_ID(N'" + Esc(kv.Value.Schema) + "." + Esc(kv.Value.Name) + "') IS NOT NULL\r\n    " : "") +
                             "DROP FUNCTION " + Bracket(kv.Value.Schema) + "." + Bracket(kv.Value.Name) + ";\r\nGO";
                units.Add(new ScriptUnit(DbObjectKind.Function, kv.Value.QualifiedName, DiffStatus.OnlyInTarget, sql));
            }
            foreach (var kv in target.Synonyms)
            {
                if (source.Synonyms.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                string sql = "/* Drop synonym " + kv.Value.QualifiedName + " */\r\n" +
                             (_options.UseGuardedDdl ? "IF OBJECT_ID(N'" + Esc(kv.Value.Schema) + "." + Esc(kv.Value.Name) + "') IS NOT NULL\r\n    " : "") +
                             "DROP SYNONYM " + Bracket(kv.Value.Schema) + "." + Bracket(kv.Value.Name) + ";\r\nGO";
                units.Add(new ScriptUnit(DbObjectKind.Synonym, kv.Value.QualifiedName, DiffStatus.OnlyInTarget, sql));
            }
            foreach (var kv in target.Sequences)
            {
                if (source.Sequences.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                string sql = "/* Drop sequence " + kv.Value.QualifiedName + " */\r\n" +
                             (_options.UseGuardedDdl ? "IF OBJECT_ID(N'" + Esc(kv.Value.Schema) + "." + Esc(kv.Value.Name) + "') IS NOT NULL\r\n    " : "") +
                             "DROP SEQUENCE " + Bracket(kv.Value.Schema) + "." + Bracket(kv.Value.Name) + ";\r\nGO";
                units.Add(new ScriptUnit(DbObjectKind.Sequence, kv.Value.QualifiedName, DiffStatus.OnlyInTarget, sql));
            }
            // Tables are handled last, after the modules and synonyms that could refer to them.
            foreach (var kv in target.Tables)
            {
                if (source.Tables.ContainsKey(kv.Key) || _options.IsExcluded(kv.Value.Schema, kv.Value.QualifiedName)) continue;
                var tt = kv.Value;
                var sb = new StringBuilder();
                sb.AppendLine("/* Drop table " + tt.QualifiedName + " */");
                // Every foreign key the model lists on this table is dropped first, each with its
                // own ALTER TABLE, before the table itself.
                foreach (var fk in tt.ForeignKeys)
                    sb.AppendLine("ALTER TABLE " + Bracket(tt.Schema) + "." + Bracket(tt.Name) + " DROP CONSTRAINT " + Bracket(fk.Name) + ";");
                if (_options.UseGuardedDdl)
                {
                    // The table guard passes 'U', so only a user table with that name lets the
                    // DROP run.
                    sb.AppendLine("IF OBJECT_ID(N'" + Esc(tt.Schema) + "." + Esc(tt.Name) + "', 'U') IS NOT NULL");
                    sb.AppendLine("    DROP TABLE " + Bracket(tt.Schema) + "." + Bracket(tt.Name) + ";");
                }
                else
                    sb.AppendLine("DROP TABLE " + Bracket(tt.Schema) + "." + Bracket(tt.Name) + ";");
                sb.AppendLine("GO");
                // The whole table drop, foreign keys included, is a single unit and a single
                // batch.
                units.Add(new ScriptUnit(DbObjectKind.Table, tt.QualifiedName, DiffStatus.OnlyInTarget, sb.ToString()));
            }
        }

        #region CREATE TABLE & friends

        /// <summary>
        /// Builds a CREATE TABLE with the columns in ordinal order and the primary key inline as a
        /// table constraint. Other indexes, checks and foreign keys come from
        /// EmitTableConstraintsAndIndexes.
        /// </summary>
        private string BuildCreateTable(TableModel t)
        {
            var sb = new StringBuilder();
            sb.AppendLine("CREATE TABLE " + Bracket(t.Schema) + "." + Bracket(t.Name) + " (");

            var columnLines = new List<string>();
            foreach (var c in OrderedColumns(t.Columns))
                columnLines.Add("    " + BuildColumnDefinition(c));

            // FindPrimaryKey returns the first index flagged IsPrimaryKey, or null if the table
            // has none.
            var pk = FindPrimaryKey(t);
            if (pk != null)
            {
                // Produces a line such as "CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED ([Id] ASC)
                // WITH (...) ON [PRIMARY]". BuildOnFileGroup also records any non-PRIMARY
                // filegroup.
                columnLines.Add("    " + "CONSTRAINT " + Bracket(pk.Name) + " PRIMARY KEY " +
                                (pk.IsClustered ? "CLUSTERED" : "NONCLUSTERED") +
                                " (" + JoinKeyColumns(pk.KeyColumns) + ") " +
                                BuildIndexWith(pk, forConstraint: true) +
                                BuildOnFileGroup(pk));
            }

            // Columns and the key line are joined with a comma and a newline, so no trailing comma
            // is left after the last one.
            sb.AppendLine(string.Join("," + Environment.NewLine, columnLines.ToArray()));
            // The table's filegroup goes through the same recording path as index filegroups. An
            // empty filegroup is written as ON [PRIMARY].
            sb.Append(")" + BuildTableOnFileGroup(t) + ";");
            return sb.ToString();
        }

        /// <summary>
        /// Writes sp_addextendedproperty calls for the table description and for each column
        /// description that is not empty.
        /// </summary>
        private void EmitDescriptions(TableModel t, StringBuilder sb)
        {
            bool any = !string.IsNullOrEmpty(t.Description);
            foreach (var c in t.Columns) { if (!string.IsNullOrEmpty(c.Description)) { any = true; break; } }
            // With no descriptions at all, nothing is written, not even the GO.
            if (!any) return;
            // The leading GO closes the batch holding the CREATE TABLE, so these calls run once
            // the table exists.
            sb.AppendLine("GO");
            if (!string.IsNullOrEmpty(t.Description))
                sb.AppendLine("EXEC sys.sp_addextendedproperty @name = N'MS_Description', @value = N'" + Esc(t.Description) + "', " +
                              "@level0type = N'SCHEMA', @level0name = N'" + Esc(t.Schema) + "', @level1type = N'TABLE', @level1name = N'" + Esc(t.Name) + "';");
            // The column calls add a level2 COLUMN argument to the schema and table level
            // arguments.
            foreach (var c in t.Columns)
                if (!string.IsNullOrEmpty(c.Description))
                    sb.AppendLine("EXEC sys.sp_addextendedproperty @name = N'MS_Description', @value = N'" + Esc(c.Description) + "', " +
                                  "@level0type = N'SCHEMA', @level0name = N'" + Esc(t.Schema) + "', @level1type = N'TABLE', @level1name = N'" + Esc(t.Name) + "', " +
                                  "@level2type = N'COLUMN', @level2name = N'" + Esc(c.Name) + "';");
        }

        /// <summary>
        /// Quotes text for N'...' string literals only: null becomes empty and each single quote is
        /// doubled. Identifiers go through Bracket instead.
        /// </summary>
        private static string Esc(string s) { return s == null ? "" : s.Replace("'", "''"); }

        /// <summary>
        /// Writes every non-primary-key index, then the check constraints, then the foreign keys,
        /// each followed by GO. The primary key is skipped because BuildCreateTable already places
        /// it inline.
        /// </summary>
        private void EmitTableConstraintsAndIndexes(TableModel t, StringBuilder sb)
        {
            foreach (var ix in t.Indexes)
            {
                if (ix.IsPrimaryKey) continue;
                sb.AppendLine(BuildCreateIndex(t, ix));
                sb.AppendLine("GO");
            }
            foreach (var ck in t.CheckConstraints)
            {
                // WITH CHECK makes the server validate existing rows when the constraint is added.
                // The check expression is written as stored.
                sb.AppendLine("ALTER TABLE " + Bracket(t.Schema) + "." + Bracket(t.Name) + " WITH CHECK ADD CONSTRAINT " + Bracket(ck.Name) + " CHECK " + ck.Definition + ";");
                sb.AppendLine("GO");
            }
            foreach (var fk in t.ForeignKeys)
            {
                sb.AppendLine(BuildAddForeignKey(t, fk));
                sb.AppendLine("GO");
            }
        }

        /// <summary>Full "create whole object" script for the inline text popout: keys, defaults, FKs, not-null, collation + indexes/check + descriptions.</summary>
        private string BuildFullTableScript(TableModel t)
        {
            // The text built here is what Render shows for a table, after leading comments are
            // removed.
            var sb = new StringBuilder();
            sb.AppendLine(BuildCreateTable(t));
            bool hasExtra = false;
            // A separating GO is added only when there is something to follow the CREATE TABLE. A
            // table with only a primary key stays a single statement.
            foreach (var ix in t.Indexes) { if (!ix.IsPrimaryKey) { hasExtra = true; break; } }
            if (hasExtra || t.CheckConstraints.Count > 0 || t.ForeignKeys.Count > 0)
            {
                sb.AppendLine("GO");
                EmitTableConstraintsAndIndexes(t, sb);
            }
            EmitDescriptions(t, sb);
            // TrimEnd removes the trailing newline and GO spacing for display.
            return sb.ToString().TrimEnd();
        }

        #endregion

        #region ALTER TABLE (diff between two tables)

        /// <summary>
        /// Here s is the source table and t the target table. Statements are gathered into separate
        /// buckets and joined in a fixed order, with the table name taken from the source.
        /// </summary>
        private void EmitAlterTable(TableModel s, TableModel t, StringBuilder sb)
        {
            // The column maps are case-insensitive, so "Id" and "ID" count as the same column.
            var srcCols = ColumnMap(s.Columns);
            var tgtCols = ColumnMap(t.Columns);
            string target = Bracket(s.Schema) + "." + Bracket(s.Name);

            var exprs = new List<string>();

            // ----- FOREIGN KEYS -----
            // Statements are collected in buckets and emitted in this order:
            //   A. Foreign keys present only on the target are dropped (exprs).
            //   B. Check constraints that are missing or changed are dropped (exprsCKDrop).
            //   C. Indexes that are missing or changed are dropped (exprsIXDrop), before any column change.
            //   D. Column-level alters (exprsCol): columns added/dropped, type/nullability changed,
            //      default changed. Indexes are never dropped for a default change.
            //   E. Indexes are added (exprsIXAdd) after every column change.
            //   F. Check constraints are added (exprsCKAdd).
            //   G. Foreign keys present only on the source are added last (exprsFKAdd).
            var fkByNameS = NamedMap(s.ForeignKeys, f => f.Name);
            // Foreign keys are matched by name only. Their column lists and actions are not
            // compared.
            var fkByNameT = NamedMap(t.ForeignKeys, f => f.Name);
            foreach (var ex in fkByNameT)
            {
                // FK exists in target but not source => drop it
                if (fkByNameS.ContainsKey(ex.Key)) continue;
                // These target-only foreign key drops go straight into exprs, so they lead the
                // final statement list.
                exprs.Add("ALTER TABLE " + target + " DROP CONSTRAINT " + Bracket(ex.Key) + ";");
            }

            var exprsFKAdd = new List<string>();
            foreach (var ex in fkByNameS)
            {
                if (fkByNameT.ContainsKey(ex.Key)) continue;
                exprsFKAdd.Add(BuildAddForeignKey(s, ex.Value));
            }

            // ----- CHECK CONSTRAINTS -----
            var ckS = NamedMap(s.CheckConstraints, c => c.Name);
            // Check constraints are matched by name, and their definitions are compared with
            // StringEq. A changed check lands in both the drop bucket and the add bucket.
            var ckT = NamedMap(t.CheckConstraints, c => c.Name);
            var exprsCKDrop = new List<string>();
            var exprsCKAdd = new List<string>();
            foreach (var ex in ckT)
            {
                bool same = ckS.ContainsKey(ex.Key) && StringEq(ckS[ex.Key].Definition, ex.Value.Definition);
                if (same) continue;
                exprsCKDrop.Add("ALTER TABLE " + target + " DROP CONSTRAINT " + Bracket(ex.Key) + ";");
            }
            foreach (var ex in ckS)
            {
                bool same = ckT.ContainsKey(ex.Key) && StringEq(ckT[ex.Key].Definition, ex.Value.Definition);
                if (same) continue;
                exprsCKAdd.Add("ALTER TABLE " + target + " WITH CHECK ADD CONSTRAINT " + Bracket(ex.Key) + " CHECK " + ex.Value.Definition + ";");
            }

            // ----- INDEXES -----
            var exprsIXDrop = new List<string>();
            // Indexes are matched by name and compared with IndexSig. For example, different key
            // columns under the same name produce a drop followed by a create.
            var exprsIXAdd = new List<string>();
            // Indexes present on the target but not on the source (or whose definition changed) get dropped
            // BEFORE any column modification.
            var ixByNameS = NamedMap(s.Indexes, i => i.Name);
            var ixByNameT = NamedMap(t.Indexes, i => i.Name);
            foreach (var ex in ixByNameT)
            {
                // IndexSig folds kind, clustering, key and included columns, filter, and
                // optionally storage options into one string.
                bool same = ixByNameS.ContainsKey(ex.Key) &&
                            IndexSig(ixByNameS[ex.Key]) == IndexSig(ex.Value);
                if (same) continue;
                // The drop is built against the target's index, so a primary key is dropped as a
                // constraint and any other index with DROP INDEX.
                exprsIXDrop.Add(BuildDropIndex(t, ex.Value));
            }

            foreach (var ex in ixByNameS)
            {
                bool same = ixByNameT.ContainsKey(ex.Key) &&
                            IndexSig(ixByNameT[ex.Key]) == IndexSig(ex.Value);
                // An index that matches on both name and signature needs no statement.
                if (same) continue;
                // Primary keys are re-added as constraints, other indexes with CREATE INDEX.
                exprsIXAdd.Add(BuildCreateIndex(s, ex.Value));
            }

            // ----- COLUMNS -----
            var exprsCol = new List<string>();
            // Added columns first (so default/type changes on them have no dependency)
            foreach (var ex in OrderedColumns(s.Columns))
            {
                // A source column missing from the target is added using the full column
                // definition, including identity and default.
                if (!tgtCols.ContainsKey(ex.Name))
                {
                    // Guarded when requested: the column may already exist on the target.
                    exprsCol.Add(_options.UseGuardedDdl
                        ? "IF COL_LENGTH(N'" + Esc(s.Schema) + "." + Esc(s.Name) + "', N'" + Esc(ex.Name) + "') IS NULL\r\n" +
                          "    ALTER TABLE " + target + " ADD " + BuildColumnDefinition(ex) + ";"
                        : "ALTER TABLE " + target + " ADD " + BuildColumnDefinition(ex) + ";");
                    // A newly added column needs no type or default comparison, so the loop moves
                    // on.
                    continue;
                }
                // Shared columns are compared on type, nullability and default text.
                var tc = tgtCols[ex.Name];
                // TYPE / NULLABILITY change (requires DROP + ADD in strict cases; ALTER COLUMN works in most cases)
                if (ColumnTypeOrNullabilityChanged(ex, tc) && !ex.IsComputed)
                {
                    // Computed columns are never altered. For example, varchar(50) NULL on the
                    // target against varchar(100) NULL on the source gives ALTER COLUMN [x]
                    // varchar(100) NULL.
                    exprsCol.Add("ALTER TABLE " + target + " ALTER COLUMN " + Bracket(ex.Name) + " " + ex.DataType + CollationClause(ex) +
                        (ex.IsNullable ? " NULL" : " NOT NULL") + ";");
                }
                // DEFAULT change / add: never drops an index (only the default constraint).
                if (!StringEq(ex.DefaultDefinition, tc.DefaultDefinition))
                {
                    // A column holds at most one default constraint, so the target's named default
                    // is dropped before a new one is added.
                    if (!string.IsNullOrEmpty(tc.DefaultConstraintName))
                        exprsCol.Add("ALTER TABLE " + target + " DROP CONSTRAINT " + Bracket(tc.DefaultConstraintName) + ";");
                    if (!string.IsNullOrEmpty(ex.DefaultDefinition))
                    {
                        // Without a source constraint name, the default gets the name
                        // DF_<table>_<column>, for example DF_Orders_Status. BuildColumnDefinition
                        // falls back to DF_<column> instead.
                        string dfName = !string.IsNullOrEmpty(ex.DefaultConstraintName) ? ex.DefaultConstraintName : "DF_" + s.Name + "_" + ex.Name;
                        exprsCol.Add("ALTER TABLE " + target + " ADD CONSTRAINT " + Bracket(dfName) +
                            " DEFAULT " + ex.DefaultDefinition + " FOR " + Bracket(ex.Name) + ";");
                    }
                }
            }
            // Columns present on target but not on source: drop last
            foreach (var ex in OrderedColumns(t.Columns))
                if (!srcCols.ContainsKey(ex.Name))
                {
                    // A column's default constraint must go before the column can be dropped.
                    if (!string.IsNullOrEmpty(ex.DefaultConstraintName))
                        exprsCol.Add("ALTER TABLE " + target + " DROP CONSTRAINT " + Bracket(ex.DefaultConstraintName) + ";");
                    // Target-only columns are dropped in target ordinal order, after every add and
                    // alter in the same bucket.
                    exprsCol.Add("ALTER TABLE " + target + " DROP COLUMN " + Bracket(ex.Name) + ";");
                }

            // Output bucket assignment.
            exprs.AddRange(exprsCKDrop);
            // Index drops come after the check drops and before any column change. Index adds come
            // after all column changes.
            exprs.AddRange(exprsIXDrop);
            exprs.AddRange(exprsCol);
            exprs.AddRange(exprsIXAdd);
            exprs.AddRange(exprsCKAdd);
            // Foreign key adds come last, once the indexes and checks they may need are in place.
            exprs.AddRange(exprsFKAdd);

            // All alter statements share one header and one batch, closed by a single GO.
            if (exprs.Count > 0)
            {
                sb.AppendLine("/* Alter table " + s.QualifiedName + " */");
                foreach (var e in exprs) sb.AppendLine(e);
                sb.AppendLine("GO");
                sb.AppendLine();
            }

            // ----- EXTENDED PROPERTY (description / comment) CHANGES -----
            // These are scripted as sp_addextendedproperty / sp_updateextendedproperty / sp_dropextendedproperty
            // against the TABLE and its COLUMNS only - never directly on an index.
            if (!_options.IgnoreDescriptions)
            {
                // Description changes are added to the same builder even when no structural change
                // exists. A difference in descriptions alone therefore still produces an alter
                // unit.
                EmitDescriptionChanges(s, t, sb);
            }
        }

        /// <summary>
        /// Emits sp_add / sp_update / sp_drop ExtendedProperty statements for table and column comments where the
        /// definition (MS_Description) differs between source and target. Every source column is considered;
        /// columns that are new on the target get their description added here.
        /// </summary>
        private void EmitDescriptionChanges(TableModel s, TableModel t, StringBuilder sb)
        {
            // Only source columns are visited. A column that exists only on the target never gets
            // a description drop here.
            var stmts = new List<string>();

            // Table-level description
            string lvlTable = "@level0type = N'SCHEMA', @level0name = N'" + Esc(s.Schema) + "', @level1type = N'TABLE', @level1name = N'" + Esc(s.Name) + "'";
            // The old value comes from the target and the new value from the source.
            AddDescriptionStatement(stmts, t.Description, s.Description, lvlTable);

            // Column-level descriptions (source-only + shared columns)
            var tgtColMap = ColumnMap(t.Columns);
            foreach (var sc in s.Columns)
            {
                string oldDesc = null;
                ColumnModel tc;
                // A source column that is new on the target leaves oldDesc null, so a non-empty
                // description produces an add rather than an update.
                if (tgtColMap.TryGetValue(sc.Name, out tc)) oldDesc = tc.Description;

                string levelCol = lvlTable + ", @level2type = N'COLUMN', @level2name = N'" + Esc(sc.Name) + "'";
                AddDescriptionStatement(stmts, oldDesc, sc.Description, levelCol);
            }

            // When no descriptions change, nothing is written, not even the header.
            if (stmts.Count == 0) return;

            sb.AppendLine("/* Description/comment changes for " + s.QualifiedName + " */");
            foreach (var st in stmts) sb.AppendLine(st);
            sb.AppendLine("GO");
            sb.AppendLine();
        }

        /// <summary>Builds the correct sp_add/update/drop ExtendedProperty call for one object level if the description changed.</summary>
        private static void AddDescriptionStatement(List<string> stmts, string oldVal, string newVal, string levelArgs)
        {
            // Values equal under StringEq produce nothing. An empty new value gives a drop, an
            // empty old value gives an add, and anything else gives an update. For example, old
            // null and new "Order id" gives sp_addextendedproperty.
            if (StringEq(oldVal, newVal)) return;
            if (string.IsNullOrEmpty(newVal))
            {
                stmts.Add("EXEC sys.sp_dropextendedproperty @name = N'MS_Description', " + levelArgs + ";");
                return;
            }
            if (string.IsNullOrEmpty(oldVal))
                stmts.Add("EXEC sys.sp_addextendedproperty @name = N'MS_Description', @value = N'" + Esc(newVal) + "', " + levelArgs + ";");
            else
                stmts.Add("EXEC sys.sp_updateextendedproperty @name = N'MS_Description', @value = N'" + Esc(newVal) + "', " + levelArgs + ";");
        }

        #endregion

        #region helpers

        /// <summary>
        /// Builds the text of one column for CREATE TABLE or ALTER TABLE ADD. A computed column
        /// with a definition becomes just "[name] AS expr". A computed column without one falls
        /// through to the regular form.
        /// </summary>
        private string BuildColumnDefinition(ColumnModel c)
        {
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
                return Bracket(c.Name) + " AS " + c.ComputedDefinition;

            var sb = new StringBuilder();
            sb.Append(Bracket(c.Name));
            sb.Append(" ");
            sb.Append(c.DataType);
            sb.Append(CollationClause(c));
            if (c.IsIdentity)
            {
                // Identity seed and increment are written as stored, for example IDENTITY(1,1).
                sb.Append(" IDENTITY(" + c.IdentitySeed + "," + c.IdentityIncrement + ")");
            }
            // NULL or NOT NULL is always stated, so the result does not depend on the server's
            // default nullability settings.
            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
            if (!string.IsNullOrEmpty(c.DefaultDefinition))
            {
                // Defaults are always named, so a later alter can drop them by name. Without a
                // stored name, DF_<column> is used.
                string dfName = !string.IsNullOrEmpty(c.DefaultConstraintName) ? c.DefaultConstraintName : "DF_" + c.Name;
                sb.Append(" CONSTRAINT " + Bracket(dfName) + " DEFAULT " + c.DefaultDefinition);
            }
            return sb.ToString();
        }

        private string CollationClause(ColumnModel c)
        {
            // With IgnoreColumnCollation on, no COLLATE clause is written, so the column takes the
            // target database's default collation.
            if (_options.IgnoreColumnCollation) return string.Empty;
            if (string.IsNullOrEmpty(c.Collation)) return string.Empty;
            return " COLLATE " + c.Collation;
        }

        /// <summary>
        /// A primary key is written as ALTER TABLE ADD CONSTRAINT. Any other index becomes CREATE
        /// [UNIQUE] CLUSTERED/NONCLUSTERED INDEX with optional INCLUDE and WHERE clauses. Both
        /// forms end with WITH options and an ON filegroup clause.
        /// </summary>
        private string BuildCreateIndex(TableModel t, IndexModel ix)
        {
            string target = Bracket(t.Schema) + "." + Bracket(t.Name);
            // The guard looks in sys.indexes for the index name on this table's object id, so a
            // rerun skips an index that already exists.
            string guard = _options.UseGuardedDdl ?
                "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'" + Esc(ix.Name) + "' AND object_id = OBJECT_ID(N'" + Esc(t.Schema) + "." + Esc(t.Name) + "'))\r\n":
                "";

            if (ix.IsPrimaryKey)
            {
                var pkSb = new StringBuilder();
                pkSb.Append(guard);
                pkSb.Append("ALTER TABLE " + target + " ADD CONSTRAINT " + Bracket(ix.Name) + " PRIMARY KEY " +
                    (ix.IsClustered ? "CLUSTERED" : "NONCLUSTERED") + Environment.NewLine);
                pkSb.Append("(" + Environment.NewLine);
                pkSb.Append(IndentedKeyColumns(ix.KeyColumns) + Environment.NewLine);
                pkSb.Append(")" + BuildIndexWith(ix, forConstraint: true) + BuildOnFileGroup(ix) + ";");
                return pkSb.ToString();
            }

            var sb = new StringBuilder();
            sb.Append(guard);
            sb.Append("CREATE ");
            if (ix.IsUnique) sb.Append("UNIQUE ");
            sb.Append(ix.IsClustered ? "CLUSTERED " : "NONCLUSTERED ");
            sb.Append("INDEX " + Bracket(ix.Name) + " ON " + target + Environment.NewLine);
            sb.Append("(" + Environment.NewLine);
            sb.Append(IndentedKeyColumns(ix.KeyColumns) + Environment.NewLine);
            sb.Append(")");
            // INCLUDE is written only when there are included columns. Each one is bracketed.
            if (ix.IncludedColumns.Count > 0)
            {
                sb.Append(Environment.NewLine + "INCLUDE(" + JoinBracketed(ix.IncludedColumns) + ")");
            }
            if (!string.IsNullOrEmpty(ix.FilterDefinition))
            {
                // The filter predicate is written as stored, which makes this a filtered index.
                sb.Append(Environment.NewLine + "WHERE " + ix.FilterDefinition);
            }
            // BuildOnFileGroup also records any non-PRIMARY filegroup for the guard block.
            sb.Append(Environment.NewLine + BuildIndexWith(ix, forConstraint: false) + BuildOnFileGroup(ix) + ";");
            return sb.ToString();
        }

        /// <summary>
        /// Key column entries may end in a sort direction. A trailing ASC or DESC after the last
        /// space is split off so only the name is bracketed. For example, "Order Date DESC" becomes
        /// a tab, [Order Date] DESC, and "Amount" becomes a tab and [Amount].
        /// </summary>
        private static string IndentedKeyColumns(List<string> keyColumns)
        {
            var lines = new List<string>();
            foreach (var col in keyColumns)
            {
                string c = col;
                string dir = "";
                int sp = c.LastIndexOf(' ');
                // sp > 0 means a string that starts with its only space is never split.
                if (sp > 0)
                {
                    string maybeDir = c.Substring(sp + 1).ToUpperInvariant();
                    if (maybeDir == "ASC" || maybeDir == "DESC")
                    {
                        c = c.Substring(0, sp);
                        dir = " " + maybeDir;
                    }
                }
                lines.Add("\t" + Bracket(c) + dir);
            }
            return string.Join("," + Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Builds the WITH (...) option list. Page and row lock options are always stated, and fill
        /// factor appears only when it is positive, for example FILLFACTOR = 90. A value of 0
        /// leaves it out.
        /// </summary>
        private static string BuildIndexWith(IndexModel ix, bool forConstraint)
        {
            var parts = new List<string>();
            // PAD_INDEX & STATISTICS_NORECOMPUTE are always listed explicitly so the target matches source.
            parts.Add("PAD_INDEX = " + OnOff(ix.PadIndex));
            parts.Add("STATISTICS_NORECOMPUTE = " + OnOff(ix.StatisticsNoRecompute));
            // SORT_IN_TEMPDB / DROP_EXISTING / ONLINE apply to index creation, not to constraint-managed indexes.
            if (!forConstraint)
            {
                parts.Add("SORT_IN_TEMPDB = OFF");
                parts.Add("DROP_EXISTING = OFF");
                parts.Add("ONLINE = OFF");
                // Only a unique index can ignore duplicate keys, so the CREATE INDEX form names
                // IGNORE_DUP_KEY only when it is on.
                if (ix.IgnoreDupKey) parts.Add("IGNORE_DUP_KEY = ON");
            }
            else
            {
                // The constraint form always states IGNORE_DUP_KEY.
                parts.Add("IGNORE_DUP_KEY = " + OnOff(ix.IgnoreDupKey));
            }
            parts.Add("ALLOW_ROW_LOCKS = " + OnOff(ix.AllowRowLocks));
            parts.Add("ALLOW_PAGE_LOCKS = " + OnOff(ix.AllowPageLocks));
            if (ix.FillFactor > 0) parts.Add("FILLFACTOR = " + ix.FillFactor);
            return "WITH (" + string.Join(", ", parts.ToArray()) + ")";
        }

        /// <summary>
        /// Index filegroups go through SafeFileGroupClause, so they are recorded for the guard
        /// block.
        /// </summary>
        private string BuildOnFileGroup(IndexModel ix)
        {
            return SafeFileGroupClause(ix.FileGroup);
        }

        private string BuildTableOnFileGroup(TableModel t)
        {
            // Table filegroups go through the same clause and recording path.
            return SafeFileGroupClause(t.FileGroup);
        }

        /// <summary>
        /// Emits " ON [fg]" but first records the filegroup so a guard block can
        /// warn about it on the target. If the script omits referenced filegroups
        /// that do not exist on the target, object creation will fail with
        /// 'filegroup does not exist' - this closes that gap.
        /// </summary>
        private string SafeFileGroupClause(string filegroup)
        {
            // An empty filegroup is treated as PRIMARY. PRIMARY is never recorded, whatever its
            // case. Every other name is recorded while the set exists, and the clause " ON [name]"
            // is returned.
            string fg = string.IsNullOrEmpty(filegroup) ? "PRIMARY" : filegroup;
            if (!string.Equals(fg, "PRIMARY", StringComparison.OrdinalIgnoreCase) && _referencedFileGroups != null)
                _referencedFileGroups[fg] = true;
            return " ON " + Bracket(fg);
        }

        private string BuildFileGroupGuards()
        {
            // No guard block is built when no generation has run yet or when no non-PRIMARY
            // filegroup was referenced.
            if (_referencedFileGroups == null || _referencedFileGroups.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine("/* ---- Filegroup safety: create any referenced filegroup that is missing on the target ---- */");
            sb.AppendLine("/* (Data files are NOT added automatically - a DBA should place files; PRIMARY is used if left empty.) */");
            // Each recorded filegroup gets its own IF NOT EXISTS block and GO. The block only
            // prints a warning. The ALTER DATABASE ADD FILEGROUP inside it stays commented out.
            foreach (string fg in _referencedFileGroups.Keys)
            {
                // The name inside the N'...' literal has its quotes doubled in the same way Esc
                // does it.
                sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.filegroups WHERE name = N'" + fg.Replace("'", "''") + "')");
                sb.AppendLine("BEGIN");
                sb.AppendLine("    PRINT 'WARNING: filegroup [" + Esc(fg) + "] does not exist on the target. Objects mapped to it will be created but you must add it (ALTER DATABASE ... ADD FILEGROUP) and its files, or move them to PRIMARY.';");
                sb.AppendLine("    /* To auto-create it (no data file), uncomment: */");
                sb.AppendLine("    /* ALTER DATABASE CURRENT ADD FILEGROUP [" + fg + "]; */");
                sb.AppendLine("END");
                sb.AppendLine("GO");
            }
            return sb.ToString();
        }

        private static string OnOff(bool b) { return b ? "ON" : "OFF"; }

        /// <summary>
        /// Primary keys are removed with ALTER TABLE DROP CONSTRAINT. Every other index is removed
        /// with DROP INDEX ... ON.
        /// </summary>
        private string BuildDropIndex(TableModel t, IndexModel ix)
        {
            string target = Bracket(t.Schema) + "." + Bracket(t.Name);
            if (ix.IsPrimaryKey || (ix.IsUnique && ix.IsPrimaryKey))
                return "ALTER TABLE " + target + " DROP CONSTRAINT " + Bracket(ix.Name) + ";";
            return "DROP INDEX " + Bracket(ix.Name) + " ON " + target + ";";
        }

        /// <summary>
        /// Builds a WITH CHECK foreign key add, naming the referencing columns and the referenced
        /// schema, table and columns, all bracketed.
        /// </summary>
        private string BuildAddForeignKey(TableModel t, ForeignKeyModel fk)
        {
            string target = Bracket(t.Schema) + "." + Bracket(t.Name);
            var sb = new StringBuilder();
            sb.Append("ALTER TABLE " + target + " WITH CHECK ADD CONSTRAINT " + Bracket(fk.Name) +
                " FOREIGN KEY (" + JoinBracketed(fk.Columns) + ") REFERENCES " +
                Bracket(fk.ReferencedSchema) + "." + Bracket(fk.ReferencedTable) + " (" +
                JoinBracketed(fk.ReferencedColumns) + ")");
            // Actions are stored with underscores, so "SET_NULL" is written as ON DELETE SET NULL.
            // NO_ACTION and empty values leave the clause out, which is the server default.
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION")
                sb.Append(" ON DELETE " + fk.OnDelete.Replace("_", " "));
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "NO_ACTION")
                sb.Append(" ON UPDATE " + fk.OnUpdate.Replace("_", " "));
            sb.Append(";");
            return sb.ToString();
        }

        /// <summary>
        /// Both definitions are normalised and then compared case-insensitively. A null definition
        /// normalises to empty, so two null definitions count as equal.
        /// </summary>
        private bool DefinitionDiffers(ModuleModel a, ModuleModel b)
        {
            string da = NormalizeDefinition(a.Definition);
            string db = NormalizeDefinition(b.Definition);
            return !string.Equals(da, db, StringComparison.OrdinalIgnoreCase);
        }

        private string NormalizeDefinition(string def)
        {
            if (def == null) return string.Empty;
            string d = def;
            if (_options.IgnoreCommentsInDefinitions)
            {
                // Block comments are removed non-greedily across line breaks and replaced by a
                // space, so tokens on either side stay separate.
                d = System.Text.RegularExpressions.Regex.Replace(d, @"/\*.*?\*/", " ", System.Text.RegularExpressions.RegexOptions.Singleline);
                // Line comments are removed up to the end of the line.
                d = System.Text.RegularExpressions.Regex.Replace(d, @"--[^\n]*", " ");
            }
            if (_options.IgnoreWhitespaceInDefinitions)
                d = System.Text.RegularExpressions.Regex.Replace(d, @"\s+", " ").Trim();
            else
                d = d.Trim();
            return d;
        }

        /// <summary>Emits a guarded drop of the module, to be followed by the new CREATE definition.</summary>
        private string BuildDropModuleIfExists(ModuleModel m)
        {
            // Maps the module kind to its DROP keyword. Any kind without a case here uses VIEW.
            string kw;
            switch (m.Kind)
            {
                case DbObjectKind.View: kw = "VIEW"; break;
                case DbObjectKind.StoredProcedure: kw = "PROCEDURE"; break;
                case DbObjectKind.Function: kw = "FUNCTION"; break;
                case DbObjectKind.Trigger: kw = "TRIGGER"; break;
                default: kw = "VIEW"; break;
            }
            // OBJECT_ID is given the schema-qualified name as a plain literal. The DROP runs only
            // when it finds an object.
            return "IF OBJECT_ID('" + Esc(m.Schema) + "." + Esc(m.Name) + "') IS NOT NULL DROP " + kw + " " +
                   Bracket(m.Schema) + "." + Bracket(m.Name) + ";";
        }

        /// <summary>
        /// Optional clauses are left out when empty, so the server defaults apply. CYCLE or NO
        /// CYCLE is always stated.
        /// </summary>
        private string BuildCreateSequence(SequenceModel s)
        {
            var sb = new StringBuilder();
            sb.Append("CREATE SEQUENCE " + Bracket(s.Schema) + "." + Bracket(s.Name));
            // The data type is written only in CREATE, because ALTER SEQUENCE has no clause for
            // it.
            if (!string.IsNullOrEmpty(s.DataType)) sb.Append(" AS " + s.DataType);
            if (!string.IsNullOrEmpty(s.StartValue)) sb.Append(" START WITH " + s.StartValue);
            if (!string.IsNullOrEmpty(s.Increment)) sb.Append(" INCREMENT BY " + s.Increment);
            if (!string.IsNullOrEmpty(s.MinValue)) sb.Append(" MINVALUE " + s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue)) sb.Append(" MAXVALUE " + s.MaxValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        private string BuildAlterSequence(SequenceModel s)
        {
            var sb = new StringBuilder();
            sb.Append("ALTER SEQUENCE " + Bracket(s.Schema) + "." + Bracket(s.Name));
            // No RESTART: the target keeps its current value, so new keys do not collide with
            // existing rows.

            if (!string.IsNullOrEmpty(s.Increment)) sb.Append(" INCREMENT BY " + s.Increment);
            // Bounds are restated only when the model holds a value. An empty bound leaves the
            // target's bound as it is.
            if (!string.IsNullOrEmpty(s.MinValue)) sb.Append(" MINVALUE " + s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue)) sb.Append(" MAXVALUE " + s.MaxValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        private static string SequenceSignature(SequenceModel s)
        {
            // Joins every compared field into one string, for example
            // "bigint|start:1|inc:1|min:|max:|cycle:False". Any field that differs as text, case
            // included, makes the signatures differ.
            return s.DataType + "|start:" + s.StartValue + "|inc:" + s.Increment + "|min:" + s.MinValue + "|max:" + s.MaxValue + "|cycle:" + s.IsCycling;
        }

        private static IEnumerable<ColumnModel> OrderedColumns(List<ColumnModel> cols)
        {
            // The caller's list is copied so the sort does not reorder the model. List.Sort is
            // unstable, so columns with equal ordinals have no fixed order.
            var list = new List<ColumnModel>(cols);
            list.Sort((a, b) => a.OrdinalPosition.CompareTo(b.OrdinalPosition));
            return list;
        }

        private static Dictionary<string, ColumnModel> ColumnMap(List<ColumnModel> cols)
        {
            var m = new Dictionary<string, ColumnModel>(StringComparer.OrdinalIgnoreCase);
            // Indexed by column name, ignoring case. With duplicate names, the last column wins.
            foreach (var c in cols) m[c.Name] = c;
            return m;
        }

        private static Dictionary<string, T> NamedMap<T>(List<T> items, Func<T, string> nameOf)
        {
            var m = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in items)
            {
                string n = nameOf(it);
                // Items with a null name are left out. With duplicate names, the last item wins.
                if (n != null) m[n] = it;
            }
            return m;
        }

        private static IndexModel FindPrimaryKey(TableModel t)
        {
            // Returns the first index flagged IsPrimaryKey, in list order.
            foreach (var ix in t.Indexes) if (ix.IsPrimaryKey) return ix;
            return null;
        }

        private static bool ColumnTypeOrNullabilityChanged(ColumnModel s, ColumnModel t)
        {
            // Data types are compared as text, ignoring case, and nullability as a flag. Identity,
            // default and collation are not part of this check.
            return !StringEq(s.DataType, t.DataType) || s.IsNullable != t.IsNullable;
        }

        private string IndexSig(IndexModel i)
        {
            // Kind is written as PK, UQ or IX, and clustering as C or NC. Key columns are compared
            // with ordinal ==, so "Id ASC" and "id ASC" give different signatures.
            string sig = ((i.IsPrimaryKey ? "PK" : (i.IsUnique ? "UQ" : "IX")) + "|" + (i.IsClustered ? "C" : "NC")) + "|" +
                         string.Join(",", i.KeyColumns.ToArray()) + "|INC:" +
                         string.Join(",", i.IncludedColumns.ToArray()) + "|F:" + (i.FilterDefinition ?? "");
            if (!_options.IgnoreFillFactorAndStorage)
            {
                // Unless IgnoreFillFactorAndStorage is on, lock and key options, fill factor and
                // filegroup are added, with an empty filegroup treated as PRIMARY. For example, a
                // change from fill factor 0 to 90 then makes the signatures differ.
                sig += "|OPT:" + (i.PadIndex ? "1" : "0") + (i.StatisticsNoRecompute ? "1" : "0") + (i.IgnoreDupKey ? "1" : "0") + (i.AllowRowLocks ? "1" : "0") + (i.AllowPageLocks ? "1" : "0") + "|FF:" + i.FillFactor + "|FG:" + (string.IsNullOrEmpty(i.FileGroup) ? "PRIMARY" : i.FileGroup);
            }
            return sig;
        }

        /// <summary>
        /// Joins source-comparison key columns as a standard index definition, cleaning up source
        /// "Name ASC" into "[Name] ASC".
        /// </summary>
        private static string JoinKeyColumns(List<string> keyColumns)
        {
            // Splits off a trailing ASC or DESC like IndentedKeyColumns, but returns the columns
            // on one line separated by ", ". For example, "Id ASC" becomes [Id] ASC.
            var items = new List<string>();
            foreach (var col in keyColumns)
            {
                string c = col;
                string dir = "";
                int sp = c.LastIndexOf(' ');
                if (sp > 0)
                {
                    string maybeDir = c.Substring(sp + 1).ToUpperInvariant();
                    if (maybeDir == "ASC" || maybeDir == "DESC")
                    {
                        c = c.Substring(0, sp);
                        dir = " " + maybeDir;
                    }
                }
                items.Add(Bracket(c) + dir);
            }
            return string.Join(", ", items.ToArray());
        }

        private static string JoinBracketed(List<string> cols)
        {
            var items = new List<string>();
            // Every name is bracketed, with no direction handling. This serves included columns
            // and foreign key column lists.
            foreach (var c in cols) items.Add(Bracket(c));
            return string.Join(", ", items.ToArray());
        }

        private static bool StringEq(string a, string b)
        {
            // Treats null as empty and compares ordinally, ignoring case, so null and "" are
            // equal.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private static string Bracket(string identifier)
        {
            if (identifier == null) return "[]";
            // Doubles each closing bracket so the name stays one identifier. For example, a]b
            // becomes [a]]b]. A null name gives [].
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Used only for banner text, where a null database name prints as nothing.
        /// </summary>
        private static string Safe(string s) { return s ?? ""; }

        #endregion
    }
}
