/*
 * Stores uploaded delimited text files in a data folder under the content root and turns a stored
 * file into a tabular BiExecResult. SaveAsync returns a generated file name, which a dashboard
 * widget's chart config or a marker-prefixed dataset query later refers to. Both of those paths
 * read the file name, delimiter and header flag from JSON and then call RunAsync. RunAsync
 * resolves the name inside the folder, picks the delimiter from the first line, parses with a
 * quote-aware state machine, and pads and caps the rows.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

public class BiFileSourceService
{
    /// <summary>
    /// Query text starting with this prefix is treated as a file dataset, and everything after the
    /// prefix is parsed as JSON.
    /// </summary>
    public const string FileMarker = "#FILE#";
    private static readonly string[] AllowedExt = { ".csv", ".tsv", ".tab", ".txt" };
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes, checked against the upload's reported length before
    /// anything is written.
    /// </summary>
    private const long MaxBytes = 25L * 1024 * 1024;

    private readonly string _dir;
    private readonly BiDashboardService _dashboards;

    public BiFileSourceService(IHostEnvironment env, BiDashboardService dashboards)
    {
        _dir = Path.Combine(env.ContentRootPath, "App_Data", "BiDataFiles");
        // CreateDirectory does nothing when the folder already exists, so each construction can
        // call it.
        Directory.CreateDirectory(_dir);
        _dashboards = dashboards;
    }

    /// <summary>Saves an uploaded delimited file under a safe generated name; returns that name.</summary>
    public async Task<string> SaveAsync(IFormFile file)
    {
        if (file == null || file.Length == 0) throw new InvalidOperationException("No file was uploaded.");
        if (file.Length > MaxBytes) throw new InvalidOperationException("That file is larger than 25 MB.");
        // The extension is lowercased before the check and reused in the saved name, so "Data.CSV"
        // passes and is stored with ".csv".
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (!AllowedExt.Contains(ext)) throw new InvalidOperationException("Only .csv, .tsv, .tab or .txt files are allowed.");

        // Keep only a tidy base name + our extension; the rest is a timestamp so names never clash or inject junk.
        var baseName = Regex.Replace(Path.GetFileNameWithoutExtension(file.FileName), @"[^A-Za-z0-9_-]", "_");
        if (baseName.Length > 40) baseName = baseName.Substring(0, 40);
        // Because the regex replaces characters rather than removing them, this is reached only
        // when the original base name was empty, as in an upload named ".csv".
        if (baseName.Length == 0) baseName = "data";
        // For example, "sales report.csv" becomes "sales_report_" followed by the millisecond
        // timestamp and ".csv".
        var name = $"{baseName}_{DateTime.Now:yyyyMMddHHmmssfff}{ext}";
        var dest = Path.Combine(_dir, name);
        await using (var fs = new FileStream(dest, FileMode.Create))
            await file.CopyToAsync(fs);
        return name;
    }

    private string? ResolvePath(string? fileName)
    {
        // A null name becomes "", which combines to the folder itself; File.Exists is false for a
        // directory, so the result is null.
        var leaf = Path.GetFileName(fileName ?? ""); // strip any directory so only files in the data folder are read
        var full = Path.Combine(_dir, leaf);
        return System.IO.File.Exists(full) ? full : null;
    }

    /// <summary>Reads + parses a stored file, honouring the chosen delimiter and header flag.</summary>
    public async Task<BiExecResult> RunAsync(string? fileName, string? delimiter, bool hasHeader, int limit)
    {
        var path = ResolvePath(fileName);
        if (path == null) return new BiExecResult { ErrorMessage = "The data file was not found on the server. Re-upload it." };
        // A zero or negative limit falls back to 5000 rows.
        if (limit <= 0) limit = 5000;

        var text = await System.IO.File.ReadAllTextAsync(path);
        var lines = SplitLines(text);
        // Only the first physical line is used for delimiter detection; SplitLines is not used for
        // parsing.
        var delim = ResolveDelimiter(delimiter, lines.Count > 0 ? lines[0] : "");
        var all = ParseDelimited(text, delim);
        var result = new BiExecResult();
        if (all.Count == 0) return result;

        // The widest row sets the column count, so shorter rows are padded with null when they are
        // copied below.
        var colCount = all.Max(r => r.Count);
        List<List<string>> data;
        if (hasHeader)
        {
            var header = all[0];
            for (var i = 0; i < colCount; i++)
                result.Columns.Add(i < header.Count && !string.IsNullOrWhiteSpace(header[i]) ? header[i] : $"Column{i + 1}");
            data = all.Skip(1).ToList();
        }
        else
        {
            for (var i = 0; i < colCount; i++) result.Columns.Add($"Column{i + 1}");
            data = all;
        }

        // The comparison uses data rows after the header is removed: 5001 data rows with limit
        // 5000 gives Truncated true and 5000 returned rows.
        result.Truncated = data.Count > limit;
        result.RowCap = limit;
        foreach (var row in data.Take(limit))
        {
            var rr = new List<object?>(colCount);
            for (var i = 0; i < colCount; i++) rr.Add(i < row.Count ? row[i] : null);
            result.Rows.Add(rr);
        }
        return result;
    }

    /// <summary>Runs a widget's file source — looks the widget up in the owning dashboard and reads its fileSource.</summary>
    public async Task<BiExecResult> RunForWidgetAsync(long widgetId, int dashboardId, int limit)
    {
        var widgets = await _dashboards.GetWidgetsAsync(dashboardId);
        // The widget is looked up only among this dashboard's widgets, so an id belonging to
        // another dashboard gets the error below.
        var w = widgets.FirstOrDefault(x => x.WidgetId == widgetId);
        if (w == null) return new BiExecResult { ErrorMessage = "That widget is not part of this report." };
        var src = ExtractFileSource(w.ChartConfigJson);
        if (src == null) return new BiExecResult { ErrorMessage = "This widget is not a file data source." };
        return await RunAsync(src.Value.FileName, src.Value.Delimiter, src.Value.HasHeader, limit);
    }

    /// <summary>Runs a file dataset query of the form "#FILE#{ ...fileSource JSON... }"; returns null when
    /// the query text is not a file marker.</summary>
    public async Task<BiExecResult?> RunDatasetMarkerAsync(string queryText, int limit)
    {
        if (string.IsNullOrEmpty(queryText) || !queryText.StartsWith(FileMarker, StringComparison.Ordinal)) return null;
        try
        {
            var json = queryText.Substring(FileMarker.Length);
            using var doc = JsonDocument.Parse(json);
            var src = doc.RootElement;
            var fileName = src.TryGetProperty("fileName", out var fn) ? fn.GetString() : null;
            var delimiter = src.TryGetProperty("delimiter", out var dl) ? dl.GetString() : "auto";
            // Only a JSON literal true counts; a missing property or the string "true" both give
            // false.
            var hasHeader = src.TryGetProperty("hasHeader", out var hh) && hh.ValueKind == JsonValueKind.True;
            return await RunAsync(fileName, delimiter, hasHeader, limit);
        }
        catch (Exception ex)
        {
            // This catch also covers exceptions thrown while awaiting RunAsync, such as read
            // failures, not only JSON errors.
            return new BiExecResult { ErrorMessage = "Invalid file dataset definition: " + ex.Message };
        }
    }

    // ---------------------------------------------------------------- parsing

    private static (string? FileName, string? Delimiter, bool HasHeader)? ExtractFileSource(string? chartConfigJson)
    {
        if (string.IsNullOrEmpty(chartConfigJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(chartConfigJson);
            if (!doc.RootElement.TryGetProperty("fileSource", out var fs)) return null;
            var fn = fs.TryGetProperty("fileName", out var a) ? a.GetString() : null;
            var del = fs.TryGetProperty("delimiter", out var b) ? b.GetString() : "auto";
            var hdr = fs.TryGetProperty("hasHeader", out var c) && c.ValueKind == JsonValueKind.True;
            return (fn, del, hdr);
        }
        catch { return null; }
    }

    private static List<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n').ToList();

    private static char ResolveDelimiter(string? delimiter, string firstLine)
    {
        // Named delimiters match case-insensitively; null, "auto" or any other value falls through
        // to detection.
        switch ((delimiter ?? "").ToLowerInvariant())
        {
            case "tab": return '\t';
            case "comma": return ',';
            case "semicolon": return ';';
            case "pipe": return '|';
        }
        // auto: tab if present and at least as frequent as the others; then semicolon or pipe if more frequent than comma
        int tab = firstLine.Count(c => c == '\t'), semi = firstLine.Count(c => c == ';'),
            pipe = firstLine.Count(c => c == '|'), comma = firstLine.Count(c => c == ',');
        // Tab wins ties, so "a\tb,c" gives tab; for "a;b;c,d" semicolons (2) beat commas (1), so
        // the result is ';'.
        if (tab > 0 && tab >= semi && tab >= pipe && tab >= comma) return '\t';
        if (semi > comma) return ';';
        if (pipe > comma) return '|';
        return ','; // comma wins by default, including for single-column or empty files
    }

    /// <summary>RFC 4180-ish parser: quoted fields (with embedded delimiters/newlines and doubled "" escapes)
    /// and both \n / \r\n line endings.</summary>
    private static List<List<string>> ParseDelimited(string text, char delim)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;
        int i = 0, n = text.Length;
        while (i < n)
        {
            char ch = text[i];
            // Inside quotes, delimiters, \r and \n are kept as field text; only a quote can end
            // the quoted section.
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A quote followed by another quote is one literal quote; a lone quote closes
                    // the section and the field continues, so ab"c,d"e yields the single field
                    // abc,de.
                    if (i + 1 < n && text[i + 1] == '"') { field.Append('"'); i += 2; } // escaped quote
                    else { inQuotes = false; i++; }
                }
                else { field.Append(ch); i++; }
            }
            else if (ch == '"') { inQuotes = true; i++; }
            else if (ch == delim) { row.Add(field.ToString()); field.Clear(); i++; }
            else if (ch == '\r') { i++; }
            else if (ch == '\n') { row.Add(field.ToString()); field.Clear(); rows.Add(row); row = new List<string>(); i++; }
            else { field.Append(ch); i++; }
        }
        // This flushes a final record that has no trailing newline; text ending in \n leaves both
        // the field and the row empty, so nothing extra is added.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        // A trailing blank line leaves one empty record behind — drop it.
        if (rows.Count > 0 && rows[^1].Count == 1 && rows[^1][0].Length == 0)
            rows.RemoveAt(rows.Count - 1);
        return rows;
    }
}
