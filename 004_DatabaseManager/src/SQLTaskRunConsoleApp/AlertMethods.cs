/*
 * Runs one collection pass for a monitored SQL Server job. PullDataOfServer or PullAuditData first
 * calls SetTarget, which keeps the server's connection string, name and collection frequency in
 * static fields. It then checks that the server answers. Every later Target or TargetIn query uses
 * those fields, so a process serves one job at a time and Detect methods must follow a pull for
 * the same job. Repository calls open the configured connection per call and always bind @JobID.
 * Each Detect method returns when GetThreshold finds its check off; otherwise it reads the target
 * or the pulled rows and passes each finding to Raise.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// The SQL Server alert data collector (JobType 8) and the server audit collector (JobType 21).
    /// PullDataOfServer reads the monitored server's state into the repository (connectivity, CPU,
    /// memory, drives, database sizes, error log); each Detect method then checks one condition - on that pulled
    /// data or on the server's DMVs - when the job has it switched on (AlertMe_Threshold_Definition:
    /// CategoryName, Parameter1/2, ThresholdRequired), records what it finds in
    /// Alert_Session_Data_Found and mails the job's recipients. A condition still open (same job,
    /// category and subject, not dismissed) is not mailed again within its postpone window.
    /// </summary>
    public static class AlertMethods
    {
        /// <summary>
        /// Static, process-wide values; each keeps whatever the last run assigned to it.
        /// </summary>
        public static class Globals
        {
            /// <summary>
            /// "YES" or "NO", written by CheckConnectivity on every pull.
            /// </summary>
            public static string SQL_Server_Not_Reachable = "NO";
            public static string logFileName = "";
            public static string file_path = "";
            /// <summary>
            /// CheckConnectivity passes this value as the job name of a CONNECTIVITY alert, so that
            /// mail shows whatever name it holds at that moment.
            /// </summary>
            public static string JobName = "";
            /// <summary>
            /// Set for Azure SQL Database jobs to the comma list of databases whose usage is
            /// pulled.
            /// </summary>
            public static string Get_SQLManagedAzureDB_DB_Name = "";
            public static string Email_File_NameToAttached = "";
            public static string LIC_Type_Subscription_Server = "";
        }

        /// <summary>Key of the stored credentials (the one the web app encrypts them with).</summary>
        private static string CredentialKey { get { return SendEmailToClient.CredentialKey; } }
        /// <summary>
        /// Matched against the job's hosted OS type, ignoring case. It decides both the initial
        /// database and whether PullDataOfServer takes the Azure branch.
        /// </summary>
        private const string AzureManagedDb = "SQL Database (ManagedDB)";

        /// <summary>The monitored server of the current run (set by PullDataOfServer / PullAuditData).</summary>
        private static string _targetJobId = "", _targetConnString = "", _serverName = "";
        /// <summary>
        /// Collection interval in minutes, 5 when unset or invalid. It sets the CPU sample count
        /// and the look-back of the deadlock, agent job and backup-failure checks.
        /// </summary>
        private static int _frequencyMinutes = 5;

        /// <summary>
        /// Read from the application configuration on every call. A missing SQLPlanner_Compact_DB
        /// entry fails with a NullReferenceException at the first repository call.
        /// </summary>
        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        // ------------------------------------------------------------------ pulling

        public static void PullDataOfServer(string jobID, string dateTimeNow, string frequency, string serverName, string loginName, string loginPwd,
            string dbName, string logFile, string extendedEventFileLocation, string sqlHostedOSType, string loginAuthenticationType)
        {
            // An Azure SQL Database job connects straight to its database; any other job connects
            // to master.
            SetTarget(jobID, frequency, serverName, loginName, loginPwd, string.Equals(sqlHostedOSType, AzureManagedDb, StringComparison.OrdinalIgnoreCase) ? dbName : "master", loginAuthenticationType);
            Globals.file_path = logFile;
            // An unreachable server ends the pull here. By then CheckConnectivity has recorded the
            // failure and raised CONNECTIVITY if that check is on.
            if (!CheckConnectivity(jobID, logFile)) return;

            if (string.Equals(sqlHostedOSType, AzureManagedDb, StringComparison.OrdinalIgnoreCase))
            {
                // AzureManagedSQLDB_Name can list several databases. When it is NULL or empty, the
                // job's own database is the only one.
                object names = RepoScalar("SELECT AzureManagedSQLDB_Name FROM AlertMe WHERE JobID = @JobID", jobID);
                Globals.Get_SQLManagedAzureDB_DB_Name = names == null || names == DBNull.Value || Convert.ToString(names).Length == 0 ? dbName : Convert.ToString(names);
                // Azure jobs get only resource usage and long-running queries. None of the CPU,
                // memory, drive, size, error log, Always On or scheduled pulls below run for them.
                PullAzureUsage(jobID, Globals.Get_SQLManagedAzureDB_DB_Name, logFile);
                PullLongQueries(jobID, true, logFile);
                return;
            }

            // CPU: the scheduler monitor ring buffer holds one record a minute; the records of the
            // last collection interval are kept.
            DataTable cpu = Target(
                "DECLARE @ms bigint = (SELECT ms_ticks FROM sys.dm_os_sys_info); " +
                "SELECT TOP (@n) DATEADD(ms, -1 * (@ms - rb.[timestamp]), GETDATE()) AS EventTime, " +
                "rb.rec.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS SqlCpu, " +
                "rb.rec.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS Idle " +
                "FROM (SELECT [timestamp], CONVERT(xml, record) AS rec FROM sys.dm_os_ring_buffers " +
                "WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') rb ORDER BY rb.[timestamp] DESC",
                P("@n", SqlDbType.Int, Math.Max(1, _frequencyMinutes)));
            // The query above takes the newest @n scheduler monitor records, where @n is the
            // frequency in minutes (at least 1), and turns each record's tick stamp into server
            // local time. IF NOT EXISTS on the event time skips records an earlier run already
            // stored. The third figure is the CPU that neither SQL Server nor idle accounts for:
            // idle 70 and SQL 20 store 10, and it is never below 0.
            foreach (DataRow r in cpu.Rows)
                RepoExec("IF NOT EXISTS (SELECT 1 FROM Alert_CPU_Usage WHERE JobID = @JobID AND EventDateTime = @T) " +
                         "INSERT INTO Alert_CPU_Usage (JobID, EventDateTime, SQLCPU_Usage, Idle_CPU_Percent) VALUES (@JobID, @T, @Cpu, @Other)", jobID,
                    P("@T", SqlDbType.DateTime, r["EventTime"]), P("@Cpu", SqlDbType.Float, r["SqlCpu"]),
                    P("@Other", SqlDbType.Float, Math.Max(0, 100 - Convert.ToDouble(r["Idle"]) - Convert.ToDouble(r["SqlCpu"]))));

            // One time for every row of this pull: the readers take a job's latest CreateDateTime as its snapshot.
            object pulled = RepoScalar("SELECT GETDATE()", jobID);
            // pulled, taken just above, comes from the repository server's clock, not this
            // process's. The memory, drive, size and Always On rows all share it, so readers can
            // take a job's latest CreateDateTime as one snapshot. Memory comes in KB, so 16777216
            // KB becomes 16 GB.
            DataTable ram = Target(
                "SELECT m.total_physical_memory_kb / 1048576.0 AS TotalGb, (m.total_physical_memory_kb - m.available_physical_memory_kb) / 1048576.0 AS UsedGb, " +
                "p.physical_memory_in_use_kb / 1048576.0 AS SqlGb FROM sys.dm_os_sys_memory m CROSS JOIN sys.dm_os_process_memory p");
            foreach (DataRow r in ram.Rows)
                RepoExec("INSERT INTO Alert_RAM_Usage (JobID, CreateDateTime, Total_Physical_Memory_GB, Total_Memory_Used_GB, Total_SQL_Server_instance_Memory_used_GB) VALUES (@JobID, @At, @T, @U, @S)", jobID, P("@At", SqlDbType.DateTime, pulled),
                    P("@T", SqlDbType.Float, r["TotalGb"]), P("@U", SqlDbType.Float, r["UsedGb"]), P("@S", SqlDbType.Float, r["SqlGb"]));

            // DISTINCT collapses the many database files on one volume into one row per volume. A
            // volume reporting zero total bytes gets a NULL free percentage through NULLIF.
            DataTable drives = Target(
                "SELECT DISTINCT vs.volume_mount_point AS Drive, vs.total_bytes / 1073741824.0 AS SizeGb, vs.available_bytes / 1073741824.0 AS FreeGb, " +
                "100.0 * vs.available_bytes / NULLIF(vs.total_bytes, 0) AS FreePct FROM sys.master_files f CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id) vs");
            foreach (DataRow r in drives.Rows)
                RepoExec("INSERT INTO Alert_ServerDiskSpace (JobID, CreateDateTime, Drive_Name, Drive_Size_GB, Free_Space_GB, Space_Free_Percentage) VALUES (@JobID, @At, @D, @S, @F, @P)", jobID, P("@At", SqlDbType.DateTime, pulled),
                    P("@D", SqlDbType.NVarChar, Convert.ToString(r["Drive"])), P("@S", SqlDbType.Float, r["SizeGb"]), P("@F", SqlDbType.Float, r["FreeGb"]), P("@P", SqlDbType.Float, r["FreePct"]));

            // Size of each online database: its files' figures (DatabaseFilesSql) summed per database, in GB.
            const string perType = "SUM(CASE f.type_desc WHEN N'{0}' THEN f.size_mb END) / 1024 AS {1}Gb, " +
                "CASE WHEN MIN(CASE f.type_desc WHEN N'{0}' THEN f.max_mb END) >= 0 THEN SUM(CASE f.type_desc WHEN N'{0}' THEN f.max_mb END) / 1024 END AS Max{1}Gb, " +
                "CAST(100.0 * SUM(CASE f.type_desc WHEN N'{0}' THEN f.used_mb END) / NULLIF(SUM(CASE f.type_desc WHEN N'{0}' THEN f.size_mb END), 0) AS decimal(9, 2)) AS {1}UsedPct, ";
            // perType is filled twice: once for ROWS files into the Data columns, once for LOG
            // files into the Log columns. The Max column is set only when every file of that type
            // has a limit. MIN(max_mb) is -1 when any file can grow without limit, and that leaves
            // the maximum NULL. The #f sizes are in MB and are divided by 1024, so 10240 MB
            // becomes 10 GB.
            DataTable sizes = Target(DatabaseFilesSql + "SELECT f.db, d.state_desc, " + string.Format(perType, "ROWS", "Data") + string.Format(perType, "LOG", "Log") +
                "SUM(f.size_mb) / 1024 AS TotalGb FROM #f f JOIN sys.databases d ON d.name = f.db GROUP BY f.db, d.state_desc; DROP TABLE #f;");
            // One row per online database the login can open; databases in other states never
            // reach #f.
            foreach (DataRow r in sizes.Rows)
                RepoExec("INSERT INTO Alert_DBSIZE (JobID, CreateDateTime, DB_Names, TotalSize_GB, DataSize_GB, max_data_size_GB, Log_Size_GB, max_log_size_GB, Data_Space_Used_Percent, Log_Space_Used_Percent, DB_STATE) " +
                         "VALUES (@JobID, @At, @D, @T, @Ds, @Dm, @Ls, @Lm, @Du, @Lu, @St)", jobID, P("@At", SqlDbType.DateTime, pulled),
                    P("@D", SqlDbType.NVarChar, Convert.ToString(r["db"])), P("@T", SqlDbType.Float, r["TotalGb"]), P("@Ds", SqlDbType.Float, r["DataGb"]), P("@Dm", SqlDbType.Float, r["MaxDataGb"]),
                    P("@Ls", SqlDbType.Float, r["LogGb"]), P("@Lm", SqlDbType.Float, r["MaxLogGb"]), P("@Du", SqlDbType.Decimal, r["DataUsedPct"]), P("@Lu", SqlDbType.Decimal, r["LogUsedPct"]),
                    P("@St", SqlDbType.NVarChar, Convert.ToString(r["state_desc"])));

            // Error log lines newer than the last one kept for the job (the last day at most).
            object last = RepoScalar("SELECT MAX(LogDate) FROM Alert_SQL_Error_Log WHERE JobID = @JobID", jobID);
            // With nothing kept yet, the read starts one day back by this process's clock;
            // otherwise it starts at the newest LogDate already stored.
            DateTime since = last == null || last == DBNull.Value ? DateTime.Now.AddDays(-1) : Convert.ToDateTime(last);
            // xp_readerrorlog reads the current log (0) of SQL Server (1) from @since on. The
            // outer filter uses >, so the line at exactly @since, which is already stored, is not
            // written again.
            DataTable log = Target(
                "CREATE TABLE #log (LogDate datetime, ProcessInfo nvarchar(100), [Text] nvarchar(max)); " +
                "INSERT INTO #log EXEC master.dbo.xp_readerrorlog 0, 1, NULL, NULL, @since, NULL, N'asc'; " +
                "SELECT LogDate, [Text] FROM #log WHERE LogDate > @since ORDER BY LogDate; DROP TABLE #log;",
                P("@since", SqlDbType.DateTime, since));
            foreach (DataRow r in log.Rows)
                RepoExec("INSERT INTO Alert_SQL_Error_Log (JobID, LogDate, Descriptions) VALUES (@JobID, @D, @T)", jobID,
                    P("@D", SqlDbType.DateTime, r["LogDate"]), P("@T", SqlDbType.NVarChar, Convert.ToString(r["Text"])));

            // These run after the core figures. PullLongQueries catches its own failures, and
            // PullAlwaysOn reuses pulled so its rows join the same snapshot.
            PullLongQueries(jobID, false, logFile);
            PullAlwaysOn(jobID, pulled, logFile);
            LogWriter.LogWrite(DateTime.Now.ToString() + " Pulled from " + serverName + ": " + cpu.Rows.Count + " CPU sample(s), " + ram.Rows.Count + " memory, "
                + drives.Rows.Count + " drive(s), " + sizes.Rows.Count + " database(s), " + log.Rows.Count + " error log line(s).", logFile);
            // Scheduled pulls come last and run only for non-Azure servers that passed the
            // connectivity check.
            PullScheduledData(jobID, logFile);
        }

        /// <summary>
        /// The data pulls the Alert form schedules: each threshold row of the job that is on and whose
        /// PullData_LastPullDateTime is at least PullData_Interval_Hour hours old is pulled, its rows written
        /// under one time, and PullData_LastPullDateTime set to that time. A pull that fails is logged and
        /// left due for the next run.
        /// </summary>
        private static void PullScheduledData(string jobID, string logFile)
        {
            // Only the seven categories listed here are pulled on a schedule. A row is due once
            // its last pull is at least PullData_Interval_Hour hours old by the repository's
            // clock.
            DataTable due = Repo("SELECT CategoryName, Parameter1 FROM AlertMe_Threshold_Definition WHERE JobID = @JobID AND ThresholdRequired = 1 " +
                "AND CategoryName IN ('BACKUP_HISTORY', 'SERVER_CONFIGURATION', 'SRVR_PERF_QRY_DURATIONWISE', 'DB_IO_STATS', 'MONITOR_PERF_COUNT_RPT', 'AGENT_JOB_STATS', 'DBSTORAGEMONITORING') " +
                "AND PullData_LastPullDateTime <= DATEADD(HOUR, -PullData_Interval_Hour, GETDATE())", jobID);
            foreach (DataRow d in due.Rows)
            {
                // Parameter1 is read as text. It holds the excluded jobs for AGENT_JOB_STATS and
                // the databases for DBSTORAGEMONITORING.
                string category = Convert.ToString(d["CategoryName"]), parameter1 = d["Parameter1"] as string;
                // Parameter1 NO on the counter report turns its pull off. The pull time is not
                // updated, so the row stays due and is skipped the same way on every run.
                if (category == "MONITOR_PERF_COUNT_RPT" && string.Equals((parameter1 ?? "").Trim(), "NO", StringComparison.OrdinalIgnoreCase)) continue;
                // Each category gets its own pull time, which is written into its rows and also
                // stored as its last pull.
                object pulled = RepoScalar("SELECT GETDATE()", jobID);
                int rows;
                try
                {
                    // DBSTORAGEMONITORING is the only listed category left for the default branch,
                    // which pulls table space.
                    switch (category)
                    {
                        case "BACKUP_HISTORY": rows = PullBackupHistory(jobID, pulled); break;
                        case "SERVER_CONFIGURATION": rows = PullServerConfiguration(jobID, pulled); break;
                        case "SRVR_PERF_QRY_DURATIONWISE": rows = PullQueryDurations(jobID); break;
                        case "DB_IO_STATS": rows = PullIoStats(jobID, pulled); break;
                        case "MONITOR_PERF_COUNT_RPT": rows = PullPerformanceCounters(jobID, pulled); break;
                        case "AGENT_JOB_STATS": rows = PullAgentJobHistory(jobID, parameter1); break;
                        default: rows = PullTableSpace(jobID, pulled, parameter1); break;
                    }
                }
                catch (SqlException ex)
                {
                    // Only SqlException is caught here. The pull time is left unchanged, so the
                    // category is tried again on the next run. Any other exception leaves this
                    // loop and the whole pull.
                    LogWriter.LogWrite(DateTime.Now.ToString() + " The " + category + " pull from " + _serverName + " failed : " + ex.Message, logFile);
                    continue;
                }
                // Written only after a successful pull, keyed by job and category.
                RepoExec("UPDATE AlertMe_Threshold_Definition SET PullData_LastPullDateTime = @At WHERE JobID = @JobID AND CategoryName = @C", jobID,
                    P("@At", SqlDbType.DateTime, pulled), P("@C", SqlDbType.NVarChar, category));
                LogWriter.LogWrite(DateTime.Now.ToString() + " Pulled " + category + " from " + _serverName + ": " + rows + " row(s).", logFile);
            }
        }

        /// <summary>msdb backup sets finished after the last one kept for the job, with their device, into DB_Backup_Set_Location_Duration.</summary>
        private static int PullBackupHistory(string jobID, object pulled)
        {
            // The newest finish time already kept is the high-water mark. With none, @since is
            // NULL and the whole msdb history is read.
            object last = RepoScalar("SELECT MAX(BackupFinishDate) FROM DB_Backup_Set_Location_Duration WHERE JobID = @JobID", jobID);
            // The join to backupmediafamily yields one row per device, so a backup striped over
            // three files is stored three times, once per device name.
            DataTable sets = Target(
                "SELECT b.database_name, b.server_name, b.type, b.backup_start_date, b.backup_finish_date, b.backup_size / 1073741824.0 AS SizeGb, " +
                "b.compressed_backup_size / 1073741824.0 AS CompressedGb, m.physical_device_name, b.recovery_model " +
                "FROM msdb.dbo.backupset b JOIN msdb.dbo.backupmediafamily m ON m.media_set_id = b.media_set_id " +
                "WHERE @since IS NULL OR b.backup_finish_date > @since ORDER BY b.backup_finish_date", P("@since", SqlDbType.DateTime, last));
            foreach (DataRow r in sets.Rows)
            {
                string type = Convert.ToString(r["type"]).Trim();
                RepoExec("INSERT INTO DB_Backup_Set_Location_Duration (JobID, DatabaseName, ServerName, BackupType, BackupStartDate, BackupFinishDate, BackupSizeGB, CompressedSizeGB, BackupDeviceName, RecoveryModel, CheckedDate) " +
                         "VALUES (@JobID, @D, @S, @T, @B, @F, @Sz, @Cz, @Dev, @R, @At)", jobID,
                    P("@D", SqlDbType.NVarChar, r["database_name"]), P("@S", SqlDbType.NVarChar, r["server_name"]),
                    P("@T", SqlDbType.NVarChar, type == "D" ? "FULL" : type == "I" ? "DIFF" : type == "L" ? "LOG" : type),
                    P("@B", SqlDbType.DateTime, r["backup_start_date"]), P("@F", SqlDbType.DateTime, r["backup_finish_date"]),
                    P("@Sz", SqlDbType.Decimal, r["SizeGb"]), P("@Cz", SqlDbType.Decimal, r["CompressedGb"]),
                    P("@Dev", SqlDbType.NVarChar, r["physical_device_name"]), P("@R", SqlDbType.NVarChar, r["recovery_model"]), P("@At", SqlDbType.DateTime, pulled));
            }
            return sets.Rows.Count;
        }

        /// <summary>The server's properties (SERVERPROPERTY) into Srvr_Config.</summary>
        private static int PullServerConfiguration(string jobID, object pulled)
        {
            // A SELECT of SERVERPROPERTY values always returns exactly one row, and Rows[0] below
            // relies on that.
            DataTable c = Target(
                "SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(100)) AS MajorVersion, CAST(SERVERPROPERTY('Edition') AS nvarchar(200)) AS Edition, " +
                "CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(100)) AS ProductVersion, CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(100)) AS ServerProductLevel, " +
                "CAST(SERVERPROPERTY('IsClustered') AS nvarchar(20)) AS IsClustered, CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)) AS ServerName, " +
                "CAST(SERVERPROPERTY('Collation') AS nvarchar(128)) AS Collation, CASE WHEN CAST(SERVERPROPERTY('IsSingleUser') AS int) = 1 THEN N'Single user' ELSE N'Multi user' END AS Single_Multi_User, " +
                "CAST(SERVERPROPERTY('ResourceLastUpdateDateTime') AS nvarchar(50)) AS ResourceLastUpdateDateTime, CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS nvarchar(20)) AS IsIntegratedSecurityOnly, " +
                "CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(256)) AS ComputerNamePhysicalNetBIOS, CAST(SERVERPROPERTY('LicenseType') AS nvarchar(100)) AS LicenseType, " +
                "CAST(SERVERPROPERTY('IsFullTextInstalled') AS nvarchar(20)) AS IsFullTextInstalled, CAST(SERVERPROPERTY('SqlCharSetName') AS nvarchar(100)) AS SqlCharSetName, " +
                "CAST(SERVERPROPERTY('SqlSortOrderName') AS nvarchar(100)) AS SqlSortOrderName");
            // This array is at once the column list, the parameter names and the result column
            // names. A new property must therefore use the same name in the query, here and in
            // Srvr_Config.
            string[] cols = { "MajorVersion", "Edition", "ProductVersion", "ServerProductLevel", "IsClustered", "ServerName", "Collation", "Single_Multi_User", "ResourceLastUpdateDateTime",
                "IsIntegratedSecurityOnly", "ComputerNamePhysicalNetBIOS", "LicenseType", "IsFullTextInstalled", "SqlCharSetName", "SqlSortOrderName" };
            List<SqlParameter> ps = new List<SqlParameter> { P("@At", SqlDbType.DateTime, pulled) };
            // Every value is bound as nvarchar; a property that SERVERPROPERTY returns as NULL is
            // stored as NULL.
            foreach (string col in cols) ps.Add(P("@" + col, SqlDbType.NVarChar, c.Rows[0][col]));
            // Each pull appends a snapshot, and the estate detail in ReportService reads the
            // newest one by CreateDateTime.
            RepoExec("INSERT INTO Srvr_Config (JobID, CreateDateTime, " + string.Join(", ", cols) + ") VALUES (@JobID, @At, @" + string.Join(", @", cols) + ")", jobID, ps.ToArray());
            return 1;
        }

        /// <summary>The cached statements run since the last one kept for the job (the 100 longest in total), into Srvr_Perf_QRY_DurationWise.</summary>
        private static int PullQueryDurations(string jobID)
        {
            // The newest last_execution_time kept is the high-water mark. NULL means every cached
            // statement is read.
            object last = RepoScalar("SELECT MAX(last_execution_time) FROM Srvr_Perf_QRY_DurationWise WHERE JobID = @JobID", jobID);
            // Of the statements run since then, the 100 with the largest total elapsed time are
            // taken. The offsets are byte positions in nvarchar text, hence the halving, and an
            // end offset of -1 means the end of the batch. Times go from microseconds to
            // milliseconds, and reads from 8 KB pages to MB.
            DataTable q = Target(
                "SELECT TOP (100) qs.last_execution_time, SUBSTRING(st.text, qs.statement_start_offset / 2 + 1, " +
                "(CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1) AS query, " +
                "DB_NAME(st.dbid) AS db, qs.execution_count, qs.total_worker_time / 1000.0 AS WorkerMs, qs.total_elapsed_time / 1000.0 AS ElapsedMs, qs.total_logical_reads * 8 / 1024.0 AS ReadsMb " +
                "FROM sys.dm_exec_query_stats qs CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st " +
                "WHERE @since IS NULL OR qs.last_execution_time > @since ORDER BY qs.total_elapsed_time DESC", P("@since", SqlDbType.DateTime, last));
            foreach (DataRow r in q.Rows)
            {
                // Averages divide the totals by the execution count, floored at 1 so a zero count
                // cannot divide by zero. For example, 10 runs with 5000 ms in total store an
                // average of 500 ms.
                double n = Math.Max(1, Convert.ToDouble(r["execution_count"]));
                RepoExec("INSERT INTO Srvr_Perf_QRY_DurationWise (JobID, last_execution_time, query, _db_name, Execution_Count, Avg_Worker_Time_ms, Total_Worker_Time_ms, Avg_Elapsed_Time_ms, Total_Elapsed_Time_ms, Avg_Logical_Reads_MB, Total_Logical_Reads_MB) " +
                         "VALUES (@JobID, @L, @Q, @D, @N, @Aw, @Tw, @Ae, @Te, @Ar, @Tr)", jobID,
                    P("@L", SqlDbType.DateTime, r["last_execution_time"]), P("@Q", SqlDbType.NVarChar, r["query"]), P("@D", SqlDbType.NVarChar, r["db"]),
                    P("@N", SqlDbType.BigInt, r["execution_count"]), P("@Aw", SqlDbType.Float, Convert.ToDouble(r["WorkerMs"]) / n), P("@Tw", SqlDbType.Float, r["WorkerMs"]),
                    P("@Ae", SqlDbType.Float, Convert.ToDouble(r["ElapsedMs"]) / n), P("@Te", SqlDbType.Float, r["ElapsedMs"]),
                    P("@Ar", SqlDbType.Float, Convert.ToDouble(r["ReadsMb"]) / n), P("@Tr", SqlDbType.Float, r["ReadsMb"]));
            }
            return q.Rows.Count;
        }

        /// <summary>Each database file's reads, writes and their average stall since the server started, into Srvr_IO_Stats.</summary>
        private static int PullIoStats(string jobID, object pulled)
        {
            // Figures are cumulative since the instance started, not per interval. The average
            // stall is 0 for a file with no reads or writes yet; 200 reads with a 3000 ms stall
            // give 15 ms.
            DataTable io = Target(
                "SELECT DB_NAME(f.database_id) AS Db, f.name, f.physical_name, s.num_of_bytes_read / 1048576.0 AS ReadMb, s.num_of_bytes_written / 1048576.0 AS WriteMb, " +
                "CASE WHEN s.num_of_reads = 0 THEN 0 ELSE 1.0 * s.io_stall_read_ms / s.num_of_reads END AS ReadMs, CASE WHEN s.num_of_writes = 0 THEN 0 ELSE 1.0 * s.io_stall_write_ms / s.num_of_writes END AS WriteMs " +
                "FROM sys.dm_io_virtual_file_stats(NULL, NULL) s JOIN sys.master_files f ON f.database_id = s.database_id AND f.file_id = s.file_id");
            foreach (DataRow r in io.Rows)
                RepoExec("INSERT INTO Srvr_IO_Stats (JobID, CreateDateTime, DB_Name, Logical_Name, PhysicalFileLoc_Name, Read_MB, Write_MB, Read_Latency_ms, Write_Latency_ms) VALUES (@JobID, @At, @D, @L, @F, @R, @W, @Rl, @Wl)", jobID,
                    P("@At", SqlDbType.DateTime, pulled), P("@D", SqlDbType.NVarChar, r["Db"]), P("@L", SqlDbType.NVarChar, r["name"]), P("@F", SqlDbType.NVarChar, r["physical_name"]),
                    P("@R", SqlDbType.Float, r["ReadMb"]), P("@W", SqlDbType.Float, r["WriteMb"]), P("@Rl", SqlDbType.Float, r["ReadMs"]), P("@Wl", SqlDbType.Float, r["WriteMs"]));
            return io.Rows.Count;
        }

        /// <summary>
        /// The counters the Server Health page and the KPI trend chart, under the names they ask usp_rpt_srvr_performace_cntr for:
        /// batch requests, compilations, recompilations, checkpoint pages and lazy writes per second (two readings 5 seconds apart),
        /// the buffer cache hit ratio in percent, the page life expectancy in seconds, the plan cache's and the buffer's pages,
        /// SQL cache and lock memory in MB; the buffer pool's committed and visible target memory in MB; user sessions per database.
        /// All into Srvr_Perf_Counter, under the pull's one time.
        /// </summary>
        private static int PullPerformanceCounters(string jobID, object pulled)
        {
            // The per-second counters hold running totals, so they are read twice. The other
            // counters are current values, and only the second reading of them is used. Cache
            // Pages is restricted to the _Total instance.
            const string sql = "SELECT RTRIM(counter_name) AS Name, cntr_value FROM sys.dm_os_performance_counters " +
                "WHERE (object_name LIKE N'%:SQL Statistics%' AND RTRIM(counter_name) IN (N'Batch Requests/sec', N'SQL Compilations/sec', N'SQL Re-Compilations/sec')) " +
                "OR (object_name LIKE N'%:Buffer Manager%' AND RTRIM(counter_name) IN (N'Buffer cache hit ratio', N'Buffer cache hit ratio base', N'Page life expectancy', N'Database pages', N'Checkpoint pages/sec', N'Lazy writes/sec')) " +
                "OR (object_name LIKE N'%:Plan Cache%' AND RTRIM(counter_name) = N'Cache Pages' AND RTRIM(instance_name) = N'_Total') " +
                "OR (object_name LIKE N'%:Memory Manager%' AND RTRIM(counter_name) IN (N'SQL Cache Memory (KB)', N'Lock Memory (KB)'))";
            // Keyed by counter name, so a name returned by several rows keeps the last value read.
            Dictionary<string, double> first = new Dictionary<string, double>(), now = new Dictionary<string, double>();
            foreach (DataRow r in Target(sql).Rows) first[Convert.ToString(r["Name"])] = Convert.ToDouble(r["cntr_value"]);
            DateTime firstAt = DateTime.Now;
            // This blocks the collector thread for five seconds on every counter pull.
            System.Threading.Thread.Sleep(5000);
            foreach (DataRow r in Target(sql).Rows) now[Convert.ToString(r["Name"])] = Convert.ToDouble(r["cntr_value"]);
            // Rates use the time actually measured, which includes the second query. For example,
            // 1,000,000 then 1,005,000 batch requests over 5.0 s give 1000 per second.
            double perSecond = 1 / (DateTime.Now - firstAt).TotalSeconds;
            Dictionary<string, double> values = new Dictionary<string, double>();
            // Each pair maps the server's counter name to the name stored for the report. A
            // counter missing from either reading is skipped.
            foreach (string[] rate in new[] { new[] { "Batch Requests/sec", "Batch Requests/sec" }, new[] { "SQL Compilations/sec", "SQL Compilations/sec" },
                new[] { "SQL Re-Compilations/sec", "SQL Re-Compilations/sec" }, new[] { "Checkpoint pages/sec", "Checkpointpagessec" }, new[] { "Lazy writes/sec", "LAZYWRITES_SEC" } })
                if (now.ContainsKey(rate[0]) && first.ContainsKey(rate[0])) values[rate[1]] = (now[rate[0]] - first[rate[0]]) * perSecond;
            double ratio, ratioBase;
            // The hit ratio only means something against its base: 990 over 1000 stores 99, and a
            // zero base stores nothing.
            if (now.TryGetValue("Buffer cache hit ratio", out ratio) && now.TryGetValue("Buffer cache hit ratio base", out ratioBase) && ratioBase > 0) values["BufferCacheHitRatio"] = 100.0 * ratio / ratioBase;
            if (now.ContainsKey("Page life expectancy")) values["Page Life Expectency in seconds"] = now["Page life expectancy"];
            if (now.ContainsKey("Cache Pages")) values["Cache Pages"] = now["Cache Pages"];
            if (now.ContainsKey("Database pages")) values["Database pages"] = now["Database pages"];
            // The memory counters arrive in KB and are stored in MB.
            if (now.ContainsKey("SQL Cache Memory (KB)")) values["SQL Cache Memory"] = now["SQL Cache Memory (KB)"] / 1024;
            if (now.ContainsKey("Lock Memory (KB)")) values["Lock Memory"] = now["Lock Memory (KB)"] / 1024;
            // All rows share the pull time; RecordType separates counters, buffer pool memory and
            // connections.
            Action<string, string, string, object> write = (type, name, instance, val) =>
                RepoExec("INSERT INTO Srvr_Perf_Counter (JobID, CreateDateTime, RecordType, Perf_Cntr_Name, Instance_Name, val) VALUES (@JobID, @At, @T, @N, @I, @V)", jobID,
                    P("@At", SqlDbType.DateTime, pulled), P("@T", SqlDbType.NVarChar, type), P("@N", SqlDbType.NVarChar, name), P("@I", SqlDbType.NVarChar, instance), P("@V", SqlDbType.Float, val));
            foreach (KeyValuePair<string, double> v in values) write("PERFORMANCE_COUNTER_DETAILS", v.Key, "", v.Value);
            // Committed and visible target memory of the buffer pool, converted from KB to MB.
            DataRow memory = Target("SELECT committed_kb / 1024.0 AS CommittedMb, visible_target_kb / 1024.0 AS VisibleMb FROM sys.dm_os_sys_info").Rows[0];
            write("MEMORY_USAGE_DETAILS", "Buffer Pool Committed", "", memory["CommittedMb"]);
            write("MEMORY_USAGE_DETAILS", "Buffer Pool Visible", "", memory["VisibleMb"]);
            DataTable connections = Target("SELECT DB_NAME(database_id) AS Db, COUNT(*) AS Sessions FROM sys.dm_exec_sessions WHERE is_user_process = 1 GROUP BY database_id");
            // Sessions are counted per database and stored with the server name as counter name
            // and the database as instance. A NULL database name becomes an empty string.
            foreach (DataRow r in connections.Rows) write("NUMBEROFCONNECTION_DETAILS", _serverName, Convert.ToString(r["Db"]), r["Sessions"]);
            // Rows written: the counters that had values, the two memory rows, and one row per
            // database with sessions.
            return values.Count + 2 + connections.Rows.Count;
        }

        /// <summary>
        /// Agent job history (job outcome, step 0, and each step) that ended after the last run kept for the job ended, but for
        /// the excluded jobs (Parameter1), into Agent_Job_History. A history row is written when its run ends.
        /// </summary>
        private static int PullAgentJobHistory(string jobID, string excluded)
        {
            // Parameter1 names the agent jobs to leave out, parsed the same way as database lists.
            List<string> skip = ParseDbList(excluded);
            // The high-water mark is when the newest kept run ended, start plus duration, matching
            // RunEnd on the server side. A long run that started before a shorter one is therefore
            // still picked up once it ends.
            object last = RepoScalar("SELECT MAX(DATEADD(SECOND, run_duration_sec, run_datetime)) FROM Agent_Job_History WHERE JobID = @JobID", jobID);
            // instance_id keeps the rows in the order msdb wrote them.
            DataTable h = Target(
                "SELECT CAST(j.job_id AS nvarchar(50)) AS AgentJobId, j.name, j.description, h.step_id, h.step_name, msdb.dbo.agent_datetime(h.run_date, h.run_time) AS RunAt, " +
                "h.run_duration, h.run_status, h.message, h.retries_attempted FROM msdb.dbo.sysjobhistory h JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id " +
                "WHERE @since IS NULL OR " + RunEnd + " > @since ORDER BY h.instance_id", P("@since", SqlDbType.DateTime, last));
            int n = 0;
            foreach (DataRow r in h.Rows)
            {
                // Excluded jobs are matched by name ignoring case and do not count in the returned
                // total.
                if (skip.Exists(s => string.Equals(s, Convert.ToString(r["name"]), StringComparison.OrdinalIgnoreCase))) continue;
                // run_duration is HHMMSS packed into an integer: 13005 is 1 h 30 min 5 s, which is
                // 5405 seconds.
                int d = Convert.ToInt32(r["run_duration"]), status = Convert.ToInt32(r["run_status"]);
                // run_status 0 to 3 map to Failed, Succeeded, Retry and Canceled; any other value
                // is stored as In Progress.
                RepoExec("INSERT INTO Agent_Job_History (JobID, Agent_job_id, AgentJobName, JobDescription, step_id, step_name, run_datetime, run_duration_sec, LastRunOutcome, job_exec_result_message, retries_attempt) " +
                         "VALUES (@JobID, @A, @N, @D, @S, @Sn, @R, @Sec, @O, @M, @Re)", jobID,
                    P("@A", SqlDbType.NVarChar, r["AgentJobId"]), P("@N", SqlDbType.NVarChar, r["name"]), P("@D", SqlDbType.NVarChar, r["description"]),
                    P("@S", SqlDbType.Int, r["step_id"]), P("@Sn", SqlDbType.NVarChar, r["step_name"]), P("@R", SqlDbType.DateTime, r["RunAt"]),
                    P("@Sec", SqlDbType.Int, d / 10000 * 3600 + d / 100 % 100 * 60 + d % 100),
                    P("@O", SqlDbType.NVarChar, status == 0 ? "Failed" : status == 1 ? "Succeeded" : status == 2 ? "Retry" : status == 3 ? "Canceled" : "In Progress"),
                    P("@M", SqlDbType.NVarChar, r["message"]), P("@Re", SqlDbType.Int, r["retries_attempted"]));
                n++;
            }
            return n;
        }

        /// <summary>Rows and space (MB) of each table of the chosen databases (Parameter1; none = every online user database), into DB_Table_Space.</summary>
        private static int PullTableSpace(string jobID, object pulled, string databases)
        {
            // An empty list, ALL or DB_NameList means every online user database. Database ids 1
            // to 4 are the system databases and are skipped.
            List<string> dbs = ParseDbList(databases);
            if (dbs.Count == 0)
                foreach (DataRow r in Target("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0").Rows) dbs.Add(Convert.ToString(r["name"]));
            int n = 0;
            foreach (string db in dbs)
            {
                // Each database is queried over its own connection, so sys.tables and the
                // partition stats belong to that database. Index ids 0 and 1 (heap or clustered)
                // hold the rows and data pages, and higher ids are nonclustered indexes. Pages are
                // 8 KB, so 1280 pages are 10 MB.
                DataTable t = TargetIn(db,
                    "SELECT s.name + N'.' + o.name AS tablename, SUM(CASE WHEN p.index_id < 2 THEN p.row_count ELSE 0 END) AS RowCounts, SUM(p.reserved_page_count) * 8 / 1024.0 AS ReservedMb, " +
                    "SUM(CASE WHEN p.index_id < 2 THEN p.used_page_count ELSE 0 END) * 8 / 1024.0 AS DataMb, SUM(CASE WHEN p.index_id > 1 THEN p.used_page_count ELSE 0 END) * 8 / 1024.0 AS IndexMb, " +
                    "SUM(p.reserved_page_count - p.used_page_count) * 8 / 1024.0 AS UnusedMb " +
                    "FROM sys.dm_db_partition_stats p JOIN sys.tables o ON o.object_id = p.object_id JOIN sys.schemas s ON s.schema_id = o.schema_id GROUP BY s.name, o.name");
                foreach (DataRow r in t.Rows)
                    RepoExec("INSERT INTO DB_Table_Space (JobID, AsOnDatetime, DBNAME, tablename, RowCounts, reserved_mb, data_mb, index_size_mb, unused_mb) VALUES (@JobID, @At, @D, @T, @N, @R, @Dm, @I, @U)", jobID,
                        P("@At", SqlDbType.DateTime, pulled), P("@D", SqlDbType.NVarChar, db), P("@T", SqlDbType.NVarChar, r["tablename"]), P("@N", SqlDbType.BigInt, r["RowCounts"]),
                        P("@R", SqlDbType.Float, r["ReservedMb"]), P("@Dm", SqlDbType.Float, r["DataMb"]), P("@I", SqlDbType.Float, r["IndexMb"]), P("@U", SqlDbType.Float, r["UnusedMb"]));
                // The total counts tables across all the databases.
                n += t.Rows.Count;
            }
            return n;
        }

        /// <summary>
        /// Server audit collector: the events of the SQLPlanner_ServerAudit file audit newer than the
        /// last one kept for the job, into Aud_Srvr_AuditSpecification_Data (the columns that table has).
        /// </summary>
        public static void PullAuditData(string jobID, string dateTimeNow, string frequency, string serverName, string loginName, string loginPwd,
            string dbName, string logFile, string extendedEventFileLocation, string sqlHostedOSType)
        {
            // The audit pull always connects to master with a SQL Server login, whatever
            // authentication the job uses.
            SetTarget(jobID, frequency, serverName, loginName, loginPwd, "master", "SQL");
            Globals.file_path = logFile;
            if (!CheckConnectivity(jobID, logFile)) return;
            object last = RepoScalar("SELECT MAX(server_local_datetime) FROM Aud_Srvr_AuditSpecification_Data WHERE JobID = @JobID", jobID);
            // With nothing kept yet, events from the last day by this process's clock are read.
            DateTime since = last == null || last == DBNull.Value ? DateTime.Now.AddDays(-1) : Convert.ToDateTime(last);
            // The audit file path comes from the server's file audit of that name, with a wildcard
            // so all rollover files are read. Without such an audit the query returns no rows.
            // event_time is UTC and is shifted by the server's current UTC offset in seconds
            // before it is compared with @since.
            DataTable events = Target(
                "DECLARE @file nvarchar(500) = N''; SELECT @file = log_file_path + N'SQLPlanner_ServerAudit*.sqlaudit' FROM sys.server_file_audits WHERE name = N'SQLPlanner_ServerAudit'; " +
                "IF @file = N'' SELECT CAST(NULL AS datetime2) AS server_local_datetime WHERE 1 = 0 ELSE " +
                "SELECT * FROM (SELECT DATEADD(SECOND, DATEDIFF(SECOND, GETUTCDATE(), GETDATE()), event_time) AS server_local_datetime, event_time, action_id, succeeded, session_id, " +
                "server_principal_name, server_instance_name, database_name, schema_name, object_name, statement, client_ip, application_name, host_name FROM sys.fn_get_audit_file(@file, DEFAULT, DEFAULT)) a WHERE a.server_local_datetime > @since",
                P("@since", SqlDbType.DateTime, since));
            // No new event means nothing is bulk-copied.
            if (events.Rows.Count == 0) { LogWriter.LogWrite(DateTime.Now.ToString() + " Server audit: no new event on " + serverName + ".", logFile); return; }
            // Adding the column with a default value gives every existing row the job id. new Guid
            // throws on a job id that is not a GUID.
            events.Columns.Add(new DataColumn("JobID", typeof(Guid)) { DefaultValue = new Guid(jobID) });
            using (SqlConnection conn = new SqlConnection(CE_connString))
            {
                conn.Open();
                HashSet<string> dest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // TOP 0 returns only the destination table's column names.
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 0 * FROM dbo.Aud_Srvr_AuditSpecification_Data", conn))
                using (SqlDataReader r = cmd.ExecuteReader())
                    for (int i = 0; i < r.FieldCount; i++) dest.Add(r.GetName(i));
                using (SqlBulkCopy bulk = new SqlBulkCopy(conn))
                {
                    bulk.DestinationTableName = "dbo.Aud_Srvr_AuditSpecification_Data";
                    // Only columns present in both tables are mapped. Event columns the table
                    // lacks are dropped, and table columns with no event value are not written by
                    // the copy.
                    foreach (DataColumn c in events.Columns) if (dest.Contains(c.ColumnName)) bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                    bulk.WriteToServer(events);
                }
            }
            LogWriter.LogWrite(DateTime.Now.ToString() + " Server audit: " + events.Rows.Count + " event(s) pulled from " + serverName + ".", logFile);
        }

        /// <summary>"YES" when the job has at least one check switched on, so the threshold detections run.</summary>
        public static string check_if_run_detect_alert_email(string jobID)
        {
            // Counts enabled rows of any category, including the scheduled-pull ones.
            object n = RepoScalar("SELECT COUNT(*) FROM AlertMe_Threshold_Definition WHERE JobID = @JobID AND ThresholdRequired = 1", jobID);
            return n != null && n != DBNull.Value && Convert.ToInt32(n) > 0 ? "YES" : "NO";
        }

        /// <summary>
        /// An application figure: NO_OF_INSTANCE_MNTR = the SQL Server instances monitored (per
        /// instance for a SUBSCRIPTION licence, per host otherwise); any other key = its
        /// ApplicationConfiguration value.
        /// </summary>
        public static string get_scalar_value_for_application(string parameterDetails, string key, string licenceType)
        {
            if (key == "NO_OF_INSTANCE_MNTR")
            {
                // The address of every AlertMe row not marked deleted is collected; NULL addresses
                // are left out.
                List<string> names = new List<string>();
                using (SqlConnection conn = new SqlConnection(CE_connString))
                using (SqlCommand cmd = new SqlCommand("SELECT ServerAddress FROM AlertMe WHERE IsDeleted = 0", conn))
                {
                    conn.Open();
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read()) if (!r.IsDBNull(0)) names.Add(r.GetString(0));
                }
                return CountMonitored(names, licenceType).ToString();
            }
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 val FROM ApplicationConfiguration WHERE Keys = @k AND (@p = 'NA' OR ParameterDetails = @p)", conn))
            {
                cmd.Parameters.Add("@k", SqlDbType.NVarChar, 250).Value = key ?? "";
                // A null parameterDetails becomes NA, which lets the query take any row of the key
                // instead of one matching ParameterDetails.
                cmd.Parameters.Add("@p", SqlDbType.NVarChar, 250).Value = parameterDetails ?? "NA";
                conn.Open();
                object v = cmd.ExecuteScalar();
                // No matching row gives an empty string.
                return v == null || v == DBNull.Value ? "" : v.ToString();
            }
        }

        /// <summary>Distinct servers: "HOST\INST1" and "host\inst2" are two instances but one host (case ignored, port dropped).</summary>
        public static int CountMonitored(IEnumerable<string> serverAddresses, string licenceType)
        {
            // SUBSCRIPTION counts instances; any other licence type counts hosts.
            bool perInstance = string.Equals(licenceType, "SUBSCRIPTION", StringComparison.OrdinalIgnoreCase);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string a in serverAddresses)
            {
                string s = (a ?? "").Trim();
                // Blank addresses are not counted.
                if (s.Length == 0) continue;
                int comma = s.IndexOf(',');
                // A port after a comma is dropped first. "HOST\INST1,1433" and "host\inst2" are
                // then two instances but one host, because the set ignores case.
                if (comma >= 0) s = s.Substring(0, comma);
                if (!perInstance) { int slash = s.IndexOf('\\'); if (slash >= 0) s = s.Substring(0, slash); }
                seen.Add(s);
            }
            return seen.Count;
        }

        // ------------------------------------------------------------------ database states

        public static void Detect_OfflineDatabases(string now, string jobID, string jobName, string logFile) { DatabaseState(jobID, jobName, logFile, "OFFLINE", "OFFLINE_DB"); }
        /// <summary>
        /// All five state checks are switched on by the single OFFLINE_DB threshold row and share
        /// its exclusion list, but each one raises under its own category.
        /// </summary>
        public static void Detect_SuspectDatabases(string now, string jobID, string jobName, string logFile) { DatabaseState(jobID, jobName, logFile, "SUSPECT", "SUSPECT_DB"); }
        public static void Detect_EmergencyDatabases(string now, string jobID, string jobName, string logFile) { DatabaseState(jobID, jobName, logFile, "EMERGENCY", "EMERGENCY_DB"); }
        public static void Detect_RECOVERING_Databases(string now, string jobID, string jobName, string logFile) { DatabaseState(jobID, jobName, logFile, "RECOVERING", "RECOVERING_DB"); }
        public static void Detect_RECOVERING_Pending_Databases(string now, string jobID, string jobName, string logFile) { DatabaseState(jobID, jobName, logFile, "RECOVERY_PENDING", "RECOVERY_PENDING_DB"); }

        /// <summary>Databases in the state, less the ones the OFFLINE_DB check excludes (Parameter1, "[db1],[db2]").</summary>
        private static void DatabaseState(string jobID, string jobName, string logFile, string state, string category)
        {
            // The threshold row read for gating and exclusions is always OFFLINE_DB, whatever
            // state is being checked.
            Threshold t = GetThreshold(jobID, "OFFLINE_DB");
            if (t == null) return;
            List<string> excluded = ParseDbList(t.Parameter1);
            // state_desc is compared exactly with the text passed in, for example
            // RECOVERY_PENDING.
            foreach (DataRow r in Target("SELECT name FROM sys.databases WHERE state_desc = @s ORDER BY name", P("@s", SqlDbType.NVarChar, state)).Rows)
            {
                string db = Convert.ToString(r["name"]);
                if (excluded.Exists(x => string.Equals(x, db, StringComparison.OrdinalIgnoreCase))) continue;
                // The database name is the subject, so each database in the state is a separate
                // finding.
                Raise(jobID, jobName, logFile, category, db, "Database " + db + " on " + _serverName + " is " + state + ".", t);
            }
        }

        // ------------------------------------------------------------------ deadlocks and blocking

        public static void DetectDeadLockThreshold(string now, string jobID, string jobName, string logFile)
        {
            // Gated by the DEADLOCK_BLOCKING row, which it shares with DetectBLockThreshold.
            Threshold t = GetThreshold(jobID, "DEADLOCK_BLOCKING");
            if (t == null) return;
            // Reads xml_deadlock_report events from the system_health ring buffer whose UTC
            // timestamp falls within the last collection interval. Each timestamp is converted to
            // server local time using the current offset in minutes.
            DataTable d = Target(
                "SELECT DATEADD(MINUTE, DATEDIFF(MINUTE, GETUTCDATE(), GETDATE()), xed.value('@timestamp', 'datetime2')) AS EventTime, CAST(xed.query('data/value/deadlock') AS nvarchar(max)) AS Report " +
                "FROM (SELECT CAST(st.target_data AS xml) AS TargetData FROM sys.dm_xe_session_targets st JOIN sys.dm_xe_sessions s ON s.address = st.event_session_address " +
                "WHERE s.name = N'system_health' AND st.target_name = N'ring_buffer') AS rb CROSS APPLY rb.TargetData.nodes('RingBufferTarget/event[@name=\"xml_deadlock_report\"]') AS x(xed) " +
                "WHERE xed.value('@timestamp', 'datetime2') > DATEADD(MINUTE, -@m, SYSUTCDATETIME())", P("@m", SqlDbType.Int, _frequencyMinutes));
            // Each deadlock is stored before the alert is raised. A malformed report makes
            // KeepDeadlock throw, and then no alert is raised.
            foreach (DataRow r in d.Rows) KeepDeadlock(jobID, r["EventTime"], Convert.ToString(r["Report"]));
            // One finding per run, with the count as its subject. "2 deadlock(s)" and a later "3
            // deadlock(s)" are different subjects, so each is recorded and mailed.
            if (d.Rows.Count > 0)
                Raise(jobID, jobName, logFile, "DEADLOCK", d.Rows.Count + " deadlock(s)", d.Rows.Count + " deadlock(s) on " + _serverName + " in the last " + _frequencyMinutes + " minute(s).", t);
        }

        /// <summary>
        /// Sessions blocked longer than Parameter2 seconds (30 when unset), each kept in Alert_Blocking_Data
        /// (one row a blocked request, its waits brought up to date while it stays blocked).
        /// </summary>
        public static void DetectBLockThreshold(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "DEADLOCK_BLOCKING");
            if (t == null) return;
            // Parameter2 seconds, or 30 when it is missing or not a positive integer.
            int seconds = t.Int2(30);
            // The repository time is fetched once, and only when a blocked request exists.
            object seen = null;
            // A request counts when it has a blocker and has waited at least the threshold;
            // Parameter2 of 45 asks for a wait_time of 45000 ms or more. The blocker's wait and
            // text come from subqueries. A blocker without an active request has a NULL wait,
            // which is stored as 0.
            foreach (DataRow r in Target(
                "SELECT r.session_id, r.blocking_session_id, r.wait_time / 1000 AS WaitSec, DB_NAME(r.database_id) AS Db, LEFT(st.text, 400) AS SqlText, st.text AS FullText, r.start_time, r.wait_time / 1000.0 AS WaitSeconds, " +
                "r.wait_type, r.wait_resource, s.login_name, s.host_name, s.program_name, bs.login_name AS BlockerLogin, bs.host_name AS BlockerHost, bs.program_name AS BlockerApp, " +
                "(SELECT MAX(b.wait_time) / 1000.0 FROM sys.dm_exec_requests b WHERE b.session_id = r.blocking_session_id) AS BlockerWaitSeconds, " +
                "(SELECT TOP 1 bt.text FROM sys.dm_exec_connections c CROSS APPLY sys.dm_exec_sql_text(c.most_recent_sql_handle) bt WHERE c.session_id = r.blocking_session_id) AS BlockerText " +
                "FROM sys.dm_exec_requests r OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) st LEFT JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id LEFT JOIN sys.dm_exec_sessions bs ON bs.session_id = r.blocking_session_id " +
                "WHERE r.blocking_session_id <> 0 AND r.wait_time >= @ms",
                P("@ms", SqlDbType.Int, seconds * 1000)).Rows)
            {
                if (seen == null) seen = RepoScalar("SELECT GETDATE()", jobID);
                // The statement updates first and inserts when nothing matched. The session id
                // plus the request start time, to the millisecond, identify one blocked request.
                // Its waits are refreshed across runs, while a new request on the same session
                // gets a new row.
                RepoExec("UPDATE Alert_Blocking_Data SET Blocked_Process_waittime_second = @W, Blocking_Process_waittime_second = @BW WHERE JobID = @JobID AND blocked_process_id_ = @S AND Blocked_Process_lastbatchstarted = @B; " +
                         "IF @@ROWCOUNT = 0 INSERT INTO Alert_Blocking_Data (JobID, EventDateTime, Blocked_process_currentdb, blocked_process_id_, Blocked_Process_lastbatchstarted, Blocked_Process_waittime_second, Blocking_Process_waittime_second, Blocked_Details, Blocking_Details) " +
                         "VALUES (@JobID, @At, @Db, @S, @B, @W, @BW, @T, @BT)", jobID, P("@At", SqlDbType.DateTime, seen), P("@Db", SqlDbType.NVarChar, Convert.ToString(r["Db"])),
                    P("@S", SqlDbType.NVarChar, Convert.ToString(r["session_id"])), P("@B", SqlDbType.NVarChar, Convert.ToDateTime(r["start_time"]).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)),
                    P("@W", SqlDbType.Float, r["WaitSeconds"]), P("@BW", SqlDbType.Float, r["BlockerWaitSeconds"] == DBNull.Value ? (object)0.0 : r["BlockerWaitSeconds"]),
                    P("@T", SqlDbType.NVarChar, Details("SPID", r["session_id"], "LOGIN_NAME", r["login_name"], "HOST_NAME", r["host_name"], "CLIENT_APP", r["program_name"], "WAIT_TYPE", r["wait_type"], "WAIT_RESOURCE", r["wait_resource"], "QUERY_DETAILS", r["FullText"])),
                    P("@BT", SqlDbType.NVarChar, Details("SPID", r["blocking_session_id"], "LOGIN_NAME", r["BlockerLogin"], "HOST_NAME", r["BlockerHost"], "CLIENT_APP", r["BlockerApp"], "QUERY_DETAILS", r["BlockerText"])));
                // The subject names the blocked session and the blocking one, so each pair is its
                // own finding.
                Raise(jobID, jobName, logFile, "BLOCKING", "SPID " + r["session_id"] + " blocked by " + r["blocking_session_id"],
                    "Session " + r["session_id"] + " in " + r["Db"] + " has been blocked by session " + r["blocking_session_id"] + " for " + r["WaitSec"] + " s: " + r["SqlText"], t);
            }
        }

        // ------------------------------------------------------------------ thresholds on pulled data

        /// <summary>Average SQL Server CPU over the last Parameter2 minutes at or above Parameter1 percent.</summary>
        public static void DetectCPUThreshold(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "CPU");
            if (t == null) return;
            // Averages the samples PullDataOfServer stored over the last Parameter2 minutes (5 by
            // default), measured by the repository clock. No samples means no check.
            object avg = RepoScalar("SELECT AVG(SQLCPU_Usage) FROM Alert_CPU_Usage WHERE JobID = @JobID AND EventDateTime >= DATEADD(MINUTE, -@m, GETDATE())", jobID, P("@m", SqlDbType.Int, t.Int2(5)));
            if (avg == null || avg == DBNull.Value) return;
            double v = Convert.ToDouble(avg);
            // Parameter1 is the percent limit, 90 by default; samples of 95, 85 and 92 average
            // 90.7 and raise. The subject carries the figure, so a different figure on a later run
            // does not match the open finding of the earlier one.
            if (IsAtOrAbove(v, t.Double1(90)))
                Raise(jobID, jobName, logFile, "CPU", v.ToString("0.#", CultureInfo.InvariantCulture) + "%",
                    "SQL Server CPU on " + _serverName + " averaged " + v.ToString("0.#", CultureInfo.InvariantCulture) + "% over " + t.Int2(5) + " minute(s) (threshold " + t.Parameter1 + "%).", t);
        }

        /// <summary>Memory in use over the last Parameter2 hours at or above Parameter1 percent of physical memory.</summary>
        public static void DetectRAMThreshold(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "RAM");
            if (t == null) return;
            // Averages each row's used share of physical memory over the last Parameter2 hours, at
            // least one. Rows with zero physical memory drop out through NULLIF.
            object pct = RepoScalar("SELECT AVG(100.0 * Total_Memory_Used_GB / NULLIF(Total_Physical_Memory_GB, 0)) FROM Alert_RAM_Usage WHERE JobID = @JobID AND CreateDateTime >= DATEADD(HOUR, -@h, GETDATE())",
                jobID, P("@h", SqlDbType.Int, Math.Max(1, t.Int2(1))));
            if (pct == null || pct == DBNull.Value) return;
            double v = Convert.ToDouble(pct);
            if (IsAtOrAbove(v, t.Double1(90)))
                Raise(jobID, jobName, logFile, "RAM", v.ToString("0.#", CultureInfo.InvariantCulture) + "%",
                    "Memory use on " + _serverName + " is " + v.ToString("0.#", CultureInfo.InvariantCulture) + "% (threshold " + t.Parameter1 + "%).", t);
        }

        /// <summary>Drives whose free space (latest pull) is below Parameter1 percent.</summary>
        public static void DetectDISKDRIVEThreshold(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "DISKDRIVE");
            if (t == null) return;
            // Only the newest drive snapshot is read, which works because all drive rows of one
            // pull share a single time.
            DataTable d = Repo("SELECT Drive_Name, Space_Free_Percentage, Free_Space_GB FROM Alert_ServerDiskSpace WHERE JobID = @JobID AND CreateDateTime = (SELECT MAX(CreateDateTime) FROM Alert_ServerDiskSpace WHERE JobID = @JobID)", jobID);
            foreach (DataRow r in d.Rows)
            {
                // A NULL percentage counts as 100% free, so it never raises.
                double free = r["Space_Free_Percentage"] == DBNull.Value ? 100 : Convert.ToDouble(r["Space_Free_Percentage"]);
                // Raises when free space is strictly below Parameter1 percent, 10 by default. Each
                // drive is its own finding.
                if (free < t.Double1(10))
                    Raise(jobID, jobName, logFile, "DISKDRIVE", Convert.ToString(r["Drive_Name"]),
                        "Drive " + r["Drive_Name"] + " on " + _serverName + " has " + free.ToString("0.#", CultureInfo.InvariantCulture) + "% free (" + Convert.ToDouble(r["Free_Space_GB"]).ToString("0.##", CultureInfo.InvariantCulture) + " GB).", t);
            }
        }

        /// <summary>
        /// Fills #f with every file of each online database the login can open: size and space used
        /// (MB), growth limit (MB, -1 when unlimited). The caller selects from #f and drops it.
        /// </summary>
        private const string DatabaseFilesSql =
            "CREATE TABLE #f (db sysname, file_name sysname, type_desc nvarchar(60), size_mb float, used_mb float, max_mb float); DECLARE @n sysname; " +
            "DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT name FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1; OPEN c; FETCH NEXT FROM c INTO @n; " +
            "WHILE @@FETCH_STATUS = 0 BEGIN INSERT INTO #f EXEC (N'USE ' + QUOTENAME(@n) + N'; SELECT DB_NAME(), name, type_desc, size / 128.0, CAST(FILEPROPERTY(name, ''SpaceUsed'') AS int) / 128.0, " +
            "CASE max_size WHEN -1 THEN -1 WHEN 0 THEN size / 128.0 ELSE max_size / 128.0 END FROM sys.database_files;'); FETCH NEXT FROM c INTO @n; END CLOSE c; DEALLOCATE c; ";

        /// <summary>
        /// Data files are ROWS in type_desc and log files are LOG.
        /// </summary>
        public static void DetectMDFSizeThreshold(string now, string jobID, string jobName, string logFile) { FileFree(jobID, jobName, logFile, "MDFSIZE", "ROWS"); }
        public static void DetectLDFSizeThreshold(string now, string jobID, string jobName, string logFile) { FileFree(jobID, jobName, logFile, "LDFSIZE", "LOG"); }

        /// <summary>Data (or log) files of the listed databases (Parameter1; all when "DB_NameList" or empty) with less than Parameter2 percent free inside.</summary>
        private static void FileFree(string jobID, string jobName, string logFile, string category, string typeDesc)
        {
            Threshold t = GetThreshold(jobID, category);
            if (t == null) return;
            // An empty list, ALL or DB_NameList checks every database #f holds.
            List<string> dbs = ParseDbList(t.Parameter1);
            // DatabaseFilesSql works in 8 KB pages divided by 128, so 1280 pages are 10 MB, and a
            // max_size of 0 is stored as the current size. Free percent is (size - used) / size,
            // so a 10 MB file with 9 MB used is 10% free. A zero-size file gives NULL and is
            // skipped below.
            DataTable files = Target(DatabaseFilesSql + "SELECT db, file_name, 100.0 * (size_mb - used_mb) / NULLIF(size_mb, 0) AS free_pct FROM #f WHERE type_desc = @t; DROP TABLE #f;",
                P("@t", SqlDbType.NVarChar, typeDesc));
            foreach (DataRow r in files.Rows)
            {
                string db = Convert.ToString(r["db"]);
                if (dbs.Count > 0 && !dbs.Exists(x => string.Equals(x, db, StringComparison.OrdinalIgnoreCase))) continue;
                if (r["free_pct"] == DBNull.Value) continue;
                double free = Convert.ToDouble(r["free_pct"]);
                // Raises when free space is strictly below Parameter2 percent, 10 by default. The
                // subject is database.file.
                if (free < t.Double2(10))
                    Raise(jobID, jobName, logFile, category, db + "." + r["file_name"],
                        (typeDesc == "LOG" ? "Log" : "Data") + " file " + r["file_name"] + " of " + db + " on " + _serverName + " has " + free.ToString("0.#", CultureInfo.InvariantCulture) + "% free.", t);
            }
        }

        // ------------------------------------------------------------------ error log

        public static void Detect_INVALID_LOGIN(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "INVALID_LOGIN", "INVALID_LOGIN"); }
        /// <summary>
        /// Each wrapper pairs a threshold row name, used as both gate and category, with a kind
        /// that ErrorLogMatches knows. The two differ where the row name contains spaces.
        /// </summary>
        public static void Detect_IO_Longer_than15Sec(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "IO_TAKING_LONGER_THAN_15_SECONDS", "IO_TAKING_LONGER_THAN_15_SECONDS"); }
        public static void Detect_FATAL_ERROR(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "FATAL ERROR", "FATAL_ERROR"); }
        public static void Detect_SEVERE_ERROR(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "SEVERE ERROR", "SEVERE_ERROR"); }
        public static void Detect_CORRUPTION_ERROR(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "CORRUPTION ERROR", "CORRUPTION_ERROR"); }
        public static void Detect_MEMORY_PRESSURE(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "MEMORY PRESSURE", "MEMORY_PRESSURE"); }
        public static void Detect_OPERATING_SYSTEM_ERROR(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "OPERATING SYSTEM ERROR", "OPERATING_SYSTEM_ERROR"); }
        public static void Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "MISSING LOG BLOCK IN ALWAYS ON DB", "MISSING_LOG_BLOCK"); }
        public static void Detect_SQLServerFailover(string now, string jobID, string jobName, string logFile) { ErrorLog(jobID, jobName, logFile, "SQL_SERVER_FAILOVER", "SQL_SERVER_FAILOVER"); }

        /// <summary>Error log lines pulled for the job in the last Parameter1 minutes that match the kind (ErrorLogMatches), raised under the gate (the Alert form's name).</summary>
        private static void ErrorLog(string jobID, string jobName, string logFile, string gate, string kind)
        {
            Threshold t = GetThreshold(jobID, gate);
            if (t == null) return;
            // Reads the lines PullDataOfServer stored over the last Parameter1 minutes, 60 by
            // default. They come oldest first, so the first match is the earliest.
            DataTable d = Repo("SELECT LogDate, Descriptions FROM Alert_SQL_Error_Log WHERE JobID = @JobID AND LogDate >= DATEADD(MINUTE, -@m, GETDATE()) ORDER BY LogDate",
                jobID, P("@m", SqlDbType.Int, t.Int1(60)));
            int hits = 0;
            string first = null;
            foreach (DataRow r in d.Rows)
            {
                string text = Convert.ToString(r["Descriptions"]);
                if (!ErrorLogMatches(kind, text)) continue;
                hits++;
                if (first == null) first = Convert.ToDateTime(r["LogDate"]).ToString("yyyy-MM-dd HH:mm:ss") + " " + text;
            }
            // One finding per kind per run, with the count in the subject, so a changed count does
            // not extend the open finding.
            if (hits > 0)
                Raise(jobID, jobName, logFile, gate, hits + " entr" + (hits == 1 ? "y" : "ies"), hits + " error log entr" + (hits == 1 ? "y" : "ies") + " of kind " + kind + " on " + _serverName + ", first: " + first, t);
        }

        /// <summary>
        /// Which error log lines each kind means: login failures (18456), I/O over 15 s (833),
        /// fatal (severity 20-25), severe (severity 17-19), corruption (823/824/825, torn page,
        /// checksum), memory pressure (701, paged out), operating system errors, missing log
        /// blocks, and availability group role changes (1480, "changing roles").
        /// </summary>
        public static bool ErrorLogMatches(string kind, string text)
        {
            // All patterns ignore case. \b stops a longer number from matching, so "Error: 8330"
            // is not an I/O warning and "Severity: 201" is not fatal.
            if (string.IsNullOrEmpty(text)) return false;
            switch (kind)
            {
                case "INVALID_LOGIN": return Regex.IsMatch(text, @"Login failed|Error: 18456", RegexOptions.IgnoreCase);
                case "IO_TAKING_LONGER_THAN_15_SECONDS": return Regex.IsMatch(text, @"I/O requests taking longer than 15 seconds|Error: 833\b", RegexOptions.IgnoreCase);
                case "FATAL_ERROR": return Regex.IsMatch(text, @"Severity: 2[0-5]\b", RegexOptions.IgnoreCase);
                case "SEVERE_ERROR": return Regex.IsMatch(text, @"Severity: 1[7-9]\b", RegexOptions.IgnoreCase);
                // The word checksum alone is enough to match, so any line that mentions a checksum
                // counts as corruption.
                case "CORRUPTION_ERROR": return Regex.IsMatch(text, @"Error: 82[345]\b|torn page|checksum|consistency errors|is corrupt", RegexOptions.IgnoreCase);
                case "MEMORY_PRESSURE": return Regex.IsMatch(text, @"Error: 701\b|insufficient system memory|memory has been paged out", RegexOptions.IgnoreCase);
                case "OPERATING_SYSTEM_ERROR": return Regex.IsMatch(text, @"operating system error", RegexOptions.IgnoreCase);
                case "MISSING_LOG_BLOCK": return Regex.IsMatch(text, @"missing log block|log block.*missing", RegexOptions.IgnoreCase);
                case "SQL_SERVER_FAILOVER": return Regex.IsMatch(text, @"Error: 1480\b|changing roles from", RegexOptions.IgnoreCase);
                default: return false;
            }
        }

        // ------------------------------------------------------------------ server checks

        /// <summary>SQL Server started within the last Parameter1 minutes.</summary>
        public static void Detect_ServerRebooted(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "SERVER_REBOOTED");
            if (t == null) return;
            // The start time and the window both use the target's clock, with a window of
            // Parameter1 minutes, 10 by default. A restart stays visible for the whole window, and
            // using its start time as subject keeps repeats in one finding.
            DataTable d = Target("SELECT sqlserver_start_time FROM sys.dm_os_sys_info WHERE sqlserver_start_time >= DATEADD(MINUTE, -@m, GETDATE())", P("@m", SqlDbType.Int, t.Int1(10)));
            if (d.Rows.Count > 0)
                Raise(jobID, jobName, logFile, "SERVER_REBOOTED", Convert.ToDateTime(d.Rows[0][0]).ToString("yyyy-MM-dd HH:mm"), "SQL Server on " + _serverName + " restarted at " + d.Rows[0][0] + ".", t);
        }

        /// <summary>Full/differential/log backups that failed in the collection interval (msdb job history of backup steps and error log 3041).</summary>
        public static void Detect_BACKUP_FAILED(string now, string jobID, string jobName, string logFile)
        {
            // Gated by the SQLLOGERROR row, which also gates the audit status check.
            Threshold t = GetThreshold(jobID, "SQLLOGERROR");
            if (t == null) return;
            // Only error log lines already pulled into the repository are searched. The window is
            // Parameter1 minutes (60 by default) but never shorter than the collection interval.
            // Each matching line is its own finding, keyed by its time.
            DataTable d = Repo("SELECT LogDate, Descriptions FROM Alert_SQL_Error_Log WHERE JobID = @JobID AND LogDate >= DATEADD(MINUTE, -@m, GETDATE()) AND (Descriptions LIKE N'%BACKUP failed%' OR Descriptions LIKE N'%Error: 3041%')",
                jobID, P("@m", SqlDbType.Int, Math.Max(_frequencyMinutes, t.Int1(60))));
            foreach (DataRow r in d.Rows)
                Raise(jobID, jobName, logFile, "BACKUP_FAILED", Convert.ToDateTime(r["LogDate"]).ToString("yyyy-MM-dd HH:mm:ss"), "Backup failed on " + _serverName + ": " + r["Descriptions"], t);
        }

        /// <summary>Average read or write latency of a database file above Parameter1 ms (50 when unset).</summary>
        public static void Detect_db_latency(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "DATABASE_IO_LATENCY");
            if (t == null) return;
            // Averages are cumulative since the instance started and use integer division. For
            // example, 50 reads with a 2549 ms stall give 50 ms, which does not exceed the default
            // of 50. A file with no reads has a NULL read average and is listed only through its
            // writes.
            foreach (DataRow r in Target(
                "SELECT DB_NAME(vfs.database_id) AS Db, mf.name AS FileName, vfs.io_stall_read_ms / NULLIF(vfs.num_of_reads, 0) AS ReadMs, vfs.io_stall_write_ms / NULLIF(vfs.num_of_writes, 0) AS WriteMs " +
                "FROM sys.dm_io_virtual_file_stats(NULL, NULL) vfs JOIN sys.master_files mf ON mf.database_id = vfs.database_id AND mf.file_id = vfs.file_id " +
                "WHERE vfs.io_stall_read_ms / NULLIF(vfs.num_of_reads, 0) > @ms OR vfs.io_stall_write_ms / NULLIF(vfs.num_of_writes, 0) > @ms",
                P("@ms", SqlDbType.Int, t.Int1(50))).Rows)
                Raise(jobID, jobName, logFile, "DATABASE_IO_LATENCY", r["Db"] + "." + r["FileName"],
                    "File " + r["FileName"] + " of " + r["Db"] + " on " + _serverName + ": read " + r["ReadMs"] + " ms, write " + r["WriteMs"] + " ms on average.", t);
        }

        /// <summary>Buffer cache hit ratio below Parameter1 percent.</summary>
        public static void Detect_BufferCacheHitRatio_Low(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "BUFFER_CACHE_HIT_RATIO_LOW");
            if (t == null) return;
            // Pairs the ratio counter with its base from the same Buffer Manager object. A zero
            // base yields NULL, and the check then stops.
            DataTable d = Target(
                "SELECT 100.0 * a.cntr_value / NULLIF(b.cntr_value, 0) AS Ratio FROM sys.dm_os_performance_counters a JOIN sys.dm_os_performance_counters b ON b.[object_name] = a.[object_name] " +
                "WHERE a.counter_name = N'Buffer cache hit ratio' AND b.counter_name = N'Buffer cache hit ratio base' AND a.[object_name] LIKE N'%Buffer Manager%'");
            if (d.Rows.Count == 0 || d.Rows[0][0] == DBNull.Value) return;
            double v = Convert.ToDouble(d.Rows[0][0]);
            // Raises when the ratio is strictly below Parameter1, 90 by default. The fallback
            // applies only when Parameter1 does not parse.
            if (v < t.Double1(90))
                Raise(jobID, jobName, logFile, "BUFFER_CACHE_HIT_RATIO_LOW", v.ToString("0.#", CultureInfo.InvariantCulture) + "%", "Buffer cache hit ratio on " + _serverName + " is " + v.ToString("0.#", CultureInfo.InvariantCulture) + "%.", t);
        }

        /// <summary>Databases with more than Parameter2 virtual log files (and a log of at least Parameter1 GB).</summary>
        public static void Detect_HIGH_VLF(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "HIGH_VLF");
            if (t == null) return;
            // Parameter2 is the VLF count to exceed, 1000 by default. Parameter1 is the minimum
            // log size in GB, 0 by default, so without Parameter1 every log over the count
            // qualifies.
            foreach (DataRow r in Target(
                "SELECT d.name, ls.total_vlf_count, ls.total_log_size_mb / 1024.0 AS LogGb FROM sys.databases d CROSS APPLY sys.dm_db_log_stats(d.database_id) ls " +
                "WHERE d.state = 0 AND ls.total_vlf_count > @n AND ls.total_log_size_mb / 1024.0 >= @gb",
                P("@n", SqlDbType.Int, t.Int2(1000)), P("@gb", SqlDbType.Float, t.Double1(0))).Rows)
                Raise(jobID, jobName, logFile, "HIGH_VLF", Convert.ToString(r["name"]), "Database " + r["name"] + " on " + _serverName + " has " + r["total_vlf_count"] + " virtual log files.", t);
        }

        /// <summary>Server audits that are not running (the audit trail has a gap).</summary>
        public static void Detect_SQL_Server_Adit_Events(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "SQLLOGERROR");
            if (t == null) return;
            // An audit with no status row is treated as STOPPED. Every audit that is not STARTED
            // is a finding named after it.
            foreach (DataRow r in Target("SELECT a.name, ISNULL(s.status_desc, N'STOPPED') AS Status FROM sys.server_audits a LEFT JOIN sys.dm_server_audit_status s ON s.audit_id = a.audit_id WHERE ISNULL(s.status_desc, N'STOPPED') <> N'STARTED'").Rows)
                Raise(jobID, jobName, logFile, "SQL_SERVER_AUDIT_EVENTS", Convert.ToString(r["name"]), "Server audit " + r["name"] + " on " + _serverName + " is " + r["Status"] + ".", t);
        }

        /// <summary>When a sysjobhistory row's run ended: its start (run_date, run_time) plus its run_duration (HHMMSS).</summary>
        private const string RunEnd = "DATEADD(SECOND, h.run_duration / 10000 * 3600 + h.run_duration / 100 % 100 * 60 + h.run_duration % 100, msdb.dbo.agent_datetime(h.run_date, h.run_time))";

        /// <summary>SQL Agent job runs that failed and ended in the collection interval, less the jobs Parameter1 excludes (comma list).</summary>
        public static void DetectAgentJobFailure(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "AGENT_JOB_STATS");
            if (t == null) return;
            // Parameter1 is split on commas only, with no bracket handling; the names are trimmed
            // when compared.
            List<string> excluded = new List<string>((t.Parameter1 ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Step 0 is the job outcome row, and run_status 0 is a failure. The run must have
            // ended within the last collection interval by the target's clock, so a failure is
            // normally seen by one run only.
            foreach (DataRow r in Target(
                "SELECT j.name, msdb.dbo.agent_datetime(h.run_date, h.run_time) AS RunAt, LEFT(h.message, 400) AS Msg FROM msdb.dbo.sysjobhistory h JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id " +
                "WHERE h.step_id = 0 AND h.run_status = 0 AND " + RunEnd + " >= DATEADD(MINUTE, -@m, GETDATE())", P("@m", SqlDbType.Int, _frequencyMinutes)).Rows)
            {
                string name = Convert.ToString(r["name"]);
                if (excluded.Exists(x => string.Equals(x.Trim(), name, StringComparison.OrdinalIgnoreCase))) continue;
                Raise(jobID, jobName, logFile, "AGENT JOB FAILED", name, "Agent job " + name + " on " + _serverName + " failed at " + r["RunAt"] + ": " + r["Msg"], t);
            }
        }

        // ------------------------------------------------------------------ backups missing

        public static void Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold(string now, string jobID, string jobName, string logFile) { BackupMissing(jobID, jobName, logFile, "FULL_BACKUP_MISSING_ALERT_ONLY", "D", "DAY"); }
        /// <summary>
        /// Differential limits are in hours, log limits in minutes, and full limits in days.
        /// </summary>
        public static void Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold(string now, string jobID, string jobName, string logFile) { BackupMissing(jobID, jobName, logFile, "DIFF_BACKUP_MISSING_ALERT_ONLY", "I", "HOUR"); }
        public static void Detect_LOG_BACKUP_MISSING_ALERT_ONLY_Threshold(string now, string jobID, string jobName, string logFile) { BackupMissing(jobID, jobName, logFile, "LOG_BACKUP_MISSING_ALERT_ONLY", "L", "MINUTE"); }

        /// <summary>
        /// Listed databases (Parameter1) whose last backup of the type is older than Parameter2
        /// days / hours / minutes, or that have none. Log backups only for databases not in SIMPLE
        /// recovery. The differential check skips the weekdays its postpone column names.
        /// </summary>
        private static void BackupMissing(string jobID, string jobName, string logFile, string category, string type, string unit)
        {
            Threshold t = GetThreshold(jobID, category);
            if (t == null) return;
            // For the differential check the postpone column holds weekday names, so
            // PostponeWindow falls back to 60 minutes for it.
            if (type == "I" && IsExcludedDay(t.Postpone, DateTime.Today.DayOfWeek)) return;
            List<string> dbs = ParseDbList(t.Parameter1);
            // Defaults when Parameter2 is not a positive integer: 7 days, 24 hours or 60 minutes.
            int limit = t.Int2(type == "D" ? 7 : type == "I" ? 24 : 60);
            // tempdb (id 2) and databases not online are skipped, and log backups are expected
            // only outside SIMPLE recovery (recovery_model 3). The LEFT JOIN keeps databases that
            // never had a backup of the type, with a NULL LastBackup.
            DataTable d = Target(
                "SELECT d.name, MAX(b.backup_finish_date) AS LastBackup FROM sys.databases d LEFT JOIN msdb.dbo.backupset b ON b.database_name = d.name AND b.type = @type " +
                "WHERE d.database_id <> 2 AND d.state = 0 AND (@type <> 'L' OR d.recovery_model <> 3) GROUP BY d.name",
                P("@type", SqlDbType.Char, type));
            foreach (DataRow r in d.Rows)
            {
                string db = Convert.ToString(r["name"]);
                // Parameter1 narrows the check to the listed databases; an empty list checks all
                // of them.
                if (dbs.Count > 0 && !dbs.Exists(x => string.Equals(x, db, StringComparison.OrdinalIgnoreCase))) continue;
                DateTime? lastBackup = r["LastBackup"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["LastBackup"]);
                if (!IsBackupOverdue(lastBackup, DateTime.Now, limit, unit)) continue;
                Raise(jobID, jobName, logFile, category, db, (type == "D" ? "Full" : type == "I" ? "Differential" : "Log") + " backup of " + db + " on " + _serverName + " is missing: last "
                    + (lastBackup.HasValue ? lastBackup.Value.ToString("yyyy-MM-dd HH:mm") : "never") + ", allowed " + limit + " " + unit.ToLowerInvariant() + "(s).", t);
            }
        }

        /// <summary>No backup at all, or the last one older than the allowed days / hours / minutes.</summary>
        public static bool IsBackupOverdue(DateTime? lastBackup, DateTime now, int limit, string unit)
        {
            if (!lastBackup.HasValue) return true;
            // Any unit other than DAY or HOUR is treated as minutes.
            TimeSpan allowed = unit == "DAY" ? TimeSpan.FromDays(limit) : unit == "HOUR" ? TimeSpan.FromHours(limit) : TimeSpan.FromMinutes(limit);
            // The comparison is strictly greater. With a 7-day limit, a backup exactly 7 days old
            // is not overdue, but one a minute older is.
            return now - lastBackup.Value > allowed;
        }

        /// <summary>"Saturday,Sunday" names the days the differential check is skipped.</summary>
        public static bool IsExcludedDay(string days, DayOfWeek day)
        {
            if (string.IsNullOrWhiteSpace(days)) return false;
            foreach (string d in days.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(d.Trim(), day.ToString(), StringComparison.OrdinalIgnoreCase) || string.Equals(d.Trim(), day.ToString().Substring(0, 3), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ------------------------------------------------------------------ Always On

        /// <summary>Secondary replicas whose last commit is more than Parameter1 seconds behind the primary.</summary>
        public static void Detect_AlwaysOn_SecReplicaLag_Delay(string now, string jobID, string jobName, string logFile)
        {
            Threshold t = GetThreshold(jobID, "ALWAYSON_SECONDARY_LAG_DELAY");
            if (t == null) return;
            // Lag is the gap in seconds between each secondary's last commit and the primary's
            // last commit for the same availability database. It must exceed Parameter1 seconds,
            // 60 by default.
            foreach (DataRow r in Target(
                "SELECT ar.replica_server_name, DB_NAME(s.database_id) AS Db, DATEDIFF(SECOND, s.last_commit_time, p.last_commit_time) AS LagSec FROM sys.dm_hadr_database_replica_states s " +
                "JOIN sys.dm_hadr_database_replica_states p ON p.group_database_id = s.group_database_id AND p.is_primary_replica = 1 JOIN sys.availability_replicas ar ON ar.replica_id = s.replica_id " +
                "WHERE s.is_primary_replica = 0 AND DATEDIFF(SECOND, s.last_commit_time, p.last_commit_time) > @s", P("@s", SqlDbType.Int, t.Int1(60))).Rows)
                Raise(jobID, jobName, logFile, "ALWAYSON_SECONDARY_LAG_DELAY", r["replica_server_name"] + "." + r["Db"],
                    "Secondary " + r["replica_server_name"] + " of " + r["Db"] + " is " + r["LagSec"] + " s behind the primary.", t);
        }

        /// <summary>
        /// The nine wrappers each pass one suspend_reason_desc value.
        /// </summary>
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_USER(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_USER"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_PARTNER"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_REDO(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_REDO"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_Apply(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_APPLY"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_CAPTURE"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_RESTART(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_RESTART"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_UNDO(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_UNDO"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_REVALIDATION"); }
        public static void Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE(string now, string jobID, string jobName, string logFile) { Suspended(jobID, jobName, logFile, "SUSPEND_FROM_XRF_UPDATE"); }

        /// <summary>Availability databases suspended for the reason.</summary>
        private static void Suspended(string jobID, string jobName, string logFile, string reason)
        {
            // All reasons share the AO_SUSPENDED_FROM_REASONS row, and t.Category carries that
            // name into Raise. Every reason is therefore recorded under one category with
            // replica.database as its subject, so two reasons for the same database share one
            // finding.
            Threshold t = GetThreshold(jobID, "AO_SUSPENDED_FROM_REASONS");
            if (t == null) return;
            foreach (DataRow r in Target(
                "SELECT ar.replica_server_name, DB_NAME(s.database_id) AS Db FROM sys.dm_hadr_database_replica_states s JOIN sys.availability_replicas ar ON ar.replica_id = s.replica_id " +
                "WHERE s.is_suspended = 1 AND s.suspend_reason_desc = @r", P("@r", SqlDbType.NVarChar, reason)).Rows)
                Raise(jobID, jobName, logFile, t.Category, r["replica_server_name"] + "." + r["Db"], "Data movement of " + r["Db"] + " on " + r["replica_server_name"] + " is suspended (" + reason + ").", t);
        }

        // ------------------------------------------------------------------ Azure SQL Database

        /// <summary>Each listed database (comma list) must accept a connection.</summary>
        public static void Detect_AZ_SQL_DB_CONNECTION_FAILED(string now, string jobID, string jobName, string logFile, string databases)
        {
            // Gated by CONNECTIVITY. Each database in the comma list gets its own connection
            // attempt against the current target's server, with a 15-second timeout.
            Threshold t = GetThreshold(jobID, "CONNECTIVITY");
            if (t == null) return;
            foreach (string db in (databases ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(_targetConnString) { InitialCatalog = db.Trim(), ConnectTimeout = 15 };
                // Any exception counts as a refused connection, with the database as the subject.
                try { using (SqlConnection c = new SqlConnection(b.ConnectionString)) c.Open(); }
                catch (Exception ex) { Raise(jobID, jobName, logFile, "AZ_SQL_DB_CONNECTION_FAILED", db.Trim(), "Azure SQL database " + db.Trim() + " refused a connection: " + ex.Message, t); }
            }
        }

        /// <summary>Listed databases that hit 95% of a resource limit (CPU, data IO, log write, workers) in the last 15 minutes.</summary>
        public static void Detect_AZ_SQL_DB_Throttled_Alert(string now, string jobID, string jobName, string logFile, string databases)
        {
            // Gated by the CPU threshold row, but its parameters are not read: the limit is a
            // fixed 95%.
            Threshold t = GetThreshold(jobID, "CPU");
            if (t == null) return;
            foreach (string db in (databases ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Uses the same server and login as the target, switched to each listed database
                // in turn.
                SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(_targetConnString) { InitialCatalog = db.Trim() };
                DataTable d = new DataTable();
                using (SqlConnection c = new SqlConnection(b.ConnectionString))
                using (SqlDataAdapter a = new SqlDataAdapter(
                    "SELECT MAX(avg_cpu_percent) AS Cpu, MAX(avg_data_io_percent) AS DataIo, MAX(avg_log_write_percent) AS LogWrite, MAX(max_worker_percent) AS Workers " +
                    "FROM sys.dm_db_resource_stats WHERE end_time >= DATEADD(MINUTE, -15, GETUTCDATE())", c))
                    a.Fill(d);
                // MAX without GROUP BY always returns one row. Its values are NULL when no reading
                // falls in the window, and NULL columns are skipped below.
                if (d.Rows.Count == 0) continue;
                List<string> hit = new List<string>();
                // Each column at or over 95 is named in the message, for example "Cpu 97.5%,
                // LogWrite 96%". An exception from one database leaves the method, so later
                // databases in the list are not checked.
                foreach (DataColumn col in d.Columns)
                    if (d.Rows[0][col] != DBNull.Value && Convert.ToDouble(d.Rows[0][col]) >= 95) hit.Add(col.ColumnName + " " + Convert.ToDouble(d.Rows[0][col]).ToString("0.#", CultureInfo.InvariantCulture) + "%");
                if (hit.Count > 0) Raise(jobID, jobName, logFile, "AZ_SQL_DB_THROTTLED", db.Trim(), "Azure SQL database " + db.Trim() + " is at its limit: " + string.Join(", ", hit.ToArray()) + ".", t);
            }
        }

        // ------------------------------------------------------------------ recording and mail

        /// <summary>One check of the job: AlertMe_Threshold_Definition (switched on).</summary>
        public class Threshold
        {
            /// <summary>
            /// Set to the category name that was asked for.
            /// </summary>
            public string Category;
            public string Parameter1;
            public string Parameter2;
            public string Postpone;

            public int Int1(int fallback) { return ToInt(Parameter1, fallback); }
            public int Int2(int fallback) { return ToInt(Parameter2, fallback); }
            public double Double1(double fallback) { return ToDouble(Parameter1, fallback); }
            public double Double2(double fallback) { return ToDouble(Parameter2, fallback); }

            /// <summary>
            /// Only positive integers count: "0", "-5", "" and "2.5" all give the fallback.
            /// </summary>
            public static int ToInt(string s, int fallback) { int v; return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0 ? v : fallback; }
            /// <summary>
            /// Any number that parses counts, including zero and negatives. The invariant culture
            /// with NumberStyles.Float means "12.5" parses but "12,5" falls back.
            /// </summary>
            public static double ToDouble(string s, double fallback) { double v; return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback; }
        }

        private static Threshold GetThreshold(string jobID, string category)
        {
            // Only an enabled row counts; when several match, TOP 1 takes one of them.
            DataTable d = Repo("SELECT TOP 1 CategoryName, Parameter1, Parameter2, Notification_postpone_HowLong_HH_MM_DD FROM AlertMe_Threshold_Definition WHERE JobID = @JobID AND CategoryName = @C AND ThresholdRequired = 1",
                jobID, P("@C", SqlDbType.NVarChar, category));
            // null tells every caller that the check is off.
            if (d.Rows.Count == 0) return null;
            DataRow r = d.Rows[0];
            // as string turns DBNull into null, which the Int and Double helpers treat as unset.
            return new Threshold
            {
                Category = category,
                Parameter1 = r["Parameter1"] as string,
                Parameter2 = r["Parameter2"] as string,
                Postpone = r["Notification_postpone_HowLong_HH_MM_DD"] as string
            };
        }

        public static bool IsAtOrAbove(double value, double threshold) { return value >= threshold; }

        /// <summary>"[Sales],[HR]" or "Sales, HR" -> Sales, HR; "DB_NameList", "ALL" or empty -> every database.</summary>
        public static List<string> ParseDbList(string list)
        {
            List<string> dbs = new List<string>();
            string s = (list ?? "").Trim();
            if (s.Length == 0 || string.Equals(s, "DB_NameList", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "ALL", StringComparison.OrdinalIgnoreCase)) return dbs;
            // Bracketed names take priority. "[Sales],[R&D]]x]" gives Sales and R&D]x, with "]]"
            // read as a single "]".
            foreach (Match m in Regex.Matches(s, @"\[((?:[^\]]|\]\])+)\]")) dbs.Add(m.Groups[1].Value.Replace("]]", "]"));
            // Only when no bracketed name was found is the text split on commas or semicolons and
            // trimmed: "Sales; HR" gives Sales and HR.
            if (dbs.Count == 0)
                foreach (string p in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) if (p.Trim().Length > 0) dbs.Add(p.Trim());
            return dbs;
        }

        /// <summary>
        /// How long an open alert is not mailed again: "HH:MM" or "HH:MM:DD" (hours, minutes, days)
        /// from the check's postpone column; a plain number is minutes; anything else (e.g. the
        /// weekday list of the differential check) or empty means 60 minutes.
        /// </summary>
        public static TimeSpan PostponeWindow(string value)
        {
            string s = (value ?? "").Trim();
            int n;
            // A positive plain number is minutes, so "30" is half an hour. "0" falls through to
            // the default.
            if (int.TryParse(s, out n) && n > 0) return TimeSpan.FromMinutes(n);
            // Hours and minutes, with an optional third part read as days, separated by ":" or
            // "_". "02:30" is 2 h 30 min, and "01:00:2" is 2 days and 1 hour.
            Match m = Regex.Match(s, @"^(\d{1,3})[:_](\d{1,2})(?:[:_](\d{1,3}))?$");
            if (m.Success)
            {
                TimeSpan w = TimeSpan.FromHours(int.Parse(m.Groups[1].Value)) + TimeSpan.FromMinutes(int.Parse(m.Groups[2].Value))
                             + (m.Groups[3].Success ? TimeSpan.FromDays(int.Parse(m.Groups[3].Value)) : TimeSpan.Zero);
                // "00:00" parses but gives a zero window, so the default applies.
                if (w > TimeSpan.Zero) return w;
            }
            return TimeSpan.FromMinutes(60);
        }

        /// <summary>
        /// Records one finding. An open finding of the same job, category and subject seen within the
        /// postpone window is only extended (EventDateServer_EndTime); otherwise a new row is written
        /// and the job's recipients are mailed.
        /// </summary>
        private static void Raise(string jobID, string jobName, string logFile, string category, string subject, string message, Threshold t)
        {
            // The subject is cut to 100 characters. Together with job and category, it is the
            // finding's key.
            string value = Truncate(subject, 100);
            TimeSpan window = PostponeWindow(t == null ? null : t.Postpone);
            // The window is measured from EventDateServer_EndTime, which each extension moves to
            // now. A condition seen every 5 minutes under a 60-minute window therefore keeps one
            // finding and one mail for as long as it lasts. The minutes are truncated, so a window
            // under a minute becomes 0. A dismissed finding is never extended.
            int extended = RepoExec(
                "UPDATE Alert_Session_Data_Found SET EventDateServer_EndTime = GETDATE() WHERE JobID = @JobID AND ThresholdCategoryName = @C AND CurrentUsageValue = @V AND Dismiss = 0 " +
                "AND EventDateServer_EndTime >= DATEADD(MINUTE, -@w, GETDATE())", jobID,
                P("@C", SqlDbType.NVarChar, category), P("@V", SqlDbType.NVarChar, value), P("@w", SqlDbType.Int, (int)window.TotalMinutes));
            // The log line is written whether or not a mail follows.
            LogWriter.LogWrite(DateTime.Now.ToString() + " ALERT " + category + " : " + message, logFile);
            if (extended > 0) return;
            RepoExec("INSERT INTO Alert_Session_Data_Found (JobID, ThresholdCategoryName, CurrentUsageValue, EventDateServer_FromTime, EventDateServer_EndTime, Dismiss) VALUES (@JobID, @C, @V, GETDATE(), GETDATE(), 0)",
                jobID, P("@C", SqlDbType.NVarChar, category), P("@V", SqlDbType.NVarChar, value));
            // Recipients come from the job's AlertMe row as one string passed unchanged to
            // SendEmail. With no recipients the finding is only recorded.
            object to = RepoScalar("SELECT JobExecutionStatusEmailRecepient FROM AlertMe WHERE JobID = @JobID", jobID);
            if (to == null || to == DBNull.Value || Convert.ToString(to).Trim().Length == 0) return;
            try
            {
                // The mail subject shows the category with underscores turned into spaces.
                SendEmailToClient.SendEmail(Convert.ToString(to), "ALERT - " + category.Replace('_', ' ') + " - " + _serverName + " (" + jobName + ")", DateTime.Now.ToString() + " - " + message);
            }
            catch (Exception ex)
            {
                // A mail failure is only logged. The finding is already recorded, so within the
                // window the next run extends it instead of mailing.
                LogWriter.LogWrite(DateTime.Now.ToString() + " The alert mail for " + category + " was not sent : " + ex.Message, logFile);
            }
        }

        // ------------------------------------------------------------------ connections

        private static void SetTarget(string jobID, string frequency, string serverName, string loginName, string loginPwd, string database, string authType)
        {
            int f;
            // Frequency must be a positive integer; otherwise 5 minutes is used.
            _frequencyMinutes = int.TryParse((frequency ?? "").Trim(), out f) && f > 0 ? f : 5;
            _targetJobId = jobID;
            _serverName = serverName;
            // ConnectTimeout 30 applies to every target connection built from this string,
            // TargetIn's included.
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = string.IsNullOrEmpty(database) ? "master" : database, ConnectTimeout = 30, ApplicationName = "SQLPlanner Alert Collector" };
            // Any authentication type containing WINDOWS, in any case, uses the collector's own
            // Windows identity. Everything else, Azure Active Directory types included, is sent as
            // a SQL Server login.
            if ((authType ?? "").IndexOf("WINDOWS", StringComparison.OrdinalIgnoreCase) >= 0) b.IntegratedSecurity = true;
            else { b.UserID = loginName; b.Password = loginPwd; }
            _targetConnString = b.ConnectionString;
        }

        /// <summary>Opens the server once; records Alert_SQL_Server_Connectivity and raises CONNECTIVITY when it does not answer.</summary>
        private static bool CheckConnectivity(string jobID, string logFile)
        {
            try
            {
                // The connection is opened and closed at once; only reachability is recorded.
                using (SqlConnection c = new SqlConnection(_targetConnString)) c.Open();
                Globals.SQL_Server_Not_Reachable = "NO";
                RepoExec("INSERT INTO Alert_SQL_Server_Connectivity (JobID, CreateDateTime, ServerConnected, Descriptions) VALUES (@JobID, GETDATE(), '1', '')", jobID);
                return true;
            }
            catch (Exception ex)
            {
                Globals.SQL_Server_Not_Reachable = "YES";
                LogWriter.LogWrite(DateTime.Now.ToString() + " SQL Server " + _serverName + " is not reachable : " + ex.Message, logFile);
                // Repository failures while recording the outage are logged but do not change the
                // result.
                try
                {
                    RepoExec("INSERT INTO Alert_SQL_Server_Connectivity (JobID, CreateDateTime, ServerConnected, Descriptions) VALUES (@JobID, GETDATE(), '0', @D)", jobID, P("@D", SqlDbType.NVarChar, ex.Message));
                    Threshold t = GetThreshold(jobID, "CONNECTIVITY");
                    if (t != null) Raise(jobID, Globals.JobName, logFile, "CONNECTIVITY", _serverName, "SQL Server " + _serverName + " is not reachable: " + ex.Message, t);
                }
                catch (Exception repoEx)
                {
                    LogWriter.LogWrite(DateTime.Now.ToString() + " The connectivity result was not recorded : " + repoEx.Message, logFile);
                }
                // false stops the pull that called this method.
                return false;
            }
        }

        private static SqlParameter P(string name, SqlDbType type, object value)
        {
            // null becomes DBNull, so an absent value is sent as SQL NULL instead of leaving the
            // parameter unsupplied.
            return new SqlParameter(name, type) { Value = value ?? DBNull.Value };
        }

        private static DataTable Target(string sql, params SqlParameter[] ps)
        {
            // Guards against a Detect call before any pull in this process.
            if (string.IsNullOrEmpty(_targetConnString)) throw new InvalidOperationException("No monitored server: PullDataOfServer has not run for this job.");
            return TargetIn(null, sql, ps);
        }

        private static SqlCommand RepoCommand(SqlConnection c, string sql, string jobID, SqlParameter[] ps)
        {
            SqlCommand cmd = new SqlCommand(sql, c);
            Guid id;
            // Every repository statement gets @JobID whether it uses it or not. A job id that is
            // not a GUID binds NULL, so JobID = @JobID matches nothing.
            cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = Guid.TryParse(jobID, out id) ? (object)id : DBNull.Value;
            cmd.Parameters.AddRange(ps);
            return cmd;
        }

        private static DataTable Repo(string sql, string jobID, params SqlParameter[] ps)
        {
            // Fill opens and closes the connection itself.
            DataTable d = new DataTable();
            using (SqlConnection c = new SqlConnection(CE_connString))
            using (SqlCommand cmd = RepoCommand(c, sql, jobID, ps))
            using (SqlDataAdapter a = new SqlDataAdapter(cmd))
                a.Fill(d);
            return d;
        }

        private static object RepoScalar(string sql, string jobID, params SqlParameter[] ps)
        {
            using (SqlConnection c = new SqlConnection(CE_connString))
            using (SqlCommand cmd = RepoCommand(c, sql, jobID, ps))
            {
                c.Open();
                // ExecuteScalar gives null when no row comes back and DBNull for a NULL value,
                // which is why callers test both.
                return cmd.ExecuteScalar();
            }
        }

        private static int RepoExec(string sql, string jobID, params SqlParameter[] ps)
        {
            using (SqlConnection c = new SqlConnection(CE_connString))
            using (SqlCommand cmd = RepoCommand(c, sql, jobID, ps))
            {
                c.Open();
                // Returns the rows affected; Raise uses this to know whether an open finding was
                // extended.
                return cmd.ExecuteNonQuery();
            }
        }

        private static string Truncate(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n); }

        // ------------------------------------------------------------------ kept events and states

        /// <summary>One deadlock of the system_health session into Alert_Deadlock_Data: victim, the other process, each process's statement, the first two resources' objects.</summary>
        private static void KeepDeadlock(string jobID, object at, string report)
        {
            if (string.IsNullOrEmpty(report)) return;
            XmlDocument doc = new XmlDocument();
            // A report that is not well-formed XML throws here, before anything is stored.
            doc.LoadXml(report);
            string victim = Attr(doc.SelectSingleNode("deadlock/victim-list/victimProcess"), "id");
            XmlNodeList processes = doc.SelectNodes("deadlock/process-list/process");
            XmlNodeList resources = doc.SelectNodes("deadlock/resource-list/*");
            string other = null, db = null;
            // The first process that is not the victim becomes the other process. The victim's
            // database comes from currentdbname. When only the numeric currentdb is given, it
            // comes from DB_NAME on the target instead.
            foreach (XmlNode p in processes)
            {
                if (Attr(p, "id") != victim) { if (other == null) other = Attr(p, "id"); continue; }
                db = Attr(p, "currentdbname");
                if (db == null && Attr(p, "currentdb") != null) db = Convert.ToString(Target("SELECT DB_NAME(@id) AS Db", P("@id", SqlDbType.Int, Threshold.ToInt(Attr(p, "currentdb"), 0))).Rows[0][0]);
            }
            // Keyed on event time and victim, so a deadlock still in the ring buffer on the next
            // run is not stored twice. The two detail columns and two object columns take the
            // first two processes and resources in report order, whichever is the victim.
            RepoExec("IF NOT EXISTS (SELECT 1 FROM Alert_Deadlock_Data WHERE JobID = @JobID AND EventDateTime = @At AND Victim_Process_ID = @V) " +
                     "INSERT INTO Alert_Deadlock_Data (JobID, EventDateTime, DBNAME, Victim_Process_ID, Normal_Process_ID, ProcessID1_Details, ProcessID2_Details, ObjectName1, ObjectName2) VALUES (@JobID, @At, @Db, @V, @N, @P1, @P2, @O1, @O2)", jobID,
                P("@At", SqlDbType.DateTime, at), P("@Db", SqlDbType.NVarChar, db), P("@V", SqlDbType.NVarChar, victim), P("@N", SqlDbType.NVarChar, other),
                P("@P1", SqlDbType.NVarChar, processes.Count > 0 ? ProcessDetails(processes[0]) : null), P("@P2", SqlDbType.NVarChar, processes.Count > 1 ? ProcessDetails(processes[1]) : null),
                P("@O1", SqlDbType.NVarChar, resources.Count > 0 ? Attr(resources[0], "objectname") : null), P("@O2", SqlDbType.NVarChar, resources.Count > 1 ? Attr(resources[1], "objectname") : null));
        }

        private static string Attr(XmlNode n, string name) { XmlAttribute a = n == null || n.Attributes == null ? null : n.Attributes[name]; return a == null ? null : a.Value; }

        private static string ProcessDetails(XmlNode p)
        {
            XmlNode input = p.SelectSingleNode("inputbuf");
            return Details("PROCESS_ID", Attr(p, "id"), "SPID", Attr(p, "spid"), "LOGIN_NAME", Attr(p, "loginname"), "HOST_NAME", Attr(p, "hostname"), "CLIENT_APP", Attr(p, "clientapp"),
                "LOCK_MODE", Attr(p, "lockMode"), "WAIT_RESOURCE", Attr(p, "waitresource"), "currentdbname", Attr(p, "currentdbname"), "QUERY_DETAILS", input == null ? null : input.InnerText.Trim());
        }

        /// <summary>"KEY: value" pieces between the " *|-| " separators the deadlock and blocking pages split their details on (DelimitedTextFormatter); empty values left out.</summary>
        private static string Details(params object[] keyValues)
        {
            List<string> parts = new List<string>();
            // Reads key/value pairs, ignoring an odd trailing key. Details("SPID", 53,
            // "LOGIN_NAME", DBNull.Value, "HOST_NAME", "web1") gives "SPID: 53 *|-| HOST_NAME:
            // web1".
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                string v = keyValues[i + 1] == null || keyValues[i + 1] == DBNull.Value ? "" : Convert.ToString(keyValues[i + 1], CultureInfo.InvariantCulture).Trim();
                if (v.Length > 0) parts.Add(keyValues[i] + ": " + v);
            }
            return string.Join(" *|-| ", parts.ToArray());
        }

        /// <summary>
        /// Long-running queries: the events of the SQLPlanner_long_queries session (Settings' recreate: its file target on a server,
        /// its ring buffer on an Azure SQL database) newer than the last one kept for the job, into Alert_LongRunningQuery_Monitoring_ExEv.
        /// The cached plan comes along when the job's PULL_QRY_PLAN_DATA is set ('NA' when it has left the cache, 'DISABLED' when not pulled).
        /// </summary>
        private static void PullLongQueries(string jobID, bool managedDb, string logFile)
        {
            try
            {
                // Minutes between the target's local time and UTC. Event timestamps are UTC, while
                // the repository keeps local times.
                int offset = Convert.ToInt32(Target("SELECT DATEDIFF(MINUTE, GETUTCDATE(), GETDATE()) AS Offset").Rows[0][0]);
                object last = RepoScalar("SELECT MAX(QueryCompletedEndDatetime) FROM Alert_LongRunningQuery_Monitoring_ExEv WHERE JobID = @JobID", jobID);
                // The newest kept end time is local, so it is moved back to UTC. With an offset of
                // +60 and a last end of 10:00 local, events after 09:00 UTC are read. With nothing
                // kept, the read starts one day back by this process's clock.
                DateTime sinceUtc = (last == null || last == DBNull.Value ? DateTime.Now.AddDays(-1) : Convert.ToDateTime(last)).AddMinutes(-offset);
                object planFlag = RepoScalar("SELECT PULL_QRY_PLAN_DATA FROM AlertMe WHERE JobID = @JobID", jobID);
                // With PULL_QRY_PLAN_DATA on, each event's cached plan is fetched too.
                bool withPlan = planFlag != null && planFlag != DBNull.Value && Convert.ToBoolean(planFlag);
                // For an Azure database the whole ring buffer comes back as one XML document, so
                // the time filter is applied only per event below. On a server, .xel is stripped
                // from the session's file name and *.xel appended, so every rollover file is read.
                // Without the session, @file stays NULL, no result set comes back and the table is
                // empty.
                DataTable data = Target(managedDb
                    ? "SELECT CAST(t.target_data AS nvarchar(max)) AS Data FROM sys.dm_xe_database_session_targets t JOIN sys.dm_xe_database_sessions s ON s.address = t.event_session_address " +
                      "WHERE s.name = N'SQLPlanner_long_queries' AND t.target_name = N'ring_buffer'"
                    : "DECLARE @file nvarchar(4000) = (SELECT TOP 1 CAST(c.column_value AS nvarchar(4000)) FROM sys.dm_xe_session_object_columns c JOIN sys.dm_xe_sessions s ON s.address = c.event_session_address " +
                      "WHERE s.name = N'SQLPlanner_long_queries' AND c.object_type = N'target' AND c.column_name = N'filename'); " +
                      "IF @file LIKE N'%.xel' SET @file = LEFT(@file, LEN(@file) - 4); SET @file = @file + N'*.xel'; " +
                      "IF @file IS NOT NULL SELECT CAST(f.event_data AS nvarchar(max)) AS Data FROM sys.fn_xe_file_target_read_file(@file, NULL, NULL, NULL) f " +
                      "WHERE CAST(f.event_data AS xml).value('(event/@timestamp)[1]', 'datetime2') > @since",
                    P("@since", SqlDbType.DateTime2, sinceUtc));
                int kept = 0;
                foreach (DataRow row in data.Rows)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Convert.ToString(row["Data"]));
                    foreach (XmlNode ev in doc.SelectNodes("//event"))
                    {
                        DateTime end = DateTime.Parse(Attr(ev, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                        // Events at or before the high-water mark are skipped; for ring buffer
                        // data this is the only time filter.
                        if (end <= sinceUtc) continue;
                        // Stored end times are converted to the target's local time.
                        end = end.AddMinutes(offset);
                        // The plan is DISABLED when plans are off and NA until a plan is actually
                        // found.
                        string handle = EventValue(ev, "action", "plan_handle"), plan = withPlan ? "NA" : "DISABLED";
                        if (withPlan && !string.IsNullOrEmpty(handle))
                        {
                            // CONVERT style 1 needs a 0x prefix, which is added when the event
                            // gives the handle without one.
                            DataTable qp = Target("SELECT query_plan FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @h, 1))", P("@h", SqlDbType.NVarChar, handle.StartsWith("0x") ? handle : "0x" + handle));
                            if (qp.Rows.Count > 0 && qp.Rows[0][0] != DBNull.Value) plan = Convert.ToString(qp.Rows[0][0]);
                        }
                        bool hasPlan = plan != "NA" && plan != "DISABLED";
                        // duration and cpu_time are in microseconds, so 2500000 gives 2.5 s. The
                        // start time is the end minus the duration.
                        double durationSec = ToDouble(EventValue(ev, "data", "duration")) / 1000000.0;
                        // statement is read first, and batch_text when statement is absent.
                        string statement = EventValue(ev, "data", "statement") ?? EventValue(ev, "data", "batch_text");
                        // Keyed on end time, event name and handle, so overlapping runs do not
                        // duplicate events. The three flags are plain text searches of the plan
                        // XML and are false without a plan. Reads and writes are 8 KB pages stored
                        // as MB.
                        RepoExec("IF NOT EXISTS (SELECT 1 FROM Alert_LongRunningQuery_Monitoring_ExEv WHERE JobID = @JobID AND QueryCompletedEndDatetime = @En AND Qry_event_name = @Ev AND plan_handle = @H) " +
                                 "INSERT INTO Alert_LongRunningQuery_Monitoring_ExEv (JobID, QueryCompletedStartDatetime, QueryCompletedEndDatetime, _database_name, sql_text, _statement, Query_plan, plan_handle, " +
                                 "IMPLICIT_CONVERSIONS_Found, INDEX_SCAN_Found, Missing_INDEX_Found, Qry_event_name, CPU_Time_Sec, duration, physical_reads_MB, logical_reads_MB, writes_MB, row_count, client_app_name, client_hostname, session_nt_username, username) " +
                                 "VALUES (@JobID, @St, @En, @Db, @Sql, @Stmt, @Plan, @H, @Ic, @Is, @Mi, @Ev, @Cpu, @Dur, @Pr, @Lr, @Wr, @Rc, @App, @Host, @Nt, @User)", jobID,
                            P("@St", SqlDbType.DateTime, end.AddSeconds(-durationSec)), P("@En", SqlDbType.DateTime, end), P("@Db", SqlDbType.NVarChar, EventValue(ev, "action", "database_name")),
                            P("@Sql", SqlDbType.NVarChar, EventValue(ev, "action", "sql_text")), P("@Stmt", SqlDbType.NVarChar, statement), P("@Plan", SqlDbType.NVarChar, plan), P("@H", SqlDbType.NVarChar, handle ?? ""),
                            P("@Ic", SqlDbType.Bit, hasPlan && plan.Contains("CONVERT_IMPLICIT")), P("@Is", SqlDbType.Bit, hasPlan && (plan.Contains("PhysicalOp=\"Index Scan\"") || plan.Contains("PhysicalOp=\"Clustered Index Scan\"") || plan.Contains("PhysicalOp=\"Table Scan\""))),
                            P("@Mi", SqlDbType.Bit, hasPlan && plan.Contains("<MissingIndexes>")), P("@Ev", SqlDbType.NVarChar, Attr(ev, "name")),
                            P("@Cpu", SqlDbType.Float, ToDouble(EventValue(ev, "data", "cpu_time")) / 1000000.0), P("@Dur", SqlDbType.Float, durationSec),
                            P("@Pr", SqlDbType.Float, ToDouble(EventValue(ev, "data", "physical_reads")) * 8 / 1024), P("@Lr", SqlDbType.Float, ToDouble(EventValue(ev, "data", "logical_reads")) * 8 / 1024),
                            P("@Wr", SqlDbType.Float, ToDouble(EventValue(ev, "data", "writes")) * 8 / 1024), P("@Rc", SqlDbType.BigInt, (long)ToDouble(EventValue(ev, "data", "row_count"))),
                            P("@App", SqlDbType.NVarChar, EventValue(ev, "action", "client_app_name")), P("@Host", SqlDbType.NVarChar, EventValue(ev, "action", "client_hostname")),
                            P("@Nt", SqlDbType.NVarChar, EventValue(ev, "action", "session_nt_username")), P("@User", SqlDbType.NVarChar, EventValue(ev, "action", "username")));
                        kept++;
                    }
                }
                LogWriter.LogWrite(DateTime.Now.ToString() + " Long-running queries: " + kept + " new event(s) of SQLPlanner_long_queries read from " + _serverName + ".", logFile);
            }
            catch (Exception ex)
            {
                // Any failure ends the pull with a log line; events inserted before it stay in the
                // repository.
                LogWriter.LogWrite(DateTime.Now.ToString() + " Long-running queries were not pulled from " + _serverName + " : " + ex.Message, logFile);
            }
        }

        private static string EventValue(XmlNode ev, string kind, string name)
        {
            // Matches a data or action child by its name attribute and returns its value text, or
            // null when the event has no such child.
            XmlNode v = ev.SelectSingleNode(kind + "[@name='" + name + "']/value");
            return v == null ? null : v.InnerText;
        }

        /// <summary>
        /// Missing or unparsable event values count as 0.
        /// </summary>
        private static double ToDouble(string s) { return Threshold.ToDouble(s, 0); }

        /// <summary>The availability groups of a server with HADR on: each replica's state into AlwaysOn_Replica_Status, each availability database's into AlwaysOn_DB_Status, at the pull's time.</summary>
        private static void PullAlwaysOn(string jobID, object pulled, string logFile)
        {
            // Without HADR the IF returns no result set, so the table stays empty and nothing more
            // is read. Replica states come through a LEFT JOIN, so a replica without a state row
            // is stored with NULL states.
            DataTable replicas = Target(
                "IF CAST(SERVERPROPERTY('IsHadrEnabled') AS int) = 1 SELECT @@SERVERNAME AS Server_Name, ag.name AS GroupName, ar.replica_server_name, rs.role_desc, ar.failover_mode_desc, ar.availability_mode_desc, " +
                "rs.synchronization_health_desc, rs.connected_state_desc, rs.operational_state_desc, rs.last_connect_error_description " +
                "FROM sys.availability_groups ag JOIN sys.availability_replicas ar ON ar.group_id = ag.group_id LEFT JOIN sys.dm_hadr_availability_replica_states rs ON rs.replica_id = ar.replica_id");
            if (replicas.Rows.Count == 0) return;
            foreach (DataRow r in replicas.Rows)
                RepoExec("INSERT INTO AlwaysOn_Replica_Status (JobID, PullDateTime, Server_Name, Availability_Group_Name, Availability_Replica_Server_Name, role_desc, failover_mode_desc, availability_mode_desc, " +
                         "replica_synchronization_health_desc, connected_state_desc, operational_state_desc, last_connect_error_description) VALUES (@JobID, @At, @S, @G, @R, @Role, @F, @A, @H, @C, @O, @E)", jobID,
                    P("@At", SqlDbType.DateTime, pulled), P("@S", SqlDbType.NVarChar, r["Server_Name"]), P("@G", SqlDbType.NVarChar, r["GroupName"]), P("@R", SqlDbType.NVarChar, r["replica_server_name"]),
                    P("@Role", SqlDbType.NVarChar, r["role_desc"]), P("@F", SqlDbType.NVarChar, r["failover_mode_desc"]), P("@A", SqlDbType.NVarChar, r["availability_mode_desc"]),
                    P("@H", SqlDbType.NVarChar, r["synchronization_health_desc"]), P("@C", SqlDbType.NVarChar, r["connected_state_desc"]), P("@O", SqlDbType.NVarChar, r["operational_state_desc"]),
                    P("@E", SqlDbType.NVarChar, r["last_connect_error_description"]));
            // Lag compares each replica's last commit with the primary's for the same database, so
            // the primary's own row gives 0. FailoverReady is Yes, No or NULL.
            DataTable dbs = Target(
                "SELECT ag.name AS GroupName, ar.replica_server_name, rs.role_desc, adc.database_name, s.synchronization_health_desc, s.synchronization_state_desc, s.database_state_desc, s.is_suspended, s.suspend_reason_desc, " +
                "DATEDIFF(SECOND, s.last_commit_time, p.last_commit_time) AS LagSec, CASE cs.is_failover_ready WHEN 1 THEN 'Yes' WHEN 0 THEN 'No' END AS FailoverReady " +
                "FROM sys.dm_hadr_database_replica_states s JOIN sys.availability_replicas ar ON ar.replica_id = s.replica_id JOIN sys.availability_groups ag ON ag.group_id = s.group_id " +
                "JOIN sys.availability_databases_cluster adc ON adc.group_database_id = s.group_database_id LEFT JOIN sys.dm_hadr_availability_replica_states rs ON rs.replica_id = s.replica_id " +
                "LEFT JOIN sys.dm_hadr_database_replica_states p ON p.group_database_id = s.group_database_id AND p.is_primary_replica = 1 " +
                "LEFT JOIN sys.dm_hadr_database_replica_cluster_states cs ON cs.replica_id = s.replica_id AND cs.group_database_id = s.group_database_id");
            foreach (DataRow r in dbs.Rows)
                RepoExec("INSERT INTO AlwaysOn_DB_Status (JobID, PullDateTime, Availability_Group_Name, replica_server_name, role_desc, Availability_DBName, database_synchronization_health_desc, database_synchronization_state_desc, " +
                         "database_state_desc, is_suspended, suspend_reason_desc, secondary_lag_seconds, FailoverReady) VALUES (@JobID, @At, @G, @R, @Role, @D, @H, @SS, @DS, @Su, @SR, @L, @F)", jobID,
                    P("@At", SqlDbType.DateTime, pulled), P("@G", SqlDbType.NVarChar, r["GroupName"]), P("@R", SqlDbType.NVarChar, r["replica_server_name"]), P("@Role", SqlDbType.NVarChar, r["role_desc"]),
                    P("@D", SqlDbType.NVarChar, r["database_name"]), P("@H", SqlDbType.NVarChar, r["synchronization_health_desc"]), P("@SS", SqlDbType.NVarChar, r["synchronization_state_desc"]),
                    P("@DS", SqlDbType.NVarChar, r["database_state_desc"]), P("@Su", SqlDbType.Bit, r["is_suspended"]), P("@SR", SqlDbType.NVarChar, r["suspend_reason_desc"]),
                    P("@L", SqlDbType.Float, r["LagSec"]), P("@F", SqlDbType.NVarChar, r["FailoverReady"]));
            LogWriter.LogWrite(DateTime.Now.ToString() + " Always On: " + replicas.Rows.Count + " replica(s), " + dbs.Rows.Count + " database replica(s) kept from " + _serverName + ".", logFile);
        }

        /// <summary>
        /// Azure SQL Database: each listed database's resource usage (sys.dm_db_resource_stats; the DTU figure is the highest of CPU, data IO and log write)
        /// and its error-log counts (master's sys.event_log) newer than the last kept for the job and database, into Azure_DB_Resource_Usage and Azure_DB_Error_Log.
        /// </summary>
        private static void PullAzureUsage(string jobID, string databases, string logFile)
        {
            // Each database is pulled in its own try, so one failure is logged and the others
            // still run.
            foreach (string name in (databases ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string db = name.Trim();
                try
                {
                    // Both high-water marks are kept per job and database. Stored local times are
                    // turned back to UTC for the comparison, and with nothing kept one day of UTC
                    // history is read.
                    object last = RepoScalar("SELECT MAX(EventDateTime) FROM Azure_DB_Resource_Usage WHERE JobID = @JobID AND database_name = @D", jobID, P("@D", SqlDbType.NVarChar, db));
                    // The DTU figure is the highest of the CPU, data IO and log write percentages:
                    // 40, 75 and 20 store 75.
                    DataTable usage = TargetIn(db,
                        "SELECT end_time, (SELECT MAX(v) FROM (VALUES (avg_cpu_percent), (avg_data_io_percent), (avg_log_write_percent)) x(v)) AS Dtu, avg_instance_cpu_percent, avg_memory_usage_percent, avg_instance_memory_percent, " +
                        "xtp_storage_percent, max_worker_percent, max_session_percent, avg_login_rate_percent, avg_log_write_percent, avg_data_io_percent FROM sys.dm_db_resource_stats WHERE end_time > @since ORDER BY end_time",
                        P("@since", SqlDbType.DateTime, last == null || last == DBNull.Value ? DateTime.UtcNow.AddDays(-1) : Convert.ToDateTime(last).ToUniversalTime()));
                    // end_time is UTC and is stored as this process's local time.
                    foreach (DataRow r in usage.Rows)
                        RepoExec("INSERT INTO Azure_DB_Resource_Usage (JobID, EventDateTime, database_name, DTU_AVG_Percent, avg_instance_cpu_percent, DTU_Memory_AVG_usage_percent, avg_instance_memory_percent, xtp_storage_percent, " +
                                 "max_worker_percent, max_session_percent, avg_login_rate_percent, avg_log_write_percent, avg_data_io_percent) VALUES (@JobID, @At, @D, @Dtu, @Ic, @M, @Im, @X, @W, @S, @L, @Lw, @Io)", jobID,
                            P("@At", SqlDbType.DateTime, DateTime.SpecifyKind(Convert.ToDateTime(r["end_time"]), DateTimeKind.Utc).ToLocalTime()), P("@D", SqlDbType.NVarChar, db), P("@Dtu", SqlDbType.Float, r["Dtu"]),
                            P("@Ic", SqlDbType.Float, r["avg_instance_cpu_percent"]), P("@M", SqlDbType.Float, r["avg_memory_usage_percent"]), P("@Im", SqlDbType.Float, r["avg_instance_memory_percent"]),
                            P("@X", SqlDbType.Float, r["xtp_storage_percent"]), P("@W", SqlDbType.Float, r["max_worker_percent"]), P("@S", SqlDbType.Float, r["max_session_percent"]),
                            P("@L", SqlDbType.Float, r["avg_login_rate_percent"]), P("@Lw", SqlDbType.Float, r["avg_log_write_percent"]), P("@Io", SqlDbType.Float, r["avg_data_io_percent"]));
                    last = RepoScalar("SELECT MAX(start_time) FROM Azure_DB_Error_Log WHERE JobID = @JobID AND database_name = @D", jobID, P("@D", SqlDbType.NVarChar, db));
                    // The error counts come from master's sys.event_log, filtered to this
                    // database.
                    DataTable errors = TargetIn("master",
                        "SELECT start_time, event_subtype_desc, severity, event_count, description, CAST(additional_data AS nvarchar(max)) AS additional_data FROM sys.event_log WHERE database_name = @D AND start_time > @since ORDER BY start_time",
                        P("@D", SqlDbType.NVarChar, db), P("@since", SqlDbType.DateTime, last == null || last == DBNull.Value ? DateTime.UtcNow.AddDays(-1) : Convert.ToDateTime(last).ToUniversalTime()));
                    foreach (DataRow r in errors.Rows)
                        RepoExec("INSERT INTO Azure_DB_Error_Log (JobID, start_time, database_name, event_subtype_desc, severity, event_count, description, additional_data) VALUES (@JobID, @At, @D, @E, @S, @N, @T, @A)", jobID,
                            P("@At", SqlDbType.DateTime, DateTime.SpecifyKind(Convert.ToDateTime(r["start_time"]), DateTimeKind.Utc).ToLocalTime()), P("@D", SqlDbType.NVarChar, db),
                            P("@E", SqlDbType.NVarChar, r["event_subtype_desc"]), P("@S", SqlDbType.Int, r["severity"]), P("@N", SqlDbType.Int, r["event_count"]),
                            P("@T", SqlDbType.NVarChar, r["description"]), P("@A", SqlDbType.NVarChar, r["additional_data"]));
                    LogWriter.LogWrite(DateTime.Now.ToString() + " Azure SQL database " + db + ": " + usage.Rows.Count + " resource reading(s), " + errors.Rows.Count + " error log count(s) kept.", logFile);
                }
                catch (Exception ex)
                {
                    LogWriter.LogWrite(DateTime.Now.ToString() + " Azure SQL database " + db + " usage was not pulled : " + ex.Message, logFile);
                }
            }
        }

        /// <summary>A query on the monitored server, or on another of its databases (an Azure SQL database, or its master).</summary>
        private static DataTable TargetIn(string database, string sql, params SqlParameter[] ps)
        {
            DataTable d = new DataTable();
            // A null database uses the target string as set. Any other name keeps the server and
            // login and swaps only the initial catalog.
            using (SqlConnection c = new SqlConnection(database == null ? _targetConnString : new SqlConnectionStringBuilder(_targetConnString) { InitialCatalog = database }.ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, c))
            using (SqlDataAdapter a = new SqlDataAdapter(cmd))
            {
                // Every target query may run for up to two minutes.
                cmd.CommandTimeout = 120;
                cmd.Parameters.AddRange(ps);
                a.Fill(d);
            }
            return d;
        }
    }
}
