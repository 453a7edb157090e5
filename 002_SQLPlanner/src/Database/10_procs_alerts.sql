-- Repository database SQLPlanner_Compact_DB: SQL Server alert procedures (checks, alert lists, ITSM tickets). Alert categories are AlertMe_Threshold_Definition.CategoryName (CPU, RAM, DISKDRIVE, CONNECTIVITY, SQLLOGERROR, DEADLOCK_BLOCKING, ...); a raised alert is a row of Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, From/End time).

-- Compares the latest readings of every monitored job with its thresholds; an alert still open (ended within the last hour, not dismissed) is extended, otherwise a new one is raised. Returns a message.
CREATE PROCEDURE dbo.USP_ORCHESTRATE_SERVER_ALERTING_CHECKS
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETDATE();
    CREATE TABLE #hit (JobID UNIQUEIDENTIFIER, Category NVARCHAR(100), Value NVARCHAR(100), FromTime DATETIME);

    INSERT INTO #hit (JobID, Category, Value, FromTime)
    SELECT t.JobID, N'CPU', CAST(CAST(MAX(c.SQLCPU_Usage) AS DECIMAL(9,2)) AS NVARCHAR(100)), MIN(c.EventDateTime)
    FROM dbo.AlertMe_Threshold_Definition t
    INNER JOIN dbo.Alert_CPU_Usage c ON c.JobID = t.JobID
    WHERE t.CategoryName = N'CPU' AND t.ThresholdRequired = 1 AND ISNUMERIC(t.Parameter1) = 1
      AND c.EventDateTime >= DATEADD(MINUTE, -CASE WHEN ISNUMERIC(t.Parameter2) = 1 THEN CAST(CAST(t.Parameter2 AS FLOAT) AS INT) ELSE 15 END, @now)
    GROUP BY t.JobID
    HAVING MIN(c.SQLCPU_Usage) >= MAX(CAST(t.Parameter1 AS FLOAT));

    INSERT INTO #hit (JobID, Category, Value, FromTime)
    SELECT t.JobID, N'RAM', CAST(CAST(MAX(r.Total_Memory_Used_GB * 100.0 / NULLIF(r.Total_Physical_Memory_GB, 0)) AS DECIMAL(9,2)) AS NVARCHAR(100)), MIN(r.CreateDateTime)
    FROM dbo.AlertMe_Threshold_Definition t
    INNER JOIN dbo.Alert_RAM_Usage r ON r.JobID = t.JobID
    WHERE t.CategoryName = N'RAM' AND t.ThresholdRequired = 1 AND ISNUMERIC(t.Parameter1) = 1
      AND r.CreateDateTime >= DATEADD(MINUTE, -15, @now)
    GROUP BY t.JobID
    HAVING MIN(r.Total_Memory_Used_GB * 100.0 / NULLIF(r.Total_Physical_Memory_GB, 0)) >= MAX(CAST(t.Parameter1 AS FLOAT));

    INSERT INTO #hit (JobID, Category, Value, FromTime)
    SELECT t.JobID, N'DISKDRIVE', d.Drive_Name + N' ' + CAST(CAST(100 - d.Space_Free_Percentage AS DECIMAL(9,2)) AS NVARCHAR(20)) + N' % used', d.CreateDateTime
    FROM dbo.AlertMe_Threshold_Definition t
    INNER JOIN dbo.Alert_ServerDiskSpace d ON d.JobID = t.JobID
    WHERE t.CategoryName = N'DISKDRIVE' AND t.ThresholdRequired = 1 AND ISNUMERIC(t.Parameter1) = 1
      AND d.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM dbo.Alert_ServerDiskSpace x WHERE x.JobID = d.JobID)
      AND d.CreateDateTime >= DATEADD(HOUR, -1, @now)
      AND d.Space_Free_Percentage < CAST(t.Parameter1 AS FLOAT);

    INSERT INTO #hit (JobID, Category, Value, FromTime)
    SELECT t.JobID, N'CONNECTIVITY', ISNULL(c.Descriptions, N'Not connected'), c.CreateDateTime
    FROM dbo.AlertMe_Threshold_Definition t
    INNER JOIN dbo.Alert_SQL_Server_Connectivity c ON c.JobID = t.JobID
    WHERE t.CategoryName = N'CONNECTIVITY' AND t.ThresholdRequired = 1
      AND c.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM dbo.Alert_SQL_Server_Connectivity x WHERE x.JobID = c.JobID)
      AND c.CreateDateTime >= DATEADD(HOUR, -1, @now)
      AND c.ServerConnected IN (N'0', N'NO', N'N', N'False');

    INSERT INTO #hit (JobID, Category, Value, FromTime)
    SELECT t.JobID, N'SQLLOGERROR', CAST(COUNT(*) AS NVARCHAR(20)) + N' error(s)', MIN(e.LogDate)
    FROM dbo.AlertMe_Threshold_Definition t
    INNER JOIN dbo.Alert_SQL_Error_Log e ON e.JobID = t.JobID
    WHERE t.CategoryName = N'SQLLOGERROR' AND t.ThresholdRequired = 1
      AND e.LogDate >= DATEADD(MINUTE, -CASE WHEN ISNUMERIC(t.Parameter1) = 1 THEN CAST(CAST(t.Parameter1 AS FLOAT) AS INT) ELSE 15 END, @now)
    GROUP BY t.JobID;

    DELETE FROM #hit
    WHERE NOT EXISTS (SELECT 1 FROM dbo.AlertMe a WHERE a.JobID = #hit.JobID AND ISNULL(a.IsDeleted, 0) = 0 AND ISNULL(a.Is_Monitoring, 1) = 1);

    UPDATE dbo.Alert_Session_Data_Found
    SET EventDateServer_EndTime = @now,
        CurrentUsageValue = (SELECT MAX(h.Value) FROM #hit h WHERE h.JobID = Alert_Session_Data_Found.JobID AND h.Category = Alert_Session_Data_Found.ThresholdCategoryName)
    WHERE Dismiss = 0 AND EventDateServer_EndTime >= DATEADD(HOUR, -1, @now)
      AND EXISTS (SELECT 1 FROM #hit h WHERE h.JobID = Alert_Session_Data_Found.JobID AND h.Category = Alert_Session_Data_Found.ThresholdCategoryName);

    INSERT INTO dbo.Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime, Dismiss)
    SELECT h.JobID, h.Category, MAX(h.Value), MIN(h.FromTime), @now, 0
    FROM #hit h
    WHERE NOT EXISTS (SELECT 1 FROM dbo.Alert_Session_Data_Found a
                      WHERE a.JobID = h.JobID AND a.ThresholdCategoryName = h.Category AND a.Dismiss = 0
                        AND a.EventDateServer_EndTime >= DATEADD(HOUR, -1, @now))
    GROUP BY h.JobID, h.Category;

    SELECT N'Alert checks done: ' + CAST((SELECT COUNT(*) FROM #hit) AS NVARCHAR(20)) + N' threshold(s) crossed' AS Message;
    DROP TABLE #hit;
END
GO

-- Alert occurrences of one job (or every job for 'ALL'/'BLANK'/'') and category in the range.
CREATE PROCEDURE dbo.usp_alert_details_specific_report
    @JobID NVARCHAR(100) = N'ALL',
    @FromDate DATETIME = NULL,
    @ToDate DATETIME = NULL,
    @Alert_CategoryName NVARCHAR(100) = N''
AS
BEGIN
    SET NOCOUNT ON;
    IF @FromDate IS NULL SET @FromDate = DATEADD(DAY, -7, GETDATE());
    IF @ToDate IS NULL SET @ToDate = GETDATE();
    SELECT CAST(f.JobID AS NVARCHAR(100)) AS JobID, a.ServerAddress, CONVERT(NVARCHAR(19), f.EventDateServer_FromTime, 120) AS From_Time,
           CONVERT(NVARCHAR(19), f.EventDateServer_EndTime, 120) AS To_Time,
           f.ThresholdCategoryName + N': ' + ISNULL(f.CurrentUsageValue, N'') AS _Descriptions
    FROM dbo.Alert_Session_Data_Found f
    INNER JOIN dbo.AlertMe a ON a.JobID = f.JobID
    WHERE (@JobID IN (N'', N'ALL', N'BLANK') OR CAST(f.JobID AS NVARCHAR(100)) = @JobID)
      AND (@Alert_CategoryName IN (N'', N'ALL') OR f.ThresholdCategoryName = @Alert_CategoryName)
      AND f.EventDateServer_EndTime >= @FromDate AND f.EventDateServer_FromTime <= @ToDate
    ORDER BY f.EventDateServer_FromTime DESC;
END
GO

-- Servers the user may see that raised the category in the range.
CREATE PROCEDURE dbo.usp_alert_details_specific_report_serverList
    @JobID NVARCHAR(100) = N'ALL',
    @FromDate DATETIME = NULL,
    @ToDate DATETIME = NULL,
    @Alert_CategoryName NVARCHAR(100) = N'',
    @UserID NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @FromDate IS NULL SET @FromDate = DATEADD(DAY, -7, GETDATE());
    IF @ToDate IS NULL SET @ToDate = GETDATE();
    SELECT DISTINCT a.ServerAddress, CAST(a.JobID AS NVARCHAR(100)) AS JobID
    FROM dbo.Alert_Session_Data_Found f
    INNER JOIN dbo.AlertMe a ON a.JobID = f.JobID
    WHERE (@JobID IN (N'', N'ALL', N'BLANK') OR CAST(f.JobID AS NVARCHAR(100)) = @JobID)
      AND (@Alert_CategoryName IN (N'', N'ALL') OR f.ThresholdCategoryName = @Alert_CategoryName)
      AND f.EventDateServer_EndTime >= @FromDate AND f.EventDateServer_FromTime <= @ToDate
      AND (@UserID IS NULL OR EXISTS (SELECT 1 FROM dbo.Application_User u WHERE u.UserID = @UserID AND u.Is_AdminGroup = 1 AND u.Is_Deleted = 0)
           OR a.JobID IN (SELECT m.JobID FROM dbo.Application_User_Server_Access_Map m WHERE m.UserID = @UserID))
    ORDER BY a.ServerAddress;
END
GO

-- TOTAL_ALERT_COUNT: alerts per category in the range for the user's servers (or one job), with cause and remedy.
CREATE PROCEDURE dbo.usp_analyseAlert_Notifications_details
    @FromDate DATETIME,
    @ToDate DATETIME,
    @RptType NVARCHAR(50) = N'TOTAL_ALERT_COUNT',
    @UserID NVARCHAR(50) = NULL,
    @JobID UNIQUEIDENTIFIER = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT f.ThresholdCategoryName,
           CAST(COUNT(*) AS NVARCHAR(20)) + N' alert(s) on ' + CAST(COUNT(DISTINCT f.JobID) AS NVARCHAR(20)) + N' server(s), last at '
               + CONVERT(NVARCHAR(19), MAX(f.EventDateServer_EndTime), 120) AS comment,
           ISNULL(MAX(m.Remedy), N'') AS Remedy, ISNULL(MAX(m.Root_Cause), N'') AS Root_Cause
    FROM dbo.Alert_Session_Data_Found f
    LEFT JOIN dbo.Alert_Category_Master m ON m.CategoryName = f.ThresholdCategoryName
    WHERE f.EventDateServer_EndTime >= @FromDate AND f.EventDateServer_FromTime <= @ToDate
      AND (@JobID IS NULL OR f.JobID = @JobID)
      AND (@UserID IS NULL OR EXISTS (SELECT 1 FROM dbo.Application_User u WHERE u.UserID = @UserID AND u.Is_AdminGroup = 1 AND u.Is_Deleted = 0)
           OR f.JobID IN (SELECT m.JobID FROM dbo.Application_User_Server_Access_Map m WHERE m.UserID = @UserID))
    GROUP BY f.ThresholdCategoryName
    ORDER BY COUNT(*) DESC;
END
GO

-- Occurrences per category of one job (NULL: every job) in the range, with a severity and its colour.
CREATE PROCEDURE dbo.usp_SQL_Server_Dashboard_Cart_Report
    @JobID VARCHAR(50),
    @FromDate DATETIME,
    @ToDate DATETIME,
    @UserID NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT f.ThresholdCategoryName, COUNT(*) AS Times,
           CASE WHEN f.ThresholdCategoryName IN (N'CONNECTIVITY', N'DEADLOCK', N'BLOCKING', N'SQL_SERVER_FAILOVER', N'OFFLINE_DB') THEN N'Critical' ELSE N'Warning' END AS Severity,
           CASE WHEN f.ThresholdCategoryName IN (N'CONNECTIVITY', N'DEADLOCK', N'BLOCKING', N'SQL_SERVER_FAILOVER', N'OFFLINE_DB') THEN N'#dc3545' ELSE N'#ffc107' END AS Color,
           N'Last at ' + CONVERT(NVARCHAR(19), MAX(f.EventDateServer_EndTime), 120) + N': ' + ISNULL(MAX(f.CurrentUsageValue), N'') AS comment
    FROM dbo.Alert_Session_Data_Found f
    WHERE (@JobID IS NULL OR CAST(f.JobID AS NVARCHAR(50)) = @JobID)
      AND f.EventDateServer_EndTime >= @FromDate AND f.EventDateServer_FromTime <= @ToDate
    GROUP BY f.ThresholdCategoryName
    ORDER BY COUNT(*) DESC;
END
GO

-- Queues a ticket for each open SQL Server or Windows alert whose category requires one and has no ticket of the last 24 hours; ItsmService then raises it in the ITSM tool.
CREATE PROCEDURE dbo.usp_detect_frm_all_server_create_ITSM_New_tkt
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETDATE();
    INSERT INTO dbo.ITSM_Ticket_Created_History (ServerName, ServerType_SQL_Win, Alert_Category_Name, Email_Msg, Last_Tkt_Create_DateTime, Ticket_Status)
    SELECT a.ServerAddress, N'SQL', f.ThresholdCategoryName,
           N'Alert ' + f.ThresholdCategoryName + N' on ' + a.ServerAddress + N' since ' + CONVERT(NVARCHAR(19), MIN(f.EventDateServer_FromTime), 120)
               + N': ' + ISNULL(MAX(f.CurrentUsageValue), N''),
           @now, N'NEW'
    FROM dbo.Alert_Session_Data_Found f
    INNER JOIN dbo.AlertMe a ON a.JobID = f.JobID
    INNER JOIN dbo.ITSM_AlertList_Tkt_Creation_Required r ON r.Alert_Category_Name = f.ThresholdCategoryName AND r.Is_Required = 1
                                                          AND ISNULL(r.Source_SQL_Win, N'SQL') = N'SQL'
    WHERE f.Dismiss = 0 AND f.EventDateServer_EndTime >= DATEADD(HOUR, -1, @now)
      AND NOT EXISTS (SELECT 1 FROM dbo.ITSM_Ticket_Created_History h
                      WHERE h.ServerName = a.ServerAddress AND h.Alert_Category_Name = f.ThresholdCategoryName
                        AND h.Last_Tkt_Create_DateTime >= DATEADD(HOUR, -24, @now))
    GROUP BY a.ServerAddress, f.ThresholdCategoryName;

    INSERT INTO dbo.ITSM_Ticket_Created_History (ServerName, ServerType_SQL_Win, Alert_Category_Name, Email_Msg, Last_Tkt_Create_DateTime, Ticket_Status)
    SELECT ISNULL(s.Name, w.ServerGuid), N'WIN', w.ThresholdCategoryName,
           N'Alert ' + w.ThresholdCategoryName + N' (' + MAX(w.Warning_Or_Critical) + N') on ' + ISNULL(s.Name, w.ServerGuid) + N', max ' + ISNULL(MAX(w.Max_Value), N''),
           @now, N'NEW'
    FROM dbo.Alert_Session_Data_Found_Warning_Critical w
    LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = w.ServerGuid
    INNER JOIN dbo.ITSM_AlertList_Tkt_Creation_Required r ON r.Alert_Category_Name = w.ThresholdCategoryName AND r.Is_Required = 1
                                                          AND r.Source_SQL_Win = N'WIN'
    WHERE w.Dismiss = 0 AND w.EventDateServer_EndTime >= DATEADD(HOUR, -1, @now)
      AND NOT EXISTS (SELECT 1 FROM dbo.ITSM_Ticket_Created_History h
                      WHERE h.ServerName = ISNULL(s.Name, w.ServerGuid) AND h.Alert_Category_Name = w.ThresholdCategoryName
                        AND h.Last_Tkt_Create_DateTime >= DATEADD(HOUR, -24, @now))
    GROUP BY ISNULL(s.Name, w.ServerGuid), w.ThresholdCategoryName;
END
GO

-- @WhatData IS_AZURE_SQLMDB_MONITORING_EXISTS (@JobID holds a server address): YES or NO. @WhatData ONPREM_OR_AZURE_MONITORED_DBLIST: the job's databases (its Azure list, else those seen by the size check).
CREATE PROCEDURE dbo.usp_get_value_for_application
    @JobID NVARCHAR(300),
    @WhatData NVARCHAR(100),
    @Parameter NVARCHAR(MAX) = N''
AS
BEGIN
    SET NOCOUNT ON;
    IF @WhatData = N'IS_AZURE_SQLMDB_MONITORING_EXISTS'
    BEGIN
        SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.AlertMe
                                 WHERE ServerAddress = @JobID AND SQL_Hosted_OSType = N'SQL Database (ManagedDB)' AND ISNULL(IsDeleted, 0) = 0)
                    THEN N'YES' ELSE N'NO' END AS Result;
        RETURN;
    END

    IF @WhatData = N'ONPREM_OR_AZURE_MONITORED_DBLIST'
    BEGIN
        DECLARE @list NVARCHAR(MAX);
        SELECT @list = AzureManagedSQLDB_Name FROM dbo.AlertMe WHERE CAST(JobID AS NVARCHAR(100)) = @JobID;
        CREATE TABLE #db (DBName NVARCHAR(256));
        IF ISNULL(@list, N'') <> N''
        BEGIN
            SET @list = @list + N',';
            WHILE @list <> N''
            BEGIN
                IF LTRIM(RTRIM(LEFT(@list, CHARINDEX(N',', @list) - 1))) <> N''
                    INSERT INTO #db (DBName) VALUES (LTRIM(RTRIM(LEFT(@list, CHARINDEX(N',', @list) - 1))));
                SET @list = SUBSTRING(@list, CHARINDEX(N',', @list) + 1, LEN(@list));
            END
        END
        ELSE
            INSERT INTO #db (DBName)
            SELECT DISTINCT DB_Names FROM dbo.Alert_DBSIZE WHERE CAST(JobID AS NVARCHAR(100)) = @JobID AND DB_Names IS NOT NULL;
        SELECT DISTINCT DBName FROM #db ORDER BY DBName;
        DROP TABLE #db;
    END
END
GO
