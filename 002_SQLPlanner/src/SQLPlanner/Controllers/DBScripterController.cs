/*
 * Runs a server-to-job wizard and a set of schedule endpoints. Connect checks the credentials by
 * listing databases through IDBScripterService, then stores them as JSON in session. GetTables and
 * Save read that session state back, so Connect has to succeed first, and Save clears the state
 * once it has saved. SaveSchedule validates the posted model, confirms the job exists, removes the
 * job's current Windows task, registers a new one and then inserts or updates the latest
 * ScheduleDetailMaster row. The schedule helpers are internal static methods that take all their
 * inputs as parameters and share no instance state.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// DB Scripter — new-job wizard: connect to a server -> list its databases -> list that
/// database's tables -> save a new job. The job's single schedule is kept as one
/// ScheduleDetailMaster row (IsDataPullType=0) plus a matching Windows scheduled task.
/// </summary>
[Authorize]
public class DBScripterController : Controller
{
    /// <summary>
    /// Session key for the serialized DBScripterConnectState. Connect writes it, GetConnectState
    /// reads it and a successful Save removes it.
    /// </summary>
    private const string ConnectSessionKey = "DBScripter_Connect";

    private readonly IDBScripterService _service;
    private readonly ILogger<DBScripterController> _logger;
    /// <summary>
    /// Connection string for the planner's own database, which holds JobMaster and
    /// ScheduleDetailMaster. The wizard's target server is reached through the session state
    /// instead.
    /// </summary>
    private readonly string _plannerCs;
    /// <summary>
    /// Path of the executable that registered tasks run. It may be null; registration then adds a
    /// warning instead of failing the save.
    /// </summary>
    private readonly string? _consoleAppPath;

    /// <summary>
    /// Passed only on the success responses of Connect and GetTables; the error responses use the
    /// default serializer settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public DBScripterController(IDBScripterService service, ILogger<DBScripterController> logger, IConfiguration configuration)
    {
        _service = service;
        _logger = logger;
        // A missing connection string fails construction, so every action fails rather than
        // running without a planner database.
        _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _consoleAppPath = configuration["ConsoleApplicationPath"];
    }

    [HttpGet]
    public IActionResult Index() => View();

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Connect([FromBody] DBScripterConnectRequest req)
    {
        // The class-level Authorize attribute only requires a signed-in user, so the Admin role is
        // checked inside each mutating action.
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: you do not have permission to perform this action." });

        // Only server and user name are required; an empty or null password is allowed and becomes
        // "".
        if (string.IsNullOrWhiteSpace(req.ServerName) || string.IsNullOrWhiteSpace(req.UserId))
            return StatusCode(400, new { error = "Server and SQL user name are required." });

        // Server and user are trimmed, and a blank default database falls back to "master"; for
        // example, DefaultDb "  " becomes "master".
        var conn = new DBScripterConnectState
        {
            Server = req.ServerName.Trim(),
            UserId = req.UserId.Trim(),
            Password = req.Password ?? "",
            DefaultDb = string.IsNullOrWhiteSpace(req.DefaultDb) ? "master" : req.DefaultDb.Trim()
        };

        try
        {
            // Listing databases serves as the connection test. If it throws, the session is not
            // written and any earlier connection state stays as it was.
            var databases = await _service.GetDatabasesAsync(conn);

            // The whole state, password included, is serialized into session so later requests can
            // reconnect without the client resending credentials.
            HttpContext.Session.SetString(ConnectSessionKey, JsonSerializer.Serialize(conn));
            return Json(new { success = true, databases }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DBScripter connect failed for server {Server}.", req.ServerName);
            // Failures come back as HTTP 200 with success=false and the exception message, not as
            // an error status code.
            return Json(new { success = false, error = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> GetTables([FromBody] string dbName)
    {
        // No role check here: any signed-in user who holds connection state in session can list
        // tables.
        var conn = GetConnectState();
        // A missing session returns status 400, while a blank database name returns 200 with
        // success=false.
        if (conn is null) return StatusCode(400, new { error = "Not connected. Please connect to a server first." });
        if (string.IsNullOrWhiteSpace(dbName)) return Json(new { success = false, error = "Select a database first." });

        try
        {
            var tables = await _service.GetTablesAsync(conn, dbName);
            return Json(new { success = true, tables }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DBScripter GetTables failed for database {DbName}.", dbName);
            return Json(new { success = false, error = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save([FromBody] DBScripterSaveRequest model)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: you do not have permission to perform this action." });

        var conn = GetConnectState();
        // Save reports problems under "message", where Connect and GetTables use "error".
        if (conn is null) return Json(new { success = false, message = "Not connected. Please connect to a server first." });
        if (string.IsNullOrWhiteSpace(model.DbName)) return Json(new { success = false, message = "Select a database first." });
        if (string.IsNullOrWhiteSpace(model.JobName)) return Json(new { success = false, message = "Job Name is required." });

        try
        {
            await _service.SaveJobAsync(conn, model);
            // The session is cleared only after the service call succeeds, so after a failure the
            // user can retry without reconnecting.
            HttpContext.Session.Remove(ConnectSessionKey);
            // The redirect points at the job list page with a fragment, which the client is
            // expected to follow.
            return Json(new { success = true, redirect = Url.Action("Index", "MonitoredJobList") + "#Maintenance_Jobs" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DBScripter save failed for server {Server}.", conn.Server);
            return Json(new { success = false, message = ex.Message });
        }
    }

    private DBScripterConnectState? GetConnectState()
    {
        var json = HttpContext.Session.GetString(ConnectSessionKey);
        // A missing or empty session value yields null, which callers treat as not connected.
        return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<DBScripterConnectState>(json);
    }

    [HttpGet]
    public async Task<IActionResult> GetSchedule(string jobId)
    {
        await using var cn = new SqlConnection(_plannerCs);
        await cn.OpenAsync();
        var model = await LoadScheduleForJobAsync(cn, jobId);
        if (model is null) return Json(new { success = true, configured = false });

        // The anonymous object takes its property names from the model members. WeekdaysSelected
        // splits the CSV and drops empty entries, so "MON,WED," becomes ["MON","WED"].
        return Json(new
        {
            success = true,
            configured = true,
            model.Mode,
            model.StartDate,
            model.StartTime,
            model.RecurEveryNDay,
            model.RecurEveryNWeek,
            model.OccurOnceAtCheckBox,
            model.OccurOnceAtTime,
            model.RepeatEveryMinutes,
            WeekdaysSelected = (model.WeekdaysCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveSchedule(BackupScheduleModel model)
    {
        if (!User.IsInRole("Admin"))
            return Json(new { success = false, message = "Read-Only Access: you do not have permission to perform this action." });

        if (string.IsNullOrWhiteSpace(model.JobId))
            return Json(new { success = false, message = "Missing job id." });

        // ValidateSchedule signals success with an empty string, not null.
        var validationError = ValidateSchedule(model);
        if (validationError != "")
            return Json(new { success = false, message = validationError });

        // Collects non-fatal problems from task registration. The save still reports success, with
        // the warnings appended to the message.
        var warnings = new List<string>();
        await using var cn = new SqlConnection(_plannerCs);
        await cn.OpenAsync();

        string schedJobName;
        // Confirms the job exists with this job type and is not deleted before any task is
        // touched. Its name also feeds the new task name.
        await using (var nameCmd = new SqlCommand("SELECT JobName FROM JobMaster WHERE JobID=@JobID AND JobType=11 AND IsDeleted=0", cn))
        {
            nameCmd.Parameters.AddWithValue("@JobID", model.JobId);
            var jobNameObj = await nameCmd.ExecuteScalarAsync();
            if (jobNameObj is null)
                return Json(new { success = false, message = "DB Scripter job not found." });
            schedJobName = jobNameObj.ToString() ?? "";
        }

        // The existing ID decides between UPDATE and INSERT, and the existing name identifies the
        // Windows task to remove.
        var (existingScheduleId, existingScheduleName) = await GetExistingScheduleAsync(cn, model.JobId);

        if (!string.IsNullOrEmpty(existingScheduleName))
        {
            // Each save builds a new timestamped task name, so CreateOrUpdate would not replace
            // the old task; it is stopped and deleted explicitly here.
            ScheduledTaskHelper.StopRunningTask(existingScheduleName);
            ScheduledTaskHelper.DeleteTask(existingScheduleName);
        }

        // Example: job "Nightly Script #1" gives "SQLMaint_DBScript_Nightly_Script__1_" followed
        // by a 14-digit local timestamp.
        var taskName = $"SQLMaint_DBScript_{SanitizeForTaskName(schedJobName)}_{DateTime.Now:yyyyMMddHHmmss}";
        var description = BuildScheduleDescription(model);

        // Runs before the database write and turns its own failures into warnings, so the row is
        // saved even if no task was registered.
        RegisterDBScripterScheduleTask(_consoleAppPath, _logger, taskName, model.JobId, model, warnings);

        // The row's ScheduleName now holds the new task name, which lets the next save or delete
        // find and remove that task.
        await UpsertScheduleRowAsync(cn, model.JobId, model, existingScheduleId, taskName, description);

        return Json(new
        {
            success = true,
            message = $"Schedule saved: {description}" + (warnings.Count > 0 ? $" ({string.Join(" ", warnings)})" : "")
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteSchedule(string jobId)
    {
        if (!User.IsInRole("Admin"))
            return Json(new { success = false, message = "Read-Only Access: you do not have permission to perform this action." });

        await using var cn = new SqlConnection(_plannerCs);
        await cn.OpenAsync();

        string? scheduleName;
        // Same "latest active row" lookup as GetExistingScheduleAsync, but only the task name is
        // needed here.
        await using (var cmd = new SqlCommand("SELECT TOP 1 ScheduleName FROM ScheduleDetailMaster WHERE JobID=@JobID AND IsDataPullType=0 AND IsDeleted=0 ORDER BY CreateDateTime DESC", cn))
        {
            cmd.Parameters.AddWithValue("@JobID", jobId);
            // The as-cast yields null both when no row exists and when the column is DBNull, and
            // either way no task is removed.
            scheduleName = await cmd.ExecuteScalarAsync() as string;
        }

        if (!string.IsNullOrEmpty(scheduleName))
        {
            ScheduledTaskHelper.StopRunningTask(scheduleName);
            ScheduledTaskHelper.DeleteTask(scheduleName);
        }

        // Physically deletes every non-pull schedule row for the job, including rows already
        // flagged deleted, although only the latest row's task was stopped and removed above.
        await using (var cmd = new SqlCommand("DELETE FROM ScheduleDetailMaster WHERE JobID=@JobID AND IsDataPullType=0", cn))
        {
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await cmd.ExecuteNonQueryAsync();
        }

        return Json(new { success = true, message = "Schedule removed." });
    }

    #region Schedule helpers
    // BackupJobController saves its job's schedule through these too.

    internal static string ValidateSchedule(BackupScheduleModel m)
    {
        // Mode is compared case-sensitively with ONCE, DAILY and WEEKLY, and a value matching none
        // of them passes every check.
        if (m.Mode == "ONCE" && (string.IsNullOrWhiteSpace(m.StartDate) || string.IsNullOrWhiteSpace(m.StartTime)))
            return "Please pick a date and time for the one-time schedule.";
        if (m.Mode == "WEEKLY" && string.IsNullOrWhiteSpace(m.WeekdaysCsv))
            return "Pick at least one day of the week for the weekly schedule.";
        // A repeat interval is demanded only when the time-of-day box is off and no time was
        // entered. For DAILY with RepeatEveryMinutes 0 this returns the error; with 15 it passes.
        if ((m.Mode is "DAILY" or "WEEKLY") && !m.OccurOnceAtCheckBox && string.IsNullOrWhiteSpace(m.OccurOnceAtTime) && m.RepeatEveryMinutes <= 0)
            return "Please enter how often to repeat the schedule.";
        if ((m.Mode is "DAILY" or "WEEKLY") && m.OccurOnceAtCheckBox && string.IsNullOrWhiteSpace(m.OccurOnceAtTime))
            return "Please enter the time of day to run this schedule.";
        // An empty string means valid; callers compare against "".
        return "";
    }

    /// <summary>
    /// Maps the latest active non-pull row back into the form model, and returns null when the job
    /// has no such row.
    /// </summary>
    private static async Task<BackupScheduleModel?> LoadScheduleForJobAsync(SqlConnection cn, string jobId)
    {
        await using var cmd = new SqlCommand(
            @"SELECT TOP 1 Frequency, StartDate, StartTime,
                         RecurEverydays,
                         Sch_DailyOrWeeklyOccurOnce_AtCheckBox, Sch_DailyOccurOnceAt_Time,
                         Sch_DailyRepeatTask_At_IntervalMinute, Weekdays_Selected
              FROM [ScheduleDetailMaster]
              WHERE JobID = @JobID AND IsDataPullType = 0 AND IsDeleted = 0
              ORDER BY CreateDateTime DESC", cn);
        cmd.Parameters.AddWithValue("@JobID", jobId);

        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;

        // A null Frequency is treated as DAILY, and that choice also decides which interval field
        // receives RecurEverydays.
        var freq = r["Frequency"] as string ?? "DAILY";
        DateTime? startDate = r["StartDate"] is not DBNull ? Convert.ToDateTime(r["StartDate"]) : null;
        // One column stores both intervals. A null value reads as 1; for WEEKLY with 2,
        // RecurEveryNWeek becomes 2 and RecurEveryNDay stays 1.
        var recurInterval = r["RecurEverydays"] is DBNull ? 1 : Convert.ToInt32(r["RecurEverydays"]);

        return new BackupScheduleModel
        {
            JobId = jobId,
            Mode = freq,
            StartDate = startDate?.ToString("yyyy-MM-dd"),
            StartTime = r["StartTime"] as string,
            RecurEveryNDay = freq == "DAILY" ? recurInterval : 1,
            RecurEveryNWeek = freq == "WEEKLY" ? recurInterval : 1,
            OccurOnceAtCheckBox = r["Sch_DailyOrWeeklyOccurOnce_AtCheckBox"] is not DBNull && Convert.ToBoolean(r["Sch_DailyOrWeeklyOccurOnce_AtCheckBox"]),
            OccurOnceAtTime = r["Sch_DailyOccurOnceAt_Time"] as string,
            RepeatEveryMinutes = int.TryParse(r["Sch_DailyRepeatTask_At_IntervalMinute"] as string, out var iv) ? iv : 60,
            WeekdaysCsv = r["Weekdays_Selected"] as string ?? ""
        };
    }

    /// <summary>
    /// Only the most recent schedule row for the job is surfaced as "the schedule".
    /// </summary>
    private static async Task<(string? ScheduleId, string? ScheduleName)> GetExistingScheduleAsync(SqlConnection cn, string jobId)
    {
        await using var cmd = new SqlCommand(
            @"SELECT TOP 1 ScheduleID, ScheduleName
              FROM ScheduleDetailMaster
              WHERE JobID=@JobID AND IsDataPullType=0 AND IsDeleted=0
              ORDER BY CreateDateTime DESC", cn);
        cmd.Parameters.AddWithValue("@JobID", jobId);

        await using var r = await cmd.ExecuteReaderAsync();
        // ScheduleID is converted with ToString, while a DBNull ScheduleName becomes null. No row
        // gives (null, null), which leads the caller to insert.
        return await r.ReadAsync() ? (r["ScheduleID"].ToString(), r["ScheduleName"] as string) : (null, null);
    }

    internal static async Task UpsertScheduleRowAsync(SqlConnection cn, string jobId, BackupScheduleModel model, string? existingScheduleId, string scheduleName, string description)
    {
        // On update the existing ID is reused so the UPDATE's WHERE clause matches; otherwise a
        // new GUID string becomes the key.
        var scheduleId = existingScheduleId ?? Guid.NewGuid().ToString();
        // Only the interval for the chosen mode is stored, clamped to at least 1; for example,
        // WEEKLY with RecurEveryNWeek 0 stores 1.
        var recurInterval = model.Mode == "WEEKLY" ? Math.Max(1, model.RecurEveryNWeek) : Math.Max(1, model.RecurEveryNDay);

        if (existingScheduleId is null)
        {
            await using var cmd = new SqlCommand(
                @"INSERT INTO [ScheduleDetailMaster] ([ScheduleID],[JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency],[StartDate],[StartTime],[RecurEverydays],[Sch_DailyOrWeeklyOccurOnce_AtCheckBox],[Sch_DailyOccurOnceAt_Time],[Sch_DailyRepeatTask_AtCheckBox],[Sch_DailyRepeatTask_At_IntervalMinute],[Weekdays_Selected],[IsEnabled],[CreateDateTime],[IsDataPullType],[IsDeleted])
                  VALUES (@ScheduleID,@JobID,@ScheduleName,@ScheduleStartDateTime,@Sch_Description,@Frequency,@StartDate,@StartTime,@RecurEverydays,@OccurOnce,@OccurOnceAtTime,@RepeatAt,@RepeatMinutes,@Weekdays,@IsEnabled,@CreateDateTime,0,0)", cn);
            AddScheduleParams(cmd, scheduleId, jobId, model, scheduleName, description, recurInterval);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // @JobID and @CreateDateTime are added but not referenced here, so the row keeps its
            // job and creation time, and with it its ordering among rows.
            await using var cmd = new SqlCommand(
                @"UPDATE [ScheduleDetailMaster]
                  SET ScheduleName=@ScheduleName, ScheduleStartDateTime=@ScheduleStartDateTime, Sch_Description=@Sch_Description,
                      Frequency=@Frequency, StartDate=@StartDate, StartTime=@StartTime, RecurEverydays=@RecurEverydays,
                      Sch_DailyOrWeeklyOccurOnce_AtCheckBox=@OccurOnce, Sch_DailyOccurOnceAt_Time=@OccurOnceAtTime,
                      Sch_DailyRepeatTask_AtCheckBox=@RepeatAt, Sch_DailyRepeatTask_At_IntervalMinute=@RepeatMinutes,
                      Weekdays_Selected=@Weekdays, IsEnabled=@IsEnabled
                  WHERE ScheduleID=@ScheduleID", cn);
            AddScheduleParams(cmd, scheduleId, jobId, model, scheduleName, description, recurInterval);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private static void AddScheduleParams(SqlCommand cmd, string scheduleId, string jobId, BackupScheduleModel model, string scheduleName, string description, int recurInterval)
    {
        // An unparseable or missing start date is stored as NULL rather than rejected.
        DateTime? startDate = DateTime.TryParse(model.StartDate, out var sd) ? sd : null;
        cmd.Parameters.AddWithValue("@ScheduleID", scheduleId);
        cmd.Parameters.AddWithValue("@JobID", jobId);
        cmd.Parameters.AddWithValue("@ScheduleName", scheduleName);
        // Records when the schedule was saved, not when it first runs.
        cmd.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now);
        cmd.Parameters.AddWithValue("@Sch_Description", description);
        cmd.Parameters.AddWithValue("@Frequency", model.Mode);
        cmd.Parameters.AddWithValue("@StartDate", (object?)startDate ?? DBNull.Value);
        // For ONCE the StartTime column holds the one-time start; for other modes it copies the
        // time-of-day value.
        cmd.Parameters.AddWithValue("@StartTime", model.Mode == "ONCE" ? (model.StartTime ?? "") : (model.OccurOnceAtTime ?? ""));
        cmd.Parameters.AddWithValue("@RecurEverydays", recurInterval);
        cmd.Parameters.AddWithValue("@OccurOnce", model.OccurOnceAtCheckBox);
        cmd.Parameters.AddWithValue("@OccurOnceAtTime", model.OccurOnceAtTime ?? "");
        // Always the inverse of the time-of-day checkbox, so exactly one of the two flags is
        // stored as true.
        cmd.Parameters.AddWithValue("@RepeatAt", !model.OccurOnceAtCheckBox);
        // Stored as a string, which LoadScheduleForJobAsync parses back with a fallback of 60.
        cmd.Parameters.AddWithValue("@RepeatMinutes", model.RepeatEveryMinutes.ToString());
        cmd.Parameters.AddWithValue("@Weekdays", model.WeekdaysCsv ?? "");
        cmd.Parameters.AddWithValue("@IsEnabled", true);
        cmd.Parameters.AddWithValue("@CreateDateTime", DateTime.Now);
    }

    /// <summary>
    /// Human-readable summary, stored as the schedule's description.
    /// </summary>
    internal static string BuildScheduleDescription(BackupScheduleModel m)
    {
        // Any mode other than ONCE or DAILY falls through to the weekly wording.
        if (m.Mode == "ONCE")
            return $"Occurs once on {m.StartDate}, starting at {m.StartTime}.";
        if (m.Mode == "DAILY")
            return m.OccurOnceAtCheckBox
                ? $"Occurs every {m.RecurEveryNDay} day(s), starting at {m.OccurOnceAtTime}."
                : $"Occurs every {m.RecurEveryNDay} day(s), repeating every {m.RepeatEveryMinutes} minute(s).";
        return m.OccurOnceAtCheckBox
            ? $"Occurs every {m.RecurEveryNWeek} week(s) on {m.WeekdaysCsv}, starting at {m.OccurOnceAtTime}."
            : $"Occurs every {m.RecurEveryNWeek} week(s) on {m.WeekdaysCsv}, repeating every {m.RepeatEveryMinutes} minute(s).";
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '_', so "a-b c" becomes "a_b_c".
    /// </summary>
    internal static string SanitizeForTaskName(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        var cleaned = sb.ToString();
        // Capped at 50 characters, which bounds the job-name part of the task name.
        return cleaned.Length > 50 ? cleaned[..50] : cleaned;
    }

    internal static void RegisterDBScripterScheduleTask(string? consoleAppPath, ILogger logger, string taskName, string jobId, BackupScheduleModel model, List<string> warnings)
    {
        // Without an executable path there is nothing to run, so the method warns and returns
        // before touching the Task Scheduler.
        if (string.IsNullOrWhiteSpace(consoleAppPath))
        {
            warnings.Add("Scheduled task not registered: ConsoleApplicationPath is not configured.");
            return;
        }

        try
        {
            // Connects to the local Task Scheduler. The using declaration disposes it when the
            // method exits, including on the error paths.
            using var ts = new Microsoft.Win32.TaskScheduler.TaskService();
            var task = ts.NewTask();
            task.RegistrationInfo.Description = "SQL Planner DB Scripter schedule: " + taskName;

            // The job ID is the sole command-line argument given to the console application.
            task.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(consoleAppPath, jobId, null));

            if (model.Mode == "ONCE")
            {
                // Date and time are combined into one string before parsing. If the result does
                // not parse, the task starts five minutes from now instead of failing.
                DateTime startDate = DateTime.TryParse(model.StartDate + " " + (model.StartTime ?? "00:00"), out var d) ? d : DateTime.Now.AddMinutes(5);
                task.Triggers.Add(new Microsoft.Win32.TaskScheduler.TimeTrigger { StartBoundary = startDate });
            }
            else if (model.Mode == "DAILY")
            {
                // DaysInterval replaces the constructor's interval of 1 and is clamped to at least
                // 1.
                var trig = new Microsoft.Win32.TaskScheduler.DailyTrigger((short)1) { DaysInterval = (short)Math.Max(1, model.RecurEveryNDay) };
                if (model.OccurOnceAtCheckBox)
                {
                    // An unparseable time falls back to 22:00, and the first run is set for today
                    // at that time.
                    TimeSpan t = TimeSpan.TryParse(model.OccurOnceAtTime, out var pt) ? pt : new TimeSpan(22, 0, 0);
                    trig.StartBoundary = DateTime.Today.Add(t);
                }
                else
                {
                    // In repeat mode the trigger starts now and repeats every N minutes (at least
                    // 1) for 24 hours within each daily occurrence.
                    trig.StartBoundary = DateTime.Now;
                    trig.Repetition.Interval = TimeSpan.FromMinutes(Math.Max(1, model.RepeatEveryMinutes));
                    trig.Repetition.Duration = TimeSpan.FromHours(24);
                }
                task.Triggers.Add(trig);
            }
            else
            {
                // Weekday flags are OR-ed together. Tokens are trimmed and upper-cased, so "
                // mon,fri" gives Monday|Friday, and unknown tokens add nothing.
                Microsoft.Win32.TaskScheduler.DaysOfTheWeek days = 0;
                foreach (var d in (model.WeekdaysCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    days |= d.Trim().ToUpperInvariant() switch
                    {
                        "SUN" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Sunday,
                        "MON" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Monday,
                        "TUE" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Tuesday,
                        "WED" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Wednesday,
                        "THU" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Thursday,
                        "FRI" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Friday,
                        "SAT" => Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Saturday,
                        _ => 0
                    };
                }
                // If no token matched, the task defaults to Sundays rather than having no days.
                if (days == 0) days = Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Sunday;

                // The Sunday passed to the constructor is overwritten by DaysOfWeek; WeeksInterval
                // is clamped to at least 1.
                var trig = new Microsoft.Win32.TaskScheduler.WeeklyTrigger(Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Sunday, (short)1)
                {
                    DaysOfWeek = days,
                    WeeksInterval = (short)Math.Max(1, model.RecurEveryNWeek)
                };
                if (model.OccurOnceAtCheckBox)
                {
                    TimeSpan t = TimeSpan.TryParse(model.OccurOnceAtTime, out var pt) ? pt : new TimeSpan(22, 0, 0);
                    trig.StartBoundary = DateTime.Today.Add(t);
                }
                else
                {
                    trig.StartBoundary = DateTime.Now;
                    trig.Repetition.Interval = TimeSpan.FromMinutes(Math.Max(1, model.RepeatEveryMinutes));
                    trig.Repetition.Duration = TimeSpan.FromHours(24);
                }
                task.Triggers.Add(trig);
            }

            // Set once any registration succeeds. The attempts run in order: SYSTEM first, then
            // S4U as the current user, then an interactive token.
            var systemRegistered = false;
            // Only access-denied failures are caught here; any other exception goes to the outer
            // catch and becomes a warning.
            try
            {
                task.Principal.UserId = @"NT AUTHORITY\SYSTEM";
                task.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.ServiceAccount;
                ts.RootFolder.RegisterTaskDefinition(
                    taskName,
                    task,
                    Microsoft.Win32.TaskScheduler.TaskCreation.CreateOrUpdate,
                    @"NT AUTHORITY\SYSTEM", null,
                    Microsoft.Win32.TaskScheduler.TaskLogonType.ServiceAccount, null);
                systemRegistered = true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            {
                // Not elevated -- fall through to the per-user fallback below rather than failing outright.
            }

            // The account the server process runs as, which the S4U and interactive-token
            // fallbacks register under.
            var userName = OperatingSystem.IsWindows()
                ? System.Security.Principal.WindowsIdentity.GetCurrent().Name
                : Environment.UserName;

            if (!systemRegistered)
            {
                try
                {
                    task.Principal.UserId = userName;
                    task.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.S4U;
                    ts.RootFolder.RegisterTaskDefinition(
                        taskName,
                        task,
                        Microsoft.Win32.TaskScheduler.TaskCreation.CreateOrUpdate,
                        userName, null,
                        Microsoft.Win32.TaskScheduler.TaskLogonType.S4U, null);
                    systemRegistered = true;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    // S4U needs "Log on as a batch job" granted to the account; if that is denied too,
                    // the interactive-token fallback below is used.
                }
            }

            // This last attempt has no catch of its own, so if it fails the outer catch records
            // the failure.
            if (!systemRegistered)
            {
                task.Principal.UserId = userName;
                task.Principal.LogonType = Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken;
                ts.RootFolder.RegisterTaskDefinition(
                    taskName,
                    task,
                    Microsoft.Win32.TaskScheduler.TaskCreation.CreateOrUpdate,
                    userName, null,
                    Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken, null);

                // Registration succeeded here, but the task only fires while that user is logged
                // on, so the caller is warned.
                warnings.Add($"Scheduled, but only reliably: this server process isn't elevated enough to register an unattended (SYSTEM/S4U) task, so it fell back to running as '{userName}' -- it will only actually fire while that account stays logged into an active desktop session on this machine. Run the app elevated, or grant that account the \"Log on as a batch job\" right, for it to run unattended.");
            }
        }
        catch (Exception ex)
        {
            // Every failure becomes a warning and a log entry; the method never throws back to
            // SaveSchedule.
            warnings.Add("Scheduled task registration failed: " + ex.Message + " (run elevated to register under SYSTEM).");
            logger.LogWarning(ex, "RegisterDBScripterScheduleTask failed for {TaskName}", taskName);
        }
    }

    #endregion
}
