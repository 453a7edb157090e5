-- Repository database SQLPlanner_Compact_DB: SQL Server dashboard and server-health report procedures. '- All Databases', 'ALL', 'ALL_DATABASES' and '' in a database filter mean every database. Query CPU-time ranges (Id, _Range): 1 < 3 s, 2 3-5 s, 3 5-10 s, 4 10-30 s, 5 30-60 s, 6 1-5 min, 7 > 5 min.

-- @RptType: CPU, DEADLOCK_BLOCKED_CNT_GRIDVIEW, FAILED_AGENT_JOB_SUMMARY, OVERALL_QRY_CPU_TIME_RANGE, QRY_CPU_TIME_RANGE_BY_SRVR_DB (@QryId = range id), AUDIT_JOB_LIST_STOP_RESUME; the last 24 hours of the user's servers.
CREATE PROCEDURE dbo.usp_get_top_servers_Overall_dashboard
    @RptType NVARCHAR(50),
    @UserID NVARCHAR(50) = NULL,
    @QryId INT = 1
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @since DATETIME = DATEADD(HOUR, -24, GETDATE());
    CREATE TABLE #jobs (JobID UNIQUEIDENTIFIER, ServerAddress NVARCHAR(300));
    INSERT INTO #jobs (JobID, ServerAddress)
    SELECT a.JobID, a.ServerAddress FROM dbo.AlertMe a
    WHERE ISNULL(a.IsDeleted, 0) = 0
      AND (@UserID IS NULL OR EXISTS (SELECT 1 FROM dbo.Application_User u WHERE u.UserID = @UserID AND u.Is_AdminGroup = 1 AND u.Is_Deleted = 0)
           OR a.JobID IN (SELECT m.JobID FROM dbo.Application_User_Server_Access_Map m WHERE m.UserID = @UserID));

    IF @RptType = N'CPU'
        SELECT j.ServerAddress, DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, c.EventDateTime) / 15) * 15, 0) AS EventDateTime,
               ROUND(AVG(c.SQLCPU_Usage), 2) AS Total_CPU
        FROM dbo.Alert_CPU_Usage c INNER JOIN #jobs j ON j.JobID = c.JobID
        WHERE c.EventDateTime >= @since
        GROUP BY j.ServerAddress, DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, c.EventDateTime) / 15) * 15, 0)
        ORDER BY 2, 1;
    ELSE IF @RptType = N'DEADLOCK_BLOCKED_CNT_GRIDVIEW'
        SELECT CAST(j.JobID AS NVARCHAR(50)) AS Jobid, j.ServerAddress AS ServerName,
               CAST((SELECT COUNT(*) FROM dbo.Alert_Deadlock_Data d WHERE d.JobID = j.JobID AND d.EventDateTime >= @since) AS FLOAT) AS deadlock_count,
               CAST((SELECT COUNT(*) FROM dbo.Alert_Blocking_Data b WHERE b.JobID = j.JobID AND b.EventDateTime >= @since) AS FLOAT) AS Blocked_count,
               N'Last 24 hours' AS Comment
        FROM #jobs j
        WHERE EXISTS (SELECT 1 FROM dbo.Alert_Deadlock_Data d WHERE d.JobID = j.JobID AND d.EventDateTime >= @since)
           OR EXISTS (SELECT 1 FROM dbo.Alert_Blocking_Data b WHERE b.JobID = j.JobID AND b.EventDateTime >= @since)
        ORDER BY 3 DESC, 4 DESC;
    ELSE IF @RptType = N'FAILED_AGENT_JOB_SUMMARY'
        SELECT MAX(h.run_datetime) AS run_date, j.ServerAddress, h.AgentJobName, N'Fail' AS LastRunOutcome,
               CAST(COUNT(*) AS NVARCHAR(20)) AS TotalCount, CAST(SUM(ISNULL(h.run_duration_sec, 0)) AS NVARCHAR(20)) + N' sec' AS TotalDuration,
               CAST(j.JobID AS NVARCHAR(50)) AS JobID, CAST(h.Agent_job_id AS NVARCHAR(50)) AS Agent_job_id
        FROM dbo.Agent_Job_History h INNER JOIN #jobs j ON j.JobID = h.JobID
        WHERE h.run_datetime >= @since AND h.LastRunOutcome = N'Failed' AND ISNULL(h.step_id, 0) = 0
        GROUP BY j.JobID, j.ServerAddress, h.Agent_job_id, h.AgentJobName
        ORDER BY 1 DESC;
    ELSE IF @RptType IN (N'OVERALL_QRY_CPU_TIME_RANGE', N'QRY_CPU_TIME_RANGE_BY_SRVR_DB')
    BEGIN
        CREATE TABLE #q (JobID UNIQUEIDENTIFIER, ServerAddress NVARCHAR(300), _database_name NVARCHAR(256), CPU_Time_Sec FLOAT, Id INT);
        INSERT INTO #q (JobID, ServerAddress, _database_name, CPU_Time_Sec, Id)
        SELECT j.JobID, j.ServerAddress, q._database_name, q.CPU_Time_Sec,
               CASE WHEN q.CPU_Time_Sec < 3 THEN 1 WHEN q.CPU_Time_Sec < 5 THEN 2 WHEN q.CPU_Time_Sec < 10 THEN 3 WHEN q.CPU_Time_Sec < 30 THEN 4
                    WHEN q.CPU_Time_Sec < 60 THEN 5 WHEN q.CPU_Time_Sec < 300 THEN 6 ELSE 7 END
        FROM dbo.Alert_LongRunningQuery_Monitoring_ExEv q INNER JOIN #jobs j ON j.JobID = q.JobID
        WHERE q.QueryCompletedEndDatetime >= @since;

        IF @RptType = N'OVERALL_QRY_CPU_TIME_RANGE'
            SELECT CAST(Id AS NVARCHAR(5)) AS Id,
                   CASE Id WHEN 1 THEN N'Less than 3 seconds' WHEN 2 THEN N'Between 3 to 5 seconds' WHEN 3 THEN N'Between 5 to 10 seconds'
                           WHEN 4 THEN N'Between 10 to 30 seconds' WHEN 5 THEN N'Between 30 to 60 seconds' WHEN 6 THEN N'Between 1 to 5 minutes'
                           ELSE N'More than 5 minutes' END AS _Range,
                   CAST(COUNT(*) AS NVARCHAR(20)) AS No_Of_QrySession, CAST(ROUND(SUM(CPU_Time_Sec), 2) AS NVARCHAR(30)) AS Total_CPU_Time_Sec
            FROM #q GROUP BY Id ORDER BY Id;
        ELSE
            SELECT CAST(JobID AS NVARCHAR(50)) AS JobID, ServerAddress, _database_name,
                   CAST(COUNT(*) AS NVARCHAR(20)) AS No_Of_QrySession, CAST(ROUND(SUM(CPU_Time_Sec), 2) AS NVARCHAR(30)) AS Total_CPU_Time_Sec
            FROM #q WHERE Id = @QryId
            GROUP BY JobID, ServerAddress, _database_name ORDER BY SUM(CPU_Time_Sec) DESC;
        DROP TABLE #q;
    END
    ELSE IF @RptType = N'AUDIT_JOB_LIST_STOP_RESUME'
        SELECT CAST(c.JobID AS NVARCHAR(50)) AS JobID, ISNULL(c.ServerAddress, N'') AS ServerAddress,
               CASE WHEN ISNULL(c.Is_Monitoring, 1) = 1 THEN N'1' ELSE N'0' END AS Is_Monitoring,
               ISNULL((SELECT TOP 1 s.ScheduleName FROM dbo.ScheduleDetailMaster s WHERE s.JobID = c.JobID AND s.IsDeleted = 0), N'') AS ScheduleName
        FROM dbo.AuditMe_Cred c
        INNER JOIN dbo.JobMaster m ON m.JobID = c.JobID AND m.IsDeleted = 0
        ORDER BY c.ServerAddress;
    DROP TABLE #jobs;
END
GO

-- Latest reading of every drive of the user's servers.
CREATE PROCEDURE dbo.usp_all_srvr_disk_space_rpt
    @UserID NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT a.ServerAddress, d.Drive_Name, CAST(ROUND(d.Drive_Size_GB, 2) AS NVARCHAR(30)) AS Drive_Size_GB,
           CAST(ROUND(d.Drive_Size_GB - d.Free_Space_GB, 2) AS NVARCHAR(30)) AS UsedSpace,
           CAST(ROUND(d.Free_Space_GB, 2) AS NVARCHAR(30)) AS Free_Space_GB,
           ROUND((d.Drive_Size_GB - d.Free_Space_GB) * 100.0 / NULLIF(d.Drive_Size_GB, 0), 2) AS Space_Used_Percent
    FROM dbo.Alert_ServerDiskSpace d
    INNER JOIN dbo.AlertMe a ON a.JobID = d.JobID AND ISNULL(a.IsDeleted, 0) = 0
    WHERE d.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM dbo.Alert_ServerDiskSpace x WHERE x.JobID = d.JobID)
      AND (@UserID IS NULL OR EXISTS (SELECT 1 FROM dbo.Application_User u WHERE u.UserID = @UserID AND u.Is_AdminGroup = 1 AND u.Is_Deleted = 0)
           OR d.JobID IN (SELECT m.JobID FROM dbo.Application_User_Server_Access_Map m WHERE m.UserID = @UserID))
    ORDER BY 6 DESC;
END
GO

-- Latest size of every database of every server (or of the databases in the size check).
CREATE PROCEDURE dbo.usp_get_all_db_space_rpt
AS
BEGIN
    SET NOCOUNT ON;
    SELECT a.ServerAddress, s.DB_Names, CAST(s.TotalSize_GB AS NVARCHAR(30)) AS TotalSize_GB, CAST(s.DataSize_GB AS NVARCHAR(30)) AS DataSize_GB,
           CAST(s.max_data_size_GB AS NVARCHAR(30)) AS max_data_size_GB, CAST(s.Log_Size_GB AS NVARCHAR(30)) AS Log_Size_GB,
           CAST(s.max_log_size_GB AS NVARCHAR(30)) AS max_log_size_GB,
           CASE WHEN s.Data_Space_Used_Percent >= 90 OR s.Log_Space_Used_Percent >= 90 THEN N'Space running out' ELSE N'' END AS Comment,
           s.Data_Space_Used_Percent, s.Log_Space_Used_Percent
    FROM dbo.Alert_DBSIZE s
    INNER JOIN dbo.AlertMe a ON a.JobID = s.JobID AND ISNULL(a.IsDeleted, 0) = 0
    WHERE s.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM dbo.Alert_DBSIZE x WHERE x.JobID = s.JobID)
    ORDER BY a.ServerAddress, s.DB_Names;
END
GO

-- Alert jobs with their schedule, last check and connectivity, and the open (not dismissed) alerts of the last 24 hours.
CREATE PROCEDURE dbo.usp_get_srvr_mntr_lst_status_for_dashboard
AS
BEGIN
    SET NOCOUNT ON;
    SELECT a.JobID, a.ServerAddress,
           ISNULL((SELECT TOP 1 s.Frequency FROM dbo.ScheduleDetailMaster s WHERE s.JobID = a.JobID AND s.IsDeleted = 0), N'') AS Frequency,
           (SELECT MAX(c.CreateDateTime) FROM dbo.Alert_SQL_Server_Connectivity c WHERE c.JobID = a.JobID) AS LastCheck,
           ISNULL((SELECT TOP 1 c.ServerConnected FROM dbo.Alert_SQL_Server_Connectivity c WHERE c.JobID = a.JobID ORDER BY c.CreateDateTime DESC), N'') AS ServerConnected,
           CAST((SELECT COUNT(*) FROM dbo.Alert_Session_Data_Found f WHERE f.JobID = a.JobID AND f.Dismiss = 0 AND f.EventDateServer_EndTime >= DATEADD(HOUR, -24, GETDATE())) AS NVARCHAR(20)) AS cnt
    FROM dbo.AlertMe a
    INNER JOIN dbo.JobMaster j ON j.JobID = a.JobID AND j.IsDeleted = 0
    WHERE ISNULL(a.IsDeleted, 0) = 0
    ORDER BY a.ServerAddress;
END
GO

-- Long-running queries (Extended Events) of one job in the range; @QRY_RANGE_ID a range id or 'ALL'.
CREATE PROCEDURE dbo.usp_get_long_running_qry_exEv
    @JobID UNIQUEIDENTIFIER,
    @FromDatetime NVARCHAR(100),
    @EndDatetime NVARCHAR(100),
    @database NVARCHAR(4000) = N'ALL',
    @QRY_RANGE_ID NVARCHAR(100) = N'ALL'
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @from DATETIME = CAST(@FromDatetime AS DATETIME);
    DECLARE @to DATETIME = CAST(@EndDatetime AS DATETIME);
    SELECT _database_name, Qry_event_name, QueryCompletedStartDatetime, QueryCompletedEndDatetime,
           CAST(CPU_Time_Sec AS NVARCHAR(30)) AS CPU_Time_Sec, CAST(duration AS NVARCHAR(30)) AS duration,
           CAST(physical_reads_MB AS NVARCHAR(30)) AS physical_reads_MB, CAST(logical_reads_MB AS NVARCHAR(30)) AS logical_reads_MB,
           CAST(writes_MB AS NVARCHAR(30)) AS writes_MB, CAST(row_count AS NVARCHAR(30)) AS row_count,
           CAST(1 AS NVARCHAR(10)) AS Executed_Count, client_app_name, client_hostname, session_nt_username, username,
           sql_text, _statement, IMPLICIT_CONVERSIONS_Found, INDEX_SCAN_Found, Missing_INDEX_Found, plan_handle
    FROM dbo.Alert_LongRunningQuery_Monitoring_ExEv
    WHERE JobID = @JobID AND QueryCompletedEndDatetime >= @from AND QueryCompletedEndDatetime <= @to
      AND (@database IN (N'', N'ALL', N'ALL_DATABASES', N'- All Databases') OR _database_name = @database)
      AND (@QRY_RANGE_ID = N'ALL' OR CAST(CASE WHEN CPU_Time_Sec < 3 THEN 1 WHEN CPU_Time_Sec < 5 THEN 2 WHEN CPU_Time_Sec < 10 THEN 3
                WHEN CPU_Time_Sec < 30 THEN 4 WHEN CPU_Time_Sec < 60 THEN 5 WHEN CPU_Time_Sec < 300 THEN 6 ELSE 7 END AS NVARCHAR(5)) = @QRY_RANGE_ID)
    ORDER BY CPU_Time_Sec DESC;
END
GO

-- @RptType: EXP_QRY_BY_DB (DB_Names), EXP_QRY_BY_APP (client_app_name), EXP_QRY_OVERALL_CNT_RPT_AT_SRVR_ANALYSIS (per CPU range).
CREATE PROCEDURE dbo.usp_get_long_qry_graph_rpt
    @JobID UNIQUEIDENTIFIER,
    @FromDate DATETIME,
    @ToDate DATETIME,
    @RptType NVARCHAR(100),
    @DBName NVARCHAR(4000) = N'- All Databases'
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #q (DB_Names NVARCHAR(256), client_app_name NVARCHAR(256), Qry_event_name NVARCHAR(100), CPU_Time_Sec FLOAT,
                     INDEX_SCAN_Found BIT, Missing_INDEX_Found BIT, IMPLICIT_CONVERSIONS_Found BIT, Id INT);
    INSERT INTO #q
    SELECT ISNULL(_database_name, N''), ISNULL(client_app_name, N''), ISNULL(Qry_event_name, N''),
           ISNULL(CPU_Time_Sec, 0), INDEX_SCAN_Found, Missing_INDEX_Found, IMPLICIT_CONVERSIONS_Found,
           CASE WHEN CPU_Time_Sec < 3 THEN 1 WHEN CPU_Time_Sec < 5 THEN 2 WHEN CPU_Time_Sec < 10 THEN 3 WHEN CPU_Time_Sec < 30 THEN 4
                WHEN CPU_Time_Sec < 60 THEN 5 WHEN CPU_Time_Sec < 300 THEN 6 ELSE 7 END
    FROM dbo.Alert_LongRunningQuery_Monitoring_ExEv
    WHERE JobID = @JobID AND QueryCompletedEndDatetime >= @FromDate AND QueryCompletedEndDatetime <= @ToDate
      AND (@DBName IN (N'', N'ALL', N'ALL_DATABASES', N'- All Databases') OR _database_name = @DBName);

    IF @RptType = N'EXP_QRY_BY_DB'
        SELECT DB_Names, Qry_event_name, ROUND(SUM(CPU_Time_Sec), 2) AS TotalCPU, CAST(COUNT(*) AS NVARCHAR(20)) + N' query(ies)' AS comment
        FROM #q GROUP BY DB_Names, Qry_event_name ORDER BY SUM(CPU_Time_Sec) DESC;
    ELSE IF @RptType = N'EXP_QRY_BY_APP'
        SELECT client_app_name, Qry_event_name, ROUND(SUM(CPU_Time_Sec), 2) AS TotalCPU, CAST(COUNT(*) AS NVARCHAR(20)) + N' query(ies)' AS comment
        FROM #q GROUP BY client_app_name, Qry_event_name ORDER BY SUM(CPU_Time_Sec) DESC;
    ELSE
        SELECT CAST(Id AS NVARCHAR(5)) AS Id,
               CASE Id WHEN 1 THEN N'Less than 3 seconds' WHEN 2 THEN N'Between 3 to 5 seconds' WHEN 3 THEN N'Between 5 to 10 seconds'
                       WHEN 4 THEN N'Between 10 to 30 seconds' WHEN 5 THEN N'Between 30 to 60 seconds' WHEN 6 THEN N'Between 1 to 5 minutes'
                       ELSE N'More than 5 minutes' END AS _Range,
               ROUND(SUM(CPU_Time_Sec), 2) AS CPU_Time_Sec,
               SUM(CASE WHEN INDEX_SCAN_Found = 1 THEN 1 ELSE 0 END) AS INDEX_SCAN_Found,
               SUM(CASE WHEN Missing_INDEX_Found = 1 THEN 1 ELSE 0 END) AS Missing_INDEX_Found,
               SUM(CASE WHEN IMPLICIT_CONVERSIONS_Found = 1 THEN 1 ELSE 0 END) AS IMPLICIT_CONVERSIONS_Found
        FROM #q GROUP BY Id ORDER BY Id;
    DROP TABLE #q;
END
GO

-- @RptType: DB_WISE_NO (count per database), DEADLOCK_QRY_DETAILS (each deadlock).
CREATE PROCEDURE dbo.usp_get_deadlock_report
    @JobID UNIQUEIDENTIFIER,
    @FromDate DATETIME,
    @ToDate DATETIME,
    @RptType NVARCHAR(50),
    @database NVARCHAR(256) = N'- All Databases'
AS
BEGIN
    SET NOCOUNT ON;
    IF @RptType = N'DB_WISE_NO'
        SELECT DBNAME, COUNT(*) AS cnt, N'Last at ' + CONVERT(NVARCHAR(19), MAX(EventDateTime), 120) AS comment
        FROM dbo.Alert_Deadlock_Data
        WHERE JobID = @JobID AND EventDateTime >= @FromDate AND EventDateTime <= @ToDate
          AND (@database IN (N'', N'ALL', N'ALL_DATABASES', N'- All Databases') OR DBNAME = @database)
        GROUP BY DBNAME ORDER BY COUNT(*) DESC;
    ELSE
        SELECT CONVERT(NVARCHAR(19), EventDateTime, 120) AS datetimes, DBNAME, Victim_Process_ID, Normal_Process_ID,
               ProcessID1_Details, ProcessID2_Details, ObjectName1, ObjectName2
        FROM dbo.Alert_Deadlock_Data
        WHERE JobID = @JobID AND EventDateTime >= @FromDate AND EventDateTime <= @ToDate
          AND (@database IN (N'', N'ALL', N'ALL_DATABASES', N'- All Databases') OR DBNAME = @database)
        ORDER BY EventDateTime DESC;
END
GO

-- @RptType: TOTAL_BLOCK_TIME_DAY_LEVEL, TOTAL_BLOCK_CNT_DB_LEVEL, BLOCKING_QRY_DETAILS.
CREATE PROCEDURE dbo.usp_get_blocking_query_rpt
    @JobID UNIQUEIDENTIFIER,
    @FromDate DATETIME,
    @ToDate DATETIME,
    @RptType NVARCHAR(50),
    @database NVARCHAR(256) = N'- All Databases'
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #b (EventDateTime DATETIME, Blocked_process_currentdb NVARCHAR(256), blocked_process_id_ NVARCHAR(100),
                     Blocked_Process_lastbatchstarted NVARCHAR(50), Blocked_Process_waittime_second FLOAT, Blocking_Process_waittime_second FLOAT,
                     Blocked_Details NVARCHAR(MAX), Blocking_Details NVARCHAR(MAX));
    INSERT INTO #b
    SELECT EventDateTime, Blocked_process_currentdb, blocked_process_id_, Blocked_Process_lastbatchstarted,
           Blocked_Process_waittime_second, Blocking_Process_waittime_second, Blocked_Details, Blocking_Details
    FROM dbo.Alert_Blocking_Data
    WHERE JobID = @JobID AND EventDateTime >= @FromDate AND EventDateTime <= @ToDate
      AND (@database IN (N'', N'ALL', N'ALL_DATABASES', N'- All Databases') OR Blocked_process_currentdb = @database);

    IF @RptType = N'TOTAL_BLOCK_TIME_DAY_LEVEL'
        SELECT CONVERT(NVARCHAR(10), EventDateTime, 120) AS Date_Time, CAST(SUM(Blocked_Process_waittime_second) AS INT) AS Total_Blocked_Process_waittime_second,
               CAST(COUNT(*) AS NVARCHAR(20)) + N' blocked process(es)' AS comment
        FROM #b GROUP BY CONVERT(NVARCHAR(10), EventDateTime, 120) ORDER BY 1;
    ELSE IF @RptType = N'TOTAL_BLOCK_CNT_DB_LEVEL'
        SELECT Blocked_process_currentdb, COUNT(*) AS TotalBlockCount,
               N'Longest wait ' + CAST(MAX(Blocked_Process_waittime_second) AS NVARCHAR(30)) + N' s' AS comment
        FROM #b GROUP BY Blocked_process_currentdb ORDER BY COUNT(*) DESC;
    ELSE
        SELECT CONVERT(NVARCHAR(19), EventDateTime, 120) AS Date_Time, Blocked_process_currentdb, Blocked_Process_lastbatchstarted, blocked_process_id_,
               Blocked_Process_waittime_second, Blocking_Process_waittime_second, Blocked_Details, Blocking_Details
        FROM #b ORDER BY EventDateTime DESC;
    DROP TABLE #b;
END
GO

-- @RptType: OVERALL, READ_WRITE_BY_LOGICALFILE, READ_TREND_BY_DBNAME, DISK_LATENCY_HOURLY_BASIS_DB_WISE, DISK_LATENCY_LATEST_DB_LOGICAL_FILE_WISE.
CREATE PROCEDURE dbo.usp_get_IO_Stats
    @JobID UNIQUEIDENTIFIER,
    @FromDate DATETIME,
    @ToDate DATETIME,
    @RptType NVARCHAR(100),
    @DBName NVARCHAR(256) = N'ALL_DATABASES'
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #io (CreateDateTime DATETIME, DB_Name NVARCHAR(256), Logical_Name NVARCHAR(256), PhysicalFileLoc_Name NVARCHAR(1000),
                      Read_MB FLOAT, Write_MB FLOAT, Read_Latency_ms FLOAT, Write_Latency_ms FLOAT);
    INSERT INTO #io
    SELECT CreateDateTime, DB_Name, Logical_Name, PhysicalFileLoc_Name, Read_MB, Write_MB, Read_Latency_ms, Write_Latency_ms
    FROM dbo.Srvr_IO_Stats
    WHERE JobID = @JobID AND CreateDateTime >= @FromDate AND CreateDateTime <= @ToDate
      AND (@DBName IN (N'', N'ALL', N'ALL_DATABASES', N'- All Databases') OR DB_Name = @DBName);

    IF @RptType = N'OVERALL'
        SELECT DB_Name, ROUND(SUM(Read_MB + Write_MB), 2) AS TotalReadWrite FROM #io GROUP BY DB_Name ORDER BY 2 DESC;
    ELSE IF @RptType = N'READ_WRITE_BY_LOGICALFILE'
        SELECT Logical_Name, ROUND(SUM(Read_MB), 2) AS Read_MB, ROUND(SUM(Write_MB), 2) AS Write_MB FROM #io GROUP BY Logical_Name ORDER BY 1;
    ELSE IF @RptType = N'READ_TREND_BY_DBNAME'
        SELECT CONVERT(NVARCHAR(10), CreateDateTime, 120) AS dates, DB_Name, ROUND(SUM(Read_MB), 2) AS ReadData_MB, ROUND(SUM(Write_MB), 2) AS WriteData_MB
        FROM #io GROUP BY CONVERT(NVARCHAR(10), CreateDateTime, 120), DB_Name ORDER BY 1, 2;
    ELSE IF @RptType = N'DISK_LATENCY_HOURLY_BASIS_DB_WISE'
        SELECT DB_Name, ROUND(AVG(Read_Latency_ms), 2) AS Average_Read_latency, ROUND(AVG(Write_Latency_ms), 2) AS Average_Write_latency,
               ROUND(AVG(Read_Latency_ms + Write_Latency_ms), 2) AS Average_Total_Latency,
               CONVERT(NVARCHAR(13), CreateDateTime, 120) + N':00' AS CreateDateTime
        FROM #io GROUP BY DB_Name, CONVERT(NVARCHAR(13), CreateDateTime, 120) ORDER BY 5, 1;
    ELSE
        SELECT i.DB_Name, i.Logical_Name, i.PhysicalFileLoc_Name, i.Read_Latency_ms AS Average_Read_latency, i.Write_Latency_ms AS Average_Write_latency,
               i.Read_Latency_ms + i.Write_Latency_ms AS Average_Total_Latency, CONVERT(NVARCHAR(19), i.CreateDateTime, 120) AS CreateDateTime
        FROM #io i
        WHERE i.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM #io x)
        ORDER BY 6 DESC;
    DROP TABLE #io;
END
GO

-- @RecordType PERFORMANCE_COUNTER_DETAILS: @RptLevel SQL_COMPILATION (batch requests and compilations per second, one row per pull time) or any other level (the counter @Perf_Cntr_Name as Val for each pull time, a rate counter per second); MEMORY_USAGE_DETAILS with BUFFER_POOL; NUMBEROFCONNECTION_DETAILS with DB or SERVER (connections per database or server per sample).
CREATE PROCEDURE dbo.usp_rpt_srvr_performace_cntr
    @RecordType NVARCHAR(50),
    @Perf_Cntr_Name NVARCHAR(200) = N'',
    @JobID UNIQUEIDENTIFIER,
    @StartDate DATETIME,
    @EndDate DATETIME,
    @RptLevel NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #p (CreateDateTime DATETIME, RecordType NVARCHAR(50), Perf_Cntr_Name NVARCHAR(200), Instance_Name NVARCHAR(256), val FLOAT);
    INSERT INTO #p
    SELECT CreateDateTime, RecordType, Perf_Cntr_Name, Instance_Name, val
    FROM dbo.Srvr_Perf_Counter
    WHERE JobID = @JobID AND CreateDateTime >= @StartDate AND CreateDateTime <= @EndDate;

    IF @RptLevel = N'SQL_COMPILATION'
        SELECT CreateDateTime,
               MAX(CASE WHEN Perf_Cntr_Name = N'Batch Requests/sec' THEN val END) AS BatchRequests,
               MAX(CASE WHEN Perf_Cntr_Name = N'SQL Compilations/sec' THEN val END) AS SQL_Compilations,
               MAX(CASE WHEN Perf_Cntr_Name = N'SQL Re-Compilations/sec' THEN val END) AS SQL_Re_Compilations
        FROM #p GROUP BY CreateDateTime ORDER BY CreateDateTime;
    ELSE IF @RptLevel = N'BUFFER_POOL'
        SELECT CreateDateTime,
               MAX(CASE WHEN Perf_Cntr_Name = N'Buffer Pool Committed' THEN val END) AS Buffer_Pool_Committed,
               MAX(CASE WHEN Perf_Cntr_Name = N'Buffer Pool Visible' THEN val END) AS Buffer_Pool_Visible
        FROM #p WHERE RecordType = N'MEMORY_USAGE_DETAILS' GROUP BY CreateDateTime ORDER BY CreateDateTime;
    ELSE IF @RecordType = N'NUMBEROFCONNECTION_DETAILS'
        SELECT CreateDateTime, CASE WHEN @RptLevel = N'DB' THEN Instance_Name ELSE Perf_Cntr_Name END AS Perf_Cntr_Name, SUM(val) AS val
        FROM #p WHERE RecordType = N'NUMBEROFCONNECTION_DETAILS'
        GROUP BY CreateDateTime, CASE WHEN @RptLevel = N'DB' THEN Instance_Name ELSE Perf_Cntr_Name END
        ORDER BY CreateDateTime;
    ELSE
        SELECT CreateDateTime, AVG(val) AS Val, @Perf_Cntr_Name AS Perf_Cntr_Name
        FROM #p WHERE Perf_Cntr_Name = @Perf_Cntr_Name
        GROUP BY CreateDateTime ORDER BY CreateDateTime;
    DROP TABLE #p;
END
GO

-- Azure SQL Database resource usage of one job; @sinceLastHowManyDay a number of days or 'Custom Date' (then @StDt..@EdDt).
CREATE PROCEDURE dbo.usp_get_azure_sqldb_cpu_resource_usage
    @JobId UNIQUEIDENTIFIER,
    @sinceLastHowManyDay NVARCHAR(50) = N'1',
    @database NVARCHAR(256) = N'',
    @StDt DATETIME = NULL,
    @EdDt DATETIME = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @sinceLastHowManyDay <> N'Custom Date' OR @StDt IS NULL
    BEGIN
        SET @EdDt = GETDATE();
        SET @StDt = DATEADD(DAY, -CASE WHEN ISNUMERIC(@sinceLastHowManyDay) = 1 THEN CAST(@sinceLastHowManyDay AS INT) ELSE 1 END, @EdDt);
    END
    SELECT CONVERT(NVARCHAR(19), EventDateTime, 120) AS EventDateTime, DTU_AVG_Percent, avg_instance_cpu_percent, DTU_Memory_AVG_usage_percent,
           avg_instance_memory_percent, xtp_storage_percent, max_worker_percent, max_session_percent, avg_login_rate_percent,
           avg_log_write_percent, avg_data_io_percent
    FROM dbo.Azure_DB_Resource_Usage
    WHERE JobID = @JobId AND EventDateTime >= @StDt AND EventDateTime <= @EdDt
      AND (@database IN (N'', N'ALL', N'- All Databases') OR database_name = @database)
    ORDER BY EventDateTime;
END
GO

-- @Rpt_Type: ONLY_CNT (one number), ERROR_LOG_CNT (count per database and subtype), ERROR_LOG_DETAIL (each event).
CREATE PROCEDURE dbo.usp_get_AzureSQL_DB_error_log_rpt
    @Rpt_Type NVARCHAR(50),
    @JobID UNIQUEIDENTIFIER,
    @start_time DATETIME,
    @end_time DATETIME,
    @database NVARCHAR(256) = N'',
    @event_subtype_desc NVARCHAR(256) = N''
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #e (start_time DATETIME, database_name NVARCHAR(256), event_subtype_desc NVARCHAR(256), severity INT, event_count INT,
                     description NVARCHAR(MAX), additional_data NVARCHAR(MAX));
    INSERT INTO #e
    SELECT start_time, database_name, event_subtype_desc, severity, event_count, description, additional_data
    FROM dbo.Azure_DB_Error_Log
    WHERE JobID = @JobID AND start_time >= @start_time AND start_time <= @end_time
      AND (@database IN (N'', N'ALL', N'- All Databases') OR database_name = @database)
      AND (@event_subtype_desc IN (N'', N'ALL') OR event_subtype_desc = @event_subtype_desc);

    IF @Rpt_Type = N'ONLY_CNT'
        SELECT ISNULL(SUM(event_count), 0) AS err_cnt FROM #e;
    ELSE IF @Rpt_Type = N'ERROR_LOG_CNT'
        SELECT database_name, event_subtype_desc, ISNULL(SUM(event_count), 0) AS err_cnt FROM #e
        GROUP BY database_name, event_subtype_desc ORDER BY 3 DESC;
    ELSE
        SELECT database_name, event_subtype_desc, CONVERT(NVARCHAR(19), start_time, 120) AS start_time, CAST(severity AS NVARCHAR(20)) AS severity,
               event_count, description, additional_data
        FROM #e ORDER BY #e.start_time DESC;
    DROP TABLE #e;
END
GO

-- SQL Server error-log lines of one job; @SinceLastNday a number of days (from midnight of the first day, as the groups count) or anything else for @StartDate..@ToDate; @Desc the label of a group of lines (their first 50 characters without quotes, then '...').
CREATE PROCEDURE dbo.usp_get_sql_log_err_detail
    @Jobid UNIQUEIDENTIFIER,
    @SinceLastNday NVARCHAR(50) = N'1',
    @StartDate DATETIME = NULL,
    @ToDate DATETIME = NULL,
    @Desc NVARCHAR(4000) = N''
AS
BEGIN
    SET NOCOUNT ON;
    IF ISNUMERIC(@SinceLastNday) = 1 OR @StartDate IS NULL
    BEGIN
        SET @ToDate = GETDATE();
        SET @StartDate = DATEADD(DAY, -CASE WHEN ISNUMERIC(@SinceLastNday) = 1 THEN CAST(@SinceLastNday AS INT) ELSE 1 END, CAST(CAST(@ToDate AS date) AS datetime));
    END
    SELECT a.ServerAddress, CONVERT(NVARCHAR(19), e.LogDate, 120) AS LogDate, e.Descriptions
    FROM dbo.Alert_SQL_Error_Log e
    INNER JOIN dbo.AlertMe a ON a.JobID = e.JobID
    WHERE e.JobID = @Jobid AND e.LogDate >= @StartDate AND e.LogDate <= @ToDate
      AND (@Desc = N'' OR REPLACE(SUBSTRING(e.Descriptions, 1, 50), N'''', N'') + N'...' = @Desc)
    ORDER BY e.LogDate DESC;
END
GO

-- Database sizes of one job; @DB_Names '1=1 and ' for all, else '[db1],[db2]'. @Rpt_Type DB_SIZE_TREND_GRAPH: one row per database and check; GRID_OVERALL_FILTERED_DB_SIZE: latest row per database.
CREATE PROCEDURE dbo.usp_get_db_size_growth_trend_rpt
    @JobID UNIQUEIDENTIFIER,
    @DB_Names NVARCHAR(MAX) = N'1=1 and ',
    @StartDate DATETIME,
    @EndDate DATETIME,
    @Rpt_Type NVARCHAR(50) = N'DB_SIZE_TREND_GRAPH'
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #s (JobID UNIQUEIDENTIFIER, ServerAddress NVARCHAR(300), DB_Names NVARCHAR(256), TotalSize_GB FLOAT, DataSize_GB FLOAT,
                     Log_Size_GB FLOAT, DB_STATE NVARCHAR(60), CreateDateTime DATETIME);
    INSERT INTO #s
    SELECT s.JobID, a.ServerAddress, s.DB_Names, s.TotalSize_GB, s.DataSize_GB, s.Log_Size_GB, s.DB_STATE, s.CreateDateTime
    FROM dbo.Alert_DBSIZE s
    INNER JOIN dbo.AlertMe a ON a.JobID = s.JobID
    WHERE s.JobID = @JobID AND s.CreateDateTime >= @StartDate AND s.CreateDateTime <= @EndDate
      AND (@DB_Names LIKE N'1=1%' OR CHARINDEX(N'[' + s.DB_Names + N']', @DB_Names) > 0);

    IF @Rpt_Type = N'GRID_OVERALL_FILTERED_DB_SIZE'
        SELECT s.ServerAddress, s.DB_Names, s.TotalSize_GB, s.DataSize_GB, s.Log_Size_GB, ISNULL(s.DB_STATE, N'ONLINE') AS DB_STATE,
               CONVERT(NVARCHAR(19), s.CreateDateTime, 120) AS CreateDateTime,
               N'Growth in range: ' + CAST(CAST(s.TotalSize_GB - (SELECT TOP 1 f.TotalSize_GB FROM #s f WHERE f.DB_Names = s.DB_Names ORDER BY f.CreateDateTime)
                    AS DECIMAL(18,2)) AS NVARCHAR(30)) + N' GB' AS Comment
        FROM #s s
        WHERE s.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM #s x WHERE x.DB_Names = s.DB_Names)
        ORDER BY s.TotalSize_GB DESC;
    ELSE
        SELECT CAST(JobID AS NVARCHAR(50)) AS JobID, DB_Names, TotalSize_GB, DataSize_GB, Log_Size_GB, CONVERT(NVARCHAR(19), CreateDateTime, 120) AS CreateDateTime
        FROM #s ORDER BY #s.CreateDateTime, #s.DB_Names;
    DROP TABLE #s;
END
GO

-- Drive sizes of one job per @rptlevel DAY (last reading of each day) or HOUR; @DB_Name is a drive filter ('' or 'ALL' for all).
CREATE PROCEDURE dbo.usp_rpt_get_disk_Growth
    @jobid UNIQUEIDENTIFIER,
    @Startdate DATETIME,
    @EndDate DATETIME,
    @rptlevel NVARCHAR(10) = N'DAY',
    @DB_Name NVARCHAR(256) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT d.Drive_Name, d.Drive_Size_GB, d.Free_Space_GB, d.Space_Free_Percentage, CONVERT(NVARCHAR(19), d.CreateDateTime, 120) AS CreateDateTime
    FROM dbo.Alert_ServerDiskSpace d
    WHERE d.JobID = @jobid AND d.CreateDateTime >= @Startdate AND d.CreateDateTime <= @EndDate
      AND (@DB_Name IN (N'', N'ALL', N'- All Drives') OR d.Drive_Name = @DB_Name)
      AND d.CreateDateTime = (SELECT MAX(x.CreateDateTime) FROM dbo.Alert_ServerDiskSpace x
                              WHERE x.JobID = d.JobID AND x.Drive_Name = d.Drive_Name
                                AND ((@rptlevel = N'DAY' AND CAST(x.CreateDateTime AS DATE) = CAST(d.CreateDateTime AS DATE))
                                  OR (@rptlevel <> N'DAY' AND DATEDIFF(HOUR, 0, x.CreateDateTime) = DATEDIFF(HOUR, 0, d.CreateDateTime))))
    ORDER BY d.CreateDateTime, d.Drive_Name;
END
GO

-- Table space of one job. @rptlevel TBL_SPC_DATEWISE_TREND (a table, or all tables, per check), TBL_SPC_OVERALL (latest per table), DB_SPACE_OVERALL (latest total per database). @DBNAME '' or 'ALL' for all databases; no dates for no bound.
CREATE PROCEDURE dbo.usp_rpt_DB_Space_Analysis
    @JobID UNIQUEIDENTIFIER,
    @DBNAME NVARCHAR(256) = N'',
    @StartDate DATETIME = NULL,
    @EndDate DATETIME = NULL,
    @rptlevel NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #t (DBNAME NVARCHAR(256), tablename NVARCHAR(512), RowCounts BIGINT, reserved_mb FLOAT, data_mb FLOAT,
                     index_size_mb FLOAT, unused_mb FLOAT, AsOnDatetime DATETIME);
    INSERT INTO #t
    SELECT DBNAME, tablename, RowCounts, reserved_mb, data_mb, index_size_mb, unused_mb, AsOnDatetime
    FROM dbo.DB_Table_Space
    WHERE JobID = @JobID AND (@StartDate IS NULL OR AsOnDatetime >= @StartDate) AND (@EndDate IS NULL OR AsOnDatetime <= @EndDate)
      AND (@DBNAME IN (N'', N'ALL', N'- All Databases') OR DBNAME = @DBNAME);

    IF @rptlevel = N'DB_SPACE_OVERALL'
        SELECT t.DBNAME, SUM(t.RowCounts) AS RowCounts, SUM(t.reserved_mb) AS reserved_mb, SUM(t.data_mb) AS data_mb,
               SUM(t.index_size_mb) AS index_size_mb, SUM(t.unused_mb) AS unused_mb, CONVERT(NVARCHAR(19), t.AsOnDatetime, 120) AS AsOnDatetime
        FROM #t t
        WHERE t.AsOnDatetime = (SELECT MAX(x.AsOnDatetime) FROM #t x WHERE x.DBNAME = t.DBNAME)
        GROUP BY t.DBNAME, t.AsOnDatetime ORDER BY SUM(t.reserved_mb) DESC;
    ELSE IF @rptlevel = N'TBL_SPC_OVERALL'
        SELECT t.DBNAME, t.tablename, t.RowCounts, t.reserved_mb, t.data_mb, t.index_size_mb, t.unused_mb, CONVERT(NVARCHAR(19), t.AsOnDatetime, 120) AS AsOnDatetime
        FROM #t t
        WHERE t.AsOnDatetime = (SELECT MAX(x.AsOnDatetime) FROM #t x WHERE x.DBNAME = t.DBNAME)
        ORDER BY t.reserved_mb DESC;
    ELSE
        SELECT DBNAME, tablename, RowCounts, reserved_mb, data_mb, index_size_mb, unused_mb, CONVERT(NVARCHAR(19), AsOnDatetime, 120) AS AsOnDatetime
        FROM #t ORDER BY #t.AsOnDatetime, #t.tablename;
    DROP TABLE #t;
END
GO

-- Latest state of every replica of every monitored server.
CREATE PROCEDURE dbo.usp_get_alwaysOn_Dashboard
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CAST(r.JobID AS NVARCHAR(50)) AS JobID, r.Availability_Group_Name, r.Availability_Replica_Server_Name, r.role_desc,
           r.failover_mode_desc, r.replica_synchronization_health_desc, r.connected_state_desc, r.availability_mode_desc,
           r.Server_Name, CONVERT(NVARCHAR(19), r.PullDateTime, 120) AS PulldateTime
    FROM dbo.AlwaysOn_Replica_Status r
    INNER JOIN dbo.AlertMe a ON a.JobID = r.JobID AND ISNULL(a.IsDeleted, 0) = 0
    WHERE r.PullDateTime = (SELECT MAX(x.PullDateTime) FROM dbo.AlwaysOn_Replica_Status x WHERE x.JobID = r.JobID)
    ORDER BY r.Server_Name, r.Availability_Group_Name, r.Availability_Replica_Server_Name;
END
GO

-- Latest state of the databases of one replica of @JobID.
CREATE PROCEDURE dbo.usp_get_always_on_db_lvl_rpt
    @JobID NVARCHAR(100),
    @replica_server_name NVARCHAR(256),
    @role_desc NVARCHAR(60)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CONVERT(NVARCHAR(19), d.PullDateTime, 120) AS PullDateTime, d.replica_server_name, d.Availability_DBName,
           d.database_synchronization_health_desc, d.database_synchronization_state_desc, d.FailoverReady,
           CAST(d.is_suspended AS NVARCHAR(10)) AS is_suspended, d.suspend_reason_desc, CAST(d.secondary_lag_seconds AS NVARCHAR(30)) AS secondary_lag_seconds,
           CASE WHEN d.is_suspended = 1 THEN N'Resume data movement: ALTER DATABASE ... SET HADR RESUME'
                WHEN d.database_synchronization_health_desc <> N'HEALTHY' THEN N'Check the replica connection and the send and redo queues'
                ELSE N'' END AS Remedy
    FROM dbo.AlwaysOn_DB_Status d
    WHERE CAST(d.JobID AS NVARCHAR(100)) = @JobID AND d.replica_server_name = @replica_server_name AND d.role_desc = @role_desc
      AND d.PullDateTime = (SELECT MAX(x.PullDateTime) FROM dbo.AlwaysOn_DB_Status x WHERE x.JobID = d.JobID)
    ORDER BY d.Availability_DBName;
END
GO

-- HIGHAVAILABILITY_AO_HSTRY_ERR_FILTER: the servers, groups, replicas and roles seen, for the history filters.
CREATE PROCEDURE dbo.usp_alwayson_param_qry
    @RptType NVARCHAR(100) = N'HIGHAVAILABILITY_AO_HSTRY_ERR_FILTER'
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DISTINCT Server_Name, Availability_Group_Name, Availability_Replica_Server_Name AS replica_server_name, role_desc
    FROM dbo.AlwaysOn_Replica_Status
    ORDER BY Server_Name, Availability_Group_Name, replica_server_name, role_desc;
END
GO

-- Unhealthy replica readings. OVERALL_DATE_LEVEL: count per day, server, group, replica and state; DATETIME_HOUR_LEVEL: each reading of @JobID with its databases. '- ALL_...' filters mean all.
CREATE PROCEDURE dbo.usp_get_always_on_historical_errors
    @Rpt_type NVARCHAR(50),
    @ServerName NVARCHAR(256) = N'- ALL_Servers',
    @Availability_Group_Name NVARCHAR(256) = N'- ALL_AvailabilityGroups',
    @Availability_Replica_Server_Name NVARCHAR(256) = N'- ALL_Replica_Servers',
    @role_desc NVARCHAR(60) = N'- ALL_Role',
    @FromDateTime DATETIME,
    @ToDateTime DATETIME,
    @JobID NVARCHAR(100) = N''
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #r (JobID UNIQUEIDENTIFIER, PullDateTime DATETIME, Server_Name NVARCHAR(256), Availability_Group_Name NVARCHAR(256),
                     Availability_Replica_Server_Name NVARCHAR(256), role_desc NVARCHAR(60), failover_mode_desc NVARCHAR(60),
                     availability_mode_desc NVARCHAR(60), replica_synchronization_health_desc NVARCHAR(60), connected_state_desc NVARCHAR(60),
                     operational_state_desc NVARCHAR(60), last_connect_error_description NVARCHAR(1000));
    INSERT INTO #r
    SELECT r.JobID, r.PullDateTime, r.Server_Name, r.Availability_Group_Name, r.Availability_Replica_Server_Name, r.role_desc,
           r.failover_mode_desc, r.availability_mode_desc, r.replica_synchronization_health_desc, r.connected_state_desc,
           r.operational_state_desc, r.last_connect_error_description
    FROM dbo.AlwaysOn_Replica_Status r
    WHERE r.PullDateTime >= @FromDateTime AND r.PullDateTime <= @ToDateTime
      AND (r.replica_synchronization_health_desc <> N'HEALTHY' OR r.connected_state_desc <> N'CONNECTED')
      AND (@ServerName LIKE N'- ALL%' OR r.Server_Name = @ServerName)
      AND (@Availability_Group_Name LIKE N'- ALL%' OR r.Availability_Group_Name = @Availability_Group_Name)
      AND (@Availability_Replica_Server_Name LIKE N'- ALL%' OR r.Availability_Replica_Server_Name = @Availability_Replica_Server_Name)
      AND (@role_desc LIKE N'- ALL%' OR r.role_desc = @role_desc)
      AND (ISNULL(@JobID, N'') = N'' OR CAST(r.JobID AS NVARCHAR(100)) = @JobID);

    IF @Rpt_type = N'OVERALL_DATE_LEVEL'
        SELECT CAST(JobID AS NVARCHAR(50)) AS jobid, CONVERT(NVARCHAR(10), PullDateTime, 120) AS PullDateTime, Availability_Group_Name,
               Availability_Replica_Server_Name, role_desc, replica_synchronization_health_desc, availability_mode_desc, COUNT(*) AS Occurance_Count
        FROM #r
        GROUP BY JobID, CONVERT(NVARCHAR(10), PullDateTime, 120), Availability_Group_Name, Availability_Replica_Server_Name, role_desc,
                 replica_synchronization_health_desc, availability_mode_desc
        ORDER BY 2 DESC, 3, 4;
    ELSE
        SELECT CAST(r.JobID AS NVARCHAR(50)) AS jobid, CONVERT(NVARCHAR(19), r.PullDateTime, 120) AS PullDateTime, r.Availability_Group_Name,
               r.Availability_Replica_Server_Name, r.role_desc, d.Availability_DBName, d.database_synchronization_health_desc,
               d.database_synchronization_state_desc, r.operational_state_desc, r.connected_state_desc, r.replica_synchronization_health_desc,
               CASE WHEN d.is_suspended = 1 THEN N'Yes' WHEN d.is_suspended = 0 THEN N'No' END AS is_suspended, d.secondary_lag_seconds, r.last_connect_error_description, d.FailoverReady,
               r.failover_mode_desc, d.database_state_desc, d.suspend_reason_desc,
               CASE WHEN r.connected_state_desc <> N'CONNECTED' THEN N'Check the endpoint and network between the replicas'
                    WHEN d.is_suspended = 1 THEN N'Resume data movement: ALTER DATABASE ... SET HADR RESUME'
                    ELSE N'Check the send and redo queues of the replica' END AS Remedy,
               1 AS Occurance_Count
        FROM #r r
        LEFT JOIN dbo.AlwaysOn_DB_Status d
            ON d.JobID = r.JobID AND d.PullDateTime = r.PullDateTime AND d.replica_server_name = r.Availability_Replica_Server_Name
        ORDER BY r.PullDateTime DESC;
    DROP TABLE #r;
END
GO
