-- Repository database SQLPlanner_Compact_DB: Windows server monitoring, SQL Agent job and backup history procedures. Alert categories (Alert_Session_Data_Found_Warning_Critical.ThresholdCategoryName, Server_Alert_Threshold_Settings.CategoryType): CPU, MEMORY, DISK_STORAGE, SERVER_DOWN, ServiceName, IIS_Service.

-- One card per monitored server: the worst open alert of the last 24 hours per category, and the trend of the last hour against the hour before.
CREATE PROCEDURE dbo.usp_win_server_dashboard_Card_Report
    @ServerName NVARCHAR(256) = N''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETDATE();
    DECLARE @since DATETIME = DATEADD(HOUR, -24, @now);

    CREATE TABLE #alerts (ServerGuid NVARCHAR(100), Category NVARCHAR(100), Level INT);
    INSERT INTO #alerts (ServerGuid, Category, Level)
    SELECT ServerGuid, ThresholdCategoryName, MAX(CASE WHEN Warning_Or_Critical = N'Critical' THEN 2 ELSE 1 END)
    FROM dbo.Alert_Session_Data_Found_Warning_Critical
    WHERE Dismiss = 0 AND EventDateServer_EndTime >= @since
    GROUP BY ServerGuid, ThresholdCategoryName;

    CREATE TABLE #perf (ServerGuid NVARCHAR(100), CpuNow FLOAT, CpuBefore FLOAT, MemNow FLOAT, MemBefore FLOAT);
    INSERT INTO #perf (ServerGuid, CpuNow, CpuBefore, MemNow, MemBefore)
    SELECT ServerGuid,
           AVG(CASE WHEN Timestamp >= DATEADD(HOUR, -1, @now) THEN CPUUsage END),
           AVG(CASE WHEN Timestamp < DATEADD(HOUR, -1, @now) THEN CPUUsage END),
           AVG(CASE WHEN Timestamp >= DATEADD(HOUR, -1, @now) THEN MemoryUsagePercent END),
           AVG(CASE WHEN Timestamp < DATEADD(HOUR, -1, @now) THEN MemoryUsagePercent END)
    FROM dbo.Srvr_CPU_Memory_Usage
    WHERE Timestamp >= DATEADD(HOUR, -2, @now)
    GROUP BY ServerGuid;

    CREATE TABLE #card (ServerGuid NVARCHAR(100), ServerName NVARCHAR(256), Level INT, CpuLevel INT, MemLevel INT, DiskLevel INT, SvcLevel INT,
                        IisLevel INT, DownLevel INT, CpuNow FLOAT, CpuBefore FLOAT, MemNow FLOAT, MemBefore FLOAT, MinFreePct FLOAT, IsOnline BIT);
    INSERT INTO #card
    SELECT s.ServerGuid, ISNULL(s.Name, s.DNSHostName),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid), 0),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid AND a.Category = N'CPU'), 0),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid AND a.Category = N'MEMORY'), 0),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid AND a.Category = N'DISK_STORAGE'), 0),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid AND a.Category = N'ServiceName'), 0),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid AND a.Category = N'IIS_Service'), 0),
           ISNULL((SELECT MAX(a.Level) FROM #alerts a WHERE a.ServerGuid = s.ServerGuid AND a.Category = N'SERVER_DOWN'), 0),
           p.CpuNow, p.CpuBefore, p.MemNow, p.MemBefore,
           (SELECT MIN(d.FreeSpaceGB * 100.0 / NULLIF(d.FullSizeGB, 0)) FROM dbo.vw_win_all_server_storage_info d WHERE d.ServerGuid = s.ServerGuid),
           (SELECT TOP 1 r.IsOnline FROM dbo.ServerMonitoringResults r WHERE r.ServerGuid = s.ServerGuid ORDER BY r.Timestamp DESC)
    FROM dbo.MonitoredServers s
    LEFT JOIN #perf p ON p.ServerGuid = s.ServerGuid
    WHERE ISNULL(s.IsEnabled, 1) = 1
      AND (@ServerName = N'' OR s.Name LIKE N'%' + @ServerName + N'%' OR s.DNSHostName LIKE N'%' + @ServerName + N'%');

    SELECT ServerGuid, ServerName,
           CASE Level WHEN 2 THEN N'Critical' WHEN 1 THEN N'Warning' ELSE N'Healthy' END AS Severity,
           CASE Level WHEN 2 THEN N'red' WHEN 1 THEN N'orange' ELSE N'green' END AS Color,
           3 - Level AS OrderPriority,
           ISNULL(CAST(CAST(CpuNow AS DECIMAL(9,1)) AS NVARCHAR(20)) + N' %', N'n/a') AS CPU_Status,
           CAST(CASE WHEN CpuLevel > 0 THEN 1 ELSE 0 END AS BIT) AS CPU_IsAlert,
           CASE WHEN CpuNow IS NULL OR CpuBefore IS NULL THEN N'STABLE' WHEN CpuNow > CpuBefore + 5 THEN N'UP' WHEN CpuNow < CpuBefore - 5 THEN N'DOWN' ELSE N'STABLE' END AS CPU_Trend,
           ISNULL(CAST(CAST(MemNow AS DECIMAL(9,1)) AS NVARCHAR(20)) + N' %', N'n/a') AS Memory_Status,
           CAST(CASE WHEN MemLevel > 0 THEN 1 ELSE 0 END AS BIT) AS Memory_IsAlert,
           CASE WHEN MemNow IS NULL OR MemBefore IS NULL THEN N'STABLE' WHEN MemNow > MemBefore + 5 THEN N'UP' WHEN MemNow < MemBefore - 5 THEN N'DOWN' ELSE N'STABLE' END AS Memory_Trend,
           ISNULL(CAST(CAST(MinFreePct AS DECIMAL(9,1)) AS NVARCHAR(20)) + N' % free', N'n/a') AS Storage_Status,
           CAST(CASE WHEN DiskLevel > 0 THEN 1 ELSE 0 END AS BIT) AS Storage_IsAlert,
           N'STABLE' AS Storage_Trend,
           CASE WHEN SvcLevel > 0 THEN N'Service down' ELSE N'Running' END AS Service_Status,
           CAST(CASE WHEN SvcLevel > 0 THEN 1 ELSE 0 END AS BIT) AS Service_IsAlert,
           N'STABLE' AS Service_Trend,
           CASE WHEN IisLevel > 0 THEN N'Offline' ELSE N'Online' END AS IIS_Service_Offline_Status,
           CAST(CASE WHEN IisLevel > 0 THEN 1 ELSE 0 END AS BIT) AS IIS_Service_Offline_IsAlert,
           N'STABLE' AS IIS_Service_Offline_Trend,
           CASE WHEN IsOnline = 0 OR DownLevel > 0 THEN N'Offline' WHEN IsOnline IS NULL THEN N'Unknown' ELSE N'Online' END AS ServerOffline_Status,
           CAST(CASE WHEN IsOnline = 0 OR DownLevel > 0 THEN 1 ELSE 0 END AS BIT) AS ServerOffline_IsAlert,
           N'STABLE' AS ServerOffline_Trend
    FROM #card
    ORDER BY 3 - Level, ServerName;

    DROP TABLE #card;
    DROP TABLE #perf;
    DROP TABLE #alerts;
END
GO

-- @ReportType: TOP3ServerWithHighCPU_Mem_Last24Hour, NETWORK_IO_GRAPH, DISK_IO_GRAPH, STORAGE_SHORTAGE, IIS_SERVICE_DOWN, SERVICE_NAME_DOWN. @param1 is a server GUID, 'ALL', or 'Default_top3' (the three busiest servers by CPU in the range).
CREATE PROCEDURE dbo.usp_win_server_dashboard_report
    @ReportType NVARCHAR(100),
    @param1 NVARCHAR(100) = N'ALL',
    @fromdate DATETIME,
    @todate DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #srv (ServerGuid NVARCHAR(100));
    IF @param1 = N'Default_top3'
        INSERT INTO #srv (ServerGuid)
        SELECT TOP 3 ServerGuid FROM dbo.Srvr_CPU_Memory_Usage
        WHERE Timestamp >= @fromdate AND Timestamp <= @todate
        GROUP BY ServerGuid ORDER BY AVG(CPUUsage) DESC;
    ELSE
        INSERT INTO #srv (ServerGuid)
        SELECT ServerGuid FROM dbo.MonitoredServers WHERE @param1 IN (N'', N'ALL') OR ServerGuid = @param1;

    IF @ReportType = N'TOP3ServerWithHighCPU_Mem_Last24Hour'
    BEGIN
        SELECT DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, u.Timestamp) / 15) * 15, 0) AS Timestamp, ISNULL(s.Name, u.ServerGuid) AS ServerName,
               AVG(u.CPUUsage) AS AVG_CPUUsage, MAX(u.CPUUsage) AS Max_CPUUsage, AVG(u.MemoryUsagePercent) AS Avg_MemoryUsagePercent
        FROM dbo.Srvr_CPU_Memory_Usage u
        INNER JOIN #srv f ON f.ServerGuid = u.ServerGuid
        LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = u.ServerGuid
        WHERE u.Timestamp >= @fromdate AND u.Timestamp <= @todate
        GROUP BY DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, u.Timestamp) / 15) * 15, 0), ISNULL(s.Name, u.ServerGuid)
        ORDER BY 1, 2;
    END
    ELSE IF @ReportType = N'NETWORK_IO_GRAPH'
    BEGIN
        SELECT DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, n.Timestamp) / 15) * 15, 0) AS DateTimestamp, ISNULL(s.Name, n.ServerGuid) AS ServerName,
               AVG(n.InputSpeedMB) AS InputSpeedMB, AVG(n.OutputSpeedMB) AS OutputSpeedMB, AVG(n.InputSpeedMB + n.OutputSpeedMB) AS TotalSpeedMB
        FROM dbo.Srvr_Network_IO n
        INNER JOIN #srv f ON f.ServerGuid = n.ServerGuid
        LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = n.ServerGuid
        WHERE n.Timestamp >= @fromdate AND n.Timestamp <= @todate
        GROUP BY DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, n.Timestamp) / 15) * 15, 0), ISNULL(s.Name, n.ServerGuid)
        ORDER BY 1, 2;
    END
    ELSE IF @ReportType = N'DISK_IO_GRAPH'
    BEGIN
        SELECT DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, d.Timestamp) / 15) * 15, 0) AS DateTimestamp, ISNULL(s.Name, d.ServerGuid) AS ServerName,
               d.DiskDriveName, AVG(d.ReadSpeedMB) AS ReadSpeedMB, AVG(d.WriteSpeedMB) AS WriteSpeedMB,
               AVG(d.ReadSpeedMB + d.WriteSpeedMB) AS Total_IOSpeedMB
        FROM dbo.Srvr_Disk_IO d
        INNER JOIN #srv f ON f.ServerGuid = d.ServerGuid
        LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = d.ServerGuid
        WHERE d.Timestamp >= @fromdate AND d.Timestamp <= @todate
        GROUP BY DATEADD(MINUTE, (DATEDIFF(MINUTE, 0, d.Timestamp) / 15) * 15, 0), ISNULL(s.Name, d.ServerGuid), d.DiskDriveName
        ORDER BY 1, 2, 3;
    END
    ELSE IF @ReportType = N'STORAGE_SHORTAGE'
    BEGIN
        SELECT v.ServerGuid, v.ServerName, v.DiskDriveName, v.UsedSpaceGB, v.FullSizeGB, v.FreeSpaceGB
        FROM dbo.vw_win_all_server_storage_info v
        INNER JOIN #srv f ON f.ServerGuid = v.ServerGuid
        WHERE EXISTS (SELECT 1 FROM dbo.Alert_Session_Data_Found_Warning_Critical a
                      WHERE a.ServerGuid = v.ServerGuid AND a.ThresholdCategoryName = N'DISK_STORAGE'
                        AND a.EventDateServer_EndTime >= @fromdate AND a.EventDateServer_EndTime <= @todate)
        ORDER BY v.ServerName, v.DiskDriveName;
    END
    ELSE IF @ReportType IN (N'IIS_SERVICE_DOWN', N'SERVICE_NAME_DOWN')
    BEGIN
        SELECT a.ServerGuid, ISNULL(s.Name, a.ServerGuid) AS ServerName,
               a.Min_Value AS ServiceName, a.Min_Value AS IIS_ServiceName, a.Max_Value AS Determine_AppPool_Site,
               SUM(DATEDIFF(MINUTE, a.EventDateServer_FromTime, a.EventDateServer_EndTime)) AS _Minutes_down_Duration,
               DATEDIFF(MINUTE, @fromdate, @todate) AS totalMinute,
               MAX(a.Warning_Or_Critical) AS Warning_Or_Critical
        FROM dbo.Alert_Session_Data_Found_Warning_Critical a
        INNER JOIN #srv f ON f.ServerGuid = a.ServerGuid
        LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = a.ServerGuid
        WHERE a.ThresholdCategoryName = CASE WHEN @ReportType = N'IIS_SERVICE_DOWN' THEN N'IIS_Service' ELSE N'ServiceName' END
          AND a.EventDateServer_EndTime >= @fromdate AND a.EventDateServer_FromTime <= @todate
        GROUP BY a.ServerGuid, ISNULL(s.Name, a.ServerGuid), a.Min_Value, a.Max_Value
        ORDER BY 6 DESC;
    END
    DROP TABLE #srv;
END
GO

-- SERVER_DOWNTIME_DETAILS: each offline sample of the server (or all servers for 'ALL').
CREATE PROCEDURE dbo.usp_win_server_dashboard_report_details
    @ReportType NVARCHAR(100),
    @param1 NVARCHAR(100) = N'ALL',
    @fromdate DATETIME,
    @todate DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    SELECT N'SERVER_DOWN' AS ThresholdCategoryName, r.Timestamp AS EventDateTime,
           CAST(CASE WHEN r.IsOnline = 1 THEN 1 ELSE 0 END AS FLOAT) AS CurrentUsageValue
    FROM dbo.ServerMonitoringResults r
    WHERE @ReportType = N'SERVER_DOWNTIME_DETAILS'
      AND (@param1 IN (N'', N'ALL') OR r.ServerGuid = @param1)
      AND r.Timestamp >= @fromdate AND r.Timestamp <= @todate
      AND ISNULL(r.IsOnline, 0) = 0
    ORDER BY r.Timestamp;
END
GO

-- Periods in which a Windows service was not running: consecutive not-running samples form one period.
CREATE PROCEDURE dbo.usp_win_server_service_down_details_v2
    @serverguid NVARCHAR(100),
    @fromdate DATETIME,
    @todate DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #s (ServiceName NVARCHAR(256), DisplayName NVARCHAR(256), Status NVARCHAR(50), StartupType NVARCHAR(50), ErrorInfo NVARCHAR(1000),
                     Timestamp DATETIME, Grp BIGINT, IsUp INT);
    INSERT INTO #s
    SELECT ServiceName, DisplayName, Status, StartupType, ErrorInfo, Timestamp,
           ROW_NUMBER() OVER (PARTITION BY ServiceName ORDER BY Timestamp)
           - ROW_NUMBER() OVER (PARTITION BY ServiceName, CASE WHEN Status = N'Running' THEN 1 ELSE 0 END ORDER BY Timestamp),
           CASE WHEN Status = N'Running' THEN 1 ELSE 0 END
    FROM dbo.Srvr_Service_Status
    WHERE ServerGuid = @serverguid AND Timestamp >= @fromdate AND Timestamp <= @todate;

    CREATE TABLE #g (ServiceName NVARCHAR(256), DisplayName NVARCHAR(256), LastStatus NVARCHAR(50), StartupType NVARCHAR(50), ErrorInfo NVARCHAR(1000),
                     DownFrom DATETIME, DownTo DATETIME, DownSamples INT);
    INSERT INTO #g
    SELECT ServiceName, MAX(DisplayName), MAX(Status), MAX(StartupType), MAX(ErrorInfo), MIN(Timestamp), MAX(Timestamp), COUNT(*)
    FROM #s WHERE IsUp = 0
    GROUP BY ServiceName, Grp;

    SELECT g.ServiceName, g.DisplayName, g.LastStatus, g.StartupType, g.ErrorInfo, g.DownFrom, g.DownTo,
           DATEDIFF(MINUTE, g.DownFrom, g.DownTo) AS DurationMinutes, g.DownSamples,
           (SELECT MIN(u.Timestamp) FROM #s u WHERE u.ServiceName = g.ServiceName AND u.IsUp = 1 AND u.Timestamp > g.DownTo) AS RecoveredAt,
           CAST(CASE WHEN EXISTS (SELECT 1 FROM #s u WHERE u.ServiceName = g.ServiceName AND u.IsUp = 1 AND u.Timestamp > g.DownTo)
                     THEN 0 ELSE 1 END AS BIT) AS StillDownAtEndOfRange
    FROM #g g
    ORDER BY g.DownFrom DESC;
    DROP TABLE #g;
    DROP TABLE #s;
END
GO

-- Servers with an open Warning or Critical alert; the two arguments filter by category and severity ('' = all).
CREATE PROCEDURE dbo.usp_get_Win_Server_list_crossed_threshold
    @Category NVARCHAR(100) = N'',
    @Severity NVARCHAR(20) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DISTINCT ISNULL(s.Name, a.ServerGuid) AS ServerName, a.ServerGuid
    FROM dbo.Alert_Session_Data_Found_Warning_Critical a
    LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = a.ServerGuid
    WHERE a.Dismiss = 0
      AND (@Category = N'' OR a.ThresholdCategoryName = @Category)
      AND (@Severity = N'' OR a.Warning_Or_Critical = @Severity)
    ORDER BY 1;
END
GO

-- GET: the server's threshold for the category, else the default row (ServerGuids NULL or 'ALL'). UPD: upsert the server's row.
CREATE PROCEDURE dbo.usp_get_set_win_Server_Alert_Threshold_Settings
    @action_type NVARCHAR(10),
    @ServerGuid NVARCHAR(100),
    @CategoryType NVARCHAR(100),
    @IsRequired INT = NULL,
    @ThresholdLimit_Primary NVARCHAR(50) = NULL,
    @ThresholdLimit1_Secondary NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @action_type = N'GET'
    BEGIN
        SELECT TOP 1 Is_Required, ThresholdLimit_Primary, ThresholdLimit1_Secondary
        FROM dbo.Server_Alert_Threshold_Settings
        WHERE CategoryType = @CategoryType AND (ServerGuids = @ServerGuid OR ServerGuids IS NULL OR ServerGuids = N'ALL')
        ORDER BY CASE WHEN ServerGuids = @ServerGuid THEN 0 ELSE 1 END;
        RETURN;
    END

    IF EXISTS (SELECT 1 FROM dbo.Server_Alert_Threshold_Settings WHERE ServerGuids = @ServerGuid AND CategoryType = @CategoryType)
        UPDATE dbo.Server_Alert_Threshold_Settings
        SET Is_Required = @IsRequired, ThresholdLimit_Primary = @ThresholdLimit_Primary, ThresholdLimit1_Secondary = @ThresholdLimit1_Secondary
        WHERE ServerGuids = @ServerGuid AND CategoryType = @CategoryType;
    -- ServiceName and IIS_Service rows are the listed services and sites, so their switch is kept in
    -- those rows: a service switch with no service listed is not stored, an IIS one goes in the
    -- placeholder row NONE, which the site list leaves out.
    ELSE IF @CategoryType <> N'ServiceName'
        INSERT INTO dbo.Server_Alert_Threshold_Settings (ServerGuids, CategoryType, CategoryName, Is_Required, ThresholdLimit_Primary, ThresholdLimit1_Secondary)
        VALUES (@ServerGuid, @CategoryType, CASE WHEN @CategoryType = N'IIS_Service' THEN N'NONE' ELSE @CategoryType END, @IsRequired, @ThresholdLimit_Primary, @ThresholdLimit1_Secondary);
END
GO

-- Saves the escalation addresses; leaves NOCOUNT off because the caller checks the rows affected.
CREATE PROCEDURE dbo.usp_win_server_usereMailID_to_receive_alert
    @SERVER_ADMIN_FIRST_LEVEL_ESCALATION NVARCHAR(4000) = NULL,
    @SERVER_ADMIN_SECOND_LEVEL_ESCALATION NVARCHAR(4000) = NULL
AS
BEGIN
    DELETE FROM dbo.ApplicationConfiguration
    WHERE ParameterDetails = N'OS_SERVERS_EMAIL_RECEIPIENT'
      AND Keys IN (N'SERVER_ADMIN_FIRST_LEVEL_ESCALATION', N'SERVER_ADMIN_SECOND_LEVEL_ESCALATION');
    INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails)
    VALUES (N'SERVER_ADMIN_FIRST_LEVEL_ESCALATION', @SERVER_ADMIN_FIRST_LEVEL_ESCALATION, N'OS_SERVERS_EMAIL_RECEIPIENT');
    INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails)
    VALUES (N'SERVER_ADMIN_SECOND_LEVEL_ESCALATION', @SERVER_ADMIN_SECOND_LEVEL_ESCALATION, N'OS_SERVERS_EMAIL_RECEIPIENT');
END
GO

-- Top processes per server over the range. @Category_Focused CPU orders by CPU, MEMORY by memory, NETWORK by network; @TopServers picks the busiest servers on that measure, @ServerGuid NULL or 'ALL' means all servers.
CREATE PROCEDURE dbo.usp_GetProcessAnalysis_CPU_Memory_Network_Focused
    @StartDate DATETIME,
    @EndDate DATETIME,
    @TopServers INT = 5,
    @TopProcesses INT = 10,
    @Category_Focused NVARCHAR(50) = N'CPU',
    @ServerGuid NVARCHAR(100) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #proc (ServerGuid NVARCHAR(100), ProcessName NVARCHAR(256), AvgCpu FLOAT, MaxCpu FLOAT, AvgMem FLOAT, AvgNet FLOAT);
    INSERT INTO #proc
    SELECT p.ServerGuid, p.ProcessName, AVG(p.CPU_UsagePercent), MAX(p.CPU_UsagePercent), AVG(p.Memory_UsagePercent), AVG(p.NetworkUsageMB)
    FROM (SELECT ServerGuid, ProcessName, CPU_UsagePercent, Memory_UsagePercent, NetworkUsageMB, Timestamp FROM dbo.Srvr_Process_by_CPU_Performance
          UNION ALL
          SELECT ServerGuid, ProcessName, CPU_UsagePercent, Memory_UsagePercent, NetworkUsageMB, Timestamp FROM dbo.Srvr_Process_by_Memory_Performance) p
    WHERE p.Timestamp >= @StartDate AND p.Timestamp <= @EndDate
      AND (@ServerGuid IS NULL OR @ServerGuid = N'ALL' OR p.ServerGuid = @ServerGuid)
    GROUP BY p.ServerGuid, p.ProcessName;

    CREATE TABLE #top (ServerGuid NVARCHAR(100));
    INSERT INTO #top (ServerGuid)
    SELECT TOP (@TopServers) ServerGuid
    FROM #proc
    GROUP BY ServerGuid
    ORDER BY CASE @Category_Focused WHEN N'MEMORY' THEN MAX(AvgMem) WHEN N'NETWORK' THEN MAX(AvgNet) ELSE MAX(AvgCpu) END DESC;

    SELECT x.ServerGuid, x.Name, x.DNSHostName, x.ProcessName, x.AVG_CPU, x.Max_CPU, x.AVG_Memory_UsagePercent, x.AVG_NetworkUsageMB
    FROM (SELECT p.ServerGuid, ISNULL(s.Name, p.ServerGuid) AS Name, ISNULL(s.DNSHostName, N'') AS DNSHostName, p.ProcessName,
                 CAST(ROUND(p.AvgCpu, 0) AS INT) AS AVG_CPU, CAST(ROUND(p.MaxCpu, 0) AS INT) AS Max_CPU,
                 CAST(ROUND(p.AvgMem, 0) AS INT) AS AVG_Memory_UsagePercent, ROUND(p.AvgNet, 2) AS AVG_NetworkUsageMB,
                 ROW_NUMBER() OVER (PARTITION BY p.ServerGuid ORDER BY CASE @Category_Focused WHEN N'MEMORY' THEN p.AvgMem
                                    WHEN N'NETWORK' THEN p.AvgNet ELSE p.AvgCpu END DESC) AS rn
          FROM #proc p
          INNER JOIN #top t ON t.ServerGuid = p.ServerGuid
          LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = p.ServerGuid) x
    WHERE x.rn <= @TopProcesses
    ORDER BY x.Name, x.rn;

    DROP TABLE #top;
    DROP TABLE #proc;
END
GO

-- Every sample of one process on one server over the range, newest first.
CREATE PROCEDURE dbo.usp_GetProcessAnalysis_Process_Individual_Resource_usage
    @StartDate DATETIME,
    @EndDate DATETIME,
    @ServerGuid NVARCHAR(100),
    @Category_Focused NVARCHAR(50) = N'PROCESS_DTL_BY_CPU_OR_NETWORK',
    @ProcessName NVARCHAR(256)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ISNULL(s.Name, p.ServerGuid) AS Server, ISNULL(s.DNSHostName, N'') AS DNSHostName, p.ProcessName AS Process,
           CAST(ROUND(AVG(p.CPU_UsagePercent), 0) AS INT) AS AVG_CPU, CAST(ROUND(MAX(p.CPU_UsagePercent), 0) AS INT) AS Max_CPU,
           CAST(ROUND(AVG(p.Memory_UsagePercent), 0) AS INT) AS Memory_UsagePercent, CAST(ROUND(AVG(p.NetworkUsageMB), 0) AS INT) AS NetworkUsageMB,
           CONVERT(NVARCHAR(19), p.Timestamp, 120) AS CaptureTime
    FROM (SELECT ServerGuid, ProcessName, CPU_UsagePercent, Memory_UsagePercent, NetworkUsageMB, Timestamp FROM dbo.Srvr_Process_by_CPU_Performance
          WHERE @Category_Focused <> N'PROCESS_DTL_BY_MEMORY'
          UNION ALL
          SELECT ServerGuid, ProcessName, CPU_UsagePercent, Memory_UsagePercent, NetworkUsageMB, Timestamp FROM dbo.Srvr_Process_by_Memory_Performance
          WHERE @Category_Focused = N'PROCESS_DTL_BY_MEMORY') p
    LEFT JOIN dbo.MonitoredServers s ON s.ServerGuid = p.ServerGuid
    WHERE p.ServerGuid = @ServerGuid AND p.ProcessName = @ProcessName
      AND p.Timestamp >= @StartDate AND p.Timestamp <= @EndDate
    GROUP BY ISNULL(s.Name, p.ServerGuid), ISNULL(s.DNSHostName, N''), p.ProcessName, p.Timestamp
    ORDER BY p.Timestamp DESC;
END
GO

-- @RptType: GET_AGENT_JOB_OF_SERVER_APP_DRP_DWN, GET_AGENT_JOB_LASTRUNOUTCOME_APP_DRP_DWN, AGENT_JOB_DETAILS_MAIN_PAGE (@Agent_job_ID and @LastRunOutcomeStat comma lists, '' = all), SPECIFIC_AGENT_JOB_DETAILS_DASHBORAD_POPUP (the day of @StartDateTime). @JobID '- ALL_SERVERS' means every server.
CREATE PROCEDURE dbo.usp_analyze_Agent_job
    @RptType NVARCHAR(100),
    @StartDateTime NVARCHAR(50) = N'',
    @Agent_job_ID NVARCHAR(MAX) = N'',
    @JobID NVARCHAR(100) = N'- ALL_SERVERS',
    @EndDateTime NVARCHAR(50) = N'',
    @LastRunOutcomeStat NVARCHAR(MAX) = N''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @from DATETIME = CASE WHEN @StartDateTime = N'' THEN DATEADD(DAY, -7, GETDATE()) ELSE CAST(@StartDateTime AS DATETIME) END;
    DECLARE @to DATETIME = CASE WHEN @EndDateTime = N'' THEN GETDATE() ELSE CAST(@EndDateTime AS DATETIME) END;

    CREATE TABLE #h (JobID UNIQUEIDENTIFIER, ServerAddress NVARCHAR(300), Agent_job_id NVARCHAR(50), AgentJobName NVARCHAR(256),
                     JobDescription NVARCHAR(1000), step_id INT, step_name NVARCHAR(256), run_datetime DATETIME, LastRunOutcome NVARCHAR(20),
                     job_exec_result_message NVARCHAR(MAX), retries_attempt INT);
    INSERT INTO #h
    SELECT h.JobID, a.ServerAddress, h.Agent_job_id, h.AgentJobName, h.JobDescription, h.step_id, h.step_name, h.run_datetime,
           h.LastRunOutcome, h.job_exec_result_message, h.retries_attempt
    FROM dbo.Agent_Job_History h
    INNER JOIN dbo.AlertMe a ON a.JobID = h.JobID
    WHERE @JobID IN (N'', N'- ALL_SERVERS') OR CAST(h.JobID AS NVARCHAR(100)) = @JobID;

    IF @RptType = N'GET_AGENT_JOB_OF_SERVER_APP_DRP_DWN'
        SELECT DISTINCT AgentJobName, Agent_job_id AS AegntJobID FROM #h ORDER BY AgentJobName;
    ELSE IF @RptType = N'GET_AGENT_JOB_LASTRUNOUTCOME_APP_DRP_DWN'
        SELECT DISTINCT LastRunOutcome FROM #h WHERE LastRunOutcome IS NOT NULL ORDER BY LastRunOutcome;
    ELSE IF @RptType = N'SPECIFIC_AGENT_JOB_DETAILS_DASHBORAD_POPUP'
        SELECT run_datetime AS JobCompleted_DateTime, AgentJobName, step_name, LastRunOutcome, job_exec_result_message,
               CAST(retries_attempt AS NVARCHAR(20)) AS retries_attempt, Agent_job_id AS AegntJobID
        FROM #h
        WHERE Agent_job_id = @Agent_job_ID AND run_datetime >= CAST(CAST(@from AS DATE) AS DATETIME)
          AND run_datetime < DATEADD(DAY, 1, CAST(CAST(@from AS DATE) AS DATETIME))
        ORDER BY run_datetime DESC, step_id;
    ELSE
        SELECT ServerAddress AS ServerName, Agent_job_id AS AgentJobId, AgentJobName, JobDescription, step_id AS StepId, step_name AS StepName,
               job_exec_result_message AS Job_Exec_Result_Message, LastRunOutcome, retries_attempt AS Retries_Attempt,
               run_datetime AS JobCompleted_DateTime
        FROM #h
        WHERE run_datetime >= @from AND run_datetime <= @to
          AND (@Agent_job_ID = N'' OR N',' + @Agent_job_ID + N',' LIKE N'%,' + Agent_job_id + N',%')
          AND (@LastRunOutcomeStat = N'' OR N',' + @LastRunOutcomeStat + N',' LIKE N'%,' + LastRunOutcome + N',%')
        ORDER BY run_datetime DESC, ServerAddress, AgentJobName, step_id;
    DROP TABLE #h;
END
GO

-- AGENT_JOB_NAME: the agent job names seen on the server of @JobID.
CREATE PROCEDURE dbo.usp_param_AgentJob
    @paramType NVARCHAR(50) = N'AGENT_JOB_NAME',
    @JobID NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DISTINCT AgentJobName
    FROM dbo.Agent_Job_History
    WHERE @paramType = N'AGENT_JOB_NAME' AND CAST(JobID AS NVARCHAR(100)) = @JobID AND AgentJobName IS NOT NULL
    ORDER BY AgentJobName;
END
GO

-- SERVERNAME: the user's SQL Server jobs; DBNAMES: the databases with backup history on @JobID ('- ALL_SERVERS' or '' every server).
CREATE PROCEDURE dbo.usp_param_BackupHistory_rpt
    @paramType NVARCHAR(50),
    @UserID NVARCHAR(50) = NULL,
    @siteid NVARCHAR(100) = N'',
    @DBNames NVARCHAR(MAX) = N'- ALL Databases',
    @JobID NVARCHAR(100) = N''
AS
BEGIN
    SET NOCOUNT ON;
    IF @paramType = N'SERVERNAME'
        SELECT CAST(a.JobID AS NVARCHAR(50)) AS JobID, a.ServerAddress
        FROM dbo.AlertMe a
        INNER JOIN dbo.JobMaster j ON j.JobID = a.JobID AND j.IsDeleted = 0
        WHERE ISNULL(a.IsDeleted, 0) = 0
          AND (@UserID IS NULL OR EXISTS (SELECT 1 FROM dbo.Application_User u WHERE u.UserID = @UserID AND u.Is_AdminGroup = 1 AND u.Is_Deleted = 0)
           OR a.JobID IN (SELECT m.JobID FROM dbo.Application_User_Server_Access_Map m WHERE m.UserID = @UserID))
          AND (ISNULL(@siteid, N'') = N'' OR j.Cust_ID = @siteid)
        ORDER BY a.ServerAddress;
    ELSE
        SELECT DISTINCT DatabaseName AS DBName
        FROM dbo.DB_Backup_Set_Location_Duration
        WHERE (@JobID IN (N'', N'- ALL_SERVERS') OR CAST(JobID AS NVARCHAR(100)) = @JobID) AND DatabaseName IS NOT NULL
        ORDER BY DatabaseName;
END
GO

-- Per database of @JobID ('- ALL_SERVERS' or '' every server), with its JobID: size, last full, differential and log backup and the days since them; @DBNames a comma list or '- ALL Databases'.
CREATE PROCEDURE dbo.usp_get_BackupHistory_rpt
    @JobID NVARCHAR(100),
    @DBNames NVARCHAR(MAX) = N'- ALL Databases'
AS
BEGIN
    SET NOCOUNT ON;
    SELECT MAX(a.ServerAddress) AS ServerName, b.JobID, b.DatabaseName,
           (SELECT TOP 1 s.TotalSize_GB FROM dbo.Alert_DBSIZE s WHERE s.JobID = b.JobID AND s.DB_Names = b.DatabaseName ORDER BY s.CreateDateTime DESC) AS DbTotalSizeGB,
           MAX(b.CheckedDate) AS LastCheckedDate,
           MAX(CASE WHEN b.BackupType = N'FULL' THEN b.BackupFinishDate END) AS LastFullBackup,
           MAX(CASE WHEN b.BackupType = N'DIFF' THEN b.BackupFinishDate END) AS LastDiffBackup,
           MAX(CASE WHEN b.BackupType = N'LOG' THEN b.BackupFinishDate END) AS LastTranBackup,
           DATEDIFF(DAY, MAX(CASE WHEN b.BackupType = N'FULL' THEN b.BackupFinishDate END), GETDATE()) AS FullDays,
           DATEDIFF(DAY, MAX(CASE WHEN b.BackupType = N'DIFF' THEN b.BackupFinishDate END), GETDATE()) AS DiffDays,
           MAX(b.RecoveryModel) AS RecoveryModel
    FROM dbo.DB_Backup_Set_Location_Duration b
    LEFT JOIN dbo.AlertMe a ON a.JobID = b.JobID
    WHERE (@JobID IN (N'', N'- ALL_SERVERS') OR CAST(b.JobID AS NVARCHAR(100)) = @JobID)
      AND (@DBNames IN (N'', N'- ALL Databases') OR N',' + REPLACE(@DBNames, N' ,', N',') + N',' LIKE N'%,' + b.DatabaseName + N',%')
    GROUP BY b.JobID, b.DatabaseName
    ORDER BY b.DatabaseName;
END
GO

-- Backup sets of one database of @jobID, newest first; @BackupType FULL, DIFF, LOG or '' / 'ALL'.
CREATE PROCEDURE dbo.usp_get_DB_Backup_Set_Location_Duration
    @jobID UNIQUEIDENTIFIER,
    @BackupType NVARCHAR(200) = N'',
    @DatabaseName NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ISNULL(b.ServerName, a.ServerAddress) AS ServerName, b.DatabaseName, b.BackupSizeGB, b.CompressedSizeGB,
           CONVERT(NVARCHAR(19), b.BackupStartDate, 120) AS BackupStartDate, CONVERT(NVARCHAR(19), b.BackupFinishDate, 120) AS BackupFinishDate,
           CAST(DATEDIFF(SECOND, b.BackupStartDate, b.BackupFinishDate) AS NVARCHAR(20)) + N' sec' AS Duration,
           b.BackupDeviceName, b.BackupType
    FROM dbo.DB_Backup_Set_Location_Duration b
    LEFT JOIN dbo.AlertMe a ON a.JobID = b.JobID
    WHERE b.JobID = @jobID AND b.DatabaseName = @DatabaseName
      AND (ISNULL(@BackupType, N'') IN (N'', N'ALL') OR b.BackupType = @BackupType)
    ORDER BY b.BackupFinishDate DESC;
END
GO
