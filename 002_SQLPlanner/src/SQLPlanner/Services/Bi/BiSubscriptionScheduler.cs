using Microsoft.Extensions.Configuration;
using Microsoft.Win32.TaskScheduler;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Registers/removes the Windows Scheduled Task that fires one report subscription at its scheduled time. The task runs the configured
/// runner executable with an action argument so that the subscription is executed (see <see cref="BiSubscriptionRunner"/>).
/// </summary>
/// <remarks>
/// Task naming: <c>SQLMaint_BIReportSubscription_{id}</c>. Failure to create the task is surfaced to the caller.
/// </remarks>
public class BiSubscriptionScheduler
{
    private readonly string? _exePath;
    private readonly BiSubscriptionService _subscriptions;
    private readonly ILogger<BiSubscriptionScheduler> _logger;

    public BiSubscriptionScheduler(IConfiguration configuration, BiSubscriptionService subscriptions, ILogger<BiSubscriptionScheduler> logger)
    {
        // A missing key is only reported when ScheduleAsync runs, so construction never fails on
        // it.
        _exePath = configuration["Bi:ReportRunnerPath"];
        _subscriptions = subscriptions;
        _logger = logger;
    }

    /// <summary>
    /// ScheduleAsync and Unschedule both derive the name from the id alone, which is what lets
    /// Unschedule find the task.
    /// </summary>
    public static string TaskNameFor(int subscriptionId) => "SQLMaint_BIReportSubscription_" + subscriptionId;

    /// <summary>
    /// Creates (or replaces) the scheduled task for this subscription and returns the task name. Throws if the runner exe path isn't configured or
    /// if Windows Scheduler refuses the registration.
    /// </summary>
    public async Task<string> ScheduleAsync(BiSubscription sub)
    {
        if (string.IsNullOrWhiteSpace(_exePath))
            throw new InvalidOperationException("Config key 'Bi:ReportRunnerPath' is not set -- cannot register a scheduled task.");

        var taskName = TaskNameFor(sub.SubscriptionId);
        // The id is the only per-subscription data the task carries. The recipients and parameters
        // are read from the row when it fires.
        var arguments = "BIReport_Subscription|" + sub.SubscriptionId;
        var time = ParseTime(sub.ScheduleTime);

        using var ts = new TaskService();
        var td = ts.NewTask();
        td.RegistrationInfo.Description = $"SQL Planner BI subscription #{sub.SubscriptionId} ({sub.DashboardTitle})";
        td.Actions.Add(new ExecAction(_exePath, arguments, null));
        td.Triggers.Add(BuildTrigger(sub, time));

        // Register under the SYSTEM service account first; fall back to the process identity if Windows refuses.
        try
        {
            // Only access-denial failures, recognised by exception type, HResult or message text,
            // fall back. Any other registration error propagates to the caller.
            td.Principal.UserId = @"NT AUTHORITY\SYSTEM";
            td.Principal.LogonType = TaskLogonType.ServiceAccount;
            ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, @"NT AUTHORITY\SYSTEM", null, TaskLogonType.ServiceAccount, null);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
        {
            // The current identity couldn't register a SYSTEM-account task. Fall back to the process identity so the schedule still works.
            var fallbackUser = OperatingSystem.IsWindows()
                ? System.Security.Principal.WindowsIdentity.GetCurrent().Name
                : Environment.UserName;
            td.Principal.UserId = fallbackUser;
            // With an interactive token, the task runs only while that user is logged on.
            td.Principal.LogonType = TaskLogonType.InteractiveToken;
            ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, fallbackUser, null, TaskLogonType.InteractiveToken, null);
        }

        // The name is stored only after one of the registrations succeeded.
        await _subscriptions.SetTaskNameAsync(sub.SubscriptionId, taskName);
        return taskName;
    }

    /// <summary>Removes the scheduled task for this subscription. Safe to call when no task exists.</summary>
    public void Unschedule(int subscriptionId)
    {
        try
        {
            using var ts = new TaskService();
            var name = TaskNameFor(subscriptionId);
            // Errors here are logged and never thrown, so removing a subscription is not blocked
            // by the scheduler.
            if (ts.RootFolder.AllTasks.Any(t => t.Name == name)) ts.RootFolder.DeleteTask(name, exceptionOnNotExists: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unschedule BI subscription {Id} (best-effort).", subscriptionId);
        }
    }

    // -- helpers --

    private static TimeSpan ParseTime(string? scheduleTime)
    {
        if (!string.IsNullOrWhiteSpace(scheduleTime))
        {
            var s = scheduleTime.Trim();
            // "HH:mm" input gets seconds appended, so "07:30" becomes "07:30:00". Blank or
            // unparseable input falls through to the default.
            if (s.Length == 5) s += ":00";
            if (TimeSpan.TryParse(s, out var t)) return t;
        }
        // Default to two minutes from now if nothing sensible was supplied.
        return DateTime.Now.AddMinutes(2).TimeOfDay;
    }

    /// <summary>
    /// Builds the Task Scheduler trigger for a subscription.
    /// </summary>
    private static Trigger BuildTrigger(BiSubscription sub, TimeSpan time)
    {
        var today = DateTime.Today;
        var boundary = today.Add(time);

        // Matching ignores case. Null and unknown types both schedule daily.
        switch ((sub.ScheduleType ?? "Daily").ToUpperInvariant())
        {
            // Ignores the scheduled time and starts one minute from now. A null interval means 15
            // and anything below 1 means 1.
            case "MINUTE":
                // Repeating every N minutes, indefinitely.
                return new TimeTrigger
                {
                    StartBoundary = DateTime.Now.AddMinutes(1),
                    Repetition = { Interval = TimeSpan.FromMinutes(Math.Max(1, sub.IntervalMinutes ?? 15)) }
                };

            // A null or sub-1 interval becomes 1.
            case "HOURLY":
                // Starts at the scheduled time and repeats every N hours.
                return new TimeTrigger
                {
                    StartBoundary = boundary,
                    Repetition = { Interval = TimeSpan.FromHours(Math.Max(1, sub.IntervalMinutes ?? 1)) }
                };

            case "WEEKLY":
                // The constructor's Sunday is replaced by the parsed days below.
                return new WeeklyTrigger(DaysOfTheWeek.Sunday, 1)
                {
                    StartBoundary = boundary,
                    DaysOfWeek = ParseDays(sub.ScheduleDays)
                };

            case "MONTHLY":
                // A null or out-of-range day falls back to the 1st.
                var dom = sub.ScheduleDayOfMonth is >= 1 and <= 31 ? sub.ScheduleDayOfMonth.Value : 1;
                return new MonthlyTrigger(1, MonthsOfTheYear.AllMonths)
                {
                    StartBoundary = boundary,
                    DaysOfMonth = new[] { dom }
                };

            case "ONCE":
                // If the chosen time has already passed today, push it to the next occurrence (i.e. tomorrow at that time).
                var once = boundary > DateTime.Now ? boundary : boundary.AddDays(1);
                return new TimeTrigger { StartBoundary = once };

            case "DAILY":
            default:
                return new DailyTrigger(1)
                {
                    StartBoundary = boundary,
                    DaysInterval = 1
                };
        }
    }

    private static DaysOfTheWeek ParseDays(string? scheduleDays)
    {
        // Blank input, or input with no recognised token, means Monday. Tokens are three-letter
        // day names matched ignoring case, and unknown ones are ignored: "mon, Fri, xyz" gives
        // Monday and Friday.
        if (string.IsNullOrWhiteSpace(scheduleDays)) return DaysOfTheWeek.Monday;
        DaysOfTheWeek result = 0;
        foreach (var raw in scheduleDays.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            result |= raw.ToUpperInvariant() switch
            {
                "MON" => DaysOfTheWeek.Monday,
                "TUE" => DaysOfTheWeek.Tuesday,
                "WED" => DaysOfTheWeek.Wednesday,
                "THU" => DaysOfTheWeek.Thursday,
                "FRI" => DaysOfTheWeek.Friday,
                "SAT" => DaysOfTheWeek.Saturday,
                "SUN" => DaysOfTheWeek.Sunday,
                _ => default(DaysOfTheWeek)
            };
        }
        return result == 0 ? DaysOfTheWeek.Monday : result;
    }
}
