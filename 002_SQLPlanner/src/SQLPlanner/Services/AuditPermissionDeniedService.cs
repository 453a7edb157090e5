/*
 * Fetches permission-denied audit events through usp_Aud_PermissionDenied for a server list, one
 * user and an optional date range, mapping every returned row into a list with no paging.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Permission denied audit: wraps usp_Aud_PermissionDenied.
/// </summary>
public class AuditPermissionDeniedService : IAuditPermissionDeniedService
{
    private readonly string _cs;

    public AuditPermissionDeniedService(IConfiguration configuration)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
    }

    public async Task<List<AuditPermissionDeniedRow>> GetRowsAsync(AuditPermissionDeniedQuery query)
    {
        var rows = new List<AuditPermissionDeniedRow>();
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("usp_Aud_PermissionDenied", cn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 300
        };
        cmd.Parameters.AddWithValue("@Servers", query.Servers is { Count: > 0 } ? string.Join(",", query.Servers) : "ALL");
        // Unlike the server list, the user filter is a single string: a blank or whitespace value
        // sends "ALL", otherwise it is trimmed, so " x " becomes "x".
        cmd.Parameters.AddWithValue("@Users", string.IsNullOrWhiteSpace(query.User) ? "ALL" : query.User.Trim());
        // Dates go through AuditLogService.DateOrNull, so missing or unparseable text becomes
        // DBNull.
        cmd.Parameters.AddWithValue("@from", AuditLogService.DateOrNull(query.From));
        cmd.Parameters.AddWithValue("@to", AuditLogService.DateOrNull(query.To));

        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        // When must be non-NULL because Convert.ToDateTime throws on DBNull. Type turns DBNull
        // into an empty string, and the other columns become null when NULL.
        while (await r.ReadAsync())
        {
            rows.Add(new AuditPermissionDeniedRow
            {
                When = Convert.ToDateTime(r["When"]),
                Type = r["Type"].ToString() ?? "",
                Server = r["Server"] as string,
                Database = r["Database"] as string,
                Object = r["Object"] as string,
                Action = r["Action"] as string,
                Login = r["Login"] as string,
                ClientIP = r["ClientIP"] as string,
                Host = r["Host"] as string,
                App = r["App"] as string,
                Statement = r["Statement"] as string
            });
        }
        return rows;
    }
}
