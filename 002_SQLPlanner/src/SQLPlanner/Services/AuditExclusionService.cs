/*
 * Maintains audit exclusion rules: listing, saving, previewing and deleting go through stored
 * procedures, while toggling and single-rule lookup run inline parameterized SQL on the
 * Aud_Exclusion_Rule table. Each public method opens and disposes its own connection, so calls are
 * independent and share no state beyond the connection string. Rows from both read paths go
 * through Map, so the list procedure and the table must expose the same column names. Optional
 * match fields are normalized by NV before being sent, and preview sends only those match fields
 * and returns a count.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Exclusion rule maintenance: list, read, save, preview, toggle and delete.
    /// </summary>
    public class AuditExclusionService : IAuditExclusionService
    {
        private readonly string _cs;

        public AuditExclusionService(IConfiguration configuration)
        {
            // The missing-connection-string error is raised while the service is being
            // constructed.
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        /// <summary>
        /// Blank or whitespace-only text is sent as SQL NULL, and other text is trimmed; for
        /// example "  dbo " becomes "dbo" and "   " becomes DBNull.
        /// </summary>
        private static object NV(string? s) => string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s.Trim();

        public async Task<List<AuditExclusionRuleRow>> GetRulesAsync()
        {
            var rows = new List<AuditExclusionRuleRow>();
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Exclusion_List", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add(Map(r));
            return rows;
        }

        /// <summary>
        /// Shared by GetRulesAsync and GetRuleAsync; the match fields, Notes and CreatedBy use "as
        /// string", which turns SQL NULL into null, while ModifiedDate gets an explicit DBNull
        /// check.
        /// </summary>
        private static AuditExclusionRuleRow Map(SqlDataReader r) => new()
        {
            RuleID = Convert.ToInt64(r["RuleID"]),
            RuleName = r["RuleName"].ToString() ?? "",
            RuleType = r["RuleType"].ToString() ?? "FILTER",
            Mode = r["Mode"].ToString() ?? "HIDE",
            Enabled = Convert.ToBoolean(r["Enabled"]),
            MatchServer    = r["MatchServer"]    as string,
            MatchDatabase  = r["MatchDatabase"]  as string,
            MatchSchema    = r["MatchSchema"]    as string,
            MatchTable     = r["MatchTable"]     as string,
            MatchOperation = r["MatchOperation"] as string,
            MatchLogin     = r["MatchLogin"]     as string,
            MatchApp       = r["MatchApp"]       as string,
            MatchClientIP  = r["MatchClientIP"]  as string,
            Notes          = r["Notes"]          as string,
            CreatedBy      = r["CreatedBy"]      as string,
            CreatedDate    = Convert.ToDateTime(r["CreatedDate"]),
            ModifiedDate   = r["ModifiedDate"] is DBNull ? null : Convert.ToDateTime(r["ModifiedDate"])
        };

        private static void FillSaveParams(SqlCommand cmd, AuditExclusionSaveRequest req)
        {
            // An empty or blank name is replaced by "Unnamed rule"; RuleType, Mode and Enabled are
            // passed through exactly as received, with no trimming or NV conversion.
            cmd.Parameters.AddWithValue("@RuleName", string.IsNullOrWhiteSpace(req.RuleName) ? "Unnamed rule" : req.RuleName.Trim());
            cmd.Parameters.AddWithValue("@RuleType", req.RuleType);
            cmd.Parameters.AddWithValue("@Mode",     req.Mode);
            cmd.Parameters.AddWithValue("@Enabled",  req.Enabled);
            cmd.Parameters.AddWithValue("@MatchServer",    NV(req.MatchServer));
            cmd.Parameters.AddWithValue("@MatchDatabase",  NV(req.MatchDatabase));
            cmd.Parameters.AddWithValue("@MatchSchema",    NV(req.MatchSchema));
            cmd.Parameters.AddWithValue("@MatchTable",     NV(req.MatchTable));
            cmd.Parameters.AddWithValue("@MatchOperation", NV(req.MatchOperation));
            cmd.Parameters.AddWithValue("@MatchLogin",     NV(req.MatchLogin));
            cmd.Parameters.AddWithValue("@MatchApp",       NV(req.MatchApp));
            cmd.Parameters.AddWithValue("@MatchClientIP",  NV(req.MatchClientIP));
            cmd.Parameters.AddWithValue("@Notes",          NV(req.Notes));
        }

        /// <summary>
        /// request.RuleID is sent alongside the rule fields, and how an ID is treated is decided
        /// inside the procedure; createdBy comes from the caller rather than from the request.
        /// </summary>
        public async Task SaveRuleAsync(AuditExclusionSaveRequest request, string createdBy)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Exclusion_Save", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@RuleID", request.RuleID);
            FillSaveParams(cmd, request);
            cmd.Parameters.AddWithValue("@CreatedBy", createdBy);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Only the eight match fields are sent, so name, type, mode, enabled state and notes have
        /// no effect on the preview.
        /// </summary>
        public async Task<long> PreviewAsync(AuditExclusionSaveRequest request)
        {
            await using var cn = new SqlConnection(_cs);
            // The timeout is raised to 300 seconds, ten times the default of 30 seconds for
            // SqlCommand.
            await using var cmd = new SqlCommand("usp_Aud_Exclusion_Preview", cn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 300
            };
            cmd.Parameters.AddWithValue("@MatchServer",    NV(request.MatchServer));
            cmd.Parameters.AddWithValue("@MatchDatabase",  NV(request.MatchDatabase));
            cmd.Parameters.AddWithValue("@MatchSchema",    NV(request.MatchSchema));
            cmd.Parameters.AddWithValue("@MatchTable",     NV(request.MatchTable));
            cmd.Parameters.AddWithValue("@MatchOperation", NV(request.MatchOperation));
            cmd.Parameters.AddWithValue("@MatchLogin",     NV(request.MatchLogin));
            cmd.Parameters.AddWithValue("@MatchApp",       NV(request.MatchApp));
            cmd.Parameters.AddWithValue("@MatchClientIP",  NV(request.MatchClientIP));
            await cn.OpenAsync();
            var v = await cmd.ExecuteScalarAsync();
            // A missing first column or a SQL NULL result is reported as a count of 0.
            return v is null or DBNull ? 0 : Convert.ToInt64(v);
        }

        public async Task DeleteRuleAsync(long ruleId)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Exclusion_Delete", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@RuleID", ruleId);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Flips Enabled directly: a value of 1 becomes 0, and any other value, including NULL,
        /// becomes 1; ModifiedDate is stamped with the database server's clock.
        /// </summary>
        public async Task ToggleRuleAsync(long ruleId)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(
                "UPDATE Aud_Exclusion_Rule SET Enabled = CASE WHEN Enabled=1 THEN 0 ELSE 1 END, ModifiedDate=GETDATE() WHERE RuleID=@id", cn);
            cmd.Parameters.AddWithValue("@id", ruleId);
            await cn.OpenAsync();
            // An ID that matches no row updates nothing, and no error is raised here.
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<AuditExclusionRuleRow?> GetRuleAsync(long ruleId)
        {
            await using var cn = new SqlConnection(_cs);
            // SELECT * must return every column that Map reads by name, or the mapping fails.
            await using var cmd = new SqlCommand("SELECT * FROM Aud_Exclusion_Rule WHERE RuleID=@id", cn);
            cmd.Parameters.AddWithValue("@id", ruleId);
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            // Returns null when no rule has the given ID.
            return await r.ReadAsync() ? Map(r) : null;
        }
    }
}
