-- Repository database SQLPlanner_Compact_DB: settings, users, purge, job deletion and the remaining helpers.

-- The settings row the settings page reads by ordinal: 0 mail mode, 1 SMTP, 2 port, 3 user, 4 SSL, 5 password, 6 top-N queries, 7 script folder, 8 query threshold seconds, 9 first-level escalation, 10 xp_cmdshell, 11 AO lag, 12 ElasticMail key.
CREATE PROCEDURE dbo.usp_get_app_setting
AS
BEGIN
    SET NOCOUNT ON;
    SELECT (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'EMAILSETTING' AND Keys = N'DEFAULT_OR_PUBLIC') AS MailMode,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'EMAILSETTING' AND Keys = N'SMTP') AS Smtp,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'EMAILSETTING' AND Keys = N'PORT') AS Port,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'EMAILSETTING' AND Keys = N'USER') AS UserId,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'EMAILSETTING' AND Keys = N'SSL_REQUIRED') AS SslRequired,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'EMAILSETTING' AND Keys = N'PASS') AS Pass,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'HEALTH_ANALYSIS' AND Keys = N'DISPLAY_TOP_N_QRY') AS TopNQry,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'DIRECTORY_TO_SAVE_SCRIPT_FILE' AND Keys = N'DBSCRIPTSFILEPATH') AS ScriptPath,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'HEALTH_ANALYSIS' AND Keys = N'TRACK_QUERY_GREATER_THAN_N_SEC') AS TrackQrySec,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'OS_SERVERS_EMAIL_RECEIPIENT' AND Keys = N'SERVER_ADMIN_FIRST_LEVEL_ESCALATION') AS FirstEscalation,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL' AND Keys = N'ENABLE_IF_DISABLED_XP_CMDSHELL') AS EnableXpCmdShell,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'AO_SECONDARY_LAG_SECONDS_THRESHOLD') AS AoLagSeconds,
           (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE Keys = N'ElasticMailAPI') AS ElasticMailApi;
END
GO

-- Replaces the user's server access with the comma-separated job ids in @JobID.
CREATE PROCEDURE dbo.usp_assign_user_access_to_srvr
    @UserName NVARCHAR(100),
    @JobID NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @uid NVARCHAR(50);
    DECLARE @list NVARCHAR(MAX) = ISNULL(@JobID, N'') + N',';
    DECLARE @one NVARCHAR(100);
    SELECT @uid = UserID FROM dbo.Application_User WHERE UserName = @UserName AND Is_Deleted = 0;
    IF @uid IS NULL SET @uid = @UserName;
    DELETE FROM dbo.Application_User_Server_Access_Map WHERE UserID = @uid;
    WHILE @list <> N''
    BEGIN
        SET @one = LTRIM(RTRIM(LEFT(@list, CHARINDEX(N',', @list) - 1)));
        SET @list = SUBSTRING(@list, CHARINDEX(N',', @list) + 1, LEN(@list));
        IF LEN(@one) = 36
           AND NOT EXISTS (SELECT 1 FROM dbo.Application_User_Server_Access_Map WHERE UserID = @uid AND JobID = CAST(@one AS UNIQUEIDENTIFIER))
            INSERT INTO dbo.Application_User_Server_Access_Map (UserID, JobID) VALUES (@uid, CAST(@one AS UNIQUEIDENTIFIER));
    END
END
GO

-- Links the satellite SQL Server under its own name with the given SQL login (nothing when already linked).
CREATE PROCEDURE dbo.create_linked_serer
    @server NVARCHAR(256),
    @user NVARCHAR(128),
    @pwd NVARCHAR(256)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM sys.servers WHERE name = @server)
        EXEC master.dbo.sp_addlinkedserver @server = @server, @srvproduct = N'SQL Server';
    EXEC master.dbo.sp_addlinkedsrvlogin @rmtsrvname = @server, @useself = N'False', @locallogin = NULL, @rmtuser = @user, @rmtpassword = @pwd;
END
GO

-- Deletes monitoring rows older than @retain days; returns a message.
CREATE PROCEDURE dbo.usp_purge_old_monitoring_data
    @retain INT = 10
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @cutoff DATETIME = DATEADD(DAY, -ISNULL(@retain, 10), GETDATE());
    DELETE FROM dbo.Alert_CPU_Usage WHERE EventDateTime < @cutoff;
    DELETE FROM dbo.Alert_RAM_Usage WHERE CreateDateTime < @cutoff;
    DELETE FROM dbo.Alert_DBSIZE WHERE CreateDateTime < @cutoff;
    DELETE FROM dbo.Alert_ServerDiskSpace WHERE CreateDateTime < @cutoff;
    DELETE FROM dbo.Alert_SQL_Error_Log WHERE LogDate < @cutoff;
    DELETE FROM dbo.Alert_SQL_Server_Connectivity WHERE CreateDateTime < @cutoff;
    DELETE FROM dbo.Alert_LongRunningQuery_Monitoring_ExEv WHERE QueryCompletedEndDatetime < @cutoff;
    DELETE FROM dbo.Alert_Session_Data_Found WHERE EventDateServer_EndTime < @cutoff;
    DELETE FROM dbo.Alert_Session_Data_Found_Warning_Critical WHERE EventDateServer_EndTime < @cutoff;
    DELETE FROM dbo.Alert_Deadlock_Data WHERE EventDateTime < @cutoff;
    DELETE FROM dbo.Alert_Blocking_Data WHERE EventDateTime < @cutoff;
    DELETE FROM dbo.Srvr_Perf_QRY_DurationWise WHERE last_execution_time < @cutoff;
    DELETE FROM dbo.Srvr_IO_Stats WHERE CreateDateTime < @cutoff;
    DELETE FROM dbo.Srvr_Perf_Counter WHERE CreateDateTime < @cutoff;
    DELETE FROM dbo.ServerMonitoringResults WHERE Timestamp < @cutoff;
    DELETE FROM dbo.Srvr_Process_by_CPU_Performance WHERE Timestamp < @cutoff;
    DELETE FROM dbo.Srvr_Process_by_Memory_Performance WHERE Timestamp < @cutoff;
    DELETE FROM dbo.Srvr_CPU_Memory_Usage WHERE Timestamp < @cutoff;
    DELETE FROM dbo.Srvr_Network_IO WHERE Timestamp < @cutoff;
    DELETE FROM dbo.Srvr_Disk_IO WHERE Timestamp < @cutoff;
    DELETE FROM dbo.Srvr_Service_Status WHERE Timestamp < @cutoff;
    DELETE FROM dbo.JobLog WHERE CreateDatetime < @cutoff;
    SELECT N'Monitoring data older than ' + CONVERT(NVARCHAR(19), @cutoff, 120) + N' purged' AS Message;
END
GO

-- ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE rebuilds the wait-type and database filter cache from the collected waits; any other @ParamType returns the cached values of that type (WAITTYPE or DBNAME) for the server @ServerId (NULL = all).
CREATE PROCEDURE dbo.usp_get_WaitType_Param_for_WaitType
    @ServerId BIGINT = NULL,
    @ParamType NVARCHAR(100) = N'ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE'
AS
BEGIN
    SET NOCOUNT ON;
    IF @ParamType = N'ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE'
    BEGIN
        BEGIN TRANSACTION;
        DELETE FROM dbo.WaitType_Param_Cache WHERE @ServerId IS NULL OR ServerId = @ServerId;
        INSERT INTO dbo.WaitType_Param_Cache (ServerId, ParamType, ParamValue, RefreshedDate)
        SELECT ServerId, N'WAITTYPE', WaitType, GETDATE() FROM dbo.sqlp_wta_Hourly_Waits
        WHERE WaitType IS NOT NULL AND (@ServerId IS NULL OR ServerId = @ServerId) GROUP BY ServerId, WaitType
        UNION
        SELECT ServerId, N'DBNAME', DatabaseName, GETDATE() FROM dbo.sqlp_wta_Hourly_Waits
        WHERE DatabaseName IS NOT NULL AND (@ServerId IS NULL OR ServerId = @ServerId) GROUP BY ServerId, DatabaseName
        UNION
        SELECT ServerId, N'WAITTYPE', WaitType, GETDATE() FROM dbo.sqlp_wta_Minutely_Waits
        WHERE WaitType IS NOT NULL AND (@ServerId IS NULL OR ServerId = @ServerId) GROUP BY ServerId, WaitType
        UNION
        SELECT ServerId, N'DBNAME', DatabaseName, GETDATE() FROM dbo.sqlp_wta_Minutely_Waits
        WHERE DatabaseName IS NOT NULL AND (@ServerId IS NULL OR ServerId = @ServerId) GROUP BY ServerId, DatabaseName;
        COMMIT TRANSACTION;
        RETURN;
    END
    SELECT DISTINCT ParamValue
    FROM dbo.WaitType_Param_Cache
    WHERE ParamType = @ParamType AND (@ServerId IS NULL OR ServerId = @ServerId)
    ORDER BY ParamValue;
END
GO

-- Rows of the subscription (DBA) report: the jobs that are not deleted.
CREATE PROCEDURE dbo.usp_subscription_dba_report
AS
BEGIN
    SET NOCOUNT ON;
    SELECT JobID, JobName, JobDescription, JobType, JobRunningStatus, LastRunDateTime
    FROM dbo.JobMaster
    WHERE IsDeleted = 0
    ORDER BY JobName;
END
GO

-- Removes an alert (monitoring) job and everything collected for it.
CREATE PROCEDURE dbo.usp_delete_server_monitoring_data
    @JobID UNIQUEIDENTIFIER
AS
BEGIN
    SET NOCOUNT ON;
    BEGIN TRANSACTION;
    DELETE FROM dbo.Alert_CPU_Usage WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_RAM_Usage WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_DBSIZE WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_ServerDiskSpace WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_SQL_Error_Log WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_SQL_Server_Connectivity WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_LongRunningQuery_Monitoring_ExEv WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_Session_Data_Found WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_Deadlock_Data WHERE JobID = @JobID;
    DELETE FROM dbo.Alert_Blocking_Data WHERE JobID = @JobID;
    DELETE FROM dbo.Agent_Job_History WHERE JobID = @JobID;
    DELETE FROM dbo.Srvr_Config WHERE JobID = @JobID;
    DELETE FROM dbo.Srvr_Perf_QRY_DurationWise WHERE JobID = @JobID;
    DELETE FROM dbo.Srvr_IO_Stats WHERE JobID = @JobID;
    DELETE FROM dbo.Srvr_Perf_Counter WHERE JobID = @JobID;
    DELETE FROM dbo.DB_Table_Space WHERE JobID = @JobID;
    DELETE FROM dbo.DB_Backup_Set_Location_Duration WHERE JobID = @JobID;
    DELETE FROM dbo.AlwaysOn_Replica_Status WHERE JobID = @JobID;
    DELETE FROM dbo.AlwaysOn_DB_Status WHERE JobID = @JobID;
    DELETE FROM dbo.Azure_DB_Resource_Usage WHERE JobID = @JobID;
    DELETE FROM dbo.Azure_DB_Error_Log WHERE JobID = @JobID;
    DELETE FROM dbo.AlertMe_Threshold_Definition WHERE JobID = @JobID;
    DELETE FROM dbo.Application_User_Server_Access_Map WHERE JobID = @JobID;
    DELETE FROM dbo.ScheduleDetailMaster WHERE JobID = @JobID;
    DELETE FROM dbo.JobLog WHERE JobID = @JobID;
    DELETE FROM dbo.AlertMe WHERE JobID = @JobID;
    DELETE FROM dbo.JobMaster WHERE JobID = @JobID;
    COMMIT TRANSACTION;
END
GO

-- Removes a maintenance job (backup, index/shrink, scripter) with its schedule and log.
CREATE PROCEDURE dbo.usp_del_server_monitored_data
    @jobID UNIQUEIDENTIFIER
AS
BEGIN
    SET NOCOUNT ON;
    BEGIN TRANSACTION;
    DELETE FROM dbo.BackupJobConfiguration WHERE JobID = @jobID;
    DELETE FROM dbo.BackupFile_Restore_Test_Server WHERE JobID = @jobID;
    DELETE FROM dbo.Backup_DB_One_OR_MultiDB_ForBackup WHERE JobID = @jobID;
    DELETE FROM dbo.Index_Shrink_Stats WHERE JobID = @jobID;
    DELETE FROM dbo.DB_Scripter WHERE JobID = @jobID;
    DELETE FROM dbo.DBCC_Result WHERE jobid = @jobID;
    DELETE FROM dbo.ScheduleDetailMaster WHERE JobID = @jobID;
    DELETE FROM dbo.JobLog WHERE JobID = @jobID;
    DELETE FROM dbo.JobMaster WHERE JobID = @jobID;
    COMMIT TRANSACTION;
END
GO

-- Server-level audit action groups the audit job form offers for the comma-separated @Category list ('' = all).
CREATE PROCEDURE dbo.usp_get_audit_setting_for_App
    @Category NVARCHAR(MAX) = N'',
    @type NVARCHAR(100) = N'SRVR_LVL_ACTION_GROUP_NAME'
AS
BEGIN
    SET NOCOUNT ON;
    SELECT Action_group_name, Aud_Grp_Description
    FROM dbo.Aud_Setting_For_App
    WHERE SettingType = @type
      AND (ISNULL(@Category, N'') = N'' OR N',' + REPLACE(@Category, N' ', N'') + N',' LIKE N'%,' + Category + N',%')
    ORDER BY Category, Action_group_name;
END
GO
