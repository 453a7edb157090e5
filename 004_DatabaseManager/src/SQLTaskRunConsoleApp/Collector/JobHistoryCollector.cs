/*
 * Reads recent SQL Server Agent job outcomes from one monitored server and pushes them to the
 * repository database in a single table-valued stored-procedure call. Collect drives the flow.
 * ReadJobHistory queries msdb for job-level rows in the look-back window and turns each into a
 * JobRun with a UTC start, a duration in seconds and a name-derived category. UpsertRuns then
 * ships the whole list at once. Errors do not escape Collect; they are kept in the static
 * LastError and signalled by a return of -1.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using SQLTaskRunConsoleApp.Shared;

namespace SQLTaskRunConsoleApp.Collector
{
    public static class JobHistoryCollector
    {
        /// <summary>
        /// Runs are re-read whenever they started within this many minutes of the server's current
        /// time, so calls closer together than 90 minutes send the same runs again.
        /// </summary>
        private const int LookbackMinutes = 90;     // look-back window, in minutes
        /// <summary>
        /// Cleared at the start of every Collect call and set only when that call returns -1. Being
        /// static, it holds the outcome of the most recent call from any caller.
        /// </summary>
        public static Exception LastError;

        /// <summary>
        /// One job-level outcome row after conversion. The nullable fields carry SQL NULLs through
        /// to UpsertRuns, which sends them as DBNull.
        /// </summary>
        private sealed class JobRun
        {
            public string  JobName;
            public DateTime RunStartUtc;
            public int?    DurationSec;
            public byte?   RunStatus;
            public string  Category;
            public string  Message;
        }

        public static int Collect(MonitoredServer server)
        {
            LastError = null;
            try
            {
                var runs = ReadJobHistory(server);
                // With no runs, no repository connection is opened and 0 is returned.
                if (runs.Count == 0) return 0;

                UpsertRuns(server.ServerId, runs);
                // The count is the number of rows sent to the procedure, not the number of rows it
                // changed.
                return runs.Count;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return -1;
            }
        }

        // sysjobhistory stores run_date (yyyymmdd) + run_time (hhmmss) as integers
        // in the SERVER's local clock. msdb.dbo.agent_datetime() reconstructs a
        // real datetime; we then convert to UTC by subtracting the server's
        // current UTC offset.
        private static List<JobRun> ReadJobHistory(MonitoredServer server)
        {
            // Each reader row becomes one JobRun, in the query's order of oldest local start
            // first. As a UTC example, a server whose clock runs two hours ahead of UTC reports
            // UtcOffsetMinutes 120, so a local start of 14:30 becomes 12:30 UTC. The offset is the
            // one in force when the query runs, and every row gets that same value.
            var list = new List<JobRun>();
            string sql = @"
DECLARE @sinceLocal DATETIME =
    DATEADD(MINUTE, -@LookbackMinutes, SYSDATETIME());   -- server local now - window

SELECT
    j.name                              AS JobName,
    -- reconstruct local run-start datetime from the two integer columns
    msdb.dbo.agent_datetime(h.run_date, h.run_time) AS RunStartLocal,
    h.run_duration                      AS RunDurationHHMMSS,   -- HHMMSS integer
    h.run_status                        AS RunStatus,
    LEFT(h.message, 400)                AS Message,
    -- the server's current UTC offset in minutes, so C# can normalise to UTC
    DATEDIFF(MINUTE, GETUTCDATE(), GETDATE()) AS UtcOffsetMinutes
FROM msdb.dbo.sysjobhistory h
JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id
WHERE h.step_id = 0                                   -- the job-level outcome row
  AND msdb.dbo.agent_datetime(h.run_date, h.run_time) >= @sinceLocal
ORDER BY RunStartLocal;";

            using (var cn = new SqlConnection(server.BuildTargetConnectionString(15)))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cmd.CommandTimeout = 20;
                // The window length reaches the SQL as a parameter, so DATEADD subtracts it from
                // the server's own clock rather than the collector's.
                cmd.Parameters.AddWithValue("@LookbackMinutes", LookbackMinutes);
                cn.Open();
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string jobName   = Convert.ToString(rd["JobName"]);
                        DateTime localStart = Convert.ToDateTime(rd["RunStartLocal"]);
                        // A NULL offset is treated as 0, which leaves the local time unchanged.
                        int offsetMin    = rd["UtcOffsetMinutes"] == DBNull.Value
                                            ? 0 : Convert.ToInt32(rd["UtcOffsetMinutes"]);

                        // local = utc + offset  →  utc = local - offset
                        DateTime utcStart = localStart.AddMinutes(-offsetMin);

                        int? dur = null;
                        // run_duration is an HHMMSS-packed integer, not seconds, so it goes
                        // through HhmmssToSeconds.
                        if (rd["RunDurationHHMMSS"] != DBNull.Value)
                            dur = HhmmssToSeconds(Convert.ToInt32(rd["RunDurationHHMMSS"]));

                        byte? status = rd["RunStatus"] == DBNull.Value
                                        ? (byte?)null : Convert.ToByte(rd["RunStatus"]);

                        string msg = rd["Message"] == DBNull.Value ? null
                                   : Convert.ToString(rd["Message"]);

                        list.Add(new JobRun
                        {
                            JobName     = jobName,
                            RunStartUtc = utcStart,
                            DurationSec = dur,
                            RunStatus   = status,
                            Category    = Categorize(jobName),
                            Message     = msg
                        });
                    }
                }
            }
            return list;
        }

        // name-based heuristics; deterministic and good enough for a dashboard
        private static string Categorize(string jobName)
        {
            // Checks run in order and the first match wins, so a job named "Backup then rebuild
            // index" is filed as Backup. Null or empty names fall to Other, and matching on
            // lower-cased text makes case irrelevant.
            if (string.IsNullOrEmpty(jobName)) return "Other";
            string n = jobName.ToLowerInvariant();
            if (n.Contains("backup") || n.Contains(".bak") || n.Contains("log ship")) return "Backup";
            if (n.Contains("index") || n.Contains("reorg") || n.Contains("rebuild") ||
                n.Contains("defrag") || n.Contains("statistic")) return "Index";
            if (n.Contains("checkdb") || n.Contains("integrity") || n.Contains("consistency")) return "Integrity";
            if (n.Contains("cleanup") || n.Contains("purge") || n.Contains("maintenance")) return "Maintenance";
            return "Other";
        }

        // integer HHMMSS → seconds
        private static int HhmmssToSeconds(int hhmmss)
        {
            // Example: 13005 gives hh 1, mm 30, ss 5, so 3600 + 1800 + 5 = 5405 seconds. All
            // digits above the hours place stay in hh, so 1000000 gives 100 hours.
            int hh = hhmmss / 10000;
            int mm = (hhmmss / 100) % 100;
            int ss = hhmmss % 100;
            return hh * 3600 + mm * 60 + ss;
        }

        private static string RepositoryConnectionString
        {
            // Read from the application config on each use. A missing entry fails here, inside
            // Collect's try, and ends as -1.
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        private static void UpsertRuns(long serverId, List<JobRun> runs)
        {
            // Rows.Add fills columns by position, so the value order in the loop below must track
            // this column order.
            var tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("JobName", typeof(string));
            tvp.Columns.Add("RunStartUtc", typeof(DateTime));
            tvp.Columns.Add("DurationSec", typeof(int));
            tvp.Columns.Add("RunStatus", typeof(byte));
            tvp.Columns.Add("Category", typeof(string));
            tvp.Columns.Add("Message", typeof(string));

            // Boxing a null nullable yields null, so the ?? swaps in DBNull.Value and the
            // repository receives SQL NULL for a missing duration, status or message.
            foreach (var r in runs)
                tvp.Rows.Add(serverId, r.JobName, r.RunStartUtc,
                             (object)r.DurationSec ?? DBNull.Value,
                             (object)r.RunStatus   ?? DBNull.Value,
                             r.Category,
                             (object)r.Message     ?? DBNull.Value);

            using (var cn = new SqlConnection(RepositoryConnectionString))
            using (var cmd = new SqlCommand("dbo.sqlp_wta_usp_Upsert_Job_History", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                var p = cmd.Parameters.AddWithValue("@Rows", tvp);
                // Structured plus TypeName makes the DataTable travel as one table-valued
                // parameter, so all runs arrive in a single procedure call.
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.sqlp_wta_JobHistoryType";
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
