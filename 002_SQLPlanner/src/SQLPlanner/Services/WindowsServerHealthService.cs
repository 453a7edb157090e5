/*
 * Serves the Windows server monitoring pages. It turns SQL Server views, table functions, ad hoc
 * queries and stored procedures into view models, select lists and chart payloads. Most methods
 * open a fresh SqlConnection from the one configured connection string. The threshold helpers, the
 * service down periods and the rule text instead run on a connection the caller has already
 * opened, and each finishes its reader before the next command. Row values go through the SafeGet
 * helpers, which turn NULL, missing columns and failed conversions into empty, zero, false or
 * null. Only the connection string and the logger persist between calls.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using System.Data;

namespace SQLPlanner.Services
{
    public class WindowsServerHealthService : IWindowsServerHealthService
    {
        /// <summary>
        /// Read once in the constructor. Every method that opens its own connection builds it from
        /// this string, so no connection is held between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<WindowsServerHealthService> _logger;
        /// <summary>
        /// Caps the detection rows handed to the category popup. GetAlertCategoryDetailsAsync keeps
        /// the newest 500 and sets DetectionsTruncated when there are more. DetectionCount and the
        /// rule-text check still use every detection.
        /// </summary>
        private const int MaxDetectionRows = 500;

        public WindowsServerHealthService(IConfiguration configuration, ILogger<WindowsServerHealthService> logger)
        {
            // A missing connection string throws when the service is constructed, not at the first
            // query, so the error surfaces before any page tries to read data.
            _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        /// <summary>
        /// One ServerBoxInfo per row of the card procedure, with six metric groups each read from a
        /// Status, IsAlert and Trend column triple. A null or empty serverName is sent as an empty
        /// string.
        /// </summary>
        public async Task<List<ServerBoxInfo>> GetServerBoxDataAsync(string serverName = "")
        {
            var servers = new List<ServerBoxInfo>();
            await using var cn = new SqlConnection(_connectionString);
            // The 900-second timeout lets the card procedure run up to fifteen minutes before
            // SqlClient cancels it. The other reads here allow 30 to 300 seconds.
            await using var cmd = new SqlCommand("usp_win_server_dashboard_Card_Report", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 900
            };
            cmd.Parameters.AddWithValue("@ServerName", string.IsNullOrEmpty(serverName) ? "" : serverName);
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A column missing from the result set maps to an empty string, false or 0 through
                // the SafeGet helpers. A card whose procedure omits one metric still renders
                // instead of failing the whole read.
                servers.Add(new ServerBoxInfo
                {
                    ServerGuid = SafeGetString(reader, "ServerGuid"),
                    ServerName = SafeGetString(reader, "ServerName"),
                    Severity = SafeGetString(reader, "Severity"),
                    Color = SafeGetString(reader, "Color"),
                    Order = SafeGetInt(reader, "OrderPriority"),
                    Cpu = new ServerBoxMetric { Status = SafeGetString(reader, "CPU_Status"), IsAlert = SafeGetBool(reader, "CPU_IsAlert"), Trend = SafeGetString(reader, "CPU_Trend") },
                    Memory = new ServerBoxMetric { Status = SafeGetString(reader, "Memory_Status"), IsAlert = SafeGetBool(reader, "Memory_IsAlert"), Trend = SafeGetString(reader, "Memory_Trend") },
                    Storage = new ServerBoxMetric { Status = SafeGetString(reader, "Storage_Status"), IsAlert = SafeGetBool(reader, "Storage_IsAlert"), Trend = SafeGetString(reader, "Storage_Trend") },
                    Service = new ServerBoxMetric { Status = SafeGetString(reader, "Service_Status"), IsAlert = SafeGetBool(reader, "Service_IsAlert"), Trend = SafeGetString(reader, "Service_Trend") },
                    Iis = new ServerBoxMetric { Status = SafeGetString(reader, "IIS_Service_Offline_Status"), IsAlert = SafeGetBool(reader, "IIS_Service_Offline_IsAlert"), Trend = SafeGetString(reader, "IIS_Service_Offline_Trend") },
                    SrvrOffline = new ServerBoxMetric { Status = SafeGetString(reader, "ServerOffline_Status"), IsAlert = SafeGetBool(reader, "ServerOffline_IsAlert"), Trend = SafeGetString(reader, "ServerOffline_Trend") }
                });
            }
            // The final order is set here, whatever order the procedure returns: OrderPriority
            // ascending, then server name ignoring case. With equal priority, 'db02' and 'DB01'
            // come out as DB01 then db02.
            return servers.OrderBy(s => s.Order).ThenBy(s => s.ServerName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds the server drop-down: the display text is Name and the value is the ServerGuid as
        /// text, in name order. Unlike GetServerListWithDnsAsync, no 'ALL' entry is added.
        /// </summary>
        public async Task<List<SelectListItem>> GetServerListAsync()
        {
            var list = new List<SelectListItem>();

            await using var cn = new SqlConnection(_connectionString);
            // WITH (NOLOCK) reads without shared locks, so the list can include rows from changes
            // that are not yet committed.
            await using var cmd = new SqlCommand(
                "SELECT Name, ServerGuid FROM MonitoredServers WITH (NOLOCK) ORDER BY Name", cn);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                list.Add(new SelectListItem(
                    SafeGetString(reader, "Name"),
                    SafeGetString(reader, "ServerGuid")));
            }

            return list;
        }

        public async Task<int> GetActiveServerCountAsync()
        {
            await using var cn = new SqlConnection(_connectionString);
            // Counts distinct DNS host names among enabled servers. Two enabled rows that share
            // one host name count once.
            await using var cmd = new SqlCommand(
                "SELECT COUNT(DISTINCT DNSHostName) FROM MonitoredServers WITH (NOLOCK) WHERE IsEnabled = 1", cn);

            await cn.OpenAsync();
            var scalar = await cmd.ExecuteScalarAsync();

            // COUNT always returns one row, so the scalar is normally an integer. The null and
            // DBNull checks make any empty result read as 0.
            return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
        }

        // Summary of saved alert detections per server, category and severity (udf_win_server_alert_list_summary).
        public async Task<List<HistoricalAlertRow>> GetHistoricalAlertsAsync(DateTime fromDate, string severity, string serverContains)
        {
            var rows = new List<HistoricalAlertRow>();
            await using var cn = new SqlConnection(_connectionString);
            // The outer COUNT(*) counts the function's rows in each server, category and severity
            // group; the inner Alert_Count column is selected but never summed. A group of three
            // rows whose Alert_Count values are 5, 1 and 1 reports an AlertCount of 3.
            await using var cmd = new SqlCommand(@"
            SELECT ServerName, ThresholdCategoryName, Warning_Or_Critical, COUNT(*) Alert_Count FROM (
                SELECT ServerName, ThresholdCategoryName, EventMinute, Warning_Or_Critical, Alert_Count
                FROM dbo.udf_win_server_alert_list_summary (@FromDate, @Severity, @ServerContains)
            ) a
            GROUP BY ServerName, ThresholdCategoryName, Warning_Or_Critical
            ORDER BY ServerName", cn);

            // A null severity or server filter is sent as an empty string, never as SQL NULL, so
            // the function always receives text for both filters.
            cmd.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = fromDate;
            cmd.Parameters.Add("@Severity", SqlDbType.NVarChar, 100).Value = severity ?? "";
            cmd.Parameters.Add("@ServerContains", SqlDbType.NVarChar, 100).Value = serverContains ?? "";

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                rows.Add(new HistoricalAlertRow
                {
                    ServerName = SafeGetString(reader, "ServerName"),
                    ThresholdCategoryName = SafeGetString(reader, "ThresholdCategoryName"),
                    WarningOrCritical = SafeGetString(reader, "Warning_Or_Critical"),
                    AlertCount = SafeGetInt(reader, "Alert_Count")
                });
            }

            return rows;
        }

        // DETAIL ROWS for the alert detection modal (called per server accordion row).
        public async Task<List<HistoricalAlertDetailRow>> GetHistoricalAlertDetailsAsync(string serverName, string category, string severity, DateTime fromDate)
        {
            var rows = new List<HistoricalAlertDetailRow>();
            await using var cn = new SqlConnection(_connectionString);
            // Detections come newest first. CurrentUsageValue is read as text, so whatever the
            // function returns reaches the modal without parsing.
            await using var cmd = new SqlCommand(@"
            SELECT ServerName, ThresholdCategoryName, EventDateServer_EndTime, Warning_Or_Critical, CurrentUsageValue
            FROM dbo.udf_win_server_alert_list_details(@ServerName, @Category, @Severity, @FromDate)
            ORDER BY EventDateServer_EndTime DESC", cn);

            // Nulls become empty strings as in the summary query. The date is sent as SQL
            // datetime, which keeps times in 1/300-second steps.
            cmd.Parameters.Add("@ServerName", SqlDbType.NVarChar, 100).Value = serverName ?? "";
            cmd.Parameters.Add("@Category", SqlDbType.NVarChar, 100).Value = category ?? "";
            cmd.Parameters.Add("@Severity", SqlDbType.NVarChar, 100).Value = severity ?? "";
            cmd.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = fromDate;

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                rows.Add(new HistoricalAlertDetailRow
                {
                    ServerName = SafeGetString(reader, "ServerName"),
                    ThresholdCategoryName = SafeGetString(reader, "ThresholdCategoryName"),
                    EventDateServerEndTime = SafeGetDateTime(reader, "EventDateServer_EndTime"),
                    WarningOrCritical = SafeGetString(reader, "Warning_Or_Critical"),
                    CurrentUsageValue = SafeGetString(reader, "CurrentUsageValue")
                });
            }

            return rows;
        }

        // EXCLUSION LIST: rows from vw_Get_ExcludedServers_List, optionally filtered by name or DNS host name.
        public async Task<List<ExcludedServerRow>> GetServersWithExclusionFlagAsync(string search = "")
        {
            // The WHERE clause is one of two constant fragments. The search value travels only as
            // the @SearchText parameter, so its characters can't change the statement. A
            // whitespace-only search counts as no search.
            var whereClause = string.IsNullOrWhiteSpace(search)
                ? ""
                : " WHERE Name LIKE @SearchText OR DNSHostName LIKE @SearchText";

            var rows = new List<ExcludedServerRow>();
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                "SELECT ServerGuid, Name, DNSHostName, IsActive FROM [vw_Get_ExcludedServers_List]" + whereClause + " ORDER BY DNSHostName", cn);

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The search is trimmed and wrapped in % for a contains match on either column: '
                // web ' matches any Name or DNSHostName containing 'web'. A % or _ typed into the
                // search still acts as a LIKE wildcard.
                cmd.Parameters.AddWithValue("@SearchText", "%" + search.Trim() + "%");
            }

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add(new ExcludedServerRow
                {
                    ServerGuid = SafeGetString(reader, "ServerGuid"),
                    Name = SafeGetString(reader, "Name"),
                    DnsHostName = SafeGetString(reader, "DNSHostName"),
                    IsActive = SafeGetBool(reader, "IsActive")
                });
            }

            return rows;
        }

        /// <summary>
        /// Runs two statements in one batch. It records the host in ExcludedServers only when no
        /// row with that DNSHostName exists, then deletes it from MonitoredServers whether or not
        /// the insert ran. Calling it twice for the same host leaves one exclusion row.
        /// </summary>
        public async Task ExcludeServerAsync(string serverName, string dnsHostName)
        {
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(@"
            IF NOT EXISTS (SELECT 1 FROM dbo.ExcludedServers WITH (NOLOCK) WHERE DNSHostName = @DNSHostName)
            BEGIN
                INSERT INTO dbo.ExcludedServers (ServerName, DNSHostName, Description, IsActive, CreatedBy, ExcludedDate, ModifiedDate)
                VALUES (@ServerName, @DNSHostName, @Description, 1, SYSTEM_USER, GETDATE(), GETDATE());
            END;
            DELETE FROM MonitoredServers WHERE DNSHostName = @DNSHostName;", cn);

            cmd.Parameters.AddWithValue("@ServerName", serverName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@DNSHostName", dnsHostName ?? (object)DBNull.Value);
            // The description takes the web server's clock through DateTime.Now, while
            // ExcludedDate and ModifiedDate come from the database server's GETDATE(). The two can
            // differ when the servers keep different time zones.
            cmd.Parameters.AddWithValue("@Description", $"Excluded from monitoring via UI on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task IncludeServerAsync(string dnsHostName)
        {
            await using var cn = new SqlConnection(_connectionString);
            // Only the exclusion row is deleted. The host is not added back to MonitoredServers,
            // which ExcludeServerAsync emptied for that host.
            await using var cmd = new SqlCommand("DELETE FROM ExcludedServers WHERE DNSHostName = @DNSHostName", cn);
            cmd.Parameters.AddWithValue("@DNSHostName", dnsHostName ?? (object)DBNull.Value);

            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        // ACTIVE VS HISTORICAL ALERTS: per-server alert checkbox + threshold boxes.
        // Reads the CPU / MEMORY / DISK_STORAGE / SERVER_DOWN / ServiceName / IIS_Service rows for one server.
        public async Task<ServerAlertThresholdSettings> GetServerAlertThresholdSettingsAsync(string serverGuid)
        {
            var settings = new ServerAlertThresholdSettings();
            await using var cn = new SqlConnection(_connectionString);
            // One open connection serves six GET calls in sequence. Each GetThresholdAsync call
            // disposes its reader before returning, which the next command on the same connection
            // requires.
            await cn.OpenAsync();

            var (cpuOn, cpuP, cpuS) = await GetThresholdAsync(cn, serverGuid, "CPU");
            settings.CpuCheck = cpuOn;
            // A value outside the accepted range, or one that doesn't parse as an int, leaves the
            // settings object's own value in place. CPU and memory accept 1..100 for both percent
            // and minutes: '85' sets 85, while '0', '150' or '85.5' are ignored.
            if (int.TryParse(cpuP, out var cpuPct) && cpuPct > 0 && cpuPct <= 100) settings.CpuUsagePercent = cpuPct;
            if (int.TryParse(cpuS, out var cpuMin) && cpuMin > 0 && cpuMin <= 100) settings.CpuUsageMinutes = cpuMin;

            var (memOn, memP, memS) = await GetThresholdAsync(cn, serverGuid, "MEMORY");
            settings.MemoryCheck = memOn;
            if (int.TryParse(memP, out var memPct) && memPct > 0 && memPct <= 100) settings.MemoryUsagePercent = memPct;
            if (int.TryParse(memS, out var memMin) && memMin > 0 && memMin <= 100) settings.MemoryUsageMinutes = memMin;

            var (diskOn, freeP, freeS) = await GetThresholdAsync(cn, serverGuid, "DISK_STORAGE");
            settings.StorageCheck = diskOn;
            // Disk limits accept zero: free percent 0..100 and free GB 0..300. A stored '0' is
            // applied here, though the same value is ignored for CPU and memory.
            if (int.TryParse(freeP, out var fp) && fp >= 0 && fp <= 100) settings.FreeStoragePercent = fp;
            if (int.TryParse(freeS, out var fg) && fg >= 0 && fg <= 300) settings.DiskFreeByGb = fg;

            // SERVER_DOWN, ServiceName and IIS_Service are on/off only. Their primary and
            // secondary values are discarded.
            var (down, _, _) = await GetThresholdAsync(cn, serverGuid, "SERVER_DOWN");
            settings.ServerDownCheck = down;
            var (svcOn, _, _) = await GetThresholdAsync(cn, serverGuid, "ServiceName");
            settings.ServiceNotRunningCheck = svcOn;
            var (iis, _, _) = await GetThresholdAsync(cn, serverGuid, "IIS_Service");
            settings.IisCheck = iis;

            return settings;
        }

        public async Task SaveServerAlertThresholdSettingsAsync(string serverGuid, ServerAlertThresholdSettings settings)
        {
            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync();

            // Numeric limits are sent as their int text, so 85 becomes '85'. The on/off-only
            // categories send empty strings, which SetThresholdAsync turns into NULL. The six UPD
            // calls share no transaction, so an exception partway leaves the earlier categories
            // already written.
            await SetThresholdAsync(cn, serverGuid, "CPU", settings.CpuCheck, settings.CpuUsagePercent.ToString(), settings.CpuUsageMinutes.ToString());
            await SetThresholdAsync(cn, serverGuid, "MEMORY", settings.MemoryCheck, settings.MemoryUsagePercent.ToString(), settings.MemoryUsageMinutes.ToString());
            await SetThresholdAsync(cn, serverGuid, "DISK_STORAGE", settings.StorageCheck, settings.FreeStoragePercent.ToString(), settings.DiskFreeByGb.ToString());
            await SetThresholdAsync(cn, serverGuid, "SERVER_DOWN", settings.ServerDownCheck, "", "");
            await SetThresholdAsync(cn, serverGuid, "ServiceName", settings.ServiceNotRunningCheck, "", "");
            await SetThresholdAsync(cn, serverGuid, "IIS_Service", settings.IisCheck, "", "");
        }

        public async Task<List<SelectListItem>> GetServerListWithDnsAsync()
        {
            // 'ALL' is the marker that GetProcessAnalysisAsync's summary query and
            // GetAlertDetailsAsync read as no server filter.
            var list = new List<SelectListItem>
            {
                new SelectListItem("All Servers", "ALL")
            };

            await using var cn = new SqlConnection(_connectionString);
            // DISTINCT applies to all three columns together. A GUID therefore appears twice if it
            // has two different Name or DNSHostName values.
            await using var cmd = new SqlCommand(
                "SELECT DISTINCT ServerGuid, Name, DNSHostName FROM MonitoredServers WITH (NOLOCK) ORDER BY Name", cn)
            {
                CommandTimeout = 30
            };

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var serverName = SafeGetString(reader, "Name");
                var dnsHostName = SafeGetString(reader, "DNSHostName");
                var serverGuid = SafeGetString(reader, "ServerGuid");

                // The display text joins name and host, e.g. 'App01 (app01)'. The value is the
                // GUID, so a posted selection identifies the server by GUID.
                list.Add(new SelectListItem(
                    $"{serverName} ({dnsHostName})",
                    serverGuid
                ));
            }

            return list;
        }

        /// <summary>
        /// Runs the focused analysis procedure three times (CPU, NETWORK, MEMORY). It then runs one
        /// summary query over the CPU and memory process tables for the server count, process count
        /// and latest timestamp in the same range.
        /// </summary>
        public async Task<ProcessAnalysisResult> GetProcessAnalysisAsync(DateTime startDate, DateTime endDate, int topServers, int topProcesses, string? serverGuid)
        {
            // When the date comes from the picker, endDate has time 00:00:00. The SP filters
            // WHERE Timestamp <= @EndDate, so 00:00:00 would exclude the whole selected day.
            // If the time is midnight (or the date is today/future), extend to the last
            // millisecond of that day so the full day is included.
            if (endDate.TimeOfDay == TimeSpan.Zero || endDate.Date >= DateTime.Today)
            {
                // AddWithValue sends a DateTime as SQL datetime, which keeps 1/300-second steps.
                // Subtracting 3 ms from the next midnight gives 23:59:59.997, the last step of the
                // day; .999 would round up to the next midnight. An end date of today at 14:30
                // also becomes today 23:59:59.997. Applying the step again in
                // RunProcessAnalysisAsync yields the same value.
                endDate = endDate.Date.AddDays(1).AddMilliseconds(-3);
            }

            var result = new ProcessAnalysisResult();

            // Stored procedure expects Category_Focused TOP/ORDER switching, so run once per category.
            result.Cpu = await RunProcessAnalysisAsync(startDate, endDate, topServers, topProcesses, serverGuid, "CPU");
            result.Network = await RunProcessAnalysisAsync(startDate, endDate, topServers, topProcesses, serverGuid, "NETWORK");
            result.Memory = await RunProcessAnalysisAsync(startDate, endDate, topServers, topProcesses, serverGuid, "MEMORY");

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(@"
            SELECT 
                COUNT(DISTINCT ServerGuid) AS ServerCount, 
                COUNT(DISTINCT ProcessName) AS ProcessCount, 
                MAX(Timestamp) AS LastUpdate
            FROM (
                SELECT ServerGuid, ProcessName, Timestamp
                FROM Srvr_Process_by_CPU_Performance WITH (NOLOCK)
                WHERE Timestamp >= @StartDate AND Timestamp <= @EndDate
                  AND (@ServerGuid IS NULL OR ServerGuid = @ServerGuid)
                UNION ALL
                SELECT ServerGuid, ProcessName, Timestamp
                FROM Srvr_Process_by_Memory_Performance WITH (NOLOCK)
                WHERE Timestamp >= @StartDate AND Timestamp <= @EndDate
                  AND (@ServerGuid IS NULL OR ServerGuid = @ServerGuid)
            ) combined", cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@StartDate", startDate);
            cmd.Parameters.AddWithValue("@EndDate", endDate);
            // 'ALL' and empty both become NULL, which the (@ServerGuid IS NULL OR ...) test reads
            // as every server.
            cmd.Parameters.AddWithValue("@ServerGuid", string.IsNullOrEmpty(serverGuid) || serverGuid == "ALL" ? DBNull.Value : (object)serverGuid);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            // Aggregates without GROUP BY return exactly one row even when nothing matches: counts
            // of 0 and a NULL LastUpdate. This branch therefore normally runs, and an empty range
            // leaves ServerCount at 0.
            if (await reader.ReadAsync())
            {
                result.ServerCount = SafeGetInt(reader, "ServerCount");
                result.ProcessCount = SafeGetInt(reader, "ProcessCount");
                result.LastUpdate = SafeGetDateTime(reader, "LastUpdate");
            }

            // If the summary query returned nothing, build it from the analysis rows instead.
            if (result.ServerCount == 0 && (result.Cpu.Count > 0 || result.Network.Count > 0 || result.Memory.Count > 0))
            {
                var allRows = result.Cpu.Concat(result.Network).Concat(result.Memory).ToList();
                // Counts come only from the focused rows, skipping blank GUIDs and process names.
                // A process listed under both CPU and MEMORY counts once. LastUpdate falls back to
                // the local time only when the summary gave none.
                result.ServerCount = allRows.Select(r => r.ServerGuid).Where(g => !string.IsNullOrEmpty(g)).Distinct().Count();
                result.ProcessCount = allRows.Select(r => r.ProcessName).Where(p => !string.IsNullOrEmpty(p)).Distinct().Count();
                result.LastUpdate ??= DateTime.Now;
            }

            return result;
        }

        private async Task<List<ProcessAnalysisRow>> RunProcessAnalysisAsync(DateTime startDate, DateTime endDate, int topServers, int topProcesses, string? serverGuid, string categoryFocused)
        {
            // When the date comes from the picker, endDate has time 00:00:00. The SP filters
            // WHERE Timestamp >= @StartDate AND Timestamp <= @EndDate, so 00:00:00 excludes the
            // whole selected day. If the time is midnight (or the date is today/future), extend
            // to the last millisecond of that day so the full day is included.
            if (endDate.TimeOfDay == TimeSpan.Zero || endDate.Date >= DateTime.Today)
            {
                endDate = endDate.Date.AddDays(1).AddMilliseconds(-3);
            }

            var rows = new List<ProcessAnalysisRow>();
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_GetProcessAnalysis_CPU_Memory_Network_Focused", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };

            cmd.Parameters.AddWithValue("@StartDate", startDate);
            cmd.Parameters.AddWithValue("@EndDate", endDate);
            cmd.Parameters.AddWithValue("@TopServers", topServers);
            cmd.Parameters.AddWithValue("@TopProcesses", topProcesses);
            cmd.Parameters.AddWithValue("@Category_Focused", categoryFocused);
            // Only null or empty maps to NULL here. Any other text, including 'ALL', is sent as
            // given.
            cmd.Parameters.AddWithValue("@ServerGuid", string.IsNullOrEmpty(serverGuid) ? DBNull.Value : (object)serverGuid);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // CPU and memory values go through Convert.ToInt32, so 12.5 arrives as 12 and 13.5
                // as 14 (ties round to even). Only network usage keeps its fraction, as a double.
                rows.Add(new ProcessAnalysisRow
                {
                    ServerGuid = SafeGetString(reader, "ServerGuid"),
                    ServerName = SafeGetString(reader, "Name"),
                    DnsHostName = SafeGetString(reader, "DNSHostName"),
                    ProcessName = SafeGetString(reader, "ProcessName"),
                    AvgCpu = SafeGetInt(reader, "AVG_CPU"),
                    MaxCpu = SafeGetInt(reader, "Max_CPU"),
                    AvgMemoryUsagePercent = SafeGetInt(reader, "AVG_Memory_UsagePercent"),
                    AvgNetworkUsageMb = SafeGetDouble(reader, "AVG_NetworkUsageMB")
                });
            }

            return rows;
        }
        public async Task<List<SelectListItem>> GetServersCrossedThresholdAsync()
        {
            // Starts with the same 'ALL' entry as GetServerListWithDnsAsync. The servers the
            // threshold-crossing procedure lists follow it.
            var list = new List<SelectListItem>
            {
                new SelectListItem("All Servers", "ALL")
            };

            await using var cn = new SqlConnection(_connectionString);
            // CommandType stays Text. The procedure therefore runs from this statement with two
            // empty string arguments bound by position.
            await using var cmd = new SqlCommand(
                @"usp_get_Win_Server_list_crossed_threshold '',''", cn)
            {
                CommandTimeout = 300
            };

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                list.Add(new SelectListItem(
                    SafeGetString(reader, "ServerName"),
                    SafeGetString(reader, "ServerGuid")
                ));
            }

            return list;
        }

        // Composes the Alert Details reports: affected servers from the saved alert sessions, the uptime summary,
        // disk = STORAGE_SHORTAGE, IIS = IIS_SERVICE_DOWN, services = SERVICE_NAME_DOWN (all via usp_win_server_dashboard_report),
        // top processes and the trend charts.
        public async Task<AlertDetailsResult> GetAlertDetailsAsync(string serverGuid, DateTime fromDate, DateTime toDate)
        {
            // A blank or null serverGuid means all servers. The report calls then receive 'ALL',
            // the chart calls 'Default_top3' (which GetNetworkIoChartAsync checks for), and the
            // process runs null.
            var guid = string.IsNullOrWhiteSpace(serverGuid) ? "ALL" : serverGuid;
            string chartParam = guid == "ALL" ? "Default_top3" : guid;

            // The awaits in this initializer run one after another, top to bottom, each opening
            // its own connection. Nothing runs in parallel, so the total time is the sum of every
            // read. Disk rows pass through DeduplicateDiskStorage, and the IIS and Windows service
            // lists share the ServiceDownRow shape, mapped from different name columns.
            var result = new AlertDetailsResult
            {
                AffectedServers = await GetAffectedServersAsync(guid, fromDate, toDate),
                Uptime = await GetUptimeSummaryAsync(guid, fromDate, toDate),
                DiskStorage = DeduplicateDiskStorage(await RunReportRowsAsync<DiskStorageRow>(guid, fromDate, toDate, "STORAGE_SHORTAGE",
                    r => new DiskStorageRow
                    {
                        ServerGuid = SafeGetString(r, "ServerGuid"),
                        ServerName = SafeGetString(r, "ServerName"),
                        DiskDriveName = SafeGetString(r, "DiskDriveName"),
                        UsedSpaceGb = SafeGetDouble(r, "UsedSpaceGB"),
                        FullSizeGb = SafeGetDouble(r, "FullSizeGB")
                    })),
                IisServiceDown = await RunReportRowsAsync<ServiceDownRow>(guid, fromDate, toDate, "IIS_SERVICE_DOWN",
                    r => new ServiceDownRow
                    {
                        ServerGuid = SafeGetString(r, "ServerGuid"),
                        ServerName = SafeGetString(r, "ServerName"),
                        ServiceName = SafeGetString(r, "IIS_ServiceName"),
                        DeterminePoolOrSite = SafeGetString(r, "Determine_AppPool_Site"),
                        MinutesDownDuration = SafeGetInt(r, "_Minutes_down_Duration"),
                        TotalMinute = SafeGetInt(r, "totalMinute"),
                        WarningOrCritical = SafeGetString(r, "Warning_Or_Critical")
                    }),
                WindowsServiceDown = await RunReportRowsAsync<ServiceDownRow>(guid, fromDate, toDate, "SERVICE_NAME_DOWN",
                    r => new ServiceDownRow
                    {
                        ServerGuid = SafeGetString(r, "ServerGuid"),
                        ServerName = SafeGetString(r, "ServerName"),
                        ServiceName = SafeGetString(r, "ServiceName"),
                        MinutesDownDuration = SafeGetInt(r, "_Minutes_down_Duration"),
                        TotalMinute = SafeGetInt(r, "totalMinute"),
                        WarningOrCritical = SafeGetString(r, "Warning_Or_Critical")
                    }),
                // Same CPU / Memory by Process report the Process Analysis page shows.
                CpuProcesses = await RunProcessAnalysisAsync(fromDate, toDate, 1, 10, guid == "ALL" ? null : guid, "CPU"),
                MemoryProcesses = await RunProcessAnalysisAsync(fromDate, toDate, 1, 10, guid == "ALL" ? null : guid, "MEMORY")
            };

            (result.CpuTrendChart, result.MemoryTrendChart) = await GetCpuMemoryTrendChartsAsync(chartParam, fromDate, toDate);
            // The network and disk IO charts follow the CPU and memory charts with the same
            // parameter. A single server gets input, output and total network series; all servers
            // get one total series per server.
            result.NetworkIoChart = await GetNetworkIoChartAsync(chartParam, fromDate, toDate);
            result.DiskIoChart = await GetDiskIoChartAsync(chartParam, fromDate, toDate);
            return result;
        }

        private static List<DiskStorageRow> DeduplicateDiskStorage(List<DiskStorageRow> rows)
        {
            // GroupBy keeps groups in order of first appearance, and First() takes the earliest
            // row. When a drive appears twice, the procedure's first row wins and the later used
            // and full sizes are dropped.
            return rows.GroupBy(r => (r.ServerGuid, r.DiskDriveName)).Select(g => g.First()).ToList();
        }

        private async Task<List<AffectedServerRow>> GetAffectedServersAsync(string serverGuid, DateTime fromDate, DateTime toDate)
        {
            // The WHERE clause is built from fixed fragments only; the GUID travels as a parameter
            // and is cast in SQL. Only sessions with Dismiss = 0 count. Ordering by severity text
            // ascending puts 'Critical' ahead of 'Warning'.
            var where = "WHERE a.EventDateServer_EndTime >= @FromDate AND a.EventDateServer_EndTime <= @ToDate AND a.Dismiss = 0";
            if (serverGuid != "ALL")
                where += " AND a.ServerGuid = CAST(@ServerGuid AS UNIQUEIDENTIFIER)";

            var rows = new List<AffectedServerRow>();
            await using var cn = new SqlConnection(_connectionString);
            // Distinct alert sessions per server, category and severity.
            await using var cmd = new SqlCommand(@"SELECT s.ServerGuid, s.Name ServerName, a.ThresholdCategoryName, a.Warning_Or_Critical FROM Alert_Session_Data_Found_Warning_Critical a WITH (NOLOCK) INNER JOIN MonitoredServers s WITH (NOLOCK) ON a.ServerGuid = s.ServerGuid " + where + " GROUP BY s.ServerGuid, s.Name, a.ThresholdCategoryName, a.Warning_Or_Critical ORDER BY a.Warning_Or_Critical ASC", cn)
            { CommandTimeout = 300 };
            cmd.Parameters.AddWithValue("@FromDate", fromDate);
            cmd.Parameters.AddWithValue("@ToDate", toDate);
            // The parameter is added only when the fragment that references it is present.
            if (serverGuid != "ALL") cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add(new AffectedServerRow
                {
                    ServerGuid = SafeGetString(reader, "ServerGuid"),
                    ServerName = SafeGetString(reader, "ServerName"),
                    ThresholdCategoryName = SafeGetString(reader, "ThresholdCategoryName"),
                    WarningOrCritical = SafeGetString(reader, "Warning_Or_Critical")
                });
            }
            return rows;
        }

        // Minute buckets for "Uptime-Downtime (mins)": observed = minutes with a heartbeat or a SERVER_DOWN detection,
        // down = offline heartbeat or SERVER_DOWN minutes, no-data = remainder within the selected window.
        private async Task<UptimeSummary> GetUptimeSummaryAsync(string serverGuid, DateTime fromDate, DateTime toDate)
        {
            // The whole window in minutes, rounded and floored at 0: a 24-hour range gives 1440,
            // and a reversed range gives 0.
            var summary = new UptimeSummary { TotalMinutes = Math.Max(0, (int)Math.Round((toDate - fromDate).TotalMinutes)) };
            // Each timestamp becomes a whole-minute bucket counted from a fixed base.
            // MIN(IsOnline) per minute marks a minute down if any sample in it was offline. The
            // UNION can hold one minute twice, once up from a heartbeat and once down from
            // SERVER_DOWN. COUNT(DISTINCT) counts that minute once as observed, and the CASE
            // counts it as down.
            const string observedMinutesSql = @"
;WITH heartbeat AS (
    SELECT DATEDIFF(MINUTE, '2000-01-01', [Timestamp]) AS MinuteBucket,
           MIN(CAST(IsOnline AS INT)) AS IsOnlineMin
    FROM ServerMonitoringResults WITH (NOLOCK)
    WHERE ServerGuid = @ServerGuid AND [Timestamp] >= @FromDate AND [Timestamp] <= @ToDate
    GROUP BY DATEDIFF(MINUTE, '2000-01-01', [Timestamp])
),
downEvents AS (
    SELECT DISTINCT DATEDIFF(MINUTE, '2000-01-01', EventDateServer_EndTime) AS MinuteBucket
    FROM Alert_Session_Data_Found WITH (NOLOCK)
    WHERE JobID = TRY_CONVERT(uniqueidentifier, @ServerGuid)
      AND ThresholdCategoryName = 'SERVER_DOWN'
      AND EventDateServer_EndTime >= @FromDate AND EventDateServer_EndTime <= @ToDate
),
observed AS (
    SELECT MinuteBucket, CASE WHEN IsOnlineMin = 0 THEN 1 ELSE 0 END AS IsDown FROM heartbeat
    UNION
    SELECT MinuteBucket, 1 FROM downEvents
)
SELECT COUNT(DISTINCT MinuteBucket) AS ObservedMinutes,
       COUNT(DISTINCT CASE WHEN IsDown = 1 THEN MinuteBucket END) AS DownMinutes
FROM observed;";

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(observedMinutesSql, cn) { CommandTimeout = 300 };
            // TRY_CONVERT turns a value that isn't a GUID, such as 'ALL', into NULL, so the
            // SERVER_DOWN part then matches no rows.
            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid ?? "");
            cmd.Parameters.AddWithValue("@FromDate", fromDate);
            cmd.Parameters.AddWithValue("@ToDate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                summary.ObservedMinutes = SafeGetInt(reader, "ObservedMinutes");
                summary.DownMinutes = SafeGetInt(reader, "DownMinutes");
            }

            // With 1440 total, 1200 observed and 30 down, NoDataMinutes is 240, DownPercent 2.50
            // and UpPercent 97.50. The percentages are of observed minutes, not of the whole
            // window. With nothing observed, HasData is false and both percentages keep their
            // defaults.
            summary.NoDataMinutes = Math.Max(0, summary.TotalMinutes - summary.ObservedMinutes);
            summary.HasData = summary.ObservedMinutes > 0;
            if (summary.HasData)
            {
                summary.DownPercent = Math.Round((decimal)summary.DownMinutes * 100 / summary.ObservedMinutes, 2);
                summary.UpPercent = Math.Round(100 - summary.DownPercent, 2);
            }

            return summary;
        }

        // Detail popup behind each Alert Details card: detections, episodes and rule text for one server and category.
        public async Task<AlertCategoryDetailResult> GetAlertCategoryDetailsAsync(string serverGuid, string category, DateTime fromDate, DateTime toDate)
        {
            var result = new AlertCategoryDetailResult { Category = category ?? "" };
            // An unparsable GUID or a blank category returns the result with only Category set,
            // before the connection is opened.
            if (!Guid.TryParse(serverGuid, out var guid) || string.IsNullOrWhiteSpace(category)) return result;
            var cat = category.Trim();

            await using var cn = new SqlConnection(_connectionString);

            // Server name for the popup header (the page card shows only the box name).
            await cn.OpenAsync();
            // This one connection serves the name lookup, detections, descriptions, service
            // periods and rule text. Each command's reader is disposed at the end of its block
            // before the next command starts, because SqlClient allows one open reader per
            // connection unless MARS is enabled.
            await using (var cmd = new SqlCommand("SELECT TOP 1 Name FROM MonitoredServers WITH (NOLOCK) WHERE ServerGuid = @G", cn))
            {
                cmd.Parameters.AddWithValue("@G", guid.ToString());
                // ExecuteScalarAsync returns null when no server matches, which ends as an empty
                // name.
                result.ServerName = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
            }

            // Raw detection points: Warning_Or_Critical + the Min/Max/AVG values shown on the detections table.
            var raw = new List<(DateTime WinFrom, DateTime WinTo, AlertDetectionRow Row)>();
            const string rawSql = @"
SELECT a.EventDateServer_FromTime, a.EventDateServer_EndTime, a.Warning_Or_Critical, a.Min_Value, a.Max_Value, a.AVG_Value
FROM Alert_Session_Data_Found_Warning_Critical a WITH (NOLOCK)
WHERE a.ServerGuid = @Guid AND a.ThresholdCategoryName = @Category AND a.Dismiss = 0
  AND a.EventDateServer_EndTime >= @FromDate AND a.EventDateServer_EndTime <= @ToDate
ORDER BY a.EventDateServer_EndTime";
            await using (var cmd = new SqlCommand(rawSql, cn) { CommandTimeout = 300 })
            {
                cmd.Parameters.AddWithValue("@Guid", guid);
                cmd.Parameters.AddWithValue("@Category", cat);
                cmd.Parameters.AddWithValue("@FromDate", fromDate);
                cmd.Parameters.AddWithValue("@ToDate", toDate);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var from = SafeGetDateTime(r, "EventDateServer_FromTime");
                    // A missing end time falls back to the start time, then to DateTime.MinValue.
                    // A missing start becomes MinValue in the tuple but stays null on WindowFrom,
                    // which the chained-window check relies on.
                    var to = SafeGetDateTime(r, "EventDateServer_EndTime") ?? from ?? DateTime.MinValue;
                    raw.Add((from ?? DateTime.MinValue, to, new AlertDetectionRow
                    {
                        WindowFrom = from,
                        WindowTo = to,
                        Severity = SafeGetString(r, "Warning_Or_Critical"),
                        MinValue = NullIfBlank(SafeGetString(r, "Min_Value")),
                        MaxValue = NullIfBlank(SafeGetString(r, "Max_Value")),
                        AvgValue = NullIfBlank(SafeGetString(r, "AVG_Value"))
                    }));
                }
            }
            // Counts every detection in range, before the 500-row cap that applies to Detections.
            result.DetectionCount = raw.Count;

            // Usage descriptions per detection window, read from Alert_Session_Data_Found in one query and
            // joined to the detections in memory by window. For the Service card every "ServiceName%" category
            // is read, and the category name is prefixed to the usage text.
            bool isService = cat.Equals("ServiceName", StringComparison.OrdinalIgnoreCase);
            // Memory in any casing is queried as 'MEMORY'. Every other category is queried by the
            // trimmed text as given.
            string chartSourceCategory = cat.Equals("Memory", StringComparison.OrdinalIgnoreCase) ? "MEMORY" : cat;
            var descByWindow = new Dictionary<(DateTime, DateTime), List<string>>();
            // Skipped when there are no detections, since Min and Max over an empty list throw.
            if (raw.Count > 0)
            {
                const string evalSql = @"
SELECT EventDateServer_FromTime, EventDateServer_EndTime, ThresholdCategoryName, CurrentUsageValue
FROM Alert_Session_Data_Found WITH (NOLOCK)
WHERE JobID = @Guid
  AND EventDateServer_EndTime >= @MinEnd AND EventDateServer_EndTime <= @MaxEnd
  AND (ThresholdCategoryName = @Category OR (@IsService = 1 AND ThresholdCategoryName LIKE 'ServiceName%'))";
                await using var cmd = new SqlCommand(evalSql, cn) { CommandTimeout = 300 };
                cmd.Parameters.AddWithValue("@Guid", guid);
                // The description query is bounded by the earliest and latest detection end times,
                // so one read covers every window. Rows are matched to detections afterwards by
                // the exact (from, end) pair.
                cmd.Parameters.AddWithValue("@MinEnd", raw.Min(x => x.WinTo));
                cmd.Parameters.AddWithValue("@MaxEnd", raw.Max(x => x.WinTo));
                cmd.Parameters.AddWithValue("@Category", chartSourceCategory);
                cmd.Parameters.AddWithValue("@IsService", isService ? 1 : 0);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var ws = SafeGetDateTime(r, "EventDateServer_FromTime") ?? DateTime.MinValue;
                    var we = SafeGetDateTime(r, "EventDateServer_EndTime") ?? DateTime.MinValue;
                    var v = SafeGetString(r, "CurrentUsageValue").Trim();
                    var cat2 = SafeGetString(r, "ThresholdCategoryName").Trim();
                    // Empty usage text falls back to the category name. On the Service card, a
                    // category containing ':' is prefixed to the usage: 'ServiceName:X' with
                    // 'Stopped' gives 'ServiceName:X -- Stopped'. Each distinct string is kept
                    // once per window.
                    if (v.Length == 0)
                    {
                        v = cat2;
                    }
                    else if (isService && cat2.Contains(':'))
                    {
                        v = cat2 + " -- " + v;
                    }
                    if (v.Length == 0) continue;
                    // Null times become MinValue, the same fallback the detection tuples use for a
                    // missing start, so those keys can still meet.
                    var winKey = (ws, we);
                    if (!descByWindow.TryGetValue(winKey, out var list))
                        descByWindow[winKey] = list = new List<string>();
                    if (!list.Contains(v)) list.Add(v);
                }
            }

            // Attach the descriptions to each detection by its window.
            foreach (var d in raw)
                if (descByWindow.TryGetValue((d.WinFrom, d.WinTo), out var envs)) d.Row.Descriptions = envs;

            // Sorted ascending by end time for building episodes. raw keeps its SQL order for the
            // rule-text call.
            var dets = raw.OrderBy(x => x.WinTo).ToList();

            // Auto "bar gap" = 1.5 x the typical detection interval (median of positive gaps between consecutive
            // detections), clamped to 2..30 minutes. A gap larger than that ends the bar.
            var gaps = new List<double>();
            for (int i = 1; i < dets.Count; i++)
            {
                // Gaps are measured between whole-minute end times. Detections in the same minute
                // give 0 and are skipped, so only positive gaps feed the median.
                double g = (FloorToMinute(dets[i].WinTo) - FloorToMinute(dets[i - 1].WinTo)).TotalMinutes;
                if (g > 0) gaps.Add(g);
            }

            double median = 0;
            if (gaps.Count > 0)
            {
                gaps.Sort();
                // An even count averages the two middle values: gaps 5, 5, 20 and 20 give 12.5.
                median = gaps.Count % 2 == 1 ? gaps[gaps.Count / 2] : (gaps[gaps.Count / 2 - 1] + gaps[gaps.Count / 2]) / 2.0;
            }

            // End times 10:00, 10:05, 10:10 and 10:30 give gaps 5, 5 and 20, a median of 5, and
            // ceil(7.5) = 8 join minutes. With fewer than two distinct minutes the median is 0 and
            // the clamp raises it to 2. A median of 40 would give 60, cut to 30.
            double joinMinutes = Math.Clamp(Math.Ceiling(median * 1.5), 2, 30);
            result.EpisodeJoinMinutes = (int)joinMinutes;

            // Median positive window length among detections with a start time; a window longer than
            // 3x that (and longer than 60 min) is marked as chained.
            var windowLengths = raw.Where(x => x.Row.WindowFrom.HasValue)
                .Select(x => (x.WinTo - x.WinFrom).TotalMinutes)
                .Where(m => m > 0).OrderBy(m => m).ToList();
            if (windowLengths.Count > 0)
            {
                // An even count takes the upper-middle element, not an average: lengths 5, 10, 15
                // and 20 give 15, so the chained limit is max(60, 45) = 60 minutes. When no window
                // has a positive length, no row is touched.
                double winMedian = windowLengths[windowLengths.Count / 2];
                foreach (var x in raw)
                    x.Row.WindowChained = x.Row.WindowFrom.HasValue
                        && (x.WinTo - x.WinFrom).TotalMinutes > Math.Max(60, winMedian * 3);
            }

            // Holds the episode being built. These are locals captured by Close(), so the loop and
            // the local function share them.
            AlertEpisodeRow? current = null;
            DateTime curStart = default;
            DateTime curEnd = default;
            decimal? curAvg = null, curMax = null;

            void Close()
            {
                if (current == null) return;
                current.Start = curStart;
                current.End = curEnd;
                // Duration runs from the first detection's end to the last, at least 1 minute: a
                // lone detection gives 1, and detections at 10:00 and 10:10 give 10. The highest
                // AVG and Max are written with up to two decimals, or null when none parsed.
                current.DurationMinutes = Math.Max(1, (int)Math.Round((curEnd - curStart).TotalMinutes));
                current.DurationText = FormatAlertDuration(current.DurationMinutes);
                current.HighestAvg = curAvg?.ToString("0.##");
                current.HighestMax = curMax?.ToString("0.##");
                result.Episodes.Add(current);
            }

            foreach (var d in dets)
            {
                var to = FloorToMinute(d.WinTo);
                // A detection within joinMinutes of the current episode's end extends that episode.
                if (current != null && (to - curEnd).TotalMinutes <= joinMinutes)
                {
                    curEnd = to;
                    current.Detections++;
                }
                else
                {
                    // Continuing the 8-minute example, 10:00, 10:05 and 10:10 join (each gap 5 ≤
                    // 8). 10:30 (20 > 8) closes that episode as 10:00–10:10, 10 minutes, 3
                    // detections, and starts a new one.
                    Close();
                    current = new AlertEpisodeRow { Detections = 1, Severity = d.Row.Severity };
                    curStart = to;
                    curEnd = to;
                    curAvg = null;
                    curMax = null;
                }
                // A new episode takes its first detection's severity. Any later Critical detection
                // upgrades it, and nothing downgrades it.
                if (string.Equals(d.Row.Severity, "Critical", StringComparison.OrdinalIgnoreCase))
                    current.Severity = "Critical";
                // Values that don't parse as decimal under the current culture are ignored. The
                // largest AVG and the largest Max are tracked independently, so they can come from
                // different detections.
                if (decimal.TryParse(d.Row.AvgValue, out var a) && (curAvg == null || a > curAvg))
                    curAvg = a;
                if (decimal.TryParse(d.Row.MaxValue, out var m) && (curMax == null || m > curMax))
                    curMax = m;
            }
            // Flushes the last open episode. With no detections, current is still null and nothing
            // is added.
            Close();

            // Newest episode first. The total sums episode durations, so the time between episodes
            // is not counted.
            result.Episodes = result.Episodes.OrderByDescending(e => e.Start).ToList();
            result.EpisodeCount = result.Episodes.Count;

            // Totals: sum of episode durations; the Service card uses the down-period minutes instead.
            result.TotalAlertMinutes = result.Episodes.Sum(e => e.DurationMinutes);
            result.TotalAlertDurationText = result.EpisodeCount == 0 ? "" : FormatAlertDuration(result.TotalAlertMinutes);
            // The note embeds the computed join distance, e.g. 'up to 8 min apart'.
            result.EpisodeSourceNote = $"Detections up to {result.EpisodeJoinMinutes} min apart are one episode; duration = first to last detection, to the minute, minimum 1 min.";

            if (isService)
            {
                // The down periods from the procedure replace the episode figures. EpisodeCount
                // becomes the period count, ServicesAffected counts distinct service names
                // ignoring case, and EpisodeJoinMinutes keeps the value computed above.
                result.ServiceDownPeriods = await GetServiceDownPeriodsAsync(cn, guid.ToString(), fromDate, toDate);
                result.Episodes = new List<AlertEpisodeRow>(); // not an episode concept on the Service card
                result.EpisodeCount = result.ServiceDownPeriods.Count;
                result.ServicesAffected = result.ServiceDownPeriods.Select(p => p.ServiceName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                result.TotalAlertMinutes = result.ServiceDownPeriods.Sum(p => p.DurationMinutes);
                result.TotalAlertDurationText = result.EpisodeCount == 0 ? "" : FormatAlertDuration(result.TotalAlertMinutes);
                result.EpisodeSourceNote = "Stop periods come from the per-minute service status samples: consecutive 'not Running' samples of a service form one period, ended by a Running sample or a gap of more than 10 min with no samples. Duration = minutes observed stopped.";
            }

            // Peak = highest Max_Value among the detections.
            var gauge = raw.Select(d => decimal.TryParse(d.Row.MaxValue, out var v) ? (decimal?)v : null).Where(v => v.HasValue).ToList();
            // DefaultIfEmpty() on a list of decimal? yields one null when empty, and Max over
            // nullables skips nulls. No parsable Max_Value therefore gives a null peak, not an
            // exception. Values '12.5', '' and '80' give '80'.
            result.PeakValue = gauge.DefaultIfEmpty().Max() is { } mx ? mx.ToString("0.##") : null;

            // Newest first, then capped. BuildAlertRuleTextAsync still receives every detection,
            // so its threshold check also sees rows beyond the cap.
            var detections = raw.OrderByDescending(x => x.WinTo).Select(x => x.Row).ToList();
            result.DetectionsTruncated = detections.Count > MaxDetectionRows;
            result.Detections = detections.Take(MaxDetectionRows).ToList();
            await BuildAlertRuleTextAsync(cn, guid.ToString(), cat, raw.Select(x => x.Row).ToList(), result);
            return result;
        }

        // Down periods for the Service card, from usp_win_server_service_down_details_v2.
        private static async Task<List<ServiceDownPeriodRow>> GetServiceDownPeriodsAsync(SqlConnection cn, string serverGuid, DateTime fromDate, DateTime toDate)
        {
            var rows = new List<ServiceDownPeriodRow>();
            await using var cmd = new SqlCommand("dbo.usp_win_server_service_down_details_v2", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };
            // Runs on the caller's open connection and disposes its reader before returning, so
            // the caller can issue more commands. A missing DownFrom or DownTo becomes
            // DateTime.MinValue, while RecoveredAt stays null.
            cmd.Parameters.AddWithValue("@serverguid", serverGuid);
            cmd.Parameters.AddWithValue("@fromdate", fromDate);
            cmd.Parameters.AddWithValue("@todate", toDate);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                int mins = SafeGetInt(r, "DurationMinutes");
                rows.Add(new ServiceDownPeriodRow
                {
                    ServiceName = SafeGetString(r, "ServiceName"),
                    DisplayName = SafeGetString(r, "DisplayName"),
                    LastStatus = SafeGetString(r, "LastStatus"),
                    StartupType = SafeGetString(r, "StartupType"),
                    ErrorInfo = SafeGetString(r, "ErrorInfo"),
                    DownFrom = SafeGetDateTime(r, "DownFrom") ?? DateTime.MinValue,
                    DownTo = SafeGetDateTime(r, "DownTo") ?? DateTime.MinValue,
                    DurationMinutes = mins,
                    DurationText = FormatAlertDuration(mins),
                    DownSamples = SafeGetInt(r, "DownSamples"),
                    RecoveredAt = SafeGetDateTime(r, "RecoveredAt"),
                    StillDownAtEndOfRange = SafeGetBool(r, "StillDownAtEndOfRange")
                });
            }
            return rows;
        }

        // Rule text + (best-effort) threshold-raise note, per category. Server_Alert_Threshold_Settings has no history,
        // so "what was in force then" cannot be answered from the DB — the note says exactly that.
        private async Task BuildAlertRuleTextAsync(SqlConnection cn, string guidText, string cat, List<AlertDetectionRow> detections, AlertCategoryDetailResult result)
        {
            // Reads the first matching row's two limits on the shared connection, turning blanks
            // into null. It returns (null, null) when the server has no row for that type and
            // name. The reader closes when the helper returns.
            async Task<(string? Primary, string? Secondary)> LookupAsync(string categoryType, string categoryName)
            {
                const string sql = "SELECT TOP 1 ThresholdLimit_Primary, ThresholdLimit1_Secondary FROM Server_Alert_Threshold_Settings WITH (NOLOCK) WHERE ServerGuids = @G AND CategoryType = @T AND CategoryName = @N";
                await using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@G", guidText);
                cmd.Parameters.AddWithValue("@T", categoryType);
                cmd.Parameters.AddWithValue("@N", categoryName);
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync()) return (null, null);
                return (NullIfBlank(SafeGetString(r, "ThresholdLimit_Primary")), NullIfBlank(SafeGetString(r, "ThresholdLimit1_Secondary")));
            }

            // The category matches case-insensitively: 'Memory', 'memory' and 'MEMORY' all reach
            // the memory branch.
            switch (cat.ToUpperInvariant())
            {
                case "CPU":
                case "MEMORY":
                    bool mem = cat.Equals("Memory", StringComparison.OrdinalIgnoreCase);
                    // Primary '85' and secondary '5' give 'Alert when average CPU usage over the
                    // last 5 minute(s) is above 85% -- Warning; ...'. A missing secondary shows
                    // '?'. No row at all gives the text that says no threshold is configured.
                    var (tp, ts) = await LookupAsync(mem ? "MEMORY" : "CPU", mem ? "MEMORY" : "CPU");
                    string what = mem ? "memory usage" : "CPU usage";
                    string crit = mem ? "an average of 94% or more is Critical" : "an average above 85% is Critical";
                    result.RuleText = tp != null
                        ? $"Alert when average {what} over the last {ts ?? "?"} minute(s) is above {tp}% -- Warning; {crit}."
                        : $"Alert when average {what} over the evaluation window exceeds the configured threshold ({crit}). No threshold is configured for this server now.";
                    result.ThresholdNote = "The threshold in force when each alert was raised is not recorded by the collector; the rule above shows the CURRENT setting.";
                    // Runs only when the current primary parses as decimal. With a threshold of 90
                    // and averages of 87 and 95, the minimum 87 is at or below 90. The note then
                    // says averages went as low as 87%.
                    if (decimal.TryParse(tp, out var tv))
                    {
                        var avgs = detections.Select(d => decimal.TryParse(d.AvgValue, out var a) ? (decimal?)a : null).Where(v => v.HasValue).Select(v => v.Value).ToList();
                        if (avgs.Count > 0 && avgs.Min() <= tv)
                            result.ThresholdNote = $"The current threshold is {tp}%, but detections here have averages as low as {avgs.Min():0.##}% -- so they were raised under an earlier, lower threshold. The value in force at the time is not recorded by the collector.";
                    }
                    break;

                case "DISK_STORAGE":
                    // Disk limits come from the DISK_STORAGE row named 'FREE%'. Values '10' and
                    // '20' render as 10% or less AND 20 GB or less.
                    var (dp, ds) = await LookupAsync("DISK_STORAGE", "FREE%");
                    result.RuleText = $"Alert when a drive has free space of {dp ?? "?"}% or less AND {ds ?? "?"} GB or less -- Warning; any drive with 15 GB or less free is Critical.";
                    result.ThresholdNote = "The threshold in force when each alert was raised is not recorded by the collector; the rule above shows the CURRENT setting.";
                    break;

                case "SERVICENAME":
                    result.RuleText = "Alert when a monitored Windows service (by the service-name patterns configured for this server) is not running -- Critical.";
                    result.ThresholdNote = "Service detections have no numeric threshold.";
                    break;

                case "IIS_SERVICE":
                    result.RuleText = "Alert when an IIS site or application pool is stopped (excluding the ones configured as exclusions) -- Critical.";
                    result.ThresholdNote = "IIS detections have no numeric threshold.";
                    break;

                case "SERVER_DOWN":
                    result.RuleText = "Alert when the server does not respond to the monitoring poll -- Critical.";
                    result.ThresholdNote = "Server-down detections have no numeric threshold.";
                    break;

                default:
                    // Any other category gets generic rule text and the current-setting note.
                    result.RuleText = "Alert raised by the Windows server collector for this category.";
                    result.ThresholdNote = "The threshold in force when each alert was raised is not recorded by the collector; the rule above shows the CURRENT setting.";
                    break;
            }
        }

        internal static string FormatAlertDuration(int minutes)
        {
            // Under 60 minutes reads as '45 min'. From 60 up it reads as zero-padded hours and
            // minutes: 125 gives '02:05 (hh:mm)', and 1500 gives '25:00 (hh:mm)', since hours are
            // not wrapped into days.
            return minutes >= 60
                ? $"{minutes / 60:00}:{minutes % 60:00} (hh:mm)"
                : minutes + " min";
        }

        // Whole minutes only (drops seconds) so bar min/max and every downstream time use a consistent minute bucket.
        internal static DateTime FloorToMinute(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);

        /// <summary>
        /// Trims non-blank text and turns empty or whitespace-only text into null. An empty string
        /// from a NULL column is therefore not shown as a value.
        /// </summary>
        private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        public async Task<List<UptimeDetailRow>> GetUptimeDowntimeDetailsAsync(string serverGuid, DateTime fromDate, DateTime toDate)
        {
            var rows = new List<UptimeDetailRow>();
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_win_server_dashboard_report_details", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };
            cmd.Parameters.AddWithValue("@ReportType", "SERVER_DOWNTIME_DETAILS");
            // A blank serverGuid is sent as 'ALL', the same marker the dashboard report calls
            // receive.
            cmd.Parameters.AddWithValue("@param1", string.IsNullOrWhiteSpace(serverGuid) ? "ALL" : serverGuid);
            cmd.Parameters.AddWithValue("@fromdate", fromDate);
            cmd.Parameters.AddWithValue("@todate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add(new UptimeDetailRow
                {
                    ThresholdCategoryName = SafeGetString(reader, "ThresholdCategoryName"),
                    EventDateTime = SafeGetDateTime(reader, "EventDateTime"),
                    CurrentUsageValue = SafeGetDouble(reader, "CurrentUsageValue")
                });
            }

            return rows;
        }

        /// <summary>
        /// Runs usp_win_server_dashboard_report with the caller's report type and row mapper; the
        /// mapper reads only the current row. Each call opens its own connection. The EXEC text
        /// binds the procedure's named parameters to this command's parameters.
        /// </summary>
        private async Task<List<T>> RunReportRowsAsync<T>(string param1, DateTime fromDate, DateTime toDate, string reportType, Func<SqlDataReader, T> map)
        {
            var rows = new List<T>();

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                "EXEC [usp_win_server_dashboard_report] @ReportType = @ReportType, @param1 = @Param1, @fromdate = @FromDate, @todate = @ToDate", cn)
            {
                CommandTimeout = 300
            };

            cmd.Parameters.AddWithValue("@ReportType", reportType);
            cmd.Parameters.AddWithValue("@Param1", param1);
            cmd.Parameters.AddWithValue("@FromDate", fromDate);
            cmd.Parameters.AddWithValue("@ToDate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                rows.Add(map(reader));
            }

            return rows;
        }

        private async Task<(ChartPayload CpuChart, ChartPayload MemoryChart)> GetCpuMemoryTrendChartsAsync(string param1, DateTime fromDate, DateTime toDate)
        {
            var points = new List<(string Server, string Label, DateTime Time, double Cpu, double MaxCpu, double Memory)>();

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_win_server_dashboard_report", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 180
            };
            // Reads CPU and memory points per server and timestamp. Rows without a timestamp are
            // skipped.
            cmd.Parameters.AddWithValue("@ReportType", "TOP3ServerWithHighCPU_Mem_Last24Hour");
            cmd.Parameters.AddWithValue("@param1", param1);
            cmd.Parameters.AddWithValue("@fromdate", fromDate);
            cmd.Parameters.AddWithValue("@todate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var ts = SafeGetDateTime(reader, "Timestamp");
                if (ts.HasValue)
                {
                    points.Add((
                        SafeGetString(reader, "ServerName"),
                        ts.Value.ToString("MM-dd HH:mm"),
                        ts.Value,
                        SafeGetDouble(reader, "AVG_CPUUsage"),
                        SafeGetDouble(reader, "Max_CPUUsage"),
                        SafeGetDouble(reader, "Avg_MemoryUsagePercent")));
                }
            }

            // Labels are the distinct timestamps in time order, formatted 'MM-dd HH:mm'. Both
            // charts share them, so every dataset lines up with the labels by index.
            var labels = points.Select(p => p.Time).Distinct().OrderBy(t => t).Select(t => t.ToString("MM-dd HH:mm")).ToList();
            var servers = points.Select(p => p.Server).Distinct().ToList();

            // With one server or none, labels carry no server prefix and memory uses one fixed
            // color. Otherwise each server's name is prefixed and it takes a palette color,
            // cycling after three servers, while the CPU series keep fixed colors.
            var isSingleServer = servers.Count <= 1;
            var cpuDatasets = new List<ChartDataset>();
            var memoryDatasets = new List<ChartDataset>();
            var palette = new[] { "#546e7a", "#8e24aa", "#00897b" };
            var idx = 0;
            foreach (var server in servers)
            {
                var prefix = isSingleServer ? "" : server + " ";
                var serverColor = isSingleServer ? "#1a237e" : palette[idx % palette.Length];
                // Each point is the average of that server's values at the label, or 0 when it has
                // no sample there, so a missing sample plots as 0 rather than a gap. CPU readings
                // of 40 and 60 at one label average to 50.
                cpuDatasets.Add(new ChartDataset
                {
                    Label = prefix + "AVG CPU %",
                    Data = labels.Select(l => points.Where(p => p.Server == server && p.Label == l).Select(p => p.Cpu).DefaultIfEmpty(0).Average()).ToArray(),
                    BackgroundColor = "#546e7a"
                });
                cpuDatasets.Add(new ChartDataset
                {
                    Label = prefix + "MAX CPU %",
                    Data = labels.Select(l => points.Where(p => p.Server == server && p.Label == l).Select(p => p.MaxCpu).DefaultIfEmpty(0).Average()).ToArray(),
                    BackgroundColor = "#ffa726"
                });
                memoryDatasets.Add(new ChartDataset
                {
                    Label = prefix + "Memory %",
                    Data = labels.Select(l => points.Where(p => p.Server == server && p.Label == l).Select(p => p.Memory).DefaultIfEmpty(0).Average()).ToArray(),
                    BackgroundColor = serverColor
                });
                idx++;
            }

            var cpu = new ChartPayload { Labels = labels, Datasets = cpuDatasets };
            var memory = new ChartPayload { Labels = labels, Datasets = memoryDatasets };
            return (cpu, memory);
        }

        private async Task<ChartPayload> GetNetworkIoChartAsync(string param1, DateTime fromDate, DateTime toDate)
        {
            // Only the 'Default_top3' marker means several servers. Any other value, including a
            // GUID, is treated as one server and gets the three-series chart.
            var isSingleServer = param1 != "Default_top3";
            if (!isSingleServer)
            {
                // For several servers, the shared speed helper plots one total-speed series per
                // server, with no extra grouping column.
                return await GetSpeedTrendChartAsync(param1, fromDate, toDate, "NETWORK_IO_GRAPH", "TotalSpeedMB", null);
            }

            var points = new List<(string Label, DateTime Time, double Input, double Output, double Total)>();
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_win_server_dashboard_report", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 180
            };
            cmd.Parameters.AddWithValue("@ReportType", "NETWORK_IO_GRAPH");
            cmd.Parameters.AddWithValue("@param1", param1);
            cmd.Parameters.AddWithValue("@fromdate", fromDate);
            cmd.Parameters.AddWithValue("@todate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var ts = SafeGetDateTime(reader, "DateTimestamp");
                if (ts.HasValue)
                {
                    points.Add((
                        ts.Value.ToString("MM-dd HH:mm"),
                        ts.Value,
                        SafeGetDouble(reader, "InputSpeedMB"),
                        SafeGetDouble(reader, "OutputSpeedMB"),
                        SafeGetDouble(reader, "TotalSpeedMB")));
                }
            }

            // Uses the same label and averaging scheme as the CPU chart without a server split.
            // Rows at one label are averaged across whatever servers the procedure returned.
            var labels = points.Select(p => p.Time).Distinct().OrderBy(t => t).Select(t => t.ToString("MM-dd HH:mm")).ToList();
            var datasets = new List<ChartDataset>
            {
                new() { Label = "Input Speed MB", Data = labels.Select(l => points.Where(p => p.Label == l).Select(p => p.Input).DefaultIfEmpty(0).Average()).ToArray(), BackgroundColor = "#26a69a" },
                new() { Label = "Output Speed MB", Data = labels.Select(l => points.Where(p => p.Label == l).Select(p => p.Output).DefaultIfEmpty(0).Average()).ToArray(), BackgroundColor = "#78909c" },
                new() { Label = "Total Speed MB", Data = labels.Select(l => points.Where(p => p.Label == l).Select(p => p.Total).DefaultIfEmpty(0).Average()).ToArray(), BackgroundColor = "#ef5350" }
            };
            return new ChartPayload { Labels = labels, Datasets = datasets };
        }

        /// <summary>
        /// Plots one series per server and drive pair, valued by Total_IOSpeedMB.
        /// </summary>
        private async Task<ChartPayload> GetDiskIoChartAsync(string param1, DateTime fromDate, DateTime toDate)
        {
            // Total disk IO speed (MB) per server and drive.
            return await GetSpeedTrendChartAsync(param1, fromDate, toDate, "DISK_IO_GRAPH", "Total_IOSpeedMB", "DiskDriveName");
        }

        /// <summary>
        /// Reads one report type and names each series by ServerName. When extraGroupColumn is
        /// given, ' / ' and that column are appended, e.g. 'App01 / C:'. Each point is the average
        /// of valueColumn for the series at that label, or 0 where the series has no sample.
        /// </summary>
        private async Task<ChartPayload> GetSpeedTrendChartAsync(string param1, DateTime fromDate, DateTime toDate, string reportType, string valueColumn, string? extraGroupColumn)
        {
            var points = new List<(string Series, string Label, DateTime Time, double Value)>();

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_win_server_dashboard_report", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 180
            };
            cmd.Parameters.AddWithValue("@ReportType", reportType);
            cmd.Parameters.AddWithValue("@param1", param1);
            cmd.Parameters.AddWithValue("@fromdate", fromDate);
            cmd.Parameters.AddWithValue("@todate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var ts = SafeGetDateTime(reader, "DateTimestamp");
                if (ts.HasValue)
                {
                    var series = SafeGetString(reader, "ServerName");
                    if (extraGroupColumn != null)
                        series += " / " + SafeGetString(reader, extraGroupColumn);

                    points.Add((
                        series,
                        ts.Value.ToString("MM-dd HH:mm"),
                        ts.Value,
                        SafeGetDouble(reader, valueColumn)));
                }
            }

            var labels = points.Select(p => p.Time).Distinct().OrderBy(t => t).Select(t => t.ToString("MM-dd HH:mm")).ToList();
            var datasets = new List<ChartDataset>();
            // Five colors cycle in order of each series' first appearance, so a sixth series
            // reuses the first color.
            var colors = new[] { "#2196F3", "#e91e63", "#4caf50", "#ff9800", "#9c27b0" };
            var ci = 0;
            foreach (var series in points.Select(p => p.Series).Distinct())
            {
                datasets.Add(new ChartDataset
                {
                    Label = series,
                    Data = labels.Select(l => points.Where(p => p.Series == series && p.Label == l).Select(p => p.Value).DefaultIfEmpty(0).Average()).ToArray(),
                    BackgroundColor = colors[ci++ % colors.Length]
                });
            }

            return new ChartPayload { Labels = labels, Datasets = datasets };
        }

        public async Task<ChartPayload> GetDiskStorageTrendAsync(string serverGuid, string diskDriveName, DateTime fromDate, DateTime toDate)
        {
            // One point per hour: hourly averages of used and free space for the drive.
            var points = new List<(DateTime Time, double Used, double Free)>();
            await using var cn = new SqlConnection(_connectionString);
            // DATEADD(hour, DATEDIFF(hour, 0, t), 0) truncates each timestamp to its hour, so
            // samples at 10:07 and 10:52 land in the 10:00 bucket and are averaged. An hour with
            // no samples produces no row, so the chart skips it instead of plotting zeros.
            await using var cmd = new SqlCommand(@"
            SELECT DATEADD(hour, DATEDIFF(hour, 0, Timestamp), 0) AS Hour,
                   AVG(UsedSpaceGB) AS UsedSpaceGB, AVG(FreeSpaceGB) AS FreeSpaceGB
            FROM Disk_Space_Usage WITH (NOLOCK)
            WHERE ServerGuid = @ServerGuid AND DiskDriveName = @DiskDriveName
                AND Timestamp >= @FromDate AND Timestamp <= @ToDate
            GROUP BY DATEADD(hour, DATEDIFF(hour, 0, Timestamp), 0)
            ORDER BY Hour", cn)
            {
                CommandTimeout = 120
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            cmd.Parameters.AddWithValue("@DiskDriveName", diskDriveName);
            cmd.Parameters.AddWithValue("@FromDate", fromDate);
            cmd.Parameters.AddWithValue("@ToDate", toDate);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var ts = SafeGetDateTime(reader, "Hour");
                if (ts.HasValue)
                    points.Add((ts.Value, SafeGetDouble(reader, "UsedSpaceGB"), SafeGetDouble(reader, "FreeSpaceGB")));
            }

            // Labels follow the SQL ORDER BY, and both datasets come from the same point list, so
            // Used and Free stay index-aligned.
            return new ChartPayload
            {
                Labels = points.Select(p => p.Time.ToString("MM-dd HH:mm")).ToList(),
                Datasets = new List<ChartDataset>
                {
                    new() { Label = "Used Space (GB)", Data = points.Select(p => p.Used).ToArray(), BackgroundColor = "#ef5350" },
                    new() { Label = "Free Space (GB)", Data = points.Select(p => p.Free).ToArray(), BackgroundColor = "#26a69a" }
                }
            };
        }

        public async Task<List<ProcessIndividualUsageRow>> GetProcessIndividualUsageAsync(DateTime startDate, DateTime endDate, string? serverGuid, string? categoryFocused, string? processName)
        {
            var rows = new List<ProcessIndividualUsageRow>();
            // A blank category becomes PROCESS_DTL_BY_CPU_OR_NETWORK before it reaches the
            // procedure or the date handling below.
            if (string.IsNullOrWhiteSpace(categoryFocused))
                categoryFocused = "PROCESS_DTL_BY_CPU_OR_NETWORK";

            // When the date comes from the picker, endDate has time 00:00:00. The SP filters
            // WHERE Timestamp <= @EndDate, so 00:00:00 would exclude the whole selected day.
            // If the time is midnight (or the date is today/future), extend to the last
            // millisecond of that day so the full day is included.
            if (endDate.TimeOfDay == TimeSpan.Zero || endDate.Date >= DateTime.Today)
            {
                endDate = endDate.Date.AddDays(1).AddMilliseconds(-3);
            }

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_GetProcessAnalysis_Process_Individual_Resource_usage", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };

            cmd.Parameters.AddWithValue("@StartDate", startDate);
            cmd.Parameters.AddWithValue("@EndDate", endDate);
            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            cmd.Parameters.AddWithValue("@Category_Focused", categoryFocused);
            cmd.Parameters.AddWithValue("@ProcessName", processName);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Network usage is read through SafeGetInt, so fractional MB round to whole
                // numbers. ProcessAnalysisRow instead keeps network usage as a double.
                rows.Add(new ProcessIndividualUsageRow
                {
                    Server = SafeGetString(reader, "Server"),
                    DnsHostName = SafeGetString(reader, "DNSHostName"),
                    Process = SafeGetString(reader, "Process"),
                    AvgCpu = SafeGetInt(reader, "AVG_CPU"),
                    MaxCpu = SafeGetInt(reader, "Max_CPU"),
                    MemoryUsagePercent = SafeGetInt(reader, "Memory_UsagePercent"),
                    NetworkUsageMb = SafeGetInt(reader, "NetworkUsageMB"),
                    CaptureTime = SafeGetString(reader, "CaptureTime"),
                });
            }

            // The fallback runs on the same connection, so the procedure's reader is closed first.
            await reader.CloseAsync();

            // Fallback: if the SP returns nothing, build the rows from the source table directly.
            if (rows.Count == 0)
            {
                // The fallback reads only the CPU process table, whatever categoryFocused was. It
                // groups per server, process and minute, so CaptureTime is text in the 'yyyy-MM-dd
                // HH:mm' pattern. ISNULL keeps rows whose server is missing from MonitoredServers,
                // labelled by GUID.
                await using var fallbackCmd = new SqlCommand(@"
                SELECT 
                    ISNULL(ms.[Name], pm.ServerGuid) AS [Server],
                    ISNULL(ms.[DNSHostName], '') AS [DNSHostName],
                    pm.ProcessName AS [Process],
                    CAST(AVG(pm.CPU_UsagePercent) AS INT) AS [AVG_CPU],
                    CAST(MAX(pm.CPU_UsagePercent) AS INT) AS [Max_CPU],
                    CAST(AVG(pm.Memory_UsagePercent) AS INT) AS Memory_UsagePercent,
                    CAST(AVG(pm.NetworkUsageMB) AS INT) AS NetworkUsageMB,
                    FORMAT(pm.Timestamp, 'yyyy-MM-dd HH:mm') AS CaptureTime
                FROM Srvr_Process_by_CPU_Performance pm WITH(NOLOCK)
                LEFT JOIN MonitoredServers ms WITH(NOLOCK) ON pm.ServerGuid = ms.ServerGuid
                WHERE pm.Timestamp >= @StartDate AND pm.Timestamp <= @EndDate
                  AND (pm.ServerGuid = @ServerGuid OR ms.ServerGuid = @ServerGuid)
                  AND (pm.ProcessName = @ProcessName OR pm.ProcessName LIKE @ProcessNameLike)
                GROUP BY ISNULL(ms.[Name], pm.ServerGuid), ISNULL(ms.[DNSHostName], ''), pm.ProcessName, FORMAT(pm.Timestamp, 'yyyy-MM-dd HH:mm')
                ORDER BY FORMAT(pm.Timestamp, 'yyyy-MM-dd HH:mm')", cn)
                {
                    CommandTimeout = 60
                };

                fallbackCmd.Parameters.AddWithValue("@StartDate", startDate);
                fallbackCmd.Parameters.AddWithValue("@EndDate", endDate);
                fallbackCmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                fallbackCmd.Parameters.AddWithValue("@ProcessName", processName);
                // The process matches exactly or by prefix: 'app' also matches 'appworker'.
                fallbackCmd.Parameters.AddWithValue("@ProcessNameLike", processName.Trim() + "%");

                await using var fallbackReader = await fallbackCmd.ExecuteReaderAsync();
                while (await fallbackReader.ReadAsync())
                {
                    rows.Add(new ProcessIndividualUsageRow
                    {
                        Server = SafeGetString(fallbackReader, "Server"),
                        DnsHostName = SafeGetString(fallbackReader, "DNSHostName"),
                        Process = SafeGetString(fallbackReader, "Process"),
                        AvgCpu = SafeGetInt(fallbackReader, "AVG_CPU"),
                        MaxCpu = SafeGetInt(fallbackReader, "Max_CPU"),
                        MemoryUsagePercent = SafeGetInt(fallbackReader, "Memory_UsagePercent"),
                        NetworkUsageMb = SafeGetInt(fallbackReader, "NetworkUsageMB"),
                        CaptureTime = SafeGetString(fallbackReader, "CaptureTime")
                    });
                }
            }

            return rows;
        }

        public async Task<List<SelectListItem>> GetServersForServiceConfigAsync()
        {
            // The placeholder has an empty value, so an unselected form posts an empty string. The
            // display text is the DNS host name aliased as ServerName, and hosts without a DNS
            // name are left out.
            var list = new List<SelectListItem> {
                new SelectListItem { Text = "-- Select Server --", Value = "" }
            };

            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                "SELECT DISTINCT ServerGuid, m.DNSHostName ServerName FROM MonitoredServers m WITH (NOLOCK) WHERE m.DNSHostName IS NOT NULL ORDER BY ServerName", cn)
            {
                CommandTimeout = 100
            };

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                list.Add(new SelectListItem
                {
                    Text = SafeGetString(reader, "ServerName"),
                    Value = SafeGetString(reader, "ServerGuid")
                });
            }

            return list;
        }

        public async Task<List<string>> GetAvailableServiceNamesAsync(string serverGuid, string? search)
        {
            var names = new List<string>();

            await using var cn = new SqlConnection(_connectionString);
            // Lists the discovered names in the master list for this server, limited to category
            // 'ServiceName'. The LIKE clause is appended only when there is a search term, and the
            // term stays a parameter.
            var query = @"SELECT DISTINCT s.ServiceName FROM IIS_Service_Name_CompleteList_Master s WITH (NOLOCK) WHERE s.ServerGuid = @ServerGuid AND category = 'ServiceName' ";
            if (!string.IsNullOrWhiteSpace(search))
            {
                query += "AND s.ServiceName LIKE @SearchFilter ";
            }
            query += "ORDER BY s.ServiceName";

            await using var cmd = new SqlCommand(query, cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Unlike the exclusion search, this term is not trimmed, so leading or trailing
                // spaces must match literally.
                cmd.Parameters.AddWithValue("@SearchFilter", "%" + search + "%");
            }

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                names.Add(SafeGetString(reader, "ServiceName"));
            }

            return names;
        }

        public async Task<List<string>> GetConfiguredServiceNamesAsync(string serverGuid)
        {
            var names = new List<string>();

            await using var cn = new SqlConnection(_connectionString);
            // Configured names are the CategoryName values of this server's ServiceName rows in
            // the threshold settings table.
            await using var cmd = new SqlCommand(
                "SELECT DISTINCT CategoryName AS ServiceName FROM Server_Alert_Threshold_Settings WITH (NOLOCK) WHERE ServerGuids = @ServerGuid AND CategoryType = 'ServiceName' ORDER BY ServiceName", cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                names.Add(SafeGetString(reader, "ServiceName"));
            }

            return names;
        }

        public async Task<int> AddConfiguredServiceNamesAsync(string serverGuid, List<string> serviceNames)
        {
            // The returned count includes every non-blank name processed, even one the IF NOT
            // EXISTS guard skipped because it was already configured. Blank entries are not
            // counted.
            var added = 0;

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync();

            foreach (var serviceName in serviceNames)
            {
                if (string.IsNullOrWhiteSpace(serviceName)) continue;

                // The existence check and the insert share one batch per name, so a name already
                // configured is not inserted again. New rows start enabled (Is_Required 1) with an
                // empty description. Each name runs as its own command, outside any transaction.
                await using var cmd = new SqlCommand(
                    @"IF NOT EXISTS (SELECT 1 FROM Server_Alert_Threshold_Settings WHERE ServerGuids = @ServerGuid AND CategoryType = 'ServiceName' AND CategoryName = @ServiceName) BEGIN INSERT INTO Server_Alert_Threshold_Settings (Is_Required, ServerGuids, CategoryType, CategoryName, Descriptions) VALUES (1, @ServerGuid, 'ServiceName', @ServiceName, '') END", cn)
                {
                    CommandTimeout = 30
                };

                cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                cmd.Parameters.AddWithValue("@ServiceName", serviceName);

                await cmd.ExecuteNonQueryAsync();
                added++;
            }

            return added;
        }

        public async Task<bool> RemoveConfiguredServiceNameAsync(string serverGuid, string serviceName)
        {
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                "DELETE FROM Server_Alert_Threshold_Settings WHERE ServerGuids = @ServerGuid AND CategoryType = 'ServiceName' AND CategoryName = @ServiceName", cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            cmd.Parameters.AddWithValue("@ServiceName", serviceName);

            await cn.OpenAsync();
            var rows = await cmd.ExecuteNonQueryAsync();

            // True only when at least one row was deleted. A name that was not configured gives
            // false.
            return rows > 0;
        }

        public async Task<List<string>> GetAvailableIisSiteNamesAsync(string serverGuid)
        {
            var names = new List<string>();

            await using var cn = new SqlConnection(_connectionString);
            // Lists only rows from this server's most recent day of samples, labelled 'Category :
            // Name': a site 'Default' under category 'Site' shows as 'Site : Default'. DISTINCT
            // runs on GUID and label together, so each label appears once.
            await using var cmd = new SqlCommand(
                "SELECT DISTINCT ServerGUID, Category + ' : ' + Name AS IISSiteName FROM [IISInstanceMonitoring] WITH (NOLOCK) WHERE ServerGUID = @ServerGuid AND CAST([Timestamp] AS DATE) = (SELECT TOP 1 CAST([Timestamp] AS DATE) FROM [IISInstanceMonitoring] WITH (NOLOCK) WHERE ServerGUID = @ServerGuid ORDER BY [Timestamp] DESC)", cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                names.Add(SafeGetString(reader, "IISSiteName"));
            }

            return names;
        }

        public async Task<List<string>> GetConfiguredIisSiteNamesAsync(string serverGuid)
        {
            var names = new List<string>();

            await using var cn = new SqlConnection(_connectionString);
            // Rows named 'NONE' are left out of the configured list.
            await using var cmd = new SqlCommand(
                "SELECT CategoryName FROM Server_Alert_Threshold_Settings WITH (NOLOCK) WHERE ServerGuids = @ServerGuid AND CategoryType = 'IIS_Service' AND CategoryName != 'NONE' ORDER BY CategoryName", cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                names.Add(SafeGetString(reader, "CategoryName"));
            }

            return names;
        }

        public async Task<int> AddConfiguredIisSiteNamesAsync(string serverGuid, List<string> siteNames)
        {
            var added = 0;

            await using var cn = new SqlConnection(_connectionString);
            await cn.OpenAsync();

            foreach (var siteName in siteNames)
            {
                if (string.IsNullOrWhiteSpace(siteName)) continue;

                // IIS entries are stored as exclusion-type rows (Is_ExclusionType 'YES',
                // description 'Custom_Updated'). As with service names, the count includes names
                // that already existed.
                await using var cmd = new SqlCommand(
                    @"IF NOT EXISTS (SELECT 1 FROM Server_Alert_Threshold_Settings WHERE ServerGuids = @ServerGuid AND CategoryType = 'IIS_Service' AND CategoryName = @IISSiteName) BEGIN INSERT INTO Server_Alert_Threshold_Settings (Is_Required, ServerGuids, CategoryType, CategoryName, Descriptions, Is_ExclusionType) VALUES (1, @ServerGuid, 'IIS_Service', @IISSiteName, 'Custom_Updated', 'YES') END", cn)
                {
                    CommandTimeout = 30
                };

                cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                cmd.Parameters.AddWithValue("@IISSiteName", siteName);

                await cmd.ExecuteNonQueryAsync();
                added++;
            }

            return added;
        }

        /// <summary>
        /// Mirrors RemoveConfiguredServiceNameAsync for IIS rows: true only when a row with that
        /// exact label was deleted.
        /// </summary>
        public async Task<bool> RemoveConfiguredIisSiteNameAsync(string serverGuid, string siteName)
        {
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                "DELETE FROM Server_Alert_Threshold_Settings WHERE ServerGuids = @ServerGuid AND CategoryType = 'IIS_Service' AND CategoryName = @IISSiteName", cn)
            {
                CommandTimeout = 30
            };

            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            cmd.Parameters.AddWithValue("@IISSiteName", siteName);

            await cn.OpenAsync();
            var rows = await cmd.ExecuteNonQueryAsync();

            return rows > 0;
        }

        // Whitelist for the sortable list; values double as the real result-set column aliases.
        private static readonly HashSet<string> AllowedSortColumns = new(StringComparer.OrdinalIgnoreCase)
        {
            "ServerName",
            "FreeSpaceGB",
            "FullSizeGB"
        };

        // All servers' drive storage rows from vw_win_all_server_storage_info, sorted by a whitelisted column.
        public async Task<List<DiskStorageRow>> GetDiskStorageAsync(string sortBy, string direction)
        {
            // An unknown or null column falls back to ServerName, and anything other than 'DESC'
            // in any casing sorts ascending. Only these fixed strings reach the interpolated ORDER
            // BY.
            var safeSort = AllowedSortColumns.Contains(sortBy) ? sortBy : "ServerName";
            var safeDir = string.Equals(direction, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

            var rows = new List<DiskStorageRow>();
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand(
                @"SELECT [ServerGuid], [ServerName], [DiskDriveName], [FullSizeGB], [FreeSpaceGB], [UsedSpaceGB], [Timestamp] " +
                $"FROM [vw_win_all_server_storage_info] ORDER BY {safeSort} {safeDir}", cn)
            {
                CommandTimeout = 200
            };

            await cn.OpenAsync();

            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                rows.Add(new DiskStorageRow
                {
                    ServerGuid = SafeGetString(reader, "ServerGuid"),
                    ServerName = SafeGetString(reader, "ServerName"),
                    DiskDriveName = SafeGetString(reader, "DiskDriveName"),
                    FullSizeGb = SafeGetDouble(reader, "FullSizeGB"),
                    FreeSpaceGb = SafeGetDouble(reader, "FreeSpaceGB"),
                    UsedSpaceGb = SafeGetDouble(reader, "UsedSpaceGB"),
                    Timestamp = SafeGetDateTime(reader, "Timestamp")
                });
            }

            return rows;
        }

        public async Task<DriveTrendResponse> GetDriveTrendAsync(string serverGuid, string driveName, int days)
        {
            // Drive and days are echoed back even if the read fails, so the caller always receives
            // a response object.
            var resp = new DriveTrendResponse { Drive = driveName, Days = days };

            try
            {
                // @Days is negated in SQL, and the window ends at the database server's current
                // time: days = 30 covers the last 30 × 24 hours.
                const string sql = @"
                SELECT d.[Timestamp], d.FullSizeGB, d.FreeSpaceGB, m.Name
                FROM   Disk_Space_Usage d WITH (NOLOCK)
                JOIN   MonitoredServers m WITH (NOLOCK) ON m.ServerGuid = d.ServerGuid
                WHERE  d.ServerGuid = @ServerGuid AND d.DiskDriveName = @Drive
                  AND  d.[Timestamp] >= DATEADD(DAY, -@Days, GETDATE())
                ORDER BY d.[Timestamp];";

                await using var cn = new SqlConnection(_connectionString);
                await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
                cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                cmd.Parameters.AddWithValue("@Drive", driveName);
                cmd.Parameters.AddWithValue("@Days", days);

                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // Columns are read by position, so the SELECT order Timestamp, FullSizeGB,
                    // FreeSpaceGB, Name must be kept. The server name comes from the first row
                    // that carries one. Rows with a NULL timestamp are skipped, and NULL sizes
                    // count as 0.
                    if (string.IsNullOrEmpty(resp.Server) && !rdr.IsDBNull(3)) resp.Server = rdr.GetString(3);
                    if (!rdr.IsDBNull(0))
                        resp.Points.Add(DriveTrendMath.MakePoint(rdr.GetDateTime(0),
                            rdr.IsDBNull(1) ? 0 : Convert.ToDouble(rdr.GetValue(1)),
                            rdr.IsDBNull(2) ? 0 : Convert.ToDouble(rdr.GetValue(2))));
                }
                // KPIs are computed only after every point is read. If the query throws, Kpis
                // keeps its default and Points holds whatever was read before the error.
                resp.Kpis = DriveTrendMath.Compute(resp.Points);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and swallowed, so callers get an empty or
                // partial trend instead of an exception.
                _logger.LogWarning(ex, "Could not load Windows drive history for {ServerGuid} {Drive}.", serverGuid, driveName);
            }

            return resp;
        }

        private static double SafeGetDouble(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? 0d : Convert.ToDouble(reader.GetValue(ordinal));
            }
            catch
            {
                return 0d;
            }
        }

        private static DateTime? SafeGetDateTime(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                // Returns null for SQL NULL, a missing column, or a value Convert.ToDateTime
                // rejects. String columns are parsed with the current culture.
                return reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal));
            }
            catch
            {
                return null;
            }
        }

        // Reads one category's threshold row through the GET action of the settings procedure.
        private static async Task<(bool Enabled, string Primary, string Secondary)> GetThresholdAsync(SqlConnection cn, string serverGuid, string categoryType)
        {
            // Runs on the caller's open connection and disposes its reader before returning, so
            // the next category's command can run on it.
            await using var cmd = new SqlCommand("usp_get_set_win_Server_Alert_Threshold_Settings", cn)
            {
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@action_type", "GET");
            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            cmd.Parameters.AddWithValue("@CategoryType", categoryType);

            await using var reader = await cmd.ExecuteReaderAsync();
            // No row means the category counts as disabled with empty limits, which the caller's
            // range checks then ignore.
            if (!reader.HasRows || !await reader.ReadAsync())
            {
                return (false, "", "");
            }

            // A NULL Is_Required reads as disabled, and any non-zero number reads as enabled.
            var enabled = !reader.IsDBNull(reader.GetOrdinal("Is_Required")) && Convert.ToBoolean(reader.GetValue(reader.GetOrdinal("Is_Required")));
            var primary = SafeGetString(reader, "ThresholdLimit_Primary");
            var secondary = SafeGetString(reader, "ThresholdLimit1_Secondary");
            return (enabled, primary, secondary);
        }

        private static async Task SetThresholdAsync(SqlConnection cn, string serverGuid, string categoryType, bool isRequired, string p1, string p2)
        {
            await using var cmd = new SqlCommand("usp_get_set_win_Server_Alert_Threshold_Settings", cn)
            {
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.AddWithValue("@action_type", "UPD");
            cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
            cmd.Parameters.AddWithValue("@CategoryType", categoryType);
            cmd.Parameters.AddWithValue("@IsRequired", isRequired ? 1 : 0);
            // Empty limits are sent as NULL rather than empty strings, as happens for every
            // on/off-only category.
            cmd.Parameters.AddWithValue("@ThresholdLimit_Primary", !string.IsNullOrEmpty(p1) ? p1 : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ThresholdLimit1_Secondary", !string.IsNullOrEmpty(p2) ? p2 : (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }

        private static string SafeGetString(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                // Converts any column type to text, so an int 42 gives '42'. NULL, a missing
                // column and a failed conversion all give '', and callers can't tell them apart.
                return reader.IsDBNull(ordinal) ? "" : (Convert.ToString(reader.GetValue(ordinal)) ?? "");
            }
            catch
            {
                return "";
            }
        }

        private static int SafeGetInt(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                // Convert.ToInt32 rounds ties to the even integer: 2.5 gives 2, 3.5 gives 4, and
                // 7.6 gives 8. A value beyond the int range throws and falls back to 0, as NULL
                // does.
                return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
            }
            catch
            {
                return 0;
            }
        }

        private static bool SafeGetBool(SqlDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                // Bit columns and numbers convert directly: 0 is false, any other number true. A
                // string must read 'True' or 'False', so a text '1' throws and returns false.
                return !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal));
            }
            catch
            {
                return false;
            }
        }
    }
}
