// Stand-in for ServiceNow, not ServiceNow: the table API calls the web app's ServiceNowClient makes
// (create an incident, read one, read several by sys_id, the incident state choice list), and PATCH
// to change an incident, as an agent would in ServiceNow. Incidents live in memory while it runs.
// Start: dotnet run --project stubs/ServiceNow/ServiceNowStandIn.csproj -- --urls http://127.0.0.1:5112
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceNowStandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The incident state choices of an incident table (value, label).</summary>
    private static readonly (string Value, string Label)[] States =
        { ("1", "New"), ("2", "In Progress"), ("3", "On Hold"), ("6", "Resolved"), ("7", "Closed"), ("8", "Canceled") };

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var incidents = new ConcurrentDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var lastNumber = 10000;

        // every call carries basic authentication, as the real instance demands
        app.Use(async (ctx, next) =>
        {
            // Only the Basic prefix is checked, so any user name and password pass. ServiceNow
            // rejects wrong credentials with 401.
            if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.Ordinal))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(Error("User Not Authenticated"));
                return;
            }
            await next();
        });

        app.MapPost("/api/now/table/incident", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            var incident = new JsonObject
            {
                ["sys_id"] = Guid.NewGuid().ToString("N"),
                ["number"] = "INC" + Interlocked.Increment(ref lastNumber).ToString("D7"),
                ["state"] = "1",
                ["urgency"] = "3",
                ["sys_created_on"] = now,
                ["sys_updated_on"] = now,
            };
            foreach (var (k, v) in body)
                if (k is not ("sys_id" or "number" or "sys_created_on" or "sys_updated_on")) incident[k] = v?.ToString();
            incidents[(string)incident["sys_id"]] = incident;
            return Results.Json(new { result = incident }, statusCode: 201);
        });

        app.MapGet("/api/now/table/incident/{sysId}", (string sysId) =>
            incidents.TryGetValue(sysId, out var i) ? Results.Json(new { result = i }) : Results.Json(Error("No Record found"), statusCode: 404));

        app.MapMethods("/api/now/table/incident/{sysId}", new[] { "PATCH", "PUT" }, async (string sysId, HttpRequest req) =>
        {
            if (!incidents.TryGetValue(sysId, out var incident)) return Results.Json(Error("No Record found"), statusCode: 404);
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();
            lock (incident)
            {
                foreach (var (k, v) in body)
                    if (k is not ("sys_id" or "number")) incident[k] = v?.ToString();
                incident["sys_updated_on"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return Results.Json(new { result = incident });
        });

        app.MapGet("/api/now/table/incident", (HttpRequest req) =>
        {
            var rows = incidents.Values.Where(i => Matches(req.Query["sysparm_query"], c => Field(i, c)));
            return Results.Json(new { result = Limit(rows, req).Select(i => Fields(i, req)) });
        });

        app.MapGet("/api/now/table/sys_choice", (HttpRequest req) =>
        {
            // Only the six incident state choices exist here. A sys_choice query for another table
            // or element gets an empty result, where ServiceNow holds choices for every table.
            var rows = States.Select(s => new JsonObject
            {
                ["name"] = "incident", ["element"] = "state", ["value"] = s.Value, ["label"] = s.Label,
                ["language"] = "en", ["inactive"] = "false",
            }).Where(c => Matches(req.Query["sysparm_query"], f => Field(c, f)));
            return Results.Json(new { result = Limit(rows, req).Select(c => Fields(c, req)) });
        });

        return app;
    }

    private static object Error(string message) => new { error = new { message, detail = "" }, status = "failure" };

    private static string Field(JsonObject row, string name) => row[name]?.ToString() ?? "";

    /// <summary>An encoded query: conditions joined by ^ (AND), each field=value, field!=value or fieldINa,b.</summary>
    private static bool Matches(string query, Func<string, string> field)
    {
        // Only =, != and IN conditions filter rows. Any other operator, such as LIKE or ORDERBY,
        // passes every row here, where ServiceNow applies it.
        foreach (var cond in (query ?? "").Split('^', StringSplitOptions.RemoveEmptyEntries))
        {
            int ne = cond.IndexOf("!="), eq = cond.IndexOf('='), inAt = cond.IndexOf("IN", StringComparison.Ordinal);
            if (ne > 0) { if (field(cond[..ne]) == cond[(ne + 2)..]) return false; }
            else if (eq > 0) { if (field(cond[..eq]) != cond[(eq + 1)..]) return false; }
            else if (inAt > 0) { if (!cond[(inAt + 2)..].Split(',').Contains(field(cond[..inAt]), StringComparer.OrdinalIgnoreCase)) return false; }
        }
        return true;
    }

    /// <summary>
    /// sysparm_offset is not read, so asking for a later page returns the same first rows. Without
    /// sysparm_limit every row comes back.
    /// </summary>
    private static IEnumerable<JsonObject> Limit(IEnumerable<JsonObject> rows, HttpRequest req) =>
        int.TryParse(req.Query["sysparm_limit"], out var n) ? rows.Take(n) : rows;

    /// <summary>Only the fields sysparm_fields names, or every field.</summary>
    private static JsonObject Fields(JsonObject row, HttpRequest req)
    {
        var names = req.Query["sysparm_fields"].ToString();
        if (names.Length == 0) return row;
        var result = new JsonObject();
        foreach (var n in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            result[n] = row[n]?.ToString();
        return result;
    }
}
