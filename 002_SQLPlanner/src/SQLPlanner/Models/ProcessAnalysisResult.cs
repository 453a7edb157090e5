/*
 * Holds process analysis output: server and process counts, an optional last-update time, and CPU,
 * network and memory row lists that start empty, not null.
 */
namespace SQLPlanner.Models;

public class ProcessAnalysisResult
{
    public int ServerCount { get; set; }
    public int ProcessCount { get; set; }
    public DateTime? LastUpdate { get; set; }
    public List<ProcessAnalysisRow> Cpu { get; set; } = new();
    public List<ProcessAnalysisRow> Network { get; set; } = new();
    public List<ProcessAnalysisRow> Memory { get; set; } = new();
}
