using System;
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Dependency ordering for the combined update script.
    ///
    /// Order rules:
    ///   1. Objects that exist only in the target are dropped FIRST, dependents before
    ///      their referents: triggers, views, procedures, functions, synonyms,
    ///      materialized views, packages, then tables in reverse FK order, then
    ///      user-defined types, database-level objects, sequences and principals.
    ///   2. Everything else is then created or altered: principals, database-level
    ///      objects, user-defined types and sequences first, then tables ordered
    ///      topologically by foreign-key dependencies (parents before children), then
    ///      views, functions, procedures, triggers, materialized views, packages and
    ///      synonyms.
    ///   3. Any unit not placed by the rules above is appended in its original order.
    /// </summary>
    public static class DependencyOrderer
    {
        public static List<ScriptUnit> Order(List<ScriptUnit> units, SchemaModel source, SchemaModel target)
        {
            var dropFirst = new List<ScriptUnit>();
            var createLater = new List<ScriptUnit>();
            foreach (var u in units)
            {
                switch (u.Status)
                {
                    // Only target-only units are dropped. OnlyInSource, Different and Identical
                    // units all go to the create/alter pass.
                    case DiffStatus.OnlyInTarget:
                        dropFirst.Add(u);
                        break;
                    default:
                        createLater.Add(u);
                        break;
                }
            }

            var ordered = new List<ScriptUnit>();

            // ---- 1. drop target-only things first, dependents before referents ----
            AddByKind(ordered, dropFirst, DbObjectKind.Trigger);
            AddByKind(ordered, dropFirst, DbObjectKind.View);
            AddByKind(ordered, dropFirst, DbObjectKind.StoredProcedure);
            AddByKind(ordered, dropFirst, DbObjectKind.Function);
            AddByKind(ordered, dropFirst, DbObjectKind.Synonym);
            AddByKind(ordered, dropFirst, DbObjectKind.MaterializedView);
            AddByKind(ordered, dropFirst, DbObjectKind.Package);
            // Drops are ordered from the target model, because the tables exist only there.
            AddTablesTopo(ordered, dropFirst, target, reverse: true);
            AddByKind(ordered, dropFirst, DbObjectKind.UserDefinedType);
            AddByKind(ordered, dropFirst, DbObjectKind.DbLevelObject);
            AddByKind(ordered, dropFirst, DbObjectKind.Sequence);
            AddByKind(ordered, dropFirst, DbObjectKind.Principal);

            // ---- 2. create/alter things, with tables in topological order ----
            AddByKind(ordered, createLater, DbObjectKind.Principal);
            AddByKind(ordered, createLater, DbObjectKind.DbLevelObject);
            AddByKind(ordered, createLater, DbObjectKind.UserDefinedType);
            AddByKind(ordered, createLater, DbObjectKind.Sequence);
            // Creates are ordered from the source model, whose foreign keys the new script builds.
            AddTablesTopo(ordered, createLater, source, reverse: false);
            AddByKind(ordered, createLater, DbObjectKind.View);
            AddByKind(ordered, createLater, DbObjectKind.Function);
            AddByKind(ordered, createLater, DbObjectKind.StoredProcedure);
            AddByKind(ordered, createLater, DbObjectKind.Trigger);
            AddByKind(ordered, createLater, DbObjectKind.MaterializedView);
            AddByKind(ordered, createLater, DbObjectKind.Package);
            AddByKind(ordered, createLater, DbObjectKind.Synonym);

            // ---- Catch-all: anything that hasn’t been put yet (defensive fallback) ----
            foreach (var u in units)
            {
                // Contains is a linear scan, so this pass is quadratic in the number of units. It
                // also re-adds a table whose name duplicated another in the topo pass.
                if (!ordered.Contains(u)) ordered.Add(u);
            }

            return ordered;
        }

        private static void AddByKind(List<ScriptUnit> ordered, List<ScriptUnit> pool, DbObjectKind kind)
        {
            var bucket = new List<ScriptUnit>();
            foreach (var u in pool) if (u.Kind == kind) bucket.Add(u);
            // Within a kind keep things in alpha order for a stable preview.
            bucket.Sort(CompareByName);
            ordered.AddRange(bucket);
        }

        /// <summary>
        /// Orders tables by foreign-key dependency. Build = parents-first (Kahn style).
        /// Drop = children-first (exact inverse). Ties broken alphabetically so the
        /// output is deterministic across runs and diff-friendly for review.
        /// </summary>
        private static void AddTablesTopo(List<ScriptUnit> ordered, List<ScriptUnit> pool, SchemaModel model, bool reverse)
        {
            // name (case-insensitive) -> unit
            var tables = new Dictionary<string, ScriptUnit>(StringComparer.OrdinalIgnoreCase);
            // A duplicate name, case aside, overwrites the earlier unit here. The catch-all in
            // Order later appends the dropped one.
            foreach (var u in pool) if (u.Kind == DbObjectKind.Table) tables[u.Name] = u;
            if (tables.Count == 0) return;

            // Adjacency: table -> tables it depends on (via FK). Self-references are ignored.
            var deps = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in tables.Keys) deps[key] = new List<string>();
            foreach (string key in tables.Keys)
            {
                // model.Tables is looked up by the lower-cased name, so its keys must be stored
                // lower-case.
                string lk = key.ToLowerInvariant();
                // A table absent from the model gets no dependencies and is placed as a root.
                if (model == null || !model.Tables.ContainsKey(lk)) continue;
                TableModel t = model.Tables[lk];
                foreach (var fk in t.ForeignKeys)
                {
                    // Example: ReferencedSchema "dbo" and ReferencedTable "Customers" give
                    // "dbo.Customers". This must match the unit name form, or the FK is ignored.
                    string referencedSchema = string.IsNullOrEmpty(fk.ReferencedSchema) ? "" : fk.ReferencedSchema + ".";
                    string referenced = referencedSchema + fk.ReferencedTable;
                    // Without this skip a self-referencing table would wait on itself and never be
                    // emitted by the normal pass.
                    if (string.Equals(referenced, key, StringComparison.OrdinalIgnoreCase)) continue;
                    // An FK to a table outside this pool adds no ordering constraint.
                    if (!tables.ContainsKey(referenced)) continue;
                    deps[key].Add(referenced);
                }
            }

            // Kahn (parents-first).
            var sortedNames = new List<string>(tables.Keys);
            sortedNames.Sort(StringComparer.OrdinalIgnoreCase);

            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var orderedNames = new List<string>();
            // Each pass emits at least one table or the fallback emits all the rest, so the loop
            // ends within n passes. The n²+1 cap is only a backstop.
            int safety = sortedNames.Count * sortedNames.Count + 1;
            while (orderedNames.Count < sortedNames.Count && safety-- > 0)
            {
                bool progressed = false;
                // emitted is updated during the pass, so a child sorted after its parent is placed
                // in the same pass. Example: [A, B] with B→A both go in pass one.
                foreach (string name in sortedNames)
                {
                    if (emitted.Contains(name)) continue;
                    var d = deps[name];
                    bool allEmitted = true;
                    foreach (string r in d)
                    {
                        if (!emitted.Contains(r)) { allEmitted = false; break; }
                    }
                    if (!allEmitted) continue;
                    emitted.Add(name);
                    orderedNames.Add(name);
                    progressed = true;
                }
                // The fallback also emits tables that merely depend on the cycle, in name order,
                // ignoring their remaining FK order.
                if (!progressed)
                {
                    // A mutually-referential cluster with no external ordering constraint.
                    // Emit the leftovers in alpha order so the script still looks
                    // deterministic.
                    foreach (string name in sortedNames)
                    {
                        if (emitted.Contains(name)) continue;
                        emitted.Add(name);
                        orderedNames.Add(name);
                    }
                }
            }

            // Reversing also flips the tie-break, so drops without FK constraints come out in
            // reverse name order.
            if (reverse) orderedNames.Reverse();

            foreach (string name in orderedNames) ordered.Add(tables[name]);
        }

        private static int CompareByName(ScriptUnit a, ScriptUnit b)
        {
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
