using System.Text;
using System.Text.RegularExpressions;

namespace SQLPlanner.Helpers;

/// <summary>
/// Converts SQL Server's delimited output format into human-readable text.
/// Handles: *|-| delimited lists (Success Report, Alert-notification).
/// Modes:
///   FormatCompact  — Grid / list views: returns a concise single/few-line str.
///   FormatFull     — Modal / detail views: returns a multi-line readable str.
/// </summary>
public static class DelimitedTextFormatter
{
    /// <summary>
    /// Matches star-bracketed separator runs such as "*|-|-|*" or "**|I|**", and also a bare "*|-|"
    /// with optional trailing stars or carets. Split drops them and leaves the field text between.
    /// </summary>
    private static readonly Regex DelimiterRegex = new(
        @"\*+(?:[\|\-\*\^]|I)+\*+|\*\|\-\|[\*\^]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The key is the text before the first ':' or '-', optionally followed by a parenthesised part
    /// like "(123)". Everything after the separator is the value. Because a key can't contain '-',
    /// "Lock-Mode: X" gives key "Lock" and value "Mode: X". Singleline lets the value span several
    /// lines.
    /// </summary>
    private static readonly Regex KeyValueRegex = new(
        @"^([^:\-]+?(?:\([^\)]*\))?)\s*[:\-]\s*(.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    /// <summary>
    /// Each listed field name that follows whitespace is moved onto its own line. The trailing \b
    /// stops "STATUS" from matching inside a longer word.
    /// </summary>
    private static readonly Regex BlockingFieldBreaks = new(
        @"(\s+)(Blocked Process|Blocking Process|Resource Owner ID|Resource objectname|Resource indexname|Resource mode|PROCESS_ID|SPID|WAIT_RESOURCE|WAIT_TIME|TRANSACTIONNAME|TRANSACTION_NAME|LAST_TRAN_STARTED_DATETIME|LOCK_MODE|STATUS|CLIENT_APP|HOST_NAME|LOGIN_NAME|isolationlevel|currentdbname|procname|QUERY_DETAILS|ExecutionStack frame query)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Null, empty or whitespace input is never delimited.
    /// </summary>
    public static bool IsDelimited(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Deadlock/Blocker results in SQLPlanner typically contain '*|-|-|*' or '*|-|'
        return raw.Contains("*|-") || raw.Contains("*|-|-|*");
    }

    // ── COMPACT: Grid / list / alert badge ────────────────────────────────
    public static string FormatCompact(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var (title, entries) = ParseEntries(raw);

        if (entries.Count == 0) return raw.Trim(); // Not delimited or no parsable content

        // Helper to locate specific deadlock/blocker entries by key
        string objectName = "";
        string lockMode = "";
        string ownerId = "";
        string indexName = "";

        // Keys are matched by substring, so "Resource Objectname" counts as the object and
        // "Resource Mode" as the lock. When a key repeats, the last one wins.
        foreach (var (k, v) in entries)
        {
            var key = k.ToLowerInvariant();
            if (key.Contains("objectname") || key.Contains("object name") || key == "object") objectName = v;
            else if (key.Contains("lock mode") || key.Contains("lock_mode") || key.Contains("resource mode")) lockMode = v;
            else if (key.Contains("owner id") || key.Contains("owner_id")) ownerId = v;
            else if (key.Contains("indexname") || key.Contains("index name")) indexName = v;
        }

        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(title)) sb.AppendLine($"[{title}]");

        // Once an object name is found, the output is the title, the object, and one line of lock,
        // owner and index. No generic entries follow.
        if (!string.IsNullOrEmpty(objectName))
        {
            sb.AppendLine($"Object: {objectName}");
            var details = new List<string>();
            if (!string.IsNullOrEmpty(lockMode)) details.Add($"Lock: {lockMode}");
            if (!string.IsNullOrEmpty(ownerId)) details.Add($"Owner: {ownerId}");
            if (!string.IsNullOrEmpty(indexName)) details.Add($"Index: {indexName}");
            if (details.Count > 0) sb.Append(string.Join(" | ", details));
            return sb.ToString().TrimEnd();
        }

        // Generic fallback: first 3 key-value entries truncated to 50 chars
        int count = 0;
        // Fallback: at most three entries, each cut to its first non-empty line. Lines over 50
        // chars are capped, e.g. a 60-char line becomes 47 chars plus "...".
        foreach (var (k, v) in entries)
        {
            if (count >= 3) break;
            var shortVal = v.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (shortVal.Length > 50) shortVal = shortVal[..47] + "...";
            
            if (!string.IsNullOrEmpty(k))
                sb.AppendLine($"{k}: {shortVal}");
            else
                sb.AppendLine(shortVal);
            count++;
        }
        return sb.ToString().TrimEnd();
    }

    // ── FULL: Modal / detail view ─────────────────────────────────────────
    public static string FormatFull(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var (title, entries) = ParseEntries(raw);

        if (entries.Count == 0) return raw.Trim(); // Not delimited or no parsable content

        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(title))
        {
            sb.AppendLine($"=== {title} ===");
            sb.AppendLine();
        }

        // An entry with an empty key is plain text that didn't parse as key:value, so it prints
        // as-is.
        foreach (var (k, v) in entries)
        {
            if (string.IsNullOrEmpty(k))
            {
                sb.AppendLine(v);
                continue;
            }

            // Multiline values get indentation
            if (v.Contains('\n'))
            {
                // A multi-line value puts its key on its own bullet line, then each non-empty line
                // indented four spaces.
                sb.AppendLine($"• {k}:");
                var lines = v.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    sb.AppendLine($"    {line.Trim()}");
                }
            }
            else
            {
                sb.AppendLine($"• {k}: {v}");
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns an optional title and the (key, value) pairs in input order. The key is empty for
    /// text that isn't key:value. Pieces with an empty, "none" or "null" value are dropped.
    /// </summary>
    private static (string title, List<(string key, string value)> entries) ParseEntries(string raw)
    {
        var entries = new List<(string key, string value)>();
        string title = "";

        // 1. Extract leading title marker (e.g. "DEADLOCK VICTIM IN STOREDPROCEDURE:")
        var leadingMatch = Regex.Match(raw, @"^(DEADLOCK VICTIM [^:]+:|SUCCESSFUL [^:]+:)\s*", RegexOptions.IgnoreCase);
        // The title keeps its words but loses the trailing colon and spaces, e.g. "DEADLOCK VICTIM
        // IN STOREDPROCEDURE".
        if (leadingMatch.Success)
        {
            title = leadingMatch.Groups[1].Value.Trim(' ', ':');
            raw = raw.Substring(leadingMatch.Length);
        }

        // 2. Split by delimiters (or manually inserted field breaks in blocking processes)
        string[] rawPieces;
        // Only text containing "*|-" is split on delimiters. Other text is split on line breaks,
        // both original ones and those inserted before known field names.
        if (raw.Contains("*|-"))
        {
            rawPieces = DelimiterRegex.Split(raw);
        }
        else
        {
            // For non-delimited deadlock/blocking XMLs, pre-process raw string by
            // inserting newlines before common SQL Server report keys.
            // This guarantees SQL properties (like blocked_process, query, etc.) are separated.
            string preprocessed = BlockingFieldBreaks.Replace(raw, "\n$2");
            rawPieces = preprocessed.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        foreach (var piece in rawPieces)
        {
            // This trim also strips a leading '-' or a trailing '|', '*' or '^' from real values.
            var clean = piece.Trim(' ', '\t', '\r', '\n', '*', '|', '^', '-');
            if (string.IsNullOrWhiteSpace(clean)) continue;
            
            // Skip standalone markers like *|-|I|*, etc.
            var lower = clean.ToLowerInvariant();
            // A piece that is only "i", "none" or "null" is a leftover marker, not content.
            if (lower == "i" || lower == "none" || lower == "null" || lower == "**") continue;

            // Parse KeyValue pair: "KeyName (123): Value..."
            var m = KeyValueRegex.Match(clean);
            if (m.Success)
            {
                string key = m.Groups[1].Value.Trim();
                string val = m.Groups[2].Value.Trim();

                // Skip empty/None/Null values
                if (string.IsNullOrWhiteSpace(val) || val.Equals("none", StringComparison.OrdinalIgnoreCase) || val.Equals("null", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Format Key: Title Case, underscores to spaces, SPID uppercase
                string formattedKey = FormatKey(key);
                entries.Add((formattedKey, val));
            }
            else
            {
                entries.Add(("", clean));
            }
        }

        return (title, entries);
    }

    /// <summary>
    /// Underscores become spaces, whitespace runs collapse, and each word is capitalised with the
    /// rest lower-cased. Known abbreviations are upper-cased. E.g. "LAST_TRAN_STARTED_DATETIME"
    /// gives "Last Tran Started Datetime", and "spid" gives "SPID".
    /// </summary>
    private static string FormatKey(string key)
    {
        // Replace underscores with spaces
        string decoded = key.Replace('_', ' ').Trim();
        
        // Collapse multiple spaces
        decoded = Regex.Replace(decoded, @"\s+", " ");

        // Title case each word
        var parts = decoded.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            if (p.Equals("spid", StringComparison.OrdinalIgnoreCase)) parts[i] = "SPID";
            else if (p.Equals("id", StringComparison.OrdinalIgnoreCase)) parts[i] = "ID";
            else if (p.Equals("db", StringComparison.OrdinalIgnoreCase)) parts[i] = "DB";
            else if (p.Equals("sql", StringComparison.OrdinalIgnoreCase)) parts[i] = "SQL";
            else if (p.Equals("rid", StringComparison.OrdinalIgnoreCase)) parts[i] = "RID";
            else if (p.Equals("cpu", StringComparison.OrdinalIgnoreCase)) parts[i] = "CPU";
            else if (p.Length > 0) parts[i] = char.ToUpperInvariant(p[0]) + (p.Length > 1 ? p.Substring(1).ToLowerInvariant() : "");
        }
        return string.Join(" ", parts);
    }
}
