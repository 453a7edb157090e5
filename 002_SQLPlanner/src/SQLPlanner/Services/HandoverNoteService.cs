/*
 * Stores and lists handover notes in the HandoverNotes table of the SQLPlanner_Compact_DB database
 * and emails a notice after each save. Each method opens its own SqlConnection. SaveAsync reuses
 * its open connection to read the alert settings from ApplicationConfiguration before handing the
 * mail to ISettingsService. Listing formats the display text in SQL, and single-note reads return
 * the raw message.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public class HandoverNoteService : IHandoverNoteService
{
    private readonly string _connectionString;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<HandoverNoteService> _logger;

    public HandoverNoteService(IConfiguration configuration, ISettingsService settingsService, ILogger<HandoverNoteService> logger)
    {
        // Fails at construction, so a missing connection string is caught on first resolve rather
        // than on first query.
        _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty list when no notes fall in the window. id must be read as a 64-bit integer
    /// by GetInt64, and the "Created ..." labels are formatted by fn_format_date_time on the
    /// server.
    /// </summary>
    public async Task<List<HandoverNoteListRow>> GetRecentAsync()
    {
        var rows = new List<HandoverNoteListRow>();
        await using var cn = new SqlConnection(_connectionString);
        // FEAT_HANDOVER_NOTES: Last 7 days ordered by CreateDate desc
        const string sql = @"
            SELECT [id], [Msg],
                'Created on - ' + [dbo].[fn_format_date_time]('DD_MON_YYYY', [CreateDate]) [CreateDateDisplay],
                'Created By - ' + [CreatedBy] [CreatedByDisplay],
                'Modified on - ' + isnull([dbo].[fn_format_date_time]('DD_MON_YYYY', [ModifyOn]), 'Never') [ModifyOnDisplay],
                isnull('Modified by - ' + [ModifyBy], '') [ModifyByDisplay]
            FROM HandoverNotes WITH (nolock)
            WHERE CreateDate >= (getdate() - 7)
            ORDER BY cast(CreateDate as datetime) DESC";

        await using var cmd = new SqlCommand(sql, cn);
        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        // A null ModifyBy yields null for the whole concatenation, which the query's isnull turns
        // into an empty string; the IsDBNull checks still guard both nullable columns.
        while (await reader.ReadAsync())
        {
            rows.Add(new HandoverNoteListRow
            {
                Id = reader.GetInt64(reader.GetOrdinal("id")),
                Msg = reader.IsDBNull(reader.GetOrdinal("Msg")) ? "" : reader.GetString(reader.GetOrdinal("Msg")),
                CreatedOnDisplay = reader.GetString(reader.GetOrdinal("CreateDateDisplay")),
                CreatedByDisplay = reader.GetString(reader.GetOrdinal("CreatedByDisplay")),
                ModifiedOnDisplay = reader.GetString(reader.GetOrdinal("ModifyOnDisplay")),
                ModifiedByDisplay = reader.IsDBNull(reader.GetOrdinal("ModifyByDisplay")) ? "" : reader.GetString(reader.GetOrdinal("ModifyByDisplay"))
            });
        }

        return rows;
    }

    public async Task<string?> GetMessageByIdAsync(long id)
    {
        await using var cn = new SqlConnection(_connectionString);
        await using var cmd = new SqlCommand("SELECT Msg FROM HandoverNotes WITH (nolock) WHERE id = @Id", cn);
        cmd.Parameters.AddWithValue("@Id", id);
        await cn.OpenAsync();
        var result = await cmd.ExecuteScalarAsync();
        // Returns null both when no row has that id and when the row's Msg is NULL.
        return result is null or DBNull ? null : (string)result;
    }

    /// <summary>
    /// A null id inserts a new note and any other id updates it. An update that matches no row
    /// changes nothing, yet a notification is still attempted.
    /// </summary>
    public async Task SaveAsync(long? id, string message, string userName)
    {
        await using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();

        if (id.HasValue)
        {
            await using var cmd = new SqlCommand(
                "UPDATE HandoverNotes SET Msg = @Msg, ModifyBy = @ModifyBy, ModifyOn = getdate() WHERE id = @Id", cn);
            cmd.Parameters.AddWithValue("@Msg", message);
            cmd.Parameters.AddWithValue("@ModifyBy", userName);
            cmd.Parameters.AddWithValue("@Id", id.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            await using var cmd = new SqlCommand(
                "INSERT INTO HandoverNotes (Msg, CreatedBy, CreateDate) VALUES (@Msg, @CreatedBy, getdate())", cn);
            cmd.Parameters.AddWithValue("@Msg", message);
            cmd.Parameters.AddWithValue("@CreatedBy", userName);
            await cmd.ExecuteNonQueryAsync();
        }

        // Must run while cn is still open, because the settings query reuses it; isEdit is true
        // exactly when an id was supplied.
        await SendNotificationEmailAsync(cn, id.HasValue, message, userName);
    }

    private async Task SendNotificationEmailAsync(SqlConnection cn, bool isEdit, string message, string userName)
    {
        try
        {
            string shouldSend = "";
            string emailList = "";
            // FEAT_HANDOVER_NOTES: Legacy notification settings from ApplicationConfiguration
            const string cfgSql =
                "SELECT TOP 1 [Keys], [val] FROM ApplicationConfiguration WITH (nolock) WHERE ParameterDetails = 'HANDOVER_NOTES_IF_SEND_ALERT_NOTIFICATION_AND_TO_EMAILID'";
            await using (var cmd = new SqlCommand(cfgSql, cn))
            {
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    shouldSend = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    emailList = reader.IsDBNull(1) ? "" : reader.GetString(1);
                }
            }

            // Mail is sent only when Keys equals YES in any case and the trimmed val is longer
            // than 2 characters; "NA" (length 2) or an empty value suppresses it.
            if (!string.Equals(shouldSend, "YES", StringComparison.OrdinalIgnoreCase)
                || emailList.Trim().Length <= 2)
                return;

            string subject = isEdit
                ? $"User - {userName} modified Handover Notes."
                : $"User - {userName} Created Handover Notes.";

            // The note text is placed after an empty header div and a horizontal rule inside the
            // content div.
            string html = "<div class=\"header\"></div> <div class=\"content\"> <hr>  " + message + " </div>  ";
            await _settingsService.SendEmailAsync(emailList, subject, html);
        }
        catch (Exception ex)
        {
            // Any failure here, including the settings query, is logged as a warning and
            // swallowed, so a note that was already written is never reported as a failed save.
            _logger.LogWarning(ex, "Handover note notification email failed to send.");
        }
    }
}
