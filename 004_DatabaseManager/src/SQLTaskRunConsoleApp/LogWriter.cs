using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// The job runner's two logs: the text log files under appSettings LogFilePath, and the
    /// repository's job history the web app shows (JobMaster.JobRunningStatus / LastRunDateTime,
    /// JobLog rows). Logging never throws: a log that cannot be written must not stop a job.
    /// </summary>
    public static class LogWriter
    {
        private static readonly object _fileLock = new object();

        /// <summary>JobLog row of each run (session id -> LogFileID), so later steps of the same run append to it.</summary>
        private static readonly Dictionary<string, long> _sessionRows = new Dictionary<string, long>();

        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>
        /// Appends one line to the log file. A bare file name (no folder) goes under LogFilePath,
        /// so every log lands in the one log folder; the folder is created when missing.
        /// </summary>
        public static void LogWrite(string logMessage, string logFile)
        {
            try
            {
                string path = ResolvePath(logFile);
                if (string.IsNullOrEmpty(path)) return;
                string dir = Path.GetDirectoryName(path);
                lock (_fileLock)
                {
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(path, logMessage + Environment.NewLine);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>The JobLog row (LogFileID) of the run identified by sessionId; 0 before the run has one.</summary>
        public static long SessionRow(string sessionId)
        {
            long id;
            lock (_sessionRows) return _sessionRows.TryGetValue(sessionId ?? "", out id) ? id : 0;
        }

        /// <summary>
        /// A bare file name is placed under appSettings LogFilePath; a relative path (LogFilePath
        /// "Log/") is taken from the program's folder, so the logs do not depend on where the
        /// program was started from.
        /// </summary>
        public static string ResolvePath(string logFile)
        {
            if (string.IsNullOrWhiteSpace(logFile)) return null;
            string path = logFile;
            if (string.IsNullOrEmpty(Path.GetDirectoryName(logFile)))
            {
                string folder = ConfigurationManager.AppSettings["LogFilePath"];
                if (!string.IsNullOrEmpty(folder)) path = Path.Combine(folder, logFile);
            }
            return FromProgramFolder(path);
        }

        /// <summary>A relative path is taken from the program's folder; a rooted one is kept.</summary>
        public static string FromProgramFolder(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path)) return path;
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        /// <summary>Sets JobMaster.JobRunningStatus while the job runs ("Running in background..").</summary>
        public static void UpdateJobStatus(string jobID, string status)
        {
            UpdateJobStatus(jobID, status, "0");
        }

        /// <summary>
        /// Sets JobMaster.JobRunningStatus. Flag "1" marks the end of a run ("Idle" or "Error, Check
        /// Log."), so LastRunDateTime is stamped too. A job id that is not a GUID matches no job.
        /// </summary>
        public static void UpdateJobStatus(string jobID, string status, string flag)
        {
            Guid id;
            if (!Guid.TryParse(jobID, out id)) return;
            string sql = flag == "1"
                ? "UPDATE JobMaster SET JobRunningStatus = @Status, LastRunDateTime = GETDATE() WHERE JobID = @JobID"
                : "UPDATE JobMaster SET JobRunningStatus = @Status WHERE JobID = @JobID";
            try
            {
                using (SqlConnection conn = new SqlConnection(CE_connString))
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.Add("@Status", SqlDbType.NVarChar, 100).Value = status ?? "";
                    cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = id;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogWrite(DateTime.Now.ToString() + " Could not set the running status of job " + jobID + " : " + ex.Message, "Schedule_Log_" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt");
            }
        }

        /// <summary>
        /// Records a job execution in the repository's JobLog (what the web app's execution log
        /// lists) and in the run's log file. Flag "0" is a job result: a JobLog row of its own. Flag
        /// "1" is a step of the run identified by sessionId (copy, restore, DBCC...): it is appended
        /// to that run's row, and one failed step marks the whole run failed.
        /// </summary>
        public static void InsertLog_In_CE_JobLog(string sessionId, string jobID, string logFileNameWoPath, string message,
            DateTime startTime, DateTime endTime, bool success, string backupFileName, string storagePath,
            string logFileNameWithPath, string flag, string sqlCommand)
        {
            string description = BuildDescription(message, startTime, endTime, backupFileName, storagePath, logFileNameWoPath);
            LogWrite(DateTime.Now.ToString() + (success ? " " : " FAILED: ") + description.Trim(), logFileNameWithPath);

            Guid id;
            if (!Guid.TryParse(jobID, out id)) return;
            try
            {
                using (SqlConnection conn = new SqlConnection(CE_connString))
                {
                    conn.Open();
                    long rowId = 0;
                    bool known = false;
                    if (flag == "1" && !string.IsNullOrEmpty(sessionId))
                        lock (_sessionRows) known = _sessionRows.TryGetValue(sessionId, out rowId);
                    if (known)
                    {
                        using (SqlCommand cmd = new SqlCommand(
                            "UPDATE JobLog SET LogDescription = ISNULL(LogDescription, '') + @Desc, " +
                            "JobExecutionSuccessOrFail = CASE WHEN @Success = 0 THEN 0 ELSE JobExecutionSuccessOrFail END WHERE LogFileID = @Id", conn))
                        {
                            cmd.Parameters.Add("@Desc", SqlDbType.NVarChar, -1).Value = description;
                            cmd.Parameters.Add("@Success", SqlDbType.Bit).Value = success;
                            cmd.Parameters.Add("@Id", SqlDbType.BigInt).Value = rowId;
                            cmd.ExecuteNonQuery();
                        }
                        return;
                    }
                    using (SqlCommand cmd = new SqlCommand(
                        "INSERT INTO JobLog (JobID, JobExecutionSuccessOrFail, LogDescription, CreateDatetime) " +
                        "OUTPUT INSERTED.LogFileID VALUES (@JobID, @Success, @Desc, @Created)", conn))
                    {
                        cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = id;
                        cmd.Parameters.Add("@Success", SqlDbType.Bit).Value = success;
                        cmd.Parameters.Add("@Desc", SqlDbType.NVarChar, -1).Value = description;
                        cmd.Parameters.Add("@Created", SqlDbType.DateTime).Value = startTime == DateTime.MinValue ? DateTime.Now : startTime;
                        object newId = cmd.ExecuteScalar();
                        if (!string.IsNullOrEmpty(sessionId) && newId != null && newId != DBNull.Value)
                            lock (_sessionRows) _sessionRows[sessionId] = Convert.ToInt64(newId);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrite(DateTime.Now.ToString() + " Could not record the execution of job " + jobID + " in JobLog : " + ex.Message, logFileNameWithPath);
            }
        }

        /// <summary>
        /// The JobLog text of one entry: the message, the time taken (start to end, hh:mm:ss), then
        /// the backup file, its location and the log file when given.
        /// </summary>
        public static string BuildDescription(string message, DateTime startTime, DateTime endTime, string backupFileName, string storagePath, string logFileNameWoPath)
        {
            string text = message ?? "";
            if (endTime >= startTime && startTime != DateTime.MinValue)
                text += " (elapsed " + (endTime - startTime).ToString(@"hh\:mm\:ss") + ")";
            if (!string.IsNullOrEmpty(backupFileName)) text += " , Backup file : " + backupFileName;
            if (!string.IsNullOrEmpty(storagePath)) text += " , Location : " + storagePath;
            if (!string.IsNullOrEmpty(logFileNameWoPath)) text += " , Log file : " + logFileNameWoPath;
            return text;
        }
    }
}
