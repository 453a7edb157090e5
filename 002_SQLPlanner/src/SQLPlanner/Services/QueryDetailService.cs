/*
 * Builds the view model for one captured query's detail page by reading a SQL Server repository
 * database, keyed by a server id and a hex-encoded 8-byte statement hash. LoadAsync runs three
 * stages in order: statement text and stats, the Query Advisor, and rewrite analysis. Each stage
 * is wrapped on its own, so a failure in one keeps the others' output. The monitored server's
 * engine type is read once, cached on the instance, and used to choose the SQL Server, PostgreSQL,
 * MySQL or Oracle tables to query. The advisor stage analyzes the vm.SqlText left by the details
 * stage, so details must run first. GetPlanXmlAsync stands apart and serves the raw plan XML for
 * download.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Backs the query details page: loads one captured query from the repository database.
/// </summary>
public class QueryDetailService : IQueryDetailService
{
    /// <summary>
    /// Repository connection string; every query here opens its own short-lived connection with it,
    /// so no connection is shared between steps.
    /// </summary>
    private readonly string _repositoryCs;
    private readonly ILogger<QueryDetailService> _logger;
    /// <summary>
    /// Filled by the first DetectEngineAsync call and returned by every later call whatever
    /// serverId is passed, so on this instance a later call for a different server gets the first
    /// server's engine.
    /// </summary>
    private string? _engineCache;  // cached engine type for this instance (per request)
    /// <summary>
    /// Set only in LoadAdvisorAsync's non-SQL Server branch from the plan row's CaptureError
    /// column, and read later in that method to explain a missing plan; the value carries over
    /// between calls on the same instance.
    /// </summary>
    private string? _planCaptureError;

    public QueryDetailService(IConfiguration configuration, ILogger<QueryDetailService> logger)
    {
        // Throws at construction when the connection string is absent, so misconfiguration
        // surfaces when the service is created rather than on the first page load.
        _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                        ?? throw new InvalidOperationException(
                            "Connection string 'SQLPlanner_Compact_DB' is not configured. Please set it in appsettings.json.");
        _logger = logger;
    }

    // ---------------------------------------------------------------------
    // Load everything needed to render one query.
    // ---------------------------------------------------------------------
    public async Task<QueryDetailViewModel> LoadAsync(long serverId, string hashHex)
    {
        // Seeded with the key values so the page can still identify the query even if every stage
        // below fails.
        var vm = new QueryDetailViewModel { ServerId = serverId, HashHex = hashHex };

        // Each piece is best-effort: a failure in one must not blank the others.
        try { await LoadDetailsAsync(vm, serverId, hashHex); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not load query details for server {ServerId} hash {Hash}.", serverId, hashHex);
            // Also clears text that the details stage may already have set before a later query in
            // it threw, so the advisor and rewrite stages analyze an empty string.
            vm.SqlText      = "";
            vm.SqlLoadError = "Could not load query details: " + ex.Message;
        }

        // Must follow LoadDetailsAsync because the advisor reads vm.SqlText; on failure only the
        // advisor panel is hidden.
        try { await LoadAdvisorAsync(vm, serverId, hashHex); }
        catch (Exception ex)
        {
            vm.ShowAdvisor = false;
            _logger.LogWarning(ex, "Query Advisor failed for server {ServerId} hash {Hash}.", serverId, hashHex);
        }

        try
        {
            // Served from the cache filled during the details stage, so no extra query runs here.
            string eng = await DetectEngineAsync(serverId);
            // A stored "PostgreSQL", "MySQL" or "Oracle" keeps its name, while "SqlServer" or any
            // unrecognised value shows "SQL Server"; the analyzer below receives the raw engine
            // string, not this label.
            vm.RewriteEngineLabel = eng switch { "PostgreSQL" => "PostgreSQL", "MySQL" => "MySQL", "Oracle" => "Oracle", _ => "SQL Server" };
            vm.Rewrites = SqlRewriteEngine.Analyze(vm.SqlText, eng);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rewrite analysis failed for server {ServerId} hash {Hash}.", serverId, hashHex);
            // Null tells the view that no rewrite results exist, as opposed to an empty result.
            vm.Rewrites = null;
        }

        return vm;
    }

    // ---------------------------------------------------------------------
    // Raw plan XML for the "Download .sqlplan" button.
    // ---------------------------------------------------------------------
    public async Task<string?> GetPlanXmlAsync(long serverId, string hashHex)
    {
        // Independent of LoadAsync and of the engine cache; it reads only the SQL Server plan
        // table and returns the newest row whose XML is not null.
        await using var cn = new SqlConnection(_repositoryCs);
        await using var cmd = new SqlCommand(@"
SELECT TOP 1 PlanXml
FROM dbo.sqlp_wta_QueryPlans
WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1) AND PlanXml IS NOT NULL
ORDER BY LastSeenUtc DESC;", cn);

        cmd.Parameters.AddWithValue("@sid", serverId);
        // The hash travels as text and CONVERT style 1 turns it into BINARY(8); style 1 expects a
        // "0x" prefix, as in "0x1A2B3C4D5E6F7081".
        cmd.Parameters.AddWithValue("@h",   hashHex);

        await cn.OpenAsync();
        object? val = await cmd.ExecuteScalarAsync();
        // Both a missing row (null) and a NULL column (DBNull) map to null for the caller.
        return val is null || val == DBNull.Value ? null : Convert.ToString(val);
    }

    // ---------------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------------

    private async Task<string> DetectEngineAsync(long serverId)
    {
        // Cache hit returns at once, skipping the repository query.
        if (_engineCache != null) return _engineCache;
        // Default used when the server row is missing, its EngineType is NULL or empty, or the
        // lookup throws.
        string engine = "SqlServer";
        try
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "SELECT EngineType FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @sid;", cn);
            cmd.Parameters.AddWithValue("@sid", serverId);
            await cn.OpenAsync();
            object? v = await cmd.ExecuteScalarAsync();
            if (v is not null && v != DBNull.Value && !string.IsNullOrEmpty(v.ToString()))
                engine = v.ToString()!;
        }
        catch
        {
            // The fallback is cached below too, so a failed lookup is not retried on this
            // instance.
            engine = "SqlServer";
        }
        _engineCache = engine;
        return engine;
    }

    private async Task LoadDetailsAsync(QueryDetailViewModel vm, long serverId, string hashHex)
    {
        // Also primes the engine cache that LoadAdvisorAsync and LoadAsync reuse.
        string engine = await DetectEngineAsync(serverId);

        // ---- cached statement text -------------------------------------------
        // SQL Server: wh_repository SqlText table. Other engines: their own *_QueryText.
        bool isSqlServer = engine == "SqlServer" || string.IsNullOrEmpty(engine);

        string? sqlText;
        if (isSqlServer)
        {
            await using var cn1 = new SqlConnection(_repositoryCs);
            await using var cmd1 = new SqlCommand(@"
SELECT SqlText
FROM dbo.sqlp_wta_SqlText
WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1);", cn1);
            cmd1.Parameters.AddWithValue("@sid", serverId);
            cmd1.Parameters.AddWithValue("@h",   hashHex);
            await cn1.OpenAsync();
            await using var r1 = await cmd1.ExecuteReaderAsync();
            // Only the first row is read; "as string" gives null for a DBNull column, and no row
            // also gives null.
            sqlText = await r1.ReadAsync() ? r1["SqlText"] as string : null;
        }
        else
        {
            // Any engine other than PostgreSQL or MySQL, including unrecognised values, maps to
            // the Oracle prefix; the table name comes only from these fixed literals, while the
            // hash stays a parameter.
            string qt = engine == "PostgreSQL" ? "sqlp_pgwait" : engine == "MySQL" ? "sqlp_mywait" : "sqlp_orwait";
            await using var cn1 = new SqlConnection(_repositoryCs);
            await using var cmd1 = new SqlCommand(
                $"SELECT QueryText FROM dbo.{qt}_QueryText WHERE ServerId = @sid AND QueryHash = CONVERT(BINARY(8), @h, 1);", cn1);
            cmd1.Parameters.AddWithValue("@sid", serverId);
            cmd1.Parameters.AddWithValue("@h", hashHex);
            await cn1.OpenAsync();
            await using var r1 = await cmd1.ExecuteReaderAsync();
            sqlText = await r1.ReadAsync() ? r1["QueryText"] as string : null;
        }
        // The placeholder becomes vm.SqlText and is what the advisor and rewrite analysis later
        // receive when no text was captured.
        vm.SqlText = string.IsNullOrEmpty(sqlText) ? "(statement text not captured)" : sqlText;

        // Plan findings + missing index + summary badges are SQL Server only
        // (the waits collector doesn't parse plans as XML).
        if (!isSqlServer)
        {
            // The plan-less paths below are replaced by a pointer to the advisor section for
            // non-SQL Server engines.
            vm.FindingsHtml         = "<span class=\"text-muted\">See the Query Advisor below for this engine's plan analysis.</span>";
            vm.ShowNoPlanMessage    = false;
            vm.ShowDownloadPlanButton = false;
            // PostgreSQL / Oracle stats come from the waits collector's per-query
            // stats tables; MySQL has none, so no stats are shown for it.
            bool loadedOtherStats = false;
            // MySQL calls neither loader, so loadedOtherStats stays false for it.
            if      (engine == "PostgreSQL") loadedOtherStats = await TryLoadPgStatsAsync(vm, serverId, hashHex);
            else if (engine == "Oracle")     loadedOtherStats = await TryLoadOracleStatsAsync(vm, serverId, hashHex);
            if (!loadedOtherStats)
            {
                // With both flags false the view shows neither the stats table nor the no-stats
                // message.
                vm.ShowStats = false; vm.ShowNoStats = false;
            }
            // Returns before the SQL Server plan and stats queries below.
            return;
        }

        string? findings = null, ddl = null;
        bool havePlan = false;
        // Reads the newest plan row; VARCHAR(18) fits "0x" plus 16 hex digits for the plan hash,
        // and HasXml reports whether XML exists without pulling the XML itself.
        await using (var cn2 = new SqlConnection(_repositoryCs))
        await using (var cmd2 = new SqlCommand(@"
SELECT TOP 1 Findings, MissingIndexDdl, MissingIndexImpact,        CONVERT(VARCHAR(18), PlanHash, 1) AS PlanHashHex,        CASE WHEN PlanXml IS NULL THEN 0 ELSE 1 END AS HasXml FROM dbo.sqlp_wta_QueryPlans WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1) ORDER BY LastSeenUtc DESC;", cn2))
        {
            cmd2.Parameters.AddWithValue("@sid", serverId);
            cmd2.Parameters.AddWithValue("@h",   hashHex);
            await cn2.OpenAsync();
            await using var r2 = await cmd2.ExecuteReaderAsync();
            if (await r2.ReadAsync())
            {
                findings    = r2["Findings"] as string;
                ddl         = r2["MissingIndexDdl"] as string;
                // DBNull converts to an empty string here.
                vm.PlanHashHex = Convert.ToString(r2["PlanHashHex"]) ?? "";
                // Decides both the download button and the no-plan message below.
                havePlan    = Convert.ToInt32(r2["HasXml"]) == 1;
            }
        }

        // ---- findings badges + missing index ---------------------------------
        vm.FindingsHtml = RenderBadges(findings);
        // When no plan row exists, findings stays null and RenderBadges shows its no-findings
        // message, while ddl stays null and the missing-index panel stays hidden.
        if (!string.IsNullOrEmpty(ddl))
        {
            vm.ShowMissingIndex  = true;
            vm.MissingIndexDdl   = ddl;
        }

        vm.ShowDownloadPlanButton = havePlan;
        // The message flag is only raised, never cleared, in this stage.
        if (!havePlan) vm.ShowNoPlanMessage = true;

        // ---- latest interval's stats, if available ---------------------------
        await using var cn3 = new SqlConnection(_repositoryCs);
        // Only the newest interval row is shown, not a sum across intervals.
        await using var cmd3 = new SqlCommand(@"
SELECT TOP 1
    ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads,
    IntervalUtc
FROM dbo.sqlp_wta_QueryStats
WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1)
ORDER BY IntervalUtc DESC;", cn3);
        cmd3.Parameters.AddWithValue("@sid", serverId);
        cmd3.Parameters.AddWithValue("@h",   hashHex);
        await cn3.OpenAsync();
        await using var r3 = await cmd3.ExecuteReaderAsync();
        if (await r3.ReadAsync())
        {
            // A NULL in any of these columns makes Convert throw, which LoadAsync treats as a
            // failure of the whole details stage.
            long er = Convert.ToInt64(r3["ExecutionCount"]);
            long wt = Convert.ToInt64(r3["TotalWorkerTimeMs"]);
            long et = Convert.ToInt64(r3["TotalElapsedTimeMs"]);
            long lr = Convert.ToInt64(r3["TotalLogicalReads"]);

            // "N0" with the invariant culture formats 1234567 as "1,234,567" regardless of server
            // locale.
            vm.ExecCount   = er.ToString("N0", CultureInfo.InvariantCulture);
            vm.Worker      = wt.ToString("N0", CultureInfo.InvariantCulture);
            vm.Elapsed     = et.ToString("N0", CultureInfo.InvariantCulture);
            vm.Reads       = lr.ToString("N0", CultureInfo.InvariantCulture);
            // Example: worker 1500 ms over 4 executions gives "375.00"; a zero count yields "-"
            // instead of dividing by zero.
            vm.AvgWorker   = er > 0 ? ((double)wt / er).ToString("N2", CultureInfo.InvariantCulture) : "-";
            vm.AvgElapsed  = er > 0 ? ((double)et / er).ToString("N2", CultureInfo.InvariantCulture) : "-";
            // Reads average uses "N0", so 1001 reads over 2 executions shows "501" (500.5 rounded
            // to even under .NET formatting rules would be "500" only for Math.Round, not for N0
            // format).
            vm.AvgReads    = er > 0 ? ((double)lr / er).ToString("N0", CultureInfo.InvariantCulture) : "-";
            vm.ShowStats   = true;
        }
        else
        {
            // No interval row yet, so the view shows its no-stats message instead of the table.
            vm.ShowNoStats = true;
        }
    }

    // ---------------------------------------------------------------------
    // PostgreSQL cumulative stats (pg_stat_statements via the agent).
    // ---------------------------------------------------------------------
    private async Task<bool> TryLoadPgStatsAsync(QueryDetailViewModel vm, long serverId, string hashHex)
    {
        // Every failure is swallowed and reported as false, which makes LoadDetailsAsync hide the
        // stats area.
        try
        {
            long calls = 0, rows = 0; double totalMs = 0;
            bool found = false;

            await using (var cn = new SqlConnection(_repositoryCs))
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1 Calls, TotalTimeMs, RowsProcessed
FROM dbo.sqlp_pgwait_QueryStats
WHERE ServerId = @sid AND QueryHash = CONVERT(BINARY(8), @h, 1)
ORDER BY IntervalUtc DESC;", cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h",   hashHex);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    // Unlike the Oracle loader, none of these columns are NULL-checked; a NULL
                    // throws and ends in the catch below.
                    calls = Convert.ToInt64(rdr["Calls"]);
                    totalMs = Convert.ToDouble(rdr["TotalTimeMs"]);
                    rows = Convert.ToInt64(rdr["RowsProcessed"]);
                    found = true;
                }
            }

            // No stats row means false, the same outcome as an error.
            if (!found) return false;

            vm.ExecCount  = calls.ToString("N0", CultureInfo.InvariantCulture);
            // PostgreSQL supplies a single timing total, so the worker and elapsed slots both show
            // it and are relabelled below.
            vm.Worker     = totalMs.ToString("N0", CultureInfo.InvariantCulture);
            vm.Elapsed    = totalMs.ToString("N0", CultureInfo.InvariantCulture);
            // The reads slot is reused for rows processed.
            vm.Reads      = rows.ToString("N0", CultureInfo.InvariantCulture);
            // Example: 250.5 ms over 10 calls gives "25.05".
            vm.AvgWorker  = calls > 0 ? (totalMs / calls).ToString("N2", CultureInfo.InvariantCulture) : "-";
            vm.AvgElapsed = vm.AvgWorker;
            vm.AvgReads   = calls > 0 ? ((double)rows / calls).ToString("N0", CultureInfo.InvariantCulture) : "-";
            vm.WorkerLabel    = "Total exec time (ms)";
            vm.ElapsedLabel   = "Total exec time (ms)";
            vm.ReadsLabel     = "Rows processed (total)";
            vm.AvgWorkerLabel = "Avg exec ms / call";
            vm.AvgElapsedLabel = "Avg exec ms / call";
            vm.AvgReadsLabel  = "Avg rows / call";
            vm.StatsNote = "PostgreSQL: cumulative values from pg_stat_statements since stats were last reset.";
            vm.ShowStats = true;
            return true;
        }
        catch { return false; }            // never let stats break the detail page
    }

    // ---------------------------------------------------------------------
    // Oracle SQL area stats (v$sql / v$sqlstats via the agent).
    // ---------------------------------------------------------------------
    private async Task<bool> TryLoadOracleStatsAsync(QueryDetailViewModel vm, long serverId, string hashHex)
    {
        // Same contract as the PostgreSQL loader: false on no row or any exception.
        try
        {
            long execs = 0, bgets = 0, rowsProcessed = 0; double elapsedMs = 0, cpuMs = 0;
            bool found = false;

            await using (var cn = new SqlConnection(_repositoryCs))
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1 Executions, ElapsedMs, CpuMs, BufferGets, RowsProcessed
FROM dbo.sqlp_orwait_QueryStats
WHERE ServerId = @sid AND QueryHash = CONVERT(BINARY(8), @h, 1)
ORDER BY IntervalUtc DESC;", cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h",   hashHex);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    execs     = Convert.ToInt64(rdr["Executions"]);
                    elapsedMs = Convert.ToDouble(rdr["ElapsedMs"]);
                    cpuMs     = Convert.ToDouble(rdr["CpuMs"]);
                    // Only BufferGets and RowsProcessed are NULL-guarded to 0; a NULL in
                    // Executions, ElapsedMs or CpuMs throws and yields false.
                    bgets     = rdr["BufferGets"]    == DBNull.Value ? 0 : Convert.ToInt64(rdr["BufferGets"]);
                    rowsProcessed = rdr["RowsProcessed"] == DBNull.Value ? 0 : Convert.ToInt64(rdr["RowsProcessed"]);
                    found     = true;
                }
            }

            if (!found) return false;

            vm.ExecCount  = execs.ToString("N0", CultureInfo.InvariantCulture);
            // CPU time fills the worker slot and elapsed time the elapsed slot; only the reads
            // labels are overridden.
            vm.Worker     = cpuMs.ToString("N0", CultureInfo.InvariantCulture);
            vm.Elapsed    = elapsedMs.ToString("N0", CultureInfo.InvariantCulture);
            vm.Reads      = bgets.ToString("N0", CultureInfo.InvariantCulture);
            vm.AvgWorker  = execs > 0 ? (cpuMs / execs).ToString("N2", CultureInfo.InvariantCulture) : "-";
            vm.AvgElapsed = execs > 0 ? (elapsedMs / execs).ToString("N2", CultureInfo.InvariantCulture) : "-";
            // Example: 9000 buffer gets over 4 executions gives "2,250".
            vm.AvgReads   = execs > 0 ? ((double)bgets / execs).ToString("N0", CultureInfo.InvariantCulture) : "-";
            vm.ReadsLabel = "Buffer gets (total)";
            vm.AvgReadsLabel = "Avg buffer gets / exec";
            vm.StatsNote = "Oracle: cumulative values from v$sqlstats while the statement is in the shared pool.";
            vm.ShowStats = true;
            return true;
        }
        catch { return false; }
    }

    // ---------------------------------------------------------------------
    // Query Advisor: fetch the captured plan by hash, run the engine-aware
    // analyzer, and expose the result for the view.
    // ---------------------------------------------------------------------
    private async Task LoadAdvisorAsync(QueryDetailViewModel vm, long serverId, string hashHex)
    {
        // Uses the engine cached by the details stage.
        string engine = await DetectEngineAsync(serverId);
        string? planText = null;
        string? planFormat = null;

        // Only these three exact names take this branch; every other value, including the
        // "SqlServer" default, reads the SQL Server plan table.
        if (engine == "PostgreSQL" || engine == "MySQL" || engine == "Oracle")
        {
            string qpTable = engine == "PostgreSQL"
                ? "sqlp_pgwait_QueryPlans"
                : engine == "MySQL"
                    ? "sqlp_mywait_QueryPlans"
                    : "sqlp_orwait_QueryPlans";
            await using var cn1 = new SqlConnection(_repositoryCs);
            await using var cmd1 = new SqlCommand(
                $"SELECT TOP 1 PlanText, PlanFormat, CaptureError FROM dbo.{qpTable} WHERE ServerId = @sid AND QueryHash = CONVERT(BINARY(8), @h, 1) ORDER BY LastSeenUtc DESC;", cn1);
            cmd1.Parameters.AddWithValue("@sid", serverId);
            cmd1.Parameters.AddWithValue("@h",   hashHex);
            await cn1.OpenAsync();
            await using var r1 = await cmd1.ExecuteReaderAsync();
            if (await r1.ReadAsync())
            {
                planText  = r1["PlanText"] as string;
                planFormat = r1["PlanFormat"] as string;
                // Saved so the not-OK path below can show why no plan was captured.
                _planCaptureError = r1["CaptureError"] as string;
            }
        }
        else
        {
            // SQL Server: reuse the plan XML already collected into QueryPlans.
            await using var cn2 = new SqlConnection(_repositoryCs);
            // Converting to NVARCHAR(MAX) in the query makes ExecuteScalar return text that
            // ToString passes through.
            await using var cmd2 = new SqlCommand(@"
SELECT TOP 1 CONVERT(NVARCHAR(MAX), PlanXml) AS PlanXml
FROM dbo.sqlp_wta_QueryPlans
WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1) AND PlanXml IS NOT NULL
ORDER BY LastSeenUtc DESC;", cn2);
            cmd2.Parameters.AddWithValue("@sid", serverId);
            cmd2.Parameters.AddWithValue("@h",   hashHex);
            await cn2.OpenAsync();
            object? v = await cmd2.ExecuteScalarAsync();
            if (v is not null && v != DBNull.Value)
            {
                planText   = v.ToString();
                // "sqlxml" tells the analyzer the format and later selects the XML plan viewer.
                planFormat = "sqlxml";
            }
        }

        string sqlText = vm.SqlText;
        // When no plan row was found, planText and planFormat are both null and the analyzer's Ok
        // flag decides what is shown.
        var adv = QueryPlanAdvisor.Analyze(planText, planFormat, sqlText);

        // Priority: a stored capture error, then the analyzer's message; if neither exists,
        // FindingsHtml from the details stage is kept.
        if (!adv.Ok)
        {
            vm.ShowAdvisor = false;
            if (!string.IsNullOrEmpty(_planCaptureError))
            {
                vm.FindingsHtml = "<span class=\"text-muted\">No execution plan: " + System.Net.WebUtility.HtmlEncode(_planCaptureError) + "</span>";
                // Hidden because the text above already explains the missing plan.
                vm.ShowNoPlanMessage = false;
            }
            else if (!string.IsNullOrEmpty(adv.Message))
            {
                vm.FindingsHtml = "<span class=\"text-muted\">" + System.Net.WebUtility.HtmlEncode(adv.Message) + "</span>";
                vm.ShowNoPlanMessage = false;
            }
            return;
        }

        vm.ShowAdvisor       = true;
        vm.AdvisorEngine     = adv.Engine ?? "";

        var sb = new StringBuilder();
        // Each summary line becomes one encoded list item for the view to wrap in a list.
        foreach (var s in adv.Summary) sb.Append("<li>").Append(System.Net.WebUtility.HtmlEncode(s)).Append("</li>");
        vm.AdvisorSummaryHtml = sb.ToString();

        vm.AdvisorResourcesHtml = ResourceBars(adv.Resources);
        vm.AdvisorPillsHtml     = ResourcePills(adv.Resources);

        var os = new StringBuilder();
        foreach (var o in adv.Operators)
        {
            string cls = o.IsScan ? "op-scan" : (o.IsSeek ? "op-seek" : "");
            // Bar width is 1.2 px per cost percent, so 50% draws 60 px and 100% draws 120 px.
            int barW = (int)Math.Round(o.CostPct * 1.2);
            os.Append("<tr><td>").Append(o.Id).Append("</td>")
              .Append("<td class=\"").Append(cls).Append("\">").Append(System.Net.WebUtility.HtmlEncode(o.Operation)).Append("</td>")
              .Append("<td>").Append(System.Net.WebUtility.HtmlEncode(o.Object ?? "")).Append("</td>")
              .Append("<td style=\"text-align:right;\">").Append(FmtRows(o.EstRows)).Append("</td>")
              .Append("<td><span class=\"op-costbar\" style=\"width:").Append(barW).Append("px;\"></span> ")
              .Append(o.CostPct).Append("%</td></tr>");
        }
        vm.AdvisorOperatorsHtml = os.ToString();

        var fs = new StringBuilder();
        foreach (var f in adv.Findings)
        {
            fs.Append("<div class=\"adv-finding sev-").Append(f.Severity).Append("\">")
              .Append("<span class=\"badge\">").Append(f.Severity).Append("</span> ")
              .Append("<span class=\"ft\">").Append(System.Net.WebUtility.HtmlEncode(f.Title)).Append("</span>")
              .Append("<div>").Append(System.Net.WebUtility.HtmlEncode(f.Detail)).Append("</div>");
            // The metric line is emitted only when the finding carries one.
            if (!string.IsNullOrEmpty(f.Metric)) fs.Append("<div class=\"fm\">").Append(System.Net.WebUtility.HtmlEncode(f.Metric)).Append("</div>");
            fs.Append("</div>");
        }
        // An empty builder means the analyzer returned no findings.
        vm.AdvisorFindingsHtml = fs.Length == 0 ? "<span class=\"text-muted\">No issues flagged.</span>" : fs.ToString();

        if (adv.IndexSuggestions.Count > 0)
        {
            vm.ShowAdvisorIndexes   = true;
            // One suggested index statement per line.
            vm.AdvisorIndexesText   = string.Join("\n", adv.IndexSuggestions);
        }

        // The rewrite panel appears only when the analyzer produced SQL; title and note fall back
        // to empty.
        if (!string.IsNullOrEmpty(adv.RewriteSql))
        {
            vm.ShowAdvisorRewrite = true;
            vm.AdvisorRewriteTitle = adv.RewriteTitle ?? "";
            vm.AdvisorRewriteSql   = adv.RewriteSql;
            vm.AdvisorRewriteNote  = adv.RewriteNote ?? "";
        }

        // SQL Server XML takes precedence; the JSON tree is built only when no XML plan is
        // available.
        if (planFormat == "sqlxml" && !string.IsNullOrEmpty(planText))
        {
            vm.ShowPlanView = true;
            vm.PlanKind     = "sqlserver";
            vm.PlanXml      = planText;
        }
        else if (adv.PlanTree is not null)
        {
            // The rich tree could not be serialized (e.g. too deep); the Advisor
            // is still shown without the graphical plan rather than failing.
            try
            {
                vm.PlanGraphJson = BuildTreeJson(adv.PlanTree);
                vm.ShowPlanView  = true;
                vm.PlanKind      = "tree";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Could not render the graphical plan tree for server {ServerId} hash {Hash}; showing the rest of the Advisor without it.",
                    vm.ServerId, vm.HashHex);
                // Only the graph is dropped; everything already set on vm stays.
                vm.ShowPlanView = false;
            }
        }
    }

    // Rich operator tree -> JSON for the plan-tree view.
    private static readonly System.Text.Json.JsonSerializerOptions TreeJsonOptions =
        new() { MaxDepth = 512 };

    /// <summary>
    /// Builds a plain dictionary tree first so the serializer writes fixed key names; each plan
    /// level adds two JSON nesting levels (node object and children array) toward the 512 limit.
    /// </summary>
    private static string BuildTreeJson(QueryPlanAdvisor.PlanNode root)
    {
        var dict = NodeToDict(root);
        return System.Text.Json.JsonSerializer.Serialize(dict, TreeJsonOptions);
    }

    /// <summary>
    /// Recurses depth-first with no depth limit of its own; null strings become "" so the JSON
    /// never carries nulls for them.
    /// </summary>
    private static Dictionary<string, object?> NodeToDict(QueryPlanAdvisor.PlanNode n)
    {
        var children = new List<object?>();
        foreach (var c in n.Children) children.Add(NodeToDict(c));
        return new Dictionary<string, object?>
        {
            ["op"]       = n.Op ?? "",
            ["obj"]      = n.Obj ?? "",
            ["rows"]     = n.Rows,
            ["cost"]     = n.CostPct,
            ["scan"]     = n.IsScan,
            ["seek"]     = n.IsSeek,
            ["detail"]   = n.Detail ?? "",
            ["children"] = children
        };
    }

    /// <summary>
    /// IO bar first, then CPU, each rendered by Bar.
    /// </summary>
    private static string ResourceBars(QueryPlanAdvisor.ResProfile r)
    {
        var sb = new StringBuilder();
        sb.Append(Bar("IO", "adv-bar-io", r.IoPct));
        sb.Append(Bar("CPU", "adv-bar-cpu", r.CpuPct));
        return sb.ToString();
    }

    private static string Bar(string label, string cls, int pct)
    {
        // Clamps into 0..100, so 130 renders as 100% and -5 as 0%.
        if (pct < 0) pct = 0; if (pct > 100) pct = 100;
        return "<div class=\"adv-bar-row\"><span class=\"adv-bar-lbl\">" + label +
               "</span><span class=\"adv-bar-track\"><span class=\"adv-bar-fill " + cls +
               "\" style=\"width:" + pct + "%;\"></span></span><span class=\"adv-bar-val\">" + pct + "%</span></div>";
    }

    private static string ResourcePills(QueryPlanAdvisor.ResProfile r)
    {
        var sb = new StringBuilder();
        // Pills appear only for values present; estimated cost is rounded to three decimals, e.g.
        // 12.34567 shows 12.346.
        if (r.HasCost)            sb.Append("<span class=\"pill\">Est. cost ").Append(Math.Round(r.EstCost, 3)).Append("</span>");
        // Serial plans (DOP 1 or 0) get no pill.
        if (r.Dop > 1)            sb.Append("<span class=\"pill\">DOP ").Append(r.Dop).Append("</span>");
        if (r.LogicalReads > 0)   sb.Append("<span class=\"pill\">Logical reads ").Append(r.LogicalReads).Append("</span>");
        if (r.EstRows > 0)        sb.Append("<span class=\"pill\">Est. rows ").Append(FmtRows(r.EstRows)).Append("</span>");
        // Only presence is shown; the percentage itself is not displayed.
        if (r.MemPct > 0)         sb.Append("<span class=\"pill\">Memory grant used</span>");
        return sb.ToString();
    }

    private static string FmtRows(double d)
    {
        // Example: 1234567 shows "1.2M" and 15400 shows "15.4K"; thresholds test before rounding,
        // so 999.6 shows "1000".
        if (d >= 1000000) return Math.Round(d / 1000000, 1).ToString(CultureInfo.InvariantCulture) + "M";
        if (d >= 1000)    return Math.Round(d / 1000, 1).ToString(CultureInfo.InvariantCulture) + "K";
        return Math.Round(d, 0).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns the semicolon-delimited findings column into labelled badges. The
    /// column holds values like "Scan;KeyLookup;ImplicitConversion" or
    /// "MissingIndex:82.4"; unknown tokens get a default badge.
    /// </summary>
    private static string RenderBadges(string? tokens)
    {
        // Null or empty column yields a single muted message instead of badges.
        if (string.IsNullOrEmpty(tokens))
            return "<span class=\"text-muted\">No findings extracted from the captured plan.</span>";

        var sb = new StringBuilder();
        // Empty pieces, such as after a trailing semicolon, are skipped.
        foreach (var raw in tokens.Split(';'))
        {
            string t = raw.Trim();
            if (t.Length == 0) continue;

            string cls = "label-default";
            string text = t;
            // Prefix match, case-insensitive: "MissingIndex:82.4" gives "Missing index (82.4%)",
            // while bare "MissingIndex" gives "Missing index".
            if (t.StartsWith("MissingIndex", StringComparison.OrdinalIgnoreCase))
            {
                cls  = "label-danger";
                int colon = t.IndexOf(':');
                text = colon > 0 ? "Missing index (" + t.Substring(colon + 1) + "%)" : "Missing index";
            }
            else if (t.Equals("ImplicitConversion", StringComparison.OrdinalIgnoreCase)) { cls = "label-warning"; text = "Implicit conversion"; }
            else if (t.Equals("KeyLookup",          StringComparison.OrdinalIgnoreCase)) { cls = "label-info";    text = "Key lookup"; }
            else if (t.Equals("Scan",               StringComparison.OrdinalIgnoreCase)) { cls = "label-warning"; text = "Scan"; }
            else if (t.Equals("Spill",              StringComparison.OrdinalIgnoreCase)) { cls = "label-danger";  text = "tempdb spill"; }

            // Unrecognised tokens keep their own text with the default class; every badge text is
            // HTML-encoded.
            sb.Append("<span class=\"label ").Append(cls).Append("\" style=\"margin-right:6px;font-size:90%;\">")
              .Append(System.Net.WebUtility.HtmlEncode(text)).Append("</span>");
        }
        return sb.ToString();
    }
}
