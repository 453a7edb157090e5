-- Repository database SQLPlanner_Compact_DB: views.
-- Server labels follow the code's own pattern: ServerAddress + ' | ' + JobName.

CREATE VIEW dbo.vw_get_server_address
AS
SELECT A.JobID, A.ServerAddress + N' | ' + ISNULL(J.JobName, N'') AS ServerAddress
FROM dbo.AlertMe A
INNER JOIN dbo.JobMaster J ON J.JobID = A.JobID
WHERE A.IsDeleted = 0 AND J.IsDeleted = 0
GO

CREATE VIEW dbo.vw_get_Agent_Job_server_address
AS
SELECT A.JobID, A.ServerAddress + N' | ' + ISNULL(J.JobName, N'') AS ServerAddress
FROM dbo.AlertMe A
INNER JOIN dbo.JobMaster J ON J.JobID = A.JobID
WHERE A.IsDeleted = 0 AND J.IsDeleted = 0
GO

CREATE VIEW dbo.vw_getUniqueSeverNames_WithMaintJob
AS
SELECT B.JobID, B.ServerAddress
FROM dbo.BackupJobConfiguration B
INNER JOIN dbo.JobMaster J ON J.JobID = B.JobID
WHERE B.IsDeleted = 0 AND J.IsDeleted = 0
UNION
SELECT I.JobID, I.ServerAddress
FROM dbo.Index_Shrink_Stats I
INNER JOIN dbo.JobMaster J ON J.JobID = I.JobID
WHERE I.IsDeleted = 0 AND J.IsDeleted = 0
UNION
SELECT D.JobID, D.ServerAddress
FROM dbo.DB_Scripter D
INNER JOIN dbo.JobMaster J ON J.JobID = D.JobID
WHERE D.IsDeleted = 0 AND J.IsDeleted = 0
GO

CREATE VIEW dbo.vw_get_cust_details
AS
SELECT Cust_ID, Cust_Name AS CustName
FROM dbo.Customer_Info_Holding_Server
GO

CREATE VIEW dbo.vw_get_all_SNOW_Status_master_record
AS
SELECT Ticket_Status_ID, _Description
FROM dbo.ITSM_Status_Master
GO

-- Ticket_Status holds the ServiceNow state value; the UI shows and filters by its description.
CREATE VIEW dbo.vw_get_ITSM_Tkt_Details_ForUI
AS
SELECT H.ID, H.ServerName, H.Alert_Category_Name, H.Last_Tkt_Create_DateTime, H.Email_Msg,
       ISNULL(S._Description, H.Ticket_Status) AS Ticket_Status,
       H.Ticket_ITSM_SysID, H.Ticket_Last_UpdatedOn, H.ServerType_SQL_Win, H.IncidentID
FROM dbo.ITSM_Ticket_Created_History H
LEFT JOIN dbo.ITSM_Status_Master S ON S.Ticket_Status_ID = H.Ticket_Status
GO

CREATE VIEW dbo.vw_get_ITSM_tkt_list_with_Status
AS
SELECT ID, Ticket_ITSM_SysID
FROM dbo.ITSM_Ticket_Created_History
WHERE Ticket_ITSM_SysID IS NOT NULL AND Ticket_ITSM_SysID <> N''
GO

-- The Remove Server page: every monitored Windows server, and every excluded one (IsActive; excluding deletes its monitored row).
CREATE VIEW dbo.vw_Get_ExcludedServers_List
AS
SELECT M.ServerGuid, M.Name, M.DNSHostName, CAST(0 AS BIT) AS IsActive
FROM dbo.MonitoredServers M
WHERE NOT EXISTS (SELECT 1 FROM dbo.ExcludedServers E WHERE E.DNSHostName = M.DNSHostName)
UNION ALL
SELECT CAST(NULL AS NVARCHAR(100)) AS ServerGuid, ServerName AS Name, DNSHostName, IsActive
FROM dbo.ExcludedServers
GO

CREATE VIEW dbo.vw_select_server_to_monitor_event_log
AS
SELECT M.ServerGuid, M.Name, M.DNSHostName, S.IPAddress,
       CAST(CASE WHEN S.ServerGuid IS NULL THEN 0 ELSE 1 END AS BIT) AS IsSelected
FROM dbo.MonitoredServers M
LEFT JOIN dbo.SelectedServers_ToMonitor_EventLog S ON S.ServerGuid = M.ServerGuid
WHERE M.IsEnabled = 1
GO

-- Latest reading per server and drive.
CREATE VIEW dbo.vw_win_all_server_storage_info
AS
SELECT D.ServerGuid, ISNULL(M.Name, D.ServerGuid) AS ServerName, D.DiskDriveName,
       D.FullSizeGB, D.UsedSpaceGB, D.FreeSpaceGB, D.Timestamp
FROM dbo.Disk_Space_Usage D
LEFT JOIN dbo.MonitoredServers M ON M.ServerGuid = D.ServerGuid
WHERE D.Timestamp = (SELECT MAX(X.Timestamp) FROM dbo.Disk_Space_Usage X
                     WHERE X.ServerGuid = D.ServerGuid AND X.DiskDriveName = D.DiskDriveName)
GO
