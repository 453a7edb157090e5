/*
 * Backs a compliance-scope wizard through one stored procedure per call: listing regulations,
 * scanning for tables suggested under a regulation, adding tables to the scope, listing scope
 * entries and deleting them by ID. Each method opens and disposes its own connection, so the
 * connection string is the only shared state. Suggestion rows carry the same regulation, database,
 * schema and table fields that an add-scope request takes. Scope entries are identified by the
 * ScopeID that GetScopeAsync returns and DeleteScopeAsync expects.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public class AuditComplianceWizardService : IAuditComplianceWizardService
    {
        private readonly string _cs;

        public AuditComplianceWizardService(IConfiguration configuration)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        public async Task<List<string>> GetRegulationsAsync()
        {
            var list = new List<string>();
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Compliance_Regulations", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(r["Regulation"].ToString() ?? "");
            return list;
        }

        public async Task<List<AuditComplianceSuggestRow>> ScanSuggestAsync(string regulation)
        {
            var rows = new List<AuditComplianceSuggestRow>();
            await using var cn = new SqlConnection(_cs);
            // The scan gets 300 seconds instead of the default 30-second command timeout.
            await using var cmd = new SqlCommand("usp_Aud_Compliance_ScanSuggest", cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 300 };
            // The regulation is passed unchanged, with no trimming or defaulting.
            cmd.Parameters.AddWithValue("@Regulation", regulation);
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                rows.Add(new AuditComplianceSuggestRow
                {
                    DatabaseName = r["DatabaseName"].ToString() ?? "",
                    SchemaName   = r["SchemaName"] as string,
                    TableName    = r["TableName"].ToString() ?? "",
                    Regulation   = r["Regulation"].ToString() ?? "",
                    MatchedBy    = r["MatchedBy"] as string
                });
            }
            return rows;
        }

        public async Task AddScopeAsync(AuditComplianceAddScopeRequest request)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Compliance_AddScope", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@Regulation", request.Regulation);
            cmd.Parameters.AddWithValue("@DatabaseName", request.DatabaseName);
            // Optional SchemaName and Notes are mapped to DBNull.Value, because a parameter whose
            // value is C# null is not sent as SQL NULL.
            cmd.Parameters.AddWithValue("@SchemaName", (object?)request.SchemaName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@TableName", request.TableName);
            cmd.Parameters.AddWithValue("@Notes", (object?)request.Notes ?? DBNull.Value);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<AuditComplianceScopeRow>> GetScopeAsync()
        {
            var rows = new List<AuditComplianceScopeRow>();
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Compliance_ScopeList", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                rows.Add(new AuditComplianceScopeRow
                {
                    ScopeID      = Convert.ToInt64(r["ScopeID"]),
                    Regulation   = r["Regulation"].ToString() ?? "",
                    DatabaseName = r["DatabaseName"].ToString() ?? "",
                    SchemaName   = r["SchemaName"] as string,
                    TableName    = r["TableName"].ToString() ?? "",
                    Notes        = r["Notes"] as string,
                    CreatedDate  = Convert.ToDateTime(r["CreatedDate"])
                });
            }
            return rows;
        }

        public async Task DeleteScopeAsync(long scopeId)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Compliance_ScopeDelete", cn) { CommandType = CommandType.StoredProcedure };
            // Returns nothing, so whether a row was actually removed is not reported back to the
            // caller.
            cmd.Parameters.AddWithValue("@ScopeID", scopeId);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
