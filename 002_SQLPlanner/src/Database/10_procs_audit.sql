-- Repository database SQLPlanner_Compact_DB: audit procedures (CDC capture, server audit, rules, archive, integrity chain, compliance). List filters arrive as 'ALL' or a comma-separated list; they are matched as ',' + list + ',' LIKE '%,' + value + ',%'.

CREATE PROCEDURE dbo.usp_Aud_CDC_Get_TrackedObjects_ForJob
    @JobID UNIQUEIDENTIFIER
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TrackedObjectID, DatabaseName, SchemaName, TableName, ISNULL(CaptureInstance, SchemaName + N'_' + TableName) AS CaptureInstance,
           ISNULL(Capture_Insert, 1) AS Capture_Insert, ISNULL(Capture_Update, 1) AS Capture_Update, ISNULL(Capture_Delete, 1) AS Capture_Delete,
           LastPulledLSN
    FROM dbo.Aud_CDC_Tracked_Object
    WHERE JobID = @JobID AND ISNULL(IsEnabled, 1) = 1
    ORDER BY DatabaseName, SchemaName, TableName;
END
GO

CREATE PROCEDURE dbo.usp_Aud_CDC_Update_LastLSN
    @TrackedObjectID BIGINT,
    @LastPulledLSN VARBINARY(10),
    @LastPulledDateTime DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.Aud_CDC_Tracked_Object
    SET LastPulledLSN = ISNULL(@LastPulledLSN, LastPulledLSN), LastPulledDateTime = @LastPulledDateTime
    WHERE TrackedObjectID = @TrackedObjectID;
END
GO

-- Gives each change of the job that has no actor yet the login, host, application and statement of the server-audit event on the same object closest in time within @WindowSeconds.
CREATE PROCEDURE dbo.usp_Aud_CDC_Correlate_Actor
    @JobID UNIQUEIDENTIFIER,
    @WindowSeconds INT = 3
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #match (RowID BIGINT, server_principal_name NVARCHAR(256), client_ip NVARCHAR(128), host_name NVARCHAR(256),
                         application_name NVARCHAR(256), statement NVARCHAR(MAX), rn BIGINT);
    INSERT INTO #match
    SELECT d.RowID, a.server_principal_name, a.client_ip, a.host_name, a.application_name, a.statement,
           ROW_NUMBER() OVER (PARTITION BY d.RowID ORDER BY ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, d.ChangeDateTime)))
    FROM dbo.Aud_CDC_DML_Data d
    INNER JOIN dbo.Aud_CDC_Actor_Events a
        ON a.JobID = d.JobID AND a.database_name = d.DatabaseName AND a.object_name = d.TableName
       AND ISNULL(a.schema_name, d.SchemaName) = d.SchemaName
       AND ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, d.ChangeDateTime)) <= @WindowSeconds
    WHERE d.JobID = @JobID AND d.LoginName IS NULL;

    DELETE FROM #match WHERE rn > 1;

    UPDATE dbo.Aud_CDC_DML_Data
    SET LoginName = (SELECT m.server_principal_name FROM #match m WHERE m.RowID = Aud_CDC_DML_Data.RowID),
        ClientIP = (SELECT m.client_ip FROM #match m WHERE m.RowID = Aud_CDC_DML_Data.RowID),
        HostName = (SELECT m.host_name FROM #match m WHERE m.RowID = Aud_CDC_DML_Data.RowID),
        AppName = (SELECT m.application_name FROM #match m WHERE m.RowID = Aud_CDC_DML_Data.RowID),
        StatementText = (SELECT m.statement FROM #match m WHERE m.RowID = Aud_CDC_DML_Data.RowID)
    WHERE EXISTS (SELECT 1 FROM #match m WHERE m.RowID = Aud_CDC_DML_Data.RowID);

    DROP TABLE #match;
END
GO

-- Server-audit rows without a login take it from the actor events of the same session within a minute.
CREATE PROCEDURE dbo.usp_Aud_Enrich_ServerAudit_Actor
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.Aud_Srvr_AuditSpecification_Data
    SET server_principal_name = (SELECT MAX(a.server_principal_name) FROM dbo.Aud_CDC_Actor_Events a
                                 WHERE a.JobID = Aud_Srvr_AuditSpecification_Data.JobID AND a.session_id = Aud_Srvr_AuditSpecification_Data.session_id
                                   AND ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, Aud_Srvr_AuditSpecification_Data.server_local_datetime)) <= 60),
        client_ip = ISNULL(client_ip, (SELECT MAX(a.client_ip) FROM dbo.Aud_CDC_Actor_Events a
                                       WHERE a.JobID = Aud_Srvr_AuditSpecification_Data.JobID AND a.session_id = Aud_Srvr_AuditSpecification_Data.session_id
                                         AND ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, Aud_Srvr_AuditSpecification_Data.server_local_datetime)) <= 60)),
        application_name = ISNULL(application_name, (SELECT MAX(a.application_name) FROM dbo.Aud_CDC_Actor_Events a
                                       WHERE a.JobID = Aud_Srvr_AuditSpecification_Data.JobID AND a.session_id = Aud_Srvr_AuditSpecification_Data.session_id
                                         AND ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, Aud_Srvr_AuditSpecification_Data.server_local_datetime)) <= 60)),
        host_name = ISNULL(host_name, (SELECT MAX(a.host_name) FROM dbo.Aud_CDC_Actor_Events a
                                       WHERE a.JobID = Aud_Srvr_AuditSpecification_Data.JobID AND a.session_id = Aud_Srvr_AuditSpecification_Data.session_id
                                         AND ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, Aud_Srvr_AuditSpecification_Data.server_local_datetime)) <= 60))
    WHERE ISNULL(server_principal_name, N'') = N''
      AND EXISTS (SELECT 1 FROM dbo.Aud_CDC_Actor_Events a
                  WHERE a.JobID = Aud_Srvr_AuditSpecification_Data.JobID AND a.session_id = Aud_Srvr_AuditSpecification_Data.session_id
                    AND a.server_principal_name IS NOT NULL
                    AND ABS(DATEDIFF(SECOND, a.Server_Local_DateTime, Aud_Srvr_AuditSpecification_Data.server_local_datetime)) <= 60);
END
GO

-- Deletes captured changes matched by an enabled exclusion rule in PURGE mode.
CREATE PROCEDURE dbo.usp_Aud_Apply_Purge_Rules
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @before BIGINT;
    SELECT @before = COUNT(*) FROM dbo.Aud_CDC_DML_Data;
    DELETE FROM dbo.Aud_CDC_DML_Data
    WHERE EXISTS (SELECT 1 FROM dbo.Aud_Exclusion_Rule r
                  WHERE r.Enabled = 1 AND r.Mode = N'PURGE'
                    AND (r.MatchServer IS NULL OR Aud_CDC_DML_Data.ServerAddress LIKE r.MatchServer)
                    AND (r.MatchDatabase IS NULL OR Aud_CDC_DML_Data.DatabaseName LIKE r.MatchDatabase)
                    AND (r.MatchSchema IS NULL OR Aud_CDC_DML_Data.SchemaName LIKE r.MatchSchema)
                    AND (r.MatchTable IS NULL OR Aud_CDC_DML_Data.TableName LIKE r.MatchTable)
                    AND (r.MatchOperation IS NULL OR Aud_CDC_DML_Data.OperationType LIKE r.MatchOperation)
                    AND (r.MatchLogin IS NULL OR Aud_CDC_DML_Data.LoginName LIKE r.MatchLogin)
                    AND (r.MatchApp IS NULL OR Aud_CDC_DML_Data.AppName LIKE r.MatchApp)
                    AND (r.MatchClientIP IS NULL OR Aud_CDC_DML_Data.ClientIP LIKE r.MatchClientIP));
    SELECT @before - COUNT(*) AS RowsPurged FROM dbo.Aud_CDC_DML_Data;
END
GO

-- Distinct servers, databases, tables, users and applications seen in the captured data.
CREATE PROCEDURE dbo.usp_Aud_RefreshFilterCache
    @Force INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF @Force = 0 AND EXISTS (SELECT 1 FROM dbo.Aud_Filter_Cache WHERE RefreshedDate > DATEADD(MINUTE, -15, GETDATE()))
        RETURN;
    BEGIN TRANSACTION;
    DELETE FROM dbo.Aud_Filter_Cache;
    INSERT INTO dbo.Aud_Filter_Cache (CacheType, Value, RefreshedDate)
    SELECT N'SERVER', ServerAddress, GETDATE() FROM dbo.Aud_CDC_DML_Data WHERE ServerAddress IS NOT NULL GROUP BY ServerAddress
    UNION SELECT N'DATABASE', DatabaseName, GETDATE() FROM dbo.Aud_CDC_DML_Data WHERE DatabaseName IS NOT NULL GROUP BY DatabaseName
    UNION SELECT N'TABLE', SchemaName + N'.' + TableName, GETDATE() FROM dbo.Aud_CDC_DML_Data WHERE TableName IS NOT NULL GROUP BY SchemaName, TableName
    UNION SELECT N'USER', LoginName, GETDATE() FROM dbo.Aud_CDC_DML_Data WHERE LoginName IS NOT NULL GROUP BY LoginName
    UNION SELECT N'USER', server_principal_name, GETDATE() FROM dbo.Aud_Srvr_AuditSpecification_Data WHERE server_principal_name IS NOT NULL GROUP BY server_principal_name
    UNION SELECT N'APP', AppName, GETDATE() FROM dbo.Aud_CDC_DML_Data WHERE AppName IS NOT NULL GROUP BY AppName;
    COMMIT TRANSACTION;
END
GO

CREATE PROCEDURE dbo.usp_Aud_GetFilterCache
    @Force INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF @Force = 1 OR NOT EXISTS (SELECT 1 FROM dbo.Aud_Filter_Cache)
        EXEC dbo.usp_Aud_RefreshFilterCache @Force = 1;
    SELECT CacheType, Value
    FROM dbo.Aud_Filter_Cache
    ORDER BY CacheType, Value;
END
GO

-- Result 1: one page of changes (DML from CDC, other events from the server audit), hidden by enabled HIDE rules; result 2: TotalRows. @Category is the category of usp_Aud_CDC_EventCategories.
CREATE PROCEDURE dbo.usp_Aud_CDC_LogViewer
    @Servers NVARCHAR(MAX) = N'ALL',
    @Dbs NVARCHAR(MAX) = N'ALL',
    @Tables NVARCHAR(MAX) = N'ALL',
    @Ops NVARCHAR(MAX) = N'ALL',
    @Users NVARCHAR(MAX) = N'ALL',
    @Apps NVARCHAR(MAX) = N'ALL',
    @From DATETIME = NULL,
    @To DATETIME = NULL,
    @IncludeArchive BIT = 0,
    @Category NVARCHAR(50) = NULL,
    @SortCol NVARCHAR(50) = N'ChangeDateTime',
    @SortDir NVARCHAR(4) = N'DESC',
    @PageIndex INT = 0,
    @PageSize INT = 50
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #log (RowType NVARCHAR(20), Category NVARCHAR(50), ChangeDateTime DATETIME, ServerAddress NVARCHAR(300), DatabaseName NVARCHAR(256),
                       SchemaName NVARCHAR(256), ObjectName NVARCHAR(256), OperationType NVARCHAR(50), LoginName NVARCHAR(256), ClientIP NVARCHAR(128),
                       HostName NVARCHAR(256), AppName NVARCHAR(256), Before_Values NVARCHAR(MAX), After_Values NVARCHAR(MAX),
                       ChangedColumns NVARCHAR(MAX), StatementText NVARCHAR(MAX));

    INSERT INTO #log
    SELECT N'DML', N'DML', ChangeDateTime, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, LoginName, ClientIP, HostName, AppName,
           Before_Values, After_Values, ChangedColumns, StatementText
    FROM dbo.Aud_CDC_DML_Data
    UNION ALL
    SELECT N'DML', N'DML', ChangeDateTime, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, LoginName, ClientIP, HostName, AppName,
           Before_Values, After_Values, ChangedColumns, StatementText
    FROM dbo.Aud_CDC_DML_Data_Archive
    WHERE @IncludeArchive = 1
    UNION ALL
    SELECT N'AUDIT',
           CASE WHEN action_id IN (N'CR', N'AL', N'DR') THEN N'DDL'
                WHEN action_id IN (N'LGIS', N'LGIF', N'LGO') THEN N'LOGIN'
                WHEN action_id IN (N'G', N'GWG', N'D', N'R') THEN N'PERMISSION'
                WHEN action_id IN (N'SL', N'IN', N'UP', N'DL', N'EX') THEN N'DML'
                ELSE N'OTHER' END,
           server_local_datetime, server_instance_name, database_name, schema_name, object_name, action_id, server_principal_name, client_ip,
           host_name, application_name, NULL, NULL, NULL, statement
    FROM dbo.Aud_Srvr_AuditSpecification_Data;

    DELETE FROM #log
    WHERE NOT ((@Servers = N'ALL' OR N',' + @Servers + N',' LIKE N'%,' + ISNULL(ServerAddress, N'') + N',%')
           AND (@Dbs = N'ALL' OR N',' + @Dbs + N',' LIKE N'%,' + ISNULL(DatabaseName, N'') + N',%')
           AND (@Tables = N'ALL' OR N',' + @Tables + N',' LIKE N'%,' + ISNULL(SchemaName, N'') + N'.' + ISNULL(ObjectName, N'') + N',%'
                OR N',' + @Tables + N',' LIKE N'%,' + ISNULL(ObjectName, N'') + N',%')
           AND (@Ops = N'ALL' OR N',' + @Ops + N',' LIKE N'%,' + ISNULL(OperationType, N'') + N',%')
           AND (@Users = N'ALL' OR N',' + @Users + N',' LIKE N'%,' + ISNULL(LoginName, N'') + N',%')
           AND (@Apps = N'ALL' OR N',' + @Apps + N',' LIKE N'%,' + ISNULL(AppName, N'') + N',%')
           AND (@From IS NULL OR ChangeDateTime >= @From)
           AND (@To IS NULL OR ChangeDateTime <= @To)
           AND (@Category IS NULL OR @Category = N'' OR @Category = N'ALL' OR Category = @Category))
       OR EXISTS (SELECT 1 FROM dbo.Aud_Exclusion_Rule r
                  WHERE r.Enabled = 1 AND r.Mode = N'HIDE'
                    AND (r.MatchServer IS NULL OR #log.ServerAddress LIKE r.MatchServer)
                    AND (r.MatchDatabase IS NULL OR #log.DatabaseName LIKE r.MatchDatabase)
                    AND (r.MatchSchema IS NULL OR #log.SchemaName LIKE r.MatchSchema)
                    AND (r.MatchTable IS NULL OR #log.ObjectName LIKE r.MatchTable)
                    AND (r.MatchOperation IS NULL OR #log.OperationType LIKE r.MatchOperation)
                    AND (r.MatchLogin IS NULL OR #log.LoginName LIKE r.MatchLogin)
                    AND (r.MatchApp IS NULL OR #log.AppName LIKE r.MatchApp)
                    AND (r.MatchClientIP IS NULL OR #log.ClientIP LIKE r.MatchClientIP));

    SELECT RowType, ChangeDateTime, ServerAddress, DatabaseName, SchemaName, ObjectName, OperationType, LoginName, ClientIP, HostName, AppName,
           Before_Values, After_Values, ChangedColumns, StatementText
    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY
                     CASE WHEN @SortDir = N'ASC' THEN CASE @SortCol WHEN N'ServerAddress' THEN ServerAddress WHEN N'DatabaseName' THEN DatabaseName
                          WHEN N'ObjectName' THEN ObjectName WHEN N'OperationType' THEN OperationType WHEN N'LoginName' THEN LoginName
                          WHEN N'AppName' THEN AppName ELSE CONVERT(NVARCHAR(30), ChangeDateTime, 121) END END ASC,
                     CASE WHEN @SortDir <> N'ASC' THEN CASE @SortCol WHEN N'ServerAddress' THEN ServerAddress WHEN N'DatabaseName' THEN DatabaseName
                          WHEN N'ObjectName' THEN ObjectName WHEN N'OperationType' THEN OperationType WHEN N'LoginName' THEN LoginName
                          WHEN N'AppName' THEN AppName ELSE CONVERT(NVARCHAR(30), ChangeDateTime, 121) END END DESC) AS rn
          FROM #log) x
    WHERE x.rn > @PageIndex * @PageSize AND x.rn <= (@PageIndex + 1) * @PageSize
    ORDER BY x.rn;

    SELECT COUNT(*) AS TotalRows FROM #log;
    DROP TABLE #log;
END
GO

-- Every matching row, oldest first, for the spreadsheet export.
CREATE PROCEDURE dbo.usp_Aud_Export
    @Servers NVARCHAR(MAX) = N'ALL',
    @Dbs NVARCHAR(MAX) = N'ALL',
    @Tables NVARCHAR(MAX) = N'ALL',
    @Ops NVARCHAR(MAX) = N'ALL',
    @Users NVARCHAR(MAX) = N'ALL',
    @Apps NVARCHAR(MAX) = N'ALL',
    @From DATETIME = NULL,
    @To DATETIME = NULL,
    @IncludeArchive BIT = 0,
    @Category NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT d.ChangeDateTime, d.ServerAddress, d.DatabaseName, d.SchemaName, d.TableName AS ObjectName, d.OperationType, d.LoginName, d.ClientIP,
           d.HostName, d.AppName, d.PrimaryKey_Values, d.Before_Values, d.After_Values, d.ChangedColumns, d.StatementText
    FROM (SELECT ChangeDateTime, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, LoginName, ClientIP, HostName, AppName,
                 PrimaryKey_Values, Before_Values, After_Values, ChangedColumns, StatementText FROM dbo.Aud_CDC_DML_Data
          UNION ALL
          SELECT ChangeDateTime, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, LoginName, ClientIP, HostName, AppName,
                 PrimaryKey_Values, Before_Values, After_Values, ChangedColumns, StatementText FROM dbo.Aud_CDC_DML_Data_Archive
          WHERE @IncludeArchive = 1) d
    WHERE (@Servers = N'ALL' OR N',' + @Servers + N',' LIKE N'%,' + ISNULL(d.ServerAddress, N'') + N',%')
      AND (@Dbs = N'ALL' OR N',' + @Dbs + N',' LIKE N'%,' + ISNULL(d.DatabaseName, N'') + N',%')
      AND (@Tables = N'ALL' OR N',' + @Tables + N',' LIKE N'%,' + ISNULL(d.SchemaName, N'') + N'.' + ISNULL(d.TableName, N'') + N',%'
           OR N',' + @Tables + N',' LIKE N'%,' + ISNULL(d.TableName, N'') + N',%')
      AND (@Ops = N'ALL' OR N',' + @Ops + N',' LIKE N'%,' + ISNULL(d.OperationType, N'') + N',%')
      AND (@Users = N'ALL' OR N',' + @Users + N',' LIKE N'%,' + ISNULL(d.LoginName, N'') + N',%')
      AND (@Apps = N'ALL' OR N',' + @Apps + N',' LIKE N'%,' + ISNULL(d.AppName, N'') + N',%')
      AND (@From IS NULL OR d.ChangeDateTime >= @From)
      AND (@To IS NULL OR d.ChangeDateTime <= @To)
      AND (@Category IS NULL OR @Category IN (N'', N'ALL', N'DML'))
    ORDER BY d.ChangeDateTime;
END
GO

-- Failed server-audit events (succeeded = 0).
CREATE PROCEDURE dbo.usp_Aud_PermissionDenied
    @Servers NVARCHAR(MAX) = N'ALL',
    @Users NVARCHAR(256) = N'ALL',
    @from DATETIME = NULL,
    @to DATETIME = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT server_local_datetime AS [When],
           CASE WHEN action_id IN (N'LGIF') THEN N'Login failed' ELSE N'Permission denied' END AS [Type],
           server_instance_name AS [Server], database_name AS [Database],
           CASE WHEN schema_name IS NULL OR schema_name = N'' THEN object_name ELSE schema_name + N'.' + object_name END AS [Object],
           action_id AS [Action], server_principal_name AS [Login], client_ip AS ClientIP, host_name AS Host,
           application_name AS App, statement AS [Statement]
    FROM dbo.Aud_Srvr_AuditSpecification_Data
    WHERE succeeded = 0
      AND (@Servers = N'ALL' OR N',' + @Servers + N',' LIKE N'%,' + ISNULL(server_instance_name, N'') + N',%')
      AND (@Users = N'ALL' OR server_principal_name LIKE N'%' + @Users + N'%')
      AND (@from IS NULL OR server_local_datetime >= @from)
      AND (@to IS NULL OR server_local_datetime <= @to)
    ORDER BY server_local_datetime DESC;
END
GO

-- @Rpt_Type: KPI, TREND (@grain DAY or hourly, from @from), TOPTABLES, SOURCE, BYSERVER, BYUSER.
CREATE PROCEDURE dbo.usp_Aud_CDC_Dashboard
    @Rpt_Type NVARCHAR(20),
    @grain NVARCHAR(10) = N'DAY',
    @from DATETIME = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @today DATETIME = CAST(CAST(GETDATE() AS DATE) AS DATETIME);
    IF @from IS NULL SET @from = DATEADD(DAY, -7, @today);

    IF @Rpt_Type = N'KPI'
    BEGIN
        SELECT (SELECT COUNT(*) FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime >= @today) AS EventsToday,
               (SELECT COUNT(*) FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime >= DATEADD(DAY, -7, GETDATE())) AS EventsLast7,
               (SELECT COUNT(DISTINCT JobID) FROM dbo.Aud_CDC_Tracked_Object WHERE ISNULL(IsEnabled, 1) = 1) AS ServersMonitored,
               (SELECT COUNT(DISTINCT JobID) FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime >= DATEADD(HOUR, -24, GETDATE())) AS ServersActive24h,
               (SELECT TOP 1 SchemaName + N'.' + TableName FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime >= DATEADD(DAY, -7, GETDATE())
                GROUP BY SchemaName, TableName ORDER BY COUNT(*) DESC) AS MostActiveTable,
               ISNULL((SELECT TOP 1 COUNT(*) FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime >= DATEADD(DAY, -7, GETDATE())
                       GROUP BY SchemaName, TableName ORDER BY COUNT(*) DESC), 0) AS MostActiveTableCnt,
               (SELECT COUNT(*) FROM dbo.Aud_Srvr_AuditSpecification_Data WHERE action_id IN (N'CR', N'AL', N'DR')
                AND server_local_datetime >= DATEADD(HOUR, -24, GETDATE())) AS Ddl24h;
        RETURN;
    END

    IF @Rpt_Type = N'TREND'
    BEGIN
        SELECT Bucket, SUM(DmlCount) AS DmlCount, SUM(DdlCount) AS DdlCount
        FROM (SELECT CASE WHEN @grain = N'DAY' THEN DATEADD(DAY, DATEDIFF(DAY, 0, ChangeDateTime), 0)
                          ELSE DATEADD(HOUR, DATEDIFF(HOUR, 0, ChangeDateTime), 0) END AS Bucket, 1 AS DmlCount, 0 AS DdlCount
              FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime >= @from
              UNION ALL
              SELECT CASE WHEN @grain = N'DAY' THEN DATEADD(DAY, DATEDIFF(DAY, 0, server_local_datetime), 0)
                          ELSE DATEADD(HOUR, DATEDIFF(HOUR, 0, server_local_datetime), 0) END, 0, 1
              FROM dbo.Aud_Srvr_AuditSpecification_Data WHERE action_id IN (N'CR', N'AL', N'DR') AND server_local_datetime >= @from) t
        GROUP BY Bucket
        ORDER BY Bucket;
        RETURN;
    END

    IF @Rpt_Type = N'TOPTABLES'
    BEGIN
        SELECT TOP 10 SchemaName + N'.' + TableName AS TableName,
               SUM(CASE WHEN OperationType LIKE N'%INSERT%' THEN 1 ELSE 0 END) AS Ins,
               SUM(CASE WHEN OperationType LIKE N'%UPDATE%' THEN 1 ELSE 0 END) AS Upd,
               SUM(CASE WHEN OperationType LIKE N'%DELETE%' THEN 1 ELSE 0 END) AS Del
        FROM dbo.Aud_CDC_DML_Data
        WHERE ChangeDateTime >= @from
        GROUP BY SchemaName, TableName
        ORDER BY COUNT(*) DESC;
        RETURN;
    END

    IF @Rpt_Type = N'SOURCE'
    BEGIN
        -- Source types as the Audit Logs drill-down reads them (AuditController.IsDirectApp).
        SELECT SrcType, COUNT(*) AS Cnt
        FROM (SELECT CASE WHEN AppName IS NULL THEN N'Unknown'
                          WHEN AppName LIKE N'%Management Studio%' OR AppName LIKE N'%SSMS%' OR AppName LIKE N'%Azure Data Studio%'
                            OR AppName LIKE N'%sqlcmd%' THEN N'Direct'
                          ELSE N'Application' END AS SrcType
              FROM dbo.Aud_CDC_DML_Data
              WHERE ChangeDateTime >= @from) t
        GROUP BY SrcType
        ORDER BY COUNT(*) DESC;
        RETURN;
    END

    IF @Rpt_Type = N'BYSERVER'
    BEGIN
        SELECT ISNULL(ServerAddress, N'') AS ServerAddress,
               SUM(CASE WHEN OperationType LIKE N'%INSERT%' THEN 1 ELSE 0 END) AS Inserts,
               SUM(CASE WHEN OperationType LIKE N'%UPDATE%' THEN 1 ELSE 0 END) AS Updates,
               SUM(CASE WHEN OperationType LIKE N'%DELETE%' THEN 1 ELSE 0 END) AS Deletes,
               COUNT(*) AS TotalDML, COUNT(DISTINCT LoginName) AS Users, MAX(ChangeDateTime) AS LastActivity
        FROM dbo.Aud_CDC_DML_Data
        WHERE ChangeDateTime >= @from
        GROUP BY ISNULL(ServerAddress, N'')
        ORDER BY COUNT(*) DESC;
        RETURN;
    END

    IF @Rpt_Type = N'BYUSER'
    BEGIN
        SELECT ISNULL(LoginName, N'(unresolved)') AS LoginName, COUNT(*) AS TotalChanges,
               SUM(CASE WHEN OperationType LIKE N'%INSERT%' THEN 1 ELSE 0 END) AS Inserts,
               SUM(CASE WHEN OperationType LIKE N'%UPDATE%' THEN 1 ELSE 0 END) AS Updates,
               SUM(CASE WHEN OperationType LIKE N'%DELETE%' THEN 1 ELSE 0 END) AS Deletes,
               COUNT(DISTINCT ISNULL(SchemaName, N'') + N'.' + ISNULL(TableName, N'')) AS Tables, MAX(ChangeDateTime) AS LastActivity
        FROM dbo.Aud_CDC_DML_Data
        WHERE ChangeDateTime >= @from
        GROUP BY ISNULL(LoginName, N'(unresolved)')
        ORDER BY COUNT(*) DESC;
    END
END
GO

CREATE PROCEDURE dbo.usp_Aud_CDC_EventCategories
AS
BEGIN
    SET NOCOUNT ON;
    SELECT Category, COUNT(*) AS Cnt
    FROM (SELECT N'DML' AS Category FROM dbo.Aud_CDC_DML_Data
          UNION ALL
          SELECT CASE WHEN action_id IN (N'CR', N'AL', N'DR') THEN N'DDL'
                      WHEN action_id IN (N'LGIS', N'LGIF', N'LGO') THEN N'LOGIN'
                      WHEN action_id IN (N'G', N'GWG', N'D', N'R') THEN N'PERMISSION'
                      WHEN action_id IN (N'SL', N'IN', N'UP', N'DL', N'EX') THEN N'DML'
                      ELSE N'OTHER' END
          FROM dbo.Aud_Srvr_AuditSpecification_Data) t
    GROUP BY Category
    ORDER BY COUNT(*) DESC;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Exclusion_List
AS
BEGIN
    SET NOCOUNT ON;
    SELECT RuleID, RuleName, ISNULL(RuleType, N'FILTER') AS RuleType, ISNULL(Mode, N'HIDE') AS Mode, ISNULL(Enabled, 0) AS Enabled,
           MatchServer, MatchDatabase, MatchSchema, MatchTable, MatchOperation, MatchLogin, MatchApp, MatchClientIP,
           Notes, CreatedBy, CreatedDate, ModifiedDate
    FROM dbo.Aud_Exclusion_Rule
    ORDER BY RuleName;
END
GO

-- @RuleID 0 (or unknown) inserts a rule, otherwise the rule is updated.
CREATE PROCEDURE dbo.usp_Aud_Exclusion_Save
    @RuleID BIGINT = 0,
    @RuleName NVARCHAR(200),
    @RuleType NVARCHAR(50) = N'FILTER',
    @Mode NVARCHAR(20) = N'HIDE',
    @Enabled BIT = 1,
    @MatchServer NVARCHAR(256) = NULL,
    @MatchDatabase NVARCHAR(256) = NULL,
    @MatchSchema NVARCHAR(256) = NULL,
    @MatchTable NVARCHAR(256) = NULL,
    @MatchOperation NVARCHAR(50) = NULL,
    @MatchLogin NVARCHAR(256) = NULL,
    @MatchApp NVARCHAR(256) = NULL,
    @MatchClientIP NVARCHAR(128) = NULL,
    @Notes NVARCHAR(1000) = NULL,
    @CreatedBy NVARCHAR(128) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM dbo.Aud_Exclusion_Rule WHERE RuleID = @RuleID)
        UPDATE dbo.Aud_Exclusion_Rule
        SET RuleName = @RuleName, RuleType = @RuleType, Mode = @Mode, Enabled = @Enabled, MatchServer = @MatchServer,
            MatchDatabase = @MatchDatabase, MatchSchema = @MatchSchema, MatchTable = @MatchTable, MatchOperation = @MatchOperation,
            MatchLogin = @MatchLogin, MatchApp = @MatchApp, MatchClientIP = @MatchClientIP, Notes = @Notes, ModifiedDate = GETDATE()
        WHERE RuleID = @RuleID;
    ELSE
        INSERT INTO dbo.Aud_Exclusion_Rule (RuleName, RuleType, Mode, Enabled, MatchServer, MatchDatabase, MatchSchema, MatchTable,
                                            MatchOperation, MatchLogin, MatchApp, MatchClientIP, Notes, CreatedBy, CreatedDate)
        VALUES (@RuleName, @RuleType, @Mode, @Enabled, @MatchServer, @MatchDatabase, @MatchSchema, @MatchTable,
                @MatchOperation, @MatchLogin, @MatchApp, @MatchClientIP, @Notes, @CreatedBy, GETDATE());
END
GO

CREATE PROCEDURE dbo.usp_Aud_Exclusion_Delete
    @RuleID BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.Aud_Exclusion_Rule WHERE RuleID = @RuleID;
END
GO

-- How many changes of the last 30 days the criteria would match (LIKE patterns, NULL matches anything).
CREATE PROCEDURE dbo.usp_Aud_Exclusion_Preview
    @MatchServer NVARCHAR(256) = NULL,
    @MatchDatabase NVARCHAR(256) = NULL,
    @MatchSchema NVARCHAR(256) = NULL,
    @MatchTable NVARCHAR(256) = NULL,
    @MatchOperation NVARCHAR(50) = NULL,
    @MatchLogin NVARCHAR(256) = NULL,
    @MatchApp NVARCHAR(256) = NULL,
    @MatchClientIP NVARCHAR(128) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT COUNT(*) AS MatchingRows
    FROM dbo.Aud_CDC_DML_Data
    WHERE ChangeDateTime >= DATEADD(DAY, -30, GETDATE())
      AND (@MatchServer IS NULL OR ServerAddress LIKE @MatchServer)
      AND (@MatchDatabase IS NULL OR DatabaseName LIKE @MatchDatabase)
      AND (@MatchSchema IS NULL OR SchemaName LIKE @MatchSchema)
      AND (@MatchTable IS NULL OR TableName LIKE @MatchTable)
      AND (@MatchOperation IS NULL OR OperationType LIKE @MatchOperation)
      AND (@MatchLogin IS NULL OR LoginName LIKE @MatchLogin)
      AND (@MatchApp IS NULL OR AppName LIKE @MatchApp)
      AND (@MatchClientIP IS NULL OR ClientIP LIKE @MatchClientIP);
END
GO

CREATE PROCEDURE dbo.usp_Aud_Alert_List
AS
BEGIN
    SET NOCOUNT ON;
    SELECT AlertRuleID, RuleName, ISNULL(Enabled, 0) AS Enabled, ISNULL(Severity, N'Warning') AS Severity, ISNULL(MatchSource, N'AUDIT') AS MatchSource,
           MatchActionId, MatchStatementLike, MatchObject, MatchDatabase, MatchLogin, MatchSucceeded, NotifyEmail, Notes, CreatedDate
    FROM dbo.Aud_Alert_Rule
    ORDER BY RuleName;
END
GO

-- @AlertRuleID 0 (or unknown) inserts a rule, otherwise the rule is updated.
CREATE PROCEDURE dbo.usp_Aud_Alert_Save
    @AlertRuleID BIGINT = 0,
    @RuleName NVARCHAR(200),
    @Enabled BIT = 1,
    @Severity NVARCHAR(20) = N'Warning',
    @MatchSource NVARCHAR(20) = N'AUDIT',
    @MatchActionId NVARCHAR(100) = NULL,
    @MatchStatementLike NVARCHAR(1000) = NULL,
    @MatchObject NVARCHAR(256) = NULL,
    @MatchDatabase NVARCHAR(256) = NULL,
    @MatchLogin NVARCHAR(256) = NULL,
    @MatchSucceeded BIT = NULL,
    @NotifyEmail NVARCHAR(1000) = NULL,
    @Notes NVARCHAR(1000) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM dbo.Aud_Alert_Rule WHERE AlertRuleID = @AlertRuleID)
        UPDATE dbo.Aud_Alert_Rule
        SET RuleName = @RuleName, Enabled = @Enabled, Severity = @Severity, MatchSource = @MatchSource, MatchActionId = @MatchActionId,
            MatchStatementLike = @MatchStatementLike, MatchObject = @MatchObject, MatchDatabase = @MatchDatabase, MatchLogin = @MatchLogin,
            MatchSucceeded = @MatchSucceeded, NotifyEmail = @NotifyEmail, Notes = @Notes
        WHERE AlertRuleID = @AlertRuleID;
    ELSE
        INSERT INTO dbo.Aud_Alert_Rule (RuleName, Enabled, Severity, MatchSource, MatchActionId, MatchStatementLike, MatchObject,
                                        MatchDatabase, MatchLogin, MatchSucceeded, NotifyEmail, Notes, CreatedDate)
        VALUES (@RuleName, @Enabled, @Severity, @MatchSource, @MatchActionId, @MatchStatementLike, @MatchObject,
                @MatchDatabase, @MatchLogin, @MatchSucceeded, @NotifyEmail, @Notes, GETDATE());
END
GO

CREATE PROCEDURE dbo.usp_Aud_Alert_Delete
    @AlertRuleID BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.Aud_Alert_Log WHERE AlertRuleID = @AlertRuleID;
    DELETE FROM dbo.Aud_Alert_Rule WHERE AlertRuleID = @AlertRuleID;
END
GO

-- Inserts the preset rules whose names are not there yet (disabled until a recipient is set).
CREATE PROCEDURE dbo.usp_Aud_Alert_SeedPresets
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.Aud_Alert_Rule (RuleName, Enabled, Severity, MatchSource, MatchActionId, MatchStatementLike, MatchSucceeded, Notes, CreatedDate)
    SELECT p.RuleName, 0, p.Severity, N'AUDIT', p.ActionId, p.StatementLike, p.Succeeded, p.Notes, GETDATE()
    FROM (SELECT N'Failed login' AS RuleName, N'Warning' AS Severity, N'LGIF' AS ActionId, CAST(NULL AS NVARCHAR(100)) AS StatementLike, CAST(0 AS BIT) AS Succeeded, N'Preset: login failures' AS Notes
          UNION ALL SELECT N'Permission denied', N'Warning', NULL, NULL, CAST(0 AS BIT), N'Preset: any failed audited action'
          UNION ALL SELECT N'Object dropped', N'Critical', N'DR', NULL, NULL, N'Preset: DROP of any object'
          UNION ALL SELECT N'Table truncated', N'Critical', NULL, N'%TRUNCATE TABLE%', NULL, N'Preset: TRUNCATE TABLE statements'
          UNION ALL SELECT N'Permission change', N'Warning', N'G', NULL, NULL, N'Preset: GRANT statements'
          UNION ALL SELECT N'Audit changed', N'Critical', N'AUSC', NULL, NULL, N'Preset: server audit state changed') p
    WHERE NOT EXISTS (SELECT 1 FROM dbo.Aud_Alert_Rule r WHERE r.RuleName = p.RuleName);
END
GO

-- Logs a fired alert for every enabled rule and server-audit event since @RescanFrom not logged yet, then returns the unnotified fired alerts, one row per recipient address.
CREATE PROCEDURE dbo.usp_Aud_Alert_Evaluate
    @RescanFrom DATETIME = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @RescanFrom IS NULL SET @RescanFrom = DATEADD(HOUR, -24, GETDATE());

    INSERT INTO dbo.Aud_Alert_Log (AlertRuleID, FiredDate, EventTime, ServerInstance, DatabaseName, ObjectName, LoginName, ActionId, Succeeded, Statement, Notified)
    SELECT r.AlertRuleID, GETDATE(), e.server_local_datetime, e.server_instance_name, e.database_name, e.object_name, e.server_principal_name,
           e.action_id, e.succeeded, e.statement, 0
    FROM dbo.Aud_Alert_Rule r
    INNER JOIN dbo.Aud_Srvr_AuditSpecification_Data e ON e.server_local_datetime >= @RescanFrom
    WHERE r.Enabled = 1 AND ISNULL(r.MatchSource, N'AUDIT') = N'AUDIT'
      AND (r.MatchActionId IS NULL OR N',' + r.MatchActionId + N',' LIKE N'%,' + RTRIM(e.action_id) + N',%')
      AND (r.MatchStatementLike IS NULL OR e.statement LIKE r.MatchStatementLike)
      AND (r.MatchObject IS NULL OR e.object_name LIKE r.MatchObject)
      AND (r.MatchDatabase IS NULL OR e.database_name LIKE r.MatchDatabase)
      AND (r.MatchLogin IS NULL OR e.server_principal_name LIKE r.MatchLogin)
      AND (r.MatchSucceeded IS NULL OR e.succeeded = r.MatchSucceeded)
      AND NOT EXISTS (SELECT 1 FROM dbo.Aud_Alert_Log l
                      WHERE l.AlertRuleID = r.AlertRuleID AND l.EventTime = e.server_local_datetime
                        AND ISNULL(l.ServerInstance, N'') = ISNULL(e.server_instance_name, N'') AND ISNULL(l.ActionId, N'') = ISNULL(e.action_id, N'')
                        AND ISNULL(l.LoginName, N'') = ISNULL(e.server_principal_name, N'') AND ISNULL(l.ObjectName, N'') = ISNULL(e.object_name, N''));

    INSERT INTO dbo.Aud_Alert_Log (AlertRuleID, FiredDate, EventTime, ServerInstance, DatabaseName, ObjectName, LoginName, ActionId, Succeeded, Statement, Notified)
    SELECT r.AlertRuleID, GETDATE(), d.ChangeDateTime, d.ServerAddress, d.DatabaseName, d.SchemaName + N'.' + d.TableName, d.LoginName,
           d.OperationType, 1, d.StatementText, 0
    FROM dbo.Aud_Alert_Rule r
    INNER JOIN dbo.Aud_CDC_DML_Data d ON d.ChangeDateTime >= @RescanFrom
    WHERE r.Enabled = 1 AND r.MatchSource = N'CDC'
      AND (r.MatchActionId IS NULL OR N',' + r.MatchActionId + N',' LIKE N'%,' + d.OperationType + N',%')
      AND (r.MatchStatementLike IS NULL OR d.StatementText LIKE r.MatchStatementLike)
      AND (r.MatchObject IS NULL OR d.TableName LIKE r.MatchObject)
      AND (r.MatchDatabase IS NULL OR d.DatabaseName LIKE r.MatchDatabase)
      AND (r.MatchLogin IS NULL OR d.LoginName LIKE r.MatchLogin)
      AND NOT EXISTS (SELECT 1 FROM dbo.Aud_Alert_Log l
                      WHERE l.AlertRuleID = r.AlertRuleID AND l.EventTime = d.ChangeDateTime
                        AND ISNULL(l.ServerInstance, N'') = ISNULL(d.ServerAddress, N'') AND ISNULL(l.ActionId, N'') = ISNULL(d.OperationType, N'')
                        AND ISNULL(l.ObjectName, N'') = ISNULL(d.SchemaName + N'.' + d.TableName, N''));

    CREATE TABLE #rest (AlertLogID BIGINT, Rest NVARCHAR(2000));
    INSERT INTO #rest (AlertLogID, Rest)
    SELECT l.AlertLogID, REPLACE(ISNULL(r.NotifyEmail, N''), N';', N',') + N','
    FROM dbo.Aud_Alert_Log l
    INNER JOIN dbo.Aud_Alert_Rule r ON r.AlertRuleID = l.AlertRuleID
    WHERE l.Notified = 0;
    CREATE TABLE #mail (AlertLogID BIGINT, NotifyEmail NVARCHAR(256));
    WHILE EXISTS (SELECT 1 FROM #rest WHERE Rest <> N'')
    BEGIN
        INSERT INTO #mail (AlertLogID, NotifyEmail)
        SELECT AlertLogID, LTRIM(RTRIM(LEFT(Rest, CHARINDEX(N',', Rest) - 1))) FROM #rest WHERE Rest <> N'';
        UPDATE #rest SET Rest = SUBSTRING(Rest, CHARINDEX(N',', Rest) + 1, 4000) WHERE Rest <> N'';
    END

    SELECT l.AlertLogID, NULLIF(m.NotifyEmail, N'') AS NotifyEmail, r.Severity, r.RuleName, l.EventTime, l.ServerInstance, l.DatabaseName,
           l.ObjectName, l.LoginName, l.ActionId, l.Succeeded, l.Statement
    FROM dbo.Aud_Alert_Log l
    INNER JOIN dbo.Aud_Alert_Rule r ON r.AlertRuleID = l.AlertRuleID
    LEFT JOIN #mail m ON m.AlertLogID = l.AlertLogID AND m.NotifyEmail <> N''
    WHERE l.Notified = 0
    ORDER BY l.AlertLogID;
    DROP TABLE #mail;
    DROP TABLE #rest;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Alert_MarkNotified
    @AlertLogID BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.Aud_Alert_Log SET Notified = 1, NotifiedDate = GETDATE() WHERE AlertLogID = @AlertLogID;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Alert_RecentFired
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TOP 200 l.FiredDate, r.Severity, r.RuleName, l.ServerInstance, l.DatabaseName, l.LoginName, l.ActionId, l.Notified
    FROM dbo.Aud_Alert_Log l
    INNER JOIN dbo.Aud_Alert_Rule r ON r.AlertRuleID = l.AlertRuleID
    ORDER BY l.FiredDate DESC, l.AlertLogID DESC;
END
GO

-- Settings live in ApplicationConfiguration (ParameterDetails 'AUDIT_ARCHIVE'); archived rows go to dbo.Aud_CDC_DML_Data_Archive.
CREATE PROCEDURE dbo.usp_Aud_Archive_Setup
    @ArchiveDbName NVARCHAR(128),
    @RetentionDays INT = 365
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'AUDIT_ARCHIVE';
    INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'ArchiveDbName', @ArchiveDbName, N'AUDIT_ARCHIVE');
    INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'RetentionDays', CAST(@RetentionDays AS NVARCHAR(20)), N'AUDIT_ARCHIVE');
END
GO

-- Moves captured changes older than the retention period to the archive table; returns RowsMoved.
CREATE PROCEDURE dbo.usp_Aud_Archive_Move
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @days INT = ISNULL((SELECT TOP 1 CAST(val AS INT) FROM dbo.ApplicationConfiguration
                                WHERE ParameterDetails = N'AUDIT_ARCHIVE' AND Keys = N'RetentionDays'), 365);
    DECLARE @cutoff DATETIME = DATEADD(DAY, -@days, GETDATE());
    DECLARE @moved BIGINT;

    SELECT @moved = COUNT(*) FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime < @cutoff;
    BEGIN TRANSACTION;
    INSERT INTO dbo.Aud_CDC_DML_Data_Archive (RowID, JobID, ServerAddress, DatabaseName, SchemaName, TableName, CaptureInstance, OperationType,
                                              Change_LSN, Seq_Val, ChangeDateTime, PrimaryKey_Values, Before_Values, After_Values, ChangedColumns,
                                              LoginName, ClientIP, HostName, AppName, StatementText, RowHash, ArchivedDate)
    SELECT RowID, JobID, ServerAddress, DatabaseName, SchemaName, TableName, CaptureInstance, OperationType,
           Change_LSN, Seq_Val, ChangeDateTime, PrimaryKey_Values, Before_Values, After_Values, ChangedColumns,
           LoginName, ClientIP, HostName, AppName, StatementText, RowHash, GETDATE()
    FROM dbo.Aud_CDC_DML_Data
    WHERE ChangeDateTime < @cutoff;
    DELETE FROM dbo.Aud_CDC_DML_Data WHERE ChangeDateTime < @cutoff;
    INSERT INTO dbo.Aud_Archive_Log (RunDate, CutoffDate, RowsMoved) VALUES (GETDATE(), @cutoff, @moved);
    COMMIT TRANSACTION;

    SELECT @moved AS RowsMoved;
END
GO

-- Archives at most once a day, and only when an archive is set up.
CREATE PROCEDURE dbo.usp_Aud_Archive_Move_IfDue
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'AUDIT_ARCHIVE' AND Keys = N'ArchiveDbName')
        RETURN;
    IF EXISTS (SELECT 1 FROM dbo.Aud_Archive_Log WHERE RunDate > DATEADD(HOUR, -24, GETDATE()))
        RETURN;
    EXEC dbo.usp_Aud_Archive_Move;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Archive_Stats
AS
BEGIN
    SET NOCOUNT ON;
    SELECT (SELECT TOP 1 val FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'AUDIT_ARCHIVE' AND Keys = N'ArchiveDbName') AS ArchiveDbName,
           (SELECT TOP 1 CAST(val AS INT) FROM dbo.ApplicationConfiguration WHERE ParameterDetails = N'AUDIT_ARCHIVE' AND Keys = N'RetentionDays') AS RetentionDays,
           (SELECT MAX(RunDate) FROM dbo.Aud_Archive_Log) AS LastArchiveRun,
           (SELECT COUNT(*) FROM dbo.Aud_CDC_DML_Data) AS LiveRows,
           (SELECT COUNT(*) FROM dbo.Aud_CDC_DML_Data_Archive) AS ArchiveRows,
           (SELECT MIN(ChangeDateTime) FROM dbo.Aud_CDC_DML_Data_Archive) AS ArchiveOldest,
           (SELECT MAX(ChangeDateTime) FROM dbo.Aud_CDC_DML_Data_Archive) AS ArchiveNewest;
    SELECT TOP 20 RunDate, ISNULL(RowsMoved, 0) AS RowsMoved, CutoffDate
    FROM dbo.Aud_Archive_Log
    ORDER BY RunDate DESC;
END
GO

-- Seals unsealed changes in RowID order: RowHash = SHA2_256(hex of the previous RowHash + the row's content).
CREATE PROCEDURE dbo.usp_Aud_Seal_Chain
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @id BIGINT;
    DECLARE @prev VARBINARY(32);
    SELECT TOP 1 @prev = RowHash
    FROM (SELECT RowID, RowHash FROM dbo.Aud_CDC_DML_Data WHERE RowHash IS NOT NULL
          UNION ALL SELECT RowID, RowHash FROM dbo.Aud_CDC_DML_Data_Archive WHERE RowHash IS NOT NULL) c
    ORDER BY RowID DESC;
    SELECT @id = MIN(RowID) FROM dbo.Aud_CDC_DML_Data WHERE RowHash IS NULL;
    WHILE @id IS NOT NULL
    BEGIN
        UPDATE dbo.Aud_CDC_DML_Data
        SET RowHash = HASHBYTES('SHA2_256', CAST(CONCAT(CONVERT(NVARCHAR(64), @prev, 2), N'|', RowID, N'|', JobID, N'|', ServerAddress, N'|', DatabaseName, N'|',
                      SchemaName, N'|', TableName, N'|', OperationType, N'|', CONVERT(NVARCHAR(30), ChangeDateTime, 121), N'|', PrimaryKey_Values, N'|',
                      Before_Values, N'|', After_Values) AS VARBINARY(MAX)))
        WHERE RowID = @id;
        SELECT @prev = RowHash FROM dbo.Aud_CDC_DML_Data WHERE RowID = @id;
        SELECT @id = MIN(RowID) FROM dbo.Aud_CDC_DML_Data WHERE RowHash IS NULL AND RowID > @id;
    END
END
GO

-- Recomputes the chain over sealed rows, live and archived, between @FromID and @ToID; Status OK, BROKEN or EMPTY.
CREATE PROCEDURE dbo.usp_Aud_Verify_Chain
    @FromID BIGINT = NULL,
    @ToID BIGINT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @id BIGINT, @prev VARBINARY(32), @expected VARBINARY(32), @actual VARBINARY(32);
    DECLARE @checked BIGINT = 0, @bad BIGINT = NULL;
    CREATE TABLE #chain (RowID BIGINT, JobID UNIQUEIDENTIFIER, ServerAddress NVARCHAR(300), DatabaseName NVARCHAR(256), SchemaName NVARCHAR(256),
                         TableName NVARCHAR(256), OperationType NVARCHAR(20), ChangeDateTime DATETIME, PrimaryKey_Values NVARCHAR(MAX),
                         Before_Values NVARCHAR(MAX), After_Values NVARCHAR(MAX), RowHash VARBINARY(32));
    INSERT INTO #chain
    SELECT RowID, JobID, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, ChangeDateTime, PrimaryKey_Values, Before_Values, After_Values, RowHash
    FROM dbo.Aud_CDC_DML_Data
    UNION ALL
    SELECT RowID, JobID, ServerAddress, DatabaseName, SchemaName, TableName, OperationType, ChangeDateTime, PrimaryKey_Values, Before_Values, After_Values, RowHash
    FROM dbo.Aud_CDC_DML_Data_Archive;
    IF @FromID IS NULL SELECT @FromID = MIN(RowID) FROM #chain WHERE RowHash IS NOT NULL;
    IF @ToID IS NULL SELECT @ToID = MAX(RowID) FROM #chain WHERE RowHash IS NOT NULL;
    SELECT @prev = RowHash FROM #chain
    WHERE RowID = (SELECT MAX(RowID) FROM #chain WHERE RowID < @FromID AND RowHash IS NOT NULL);
    SELECT @id = MIN(RowID) FROM #chain WHERE RowID >= @FromID AND RowID <= @ToID AND RowHash IS NOT NULL;
    WHILE @id IS NOT NULL AND @bad IS NULL
    BEGIN
        SELECT @actual = RowHash,
               @expected = HASHBYTES('SHA2_256', CAST(CONCAT(CONVERT(NVARCHAR(64), @prev, 2), N'|', RowID, N'|', JobID, N'|', ServerAddress, N'|', DatabaseName, N'|',
                      SchemaName, N'|', TableName, N'|', OperationType, N'|', CONVERT(NVARCHAR(30), ChangeDateTime, 121), N'|', PrimaryKey_Values, N'|',
                      Before_Values, N'|', After_Values) AS VARBINARY(MAX)))
        FROM #chain WHERE RowID = @id;
        SET @checked = @checked + 1;
        IF @expected <> @actual SET @bad = @id;
        SET @prev = @actual;
        SELECT @id = MIN(RowID) FROM #chain WHERE RowID > @id AND RowID <= @ToID AND RowHash IS NOT NULL;
    END
    SELECT CASE WHEN @checked = 0 THEN N'EMPTY' WHEN @bad IS NULL THEN N'OK' ELSE N'BROKEN' END AS Status,
           @checked AS RowsChecked, @bad AS FirstBadRowID, ISNULL(@FromID, 0) AS VerifiedFrom, ISNULL(@ToID, 0) AS VerifiedTo, GETDATE() AS VerifiedAt;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Compliance_Regulations
AS
BEGIN
    SET NOCOUNT ON;
    SELECT Regulation FROM (SELECT N'GDPR' AS Regulation UNION ALL SELECT N'HIPAA' UNION ALL SELECT N'PCI DSS'
                            UNION ALL SELECT N'SOX' UNION ALL SELECT N'ISO 27001') r
    ORDER BY Regulation;
END
GO

-- Tracked tables whose name hints at data the regulation covers, not yet in its scope.
CREATE PROCEDURE dbo.usp_Aud_Compliance_ScanSuggest
    @Regulation NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DISTINCT t.DatabaseName, t.SchemaName, t.TableName, @Regulation AS Regulation, k.Word AS MatchedBy
    FROM dbo.Aud_CDC_Tracked_Object t
    INNER JOIN (SELECT N'GDPR' AS Reg, N'customer' AS Word UNION ALL SELECT N'GDPR', N'person' UNION ALL SELECT N'GDPR', N'contact'
                UNION ALL SELECT N'GDPR', N'email' UNION ALL SELECT N'GDPR', N'address' UNION ALL SELECT N'GDPR', N'user'
                UNION ALL SELECT N'HIPAA', N'patient' UNION ALL SELECT N'HIPAA', N'medical' UNION ALL SELECT N'HIPAA', N'diagnos'
                UNION ALL SELECT N'HIPAA', N'prescription' UNION ALL SELECT N'HIPAA', N'health'
                UNION ALL SELECT N'PCI DSS', N'card' UNION ALL SELECT N'PCI DSS', N'payment' UNION ALL SELECT N'PCI DSS', N'transaction'
                UNION ALL SELECT N'SOX', N'ledger' UNION ALL SELECT N'SOX', N'invoice' UNION ALL SELECT N'SOX', N'account'
                UNION ALL SELECT N'SOX', N'journal' UNION ALL SELECT N'SOX', N'financ'
                UNION ALL SELECT N'ISO 27001', N'user' UNION ALL SELECT N'ISO 27001', N'login' UNION ALL SELECT N'ISO 27001', N'permission'
                UNION ALL SELECT N'ISO 27001', N'role') k
        ON k.Reg = @Regulation AND t.TableName LIKE N'%' + k.Word + N'%'
    WHERE NOT EXISTS (SELECT 1 FROM dbo.Aud_Compliance_Scope s
                      WHERE s.Regulation = @Regulation AND s.DatabaseName = t.DatabaseName AND s.TableName = t.TableName
                        AND ISNULL(s.SchemaName, t.SchemaName) = t.SchemaName)
    ORDER BY t.DatabaseName, t.SchemaName, t.TableName;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Compliance_AddScope
    @Regulation NVARCHAR(50),
    @DatabaseName NVARCHAR(256),
    @SchemaName NVARCHAR(256) = NULL,
    @TableName NVARCHAR(256),
    @Notes NVARCHAR(1000) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM dbo.Aud_Compliance_Scope
                   WHERE Regulation = @Regulation AND DatabaseName = @DatabaseName AND TableName = @TableName
                     AND ISNULL(SchemaName, N'') = ISNULL(@SchemaName, N''))
        INSERT INTO dbo.Aud_Compliance_Scope (Regulation, DatabaseName, SchemaName, TableName, Notes, CreatedDate)
        VALUES (@Regulation, @DatabaseName, @SchemaName, @TableName, @Notes, GETDATE());
END
GO

CREATE PROCEDURE dbo.usp_Aud_Compliance_ScopeList
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ScopeID, Regulation, DatabaseName, SchemaName, TableName, Notes, CreatedDate
    FROM dbo.Aud_Compliance_Scope
    ORDER BY Regulation, DatabaseName, SchemaName, TableName;
END
GO

CREATE PROCEDURE dbo.usp_Aud_Compliance_ScopeDelete
    @ScopeID BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.Aud_Compliance_Scope WHERE ScopeID = @ScopeID;
END
GO

-- Per regulation: tables in scope and the changes made to them in the last 30 days.
CREATE PROCEDURE dbo.usp_Aud_Compliance_Summary
AS
BEGIN
    SET NOCOUNT ON;
    SELECT s.Regulation, COUNT(DISTINCT s.ScopeID) AS InScopeObjects, COUNT(d.RowID) AS Changes,
           COUNT(DISTINCT d.LoginName) AS DistinctUsers, MAX(d.ChangeDateTime) AS LastChange
    FROM dbo.Aud_Compliance_Scope s
    LEFT JOIN dbo.Aud_CDC_DML_Data d
        ON d.DatabaseName = s.DatabaseName AND d.TableName = s.TableName AND (s.SchemaName IS NULL OR d.SchemaName = s.SchemaName)
       AND d.ChangeDateTime >= DATEADD(DAY, -30, GETDATE())
    GROUP BY s.Regulation
    ORDER BY s.Regulation;
END
GO
