using System.Data;
using System.Net;
using System.Net.Mail;
using Microsoft.Data.SqlClient;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Sends a BI subscription mail (HTML body, optional file attachment) through the product's
/// email settings: ApplicationConfiguration rows with ParameterDetails='EMAILSETTING'.
/// DEFAULT_OR_PUBLIC picks the path: "PUBLIC" is SMTP, "DBMAIL" is SQL Server Database Mail,
/// anything else the Elastic Email API.
/// </summary>
public class BiEmailSender
{
    private readonly string _cs;
    private readonly string _cryptoKey;

    public BiEmailSender(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        // The same key the settings page stores PASS under.
        _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
    }

    /// <summary>Returns "" when the row is missing or NULL.</summary>
    private static async Task<string> SettingAsync(SqlConnection conn, string key)
    {
        await using var cmd = new SqlCommand("SELECT TOP 1 val FROM ApplicationConfiguration WHERE ParameterDetails = 'EMAILSETTING' AND [Keys] = @k;", conn);
        cmd.Parameters.Add("@k", SqlDbType.NVarChar).Value = key;
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v == DBNull.Value ? "" : v.ToString()!;
    }

    /// <summary>Sends one message to one recipient. Throws when the transport refuses it.</summary>
    public async Task SendAsync(string toAddress, string subject, string htmlBody, string? attachmentPath)
    {
        if (string.IsNullOrWhiteSpace(toAddress)) return;
        bool attach = !string.IsNullOrEmpty(attachmentPath) && File.Exists(attachmentPath);
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        string mode = await SettingAsync(conn, "DEFAULT_OR_PUBLIC");

        if (mode == "PUBLIC")
        {
            string smtp = await SettingAsync(conn, "SMTP"), port = await SettingAsync(conn, "PORT"),
                   user = await SettingAsync(conn, "USER"), ssl = await SettingAsync(conn, "SSL_REQUIRED");
            string pass = CryptoEngine.Decrypt(await SettingAsync(conn, "PASS"), _cryptoKey);
            if (!int.TryParse(port, out int portNo)) portNo = 587;
            using var mail = new MailMessage(user, toAddress, subject, htmlBody) { IsBodyHtml = true };
            if (attach) mail.Attachments.Add(new Attachment(attachmentPath!));
            using var client = new SmtpClient(smtp, portNo)
            {
                Credentials = new NetworkCredential(user, pass),
                // SSL unless the settings say SSL_REQUIRED=0.
                EnableSsl = ssl != "0"
            };
            await client.SendMailAsync(mail);
        }
        else if (mode == "DBMAIL")
        {
            // SMTP names the SQL Server, PORT carries the Database Mail profile.
            string server = await SettingAsync(conn, "SMTP"), profile = await SettingAsync(conn, "PORT"),
                   user = await SettingAsync(conn, "USER");
            string pass = CryptoEngine.Decrypt(await SettingAsync(conn, "PASS"), _cryptoKey);
            var msdbCs = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = "msdb",
                UserID = user,
                Password = pass,
                TrustServerCertificate = true,
                Encrypt = false
            }.ConnectionString;
            await using var msdb = new SqlConnection(msdbCs);
            await msdb.OpenAsync();
            await using var cmd = new SqlCommand("msdb.dbo.sp_send_dbmail", msdb) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.Add("@profile_name", SqlDbType.NVarChar).Value = profile;
            cmd.Parameters.Add("@recipients", SqlDbType.NVarChar).Value = toAddress;
            cmd.Parameters.Add("@subject", SqlDbType.NVarChar).Value = subject;
            cmd.Parameters.Add("@body", SqlDbType.NVarChar).Value = htmlBody;
            cmd.Parameters.Add("@body_format", SqlDbType.NVarChar).Value = "HTML";
            // Database Mail reads the file itself, so the path must be visible to that server.
            if (attach) cmd.Parameters.Add("@file_attachments", SqlDbType.NVarChar).Value = attachmentPath;
            await cmd.ExecuteNonQueryAsync();
        }
        else // DEFAULT — Elastic Email API key, server-wide
        {
            string apiKey = await SettingAsync(conn, "ElasticMailAPI");
            string fromEmail = await SettingAsync(conn, "USER");
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromEmail))
                throw new InvalidOperationException("Email is not configured: set an Elastic Email API key and From address, or switch to Public SMTP / DB Mail.");
            using var http = new HttpClient();
            using var form = new MultipartFormDataContent();
            foreach (var (k, v) in new[]
            {
                ("apikey", apiKey), ("from", fromEmail), ("fromName", "SQL Planner"), ("to", toAddress),
                ("subject", subject), ("bodyHtml", htmlBody), ("isTransactional", "1")
            })
                form.Add(new StringContent(v), k);
            if (attach)
                form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(attachmentPath!)), "attachments", Path.GetFileName(attachmentPath!));
            var resp = await http.PostAsync("https://api.elasticemail.com/v2/email/send", form);
            resp.EnsureSuccessStatusCode();
        }
    }
}
