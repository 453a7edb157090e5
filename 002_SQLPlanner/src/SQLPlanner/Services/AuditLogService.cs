/*
 * Serves the audit log screen: one method loads the filter dropdown values and another fetches one
 * page of log rows plus the overall row count. DateOrNull turns optional date text into a SQL
 * parameter value. DateOrNull is public static and is also called by the export and
 * permission-denied services, so a change to it alters their date filters too.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Audit log service:
///   - filter dropdown options come from usp_Aud_GetFilterCache;
///   - the grid calls usp_Aud_CDC_LogViewer and receives a paged recordset
///     plus a second recordset carrying TotalRows.
/// </summary>
public class AuditLogService : IAuditLogService
{
    private readonly string _cs;

    public AuditLogService(IConfiguration configuration)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
    }

    public async Task<AuditFilterCacheOptions> GetFilterCacheAsync(bool force)
    {
        var opts = new AuditFilterCacheOptions();
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("usp_Aud_GetFilterCache", cn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 600
        };
        cmd.Parameters.AddWithValue("@Force", force ? 1 : 0);
        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        // Each row goes into one list chosen by CacheType, and rows with any other type are
        // ignored. Values are added in the order returned, duplicates included.
        while (await r.ReadAsync())
        {
            var type = r["CacheType"].ToString() ?? "";
            var val = r["Value"].ToString() ?? "";
            switch (type)
            {
                case "SERVER": opts.Servers.Add(val); break;
                case "DATABASE": opts.Dbs.Add(val); break;
                case "TABLE": opts.Tables.Add(val); break;
                case "USER": opts.Users.Add(val); break;
                case "APP": opts.Apps.Add(val); break;
            }
        }
        return opts;
    }

    public static object DateOrNull(string? val)
    {
        // Null, empty or text that DateTime.TryParse rejects, such as "abc", gives DBNull so the
        // procedure gets no bound; parsing follows the current culture.
        return !string.IsNullOrEmpty(val) && DateTime.TryParse(val, out var d) ? d : DBNull.Value;
    }

    public async Task<AuditLogPageResult> GetLogPageAsync(AuditLogQuery query)
    {
        var result = new AuditLogPageResult();
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("usp_Aud_CDC_LogViewer", cn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 300
        };

        // Lists use the same encoding as the export: an empty or null list sends "ALL", otherwise
        // a comma-joined string.
        cmd.Parameters.AddWithValue("@Servers", query.Servers is { Count: > 0 } ? string.Join(",", query.Servers) : "ALL");
        cmd.Parameters.AddWithValue("@Dbs", query.Dbs is { Count: > 0 } ? string.Join(",", query.Dbs) : "ALL");
        cmd.Parameters.AddWithValue("@Tables", query.Tables is { Count: > 0 } ? string.Join(",", query.Tables) : "ALL");
        cmd.Parameters.AddWithValue("@Ops", query.Ops is { Count: > 0 } ? string.Join(",", query.Ops) : "ALL");
        cmd.Parameters.AddWithValue("@Users", query.Users is { Count: > 0 } ? string.Join(",", query.Users) : "ALL");
        cmd.Parameters.AddWithValue("@Apps", query.Apps is { Count: > 0 } ? string.Join(",", query.Apps) : "ALL");
        cmd.Parameters.AddWithValue("@From", DateOrNull(query.From));
        cmd.Parameters.AddWithValue("@To", DateOrNull(query.To));
        cmd.Parameters.AddWithValue("@IncludeArchive", query.IncludeArchive);
        // Here only a null Category becomes DBNull; an empty string is passed through, unlike in
        // the export.
        cmd.Parameters.AddWithValue("@Category", query.Category ?? (object)DBNull.Value);
        // Sort and paging values are passed as given, with no check here.
        cmd.Parameters.AddWithValue("@SortCol", query.SortCol);
        cmd.Parameters.AddWithValue("@SortDir", query.SortDir);
        cmd.Parameters.AddWithValue("@PageIndex", query.PageIndex);
        cmd.Parameters.AddWithValue("@PageSize", query.PageSize);

        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        // The first result set holds the page rows. ChangeDateTime must be non-NULL because
        // Convert.ToDateTime throws on DBNull, while the text columns use "as string" and so
        // become null for DBNull.
        while (await r.ReadAsync())
        {
            result.Rows.Add(new AuditLogRow
            {
                RowType = r["RowType"].ToString() ?? "",
                ChangeDateTime = Convert.ToDateTime(r["ChangeDateTime"]),
                ServerAddress = r["ServerAddress"] as string,
                DatabaseName = r["DatabaseName"] as string,
                SchemaName = r["SchemaName"] as string,
                ObjectName = r["ObjectName"] as string,
                OperationType = r["OperationType"] as string,
                LoginName = r["LoginName"] as string,
                ClientIP = r["ClientIP"] as string,
                HostName = r["HostName"] as string,
                AppName = r["AppName"] as string,
                BeforeValues = r["Before_Values"] as string,
                AfterValues = r["After_Values"] as string,
                ChangedColumns = r["ChangedColumns"] as string,
                StatementText = r["StatementText"] as string
            });
        }
        // TotalRows comes from a second result set; if that set is absent or empty, TotalRows
        // keeps whatever value the new result started with.
        if (await r.NextResultAsync() && await r.ReadAsync())
        {
            result.TotalRows = Convert.ToInt32(r["TotalRows"]);
        }
        return result;
    }
}
