/*
 * Declares the service contracts behind the monitoring, audit, AI assistant, maintenance-job,
 * ITSM, licensing and data-modeling features. Nearly every member returns a Task, and the few
 * synchronous ones either build text or read the query catalog. Results are model types or ASP.NET
 * Core SelectListItem lists, with named tuples where one call yields two related values, such as a
 * safety verdict with its reason or a PDF with its file name. The interfaces share no state here;
 * they connect only through matching types, such as the url and model pair from the dashboard
 * service matching the arguments of the Ollama readiness check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Rendering;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IAIAssistantService
{
    /// <summary>
    /// This signature matches IAiDashboardService.GetServerListAsync: both take a user id and
    /// return a ServerDropdownItem list.
    /// </summary>
    Task<List<ServerDropdownItem>> GetServerListAsync(string userId);
    Task<bool> IsApiKeyConfiguredAsync();
    Task<bool> IsOllamaConfiguredAsync();
    Task<bool> IsAiConfiguredAsync();
    Task<string> GetConfiguredModelLabelAsync();
    /// <summary>
    /// Every argument is a plain string, including the job and session identifiers, so callers pass
    /// those ids in text form.
    /// </summary>
    Task<AIAssistantAskResponse> AskAsync(string jobId, string question, string action, string sessionId, string userName);
}

public interface IAiDashboardService
{
    Task<AiDashboardResponse> GenerateDashboardAsync(AiDashboardRequest request);
    Task<List<ServerDropdownItem>> GetServerListAsync(string userId);
    /// <summary>
    /// Allowed carries the verdict and Reason carries the accompanying text, so a caller can show
    /// why a statement was refused.
    /// </summary>
    Task<(bool Allowed, string Reason)> ValidateQuerySafetyAsync(string sql);
    Task<bool> IsOllamaOnlineAsync();
    /// <summary>
    /// The returned url and model pair has the same shape as the two arguments of
    /// IOllamaAvailabilityService.EnsureReadyAsync.
    /// </summary>
    Task<(string url, string model)> GetOllamaTargetAsync();
    Task<string> GetAiProviderLabelAsync();
    /// <summary>
    /// Takes the SQL with a job id given as a string and returns the same response type as
    /// GenerateDashboardAsync.
    /// </summary>
    Task<AiDashboardResponse> ExecuteAdHocQueryAsync(string sql, string jobId);
    Task<ReadOnlyUserStatusDto> GetReadOnlyUserStatusAsync();
    Task<ReadOnlyUserStatusDto> ProvisionReadOnlyUserAsync(ReadOnlyUserProvisionRequest request);
    /// <summary>
    /// Unlike the rest of this interface, this member is synchronous and returns a string built
    /// from the login name and password.
    /// </summary>
    string GeneratePermissionScript(string loginName, string password);
}

public interface IAuditAlertRuleService
{
    Task<List<AuditAlertRuleRow>> GetRulesAsync();
    Task<List<AuditAlertFiredRow>> GetRecentFiredAsync();
    Task SaveRuleAsync(AuditAlertRuleSaveRequest request);
    Task SeedPresetsAsync();
    /// <summary>
    /// Evaluation reports its outcome only as an int.
    /// </summary>
    Task<int> EvaluateAsync();
    Task DeleteRuleAsync(long id);
    Task ToggleRuleAsync(long id);
    /// <summary>
    /// Rules are addressed by a long id, and this lookup returns a nullable row, so callers must
    /// handle null.
    /// </summary>
    Task<AuditAlertRuleRow?> GetRuleAsync(long id);
}

public interface IAuditArchiveService
{
    Task<AuditArchiveStats> GetStatsAsync();
    Task<List<AuditArchiveLogRow>> GetLogAsync();
    /// <summary>
    /// archiveDbName is nullable while retentionDays is a plain int, and the setup outcome comes
    /// back as a string rather than a typed result.
    /// </summary>
    Task<string> SetupAsync(string? archiveDbName, int retentionDays);
    Task<long> ArchiveNowAsync();
}

public interface IAuditComplianceWizardService
{
    Task<List<string>> GetRegulationsAsync();
    /// <summary>
    /// The regulation argument is a string, the same type as the entries GetRegulationsAsync
    /// returns, so those entries can be passed in directly.
    /// </summary>
    Task<List<AuditComplianceSuggestRow>> ScanSuggestAsync(string regulation);
    Task AddScopeAsync(AuditComplianceAddScopeRequest request);
    Task<List<AuditComplianceScopeRow>> GetScopeAsync();
    /// <summary>
    /// Scope entries are removed by a long scopeId.
    /// </summary>
    Task DeleteScopeAsync(long scopeId);
}

public interface IAuditDashboardService
{
    Task<AuditDashboardViewModel> GetDashboardAsync();
}

public interface IAuditExclusionService
{
    Task<List<AuditExclusionRuleRow>> GetRulesAsync();
    /// <summary>
    /// The creator name is passed separately from the request rather than inside it.
    /// </summary>
    Task SaveRuleAsync(AuditExclusionSaveRequest request, string createdBy);
    /// <summary>
    /// Accepts the same request type as SaveRuleAsync, so one request object can be previewed and
    /// then saved; the preview result is a long.
    /// </summary>
    Task<long> PreviewAsync(AuditExclusionSaveRequest request);
    Task DeleteRuleAsync(long ruleId);
    Task ToggleRuleAsync(long ruleId);
    /// <summary>
    /// Returns a nullable row, so a missing rule must be handled by the caller.
    /// </summary>
    Task<AuditExclusionRuleRow?> GetRuleAsync(long ruleId);
}

public interface IAuditExportService
{
    /// <summary>
    /// The export result comes back as a single string.
    /// </summary>
    Task<string> ExportAsync(AuditExportRequest request);
}

public interface IAuditIntegrityService
{
    Task<AuditIntegrityViewModel> GetSealStatusAsync();
    /// <summary>
    /// Both bounds are nullable long ids, so a caller may supply neither, one or both of them.
    /// </summary>
    Task<AuditVerifyChainResult> VerifyChainAsync(long? fromId, long? toId);
}

public interface IAuditLogService
{
    Task<AuditFilterCacheOptions> GetFilterCacheAsync(bool force);
    /// <summary>
    /// Takes a single query object and returns one page result.
    /// </summary>
    Task<AuditLogPageResult> GetLogPageAsync(AuditLogQuery query);
}

public interface IAuditPermissionDeniedService
{
    Task<List<AuditPermissionDeniedRow>> GetRowsAsync(AuditPermissionDeniedQuery query);
}

public interface IAuthenticationService
{
    /// <summary>
    /// Returns a nullable user, so every caller has to handle a null result.
    /// </summary>
    Task<AuthenticatedUser?> ValidateUserAsync(string userName, string password);
}

public interface ICollectorHealthService
{
    Task<CollectorHealthViewModel> GetHealthDataAsync();
}

public interface IDBScripterService
{
    /// <summary>
    /// Every call takes the connection state object; tables are listed per database name, and
    /// SaveJobAsync pairs that same state with the form model.
    /// </summary>
    Task<List<string>> GetDatabasesAsync(DBScripterConnectState conn);
    Task<List<string>> GetTablesAsync(DBScripterConnectState conn, string dbName);
    Task SaveJobAsync(DBScripterConnectState conn, DBScripterFormModel model);
}

public interface IDashboardService
{
    /// <summary>
    /// GetTotalJobCountAsync is the only member of this interface with no user or job argument.
    /// </summary>
    Task<int> GetTotalJobCountAsync();
    Task<CpuChartPayload> GetCpuUsageChartAsync(string userId);
    Task<List<AlertRow>> GetAlertsAsync(string userId);
    Task<List<DeadlockBlockingRow>> GetDeadlockBlockingAsync(string userId);
    Task<List<DiskSpaceRow>> GetDiskSpaceAsync(string userId);
    /// <summary>
    /// jobId is a nullable Guid and liveServerId is an optional long that defaults to null, so
    /// callers may omit either.
    /// </summary>
    Task<DriveTrendResponse> GetDriveTrendAsync(string userId, string serverAddress, Guid? jobId, string driveName, int days, long? liveServerId = null);
    Task<List<AgentJobRow>> GetAgentJobsAsync(string userId);
    /// <summary>
    /// All three arguments are nullable strings, including the start time, unlike the Guid job ids
    /// taken by other members of this interface.
    /// </summary>
    Task<List<AgentJobDetailRow>> GetAgentJobDetailsAsync(string? jobId, string? agentJobId, string? startDateTime);
    Task<List<QueryCpuRangeRow>> GetQueryCpuRangesAsync(string userId);
    /// <summary>
    /// Takes a Guid job id together with a database name and an int rangeId.
    /// </summary>
    Task<List<LongQueryDetailRow>> GetLongQueryDetailsAsync(Guid jobId, string database, int rangeId);
    /// <summary>
    /// The three bool flags are passed alongside the plan handle, and the plan comes back as an XML
    /// string.
    /// </summary>
    Task<string> GetLongQueryPlanXmlAsync(
        Guid jobId,
        string database,
        string planHandle,
        bool implicitConversion,
        bool indexScan,
        bool missingIndex);
    /// <summary>
    /// Here the job id is a string rather than a Guid, passed with a category, a day count and the
    /// user id.
    /// </summary>
    Task<AlertDetailResponse> GetAlertDetailAsync(string alertCategory, string jobId, int days, string userId);
}

public interface IDataModelerService
{
    // ---------------------------------------------------------------
    // Projects / diagram layout
    // ---------------------------------------------------------------
    Task<List<ProjectInfo>> ListProjectsAsync(string userId);
    /// <summary>
    /// dbType is optional and defaults to null when omitted.
    /// </summary>
    Task<IdResult> CreateProjectAsync(string projectName, string userId, string? dbType = null);
    Task<OperationResult> UpdateProjectAsync(int projectId, string projectName, string? dbType);
    /// <summary>
    /// Deletion takes the user id as well as the project id, while UpdateProjectAsync takes only
    /// the project id.
    /// </summary>
    Task<OperationResult> DeleteProjectAsync(int projectId, string userId);
    Task<DiagramDto?> GetDiagramAsync(int projectId);
    /// <summary>
    /// Positions for the whole project are sent as one list in a single call.
    /// </summary>
    Task<OperationResult> SaveLayoutAsync(int projectId, List<TablePositionDto> positions);

    // ---------------------------------------------------------------
    // Tables / columns
    // ---------------------------------------------------------------
    Task<IdResult> AddTableAsync(int projectId, string? schemaName, string tableName, int x, int y);
    /// <summary>
    /// schemaName is nullable here, as it is in AddTableAsync.
    /// </summary>
    Task<OperationResult> UpdateTableAsync(int tableId, string? schemaName, string tableName);
    Task<OperationResult> DeleteTableAsync(int tableId);
    Task<TableEditDto?> GetTableAsync(int tableId);
    /// <summary>
    /// Add and update take the same column fields: name, data type and the isPk and isNullable
    /// flags.
    /// </summary>
    Task<IdResult> AddColumnAsync(int tableId, string columnName, string dataType, bool isPk, bool isNullable);
    Task<OperationResult> UpdateColumnAsync(int columnId, string columnName, string dataType, bool isPk, bool isNullable);
    Task<OperationResult> DeleteColumnAsync(int columnId);

    // ---------------------------------------------------------------
    // Relationships + table design
    // ---------------------------------------------------------------
    Task<IdResult> AddRelationshipAsync(int projectId, int primaryTableId, int foreignTableId, bool isIdentifying);
    Task<OperationResult> DeleteRelationshipAsync(int relId);
    Task<RelationshipEditDto?> GetRelationshipAsync(int relId);

    /// <summary>
    /// Takes one request object, unlike AddRelationshipAsync with its separate table ids and
    /// isIdentifying flag; both return an IdResult.
    /// </summary>
    Task<IdResult> SaveRelationshipAsync(SaveRelationshipRequest req);

    /// <summary>
    /// GetTableDesignAsync returns a nullable DTO, and SaveTableDesignAsync takes a request object
    /// rather than that DTO.
    /// </summary>
    Task<TableDesignDto?> GetTableDesignAsync(int tableId);

    Task<OperationResult> SaveTableDesignAsync(SaveTableDesignRequest req);

    /// <summary>
    /// Takes a read-only collection of (Key, Value) pairs, a user id and a requireSameProject flag,
    /// and returns a nullable string.
    /// </summary>
    Task<string?> AuthorizeAsync(IReadOnlyCollection<(string Key, int Value)> refs, string userId, bool requireSameProject);

    // ---------------------------------------------------------------
    // Database listing / import
    // ---------------------------------------------------------------
    Task<DbListResult> ListDatabasesAsync(string dbType, string host, string port, string serviceName,
                                          string authMode, string userId, string password, string? sslMode = null);

    /// <summary>
    /// Takes the same connection fields as ListDatabasesAsync, with port as a string, plus the
    /// target project and database. Here serviceName is nullable and sslMode is optional.
    /// </summary>
    Task<OperationResult> ReverseEngineerAsync(int projectId, string dbType, string host, string port,
                                               string? serviceName, string authMode, string database,
                                               string userId, string password, string? sslMode = null);

    // ---------------------------------------------------------------
    // Export / validate / comments
    // ---------------------------------------------------------------
    Task<ScriptResult> ExportDdlAsync(int projectId, string dialect, SQLPlanner.Modeling.DdlOptions options);
    /// <summary>
    /// Validation needs only the project id.
    /// </summary>
    Task<ValidationResult> ValidateModelAsync(int projectId);
    Task<IdResult> AddCommentAsync(int projectId, string text, int x, int y);
    /// <summary>
    /// The update carries width and height, while AddCommentAsync takes only text and position.
    /// </summary>
    Task<OperationResult> UpdateCommentAsync(int commentId, string text, int x, int y, int width, int height);
    Task<OperationResult> DeleteCommentAsync(int commentId);

    // ---------------------------------------------------------------
    // Groups + column flags
    // ---------------------------------------------------------------
    Task<List<GroupDto>> GetGroupsAsync(int projectId);
    /// <summary>
    /// Groups are created with full bounds and a color string. UpdateGroupBoundsAsync changes the
    /// bounds, and UpdateGroupAsync changes the label and color, each separately.
    /// </summary>
    Task<IdResult> AddGroupAsync(int projectId, string label, string colorHex, int x, int y, int width, int height);
    Task<OperationResult> UpdateGroupBoundsAsync(int groupId, int x, int y, int width, int height);
    Task<OperationResult> UpdateGroupAsync(int groupId, string label, string colorHex);
    Task<OperationResult> DeleteGroupAsync(int groupId);
    /// <summary>
    /// Sets the isPk, isFk and isNullable flags together in one call.
    /// </summary>
    Task<OperationResult> SetColumnFlagsAsync(int columnId, bool isPk, bool isFk, bool isNullable);
    Task<OperationResult> SetColumnDefaultAsync(int columnId, string defaultValue);

    // ---------------------------------------------------------------
    // Subject areas + table membership
    // ---------------------------------------------------------------
    Task<List<SubjectAreaDto>> GetSubjectAreasAsync(int projectId);
    Task<IdResult> AddSubjectAreaAsync(int projectId, string areaName);
    Task<OperationResult> RenameSubjectAreaAsync(int areaId, string areaName);
    Task<OperationResult> DeleteSubjectAreaAsync(int areaId);
    Task<List<int>> GetAreaTablesAsync(int areaId);
    /// <summary>
    /// Takes an array of table ids for the area, whereas GetAreaTablesAsync returns them as a list
    /// of int.
    /// </summary>
    Task<OperationResult> SetAreaTablesAsync(int areaId, int[] tableIds);

    // ---------------------------------------------------------------
    // Domains + typed column values
    // ---------------------------------------------------------------
    Task<List<DomainDto>> GetDomainsAsync(int projectId);
    Task<IdResult> AddDomainAsync(int projectId, string domainName, string dataType, string defaultValue, string description);
    Task<OperationResult> UpdateDomainAsync(int domainId, string domainName, string dataType, string defaultValue, string description);
    Task<OperationResult> DeleteDomainAsync(int domainId);
    /// <summary>
    /// Takes a typed value string rather than a domain id.
    /// </summary>
    Task<OperationResult> SetColumnDomainAsync(int columnId, string typedValue);

    // ---------------------------------------------------------------
    // Views + table/column definitions
    // ---------------------------------------------------------------
    Task<List<ViewDto>> GetViewsAsync(int projectId);
    Task<IdResult> AddViewAsync(int projectId, string? schemaName, string viewName, string definition, int x, int y);
    Task<OperationResult> UpdateViewAsync(int viewId, string? schemaName, string viewName, string definition);
    /// <summary>
    /// Position has its own update, separate from UpdateViewAsync, so moving a view does not
    /// require resending its definition.
    /// </summary>
    Task<OperationResult> UpdateViewPositionAsync(int viewId, int x, int y);
    Task<OperationResult> DeleteViewAsync(int viewId);
    Task<OperationResult> SetTableDefinitionAsync(int tableId, string definition);
    Task<OperationResult> SetColumnDefinitionAsync(int columnId, string definition);
    Task<TableDefDto?> GetTableDefinitionAsync(int tableId);

    // ---------------------------------------------------------------
    // Data dictionary, FK discovery, compare/merge
    // ---------------------------------------------------------------
    Task<ReportResult> GenerateDataDictionaryAsync(int projectId);
    /// <summary>
    /// DiscoverForeignKeysAsync returns an FkDiscovery result. CreateDiscoveredFkAsync then takes
    /// explicit parent and child table and column ids for one key at a time.
    /// </summary>
    Task<FkDiscovery> DiscoverForeignKeysAsync(int projectId);
    Task<OperationResult> CreateDiscoveredFkAsync(int projectId, int parentTableId, int parentColumnId, int childTableId, int childColumnId);
    Task<CompareResult> CompareModelsAsync(int leftProjectId, int rightProjectId);
    /// <summary>
    /// direction is nullable and applyDeletes is a separate flag; both projects are given by id, in
    /// the same left/right order as CompareModelsAsync.
    /// </summary>
    Task<OperationResult> MergeModelsAsync(int leftProjectId, int rightProjectId, string? direction, bool applyDeletes);

    // ---------------------------------------------------------------
    // Naming standards
    // ---------------------------------------------------------------
    Task<NamingRulesDto?> GetNamingRulesAsync(int projectId);
    /// <summary>
    /// Every naming setting is passed as a separate argument, with maxLen as an int.
    /// </summary>
    Task<OperationResult> SaveNamingRulesAsync(int projectId, string tableCase, string columnCase, string tablePrefix,
        string viewPrefix, string indexPrefix, string fkPrefix, bool disallowSpaces, int maxLen);
    Task<List<NamingIssue>> CheckNamingRulesAsync(int projectId);
    /// <summary>
    /// CheckNamingRulesAsync returns a list of issues with no result status, while
    /// ApplyNamingFixesAsync returns an OperationResult.
    /// </summary>
    Task<OperationResult> ApplyNamingFixesAsync(int projectId);

    // ---------------------------------------------------------------
    // Import DDL, snapshots/checkpoints, export/import project JSON
    // ---------------------------------------------------------------
    Task<OperationResult> ImportDdlAsync(int projectId, string ddl, bool replaceExisting);
    /// <summary>
    /// SnapshotProjectAsync returns a SnapshotResult, while RestoreProjectAsync takes a raw json
    /// string.
    /// </summary>
    Task<SnapshotResult> SnapshotProjectAsync(int projectId);
    Task<OperationResult> RestoreProjectAsync(int projectId, string json);
    /// <summary>
    /// Checkpoints are saved with a label and a user id, and afterwards they are addressed only by
    /// checkpointId.
    /// </summary>
    Task<IdResult> SaveCheckpointAsync(int projectId, string label, string userId);
    Task<List<CheckpointDto>> GetCheckpointsAsync(int projectId);
    Task<OperationResult> RestoreCheckpointAsync(int checkpointId);
    Task<OperationResult> DeleteCheckpointAsync(int checkpointId);
    Task<ExportResult> ExportProjectAsync(int projectId, string userId);
    /// <summary>
    /// Import takes json and a user id but no project id, and returns an IdResult rather than an
    /// OperationResult.
    /// </summary>
    Task<IdResult> ImportProjectAsync(string json, string userId);

}

public interface IEngineDiagnosticsService
{
    /// <summary>
    /// Returns a tuple of a context string and a chart list. BuildChartsAsync takes identical
    /// arguments and returns only the charts, and in both methods password and question are
    /// nullable.
    /// </summary>
    Task<(string Context, List<AIAssistantChart> Charts)> CollectAsync(
        string engineType,
        ServerConnectionFormModel model,
        string? password,
        string? question);

    Task<List<AIAssistantChart>> BuildChartsAsync(
        string engineType,
        ServerConnectionFormModel model,
        string? password,
        string? question);
}

public interface IEventLogService
{
    /// <summary>
    /// search defaults to an empty string when omitted.
    /// </summary>
    Task<List<EventLogServerRow>> GetServersWithSelectionFlagAsync(string search = "");
    /// <summary>
    /// Servers are added with their guid, name, DNS host name and IP address as strings, but are
    /// removed by the guid alone.
    /// </summary>
    Task AddServerToSelectionAsync(string serverGuid, string serverName, string dnsHostName, string ipAddress);
    Task RemoveServerFromSelectionAsync(string serverGuid);
    Task<bool> GetWarningCategoryEnabledAsync();
    Task SetWarningCategoryEnabledAsync(bool enabled);
    Task<List<SelectListItem>> GetActiveEventLogServersAsync();
    Task<EventLogAnalyticsResult> GetEventLogAnalyticsAsync(EventLogFilter filter);
}

public interface IHandoverNoteService
{
    Task<List<HandoverNoteListRow>> GetRecentAsync();
    Task<string?> GetMessageByIdAsync(long id);
    /// <summary>
    /// id is nullable, so a save can be requested without an existing id.
    /// </summary>
    Task SaveAsync(long? id, string message, string userName);
}

public interface IIndexDefragService
{
    Task<List<string>> GetDatabasesAsync(IndexDefragConnectState conn);
    Task<List<IndexDefragRow>> GetIndexStatsAsync(IndexDefragConnectState conn, IndexDefragFilter filter);
    Task<string> DefragAsync(IndexDefragConnectState conn, IndexDefragCommandOptions options);
    /// <summary>
    /// This is the only method in this interface that accepts a CancellationToken; it defaults to
    /// none.
    /// </summary>
    Task<IndexDefragSingleResult> DefragSingleAsync(
        IndexDefragConnectState conn,
        IndexDefragSingleTargetOptions options,
        CancellationToken cancellationToken = default);
}

public interface IIndexShrinkDbService
{
    Task<List<string>> GetDatabasesAsync(IndexShrinkDbConnectState conn);
    /// <summary>
    /// Synchronous. Its returned text fits the sqlCommand argument of SaveJobAsync, which also
    /// takes the same form model.
    /// </summary>
    string BuildSqlCommand(IndexShrinkDbFormModel model);
    Task SaveJobAsync(IndexShrinkDbConnectState conn, IndexShrinkDbFormModel model, string sqlCommand);
}

public interface IItsmService
{
    Task DetectNewTicketsAsync();
    Task EnsureStatusMasterPopulatedAsync();
    Task<List<SelectListItem>> GetTicketStatusFilterOptionsAsync();
    Task<List<ItsmTicketRow>> GetTicketsAsync(string statusFilter);
    /// <summary>
    /// Takes an int id and reports the outcome as a string, as BulkRefreshAsync does.
    /// </summary>
    Task<string> CreateTicketAsync(int id);
    Task DeleteTicketAsync(int id);
    Task<string> BulkRefreshAsync();
    Task<List<ItsmAlertRuleRow>> GetAlertRulesAsync();
    /// <summary>
    /// All rule updates are sent together as one list.
    /// </summary>
    Task SaveAlertRulesAsync(List<ItsmAlertRuleUpdate> updates);
    Task<ItsmServiceNowSettingsViewModel> GetServiceNowSettingsAsync();
    Task SaveServiceNowSettingsAsync(ItsmServiceNowSettingsSaveRequest request);
}

public interface IJobExecLogService
{
    Task<List<SelectListItem>> GetServerListAsync();
    /// <summary>
    /// Jobs are requested by server name as a plain string.
    /// </summary>
    Task<List<JobExecLogJobItem>> GetJobListAsync(string serverName);
    Task<List<JobExecLogRow>> GetLogsAsync(JobExecLogSearchRequest request);
}

public interface ILicenseChecker
{
    Task<LicenseValidationResult> ValidateForCurrentMachineAsync();
}

public interface ILicenseEntryService
{
    /// <summary>
    /// The license configuration crosses this interface only as an encrypted string in both
    /// directions, and the getter's result is nullable.
    /// </summary>
    Task<string?> GetLicenseConfigEncryptedAsync();
    Task SaveLicenseConfigEncryptedAsync(string encryptedJson);
    Task<List<string>> GetDbServerUsageAsync();
    Task<List<string>> GetWinServerUsageAsync();
    Task<List<DbManagerUsageRow>> GetDbManagerUsageAsync();
}

public interface ILiveMonitorService
{
    Task<List<ServerSelectorItem>> GetMonitoredServersAsync();
    Task<LiveMetricsPayload> GetLiveMetricsAsync(long serverId);
    Task<SlowMetricsPayload> GetSlowMetricsAsync(long serverId);
    Task<List<ServerStatusProbeItem>> ProbeAllServersStatusAsync();
    Task<bool> ResetPostgresStatsAsync(long serverId);
    /// <summary>
    /// Every identifier is nullable and stmtStart and stmtEnd are optional, so a caller passes
    /// whichever identifiers it has.
    /// </summary>
    Task<LiveQueryPlanAnalysisResult> GetQueryPlanAndAnalysisAsync(
        long serverId, string? queryHash, string? queryText, string? databaseName, string? planHandle, string? sqlHandle,
        int? stmtStart = null, int? stmtEnd = null);
    Task<List<MissingBackupDetailItem>> GetMissingBackupsDetailAsync(long serverId);
    Task<DeadlockDetailsResult> GetDeadlockDetailsAsync(long serverId);
    Task<ServerLogsResult> GetServerLogsAsync(long serverId);
    /// <summary>
    /// Returns the PDF bytes together with a file name; hours defaults to 12 when omitted.
    /// </summary>
    Task<(byte[] Pdf, string FileName)> GenerateServerHealthReportAsync(long serverId, int hours = 12);
}

public interface IMonitoredJobListService
{
    Task<List<ServerHealthJobRow>> GetServerHealthJobsAsync();
    /// <summary>
    /// Alert jobs and maintenance jobs are addressed by Guid. Both delete methods report their
    /// outcome as a string, while DismissAlertAsync returns nothing.
    /// </summary>
    Task DismissAlertAsync(Guid jobId);
    Task<string> DeleteAlertJobAsync(Guid jobId);
    Task<List<SelectListItem>> GetServerFilterOptionsAsync();
    Task<List<MaintenanceJobRow>> GetMaintenanceJobsAsync(string serverFilter);
    /// <summary>
    /// jobType is an int passed alongside the Guid job id.
    /// </summary>
    Task<string> GetJobDetailsAsync(int jobType, Guid jobId);
    Task<string> DeleteMaintenanceJobAsync(Guid jobId);
}

public interface IOllamaAvailabilityService
{
    Task<OllamaReadiness> EnsureReadyAsync(string url, string model);
}

public interface IQueryAiAdvisorService
{
    Task<QueryAiStatusDto> GetStatusAsync();

    /// <summary>
    /// An analysis is requested either by server id and hash string or by a subject object, each
    /// with a force flag; RewriteSubjectAsync takes no force flag.
    /// </summary>
    Task<QueryAiAnalysisDto> AnalyzeAsync(long serverId, string sqlHashHex, bool force);

    Task<QueryAiAnalysisDto> AnalyzeSubjectAsync(AiSubjectStore.AiSubject subject, bool force);

    Task<QueryRewriteDto> RewriteSubjectAsync(AiSubjectStore.AiSubject subject);
}

public interface IQueryCatalogService
{
    /// <summary>
    /// Lookups are synchronous and return read-only lists or a nullable entry, while ReloadAsync is
    /// the only asynchronous member and returns a bool.
    /// </summary>
    IReadOnlyList<CatalogEntry> GetAll();
    /// <summary>
    /// query is nullable.
    /// </summary>
    IReadOnlyList<CatalogEntry> Search(string? query);
    CatalogEntry? GetById(int id);
    IReadOnlyList<string> GetSections();
    Task<bool> ReloadAsync();
}

public interface IQueryDetailService
{
    /// <summary>
    /// Both methods take the server id with a nullable hash string, and both have nullable results.
    /// </summary>
    Task<QueryDetailViewModel?> LoadAsync(long serverId, string? hashHex);
    Task<string?> GetPlanXmlAsync(long serverId, string? hashHex);
}
