/*
 * Builds AI tuning advice for captured SQL statements and for Long Running Query, deadlock and
 * blocking rows, and also returns offline rule-based rewrite options. AnalyzeAsync loads a
 * statement's text, plan, statistics, waits and plan history from the repository through
 * LoadEvidenceAsync, then checks a result cache keyed on server, hash and plan fingerprint, and
 * only then checks reachability with GetStatusAsync. AnalyzeSubjectAsync follows the same path for
 * subject rows, with its own cache keyed on kind and content hash. Both turn the evidence into a
 * text block, send it with a system prompt through CallChatAsync, and pass the reply through
 * ParseModelJson, which rejects or corrects claims the evidence cannot back. The result is then
 * appended to the cache. Every database call opens its own connection from the single repository
 * connection string, and AI settings are reread from the configuration table on every call.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SQLPlanner.Models;
using System.Text.Json;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Performance Advisor: asks a configured AI model to diagnose a captured SQL statement and
    /// propose a better-performing version of it.
    ///
    /// GROUNDED BY DESIGN. The model is never handed a bare statement and asked for advice. It
    /// gets the execution plan that the monitoring system has already parsed into operators, the
    /// plan-level findings raised against it, the index suggestions derived from it, the measured
    /// execution statistics, and the wait types the statement is actually observed waiting on.
    /// That stops the two failure modes that make unassisted AI tuning useless in production:
    /// inventing indexes that don't exist, and tuning the wrong bottleneck because the plan was
    /// never consulted.
    ///
    /// SCOPE IS STRICTLY HISTORICAL. Everything here reads evidence already captured by the
    /// collector. Nothing is ever executed against a monitored server from this code path, so a
    /// production statement cannot slow down, deadlock, or take a lock because someone asked AI
    /// to comment on it.
    ///
    /// The provider is whatever the DBA configured in Settings -> AI API Settings: Ollama, or any
    /// OpenAI-compatible endpoint (OpenAI, Azure OpenAI, Gemini, Anthropic-compatible gateways,
    /// LM Studio, vLLM, ...). Only the chat-completions request shape and the reply parser change.
    /// </summary>
    public class QueryAiAdvisorService : IQueryAiAdvisorService
    {
        /// <summary>
        /// Repository connection string, fixed at construction; each method opens and disposes its
        /// own connection with it, so no connection is shared between calls.
        /// </summary>
        private readonly string _repositoryCs;
        private readonly ILogger<QueryAiAdvisorService> _logger;
        /// <summary>
        /// A fresh client is taken per call so each path can set its own timeout: 6 seconds for the
        /// status probe and 10 minutes for the chat call.
        /// </summary>
        private readonly IHttpClientFactory _httpFactory;
        private readonly IOllamaAvailabilityService _ollamaAvailability;

        // How much evidence goes into the prompt. Large plans are summarised rather than shipped
        // whole: a 400 KB showplan would blow the context window and drown the model.
        private const int MaxSqlChars = 6000;
        /// <summary>
        /// Only the 14 costliest operators, the first 10 findings and the first 5 index suggestions
        /// reach the prompt; anything past those limits is cut before it is sent.
        /// </summary>
        private const int MaxOperators = 14;
        private const int MaxFindings = 10;
        /// <summary>
        /// Passed as the TOP parameter of the wait query, so wait percentages are shares of the top
        /// six wait types only, not of all waits.
        /// </summary>
        private const int MaxWaitRows = 6;

        /// <summary>
        /// A statement that used to run at least this much slower than it does now is reported as
        /// a regression. 20% filters out ordinary run-to-run variance, so a "Plan changed" finding
        /// means something real happened rather than that two samples differed by noise.
        /// </summary>
        private const int RegressionThresholdPct = 20;

        // How long Ollama is asked to keep the model loaded after a call.
        //
        // This is what makes repeated analysis fast locally. WITHOUT it Ollama frees the model a
        // few minutes after the last request, so the next call has to stream the entire weight
        // file off disk again and only starts talking once loading finishes. On a 9 GB model that
        // reload is the whole reason a repeat call takes minutes instead of seconds.
        //
        // "30m" is deliberate rather than forever: a consulting tool should not hold 9 GB of RAM
        // hostage indefinitely, and 30 minutes comfortably covers a working session of DBAs
        // analysing several statements one after another.
        private const string OllamaKeepAlive = "30m";

        /// <summary>
        /// Compact JSON for the ResultJson cache column; the cache readers deserialize it back into
        /// QueryAiAnalysisDto.
        /// </summary>
        private static readonly JsonSerializerOptions CacheJson = new() { WriteIndented = false };

        /// <summary>
        /// A missing repository connection string throws here, so the service fails when it is
        /// built rather than on its first query.
        /// </summary>
        public QueryAiAdvisorService(
            IConfiguration configuration,
            IHttpClientFactory httpFactory,
            IOllamaAvailabilityService ollamaAvailability,
            ILogger<QueryAiAdvisorService> logger)
        {
            _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _httpFactory = httpFactory;
            _ollamaAvailability = ollamaAvailability;
            _logger = logger;
        }

        // ==========================================================================
        // Status (drives the page banner and the Re-run button)
        // ==========================================================================
        public async Task<QueryAiStatusDto> GetStatusAsync()
        {
            // Settings are reread on every status call, so a change made in Settings takes effect
            // without a restart.
            var cfg = await LoadAiConfigAsync();
            var dto = new QueryAiStatusDto { Provider = cfg.Provider, Model = cfg.Model, Endpoint = cfg.ChatEndpoint };

            if (string.IsNullOrWhiteSpace(cfg.ApiUrl))
            {
                dto.Problem = "No AI endpoint is configured.";
                dto.Action  = "Open Settings → AI API Settings and set the provider, endpoint URL and model.";
                return dto;
            }
            // A saved key shorter than three characters counts as no key; the same three-character
            // rule decides below and in CallChatAsync whether a Bearer header is attached.
            if (cfg.NeedsApiKey && cfg.ApiKey.Length < 3)
            {
                dto.Problem = $"The {cfg.Provider} endpoint is configured but no API key is saved.";
                dto.Action  = "Open Settings → AI API Settings and paste the API key.";
                return dto;
            }
            if (string.IsNullOrWhiteSpace(cfg.Model))
            {
                dto.Problem = "No model name is configured.";
                dto.Action  = "Open Settings → AI API Settings and set the model (for example gpt-4o, or mistral:7b for Ollama).";
                return dto;
            }

            // Configured is set before the probe, so an unreachable endpoint yields
            // Configured=true and Reachable=false, which AnalyzeAsync treats as unavailable.
            dto.Configured = true;

            // Reachability: a short GET against the provider root. We do not care what it returns,
            // only that the host answers. This is what turns "Request failed" into an honest reason.
            try
            {
                var client = _httpFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(6);
                // Appending "/" first makes the relative part resolve beneath the configured path
                // instead of replacing its last segment. Ollama is probed at api/tags under the
                // base; for any other provider the empty relative part probes the base itself.
                var probe = new Uri(new Uri(cfg.ApiUrl.TrimEnd('/') + "/"), cfg.IsOllama ? "api/tags" : "");
                using var req = new HttpRequestMessage(HttpMethod.Get, probe);
                if (!cfg.IsOllama && cfg.ApiKey.Length >= 3)
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cfg.ApiKey);
                using var resp = await client.SendAsync(req);
                // Any HTTP response, even 401 or 404, counts as reachable; only an exception such
                // as a refused connection, a DNS failure or the 6-second timeout marks the host
                // unreachable.
                dto.Reachable = true;
            }
            catch (Exception ex)
            {
                // Problem and Action from the configuration checks are never overwritten by this
                // branch, because those checks return before the probe runs.
                dto.Reachable = false;
                dto.Problem = cfg.IsOllama
                    ? $"The local AI service at {cfg.ApiUrl} is not responding."
                    : $"The AI endpoint {cfg.ApiUrl} could not be reached ({ex.GetType().Name}).";
                dto.Action = cfg.IsOllama
                    ? $"Start it, then retry. On this machine that is: ollama serve  (and make sure the model '{cfg.Model}' is pulled: ollama pull {cfg.Model})."
                    : "Check the endpoint URL, network access and firewall in Settings → AI API Settings.";
            }

            return dto;
        }

        // ==========================================================================
        // Analysis
        // ==========================================================================
        public async Task<QueryAiAnalysisDto> AnalyzeAsync(long serverId, string sqlHashHex, bool force)
        {
            try
            {
                // Creates the cache table on first use, so LoadCachedAsync and SaveCachedAsync can
                // assume it exists.
                await EnsureCacheTableAsync();

                // Null means the server row is gone; a found server with no stored text comes back
                // with an empty SqlText and is rejected just below.
                var ev = await LoadEvidenceAsync(serverId, sqlHashHex);
                if (ev == null)
                    return Fail("That statement is no longer in the repository, so there is nothing to analyse.");
                if (string.IsNullOrWhiteSpace(ev.SqlText))
                    return Fail("The statement text was never captured for this query, so there is nothing to analyse.");

                // The cache is consulted before the AI status check, so a cached answer is served
                // even while the endpoint is down. force skips the lookup but the fresh result is
                // still appended to the cache.
                if (!force)
                {
                    // Keying on the plan fingerprint means a new plan for the same text misses the
                    // cache and gets a fresh analysis.
                    var cached = await LoadCachedAsync(serverId, sqlHashHex, ev.PlanFingerprint);
                    if (cached != null)
                    {
                        cached.FromCache = true;
                        return cached;
                    }
                }

                // GetStatusAsync reloads the settings and probes the host itself; cfg is kept here
                // for the model, provider and the chat call.
                var cfg = await LoadAiConfigAsync();
                var status = await GetStatusAsync();
                if (!status.Configured || !status.Reachable)
                {
                    var f = Fail((status.Problem ?? "AI is not available.") + " " + status.Action);
                    // The measured regression is still attached to the failure, so the page can
                    // show the plan change even when no AI is available.
                    f.PlanRegression = ev.Regression;
                    return f;
                }

                // The same evidence text is sent to the model and stored on the result as
                // EvidenceUsed, so a reader can see exactly what the model was given.
                var evidence = BuildEvidence(ev);
                var messages = new List<(string role, string content)>
                {
                    ("system", BuildSystemPrompt(ev.Engine)),
                    ("user", evidence)
                };

                var started = DateTime.UtcNow;
                // Duration covers only the provider round trip, not evidence loading or reply
                // parsing.
                var (ok, content, tokens, error) = await CallChatAsync(cfg, messages);
                var durationMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;

                if (!ok)
                    return Fail(error ?? "The AI request failed.");

                // ParseModelJson only ever returns a success with a verdict or summary present; a
                // failure is returned untouched, without timing or model fields.
                var dto = ParseModelJson(content!, ev);
                if (!dto.Success)
                    return dto;

                // These fields are filled after parsing because they come from this call and the
                // evidence, not from the model's JSON.
                dto.Engine       = ev.Engine;
                dto.Model        = cfg.Model;
                dto.Provider     = cfg.Provider;
                dto.GeneratedUtc = DateTime.UtcNow;
                dto.DurationMs   = durationMs;
                dto.TokensUsed   = tokens;
                dto.HadPlan      = ev.HasPlan;
                dto.OriginalSql  = ev.SqlText;
                dto.EvidenceUsed = evidence;
                dto.PlanRegression = ev.Regression;

                // Saving swallows its own errors, so a failed cache write never turns a finished
                // analysis into a failure.
                await SaveCachedAsync(serverId, sqlHashHex, ev, cfg, dto);
                return dto;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including repository connection errors from
                // LoadEvidenceAsync, is logged and returned as a failed DTO rather than rethrown
                // to the caller.
                _logger.LogError(ex, "AI query analysis failed (server={ServerId}, hash={Hash}).", serverId, sqlHashHex);
                return Fail("Server error while analysing this query: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a failed result that carries only the message; every other field keeps its
        /// default.
        /// </summary>
        private static QueryAiAnalysisDto Fail(string message) => new() { Success = false, Error = message };

        // ==========================================================================
        // Rewrite options - rule-based, offline, no model
        //
        // The Analyze-with-AI dialog shows these alongside the model's own answer. They come from
        // SqlRewriteEngine rather than the model because a rewrite confidently offered for a
        // statement whose plan had no NOT NULL to key off, or that changed an answer on duplicate
        // keys, costs more credibility than any amount of useful advice earns back. A declined()
        // result is the designed response for most statements, and is returned as-is.
        // ==========================================================================
        public async Task<QueryRewriteDto> RewriteSubjectAsync(AiSubjectStore.AiSubject subject)
        {
            // The result is created outside the try so the catch can still set Error on the same
            // instance.
            var result = new QueryRewriteDto();
            try
            {
                // A Long Running Queries row only preserves a SHORT prefix of the text it captured,
                // so EXISTS/NOT EXISTS and similar rewrites could never match. The collector also
                // persists the full statement keyed by plan_handle, and AnalyzeSubjectAsync resolves
                // exactly that when it runs - this path has to do the same lookup or "Suggested
                // rewrites" silently offers nothing for rows the Performance Advisor CAN analyse.
                // Deadlock and Blocking rows keep the text they always carried; there was only ever
                // one text behind those.
                string raw;
                // Long Running Query rows flagged to resolve from the repository take the same
                // lookup as AnalyzeSubjectAsync, so both features analyse the same text.
                if (subject.Kind == "longquery" && subject.ResolvesTextFromRepository)
                {
                    var captured = await LoadCapturedQueryAsync(subject);
                    var full = captured.text;
                    var pkg  = captured.statement;
                    // The per-statement text is preferred; the full batch is used only when no
                    // statement text was captured. If the lookup failed, both are empty and the
                    // row is rejected just below.
                    raw = string.IsNullOrWhiteSpace(pkg) ? full : pkg;
                }
                else
                {
                    // For other kinds, Statement is preferred over SqlText, falling back only when
                    // Statement is blank.
                    raw = string.IsNullOrWhiteSpace(subject.Statement) ? subject.SqlText : subject.Statement;
                }

                // Checked after both branches, so a failed lookup and a row with no text end in
                // the same message.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    result.Error = "The statement text for this row is no longer available, so it cannot be analysed.";
                    return result;
                }

                // The rule engine is always given the SQL Server dialect here, matching the fixed
                // engine label set below.
                var analysis = SqlRewriteEngine.Analyze(raw, "SqlServer");

                result.Success      = true;
                result.OriginalSql  = raw;
                result.EngineLabel  = "SQL Server";
                result.Declined     = analysis.Declined;

                // Only NAMED issues. A generic fallback is intentionally not produced: telling a
                // DBA nothing is specifically wrong WITH an alternative attached was found to read
                // as failure rather than caution, and the unrewritten statement already gets the
                // "no specific issue found" wording by itself.
                foreach (var a in analysis.Alternates)
                {
                    result.Alternates.Add(new QueryRewriteOptionDto
                    {
                        Sql                   = a.Sql,
                        Approach              = a.Approach,
                        Rationale             = a.Rationale,
                        TradeOff              = a.TradeOff,
                        BusinessLogicPreserved = a.BusinessLogicPreserved,
                        BusinessLogicNote     = a.BusinessLogicNote,
                        GainPct               = a.GainPct,
                        IndexHintColumn       = a.IndexHintColumn ?? ""
                    });
                }
                // Advisories become findings even when the engine declined to rewrite, so a
                // declined result can still explain what it noticed.
                foreach (var f in analysis.Advisories)
                {
                    result.Findings.Add(new QueryRewriteFindingDto
                    {
                        Title    = f.Title,
                        Severity = f.Severity,
                        Detail   = f.Detail
                    });
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rule-based rewrite failed for a {Kind} subject.", subject.Kind);
                result.Error = "The rewrite analysis could not be completed: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Analyses a single subject row (long query, deadlock or blocking) instead of a repository
        /// statement; results are cached per kind and content hash rather than per server and
        /// statement hash.
        /// </summary>
        public async Task<QueryAiAnalysisDto> AnalyzeSubjectAsync(AiSubjectStore.AiSubject subject, bool force)
        {
            try
            {
                // Creates the subject cache table on first use, mirroring EnsureCacheTableAsync
                // for the statement path.
                await EnsureSubjectTableAsync();
                // Computed once and used for both the cache lookup and the insert, so a row whose
                // content is unchanged reuses the earlier answer.
                var contentHash = subject.ContentHash();

                // As in AnalyzeAsync, the cache is read before the AI status check, so cached
                // answers stay available while the endpoint is down.
                if (!force)
                {
                    var cached = await LoadSubjectCachedAsync(subject.Kind, contentHash);
                    if (cached != null)
                    {
                        cached.FromCache = true;
                        return cached;
                    }
                }

                // Unlike AnalyzeAsync, a failure here carries no plan-regression data, because
                // subject rows never load plan history.
                var cfg = await LoadAiConfigAsync();
                var status = await GetStatusAsync();
                if (!status.Configured || !status.Reachable)
                    return Fail((status.Problem ?? "AI is not available.") + " " + status.Action);

                // A local Evidence is built here instead of going through LoadEvidenceAsync; it is
                // only used to carry text, plan and advice into the prompt builders and
                // ParseModelJson.
                var ev = new Evidence { Engine = "SqlServer", ServerName = subject.ServerName ?? "" };

                string evidence;
                // Any kind other than "longquery" takes the concurrency branch, and only
                // "deadlock" is treated specially inside it; every other kind is laid out as
                // blocking.
                if (subject.Kind == "longquery")
                {
                    // A Long Running Queries row only keeps a SHORT prefix of the statement, so we
                    // resolve the full text and plan from the repository first. Falling straight
                    // through to the row's own text is what made the UI restate, word for word,
                    // the prefix that table already shows.
                    if (subject.ResolvesTextFromRepository)
                    {
                        // A failed or empty lookup returns empty text and a null plan, which leads
                        // to the "no statement text" failure below.
                        var captured = await LoadCapturedQueryAsync(subject);
                        var full = captured.text;
                        var pkg  = captured.statement;
                        var plan = captured.planXml;
                        // sql_text is the full EVENT batch; prefer the per-statement text where
                        // available.
                        var sqlText = string.IsNullOrWhiteSpace(pkg) ? full : pkg;
                        ev.SqlText  = sqlText;
                        ev.PlanText = plan;
                    }
                    else
                    {
                        ev.SqlText = string.IsNullOrWhiteSpace(subject.Statement) ? subject.SqlText : subject.Statement;
                    }

                    // Reached from both branches, so a row that resolves nothing from the
                    // repository and a row with no own text fail the same way.
                    if (string.IsNullOrWhiteSpace(ev.SqlText))
                        return Fail("No statement text was captured for this row, so there is nothing to analyse.");

                    // Guard against planless values: "NA" and "DISABLED" both mean no plan was
                    // captured.
                    ev.HasPlan = !string.IsNullOrWhiteSpace(ev.PlanText)
                                 && ev.PlanText != "NA" && ev.PlanText != "DISABLED";
                    // Only a usable plan is parsed; with no plan Advice stays null and the
                    // evidence says so explicitly.
                    if (ev.HasPlan)
                    {
                        ev.PlanFormat = "SQL Server showplan XML";
                        ev.Advice = QueryPlanAdvisor.Analyze(ev.PlanText!, ev.PlanFormat, ev.SqlText);
                        // The fingerprint is length-based here, for example "len15234" for a
                        // 15234-character plan; it does not take part in the subject cache key.
                        ev.PlanFingerprint = "len" + ev.PlanText!.Length.ToString(CultureInfo.InvariantCulture);
                    }

                    // Measurements and collector flags come from the subject row itself, not from
                    // the repository statistics tables.
                    evidence = BuildLongQueryEvidence(ev, subject);
                }
                else
                {
                    // Deadlock / blocking rows: the captured report itself is the evidence.
                    evidence = BuildConcurrencyEvidence(subject);
                    // PartyA is the victim or blocked process. Setting it gives ev non-empty text,
                    // but HasPlan stays false, so ParseModelJson zeroes any improvement percentage
                    // for deadlock and blocking answers.
                    ev.SqlText = subject.PartyA;
                }

                // "longquery" and any unknown kind both fall back to the general statement prompt
                // with the SQL Server dialect.
                var systemPrompt = subject.Kind switch
                {
                    "deadlock" => BuildDeadlockPrompt(),
                    "blocking" => BuildBlockingPrompt(),
                    _          => BuildSystemPrompt("SqlServer")
                };

                var messages = new List<(string role, string content)>
                {
                    ("system", systemPrompt),
                    ("user", evidence)
                };

                var started = DateTime.UtcNow;
                var (ok, content, tokens, error) = await CallChatAsync(cfg, messages);
                var durationMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;

                if (!ok)
                    return Fail(error ?? "The AI request failed.");

                // Parsing reuses the statement path's checks, so the index routing, the no-plan
                // zeroing and the temp-table risk flags all apply to subject answers too.
                var dto = ParseModelJson(content!, ev);
                if (!dto.Success)
                    return dto;

                dto.Engine       = ev.Engine;
                dto.Model        = cfg.Model;
                dto.Provider     = cfg.Provider;
                dto.GeneratedUtc = DateTime.UtcNow;
                dto.DurationMs   = durationMs;
                dto.TokensUsed   = tokens;
                dto.HadPlan      = ev.HasPlan;
                dto.EvidenceUsed = evidence;
                // Deadlock and blocking results carry no original SQL, because their evidence is
                // two process reports rather than a single statement.
                dto.OriginalSql  = subject.Kind == "longquery" ? ev.SqlText : "";

                // Stores the subject's job, server and database alongside the result; write
                // failures are logged and ignored.
                await SaveSubjectCachedAsync(subject, contentHash, cfg, dto);
                return dto;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AI subject analysis failed (kind={Kind}).", subject.Kind);
                return Fail("Server error while analysing this item: " + ex.Message);
            }
        }

        // ==========================================================================
        // Captured-query lookup for Long Running Queries
        //
        // Reads the full batch text, the per-statement text and the captured plan for a Long
        // Running Queries row, matched on plan_handle together with the row's database, job and
        // collector flags. The most recent completion wins.
        // ==========================================================================
        private async Task<(string text, string statement, string? planXml)> LoadCapturedQueryAsync(AiSubjectStore.AiSubject s)
        {
            // Only SqlException is caught, turning a missing table or column into an empty result;
            // other exceptions reach the callers' own handlers.
            try
            {
                await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
                // All six filters must match the row exactly, including the three collector flag
                // bits, so a row whose flags changed finds nothing. Among matches, the latest
                // completion is taken.
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 sql_text, _statement, Query_plan FROM Alert_LongRunningQuery_Monitoring_ExEv WITH (NOLOCK) " +
                    "WHERE plan_handle=@ph AND _database_name=@db AND JobID=@job " +
                    "AND IMPLICIT_CONVERSIONS_Found=@ic AND INDEX_SCAN_Found=@isc AND Missing_INDEX_Found=@mi " +
                    "ORDER BY QueryCompletedStartDatetime DESC", cn);
                // Allows 60 seconds, since the filter columns may not be indexed on a large
                // capture table.
                cmd.CommandTimeout = 60;
                cmd.Parameters.Add("@job", System.Data.SqlDbType.UniqueIdentifier).Value = s.JobId;
                cmd.Parameters.Add("@ph",  System.Data.SqlDbType.NVarChar, 4000).Value = s.PlanHandle;
                cmd.Parameters.Add("@db",  System.Data.SqlDbType.NVarChar,    256).Value = s.Database;
                cmd.Parameters.Add("@ic",  System.Data.SqlDbType.Bit).Value = s.ImplicitConversion;
                cmd.Parameters.Add("@isc", System.Data.SqlDbType.Bit).Value = s.IndexScan;
                cmd.Parameters.Add("@mi",  System.Data.SqlDbType.Bit).Value = s.MissingIndex;
                await cn.OpenAsync();
                await using var r = await cmd.ExecuteReaderAsync();
                // No matching row yields empty texts and a null plan instead of an exception, and
                // callers treat that as missing text.
                if (!await r.ReadAsync()) return ("", "", null);
                return (r.IsDBNull(0) ? "" : r.GetString(0),
                        r.IsDBNull(1) ? "" : r.GetString(1),
                        r.IsDBNull(2) ? null : r.GetString(2));
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                _logger.LogWarning(ex, "Captured query lookup failed.");
                return ("", "", null);
            }
        }

        /// <summary>
        /// Lays out a Long Running Query row as the evidence block: statement, measurements from
        /// the row, collector flags, then the parsed plan. Unlike BuildEvidence, it has no wait
        /// profile, regression section, DOP line or count of omitted operators.
        /// </summary>
        private static string BuildLongQueryEvidence(Evidence ev, AiSubjectStore.AiSubject s)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== EVIDENCE (captured earlier by monitoring; nothing was run live) ===");
            sb.AppendLine("Engine: SqlServer");
            if (!string.IsNullOrEmpty(s.ServerName)) sb.AppendLine($"Server: {s.ServerName}");
            if (!string.IsNullOrEmpty(s.Database))   sb.AppendLine($"Database: {s.Database}");
            sb.AppendLine();
            sb.AppendLine("--- STATEMENT ---");
            sb.AppendLine(Clip(ev.SqlText, MaxSqlChars));
            sb.AppendLine();

            // Metrics are already formatted strings on the subject and are printed line by line
            // without further parsing.
            if (s.Metrics.Count > 0)
            {
                sb.AppendLine("--- MEASURED FOR THIS EXECUTION (extended events) ---");
                foreach (var m in s.Metrics) sb.AppendLine("  " + m);
                sb.AppendLine();
            }

            // The collector's three plan flags are turned into sentences; the section is left out
            // entirely when none are set.
            var flags = new List<string>();
            if (s.MissingIndex)        flags.Add("a missing index was detected in its plan");
            if (s.IndexScan)           flags.Add("an index/table scan was detected in its plan");
            if (s.ImplicitConversion)  flags.Add("an implicit data-type conversion was detected in its plan");
            if (flags.Count > 0)
            {
                sb.AppendLine("--- FLAGGED BY THE COLLECTOR WHEN THE PLAN WAS CAPTURED ---");
                foreach (var f in flags) sb.AppendLine("  " + f);
                sb.AppendLine();
            }

            // With no plan the model is told so explicitly, so it cannot imply a plan it never
            // saw.
            if (!ev.HasPlan)
            {
                sb.AppendLine("--- EXECUTION PLAN ---");
                sb.AppendLine("  NOT AVAILABLE. Base the analysis on the statement and the measurements above,");
                sb.AppendLine("  and say clearly that no plan was available.");
            }
            else
            {
                var adv = ev.Advice;
                sb.AppendLine("--- EXECUTION PLAN (captured showplan XML) ---");
                // A null Advice or one whose Ok is false falls to the "could not be parsed" line,
                // because the property pattern rejects null too.
                if (adv is { Ok: true })
                {
                    if (adv.Resources.HasCost) sb.AppendLine($"Estimated plan cost: {adv.Resources.EstCost:F3}; est rows: {adv.Resources.EstRows:N0}");
                    if (adv.Operators.Count > 0)
                    {
                        sb.AppendLine("Operators (highest cost first):");
                        // Sorted by cost share and capped at MaxOperators; an operator tagged
                        // neither scan nor seek gets no tag, and a null object prints as "-".
                        foreach (var o in adv.Operators.OrderByDescending(o => o.CostPct).Take(MaxOperators))
                            sb.AppendLine($"  {o.CostPct,5:F1}% {o.Operation}{(o.IsScan ? " [SCAN]" : o.IsSeek ? " [SEEK]" : "")} on {o.Object ?? "-"}; est rows {o.EstRows:N0}");
                    }
                    if (adv.Findings.Count > 0)
                    {
                        sb.AppendLine("Deterministic findings from this plan:");
                        foreach (var f in adv.Findings.Take(MaxFindings))
                            sb.AppendLine($"  [{f.Severity}] {f.Title}: {f.Detail}");
                    }
                    if (adv.IndexSuggestions.Count > 0)
                    {
                        sb.AppendLine("Index suggestions derived from the plan:");
                        // Each index suggestion is clipped to 400 characters so one long DDL
                        // cannot crowd out the rest of the evidence.
                        foreach (var ddl in adv.IndexSuggestions.Take(5)) sb.AppendLine("  " + Clip(ddl, 400));
                    }
                }
                else
                    sb.AppendLine("  A plan is stored but could not be parsed into operators.");
            }

            sb.AppendLine();
            sb.AppendLine("=== END EVIDENCE ===");
            sb.AppendLine();
            // The closing line points the model back at the JSON schema in its system prompt,
            // which ParseModelJson depends on.
            sb.AppendLine("Analyse this statement and reply with the JSON object described in your instructions.");
            return sb.ToString();
        }

        /// <summary>
        /// Lays out deadlock or blocking evidence from the subject's two parties: PartyA is the
        /// victim or blocked process, PartyB the survivor or head blocker. Any kind other than
        /// "deadlock" is labelled as blocking.
        /// </summary>
        private static string BuildConcurrencyEvidence(AiSubjectStore.AiSubject s)
        {
            var isDeadlock = s.Kind == "deadlock";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== EVIDENCE (captured earlier by monitoring; nothing was run live) ===");
            sb.AppendLine("Engine: SqlServer");
            if (!string.IsNullOrEmpty(s.ServerName)) sb.AppendLine($"Server: {s.ServerName}");
            if (!string.IsNullOrEmpty(s.When))       sb.AppendLine($"Occurred: {s.When}");
            sb.AppendLine();

            // Only deadlocks have a contended-objects section; it is printed only when Objects is
            // non-blank and is clipped to 1500 characters.
            if (isDeadlock)
            {
                sb.AppendLine("--- DEADLOCK: VICTIM PROCESS (the one SQL Server killed) ---");
                sb.AppendLine(Clip(s.PartyA, MaxSqlChars));
                sb.AppendLine();
                sb.AppendLine("--- DEADLOCK: SURVIVING PROCESS ---");
                sb.AppendLine(Clip(s.PartyB, MaxSqlChars));
                sb.AppendLine();
                if (!string.IsNullOrWhiteSpace(s.Objects))
                {
                    sb.AppendLine("--- CONTENDED OBJECTS ---");
                    sb.AppendLine(Clip(s.Objects, 1500));
                    sb.AppendLine();
                }
            }
            else
            {
                // Blocking evidence uses the same two parties, labelled as waiter and holder.
                sb.AppendLine("--- BLOCKED PROCESS (the victim, waiting) ---");
                sb.AppendLine(Clip(s.PartyA, MaxSqlChars));
                sb.AppendLine();
                sb.AppendLine("--- BLOCKING PROCESS (the head blocker, holding the lock) ---");
                sb.AppendLine(Clip(s.PartyB, MaxSqlChars));
                sb.AppendLine();
            }

            // Extra is printed as-is under MEASUREMENTS, clipped to 800 characters.
            if (!string.IsNullOrWhiteSpace(s.Extra))
            {
                sb.AppendLine("--- MEASUREMENTS ---");
                sb.AppendLine(Clip(s.Extra, 800));
                sb.AppendLine();
            }

            sb.AppendLine("=== END EVIDENCE ===");
            sb.AppendLine();
            sb.AppendLine(isDeadlock
                ? "Diagnose this deadlock and reply with the JSON object described in your instructions."
                : "Diagnose this blocking incident and reply with the JSON object described in your instructions.");
            return sb.ToString();
        }

        /// <summary>
        /// The key names in this OUTPUT schema must match the names ParseModelJson reads; renaming
        /// one here without changing the parser drops that field from the result. The schema sets
        /// "rewriteOffered" to false by default, since a rewrite is seldom the remedy for a
        /// deadlock.
        /// </summary>
        private static string BuildDeadlockPrompt() =>
            "You are a senior SQL Server concurrency specialist explaining ONE captured deadlock to a\r\n" +
            "production DBA. Monitoring captured the victim and surviving processes and the objects involved.\r\n" +
            "\r\n" +
            "HARD RULES\r\n" +
            "1. EVIDENCE ONLY. Use only the EVIDENCE block. Never invent table names, indexes, isolation\r\n" +
            "   levels or timings that are not there. If the capture is too thin to be sure, say so in\r\n" +
            "   \"summary\" and lower \"confidence\".\r\n" +
            "2. DIAGNOSE THE CYCLE FIRST. Say which process was chosen as victim, what each side held and\r\n" +
            "   wanted, and the lock type/resource if it is visible. That is \"rootCauses\".\r\n" +
            "3. THE FIX IS USUALLY NOT A REWRITE. Rank the realistic remedies for the evidence you have:\r\n" +
            "   consistent object access ORDER across the transactions, an index that turns a scan into a\r\n" +
            "   seek so fewer rows are locked, a shorter transaction, READ COMMITTED SNAPSHOT where\r\n" +
            "   appropriate, or application retry on error 1205. Recommend what the evidence supports.\r\n" +
            "4. QUERY IMPROVEMENT SCOPE. If a statement in the evidence would itself benefit from tuning\r\n" +
            "   (a scan that widens the lock footprint, a missing index), put that in \"changes\" and put any\r\n" +
            "   concrete rewrite in \"suggestedSql\". If no safe rewrite is derivable, leave \"suggestedSql\"\r\n" +
            "   empty and set \"rewriteOffered\" false - that is a valid answer.\r\n" +
            "   \"suggestedSql\" MUST be runnable SQL Server T-SQL, not a sentence of advice - put advice in\r\n" +
            "   \"changes\" instead. T-SQL has NO \"SELECT ... FOR UPDATE\": to take an update lock early use\r\n" +
            "   WITH (UPDLOCK, HOLDLOCK). Never emit Oracle/MySQL/PostgreSQL syntax.\r\n" +
            "5. HONEST NUMBERS. Use 0 for \"estimatedImprovementPct\" unless the evidence supports a figure,\r\n" +
            "   and explain any figure in \"improvementBasis\" as a sentence.\r\n" +
            "6. \"validation\" IS MANDATORY: how to confirm the deadlock is gone (re-run the workload,\r\n" +
            "   watch the deadlock count on this page, check error 1205 in the log).\r\n" +
            "7. BE CONCISE: every string under 240 characters; at most 6 thinking steps, 4 root causes,\r\n" +
            "   5 changes, 3 risks, 4 validation steps.\r\n" +
            "\r\n" +
            "OUTPUT\r\n" +
            "Return STRICT JSON only. No markdown, no code fences, no text outside the JSON.\r\n" +
            "{\r\n" +
            "  \"verdict\": \"one sentence a DBA can act on\",\r\n" +
            "  \"confidence\": \"high|medium|low\",\r\n" +
            "  \"thinking\": [\"ordered reasoning about the lock cycle, each tied to the evidence\"],\r\n" +
            "  \"summary\": \"what deadlocked, and why\",\r\n" +
            "  \"rootCauses\": [{\"issue\":\"...\",\"evidence\":\"which part of the capture shows it\",\"impact\":\"...\"}],\r\n" +
            "  \"suggestedSql\": \"a rewrite only if the evidence supports one, else empty string\",\r\n" +
            "  \"rewriteOffered\": false,\r\n" +
            "  \"semanticsPreserved\": true,\r\n" +
            "  \"semanticsNote\": \"\",\r\n" +
            "  \"changes\": [{\"change\":\"the remedy\",\"why\":\"why it breaks the cycle\",\"expectedGain\":\"...\"}],\r\n" +
            "  \"estimatedImprovementPct\": 0,\r\n" +
            "  \"improvementBasis\": \"a sentence, or why no figure is justified\",\r\n" +
            "  \"indexes\": [\"complete CREATE INDEX statements that would shorten the lock window, or none\"],\r\n" +
            "  \"risks\": [\"what applying this could break\"],\r\n" +
            "  \"validation\": [\"how to prove the deadlock is resolved\"]\r\n" +
            "}";

        /// <summary>
        /// Shares its JSON key set with the other two prompts, so the same parser handles every
        /// kind; only the rules and field hints differ.
        /// </summary>
        private static string BuildBlockingPrompt() =>
            "You are a senior SQL Server concurrency specialist explaining ONE captured blocking incident to\r\n" +
            "a production DBA. Monitoring captured the blocked process, the blocking (head) process and how\r\n" +
            "long the wait lasted.\r\n" +
            "\r\n" +
            "HARD RULES\r\n" +
            "1. EVIDENCE ONLY. Use only the EVIDENCE block. Never invent tables, indexes or timings. If the\r\n" +
            "   capture is too thin, say so in \"summary\" and lower \"confidence\".\r\n" +
            "2. IDENTIFY THE HEAD BLOCKER and what it was doing. Blocking is normal; SUSTAINED blocking is\r\n" +
            "   the problem. Explain which side to fix and why - usually the blocker, not the victim.\r\n" +
            "3. RANK REMEDIES BY WHAT THE EVIDENCE SHOWS: shorten the blocking transaction, index the\r\n" +
            "   blocker so it locks fewer rows, avoid unnecessary table scans under a transaction, consider\r\n" +
            "   READ COMMITTED SNAPSHOT, or move long work out of the transaction. No generic checklists.\r\n" +
            "4. QUERY IMPROVEMENT SCOPE. If a statement in the evidence would benefit from tuning, put it in\r\n" +
            "   \"changes\" and any concrete rewrite in \"suggestedSql\". If no safe rewrite is derivable,\r\n" +
            "   leave \"suggestedSql\" empty and set \"rewriteOffered\" false.\r\n" +
            "   \"suggestedSql\" MUST be runnable SQL Server T-SQL, not a sentence of advice - put advice in\r\n" +
            "   \"changes\" instead. T-SQL has NO \"SELECT ... FOR UPDATE\": to take an update lock early use\r\n" +
            "   WITH (UPDLOCK, HOLDLOCK). Never emit Oracle/MySQL/PostgreSQL syntax.\r\n" +
            "5. HONEST NUMBERS. 0 for \"estimatedImprovementPct\" unless the evidence supports a figure;\r\n" +
            "   explain any figure in \"improvementBasis\" as a sentence.\r\n" +
            "6. \"validation\" IS MANDATORY: how to confirm the blocking is reduced.\r\n" +
            "7. BE CONCISE: every string under 240 characters; at most 6 thinking steps, 4 root causes,\r\n" +
            "   5 changes, 3 risks, 4 validation steps.\r\n" +
            "\r\n" +
            "OUTPUT\r\n" +
            "Return STRICT JSON only. No markdown, no code fences, no text outside the JSON.\r\n" +
            "{\r\n" +
            "  \"verdict\": \"one sentence a DBA can act on\",\r\n" +
            "  \"confidence\": \"high|medium|low\",\r\n" +
            "  \"thinking\": [\"ordered reasoning, each tied to the evidence\"],\r\n" +
            "  \"summary\": \"who blocked whom, for how long, and why\",\r\n" +
            "  \"rootCauses\": [{\"issue\":\"...\",\"evidence\":\"which part of the capture shows it\",\"impact\":\"...\"}],\r\n" +
            "  \"suggestedSql\": \"a rewrite only if the evidence supports one, else empty string\",\r\n" +
            "  \"rewriteOffered\": false,\r\n" +
            "  \"semanticsPreserved\": true,\r\n" +
            "  \"semanticsNote\": \"\",\r\n" +
            "  \"changes\": [{\"change\":\"the remedy\",\"why\":\"why it reduces the wait\",\"expectedGain\":\"...\"}],\r\n" +
            "  \"estimatedImprovementPct\": 0,\r\n" +
            "  \"improvementBasis\": \"a sentence, or why no figure is justified\",\r\n" +
            "  \"indexes\": [\"complete CREATE INDEX statements that would shorten the lock window, or none\"],\r\n" +
            "  \"risks\": [\"what applying this could break\"],\r\n" +
            "  \"validation\": [\"how to prove the blocking is reduced\"]\r\n" +
            "}";

        // ==========================================================================
        // Prompt + evidence assembly
        // ==========================================================================
        private static string BuildSystemPrompt(string engine) =>
            $"You are a senior {engine} performance engineer reviewing ONE captured SQL statement for a\r\n" +
            "production DBA. A monitoring system has already collected the evidence for you: the statement\r\n" +
            "text, its captured execution plan (already parsed into operators and findings), its measured\r\n" +
            "execution statistics, and the wait types the statement actually waited on in production.\r\n" +
            "\r\n" +
            "HARD RULES\r\n" +
            "1. EVIDENCE ONLY. Use only the EVIDENCE block below. Never invent table names, column names,\r\n" +
            "   indexes, row counts or timings that do not appear there. If something you need is missing,\r\n" +
            "   say so plainly in \"summary\" and lower \"confidence\".\r\n" +
            "2. NO LIVE ACCESS. You cannot run anything. Do not make \"go and check X\" your main answer;\r\n" +
            "   give the analysis the evidence actually supports.\r\n" +
            "3. CORRECTNESS BEFORE SPEED. A rewrite MUST return exactly the same rows as the original.\r\n" +
            "   If you cannot guarantee that, set \"semanticsPreserved\": false and state precisely what\r\n" +
            "   differs (NULL handling, duplicate rows, ordering, NOT IN vs NOT EXISTS, implicit conversion).\r\n" +
            "   Never present a behaviour change as a free win.\r\n" +
            "4. FIX WHAT THE EVIDENCE SAYS IS SLOW. If the wait profile shows the statement is dominated by\r\n" +
            "   lock/blocking waits, an index or CPU rewrite is the wrong answer - say that instead.\r\n" +
            "4a. IF A PLAN REGRESSION IS REPORTED, LEAD WITH IT. The statement text did not change, so a\r\n" +
            "   rewrite is probably not the fix. Compare the previous plan's shape with the current one, say\r\n" +
            "   which operator changed (a seek that became a scan, a different join type, a lost index), and\r\n" +
            "   recommend accordingly - refresh statistics, address parameter sniffing (OPTIMIZE FOR / RECOMPILE),\r\n" +
            "   or restore the index the old plan relied on. Do NOT restate the percentages already given to\r\n" +
            "   you; they are measured facts and the UI shows them separately.\r\n" +
            "5. HONEST NUMBERS. \"estimatedImprovementPct\" must be defended in \"improvementBasis\" by\r\n" +
            "   pointing at specific evidence (operator cost share, missing-index impact, rows scanned vs\r\n" +
            "   returned). If the evidence does not support an estimate, use 0 and say why.\r\n" +
            "   \"improvementBasis\" must be a readable SENTENCE explaining where the figure comes from -\r\n" +
            "   never a bare token copied from the evidence such as \"MissingIndex:45\".\r\n" +
            "6. \"NO CHANGE NEEDED\" IS A VALID ANSWER. If the statement is already efficient, set\r\n" +
            "   \"suggestedSql\" to \"\" and \"rewriteOffered\" to false and explain why it is already fine.\r\n" +
            $"7. Write \"suggestedSql\" in {engine} dialect, preserving the original's parameter markers.\r\n" +
            "8. \"changes\" COVERS EVERY RECOMMENDATION, not just SQL edits. If your advice is to add an index,\r\n" +
            "   that index IS a change - describe it there too. Never return an empty \"changes\" list when you\r\n" +
            "   have recommended anything.\r\n" +
            "9. \"validation\" IS MANDATORY AND NEVER EMPTY. A DBA must be able to prove the gain before\r\n" +
            "   touching production. Give 2-4 concrete steps using what is actually measurable here\r\n" +
            "   (for example: capture the current plan and the avg elapsed/logical reads shown in the evidence,\r\n" +
            "   apply the change on a restored copy, re-run and compare the same numbers).\r\n" +
            "10. \"thinking\" IS ANALYSIS, NOT REPETITION. Each step must add something new that led you to the\r\n" +
            "   conclusion. Do not restate \"summary\" back to the reader.\r\n" +
            "\r\n" +
            "BE CONCISE - a DBA reads this under pressure, and long answers take longer to produce:\r\n" +
            "keep every string under 240 characters; at most 6 thinking steps, 4 root causes, 5 changes,\r\n" +
            "3 risks and 4 validation steps.\r\n" +
            "\r\n" +
            "OUTPUT\r\n" +
            "Return STRICT JSON only. No markdown, no code fences, no text before or after the JSON.\r\n" +
            $"{{\r\n" +
            "  \"verdict\": \"one sentence a DBA can act on: the action AND the benefit\",\r\n" +
            "  \"confidence\": \"high|medium|low\",\r\n" +
            "  \"thinking\": [\"ordered reasoning steps, each tied to a piece of evidence\"],\r\n" +
            "  \"summary\": \"short paragraph: what is slow and why\",\r\n" +
            $"  \"rootCauses\": [{{\"issue\":\"...\",\"evidence\":\"which evidence proves it\",\"impact\":\"what it costs\"}}],\r\n" +
            "  \"suggestedSql\": \"the rewritten statement, or empty string if no rewrite is warranted\",\r\n" +
            "  \"rewriteOffered\": true,\r\n" +
            "  \"semanticsPreserved\": true,\r\n" +
            "  \"semanticsNote\": \"empty when identical; otherwise exactly what differs\",\r\n" +
            $"  \"changes\": [{{\"change\":\"what you changed\",\"why\":\"why it helps\",\"expectedGain\":\"where the time comes back\"}}],\r\n" +
            "  \"estimatedImprovementPct\": 0,\r\n" +
            "  \"improvementBasis\": \"the evidence behind that percentage\",\r\n" +
            "  \"indexes\": [\"complete CREATE INDEX statements, or none\"],\r\n" +
            "  \"risks\": [\"what could go wrong applying this\"],\r\n" +
            "  \"validation\": [\"how to prove the gain before production\"]\r\n" +
            $"}}";

        /// <summary>
        /// Builds the statement evidence in a fixed order: statement, measured statistics, wait
        /// profile, plan history, then the plan. Optional sections are left out when their data is
        /// absent, except the plan section, which always says whether a plan exists.
        /// </summary>
        private static string BuildEvidence(Evidence ev)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== EVIDENCE (all of it captured earlier by monitoring; nothing was run live) ===");
            sb.AppendLine($"Engine: {ev.Engine}");
            if (!string.IsNullOrEmpty(ev.ServerName)) sb.AppendLine($"Server: {ev.ServerName}");
            sb.AppendLine();
            sb.AppendLine("--- STATEMENT ---");
            sb.AppendLine(Clip(ev.SqlText, MaxSqlChars));
            sb.AppendLine();

            if (!string.IsNullOrEmpty(ev.StatsLine))
            {
                sb.AppendLine("--- MEASURED EXECUTION STATISTICS ---");
                sb.AppendLine(ev.StatsLine);
                sb.AppendLine();
            }

            if (ev.Waits.Count > 0)
            {
                sb.AppendLine("--- WHAT THIS STATEMENT ACTUALLY WAITED ON (sampled in production) ---");
                foreach (var w in ev.Waits)
                    sb.AppendLine($"  {w.Type}: {w.Pct:F1}% of its wait time");
                sb.AppendLine();
            }

            // A regression section is printed whenever plan history exists; the heading says
            // "regression detected" only when IsRegression is true, so a change under the
            // threshold shows as plain history.
            if (ev.Regression != null)
            {
                sb.AppendLine(ev.Regression.IsRegression
                    ? "--- PLAN REGRESSION DETECTED (measured from stored history) ---"
                    : "--- EXECUTION PLAN HISTORY (measured from stored history) ---");
                sb.AppendLine("  " + ev.Regression.Summary);
                if (!string.IsNullOrWhiteSpace(ev.PreviousPlanShape))
                {
                    sb.AppendLine("  Shape of the PREVIOUS plan (for comparison with the current one below):");
                    // Append rather than AppendLine, because the shape text from
                    // LoadPlanShapeAsync already ends each line with a newline.
                    sb.Append(ev.PreviousPlanShape);
                }
                sb.AppendLine();
            }

            // HasPlan is false only when no plan text was stored, so the "not captured" wording
            // fits this case and not plans that failed to parse.
            if (!ev.HasPlan)
            {
                sb.AppendLine("--- EXECUTION PLAN ---");
                sb.AppendLine("  NOT CAPTURED. No plan was in the cache when this statement was sampled.");
                sb.AppendLine("  Base your analysis on the statement text and the measurements above, and say");
                sb.AppendLine("  clearly that no plan was available.");
                sb.AppendLine();
            }
            else
            {
                var adv = ev.Advice;
                sb.AppendLine($"--- EXECUTION PLAN (captured, format: {ev.PlanFormat}) ---");
                if (adv is { Ok: true })
                {
                    if (adv.Resources.HasCost)
                        sb.AppendLine($"Estimated plan cost: {adv.Resources.EstCost:F3}; est rows: {adv.Resources.EstRows:N0}; DOP: {adv.Resources.Dop}");
                    if (adv.Resources.LogicalReads > 0)
                        sb.AppendLine($"Logical reads in plan: {adv.Resources.LogicalReads:N0}");

                    if (adv.Operators.Count > 0)
                    {
                        sb.AppendLine($"Operators (highest cost first):");
                        // Actual rows are shown only when greater than zero, so a plan without
                        // runtime counts does not appear to report zero actual rows.
                        foreach (var o in adv.Operators.OrderByDescending(o => o.CostPct).Take(MaxOperators))
                            sb.AppendLine($"  {o.CostPct,5:F1}% {o.Operation}{(o.IsScan ? " [SCAN]" : o.IsSeek ? " [SEEK]" : "")} on {o.Object ?? "-"}; est rows {o.EstRows:N0}{(o.ActRows > 0 ? $"; actual rows {o.ActRows:N0}" : "")}");
                        // Example: 20 parsed operators print the top 14 and then "... and 6
                        // lower-cost operators omitted".
                        if (adv.Operators.Count > MaxOperators)
                            sb.AppendLine($"  ... and {adv.Operators.Count - MaxOperators} lower-cost operators omitted");
                    }
                    if (adv.Findings.Count > 0)
                    {
                        sb.AppendLine("Deterministic findings already detected from this plan:");
                        foreach (var f in adv.Findings.Take(MaxFindings))
                            sb.AppendLine($"  [{f.Severity}] {f.Title}: {f.Detail}" + (string.IsNullOrEmpty(f.Metric) ? "" : $" ({f.Metric})"));
                    }
                    if (adv.IndexSuggestions.Count > 0)
                    {
                        sb.AppendLine("Index suggestions already derived from the plan:");
                        foreach (var ddl in adv.IndexSuggestions.Take(5)) sb.AppendLine("  " + Clip(ddl, 400));
                    }
                }
                else
                    sb.AppendLine("  A plan is stored but could not be parsed into operators" + (string.IsNullOrEmpty(adv?.Message) ? "." : ": " + adv!.Message));

                // The null-safe pattern "is > 0" skips both a missing and a zero impact, so no 0%
                // line is printed.
                if (ev.MissingIndexImpact is > 0)
                    sb.AppendLine($"Optimizer's own estimated impact of adding the missing index: {ev.MissingIndexImpact:F0}%");
                if (!string.IsNullOrWhiteSpace(ev.MissingIndexDdl))
                {
                    sb.AppendLine("Optimizer's own missing-index recommendation:");
                    // Line breaks are flattened to spaces so the DDL stays on one indented line,
                    // then clipped to 600 characters.
                    sb.AppendLine("  " + Clip(ev.MissingIndexDdl.Replace("\r", " ").Replace("\n", " "), 600));
                }
                if (!string.IsNullOrWhiteSpace(ev.StoredFindings))
                    sb.AppendLine($"Stored finding tokens: {ev.StoredFindings}");
                sb.AppendLine();
            }

            sb.AppendLine("=== END EVIDENCE ===");
            sb.AppendLine();
            sb.AppendLine("Analyse this statement and reply with the JSON object described in your instructions.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" for null or empty input. Longer text is cut to max characters with a
        /// truncation marker, so a 7000-character statement clipped to 6000 keeps its first 6000
        /// characters plus the marker.
        /// </summary>
        private static string Clip(string? s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) + "\n... [truncated]" : s;
        }

        // ==========================================================================
        // Evidence loading
        // ==========================================================================
        private sealed class Evidence
        {
            /// <summary>
            /// Evidence is the mutable bag that the loaders fill and the prompt builders and
            /// ParseModelJson read; its defaults stand for "SQL Server, no plan, no waits".
            /// </summary>
            public string Engine = "SqlServer";
            public string ServerName = "";
            public string SqlText = "";
            public string? PlanText;
            public string? PlanFormat;
            /// <summary>
            /// "noplan" is a sentinel: LoadEvidenceAsync replaces it with a length-based value only
            /// if a plan turns up without a hash.
            /// </summary>
            public string PlanFingerprint = "noplan";
            public bool HasPlan;
            /// <summary>
            /// Each wait entry keeps the type, summed milliseconds and that type's percentage of
            /// the summed rows.
            /// </summary>
            public List<(string Type, long Ms, double Pct)> Waits = new();
            public string? MissingIndexDdl;
            public string? StoredFindings;
            public double? MissingIndexImpact;
            public QueryPlanAdvisor.Advice? Advice;
            public string? StatsLine;
            public QueryAiPlanRegression? Regression;
            public string? PreviousPlanShape;
        }

        /// <summary>
        /// Returns null only when the server row is missing. Every other missing piece (text, plan,
        /// statistics, waits, history) is left empty so the analysis can still run on what exists.
        /// </summary>
        private async Task<Evidence?> LoadEvidenceAsync(long serverId, string hashHex)
        {
            // One connection is opened for all reads, and the statistics, wait and regression
            // helpers reuse it.
            var ev = new Evidence();

            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
            await cn.OpenAsync();

            // Engine + server name
            await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT TOP 1 EngineType, FriendlyName FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId=@sid", cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // A NULL engine type falls back to SQL Server, which picks the sqlp_wta tables
                    // below.
                    ev.Engine     = r.IsDBNull(0) ? "SqlServer" : r.GetString(0);
                    ev.ServerName = r.IsDBNull(1) ? "" : r.GetString(1);
                }
                else return null;
            }

            // Statement text (engine-aware repository)
            var isSql = ev.Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase);
            // The engine chooses the repository table prefix; any engine not listed, SQL Server
            // included, maps to sqlp_wta.
            var prefix = ev.Engine switch
            {
                "PostgreSQL" => "sqlp_pgwait",
                "MySQL"      => "sqlp_mywait",
                "Oracle"     => "sqlp_orwait",
                _            => "sqlp_wta"
            };
            // SQL Server statements live in their own text table keyed by SqlHash; the other
            // engines use the prefixed QueryText table keyed by QueryHash. CONVERT with style 1
            // reads the hex string, which must carry its 0x prefix, into the 8-byte hash.
            var textSql = isSql
                ? "SELECT TOP 1 SqlText FROM dbo.sqlp_wta_SqlText WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1)"
                : $"SELECT TOP 1 QueryText FROM dbo.{prefix}_QueryText WHERE ServerId=@sid AND QueryHash=CONVERT(BINARY(8),@h,1)";
            await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(textSql, cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);
                // A missing row or NULL text gives an empty string, which AnalyzeAsync then
                // reports as text never captured.
                ev.SqlText = (await cmd.ExecuteScalarAsync()) is string s ? s.Trim() : "";
            }

            // Plan. SQL Server keeps the plan in its own table; NORMALISED engines fold it into
            // the per-period QueryPlans row. Reading the wrong one is what produced "no plan was
            // in the cache" banners for statements that very much had one.
            if (isSql)
            {
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 CONVERT(NVARCHAR(MAX), PlanXml) AS PlanText, MissingIndexDdl, Findings,"
                    + "        CONVERT(VARCHAR(18), PlanHash, 1) AS PlanHashHex, MissingIndexImpact FROM dbo.sqlp_wta_QueryPlans "
                    + "WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1) AND PlanXml IS NOT NULL "
                    + "ORDER BY LastSeenUtc DESC", cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // The newest plan row that has XML wins, because the query orders by last-seen
                    // time.
                    ev.PlanText         = r.IsDBNull(0) ? null : r.GetString(0);
                    ev.MissingIndexDdl  = r.IsDBNull(1) ? null : r.GetString(1);
                    ev.StoredFindings   = r.IsDBNull(2) ? null : r.GetString(2);
                    ev.PlanFormat       = "SQL Server showplan XML";
                    // The plan hash in hex is the cache fingerprint, so a new plan for the same
                    // statement misses the cache; "plan" stands in only when the hash is NULL.
                    ev.PlanFingerprint  = r.IsDBNull(3) ? "plan" : r.GetString(3);
                    // The impact column is read as decimal and converted to double; it later feeds
                    // the prompt and OptimizerImpactPct.
                    if (!r.IsDBNull(4)) ev.MissingIndexImpact = (double)r.GetDecimal(4);
                }
            }
            else
            {
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    $"SELECT TOP 1 PlanText, PlanFormat FROM dbo.{prefix}_QueryPlans "
                    + "WHERE ServerId=@sid AND QueryHash=CONVERT(BINARY(8),@h,1) AND PlanText IS NOT NULL "
                    + "ORDER BY LastSeenUtc DESC", cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // For the other engines the fingerprint stays "noplan" here and is replaced by
                    // a length-based value below once a plan is found.
                    ev.PlanText   = r.IsDBNull(0) ? null : r.GetString(0);
                    // A NULL format is recorded as "text" and passed to the plan parser as-is.
                    ev.PlanFormat = r.IsDBNull(1) ? "text" : r.GetString(1);
                }
            }

            // Whitespace-only plan text counts as no plan.
            ev.HasPlan = !string.IsNullOrWhiteSpace(ev.PlanText);
            if (ev.HasPlan)
            {
                // Parse the plan ourselves so the model gets operator-level facts, not raw XML.
                ev.Advice = QueryPlanAdvisor.Analyze(ev.PlanText!, ev.PlanFormat, ev.SqlText);
                // Only plans that arrived without a hash get a length fingerprint, for example
                // "len8421"; a stored SQL Server hash is left untouched.
                if (ev.PlanFingerprint == "noplan")
                    ev.PlanFingerprint = "len" + ev.PlanText!.Length.ToString(CultureInfo.InvariantCulture);
            }

            // Measured execution statistics and observed wait profile
            ev.StatsLine = await LoadStatsLineAsync(cn, serverId, hashHex, ev.Engine, prefix, isSql);
            // Both helpers catch their own SqlException and return empty, so a missing statistics
            // or waits table leaves the section out instead of failing the analysis.
            ev.Waits     = await LoadWaitProfileAsync(cn, serverId, hashHex, prefix, isSql);

            // Plan regression: this statement's plan history from the collector (SQL Server only).
            if (isSql)
                await LoadPlanRegressionAsync(cn, serverId, hashHex, ev);

            return ev;
        }

        /// <summary>
        /// Works out, from the plan history the collector already keeps, whether this statement now
        /// runs with a different plan than it used to - and by how much.
        ///
        /// The collector keys statistics by the statement's hash, which identifies the statement
        /// TEXT, and the text has not changed at all. When an index is dropped or statistics go
        /// stale, the server silently re-plans and the new plan arrives under the SAME hash.
        ///
        /// All of this is measured from stored history - no execution is involved.
        /// </summary>
        private async Task LoadPlanRegressionAsync(Microsoft.Data.SqlClient.SqlConnection cn,
                                                   long serverId, string hashHex, Evidence ev)
        {
            // The statistics are stored per interval, so executions and elapsed time can be SPLIT
            // at the moment the current plan first appeared.
            try
            {
                // Every stored plan revision, newest first.
                var revisions = new List<(string Hash, DateTime First, DateTime Last, string? Findings)>();
                // Read oldest-last, so index 0 is the plan in use and index 1 the one it replaced.
                await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CONVERT(VARCHAR(18), PlanHash, 1) AS PlanHashHex, FirstSeenUtc, LastSeenUtc, Findings "
                  + "FROM dbo.sqlp_wta_QueryPlans WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1) "
                  + "ORDER BY FirstSeenUtc DESC", cn))
                {
                    cmd.Parameters.AddWithValue("@sid", serverId);
                    cmd.Parameters.AddWithValue("@h", hashHex);
                    await using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                        revisions.Add((r.IsDBNull(0) ? "" : r.GetString(0),
                                       r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1),
                                       r.IsDBNull(2) ? DateTime.MinValue : r.GetDateTime(2),
                                       r.IsDBNull(3) ? null : r.GetString(3)));
                }
                // With fewer than two revisions there is no change to report, and ev.Regression
                // stays null so no history section is printed.
                if (revisions.Count < 2) return;

                // Only the two newest revisions are compared; older ones count toward PlanCount
                // only.
                var current  = revisions[0];   // newest
                var previous = revisions[1];   // the one it replaced

                var reg = new QueryAiPlanRegression
                {
                    PlanCount             = revisions.Count,
                    CurrentPlanFirstSeenUtc = current.First,
                    PreviousPlanLastSeenUtc = previous.Last
                };

                // Statistics intervals are split at the current plan's first-seen time: intervals
                // before it count as the old plan and intervals at or after it as the new one.
                // This relies on the interval timestamps and FirstSeenUtc being in the same clock.
                await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN IntervalUtc < @cut THEN 0 ELSE 1 END AS Side,"
                  + "        SUM(CAST(ExecutionCount AS BIGINT)) AS Execs,"
                  + "        SUM(CAST(TotalElapsedTimeMs AS BIGINT)) AS Elapsed "
                  + "FROM dbo.sqlp_wta_QueryStats WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1) "
                  + "GROUP BY CASE WHEN IntervalUtc < @cut THEN 0 ELSE 1 END", cn))
                {
                    cmd.Parameters.AddWithValue("@sid", serverId);
                    cmd.Parameters.AddWithValue("@h", hashHex);
                    // Cutting at current.First rather than previous.Last also gives any overlap,
                    // where both plans were seen, to the new side.
                    cmd.Parameters.AddWithValue("@cut", current.First);

                    await using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        // A side with NULL executions or none at all is skipped, so its average
                        // stays unset and the measured comparison below is off.
                        if (r.IsDBNull(1)) continue;
                        long execs = r.GetInt64(1);
                        long elapsed = r.IsDBNull(2) ? 0 : r.GetInt64(2);
                        if (execs <= 0) continue;
                        // Example: 400 executions totalling 52000 ms average 130 ms per execution.
                        double avgMs = (double)elapsed / execs;

                        // Side 0 is the old plan and side 1 the new, matching the CASE in the
                        // query.
                        if (r.GetInt32(0) == 0) { reg.BeforeExecutions = execs; reg.BeforeAvgElapsedMs = avgMs; }
                        else                    { reg.AfterExecutions  = execs; reg.AfterAvgElapsedMs  = avgMs; }
                    }
                }

                // Both sides need a positive average; a side whose elapsed total was 0 also
                // disables the comparison, which keeps the division below from using a zero
                // divisor.
                reg.HasMeasuredComparison = reg.BeforeAvgElapsedMs > 0 && reg.AfterAvgElapsedMs > 0;

                if (reg.HasMeasuredComparison)
                {
                    double before = reg.BeforeAvgElapsedMs!.Value, after = reg.AfterAvgElapsedMs!.Value;
                    // Example: 100 ms before and 130 ms after gives (130-100)/100*100 = 30, so 30%
                    // slower; 100 then 80 gives -20. Math.Round uses banker's rounding, so 12.5
                    // becomes 12.
                    reg.PctSlower = (int)Math.Round((after - before) / before * 100.0);
                    // At 30% this is a regression; a 10% change is shown only as plan history, and
                    // any speed-up is never a regression.
                    reg.IsRegression = reg.PctSlower >= RegressionThresholdPct;
                    // The summary prints the absolute value with a direction word, so -20 reads
                    // "20% faster".
                    var dir = reg.PctSlower >= 0 ? "slower" : "faster";
                    reg.Summary =
                        $"The plan changed on {current.First:dd MMM yyyy HH:mm} UTC ({revisions.Count} plans captured "
                      + $"in total). Average elapsed time went from {before:F0} ms ({reg.BeforeExecutions:N0} "
                      + $"executions) to {after:F0} ms ({reg.AfterExecutions:N0} executions) - "
                      + $"{Math.Abs(reg.PctSlower!.Value)}% {dir}.";
                }
                else
                {
                    // Without a measured comparison, PctSlower and IsRegression keep their
                    // defaults and the summary explains why there are no timings.
                    reg.Summary =
                        $"This statement has had {revisions.Count} different execution plans; the current one first "
                      + $"appeared on {current.First:dd MMM yyyy HH:mm} UTC. Execution statistics were not captured "
                      + "on both sides of that change, so no before/after timing can be calculated.";
                }

                // The previous plan's SHAPE is what lets the model say HOW the plan changed, rather
                // than merely that it did.
                ev.PreviousPlanShape = await LoadPlanShapeAsync(
                    cn, serverId, hashHex, previous.Hash, previous.Findings);

                // Assigned only after the shape lookup succeeds; if any query throws SqlException,
                // ev.Regression stays null.
                ev.Regression = reg;
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                // Plan-history tables can be absent on an un-migrated database. The analysis must
                // not fail merely because the regression evidence is unavailable.
                _logger.LogWarning(ex, "Plan-regression lookup failed; continuing without it.");
            }
        }

        /// <summary>
        /// The shape and cost of a SPECIFIC previous plan, by its hash. Kept to the operators the
        /// model can reason about - the rest of the showplan XML is deliberately not shipped.
        /// Returns null when the plan was pruned or never carried XML.
        /// </summary>
        private static async Task<string?> LoadPlanShapeAsync(Microsoft.Data.SqlClient.SqlConnection cn,
                                                              long serverId, string hashHex,
                                                              string planHashHex, string? findings)
        {
            // An empty hash means the previous revision's PlanHash was NULL, so there is no way to
            // pick its XML.
            if (string.IsNullOrEmpty(planHashHex)) return null;

            string? xml = null;
            await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT TOP 1 CONVERT(NVARCHAR(MAX), PlanXml) FROM dbo.sqlp_wta_QueryPlans "
              + "WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1) AND PlanHash=CONVERT(BINARY(8),@ph,1)", cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);
                cmd.Parameters.AddWithValue("@ph", planHashHex);
                xml = (await cmd.ExecuteScalarAsync()) is string s ? s : null;
            }
            // No row or NULL XML means the plan was pruned or never stored, and no shape is
            // returned.
            if (string.IsNullOrWhiteSpace(xml)) return null;

            // No SQL text is given to the parser, because only the operator shape and cost of this
            // older plan are wanted.
            var adv = QueryPlanAdvisor.Analyze(xml, "SQL Server showplan XML", null);
            // When the XML cannot be parsed, the stored findings text is still offered as the only
            // available description of the old plan.
            if (adv == null || !adv.Ok) return findings == null ? null : "findings: " + findings;

            var sb = new System.Text.StringBuilder();
            if (adv.Resources.HasCost)
                sb.AppendLine($"  Estimated plan cost: {adv.Resources.EstCost:F3}");
            // Only the six costliest operators are listed, fewer than for the current plan,
            // because this is context for comparison.
            foreach (var o in adv.Operators.OrderByDescending(o => o.CostPct).Take(6))
                sb.AppendLine($"  {o.CostPct,5:F1}% {o.Operation}{(o.IsScan ? " [SCAN]" : o.IsSeek ? " [SEEK]" : "")} on {o.Object ?? "-"}");
            if (!string.IsNullOrEmpty(findings)) sb.AppendLine("  findings: " + findings);
            // An empty builder, meaning no cost, no operators and no findings, yields null so
            // BuildEvidence prints no shape heading.
            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Returns a one-line summary of totals and per-execution averages for the engine, or null
        /// when nothing was recorded or the engine has no branch here.
        /// </summary>
        private static async Task<string?> LoadStatsLineAsync(Microsoft.Data.SqlClient.SqlConnection cn,
            long serverId, string hashHex, string engine, string prefix, bool isSql)
        {
            try
            {
                if (isSql)
                {
                    await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT SUM(CAST(ExecutionCount AS BIGINT)) AS Execs, SUM(CAST(TotalWorkerTimeMs AS BIGINT)) AS Cpu,"
                        + "        SUM(CAST(TotalElapsedTimeMs AS BIGINT)) AS Ela, SUM(CAST(TotalLogicalReads AS BIGINT)) AS Reads "
                        + "FROM dbo.sqlp_wta_QueryStats WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1)", cn);
                    cmd.Parameters.AddWithValue("@sid", serverId);
                    cmd.Parameters.AddWithValue("@h", hashHex);

                    await using var r = await cmd.ExecuteReaderAsync();
                    // SUM over zero rows returns one row of NULLs, so a NULL execution count is
                    // how "never recorded" shows up.
                    if (!await r.ReadAsync() || r.IsDBNull(0)) return null;
                    long execs = r.GetInt64(0);
                    long cpu   = r.IsDBNull(1) ? 0 : r.GetInt64(1);
                    long ela   = r.IsDBNull(2) ? 0 : r.GetInt64(2);
                    long reads = r.IsDBNull(3) ? 0 : r.GetInt64(3);
                    // Also guards the averages below against dividing by zero.
                    if (execs <= 0) return null;
                    // Example: 200 executions with 5000 ms of CPU give "avg 25.0 ms/exec"; logical
                    // reads are averaged the same way.
                    return $"Executions: {execs:N0}; total CPU {cpu:N0} ms (avg {(double)cpu/execs:F1} ms/exec); "
                         + $"total elapsed {ela:N0} ms (avg {(double)ela/execs:F1} ms/exec); "
                         + $"logical reads {reads:N0} (avg {(double)reads/execs:F0}/exec)";
                }

                // PostgreSQL stores total time as a floating value, so it is read with GetDouble;
                // the line reports calls, rows and shared-block reads and hits.
                if (engine == "PostgreSQL")
                {
                    await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT SUM(CAST(Calls AS BIGINT)), SUM(TotalTimeMs), SUM(CAST(RowsProcessed AS BIGINT)),"
                        + "        SUM(CAST(SharedBlksRead AS BIGINT)), SUM(CAST(SharedBlksHit AS BIGINT)) FROM dbo.sqlp_pgwait_QueryStats "
                        + "WHERE ServerId=@sid AND QueryHash=CONVERT(BINARY(8),@h,1)", cn);
                    cmd.Parameters.AddWithValue("@sid", serverId);
                    cmd.Parameters.AddWithValue("@h", hashHex);

                    await using var r = await cmd.ExecuteReaderAsync();
                    if (!await r.ReadAsync() || r.IsDBNull(0)) return null;
                    long calls = r.GetInt64(0);
                    if (calls <= 0) return null;
                    // Example: 50 calls totalling 1234.5 ms give "avg 24.7 ms/call".
                    double totalMs = r.IsDBNull(1) ? 0 : r.GetDouble(1);
                    long rows      = r.IsDBNull(2) ? 0 : r.GetInt64(2);
                    long blksRead  = r.IsDBNull(3) ? 0 : r.GetInt64(3);
                    long blksHit   = r.IsDBNull(4) ? 0 : r.GetInt64(4);
                    return $"Calls: {calls:N0}; total time {totalMs:N0} ms (avg {totalMs / calls:F1} ms/call); rows {rows:N0}; "
                         + $"shared blocks read {blksRead:N0}, hit {blksHit:N0}";
                }

                // Oracle elapsed and CPU times are summed as floating values; buffer gets, disk
                // reads and rows are integer sums.
                if (engine == "Oracle")
                {
                    await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT SUM(CAST(Executions AS BIGINT)), SUM(ElapsedMs), SUM(CpuMs), SUM(CAST(BufferGets AS BIGINT)),"
                        + "        SUM(CAST(DiskReads AS BIGINT)), SUM(CAST(RowsProcessed AS BIGINT)) FROM dbo.sqlp_orwait_QueryStats "
                        + "WHERE ServerId=@sid AND QueryHash=CONVERT(BINARY(8),@h,1)", cn);
                    cmd.Parameters.AddWithValue("@sid", serverId);
                    cmd.Parameters.AddWithValue("@h", hashHex);

                    await using var r = await cmd.ExecuteReaderAsync();
                    if (!await r.ReadAsync() || r.IsDBNull(0)) return null;
                    long execs = r.GetInt64(0);
                    if (execs <= 0) return null;
                    double elapsedMs = r.IsDBNull(1) ? 0 : r.GetDouble(1);
                    double cpuMs     = r.IsDBNull(2) ? 0 : r.GetDouble(2);
                    long bufferGets  = r.IsDBNull(3) ? 0 : r.GetInt64(3);
                    long diskReads   = r.IsDBNull(4) ? 0 : r.GetInt64(4);
                    long rows        = r.IsDBNull(5) ? 0 : r.GetInt64(5);
                    return $"Executions: {execs:N0}; elapsed {elapsedMs:N0} ms (avg {elapsedMs / execs:F1} ms/exec); CPU {cpuMs:N0} ms; "
                         + $"buffer gets {bufferGets:N0}; disk reads {diskReads:N0}; rows {rows:N0}";
                }

                // Any other engine returns no statistics, so the evidence leaves that section out.
                return null;
            }
            catch (Microsoft.Data.SqlClient.SqlException) { return null; }
        }

        /// <summary>
        /// Returns up to MaxWaitRows wait types with their share of the summed wait time; an empty
        /// list means no waits were recorded or the table is missing for this engine.
        /// </summary>
        private static async Task<List<(string Type, long Ms, double Pct)>> LoadWaitProfileAsync(
            Microsoft.Data.SqlClient.SqlConnection cn, long serverId, string hashHex, string prefix, bool isSql)
        {
            var list = new List<(string Type, long Ms, double Pct)>();
            try
            {
                var hashCol = isSql ? "SqlHash" : "QueryHash";
                var waitCol = isSql ? "WaitType" : "WaitEventType";
                // SQL Server stores real wait milliseconds; the sampled engines store counts,
                // which are scaled by 1000 so three samples count as 3000 ms and compare on one
                // scale.
                var timeExpr = isSql ? "TotalWaitTimeMs" : "SampleCount * 1000";   // normalise sampled waits to ms

                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    $"SELECT TOP (@top) {waitCol} AS WT, SUM(CAST({timeExpr} AS BIGINT)) AS Ms "
                  + $"FROM dbo.{prefix}_Hourly_Waits WHERE ServerId=@sid AND {hashCol}=CONVERT(BINARY(8),@h,1) "
                  + $"GROUP BY {waitCol} ORDER BY 2 DESC", cn);
                // TOP takes its count as a parameter here, the same as the other values.
                cmd.Parameters.AddWithValue("@top", MaxWaitRows);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);

                await using var r = await cmd.ExecuteReaderAsync();
                var raw = new List<(string, long)>();
                while (await r.ReadAsync()) raw.Add((r.IsDBNull(0) ? "(unknown)" : r.GetString(0), r.IsDBNull(1) ? 0 : r.GetInt64(1)));
                // Percentages are of the returned top rows only: rows of 600 and 400 ms give 60.0%
                // and 40.0%, even if smaller wait types were cut off.
                long total = raw.Sum(x => x.Item2);
                // A zero total returns an empty list and avoids dividing by zero.
                if (total > 0)
                    foreach (var (t, ms) in raw) list.Add((t, ms, 100.0 * ms / total));
            }
            catch (Microsoft.Data.SqlClient.SqlException) { /* waits table absent on this engine */ }
            // The list is returned even after a caught SqlException, so callers always get a
            // non-null list.
            return list;
        }

        // ==========================================================================
        // AI configuration
        // ==========================================================================
        private sealed class AiConfig
        {
            /// <summary>
            /// Holds the AI settings read from the configuration table; empty strings mean "not
            /// set" and are checked by GetStatusAsync.
            /// </summary>
            public string Provider = "";
            public string Model    = "";
            public string ApiUrl   = "";
            public string ApiKey   = "";
            public bool   IsOllama;
            /// <summary>
            /// 2000 is the output limit when no valid MaxTokens setting exists; LoadAiConfigAsync
            /// caps any saved value at 4000.
            /// </summary>
            public int    MaxTokens = 2000;

            /// <summary>
            /// Any provider not detected as Ollama needs a key, including local servers that speak
            /// the OpenAI shape.
            /// </summary>
            public bool   NeedsApiKey => !IsOllama;

            /// <summary>
            /// Turns the configured base into an OpenAI-style chat URL; an empty base stays empty,
            /// which the status page shows as no endpoint.
            /// </summary>
            public string ChatEndpoint
            {
                get
                {
                    // Trailing slashes are removed first so the suffix checks below see the real
                    // last segment.
                    var u = (ApiUrl ?? "").Trim().TrimEnd('/');
                    if (u.Length == 0) return "";
                    if (u.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return u;
                    // A base ending in /v1 gains /chat/completions; a bare base gains
                    // /v1/chat/completions; a full chat URL is used as-is.
                    if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return u + "/chat/completions";
                    return u + "/v1/chat/completions";
                }
            }

            // Ollama's native chat endpoint is /api/chat, NOT the OpenAI-compatible /v1/chat/completions shim.
            // A base URL such as http://localhost:11434 (or one ending in /v1) must map to /api/chat.
            public string OllamaNativeChatEndpoint
            {
                get
                {
                    var u = (ApiUrl ?? "").Trim().TrimEnd('/');
                    if (u.Length == 0) return "";
                    if (u.EndsWith("/api/chat", StringComparison.OrdinalIgnoreCase)) return u;
                    // The last three characters ("/v1") are cut and any leftover slash trimmed, so
                    // a base ending in /v1 maps to the Ollama /api/chat path at its root.
                    if (u.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) u = u[..^3].TrimEnd('/');
                    return u + "/api/chat";
                }
            }
        }

        /// <summary>
        /// Reads the AI settings rows and maps known keys onto a fresh AiConfig; unknown keys are
        /// ignored, and if a key appears twice the row read last wins.
        /// </summary>
        private async Task<AiConfig> LoadAiConfigAsync()
        {
            var cfg = new AiConfig();
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
            await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT [Keys], val FROM ApplicationConfiguration WITH(NOLOCK) WHERE ParameterDetails='AI_Related_Settings'", cn);
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            // Values are trimmed, and a NULL value reads as an empty string, so a blank setting
            // counts as not set.
            while (await r.ReadAsync())
            {
                var key = r.GetString(0);
                var val = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
                switch (key)
                {
                    case "APIProvider_SourceCompany": cfg.Provider = val; break;
                    case "Model":                     cfg.Model    = val; break;
                    case "AI_API_Hit_URL":            cfg.ApiUrl   = val; break;
                    case "ApiKey":                    cfg.ApiKey   = val; break;
                    // Example: "8000" is capped to 4000; "0", a negative or non-numeric value
                    // keeps the default 2000.
                    case "MaxTokens":                 if (int.TryParse(val, out var mt) && mt > 0) cfg.MaxTokens = Math.Min(mt, 4000); break;
                }
            }
            // Ollama detection uses both the provider name and the URL, so it can decide how the
            // chat request and reply are shaped.
            cfg.IsOllama = AiProviderRule.IsOllama(cfg.Provider, cfg.ApiUrl, null);
            return cfg;
        }

        // ==========================================================================
        // Provider call (Ollama native chat, or OpenAI-compatible chat completions)
        // ==========================================================================
        private async Task<(bool ok, string? content, int tokens, string? error)> CallChatAsync(
            AiConfig cfg, List<(string role, string content)> messages)
        {
            try
            {
                // The readiness check runs before the long-timeout client is made, so a stopped
                // daemon or missing model fails fast with a specific message.
                if (cfg.IsOllama)
                {
                    // Check that the daemon answers and that THIS model is pulled, so the call below
                    // cannot stall on a missing model and leave the page waiting out the full timeout.
                    var ready = await _ollamaAvailability.EnsureReadyAsync(cfg.ApiUrl, cfg.Model);
                    if (!ready.Online)
                        return (false, null, 0, ready.Message ?? "Ollama is not reachable.");
                    if (!ready.ModelIsPulled)
                        return (false, null, 0,
                            $"Ollama is running, but the model '{cfg.Model}' is not pulled there. " +
                            $"Run 'ollama pull {cfg.Model}' on that machine, or pick an installed model in Settings > AI API Settings.");
                }

                // A fresh client per call keeps this 10-minute timeout and the Bearer header from
                // affecting other users of the factory.
                var client = _httpFactory.CreateClient();
                // Local models on a large plan can take a while; cloud models are quick.
                client.Timeout = TimeSpan.FromMinutes(10);
                // Any saved key of three or more characters is sent, Ollama included, unlike the
                // status probe, which skips the header for Ollama.
                if (cfg.ApiKey.Length >= 3)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cfg.ApiKey);

                HttpResponseMessage resp;
                if (cfg.IsOllama)
                {
                    // Ollama's native API takes the output limit inside `options` and keeps the model
                    // loaded for OllamaKeepAlive after the call.
                    var nativeMessages = messages.Select(m => new { role = m.role, content = m.content }).ToArray();
                    // The native Ollama body puts the output limit in options.num_predict and
                    // sends keep_alive, so the model stays loaded between analyses.
                    resp = await client.PostAsJsonAsync(cfg.OllamaNativeChatEndpoint, new
                    {
                        model = cfg.Model,
                        temperature = 0.1,
                        stream = false,
                        keep_alive = OllamaKeepAlive,
                        options = new { num_predict = cfg.MaxTokens },
                        messages = nativeMessages
                    });
                }
                else
                {
                    var oaiMessages = messages.Select(m => new { role = m.role, content = m.content }).ToArray();
                    // The OpenAI-shaped body uses max_tokens at the top level; stream is false so
                    // a single JSON reply is parsed below.
                    resp = await client.PostAsJsonAsync(cfg.ChatEndpoint, new
                    {
                        model = cfg.Model,
                        max_tokens = cfg.MaxTokens,
                        temperature = 0.1,
                        stream = false,
                        messages = oaiMessages
                    });
                }

                // The body is read before the status is checked, so an error reply's text can be
                // shown in the failure message.
                using (resp)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    // Example: a 401 reply gives "The AI endpoint returned 401 Unauthorized."
                    // followed by the first 300 characters of the body.
                    if (!resp.IsSuccessStatusCode)
                        return (false, null, 0,
                            $"The AI endpoint returned {(int)resp.StatusCode} {resp.StatusCode}. " +
                            (body.Length > 0 ? "Response: " + Clip(body, 300) : ""));

                    // A success status with a non-JSON body throws JsonException here, which the
                    // general catch below reports as a reach failure.
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    string? content = null;
                    int tokens = 0;

                    if (cfg.IsOllama)
                    {
                        // Ollama puts the reply at message.content; a missing field leaves content
                        // null and ends in the "no text" failure.
                        if (root.TryGetProperty("message", out var msg)
                            && msg.TryGetProperty("content", out var c))
                            content = c.GetString();
                        // Ollama reports its own counts: prompt + generated.
                        int prompt = root.TryGetProperty("prompt_eval_count", out var pe) && pe.TryGetInt32(out var peI) ? peI : 0;
                        int gen    = root.TryGetProperty("eval_count", out var ge) && ge.TryGetInt32(out var geI) ? geI : 0;
                        // Example: 1800 prompt tokens and 600 generated give 2400; a missing count
                        // counts as 0.
                        tokens = prompt + gen;
                    }
                    else
                    {
                        // Only the first choice is read, and usage total_tokens is taken only when
                        // that choice carried content.
                        if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                        {
                            var first = choices[0];
                            if (first.TryGetProperty("message", out var msg2)
                                && msg2.TryGetProperty("content", out var c2))
                            {
                                content = c2.GetString();
                                if (root.TryGetProperty("usage", out var usage)
                                    && usage.TryGetProperty("total_tokens", out var tt)
                                    && tt.TryGetInt32(out var ti))
                                    tokens = ti;
                            }
                        }
                    }

                    // Whitespace-only content counts as no reply, so ParseModelJson is never given
                    // blank text.
                    if (string.IsNullOrWhiteSpace(content))
                        return (false, null, 0, "The AI replied but the response contained no text.");

                    return (true, content, tokens, null);
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so this catch must
                // stay before the general one to keep the timeout message.
                return (false, null, 0, "The AI request timed out. A local model on a large plan can exceed 10 minutes -- consider a smaller/faster model in Settings → AI API Settings.");
            }
            catch (Exception ex)
            {
                // Any other failure, including DNS errors and JSON parse errors in the reply
                // envelope, ends up here with the exception message.
                return (false, null, 0, "Could not reach the AI endpoint: " + ex.Message);
            }
        }

        // ==========================================================================
        // Model reply parsing + hallucination guard
        // ==========================================================================
        private static QueryAiAnalysisDto ParseModelJson(string content, Evidence ev)
        {
            // Strip markdown fences and any preamble before the JSON object.
            var json = content.Trim();
            // Only the first fenced block is used: for "Here:\n```json\n{...}\n```" the text
            // between the fence's first newline and the closing fence is kept. Without a closing
            // fence the content is left as it was.
            var fence = json.IndexOf("```", StringComparison.Ordinal);
            if (fence >= 0)
            {
                var nl = json.IndexOf('\n', fence);
                var end = json.IndexOf("```", fence + 3, StringComparison.Ordinal);
                if (nl > 0 && end > nl) json = json.Substring(nl + 1, end - nl - 1).Trim();
            }
            // Cutting from the first "{" to the last "}" drops any preamble or trailing text the
            // model added around the object.
            var first = json.IndexOf('{');
            var last  = json.LastIndexOf('}');
            if (first >= 0 && last > first) json = json.Substring(first, last + 1 - first);

            JsonElement root;
            // Clone copies the root out of the JsonDocument, so the local helpers below can use it
            // after the document itself is no longer referenced.
            try { root = JsonDocument.Parse(json).RootElement.Clone(); }
            catch (JsonException)
            {
                // The model ignored the format. Say it plainly rather than pretending a result.
                return Fail("The AI replied but not in the required format, so the result could not be shown. "
                    + "This usually means the configured model is too small for structured output -- try a larger model in Settings → AI API Settings. "
                    + "Raw reply starts: " + Clip(content, 200));
            }

            // A missing key or a non-string value reads as "", so a number where a string was
            // asked for is dropped, not converted.
            string Str(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
            // Only real JSON booleans count; a string such as "true" falls back to the default
            // given.
            bool Bool(string k, bool dflt) => root.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : dflt;
            // Non-string items and blank strings are dropped and the rest trimmed, so ["", " x "]
            // becomes ["x"].
            List<string> Arr(string k)
            {
                var list = new List<string>();
                if (root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
                    foreach (var item in v.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String) { var s = item.GetString(); if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim()); }
                return list;
            }

            // A parsed object always starts as a success; the checks below may still turn it into
            // a failure or lower its claims.
            var dto = new QueryAiAnalysisDto
            {
                Success       = true,
                Verdict       = Str("verdict"),
                Confidence    = Str("confidence").ToLowerInvariant(),
                Summary       = Str("summary"),
                Thinking      = Arr("thinking"),
                SuggestedSql  = Str("suggestedSql").Trim(),
                SemanticsPreserved = Bool("semanticsPreserved", true),
                SemanticsNote = Str("semanticsNote"),
                ImprovementBasis = Str("improvementBasis"),
                Indexes       = Arr("indexes"),
                Risks         = Arr("risks"),
                Validation    = Arr("validation")
            };

            // Root-cause fields use ToString, so a number or nested value is kept as its text
            // instead of being dropped; items that are not objects are skipped.
            if (root.TryGetProperty("rootCauses", out var rcs) && rcs.ValueKind == JsonValueKind.Array)
                foreach (var rc in rcs.EnumerateArray())
                    if (rc.ValueKind == JsonValueKind.Object)
                        dto.RootCauses.Add(new QueryAiRootCause
                        {
                            Issue    = rc.TryGetProperty("issue", out var a) ? a.ToString() : "",
                            Evidence = rc.TryGetProperty("evidence", out var b) ? b.ToString() : "",
                            Impact   = rc.TryGetProperty("impact", out var c) ? c.ToString() : ""
                        });

            // Changes are read the same way as root causes, so a non-string field keeps its text
            // form.
            if (root.TryGetProperty("changes", out var chs) && chs.ValueKind == JsonValueKind.Array)
                foreach (var ch in chs.EnumerateArray())
                    if (ch.ValueKind == JsonValueKind.Object)
                        dto.Changes.Add(new QueryAiChange
                        {
                            Change       = ch.TryGetProperty("change", out var a) ? a.ToString() : "",
                            Why          = ch.TryGetProperty("why", out var b) ? b.ToString() : "",
                            ExpectedGain = ch.TryGetProperty("expectedGain", out var c) ? c.ToString() : ""
                        });

            // estimatedImprovementPct may arrive as a number or as a string ("60" / "60%").
            if (root.TryGetProperty("estimatedImprovementPct", out var pctEl))
            {
                // Example: 60 and "60%" both read as 60; an unparseable string or any other kind
                // reads as 0.
                double pct = pctEl.ValueKind switch
                {
                    JsonValueKind.Number => pctEl.GetDouble(),
                    JsonValueKind.String => double.TryParse((pctEl.GetString() ?? "").TrimEnd('%'), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0,
                    _ => 0
                };
                // Clamped to 0..99 so a result never claims a full or negative gain: 150 becomes
                // 99, -5 becomes 0 and 12.6 becomes 13.
                dto.EstimatedImprovementPct = (int)Math.Round(Math.Clamp(pct, 0, 99));
            }

            // rewriteOffered defaults to whether SQL was given, and an empty suggestedSql always
            // forces it false, even when the model said true.
            dto.RewriteOffered = Bool("rewriteOffered", dto.SuggestedSql.Length > 0) && dto.SuggestedSql.Length > 0;
            // Only a positive optimizer impact is carried over; null or 0 leaves the field null.
            dto.OptimizerImpactPct = ev.MissingIndexImpact is > 0 ? ev.MissingIndexImpact : null;

            // ---- Routing: an index statement is an INDEX recommendation, not a rewrite ----
            // An index is added, never applied as a statement - showing it as runnable SQL invites
            // exactly the mistake of executing a CREATE against a live table.
            if (dto.RewriteOffered
                && System.Text.RegularExpressions.Regex.IsMatch(dto.SuggestedSql,
                        @"^\s*(CREATE|ALTER|DROP)\s+(UNIQUE\s+)?(CLUSTERED\s+|NONCLUSTERED\s+)?(INDEX|STATISTICS)\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // Matches CREATE, ALTER or DROP of an index or statistics, with optional UNIQUE
                // and CLUSTERED or NONCLUSTERED, for example "CREATE UNIQUE NONCLUSTERED INDEX
                // ...".
                var ddl = dto.SuggestedSql.Trim();
                // Statements are compared case-insensitively after collapsing whitespace and
                // dropping a trailing semicolon, so the same DDL spelled with different spacing is
                // not listed twice.
                bool already = dto.Indexes.Any(i => string.Equals(
                    System.Text.RegularExpressions.Regex.Replace(i, @"\s+", " ").Trim().TrimEnd(';'),
                    System.Text.RegularExpressions.Regex.Replace(ddl, @"\s+", " ").Trim().TrimEnd(';'),
                    StringComparison.OrdinalIgnoreCase));
                // Inserted first so the index that replaced the rewrite leads the index list.
                if (!already) dto.Indexes.Insert(0, ddl);
                // Because RewriteOffered is now false, the "nothing proposed" check below still
                // keeps the percentage, since the index list is non-empty.
                dto.SuggestedSql = "";        // nothing to "run" - it goes in the index table
                dto.RewriteOffered = false;
                if (string.IsNullOrWhiteSpace(dto.SemanticsNote))
                    dto.SemanticsNote = "The recommendation is an index, not a change to the statement itself.";
            }

            // A bare token such as "MissingIndex:45" is not an explanation. When the optimizer's own
            // impact figure is known, say where the number comes from instead.
            if (System.Text.RegularExpressions.Regex.IsMatch(dto.ImprovementBasis.Trim(), @"^[A-Za-z]+:\s*\d+(\.\d+)?%?$")
                && dto.OptimizerImpactPct is > 0)
                dto.ImprovementBasis = $"Taken from the optimizer's own missing-index impact estimate of {dto.OptimizerImpactPct:F0}% recorded in the captured plan.";

            // Nothing proposed means no gain can be claimed.
            if (!dto.RewriteOffered && dto.Indexes.Count == 0 && dto.EstimatedImprovementPct > 0)
            {
                // Only reached when there is neither a rewrite nor an index; the model's own basis
                // text is kept if it gave one.
                dto.EstimatedImprovementPct = 0;
                dto.ImprovementBasis = string.IsNullOrWhiteSpace(dto.ImprovementBasis)
                    ? "No rewrite or index was proposed, so no improvement is claimed."
                    : dto.ImprovementBasis;
            }

            // Without a plan there is no evidence to defend a percentage with.
            if (!ev.HasPlan && dto.EstimatedImprovementPct > 0)
            {
                // This also zeroes every deadlock and blocking answer, since those subjects never
                // have a plan; the reason is put in front of the model's basis.
                dto.EstimatedImprovementPct = 0;
                dto.ImprovementBasis = "No execution plan was captured for this statement, so no percentage can be justified. " + dto.ImprovementBasis;
            }

            // An answer without a verdict or a summary has nothing to headline, so it is rejected
            // even if other fields parsed.
            if (string.IsNullOrWhiteSpace(dto.Verdict) && string.IsNullOrWhiteSpace(dto.Summary))
                return Fail("The AI reply was missing both the verdict and the summary, so there is nothing reliable to show.");

            // An index ON a @table variable cannot be created as standalone DDL, and one ON a #temp
            // table belongs in the batch that creates the table. Flag both instead of presenting
            // them as runnable, and lower a "high" confidence.
            foreach (var ddl in dto.Indexes)
            {
                // Matches "ON" followed by a name starting with @ or #, such as "ON #Orders" or
                // "ON @t"; other indexes are not flagged.
                var m = System.Text.RegularExpressions.Regex.Match(ddl,
                    @"\bON\s+(?<obj>[@#]\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var obj = m.Groups["obj"].Value;
                    bool tableVariable = obj.StartsWith("@", StringComparison.Ordinal);
                    // Each flagged index inserts its risk at the front, so with several flagged
                    // indexes the last one checked ends up first.
                    dto.Risks.Insert(0, tableVariable
                        ? $"NOT APPLICABLE AS WRITTEN: {obj} is a table variable. Table variables cannot be indexed with " +
                          "CREATE/ALTER INDEX - an index must be declared inline in the DECLARE statement (or use a #temp table instead)."
                        : $"CHECK SCOPE: {obj} is a temporary table. The index must be created in the same batch that creates it, not as standalone DDL.");
                    // Only "high" is lowered; "medium" and "low" stay as given.
                    if (string.Equals(dto.Confidence, "high", StringComparison.OrdinalIgnoreCase)) dto.Confidence = "medium";
                }
            }

            // When the model proposed a rewrite or an index but gave no way to prove it, attach
            // standard steps under an explicit label so the UI never presents them as the model's.
            if (dto.Validation.Count == 0 && (dto.RewriteOffered || dto.Indexes.Count > 0))
            {
                // The standard steps are attached only when something was proposed and the model
                // gave no validation, and the flag marks them as not the model's.
                dto.ValidationIsStandard = true;
                dto.Validation = BuildStandardValidation(ev, dto);
            }
            return dto;
        }

        /// <summary>
        /// Builds fallback validation steps from the stored statistics, the proposal type and the
        /// engine.
        /// </summary>
        private static List<string> BuildStandardValidation(Evidence ev, QueryAiAnalysisDto dto)
        {
            // The baseline step quotes the stored statistics line when one exists, so the DBA
            // compares against the same numbers the model saw.
            var steps = new List<string>
            {
                string.IsNullOrEmpty(ev.StatsLine)
                    ? "Record the current baseline for this statement (elapsed time and logical reads) before changing anything."
                    : "Record the current baseline shown in Execution Statistics above - " + ev.StatsLine,
                "Apply the change on a restored copy of this database, never directly in production."
            };
            // Example: a SQL Server answer with one index and no rewrite yields four steps:
            // baseline, restored copy, overlap check, then STATISTICS IO/TIME.
            if (dto.Indexes.Count > 0)
                steps.Add("Check the proposed index against the existing indexes on that table first - an overlapping index adds write cost without adding read benefit.");
            if (dto.RewriteOffered)
                steps.Add("Prove the rewrite returns identical rows: run the original and the proposed statement on the same data and compare row counts and a checksum of the results.");
            // Engines other than SQL Server get a generic profiling step naming the engine.
            steps.Add(ev.Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase)
                ? "Re-run with SET STATISTICS IO, TIME ON and compare logical reads and elapsed time against the baseline."
                : "Re-run with the " + ev.Engine + " plan/profiling option enabled and compare the measured time and rows read against the baseline.");
            return steps;
        }

        // ==========================================================================
        // Result cache
        // ==========================================================================
        private async Task EnsureCacheTableAsync()
        {
            // The IF OBJECT_ID guard makes this idempotent, so running it before every analysis
            // creates the table only once.
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
            await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF OBJECT_ID('dbo.sqlp_wta_QueryAiAnalysis','U') IS NULL
BEGIN
    CREATE TABLE dbo.sqlp_wta_QueryAiAnalysis (
        AnalysisId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ServerId         BIGINT        NOT NULL,
        SqlHash          BINARY(8)     NOT NULL,
        PlanFingerprint  NVARCHAR(64)  NOT NULL,
        Engine           VARCHAR(20)   NULL,
        Provider         NVARCHAR(60)  NULL,
        Model            NVARCHAR(120) NULL,
        ImprovementPct   INT           NULL,
        DurationMs       INT           NULL,
        TokensUsed       INT           NULL,
        HadPlan          BIT           NOT NULL DEFAULT(0),
        ResultJson       NVARCHAR(MAX) NOT NULL,
        EvidenceText     NVARCHAR(MAX) NULL,
        CreatedUtc       DATETIME      NOT NULL DEFAULT(GETUTCDATE())
    );
    CREATE INDEX IX_sqlp_wta_QueryAiAnalysis_Lookup
        ON dbo.sqlp_wta_QueryAiAnalysis (ServerId, SqlHash, PlanFingerprint, CreatedUtc DESC);
END", cn);
            await cn.OpenAsync();
            // Rows are only ever appended; readers take the newest row per key, so older answers
            // stay in the table.
            await cmd.ExecuteNonQueryAsync();
        }

        private async Task EnsureSubjectTableAsync()
        {
            // Same idempotent create-if-missing pattern as EnsureCacheTableAsync, for the subject
            // cache.
            await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
            await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF OBJECT_ID('dbo.sqlp_ai_SubjectAnalysis','U') IS NULL
BEGIN
    CREATE TABLE dbo.sqlp_ai_SubjectAnalysis (
        AnalysisId     BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        SubjectKind    VARCHAR(20)   NOT NULL,   -- longquery | deadlock | blocking
        ContentHash    CHAR(32)      NOT NULL,   -- identity of what was analysed
        JobId          UNIQUEIDENTIFIER NULL,
        ServerName     NVARCHAR(256) NULL,
        DatabaseName   NVARCHAR(256) NULL,
        Provider       NVARCHAR(60)  NULL,
        Model          NVARCHAR(120) NULL,
        ImprovementPct INT           NULL,
        DurationMs     INT           NULL,
        TokensUsed     INT           NULL,
        HadPlan        BIT           NOT NULL DEFAULT(0),
        ResultJson     NVARCHAR(MAX) NOT NULL,
        EvidenceText   NVARCHAR(MAX) NULL,
        CreatedUtc     DATETIME      NOT NULL DEFAULT(GETUTCDATE())
    );
    CREATE INDEX IX_sqlp_ai_SubjectAnalysis_Lookup
        ON dbo.sqlp_ai_SubjectAnalysis (SubjectKind, ContentHash, CreatedUtc DESC);
END", cn);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the newest cached subject result for this kind and content hash, or null on no
        /// match or any error, which callers treat as a cache miss.
        /// </summary>
        private async Task<QueryAiAnalysisDto?> LoadSubjectCachedAsync(string kind, string contentHash)
        {
            try
            {
                await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 ResultJson, CreatedUtc FROM dbo.sqlp_ai_SubjectAnalysis "
                  + "WHERE SubjectKind=@k AND ContentHash=@h ORDER BY CreatedUtc DESC", cn);
                cmd.Parameters.AddWithValue("@k", kind);
                cmd.Parameters.AddWithValue("@h", contentHash);
                await cn.OpenAsync();
                await using var r = await cmd.ExecuteReaderAsync();
                // No row means a miss, and the caller goes on to call the model.
                if (!await r.ReadAsync()) return null;
                var dto = JsonSerializer.Deserialize<QueryAiAnalysisDto>(r.GetString(0));
                // GeneratedUtc is taken from the row's CreatedUtc instead of the serialized value,
                // so it reflects when the row was stored.
                if (dto != null) dto.GeneratedUtc = r.GetDateTime(1);
                return dto;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read cached subject analysis.");
                return null;
            }
        }

        /// <summary>
        /// Appends one subject result row; errors are logged and swallowed because the analysis has
        /// already succeeded.
        /// </summary>
        private async Task SaveSubjectCachedAsync(AiSubjectStore.AiSubject s, string contentHash, AiConfig cfg, QueryAiAnalysisDto dto)
        {
            try
            {
                await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "INSERT INTO dbo.sqlp_ai_SubjectAnalysis (SubjectKind, ContentHash, JobId, ServerName, DatabaseName, Provider, Model, "
                  + "ImprovementPct, DurationMs, TokensUsed, HadPlan, ResultJson, EvidenceText) "
                  + "VALUES (@k,@h,@job,@srv,@db,@prov,@mdl,@pct,@dur,@tok,@hp,@json,@evi)", cn);
                cmd.Parameters.AddWithValue("@k", s.Kind);
                cmd.Parameters.AddWithValue("@h", contentHash);
                // An empty job id is stored as NULL; a null server or database name is stored as
                // NULL the same way.
                cmd.Parameters.AddWithValue("@job", s.JobId == Guid.Empty ? DBNull.Value : (object)s.JobId);
                cmd.Parameters.AddWithValue("@srv", (object?)s.ServerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@db", (object?)s.Database ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@prov", cfg.Provider);
                cmd.Parameters.AddWithValue("@mdl", cfg.Model);
                cmd.Parameters.AddWithValue("@pct", dto.EstimatedImprovementPct);
                cmd.Parameters.AddWithValue("@dur", dto.DurationMs);
                cmd.Parameters.AddWithValue("@tok", dto.TokensUsed);
                cmd.Parameters.AddWithValue("@hp", dto.HadPlan);
                // The whole DTO, evidence text included, is serialized; the same evidence is also
                // kept in its own column.
                cmd.Parameters.AddWithValue("@json", JsonSerializer.Serialize(dto, CacheJson));
                cmd.Parameters.AddWithValue("@evi", (object?)dto.EvidenceUsed ?? DBNull.Value);
                await cn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not store subject analysis (analysis itself succeeded).");
            }
        }

        /// <summary>
        /// Returns the newest cached statement result for this server, hash and plan fingerprint,
        /// or null on a miss or any error.
        /// </summary>
        private async Task<QueryAiAnalysisDto?> LoadCachedAsync(long serverId, string hashHex, string planFingerprint)
        {
            try
            {
                await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 ResultJson, CreatedUtc FROM dbo.sqlp_wta_QueryAiAnalysis "
                  + "WHERE ServerId=@sid AND SqlHash=CONVERT(BINARY(8),@h,1) AND PlanFingerprint=@pf ORDER BY CreatedUtc DESC", cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);
                // The fingerprint must match exactly, so a "len..." value from one load and a real
                // plan hash from a later load never share a cache entry.
                cmd.Parameters.AddWithValue("@pf", planFingerprint);
                await cn.OpenAsync();
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync()) return null;
                var dto = JsonSerializer.Deserialize<QueryAiAnalysisDto>(r.GetString(0));
                if (dto != null) dto.GeneratedUtc = r.GetDateTime(1);
                return dto;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read cached AI analysis.");
                return null;
            }
        }

        /// <summary>
        /// Appends one statement result row keyed by server, hash and fingerprint; errors are
        /// logged and swallowed.
        /// </summary>
        private async Task SaveCachedAsync(long serverId, string hashHex, Evidence ev, AiConfig cfg, QueryAiAnalysisDto dto)
        {
            try
            {
                await using var cn = new Microsoft.Data.SqlClient.SqlConnection(_repositoryCs);
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "INSERT INTO dbo.sqlp_wta_QueryAiAnalysis (ServerId, SqlHash, PlanFingerprint, Engine, Provider, Model, "
                  + "ImprovementPct, DurationMs, TokensUsed, HadPlan, ResultJson, EvidenceText) "
                  + "VALUES (@sid, CONVERT(BINARY(8),@h,1), @pf, @eng, @prov, @mdl, @pct, @dur, @tok, @hp, @json, @evi)", cn);
                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@h", hashHex);
                // The fingerprint saved here is the same one AnalyzeAsync used for its lookup, so
                // the next call with the same plan finds this row.
                cmd.Parameters.AddWithValue("@pf", ev.PlanFingerprint);
                cmd.Parameters.AddWithValue("@eng", ev.Engine);
                cmd.Parameters.AddWithValue("@prov", cfg.Provider);
                cmd.Parameters.AddWithValue("@mdl", cfg.Model);
                cmd.Parameters.AddWithValue("@pct", dto.EstimatedImprovementPct);
                cmd.Parameters.AddWithValue("@dur", dto.DurationMs);
                cmd.Parameters.AddWithValue("@tok", dto.TokensUsed);
                // HadPlan comes from the evidence rather than the DTO; both come from the same
                // value on this path.
                cmd.Parameters.AddWithValue("@hp", ev.HasPlan);
                cmd.Parameters.AddWithValue("@json", JsonSerializer.Serialize(dto, CacheJson));
                cmd.Parameters.AddWithValue("@evi", (object?)dto.EvidenceUsed ?? DBNull.Value);
                await cn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not store AI analysis (analysis itself succeeded).");
            }
        }
    }
}
