using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace SQLPlanner.Services.Bi;

public class BiNote
{
    public string Id { get; set; } = "";
    /// <summary>The dashboard this note belongs to. 0 = a note not bound to any dashboard;
    /// such notes are listed for every dashboard.</summary>
    public int DashboardId { get; set; }
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string CreatedBy { get; set; } = "";
}

/// <summary>
/// JSON-file store for notes pinned to chart points.
///
/// LOCATION: App_Data/bi-notes.json under the site's content root.
/// </summary>
public class BiNotesStore
{
    private readonly string _file;
    /// <summary>
    /// Static, so every instance in the process shares one lock. Each read-modify-write of the file
    /// holds it, or two saves could each rewrite the file and one would drop the other's change.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    public const int MaxText = 500;

    public BiNotesStore(IWebHostEnvironment env)
    {
        var dir = Path.Combine(env.ContentRootPath, "App_Data");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "bi-notes.json");
    }

    private async Task<List<BiNote>> ReadAsync()
    {
        // A missing file reads as no notes; the first save creates it.
        if (!File.Exists(_file)) return [];
        try
        {
            await using var fs = File.OpenRead(_file);
            return await JsonSerializer.DeserializeAsync<List<BiNote>>(fs) ?? [];
        }
        catch (JsonException) { return []; }   // a corrupt file never takes the page down
    }

    private async Task WriteAsync(List<BiNote> notes)
    {
        // Write the new copy beside the old one then swap it in: a crash mid-write can never
        // leave a truncated file.
        var tmp = _file + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(notes, Opts));
        File.Move(tmp, _file, true);
    }

    public async Task<List<BiNote>> ListAsync(int dashboardId)
    {
        await Gate.WaitAsync();
        try { return (await ReadAsync()).Where(n => n.DashboardId == 0 || n.DashboardId == dashboardId).ToList(); }
        finally { Gate.Release(); }
    }

    /// <summary>Insert (new id) or update (existing id). Returns the saved note.</summary>
    public async Task<BiNote> SaveAsync(string? id, string label, string text, int dashboardId, string user)
    {
        label = (label ?? "").Trim();
        text = (text ?? "").Trim();
        if (label.Length == 0) throw new InvalidOperationException("The note has no chart point.");
        if (text.Length == 0) throw new InvalidOperationException("Type the note text.");
        // Over-long input is cut silently rather than rejected: text to MaxText (500) characters,
        // label to 200.
        if (text.Length > MaxText) text = text[..MaxText];
        if (label.Length > 200) label = label[..200];

        await Gate.WaitAsync();
        try
        {
            var all = await ReadAsync();
            // An unknown id inserts a new note with a fresh id instead of failing. CreatedUtc and
            // CreatedBy are set only on insert.
            var existing = string.IsNullOrEmpty(id) ? null : all.FirstOrDefault(n => n.Id == id);
            if (existing is null)
            {
                existing = new BiNote { Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow, CreatedBy = user };
                all.Add(existing);
            }
            existing.Label = label;
            existing.Text = text;
            // Negative ids clamp to 0, which makes the note show on every dashboard.
            existing.DashboardId = Math.Max(0, dashboardId);
            await WriteAsync(all);
            return existing;
        }
        finally { Gate.Release(); }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        await Gate.WaitAsync();
        try
        {
            var all = await ReadAsync();
            var removed = all.RemoveAll(n => n.Id == id);
            // When nothing was removed, the file is left untouched.
            if (removed > 0) await WriteAsync(all);
            return removed > 0;
        }
        finally { Gate.Release(); }
    }
}
