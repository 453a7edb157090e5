using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Runs an index maintenance / shrink database / update statistics job (JobType 3). The web
    /// app prepares the T-SQL from the job's choices (shrink level, rebuild with fill factor and
    /// ONLINE, reorganise, statistics) and keeps it in Index_Shrink_Stats.SQLCommand; this runs it
    /// on the job's server and records the outcome in JobLog.
    /// </summary>
    public static class IndexMain_DBShrink
    {
        /// <summary>Key of the stored credentials (the one the web app encrypts them with).</summary>
        private static string CredentialKey { get { return SendEmailToClient.CredentialKey; } }

        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>
        /// Runs the job's prepared command; returns "Executed" plus the server's messages (PRINT /
        /// informational) for the log. Throws when the job is not found or the command fails, so
        /// the caller marks the run failed.
        /// </summary>
        public static string ExecuteSpecificIndexShrinkJob(string jobId, int jobType, string jobName)
        {
            Guid id;
            if (!Guid.TryParse(jobId, out id)) throw new ArgumentException("The job id " + jobId + " is not valid.");
            string server, user, pwd, db, command;
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT TOP 1 I.ServerAddress, I.UserID, I.PWD, I.DBName, I.SQLCommand FROM Index_Shrink_Stats I WITH (NOLOCK) " +
                "INNER JOIN JobMaster J WITH (NOLOCK) ON J.JobID = I.JobID WHERE I.JobID = @JobID AND I.IsDeleted = 0 AND J.IsDeleted = 0 AND J.JobType = @JobType", conn))
            {
                cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = id;
                cmd.Parameters.Add("@JobType", SqlDbType.Int).Value = jobType;
                conn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("No index / shrink job " + jobName + " (" + jobId + ") was found.");
                    server = Convert.ToString(r["ServerAddress"]);
                    user = Convert.ToString(r["UserID"]);
                    pwd = CryptoEngine.Decrypt(Convert.ToString(r["PWD"]), CredentialKey);
                    db = Convert.ToString(r["DBName"]);
                    command = Convert.ToString(r["SQLCommand"]);
                }
            }
            if (string.IsNullOrWhiteSpace(command)) throw new InvalidOperationException("The job " + jobName + " has no prepared command.");

            DateTime start = DateTime.Now;
            StringBuilder messages = new StringBuilder();
            SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = string.IsNullOrEmpty(db) ? "master" : db,
                UserID = user,
                Password = pwd
            };
            using (SqlConnection conn = new SqlConnection(cs.ConnectionString))
            using (SqlCommand cmd = new SqlCommand(command, conn))
            {
                // Rebuilds and shrinks of a large database take hours.
                cmd.CommandTimeout = 0;
                conn.InfoMessage += delegate (object s, SqlInfoMessageEventArgs e) { messages.Append(e.Message).Append(Environment.NewLine); };
                conn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // Result rows the command selects (e.g. "Index successfully Reorganized ...") are messages too.
                    do
                    {
                        while (r.Read())
                            if (r.FieldCount > 0 && !r.IsDBNull(0)) messages.Append(Convert.ToString(r.GetValue(0))).Append(Environment.NewLine);
                    } while (r.NextResult());
                }
            }
            DateTime end = DateTime.Now;
            string summary = "Schedule Mode - Index Maint. / Shrink DB / Update Statistics of " + db + " on " + server + " Executed Successfully";
            if (messages.Length > 0) summary += Environment.NewLine + messages.ToString().TrimEnd();
            LogWriter.InsertLog_In_CE_JobLog(Guid.NewGuid().ToString(), jobId, "", summary, start, end, true, "", "", "", "0", command);
            return "Executed (" + (end - start).ToString(@"hh\:mm\:ss") + "), ";
        }
    }
}
