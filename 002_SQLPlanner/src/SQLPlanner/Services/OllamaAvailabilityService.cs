using System.Collections.Concurrent;
using System.Text.Json;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Pre-flight for Ollama calls: asks the daemon for its pulled models (GET {base}/api/tags)
    /// and reports whether it answered and whether the requested model is among them. Registered
    /// as a singleton, so one probe result per endpoint and model is shared by every session for
    /// ProbeCacheFor. Nothing is started here; a stopped daemon is only reported.
    /// </summary>
    public class OllamaAvailabilityService : IOllamaAvailabilityService
    {
        private static readonly TimeSpan ProbeCacheFor = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(6);

        private readonly IHttpClientFactory _httpFactory;
        private readonly ILogger<OllamaAvailabilityService> _logger;
        private readonly ConcurrentDictionary<string, (DateTime CheckedUtc, OllamaReadiness Result)> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        public OllamaAvailabilityService(IHttpClientFactory httpFactory, ILogger<OllamaAvailabilityService> logger)
        {
            _httpFactory = httpFactory;
            _logger = logger;
        }

        public async Task<OllamaReadiness> EnsureReadyAsync(string url, string model)
        {
            var baseUrl = BaseUrl(url);
            if (baseUrl.Length == 0)
                return new OllamaReadiness { Online = false, Message = "No Ollama URL is configured. Set it in Settings > AI API Settings." };

            var key = baseUrl + "|" + (model ?? "");
            if (_cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.CheckedUtc < ProbeCacheFor)
                return hit.Result;

            var result = new OllamaReadiness();
            try
            {
                var client = _httpFactory.CreateClient();
                client.Timeout = ProbeTimeout;
                using var resp = await client.GetAsync(baseUrl + "/api/tags");
                // Any HTTP answer means the daemon is up. The model list is only read from a
                // successful answer; otherwise the model is not checked and stays "pulled".
                result.Online = true;
                if (resp.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(model))
                {
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    var names = new List<string>();
                    if (doc.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
                        foreach (var m in models.EnumerateArray())
                            if (m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                                names.Add(n.GetString() ?? "");
                    result.ModelIsPulled = names.Any(n => SameModel(n, model));
                    if (!result.ModelIsPulled)
                        result.Message = $"Ollama is running at {baseUrl}, but the model '{model}' is not pulled there.";
                }
            }
            catch (Exception ex)
            {
                result.Online = false;
                result.Message = $"Ollama is not reachable at {baseUrl} ({ex.GetType().Name}). Start it with 'ollama serve' and retry.";
                _logger.LogInformation("Ollama probe of {Url} failed: {Error}", baseUrl, ex.Message);
            }

            _cache[key] = (DateTime.UtcNow, result);
            return result;
        }

        /// <summary>
        /// Reduces any saved form of the endpoint to the daemon root: "http://h:11434/api/chat",
        /// "http://h:11434/v1/chat/completions" and "http://h:11434/v1/" all give "http://h:11434".
        /// </summary>
        public static string BaseUrl(string? url)
        {
            var u = (url ?? "").Trim().TrimEnd('/');
            foreach (var suffix in new[] { "/chat/completions", "/v1", "/api/chat", "/api/tags", "/api" })
                if (u.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    u = u[..^suffix.Length].TrimEnd('/');
            return u;
        }

        /// <summary>
        /// Ollama lists untagged pulls as "name:latest", so "llama3" matches "llama3:latest".
        /// </summary>
        public static bool SameModel(string listed, string wanted)
        {
            static string Norm(string s) { s = s.Trim(); return s.Contains(':') ? s : s + ":latest"; }
            return string.Equals(Norm(listed), Norm(wanted), StringComparison.OrdinalIgnoreCase);
        }
    }
}
