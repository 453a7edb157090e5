-- Repository database SQLPlanner_Compact_DB: tables.
-- Only the columns the code reads or writes, typed as the code reads them.

-- ===== Settings, users, customers =====
-- No key: rows are found by ParameterDetails and/or Keys; some inserts give only (ParameterDetails, Val).
CREATE TABLE dbo.ApplicationConfiguration (
    Keys NVARCHAR(250) NULL,
    val NVARCHAR(MAX) NULL,
    ParameterDetails NVARCHAR(250) NULL
);

-- UserID is read with GetString and compared with GUID text, so it is NVARCHAR holding a NEWID(); the insert gives only name, password, email, admin flag.
CREATE TABLE dbo.Application_User (
    UserID NVARCHAR(50) NOT NULL PRIMARY KEY DEFAULT NEWID(),
    UserName NVARCHAR(100) NOT NULL,
    Pwd NVARCHAR(500) NULL,
    Email NVARCHAR(100) NULL,
    FavouriteServer NVARCHAR(200) NULL,
    Is_AdminGroup BIT NULL,
    Is_Deleted BIT NOT NULL DEFAULT 0,
    is_appUser BIT NOT NULL DEFAULT 0,
    CreatedDate DATETIME NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.Application_User_Server_Access_Map (
    UserID NVARCHAR(50) NOT NULL,
    JobID UNIQUEIDENTIFIER NOT NULL
);

CREATE TABLE dbo.Customer_Info_Holding_Server (
    Cust_ID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    Cust_Name NVARCHAR(200) NULL,
    City NVARCHAR(100) NULL,
    Country NVARCHAR(100) NULL,
    CreateDate DATETIME NULL
);

CREATE TABLE dbo.HandoverNotes (
    id BIGINT IDENTITY(1,1) PRIMARY KEY,
    Msg NVARCHAR(MAX) NULL,
    CreatedBy NVARCHAR(100) NULL,
    CreateDate DATETIME NULL,
    ModifyBy NVARCHAR(100) NULL,
    ModifyOn DATETIME NULL
);

CREATE TABLE dbo.AIChat_History (
    SessionId NVARCHAR(100) NOT NULL,
    UserName NVARCHAR(100) NULL,
    Role NVARCHAR(20) NULL,
    Message NVARCHAR(MAX) NULL,
    CreatedAt DATETIME NOT NULL,
    TokensUsed INT NULL
);

-- ===== Jobs and schedules =====
CREATE TABLE dbo.JobMaster (
    JobID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    JobName NVARCHAR(256) NULL,
    JobDescription NVARCHAR(1000) NULL,
    JobType INT NULL,
    IsDeleted INT NOT NULL DEFAULT 0,
    SendEmailOn INT NULL,
    JobExecutionStatusEmailRecepient NVARCHAR(1000) NULL,
    Cust_ID NVARCHAR(100) NULL,
    Server_Category NVARCHAR(100) NULL,
    JobRunningStatus NVARCHAR(100) NULL,
    LastRunDateTime DATETIME NULL,
    CreateDate DATETIME NULL DEFAULT GETDATE()
);

-- Some inserts omit ScheduleID, IsDeleted, IsEnabled and CreateDateTime.
CREATE TABLE dbo.ScheduleDetailMaster (
    ScheduleID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY DEFAULT NEWID(),
    JobID UNIQUEIDENTIFIER NOT NULL,
    ScheduleName NVARCHAR(256) NULL,
    ScheduleStartDateTime DATETIME NULL,
    Sch_Description NVARCHAR(1000) NULL,
    Frequency NVARCHAR(50) NULL,
    StartDate DATETIME NULL,
    StartTime NVARCHAR(20) NULL,
    RecurEverydays INT NULL,
    Sch_DailyOrWeeklyOccurOnce_AtCheckBox BIT NULL,
    Sch_DailyOccurOnceAt_Time NVARCHAR(20) NULL,
    Sch_DailyRepeatTask_AtCheckBox BIT NULL,
    Sch_DailyRepeatTask_At_IntervalMinute NVARCHAR(20) NULL,
    Weekdays_Selected NVARCHAR(100) NULL,
    IsEnabled BIT NULL,
    CreateDateTime DATETIME NULL DEFAULT GETDATE(),
    IsDataPullType INT NULL,
    IsDeleted INT NOT NULL DEFAULT 0
);

CREATE TABLE dbo.JobLog (
    LogFileID BIGINT IDENTITY(1,1) PRIMARY KEY,
    JobID UNIQUEIDENTIFIER NULL,
    JobExecutionSuccessOrFail BIT NULL,
    LogDescription NVARCHAR(MAX) NULL,
    CreateDatetime DATETIME NULL
);

CREATE TABLE dbo.BackupJobConfiguration (
    BackupID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    UserID NVARCHAR(128) NULL,
    PWD NVARCHAR(500) NULL,
    DBName NVARCHAR(MAX) NULL,
    BackupType NVARCHAR(50) NULL,
    StorageLocationID NVARCHAR(50) NULL,
    StorageLocationPath NVARCHAR(1000) NULL,
    Compression BIT NULL,
    Copyonly BIT NULL,
    continueonerror BIT NULL,
    verifybackup BIT NULL,
    performchecksum BIT NULL,
    EncryptionEnabled BIT NULL,
    EncryptionAlgorithm NVARCHAR(50) NULL,
    EncryptionCertificate NVARCHAR(256) NULL,
    IsEnabledDeleteBackupFile BIT NULL,
    DeleteAfterNday INT NULL,
    RestoreToAnotherTestSrvr BIT NULL,
    SQLEdition NVARCHAR(100) NULL,
    ShowPreparedSQL NVARCHAR(MAX) NULL,
    SendEmailOn SMALLINT NULL,
    JobExecutionStatusEmailRecepient NVARCHAR(1000) NULL,
    IsDeleted INT NOT NULL DEFAULT 0
);

CREATE TABLE dbo.BackupFile_Restore_Test_Server (
    JobID UNIQUEIDENTIFIER NOT NULL,
    SharedDirectoryPath NVARCHAR(1000) NULL,
    TestServerName NVARCHAR(300) NULL,
    TestServer_UserID NVARCHAR(128) NULL,
    TestServer_Password NVARCHAR(500) NULL,
    TestServer_DBName NVARCHAR(256) NULL,
    TestServer_DropDB_IfExists BIT NULL,
    TestServer_RestoreDirectoryPath NVARCHAR(1000) NULL,
    TestServer_PerformDBCCCheckDB BIT NULL,
    TestServer_EnableDisableCmdShell BIT NULL,
    TestServer_Restore_Command_Prepared NVARCHAR(MAX) NULL,
    TestServer_DeleteBakFile_FromSharedDir BIT NULL,
    RestoreWithRecovery NVARCHAR(50) NULL
);

CREATE TABLE dbo.Backup_DB_One_OR_MultiDB_ForBackup (
    JobID UNIQUEIDENTIFIER NOT NULL,
    ShowPreparedSQL NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.DB_Backup_Set_Location_Duration (
    JobID UNIQUEIDENTIFIER NULL,
    DatabaseName NVARCHAR(256) NULL,
    ServerName NVARCHAR(256) NULL,
    BackupType NVARCHAR(10) NULL,
    BackupStartDate DATETIME NULL,
    BackupFinishDate DATETIME NULL,
    BackupSizeGB DECIMAL(18,3) NULL,
    CompressedSizeGB DECIMAL(18,3) NULL,
    BackupDeviceName NVARCHAR(1000) NULL,
    RecoveryModel NVARCHAR(60) NULL,
    CheckedDate DATETIME NULL
);

CREATE TABLE dbo.Index_Shrink_Stats (
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    UserID NVARCHAR(128) NULL,
    PWD NVARCHAR(500) NULL,
    DBName NVARCHAR(MAX) NULL,
    JobExecutionStatusEmailRecepient NVARCHAR(1000) NULL,
    CreatedDateTime DATETIME NULL,
    ShrikDBRequired BIT NULL,
    ShinkDB_AtWhichLevel NVARCHAR(50) NULL,
    ReorganiseIndexRequired BIT NULL,
    UpdateStatsRequired BIT NULL,
    RebuildIndexRequired BIT NULL,
    Fill_factor INT NULL,
    REBUILDIndex_WithOnline BIT NULL,
    IsDeleted INT NULL,
    SQLCommand NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.DB_Scripter (
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    UserID NVARCHAR(128) NULL,
    Password NVARCHAR(500) NULL,
    DefaultDBToConnect NVARCHAR(256) NULL,
    DBSelectedForScript NVARCHAR(256) NULL,
    SelectedTablesArray NVARCHAR(MAX) NULL,
    S_OptionTableSchema BIT NULL,
    S_OptionTableData BIT NULL,
    S_OptionIncludeIfNotExists BIT NULL,
    S_OptionWithDependency BIT NULL,
    S_OptionIndexes BIT NULL,
    S_OptionDrops BIT NULL,
    ScriptFileName NVARCHAR(256) NULL,
    Is_File_Single_Multi NVARCHAR(20) NULL,
    ScriptFileLocation NVARCHAR(1000) NULL,
    EmailProfileID INT NULL,
    SendEmailOn INT NULL,
    IsDeleted BIT NULL,
    ExecuteOnOtherServer BIT NULL,
    OtherServerName NVARCHAR(300) NULL,
    OtherServerUserID NVARCHAR(128) NULL,
    OtherServerPwd NVARCHAR(500) NULL,
    OtherServerDB NVARCHAR(256) NULL,
    ScriptView BIT NULL,
    ScriptFunctions BIT NULL,
    ScriptSP BIT NULL,
    ScriptUserPermisn BIT NULL,
    JobExecutionStatusEmailRecepient NVARCHAR(1000) NULL,
    DeleteAfterNday INT NULL,
    IsEnabledDeleteBackupFile BIT NULL
);

CREATE TABLE dbo.DBCC_Result (
    LogId BIGINT NULL,
    jobid UNIQUEIDENTIFIER NULL,
    ERROR INT NULL,
    MessageText NVARCHAR(MAX) NULL
);

-- ===== SQL Server monitoring (alert jobs) =====
CREATE TABLE dbo.AlertMe (
    JobID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ServerAddress NVARCHAR(300) NULL,
    UserID NVARCHAR(128) NULL,
    Pwd NVARCHAR(500) NULL,
    DBName NVARCHAR(MAX) NULL,
    SendEmailOn INT NULL,
    EmailProfileID INT NULL,
    JobExecutionStatusEmailRecepient NVARCHAR(1000) NULL,
    Extended_Event_File_Drive_Location NVARCHAR(500) NULL,
    SQL_Hosted_OSType NVARCHAR(50) NULL,
    AzureManagedSQLDB_Name NVARCHAR(MAX) NULL,
    PULL_QRY_PLAN_DATA BIT NULL,
    Login_Authentication_Type NVARCHAR(50) NULL,
    Is_Monitoring BIT NULL,
    ServerId BIGINT NULL,
    IsDeleted INT NULL
);

CREATE TABLE dbo.AlertMe_Threshold_Definition (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CategoryName NVARCHAR(100) NOT NULL,
    Parameter1 NVARCHAR(MAX) NULL,
    Parameter2 NVARCHAR(MAX) NULL,
    ThresholdRequired BIT NULL,
    CreatedBy NVARCHAR(100) NULL,
    PullData_Interval_Hour INT NULL,
    PullData_LastPullDateTime DATETIME NULL,
    Notification_postpone_HowLong_HH_MM_DD NVARCHAR(200) NULL
);

CREATE TABLE dbo.AuditMe_Cred (
    AuditMeID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    UserID NVARCHAR(128) NULL,
    Pwd NVARCHAR(500) NULL,
    DBName NVARCHAR(MAX) NULL,
    SendEmailOn INT NULL,
    EmailProfileID INT NULL,
    JobExecutionStatusEmailRecepient NVARCHAR(1000) NULL,
    Extended_Event_File_Drive_Location NVARCHAR(500) NULL,
    SQL_Hosted_OSType NVARCHAR(50) NULL,
    AzureManagedSQLDB_Name NVARCHAR(MAX) NULL,
    Is_Monitoring BIT NULL
);

CREATE TABLE dbo.Alert_CPU_Usage (
    JobID UNIQUEIDENTIFIER NOT NULL,
    EventDateTime DATETIME NOT NULL,
    SQLCPU_Usage FLOAT NULL,
    Idle_CPU_Percent FLOAT NULL
);

CREATE TABLE dbo.Alert_RAM_Usage (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    Total_Physical_Memory_GB FLOAT NULL,
    Total_Memory_Used_GB FLOAT NULL,
    Total_SQL_Server_instance_Memory_used_GB FLOAT NULL
);

CREATE TABLE dbo.Alert_DBSIZE (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    DB_Names NVARCHAR(256) NULL,
    TotalSize_GB FLOAT NULL,
    DataSize_GB FLOAT NULL,
    max_data_size_GB FLOAT NULL,
    Log_Size_GB FLOAT NULL,
    max_log_size_GB FLOAT NULL,
    Data_Space_Used_Percent DECIMAL(9,2) NULL,
    Log_Space_Used_Percent DECIMAL(9,2) NULL,
    DB_STATE NVARCHAR(60) NULL
);

CREATE TABLE dbo.Alert_ServerDiskSpace (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    Drive_Name NVARCHAR(50) NULL,
    Drive_Size_GB FLOAT NULL,
    Free_Space_GB FLOAT NULL,
    Space_Free_Percentage FLOAT NULL
);

CREATE TABLE dbo.Alert_SQL_Error_Log (
    JobID UNIQUEIDENTIFIER NOT NULL,
    LogDate DATETIME NULL,
    Descriptions NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.Alert_SQL_Server_Connectivity (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    ServerConnected NVARCHAR(10) NULL,
    Descriptions NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.Alert_LongRunningQuery_Monitoring_ExEv (
    JobID UNIQUEIDENTIFIER NOT NULL,
    QueryCompletedStartDatetime DATETIME NULL,
    QueryCompletedEndDatetime DATETIME NULL,
    _database_name NVARCHAR(256) NULL,
    sql_text NVARCHAR(MAX) NULL,
    _statement NVARCHAR(MAX) NULL,
    Query_plan NVARCHAR(MAX) NULL,
    plan_handle NVARCHAR(4000) NULL,
    IMPLICIT_CONVERSIONS_Found BIT NULL,
    INDEX_SCAN_Found BIT NULL,
    Missing_INDEX_Found BIT NULL,
    Qry_event_name NVARCHAR(100) NULL,
    CPU_Time_Sec FLOAT NULL,
    duration FLOAT NULL,
    physical_reads_MB FLOAT NULL,
    logical_reads_MB FLOAT NULL,
    writes_MB FLOAT NULL,
    row_count BIGINT NULL,
    client_app_name NVARCHAR(256) NULL,
    client_hostname NVARCHAR(256) NULL,
    session_nt_username NVARCHAR(256) NULL,
    username NVARCHAR(256) NULL
);

-- Also holds Windows server alerts: JobID is the server GUID there.
CREATE TABLE dbo.Alert_Session_Data_Found (
    JobID UNIQUEIDENTIFIER NOT NULL,
    ThresholdCategoryName NVARCHAR(100) NULL,
    CurrentUsageValue NVARCHAR(100) NULL,
    EventDateServer_FromTime DATETIME NULL,
    EventDateServer_EndTime DATETIME NULL,
    Dismiss INT NOT NULL DEFAULT 0
);

CREATE TABLE dbo.Alert_Session_Data_Found_Warning_Critical (
    ServerGuid NVARCHAR(100) NOT NULL,
    ThresholdCategoryName NVARCHAR(100) NULL,
    Warning_Or_Critical NVARCHAR(20) NULL,
    Min_Value NVARCHAR(100) NULL,
    Max_Value NVARCHAR(100) NULL,
    AVG_Value NVARCHAR(100) NULL,
    EventDateServer_FromTime DATETIME NULL,
    EventDateServer_EndTime DATETIME NULL,
    Dismiss INT NOT NULL DEFAULT 0
);

CREATE TABLE dbo.Srvr_Config (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    MajorVersion NVARCHAR(100) NULL,
    Edition NVARCHAR(200) NULL,
    ProductVersion NVARCHAR(100) NULL,
    ServerProductLevel NVARCHAR(100) NULL,
    IsClustered NVARCHAR(20) NULL,
    ServerName NVARCHAR(256) NULL,
    Collation NVARCHAR(128) NULL,
    Single_Multi_User NVARCHAR(50) NULL,
    ResourceLastUpdateDateTime NVARCHAR(50) NULL,
    IsIntegratedSecurityOnly NVARCHAR(20) NULL,
    ComputerNamePhysicalNetBIOS NVARCHAR(256) NULL,
    LicenseType NVARCHAR(100) NULL,
    IsFullTextInstalled NVARCHAR(20) NULL,
    SqlCharSetName NVARCHAR(100) NULL,
    SqlSortOrderName NVARCHAR(100) NULL
);

CREATE TABLE dbo.Srvr_Perf_QRY_DurationWise (
    JobID UNIQUEIDENTIFIER NOT NULL,
    last_execution_time DATETIME NULL,
    query NVARCHAR(MAX) NULL,
    _db_name NVARCHAR(256) NULL,
    Execution_Count BIGINT NULL,
    Avg_Worker_Time_ms FLOAT NULL,
    Total_Worker_Time_ms FLOAT NULL,
    Avg_Elapsed_Time_ms FLOAT NULL,
    Total_Elapsed_Time_ms FLOAT NULL,
    Avg_Logical_Reads_MB FLOAT NULL,
    Total_Logical_Reads_MB FLOAT NULL
);

-- Root cause and remedy per SQL Server alert category (usp_analyseAlert_Notifications_details).
CREATE TABLE dbo.Alert_Category_Master (
    CategoryName NVARCHAR(100) NOT NULL PRIMARY KEY,
    Root_Cause NVARCHAR(1000) NULL,
    Remedy NVARCHAR(1000) NULL
);

CREATE TABLE dbo.Alert_Deadlock_Data (
    JobID UNIQUEIDENTIFIER NOT NULL,
    EventDateTime DATETIME NOT NULL,
    DBNAME NVARCHAR(256) NULL,
    Victim_Process_ID NVARCHAR(100) NULL,
    Normal_Process_ID NVARCHAR(100) NULL,
    ProcessID1_Details NVARCHAR(MAX) NULL,
    ProcessID2_Details NVARCHAR(MAX) NULL,
    ObjectName1 NVARCHAR(MAX) NULL,
    ObjectName2 NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.Alert_Blocking_Data (
    JobID UNIQUEIDENTIFIER NOT NULL,
    EventDateTime DATETIME NOT NULL,
    Blocked_process_currentdb NVARCHAR(256) NULL,
    blocked_process_id_ NVARCHAR(100) NULL,
    Blocked_Process_lastbatchstarted NVARCHAR(50) NULL,
    Blocked_Process_waittime_second FLOAT NULL,
    Blocking_Process_waittime_second FLOAT NULL,
    Blocked_Details NVARCHAR(MAX) NULL,
    Blocking_Details NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.Agent_Job_History (
    JobID UNIQUEIDENTIFIER NOT NULL,
    Agent_job_id NVARCHAR(50) NOT NULL,
    AgentJobName NVARCHAR(256) NULL,
    JobDescription NVARCHAR(1000) NULL,
    step_id INT NULL,
    step_name NVARCHAR(256) NULL,
    run_datetime DATETIME NULL,
    run_duration_sec INT NULL,
    LastRunOutcome NVARCHAR(20) NULL,
    job_exec_result_message NVARCHAR(MAX) NULL,
    retries_attempt INT NULL
);

CREATE TABLE dbo.Srvr_IO_Stats (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    DB_Name NVARCHAR(256) NULL,
    Logical_Name NVARCHAR(256) NULL,
    PhysicalFileLoc_Name NVARCHAR(1000) NULL,
    Read_MB FLOAT NULL,
    Write_MB FLOAT NULL,
    Read_Latency_ms FLOAT NULL,
    Write_Latency_ms FLOAT NULL
);

CREATE TABLE dbo.Srvr_Perf_Counter (
    JobID UNIQUEIDENTIFIER NOT NULL,
    CreateDateTime DATETIME NOT NULL,
    RecordType NVARCHAR(50) NULL,
    Perf_Cntr_Name NVARCHAR(200) NULL,
    Instance_Name NVARCHAR(256) NULL,
    val FLOAT NULL
);

CREATE TABLE dbo.Azure_DB_Resource_Usage (
    JobID UNIQUEIDENTIFIER NOT NULL,
    EventDateTime DATETIME NOT NULL,
    database_name NVARCHAR(256) NULL,
    DTU_AVG_Percent FLOAT NULL,
    avg_instance_cpu_percent FLOAT NULL,
    DTU_Memory_AVG_usage_percent FLOAT NULL,
    avg_instance_memory_percent FLOAT NULL,
    xtp_storage_percent FLOAT NULL,
    max_worker_percent FLOAT NULL,
    max_session_percent FLOAT NULL,
    avg_login_rate_percent FLOAT NULL,
    avg_log_write_percent FLOAT NULL,
    avg_data_io_percent FLOAT NULL
);

CREATE TABLE dbo.Azure_DB_Error_Log (
    JobID UNIQUEIDENTIFIER NOT NULL,
    start_time DATETIME NOT NULL,
    database_name NVARCHAR(256) NULL,
    event_subtype_desc NVARCHAR(256) NULL,
    severity INT NULL,
    event_count INT NULL,
    description NVARCHAR(MAX) NULL,
    additional_data NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.DB_Table_Space (
    JobID UNIQUEIDENTIFIER NOT NULL,
    AsOnDatetime DATETIME NOT NULL,
    DBNAME NVARCHAR(256) NULL,
    tablename NVARCHAR(512) NULL,
    RowCounts BIGINT NULL,
    reserved_mb FLOAT NULL,
    data_mb FLOAT NULL,
    index_size_mb FLOAT NULL,
    unused_mb FLOAT NULL
);

CREATE TABLE dbo.AlwaysOn_Replica_Status (
    JobID UNIQUEIDENTIFIER NOT NULL,
    PullDateTime DATETIME NOT NULL,
    Server_Name NVARCHAR(256) NULL,
    Availability_Group_Name NVARCHAR(256) NULL,
    Availability_Replica_Server_Name NVARCHAR(256) NULL,
    role_desc NVARCHAR(60) NULL,
    failover_mode_desc NVARCHAR(60) NULL,
    availability_mode_desc NVARCHAR(60) NULL,
    replica_synchronization_health_desc NVARCHAR(60) NULL,
    connected_state_desc NVARCHAR(60) NULL,
    operational_state_desc NVARCHAR(60) NULL,
    last_connect_error_description NVARCHAR(1000) NULL
);

CREATE TABLE dbo.AlwaysOn_DB_Status (
    JobID UNIQUEIDENTIFIER NOT NULL,
    PullDateTime DATETIME NOT NULL,
    Availability_Group_Name NVARCHAR(256) NULL,
    replica_server_name NVARCHAR(256) NULL,
    role_desc NVARCHAR(60) NULL,
    Availability_DBName NVARCHAR(256) NULL,
    database_synchronization_health_desc NVARCHAR(60) NULL,
    database_synchronization_state_desc NVARCHAR(60) NULL,
    database_state_desc NVARCHAR(60) NULL,
    is_suspended BIT NULL,
    suspend_reason_desc NVARCHAR(60) NULL,
    secondary_lag_seconds FLOAT NULL,
    FailoverReady NVARCHAR(10) NULL
);

-- ===== Windows server monitoring =====
CREATE TABLE dbo.MonitoredServers (
    ServerGuid NVARCHAR(100) NOT NULL PRIMARY KEY,
    Name NVARCHAR(256) NULL,
    DNSHostName NVARCHAR(256) NULL,
    IsEnabled BIT NULL
);

CREATE TABLE dbo.ExcludedServers (
    ServerName NVARCHAR(256) NULL,
    DNSHostName NVARCHAR(256) NULL,
    Description NVARCHAR(1000) NULL,
    IsActive BIT NULL,
    CreatedBy NVARCHAR(128) NULL,
    ExcludedDate DATETIME NULL,
    ModifiedDate DATETIME NULL
);

CREATE TABLE dbo.ServerMonitoringResults (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    IsOnline BIT NULL
);

CREATE TABLE dbo.Disk_Space_Usage (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    DiskDriveName NVARCHAR(50) NULL,
    FullSizeGB FLOAT NULL,
    UsedSpaceGB FLOAT NULL,
    FreeSpaceGB FLOAT NULL
);

CREATE TABLE dbo.Srvr_Process_by_CPU_Performance (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    ProcessName NVARCHAR(256) NULL,
    CPU_UsagePercent FLOAT NULL,
    Memory_UsagePercent FLOAT NULL,
    NetworkUsageMB FLOAT NULL
);

CREATE TABLE dbo.Srvr_Process_by_Memory_Performance (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    ProcessName NVARCHAR(256) NULL,
    CPU_UsagePercent FLOAT NULL,
    Memory_UsagePercent FLOAT NULL,
    NetworkUsageMB FLOAT NULL
);

-- Server-level CPU/memory, network, disk IO and service samples of the Windows servers.
CREATE TABLE dbo.Srvr_CPU_Memory_Usage (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    CPUUsage FLOAT NULL,
    MemoryUsagePercent FLOAT NULL
);

CREATE TABLE dbo.Srvr_Network_IO (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    InputSpeedMB FLOAT NULL,
    OutputSpeedMB FLOAT NULL
);

CREATE TABLE dbo.Srvr_Disk_IO (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    DiskDriveName NVARCHAR(50) NULL,
    ReadSpeedMB FLOAT NULL,
    WriteSpeedMB FLOAT NULL
);

CREATE TABLE dbo.Srvr_Service_Status (
    ServerGuid NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NOT NULL,
    ServiceName NVARCHAR(256) NOT NULL,
    DisplayName NVARCHAR(256) NULL,
    Status NVARCHAR(50) NULL,
    StartupType NVARCHAR(50) NULL,
    ErrorInfo NVARCHAR(1000) NULL
);

CREATE TABLE dbo.EventLogMonitoring (
    ServerGuid NVARCHAR(100) NULL,
    ComputerName NVARCHAR(256) NULL,
    EventLogSource NVARCHAR(100) NULL,
    EventSource NVARCHAR(256) NULL,
    EventType NVARCHAR(50) NULL,
    Message NVARCHAR(MAX) NULL,
    TimeGenerated DATETIME NULL
);

CREATE TABLE dbo.SelectedServers_ToMonitor_EventLog (
    ServerGuid NVARCHAR(100) NOT NULL PRIMARY KEY,
    ServerName NVARCHAR(256) NULL,
    DNSHostName NVARCHAR(256) NULL,
    IPAddress NVARCHAR(100) NULL,
    LevelToMonitor NVARCHAR(50) NULL,
    IsActive BIT NULL
);

CREATE TABLE dbo.Server_Alert_Threshold_Settings (
    ServerGuids NVARCHAR(MAX) NULL,
    CategoryType NVARCHAR(100) NULL,
    CategoryName NVARCHAR(100) NULL,
    Descriptions NVARCHAR(1000) NULL,
    Is_Required BIT NULL,
    Is_ExclusionType NVARCHAR(10) NULL,
    ThresholdLimit_Primary NVARCHAR(50) NULL,
    ThresholdLimit1_Secondary NVARCHAR(50) NULL
);

CREATE TABLE dbo.IISInstanceMonitoring (
    ServerGUID NVARCHAR(100) NOT NULL,
    Timestamp DATETIME NULL,
    Category NVARCHAR(100) NULL,
    Name NVARCHAR(256) NULL
);

CREATE TABLE dbo.IIS_Service_Name_CompleteList_Master (
    ServerGuid NVARCHAR(100) NULL,
    category NVARCHAR(100) NULL,
    ServiceName NVARCHAR(256) NULL
);

-- ===== ITSM (ServiceNow) =====
CREATE TABLE dbo.ITSM_Status_Master (
    Ticket_Status_ID NVARCHAR(50) NOT NULL PRIMARY KEY,
    _Description NVARCHAR(200) NULL,
    CreatedDate DATETIME NULL
);

CREATE TABLE dbo.ITSM_AlertList_Tkt_Creation_Required (
    id INT IDENTITY(1,1) PRIMARY KEY,
    Alert_Category_Name NVARCHAR(200) NULL,
    _Description NVARCHAR(1000) NULL,
    Source_SQL_Win NVARCHAR(20) NULL,
    Is_Required BIT NULL
);

CREATE TABLE dbo.ITSM_Ticket_Created_History (
    ID INT IDENTITY(1,1) PRIMARY KEY,
    ServerName NVARCHAR(256) NULL,
    ServerType_SQL_Win NVARCHAR(20) NULL,
    Alert_Category_Name NVARCHAR(200) NULL,
    Email_Msg NVARCHAR(MAX) NULL,
    Last_Tkt_Create_DateTime DATETIME NULL,
    Ticket_ITSM_SysID NVARCHAR(100) NULL,
    IncidentID NVARCHAR(100) NULL,
    Ticket_Status NVARCHAR(50) NULL,
    Ticket_Last_UpdatedOn DATETIME NULL
);

-- ===== Audit (server audit, CDC, rules) =====
CREATE TABLE dbo.Aud_Srvr_AuditSpecification_Data (
    JobID UNIQUEIDENTIFIER NOT NULL,
    server_local_datetime DATETIME NULL,
    action_id NVARCHAR(10) NULL,
    succeeded BIT NULL,
    session_id INT NULL,
    server_principal_name NVARCHAR(256) NULL,
    server_instance_name NVARCHAR(256) NULL,
    database_name NVARCHAR(256) NULL,
    schema_name NVARCHAR(256) NULL,
    object_name NVARCHAR(256) NULL,
    statement NVARCHAR(MAX) NULL,
    client_ip NVARCHAR(128) NULL,
    application_name NVARCHAR(256) NULL,
    host_name NVARCHAR(256) NULL
);

CREATE TABLE dbo.Aud_CDC_Tracked_Object (
    TrackedObjectID BIGINT IDENTITY(1,1) PRIMARY KEY,
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    DatabaseName NVARCHAR(256) NOT NULL,
    SchemaName NVARCHAR(256) NOT NULL,
    TableName NVARCHAR(256) NOT NULL,
    CaptureInstance NVARCHAR(256) NULL,
    Capture_Insert BIT NULL,
    Capture_Update BIT NULL,
    Capture_Delete BIT NULL,
    Capture_Select BIT NULL,
    IsEnabled BIT NULL,
    LastPulledLSN VARBINARY(10) NULL,
    LastPulledDateTime DATETIME NULL
);

-- Filled by SqlBulkCopy with columns mapped by name (004 cdc_Methods.BuildCDCOutputTable), so RowID stays the identity;
-- usp_Aud_Seal_Chain chains RowHash in RowID order and the integrity check reads it.
CREATE TABLE dbo.Aud_CDC_DML_Data (
    RowID BIGINT IDENTITY(1,1) PRIMARY KEY,
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SchemaName NVARCHAR(256) NULL,
    TableName NVARCHAR(256) NULL,
    CaptureInstance NVARCHAR(256) NULL,
    OperationType NVARCHAR(20) NULL,
    Change_LSN VARBINARY(10) NULL,
    Seq_Val VARBINARY(10) NULL,
    ChangeDateTime DATETIME NULL,
    PrimaryKey_Values NVARCHAR(MAX) NULL,
    Before_Values NVARCHAR(MAX) NULL,
    After_Values NVARCHAR(MAX) NULL,
    ChangedColumns NVARCHAR(MAX) NULL,
    LoginName NVARCHAR(256) NULL,
    ClientIP NVARCHAR(128) NULL,
    HostName NVARCHAR(256) NULL,
    AppName NVARCHAR(256) NULL,
    StatementText NVARCHAR(MAX) NULL,
    RowHash VARBINARY(32) NULL
);

-- Filled by SqlBulkCopy from sys.fn_get_audit_file plus JobID (004 cdc_Methods).
CREATE TABLE dbo.Aud_CDC_Actor_Events (
    JobID UNIQUEIDENTIFIER NOT NULL,
    event_time DATETIME2 NULL,
    Server_Local_DateTime DATETIME2 NULL,
    action_id NVARCHAR(10) NULL,
    session_id INT NULL,
    server_principal_name NVARCHAR(256) NULL,
    database_name NVARCHAR(256) NULL,
    schema_name NVARCHAR(256) NULL,
    object_name NVARCHAR(256) NULL,
    client_ip NVARCHAR(128) NULL,
    application_name NVARCHAR(256) NULL,
    host_name NVARCHAR(256) NULL,
    statement NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.Aud_Alert_Rule (
    AlertRuleID BIGINT IDENTITY(1,1) PRIMARY KEY,
    RuleName NVARCHAR(200) NOT NULL,
    Enabled BIT NULL,
    Severity NVARCHAR(20) NULL,
    MatchSource NVARCHAR(20) NULL,
    MatchActionId NVARCHAR(100) NULL,
    MatchStatementLike NVARCHAR(1000) NULL,
    MatchObject NVARCHAR(256) NULL,
    MatchDatabase NVARCHAR(256) NULL,
    MatchLogin NVARCHAR(256) NULL,
    MatchSucceeded BIT NULL,
    NotifyEmail NVARCHAR(1000) NULL,
    Notes NVARCHAR(1000) NULL,
    CreatedDate DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.Aud_Exclusion_Rule (
    RuleID BIGINT IDENTITY(1,1) PRIMARY KEY,
    RuleName NVARCHAR(200) NOT NULL,
    RuleType NVARCHAR(50) NULL,
    Mode NVARCHAR(20) NULL,
    Enabled BIT NULL,
    MatchServer NVARCHAR(256) NULL,
    MatchDatabase NVARCHAR(256) NULL,
    MatchSchema NVARCHAR(256) NULL,
    MatchTable NVARCHAR(256) NULL,
    MatchLogin NVARCHAR(256) NULL,
    MatchApp NVARCHAR(256) NULL,
    MatchClientIP NVARCHAR(128) NULL,
    MatchOperation NVARCHAR(50) NULL,
    Notes NVARCHAR(1000) NULL,
    CreatedBy NVARCHAR(128) NULL,
    CreatedDate DATETIME NOT NULL DEFAULT GETDATE(),
    ModifiedDate DATETIME NULL
);

CREATE TABLE dbo.Aud_Archive_Log (
    LogID BIGINT IDENTITY(1,1) PRIMARY KEY,
    RunDate DATETIME NOT NULL DEFAULT GETDATE(),
    CutoffDate DATETIME NULL,
    RowsMoved BIGINT NULL
);

-- Rows of Aud_CDC_DML_Data moved out by usp_Aud_Archive_Move, RowID and RowHash kept.
CREATE TABLE dbo.Aud_CDC_DML_Data_Archive (
    RowID BIGINT NOT NULL PRIMARY KEY,
    JobID UNIQUEIDENTIFIER NOT NULL,
    ServerAddress NVARCHAR(300) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SchemaName NVARCHAR(256) NULL,
    TableName NVARCHAR(256) NULL,
    CaptureInstance NVARCHAR(256) NULL,
    OperationType NVARCHAR(20) NULL,
    Change_LSN VARBINARY(10) NULL,
    Seq_Val VARBINARY(10) NULL,
    ChangeDateTime DATETIME NULL,
    PrimaryKey_Values NVARCHAR(MAX) NULL,
    Before_Values NVARCHAR(MAX) NULL,
    After_Values NVARCHAR(MAX) NULL,
    ChangedColumns NVARCHAR(MAX) NULL,
    LoginName NVARCHAR(256) NULL,
    ClientIP NVARCHAR(128) NULL,
    HostName NVARCHAR(256) NULL,
    AppName NVARCHAR(256) NULL,
    StatementText NVARCHAR(MAX) NULL,
    RowHash VARBINARY(32) NULL,
    ArchivedDate DATETIME NULL
);

CREATE TABLE dbo.Aud_Alert_Log (
    AlertLogID BIGINT IDENTITY(1,1) PRIMARY KEY,
    AlertRuleID BIGINT NOT NULL,
    FiredDate DATETIME NOT NULL,
    EventTime DATETIME NULL,
    ServerInstance NVARCHAR(300) NULL,
    DatabaseName NVARCHAR(256) NULL,
    ObjectName NVARCHAR(600) NULL,
    LoginName NVARCHAR(256) NULL,
    ActionId NVARCHAR(50) NULL,
    Succeeded BIT NULL,
    Statement NVARCHAR(MAX) NULL,
    Notified BIT NOT NULL DEFAULT 0,
    NotifiedDate DATETIME NULL
);

CREATE TABLE dbo.Aud_Compliance_Scope (
    ScopeID BIGINT IDENTITY(1,1) PRIMARY KEY,
    Regulation NVARCHAR(50) NOT NULL,
    DatabaseName NVARCHAR(256) NOT NULL,
    SchemaName NVARCHAR(256) NULL,
    TableName NVARCHAR(256) NOT NULL,
    Notes NVARCHAR(1000) NULL,
    CreatedDate DATETIME NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.Aud_Filter_Cache (
    CacheType NVARCHAR(20) NOT NULL,
    Value NVARCHAR(600) NULL,
    RefreshedDate DATETIME NOT NULL
);

-- Server-level audit action groups the audit job form offers (usp_get_audit_setting_for_App); Category is DDL, LOGIN, OPERATION or SECURITY.
CREATE TABLE dbo.Aud_Setting_For_App (
    Category NVARCHAR(100) NOT NULL,
    SettingType NVARCHAR(100) NOT NULL,
    Action_group_name NVARCHAR(200) NOT NULL,
    Aud_Grp_Description NVARCHAR(1000) NULL
);

-- ===== Registered servers and DB Manager reports =====
CREATE TABLE dbo.RegisteredServers (
    ServerId INT IDENTITY(1,1) PRIMARY KEY,
    AppUserId NVARCHAR(100) NULL,
    ServerName NVARCHAR(256) NULL,
    Technology NVARCHAR(50) NULL,
    Host NVARCHAR(256) NULL,
    Port INT NULL,
    DefaultDatabase NVARCHAR(256) NULL,
    Username NVARCHAR(256) NULL,
    EncryptedPassword NVARCHAR(1000) NULL,
    UseEncryption BIT NULL
);

CREATE TABLE dbo.DbManager_Dashboards (
    DashboardId BIGINT IDENTITY(1,1) PRIMARY KEY,
    AppUserId NVARCHAR(100) NULL,
    Name NVARCHAR(200) NULL,
    ServerId INT NULL,
    DbName NVARCHAR(256) NULL,
    QueryText NVARCHAR(MAX) NULL,
    LayoutJson NVARCHAR(MAX) NULL,
    CreatedOn DATETIME NULL
);

CREATE TABLE dbo.DbManager_ScheduledReports (
    DashboardId BIGINT NOT NULL,
    Recipients NVARCHAR(1000) NULL,
    EmailSubject NVARCHAR(400) NULL,
    IncludeData BIT NULL,
    MinRows INT NULL
);

CREATE TABLE dbo.DbManager_ReportLog (
    DashboardId BIGINT NULL,
    AppUserId NVARCHAR(100) NULL,
    Recipients NVARCHAR(1000) NULL,
    Status NVARCHAR(50) NULL,
    Detail NVARCHAR(MAX) NULL,
    CreatedOn DATETIME NULL
);

-- ===== Data Modeler (diagram projects) =====
CREATE TABLE dbo.Diagram_Projects (
    ProjectID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectName NVARCHAR(400) NOT NULL,
    DBType NVARCHAR(100) NULL,
    OwnerUserId NVARCHAR(256) NULL,
    CreatedDate DATETIME NULL,
    ModifiedDate DATETIME NULL
);

CREATE TABLE dbo.Diagram_Tables (
    TableID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    SchemaName NVARCHAR(256) NULL,
    TableName NVARCHAR(256) NOT NULL,
    Definition NVARCHAR(MAX) NULL,
    TableComment NVARCHAR(MAX) NULL,
    X_Position INT NULL,
    Y_Position INT NULL,
    BoxWidth INT NOT NULL DEFAULT 200,
    DateModified DATETIME NULL
);

-- Two insert shapes are in use (OrdinalPosition/Description and OrderIndex/ColumnDescription/VocabularyID).
CREATE TABLE dbo.Diagram_Columns (
    ColumnID INT IDENTITY(1,1) PRIMARY KEY,
    TableID INT NOT NULL,
    ColumnName NVARCHAR(256) NOT NULL,
    DataType NVARCHAR(256) NULL,
    IsPrimaryKey BIT NOT NULL,
    IsForeignKey BIT NOT NULL DEFAULT 0,
    IsNullable BIT NOT NULL,
    IsIdentity BIT NOT NULL DEFAULT 0,
    OrdinalPosition INT NULL,
    OrderIndex INT NULL,
    DefaultValue NVARCHAR(512) NULL,
    Description NVARCHAR(MAX) NULL,
    ColumnDescription NVARCHAR(MAX) NULL,
    DomainID INT NULL,
    VocabularyID INT NULL
);

CREATE TABLE dbo.Diagram_Views (
    ViewID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    SchemaName NVARCHAR(256) NULL,
    ViewName NVARCHAR(256) NOT NULL,
    Definition NVARCHAR(MAX) NULL,
    X_Position INT NULL,
    Y_Position INT NULL
);

CREATE TABLE dbo.Diagram_Relationships (
    RelID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    PrimaryTableID INT NOT NULL,
    ForeignTableID INT NOT NULL,
    PrimaryColumnID INT NULL,
    ForeignColumnID INT NULL,
    Cardinality NVARCHAR(40) NULL,
    IsIdentifying BIT NULL,
    ConstraintName NVARCHAR(256) NULL
);

CREATE TABLE dbo.Diagram_Indexes (
    IndexID INT IDENTITY(1,1) PRIMARY KEY,
    TableID INT NOT NULL,
    IndexName NVARCHAR(256) NOT NULL,
    IsUnique BIT NOT NULL,
    ColumnList NVARCHAR(1024) NULL
);

CREATE TABLE dbo.Diagram_Checks (
    CheckID INT IDENTITY(1,1) PRIMARY KEY,
    TableID INT NOT NULL,
    CheckName NVARCHAR(256) NULL,
    Expression NVARCHAR(2048) NULL
);

CREATE TABLE dbo.Diagram_DesignSteps (
    TableID INT NOT NULL,
    StepName NVARCHAR(256) NULL,
    Expression NVARCHAR(2048) NULL,
    SortOrder INT NULL
);

CREATE TABLE dbo.Diagram_Comments (
    CommentID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    CommentText NVARCHAR(MAX) NULL,
    X_Position INT NULL,
    Y_Position INT NULL,
    BoxWidth INT NULL,
    BoxHeight INT NULL,
    CreatedDate DATETIME NULL
);

CREATE TABLE dbo.Diagram_Groups (
    GroupID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    Label NVARCHAR(256) NULL,
    ColorHex NVARCHAR(32) NULL,
    X_Position INT NULL,
    Y_Position INT NULL,
    Width INT NULL,
    Height INT NULL
);

CREATE TABLE dbo.Diagram_Domains (
    DomainID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    DomainName NVARCHAR(256) NOT NULL,
    DataType NVARCHAR(256) NULL,
    DefaultValue NVARCHAR(512) NULL,
    Description NVARCHAR(1024) NULL
);

CREATE TABLE dbo.Diagram_SubjectAreas (
    AreaID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    AreaName NVARCHAR(256) NOT NULL
);

CREATE TABLE dbo.Diagram_SubjectAreaTables (
    AreaID INT NOT NULL,
    TableID INT NOT NULL
);

-- One row per project (MERGE target keyed on ProjectID).
CREATE TABLE dbo.Diagram_NamingRules (
    ProjectID INT NOT NULL PRIMARY KEY,
    TableCase NVARCHAR(32) NULL,
    ColumnCase NVARCHAR(32) NULL,
    TablePrefix NVARCHAR(64) NULL,
    ViewPrefix NVARCHAR(64) NULL,
    IndexPrefix NVARCHAR(64) NULL,
    FkPrefix NVARCHAR(64) NULL,
    DisallowSpaces BIT NULL,
    MaxLen INT NULL
);

CREATE TABLE dbo.Diagram_Checkpoints (
    CheckpointID INT IDENTITY(1,1) PRIMARY KEY,
    ProjectID INT NOT NULL,
    Label NVARCHAR(128) NULL,
    CreatedBy NVARCHAR(128) NULL,
    CreatedDate DATETIME NOT NULL,
    SnapshotJson NVARCHAR(MAX) NULL
);

-- ===== BI reports =====
CREATE TABLE dbo.sqlp_bi_Connections (
    ConnectionId BIGINT IDENTITY(1,1) PRIMARY KEY,
    Name NVARCHAR(200) NOT NULL,
    Technology NVARCHAR(50) NULL,
    Host NVARCHAR(256) NULL,
    Port INT NULL,
    DefaultDatabase NVARCHAR(256) NULL,
    AuthMode NVARCHAR(50) NULL,
    Username NVARCHAR(256) NULL,
    EncryptedPassword NVARCHAR(1000) NULL,
    UseEncryption BIT NULL,
    Color NVARCHAR(32) NULL,
    OwnerAppUserId INT NULL,
    ModifiedUtc DATETIME NULL
);

CREATE TABLE dbo.sqlp_bi_Folders (
    FolderId INT IDENTITY(1,1) PRIMARY KEY,
    Name NVARCHAR(200) NOT NULL,
    CreatedByAppUserId INT NULL
);

CREATE TABLE dbo.sqlp_bi_FolderPermissions (
    FolderId INT NOT NULL,
    AppUserGuid NVARCHAR(50) NOT NULL,
    UserName NVARCHAR(200) NULL,
    CanView BIT NULL,
    CanCreate BIT NULL,
    CanWrite BIT NULL,
    CanDelete BIT NULL
);

CREATE TABLE dbo.sqlp_bi_Dashboards (
    DashboardId INT IDENTITY(1,1) PRIMARY KEY,
    Title NVARCHAR(200) NOT NULL,
    Description NVARCHAR(1000) NULL,
    OwnerAppUserId INT NULL,
    ConnectionId BIGINT NULL,
    FolderId INT NULL,
    LayoutJson NVARCHAR(MAX) NULL,
    GlobalParamsJson NVARCHAR(MAX) NULL,
    ReportSettingsJson NVARCHAR(MAX) NULL,
    IsPublished BIT NULL,
    CreatedUtc DATETIME NOT NULL DEFAULT GETUTCDATE(),
    ModifiedUtc DATETIME NULL DEFAULT GETUTCDATE()
);

CREATE TABLE dbo.sqlp_bi_Datasets (
    DatasetId BIGINT IDENTITY(1,1) PRIMARY KEY,
    Name NVARCHAR(200) NOT NULL,
    Description NVARCHAR(1000) NULL,
    ConnectionId BIGINT NULL,
    QueryText NVARCHAR(MAX) NULL,
    OwnerAppUserId INT NULL,
    CreatedUtc DATETIME NOT NULL DEFAULT GETUTCDATE(),
    ModifiedUtc DATETIME NULL DEFAULT GETUTCDATE()
);

CREATE TABLE dbo.sqlp_bi_Widgets (
    WidgetId INT IDENTITY(1,1) PRIMARY KEY,
    DashboardId INT NOT NULL,
    WidgetType NVARCHAR(40) NULL,
    Title NVARCHAR(200) NULL,
    ConnectionId BIGINT NULL,
    DatasetId BIGINT NULL,
    QueryText NVARCHAR(MAX) NULL,
    LayoutJson NVARCHAR(MAX) NULL,
    ChartConfigJson NVARCHAR(MAX) NULL,
    CustomScriptJS NVARCHAR(MAX) NULL,
    SortOrder INT NULL,
    ModifiedUtc DATETIME NULL
);

CREATE TABLE dbo.sqlp_bi_Parameters (
    ParamId BIGINT IDENTITY(1,1) PRIMARY KEY,
    DashboardId INT NOT NULL,
    ParamName NVARCHAR(100) NOT NULL,
    DataType NVARCHAR(30) NULL,
    DefaultValue NVARCHAR(1000) NULL,
    Label NVARCHAR(200) NULL,
    SqlQueryForLookup NVARCHAR(MAX) NULL,
    LookupConnectionId BIGINT NULL,
    IsRequired BIT NULL,
    AllowMultiple BIT NULL,
    SortOrder INT NULL
);

CREATE TABLE dbo.sqlp_bi_Permissions (
    DashboardId INT NOT NULL,
    GrantedAppUserId INT NOT NULL,
    AccessLevel NVARCHAR(20) NULL
);

CREATE TABLE dbo.sqlp_bi_SubReports (
    SubReportId INT IDENTITY(1,1) PRIMARY KEY,
    ParentWidgetId INT NOT NULL,
    Title NVARCHAR(200) NULL,
    RenderMode NVARCHAR(20) NULL,
    ChildDashboardId INT NULL,
    ChildConnectionId BIGINT NULL,
    ChildQueryText NVARCHAR(MAX) NULL,
    ParamMapJson NVARCHAR(MAX) NULL,
    TriggerColumn NVARCHAR(128) NULL,
    SortOrder INT NULL,
    IsActive BIT NULL
);

CREATE TABLE dbo.sqlp_bi_Subscriptions (
    SubscriptionId INT IDENTITY(1,1) PRIMARY KEY,
    DashboardId INT NOT NULL,
    WidgetId INT NULL,
    TaskName NVARCHAR(256) NULL,
    ScheduleCron NVARCHAR(100) NULL,
    ScheduleType NVARCHAR(20) NULL,
    ScheduleTime NVARCHAR(10) NULL,
    ScheduleDays NVARCHAR(50) NULL,
    ScheduleDayOfMonth INT NULL,
    IntervalMinutes INT NULL,
    Recipients NVARCHAR(1000) NULL,
    Subject NVARCHAR(400) NULL,
    MessageBody NVARCHAR(MAX) NULL,
    ExportFormat NVARCHAR(20) NULL,
    MinRowsThreshold INT NULL,
    MaxRowsPerWidget INT NULL,
    IncludeData BIT NULL,
    IncludeSubReports BIT NULL,
    IncludeCharts BIT NULL,
    ParamSnapshotJson NVARCHAR(MAX) NULL,
    IsActive BIT NULL,
    CreatedByAppUserId INT NULL,
    CreatedUtc DATETIME NOT NULL DEFAULT GETUTCDATE(),
    LastRunUtc DATETIME NULL,
    LastStatus NVARCHAR(50) NULL,
    LastError NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.sqlp_bi_SubscriptionRunLog (
    SubscriptionId INT NOT NULL,
    FinishedUtc DATETIME NULL,
    Status NVARCHAR(50) NULL,
    RowCountOut INT NULL,
    ErrorMessage NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.sqlp_bi_UsageLog (
    DashboardId INT NOT NULL,
    Action NVARCHAR(20) NULL,
    AppUserId INT NULL,
    UserName NVARCHAR(200) NULL,
    Source NVARCHAR(20) NULL,
    WhenUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.sqlp_bi_ShareLinks (
    ShareId INT IDENTITY(1,1) PRIMARY KEY,
    DashboardId INT NOT NULL,
    Token NVARCHAR(64) NOT NULL,
    Label NVARCHAR(200) NULL,
    PasscodeHash NVARCHAR(64) NULL,
    AllowExport BIT NOT NULL,
    ExpiresUtc DATETIME NULL,
    IsRevoked BIT NOT NULL,
    HitCount INT NOT NULL,
    CreatedByAppUserId INT NULL,
    CreatedUtc DATETIME NOT NULL,
    LastHitUtc DATETIME NULL
);

-- The names the BI services refuse twice (their 2601/2627 catches).
CREATE UNIQUE INDEX UX_sqlp_bi_Connections_Name ON dbo.sqlp_bi_Connections (Name);
CREATE UNIQUE INDEX UX_sqlp_bi_Folders_Name ON dbo.sqlp_bi_Folders (Name);
CREATE UNIQUE INDEX UX_sqlp_bi_Datasets_Name ON dbo.sqlp_bi_Datasets (Name);
CREATE UNIQUE INDEX UX_sqlp_bi_Parameters_Name ON dbo.sqlp_bi_Parameters (DashboardId, ParamName);

-- ===== Wait and query analysis: SQL Server (wta) =====
-- ServerId is chosen by the code (ServerConnectionService.GetUniqueServerIdAsync), not an identity; new servers are active.
CREATE TABLE dbo.sqlp_wta_Monitored_Servers (
    ServerId BIGINT NOT NULL PRIMARY KEY,
    FriendlyName NVARCHAR(256) NULL,
    HostName NVARCHAR(256) NOT NULL,
    Port INT NULL,
    DefaultDatabase NVARCHAR(256) NULL,
    AuthType TINYINT NULL,
    LoginName NVARCHAR(256) NULL,
    EncryptedPassword NVARCHAR(1000) NULL,
    SampleIntervalMs INT NULL,
    EngineType NVARCHAR(20) NULL,
    TimeZoneId NVARCHAR(100) NULL,
    SslMode NVARCHAR(20) NULL,
    IsActive BIT NOT NULL DEFAULT 1,
    LastPolledUtc DATETIME NULL,
    CollectorLeaseUntilUtc DATETIME NULL
);

CREATE TABLE dbo.sqlp_wta_Minutely_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    SqlHash BINARY(8) NULL,
    WaitType NVARCHAR(120) NULL,
    DatabaseName NVARCHAR(256) NULL,
    TotalWaitTimeMs BIGINT NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_wta_Hourly_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    SqlHash BINARY(8) NULL,
    WaitType NVARCHAR(120) NULL,
    DatabaseName NVARCHAR(256) NULL,
    TotalWaitTimeMs BIGINT NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_wta_SqlText (
    ServerId BIGINT NOT NULL,
    SqlHash BINARY(8) NOT NULL,
    IsAdHoc BIT NULL,
    SqlText NVARCHAR(MAX) NULL,
    PRIMARY KEY (ServerId, SqlHash)
);

CREATE TABLE dbo.sqlp_wta_QueryStats (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    SqlHash BINARY(8) NOT NULL,
    ExecutionCount BIGINT NULL,
    TotalWorkerTimeMs BIGINT NULL,
    TotalElapsedTimeMs BIGINT NULL,
    TotalLogicalReads BIGINT NULL
);

CREATE TABLE dbo.sqlp_wta_QueryPlans (
    ServerId BIGINT NOT NULL,
    PlanHash BINARY(8) NOT NULL,
    SqlHash BINARY(8) NOT NULL,
    PlanXml NVARCHAR(MAX) NULL,
    HasMissingIndex BIT NULL,
    MissingIndexImpact DECIMAL(9,2) NULL,
    MissingIndexDdl NVARCHAR(MAX) NULL,
    HasImplicitConversion BIT NULL,
    HasScan BIT NULL,
    HasKeyLookup BIT NULL,
    HasSortSpill BIT NULL,
    Findings NVARCHAR(MAX) NULL,
    FirstSeenUtc DATETIME NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, PlanHash, SqlHash)
);

CREATE TABLE dbo.sqlp_wta_Alert_Event (
    AlertId BIGINT IDENTITY(1,1) PRIMARY KEY,
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    HourOfWeek INT NULL,
    Category NVARCHAR(100) NULL,
    Method NVARCHAR(50) NULL,
    Severity NVARCHAR(20) NULL,
    ObservedMs FLOAT NULL,
    BaselineMeanMs FLOAT NULL,
    BaselineStdDevMs FLOAT NULL,
    DeviationScore FLOAT NULL,
    Status NVARCHAR(20) NULL,
    AckBy NVARCHAR(100) NULL,
    AckUtc DATETIME NULL,
    CreatedUtc DATETIME NULL
);

CREATE TABLE dbo.sqlp_wta_Job_History (
    ServerId BIGINT NOT NULL,
    JobName NVARCHAR(256) NOT NULL,
    RunStartUtc DATETIME NOT NULL,
    DurationSec INT NULL,
    RunStatus TINYINT NULL,
    Category NVARCHAR(128) NULL,
    Message NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.WaitType_Param_Cache (
    ServerId BIGINT NULL,
    ParamType NVARCHAR(20) NOT NULL,
    ParamValue NVARCHAR(256) NULL,
    RefreshedDate DATETIME NOT NULL
);

-- The code creates this table and its index itself when missing (QueryAiAdvisorService.EnsureCacheTableAsync); same definition.
CREATE TABLE dbo.sqlp_wta_QueryAiAnalysis (
    AnalysisId BIGINT IDENTITY(1,1) PRIMARY KEY,
    ServerId BIGINT NOT NULL,
    SqlHash BINARY(8) NOT NULL,
    PlanFingerprint NVARCHAR(64) NOT NULL,
    Engine VARCHAR(20) NULL,
    Provider NVARCHAR(60) NULL,
    Model NVARCHAR(120) NULL,
    ImprovementPct INT NULL,
    DurationMs INT NULL,
    TokensUsed INT NULL,
    HadPlan BIT NOT NULL DEFAULT 0,
    ResultJson NVARCHAR(MAX) NOT NULL,
    EvidenceText NVARCHAR(MAX) NULL,
    CreatedUtc DATETIME NOT NULL DEFAULT GETUTCDATE()
);

CREATE INDEX IX_sqlp_wta_QueryAiAnalysis_Lookup ON dbo.sqlp_wta_QueryAiAnalysis (ServerId, SqlHash, PlanFingerprint, CreatedUtc DESC);

-- The code creates this table and its index itself when missing (QueryAiAdvisorService.EnsureSubjectTableAsync); same definition.
CREATE TABLE dbo.sqlp_ai_SubjectAnalysis (
    AnalysisId BIGINT IDENTITY(1,1) PRIMARY KEY,
    SubjectKind VARCHAR(20) NOT NULL,
    ContentHash CHAR(32) NOT NULL,
    JobId UNIQUEIDENTIFIER NULL,
    ServerName NVARCHAR(256) NULL,
    DatabaseName NVARCHAR(256) NULL,
    Provider NVARCHAR(60) NULL,
    Model NVARCHAR(120) NULL,
    ImprovementPct INT NULL,
    DurationMs INT NULL,
    TokensUsed INT NULL,
    HadPlan BIT NOT NULL DEFAULT 0,
    ResultJson NVARCHAR(MAX) NOT NULL,
    EvidenceText NVARCHAR(MAX) NULL,
    CreatedUtc DATETIME NOT NULL DEFAULT GETUTCDATE()
);

CREATE INDEX IX_sqlp_ai_SubjectAnalysis_Lookup ON dbo.sqlp_ai_SubjectAnalysis (SubjectKind, ContentHash, CreatedUtc DESC);

-- ===== Wait and query analysis: PostgreSQL (pgwait) =====
CREATE TABLE dbo.sqlp_pgwait_Minutely_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_pgwait_Hourly_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_pgwait_QueryText (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    QueryText NVARCHAR(MAX) NULL,
    DatabaseName NVARCHAR(256) NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, QueryHash)
);

CREATE TABLE dbo.sqlp_pgwait_QueryStats (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    Calls BIGINT NULL,
    TotalTimeMs FLOAT NULL,
    RowsProcessed BIGINT NULL,
    SharedBlksRead BIGINT NULL,
    SharedBlksHit BIGINT NULL
);

CREATE TABLE dbo.sqlp_pgwait_QueryPlans (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    PlanFormat NVARCHAR(20) NULL,
    PlanText NVARCHAR(MAX) NULL,
    CaptureError NVARCHAR(MAX) NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, QueryHash)
);

-- ===== Wait and query analysis: MySQL (mywait) =====
CREATE TABLE dbo.sqlp_mywait_Minutely_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_mywait_Hourly_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_mywait_QueryText (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    QueryText NVARCHAR(MAX) NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, QueryHash)
);

CREATE TABLE dbo.sqlp_mywait_QueryPlans (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    PlanFormat NVARCHAR(20) NULL,
    PlanText NVARCHAR(MAX) NULL,
    CaptureError NVARCHAR(MAX) NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, QueryHash)
);

-- ===== Wait and query analysis: Oracle (orwait) =====
CREATE TABLE dbo.sqlp_orwait_Minutely_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_orwait_Hourly_Waits (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);

CREATE TABLE dbo.sqlp_orwait_QueryText (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    QueryText NVARCHAR(MAX) NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, QueryHash)
);

CREATE TABLE dbo.sqlp_orwait_QueryStats (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    Executions BIGINT NULL,
    ElapsedMs FLOAT NULL,
    CpuMs FLOAT NULL,
    BufferGets BIGINT NULL,
    DiskReads BIGINT NULL,
    RowsProcessed BIGINT NULL
);

CREATE TABLE dbo.sqlp_orwait_QueryPlans (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    PlanFormat NVARCHAR(20) NULL,
    PlanText NVARCHAR(MAX) NULL,
    CaptureError NVARCHAR(MAX) NULL,
    LastSeenUtc DATETIME NULL,
    PRIMARY KEY (ServerId, QueryHash)
);
