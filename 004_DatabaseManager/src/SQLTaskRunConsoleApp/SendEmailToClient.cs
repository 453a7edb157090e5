using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Sends the job runner's notifications the way the web app's email settings say
    /// (ApplicationConfiguration rows with ParameterDetails = 'EMAILSETTING'):
    /// DEFAULT_OR_PUBLIC = PUBLIC -> SMTP (SMTP, PORT, USER, PASS, SSL_REQUIRED);
    /// DBMAIL -> msdb.dbo.sp_send_dbmail on the server named in SMTP (PORT = profile name);
    /// anything else -> the Elastic Email API (key ElasticMailAPI, sender USER).
    /// A file named in AlertMethods.Globals.Email_File_NameToAttached goes along as an attachment.
    /// </summary>
    public static class SendEmailToClient
    {
        /// <summary>The throttle key of the job being mailed (set by EmailSentCounterValidation); every send is counted under it.</summary>
        public static string CounterKey = "";

        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>
        /// Key of the stored mail password (EMAILSETTING PASS), the one the web app encrypts it with
        /// (its CryptoEngine:EncryptionKey). appSettings CryptoEngine.EncryptionKey, else the job
        /// runner's credential key.
        /// </summary>
        public static string CredentialKey
        {
            get
            {
                string k = ConfigurationManager.AppSettings["CryptoEngine.EncryptionKey"];
                return string.IsNullOrEmpty(k) ? "<credential-key>" : k;
            }
        }

        public static void SendEmail(string emailTo, string subject, string body)
        {
            List<string> recipients = SplitRecipients(emailTo);
            if (recipients.Count == 0) return;
            body = body + Environment.NewLine + Environment.NewLine;
            string attachment = AlertMethods.Globals.Email_File_NameToAttached;
            if (!string.IsNullOrEmpty(attachment) && !File.Exists(attachment)) attachment = "";

            string mode = Setting("DEFAULT_OR_PUBLIC");
            if (mode == "PUBLIC")
            {
                string user = Setting("USER");
                int port;
                if (!int.TryParse(Setting("PORT"), out port)) port = 587;
                using (MailMessage mail = new MailMessage())
                using (SmtpClient client = new SmtpClient(Setting("SMTP"), port))
                {
                    mail.From = new MailAddress(user);
                    foreach (string to in recipients) mail.To.Add(to);
                    mail.Subject = subject;
                    mail.Body = body;
                    mail.IsBodyHtml = LooksLikeHtml(body);
                    if (!string.IsNullOrEmpty(attachment)) mail.Attachments.Add(new Attachment(attachment));
                    string pass = CryptoEngine.Decrypt(Setting("PASS"), CredentialKey);
                    if (!string.IsNullOrEmpty(pass)) client.Credentials = new NetworkCredential(user, pass);
                    // SSL unless the settings say "0" (a local relay).
                    client.EnableSsl = Setting("SSL_REQUIRED") != "0";
                    client.Send(mail);
                }
            }
            else if (mode == "DBMAIL")
            {
                SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder
                {
                    DataSource = Setting("SMTP"),
                    InitialCatalog = "msdb",
                    UserID = Setting("USER"),
                    Password = CryptoEngine.Decrypt(Setting("PASS"), CredentialKey)
                };
                using (SqlConnection conn = new SqlConnection(cs.ConnectionString))
                using (SqlCommand cmd = new SqlCommand("msdb.dbo.sp_send_dbmail", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@profile_name", SqlDbType.NVarChar, 128).Value = Setting("PORT");
                    cmd.Parameters.Add("@recipients", SqlDbType.NVarChar, -1).Value = string.Join(";", recipients);
                    cmd.Parameters.Add("@subject", SqlDbType.NVarChar, 255).Value = subject ?? "";
                    cmd.Parameters.Add("@body", SqlDbType.NVarChar, -1).Value = body;
                    cmd.Parameters.Add("@body_format", SqlDbType.NVarChar, 20).Value = LooksLikeHtml(body) ? "HTML" : "TEXT";
                    // Database Mail reads the attachment on the SQL Server host, so only a path that
                    // host can see is passed on.
                    if (!string.IsNullOrEmpty(attachment))
                        cmd.Parameters.Add("@file_attachments", SqlDbType.NVarChar, -1).Value = attachment;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                string apiKey = Setting("ElasticMailAPI");
                string from = Setting("USER");
                if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(from))
                    throw new InvalidOperationException("Email is not configured: set the EMAILSETTING rows (DEFAULT_OR_PUBLIC = PUBLIC or DBMAIL, or an ElasticMailAPI key and USER) in ApplicationConfiguration.");
                using (HttpClient http = new HttpClient())
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    form.Add(new StringContent(apiKey), "apikey");
                    form.Add(new StringContent(from), "from");
                    form.Add(new StringContent("SQL Planner"), "fromName");
                    form.Add(new StringContent(string.Join(";", recipients)), "to");
                    form.Add(new StringContent(subject ?? ""), "subject");
                    form.Add(new StringContent(body), LooksLikeHtml(body) ? "bodyHtml" : "bodyText");
                    form.Add(new StringContent("1"), "isTransactional");
                    if (!string.IsNullOrEmpty(attachment))
                        form.Add(new ByteArrayContent(File.ReadAllBytes(attachment)), "file", Path.GetFileName(attachment));
                    HttpResponseMessage res = http.PostAsync("https://api.elasticemail.com/v2/email/send", form).Result;
                    res.EnsureSuccessStatusCode();
                }
            }
            EmailSentCounterValidation.RecordSent(CounterKey, subject);
        }

        /// <summary>Recipients separated by ';' or ',', blanks dropped, each address once (ignoring case).</summary>
        public static List<string> SplitRecipients(string emailTo)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrWhiteSpace(emailTo)) return list;
            foreach (string part in emailTo.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string a = part.Trim();
                if (a.Length == 0 || a.IndexOf('@') <= 0) continue;
                if (!list.Exists(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase))) list.Add(a);
            }
            return list;
        }

        public static bool LooksLikeHtml(string body)
        {
            return body != null && body.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                || body != null && (body.IndexOf("<table", StringComparison.OrdinalIgnoreCase) >= 0 || body.IndexOf("<br", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string Setting(string key)
        {
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 val FROM ApplicationConfiguration WHERE ParameterDetails = 'EMAILSETTING' AND Keys = @k", conn))
            {
                cmd.Parameters.Add("@k", SqlDbType.NVarChar, 250).Value = key;
                conn.Open();
                object v = cmd.ExecuteScalar();
                if ((v == null || v == DBNull.Value) && key == "ElasticMailAPI")
                {
                    // The web app keeps the API key in a row of its own (Keys = 'ElasticMailAPI').
                    cmd.CommandText = "SELECT TOP 1 val FROM ApplicationConfiguration WHERE Keys = @k";
                    v = cmd.ExecuteScalar();
                }
                return v == null || v == DBNull.Value ? "" : v.ToString();
            }
        }
    }
}
