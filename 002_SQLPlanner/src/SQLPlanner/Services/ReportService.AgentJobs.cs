/*
 * Reads SQL Agent job and server monitoring data from SQL Server for report screens: dropdowns of
 * accessible servers, job names and last-run outcomes, the agent job detail grid, KPI trend chart
 * series and Always On error filter values. Each database method opens its own connection, runs
 * one query or stored procedure, maps the reader rows into model objects and returns them. Three
 * of them share usp_analyze_Agent_job, and @RptType decides what that procedure returns. Calls
 * share only the connection string, logger and metric catalog held by the class. Each database
 * method catches any exception, logs it and returns what it had built so far, so callers get empty
 * or partial results instead of errors.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Implements IReportService by querying SQL Server directly using ADO.NET.
/// </summary>
public partial class ReportService : IReportService
{
    // ── Dropdown: servers visible to the user ─────────────────────────
    public async Task<List<ServerDropdownItem>> GetAgentJobServerListAsync(string userId, string? siteId = null)
    {
        // The list is created before the try, so a failure at any point still returns the rows
        // read until then, or an empty list.
        var items = new List<ServerDropdownItem>();
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Only servers this user may access are returned, because of the IN subquery over
            // udf_get_users_access_to_server. Its job ids are cast to VARCHAR(100) so they compare
            // with A.JobID as text. The NOLOCK hints read without taking shared locks.
            var sql = @"
                SELECT A.[JobID], [ServerAddress] 
                FROM [vw_get_Agent_Job_server_address] A WITH(NOLOCK)
                INNER JOIN [JobMaster] J WITH(NOLOCK) ON A.JobID = J.JobID
                WHERE A.JobID IN (SELECT CAST(jobid AS VARCHAR(100)) FROM udf_get_users_access_to_server(@UserID)) ";

            // A site filter is added only for a non-blank siteId longer than five characters;
            // shorter values are ignored and all accessible servers are listed. This condition
            // must stay identical to the one that adds @SiteID below, or the query will reference
            // an undeclared parameter or carry an unused one.
            if (!string.IsNullOrWhiteSpace(siteId) && siteId.Length > 5)
                sql += " AND J.[Cust_ID] = @SiteID ";

            // ORDER BY is appended last because the optional site clause must come before it.
            sql += " ORDER BY [ServerAddress]";

            await using var cmd = new SqlCommand(sql, cn);
            
            // @UserID is always sent as a uniqueidentifier. A userId that does not parse as a GUID
            // is replaced by a fixed GUID instead of raising an error, so the query still runs.
            if (Guid.TryParse(userId, out var uid))
                cmd.Parameters.Add(new SqlParameter("@UserID", System.Data.SqlDbType.UniqueIdentifier) { Value = uid });
            else
                cmd.Parameters.Add(new SqlParameter("@UserID", System.Data.SqlDbType.UniqueIdentifier) { Value = new Guid("00000000-0000-0000-0000-000000000000") });

            if (!string.IsNullOrWhiteSpace(siteId) && siteId.Length > 5)
                cmd.Parameters.AddWithValue("@SiteID", siteId);

            await using var rdr = await cmd.ExecuteReaderAsync();
            // Each row becomes one item, kept in the query's ServerAddress order.
            while (await rdr.ReadAsync())
                items.Add(new ServerDropdownItem { JobID = S(rdr, "JobID"), ServerAddress = S(rdr, "ServerAddress") });
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching agent job server list."); }
        return items;
    }

    // ── Dropdown: job names for a given job/server ────────────────────
    public async Task<List<DropdownItem>> GetAgentJobNamesAsync(string jobId)
    {
        var items = new List<DropdownItem>();
        // A blank jobId is replaced by the literal "- ALL_SERVERS" before the call; the run-status
        // and detail methods make the same substitution.
        if (string.IsNullOrWhiteSpace(jobId)) jobId = "- ALL_SERVERS";
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            await using var cmd = new SqlCommand("usp_analyze_Agent_job", cn)
            {
                CommandType    = System.Data.CommandType.StoredProcedure,
                CommandTimeout = 120
            };
            // @RptType selects what the shared procedure returns. The date and agent job
            // parameters that this report does not use are still sent, as empty strings.
            cmd.Parameters.AddWithValue("@RptType",        "GET_AGENT_JOB_OF_SERVER_APP_DRP_DWN");
            cmd.Parameters.AddWithValue("@StartDateTime",  "");
            cmd.Parameters.AddWithValue("@Agent_job_ID",   "");
            cmd.Parameters.AddWithValue("@JobID",          jobId);

            await using var rdr = await cmd.ExecuteReaderAsync();
            // The item value comes from the column named AegntJobID, a name the detail mapping
            // below also accepts as an agent job id.
            while (await rdr.ReadAsync())
                items.Add(new DropdownItem { Text = S(rdr, "AgentJobName"), Value = S(rdr, "AegntJobID") });
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching agent job names."); }
        return items;
    }

    // ── Dropdown: last run outcomes for a job ─────────────────────────
    public async Task<List<DropdownItem>> GetAgentJobRunStatusAsync(string jobId)
    {
        var items = new List<DropdownItem>();
        if (string.IsNullOrWhiteSpace(jobId)) jobId = "- ALL_SERVERS";
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            await using var cmd = new SqlCommand("usp_analyze_Agent_job", cn)
            {
                CommandType    = System.Data.CommandType.StoredProcedure,
                CommandTimeout = 120
            };
            // Same procedure and parameter set as the job-name call, with a report type that
            // returns last run outcomes.
            cmd.Parameters.AddWithValue("@RptType",        "GET_AGENT_JOB_LASTRUNOUTCOME_APP_DRP_DWN");
            cmd.Parameters.AddWithValue("@StartDateTime",  "");
            cmd.Parameters.AddWithValue("@Agent_job_ID",   "");
            cmd.Parameters.AddWithValue("@JobID",          jobId);

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var val = S(rdr, "LastRunOutcome");
                // Blank outcomes are skipped, and the outcome text serves as both label and value.
                if (!string.IsNullOrWhiteSpace(val))
                    items.Add(new DropdownItem { Text = val, Value = val });
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching agent job run statuses."); }
        return items;
    }

    // ── Main report query ─────────────────────────────────────────────
    public async Task<AgentJobReportResponse> GetAgentJobDetailsAsync(
        string jobId, string? agentJobIds, string? lastRunOutcomes,
        int days, string? startDate, string? endDate)
    {
        var response = new AgentJobReportResponse();
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Resolve date range
            if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate)
                || !DateTime.TryParse(startDate, out var sd)
                || !DateTime.TryParse(endDate, out var ed))
            {
                // If either bound is missing or fails to parse under the current culture, both are
                // discarded and the window is built from days. It starts at midnight days days ago
                // and ends at 23:59:59 today; for days = 7 it covers the seven previous days plus
                // all of today.
                var today  = DateTime.Today;
                sd = today.AddDays(-days);
                ed = today.AddHours(23).AddMinutes(59).AddSeconds(59);
            }

            await using var cmd = new SqlCommand("usp_analyze_Agent_job", cn)
            {
                CommandType    = System.Data.CommandType.StoredProcedure,
                CommandTimeout = 120
            };
            // Blank filters become empty strings and a blank jobId becomes "- ALL_SERVERS", so
            // every parameter is sent with a value.
            var agentJobIdParam = string.IsNullOrWhiteSpace(agentJobIds) ? "" : agentJobIds;
            var lastRunVal      = string.IsNullOrWhiteSpace(lastRunOutcomes) ? "" : lastRunOutcomes;
            var jobIdParam      = string.IsNullOrWhiteSpace(jobId) ? "- ALL_SERVERS" : jobId;

            cmd.Parameters.AddWithValue("@RptType",          "AGENT_JOB_DETAILS_MAIN_PAGE");
            // Bounds are sent as invariant-format text with milliseconds; the default end time is
            // sent with a time of 23:59:59.000.
            cmd.Parameters.AddWithValue("@StartDateTime",    sd.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            cmd.Parameters.AddWithValue("@EndDateTime",      ed.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            cmd.Parameters.AddWithValue("@Agent_job_ID",     agentJobIdParam);
            cmd.Parameters.AddWithValue("@JobID",            jobIdParam);
            cmd.Parameters.AddWithValue("@LastRunOutcomeStat", lastRunVal);

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var row = new AgentJobReportRow();
                // Columns are mapped by normalized name instead of position, so the procedure may
                // return them in any order or under alternative names. Every value becomes an
                // invariant-culture string, and database NULL becomes "".
                for (var i = 0; i < rdr.FieldCount; i++)
                {
                    var val  = rdr.IsDBNull(i) ? "" : Convert.ToString(rdr.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    // Names are lower-cased and stripped of underscores and spaces, so "Last_Run
                    // Outcome" and "LastRunOutcome" both become "lastrunoutcome".
                    var name = rdr.GetName(i).ToLowerInvariant().Replace("_", "").Replace(" ", "");

                    // Unknown column names are ignored. When two columns map to the same property,
                    // such as ServerName and Server, the later column in the result set wins.
                    switch (name)
                    {
                        case "servername" or "serveraddress" or "server":  row.ServerName            = val; break;
                        case "agentjobid" or "aegntjobid" or "jobid":      row.AgentJobId            = val; break;
                        case "agentjobname" or "jobname":                   row.AgentJobName          = val; break;
                        case "jobdescription" or "description":             row.JobDescription        = val; break;
                        case "stepid":                                      row.StepId                = val; break;
                        case "stepname":                                    row.StepName              = val; break;
                        case "resultmessage" or "message" or "jobexecresultmessage": row.JobExecResultMessage = val; break;
                        case "outcome" or "lastrunoutcome" or "runstatus":  row.LastRunOutcome        = val; break;
                        case "retries" or "retriesattempt":                 row.RetriesAttempt        = val; break;
                        case "rundatetime" or "jobcompleteddatetime" or "completeddatetime": row.JobCompletedDateTime = val; break;
                    }
                }
                // Each result row yields a report row, even when none of its columns matched; its
                // properties are then left at their defaults.
                response.Rows.Add(row);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching agent job details."); }
        // Rows added before an exception stay in the response.
        return response;
    }

    /// <summary>
    /// Returns the catalog as key and display-label pairs, in catalog order, without a database
    /// call.
    /// </summary>
    public IReadOnlyList<(string Key, string Label)> GetKpiMetricCatalog()
        => KpiMetrics.Select(m => (m.Key, m.Display)).ToList();

    // ── KPI trend chart ───────────────────────────────────────────────
    public async Task<ChartPayload> GetKpiTrendAsync(string jobId, string metricKey, DateTime fromDate, DateTime toDate)
    {
        // An unknown metricKey ends the call with an empty payload before any connection is made.
        var metric = KpiMetrics.FirstOrDefault(m => m.Key == metricKey);
        if (metric.Key is null) return new ChartPayload();

        var payload = new ChartPayload();
        try
        {
            await using var cn = new SqlConnection(_cs);
            // This procedure gets a 900-second timeout, compared with 120 seconds for the other
            // calls here. The catalog entry supplies the record type, counter name and report
            // level.
            await using var cmd = new SqlCommand("usp_rpt_srvr_performace_cntr", cn)
            {
                CommandType    = System.Data.CommandType.StoredProcedure,
                CommandTimeout = 900
            };
            cmd.Parameters.AddWithValue("@RecordType", metric.RecordType);
            cmd.Parameters.AddWithValue("@Perf_Cntr_Name", metric.Counter);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.Parameters.AddWithValue("@StartDate", fromDate);
            cmd.Parameters.AddWithValue("@EndDate", toDate);
            cmd.Parameters.AddWithValue("@RptLevel", metric.RptLevel);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            // The report level decides how rows are read: two fixed multi-column layouts, a single
            // val column for three levels, and otherwise one row per timestamp and counter.
            if (metric.RptLevel == "SQL_COMPILATION")
            {
                var labels = new List<string>();
                var batch = new List<double>();
                var comp = new List<double>();
                var recomp = new List<double>();

                while (await reader.ReadAsync())
                {
                    // Each row gives one x-axis label in "MM-dd HH:mm" form. NULL counter values
                    // are plotted as 0, so every dataset keeps the same length as the labels.
                    labels.Add(Convert.ToDateTime(reader["CreateDateTime"]).ToString("MM-dd HH:mm"));
                    batch.Add(reader["BatchRequests"] == DBNull.Value ? 0 : Convert.ToDouble(reader["BatchRequests"]));
                    comp.Add(reader["SQL_Compilations"] == DBNull.Value ? 0 : Convert.ToDouble(reader["SQL_Compilations"]));
                    recomp.Add(reader["SQL_Re_Compilations"] == DBNull.Value ? 0 : Convert.ToDouble(reader["SQL_Re_Compilations"]));
                }
                payload.Labels = labels;
                payload.Datasets.Add(new ChartDataset { Label = "Batch Requests/sec", Data = batch.ToArray(), BackgroundColor = "#546e7a" });
                payload.Datasets.Add(new ChartDataset { Label = "SQL Compilations/sec", Data = comp.ToArray(), BackgroundColor = "#ffa726" });
                payload.Datasets.Add(new ChartDataset { Label = "SQL Re-Compilations/sec", Data = recomp.ToArray(), BackgroundColor = "#1a237e" });
            }
            else if (metric.RptLevel == "BUFFER_POOL")
            {
                var labels = new List<string>();
                var committed = new List<double>();
                var visible = new List<double>();

                while (await reader.ReadAsync())
                {
                    // Same one-row-per-point layout as the compilation branch, with two buffer
                    // pool columns.
                    labels.Add(Convert.ToDateTime(reader["CreateDateTime"]).ToString("MM-dd HH:mm"));
                    committed.Add(reader["Buffer_Pool_Committed"] == DBNull.Value ? 0 : Convert.ToDouble(reader["Buffer_Pool_Committed"]));
                    visible.Add(reader["Buffer_Pool_Visible"] == DBNull.Value ? 0 : Convert.ToDouble(reader["Buffer_Pool_Visible"]));
                }
                payload.Labels = labels;
                payload.Datasets.Add(new ChartDataset { Label = "Buffer Pool Committed (MB)", Data = committed.ToArray(), BackgroundColor = "#546e7a" });
                payload.Datasets.Add(new ChartDataset { Label = "Buffer Pool Visible (MB)", Data = visible.ToArray(), BackgroundColor = "#26a69a" });
            }
            else if (metric.RptLevel is "COUNTS_MINUTE" or "CHECKPOINT_PAGES_SEC" or "LAZYWRITES_SEC")
            {
                var labels = new List<string>();
                var vals = new List<double>();
                while (await reader.ReadAsync())
                {
                    // One label and one value per row, shown as a single dataset named after the
                    // metric.
                    labels.Add(Convert.ToDateTime(reader["CreateDateTime"]).ToString("MM-dd HH:mm"));
                    vals.Add(reader["val"] == DBNull.Value ? 0 : Convert.ToDouble(reader["val"]));
                }
                payload.Labels = labels;
                payload.Datasets.Add(new ChartDataset { Label = metric.Display, Data = vals.ToArray(), BackgroundColor = "#546e7a" });
            }
            else
            {
                // Rows are collected first because the label axis and the series list are known
                // only after the whole result has been read.
                var points = new List<(string Label, string Series, double Value)>();
                while (await reader.ReadAsync())
                {
                    var label = reader["CreateDateTime"] == DBNull.Value
                        ? ""
                        : Convert.ToDateTime(reader["CreateDateTime"]).ToString("MM-dd HH:mm");
                    var value = reader["Val"] == DBNull.Value ? 0 : Convert.ToDouble(reader["Val"]);
                    // A Perf_Cntr_Name that is NULL or not a string falls back to the metric's
                    // display name as the series.
                    var series = reader["Perf_Cntr_Name"] as string ?? metric.Display;
                    points.Add((label, series, value));
                }

                // Labels are de-duplicated and sorted as plain ordinal strings; a NULL timestamp
                // gives "", which sorts first.
                var labels = points.Select(p => p.Label).Distinct().OrderBy(l => l, StringComparer.Ordinal).ToList();
                var seriesNames = points.Select(p => p.Series).Distinct().ToList();
                // With a single series the dataset is labelled with the metric display name
                // instead of the counter name.
                var hasMultipleSeries = seriesNames.Count > 1;
                payload.Labels = labels;

                var colors = new[] { "#546e7a", "#ffa726", "#1a237e", "#26a69a", "#ef5350", "#8e24aa" };
                var i = 0;
                foreach (var seriesName in seriesNames)
                {
                    // For each label, the series' values at that label are averaged, and a label
                    // with no value for that series becomes 0. For example, two rows of 4 and 6 at
                    // "03-01 10:00" plot 5. Colors cycle through the six entries, so a seventh
                    // series reuses the first color.
                    payload.Datasets.Add(new ChartDataset
                    {
                        Label = hasMultipleSeries ? seriesName : metric.Display,
                        Data = labels.Select(l => points.Where(p => p.Series == seriesName && p.Label == l).Select(p => p.Value).DefaultIfEmpty(0).Average()).ToArray(),
                        BackgroundColor = colors[i++ % colors.Length]
                    });
                }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching KPI trend for metric '{Metric}'.", metricKey); }
        // Returns an empty or partly filled payload if the query fails midway.
        return payload;
    }

    public async Task<AlwaysOnHistoricalErrorFilterData> GetAlwaysOnHistoricalErrorFiltersAsync()
    {
        var data = new AlwaysOnHistoricalErrorFilterData();
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            await using var cmd = new SqlCommand("usp_alwayson_param_qry", cn)
            {
                CommandType = System.Data.CommandType.StoredProcedure,
                CommandTimeout = 120
            };
            // One report type returns all filter columns together, so each row can add a value to
            // every list.
            cmd.Parameters.AddWithValue("@RptType", "HIGHAVAILABILITY_AO_HSTRY_ERR_FILTER");

            await using var rdr = await cmd.ExecuteReaderAsync();
            // Case-insensitive sets drop values that differ only in letter case; the first
            // spelling read is kept.
            var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var replicas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (await rdr.ReadAsync())
            {
                var server = S(rdr, "Server_Name");
                var ag = S(rdr, "Availability_Group_Name");
                var replica = S(rdr, "replica_server_name");
                var role = S(rdr, "role_desc");
                if (!string.IsNullOrWhiteSpace(server)) servers.Add(server);
                if (!string.IsNullOrWhiteSpace(ag)) ags.Add(ag);
                if (!string.IsNullOrWhiteSpace(replica)) replicas.Add(replica);
                if (!string.IsNullOrWhiteSpace(role)) roles.Add(role);
            }

            // Values starting with "-" come first, then the rest in order under the default
            // culture-sensitive string comparer.
            data.Servers = servers.OrderBy(x => x.StartsWith("-") ? 0 : 1).ThenBy(x => x).ToList();
            data.AvailabilityGroups = ags.OrderBy(x => x.StartsWith("-") ? 0 : 1).ThenBy(x => x).ToList();
            data.ReplicaServers = replicas.OrderBy(x => x.StartsWith("-") ? 0 : 1).ThenBy(x => x).ToList();
            data.Roles = roles.OrderBy(x => x.StartsWith("-") ? 0 : 1).ThenBy(x => x).ToList();
        }
        catch (Exception ex)
        {
            // On failure the filter lists keep the model's initial values, because they are
            // assigned only after the whole result has been read.
            _logger.LogError(ex, "Error fetching Always On Historical Error filter data.");
        }

        return data;
    }
}
