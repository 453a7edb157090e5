/*
 * Sends one email to the given address string by one of three routes, picked by the EMAILSETTING
 * value DEFAULT_OR_PUBLIC that EmailCredentialStore reads. "PUBLIC" sends over SMTP with SSL and a
 * login. "DBMAIL" signs in to the msdb database on the configured server and calls sp_send_dbmail.
 * Any other value, including an empty one, posts a form to an HTTP mail API. The first two routes
 * keep the password encrypted in settings and decrypt it with cryptoKey, and every GetSetting call
 * opens its own database connection.
 */
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Services;

namespace DatabaseManagerReportGenerator;

// Sends a plain email using whichever delivery method the email settings
// are configured for (PUBLIC SMTP / DBMAIL / ELASTIC).
public static class EmailSender
{
    /// <summary>
    /// Settings are read again on every call, nothing is cached, and every route sends the body as
    /// HTML; exceptions from any route go back to the caller.
    /// </summary>
    public static async Task SendAsync(string connectionString, string cryptoKey, string emailToAddress, string subject, string body)
    {
        body = body + Environment.NewLine + Environment.NewLine + Environment.NewLine;

        var store = new EmailCredentialStore(connectionString);
        // The comparison is exact and case-sensitive, so "public" or " PUBLIC" falls through to
        // the ELASTIC route.
        string choice = store.GetSetting("DEFAULT_OR_PUBLIC");

        if (choice == "PUBLIC")
        {
            string smtpServer = store.GetSetting("SMTP");
            // An empty or non-numeric PORT makes int.Parse throw FormatException; GetSetting
            // returns "" when the key is missing, so an unset PORT fails here.
            int smtpPort = int.Parse(store.GetSetting("PORT"));
            string emailFrom = store.GetSetting("USER");
            string passwordForEmail = CryptoEngine.Decrypt(store.GetSetting("PASS"), cryptoKey);

            using var message = new MailMessage();
            message.From = new MailAddress(emailFrom);
            // MailAddressCollection.Add parses a comma-separated string, so several recipients in
            // one string become several addresses.
            message.To.Add(emailToAddress);
            message.Subject = subject;
            message.Body = body;
            message.IsBodyHtml = true;

            using var client = new SmtpClient(smtpServer, smtpPort);
            client.Credentials = new NetworkCredential(emailFrom, passwordForEmail);
            client.EnableSsl = true;
            client.Send(message);
            return;
        }

        if (choice == "DBMAIL")
        {
            string smtpServer = store.GetSetting("SMTP");
            string profile = store.GetSetting("PORT"); // reused as the Database Mail profile name
            string emailFrom = store.GetSetting("USER");
            string passwordForEmail = CryptoEngine.Decrypt(store.GetSetting("PASS"), cryptoKey);
            // The SMTP setting is used as the SQL Server instance, and USER/PASS as the SQL login
            // for msdb; TrustServerCertificate accepts the server certificate without validating
            // its chain.
            string connectionStr = new SqlConnectionStringBuilder
            {
                DataSource = smtpServer,
                InitialCatalog = "msdb",
                UserID = emailFrom,
                Password = passwordForEmail,
                TrustServerCertificate = true,
            }.ConnectionString;

            using var con = new SqlConnection(connectionStr);
            using var cmd = new SqlCommand("msdb.dbo.sp_send_dbmail", con) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.Add("@profile_name", SqlDbType.NVarChar).Value = profile;
            cmd.Parameters.Add("@recipients", SqlDbType.NVarChar).Value = emailToAddress;
            cmd.Parameters.Add("@body", SqlDbType.NVarChar).Value = body;
            cmd.Parameters.Add("@subject", SqlDbType.NVarChar).Value = subject;
            cmd.Parameters.Add("@body_format", SqlDbType.NVarChar).Value = "HTML";
            con.Open();
            await cmd.ExecuteNonQueryAsync();
            return;
        }

        // ELASTIC (default)
        string apiKey = store.GetSetting("ApiKey");
        string fromAddress = store.GetSetting("FromAddress");
        // FromName and ApiUrl are each queried twice when set, and an empty or missing value falls
        // back to the built-in default.
        string fromName = string.IsNullOrEmpty(store.GetSetting("FromName")) ? "SQL Planner" : store.GetSetting("FromName");
        string apiUrl = string.IsNullOrEmpty(store.GetSetting("ApiUrl")) ? "https://api.elasticemail.com/v2/email/send" : store.GetSetting("ApiUrl");

        // This check runs before any HTTP call, so a missing key or sender fails at once with a
        // message naming the settings to set.
        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(fromAddress))
        {
            throw new InvalidOperationException("Email is not configured: set EMAILSETTING/ApiKey and EMAILSETTING/FromAddress in ApplicationConfiguration (or set DEFAULT_OR_PUBLIC to PUBLIC/DBMAIL and configure SMTP/DB mail instead).");
        }

        using var http = new HttpClient();
        // The same body goes into both the text and the HTML fields.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["apikey"] = apiKey,
            ["from"] = fromAddress,
            ["fromName"] = fromName,
            ["to"] = emailToAddress,
            ["subject"] = subject,
            ["bodyText"] = body,
            ["bodyHtml"] = body,
            ["isTransactional"] = "1",
        });

        var response = await http.PostAsync(apiUrl, form);
        // Only the HTTP status is checked: a non-2xx reply throws HttpRequestException, and the
        // response body is never read.
        response.EnsureSuccessStatusCode();
    }
}
