namespace SQLPlanner.Services
{
    /// <summary>
    /// Decides whether the configured AI provider is Ollama. A named provider decides on its own;
    /// with no provider saved, the endpoint URL (or the 'OLLAMA AI API' URL when the endpoint is
    /// blank) is recognised by Ollama's default port or name.
    /// </summary>
    public static class AiProviderRule
    {
        private const string OllamaDefaultPort = ":11434";

        public static bool IsOllama(string? provider, string? apiUrl, string? ollamaUrl)
        {
            if (!string.IsNullOrWhiteSpace(provider))
                return provider.Contains("Ollama", StringComparison.OrdinalIgnoreCase);

            var url = string.IsNullOrWhiteSpace(apiUrl) ? ollamaUrl : apiUrl;
            if (string.IsNullOrWhiteSpace(url)) return false;
            return url.Contains(OllamaDefaultPort, StringComparison.Ordinal)
                || url.Contains("ollama", StringComparison.OrdinalIgnoreCase);
        }
    }
}
