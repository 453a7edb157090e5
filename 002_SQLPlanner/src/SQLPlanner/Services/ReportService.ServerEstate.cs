/*
 * Builds the server estate report for one user. It lists SQL Server jobs with their latest stored
 * configuration snapshot, then adds registered servers of other engines, all in one row list. Each
 * row carries a DetailKey prefixed "job:" or "srv:", and that key is how the export matches each
 * row to its live-probe detail. The export probes every row, at most four at a time, and turns the
 * rows plus their details into a one- or two-sheet workbook. Helpers convert captured text into
 * typed cells, read a non-SQL-Server instance's registration and live probe, list a job's
 * databases and recent drives, and resolve a trend date window.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class ReportService : IReportService
{
    /// <summary>
    /// Runs two independent queries, each on its own connection inside its own try/catch. If one
    /// fails, its error is logged and the rows from the other are still returned. Rows already read
    /// before a mid-read failure also stay in the list, and if both queries fail the list comes
    /// back empty.
    /// </summary>
    public async Task<List<ServerEstateRow>> GetServerEstateAsync(string userId)
    {
        var rows = new List<ServerEstateRow>();
        try
        {
            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Latest config snapshot per job, plus job/schedule lookups so auth,
            // deleted and "data pull" controls match the rest of the app exactly.
            using (var cmd = new SqlCommand(@"
                WITH LatestConfig AS (
                    SELECT c.*, ROW_NUMBER() OVER (PARTITION BY c.JobID ORDER BY c.CreateDateTime DESC) AS rn
                    FROM Srvr_Config c WITH (NOLOCK)
                )
                SELECT DISTINCT
                    CAST(A.JobID AS NVARCHAR(50))          AS JobID,
                    A.ServerAddress,
                    ISNULL(J.JobName, '')                  AS JobName,
                    CASE WHEN L.JobID IS NULL THEN 0 ELSE 1 END AS Captured,
                    ISNULL(L.ServerName, '')               AS ServerName,
                    ISNULL(L.MajorVersion, '')             AS MajorVersion,
                    ISNULL(L.Edition, '')                  AS Edition,
                    ISNULL(L.ProductVersion, '')           AS ProductVersion,
                    ISNULL(L.ServerProductLevel, '')       AS PatchLevel,
                    ISNULL(L.IsClustered, '')              AS IsClustered,
                    ISNULL(L.Collation, '')                AS Collation,
                    ISNULL(L.Single_Multi_User, '')        AS SingleMultiUser,
                    ISNULL(L.LicenseType, '')              AS LicenseType,
                    ISNULL(L.IsFullTextInstalled, '')      AS IsFullTextInstalled,
                    ISNULL(L.IsIntegratedSecurityOnly, '') AS IsIntegratedSecurityOnly,
                    ISNULL(L.ComputerNamePhysicalNetBIOS,'') AS ComputerNamePhysicalNetBIOS,
                    ISNULL(L.SqlCharSetName, '')           AS SqlCharSetName,
                    ISNULL(L.SqlSortOrderName, '')         AS SqlSortOrderName,
                    L.CreateDateTime                       AS CapturedOn,
                    ISNULL(L.ResourceLastUpdateDateTime,'') AS ResourceLastUpdateDateTime
                FROM [AlertMe] A WITH (NOLOCK)
                INNER JOIN [JobMaster] J WITH (NOLOCK) ON A.JobID = J.JobID
                INNER JOIN [ScheduleDetailMaster] S WITH (NOLOCK) ON A.JobID = S.JobID
                LEFT JOIN LatestConfig L ON L.JobID = A.JobID AND L.rn = 1
                WHERE J.[JobType] = 8 AND J.IsDeleted = 0 AND S.IsDataPullType = 1
                  AND A.JobID IN (SELECT jobid FROM udf_get_users_access_to_server(@UserID))
                ORDER BY A.ServerAddress;", cn))
            {
                cmd.CommandTimeout = 120;
                // The user id is a parameter. Only jobs that the access function returns for this
                // user are listed, and the inner joins also require a job type of 8, a job that is
                // not deleted and a data-pull schedule.
                cmd.Parameters.AddWithValue("@UserID", userId);
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // A job with no snapshot still appears, because of the LEFT JOIN, with blank
                    // fields and Captured false. Captured comes from the 0/1 CASE read as text and
                    // compared with "1". HostName and ServerAddress both take ServerAddress. Port,
                    // DefaultDatabase and SslMode are left unset for SQL Server rows.
                    rows.Add(new ServerEstateRow
                    {
                        JobID                       = S(rdr, "JobID"),
                        DetailKey                   = "job:" + S(rdr, "JobID"),
                        Engine                      = "SQL Server",
                        HostName                    = S(rdr, "ServerAddress"),
                        ServerAddress               = S(rdr, "ServerAddress"),
                        JobName                     = S(rdr, "JobName"),
                        Captured                    = S(rdr, "Captured") == "1",
                        ServerName                  = S(rdr, "ServerName"),
                        MajorVersion                = S(rdr, "MajorVersion"),
                        Edition                     = S(rdr, "Edition"),
                        ProductVersion              = S(rdr, "ProductVersion"),
                        PatchLevel                  = S(rdr, "PatchLevel"),
                        IsClustered                 = S(rdr, "IsClustered"),
                        Collation                   = S(rdr, "Collation"),
                        SingleMultiUser             = S(rdr, "SingleMultiUser"),
                        LicenseType                 = S(rdr, "LicenseType"),
                        IsFullTextInstalled         = S(rdr, "IsFullTextInstalled"),
                        IsIntegratedSecurityOnly    = S(rdr, "IsIntegratedSecurityOnly"),
                        ComputerNamePhysicalNetBIOS = S(rdr, "ComputerNamePhysicalNetBIOS"),
                        SqlCharSetName              = S(rdr, "SqlCharSetName"),
                        SqlSortOrderName            = S(rdr, "SqlSortOrderName"),
                        CapturedOn                  = S(rdr, "CapturedOn"),
                        ResourceLastUpdateDateTime  = S(rdr, "ResourceLastUpdateDateTime")
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // The error is swallowed so the other-engine query below still runs.
            _logger.LogError(ex, "Error fetching the server estate report.");
        }

        // Registered servers of other engines (dbo.sqlp_wta_Monitored_Servers). Shown as-is.
        try
        {
            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Takes every registered server whose EngineType is not 'SqlServer', so SQL Server
            // instances come only from the job query above.
            using (var cmd = new SqlCommand(@"
                SELECT ServerId, FriendlyName, HostName, ISNULL(Port,0) AS Port,
                       EngineType, ISNULL(DefaultDatabase,'') AS DefaultDatabase,
                       ISNULL(SslMode,'None') AS SslMode, LastPolledUtc, IsActive
                FROM dbo.sqlp_wta_Monitored_Servers WITH (NOLOCK)
                WHERE EngineType <> 'SqlServer'
                ORDER BY EngineType, FriendlyName;", cn))
            {
                cmd.CommandTimeout = 60;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // A null Port becomes 0 through ISNULL, and the comparisons with "0" treat
                    // that as no port. For example, host "db1" with port 5432 gives ServerAddress
                    // "db1:5432", and with no port just "db1".
                    var portText = S(rdr, "Port");
                    // JobID stays empty, and FriendlyName fills both JobName and ServerName.
                    // Captured means the server has been polled at least once (LastPolledUtc not
                    // empty), and CapturedOn holds that poll time.
                    rows.Add(new ServerEstateRow
                    {
                        JobID                       = "",
                        DetailKey                   = "srv:" + S(rdr, "ServerId"),
                        Engine                      = S(rdr, "EngineType"),
                        HostName                    = S(rdr, "HostName"),
                        Port                        = portText == "0" ? "" : portText,
                        DefaultDatabase             = S(rdr, "DefaultDatabase"),
                        SslMode                     = S(rdr, "SslMode"),
                        ServerAddress               = S(rdr, "HostName") + (portText == "0" ? "" : ":" + portText),
                        JobName                     = S(rdr, "FriendlyName"),
                        Captured                    = !string.IsNullOrEmpty(S(rdr, "LastPolledUtc")),
                        ServerName                  = S(rdr, "FriendlyName"),
                        CapturedOn                  = S(rdr, "LastPolledUtc")
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed, so the SQL Server rows gathered above are still returned.
            _logger.LogError(ex, "Error fetching non-SQL-Server estate rows.");
        }

        // SQL Server rows come first, ordered by address, then the other engines ordered by engine
        // and then friendly name, exactly as each query sorted them.
        return rows;
    }

	    // SERVERPROPERTY('EngineEdition') number → the plain-English label the drawer shows.
	    private static string EngineEditionText(string raw) => raw switch
	    {
	        "1" => "Personal / Desktop",
	        "2" => "Standard",
	        "3" => "Enterprise",
	        "4" => "Express",
	        "5" => "Azure SQL Database",
	        "6" => "Azure Synapse (dedicated SQL pool)",
	        "8" => "Azure SQL Managed Instance",
	        "9" => "Azure SQL Edge",
	        "11" => "Azure Synapse (serverless SQL pool)",
	        _ => raw
	    };

    // Detail for a registered non-SQL-Server instance: its registration row,
    // then a live probe of the engine itself.
    private async Task<ServerEstateDetailDto> GetEngineEstateDetailAsync(string serverIdText)
    {
        var dto = new ServerEstateDetailDto();
        // A non-numeric id returns at once with only Error set. No database call is made.
        if (!long.TryParse(serverIdText, out var serverId))
        {
            dto.Error = "Invalid server id.";
            return dto;
        }
        try
        {
            // The registration read sits in its own using block, so its connection is closed
            // before the live probe starts.
            using (var cn = new SqlConnection(_cs))
            using (var cmd = new SqlCommand("SELECT TOP 1 FriendlyName, HostName, ISNULL(Port,0) AS Port, EngineType,        ISNULL(DefaultDatabase,'') AS DefaultDatabase, ISNULL(SslMode,'None') AS SslMode, LastPolledUtc FROM dbo.sqlp_wta_Monitored_Servers WITH(NOLOCK) WHERE ServerId = @id;", cn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                await cn.OpenAsync();
                using var rdr = await cmd.ExecuteReaderAsync();
                // No matching row (the server was removed since the list was built) returns with
                // an Error and Ok left at its default.
                if (!await rdr.ReadAsync())
                {
                    dto.Error = "That server is no longer registered.";
                    return dto;
                }
                var portText = S(rdr, "Port");
                dto.JobName = S(rdr, "FriendlyName");
                dto.Engine = S(rdr, "EngineType");
                dto.RegisteredHost = S(rdr, "HostName");
                dto.RegisteredPort = portText == "0" ? "" : portText;
                dto.RegisteredDb = S(rdr, "DefaultDatabase");
                dto.RegisteredSsl = S(rdr, "SslMode");
                dto.LastPolledUtc = S(rdr, "LastPolledUtc");
                // Builds the address the same way as the list row: the host, plus ":" and the port
                // only when a port is known.
                dto.ServerAddress = dto.RegisteredHost + (dto.RegisteredPort.Length > 0 ? ":" + dto.RegisteredPort : "");
            }

            // Ok and Error are copied from the probe whether or not it succeeded, so a failed
            // probe still reports its own error text alongside the registration fields already
            // filled.
            var probe = await _serverConnections.ProbeEngineAsync(serverId);
            dto.Ok = probe.Ok;
            dto.Error = probe.Error;
            // Live fields are filled only on success. EngineEditionText takes the probe's engine
            // type rather than a SQL Server edition label. CollectedAtUtc is the current UTC time,
            // not a time reported by the probe. HasViewAnyDatabase is forced true, so the export
            // prints DatabaseCount as a plain number.
            if (probe.Ok)
            {
                dto.ProductVersion = probe.Version;
                dto.MachineName = probe.HostName;
                dto.SqlServerStartTime = probe.StartTime;
                dto.UptimeDays = probe.UptimeDays;
                dto.CpuCount = probe.CpuCount;
                dto.MemoryGb = probe.MemoryGb;
                dto.MaxConnections = probe.MaxConnections;
                dto.DatabaseCount = probe.DatabaseCount;
                dto.SkippedSections = probe.SkippedSections;
                dto.EngineItems = probe.Items;
                dto.EngineEditionText = probe.EngineType;
                dto.CollectedAtUtc = DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss") + " UTC";
                dto.HasViewAnyDatabase = true;
            }
        }
        catch (Exception ex)
        {
            // Any exception here, including one from the registration query, gives Ok false and
            // the base exception's message, and it is logged as a warning together with the
            // numeric id.
            dto.Ok = false;
            dto.Error = "Could not read the instance: " + ex.GetBaseException().Message;
            _logger.LogWarning(ex, "Estate detail failed for ServerId={ServerId}.", serverId);
        }
        return dto;
    }

    // MB → GB with two decimals; null for blank values so the export shows a
    // blank cell rather than inventing a number.
    private static object? MemoryGb(string megabytes)
    {
        // Blank input gives null, so the export shows an empty cell.
        if (string.IsNullOrWhiteSpace(megabytes)) return null;
        // Parsed with the invariant culture, so "1024.5" reads the same under any locale. Text
        // that is not numeric comes back unchanged as the cell value.
        if (!double.TryParse(megabytes, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb)) return megabytes;
        // SQL Server reports 2147483647 MB for "unlimited" — a max-server-memory of
        // it means nothing was capped, which is a finding in itself.
        if (mb >= 2147483647) return "Unlimited";
        // Divides by 1024 and rounds to two places: 16384 gives 16, and 3000 gives 2.93.
        return Math.Round(mb / 1024.0, 2);
    }

    /// <summary>
    /// Blank gives null, numeric text gives a double, and anything else is returned as the original
    /// string. For example, "8" becomes 8.0 and "n/a" stays "n/a", so a value never turns into a
    /// made-up number.
    /// </summary>
    private static object? NumOrNull(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : value;
    }

    // "1"/"0" → "Yes"/"No" for flags, left untouched when something else was captured.
    private static string? YesNo(string flag) =>
        flag?.Trim() switch { "1" => "Yes", "0" => "No", "" or null => "", var v => v };

    /// <summary>
    /// Loads the estate rows, probes each one concurrently, then writes them into workbook sheets.
    /// Returns the workbook bytes and a file name stamped with local time.
    /// </summary>
    public async Task<(byte[] Bytes, string FileName)> BuildServerEstateExportAsync(string userId)
    {
        var servers = await GetServerEstateAsync(userId);

        // Probe every server that will be exported. Each probe is its own short
        // connection; run them a few at a time so a hung firewall can't stall
        // the whole export.
        var details = new System.Collections.Concurrent.ConcurrentDictionary<string, ServerEstateDetailDto>();
        // The semaphore caps detail calls at four in flight. Each call releases it in a finally
        // block, so a call that throws does not hold a slot.
        var gate = new SemaphoreSlim(4);
        try
        {
            // Each lambda waits on the gate before calling the detail method, so starting all the
            // tasks together still runs only four probes at once.
            var tasks = servers.Select(async s =>
            {
                await gate.WaitAsync();
                // Results are keyed by DetailKey, so rows that share a key share one entry, and
                // the last write wins.
                try   { details[s.DetailKey] = await GetServerEstateDetailAsync(s.DetailKey, userId); }
                catch (Exception ex)
                {
                    // A thrown probe becomes a failed detail rather than a missing one, so every
                    // probed server still gets a status in the sheet.
                    details[s.DetailKey] = new ServerEstateDetailDto { Ok = false, Error = ex.GetBaseException().Message };
                    _logger.LogWarning(ex, "Estate export: probe threw for {Key}.", s.DetailKey);
                }
                finally { gate.Release(); }
            });
            // The semaphore is disposed only after every task has finished and released it.
            await Task.WhenAll(tasks);
        }
        finally { gate.Dispose(); }

        // ---- Sheet 1: SQL Server estate — one row per instance ----
        var sql = new BiSheet
        {
            Name = "Server Estate",
            Columns = new List<string>
            {
                // Which server, and whether it answered.
                "Server", "Job Name", "Live Status", "Status Detail",
                // Machine / instance identity.
                "Machine Name", "Instance Name", "NetBIOS Name",
                // What it is.
                "Edition", "Engine Edition", "Product Version", "Product Level", "Cumulative Update",
                // How it's configured.
                "Clustered", "Always On Enabled", "Collation", "Windows Auth Only",
                // How busy, how much it holds.
                "Databases", "Logical CPUs", "Hyperthread Ratio",
                "Server Memory (GB)", "Host Memory Total (GB)", "Host Memory Free (GB)",
                // Uptime.
                "SQL Server Started", "Uptime (days)",
                // Settings that change behaviour & performance.
                "Max Server Memory (GB)", "Min Server Memory (GB)", "MAXDOP",
                "Cost Threshold For Parallelism", "Optimize For Ad Hoc", "Backup Compression Default",
                // What the server refused to show — skipped, not "none".
                "Not Readable (permissions)",
                // Change detection: the snapshot vs the server as it is right now.
                "Snapshot Server Name", "Snapshot Edition", "Snapshot Product Version",
                "Snapshot Patch Level", "Snapshot License Type", "Snapshot Character Set",
                "Snapshot Sort Order", "Snapshot Taken", "Resource Last Updated", "Snapshot vs Live Drift"
            }
        };
        // Rows are picked by the literal Engine "SQL Server", which only the job query sets, and
        // sorted by address case-insensitively.
        foreach (var s in servers.Where(x => x.Engine == "SQL Server").OrderBy(x => x.ServerAddress, StringComparer.OrdinalIgnoreCase))
        {
            details.TryGetValue(s.DetailKey, out var d);
            // A row with no detail entry is shown as not reachable, with "Not probed." as its
            // status detail.
            d ??= new ServerEstateDetailDto { Ok = false, Error = "Not probed." };
            // The 41 values must stay in the same order as the 41 column names above. Adding a
            // column means inserting its value at the same position. The snapshot cells prefer the
            // detail's stored values and fall back to the list row's snapshot, and drift items are
            // joined with " | ".
            sql.Rows.Add(new List<object?>
            {
                s.ServerAddress, s.JobName,
                d.Ok ? "Online" : "Not reachable", d.Ok ? "" : d.Error,
                d.MachineName, d.InstanceName, d.NetBIOS,
                d.Edition, d.EngineEditionText, d.ProductVersion, d.ProductLevel, d.ProductUpdateLevel,
                YesNo(d.IsClustered), YesNo(d.IsHadrEnabled), d.Collation, YesNo(d.IsIntegratedSecurityOnly),
                // Only a sysadmin sees every database; anyone else sees their own
                // (usually zero). Say that here rather than print a misleading number.
                d.HasViewAnyDatabase ? (object?)NumOrNull(d.DatabaseCount)
                                     : (string.IsNullOrWhiteSpace(d.DatabaseCount) ? (object?)null : d.DatabaseCount + " (visible only)"),
                NumOrNull(d.CpuCount), NumOrNull(d.HyperthreadRatio),
                MemoryGb(d.PhysicalMemoryMB), MemoryGb(d.OsTotalMemoryMB), MemoryGb(d.OsFreeMemoryMB),
                d.SqlServerStartTime, NumOrNull(d.UptimeDays),
                MemoryGb(d.MaxServerMemoryMB), MemoryGb(d.MinServerMemoryMB), NumOrNull(d.MaxDop),
                NumOrNull(d.CostThresholdForParallelism), YesNo(d.OptimizeForAdHoc), YesNo(d.BackupCompressionDefault),
                d.SkippedSections,
                // Snapshot-vs-live. When the probe failed the snapshot is still the only data.
                string.IsNullOrEmpty(d.StoredServerName) ? s.ServerName : d.StoredServerName,
                string.IsNullOrEmpty(d.StoredEdition) ? s.Edition : d.StoredEdition,
                string.IsNullOrEmpty(d.StoredProductVersion) ? s.ProductVersion : d.StoredProductVersion,
                string.IsNullOrEmpty(d.StoredPatchLevel) ? s.PatchLevel : d.StoredPatchLevel,
                d.StoredLicenseType, d.StoredSqlCharSetName, d.StoredSqlSortOrderName,
                string.IsNullOrEmpty(d.StoredCapturedOn) ? s.CapturedOn : d.StoredCapturedOn,
                d.StoredResourceLastUpdate,
                d.Drift.Count == 0 ? "" : string.Join(" | ", d.Drift)
            });
        }

        // ---- Sheet 2: other registered engines ----
        var other = new BiSheet
        {
            Name = "Other Engines",
            Columns = new List<string>
            {
                "Server", "Friendly Name", "Engine", "Host", "Port", "Database", "SSL Mode",
                "Live Status", "Status Detail", "Version", "Reported Host", "Started", "Uptime (days)",
                "CPUs", "Memory (GB)", "Max Connections", "Databases", "Not Readable (permissions)",
                "Last Polled (UTC)", "Engine Details"
            }
        };
        // JobName holds the friendly name for these rows, so they sort by engine and then by
        // friendly name.
        foreach (var s in servers.Where(x => x.Engine != "SQL Server")
                                 .OrderBy(x => x.Engine, StringComparer.OrdinalIgnoreCase)
                                 .ThenBy(x => x.JobName, StringComparer.OrdinalIgnoreCase))
        {
            details.TryGetValue(s.DetailKey, out var d);
            // Same fallback as the SQL Server sheet: no detail entry gives a "Not probed."
            // failure.
            d ??= new ServerEstateDetailDto { Ok = false, Error = "Not probed." };
            // There are 20 values for the 20 columns above. Port goes through NumOrNull, so a
            // blank port becomes an empty cell. Memory is already in GB from the probe, so it is
            // only converted to a number and not passed through the MB helper.
            other.Rows.Add(new List<object?>
            {
                // Name before Engine, matching the SQL Server sheet's lead column.
                s.ServerAddress, s.JobName, s.Engine, s.HostName, NumOrNull(s.Port),
                s.DefaultDatabase, s.SslMode,
                d.Ok ? "Online" : "Not reachable", d.Ok ? "" : d.Error,
                d.ProductVersion, d.MachineName, d.SqlServerStartTime, NumOrNull(d.UptimeDays),
                NumOrNull(d.CpuCount), NumOrNull(d.MemoryGb), NumOrNull(d.MaxConnections),
                NumOrNull(d.DatabaseCount), d.SkippedSections,
                s.CapturedOn,
                // The engine's own settings as key=value pairs — non-SQL engines
                // don't share SQL Server's column set, so they don't share it here.
                d.EngineItems.Count == 0 ? "" : string.Join(" | ", d.EngineItems.Select(i => i.Label + ": " + i.Value))
            });
        }

        // The SQL Server sheet is always included, even when empty. The other-engines sheet is
        // added only when it has rows.
        var sheets = new List<BiSheet> { sql };
        if (other.Rows.Count > 0) sheets.Add(other);

        var bytes = Bi.BiExcelBuilder.Build(sheets);
        // The file name uses local time down to the minute, so two exports within the same minute
        // get the same name.
        var fileName = "SQL_Server_Estate_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx";
        return (bytes, fileName);
    }

    /// <summary>
    /// Lists the distinct database names recorded for one job in Alert_DBSIZE, in alphabetical
    /// order. Any error is logged and returns the names read so far, or an empty list.
    /// </summary>
    public async Task<List<DbNameItem>> GetStorageDbNamesAsync(string jobId)
    {
        var items = new List<DbNameItem>();
        try
        {
            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            using var cmd = new SqlCommand("SELECT distinct [DB_Names] DB_Names FROM [Alert_DBSIZE] with(nolock) WHERE JobID = @JobID ORDER BY DB_Names", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.CommandTimeout = 60;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                items.Add(new DbNameItem { DBName = S(rdr, "DB_Names") });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching storage DB names.");
        }
        return items;
    }

    /// <summary>
    /// Lists the distinct drive names with disk-space readings in the last seven days of database
    /// server time. The inner join also requires the job to exist in AlertMe. On error it logs and
    /// returns whatever was read.
    /// </summary>
    public async Task<List<DriveNameItem>> GetStorageDriveNamesAsync(string jobId)
    {
        var items = new List<DriveNameItem>();
        try
        {
            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            using var cmd = new SqlCommand(@"SELECT DISTINCT [Drive_Name] FROM [Alert_ServerDiskSpace] D with(nolock)
                  INNER JOIN [AlertMe] A with(nolock) ON D.JobID = A.JobID
                  WHERE D.CreateDateTime > GETDATE()-7 AND A.JobID = @JobID
                  ORDER BY [Drive_Name]", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.CommandTimeout = 60;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                items.Add(new DriveNameItem { DriveName = S(rdr, "Drive_Name") });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching drive names.");
        }
        return items;
    }

    /// <summary>
    /// Uses the explicit start and end only when both are present and both parse under the current
    /// culture. If either one fails, the whole window falls back to the day count.
    /// </summary>
    private static (DateTime startDate, DateTime endDate) ResolveTrendWindow(string days, string startDate, string endDate)
    {
        DateTime from, to;
        if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate) && DateTime.TryParse(startDate, out from) && DateTime.TryParse(endDate, out to))
        {
            // Inclusive end day: a "to" of 00:00 would drop the whole selected day.
            if (to.TimeOfDay == TimeSpan.Zero) to = to.AddHours(23).AddMinutes(59).AddSeconds(59);
        }
        else
        {
            // A day count that does not parse becomes 7. For "30", the window runs from 00:00
            // thirty days before today to 23:59:59 today, which covers 31 calendar days.
            var d = int.TryParse(days, out var v) ? v : 7;
            to = DateTime.Today;
            from = to.AddDays(-d);
            // The end is pushed to the last second of today, so readings taken later today are
            // still inside the window.
            to = to.AddHours(23).AddMinutes(59).AddSeconds(59);
        }
        return (from, to);
    }
}
