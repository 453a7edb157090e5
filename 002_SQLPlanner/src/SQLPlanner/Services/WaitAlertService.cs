/*
 * Reads monitored servers and wait-time alert events from the repository database and changes
 * alert status. GetServersAsync supplies a server list whose extra first entry carries the value
 * "0". GetAlertsAsync reads 0 as "no server filter", "All" as no status filter and "Any" as no
 * severity filter. It adds a WHERE clause and its matching parameter only for the filters that are
 * active, then tallies critical and other alerts while reading. AcknowledgeAsync and ResolveAsync
 * share one private update. No state is kept beyond the connection string, and each call opens its
 * own connection.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public class WaitAlertService : IWaitAlertService
    {
        private readonly string _repositoryCs;
        private readonly ILogger<WaitAlertService> _logger;

        public WaitAlertService(IConfiguration configuration, ILogger<WaitAlertService> logger)
        {
            // Throws at construction when the connection string is missing, so a misconfigured
            // service fails before any query runs.
            _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        // Lists the active monitored servers; the "All Servers" option uses
        // ServerId = 0.
        public async Task<List<ServerItem>> GetServersAsync()
        {
            var servers = new List<ServerItem>();
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "SELECT ServerId, FriendlyName FROM dbo.sqlp_wta_Monitored_Servers WHERE IsActive = 1 ORDER BY FriendlyName;", cn);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // A NULL FriendlyName turns into empty text here, because DBNull converts to an
                // empty string.
                servers.Add(new ServerItem
                {
                    Value = rdr["ServerId"].ToString()!,
                    Text = rdr["FriendlyName"].ToString()!
                });
            }
            // Insert "All Servers" at position 0
            servers.Insert(0, new ServerItem { Value = "0", Text = "All Servers" });
            // The "All Servers" entry is always first, even when no server is active and the query
            // returned no rows.
            return servers;
        }

        public async Task<WaitAlertViewModel> GetAlertsAsync(long serverId, string status, string severity)
        {
            var vm = new WaitAlertViewModel();

            // Only fixed clause text is interpolated; the caller's values travel as parameters.
            // Critical alerts sort first, then newest CreatedUtc. The LEFT JOIN keeps alerts whose
            // server has no monitored-server row, showing the ServerId as text. Example: serverId
            // 0, status "All", severity "Critical" adds only the severity clause and @sev.
            var sql = $@"
SELECT a.AlertId, a.ServerId,
       ISNULL(ms.FriendlyName, CONVERT(VARCHAR(20), a.ServerId)) AS ServerName,
       a.Category, a.IntervalUtc, a.HourOfWeek, a.ObservedMs,
       a.BaselineMeanMs, a.BaselineStdDevMs, a.DeviationScore, a.Method,
       a.Severity, a.Status
FROM dbo.sqlp_wta_Alert_Event a
LEFT JOIN dbo.sqlp_wta_Monitored_Servers ms ON ms.ServerId = a.ServerId
WHERE 1 = 1
  {(serverId != 0 ? "AND a.ServerId = @sid" : "")}
  {(!string.Equals(status, "All", StringComparison.OrdinalIgnoreCase) ? "AND a.Status = @st" : "")}
  {(!string.Equals(severity, "Any", StringComparison.OrdinalIgnoreCase) ? "AND a.Severity = @sev" : "")}
ORDER BY CASE a.Severity WHEN 'Critical' THEN 0 ELSE 1 END, a.CreatedUtc DESC;";

            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(sql, cn);

            // These three tests must mirror the interpolated conditions above; if they diverge,
            // the SQL references a parameter that was never added or carries one it never uses.
            if (serverId != 0)
                cmd.Parameters.AddWithValue("@sid", serverId);
            if (!string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
                cmd.Parameters.AddWithValue("@st", status);
            if (!string.Equals(severity, "Any", StringComparison.OrdinalIgnoreCase))
                cmd.Parameters.AddWithValue("@sev", severity);

            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var row = new WaitAlertRow
                {
                    AlertId = Convert.ToInt64(rdr["AlertId"]),
                    ServerId = Convert.ToInt64(rdr["ServerId"]),
                    ServerName = Convert.ToString(rdr["ServerName"]) ?? "",
                    Category = Convert.ToString(rdr["Category"]) ?? "",
                    IntervalUtc = Convert.ToDateTime(rdr["IntervalUtc"]),
                    HourOfWeek = rdr["HourOfWeek"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["HourOfWeek"]),
                    ObservedMs = rdr["ObservedMs"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["ObservedMs"]),
                    BaselineMeanMs = rdr["BaselineMeanMs"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["BaselineMeanMs"]),
                    BaselineStdDevMs = rdr["BaselineStdDevMs"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["BaselineStdDevMs"]),
                    DeviationScore = rdr["DeviationScore"] == DBNull.Value ? 0 : Convert.ToDouble(rdr["DeviationScore"]),
                    Method = Convert.ToString(rdr["Method"]) ?? "",
                    Severity = Convert.ToString(rdr["Severity"]) ?? "",
                    Status = Convert.ToString(rdr["Status"]) ?? "",
                };
                // Any severity other than "Critical" is counted as a warning, e.g. rows Critical,
                // Warning and Info give CriticalCount 1, WarningCount 2 and TotalCount 3.
                if (string.Equals(row.Severity, "Critical", StringComparison.OrdinalIgnoreCase))
                    vm.CriticalCount++;
                else
                    vm.WarningCount++;
                vm.Alerts.Add(row);
            }

            // TotalCount therefore always equals CriticalCount plus WarningCount.
            vm.TotalCount = vm.Alerts.Count;
            return vm;
        }

        // Acknowledge/Resolve update [Status] together with [AckBy]/[AckUtc].
        public async Task AcknowledgeAsync(long alertId, string who)
        {
            await UpdateStatusAsync(alertId, "Acknowledged", who);
        }

        public async Task ResolveAsync(long alertId, string who)
        {
            await UpdateStatusAsync(alertId, "Resolved", who);
        }

        /// <summary>
        /// Both status changes overwrite AckBy and AckUtc, so resolving an acknowledged alert
        /// replaces who acknowledged it and when. AckUtc comes from the database server's UTC
        /// clock. An unknown alertId updates no rows and raises nothing.
        /// </summary>
        private async Task UpdateStatusAsync(long alertId, string newStatus, string who)
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_Alert_Event SET Status = @st, AckBy = @who, AckUtc = GETUTCDATE() WHERE AlertId = @id;",
                cn);
            cmd.Parameters.AddWithValue("@st", newStatus);
            cmd.Parameters.AddWithValue("@who", who);
            cmd.Parameters.AddWithValue("@id", alertId);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
