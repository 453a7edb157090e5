/*
 * Turns a pasted DDL script into rows of the diagram model for one project. It first scans the
 * text with regular expressions, filling in-memory PTable and PView objects. CREATE TABLE comes
 * first, then views, then the ALTER TABLE keys, checks and defaults, standalone indexes, comments,
 * extended properties and trigger-based identity columns. Only then does it open one SQL
 * transaction and write tables, columns, indexes, checks, relationships and views, in that order.
 * Foreign keys are written last so that any table they reference already has an id. Any exception
 * rolls the work back and is reported in the returned OperationResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Modeling;
using SQLPlanner.Models;
using System.Linq;
using System.Text.RegularExpressions;
namespace SQLPlanner.Services
{
    public partial class DataModelerService
    {
        /// <summary>Imports a SQL DDL script (e.g. exported from SQL Server Management Studio) into the model: tables, columns,
        /// primary / foreign / unique keys, the DEFAULT, CHECK and INDEX statements, views and the table / column comments
        /// found in the script.</summary>
        public async System.Threading.Tasks.Task<OperationResult> ImportDdlAsync(int projectId, string ddl, bool replaceExisting)
        {
            // Every exit path fills and returns this result. Callers read Success and Message;
            // Updated carries the count of inserted tables.
            var r = new OperationResult();
            try
            {
                // Empty or whitespace-only input stops here, before any parsing or database work.
                if (string.IsNullOrWhiteSpace(ddl)) { r.Success = false; r.Message = "Paste or load a DDL script first."; return r; }
                // Every later pattern scans the stripped text, not the raw ddl.
                var stripped = StripDdlComments(ddl);
                // The detected dialect is passed to ParseTableItem and to the type, default and
                // expression canonicalizers. It also picks the engine name shown in the final
                // message.
                string dialect = DetectDdlDialect(stripped);
                // byKey holds each table twice: under "schema.name" and, through TryAdd, under its
                // bare name. The first table parsed keeps the bare name when two schemas share it.
                var tables = new List<PTable>(); var byKey = new Dictionary<string, PTable>(StringComparer.OrdinalIgnoreCase);
                // The local Find closes over byKey, so every later lookup resolves names only
                // against tables parsed from this script.
                PTable? Find(string qualified) => DataModelerService.Find(qualified, byKey);
                // tables
                foreach (Match m in new Regex(@"CREATE\s+(?:GLOBAL\s+|LOCAL\s+)?(?:TEMPORARY\s+|TEMP\s+)?TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>(?:\[[^\]]+\]|`[^`]+`|""[^""]+""|[^\s(.]+)(?:\s*\.\s*(?:\[[^\]]+\]|`[^`]+`|""[^""]+""|[^\s(.]+))*)\s*\(", RegexOptions.IgnoreCase).Matches(stripped))
                {
                    // open is the index just after the "(" that ends the match, and
                    // FindMatchingParen is given the index of that "(". A negative result means no
                    // balanced close was found, and the table is skipped.
                    int open = m.Index + m.Length; int close = FindMatchingParen(stripped, open - 1); if (close < 0) continue;
                    var body = stripped.Substring(open, close - open);
                    // Whitespace around the dots of a multi-part name is collapsed first. For
                    // example, "[dbo] . [Orders]" becomes "[dbo].[Orders]" before being split into
                    // Schema and Name.
                    var t = new PTable(); SplitQualified(Regex.Replace(m.Groups["name"].Value, @"\s*\.\s*", "."), out t.Schema, out t.Name);
                    // A second CREATE TABLE for the same schema and name is ignored, so the first
                    // definition in the script wins.
                    if (string.IsNullOrEmpty(t.Name) || byKey.ContainsKey(t.Schema + "." + t.Name)) continue;
                    foreach (var item in SplitTopLevel(body))
                    {
                        // Empty items, such as those left by a trailing comma, are dropped. Each
                        // remaining item is passed to ParseTableItem along with the table being
                        // built.
                        var itm = item.Trim(); if (itm.Length == 0) continue;
                        ParseTableItem(t, itm, dialect);
                    }
                    // trailing MySQL "COMMENT = '...'" clause after the definition
                    int after = StatementEnd(stripped, close + 1); var trail = stripped.Substring(close + 1, after - close - 1);
                    // Only the text between the closing ")" and the end of the statement is
                    // searched. Doubled quotes inside the literal are allowed by the pattern, and
                    // SqlLiteral turns the capture into the description text.
                    var cm = Regex.Match(trail, @"\bCOMMENT\s*=?\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
                    if (cm.Success) t.Descr = SqlLiteral(cm.Groups[1].Value);
                    // The table is registered only after its body and trailing clause are parsed,
                    // so later ALTER and COMMENT statements can find it.
                    tables.Add(t); byKey[t.Schema + "." + t.Name] = t; byKey.TryAdd(t.Name, t);
                }
                // views — kept verbatim and loaded into Diagram_Views
                var views = new List<PView>();
                // The optional prefixes accept OR REPLACE / OR ALTER, ALGORITHM=, DEFINER=, SQL
                // SECURITY and FORCE / NOFORCE ahead of VIEW.
                foreach (Match m in new Regex(@"CREATE\s+(?:OR\s+(?:REPLACE|ALTER)\s+)?(?:ALGORITHM\s*=\s*\w+\s+)?(?:DEFINER\s*=\s*\S+\s+)?(?:SQL\s+SECURITY\s+\w+\s+)?(?:(?:NO)?FORCE\s+)?VIEW\s+(?<name>[^\s(]+)", RegexOptions.IgnoreCase).Matches(stripped))
                {
                    // The view text runs from CREATE to the statement end. StripViewHeader then
                    // removes the header, and the remaining definition is stored as is.
                    int stmtEnd = StatementEnd(stripped, m.Index);
                    var def = SQLPlanner.Modeling.RepoDdlBuilder.StripViewHeader(stripped.Substring(m.Index, stmtEnd - m.Index)).Trim();
                    SplitQualified(m.Groups["name"].Value, out var vs, out var vn);
                    // A view whose name or body ends up empty is silently dropped.
                    if (vn.Length > 0 && def.Length > 0) views.Add(new PView { Schema = vs, Name = vn, Body = def });
                }

                // A script with neither tables nor views fails here without touching the database.
                if (tables.Count == 0 && views.Count == 0) { r.Success = false; r.Message = "No CREATE TABLE or CREATE VIEW statements were found in the script."; return r; }

                // foreign keys from ALTER TABLE ... ADD [CONSTRAINT x] FOREIGN KEY (c) REFERENCES t(r)
                foreach (Match m in new Regex(@"ALTER\s+TABLE\s+(?:ONLY\s+)?(?<t>[^\s(]+)(?:(?!\bALTER\s+TABLE\b|\bCREATE\b|\bGO\b)[^;])*?(?:CONSTRAINT\s+(?<n>[^\s(]+)\s+)?FOREIGN\s+KEY\s*\((?<c>[^)]+)\)\s*REFERENCES\s+(?<rt>[^\s(]+)\s*\((?<rc>[^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Matches(stripped))
                {
                    // An ALTER on a table that Find does not resolve is ignored. Stopping at ";",
                    // GO or the next ALTER TABLE / CREATE keeps the constraint within the same
                    // statement as its table.
                    var t = Find(m.Groups["t"].Value); if (t == null) continue;
                    // The referenced table is stored as "schema.name" text, not resolved here. It
                    // is looked up against table ids only when relationships are written.
                    SplitQualified(m.Groups["rt"].Value, out var rs, out var rn);
                    // Name stays null when no CONSTRAINT clause was present; a name is generated
                    // when the relationship row is inserted.
                    t.Fks.Add(new PFk
                    {
                        Name = m.Groups["n"].Success ? UnquoteIdent(m.Groups["n"].Value) : null,
                        Cols = CsvIdents(m.Groups["c"].Value),
                        RefTable = rs + "." + rn,
                        RefCols = CsvIdents(m.Groups["rc"].Value),
                    });
                }
                // primary keys
                foreach (Match m in new Regex(@"ALTER\s+TABLE\s+(?:ONLY\s+)?(?<t>[^\s(]+)(?:(?!\bALTER\s+TABLE\b|\bCREATE\b|\bGO\b)[^;])*?(?:CONSTRAINT\s+[^\s(]+\s+)?PRIMARY\s+KEY\s*(?:CLUSTERED|NONCLUSTERED)?\s*\((?<c>[^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Matches(stripped))
                { var t = Find(m.Groups["t"].Value); t?.PkCols.AddRange(CsvIdents(m.Groups["c"].Value)); }
                // unique constraints
                foreach (Match m in new Regex(@"ALTER\s+TABLE\s+(?:ONLY\s+)?(?<t>[^\s(]+)(?:(?!\bALTER\s+TABLE\b|\bCREATE\b|\bGO\b)[^;])*?(?:CONSTRAINT\s+(?<n>[^\s(]+)\s+)?UNIQUE\s*
(?:CLUSTERED|NONCLUSTERED)?\s*\((?<c>[^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Matches(stripped))
                {
                    // A UNIQUE constraint on an unknown table is ignored.
                    var t = Find(m.Groups["t"].Value); if (t == null) continue;
                    // Without a constraint name the index is called "UQ_" plus the table name. The
                    // columns are joined with "," and no space, while CREATE INDEX below uses ",
                    // ". The uniqueness test for foreign keys splits on "," and trims, so it
                    // handles both forms.
                    t.Idx.Add(new PIdx { Name = m.Groups["n"].Success ? UnquoteIdent(m.Groups["n"].Value) : "UQ_" + t.Name, Unique = true, Cols = string.Join(",", CsvIdents(m.Groups["c"].Value)) });
                }
                // check constraints (balanced paren capture — the expression may span lines)
                foreach (Match m in new Regex(@"ALTER\s+TABLE\s+(?:ONLY\s+)?(?<t>[^\s(]+)(?:(?!\bALTER\s+TABLE\b|\bCREATE\b|\bGO\b)[^;])*?CONSTRAINT\s+(?<n>[^\s(]+)\s+CHECK\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline).Matches(stripped))
                {
                    // CHECK constraints are read only when they carry a CONSTRAINT name, because
                    // the pattern requires one.
                    var t = Find(m.Groups["t"].Value); if (t == null) continue;
                    // The match ends on the "(" after CHECK, so open points at that parenthesis.
                    // The balanced search lets the expression contain nested parentheses and line
                    // breaks.
                    int open = m.Index + m.Length - 1; int close = FindMatchingParen(stripped, open);
                    // close > open rejects a failed search (-1). The text between the parentheses
                    // is canonicalized for the detected dialect before it is stored.
                    if (close > open) t.Chk.Add(new PChk { Name = UnquoteIdent(m.Groups["n"].Value), Expr = SQLPlanner.Modeling.ExpressionCanonicalizer.ToCanonical(stripped.Substring(open + 1, close - open - 1), dialect) });
                }
                // default constraints (SQL Server "ALTER TABLE ... ADD [CONSTRAINT x] DEFAULT (expr) FOR [col]")
                foreach (Match m in new Regex(@"ALTER\s+TABLE\s+(?<t>[^\s(]+)\s+ADD\s+(?:CONSTRAINT\s+[^\s(]+\s+)?DEFAULT\s+(?<d>\((?>[^()]+|\((?<x>)|\)(?<-x>))*\)|N?'(?:[^']|'')*'|[^\s;]+)\s+FOR\s+(?<c>\[[^\]]+\]|""[^""]+""|\w+)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Matches(stripped))
                { var t = Find(m.Groups["t"].Value); var c = t?.Cols.FirstOrDefault(x => string.Equals(x.Name, UnquoteIdent(m.Groups["c"].Value), StringComparison.OrdinalIgnoreCase)); if (c != null) c.Default = m.Groups["d"].Value.Trim(); }
                // standalone CREATE INDEX
                foreach (Match m in new Regex(@"CREATE\s+(?<u>UNIQUE\s+)?(?:CLUSTERED\s+|NONCLUSTERED\s+)?INDEX\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<n>[^\s(]+)\s+ON\s+(?:ONLY\s+)?(?<t>[^\s(]+)\s*(?:USING\s+\w+\s*)?\((?<c>[^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Matches(stripped))
                {
                    // An index on a table not created in this script is ignored.
                    var t = Find(m.Groups["t"].Value); if (t == null) continue;
                    // Each column entry is trimmed and loses its ASC/DESC suffix, then is
                    // unquoted; only DESC is put back. For example, "[Name] ASC" becomes "Name"
                    // and "[Created] DESC" becomes "Created DESC". Entries that end up empty are
                    // removed.
                    var cols = SplitTopLevel(m.Groups["c"].Value).Select(c => { var v = c.Trim(); bool desc = Regex.IsMatch(v, @"\sDESC$", RegexOptions.IgnoreCase); return UnquoteIdent(Regex.Replace(v, @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase)) + (desc ? " DESC" : ""); }).Where(c => c.Length > 0);
                    // The unique flag comes from whether the optional UNIQUE keyword matched.
                    t.Idx.Add(new PIdx { Name = UnquoteIdent(m.Groups["n"].Value), Unique = m.Groups["u"].Success, Cols = string.Join(", ", cols) });
                }
                // COMMENT ON TABLE/COLUMN (PostgreSQL / Oracle documentation style)
                foreach (Match m in Regex.Matches(stripped, @"COMMENT\s+ON\s+(?<k>TABLE|COLUMN)\s+(?<o>[^\s]+)\s+IS\s+'(?<v>(?:[^']|'')*)'", RegexOptions.IgnoreCase))
                {
                    // The object name is taken up to the first whitespace, and the comment text is
                    // unescaped by SqlLiteral.
                    var o = m.Groups["o"].Value; var txt = SqlLiteral(m.Groups["v"].Value);
                    // For COLUMN the name is split at its last dot. For example,
                    // "public.orders.status" gives table "public.orders" and column "status". A
                    // name without a dot, or one starting with a dot, is ignored.
                    if (m.Groups["k"].Value.Equals("TABLE", StringComparison.OrdinalIgnoreCase)) { var t = Find(o); if (t != null) t.Descr = txt; }
                    else { int dot = o.LastIndexOf('.'); if (dot > 0) { var t = Find(o.Substring(0, dot)); var c = t?.Cols.FirstOrDefault(x => string.Equals(x.Name, UnquoteIdent(o.Substring(dot + 1)), StringComparison.OrdinalIgnoreCase)); if (c != null) c.Descr = txt; } }
                }
                // MS_Description extended properties (SQL Server documentation convention)
                foreach (Match m in Regex.Matches(stripped, @"sp_addextendedproperty\b", RegexOptions.IgnoreCase))
                {
                    // Each call is cut off at its statement end, so only that call's literals are
                    // collected.
                    int end = StatementEnd(stripped, m.Index); var cmd = stripped.Substring(m.Index, end - m.Index);
                    // Every quoted literal, with or without the N prefix, is collected in order.
                    // The name is at [0] and the value at [1], and the level type/name pairs
                    // follow.
                    var lits = Regex.Matches(cmd, @"N?'((?:[^']|'')*)'").Select(x => SqlLiteral(x.Groups[1].Value)).ToList();
                    // Calls with fewer than six literals, or for any property other than
                    // MS_Description, are skipped.
                    if (lits.Count < 6 || !lits[0].Equals("MS_Description", StringComparison.OrdinalIgnoreCase)) continue;
                    // The table name is the literal right after "TABLE"; a call where TABLE is the
                    // last literal is skipped.
                    int objIdx = lits.FindIndex(x => x.Equals("TABLE", StringComparison.OrdinalIgnoreCase));
                    if (objIdx < 0 || objIdx + 1 >= lits.Count) continue;
                    // For example, 'MS_Description','Customer
                    // name','SCHEMA','sales','TABLE','Customer','COLUMN','Name' targets
                    // sales.Customer. The schema defaults to dbo when literal [2] is not SCHEMA.
                    string schema = lits.Count > 3 && lits[2].Equals("SCHEMA", StringComparison.OrdinalIgnoreCase) ? lits[3] : "dbo";
                    var t = Find(schema + "." + lits[objIdx + 1]); if (t == null) continue;
                    // Without a COLUMN literal the value describes the table. Otherwise it goes to
                    // the column named by the following literal, if that column exists.
                    int ci = lits.FindIndex(x => x.Equals("COLUMN", StringComparison.OrdinalIgnoreCase));
                    if (ci < 0) t.Descr = lits[1];
                    else if (ci + 1 < lits.Count) { var c = t.Cols.FirstOrDefault(x => string.Equals(x.Name, lits[ci + 1], StringComparison.OrdinalIgnoreCase)); if (c != null) c.Descr = lits[1]; }
                }
                // Oracle autoincrement pattern: BEFORE INSERT trigger using {seq}.NEXTVAL sets the PK column → identity column
                foreach (Match m in Regex.Matches(stripped, @"CREATE\s+(?:OR\s+REPLACE\s+)?TRIGGER\s+\S+\s+BEFORE\s+INSERT\s+ON\s+(?<t>[^\s]+)[\s\S]*?NEXTVAL\s+INTO\s+:NEW\.""?(?<c>[\w$#]+)""?", RegexOptions.IgnoreCase))
                {
                    // The pattern needs a BEFORE INSERT trigger whose body selects a NEXTVAL INTO
                    // :NEW.column. The target column must already exist on a parsed table.
                    var t = Find(m.Groups["t"].Value); var c = t?.Cols.FirstOrDefault(x => string.Equals(x.Name, m.Groups["c"].Value, StringComparison.OrdinalIgnoreCase));
                    // Such a column is treated as an identity column and also made NOT NULL.
                    if (c != null) { c.Identity = true; c.NotNull = true; }
                }

                // ---------- persist ----------
                int nT = 0, nC = 0, nR = 0, nI = 0, nK = 0, nV = 0; var skipped = new List<string>();
                // Every command below runs on this one connection and transaction. Nothing is
                // visible until the commit near the end, and an exception before that leaves the
                // transaction uncommitted when it is disposed.
                using (var conn = Open()) using (var tx = (SqlTransaction)await conn.BeginTransactionAsync())
                {
                    // Clearing runs inside the same transaction, so a failed import also undoes
                    // the clear.
                    if (replaceExisting) await ClearProjectDeepAsync(conn, tx, projectId);
                    // tid maps "schema.name" and bare name to TableID; cid maps
                    // "TableID|ColumnName" to ColumnID. Both ignore case and are seeded from rows
                    // already in the project.
                    var tid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var cid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // New tables start at y = 40, or 320 below the lowest existing table.
                    int startY = 40;
                    using (var cmd = new SqlCommand(@"SELECT t.TableID, t.SchemaName, t.TableName, c.ColumnID, c.ColumnName, t.Y_Position
                        FROM dbo.Diagram_Tables t LEFT JOIN dbo.Diagram_Columns c ON c.TableID = t.TableID
                       WHERE t.ProjectID = @P;", conn, tx))
                    {
                        cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                        using var rdr = await cmd.ExecuteReaderAsync();
                        while (await rdr.ReadAsync())
                        {
                            int id = rdr.GetInt32(0);
                            // As with byKey, the bare name keeps the first id seen.
                            tid[rdr.GetString(1) + "." + rdr.GetString(2)] = id; tid.TryAdd(rdr.GetString(2), id);
                            // The LEFT JOIN yields a row with a NULL ColumnID for a table without
                            // columns. Such rows only register the table.
                            if (!rdr.IsDBNull(3)) cid[id + "|" + rdr.GetString(4)] = rdr.GetInt32(3);
                            // The reader returns one row per column, so the same table's Y
                            // repeats; taking the maximum is unaffected.
                            startY = System.Math.Max(startY, rdr.GetInt32(5) + 320);
                        }
                    }
                    // Tables per grid row is ceil(sqrt(count)) kept between 3 and 6. For example,
                    // 2 tables give 3, 10 give 4, and 50 give 6.
                    int perRow = System.Math.Clamp((int)System.Math.Ceiling(System.Math.Sqrt(System.Math.Max(1, tables.Count))), 3, 6);
                    int colInRow = 0, rowHeight = 0, y = startY; var imported = new List<(PTable t, int id)>();
                    foreach (var t in tables)
                    {
                        // A table whose schema and name already exist in the project is not
                        // re-imported or updated, and its foreign keys are not added either.
                        if (tid.ContainsKey(t.Schema + "." + t.Name)) { skipped.Add(t.Schema + "." + t.Name + " (already in the model)"); continue; }
                        // PK columns found in ALTER TABLE statements are flagged here, just before
                        // insertion. Unknown PK names are ignored.
                        foreach (var pk in t.PkCols) { var c = t.Cols.FirstOrDefault(c => string.Equals(c.Name, pk, StringComparison.OrdinalIgnoreCase)); if (c != null) { c.Pk = true; c.NotNull = true; } }
                        // Columns are 320 apart starting at x = 40. The row height is the tallest
                        // box estimate, 46 plus 22 per column; a 5-column table needs 156.
                        int x = 40 + colInRow * 320; rowHeight = System.Math.Max(rowHeight, 46 + 22 * t.Cols.Count);
                        int tableId;
                        using (var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Tables (ProjectID, SchemaName, TableName, X_Position, Y_Position, BoxWidth, Definition)
                          OUTPUT INSERTED.TableID VALUES (@P,@S,@N,@X,@Y,200,@D);", conn, tx))
                        {
                            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId; cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 256).Value = t.Schema;
                            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 256).Value = t.Name; cmd.Parameters.Add("@X", System.Data.SqlDbType.Int).Value = x;
                            cmd.Parameters.Add("@Y", System.Data.SqlDbType.Int).Value = y; cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar).Value = (object)t.Descr ?? System.DBNull.Value;
                            // OUTPUT INSERTED.TableID returns the new identity in the same round
                            // trip.
                            tableId = (int)await cmd.ExecuteScalarAsync()!;
                        }
                        // When a row fills, y moves down by the tallest box plus a 60 gap, and the
                        // height resets for the next row.
                        colInRow++; if (colInRow >= perRow) { colInRow = 0; y += rowHeight + 60; rowHeight = 0; }
                        // The new id is recorded so foreign keys parsed from later tables can
                        // target this one.
                        tid[t.Schema + "." + t.Name] = tableId; tid.TryAdd(t.Name, tableId); nT++; imported.Add((t, tableId));
                        // OrdinalPosition is 1-based and follows the parse order of the columns.
                        int ord = 1;
                        foreach (var c in t.Cols)
                        {
                            string type = SQLPlanner.Modeling.TypeCanonicalizer.ToCanonical(c.Type, dialect);
                            // For SQL Server the leading type word is lowercased, so a canonical
                            // NVARCHAR(50) is stored as nvarchar(50). The pattern stops at "(",
                            // which leaves arguments alone.
                            if (dialect == "SqlServer") type = Regex.Replace(type, @"^[A-Za-z_][A-Za-z0-9_ ]*", w => w.Value.ToLowerInvariant());
                            string? dflt = SQLPlanner.Modeling.DefaultCanonicalizer.ToCanonical(c.Default, type, dialect);
                            // A canonical default longer than the 512-character parameter is
                            // dropped rather than truncated.
                            if (dflt != null && dflt.Length > 512) dflt = null;
                            using var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrdinalPosition, DefaultValue, Description, IsIdentity)
                              OUTPUT INSERTED.ColumnID VALUES (@T,@N,@D,@PK,0,@NU,@O,@DF,@DS,@ID);", conn, tx);
                            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId; cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 256).Value = c.Name;
                            cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar, 256).Value = type; cmd.Parameters.Add("@PK", System.Data.SqlDbType.Bit).Value = c.Pk;
                            // A column is nullable only when it is neither NOT NULL nor part of
                            // the primary key.
                            cmd.Parameters.Add("@NU", System.Data.SqlDbType.Bit).Value = !c.NotNull && !c.Pk; cmd.Parameters.Add("@O", System.Data.SqlDbType.Int).Value = ord++;
                            cmd.Parameters.Add("@DF", System.Data.SqlDbType.NVarChar, 512).Value = (object?)dflt ?? System.DBNull.Value;
                            cmd.Parameters.Add("@DS", System.Data.SqlDbType.NVarChar).Value = (object?)c.Descr ?? System.DBNull.Value; cmd.Parameters.Add("@ID", System.Data.SqlDbType.Bit).Value = c.Identity;
                            // The "TableID|ColumnName" key lets the relationship pass below find
                            // column ids.
                            cid[tableId + "|" + c.Name] = (int)(await cmd.ExecuteScalarAsync()!); nC++;
                        }
                        foreach (var idx in t.Idx)
                        {
                            // Indexes with no columns, or with a column list longer than the
                            // 1024-character parameter, are skipped without being recorded in
                            // skipped.
                            if (idx.Cols.Length == 0 || idx.Cols.Length > 1024) continue;
                            using var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Indexes (TableID, IndexName, IsUnique, ColumnList) VALUES (@T,@N,@U,@C);", conn, tx);
                            // Indexes parsed here always carry a name, so the "IX_" fallback only
                            // covers a null Name.
                            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId; cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 256).Value = idx.Name ?? "IX_" + t.Name;
                            cmd.Parameters.Add("@U", System.Data.SqlDbType.Bit).Value = idx.Unique; cmd.Parameters.Add("@C", System.Data.SqlDbType.NVarChar, 1024).Value = idx.Cols;
                            await cmd.ExecuteNonQueryAsync(); nI++;
                        }
                        foreach (var ck in t.Chk)
                        {
                            // Checks with an empty expression, or one longer than 2048 characters,
                            // are skipped silently.
                            if (ck.Expr.Length == 0 || ck.Expr.Length > 2048) continue;
                            using var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Checks (TableID, CheckName, Expression) VALUES (@T,@N,@E);", conn, tx);
                            // The fallback name numbers with nK + 1, a count shared across all
                            // tables in this import.
                            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId; cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 256).Value = ck.Name ?? "CK_" + t.Name + "_" + (nK + 1);
                            cmd.Parameters.Add("@E", System.Data.SqlDbType.NVarChar, 2048).Value = ck.Expr; await cmd.ExecuteNonQueryAsync(); nK++;
                        }
                    }
                    // Closes a partly filled last row, so y ends up below every new table and the
                    // views are placed there.
                    if (colInRow > 0) y += rowHeight + 60;

                    // relationships — after all tables exist so forward references resolve
                    var fkNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Only tables inserted in this call get relationships; ord holds the TableID
                    // returned by the insert.
                    foreach (var (t, ord) in imported)
                    {
                        foreach (var fk in t.Fks)
                        {
                            // A foreign key with no columns produces nothing.
                            if (fk.Cols.Count == 0) continue;
                            // The parent is looked up by "schema.name" first, then by the last
                            // name segment. A parent that is in neither the script nor the project
                            // is recorded as skipped.
                            if (!tid.TryGetValue(fk.RefTable, out int parentTid))
                            {
                                string last = fk.RefTable.Contains('.') ? fk.RefTable.Substring(fk.RefTable.LastIndexOf('.') + 1) : fk.RefTable;
                                if (!tid.TryGetValue(last, out parentTid)) { skipped.Add("foreign key on " + t.Name + " (parent " + fk.RefTable + " not found)"); continue; }
                            }
                            // Without explicit referenced columns, the parent's PK columns are
                            // used, but only when the parent was imported in this call. A parent
                            // that was already in the model yields an empty list, which then fails
                            // the count check.
                            var refCols = fk.RefCols.Count > 0 ? fk.RefCols : (imported.FirstOrDefault(x => x.id == parentTid).t?.Cols.Where(c => c.Pk).Select(c => c.Name).ToList() ?? new List<string>());
                            // The child and parent column lists must pair up one to one.
                            if (refCols.Count != fk.Cols.Count) { skipped.Add("foreign key on " + t.Name + " (column count mismatch)"); continue; }
                            // The generated name is "FK_", then the child table, then the last
                            // segment of the parent name.
                            string baseName = fk.Name ?? "FK_" + t.Name + "_" + (fk.RefTable.Contains('.') ? fk.RefTable.Substring(fk.RefTable.LastIndexOf('.') + 1) : fk.RefTable);
                            // A clash gets a numeric suffix starting at 2, for example
                            // FK_Order_Customer, FK_Order_Customer_2, FK_Order_Customer_3.
                            string name = baseName; int suffix = 2; while (!fkNames.Add(name)) name = baseName + "_" + suffix++;
                            // The relationship is identifying when every foreign key column is
                            // also a primary key column of the child.
                            bool ident = fk.Cols.All(fc => t.Cols.Any(c => c.Pk && string.Equals(c.Name, fc, StringComparison.OrdinalIgnoreCase)));
                            var fkKey = string.Join(",", fk.Cols.Select(x => x.ToLowerInvariant()).OrderBy(x => x));
                            // The sorted, lowercased foreign key columns are compared with the
                            // child's PK columns and with each unique index's columns, stripped of
                            // ASC/DESC. If any set is equal, each child row can point at a parent
                            // only once, so the cardinality becomes OneToZeroOrOne.
                            bool fkUnique = string.Join(",", t.Cols.Where(c => c.Pk).Select(c => c.Name.ToLowerInvariant()).OrderBy(x => x)) == fkKey
                                || t.Idx.Any(i => i.Unique && string.Join(",", i.Cols.Split(',').Select(x => Regex.Replace(x.Trim(), @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase).ToLowerInvariant()).OrderBy(x => x)) == fkKey);
                            // One relationship row is written per column pair, all sharing one
                            // constraint name. nR still counts the whole foreign key once.
                            for (int i = 0; i < fk.Cols.Count; i++)
                            {
                                // A column name that was not inserted leaves the id at 0.
                                cid.TryGetValue(ord + "|" + fk.Cols[i], out int childCid);
                                cid.TryGetValue(parentTid + "|" + refCols[i], out int parCid);
                                using (var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Relationships
                                      (ProjectID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, Cardinality, IsIdentifying, ConstraintName)
                                  VALUES (@P,@Pt,@Ft,@Pc,@Fc,@Card,@I,@Cn);", conn, tx))
                                {
                                    cmd.Parameters.Add("@Card", System.Data.SqlDbType.NVarChar, 40).Value = fkUnique ? "OneToZeroOrOne" : "OneToMany";
                                    cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId; cmd.Parameters.Add("@Pt", System.Data.SqlDbType.Int).Value = parentTid;
                                    // An id of 0 is stored as NULL rather than pointing at a row
                                    // that does not exist.
                                    cmd.Parameters.Add("@Ft", System.Data.SqlDbType.Int).Value = ord; cmd.Parameters.Add("@Pc", System.Data.SqlDbType.Int).Value = parCid > 0 ? parCid : System.DBNull.Value;
                                    cmd.Parameters.Add("@Fc", System.Data.SqlDbType.Int).Value = childCid > 0 ? childCid : System.DBNull.Value; cmd.Parameters.Add("@I", System.Data.SqlDbType.Bit).Value = ident;
                                    cmd.Parameters.Add("@Cn", System.Data.SqlDbType.NVarChar, 256).Value = name; await cmd.ExecuteNonQueryAsync();
                                }
                                // Only child columns that were actually found get IsForeignKey
                                // set. Every column was inserted with 0 for that flag.
                                if (childCid > 0)
                                    using (var cmd = new SqlCommand(@"UPDATE dbo.Diagram_Columns SET IsForeignKey=1 WHERE ColumnID=@C;", conn, tx))
                                    { cmd.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = childCid; await cmd.ExecuteNonQueryAsync(); }
                            }
                            nR++;
                        }
                    }

                    // views — laid out beneath the tables so they don't overlap
                    int vx = 40;
                    // Views go in a single row at the y below the new tables, 240 apart starting
                    // at x = 40. Existing views with the same name are not checked.
                    foreach (var v in views)
                    {
                        using (var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Views (ProjectID, SchemaName, ViewName, Definition, X_Position, Y_Position) VALUES (@P,@S,@N,@D,@X,@Y);", conn, tx))
                        {
                            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                            cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 256).Value = v.Schema;
                            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 256).Value = v.Name;
                            cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar).Value = v.Body;
                            cmd.Parameters.Add("@X", System.Data.SqlDbType.Int).Value = vx;
                            cmd.Parameters.Add("@Y", System.Data.SqlDbType.Int).Value = y;
                            await cmd.ExecuteNonQueryAsync(); vx += 240; nV++;
                        }
                    }

                    // The project stamp is written in the same transaction just before the commit,
                    // so it is stored only if the whole import succeeds.
                    await StampProjectAsync(conn, tx, projectId); await tx.CommitAsync();
                }
                // Updated reports only the number of tables inserted, not columns or other
                // objects.
                r.Success = true; r.Updated = nT;
                var inDialect = SQLPlanner.Modeling.DbEngineCatalog.Get(dialect);
                // The message lists at most the first five skip reasons, followed by "(+N more)"
                // for the rest.
                r.Message = $"Imported {nT} table(s), {nC} column(s), {nR} relationship(s), {nI} index(es), {nK} check(s), {nV} view(s) (script read as {inDialect.DisplayName}).{(skipped.Count > 0 ? " Skipped: " + string.Join("; ", skipped.Take(5)) + (skipped.Count > 5 ? $" (+{skipped.Count - 5} more)" : "") + "." : "")}";
            }
            catch (System.Exception ex) { r.Success = false; r.Message = "Import failed: " + ex.Message; _logger.LogError(ex, "Error importing DDL into project {ProjectId}.", projectId); }
            // On failure, Message holds the exception text and the error is logged with the
            // project id.
            return r;
        }
    }
}
