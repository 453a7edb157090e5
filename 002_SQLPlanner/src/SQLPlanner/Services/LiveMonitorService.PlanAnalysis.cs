/*
 * Builds the plan analysis shown for one live query. It finds the server, picks plan sources by
 * engine type, hands the plan text and its format to QueryPlanAdvisor.Analyze, and renders the
 * advisor's output as HTML fragments on the result. Each engine tries its sources in order and
 * stops at the first that yields text. SQL Server tries the plan cache by handle, then
 * SHOWPLAN_XML, then plans stored in the planner database. PostgreSQL and MySQL try stored plans,
 * then EXPLAIN, and Oracle tries stored plans only. Source failures are logged or swallowed, and
 * when no plan analyses, text-pattern heuristics fill the result instead.
 */
using System.Text;
using SQLPlanner.Models;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// Success is false only when the server lookup fails. A query with no plan still returns
    /// Success true with HasPlan false. planHandle, stmtStart and stmtEnd are read only on the SQL
    /// Server path.
    /// </summary>
    public async Task<LiveQueryPlanAnalysisResult> AnalyzePlanAsync(long serverId, string? planHandle, int? stmtStart, int? stmtEnd, string? queryText, string? sqlHash = null, string? databaseName = null, string? queryHash = null)
    {
        var result = new LiveQueryPlanAnalysisResult { Success = true };
        var server = await GetServerInfoAsync(serverId);
        if (server == null)
        {
            result.Success = false;
            result.Message = "Server not found or inaccessible.";
            return result;
        }

        // A server record with no engine type takes the SQL Server path.
        var engine = server.EngineType ?? "SqlServer";
        result.AdvisorEngine = engine;

        string? planText = null;
        string? planFormat = null;
        // Stored plans of the other engines are found by the first 80 characters of the text (15 at least).
        string? storedTextPrefix = string.IsNullOrWhiteSpace(queryText) || queryText.Trim().Length < 15 ? null : queryText.Trim();
        // Example: a 120-character trimmed text keeps its first 80 characters. A 14-character text
        // gives null, so the stored-plan lookups below bind NULL, and NULL + '%' makes the LIKE
        // match no row.
        if (storedTextPrefix != null && storedTextPrefix.Length > 80) storedTextPrefix = storedTextPrefix.Substring(0, 80);

        // Try native execution plan retrieval for live SQL Server servers
        if (engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(planHandle))
            {
                try
                {
                    string ph = planHandle.Trim();
                    // CONVERT style 1 reads the string as hex only with the 0x prefix, so a bare
                    // handle such as "ABC123" becomes "0xABC123" first.
                    if (!ph.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) ph = "0x" + ph;

                    var cs = BuildSqlServerCs(server, 4, databaseName);
                    await using var cn = new SqlConnection(cs);
                    await cn.OpenAsync();

                    // 1. Fetch complete execution plan
                    const string sqlPlan = "SELECT CAST(query_plan AS NVARCHAR(MAX)) FROM sys.dm_exec_query_plan(CONVERT(VARBINARY(64), @ph, 1));";
                    // The whole-batch plan is tried first. The statement-level query below runs
                    // only when this one returned no text and a start offset was given.
                    await using (var cmd = new SqlCommand(sqlPlan, cn))
                    {
                        cmd.Parameters.AddWithValue("@ph", ph);
                        cmd.CommandTimeout = 3;
                        var val = await cmd.ExecuteScalarAsync();
                        if (val != null && val != DBNull.Value && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            planText = val.ToString();
                            planFormat = "sqlxml";
                        }
                    }

                    // 2. Fallback to statement-level plan text
                    if (string.IsNullOrEmpty(planText) && stmtStart.HasValue)
                    {
                        const string sqlStmt = "SELECT CAST(query_plan AS NVARCHAR(MAX)) FROM sys.dm_exec_text_query_plan(CONVERT(VARBINARY(64), @ph, 1), @st, @en);";
                        await using var cmd = new SqlCommand(sqlStmt, cn);
                        cmd.Parameters.AddWithValue("@ph", ph);
                        cmd.Parameters.AddWithValue("@st", stmtStart.Value);
                        // A missing end offset is passed as -1, which sys.dm_exec_text_query_plan
                        // takes as the end of the batch.
                        cmd.Parameters.AddWithValue("@en", stmtEnd ?? -1);
                        cmd.CommandTimeout = 3;
                        var val = await cmd.ExecuteScalarAsync();
                        if (val != null && val != DBNull.Value && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            planText = val.ToString();
                            planFormat = "sqlxml";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here, including the connection, is only logged. The SHOWPLAN and
                    // stored-plan sources below still get their turn.
                    _logger.LogWarning(ex, "Live SQL Server plan retrieval failed for server {ServerId}", serverId);
                }
            }

            // 3. Live SHOWPLAN_XML text execution fallback for plan-less selects on SQL Server
            if (string.IsNullOrEmpty(planText) && IsSafeSelectQuery(queryText))
            {
                try
                {
                    // A connection of its own is opened, because SET SHOWPLAN_XML ON changes the
                    // session: statements after it return plans instead of running.
                    var cs = BuildSqlServerCs(server, 5, databaseName);
                    await using var cn = new SqlConnection(cs);
                    await cn.OpenAsync();

                    // Clean target query text of trailing terminators
                    string queryToRun = queryText.Trim().TrimEnd(';');

                    // Toggle showplan on
                    await using (var cmdOn = new SqlCommand("SET SHOWPLAN_XML ON;", cn))
                    {
                        await cmdOn.ExecuteNonQueryAsync();
                    }

                    // Execute optimizer estimation xml payload capture
                    await using (var cmd = new SqlCommand(queryToRun, cn))
                    {
                        cmd.CommandTimeout = 5;
                        await using var reader = await cmd.ExecuteReaderAsync();
                        // With SHOWPLAN_XML on, the server compiles the statement and returns its
                        // estimated plan as one row with the XML in the first column; the query
                        // itself does not run.
                        if (await reader.ReadAsync() && reader[0] != DBNull.Value)
                        {
                            planText = reader[0].ToString();
                            planFormat = "sqlxml";
                        }
                        // The reader must be closed before the SHOWPLAN_XML OFF command can run on
                        // the same connection.
                        await reader.CloseAsync();
                        
                        // Toggle showplan back off so session closes cleanly for the pool
                        await using var cmdOff = new SqlCommand("SET SHOWPLAN_XML OFF;", cn);
                        await cmdOff.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Live SQL Server SHOWPLAN_XML generation failed for query on server {ServerId}", serverId);
                }
            }
            
            // 3.5 Fallback: Retrieve native SQL Server plan from planner cache using query hash
            if (string.IsNullOrEmpty(planText))
            {
                try
                {
                    // This source reads the planner's own database through _plannerCs, not the
                    // monitored server, so it works even when the target is unreachable.
                    await using var cn = new SqlConnection(_plannerCs);
                    await cn.OpenAsync();
                    
                    // Hashes starting with "#live" or "#q" are not looked up as binary values.
                    // Other hashes get a 0x prefix and are converted to BINARY(8) with style 1 to
                    // match SqlHash.
                    if (!string.IsNullOrEmpty(queryHash) && !queryHash.StartsWith("#live", StringComparison.OrdinalIgnoreCase) && !queryHash.StartsWith("#q", StringComparison.OrdinalIgnoreCase))
                    {
                        string qh = queryHash.Trim();
                        if (!qh.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) qh = "0x" + qh;
                        
                        // When several plans share the hash, the one with the latest LastSeenUtc
                        // wins.
                        const string sqlByHash = "SELECT TOP 1 CONVERT(NVARCHAR(MAX), PlanXml) AS PlanXml FROM dbo.sqlp_wta_QueryPlans WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @qh, 1) AND PlanXml IS NOT NULL ORDER BY LastSeenUtc DESC;";
                        await using var cmd = new SqlCommand(sqlByHash, cn);
                        cmd.Parameters.AddWithValue("@sid", serverId);
                        cmd.Parameters.AddWithValue("@qh", qh);
                        
                        var val = await cmd.ExecuteScalarAsync();
                        if (val != null && val != DBNull.Value && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            planText = val.ToString();
                            planFormat = "sqlxml";
                        }
                    }
                    
                    // If plan XML was not found by exact hash match, fall back to a query text prefix search
                    if (string.IsNullOrEmpty(planText) && !string.IsNullOrWhiteSpace(queryText) && queryText.Length >= 15)
                    {
                        // The prefix is built the same way as storedTextPrefix. LIKE then matches
                        // stored text that starts with it, joined to its plan on ServerId and
                        // SqlHash, newest first.
                        string qfix = queryText.Trim();
                        if (qfix.Length > 80) qfix = qfix.Substring(0, 80);
                        
                        const string sqlPrefix = @"
SELECT TOP 1 CONVERT(NVARCHAR(MAX), p.PlanXml) AS PlanXml
FROM dbo.sqlp_wta_QueryPlans p
JOIN dbo.sqlp_wta_SqlText t ON t.ServerId = p.ServerId AND t.SqlHash = p.SqlHash
WHERE p.ServerId = @sid AND t.SqlText LIKE @txt + '%' AND p.PlanXml IS NOT NULL ORDER BY p.LastSeenUtc DESC;";
                        
                        await using var cmd = new SqlCommand(sqlPrefix, cn);
                        cmd.Parameters.AddWithValue("@sid", serverId);
                        cmd.Parameters.AddWithValue("@txt", qfix);
                        
                        var val = await cmd.ExecuteScalarAsync();
                        if (val != null && val != DBNull.Value && !string.IsNullOrWhiteSpace(val.ToString()))
                        {
                            planText = val.ToString();
                            planFormat = "sqlxml";
                        }
                    }
                }
                catch { }
            }
        }
        // Live PostgreSQL EXPLAIN
        else if (engine.Equals("PostgreSql", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                // PostgreSQL stored plans come from the planner database, matched on the text
                // prefix and ordered by LastSeenUtc so the newest plan is read.
                const string sql = "SELECT TOP 1 p.PlanText, p.PlanFormat FROM dbo.sqlp_pgwait_QueryPlans p JOIN dbo.sqlp_pgwait_QueryText t ON t.ServerId = p.ServerId AND t.QueryHash = p.QueryHash WHERE p.ServerId = @sid AND t.QueryText LIKE @txt + '%' AND p.PlanText IS NOT NULL ORDER BY p.LastSeenUtc DESC;";
                await using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@txt", (object?)storedTextPrefix ?? DBNull.Value);
                await cn.OpenAsync();
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    planText = r["PlanText"] as string;
                    // A stored row whose PlanFormat is null is treated as "pgjson".
                    planFormat = r["PlanFormat"] as string ?? "pgjson";
                }
            }
            catch { }

            // Live PostgreSQL EXPLAIN (FORMAT JSON) for standalone queries
            if (string.IsNullOrEmpty(planText) && IsSafeSelectQuery(queryText))
            {
                try
                {
                    // A blank database name or "master" falls back to server.DefaultDatabase. For
                    // example, databaseName "master" connects to the default database instead.
                    var targetDb = !string.IsNullOrWhiteSpace(databaseName) && !databaseName.Equals("master", StringComparison.OrdinalIgnoreCase)
                        ? databaseName
                        : server.DefaultDatabase;

                    var cs = BuildPostgresCs(server, 5, targetDb);
                    await using var cn = new NpgsqlConnection(cs);
                    await cn.OpenAsync();

                    string qTrim = queryText.Trim().TrimEnd(';');
                    // The trimmed text is placed after the EXPLAIN options, with its own
                    // semicolons stripped so that exactly one terminator ends the statement. The
                    // JSON plan comes back as a single value.
                    await using var cmd = new NpgsqlCommand($"EXPLAIN (FORMAT JSON, COSTS true) {qTrim};", cn);
                    cmd.CommandTimeout = 4;
                    var val = await cmd.ExecuteScalarAsync();
                    if (val != null && val != DBNull.Value)
                    {
                        planText = val.ToString();
                        planFormat = "pgjson";
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Live PostgreSQL EXPLAIN failed for server {ServerId}", serverId);
                }
            }
        }
        // Live MySQL EXPLAIN
        else if (engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                const string sql = "SELECT TOP 1 p.PlanText, p.PlanFormat FROM dbo.sqlp_mywait_QueryPlans p JOIN dbo.sqlp_mywait_QueryText t ON t.ServerId = p.ServerId AND t.QueryHash = p.QueryHash WHERE p.ServerId = @sid AND t.QueryText LIKE @txt + '%' AND p.PlanText IS NOT NULL ORDER BY p.LastSeenUtc DESC;";
                await using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@txt", (object?)storedTextPrefix ?? DBNull.Value);
                await cn.OpenAsync();
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    planText = r["PlanText"] as string;
                    // A stored MySQL row whose PlanFormat is null is treated as "myjson".
                    planFormat = r["PlanFormat"] as string ?? "myjson";
                }
            }
            catch { }
            
            // Live MySQL EXPLAIN FORMAT=JSON for standalone queries
            if (string.IsNullOrEmpty(planText) && IsSafeSelectQuery(queryText))
            {
                try
                {
                    // This uses the same database choice as the PostgreSQL branch: a blank name or
                    // "master" means server.DefaultDatabase.
                    var targetDb = !string.IsNullOrWhiteSpace(databaseName) && !databaseName.Equals("master", StringComparison.OrdinalIgnoreCase)
                        ? databaseName
                        : server.DefaultDatabase;

                    var cs = BuildMySqlCs(server, 5, targetDb);
                    await using var cn = new MySqlConnection(cs);
                    await cn.OpenAsync();

                    string qTrim = queryText.Trim().TrimEnd(';');
                    // EXPLAIN FORMAT=JSON returns the plan as one JSON value, read with
                    // ExecuteScalarAsync.
                    await using var cmd = new MySqlCommand($"EXPLAIN FORMAT=JSON {qTrim};", cn);
                    cmd.CommandTimeout = 4;
                    var val = await cmd.ExecuteScalarAsync();
                    if (val != null && val != DBNull.Value)
                    {
                        planText = val.ToString();
                        planFormat = "myjson";
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Live MySQL EXPLAIN FORMAT=JSON failed for query");
                }
            }
        }
        // Oracle fallback (only stored plans)
        else if (engine.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                // Oracle has no live source here, so only a plan stored in the planner database
                // can be found. A null PlanFormat becomes "orjson".
                const string sql = "SELECT TOP 1 p.PlanText, p.PlanFormat FROM dbo.sqlp_orwait_QueryPlans p JOIN dbo.sqlp_orwait_QueryText t ON t.ServerId = p.ServerId AND t.QueryHash = p.QueryHash WHERE p.ServerId = @sid AND t.QueryText LIKE @txt + '%' ORDER BY p.LastSeenUtc DESC;";
                await using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@txt", (object?)storedTextPrefix ?? DBNull.Value);
                await cn.OpenAsync();
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    planText = r["PlanText"] as string;
                    planFormat = r["PlanFormat"] as string ?? "orjson";
                }
            }
            catch { }
        }

        // Analyze whatever we found (actual or handler-generated)
        var adv = QueryPlanAdvisor.Analyze(planText, planFormat, queryText);
        // When every source failed, planText and planFormat are still null at this point. Only the
        // Ok flag returned by the advisor decides which branch fills the result.
        if (adv.Ok)
        {
            result.HasPlan = true;
            result.ShowAdvisor = true;
            // Only plans captured as SQL Server XML keep their raw text in PlanXml, with kind
            // "sqlserver". Plans of the other engines are shown only through the tree JSON built
            // by BuildTreeJson.
            if (planFormat == "sqlxml")
            {
                result.PlanKind = "sqlserver";
                result.PlanXml = planText;
                result.PlanGraphJson = adv.PlanTree != null ? BuildTreeJson(adv.PlanTree) : null;
            }
            else
            {
                result.PlanKind = "tree";
                result.PlanGraphJson = adv.PlanTree != null ? BuildTreeJson(adv.PlanTree) : null;
            }
            result.Summary = adv.Summary;

            var sb = new StringBuilder();
            // Each summary line is HTML-encoded and wrapped in its own li element. No enclosing
            // list tag is added.
            foreach (var s in adv.Summary) sb.Append("<li>").Append(System.Net.WebUtility.HtmlEncode(s)).Append("</li>");
            result.FormattedHtmlSummary = sb.ToString();
            result.FormattedHtmlResources = ResourceBars(adv.Resources);
            result.FormattedHtmlPills = ResourcePills(adv.Resources);

            var ops = new StringBuilder();
            foreach (var o in adv.Operators)
            {
                // An operator flagged as both a scan and a seek gets op-scan, because IsScan is
                // tested first.
                var cls = o.IsScan ? "op-scan" : o.IsSeek ? "op-seek" : "";
                // The cost bar is 1.2 pixels per cost percent, rounded. For example, 50% gives
                // 60px and 100% gives 120px.
                var barW = (int)Math.Round(o.CostPct * 1.2);
                ops.Append("<tr>")
                   .Append("<td>").Append(o.Id).Append("</td>")
                   .Append("<td class=\"").Append(cls).Append("\">").Append(System.Net.WebUtility.HtmlEncode(o.Operation)).Append("</td>")
                   .Append("<td>").Append(System.Net.WebUtility.HtmlEncode(o.Object ?? "—")).Append("</td>")
                   .Append("<td style=\"text-align:right;\">").Append(FmtRows(o.EstRows)).Append("</td>")
                   .Append("<td><span class=\"op-costbar\" style=\"width:").Append(barW).Append("px;\"></span> ").Append(o.CostPct).Append("%</td></tr>");
            }
            result.FormattedHtmlOperators = ops.ToString();

            var findings = new StringBuilder();
            foreach (var f in adv.Findings)
            {
                // The severity becomes part of the class name, such as "sev-HIGH", the same form
                // used by the static findings in the else branch.
                findings.Append("<div class=\"adv-finding sev-").Append(f.Severity).Append("\">")
                        .Append("<span class=\"badge\">").Append(f.Severity).Append("</span> ")
                        .Append("<span class=\"ft\">").Append(System.Net.WebUtility.HtmlEncode(f.Title)).Append("</span>")
                        .Append("<div class=\"fm\">").Append(System.Net.WebUtility.HtmlEncode(f.Detail)).Append("</div></div>");
            }
            result.FormattedHtmlFindings = findings.ToString();

            result.IndexSuggestions = adv.IndexSuggestions;
            result.RewriteTitle = adv.RewriteTitle;
            result.RewriteSql = adv.RewriteSql;
            result.RewriteNote = adv.RewriteNote;
        }
        else
        {
            // ShowAdvisor stays true even without a plan, so the advisor panel is filled with
            // fixed HTML derived from text patterns instead.
            result.HasPlan = false;
            result.ShowAdvisor = true;
            result.PlanKind = "none";
            result.Message = "Query plan was not in the server's cache when sampled. Static query heuristic analysis provided below.";
            
            // Provide static analysis heuristics based on query text anti-patterns
            var heuristicText = queryText ?? string.Empty;
            var findings = new StringBuilder();
            var iops = new StringBuilder();
            // opIdx numbers the synthetic operator rows in the order they are appended, starting
            // at 1.
            int opIdx = 1;
            
            // The checks are plain case-insensitive substring tests. For example, "select *"
            // matches, and a "WHERE" inside a comment or string literal also counts as a filter.
            if (heuristicText.Contains("SELECT *", StringComparison.OrdinalIgnoreCase))
            {
                findings.Append("<div class=\"adv-finding sev-HIGH\"><span class=\"badge\">HIGH</span> <span class=\"ft\">SELECT * Wildcard Projection</span><div class=\"fm\">Returns all columns regardless of necessity. Increases network I/O, prevents index-only covering scans, and inflates memory grants.</div></div>");
            }
            if (heuristicText.Contains("JOIN", StringComparison.OrdinalIgnoreCase))
            {
                iops.Append($"<tr><td>{opIdx++}</td><td class=\"op-seek\">Nested Loops / Hash Join</td><td>Relational Join</td><td style=\"text-align:right;\">—</td><td><span class=\"op-costbar\" style=\"width:35px;\"></span> 35%</td></tr>");
                findings.Append("<div class=\"adv-finding sev-MED\"><span class=\"badge\">MED</span> <span class=\"ft\">Multi-Table Join Evaluation</span><div class=\"fm\">Verify foreign key column indexing on both join predicates to avoid hash match spills to temp storage.</div></div>");
            }
            // Every text gets exactly one of the full-scan row or the filter row, depending only
            // on whether "WHERE" appears anywhere in it.
            if (!heuristicText.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
            {
                iops.Append($"<tr><td>{opIdx++}</td><td class=\"op-scan\">Full Table Scan</td><td>Base Table</td><td style=\"text-align:right;\">All Rows</td><td><span class=\"op-costbar\" style=\"width:60px;\"></span> 60%</td></tr>");
                findings.Append("<div class=\"adv-finding sev-HIGH\"><span class=\"badge\">HIGH</span> <span class=\"ft\">Unrestricted Table Access (No WHERE Clause)</span><div class=\"fm\">Query executes without filtering predicates, scanning all data pages in storage. Add WHERE clause with selective criteria.</div></div>");
            }
            else
            {
                iops.Append($"<tr><td>{opIdx++}</td><td class=\"op-seek\">Index Seek / Filter</td><td>Predicate Filter</td><td style=\"text-align:right;\">—</td><td><span class=\"op-costbar\" style=\"width:20px;\"></span> 20%</td></tr>");
            }
            
            // When no pattern produced a finding, a single INFO finding is shown in its place.
            result.FormattedHtmlFindings = findings.Length > 0 ? findings.ToString() : "<div class=\"adv-finding sev-INFO\"><span class=\"badge\">INFO</span> <span class=\"ft\">Normal Query Syntax</span><div class=\"fm\">No egregious anti-patterns identified in query statement.</div></div>";
            result.FormattedHtmlOperators = iops.Length > 0 ? iops.ToString() : "<tr><td>1</td><td>Query Execution</td><td>Engine Dispatch</td><td style=\"text-align:right;\">1</td><td><span class=\"op-costbar\" style=\"width:50px;\"></span> 100%</td></tr>";
            result.FormattedHtmlSummary = "<li>Static analysis completed from query text patterns.</li><li>To capture graphical execution plans, execute with EXPLAIN or ensure queries exceed statement cache cost thresholds.</li>";
            // The resource bars are fixed at 50% IO and 50% CPU, because there is no plan to
            // measure.
            result.FormattedHtmlResources = "<div class=\"adv-bar-row\"><span class=\"adv-bar-lbl\">IO</span><span class=\"adv-bar-track\"><span class=\"adv-bar-fill adv-bar-io\" style=\"width:50%;\"></span></span><span class=\"adv-bar-val\">50%</span></div><div class=\"adv-bar-row\"><span class=\"adv-bar-lbl\">CPU</span><span class=\"adv-bar-track\"><span class=\"adv-bar-fill adv-bar-cpu\" style=\"width:50%;\"></span></span><span class=\"adv-bar-val\">50%</span></div>";
            // The engine pill shows the server's engine type, or "SqlServer" when the record has
            // none.
            result.FormattedHtmlPills = $"<span class=\"pill\">Heuristic Analysis</span><span class=\"pill\">Engine: {engine}</span>";
        }

        return result;
    }
}
