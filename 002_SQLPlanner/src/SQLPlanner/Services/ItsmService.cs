/*
 * Bridges a SQL Server database and a ServiceNow client: it reads alert-derived ticket rows from
 * views and tables, creates or refreshes incidents through ServiceNowClient, and writes the
 * returned sys_id, number and state back to ITSM_Ticket_Created_History. Every public method that
 * reaches the database opens its own SqlConnection from the configured connection string. Methods
 * that talk to ServiceNow first load the instance URL, user and password from
 * ApplicationConfiguration on that same open connection, decrypting the password with the
 * configured key. Alert rules and ServiceNow settings are read by plain queries and saved inside a
 * transaction. The Safe* helpers turn null, missing or unconvertible columns into "", 0 or null.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public class ItsmService : IItsmService
{
    private readonly string _connectionString;
    /// <summary>
    /// Key handed to CryptoEngine for the stored ServiceNow password: used to decrypt it on every
    /// read and to encrypt it on save, so both sides must use the same configured value.
    /// </summary>
    private readonly string _cryptoKey;
    private readonly ILogger<ItsmService> _logger;

    public ItsmService(IConfiguration configuration, ILogger<ItsmService> logger)
    {
        // Both required settings are checked here, so a missing value fails when the service is
        // constructed rather than at the first query.
        _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
        _logger = logger;
    }

    public async Task DetectNewTicketsAsync()
    {
        // Runs the detection stored procedure with a 300-second timeout. Any exception is logged
        // as a warning and not rethrown, so BulkRefreshAsync carries on with its status refresh
        // even when detection fails.
        try
        {
            await using var cn = new SqlConnection(_connectionString);
            await using var cmd = new SqlCommand("usp_detect_frm_all_server_create_ITSM_New_tkt", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DetectNewTicketsAsync failed.");
        }
    }

    public async Task EnsureStatusMasterPopulatedAsync()
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();

        // Check if table is empty
        await using var countCmd = new SqlCommand("SELECT COUNT(*) FROM ITSM_Status_Master", cn);
        var count = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // Seeding happens only when the table is empty. If ServiceNow is not configured or returns
        // no definitions, nothing is inserted, and the next call tries again.
        if (count <= 0)
        {
            var config = await GetServiceNowConfigAsync(cn);
            if (config.IsConfigured)
            {
                using var snClient = new ServiceNowClient(config);
                var definitions = await snClient.GetIncidentStateDefinitionsAsync();

                if (definitions.Any())
                {
                    foreach (var def in definitions)
                    {
                        await using var insCmd = new SqlCommand(
                            "INSERT INTO ITSM_Status_Master (Ticket_Status_ID, _Description, CreatedDate) VALUES (@Id, @Desc, GETDATE())", cn);
                        // Each definition becomes one row: its Value is the status ID, and a null
                        // Label is stored as DBNull.
                        insCmd.Parameters.AddWithValue("@Id", def.Value);
                        insCmd.Parameters.AddWithValue("@Desc", (object?)def.Label ?? DBNull.Value);
                        await insCmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }
    }

    public async Task<List<SelectListItem>> GetTicketStatusFilterOptionsAsync()
    {
        // The first option has an empty value, so choosing it posts a blank filter, which
        // GetTicketsAsync treats as no filter at all.
        var list = new List<SelectListItem> { new("-- All Status --", "") };

        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand("SELECT _Description FROM vw_get_all_SNOW_Status_master_record ORDER BY Ticket_Status_ID", cn);
        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var desc = SafeGetString(reader, "_Description");
            // Text and value are both the description, so the posted filter is the description
            // itself, which GetTicketsAsync compares against Ticket_Status.
            list.Add(new SelectListItem(desc, desc));
        }
        return list;
    }

    public async Task<List<ItsmTicketRow>> GetTicketsAsync(string? statusFilter)
    {
        var rows = new List<ItsmTicketRow>();

        await using var cn = new SqlConnection(_connectionString);

        // "WHERE 1 = 1" lets the optional condition be appended with a leading AND. A null or
        // whitespace filter adds nothing and returns every row, newest first; any other value adds
        // the clause, and the value is bound as a parameter rather than concatenated.
        var sql = @"
            SELECT 
                ID,
                ServerName,
                Alert_Category_Name,
                Last_Tkt_Create_DateTime,
                Email_Msg,
                Ticket_Status,
                Ticket_ITSM_SysID,
                Ticket_Last_UpdatedOn,
                ServerType_SQL_Win,
                [IncidentID]
            FROM vw_get_ITSM_Tkt_Details_ForUI
            WHERE 1 = 1 "
            + (string.IsNullOrWhiteSpace(statusFilter) ? "" : " AND Ticket_Status = @Ticket_Status ")
            + " ORDER BY Last_Tkt_Create_DateTime DESC";

        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 300 };
        // Uses the same test as the SQL text above; both must change together, or the query refers
        // to @Ticket_Status without supplying it.
        if (!string.IsNullOrWhiteSpace(statusFilter))
            cmd.Parameters.AddWithValue("@Ticket_Status", statusFilter);

        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Null or missing columns arrive as "", 0 or null through the Safe* helpers, so a row
            // is never skipped for bad data.
            rows.Add(new ItsmTicketRow
            {
                Id = SafeGetInt(reader, "ID"),
                ServerName = SafeGetString(reader, "ServerName"),
                AlertCategoryName = SafeGetString(reader, "Alert_Category_Name"),
                LastTktCreateDateTime = SafeGetDateTime(reader, "Last_Tkt_Create_DateTime"),
                EmailMsg = SafeGetString(reader, "Email_Msg"),
                TicketStatus = SafeGetString(reader, "Ticket_Status"),
                TicketItsmSysId = SafeGetString(reader, "Ticket_ITSM_SysID"),
                IncidentId = SafeGetString(reader, "IncidentID"),
                TicketLastUpdatedOn = SafeGetDateTime(reader, "Ticket_Last_UpdatedOn"),
                ServerTypeSqlWin = SafeGetString(reader, "ServerType_SQL_Win")
            });
        }

        return rows;
    }

    public async Task<string> CreateTicketAsync(int id)
    {
        // Reads the history row, creates a ServiceNow incident from it, then writes the new
        // identifiers back. All failures that are not exceptions come back as strings starting
        // with "ERROR:" rather than being thrown.
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();

        string? serverName = null, alertCategory = null, emailMsg = null;
        await using (var cmd = new SqlCommand("SELECT TOP 1 ServerName, Alert_Category_Name, Email_Msg FROM ITSM_Ticket_Created_History WHERE ID = @ID", cn))
        {
            cmd.Parameters.AddWithValue("@ID", id);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                serverName = SafeGetString(reader, "ServerName");
                alertCategory = SafeGetString(reader, "Alert_Category_Name");
                emailMsg = SafeGetString(reader, "Email_Msg");
            }
        }

        // serverName stays null only when no row was read, because SafeGetString turns a NULL
        // ServerName into "". A row that exists but has a NULL server name still goes on to create
        // an incident.
        if (serverName is null)
            return $"ERROR: Row not found for ID={id}";

        var config = await GetServiceNowConfigAsync(cn);
        using var snClient = new ServiceNowClient(config);
        // The short description joins category and server; for example, category "Disk" and server
        // "SQL01" give "Disk - SQL01".
        var incidentShortDescription = $"{alertCategory} - {serverName}";
        var sysId = await snClient.CreateIncidentAsync(incidentShortDescription, emailMsg ?? "", "2");
        // Returning here comes before any UPDATE, so the history row keeps its earlier sys_id and
        // status.
        if (string.IsNullOrWhiteSpace(sysId))
            return "ERROR: ServiceNow did not return a sys_id.";

        // Fetch the human-readable Ticket Number and State using the newly acquired sys_id
        var status = await snClient.GetIncidentStatusAsync(sysId);

        // Stores the sys_id, state and human-readable number together. A null State or Number is
        // written as DBNull, and Ticket_Last_UpdatedOn is set by the server clock.
        await using var updCmd = new SqlCommand(
            "UPDATE ITSM_Ticket_Created_History SET Ticket_ITSM_SysID = @SysId, Ticket_Status = @Status, Ticket_Last_UpdatedOn = GETDATE(), IncidentID = @statusNumber WHERE ID = @ID", cn);
        updCmd.Parameters.AddWithValue("@SysId", sysId);
        updCmd.Parameters.AddWithValue("@Status", (object?)status.State ?? DBNull.Value);
        updCmd.Parameters.AddWithValue("@ID", id);
        updCmd.Parameters.AddWithValue("@statusNumber", (object?)status.Number ?? DBNull.Value);
        await updCmd.ExecuteNonQueryAsync();

        return $"ServiceNow ticket created. Number: {status.Number}, State: {status.State}";
    }

    public async Task DeleteTicketAsync(int id)
    {
        await using var cn = new SqlConnection(_connectionString);
        // Deletes by ID only; an ID with no matching row simply affects zero rows and raises no
        // error.
        await using var cmd = new SqlCommand("DELETE FROM ITSM_Ticket_Created_History WHERE ID = @ID", cn);
        cmd.Parameters.AddWithValue("@ID", id);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<string> BulkRefreshAsync()
    {
        // Detection runs first, on its own connection, so tickets it creates are already in the
        // view read below.
        await DetectNewTicketsAsync();

        var rowsToUpdate = new List<(int Id, string SysId)>();
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();

        // The using block closes this reader before GetServiceNowConfigAsync runs a second command
        // on the same connection.
        await using (var cmd = new SqlCommand("SELECT ID, Ticket_ITSM_SysID FROM vw_get_ITSM_tkt_list_with_Status", cn))
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                rowsToUpdate.Add((SafeGetInt(reader, "ID"), SafeGetString(reader, "Ticket_ITSM_SysID")));
        }

        // Returns before loading ServiceNow settings or creating a client when there is nothing to
        // refresh.
        if (rowsToUpdate.Count == 0)
            return "No tickets found for bulk status refresh.";

        var config = await GetServiceNowConfigAsync(cn);
        using var snClient = new ServiceNowClient(config);

        // Fetch full status info (Number + State) for each known SysID from ServiceNow
        var knownSysIds = rowsToUpdate.Where(r => !string.IsNullOrWhiteSpace(r.SysId)).Select(r => r.SysId).ToList();
        // Blank sys_ids are left out of the request. SafeGetString never returns null, so the
        // TryGetValue lookup below always receives a non-null key.
        var statusDict = await snClient.GetBulkIncidentStatusAsync(knownSysIds);

        foreach (var row in rowsToUpdate)
        {
            // Rows whose sys_id has no entry in the returned dictionary are left as they are.
            // Matching rows get only their state and timestamp updated, each by its own UPDATE
            // with no surrounding transaction.
            if (statusDict.TryGetValue(row.SysId, out var status))
            {
                await using var updCmd = new SqlCommand(
                    "UPDATE ITSM_Ticket_Created_History SET Ticket_Status = @Status, Ticket_Last_UpdatedOn = GETDATE() WHERE ID = @ID", cn);
                updCmd.Parameters.AddWithValue("@Status", (object?)status.State ?? DBNull.Value);
                updCmd.Parameters.AddWithValue("@ID", row.Id);
                await updCmd.ExecuteNonQueryAsync();
            }
        }

        return "ITSM Ticket status refresh completed.";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Read SNOW config from ApplicationConfiguration</summary>
    private async Task<ServiceNowConfig> GetServiceNowConfigAsync(SqlConnection cn)
    {
        // Runs on a connection the caller has already opened, and its reader must be the only one
        // open on it unless the connection string enables MultipleActiveResultSets; callers close
        // their earlier readers first. Setting names not listed are never returned, absent ones
        // leave the ServiceNowConfig defaults, and if a name appears twice the last row read wins.
        var config = new ServiceNowConfig();
        await using var cmd = new SqlCommand(
            "SELECT ParameterDetails, Val FROM ApplicationConfiguration WITH (NOLOCK) WHERE ParameterDetails IN ('SERVICE_NOW_WEB_URL', 'SERVICE_NOW_USER', 'SERVICE_NOW_PWD')", cn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var param = SafeGetString(reader, "ParameterDetails");
            var val = SafeGetString(reader, "Val");
            switch (param)
            {
                case "SERVICE_NOW_WEB_URL": config.InstanceUrl = val; break;
                case "SERVICE_NOW_USER": config.Username = val; break;
                case "SERVICE_NOW_PWD": config.Password = DecryptWithLegacyFallback(val); break;
            }
        }
        return config;
    }

    /// <summary>Attempt to decrypt with current engine; falls back to plaintext if it was stored unencrypted.</summary>
    private string DecryptWithLegacyFallback(string value)
    {
        // Null or empty input comes back unchanged without calling Decrypt. Any exception from
        // Decrypt returns the input as it was, so a value that cannot be decrypted with _cryptoKey
        // is used as the password as stored.
        if (string.IsNullOrEmpty(value)) return value;
        try
        {
            return CryptoEngine.Decrypt(value, _cryptoKey);
        }
        catch
        {
            return value; // plaintext fallback
        }
    }

    public async Task<List<ItsmAlertRuleRow>> GetAlertRulesAsync()
    {
        var rows = new List<ItsmAlertRuleRow>();
        await using var cn = new SqlConnection(_connectionString);
        // Rules are ordered by source and then category, so rows from the same source stay
        // together.
        await using var cmd = new SqlCommand("SELECT id, Is_Required, Source_SQL_Win, Alert_Category_Name, _Description FROM ITSM_AlertList_Tkt_Creation_Required ORDER BY Source_SQL_Win, Alert_Category_Name", cn);
        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows.Add(new ItsmAlertRuleRow
            {
                Id = SafeGetInt(reader, "id"),
                IsRequired = !reader.IsDBNull(reader.GetOrdinal("Is_Required")) && reader.GetBoolean(reader.GetOrdinal("Is_Required")),
                SourceSqlWin = SafeGetString(reader, "Source_SQL_Win"),
                AlertCategoryName = SafeGetString(reader, "Alert_Category_Name"),
                Description = SafeGetString(reader, "_Description")
            });
        }
        return rows;
    }

    public async Task SaveAlertRulesAsync(List<ItsmAlertRuleUpdate> updates)
    {
        // An empty list returns before any connection is opened.
        if (updates.Count == 0) return;
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();
        await using var tran = (SqlTransaction)await cn.BeginTransactionAsync();
        // One command with typed parameters is reused for every row, and only the values change
        // each time. All updates share one transaction; if any update throws, the transaction is
        // disposed without a commit and none of them are kept. An ID with no matching row updates
        // nothing and raises no error.
        await using (var cmd = new SqlCommand("UPDATE ITSM_AlertList_Tkt_Creation_Required SET Is_Required = @IsRequired WHERE id = @ID", cn, tran))
        {
            var pIsRequired = cmd.Parameters.Add("@IsRequired", SqlDbType.Bit);
            var pId         = cmd.Parameters.Add("@ID",         SqlDbType.Int);
            foreach (var row in updates)
            {
                pIsRequired.Value = row.IsRequired;
                pId.Value         = row.Id;
                await cmd.ExecuteNonQueryAsync();
            }
        }
        await tran.CommitAsync();
    }

    public async Task<ItsmServiceNowSettingsViewModel> GetServiceNowSettingsAsync()
    {
        // Values not found in ApplicationConfiguration keep whatever defaults the view model
        // starts with.
        var model = new ItsmServiceNowSettingsViewModel();
        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand(
            "SELECT ParameterDetails, Val FROM ApplicationConfiguration WHERE ParameterDetails IN ('SERVICE_NOW_USER', 'SERVICE_NOW_PWD', 'SERVICE_NOW_WEB_URL', 'SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO')", cn);
        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var param = SafeGetString(reader, "ParameterDetails");
            var val   = SafeGetString(reader, "Val");
            switch (param)
            {
                case "SERVICE_NOW_USER":  model.ServiceNowUser     = val;                       break;
                // The password is decrypted for display through the same fallback used when
                // building the ServiceNow client.
                case "SERVICE_NOW_PWD":   model.ServiceNowPassword = DecryptWithLegacyFallback(val); break;
                case "SERVICE_NOW_WEB_URL": model.ServiceNowWebUrl = val;                      break;
                case "SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO":
                    // A blank mode leaves the model's default; otherwise it is trimmed and
                    // upper-cased, so " automatic " is shown as "AUTOMATIC".
                    if (!string.IsNullOrWhiteSpace(val))
                        model.TicketCreationMode = val.Trim().ToUpperInvariant();
                    break;
            }
        }
        return model;
    }

    public async Task SaveServiceNowSettingsAsync(ItsmServiceNowSettingsSaveRequest request)
    {
        // Null inputs become "" and are trimmed, so each setting is always written as a string.
        var user     = (request.ServiceNowUser    ?? "").Trim();
        var pwd      = (request.ServiceNowPassword ?? "").Trim();
        var url      = (request.ServiceNowWebUrl  ?? "").Trim();
        // Normalize stored mode — only accept known values
        var mode     = (request.TicketCreationMode ?? "MANUAL").Trim().ToUpperInvariant();
        // Any value other than AUTOMATIC after normalizing is saved as MANUAL; for example "auto"
        // becomes "MANUAL", while " Automatic " becomes "AUTOMATIC".
        if (mode != "AUTOMATIC") mode = "MANUAL";
        // An empty password is stored as "" without encrypting, and DecryptWithLegacyFallback
        // returns "" unchanged on read.
        var encryptedPwd = string.IsNullOrEmpty(pwd) ? "" : CryptoEngine.Encrypt(pwd, _cryptoKey);
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();
        await using var tran = (SqlTransaction)await cn.BeginTransactionAsync();
        // Each setting is updated, then inserted if @@ROWCOUNT shows that no row matched.
        // @@ROWCOUNT reflects only the statement right before it, so every UPDATE/IF pair must
        // stay adjacent. All four run as one batch inside the transaction.
        await using (var cmd = new SqlCommand(@"
            UPDATE ApplicationConfiguration SET Val = @UserVal WHERE ParameterDetails = @UserParam;
            IF @@ROWCOUNT = 0 INSERT INTO ApplicationConfiguration (ParameterDetails, Val) VALUES (@UserParam, @UserVal);

            UPDATE ApplicationConfiguration SET Val = @PwdVal WHERE ParameterDetails = @PwdParam;
            IF @@ROWCOUNT = 0 INSERT INTO ApplicationConfiguration (ParameterDetails, Val) VALUES (@PwdParam, @PwdVal);

            UPDATE ApplicationConfiguration SET Val = @UrlVal WHERE ParameterDetails = @UrlParam;
            IF @@ROWCOUNT = 0 INSERT INTO ApplicationConfiguration (ParameterDetails, Val) VALUES (@UrlParam, @UrlVal);

            UPDATE ApplicationConfiguration SET Val = @ModeVal WHERE ParameterDetails = @ModeParam;
            IF @@ROWCOUNT = 0 INSERT INTO ApplicationConfiguration (ParameterDetails, Val) VALUES (@ModeParam, @ModeVal);", cn, tran))
        {
            cmd.Parameters.AddWithValue("@UserParam", "SERVICE_NOW_USER");
            cmd.Parameters.AddWithValue("@PwdParam",  "SERVICE_NOW_PWD");
            cmd.Parameters.AddWithValue("@UrlParam",  "SERVICE_NOW_WEB_URL");
            cmd.Parameters.AddWithValue("@ModeParam", "SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO");
            cmd.Parameters.AddWithValue("@UserVal",   (object?)user             ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@PwdVal",    (object?)encryptedPwd     ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@UrlVal",    (object?)url              ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ModeVal",   (object?)mode             ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        await tran.CommitAsync();
    }

    // ── Safe reader helpers ───────────────────────────────────────────────────

    private static string SafeGetString(SqlDataReader reader, string columnName)
    {
        // GetOrdinal throws for an unknown column name, and that exception, like any conversion
        // error, yields "" instead of propagating.
        try { var ord = reader.GetOrdinal(columnName); return reader.IsDBNull(ord) ? "" : Convert.ToString(reader.GetValue(ord)) ?? ""; }
        catch { return ""; }
    }

    private static int SafeGetInt(SqlDataReader reader, string columnName)
    {
        // NULL, a missing column, or a value that Convert.ToInt32 cannot convert (for example one
        // beyond the int range) all yield 0.
        try { var ord = reader.GetOrdinal(columnName); return reader.IsDBNull(ord) ? 0 : Convert.ToInt32(reader.GetValue(ord)); }
        catch { return 0; }
    }

    private static DateTime? SafeGetDateTime(SqlDataReader reader, string columnName)
    {
        // NULL, a missing column, or a value that Convert.ToDateTime cannot parse all yield null,
        // which callers keep as a nullable date.
        try { var ord = reader.GetOrdinal(columnName); return reader.IsDBNull(ord) ? null : Convert.ToDateTime(reader.GetValue(ord)); }
        catch { return null; }
    }
}
