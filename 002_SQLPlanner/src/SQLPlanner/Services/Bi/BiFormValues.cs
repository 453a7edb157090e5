namespace SQLPlanner.Services.Bi;

/// <summary>Parameter values carried in URL query-string form ("p_Days=28&amp;p_DbFilter=1").</summary>
public static class BiFormValues
{
    /// <summary>
    /// Splits a query string into name/value pairs, percent-decoding both. A leading "p_" on a
    /// name is dropped, as the Export form posts parameter values under p_ names.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> FromQueryString(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) yield break;
        foreach (var part in query.Trim().TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            var name = Decode(eq < 0 ? part : part.Substring(0, eq));
            var value = eq < 0 ? "" : Decode(part.Substring(eq + 1));
            if (name.StartsWith("p_", StringComparison.Ordinal)) name = name.Substring(2);
            yield return new KeyValuePair<string, string>(name, value);
        }
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
}
