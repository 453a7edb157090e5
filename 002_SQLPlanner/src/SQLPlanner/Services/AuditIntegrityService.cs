/*
 * Reports on audit row sealing in two ways: it counts rows in dbo.Aud_CDC_DML_Data with and
 * without a RowHash, and it calls the chain verification procedure over an optional ID range. The
 * count logs any error and stores it in the returned model, while verification lets exceptions
 * reach the caller.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Tamper-evidence reporting:
///   - GetSealStatusAsync counts sealed (RowHash set) and unsealed audit rows.
///   - VerifyChainAsync invokes the usp_Aud_Verify_Chain stored procedure.
/// </summary>
public class AuditIntegrityService : IAuditIntegrityService
{
    private readonly string _cs;
    private readonly ILogger<AuditIntegrityService> _logger;

    public AuditIntegrityService(IConfiguration configuration, ILogger<AuditIntegrityService> logger)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _logger = logger;
    }

    public async Task<AuditIntegrityViewModel> GetSealStatusAsync()
    {
        var model = new AuditIntegrityViewModel();
        try
        {
            await using var cn = new SqlConnection(_cs);
            // NOLOCK reads uncommitted data, so the counts are a snapshot that may include rows
            // still being written.
            await using var cmd = new SqlCommand(
                "SELECT Sealed = SUM(CASE WHEN RowHash IS NOT NULL THEN 1 ELSE 0 END), " +
                "Unsealed = SUM(CASE WHEN RowHash IS NULL THEN 1 ELSE 0 END), " +
                "Total = COUNT(*) " +
                "FROM dbo.Aud_CDC_DML_Data WITH(NOLOCK)", cn);
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // On an empty table SUM yields NULL while COUNT(*) yields 0, which is why only
                // Sealed and Unsealed are checked for DBNull.
                model.Sealed = r["Sealed"] is DBNull ? 0 : Convert.ToInt64(r["Sealed"]);
                model.Unsealed = r["Unsealed"] is DBNull ? 0 : Convert.ToInt64(r["Unsealed"]);
                model.Total = Convert.ToInt64(r["Total"]);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading audit seal status.");
            // The model is returned either way, with StatusError holding the message.
            model.StatusError = ex.Message;
        }
        return model;
    }

    public async Task<AuditVerifyChainResult> VerifyChainAsync(long? fromId, long? toId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("usp_Aud_Verify_Chain", cn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 3600
        };
        // A missing bound is left off the call rather than sent as NULL.
        if (fromId.HasValue) cmd.Parameters.AddWithValue("@FromID", fromId.Value);
        if (toId.HasValue) cmd.Parameters.AddWithValue("@ToID", toId.Value);

        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        var result = new AuditVerifyChainResult();
        // If the procedure returns no row, the new result is returned with its initial values.
        if (await r.ReadAsync())
        {
            result.Status = r["Status"].ToString() ?? "";
            // Ok is true for any status text starting with "OK".
            result.Ok = result.Status.StartsWith("OK");
            result.RowsChecked = Convert.ToInt64(r["RowsChecked"]);
            result.FirstBadRowID = r["FirstBadRowID"] is DBNull ? null : Convert.ToInt64(r["FirstBadRowID"]);
            result.VerifiedFrom = Convert.ToInt64(r["VerifiedFrom"]);
            result.VerifiedTo = Convert.ToInt64(r["VerifiedTo"]);
            result.VerifiedAt = Convert.ToDateTime(r["VerifiedAt"]);
        }
        return result;
    }
}
