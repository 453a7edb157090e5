/*
 * Reads and manages the job lists for a SQL Server planning dashboard, using the application's own
 * database and, during deletes, the monitored servers themselves. Each public method opens its own
 * connection, runs a query or stored procedure, and maps rows to model objects through the column
 * readers at the bottom, which turn missing columns and NULLs into defaults. The two delete
 * methods work in a fixed order: they remove scheduled tasks through ScheduledTaskHelper and then
 * run stored procedures that clear the job's data. The monitoring-job delete also connects to the
 * monitored server to drop extended-event sessions, decrypting the stored password with the
 * configured key. The options from GetServerFilterOptionsAsync feed GetMaintenanceJobsAsync, which
 * reads the "- ALL SERVER" entry as "no filter".
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using System.Data;

namespace SQLPlanner.Services
{
    public class MonitoredJobListService : IMonitoredJobListService
    {
        /// <summary>
        /// Connection string for the planner's own database; every method opens a fresh
        /// SqlConnection with it and disposes it before returning.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Used only to decrypt the AlertMe Pwd column in DeleteAlertJobAsync before connecting to
        /// a monitored server.
        /// </summary>
        private readonly string _cryptoKey;
        private readonly ILogger<MonitoredJobListService> _logger;

        /// <summary>
        /// Both settings are required: a missing one throws InvalidOperationException here, so the
        /// service cannot be constructed without them.
        /// </summary>
        public MonitoredJobListService(IConfiguration configuration, ILogger<MonitoredJobListService> logger)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _logger = logger;
        }

        // ------------------------------------------------------------------
        // Server health / alerts
        // ------------------------------------------------------------------

        /// <summary>
        /// The "Monitored jobs" status list from the dbo.usp_get_srvr_mntr_lst_status_for_dashboard
        /// stored procedure. One row per monitored server job, with the unread-alert count for its badge.
        /// </summary>
        public async Task<List<ServerHealthJobRow>> GetServerHealthJobsAsync()
        {
            var rows = new List<ServerHealthJobRow>();

            await using var cn = new SqlConnection(_cs);
            // A 120-second timeout replaces the SqlCommand default of 30 seconds for this
            // procedure.
            await using var cmd = new SqlCommand("exec usp_get_srvr_mntr_lst_status_for_dashboard", cn) { CommandTimeout = 120 };
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // ServerConnected is true only when the column's text is exactly "1"; NULL or a
                // missing column reads as "" and gives false. AlertSummary keeps the "cnt" column
                // as text, and LastCheck stays null when the column is NULL.
                rows.Add(new ServerHealthJobRow
                {
                    JobId = SafeGetGuid(reader, "JobID"),
                    ServerAddress = SafeGetString(reader, "ServerAddress"),
                    Frequency = SafeGetString(reader, "Frequency"),
                    LastCheck = SafeGetDateTime(reader, "LastCheck"),
                    ServerConnected = SafeGetString(reader, "ServerConnected") == "1",
                    AlertSummary = SafeGetString(reader, "cnt")
                });
            }
            return rows;
        }

        /// <summary>
        /// Marks all currently active alerts for a server monitoring job as dismissed,
        /// so the unread-alert badge clears.
        /// </summary>
        public async Task DismissAlertAsync(Guid jobId)
        {
            await using var cn = new SqlConnection(_cs);
            // The Dismiss = 0 condition makes repeat calls harmless: a second call, or an unknown
            // job id, updates zero rows and raises no error.
            await using var cmd = new SqlCommand(
                "update [Alert_Session_Data_Found] set [Dismiss] = @DismissTrue " +
                "where [JobID] = @JobID and Dismiss = 0", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.Parameters.AddWithValue("@DismissTrue", 1);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes a registered server monitoring job and everything it touched:
        ///
        /// 1. When the job has a wait-analysis ServerId, deletes its wait-analysis data-pull scheduled task
        ///    and runs sqlp_wta_usp_Delete_Server for that server (best-effort).
        /// 2. Stops and deletes the job's data-pull scheduled task recorded in ScheduleDetailMaster.
        /// 3. Drops the job's deadlock/wait/long-query extended event sessions on the monitored server
        ///    (per database for managed databases), using the connection details stored for the job.
        /// 4. Finally runs usp_delete_server_monitoring_data, which clears the job's monitoring data.
        ///
        /// Step 3 is best-effort: the monitored server may be unreachable - the monitoring data is still
        /// removed, and the returned message reports the failure.
        /// </summary>
        public async Task<string> DeleteAlertJobAsync(Guid jobId)
        {
            // One connection serves every local step. Each reader is disposed in its own using
            // block before the next command runs, because a connection without MARS allows only
            // one open reader at a time.
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Zero means "no wait-analysis server": it stays 0 when alertme has no row for the job
            // or when its ServerId is NULL.
            long waitAnalysisServerId = 0;
            string? serverAddress = null, userId = null, pwd = null, dbName = null, azureDbName = null, authType = null, osType = null;
            string? wtaStatusSearchScheduleName = null;

            await using (var cmd = new SqlCommand("SELECT ServerId FROM alertme WHERE JobID = @JobID;", cn))
            {
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = jobId });
                await using (var reader = await cmd.ExecuteReaderAsync())
                {
                    // GetInt64 expects a bigint column; only the first row is read.
                    if (await reader.ReadAsync() && !reader.IsDBNull(0)) waitAnalysisServerId = reader.GetInt64(0);
                }
            }

            if (waitAnalysisServerId != 0)
            {
                // The task name is built from the id, so ServerId 42 gives
                // "SQLMaint_WaitsAnalysis_DataPull_42". This call sits outside the try, so an
                // exception from it propagates and ends the method before any data is removed.
                ScheduledTaskHelper.DeleteTask("SQLMaint_WaitsAnalysis_DataPull_" + waitAnalysisServerId);

                // A failure of the wait-analysis procedure is logged and swallowed, so the
                // schedule, extended-event and data-removal steps still run.
                try
                {
                    await using (var cmd = new SqlCommand("dbo.sqlp_wta_usp_Delete_Server", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ServerId", waitAnalysisServerId);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "sqlp_wta_usp_Delete_Server failed for ServerId {ServerId} (JobID {JobId}).", waitAnalysisServerId, jobId);
                }
            }

            // Only the data-pull schedule (IsDataPullType = 1) is looked up, and only the first
            // matching row is used. NOLOCK lets the read proceed without waiting on other
            // transactions' locks.
            await using (var cmd = new SqlCommand("select [ScheduleName] from [ScheduleDetailMaster] with(nolock) where JobID = @JobID and [IsDataPullType] = 1", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync()) wtaStatusSearchScheduleName = SafeGetString(reader, "ScheduleName");
            }

            // A blank or missing schedule name skips both task calls. When a name is present, the
            // task is stopped first and then deleted.
            if (!string.IsNullOrWhiteSpace(wtaStatusSearchScheduleName))
            {
                ScheduledTaskHelper.StopRunningTask(wtaStatusSearchScheduleName);
                ScheduledTaskHelper.DeleteTask(wtaStatusSearchScheduleName);
            }

            // If the job has no AlertMe row, serverAddress stays null and the extended-event step
            // below is skipped entirely.
            await using (var cmd = new SqlCommand("select ServerAddress,UserID,Pwd,DBName,AzureManagedSQLDB_Name,Login_Authentication_Type,SQL_Hosted_OSType from AlertMe with(nolock) where jobid = @JobID", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    serverAddress = SafeGetString(reader, "ServerAddress");
                    userId = SafeGetString(reader, "UserID");
                    pwd = SafeGetString(reader, "Pwd");
                    dbName = SafeGetString(reader, "DBName");
                    azureDbName = SafeGetString(reader, "AzureManagedSQLDB_Name");
                    authType = SafeGetString(reader, "Login_Authentication_Type");
                    osType = SafeGetString(reader, "SQL_Hosted_OSType");
                    // If decryption fails, the failure is only logged and pwd keeps the value read
                    // from the table.
                    if (!string.IsNullOrEmpty(pwd))
                    {
                        try { pwd = CryptoEngine.Decrypt(pwd, _cryptoKey); }
                        catch (Exception ex) { _logger.LogWarning(ex, "Could not decrypt AlertMe password for JobID {JobId}.", jobId); }
                    }
                }
            }

            // Stays null when the drop succeeded or was skipped. Only the outer catch sets it, and
            // it then changes the returned message.
            string? extendedEventsResult = null;
            if (!string.IsNullOrWhiteSpace(serverAddress))
            {
                try
                {
                    // For managed databases the name column holds a comma-separated list. For
                    // example, "db1, db2,,db3" yields db1, db2 and db3 because empty entries are
                    // removed and entries are trimmed. Each database gets a database-scoped drop,
                    // and a failure there is only logged, so it does not reach
                    // extendedEventsResult.
                    if (string.Equals(osType, "SQL Database (ManagedDB)", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var db in (azureDbName ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            try { await DropExtendedEventsAsync(BuildAuthConnectionString(authType, serverAddress, db, userId ?? "", pwd ?? ""), isDatabaseScoped: true); }
                            catch (Exception ex) { _logger.LogWarning(ex, "Extended-event drop failed for Azure DB '{Db}' (JobID {JobId}).", db, jobId); }
                        }
                    }
                    else
                    {
                        // Any other host type gets one server-scoped drop, connecting to master
                        // when dbName is null.
                        await DropExtendedEventsAsync(
                            BuildAuthConnectionString(authType, serverAddress, dbName ?? "master", userId ?? "", pwd ?? ""),
                            isDatabaseScoped: false);
                    }
                }
                catch (Exception ex)
                {
                    extendedEventsResult = ex.Message;
                    _logger.LogWarning(ex, "Extended-event drop failed for server '{Server}' (JobID {JobId}).", serverAddress, jobId);
                }
            }

            // This runs whatever happened on the remote server, with a 600-second timeout. Unlike
            // the earlier steps, an exception here is not caught and reaches the caller.
            await using (var cmd = new SqlCommand("execute usp_delete_server_monitoring_data @JobID", cn))
            {
                cmd.CommandTimeout = 600;
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await cmd.ExecuteNonQueryAsync();
            }

            // The caller learns about a remote failure only through the message text; the deletion
            // itself has already completed.
            return extendedEventsResult is null
                ? "Monitoring job deleted."
                : "Monitoring job deleted, but the remote server's extended-event sessions could not be dropped: " + extendedEventsResult;
        }

        private static async Task DropExtendedEventsAsync(string connectionString, bool isDatabaseScoped)
        {
            var scope = isDatabaseScoped ? "ON Database" : "ON SERVER";
            var sessionTable = isDatabaseScoped ? "sys.database_event_sessions" : "sys.server_event_sessions";
            string[] sessions = ["SQLPlanner_Deadlock_blocked_process", "SQLPlanner_query_wait_analysis", "SQLPlanner_long_queries"];

            await using var cn = new SqlConnection(connectionString);
            await cn.OpenAsync();
            foreach (var session in sessions)
            {
                var sql = $@"declare @msg nvarchar(1000) = '' begin try " +
                         $@"IF EXISTS(SELECT name FROM {sessionTable} WHERE name = '{session}') " +
                         $@"begin DROP EVENT SESSION {session} {scope}; end " +
                         $@"set @msg = 'SUCCESS' select @msg End try begin catch select @msg = error_message() select @msg end catch";
                await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Maps the stored authentication label to a connection string. The two integrated forms
        /// ignore userId and password. A null or unrecognised label falls back to the same
        /// SQL-login form as "SQL Server Authentication".
        /// </summary>
        private static string BuildAuthConnectionString(string? authType, string server, string db, string userId, string password) =>
            authType switch
            {
                "SQL Server Authentication" => $"Data Source={server};Initial Catalog={db};User ID={userId};Password={password};",
                "Azure Active Directory - Password" => $"Data Source={server};Authentication=Active Directory Password;Initial Catalog={db};User ID={userId};Password={password};",
                "Azure Active Directory - Integrated" => $"Data Source={server};Authentication=Active Directory Integrated;Initial Catalog={db};",
                "Windows Authentication" => $"Data Source={server};Integrated Security=true;Initial Catalog={db};",
                _ => $"Data Source={server};Initial Catalog={db};User ID={userId};Password={password};"
            };

        // ------------------------------------------------------------------
        // Filters
        // ------------------------------------------------------------------

        public async Task<List<SelectListItem>> GetServerFilterOptionsAsync()
        {
            // The first entry is a marker whose text and value are both "- ALL SERVER";
            // GetMaintenanceJobsAsync treats it as "no filter". The remaining entries are distinct
            // server addresses in ascending order, and a NULL address becomes "".
            var list = new List<SelectListItem> { new("- ALL SERVER", "- ALL SERVER") };

            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("select distinct ServerAddress from vw_getUniqueSeverNames_WithMaintJob order by ServerAddress asc", cn);
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var v = SafeGetString(reader, "ServerAddress");
                list.Add(new SelectListItem(v, v));
            }
            return list;
        }

        // ------------------------------------------------------------------
        // Job list
        // ------------------------------------------------------------------

        public async Task<List<MaintenanceJobRow>> GetMaintenanceJobsAsync(string? serverFilter)
        {
            var rows = new List<MaintenanceJobRow>();

            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // The base query already carries "WHERE ..." so the server filter must join with AND, not
            // a second WHERE.
            var sql = "SELECT [JobID],[JobName],[JobDescription],[JobType],isnull(dbo.fn_format_date_time('US', LastRunDateTime),'Never') LastRunDateTime,[JobRunningStatus] FROM [JobMaster] WITH (NOLOCK) WHERE IsDeleted = 0 AND [JobType] <> 8 ";

            // Filtering applies only to a non-blank value other than the marker, compared
            // case-insensitively. So null, "  " or "- all server" all return every job that is not
            // deleted and is not of type 8.
            var filter = !string.IsNullOrWhiteSpace(serverFilter) && !string.Equals(serverFilter, "- ALL SERVER", StringComparison.OrdinalIgnoreCase);
            if (filter)
            {
                // The server address travels as a parameter and is matched through the view's
                // JobID list, not concatenated into the text.
                sql += "AND JobID IN (SELECT JobID FROM vw_getUniqueSeverNames_WithMaintJob WHERE ServerAddress = @ServerAddress) ";
            }
            // ORDER BY must be appended last so the optional AND clause above stays inside the
            // WHERE; newest jobs come first.
            sql += "ORDER BY CreateDate DESC";

            await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
            // The null-forgiving operator holds because filter is true only when serverFilter is
            // non-blank.
            if (filter) cmd.Parameters.AddWithValue("@ServerAddress", serverFilter!);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                rows.Add(new MaintenanceJobRow
                {
                    JobId = SafeGetGuid(reader, "JobID"),
                    JobName = SafeGetString(reader, "JobName"),
                    JobDescription = SafeGetString(reader, "JobDescription"),
                    JobType = SafeGetInt(reader, "JobType"),
                    LastRunDateTime = SafeGetString(reader, "LastRunDateTime"),
                    JobRunningStatus = SafeGetString(reader, "JobRunningStatus")
                });
            }
            return rows;
        }

        /// <summary>
        /// The job-details text for a maintenance job, with a per-job-type column layout
        /// (1 = backup, 3 = index/shrink/statistics, 11 = database scripter). Other types give "".
        /// </summary>
        public async Task<string> GetJobDetailsAsync(int jobType, Guid jobId)
        {
            // Each query joins JobMaster to its type's configuration table. The left join to
            // ScheduleDetailMaster still returns a row, with a NULL schedule description, for a
            // job that has no schedule.
            var sql = jobType switch
            {
                1 => "select j.jobname,j.jobdescription,[JobRunningStatus],j.[JobExecutionStatusEmailRecepient],serveraddress,DBName, " +
                     "BackupType,[StorageLocationID] storagetype,[StorageLocationPath],Compression,Copyonly,continueonerror,verifybackup,performchecksum,EncryptionEnabled, " +
                     "EncryptionAlgorithm,EncryptionCertificate,sch_Description,IsEnabledDeleteBackupFile,DeleteAfterNday " +
                     "from jobmaster j with(nolock) inner join [BackupJobConfiguration] c with(nolock) on j.jobid = c.jobid " +
                     "left outer join [ScheduleDetailMaster] s with(nolock) on j.jobid = s.jobid where j.[JobType] = 1 and j.jobid = @jobid",
                3 => "select j.jobname,j.jobdescription,[JobRunningStatus],j.[JobExecutionStatusEmailRecepient], " +
                     "serveraddress,[DBName],[ShrikDBRequired],[ShinkDB_AtWhichLevel],[ReorganiseIndexRequired],[UpdateStatsRequired],[RebuildIndexRequired],[Fill_factor], " +
                     "[REBUILDIndex_WithOnline],[SQLCommand],sch_Description " +
                     "from jobmaster j with(nolock) inner join [Index_Shrink_Stats] c with(nolock) on j.jobid = c.jobid left outer join [ScheduleDetailMaster] s with(nolock) on j.jobid = s.jobid where j.[JobType] = 3 and j.jobid = @jobid",
                11 => "select j.jobname,j.jobdescription,[JobRunningStatus],j.[JobExecutionStatusEmailRecepient], serveraddress,[DBSelectedForScript],REPLACE(cast([SelectedTablesArray] as nvarchar(4000)),'~#~',', ') SelectedTablesArray,[S_OptionTableSchema],[S_OptionTableData], " +
                      "[S_OptionIncludeIfNotExists],[S_OptionWithDependency],[S_OptionIndexes],[S_OptionDrops],[ScriptFileName],[ScriptFileLocation],[ScriptView],[ScriptSP],[ScriptFunctions], " +
                      "[ScriptUserPermisn],[ExecuteOnOtherServer],[OtherServerName],[OtherServerDB],sch_Description " +
                      "from jobmaster j with(nolock) inner join [DB_Scripter] c with(nolock) on j.jobid = c.jobid left outer join [ScheduleDetailMaster] s with(nolock) on j.jobid = s.jobid where j.[JobType] = 11 and j.jobid = @jobid",
                _ => null
            };

            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            if (sql is null) return "";

            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@jobid", jobId);
            await using var reader = await cmd.ExecuteReaderAsync();
            // No matching row gives "". Only the first row is formatted, even if several schedules
            // join to the job.
            if (!await reader.ReadAsync()) return "";

            // Values are read by position, so each SELECT's column order must match the indexes
            // here. Type 1 selects 20 columns (0–19), type 3 selects 15 (0–14) and type 11 selects
            // 23 (0–22). A NULL value comes back as DBNull.Value and prints as empty text. For
            // type 11, the query's REPLACE turns a stored "a~#~b" table list into "a, b".
            return jobType switch
            {
                1 => $"\n Job Name = {reader[0]}, Description={reader[1]}\n JobRunningStatus ={reader[2]}, Email Recepient ={reader[3]}\n Server = {reader[4]}, Database = {reader[5]}, Backup Type = {reader[6]}, " +
                     $"storagetype = {reader[7]}, Backup file Location = {reader[8]},\n Compression = {reader[9]}, Copyonly = {reader[10]}, continueonerror = {reader[11]}, verifybackup = {reader[12]}, performchecksum = {reader[13]}, EncryptionEnabled = {reader[14]}, EncryptionAlgorithm = {reader[15]}, EncryptionCertificate = {reader[16]},\n " +
                     $"Scheduled details = {reader[17]},\n Delete backup file enabled = {reader[18]} , after {reader[19]} days",
                3 => $"\n Job Name = {reader[0]}, Description={reader[1]}\n JobRunningStatus ={reader[2]}, Email Recepient ={reader[3]}\n Server = {reader[4]}, Database = {reader[5]}, Shrik DB Required = {reader[6]}, ShinkDB_AtWhichLevel = {reader[7]}, " +
                     $"ReorganiseIndexRequired = {reader[8]}, UpdateStatsRequired = {reader[9]}, RebuildIndexRequired = {reader[10]}, Fill_factor = {reader[11]}, REBUILDIndex_WithOnline = {reader[12]},\n " +
                     $"SQL Command = {reader[13]},\n Scheduled details = {reader[14]}",
                11 => $"\n Job Name = {reader[0]}, Description={reader[1]}\n Job Running Status ={reader[2]}, Email Recepients ={reader[3]}\n Server = {reader[4]}, Database = {reader[5]}, Tables list = {reader[6]},\n Schema = {reader[7]}, Data  = {reader[8]}, " +
                     $"Include if not exists = {reader[9]}, With Dependency = {reader[10]}, Index = {reader[11]}, Drop = {reader[12]}, ScriptFileName = {reader[13]}, ScriptFileLocation = {reader[14]}, All View = {reader[15]}, All SP = {reader[16]}, " +
                     $"All functions = {reader[17]}, user permissions = {reader[18]},\n Execute On Other Server = {reader[19]}, OtherServerName = {reader[20]}, OtherServerDB = {reader[21]}, " +
                     $"Scheduled at = {reader[22]}",
                _ => ""
            };
        }

        /// <summary>
        /// Deletes a maintenance job: stops and deletes the Windows scheduled task named in
        /// ScheduleDetailMaster's ScheduleName column, then removes the job's data with
        /// usp_del_server_monitored_data.
        /// </summary>
        public async Task<string> DeleteMaintenanceJobAsync(Guid jobId)
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            string? scheduleName = null;
            // Unlike DeleteAlertJobAsync, this lookup does not filter on IsDataPullType; it uses
            // whichever schedule row comes first.
            await using (var cmd = new SqlCommand("select [ScheduleName] from [ScheduleDetailMaster] with(nolock) where JobID = @JobID", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync()) scheduleName = SafeGetString(reader, "ScheduleName");
            }

            if (!string.IsNullOrWhiteSpace(scheduleName))
            {
                ScheduledTaskHelper.StopRunningTask(scheduleName);
                ScheduledTaskHelper.DeleteTask(scheduleName);
            }

            // The procedure's @jobID argument is bound from the @JobID command parameter. Any
            // exception from the procedure propagates, so the fixed success message is returned
            // only when it completes.
            await using (var cmd = new SqlCommand("exec usp_del_server_monitored_data @jobID = @JobID", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await cmd.ExecuteNonQueryAsync();
            }
            return "Job deleted.";
        }

        // ------------------------------------------------------------------
        // Safe column accessors  (a missing/NULL column never throws)
        // ------------------------------------------------------------------

        private static string SafeGetString(SqlDataReader reader, string columnName)
        {
            // GetOrdinal throws for an unknown column name, and the bare catch turns that, or any
            // conversion error, into "". Other values go through Convert.ToString, so an integer 1
            // becomes "1", which is what the ServerConnected check relies on.
            try { var o = reader.GetOrdinal(columnName); return reader.IsDBNull(o) ? "" : Convert.ToString(reader.GetValue(o)) ?? ""; }
            catch { return ""; }
        }

        private static int SafeGetInt(SqlDataReader reader, string columnName)
        {
            // Convert.ToInt32 accepts other numeric types and numeric text, so "3" gives 3. NULL,
            // a missing column or text that is not numeric gives 0.
            try { var o = reader.GetOrdinal(columnName); return reader.IsDBNull(o) ? 0 : Convert.ToInt32(reader.GetValue(o)); }
            catch { return 0; }
        }

        private static Guid SafeGetGuid(SqlDataReader reader, string columnName)
        {
            // GetGuid requires a uniqueidentifier column. Any other type throws inside the try and
            // yields Guid.Empty, the same as NULL or a missing column.
            try { var o = reader.GetOrdinal(columnName); return reader.IsDBNull(o) ? Guid.Empty : reader.GetGuid(o); }
            catch { return Guid.Empty; }
        }

        private static DateTime? SafeGetDateTime(SqlDataReader reader, string columnName)
        {
            // Convert.ToDateTime returns a datetime column's value as it is, parses text using the
            // current culture, and gives null when parsing fails.
            try { var o = reader.GetOrdinal(columnName); return reader.IsDBNull(o) ? null : Convert.ToDateTime(reader.GetValue(o)); }
            catch { return null; }
        }
    }
}
