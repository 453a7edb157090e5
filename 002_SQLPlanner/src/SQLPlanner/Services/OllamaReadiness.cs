/*
 * Status flags and an optional message describing Ollama readiness; ModelIsPulled defaults to
 * true.
 */
namespace SQLPlanner.Services;

public class OllamaReadiness
{
    public bool Online { get; set; }

    public bool StartedLocalService { get; set; }

    public bool ModelIsPulled { get; set; } = true;

    public string? Message { get; set; }
}
