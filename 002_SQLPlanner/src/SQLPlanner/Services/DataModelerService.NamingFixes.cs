/*
 * Renames a project's diagram tables, columns, views, indexes and foreign-key constraints to match
 * its naming rules, and provides helpers for parsing CREATE TABLE scripts. ApplyNamingFixesAsync
 * loads the rules, then works through the object kinds in a fixed order inside one transaction:
 * tables, then columns (pushing each rename into the column lists of indexes on the same table),
 * views, index names, blank FK names, and finally FK names that are already set. It commits once
 * at the end and reports how many names it changed. The parsing helpers guess the source dialect
 * from its keywords, read a column's type with its size arguments, find where a statement ends,
 * unescape quoted literals and split identifier lists.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>Reverse engineering from DDL and naming-standard autofix.</summary>
public partial class DataModelerService : IDataModelerService
{
    // ====================================================================
    //  Naming-standards autofix
    //  Renames every object so it complies with the project's rules.
    //  Column renames cascade to the column lists of indexes on the same
    //  table, so nothing is left dangling.
    // ====================================================================
    public async Task<OperationResult> ApplyNamingFixesAsync(int projectId)
    {
        // The method returns a result rather than throwing: Success, Updated and Message are
        // filled on commit, and only Success and Message are filled on failure.
        var r = new OperationResult();
        try
        {
            var rules = await GetNamingRulesAsync(projectId);
            int fixedCount = 0;
            // Every command below is given tx, because SqlClient rejects a command on a connection
            // that has a pending local transaction unless the command is enlisted in it.
            using var conn = Open();
            using var tx = (SqlTransaction)(await conn.BeginTransactionAsync());

            // ---- tables ---------------------------------------------
            var tables = new List<(int id, string name)>();
            // Each query is read into a list before any UPDATE runs, because an open data reader
            // blocks other commands on the same connection.
            using (var cmd = new SqlCommand(
                "SELECT TableID, TableName FROM dbo.Diagram_Tables WHERE ProjectID=@P;", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) tables.Add((rdr.GetInt32(0), rdr.GetString(1)));
            }
            foreach (var t in tables)
            {
                var newName = SuggestName(t.name, rules.TableCase, rules.TablePrefix, rules.DisallowSpaces);
                // A name is left unchanged when SuggestName returns null or when the suggestion is
                // longer than MaxLen. Each kind of object below follows the same rule.
                if (newName == null || newName.Length > rules.MaxLen) continue;
                using var cmd = new SqlCommand("UPDATE dbo.Diagram_Tables SET TableName=@N WHERE TableID=@T;", conn, tx);
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = newName;
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = t.id;
                await cmd.ExecuteNonQueryAsync();
                fixedCount++;
            }

            // ---- columns --------------------------------------------
            var cols = new List<(int id, int tab, string name)>();
            using (var cmd = new SqlCommand(
                @"SELECT c.ColumnID, c.TableID, c.ColumnName FROM dbo.Diagram_Columns c
                   JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID WHERE t.ProjectID=@P;", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) cols.Add((rdr.GetInt32(0), rdr.GetInt32(1), rdr.GetString(2)));
            }
            // indexes are needed to cascade column renames
            var idx = new List<(int id, int tab, string name, string csv)>();
            // Index rows are loaded before the column loop so that each column rename can be
            // copied into the stored column lists of that table's indexes.
            using (var cmd = new SqlCommand(
                @"SELECT i.IndexID, i.TableID, i.IndexName, ISNULL(i.ColumnList,'') FROM dbo.Diagram_Indexes i
                   JOIN dbo.Diagram_Tables t ON t.TableID=i.TableID WHERE t.ProjectID=@P;", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) idx.Add((rdr.GetInt32(0), rdr.GetInt32(1), rdr.GetString(2), rdr.GetString(3)));
            }

            foreach (var c in cols)
            {
                var oldName = c.name;
                // Columns pass an empty prefix, so only the column case rule and the space rule
                // apply to them.
                var sugg = SuggestName(oldName, rules.ColumnCase, "", rules.DisallowSpaces);
                if (sugg == null || sugg.Length > rules.MaxLen) continue;
                using (var cmd = new SqlCommand("UPDATE dbo.Diagram_Columns SET ColumnName=@N WHERE ColumnID=@C;", conn, tx))
                {
                    cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = sugg;
                    cmd.Parameters.Add("@C", SqlDbType.Int).Value = c.id;
                    await cmd.ExecuteNonQueryAsync();
                    fixedCount++;
                }
                // rename any index column list containing the old name
                for (int i = 0; i < idx.Count; i++)
                {
                    // Column names are only unique within a table, so only indexes on the renamed
                    // column's own table are rewritten.
                    if (idx[i].tab != c.tab) continue;
                    // Entries are trimmed and matched without regard to case, and the list is
                    // rejoined without spaces. For example, renaming id to Id turns "id, Name"
                    // into "Id,Name".
                    var parts = idx[i].csv.Split(',').Select(p => p.Trim()).ToArray();
                    bool ch = false;
                    for (int i2 = 0; i2 < parts.Length; i2++)
                        if (string.Equals(parts[i2], oldName, StringComparison.OrdinalIgnoreCase)) { parts[i2] = sugg!; ch = true; }
                    if (!ch) continue;
                    string csv = string.Join(",", parts);
                    // Storing the rewritten list back into idx matters when two columns of the
                    // same table are renamed. Without it, the second update would start from the
                    // old text and overwrite the first column's change.
                    idx[i] = (idx[i].id, idx[i].tab, idx[i].name, csv);
                    using var cmd = new SqlCommand("UPDATE dbo.Diagram_Indexes SET ColumnList=@L WHERE IndexID=@I;", conn, tx);
                    cmd.Parameters.Add("@L", SqlDbType.NVarChar, 512).Value = csv;
                    cmd.Parameters.Add("@I", SqlDbType.Int).Value = idx[i].id;
                    // These column-list rewrites are not added to fixedCount. Only direct renames
                    // are counted.
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            // ---- views ----------------------------------------------
            var views = new List<(int id, string name)>();
            using (var cmd = new SqlCommand("SELECT ViewID, ViewName FROM dbo.Diagram_Views WHERE ProjectID=@P;", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) views.Add((rdr.GetInt32(0), rdr.GetString(1)));
            }
            foreach (var v in views)
            {
                // Views, index names and FK names all pass "Any" as the case argument, so their
                // names are checked only against a prefix and the space rule.
                var ns = SuggestName(v.name, "Any", rules.ViewPrefix, rules.DisallowSpaces);
                if (ns == null || ns.Length > rules.MaxLen) continue;
                using var cmd = new SqlCommand("UPDATE dbo.Diagram_Views SET ViewName=@N WHERE ViewID=@V;", conn, tx);
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = ns;
                cmd.Parameters.Add("@V", SqlDbType.Int).Value = v.id;
                await cmd.ExecuteNonQueryAsync();
                fixedCount++;
            }

            // ---- indexes ----------------------------------------------
            foreach (var i in idx)
            {
                // This loop changes IndexName only. The ColumnList values rewritten above are left
                // as they are.
                var ni = SuggestName(i.name, "Any", rules.IndexPrefix, rules.DisallowSpaces);
                if (ni == null || ni.Length > rules.MaxLen) continue;
                using var cmd = new SqlCommand("UPDATE dbo.Diagram_Indexes SET IndexName=@N WHERE IndexID=@I;", conn, tx);
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = ni;
                cmd.Parameters.Add("@I", SqlDbType.Int).Value = i.id;
                await cmd.ExecuteNonQueryAsync();
                fixedCount++;
            }

            // ---- FK constraint names: fill in any still blank -----------
            if (!string.IsNullOrEmpty(rules.FkPrefix))
            {
                // This pass runs only when an FK prefix is configured. It builds a name for each
                // relationship whose ConstraintName is null or empty.
                var unnamed = new List<(int id, string pt, string f)>();
                using (var cmd = new SqlCommand(
                    @"SELECT r.RelID, pt.TableName, ft.TableName
                        FROM dbo.Diagram_Relationships r
                        JOIN dbo.Diagram_Tables pt ON pt.TableID = r.PrimaryTableID
                        JOIN dbo.Diagram_Tables ft ON ft.TableID = r.ForeignTableID
                       WHERE r.ProjectID=@P AND (r.ConstraintName IS NULL OR r.ConstraintName='');", conn, tx))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync()) unnamed.Add((rdr.GetInt32(0), rdr.GetString(1), rdr.GetString(2)));
                }
                foreach (var fc in unnamed)
                {
                    // The foreign table's name comes first and the primary table's second, with
                    // spaces turned into underscores. With prefix FK_, foreign table "Order Lines"
                    // and primary table Orders, the result is FK_Order_Lines_Orders.
                    var fk = rules.FkPrefix + fc.f.Replace(" ", "_") + "_" + fc.pt.Replace(" ", "_");
                    if (fk.Length > rules.MaxLen) continue;
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.Diagram_Relationships SET ConstraintName=@N WHERE RelID=@R;", conn, tx);
                    cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = fk;
                    cmd.Parameters.Add("@R", SqlDbType.Int).Value = fc.id;
                    await cmd.ExecuteNonQueryAsync();
                    fixedCount++;
                }
            }

            // ---- FK constraint names, pass 2 ------------------------------
            //   Relationships that already have a name can still be
            //   non-compliant, so run those through the FK rules too.
            {
                // This query runs inside the same transaction, so it also returns the names filled
                // in by the previous pass. Those names are then run through SuggestName with the
                // FK prefix as well.
                var rels = new List<(int id, string name)>();
                using (var cmd = new SqlCommand(
                    "SELECT RelID, ConstraintName FROM dbo.Diagram_Relationships WHERE ProjectID=@P AND ConstraintName IS NOT NULL AND ConstraintName<>'';", conn, tx))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync()) rels.Add((rdr.GetInt32(0), rdr.GetString(1)));
                }
                foreach (var (rid, orig) in rels)
                {
                    var ns2 = SuggestName(orig, "Any", rules.FkPrefix, rules.DisallowSpaces);
                    if (ns2 == null || ns2.Length > rules.MaxLen) continue;
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.Diagram_Relationships SET ConstraintName=@N WHERE RelID=@R;", conn, tx);
                    cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = ns2;
                    cmd.Parameters.Add("@R", SqlDbType.Int).Value = rid;
                    await cmd.ExecuteNonQueryAsync();
                    fixedCount++;
                }
            }

            // Nothing is committed until all six stages succeed. The count therefore describes
            // changes that were saved as a whole.
            await tx.CommitAsync();
            r.Success = true;
            r.Updated = fixedCount;
            r.Message = fixedCount == 0
                ? "Everything already complies - nothing to change."
                : fixedCount + " name(s) fixed.";
        }
        catch (Exception ex)
        {
            // The commit is skipped on any exception, and disposing the uncommitted transaction
            // rolls it back. Either every rename is kept or none is.
            r.Success = false; r.Message = ex.Message;
            _logger.LogError(ex, "Error applying naming fixes for {ProjectId}.", projectId);
        }
        return r;
    }

    // ====================================================================
    //  Reverse engineering  (DDL from CREATE TABLE scripts)
    // ====================================================================
    private static string DetectDdlDialect(string sql)
    {
        // MySQL / MariaDB
        if (Regex.IsMatch(sql, @"`|\bAUTO_INCREMENT\b|\bENGINE\s*=|\bUNSIGNED\b|\bTINYINT\s*\(\s*1\s*\)|\bMEDIUMTEXT\b|\bLONGTEXT\b", RegexOptions.IgnoreCase))
            return "MySql";
        // Oracle
        if (Regex.IsMatch(sql, @"\bVARCHAR2\b|\bNVARCHAR2\b|\bNUMBER\s*\(|\bCLOB\b|\bSYSDATE\b|\bBINARY_DOUBLE\b|\bXMLTYPE\b", RegexOptions.IgnoreCase))
            return "Oracle";
        // PostgreSQL
        if (Regex.IsMatch(sql, @"\b(BIG|SMALL)?SERIAL\b|\bCHARACTER\s+VARYING\b|::|\bTIMESTAMPTZ\b|\bBYTEA\b|\bJSONB\b|\bBOOLEAN\b|\bWITH(OUT)?\s+TIME\s+ZONE\b|\bGENERATED\s+(ALWAYS|BY\s+DEFAULT)\s+AS\s+IDENTITY\b", RegexOptions.IgnoreCase))
            return "PostgreSql";
        // This is reached when none of the three keyword sets matched, including for empty input.
        // The sets are tested in order, so a script containing both backticks and VARCHAR2 is
        // reported as MySql.
        return "SqlServer";
    }

    // Reads one column's type and LEAVES size arguments attached, eg
    // nvarchar(45) vs nvarchar(max) stay distinct instead of both
    // collapsing to just nvarchar. Also keeps multi-word types whose
    // trailing words are listed in TypeTailWords, db-qualified types
    // (sys.nvarchar) and PostgreSQL array types intact instead of
    // swallowing the sizes or the trailing column name.
    private static string ReadColumnType(string rest, out string after)
    {
        after = rest;
        // The group b captures a bracketed, double-quoted or bare identifier without its quotes.
        // If nothing matches, an empty type is returned and after stays equal to rest.
        var mm = Regex.Match(rest, @"^\s*(?:\[(?<b>[^\]]+)\]|""(?<b>[^""]+)""|(?<b>[A-Za-z_][A-Za-z0-9_]*))");
        if (!mm.Success) return "";
        string type = mm.Groups["b"].Value;
        int consumed = mm.Length;
        // db-qualified type: sys.nvarchar(10), dbo.my_type, [dbo].[t]
        var tq = Regex.Match(rest.Substring(consumed),
            @"^\.(?:\[(?<b>[^\]]+)\]|(?<b>[A-Za-z_][A-Za-z0-9_]*))");
        // After a dot, only the second part is kept as the type, so sys.nvarchar becomes nvarchar.
        if (tq.Success) { type = tq.Groups["b"].Value; consumed += tq.Length; }
        // Each pass adds at most one piece: a parenthesised list, one listed tail word, or one
        // pair of array brackets. Pieces can repeat, so "int[][]" collects both bracket pairs.
        while (consumed < rest.Length)
        {
            var tail = rest.Substring(consumed);
            // size / precision list in parentheses
            var args = Regex.Match(tail, @"^\s*\(");
            if (args.Success)
            {
                // Here args.Length covers any leading spaces plus the "(", so open is the index of
                // "(" within rest. For "nvarchar ( 45 ) NOT NULL", consumed is 8 and open is 10.
                int open = consumed + args.Length - 1;
                int close = FindMatchingParen(rest, open);
                // If no matching parenthesis is found, reading stops and the type collected so far
                // is returned. The unmatched text is left in after.
                if (close < 0) break;
                // roll the whole parenthesised block into the type
                // text so the caller still sees nvarchar(45) etc
                type += "(" + Regex.Replace(rest.Substring(open + 1, close - open - 1), @"\s+", "") + ")";
                consumed = close + 1;
                continue;
            }
            // following words that belong to the type, not the column name
            var more = Regex.Match(tail, @"^\s+([A-Za-z_]+)\b");
            if (more.Success && TypeTailWords.Contains(more.Groups[1].Value))
            {
                // The extra word is appended in lower case, so "character VARYING" reads as
                // character varying when VARYING is listed in TypeTailWords.
                type += " " + more.Groups[1].Value.ToLowerInvariant();
                consumed += more.Length;
                continue;
            }
            // PostgreSQL array type: text[], boolean[]
            var arr = Regex.Match(tail, @"^\s*\[\s*\]");
            if (arr.Success) { type += "[]"; consumed += arr.Length; continue; }
            // Anything else, such as NOT in " NOT NULL", ends the type. The remaining text is
            // returned through after.
            break;
        }
        after = rest.Substring(consumed);
        return type;
    }

    // Unescapes the body of a T-SQL quoted string: T-SQL/ANSI escapes a
    // single quote by doubling it ('O''Brien' = O'Brien).
    private static string SqlLiteral(string quotedBody)
    {
        // Pairs are replaced from left to right without overlapping, so four quotes in a row
        // become two.
        return quotedBody.Replace("''", "'");
    }

    // index of the ';' that ends the statement starting at `from'. Quoted
    // strings and parentheses are skipped so a CHECK (List LIKE '%;%') or a
    // default 'a;b' doesn't end the CREATE early.
    private static int StatementEnd(string s, int from)
    {
        // The variable quote records which kind of quote opened the current string. This means a
        // single quote inside a double-quoted name does not end that name.
        int depth = 0; bool inStr = false; char quote = '\0';
        for (int idx = from; idx < s.Length; idx++)
        {
            char c = s[idx];
            // A doubled quote such as 'O''Brien' closes the string and reopens it straight away,
            // so the scan still ends up outside the string after the closing quote.
            if (inStr) { if (c == quote) inStr = false; continue; }
            if (c == '\'' || c == '"') { inStr = true; quote = c; continue; }
            // A ';' counts as the end only at depth zero or below, so semicolons inside CHECK or
            // DEFAULT parentheses are skipped.
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ';' && depth <= 0) return idx;
        }
        // When no ending ';' is found, the statement is taken to run to the end of the text.
        return s.Length;
    }

    /// <summary>
    /// Each piece from SplitTopLevel is trimmed and has a trailing ASC or DESC (in any case)
    /// removed before UnquoteIdent runs. Pieces that end up empty are dropped, so "Id DESC" gives
    /// the same entry as "Id".
    /// </summary>
    private static List<string> CsvIdents(string s) =>
        SplitTopLevel(s)
            .Select(c => UnquoteIdent(Regex.Replace(c.Trim(), @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase)))
            .Where(c => c.Length > 0)
            .ToList();
}
