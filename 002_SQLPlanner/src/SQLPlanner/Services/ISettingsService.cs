/*
 * Declares the administration contract. It covers email, AI and app configuration; user accounts
 * and their server access; data purging; a parameter cache refresh; and monitoring status. It also
 * covers extended events, email escalation, OS monitor jobs and satellite servers. Most writes
 * return an OperationResult. The email, AI and app config getters may return null.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface ISettingsService
{
    Task<EmailSettingsDto?>     GetEmailSettingsAsync();
    Task<OperationResult>       SaveEmailSettingsAsync(SaveEmailSettingsRequest req);
    /// <summary>
    /// Returns a plain Task with no OperationResult, unlike the save calls.
    /// </summary>
    Task                        SendEmailAsync(string toAddress, string subject, string body);

    Task<AiSettingsDto?>        GetAiSettingsAsync();
    Task<OperationResult>       SaveAiSettingsAsync(SaveAiSettingsRequest req);

    Task<AppConfigDto?>         GetAppConfigAsync();
    Task<OperationResult>       SaveAppConfigAsync(SaveAppConfigRequest req);

    Task<List<UserListItemDto>>   GetUsersAsync();
    Task<List<ServerAccessItemDto>> GetAvailableServersAsync(string forUserId);
    Task<OperationResult>         CreateUserAsync(CreateUserRequest req);
    Task<OperationResult>         DeleteUserAsync(string userId);
    /// <summary>
    /// Returns the operation result together with the generated password as a tuple.
    /// </summary>
    Task<(OperationResult Result, string GeneratedPassword)> ResetPasswordAsync(string userId);
    Task<OperationResult>         SetUserServerAccessAsync(SetUserServerAccessRequest req);
    Task<OperationResult>         ChangeMyPasswordAsync(string userName, string currentPassword, string newPassword);

    /// <summary>
    /// Takes the retention period as a whole number of days.
    /// </summary>
    Task<OperationResult>         PurgeOldDataAsync(int retainDays);

    Task<OperationResult>         RefreshParamCacheAsync();

    Task<List<MonitoringStatusRowDto>> GetServerMonitoringStatusAsync();
    Task<List<MonitoringStatusRowDto>> GetAuditMonitoringStatusAsync();
    Task<OperationResult>              UpdateMonitoringStatusAsync(UpdateMonitoringStatusRequest req);

    /// <summary>
    /// azureDatabase may be null, while jobId is required.
    /// </summary>
    Task<ExtendedEventStatusDto>       GetExtendedEventStatusAsync(string jobId, string? azureDatabase);
    Task<OperationResult>              RunExtendedEventActionAsync(ExtendedEventActionRequest req);

    Task<EmailEscalationDto>           GetEmailEscalationAsync();
    Task<OperationResult>              SaveEmailEscalationAsync(SaveEmailEscalationRequest req);

    /// <summary>
    /// frequencyMinutes is the only argument here, and the stop and resume calls take none.
    /// </summary>
    Task<OperationResult> CreateOsMonitorJobsAsync(int frequencyMinutes);

    Task<OperationResult> StopOsMonitorJobsAsync();

    Task<OperationResult> ResumeOsMonitorJobsAsync();

    Task<SatelliteSettingsDto> GetSatelliteSettingsAsync();
    Task<OperationResult>      AddSatelliteServerAsync(AddSatelliteServerRequest req);
}
