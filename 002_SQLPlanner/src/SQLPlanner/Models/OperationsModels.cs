/*
 * Page models, request bodies and JSON rows for the operations screens: shared Chart.js payloads,
 * the SQL Server monitoring-job form and its health reports, Windows server dashboards and alert
 * details, event-log analytics, ServiceNow ticketing, job execution logs, monitored-job lists,
 * handover notes and customers. Apart from two computed flags and the date defaults of
 * JobExecLogSearchRequest, the types hold no logic. Non-nullable strings start empty and lists
 * start as their own new instances, so views and serializers meet "" and [] rather than null. Many
 * report rows carry dates as preformatted strings, so their filler fixes the format, and
 * SelectListItem lists from ASP.NET Core MVC feed drop-downs.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace SQLPlanner.Models;

// ── Charts (EventLog, WindowsServer, ReportService KPI trend, WaitAnalysis) ──

/// <summary>
/// One Chart.js chart: Labels is the x axis and every dataset holds one value per label. Unit,
/// Mode, ServerMap and Tz are set only by the charts that need them and stay null otherwise.
/// </summary>
public class ChartPayload
{
    /// <summary>
    /// Labels are strings, so times and server names reach the chart already formatted. Nothing
    /// here enforces the one-value-per-label rule, so a filler that builds 24 hourly labels must
    /// also build 24 values in every dataset.
    /// </summary>
    public List<string> Labels { get; set; } = new();
    public List<ChartDataset> Datasets { get; set; } = new();
    public string? Unit { get; set; }
    /// <summary>"servers" when each label is a server; ServerMap then maps the label to its id.</summary>
    public string? Mode { get; set; }
    /// <summary>
    /// Keys are label texts, so each label can map to only one id; labels have to be unique for the
    /// map to cover every server.
    /// </summary>
    public Dictionary<string, string>? ServerMap { get; set; }
    public string? Tz { get; set; }
}

public class ChartDataset
{
    public string Label { get; set; } = "";
    /// <summary>
    /// Data is an array, not a list, and starts as the shared empty array; a filled series replaces
    /// it, since an array cannot be appended to.
    /// </summary>
    public double[] Data { get; set; } = Array.Empty<double>();
    /// <summary>
    /// BackgroundColor has no ignore condition, so it is always written, as "" when unset.
    /// </summary>
    public string BackgroundColor { get; set; } = "";
    /// <summary>Left out of the JSON when unset, so Chart.js keeps its own border defaults.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BorderColor { get; set; }
    /// <summary>
    /// BorderWidth uses the same null rule as BorderColor; an explicit 0 is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BorderWidth { get; set; }
    /// <summary>
    /// Hidden is always written and defaults to false, so every dataset starts visible.
    /// </summary>
    public bool Hidden { get; set; }
}

// ── Alert (MS SQL Server monitoring job) ─────────────────────────────────────

/// <summary>
/// The Create/Edit form of a monitoring job. Threshold numbers start at the values a new job
/// offers; the Edit path overwrites them from AlertMe_Threshold_Definition.
/// </summary>
public class AlertFormModel
{
    /// <summary>
    /// StatusIsError only qualifies StatusMessage. Both start unset, so a fresh form carries no
    /// message, and Connected starts false until the filler sets it.
    /// </summary>
    public bool IsEdit { get; set; }
    public bool Connected { get; set; }
    public string? StatusMessage { get; set; }
    public bool StatusIsError { get; set; }

    // Connection
    public string JobID { get; set; } = "";
    /// <summary>
    /// JobID is a string here, whereas ServerHealthJobRow and MaintenanceJobRow carry their JobId
    /// as a Guid.
    /// </summary>
    public string JobName { get; set; } = "";
    public string ServerName { get; set; } = "";
    /// <summary>
    /// AuthType starts as the exact text "SQL Server Authentication" and DefaultDBtoConnect as
    /// "master"; both are plain strings, so code matching them must use the same spelling.
    /// </summary>
    public string AuthType { get; set; } = "SQL Server Authentication";
    public string UserID { get; set; } = "";
    /// <summary>
    /// Password is nullable, so a form posted without it binds null; PasswordIsEncrypted is a
    /// separate flag that nothing here ties to the value.
    /// </summary>
    public string? Password { get; set; }
    public bool PasswordIsEncrypted { get; set; }
    public string DefaultDBtoConnect { get; set; } = "master";
    public string EmailAddress { get; set; } = "";
    /// <summary>
    /// CustId is a nullable string, while CustomerOptions holds the drop-down entries it is chosen
    /// from.
    /// </summary>
    public string? CustId { get; set; }
    public List<SelectListItem> CustomerOptions { get; set; } = new();
    /// <summary>Data-pull interval in minutes (1, 2, 5 or 10).</summary>
    public int Frequency { get; set; } = 2;

    // Read from the connected server
    public string OsType { get; set; } = "";
    /// <summary>
    /// OsType, IsSysAdmin, HostName and IsAzureManagedDb start empty or false, so a form that never
    /// connected reports no OS, no sysadmin rights and no Azure database.
    /// </summary>
    public bool IsSysAdmin { get; set; }
    public string HostName { get; set; } = "";
    public bool IsAzureManagedDb { get; set; }
    public bool DuplicateScheduleExists { get; set; }
    /// <summary>
    /// Three database lists are kept apart: AvailableDatabases, AvailableAzureDatabases and
    /// AzureDatabases, each starting empty. The per-check database lists further down are separate
    /// selections.
    /// </summary>
    public List<string> AvailableDatabases { get; set; } = new();
    public List<string> AvailableAzureDatabases { get; set; } = new();
    public List<string> AzureDatabases { get; set; } = new();
    public List<string> AvailableDrives { get; set; } = new();
    public List<string> AgentJobNames { get; set; } = new();

    // Extended-event file location
    public bool ExtendedDataLocationCheck { get; set; }
    /// <summary>
    /// Both location fields are nullable and independent of ExtendedDataLocationCheck, so either
    /// can be null while the check is on.
    /// </summary>
    public string? ExtendedDataDrive { get; set; }
    public string? ExtendedDataPathNonWindows { get; set; }

    // Thresholds
    public bool CpuCheck { get; set; }
    /// <summary>
    /// Each threshold pairs a bool check, always starting false, with numbers that keep their
    /// defaults even while the check is off. A new form therefore opens with every check unticked
    /// but with CPU at 80 and 10, drive space at 15, and RAM at 90 and 1 already filled in.
    /// </summary>
    public int CpuUsagePercent { get; set; } = 80;
    public int CpuUsageMinute { get; set; } = 10;
    public bool DiskDriveCheck { get; set; }
    public int DriveSpacePercent { get; set; } = 15;
    public bool RamCheck { get; set; }
    public int RamUsesPercent { get; set; } = 90;
    public int RamHours { get; set; } = 1;
    public bool SqlLogCheck { get; set; }
    public int SqlLogMinutes { get; set; } = 10;
    public bool MdfSizeCheck { get; set; }
    /// <summary>
    /// Checks that act on chosen databases carry their own list, each starting empty and
    /// independent of the lists read from the server above.
    /// </summary>
    public List<string> MdfCheckDatabases { get; set; } = new();
    public int MdfFreePercent { get; set; } = 10;
    public bool LdfSizeCheck { get; set; }
    public List<string> LdfCheckDatabases { get; set; } = new();
    public int LdfFreePercent { get; set; } = 10;
    public bool ConnectionCheck { get; set; }
    public bool DeadlockCheck { get; set; }
    public int BlockThresholdSeconds { get; set; } = 30;
    public bool StorageAnalysisCheck { get; set; }
    public List<string> StorageAnalysisDatabases { get; set; } = new();
    public bool FullBackupCheck { get; set; }
    public List<string> FullBackupDatabases { get; set; } = new();
    /// <summary>
    /// FullBackupDays, DiffBackupHours and LogBackupMinutes are counted in days, hours and minutes
    /// respectively, so their defaults of 7, 24 and 60 sit on three different scales.
    /// </summary>
    public int FullBackupDays { get; set; } = 7;
    public bool DiffBackupCheck { get; set; }
    public List<string> DiffBackupDatabases { get; set; } = new();
    public int DiffBackupHours { get; set; } = 24;
    /// <summary>
    /// DiffBackupExcludeDays is a list of free strings; nothing here restricts what they contain.
    /// </summary>
    public List<string> DiffBackupExcludeDays { get; set; } = new();
    public bool LogBackupCheck { get; set; }
    public List<string> LogBackupDatabases { get; set; } = new();
    public int LogBackupMinutes { get; set; } = 60;
    public bool OfflineDbCheck { get; set; }
    /// <summary>
    /// OfflineDbExcludeDatabases and ExcludeAgentJobNames are exclusion lists, the opposite sense
    /// of the per-check database lists above.
    /// </summary>
    public List<string> OfflineDbExcludeDatabases { get; set; } = new();
    public bool EnableAgentCheck { get; set; }
    public bool ExcludeAgentJobCheck { get; set; }
    public List<string> ExcludeAgentJobNames { get; set; } = new();
    public bool WaitsAnalysisCheck { get; set; }
    public bool MonitorPerfCntCheck { get; set; }
    /// <summary>
    /// MonitorPerfCntValue and PullExecPlanValue are strings beside bool checks, starting at "YES"
    /// and "0". They are not numbers or flags, so code reading them must compare the text.
    /// </summary>
    public string MonitorPerfCntValue { get; set; } = "YES";
    public bool PullExecPlanCheck { get; set; }
    public string PullExecPlanValue { get; set; } = "0";
    public bool BufferCacheLowCheck { get; set; }
    public int BufferCacheLowThreshold { get; set; } = 90;
    public bool VlfCheck { get; set; }
    /// <summary>
    /// VlfCheck carries two numbers: VlfSizeGb, starting at 1, and VlfCount, starting at 1000.
    /// </summary>
    public int VlfSizeGb { get; set; } = 1;
    public int VlfCount { get; set; } = 1000;
    /// <summary>
    /// The checks from here to the end of the class are bool-only and have no threshold number.
    /// </summary>
    public bool DbIoLatencyCheck { get; set; }
    public bool IoTakingLongerCheck { get; set; }
    public bool CorruptionErrorCheck { get; set; }
    public bool OsErrorCheck { get; set; }
    public bool FatalErrorCheck { get; set; }
    public bool SevereErrorCheck { get; set; }
    public bool MemoryPressureCheck { get; set; }
    public bool InvalidLoginCheck { get; set; }
    public bool ServerRebootedCheck { get; set; }
    public bool AoSecLagCheck { get; set; }
    public bool SqlFailoverCheck { get; set; }
    public bool AoSuspendedCheck { get; set; }
    public bool MissingLogBlockAoCheck { get; set; }
}

// ── Server Health (SQL Server) ───────────────────────────────────────────────

public class ExpensiveQueryRow
{
    public string QueryText { get; set; } = "";
    public string DbName { get; set; } = "";
    public double AvgCpuSec { get; set; }
    public double TotalCpuSec { get; set; }
    public double AvgElapsedSec { get; set; }
    public double TotalElapsedSec { get; set; }
    public double AvgReadMb { get; set; }
    public double TotalReadMb { get; set; }
    public long ExecCount { get; set; }
    public string LastExecTime { get; set; } = "";
}

public class DeadlockReportResponse
{
    public List<DeadlockCountRow> Counts { get; set; } = new();
    public List<DeadlockDetailRow> Details { get; set; } = new();
}

public class DeadlockCountRow
{
    public string DbName { get; set; } = "";
    public int Count { get; set; }
    public string Comment { get; set; } = "";
}

public class DeadlockDetailRow
{
    /// <summary>
    /// This property is named DateTime but typed string. Inside this class the name DateTime refers
    /// to the property, so code added here that needs the System.DateTime type must qualify it. The
    /// same holds in every later row type with a DateTime string property.
    /// </summary>
    public string DateTime { get; set; } = "";
    public string VictimProcessId { get; set; } = "";
    public string NormalProcessId { get; set; } = "";
    public string ProcessId1Details { get; set; } = "";
    public string ProcessId2Details { get; set; } = "";
    public string ObjectName1 { get; set; } = "";
    public string ObjectName2 { get; set; } = "";
    /// <summary>Ask-AI token; null for rows without process details.</summary>
    public string? AiToken { get; set; }
}

public class BlockingReportResponse
{
    public List<BlockingDayRow> ByDay { get; set; } = new();
    public List<BlockingDbRow> ByDb { get; set; } = new();
    public List<BlockingDetailRow> Details { get; set; } = new();
}

public class BlockingDayRow
{
    public string DateTime { get; set; } = "";
    /// <summary>
    /// TotalWaitSeconds is a whole-second int, while BlockingDetailRow keeps its waits as doubles.
    /// </summary>
    public int TotalWaitSeconds { get; set; }
    public string Comment { get; set; } = "";
}

public class BlockingDbRow
{
    public string DbName { get; set; } = "";
    public int TotalBlockCount { get; set; }
    public string Comment { get; set; } = "";
}

public class BlockingDetailRow
{
    public string LastBatchStarted { get; set; } = "";
    public string BlockedProcessId { get; set; } = "";
    public double BlockedWaitSeconds { get; set; }
    public double BlockingWaitSeconds { get; set; }
    public string BlockedDetails { get; set; } = "";
    public string BlockingDetails { get; set; } = "";
    /// <summary>
    /// Nullable like DeadlockDetailRow.AiToken, so a row without a token serializes null.
    /// </summary>
    public string? AiToken { get; set; }
}

public class ServerFilterInfoDto
{
    public string OsType { get; set; } = "";
    /// <summary>
    /// IsAzureManagedDb is a bool beside the OsType text, and Databases starts empty.
    /// </summary>
    public bool IsAzureManagedDb { get; set; }
    public List<string> Databases { get; set; } = new();
}

/// <summary>IsAzure decides which list is filled: Azure (DTU points) or OnPrem (CPU points).</summary>
public class CpuUsageResponse
{
    public bool IsAzure { get; set; }
    public List<AzureDtuPointDto> Azure { get; set; } = new();
    /// <summary>
    /// Both lists always start empty, so the list not chosen by IsAzure still serializes as an
    /// empty array rather than null.
    /// </summary>
    public List<CpuUsagePointDto> OnPrem { get; set; } = new();
}

public class AzureDtuPointDto
{
    public string DateTime { get; set; } = "";
    public double Dtu { get; set; }
    public double InstanceCpu { get; set; }
    public double Memory { get; set; }
    public double InstanceMemory { get; set; }
    public double XtpStorage { get; set; }
    public double Worker { get; set; }
    public double Session { get; set; }
    public double LoginRate { get; set; }
    public double Log { get; set; }
    public double DataIo { get; set; }
}

public class CpuUsagePointDto
{
    public string DateTime { get; set; } = "";
    public double SqlCpuPercent { get; set; }
    public double OtherProcessCpuPercent { get; set; }
    public double TotalCpuPercent { get; set; }
}

public class RamUsageResponse
{
    /// <summary>
    /// TotalPhysicalMemoryGb is an int, so the memory size reaches clients in whole GB, while the
    /// points carry percentages as doubles.
    /// </summary>
    public int TotalPhysicalMemoryGb { get; set; }
    public List<RamUsagePointDto> Points { get; set; } = new();
}

public class RamUsagePointDto
{
    public string DateTime { get; set; } = "";
    public double TotalMemoryUsedPercent { get; set; }
    public double SqlServerMemoryUsedPercent { get; set; }
    public double OtherProcessMemoryUsedPercent { get; set; }
}

public class SqlCompilationPointDto
{
    public string DateTime { get; set; } = "";
    /// <summary>
    /// BatchRequests, Compilations and ReCompilations are three series that share one timestamp
    /// string per point.
    /// </summary>
    public double BatchRequests { get; set; }
    public double Compilations { get; set; }
    public double ReCompilations { get; set; }
}

public class PerfCounterPointDto
{
    public string DateTime { get; set; } = "";
    public double Value { get; set; }
}

public class ConnectivityResponse
{
    public List<ConnectivitySummaryRow> Summary { get; set; } = new();
    public List<ConnectivityDetailRow> Details { get; set; } = new();
}

public class ConnectivitySummaryRow
{
    public string ServerConnected { get; set; } = "";
    /// <summary>
    /// ConnectionMinutes is a whole-minute int, and CreateDateTime in the detail rows is
    /// preformatted text.
    /// </summary>
    public int ConnectionMinutes { get; set; }
    public string Comment { get; set; } = "";
}

public class ConnectivityDetailRow
{
    public string ServerConnected { get; set; } = "";
    public string Descriptions { get; set; } = "";
    public string CreateDateTime { get; set; } = "";
}

public class SqlErrorLogCountResponse
{
    /// <summary>
    /// Even a single count is wrapped in an object, so the JSON body is an object with a Count
    /// member rather than a bare number.
    /// </summary>
    public int Count { get; set; }
}

public class SqlErrorLogGroupsResponse
{
    /// <summary>
    /// Follows the same IsAzure pattern as CpuUsageResponse: both group lists start empty, and only
    /// one is meant to be filled.
    /// </summary>
    public bool IsAzure { get; set; }
    public List<AzureErrorLogGroupRow> AzureGroups { get; set; } = new();
    public List<SqlErrorLogGroupRow> OnPremGroups { get; set; } = new();
}

public class AzureErrorLogGroupRow
{
    public string DatabaseName { get; set; } = "";
    public string EventSubtypeDesc { get; set; } = "";
    public int ErrCnt { get; set; }
}

public class SqlErrorLogGroupRow
{
    public string Descriptions { get; set; } = "";
    public int Counts { get; set; }
}

public class SqlErrorLogDetailRow
{
    /// <summary>
    /// The on-premises and Azure detail rows have different columns; the Azure row adds severity,
    /// an event count and additional data, all as text apart from EventCount.
    /// </summary>
    public string ServerAddress { get; set; } = "";
    public string LogDate { get; set; } = "";
    public string Descriptions { get; set; } = "";
}

public class AzureErrorLogDetailRow
{
    public string DatabaseName { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EventSubtypeDesc { get; set; } = "";
    public string Severity { get; set; } = "";
    public int EventCount { get; set; }
    public string Description { get; set; } = "";
    public string AdditionalData { get; set; } = "";
}

/// <summary>Found is false when the job has no Srvr_Config row; every text then stays empty.</summary>
public class ServerConfigDto
{
    public bool Found { get; set; }
    public string MajorVersion { get; set; } = "";
    public string Edition { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string ServerProductLevel { get; set; } = "";
    /// <summary>
    /// Every config value, including flags such as IsClustered and IsIntegratedSecurityOnly, is
    /// text, so clients receive whatever strings the filler wrote.
    /// </summary>
    public string IsClustered { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string Collation { get; set; } = "";
    public string SingleMultiUser { get; set; } = "";
    public string CreateDateTime { get; set; } = "";
    public string ResourceLastUpdateDateTime { get; set; } = "";
    public string IsIntegratedSecurityOnly { get; set; } = "";
    public string ComputerNamePhysicalNetBIOS { get; set; } = "";
    public string LicenseType { get; set; } = "";
    public string IsFullTextInstalled { get; set; } = "";
    public string SqlCharSetName { get; set; } = "";
    public string SqlSortOrderName { get; set; } = "";
}

public class ExecutedQueriesResponse
{
    /// <summary>
    /// ByDb and ByApp share ExecutedQueryByDimRow, whose Name holds a database or an application
    /// name depending on which list it sits in.
    /// </summary>
    public List<ExecutedQueryByDimRow> ByDb { get; set; } = new();
    public List<ExecutedQueryByDimRow> ByApp { get; set; } = new();
    public List<ExecutedQueryRangeRow> ByRange { get; set; } = new();
}

public class ExecutedQueryByDimRow
{
    public string Name { get; set; } = "";
    public string QryEventName { get; set; } = "";
    public double TotalCpuSec { get; set; }
    public string Comment { get; set; } = "";
}

public class ExecutedQueryRangeRow
{
    /// <summary>
    /// Id is a string, so range identifiers pass through as text; the three Found counters are
    /// whole numbers per range.
    /// </summary>
    public string Id { get; set; } = "";
    public string Range { get; set; } = "";
    public double CpuTimeSec { get; set; }
    public int IndexScanFound { get; set; }
    public int MissingIndexFound { get; set; }
    public int ImplicitConversionsFound { get; set; }
}

/// <summary>One statement of a query range: the same row the dashboard's long-query detail reads.</summary>
public class QueryRangeDetailRow : LongQueryDetailRow
{
}

public class IoStatsResponse
{
    /// <summary>
    /// Five independent IO tables; none is computed from another here.
    /// </summary>
    public List<IoOverallRow> OverallByDb { get; set; } = new();
    public List<IoLogicalFileRow> ByLogicalFile { get; set; } = new();
    public List<IoTrendRow> ReadTrendByDb { get; set; } = new();
    public List<IoLatencyHourlyRow> LatencyHourly { get; set; } = new();
    public List<IoLatencyLatestRow> LatencyLatest { get; set; } = new();
}

public class IoOverallRow
{
    public string DbName { get; set; } = "";
    public double TotalReadWriteMb { get; set; }
}

public class IoLogicalFileRow
{
    public string LogicalName { get; set; } = "";
    public double ReadMb { get; set; }
    public double WriteMb { get; set; }
}

public class IoTrendRow
{
    public string Date { get; set; } = "";
    public string DbName { get; set; } = "";
    public double ReadMb { get; set; }
    public double WriteMb { get; set; }
}

public class IoLatencyHourlyRow
{
    public string DbName { get; set; } = "";
    public double AvgReadLatencyMs { get; set; }
    public double AvgWriteLatencyMs { get; set; }
    public double AvgTotalLatencyMs { get; set; }
    /// <summary>
    /// The latency rows carry CreateDateTime as text, so sorting them as strings orders them by
    /// time only if the filler uses a sortable format.
    /// </summary>
    public string CreateDateTime { get; set; } = "";
}

public class IoLatencyLatestRow
{
    public string DbName { get; set; } = "";
    public string LogicalName { get; set; } = "";
    public string PhysicalFileLocName { get; set; } = "";
    public double AvgReadLatencyMs { get; set; }
    public double AvgWriteLatencyMs { get; set; }
    public double AvgTotalLatencyMs { get; set; }
    public string CreateDateTime { get; set; } = "";
}

// ── Windows Server health ────────────────────────────────────────────────────

public class WindowsServerDashboardViewModel
{
    public bool ShowRegistration { get; set; }
    /// <summary>
    /// LicenseOverUsageMessage is nullable, so a page without a license notice carries null.
    /// </summary>
    public string? LicenseOverUsageMessage { get; set; }
    public List<SelectListItem> Servers { get; set; } = new();
}

/// <summary>One dashboard card: the server's overall severity and one metric per category.</summary>
public class ServerBoxInfo
{
    public string ServerGuid { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Color { get; set; } = "";
    /// <summary>
    /// Order is a plain int for arranging cards. The six metrics each start as their own new
    /// ServerBoxMetric, so none is null even if never filled.
    /// </summary>
    public int Order { get; set; }
    public ServerBoxMetric Cpu { get; set; } = new();
    public ServerBoxMetric Memory { get; set; } = new();
    public ServerBoxMetric Storage { get; set; } = new();
    public ServerBoxMetric Service { get; set; } = new();
    public ServerBoxMetric Iis { get; set; } = new();
    public ServerBoxMetric SrvrOffline { get; set; } = new();
}

public class ServerBoxMetric
{
    public string Status { get; set; } = "";
    /// <summary>
    /// IsAlert is a bool beside the Status and Trend texts; nothing here derives one from the
    /// others.
    /// </summary>
    public bool IsAlert { get; set; }
    public string Trend { get; set; } = "";
}

public class HistoricalAlertRow
{
    public string ServerName { get; set; } = "";
    public string ThresholdCategoryName { get; set; } = "";
    public string WarningOrCritical { get; set; } = "";
    public int AlertCount { get; set; }
}

public class HistoricalAlertDetailRow
{
    public string ServerName { get; set; } = "";
    public string ThresholdCategoryName { get; set; } = "";
    public DateTime? EventDateServerEndTime { get; set; }
    public string WarningOrCritical { get; set; } = "";
    /// <summary>
    /// CurrentUsageValue is text here but a double in UptimeDetailRow.
    /// </summary>
    public string CurrentUsageValue { get; set; } = "";
}

public class ExcludedServerRow
{
    public string ServerGuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string DnsHostName { get; set; } = "";
    public bool IsActive { get; set; }
}

/// <summary>
/// The Edit Alert form of one Windows server. The numbers start at the values kept when a stored
/// threshold is missing or out of range (percent and minutes 1-100, free percent 0-100, free GB
/// 0-300).
/// </summary>
public class ServerAlertThresholdSettings
{
    public bool CpuCheck { get; set; }
    public int CpuUsagePercent { get; set; } = 80;
    public int CpuUsageMinutes { get; set; } = 5;
    public bool MemoryCheck { get; set; }
    public int MemoryUsagePercent { get; set; } = 90;
    public int MemoryUsageMinutes { get; set; } = 5;
    public bool StorageCheck { get; set; }
    public int FreeStoragePercent { get; set; } = 10;
    public int DiskFreeByGb { get; set; } = 20;
    /// <summary>
    /// The three checks from ServerDownCheck onward are bool-only and carry no numbers.
    /// </summary>
    public bool ServerDownCheck { get; set; }
    public bool ServiceNotRunningCheck { get; set; }
    public bool IisCheck { get; set; }
}

public class DiskStorageRow
{
    public string ServerGuid { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string DiskDriveName { get; set; } = "";
    public double FullSizeGb { get; set; }
    public double FreeSpaceGb { get; set; }
    public double UsedSpaceGb { get; set; }
    /// <summary>
    /// Timestamp is nullable, and UsedSpaceGb is stored beside FullSizeGb and FreeSpaceGb rather
    /// than derived from them.
    /// </summary>
    public DateTime? Timestamp { get; set; }
}

public class ProcessAnalysisRow
{
    public string ServerGuid { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string DnsHostName { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public int AvgCpu { get; set; }
    public int MaxCpu { get; set; }
    public int AvgMemoryUsagePercent { get; set; }
    /// <summary>
    /// The CPU and memory figures are whole-number ints, while network usage stays a double in MB.
    /// </summary>
    public double AvgNetworkUsageMb { get; set; }
}

public class ProcessIndividualUsageRow
{
    public string Server { get; set; } = "";
    public string DnsHostName { get; set; } = "";
    public string Process { get; set; } = "";
    public int AvgCpu { get; set; }
    public int MaxCpu { get; set; }
    public int MemoryUsagePercent { get; set; }
    /// <summary>
    /// NetworkUsageMb is an int here, unlike the double in ProcessAnalysisRow, so fractions of a
    /// megabyte are not kept.
    /// </summary>
    public int NetworkUsageMb { get; set; }
    public string CaptureTime { get; set; } = "";
}

/// <summary>The Alert Details page: affected servers, uptime, the three report tables, top processes and four trend charts.</summary>
public class AlertDetailsResult
{
    public List<AffectedServerRow> AffectedServers { get; set; } = new();
    public UptimeSummary Uptime { get; set; } = new();
    public List<DiskStorageRow> DiskStorage { get; set; } = new();
    public List<ServiceDownRow> IisServiceDown { get; set; } = new();
    public List<ServiceDownRow> WindowsServiceDown { get; set; } = new();
    public List<ProcessAnalysisRow> CpuProcesses { get; set; } = new();
    public List<ProcessAnalysisRow> MemoryProcesses { get; set; } = new();
    public ChartPayload CpuTrendChart { get; set; } = new();
    public ChartPayload MemoryTrendChart { get; set; } = new();
    public ChartPayload NetworkIoChart { get; set; } = new();
    public ChartPayload DiskIoChart { get; set; } = new();
}

public class AffectedServerRow
{
    public string ServerGuid { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string ThresholdCategoryName { get; set; } = "";
    public string WarningOrCritical { get; set; } = "";
}

public class UptimeSummary
{
    /// <summary>
    /// The minute counts are ints and the percentages are decimals. Nothing here computes the
    /// percentages, and HasData is a separate flag the filler sets.
    /// </summary>
    public int TotalMinutes { get; set; }
    public int ObservedMinutes { get; set; }
    public int DownMinutes { get; set; }
    public int NoDataMinutes { get; set; }
    public bool HasData { get; set; }
    public decimal DownPercent { get; set; }
    public decimal UpPercent { get; set; }
}

public class ServiceDownRow
{
    public string ServerGuid { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string ServiceName { get; set; } = "";
    /// <summary>
    /// MinutesDownDuration and TotalMinute are separate whole-minute counts.
    /// </summary>
    public string DeterminePoolOrSite { get; set; } = "";
    public int MinutesDownDuration { get; set; }
    public int TotalMinute { get; set; }
    public string WarningOrCritical { get; set; } = "";
}

/// <summary>The detail popup of one server and alert category.</summary>
public class AlertCategoryDetailResult
{
    public string Category { get; set; } = "";
    public string ServerName { get; set; } = "";
    /// <summary>
    /// DetectionCount is stored apart from Detections.Count, and DetectionsTruncated is its own
    /// flag; nothing here keeps the three in step.
    /// </summary>
    public int DetectionCount { get; set; }
    public List<AlertDetectionRow> Detections { get; set; } = new();
    public bool DetectionsTruncated { get; set; }
    public int EpisodeJoinMinutes { get; set; }
    public List<AlertEpisodeRow> Episodes { get; set; } = new();
    public int EpisodeCount { get; set; }
    public int TotalAlertMinutes { get; set; }
    public string TotalAlertDurationText { get; set; } = "";
    public string EpisodeSourceNote { get; set; } = "";
    public List<ServiceDownPeriodRow> ServiceDownPeriods { get; set; } = new();
    public int ServicesAffected { get; set; }
    /// <summary>
    /// PeakValue and the Min, Max, Avg and Highest values of the row types below are nullable
    /// strings, so a missing figure serializes null rather than 0.
    /// </summary>
    public string? PeakValue { get; set; }
    public string RuleText { get; set; } = "";
    public string ThresholdNote { get; set; } = "";
}

public class AlertDetectionRow
{
    /// <summary>
    /// WindowFrom is nullable while WindowTo is not, so a detection always has an end time but may
    /// lack a start.
    /// </summary>
    public DateTime? WindowFrom { get; set; }
    public DateTime WindowTo { get; set; }
    public bool WindowChained { get; set; }
    public string Severity { get; set; } = "";
    public string? MinValue { get; set; }
    public string? MaxValue { get; set; }
    public string? AvgValue { get; set; }
    public List<string> Descriptions { get; set; } = new();
}

public class AlertEpisodeRow
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public int DurationMinutes { get; set; }
    public string DurationText { get; set; } = "";
    public int Detections { get; set; }
    public string Severity { get; set; } = "";
    public string? HighestAvg { get; set; }
    public string? HighestMax { get; set; }
}

public class ServiceDownPeriodRow
{
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LastStatus { get; set; } = "";
    public string StartupType { get; set; } = "";
    public string ErrorInfo { get; set; } = "";
    /// <summary>
    /// DownFrom and DownTo are always set; RecoveredAt is nullable, and StillDownAtEndOfRange is a
    /// separate flag beside it.
    /// </summary>
    public DateTime DownFrom { get; set; }
    public DateTime DownTo { get; set; }
    public int DurationMinutes { get; set; }
    public string DurationText { get; set; } = "";
    public int DownSamples { get; set; }
    public DateTime? RecoveredAt { get; set; }
    public bool StillDownAtEndOfRange { get; set; }
}

public class UptimeDetailRow
{
    public string ThresholdCategoryName { get; set; } = "";
    public DateTime? EventDateTime { get; set; }
    public double CurrentUsageValue { get; set; }
}

// ── Event log ────────────────────────────────────────────────────────────────

public class EventLogServerRow
{
    public string ServerGuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string DnsHostName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    /// <summary>
    /// IsSelected is a bool per row, so a server list can return its current selection alongside
    /// the servers.
    /// </summary>
    public bool IsSelected { get; set; }
}

/// <summary>Null members do not filter. FromDate and ToDate count by whole days; HourStart narrows the grid to one hour.</summary>
public class EventLogFilter
{
    public string? ServerGuid { get; set; }
    /// <summary>
    /// EventSource holds one source while EventSources holds a list; both are nullable and
    /// independent of each other.
    /// </summary>
    public string? EventSource { get; set; }
    public string? Message { get; set; }
    public string? EventType { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public DateTime? HourStart { get; set; }
    public List<string>? EventSources { get; set; }
}

public class EventLogAnalyticsViewModel
{
    public List<SelectListItem> Servers { get; set; } = new();
}

public class EventLogAnalyticsResult
{
    public List<EventLogEntryRow> Rows { get; set; } = new();
    public ChartPayload HourlyChart { get; set; } = new();
    /// <summary>
    /// The hourly and per-server charts each start as a new ChartPayload, so both serialize as
    /// objects with empty labels even when nothing is found.
    /// </summary>
    public ChartPayload ServerChart { get; set; } = new();
    public List<EventSourceOption> Sources { get; set; } = new();
}

public class EventLogEntryRow
{
    public string ServerGuid { get; set; } = "";
    public string EventLogSource { get; set; } = "";
    public string EventType { get; set; } = "";
    public string EventSource { get; set; } = "";
    public string Message { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public DateTime TimeGenerated { get; set; }
}

public class EventSourceOption
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
}

// ── ITSM (ServiceNow) ────────────────────────────────────────────────────────

/// <summary>The ServiceNow connection read from ApplicationConfiguration.</summary>
public class ServiceNowConfig
{
    public string InstanceUrl { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>
    /// IsConfigured below treats whitespace-only values as unset: with InstanceUrl and Password
    /// filled but Username set to "  ", it gives false.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>A client can be built only when the URL, user and password are all set.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(InstanceUrl)
        && !string.IsNullOrWhiteSpace(Username)
        && !string.IsNullOrWhiteSpace(Password);
}

/// <summary>Fields missing from the ServiceNow answer stay null.</summary>
public class ServiceNowIncidentStatus
{
    public string? SysId { get; set; }
    public string? Number { get; set; }
    public string? State { get; set; }
}

public class ServiceNowIncidentStateDefinition
{
    public int Value { get; set; }
    public string? Label { get; set; }
}

public class ItsmTicketHistoryViewModel
{
    public bool IsAdmin { get; set; }
    public List<SelectListItem> StatusOptions { get; set; } = new();
}

public class ItsmTicketRow
{
    public int Id { get; set; }
    public string ServerName { get; set; } = "";
    public string AlertCategoryName { get; set; } = "";
    public DateTime? LastTktCreateDateTime { get; set; }
    public string EmailMsg { get; set; } = "";
    public string TicketStatus { get; set; } = "";
    /// <summary>
    /// TicketItsmSysId starts empty, so a new row can create a ticket; a value of only spaces also
    /// counts as none.
    /// </summary>
    public string TicketItsmSysId { get; set; } = "";
    public string IncidentId { get; set; } = "";
    public DateTime? TicketLastUpdatedOn { get; set; }
    public string ServerTypeSqlWin { get; set; } = "";

    /// <summary>A row opens a ServiceNow incident only once: while it has no sys_id yet.</summary>
    public bool CanCreateTicket => string.IsNullOrWhiteSpace(TicketItsmSysId);
}

public class ItsmAlertRulesViewModel
{
    public bool IsAdmin { get; set; }
    public List<ItsmAlertRuleRow> Rows { get; set; } = new();
}

public class ItsmAlertRuleRow
{
    public int Id { get; set; }
    public bool IsRequired { get; set; }
    public string SourceSqlWin { get; set; } = "";
    public string AlertCategoryName { get; set; } = "";
    public string Description { get; set; } = "";
}

public class ItsmAlertRuleUpdate
{
    /// <summary>
    /// The update body carries only Id and IsRequired, so the other rule columns cannot be changed
    /// through it.
    /// </summary>
    public int Id { get; set; }
    public bool IsRequired { get; set; }
}

public class ItsmServiceNowSettingsViewModel
{
    public bool IsAdmin { get; set; }
    public string ServiceNowUser { get; set; } = "";
    /// <summary>
    /// The view model holds the password as a non-null string, while the save request below takes
    /// it as nullable, so an omitted field binds null.
    /// </summary>
    public string ServiceNowPassword { get; set; } = "";
    public string ServiceNowWebUrl { get; set; } = "";
    /// <summary>MANUAL or AUTOMATIC.</summary>
    public string TicketCreationMode { get; set; } = "MANUAL";
}

public class ItsmServiceNowSettingsSaveRequest
{
    public string? ServiceNowUser { get; set; }
    public string? ServiceNowPassword { get; set; }
    public string? ServiceNowWebUrl { get; set; }
    public string? TicketCreationMode { get; set; }
}

// ── Job execution log ────────────────────────────────────────────────────────

public class JobExecLogFilterViewModel
{
    public List<SelectListItem> Servers { get; set; } = new();
}

public class JobExecLogJobItem
{
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
}

/// <summary>JobIds wins over ServerName when both are given. The default window is the last day, all statuses, newest first.</summary>
public class JobExecLogSearchRequest
{
    public string? ServerName { get; set; }
    public List<string>? JobIds { get; set; }
    /// <summary>
    /// Property initializers run each time a request is constructed, so the defaults follow the
    /// local date at that moment. For a request built on day D, StartDate is midnight of day D-1
    /// and EndDate is 23:59:59.997 on day D, three milliseconds before midnight of D+1.
    /// </summary>
    public DateTime StartDate { get; set; } = DateTime.Today.AddDays(-1);
    public DateTime EndDate { get; set; } = DateTime.Today.AddDays(1).AddMilliseconds(-3);
    /// <summary>Success, Fail, or anything else for both.</summary>
    public string ExecStatus { get; set; } = "All";
    /// <summary>Oldest, or anything else for newest first.</summary>
    public string OrderBy { get; set; } = "Latest";
}

public class JobExecLogRow
{
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public string JobDescription { get; set; } = "";
    public int JobType { get; set; }
    public string LogDescription { get; set; } = "";
    /// <summary>
    /// A nullable bool, so a log row can be success, failure or neither.
    /// </summary>
    public bool? JobExecutionSuccessOrFail { get; set; }
    public string CreateDatetimeDisplay { get; set; } = "";
    /// <summary>
    /// The DBCC output and summary are nullable, so rows without them serialize null.
    /// </summary>
    public string? DbccFullOutput { get; set; }
    public string? DbccSummary { get; set; }
}

// ── Monitored job list ───────────────────────────────────────────────────────

public class MonitoredJobListViewModel
{
    public bool IsAdmin { get; set; }
    public string? LicenseInfoMessage { get; set; }
    public List<SelectListItem> ServerFilterOptions { get; set; } = new();
}

public class ServerHealthJobRow
{
    public Guid JobId { get; set; }
    public string ServerAddress { get; set; } = "";
    /// <summary>
    /// Frequency is text here, but an int of minutes in AlertFormModel.
    /// </summary>
    public string Frequency { get; set; } = "";
    public DateTime? LastCheck { get; set; }
    /// <summary>
    /// LastCheck is nullable and ServerConnected is a separate bool; AlertSummary is preformatted
    /// text.
    /// </summary>
    public bool ServerConnected { get; set; }
    public string AlertSummary { get; set; } = "";
}

public class MaintenanceJobRow
{
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public string JobDescription { get; set; } = "";
    public int JobType { get; set; }
    /// <summary>
    /// LastRunDateTime and JobRunningStatus are text, so they arrive already formatted.
    /// </summary>
    public string LastRunDateTime { get; set; } = "";
    public string JobRunningStatus { get; set; } = "";
}

// ── Handover notes ───────────────────────────────────────────────────────────

public class HandoverNoteListViewModel
{
    public List<HandoverNoteListRow> Rows { get; set; } = new();
}

public class HandoverNoteListRow
{
    /// <summary>
    /// The list row carries only display strings for its dates and users, already formatted.
    /// </summary>
    public long Id { get; set; }
    public string Msg { get; set; } = "";
    public string CreatedOnDisplay { get; set; } = "";
    public string CreatedByDisplay { get; set; } = "";
    public string ModifiedOnDisplay { get; set; } = "";
    public string ModifiedByDisplay { get; set; } = "";
}

/// <summary>Id is null for a new note.</summary>
public class HandoverNoteEditViewModel
{
    public long? Id { get; set; }
    public string Message { get; set; } = "";
}

public class HandoverNoteSaveRequest
{
    /// <summary>
    /// Same shape as HandoverNoteEditViewModel, with the same nullable Id.
    /// </summary>
    public long? Id { get; set; }
    public string Message { get; set; } = "";
}

// ── Customers ────────────────────────────────────────────────────────────────

public class CustomerViewModel
{
    public List<CustomerItem> Customers { get; set; } = new();
    /// <summary>
    /// StatusIsError qualifies StatusMessage, as on AlertFormModel.
    /// </summary>
    public string? StatusMessage { get; set; }
    public bool StatusIsError { get; set; }
}

public class CustomerItem
{
    /// <summary>
    /// Cust_ID is a Guid while AlertFormModel.CustId is a string, so the value has to be converted
    /// between the two.
    /// </summary>
    public Guid Cust_ID { get; set; }
    public string Cust_Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    public DateTime? CreateDate { get; set; }
}
