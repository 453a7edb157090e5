/*
 * Declares the management of monitored server connections. It covers listing, loading one for
 * editing by its numeric id, testing and saving a form model, deleting, and probing the engine. It
 * also provides a usage count, a time zone list, and credential lookup.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IServerConnectionService
{
    Task<List<MonitoredServerRow>> GetServersAsync();

    Task<ServerConnectionFormModel?> GetServerForEditAsync(long serverId);

    Task<ServerConnectionTestResult> TestConnectionAsync(ServerConnectionFormModel model);

    Task<ServerConnectionSaveResult> SaveAsync(ServerConnectionFormModel model);

    Task<ServerConnectionSaveResult> DeleteAsync(long serverId);

    Task<int> GetCurrentUsageCountAsync();

    List<(string Abbreviation, string DisplayName)> GetTimeZones();

    Task<EngineProbeDto> ProbeEngineAsync(long serverId);

    Task<(ServerConnectionFormModel?, string)> GetConnectionCredentialsAsync(long serverId);
}
