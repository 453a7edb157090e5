// Stand-in for the AI model server: answers the product's calls in the Ollama shape (/api/tags, /api/chat)
// and the OpenAI-compatible shape (/v1/chat/completions). No model runs; each reply is made from the request.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AiModelStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 11434;
        var models = new List<string> { "llama3" };
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--models": models = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); break;
            }
        }
        var app = Start(port, models);
        Console.WriteLine($"AI model stand-in listening on {app.Urls.First()}, models: {string.Join(", ", models)}");
        app.WaitForShutdown();
    }

    /// <summary>Listens on 127.0.0.1 (port 0 takes a free one); <paramref name="models"/> are the pulled models /api/tags lists.</summary>
    public static WebApplication Start(int port, IReadOnlyList<string> models)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");
        var pulled = models.Select(Tagged).ToList();

        app.MapGet("/", () => "AI model stand-in is running");
        // Each entry carries only name and model, while Ollama's /api/tags also gives size, digest
        // and modified_at.
        app.MapGet("/api/tags", () => Results.Json(new { models = pulled.Select(m => new { name = m, model = m }) }));

        // The request's stream flag is ignored and the reply is always one JSON object with done
        // true. Ollama instead streams line-delimited chunks unless stream is false.
        app.MapPost("/api/chat", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            var model = (string)body["model"] ?? "";
            if (!pulled.Contains(Tagged(model)))
                return Results.Json(new { error = $"model '{model}' not found, try pulling it first" }, statusCode: 404);
            var messages = Messages(body);
            var content = Replies.Answer(messages, model);
            return Results.Json(new
            {
                model,
                created_at = DateTime.UtcNow.ToString("o"),
                message = new { role = "assistant", content },
                done = true,
                prompt_eval_count = Replies.Tokens(string.Join("\n", messages.Select(m => m.Content))),
                eval_count = Replies.Tokens(content)
            });
        });

        // Unlike /api/chat, this route answers any model name. Ollama answers an unknown model
        // here with a not-found error, and the stream flag is ignored here as well.
        app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            var model = (string)body["model"] ?? "";
            var messages = Messages(body);
            var content = Replies.Answer(messages, model);
            int prompt = Replies.Tokens(string.Join("\n", messages.Select(m => m.Content))), completion = Replies.Tokens(content);
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
                usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion }
            });
        });

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>Ollama lists an untagged model as "name:latest".</summary>
    static string Tagged(string model) => model.Contains(':') ? model : model + ":latest";

    static List<(string Role, string Content)> Messages(JsonNode body) =>
        (body["messages"] as JsonArray ?? new JsonArray())
            .Select(m => ((string)m?["role"] ?? "", (string)m?["content"] ?? "")).ToList();
}
