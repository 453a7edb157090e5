/*
 * Builds an in-memory catalog of query entries at construction and serves lookups from it. It
 * reads a JSON file in the content root first, and falls back to a tab-separated text file one
 * directory above it. A single lock guards the list, so a reload and the readers never interleave.
 * GetAll, Search and GetSections return new lists rather than the live one. Load errors are
 * logged, not thrown, so a failed load leaves the catalog empty or partly filled.
 */
using System.Text.Json;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public class QueryCatalogService : IQueryCatalogService
{
    private readonly IHostEnvironment _env;
    private readonly ILogger<QueryCatalogService> _logger;
    private readonly List<CatalogEntry> _catalog = new();
    private readonly object _lock = new();

    public QueryCatalogService(IHostEnvironment env, ILogger<QueryCatalogService> logger)
    {
        _env = env;
        _logger = logger;
        LoadCatalog();
    }

    private void LoadCatalog()
    {
        lock (_lock)
        {
            // Clearing first means that if both sources are missing or fail, the catalog ends up
            // empty rather than keeping entries from an earlier load.
            _catalog.Clear();

            // Try JSON first
            var jsonPath = Path.Combine(_env.ContentRootPath, "query_catalog.json");
            if (File.Exists(jsonPath))
            {
                try
                {
                    var json = File.ReadAllText(jsonPath);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var entries = JsonSerializer.Deserialize<List<CatalogJsonModel>>(json, options);
                    // A JSON document that is just null gives null here and falls through to the
                    // text file. An empty array counts as a successful load of zero entries, and
                    // the text file is not tried.
                    if (entries != null)
                    {
                        foreach (var e in entries)
                        {
                            // Null strings become empty, and Section becomes "General", so Search
                            // can call ToLowerInvariant without null checks. Ids are copied as
                            // they are with no duplicate check, so GetById returns the first
                            // match.
                            _catalog.Add(new CatalogEntry
                            {
                                Id = e.Id,
                                Section = e.Section ?? "General",
                                Purpose = e.Purpose ?? "",
                                QueryProcName = e.Query_Proc_Name ?? "",
                                FromDateParam = e.From_Date_Param ?? "",
                                ToDateParam = e.To_Date_Param ?? "",
                                SourceFileLine = e.Source_File_Line ?? "",
                                Notes = e.Notes ?? "",
                                ExampleCommand = e.Example_Command ?? "",
                                ValidationResult = e.Validation_Result ?? "",
                                WhyThisMatters = e.Why_This_Matters ?? ""
                            });
                        }
                        _logger.LogInformation("Loaded {Count} catalog entries from {Path}", _catalog.Count, jsonPath);
                        // Returning here skips the text fallback. A read or parse exception
                        // instead reaches the catch block and then the text file.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load catalog from JSON: {Path}", jsonPath);
                }
            }

            // Try text file
            var txtPath = Path.Combine(_env.ContentRootPath, "..", "SQLPlanner_Query_Catalog_FromTo_Dates.txt");
            // The text catalog sits in the parent of the content root, not in the content root
            // itself.
            if (File.Exists(txtPath))
            {
                try
                {
                    // If this throws partway through, the rows added before the failing line stay
                    // in the catalog.
                    LoadFromTextFile(txtPath);
                    _logger.LogInformation("Loaded {Count} catalog entries from text catalog: {Path}", _catalog.Count, txtPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load catalog from text: {Path}", txtPath);
                }
            }
        }
    }

    private void LoadFromTextFile(string txtPath)
    {
        var lines = File.ReadAllLines(txtPath);
        // Skip header row
        if (lines.Length <= 1) return;
        
        string currentSection = "General";
        // Ids run 1, 2, 3 over data rows only. Section heading rows do not consume an id.
        int id = 1;
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;

            var parts = line.Split('\t'); // TSV splitting
            var firstCol = parts.Length > 0 ? parts[0].Trim('"', ' ') : "";
            var procName = parts.Length > 1 ? parts[1].Trim('"', ' ') : "";
            
            // A line without a procedure name that looks like a heading starts a new section
            if (string.IsNullOrEmpty(procName))
            {
                // Only a row with no second column counts as a heading. For example, "Sales --
                // Monthly" on its own sets the section for the rows after it. A row with no
                // procedure and neither "--" nor "(" is still added, with an empty QueryProcName.
                if (firstCol.Contains("--") || firstCol.Contains("("))
                {
                    currentSection = firstCol;
                    continue;
                }
            }

            _catalog.Add(new CatalogEntry
            {
                Id = id++,
                Section = currentSection,
                Purpose = firstCol,
                QueryProcName = procName,
                FromDateParam = parts.Length > 2 ? parts[2].Trim('"', ' ') : "",
                ToDateParam = parts.Length > 3 ? parts[3].Trim('"', ' ') : "",
                SourceFileLine = parts.Length > 4 ? parts[4].Trim('"', ' ') : "",
                Notes = parts.Length > 5 ? parts[5].Trim('"', ' ') : "",
                ExampleCommand = parts.Length > 6 ? parts[6].Trim('"', ' ') : "",
                ValidationResult = parts.Length > 7 ? parts[7].Trim('"', ' ') : "",
                WhyThisMatters = parts.Length > 8 ? parts[8].Trim('"', ' ') : ""
            });
        }
    }

    public IReadOnlyList<CatalogEntry> GetAll()
    {
        // The copy is made under the lock, so callers can enumerate it safely while a reload runs.
        lock (_lock) { return _catalog.ToList(); }
    }

    public IReadOnlyList<CatalogEntry> Search(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return GetAll();
        // The match is a case-insensitive substring test over five fields. For example, "SALES"
        // matches a Purpose of "Monthly sales report".
        var q = query.ToLowerInvariant();
        lock (_lock)
        {
            return _catalog.Where(c =>
                c.Purpose.ToLowerInvariant().Contains(q) ||
                c.QueryProcName.ToLowerInvariant().Contains(q) ||
                c.Section.ToLowerInvariant().Contains(q) ||
                c.WhyThisMatters.ToLowerInvariant().Contains(q) ||
                c.Notes.ToLowerInvariant().Contains(q)
            ).ToList();
        }
    }

    public CatalogEntry? GetById(int id)
    {
        // Returns null when no entry has this id.
        lock (_lock) { return _catalog.FirstOrDefault(c => c.Id == id); }
    }

    public IReadOnlyList<string> GetSections()
    {
        // Distinct uses ordinal string equality, so "Sales" and "sales" are listed as separate
        // sections.
        lock (_lock) { return _catalog.Select(c => c.Section).Distinct().ToList(); }
    }

    /// <summary>
    /// The load runs synchronously on the caller's thread. The result is always true, even when
    /// both sources failed and the catalog is empty.
    /// </summary>
    public Task<bool> ReloadAsync()
    {
        LoadCatalog();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The underscored names match JSON keys such as "query_proc_name" because the deserializer
    /// ignores case, but the underscores themselves must still be present.
    /// </summary>
    private class CatalogJsonModel
    {
        public int Id { get; set; }
        public string? Section { get; set; }
        public string? Purpose { get; set; }
        public string? Query_Proc_Name { get; set; }
        public string? From_Date_Param { get; set; }
        public string? To_Date_Param { get; set; }
        public string? Source_File_Line { get; set; }
        public string? Notes { get; set; }
        public string? Example_Command { get; set; }
        public string? Validation_Result { get; set; }
        public string? Why_This_Matters { get; set; }
    }
}
