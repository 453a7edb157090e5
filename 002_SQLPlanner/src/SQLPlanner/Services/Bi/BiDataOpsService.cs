/*
 * Applies filter, sort and top-N steps in memory to a query result. FromChartConfig pulls the
 * "dataOps" object out of a chart's JSON config. Apply accepts that object as a JsonElement, as
 * JSON text or as any serializable value, and runs its steps on copied rows in a fixed order:
 * every filter, then the sort keys, then the row limit. MatchesFilter and SortKey decide how
 * single cells compare.
 */
using System.Text.Json;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

public static class BiDataOpsService
{
    /// <summary>
    /// Returns a detached clone of the "dataOps" object. It returns null when the config is empty,
    /// is not valid JSON, lacks that property or holds a non-object there; parse errors are
    /// swallowed.
    /// </summary>
    public static object? FromChartConfig(string? chartConfigJson)
    {
        if (string.IsNullOrEmpty(chartConfigJson))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(chartConfigJson);
            if (doc.RootElement.TryGetProperty("dataOps", out var ops) &&
                ops.ValueKind == JsonValueKind.Object)
                return ops.Clone();
        }
        catch
        {
        }

        return null;
    }

    public static BiExecResult? Apply(BiExecResult? src, object? opsRaw)
    {
        if (src == null || !string.IsNullOrEmpty(src.ErrorMessage) || opsRaw == null)
            return src;

        JsonElement ops;
        try
        {
            if (opsRaw is JsonElement je)
                ops = je;
            else if (opsRaw is string txt)
            {
                if (string.IsNullOrWhiteSpace(txt))
                    return src;
                using var doc = JsonDocument.Parse(txt);
                ops = doc.RootElement.Clone();
            }
            else
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(opsRaw));
                ops = doc.RootElement.Clone();
            }
        }
        catch
        {
            // Unreadable ops text drops the data operations and returns the source result as it
            // is.
            return src;
        }

        if (ops.ValueKind != JsonValueKind.Object)
            return src;

        var rows = src.Rows.Select(r => r.ToList()).ToList();
        // Column names map to positions ignoring case, so a filter on "region" finds the column
        // "Region".
        var colIndex = src.Columns
            .Select((c, i) => (c, i))
            .ToDictionary(x => x.c, x => x.i, StringComparer.OrdinalIgnoreCase);

        if (ops.TryGetProperty("filters", out var filters) && filters.ValueKind == JsonValueKind.Array)
        {
            // Each filter runs over the rows the previous one kept, so every filter must match. A
            // filter naming no known column is skipped, and a missing op defaults to eq.
            foreach (var flt in filters.EnumerateArray())
            {
                var col = flt.TryGetProperty("column", out var c) ? c.GetString() : null;
                var op = flt.TryGetProperty("op", out var o) ? o.GetString() : "eq";
                var val = flt.TryGetProperty("value", out var v) ? v.ToString() : null;
                if (col == null || !colIndex.TryGetValue(col, out var idx))
                    continue;

                rows = rows.Where(r =>
                {
                    var cell = idx < r.Count ? r[idx] : null;
                    return MatchesFilter(cell, op, val);
                }).ToList();
            }
        }

        if (ops.TryGetProperty("sort", out var sort) && sort.ValueKind == JsonValueKind.Array)
        {
            // Keys naming unknown columns are dropped, and any dir other than "desc" sorts
            // ascending.
            var keys = sort.EnumerateArray()
                .Select(s =>
                {
                    var col = s.TryGetProperty("column", out var c) ? c.GetString() : null;
                    var dir = s.TryGetProperty("dir", out var d) ? d.GetString() : "asc";
                    return (col, dir);
                })
                .Where(s => s.col != null && colIndex.ContainsKey(s.col))
                .ToList();

            if (keys.Count > 0)
            {
                IOrderedEnumerable<List<object?>>? ordered = null;
                foreach (var (col, dir) in keys)
                {
                    var idx = colIndex[col!];
                    var desc = string.Equals(dir, "desc", StringComparison.OrdinalIgnoreCase);
                    // The first key starts the ordering and later keys only break ties through
                    // ThenBy, so the sort array is in priority order.
                    ordered = ordered == null
                        ? desc
                            ? rows.OrderByDescending(r => SortKey(idx < r.Count ? r[idx] : null))
                            : rows.OrderBy(r => SortKey(idx < r.Count ? r[idx] : null))
                        : desc
                            ? ordered.ThenByDescending(r => SortKey(idx < r.Count ? r[idx] : null))
                            : ordered.ThenBy(r => SortKey(idx < r.Count ? r[idx] : null));
                }

                if (ordered != null)
                    rows = ordered.ToList();
            }
        }

        // Only a positive topN smaller than the row count trims rows. Because this runs after
        // sorting, it keeps the first N sorted rows.
        if (ops.TryGetProperty("topN", out var topNEl) && topNEl.TryGetInt32(out var topN) &&
            topN > 0 && rows.Count > topN)
            rows = rows.Take(topN).ToList();

        return new BiExecResult
        {
            Columns = src.Columns,
            Rows = rows,
            ErrorMessage = src.ErrorMessage,
            Truncated = src.Truncated,
            RowCap = src.RowCap,
            Notice = src.Notice,
            FromCache = src.FromCache,
            AsOfMs = src.AsOfMs,
        };
    }

    /// <summary>
    /// Returns a tuple (group, number, text) so that mixed cells compare in one ordering. Numbers
    /// and numeric strings fall in group 0 by value; nulls (as empty text) and other text fall in
    /// group 1 by text. In ascending order the cells "b", 3, null, "10" become (1,0,"b"), (0,3,""),
    /// (1,0,""), (0,10,"") and sort as 3, "10", null, "b".
    /// </summary>
    private static IComparable SortKey(object? v)
    {
        if (v == null)
            return (1, 0.0, "");
        if (v is double or int or long or decimal or float)
            return (0, Convert.ToDouble(v), "");
        if (double.TryParse(Convert.ToString(v), out var d))
            return (0, d, "");
        return (1, 0.0, Convert.ToString(v) ?? "");
    }

    /// <summary>
    /// Compares as numbers only when both the cell and the value parse as doubles. Otherwise eq and
    /// neq compare text ignoring case, and gt, gte, lt and lte return false. For example, the cell
    /// "10" with gt "9" is true numerically. A null value in contains or startswith matches every
    /// row, and an unknown op keeps the row.
    /// </summary>
    private static bool MatchesFilter(object? cell, string? op, string? val)
    {
        var s = cell?.ToString() ?? "";
        double.TryParse(s, out var n);
        double.TryParse(val, out var num);
        var numeric = double.TryParse(s, out _) && double.TryParse(val, out _);

        return (op ?? "eq").ToLowerInvariant() switch
        {
            "eq" => numeric ? n == num : string.Equals(s, val, StringComparison.OrdinalIgnoreCase),
            "neq" => numeric ? n != num : !string.Equals(s, val, StringComparison.OrdinalIgnoreCase),
            "gt" => numeric && n > num,
            "gte" => numeric && n >= num,
            "lt" => numeric && n < num,
            "lte" => numeric && n <= num,
            "contains" => s.Contains(val ?? "", StringComparison.OrdinalIgnoreCase),
            "startswith" => s.StartsWith(val ?? "", StringComparison.OrdinalIgnoreCase),
            _ => true,
        };
    }
}
