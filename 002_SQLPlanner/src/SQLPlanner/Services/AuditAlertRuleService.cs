/*
 * Manages audit alert rules in the SQLPlanner_Compact_DB database and runs their evaluation. Every
 * method opens its own SqlConnection for a single command and disposes it at the end of the
 * method, so no connection or transaction is shared between calls. Most calls go to stored
 * procedures. Toggling a rule and fetching one rule use inline parameterized SQL against
 * Aud_Alert_Rule. GetRulesAsync and GetRuleAsync both turn each row into an AuditAlertRuleRow
 * through the same Map method, so the listing procedure and the table must expose the columns Map
 * reads.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Rule CRUD + evaluation driver for the audit alerts. Reads Aud_Alert_Rule and
    /// dispatches matching via usp_Aud_Alert_Evaluate.
    /// </summary>
    public class AuditAlertRuleService : IAuditAlertRuleService
    {
        /// <summary>
        /// The connection string is read once in the constructor. If it is missing, the service
        /// cannot be constructed at all, rather than failing on its first query.
        /// </summary>
        private readonly string _cs;

        public AuditAlertRuleService(IConfiguration configuration)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        /// <summary>
        /// Blank or whitespace-only text is sent to the database as NULL, and anything else is
        /// trimmed. For example, "  sa " is sent as "sa" and "   " is sent as NULL.
        /// </summary>
        private static object NV(string? s)
            => string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s.Trim();

        public async Task<List<AuditAlertRuleRow>> GetRulesAsync()
        {
            var rows = new List<AuditAlertRuleRow>();
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("usp_Aud_Alert_List", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) rows.Add(Map(r));
            return rows;
        }

        /// <summary>
        /// Optional match columns are read with "as string", so a database NULL becomes null.
        /// MatchSucceeded is read three ways: NULL becomes null, and any other value is converted
        /// to true or false.
        /// </summary>
        private static AuditAlertRuleRow Map(SqlDataReader r) => new()
        {
            AlertRuleID = Convert.ToInt64(r["AlertRuleID"]),
            RuleName = r["RuleName"].ToString() ?? "",
            Enabled = Convert.ToBoolean(r["Enabled"]),
            Severity = r["Severity"].ToString() ?? "Warning",
            MatchSource = r["MatchSource"].ToString() ?? "AUDIT",
            MatchActionId = r["MatchActionId"] as string,
            MatchStatementLike = r["MatchStatementLike"] as string,
            MatchObject = r["MatchObject"] as string,
            MatchDatabase = r["MatchDatabase"] as string,
            MatchLogin = r["MatchLogin"] as string,
            MatchSucceeded = r["MatchSucceeded"] is DBNull ? (bool?)null : Convert.ToBoolean(r["MatchSucceeded"]),
            NotifyEmail = r["NotifyEmail"] as string,
            Notes = r["Notes"] as string,
            CreatedDate = Convert.ToDateTime(r["CreatedDate"])
        };

        /// <summary>
        /// Reads fired alerts from usp_Aud_Alert_RecentFired in the order the procedure returns
        /// them. Nullable text columns become null in the same way as in Map.
        /// </summary>
        public async Task<List<AuditAlertFiredRow>> GetRecentFiredAsync()
        {
            var rows = new List<AuditAlertFiredRow>();
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("usp_Aud_Alert_RecentFired", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                rows.Add(new()
                {
                    FiredDate = Convert.ToDateTime(r["FiredDate"]),
                    Severity = r["Severity"].ToString() ?? "",
                    RuleName = r["RuleName"].ToString() ?? "",
                    ServerInstance = r["ServerInstance"] as string,
                    DatabaseName = r["DatabaseName"] as string,
                    LoginName = r["LoginName"] as string,
                    ActionId = r["ActionId"] as string,
                    Notified = Convert.ToBoolean(r["Notified"])
                });
            }
            return rows;
        }

        public async Task SaveRuleAsync(AuditAlertRuleSaveRequest request)
        {
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("usp_Aud_Alert_Save", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@AlertRuleID", request.AlertRuleID);
            // A blank rule name is saved as "Unnamed rule" rather than as an empty or NULL name.
            cmd.Parameters.AddWithValue("@RuleName", string.IsNullOrWhiteSpace(request.RuleName) ? "Unnamed rule" : request.RuleName.Trim());
            cmd.Parameters.AddWithValue("@Enabled", request.Enabled);
            // Severity and MatchSource are passed exactly as received. Unlike the match fields,
            // they are not trimmed or turned into NULL.
            cmd.Parameters.AddWithValue("@Severity", request.Severity);
            cmd.Parameters.AddWithValue("@MatchSource", request.MatchSource);
            cmd.Parameters.AddWithValue("@MatchActionId", NV(request.MatchActionId));
            cmd.Parameters.AddWithValue("@MatchStatementLike", NV(request.MatchStatementLike));
            cmd.Parameters.AddWithValue("@MatchObject", NV(request.MatchObject));
            cmd.Parameters.AddWithValue("@MatchDatabase", NV(request.MatchDatabase));
            cmd.Parameters.AddWithValue("@MatchLogin", NV(request.MatchLogin));
            // MatchSucceeded arrives as text. Null or empty becomes NULL, "1" becomes true, and
            // any other non-empty value, such as "0", becomes false.
            cmd.Parameters.AddWithValue("@MatchSucceeded", string.IsNullOrEmpty(request.MatchSucceeded) ? (object)DBNull.Value : request.MatchSucceeded == "1");
            cmd.Parameters.AddWithValue("@NotifyEmail", NV(request.NotifyEmail));
            cmd.Parameters.AddWithValue("@Notes", NV(request.Notes));
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Inserts the preset rules if absent.</summary>
        public async Task SeedPresetsAsync()
        {
            using var cn = new SqlConnection(_cs);
            // Whether each preset already exists is checked inside the procedure. This method only
            // runs it and sends no parameters.
            using var cmd = new SqlCommand("usp_Aud_Alert_SeedPresets", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Runs usp_Aud_Alert_Evaluate with a rescan window of the last 24 hours.
        /// Returns the number of rows it reports as fired.
        /// </summary>
        public async Task<int> EvaluateAsync()
        {
            int fired = 0;
            using var cn = new SqlConnection(_cs);
            // CommandTimeout is 600 seconds instead of the 30-second default, which leaves room
            // for the procedure to work through the rescan window.
            using var cmd = new SqlCommand("usp_Aud_Alert_Evaluate", cn)
                { CommandType = CommandType.StoredProcedure, CommandTimeout = 600 };
            // DateTime.Now is local server time. Run at 09:00, this passes 09:00 on the previous
            // day.
            cmd.Parameters.AddWithValue("@RescanFrom", DateTime.Now.AddHours(-24));
            await cn.OpenAsync();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) fired++;
            return fired;
        }

        public async Task DeleteRuleAsync(long id)
        {
            using var cn = new SqlConnection(_cs);
            // The rule to remove is identified by its ID alone. What happens to related data is
            // left to the procedure.
            using var cmd = new SqlCommand("usp_Aud_Alert_Delete", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@AlertRuleID", id);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task ToggleRuleAsync(long id)
        {
            using var cn = new SqlConnection(_cs);
            // The flip happens in a single UPDATE, so there is no separate read. A NULL Enabled
            // falls to ELSE and becomes 1. An ID that matches no rule updates nothing and raises
            // no error.
            using var cmd = new SqlCommand("UPDATE Aud_Alert_Rule SET Enabled = CASE WHEN Enabled=1 THEN 0 ELSE 1 END WHERE AlertRuleID=@id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<AuditAlertRuleRow?> GetRuleAsync(long id)
        {
            using var cn = new SqlConnection(_cs);
            // SELECT * is passed to Map, so the table must have every column Map reads.
            using var cmd = new SqlCommand("SELECT * FROM Aud_Alert_Rule WHERE AlertRuleID=@id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            await cn.OpenAsync();
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is mapped. An ID with no match returns null.
            return await r.ReadAsync() ? Map(r) : null;
        }
    }
}
