using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Steps the maintenance jobs share: the restore command of a backup test restore, DBCC CHECKDB
    /// of the restored copy (messages kept in DBCC_Result), and the clean-up of old backup and log
    /// files at the end of a run.
    /// </summary>
    public static class SQLMaint_Common_Jobs
    {
        /// <summary>Key of the stored credentials (the one the web app encrypts them with).</summary>
        private static string CredentialKey { get { return SendEmailToClient.CredentialKey; } }

        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>
        /// The T-SQL that restores a copied backup file on the test server: the database is dropped
        /// first when asked (single-user, rollback immediate), each logical file of the backup is
        /// moved into the restore folder (read with RESTORE FILELISTONLY), and the restore ends WITH
        /// RECOVERY unless RestoreWithRecovery says NORECOVERY. dbName may come bracketed ("[Sales]").
        /// </summary>
        public static string PrepareRestoreDB_Cmd(string dbName, bool dropIfExists, string restoreDirectory, string restoreWithRecovery,
            string backupFileName, string restoredFilePath, string backupFilePath)
        {
            string name = UnBracket(dbName);
            string file = CombineSqlPath(restoredFilePath, backupFileName);
            string dir = restoreDirectory ?? "";
            if (dir.Length > 0 && !dir.EndsWith("\\") && !dir.EndsWith("/")) dir += dir.Contains("/") ? "/" : "\\";
            bool noRecovery = (restoreWithRecovery ?? "").IndexOf("NORECOVERY", StringComparison.OrdinalIgnoreCase) >= 0
                              || string.Equals((restoreWithRecovery ?? "").Trim(), "0", StringComparison.Ordinal)
                              || string.Equals((restoreWithRecovery ?? "").Trim(), "false", StringComparison.OrdinalIgnoreCase);

            StringBuilder sb = new StringBuilder();
            sb.Append("SET NOCOUNT ON; ");
            sb.Append("DECLARE @db sysname = N'").Append(Lit(name)).Append("', @file nvarchar(4000) = N'").Append(Lit(file))
              .Append("', @dir nvarchar(4000) = N'").Append(Lit(dir)).Append("', @sql nvarchar(max), @move nvarchar(max) = N''; ");
            if (dropIfExists)
                sb.Append("IF DB_ID(@db) IS NOT NULL BEGIN SET @sql = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE ' + QUOTENAME(@db) + N';'; EXEC (@sql); END; ");
            sb.Append("DECLARE @files TABLE (LogicalName nvarchar(128), PhysicalName nvarchar(260), [Type] char(1), FileGroupName nvarchar(128), Size numeric(20,0), MaxSize numeric(20,0), FileId bigint, CreateLSN numeric(25,0), DropLSN numeric(25,0), UniqueId uniqueidentifier, ReadOnlyLSN numeric(25,0), ReadWriteLSN numeric(25,0), BackupSizeInBytes bigint, SourceBlockSize int, FileGroupId int, LogGroupGUID uniqueidentifier, DifferentialBaseLSN numeric(25,0), DifferentialBaseGUID uniqueidentifier, IsReadOnly bit, IsPresent bit, TDEThumbprint varbinary(32), SnapshotUrl nvarchar(360)); ");
            sb.Append("INSERT INTO @files EXEC (N'RESTORE FILELISTONLY FROM DISK = N''' + REPLACE(@file, N'''', N'''''') + N''''); ");
            sb.Append("SELECT @move = @move + N', MOVE N''' + REPLACE(LogicalName, N'''', N'''''') + N''' TO N''' + REPLACE(@dir + @db + CASE WHEN [Type] = 'L' THEN N'_log' ELSE N'' END + CASE WHEN FileId > 2 THEN N'_' + CAST(FileId AS nvarchar(10)) ELSE N'' END + CASE WHEN [Type] = 'L' THEN N'.ldf' WHEN FileId = 1 THEN N'.mdf' ELSE N'.ndf' END, N'''', N'''''') + N'''' FROM @files ORDER BY FileId; ");
            sb.Append("SET @sql = N'RESTORE DATABASE ' + QUOTENAME(@db) + N' FROM DISK = N''' + REPLACE(@file, N'''', N'''''') + N''' WITH REPLACE, STATS = 10")
              .Append(noRecovery ? ", NORECOVERY" : ", RECOVERY").Append("' + @move; ");
            sb.Append("EXEC (@sql);");
            return sb.ToString();
        }

        /// <summary>
        /// Runs DBCC CHECKDB (WITH TABLERESULTS) of targetDb on the given server and keeps every
        /// message in DBCC_Result for the job under one LogId: the run's JobLog row (LogFileID), the
        /// row the web app's job log shows them with. Returns "" when the check ran (corruption or
        /// not; see Get_DBCC_Summary), or the error text when it could not run.
        /// </summary>
        public static string DBCC_CheckDB(string serverName, string connectDb, string userId, string password, string targetDb,
            string jobId, string logFileNameWithPath, string sessionId)
        {
            Guid id;
            if (!Guid.TryParse(jobId, out id)) return "The job id " + jobId + " is not valid.";
            SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = string.IsNullOrEmpty(connectDb) ? "master" : connectDb,
                UserID = userId,
                Password = password
            };
            DataTable messages = new DataTable();
            try
            {
                using (SqlConnection conn = new SqlConnection(cs.ConnectionString))
                using (SqlCommand cmd = new SqlCommand("DECLARE @sql nvarchar(max) = N'DBCC CHECKDB (' + QUOTENAME(@db) + N') WITH TABLERESULTS, ALL_ERRORMSGS'; EXEC (@sql);", conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = UnBracket(targetDb);
                    conn.Open();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd)) da.Fill(messages);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite(DateTime.Now.ToString() + " DBCC CHECKDB of " + targetDb + " on " + serverName + " could not run : " + ex.Message, logFileNameWithPath);
                return ex.Message;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(CE_connString))
                {
                    conn.Open();
                    foreach (DataRow r in messages.Rows)
                    {
                        using (SqlCommand cmd = new SqlCommand("INSERT INTO DBCC_Result (LogId, jobid, ERROR, MessageText) VALUES (@LogId, @JobID, @Error, @Msg)", conn))
                        {
                            cmd.Parameters.Add("@LogId", SqlDbType.BigInt).Value = LogWriter.SessionRow(sessionId);
                            cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = id;
                            cmd.Parameters.Add("@Error", SqlDbType.Int).Value = messages.Columns.Contains("Error") && r["Error"] != DBNull.Value ? Convert.ToInt32(r["Error"]) : 0;
                            cmd.Parameters.Add("@Msg", SqlDbType.NVarChar, -1).Value = messages.Columns.Contains("MessageText") ? Convert.ToString(r["MessageText"]) : "";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite(DateTime.Now.ToString() + " DBCC CHECKDB messages could not be stored : " + ex.Message, logFileNameWithPath);
            }
            LogWriter.LogWrite(DateTime.Now.ToString() + " DBCC CHECKDB of " + targetDb + " on " + serverName + " returned " + messages.Rows.Count + " message(s).", logFileNameWithPath);
            return "";
        }

        /// <summary>Every DBCC message of this run, one per line ("" when the check stored none).</summary>
        public static string Get_DBCC_Output(string jobId, string sessionId)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, string> m in ReadMessages(jobId, sessionId))
                sb.Append(Environment.NewLine).Append(m.Value);
            return sb.ToString();
        }

        /// <summary>
        /// The verdict lines of this run's check (messages other than the per-object row counts 2593
        /// and the Service Broker note 8997) and, in corruptCount, the allocation plus consistency
        /// errors CHECKDB reported.
        /// </summary>
        public static string Get_DBCC_Summary(string jobId, string sessionId, out int corruptCount)
        {
            return Summarise(ReadMessages(jobId, sessionId), out corruptCount);
        }

        /// <summary>
        /// The summary rules over (error number, text) pairs: 2593 and 8997 are informational and
        /// left out. "CHECKDB found A allocation errors and B consistency errors" (8989) counts A+B;
        /// any other message of level 16+ class (an error number other than the informational ones
        /// and 8989) counts one when CHECKDB gave no 8989 total.
        /// </summary>
        public static string Summarise(IList<KeyValuePair<int, string>> messages, out int corruptCount)
        {
            corruptCount = 0;
            int others = 0;
            bool sawTotal = false;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<int, string> m in messages)
            {
                if (m.Key == 2593 || m.Key == 8997) continue;
                lines.Add(m.Value);
                Match t = Regex.Match(m.Value ?? "", @"found (\d+) allocation errors and (\d+) consistency errors", RegexOptions.IgnoreCase);
                if (m.Key == 8989 || t.Success)
                {
                    if (t.Success) { corruptCount += int.Parse(t.Groups[1].Value) + int.Parse(t.Groups[2].Value); sawTotal = true; }
                }
                else if (m.Key != 0) others++;
            }
            if (!sawTotal) corruptCount = others;
            return string.Join(" ; ", lines.ToArray());
        }

        private static List<KeyValuePair<int, string>> ReadMessages(string jobId, string sessionId)
        {
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
            Guid id;
            long run = LogWriter.SessionRow(sessionId);
            if (!Guid.TryParse(jobId, out id) || run == 0) return list;
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand("SELECT ERROR, MessageText FROM DBCC_Result WHERE jobid = @JobID AND LogId = @Run", conn))
            {
                cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = id;
                cmd.Parameters.Add("@Run", SqlDbType.BigInt).Value = run;
                conn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new KeyValuePair<int, string>(r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)), r.IsDBNull(1) ? "" : r.GetString(1)));
            }
            return list;
        }

        /// <summary>
        /// Deletes old backup files on each SQL Server whose backup job asks for it
        /// (BackupJobConfiguration.IsEnabledDeleteBackupFile, DeleteAfterNday): the server itself
        /// removes the .bak (.trn for log backups) files older than N days in the job's storage
        /// folder, through master.dbo.xp_delete_file.
        /// </summary>
        public static void DeleteBackupFileAfterNdays()
        {
            DataTable jobs = new DataTable();
            try
            {
                using (SqlConnection conn = new SqlConnection(CE_connString))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT B.ServerAddress, B.UserID, B.PWD, B.StorageLocationPath, B.BackupType, B.DeleteAfterNday " +
                    "FROM BackupJobConfiguration B WITH (NOLOCK) INNER JOIN JobMaster J WITH (NOLOCK) ON J.JobID = B.JobID " +
                    "WHERE B.IsDeleted = 0 AND J.IsDeleted = 0 AND B.IsEnabledDeleteBackupFile = 1 AND B.DeleteAfterNday > 0", conn))
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    da.Fill(jobs);
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite(DateTime.Now.ToString() + " Old backup files were not removed : " + ex.Message, "Schedule_Log_" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt");
                return;
            }
            foreach (DataRow r in jobs.Rows)
            {
                string folder = Convert.ToString(r["StorageLocationPath"]);
                if (string.IsNullOrWhiteSpace(folder)) continue;
                try
                {
                    SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder
                    {
                        DataSource = Convert.ToString(r["ServerAddress"]),
                        InitialCatalog = "master",
                        UserID = Convert.ToString(r["UserID"]),
                        Password = CryptoEngine.Decrypt(Convert.ToString(r["PWD"]), CredentialKey)
                    };
                    using (SqlConnection conn = new SqlConnection(cs.ConnectionString))
                    using (SqlCommand cmd = new SqlCommand("EXECUTE master.dbo.xp_delete_file 0, @Folder, @Ext, @Before, 0", conn))
                    {
                        cmd.Parameters.Add("@Folder", SqlDbType.NVarChar, 1000).Value = folder;
                        cmd.Parameters.Add("@Ext", SqlDbType.NVarChar, 10).Value = BackupExtension(Convert.ToString(r["BackupType"]));
                        cmd.Parameters.Add("@Before", SqlDbType.DateTime).Value = DateTime.Now.AddDays(-Convert.ToInt32(r["DeleteAfterNday"]));
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.LogWrite(DateTime.Now.ToString() + " Old backup files in " + folder + " on " + r["ServerAddress"] + " were not removed : " + ex.Message, "Schedule_Log_" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt");
                }
            }
        }

        /// <summary>Log backups are written as .trn, full and differential backups as .bak.</summary>
        public static string BackupExtension(string backupType)
        {
            return (backupType ?? "").IndexOf("LOG", StringComparison.OrdinalIgnoreCase) >= 0 ? "trn" : "bak";
        }

        /// <summary>
        /// Deletes the program's own log files older than the retention (ApplicationConfiguration
        /// Keys = 'APP_LOG_RETENTION_DAYS', 30 days when unset). fileKind "ALL_FILES" takes every
        /// file of the folder, any other kind only files whose name starts with it; a non-empty
        /// extension ("txt", ".txt") narrows further. A folder that does not exist is left alone.
        /// </summary>
        public static void DeleteAppLogFileAfterNdays(string fileKind, string folder, string extension)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            DateTime cutoff = DateTime.Now.AddDays(-RetentionDays());
            foreach (string path in Directory.GetFiles(folder))
            {
                try
                {
                    if (IsDeletable(Path.GetFileName(path), File.GetLastWriteTime(path), fileKind, extension, cutoff)) File.Delete(path);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>Deletes files with the extension older than the given days in a folder (old script files of a scripting job).</summary>
        public static void DeleteAppLogFileAfterNdaysIn(string folder, string extension, int days)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder) || days <= 0) return;
            DateTime cutoff = DateTime.Now.AddDays(-days);
            foreach (string path in Directory.GetFiles(folder))
            {
                try
                {
                    if (IsDeletable(Path.GetFileName(path), File.GetLastWriteTime(path), "ALL_FILES", extension, cutoff)) File.Delete(path);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>The selection rule of DeleteAppLogFileAfterNdays for one file.</summary>
        public static bool IsDeletable(string fileName, DateTime lastWrite, string fileKind, string extension, DateTime cutoff)
        {
            if (lastWrite >= cutoff) return false;
            if (!string.IsNullOrEmpty(fileKind) && !string.Equals(fileKind, "ALL_FILES", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith(fileKind, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.IsNullOrEmpty(extension))
            {
                string ext = extension.StartsWith(".") ? extension : "." + extension;
                if (!string.Equals(Path.GetExtension(fileName), ext, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        private static int RetentionDays()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(CE_connString))
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 val FROM ApplicationConfiguration WHERE Keys = @k", conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.NVarChar, 250).Value = "APP_LOG_RETENTION_DAYS";
                    conn.Open();
                    int days;
                    object v = cmd.ExecuteScalar();
                    if (v != null && int.TryParse(Convert.ToString(v), out days) && days > 0) return days;
                }
            }
            catch (Exception)
            { }
            return 30;
        }

        /// <summary>"[Sales]" -> "Sales"; a name without brackets is kept.</summary>
        public static string UnBracket(string name)
        {
            string n = (name ?? "").Trim();
            if (n.StartsWith("[") && n.EndsWith("]") && n.Length >= 2) n = n.Substring(1, n.Length - 2).Replace("]]", "]");
            return n;
        }

        /// <summary>Folder + file name with one separator between, in the folder's own style (\ or /).</summary>
        public static string CombineSqlPath(string folder, string file)
        {
            string f = (file ?? "").Trim().Trim('"');
            if (string.IsNullOrEmpty(folder)) return f;
            string sep = folder.Contains("/") && !folder.Contains("\\") ? "/" : "\\";
            return folder.TrimEnd('\\', '/') + sep + f.TrimStart('\\', '/');
        }

        private static string Lit(string s) { return (s ?? "").Replace("'", "''"); }
    }
}
