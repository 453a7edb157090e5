/*
 * Runs one scheduled task per process, chosen by the single command-line argument, against a SQL
 * Server repository database. It first checks the machine license and stores any problem text
 * through UpdateLicenseInfo; only a mismatch, a missing application entry or an expiry ends the
 * run there. Keyword or "Prefix|id" arguments call collectors or stored procedures and set isError
 * to "1". Any other argument is looked up as a JobID in JobMaster, and its JobType selects backup
 * with optional test restore, alert collection, maintenance, scripting, audit, CDC collection or
 * satellite sync. Locals filled by that lookup feed each branch and its e-mail step.
 */
using Microsoft.Reporting.WebForms;
using MySql.Data.MySqlClient;
using MySQLBackupWebApp;
using System;
using SQLTaskRunConsoleApp;
using SQLTaskRunConsoleApp.Collector;
using SQLTaskRunConsoleApp.Shared;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.Configuration;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Holds only static members. Run state lives in Main's locals, apart from the
    /// AlertMethods.Globals fields that some branches set before calling the alert detectors.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The four sections run in a fixed order: license check, local declarations, mode
        /// dispatch, then the JobID path. The JobID path runs only while isError is still "0".
        /// Several failure paths return early and so skip the log-file cleanup at the end.
        /// </summary>
        static void Main(string[] args)
        {

            #region initiate Main                                      
            
            // The handler is registered before any other work. That way an exception that escapes
            // Main later, from a collector or a helper called outside a try block, is still
            // written to a log before the process ends.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
            
            // The setting is used as a plain prefix and concatenated straight onto file names. It
            // therefore needs its trailing separator; with a null setting the concatenations
            // produce bare file names.
            String LogFilePath = ConfigurationManager.AppSettings["LogFilePath"];
            String logFileName = LogFilePath + "Lic_Log_" + ".txt";

            // Every exception in the license block is caught and stored as license text rather
            // than ending the run. Only the explicit returns below stop the job from running.
            try
            {
                var licenseLogic = new LicenseChecker();
                // The result's flags and its Config object drive every check that follows. Config
                // is the source of the per-application quantities and the validity date.
                var result = licenseLogic.ValidateForCurrentMachine();

                // A machine mismatch or a missing configuration stores the message and returns. No
                // mode or job runs on such a machine, and the log cleanup at the end is skipped.
                if (!result.IsValidForThisMachine || result.Config == null)
                {
                    UpdateLicenseInfo("Licnese Error : The license installed on this server does not match the machine information and is invalid. Please contact your vendor with the machine details below to obtain a new license key.");
                    return;
                }
                else
                {
                    // Trial expiry check
                    if (result.IsTrial && result.IsTrialExpired)
                    {
                        string installDateText = result.TrialInstallDate.HasValue
                            ? result.TrialInstallDate.Value.ToString("dd-MMM-yyyy HH:mm:ss")
                            : "unknown";

                        string expiryDateText = result.TrialExpiryDate.HasValue
                            ? result.TrialExpiryDate.Value.ToString("dd-MMM-yyyy HH:mm:ss")
                            : "unknown";

                        // An expired trial stops the run. The stored text carries the expiry value
                        // formatted by the current culture, including its time part.
                        UpdateLicenseInfo("Your Trial License Has Expired , It was valid upto : " + result.TrialExpiryDate.Value.ToString());
                        return;
                    }                      
                    
                    // Finds the first application entry named "DBSERVERMONITOR", ignoring case.
                    // When there is no such entry, Main returns without storing any license text,
                    // so nothing runs and the stored message is left as it was.
                    var appLic = FindApp(result.Config, "DBSERVERMONITOR");
                    if (appLic == null)
                    {
                        return;
                    }
                    // A null quantity counts as zero. A purchase is active when LicensePurchased
                    // is "Y" in any casing, or when the per-user quantity is above zero. For
                    // example, flag "N" with a per-user quantity of 3 still counts as active.
                    int purchasedQty = (appLic.LicensePurchasedQty ?? 0);

                    // Determine if purchase is active: either global "Y" OR per-user qty > 0
                    bool purchaseActive = string.Equals(appLic.LicensePurchased, "Y", StringComparison.OrdinalIgnoreCase) ||
                                          ((appLic.LicensePurchasedPerUserQty ?? 0) > 0);

                    // Rebuilds the date from year, month and day so its time part is dropped. The
                    // later comparison with DateTime.Today then lets the license run through its
                    // whole last day and fail only from the following midnight.
                    DateTime expiryDate = new DateTime(appLic.ValidUptoDate.Year, appLic.ValidUptoDate.Month, appLic.ValidUptoDate.Day);

                    // A paid license with no quantity or no active purchase only stores an error
                    // text, and execution continues. A trial with no quantity is raised to one in
                    // memory only, so the usage check below allows a trial one licensed server.
                    if (!result.IsTrial)
                    {
                        if (purchasedQty <= 0 || !purchaseActive)
                        {
                            // Expired or has no purchased qty or not purchased yet
                            UpdateLicenseInfo("Licnese Error : QTY & Expiry check - The license installed on this server does not match the machine information. Please contact your vendor with the machine details below to obtain a new license key.");
                        }
                    }
                    else
                    {
                        // Trial licence but qty = 0  ->  auto set to 1
                        if (purchasedQty <= 0)
                        {
                            // This does not change anything in the JSON file, only in the config object we already loaded
                            purchasedQty = 1;
                        }
                    }

                    // Applies to trial and paid licenses alike. Because expiryDate is a midnight
                    // value, the stored message shows the date with a 00:00:00 time in the current
                    // culture's format.
                    if (DateTime.Today > expiryDate)
                    {
                        UpdateLicenseInfo("Your License Has Expired , It was valid upto : " + expiryDate.ToString());
                        return;
                    }

                    // license count check
                    int dbServerCurrentUsageCount = GetDbServerCurrentUsageCount();                       

                    // One server of slack is allowed above the purchased count. With purchasedQty
                    // 5, six monitored servers pass and seven set the flag. With a trial raised to
                    // 1, up to two servers pass. Overuse only stores a message; the run continues.
                    bool overusedLicense = dbServerCurrentUsageCount > (purchasedQty + 1);
                    string overusedLicenseMessage = string.Empty;

                    if (overusedLicense)
                    {
                        // The message shows the real usage and the purchased count, not the limit
                        // with slack. Seven servers against five licensed reads "7 servers in use,
                        // but only 5 are licensed".
                        overusedLicenseMessage =
                            string.Format(
                                "DB SERVER MONITOR license overused: {0} servers in use, but only {1} are licensed. " +
                                "Please buy additional licenses to stay compliant.",
                                dbServerCurrentUsageCount, purchasedQty);
                    }
                    if (overusedLicense)
                    {
                        // UpdateLicenseInfo overwrites the single stored value, so the last
                        // message written in this block is the one that remains. An overuse text
                        // replaces an earlier quantity error from the same run.
                        UpdateLicenseInfo(overusedLicenseMessage.ToString());                            
                    }
                }
            }
            catch (Exception GetLicenceEx)
            {
                // Stores the exception message together with the inner exception's full text when
                // there is one. If UpdateLicenseInfo itself throws here, for example because the
                // repository is down, the exception leaves Main and reaches
                // UnhandledExceptionTrapper.
                UpdateLicenseInfo(GetLicenceEx.Message.ToString() + ", inner exception " + GetLicenceEx.InnerException?.ToString());
            }

            #endregion initiate Main
            #region variable declaration

            // Stays 0 when the JobMaster lookup finds no row. No JobType branch then matches, and
            // only the log cleanup runs.
            int jobType = 0;
            string serverName = "";
            string loginName = "";
            string loginPwd = "";
            string dbName = "";
            string jobName = "";
            string sqlCommand = "";
            string jobID = "";
            // Start time used by job-log entries. The backup path resets it before each backup
            // statement, so elapsed times there are per statement.
            DateTime stTime = DateTime.Now;
            DateTime endTime;
            string StorageLocationPath = "";
            // The daily default log name uses month-day-year order. It gets the LogFilePath prefix
            // below and is replaced by a per-job file name once a job row is read.
            string logFileNameWithPath = "Schedule_Log_" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
            string logFileNameWoPath = "";
            string Restored_backup_file_Path = "";
            string Shared_backup_file_Path = "";
            string backup_file_Path = "";
            bool CopyOverNetwork = false;
            string loginAuthenticationType = "";
            string TestServer_UserID = "";
            string TestServerName_Password = "";
            string TestServerName = "";
            string TestServer_DBName = "";
            bool TestServer_DropDB_Restore = false;
            string TestServer_RestoreDirectoryPath = "";
            bool TestServer_PerformDBCCCheckDB = false;
            bool TestServer_EnableDisableCmdShell = false;
            string TestServer_Restore_Command_Prepared = "";
            bool TestServer_DeleteBakFile_FromSharedDir = false;
            string RestoreWithRecovery = "";
            string SQL_Edition = "";
            string backupFileName = "";
            // Default notification setting. The e-mail steps act only on 0, 1 or 2, so with the
            // default 9 no mail is sent.
            int notifyConfigKey = 9;
            string NotifyConfigEmail = "";
            string NotifyConfigStatus = "";
            // Default body text. It stays in place unless a failure path replaces it with an error
            // description.
            string NotifyConfigMsg = " The Job Executed Successfully";
            logFileNameWithPath = LogFilePath + logFileNameWithPath;
            // Repository connection string shared by every mode and job branch. This line is
            // outside the license try block, so a missing entry here ends the process through the
            // unhandled-exception handler.
            string CE_connString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            // A string flag. "0" means args[0] is treated as a JobID and looked up below. Each
            // special mode sets "1" once it has run, which skips the JobID path and its log
            // cleanup.
            string isError = "0";

            #endregion variable declaration
            #region determine Execution mode and main job class

            // The argument is upper-cased before comparison, so any casing of the procedure name
            // selects this mode.
            if (args[0].ToString().ToUpper() == "USP_ORCHESTRATE_SERVER_ALERTING_CHECKS")
            {
                //just call storedprocedure to trigger all checks from there
                try
                {
                    object ret = null;
                    // One procedure call runs all server alert checks on the repository side. Both
                    // objects are disposed at the end of the using blocks even when the call
                    // throws.
                    using (SqlConnection conn = new SqlConnection(CE_connString))
                    using (SqlCommand cmd = new SqlCommand("USP_ORCHESTRATE_SERVER_ALERTING_CHECKS", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Timeout in seconds, so the orchestration procedure may run for up to ten
                        // minutes.
                        cmd.CommandTimeout = 600;
                        if (conn.State != ConnectionState.Open)
                            conn.Open();
                        // ExecuteScalar returns the first column of the first row, or null when
                        // the procedure returns no rows.
                        ret = cmd.ExecuteScalar();
                    }

                    // Set only after the procedure has returned. If it throws, isError stays "0",
                    // and the same argument is then looked up as a JobID by the job path below, as
                    // the catch comments describe.
                    isError = "1";

                    if (ret != null)
                    {
                        string msg = Convert.ToString(ret);
                    }
                }
                catch (SqlException)
                {
                    // If the SP fails, we fall through to the job lookup
                }
                catch (Exception)
                {
                    // Any other error: fall through to the job lookup too
                }
                
            }
            else
            {
                // Compared in lower case, so any casing of the keyword selects the PostgreSQL
                // collector pass over all servers.
                if (args[0].ToString().ToLower() == "monitor_postgresql")
                {
                    try
                    {
                        // The collector is awaited synchronously. GetAwaiter().GetResult()
                        // rethrows the original exception rather than an AggregateException, so
                        // the catch logs the collector's own message.
                        PgCollector.CollectAllServersOnceAsync().GetAwaiter().GetResult();
                        // Set only on success, but the catch below also leaves no path into job
                        // lookup by name. On failure isError stays "0", and the keyword is then
                        // looked up as a JobID.
                        isError = "1";
                    }
                    catch (Exception ex)
                    {
                        // Each failure gets its own file, named with a second-resolution
                        // timestamp.
                        string log = WebConfigurationManager.AppSettings["LogFilePath"]
                                         + string.Format("PostgreSQL_Data_Pull_Error_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
                        LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                           + "Error: Backend PostgreSQL Server Monitor Error " + ex.Message, log);
                    }
                }
                else if (args[0] != null && args[0].ToString().StartsWith("WaitsAnalysis|", StringComparison.OrdinalIgnoreCase))
                {
                    // Expected form "WaitsAnalysis|<serverId>". Segments after the second are
                    // ignored.
                    string[] parts = args[0].ToString().Split('|');
                    // Logged before the server id is parsed, so every invocation is recorded even
                    // when parsing fails.
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application ,WaitsAnalysis job : " + args[0].ToString(), logFileNameWithPath);

                    // A missing, empty or non-numeric id skips all collectors without a message.
                    // isError is still set to "1" below, so the run ends without a job lookup.
                    if (parts.Length > 1 &&
                        long.TryParse(parts[1], out long serverId))
                    {
                        // Called before the try block, so an exception from wait collection is not
                        // caught here and leaves Main through the unhandled-exception handler.
                        WaitStatsCollector.CollectAndStore(serverId);
                        try {
                            // Loads the monitored server record by id from the repository. The
                            // result is handed to the history and plan collectors.
                            var servers = MonitoredServer.LoadById(serverId, ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                            // The null check guards only the job-history step. The following log
                            // line and plan capture run whatever LoadById returned.
                            if (servers != null)
                            { 
                                JobHistoryCollector.Collect(servers);
                            }
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler executed JobHistoryCollector ,WaitsAnalysis job : " + args[0].ToString(), logFileNameWithPath);
                            PlanCaptureCollector.Capture(servers);
                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler executed Capture ,WaitsAnalysis job : " + args[0].ToString(), logFileNameWithPath);
                        }
                        catch (Exception ex)
                        {
                            // Failures in history collection or plan capture are logged to a
                            // timestamped file of their own, with the inner exception's text when
                            // present.
                            string logpath = WebConfigurationManager.AppSettings["LogFilePath"]
                                + string.Format("SQL_WaitAnalysisDataPull_Error_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
                            LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                               + "Error: Backend SQL_WaitAnalysisRollup method Error "
                                               + ex.Message + " inner : " + ex.InnerException?.ToString(), logpath);
                        }
                    }

                    // Set whether or not the id parsed, so this mode never falls through to JobID
                    // handling.
                    isError = "1";
                }
                else
                {
                    // Upper-cases the argument, so any casing of the keyword runs the rollup
                    // procedure.
                    if (args[0] != null && args[0].ToString().ToUpper() == "WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE")
                    {
                        try
                        {                       
                                object ret = null;
                                // Runs the procedure that executes due rollup work on the
                                // repository connection.
                                using (SqlConnection conn = new SqlConnection(CE_connString))
                                using (SqlCommand cmd = new SqlCommand("sqlp_wta_usp_Run_Due_Jobs", conn))
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    // Timeout in seconds, about 43 minutes, allowing for longer
                                    // rollups.
                                    cmd.CommandTimeout = 2600;
                                    if (conn.State != ConnectionState.Open)
                                        conn.Open();
                                    ret = cmd.ExecuteScalar();
                                }

                                // Set only when the procedure returns normally. After a
                                // SqlException, isError stays "0", and the keyword is then looked
                                // up as a JobID.
                                isError = "1";

                                if (ret != null)
                                {
                                    string msg = Convert.ToString(ret);
                                }
                        }
                        catch (SqlException e12)
                        {
                            // Only SqlException is caught here. Other exception types from this
                            // block leave Main and reach the unhandled-exception handler.
                            string logpath = WebConfigurationManager.AppSettings["LogFilePath"]
                                + string.Format("SQL_WaitAnalysisRollup_Error_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
                            LogWriter.LogWrite("\r" + DateTime.Now.ToString()
                                               + "Error: Backend SQL_WaitAnalysisRollup method Error "
                                               + e12.Message, logpath);
                        }
                    }

                    else if (args[0] != null && args[0].StartsWith("PgWaits|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Expected form "PgWaits|<serverId>". The id is parsed as a long and the
                        // rest is ignored.
                        string[] parts = args[0].Split('|');
                        
                        if (parts.Length > 1 &&
                            long.TryParse(parts[1], out long serverId))
                        {                           
                            // Reads the stored server definition. BuildConnectionStringForEngine
                            // produces the engine-specific connection string from it, with the
                            // argument 10 as passed.
                            var servers = MonitoredServer.LoadById(serverId, ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                            if (servers != null)
                            {
                                PostgresWaitCollector.CollectAndStore(serverId, servers.BuildConnectionStringForEngine(10));
                            }
                            // Plan capture and query statistics run after the null check rather
                            // than inside it, so they receive whatever LoadById returned.
                            PlanCaptureCollector.Capture(servers);
                            PgQueryStatsCollector.Collect(servers);
                        }
                        // Set regardless of parsing, so a malformed id still ends the run without
                        // a job lookup.
                        isError = "1";
                    }

                    else if (args[0] != null && args[0].StartsWith("MyWaits|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same "Prefix|id" pattern for MySQL: parse the id, load the server,
                        // collect waits, capture plans.
                        string[] parts = args[0].Split('|');
                        
                        if (parts.Length > 1 &&
                            long.TryParse(parts[1], out long serverId))
                        {                            
                            var servers = MonitoredServer.LoadById(serverId, ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                            if (servers != null)
                            {
                                MySqlWaitCollector.CollectAndStore(serverId, servers.BuildConnectionStringForEngine(10));
                            }
                            PlanCaptureCollector.Capture(servers);
                        }
                        // Marks the mode as handled, even when the id did not parse.
                        isError = "1";
                    }

                    else if (args[0] != null && args[0].StartsWith("OrWaits|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same pattern for Oracle, adding a query-statistics pass after plan
                        // capture.
                        string[] parts = args[0].Split('|');                      
                        if (parts.Length > 1 &&
                            long.TryParse(parts[1], out long serverId))
                        {
                            var servers = MonitoredServer.LoadById(serverId, ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                            if (servers != null)
                            {
                                OracleWaitCollector.CollectAndStore(serverId, servers.BuildConnectionStringForEngine(10));
                            }
                            PlanCaptureCollector.Capture(servers);
                            OracleQueryStatsCollector.Collect(servers);
                        }
                        // Marks the mode as handled, even when the id did not parse.
                        isError = "1";
                    }
                    else if (args[0] != null && args[0].StartsWith("DBManager_ReportGenerate|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Expected form "DBManager_ReportGenerate|<serverId>". Only a numeric id
                        // reaches the generator.
                        string[] parts = args[0].Split('|');
                        if (parts.Length > 1 &&
                            long.TryParse(parts[1], out long serverId))
                        {
                            // No try block here, so an exception from the generator leaves Main
                            // and reaches the unhandled-exception handler.
                            DBManagerReportGenerator.Generate(serverId);                            
                        }
                        isError = "1";
                    }
                    else if (args[0] != null && args[0].StartsWith("BIReport_Subscription|", StringComparison.OrdinalIgnoreCase))
                    {
                        // Expected form "BIReport_Subscription|<id>". The id must fit an int; a
                        // value above int.MaxValue fails TryParse and nothing runs.
                        string[] parts = args[0].Split('|');
                        if (parts.Length > 1 && int.TryParse(parts[1], out int subscriptionId))
                        {
                            // RunBiSubscription catches and logs its own failures, so this branch
                            // always goes on to set isError.
                            RunBiSubscription(subscriptionId);
                        }
                        isError = "1";
                    }
                }
                
            }                      

            
            // Reached only when no special mode completed, either because args[0] is a JobID or
            // because a procedure-based mode failed.
            if (isError == "0")
            {
                using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
                {
                    // Reads the job's name, type and notification settings by column position: 1
                    // is JobName, 2 is JobType, 3 is SendEmailOn and 4 is the recipient list.
                    // Deleted jobs are excluded, so they resolve to no row.
                    string CE_queryback = "select top 1 j.JobID,j.JobName,j.JobType,SendEmailOn,JobExecutionStatusEmailRecepient "
                            + " from JobMaster j with(nolock) Where j.IsDeleted = 0 and J.JobID = @JobID";

                    SqlCommand CE_dbCommandback = new SqlCommand(CE_queryback, CE_dbConn);
                    // args[0] is bound as a parameter, so the JobID text is compared by SQL Server
                    // rather than spliced into the query.
                    CE_dbCommandback.Parameters.AddWithValue("@JobID", (args[0]));
                    try
                    {
                        if (CE_dbConn.State == ConnectionState.Closed)
                        { CE_dbConn.Open(); }
                        CE_dbCommandback.CommandType = CommandType.Text;

                        SqlDataReader readerBackupCommand = CE_dbCommandback.ExecuteReader();

                        // When no row matches, jobType stays 0 and no branch below runs. Only the
                        // cleanup at the end is reached.
                        if (readerBackupCommand.Read())
                        {
                            jobName = readerBackupCommand[1].ToString();
                            // Convert.ToInt32 throws on a NULL JobType. That exception goes to the
                            // catch below, which logs it and ends Main.
                            jobType = Convert.ToInt32(readerBackupCommand[2]);
                            // A NULL or empty SendEmailOn reads as an empty string and becomes 9,
                            // which no mail step acts on. Any other value must convert to an
                            // integer.
                            notifyConfigKey = Convert.ToInt32((string.IsNullOrEmpty(readerBackupCommand[3].ToString())) ? 9 : readerBackupCommand[3]);
                            // The recipient text is passed as is to the mail helper in each
                            // branch.
                            NotifyConfigEmail = readerBackupCommand[4].ToString();                            
                        }

                        readerBackupCommand.Close();
                        readerBackupCommand.Dispose();


                    }
                    catch (Exception CE_dbQueryError)
                    {
                        // A failed lookup is logged to the daily log and ends Main. The job status
                        // is left unchanged, and the log cleanup is skipped.
                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL Planner Background Application could not find job name and type, Severe Error : {0} " + CE_dbQueryError.Message + " , inner exception - " + CE_dbQueryError.InnerException?.ToString() + "", logFileNameWithPath);
                        if (CE_dbConn.State == ConnectionState.Open) 
                        { 
                            CE_dbConn.Close();
                            CE_dbConn.Dispose();
                        }                  
                        return;
                    }

                }

                if (args == null)
                {
                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application " +
                                                        ",could not find the JOBID / argument and is missing or null, which is unexpected and it could not identify any job , _NoFurtherActionRequired : " + isError + "", logFileNameWithPath);
                }
                else
                {                
                    try
                    {
                        // Shows the job as running before its branch starts. Every branch later
                        // overwrites this with "Idle" or an error status.
                        LogWriter.UpdateJobStatus(args[0].ToString(), "Running in background..");
                        
                        // Set to true by the backup path after the backup succeeds. Set back to
                        // false when the test restore or DBCC check fails.
                        bool executionSuccess = false;                    
                        // JobType 1 is the backup path. It runs every stored backup statement for
                        // the job and, when configured, copies each backup to a test server,
                        // restores it there and optionally runs DBCC CHECKDB.
                        if (jobType == 1)   //backup
                        {

                            #region sql backup initiate class                        
                            
                            switch (jobType)
                            {
                                case 1:
                                    // One GUID per backup run. Every job-log row written during
                                    // this run carries it, so the rows can be grouped together
                                    // later.
                                    string backup_session_uniqueId = Guid.NewGuid().ToString();
                                    // Receives the storage-location code. "SERVER_DISK" decides
                                    // whether the file is copied to and later removed from the
                                    // shared directory.
                                    string StorageLocationID = "";
                                    using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
                                    {
                                        // Column order matters, because the reader below uses
                                        // positions 0 to 25. The test-server table is left-joined,
                                        // so its columns are NULL when no test restore is
                                        // configured. The directory columns pass through the
                                        // repository's path formatting function first.
                                        string CE_query = "select top 1 j.JobID, B.ServerAddress ,B.UserID ,B.PWD,B.DBName,B.ShowPreparedSQL,j.JobName,dbo.fn_dir_format_for_backup_restore_path(B.StorageLocationPath) "
                                                       + " ,B.SendEmailOn,B.JobExecutionStatusEmailRecepient,  [RestoreToAnotherTestSrvr],dbo.fn_dir_format_for_backup_restore_path([SharedDirectoryPath]) "
                                                       + " ,[TestServerName],[TestServer_UserID],[TestServer_Password],[TestServer_DBName]  ,[TestServer_DropDB_IfExists],dbo.fn_dir_format_for_backup_restore_path(TestServer_RestoreDirectoryPath) "
                                                       + " , [TestServer_PerformDBCCCheckDB],[TestServer_EnableDisableCmdShell],[TestServer_Restore_Command_Prepared],[TestServer_DeleteBakFile_FromSharedDir],[RestoreWithRecovery],SQLEdition "
                                                       + " ,TestServer_RestoreDirectoryPath ,StorageLocationID "
                                                       + " from JobMaster j  with(nolock) inner join BackupJobConfiguration B  with(nolock) on J.JobID = B.JobID "
                                                       + " left join   [BackupFile_Restore_Test_Server] R with(nolock) on B.JobID = R.JobID "
                                                       + " Where J.JobType = 1 and j.IsDeleted = 0 and B.IsDeleted = 0 and J.JobID = @JobID";

                                        try
                                        {
                                            if (CE_dbConn.State == ConnectionState.Closed)
                                            { CE_dbConn.Open(); }

                                            SqlCommand CE_dbCommand = new SqlCommand(CE_query, CE_dbConn);
                                            // The same JobID must match both JobMaster and a
                                            // non-deleted BackupJobConfiguration row. Otherwise
                                            // the else branch below runs.
                                            CE_dbCommand.Parameters.AddWithValue("@JobID", (args[0]));
                                            CE_dbCommand.CommandType = CommandType.Text;

                                            SqlDataReader readerBackupCommand = CE_dbCommand.ExecuteReader();

                                            if (readerBackupCommand.Read())
                                            {
                                                jobID = readerBackupCommand[0].ToString();
                                                loginName = readerBackupCommand[2].ToString();
                                                // The stored password is encrypted and is decrypted
                                                // with SendEmailToClient.CredentialKey. A decryption
                                                // error goes to the catch below and marks the run
                                                // FAIL.
                                                loginPwd = CryptoEngine.Decrypt(readerBackupCommand[3].ToString(), SendEmailToClient.CredentialKey);
                                                serverName = readerBackupCommand[1].ToString();
                                                dbName = readerBackupCommand[4].ToString();
                                                sqlCommand = readerBackupCommand[5].ToString();
                                                jobName = readerBackupCommand[6].ToString();
                                                StorageLocationPath = readerBackupCommand[7].ToString();
                                                // Convert.ToInt16 throws on a NULL SendEmailOn,
                                                // unlike the earlier lookup that mapped empty to 9.
                                                // That exception marks the run FAIL.
                                                notifyConfigKey = Convert.ToInt16(readerBackupCommand[8]);
                                                NotifyConfigEmail = readerBackupCommand[9].ToString();
                                                // Column 10 is RestoreToAnotherTestSrvr, so
                                                // CopyOverNetwork means a test restore is wanted.
                                                // Convert.ToBoolean accepts "True" or "False" text
                                                // in any casing. A NULL value reads as an empty
                                                // string and throws.
                                                CopyOverNetwork = Convert.ToBoolean(readerBackupCommand[10].ToString());
                                                Shared_backup_file_Path = readerBackupCommand[11].ToString();
                                                TestServerName = readerBackupCommand[12].ToString();
                                                TestServer_UserID = readerBackupCommand[13].ToString();
                                                // The test-server settings are read only when the
                                                // restore flag is set. Otherwise they keep their
                                                // defaults of empty text and false.
                                                if (Convert.ToBoolean(readerBackupCommand[10]) == true)
                                                {
                                                    TestServerName_Password = CryptoEngine.Decrypt(readerBackupCommand[14].ToString(), SendEmailToClient.CredentialKey);
                                                    // The name is wrapped in square brackets so it can
                                                    // be placed directly into T-SQL text by the restore
                                                    // and DBCC helpers.
                                                    TestServer_DBName = "[" + readerBackupCommand[15].ToString() + "]";
                                                    TestServer_DropDB_Restore = Convert.ToBoolean(readerBackupCommand[16]);
                                                    Restored_backup_file_Path = readerBackupCommand[17].ToString();
                                                    TestServer_PerformDBCCCheckDB = Convert.ToBoolean(readerBackupCommand[18]);
                                                    TestServer_EnableDisableCmdShell = Convert.ToBoolean(readerBackupCommand[19]);
                                                    TestServer_Restore_Command_Prepared = readerBackupCommand[20].ToString();
                                                    TestServer_DeleteBakFile_FromSharedDir = Convert.ToBoolean(readerBackupCommand[21]);
                                                    RestoreWithRecovery = readerBackupCommand[22].ToString();
                                                }

                                                SQL_Edition = readerBackupCommand[23].ToString();
                                                // Column 24 is the test-server restore directory
                                                // before path formatting. It seeds both
                                                // backup_file_Path, which later gets the backup file
                                                // name appended, and
                                                // TestServer_RestoreDirectoryPath.
                                                backup_file_Path = readerBackupCommand[24].ToString();
                                                TestServer_RestoreDirectoryPath = readerBackupCommand[24].ToString();
                                                backupFileName = "";

                                                // A column such as "SERVER_DISK" is compared exactly
                                                // and case-sensitively below.
                                                StorageLocationID = readerBackupCommand[25].ToString();

                                                readerBackupCommand.Close();
                                                readerBackupCommand.Dispose();

                                                // The pattern is year, day, then month with no
                                                // padding. Job "Nightly" at 09:05:07 on day 3 of
                                                // month 7 becomes
                                                // "c_App_BackupLog_Nightly-YYYY-03-7--09-05-07.txt".
                                                // Every later file write of this run goes to this
                                                // per-run file.
                                                string AppsideLogFileNameWoPath = "c_App_BackupLog_" + jobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                                                logFileNameWoPath = AppsideLogFileNameWoPath;
                                                logFileNameWithPath = LogFilePath + AppsideLogFileNameWoPath;
                                                LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode, The Job : " + jobName + " will be starting.",
                                                    "" + logFileNameWithPath + "");
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode, The Job : " + jobName + " will be starting.",
                                                    "" + logFileNameWithPath + "");

                                            }
                                            else
                                            {
                                                string queryresulterror = "Task Scheduler initiated Console Application " +
                                                                "on Schedule mode - Job Details could not be found , ";
                                                // With no job row, serverName is overwritten with
                                                // this error text. The text then appears in place of
                                                // a server name in any later log entry or mail
                                                // subject.
                                                serverName = queryresulterror + DateTime.Now.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss");
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CE Connection could not open and unable to find : " + serverName,
                                                    "" + logFileNameWithPath + "");
                                            }

                                        }
                                        catch (Exception CE_dbQueryError)
                                        {
                                            // A read failure marks the run FAIL and sets the mail
                                            // text. Execution still continues to the statement
                                            // query below, with whatever fields were read before
                                            // the error.
                                            NotifyConfigStatus = "FAIL";
                                            NotifyConfigMsg = "There were error while reading " + jobName + " Backup Job, Schedule mode , Error message : " + CE_dbQueryError.Message;

                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not find backup command from CE DB, Severe Error : {0} " + CE_dbQueryError.Message, logFileNameWithPath);
                                            if (CE_dbConn.State == ConnectionState.Open)
                                            {
                                                CE_dbConn.Close();
                                                CE_dbConn.Dispose();
                                            }
                                            // The status is set to error here, but the backup
                                            // statements below can still run and set it again.
                                            LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                        }
                                        finally
                                        {
                                            // Closes the connection only when it is still open.
                                            // After the catch has closed it, this log line is not
                                            // written.
                                            if (CE_dbConn.State == ConnectionState.Open) 
                                            { 
                                                CE_dbConn.Close();
                                                CE_dbConn.Dispose();
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Backup task - Task Scheduler initiated :  SQL CE connection is closed after fetching the job information ", logFileNameWithPath);
                                                LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);
                                            }
                                            
                                        }

                                    }

                                    // Never given a value in this path. It is passed as an empty
                                    // final argument to the job-log calls.
                                    string ConfiguredBackupSQLCommand = "";
                                    string DBCCResult = "";
                                    // Set by the test-server DBCC step when the check throws or
                                    // reports corruption. It later turns a successful backup into
                                    // an error status.
                                    bool dbccCheckFailed = false;
                                    string backupRestoreError = "";
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Fetch job information from SQL CE DB for the given Backup job id completed , JobName : " + jobName + "", logFileNameWithPath);

                                    // Holds one row per stored backup statement for the job. Each
                                    // row runs as an independent backup with its own restore,
                                    // status update and mail.
                                    DataTable dt3new = new DataTable();

                                    // This repository connection stays open across the loop. It is
                                    // reused for the JobMaster status updates written inside it.
                                    using (SqlConnection connSQLconn = new SqlConnection(CE_connString))
                                    {
                                        string querystring = "select ShowPreparedSQL from Backup_DB_One_OR_MultiDB_ForBackup with (nolock) where JobID = @JobID";
                                        // This catch is empty. An error in the statement query, or
                                        // any exception that escapes a row's own handling, ends
                                        // the backup path without a log entry or a status change.
                                        try
                                        {
                                            if (connSQLconn.State == ConnectionState.Closed)
                                            { connSQLconn.Open(); }
                                            SqlCommand sqlCMD = new SqlCommand(querystring, connSQLconn);
                                            sqlCMD.Parameters.AddWithValue("@JobID", (args[0]));
                                            sqlCMD.CommandType = CommandType.Text;

                                            SqlDataAdapter DA = new SqlDataAdapter(sqlCMD);

                                            // Fill opens and closes the connection itself if
                                            // needed. Here the connection is already open and
                                            // stays open afterwards.
                                            DA.Fill(dt3new);

                                            // The query selects a single column, so each row
                                            // yields exactly one backup statement.
                                            foreach (DataRow row in dt3new.Rows)
                                            {
                                                foreach (DataColumn column in dt3new.Columns)
                                                {
                                                    if (row[column] != null)
                                                    {
                                                        sqlCommand = row[column].ToString();
                                                       

                                                        try
                                                        {
                                                            #region sql backup command execution class
                                                            
                                                            // Each statement runs on the primary server's master
                                                            // database with the job's SQL login, not with
                                                            // Windows authentication.
                                                            string SQLServerconnectionString_PRIMARY = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                                                                serverName.ToString(), "master", loginName.ToString(), loginPwd.ToString());
                                                            string backupCommandText = sqlCommand.ToString();
                                                            // Starts as "Idle". It changes only to "Error.Check
                                                            // Log..", and is written to JobMaster after the
                                                            // restore steps.
                                                            string jobRunningStatus = "Idle";

                                                            stTime = DateTime.Now;
                                                            using (SqlConnection conn = new SqlConnection(SQLServerconnectionString_PRIMARY))
                                                            {
                                                                using (SqlCommand cmd = new SqlCommand(backupCommandText, conn))
                                                                {
                                                                    if (conn.State == ConnectionState.Closed)
                                                                    {
                                                                        conn.Open();
                                                                    }

                                                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL server Database Connection is open to execute the job : " + jobName + "", logFileNameWithPath);

                                                                    // The timeout is in seconds. 9,990,000 seconds is
                                                                    // about 115.6 days, so large backups are not cut off
                                                                    // by the client.
                                                                    cmd.CommandTimeout = 9990000;

                                                                    // The backup statement must return the created file
                                                                    // name as a scalar. For "Sales_FULL.bak",
                                                                    // backupFileName gets that name, backup_file_Path
                                                                    // gets it appended, and backupRestoreError becomes
                                                                    // "\"Sales_FULL.bak\"", quoted for the shell
                                                                    // commands below. A NULL result throws and counts as
                                                                    // a failed backup.
                                                                    backupRestoreError = cmd.ExecuteScalar().ToString();
                                                                    backupFileName = backupRestoreError.ToString();
                                                                    backup_file_Path += backupRestoreError;
                                                                    backupRestoreError = "\"" + backupRestoreError.ToString() + "\"";

                                                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " SQL Server Database Backup Job is executed successfully completed ," + backupRestoreError + " Backup file created.", "" + logFileNameWithPath + "");

                                                                    endTime = DateTime.Now;

                                                                    TimeSpan totalelapsed = endTime - stTime;
                                                                    // The hh:mm:ss format wraps after 24 hours, because
                                                                    // it shows the hours component only, not total
                                                                    // hours.
                                                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Backup job execution elapsed time is : " + totalelapsed.ToString(@"hh\:mm\:ss") + "", logFileNameWithPath);
                                                                    
                                                                    // Records the backup success in the job log with
                                                                    // flag "0". The copy and restore entries that follow
                                                                    // use "1".
                                                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                                                        , System.Environment.NewLine + jobName.ToString() + " - SQL Server Database Backup Job is executed successfully completed"
                                                                        , stTime, endTime
                                                                        , true
                                                                        , backupFileName.ToString(), ""
                                                                        , logFileNameWithPath, "0", "");

                                                                    cmd.Dispose();
                                                                    // Success is recorded as soon as the backup returns.
                                                                    // The test-restore steps below can still downgrade
                                                                    // it.
                                                                    NotifyConfigStatus = "SUCCESS";
                                                                    executionSuccess = true;

                                                                    string CE_jobID = jobID;

                                                                    // Both times start equal. bkpEndTime moves forward
                                                                    // only after the restore, so earlier step entries
                                                                    // log a zero-length span.
                                                                    DateTime bkpStartTime = DateTime.Now;
                                                                    DateTime bkpEndTime = DateTime.Now;

                                                                    TimeSpan bkpTimeElapsed;

                                                                    // True only when the job row asked for a test
                                                                    // restore. Without it, the backup goes straight to
                                                                    // the status update and mail.
                                                                    if (CopyOverNetwork == true)
                                                                    {

                                                                        // Enables xp_cmdshell by first showing advanced
                                                                        // options. The same text is later run on both the
                                                                        // primary and the test server.
                                                                        string CopyFileCommand = string.Format("exec sp_configure 'show advanced options','1'   reconfigure WITH OVERRIDE  exec sp_configure 'xp_cmdshell','1'   reconfigure WITH OVERRIDE ");

                                                                        // Builds a shell copy from the storage directory to
                                                                        // the shared directory, run through xp_cmdshell,
                                                                        // then waits two seconds. With storage directory S
                                                                        // and shared directory H, it copies S plus "a.bak"
                                                                        // to H plus "a.bak", using the quoted file name.
                                                                        string CopyFileCommand1 = string.Format("declare @cmdstring nvarchar(4000)"
                                                                        + " set @cmdstring = 'copy " + StorageLocationPath.ToString() + backupRestoreError.ToString()
                                                                        + " " + Shared_backup_file_Path.ToString() + backupRestoreError.ToString() + "'   exec master..xp_cmdshell @cmdstring  waitfor delay '00:00:02' ");

                                                                        // Turns xp_cmdshell off again but leaves "show
                                                                        // advanced options" at 1.
                                                                        string CopyFileCommandOver = "exec sp_configure 'show advanced options','1'   reconfigure WITH OVERRIDE "
                                                                                       + " exec sp_configure 'xp_cmdshell','0'   reconfigure WITH OVERRIDE ";

                                                                        //#remove file on destination

                                                                        string CopyFileCommand3 = "Exec xp_cmdshell 'del \"" + Restored_backup_file_Path.ToString() + backupRestoreError.ToString()
                                                                                        + "\" '";

                                                                        // CopyFileCommand3 deletes the restored-side copy
                                                                        // under Restored_backup_file_Path. CopyFileCommand4
                                                                        // deletes the shared-directory copy. Each wraps the
                                                                        // already-quoted name in another pair of quotes
                                                                        // inside the shell text.
                                                                        string CopyFileCommand4 = "Exec xp_cmdshell 'del \"" + Shared_backup_file_Path.ToString() + backupRestoreError.ToString()
                                                                                        + "\" '";

                                                                        // Both flags start true and are cleared as steps
                                                                        // finish. faultOnTestServer clears after the
                                                                        // test-server copy is deleted, and the other flag
                                                                        // after the shared copy is handled. The catch block
                                                                        // reads them to decide which files to remove.
                                                                        bool faultExecutetingBackupCopyTestServer = true;
                                                                        bool faultOnTestServer = true;
                                                                        // Test-server connection to master, built from the
                                                                        // test-server login and its decrypted password.
                                                                        string secondaryServerconnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                                                                                        TestServerName.ToString(), "master", TestServer_UserID.ToString(), TestServerName_Password.ToString());
                                                                        try
                                                                        {

                                                                            // For any edition text other than exactly
                                                                            // "Enterprise", the primary optionally enables
                                                                            // xp_cmdshell and, for server-disk storage, copies
                                                                            // the backup to the shared directory. For
                                                                            // "Enterprise", both steps are skipped and the copy
                                                                            // below starts from the shared directory directly.
                                                                            if (SQL_Edition.ToString() != "Enterprise")
                                                                            {
                                                                                if (TestServer_EnableDisableCmdShell)
                                                                                {
                                                                                    //++ connection for PRIMARY SERVER to move backup file to shared folder
                                                                                    using (SqlCommand cmd_XPCmdShell = new SqlCommand(CopyFileCommand, conn))
                                                                                    {
                                                                                        // Runs on conn, the primary connection still open
                                                                                        // from the backup command.
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Enabling XP_CmdShell to copy backup file to shared direcory",
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                        cmd_XPCmdShell.CommandType = CommandType.Text;
                                                                                        cmd_XPCmdShell.ExecuteNonQuery();
                                                                                        cmd_XPCmdShell.Dispose();
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Success - Enabled XP_CmdShell to copy backup file to shared direcory",
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                    }

                                                                                }

                                                                                if (StorageLocationID == "SERVER_DISK")
                                                                                {
                                                                                    //#copy file to shared folder
                                                                                    using (SqlCommand cmd_XPCmdShell = new SqlCommand(CopyFileCommand1, conn))
                                                                                    {
                                                                                        // The primary copies the file into the shared
                                                                                        // directory with the same long timeout as the
                                                                                        // backup, so large files are not cut off.
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Backup file " + backupRestoreError.ToString() + " copy operation started to Shared directory , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                        cmd_XPCmdShell.CommandType = CommandType.Text;
                                                                                        cmd_XPCmdShell.CommandTimeout = 9990000;
                                                                                        cmd_XPCmdShell.ExecuteNonQuery();
                                                                                        cmd_XPCmdShell.Dispose();

                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Backup file " + backupRestoreError.ToString() + " copy operation completed to Shared directory , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                    }
                                                                                }


                                                                            }

                                                                            // Built on the test server's side: copies the file
                                                                            // from the shared directory into the restore
                                                                            // directory, then waits two seconds before the
                                                                            // restore starts.
                                                                            string CopyFileCommand2 = string.Format("declare @cmdstring nvarchar(4000)"
                                                                        + " set @cmdstring = 'copy " + Shared_backup_file_Path.ToString() + backupRestoreError.ToString()
                                                                        + " " + Restored_backup_file_Path.ToString() + backupRestoreError.ToString() + "'   exec master..xp_cmdshell @cmdstring  waitfor delay '00:00:02' ");

                                                                            // PrepareRestoreDB_Cmd builds the restore statement
                                                                            // from the target name, the drop flag, directories,
                                                                            // the recovery option and the file name. Its text
                                                                            // becomes the test-server command run after the
                                                                            // copy.
                                                                            string PrepareRestoreDBCommandString = SQLMaint_Common_Jobs.PrepareRestoreDB_Cmd(
                                                                                TestServer_DBName, TestServer_DropDB_Restore,
                                                                                TestServer_RestoreDirectoryPath, RestoreWithRecovery,
                                                                                backupFileName.ToString(), Restored_backup_file_Path.ToString(), backup_file_Path.ToString());

                                                                            // A separate connection to the test server. It runs
                                                                            // the enable, copy, restore and delete steps in that
                                                                            // order.
                                                                            using (SqlConnection TestSQLServerconnection = new SqlConnection(secondaryServerconnectionString))
                                                                            {
                                                                                using (SqlCommand TestSQLServercommand = new SqlCommand(PrepareRestoreDBCommandString, TestSQLServerconnection))
                                                                                {
                                                                                    if (TestSQLServerconnection.State == ConnectionState.Closed)
                                                                                    {
                                                                                        TestSQLServerconnection.Open();
                                                                                    }

                                                                                    // xp_cmdshell is enabled on the test server before
                                                                                    // the copy, because the copy and delete steps below
                                                                                    // run through it there.
                                                                                    if (TestServer_EnableDisableCmdShell)
                                                                                    {
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Enabling XP_CmdShell in test server",
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                        using (SqlCommand cmd_XPCmdShell = new SqlCommand(CopyFileCommand, TestSQLServerconnection))
                                                                                        {
                                                                                            cmd_XPCmdShell.CommandType = CommandType.Text;
                                                                                            cmd_XPCmdShell.ExecuteNonQuery();
                                                                                            cmd_XPCmdShell.Dispose();
                                                                                        }
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Enabled XP_CmdShell",
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                    }
                                                                                    // Runs the shared-to-restore copy on the test server
                                                                                    // with the long timeout.
                                                                                    using (SqlCommand cmd_XPCmdShell = new SqlCommand(CopyFileCommand2, TestSQLServerconnection))
                                                                                    {
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Backup file " + backupRestoreError.ToString() + " copy operation started to Test server , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");

                                                                                        cmd_XPCmdShell.CommandType = CommandType.Text;
                                                                                        cmd_XPCmdShell.CommandTimeout = 9990000;
                                                                                        cmd_XPCmdShell.ExecuteNonQuery();
                                                                                        cmd_XPCmdShell.Dispose();
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "Backup file " + backupRestoreError.ToString() + " copy operation completed to Test server , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                    }
                                                                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                        System.Environment.NewLine + "Restore of Backup file " + backupRestoreError.ToString() + " started in Test server , at " + System.DateTime.Now.ToString(),
                                                                                        bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");

                                                                                    if (TestSQLServerconnection.State == ConnectionState.Closed)
                                                                                    {
                                                                                        TestSQLServerconnection.Open();
                                                                                    }
                                                                                    // The restore uses the same 9,990,000-second timeout
                                                                                    // as the backup.
                                                                                    TestSQLServercommand.CommandTimeout = 9990000;
                                                                                    int TestSQLServerconnection_retVal = TestSQLServercommand.ExecuteNonQuery();
                                                                                    // The only point where bkpEndTime moves forward, so
                                                                                    // later entries show the span up to the end of the
                                                                                    // restore.
                                                                                    bkpEndTime = DateTime.Now;
                                                                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                        System.Environment.NewLine + "Restore of Backup file "
                                                                                        + backupRestoreError.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(),
                                                                                        bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                    // The integrity check is optional and runs only
                                                                                    // against the restored copy on the test server.
                                                                                    if (TestServer_PerformDBCCCheckDB)
                                                                                    {
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "DBCC CHECKDB of " + TestServer_DBName
                                                                                            + " started in Test server " + TestServerName
                                                                                            + " , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");


                                                                                        // Returns error text only when the check itself
                                                                                        // could not run. An empty result means DBCC
                                                                                        // finished, whether or not it found corruption.
                                                                                        string dbccErr = SQLMaint_Common_Jobs.DBCC_CheckDB(TestServerName, "master"
                                                                                                            , TestServer_UserID, TestServerName_Password, TestServer_DBName,
                                                                                                            CE_jobID, logFileNameWithPath, backup_session_uniqueId);
                                                                                        // Collects the stored DBCC output for this job and
                                                                                        // run id. It is appended to every mail body of this
                                                                                        // backup.
                                                                                        DBCCResult = SQLMaint_Common_Jobs.Get_DBCC_Output(CE_jobID, backup_session_uniqueId);
                                                                                        // Either failure kind sets dbccCheckFailed: text
                                                                                        // from the check call, or a corruption count above
                                                                                        // zero from the summary. That flag later replaces
                                                                                        // SUCCESS with "Error.Check Log..".
                                                                                        if (dbccErr.Length > 0)
                                                                                        {
                                                                                            dbccCheckFailed = true;
                                                                                            // Genuine failure: the check threw an error, not corruption
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "DBCC CHECKDB of " + TestServer_DBName
                                                                                                + " FAILED in Test server " + TestServerName + " : " + dbccErr + " , at " + System.DateTime.Now.ToString(),
                                                                                                bkpStartTime, bkpEndTime, false, "", "", logFileNameWithPath, "1", "");
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // Log every message, then check the summary for corruption
                                                                                            int corruptRestoreCnt;
                                                                                            // The summary also returns the number of corruption
                                                                                            // errors found for this run through
                                                                                            // corruptRestoreCnt.
                                                                                            string restoreCheckSummary = SQLMaint_Common_Jobs.Get_DBCC_Summary(CE_jobID, backup_session_uniqueId, out corruptRestoreCnt);
                                                                                            if (corruptRestoreCnt > 0)
                                                                                                dbccCheckFailed = true; // corruption found on the test server too
                                                                                            // The log entry's success flag is false when
                                                                                            // corruption was counted, and it appends the summary
                                                                                            // text when there is one.
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "DBCC check db of Backup file " + backupRestoreError.ToString() + " completed in Test server"
                                                                                                + (restoreCheckSummary.Length > 0 ? " : " + restoreCheckSummary : "")
                                                                                                + (corruptRestoreCnt > 0 ? " -- CORRUPTION FOUND (" + corruptRestoreCnt + " errors), see the DBCC output of this run" : "")
                                                                                                + " , at " + System.DateTime.Now.ToString(),
                                                                                                bkpStartTime, bkpEndTime, corruptRestoreCnt == 0, "", "", logFileNameWithPath, "1", "");
                                                                                        }

                                                                                    }
                                                                                    // Reuses the repository connection from the
                                                                                    // statement query. It is reopened only if something
                                                                                    // closed it.
                                                                                    if (connSQLconn.State == ConnectionState.Closed)
                                                                                    {
                                                                                        connSQLconn.Open();
                                                                                    }
                                                                                    // Marks the restore as done. The final update after
                                                                                    // this block overwrites JobRunningStatus with "Idle"
                                                                                    // or the error text.
                                                                                    string UpdateAppBkpCommand = " update JobMaster set [JobRunningStatus] = 'Restore Done..'"
                                                                                                                + ",[LastRunDateTime] = getdate() "
                                                                                                                + " where JobID = @JobID ";

                                                                                    using (SqlCommand sqlCMDback = new SqlCommand(UpdateAppBkpCommand, connSQLconn))
                                                                                    {
                                                                                        sqlCMDback.Parameters.AddWithValue("@JobID", CE_jobID);
                                                                                        sqlCMDback.CommandType = CommandType.Text;

                                                                                        sqlCMDback.ExecuteNonQuery();
                                                                                        sqlCMDback.Dispose();
                                                                                    }

                                                                                    // Removes the restored-side copy through the test
                                                                                    // server's xp_cmdshell once the restore and check
                                                                                    // are finished.
                                                                                    using (SqlCommand cmd_XPCmdShellDestFile = new SqlCommand(CopyFileCommand3, TestSQLServerconnection))
                                                                                    {
                                                                                        if (TestSQLServerconnection.State == ConnectionState.Closed)
                                                                                        {
                                                                                            TestSQLServerconnection.Open();
                                                                                        }
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "deleting of temp Backup file " + backupRestoreError.ToString() + " started in Test server , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                        cmd_XPCmdShellDestFile.CommandType = CommandType.Text;
                                                                                        cmd_XPCmdShellDestFile.ExecuteNonQuery();
                                                                                        cmd_XPCmdShellDestFile.Dispose();
                                                                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                            System.Environment.NewLine + "deleting of temp Backup file " + backupRestoreError.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(),
                                                                                            bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                    }

                                                                                    // From here on, a failure no longer needs the catch
                                                                                    // to delete the test-server temp file.
                                                                                    faultOnTestServer = false;

                                                                                    // The shared copy is deleted only for server-disk
                                                                                    // storage, which is the case where this run copied
                                                                                    // it into the shared directory.
                                                                                    if (StorageLocationID == "SERVER_DISK")
                                                                                    {
                                                                                        using (SqlCommand cmd_XPCmdShell = new SqlCommand(CopyFileCommand4, TestSQLServerconnection))
                                                                                        {
                                                                                            if (TestSQLServerconnection.State == ConnectionState.Closed)
                                                                                            {
                                                                                                TestSQLServerconnection.Open();
                                                                                            }
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "deleting of Backup file " + backupRestoreError.ToString() + " started from shared directory , at " + System.DateTime.Now.ToString(),
                                                                                                bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                            cmd_XPCmdShell.CommandType = CommandType.Text;
                                                                                            cmd_XPCmdShell.ExecuteNonQuery();
                                                                                            cmd_XPCmdShell.Dispose();
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "deleting of Backup file " + backupRestoreError.ToString() + " completed in Test server , at " + System.DateTime.Now.ToString(),
                                                                                                bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                        }
                                                                                    }


                                                                                    // Cleared once the shared copy is handled or not
                                                                                    // needed. After this, the catch block no longer
                                                                                    // deletes the shared copy.
                                                                                    faultExecutetingBackupCopyTestServer = false;

                                                                                    // This block and the next both run the same disable
                                                                                    // command on the test server when the flag is set.
                                                                                    // The second one also closes the test connection.
                                                                                    if (TestServer_EnableDisableCmdShell)
                                                                                    {
                                                                                        using (SqlCommand cmd_XPCmdShell2 = new SqlCommand(CopyFileCommandOver, TestSQLServerconnection))
                                                                                        {
                                                                                            if (TestSQLServerconnection.State == ConnectionState.Closed)
                                                                                            {
                                                                                                TestSQLServerconnection.Open();
                                                                                            }
                                                                                            cmd_XPCmdShell2.CommandType = CommandType.Text;
                                                                                            cmd_XPCmdShell2.ExecuteNonQuery();
                                                                                            cmd_XPCmdShell2.Dispose();
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "xp_cmdshell disabled in Test server , at " + System.DateTime.Now.ToString(),
                                                                                                bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                        }
                                                                                    }
                                                                                    if (TestServer_EnableDisableCmdShell)
                                                                                    {
                                                                                        if (TestSQLServerconnection.State == ConnectionState.Closed)
                                                                                        {
                                                                                            TestSQLServerconnection.Open();
                                                                                        }
                                                                                        using (SqlCommand cmd_XPCmdShell2 = new SqlCommand(CopyFileCommandOver, TestSQLServerconnection))
                                                                                        {
                                                                                            cmd_XPCmdShell2.CommandType = CommandType.Text;
                                                                                            cmd_XPCmdShell2.ExecuteNonQuery();
                                                                                            cmd_XPCmdShell2.Dispose();
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "Disabled XP_CmdShell in Test server",
                                                                                                bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                        }
                                                                                        if (TestSQLServerconnection.State == ConnectionState.Open)
                                                                                        {
                                                                                            TestSQLServerconnection.Close();
                                                                                        }
                                                                                    }
                                                                                    // The primary is switched back through a fresh
                                                                                    // connection, because conn may be busy with the
                                                                                    // original backup command object.
                                                                                    if (TestServer_EnableDisableCmdShell)
                                                                                    {
                                                                                        using (SqlConnection targetConnection = new SqlConnection(SQLServerconnectionString_PRIMARY))
                                                                                        {
                                                                                            using (SqlCommand primaryDisableCmd = new SqlCommand(CopyFileCommandOver, targetConnection))
                                                                                            {
                                                                                                if (targetConnection.State == ConnectionState.Closed)
                                                                                                {
                                                                                                    targetConnection.Open();
                                                                                                }
                                                                                                primaryDisableCmd.CommandType = CommandType.Text;
                                                                                                primaryDisableCmd.ExecuteNonQuery();
                                                                                                primaryDisableCmd.Dispose();

                                                                                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                    System.Environment.NewLine + "Disabled XP_CmdShell in primary server",
                                                                                                    bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    // Success is set again after the restore path. A
                                                                                    // failed or corrupt DBCC check then overrides it.
                                                                                    NotifyConfigStatus = "SUCCESS";
                                                                                    executionSuccess = true;
                                                                                    if (dbccCheckFailed == true)
                                                                                    {
                                                                                        NotifyConfigStatus = "Error.Check Log..";
                                                                                        executionSuccess = false;
                                                                                    }
                                                                                }
                                                                            }


                                                                        }
                                                                        catch (Exception e)
                                                                        {

                                                                            // Any failure in copy, restore, check or status
                                                                            // steps marks the run as an error. The backup itself
                                                                            // had already succeeded and was logged.
                                                                            NotifyConfigStatus = "Error.Check Log..";
                                                                            executionSuccess = false;

                                                                            // Logs the original error first, before cleanup
                                                                            // attempts, so later cleanup failures cannot hide
                                                                            // it.
                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                System.Environment.NewLine + e.Message + " , at " + System.DateTime.Now.ToString(),
                                                                                bkpStartTime, bkpEndTime, executionSuccess, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                            // Always try to clean up and disable xp_cmdshell, each step best-effort so one failure does not skip the rest
                                                                            try
                                                                            {
                                                                                using (SqlConnection targetConnection = new SqlConnection(secondaryServerconnectionString))
                                                                                {
                                                                                    using (SqlCommand cleanupCmd = new SqlCommand(CopyFileCommand3, targetConnection))
                                                                                    {
                                                                                        // The temp file on the test server is deleted only
                                                                                        // when the failure happened before the normal delete
                                                                                        // step.
                                                                                        if (faultOnTestServer == true)
                                                                                        {
                                                                                            if (targetConnection.State == ConnectionState.Closed)
                                                                                            {
                                                                                                targetConnection.Open();
                                                                                            }
                                                                                            cleanupCmd.CommandType = CommandType.Text;
                                                                                            cleanupCmd.ExecuteNonQuery();
                                                                                            cleanupCmd.Dispose();
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            catch (Exception cleanupEx)
                                                                            {
                                                                                // A cleanup failure is logged separately and does
                                                                                // not stop the next cleanup step.
                                                                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                    System.Environment.NewLine + "Cleanup (delete temp file on test server) failed, not the original error: " + cleanupEx.Message,
                                                                                    bkpStartTime, bkpEndTime, executionSuccess, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                            }

                                                                            try
                                                                            {
                                                                                using (SqlConnection targetConnection = new SqlConnection(SQLServerconnectionString_PRIMARY))
                                                                                {
                                                                                    using (SqlCommand cleanupCmd = new SqlCommand(CopyFileCommand4, targetConnection))
                                                                                    {
                                                                                        // The shared copy is deleted through the primary's
                                                                                        // xp_cmdshell, only when the failure came before the
                                                                                        // normal shared-directory step.
                                                                                        if (faultExecutetingBackupCopyTestServer == true)
                                                                                        {
                                                                                            if (targetConnection.State == ConnectionState.Closed)
                                                                                            {
                                                                                                targetConnection.Open();
                                                                                            }
                                                                                            cleanupCmd.CommandType = CommandType.Text;
                                                                                            cleanupCmd.ExecuteNonQuery();
                                                                                            cleanupCmd.Dispose();
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            catch (Exception cleanupEx)
                                                                            {
                                                                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                    System.Environment.NewLine + "Cleanup (delete temp file in shared directory) failed, not the original error: " + cleanupEx.Message,
                                                                                    bkpStartTime, bkpEndTime, executionSuccess, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                            }

                                                                            // When the job manages xp_cmdshell, it is turned off
                                                                            // on the primary even after a failure. The step is
                                                                            // wrapped in its own try block.
                                                                            if (TestServer_EnableDisableCmdShell)
                                                                            {
                                                                                try
                                                                                {
                                                                                    using (SqlConnection targetConnection = new SqlConnection(SQLServerconnectionString_PRIMARY))
                                                                                    {
                                                                                        using (SqlCommand cleanupCmd = new SqlCommand(CopyFileCommandOver, targetConnection))
                                                                                        {
                                                                                            if (targetConnection.State == ConnectionState.Closed)
                                                                                            {
                                                                                                targetConnection.Open();
                                                                                            }
                                                                                            cleanupCmd.CommandType = CommandType.Text;
                                                                                            cleanupCmd.ExecuteNonQuery();
                                                                                            cleanupCmd.Dispose();
                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "Disabled XP_CmdShell in primary server",
                                                                                                bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                        }
                                                                                    }
                                                                                }
                                                                                catch (Exception cleanupEx)
                                                                                {
                                                                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                        System.Environment.NewLine + "Cleanup (disable XP_CmdShell on primary server) failed, not the original error: " + cleanupEx.Message,
                                                                                        bkpStartTime, bkpEndTime, executionSuccess, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                }
                                                                            }

                                                                            // The same switch-off on the test server through a
                                                                            // new connection. It is logged with "Primary" in its
                                                                            // text, although it targets the test server.
                                                                            if (TestServer_EnableDisableCmdShell)
                                                                            {
                                                                                try
                                                                                {
                                                                                    using (SqlConnection targetConnection = new SqlConnection(secondaryServerconnectionString))
                                                                                    {
                                                                                        using (SqlCommand cleanupCmd = new SqlCommand(CopyFileCommandOver, targetConnection))
                                                                                        {
                                                                                            if (targetConnection.State == ConnectionState.Closed)
                                                                                            {
                                                                                                targetConnection.Open();
                                                                                            }
                                                                                            cleanupCmd.CommandType = CommandType.Text;
                                                                                            cleanupCmd.ExecuteNonQuery();
                                                                                            cleanupCmd.Dispose();

                                                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                                System.Environment.NewLine + "Disabled XP_CmdShell in Primary server",
                                                                                                bkpStartTime, bkpEndTime, true, "", "", logFileNameWithPath, "1", "");
                                                                                            if (targetConnection.State == ConnectionState.Open)
                                                                                            {
                                                                                                targetConnection.Close();
                                                                                            }
                                                                                        }
                                                                                    }

                                                                                }
                                                                                catch (Exception cleanupEx)
                                                                                {
                                                                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, CE_jobID, logFileNameWoPath,
                                                                                        System.Environment.NewLine + "Cleanup (disable XP_CmdShell on test server) failed, not the original error: " + cleanupEx.Message,
                                                                                        bkpStartTime, bkpEndTime, executionSuccess, "", "", logFileNameWithPath, "1", ConfiguredBackupSQLCommand);
                                                                                }
                                                                            }
                                                                        }
                                                                    }

                                                                    if (connSQLconn.State == ConnectionState.Closed)
                                                                    { connSQLconn.Open(); }

                                                                    // "Error.Check Log.." from the restore path becomes
                                                                    // the JobMaster status. A plain backup success
                                                                    // leaves "Idle".
                                                                    if (NotifyConfigStatus == "Error.Check Log..")
                                                                    {
                                                                        jobRunningStatus = "Error.Check Log..";
                                                                        executionSuccess = false;
                                                                    }
                                                                    // Final status write for this statement. It replaces
                                                                    // the "Restore Done.." text written during the
                                                                    // restore.
                                                                    string OptmzAppBkpCommand = " update JobMaster set [JobRunningStatus] = @JobRunningStatus"
                                                                                                + ",[LastRunDateTime] = getdate() "
                                                                                                + " where JobID = @JobID ";
                                                                    using (SqlCommand CE_connCommand = new SqlCommand(OptmzAppBkpCommand, connSQLconn))
                                                                    {
                                                                        CE_connCommand.Parameters.AddWithValue("@JobRunningStatus", jobRunningStatus.ToString());
                                                                        CE_connCommand.Parameters.AddWithValue("@JobID", CE_jobID);
                                                                        CE_connCommand.CommandType = CommandType.Text;
                                                                        CE_connCommand.ExecuteNonQuery();
                                                                        CE_connCommand.Dispose();
                                                                    }

                                                                    endTime = DateTime.Now;
                                                                    bkpTimeElapsed = endTime - stTime;
                                                                    // Summary entry covering backup plus restore time,
                                                                    // carrying the success flag, the quoted file name
                                                                    // and the storage directory.
                                                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath, " Total time taken to complete task is : " +
                                                                        bkpTimeElapsed.ToString(@"hh\:mm\:ss"), stTime, endTime,
                                                                        executionSuccess, backupRestoreError.ToString(), StorageLocationPath.ToString(),
                                                                        logFileNameWithPath, "1",
                                                                        ConfiguredBackupSQLCommand);

                                                                }

                                                                // DB Connection Ends here
                                                                if (conn.State == ConnectionState.Open)
                                                                {
                                                                    conn.Close();
                                                                    conn.Dispose();
                                                                }
                                                                LogWriter.LogWrite(" SQL Server Database Connection is Closed", logFileNameWithPath);
                                                            }
                                                            // Repeats the status mapping for the job-status
                                                            // call, because the update above ran inside the
                                                            // connection block.
                                                            if (NotifyConfigStatus == "Error.Check Log..")
                                                            {
                                                                jobRunningStatus = "Error.Check Log..";
                                                            }
                                                            // Sets the job's visible status for this statement.
                                                            // With several statements, the last one's status
                                                            // remains.
                                                            LogWriter.UpdateJobStatus(args[0].ToString(), jobRunningStatus.ToString(), "1");
                                                            #endregion sql backup command execution class
                                                        }
                                                        catch (Exception sqlbackerrors)
                                                        {
                                                            // Catches failures of the primary connection, the
                                                            // backup command, the status update or the job-log
                                                            // writes. FAIL gives the mail a CRITICAL prefix
                                                            // below.
                                                            NotifyConfigStatus = "FAIL";
                                                            NotifyConfigMsg = " Server - " + serverName.ToString() + ", Backup Job Name - " + jobName + ", error occurred while executing Backup Job : " + sqlbackerrors.Message;
                                                            // The failure entry carries flag "0" and the quoted
                                                            // file name when the backup had already returned
                                                            // one.
                                                            LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath,
                                                                "Task Scheduler  - tried to perform DB backup , - Error occured to execute job" + jobName.ToString() + " ,Error Message : " + sqlbackerrors.Message,
                                                                stTime, System.DateTime.Now,
                                                                false, backupRestoreError.ToString(), StorageLocationPath.ToString(),
                                                                logFileNameWithPath, "0", ConfiguredBackupSQLCommand);
                                                            LogWriter.LogWrite(" Backup task - Scheduler : Job - " + jobName.ToString() + " , Failed to Execute, Error " + sqlbackerrors.Message + "", logFileNameWithPath);
                                                            LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                                        }
                                                        finally
                                                        {
                                                            #region Critical Error Notification Checks | Final push of Emailer class
                                                            try
                                                            {
                                                                // Counts mails already sent for this log file. No
                                                                // mail is sent at 10 or more, limiting mails per
                                                                // backup run. Other job types use a limit of 500.
                                                                int eventCount = EmailSentCounterValidation.EmailSentCounter(logFileNameWoPath, logFileNameWithPath);
                                                                string subjectSeverityPrefix = "";                                                            

                                                                #region Notifying depending upon notification configuration ,- this ensures if the send email oprion is with the job                                                                  | Major Block Step 3                                                                     

                                                                // Only "FAIL" gets the CRITICAL prefix. "Error.Check
                                                                // Log.." and "SUCCESS" both get "INFO - ".
                                                                if (NotifyConfigStatus == "FAIL")
                                                                { subjectSeverityPrefix = "CRITICAL - "; }
                                                                else
                                                                { subjectSeverityPrefix = "INFO - "; }

                                                                if (eventCount < 10)
                                                                {
                                                                    // Key 0 mails only on FAIL, key 1 only on SUCCESS,
                                                                    // and key 2 always. A restore or DBCC error leaves
                                                                    // "Error.Check Log..", so it is mailed only under
                                                                    // key 2. For example, key 1 with a clean restore
                                                                    // sends "INFO - Server - X, Backup Job Name - Y -
                                                                    // ran status was - SUCCESS".
                                                                    if (notifyConfigKey == 0 && NotifyConfigStatus == "FAIL")
                                                                    {
                                                                        SendEmailToClient.SendEmail(NotifyConfigEmail, subjectSeverityPrefix + "Server - " + serverName.ToString() + ", Backup Job Name - " + jobName + " - ran status was - "
                                                                                + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg + DBCCResult);

                                                                    }
                                                                    else if (notifyConfigKey == 1 && NotifyConfigStatus == "SUCCESS")
                                                                    {
                                                                        SendEmailToClient.SendEmail(NotifyConfigEmail, subjectSeverityPrefix + "Server - " + serverName.ToString() + ", Backup Job Name - " + jobName + " - ran status was - "
                                                                                + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg + DBCCResult);
                                                                    }
                                                                    else if (notifyConfigKey == 2)
                                                                    {
                                                                        SendEmailToClient.SendEmail(NotifyConfigEmail, subjectSeverityPrefix + "Server - " + serverName.ToString() + ", Backup Job Name - " + jobName + " - ran status was - "
                                                                              + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg + DBCCResult);
                                                                    }
                                                                }
                                                                #endregion Notifying depending upon notification configuration ,- this ensures if the send email oprion is with the job

                                                            }
                                                            catch (Exception emailFinalException)
                                                            {
                                                                // Mail failures are logged to the per-run file and
                                                                // do not affect the job status.
                                                                LogWriter.LogWrite(" Backup task - Scheduler : Job - " + jobName.ToString() + " , Failed to send email, Error " + emailFinalException.Message + "", logFileNameWithPath);
                                                            }
                                                            #endregion Critical Error Notification Checks | Final push of Emailer class

                                                        }

                                                    } // null check of the datable column
                                                }

                                            }
                                        }
                                        catch (Exception)
                                        {
                                            
                                        }
                                    }

                                    break;

                            }

                            #endregion sql backup initiate class
                        }

                        // JobType 8 is the alert data collector. It pulls server data once, then
                        // runs each threshold detector in a fixed order.
                        if (jobType == 8)   // server status alerts // data collector job
                        {
                            #region Alerter data pulling initiate 

                            if (jobType == 8)
                            {
                                string alertFrequency = "";
                                // One GUID per collection run, used to group this run's job-log
                                // entries.
                                string backup_session_uniqueId = Guid.NewGuid().ToString();
                                string extendedEventFileLocation = "";
                                string sqlHostedOSType = "";
                                using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
                                {
                                    // Positions 0 to 11 are read by index. SendEmailOn and
                                    // EmailProfileID are selected but not read. The schedule join
                                    // supplies the frequency that is passed to the pull step.
                                    string CE_query = "select top 1 j.JobID,j.JobName ,A.[ServerAddress],A.[UserID],A.[Pwd],A.[DBName],S.[Frequency],A.[SendEmailOn],A.[EmailProfileID],A.Extended_Event_File_Drive_Location,A.[SQL_Hosted_OSType],Login_Authentication_Type "
                                                   + " from JobMaster j  with(nolock) inner join [AlertMe] A  with(nolock)  on J.JobID = A.JobID "
                                                   + " inner join [ScheduleDetailMaster] S  with(nolock) on S.JobID = J.JobID "
                                                   + " Where J.JobType = 8 and j.IsDeleted = 0 and J.JobID = @JobID ";
                                    try
                                    {
                                        if (CE_dbConn.State == ConnectionState.Closed)
                                        { CE_dbConn.Open(); }

                                        SqlCommand CE_dbCommand = new SqlCommand(CE_query, CE_dbConn);
                                        CE_dbCommand.Parameters.AddWithValue("@JobID", (args[0]));
                                        CE_dbCommand.CommandType = CommandType.Text;

                                        SqlDataReader readerBackupCommand = CE_dbCommand.ExecuteReader();

                                        if (readerBackupCommand.Read())
                                        {
                                            jobID = readerBackupCommand[0].ToString();
                                            loginName = readerBackupCommand[3].ToString();
                                            // The credential is decrypted with the same key used
                                            // by the backup path.
                                            loginPwd = CryptoEngine.Decrypt(readerBackupCommand[4].ToString(), SendEmailToClient.CredentialKey);
                                            serverName = readerBackupCommand[2].ToString();
                                            dbName = readerBackupCommand[5].ToString();
                                            jobName = readerBackupCommand[1].ToString();
                                            alertFrequency = readerBackupCommand[6].ToString();
                                            extendedEventFileLocation = readerBackupCommand[9].ToString();
                                            sqlHostedOSType = readerBackupCommand[10].ToString(); // [SQL_Hosted_OSType]
                                            // Passed through to PullDataOfServer, which decides
                                            // how to connect with it.
                                            loginAuthenticationType = readerBackupCommand[11].ToString();

                                            readerBackupCommand.Close();
                                            readerBackupCommand.Dispose();
                                            // Same day-month-unpadded naming pattern as the backup
                                            // log, with the collector prefix.
                                            string AppsideLogFileNameWoPath = "AlertDataCollector_Log_" + jobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                                            logFileNameWoPath = AppsideLogFileNameWoPath;
                                            logFileNameWithPath = LogFilePath + AppsideLogFileNameWoPath;
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode started.", logFileNameWithPath);
                                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);

                                        }
                                        else
                                        {
                                            // With no job row, the error text replaces serverName
                                            // and goes to the daily log. The pull below still
                                            // runs, with empty server values.
                                            string queryresulterror = "\r \n" + System.DateTime.Now.ToString() + " : Task Scheduler initiated Background Application on Schedule mode -Alert Data collector Job Details could not be found ";
                                            serverName = queryresulterror;
                                            LogWriter.LogWrite("CE Connection could not open and  " + serverName, logFileNameWithPath);
                                        }
                                        // The status is set to Idle right after the lookup, so it
                                        // shows Idle for the whole collection.
                                        LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                                    }
                                    catch (Exception CE_dbQueryError)
                                    {
                                        // A lookup error is logged, written to the job log with
                                        // flag "0", and ends Main, so the log cleanup at the end
                                        // is skipped.
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not connect to SQL CE for -Alert Data collector, Severe Error : {0} " + CE_dbQueryError.Message, logFileNameWithPath);
                                        if (CE_dbConn.State == ConnectionState.Open)
                                        {
                                            CE_dbConn.Close();
                                            CE_dbConn.Dispose();
                                        }
                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                                , "Task Scheduler  - tried to pull Alert Data , - Error occured to execute job" + jobName.ToString() + " ,Error Message : " + CE_dbQueryError.Message
                                                , stTime, System.DateTime.Now,
                                                false
                                                , "", ""
                                                , logFileNameWithPath, "0", "");
                                        LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                        return;
                                    }
                                    finally
                                    {

                                        if (CE_dbConn.State == ConnectionState.Open)
                                        {
                                            CE_dbConn.Close();
                                            CE_dbConn.Dispose();
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated :  SQL CE connection is closed after fetching the job information ", logFileNameWithPath);
                                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);
                                        }

                                    }
                                }

                                // Names the last step for the outer catch message. Each detector
                                // has its own catch, so the outer catch sees only exceptions from
                                // unwrapped code such as check_if_run_detect_alert_email or the
                                // Globals assignments.
                                string failedStepMessage = "failed at executing while AlertMethods.PullDataOfServer , ";
                                try
                                {
                                    // One invariant-culture timestamp, such as "YYYY/07/03
                                    // 09:05:07.123", is shared by the pull and every detector, so
                                    // all rows of this run carry the same value.
                                    string Date_n_Time_NowForProceeding = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff",
                                                                    System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application is starting data collection for the alert defined for SQL server , job name defined as : "
                                                        + jobName + " , " + jobID + " @ frequency : " + alertFrequency + " Minute.", logFileNameWithPath);

                                    try
                                    {
                                        // Collects the server's raw data for this run. The
                                        // detectors below read it by jobID and the shared
                                        // timestamp.
                                        AlertMethods.PullDataOfServer(jobID, Date_n_Time_NowForProceeding, alertFrequency
                                                                                        , serverName.ToString(), loginName.ToString(), loginPwd.ToString(), dbName.ToString(), logFileNameWithPath
                                                                                        , extendedEventFileLocation, sqlHostedOSType, loginAuthenticationType.ToString());

                                        // PullDataOfServer leaves "YES" in this global when the
                                        // server could not be reached. Main then returns: no
                                        // detectors run, the status stays Idle, and the log
                                        // cleanup is skipped.
                                        if (AlertMethods.Globals.SQL_Server_Not_Reachable.ToString() == "YES")
                                        {
                                            LogWriter.LogWrite("\r \nSQL Server was not reachable, job name Job - " + jobName.ToString(), logFileNameWithPath);
                                            return;
                                        }
                                    }
                                    catch (Exception PullDataOfServerEx)
                                    {
                                        // A pull error is logged, but the detectors still run
                                        // afterwards on whatever data exists.
                                        LogWriter.LogWrite("\r \nAlertMethods.PullDataOfServer - data collection for the alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + PullDataOfServerEx.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed data collector for the alert, for the job name : " + jobName, logFileNameWithPath);

                                    failedStepMessage = "failed at executing while AlertMethods.DetectCPUThreshold , ";
                                    // Detectors read the log file name, log path and job name from
                                    // these globals, so they must be set before the first detector
                                    // call.
                                    AlertMethods.Globals.logFileName = logFileNameWoPath.ToString();
                                    AlertMethods.Globals.file_path = logFileNameWithPath.ToString();

                                    AlertMethods.Globals.JobName = jobName.ToString();

                                    try
                                    {                                    
                                        // Each detector has its own try block, so one failing
                                        // detector is logged and the rest still run in their fixed
                                        // order.
                                        AlertMethods.Detect_OfflineDatabases(Date_n_Time_NowForProceeding, jobID,
                                                            jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertOfflineExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_OfflineDatabases - alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + alertOfflineExc.Message + "", logFileNameWithPath);
                                    }
                                    // This completion line follows the catch block, so it is
                                    // written even when the detector failed. Later checks put the
                                    // line inside the try instead.
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_OfflineDatabases method , for the job name : " + jobName, logFileNameWithPath);

                                    try
                                    {
                                        AlertMethods.Detect_SuspectDatabases(Date_n_Time_NowForProceeding, jobID,
                                                                        jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertSuspectExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_SuspectDatabases - alert defined for SQL server , job name Job - " + jobName.ToString()
                                           + " , Failed to Execute, Error " + alertSuspectExc.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SuspectDatabases method , for the job name : " + jobName, logFileNameWithPath);

                                    try
                                    {
                                        AlertMethods.Detect_EmergencyDatabases(Date_n_Time_NowForProceeding, jobID,
                                                                    jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertEmergencyExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_EmergencyDatabases - alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + alertEmergencyExc.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_EmergencyDatabases method , for the job name : " + jobName, logFileNameWithPath);

                                    try
                                    {
                                        AlertMethods.Detect_RECOVERING_Databases(Date_n_Time_NowForProceeding, jobID,
                                                                    jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertRecoveringExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_RECOVERING_Databases - alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + alertRecoveringExc.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_RECOVERING_Databases method , for the job name : " + jobName, logFileNameWithPath);

                                    try
                                    {
                                        AlertMethods.Detect_RECOVERING_Pending_Databases(Date_n_Time_NowForProceeding, jobID,
                                                                  jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertRecoveringPEndExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.Detect_RECOVERING_Pending_Databases - alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + alertRecoveringPEndExc.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_RECOVERING_Pending_Databases method , for the job name : " + jobName, logFileNameWithPath);

                                    try
                                    {
                                        // Deadlock and blocking checks run before the gate below,
                                        // so they run for every collection.
                                        AlertMethods.DetectDeadLockThreshold(Date_n_Time_NowForProceeding, jobID,
                                                                  jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertDeadLockExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.DetectDeadLockThreshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + alertDeadLockExc.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectDeadLockThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                    try
                                    {
                                        AlertMethods.DetectBLockThreshold(Date_n_Time_NowForProceeding, jobID,
                                                                 jobName.ToString(), logFileNameWithPath);
                                    }
                                    catch (Exception alertBlockExc)
                                    {
                                        LogWriter.LogWrite("\r \nAlertMethods.DetectBLockThreshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + alertBlockExc.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectBLockThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                    // The remaining detectors run only when this returns exactly
                                    // "YES". Otherwise the run goes straight to the Idle status.
                                    if (AlertMethods.check_if_run_detect_alert_email(jobID) == "YES")
                                    {
                                        try
                                        {
                                            AlertMethods.DetectCPUThreshold(Date_n_Time_NowForProceeding, jobID,
                                                                                       jobName.ToString(), logFileNameWithPath);
                                        }
                                        catch (Exception alertCpuExc)
                                        {
                                            LogWriter.LogWrite("\r \nAlertMethods.DetectCPUThreshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                + " , Failed to Execute, Error " + alertCpuExc.Message + "", logFileNameWithPath);
                                        }
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Console Application has executed DetectCPUThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                        // Only some steps update failedStepMessage. For others,
                                        // the outer catch still names the last one set.
                                        failedStepMessage = "failed at executing while AlertMethods.DetectRAMThreshold , ";
                                        try
                                        {
                                            AlertMethods.DetectRAMThreshold(Date_n_Time_NowForProceeding, jobID,
                                                                       jobName.ToString(), logFileNameWithPath);
                                        }
                                        catch (Exception alertRamExc)
                                        {                                        
                                            LogWriter.LogWrite("\r \nAlertMethods.DetectRAMThreshold - alert defined for SQL server , job name Job - "
                                                + jobName.ToString() + " , Failed to Execute, Error " + alertRamExc.Message + "", logFileNameWithPath);
                                        }

                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectRAMThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                        failedStepMessage = "failed at executing while AlertMethods.DetectMDFSizeThreshold , ";
                                        try
                                        {
                                            AlertMethods.DetectMDFSizeThreshold(Date_n_Time_NowForProceeding, jobID,
                                                                       jobName.ToString(), logFileNameWithPath);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.LogWrite("\r \nAlertMethods.DetectMDFSizeThreshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                        }
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectMDFSizeThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                        failedStepMessage = "failed at executing while AlertMethods.DetectLDFSizeThreshold , ";
                                        try
                                        {
                                            AlertMethods.DetectLDFSizeThreshold(Date_n_Time_NowForProceeding, jobID,
                                                                   jobName.ToString(), logFileNameWithPath);
                                        }
                                        catch (Exception alertLDFExc)
                                        {
                                            LogWriter.LogWrite("\r \nAlertMethods.DetectLDFSizeThreshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                + " , Failed to Execute, Error " + alertLDFExc.Message + "", logFileNameWithPath);
                                        }
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectLDFSizeThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                        // An exact match on this hosting type selects the two
                                        // managed-database checks. Every other value runs the long
                                        // list of server-level detectors instead.
                                        if (sqlHostedOSType.ToString() == "SQL Database (ManagedDB)")
                                        {
                                            try
                                            {
                                                // The database name comes from a global set
                                                // elsewhere. A null value there makes ToString
                                                // throw, and the catch logs it like any other
                                                // failure.
                                                AlertMethods.Detect_AZ_SQL_DB_CONNECTION_FAILED(Date_n_Time_NowForProceeding, jobID,
                                                                   jobName.ToString(), logFileNameWithPath, AlertMethods.Globals.Get_SQLManagedAzureDB_DB_Name.ToString());
                                            }
                                            catch (Exception alertMngDBMdfLdfEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_AZ_SQL_DB_CONNECTION_FAILED - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + alertMngDBMdfLdfEx.Message + "", logFileNameWithPath);
                                            }

                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_AZ_SQL_DB_CONNECTION_FAILED method , for the job name : " + jobName, logFileNameWithPath);

                                            try
                                            {
                                                AlertMethods.Detect_AZ_SQL_DB_Throttled_Alert(Date_n_Time_NowForProceeding, jobID,
                                                                  jobName.ToString(), logFileNameWithPath, AlertMethods.Globals.Get_SQLManagedAzureDB_DB_Name.ToString());
                                            }
                                            catch (Exception alertMngDBThrottledEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_AZ_SQL_DB_Throttled_Alert - alert defined for SQL server , job name Job - " + jobName.ToString() 
                                                    + " , Failed to Execute, Error " + alertMngDBThrottledEx.Message + "", logFileNameWithPath);
                                            }

                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_AZ_SQL_DB_Throttled_Alert method , for the job name : " + jobName, logFileNameWithPath);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // The first of the server-level checks. They are
                                                // skipped for the managed-database hosting type.
                                                AlertMethods.Detect_ServerRebooted(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception alertIDetectSrvRestExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_ServerRebooted - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + alertIDetectSrvRestExc.Message + "", logFileNameWithPath);
                                            }
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_ServerRebooted method , for the job name : " + jobName, logFileNameWithPath);
                                           
                                            try
                                            {
                                                // From here on, the completion line is written
                                                // inside the try block, so it appears only when the
                                                // detector returned normally.
                                                AlertMethods.Detect_BACKUP_FAILED(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);                                            
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_BACKUP_FAILED method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_BACKUP_FAILED - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }                                        
                                            
                                            try
                                            {
                                                AlertMethods.Detect_INVALID_LOGIN(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_INVALID_LOGIN method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsInvLoginExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_INVALID_LOGIN - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsInvLoginExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_IO_Longer_than15Sec(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_IO_Longer_than15Sec method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsIOLongerThanExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_IO_Longer_than15Sec - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsIOLongerThanExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_db_latency(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_db_latency method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsDBLatencyExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_db_latency - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsDBLatencyExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_BufferCacheHitRatio_Low(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_BufferCacheHitRatio_Low method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsBufferCacheExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_BufferCacheHitRatio_Low - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsBufferCacheExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_HIGH_VLF(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_HIGH_VLF method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrs_VLF_Exc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_HIGH_VLF - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrs_VLF_Exc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_SQL_Server_Adit_Events(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SQL_Server_Adit_Events method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_SQL_Server_Adit_Events - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_FATAL_ERROR(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_FATAL_ERROR method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_FATAL_ERROR - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_MEMORY_PRESSURE(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_MEMORY_PRESSURE method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsMemPressureExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_MEMORY_PRESSURE - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsMemPressureExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_SEVERE_ERROR(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SEVERE_ERROR method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsSevErrorExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_SEVERE_ERROR - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsSevErrorExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                AlertMethods.Detect_CORRUPTION_ERROR(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_CORRUPTION_ERROR method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsCorruptionExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_CORRUPTION_ERROR - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsCorruptionExc.Message + "", logFileNameWithPath);
                                            }
                                            try
                                            {
                                                // No completion line inside the try here. The line
                                                // after the catch is written whether or not the
                                                // failover check succeeded.
                                                AlertMethods.Detect_SQLServerFailover(Date_n_Time_NowForProceeding, jobID, jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception detectFtrsFailoverExc)
                                            {                                            
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_SQLServerFailover - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + detectFtrsFailoverExc.Message + "", logFileNameWithPath);
                                            }
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_SQLServerFailover method , for the job name : " + jobName, logFileNameWithPath);

                                            failedStepMessage = "failed at executing while AlertMethods.DetectDISKDRIVEThreshold , ";
                                            try
                                            {
                                                AlertMethods.DetectDISKDRIVEThreshold(Date_n_Time_NowForProceeding, jobID
                                                                                      , jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception alertDiskDriveExc)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.DetectDISKDRIVEThreshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + alertDiskDriveExc.Message + "", logFileNameWithPath);
                                            }

                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has successfully run DetectDISKDriveThreshold method , for the job name : " + jobName, logFileNameWithPath);

                                            try
                                            {                                            
                                                AlertMethods.DetectAgentJobFailure(Date_n_Time_NowForProceeding, jobID,
                                                                   jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.DetectAgentJobFailure - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DetectAgentJobFailure method , for the job name : " + jobName, logFileNameWithPath);

                                            try
                                            {                                            
                                                // The full, differential and log backup-missing
                                                // checks run in this order, each wrapped so that one
                                                // failure does not skip the others.
                                                AlertMethods.Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold(Date_n_Time_NowForProceeding, jobID
                                                                                      , jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception alertBKPALLOnlyFErEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + alertBKPALLOnlyFErEx.Message + "", logFileNameWithPath);
                                            }

                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Full DB Backup Missing method , for the job name : " + jobName, logFileNameWithPath);

                                            try
                                            {
                                                AlertMethods.Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold(Date_n_Time_NowForProceeding, jobID, 
                                                                        jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception alertBKPAlrtDFErEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + alertBKPAlrtDFErEx.Message + "", logFileNameWithPath);
                                            }
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed DIFF DB Backup Missing method , for the job name : " + jobName, logFileNameWithPath);

                                            try
                                            {
                                                AlertMethods.Detect_LOG_BACKUP_MISSING_ALERT_ONLY_Threshold(Date_n_Time_NowForProceeding, jobID
                                                                                            , jobName.ToString(), logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_LOG_BACKUP_MISSING_ALERT_ONLY_Threshold - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed LOG DB Backup Missing method , for the job name : " + jobName, logFileNameWithPath);

                                            try
                                            {
                                                AlertMethods.Detect_AlwaysOn_SecReplicaLag_Delay(Date_n_Time_NowForProceeding, jobID,
                                                                 jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_AlwaysOn_SecReplicaLag_Delay method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_AlwaysOn_SecReplicaLag_Delay - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_OPERATING_SYSTEM_ERROR(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_OPERATING_SYSTEM_ERROR method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_OPERATING_SYSTEM_ERROR - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + ex.Message + "", logFileNameWithPath);
                                            }
                                            
                                            try
                                            {
                                                AlertMethods.Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetectMissingLogBlockErrEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB - alert defined for SQL server , job name Job - " + jobName.ToString()
                                                    + " , Failed to Execute, Error " + alertDetectMissingLogBlockErrEx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                // Seven availability-group checks follow, one per
                                                // suspend reason, each called the same way with its
                                                // own catch.
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_USER(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_USER method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_USEREx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_USER - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_USEREx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_PARTNEREx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_PARTNEREx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_RESTART(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_RESTART method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_RESTARTEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_RESTART - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_RESTARTEx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REDO(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_REDO method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_REDOEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REDO - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_REDOEx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_Apply(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_Apply method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_ApplyEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_Apply - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_ApplyEx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_CAPTUREEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_CAPTUREEx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_UNDO(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_UNDO method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_UNDOEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_UNDO - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_UNDOEx.Message + "", logFileNameWithPath);
                                            }

                                            try
                                            {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION(Date_n_Time_NowForProceeding, jobID,
                                                                                         jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_REVALIDATIONEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_REVALIDATIONEx.Message + "", logFileNameWithPath);
                                            }

                                            // The last availability-group check, same pattern as
                                            // the ones before it.
                                            try {
                                                AlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE(Date_n_Time_NowForProceeding, jobID,
                                                                                            jobName.ToString(), logFileNameWithPath);

                                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE method , for the job name : " + jobName, logFileNameWithPath);
                                            }
                                            catch (Exception alertDetect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATEEx)
                                            {
                                                LogWriter.LogWrite("\r \nAlertMethods.Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE - alert defined for SQL server , job name Job - " + jobName.ToString()
                                               + " , Failed to Execute, Error " + alertDetect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATEEx.Message + "", logFileNameWithPath);
                                            }

                                        }
                                    }

                                    // Written after all detectors, overwriting the Idle already
                                    // set after the lookup.
                                    LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");

                                }
                                catch (Exception PullDataOfServererr)
                                {

                                    // Logs failedStepMessage with the error. The "{0}" in the text
                                    // is written as literal characters, because the string is
                                    // concatenated rather than formatted.
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not fetch alert data or Threshold detection method "
                                                                                + failedStepMessage
                                                                                + " from SQL server ,job name : " + jobName.ToString() + ", Severe Error : {0} " + PullDataOfServererr.Message, logFileNameWithPath);

                                    // Records the failed collection in the job log with flag "0"
                                    // and sets the error status.
                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                                , "Task Scheduler  - tried to pull Alert Data , - Error occured to execute job" + jobName.ToString() + " ,Error Message : " + PullDataOfServererr.Message
                                                , stTime, System.DateTime.Now,
                                                false
                                                , "", "",
                                                logFileNameWithPath, "0", "");
                                    LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                }

                            }
                            #endregion Alerter data pulling initiate
                        }
                        #region Index maintenance , DB Shtink , Update Statistics
                        // JobType 3 runs index maintenance, shrink or statistics work through one
                        // helper call. Its log file name is fixed before the call.
                        if (jobType == 3)  //Index maintenance , DB Shtink , Update Statistics
                        {
                            #region Index Maint Shrink 
                            
                            string AppsideLogFileNameWoPath = "c_App_Index_OR_DBShrinkLog_" + jobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                            logFileNameWoPath = AppsideLogFileNameWoPath;
                            logFileNameWithPath = LogFilePath + AppsideLogFileNameWoPath;
                            // One GUID per run, used only by the failure entry below.
                            string backup_session_uniqueId = Guid.NewGuid().ToString();
                            string isExecuted = "";
                            try
                            {
                                LogWriter.LogWrite("---------------------------------------------------------------------------------------------------------------------------------------", logFileNameWithPath);
                                LogWriter.LogWrite("\r \n" + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + " - Database job name "
                                    + jobName.ToString() + " On Schedule Mode initiated.", logFileNameWithPath);
                                // The helper receives the JobID, type and name, and returns a
                                // status fragment that is placed into the next log line.
                                isExecuted = IndexMain_DBShrink.ExecuteSpecificIndexShrinkJob(args[0].ToString(), jobType, jobName.ToString());
                                LogWriter.LogWrite("\r \n" + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + " - On Schedule Mode " + isExecuted + "" +
                            "Index Maint. or Shrink DB or update stat. job finished.", logFileNameWithPath);
                                LogWriter.LogWrite("Database job name " + jobName.ToString() + " On Schedule Mode, Index Maint. or Shrink DB or update stat. finished and " +
                                "logged into JobLog table , clicked method was Execute Now,  on  " + System.DateTime.Today.ToString("dd-MM-yyyy") + " At :" + DateTime.Now.ToString("HH:mm:ss") + "\r \n" + "",
                                    logFileNameWithPath);
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                            }
                            catch (Exception ex)
                            {

                                // Only the failure path sets a status. On success
                                // NotifyConfigStatus stays empty, so key 1 sends nothing and key 2
                                // sends a mail with a blank status.
                                NotifyConfigStatus = "FAIL";
                                NotifyConfigMsg = "There were error while executing " + jobName + " Index or DB Shrink Job, Schedule mode , Error message : " + ex.Message;

                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not perform database  Index Maint Or DB Shrink or Statistics ,in Scheduler mode , for Job name - "
                                    + jobName.ToString() + " ,  Error " + ex.Message + " inner error exception : " + ex.InnerException?.ToString() + "", logFileNameWithPath);

                                // The failure entry uses args[0] as the job id, because jobID is
                                // not filled by this branch.
                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, args[0].ToString(), logFileNameWoPath
                                      , "The SQL Maintainance Background Application could not perform database  Index Maint Or DB Shrink or Statistics ,in Scheduler mode , for Job name -"
                                      + jobName.ToString() + " ,Error Message : " + ex.Message, stTime, System.DateTime.Now,
                                      false
                                      , "", ""
                                      , logFileNameWithPath, "0", "");
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                            }
                            finally
                            {
                                #region Critical Error Notification Checks | Final push of Emailer class
                                try
                                {
                                    // Mails stop once 500 have been counted for this log file, a
                                    // much higher limit than the backup path's 10.
                                    if (EmailSentCounterValidation.EmailSentCounter(logFileNameWoPath, logFileNameWithPath) < 500)
                                    {

                                        if (notifyConfigKey == 0 && NotifyConfigStatus == "FAIL")
                                        {
                                            SendEmailToClient.SendEmail(NotifyConfigEmail, jobName + " Index or DB Shrink Job - " + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg);

                                        }
                                        else if (notifyConfigKey == 1 && NotifyConfigStatus == "SUCCESS")
                                        {
                                            SendEmailToClient.SendEmail(NotifyConfigEmail, jobName + "  Index or DB Shrink Job status was - " + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg);
                                        }
                                        else if (notifyConfigKey == 2)
                                        {
                                            // Key 2 mails whatever status is present, including
                                            // the blank one after a success.
                                            SendEmailToClient.SendEmail(NotifyConfigEmail, jobName + "  Index or DB Shrink Job status was - " + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg);
                                        }
                                    }

                                }
                                catch (Exception)
                                { }
                            }

                            #endregion Critical Error Notification Checks

                            #endregion Index Maint Shrink 
                        }
                        #endregion Index maintenance , DB Shtink , Update Statistics
                        #region Database scripting

                        // JobType 11 runs database scripting through one helper call and records
                        // its timing in the job log.
                        if (jobType == 11)
                        {

                            DateTime DBScripter_stTime = DateTime.Now;
                            // Only the bare name changes here. File writes below still go to
                            // logFileNameWithPath, which holds the daily log name, while job-log
                            // rows record this new name.
                            string AppsideLogFileNameWoPath = "DB_Scripting_Log_" + jobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                            logFileNameWoPath = AppsideLogFileNameWoPath;
                            string backup_session_uniqueId = Guid.NewGuid().ToString();
                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);

                            try
                            {

                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application starting Database Scripting method , job name " + jobName.ToString()
                                    , logFileNameWithPath);
                                // The scripting helper receives the JobID, type and name. Any
                                // exception it throws is handled by the catch below.
                                DB_Scripting.ExecuteSpecificDBScripterJob(args[0].ToString(), jobType, jobName.ToString());
                                DateTime DBScripter_stpTime = DateTime.Now;
                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application completed Database Scripting , job name " + jobName.ToString()
                                  , logFileNameWithPath);
                                // Records success with the scripting start time and the time
                                // captured right after the helper returned.
                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, args[0].ToString(), logFileNameWoPath, "Schedule Mode - Database scripting Executed Successfully",
                                   DBScripter_stTime, DBScripter_stpTime, true
                                    , "", ""
                                   , logFileNameWithPath, "0", "");
                                LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                            }
                            catch (Exception ex)
                            {
                                NotifyConfigStatus = "FAIL";
                                NotifyConfigMsg = "There were error while executing " + jobName + " DB Scripting Job, Schedule mode , Error message : " + ex.Message;

                                // Failure writes two job-log rows. This one uses args[0]; the
                                // second uses jobID, which this branch leaves empty.
                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, args[0].ToString(), logFileNameWoPath
                                  , "Error Occured while performing table scripting, Schedule Mode, : "
                                  + ex.Message + " inner msg : " + ex.InnerException?.ToString()
                                  , DBScripter_stTime, System.DateTime.Now,
                                   false
                                   , "", ""
                                  , logFileNameWithPath, "0", "");


                                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not perform database scripting ,in Scheduler mode , for Job name - "
                                    + jobName.ToString() + " ,  Error " + ex.Message + " inner error exception : " + ex.InnerException?.ToString() + "", logFileNameWithPath);

                                LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                     , "The SQL Maintainance Background Application could not perform database scripting ,in Scheduler mode , for Job name -"
                                     + jobName.ToString() + " ,Error Message : " + ex.Message, stTime, System.DateTime.Now,
                                     false
                                     , "", ""
                                     , logFileNameWithPath, "0", "");


                                LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");

                            }
                            finally
                            {
                                #region Critical Error Notification Checks | Final push of Emailer class
                                try
                                {
                                    // Same 500-mail limit as the maintenance job. On success the
                                    // status is blank, so only key 2 sends.
                                    if (EmailSentCounterValidation.EmailSentCounter(logFileNameWoPath, logFileNameWithPath) < 500)
                                    {

                                        if (notifyConfigKey == 0 && NotifyConfigStatus == "FAIL")
                                        {
                                            SendEmailToClient.SendEmail(NotifyConfigEmail, jobName + "DB Scripting Job - " + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg);

                                        }
                                        else if (notifyConfigKey == 1 && NotifyConfigStatus == "SUCCESS")
                                        {
                                            SendEmailToClient.SendEmail(NotifyConfigEmail, jobName + " DB Scripting Job status was - " + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg);
                                        }
                                        else if (notifyConfigKey == 2)
                                        {
                                            SendEmailToClient.SendEmail(NotifyConfigEmail, jobName + " DB Scripting Job status was - " + NotifyConfigStatus, System.DateTime.Now.ToString() + " - " + NotifyConfigMsg);
                                        }

                                    }

                                }
                                catch (Exception)
                                { }
                            }

                            #endregion Critical Error Notification Checks
                        }

                        #endregion Database scripting
                        // JobType 21 pulls audit data, evaluates audit alerts, and records the log
                        // paths for later use.
                        if (jobType == 21)   // audit data collector job
                        {
                            #region Audit Alerter data pulling initiate 

                            if (jobType == 21)
                            {
                                string alertFrequency = "";
                                string backup_session_uniqueId = Guid.NewGuid().ToString();
                                string extendedEventFileLocation = "";
                                string sqlHostedOSType = "";
                                using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
                                {
                                    // Same shape as the alert lookup, but from the audit
                                    // credential table and without an authentication-type column.
                                    // Positions 0 to 10 are read.
                                    string CE_query = "select top 1 j.JobID,j.JobName ,A.[ServerAddress],A.[UserID],A.[Pwd],A.[DBName],S.[Frequency],A.[SendEmailOn],A.[EmailProfileID],A.Extended_Event_File_Drive_Location,A.[SQL_Hosted_OSType] "
                                                   + " from JobMaster j  with(nolock) inner join [AuditMe_Cred] A  with(nolock)  on J.JobID = A.JobID "
                                                   + " inner join [ScheduleDetailMaster] S  with(nolock) on S.JobID = J.JobID "
                                                   + " Where J.JobType = 21 and j.IsDeleted = 0 and J.JobID = @JobID ";
                                    try
                                    {
                                        if (CE_dbConn.State == ConnectionState.Closed)
                                        { CE_dbConn.Open(); }

                                        SqlCommand CE_dbCommand = new SqlCommand(CE_query, CE_dbConn);
                                        CE_dbCommand.Parameters.AddWithValue("@JobID", (args[0]));
                                        CE_dbCommand.CommandType = CommandType.Text;

                                        SqlDataReader readerBackupCommand = CE_dbCommand.ExecuteReader();

                                        if (readerBackupCommand.Read())
                                        {
                                            jobID = readerBackupCommand[0].ToString();
                                            loginName = readerBackupCommand[3].ToString();
                                            // Decrypted with the shared credential key. A failure
                                            // goes to the catch, which logs it and ends Main.
                                            loginPwd = CryptoEngine.Decrypt(readerBackupCommand[4].ToString(), SendEmailToClient.CredentialKey);
                                            serverName = readerBackupCommand[2].ToString();
                                            dbName = readerBackupCommand[5].ToString();
                                            jobName = readerBackupCommand[1].ToString();
                                            alertFrequency = readerBackupCommand[6].ToString();
                                            extendedEventFileLocation = readerBackupCommand[9].ToString();
                                            sqlHostedOSType = readerBackupCommand[10].ToString(); // [SQL_Hosted_OSType]

                                            readerBackupCommand.Close();
                                            readerBackupCommand.Dispose();
                                            // Per-run log name with the audit prefix, using the
                                            // same unpadded day-month pattern.
                                            string AppsideLogFileNameWoPath = "Audit_DataCollector_Log_" + jobName.ToString() + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                                            logFileNameWoPath = AppsideLogFileNameWoPath;
                                            logFileNameWithPath = LogFilePath + AppsideLogFileNameWoPath;
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated Background Application on Schedule mode ..", logFileNameWithPath);
                                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);

                                        }
                                        else
                                        {
                                            // With no job row, the error text replaces serverName
                                            // and goes to the daily log. The pull below still
                                            // runs, with empty values.
                                            string queryresulterror = "\r \n" + System.DateTime.Now.ToString() + " : Task Scheduler initiated Background Application on Schedule mode -Audit Data collector Job Details could not be found ";
                                            serverName = queryresulterror;
                                            LogWriter.LogWrite("CE Connection could not open and  " + serverName, logFileNameWithPath);
                                        }
                                        // Marks the job Idle right after the lookup, before any
                                        // audit data is pulled.
                                        LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                                    }
                                    catch (Exception CE_dbQueryError)
                                    {
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not connect to SQL CE for -Audit Data collector, Severe Error : {0} " + CE_dbQueryError.Message, logFileNameWithPath);
                                        if (CE_dbConn.State == ConnectionState.Open)
                                        {
                                            CE_dbConn.Close();
                                            CE_dbConn.Dispose();
                                        }
                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                                , "Task Scheduler  - tried to pull Audit Data , - Error occured to execute job" + jobName.ToString() + " ,Error Message : " + CE_dbQueryError.Message
                                                , stTime, System.DateTime.Now,
                                                false
                                                , "", "",
                                                logFileNameWithPath, "0", "");
                                        LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                        // A lookup failure ends Main, so the log cleanup at the
                                        // end is skipped.
                                        return;
                                    }
                                    finally
                                    {

                                        if (CE_dbConn.State == ConnectionState.Open)
                                        {
                                            CE_dbConn.Close();
                                            CE_dbConn.Dispose();
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Task Scheduler initiated :  SQL CE connection is closed after fetching the job information ", logFileNameWithPath);
                                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);
                                        }

                                    }
                                }

                                // This branch never updates the step text, so any outer failure is
                                // reported as a PullAuditData failure.
                                string failedStepMessage = "failed at executing while AlertMethods.PullAuditData , ";
                                try
                                {
                                    string Date_n_Time_NowForProceeding = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff",
                                                                    System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application is starting Audit data collection  , job name defined as : "
                                                        + jobName + " , " + jobID + " @ frequency : " + alertFrequency + " Minute.", logFileNameWithPath);

                                    try
                                    {
                                        // Audit data is pulled first and alerts are evaluated
                                        // afterwards, so the evaluation sees the rows just
                                        // collected.
                                        AlertMethods.PullAuditData(jobID, Date_n_Time_NowForProceeding, alertFrequency
                                                                                        , serverName.ToString(), loginName.ToString(), loginPwd.ToString(), dbName.ToString(), logFileNameWithPath
                                                                                        , extendedEventFileLocation, sqlHostedOSType);

                                        cdc_Methods.EvaluateAuditAlerts();

                                        // Checked after both calls. When the global says "YES",
                                        // Main returns without updating the status or running the
                                        // log cleanup.
                                        if (AlertMethods.Globals.SQL_Server_Not_Reachable.ToString() == "YES")
                                        {
                                            LogWriter.LogWrite("\r \nSQL Server was not reachable, job name Job - " + jobName.ToString(), logFileNameWithPath);
                                            return;
                                        }
                                    }
                                    catch (Exception PullDataOfServerEx)
                                    {
                                        LogWriter.LogWrite("\r \nAudit - data collection for the alert defined for SQL server , job name Job - " + jobName.ToString()
                                            + " , Failed to Execute, Error " + PullDataOfServerEx.Message + "", logFileNameWithPath);
                                    }
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed Audit data collector for the alert, for the job name : " + jobName, logFileNameWithPath);

                                    // Set after collection in this branch. They remain for any
                                    // later code in this process that reads them.
                                    AlertMethods.Globals.logFileName = logFileNameWoPath.ToString();
                                    AlertMethods.Globals.file_path = logFileNameWithPath.ToString();

                                    AlertMethods.Globals.JobName = jobName.ToString();

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application has executed PullAuditData method , for the job name : " + jobName, logFileNameWithPath);

                                }
                                catch (Exception PullDataOfServererr)
                                {

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not fetch Audit data or Threshold detection method "
                                                                                + failedStepMessage
                                                                                + " from SQL server ,job name : " + jobName.ToString() + ", Severe Error : {0} " + PullDataOfServererr.Message, logFileNameWithPath);

                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                                , "Task Scheduler  - tried to pull Audit Data , - Error occured to execute job" + jobName.ToString() + " ,Error Message : " + PullDataOfServererr.Message
                                                , stTime, System.DateTime.Now,
                                                false
                                                , "", "",
                                                logFileNameWithPath, "0", "");
                                    LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                }

                            }
                            #endregion Audit Alerter data pulling initiate
                        }

                        // JobType 22 pulls CDC data incrementally for one audited server. It then
                        // runs the audit post-processing chain.
                        if (jobType == 22)   // CDC incremental collector
                        {
                            if (jobType == 22)
                            {
                                // One GUID per run, used only by the failure entries.
                                string backup_session_uniqueId = Guid.NewGuid().ToString();
                                using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
                                {
                                    // DBName is selected but not read. Positions 0 to 4 supply the
                                    // job name, server and login.
                                    string CE_query = "select top 1 j.JobID, j.JobName, A.[ServerAddress], A.[UserID], A.[Pwd], A.[DBName] "
                                                   + " from JobMaster j with(nolock) inner join [AuditMe_Cred] A with(nolock) on J.JobID = A.JobID "
                                                   + " where J.JobType = 22 and j.IsDeleted = 0 and J.JobID = @JobID ";
                                    try
                                    {
                                        if (CE_dbConn.State == ConnectionState.Closed)
                                        { CE_dbConn.Open(); }

                                        SqlCommand CE_dbCommand = new SqlCommand(CE_query, CE_dbConn);
                                        CE_dbCommand.Parameters.AddWithValue("@JobID", (args[0]));
                                        CE_dbCommand.CommandType = CommandType.Text;

                                        SqlDataReader readerCdcCommand = CE_dbCommand.ExecuteReader();

                                        if (readerCdcCommand.Read())
                                        {
                                            jobID = readerCdcCommand[0].ToString();
                                            jobName = readerCdcCommand[1].ToString();
                                            serverName = readerCdcCommand[2].ToString();
                                            loginName = readerCdcCommand[3].ToString();
                                            // Decrypted with the same key as the other branches. A
                                            // failure is logged, written to the job log and ends
                                            // Main.
                                            loginPwd = CryptoEngine.Decrypt(readerCdcCommand[4].ToString(), SendEmailToClient.CredentialKey);
                                            readerCdcCommand.Close();
                                            readerCdcCommand.Dispose();

                                            // Per-run log name with the CDC prefix, using the same
                                            // unpadded day-month pattern.
                                            string AppsideLogFileNameWoPath = "CDC_DataCollector_Log_" + jobName + "-" + DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss") + ".txt";
                                            logFileNameWoPath = AppsideLogFileNameWoPath;
                                            logFileNameWithPath = LogFilePath + AppsideLogFileNameWoPath;
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC collector started for job " + jobName, logFileNameWithPath);
                                            LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWithPath);
                                        }
                                        else
                                        {
                                            // A missing job row is logged, but the pull below
                                            // still runs with empty server and login values.
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC job details not found for JobID " + args[0], logFileNameWithPath);
                                        }
                                        // Set to Idle right after the lookup. Only a later failure
                                        // changes it.
                                        LogWriter.UpdateJobStatus(args[0].ToString(), "Idle", "1");
                                    }
                                    catch (Exception CE_dbQueryError)
                                    {
                                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC: could not read job creds, Error: " + CE_dbQueryError.Message, logFileNameWithPath);
                                        if (CE_dbConn.State == ConnectionState.Open) { CE_dbConn.Close(); CE_dbConn.Dispose(); }
                                        LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                                , "CDC collector - error reading job " + jobName + " : " + CE_dbQueryError.Message
                                                , stTime, System.DateTime.Now, false
                                                , "", "", logFileNameWithPath, "0", "");
                                        LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                        // A read failure ends Main, so the log cleanup at the end
                                        // is skipped.
                                        return;
                                    }
                                    finally
                                    {
                                        if (CE_dbConn.State == ConnectionState.Open)
                                        {
                                            CE_dbConn.Close(); CE_dbConn.Dispose();
                                            LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC: CE connection closed after reading job info", logFileNameWithPath);
                                        }
                                    }
                                }

                                try
                                {
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC: starting incremental pull for job " + jobName + " (" + jobID + ")", logFileNameWithPath);

                                    // Pulls changed rows for this job's server using the decrypted
                                    // login. The post-processing calls below then work on those
                                    // rows.
                                    cdc_Methods.PullCDCData(
                                        jobID,
                                        serverName,
                                        loginName,
                                        loginPwd,
                                        logFileNameWithPath
                                    );

                                    // Post-processing runs in a fixed order: enrich actors, apply
                                    // purge rules, seal the chain, evaluate alerts, refresh the
                                    // filter cache, then archive. The first exception skips the
                                    // remaining steps.
                                    cdc_Methods.EnrichServerAuditActor();
                                    cdc_Methods.ApplyPurgeRules();
                                    cdc_Methods.SealAuditChain();
                                    cdc_Methods.EvaluateAuditAlerts();
                                    cdc_Methods.RefreshFilterCache();
                                    cdc_Methods.RunArchiveRetention();

                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC: incremental pull finished for job " + jobName, logFileNameWithPath);
                                }
                                catch (Exception CDCErr)
                                {
                                    // A pull or post-processing error is logged, written to the
                                    // job log with flag "0", and sets the error status.
                                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " CDC: severe error during pull for job " + jobName + " : " + CDCErr.Message, logFileNameWithPath);
                                    LogWriter.InsertLog_In_CE_JobLog(backup_session_uniqueId, jobID, logFileNameWoPath
                                            , "CDC collector - error during pull " + jobName + " : " + CDCErr.Message
                                            , stTime, System.DateTime.Now, false
                                            , "", "", logFileNameWithPath, "0", "");
                                    LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                                }
                            }
                        }
                        // JobType 51 has no branch-level mail step. Status and message changes
                        // made by SyncToSatellite are returned through the ref arguments and not
                        // used afterwards.
                        if (jobType == 51)
                        {
                            SyncToSatellite(args, CE_connString, logFileNameWithPath, ref jobName, ref NotifyConfigEmail, ref NotifyConfigStatus, ref NotifyConfigMsg);
                        }
                    }
                    catch (Exception jobRunEx)
                    {
                        // Catches anything that escapes the branches above, including errors from
                        // the branch-level failure handlers. It is written to the current log path
                        // only.
                        LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not database for job -Alert Data collector, Severe Error : {0} " + jobRunEx.Message, logFileNameWithPath);
                    }

                } // if (args == null)

                // Old backup files are deleted only after backup jobs, as the cleanup's own
                // comment notes.
                if (jobType == 1)
                { //delete backup files which are older than N days
                    SQLMaint_Common_Jobs.DeleteBackupFileAfterNdays();
                }
                // Log cleanup runs after every JobID run that was not ended early. It uses a fixed
                // directory rather than LogFilePath.
                SQLMaint_Common_Jobs.DeleteAppLogFileAfterNdays("ALL_FILES", "C:\\SQLMaintenancePlanner\\Log", "");

            }

            #endregion determine Execution mode and main job class
            return;
        }
        /// <summary>JobType 51: runs the satellite sync job's stored statement on the repository connection.</summary>
        private static void SyncToSatellite(string[] args, string CE_connString, string logFileNameWithPath, ref string jobName, ref string NotifyConfigEmail, ref string NotifyConfigStatus, ref string NotifyConfigMsg)
        {
            //SyncToSatellite sqlp_BackupMaster to SQLMaintJob on secondary.

            string SecondaryDBconnString = "";
            // Reads the job's recipient and its stored statement text. It then runs that text on
            // the same repository connection with a 9000-second timeout. Results reach the caller
            // only through the ref parameters.
            using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
            {
                // Positions 0, 2 and 3 are read: the job name, the recipient, and ShowPreparedSQL,
                // which holds the statement to run.
                string CE_query = "SELECT top 1  [JobName],[JobDescription] ,j.[JobExecutionStatusEmailRecepient] "
                                               + "  , ShowPreparedSQL FROM [JobMaster] j with(nolock) "
                                               + " inner join [BackupJobConfiguration] b with(nolock)   on j.jobid = b.JobID "
                                               + " where JobType = 51 and  J.JobID = @JobID";
                try
                {
                    if (CE_dbConn.State == ConnectionState.Closed)
                    { CE_dbConn.Open(); }

                    SqlCommand CE_dbCommand = new SqlCommand(CE_query, CE_dbConn);
                    CE_dbCommand.Parameters.AddWithValue("@JobID", (args[0]));
                    CE_dbCommand.CommandType = CommandType.Text;

                    SqlDataReader readerBackupCommand = CE_dbCommand.ExecuteReader();

                    if (readerBackupCommand.Read())
                    {
                        jobName = readerBackupCommand[0].ToString();
                        NotifyConfigEmail = readerBackupCommand[2].ToString();
                        SecondaryDBconnString = readerBackupCommand[3].ToString();
                    }

                    // The statement text comes from the job row and runs as is on the repository
                    // connection, not on a separate server connection.
                    using (SqlCommand SecondaryDBconnCMD = new SqlCommand(SecondaryDBconnString, CE_dbConn))
                    {
                        SecondaryDBconnCMD.CommandTimeout = 9000;
                        SecondaryDBconnCMD.ExecuteNonQuery();
                    }
                    readerBackupCommand.Close();

                    
                }
                catch (Exception CE_dbQueryError)
                {
                    // On failure, FAIL and an error message are passed back through the ref
                    // parameters, and the job status is set to error.
                    NotifyConfigStatus = "FAIL";
                    NotifyConfigMsg = "There were error while reading " + jobName + " sync to satellite Job, Schedule mode , Error message : " + CE_dbQueryError.Message;


                    LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " The SQL Maintainance Background Application could not find sync to satellite command from CE DB, Severe Error : {0} " + CE_dbQueryError.Message, logFileNameWithPath);
                    if (CE_dbConn.State == ConnectionState.Open)
                    {
                        CE_dbConn.Close();
                        CE_dbConn.Dispose();
                    }

                    LogWriter.UpdateJobStatus(args[0].ToString(), "Error, Check Log.", "1");
                }
                finally
                {
                    // Closes the connection if the catch has not already closed it.
                    if (CE_dbConn.State == ConnectionState.Open)
                    {
                        CE_dbConn.Close();
                        CE_dbConn.Dispose();
                    }
                    
                }

            }

        }
        /// <summary>
        /// Connects the BI subscription runner to this program's mail sender and viewer link, then
        /// runs one subscription. Failures are logged and printed, never rethrown.
        /// </summary>
        private static void RunBiSubscription(int subscriptionId)
        {
            try
            {
                // The runner sends through this delegate. Attachments are passed through a global,
                // because SendEmailToClient.SendEmail takes only recipient, subject and body.
                DatabaseManager.Bi.sqlp_bi_SubscriptionRunner.Send = delegate (string to, string subject, string html, string attachmentPath)
                {
                    // A null or empty attachment path is stored as empty text, which means no
                    // attachment for this mail.
                    AlertMethods.Globals.Email_File_NameToAttached = string.IsNullOrEmpty(attachmentPath) ? "" : attachmentPath;
                    try
                    {
                        SendEmailToClient.SendEmail(to, subject, html);
                    }
                    finally
                    {
                        // The global is cleared in finally, so a later mail in the same process
                        // cannot pick up this attachment, even when sending throws.
                        AlertMethods.Globals.Email_File_NameToAttached = "";
                    }
                };
                // base URL of the SQL Planner dashboard, used for the interactive report link
                DatabaseManager.Bi.sqlp_bi_SubscriptionRunner.ViewerBaseUrl = System.Configuration.ConfigurationManager.AppSettings["SqlPlannerViewerUrl"];
                // Run returns a result text that is printed to the console along with the
                // subscription id.
                string run = DatabaseManager.Bi.sqlp_bi_SubscriptionRunner.Run(subscriptionId);
                Console.WriteLine("BI subscription " + subscriptionId + ": " + run);
            }
            catch (Exception ex)
            {
                // Errors are logged through the BI log helper and printed, so the caller's isError
                // step always runs.
                DatabaseManager.Bi.sqlp_bi_Log.Error("RunBiSubscription " + subscriptionId, ex);
                Console.WriteLine("BI subscription " + subscriptionId + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the unhandled exception to a daily global-error file. Every failure inside the
        /// handler is swallowed, so the handler cannot throw again while the process is ending.
        /// </summary>
        private static void UnhandledExceptionTrapper(object sender, System.UnhandledExceptionEventArgs e)
        {
            try
            {
                String logFileNameWoPath = "Schedule_Log_GlobalErr" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt";
                String LogFilePath = ConfigurationManager.AppSettings["LogFilePath"];

                LogWriter.LogWrite("-----------------------------------------------------------------------------------------------------------", logFileNameWoPath);
                // For an exception object, ToString includes the type, message and stack trace.
                LogWriter.LogWrite("\r \n" + System.DateTime.Now.ToString() + " Application global level error has occured : " + e.ExceptionObject.ToString(), logFileNameWoPath);
            }
            catch (Exception)
            { }
        }        
        /// <summary>
        /// Reads encrypted license entries from ApplicationConfiguration and compares the monitored
        /// instance count with the licensed count. It stores a notice, or clears it, under
        /// LICENCE_EXCEEDED_INFO. Every step swallows its own errors, leaving defaults in place.
        /// </summary>
        private static void get_prof_lic_number_usage()
        {            
            int lic_cnt_val = 0;
            String lic_trial_tag = "";
            string lic_info_str = "";
            string CE_connString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection CE_dbConn = new SqlConnection(CE_connString))
            {
                // When the parameter row is missing, the query returns one column named LIC_GUID.
                // Reading position 1 then throws, the catch takes it, and the value keeps its
                // default.
                string CE_query = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2') "
                           + " begin 	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end "
                           + " else begin SELECT top 1 Keys,val FROM ApplicationConfiguration with(nolock) where ParameterDetails = 'VdStqhb4E/dcfqwey6fxWFWQy1iKdAk2' end ";

                string TRIAL_tag_Chk = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe') "
                           + " begin 	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end "
                           + " else begin SELECT top 1 Keys,val FROM ApplicationConfiguration with(nolock) where ParameterDetails = 'OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe' end ";

                string SQLP_LicGuid = "if not exists (select 1 from [ApplicationConfiguration] with(nolock) where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' ) "
                           + " begin 	Select 'LICENCE_SETTING_CORRUPTED' as LIC_GUID end "
                           + " else begin SELECT top 1 Keys,val FROM ApplicationConfiguration with(nolock) where ParameterDetails = 'KyOccajYwbovqmoHpn8OnTAkxMp/eJoB' end ";

                string SQLP_LicClass = "Select [val],[Keys] from ApplicationConfiguration where [Keys] = 'DQoarcRGrXpV1UpQq8yft2hC6S42zKMAahwwf9myR0lLNXgiMPPjOw=='";

                SqlCommand cmdCE = new SqlCommand(TRIAL_tag_Chk, CE_dbConn);
                
                try
                {
                    if (CE_dbConn.State == ConnectionState.Closed)                    
                    { CE_dbConn.Open(); }
                    cmdCE.CommandType = CommandType.Text;

                    using (SqlDataReader readerC = cmdCE.ExecuteReader())
                    {
                        if (readerC.Read())
                        {
                            // The trial tag is read from position 0 after decryption. Only the
                            // exact text "TRIAL" skips the rest.
                            String k = CryptoEngine.Decrypt(readerC[1].ToString(), "<install-date-key>");
                            lic_trial_tag = CryptoEngine.Decrypt(readerC[0].ToString(), "<install-date-key>");
                        }
                    }
                }
                catch (Exception TRIAL_tag_Chk_ex)
                {
                    String msgresulterror = "failed - " + TRIAL_tag_Chk_ex.Message.ToString();
                }
                // Licensed-count checks run only for installations not tagged as trial.
                if (lic_trial_tag != "TRIAL")
                {
                    cmdCE = new SqlCommand(SQLP_LicGuid, CE_dbConn);

                    try
                    {
                        if (CE_dbConn.State == ConnectionState.Closed)                        
                        { CE_dbConn.Open(); }
                        cmdCE.CommandType = CommandType.Text;

                        using (SqlDataReader readerC = cmdCE.ExecuteReader())
                        {
                            if (readerC.Read())
                            {
                                String k = CryptoEngine.Decrypt(readerC[0].ToString(), "<licence-id-key>");
                                String k1 = CryptoEngine.Decrypt(readerC[1].ToString(), "<licence-id-key>");
                            }
                        }
                    }
                    catch (Exception SQLP_LicGuidex)
                    {
                        String msgresulterror = "failed - " + SQLP_LicGuidex.Message.ToString();
                    }

                    cmdCE = new SqlCommand(CE_query, CE_dbConn);
                    try
                    {
                        if (CE_dbConn.State == ConnectionState.Closed)                       
                        { CE_dbConn.Open(); }
                        cmdCE.CommandType = CommandType.Text;

                        using (SqlDataReader readerC = cmdCE.ExecuteReader())
                        {
                            if (readerC.Read())
                            {
                                // The decrypted value must parse as an integer. If parsing fails,
                                // lic_cnt_val stays 0 and any monitored instance counts as over
                                // the limit.
                                lic_cnt_val = Convert.ToInt32(CryptoEngine.Decrypt(readerC[1].ToString(), "<licence-qty-key>"));
                                String k = CryptoEngine.Decrypt(readerC[0].ToString(), "<licence-qty-key>");
                            }
                        }
                    }
                    catch (Exception licenceCountEx)
                    {
                        String msgresulterror = "failed - " + licenceCountEx.Message.ToString();
                    }
                    cmdCE = new SqlCommand(SQLP_LicClass, CE_dbConn);

                    try
                    {
                        if (CE_dbConn.State == ConnectionState.Closed)                        
                        { CE_dbConn.Open(); }
                        cmdCE.CommandType = CommandType.Text;

                        using (SqlDataReader readerC = cmdCE.ExecuteReader())
                        {
                            if (readerC.Read())
                            {
                                // Stores the license class in a global. The instance-count lookup
                                // below uses it, and the notice text reads it.
                                AlertMethods.Globals.LIC_Type_Subscription_Server = CryptoEngine.Decrypt(readerC[0].ToString(), "<licence-id-key>");
                            }
                        }
                    }
                    catch (Exception licenceClassEx)
                    {
                        String msgresulterror = "failed - " + licenceClassEx.Message.ToString();
                    }

                    try
                    {
                        if (lic_trial_tag != "TRIAL")
                        {
                            String LICENCE_value_info = ".";
                            try
                            {
                                // get_scalar_value_for_application returns the monitored count for
                                // "NO_OF_INSTANCE_MNTR" under the current license class. Any error
                                // here leaves lic_info_str empty.
                                int serverInstCount = Convert.ToInt32(AlertMethods.get_scalar_value_for_application("NA",
                                                "NO_OF_INSTANCE_MNTR", AlertMethods.Globals.LIC_Type_Subscription_Server.ToString()));

                                // A strict comparison: 5 monitored against 5 licensed stores an
                                // empty notice, while 7 against 5 builds the warning text.
                                if (serverInstCount > lic_cnt_val)
                                {
                                    String serverSrvrInstr = "server";
                                    // "SUBSCRIPTION" licenses count instances, so the text says
                                    // "instance" rather than "server".
                                    if (AlertMethods.Globals.LIC_Type_Subscription_Server.ToString() == "SUBSCRIPTION")
                                    { serverSrvrInstr = "instance"; }
                                    LICENCE_value_info = ", You are requested to buy valid amount of SQL Planner license as per your usage.";
                                    lic_info_str = "There are " + serverInstCount.ToString() + " " + serverSrvrInstr.ToString() + " being monitored out of " + lic_cnt_val.ToString()
                                        + " server licence bought" + LICENCE_value_info.ToString() + System.Environment.NewLine +
                                        "Please confirm same in About section for list of SQL server being monitored. We kindly request you to purchase more license as per current usage." +
                                        System.Environment.NewLine + "Same will be intimated via email to Your Admin and SQL Planner team.";
                                }
                                else
                                {
                                    lic_info_str = "";
                                }
                            }
                            catch { }

                            // The update runs even when the text is empty, so a count within the
                            // limit clears any earlier notice.
                            using (SqlConnection CE_dbConnsave = new SqlConnection(CE_connString))
                            {
                                // Also stamps the keys column with the current server time, as a
                                // record of when the notice was last written.
                                SqlCommand CE_connCommandsave = new SqlCommand("update [ApplicationConfiguration] set [keys]=getdate(),[val] = @val "
                                                        + "  where ParameterDetails = 'LICENCE_EXCEEDED_INFO'"
                                                        , CE_dbConnsave);
                                CE_connCommandsave.Parameters.AddWithValue("@val", lic_info_str.ToString());

                                try
                                {
                                    if (CE_dbConnsave.State == ConnectionState.Closed)                                    
                                    { CE_dbConnsave.Open(); }
                                    CE_connCommandsave.CommandType = CommandType.Text;

                                    CE_connCommandsave.ExecuteNonQuery();
                                }
                                catch (Exception)
                                { }

                                if (CE_dbConnsave.State == ConnectionState.Open)
                                {
                                    CE_dbConnsave.Close();
                                    CE_dbConnsave.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception lictcv)
                    {
                        String msgresulterror = "failed - " + lictcv.Message.ToString();
                    }
                }

                if (CE_dbConn.State == ConnectionState.Open)
                {
                    CE_dbConn.Close();
                    CE_dbConn.Dispose();
                }
                
            }
            return;

        }

        /// <summary>
        /// Fills a typed dataset from a stored procedure and renders a local RDLC report to Excel.
        /// The bytes are written to a fixed file. The return value is always an empty string.
        /// </summary>
        private static string Subscription_based_Excel_report_output(string fileName)
        {
            using (SqlConnection CE_dbConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (CE_dbConn.State == ConnectionState.Closed) { CE_dbConn.Open(); }

                SqlCommand cmd = new SqlCommand("usp_subscription_dba_report", CE_dbConn);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSetAlertReport ds = new DataSetAlertReport();
                // The table name given to Fill must be "JobMaster", because the report data source
                // below reads ds.Tables["JobMaster"].
                da.Fill(ds, "JobMaster");

                // The data-source name must match the dataset name inside the report definition,
                // or local rendering fails.
                ReportDataSource rptDataSource = new ReportDataSource("DataSetAlertReport", ds.Tables["JobMaster"]);

                String outputType = string.Empty;

                ReportViewer viewer = new ReportViewer();
                viewer.LocalReport.Refresh();
                // Local mode renders from the .rdlc file in this process, without a report server.
                viewer.ProcessingMode = ProcessingMode.Local;

                viewer.LocalReport.ReportPath = "E:/MyDotNetProjects/SQLTaskRunConsoleApp/SQLTaskRunConsoleApp/Reports/DBA_Backup_Report.rdlc";

                viewer.LocalReport.DataSources.Add(rptDataSource);

                // Returns the rendered workbook as a byte array in memory before anything is
                // written to disk.
                byte[] bytes = viewer.LocalReport.Render("Excel");

                // FileMode.Create overwrites an existing file of the same name.
                using (Stream fs = new FileStream("D:\\test\\DBA_Rpt.xls",
                    System.IO.FileMode.Create))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Close();
                }

            }

            return "";

        }

        /// <summary>
        /// Returns the first application entry whose name matches, ignoring case, so later
        /// duplicates are never seen. A null Applications list returns null.
        /// </summary>
        private static MySQLBackupWebApp.ApplicationLicense FindApp(MySQLBackupWebApp.LicenseConfig config, string appName)
        {
            if (config.Applications == null)
                return null;

            foreach (var app in config.Applications)
            {
                if (string.Equals(app.AppName, appName, StringComparison.OrdinalIgnoreCase))
                    return app;
            }

            return null;
        }
        // License count check
        private static int GetDbServerCurrentUsageCount()
        {
            // Counts the distinct DB servers being monitored
            var sql = @"
                SELECT HostName 
                FROM sqlp_wta_Monitored_Servers WITH (NOLOCK)
                WHERE IsActive = 1
                UNION
                SELECT ServerAddress AS HostName
                FROM AlertMe WITH (NOLOCK)";
            // Counts rows from a UNION of active monitored hosts and every AlertMe server address.
            // UNION removes duplicates, so hosts A and B plus alert servers B and C give 3.
            // Differently written names for one host count separately.
            int monitoredServerCount = 0;
            using (System.Data.SqlClient.SqlConnection CE_dbConn =
                new System.Data.SqlClient.SqlConnection(
                    ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {                
                using (SqlCommand cmd = new SqlCommand(sql, CE_dbConn))
                {
                    // The connection is opened inside the using blocks, so it is disposed even if
                    // the reader throws.
                    CE_dbConn.Open();
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            monitoredServerCount++;
                        }
                    }
                    CE_dbConn.Close();
                }
            }

            return monitoredServerCount;
        }

        /// <summary>
        /// Overwrites the single LIC_INFO_FRM_CONSOLE_APP value with the given text, using a new
        /// connection per call. When that row does not exist, nothing is updated and no error is
        /// raised. Database errors propagate to the caller.
        /// </summary>
        public static void UpdateLicenseInfo(string licenseValue)
        {
            string CE_connString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            string updateCommand = @"UPDATE ApplicationConfiguration SET [val] = @val WHERE keys = 'LIC_INFO_FRM_CONSOLE_APP'";            
            using (SqlConnection connSQLconn = new SqlConnection(CE_connString))
            {
                using (SqlCommand sqlCMD = new SqlCommand(updateCommand, connSQLconn))
                {
                    // A null message is stored as SQL NULL rather than as empty text.
                    sqlCMD.Parameters.AddWithValue("@val", licenseValue ?? (object)DBNull.Value);                    
                    connSQLconn.Open();
                    sqlCMD.ExecuteNonQuery();
                }
            }
        }
    } // class Closes
} // namespace
