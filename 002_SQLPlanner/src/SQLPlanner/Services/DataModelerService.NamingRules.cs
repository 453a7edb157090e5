/*
 * Handles three jobs for the data modeler service: applying column and table changes from a model
 * compare, storing each project's naming rules, and reporting names that break those rules. The
 * compare helpers run their commands on the connection and transaction the caller passes in, so
 * committing or rolling back is left to the caller. Naming rules are saved with a MERGE upsert and
 * read back with defaults for missing values. CheckNamingRulesAsync loads the rules, reads tables,
 * columns, views, indexes and relationships, and passes each name to ConsiderNaming.
 * ConsiderNaming uses StripPrefix, ApplyCase, SplitWords, CaseLabel and SuggestName to build
 * NamingIssue entries; nothing is renamed.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class DataModelerService : IDataModelerService
{
    // ── Model compare → apply (operates inside the caller’s transaction) ──

    private static async Task InsertCmpColumnAsync(SqlConnection conn, SqlTransaction tx, int tableId, CmpCol c, int ordinal)
    {
        // New columns are always written with IsForeignKey = 0 at the ordinal the caller supplies,
        // and a null type falls back to "int".
        await using var cmd = new SqlCommand(
            @"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrdinalPosition, DefaultValue)
              VALUES (@T,@N,@D,@PK,0,@NU,@O,@DEF);", conn, tx);
        cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId;
        cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 128).Value = c.Name;
        cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar, 128).Value = c.Type ?? "int";
        cmd.Parameters.Add("@PK", System.Data.SqlDbType.Bit).Value = c.Pk;
        cmd.Parameters.Add("@NU", System.Data.SqlDbType.Bit).Value = c.Nullable;
        cmd.Parameters.Add("@O", System.Data.SqlDbType.Int).Value = ordinal;
        // A null or empty default is stored as SQL NULL rather than an empty string.
        cmd.Parameters.Add("@DEF", System.Data.SqlDbType.NVarChar, 256).Value = string.IsNullOrEmpty(c.DefaultValue) ? DBNull.Value : (object)c.DefaultValue!;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only the type, primary-key flag and nullability are changed, matched by ColumnID; name,
    /// ordinal and default keep their stored values.
    /// </summary>
    private static async Task UpdateCmpColumnAsync(SqlConnection conn, SqlTransaction tx, int columnId, CmpCol c)
    {
        await using var cmd = new SqlCommand(
            "UPDATE dbo.Diagram_Columns SET DataType=@D, IsPrimaryKey=@PK, IsNullable=@NU WHERE ColumnID=@C;", conn, tx);
        cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar, 128).Value = c.Type ?? "int";
        cmd.Parameters.Add("@PK", System.Data.SqlDbType.Bit).Value = c.Pk;
        cmd.Parameters.Add("@NU", System.Data.SqlDbType.Bit).Value = c.Nullable;
        cmd.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = columnId;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The column's table and name are read first so DetachColumnAsync runs while the row still
    /// exists. If no row matches, tableId stays 0, the detach is skipped and the DELETE affects no
    /// rows.
    /// </summary>
    private static async Task DeleteCmpColumnAsync(SqlConnection conn, SqlTransaction tx, int columnId)
    {
        int tableId = 0; string name = "";
        await using (var q = new SqlCommand("SELECT TableID, ColumnName FROM dbo.Diagram_Columns WHERE ColumnID=@C;", conn, tx))
        {
            q.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = columnId;
            await using var rdr = await q.ExecuteReaderAsync();
            if (await rdr.ReadAsync()) { tableId = rdr.GetInt32(0); name = rdr.GetString(1); }
        }
        if (tableId > 0) await DetachColumnAsync(conn, tx, columnId, tableId, name);

        await using var cmd = new SqlCommand("DELETE FROM dbo.Diagram_Columns WHERE ColumnID=@C;", conn, tx);
        cmd.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = columnId;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rows that refer to the table go first: subject-area links, relationships on either side,
    /// indexes, checks and columns. The table row itself is deleted last.
    /// </summary>
    private static async Task DeleteCmpTableCascadeAsync(SqlConnection conn, SqlTransaction tx, int tableId)
    {
        string[] stmts =
        {
            "DELETE FROM dbo.Diagram_SubjectAreaTables WHERE TableID=@T;",
            "DELETE FROM dbo.Diagram_Relationships WHERE PrimaryTableID=@T OR ForeignTableID=@T;",
            "DELETE FROM dbo.Diagram_Indexes WHERE TableID=@T;",
            "DELETE FROM dbo.Diagram_Checks WHERE TableID=@T;",
            "DELETE FROM dbo.Diagram_Columns WHERE TableID=@T;",
            "DELETE FROM dbo.Diagram_Tables WHERE TableID=@T;"
        };
        // Each statement gets its own command bound to the same @T value inside the caller's
        // transaction, so a failure partway through can be rolled back by the caller.
        foreach (var s in stmts)
        {
            await using var cmd = new SqlCommand(s, conn, tx);
            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId;
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // ── Naming rules (per project; "check" = report, not enforce) ────

    public async Task<NamingRulesDto> GetNamingRulesAsync(int projectId)
    {
        // If no row exists or the query fails, the NamingRulesDto defaults are returned; errors
        // are logged and not thrown.
        var d = new NamingRulesDto();
        try
        {
            using var conn = Open();
            await using var cmd = new SqlCommand(
                @"SELECT TableCase, ColumnCase, TablePrefix, ViewPrefix, IndexPrefix, FkPrefix, DisallowSpaces, MaxLen
                    FROM dbo.Diagram_NamingRules WHERE ProjectID=@P;", conn);
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (await rdr.ReadAsync())
            {
                // A NULL case column reads as "Any", which turns off the case check. NULL prefixes
                // read as "", so no prefix is required, and a NULL MaxLen reads as 128.
                d.TableCase = rdr.IsDBNull(0) ? "Any" : rdr.GetString(0);
                d.ColumnCase = rdr.IsDBNull(1) ? "Any" : rdr.GetString(1);
                d.TablePrefix = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
                d.ViewPrefix = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                d.IndexPrefix = rdr.IsDBNull(4) ? "" : rdr.GetString(4);
                d.FkPrefix = rdr.IsDBNull(5) ? "" : rdr.GetString(5);
                d.DisallowSpaces = !rdr.IsDBNull(6) && rdr.GetBoolean(6);
                d.MaxLen = rdr.IsDBNull(7) ? 128 : rdr.GetInt32(7);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error loading naming rules for {ProjectId}.", projectId); }
        return d;
    }

    /// <summary>
    /// The MERGE is keyed on ProjectID. It updates the project's row when one exists and inserts
    /// one otherwise.
    /// </summary>
    public async Task<OperationResult> SaveNamingRulesAsync(
        int projectId, string? tableCase, string? columnCase,
        string? tablePrefix, string? viewPrefix, string? indexPrefix, string? fkPrefix,
        bool disallowSpaces, int maxLen)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            await using var cmd = new SqlCommand(
                @"MERGE dbo.Diagram_NamingRules AS t
                  USING (SELECT @P AS ProjectID) AS s ON t.ProjectID = s.ProjectID
                  WHEN MATCHED THEN UPDATE SET TableCase=@TC, ColumnCase=@CC, TablePrefix=@TP, ViewPrefix=@VP,
                                               IndexPrefix=@IP, FkPrefix=@FP, DisallowSpaces=@DS, MaxLen=@ML
                  WHEN NOT MATCHED THEN INSERT (ProjectID, TableCase, ColumnCase, TablePrefix, ViewPrefix, IndexPrefix, FkPrefix, DisallowSpaces, MaxLen)
                                        VALUES (@P,@TC,@CC,@TP,@VP,@IP,@FP,@DS,@ML);", conn);
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            // Null arguments are turned into the same defaults that GetNamingRulesAsync uses for
            // NULL columns.
            cmd.Parameters.Add("@TC", System.Data.SqlDbType.NVarChar, 16).Value = tableCase ?? "Any";
            cmd.Parameters.Add("@CC", System.Data.SqlDbType.NVarChar, 16).Value = columnCase ?? "Any";
            cmd.Parameters.Add("@TP", System.Data.SqlDbType.NVarChar, 32).Value = tablePrefix ?? "";
            cmd.Parameters.Add("@VP", System.Data.SqlDbType.NVarChar, 32).Value = viewPrefix ?? "";
            cmd.Parameters.Add("@IP", System.Data.SqlDbType.NVarChar, 32).Value = indexPrefix ?? "";
            cmd.Parameters.Add("@FP", System.Data.SqlDbType.NVarChar, 32).Value = fkPrefix ?? "";
            cmd.Parameters.Add("@DS", System.Data.SqlDbType.Bit).Value = disallowSpaces;
            // A zero or negative limit is stored as 128, so 0 becomes 128.
            cmd.Parameters.Add("@ML", System.Data.SqlDbType.Int).Value = maxLen <= 0 ? 128 : maxLen;
            await cmd.ExecuteNonQueryAsync();
            r.Success = true; r.Message = "Naming rules saved.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error saving naming rules for {ProjectId}.", projectId); }
        return r;
    }

    // ── Name-rule helpers ────────────────────────────────────────

    /// <summary>Split a name into its words, breaking on separators (_, space, -) and lower→UPPER boundaries.</summary>
    private static List<string> SplitWords(string name)
    {
        // Example: "order_lineItem-ID" gives "order", "line", "Item", "ID". A null name or a name
        // made only of separators gives an empty list, and empty words are never added.
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        var n = name ?? "";
        for (int i = 0; i < n.Length; i++)
        {
            var ch = n[i];
            if (ch == '_' || ch == ' ' || ch == '-')
            {
                if (cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); }
                continue;
            }
            // A break happens only where an uppercase letter follows a lowercase one. "XMLFile"
            // stays one word, and so does "a1B", because a digit is not lowercase.
            if (cur.Length > 0 && char.IsUpper(ch) && char.IsLower(cur[^1]))
            {
                words.Add(cur.ToString()); cur.Clear();
            }
            cur.Append(ch);
        }
        if (cur.Length > 0) words.Add(cur.ToString());
        return words;
    }

    /// <summary>Apply a case style to a name (the bare name, without any prefix).</summary>
    private static string ApplyCase(string name, string? style)
    {
        // A null name returns ""; an empty name is returned as is.
        if (string.IsNullOrEmpty(name)) return name ?? "";
        var words = SplitWords(name);
        switch (style ?? "Any")
        {
            // Each word is capitalised and the rest of it lowercased, so "order", "line", "Item",
            // "ID" becomes "OrderLineItemId". x[0] is never out of range because SplitWords adds
            // no empty words.
            case "Pascal": return string.Concat(words.Select(x => char.ToUpperInvariant(x[0]) + (x.Length > 1 ? x[1..].ToLowerInvariant() : "")));
            case "Camel":
            {
                var p = string.Concat(words.Select(x => char.ToUpperInvariant(x[0]) + (x.Length > 1 ? x[1..].ToLowerInvariant() : "")));
                // Camel lowercases only the first character of the Pascal form, giving
                // "orderLineItemId".
                return p.Length > 0 ? char.ToLowerInvariant(p[0]) + p[1..] : p;
            }
            // Snake gives "order_line_item_id", and Upper gives "ORDER_LINE_ITEM_ID".
            case "Snake": return string.Join("_", words.Select(x => x.ToLowerInvariant()));
            case "Upper": return string.Join("_", words.Select(x => x.ToUpperInvariant()));
            // Lower does not split words. It only turns spaces into underscores and lowercases, so
            // "Order-Line Item" becomes "order-line_item".
            case "Lower": return name.Replace(" ", "_").ToLowerInvariant();
            // "Any" and unknown styles return the name unchanged, so the case check in
            // ConsiderNaming passes.
            default: return name;
        }
    }

    /// <summary>Suggest a fixed name: keep the prefix, restructure the rest to the style; null if already conforming.</summary>
    private static string? SuggestName(string name, string? caseStyle, string? prefix, bool noSpaces)
    {
        // The prefix is matched case-insensitively but put back with its configured casing. With
        // prefix "tbl" and Pascal, "TBLorder_items" becomes "tblOrderItems". A name that lacks the
        // prefix gets it added, so "Customer" becomes "tblCustomer".
        if (string.IsNullOrEmpty(name)) return null;
        var bare = name;
        var pre = prefix ?? "";
        bool hadPrefix = pre.Length > 0 && name.StartsWith(pre, StringComparison.OrdinalIgnoreCase);
        if (hadPrefix) bare = name.Substring(pre.Length);
        var restyled = ApplyCase(bare, caseStyle);
        // This only changes anything for "Any" or unknown styles, because the other styles already
        // remove spaces or replace them with underscores.
        if (noSpaces) restyled = restyled.Replace(" ", "_");
        var fixedName = pre.Length > 0 ? pre + restyled : restyled;
        // The comparison is ordinal, so a name that differs only in letter case still gets a
        // suggestion.
        return !string.Equals(fixedName, name, StringComparison.Ordinal) ? fixedName : null;
    }

    /// <summary>
    /// Prefix matching is case-insensitive, and a null or empty prefix leaves the name as it is.
    /// </summary>
    private static string StripPrefix(string name, string? prefix)
        => (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix!, StringComparison.OrdinalIgnoreCase)) ? name[prefix!.Length..] : name;

    /// <summary>
    /// Unknown style names pass through unchanged as their own label.
    /// </summary>
    private static string? CaseLabel(string? s) => s switch
    {
        "Pascal" => "PascalCase", "Camel" => "camelCase", "Snake" => "snake_case",
        "Upper" => "UPPER_CASE", "Lower" => "lowercase", _ => s
    };

    /// <summary>
    /// Every failed rule for one object is joined into a single issue, and nothing is added when
    /// all rules pass.
    /// </summary>
    private static void ConsiderNaming(List<NamingIssue> issues, string kind, string target, string name,
        string? caseStyle, string? prefix, bool noSpaces, int maxLen)
    {
        var bad = new List<string>();
        if (!string.IsNullOrEmpty(prefix) && !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            bad.Add($"missing prefix '{prefix}'");
        // Only the part after the prefix is checked. With Pascal, "order_id" restyles to
        // "OrderId", which differs, so "not PascalCase" is reported.
        if (caseStyle != "Any" && ApplyCase(StripPrefix(name, prefix), caseStyle) != StripPrefix(name, prefix))
            bad.Add($"not {CaseLabel(caseStyle ?? "Any")}");
        if (noSpaces && name.Contains(' ')) bad.Add("contains spaces");
        // The length check counts the whole name, prefix included.
        if (name.Length > maxLen) bad.Add($"longer than {maxLen}");
        if (bad.Count == 0) return;
        var suggestion = SuggestName(name, caseStyle, prefix, noSpaces);
        // A suggestion longer than maxLen is dropped. With maxLen 10, "tblOrderItems" at 13
        // characters becomes null.
        if (suggestion != null && suggestion.Length > maxLen) suggestion = null;
        issues.Add(new NamingIssue { ObjectType = kind, Target = target, Issue = string.Join(", ", bad), Suggestion = suggestion });
    }

    public async Task<List<NamingIssue>> CheckNamingRulesAsync(int projectId)
    {
        // The rules are read on their own connection. Because GetNamingRulesAsync swallows errors,
        // a failed load means the check runs against the defaults.
        var rules = await GetNamingRulesAsync(projectId);
        var issues = new List<NamingIssue>();
        try
        {
            // A single connection is reused for all queries. Each reader is disposed at the end of
            // its using block before the next command runs, because a connection without MARS
            // allows only one open reader.
            using var conn = Open();

            // Tables
            var tables = new List<(int id, string schema, string name)>();
            // A NULL schema is shown as "dbo" in the reported target.
            await using (var cmd = new SqlCommand("SELECT TableID, SchemaName, TableName FROM dbo.Diagram_Tables WHERE ProjectID=@P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    tables.Add((rdr.GetInt32(0), rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1), rdr.GetString(2)));
            }
            foreach (var t in tables)
                ConsiderNaming(issues, "Table", $"{t.schema}.{t.name}", t.name, rules.TableCase, rules.TablePrefix, rules.DisallowSpaces, rules.MaxLen);

            // Columns
            await using (var cmd = new SqlCommand(
                @"SELECT t.SchemaName, t.TableName, c.ColumnName FROM dbo.Diagram_Columns c
                   JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID WHERE t.ProjectID=@P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var col = rdr.GetString(2);
                    // Columns are checked with an empty prefix, so only case, spaces and length
                    // apply. The target reads schema.table.column.
                    ConsiderNaming(issues, "Column", $"{(rdr.IsDBNull(0) ? "dbo" : rdr.GetString(0))}.{rdr.GetString(1)}.{col}",
                        col, rules.ColumnCase, "", rules.DisallowSpaces, rules.MaxLen);
                }
            }

            // Views
            await using (var cmd = new SqlCommand("SELECT ViewName FROM dbo.Diagram_Views WHERE ProjectID=@P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var v = rdr.GetString(0);
                    // Views, indexes and relationship names pass "Any" as the style, so only
                    // prefix, spaces and length are checked.
                    ConsiderNaming(issues, "View", v, v, "Any", rules.ViewPrefix, rules.DisallowSpaces, rules.MaxLen);
                }
            }

            // Indexes
            await using (var cmd = new SqlCommand(
                "SELECT i.IndexName FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID=i.TableID WHERE t.ProjectID=@P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var ix = rdr.GetString(0);
                    // The index target is just the index name, without its table.
                    ConsiderNaming(issues, "Index", ix, ix, "Any", rules.IndexPrefix, rules.DisallowSpaces, rules.MaxLen);
                }
            }

            // Relationships (FK / constraint names)
            await using (var cmd = new SqlCommand(
                @"SELECT r.ConstraintName, pt.TableName, ft.TableName
                    FROM dbo.Diagram_Relationships r
                    JOIN dbo.Diagram_Tables pt ON pt.TableID = r.PrimaryTableID
                    JOIN dbo.Diagram_Tables ft ON ft.TableID = r.ForeignTableID WHERE r.ProjectID=@P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // An unnamed constraint is reported only when an FK prefix is set. The
                    // suggestion is the prefix plus the foreign and primary table names with
                    // spaces made underscores, so "FK_", "Order Lines" and "Orders" give
                    // "FK_Order_Lines_Orders". This suggestion is not checked against MaxLen.
                    var cname = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                    var pt = rdr.GetString(1); var ft = rdr.GetString(2);
                    if (string.IsNullOrEmpty(cname))
                    {
                        if (!string.IsNullOrEmpty(rules.FkPrefix))
                            issues.Add(new NamingIssue { ObjectType = "Relationship", Target = $"{ft} -> {pt}",
                                Issue = "constraint has no name",
                                Suggestion = $"{rules.FkPrefix}{ft.Replace(" ", "_")}_{pt.Replace(" ", "_")}" });
                    }
                    else
                        ConsiderNaming(issues, "Relationship", cname, cname, "Any", rules.FkPrefix, rules.DisallowSpaces, rules.MaxLen);
                }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error checking naming rules for {ProjectId}.", projectId); }
        // If a query fails partway, the error is logged and the issues found so far are still
        // returned.
        return issues;
    }

}
