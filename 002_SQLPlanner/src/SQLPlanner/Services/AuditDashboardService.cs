/*
 * Builds the audit dashboard view model by opening one SQL Server connection and running a fixed
 * sequence of stored-procedure calls on it, one private helper per panel. Most helpers call
 * usp_Aud_CDC_Dashboard with a different @Rpt_Type selector, while event categories and compliance
 * come from their own procedures. Each helper maps reader rows into a typed series or row list and
 * disposes its command and reader before returning, which lets the next command reuse the same
 * connection. Nothing is cached, so every GetDashboardAsync call repeats all nine queries.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Reads captured audit data for the dashboard through stored procedures.
    /// The UI never sees CDC columns; it only consumes the dashboard view model.
    /// </summary>
    public class AuditDashboardService : IAuditDashboardService
    {
        private readonly string _cs;
        private readonly ILogger<AuditDashboardService> _logger;

        public AuditDashboardService(IConfiguration configuration, ILogger<AuditDashboardService> logger)
        {
            // The missing-connection-string error is raised while the service is being
            // constructed, not on the first query.
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        public async Task<AuditDashboardViewModel> GetDashboardAsync()
        {
            var model = new AuditDashboardViewModel();
            // All nine queries share this connection and are awaited one after another; each
            // helper closes its reader before returning because a SqlConnection by default allows
            // only one open data reader at a time.
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // ---- single KPI set in one proc result --------------------------
            model.Kpi = await GetKpiAsync(cn);

            // ---- charts datasets --------------------------------------------
            model.Chart.TrendHour = await GetTrendAsync(cn, "HOUR", DateTime.Now.AddDays(-1));
            // With the line above, the hourly series starts 24 hours back and the daily series 30
            // days back, both measured from DateTime.Now on the application host and passed to the
            // procedure as @from.
            model.Chart.TrendDay  = await GetTrendAsync(cn, "DAY",  DateTime.Now.AddDays(-30));
            model.Chart.Top        = await GetTopTablesAsync(cn);
            model.Chart.Src        = await GetSourceAsync(cn);
            model.Chart.Cats       = await GetCategoriesAsync(cn);

            // The tabular sections each fill their own property, so their position in this
            // sequence does not change the result.
            model.ByServer   = await GetByServerAsync(cn);
            model.ByUser     = await GetByUserAsync(cn);
            model.Compliance = await GetComplianceAsync(cn);
            return model;
        }

        /// <summary>
        /// At most one row is read; if the procedure returns no row, the returned KPI object keeps
        /// its default property values instead of failing.
        /// </summary>
        private static async Task<AuditKpi> GetKpiAsync(SqlConnection cn)
        {
            var kpi = new AuditKpi();
            await using var cmd = new SqlCommand("usp_Aud_CDC_Dashboard", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Rpt_Type", "KPI");
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // Each count goes through Convert.ToInt32, so the procedure's value must be
                // numeric and fit in 32 bits.
                kpi.EventsToday          = Convert.ToInt32(r["EventsToday"]);
                kpi.EventsLast7         = Convert.ToInt32(r["EventsLast7"]);
                kpi.ServersMonitored    = Convert.ToInt32(r["ServersMonitored"]);
                kpi.ServersActive24h    = Convert.ToInt32(r["ServersActive24h"]);
                kpi.MostActiveTable     = r["MostActiveTable"]?.ToString() ?? "(none)";
                kpi.MostActiveTableCnt  = Convert.ToInt32(r["MostActiveTableCnt"]);
                kpi.Ddl24h              = Convert.ToInt32(r["Ddl24h"]);
            }
            return kpi;
        }

        private static async Task<AuditTrendSeries> GetTrendAsync(SqlConnection cn, string grain, DateTime from)
        {
            var s = new AuditTrendSeries();
            bool day = grain == "DAY";
            await using var cmd = new SqlCommand("usp_Aud_CDC_Dashboard", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Rpt_Type", "TREND");
            cmd.Parameters.AddWithValue("@grain",  grain);
            cmd.Parameters.AddWithValue("@from",   from);
            await using var r = await cmd.ExecuteReaderAsync();
            // Labels, Dml and Ddl grow in step, so the same index in all three lists describes one
            // time bucket, in the order the procedure returns the rows.
            while (await r.ReadAsync())
            {
                var dt = Convert.ToDateTime(r["Bucket"]);
                // Daily buckets are labelled month-day; any other grain adds the hour, with the
                // minutes always printed as 00.
                s.Labels.Add(day ? dt.ToString("MM-dd") : dt.ToString("MM-dd HH:00"));
                s.Dml.Add(Convert.ToInt32(r["DmlCount"]));
                s.Ddl.Add(Convert.ToInt32(r["DdlCount"]));
            }
            return s;
        }

        private static async Task<AuditTopSeries> GetTopTablesAsync(SqlConnection cn)
        {
            var s = new AuditTopSeries();
            await using var cmd = new SqlCommand("usp_Aud_CDC_Dashboard", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Rpt_Type", "TOPTABLES");
            await using var r = await cmd.ExecuteReaderAsync();
            // Each row appends a table label and its insert, update and delete counts at the same
            // index, so the four lists stay parallel.
            while (await r.ReadAsync())
            {
                s.Labels.Add(r["TableName"].ToString() ?? "");
                s.Ins.Add(Convert.ToInt32(r["Ins"]));
                s.Upd.Add(Convert.ToInt32(r["Upd"]));
                s.Del.Add(Convert.ToInt32(r["Del"]));
            }
            return s;
        }

        private static async Task<AuditLabelDataSeries> GetSourceAsync(SqlConnection cn)
        {
            var s = new AuditLabelDataSeries();
            await using var cmd = new SqlCommand("usp_Aud_CDC_Dashboard", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Rpt_Type", "SOURCE");
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                s.Labels.Add(r["SrcType"].ToString() ?? "");
                // Source and category counts are read as 64-bit values, unlike the 32-bit counts
                // used by the other helpers.
                s.Data.Add(Convert.ToInt64(r["Cnt"]));
            }
            return s;
        }

        private static async Task<AuditLabelDataSeries> GetCategoriesAsync(SqlConnection cn)
        {
            var s = new AuditLabelDataSeries();
            // Categories come from a separate procedure that is called without parameters.
            await using var cmd = new SqlCommand("usp_Aud_CDC_EventCategories", cn) { CommandType = CommandType.StoredProcedure };
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                s.Labels.Add(r["Category"].ToString() ?? "");
                s.Data.Add(Convert.ToInt64(r["Cnt"]));
            }
            return s;
        }

        private static async Task<List<AuditByServerRow>> GetByServerAsync(SqlConnection cn)
        {
            var rows = new List<AuditByServerRow>();
            await using var cmd = new SqlCommand("usp_Aud_CDC_Dashboard", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Rpt_Type", "BYSERVER");
            await using var r = await cmd.ExecuteReaderAsync();
            // LastActivity becomes null when the column is SQL NULL; the other columns are
            // converted directly.
            while (await r.ReadAsync())
                rows.Add(new AuditByServerRow
                {
                    ServerAddress = r["ServerAddress"].ToString() ?? "",
                    Inserts = Convert.ToInt32(r["Inserts"]),
                    Updates = Convert.ToInt32(r["Updates"]),
                    Deletes = Convert.ToInt32(r["Deletes"]),
                    TotalDML = Convert.ToInt32(r["TotalDML"]),
                    Users = Convert.ToInt32(r["Users"]),
                    LastActivity = r["LastActivity"] is DBNull ? null : Convert.ToDateTime(r["LastActivity"])
                });
            return rows;
        }

        private static async Task<List<AuditByUserRow>> GetByUserAsync(SqlConnection cn)
        {
            var rows = new List<AuditByUserRow>();
            await using var cmd = new SqlCommand("usp_Aud_CDC_Dashboard", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Rpt_Type", "BYUSER");
            await using var r = await cmd.ExecuteReaderAsync();
            // Per-login rows follow the same pattern as the per-server rows, with a nullable
            // LastActivity.
            while (await r.ReadAsync())
                rows.Add(new AuditByUserRow
                {
                    LoginName = r["LoginName"].ToString() ?? "",
                    TotalChanges = Convert.ToInt32(r["TotalChanges"]),
                    Inserts = Convert.ToInt32(r["Inserts"]),
                    Updates = Convert.ToInt32(r["Updates"]),
                    Deletes = Convert.ToInt32(r["Deletes"]),
                    Tables = Convert.ToInt32(r["Tables"]),
                    LastActivity = r["LastActivity"] is DBNull ? null : Convert.ToDateTime(r["LastActivity"])
                });
            return rows;
        }

        private static async Task<List<AuditComplianceRow>> GetComplianceAsync(SqlConnection cn)
        {
            var rows = new List<AuditComplianceRow>();
            // Compliance rows come from their own summary procedure; LastChange is null when the
            // column is SQL NULL.
            await using var cmd = new SqlCommand("usp_Aud_Compliance_Summary", cn) { CommandType = CommandType.StoredProcedure };
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add(new AuditComplianceRow
                {
                    Regulation    = r["Regulation"].ToString() ?? "",
                    InScopeObjects = Convert.ToInt32(r["InScopeObjects"]),
                    Changes        = Convert.ToInt32(r["Changes"]),
                    DistinctUsers  = Convert.ToInt32(r["DistinctUsers"]),
                    LastChange     = r["LastChange"] is DBNull ? null : Convert.ToDateTime(r["LastChange"])
                });
            return rows;
        }
    }
}
