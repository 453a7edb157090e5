using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace SQLPlanner.Services.Bi;

using System.Globalization;

/// <summary>
/// Report parameters: typed, named placeholders that let one report serve many slices of the
/// data. A parameter is referenced in a query as @Name; before the query runs, each reference
/// is bound to the supplied value (or the parameter's default), and multi-valued parameters are
/// expanded into one placeholder per selected value.
/// </summary>
public class BiParamStore
{
    /// <summary>
    /// Must name every column Read pulls out, or Read fails at run time on the missing one.
    /// </summary>
    private const string Cols =
        "ParamId,DashboardId,ParamName,DataType,DefaultValue,Label,SqlQueryForLookup,LookupConnectionId,IsRequired,AllowMultiple,SortOrder";

    private readonly BiSqlExecutor _executor;
    private readonly BiConnectionService _connections;
    private readonly string _cs;

    public BiParamStore(Microsoft.Extensions.Configuration.IConfiguration configuration,
        BiSqlExecutor executor, BiConnectionService connections)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _executor = executor;
        _connections = connections;
    }

    private static Models.BiParameter Read(SqlDataReader r) => new()
    {
        ParamId = Convert.ToInt64(r["ParamId"]),
        DashboardId = Convert.ToInt32(r["DashboardId"]),
        ParamName = r["ParamName"] as string ?? "",
        DataType = r["DataType"] as string ?? "string",
        DefaultValue = r["DefaultValue"] as string,
        Label = r["Label"] as string,
        SqlQueryForLookup = r["SqlQueryForLookup"] as string,
        LookupConnectionId = r["LookupConnectionId"] == DBNull.Value ? null : Convert.ToInt64(r["LookupConnectionId"]),
        IsRequired = Convert.ToBoolean(r["IsRequired"]),
        AllowMultiple = Convert.ToBoolean(r["AllowMultiple"]),
        SortOrder = Convert.ToInt32(r["SortOrder"]),
    };

    public async Task<List<Models.BiParameter>> ListAsync(int dashboardId)
    {
        var list = new List<Models.BiParameter>();
        if (dashboardId == 0) return list;   // unsaved report — parameters start with the Save
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand(
            $"SELECT {Cols} FROM dbo.sqlp_bi_Parameters WHERE DashboardId=@d ORDER BY SortOrder, ParamId", cn);
        cmd.Parameters.AddWithValue("@d", dashboardId);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(Read(rdr));
        return list;
    }

    /// <summary>Insert (ParamId==0) or update; returns the saved id.</summary>
    public async Task<long> SaveAsync(Models.BiParameter p)
    {
        if (p.DashboardId == 0) throw new InvalidOperationException("Save the report first, then add parameters.");
        // The name is also spliced into SQL text as @Name_0, @Name_1… for multi-value expansion,
        // so only identifier characters are allowed.
        if (string.IsNullOrWhiteSpace(p.ParamName) || !System.Text.RegularExpressions.Regex.IsMatch(p.ParamName, @"^[A-Za-z_][A-Za-z0-9_]*$"))
            throw new InvalidOperationException("Parameter name must start with a letter or underscore and contain only letters, digits and underscores.");
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();
        if (p.ParamId == 0)
            cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Parameters(DashboardId,ParamName,DataType,DefaultValue,Label,SqlQueryForLookup,LookupConnectionId,IsRequired,AllowMultiple,SortOrder) VALUES(@d,@n,@t,@def,@lab,@lk,@lkc,@req,@multi,@sort); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
        else
        {
            // An update never moves a parameter to another dashboard; DashboardId stays as
            // inserted.
            cmd.CommandText = "UPDATE dbo.sqlp_bi_Parameters SET ParamName=@n,DataType=@t,DefaultValue=@def,Label=@lab,SqlQueryForLookup=@lk,LookupConnectionId=@lkc,IsRequired=@req,AllowMultiple=@multi,SortOrder=@sort WHERE ParamId=@id; SELECT CAST(@id AS BIGINT);";
            cmd.Parameters.AddWithValue("@id", p.ParamId);
        }
        cmd.Parameters.AddWithValue("@d", p.DashboardId);
        cmd.Parameters.AddWithValue("@n", p.ParamName);
        cmd.Parameters.AddWithValue("@t", string.IsNullOrEmpty(p.DataType) ? "string" : p.DataType);
        cmd.Parameters.AddWithValue("@def", (object?)p.DefaultValue ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lab", (object?)p.Label ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lk", (object?)p.SqlQueryForLookup ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lkc", (object?)p.LookupConnectionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@req", p.IsRequired);
        cmd.Parameters.AddWithValue("@multi", p.AllowMultiple);
        cmd.Parameters.AddWithValue("@sort", p.SortOrder);
        // 2601 and 2627 are SQL Server's duplicate-key errors; they are shown here as a duplicate
        // parameter name.
        try { return Convert.ToInt64(await cmd.ExecuteScalarAsync()); }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        { throw new InvalidOperationException($"This report already has a parameter named '{p.ParamName}'."); }
    }

    public async Task DeleteAsync(long paramId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_Parameters WHERE ParamId=@id", cn);
        cmd.Parameters.AddWithValue("@id", paramId);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<Models.BiLookupItem>> LookupAsync(long connectionId, string sql)
    {
        var cn = await _connections.GetAsync(connectionId, includePassword: true);
        if (cn is null) return [];
        var res = await _executor.ExecuteAsync(cn, sql, null, 5000);
        var items = new List<Models.BiLookupItem>();
        // A failing lookup query, or one with no columns, yields an empty list rather than an
        // error.
        if (!string.IsNullOrEmpty(res.ErrorMessage) || res.Columns.Count == 0) return items;
        // Column 0 is the value and column 1, when present, the label; a one-column query uses the
        // value as its label. For example, row (7, "East") gives Value "7", Label "East".
        var twoCols = res.Columns.Count > 1;
        foreach (var row in res.Rows)
            items.Add(new Models.BiLookupItem
            {
                Value = row.Count > 0 ? row[0]?.ToString() : null,
                Label = twoCols && row.Count > 1 ? row[1]?.ToString() : (row.Count > 0 ? row[0]?.ToString() : null)
            });
        return items;
    }

    /// <summary>
    /// Maps supplied parameter values onto SQL. Returns the (possibly rewritten) SQL and the
    /// bound values, keyed by parameter name.
    /// </summary>
    public async Task<Models.BiBoundQuery> BindAsync(int dashboardId, string sql,
        IDictionary<string, string>? raw)
    {
        // A null query comes back as an empty string.
        if (string.IsNullOrEmpty(sql)) return new Models.BiBoundQuery { Sql = sql ?? "" };

        // Names the SQL actually references. Comments and string literals are skipped, so an
        // @p5 mentioned in a header block is never mistaken for a usage.
        var used = BiSqlTokenizer.UsedParamNames(sql);
        if (used.Count == 0) return new Models.BiBoundQuery { Sql = sql };   // no parameters referenced — nothing to bind

        var declared = await ListAsync(dashboardId);
        // A query that misspells a parameter would otherwise run unfiltered. State the mismatch.
        var byName = declared.Where(p => used.Contains(p.ParamName))
                             .ToDictionary(p => p.ParamName, p => p, StringComparer.OrdinalIgnoreCase);
        foreach (var u in used)
            if (!byName.ContainsKey(u))
                throw new InvalidOperationException($"The query uses @{u}, but no parameter with that name is defined on this report.");

        var bindings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var expansions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        void Bind(string name, Models.BiParameter p)
        {
            string? supplied = null;
            if (raw is not null)
                foreach (var kv in raw)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { supplied = kv.Value; break; }

            // An empty supplied value counts as not supplied, so the default applies.
            if (string.IsNullOrEmpty(supplied)) supplied = p.DefaultValue;

            if (p.AllowMultiple)
            {
                var items = SplitMulti(supplied);
                if (items.Count == 0)
                {
                    if (p.IsRequired) throw new InvalidOperationException($"Select at least one value for '{p.Label ?? p.ParamName}'.");
                    // Nothing selected and nothing required: the placeholder must still resolve,
                    // and NULL matches zero rows rather than every row.
                    var marker = "@" + p.ParamName + "_0";
                    // For example, "Region IN (@Region)" with nothing selected becomes "Region IN
                    // (@Region_0)" with Region_0 bound to NULL.
                    bindings[p.ParamName + "_0"] = DBNull.Value;
                    expansions[p.ParamName] = marker;
                    return;
                }
                var markers = new List<string>();
                for (int i = 0; i < items.Count; i++)
                {
                    // For example, Region supplied as North, U+0001, South binds Region_0 =
                    // "North" and Region_1 = "South", and rewrites @Region as
                    // "@Region_0,@Region_1".
                    var marker = p.ParamName + "_" + i;
                    bindings[marker] = Coerce(items[i], p.DataType, p);
                    markers.Add("@" + marker);
                }
                expansions[p.ParamName] = string.Join(",", markers);
                return;
            }

            // Checked after the default fallback, so a default satisfies a required parameter.
            if (p.IsRequired && string.IsNullOrEmpty(supplied))
                throw new InvalidOperationException($"Parameter '{p.Label ?? p.ParamName}' is required.");
            // An empty optional value binds as DBNull.
            bindings[p.ParamName] = Coerce(supplied, p.DataType, p);
        }

        // Only referenced names are bound; a declared parameter the query never uses gets no
        // binding.
        foreach (var n in used) Bind(n, byName[n]);

        // Only multi-valued placeholders are rewritten in the text — a single value still
        // rides a bound parameter, which is the safer path.
        var outSql = sql;
        if (expansions.Count > 0)
            outSql = BiSqlTokenizer.Scan(sql, (name, _, _) => expansions.TryGetValue(name, out var e) ? e : null);

        return new Models.BiBoundQuery { Sql = outSql, Parameters = bindings };
    }

    /// <summary>Delimiter between the values of a multi-value parameter: U+0001, a character
    /// that does not occur in ordinary text values.</summary>
    public const char MultiSep = (char)1;

    public static List<string> SplitMulti(string? supplied)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(supplied)) return list;
        // Split on U+0001 when it is present; otherwise fall back to commas.
        var parts = supplied.IndexOf(MultiSep) >= 0
            ? supplied.Split(MultiSep)
            : supplied.Split(',');
        foreach (var part in parts)
        {
            var v = part.Trim();
            // Blank entries are dropped, so "A,,B" gives two items.
            if (v.Length == 0) continue;
            // Tolerate values that still arrive wrapped in single quotes: the analyst's SQL
            // already quotes, and a raw '…' bind binds the quotes as data.
            if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') v = v[1..^1].Replace("''", "'");
            if (v.Length > 0) list.Add(v);
        }
        return list;
    }

    private static object Coerce(string? s, string dataType, Models.BiParameter p)
    {
        if (string.IsNullOrEmpty(s)) return DBNull.Value;
        var label = p.Label ?? p.ParamName;
        try
        {
            switch ((dataType ?? "string").ToLowerInvariant())
            {
                // "int" binds as a 64-bit long.
                case "int": return long.Parse(s.Trim(), CultureInfo.InvariantCulture);
                // NumberStyles.Any with the invariant culture accepts group separators, so
                // "1,234.50" gives 1234.50.
                case "decimal": return decimal.Parse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
                case "bool":
                    {
                        var t = s.Trim().ToLowerInvariant();
                        // Any other text is false rather than an error, so "no", "0" and typos all
                        // bind false.
                        return t is "1" or "true" or "yes" or "y";
                    }
                // The invariant culture fixes the accepted formats whatever the server's culture.
                case "date": case "datetime": return DateTime.Parse(s.Trim(), CultureInfo.InvariantCulture);
                default: return s;
            }
        }
        catch
        {
            // Every parse failure, format and overflow alike, becomes one message naming the value
            // and the parameter.
            throw new InvalidOperationException($"'{s}' is not a valid {dataType} value for parameter '{label}'.");
        }
    }
}
