/*
 * Runs the audit export procedure with the request's filters and hands the open reader to
 * AuditXlsxExporter, which writes XLSX files into a new folder for this export. It then zips those
 * files and returns the zip's path. Before each export, subfolders of the export root older than a
 * day are deleted, so a returned zip only lasts until a later export runs after that age. The
 * database connection is closed before zipping starts.
 */
using System.Data;
using System.IO.Compression;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Audit export: runs usp_Aud_Export, streams rows from the DataReader into
/// chunked XLSX files, zips them and returns the zip path.
/// The temp folder is housekept (>24h removed) on each export.
/// </summary>
public class AuditExportService : IAuditExportService
{
    private readonly string _cs;
    private readonly string _root;

    public AuditExportService(IConfiguration configuration, IWebHostEnvironment env)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _root = Path.Combine(env.ContentRootPath, "App_Data", "AuditExports");
    }

    public async Task<string> ExportAsync(AuditExportRequest request)
    {
        HousekeepOld(_root);
        // The folder name is the local time to the second plus the first six hex characters of a
        // new GUID, so two exports started in the same second still get separate folders.
        var dir = Path.Combine(_root, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]);

        List<string> files;
        await using (var cn = new SqlConnection(_cs))
        await using (var cmd = new SqlCommand("usp_Aud_Export", cn))
        {
            cmd.CommandType = CommandType.StoredProcedure;
            // Zero means no command timeout, so ADO.NET never cuts off a very long export.
            cmd.CommandTimeout = 0; // export can be long

            // An empty or null list becomes the literal "ALL"; otherwise the items are joined with
            // commas, so Servers [A, B] is sent as "A,B".
            cmd.Parameters.AddWithValue("@Servers", request.Servers is { Count: > 0 } ? string.Join(",", request.Servers) : "ALL");
            cmd.Parameters.AddWithValue("@Dbs", request.Dbs is { Count: > 0 } ? string.Join(",", request.Dbs) : "ALL");
            cmd.Parameters.AddWithValue("@Tables", request.Tables is { Count: > 0 } ? string.Join(",", request.Tables) : "ALL");
            cmd.Parameters.AddWithValue("@Ops", request.Ops is { Count: > 0 } ? string.Join(",", request.Ops) : "ALL");
            cmd.Parameters.AddWithValue("@Users", request.Users is { Count: > 0 } ? string.Join(",", request.Users) : "ALL");
            cmd.Parameters.AddWithValue("@Apps", request.Apps is { Count: > 0 } ? string.Join(",", request.Apps) : "ALL");
            cmd.Parameters.AddWithValue("@From", AuditLogService.DateOrNull(request.From));
            cmd.Parameters.AddWithValue("@To", AuditLogService.DateOrNull(request.To));
            cmd.Parameters.AddWithValue("@IncludeArchive", request.IncludeArchive);
            // Both a null and an empty Category are sent as DBNull.
            cmd.Parameters.AddWithValue("@Category", !string.IsNullOrEmpty(request.Category) ? request.Category : (object)DBNull.Value);

            await cn.OpenAsync();
            // SequentialAccess streams rows instead of buffering them, so the exporter must read
            // each row's columns in increasing ordinal order.
            await using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess))
            {
                var headers = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++) headers[i] = reader.GetName(i);

                files = AuditXlsxExporter.ExportReader(reader, headers, dir, "AuditExport", request.RowsPerFile);
            }
        }

        var zip = Path.Combine(dir, "AuditExport.zip");
        AuditXlsxExporter.ZipFiles(files, zip);
        return zip;
    }

    private static void HousekeepOld(string root)
    {
        try
        {
            // A missing root is created and nothing else is done, since it cannot hold old folders
            // yet.
            if (!Directory.Exists(root)) { Directory.CreateDirectory(root); return; }
            foreach (var d in Directory.GetDirectories(root))
            {
                // Age is judged by each folder's last write time against now minus one day; a
                // folder that fails to delete is skipped and will be tried again on the next
                // export.
                if (Directory.GetLastWriteTime(d) < DateTime.Now.AddDays(-1))
                {
                    try { Directory.Delete(d, recursive: true); } catch { }
                }
            }
        }
        catch { /* non-fatal */ }
    }
}
