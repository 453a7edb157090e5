/*
 * Runs the console app's job methods directly against the repository database named in the test
 * config, which also serves as the monitored SQL Server at 127.0.0.1. Each test seeds repository
 * rows under a fresh job id, calls the job code, then reads the results back through Scalar. The
 * runs covered are DBCC messages filed under a job log row, alert data pulls and their checks, the
 * satellite sync, a mailed dashboard report and blocking capture. Server activity a job should
 * find is made on that same instance: a stopped audit, a backup, agent job history, or two
 * sessions where one blocks the other.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySQLBackupWebApp;
using SQLPlanner.Services;
using Xunit;

namespace SQLTaskRunConsoleApp.Tests
{
    /// <summary>
    /// Jobs run as Main runs them after its licence check, against the repository on the stand-in,
    /// which also stands for the monitored SQL Server (127.0.0.1, its port, sa).
    /// </summary>
    public class JobRunTests
    {
        /// <summary>
        /// Read once from the app config; tests copy it when they need another catalog.
        /// </summary>
        private static readonly SqlConnectionStringBuilder Repo = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);

        /// <summary>
        /// Takes parameters as name, value pairs, so an odd count throws on the last pair. Each
        /// call opens its own connection and returns the first column of the first row, or null
        /// when there is none, as for a plain INSERT.
        /// </summary>
        private static object Scalar(string sql, params object[] nameValues)
        {
            using (var cn = new SqlConnection(Repo.ConnectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                for (int i = 0; i < nameValues.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                cn.Open();
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void DbccMessagesOfARun_AreReadBackUnderItsJobLogRow_AndTheirErrorsCounted()
        {
            Guid job = Guid.NewGuid();
            string session = Guid.NewGuid().ToString();
            // The job comes first so the log row and the DBCC rows have a job to belong to.
            Scalar("INSERT INTO JobMaster (JobID, JobName, JobType, IsDeleted) VALUES (@j, 'h33 restore test', 1, 0)", "@j", job);
            // a message of another run of the job
            Scalar("INSERT INTO DBCC_Result (LogId, jobid, ERROR, MessageText) VALUES (0, @j, 8989, 'CHECKDB found 0 allocation errors and 0 consistency errors in database ''Sales''.')", "@j", job);
            // Writes this run's JobLog row under the session id; its LogFileID is read back next
            // as the run id.
            LogWriter.InsertLog_In_CE_JobLog(session, job.ToString(), "l.txt", "DBCC CHECKDB of [Sales] started", DateTime.Now, DateTime.Now, true, "", "", "h33.txt", "1", "");
            long run = Convert.ToInt64(Scalar("SELECT MAX(LogFileID) FROM JobLog WHERE JobID = @j", "@j", job));

            // The stand-in runs no DBCC as a target (SQLMaint_Common_Jobs.DBCC_CheckDB), so these are the rows that check stores for the run.
            foreach (var m in new[] { Tuple.Create(2593, "There are 12 rows in 1 pages for object \"t\"."), Tuple.Create(8928, "Object ID 5: page (1:153) could not be processed."),
                                      Tuple.Create(8989, "CHECKDB found 1 allocation errors and 2 consistency errors in database 'Sales'.") })
                Scalar("INSERT INTO DBCC_Result (LogId, jobid, ERROR, MessageText) VALUES (@r, @j, @e, @m)", "@r", run, "@j", job, "@e", m.Item1, "@m", m.Item2);

            int corrupt;
            // Looked up by job and session, so only the three rows under this run's log id count,
            // and the other run's zero-error line must stay out of the summary.
            string summary = SQLMaint_Common_Jobs.Get_DBCC_Summary(job.ToString(), session, out corrupt);
            Assert.Equal(3, corrupt);
            Assert.DoesNotContain("0 allocation errors", summary);
            // One output line per stored message of the run.
            Assert.Equal(3, SQLMaint_Common_Jobs.Get_DBCC_Output(job.ToString(), session).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void AlertCollector_PullsWhatIsDue_AndRaisesAStoppedServerAudit_WhenTheJobChecksTheErrorLog()
        {
            Guid job = Guid.NewGuid();
            // the threshold row the web app's alert job writes for "SQL error log" (AlertController.BuildThresholdSpecs)
            Scalar("INSERT INTO AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, PullData_Interval_Hour) VALUES (@j, 'SQLLOGERROR', '10', 'NOT_REQUIRED', 1, 1)", "@j", job);
            // the data pulls it schedules (category, Parameter1, PullData_Interval_Hour), last pulled a day ago as InsertOrUpdateThresholdAsync writes them
            var pulls = new[] { Tuple.Create("BACKUP_HISTORY", "", 5, "DB_Backup_Set_Location_Duration"), Tuple.Create("SERVER_CONFIGURATION", "", 24, "Srvr_Config"),
                Tuple.Create("SRVR_PERF_QRY_DURATIONWISE", "", 2, "Srvr_Perf_QRY_DurationWise"), Tuple.Create("DB_IO_STATS", "", 10, "Srvr_IO_Stats"),
                Tuple.Create("MONITOR_PERF_COUNT_RPT", "YES", 10, "Srvr_Perf_Counter"), Tuple.Create("AGENT_JOB_STATS", "", 20, "Agent_Job_History"), Tuple.Create("DBSTORAGEMONITORING", "[msdb]", 12, "DB_Table_Space") };
            // Every pull was last made a day ago and every interval here is 24 hours or less, so
            // all seven are due on the first run; Item4 names the table each pull writes.
            foreach (var p in pulls)
                Scalar("INSERT INTO AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) " +
                       "VALUES (@j, @c, @p, '', 1, 'CreatedBy', @h, DATEADD(DAY, -1, GETDATE()))", "@j", job, "@c", p.Item1, "@p", p.Item2, "@h", p.Item3);
            // A server audit that is stopped, a backup and a failed agent job run, made on the stand-in as on a server.
            Action<string, Guid, string, DateTime, int> onServer = (sql, agent, name, ran, duration) =>
            {
                using (var cn = new SqlConnection(new SqlConnectionStringBuilder(Repo.ConnectionString) { InitialCatalog = "master" }.ConnectionString))
                using (var cmd = new SqlCommand(sql + "INSERT INTO msdb.dbo.sysjobs (job_id, name, enabled, description) VALUES (@a, @n, 1, 'loads the warehouse');" +
                    "INSERT INTO msdb.dbo.sysjobhistory (job_id, step_id, step_name, sql_severity, message, run_status, run_date, run_time, run_duration, retries_attempted) VALUES (@a, 0, '(Job outcome)', 0, 'The job failed.', 0, @d, @t, @r, 0);", cn))
                {
                    cmd.Parameters.AddWithValue("@a", agent);
                    cmd.Parameters.AddWithValue("@n", name);
                    cmd.Parameters.AddWithValue("@d", int.Parse(ran.ToString("yyyyMMdd")));
                    cmd.Parameters.AddWithValue("@t", int.Parse(ran.ToString("HHmmss")));
                    cmd.Parameters.AddWithValue("@r", duration);
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            };
            Guid agentJob = Guid.NewGuid();
            // Creates the audit only if it is missing, then stops it; the msdb backup gives the
            // backup history pull a row. The duration 105 read as hh mm ss is 1 min 05 s, the 65
            // seconds checked below.
            onServer("IF NOT EXISTS (SELECT 1 FROM sys.server_audits WHERE name = 'SQLPlanner_ServerAudit') " +
                "CREATE SERVER AUDIT [SQLPlanner_ServerAudit] TO FILE (FILEPATH = N'/tmp/'); ALTER SERVER AUDIT [SQLPlanner_ServerAudit] WITH (STATE = OFF);" +
                "BACKUP DATABASE [msdb] TO DISK = N'" + Path.Combine(Path.GetTempPath(), "h46-msdb.bak") + "';", agentJob, "h46 nightly load", DateTime.Now.AddMinutes(-5), 105);
            // Counts a table's rows for this job.
            Func<string, int> rows = table => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table + " WHERE JobID = @j", "@j", job));

            try
            {
                AlertMethods.PullDataOfServer(job.ToString(), "", "5", Repo.DataSource, Repo.UserID, Repo.Password, "master", "h33.txt", "", "Linux", "SQL");
            }
            catch (SqlException) { } // Main logs what the stand-in cannot answer (ring buffers, error log) and goes on
            // Counts are kept per category to compare with after the second run.
            var pulled = pulls.ToDictionary(p => p.Item1, p => rows(p.Item4));
            foreach (var p in pulls)
            {
                Assert.True(pulled[p.Item1] > 0, p.Item1 + " wrote no row");
                // Each pull must also have stamped its last pull time within the last five
                // minutes.
                Assert.Equal(1, Scalar("SELECT COUNT(*) FROM AlertMe_Threshold_Definition WHERE JobID = @j AND CategoryName = @c AND PullData_LastPullDateTime > DATEADD(MINUTE, -5, GETDATE())", "@j", job, "@c", p.Item1));
            }
            // The failed outcome row comes back as Failed, with 105 turned into 65 seconds.
            Assert.Equal("Failed", Scalar("SELECT LastRunOutcome FROM Agent_Job_History WHERE JobID = @j AND Agent_job_id = @a AND step_id = 0 AND run_duration_sec = 65", "@j", job, "@a", agentJob.ToString()));
            Assert.Equal("FULL", Scalar("SELECT MAX(BackupType) FROM DB_Backup_Set_Location_Duration WHERE JobID = @j AND DatabaseName = 'msdb'", "@j", job));
            // The "[msdb]" parameter of DBSTORAGEMONITORING keeps table space rows to that one
            // database.
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM DB_Table_Space WHERE JobID = @j AND DBNAME <> 'msdb'", "@j", job));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Srvr_Perf_Counter WHERE JobID = @j AND Perf_Cntr_Name = 'Page Life Expectency in seconds'", "@j", job));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Srvr_Perf_Counter WHERE JobID = @j AND RecordType = 'PERFORMANCE_COUNTER_DETAILS' AND Perf_Cntr_Name = 'Database pages'", "@j", job));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Srvr_Perf_Counter WHERE JobID = @j AND RecordType = 'NUMBEROFCONNECTION_DETAILS' AND Instance_Name = 'master' AND val >= 1", "@j", job));

            // Reads the pulled data for this job and records the stopped audit under its name.
            AlertMethods.Detect_SQL_Server_Adit_Events("", job.ToString(), "h33 alerts", "h33.txt");

            Assert.Equal("SQLPlanner_ServerAudit", Scalar("SELECT CurrentUsageValue FROM Alert_Session_Data_Found WHERE JobID = @j AND ThresholdCategoryName = 'SQL_SERVER_AUDIT_EVENTS'", "@j", job));
            Assert.Equal("1", Scalar("SELECT ServerConnected FROM Alert_SQL_Server_Connectivity WHERE JobID = @j", "@j", job));
            // a sized row for each online database of the stand-in, all of the pull's one time
            Assert.Equal(Scalar("SELECT COUNT(*) FROM sys.databases WHERE state = 0"), Scalar("SELECT COUNT(*) FROM Alert_DBSIZE WHERE JobID = @j AND TotalSize_GB > 0 AND DB_STATE = 'ONLINE'", "@j", job));
            // All size rows of the pull share one CreateDateTime.
            Assert.Equal(1, Scalar("SELECT COUNT(DISTINCT CreateDateTime) FROM Alert_DBSIZE WHERE JobID = @j", "@j", job));

            // the next run: the server configuration and the agent history are due again, the other pulls are not; a failed run
            // that started before the kept one and ended after it (9 min 40 s) is kept, and alerted once
            onServer("", Guid.NewGuid(), "h52 long load", DateTime.Now.AddMinutes(-10), 94000);
            // Only these two are made due again; the other five were just stamped and are still
            // inside their intervals.
            Scalar("UPDATE AlertMe_Threshold_Definition SET PullData_LastPullDateTime = DATEADD(DAY, -1, GETDATE()) WHERE JobID = @j AND CategoryName IN ('SERVER_CONFIGURATION', 'AGENT_JOB_STATS')", "@j", job);
            try
            {
                AlertMethods.PullDataOfServer(job.ToString(), "", "5", Repo.DataSource, Repo.UserID, Repo.Password, "master", "h33.txt", "", "Linux", "SQL");
            }
            catch (SqlException) { }
            // SERVER_CONFIGURATION must hold exactly 2 rows, agent history gains just the new
            // run's row (the first run's row is not stored twice), and the other tables keep their
            // first-run counts.
            foreach (var p in pulls)
                Assert.Equal(p.Item1 == "SERVER_CONFIGURATION" ? 2 : p.Item1 == "AGENT_JOB_STATS" ? pulled[p.Item1] + 1 : pulled[p.Item1], rows(p.Item4));
            // Called twice on the same data, yet only one alert row for "h52 long load" may exist.
            AlertMethods.DetectAgentJobFailure("", job.ToString(), "h33 alerts", "h33.txt");
            AlertMethods.DetectAgentJobFailure("", job.ToString(), "h33 alerts", "h33.txt");
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Alert_Session_Data_Found WHERE JobID = @j AND ThresholdCategoryName = 'AGENT JOB FAILED' AND CurrentUsageValue = 'h52 long load'", "@j", job));
        }

        [Fact]
        public void AlertCollector_RaisesAFatalErrorLogLine_UnderTheAlertFormsName()
        {
            Guid job = Guid.NewGuid();
            // the "Fatal error" check as the Alert form saves it, and a severity 21 line as PullDataOfServer keeps it
            Scalar("INSERT INTO AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, PullData_Interval_Hour) VALUES (@j, 'FATAL ERROR', '60', '', 1, 20)", "@j", job);
            Scalar("INSERT INTO Alert_SQL_Error_Log (JobID, LogDate, Descriptions) VALUES (@j, GETDATE(), 'Error: 9001, Severity: 21, State: 1.')", "@j", job);

            // Files the severity 21 line under the category name as the threshold row spells it.
            AlertMethods.Detect_FATAL_ERROR("", job.ToString(), "h61 alerts", "h61.txt");

            Assert.Equal("FATAL ERROR", Scalar("SELECT ThresholdCategoryName FROM Alert_Session_Data_Found WHERE JobID = @j", "@j", job));
            // The category must also have a root cause text in Alert_Category_Master.
            Assert.NotNull(Scalar("SELECT Root_Cause FROM Alert_Category_Master WHERE CategoryName = 'FATAL ERROR'"));
        }

        [Fact]
        public void SatelliteSync_RunsItsStatementOnTheRepositoryConnection_WhileTheJobReaderIsOpen()
        {
            Guid job = Guid.NewGuid();
            // the rows the web app's Settings page writes for the sync job (SettingsService.AddSatelliteServerAsync), with a statement whose effect shows
            Scalar("insert into [JobMaster](JobID, JobName, JobDescription, JobType, CreateDate, JobExecutionStatusEmailRecepient) values(@j, 'SYNC_MONITORING_DATA_TO_SATELLITE', 'h33 site', 51, GETDATE(), 'dba@example.test') " +
                   "insert into [BackupJobConfiguration]([BackupID], [JobID], [ShowPreparedSQL], JobExecutionStatusEmailRecepient) values(newid(), @j, @sql, 'dba@example.test') " +
                   "insert into [ScheduleDetailMaster] ([ScheduleID],[JobID],[ScheduleName], [ScheduleStartDateTime],[Sch_Description],[Frequency]) values(newid(), @j, 'SQLMaint_Upload_To_Satellite', getdate(), 'Occurs at every 15 Minutes', '15')",
                   "@j", job, "@sql", " update [JobMaster] set JobRunningStatus = 'synced to satellite' where JobID = '" + job + "' ");

            // The arguments are held in an array so the sixth can be read after the call.
            object[] args = { new[] { job.ToString() }, Repo.ConnectionString, "h33.txt", "", "", "", "" };
            // Program is reached through the assembly of LogWriter, and SyncToSatellite is called
            // by name.
            Hidden.Call<object>(typeof(LogWriter).Assembly.GetType("SQLTaskRunConsoleApp.Program"), "SyncToSatellite", args);

            Assert.Equal("", args[5]);   // NotifyConfigStatus stays unset: no "FAIL"
            // The status text only changes if the stored statement ran.
            Assert.Equal("synced to satellite", Scalar("SELECT JobRunningStatus FROM JobMaster WHERE JobID = @j", "@j", job));
        }

        [Fact]
        public void DashboardReport_DecryptsTheServerPasswordAsTheWebAppSavesIt_AndMailsTheRows()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped so the SMTP
            // process can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string mailDir = Path.Combine(Path.GetTempPath(), "h33-mail-" + Guid.NewGuid().ToString("N"));
            // Starts a local aiosmtpd SMTP sink that stores each message it receives as a file in
            // a maildir under mailDir.
            Process sink = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + mailDir) { UseShellExecute = false });
            try
            {
                // Polls up to 100 times, 100 ms apart (about 10 s), until the sink accepts a
                // connection; if it never does, the loop ends and the test goes on anyway.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                // Key, value pairs for the EMAILSETTING rows: a plain SMTP server on the chosen
                // port, an empty password, SSL off.
                string[] smtp = { "DEFAULT_OR_PUBLIC", "PUBLIC", "SMTP", "127.0.0.1", "PORT", port.ToString(), "USER", "planner@localhost", "PASS", "", "SSL_REQUIRED", "0" };
                for (int i = 0; i < smtp.Length; i += 2)
                    Scalar("UPDATE ApplicationConfiguration SET val = @v WHERE ParameterDetails = 'EMAILSETTING' AND Keys = @k", "@k", smtp[i], "@v", smtp[i + 1]);

                // DataSource must read "host,port"; without a comma there is no hostPort[1] and
                // the insert below throws.
                string[] hostPort = Repo.DataSource.Split(',');
                // The password is encrypted with CryptoEngine and the configured key, the way the
                // web app saves it, so the report generator has to decrypt it to connect; the
                // AppUserId literal stores the text 'u1' with its single quotes.
                object server = Scalar("INSERT INTO RegisteredServers (AppUserId, ServerName, Technology, Host, Port, DefaultDatabase, Username, EncryptedPassword, UseEncryption) " +
                    "VALUES ('''u1''', 'h33-repo', 'SQL Server', @h, @p, 'SQLPlanner_Compact_DB', @u, @pw, 0); SELECT SCOPE_IDENTITY()",
                    "@h", hostPort[0], "@p", int.Parse(hostPort[1]), "@u", Repo.UserID, "@pw", CryptoEngine.Encrypt(Repo.Password, ConfigurationManager.AppSettings["CryptoEngine.EncryptionKey"]));
                // The dashboard's query lists registered server names, so the row just added comes
                // back in the report.
                long id = Convert.ToInt64(Scalar("INSERT INTO DbManager_Dashboards (AppUserId, Name, ServerId, DbName, QueryText, LayoutJson, CreatedOn) " +
                    "VALUES ('''u1''', 'Servers', @s, 'SQLPlanner_Compact_DB', 'SELECT ServerName FROM RegisteredServers', '{\"rawOn\":true,\"rawCap\":100}', GETDATE()); SELECT SCOPE_IDENTITY()", "@s", Convert.ToInt32(server)));
                // One recipient, with IncludeData on and MinRows 0.
                Scalar("INSERT INTO DbManager_ScheduledReports (DashboardId, Recipients, EmailSubject, IncludeData, MinRows) VALUES (@d, 'dba@example.test', '{dashboard}: {rows} rows', 1, 0)", "@d", id);

                DBManagerReportGenerator.Generate(id);

                // The run must be logged as OK for this dashboard.
                Assert.Equal("OK", Scalar("SELECT Status FROM DbManager_ReportLog WHERE DashboardId = @d", "@d", id));
                // Exactly one message must have arrived in the maildir's new folder.
                string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(mailDir, "new")).Single());
                Assert.Contains("To: dba@example.test", mail);
                // The body after the first blank line is base64; decoded, it must hold h33-repo as
                // the content of an element.
                Assert.Contains(">h33-repo<", Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n") + 2))));
            }
            finally
            {
                // The sink is killed and its folder removed even when an assertion fails.
                sink.Kill();
                Directory.Delete(mailDir, true);
            }
        }

        [Fact]
        public void AlertCollector_KeepsABlockedSession_InAlertBlockingData()
        {
            Guid job = Guid.NewGuid();
            // the deadlock and blocking check as the Alert form saves it, for sessions blocked 1 second or more
            Scalar("INSERT INTO AlertMe_Threshold_Definition (JobID, CategoryName, Parameter1, Parameter2, ThresholdRequired, PullData_Interval_Hour) VALUES (@j, 'DEADLOCK_BLOCKING', 'NOT_REQUIRED', '1', 1, 20)", "@j", job);
            // Both sessions connect to tempdb with MARS off.
            string tempdb = new SqlConnectionStringBuilder(Repo.ConnectionString) { InitialCatalog = "tempdb", MultipleActiveResultSets = false }.ConnectionString;
            using (var holder = new SqlConnection(tempdb))
            {
                holder.Open();
                // Creates the table only if it is missing, but adds another id 1 row on every run,
                // so both updates touch every such row.
                new SqlCommand("IF OBJECT_ID('dbo.h64_orders') IS NULL CREATE TABLE dbo.h64_orders (id INT, qty INT); INSERT INTO dbo.h64_orders VALUES (1, 1);", holder).ExecuteNonQuery();
                // one session holds its update open; another's update of the same table waits for it
                SqlTransaction tran = holder.BeginTransaction();
                // Inside the open transaction this update holds its locks until the rollback
                // below.
                new SqlCommand("UPDATE dbo.h64_orders SET qty = 2 WHERE id = 1", holder, tran).ExecuteNonQuery();
                // Runs on another thread because this update waits on the lock; its 60 s timeout
                // outlasts the pull.
                var blocked = System.Threading.Tasks.Task.Run(() =>
                {
                    using (var cn = new SqlConnection(tempdb))
                    {
                        cn.Open();
                        new SqlCommand("UPDATE dbo.h64_orders SET qty = 3 WHERE id = 1", cn) { CommandTimeout = 60 }.ExecuteNonQuery();
                    }
                });
                // Two seconds, so the blocked session has waited past the 1-second threshold when
                // data is pulled.
                Thread.Sleep(2000);
                try
                {
                    AlertMethods.PullDataOfServer(job.ToString(), "", "5", Repo.DataSource, Repo.UserID, Repo.Password, "master", "h64.txt", "", "Linux", "SQL");
                }
                catch (SqlException) { } // Main logs what the stand-in cannot answer (ring buffers, error log) and goes on
                // Checks the pulled blocking rows against the threshold while the block still
                // stands.
                AlertMethods.DetectBLockThreshold("", job.ToString(), "h64 alerts", "h64.txt");
                // Rolling back releases the lock, so the waiting update completes and Wait
                // returns.
                tran.Rollback();
                blocked.Wait();
            }

            // Exactly one blocking row: tempdb as the blocked database, each side's statement, and
            // a wait of at least 1 second.
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Alert_Blocking_Data WHERE JobID = @j", "@j", job));
            Assert.Equal("tempdb", Scalar("SELECT Blocked_process_currentdb FROM Alert_Blocking_Data WHERE JobID = @j", "@j", job));
            Assert.Contains("QUERY_DETAILS: UPDATE dbo.h64_orders SET qty = 3", (string)Scalar("SELECT Blocked_Details FROM Alert_Blocking_Data WHERE JobID = @j", "@j", job));
            Assert.Contains("QUERY_DETAILS: UPDATE dbo.h64_orders SET qty = 2", (string)Scalar("SELECT Blocking_Details FROM Alert_Blocking_Data WHERE JobID = @j", "@j", job));
            Assert.True(Convert.ToDouble(Scalar("SELECT Blocked_Process_waittime_second FROM Alert_Blocking_Data WHERE JobID = @j", "@j", job)) >= 1);
            // The block is also raised once as a BLOCKING alert.
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Alert_Session_Data_Found WHERE JobID = @j AND ThresholdCategoryName = 'BLOCKING'", "@j", job));
        }
    }
}
