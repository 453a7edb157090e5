/*
 * Wraps the audit-archive operations against a SQL Server database whose connection string is read
 * once in the constructor. Each method opens its own connection, runs a single command and
 * disposes everything before returning, so the only shared state is that string. Stats and the
 * archive move read just the first result row, while the log returns up to 100 rows. Setup
 * normalizes its two inputs before handing them to the stored procedure. Nothing in this class
 * enforces an order of calls.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public class AuditArchiveService : IAuditArchiveService
    {
        private readonly string _cs;

        /// <summary>
        /// Throws at construction when the connection string is missing, so a misconfigured host
        /// fails when the service is created rather than on the first query.
        /// </summary>
        public AuditArchiveService(IConfiguration configuration)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        // ── Stats ─────────────────────────────────────────────────────
        public async Task<AuditArchiveStats> GetStatsAsync()
        {
            var stats = new AuditArchiveStats();
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Archive_Stats", cn) { CommandType = CommandType.StoredProcedure };
            await cn.OpenAsync();

            await using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is read; if the procedure returns no rows, the caller gets a
            // default AuditArchiveStats with every field unset.
            if (await r.ReadAsync())
            {
                // "as string" turns a DBNull value into null rather than throwing.
                stats.ArchiveDbName  = r["ArchiveDbName"]  as string;
                // Nullable columns are checked for DBNull first, because Convert on DBNull throws;
                // LiveRows skips that check, so it must come back non-NULL.
                stats.RetentionDays  = r["RetentionDays"]  is DBNull ? null : Convert.ToInt32(r["RetentionDays"]);
                stats.LastArchiveRun = r["LastArchiveRun"] is DBNull ? null : Convert.ToDateTime(r["LastArchiveRun"]);
                stats.LiveRows       = Convert.ToInt64(r["LiveRows"]);
                stats.ArchiveRows    = r["ArchiveRows"]    is DBNull ? null : Convert.ToInt64(r["ArchiveRows"]);
                stats.ArchiveOldest  = r["ArchiveOldest"]  is DBNull ? null : Convert.ToDateTime(r["ArchiveOldest"]);
                stats.ArchiveNewest  = r["ArchiveNewest"]  is DBNull ? null : Convert.ToDateTime(r["ArchiveNewest"]);
            }
            return stats;
        }

        // ── Log ───────────────────────────────────────────────────────
        public async Task<List<AuditArchiveLogRow>> GetLogAsync()
        {
            var rows = new List<AuditArchiveLogRow>();
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(
                "SELECT TOP 100 RunDate, RowsMoved, CutoffDate FROM Aud_Archive_Log ORDER BY LogID DESC", cn);
            await cn.OpenAsync();

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add(new AuditArchiveLogRow
                {
                    RunDate    = Convert.ToDateTime(r["RunDate"]),
                    RowsMoved  = Convert.ToInt64(r["RowsMoved"]),
                    CutoffDate = Convert.ToDateTime(r["CutoffDate"])
                });
            return rows;
        }

        // ── Setup ─────────────────────────────────────────────────────
        public async Task<string> SetupAsync(string archiveDbName, int retentionDays)
        {
            await using var cn = new SqlConnection(_cs);
            // Setup gets 300 seconds instead of the default 30-second command timeout.
            await using var cmd = new SqlCommand("usp_Aud_Archive_Setup", cn)
            {
                CommandType    = CommandType.StoredProcedure,
                CommandTimeout = 300
            };
            // A blank or whitespace-only name falls back to the default name; otherwise the name
            // is trimmed, e.g. "  Arch  " becomes "Arch".
            cmd.Parameters.AddWithValue("@ArchiveDbName",
                string.IsNullOrWhiteSpace(archiveDbName) ? "SQLPlannerAuditArchive" : archiveDbName.Trim());
            // Only negative values are replaced: -5 becomes 365, while 0 passes through unchanged.
            cmd.Parameters.AddWithValue("@RetentionDays", retentionDays < 0 ? 365 : retentionDays);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
            // Returns a fixed message, so any failure reaches the caller as an exception from
            // ExecuteNonQueryAsync, not in this string.
            return "Archive database is ready.";
        }

        // ── Archive Now ───────────────────────────────────────────────
        public async Task<long> ArchiveNowAsync()
        {
            long moved = 0;
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("usp_Aud_Archive_Move", cn)
            {
                CommandType    = CommandType.StoredProcedure,
                CommandTimeout = 0    // no timeout
            };
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            // Takes RowsMoved from the first row the procedure returns; if it returns no row,
            // moved stays 0.
            if (await r.ReadAsync())
                moved = Convert.ToInt64(r["RowsMoved"]);
            return moved;
        }
    }
}
