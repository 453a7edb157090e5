/*
 * Plain data classes for the audit area: view models for the dashboard, log, export,
 * permission-denied, integrity, compliance, archive and job pages, plus request and row shapes for
 * filters, rules and CDC selections. They hold no logic; collections start as empty lists and most
 * strings as "" or a fixed default, so a fresh instance has few null members. Several share fields
 * through inheritance: AuditLogQuery and AuditExportRequest extend AuditLogFilter,
 * AuditLogsViewModel and AuditExportViewModel extend AuditFilterOptionsViewModel,
 * AuditExclusionRuleRow extends AuditExclusionSaveRequest, and the job forms extend
 * AuditJobFormBase.
 */
namespace SQLPlanner.Models;

// ── Dashboard ───────────────────────────────────────────────────────────────

public class AuditDashboardViewModel
{
    /// <summary>
    /// Each part starts as an empty instance, so a dashboard model built without data has zero
    /// counts and empty lists rather than null parts.
    /// </summary>
    public AuditKpi Kpi { get; set; } = new();
    public AuditChartData Chart { get; set; } = new();
    public List<AuditByServerRow> ByServer { get; set; } = new();
    public List<AuditByUserRow> ByUser { get; set; } = new();
    public List<AuditComplianceRow> Compliance { get; set; } = new();
}

public class AuditKpi
{
    public int EventsToday { get; set; }
    public int EventsLast7 { get; set; }
    public int ServersMonitored { get; set; }
    public int ServersActive24h { get; set; }
    /// <summary>
    /// Defaults to the text (none) with a count of 0, which is what the KPI carries until a table
    /// is assigned.
    /// </summary>
    public string MostActiveTable { get; set; } = "(none)";
    public int MostActiveTableCnt { get; set; }
    public int Ddl24h { get; set; }
}

/// <summary>The dashboard's chart datasets.</summary>
public class AuditChartData
{
    public AuditTrendSeries TrendHour { get; set; } = new();
    public AuditTrendSeries TrendDay { get; set; } = new();
    public AuditTopSeries Top { get; set; } = new();
    public AuditLabelDataSeries Src { get; set; } = new();
    public AuditLabelDataSeries Cats { get; set; } = new();
}

public class AuditTrendSeries
{
    /// <summary>
    /// Labels, Dml and Ddl are independent lists; pairing a label with its counts rests on index
    /// position, and nothing here keeps their lengths equal.
    /// </summary>
    public List<string> Labels { get; set; } = new();
    public List<int> Dml { get; set; } = new();
    public List<int> Ddl { get; set; } = new();
}

public class AuditTopSeries
{
    /// <summary>
    /// Same layout with three count lists instead of two, and the same reliance on matching index
    /// positions.
    /// </summary>
    public List<string> Labels { get; set; } = new();
    public List<int> Ins { get; set; } = new();
    public List<int> Upd { get; set; } = new();
    public List<int> Del { get; set; } = new();
}

public class AuditLabelDataSeries
{
    public List<string> Labels { get; set; } = new();
    /// <summary>
    /// Data holds long values, unlike the int counts of the trend and top series.
    /// </summary>
    public List<long> Data { get; set; } = new();
}

public class AuditByServerRow
{
    public string ServerAddress { get; set; } = "";
    public int Inserts { get; set; }
    public int Updates { get; set; }
    public int Deletes { get; set; }
    /// <summary>
    /// TotalDML is its own settable value, not computed from Inserts, Updates and Deletes, so it
    /// holds whatever the code filling the row puts in it.
    /// </summary>
    public int TotalDML { get; set; }
    public int Users { get; set; }
    /// <summary>
    /// Nullable, so a server row may carry no activity time at all.
    /// </summary>
    public DateTime? LastActivity { get; set; }
}

public class AuditByUserRow
{
    public string LoginName { get; set; } = "";
    /// <summary>
    /// TotalChanges is likewise stored, not summed from the three counts below it.
    /// </summary>
    public int TotalChanges { get; set; }
    public int Inserts { get; set; }
    public int Updates { get; set; }
    public int Deletes { get; set; }
    public int Tables { get; set; }
    public DateTime? LastActivity { get; set; }
}

public class AuditComplianceRow
{
    public string Regulation { get; set; } = "";
    public int InScopeObjects { get; set; }
    public int Changes { get; set; }
    public int DistinctUsers { get; set; }
    public DateTime? LastChange { get; set; }
}

// ── Logs, export, permission denied ─────────────────────────────────────────

/// <summary>Distinct filter values, read from the filter cache.</summary>
public class AuditFilterCacheOptions
{
    /// <summary>
    /// Its property names differ from those of AuditFilterOptionsViewModel (Servers against
    /// ServerOptions, and so on), so moving values across means copying field by field.
    /// </summary>
    public List<string> Servers { get; set; } = new();
    public List<string> Dbs { get; set; } = new();
    public List<string> Tables { get; set; } = new();
    public List<string> Users { get; set; } = new();
    public List<string> Apps { get; set; } = new();
}

/// <summary>Filter lists of the log and export pages.</summary>
public class AuditFilterOptionsViewModel
{
    public List<string> ServerOptions { get; set; } = new();
    public List<string> DbOptions { get; set; } = new();
    public List<string> TableOptions { get; set; } = new();
    public List<string> UserOptions { get; set; } = new();
    public List<string> AppOptions { get; set; } = new();
}

public class AuditLogsViewModel : AuditFilterOptionsViewModel
{
    /// <summary>
    /// The chosen values for each filter; SelectedOps and Category have no matching options list in
    /// the base class.
    /// </summary>
    public List<string> SelectedServers { get; set; } = new();
    public List<string> SelectedDbs { get; set; } = new();
    public List<string> SelectedTables { get; set; } = new();
    public List<string> SelectedUsers { get; set; } = new();
    public List<string> SelectedOps { get; set; } = new();
    public List<string> SelectedApps { get; set; } = new();
    public string? Category { get; set; }
}

/// <summary>
/// Adds nothing; it gives the export page its own model type carrying the base filter lists.
/// </summary>
public class AuditExportViewModel : AuditFilterOptionsViewModel
{
}

/// <summary>Filters shared by the log viewer and the export. Empty lists mean all.</summary>
public class AuditLogFilter
{
    public List<string>? Servers { get; set; }
    public List<string>? Dbs { get; set; }
    public List<string>? Tables { get; set; }
    public List<string>? Ops { get; set; }
    public List<string>? Users { get; set; }
    public List<string>? Apps { get; set; }
    /// <summary>
    /// From and To are plain strings, so no date parsing or validation happens when the filter is
    /// bound.
    /// </summary>
    public string? From { get; set; }
    public string? To { get; set; }
    public bool IncludeArchive { get; set; }
    public string? Category { get; set; }
}

public class AuditLogQuery : AuditLogFilter
{
    /// <summary>
    /// Default sort is ChangeDateTime descending on the first page of 100 rows; column and
    /// direction are free strings with no check at this level.
    /// </summary>
    public string SortCol { get; set; } = "ChangeDateTime";
    public string SortDir { get; set; } = "DESC";
    public int PageIndex { get; set; }
    public int PageSize { get; set; } = 100;
}

public class AuditExportRequest : AuditLogFilter
{
    /// <summary>Rows per spreadsheet; a larger export is split over several files in the zip.</summary>
    public int RowsPerFile { get; set; } = 500000;
}

public class AuditLogPageResult
{
    public List<AuditLogRow> Rows { get; set; } = new();
    /// <summary>
    /// Set separately from Rows, so it can differ from Rows.Count.
    /// </summary>
    public int TotalRows { get; set; }
}

public class AuditLogRow
{
    /// <summary>
    /// RowType is a free string rather than an enum, so any value supplied passes through
    /// unchecked.
    /// </summary>
    public string RowType { get; set; } = "";
    public DateTime ChangeDateTime { get; set; }
    public string? ServerAddress { get; set; }
    public string? DatabaseName { get; set; }
    public string? SchemaName { get; set; }
    public string? ObjectName { get; set; }
    public string? OperationType { get; set; }
    public string? LoginName { get; set; }
    public string? ClientIP { get; set; }
    public string? HostName { get; set; }
    public string? AppName { get; set; }
    public string? BeforeValues { get; set; }
    public string? AfterValues { get; set; }
    public string? ChangedColumns { get; set; }
    public string? StatementText { get; set; }
}

public class AuditPermissionDeniedViewModel
{
    /// <summary>
    /// Only a server list is offered; the matching query adds one user string and a From and To
    /// range, also plain strings.
    /// </summary>
    public List<string> ServerOptions { get; set; } = new();
}

public class AuditPermissionDeniedQuery
{
    public List<string>? Servers { get; set; }
    public string? User { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
}

public class AuditPermissionDeniedRow
{
    public DateTime When { get; set; }
    public string Type { get; set; } = "";
    public string? Server { get; set; }
    public string? Database { get; set; }
    public string? Object { get; set; }
    public string? Action { get; set; }
    public string? Login { get; set; }
    public string? ClientIP { get; set; }
    public string? Host { get; set; }
    public string? App { get; set; }
    public string? Statement { get; set; }
}

// ── Exclusion and alert rules ───────────────────────────────────────────────

/// <summary>What an exclusion rule matches; a blank field matches anything.</summary>
public class AuditExclusionSaveRequest
{
    /// <summary>
    /// The defaults make a new request an enabled FILTER rule in HIDE mode with RuleID 0.
    /// </summary>
    public long RuleID { get; set; }
    public string RuleName { get; set; } = "";
    public string RuleType { get; set; } = "FILTER";
    public string Mode { get; set; } = "HIDE";
    public bool Enabled { get; set; } = true;
    public string? MatchServer { get; set; }
    public string? MatchDatabase { get; set; }
    public string? MatchSchema { get; set; }
    public string? MatchTable { get; set; }
    public string? MatchOperation { get; set; }
    public string? MatchLogin { get; set; }
    public string? MatchApp { get; set; }
    public string? MatchClientIP { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Inherits every match field, so a stored row can be used wherever a save request is expected.
/// </summary>
public class AuditExclusionRuleRow : AuditExclusionSaveRequest
{
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? ModifiedDate { get; set; }
}

/// <summary>
/// Unlike the exclusion types, the save request and the row are unrelated classes: MatchSucceeded
/// is a string here and a bool? in AuditAlertRuleRow, and Enabled defaults to true here but false
/// there.
/// </summary>
public class AuditAlertRuleSaveRequest
{
    public long AlertRuleID { get; set; }
    public string RuleName { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Severity { get; set; } = "Warning";
    public string MatchSource { get; set; } = "AUDIT";
    public string? MatchActionId { get; set; }
    public string? MatchStatementLike { get; set; }
    public string? MatchObject { get; set; }
    public string? MatchDatabase { get; set; }
    public string? MatchLogin { get; set; }
    /// <summary>"" for any outcome, "1" for succeeded, anything else for failed.</summary>
    public string? MatchSucceeded { get; set; }
    public string? NotifyEmail { get; set; }
    public string? Notes { get; set; }
}

public class AuditAlertRuleRow
{
    public long AlertRuleID { get; set; }
    public string RuleName { get; set; } = "";
    public bool Enabled { get; set; }
    public string Severity { get; set; } = "Warning";
    public string MatchSource { get; set; } = "AUDIT";
    public string? MatchActionId { get; set; }
    public string? MatchStatementLike { get; set; }
    public string? MatchObject { get; set; }
    public string? MatchDatabase { get; set; }
    public string? MatchLogin { get; set; }
    public bool? MatchSucceeded { get; set; }
    public string? NotifyEmail { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedDate { get; set; }
}

public class AuditAlertFiredRow
{
    public DateTime FiredDate { get; set; }
    public string Severity { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string? ServerInstance { get; set; }
    public string? DatabaseName { get; set; }
    public string? LoginName { get; set; }
    public string? ActionId { get; set; }
    public bool Notified { get; set; }
}

// ── Integrity ───────────────────────────────────────────────────────────────

public class AuditIntegrityViewModel
{
    /// <summary>
    /// Three separate counts; nothing here keeps Total equal to Sealed plus Unsealed.
    /// </summary>
    public long Sealed { get; set; }
    public long Unsealed { get; set; }
    public long Total { get; set; }
    public string? StatusError { get; set; }
}

public class AuditVerifyChainResult
{
    /// <summary>
    /// Ok and Status are set independently, and FirstBadRowID is nullable, so a result may name no
    /// failing row.
    /// </summary>
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public long RowsChecked { get; set; }
    public long? FirstBadRowID { get; set; }
    public long VerifiedFrom { get; set; }
    public long VerifiedTo { get; set; }
    public DateTime VerifiedAt { get; set; }
}

// ── Compliance wizard ───────────────────────────────────────────────────────

public class AuditComplianceWizardViewModel
{
    public List<string> Regulations { get; set; } = new();
    public List<AuditComplianceScopeRow> Scope { get; set; } = new();
}

public class AuditComplianceSuggestRow
{
    /// <summary>
    /// DatabaseName and TableName default to empty strings while SchemaName is nullable; the same
    /// split holds in the add-scope request and the scope row.
    /// </summary>
    public string DatabaseName { get; set; } = "";
    public string? SchemaName { get; set; }
    public string TableName { get; set; } = "";
    public string Regulation { get; set; } = "";
    public string? MatchedBy { get; set; }
}

public class AuditComplianceAddScopeRequest
{
    public string Regulation { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string? SchemaName { get; set; }
    public string TableName { get; set; } = "";
    public string? Notes { get; set; }
}

public class AuditComplianceScopeRow
{
    public long ScopeID { get; set; }
    public string Regulation { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string? SchemaName { get; set; }
    public string TableName { get; set; } = "";
    public string? Notes { get; set; }
    public DateTime CreatedDate { get; set; }
}

// ── Archive ─────────────────────────────────────────────────────────────────

public class AuditArchiveViewModel
{
    public AuditArchiveStats Stats { get; set; } = new();
    public List<AuditArchiveLogRow> Log { get; set; } = new();
    /// <summary>
    /// The view model carries non-null defaults, an archive database named SQLPlannerAuditArchive
    /// and 365 days, while the matching fields in AuditArchiveStats are nullable.
    /// </summary>
    public string ArchiveDbName { get; set; } = "SQLPlannerAuditArchive";
    public int RetentionDays { get; set; } = 365;
}

public class AuditArchiveStats
{
    public string? ArchiveDbName { get; set; }
    public int? RetentionDays { get; set; }
    public DateTime? LastArchiveRun { get; set; }
    public long LiveRows { get; set; }
    /// <summary>
    /// LiveRows is always present, while ArchiveRows and the archive date range are nullable.
    /// </summary>
    public long? ArchiveRows { get; set; }
    public DateTime? ArchiveOldest { get; set; }
    public DateTime? ArchiveNewest { get; set; }
}

public class AuditArchiveLogRow
{
    public DateTime RunDate { get; set; }
    public long RowsMoved { get; set; }
    public DateTime CutoffDate { get; set; }
}

// ── Audit jobs ──────────────────────────────────────────────────────────────

public class AuditJobsIndexModel
{
    /// <summary>
    /// Both lists use the same row type, which also carries JobType as a plain int.
    /// </summary>
    public List<AuditJobListRow> ServerLevel { get; set; } = new();
    public List<AuditJobListRow> Cdc { get; set; } = new();
}

public class AuditJobListRow
{
    public string JobId { get; set; } = "";
    public int JobType { get; set; }
    public string ServerAddress { get; set; } = "";
    public string JobName { get; set; } = "";
    public string? Customer { get; set; }
    public string? Category { get; set; }
    public int TrackedTables { get; set; }
    public int TrackedDatabases { get; set; }
    public DateTime? LastEventCaptured { get; set; }
}

/// <summary>A server audit action group, ticked when it is part of the job.</summary>
public class AuditGroupRow
{
    public string ActionGroupName { get; set; } = "";
    public string? Description { get; set; }
    public bool Selected { get; set; }
}

/// <summary>Connection and status fields shared by the audit job forms.</summary>
public class AuditJobFormBase
{
    public string ServerName { get; set; } = "";
    public string UserID { get; set; } = "";
    /// <summary>
    /// The connection fields each job form posts; Connected, StatusIsError and StatusMessage carry
    /// the outcome of the last step back with the model.
    /// </summary>
    public string Password { get; set; } = "";
    public string JobName { get; set; } = "";
    public string? EmailAddress { get; set; }
    public bool Connected { get; set; }
    public bool StatusIsError { get; set; }
    public string? StatusMessage { get; set; }
}

public class CreateServerLevelAuditFormModel : AuditJobFormBase
{
    public string? CustId { get; set; }
    public string? ServerCategory { get; set; }
    public List<KeyValuePair<string, string>> Customers { get; set; } = new();
    /// <summary>
    /// The four categories default to ticked on a new server-level job, whereas the edit form's
    /// matching flags default to unticked.
    /// </summary>
    public bool CategoryDdl { get; set; } = true;
    public bool CategoryLogin { get; set; } = true;
    public bool CategoryOperation { get; set; } = true;
    public bool CategorySecurity { get; set; } = true;
    public List<AuditGroupRow> Groups { get; set; } = new();
    /// <summary>The server audit object already exists on the target server.</summary>
    public bool AlreadyExists { get; set; }
    /// <summary>
    /// IsWindows sits beside two path inputs, a drive list with a selected drive and a free path;
    /// nothing in the class makes one exclusive of the other.
    /// </summary>
    public bool IsWindows { get; set; }
    public List<string> AvailableDrives { get; set; } = new();
    public string? SelectedDrive { get; set; }
    public string? ExtendedDataPathNonWindows { get; set; }
}

public class EditServerLevelAuditFormModel : AuditJobFormBase
{
    public string? JobId { get; set; }
    /// <summary>Job id and label pairs for the picker.</summary>
    public List<KeyValuePair<string, string>> AuditJobs { get; set; } = new();
    /// <summary>
    /// No defaults here, so these flags stay false unless bound or set.
    /// </summary>
    public bool CategoryDdl { get; set; }
    public bool CategoryLogin { get; set; }
    public bool CategoryOperation { get; set; }
    public bool CategorySecurity { get; set; }
    public List<AuditGroupRow> Groups { get; set; } = new();
}

public class CreateCdcAuditFormModel : AuditJobFormBase
{
    /// <summary>Set while an existing CDC job is edited.</summary>
    public string? EditJobId { get; set; }
    public string? CustId { get; set; }
    public string? ServerCategory { get; set; }
    public List<KeyValuePair<string, string>> Customers { get; set; } = new();
    public string? PrereqMessage { get; set; }
    /// <summary>
    /// Databases holds plain names, while SelectedObjects holds the per-table capture choices.
    /// </summary>
    public List<string> Databases { get; set; } = new();
    public List<CdcObjectSelection> SelectedObjects { get; set; } = new();
}

/// <summary>A table chosen for CDC capture and the operations captured on it.</summary>
public class CdcObjectSelection
{
    public string DatabaseName { get; set; } = "";
    public string SchemaName { get; set; } = "";
    public string TableName { get; set; } = "";
    /// <summary>
    /// All four operation flags default to false, so a selection binds with nothing captured unless
    /// the posted values set them.
    /// </summary>
    public bool Ins { get; set; }
    public bool Upd { get; set; }
    public bool Del { get; set; }
    public bool Sel { get; set; }
    /// <summary>Comma-separated captured columns, or "(all)".</summary>
    public string? Columns { get; set; }
    /// <summary>
    /// CdcTableRow has its own HasPK; the two are separate values with nothing linking them.
    /// </summary>
    public bool HasPK { get; set; }
}

/// <summary>A user table of the target database, as listed for CDC selection.</summary>
public class CdcTableRow
{
    public string SchemaName { get; set; } = "";
    public string TableName { get; set; } = "";
    public bool HasPK { get; set; }
    /// <summary>
    /// RowCount is a long, so counts beyond the int range fit.
    /// </summary>
    public long RowCount { get; set; }
    public bool CdcEnabled { get; set; }
}
