/*
 * Stores diagram views and table and column descriptions in the planner's SQL Server tables, and
 * builds a downloadable HTML data dictionary for one project. Every method gets its connections
 * from Open and sends all values as typed parameters. The result-returning methods never throw:
 * they catch any exception, log it, and return Success false with the exception message.
 * GenerateDataDictionaryAsync first loads a project's tables into lookup dictionaries. It then
 * attaches columns, indexes, checks and relationships to them by TableID, reads views on a second
 * connection, and passes everything to BuildDataDictionaryHtml, which HTML-encodes the stored text
 * through E.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using SQLPlanner.Helpers;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class DataModelerService : IDataModelerService
{
    // ── Views ──

    public async Task<IdResult> AddViewAsync(int projectId, string schemaName, string viewName, string definition, int x, int y)
    {
        var r = new IdResult();
        try
        {
            using var conn = Open();
            // OUTPUT INSERTED.ViewID returns the new row's key from the same statement, so no
            // second query is needed to find the id.
            using var cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Views (ProjectID, SchemaName, ViewName, Definition, X_Position, Y_Position)
                  OUTPUT INSERTED.ViewID VALUES (@P,@S,@N,@D,@X,@Y);", conn);
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            // A blank schema falls back to "dbo" and a blank name to "NewView", so a view is never
            // created without a name. Surrounding whitespace is trimmed; for example, " sales " is
            // stored as "sales".
            cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName.Trim();
            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(viewName) ? "NewView" : viewName.Trim();
            cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar).Value = definition ?? "";
            cmd.Parameters.Add("@X", System.Data.SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", System.Data.SqlDbType.Int).Value = y;
            // The scalar is the key produced by the OUTPUT clause, and it is cast straight to int.
            r.Id = (int)await cmd.ExecuteScalarAsync();
            r.Success = true; r.Message = "View created.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error adding view."); }
        return r;
    }

    public async Task<OperationResult> UpdateViewAsync(int viewId, string schemaName, string viewName, string definition)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand("UPDATE dbo.Diagram_Views SET SchemaName=@S, ViewName=@N, Definition=@D WHERE ViewID=@V;", conn);
            cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName.Trim();
            // Unlike AddViewAsync, a null or blank name is not replaced by a default here and is
            // saved as an empty string. Only the schema falls back to "dbo".
            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 128).Value = (viewName ?? "").Trim();
            cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar).Value = definition ?? "";
            cmd.Parameters.Add("@V", System.Data.SqlDbType.Int).Value = viewId;
            // Updated holds the affected row count. An unknown viewId gives 0 but still reports
            // Success true, so callers must check Updated to know a row changed.
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true; r.Message = "View saved.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error updating view {ViewId}.", viewId); }
        return r;
    }

    public async Task<OperationResult> UpdateViewPositionAsync(int viewId, int x, int y)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            // Only the diagram coordinates change here, so moving a view leaves its name and
            // definition untouched.
            using var cmd = new SqlCommand("UPDATE dbo.Diagram_Views SET X_Position=@X, Y_Position=@Y WHERE ViewID=@V;", conn);
            cmd.Parameters.Add("@X", System.Data.SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", System.Data.SqlDbType.Int).Value = y;
            cmd.Parameters.Add("@V", System.Data.SqlDbType.Int).Value = viewId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            // No message is set on success, unlike the other view methods.
            r.Success = true;
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error moving view {ViewId}.", viewId); }
        return r;
    }

    public async Task<OperationResult> DeleteViewAsync(int viewId)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand("DELETE FROM dbo.Diagram_Views WHERE ViewID=@V;", conn);
            cmd.Parameters.Add("@V", System.Data.SqlDbType.Int).Value = viewId;
            // Deleting an id that does not exist affects 0 rows and is still reported as "View
            // deleted."
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true; r.Message = "View deleted.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error deleting view {ViewId}.", viewId); }
        return r;
    }

    // ── Property definition & data dictionary ──

    public async Task<OperationResult> SetTableDefinitionAsync(int tableId, string definition)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand("UPDATE dbo.Diagram_Tables SET Definition=@D WHERE TableID=@T;", conn);
            // A null or empty definition is stored as SQL NULL, while whitespace-only text is
            // stored as given. GetTableDefinitionAsync turns NULL back into "", so clearing a
            // definition round-trips as an empty string.
            cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar).Value = string.IsNullOrEmpty(definition) ? DBNull.Value : definition;
            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true; r.Message = "Definition saved.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error setting table definition {TableId}.", tableId); }
        return r;
    }

    public async Task<OperationResult> SetColumnDefinitionAsync(int columnId, string definition)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            // The column's text is written to the Description column, even though the method and
            // parameter speak of a definition.
            using var cmd = new SqlCommand("UPDATE dbo.Diagram_Columns SET Description=@D WHERE ColumnID=@C;", conn);
            cmd.Parameters.Add("@D", System.Data.SqlDbType.NVarChar).Value = string.IsNullOrEmpty(definition) ? DBNull.Value : definition;
            cmd.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = columnId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true; r.Message = "Description saved.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error setting column definition {ColumnId}.", columnId); }
        return r;
    }

    /// <summary>
    /// Failures are only logged. The caller then gets the dto with whatever was loaded before the
    /// error, possibly just TableID, and cannot tell this apart from a table with no definition.
    /// </summary>
    public async Task<TableDefDto> GetTableDefinitionAsync(int tableId)
    {
        var dto = new TableDefDto { TableID = tableId };
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand("SELECT Definition FROM dbo.Diagram_Tables WHERE TableID=@T;", conn);
            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId;
            var v = await cmd.ExecuteScalarAsync();
            // No matching row gives null and a NULL column gives DBNull, and both become "".
            dto.Definition = v == null || v == DBNull.Value ? "" : (string)v;

            // The second command reuses the open connection after the scalar query has finished.
            // It returns one entry per column of the table, including columns with no description.
            using var cmd2 = new SqlCommand("SELECT ColumnID, Description FROM dbo.Diagram_Columns WHERE TableID=@T;", conn);
            cmd2.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId;
            using var rdr = await cmd2.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                dto.Columns.Add(new ColDefDto { ColumnID = rdr.GetInt32(0), Description = rdr.IsDBNull(1) ? "" : rdr.GetString(1) });
        }
        catch (Exception ex) { _logger.LogError(ex, "Error loading table definition {TableId}.", tableId); }
        return dto;
    }

    /// <summary>Generates a self-contained HTML data dictionary for a model.</summary>
    public async Task<ReportResult> GenerateDataDictionaryAsync(int projectId)
    {
        var r = new ReportResult();
        try
        {
            // The fallback name stays when the project row does not exist, because
            // ExecuteScalarAsync then returns null. For project 5 the report is titled "Model 5".
            string projName = "Model " + projectId;
            var tables = new List<RptTable>();
            // byId lets later queries attach rows to their table, tableName gives the
            // "schema.name" label for relationship targets, and colName maps every column id in
            // the project to its name.
            var byId = new Dictionary<int, RptTable>();
            var tableName = new Dictionary<int, string>();
            var colName = new Dictionary<int, string>();

            using (var conn = Open())
            {
                using var cp = new SqlCommand("SELECT ProjectName FROM dbo.Diagram_Projects WHERE ProjectID=@P;", conn);
                cp.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                var pn = await cp.ExecuteScalarAsync();
                // A row whose ProjectName is NULL yields DBNull, whose ToString is empty, so the
                // title and file name would then carry an empty project name.
                if (pn != null) projName = pn.ToString()!;

                // The ORDER BY fixes the order of the tables list, and that order drives both the
                // table of contents and the report sections.
                using var ct = new SqlCommand("SELECT TableID, SchemaName, TableName, Definition FROM dbo.Diagram_Tables WHERE ProjectID=@P ORDER BY SchemaName, TableName;", conn);
                ct.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using (var rdr = await ct.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        // A NULL schema is shown as "dbo" and a NULL definition as "". TableName
                        // is read without a null check, so it must never be NULL.
                        var t = new RptTable { TableID = rdr.GetInt32(0), Schema = rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1), Name = rdr.GetString(2), Definition = rdr.IsDBNull(3) ? "" : rdr.GetString(3) };
                        tables.Add(t); byId[t.TableID] = t; tableName[t.TableID] = t.Schema + "." + t.Name;
                    }
                }
                // Columns for the whole project come back in one query, sorted only by
                // OrdinalPosition across all tables. Each table's own order is restored when the
                // HTML is built.
                using var cc = new SqlCommand(@"SELECT c.ColumnID, c.TableID, c.ColumnName, c.DataType, c.IsPrimaryKey, c.IsForeignKey, c.IsNullable, c.OrdinalPosition, c.DefaultValue, c.Description
                        FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID
                       WHERE t.ProjectID=@P ORDER BY c.OrdinalPosition;", conn);
                cc.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using (var rdr = await cc.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        int tid = rdr.GetInt32(1);
                        // Every column name is recorded before the table check, so relationship
                        // lookups can resolve the column even if its table was not loaded.
                        colName[rdr.GetInt32(0)] = rdr.GetString(2);
                        if (byId.TryGetValue(tid, out var t))
                            t.Columns.Add(new RptCol { Name = rdr.GetString(2), Type = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                                Pk = rdr.GetBoolean(4), Fk = rdr.GetBoolean(5), Nullable = rdr.GetBoolean(6), Ordinal = rdr.IsDBNull(7) ? 0 : rdr.GetInt32(7),
                                Default = rdr.IsDBNull(8) ? "" : rdr.GetString(8), Description = rdr.IsDBNull(9) ? "" : rdr.GetString(9) });
                    }
                }
                // Indexes are flattened to display strings. For example, a unique index IX_Email
                // on "Email" becomes "UNIQUE IX_Email (Email)", and a NULL column list gives
                // "IX_Email ()".
                using var ci = new SqlCommand(@"SELECT i.TableID, i.IndexName, i.IsUnique, i.ColumnList
                        FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID=i.TableID WHERE t.ProjectID=@P;", conn);
                ci.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using (var rdr = await ci.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        int tid = rdr.GetInt32(0);
                        if (byId.TryGetValue(tid, out var t))
                            t.Indexes.Add((rdr.GetBoolean(2) ? "UNIQUE " : "") + rdr.GetString(1) + " (" + (rdr.IsDBNull(3) ? "" : rdr.GetString(3)) + ")");
                    }
                }
                // Each check becomes "name: expression", with a NULL expression leaving the text
                // after the colon empty.
                using var ch = new SqlCommand(@"SELECT k.TableID, k.CheckName, k.Expression
                        FROM dbo.Diagram_Checks k JOIN dbo.Diagram_Tables t ON t.TableID=k.TableID WHERE t.ProjectID=@P;", conn);
                ch.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using (var rdr = await ch.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        int tid = rdr.GetInt32(0);
                        if (byId.TryGetValue(tid, out var t))
                            t.Checks.Add(rdr.GetString(1) + ": " + (rdr.IsDBNull(2) ? "" : rdr.GetString(2)));
                    }
                }
                // ISNULL turns missing column ids into 0, which is then read as "unknown column"
                // instead of failing on GetInt32.
                using var cr = new SqlCommand(@"SELECT PrimaryTableID, ForeignTableID, ISNULL(PrimaryColumnID,0), ISNULL(ForeignColumnID,0)
                        FROM dbo.Diagram_Relationships WHERE ProjectID=@P;", conn);
                cr.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using (var rdr = await cr.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        int pt = rdr.GetInt32(0), ft = rdr.GetInt32(1), pc = rdr.GetInt32(2), fc = rdr.GetInt32(3);
                        // The key is listed under the foreign (child) table, and it is listed only
                        // when both that table and the primary table belong to the loaded project.
                        if (byId.TryGetValue(ft, out var t) && tableName.TryGetValue(pt, out var pname))
                        {
                            // An unknown or 0 column id is shown as "?". For example, foreign
                            // column CustomerID pointing at dbo.Customer column ID gives
                            // "CustomerID → dbo.Customer.ID".
                            string fcolName = fc > 0 && colName.TryGetValue(fc, out var nm2) ? nm2 : "?";
                            string pcolName = pc > 0 && colName.TryGetValue(pc, out var nm) ? nm : "?";
                            t.ForeignKeys.Add(fcolName + " → " + pname + "." + pcolName);
                        }
                    }
                }
            }

            // views (definitions)
            var rptViews = new List<string[]>();
            // Views are read on a fresh connection after the first one is disposed, and they are
            // sorted by name alone rather than by schema.
            using (var conn = Open())
            {
                using var cv = new SqlCommand("SELECT SchemaName, ViewName, ISNULL(Definition,'') FROM dbo.Diagram_Views WHERE ProjectID=@P ORDER BY ViewName;", conn);
                cv.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using var rdr = await cv.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    rptViews.Add(new[] { rdr.IsDBNull(0) ? "dbo" : rdr.GetString(0), rdr.GetString(1), rdr.GetString(2) });
            }

            r.Html = BuildDataDictionaryHtml(projName, tables, rptViews);
            // Only spaces are replaced. For example, "Sales Model" gives
            // "data_dictionary_Sales_Model.html", and any other characters in the project name
            // pass through unchanged.
            r.FileName = "data_dictionary_" + projName.Replace(" ", "_") + ".html";
            r.Success = true;
            // The count covers tables only. Views appear in the report but are not counted here.
            r.Message = tables.Count + " tables documented.";
        }
        catch (Exception ex)
        {
            r.Success = false; r.Message = ex.Message;
            _logger.LogError(ex, "Error generating data dictionary for {ProjectId}.", projectId);
        }
        return r;
    }

    /// <summary>
    /// Null becomes "" before encoding, so characters like &lt;, &amp; and quotes in stored names
    /// and definitions show as text and cannot alter the page markup.
    /// </summary>
    private static string E(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// The page is self-contained: styles are inline and no external files are referenced, so the
    /// single string in ReportResult.Html can be saved and opened on its own.
    /// </summary>
    private static string BuildDataDictionaryHtml(string projName, List<RptTable> tables, List<string[]> views)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Data Dictionary - ").Append(E(projName)).Append("</title>");
        sb.Append("<style>");
        sb.Append("body{font-family:Segoe UI,Arial,sans-serif;color:#222;margin:24px;}");
        sb.Append("h1{border-bottom:3px solid #2c3e50;padding-bottom:6px;} h2{margin-top:28px;color:#2c3e50;border-bottom:1px solid #ccc;padding-bottom:4px;}");
        sb.Append(".meta{color:#777;font-size:13px;margin-bottom:18px;} .def{background:#f7f7f9;border-left:3px solid #2c3e50;padding:6px 10px;margin:6px 0;}");
        sb.Append("table{border-collapse:collapse;width:100%;margin:8px 0;} th,td{border:1px solid #ddd;padding:6px 8px;font-size:13px;text-align:left;vertical-align:top;}");
        sb.Append("th{background:#2c3e50;color:#fff;} tr:nth-child(even){background:#fafafa;} .pk{color:#b8860b;font-weight:bold;} .fk{color:#2a6ebb;font-weight:bold;}");
        sb.Append(".toc a{display:inline-block;margin:2px 12px 2px 0;} .sub{font-size:12px;color:#555;margin:4px 0;} .badge{background:#eee;border-radius:3px;padding:1px 5px;font-size:11px;margin-right:4px;}");
        // When printed, each h2 starts a new page, so every table, and the views section, begins
        // on its own page.
        sb.Append("@media print{h2{page-break-before:always;}}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>Data Dictionary &mdash; ").Append(E(projName)).Append("</h1>");
        // The timestamp uses the server's local clock when the report is built.
        sb.Append("<div class='meta'>Generated ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append(" &middot; ").Append(tables.Count).Append(" tables &middot; SQL Planner</div>");
        sb.Append("<div class='toc'><strong>Tables:</strong> ");
        foreach (var t in tables)
            sb.Append("<a href='#t").Append(t.TableID).Append("'>").Append(E(t.Schema + "." + t.Name)).Append("</a>");
        sb.Append("</div>");

        foreach (var t in tables)
        {
            sb.Append("<h2 id='t").Append(t.TableID).Append("'>").Append(E(t.Schema + "." + t.Name)).Append("</h2>");
            if (!string.IsNullOrWhiteSpace(t.Definition))
                sb.Append("<div class='def'>").Append(E(t.Definition)).Append("</div>");

            sb.Append("<table><thead><tr><th>#</th><th>Column</th><th>Type</th><th>Key</th><th>Null</th><th>Default</th><th>Description</th></tr></thead><tbody>");
            // The "#" column counts rows as displayed, starting at 1 for each table, and is
            // independent of the stored ordinal values.
            int n = 1;
            // Sorting here restores each table's column order. Columns whose ordinal was NULL were
            // loaded as 0 and so sort first. OrderBy is stable, so ties keep the query's order.
            foreach (var c in t.Columns.OrderBy(x => x.Ordinal))
            {
                // The key cell is fixed markup built here, so it is appended without encoding,
                // unlike the stored values around it.
                string key = (c.Pk ? "<span class='pk'>PK</span> " : "") + (c.Fk ? "<span class='fk'>FK</span>" : "");
                sb.Append("<tr><td>").Append(n++).Append("</td><td>").Append(E(c.Name)).Append("</td><td>").Append(E(c.Type)).Append("</td><td>").Append(key)
                    .Append("</td><td>").Append(c.Nullable ? "NULL" : "NOT NULL").Append("</td><td>").Append(E(c.Default)).Append("</td><td>").Append(E(c.Description)).Append("</td></tr>");
            }
            sb.Append("</tbody></table>");

            if (t.ForeignKeys.Count > 0)
                sb.Append("<div class='sub'><span class='badge'>Foreign keys</span> ").Append(E(string.Join("  |  ", t.ForeignKeys))).Append("</div>");
            if (t.Indexes.Count > 0)
                sb.Append("<div class='sub'><span class='badge'>Indexes</span> ").Append(E(string.Join("  |  ", t.Indexes))).Append("</div>");
            if (t.Checks.Count > 0)
                sb.Append("<div class='sub'><span class='badge'>Checks</span> ").Append(E(string.Join("  |  ", t.Checks))).Append("</div>");
        }

        if (views.Count > 0)
        {
            // This heading has an id but no entry in the table of contents, which lists only
            // tables.
            sb.Append("<h2 id='views'>Views</h2>");
            foreach (var v in views)
            {
                sb.Append("<h3>").Append(E(v[0] + "." + v[1])).Append("</h3>");
                // pre-wrap keeps the line breaks and indentation of the SQL text while still
                // wrapping long lines.
                sb.Append("<pre style='background:#f7f7f9;border:1px solid #e3e6ea;border-radius:5px;padding:10px;white-space:pre-wrap;'>").Append(E(v[2])).Append("</pre>");
            }
        }
        // This message is added after any views section, so a model with views but no tables shows
        // the views first.
        if (tables.Count == 0) sb.Append("<p>This model has no tables.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Removes underscores and spaces and lowercases the rest, so names that differ only in those
    /// respects compare equal. For example, both "Order_Line Item" and "orderlineitem" give
    /// "orderlineitem", and null gives "".
    /// </summary>
    private static string NormId(string s) => (s ?? "").Replace("_", "").Replace(" ", "").ToLowerInvariant();
}
