/*
 * Declares wait alert listing per server with optional status and severity filters, plus
 * acknowledge and resolve actions that take who acted.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IWaitAlertService
{
    Task<List<ServerItem>> GetServersAsync();
    Task<WaitAlertViewModel> GetAlertsAsync(long serverId, string? status, string? severity);
    Task AcknowledgeAsync(long alertId, string who);
    Task ResolveAsync(long alertId, string who);
}
