/*
 * Keeps BI report subscriptions in SQL Server, writes their export files, and logs what goes
 * wrong. sqlp_bi_SubscriptionStore validates and saves subscription rows, reads them back with
 * defaults for NULL columns, and records each run's outcome both on the row and in a run log.
 * sqlp_bi_ReportFiles turns widget sheets into a CSV or xlsx file in the report folder and deletes
 * files past the retention window. Folder locations, timestamps and safe names all come from
 * sqlp_bi_Paths, and failures in logging, run recording and purging are written to sqlp_bi_Log
 * rather than thrown. A new subscription gets its id from Save, and that id is what SetTaskName,
 * RecordRun, Delete and DashboardOf later take.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace DatabaseManager.Bi
{
    // ====================================================================
    //  BI Subscriptions (email + scheduled + file export)
    //
    //  A subscription is a saved schedule against one dashboard: who
    //  receives it, when it is due, and what it sends.
    //
    //  PDF is not produced here at all. The PDF path belongs to the
    //  browser, so a PDF subscription is refused when it is saved.
    // ====================================================================

    /// <summary>File logger for the subscription side of the app.</summary>
    public static class sqlp_bi_Log
    {
        /// <summary>
        /// Write one failure to its own file under the log folder and return the
        /// path, or null if even the write failed.
        ///
        /// One file per occurrence with a timestamp in the name, rather than one
        /// growing log: a run fails once, the operator opens it, and a single
        /// append-forever file is never the most recent error.
        /// </summary>
        public static string Error(string context, Exception ex)
        {
            // A null exception becomes placeholder text, so the string overload always has some
            // detail to write.
            return Error(context, ex == null ? "(no exception)" : ex.ToString());
        }

        public static string Error(string context, string detail)
        {
            // Everything is inside the try so that creating the folder or writing the file can
            // fail without throwing; callers often call this from their own catch blocks and only
            // get null back.
            try
            {
                sqlp_bi_Paths.Ensure(sqlp_bi_Paths.LogDir);
                // File.WriteAllText replaces an existing file, so if Stamp returns the same value
                // for two errors, the later one overwrites the earlier.
                string path = Path.Combine(sqlp_bi_Paths.LogDir,
                    "ERR_BI_RptErr_" + sqlp_bi_Paths.Stamp() + ".txt");

                var sb = new StringBuilder();
                sb.AppendLine("SQL Planner BI — subscription error");
                // Local machine time, not UTC, unlike the LastRunUtc and FinishedUtc columns in
                // the database.
                sb.AppendLine("Time    : " + DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));
                sb.AppendLine("Machine : " + Environment.MachineName);
                sb.AppendLine("Context : " + context);
                sb.AppendLine(new string('-', 70));
                sb.AppendLine(detail);

                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Unlike Error, every message goes into one shared file that keeps growing, and a failed
        /// append is silently dropped with nothing returned.
        /// </summary>
        public static void Info(string message)
        {
            try
            {
                sqlp_bi_Paths.Ensure(sqlp_bi_Paths.LogDir);
                File.AppendAllText(Path.Combine(sqlp_bi_Paths.LogDir, "BI_Subscription_Log.txt"),
                    DateTime.Now.ToString("dd MMM yyyy HH:mm:ss") + "  " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>A subscription row. Fields mirror dbo.sqlp_bi_Subscriptions.</summary>
    public class sqlp_bi_Subscription
    {
        public int SubscriptionId { get; set; }
        public int DashboardId { get; set; }
        public string DashboardTitle { get; set; }
        /// <summary>
        /// Null is written to the database as NULL through P, and Read only sets it when the column
        /// is not NULL.
        /// </summary>
        public int? WidgetId { get; set; }
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string MessageBody { get; set; }
        /// <summary>
        /// Null becomes "Daily" both when read and when saved.
        /// </summary>
        public string ScheduleType { get; set; }
        public string ScheduleTime { get; set; }
        public string ScheduleDays { get; set; }
        public int? ScheduleDayOfMonth { get; set; }
        public int? IntervalMinutes { get; set; }
        /// <summary>
        /// Empty becomes "HTML" on save and null becomes "HTML" on read; PDF in any letter case is
        /// refused by Save.
        /// </summary>
        public string ExportFormat { get; set; }
        /// <summary>
        /// A NULL column reads as 0.
        /// </summary>
        public int MinRowsThreshold { get; set; }
        /// <summary>
        /// A NULL column reads as 500, and Save stores 500 for any value of zero or below.
        /// </summary>
        public int MaxRowsPerWidget { get; set; }
        /// <summary>
        /// A NULL column reads as true, while a NULL IncludeSubReports reads as false.
        /// </summary>
        public bool IncludeData { get; set; }
        public bool IncludeSubReports { get; set; }
        public string ParamSnapshotJson { get; set; }
        /// <summary>
        /// A NULL column reads as true, so a row without the flag set counts as active.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// Save never writes this column; only SetTaskName does.
        /// </summary>
        public string TaskName { get; set; }
        /// <summary>Formatted in local time when loaded for display.</summary>
        public string LastRunText { get; set; }
        /// <summary>
        /// LastStatus and LastError are written only by RecordRun.
        /// </summary>
        public string LastStatus { get; set; }
        public string LastError { get; set; }
        /// <summary>
        /// Written only by the INSERT branch of Save, from its userId argument; the UPDATE leaves
        /// it alone, and a NULL column reads as 0.
        /// </summary>
        public int CreatedByAppUserId { get; set; }

        public sqlp_bi_Subscription()
        {
        }
    }

    /// <summary>SQL access for sqlp_bi_Subscriptions / sqlp_bi_SubscriptionRunLog.</summary>
    public static class sqlp_bi_SubscriptionStore
    {
        /// <summary>
        /// Shared by ListForDashboard and Get. Read looks up every one of these names, so a column
        /// added here also needs a line in Read, and DashboardTitle comes from the joined
        /// dashboards table.
        /// </summary>
        private const string COLS = "s.SubscriptionId,s.DashboardId,d.Title AS DashboardTitle,s.WidgetId,s.Recipients,s.Subject,s.MessageBody,s.ScheduleType,s.ScheduleTime,s.ScheduleDays,s.ScheduleDayOfMonth,s.IntervalMinutes,s.ExportFormat,s.MinRowsThreshold,s.MaxRowsPerWidget,s.IncludeData,s.IncludeSubReports,s.ParamSnapshotJson,s.IsActive,s.TaskName,s.LastRunUtc,s.LastStatus,s.LastError,s.CreatedByAppUserId";

        /// <summary>
        /// The connection string is looked up on every call, and a missing entry throws before any
        /// connection is attempted.
        /// </summary>
        private static string Cs
        {
            get
            {
                var cs = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (cs == null)
                    throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found. Add it to web.config and to the console application's App.config.");
                return cs.ConnectionString;
            }
        }

        /// <summary>
        /// Returns an already opened connection that the caller must dispose; every caller wraps it
        /// in a using block.
        /// </summary>
        private static SqlConnection Open()
        {
            var conn = new SqlConnection(Cs);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Null becomes DBNull.Value, so a null WidgetId or ScheduleDayOfMonth is stored as SQL
        /// NULL.
        /// </summary>
        private static SqlParameter P(string n, SqlDbType t, object v)
        {
            return new SqlParameter(n, t) { Value = v ?? DBNull.Value };
        }

        /// <summary>
        /// An empty string is stored as NULL just like null, so "" never reaches the table, and a
        /// size of -1 means nvarchar(max).
        /// </summary>
        private static SqlParameter PS(string n, string v, int size)
        {
            return new SqlParameter(n, SqlDbType.NVarChar, size) { Value = string.IsNullOrEmpty(v) ? (object)DBNull.Value : v };
        }

        /// <summary>
        /// Reads by column name, so column order in COLS does not matter. Nullable ints are set
        /// after the initializer so that a NULL column leaves them null rather than 0.
        /// </summary>
        private static sqlp_bi_Subscription Read(SqlDataReader r)
        {
            var s = new sqlp_bi_Subscription
            {
                SubscriptionId = Convert.ToInt32(r["SubscriptionId"]),
                DashboardId = Convert.ToInt32(r["DashboardId"]),
                DashboardTitle = r["DashboardTitle"] as string,
                Recipients = r["Recipients"] as string,
                Subject = r["Subject"] as string,
                MessageBody = r["MessageBody"] as string,
                ScheduleType = r["ScheduleType"] as string ?? "Daily",
                ScheduleTime = r["ScheduleTime"] as string,
                ScheduleDays = r["ScheduleDays"] as string,
                ExportFormat = r["ExportFormat"] as string ?? "HTML",
                MinRowsThreshold = r["MinRowsThreshold"] == DBNull.Value ? 0 : Convert.ToInt32(r["MinRowsThreshold"]),
                MaxRowsPerWidget = r["MaxRowsPerWidget"] == DBNull.Value ? 500 : Convert.ToInt32(r["MaxRowsPerWidget"]),
                IncludeData = r["IncludeData"] == DBNull.Value || Convert.ToBoolean(r["IncludeData"]),
                IncludeSubReports = r["IncludeSubReports"] != DBNull.Value && Convert.ToBoolean(r["IncludeSubReports"]),
                ParamSnapshotJson = r["ParamSnapshotJson"] as string,
                IsActive = r["IsActive"] == DBNull.Value || Convert.ToBoolean(r["IsActive"]),
                TaskName = r["TaskName"] as string,
                LastStatus = r["LastStatus"] as string,
                LastError = r["LastError"] as string,
                CreatedByAppUserId = r["CreatedByAppUserId"] == DBNull.Value ? 0 : Convert.ToInt32(r["CreatedByAppUserId"])
            };
            if (r["WidgetId"] != DBNull.Value) s.WidgetId = Convert.ToInt32(r["WidgetId"]);
            if (r["ScheduleDayOfMonth"] != DBNull.Value) s.ScheduleDayOfMonth = Convert.ToInt32(r["ScheduleDayOfMonth"]);
            if (r["IntervalMinutes"] != DBNull.Value) s.IntervalMinutes = Convert.ToInt32(r["IntervalMinutes"]);
            // The stored value is marked as UTC before it is converted to this server's local time
            // for display; a NULL column shows "never run".
            if (r["LastRunUtc"] != DBNull.Value)
                s.LastRunText = DateTime.SpecifyKind(Convert.ToDateTime(r["LastRunUtc"]), DateTimeKind.Utc)
                    .ToLocalTime().ToString("dd MMM yyyy HH:mm");
            else
                s.LastRunText = "never run";
            return s;
        }

        /// <summary>
        /// The inner join leaves out any subscription whose dashboard row is missing, and the
        /// newest subscriptions come first by CreatedUtc.
        /// </summary>
        public static List<sqlp_bi_Subscription> ListForDashboard(int dashboardId)
        {
            var list = new List<sqlp_bi_Subscription>();
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT " + COLS + " FROM dbo.sqlp_bi_Subscriptions s JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId = s.DashboardId WHERE s.DashboardId=@d ORDER BY s.CreatedUtc DESC";
                cmd.Parameters.Add(P("@d", SqlDbType.Int, dashboardId));
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(Read(r));
            }
            return list;
        }

        /// <summary>
        /// Returns null when no row matches; the join means a subscription without a dashboard row
        /// also gives null.
        /// </summary>
        public static sqlp_bi_Subscription Get(int subscriptionId)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT " + COLS + " FROM dbo.sqlp_bi_Subscriptions s JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId = s.DashboardId WHERE s.SubscriptionId=@id";
                cmd.Parameters.Add(P("@id", SqlDbType.Int, subscriptionId));
                using (SqlDataReader r = cmd.ExecuteReader())
                    if (r.Read()) return Read(r);
            }
            return null;
        }

        /// <summary>Create or update a subscription; returns its SubscriptionId.</summary>
        public static int Save(sqlp_bi_Subscription s, int userId)
        {
            // DashboardId 0 stands for a dashboard that has not been saved yet.
            if (s.DashboardId == 0)
                throw new Exception("Save the report before scheduling it.");
            if (string.IsNullOrWhiteSpace(s.Recipients))
                throw new Exception("Enter at least one recipient address.");
            // The default subject is written onto the caller's object as well as into the row.
            if (string.IsNullOrWhiteSpace(s.Subject))
                s.Subject = "SQL Planner report";

            // Only PDF is rejected here; any other non-empty format text is stored as given.
            string fmt = string.IsNullOrEmpty(s.ExportFormat) ? "HTML" : s.ExportFormat;
            if (string.Equals(fmt, "PDF", StringComparison.OrdinalIgnoreCase))
                throw new Exception("PDF is produced in the browser and cannot be generated by the scheduler. Choose HTML, Excel or CSV.");

            using (SqlConnection conn = Open())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                // SubscriptionId 0 selects the INSERT branch, and any other value updates the row
                // with that id.
                if (s.SubscriptionId == 0)
                {
                    // ScheduleCron is filled with an empty string, and SCOPE_IDENTITY hands back
                    // the new row's id through ExecuteScalar.
                    cmd.CommandText =
                        "INSERT INTO dbo.sqlp_bi_Subscriptions(DashboardId,WidgetId,ScheduleCron,Recipients,Subject,MessageBody," +
                        "ScheduleType,ScheduleTime,ScheduleDays,ScheduleDayOfMonth,IntervalMinutes,ExportFormat,MinRowsThreshold," +
                        "MaxRowsPerWidget,IncludeData,IncludeSubReports,ParamSnapshotJson,IsActive,CreatedByAppUserId) " +
                        "VALUES(@d,@w,'',@rcp,@subj,@body,@st,@stime,@sdays,@sdom,@imin,@fmt,@minrows,@maxrows,@incdata,@incsub,@psnap,@act,@u); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                }
                else
                {
                    // DashboardId, CreatedByAppUserId and TaskName are not in the SET list, so an
                    // update never moves a subscription to another dashboard or clears its task
                    // name. SELECT @id returns the given id even when no row matched.
                    cmd.CommandText =
                        "UPDATE dbo.sqlp_bi_Subscriptions SET WidgetId=@w,Recipients=@rcp,Subject=@subj,MessageBody=@body," +
                        "ScheduleType=@st,ScheduleTime=@stime,ScheduleDays=@sdays,ScheduleDayOfMonth=@sdom,IntervalMinutes=@imin," +
                        "ExportFormat=@fmt,MinRowsThreshold=@minrows,MaxRowsPerWidget=@maxrows,IncludeData=@incdata,IncludeSubReports=@incsub,ParamSnapshotJson=@psnap," +
                        "IsActive=@act WHERE SubscriptionId=@id; SELECT @id;";
                    cmd.Parameters.Add(P("@id", SqlDbType.Int, s.SubscriptionId));
                }
                cmd.Parameters.Add(P("@d", SqlDbType.Int, s.DashboardId));
                cmd.Parameters.Add(P("@w", SqlDbType.Int, s.WidgetId));
                cmd.Parameters.Add(PS("@rcp", s.Recipients, -1));
                cmd.Parameters.Add(PS("@subj", s.Subject, 300));
                cmd.Parameters.Add(PS("@body", s.MessageBody, -1));
                cmd.Parameters.Add(PS("@st", s.ScheduleType ?? "Daily", 20));
                cmd.Parameters.Add(PS("@stime", s.ScheduleTime, 8));
                cmd.Parameters.Add(PS("@sdays", s.ScheduleDays, 60));
                cmd.Parameters.Add(P("@sdom", SqlDbType.Int, s.ScheduleDayOfMonth));
                cmd.Parameters.Add(P("@imin", SqlDbType.Int, s.IntervalMinutes));
                cmd.Parameters.Add(PS("@fmt", fmt, 20));
                cmd.Parameters.Add(P("@minrows", SqlDbType.Int, s.MinRowsThreshold));
                // For example, MaxRowsPerWidget 0 or -5 is saved as 500, while 200 is saved as
                // 200.
                cmd.Parameters.Add(P("@maxrows", SqlDbType.Int, s.MaxRowsPerWidget <= 0 ? 500 : s.MaxRowsPerWidget));
                cmd.Parameters.Add(P("@incdata", SqlDbType.Bit, s.IncludeData));
                cmd.Parameters.Add(P("@incsub", SqlDbType.Bit, s.IncludeSubReports));
                cmd.Parameters.Add(PS("@psnap", s.ParamSnapshotJson, -1));
                cmd.Parameters.Add(P("@act", SqlDbType.Bit, s.IsActive));
                cmd.Parameters.Add(P("@u", SqlDbType.Int, userId));
                // The insert returns the identity cast to int, and the update echoes the id it was
                // given.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Called separately from Save because Save never touches TaskName; a null or empty name
        /// stores NULL.
        /// </summary>
        public static void SetTaskName(int subscriptionId, string taskName)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE dbo.sqlp_bi_Subscriptions SET TaskName=@t WHERE SubscriptionId=@id";
                cmd.Parameters.Add(PS("@t", taskName, 200));
                cmd.Parameters.Add(P("@id", SqlDbType.Int, subscriptionId));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes only the subscription row, and an id that matches nothing deletes nothing
        /// without raising an error.
        /// </summary>
        public static void Delete(int subscriptionId)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM dbo.sqlp_bi_Subscriptions WHERE SubscriptionId=@id";
                cmd.Parameters.Add(P("@id", SqlDbType.Int, subscriptionId));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The dashboard a subscription belongs to, for ownership checks.</summary>
        public static int DashboardOf(int subscriptionId)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT DashboardId FROM dbo.sqlp_bi_Subscriptions WHERE SubscriptionId=@id";
                cmd.Parameters.Add(P("@id", SqlDbType.Int, subscriptionId));
                object v = cmd.ExecuteScalar();
                // A missing row and a NULL DashboardId both give 0, the same value Save treats as
                // no dashboard.
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
            }
        }

        /// <summary>Record a run's outcome so the UI and the operator can see what happened.</summary>
        public static void RecordRun(int subscriptionId, string status, int rowCount, string error)
        {
            // The row update and the log insert share one connection but no transaction, so if the
            // insert fails the updated status stays. Any failure is logged and swallowed so that
            // the run's caller carries on.
            try
            {
                using (SqlConnection conn = Open())
                {
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "UPDATE dbo.sqlp_bi_Subscriptions SET LastRunUtc=SYSUTCDATETIME(),LastStatus=@s,LastError=@e WHERE SubscriptionId=@id";
                        cmd.Parameters.Add(PS("@s", status, 20));
                        cmd.Parameters.Add(PS("@e", error, -1));
                        cmd.Parameters.Add(P("@id", SqlDbType.Int, subscriptionId));
                        cmd.ExecuteNonQuery();
                    }
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        // The run log gets one new row per run as history, while the subscription
                        // row keeps only the latest outcome.
                        cmd.CommandText = "INSERT INTO dbo.sqlp_bi_SubscriptionRunLog(SubscriptionId,FinishedUtc,Status,RowCountOut,ErrorMessage) VALUES(@id,SYSUTCDATETIME(),@s,@n,@e)";
                        cmd.Parameters.Add(P("@id", SqlDbType.Int, subscriptionId));
                        cmd.Parameters.Add(PS("@s", status, 20));
                        cmd.Parameters.Add(P("@n", SqlDbType.Int, rowCount));
                        cmd.Parameters.Add(PS("@e", error, -1));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex) { sqlp_bi_Log.Error("RecordRun for subscription " + subscriptionId, ex); }
        }
    }

    /// <summary>Writes export files and clears old ones.</summary>
    public static class sqlp_bi_ReportFiles
    {
        /// <summary>
        /// Build one export file from widget sheets. CSV takes the first sheet
        /// only; xlsx holds every sheet.
        /// </summary>
        public static string Write(string reportName, string format, List<sqlp_bi_Sheet> sheets)
        {
            sqlp_bi_Paths.Ensure(sqlp_bi_Paths.ReportDir);
            // Any format other than CSV, in any letter case and including HTML, produces an xlsx
            // file.
            bool csv = string.Equals(format, "CSV", StringComparison.OrdinalIgnoreCase);
            string ext = csv ? ".csv" : ".xlsx";
            string file = Path.Combine(sqlp_bi_Paths.ReportDir,
                sqlp_bi_Paths.SafeName(reportName) + "_" + sqlp_bi_Paths.Stamp() + ext);

            // CSV falls back to an empty sheet with no columns or rows when the list is null or
            // empty, and xlsx gets the list exactly as passed.
            byte[] bytes = csv
                ? sqlp_bi_Csv.Build(sheets == null || sheets.Count == 0
                    ? new sqlp_bi_Sheet { Columns = new List<string>(), Rows = new List<List<object>>() }
                    : sheets[0])
                : sqlp_bi_Excel.Build(sheets);
            // The stamp in the name keeps repeated exports of one report apart; File.WriteAllBytes
            // replaces a file with the same name.
            File.WriteAllBytes(file, bytes);
            return file;
        }

        /// <summary>Delete files older than the retention window. Returns the count.</summary>
        public static int Purge()
        {
            int removed = 0;
            try
            {
                string dir = sqlp_bi_Paths.ReportDir;
                if (!Directory.Exists(dir)) return 0;
                // Compared with each file's local last-write time; with RetentionDays 7 and a
                // purge at noon, files last written before noon seven days earlier are deleted.
                DateTime cutoff = DateTime.Now.AddDays(-sqlp_bi_Paths.RetentionDays);
                foreach (string f in Directory.GetFiles(dir))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        if (fi.LastWriteTime < cutoff) { fi.Delete(); removed++; }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { sqlp_bi_Log.Error("Purging old subscription report files", ex); }
            return removed;
        }
    }
}
