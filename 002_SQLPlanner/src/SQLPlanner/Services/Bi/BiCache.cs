/*
 * Caches successful BI query results in process memory. Callers build a key with BuildKey, probe
 * it with TryGet, and store results with PutAsync, which reads the expiry from the config on every
 * call.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Cache en memoria (IMemoryCache de runtime) para resultados de consultas read-only frecuentes.
/// Clave: SHA-256 de connectionId + sql + limit + parámetros; expiración: segundos configurables.
/// </summary>
public class BiCache
{
    private readonly IMemoryCache _cache;
    private readonly BiConfig _config;

    public BiCache(IMemoryCache cache, BiConfig config)
    {
        _cache = cache;
        _config = config;
    }

    public static string BuildKey(long connectionId, string? sql, int limit, IDictionary<string, object?>? parameters)
    {
        var sb = new StringBuilder();
        sb.Append(connectionId).Append('|').Append(limit).Append('|').Append(sql ?? "");
        if (parameters != null)
        {
            // Parameters are sorted by name, ignoring case, so insertion order never changes the
            // key. For example, {b=2, A=1} with connection 5 and limit 100 yields
            // "5|100|sql|A=1|b=2".
            foreach (var kv in parameters.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
        }
        // Hashing gives every key a fixed length of "bi:" plus 64 hex characters, however long the
        // SQL is.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return "bi:" + Convert.ToHexString(hash);
    }

    public bool TryGet(string key, out BiExecResult result)
    {
        return _cache.TryGetValue(key, out result);
    }

    public async Task PutAsync(string key, BiExecResult result)
    {
        if (!string.IsNullOrEmpty(result.ErrorMessage)) return; // no cachear errores
        var seconds = await _config.CacheSecondsAsync();
        // A non-positive setting turns off storing, though TryGet still serves earlier entries.
        if (seconds <= 0) return;
        _cache.Set(key, result, TimeSpan.FromSeconds(seconds));
    }
}
