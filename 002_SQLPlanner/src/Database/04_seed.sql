-- Repository database SQLPlanner_Compact_DB: the first rows a new install needs.

-- Mail goes by Database Mail (mode 'DBMAIL'): msdb.dbo.sp_send_dbmail on the SQL Server named in SMTP,
-- logged in as USER with PASS (CryptoEngine.Encrypt of the password under CryptoEngine:EncryptionKey
-- "planner-local-key-2026", the key of the shipped appsettings.json files); PORT is the mail profile.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'DEFAULT_OR_PUBLIC', N'DBMAIL', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'SMTP', N'127.0.0.1', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PORT', N'SQLPlanner', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'USER', N'sa', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PASS', N'tfiXy80PCAbcnQDkZAc+Y2sSgBclOwm6YzcFLVbWcdTCu2r9iGywDmk2WP8HeEy7M9XoiA/Lr9wTRAXB2763Dw==', N'EMAILSETTING');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'SSL_REQUIRED', N'0', N'EMAILSETTING');

-- The job runner (004) writes the outcome of its licence check here at every start.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'LIC_INFO_FRM_CONSOLE_APP', NULL, N'LIC_INFO');

-- Licence placeholder: TrialLicenseService writes a 30-day trial into this row when ParameterDetails is 'NA'.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'LIC_Config', NULL, N'NA');

-- Install-date marker that TrialLicenseService.UpdateInstallDateAsync fills on first login (it only updates, never inserts).
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe');

-- Settings the code saves with UPDATE only, so each needs its row from the start.
-- Event-log warnings (EventLogService): the flag is kept in Keys, '0' off.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'0', NULL, N'OS_SERVER_EVENT_LOG_WARNING_INFO');
-- Settings page, application settings (SettingsService.SaveAppConfigAsync, which always writes 20 and 1 for the first two).
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'DISPLAY_TOP_N_QRY', N'20', N'HEALTH_ANALYSIS');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'TRACK_QUERY_GREATER_THAN_N_SEC', N'1', N'HEALTH_ANALYSIS');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'DBSCRIPTSFILEPATH', NULL, N'DIRECTORY_TO_SAVE_SCRIPT_FILE');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'ENABLE_IF_DISABLED_XP_CMDSHELL', N'0', N'DELETE_EXT_EVENT_OLD_FILE_USING_XP_CMD_SHELL');
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'AO_SECONDARY_LAG_SECONDS_THRESHOLD');
-- Settings page, mail: the Elastic Email API key (mode DEFAULT).
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'ElasticMailAPI', NULL, N'EMAILSETTING');
-- Settings page, satellite server: database name in Keys, server name in val.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'SATELLITE_SERVER');
-- Index/shrink job: days of monitoring data the purge keeps (10 when unset).
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (N'PURGE_OLD_MONITORING_DATA', N'10', NULL);
-- Free registration (RegistrationService) sets YES here.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'IS_SQLPLANNER_REGISTERED');
-- The job runner (004) writes here when the licensed server count is exceeded.
INSERT INTO dbo.ApplicationConfiguration (Keys, val, ParameterDetails) VALUES (NULL, NULL, N'LICENCE_EXCEEDED_INFO');

-- Administrator: user admin, initial password Admin#2026 (encrypted as above).
INSERT INTO dbo.Application_User (UserName, Pwd, FavouriteServer, Email, Is_AdminGroup) VALUES (N'admin', N'PZ49qT3pj1aiEVRjkBcajJg4yidgY9oNiNauQ5fOfPW1hAbyBd22o+03MZvEdwsXQq2A69hKTE6DI/m2tE8JZg==', N'', N'admin@localhost', 1);

-- Server-level audit action groups the audit job form offers, by the form's categories (DDL, LOGIN, OPERATION, SECURITY).
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'DDL', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_CHANGE_GROUP', N'A database is created, altered or dropped.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'DDL', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_OBJECT_CHANGE_GROUP', N'CREATE, ALTER or DROP on a database object such as a schema.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'DDL', N'SRVR_LVL_ACTION_GROUP_NAME', N'SCHEMA_OBJECT_CHANGE_GROUP', N'CREATE, ALTER or DROP on a schema object (table, view, procedure, function, ...).');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'DDL', N'SRVR_LVL_ACTION_GROUP_NAME', N'SERVER_OBJECT_CHANGE_GROUP', N'CREATE, ALTER or DROP on a server object (endpoint, linked server, credential, ...).');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'LOGIN', N'SRVR_LVL_ACTION_GROUP_NAME', N'SUCCESSFUL_LOGIN_GROUP', N'A principal logged in to the server.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'LOGIN', N'SRVR_LVL_ACTION_GROUP_NAME', N'FAILED_LOGIN_GROUP', N'A login attempt failed.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'LOGIN', N'SRVR_LVL_ACTION_GROUP_NAME', N'LOGOUT_GROUP', N'A principal logged out of the server.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'LOGIN', N'SRVR_LVL_ACTION_GROUP_NAME', N'SUCCESSFUL_DATABASE_AUTHENTICATION_GROUP', N'A contained database user logged in to a database.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'LOGIN', N'SRVR_LVL_ACTION_GROUP_NAME', N'FAILED_DATABASE_AUTHENTICATION_GROUP', N'A contained database user failed to log in to a database.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'BACKUP_RESTORE_GROUP', N'A BACKUP or RESTORE command was issued.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'DBCC_GROUP', N'A DBCC command was issued.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_OPERATION_GROUP', N'A database operation such as a checkpoint or a query notification subscription.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'SERVER_OPERATION_GROUP', N'A server setting, resource or external access changed (ALTER SERVER CONFIGURATION, sp_configure, ...).');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'SERVER_STATE_CHANGE_GROUP', N'The SQL Server service state changed.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'TRACE_CHANGE_GROUP', N'A statement checked for the ALTER TRACE permission.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'OPERATION', N'SRVR_LVL_ACTION_GROUP_NAME', N'AUDIT_CHANGE_GROUP', N'An audit or audit specification was created, altered or dropped.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'SERVER_ROLE_MEMBER_CHANGE_GROUP', N'A login was added to or removed from a fixed server role.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_ROLE_MEMBER_CHANGE_GROUP', N'A login was added to or removed from a database role.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'SERVER_PRINCIPAL_CHANGE_GROUP', N'A server principal was created, altered or dropped.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_PRINCIPAL_CHANGE_GROUP', N'A database principal (user, role, application role) was created, altered or dropped.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'SERVER_PERMISSION_CHANGE_GROUP', N'GRANT, REVOKE or DENY of a server-wide permission.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_PERMISSION_CHANGE_GROUP', N'GRANT, REVOKE or DENY of a database permission.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'SCHEMA_OBJECT_PERMISSION_CHANGE_GROUP', N'GRANT, REVOKE or DENY on a schema object.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'DATABASE_OWNERSHIP_CHANGE_GROUP', N'The owner of a database changed.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'SCHEMA_OBJECT_OWNERSHIP_CHANGE_GROUP', N'The owner of a schema object changed.');
INSERT INTO dbo.Aud_Setting_For_App (Category, SettingType, Action_group_name, Aud_Grp_Description) VALUES (N'SECURITY', N'SRVR_LVL_ACTION_GROUP_NAME', N'LOGIN_CHANGE_PASSWORD_GROUP', N'A login password was changed.');

-- Root cause and remedy per alert category the alert form offers (AlertController.BuildThresholdSpecs).
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'CPU', N'SQL Server CPU use stayed above the threshold: expensive queries, missing indexes, plan regressions or parallelism.', N'Find the top CPU queries, tune or index them, check MAXDOP and cost threshold for parallelism.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'RAM', N'Memory in use stayed above the threshold of physical memory.', N'Check max server memory, memory grants and other processes on the host; add memory if the load needs it.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'DISKDRIVE', N'A drive is fuller than the threshold.', N'Free space (old backups, logs), grow the volume or move files to another drive.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'SQLLOGERROR', N'Errors were written to the SQL Server error log.', N'Read the error log entries and act on each error.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'MDFSIZE', N'A data file has less free space than the threshold.', N'Grow the data file or its drive, or archive and purge data.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'LDFSIZE', N'A log file has less free space than the threshold.', N'Back up the log (full recovery), find open transactions, grow the log if needed.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'CONNECTIVITY', N'The SQL Server instance could not be reached.', N'Check the SQL Server service, the network, the firewall and the login used for monitoring.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'DEADLOCK', N'Sessions deadlocked or were blocked longer than the threshold.', N'Read the deadlock and blocking details, shorten transactions, access objects in one order, add indexes.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'BLOCKING', N'Sessions deadlocked or were blocked longer than the threshold.', N'Read the deadlock and blocking details, shorten transactions, access objects in one order, add indexes.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'FULL_BACKUP_MISSING_ALERT_ONLY', N'A database has no full backup within the set days.', N'Check the backup job and run a full backup.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'DIFF_BACKUP_MISSING_ALERT_ONLY', N'A database has no differential backup within the set hours.', N'Check the backup job and run a differential backup.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'LOG_BACKUP_MISSING_ALERT_ONLY', N'A database in full recovery has no log backup within the set minutes.', N'Check the log backup job and run a log backup.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'DATABASE_IO_LATENCY', N'Reads or writes of database files are slow.', N'Check the storage, the file placement and the queries causing heavy IO.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'IO_TAKING_LONGER_THAN_15_SECONDS', N'SQL Server logged IO requests taking longer than 15 seconds.', N'Check the storage subsystem, drivers and paths for faults or saturation.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'CORRUPTION ERROR', N'SQL Server logged a corruption error (823, 824, 825).', N'Run DBCC CHECKDB, check the storage and restore from backup if needed.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'OPERATING SYSTEM ERROR', N'SQL Server logged an operating system error.', N'Read the error code, check file access, disk and permissions.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'FATAL ERROR', N'SQL Server logged a fatal error (severity 20 and above).', N'Read the error log and the Windows event log; contact support if it repeats.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'SEVERE ERROR', N'SQL Server logged a severe error (severity 17 to 19).', N'Read the error log entry and act on the resource it names.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'MEMORY PRESSURE', N'SQL Server reported memory pressure.', N'Check max server memory, large memory grants and other processes using memory.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'INVALID_LOGIN', N'Logins failed repeatedly.', N'Check the login names and sources; block unknown sources and fix stale passwords in applications.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'SERVER_REBOOTED', N'The SQL Server instance restarted.', N'Find the cause of the restart in the error log and the Windows event log.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'AGENT JOB FAILED', N'A SQL Agent job failed.', N'Read the failed step''s message in the job history, fix its cause and run the job again.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'ALWAYSON_SECONDARY_LAG_DELAY', N'An availability group secondary is behind the primary.', N'Check the network, the redo queue and the load on the secondary.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'SQL_SERVER_FAILOVER', N'The instance or an availability group failed over.', N'Find the cause of the failover and check the applications reconnected.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'AO_SUSPENDED_FROM_REASONS', N'Data movement of an availability database is suspended.', N'Read the suspend reason, fix it and resume data movement.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'MISSING LOG BLOCK IN ALWAYS ON DB', N'An availability database reported a missing log block.', N'Check the log on the secondary; reseed the database if it cannot catch up.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'OFFLINE_DB', N'A database is not online.', N'Check the database state and the error log, bring the database online.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'BUFFER_CACHE_HIT_RATIO_LOW', N'The buffer cache hit ratio is below the threshold.', N'Add memory or reduce the queries reading large amounts of data.');
INSERT INTO dbo.Alert_Category_Master (CategoryName, Root_Cause, Remedy) VALUES (N'HIGH_VLF', N'A log file has too many or too large virtual log files.', N'Shrink and regrow the log in fixed-size steps with a sensible autogrowth.');

-- Alert categories that may raise an ITSM ticket (usp_detect_frm_all_server_create_ITSM_New_tkt), switched on in ITSM > Ticket Rules:
-- SQL, the ThresholdCategoryName the alert checks write to Alert_Session_Data_Found; WIN, those of Alert_Session_Data_Found_Warning_Critical.
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'CPU', N'SQL Server CPU use at or above the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'RAM', N'Memory in use at or above the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'DISKDRIVE', N'A drive is fuller than the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'CONNECTIVITY', N'The SQL Server instance is not reachable.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SQLLOGERROR', N'Errors were written to the SQL Server error log.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'MDFSIZE', N'A data file has less free space than the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'LDFSIZE', N'A log file has less free space than the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'OFFLINE_DB', N'A database is offline.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SUSPECT_DB', N'A database is suspect.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'EMERGENCY_DB', N'A database is in emergency mode.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'RECOVERING_DB', N'A database is recovering.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'RECOVERY_PENDING_DB', N'A database is recovery pending.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'DEADLOCK', N'Deadlocks occurred.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'BLOCKING', N'A session was blocked longer than the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'INVALID_LOGIN', N'The error log shows failed logins.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'IO_TAKING_LONGER_THAN_15_SECONDS', N'The error log shows IO requests taking longer than 15 seconds.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'FATAL ERROR', N'The error log shows a fatal error (severity 20 and above).', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SEVERE ERROR', N'The error log shows a severe error (severity 17 to 19).', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'CORRUPTION ERROR', N'The error log shows a corruption error (823, 824, 825).', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'MEMORY PRESSURE', N'The error log shows memory pressure.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'OPERATING SYSTEM ERROR', N'The error log shows an operating system error.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'MISSING LOG BLOCK IN ALWAYS ON DB', N'The error log shows a missing log block in an availability database.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SQL_SERVER_FAILOVER', N'The instance or an availability group failed over.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SERVER_REBOOTED', N'The SQL Server instance restarted.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'BACKUP_FAILED', N'A backup failed.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'DATABASE_IO_LATENCY', N'Reads or writes of a database file are slower than the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'BUFFER_CACHE_HIT_RATIO_LOW', N'The buffer cache hit ratio is below the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'HIGH_VLF', N'A log file has more virtual log files than the threshold.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SQL_SERVER_AUDIT_EVENTS', N'A server audit is not running.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'AGENT JOB FAILED', N'A SQL Agent job failed.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'FULL_BACKUP_MISSING_ALERT_ONLY', N'A database has no full backup within the set days.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'DIFF_BACKUP_MISSING_ALERT_ONLY', N'A database has no differential backup within the set hours.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'LOG_BACKUP_MISSING_ALERT_ONLY', N'A database has no log backup within the set minutes.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'ALWAYSON_SECONDARY_LAG_DELAY', N'An availability group secondary is behind the primary.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'AO_SUSPENDED_FROM_REASONS', N'Data movement of an availability database is suspended.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'AZ_SQL_DB_CONNECTION_FAILED', N'An Azure SQL database refused a connection.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'AZ_SQL_DB_THROTTLED', N'An Azure SQL database is at its resource limit.', N'SQL', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'CPU', N'Windows server CPU use above the threshold.', N'WIN', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'MEMORY', N'Windows server memory use above the threshold.', N'WIN', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'DISK_STORAGE', N'A Windows server drive has less free space than the threshold.', N'WIN', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'SERVER_DOWN', N'The Windows server is down.', N'WIN', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'ServiceName', N'A monitored Windows service is not running.', N'WIN', 0);
INSERT INTO dbo.ITSM_AlertList_Tkt_Creation_Required (Alert_Category_Name, _Description, Source_SQL_Win, Is_Required) VALUES (N'IIS_Service', N'A monitored IIS site or application pool is down.', N'WIN', 0);
