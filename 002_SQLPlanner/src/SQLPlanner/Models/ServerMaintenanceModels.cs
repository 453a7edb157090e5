/*
 * Models for server maintenance views: alert notifications, backup history and backup location
 * details, a server estate listing with its per-server detail, and database and drive storage
 * trends. Responses pair their row lists with lookup lists such as ServerDropdownItem or
 * DbNameItem, and many rows carry a JobID or ServerAddress. Sizes, dates and counts are mostly
 * strings that default to empty, so a missing value arrives as empty text rather than null or
 * zero.
 */
using System.Collections.Generic;

namespace SQLPlanner.Models
{
    /// <summary>
    /// Pairs a JobID with a ServerAddress; the same shape is reused by the alert notification,
    /// specific-alert and backup history responses.
    /// </summary>
    public class ServerDropdownItem
    {
        public string JobID { get; set; } = "";
        public string ServerAddress { get; set; } = "";
    }

    /// <summary>
    /// Generic value and text pair for a dropdown option, both empty by default.
    /// </summary>
    public class DropdownItem
    {
        public string Value { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public class AlertNotificationRow
    {
        public string ThresholdCategoryName { get; set; } = "";
        /// <summary>
        /// The property is named in lower case, as it stands, next to Pascal-case and underscore
        /// names in the same row.
        /// </summary>
        public string comment { get; set; } = "";
        public string Remedy { get; set; } = "";
        public string Root_Cause { get; set; } = "";
    }

    public class AlertNotificationResponse
    {
        public List<AlertNotificationRow> Rows { get; set; } = new List<AlertNotificationRow>();
        public List<ServerDropdownItem> Servers { get; set; } = new List<ServerDropdownItem>();
        /// <summary>
        /// Nullable, unlike the empty-default strings around it, so null can mark that no server is
        /// selected.
        /// </summary>
        public string? SelectedJobId { get; set; }
    }

    public class BackupHistoryRow
    {
        public string ServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string DbTotalSizeGB { get; set; } = "";
        public string LastCheckedDate { get; set; } = "";
        public string LastFullBackup { get; set; } = "";
        public string LastDiffBackup { get; set; } = "";
        public string LastTranBackup { get; set; } = "";
        /// <summary>
        /// Day counts are strings like the dates, so this type does no arithmetic or numeric
        /// sorting on them.
        /// </summary>
        public string FullDays { get; set; } = "";
        public string DiffDays { get; set; } = "";
        public string RecoveryModel { get; set; } = "";
        public string JobID { get; set; } = "";
    }

    /// <summary>
    /// Single-field wrapper, so a database list is a list of objects with DBName rather than bare
    /// strings.
    /// </summary>
    public class DbNameItem
    {
        public string DBName { get; set; } = "";
    }

    public class BackupHistoryResponse
    {
        public List<BackupHistoryRow> Rows { get; set; } = new List<BackupHistoryRow>();
        public List<ServerDropdownItem> Servers { get; set; } = new List<ServerDropdownItem>();
        public List<DbNameItem> Databases { get; set; } = new List<DbNameItem>();
    }

    /// <summary>
    /// One backup record per row; size, dates, device, type and duration are all text.
    /// </summary>
    public class BackupLocationDetailRow
    {
        public string ServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string BackupSizeGB { get; set; } = "";
        public string CompressedSizeGB { get; set; } = "";
        public string BackupStartDate { get; set; } = "";
        public string BackupFinishDate { get; set; } = "";
        public string BackupDeviceName { get; set; } = "";
        public string BackupType { get; set; } = "";
        public string Duration { get; set; } = "";
    }

    public class BackupLocationDetailsResponse
    {
        public List<BackupLocationDetailRow> Rows { get; set; } = new List<BackupLocationDetailRow>();
        /// <summary>
        /// Echoes the server and database that the rows belong to, so a response keeps its context
        /// even when Rows is empty.
        /// </summary>
        public string ServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
    }

    /// <summary>
    /// Because every string defaults to empty and Engine defaults to "SQL Server", a row built
    /// before any ServerInfo capture still has a value for every column.
    /// </summary>
    public class ServerEstateRow
    {
        public bool    Captured                 { get; set; }            // false = no ServerInfo row yet
        public string  JobID                    { get; set; } = "";      // for modal AJAX calls
        public string  DetailKey                { get; set; } = "";      // ServerJobInfo.detail_key for multi-engine modal routing
        public string  Engine                   { get; set; } = "SQL Server"; // ServerJobInfo.engine_type
        public string  HostName                 { get; set; } = "";      // ServerJobInfo.host_name (native endpoint)
        public string  Port                     { get; set; } = "";      // ServerJobInfo.port (native endpoint)
        public string  DefaultDatabase          { get; set; } = "";      // ServerJobInfo.default_database
        public string  SslMode                  { get; set; } = "";      // ServerJobInfo.ssl_mode
        public string  ServerAddress            { get; set; } = "";      // ServerJobInfo.ServerAddress (legacy SQL Server column)
        public string  JobName                  { get; set; } = "";      // ServerJobInfo.JobName
        public string  ServerName               { get; set; } = "";      // ServerInfo.ServerName (SERVERPROPERTY('ServerName') — may be 'NULL' for RDS/Azure)
        public string  MajorVersion             { get; set; } = "";      // ServerInfo.MajorVersionNo
        public string  Edition                  { get; set; } = "";      // ServerInfo.Edition
        public string  ProductVersion           { get; set; } = "";      // ServerInfo.ProductVersion
        public string  PatchLevel               { get; set; } = "";      // ServerInfo.PatchLevel
        public string  IsClustered              { get; set; } = "";      // ServerInfo.IsClustered
        public string  Collation                { get; set; } = "";      // ServerInfo.Collation
        public string  SingleMultiUser          { get; set; } = "";      // ServerInfo.SingleMultiUser
        public string  LicenseType              { get; set; } = "";      // ServerInfo.LicenseType
        public string  IsFullTextInstalled      { get; set; } = "";      // ServerInfo.IsFullTextInstalled
        public string  IsIntegratedSecurityOnly { get; set; } = "";      // ServerInfo.IsIntegratedSecurityOnly
        public string  ComputerNamePhysicalNetBIOS { get; set; } = "";   // ServerInfo.ComputerNamePhysicalNetBIOS
        public string  SqlCharSetName           { get; set; } = "";      // ServerInfo.SqlCharSetName
        public string  SqlSortOrderName         { get; set; } = "";      // ServerInfo.SqlSortOrderName
        public string  CapturedOn               { get; set; } = "";      // ServerInfo.Createdatetime (as string for JSON)
        public string  ResourceLastUpdateDateTime { get; set; } = "";    // ServerInfo.ResourceLastUpdateDateTime
    }

    /// <summary>
    /// Detail result for one server: Ok and Error give the outcome, and then come stored values,
    /// live values, performance settings, collection metadata and multi-engine endpoint fields,
    /// with the stored and live groups carrying parallel fields such as Edition and ProductVersion.
    /// </summary>
    public class ServerEstateDetailDto
    {
        public bool   Ok                   { get; set; }
        /// <summary>
        /// Error defaults to empty, so a result with Ok false can still carry no message.
        /// </summary>
        public string Error                { get; set; } = "";

        // Permission flags — false when the corresponding collection step was blocked
        // by the current login. View must NOT emit confident claims (CPU count, total
        // memory, DB count, etc.) for any metric whose flag is false; it shows a
        // "Permissions Needed" notice instead.
        public bool   HasViewServerState   { get; set; }
        /// <summary>
        /// Both permission flags default to false, so a DTO that never sets them reads as missing
        /// permissions under the rule above.
        /// </summary>
        public bool   HasViewAnyDatabase   { get; set; }

        public string ServerAddress        { get; set; } = "";
        public string JobName              { get; set; } = "";

        // Stored
        public string StoredServerName     { get; set; } = "";
        /// <summary>
        /// The Stored prefix keeps these apart from live fields below that share the same base
        /// name, such as Edition and ProductVersion.
        /// </summary>
        public string StoredEdition        { get; set; } = "";
        public string StoredProductVersion { get; set; } = "";
        public string StoredPatchLevel     { get; set; } = "";
        public string StoredLicenseType    { get; set; } = "";
        public string StoredSqlCharSetName  { get; set; } = "";
        public string StoredSqlSortOrderName { get; set; } = "";
        public string StoredCapturedOn     { get; set; } = "";
        public string StoredResourceLastUpdate { get; set; } = "";

        // Live
        public string MachineName             { get; set; } = "";
        public string InstanceName            { get; set; } = "";
        public string Edition                 { get; set; } = "";
        public string ProductVersion          { get; set; } = "";
        public string ProductLevel            { get; set; } = "";
        public string ProductUpdateLevel      { get; set; } = "";
        public string EngineEditionText       { get; set; } = "";
        public string IsClustered             { get; set; } = "";
        public string IsHadrEnabled           { get; set; } = "";
        public string Collation               { get; set; } = "";
        public string IsIntegratedSecurityOnly { get; set; } = "";
        public string NetBIOS                 { get; set; } = "";

        // Performance
        public string CpuCount                { get; set; } = "";
        /// <summary>
        /// Performance values are strings, so an uncollected metric stays empty rather than reading
        /// as zero.
        /// </summary>
        public string HyperthreadRatio        { get; set; } = "";
        public string PhysicalMemoryMB        { get; set; } = "";
        public string SqlServerStartTime      { get; set; } = "";
        public string UptimeDays              { get; set; } = "";
        public string OsTotalMemoryMB         { get; set; } = "";
        public string OsFreeMemoryMB          { get; set; } = "";
        public string MaxServerMemoryMB       { get; set; } = "";
        public string MinServerMemoryMB       { get; set; } = "";
        public string MaxDop                  { get; set; } = "";
        public string CostThresholdForParallelism { get; set; } = "";
        public string OptimizeForAdHoc        { get; set; } = "";
        public string BackupCompressionDefault { get; set; } = "";
        public string DatabaseCount           { get; set; } = "";

        // Metadata
        public string SkippedSections         { get; set; } = "";
        /// <summary>
        /// Collection time is text, so its format and zone come from whatever fills it.
        /// </summary>
        public string CollectedAtUtc          { get; set; } = "";

        /// <summary>
        /// Free-form list of strings, empty by default; the type does not tie its entries to
        /// particular stored or live fields.
        /// </summary>
        public List<string> Drift { get; set; } = new List<string>();

        // ── Multi-engine ServerProps detail fields ─────────────────────────────
        // Populated when the registered endpoint is non-SQL-Server. SQL Server
        // estates ignore these fields (the view branches on Engine != "SQL Server" first).

        public string Engine          { get; set; } = "SQL Server"; // drives view branch
        public string RegisteredHost  { get; set; } = ""; // ServerJobInfo.host_name
        public string RegisteredPort  { get; set; } = ""; // ServerJobInfo.port
        public string RegisteredDb    { get; set; } = ""; // ServerJobInfo.default_database
        public string RegisteredSsl   { get; set; } = ""; // ServerJobInfo.ssl_mode
        public string LastPolledUtc   { get; set; } = ""; // ServerJobInfo.last_polled_utc
        public string MaxConnections  { get; set; } = ""; // parsed from Items[Max Connections], "" on probe failure so we don't leak N/A
        public string MemoryGb        { get; set; } = ""; // parsed from Items[Memory (GB)], "" on probe failure

        /// <summary>
        /// Raw label and value rows from an engine probe, in the same EngineProbeItem shape that
        /// EngineProbeDto.Items uses; MaxConnections and MemoryGb hold values taken from these
        /// items.
        /// </summary>
        public List<EngineProbeItem> EngineItems { get; set; } = new List<EngineProbeItem>();
    }

    // ── Database and Drive Storage ────────────────────────────────────────────

    public class DbSizeTrendRow
    {
        /// <summary>
        /// One database size sample per check date; this row type also serves as the growth trend
        /// row of AnalyzeDbHealthResponse.
        /// </summary>
        public string DB_Names      { get; set; } = "";
        public string TotalSizeGB   { get; set; } = "";
        public string DataSizeGB    { get; set; } = "";
        public string LogSizeGB     { get; set; } = "";
        public string CheckDate     { get; set; } = "";
        public string JobID         { get; set; } = "";
    }

    public class DiskDriveSnapshotRow
    {
        public string ServerAddress     { get; set; } = "";
        public string Drive_Name        { get; set; } = "";
        public string DriveSizeGB       { get; set; } = "";
        public string UsedSpaceGB       { get; set; } = "";
        public string FreeSpaceGB       { get; set; } = "";
        /// <summary>
        /// Named FreeSpaceInPercent here but FreeSpacePercent in DiskGrowthTrendRow, so code that
        /// reads both rows must use each name as it stands.
        /// </summary>
        public string FreeSpaceInPercent { get; set; } = "";
        public string CreateDateTime    { get; set; } = "";
    }

    public class DiskGrowthTrendRow
    {
        public string Drive_Name        { get; set; } = "";
        public string DriveSizeGB       { get; set; } = "";
        public string FreeSpaceGB       { get; set; } = "";
        public string UsedSpaceGB       { get; set; } = "";
        public string FreeSpacePercent  { get; set; } = "";
        /// <summary>
        /// The check date is text, so ordering the trend by date depends on the string format used.
        /// </summary>
        public string CheckDate         { get; set; } = "";
    }

    /// <summary>
    /// Per-database size row with state and comment, carrying both ServerAddress and JobID.
    /// </summary>
    public class OverallDbSizeRow
    {
        public string DB_Names      { get; set; } = "";
        public string TotalSizeGB   { get; set; } = "";
        public string DataSizeGB    { get; set; } = "";
        public string LogSizeGB     { get; set; } = "";
        public string ServerAddress { get; set; } = "";
        public string DbState       { get; set; } = "";
        public string Comment       { get; set; } = "";
        public string CreateDateTime { get; set; } = "";
        public string JobID         { get; set; } = "";
    }

    /// <summary>
    /// Single-field wrapper for a drive name, parallel to DbNameItem.
    /// </summary>
    public class DriveNameItem
    {
        public string DriveName { get; set; } = "";
    }

    /// <summary>
    /// Groups the four storage views, and each list starts empty, so a section with no data is an
    /// empty list rather than null.
    /// </summary>
    public class DbDriveStorageResponse
    {
        public List<DbSizeTrendRow>        DbSizeTrend   { get; set; } = new List<DbSizeTrendRow>();
        public List<DiskDriveSnapshotRow>  DiskSnapshot  { get; set; } = new List<DiskDriveSnapshotRow>();
        public List<DiskGrowthTrendRow>    DiskGrowth    { get; set; } = new List<DiskGrowthTrendRow>();
        public List<OverallDbSizeRow>      OverallDbSize { get; set; } = new List<OverallDbSizeRow>();
    }
}
