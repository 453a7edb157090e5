/*
 * Turns the items of a CREATE TABLE body into a PTable model using anchored regular expressions,
 * and snapshots a project's stored diagram into JSON. ParseTableItem tries the table-level
 * constraint forms in a fixed order: primary key, foreign key, check, unique, index, then ignored
 * kinds. Anything else is read as a column definition. SplitTopLevel, FindMatchingParen,
 * ReadIdentifier, SplitQualified and UnquoteIdent apply the same rules for quotes, brackets and
 * nesting, so names and expressions are cut the same way everywhere. SnapshotProjectAsync reads
 * every diagram table for one project over a single connection into a SnapModel, then serialises
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class DataModelerService : IDataModelerService
    {
        /// <summary>
        /// The first pattern that matches handles the item and returns, so the order of the checks
        /// matters: a CONSTRAINT-prefixed item must be caught here before it could be read as a
        /// column named CONSTRAINT.
        /// </summary>
        private static void ParseTableItem(PTable t, string item, string dialect)
        {
            // Whole-line table constraints
            var pk = Regex.Match(item, @"^(?:CONSTRAINT\s+[^\s(]+\s+)?PRIMARY\s+KEY\s*(?:CLUSTERED|NONCLUSTERED)?\s*\((?<c>[^)]+)\)", RegexOptions.IgnoreCase);
            // AddRange lets several PRIMARY KEY items build up on one table. CLUSTERED or
            // NONCLUSTERED is matched and dropped.
            if (pk.Success) { t.PkCols.AddRange(CsvIdents(pk.Groups["c"].Value)); return; }
            // The referenced table token stops at whitespace or '(' so the optional column list
            // after it is captured separately.
            var fk = Regex.Match(item, @"^(?:CONSTRAINT\s+(?<n>[^\s(]+)\s+)?FOREIGN\s+KEY\s*\((?<c>[^)]+)\)\s*REFERENCES\s+(?<rt>[^\s(]+)\s*(?:\((?<rc>[^)]+)\))?", RegexOptions.IgnoreCase);
            if (fk.Success)
            {
                // SplitQualified turns [sales].[Order] into "sales" and "Order", and gives a bare
                // name the schema "dbo", so RefTable always has the form schema.name.
                SplitQualified(fk.Groups["rt"].Value, out var rs, out var rn);
                t.Fks.Add(new PFk {
                    Name = fk.Groups["n"].Success ? UnquoteIdent(fk.Groups["n"].Value) : null,
                    Cols = CsvIdents(fk.Groups["c"].Value),
                    RefTable = rs + "." + rn,
                    RefCols = fk.Groups["rc"].Success ? CsvIdents(fk.Groups["rc"].Value) : new()
                });
                return;
            }
            // This match ends on the opening parenthesis of the CHECK, which is why open is its
            // last character.
            var ck = Regex.Match(item, @"^(?:CONSTRAINT\s+(?<n>[^\s(]+)\s+)?CHECK\s*\(", RegexOptions.IgnoreCase);
            if (ck.Success)
            {
                // For "CHECK (a > (b + 1))", open is the '(' after CHECK and FindMatchingParen
                // finds the final ')', so the expression passed on is "a > (b + 1)".
                int open = ck.Index + ck.Length - 1;
                int close = FindMatchingParen(item, open);
                // When close is -1 (unbalanced), no check is recorded, but the item still returns
                // rather than falling through to the column path.
                if (close > open)
                {
                    t.Chk.Add(new PChk {
                        Name = ck.Groups["n"].Success ? UnquoteIdent(ck.Groups["n"].Value) : null,
                        Expr = Modeling.ExpressionCanonicalizer.ToCanonical(item.Substring(open + 1, close - open - 1), dialect)
                    });
                }
                return;
            }
            // Accepts CONSTRAINT n UNIQUE (..), UNIQUE KEY n (..) and UNIQUE INDEX n (..), with an
            // optional clustering keyword before the column list.
            var uq = Regex.Match(item, @"^(?:CONSTRAINT\s+(?<n>[^\s(]+)\s+)?UNIQUE\s*(?:KEY\s+|INDEX\s+)?(?<kn>[^\s(]+\s*)?(?:CLUSTERED|NONCLUSTERED)?\s*\((?<c>[^)]+)\)", RegexOptions.IgnoreCase);
            if (uq.Success)
            {
                // The constraint name wins over the key name. The kn group can carry trailing
                // whitespace, hence Trim. With neither name the index is called "UQ_" plus the
                // table name.
                string? nm = uq.Groups["n"].Success ? uq.Groups["n"].Value : (uq.Groups["kn"].Success ? uq.Groups["kn"].Value.Trim() : null);
                t.Idx.Add(new PIdx { Name = nm != null ? UnquoteIdent(nm) : "UQ_" + t.Name, Unique = true, Cols = string.Join(",", CsvIdents(uq.Groups["c"].Value)) });
                return;
            }
            // Inline KEY or INDEX with a column list. An unnamed one becomes "IX_" plus the table
            // name. Cols is stored as a comma-joined string, unlike the PkCols list.
            var ix = Regex.Match(item, @"^(?:KEY|INDEX)\s+(?<n>[^\s(]+)?\s*\((?<c>[^)]+)\)", RegexOptions.IgnoreCase);
            if (ix.Success)
            {
                t.Idx.Add(new PIdx { Name = ix.Groups["n"].Success ? UnquoteIdent(ix.Groups["n"].Value) : "IX_" + t.Name, Unique = false, Cols = string.Join(",", CsvIdents(ix.Groups["c"].Value)) });
                return;
            }
            // Table-level items that are not modelled are dropped here so that words like FULLTEXT
            // or PERIOD are not taken for column names. This includes KEY or INDEX forms the
            // previous pattern did not match.
            if (Regex.IsMatch(item, @"^(?:(?:FULLTEXT|SPATIAL|LIKE|INDEX|KEY)\b|PERIOD\s+FOR\b|EXCLUDE\s*(?:USING\b|\())", RegexOptions.IgnoreCase)) return;

            // A column definition
            string? colName = ReadIdentifier(item, out string rest);
            // An item that starts with no readable identifier is ignored without error.
            if (string.IsNullOrEmpty(colName)) return;

            var c = new PCol { Name = colName };
            var typeStr = ReadColumnType(rest, out string tail);
            // Type is set only when ReadColumnType returned text, so an empty result leaves the
            // PCol's initial Type in place.
            if (typeStr.Length > 0) c.Type = typeStr;

            // The DEFAULT value can take three forms: a balanced parenthesised expression (using
            // .NET balancing groups), a string literal with an optional N prefix, '' escapes and a
            // ::type(n) cast, or a bare token such as -1, 0.5 or getdate() with optional arguments
            // and cast. For "DEFAULT (getdate()) NOT NULL" the value is "(getdate())".
            var d = Regex.Match(tail, @"\bDEFAULT\s+(?<d>(\((?>[^()]+|\((?<x>)|\)(?<-x>))*\))|(N?'(?:[^']|'')*'(?:::[\w ]+(?:\(\d+\))?)?)|(-?[\w\.]+(\s*\((?>[^()]+|\((?<y>)|\)(?<-y>))*\))?(?:::[\w ]+)?))", RegexOptions.IgnoreCase);
            if (d.Success) c.Default = d.Groups["d"].Value.Trim();

            var cm = Regex.Match(tail, @"\bCOMMENT\s+'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            // Group 1 is the inner text of the COMMENT literal, still holding doubled quotes,
            // which is passed to SqlLiteral.
            if (cm.Success) c.Descr = SqlLiteral(cm.Groups[1].Value);

            // Strip a column-level CHECK(...) clause first, then mask string
            // literals so apostrophes don't unbalance the other keyword scans.
            var ccm = Regex.Match(tail, @"(?:CONSTRAINT\s+(?<n>[^\s(]+)\s+)?\bCHECK\s*\(", RegexOptions.IgnoreCase);
            string rem = tail;
            if (ccm.Success)
            {
                int open = ccm.Index + ccm.Length - 1;
                int close = FindMatchingParen(tail, open);
                if (close > open)
                {
                    // An unnamed column check is called CK_table_column, for example
                    // CK_Orders_Qty.
                    t.Chk.Add(new PChk {
                        Name = ccm.Groups["n"].Success ? UnquoteIdent(ccm.Groups["n"].Value) : "CK_" + t.Name + "_" + c.Name,
                        Expr = Modeling.ExpressionCanonicalizer.ToCanonical(tail.Substring(open + 1, close - open - 1), dialect)
                    });
                    // Removing the whole CONSTRAINT ... CHECK (...) span keeps words inside the
                    // expression, such as "x IS NOT NULL", from being read as column attributes
                    // below.
                    rem = tail.Remove(ccm.Index, close - ccm.Index + 1);
                }
            }
            // Each literal becomes '' so that a default such as 'PRIMARY KEY' cannot set flags.
            // The DEFAULT keyword and the token after it are then removed from the text being
            // scanned.
            rem = Regex.Replace(rem, @"'(?:[^']|'')*'", "''");
            if (d.Success) rem = Regex.Replace(rem, @"\bDEFAULT\s+\S+", " ", RegexOptions.IgnoreCase);

            if (Regex.IsMatch(rem, @"\bNOT\s+NULL\b", RegexOptions.IgnoreCase)) c.NotNull = true;
            // A column-level primary key is always NotNull as well.
            if (Regex.IsMatch(rem, @"\bPRIMARY\s+KEY\b", RegexOptions.IgnoreCase)) { c.Pk = true; c.NotNull = true; }
            // serial, smallserial, bigserial, serial4 and serial8 all match. They count as
            // identity only when the dialect is exactly "PostgreSql".
            if (Regex.IsMatch(typeStr, @"^(small|big)?serial\d?$", RegexOptions.IgnoreCase) && dialect == "PostgreSql") { c.NotNull = true; c.Identity = true; }
            // This covers the identity syntax of several dialects, plus a nextval(...) default
            // (sequence-backed). Default is cleared because the identity now produces the value.
            if (Regex.IsMatch(rem, @"\bIDENTITY\b|\bAUTO_INCREMENT\b|\bAUTOINCREMENT\b|\bGENERATED\s+(ALWAYS|BY\s+DEFAULT)(\s+ON\s+NULL)?\s+AS\s+IDENTITY\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(c.Default ?? "", @"^nextval\s*\(", RegexOptions.IgnoreCase))
            { c.Identity = true; c.NotNull = true; c.Default = null; }
            // A non-key column marked UNIQUE gets a single-column unique index UQ_table_column. A
            // primary-key column is skipped because the key already makes it unique.
            if (Regex.IsMatch(rem, @"\bUNIQUE\b", RegexOptions.IgnoreCase) && !c.Pk)
                t.Idx.Add(new PIdx { Name = "UQ_" + t.Name + "_" + c.Name, Unique = true, Cols = c.Name });

            // An inline REFERENCES clause gives an unnamed foreign key on this one column. It is
            // scanned after the check removal and literal masking.
            var rf = Regex.Match(rem, @"\bREFERENCES\s+(?<rt>[^\s(]+)\s*(?:\((?<rc>[^)]+)\))?", RegexOptions.IgnoreCase);
            if (rf.Success)
            {
                SplitQualified(rf.Groups["rt"].Value, out var rs, out var rn);
                t.Fks.Add(new PFk {
                    Cols = new() { c.Name },
                    RefTable = rs + "." + rn,
                    RefCols = rf.Groups["rc"].Success ? CsvIdents(rf.Groups["rc"].Value) : new()
                });
            }
            // The column is added only after its inline constraints are recorded, and Cols keeps
            // the order in which the items arrive.
            t.Cols.Add(c);
        }

        // ------------------------------------------------------------------ helpers

        private static string StripDdlComments(string s)
        {
            // Block comments are removed before line comments, and each is replaced by a space so
            // the tokens on either side do not merge. A line holding only GO becomes ';', so batch
            // separators split statements.
            s = Regex.Replace(s, @"/\*.*?\*/", " ", RegexOptions.Singleline);
            s = Regex.Replace(s, @"--[^\r\n]*", " ");
            s = Regex.Replace(s, @"^\s*GO\s*$", ";", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return s;
        }

        /// <summary>
        /// openIdx must point at '('. Depth rises and falls until it returns to zero. For "(a,(b))"
        /// from 0 the depth goes 1, 2, 1, 0 and the result is 6. Quoted text is skipped, and a
        /// doubled '' simply leaves and re-enters the string. The result is -1 when no match
        /// exists.
        /// </summary>
        private static int FindMatchingParen(string s, int openIdx)
        {
            int depth = 0; bool inStr = false; char q = '\0';
            for (int i = openIdx; i < s.Length; i++)
            {
                char ch = s[i];
                if (inStr) { if (ch == q) inStr = false; continue; }
                if (ch == '\'' || ch == '"') { inStr = true; q = ch; continue; }
                if (ch == '(') depth++;
                else if (ch == ')') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        // Split a parenthesised body on top-level commas, respecting string literals and nested parens.
        private static IEnumerable<string> SplitTopLevel(string body)
        {
            // For "id int, CHECK (a IN (1,2))" this yields "id int" and " CHECK (a IN (1,2))". The
            // pieces are not trimmed, and an empty body yields one empty string.
            var list = new List<string>();
            int depth = 0, start = 0;
            bool inStr = false; char q = '\0';
            for (int i = 0; i < body.Length; i++)
            {
                char ch = body[i];
                if (inStr) { if (ch == q) inStr = false; continue; }
                if (ch == '\'' || ch == '"') { inStr = true; q = ch; continue; }
                if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (ch == ',' && depth == 0) { list.Add(body.Substring(start, i - start)); start = i + 1; }
            }
            list.Add(body.Substring(start));
            return list;
        }

        // Read a leading identifier (possibly quoted) and return it plus the remainder.
        private static string? ReadIdentifier(string s, out string rest)
        {
            // Bracket, backtick and double-quote names are returned without their delimiters, and
            // an unterminated one gives null. For "[Order Id] int" the name is "Order Id" and rest
            // is " int". An unquoted name must start with a letter or underscore and may contain $
            // and #.
            s = s.TrimStart();
            rest = "";
            if (s.Length == 0) return null;
            char open = s[0];
            if (open == '[') { int end = s.IndexOf(']'); if (end < 0) return null; rest = s.Substring(end + 1); return s.Substring(1, end - 1); }
            if (open == '`') { int end = s.IndexOf('`', 1); if (end < 0) return null; rest = s.Substring(end + 1); return s.Substring(1, end - 1); }
            if (open == '"') { int end = s.IndexOf('"', 1); if (end < 0) return null; rest = s.Substring(end + 1); return s.Substring(1, end - 1); }
            var m = Regex.Match(s, @"^[A-Za-z_][\w$#]*");
            if (!m.Success) return null;
            rest = s.Substring(m.Length);
            return m.Value;
        }

        private static void SplitQualified(string raw, out string schema, out string name)
        {
            // Dots inside brackets, backticks or double quotes do not split. Only the last two
            // parts are kept, so "db.[a.b].c" gives schema "a.b" and name "c". A null input or a
            // trailing ';' is accepted, and an empty schema part falls back to "dbo".
            schema = "dbo"; name = "";
            raw = (raw ?? "").Trim().TrimEnd(';');
            var parts = new List<string>();
            char q = '\0'; bool inStr = false; int start = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (inStr) { if (ch == q) inStr = false; continue; }
                if (ch == '[') { inStr = true; q = ']'; continue; }
                if (ch == '`') { inStr = true; q = '`'; continue; }
                if (ch == '"') { inStr = true; q = '"'; continue; }
                if (ch == '.') { parts.Add(raw.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(raw.Substring(start));
            if (parts.Count == 1) name = UnquoteIdent(parts[0]);
            else { schema = UnquoteIdent(parts[parts.Count - 2]); name = UnquoteIdent(parts[parts.Count - 1]); }
            if (string.IsNullOrEmpty(schema)) schema = "dbo";
        }

        /// <summary>
        /// After trimming, one matching pair of delimiters is removed. A string whose first and
        /// last characters do not pair is returned unchanged.
        /// </summary>
        private static string UnquoteIdent(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length >= 2 && s[0] == '[' && s[s.Length - 1] == ']') return s.Substring(1, s.Length - 2);
            if (s.Length >= 2 && s[0] == '`' && s[s.Length - 1] == '`') return s.Substring(1, s.Length - 2);
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') return s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Returns the first comma-separated element, trimmed. A null input gives "".
        /// </summary>
        private static string FirstCsv(string s) => (s ?? "").Split(',')[0].Trim();

        // ------------------------------------------------------------------ snapshot

        public async Task<SnapshotResult> SnapshotProjectAsync(int projectId)
        {
            // All failures are caught, logged and reported through Success and Message, so callers
            // check the result rather than catching exceptions. Tables are read first because the
            // tByI map is needed to attach columns, indexes and checks. Child rows whose TableID
            // is not in the map are skipped.
            var r = new SnapshotResult();
            try
            {
                var snap = new SnapModel();
                var tByI = new Dictionary<int, SnapTable>();
                using (var conn = Open())
                {
                    using (var cmd = new SqlCommand("SELECT TableID, SchemaName, TableName, ISNULL(Definition,''), X_Position, Y_Position, ISNULL(BoxWidth,200) FROM dbo.Diagram_Tables WHERE ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                // A null schema becomes "dbo" and a null position becomes 60, and
                                // the SQL already defaults the width to 200.
                                var t = new SnapTable { Id = rdr.GetInt32(0), Schema = rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1), Name = rdr.GetString(2), Def = rdr.GetString(3),
                                    X = rdr.IsDBNull(4) ? 60 : rdr.GetInt32(4), Y = rdr.IsDBNull(5) ? 60 : rdr.GetInt32(5), W = rdr.GetInt32(6) };
                                snap.Tables.Add(t); tByI[t.Id] = t;
                            }
                    }
                    // The ORDER BY runs across the whole project, so each table's Cols list ends
                    // up in ordinal order. A null ordinal is stored as 0.
                    using (var cmd = new SqlCommand(@"SELECT c.ColumnID, c.TableID, c.ColumnName, ISNULL(c.DataType,''), c.IsPrimaryKey, c.IsForeignKey, c.IsNullable,
                         ISNULL(c.OrdinalPosition,0), c.DefaultValue, c.Description, c.DomainID, c.IsIdentity
                    FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID WHERE t.ProjectID=@P ORDER BY c.OrdinalPosition;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                int tid = rdr.GetInt32(1);
                                if (tByI.TryGetValue(tid, out var t)) t.Cols.Add(new SnapCol { Id = rdr.GetInt32(0), Name = rdr.GetString(2), Type = rdr.GetString(3),
                                    Pk = rdr.GetBoolean(4), Fk = rdr.GetBoolean(5), Nul = rdr.GetBoolean(6), Ord = rdr.GetInt32(7),
                                    Defv = rdr.IsDBNull(8) ? null : rdr.GetString(8), Descr = rdr.IsDBNull(9) ? null : rdr.GetString(9),
                                    Dom = rdr.IsDBNull(10) ? (int?)null : rdr.GetInt32(10), Ident = rdr.GetBoolean(11) });
                            }
                    }
                    using (var cmd = new SqlCommand("SELECT i.TableID, i.IndexName, i.IsUnique, ISNULL(i.ColumnList,'') FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID=i.TableID WHERE t.ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                int tid = rdr.GetInt32(0);
                                if (tByI.TryGetValue(tid, out var t)) t.Idx.Add(new SnapIdx { Name = rdr.GetString(1), Uniq = rdr.GetBoolean(2), Cols = rdr.GetString(3) });
                            }
                    }
                    using (var cmd = new SqlCommand("SELECT k.TableID, k.CheckName, ISNULL(k.Expression,'') FROM dbo.Diagram_Checks k JOIN dbo.Diagram_Tables t ON t.TableID=k.TableID WHERE t.ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                int tid = rdr.GetInt32(0);
                                if (tByI.TryGetValue(tid, out var t)) t.Chk.Add(new SnapChk { Name = rdr.GetString(1), Expr = rdr.GetString(2) });
                            }
                    }
                    // Relationships refer to table and column ids, not names, and either column id
                    // may be null. Cardinality defaults to OneToMany and IsIdentifying to false.
                    using (var cmd = new SqlCommand(@"SELECT PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, ISNULL(Cardinality,'OneToMany'), ISNULL(IsIdentifying,0), ConstraintName
                    FROM dbo.Diagram_Relationships WHERE ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                snap.Rels.Add(new SnapRel { Pt = rdr.GetInt32(0), Ft = rdr.GetInt32(1),
                                    Pc = rdr.IsDBNull(2) ? (int?)null : rdr.GetInt32(2), Fc = rdr.IsDBNull(3) ? (int?)null : rdr.GetInt32(3),
                                    Card = rdr.GetString(4), Ident = rdr.GetBoolean(5), Cn = rdr.IsDBNull(6) ? null : rdr.GetString(6) });
                            }
                    }
                    // A null comment text becomes "", and the size defaults to 180 by 90.
                    using (var cmd = new SqlCommand("SELECT CommentText, X_Position, Y_Position, ISNULL(BoxWidth,180), ISNULL(BoxHeight,90) FROM dbo.Diagram_Comments WHERE ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                                snap.Comments.Add(new SnapComment { Text = rdr.IsDBNull(0) ? "" : rdr.GetString(0), X = rdr.GetInt32(1), Y = rdr.GetInt32(2), W = rdr.GetInt32(3), H = rdr.GetInt32(4) });
                    }
                    using (var cmd = new SqlCommand("SELECT a.AreaID, a.AreaName FROM dbo.Diagram_SubjectAreas a WHERE a.ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        var areas = new Dictionary<int, SnapArea>();
                        // The area reader is fully read and closed before the per-area queries run
                        // on the same connection, and each area then costs one extra query for its
                        // table ids.
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            { var ar = new SnapArea { Name = rdr.GetString(1) }; areas[rdr.GetInt32(0)] = ar; snap.Areas.Add(ar); }
                        foreach (var kv in areas)
                        {
                            using (var c2 = new SqlCommand("SELECT TableID FROM dbo.Diagram_SubjectAreaTables WHERE AreaID=@A;", conn))
                            {
                                c2.Parameters.Add("@A", SqlDbType.Int).Value = kv.Key;
                                using (var rdr = await c2.ExecuteReaderAsync())
                                    while (await rdr.ReadAsync()) kv.Value.Tids.Add(rdr.GetInt32(0));
                            }
                        }
                    }
                    // Unlike the table query, the view query applies the position defaults of 60
                    // in SQL.
                    using (var cmd = new SqlCommand("SELECT SchemaName, ViewName, ISNULL(Definition,''), ISNULL(X_Position,60), ISNULL(Y_Position,60) FROM dbo.Diagram_Views WHERE ProjectID=@P;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                                snap.Views.Add(new SnapView { Schema = rdr.IsDBNull(0) ? "dbo" : rdr.GetString(0), Name = rdr.GetString(1), Def = rdr.GetString(2), X = rdr.GetInt32(3), Y = rdr.GetInt32(4) });
                    }
                }
                // Serialisation runs after the connection is disposed, using the default
                // JsonSerializer options on the Snap types.
                r.Json = JsonSerializer.Serialize(snap);
                r.Success = true;
            }
            catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error snapshotting project {ProjectId}.", projectId); }
            return r;
        }
    }
}
