/*
 * Wraps the Windows Task Scheduler library to register, query, enable, disable, stop and delete
 * scheduled tasks in the root folder by name. Each method opens its own TaskService and disposes
 * it, so no state is kept between calls. RegisterRecurringTask builds a repeating time trigger
 * that runs an executable, tries to register it under SYSTEM, and retries as the current user on
 * access-denied. It reports failures through the caller's warnings list instead of throwing. The
 * other methods look the task up by name in AllTasks and swallow every exception, so a missing
 * task or a scheduler error is silently ignored.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace SQLPlanner.Services
{
    public static class ScheduledTaskHelper
    {
        /// <summary>
        /// The warnings list must be non-null, because problems are appended to it rather than
        /// thrown. A blank or whitespace exePath skips registration entirely.
        /// </summary>
        public static void RegisterRecurringTask(string taskName, string description, string exePath, string args, int intervalMinutes, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                warnings.Add($"Scheduled task '{taskName}' not registered: application path is not configured.");
                return;
            }

            // The outer catch also covers a failed fallback registration. It records a warning and
            // then deletes any task with this name, inside its own try, so cleanup errors are
            // ignored too.
            try
            {
                using var ts = new TaskService();
                var td = ts.NewTask();
                td.RegistrationInfo.Description = description;
                var trigger = new TimeTrigger { StartBoundary = DateTime.Now };
                // The interval is clamped to at least one minute. For example, 0 or -5 becomes one
                // minute, while 15 stays fifteen minutes.
                trigger.Repetition.Interval = TimeSpan.FromMinutes(Math.Max(1, intervalMinutes));
                td.Triggers.Add(trigger);
                // A null working directory is passed, so no explicit working directory is set for
                // the action.
                td.Actions.Add(new ExecAction(exePath, args, null));
                try
                {
                    // Requires the hosting process to run with admin/IIS worker privileges to register
                    // tasks that run under SYSTEM.
                    td.Principal.UserId = "NT AUTHORITY\\SYSTEM";
                    td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    ts.RootFolder.RegisterTaskDefinition(taskName, td,
                        TaskCreation.CreateOrUpdate,
                        "NT AUTHORITY\\SYSTEM", null,
                        TaskLogonType.ServiceAccount, null);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    // Fallback: allow the task to be created (it will run as current user). This avoids
                    // Access Denied from Task Scheduler when the process isn't elevated.
                    var currentUser = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
                    // Access-denied is recognised by exception type, by HRESULT 0x80070005 or by
                    // message text. The retry re-registers the same definition under the caller's
                    // identity with an interactive-token logon.
                    td.Principal.UserId = currentUser;
                    td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, currentUser, null, TaskLogonType.InteractiveToken, null);
                }
            }
            catch (Exception ex)
            {
                // Task Scheduler registration can fail without elevated privileges (IIS AppPool)
                // Track as a warning so the UI or init status can highlight this to an admin.
                warnings.Add($"Scheduled task '{taskName}' registration failed: {ex.Message} (run as Administrator / elevated IIS pool to register tasks under SYSTEM)");
                // Clean up partial registration attempts if any
                try { using var ts2 = new TaskService(); if (ts2.RootFolder.AllTasks.Any(t => t.Name == taskName)) ts2.RootFolder.DeleteTask(taskName, false); } catch { }
                // Swallow the error on failure — the warnings list captures the issue
            }
        }

        /// <summary>
        /// Returns false both when no task matches and when the scheduler cannot be queried.
        /// </summary>
        public static bool TaskExists(string taskName)
        {
            try
            {
                using var ts = new TaskService();
                return ts.RootFolder.AllTasks.Any(t => t.Name == taskName);
            }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing if the task is not found or the call fails.
        /// </summary>
        public static void EnableTask(string taskName)
        {
            try
            {
                using var ts = new TaskService();
                var task = ts.RootFolder.AllTasks.FirstOrDefault(t => t.Name == taskName);
                if (task != null) task.Enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Mirrors EnableTask, but clears Enabled instead of setting it.
        /// </summary>
        public static void DisableTask(string taskName)
        {
            try
            {
                using var ts = new TaskService();
                var task = ts.RootFolder.AllTasks.FirstOrDefault(t => t.Name == taskName);
                if (task != null) task.Enabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Stops running instances of the first matching task. It is a no-op when no task matches.
        /// </summary>
        public static void StopRunningTask(string taskName)
        {
            try
            {
                using var ts = new TaskService();
                var task = ts.RootFolder.AllTasks.FirstOrDefault(t => t.Name == taskName);
                task?.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Checks for existence first and passes false so that DeleteTask does not throw for a
        /// missing name. Other errors are swallowed.
        /// </summary>
        public static void DeleteTask(string taskName)
        {
            try
            {
                using var ts = new TaskService();
                if (ts.RootFolder.AllTasks.Any(t => t.Name == taskName))
                    ts.RootFolder.DeleteTask(taskName, false);
            }
            catch { }
        }
    }
}
