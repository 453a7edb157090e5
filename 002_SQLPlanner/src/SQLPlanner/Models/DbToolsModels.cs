/*
 * Form and request models for the database tool pages: job schedules, restore, the scripter, index
 * defragmentation, index and shrink jobs, monitoring-user provisioning, login setup and backup
 * jobs. Several tools share one shape: a connect request with a nullable password, a connect state
 * with non-null strings, and a form model whose defaults are the form's starting values. Preview
 * and save bodies reuse a form model by inheriting it and adding no fields. Modes, operations,
 * levels and backup types are plain strings rather than enums, so these types accept values
 * outside the listed ones.
 */
namespace SQLPlanner.Models;

// ---------------------------------------------------------------------
// Schedules (DB Scripter and Index/Shrink DB jobs)
// ---------------------------------------------------------------------

/// <summary>
/// One job schedule as the schedule dialog posts it. Mode is ONCE, DAILY or WEEKLY; WeekdaysCsv
/// holds the ticked day names separated by commas.
/// </summary>
public class BackupScheduleModel
{
    public string JobId { get; set; } = "";
    /// <summary>
    /// All three modes share one model, so the fields of the modes not chosen still hold values.
    /// RecurEveryNDay and RecurEveryNWeek start at 1, and RepeatEveryMinutes starts at 0.
    /// </summary>
    public string Mode { get; set; } = "DAILY";
    public string? StartDate { get; set; }
    public string? StartTime { get; set; }
    public int RecurEveryNDay { get; set; } = 1;
    public int RecurEveryNWeek { get; set; } = 1;
    public bool OccurOnceAtCheckBox { get; set; }
    public string? OccurOnceAtTime { get; set; }
    public int RepeatEveryMinutes { get; set; }
    public string WeekdaysCsv { get; set; } = "";
}

// ---------------------------------------------------------------------
// DB Restore
// ---------------------------------------------------------------------

public class DBRestoreFormModel
{
    /// <summary>
    /// The connection fields, the status line and the restore options live together in one object.
    /// </summary>
    public string ServerName { get; set; } = "";
    public string UserID { get; set; } = "";
    public string? Password { get; set; }
    public bool Connected { get; set; }
    public bool StatusIsError { get; set; }
    public string StatusMessage { get; set; } = "";

    public string DatabaseName { get; set; } = "";
    public string BackupFilePath { get; set; } = "";
    public string DataFileLocation { get; set; } = "";
    public string LogFileLocation { get; set; } = "";
    /// <summary>
    /// WithRecovery starts true, while WithReplace and KeepReplication start false.
    /// </summary>
    public bool WithRecovery { get; set; } = true;
    public bool WithReplace { get; set; }
    public bool KeepReplication { get; set; }
}

/// <summary>One msdb backup-history row, every value preformatted as text.</summary>
public class MsdbBackupSetRow
{
    public string BackupStartDate { get; set; } = "";
    public string BackupFinishDate { get; set; } = "";
    public string BackupFileLocation { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string Description { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string BackupSize { get; set; } = "";
    public string BackupType { get; set; } = "";
    /// <summary>
    /// Position, BackupSize and the dates are strings too, so a default sort on them orders text,
    /// not numbers or times.
    /// </summary>
    public string Position { get; set; } = "";
}

/// <summary>A drive or folder in the server-side file browser.</summary>
public class BrowseFolderNode
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}

// ---------------------------------------------------------------------
// DB Scripter
// ---------------------------------------------------------------------

public class DBScripterConnectRequest
{
    public string ServerName { get; set; } = "";
    public string UserId { get; set; } = "";
    /// <summary>
    /// Password is nullable in the request but a non-null string in DBScripterConnectState, where
    /// DefaultDb also starts as "master".
    /// </summary>
    public string? Password { get; set; }
    public string? DefaultDb { get; set; }
}

/// <summary>The connection kept in the session between the wizard's steps.</summary>
public class DBScripterConnectState
{
    public string Server { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string DefaultDb { get; set; } = "master";
}

public class DBScripterFormModel
{
    public string DbName { get; set; } = "";
    public string JobName { get; set; } = "";
    public string? JobDescription { get; set; }
    public List<string> SelectedTables { get; set; } = new();
    public string ScriptFileName { get; set; } = "";
    /// <summary>
    /// ScriptSchema starts true and ScriptData false, and SelectedTables starts as an empty list.
    /// </summary>
    public bool ScriptSchema { get; set; } = true;
    public bool ScriptData { get; set; }
    public bool IncludeIfNotExists { get; set; }
    public bool ScriptDrops { get; set; }
    public bool AllViews { get; set; }
    public bool AllUserDefinedFunctions { get; set; }
    public bool AllStoredProcedures { get; set; }
    public bool AllUsersAndPermissions { get; set; }
    public int SendEmailOn { get; set; }
    public string? EmailAddress { get; set; }
    /// <summary>
    /// DeleteBackupAfterNDays is the switch, and DeleteAfterNDays is the day count that goes with
    /// it.
    /// </summary>
    public bool DeleteBackupAfterNDays { get; set; }
    public int DeleteAfterNDays { get; set; }
}

/// <summary>The Save body; the same fields as the form, so the service takes it as the form.</summary>
public class DBScripterSaveRequest : DBScripterFormModel
{
}

// ---------------------------------------------------------------------
// Index Defrag
// ---------------------------------------------------------------------

public class IndexDefragIndexViewModel
{
    /// <summary>
    /// Holds the connection flag, the server and user, and the database names, with no password,
    /// unlike IndexDefragConnectState.
    /// </summary>
    public bool IsConnected { get; set; }
    public string Server { get; set; } = "";
    public string UserId { get; set; } = "";
    public List<string> Databases { get; set; } = new();
}

public class IndexDefragConnectState
{
    public string Server { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Report filter. Null numbers and a null name switch that filter off.</summary>
public class IndexDefragFilter
{
    public List<string> Databases { get; set; } = new();
    /// <summary>
    /// TopN is not nullable, so unlike the other filters it cannot be switched off by null and
    /// starts at 250. MinFragmentationPercent is decimal, so a threshold such as 30.5 is allowed.
    /// </summary>
    public int TopN { get; set; } = 250;
    public string? IndexNameLike { get; set; }
    public long? MinIndexSizeMb { get; set; }
    public decimal? MinFragmentationPercent { get; set; }
}

public class IndexDefragRow
{
    public string DbName { get; set; } = "";
    public string SchemaName { get; set; } = "";
    public string TableName { get; set; } = "";
    public string IndexName { get; set; } = "";
    /// <summary>[db].[schema].[table]</summary>
    public string FullName { get; set; } = "";
    public decimal FragmentationPercent { get; set; }
    public long PageCount { get; set; }
    /// <summary>
    /// IndexSizeMb and PageCount are whole numbers, while FragmentationPercent is decimal.
    /// </summary>
    public long IndexSizeMb { get; set; }
    public long Rows { get; set; }
}

/// <summary>Operation is REBUILD or REORGANIZE; FillFactor and SortInTempDb apply to REBUILD.</summary>
public class IndexDefragCommandOptions
{
    /// <summary>
    /// Targets reuses full report rows. Operation starts as "REBUILD" and FillFactor at 80.
    /// </summary>
    public List<IndexDefragRow> Targets { get; set; } = new();
    public string Operation { get; set; } = "REBUILD";
    public int FillFactor { get; set; } = 80;
    public bool SortInTempDb { get; set; }
}

public class IndexDefragSingleTargetOptions
{
    /// <summary>
    /// Names one index by FullName plus IndexName instead of a whole IndexDefragRow. It starts with
    /// the same Operation, FillFactor and SortInTempDb values as the multi-target options.
    /// </summary>
    public string FullName { get; set; } = "";
    public string IndexName { get; set; } = "";
    public string Operation { get; set; } = "REBUILD";
    public int FillFactor { get; set; } = 80;
    public bool SortInTempDb { get; set; }
}

public class IndexDefragSingleResult
{
    /// <summary>
    /// Repeats the target's FullName and IndexName, which lets a result be matched to its target.
    /// ElapsedSeconds is fractional.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string FullName { get; set; } = "";
    public string IndexName { get; set; } = "";
    public double ElapsedSeconds { get; set; }
}

// ---------------------------------------------------------------------
// Index / Shrink DB
// ---------------------------------------------------------------------

public class IndexShrinkDbConnectRequest
{
    /// <summary>
    /// Same shape as the DB Scripter pair: the request password is nullable, while the connect
    /// state uses non-null strings and starts DefaultDb as "master".
    /// </summary>
    public string ServerName { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? Password { get; set; }
    public string? DefaultDb { get; set; }
}

public class IndexShrinkDbConnectState
{
    public string Server { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string DefaultDb { get; set; } = "master";
}

/// <summary>ShrinkLevel is DATAFILE, LOGFILE or anything else for the whole database.</summary>
public class IndexShrinkDbFormModel
{
    public string DbName { get; set; } = "";
    public string JobName { get; set; } = "";
    public string? JobDescription { get; set; }
    public bool ShrinkDb { get; set; }
    /// <summary>
    /// ShrinkLevel starts as an empty string, which is neither DATAFILE nor LOGFILE, so a new form
    /// falls in the whole-database case.
    /// </summary>
    public string ShrinkLevel { get; set; } = "";
    public bool RebuildIndex { get; set; }
    public bool RebuildWithOnline { get; set; }
    /// <summary>
    /// FillFactor starts at 80 and PurgeRetainDays at 10. Every task flag starts false.
    /// </summary>
    public int FillFactor { get; set; } = 80;
    public bool ReorganizeIndex { get; set; }
    public bool UpdateStats { get; set; }
    public bool PurgeMonitoringData { get; set; }
    public int PurgeRetainDays { get; set; } = 10;
    public bool RefreshParamCache { get; set; }
    public int SendEmailOn { get; set; }
    public string? EmailAddress { get; set; }
}

/// <summary>
/// Adds nothing to the form, so a preview body carries exactly the fields of a save body; the two
/// types differ only in name.
/// </summary>
public class IndexShrinkDbPreviewRequest : IndexShrinkDbFormModel
{
}

public class IndexShrinkDbSaveRequest : IndexShrinkDbFormModel
{
}

// ---------------------------------------------------------------------
// Provision Monitoring User
// ---------------------------------------------------------------------

/// <summary>
/// Engine is SqlServer, PostgreSQL, MySQL or Oracle; Hosting is one of the keys the Refresh
/// action lists (onprem, azuredb, azuremi, rds, azure, gcp, oci). AdminPort is the text typed.
/// </summary>
public class ProvisionMonitoringUserFormModel
{
    public string Engine { get; set; } = "SqlServer";
    /// <summary>
    /// Hosting starts as "onprem" and SslMode as "None", with PlanCapture and JobHistory true and
    /// WindowsAuth false. AdminPort is a string, so an empty or non-numeric entry is held just as
    /// it was typed.
    /// </summary>
    public string Hosting { get; set; } = "onprem";
    public bool WindowsAuth { get; set; }
    public bool PlanCapture { get; set; } = true;
    public bool JobHistory { get; set; } = true;
    public string? NewUser { get; set; }
    public string? NewPassword { get; set; }
    public string? AdminHost { get; set; }
    public string? AdminPort { get; set; }
    public string? AdminDb { get; set; }
    public string? AdminUser { get; set; }
    public string? AdminPassword { get; set; }
    public string SslMode { get; set; } = "None";
}

/// <summary>The engine-specific parts of the provisioning page, returned by Refresh.</summary>
public class ProvisionRefreshResult
{
    /// <summary>
    /// PermissionListHtml holds HTML markup rather than plain text.
    /// </summary>
    public string PermissionListHtml { get; set; } = "";
    public string PermissionWhy { get; set; } = "";
    public string PlanCaptureNote { get; set; } = "";
    public string HostingNote { get; set; } = "";
    public string NewUserLabel { get; set; } = "";
    public string AdminDbLabel { get; set; } = "";
    public bool JobHistoryPossible { get; set; }
    public bool WindowsAuthAvailable { get; set; }
    /// <summary>
    /// HostingOptions and SslOptions are lists of key and value pairs rather than dictionaries, so
    /// they keep the order in which entries were added and can hold a repeated key.
    /// </summary>
    public List<KeyValuePair<string, string>> HostingOptions { get; set; } = new();
    public List<KeyValuePair<string, string>> SslOptions { get; set; } = new();
    public string Script { get; set; } = "";
}

// ---------------------------------------------------------------------
// SQL login setup
// ---------------------------------------------------------------------

public class SqlLoginSetupFormModel
{
    /// <summary>
    /// Every string field is nullable with no default, and both permission flags start false.
    /// </summary>
    public string? ServerName { get; set; }
    public string? UserId { get; set; }
    public string? Password { get; set; }
    public string? WindowsUser { get; set; }
    public string? Script { get; set; }
    public bool BackupPermission { get; set; }
    public bool AuditPermission { get; set; }
}

// ---------------------------------------------------------------------
// SQL Backup job
// ---------------------------------------------------------------------

/// <summary>
/// A backup job as the Create page posts it: the chosen databases, the options that
/// BackupJobConfiguration holds, the job's notification and its schedule. BackupType is FULL,
/// DIFFERENTIAL or LOG; StorageLocationID is SERVER_DISK or SHARED_DIRECTORY.
/// </summary>
public class BackupJobSaveRequest
{
    /// <summary>
    /// Databases starts empty, BackupType starts as "FULL" and StorageLocationID as "SERVER_DISK",
    /// with StorageLocationPath empty.
    /// </summary>
    public List<string> Databases { get; set; } = new();
    public string JobName { get; set; } = "";
    public string? JobDescription { get; set; }
    public string BackupType { get; set; } = "FULL";
    public string StorageLocationID { get; set; } = "SERVER_DISK";
    public string StorageLocationPath { get; set; } = "";
    public bool Compression { get; set; }
    public bool CopyOnly { get; set; }
    public bool ContinueOnError { get; set; }
    public bool VerifyBackup { get; set; }
    public bool PerformChecksum { get; set; }
    /// <summary>
    /// EncryptionEnabled goes with EncryptionAlgorithm and EncryptionCertificate, which are
    /// nullable and start null.
    /// </summary>
    public bool EncryptionEnabled { get; set; }
    public string? EncryptionAlgorithm { get; set; }
    public string? EncryptionCertificate { get; set; }
    /// <summary>
    /// IsEnabledDeleteBackupFile is the switch, and DeleteAfterNday is the day count that goes with
    /// it.
    /// </summary>
    public bool IsEnabledDeleteBackupFile { get; set; }
    public int DeleteAfterNday { get; set; }
    public int SendEmailOn { get; set; }
    public string? EmailAddress { get; set; }
    /// <summary>
    /// Schedule is created together with the request, so a new request always holds a
    /// BackupScheduleModel, which starts in DAILY mode.
    /// </summary>
    public BackupScheduleModel Schedule { get; set; } = new();
    // Restore each backup on the test server connected with Connect?testServer=true (BackupFile_Restore_Test_Server).
    public bool RestoreToAnotherTestSrvr { get; set; }
    public string? SharedDirectoryPath { get; set; }
    /// <summary>
    /// The test-server path and database name start null and the TestServer flags start false, so
    /// the test-restore options are blank until set.
    /// </summary>
    public string? TestServerRestoreDirectoryPath { get; set; }
    public string? TestServerDBName { get; set; }
    public bool TestServerDropDBIfExists { get; set; }
    public bool RestoreWithRecovery { get; set; }
    public bool TestServerPerformDBCCCheckDB { get; set; }
    public bool TestServerEnableDisableCmdShell { get; set; }
}
