/*
 * Reads alert and backup report data from SQL Server for the report service. Each public method
 * opens its own connection from _cs, runs a stored procedure or SQL text, and turns reader columns
 * into model rows as invariant-culture strings. Every method catches its exceptions, logs them
 * through _logger and returns whatever it had gathered, so callers get an empty or partial result
 * instead of an exception. The specific-alert report runs a server-list procedure and then a
 * detail procedure on one connection, and keeps only detail rows whose job is in that server list.
 * Backup history can call GetBackupServerListAsync to fill in blank server names, and location
 * details first resolve a GUID job id, if needed by a table lookup, before calling their
 * procedure.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class ReportService : IReportService
{
    // ══════════════════════════════════════════════════════════════════
    // SPECIFIC ALERT DETAILS REPORT
    // ══════════════════════════════════════════════════════════════════

    public async Task<SpecificAlertResponse> GetSpecificAlertDetailsAsync(
        string? jobId,
        string userId,
        string alertCategoryName,
        int    days,
        string? startDate = null,
        string? endDate   = null)
    {
        // The response is created outside the try so that after any failure the caller still
        // receives it, with whatever Servers or Rows were filled before the error.
        var response = new SpecificAlertResponse();

        try
        {
            // Both commands share this connection, so the server-list reader must be closed before
            // the detail command executes; unless the connection enables multiple active result
            // sets, SqlClient allows only one open reader per connection.
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // ── Servers Dropdown ──────────────────────────────────────
            await using var cmdServers = new SqlCommand("[usp_alert_details_specific_report_serverList]", cn)
            {
                CommandType    = CommandType.StoredProcedure,
                CommandTimeout = 120
            };

            // A null or whitespace job id is sent as the literal "BLANK", and the detail command
            // makes the same substitution, so both procedures receive the same job value.
            cmdServers.Parameters.AddWithValue("@JobID", string.IsNullOrWhiteSpace(jobId) ? "BLANK" : jobId);
            cmdServers.Parameters.AddWithValue("@Alert_CategoryName", alertCategoryName);

            // ============================================================
            // ✅ DATE HANDLING LOGIC (Default vs User Selected)
            // ============================================================

            DateTime fromDt;
            // Either branch below assigns both values, so the parameters always get a range.
            DateTime toDt;

            // Both strings must be non-empty and parse under the current culture; if either one
            // fails, the default range replaces both, so a valid start paired with an unparsable
            // end still falls back completely.
            if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate)
                && DateTime.TryParse(startDate, out fromDt)
                && DateTime.TryParse(endDate, out toDt))
            {
                // 🔥 CASE: User manually selected date
                // Example:
                // Start: 04/19/2026
                // End:   04/19/2026
                // If end date has no time, set to END OF DAY

                if (toDt.TimeOfDay == TimeSpan.Zero)
                {
                    // Only an end that parsed to exactly midnight is stretched to 23:59:59 of that
                    // day; an end given with a time, such as 14:30, is kept unchanged.
                    toDt = toDt
                        .AddHours(23)
                        .AddMinutes(59)
                        .AddSeconds(59);
                }
            }
            else
            {
                // 🔥 CASE: Initial load (Date-wise default)
                // Example (Days = 1):
                // From → Yesterday 00:00
                // To   → Today 23:59:59

                var today = DateTime.Today;

                // days counts back from midnight today; with days = 7 the start is midnight seven
                // days ago and the end is 23:59:59 today, spanning eight calendar days, while days
                // = 0 covers today only.
                fromDt = today.AddDays(-days);
                // The end of the default range is always the last second of today, whatever days
                // is.
                toDt   = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);
            }

            // ============================================================

            cmdServers.Parameters.AddWithValue("@FromDate", fromDt);
            cmdServers.Parameters.AddWithValue("@ToDate", toDt);

            // ✅ SAFE GUID HANDLING
            if (Guid.TryParse(userId, out var uid))
            {
                // The user id is sent as a typed uniqueidentifier rather than a string.
                cmdServers.Parameters.Add(new SqlParameter("@UserID", SqlDbType.UniqueIdentifier)
                {
                    Value = uid
                });
            }
            else
            {
                // A null or unparsable user id sends Guid.Empty instead of failing; what the
                // procedure returns for that value is decided on the database side.
                cmdServers.Parameters.Add(new SqlParameter("@UserID", SqlDbType.UniqueIdentifier)
                {
                    Value = Guid.Empty
                });
            }

            // Each row becomes a dropdown item built from its JobID and ServerAddress columns.
            await using var rdrServers = await cmdServers.ExecuteReaderAsync();

            while (await rdrServers.ReadAsync())
            {
                response.Servers.Add(new ServerDropdownItem
                {
                    JobID         = S(rdrServers, "JobID"),
                    ServerAddress = S(rdrServers, "ServerAddress")
                });
            }

            // The reader is closed explicitly here because the detail command below reuses the
            // same connection.
            await rdrServers.CloseAsync();

            // This list only supplies the accessible job set further down; it is replaced by the
            // list built from the filtered rows.
            response.Servers = DistinctServers(response.Servers);

            // ── Detail Rows ───────────────────────────────────────────
            await using var cmdData = new SqlCommand("[usp_alert_details_specific_report]", cn)
            {
                CommandType    = CommandType.StoredProcedure,
                CommandTimeout = 120
            };

            // The detail procedure gets the same job, category and range as the server list but no
            // user id, so only the filter below limits these rows and the servers built from them.
            cmdData.Parameters.AddWithValue("@JobID", string.IsNullOrWhiteSpace(jobId) ? "BLANK" : jobId);
            cmdData.Parameters.AddWithValue("@Alert_CategoryName", alertCategoryName);
            cmdData.Parameters.AddWithValue("@FromDate", fromDt);
            cmdData.Parameters.AddWithValue("@ToDate", toDt);

            await using var rdrData = await cmdData.ExecuteReaderAsync();

            while (await rdrData.ReadAsync())
            {
                var row = new SpecificAlertRow();

                // Columns are matched by exact, case-sensitive name; unknown columns are ignored
                // and absent ones leave that row property at its default. Database nulls become
                // empty strings.
                for (int i = 0; i < rdrData.FieldCount; i++)
                {
                    string ct = (rdrData.IsDBNull(i) ? "" : Convert.ToString(rdrData.GetValue(i), CultureInfo.InvariantCulture)) ?? "";

                    switch (rdrData.GetName(i))
                    {
                        case "JobID":         row.JobID         = ct; break;
                        case "ServerAddress": row.ServerAddress = ct; break;
                        case "From_Time":     row.FromTime      = ct; break;
                        case "To_Time":       row.ToTime        = ct; break;
                        case "_Descriptions": row.Descriptions  = ct; break;
                    }
                }

                response.Rows.Add(row);
            }

            // Null job ids become empty strings here, so a server entry with a blank JobID adds ""
            // to the set, which then lets rows with a blank JobID through.
            var accessible = new HashSet<string>(
                response.Servers.Select(s => (s.JobID ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);

            // The final list is built from the detail rows, not the first procedure's list: a
            // row and its server show only if its JobID (trimmed, case-insensitive) is in the
            // accessible set, ordered by address. If the first procedure returned nothing, the set
            // is empty and no row passes.
            response.Rows = response.Rows
                .Where(r => accessible.Contains((r.JobID ?? "").Trim()))
                .ToList();
            // Servers are ordered case-insensitively by address before DistinctServers runs, and a
            // server appears only if at least one filtered detail row carries it.
            response.Servers = DistinctServers(
                response.Rows
                    .Select(r => new ServerDropdownItem

                    {
                        JobID         = r.JobID         ?? "",
                        ServerAddress = r.ServerAddress ?? ""
                    })
                    .OrderBy(s => s.ServerAddress, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // If the detail query fails, Servers keeps the deduplicated first-procedure list and
            // Rows holds only the rows read so far, without the access filter applied.
            _logger.LogError(ex, "Error fetching specific alert details.");
        }

        return response;
    }

    // ══════════════════════════════════════════════════════════════════
    // BACKUP HISTORY REPORTS
    // ══════════════════════════════════════════════════════════════════

    public async Task<List<ServerDropdownItem>> GetBackupServerListAsync(string userId, string? siteId = null)
    {
        // The procedure is run through an EXEC batch with paramType fixed to 'SERVERNAME'; userId
        // is passed as a string, and a null siteId is sent as an empty string.
        var items = new List<ServerDropdownItem>();
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            var sql = "EXEC usp_param_BackupHistory_rpt @paramType = 'SERVERNAME', @UserID = @UserID, @siteid = @siteid";
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@UserID", userId);
            cmd.Parameters.AddWithValue("@siteid", siteId ?? "");
            cmd.CommandTimeout = 120;

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                items.Add(new ServerDropdownItem
                {
                    JobID         = S(rdr, "JobID"),
                    ServerAddress = S(rdr, "ServerAddress")
                });
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching backup server list."); }
        // After an error the caller receives the items read before it, or an empty list.
        return items;
    }

    public async Task<List<DbNameItem>> GetBackupDbNamesAsync(string? jobId)
    {
        var items = new List<DbNameItem>();
        // A blank job id, or one that reads "- ALL SERVERS" once underscores become spaces and the
        // ends are trimmed (for example "- ALL_SERVERS "), is replaced by the single token "-
        // ALL_SERVERS". The comparison is case-sensitive, so "- all servers" passes through
        // unchanged.
        if (string.IsNullOrWhiteSpace(jobId) || jobId.Replace("_", " ").Trim() == "- ALL SERVERS") jobId = "- ALL_SERVERS";
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Only JobID varies; the database filter is a literal in the SQL text. The
            // null-forgiving operator is justified because the normalization above never leaves
            // jobId null.
            var sql = "EXEC usp_param_BackupHistory_rpt @paramType = 'DBNAMES', @DBNames = '- ALL Databases', @JobID = @JobID";
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@JobID", jobId!);
            cmd.CommandTimeout = 120;

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                items.Add(new DbNameItem { DBName = S(rdr, "DBName") });
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching backup DB names."); }
        return items;
    }

    public async Task<List<BackupHistoryRow>> GetBackupHistoryAsync(string? jobId, string? dbNames, string userId = "")
    {
        var rows = new List<BackupHistoryRow>();
        // Same all-servers normalization as the database-name lookup, so both send the same token
        // to their procedures.
        if (string.IsNullOrWhiteSpace(jobId) || jobId.Replace("_", " ").Trim() == "- ALL SERVERS") jobId = "- ALL_SERVERS";
        // A blank database filter becomes "- ALL Databases", the same literal the database-name
        // lookup sends.
        if (string.IsNullOrWhiteSpace(dbNames)) dbNames = "- ALL Databases";
        
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            var sql = "EXEC usp_get_BackupHistory_rpt @JobID = @JobID, @DBNames = @DBNames";
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.Parameters.AddWithValue("@DBNames", dbNames);
            cmd.CommandTimeout = 600; // Backup queries can be slow

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var row = new BackupHistoryRow();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    string col   = rdr.GetName(i);
                    string val   = (rdr.IsDBNull(i) ? "" : Convert.ToString(rdr.GetValue(i), CultureInfo.InvariantCulture)) ?? "";
                    // Column names are lowercased and stripped of underscores and spaces before
                    // matching, so "Server_Name", "SERVER NAME" and "servername" all reach the
                    // same case, and several aliases map to each field.
                    string lower = col.ToLowerInvariant().Replace("_", "").Replace(" ", "");
                    switch (lower)
                    {
                        case "servername":
                        case "serveraddress":
                        case "server":
                        case "srvrname":
                        case "hostname":
                        case "instancename":
                            // For server columns the first non-empty value in column order wins,
                            // so with HostName before ServerName the HostName value is kept; every
                            // other field takes the last matching column.
                            if (string.IsNullOrEmpty(row.ServerName)) row.ServerName = val;
                            break;
                        case "jobid":           row.JobID           = val; break;
                        case "dbname":
                        case "databasename":    row.DatabaseName    = val; break;
                        case "dbtotalsizegb":
                        case "sizegb":
                        case "dbtotalsize":     row.DbTotalSizeGB   = val; break;
                        case "checkeddate":
                        case "lastcheckeddate": row.LastCheckedDate = val; break;
                        case "lastfull":
                        case "lastfullbackup":  row.LastFullBackup  = val; break;
                        case "lastdiff":
                        case "lastdiffbackup":  row.LastDiffBackup  = val; break;
                        case "lastlogbackup":
                        case "lasttran":
                        case "lasttranbackup":  row.LastTranBackup  = val; break;
                        case "fulldays":        row.FullDays        = val; break;
                        case "diffdays":        row.DiffDays        = val; break;
                        case "recoverymodel":
                        case "recoverymodeldesc": row.RecoveryModel = val; break;
                    }
                }
                rows.Add(row);
            }

            // ── ENRICHMENT: If any ServerName is missing, resolve it from JobMaster ──
            if (rows.Any(r => string.IsNullOrWhiteSpace(r.ServerName)))
            {
                // A failure here is logged as a warning and the rows come back with blank names
                // rather than being discarded by the outer catch; GetBackupServerListAsync handles
                // its own errors by returning an empty list, which leaves the map empty.
                try 
                {
                    var servers = await GetBackupServerListAsync(userId);
                    var jobMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var sx in servers)
                    {
                        // All-servers placeholder entries are skipped by a case-insensitive
                        // substring test on both fields, so only concrete job-to-address pairs
                        // enter the map; a repeated job id keeps the last address seen.
                        if (!string.IsNullOrWhiteSpace(sx.JobID) && !sx.JobID.Contains("ALL_SERVER", StringComparison.OrdinalIgnoreCase) && !sx.ServerAddress.Contains("ALL SERVER", StringComparison.OrdinalIgnoreCase))
                        {
                            jobMap[sx.JobID] = sx.ServerAddress;
                        }
                    }

                    // With exactly one real server, every still-unnamed row can fall back to it;
                    // with none or several, no guess is made.
                    string singleServer = jobMap.Count == 1 ? jobMap.Values.First() : "";

                    foreach (var r in rows)
                    {
                        if (string.IsNullOrWhiteSpace(r.ServerName))
                        {
                            // Fallbacks are tried in order: the row's own JobID, then the
                            // requested jobId, which after normalization may be the all-servers
                            // token and so not in the map, then the single server; a row matching
                            // none keeps a blank name.
                            if (!string.IsNullOrWhiteSpace(r.JobID) && jobMap.TryGetValue(r.JobID, out var mappedServer))
                                r.ServerName = mappedServer;
                            else if (!string.IsNullOrWhiteSpace(jobId) && jobMap.TryGetValue(jobId, out var reqServer))
                                r.ServerName = reqServer;
                            else if (!string.IsNullOrEmpty(singleServer))
                                r.ServerName = singleServer;
                        }
                    }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not enrich missing server names for backup history."); }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching backup history."); }
        
        return rows;
    }

    public async Task<List<BackupLocationDetailRow>> GetBackupLocationDetailsAsync(
        string? jobId, string databaseName, string backupType = "ALL")
    {
        var rows = new List<BackupLocationDetailRow>();

        if (string.IsNullOrWhiteSpace(backupType)) backupType = "ALL";
        // A blank database name returns an empty list without opening a connection, and a blank
        // backupType becomes "ALL".
        if (string.IsNullOrWhiteSpace(databaseName)) return rows;

        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Guid.Empty marks an unresolved job and stops the query below.
            Guid resolvedJobId = Guid.Empty;
            
            // 1. If standard jobId is provided as GUID
            if (Guid.TryParse(jobId, out var parsedId))
            {
                // A parsed job id is used directly, without the table lookup.
                resolvedJobId = parsedId;
            }
            else
            {
                // 2. Lookup JobID from DB_Backup_Set_Location_Duration using the DatabaseName
                var lookupSql = @"SELECT TOP 1 JobID FROM DB_Backup_Set_Location_Duration WITH(NOLOCK) 
                      WHERE DatabaseName = @db OR DatabaseName = '[' + @clean + ']' OR DatabaseName = @clean";
                        
                await using var lkCmd = new SqlCommand(lookupSql, cn);
                // Only leading and trailing brackets are trimmed, so "[Sales]" and "Sales" both
                // match rows stored either way through the three alternatives in the WHERE clause.
                string cleanDb = databaseName.Trim('[', ']');
                lkCmd.Parameters.AddWithValue("@db", databaseName);
                lkCmd.Parameters.AddWithValue("@clean", cleanDb);

                var lookupObj = await lkCmd.ExecuteScalarAsync();
                // A job id is taken only when a row came back, its value is not DBNull and its
                // text parses as a GUID; otherwise the id stays empty.
                if (lookupObj != null && lookupObj != DBNull.Value && Guid.TryParse(lookupObj.ToString(), out var resolvedGuid))
                {
                    resolvedJobId = resolvedGuid;
                }
            }

            // An unresolved job is logged as a warning and yields an empty list without calling
            // the procedure.
            if (resolvedJobId == Guid.Empty)
            {
                _logger.LogWarning("Could not resolve valid JobID for backup location details query. jobId={JobId}, db={Db}", jobId, databaseName);
                return rows;
            }

            await using var cmd = new SqlCommand(
                "usp_get_DB_Backup_Set_Location_Duration", cn)
            {
                CommandType    = CommandType.StoredProcedure,
                CommandTimeout = 120
            };
            cmd.Parameters.Add("@jobID",        SqlDbType.UniqueIdentifier).Value = resolvedJobId;
            cmd.Parameters.Add("@BackupType",   SqlDbType.NVarChar, 200).Value    = backupType;
            cmd.Parameters.Add("@DatabaseName", SqlDbType.NVarChar, 100).Value    = databaseName;

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var row = new BackupLocationDetailRow();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    // Here only underscores are removed after lowercasing, not spaces, so a column
                    // named "Server Name" would not match.
                    string name  = rdr.GetName(i).ToLowerInvariant().Replace("_", "");
                    // Database nulls become empty strings and other values use invariant-culture
                    // formatting.
                    string val   = (rdr.IsDBNull(i) ? "" : Convert.ToString(rdr.GetValue(i), CultureInfo.InvariantCulture)) ?? "";
                    switch (name)
                    {
                        case "servername":        row.ServerName        = val; break;
                        case "databasename":
                        case "dbname":            row.DatabaseName      = val; break;
                        case "backupsizegb":      row.BackupSizeGB      = val; break;
                        case "compressedsizegb":  row.CompressedSizeGB  = val; break;
                        case "backupstartdate":   row.BackupStartDate   = val; break;
                        case "backupfinishdate":  row.BackupFinishDate  = val; break;
                        case "duration":          row.Duration          = val; break;
                        case "backupdevicename":  row.BackupDeviceName  = val; break;
                        case "backuptype":        row.BackupType        = val; break;
                    }
                }
                rows.Add(row);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching backup location & duration details for {Db} (JobID: {JobId})", databaseName, jobId); }

        return rows;
    }

    public async Task<List<ServerDropdownItem>> GetStorageServerListAsync(string userId)
    {
        var items = new List<ServerDropdownItem>();
        try
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // The query keeps jobs of type 8 that are not deleted, have a data-pull schedule and
            // appear in the user-access function, labelling each as "address | job name" with a
            // missing job name giving "address | ". DISTINCT applies to the job id and label pair,
            // so multiple alert or schedule rows for one job collapse to one item.
            var vSql = @"select distinct J.[JobID],
                A.[ServerAddress]+' | '+isnull(J.[JobName],'') ServerAddress
                from [AlertMe] A with(nolock)
                inner join [JobMaster] J with(nolock) on A.JobID = J.JobID
                inner join [ScheduleDetailMaster] S with(nolock) on A.JobID = S.JobID
                where J.[JobType] = 8 and J.IsDeleted = 0 and S.IsDataPullType = 1 and 1=1
                and A.JobID in (select jobid from udf_get_users_access_to_server(@UserID))";

            await using var cmd = new SqlCommand(vSql, cn);
            // The user id is passed as a string parameter to the access function.
            cmd.Parameters.AddWithValue("@UserID", userId);
            cmd.CommandTimeout = 120;

            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                items.Add(new ServerDropdownItem
                {
                    JobID         = S(rdr, "JobID"),
                    ServerAddress = S(rdr, "ServerAddress")
                });
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error fetching storage server list."); }
        return items;
    }
}
