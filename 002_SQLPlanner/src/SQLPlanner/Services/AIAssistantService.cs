/*
 * Answers chat questions about a monitored database server by building a prompt from freshly
 * collected monitoring data, the session's recent chat turns and a configured system prompt, then
 * sending it to a configured chat endpoint: either an OpenAI-compatible one or Ollama's native
 * one. AI settings are read from ApplicationConfiguration rows on every use, and chat turns are
 * stored in AIChat_History keyed by session id. The job id chooses the data path: a "srv:" key
 * goes to a registered multi-engine server, and any other value is resolved through
 * JobMaster/AlertMe to a SQL Server connection string. Every context section and chart is
 * best-effort, so a failure becomes an inline marker or a missing chart rather than a failed
 * answer. AskAsync fixes the order: collect or reuse the context, call the model, save both turns,
 * then build charts.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Stateless apart from the injected services, so each call opens its own database connections
    /// and its own HttpClient. Nothing is kept between questions except the one-minute live-data
    /// cache and the rows in AIChat_History.
    /// </summary>
    public class AIAssistantService : IAIAssistantService
    {
        // Chart palette.
        private static readonly string[] ChartColors = ["#4f9cf9", "#10b981", "#f59e0b", "#ef4444", "#8b5cf6", "#ec4899", "#06b6d4", "#14b8a6"];

        /// <summary>
        /// Connection string of the application's own database. It holds AI settings, chat history,
        /// alert reports and the AlertMe lookup. Monitored servers always get their own connection
        /// strings, built per call.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Key handed to CryptoEngine.Decrypt when turning AlertMe.Pwd back into a usable password.
        /// </summary>
        private readonly string _cryptoKey;
        private readonly IReportService _reportService;
        private readonly IServerConnectionService _serverConnectionService;
        private readonly IEngineDiagnosticsService _engineDiagnostics;
        /// <summary>
        /// Consulted only when the provider rule resolves to Ollama, to check reachability and
        /// whether the model is pulled before the prompt is sent.
        /// </summary>
        private readonly IOllamaAvailabilityService _ollamaAvailability;
        /// <summary>
        /// Holds the collected live-data text for one minute per server and question pair; see
        /// AskAsync.
        /// </summary>
        private readonly IMemoryCache _cache;
        private readonly ILogger<AIAssistantService> _logger;

        /// <summary>
        /// Both required settings are checked here, so a host without them fails when this service
        /// is resolved rather than on the first question.
        /// </summary>
        public AIAssistantService(
            IConfiguration configuration,
            IReportService reportService,
            IServerConnectionService serverConnectionService,
            IEngineDiagnosticsService engineDiagnostics,
            IOllamaAvailabilityService ollamaAvailability,
            IMemoryCache cache,
            ILogger<AIAssistantService> logger)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _reportService = reportService;
            _serverConnectionService = serverConnectionService;
            _engineDiagnostics = engineDiagnostics;
            _ollamaAvailability = ollamaAvailability;
            _cache = cache;
            _logger = logger;
        }

        /// <summary>Default dropdown list + logged-in user's registered servers from ServerConnection/Index.</summary>
        public async Task<List<ServerDropdownItem>> GetServerListAsync(string userId)
        {
            // Legacy SQL Server alert-job dropdown.
            var servers = await _reportService.GetAlertServerListAsync(userId);

            // Merge in the registered servers from the multi-engine registry (ServerConnection/Index).
            // Best-effort: a failure here must not blank out the alert-server list we already have.
            try
            {
                // Builds the set of host names that already have an alert-server entry. An address
                // may carry a '|' followed by more text, and only the part before it is compared,
                // trimmed and case-insensitively; for example "HOSTA|extra" is stored as "HOSTA".
                var existingAlertHosts = new HashSet<string>(
                    servers.Select(s =>
                    {
                        var addr = s.ServerAddress ?? "";
                        var pipe = addr.IndexOf('|');
                        return (pipe >= 0 ? addr.Substring(0, pipe) : addr).Trim();
                    }),
                    StringComparer.OrdinalIgnoreCase);

                // SQL Server rows that already have their own alert-server entry above are skipped, matched by host.
                foreach (var m in await _serverConnectionService.GetServersAsync())
                {
                    // Only SqlServer rows are deduplicated, and the engine type is compared
                    // ignoring case. Rows of any other engine are always added, even if they share
                    // a host with an alert server.
                    if (string.Equals(m.EngineType, "SqlServer", StringComparison.OrdinalIgnoreCase)
                        && existingAlertHosts.Contains((m.HostName ?? "").Trim())) continue;
                    // The key gets the "srv:" prefix so that AskAsync and the chart builder route
                    // it through IsEngineServerKey; for example ServerId 42 becomes "srv:42". The
                    // display text combines friendly name, engine type and host.
                    servers.Add(new ServerDropdownItem
                    {
                        JobID = EngineServerKeyPrefix + m.ServerId,
                        ServerAddress = $"{m.FriendlyName} ({m.EngineType}) — {m.HostName}"
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. Any registry rows already added before
                // the failure stay in the list, so the result may be only partly extended.
                _logger.LogWarning(ex, "AI Assistant: could not load the multi-engine server list from ServerConnection/Index.");
            }

            // Returns the list object obtained from the report service, with the registry entries
            // appended to it.
            return servers;
        }

        /// <summary>
        /// A key counts as configured only when its trimmed value has at least 3 characters. A
        /// missing row yields the empty default and therefore false. CallAiApiAsync uses the same
        /// threshold.
        /// </summary>
        public async Task<bool> IsApiKeyConfiguredAsync()
        {
            var apiKey = await GetAiConfigAsync("ApiKey");
            return apiKey.Length >= 3;
        }

        /// <summary>
        /// Each of the three settings is a separate query on its own connection. Passing them to
        /// AiProviderRule.IsOllama keeps this check the same as the one CallAiApiAsync makes before
        /// calling the endpoint.
        /// </summary>
        public async Task<bool> IsOllamaConfiguredAsync()
        {
            // Same detection as CallAiApiAsync: provider, endpoint URL and the Ollama fallback URL.
            return AiProviderRule.IsOllama(
                await GetAiConfigAsync("APIProvider_SourceCompany"),
                await GetAiConfigAsync("AI_API_Hit_URL"),
                await GetAiConfigAsync("OLLAMA AI API"));
        }

        /// <summary>
        /// Checking Ollama first means a configured Ollama endpoint reports true even when the API
        /// key row is empty.
        /// </summary>
        public async Task<bool> IsAiConfiguredAsync()
        {
            // Ollama doesn't need a key, so either is enough.
            if (await IsOllamaConfiguredAsync()) return true;
            return await IsApiKeyConfiguredAsync();
        }

        /// <summary>
        /// Gives the label shown for the configured model. For example, model "m1" with provider
        /// "p" gives "m1 (p)", and model "m1" with a blank provider gives just "m1". Unlike
        /// CallAiApiAsync, which falls back to "gpt-4o", an empty Model setting yields "Not
        /// configured" here.
        /// </summary>
        public async Task<string> GetConfiguredModelLabelAsync()
        {
            var model = await GetAiConfigAsync("Model");
            var provider = await GetAiConfigAsync("APIProvider_SourceCompany");
            if (string.IsNullOrWhiteSpace(model)) return "Not configured";
            return string.IsNullOrWhiteSpace(provider) ? model : $"{model} ({provider})";
        }

        /// <summary>
        /// Never throws. Any exception is logged and returned as Success = false, with the message
        /// text included. Early exits run in a fixed order: the "DO NOTHING" sentinel, then
        /// "clear", then the empty-question check. Only after those come context collection, the AI
        /// call, history saving and charts.
        /// </summary>
        public async Task<AIAssistantAskResponse> AskAsync(string jobId, string question, string? action, string sessionId, string userName)
        {
            try
            {
                // Exact, case-sensitive match against the untrimmed question. It returns an empty
                // success without touching the database or the AI endpoint.
                if (question == "DO NOTHING") return new() { Success = true, Answer = "", TokensUsed = 0 };
                action ??= "";
                // The clear action is handled before question validation, so it works with an
                // empty question. It deletes every stored turn of the session.
                if (action == "clear")
                {
                    await ClearHistoryAsync(sessionId);
                    return new() { Success = true, Answer = "History cleared.", TokensUsed = 0 };
                }

                if (string.IsNullOrWhiteSpace(question))
                    return new() { Success = false, Error = "Question is required." };

                // From here on the trimmed question is used everywhere: in the cache key, in the
                // user message and in the saved history row.
                question = question.Trim();

                // Collect fresh server data for context, cached briefly per server and question.

                var cacheKey = $"AILiveData_{jobId}_{question}";
                // The key joins the job id with the exact trimmed question. Asking the same
                // question about the same server within a minute reuses the collected text, while
                // a change in wording or letter case triggers a new collection. A cached null
                // counts as a miss.
                if (!_cache.TryGetValue(cacheKey, out string? liveData) || liveData == null)
                {
                    liveData = await CollectContextForAiAsync(jobId, question);
                    // Absolute one-minute expiry measured from the time of collection. It is not
                    // extended when the entry is read.
                    _cache.Set(cacheKey, liveData, TimeSpan.FromMinutes(1));
                }

                // A missing setting leaves the prompt starting with the fixed grounding
                // instructions that follow.
                var systemPrompt = await GetAiConfigAsync("SystemPrompt", "");

                var messages = new List<AIMessage>
                {
                    new()
                    {
                        // One system message carries the configured prompt, the fixed rule to
                        // answer only from the data, and the whole collected live-data text.
                        // History turns and the new question follow it as separate messages.
                        Role    = "system",
                        Content = systemPrompt + "\n\nIMPORTANT: Base your answer only on the live data below. If a section is marked 'unavailable', or the data needed to answer is simply not present below, say plainly that it could not be collected -- do not describe what that kind of data usually shows or invent plausible-looking values, names, or figures to fill the gap. Everything below was just collected from this server's real monitoring data -- never call it 'sample data' or otherwise imply it might not be real.\n\n" + liveData
                    }
                };

                // Last 6 messages of history; the current question hasn't been saved yet.
                var history = await GetRecentHistoryAsync(sessionId, 6);
                // History is read before the new turn is saved, so the current question never
                // appears twice. Each stored message is clipped to 600 characters; a
                // 1000-character answer is sent as its first 600 characters plus "...".
                foreach (var h in history)
                    messages.Add(new() { Role = h.Role, Content = Clip(h.Content, 600) });

                // The question is sent unclipped, unlike history turns.
                messages.Add(new() { Role = "user", Content = question });

                // Call AI
                var (ok, answer, tokensUsed, error) = await CallAiApiAsync(messages);
                // On failure neither turn is saved. A failed question therefore leaves no history,
                // and the next question's context will not include it.
                if (!ok)
                    return new() { Success = false, Error = error };

                // Save both turns to history
                await SaveHistoryAsync(sessionId, userName, "user", question, null);
                // answer is non-null here because CallAiApiAsync reports ok only with a non-empty
                // answer. The token count is stored on the assistant row; the user row gets NULL.
                await SaveHistoryAsync(sessionId, userName, "assistant", answer!, tokensUsed);

                // Charts built from live monitoring data.
                var charts = await BuildChartsForQuestionAsync(jobId, question);

                // Charts were built by separate queries after the answer arrived, so they can
                // reflect slightly newer data than the cached text the model saw.
                return new()
                {
                    Success = true,
                    Answer = answer,
                    TokensUsed = tokensUsed,
                    Charts = charts
                };
            }
            catch (Exception ex)
            {
                // The log entry carries the full exception; the caller only sees its message.
                _logger.LogError(ex, "AI Assistant ask failed (JobID={JobId}).", jobId);
                return new() { Success = false, Error = "Server error: " + ex.Message };
            }
        }

        // ----------------------------------------------------------------
        // Private helpers
        // ----------------------------------------------------------------

        private async Task<string> GetAiConfigAsync(string key, string defaultValue = "")
        {
            // Opens a new connection for every key. It reads one value from the
            // AI_Related_Settings group; TOP 1 has no ORDER BY, so with duplicate keys any one of
            // them may come back.
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(@"
                SELECT TOP 1 val FROM ApplicationConfiguration WITH(NOLOCK)
                WHERE ParameterDetails = 'AI_Related_Settings' AND [Keys] = @key", cn);
            cmd.Parameters.AddWithValue("@key", key);
            await cn.OpenAsync();
            var val = await cmd.ExecuteScalarAsync();
            // Only a missing row or a NULL value falls back to the default. A row holding an empty
            // or blank string returns "" after trimming, not the default.
            return val == null || val == DBNull.Value ? defaultValue : val.ToString()!.Trim();
        }

        /// <summary>
        /// Appends one turn. The timestamp comes from the database server's GETDATE(), and that
        /// value is what GetRecentHistoryAsync orders by.
        /// </summary>
        private async Task SaveHistoryAsync(string sessionId, string userName, string role, string message, int? tokensUsed)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(@"
                INSERT INTO AIChat_History
                    (SessionId, UserName, Role, Message, CreatedAt, TokensUsed)
                VALUES (@sid, @un, @role, @msg, GETDATE(), @tokens)", cn);
            cmd.Parameters.AddWithValue("@sid", sessionId);
            // An empty or null user name is stored as "Anonymous".
            cmd.Parameters.AddWithValue("@un", string.IsNullOrEmpty(userName) ? "Anonymous" : userName);
            cmd.Parameters.AddWithValue("@role", role);
            cmd.Parameters.AddWithValue("@msg", message);
            // A null token count is stored as SQL NULL; only assistant rows carry a number.
            cmd.Parameters.AddWithValue("@tokens", (object?)tokensUsed ?? DBNull.Value);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Expects a non-null string. A clipped result is max + 3 characters long because of the
        /// appended "...".
        /// </summary>
        private static string Clip(string s, int max) => s.Length <= max ? s : s[..max] + "...";

        /// <summary>
        /// Returns up to maxMessages turns of one session in chronological order. With 6 and
        /// strictly alternating turns, that is the last three question and answer pairs.
        /// </summary>
        private async Task<List<AIChatMessage>> GetRecentHistoryAsync(string sessionId, int maxMessages)
        {
            var list = new List<AIChatMessage>();
            await using var cn = new SqlConnection(_cs);
            // The newest rows are taken first so TOP limits to the most recent ones. Rows with
            // equal CreatedAt come back in no guaranteed order.
            await using var cmd = new SqlCommand(@"
                SELECT TOP (@max) Role, Message, CreatedAt
                FROM AIChat_History
                WHERE SessionId = @sid
                ORDER BY CreatedAt DESC", cn);
            cmd.Parameters.AddWithValue("@max", maxMessages);
            cmd.Parameters.AddWithValue("@sid", sessionId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(new AIChatMessage
                {
                    Role = rdr["Role"].ToString() ?? "",
                    Content = rdr["Message"].ToString() ?? "",
                    CreatedAt = (DateTime)rdr["CreatedAt"]
                });
            // Reverses the DESC order so the model reads the turns oldest first, as they happened.
            list.Reverse(); // oldest first
            return list;
        }

        /// <summary>
        /// Deletes every row of the session regardless of which user wrote it. A session with no
        /// rows is simply a no-op.
        /// </summary>
        private async Task ClearHistoryAsync(string sessionId)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(@"
                DELETE FROM AIChat_History WHERE SessionId = @sid", cn);
            cmd.Parameters.AddWithValue("@sid", sessionId);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Turns a configured base URL into the chat-completions URL. "{base}/" becomes
        /// "{base}/v1/chat/completions", "{base}/v1" gets "/chat/completions" appended, and a URL
        /// already ending in "/chat/completions" is kept as is. Blank input returns "", which the
        /// caller rejects earlier.
        /// </summary>
        private static string NormalizeChatEndpoint(string apiUrl)
        {
            var trimmed = (apiUrl ?? "").Trim().TrimEnd('/');
            if (trimmed.Length == 0) return "";
            if (trimmed.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return trimmed;
            if (trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return $"{trimmed}/chat/completions";
            return $"{trimmed}/v1/chat/completions";
        }

        // Ollama's *native* endpoint (POST {host}/api/chat), distinct from the OpenAI-compatible
        // path handled by NormalizeChatEndpoint above. It accepts "keep_alive" and
        // "options": { "num_predict" }, and reports token usage as prompt_eval_count/eval_count.
        private static string NormalizeOllamaNativeEndpoint(string apiUrl)
        {
            // Trailing slashes and whitespace are removed first, so "{base}/api/chat/" is
            // recognised as already complete.
            var trimmed = (apiUrl ?? "").Trim().TrimEnd('/');
            if (trimmed.Length == 0) return "";
            if (trimmed.EndsWith("/api/chat", StringComparison.OrdinalIgnoreCase)) return trimmed;
            // A trailing /v1 still resolves to the same native path.
            if (trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[..^3].TrimEnd('/');
            return $"{trimmed}/api/chat";
        }

        /// <summary>
        /// Returns a tuple instead of throwing: ok is true only with a non-empty answer, and error
        /// holds a user-facing message otherwise. It reads six settings, each on its own
        /// connection, then checks the URL, the key and Ollama readiness in that order before any
        /// HTTP call.
        /// </summary>
        private async Task<(bool ok, string? answer, int tokensUsed, string? error)>
            CallAiApiAsync(List<AIMessage> messages)
        {
            var apiUrlRaw = await GetAiConfigAsync("AI_API_Hit_URL");
            var apiKey = await GetAiConfigAsync("ApiKey");
            var model = await GetAiConfigAsync("Model", "gpt-4o");
            var provider = await GetAiConfigAsync("APIProvider_SourceCompany");
            var ollamaUrl = await GetAiConfigAsync("OLLAMA AI API");
            var maxTokensStr = await GetAiConfigAsync("MaxTokens", "1500");
            // A non-numeric MaxTokens falls back to 1500. Numeric values are passed on without any
            // range check, so a zero or negative value reaches the endpoint as given.
            int maxTokens = int.TryParse(maxTokensStr, out var mt) ? mt : 1500;

            // Detect Ollama before the key check: it doesn't need an API key, and its endpoint
            // may live in either AI_API_Hit_URL or OLLAMA AI API.
            bool isOllama = AiProviderRule.IsOllama(provider, apiUrlRaw, ollamaUrl);
            // The OLLAMA AI API value is used only when the main URL is empty; a filled
            // AI_API_Hit_URL always wins.
            if (isOllama && string.IsNullOrEmpty(apiUrlRaw) && !string.IsNullOrEmpty(ollamaUrl))
                apiUrlRaw = ollamaUrl;

            // Reached with an empty URL only when neither setting supplied one.
            if (string.IsNullOrEmpty(apiUrlRaw))
                return (false, null, 0, "AI is not configured. Ask an administrator to set the API URL in Settings > AI API Settings.");
            // The key rule matches IsApiKeyConfiguredAsync: at least 3 characters are required,
            // and only for non-Ollama providers.
            if (!isOllama && (string.IsNullOrEmpty(apiKey) || apiKey.Length < 3))
                return (false, null, 0, "AI is not configured. Ask an administrator to set the API key in Settings > AI API Settings.");

            // Fail fast with a specific message if Ollama isn't running or the model isn't pulled.
            if (isOllama)
            {
                // Checks the resolved URL and the configured model before sending the large
                // prompt, so the user gets a specific message instead of a generic HTTP error.
                var readiness = await _ollamaAvailability.EnsureReadyAsync(apiUrlRaw, model);
                if (!readiness.Online)
                    return (false, null, 0, readiness.Message ?? "Ollama is not reachable.");
                if (!readiness.ModelIsPulled)
                    return (false, null, 0,
                        $"Ollama is running, but the model '{model}' is not pulled there. " +
                        $"Run 'ollama pull {model}' on that machine, or pick an installed model in Settings > AI API Settings.");
            }

            // Ollama's native endpoint and request/response shape differ from the OpenAI-compatible format.
            var endPoint = isOllama ? NormalizeOllamaNativeEndpoint(apiUrlRaw) : NormalizeChatEndpoint(apiUrlRaw);

            try
            {
                // A fresh client per call, disposed when the method returns; the timeout and the
                // authorization header apply only to this request.
                using var http = new HttpClient();
                // A local model on a big prompt can take longer than the default 100s.
                http.Timeout = TimeSpan.FromMinutes(10);

                // Attached whenever a real key exists.
                if (apiKey.Length >= 3)
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                HttpResponseMessage resp;
                try
                {
                    // The two bodies differ. Ollama gets keep_alive and options.num_predict, while
                    // the OpenAI-compatible body gets max_tokens. Both send stream = false and the
                    // messages projected down to role and content only.
                    resp = isOllama
                        ? await http.PostAsJsonAsync(endPoint, new
                        {
                            model,
                            // Single complete JSON object, not a token stream.
                            stream = false,
                            // Keeps the model loaded between questions.
                            keep_alive = OllamaKeepAlive,
                            options = new { num_predict = maxTokens },
                            messages = messages.Select(m => new { role = m.Role, content = m.Content })
                        })
                        : await http.PostAsJsonAsync(endPoint, new
                        {
                            model,
                            max_tokens = maxTokens,
                            stream = false,
                            messages = messages.Select(m => new { role = m.Role, content = m.Content })
                        });
                }
                catch (TaskCanceledException)
                {
                    return (false, null, 0, "The AI request timed out. A local model on a large prompt can exceed 10 minutes -- consider a smaller/faster model in Settings > AI API Settings.");
                }
                catch (Exception ex)
                {
                    return (false, null, 0, "AI API error: " + ex.Message);
                }
                // The body is read before the status check so that an error response can include
                // its text.
                var respText = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    // A 404 from Ollama gets an extra hint about the model not being pulled; other
                    // statuses get none.
                    var ollamaHint = resp.StatusCode == System.Net.HttpStatusCode.NotFound && isOllama
                        ? $" -- model '{model}' may not be pulled on this Ollama server. Run 'ollama pull {model}' there, or pick an installed model in Settings > AI API Settings."
                        : "";
                    // Includes at most the first 300 characters of the error body. A
                    // 1000-character body is cut to 300, and an empty body adds nothing.
                    return (false, null, 0, "AI API error: " + resp.StatusCode + ollamaHint + (respText.Length > 0 ? " -- " + respText[..Math.Min(300, respText.Length)] : ""));
                }

                // A non-JSON body throws here and ends in the outer catch as "Error: ...".
                using var doc = JsonDocument.Parse(respText);
                var root = doc.RootElement;

                string? answer;
                int tokens = 0;

                // The Ollama branch reads its fields with TryGetProperty, so a missing field
                // leaves a null answer or zero tokens. The other branch uses GetProperty, which
                // throws when choices, message or content is missing; that also ends in the outer
                // catch.
                if (isOllama)
                {
                    // Native: {"message":{"role":"assistant","content":"..."},
                    //          "prompt_eval_count":N,"eval_count":N,...}.
                    answer = root.TryGetProperty("message", out var msg) &&
                             msg.TryGetProperty("content", out var c) ? c.GetString() : null;

                    // prompt_eval_count is input tokens, eval_count is output tokens -- summed.
                    int pt = root.TryGetProperty("prompt_eval_count", out var p) && p.TryGetInt32(out var pti) ? pti : 0;
                    int ct = root.TryGetProperty("eval_count", out var e) && e.TryGetInt32(out var eti) ? eti : 0;
                    // For example, prompt_eval_count 120 and eval_count 80 give 200 tokens in
                    // total.
                    tokens = pt + ct;
                }
                else
                {
                    // OpenAI-compatible chat/completions shape.
                    answer = root
                        .GetProperty("choices")[0]
                        .GetProperty("message")
                        .GetProperty("content")
                        .GetString();

                    // usage.total_tokens is optional. Without it the token count stays 0 and the
                    // answer is still returned.
                    if (root.TryGetProperty("usage", out var usage) &&
                        usage.TryGetProperty("total_tokens", out var tok) &&
                        tok.TryGetInt32(out var t))
                        tokens = t;
                }

                // Covers both response shapes: a null, missing or empty content string is reported
                // as a parse failure rather than saved as an empty answer.
                if (string.IsNullOrEmpty(answer))
                    return (false, null, 0, "AI responded but no text could be parsed.");

                return (true, answer, tokens, null);
            }
            catch (Exception ex)
            {
                // Catches parse errors and anything else after the send, so the method as a whole
                // does not throw from this point on.
                return (false, null, 0, "Error: " + ex.Message);
            }
        }

        // ----------------------------------------------------------------
        // Live data context for the AI — dispatches on engine type
        // ----------------------------------------------------------------

        // Prefix marking a dropdown key as a registered multi-engine server rather than a legacy JobMaster job id.
        private const string EngineServerKeyPrefix = "srv:";
        // How far back the SQL Agent job run history looks.
        private const int AgentJobLookbackDays = 7;

        // How long Ollama keeps the model loaded after a request.
        private const string OllamaKeepAlive = "30m";

        /// <summary>True when a copilotJobId/SrvJobId value addresses a multi-engine ServerConnection row instead of a legacy JobMaster.Job_ID.</summary>
        private static bool IsEngineServerKey(string jobId, out long serverId)
        {
            // serverId is set to 0 first, and TryParse leaves it at 0 on failure. The prefix is
            // matched ignoring case: "srv:42" and "SRV:42" both give 42, while "srv:abc" returns
            // false. jobId must not be null.
            serverId = 0;
            return jobId.StartsWith(EngineServerKeyPrefix, StringComparison.OrdinalIgnoreCase)
                && long.TryParse(jobId.AsSpan(EngineServerKeyPrefix.Length), out serverId);
        }

        /// <summary>
        /// Collects the live monitoring data (wait stats, top queries, blocking, disk, properties,
        /// KPIs, latency, and depending on the question Agent jobs / Always On / backups, plus
        /// recent alerts) -- dispatching on engine type for registered multi-engine servers.
        /// </summary>
        private async Task<string> CollectContextForAiAsync(string jobId, string question)
        {
            // Multi-engine server (ServerConnection.SrvJobId = "srv:<n>").
            if (IsEngineServerKey(jobId, out var serverId))
                return await CollectEngineContextAsync(serverId, question);

            // Builds a plain-text report in the order the model reads it: a header with local
            // collection time, the DMV sections, the topic-dependent sections, then recent alerts.
            var sb = new StringBuilder();
            sb.AppendLine("=== LIVE SQL SERVER MONITORING DATA ===");
            sb.AppendLine($"Collected at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            // Null when the job has no AlertMe row or an empty address. The DMV sections are then
            // replaced by one marker, but the agent-job, HA, backup and alert parts below still
            // run, since they work from the job id.
            var monitoredCs = await ResolveMonitoredServerConnectionStringAsync(jobId);
            if (monitoredCs == null)
            {
                sb.AppendLine("[Could not resolve connection details for the selected server.]");
            }
            else
            {
                // Sections run one after another, each on its own connection. The appended text
                // follows this call order, and a section that fails partway leaves its partial
                // lines followed by the "unavailable" marker.
                await TrySection(sb, "Wait stats", () => AppendTopWaitsAsync(sb, monitoredCs));
                await TrySection(sb, "Top queries", () => AppendTopCpuQueriesAsync(sb, monitoredCs));
                await TrySection(sb, "Blocking", () => AppendBlockingSessionsAsync(sb, monitoredCs));
                await TrySection(sb, "Disk usage", () => AppendDiskUsageAsync(sb, monitoredCs));
                await TrySection(sb, "Server properties", () => AppendServerPropertiesAsync(sb, monitoredCs));
                await TrySection(sb, "Server Important KPI", () => AppendServerImportantKpiAsync(sb, monitoredCs));
                await TrySection(sb, "Server Database Latency", () => AppendDatabaseLatencyAsync(sb, monitoredCs));
            }

            // Broad questions (none of the specific topics below) get the Agent job, Always On
            // and backup sections too; specific questions only get the matching one.
            var q = (question ?? "").ToLowerInvariant();
            // Topic detection is plain substring matching on the lowercased question, so "jobs"
            // matches "job". The waits, CPU, disk, latency and alert flags only decide whether the
            // question counts as broad, because the DMV sections above always run. For example,
            // "Why is the disk filling up?" sets wantsDisk, so no agent, HA or backup section is
            // added.
            bool wantsAgentJobs = q.Contains("job") || q.Contains("agent") || q.Contains("schedule") || q.Contains("task");
            // " ag " and " ha " need a space on both sides, so "ag" as the first or last word of
            // the question does not match.
            bool wantsHa = q.Contains("always on") || q.Contains("alwayson") || q.Contains("availability group")
                || q.Contains(" ag ") || q.Contains("replica") || q.Contains("failover") || q.Contains(" ha ");
            bool wantsBackup = q.Contains("backup") || q.Contains("recovery model") || q.Contains("restore");
            bool wantsWaits = q.Contains("wait");
            bool wantsCpu = q.Contains("cpu") || q.Contains("quer") || q.Contains("slow") || q.Contains("expensive") || q.Contains("plan") || q.Contains("index");
            bool wantsDisk = q.Contains("disk") || q.Contains("space") || q.Contains("storage") || q.Contains("size") || q.Contains("growth");
            bool wantsLatency = q.Contains("latency") || q.Contains(" io") || q.Contains("i/o");
            bool wantsAlerts = q.Contains("alert") || q.Contains("offline") || q.Contains("down") || q.Contains("unavailable") || q.Contains("health");
            // Broad means no topic keyword matched at all, for example "How is this server
            // doing?".
            bool broad = !wantsAgentJobs && !wantsHa && !wantsBackup
                && !wantsWaits && !wantsCpu && !wantsDisk && !wantsLatency && !wantsAlerts;

            // These three sections are fed by the report service using the job id, not by the
            // monitored server's connection string.
            if (wantsAgentJobs || broad)
                await TrySection(sb, "SQL Agent Jobs", () => AppendAgentJobsAsync(sb, jobId));
            if (wantsHa || broad)
                await TrySection(sb, "Always On / High Availability", () => AppendAlwaysOnAsync(sb, jobId));
            if (wantsBackup || broad)
                await TrySection(sb, "Backup History", () => AppendBackupHistoryAsync(sb, jobId));

            // Alerts of the last day -- for this server, or for all servers when that's what was asked.
            try
            {
                // Exact, case-sensitive match on the untrimmed question; any other wording reports
                // alerts for this job id only.
                bool allServers = question == "What alerts have been detected across all monitored servers?";
                // A null job id is sent to the procedure as SQL NULL, which asks for every server.
                await AppendAlertDetectedDashboardReportAsync(sb, allServers ? null : jobId);
            }
            catch (Exception ex)
            {
                // Handled here rather than through TrySection, but it writes the same kind of
                // inline marker so the model is told the part is missing.
                sb.AppendLine("[Server Alert unavailable: " + ex.Message + "]");
                _logger.LogWarning(ex, "AI Assistant: AppendAlertDetectedDashboardReport failed (JobID={JobId}).", jobId);
            }

            return sb.ToString();
        }

        private async Task<string> CollectEngineContextAsync(long serverId, string question)
        {
            // Credentials come from the registry, and password is the value handed to the
            // connection builders. A null server means the id no longer resolves.
            var (server, password) = await _serverConnectionService.GetConnectionCredentialsAsync(serverId);
            if (server == null)
                return "[This server is no longer registered in ServerConnection/Index.]";

            // Exact, case-sensitive comparison, whereas GetServerListAsync compares the engine
            // type ignoring case.
            if (server.EngineType == "SqlServer")
            {
                var sb = new StringBuilder();
                sb.AppendLine("=== LIVE SQL SERVER MONITORING DATA ===");
                sb.AppendLine($"Collected at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();

                // Same DMV sections as the legacy path, with a 15-second connect timeout.
                var cs = BuildSqlServerConnectionString(server, password, 15);
                await TrySection(sb, "Wait stats", () => AppendTopWaitsAsync(sb, cs));
                await TrySection(sb, "Top queries", () => AppendTopCpuQueriesAsync(sb, cs));
                await TrySection(sb, "Blocking", () => AppendBlockingSessionsAsync(sb, cs));
                await TrySection(sb, "Disk usage", () => AppendDiskUsageAsync(sb, cs));
                await TrySection(sb, "Server properties", () => AppendServerPropertiesAsync(sb, cs));
                await TrySection(sb, "Server Important KPI", () => AppendServerImportantKpiAsync(sb, cs));
                await TrySection(sb, "Server Database Latency", () => AppendDatabaseLatencyAsync(sb, cs));
                // Registered SQL Server entries get no agent-job, HA, backup or alert sections,
                // since those are keyed by alert job ids.
                sb.AppendLine("(This server has no SQLPlanner Alert job, so no alert history is available -- only live DMV data above.)");
                return sb.ToString();
            }

            // Every other engine is handed to the diagnostics service; only its summary text goes
            // into the prompt.
            var (summary, extraCharts) = await _engineDiagnostics.CollectAsync(server.EngineType, server, password, question);
            return summary;
        }

        /// <summary>
        /// A non-empty port is joined with a comma, so host "db1" and port "1433" give DataSource
        /// "db1,1433". An empty default database becomes "master".
        /// </summary>
        private static string BuildSqlServerConnectionString(ServerConnectionFormModel m, string password, int timeoutSeconds)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(m.Port) ? m.HostName : $"{m.HostName},{m.Port}",
                InitialCatalog = string.IsNullOrEmpty(m.DefaultDatabase) ? "master" : m.DefaultDatabase,
                ConnectTimeout = timeoutSeconds,
                TrustServerCertificate = true
            };
            // Windows authentication uses integrated security. Every other auth type is treated as
            // a SQL login with LoginName and the supplied password.
            if (m.AuthType == MonitoredServerEngines.AuthWindows) b.IntegratedSecurity = true;
            else { b.UserID = m.LoginName; b.Password = password; }
            return b.ConnectionString;
        }

        // Chart data for the in-browser chart widgets (bar/doughnut/line), sourced from live
        // data rather than the AI's generated text. Dispatches the same way CollectContextForAiAsync does.
        private async Task<List<AIAssistantChart>> BuildChartsForQuestionAsync(string jobId, string question)
        {
            // Routes the same way as context collection. Registered SQL Server entries pass a null
            // job id, so they never get the alert or agent-job charts. Any exception yields an
            // empty list so the answer still returns.
            try
            {
                if (IsEngineServerKey(jobId, out var serverId))
                {
                    var (server, password) = await _serverConnectionService.GetConnectionCredentialsAsync(serverId);
                    if (server == null) return new();
                    if (server.EngineType == "SqlServer")
                        return await BuildRelevantChartsAsync(BuildSqlServerConnectionString(server, password, 10), question, jobId: null);
                    return await _engineDiagnostics.BuildChartsAsync(server.EngineType, server, password, question);
                }

                var cs = await ResolveMonitoredServerConnectionStringAsync(jobId);
                // Legacy jobs without a resolvable connection string get no charts at all, not
                // even the alert chart.
                return cs == null ? new() : await BuildRelevantChartsAsync(cs, question, jobId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI Assistant: chart build failed (JobID={JobId}).", jobId);
                return new();
            }
        }

        // A single failed/timed-out section is reported inline rather than aborting the whole answer.
        private async Task TrySection(StringBuilder sb, string label, Func<Task> section)
        {
            // Isolates one section. A failure appends a line such as "[Wait stats unavailable:
            // <message>]" after whatever the section had already written.
            try
            {
                await section();
            }
            catch (Exception ex)
            {
                // Inline marker tells the AI this bit was unavailable; the full exception goes to the log.
                sb.AppendLine($"[{label} unavailable: {ex.Message}]");
                _logger.LogWarning(ex, "AI Assistant: {Label} collection failed.", label);
            }
        }

        /// <summary>Looks up AlertMe by JobID and assembles a usable connection string.</summary>
        private async Task<string?> ResolveMonitoredServerConnectionStringAsync(string jobId)
        {
            // The inner join means a job without an AlertMe row resolves to null. With several
            // AlertMe rows, TOP 1 without ORDER BY returns any one of them.
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(@"
                SELECT TOP 1 A.[ServerAddress], A.[UserID], A.[Pwd], A.[DBName], A.[Login_Authentication_Type]
                FROM JobMaster J WITH(NOLOCK)
                INNER JOIN AlertMe A WITH(NOLOCK) ON A.JobID = J.JobID
                WHERE J.JobID = @JobID", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            // No matching row means no connection string; the caller writes a marker instead of
            // the DMV sections.
            if (!await rdr.ReadAsync()) return null;

            var serverAddress = rdr["ServerAddress"].ToString() ?? "";
            var userId = rdr["UserID"].ToString() ?? "";
            var encPwd = rdr["Pwd"].ToString() ?? "";
            var dbName = rdr["DBName"].ToString() ?? "";
            var authType = rdr["Login_Authentication_Type"].ToString() ?? "";

            // An empty address is treated like a missing row.
            if (string.IsNullOrEmpty(serverAddress)) return null;

            string pwd = "";
            // If decryption fails, pwd stays empty and only a warning is logged. The sections then
            // connect with an empty password.
            try { pwd = string.IsNullOrEmpty(encPwd) ? "" : CryptoEngine.Decrypt(encPwd, _cryptoKey); }
            catch (Exception ex) { _logger.LogWarning(ex, "AI Assistant: could not decrypt AlertMe.Pwd for JobID={JobId}.", jobId); }

            // The database comes straight from DBName; an empty value is passed through unchanged.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = serverAddress,
                InitialCatalog = dbName,
                ConnectTimeout = 15,
                TrustServerCertificate = true
            };

            // The switch matches the stored auth names exactly. Any other value, including an
            // empty one, falls to a SQL login with user id and password.
            switch (authType)
            {
                case "Azure Active Directory - Password":
                    b.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                    b.UserID = userId;
                    b.Password = pwd;
                    break;
                // Integrated directory authentication ignores the stored user id and password.
                case "Azure Active Directory - Integrated":
                    b.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                    break;
                case "Windows Authentication":
                    b.IntegratedSecurity = true;
                    break;
                default:
                    b.UserID = userId;
                    b.Password = pwd;
                    break;
            }

            return b.ConnectionString;
        }

        // Picks at most 2 charts per question, matched to what was actually asked.
        private async Task<List<AIAssistantChart>> BuildRelevantChartsAsync(string cs, string question, string? jobId)
        {
            // Builders are tried in the order written, and each success takes one of the two chart
            // slots, so earlier topics win. A broad question gets the waits chart, then the disk
            // chart, and the alert chart is skipped. "slow query latency" gets the CPU chart, then
            // the latency chart.
            var charts = new List<AIAssistantChart>();
            var q = (question ?? "").ToLowerInvariant();

            // Local helper that shares the charts list. Failures are swallowed without logging,
            // and a builder returning null just leaves the slot free for a later one.
            async Task TryAdd(Func<Task<AIAssistantChart?>> builder)
            {
                // Stop once the 2-chart budget is used.
                if (charts.Count >= 2) return;
                try { var c = await builder(); if (c != null) charts.Add(c); }
                catch { /* best-effort: a chart failure just means no chart */ }
            }

            bool wantsWaits    = q.Contains("wait");
            // These keyword sets differ from CollectContextForAiAsync: "plan" and "index" do not
            // count as CPU here, and a blocking topic exists only here.
            bool wantsCpu      = q.Contains("cpu") || q.Contains("quer") || q.Contains("slow") || q.Contains("expensive");
            bool wantsDisk     = q.Contains("disk") || q.Contains("space") || q.Contains("storage") || q.Contains("size") || q.Contains("growth");
            bool wantsLatency  = q.Contains("latency") || q.Contains(" io") || q.Contains("i/o");
            bool wantsBlocking = q.Contains("block") || q.Contains("lock") || q.Contains("deadlock");
            bool wantsAlerts   = q.Contains("alert") || q.Contains("offline") || q.Contains("down") || q.Contains("unavailable") || q.Contains("health");
            bool wantsJobs     = q.Contains("job") || q.Contains("agent") || q.Contains("schedule") || q.Contains("task");
            bool wantsHa       = q.Contains("always on") || q.Contains("alwayson") || q.Contains("availability group")
                || q.Contains(" ag ") || q.Contains("replica") || q.Contains("failover") || q.Contains(" ha ");
            bool wantsBackup   = q.Contains("backup") || q.Contains("recovery model") || q.Contains("restore");

            // HA and backup questions have no chart of their own; their flags only stop the
            // question from counting as generic.
            bool generic = !wantsWaits && !wantsCpu && !wantsDisk && !wantsLatency && !wantsBlocking && !wantsAlerts && !wantsJobs && !wantsHa && !wantsBackup;

            if (wantsWaits || generic) await TryAdd(() => BuildWaitsChartAsync(cs));
            if (wantsCpu)              await TryAdd(() => BuildCpuChartAsync(cs));
            if (wantsDisk || generic)  await TryAdd(() => BuildDiskChartAsync(cs));
            if (wantsLatency)          await TryAdd(() => BuildLatencyChartAsync(cs));
            if (wantsBlocking)         await TryAdd(() => BuildBlockingChartAsync(cs));
            // The alert and agent-job charts read from the application database by job id, so they
            // require a non-null jobId.
            if ((wantsAlerts || generic) && jobId != null)  await TryAdd(() => BuildAlertHistoryChartAsync(jobId));
            if (wantsJobs && jobId != null)                 await TryAdd(() => BuildAgentJobsChartAsync(jobId));

            // Fallback: an alert chart when nothing else produced one.
            if (charts.Count == 0 && jobId != null) await TryAdd(() => BuildAlertHistoryChartAsync(jobId));

            return charts;
        }

        /// <summary>
        /// Top 8 wait types by total wait time, excluding the listed types and zero totals.
        /// sys.dm_os_wait_stats is cumulative since the last restart or clear. Milliseconds become
        /// seconds with one decimal; for example 12345 ms shows as 12.3.
        /// </summary>
        private static async Task<AIAssistantChart?> BuildWaitsChartAsync(string cs)
        {
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 8 wait_type, CAST(wait_time_ms / 1000.0 AS DECIMAL(10,1)) AS wait_sec
            FROM sys.dm_os_wait_stats
            WHERE wait_type NOT IN (
                'SLEEP_TASK','BROKER_TO_FLUSH','BROKER_TASK_STOP','CLR_AUTO_EVENT',
                'DISPATCHER_QUEUE_SEMAPHORE','FT_IFTS_SCHEDULER_IDLE_WAIT',
                'HADR_FILESTREAM_IOMGR_IOCOMPLETION','HADR_WORK_QUEUE',
                'ONDEMAND_TASK_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH',
                'RESOURCE_QUEUE','SERVER_IDLE_CHECK','SLEEP_DBSTARTUP',
                'SLEEP_DBRECOVER','SLEEP_DBTASK','SLEEP_TEMPDBSTARTUP',
                'SNI_HTTP_ACCEPT','SP_SERVER_DIAGNOSTICS_SLEEP',
                'SQLTRACE_BUFFER_FLUSH','SQLTRACE_INCREMENTAL_FLUSH_SLEEP',
                'WAITFOR','XE_DISPATCHER_WAIT','XE_TIMER_EVENT',
                'BROKER_EVENTHANDLER','CHECKPOINT_QUEUE','DBMIRROR_EVENTS_QUEUE',
                'SQLTRACE_WAIT_ENTRIES','WAIT_XTP_OFFLINE_CKPT_NEW_LOG')
              AND wait_time_ms > 0
            ORDER BY wait_time_ms DESC", conn) { CommandTimeout = 15 };
            await conn.OpenAsync();
            var labels = new List<string>();
            var data = new List<double>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                labels.Add(rdr["wait_type"].ToString() ?? "");
                data.Add(Convert.ToDouble(rdr["wait_sec"]));
            }
            // No rows means no chart, which frees the slot for the next builder.
            if (labels.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = "Top Wait Types (seconds)",
                Type = "bar",
                Data = new WidgetChartData
                {
                    Labels = labels,
                    Unit = "s",
                    Datasets = [new WidgetChartDataset
                    {
                        Label = "Wait time (s)", Data = data,
                        BorderColor = ChartColors[0], BackgroundColor = ChartColors[0]
                    }]
                }
            };
        }

        /// <summary>
        /// The average is integer division of total_worker_time (microseconds) by execution_count,
        /// then divided by 1000.0 to get milliseconds. For example, 2,500,000 µs over 3 runs gives
        /// 833333, which shows as 833.3 ms. Rows are ordered by total CPU, so the average-CPU bars
        /// need not be in descending order.
        /// </summary>
        private static async Task<AIAssistantChart?> BuildCpuChartAsync(string cs)
        {
            await using var conn = new SqlConnection(cs);
            // Statement offsets are byte positions in Unicode text, hence the division by 2. An
            // end offset of -1 means the statement runs to the end of the batch.
            await using var cmd = new SqlCommand(@"
            SELECT TOP 6
                CAST(total_worker_time / execution_count / 1000.0 AS DECIMAL(10,1)) AS avg_cpu_ms,
                SUBSTRING(st.text, (qs.statement_start_offset/2)+1,
                    ((CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text)
                      ELSE qs.statement_end_offset END - qs.statement_start_offset)/2)+1) AS query_text
            FROM sys.dm_exec_query_stats qs
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
            ORDER BY total_worker_time DESC", conn) { CommandTimeout = 15 };
            await conn.OpenAsync();
            var labels = new List<string>();
            var data = new List<double>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // Labels must stay short/readable on a categorical axis.
                var text = (rdr["query_text"].ToString() ?? "").Trim().Replace('\r', ' ').Replace('\n', ' ');
                // Labels are cut to 40 characters plus a single ellipsis character; shorter text
                // is kept whole.
                labels.Add(text.Length > 40 ? text[..40] + "…" : text);
                data.Add(Convert.ToDouble(rdr["avg_cpu_ms"]));
            }
            if (labels.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = "Top CPU-Consuming Queries (avg ms)",
                Type = "bar",
                Data = new WidgetChartData
                {
                    Labels = labels,
                    Unit = "ms",
                    Datasets = [new WidgetChartDataset
                    {
                        Label = "Avg CPU (ms)", Data = data,
                        BorderColor = ChartColors[2], BackgroundColor = ChartColors[2]
                    }]
                }
            };
        }

        /// <summary>
        /// size counts 8 KB pages, so size * 8 / 1024 gives MB; 12800 pages is 100 MB. database_id
        /// &gt; 4 leaves out the four system databases. Values are rounded to one decimal.
        /// </summary>
        private static async Task<AIAssistantChart?> BuildDiskChartAsync(string cs)
        {
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 8 DB_NAME(database_id) AS db_name, SUM(size * 8.0 / 1024) AS size_mb
            FROM sys.master_files
            WHERE database_id > 4
            GROUP BY database_id
            ORDER BY SUM(size) DESC", conn)
            { CommandTimeout = 15 };
            await conn.OpenAsync();
            var labels = new List<string>();
            var data = new List<double>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                labels.Add(rdr["db_name"].ToString() ?? "");
                data.Add(Math.Round(Convert.ToDouble(rdr["size_mb"]), 1));
            }
            if (labels.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = "Database Sizes (MB)",
                Type = "doughnut",
                Data = new WidgetChartData
                {
                    Labels = labels,
                    Unit = "MB",
                    Datasets = [new WidgetChartDataset
                    {
                        // One palette colour per slice. TOP 8 never exceeds the eight palette
                        // entries.
                        Label = "Size (MB)", Data = data,
                        BackgroundColors = ChartColors.Take(Math.Max(labels.Count, 1)).ToList()
                    }]
                }
            };
        }

        /// <summary>
        /// One row per database file, not per database, so a database with several files can appear
        /// more than once among the labels. For example, io_stall 5000 ms over 200 reads and writes
        /// gives 25 ms; the division is integer before the cast.
        /// </summary>
        private static async Task<AIAssistantChart?> BuildLatencyChartAsync(string cs)
        {
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 8
                DB_NAME(vfs.database_id) AS DatabaseName,
                CASE WHEN (vfs.num_of_reads + vfs.num_of_writes) = 0 THEN 0
                     ELSE CAST(vfs.io_stall / (vfs.num_of_reads + vfs.num_of_writes) AS DECIMAL(10,1)) END AS TotalLatency_ms
            FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs
            WHERE (vfs.num_of_reads + vfs.num_of_writes) > 0
            ORDER BY TotalLatency_ms DESC", conn)
            { CommandTimeout = 15 };
            await conn.OpenAsync();
            var labels = new List<string>();
            var data = new List<double>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                labels.Add(rdr["DatabaseName"].ToString() ?? "");
                data.Add(Convert.ToDouble(rdr["TotalLatency_ms"]));
            }
            if (labels.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = "Database I/O Latency (ms)",
                Type = "bar",
                Data = new WidgetChartData
                {
                    Labels = labels,
                    Unit = "ms",
                    Datasets = [new WidgetChartDataset
                    {
                        Label = "Latency (ms)", Data = data,
                        BorderColor = ChartColors[3], BackgroundColor = ChartColors[3]
                    }]
                }
            };
        }

        /// <summary>
        /// Lists only requests that are blocked right now, labelled by session id, with waits in
        /// fractional seconds. Returns null when nothing is blocked.
        /// </summary>
        private static async Task<AIAssistantChart?> BuildBlockingChartAsync(string cs)
        {
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 8 r.session_id, r.wait_time / 1000.0 AS wait_sec
            FROM sys.dm_exec_requests r
            WHERE r.blocking_session_id > 0
            ORDER BY r.wait_time DESC", conn)
            { CommandTimeout = 15 };
            await conn.OpenAsync();
            var labels = new List<string>();
            var data = new List<double>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                labels.Add("Session " + rdr["session_id"]);
                data.Add(Convert.ToDouble(rdr["wait_sec"]));
            }
            if (labels.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = "Currently Blocked Sessions (wait seconds)",
                Type = "bar",
                Data = new WidgetChartData
                {
                    Labels = labels,
                    Unit = "s",
                    Datasets = [new WidgetChartDataset
                    {
                        Label = "Wait time (s)", Data = data,
                        BorderColor = ChartColors[3], BackgroundColor = ChartColors[3]
                    }]
                }
            };
        }

        // Occurrences per alert category over the last day, from usp_SQL_Server_Dashboard_Cart_Report.
        private async Task<AIAssistantChart?> BuildAlertHistoryChartAsync(string jobId)
        {
            await using var conn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(@"
            DECLARE @startDate datetime = DATEADD(day, -1, CAST(GETDATE() AS date)),
                    @EndDate datetime = CAST(CAST(CAST(GETDATE()+1 AS date) AS varchar) + ' 23:59:59.000' AS datetime);
            EXEC [usp_SQL_Server_Dashboard_Cart_Report]
                @JobID = @ParamJobID, @FromDate = @startDate, @ToDate = @EndDate,
                @UserID = '00000000-0000-0000-0000-000000000000';", conn)
            { CommandTimeout = 60 };
            cmd.Parameters.Add(new SqlParameter("@ParamJobID", SqlDbType.VarChar, 50) { Value = jobId });
            await conn.OpenAsync();
            var labels = new List<string>();
            var data = new List<double>();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // Each row is one alert category with its occurrence count.
                labels.Add(rdr["ThresholdCategoryName"]?.ToString()?.Trim() ?? "UNKNOWN_ALERT");
                // A count that does not parse as a number is plotted as 0.
                data.Add(double.TryParse(rdr["Times"]?.ToString(), out var t) ? t : 0);
            }
            if (labels.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = "Alert Occurrences (last 24h)",
                Type = "bar",
                Data = new WidgetChartData
                {
                    Labels = labels,
                    Unit = "occurrences",
                    Datasets = [new WidgetChartDataset
                    {
                        Label = "Times occurred", Data = data,
                        BorderColor = ChartColors[3], BackgroundColor = ChartColors[3]
                    }]
                }
            };
        }

        // Outcome counts (latest run per job) across what the SQL Agent report returns for this server.
        private async Task<AIAssistantChart?> BuildAgentJobsChartAsync(string jobId)
        {
            var agentResponse = await _reportService.GetAgentJobDetailsAsync(jobId, "", "", AgentJobLookbackDays, "", "");
            if (agentResponse.Rows.Count == 0) return null;
            var counts = agentResponse.Rows
                .GroupBy(r => r.AgentJobName)
                .Select(g => g.OrderByDescending(r => r.JobCompletedDateTime).First())
                .GroupBy(j => string.IsNullOrWhiteSpace(j.LastRunOutcome) ? "Unknown" : j.LastRunOutcome)
                .Select(g => (Outcome: g.Key, Count: g.Count()))
                .OrderByDescending(x => x.Count)
                .ToList();
            // Ordered by count so the largest outcome comes first in the doughnut.
            if (counts.Count == 0) return null;
            return new AIAssistantChart
            {
                Title = $"SQL Agent Job Outcomes (last {7} days)",
                Type = "doughnut",
                Data = new WidgetChartData
                {
                    Labels = counts.Select(x => x.Outcome).ToList(),
                    Unit = "jobs",
                    Datasets = [new WidgetChartDataset
                    {
                        Label = "Jobs", Data = counts.Select(x => (double)x.Count).ToList(),
                        BackgroundColors = ChartColors.Take(Math.Max(counts.Count, 1)).ToList()
                    }]
                }
            };
        }

        // ----------------------------------------------------------------
        // Live monitoring-data collectors
        // ----------------------------------------------------------------

        private static async Task AppendTopWaitsAsync(StringBuilder sb, string cs)
        {
            // Top 10 cumulative wait types, with the same exclusions as the chart but without the
            // zero filter, so zero-wait types can appear on a quiet server. signal_pct uses
            // NULLIF, so a zero total prints an empty percentage instead of failing; 2000 ms total
            // with 500 ms signal gives 25.0%.
            sb.AppendLine("--- TOP WAIT TYPES (last cumulative) ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 10
                wait_type,
                waiting_tasks_count,
                CAST(wait_time_ms / 1000.0 AS DECIMAL(10,1)) AS wait_sec,
                CAST(signal_wait_time_ms * 100.0 / NULLIF(wait_time_ms,0) AS DECIMAL(5,1)) AS signal_pct
            FROM sys.dm_os_wait_stats
            WHERE wait_type NOT IN (
                'SLEEP_TASK','BROKER_TO_FLUSH','BROKER_TASK_STOP','CLR_AUTO_EVENT',
                'DISPATCHER_QUEUE_SEMAPHORE','FT_IFTS_SCHEDULER_IDLE_WAIT',
                'HADR_FILESTREAM_IOMGR_IOCOMPLETION','HADR_WORK_QUEUE',
                'ONDEMAND_TASK_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH',
                'RESOURCE_QUEUE','SERVER_IDLE_CHECK','SLEEP_DBSTARTUP',
                'SLEEP_DBRECOVER','SLEEP_DBTASK','SLEEP_TEMPDBSTARTUP',
                'SNI_HTTP_ACCEPT','SP_SERVER_DIAGNOSTICS_SLEEP',
                'SQLTRACE_BUFFER_FLUSH','SQLTRACE_INCREMENTAL_FLUSH_SLEEP',
                'WAITFOR','XE_DISPATCHER_WAIT','XE_TIMER_EVENT',
                'BROKER_EVENTHANDLER','CHECKPOINT_QUEUE','DBMIRROR_EVENTS_QUEUE',
                'SQLTRACE_WAIT_ENTRIES','WAIT_XTP_OFFLINE_CKPT_NEW_LOG'
            )
            ORDER BY wait_time_ms DESC", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            // One line per wait type: seconds, task count and signal share.
            while (await rdr.ReadAsync())
                sb.AppendLine($"  {rdr["wait_type"]}: {rdr["wait_sec"]}s total, {rdr["waiting_tasks_count"]} tasks, {rdr["signal_pct"]}% signal waits");
            sb.AppendLine();
        }

        /// <summary>
        /// Same per-execution arithmetic as the CPU chart, plus average elapsed time and execution
        /// count. Query text is clipped to 200 characters.
        /// </summary>
        private static async Task AppendTopCpuQueriesAsync(StringBuilder sb, string cs)
        {
            sb.AppendLine("--- TOP 5 CPU-CONSUMING QUERIES (plan cache) ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 5
                CAST(total_worker_time / execution_count / 1000.0 AS DECIMAL(10,1)) AS avg_cpu_ms,
                execution_count,
                CAST(total_elapsed_time / execution_count / 1000.0 AS DECIMAL(10,1)) AS avg_elapsed_ms,
                SUBSTRING(st.text, (qs.statement_start_offset/2)+1,
                    ((CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text)
                      ELSE qs.statement_end_offset END - qs.statement_start_offset)/2)+1) AS query_text
            FROM sys.dm_exec_query_stats qs
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
            ORDER BY total_worker_time DESC", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            int i = 1;
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var text = rdr["query_text"].ToString()?.Trim() ?? "";
                if (text.Length > 200) text = text[..200] + "...";
                // The running counter i numbers the queries Q1 to Q5 in total-CPU order.
                sb.AppendLine($"  Q{i++}: avg {rdr["avg_cpu_ms"]}ms CPU, {rdr["avg_elapsed_ms"]}ms elapsed, ran {rdr["execution_count"]}x");
                sb.AppendLine("       " + text);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Top 10 database files by total I/O latency (read + write), from sys.dm_io_virtual_file_stats.
        /// </summary>
        private static async Task AppendDatabaseLatencyAsync(StringBuilder sb, string cs)
        {
            // Per-file read, write and total latency, each as integer stall milliseconds divided
            // by the I/O count. Files with no I/O are filtered out.
            sb.AppendLine("--- TOP DATABASE I/O LATENCY (Worst Performers) ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT TOP 10
                DB_NAME(vfs.database_id) AS DatabaseName,
                mf.physical_name AS FilePath,
                mf.type_desc AS FileType,
                CASE WHEN vfs.num_of_reads = 0 THEN 0 ELSE CAST(vfs.io_stall_read_ms / vfs.num_of_reads AS DECIMAL(10,1)) END AS ReadLatency_ms,
                CASE WHEN vfs.num_of_writes = 0 THEN 0 ELSE CAST(vfs.io_stall_write_ms / vfs.num_of_writes AS DECIMAL(10,1)) END AS WriteLatency_ms,
                CASE WHEN (vfs.num_of_reads + vfs.num_of_writes) = 0 THEN 0 ELSE CAST(vfs.io_stall / (vfs.num_of_reads + vfs.num_of_writes) AS DECIMAL(10,1)) END AS TotalLatency_ms
            FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs
            JOIN sys.master_files AS mf ON vfs.database_id = mf.database_id AND vfs.file_id = mf.file_id
            WHERE (vfs.num_of_reads + vfs.num_of_writes) > 0
            ORDER BY TotalLatency_ms DESC", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            // HasRows is checked before reading so an empty result gets an explicit line instead
            // of a bare header.
            if (!rdr.HasRows)
            {
                sb.AppendLine("  No active I/O latency data available.");
            }
            else
            {
                while (await rdr.ReadAsync())
                {
                    sb.AppendLine($"  DB: {rdr["DatabaseName"]} ({rdr["FileType"]}) | Total Latency: {rdr["TotalLatency_ms"]}ms (Read: {rdr["ReadLatency_ms"]}ms, Write: {rdr["WriteLatency_ms"]}ms)");
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Lists every currently blocked request with its blocker, database and the first 150
        /// characters of its batch text. wait_time / 1000 here is integer division, so 1500 ms
        /// prints as 1 s, while the blocking chart shows 1.5.
        /// </summary>
        private static async Task AppendBlockingSessionsAsync(StringBuilder sb, string cs)
        {
            sb.AppendLine("--- ACTIVE BLOCKING ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT r.session_id, r.blocking_session_id, r.wait_type, r.wait_time / 1000 AS wait_sec,
                   SUBSTRING(st.text, 1, 150) AS query_snippet, DB_NAME(r.database_id) AS db_name
            FROM sys.dm_exec_requests r
            CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) st
            WHERE r.blocking_session_id > 0", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            int count = 0;
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                count++;
                sb.AppendLine($"  Session {rdr["session_id"]} blocked by {rdr["blocking_session_id"]} on [{rdr["db_name"]}], waiting {rdr["wait_sec"]}s ({rdr["wait_type"]})");
                sb.AppendLine("    Query: " + rdr["query_snippet"]?.ToString());
            }
            // An explicit "none" line stops the model from reading an empty section as missing
            // data.
            if (count == 0) sb.AppendLine("  No active blocking detected.");
            sb.AppendLine();
        }

        /// <summary>
        /// Fills a temp table with every user-database file size. A cursor then runs an update
        /// through each database's own sp_executesql, so DB_ID() and sys.database_files refer to
        /// that database, and FILEPROPERTY supplies its used pages. Databases that are not online
        /// (state 0) or not accessible keep NULL, and their used MB prints empty.
        /// </summary>
        private static async Task AppendDiskUsageAsync(StringBuilder sb, string cs)
        {
            sb.AppendLine("--- DATABASE FILE SIZES ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SET NOCOUNT ON;
            CREATE TABLE #f (database_id INT, file_id INT, db_name SYSNAME NULL, type_desc NVARCHAR(60), size INT, used_pages BIGINT NULL);
            INSERT INTO #f SELECT database_id, file_id, DB_NAME(database_id), type_desc, size, NULL
            FROM sys.master_files
            WHERE database_id > 4;
            DECLARE @db SYSNAME, @sp NVARCHAR(400);
            DECLARE dbs CURSOR LOCAL FAST_FORWARD FOR
                SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1;
            OPEN dbs;
            FETCH NEXT FROM dbs INTO @db;
            WHILE @@FETCH_STATUS = 0
            BEGIN
                SET @sp = QUOTENAME(@db) + N'.sys.sp_executesql';
                EXEC @sp N'UPDATE f SET used_pages = FILEPROPERTY(df.name, ''SpaceUsed'') FROM #f f JOIN sys.database_files df ON f.database_id = DB_ID() AND f.file_id = df.file_id;';
                FETCH NEXT FROM dbs INTO @db;
            END
            CLOSE dbs; DEALLOCATE dbs;
            SELECT db_name, type_desc,
                   CAST(size * 8.0 / 1024 AS DECIMAL(10,1)) AS size_mb,
                   CAST(used_pages * 8.0 / 1024 AS DECIMAL(10,1)) AS used_mb
            FROM #f
            ORDER BY size DESC;", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                sb.AppendLine($"  [{rdr["db_name"]}] {rdr["type_desc"]}: {rdr["size_mb"]}MB total, {rdr["used_mb"]}MB used");
            sb.AppendLine();
        }

        /// <summary>
        /// Reads a single row of host facts. The uptime hours come from DATEDIFF, which counts hour
        /// boundaries crossed rather than elapsed full hours.
        /// </summary>
        private static async Task AppendServerPropertiesAsync(StringBuilder sb, string cs)
        {
            sb.AppendLine("--- SERVER PROPERTIES ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SELECT cpu_count, physical_memory_kb / 1024 AS ram_mb, sqlserver_start_time,
                   DATEDIFF(HOUR, sqlserver_start_time, GETDATE()) AS uptime_hours
            FROM sys.dm_os_sys_info", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (await rdr.ReadAsync())
                sb.AppendLine($"  CPUs: {rdr["cpu_count"]}, RAM: {rdr["ram_mb"]}MB, Uptime: {rdr["uptime_hours"]}h (since {rdr["sqlserver_start_time"]})");
            sb.AppendLine();
        }

        /// <summary>
        /// One-off health snapshot (connections / CPU / memory / PLE / cache hit ratio / batch rate /
        /// suspended requests), taken from two counter snapshots one second apart.
        /// </summary>
        private static async Task AppendServerImportantKpiAsync(StringBuilder sb, string cs)
        {
            sb.AppendLine("--- Server Important KPI ---");
            await using var conn = new SqlConnection(cs);
            await using var cmd = new SqlCommand(@"
            SET NOCOUNT ON;
            DECLARE @SnapshotTime1 DATETIME2 = SYSDATETIME();
            DECLARE @BatchRequests1 BIGINT; DECLARE @BufferCacheHit1 BIGINT; DECLARE @BufferCacheBase1 BIGINT;
            SELECT @BatchRequests1 = cntr_value FROM sys.dm_os_performance_counters WHERE counter_name = 'Batch Requests/sec';
            SELECT @BufferCacheHit1 = cntr_value FROM sys.dm_os_performance_counters WHERE counter_name = 'Buffer cache hit ratio';
            SELECT @BufferCacheBase1 = cntr_value FROM sys.dm_os_performance_counters WHERE counter_name = 'Buffer cache hit ratio base';
            WAITFOR DELAY '00:00:01';
            DECLARE @SnapshotTime2 DATETIME2 = SYSDATETIME();
            DECLARE @BatchRequests2 BIGINT; DECLARE @BufferCacheHit2 BIGINT; DECLARE @BufferCacheBase2 BIGINT;
            DECLARE @PLE BIGINT; DECLARE @TotalServerConnections INT; DECLARE @CurrentSuspendedRequests INT;
            DECLARE @TotalMemoryUsageMB BIGINT; DECLARE @TotalOSMemoryMB BIGINT; DECLARE @AvailableOSMemoryMB BIGINT;
            DECLARE @SQLCPU INT; DECLARE @TotalOSCPU INT;
            SELECT @BatchRequests2 = cntr_value FROM sys.dm_os_performance_counters WHERE counter_name = 'Batch Requests/sec';
            SELECT @BufferCacheHit2 = cntr_value FROM sys.dm_os_performance_counters WHERE counter_name = 'Buffer cache hit ratio';
            SELECT @BufferCacheBase2 = cntr_value FROM sys.dm_os_performance_counters WHERE counter_name = 'Buffer cache hit ratio base';
            SELECT @PLE = MIN(cntr_value) FROM sys.dm_os_performance_counters WHERE counter_name = 'Page life expectancy';
            SELECT @TotalServerConnections = COUNT(*) FROM sys.dm_exec_connections;
            SELECT @CurrentSuspendedRequests = COUNT(*) FROM sys.dm_exec_requests WHERE status = 'suspended';
            SELECT @TotalMemoryUsageMB = physical_memory_in_use_kb / 1024 FROM sys.dm_os_process_memory;
            SELECT @TotalOSMemoryMB = total_physical_memory_kb / 1024, @AvailableOSMemoryMB = available_physical_memory_kb / 1024 FROM sys.dm_os_sys_memory;
            SELECT TOP 1
                @SQLCPU = record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int'),
                @TotalOSCPU = 100 - record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int')
            FROM (
                SELECT CAST(record AS XML) AS record FROM sys.dm_os_ring_buffers
                WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE '%<SystemHealth>%'
            ) AS x
            ORDER BY record.value('(./Record/@id)[1]', 'int') DESC;
            DECLARE @DbConnectionsList VARCHAR(MAX);
            SET @DbConnectionsList = (
                SELECT d.name + '=' + CAST(COUNT(s.session_id) AS VARCHAR(10)) + '; '
                FROM sys.databases d LEFT JOIN sys.dm_exec_sessions s ON d.database_id = s.database_id
                GROUP BY d.name FOR XML PATH(''), TYPE
            ).value('.', 'VARCHAR(MAX)');
            SELECT
                @TotalServerConnections AS [TotalServerConnections],
                ISNULL(@DbConnectionsList, 'None') AS [ConnectionsPerDatabase],
                @SQLCPU AS [SqlCpuUsage],
                @TotalOSCPU AS [TotalOsCpuUsage],
                @PLE AS [PageLifeExpectancy],
                CASE WHEN (@BufferCacheBase2 - @BufferCacheBase1) = 0 THEN 0
                     ELSE CAST(((@BufferCacheHit2 - @BufferCacheHit1) * 100.0) / (@BufferCacheBase2 - @BufferCacheBase1) AS DECIMAL(5,2)) END AS [BufferCacheHitRatio],
                CAST((@BatchRequests2 - @BatchRequests1) * 1000.0 / DATEDIFF(millisecond, @SnapshotTime1, @SnapshotTime2) AS BIGINT) AS [BatchRequestsPerSec],
                @CurrentSuspendedRequests AS [CurrentSuspendedRequests],
                @TotalMemoryUsageMB AS [SqlMemoryUsageMB],
                @TotalOSMemoryMB AS [TotalOsMemoryMB],
                @AvailableOSMemoryMB AS [AvailableOsMemoryMB],
                CAST((((@TotalOSMemoryMB - @AvailableOSMemoryMB) * 100.0) / NULLIF(@TotalOSMemoryMB, 0)) AS DECIMAL(5,2)) AS [OsMemoryUsagePercent];", conn)
            { CommandTimeout = 200 };
            await conn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            if (await rdr.ReadAsync())
            {
                sb.AppendLine($"  Connections: Total={rdr["TotalServerConnections"]} | Suspended Requests={rdr["CurrentSuspendedRequests"]}");
                sb.AppendLine($"  CPU Usage:   SQL Engine={rdr["SqlCpuUsage"]}% | Total Host={rdr["TotalOsCpuUsage"]}%");
                sb.AppendLine($"  Throughput:  Batch Requests={rdr["BatchRequestsPerSec"]}/sec");
                sb.AppendLine($"  Memory (SQL):Usage={rdr["SqlMemoryUsageMB"]} MB | PLE={rdr["PageLifeExpectancy"]} sec | Cache Hit Ratio={rdr["BufferCacheHitRatio"]}%");
                sb.AppendLine($"  Memory (OS): Total={rdr["TotalOsMemoryMB"]} MB | Available={rdr["AvailableOsMemoryMB"]} MB | Load={rdr["OsMemoryUsagePercent"]}%");
                sb.AppendLine("  Database Connections Detail:");
                // ISNULL in the query guarantees a value here. The list has the form "db=count; "
                // repeated for every database, including those with no sessions.
                sb.AppendLine("       " + rdr["ConnectionsPerDatabase"].ToString()!.Trim());
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Uses the report service's agent-job history for this job id over the lookback window. It
        /// keeps the latest run per job name, sorted by name, and prints at most 30 jobs with
        /// messages clipped to 150 characters.
        /// </summary>
        private async Task AppendAgentJobsAsync(StringBuilder sb, string jobId)
        {
            sb.AppendLine($"--- SQL AGENT JOBS (last {AgentJobLookbackDays} days of run history) ---");
            var agentResponse = await _reportService.GetAgentJobDetailsAsync(jobId, "", "", AgentJobLookbackDays, "", "");
            if (agentResponse.Rows.Count == 0)
            {
                sb.AppendLine($"  No SQL Agent job run history found for this server in the last {AgentJobLookbackDays} days.");
                sb.AppendLine();
                return;
            }

            // Latest run per job name, picked by JobCompletedDateTime; older runs of the same job
            // are dropped.
            var latestPerJob = agentResponse.Rows
                .GroupBy(r => r.AgentJobName)
                .Select(g => g.OrderByDescending(r => r.JobCompletedDateTime).First())
                .OrderBy(r => r.AgentJobName)
                .ToList();

            sb.AppendLine($"  {latestPerJob.Count} distinct job(s) with run history in the last {AgentJobLookbackDays} days:");
            foreach (var j in latestPerJob.Take(30))
            {
                var desc = string.IsNullOrWhiteSpace(j.JobDescription) ? "" : $" -- {j.JobDescription}";
                var msg = (j.JobExecResultMessage ?? "").Trim();
                if (msg.Length > 150) msg = msg[..150] + "...";
                sb.AppendLine($"  - \"{j.AgentJobName}\"{desc}");
                sb.AppendLine($"      Last outcome: {j.LastRunOutcome} at {j.JobCompletedDateTime} (step: {j.StepName}, retries: {j.RetriesAttempt})");
                if (msg.Length > 0) sb.AppendLine($"      Message: {msg}");
            }
            // States how many jobs were left out so the model does not treat the 30 shown as the
            // full set.
            if (latestPerJob.Count > 30) sb.AppendLine($"  ... and {latestPerJob.Count - 30} more job(s) not shown.");
            sb.AppendLine();
        }

        /// <summary>
        /// Loads the Always On dashboard for all servers, then keeps rows whose JobID equals this
        /// job id ignoring case. No match is reported as the server having no replica.
        /// </summary>
        private async Task AppendAlwaysOnAsync(StringBuilder sb, string jobId)
        {
            sb.AppendLine("--- ALWAYS ON / HIGH AVAILABILITY ---");
            var replicas = await _reportService.GetAlwaysOnDashboardAsync();
            var forServer = replicas.Where(r => string.Equals(r.JobID, jobId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (forServer.Count == 0)
            {
                sb.AppendLine("  This server is not part of any Always On Availability Group (no replica registered).");
                sb.AppendLine();
                return;
            }
            foreach (var r in forServer)
            {
                sb.AppendLine($"  AG \"{r.Availability_Group_Name}\" -- Replica: {r.Availability_Replica_Server_Name}, Role: {r.role_desc}");
                sb.AppendLine($"      Sync health: {r.replica_synchronization_health_desc}, Connected: {r.connected_state_desc}, " +
                              $"Availability mode: {r.availability_mode_desc}, Failover mode: {r.failover_mode_desc} (as of {r.PulldateTime})");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Prints up to 20 databases with size, recovery model and last full, differential and log
        /// backup times, then notes how many were left out.
        /// </summary>
        private async Task AppendBackupHistoryAsync(StringBuilder sb, string jobId)
        {
            sb.AppendLine("--- BACKUP HISTORY ---");
            var rows = await _reportService.GetBackupHistoryAsync(jobId, "", "");
            if (rows.Count == 0)
            {
                sb.AppendLine("  No backup history found for this server.");
                sb.AppendLine();
                return;
            }
            foreach (var r in rows.Take(20))
                sb.AppendLine($"  [{r.DatabaseName}] {r.DbTotalSizeGB}GB, Recovery: {r.RecoveryModel} | " +
                              $"Last Full: {r.LastFullBackup} ({r.FullDays}d ago), Last Diff: {r.LastDiffBackup} ({r.DiffDays}d ago), Last Tran: {r.LastTranBackup}");
            if (rows.Count > 20) sb.AppendLine($"  ... and {rows.Count - 20} more database(s) not shown.");
            sb.AppendLine();
        }

        /// <summary>
        /// Alerts of the last day from usp_SQL_Server_Dashboard_Cart_Report -- for one server,
        /// or for all servers when <paramref name="jobId"/> is null.
        /// </summary>
        private async Task AppendAlertDetectedDashboardReportAsync(StringBuilder sb, string? jobId)
        {
            // Runs the same report procedure and date window as the alert chart. A null job id is
            // sent as SQL NULL to request every server. Missing fields fall back to fixed
            // defaults, and comments are clipped to 150 characters.
            sb.AppendLine("--- Alert Detected in SQL Server Report since last 24 hours---");
            await using var conn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(@"
            DECLARE @startDate datetime = DATEADD(day, -1, CAST(GETDATE() AS date)),
                    @EndDate datetime = CAST(CAST(CAST(GETDATE()+1 AS date) AS varchar) + ' 23:59:59.000' AS datetime);
            EXEC [usp_SQL_Server_Dashboard_Cart_Report]
                @JobID = @ParamJobID, @FromDate = @startDate, @ToDate = @EndDate,
                @UserID = '00000000-0000-0000-0000-000000000000';", conn)
            { CommandTimeout = 60 };
            cmd.Parameters.Add(new SqlParameter("@ParamJobID", SqlDbType.VarChar, 50) { Value = (object?)jobId ?? DBNull.Value });
            await conn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            // HasRows lets an empty report produce an explicit "no alerts" line instead of an
            // empty section.
            if (!rdr.HasRows)
            {
                sb.AppendLine("  No active alerts detected for since last 24 hour.");
                sb.AppendLine();
                return;
            }

            int n = 1;
            while (await rdr.ReadAsync())
            {
                var name = rdr["ThresholdCategoryName"]?.ToString()?.Trim() ?? "UNKNOWN_ALERT";
                var times = rdr["Times"]?.ToString() ?? "0";
                var severity = rdr["Severity"]?.ToString() ?? "Info";
                var color = rdr["Color"]?.ToString() ?? "Grey";
                var comment = rdr["comment"]?.ToString()?.Trim() ?? "";
                if (comment.Length > 150) comment = comment[..150] + "...";
                // Each alert is numbered A1, A2 and so on in the procedure's row order, followed
                // by its details line.
                sb.AppendLine($"  A{n++}: [{severity}] {name} - Occurred {times} times (Color: {color})");
                sb.AppendLine("       Details: " + comment);
            }
            sb.AppendLine();
        }
    }
}
