/*
 * Builds Oracle DDL that turns a target schema model into a copy of a source model, either for one
 * object (Render) or as a whole synchronisation script (Generate). Generate writes the header from
 * BuildHeader and then asks GenerateUnits for a list of script units. That list holds drop units
 * for target-only objects, create or alter units for tables, sequences and synonyms, and CREATE OR
 * REPLACE units for views and PL/SQL modules; each is filtered by the options' exclusion check,
 * and DependencyOrderer then reorders the list. The ComparisonOptions held in _options decide
 * whether drops are written and whether DROP and CREATE TABLE statements are wrapped in
 * exception-catching PL/SQL blocks. They also decide how module definitions are normalised before
 * comparison. Identifiers are double-quoted through QName and Quote, and text placed inside SQL
 * string literals has its single quotes doubled.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Generates the SYNCHRONISATION script that transforms the target Oracle schema into a
    /// replica of the source, using Oracle DDL syntax:
    ///   * views and PL/SQL modules are created with CREATE OR REPLACE
    ///   * tables: CREATE/ALTER TABLE ... ADD/MODIFY/DROP COLUMN; missing FK constraints added;
    ///     differing indexes work as DROP INDEX then CREATE INDEX
    ///   * sequences: CREATE / ALTER / DROP SEQUENCE (an alter keeps the target's current value)


    ///   * synonyms: CREATE OR REPLACE SYNONYM ... FOR ...
    ///   * packages: compared as one object and re-created as a whole when they differ
    /// Missing objects in the target are added; extra objects in the target are dropped.
    /// LIMITATION: privilege sync and tablespace/storage clauses are not generated - review the output.
    /// </summary>
    public class OracleScriptGenerator : IObjectSqlRenderer
    {
        // -------- Single-object SQL (view compare / history panel) --------

        public string Render(DbObjectKind kind, SchemaModel model, string qualifiedName)
        {
            // The name is lowercased before every dictionary lookup, and a null name becomes an
            // empty key; an unknown name or an unlisted kind yields an empty string rather than an
            // error.
            string key = (qualifiedName ?? "").ToLowerInvariant();
            switch (kind)
            {
                case DbObjectKind.Table:
                    // Tables are rebuilt with BuildCreateTable and passed through
                    // ObjectTextRenderer.StripLeadingComments, so this is the CREATE TABLE text
                    // the full script uses for a missing table, without the GuardBlock wrapping
                    // added there.
                    return model.Tables.ContainsKey(key) ? ObjectTextRenderer.StripLeadingComments(BuildCreateTable(model.Tables[key])) : "";
                case DbObjectKind.View:
                    // Views and the other module-like kinds below go through
                    // ObjectTextRenderer.ModuleDefinition with the matching dictionary, so their
                    // text is decided there and not by BuildModuleSql.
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
                    // Sequences get the same CREATE SEQUENCE text a missing sequence gets in the
                    // script, never the ALTER form.
                    return model.Sequences.ContainsKey(key) ? ObjectTextRenderer.StripLeadingComments(BuildCreateSequence(model.Sequences[key])) : "";
                case DbObjectKind.Synonym:
                    if (!model.Synonyms.ContainsKey(key)) return "";
                    SynonymModel syn = model.Synonyms[key];
                    // A synonym has no stored definition, so its statement is assembled here;
                    // BaseObject is appended unquoted, exactly as stored.
                    return "CREATE OR REPLACE SYNONYM " + QName(syn.Schema, syn.Name) + " FOR " + syn.BaseObject + ";";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Options consulted throughout: exclusions, drop inclusion, guarded DDL and definition
        /// normalisation. Set once in the constructor and never reassigned.
        /// </summary>
        private readonly ComparisonOptions _options;

        public OracleScriptGenerator(ComparisonOptions options)
        {
            // A null argument falls back to a default ComparisonOptions, so no method here has to
            // check _options for null.
            _options = options ?? new ComparisonOptions();
        }

        /// <summary>
        /// Writes the header, then each unit's SQL in the order GenerateUnits returns it, each
        /// trimmed at the end and followed by one blank line.
        /// </summary>
        public string Generate(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(BuildHeader(source, target));

            List<ScriptUnit> units = GenerateUnits(source, target, result);
            bool anyWork = false;
            foreach (ScriptUnit unit in units)
            {
                // Drop units are always built by GenerateUnits and are filtered only here, so a
                // caller using GenerateUnits directly receives them unfiltered.
                if (unit.Status == DiffStatus.OnlyInTarget && !_options.IncludeDropsForTargetOnlyObjects) continue;
                sb.AppendLine(unit.Sql.TrimEnd());
                sb.AppendLine();
                anyWork = true;
            }
            // anyWork stays false when no units were produced or all were filtered out; the script
            // then holds only the header and this note.
            if (!anyWork) sb.AppendLine("-- No schema changes required.");
            return sb.ToString();
        }

        /// <summary>
        /// Header lines are SQL comments except ALTER SESSION, which sets the default schema for
        /// the statements that follow.
        /// </summary>
        public string BuildHeader(SchemaModel source, SchemaModel target)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("-- Schema synchronisation script (Oracle)");
            sb.AppendLine("-- Direction : make target match source");
            // Safe turns CR and LF into spaces, so a database name containing line breaks cannot
            // end the comment line and leave the rest as executable text.
            sb.AppendLine("-- Source    : " + Safe(source.DatabaseName));
            sb.AppendLine("-- Target    : " + Safe(target.DatabaseName));
            // The timestamp is UTC, so two runs of the same comparison differ in this line even
            // when nothing else changes.
            sb.AppendLine("-- Generated : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("-- Review every statement before running it against a live database.");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine();
            if (!string.IsNullOrEmpty(target.DatabaseName))
            {
                // The schema name is quoted, so its case must match the target exactly; when
                // DatabaseName is null or empty no session statement is written.
                sb.AppendLine("ALTER SESSION SET CURRENT_SCHEMA = " + Quote(target.DatabaseName) + ";");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds one ScriptUnit per object to change, tagged with kind, qualified name and
        /// DiffStatus. Units are added as drops, tables, sequences, synonyms, views, functions,
        /// procedures, triggers, materialized views, then packages; the order finally returned is
        /// whatever DependencyOrderer.Order makes of that list.
        /// </summary>
        public List<ScriptUnit> GenerateUnits(SchemaModel source, SchemaModel target, ComparisonResult result)
        {
            List<ScriptUnit> units = new List<ScriptUnit>();

            AddDropUnits(source, target, units);

            foreach (KeyValuePair<string, TableModel> kvp in source.Tables)
            {
                TableModel st = kvp.Value;
                if (_options.IsExcluded(st.Schema, st.QualifiedName)) continue;
                // A missing table is created inside GuardBlock with -955 as the tolerated code.
                // BuildComments output is appended after the block, so the COMMENT ON statements
                // still run when the guarded create hit that code.
                if (!target.Tables.ContainsKey(kvp.Key))
                    units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.OnlyInSource, GuardBlock(BuildCreateTable(st), "-955") + BuildComments(st)));
                else
                {
                    string alter = BuildAlterTable(st, target.Tables[kvp.Key]);
                    // An empty ALTER result means the two tables match, and no unit is added.
                    if (alter.Trim().Length > 0) units.Add(new ScriptUnit(DbObjectKind.Table, st.QualifiedName, DiffStatus.Different, alter));
                }
            }

            foreach (KeyValuePair<string, SequenceModel> kvp in source.Sequences)
            {
                SequenceModel seq = kvp.Value;
                if (_options.IsExcluded(seq.Schema, seq.QualifiedName)) continue;
                // Sequences are compared by SequenceSignature, an exact string compare that covers
                // StartValue and DataType as well as the clauses the ALTER restates.
                if (!target.Sequences.ContainsKey(kvp.Key))
                    units.Add(new ScriptUnit(DbObjectKind.Sequence, seq.QualifiedName, DiffStatus.OnlyInSource, BuildCreateSequence(seq)));
                else if (SequenceSignature(seq) != SequenceSignature(target.Sequences[kvp.Key]))
                {
                    StringBuilder sb = new StringBuilder();
                    // ALTER keeps the target's current value; drop + re-create would restart it at the
                    // source's value, below keys already used on the target.
                    sb.AppendLine("-- Alter sequence " + seq.QualifiedName);
                    sb.Append("ALTER SEQUENCE " + QName(seq.Schema, seq.Name));
                    // Optional clauses are written only when the source value is non-empty; CYCLE
                    // or NOCYCLE is always appended, so the statement never ends with just the
                    // sequence name.
                    if (!string.IsNullOrEmpty(seq.Increment)) sb.Append(" INCREMENT BY " + seq.Increment);
                    if (!string.IsNullOrEmpty(seq.MinValue)) sb.Append(" MINVALUE " + seq.MinValue);
                    if (!string.IsNullOrEmpty(seq.MaxValue)) sb.Append(" MAXVALUE " + seq.MaxValue);
                    sb.AppendLine(seq.IsCycling ? " CYCLE;" : " NOCYCLE;");

                    units.Add(new ScriptUnit(DbObjectKind.Sequence, seq.QualifiedName, DiffStatus.Different, sb.ToString()));
                }
            }

            foreach (KeyValuePair<string, SynonymModel> kvp in source.Synonyms)
            {
                SynonymModel syn = kvp.Value;
                if (_options.IsExcluded(syn.Schema, syn.QualifiedName)) continue;
                bool exists = target.Synonyms.ContainsKey(kvp.Key);
                // Synonyms are compared only by BaseObject, ignoring case; differs can be true
                // only when the synonym exists on both sides.
                bool differs = exists && !StringEq(target.Synonyms[kvp.Key].BaseObject, syn.BaseObject);
                if (!exists || differs)
                {
                    // CREATE OR REPLACE serves both the new and the changed case, so no drop
                    // precedes it; the CRLF keeps the header comment on its own line.
                    string sql = "-- " + (differs ? "Replace" : "Create") + " synonym " + syn.QualifiedName + "\r\nCREATE OR REPLACE SYNONYM " + QName(syn.Schema, syn.Name) + " FOR " + syn.BaseObject + ";";
                    units.Add(new ScriptUnit(DbObjectKind.Synonym, syn.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, sql));
                }
            }

            // The bool selects the PL/SQL path in BuildModuleSql: views and materialized views are
            // plain SQL, while functions, procedures and triggers get a terminating slash.
            AddModuleUnits(source.Views, target.Views, units, false);
            AddModuleUnits(source.Functions, target.Functions, units, true);
            AddModuleUnits(source.Procedures, target.Procedures, units, true);
            AddModuleUnits(source.Triggers, target.Triggers, units, true);
            AddModuleUnits(source.MaterializedViews, target.MaterializedViews, units, false);
            // Packages have their own loop because their definition is written unchanged rather
            // than through BuildModuleSql.
            AddPackageUnits(source.Packages, target.Packages, units);

            return DependencyOrderer.Order(units, source, target);
        }

        // -------- Comments / table creation / ALTER --------

        private string BuildComments(TableModel t)
        {
            // Each COMMENT ON statement is preceded by a line break instead of followed by one, so
            // the text can be appended straight after the create output; with no descriptions the
            // result is an empty string.
            StringBuilder sb = new StringBuilder();
            string qn = QName(t.Schema, t.Name);
            // Single quotes are doubled for the SQL literal, e.g. O'Brien's table becomes
            // 'O''Brien''s table'.
            if (!string.IsNullOrEmpty(t.Description)) { sb.AppendLine(); sb.Append("COMMENT ON TABLE " + qn + " IS '" + t.Description.Replace("'", "''") + "';"); }
            foreach (ColumnModel c in t.Columns)
                if (!string.IsNullOrEmpty(c.Description)) { sb.AppendLine(); sb.Append("COMMENT ON COLUMN " + qn + "." + Quote(c.Name) + " IS '" + c.Description.Replace("'", "''") + "';"); }
            return sb.ToString();
        }

        // -------- Idempotent statement guarding --------
        // Oracle has no CREATE OR REPLACE for tables and no IF EXISTS for drops, so re-running the
        // script would abort on objects that already exist or are already gone. When UseGuardedDdl
        // is on, such a statement is wrapped in a BEGIN...EXCEPTION block that swallows only the
        // given error codes.
        private string Guard(string ddl, string ignoreCodes)
        {
            // With guarding off the DDL is returned untouched, semicolon included.
            if (!_options.UseGuardedDdl) return ddl;
            string stmt = ddl.TrimEnd();
            // The trailing semicolon is cut because EXECUTE IMMEDIATE takes the statement without
            // it, and quotes are doubled for the literal. Example: DROP VIEW "V"; with code -942
            // becomes BEGIN EXECUTE IMMEDIATE 'DROP VIEW "V"'; EXCEPTION WHEN OTHERS THEN IF
            // SQLCODE NOT IN (-942) THEN RAISE; END IF; END; followed by a / line.
            if (stmt.EndsWith(";")) stmt = stmt.Substring(0, stmt.Length - 1);
            return "BEGIN\r\n  EXECUTE IMMEDIATE '" + stmt.Replace("'", "''") + "';\r\nEXCEPTION WHEN OTHERS THEN\r\n  IF SQLCODE NOT IN (" + ignoreCodes + ") THEN RAISE; END IF;\r\nEND;\r\n/";
        }

        // Runs each ";"-terminated statement with its own EXECUTE IMMEDIATE inside one block, so
        // an ignored error on the first statement skips the rest. Leading "--" lines stay outside.
        private string GuardBlock(string ddl, string ignoreCodes)
        {
            // Same switch as Guard: unguarded DDL is returned exactly as given.
            if (!_options.UseGuardedDdl) return ddl;
            StringBuilder head = new StringBuilder(), body = new StringBuilder(), stmt = new StringBuilder();
            // Lines are normalised to LF first so CRLF and LF input split alike; stmt collects the
            // lines of the statement in progress.
            foreach (string line in ddl.Replace("\r\n", "\n").Split('\n'))
            {
                // Blank lines are dropped and '--' lines moved to the head only while no statement
                // is open; inside an open statement both are kept as part of its text.
                if (stmt.Length == 0 && line.Trim().Length == 0) continue;
                if (stmt.Length == 0 && line.TrimStart().StartsWith("--")) { head.AppendLine(line); continue; }
                if (stmt.Length > 0) stmt.Append("\r\n");
                stmt.Append(line);
                // A line ending in ';' closes the statement: the text is trimmed, its last
                // character (the semicolon) cut, quotes doubled, and stmt reset. For a table,
                // CREATE TABLE through ');' becomes one EXECUTE IMMEDIATE, then each index and
                // ALTER TABLE line becomes its own.
                if (line.TrimEnd().EndsWith(";")) { string s = stmt.ToString().Trim(); body.Append("  EXECUTE IMMEDIATE '" + s.Substring(0, s.Length - 1).Replace("'", "''") + "';\r\n"); stmt.Length = 0; }
            }
            // Text left without a closing ';' is still executed as it stands, with no semicolon to
            // strip.
            if (stmt.ToString().Trim().Length > 0) body.Append("  EXECUTE IMMEDIATE '" + stmt.ToString().Trim().Replace("'", "''") + "';\r\n");
            // All statements share one handler, so head comments sit before BEGIN and the
            // tolerated codes apply to every statement in the block.
            return head.ToString() + "BEGIN\r\n" + body.ToString() + "EXCEPTION WHEN OTHERS THEN\r\n  IF SQLCODE NOT IN (" + ignoreCodes + ") THEN RAISE; END IF;\r\nEND;\r\n/";
        }

        /// <summary>
        /// Emits CREATE TABLE with columns in OrdinalPosition order and the primary key inline,
        /// then separate statements for other indexes, checks and foreign keys, each ending in ';'
        /// so GuardBlock can split them.
        /// </summary>
        private string BuildCreateTable(TableModel t)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create table " + t.QualifiedName);
            sb.AppendLine("CREATE TABLE " + QName(t.Schema, t.Name) + " (");
            List<string> defs = new List<string>();
            foreach (ColumnModel c in SortColumns(t.Columns)) defs.Add("  " + BuildColumnDefinition(c));
            IndexModel pk = FindPrimaryKey(t);
            // The first index marked IsPrimaryKey becomes the key; an empty name leaves the
            // constraint unnamed so Oracle generates one. Key entries may carry ASC or DESC, which
            // JoinKeyColumns handles.
            if (pk != null) { string cn = string.IsNullOrEmpty(pk.Name) ? null : pk.Name; defs.Add("  " + (cn != null ? "CONSTRAINT " + Quote(cn) + " " : "") + "PRIMARY KEY (" + JoinKeyColumns(pk.KeyColumns) + ")"); }
            // Joining with comma plus CRLF leaves no comma after the last definition.
            sb.AppendLine(string.Join(",\r\n", defs.ToArray()));
            sb.AppendLine(");");
            foreach (IndexModel ix in t.Indexes)
                if (!ix.IsPrimaryKey) sb.AppendLine(BuildCreateIndex(t, ix));
            foreach (CheckConstraintModel ck in t.CheckConstraints)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name) + " ADD " + (string.IsNullOrEmpty(ck.Name) ? "" : "CONSTRAINT " + Quote(ck.Name) + " ") + "CHECK (" + ck.Definition + ");");
            foreach (ForeignKeyModel fk in t.ForeignKeys)
                sb.AppendLine("ALTER TABLE " + QName(t.Schema, t.Name) + " ADD " + BuildForeignKeyClause(fk) + ";");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the ALTER statements that make target t match source s, or an empty string when
        /// nothing differs. Foreign keys are matched by name only, checks by name and definition,
        /// non-key indexes by name and IndexSignature, columns by lowercased name and
        /// ColumnDiffers.
        /// </summary>
        private string BuildAlterTable(TableModel s, TableModel t)
        {
            List<string> fkDrops = new List<string>(), ckDrops = new List<string>(), ixDrops = new List<string>();
            List<string> columnChanges = new List<string>(),     ixAdds = new List<string>(), ckAdds = new List<string>(), fkAdds = new List<string>();
            string qn = QName(s.Schema, s.Name);
            Dictionary<string, ColumnModel> tgtColumns = ColumnsByName(t), srcColumns = ColumnsByName(s);
            Dictionary<string, ForeignKeyModel> tgtFks = ForeignKeysByName(t), srcFks = ForeignKeysByName(s);
            foreach (KeyValuePair<string, ForeignKeyModel> kvp in tgtFks)
                if (!srcFks.ContainsKey(kvp.Key)) fkDrops.Add("ALTER TABLE " + qn + " DROP CONSTRAINT " + Quote(kvp.Value.Name) + ";");
            foreach (KeyValuePair<string, ForeignKeyModel> kvp in srcFks)
                if (!tgtFks.ContainsKey(kvp.Key)) fkAdds.Add("ALTER TABLE " + qn + " ADD " + BuildForeignKeyClause(kvp.Value) + ";");
            Dictionary<string, CheckConstraintModel> srcCks = CheckConstraintsByName(s), tgtCks = CheckConstraintsByName(t);
            // A changed check appears in both loops: dropped by its target copy here and re-added
            // from the source below. Unnamed checks never reach either loop, since
            // CheckConstraintsByName leaves them out.
            foreach (KeyValuePair<string, CheckConstraintModel> kvp in tgtCks) { bool same = srcCks.ContainsKey(kvp.Key) && StringEqCk(srcCks[kvp.Key].Definition, kvp.Value.Definition); if (!same) ckDrops.Add("ALTER TABLE " + qn + " DROP CONSTRAINT " + Quote(kvp.Value.Name) + ";"); }
            foreach (KeyValuePair<string, CheckConstraintModel> kvp in srcCks) { bool same = tgtCks.ContainsKey(kvp.Key) && StringEqCk(tgtCks[kvp.Key].Definition, kvp.Value.Definition); if (!same) ckAdds.Add("ALTER TABLE " + qn + " ADD CONSTRAINT " + Quote(kvp.Value.Name) + " CHECK (" + kvp.Value.Definition + ");"); }
            Dictionary<string, IndexModel> tgtIx = IndexesByName(t), srcIx = IndexesByName(s);
            foreach (KeyValuePair<string, IndexModel> kvp in tgtIx)
            {
                if (kvp.Value.IsPrimaryKey) continue;
                bool same = srcIx.ContainsKey(kvp.Key) && IndexSignature(srcIx[kvp.Key]) == IndexSignature(kvp.Value);
                // Indexes are dropped by name in the target's schema and re-created from the
                // source, so a changed index lands in both ixDrops and ixAdds; key indexes are
                // skipped on both sides.
                if (!same) ixDrops.Add("DROP INDEX " + QName(t.Schema, kvp.Value.Name) + ";");
            }
            foreach (KeyValuePair<string, IndexModel> kvp in srcIx)
            {
                if (kvp.Value.IsPrimaryKey) continue;
                bool same = tgtIx.ContainsKey(kvp.Key) && IndexSignature(tgtIx[kvp.Key]) == IndexSignature(kvp.Value);
                if (!same) ixAdds.Add(BuildCreateIndex(s, kvp.Value));
            }
            foreach (ColumnModel sc in SortColumns(s.Columns))
            {
                string k = sc.Name.ToLowerInvariant();
                // New columns are added in source ordinal order; Oracle appends them at the end of
                // the table regardless of their OrdinalPosition.
                if (!tgtColumns.ContainsKey(k)) columnChanges.Add("ALTER TABLE " + qn + " ADD (" + BuildColumnDefinition(sc) + ");");
                else if (ColumnDiffers(sc, tgtColumns[k]))
                {
                    string def = BuildColumnDefinition(sc);
                    // Oracle rejects NOT NULL on a column that is already NOT NULL.
                    if (!sc.IsNullable && !tgtColumns[k].IsNullable && def.EndsWith(" NOT NULL")) def = def.Substring(0, def.Length - " NOT NULL".Length);
                    columnChanges.Add("ALTER TABLE " + qn + " MODIFY (" + def + ");");
                }
            }
            // Target columns absent from the source are dropped in the target's list order, and
            // their data is lost when the script runs.
            foreach (ColumnModel tc in t.Columns) if (!srcColumns.ContainsKey(tc.Name.ToLowerInvariant())) columnChanges.Add("ALTER TABLE " + qn + " DROP COLUMN " + Quote(tc.Name) + ";");

            List<string> changes = new List<string>();
            // Drops of foreign keys, checks and indexes come before column changes, so none still
            // references a column being modified or dropped; adds come last, so the columns they
            // name already exist.
            changes.AddRange(fkDrops); changes.AddRange(ckDrops); changes.AddRange(ixDrops); changes.AddRange(columnChanges); changes.AddRange(ixAdds); changes.AddRange(ckAdds); changes.AddRange(fkAdds);

            // comment sync (COMMENT ON TABLE / COMMENT ON COLUMN)
            List<string> commentChanges = new List<string>();
            // Null and empty descriptions count as equal; a cleared source description is written
            // as IS '' rather than skipped.
            if (!StringEqCk(t.Description, s.Description)) commentChanges.Add("COMMENT ON TABLE " + qn + " IS '" + (s.Description ?? "").Replace("'", "''") + "';");
            foreach (ColumnModel sc in s.Columns)
            {
                // A source column missing from the target gets a null target description, so a
                // COMMENT ON COLUMN is written for it only when the source has one.
                ColumnModel tc; string targetDesc = tgtColumns.TryGetValue(sc.Name.ToLowerInvariant(), out tc) ? tc.Description : null;
                if (!StringEqCk(targetDesc, sc.Description)) commentChanges.Add("COMMENT ON COLUMN " + qn + "." + Quote(sc.Name) + " IS '" + (sc.Description ?? "").Replace("'", "''") + "';");
            }

            // Comment-only differences still produce a unit, under the same Alter table header.
            if (changes.Count == 0 && commentChanges.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Alter table " + s.QualifiedName);
            foreach (string c in changes) sb.AppendLine(c);
            foreach (string c in commentChanges) sb.AppendLine(c);
            return sb.ToString();
        }

        /// <summary>
        /// Keys ignore case; unnamed checks are left out, and a later check with a duplicate name
        /// replaces the earlier one.
        /// </summary>
        private static Dictionary<string, CheckConstraintModel> CheckConstraintsByName(TableModel t)
        {
            Dictionary<string, CheckConstraintModel> result = new Dictionary<string, CheckConstraintModel>(StringComparer.OrdinalIgnoreCase);
            foreach (CheckConstraintModel ck in t.CheckConstraints) if (ck.Name != null) result[ck.Name] = ck;
            return result;
        }
        /// <summary>
        /// Null counts as empty and case is ignored, so (null, "") and ("a", "A") are both equal.
        /// </summary>
        private static bool StringEqCk(string a, string b) { return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Column text shared by CREATE TABLE, ADD and MODIFY, in the order name, type, identity,
        /// default, NOT NULL.
        /// </summary>
        private string BuildColumnDefinition(ColumnModel c)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Quote(c.Name)).Append(" ");
            // A computed column with a definition returns early as type plus AS (expression), with
            // no identity, default or NULL clause, e.g. "TOTAL" NUMBER AS (QTY*PRICE). One without
            // a definition falls through and is written as an ordinary column.
            if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition)) { sb.Append(c.DataType).Append(" AS (").Append(c.ComputedDefinition).Append(")"); return sb.ToString(); }
            sb.Append(c.DataType);
            if (c.IsIdentity) sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
            if (!string.IsNullOrEmpty(c.DefaultDefinition)) sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
            // NOT NULL must stay the final clause, because BuildAlterTable strips it by checking
            // the end of this string.
            sb.Append(c.IsNullable ? "" : " NOT NULL");
            return sb.ToString();
        }

        private string BuildCreateIndex(TableModel t, IndexModel ix)
        {
            string unique = ix.IsUnique ? "UNIQUE " : "";
            // The index goes into the table's schema; key entries pass through JoinKeyColumns so a
            // stored DESC is kept.
            return "CREATE " + unique + "INDEX " + QName(t.Schema, ix.Name) + " ON " + QName(t.Schema, t.Name) + " (" + JoinKeyColumns(ix.KeyColumns) + ");";
        }

        private string BuildForeignKeyClause(ForeignKeyModel fk)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CONSTRAINT ").Append(Quote(fk.Name)).Append(" FOREIGN KEY (");
            sb.Append(JoinPlainColumns(fk.Columns)).Append(") REFERENCES ");
            sb.Append(QName(fk.ReferencedSchema, fk.ReferencedTable)).Append(" (").Append(JoinPlainColumns(fk.ReferencedColumns)).Append(")");
            // Underscores in OnDelete become spaces: SET_NULL gives ON DELETE SET NULL, while
            // NO_ACTION or an empty value writes no clause.
            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "NO_ACTION") sb.Append(" ON DELETE ").Append(fk.OnDelete.Replace('_', ' '));
            return sb.ToString();
        }

        /// <summary>
        /// Compared with != elsewhere, which is ordinal and case-sensitive, unlike the other
        /// comparisons here. Example: NUMBER|start:1|inc:1|min:1|max:|cycle:False when MaxValue is
        /// empty.
        /// </summary>
        private static string SequenceSignature(SequenceModel s) { return s.DataType + "|start:" + s.StartValue + "|inc:" + s.Increment + "|min:" + s.MinValue + "|max:" + s.MaxValue + "|cycle:" + s.IsCycling; }

        private string BuildCreateSequence(SequenceModel s)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- Create sequence " + s.QualifiedName);
            sb.Append("CREATE SEQUENCE " + QName(s.Schema, s.Name));
            // Empty fields are left out, so Oracle applies its own default for that clause.
            if (!string.IsNullOrEmpty(s.StartValue)) sb.Append(" START WITH " + s.StartValue);
            if (!string.IsNullOrEmpty(s.Increment)) sb.Append(" INCREMENT BY " + s.Increment);
            if (!string.IsNullOrEmpty(s.MinValue)) sb.Append(" MINVALUE " + s.MinValue);
            if (!string.IsNullOrEmpty(s.MaxValue)) sb.Append(" MAXVALUE " + s.MaxValue);
            sb.Append(s.IsCycling ? " CYCLE" : " NOCYCLE");
            sb.Append(";");
            return sb.ToString();
        }

        /// <summary>
        /// Adds a unit for each non-excluded source module that is missing from the target or whose
        /// normalised definition differs; modules found only in the target are handled by
        /// AddDropUnits.
        /// </summary>
        private void AddModuleUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units, bool plsql)
        {
            foreach (KeyValuePair<string, ModuleModel> kvp in source)
            {
                ModuleModel m = kvp.Value;
                if (_options.IsExcluded(m.Schema, m.QualifiedName)) continue;
                bool exists = target.ContainsKey(kvp.Key);
                // The unit's kind comes from the module itself (m.Kind), not from the dictionary
                // it was read from.
                if (!exists || DefinitionDiffers(m, target[kvp.Key]))
                    units.Add(new ScriptUnit(m.Kind, m.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, BuildModuleSql(m, plsql, exists)));
            }
        }

        private void AddPackageUnits(Dictionary<string, ModuleModel> source, Dictionary<string, ModuleModel> target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> kvp in source)
            {
                ModuleModel pkg = kvp.Value;
                if (_options.IsExcluded(pkg.Schema, pkg.QualifiedName)) continue;
                bool exists = target.ContainsKey(kvp.Key);
                // a package compares as one object spec+body; recreate the whole thing when it differs
                if (!exists || DefinitionDiffers(pkg, target[kvp.Key]))
                {
                    StringBuilder sb = new StringBuilder();
                    // A package with null source text still gets a unit holding only a SKIPPED
                    // comment, so it is listed in the script without changing the target;
                    // otherwise the definition is written trimmed, with no slash added.
                    if (pkg.Definition == null) sb.AppendLine("-- SKIPPED Package " + pkg.Name + ": source unavailable (wrapped/encrypted or permission). Target left untouched.");
                    else { sb.AppendLine("-- Package " + pkg.Name); sb.AppendLine(pkg.Definition.Trim()); }
                    units.Add(new ScriptUnit(DbObjectKind.Package, pkg.QualifiedName, exists ? DiffStatus.Different : DiffStatus.OnlyInSource, sb.ToString()));
                }
            }
        }

        // views/functions/procedures/triggers/matviews: CREATE OR REPLACE the source definition.
        // When the source definition is unavailable the object is skipped gracefully, and
        // materialized views are always DROP + re-created
        private string BuildModuleSql(ModuleModel m, bool plsql, bool exists = false)
        {
            // With null source text the unit is only comment lines, so nothing runs for the
            // object; DefinitionDiffers treats null as empty, so this happens whenever the object
            // is missing or the target text is non-empty.
            if (m.Definition == null) { StringBuilder skip = new StringBuilder(); skip.AppendLine("-- SKIPPED " + m.Kind.ToString() + " " + m.QualifiedName + ": source definition unavailable (encrypted or inaccessible)."); skip.AppendLine("-- No changes were applied to the target for this object - script it manually if needed."); return skip.ToString(); }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-- " + m.Kind.ToString() + " " + m.QualifiedName);
            if (!plsql && m.Kind == DbObjectKind.MaterializedView)
            {
                // MVs drop + re-create (no targeted alter in Oracle)
                if (exists) sb.AppendLine("DROP MATERIALIZED VIEW " + QName(m.Schema, m.Name) + ";");
                // The existing materialized view is dropped first only when exists is true;
                // trailing semicolons are trimmed and exactly one is written.
                sb.AppendLine((m.Definition ?? "").Trim().TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }
            if (!plsql)
            {
                // views: best-effort - if it already starts with CREATE OR REPLACE leave it
                string def = (m.Definition ?? "").Trim();
                // OR REPLACE is added only when the text starts with CREATE and contains OR
                // REPLACE nowhere, e.g. CREATE VIEW V AS SELECT 1 FROM DUAL becomes CREATE OR
                // REPLACE VIEW V AS SELECT 1 FROM DUAL; text not starting with CREATE is written
                // as it is.
                if (def.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase) && def.IndexOf("OR REPLACE", StringComparison.OrdinalIgnoreCase) < 0)
                    def = "CREATE OR REPLACE" + def.Substring("CREATE".Length);
                sb.AppendLine(def.TrimEnd().TrimEnd(';') + ";");
                return sb.ToString();
            }
            // PL/SQL objects need a terminating "/" to run as one unit; the definition is emitted as-is
            if (m.Definition == null) sb.AppendLine("-- Definition unavailable for " + m.QualifiedName + "; script it manually.");
            else sb.AppendLine(m.Definition.Trim().TrimEnd('/').TrimEnd());
            // Trailing slashes were trimmed from the definition above, so a definition already
            // ending in '/' gets one slash line, not two.
            sb.AppendLine("/");
            return sb.ToString();
        }

        /// <summary>
        /// Adds a drop unit for each non-excluded target object missing from the source: triggers,
        /// procedures, functions, views, synonyms, sequences, then tables; packages and
        /// materialized views have no loop here. Each drop goes through Guard with its own
        /// tolerated code, so with guarding on a re-run passes over objects already gone.
        /// </summary>
        private void AddDropUnits(SchemaModel source, SchemaModel target, List<ScriptUnit> units)
        {
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Triggers)
                if (!source.Triggers.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.Trigger, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP TRIGGER " + QName(kvp.Value.Schema, kvp.Value.Name) + ";", "-4080")));
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Procedures)
                if (!source.Procedures.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.StoredProcedure, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP PROCEDURE " + QName(kvp.Value.Schema, kvp.Value.Name) + ";", "-4043")));
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Functions)
                if (!source.Functions.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.Function, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP FUNCTION " + QName(kvp.Value.Schema, kvp.Value.Name) + ";", "-4043")));
            foreach (KeyValuePair<string, ModuleModel> kvp in target.Views)
                if (!source.Views.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.View, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP VIEW " + QName(kvp.Value.Schema, kvp.Value.Name) + ";", "-942")));
            foreach (KeyValuePair<string, SynonymModel> kvp in target.Synonyms)
                if (!source.Synonyms.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.Synonym, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP SYNONYM " + QName(kvp.Value.Schema, kvp.Value.Name) + ";", "-1434")));
            foreach (KeyValuePair<string, SequenceModel> kvp in target.Sequences)
                if (!source.Sequences.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.Sequence, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP SEQUENCE " + QName(kvp.Value.Schema, kvp.Value.Name) + ";", "-2289")));
            foreach (KeyValuePair<string, TableModel> kvp in target.Tables)
                if (!source.Tables.ContainsKey(kvp.Key) && !_options.IsExcluded(kvp.Value.Schema, kvp.Value.QualifiedName)) units.Add(new ScriptUnit(DbObjectKind.Table, kvp.Value.QualifiedName, DiffStatus.OnlyInTarget, Guard("DROP TABLE " + QName(kvp.Value.Schema, kvp.Value.Name) + " CASCADE CONSTRAINTS;", "-942")));
        }

        // ------------------ Comparison helpers ------------------

        private bool DefinitionDiffers(ModuleModel a, ModuleModel b) { return !string.Equals(Normalize(a.Definition), Normalize(b.Definition), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Prepares a definition for comparison only; the text written to the script is never
        /// normalised. Null becomes empty.
        /// </summary>
        private string Normalize(string s)
        {
            if (s == null) return "";
            string text = s;
            if (_options.IgnoreCommentsInDefinitions)
            {
                // Block comments are matched lazily across lines, and each comment becomes one
                // space so the tokens on either side stay apart.
                text = Regex.Replace(text, @"/\*.*?\*/", " ", RegexOptions.Singleline); // block comments
                text = Regex.Replace(text, @"--[^\n]*", " "); // line comments
            }
            // With whitespace ignored, runs of spaces, tabs and line breaks collapse to one space,
            // so 'SELECT  a\r\n  FROM t' becomes 'SELECT a FROM t'; otherwise only leading and
            // trailing whitespace is removed.
            if (_options.IgnoreWhitespaceInDefinitions) { string[] parts = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries); return string.Join(" ", parts); }
            return text.Trim();
        }

        /// <summary>
        /// Columns differ when type, nullability, default text or identity flag differ, with type
        /// and default compared ignoring case. Computed expressions and descriptions are not
        /// checked here; descriptions go through the comment sync.
        /// </summary>
        private bool ColumnDiffers(ColumnModel a, ColumnModel b)
        {
            if (!StringEq(a.DataType, b.DataType)) return true;
            if (a.IsNullable != b.IsNullable) return true;
            if (!StringEq(N(a.DefaultDefinition), N(b.DefaultDefinition))) return true;
            if (a.IsIdentity != b.IsIdentity) return true;
            return false;
        }

        /// <summary>
        /// Uniqueness plus key entries in order: a unique index on A and B DESC gives U:A,B DESC,
        /// so reordered keys or a changed direction count as a difference.
        /// </summary>
        private static string IndexSignature(IndexModel ix) { return (ix.IsUnique ? "U:" : "N:") + string.Join(",", ix.KeyColumns.ToArray()); }
        /// <summary>
        /// Column keys are lowercased to match the lookups in BuildAlterTable; names differing only
        /// in case collapse to the later column.
        /// </summary>
        private static Dictionary<string, ColumnModel> ColumnsByName(TableModel t) { Dictionary<string, ColumnModel> d = new Dictionary<string, ColumnModel>(); foreach (ColumnModel c in t.Columns) d[c.Name.ToLowerInvariant()] = c; return d; }
        private static Dictionary<string, IndexModel> IndexesByName(TableModel t) { Dictionary<string, IndexModel> d = new Dictionary<string, IndexModel>(StringComparer.OrdinalIgnoreCase); foreach (IndexModel ix in t.Indexes) d[ix.Name] = ix; return d; }
        private static Dictionary<string, ForeignKeyModel> ForeignKeysByName(TableModel t) { Dictionary<string, ForeignKeyModel> d = new Dictionary<string, ForeignKeyModel>(StringComparer.OrdinalIgnoreCase); foreach (ForeignKeyModel fk in t.ForeignKeys) d[fk.Name] = fk; return d; }

        private static IndexModel FindPrimaryKey(TableModel t) { foreach (IndexModel ix in t.Indexes) if (ix.IsPrimaryKey) return ix; return null; }
        /// <summary>
        /// Sorts a copy, so the model's own column list keeps its order.
        /// </summary>
        private static List<ColumnModel> SortColumns(List<ColumnModel> cols) { List<ColumnModel> list = new List<ColumnModel>(cols); list.Sort(delegate(ColumnModel a, ColumnModel b) { return a.OrdinalPosition.CompareTo(b.OrdinalPosition); }); return list; }

        /// <summary>
        /// Splits an optional trailing ASC or DESC off each key entry and writes back only DESC:
        /// 'Amount DESC' gives "Amount" DESC, 'Id asc' gives "Id", 'Name' gives "Name". A space at
        /// index 0 is not treated as a separator.
        /// </summary>
        private string JoinKeyColumns(List<string> keyColumns)
        {
            List<string> parts = new List<string>();
            foreach (string entry in keyColumns)
            {
                string name = entry; string dir = "";
                int space = entry.LastIndexOf(' ');
                if (space > 0) { string suffix = entry.Substring(space + 1).ToUpperInvariant(); if (suffix == "ASC" || suffix == "DESC") { name = entry.Substring(0, space); if (suffix == "DESC") dir = " DESC"; } }
                parts.Add(Quote(name) + dir);
            }
            return string.Join(", ", parts.ToArray());
        }

        private string JoinPlainColumns(List<string> columns)
        {
            List<string> parts = new List<string>();
            foreach (string c in columns) parts.Add(Quote(c));
            return string.Join(", ", parts.ToArray());
        }

        private static string N(string s) { return s ?? ""; }
        private static bool StringEq(string a, string b) { return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase); }
        private static string Safe(string s) { return s == null ? "" : s.Replace("\r", " ").Replace("\n", " "); }

        // unquoted Oracle identifiers fold to UPPERCASE - generated scripts always
        // quote every object name so the synced objects keep the source's exact case
        private static string QName(string schema, string name) { return string.IsNullOrEmpty(schema) ? Quote(name) : Quote(schema) + "." + Quote(name); }
        /// <summary>
        /// A null name becomes an empty quoted identifier, and embedded double quotes are doubled,
        /// so a"b becomes "a""b"; QName joins schema and name as "HR"."Emp", or just the quoted
        /// name when the schema is empty.
        /// </summary>
        private static string Quote(string name) { return name == null ? "\"\"" : "\"" + name.Replace("\"", "\"\"") + "\""; }
    }
}
