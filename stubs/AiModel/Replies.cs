// The AI model stand-in's replies, each made from the messages it was sent: a dashboard (JSON) from the catalog lines
// of the prompt whose words match the question, a JSON analysis when the instructions ask for one, else text.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AiModelStandIn;

public static class Replies
{
    const string CatalogHeader = "Catalog (Id | Section | Purpose | Example):";
    static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "are", "was", "were", "what", "which", "who", "why", "how", "show", "give", "list", "from",
        "with", "all", "any", "this", "that", "these", "last", "over", "about", "into", "per", "there", "has", "have", "does", "did"
    };

    /// <summary>
    /// Replies are built by fixed rules, so the same messages always give the same text, where a
    /// real model samples its output. The model name only appears in the chat reply.
    /// </summary>
    public static string Answer(List<(string Role, string Content)> messages, string model)
    {
        var system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content));
        var user = messages.LastOrDefault(m => m.Role == "user").Content ?? "";
        if (user.Contains(CatalogHeader)) return Dashboard(system, user);
        if (user.Contains("JSON object") || system.Contains("Return STRICT JSON")) return Analysis(user);
        return Chat(system, user, messages.Count(m => m.Role != "system") - 1, model);
    }

    /// <summary>Rough token count: words and punctuation marks.</summary>
    public static int Tokens(string text) => Regex.Matches(text ?? "", @"\w+|[^\w\s]").Count;

    /// <summary>Lower-case word stems of at least three letters, stop words left out ("jobs" and "job" match).</summary>
    static HashSet<string> Stems(string text)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+"))
        {
            var w = m.Value;
            if (w.Length < 3 || StopWords.Contains(w)) continue;
            if (w.EndsWith("ies")) w = w[..^3] + "y";
            else if (w.EndsWith('s') && !w.EndsWith("ss")) w = w[..^1];
            set.Add(w);
        }
        return set;
    }

    static string Dashboard(string system, string user)
    {
        var question = Regex.Match(user, @"^Question:\s*(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var max = Regex.Match(system, @"at most (\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 6;
        var words = Stems(question);
        var entries = new List<(int Id, string Purpose, string Example, int Score)>();
        foreach (var line in user[(user.IndexOf(CatalogHeader) + CatalogHeader.Length)..].Split('\n'))
        {
            var parts = line.Trim().Split(" | ", 4);
            if (parts.Length < 4 || !int.TryParse(parts[0], out var id)) continue;
            int score = Stems(parts[1] + " " + parts[2]).Count(words.Contains);
            if (score > 0) entries.Add((id, parts[2], parts[3], score));
        }
        var picked = entries.OrderByDescending(e => e.Score).ThenBy(e => e.Id).Take(max).ToList();
        return JsonSerializer.Serialize(new
        {
            title = question.Length == 0 ? "Dashboard" : question,
            summary = picked.Count == 0
                ? $"No catalog query matches the words of the question ({string.Join(", ", words)})."
                : $"{picked.Count} catalog quer{(picked.Count == 1 ? "y matches" : "ies match")} the words of the question ({string.Join(", ", words)}).",
            widgets = picked.Select(e => new
            {
                title = e.Purpose,
                chartType = Regex.IsMatch(e.Purpose, @"\b(trend|per (day|hour|minute))\b", RegexOptions.IgnoreCase) ? "line" : "table",
                catalogId = e.Id,
                sql = e.Example
            })
        });
    }

    /// <summary>
    /// Confidence, suggestedSql, rewriteOffered, changes, estimatedImprovementPct, risks and
    /// validation are fixed values, where a model would fill them from its own reading. Only
    /// verdict, thinking, summary, rootCauses and indexes depend on the evidence.
    /// </summary>
    static string Analysis(string evidence)
    {
        var lines = evidence.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var findings = lines.Where(l => Regex.IsMatch(l, @"^\[\w+\]")).ToList();
        return JsonSerializer.Serialize(new
        {
            verdict = findings.Count > 0 ? "Act on the first finding: " + findings[0] : "The evidence holds no finding to act on.",
            confidence = "low",
            thinking = findings.Take(6),
            summary = $"Read from the {lines.Count} lines of evidence sent, {findings.Count} of them findings.",
            rootCauses = findings.Take(4).Select(f => new { issue = f, evidence = "the finding line of the evidence", impact = "" }),
            suggestedSql = "",
            rewriteOffered = false,
            changes = Array.Empty<object>(),
            estimatedImprovementPct = 0,
            improvementBasis = "No measurement was made.",
            indexes = lines.Where(l => l.StartsWith("CREATE INDEX", StringComparison.OrdinalIgnoreCase)),
            risks = Array.Empty<string>(),
            validation = new[] { "Run the statement again and compare its elapsed time." }
        });
    }

    static string Chat(string system, string question, int earlierTurns, string model)
    {
        var lines = system.Split('\n').Select(l => l.Trim()).ToList();
        int start = lines.FindIndex(l => l.StartsWith("===") || l.StartsWith("---"));
        var context = start < 0 ? lines : lines.Skip(start).ToList();
        var sections = context.Select(l => Regex.Match(l, @"^---\s*(.+?)\s*---$")).Where(x => x.Success).Select(x => x.Groups[1].Value).ToList();
        var words = Stems(question);
        // A line answers when it names a word of the question, or stands under a section header that does.
        var matching = new List<string>();
        bool sectionMatches = false;
        foreach (var l in context)
        {
            if (l.StartsWith("---") || l.StartsWith("===")) { sectionMatches = Stems(l).Overlaps(words); continue; }
            if (l.Length > 0 && matching.Count < 12 && (sectionMatches || Stems(l).Overlaps(words))) matching.Add(l);
        }

        var sb = new StringBuilder();
        sb.AppendLine($"You asked: \"{question.Trim()}\" ({model}, a stand-in model, answers from what it was sent).");
        sb.AppendLine(sections.Count > 0
            ? $"The server data I was sent covers: {string.Join(", ", sections)}."
            : "No server data was sent with the question.");
        if (matching.Count > 0)
        {
            sb.AppendLine("What it says on your question:");
            foreach (var l in matching) sb.AppendLine("- " + l);
        }
        else sb.AppendLine($"None of it mentions {string.Join(", ", words)}.");
        if (earlierTurns > 0) sb.AppendLine($"This follows {earlierTurns} earlier message(s) of our conversation.");
        return sb.ToString().TrimEnd();
    }
}
