/*
 * Builds the collector health page from the repository database in a single query. Each registered
 * server comes with a flag for whether its lease end lies in the future, plus the newest minutely
 * wait interval from the wait table matching its engine type. The loop turns the last poll time
 * into whole minutes of age, classifies each row and tallies the four status counts on the view
 * model.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Collector health: when the wait collector last finished a pass for each registered server
    /// (sqlp_wta_Monitored_Servers.LastPolledUtc), whether a pass holds the server's lease now, and
    /// the newest minutely wait interval the repository holds for it in its engine's wait table.
    /// </summary>
    public class CollectorHealthService : ICollectorHealthService
    {
        // A pass finished within this many minutes reads as Healthy, within StaleMinutes as Stale,
        // anything older (or never) as Down.
        private const int HealthyMinutes = 5;
        private const int StaleMinutes = 60;

        private readonly string _repositoryCs;
        private readonly ILogger<CollectorHealthService> _logger;

        public CollectorHealthService(IConfiguration configuration, ILogger<CollectorHealthService> logger)
        {
            _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        public async Task<CollectorHealthViewModel> GetHealthDataAsync()
        {
            // GeneratedUtc is taken once and used as "now" for every row, so all servers are
            // measured against the same instant.
            var vm = new CollectorHealthViewModel { GeneratedUtc = DateTime.UtcNow };

            await using var cn = new SqlConnection(_repositoryCs);
            // Engine types the CASE does not name, including NULL, read from the SQL Server wait
            // table. This matches the "SqlServer" default the mapping below gives a NULL
            // EngineType.
            await using var cmd = new SqlCommand(@"
SELECT ms.ServerId, ms.FriendlyName, ms.EngineType, ms.IsActive, ms.SampleIntervalMs,
       ms.LastPolledUtc,
       CASE WHEN ms.CollectorLeaseUntilUtc > GETUTCDATE() THEN 1 ELSE 0 END AS LeaseHeld,
       CASE ms.EngineType
            WHEN 'PostgreSQL' THEN (SELECT MAX(w.IntervalUtc) FROM dbo.sqlp_pgwait_Minutely_Waits w WHERE w.ServerId = ms.ServerId)
            WHEN 'MySQL'      THEN (SELECT MAX(w.IntervalUtc) FROM dbo.sqlp_mywait_Minutely_Waits w WHERE w.ServerId = ms.ServerId)
            WHEN 'Oracle'     THEN (SELECT MAX(w.IntervalUtc) FROM dbo.sqlp_orwait_Minutely_Waits w WHERE w.ServerId = ms.ServerId)
            ELSE (SELECT MAX(w.IntervalUtc) FROM dbo.sqlp_wta_Minutely_Waits w WHERE w.ServerId = ms.ServerId)
       END AS LastWaitUtc
FROM dbo.sqlp_wta_Monitored_Servers ms
ORDER BY ms.FriendlyName;", cn);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var row = new CollectorHealthRow
                {
                    ServerId = Convert.ToInt64(rdr["ServerId"]),
                    FriendlyName = Convert.ToString(rdr["FriendlyName"]) ?? "",
                    EngineType = rdr["EngineType"] == DBNull.Value ? "SqlServer" : Convert.ToString(rdr["EngineType"]) ?? "SqlServer",
                    IsActive = rdr["IsActive"] != DBNull.Value && Convert.ToBoolean(rdr["IsActive"]),
                    SampleIntervalMs = rdr["SampleIntervalMs"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["SampleIntervalMs"]),
                    LastPolledUtc = rdr["LastPolledUtc"] == DBNull.Value ? null : Convert.ToDateTime(rdr["LastPolledUtc"]),
                    LeaseHeld = Convert.ToInt32(rdr["LeaseHeld"]) == 1,
                    LastWaitUtc = rdr["LastWaitUtc"] == DBNull.Value ? null : Convert.ToDateTime(rdr["LastWaitUtc"]),
                };
                // Age is floored at zero, so a poll time slightly ahead of the web server's clock
                // never turns negative. The cast truncates; for example, 5 minutes 50 seconds
                // counts as 5 and is still Healthy.
                if (row.LastPolledUtc is DateTime polled)
                    row.MinutesSincePoll = (long)Math.Max(0, (vm.GeneratedUtc - polled).TotalMinutes);

                row.Status = Classify(row);
                // Classify returns only these four strings, so the default branch counts the
                // inactive servers.
                switch (row.Status)
                {
                    case "Healthy": vm.HealthyCount++; break;
                    case "Stale": vm.StaleCount++; break;
                    case "Down": vm.DownCount++; break;
                    default: vm.InactiveCount++; break;
                }
                vm.Servers.Add(row);
            }

            _logger.LogDebug("Collector health: {Healthy} healthy, {Stale} stale, {Down} down.", vm.HealthyCount, vm.StaleCount, vm.DownCount);
            return vm;
        }

        /// <summary>
        /// Inactive wins regardless of poll age, and an active server that was never polled has no
        /// age and is Down. For example, an age of 5 is Healthy, 6 through 60 is Stale and 61 is
        /// Down.
        /// </summary>
        private static string Classify(CollectorHealthRow row)
        {
            if (!row.IsActive) return "Inactive";
            if (row.MinutesSincePoll is not long age) return "Down";
            if (age <= HealthyMinutes) return "Healthy";
            return age <= StaleMinutes ? "Stale" : "Down";
        }
    }
}
