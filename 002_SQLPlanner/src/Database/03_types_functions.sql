-- Repository database SQLPlanner_Compact_DB: table types passed by the collectors, and the user functions the code calls.
-- Table-type columns are in the order of the DataTable each collector builds (TVPs bind by ordinal).

-- ===== Table types: SQL Server (wta) =====
CREATE TYPE dbo.sqlp_wta_MinutelyWaitType AS TABLE (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    SqlHash BINARY(8) NULL,
    WaitType NVARCHAR(120) NULL,
    DatabaseName NVARCHAR(256) NULL,
    TotalWaitTimeMs BIGINT NULL,
    SampleCount INT NULL
);
GO

CREATE TYPE dbo.sqlp_wta_SqlTextType AS TABLE (
    ServerId BIGINT NOT NULL,
    SqlHash BINARY(8) NOT NULL,
    IsAdHoc BIT NULL,
    SqlText NVARCHAR(MAX) NULL
);
GO

CREATE TYPE dbo.sqlp_wta_QueryStatsType AS TABLE (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    SqlHash BINARY(8) NOT NULL,
    ExecutionCount BIGINT NULL,
    TotalWorkerTimeMs BIGINT NULL,
    TotalElapsedTimeMs BIGINT NULL,
    TotalLogicalReads BIGINT NULL
);
GO

CREATE TYPE dbo.sqlp_wta_QueryPlanType AS TABLE (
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
    Findings NVARCHAR(MAX) NULL
);
GO

CREATE TYPE dbo.sqlp_wta_JobHistoryType AS TABLE (
    ServerId BIGINT NOT NULL,
    JobName NVARCHAR(256) NULL,
    RunStartUtc DATETIME NULL,
    DurationSec INT NULL,
    RunStatus TINYINT NULL,
    Category NVARCHAR(128) NULL,
    Message NVARCHAR(MAX) NULL
);
GO

-- ===== Table types: PostgreSQL (pgwait) =====
CREATE TYPE dbo.sqlp_pgwait_MinutelyType AS TABLE (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);
GO

CREATE TYPE dbo.sqlp_pgwait_QueryTextType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    QueryText NVARCHAR(MAX) NULL,
    DatabaseName NVARCHAR(256) NULL
);
GO

CREATE TYPE dbo.sqlp_pgwait_QueryStatsType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    Calls BIGINT NULL,
    TotalTimeMs FLOAT NULL,
    RowsProcessed BIGINT NULL,
    SharedBlksRead BIGINT NULL,
    SharedBlksHit BIGINT NULL
);
GO

CREATE TYPE dbo.sqlp_pgwait_QueryPlanType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    PlanFormat NVARCHAR(20) NULL,
    PlanText NVARCHAR(MAX) NULL,
    CaptureError NVARCHAR(MAX) NULL
);
GO

-- ===== Table types: MySQL (mywait) =====
CREATE TYPE dbo.sqlp_mywait_MinutelyType AS TABLE (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);
GO

CREATE TYPE dbo.sqlp_mywait_QueryTextType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    QueryText NVARCHAR(MAX) NULL
);
GO

CREATE TYPE dbo.sqlp_mywait_QueryPlanType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    PlanFormat NVARCHAR(20) NULL,
    PlanText NVARCHAR(MAX) NULL,
    CaptureError NVARCHAR(MAX) NULL
);
GO

-- ===== Table types: Oracle (orwait) =====
CREATE TYPE dbo.sqlp_orwait_MinutelyType AS TABLE (
    ServerId BIGINT NOT NULL,
    IntervalUtc DATETIME NOT NULL,
    QueryHash BINARY(8) NULL,
    WaitEventType NVARCHAR(64) NULL,
    WaitEvent NVARCHAR(128) NULL,
    DatabaseName NVARCHAR(256) NULL,
    SampleCount INT NULL
);
GO

CREATE TYPE dbo.sqlp_orwait_QueryTextType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    QueryText NVARCHAR(MAX) NULL
);
GO

CREATE TYPE dbo.sqlp_orwait_QueryStatsType AS TABLE (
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
GO

CREATE TYPE dbo.sqlp_orwait_QueryPlanType AS TABLE (
    ServerId BIGINT NOT NULL,
    QueryHash BINARY(8) NOT NULL,
    PlanFormat NVARCHAR(20) NULL,
    PlanText NVARCHAR(MAX) NULL,
    CaptureError NVARCHAR(MAX) NULL
);
GO

-- ===== Functions =====
-- 'DD_MON_YYYY' gives '13 Dec 2026 17:03:55', 'US' gives '12/13/2026 17:03:55', anything else ISO 'yyyy-mm-dd hh:mi:ss'; NULL stays NULL.
CREATE FUNCTION dbo.fn_format_date_time (@Format NVARCHAR(20), @Value DATETIME)
RETURNS NVARCHAR(30)
AS
BEGIN
    IF @Value IS NULL RETURN NULL;
    IF @Format = N'DD_MON_YYYY' RETURN CONVERT(NVARCHAR(11), @Value, 106) + N' ' + CONVERT(NVARCHAR(8), @Value, 108);
    IF @Format = N'US' RETURN CONVERT(NVARCHAR(10), @Value, 101) + N' ' + CONVERT(NVARCHAR(8), @Value, 108);
    RETURN CONVERT(NVARCHAR(19), @Value, 120);
END
GO

-- The callers append a file name straight after the returned folder, so it ends with a path separator.
CREATE FUNCTION dbo.fn_dir_format_for_backup_restore_path (@Path NVARCHAR(1000))
RETURNS NVARCHAR(1000)
AS
BEGIN
    DECLARE @p NVARCHAR(1000) = LTRIM(RTRIM(ISNULL(@Path, N'')));
    IF @p = N'' RETURN @p;
    IF RIGHT(@p, 1) = N'\' OR RIGHT(@p, 1) = N'/' RETURN @p;
    RETURN @p + N'\';
END
GO

CREATE FUNCTION dbo.fn_split (@List NVARCHAR(MAX), @Delimiter NCHAR(1))
RETURNS TABLE
AS
RETURN
    SELECT LTRIM(RTRIM(value)) AS value
    FROM STRING_SPLIT(@List, @Delimiter)
    WHERE LTRIM(RTRIM(value)) <> N''
GO

-- Administrators reach every job; other users reach the jobs mapped to them.
CREATE FUNCTION dbo.udf_get_users_access_to_server (@UserID UNIQUEIDENTIFIER)
RETURNS TABLE
AS
RETURN
    SELECT J.JobID AS jobid
    FROM dbo.JobMaster J
    WHERE J.IsDeleted = 0
      AND EXISTS (SELECT 1 FROM dbo.Application_User U
                  WHERE U.UserID = CAST(@UserID AS NVARCHAR(50)) AND U.Is_AdminGroup = 1 AND U.Is_Deleted = 0)
    UNION
    SELECT M.JobID AS jobid
    FROM dbo.Application_User_Server_Access_Map M
    WHERE M.UserID = CAST(@UserID AS NVARCHAR(50))
GO

-- Windows alert detections per server, category, severity and minute since @FromDate; '' in a filter means all.
CREATE FUNCTION dbo.udf_win_server_alert_list_summary (@FromDate DATETIME, @Severity NVARCHAR(100), @ServerContains NVARCHAR(100))
RETURNS TABLE
AS
RETURN
    SELECT ISNULL(S.Name, A.ServerGuid) AS ServerName, A.ThresholdCategoryName,
           DATEADD(MINUTE, DATEDIFF(MINUTE, 0, A.EventDateServer_EndTime), 0) AS EventMinute,
           A.Warning_Or_Critical, COUNT(*) AS Alert_Count
    FROM dbo.Alert_Session_Data_Found_Warning_Critical A
    LEFT JOIN dbo.MonitoredServers S ON S.ServerGuid = A.ServerGuid
    WHERE A.EventDateServer_EndTime >= @FromDate
      AND (@Severity = N'' OR A.Warning_Or_Critical = @Severity)
      AND (@ServerContains = N'' OR ISNULL(S.Name, A.ServerGuid) LIKE N'%' + @ServerContains + N'%')
    GROUP BY ISNULL(S.Name, A.ServerGuid), A.ThresholdCategoryName,
             DATEADD(MINUTE, DATEDIFF(MINUTE, 0, A.EventDateServer_EndTime), 0), A.Warning_Or_Critical
GO

-- The detections behind one summary row; '' in a filter means all.
CREATE FUNCTION dbo.udf_win_server_alert_list_details (@ServerName NVARCHAR(100), @Category NVARCHAR(100), @Severity NVARCHAR(100), @FromDate DATETIME)
RETURNS TABLE
AS
RETURN
    SELECT ISNULL(S.Name, A.ServerGuid) AS ServerName, A.ThresholdCategoryName, A.EventDateServer_EndTime,
           A.Warning_Or_Critical, A.AVG_Value AS CurrentUsageValue
    FROM dbo.Alert_Session_Data_Found_Warning_Critical A
    LEFT JOIN dbo.MonitoredServers S ON S.ServerGuid = A.ServerGuid
    WHERE A.EventDateServer_EndTime >= @FromDate
      AND (@ServerName = N'' OR ISNULL(S.Name, A.ServerGuid) = @ServerName)
      AND (@Category = N'' OR A.ThresholdCategoryName = @Category)
      AND (@Severity = N'' OR A.Warning_Or_Critical = @Severity)
GO
