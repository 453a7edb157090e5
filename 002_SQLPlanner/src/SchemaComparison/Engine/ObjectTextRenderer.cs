/*
 * Turns single schema objects into readable text for side-by-side display. Tables become a
 * structured listing with columns in ordinal order and indexes, foreign keys and checks sorted by
 * name, so two listings line up line by line. Definitions come back with LF line endings and
 * trailing whitespace trimmed. Sequences, synonyms and principals become small labelled blocks.
 * Each public method returns an empty string for null input, and MySqlScriptGenerator.Render uses
 * ModuleDefinition and StripLeadingComments from here.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemaComparison.Engine
{
    // Renders a database object as human readable text.
    //
    // Tables are emitted as a STRUCTURED listing (columns, indexes, foreign keys,
    // check constraints, each in a stable order) rather than raw DDL, so two
    // listings compare cleanly line by line.
    // Programmable objects (procedures, functions, triggers) do carry a real
    // definition, so those are shown verbatim.
    public static class ObjectTextRenderer
    {
        public static string Table(TableModel t)
        {
            if (t == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TABLE " + t.QualifiedName);
            sb.AppendLine("(");

            List<ColumnModel> cols = new List<ColumnModel>(t.Columns);
            // Sorts a copy by OrdinalPosition, so the model's column list is left unchanged.
            cols.Sort(delegate(ColumnModel a, ColumnModel b) { return a.OrdinalPosition.CompareTo(b.OrdinalPosition); });

            for (int i = 0; i < cols.Count; i++)
            {
                ColumnModel c = cols[i];
                StringBuilder line = new StringBuilder();
                line.Append("    ");
                line.Append(c.Name);
                line.Append(" ");
                if (c.IsComputed && !string.IsNullOrEmpty(c.ComputedDefinition))
                {
                    // A computed column shows only its expression, with no type or nullability.
                    line.Append("AS " + c.ComputedDefinition);
                }
                else
                {
                    line.Append(c.DataType);
                    if (!string.IsNullOrEmpty(c.Collation)) line.Append(" COLLATE " + c.Collation);
                    line.Append(c.IsNullable ? " NULL" : " NOT NULL");
                    if (c.IsIdentity)
                        line.Append(" IDENTITY(" + c.IdentitySeed.ToString() + "," + c.IdentityIncrement.ToString() + ")");
                    if (!string.IsNullOrEmpty(c.DefaultDefinition)) line.Append(" DEFAULT " + c.DefaultDefinition);
                }
                // Every column except the last gets a comma, like a column list in DDL.
                if (i < cols.Count - 1) line.Append(",");
                sb.AppendLine(line.ToString());
            }
            sb.AppendLine(")");

            List<IndexModel> indexes = new List<IndexModel>(t.Indexes);
            indexes.Sort(delegate(IndexModel a, IndexModel b)
            {
                // The primary key comes first, then the other indexes by name ignoring case, so
                // the listing does not depend on catalog order.
                if (a.IsPrimaryKey != b.IsPrimaryKey) return a.IsPrimaryKey ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            foreach (IndexModel ix in indexes)
            {
                string kind = ix.IsPrimaryKey ? "PRIMARY KEY" : (ix.IsUnique ? "UNIQUE INDEX" : "INDEX");
                StringBuilder line = new StringBuilder();
                line.Append(kind + " " + ix.Name + " (" + string.Join(", ", ix.KeyColumns.ToArray()) + ")");
                // INCLUDE and WHERE parts appear only when the index has included columns or a
                // filter.
                if (ix.IncludedColumns.Count > 0)
                    line.Append(" INCLUDE (" + string.Join(", ", ix.IncludedColumns.ToArray()) + ")");
                if (!string.IsNullOrEmpty(ix.FilterDefinition)) line.Append(" WHERE " + ix.FilterDefinition);
                sb.AppendLine(line.ToString());
            }

            List<ForeignKeyModel> fks = new List<ForeignKeyModel>(t.ForeignKeys);
            fks.Sort(delegate(ForeignKeyModel a, ForeignKeyModel b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            foreach (ForeignKeyModel fk in fks)
            {
                // The referenced table is schema-qualified only when a schema is recorded.
                sb.AppendLine("FOREIGN KEY " + fk.Name + " (" + string.Join(", ", fk.Columns.ToArray())
                    + ") REFERENCES " + JoinName(fk.ReferencedSchema, fk.ReferencedTable)
                    + " (" + string.Join(", ", fk.ReferencedColumns.ToArray()) + ")");
            }

            List<CheckConstraintModel> checks = new List<CheckConstraintModel>(t.CheckConstraints);
            checks.Sort(delegate(CheckConstraintModel a, CheckConstraintModel b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            foreach (CheckConstraintModel ck in checks)
            {
                // Checks follow foreign keys, sorted by name ignoring case.
                sb.AppendLine("CHECK " + ck.Name + " " + ck.Definition);
            }

            // Trimming the end removes the final line break, so two listings compare without a
            // trailing blank line.
            return sb.ToString().TrimEnd();
        }

        public static string Module(ModuleModel m)
        {
            if (m == null) return string.Empty;
            // CRLF is turned into LF so definitions captured with different line endings compare
            // equal.
            if (m.Definition != null) return m.Definition.Replace("\r\n", "\n").TrimEnd();
            return string.Empty;
        }

        // Removes the leading blank lines and "--" comment lines of a script (for example
        // the header comment of a generated CREATE TABLE) and trims trailing whitespace.
        private static bool IsCommentLine(string line)
        {
            // Treat as a leading comment/whitespace only when "--" starts the line;
            // do not skip past an inline trailing comment (`; -- note`).
            return line.Trim().Length == 0 || line.TrimStart().StartsWith("--");
        }

        public static string StripLeadingComments(string sql)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(sql)) return sql;
            // For example, "-- Create table x\r\nCREATE TABLE ..." starts at the CREATE line. Only
            // leading comment lines are removed; later ones stay.
            string[] lines = sql.Replace("\r\n", "\n").Split('\n');
            int start = 0;
            while (start < lines.Length && IsCommentLine(lines[start])) start++;
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < lines.Length; i++)
            {
                sb.Append(lines[i]);
                // Kept lines are joined with LF, so the result has no CR characters.
                if (i < lines.Length - 1) sb.Append("\n");
            }
            return sb.ToString().TrimEnd();
        }

        // Definition of an object in a dictionary, or empty if it does not exist.
        public static string ModuleDefinition(Dictionary<string, ModuleModel> dict, string key)
        {
            // A null dictionary or a missing key gives an empty string. The key must match the
            // dictionary key exactly.
            if (dict == null || !dict.ContainsKey(key)) return string.Empty;
            string d = dict[key].Definition;
            return d == null ? string.Empty : d.Replace("\r\n", "\n").TrimEnd();
        }

        public static string Sequence(SequenceModel s)
        {
            if (s == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // Each property goes on its own indented line under the sequence name.
            sb.AppendLine("SEQUENCE " + s.QualifiedName);
            sb.AppendLine("    type      " + s.DataType);
            sb.AppendLine("    start     " + s.StartValue);
            sb.AppendLine("    increment " + s.Increment);
            sb.AppendLine("    min       " + s.MinValue);
            sb.AppendLine("    max       " + s.MaxValue);
            sb.AppendLine("    cycle     " + (s.IsCycling ? "yes" : "no"));
            return sb.ToString().TrimEnd();
        }

        public static string Synonym(SynonymModel s)
        {
            if (s == null) return string.Empty;
            // A synonym is a single line naming the object it points to.
            return "SYNONYM " + s.QualifiedName + " FOR " + s.BaseObject;
        }

        public static string Principal(PrincipalModel p)
        {
            if (p == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PRINCIPAL " + p.Name);
            sb.AppendLine("    type           " + p.PrincipalType);
            sb.AppendLine("    default schema " + p.DefaultSchema);
            return sb.ToString().TrimEnd();
        }

        private static string JoinName(string schema, string name)
        {
            // The schema prefix is added only when a schema is known; otherwise the bare name is
            // returned.
            if (!string.IsNullOrEmpty(schema)) return schema + "." + name;
            return name;
        }
    }
}
