/*
 * Answers a free-text question with a dashboard of result grids. GenerateDashboardAsync sends the
 * question and the first catalog entries to the configured model through CallModelAsync. Each
 * query the model picks goes to RunWidgetAsync, which runs ValidateQuerySafetyAsync on it first,
 * then executes it under the saved read-only login if one is saved. Settings come from
 * ApplicationConfiguration rows filed under the AI_Related_Settings group and are read again on
 * each call. The read-only login can be created, saved encrypted and tested here, and a permission
 * script is produced for running it by hand.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// AI Dashboard: the configured model picks queries from the bundled query catalog for a
    /// question; each query passes the read-only safety check and runs against the repository
    /// under the saved read-only login (the repository connection when none is saved). Results
    /// come back as grids.
    /// </summary>
    public class AiDashboardService : IAiDashboardService
    {
        /// <summary>
        /// Value of ParameterDetails that groups every AI setting row, both when reading them and
        /// when saving the read-only login.
        /// </summary>
        private const string AiSettings = "AI_Related_Settings";
        private const string ReadOnlyLoginKey = "AI_ReadOnly_LoginName";
        private const string ReadOnlyPasswordKey = "AI_ReadOnly_Password";
        /// <summary>
        /// Caps how many widgets one dashboard runs. It is stated in the system prompt and also
        /// enforced when the reply is parsed.
        /// </summary>
        private const int MaxWidgets = 6;
        /// <summary>
        /// Only the first 80 catalog entries go into the prompt, so the model cannot pick entries
        /// past that point by seeing them. It can still name one by catalogId.
        /// </summary>
        private const int MaxCatalogInPrompt = 80;
        /// <summary>
        /// Rows kept per widget. Reading stops at the row after this, and that row sets Truncated.
        /// </summary>
        private const int MaxRows = 5000;
        /// <summary>
        /// Per-command timeout in seconds for dashboard queries. It does not limit the model call,
        /// which has its own ten-minute client timeout.
        /// </summary>
        private const int QueryTimeoutSeconds = 60;

        // Anything that writes, changes the schema or permissions, or reaches outside the database.
        private static readonly Regex ForbiddenWords = new(
            @"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER|CREATE|TRUNCATE|GRANT|REVOKE|DENY|BACKUP|RESTORE|SHUTDOWN|DBCC|KILL|RECONFIGURE|INTO|OPENROWSET|OPENQUERY|OPENDATASOURCE|BULK|WAITFOR)\b|\bxp_\w*|\bsp_configure\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Repository connection string. It is used as is for settings, login creation and, when no
        /// read-only login is saved, for the queries themselves.
        /// </summary>
        private readonly string _repositoryCs;
        /// <summary>
        /// Key passed to CryptoEngine to encrypt and decrypt the stored read-only password.
        /// </summary>
        private readonly string _cryptoKey;
        private readonly IReportService _reportService;
        private readonly IQueryCatalogService _catalog;
        private readonly IOllamaAvailabilityService _ollamaAvailability;
        private readonly IHttpClientFactory _httpFactory;
        private readonly ILogger<AiDashboardService> _logger;

        public AiDashboardService(
            IConfiguration configuration,
            IReportService reportService,
            IQueryCatalogService catalog,
            IOllamaAvailabilityService ollamaAvailability,
            IHttpClientFactory httpFactory,
            ILogger<AiDashboardService> logger)
        {
            // Both required config values are checked here, so a missing one fails when the
            // service is constructed, not on first use.
            _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _reportService = reportService;
            _catalog = catalog;
            _ollamaAvailability = ollamaAvailability;
            _httpFactory = httpFactory;
            _logger = logger;
        }

        /// <summary>
        /// The server list is the one the report service gives for alerts, filtered by that service
        /// for this user.
        /// </summary>
        public Task<List<ServerDropdownItem>> GetServerListAsync(string userId)
            => _reportService.GetAlertServerListAsync(userId);

        // ------------------------------------------------------------------
        // AI configuration
        // ------------------------------------------------------------------

        private async Task<Dictionary<string, string>> LoadSettingsAsync()
        {
            // Ordinal comparison makes the key lookups case-sensitive. If two rows share a key,
            // the last row read wins.
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "SELECT [Keys], val FROM ApplicationConfiguration WITH(NOLOCK) WHERE ParameterDetails = @pd", cn);
            cmd.Parameters.AddWithValue("@pd", AiSettings);
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            // NULL values become "" and all values are trimmed, so callers can test Length or
            // IsNullOrWhiteSpace without null checks.
            while (await r.ReadAsync())
                settings[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
            return settings;
        }

        /// <summary>
        /// A missing key reads as "", the same as an empty stored value.
        /// </summary>
        private static string Get(Dictionary<string, string> s, string key) => s.TryGetValue(key, out var v) ? v : "";

        /// <summary>
        /// Resolves the URL and model that the Ollama readiness check should probe.
        /// </summary>
        public async Task<(string url, string model)> GetOllamaTargetAsync()
        {
            var s = await LoadSettingsAsync();
            var apiUrl = Get(s, "AI_API_Hit_URL");
            var ollamaUrl = Get(s, "OLLAMA AI API");
            // The endpoint URL serves when the provider is Ollama; otherwise only the dedicated
            // Ollama URL does.
            var url = AiProviderRule.IsOllama(Get(s, "APIProvider_SourceCompany"), apiUrl, ollamaUrl) && apiUrl.Length > 0
                ? apiUrl
                : ollamaUrl;
            return (url, Get(s, "Model"));
        }

        public async Task<bool> IsOllamaOnlineAsync()
        {
            // A blank URL returns false without calling the availability service.
            var (url, model) = await GetOllamaTargetAsync();
            if (string.IsNullOrWhiteSpace(url)) return false;
            return (await _ollamaAvailability.EnsureReadyAsync(url, model)).Online;
        }

        public async Task<string> GetAiProviderLabelAsync()
        {
            var s = await LoadSettingsAsync();
            var model = Get(s, "Model");
            var provider = Get(s, "APIProvider_SourceCompany");
            if (string.IsNullOrWhiteSpace(model)) return "Not configured";
            return string.IsNullOrWhiteSpace(provider) ? model : $"{model} ({provider})";
        }

        // ------------------------------------------------------------------
        // Safety check + execution
        // ------------------------------------------------------------------

        /// <summary>
        /// One read-only statement: SELECT, WITH, or EXEC of a procedure listed in the query
        /// catalog. Comments and string literals are blanked before the checks, so a keyword inside
        /// them is not held against the statement.
        /// </summary>
        public Task<(bool Allowed, string Reason)> ValidateQuerySafetyAsync(string sql)
        {
            // Checks run on a cleaned copy of the text, but the caller executes the original sql
            // unchanged.
            if (string.IsNullOrWhiteSpace(sql))
                return Task.FromResult((false, "SQL statement is required."));

            // Removes line comments and block comments first, so a keyword or ';' written in a
            // comment does not count.
            var code = Regex.Replace(sql, @"--[^\r\n]*|/\*[\s\S]*?\*/", " ");
            // Collapses each string literal, N'' literals included, to '' so words such as DROP
            // inside quotes pass. For example, "SELECT 'DROP' FROM t;" becomes "SELECT '' FROM
            // t;".
            code = Regex.Replace(code, @"N?'(?:[^']|'')*'", "''");
            // Strips one trailing run of semicolons, so a single statement ending in ';' is still
            // accepted. In "SELECT 1; SELECT 2" a ';' remains and the statement is rejected.
            code = code.Trim().TrimEnd(';').Trim();

            if (code.Contains(';'))
                return Task.FromResult((false, "Only a single statement can be run."));

            // INTO is in the list as well, so SELECT ... INTO is refused even though it starts
            // with SELECT.
            var forbidden = ForbiddenWords.Match(code);
            if (forbidden.Success)
                return Task.FromResult((false, $"'{forbidden.Value.ToUpperInvariant()}' is not allowed: the AI Dashboard only runs read-only queries."));

            // Takes the first word of the cleaned text in upper case. The only keywords accepted
            // here are SELECT, WITH, EXEC and EXECUTE.
            var leading = Regex.Match(code, @"^\s*([A-Za-z]+)").Groups[1].Value.ToUpperInvariant();
            if (leading is "SELECT" or "WITH")
                return Task.FromResult((true, ""));

            if (leading is "EXEC" or "EXECUTE")
            {
                // Pulls out the procedure name after an optional dbo schema and brackets. For
                // example, "EXEC [dbo].[usp_A] @JobID" gives "usp_A".
                var proc = Regex.Match(code, @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?([\w]+)\]?", RegexOptions.IgnoreCase).Groups[1].Value;
                // Catalog names are stripped of brackets and "dbo." the same way and compared
                // without regard to case, so "[dbo].[USP_A]" in the catalog matches "usp_A".
                var known = _catalog.GetAll().Any(c =>
                    string.Equals(c.QueryProcName.Replace("[", "").Replace("]", "").Replace("dbo.", ""), proc, StringComparison.OrdinalIgnoreCase));
                return Task.FromResult(known
                    ? (true, "")
                    : (false, $"Procedure '{proc}' is not in the query catalog, so it cannot be run from here."));
            }

            return Task.FromResult((false, "Only SELECT, WITH or EXEC of a catalog procedure can be run."));
        }

        /// <summary>
        /// Runs one user-supplied statement as a table widget over a fixed window, from seven days
        /// before today at midnight until now.
        /// </summary>
        public async Task<AiDashboardResponse> ExecuteAdHocQueryAsync(string sql, string jobId)
        {
            var response = new AiDashboardResponse { Title = "Custom query" };
            var widget = await RunWidgetAsync("Custom query", "table", sql, jobId, DateTime.Today.AddDays(-7), DateTime.Now);
            response.Widgets.Add(widget);
            // Success reflects only that widget. A statement refused by the safety check comes
            // back with its reason as the Error.
            response.Success = widget.Error == null;
            response.Error = widget.Error;
            return response;
        }

        /// <summary>
        /// @JobID, @FromDate and @ToDate are bound when the statement names them. "ALL" or a blank
        /// job id binds NULL.
        /// </summary>
        private async Task<AiDashboardWidget> RunWidgetAsync(string title, string chartType, string sql, string? jobId, DateTime from, DateTime to)
        {
            // The widget always carries its title, type and sql, so a refused or failed query can
            // still be shown with its Error.
            var widget = new AiDashboardWidget { Title = title, ChartType = chartType, Sql = sql };
            var (allowed, reason) = await ValidateQuerySafetyAsync(sql);
            if (!allowed) { widget.Error = reason; return widget; }

            try
            {
                // Each query opens its own connection. The read-only credentials are loaded again
                // from settings each time.
                await using var cn = new SqlConnection(await QueryConnectionStringAsync());
                await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = QueryTimeoutSeconds };
                // A parameter is added only when the sql mentions its name, since adding
                // parameters the statement does not declare would make procedure calls fail. Both
                // blank and "ALL" bind DBNull for the all-servers case.
                if (Regex.IsMatch(sql, @"@JobID\b", RegexOptions.IgnoreCase))
                    cmd.Parameters.AddWithValue("@JobID",
                        string.IsNullOrWhiteSpace(jobId) || jobId.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? DBNull.Value : jobId);
                if (Regex.IsMatch(sql, @"@FromDate\b", RegexOptions.IgnoreCase))
                    cmd.Parameters.AddWithValue("@FromDate", from);
                if (Regex.IsMatch(sql, @"@ToDate\b", RegexOptions.IgnoreCase))
                    cmd.Parameters.AddWithValue("@ToDate", to);
                await cn.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                // Column names are captured before any rows, so a query that returns no rows still
                // shows its headers.
                for (var i = 0; i < rdr.FieldCount; i++) widget.Columns.Add(rdr.GetName(i));
                while (await rdr.ReadAsync())
                {
                    // The check runs after a row has been read. With exactly 5000 rows the loop
                    // ends normally and Truncated stays false, and only a 5001st row sets it.
                    if (widget.Rows.Count >= MaxRows) { widget.Truncated = true; break; }
                    var row = new List<string?>(rdr.FieldCount);
                    for (var i = 0; i < rdr.FieldCount; i++)
                        row.Add(rdr.IsDBNull(i) ? null : Convert.ToString(rdr.GetValue(i), CultureInfo.InvariantCulture));
                    widget.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI Dashboard query failed: {Title}", title);
                widget.Error = "Query failed: " + ex.Message;
            }
            return widget;
        }

        /// <summary>
        /// The repository connection with the saved read-only login swapped in, when one is saved.
        /// </summary>
        private async Task<string> QueryConnectionStringAsync()
        {
            var (login, password) = await LoadReadOnlyCredentialsAsync();
            // When no login is saved, queries use the repository connection string with its own
            // rights.
            if (string.IsNullOrEmpty(login)) return _repositoryCs;
            return ReadOnlyConnectionString(login, password);
        }

        private string ReadOnlyConnectionString(string login, string password)
        {
            // Keeps the server and database of the repository string and replaces only the
            // authentication. IntegratedSecurity is turned off so the SQL login is used, and
            // ApplicationName tags these sessions.
            var sb = new SqlConnectionStringBuilder(_repositoryCs)
            {
                IntegratedSecurity = false,
                UserID = login,
                Password = password,
                ApplicationName = "SQLPlanner.AiDashboard"
            };
            return sb.ConnectionString;
        }

        // ------------------------------------------------------------------
        // Dashboard generation
        // ------------------------------------------------------------------

        public async Task<AiDashboardResponse> GenerateDashboardAsync(AiDashboardRequest request)
        {
            var response = new AiDashboardResponse();
            // A null request or a blank prompt returns an error before any settings are read or
            // the model is called.
            if (request == null || string.IsNullOrWhiteSpace(request.Prompt))
            {
                response.Error = "Describe what the dashboard should show.";
                return response;
            }

            var catalog = _catalog.GetAll();
            if (catalog.Count == 0)
            {
                response.Error = "The query catalog is empty, so there is nothing to build a dashboard from. Reload the catalog and retry.";
                return response;
            }

            var s = await LoadSettingsAsync();
            var model = Get(s, "Model");
            response.Model = model;

            var prompt = new StringBuilder();
            // The user message carries the question, the server id ("ALL" when blank), the day
            // count and the catalog lines, one entry per line.
            prompt.AppendLine("Question: " + request.Prompt.Trim());
            prompt.AppendLine("Server: " + (string.IsNullOrWhiteSpace(request.JobId) ? "ALL" : request.JobId));
            prompt.AppendLine($"Window: the last {request.Days} days (bound as @FromDate and @ToDate; the server as @JobID).");
            prompt.AppendLine("Catalog (Id | Section | Purpose | Example):");
            foreach (var c in catalog.Take(MaxCatalogInPrompt))
                prompt.AppendLine($"{c.Id} | {c.Section} | {c.Purpose} | {(c.ExampleCommand.Length > 0 ? c.ExampleCommand : "EXEC " + c.QueryProcName)}");

            // The system prompt sets the JSON shape that the parsing below expects, with title,
            // summary and a widgets array of title, chartType, catalogId and sql.
            var system =
                "You build diagnostic dashboards for a SQL Server monitoring repository. Pick at most " + MaxWidgets +
                " catalog entries that answer the question. Reply with JSON only: " +
                "{\"title\":\"...\",\"summary\":\"...\",\"widgets\":[{\"title\":\"...\",\"chartType\":\"table|bar|line\",\"catalogId\":0,\"sql\":\"...\"}]}. " +
                "Each sql must be a single read-only statement taken from the catalog example, using @JobID, @FromDate and @ToDate for the server and dates.";

            var (ok, content, error) = await CallModelAsync(s, system, prompt.ToString());
            if (!ok)
            {
                response.Error = error;
                return response;
            }

            JsonElement root;
            try
            {
                // content is non-null here because CallModelAsync returns ok only when the text is
                // not blank.
                var json = content!;
                var first = json.IndexOf('{');
                var last = json.LastIndexOf('}');
                // Keeps only the span from the first '{' to the last '}', so prose or code fences
                // around the JSON are dropped. If there is no such span, the whole text is parsed.
                if (first >= 0 && last > first) json = json.Substring(first, last + 1 - first);
                // Clone makes root independent of the JsonDocument it came from.
                root = JsonDocument.Parse(json).RootElement.Clone();
            }
            catch (JsonException)
            {
                response.Error = "The AI replied but not in the required JSON format. Try a larger model in Settings > AI API Settings.";
                return response;
            }

            // Reads a string property, giving "" when the property is missing or not a string, so
            // wrong types from the model never throw.
            string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            response.Title = Str(root, "title");
            response.Summary = Str(root, "summary");

            // Math.Max keeps the window at least one day. For example, Days = 0 gives from =
            // yesterday at midnight, while the prompt still says "the last 0 days".
            var from = DateTime.Today.AddDays(-Math.Max(1, request.Days));
            var to = DateTime.Now;
            if (root.TryGetProperty("widgets", out var widgets) && widgets.ValueKind == JsonValueKind.Array)
            {
                // Entries beyond the sixth are ignored even if the model returns more, and
                // non-object entries are skipped.
                foreach (var w in widgets.EnumerateArray().Take(MaxWidgets))
                {
                    if (w.ValueKind != JsonValueKind.Object) continue;
                    var sql = Str(w, "sql");
                    // An entry naming only its catalog id runs that entry's example.
                    if (string.IsNullOrWhiteSpace(sql) && w.TryGetProperty("catalogId", out var idEl) && idEl.TryGetInt32(out var id))
                        sql = _catalog.GetById(id)?.ExampleCommand ?? "";
                    if (string.IsNullOrWhiteSpace(sql)) continue;
                    var chartType = Str(w, "chartType");
                    // A missing chartType defaults to "table". Any other value is passed through
                    // as given.
                    response.Widgets.Add(await RunWidgetAsync(Str(w, "title"), chartType.Length == 0 ? "table" : chartType,
                        sql, request.JobId, from, to));
                }
            }

            // Success means at least one widget was attempted. Widgets whose query failed or was
            // refused still count.
            response.Success = response.Widgets.Count > 0;
            if (!response.Success)
                response.Error = "The AI did not pick any catalog query for this question. Rephrase it or browse the catalog.";
            return response;
        }

        /// <summary>
        /// Ollama's native /api/chat, or an OpenAI-compatible chat/completions endpoint, as in the
        /// other AI features.
        /// </summary>
        private async Task<(bool ok, string? content, string? error)> CallModelAsync(Dictionary<string, string> s, string system, string user)
        {
            var provider = Get(s, "APIProvider_SourceCompany");
            var apiUrl = Get(s, "AI_API_Hit_URL");
            var ollamaUrl = Get(s, "OLLAMA AI API");
            var apiKey = Get(s, "ApiKey");
            var model = Get(s, "Model");
            bool isOllama = AiProviderRule.IsOllama(provider, apiUrl, ollamaUrl);
            // For Ollama, the dedicated URL fills in when the general endpoint URL is blank.
            if (isOllama && string.IsNullOrEmpty(apiUrl)) apiUrl = ollamaUrl;

            if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(model))
                return (false, null, "AI is not configured. Set the provider, URL and model in Settings > AI API Settings.");
            // A key shorter than three characters counts as missing. Ollama needs no key.
            if (!isOllama && apiKey.Length < 3)
                return (false, null, "AI is not configured. Save the API key in Settings > AI API Settings.");

            if (isOllama)
            {
                // Ollama is checked before the request, so an unreachable server or an unpulled
                // model returns a specific message instead of an HTTP error.
                var ready = await _ollamaAvailability.EnsureReadyAsync(apiUrl, model);
                if (!ready.Online) return (false, null, ready.Message ?? "Ollama is not reachable.");
                if (!ready.ModelIsPulled)
                    return (false, null, $"Ollama is running, but the model '{model}' is not pulled there. Run 'ollama pull {model}' on that machine.");
            }

            try
            {
                var client = _httpFactory.CreateClient();
                // Ten minutes allows for slow local models. A timeout surfaces as
                // TaskCanceledException and is reported below.
                client.Timeout = TimeSpan.FromMinutes(10);
                // A key of three or more characters is sent as a Bearer token even for Ollama.
                if (apiKey.Length >= 3)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                var messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } };

                // Ollama gets its native chat body with keep_alive, which keeps the model loaded
                // between calls. Other providers get a chat/completions body with a low
                // temperature for more repeatable JSON.
                using var resp = isOllama
                    ? await client.PostAsJsonAsync(OllamaAvailabilityService.BaseUrl(apiUrl) + "/api/chat",
                        new { model, stream = false, keep_alive = "30m", messages })
                    : await client.PostAsJsonAsync(ChatCompletionsEndpoint(apiUrl),
                        new { model, stream = false, temperature = 0.1, messages });
                var body = await resp.Content.ReadAsStringAsync();
                // A non-success status reports only the code, not the body.
                if (!resp.IsSuccessStatusCode)
                    return (false, null, $"The AI endpoint returned {(int)resp.StatusCode} {resp.StatusCode}.");

                // A body that is not JSON throws here and falls into the general catch as an "AI
                // API error".
                using var doc = JsonDocument.Parse(body);
                var rootEl = doc.RootElement;
                string? content = null;
                // Ollama puts the text in message.content, and OpenAI-style replies put it in
                // choices[0].message.content. Any other shape leaves content null.
                if (isOllama)
                {
                    if (rootEl.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var c))
                        content = c.GetString();
                }
                else if (rootEl.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0
                         && choices[0].TryGetProperty("message", out var m2) && m2.TryGetProperty("content", out var c2))
                {
                    content = c2.GetString();
                }
                return string.IsNullOrWhiteSpace(content)
                    ? (false, null, "AI responded but no text could be parsed.")
                    : (true, content, null);
            }
            catch (TaskCanceledException)
            {
                return (false, null, "The AI request timed out.");
            }
            catch (Exception ex)
            {
                return (false, null, "AI API error: " + ex.Message);
            }
        }

        /// <summary>
        /// Normalises the configured URL to a chat/completions endpoint. A URL ending in "/v1/" is
        /// trimmed to "/v1" and "/chat/completions" is appended. A bare host gets
        /// "/v1/chat/completions", and a URL already ending in "/chat/completions" is kept.
        /// </summary>
        private static string ChatCompletionsEndpoint(string apiUrl)
        {
            var u = apiUrl.Trim().TrimEnd('/');
            if (u.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return u;
            if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return u + "/chat/completions";
            return u + "/v1/chat/completions";
        }

        // ------------------------------------------------------------------
        // Read-only login
        // ------------------------------------------------------------------

        public string GeneratePermissionScript(string loginName, string password)
        {
            // The script targets the repository's own database. The fixed name is used only when
            // the connection string names no database.
            var database = new SqlConnectionStringBuilder(_repositoryCs).InitialCatalog;
            if (string.IsNullOrWhiteSpace(database)) database = "SQLPlanner_Compact_DB";
            // Ident brackets a name and doubles ']', so a login "a]b" becomes [a]]b]. Lit makes an
            // N'' literal with doubled quotes, so the values stay text inside the script.
            string Ident(string s) => "[" + s.Replace("]", "]]") + "]";
            string Lit(string s) => "N'" + s.Replace("'", "''") + "'";

            // The GO separators mean this script is meant for a tool that splits batches, not for
            // a single SqlCommand.
            return $@"-- Read-only login used by the AI Dashboard
USE [master];
IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = {Lit(loginName)})
    CREATE LOGIN {Ident(loginName)} WITH PASSWORD = {Lit(password)}, CHECK_POLICY = ON;
GO
USE {Ident(database)};
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = {Lit(loginName)})
    CREATE USER {Ident(loginName)} FOR LOGIN {Ident(loginName)};
ALTER ROLE [db_datareader] ADD MEMBER {Ident(loginName)};
-- The catalog queries are stored procedures.
GRANT EXECUTE TO {Ident(loginName)};
GO";
        }

        public async Task<ReadOnlyUserStatusDto> GetReadOnlyUserStatusAsync()
        {
            var (login, password) = await LoadReadOnlyCredentialsAsync();
            // The script always uses the fixed password literal shown, never a stored password,
            // and the default login name when none is saved.
            var status = new ReadOnlyUserStatusDto
            {
                IsConfigured = !string.IsNullOrEmpty(login),
                LoginName = login,
                PermissionScript = GeneratePermissionScript(string.IsNullOrEmpty(login) ? "SQLPlanner_ReadOnly" : login, "YourStrongPassword!123")
            };
            if (!status.IsConfigured)
            {
                status.Message = "No read-only login is saved; AI Dashboard queries run with the application's own connection.";
                return status;
            }
            // With a saved login, status also reports whether it can actually connect.
            await TestConnectionAsync(status, login, password);
            return status;
        }

        public async Task<ReadOnlyUserStatusDto> ProvisionReadOnlyUserAsync(ReadOnlyUserProvisionRequest request)
        {
            // LoginName is trimmed. The password is used as given, and only empty is rejected.
            var status = new ReadOnlyUserStatusDto { LoginName = request?.LoginName?.Trim() ?? "" };
            if (request == null || status.LoginName.Length == 0 || string.IsNullOrEmpty(request.Password))
            {
                status.Message = "Login name and password are required.";
                return status;
            }
            // The returned script is built with the fixed literal, not request.Password, so the
            // real password is not echoed back.
            status.PermissionScript = GeneratePermissionScript(status.LoginName, "YourStrongPassword!123");

            // SaveOnly skips creating the login, for when an administrator has already run the
            // script. Credentials are still saved and tested.
            if (!request.SaveOnly)
            {
                try
                {
                    await CreateLoginAsync(status.LoginName, request.Password);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not create the AI read-only login {Login}.", status.LoginName);
                    status.Message = "Could not create the login: " + ex.Message + " Run the permission script as an administrator, then save the credentials.";
                    // If creation fails, nothing is saved, so existing settings stay as they were.
                    return status;
                }
            }

            // The login is saved before the password, each with its own statement. The password is
            // stored only in encrypted form.
            await SaveSettingAsync(ReadOnlyLoginKey, status.LoginName);
            await SaveSettingAsync(ReadOnlyPasswordKey, CryptoEngine.Encrypt(request.Password, _cryptoKey));
            status.IsConfigured = true;
            // The test uses the password from the request, not a decrypted read-back.
            await TestConnectionAsync(status, status.LoginName, request.Password);
            return status;
        }

        /// <summary>
        /// Names and the password reach the DDL through QUOTENAME, so they are parameters, not
        /// text spliced into the batch.
        /// </summary>
        private async Task CreateLoginAsync(string login, string password)
        {
            await using var cn = new SqlConnection(_repositoryCs);
            // Runs under the repository connection, so that login needs rights to create logins
            // and users. The IF NOT EXISTS checks let a repeat call skip logins and users that
            // already exist, and the role and grant statements run every time.
            await using var cmd = new SqlCommand(@"
DECLARE @sql NVARCHAR(MAX);
IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @login)
BEGIN
    SET @sql = N'CREATE LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + QUOTENAME(@pwd, '''') + N', CHECK_POLICY = ON;';
    EXEC (@sql);
END
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @login)
BEGIN
    SET @sql = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login) + N';';
    EXEC (@sql);
END
SET @sql = N'ALTER ROLE [db_datareader] ADD MEMBER ' + QUOTENAME(@login) + N'; GRANT EXECUTE TO ' + QUOTENAME(@login) + N';';
EXEC (@sql);", cn);
            // Both parameters are NVARCHAR(128), matching sysname, the type QUOTENAME works
            // within.
            cmd.Parameters.Add("@login", SqlDbType.NVarChar, 128).Value = login;
            cmd.Parameters.Add("@pwd", SqlDbType.NVarChar, 128).Value = password;
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        private async Task TestConnectionAsync(ReadOnlyUserStatusDto status, string login, string password)
        {
            try
            {
                // Reuses the query connection string with a 10-second connect timeout. It only
                // opens a connection and runs no query.
                var sb = new SqlConnectionStringBuilder(ReadOnlyConnectionString(login, password)) { ConnectTimeout = 10 };
                await using var cn = new SqlConnection(sb.ConnectionString);
                await cn.OpenAsync();
                status.CanConnect = true;
                status.Message = $"The read-only login '{login}' connects.";
            }
            catch (Exception ex)
            {
                status.CanConnect = false;
                status.Message = $"The read-only login '{login}' could not connect: {ex.Message}";
            }
        }

        private async Task<(string Login, string Password)> LoadReadOnlyCredentialsAsync()
        {
            var s = await LoadSettingsAsync();
            var login = Get(s, ReadOnlyLoginKey);
            var enc = Get(s, ReadOnlyPasswordKey);
            var password = "";
            // A decrypt failure is logged and leaves the password "" while the login is kept.
            // Queries then try that login with an empty password and report the error per widget.
            try { password = enc.Length == 0 ? "" : CryptoEngine.Decrypt(enc, _cryptoKey); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not decrypt the AI read-only password."); }
            return (login, password);
        }

        private async Task SaveSettingAsync(string key, string val)
        {
            await using var cn = new SqlConnection(_repositoryCs);
            // Inserts or updates one row keyed on Keys together with ParameterDetails, so the same
            // key under another group is not touched.
            await using var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM [ApplicationConfiguration] WHERE [Keys] = @key AND [ParameterDetails] = @pd)
    UPDATE [ApplicationConfiguration] SET [val] = @val WHERE [Keys] = @key AND [ParameterDetails] = @pd;
ELSE
    INSERT INTO [ApplicationConfiguration] ([Keys], [val], [ParameterDetails]) VALUES (@key, @val, @pd);", cn);
            cmd.Parameters.Add("@key", SqlDbType.VarChar, 100).Value = key;
            // The NVARCHAR(MAX) value holds the encrypted password text whatever its length.
            cmd.Parameters.Add("@val", SqlDbType.NVarChar, -1).Value = val ?? "";
            cmd.Parameters.Add("@pd", SqlDbType.NVarChar, 100).Value = AiSettings;
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
