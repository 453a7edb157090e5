/*
 * Builds an Always On historical error report from one stored procedure, called at two report
 * levels over a single shared connection. First it loads date-level summary rows for the chosen
 * filters and date window. Then, for each summary row, it loads hour-level detail rows covering
 * that row's day, nesting them under the summary row and also collecting them in one flat list.
 * Dashboard KPIs are computed from that flat list at the end. Any exception is logged and
 * swallowed, so the caller gets back whatever was filled before the failure; the file also holds a
 * static metric table and a snapshot-versus-live drift helper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class ReportService : IReportService
    {
        public async Task<AlwaysOnHistoricalErrorResponse> GetAlwaysOnHistoricalErrorsAsync(
            string serverName,
            string agName,
            string replicaServer,
            string roleDesc,
            string days,
            string startDate,
            string endDate)
        {
            // Created outside the try so a response object is returned even when loading fails
            // partway; rows read before the failure stay in it.
            var response = new AlwaysOnHistoricalErrorResponse();

            try
            {
                // Date-range & relative-days logic
                DateTime fromDt, toDt;

                // The custom range is used only when both dates are present and parse. Otherwise,
                // including "custom" with a bad date, control falls to the relative branch, where
                // "custom" fails int parsing and gives 7 days.
                if (days.Equals("custom", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(startDate)
                    && !string.IsNullOrEmpty(endDate)
                    && DateTime.TryParse(startDate, out fromDt)
                    && DateTime.TryParse(endDate, out toDt))
                {
                    // An end date with no time part is pushed to 23:59:59 so the whole end day is
                    // included.
                    if (toDt.TimeOfDay == TimeSpan.Zero)
                        toDt = toDt.AddHours(23).AddMinutes(59).AddSeconds(59);
                }
                else
                {
                    // Example: days "30" gives a window from midnight 30 days ago to 23:59:59.999
                    // today. A non-numeric value gives 7 days.
                    int numDays = int.TryParse(days, out var d) ? d : 7;
                    fromDt = DateTime.Today.AddDays(-numDays);
                    toDt = DateTime.Today.AddDays(1).AddMilliseconds(-1);
                }

                // Blank filters are replaced by these sentinel strings rather than sent as empty,
                // and every value is trimmed.
                string sName = string.IsNullOrWhiteSpace(serverName) ? "- ALL_Servers" : serverName.Trim();
                string aName = string.IsNullOrWhiteSpace(agName) ? "- ALL_AvailabilityGroups" : agName.Trim();
                string rName = string.IsNullOrWhiteSpace(replicaServer) ? "- ALL_Replica_Servers" : replicaServer.Trim();
                string rDesc = string.IsNullOrWhiteSpace(roleDesc) ? "- ALL_Role" : roleDesc.Trim();

                // One connection serves the summary command and every detail command, and is
                // disposed when the try block ends.
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // SECTION 1: Load Pivot Summary Rows
                await using var cmdSummary = new SqlCommand("usp_get_always_on_historical_errors", cn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };

                // The summary call passes no @JobID; only the detail calls below filter by job.
                cmdSummary.Parameters.AddWithValue("@Rpt_type", "OVERALL_DATE_LEVEL");
                cmdSummary.Parameters.AddWithValue("@ServerName", sName);
                cmdSummary.Parameters.AddWithValue("@Availability_Group_Name", aName);
                cmdSummary.Parameters.AddWithValue("@Availability_Replica_Server_Name", rName);
                cmdSummary.Parameters.AddWithValue("@role_desc", rDesc);
                cmdSummary.Parameters.AddWithValue("@FromDateTime", fromDt);
                cmdSummary.Parameters.AddWithValue("@ToDateTime", toDt);

                await using var rdr = await cmdSummary.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    response.SummaryRows.Add(new AlwaysOnHistoricalErrorSummaryRow
                    {
                        JobID = S(rdr, "jobid"),
                        PullDate = S(rdr, "PullDateTime"),
                        AvailabilityGroupName = S(rdr, "Availability_Group_Name"),
                        AvailabilityReplicaServerName = S(rdr, "Availability_Replica_Server_Name"),
                        RoleDesc = S(rdr, "role_desc"),
                        HealthDesc = S(rdr, "replica_synchronization_health_desc"),
                        AvailabilityModeDesc = S(rdr, "availability_mode_desc"),
                        OccuranceCount = I(rdr, "Occurance_Count")
                    });
                }
                // The summary reader must be closed before the detail commands run on the same
                // connection, since SqlClient rejects a second command while a reader is still
                // open without MARS.
                rdr.Close();

                // SECTION 2: Load Nested Child Detail Rows under each Summary row
                foreach (var sRow in response.SummaryRows)
                {
                    // The summary pull date is parsed with invariant culture. If it does not
                    // parse, the start of the overall window is used instead, so the detail query
                    // still gets a valid day.
                    DateTime sDateParsed = DateTime.TryParse(sRow.PullDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var pd) ? pd.Date : fromDt.Date;
                    DateTime dStart = sDateParsed;
                    // The window runs from midnight to 10 ms before the next midnight. A DateTime
                    // passed through AddWithValue becomes SQL datetime, which rounds .999 up to
                    // the next day, so the 10 ms margin keeps the bound inside the same day.
                    DateTime dEnd = sDateParsed.AddDays(1).AddMilliseconds(-10);

                    await using var cmdDetail = new SqlCommand("usp_get_always_on_historical_errors", cn)
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandTimeout = 120
                    };

                    cmdDetail.Parameters.AddWithValue("@Rpt_type", "DATETIME_HOUR_LEVEL");
                    // A null job id is sent as an empty string. The other filters fall back to the
                    // outer filter values when the summary column came back null.
                    cmdDetail.Parameters.AddWithValue("@JobID", sRow.JobID ?? "");
                    cmdDetail.Parameters.AddWithValue("@ServerName", sName);
                    cmdDetail.Parameters.AddWithValue("@Availability_Group_Name", sRow.AvailabilityGroupName ?? aName);
                    cmdDetail.Parameters.AddWithValue("@Availability_Replica_Server_Name", sRow.AvailabilityReplicaServerName ?? rName);
                    cmdDetail.Parameters.AddWithValue("@role_desc", sRow.RoleDesc ?? rDesc);
                    cmdDetail.Parameters.AddWithValue("@FromDateTime", dStart);
                    cmdDetail.Parameters.AddWithValue("@ToDateTime", dEnd);

                    await using var rdrDetail = await cmdDetail.ExecuteReaderAsync();
                    while (await rdrDetail.ReadAsync())
                    {
                        // Secondary lag is read directly rather than through the helpers, mapping
                        // DBNull to 0 so the max-lag KPI can use it.
                        var dRow = new AlwaysOnHistoricalErrorDetailRow
                        {
                            JobID = S(rdrDetail, "jobid"),
                            PullDateTime = S(rdrDetail, "PullDateTime"),
                            AvailabilityGroupName = S(rdrDetail, "Availability_Group_Name"),
                            AvailabilityReplicaServerName = S(rdrDetail, "Availability_Replica_Server_Name"),
                            RoleDesc = S(rdrDetail, "role_desc"),
                            AvailabilityDBName = S(rdrDetail, "Availability_DBName"),
                            SyncHealthDesc = S(rdrDetail, "database_synchronization_health_desc"),
                            SyncStateDesc = S(rdrDetail, "database_synchronization_state_desc"),
                            OperationalStateDesc = S(rdrDetail, "operational_state_desc"),
                            ConnectedStateDesc = S(rdrDetail, "connected_state_desc"),
                            ReplicaSyncHealthDesc = S(rdrDetail, "replica_synchronization_health_desc"),
                            IsSuspended = S(rdrDetail, "is_suspended"),
                            SecondaryLagSeconds = (rdrDetail["secondary_lag_seconds"] == DBNull.Value) ? 0 : Convert.ToDouble(rdrDetail["secondary_lag_seconds"]),
                            LastConnectErrorDesc = S(rdrDetail, "last_connect_error_description"),
                            FailoverReady = S(rdrDetail, "FailoverReady"),
                            FailoverModeDesc = S(rdrDetail, "failover_mode_desc"),
                            DatabaseStateDesc = S(rdrDetail, "database_state_desc"),
                            SuspendReasonDesc = S(rdrDetail, "suspend_reason_desc"),
                            Remedy = S(rdrDetail, "Remedy"),
                            OccuranceCount = I(rdrDetail, "Occurance_Count")
                        };

                        // Each detail row is referenced both under its summary row, for nested
                        // display, and in the flat list that feeds the KPIs.
                        sRow.ChildDetails.Add(dRow);
                        response.DetailRows.Add(dRow);
                    }
                    rdrDetail.Close();
                }

                // Compute dashboard KPIs, falling back to the summary rows
                response.Kpis.TotalErrorOccurrences = response.DetailRows.Sum(r => r.OccuranceCount);

                // Fallback when detail rows are empty or sum to zero. Example: no details and
                // summary counts 3 and 5 give 8.
                if (response.Kpis.TotalErrorOccurrences == 0 && response.SummaryRows.Any())
                {
                    response.Kpis.TotalErrorOccurrences = response.SummaryRows.Sum(r => r.OccuranceCount);
                }

                // Database names are compared case-insensitively and blanks are skipped. Example:
                // "Sales", "sales" and "" count as 1.
                response.Kpis.ImpactedDatabasesCount = response.DetailRows
                    .Select(r => r.AvailabilityDBName)
                    .Where(db => !string.IsNullOrEmpty(db))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                // Only rows whose IsSuspended equals "Yes" in any case are counted. Blank names
                // are not filtered here, so they count as one distinct value.
                response.Kpis.SuspendedDatabasesCount = response.DetailRows
                    .Where(r => r.IsSuspended.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.AvailabilityDBName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                // Picks the most frequent suspend reason. Grouping is case-sensitive, and on a tie
                // the reason met first wins because OrderByDescending is stable. "None" is used
                // when no row has a reason.
                response.Kpis.PrimarySuspendReason = response.DetailRows
                    .Where(r => !string.IsNullOrWhiteSpace(r.SuspendReasonDesc))
                    .GroupBy(r => r.SuspendReasonDesc)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault() ?? "None";

                // The Any check is needed because Max over an empty sequence of doubles throws.
                response.Kpis.MaxSecondaryLagSeconds = response.DetailRows.Any()
                    ? response.DetailRows.Max(r => r.SecondaryLagSeconds)
                    : 0;
            }
            catch (Exception ex)
            {
                // Logged without rethrowing, so KPIs may be left at their defaults when the
                // failure happened before this point.
                _logger.LogError(ex, "Error fetching Always On historical error report data.");
            }

            return response;
        }

        /// <summary>
        /// Each entry pairs a metric key with a counter name, a record type, a report level and a
        /// display label. Several entries leave the counter name empty and are told apart only by
        /// record type and level.
        /// </summary>
        private static readonly (string Key, string Counter, string RecordType, string RptLevel, string Display)[] KpiMetrics = new[]
        {
            ("conn_db",            "",                     "NUMBEROFCONNECTION_DETAILS", "DB",               "Connections by Database"),
            ("conn_server",        "",                     "NUMBEROFCONNECTION_DETAILS", "SERVER",           "Connections by Server"),
            ("cache_pages",        "Cache Pages",          "PERFORMANCE_COUNTER_DETAILS", "MINUTE",           "Cache Pages"),
            ("database_pages",     "Database pages",       "PERFORMANCE_COUNTER_DETAILS", "MINUTE",           "Database Pages"),
            ("sql_cache_memory",   "SQL Cache Memory",     "PERFORMANCE_COUNTER_DETAILS", "MINUTE",           "SQL Cache Memory (MB)"),
            ("page_life_expectancy","Page Life Expectency in seconds","PERFORMANCE_COUNTER_DETAILS","COUNTS_MINUTE","Page Life Expectancy (sec)"),
            ("buffer_cache_hit_ratio","BufferCacheHitRatio","PERFORMANCE_COUNTER_DETAILS", "MINUTE",           "Buffer Cache Hit Ratio (%)"),
            ("checkpoint_pages_sec","Checkpointpagessec",  "PERFORMANCE_COUNTER_DETAILS", "CHECKPOINT_PAGES_SEC","Checkpoint Pages/sec"),
            ("lock_memory",        "Lock Memory",          "PERFORMANCE_COUNTER_DETAILS", "MINUTE",           "Lock Memory (MB)"),
            ("buffer_pool_memory", "",                     "MEMORY_USAGE_DETAILS",       "BUFFER_POOL",      "Buffer Pool Memory (MB)"),
            ("lazy_writes_sec",    "LAZYWRITES_SEC",       "PERFORMANCE_COUNTER_DETAILS", "LAZYWRITES_SEC",   "Lazy Writes/sec"),
            ("sql_compilation",    "",                     "PERFORMANCE_COUNTER_DETAILS", "SQL_COMPILATION",   "SQL Compilations/sec")
        };

        /// <summary>
        /// Adds a drift message only when both values are non-blank and differ after trimming,
        /// ignoring case. Example: " Enterprise " against "enterprise" adds nothing. The message
        /// quotes the untrimmed values.
        /// </summary>
        private static void AddDrift(string label, string stored, string live, ServerEstateDetailDto dto)
        {
            if (!string.IsNullOrWhiteSpace(stored) && !string.IsNullOrWhiteSpace(live) && !string.Equals(stored.Trim(), live.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                dto.Drift.Add($"{label}: snapshot says \"{stored}\", instance reports \"{live}\"");
            }
        }
    }
}
