/*
 * Runs the editor for index/shrink maintenance jobs. Connect checks the submitted SQL Server
 * credentials by listing that server's databases and stores the connection details in session.
 * PreviewSql and Save read those details, so Connect must succeed first, and Save clears them once
 * the job is stored through IIndexShrinkDbService. The schedule actions are keyed only by job id
 * and use the planner database from configuration. They keep a ScheduleDetailMaster row and a
 * matching Windows Task Scheduler task in step, and task registration problems come back as
 * warnings in the success message rather than as failures.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Win32.TaskScheduler;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Every action requires a signed-in user; the actions that write data also check for the Admin
    /// role in their own bodies.
    /// </summary>
    [Authorize]
    public class IndexShrinkDbController : Controller
    {
        /// <summary>
        /// Passed only to the JSON success response of Connect.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        /// <summary>
        /// Session key under which Connect stores the serialized IndexShrinkDbConnectState;
        /// GetConnectState reads it and Save removes it.
        /// </summary>
        private const string ConnectSessionKey = "IndexShrinkDb_Connect";

        private readonly IIndexShrinkDbService _service;
        private readonly ILogger<IndexShrinkDbController> _logger;
        /// <summary>
        /// Connection string for the planner's own database, where JobMaster and
        /// ScheduleDetailMaster live, as opposed to the target server held in session.
        /// </summary>
        private readonly string _plannerCs;
        /// <summary>
        /// Executable that the scheduled task launches; when it is blank, SaveSchedule still writes
        /// the schedule row but registers no task and returns a warning.
        /// </summary>
        private readonly string? _consoleAppPath;

        public IndexShrinkDbController(IIndexShrinkDbService service, ILogger<IndexShrinkDbController> logger, IConfiguration configuration)
        {
            _service = service;
            _logger = logger;
            // Throws during construction if the setting is missing, so no action of this
            // controller can run without it.
            _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _consoleAppPath = configuration["ConsoleApplicationPath"];
        }

        [HttpGet]
        public IActionResult Index() => View();

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Connect([FromBody] IndexShrinkDbConnectRequest req)
        {
            // A non-admin gets a 403 with a JSON message rather than a redirect, so the client
            // script can show the text.
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { message = "Read-Only Access: you do not have permission to perform this action." });

            // Only the server and user are required; a null password is stored as an empty string
            // below.
            if (string.IsNullOrWhiteSpace(req.ServerName) || string.IsNullOrWhiteSpace(req.UserId))
                return StatusCode(400, new { message = "Server and SQL user name are required." });

            // Values are trimmed, so " srv1 " becomes "srv1", and a blank DefaultDb becomes
            // "master".
            var conn = new IndexShrinkDbConnectState
            {
                Server = req.ServerName.Trim(),
                UserId = req.UserId.Trim(),
                Password = req.Password ?? "",
                DefaultDb = string.IsNullOrWhiteSpace(req.DefaultDb) ? "master" : req.DefaultDb.Trim()
            };

            try
            {
                // Listing the databases serves as the connection test. If it throws, the session
                // write below is skipped and any earlier connection state stays in place.
                var dbs = await _service.GetDatabasesAsync(conn);
                // The whole state, password included, goes into session as JSON for PreviewSql and
                // Save to read back.
                HttpContext.Session.SetString(ConnectSessionKey, JsonSerializer.Serialize(conn));
                return Json(new { success = true, databases = dbs }, JsonOpts);
            }
            catch (Exception ex)
            {
                // Logs the server name as submitted, before trimming.
                _logger.LogWarning(ex, "IndexShrinkDb connect failed for server {Server}.", req.ServerName);
                // A failed connect still returns HTTP 200, with success=false and the exception
                // text, so the client must check the flag.
                return Json(new { success = false, message = "Backup command had Error : " + ex.Message });
            }
        }

        // Returns the command that Save will execute, without writing to the database.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult PreviewSql([FromBody] IndexShrinkDbPreviewRequest model)
        {
            // Only checks that a connection is in session; the SQL text is built from the request
            // model alone and the connection state is not passed in.
            if (GetConnectState() == null)
                return StatusCode(400, new { message = "Not connected. Please connect to a server first." });
            if (string.IsNullOrWhiteSpace(model.DbName))
                return Json(new { success = false, message = "Select a database first." });

            // Save calls the same builder with its own model, so the preview matches the saved
            // command only when the client sends the same fields.
            var sql = _service.BuildSqlCommand(model);
            return Json(new { success = true, sql });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Save([FromBody] IndexShrinkDbSaveRequest model)
        {
            if (!User.IsInRole("Admin"))
                return StatusCode(403, new { message = "Read-Only Access: you do not have permission to perform this action." });

            // Unlike PreviewSql, a missing session here gives HTTP 200 with success=false rather
            // than a 400.
            var conn = GetConnectState();
            if (conn == null)
                return Json(new { success = false, message = "Not connected. Please connect to a server first." });
            if (string.IsNullOrWhiteSpace(model.DbName))
                return Json(new { success = false, message = "Select a database first." });
            if (string.IsNullOrWhiteSpace(model.JobName))
                return Json(new { success = false, message = "Job Name is required." });

            try
            {
                // The command is rebuilt on the server from the model; any SQL text the client
                // received from PreviewSql is not reused.
                var sqlCommand = _service.BuildSqlCommand(model);
                // The service receives the target connection, the request and the built command
                // together.
                await _service.SaveJobAsync(conn, model, sqlCommand);
                // The session is cleared only after a successful save, so saving another job needs
                // a new Connect. After a failure the session is kept so the user can retry.
                HttpContext.Session.Remove(ConnectSessionKey);
                // Redirect straight to Maintenance Jobs after save.
                return Json(new { success = true, redirect = Url.Action("Index", "MonitoredJobList") + "#Maintenance_Jobs" });
            }
            catch (Exception ex)
            {
                // conn is known to be non-null here because of the check above.
                _logger.LogError(ex, "IndexShrinkDb save failed for server {Server}.", conn.Server);
                return Json(new { success = false, message = "Index, Purge Job command had Error : " + ex.Message });
            }
        }

        /// <summary>
        /// Returns null when the key is absent or empty; a malformed stored value would make
        /// Deserialize throw.
        /// </summary>
        private IndexShrinkDbConnectState? GetConnectState()
        {
            var json = HttpContext.Session.GetString(ConnectSessionKey);
            return string.IsNullOrEmpty(json)
                ? null
                : JsonSerializer.Deserialize<IndexShrinkDbConnectState>(json);
        }

        // ---- Schedule ----

        [HttpGet]
        public async Task<IActionResult> GetSchedule(string jobId)
        {
            // Uses the planner database, not the server connection held in session, so it works
            // without a prior Connect.
            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();
            // Loads the newest schedule row for the job that is not deleted and has IsDataPullType
            // 0.
            var row = await LoadScheduleForJobAsync(cn, jobId);
            // success=true with exists=false lets the client tell "no schedule yet" apart from an
            // error.
            if (row == null) return Json(new { success = true, exists = false });
            // Weekdays are split on commas with empty entries dropped, so "MON,,WED" becomes
            // ["MON","WED"] and a null CSV becomes an empty array.
            return Json(new
            {
                success = true,
                exists = true,
                mode = row.Mode,
                startDate = row.StartDate,
                startTime = row.StartTime,
                recurEveryNDay = row.RecurEveryNDay,
                recurEveryNWeek = row.RecurEveryNWeek,
                occurOnce = row.OccurOnceAtCheckBox,
                occurOnceAtTime = row.OccurOnceAtTime,
                repeatEveryMinutes = row.RepeatEveryMinutes,
                weekdays = (row.WeekdaysCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SaveSchedule(BackupScheduleModel model)
        {
            // A non-admin here gets HTTP 200 with success=false, not the 403 used by Connect and
            // Save.
            if (!User.IsInRole("Admin"))
                return Json(new { success = false, message = "Read-Only Access: you do not have permission to perform this action." });

            if (string.IsNullOrWhiteSpace(model.JobId)) return Json(new { success = false, message = "Missing job id." });

            // An empty string means the model passed validation.
            var validationError = ValidateSchedule(model);
            if (validationError != "") return Json(new { success = false, message = validationError });

            var warnings = new List<string>();
            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();

            string jobName;
            // Only a non-deleted JobMaster row with JobType 3 qualifies; any other job id yields
            // "not found".
            await using (var jobCmd = new SqlCommand("SELECT JobName FROM JobMaster WHERE JobID=@JobID AND JobType=3 AND IsDeleted=0", cn))
            {
                jobCmd.Parameters.AddWithValue("@JobID", model.JobId);
                // A missing row gives null. A NULL JobName gives DBNull, whose ToString is an
                // empty string.
                var n = await jobCmd.ExecuteScalarAsync();
                if (n == null) return Json(new { success = false, message = "Index/Shrink job not found." });
                jobName = n.ToString() ?? "";
            }

            // The existing ScheduleID lets the row be updated in place, and the old name
            // identifies the Windows task to remove.
            var (existingScheduleId, oldScheduleName) = await GetExistingScheduleAsync(cn, model.JobId);
            if (!string.IsNullOrEmpty(oldScheduleName))
            {
                // The new task name carries a fresh timestamp, so CreateOrUpdate would not replace
                // the old task; it is stopped and deleted here first. This happens before
                // registration, so if registration fails the job is left without a task.
                ScheduledTaskHelper.StopRunningTask(oldScheduleName);
                ScheduledTaskHelper.DeleteTask(oldScheduleName);
            }

            // Each non-alphanumeric character of the job name becomes an underscore, so
            // "Idx-Shrink 1" becomes "Idx_Shrink_1", and the yyyyMMddHHmmss suffix makes each
            // save's task name distinct.
            var scheduleName = $"SQLMaint_IdxShrink_{SanitizeForTaskName(jobName)}_{DateTime.Now:yyyyMMddHHmmss}";
            var description = BuildScheduleDescription(model);

            // Registration problems do not throw; they are added to warnings, and the row below is
            // written either way.
            RegisterIndexShrinkScheduleTask(scheduleName, model.JobId, model, warnings);
            await UpsertScheduleRowAsync(cn, model.JobId, model, existingScheduleId, scheduleName, description);

            // Warnings are joined with spaces inside parentheses after the description.
            var msg = $"Schedule saved: {description}" + (warnings.Count > 0 ? " (" + string.Join(" ", warnings) + ")" : "");
            return Json(new { success = true, message = msg });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteSchedule(string jobId)
        {
            if (!User.IsInRole("Admin"))
                return Json(new { success = false, message = "Read-Only Access: you do not have permission to perform this action." });

            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();

            string? scheduleName = null;
            // Only the newest active schedule's task is looked up and removed.
            await using (var getCmd = new SqlCommand("SELECT TOP 1 ScheduleName FROM ScheduleDetailMaster WHERE JobID=@JobID AND IsDataPullType=0 AND IsDeleted=0 ORDER BY CreateDateTime DESC", cn))
            {
                getCmd.Parameters.AddWithValue("@JobID", jobId);
                scheduleName = await getCmd.ExecuteScalarAsync() as string;
            }
            if (!string.IsNullOrEmpty(scheduleName))
            {
                ScheduledTaskHelper.StopRunningTask(scheduleName);
                ScheduledTaskHelper.DeleteTask(scheduleName);
            }

            // Deletes every row for the job with IsDataPullType 0, including rows already flagged
            // IsDeleted, not just the row found above.
            await using var del = new SqlCommand("DELETE FROM ScheduleDetailMaster WHERE JobID=@JobID AND IsDataPullType=0", cn);
            del.Parameters.AddWithValue("@JobID", jobId);
            await del.ExecuteNonQueryAsync();
            return Json(new { success = true, message = "Schedule removed." });
        }

        // ---- schedule helpers ----

        private static string ValidateSchedule(BackupScheduleModel m)
        {
            // Checks run in order and the first message that applies is returned. A Mode other
            // than ONCE, DAILY or WEEKLY passes every check.
            if (m.Mode == "ONCE" && (string.IsNullOrWhiteSpace(m.StartDate) || string.IsNullOrWhiteSpace(m.StartTime)))
                return "Please pick a date and time for the one-time schedule.";
            if (m.Mode == "WEEKLY" && string.IsNullOrWhiteSpace(m.WeekdaysCsv))
                return "Pick at least one day of the week for the weekly schedule.";
            // An unchecked box means repeat mode. This check fails only when there is also no time
            // and the minutes are zero or less; for example, unchecked with 0 minutes but a time
            // entered passes.
            if ((m.Mode == "DAILY" || m.Mode == "WEEKLY") && !m.OccurOnceAtCheckBox && string.IsNullOrWhiteSpace(m.OccurOnceAtTime) && m.RepeatEveryMinutes <= 0)
                return "Please enter how often to repeat the schedule.";
            // With the box checked, the time of day is required.
            if ((m.Mode == "DAILY" || m.Mode == "WEEKLY") && m.OccurOnceAtCheckBox && string.IsNullOrWhiteSpace(m.OccurOnceAtTime))
                return "Please enter the time of day to run this schedule.";
            return "";
        }

        /// <summary>
        /// Maps the stored columns back onto the model. One RecurEverydays column holds either the
        /// day or the week interval, depending on Frequency.
        /// </summary>
        private static async Task<BackupScheduleModel?> LoadScheduleForJobAsync(SqlConnection cn, string jobId)
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 Frequency, StartDate, StartTime, RecurEverydays, Sch_DailyOrWeeklyOccurOnce_AtCheckBox, Sch_DailyOccurOnceAt_Time, Sch_DailyRepeatTask_At_IntervalMinute, Weekdays_Selected FROM [ScheduleDetailMaster] WHERE JobID = @JobID AND IsDataPullType = 0 AND IsDeleted = 0 ORDER BY CreateDateTime DESC", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            // A NULL Frequency is treated as DAILY.
            var mode = r["Frequency"] as string ?? "DAILY";
            var startDate = r["StartDate"] != DBNull.Value ? Convert.ToDateTime(r["StartDate"]) : (DateTime?)null;
            // A NULL interval becomes 1. For example, WEEKLY with 2 stored gives RecurEveryNWeek=2
            // and RecurEveryNDay=1.
            var recurN = r["RecurEverydays"] == DBNull.Value ? 1 : Convert.ToInt32(r["RecurEverydays"]);

            // The repeat minutes are stored as text by AddScheduleParams and parsed back here. A
            // NULL, non-string or unparseable value becomes 60.
            return new BackupScheduleModel
            {
                JobId = jobId,
                Mode = mode,
                StartDate = startDate?.ToString("yyyy-MM-dd"),
                StartTime = r["StartTime"] as string,
                RecurEveryNDay = mode == "DAILY" ? recurN : 1,
                RecurEveryNWeek = mode == "WEEKLY" ? recurN : 1,
                OccurOnceAtCheckBox = r["Sch_DailyOrWeeklyOccurOnce_AtCheckBox"] != DBNull.Value && Convert.ToBoolean(r["Sch_DailyOrWeeklyOccurOnce_AtCheckBox"]),
                OccurOnceAtTime = r["Sch_DailyOccurOnceAt_Time"] as string,
                RepeatEveryMinutes = int.TryParse(r["Sch_DailyRepeatTask_At_IntervalMinute"] as string, out var min) ? min : 60,
                WeekdaysCsv = r["Weekdays_Selected"] as string ?? ""
            };
        }

        /// <summary>
        /// ScheduleID is converted with ToString, so the tuple holds a string whatever the column's
        /// SQL type. (null, null) means the job has no active schedule.
        /// </summary>
        private static async Task<(string? id, string? name)> GetExistingScheduleAsync(SqlConnection cn, string jobId)
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 ScheduleID, ScheduleName FROM ScheduleDetailMaster WHERE JobID=@JobID AND IsDataPullType=0 AND IsDeleted=0 ORDER BY CreateDateTime DESC", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return (r["ScheduleID"].ToString(), r["ScheduleName"] as string);
            return (null, null);
        }

        private static async System.Threading.Tasks.Task UpsertScheduleRowAsync(SqlConnection cn, string jobId, BackupScheduleModel model, string? existingScheduleId, string scheduleName, string description)
        {
            // A new GUID is made only when no active row exists; otherwise the existing ID keys
            // the UPDATE.
            var scheduleId = existingScheduleId ?? Guid.NewGuid().ToString();
            // Intervals below 1 are raised to 1, so WEEKLY with RecurEveryNWeek=0 stores 1.
            var recurInterval = model.Mode == "WEEKLY" ? Math.Max(1, model.RecurEveryNWeek) : Math.Max(1, model.RecurEveryNDay);

            // The INSERT writes IsDataPullType and IsDeleted as literal 0 so the lookups in this
            // controller find the row. The UPDATE leaves JobID, CreateDateTime and IsDeleted
            // unchanged.
            if (existingScheduleId == null)
            {
                await using var cmd = new SqlCommand(@"INSERT INTO [ScheduleDetailMaster] ([ScheduleID],[JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency],[StartDate],[StartTime],[RecurEverydays],[Sch_DailyOrWeeklyOccurOnce_AtCheckBox],[Sch_DailyOccurOnceAt_Time],[Sch_DailyRepeatTask_AtCheckBox],[Sch_DailyRepeatTask_At_IntervalMinute],[Weekdays_Selected],[IsEnabled],[CreateDateTime],[IsDataPullType],[IsDeleted]) VALUES (@ScheduleID,@JobID,@ScheduleName,@ScheduleStartDateTime,@Sch_Description,@Frequency,@StartDate,@StartTime,@RecurEverydays,@OccurOnce,@OccurOnceAtTime,@RepeatAt,@RepeatMinutes,@Weekdays,@IsEnabled,@CreateDateTime,0,0)", cn);
                AddScheduleParams(cmd, scheduleId, jobId, model, scheduleName, description, recurInterval);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                await using var cmd = new SqlCommand(@"UPDATE [ScheduleDetailMaster] SET ScheduleName=@ScheduleName, ScheduleStartDateTime=@ScheduleStartDateTime, Sch_Description=@Sch_Description,Frequency=@Frequency, StartDate=@StartDate, StartTime=@StartTime, RecurEverydays=@RecurEverydays, Sch_DailyOrWeeklyOccurOnce_AtCheckBox=@OccurOnce,Sch_DailyOccurOnceAt_Time=@OccurOnceAtTime, Sch_DailyRepeatTask_AtCheckBox=@RepeatAt, Sch_DailyRepeatTask_At_IntervalMinute=@RepeatMinutes,Weekdays_Selected=@Weekdays, IsEnabled=@IsEnabled WHERE ScheduleID=@ScheduleID", cn);
                AddScheduleParams(cmd, scheduleId, jobId, model, scheduleName, description, recurInterval);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Shared by the INSERT and the UPDATE; the parameter names must match the placeholders in
        /// both statements.
        /// </summary>
        private static void AddScheduleParams(SqlCommand cmd, string scheduleId, string jobId, BackupScheduleModel model, string scheduleName, string description, int recurInterval)
        {
            // A null or unparseable StartDate is stored as NULL.
            DateTime? startDateVal = DateTime.TryParse(model.StartDate, out var sd) ? sd : null;
            cmd.Parameters.AddWithValue("@ScheduleID", scheduleId);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.Parameters.AddWithValue("@ScheduleName", scheduleName);
            // Records when the schedule was saved, not when it is configured to start.
            cmd.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@Sch_Description", description);
            cmd.Parameters.AddWithValue("@Frequency", model.Mode);
            cmd.Parameters.AddWithValue("@StartDate", (object?)startDateVal ?? DBNull.Value);
            // StartTime holds the one-time start for ONCE and the occur-at time for DAILY and
            // WEEKLY. LoadScheduleForJobAsync reads it back only into StartTime.
            cmd.Parameters.AddWithValue("@StartTime", model.Mode == "ONCE" ? (model.StartTime ?? "") : (model.OccurOnceAtTime ?? ""));
            cmd.Parameters.AddWithValue("@RecurEverydays", recurInterval);
            cmd.Parameters.AddWithValue("@OccurOnce", model.OccurOnceAtCheckBox);
            cmd.Parameters.AddWithValue("@OccurOnceAtTime", model.OccurOnceAtTime ?? "");
            // Stored as the inverse of OccurOnce, so exactly one of the two flags is true.
            cmd.Parameters.AddWithValue("@RepeatAt", !model.OccurOnceAtCheckBox);
            // Stored as text; LoadScheduleForJobAsync parses it back with int.TryParse.
            cmd.Parameters.AddWithValue("@RepeatMinutes", model.RepeatEveryMinutes.ToString());
            cmd.Parameters.AddWithValue("@Weekdays", model.WeekdaysCsv ?? "");
            cmd.Parameters.AddWithValue("@IsEnabled", true);
            cmd.Parameters.AddWithValue("@CreateDateTime", DateTime.Now);
        }

        /// <summary>
        /// Any mode other than ONCE or DAILY gets the weekly wording, which matches how
        /// RegisterIndexShrinkScheduleTask treats modes.
        /// </summary>
        private static string BuildScheduleDescription(BackupScheduleModel m)
        {
            return m.Mode switch
            {
                "ONCE" => $"Occurs once on {m.StartDate}, starting at {m.StartTime}.",
                "DAILY" => m.OccurOnceAtCheckBox
                    ? $"Occurs every {m.RecurEveryNDay} day(s), starting at {m.OccurOnceAtTime}."
                    : $"Occurs every {m.RecurEveryNDay} day(s), repeating every {m.RepeatEveryMinutes} minute(s).",
                _ => m.OccurOnceAtCheckBox
                    ? $"Occurs every {m.RecurEveryNWeek} week(s) on {m.WeekdaysCsv}, starting at {m.OccurOnceAtTime}."
                    : $"Occurs every {m.RecurEveryNWeek} week(s) on {m.WeekdaysCsv}, repeating every {m.RepeatEveryMinutes} minute(s)."
            };
        }

        /// <summary>
        /// Produces the job-name part of the task name: each character that is not a letter or
        /// digit becomes '_', and results longer than 50 characters are cut to 50.
        /// </summary>
        private static string SanitizeForTaskName(string s)
        {
            var sb = new StringBuilder();
            // char.IsLetterOrDigit also accepts non-Latin letters and digits, so those pass
            // through unchanged.
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            var t = sb.ToString();
            return t.Length > 50 ? t[..50] : t;
        }

        /// <summary>
        /// Builds a task that runs the console app with the job id as its only argument and adds
        /// one trigger chosen from Mode. It then tries SYSTEM, S4U and interactive principals in
        /// turn. Any outcome other than success is reported through warnings, not exceptions.
        /// </summary>
        private void RegisterIndexShrinkScheduleTask(string taskName, string jobId, BackupScheduleModel model, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(_consoleAppPath))
            {
                warnings.Add("Scheduled task not registered: ConsoleApplicationPath is not configured.");
                return;
            }

            try
            {
                // Connects to the local Task Scheduler; the service is disposed when the method
                // leaves the try block.
                using var ts = new TaskService();
                var def = ts.NewTask();
                def.RegistrationInfo.Description = "SQL Planner Index/Shrink schedule: " + taskName;
                // The job id is passed as the whole argument string, with no working directory
                // set.
                def.Actions.Add(new ExecAction(_consoleAppPath, jobId, null));

                if (model.Mode == "ONCE")
                {
                    // Joins date and time as "yyyy-MM-dd HH:mm" text. A missing StartTime uses
                    // 00:00, and unparseable text schedules the run five minutes from now.
                    var startAt = DateTime.TryParse($"{model.StartDate} {model.StartTime ?? "00:00"}", out var dt) ? dt : DateTime.Now.AddMinutes(5);
                    def.Triggers.Add(new TimeTrigger { StartBoundary = startAt });
                }
                else if (model.Mode == "DAILY")
                {
                    // The interval is clamped to at least 1 before the short cast.
                    var trigger = new DailyTrigger { DaysInterval = (short)Math.Max(1, model.RecurEveryNDay) };
                    if (model.OccurOnceAtCheckBox)
                    {
                        // A missing or unparseable time defaults to 22:00 today.
                        var time = TimeSpan.TryParse(model.OccurOnceAtTime, out var t) ? t : new TimeSpan(22, 0, 0);
                        trigger.StartBoundary = DateTime.Today.Add(time);
                    }
                    else
                    {
                        // Repeat mode starts now and fires every N minutes for 24 hours, with the
                        // daily trigger re-arming it; 30 minutes gives up to 48 runs a day.
                        trigger.StartBoundary = DateTime.Now;
                        trigger.Repetition.Interval = TimeSpan.FromMinutes(Math.Max(1, model.RepeatEveryMinutes));
                        trigger.Repetition.Duration = TimeSpan.FromHours(24);
                    }
                    def.Triggers.Add(trigger);
                }
                else // WEEKLY
                {
                    // Builds a day mask from three-letter codes, ignoring case and spaces; unknown
                    // codes add nothing.
                    DaysOfTheWeek mask = 0;
                    foreach (var d in (model.WeekdaysCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        mask |= d.Trim().ToUpperInvariant() switch
                        {
                            "SUN" => DaysOfTheWeek.Sunday,
                            "MON" => DaysOfTheWeek.Monday,
                            "TUE" => DaysOfTheWeek.Tuesday,
                            "WED" => DaysOfTheWeek.Wednesday,
                            "THU" => DaysOfTheWeek.Thursday,
                            "FRI" => DaysOfTheWeek.Friday,
                            "SAT" => DaysOfTheWeek.Saturday,
                            _ => 0
                        };
                    }
                    // If no code was recognized, the task runs on Sunday only.
                    if (mask == 0) mask = DaysOfTheWeek.Sunday;
                    // The constructor arguments are overridden by DaysOfWeek and WeeksInterval in
                    // the initializer.
                    var trigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1) { DaysOfWeek = mask, WeeksInterval = (short)Math.Max(1, model.RecurEveryNWeek) };
                    if (model.OccurOnceAtCheckBox)
                    {
                        // Same 22:00 default as the daily branch.
                        var time = TimeSpan.TryParse(model.OccurOnceAtTime, out var t) ? t : new TimeSpan(22, 0, 0);
                        trigger.StartBoundary = DateTime.Today.Add(time);
                    }
                    else
                    {
                        // Same 24-hour repetition window as the daily branch, re-armed on each
                        // selected weekday.
                        trigger.StartBoundary = DateTime.Now;
                        trigger.Repetition.Interval = TimeSpan.FromMinutes(Math.Max(1, model.RepeatEveryMinutes));
                        trigger.Repetition.Duration = TimeSpan.FromHours(24);
                    }
                    def.Triggers.Add(trigger);
                }

                // Try SYSTEM first, then S4U as the current user, and an interactive token only as a last resort.
                bool registered = false;
                try
                {
                    // The principal on the definition is set to match the account and logon type
                    // passed to RegisterTaskDefinition.
                    def.Principal.UserId = @"NT AUTHORITY\SYSTEM";
                    def.Principal.LogonType = TaskLogonType.ServiceAccount;
                    ts.RootFolder.RegisterTaskDefinition(taskName, def, TaskCreation.CreateOrUpdate, @"NT AUTHORITY\SYSTEM", null, TaskLogonType.ServiceAccount);
                    registered = true;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    // fall through to the S4U fallback below
                }
                // Computed once and used by both later attempts; on Windows it is the full
                // identity name of the process.
                var fallbackUser = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
                // Each fallback runs only when the one before it failed with the access-denied
                // filter. Any other exception skips the remaining attempts and goes to the outer
                // catch.
                if (!registered)
                {
                    try
                    {
                        def.Principal.UserId = fallbackUser;
                        def.Principal.LogonType = TaskLogonType.S4U; // unattended "log on as a batch job" -- works without an active desktop session
                        ts.RootFolder.RegisterTaskDefinition(taskName, def, TaskCreation.CreateOrUpdate, fallbackUser, null, TaskLogonType.S4U);
                        registered = true;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    {
                        // fall through to the interactive fallback below
                    }
                }
                if (!registered)
                {
                    // Last-resort only: an interactive task silently never fires unless that exact user is
                    // logged into an active desktop session -- flag this clearly so it isn't mistaken for a
                    // "real" unattended registration.
                    def.Principal.UserId = fallbackUser;
                    // This is the only path that registers and still warns, because the task
                    // depends on the account's desktop session.
                    def.Principal.LogonType = TaskLogonType.InteractiveToken;
                    // If this last attempt throws, the outer catch turns it into a warning.
                    ts.RootFolder.RegisterTaskDefinition(taskName, def, TaskCreation.CreateOrUpdate, fallbackUser, null, TaskLogonType.InteractiveToken);
                    warnings.Add($"Scheduled, but only reliably: this server process isn't elevated enough to register an unattended (SYSTEM/S4U) task, so it fell back to running as '{fallbackUser}' -- it will only actually fire while that account stays logged into an active desktop session on this machine. Run the app elevated, or grant that account the \"Log on as a batch job\" right, for it to run unattended.");
                }
            }
            catch (Exception ex)
            {
                // Catches building errors and non-access-denied failures of any attempt. Nothing
                // is rethrown, so SaveSchedule still writes the schedule row.
                warnings.Add("Scheduled task registration failed: " + ex.Message + " (run elevated to register under SYSTEM).");
                _logger.LogWarning(ex, "RegisterIndexShrinkScheduleTask failed for {TaskName}", taskName);
            }
        }
    }
}
