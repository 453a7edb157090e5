/*
 * Plain data shapes with no behaviour: rows for choosing and probing servers, one snapshot of live
 * metrics, one of slower-changing configuration, storage and backup state, and result envelopes
 * for deadlock, server-log and query-plan lookups. Non-nullable strings start as "" and every list
 * starts as its own new instance, so a consumer meets empty values rather than null wherever a
 * filler leaves something unset. Only members typed with ? can be null. LiveMetricsPayload and
 * SlowMetricsPayload nest the smaller row types, and BlockingNodeItem nests itself to build a tree
 * of sessions.
 */
namespace SQLPlanner.Models;

// Live Activity Monitor: the payloads LiveMonitorService returns and LiveMonitorController sends as JSON.

public class ServerSelectorItem
{
    public long ServerId { get; set; }
    public string FriendlyName { get; set; } = "";
    public string HostName { get; set; } = "";
    public string EngineType { get; set; } = "";
    public string DefaultDatabase { get; set; } = "";
    /// <summary>
    /// Port is text, so an unset port serializes as an empty string rather than 0.
    /// </summary>
    public string Port { get; set; } = "";
    public bool IsActive { get; set; }
}

/// <summary>
/// IsOnline starts false here, so an item returned before any check is filled reads as offline;
/// ResponseTimeMs is a double, which keeps fractions of a millisecond.
/// </summary>
public class ServerStatusProbeItem
{
    public long ServerId { get; set; }
    public string FriendlyName { get; set; } = "";
    public string HostName { get; set; } = "";
    public string EngineType { get; set; } = "";
    public string DefaultDatabase { get; set; } = "";
    public bool IsOnline { get; set; }
    public string Status { get; set; } = "";
    public double ResponseTimeMs { get; set; }
    public string ErrorMessage { get; set; } = "";
}

/// <summary>
/// IsOnline starts true, unlike ServerStatusProbeItem, so whoever fills a failed snapshot has to
/// set it false explicitly; ErrorMessage stays null when nothing went wrong.
/// </summary>
public class LiveMetricsPayload
{
    public long ServerId { get; set; }
    public string ServerName { get; set; } = "";
    public string EngineType { get; set; } = "";
    public bool IsOnline { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public string CloudEnvironment { get; set; } = "";

    public int TotalConnections { get; set; }
    public int ActiveSessions { get; set; }
    public int BlockedSessions { get; set; }
    public int Deadlocks { get; set; }

    /// <summary>
    /// Overall, SQL and host CPU are kept as three independent figures; no member here derives one
    /// from another, so each holds only what the filler puts in it.
    /// </summary>
    public double CpuUtilization { get; set; }
    public double SqlCpuUtilization { get; set; }
    public double HostCpuUtilization { get; set; }
    /// <summary>
    /// Memory comes in three unlinked families, unprefixed, Sql and Host, mixing GB sizes with
    /// percentages; nothing here checks that used plus free matches total, or that a percentage
    /// agrees with its GB pair.
    /// </summary>
    public double MemoryPct { get; set; }
    public double TotalMemoryGB { get; set; }
    public double UsedMemoryGB { get; set; }
    public double SqlMemoryUsedGB { get; set; }
    public double SqlMemoryTargetGB { get; set; }
    public double SqlMemoryPct { get; set; }
    public double SqlMemoryTotalGB { get; set; }
    public double SqlMaxMemoryGB { get; set; }
    /// <summary>
    /// SqlMemoryState is free text and IsSqlMemoryLow is a separate flag defaulting to false;
    /// neither is computed from the GB values.
    /// </summary>
    public string SqlMemoryState { get; set; } = "";
    public bool IsSqlMemoryLow { get; set; }
    public double HostMemoryTotalGB { get; set; }
    public double HostMemoryUsedGB { get; set; }
    public double HostMemoryFreeGB { get; set; }
    public double HostMemoryPct { get; set; }
    public double BufferCacheHitRatio { get; set; }
    public double DiskIoPct { get; set; }
    /// <summary>
    /// The wait figures here are doubles in milliseconds, while LiveSessionItem and
    /// BlockingNodeItem keep their waits as whole milliseconds in long.
    /// </summary>
    public double AvgWaitMs { get; set; }
    public double SignalWaitMs { get; set; }
    public double ResourceWaitMs { get; set; }

    public List<LiveSessionItem> ActiveSessionsList { get; set; } = new();
    public List<DatabaseConnectionItem> DatabaseConnections { get; set; } = new();
    public List<TopQueryItem> TopQueries { get; set; } = new();
    /// <summary>
    /// RunningQueries reuses TopQueryItem, the element type of TopQueries; each item also carries
    /// its own IsCurrentlyRunning flag.
    /// </summary>
    public List<TopQueryItem> RunningQueries { get; set; } = new();
    public List<WaitTypeItem> TopWaits { get; set; } = new();
    public List<BlockingNodeItem> BlockingChain { get; set; } = new();
    /// <summary>
    /// BlockingRisk is the only nullable section, so a missing summary serializes as null rather
    /// than as an object of zeros.
    /// </summary>
    public BlockingRiskSummary? BlockingRisk { get; set; }
    public List<LiveAlertItem> ActiveAlerts { get; set; } = new();

    // Filled only by FillSqlServerLiveMetricsAsync (LiveMonitorService.cs).
    public int SessionCount { get; set; }
    public int ActiveRequests { get; set; }
    public double BatchRequestsPerSec { get; set; }
    public double SqlCompilationsPerSec { get; set; }
    public double OsCpuPercent { get; set; }
    public int SqlServerUptimeMinutes { get; set; }
    /// <summary>
    /// These lists run parallel to earlier ones but with other element types: Queries
    /// (LiveQueryItem) beside ActiveSessionsList (LiveSessionItem), Waits (WaitItem) beside
    /// TopWaits (WaitTypeItem), and Alerts (LiveAlert) beside ActiveAlerts (LiveAlertItem). A
    /// client has to read the pair that its filler populates.
    /// </summary>
    public List<LiveQueryItem> Queries { get; set; } = new();
    public List<WaitItem> Waits { get; set; } = new();
    public List<LogEventItem> RecentEvents { get; set; } = new();
    public List<LiveAlert> Alerts { get; set; } = new();
}

public class LiveSessionItem
{
    public int Spid { get; set; }
    public string Status { get; set; } = "";
    public string LoginName { get; set; } = "";
    public string ProgramName { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string Command { get; set; } = "";
    public string WaitType { get; set; } = "";
    public long WaitTimeMs { get; set; }
    public long ElapsedMs { get; set; }
    public long CpuMs { get; set; }
    /// <summary>
    /// BlockingSpid is a plain int that defaults to 0 when unset, whereas LiveQueryItem uses a
    /// nullable BlockingSessionId.
    /// </summary>
    public int BlockingSpid { get; set; }
    public string QueryText { get; set; } = "";
}

/// <summary>
/// BlockedChildren holds further nodes of this same type, and each of them can hold its own, so a
/// serialized node carries its whole subtree nested to whatever depth the filler builds.
/// </summary>
public class BlockingNodeItem
{
    public int Spid { get; set; }
    public bool IsHead { get; set; }
    public int BlockedBySpid { get; set; }
    public string Command { get; set; } = "";
    public string LoginName { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string WaitType { get; set; } = "";
    public long WaitTimeMs { get; set; }
    public long CpuMs { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// DurationText is preformatted display text kept beside the numeric ElapsedMs; nothing here
    /// keeps the two in step.
    /// </summary>
    public string DurationText { get; set; } = "";
    public string QuerySummary { get; set; } = "";
    public List<BlockingNodeItem> BlockedChildren { get; set; } = new();
}

public class BlockingRiskSummary
{
    public int ChainDepth { get; set; }
    public int AffectedSessions { get; set; }
    /// <summary>
    /// LongestWaitSec is a double in seconds, whereas BlockingNodeItem.WaitTimeMs is whole
    /// milliseconds, so 4500 ms written here becomes 4.5.
    /// </summary>
    public double LongestWaitSec { get; set; }
    public int HeadSpid { get; set; }
    public string RootCause { get; set; } = "";
}

public class LiveAlertItem
{
    /// <summary>
    /// TimeUtc is a string, not a DateTime, so its format is fixed by whoever fills it and clients
    /// receive it as text.
    /// </summary>
    public string TimeUtc { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public int Count { get; set; }
    public string AffectedObject { get; set; } = "";
    public string ActionTab { get; set; } = "";
    public string ActionLabel { get; set; } = "";
}

public class DatabaseConnectionItem
{
    public string DatabaseName { get; set; } = "";
    public int TotalConnections { get; set; }
    public int ActiveSessions { get; set; }
    public double PctOfTotal { get; set; }
}

/// <summary>
/// TotalCpuMs is whole milliseconds while AvgCpuMs is a double, and duration is in seconds;
/// LastExecutedUtc can be null, with LastExecutedText as its display form.
/// </summary>
public class TopQueryItem
{
    public string QueryHash { get; set; } = "";
    public string QueryText { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public long TotalCpuMs { get; set; }
    public double AvgCpuMs { get; set; }
    public double DurationSec { get; set; }
    public long ExecCount { get; set; }
    public long LogicalReads { get; set; }
    public long PhysicalReads { get; set; }
    public long Writes { get; set; }
    public string PlanType { get; set; } = "";
    public bool IsCurrentlyRunning { get; set; }
    public string SourceType { get; set; } = "";
    public DateTime? LastExecutedUtc { get; set; }
    public string LastExecutedText { get; set; } = "";
    // SQL Server plan identifiers, sent back in QueryPlanAnalysisRequest.
    public string? PlanHandleHex { get; set; }
    public string? SqlHandleHex { get; set; }
    /// <summary>
    /// The statement offsets are nullable, so an item with no plan identifiers serializes them as
    /// null rather than 0.
    /// </summary>
    public int? StatementStartOffset { get; set; }
    public int? StatementEndOffset { get; set; }
}

public class WaitTypeItem
{
    public string Name { get; set; } = "";
    /// <summary>
    /// WaitTimeMs is a double here, unlike the long waits on sessions, and Percentage is whatever
    /// share the filler computes.
    /// </summary>
    public double WaitTimeMs { get; set; }
    public long TasksCount { get; set; }
    public double Percentage { get; set; }
}

public class LiveQueryItem
{
    public int SessionId { get; set; }
    /// <summary>
    /// A null BlockingSessionId is distinct from 0 here, unlike LiveSessionItem.BlockingSpid.
    /// </summary>
    public int? BlockingSessionId { get; set; }
    public string DatabaseName { get; set; } = "";
    public string SqlText { get; set; } = "";
    public double WaitTimeMs { get; set; }
    public string WaitTypeName { get; set; } = "";
    public string HostName { get; set; } = "";
    public string LoginName { get; set; } = "";
}

public class WaitItem
{
    public int SessionId { get; set; }
    public string WaitType { get; set; } = "";
    public double WaitDurationMs { get; set; }
    /// <summary>
    /// PotentialSpid is nullable, so a wait with no candidate session serializes it as null.
    /// </summary>
    public int? PotentialSpid { get; set; }
}

public class LogEventItem
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime Time { get; set; }
}

public class LiveAlert
{
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Counts sit beside their lists, OfflineDatabasesCount beside OfflineDatabases and
/// MissingBackupsCount beside MissingBackupsList, and nothing here keeps them equal; IsOnline again
/// starts true.
/// </summary>
public class SlowMetricsPayload
{
    public long ServerId { get; set; }
    public bool IsOnline { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public ServerConfigDetails Config { get; set; } = new();
    public List<StorageVolumeItem> StorageHealth { get; set; } = new();
    public List<DatabaseStorageItem> TopDatabases { get; set; } = new();
    public List<string> OfflineDatabases { get; set; } = new();
    public int OfflineDatabasesCount { get; set; }
    public int MissingBackupsCount { get; set; }
    public string MissingBackupsSummary { get; set; } = "";
    public List<MissingBackupDetailItem> MissingBackupsList { get; set; } = new();
    public List<RecommendationItem> Recommendations { get; set; } = new();
}

public class ServerConfigDetails
{
    public string Hostname { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    public string Edition { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string Collation { get; set; } = "";
    public string AuthMode { get; set; } = "";
    public string TlsVersion { get; set; } = "";
    public string EnvironmentType { get; set; } = "";
    public string CloudProvider { get; set; } = "";
    public int LogicalCores { get; set; }
    public int MaxDop { get; set; }
    /// <summary>
    /// Memory here is in MB, while LiveMetricsPayload reports its memory in GB.
    /// </summary>
    public double MaxServerMemMB { get; set; }
    public double BufferPoolMB { get; set; }
    public string LockPagesInMem { get; set; } = "";
    public string TargetRecoveryInterval { get; set; } = "";
    public string AGName { get; set; } = "";
    public string AGRole { get; set; } = "";
    public string AGStatus { get; set; } = "";
}

public class StorageVolumeItem
{
    public string DriveOrName { get; set; } = "";
    public double TotalGB { get; set; }
    public double UsedGB { get; set; }
    public double FreeGB { get; set; }
    /// <summary>
    /// UsedGB plus FreeGB is not checked against TotalGB, and PctUsed is stored, not derived.
    /// </summary>
    public double PctUsed { get; set; }
}

public class DatabaseStorageItem
{
    public string DatabaseName { get; set; } = "";
    public string StateDesc { get; set; } = "";
    public double TotalGB { get; set; }
    public double DataGB { get; set; }
    public double LogGB { get; set; }
    public double PctUsed { get; set; }
}

public class RecommendationItem
{
    public string Severity { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Remediation { get; set; } = "";
}

public class MissingBackupDetailItem
{
    public string DatabaseName { get; set; } = "";
    public string RecoveryModel { get; set; } = "";
    public string StateDesc { get; set; } = "";
    /// <summary>
    /// The backup dates are nullable, and the Text and Age strings are display forms kept beside
    /// the numeric DaysSince and MinutesSince values.
    /// </summary>
    public DateTime? LastFullBackupDate { get; set; }
    public string LastFullBackupText { get; set; } = "";
    public double DaysSinceFullBackup { get; set; }
    public string FullAge { get; set; } = "";
    public DateTime? LastLogBackupDate { get; set; }
    public string LastLogBackupText { get; set; } = "";
    public double MinutesSinceLogBackup { get; set; }
    public string LogAge { get; set; } = "";
    public double HoursOverdue { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// RpoStatus is the only nullable status text in this row.
    /// </summary>
    public string? RpoStatus { get; set; }
    public string RiskAssessment { get; set; } = "";
}

public class DeadlockDetailsResult
{
    /// <summary>
    /// Success starts true, so a failed result needs ErrorMessage set and Success cleared; Ring
    /// stays null when no ring-buffer data was attached.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public string DataSource { get; set; } = "";
    public string PermissionNote { get; set; } = "";
    public bool HasDetailedData { get; set; }
    public int TotalCount { get; set; }
    public List<DeadlockEventItem> Events { get; set; } = new();
    public DeadlockRingBufferResult? Ring { get; set; }
    public int RingBufferRefreshSeconds { get; set; }
    public string RecentDeadlocksText { get; set; } = "";
    public string RecordingText { get; set; } = "";
}

public class DeadlockEventItem
{
    public DateTime EventTime { get; set; }
    public string TimeAgo { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string ResourceType { get; set; } = "";
    public string VictimProcess { get; set; } = "";
    public string VictimQuery { get; set; } = "";
    public string WinnerQuery { get; set; } = "";
    public string DeadlockXml { get; set; } = "";
}

/// <summary>The system_health ring buffer's deadlock reports, read by ParseDeadlockRingBufferXml.</summary>
public class DeadlockRingBufferResult
{
    /// <summary>
    /// TotalDeadlocks and XmlCount are stored separately from Reports.Count and XmlFiles.Count and
    /// are not checked against them.
    /// </summary>
    public int TotalDeadlocks { get; set; }
    public List<DeadlockRingReport> Reports { get; set; } = new();
    public List<DeadlockXmlFileInfo> XmlFiles { get; set; } = new();
    public int XmlCount { get; set; }
    public string XmlPath { get; set; } = "";
    public string TimestampPrecision { get; set; } = "";
}

public class DeadlockRingReport
{
    public DateTime EventTimeUtc { get; set; }
    public string EventTimeDisplay { get; set; } = "";
    public string DeadlockXml { get; set; } = "";
}

public class DeadlockXmlFileInfo
{
    public string XmlPath { get; set; } = "";
    public string HostDisplay { get; set; } = "";
    public string LoggedDisplay { get; set; } = "";
}

public class ServerLogsResult
{
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public string ServerName { get; set; } = "";
    public string EngineType { get; set; } = "";
    /// <summary>
    /// TotalCount is stored separately from Entries.Count.
    /// </summary>
    public int TotalCount { get; set; }
    public List<ServerLogEntryItem> Entries { get; set; } = new();
}

public class ServerLogEntryItem
{
    public DateTime LogDate { get; set; }
    public string LogDateText { get; set; } = "";
    public string ProcessInfo { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Message { get; set; } = "";
}

public class QueryPlanAnalysisRequest
{
    /// <summary>
    /// Every identifier is nullable, so a request body may carry any subset of them; ServerId is
    /// not nullable and binds as 0 when absent.
    /// </summary>
    public long ServerId { get; set; }
    public string? QueryHash { get; set; }
    public string? QueryText { get; set; }
    public string? DatabaseName { get; set; }
    public string? PlanHandle { get; set; }
    public string? PlanHandleHex { get; set; }
    public string? SqlHandle { get; set; }
    public string? SqlHandleHex { get; set; }
    public int? StatementStartOffset { get; set; }
    public int? StatementEndOffset { get; set; }
}

public class LiveQueryPlanAnalysisResult
{
    /// <summary>
    /// Success starts false here, unlike DeadlockDetailsResult and ServerLogsResult, so a result
    /// returned without being set reads as a failure.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string AdvisorEngine { get; set; } = "";
    public bool HasPlan { get; set; }
    public bool ShowAdvisor { get; set; }
    public string PlanKind { get; set; } = "";
    public string? PlanXml { get; set; }
    public string? PlanGraphJson { get; set; }
    public List<string> Summary { get; set; } = new();
    public string FormattedHtmlSummary { get; set; } = "";
    public string FormattedHtmlResources { get; set; } = "";
    public string FormattedHtmlPills { get; set; } = "";
    public string FormattedHtmlOperators { get; set; } = "";
    public string FormattedHtmlFindings { get; set; } = "";
    public List<string> IndexSuggestions { get; set; } = new();
    public string? RewriteTitle { get; set; }
    public string? RewriteSql { get; set; }
    public string? RewriteNote { get; set; }
}
