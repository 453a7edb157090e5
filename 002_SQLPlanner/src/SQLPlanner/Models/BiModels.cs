/*
 * Plain data classes that carry BI Studio reports, connections, datasets, parameters, drill-downs,
 * subscriptions, share links and usage figures between storage, services and pages, with no
 * behaviour of their own. Entities point at each other by id rather than by object reference. A
 * dashboard names its connection through ConnectionId and its folder through FolderId, datasets
 * and parameters name a ConnectionId, and sub-reports name both a parent and a child dashboard.
 * String properties that must be present start as empty strings and optional ones are nullable, so
 * a new instance holds no null where a value is expected. Several list rows carry preformatted
 * text such as CreatedText instead of dates.
 */
namespace SQLPlanner.Models;

// BI Studio entities (sqlp_bi_* tables). BiWidget and BiConnectionItem are 004's DatabaseManager.Bi
// classes (DatabaseManager/Bi/BiModels.cs), reached through global using aliases.

public class BiDashboard
{
    /// <summary>
    /// ConnectionId is nullable here, while BiDataset.ConnectionId is not, so a dashboard can exist
    /// with no connection. LayoutJson, GlobalParamsJson and ReportSettingsJson hold JSON as raw
    /// text and are all nullable.
    /// </summary>
    public int DashboardId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int OwnerAppUserId { get; set; }
    public long? ConnectionId { get; set; }
    public string? LayoutJson { get; set; }
    public string? GlobalParamsJson { get; set; }
    public bool IsPublished { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public string? ReportSettingsJson { get; set; }
    public int? FolderId { get; set; }
    /// <summary>
    /// ModifiedText sits beside ModifiedUtc as a display string; they are separate fields and
    /// nothing in this class keeps them in step.
    /// </summary>
    public string? ModifiedText { get; set; }
}

/// <summary>
/// A report-list row flattened with folder and owner names, with the caller's rights carried per
/// row as the IsOwner, CanEdit and CanDelete flags.
/// </summary>
public class BiDashboardListItem
{
    public int DashboardId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int? FolderId { get; set; }
    public string? FolderName { get; set; }
    public int OwnerAppUserId { get; set; }
    public string? OwnerName { get; set; }
    public bool IsOwner { get; set; }
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
    public int WidgetCount { get; set; }
    public string CreatedText { get; set; } = "";
    /// <summary>
    /// CreatedText and ModifiedText start as empty strings, so a row without dates holds empty text
    /// rather than null.
    /// </summary>
    public string ModifiedText { get; set; } = "";
}

/// <summary>A registered external database (sqlp_bi_Connections). Password is only filled when asked for.</summary>
public class BiConnection
{
    /// <summary>
    /// Connection ids are long here and in BiDataset, while dashboards and folders use int ids.
    /// </summary>
    public long ConnectionId { get; set; }
    public string Name { get; set; } = "";
    public string Technology { get; set; } = "";
    public string Host { get; set; } = "";
    public int? Port { get; set; }
    public string? DefaultDatabase { get; set; }
    public string AuthMode { get; set; } = "Sql";
    public string? Username { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// HasPassword carries meaning even when Password is left null, so a caller can tell that a
    /// password is stored without receiving it.
    /// </summary>
    public bool HasPassword { get; set; }
    public bool UseEncryption { get; set; }
    public string? Color { get; set; }
}

public class BiConnectionTestResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

public class BiDataset
{
    public long DatasetId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public long ConnectionId { get; set; }
    public string QueryText { get; set; } = "";
    public string CreatedText { get; set; } = "";
    public string ModifiedText { get; set; } = "";
    public int WidgetCount { get; set; }
}

/// <summary>Result of running a widget's query, capped at RowCap rows.</summary>
public class BiExecResult
{
    /// <summary>
    /// Columns names the result columns and Rows holds one inner list of cell values per row. Each
    /// cell is object? because its type comes from the query and may be null.
    /// </summary>
    public List<string> Columns { get; set; } = new();
    public List<List<object?>> Rows { get; set; } = new();
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// RowCap records the cap that was applied, and Truncated is the flag for a result that was cut
    /// off at that cap.
    /// </summary>
    public bool Truncated { get; set; }
    public int RowCap { get; set; }
    public string? Notice { get; set; }
    public bool FromCache { get; set; }
    /// <summary>When the rows were read, as UTC epoch milliseconds.</summary>
    public long AsOfMs { get; set; }
}

/// <summary>One export sheet: a named grid of columns and rows, with an optional chart picture.</summary>
public class BiSheet
{
    public string Name { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    /// <summary>
    /// Columns and Rows have the same types as in BiExecResult, so a query result's grid fits a
    /// sheet without any conversion.
    /// </summary>
    public List<List<object?>> Rows { get; set; } = new();
    /// <summary>A PNG placed beside the grid in the workbook; null for none.</summary>
    public byte[]? ChartPng { get; set; }
}

public class BiFolder
{
    public int FolderId { get; set; }
    public string Name { get; set; } = "";
    public int ReportCount { get; set; }
    public bool IsHome { get; set; }
}

/// <summary>One user's rights on one folder (sqlp_bi_FolderPermissions).</summary>
public class BiFolderGrant
{
    /// <summary>
    /// A grant is keyed by folder and by the string AppUserGuid, not by the int OwnerAppUserId that
    /// dashboards use. The four Can flags are independent booleans.
    /// </summary>
    public int FolderId { get; set; }
    public string AppUserGuid { get; set; } = "";
    public string? UserName { get; set; }
    public bool CanView { get; set; }
    public bool CanCreate { get; set; }
    public bool CanWrite { get; set; }
    public bool CanDelete { get; set; }
}

public class BiAppUserRef
{
    /// <summary>
    /// Users are referred to here by a string Guid, matching BiFolderGrant.AppUserGuid.
    /// </summary>
    public string Guid { get; set; } = "";
    public string? UserName { get; set; }
    public bool IsAdmin { get; set; }
}

public class BiParameter
{
    /// <summary>
    /// DataType starts as "string". SqlQueryForLookup and LookupConnectionId are both nullable, so
    /// a parameter can exist with neither.
    /// </summary>
    public long ParamId { get; set; }
    public int DashboardId { get; set; }
    public string ParamName { get; set; } = "";
    public string DataType { get; set; } = "string";
    public string? DefaultValue { get; set; }
    public string? Label { get; set; }
    public string? SqlQueryForLookup { get; set; }
    public long? LookupConnectionId { get; set; }
    public bool IsRequired { get; set; }
    public bool AllowMultiple { get; set; }
    public int SortOrder { get; set; }
}

public class BiLookupItem
{
    public string? Value { get; set; }
    public string? Label { get; set; }
}

/// <summary>The SQL text paired with its parameter values, keyed by name (no marker).</summary>
public class BiBoundQuery
{
    public string Sql { get; set; } = "";
    /// <summary>
    /// The dictionary ignores case, so "Region" and "region" are one key and a later write replaces
    /// an earlier one. The setter accepts any IDictionary, so assigning a different dictionary also
    /// replaces this comparer with whatever that dictionary uses.
    /// </summary>
    public IDictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A drill-down from a widget (sqlp_bi_SubReports).</summary>
public class BiSubReport
{
    public int SubReportId { get; set; }
    public int ParentWidgetId { get; set; }
    public int ParentDashboardId { get; set; }
    public string? Title { get; set; }
    public string? RenderMode { get; set; }
    /// <summary>
    /// ChildDashboardId and ChildQueryText are both nullable, so a drill-down may name a child
    /// report, carry its own query with ChildConnectionId, or both. ParamMapJson is raw JSON text.
    /// </summary>
    public int? ChildDashboardId { get; set; }
    public string? ChildQueryText { get; set; }
    public long? ChildConnectionId { get; set; }
    public string? ParamMapJson { get; set; }
    public string? TriggerColumn { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}

public class BiSubscription
{
    /// <summary>
    /// A new subscription starts with ScheduleType "Daily" and ExportFormat "HTML". ScheduleTime,
    /// ScheduleDays, ScheduleDayOfMonth, IntervalMinutes and WidgetId are all optional.
    /// </summary>
    public int SubscriptionId { get; set; }
    public int DashboardId { get; set; }
    public string DashboardTitle { get; set; } = "";
    public int? WidgetId { get; set; }
    public string Recipients { get; set; } = "";
    public string? Subject { get; set; }
    public string? MessageBody { get; set; }
    public string ScheduleType { get; set; } = "Daily";
    public string? ScheduleTime { get; set; }
    public string? ScheduleDays { get; set; }
    public int? ScheduleDayOfMonth { get; set; }
    public int? IntervalMinutes { get; set; }
    public string ExportFormat { get; set; } = "HTML";
    public int MinRowsThreshold { get; set; }
    public int MaxRowsPerWidget { get; set; }
    public bool IncludeData { get; set; }
    public bool IncludeSubReports { get; set; }
    public bool IncludeCharts { get; set; }
    public string? ParamSnapshotJson { get; set; }
    public bool IsActive { get; set; }
    public string? TaskName { get; set; }
    public string LastRunText { get; set; } = "";
    public string? LastStatus { get; set; }
    public string? LastError { get; set; }
    public int CreatedByAppUserId { get; set; }
}

/// <summary>A public share link (sqlp_bi_ShareLinks) as listed to its report's editors.</summary>
public class BiShareLink
{
    /// <summary>
    /// The passcode itself is not carried, only HasPasscode, so a listed link shows whether a
    /// passcode is set without exposing it.
    /// </summary>
    public int ShareId { get; set; }
    public int DashboardId { get; set; }
    public string DashboardTitle { get; set; } = "";
    public string? Label { get; set; }
    public string? Url { get; set; }
    public string? ExpiresText { get; set; }
    public string CreatedText { get; set; } = "";
    public int HitCount { get; set; }
    public bool IsRevoked { get; set; }
    public bool IsExpired { get; set; }
    public bool HasPasscode { get; set; }
    public bool AllowExport { get; set; }
}

/// <summary>Outcome of checking a share token (and passcode) on a ShareApi call.</summary>
public class BiShareCheck
{
    /// <summary>
    /// Ok and NeedsPasscode are separate flags, so a check that fails can still report that a
    /// passcode is needed.
    /// </summary>
    public bool Ok { get; set; }
    public bool NeedsPasscode { get; set; }
    public string? Message { get; set; }
    public int DashboardId { get; set; }
    public bool AllowExport { get; set; }
}

public class BiUsageRow
{
    public int DashboardId { get; set; }
    public string? Title { get; set; }
    public string? UserName { get; set; }
    public int Views { get; set; }
    public string? LastText { get; set; }
}

public class BiUsageRecent
{
    public int DashboardId { get; set; }
    public string? Title { get; set; }
    public string? UserName { get; set; }
    public string? Action { get; set; }
    public string? WhenText { get; set; }
}

public class BiUsageSummary
{
    /// <summary>
    /// TopReports, ByUser and FilterReports all reuse BiUsageRow, while FilterUsers is a bare list
    /// of names. All lists start empty rather than null.
    /// </summary>
    public int Days { get; set; }
    public int TotalViews { get; set; }
    public List<BiUsageRow> TopReports { get; set; } = new();
    public List<BiUsageRow> ByUser { get; set; } = new();
    public List<BiUsageRecent> Recent { get; set; } = new();
    public List<BiUsageRow> FilterReports { get; set; } = new();
    public List<string> FilterUsers { get; set; } = new();
}
