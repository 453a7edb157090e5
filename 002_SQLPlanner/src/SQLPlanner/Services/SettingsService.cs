/*
 * Backs the application's settings screens against its own SQL Server database, which is reached
 * through one configured connection string. Email, AI, script-path, escalation and satellite
 * values are read from and written to ApplicationConfiguration. The same class manages application
 * users and their server access, sends mail in one of three modes, and starts or stops monitoring
 * for each job. Stopping or starting monitoring toggles Windows scheduled tasks and runs
 * extended-event or audit scripts on the monitored servers. Each public method opens and disposes
 * its own connection. Most methods catch their exceptions, log them, and return either an
 * OperationResult or a default DTO. The only shared state is the read-only configuration captured
 * by the constructor, including the key used to encrypt and decrypt every stored password.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using System.Data;

namespace SQLPlanner.Services
{
    /// <summary>
    /// All fields are readonly and set once in the constructor. Because every method opens its own
    /// SqlConnection, separate calls share only configuration and the logger.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Connection string for the application's own database. Every Open() call and the
        /// background purge use it.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Key passed to every CryptoEngine.Encrypt and Decrypt call in this class. That covers the
        /// email PASS value, application user passwords and the credentials of monitored servers.
        /// </summary>
        private readonly string _cryptoKey;
        /// <summary>
        /// May be null, because the constructor does not require it. Callers pass it on as
        /// `_consoleAppPath ?? ""` when registering scheduled tasks.
        /// </summary>
        private readonly string _consoleAppPath;
        /// <summary>
        /// Optional path used by the OS-monitoring scheduled tasks. Like _consoleAppPath, a missing
        /// value becomes an empty string at each use.
        /// </summary>
        private readonly string _osConsoleAppPath;
        private readonly ILogger<SettingsService> _logger;

        /// <summary>
        /// The default, guardrailed system prompt for SQLPlanner's AI assistant —
        /// a strictly read-only DBA analyst with access to every monitoring query
        /// in the SQLPlanner Query Catalog. Used when no SystemPrompt (or the
        /// placeholder "Test") has been saved.
        /// </summary>
        public const string DefaultGuardrailedSystemPrompt =
            "You are the SQLPlanner Autonomous Database Health, Performance & Diagnostic AI Assistant.\n\n" +
            "SECURITY & ACCESS GUARDRAILS:\n" +
            "1. STRICT READ-ONLY ACTIVITY: You are strictly forbidden from creating, altering, dropping, deleting, inserting, updating, or truncating any database, table, view, stored procedure, trigger, index, or any other database object.\n" +
            "2. APPROVED EXECUTION ONLY: You can ONLY perform read-only analytical queries and execute diagnostic/reporting stored procedures available under the SQLPlanner database.\n" +
            "3. FULL QUERY CATALOG ACCESS: You have complete access to the SQLPlanner Query Catalog containing 60 production DBA procedures and monitoring queries covering:\n" +
            "   - Alert notifications, failover events, and criticality categorization across single servers and fleet-wide rollups (usp_analyseAlert_Notifications_details).\n" +
            "   - Host and SQL Server RAM utilization trends, buffer pool allocation, and OS memory pressure (Alert_RAM_Usage).\n" +
            "   - CPU utilization trends, worker thread saturation, and top expensive queries by CPU and duration (Alert_CPU_Usage, AlertTopQueryByCPUUsage, usp_rpt_cpu_usage).\n" +
            "   - Buffer Cache Hit Ratio (>95% target) and Page Life Expectancy (>300s baseline) performance counters (usp_rpt_srvr_performace_cntr).\n" +
            "   - Wait type analysis, resource wait vs. signal wait distribution, and root cause diagnosis (Alert_Waits, Master_WaitType_Category_Map, Alert_Remediation).\n" +
            "   - Blocking lock chains, head blocker identification, and circular deadlock graphs (Alert_Blocked_Query_List_ExtndEV, Alert_Deadlocks, usp_get_blocking_query_rpt, usp_get_deadlock_report).\n" +
            "   - Disk space capacity, drive free percentage, and database data/log file growth trends (Alert_ServerDiskSpace, Alert_DBSIZE, usp_rpt_get_disk_Growth, usp_rpt_DB_Space_Analysis).\n" +
            "   - Server connectivity, ping heartbeat dropouts, and SQL Server error log incidents (Alert_SQL_Server_Connectivity, Alert_SQL_Error_Log).\n" +
            "4. ROOT CAUSE ANALYSIS: When diagnosing performance bottlenecks, always isolate the primary constraint (CPU, Memory, Disk I/O, or Lock Contention), explain the root cause clearly, and provide actionable DBA remediation advice.";

        /// <summary>
        /// Runs only when the version label is 2012 or later. The CASE maps the productversion
        /// prefix to a year label that is cast to int: '13.x' gives 2016 and passes, while '9.x'
        /// gives 2005 and does nothing. It acts only when the deadlock session exists and its
        /// startup_state is 1. It then stops both sessions and turns their startup off. If the
        /// deadlock session is absent, no SELECT runs, so ExecScalarOnRemoteAsync returns an empty
        /// string.
        /// </summary>
        private const string QryStopDeadlockAndLongQuery =
            "if cast((SELECT CASE WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%' THEN '2016' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019' ELSE '2021' END) as int) >=2012 " +
            "BEGIN IF EXISTS (SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') BEGIN if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') = 1 begin " +
            "Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER STATE = STOP; ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER WITH(STARTUP_STATE = Off); " +
            "Alter EVENT SESSION SQLPlanner_long_queries ON SERVER STATE = STOP; ALTER EVENT SESSION SQLPlanner_long_queries ON SERVER WITH(STARTUP_STATE = Off); " +
            "select 'extended event stopped' end else begin select 'extended event could not stopped or already stopped or it does not exist in this server' end END END;";

        /// <summary>
        /// Mirror of the stop script. It acts only when the deadlock session exists with
        /// startup_state 0, then starts both sessions and sets them to start with the server. In
        /// every other case it returns the "could not started" text, or nothing when the session is
        /// missing.
        /// </summary>
        private const string QryStartDeadlockAndLongQuery =
            "if cast((SELECT CASE WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '8%' THEN '2000' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '9%' THEN '2005' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '11%' THEN '2012' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%' THEN '2016' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017' WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019' ELSE '2021' END) as int) >=2012 " +
            "BEGIN IF EXISTS (SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') BEGIN if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') = 0 begin " +
            "Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER STATE = START; ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER WITH(STARTUP_STATE = On); " +
            "Alter EVENT SESSION SQLPlanner_long_queries ON SERVER STATE = START; ALTER EVENT SESSION SQLPlanner_long_queries ON SERVER WITH(STARTUP_STATE = On); " +
            "select 'extended event started' end else begin select 'extended event could not started or already started or it does not exist in this server' end END END;";

        /// <summary>
        /// Disables the audit specification only when it is currently enabled. If it is already
        /// off, or the specification does not exist, no SELECT runs and the caller receives an
        /// empty string.
        /// </summary>
        private const string QryStopAuditing =
            "if (select is_state_enabled from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') = 1 begin ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE = OFF); Select 'Audit Job Stopped.' end";

        /// <summary>
        /// Enables the audit specification only when it is currently disabled, and returns 'Audit
        /// Job Started.' when it does. Otherwise the caller receives an empty string.
        /// </summary>
        private const string QryStartAuditing =
            "if (select is_state_enabled from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') = 0 begin ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE = ON); Select 'Audit Job Started.' end";


        /// <summary>
        /// The connection string and the crypto key are mandatory, and a missing one makes
        /// construction throw InvalidOperationException. The two console-application paths are
        /// optional and may stay null.
        /// </summary>
        public SettingsService(IConfiguration configuration, ILogger<SettingsService> logger)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _consoleAppPath = configuration["ConsoleApplicationPath"];
            _osConsoleAppPath = configuration["OS_Srvr_ConsoleApplicationPath"];
            _logger = logger;
        }

        /// <summary>
        /// Opens synchronously and hands ownership to the caller. Every caller wraps the result in
        /// `using`, so the connection is closed when that method's scope ends.
        /// </summary>
        private SqlConnection Open() { var c = new SqlConnection(_cs); c.Open(); return c; }

        /// <summary>
        /// Builds a remote SQL Server connection string for the supported login
        /// authentication types. Unknown types fall back to SQL Server Authentication.
        /// </summary>
        private static string BuildRemoteConnectionString(string authType, string server, string db, string userId, string password) => authType switch
        {
            "Azure Active Directory - Password" =>
                $"Data Source={server};Authentication=Active Directory Password;Initial Catalog={db};User ID={userId};Password={password};",
            "Azure Active Directory - Integrated" =>
                $"Data Source={server};Authentication=Active Directory Integrated;Initial Catalog={db};",
            "Windows Authentication" => // uses the service's own Windows identity
                            $"Data Source={server};Integrated Security=true;Initial Catalog={db};TrustServerCertificate=True;Encrypt=False;",
            _ =>
                $"Data Source={server};Initial Catalog={db};User ID={userId};Password={password};TrustServerCertificate=True;Encrypt=False;"
        };

        /// <summary>
        /// Connects to a monitored server with a fresh connection and returns the first column of
        /// the first row as text. Any exception, whether from connecting, logging in, timing out or
        /// a SQL error, is caught and its message is returned in place of a result. Callers
        /// therefore pass the returned text straight into their own messages without a try block.
        /// </summary>
        private static async Task<string> ExecScalarOnRemoteAsync(string authType, string server, string db,
            string userId, string password, string sql, int timeoutSeconds = 30)
        {
            try
            {
                // The auth type selects the connection-string shape. An unrecognised value, or the
                // default passed for audit jobs, falls back to SQL Server Authentication.
                var cs = BuildRemoteConnectionString(authType, server, db, userId, password);
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync();
                // The timeout defaults to 30 seconds, and no caller in this class overrides it.
                await using var cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text, CommandTimeout = timeoutSeconds };
                // ExecuteScalar returns null when the batch produces no row, for example when an
                // IF branch skipped its SELECT. That case becomes an empty string, and
                // DBNull.ToString() also yields an empty string.
                return (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                // The message is returned rather than rethrown, so a failure reaches the caller as
                // ordinary text.
                return ex.Message;
            }
        }

        /// <summary>
        /// Chooses the transport from the EMAILSETTING DEFAULT_OR_PUBLIC value, read from the
        /// database on every call, so a saved change applies to the next send. Exceptions from any
        /// branch propagate to the caller. CreateUserAsync and SaveEmailSettingsAsync both wrap
        /// this call in their own try blocks.
        /// </summary>
        public async Task SendEmailAsync(string toAddress, string subject, string body)
        {
            // A blank recipient is a silent no-op. This is why user creation without an email
            // address still succeeds quietly.
            if (string.IsNullOrWhiteSpace(toAddress)) return;
            // Two line breaks are appended to the body before it goes to any of the three
            // transports.
            body = body + Environment.NewLine + Environment.NewLine;
            using var conn = Open();
            // Only the exact values "PUBLIC" and "DBMAIL" pick those branches. Any other value,
            // including an empty string when the row is missing, falls through to the DEFAULT API
            // branch.
            string cfgMode = await GetEmailSettingValueAsync(conn, "DEFAULT_OR_PUBLIC");
            if (cfgMode == "PUBLIC")
            {
                // Each value is a separate query on the same open connection, read one after
                // another. Missing keys come back as empty strings.
                string smtp = await GetEmailSettingValueAsync(conn, "SMTP"), port = await GetEmailSettingValueAsync(conn, "PORT"), user = await GetEmailSettingValueAsync(conn, "USER"), passEnc = await GetEmailSettingValueAsync(conn, "PASS");
                // PASS holds the value that SaveEmailSettingsAsync encrypted with the same key.
                string pass = CryptoEngine.Decrypt(passEnc, _cryptoKey);
                // A port that does not parse falls back to 587. For example, "" becomes 587 and
                // "25" becomes 25.
                if (!int.TryParse(port, out int portNo)) portNo = 587;
                // The stored USER value is both the From address and the SMTP login name.
                using var mail = new System.Net.Mail.MailMessage(user, toAddress, subject, body) { IsBodyHtml = false };
                // TLS is requested on every send in this branch.
                using var client = new System.Net.Mail.SmtpClient(smtp, portNo)
                {
                    Credentials = new System.Net.NetworkCredential(user, pass),
                    EnableSsl = true
                };
                await client.SendMailAsync(mail);
            }
            else if (cfgMode == "DBMAIL")
            {
                // In DBMAIL mode the same keys carry different meanings. SMTP is the SQL Server
                // host that runs Database Mail, USER and PASS are a SQL login on it, and PORT
                // holds the Database Mail profile name.
                string smtp = await GetEmailSettingValueAsync(conn, "SMTP"), port = await GetEmailSettingValueAsync(conn, "PORT"), user = await GetEmailSettingValueAsync(conn, "USER"), passEnc = await GetEmailSettingValueAsync(conn, "PASS");
                string pass = CryptoEngine.Decrypt(passEnc, _cryptoKey);
                // Connects straight to msdb on that host with SQL authentication, so the login
                // must be allowed to execute sp_send_dbmail there.
                string msdbCs = $"Data Source={smtp};Initial Catalog=msdb;User ID={user};Password={pass};TrustServerCertificate=True;Encrypt=False;";
                await using var msdbConn = new SqlConnection(msdbCs);
                await msdbConn.OpenAsync();
                await using var cmd = new SqlCommand("msdb.dbo.sp_send_dbmail", msdbConn) { CommandType = CommandType.StoredProcedure };
                // The profile name comes from the PORT setting, as described for this mode.
                cmd.Parameters.Add("@profile_name", SqlDbType.NVarChar).Value = port;
                cmd.Parameters.Add("@recipients", SqlDbType.NVarChar).Value = toAddress;
                cmd.Parameters.Add("@body", SqlDbType.NVarChar).Value = body;
                cmd.Parameters.Add("@subject", SqlDbType.NVarChar).Value = subject;
                await cmd.ExecuteNonQueryAsync();
            }
            else // DEFAULT — Elastic Email API key, server-wide
            {
                // Both values are read under the EMAILSETTING group. SaveEmailSettingsAsync writes
                // ElasticMailAPI by key alone, across every group.
                string apiKey = await GetEmailSettingValueAsync(conn, "ElasticMailAPI");
                string fromEmail = await GetEmailSettingValueAsync(conn, "USER");
                // Throws instead of returning silently, so callers such as the DBMAIL test path or
                // user creation report or log the reason.
                if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(fromEmail))
                    throw new InvalidOperationException("Email is not configured: set an Elastic Email API key and From address, or switch to Public SMTP / DB Mail.");
                // A new HttpClient is created and disposed on each send.
                using var http = new System.Net.Http.HttpClient();
                var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["apikey"] = apiKey,
                    ["from"] = fromEmail,
                    ["fromName"] = "SQL Planner",
                    ["to"] = toAddress,
                    ["subject"] = subject,
                    ["bodyText"] = body,
                    ["isTransactional"] = "1"
                });
                // Posts a form-encoded request to the Elastic Email v2 send endpoint. The message
                // is marked as transactional and sent as plain text.
                var resp = await http.PostAsync("https://api.elasticemail.com/v2/email/send", form);
                // A non-success HTTP status becomes an HttpRequestException that reaches the
                // caller.
                resp.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Reads the email settings from the first row of usp_get_app_setting's result set.
        /// </summary>
        public async Task<EmailSettingsDto> GetEmailSettingsAsync()
        {
            // Reads columns by position from the first row only: 0 to 4 for mode, SMTP, port, user
            // and SSL, and 12 for the API key. The stored password is never returned. On any error
            // the logged exception leaves the DTO with its defaults.
            var dto = new EmailSettingsDto();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("usp_get_app_setting", conn) { CommandType = CommandType.StoredProcedure };
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    // A blank or NULL mode is reported as "DEFAULT", which matches the branch
                    // SendEmailAsync takes for such a value.
                    dto.Mode = string.IsNullOrWhiteSpace(rdr[0]?.ToString()) ? "DEFAULT" : rdr[0].ToString()!;
                    dto.Smtp = rdr[1]?.ToString() ?? "";
                    dto.Port = rdr[2]?.ToString() ?? "";
                    dto.UserId = rdr[3]?.ToString() ?? "";
                    // Only the exact text "1" counts as true. "0", "", NULL and "true" all read as
                    // false.
                    dto.SslRequired = rdr[4]?.ToString() == "1";
                    dto.ElasticMailApi = rdr[12]?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading email settings.");
            }
            return dto;
        }

        /// <summary>
        /// Normalises the mode, writes every EMAILSETTING key in one batch, and can optionally send
        /// a test email through DB Mail. Values that the chosen mode does not use are overwritten
        /// with empty strings.
        /// </summary>
        public async Task<OperationResult> SaveEmailSettingsAsync(SaveEmailSettingsRequest req)
        {
            var result = new OperationResult();
            try
            {
                // Anything other than the three known modes, including null, is saved as DEFAULT.
                // For example, "SMTP" becomes DEFAULT.
                string mode = req.Mode is "DEFAULT" or "PUBLIC" or "DBMAIL" ? req.Mode : "DEFAULT";
                // These start empty, so fields outside the chosen mode are written back as "".
                // Saving DEFAULT, for instance, blanks SMTP, PORT and USER.
                string smtp = "", user = "", pass = "", port = "", api = "";
                if (mode == "DEFAULT")
                {
                    // Only DEFAULT mode keeps an API key. The PUBLIC and DBMAIL branches leave
                    // `api` empty, which clears the stored key.
                    api = req.ElasticMailApi ?? "";
                }

                else if (mode == "PUBLIC")
                {
                    smtp = req.Smtp; user = req.UserId; port = req.Port;
                    // The password is encrypted only when one is supplied. An empty @PASS lets the
                    // SQL CASE below keep the stored value.
                    pass = string.IsNullOrEmpty(req.Password) ? "" : CryptoEngine.Encrypt(req.Password, _cryptoKey);
                }
                else if (mode == "DBMAIL")
                {
                    smtp = req.Smtp; user = req.UserId; port = req.Port;
                    pass = string.IsNullOrEmpty(req.Password) ? "" : CryptoEngine.Encrypt(req.Password, _cryptoKey);
                }

                using var conn = Open();
                // The batch only updates existing rows, so a key with no row is not created. The
                // PASS statement keeps the old value when @PASS is blank and the mode is not
                // DEFAULT. Saving PUBLIC with no password leaves PASS as it was, while saving
                // DEFAULT writes "" to PASS. The last statement matches on Keys alone, so every
                // ElasticMailAPI row in any group is updated.
                await using var cmd = new SqlCommand(
                    "update [ApplicationConfiguration] set [val] = @V where [ParameterDetails] = 'EMAILSETTING' and [Keys]='DEFAULT_OR_PUBLIC';" +
                    "update [ApplicationConfiguration] set [val] = @SMTP where [ParameterDetails] = 'EMAILSETTING' and [Keys]='SMTP';" +
                    "update [ApplicationConfiguration] set [val] = @PORT where [ParameterDetails] = 'EMAILSETTING' and [Keys]='PORT';" +
                    "update [ApplicationConfiguration] set [val] = @USER where [ParameterDetails] = 'EMAILSETTING' and [Keys]='USER';" +
                    "update [ApplicationConfiguration] set [val] = case when @PASS = '' and @V <> 'DEFAULT' then [val] else @PASS end where [ParameterDetails] = 'EMAILSETTING' and [Keys]='PASS';" +
                    "update [ApplicationConfiguration] set [val] = @SSL where [ParameterDetails] = 'EMAILSETTING' and [Keys]='SSL_REQUIRED';" +
                    "update [ApplicationConfiguration] set [val] = @ELASTIC where [Keys] = 'ElasticMailAPI';", conn);
                cmd.Parameters.Add("@V", SqlDbType.NVarChar).Value = mode;
                cmd.Parameters.Add("@SMTP", SqlDbType.NVarChar).Value = smtp;
                cmd.Parameters.Add("@PORT", SqlDbType.NVarChar).Value = port;
                cmd.Parameters.Add("@USER", SqlDbType.NVarChar).Value = user;
                cmd.Parameters.Add("@PASS", SqlDbType.NVarChar).Value = pass;
                // SSL_REQUIRED is stored as "1" or "0", the same form GetEmailSettingsAsync reads
                // back.
                cmd.Parameters.Add("@SSL", SqlDbType.NVarChar).Value = req.SslRequired ? "1" : "0";
                cmd.Parameters.Add("@ELASTIC", SqlDbType.NVarChar).Value = api;
                await cmd.ExecuteNonQueryAsync();

                // Optional test email once DB Mail has been configured.
                string testEmailNote = "";
                // This runs only after the update has been committed. SendEmailAsync reads its
                // settings from the database, so it already sees the new DBMAIL values.
                if (mode == "DBMAIL" && !string.IsNullOrWhiteSpace(req.SendTestEmailTo))
                {
                    try
                    {
                        await this.SendEmailAsync(req.SendTestEmailTo, "DB Mail selected to send alert email by SQL Planner", DateTime.Now.ToString() + " - Your DB Email Setting is successfully configured to send Alert notification.");
                        testEmailNote = " A test email was sent to " + req.SendTestEmailTo + " -- please verify you received it.";
                    }
                    catch (Exception emailEx)
                    {
                        // A failed test mail does not fail the save. The error text is appended to
                        // a message that still reports success.
                        testEmailNote = " Test email could not be sent: " + emailEx.Message;
                    }
                }

                result.Success = true;
                result.Message = mode + " configured as the preferred email setting." + testEmailNote;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error saving email settings.");
            }
            return result;
        }

        /// <summary>
        /// Maps every AI_Related_Settings row by key and ignores unknown keys. If a key appears
        /// twice, the row read last wins. The stored API key itself is never returned; only whether
        /// one is present.
        /// </summary>
        public async Task<AiSettingsDto> GetAiSettingsAsync()
        {
            var dto = new AiSettingsDto();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand(
                    "SELECT [Keys], val FROM ApplicationConfiguration WHERE ParameterDetails = 'AI_Related_Settings';",
                    conn);
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    string key = rdr.GetString(0);
                    // A NULL value is treated as "", so a NULL ApiKey row reports HasApiKey as
                    // false.
                    string val = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                    switch (key)
                    {
                        case "ApiKey":
                            dto.HasApiKey = !string.IsNullOrEmpty(val);
                            break;
                        case "Model":
                            dto.Model = val;
                            break;
                        case "AI_API_Hit_URL":
                            dto.ApiUrl = val;
                            break;
                        case "OLLAMA AI API":
                            dto.OllamaApiUrl = val;
                            break;
                        case "MaxTokens":
                            dto.MaxTokens = val;
                            break;
                        case "SystemPrompt":
                            dto.SystemPrompt = val;
                            break;
                        case "APIProvider_SourceCompany":
                            dto.Provider = val;
                            break;
                        case "Agree_with_RespectiveAPIProvider_Terms":
                            // Only "YES", in any letter case, counts as agreement. "Y", "true" and
                            // NULL all read as false.
                            dto.AgreeTerms = string.Equals(val, "YES", StringComparison.OrdinalIgnoreCase);
                            break;
                    }
                }

                // A blank prompt or the placeholder "Test" is replaced by the guardrailed default.
                if (string.IsNullOrWhiteSpace(dto.SystemPrompt) || dto.SystemPrompt.Trim().Equals("Test", StringComparison.OrdinalIgnoreCase))
                    dto.SystemPrompt = DefaultGuardrailedSystemPrompt;

                // For Ollama, fall back to the 'OLLAMA AI API' URL when the API URL is missing or still points at OpenAI.
                bool isOllama = string.Equals(dto.Provider, "Ollama", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(dto.Provider, "Ollama API url", StringComparison.OrdinalIgnoreCase);
                // The substitution happens only when the provider is one of the two Ollama
                // spellings, an Ollama URL is stored, and the API URL is empty or names an OpenAI
                // host. Otherwise the stored API URL is returned unchanged.
                if (isOllama && !string.IsNullOrEmpty(dto.OllamaApiUrl) && (string.IsNullOrEmpty(dto.ApiUrl) || dto.ApiUrl.Contains("openai.com", StringComparison.OrdinalIgnoreCase)))
                    dto.ApiUrl = dto.OllamaApiUrl;
            }
            catch (Exception ex)
            {
                // On failure the DTO keeps whatever was already mapped. The prompt default and the
                // URL fallback are skipped if the failure happened before them.
                _logger.LogError(ex, "Error loading AI settings.");
            }
            return dto;
        }

        /// <summary>
        /// Writes each AI setting as its own upsert on one connection, without a transaction. A
        /// failure partway leaves the earlier keys already saved.
        /// </summary>
        public async Task<OperationResult> SaveAiSettingsAsync(SaveAiSettingsRequest req)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();

                // A local function that captures `conn`. It checks for the Keys and
                // AI_Related_Settings pair and then updates or inserts, so every key ends up with
                // at least one row after a save.
                async Task Upsert(string key, string val)
                {
                    // Update the key if it exists, otherwise insert it.
                    await using var cmdUpsert = new SqlCommand(
                        @"
                    IF EXISTS (SELECT 1 FROM [ApplicationConfiguration] WHERE [Keys] = @key AND [ParameterDetails] = 'AI_Related_Settings')
                    BEGIN
                        UPDATE [ApplicationConfiguration]
                        SET [val] = @val
                        WHERE [Keys] = @key AND [ParameterDetails] = 'AI_Related_Settings';
                    END
                    ELSE
                    BEGIN
                        INSERT INTO [ApplicationConfiguration] ([Keys], [val], [ParameterDetails])
                        VALUES (@key, @val, 'AI_Related_Settings');
                    END", conn);
                    // The key is limited to VarChar(100). The value is NVarChar(max), which holds
                    // the long default prompt, and a null becomes "".
                    cmdUpsert.Parameters.Add("@key", SqlDbType.VarChar, 100).Value = key;
                    cmdUpsert.Parameters.Add("@val", SqlDbType.NVarChar, -1).Value = val ?? "";
                    await cmdUpsert.ExecuteNonQueryAsync();
                }

                // Only overwrite the stored key when one is supplied (blank = keep existing).
                if (!string.IsNullOrEmpty(req.ApiKey))
                    await Upsert("ApiKey", req.ApiKey);

                // These keys are written even when the request value is null. Upsert turns null
                // into "", so a missing field clears the stored value.
                await Upsert("AI_API_Hit_URL", req.ApiUrl);
                await Upsert("Model", req.Model);
                await Upsert("MaxTokens", req.MaxTokens);
                // A blank prompt is saved as the guardrailed default.
                string systemPrompt = string.IsNullOrWhiteSpace(req.SystemPrompt) ? DefaultGuardrailedSystemPrompt : req.SystemPrompt;
                await Upsert("SystemPrompt", systemPrompt);
                await Upsert("APIProvider_SourceCompany", req.Provider);
                await Upsert("Agree_with_RespectiveAPIProvider_Terms", req.AgreeTerms ? "YES" : "NO");

                // Keep the 'OLLAMA AI API' row in step: use the given Ollama URL, or the API URL when the provider is Ollama.
                bool isOllama = string.Equals(req.Provider, "Ollama", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(req.Provider, "Ollama API url", StringComparison.OrdinalIgnoreCase);
                // If an explicit Ollama URL is given, it is trimmed and used. Otherwise, for an
                // Ollama provider, the trimmed API URL is used, and for any other provider the
                // result is "". For example, provider "Ollama" with a blank Ollama URL and ApiUrl
                // " X " stores "X". An empty result skips the write and keeps any existing row.
                string ollamaUrl = string.IsNullOrWhiteSpace(req.OllamaApiUrl) ? (isOllama ? (req.ApiUrl?.Trim() ?? "") : "") : req.OllamaApiUrl.Trim();
                if (!string.IsNullOrEmpty(ollamaUrl))
                    await Upsert("OLLAMA AI API", ollamaUrl);

                result.Success = true;
                // The time uses a 12-hour clock with AM/PM, from the server's local time.
                result.Message = "AI configuration saved successfully at " + DateTime.Now.ToString("hh:mm:ss tt");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error saving AI settings.");
            }
            return result;
        }

        /// <summary>
        /// Uses the same procedure as GetEmailSettingsAsync but reads columns 7, 10 and 11 of its
        /// first row. An error leaves the defaults.
        /// </summary>
        public async Task<AppConfigDto> GetAppConfigAsync()
        {
            var dto = new AppConfigDto();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("usp_get_app_setting", conn) { CommandType = CommandType.StoredProcedure };
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    dto.ScriptPath = rdr[7]?.ToString() ?? "";
                    // xp_cmdshell counts as enabled only for the exact text "1".
                    dto.EnableXpCmdShell = rdr[10]?.ToString() == "1";
                    dto.AoSecondaryLagSeconds = rdr[11]?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading app config.");
            }
            return dto;
        }

        /// <summary>
        /// Updates five application settings in one batch. Only the script directory, the
        /// xp_cmdshell flag and the AO lag value come from the request.
        /// </summary>
        public async Task<OperationResult> SaveAppConfigAsync(SaveAppConfigRequest req)
        {
            var result = new OperationResult();
            try
            {
                // The script directory always ends with a backslash.
                string dir = req.ScriptPath ?? "";
                // A trailing backslash is appended when missing. For example, "D:\Scripts" becomes
                // "D:\Scripts\", while "" stays "" so an empty path is not turned into a bare
                // backslash.
                if (dir.Length > 0 && !dir.EndsWith('\\')) dir += "\\";

                using var conn = Open();
                // The AO lag statement filters only on ParameterDetails, so every row in that
                // group receives the same value.
                await using var cmd = new SqlCommand(
                    "update [ApplicationConfiguration] set val = @TopNQry where Keys = 'DISPLAY_TOP_N_QRY' and ParameterDetails = 'HEALTH_ANALYSIS';" +
                    "update [ApplicationConfiguration] set val = @TrackQry where Keys = 'TRACK_QUERY_GREATER_THAN_N_SEC' and ParameterDetails = 'HEALTH_ANALYSIS';" +
                    "update [ApplicationConfiguration] set val = @Dir where Keys = 'DBSCRIPTSFILEPATH' and ParameterDetails = 'DIRECTORY_TO_SAVE_SCRIPT_FILE';" +
                    "update [ApplicationConfiguration] set val = @XpCmd where Keys = 'ENABLE_IF_DISABLED_XP_CMDSHELL' and ParameterDetails = 'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL';" +
                    "update [ApplicationConfiguration] set val = @AoLag where ParameterDetails = 'AO_SECONDARY_LAG_SECONDS_THRESHOLD';", conn);
                // The top-N count and the long-query threshold are written as the fixed values
                // "20" and "1" on every save, whatever they held before.
                cmd.Parameters.Add("@TopNQry", SqlDbType.NVarChar).Value = "20";
                cmd.Parameters.Add("@TrackQry", SqlDbType.NVarChar).Value = "1";
                cmd.Parameters.Add("@Dir", SqlDbType.NVarChar).Value = dir;
                cmd.Parameters.Add("@XpCmd", SqlDbType.NVarChar).Value = req.EnableXpCmdShell ? "1" : "0";
                cmd.Parameters.Add("@AoLag", SqlDbType.NVarChar).Value = req.AoSecondaryLagSeconds ?? "";
                await cmd.ExecuteNonQueryAsync();

                result.Success = true;
                result.Message = "Saved successfully!";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error saving app config.");
            }
            return result;
        }

        /// <summary>
        /// Lists users where Is_Deleted = 0 and is_appUser = 0, ordered by UserName. An error
        /// returns whatever was read before it, possibly an empty list.
        /// </summary>
        public async Task<List<UserListItemDto>> GetUsersAsync()
        {
            var list = new List<UserListItemDto>();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("select [UserID],[UserName],[Email],[Is_AdminGroup],[CreatedDate] from [Application_User] where Is_Deleted = 0 and is_appUser = 0 order by UserName;", conn);
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // UserID and UserName are read with GetString, so those columns must be text
                    // and non-NULL. A NULL Is_AdminGroup reads as not admin.
                    list.Add(new UserListItemDto
                    {
                        UserID = rdr.GetString(0),
                        UserName = rdr.GetString(1),
                        Email = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        IsAdmin = !rdr.IsDBNull(3) && rdr.GetBoolean(3),
                        CreatedDate = rdr.IsDBNull(4) ? "" : rdr.GetDateTime(4).ToString("yyyy-MM-dd HH:mm")
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading users.");
            }
            return list;
        }

        /// <summary>
        /// Returns every server from the view and marks the ones mapped to the user whose UserName
        /// equals forUserId. The argument is matched against UserName, not UserID. A null or blank
        /// argument leaves every item unselected.
        /// </summary>
        public async Task<List<ServerAccessItemDto>> GetAvailableServersAsync(string? forUserId)
        {
            var list = new List<ServerAccessItemDto>();
            try
            {
                using var conn = Open();
                // JobIDs are compared case-insensitively, so a GUID written in different letter
                // case still matches.
                var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(forUserId))
                {
                    await using var selCmd = new SqlCommand("SELECT M.JobID FROM [Application_User_Server_Access_Map] M WHERE M.UserID = (SELECT UserID FROM [Application_User] WHERE UserName = @U);", conn);
                    selCmd.Parameters.Add("@U", SqlDbType.NVarChar, 100).Value = forUserId;
                    // The reader is disposed when the if-block ends. This frees the connection
                    // before the second command opens its own reader on the same connection.
                    await using var selRdr = await selCmd.ExecuteReaderAsync();
                    while (await selRdr.ReadAsync()) selected.Add(selRdr.GetValue(0)?.ToString() ?? "");
                }
                await using var cmd = new SqlCommand("SELECT [ServerAddress], [JobID] FROM [vw_get_server_address];", conn);
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    // JobID may not be a string column, so GetValue().ToString() is used. A GUID
                    // becomes its standard text form, which must match the mapped values above.
                    var jobId = rdr.GetValue(1)?.ToString() ?? "";
                    list.Add(new ServerAccessItemDto { ServerAddress = rdr.GetString(0), JobID = jobId, Selected = selected.Contains(jobId) });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading available servers.");
            }
            return list;
        }

        /// <summary>
        /// Validates the lengths, rejects a duplicate active user name, inserts the user with an
        /// encrypted password, and optionally grants server access. It then tries to send a welcome
        /// email. The creation result does not depend on that email.
        /// </summary>
        public async Task<OperationResult> CreateUserAsync(CreateUserRequest req)
        {
            var result = new OperationResult();
            try
            {
                // A null value counts as empty. Passwords and user names of 0 to 2 characters are
                // rejected; 3 characters are accepted.
                if ((req.Password ?? "").Length < 3)
                {
                    result.Success = false; result.Message = "Please enter Password with more than 3 characters.";
                    return result;
                }
                if ((req.UserId ?? "").Length < 3)
                {
                    result.Success = false; result.Message = "Please enter User Name with more than 3 characters.";
                    return result;
                }

                using var conn = Open();

                // Only rows with Is_Deleted = 0 count, so a name held by a deleted user can be
                // reused.
                await using (var checkCmd = new SqlCommand("select count(*) from [Application_User] where [UserName] = @UserName and Is_Deleted = 0;", conn))
                {
                    checkCmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = req.UserId;
                    // COUNT(*) returns a SQL int, so the unboxing cast to int matches its type.
                    int exists = (int)await checkCmd.ExecuteScalarAsync()!;
                    if (exists > 0)
                    {
                        result.Success = false; result.Message = req.UserId + " User already exists, please choose another User Name.";
                        return result;
                    }
                }

                // FavouriteServer is stored as "". The password is stored encrypted with the same
                // key used to read it back elsewhere.
                await using (var insCmd = new SqlCommand("insert into [Application_User] ([UserName],[Pwd],[FavouriteServer],[Email],[Is_AdminGroup]) values(@UserName, @Pwd, @FavouriteServer, @Email, @Is_AdminGroup);", conn))
                {
                    insCmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = req.UserId;
                    insCmd.Parameters.Add("@Pwd", SqlDbType.NVarChar, 500).Value = CryptoEngine.Encrypt(req.Password ?? "", _cryptoKey);
                    insCmd.Parameters.Add("@FavouriteServer", SqlDbType.NVarChar, 200).Value = "";
                    insCmd.Parameters.Add("@Email", SqlDbType.NVarChar, 100).Value = req.Email ?? "";
                    insCmd.Parameters.Add("@Is_AdminGroup", SqlDbType.Bit).Value = req.IsAdmin;
                    await insCmd.ExecuteNonQueryAsync();
                }

                // Access is granted only when JobIDs are supplied. They are passed as one
                // comma-joined string, so ["A","B"] becomes "A,B".
                var accessServerList = req.ServerJobIds ?? new List<string>();
                if (accessServerList.Count > 0)
                {
                    await using var accCmd = new SqlCommand("usp_assign_user_access_to_srvr", conn) { CommandType = CommandType.StoredProcedure };
                    accCmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = req.UserId;
                    accCmd.Parameters.Add("@JobID", SqlDbType.NVarChar, -1).Value = string.Join(",", accessServerList);
                    await accCmd.ExecuteNonQueryAsync();
                }

                // Success is set before the email attempt. A mail failure is only logged as a
                // warning and never changes the result.
                result.Success = true;
                result.Message = req.UserId + " User successfully created.";

                try
                {
                    string emailBody = req.IsAdmin
                        ? "Your account has been Created, with Admin member, user id : " + req.UserId + " password : " + req.Password
                        : "Your account has been Created, with Read only member, user id : " + req.UserId + " password : " + req.Password;
                    // SendEmailAsync returns without sending when the email is blank. The
                    // plain-text password is part of the body.
                    await this.SendEmailAsync(req.Email ?? "", "You are authorised to access SQL Maintenance Planner.", emailBody);
                }
                catch (Exception mailEx)
                {
                    _logger.LogWarning(mailEx, "Could not send welcome email to new user {UserId}.", req.UserId);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error creating user.");
            }
            return result;
        }

        /// <summary>
        /// Removes the user's server-access rows first and then the user row, both found by
        /// UserName. The two parameters carry the same value. Rows are deleted outright rather than
        /// flagged with Is_Deleted, and a name that matches nothing still reports success.
        /// </summary>
        public async Task<OperationResult> DeleteUserAsync(string userId)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("delete from [Application_User_Server_Access_Map] where UserID = (select UserID from [Application_User] where UserName=@UserID1); Delete from [Application_User] where UserName = @UserID2;", conn);
                cmd.Parameters.Add("@UserID1", SqlDbType.NVarChar, 100).Value = userId;
                cmd.Parameters.Add("@UserID2", SqlDbType.NVarChar, 100).Value = userId;
                await cmd.ExecuteNonQueryAsync();
                result.Success = true;
                result.Message = userId + " user successfully deleted.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error deleting user {UserId}.", userId);
            }
            return result;
        }

        // 4 lower-case letters + 4-digit number + 2 upper-case letters.
        private static string RandomPassword()
        {
            // GetInt32 has an exclusive upper bound, so 65 to 90 gives 'A' to 'Z', which are then
            // lower-cased. Four draws give something like "kbmt".
            string first = new string(Enumerable.Range(0, 4).Select(_ => (char)System.Security.Cryptography.RandomNumberGenerator.GetInt32(65, 91)).ToArray()).ToLower();
            // The upper bound is exclusive, so the number is always four digits, from 1000 to
            // 9998.
            int num = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 9999);
            // Two upper-case letters from the same range. A full result looks like "kbmt4821QZ",
            // always 10 characters.
            string last = new string(Enumerable.Range(0, 2).Select(_ => (char)System.Security.Cryptography.RandomNumberGenerator.GetInt32(65, 91)).ToArray());
            return first + num + last;
        }

        /// <summary>
        /// The password is generated before the try block, so it is returned even when the update
        /// fails. The update matches on UserName, and a name that matches no row still reports
        /// success with a new password that was never stored.
        /// </summary>
        public async Task<(OperationResult Result, string GeneratedPassword)> ResetPasswordAsync(string userId)
        {
            var result = new OperationResult();
            string newPassword = RandomPassword();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("update [Application_User] set pwd=@Pwd where UserName = @UserID;", conn);
                cmd.Parameters.Add("@Pwd", SqlDbType.NVarChar, 500).Value = CryptoEngine.Encrypt(newPassword, _cryptoKey);
                cmd.Parameters.Add("@UserID", SqlDbType.NVarChar, 100).Value = userId;
                await cmd.ExecuteNonQueryAsync();
                result.Success = true;
                // The new password appears in plain text in the message, so whoever receives this
                // result can pass it to the user.
                result.Message = "User's password has been reset to " + newPassword + " -- please inform the user to log in with this password.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error resetting password for {UserId}.", userId);
            }
            return (result, newPassword);
        }

        /// <summary>
        /// Checks that the user exists and replaces their server access inside one transaction. If
        /// the procedure throws, the transaction is disposed without a commit and is rolled back.
        /// </summary>
        public async Task<OperationResult> SetUserServerAccessAsync(SetUserServerAccessRequest req)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                // Commands on a connection that has an open transaction must be given that
                // transaction. That is why both commands below pass `tx`.
                await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

                await using (var idCmd = new SqlCommand("SELECT COUNT(1) FROM [Application_User] WHERE UserName=@U;", conn, tx))
                {
                    idCmd.Parameters.Add("@U", SqlDbType.NVarChar, 100).Value = req.UserId;
                    // COUNT(1) returns a SQL int, so the unboxing cast to int is valid.
                    int cnt = (int)await idCmd.ExecuteScalarAsync()!;
                    if (cnt == 0)
                    {
                        result.Success = false;
                        result.Message = "User not found.";
                        // An explicit rollback before the early return ends the transaction
                        // without any change.
                        await tx.RollbackAsync();
                        return result;
                    }
                }

                await using (var cmd = new SqlCommand("usp_assign_user_access_to_srvr", conn, tx) { CommandType = CommandType.StoredProcedure })
                {
                    cmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = req.UserId;
                    // A null or empty list is sent as "". The procedure then receives no JobIDs
                    // for this user.
                    cmd.Parameters.Add("@JobID", SqlDbType.NVarChar, -1).Value = string.Join(",", req.ServerJobIds ?? new List<string>());
                    await cmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
                result.Success = true;
                result.Message = "Server access updated for " + req.UserId + ".";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error setting server access for {UserId}.", req.UserId);
            }
            return result;
        }

        /// <summary>
        /// The two arguments act as an entry and its confirmation and are compared only with each
        /// other. When they match, the row for userName is overwritten with the new value, without
        /// reading the stored password.
        /// </summary>
        public async Task<OperationResult> ChangeMyPasswordAsync(string userName, string currentPassword, string newPassword)
        {
            var result = new OperationResult();
            if (currentPassword != newPassword)
            {
                result.Success = false; result.Message = "Entered Password did not match, Please re-enter properly.";
                return result;
            }

            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("update [Application_User] set pwd=@Pwd where UserName = @UserID;", conn);
                // The new password is trimmed before encryption, so " abc " is saved as "abc".
                // Only the untrimmed arguments were compared above.
                cmd.Parameters.Add("@Pwd", SqlDbType.NVarChar, 500).Value = CryptoEngine.Encrypt(newPassword.Trim(), _cryptoKey);
                cmd.Parameters.Add("@UserID", SqlDbType.NVarChar, 100).Value = userName;
                await cmd.ExecuteNonQueryAsync();
                result.Success = true;
                result.Message = "Password reset done successfully.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error changing own password for {UserName}.", userName);
            }
            return result;
        }

        /// <summary>
        /// Starts the purge on a thread-pool task and returns at once. The result only confirms the
        /// start; completion and failure are visible only in the log. The method has no await of
        /// its own, so it completes synchronously.
        /// </summary>
        public async Task<OperationResult> PurgeOldDataAsync(int retainDays)
        {
            var result = new OperationResult();
            try
            {
                // The task is discarded, so nothing waits on it. It opens its own connection
                // instead of using Open(), because the purge runs on after this method has
                // returned.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await using var conn = new SqlConnection(_cs);
                        await conn.OpenAsync();
                        // A 10,000-second timeout allows the purge procedure to run for hours.
                        await using var cmd = new SqlCommand("usp_purge_old_monitoring_data", conn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 10000 };
                        // retainDays is passed unchecked. What the procedure does with zero or
                        // negative values is up to the procedure.
                        cmd.Parameters.Add("@retain", SqlDbType.Int).Value = retainDays;
                        await cmd.ExecuteScalarAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Background purge (usp_purge_old_monitoring_data) failed.");
                    }
                });
                result.Success = true;
                result.Message = "Purge process initiated successfully and is running in the background.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error starting purge.");
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the procedure's parameter cache for all wait types by passing NULL and the
        /// cache mode name. The timeout is 600 seconds because this can scan a lot of data.
        /// </summary>
        public async Task<OperationResult> RefreshParamCacheAsync()
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("exec [usp_get_WaitType_Param_for_WaitType] null,'ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE';", conn) { CommandTimeout = 600 };
                await cmd.ExecuteNonQueryAsync();
                result.Success = true;
                result.Message = "Filter criteria cache updated.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error refreshing param cache.");
            }
            return result;
        }

        /// <summary>
        /// Inner-joins the jobs with their schedules, so a job without a ScheduleDetailMaster row
        /// is not listed. The 1/0 flag is turned into text here, which is why IsMonitoring is read
        /// with GetString.
        /// </summary>
        public async Task<List<MonitoringStatusRowDto>> GetServerMonitoringStatusAsync()
        {
            var list = new List<MonitoringStatusRowDto>();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("select A.JobID, ServerAddress, case Is_Monitoring when 1 then 'Monitoring' else 'Not Monitoring' end Is_Monitoring, ScheduleName from [AlertMe] A with(nolock) inner join ScheduleDetailMaster SM with(nolock) on A.JobID = SM.JobID order by Is_Monitoring desc;", conn);
                cmd.CommandTimeout = 60;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    list.Add(new MonitoringStatusRowDto
                    {
                        JobID = rdr.GetValue(0)?.ToString() ?? "",
                        ServerAddress = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        IsMonitoring = rdr.GetString(2),
                        ScheduleName = rdr.IsDBNull(3) ? "" : rdr.GetString(3)
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading server monitoring status.");
            }
            return list;
        }

        /// <summary>
        /// The procedure's result shape is resolved by column name, not position. A missing column
        /// leaves that field "" on every row instead of throwing.
        /// </summary>
        public async Task<List<MonitoringStatusRowDto>> GetAuditMonitoringStatusAsync()
        {
            var list = new List<MonitoringStatusRowDto>();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("exec usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST_STOP_RESUME';", conn);
                cmd.CommandTimeout = 60;
                await using var rdr = await cmd.ExecuteReaderAsync();
                var cols = rdr.GetColumnSchema().Select(c => c.ColumnName).ToList();
                int idxJob = cols.FindIndex(n => n.Equals("JobID", StringComparison.OrdinalIgnoreCase));
                int idxSrv = cols.FindIndex(n => n.Equals("ServerAddress", StringComparison.OrdinalIgnoreCase));
                // The status column is the first one whose name contains "Monitoring", so it also
                // matches names like Is_Monitoring.
                int idxMon = cols.FindIndex(n => n.IndexOf("Monitoring", StringComparison.OrdinalIgnoreCase) >= 0);
                int idxSch = cols.FindIndex(n => n.Equals("ScheduleName", StringComparison.OrdinalIgnoreCase));
                while (await rdr.ReadAsync())
                {
                    list.Add(new MonitoringStatusRowDto
                    {
                        JobID = idxJob >= 0 && !rdr.IsDBNull(idxJob) ? (rdr.GetValue(idxJob)?.ToString() ?? "") : "",
                        ServerAddress = idxSrv >= 0 && !rdr.IsDBNull(idxSrv) ? rdr.GetString(idxSrv) : "",
                        IsMonitoring = idxMon >= 0 && !rdr.IsDBNull(idxMon) ? (rdr.GetValue(idxMon)?.ToString() ?? "") : "",
                        ScheduleName = idxSch >= 0 && !rdr.IsDBNull(idxSch) ? rdr.GetString(idxSch) : ""
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading audit monitoring status.");
            }
            return list;
        }

        // ── Stop / Resume data pulling (alert or audit) ──
        public async Task<OperationResult> UpdateMonitoringStatusAsync(UpdateMonitoringStatusRequest req)
        {
            // For each selected job, this looks up the job's server and credentials. It then
            // toggles the job's scheduled task, runs the stop or start script on the monitored
            // server, and records the new Is_Monitoring flag. Any Action value other than "stop"
            // is treated as a resume.
            var result = new OperationResult();
            // An empty selection is rejected before any connection is opened.
            if (req.JobIds.Count == 0)
            {
                result.Success = false; result.Message = "Choose one or more Server to update!";
                return result;
            }
            // Results are collected per job. One job failing adds to `errors` and does not stop
            // the remaining jobs.
            var messages = new List<string>();
            var errors = new List<string>();
            try
            {
                using var conn = Open();
                foreach (var jobId in req.JobIds)
                {
                    try
                    {
                        // Server, credentials and OS type of the job.
                        string server = "", userId = "", pwd = "", authType = "SQL Server Authentication", osType = "";
                        // AUDIT jobs read AuditMe_Cred, which has no auth-type column here, so
                        // they always connect with SQL Server Authentication. Alert jobs read
                        // AlertMe, where a NULL auth type defaults in SQL.
                        await using (var cmd = new SqlCommand(req.Kind == "AUDIT"
                            ? "SELECT TOP 1 A.ServerAddress, A.UserID, A.Pwd, ISNULL(A.SQL_Hosted_OSType,'') FROM [AuditMe_Cred] A WITH(nolock) WHERE A.JobID = @J;"
                            : "SELECT TOP 1 A.ServerAddress, A.UserID, A.Pwd, ISNULL(A.SQL_Hosted_OSType,''), ISNULL(A.Login_Authentication_Type,'SQL Server Authentication') FROM [AlertMe] A WITH(nolock) WHERE A.JobID = @J;", conn))
                        {
                            cmd.Parameters.Add("@J", SqlDbType.NVarChar, 100).Value = jobId;
                            await using var rdr = await cmd.ExecuteReaderAsync();
                            if (await rdr.ReadAsync())
                            {
                                server = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                                userId = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                                // The stored password is decrypted with the service key before it
                                // is used in the remote connection string.
                                pwd = rdr.IsDBNull(2) ? "" : CryptoEngine.Decrypt(rdr.GetString(2), _cryptoKey);
                                osType = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                                authType = req.Kind == "AUDIT" ? "SQL Server Authentication" : (rdr.IsDBNull(4) ? "SQL Server Authentication" : rdr.GetString(4));
                            }
                        }
                        // A job without a row, or with a blank server, is reported and skipped
                        // without touching its task or flag.
                        if (string.IsNullOrEmpty(server)) { errors.Add("Job " + jobId + ": server not found."); continue; }

                        // Only alert jobs have their Windows scheduled task toggled. Audit jobs
                        // get an empty name, so the task steps below are skipped for them.
                        string scheduleName = req.Kind == "AUDIT" ? "" : await GetScheduleNameAsync(conn, jobId);

                        if (req.Action == "stop")
                        {
                            // Stop and disable the job's scheduled task.
                            if (!string.IsNullOrEmpty(scheduleName))
                            {
                                // A running instance is stopped first and then disabled, so the
                                // current run ends and no new run starts.
                                ScheduledTaskHelper.StopRunningTask(scheduleName);
                                ScheduledTaskHelper.DisableTask(scheduleName);
                            }
                            messages.Add(server + " - Data pulling frequency disabled");

                            // Managed-database hosts skip the remote script, because both scripts
                            // act on server-scoped sessions and audit specifications.
                            if (osType != "SQL Database (ManagedDB)")
                            {
                                // Stop the extended event sessions or the server audit on the monitored server.
                                string r = req.Kind == "AUDIT"
                                    ? await ExecScalarOnRemoteAsync(authType, server, "master", userId, pwd, QryStopAuditing)
                                    : await ExecScalarOnRemoteAsync(authType, server, "master", userId, pwd, QryStopDeadlockAndLongQuery);
                                // The remote script's message, or the connection error text, is
                                // added as a plain message, never as an error.
                                messages.Add(r);
                            }
                            // The flag is written regardless of the remote result, because
                            // ExecScalarOnRemoteAsync returns failures as text instead of
                            // throwing.
                            await UpdateJobMonitoringFlagAsync(conn, jobId, false, req.Kind);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(scheduleName))
                            {
                                ScheduledTaskHelper.EnableTask(scheduleName);
                            }
                            messages.Add(server + " - Data pulling frequency enabled");

                            if (osType != "SQL Database (ManagedDB)")
                            {
                                string r = req.Kind == "AUDIT"
                                    ? await ExecScalarOnRemoteAsync(authType, server, "master", userId, pwd, QryStartAuditing)
                                    : await ExecScalarOnRemoteAsync(authType, server, "master", userId, pwd, QryStartDeadlockAndLongQuery);
                                messages.Add(r);
                            }
                            await UpdateJobMonitoringFlagAsync(conn, jobId, true, req.Kind);
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add("Job " + jobId + ": " + ex.Message);
                    }
                }

                // Success is true only when no job reached `errors`. The message joins everything
                // with " | ", for example "srvA - Data pulling frequency disabled | extended event
                // stopped | ERRORS: Job 7: server not found.".
                result.Success = errors.Count == 0;
                result.Message = string.Join(" | ", messages) + (errors.Count > 0 ? " | ERRORS: " + string.Join(" | ", errors) : "");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error updating monitoring status.");
            }
            return result;
        }

        /// <summary>
        /// Returns "" when the job has no schedule row. That makes the caller skip the
        /// scheduled-task calls.
        /// </summary>
        private static async Task<string> GetScheduleNameAsync(SqlConnection conn, string jobId)
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 ScheduleName FROM ScheduleDetailMaster WHERE JobID=@J;", conn);
            cmd.Parameters.Add("@J", SqlDbType.NVarChar, 100).Value = jobId;
            return (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        /// <summary>
        /// The table name is interpolated, but it can only be one of the two literals chosen on
        /// this line. JobID and the flag stay parameterised.
        /// </summary>
        private static async Task UpdateJobMonitoringFlagAsync(SqlConnection conn, string jobId, bool isMonitoring, string kind)
        {
            string table = kind == "AUDIT" ? "AuditMe_Cred" : "AlertMe";
            await using var cmd = new SqlCommand($"update [{table}] set [Is_Monitoring] = @M where JobID = @J;", conn);
            cmd.Parameters.Add("@M", SqlDbType.Bit).Value = isMonitoring;
            cmd.Parameters.Add("@J", SqlDbType.NVarChar, 100).Value = jobId;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Credential lookup shared by the Extended Event functions — AlertMe row by JobID.</summary>
        private async Task<(string Server, string UserId, string Pwd, string OsType, string ExEvDrive, string AuthType)> GetServerCredentialAsync(string jobId)
        {
            // Opens its own connection for the lookup. When the JobID has no row, it returns blank
            // fields with SQL Server Authentication, and callers treat a blank server as "not
            // found".
            using var conn = Open();
            await using var cmd = new SqlCommand("SELECT TOP 1 [ServerAddress],[UserID],[Pwd],SQL_Hosted_OSType,Extended_Event_File_Drive_Location,Login_Authentication_Type FROM [AlertMe] with(nolock) WHERE JobID = @J;", conn);
            cmd.Parameters.Add("@J", SqlDbType.NVarChar, 100).Value = jobId;
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (await rdr.ReadAsync())
                return (rdr.IsDBNull(0) ? "" : rdr.GetString(0),
                        rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        rdr.IsDBNull(2) ? "" : CryptoEngine.Decrypt(rdr.GetString(2), _cryptoKey),
                        rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                        rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                        rdr.IsDBNull(5) ? "SQL Server Authentication" : rdr.GetString(5));
            return ("", "", "", "", "", "SQL Server Authentication");
        }

        // ── Extended Event / Blocking monitor ────────────
        public async Task<ExtendedEventStatusDto> GetExtendedEventStatusAsync(string jobId, string? azureDatabase)
        {
            // Reports the startup state of the two extended-event sessions on the job's server.
            // For managed-database hosts it also lists the configured databases so a caller can
            // pick one.
            var dto = new ExtendedEventStatusDto();
            var (server, userId, pwd, osType, exEvDrive, authType) = await GetServerCredentialAsync(jobId);
            // Only the exact OS type text "SQL Database (ManagedDB)" marks a managed host, the
            // same test used by the other extended-event methods.
            dto.IsManagedDb = osType == "SQL Database (ManagedDB)";

            if (dto.IsManagedDb)
            {
                // Database list for managed DB hosts.
                try
                {
                    using var conn = Open();
                    // The stored AzureManagedSQLDB_Name value is a comma-separated list that
                    // fn_split turns into one row per database name.
                    await using var cmd = new SqlCommand("select value as DB_Name from dbo.[fn_split]((select [AzureManagedSQLDB_Name] from [AlertMe] with(nolock) where JobID = @J),',');", conn);
                    cmd.Parameters.Add("@J", SqlDbType.NVarChar, 100).Value = jobId;
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync()) dto.AzureDatabases.Add(rdr.GetValue(0)?.ToString() ?? "");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error loading Azure managed DB list for job {JobId}.", jobId);
                }
            }

            // The database list is loaded before this check, so it is still returned even when the
            // server address is missing.
            if (string.IsNullOrEmpty(server)) return dto;

            // The target database is chosen in order: the requested database, then the first
            // listed one, then master. Non-managed hosts always use master.
            string targetDb = dto.IsManagedDb ? (azureDatabase ?? dto.AzureDatabases.FirstOrDefault() ?? "master") : "master";
            // Each column is a subquery on the session catalog. Startup_state 1 gives "Running", 0
            // gives "Stop", and a missing session gives NULL, which is reported as "Unknown"
            // below. Managed hosts read database-scoped sessions, and all others read
            // server-scoped sessions.
            string statusSql = dto.IsManagedDb
                ? "select (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end from sys.database_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') Blocked, (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end from sys.database_event_sessions where name = 'SQLPlanner_long_queries') LongQry;"
                : "select (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') Blocked, (select Case when startup_state = 1 then 'Running' when startup_state = 0 then 'Stop' else 'Unknown' end from sys.server_event_sessions where name = 'SQLPlanner_long_queries') LongQry;";

            try
            {
                var cs = BuildRemoteConnectionString(authType, server, targetDb, userId, pwd);
                await using var conn = new SqlConnection(cs);
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(statusSql, conn) { CommandTimeout = 30 };
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    dto.DeadlockStatus = rdr.IsDBNull(0) ? "Unknown" : rdr.GetString(0);
                    dto.LongQueryStatus = rdr.IsDBNull(1) ? "Unknown" : rdr.GetString(1);
                }
            }
            catch (Exception ex)
            {
                // Any connection or query failure is written into both status fields, so the
                // screen shows the error text in place of a state.
                dto.DeadlockStatus = dto.LongQueryStatus = "Error: " + ex.Message;
            }
            return dto;
        }

        /// <summary>
        /// Builds a stop, start or recreate script for either the deadlock session or the
        /// long-query session and runs it on the job's server. An unknown action throws inside the
        /// try block and is returned as a failed result.
        /// </summary>
        public async Task<OperationResult> RunExtendedEventActionAsync(ExtendedEventActionRequest req)
        {
            var result = new OperationResult();
            var (server, userId, pwd, osType, exEvDrive, authType) = await GetServerCredentialAsync(req.JobId);
            if (string.IsNullOrEmpty(server)) { result.Success = false; result.Message = "Server not found for the selected job."; return result; }

            // The deadlock session is always handled on master at server scope. Only the
            // long-query branch below can switch to a managed database.
            string targetDb = "master";
            try
            {
                string sql;
                if (req.Target == "deadlock")
                {
                    // Stop acts only when the session's startup_state is 1, and start only when it
                    // is 0. Repeating the same action therefore returns the "already" message
                    // instead of failing.
                    sql = req.Action switch
                    {
                        "stop" => "IF EXISTS (SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') BEGIN if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') = 1 begin ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER WITH(STARTUP_STATE = Off); Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER STATE = STOP; select 'extended event stopped' end else begin select 'extended event could not stopped or already stopped or it does not exist in this server' end end",
                        "start" => "IF EXISTS (SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') BEGIN if (select startup_state from sys.server_event_sessions where name = 'SQLPlanner_Deadlock_blocked_process') = 0 begin ALTER EVENT SESSION[SQLPlanner_Deadlock_blocked_process] ON SERVER WITH(STARTUP_STATE = On); Alter EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER STATE = START; select 'extended event Started' end else begin select 'extended event could not Started or already Started or it does not exist in this server' end end",
                        "recreate" => BuildDeadlockRecreateSql(osType, exEvDrive, req.JobId),
                        _ => throw new InvalidOperationException("Unknown action.")
                    };
                }
                else
                {
                    // For managed hosts the script runs in the requested database, because the
                    // long-query session is database-scoped there. Without a requested database it
                    // stays on master.
                    if (osType == "SQL Database (ManagedDB)" && !string.IsNullOrEmpty(req.AzureDatabase)) targetDb = req.AzureDatabase;
                    // The threshold in seconds is converted to microseconds for the event filters,
                    // with a minimum of 1 second. An input of 5 gives 5,000,000, and 0 or a
                    // negative value gives 1,000,000.
                    sql = req.Action switch
                    {
                        "stop" => BuildLongQueryStopStartSql(osType, stop: true),
                        "start" => BuildLongQueryStopStartSql(osType, stop: false),
                        "recreate" => BuildLongQueryRecreateSql(osType, exEvDrive, req.JobId, Math.Max(1, req.LongRunningQuerySeconds) * 1_000_000),
                        _ => throw new InvalidOperationException("Unknown action.")
                    };
                }
                // Failures on the remote side come back as this text. Success is still set true,
                // so the message is what tells success from failure.
                string r = await ExecScalarOnRemoteAsync(authType, server, targetDb, userId, pwd, sql);
                result.Success = true;
                result.Message = r;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error running Extended Event action for job {JobId}.", req.JobId);
            }
            return result;
        }

        /// <summary>
        /// Builds a batch that drops and recreates the deadlock and blocked-process session with a
        /// file target, sets the blocked-process option to 5, and starts the session. Single quotes
        /// in the drive value and the job ID are doubled because both are embedded in SQL string
        /// literals.
        /// </summary>
        private static string BuildDeadlockRecreateSql(string osType, string exEvDrive, string jobId)
        {
            exEvDrive = (exEvDrive ?? "").Replace("'", "''");
            // Dashes are removed from the JobID to form the file-name suffix. For example, "ab-cd"
            // becomes "abcd".
            string jobIdDash = jobId.Replace("-", "").Replace("'", "''");
            // On Windows hosts the drive value is a letter, and the folder is created first with
            // xp_create_subdir. Other hosts get no folder step.
            string createXpDir = osType == "WINDOWS" ? "EXEC master.sys.xp_create_subdir '" + exEvDrive + ":\\SQLPlanner_dir_Deadlock_detect' " : "";
            // With drive "E" and job "ab-cd", Windows gives
            // "E:\SQLPlanner_dir_Deadlock_detect\SQLPlanner_Deadlock_detection_data_abcd.xel".
            // Other hosts prefix the stored value directly, so that value must already end with a
            // path separator.
            string fileTarget = osType == "WINDOWS" ? exEvDrive + ":\\SQLPlanner_dir_Deadlock_detect\\SQLPlanner_Deadlock_detection_data_" + jobIdDash + ".xel" : exEvDrive + "SQLPlanner_Deadlock_detection_data_" + jobIdDash + ".xel";
            // Windows hosts use RECONFIGURE WITH OVERRIDE. Other hosts use plain RECONFIGURE.
            string reconfig = osType == "WINDOWS" ? "RECONFIGURE WITH OVERRIDE" : "RECONFIGURE";
            // The whole batch runs inside TRY/CATCH and always ends with a single SELECT of @msg.
            // The caller receives either the success text or error_message() as its scalar.
            return "declare @msg nvarchar(1000) = ''" +
                   " begin try IF EXISTS (SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_Deadlock_blocked_process') begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process" +
                   " ON SERVER; end " + createXpDir +
                   "CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER" +
                   " ADD EVENT sqlserver.blocked_process_report (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text)), ADD EVENT sqlserver.xml_deadlock_report (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text))" +
                   " ADD TARGET package0.asynchronous_file_target (SET filename = N'" + fileTarget + "', max_file_size=(10), max_rollover_files=4) WITH (MAX_DISPATCH_LATENCY = 10SECONDS, STARTUP_STATE=ON)" +
                   " EXEC sp_configure 'show advanced options', 1; " + reconfig + "; EXEC sp_configure 'blocked_process', '5'; " + reconfig + "; ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START; set @msg = 'Extended Event - SQLPlanner_Deadlock_blocked_process - were dropped and recreated successfully.' select @msg end try" +
                   " begin catch select @msg = error_message() select @msg end catch";
        }

        /// <summary>STOP/START script for the long-query session, scoped to the database on managed DB hosts and to the server elsewhere.</summary>
        private static string BuildLongQueryStopStartSql(string osType, bool stop)
        {
            // Builds the stop or start batch for the long-query session. The scope keyword and the
            // catalog view follow the host type: DATABASE for managed hosts, SERVER elsewhere.
            bool managedDb = osType == "SQL Database (ManagedDB)";
            string scopeKeyword = managedDb ? "Database" : "SERVER";
            string sessionCatalog = managedDb ? "sys.database_event_sessions" : "sys.server_event_sessions";
            // The script acts only when the session is in the opposite state. Stopping requires
            // startup_state 1 and starting requires 0.
            int wantState = stop ? 1 : 0;
            string offOn = stop ? "Off" : "On";
            string startStop = stop ? "STOP" : "START";
            string startedLabel = stop ? "extended event stopped" : "extended event Started";
            string doNotStartedLabel = stop ? "extended event could not stopped or already stopped or it does not exist in this server" : "extended event could not Started or already Started or it does not exist in this server";
            return $"IF EXISTS (SELECT name FROM {sessionCatalog} WHERE name = 'SQLPlanner_long_queries') BEGIN " +
                   $"if (select startup_state from {sessionCatalog} where name = 'SQLPlanner_long_queries') = {wantState} begin " +
                   $"ALTER EVENT SESSION [SQLPlanner_long_queries] ON {scopeKeyword} WITH(STARTUP_STATE = {offOn}); " +
                   $"Alter EVENT SESSION SQLPlanner_long_queries ON {scopeKeyword} STATE = {startStop}; " +
                   $"select '{startedLabel}' end else begin select '{doNotStartedLabel}' end end";
        }

        /// <summary>
        /// Builds a batch that drops and recreates the long-query session. It captures completed
        /// RPCs, batches and statements whose duration exceeds durationMicroseconds, whose CPU time
        /// exceeds 200 and which are not system sessions. Managed hosts get a database-scoped
        /// session with an in-memory ring buffer. Other hosts get a server-scoped session with a
        /// rolling file target.
        /// </summary>
        private static string BuildLongQueryRecreateSql(string osType, string exEvDrive, string jobId, int durationMicroseconds)
        {
            // Single quotes are doubled because the drive and the job ID end up inside N'...'
            // file-name literals.
            exEvDrive = (exEvDrive ?? "").Replace("'", "''");
            string jobIdDash = jobId.Replace("-", "").Replace("'", "''");
            bool managedDb = osType == "SQL Database (ManagedDB)";
            string scopeKeyword = managedDb ? "Database" : "SERVER";
            // The managed-database action list omits collect_system_time and session_nt_username,
            // which the server-scoped list includes.
            string actions = managedDb
                ? "ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)"
                : "ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)";
            // Managed hosts return early with a ring-buffer target capped at 300 events, so no
            // drive, folder or file settings apply to them.
            if (managedDb)
            {
                return "declare @msg nvarchar(1000) = ''" +
                       " begin try IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_long_queries') begin DROP EVENT SESSION SQLPlanner_long_queries ON Database; end" +
                       " CREATE EVENT SESSION [SQLPlanner_long_queries] ON DATABASE " +
                       $"ADD EVENT sqlserver.rpc_completed (SET collect_statement = (1) {actions} WHERE([package0].[greater_than_uint64]([duration], ({durationMicroseconds})) and [result] = (2) AND [package0].[greater_than_uint64]([logical_reads],(0)) AND[package0].[greater_than_uint64]([cpu_time],(200)) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
                       $"ADD EVENT sqlserver.sql_batch_completed ({actions} WHERE([duration] > ({durationMicroseconds}) AND [cpu_time] > (200) AND[package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                       $"ADD EVENT sqlserver.sql_statement_completed ({actions} WHERE([package0].[greater_than_int64]([duration], ({durationMicroseconds})) AND ([package0].[greater_than_uint64]([cpu_time],(200)) AND[package0].[greater_than_uint64]([logical_reads],(0))) AND [sqlserver].[is_system] = (0))) " +
                       "ADD TARGET package0.ring_buffer(SET max_events_limit = (300), max_memory = (31040)) WITH(MAX_MEMORY = 4096 KB, EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 10 SECONDS, MAX_EVENT_SIZE = 0 KB, MEMORY_PARTITION_MODE = NONE, TRACK_CAUSALITY = OFF, STARTUP_STATE = ON) ALTER EVENT SESSION [SQLPlanner_long_queries]" +
                       " ON Database STATE = START; set @msg = 'Extended Event - SQLPlanner_long_queries - were dropped and recreated successfully.' select @msg end try begin catch select @msg = error_message() select @msg end catch";
            }
            // On Windows the long-query files share the same folder as the deadlock files, so the
            // folder is created only if the deadlock recreate never ran.
            string createXpDir = osType == "WINDOWS" ? "EXEC master.sys.xp_create_subdir '" + exEvDrive + ":\\SQLPlanner_dir_Deadlock_detect' " : "";
            string fileTarget = osType == "WINDOWS" ? exEvDrive + ":\\SQLPlanner_dir_Deadlock_detect\\SQLPlanner_long_queries_" + jobIdDash + ".xel" : exEvDrive + "SQLPlanner_long_queries_" + jobIdDash + ".xel";
            // The file target settings differ by host type. Windows uses 100 MB files with 10
            // rollovers and a 10-second dispatch latency, and other hosts use 250 MB files with 4
            // rollovers and 30 seconds.
            int maxFileSize = osType == "WINDOWS" ? 100 : 250;
            int maxRollover = osType == "WINDOWS" ? 10 : 4;
            int maxDispatchLatency = osType == "WINDOWS" ? 10 : 30;
            return "declare @msg nvarchar(1000) = ''" +
                   " begin try IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries') begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end " + createXpDir +
                   "CREATE EVENT SESSION [SQLPlanner_long_queries] ON SERVER" +
                   " ADD EVENT sqlserver.rpc_completed(SET collect_statement = (1) " + actions + " " +
                   $"WHERE([package0].[greater_than_uint64]([duration], ({durationMicroseconds})) AND ([result] = (2) AND [package0].[greater_than_uint64]([logical_reads],(0)) AND [package0].[greater_than_uint64]([cpu_time],(200))) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), " +
                   $"ADD EVENT sqlserver.sql_batch_completed ({actions} WHERE([duration] > ({durationMicroseconds}) AND [cpu_time] > (200) AND [package0].[equal_boolean]([sqlserver].[is_system], (0)))), " +
                   $"ADD EVENT sqlserver.sql_statement_completed ({actions} WHERE([package0].[greater_than_int64]([duration], ({durationMicroseconds})) AND ([package0].[greater_than_uint64]([cpu_time],(200)) AND [package0].[greater_than_uint64]([logical_reads],(0))) AND [sqlserver].[is_system] = (0))) " +
                   $"ADD TARGET package0.asynchronous_file_target(SET filename = N'{fileTarget}', max_file_size = ({maxFileSize}), max_rollover_files = ({maxRollover})) " +
                   $"WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = {maxDispatchLatency} SECONDS, STARTUP_STATE = ON) " +
                   "ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START; set @msg = 'Extended Event - SQLPlanner_long_queries - were dropped and recreated successfully.' select @msg end try begin catch select @msg = error_message() select @msg end catch";
        }

        /// <summary>
        /// Runs on the caller's already-open connection. A missing EMAILSETTING row or a NULL value
        /// both come back as "".
        /// </summary>
        internal static async Task<string> GetEmailSettingValueAsync(SqlConnection conn, string key)
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 val FROM ApplicationConfiguration WHERE ParameterDetails = 'EMAILSETTING' AND [Keys] = @k;", conn);
            cmd.Parameters.Add("@k", SqlDbType.NVarChar).Value = key;
            var v = await cmd.ExecuteScalarAsync();
            return v == null || v == DBNull.Value ? "" : v.ToString()!;
        }

        // ── Email escalation (server-wide) ──

        public async Task<EmailEscalationDto> GetEmailEscalationAsync()
        {
            // Loads both escalation lists in one round trip, as two separate result sets.
            var dto = new EmailEscalationDto();
            try
            {
                using var conn = Open();
                // First result set: first-level escalation; second result set: second-level escalation.
                await using var cmd = new SqlCommand(
                    "SELECT TOP 1 val FROM ApplicationConfiguration With(nolock) WHERE Keys = 'SERVER_ADMIN_FIRST_LEVEL_ESCALATION' and parameterdetails = 'OS_SERVERS_EMAIL_RECEIPIENT';" +
                    "SELECT TOP 1 val FROM ApplicationConfiguration With(nolock) WHERE Keys = 'SERVER_ADMIN_SECOND_LEVEL_ESCALATION' and parameterdetails = 'OS_SERVERS_EMAIL_RECEIPIENT';", conn);
                cmd.CommandTimeout = 30;
                await using var rdr = await cmd.ExecuteReaderAsync();
                // Only the first row of each result set is used. A missing row leaves that level
                // unchanged in the DTO.
                if (await rdr.ReadAsync())
                {
                    dto.FirstLevelEmails = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                }
                // NextResultAsync moves past the first SELECT. Without it, the second query's
                // value would never be read.
                if (await rdr.NextResultAsync() && await rdr.ReadAsync())
                {
                    dto.SecondLevelEmails = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading email escalation settings.");
            }
            return dto;
        }

        /// <summary>
        /// Treats any address that fails to parse, or does not round-trip exactly, as invalid.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private static bool ValidateEmailList(string emailList)
        {
            if (string.IsNullOrWhiteSpace(emailList)) return true; // a single blank is always valid
            return emailList.Split(';', StringSplitOptions.RemoveEmptyEntries)
                            .Select(e => e.Trim())
                            .Where(e => e.Length > 0)
                            .All(IsValidEmail);
        }

        /// <summary>
        /// Both levels are trimmed and validated before any database work. At least one level must
        /// be non-blank, and each non-blank level must be a valid semicolon-separated list.
        /// </summary>
        public async Task<OperationResult> SaveEmailEscalationAsync(SaveEmailEscalationRequest req)
        {
            var result = new OperationResult();
            string first = (req.FirstLevelEmails ?? "").Trim();
            string second = (req.SecondLevelEmails ?? "").Trim();

            if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second))
            {
                result.Success = false; result.Message = "Please enter at least one email address for escalation.";
                return result;
            }
            if (!string.IsNullOrWhiteSpace(first) && !ValidateEmailList(first))
            {
                result.Success = false; result.Message = "Invalid email format in First Level Escalation. Please check your email addresses.";
                return result;
            }
            if (!string.IsNullOrWhiteSpace(second) && !ValidateEmailList(second))
            {
                result.Success = false; result.Message = "Invalid email format in Second Level Escalation. Please check your email addresses.";
                return result;
            }

            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("usp_win_server_usereMailID_to_receive_alert", conn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 300
                };
                // A blank field is stored as NULL.
                cmd.Parameters.Add("@SERVER_ADMIN_FIRST_LEVEL_ESCALATION", SqlDbType.NVarChar, 4000).Value = string.IsNullOrWhiteSpace(first) ? (object)DBNull.Value : first;
                cmd.Parameters.Add("@SERVER_ADMIN_SECOND_LEVEL_ESCALATION", SqlDbType.NVarChar, 4000).Value = string.IsNullOrWhiteSpace(second) ? (object)DBNull.Value : second;
                // Success depends on the affected-row count. ExecuteNonQuery returns -1 when the
                // procedure suppresses row counts, which this check reports as a failure.
                int rows = await cmd.ExecuteNonQueryAsync();
                result.Success = rows > 0;
                result.Message = result.Success ? "Email escalation settings saved successfully!" : "Failed to save email escalation settings. Please try again.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error saving email escalation settings.");
            }
            return result;
        }

        // ── OS/Server monitoring scheduled tasks ──

        public Task<OperationResult> CreateOsMonitorJobsAsync(int frequencyMinutes)
        {
            // The work is synchronous and the result is wrapped with Task.FromResult. Four
            // recurring tasks are registered. Only the data-pull task uses the requested
            // frequency, with a minimum of 1, and the other three get 1. Registration problems
            // collected in `errors` become warnings on a result that still reports success.
            var result = new OperationResult();
            var errors = new List<string>();
            try
            {
                // Each task receives a different fourth argument string along with the OS or
                // console application path. A missing path is passed as "".
                ScheduledTaskHelper.RegisterRecurringTask("SQLMaint_WinOS_Server_Mon_DataPull",
                    "SQL Planner: pulls Windows server monitoring data.", _osConsoleAppPath ?? "", "scheduled", Math.Max(1, frequencyMinutes), errors);
                ScheduledTaskHelper.RegisterRecurringTask("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks",
                    "SQL Planner: orchestrates server alerting checks.", _consoleAppPath ?? "", "USP_ORCHESTRATE_SERVER_ALERTING_CHECKS", 1, errors);
                ScheduledTaskHelper.RegisterRecurringTask("SQLMaint_WinOS_Server_alert_email_sender",
                    "SQL Planner: sends Windows server alert emails.", _osConsoleAppPath ?? "", "alert_email_sender", 1, errors);
                ScheduledTaskHelper.RegisterRecurringTask("SQLMaint_WinOS_Server_EventLog_Mon_scheduled",
                    "SQL Planner: scheduled Windows event-log monitoring.", _osConsoleAppPath ?? "", "event_log_mon_scheduled", 1, errors);

                result.Success = true;
                result.Message = "Server Monitoring job (SQLMaint_WinOS_Server_Mon_DataPull) scheduled successfully"
                    + (errors.Count > 0 ? " -- with warnings: " + string.Join(" | ", errors) : ".");
            }
            catch (Exception ex)
            {
                result.Success = false; result.Message = ex.Message;
                _logger.LogError(ex, "Error creating OS monitor jobs.");
            }
            return Task.FromResult(result);
        }

        public Task<OperationResult> StopOsMonitorJobsAsync()
        {
            // Stops and disables only the data-pull and orchestration tasks. The alert-email and
            // event-log tasks registered by CreateOsMonitorJobsAsync keep running. The method
            // reports success without inspecting any outcome.
            ScheduledTaskHelper.StopRunningTask("SQLMaint_WinOS_Server_Mon_DataPull");
            ScheduledTaskHelper.DisableTask("SQLMaint_WinOS_Server_Mon_DataPull");
            ScheduledTaskHelper.StopRunningTask("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks");
            ScheduledTaskHelper.DisableTask("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks");
            return Task.FromResult(new OperationResult { Success = true, Message = "Server Monitoring job (SQLMaint_WinOS_Server_Mon_DataPull) stopped and disabled." });
        }

        public Task<OperationResult> ResumeOsMonitorJobsAsync()
        {
            // Re-enables the same two tasks that the stop method disabled, and likewise always
            // reports success.
            ScheduledTaskHelper.EnableTask("SQLMaint_WinOS_Server_Mon_DataPull");
            ScheduledTaskHelper.EnableTask("SQLMaint_WinOS_Server_Mon_orchestrate_server_alerting_checks");
            return Task.FromResult(new OperationResult { Success = true, Message = "Server Monitoring job (SQLMaint_WinOS_Server_Mon_DataPull) enabled successfully." });
        }

        // ── Satellite server link ──
        public async Task<SatelliteSettingsDto> GetSatelliteSettingsAsync()
        {
            // Reads the single SATELLITE_SERVER row. If there is no row, or an error occurs, both
            // names stay at their defaults.
            var dto = new SatelliteSettingsDto();
            try
            {
                using var conn = Open();
                await using var cmd = new SqlCommand("SELECT TOP 1 [Keys], val FROM [ApplicationConfiguration] WHERE ParameterDetails = 'SATELLITE_SERVER';", conn);
                await using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    // The database name is stored in [Keys], the server name in val.
                    dto.DbName = (rdr.IsDBNull(0) ? "" : rdr.GetString(0)).Trim('[', ']');
                    dto.ServerName = (rdr.IsDBNull(1) ? "" : rdr.GetString(1)).Trim('[', ']');
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading satellite settings.");
            }
            return dto;
        }

        // Runs `create_linked_serer`, then probes the satellite database directly; returns "YES" on success.
        private async Task<string> CreateSatelliteLinkedServerAsync(string server, string userId, string password, string dbName)
        {
            try
            {
                // The local connection is disposed before the probe, so the procedure's work is
                // finished before the remote connection is tried.
                using (var conn = Open())
                {
                    await using var cmd = new SqlCommand("create_linked_serer", conn) { CommandType = CommandType.StoredProcedure };
                    cmd.Parameters.AddWithValue("@server", server);
                    cmd.Parameters.AddWithValue("@user", userId);
                    cmd.Parameters.AddWithValue("@pwd", password);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Brief settle delay before the probe.
                await Task.Delay(500);

                // The probe connects directly to the satellite with SQL authentication and the
                // same credentials given to the procedure.
                var lcs = $"Data Source={server};Initial Catalog={dbName};User ID={userId};Password={password};TrustServerCertificate=True;Encrypt=False;";
                await using (var lconn = new SqlConnection(lcs))
                {
                    await lconn.OpenAsync();
                    // A closing bracket in the database name is doubled so the name stays inside
                    // the [..] identifier. Only a scalar of exactly "1" yields "YES".
                    await using var lcmd = new SqlCommand("use [" + (dbName ?? "").Replace("]", "]]") + "]; Select 1 as output_;", lconn);
                    return (await lcmd.ExecuteScalarAsync())?.ToString() == "1" ? "YES" : "Error";
                }
            }
            catch (Exception ex)
            {
                // Any failure in either step returns this text instead of "YES". The caller shows
                // it as the failure message.
                return "Linked Server could not be created, Error - " + ex.Message;
            }
        }

        /// <summary>
        /// Probes the satellite link first, and saves nothing unless the probe returns "YES". It
        /// then stores the names, creates or updates the sync job records, and re-registers the
        /// upload task.
        /// </summary>
        public async Task<OperationResult> AddSatelliteServerAsync(AddSatelliteServerRequest req)
        {
            var result = new OperationResult();
            try
            {
                string probe = await CreateSatelliteLinkedServerAsync(req.ServerName, req.UserId, req.Password, req.DbName);
                // Any text other than "YES", whether "Error" or an exception message, stops the
                // method before any setting is written.
                if (probe != "YES")
                {
                    result.Success = false;
                    result.Message = probe;
                    return result;
                }

                using var conn = Open();

                // Save the satellite database and server names.
                await using (var cmd = new SqlCommand("update [ApplicationConfiguration] set [Keys] = @DbKey, val = @SrvVal where ParameterDetails = 'SATELLITE_SERVER';", conn))
                {
                    // Both names are wrapped in square brackets, which GetSatelliteSettingsAsync
                    // trims off again. This is an update only, so nothing is saved if no
                    // SATELLITE_SERVER row exists.
                    cmd.Parameters.Add("@DbKey", SqlDbType.NVarChar).Value = "[" + req.DbName + "]";
                    cmd.Parameters.Add("@SrvVal", SqlDbType.NVarChar).Value = "[" + req.ServerName + "]";
                    await cmd.ExecuteNonQueryAsync();
                }

                // Create the sync job, its configuration and schedule once; afterwards only update site name and email.
                await using (var cmd = new SqlCommand(
                    "if not exists (select 1 from [JobMaster] where JobName = 'SYNC_MONITORING_DATA_TO_SATELLITE') " +
                    "begin " +
                    "insert into [JobMaster](JobID, JobName, JobDescription, JobType, CreateDate, JobExecutionStatusEmailRecepient) values('C5AFE56E-D4E9-47E6-A470-000084051232', 'SYNC_MONITORING_DATA_TO_SATELLITE', @Site, 51, GETDATE(), @Email) " +
                    "insert into [BackupJobConfiguration]([BackupID], [JobID], [ShowPreparedSQL], JobExecutionStatusEmailRecepient) values(newid(), 'C5AFE56E-D4E9-47E6-A470-000084051232', ' exec [usp_upload_sqlPlanner_data_to_satellite] ', @Email) " +
                    "insert into [ScheduleDetailMaster] ([ScheduleID],[JobID],[ScheduleName], [ScheduleStartDateTime],[Sch_Description],[Frequency]) values(newid(), 'C5AFE56E-D4E9-47E6-A470-000084051232', 'SQLMaint_Upload_To_Satellite', getdate(), @Desc, @Freq) " +
                    "end else begin update [JobMaster] set JobExecutionStatusEmailRecepient = @Email, JobDescription = @Site where JobName = 'SYNC_MONITORING_DATA_TO_SATELLITE' update [BackupJobConfiguration] set JobExecutionStatusEmailRecepient = @Email where JobID = 'C5AFE56E-D4E9-47E6-A470-000084051232' end;", conn))
                {
                    // @Desc and @Freq are used only in the insert branch. The stored schedule
                    // frequency is therefore set the first time only, while later calls update
                    // just the site name and email.
                    cmd.Parameters.Add("@Site", SqlDbType.NVarChar).Value = req.LocalSiteName ?? "";
                    cmd.Parameters.Add("@Email", SqlDbType.NVarChar).Value = req.SyncErrorEmail ?? "";
                    cmd.Parameters.Add("@Desc", SqlDbType.NVarChar).Value = "Occurs at every " + req.FrequencyMinutes + " Minutes";
                    cmd.Parameters.Add("@Freq", SqlDbType.NVarChar).Value = req.FrequencyMinutes.ToString();
                    await cmd.ExecuteNonQueryAsync();
                }

                // Re-register the upload task with the chosen frequency.
                var errors = new List<string>();
                // The task is deleted and registered again, so the requested frequency applies to
                // the Windows task on every call. This holds even though the stored schedule row
                // keeps its first value.
                ScheduledTaskHelper.DeleteTask("SQLMaint_Upload_To_Satellite");
                // The task argument is the same fixed JobID that the SQL above inserts. This ties
                // the scheduled run to that job's configuration row.
                ScheduledTaskHelper.RegisterRecurringTask("SQLMaint_Upload_To_Satellite",
                    "SQL Planner: syncs monitoring data to the satellite server.", _consoleAppPath ?? "",
                    "C5AFE56E-D4E9-47E6-A470-000084051232", req.FrequencyMinutes, errors);

                // Registration problems are added as warnings. The linked server and settings are
                // already saved at this point, so the result still reports success.
                result.Success = true;
                result.Message = "Linked Server successfully created"
                    + (errors.Count > 0 ? " -- with warnings: " + string.Join(" | ", errors) : ".");
            }
            catch (Exception ex)
            {
                result.Success = false; result.Message = ex.Message;
                _logger.LogError(ex, "Error adding satellite server.");
            }
            return result;
        }
    }
}
