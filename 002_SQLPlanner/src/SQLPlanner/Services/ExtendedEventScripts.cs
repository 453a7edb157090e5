/*
 * Builds two T-SQL scripts as single strings: one sets up an Extended Events session for
 * blocked-process and deadlock reports, and one sets up a session for long-running queries. Each
 * script drops any session with the same name, creates it again, and starts it inside a TRY/CATCH.
 * The script returns one row holding either 'SUCCESS' or the SQL error message. The osType string
 * picks one of three variants: a database-scoped ring-buffer session for managed databases, or a
 * server-scoped file-target session whose path and settings differ between Windows and everything
 * else. All caller text is escaped through the same helper before it is spliced into a literal.
 */
using System;
using System.Linq;

namespace SQLPlanner.Services;

/// <summary>
/// Builds the T-SQL scripts that create the <c>SQLPlanner_Deadlock_blocked_process</c> and
/// <c>SQLPlanner_long_queries</c> Extended Event sessions.
/// </summary>
public static class ExtendedEventScripts
{
    // Version-gated preamble used by both scripts. Means "SQL 2012+".
    private const string VersionGate =
        " if cast((SELECT   CASE      WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000'  " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '9%' THEN '2005'  " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.0%' THEN '2008'  " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.5%' THEN '20082'  " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '11%' THEN '2012'  " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '12%' THEN '2014'  " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016'       " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017'   " +
        "   WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019'   " +
        "   ELSE '2021'  END ) as int)  >=2012  ";

    /// <summary>
    /// Doubles every single quote so the value can sit inside a '...' or N'...' T-SQL literal, for
    /// example O'Brien becomes O''Brien; null becomes an empty string.
    /// </summary>
    private static string EscapeSqlLiteral(string? value) => (value ?? "").Replace("'", "''");

    /// <summary>
    /// Deadlock (blocked_process) session script. The script selects 'SUCCESS' or an error message.
    /// </summary>
    /// <param name="osType">
    /// Platform mode from the UI: <c>WINDOWS</c>, <c>SQL Database (ManagedDB)</c>, or any other value for
    /// SQL Server on Linux.
    /// </param>
    /// <param name="driveOrPath">
    /// The user-selected drive letter for Windows (e.g. "C") or Linux absolute path prefix ending with "/".
    /// Ignored for managed.
    /// </param>
    public static string BuildDeadlockScript(string osType, bool isSysAdmin, string driveOrPath, string jobIdNoHyphens)
    {
        // For managed databases no deadlock session is created; the returned script only yields
        // the same 'SUCCESS' row a real run would, so callers handle both cases alike.
        if (osType == "SQL Database (ManagedDB)")
            return "Select 'SUCCESS' ";

        // Escaping has to happen before windowsBase and fileTarget are derived below, because both
        // are concatenated straight into quoted literals.
        driveOrPath = EscapeSqlLiteral(driveOrPath);
        jobIdNoHyphens = EscapeSqlLiteral(jobIdNoHyphens);

        // This is an exact, case-sensitive match; any value other than "WINDOWS" (the managed case
        // has already returned) gets the Linux variant.
        var isLinux = osType != "WINDOWS";
        // Built for both platforms but only read on Windows; the drive "C" gives
        // C:\SQLPlanner_dir_Deadlock_detect.
        var windowsBase = driveOrPath + ":\\SQLPlanner_dir_Deadlock_detect";
        // On Linux the prefix is used as given, so it must already end with "/". With job ID
        // abc123, Windows drive "C" gives
        // C:\SQLPlanner_dir_Deadlock_detect\SQLPlanner_Deadlock_detection_data_abc123.xel, and
        // Linux prefix /data/ gives /data/SQLPlanner_Deadlock_detection_data_abc123.xel.
        var fileTarget = isLinux
            ? driveOrPath + "SQLPlanner_Deadlock_detection_data_" + jobIdNoHyphens + ".xel"
            : windowsBase + "\\SQLPlanner_Deadlock_detection_data_" + jobIdNoHyphens + ".xel";
        // The folder is created only on Windows and only for sysadmins. Otherwise it must already
        // exist, and any resulting error surfaces through the script's CATCH as the returned
        // message.
        var createDir = (!isLinux && isSysAdmin)
            ? " EXEC master.sys.xp_create_subdir  '" + windowsBase + "' "
            : "";
        // The two spellings are emitted verbatim into MAX_DISPATCH_LATENCY, so changing either one
        // changes the generated T-SQL for that platform.
        var latency = isLinux ? "10SECONDS" : "10 SECONDS";
        // Used twice in the script: once after enabling advanced options and once after setting
        // the blocked-process value to 5, so each setting is applied before the next step.
        var reconfigure = isLinux ? "RECONFIGURE" : "RECONFIGURE WITH OVERRIDE";
        // sys.dm_xe_sessions lists only running sessions, so START is issued only when the session
        // is not already running; this avoids the error that starting a running session raises.
        var startSession =
              " IF NOT EXISTS ( SELECT 1  FROM sys.dm_xe_sessions  WHERE name = 'SQLPlanner_Deadlock_blocked_process' )  " +
              "ALTER EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER STATE = START;  ";
        // Each file is capped at 10 by max_file_size, so the file target keeps at most 3 files on
        // Linux and 4 on Windows.
        var rolloverFiles = isLinux ? 3 : 4;

        // The order inside TRY is: drop the old session, optionally create the folder, create the
        // session, enable advanced options, set the blocked-process threshold, then start the
        // session. A product version of 15.0.x matches '15%', maps to 2019, and 2019 >= 2012, so
        // the body runs. A version of 9.x maps to 2005, which fails the gate, so the script
        // returns no row at all.
        return VersionGate +
               " BEGIN " +
               "declare @msg nvarchar(1000) = '' \tbegin try  " +
               "IF EXISTS (SELECT name FROM sys.server_event_sessions   WHERE name = 'SQLPlanner_Deadlock_blocked_process') " +
               "begin DROP EVENT SESSION SQLPlanner_Deadlock_blocked_process ON SERVER; end " + createDir +
               " CREATE EVENT SESSION [SQLPlanner_Deadlock_blocked_process] ON SERVER  " +
               "ADD EVENT sqlserver.blocked_process_report  (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text)) ,  " +
               "ADD EVENT sqlserver.xml_deadlock_report     (ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name,sqlserver.username,sqlserver.sql_text))  " +
               "ADD TARGET package0.asynchronous_file_target (SET filename = N'" + fileTarget + "', max_file_size=(10), max_rollover_files=" + rolloverFiles + ")  " +
               "WITH (MAX_DISPATCH_LATENCY = " + latency + ", STARTUP_STATE = ON)  " +
               " EXEC sp_configure 'show advanced options', 1 ; " +
               " " + reconfigure + ";" +
               "   EXEC sp_configure 'blocked_process', '5';" +
               " " + reconfigure + ";  " +
               "" + startSession +
               " set @msg = 'SUCCESS'  select @msg" +
               "\tEnd try\t" +
               "begin catch\t" +
               "select @msg= error_message()  select @msg  end catch END ";
    }

    /// <summary>
    /// Long-queries Extended Event script. The session is started after it is created.
    /// </summary>
    public static string BuildLongQueriesScript(string osType, bool isSysAdmin, string driveOrPath, string jobIdNoHyphens)
    {
        // The managed variant is database-scoped with a ring_buffer target (max_events_limit 300),
        // so driveOrPath, jobIdNoHyphens and isSysAdmin are unused. Events are kept when duration
        // exceeds 1000000, cpu_time exceeds 200 and the event is not a system one; rpc_completed
        // and statement events also require logical_reads above 0, and rpc_completed requires
        // result = 2.
        if (osType == "SQL Database (ManagedDB)")
            return "BEGIN " +
                   "declare @msg nvarchar(1000) = ''   begin try  " +
                   "IF EXISTS(SELECT name FROM sys.database_event_sessions WHERE name = 'SQLPlanner_long_queries')  " +
                   "begin DROP EVENT SESSION SQLPlanner_long_queries ON Database; end  " +
                   "CREATE EVENT SESSION [SQLPlanner_long_queries] ON DATABASE  " +
                   "ADD EVENT sqlserver.rpc_completed (SET collect_statement = (1)     ACTION (sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)    " +
                   "WHERE([package0].[greater_than_uint64] ([duration], (1000000)) and [result] = (2) AND [package0].[greater_than_uint64] ([logical_reads],(0)) AND" +
                   "[package0].[greater_than_uint64]([cpu_time],(200)) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), ADD EVENT sqlserver.sql_batch_completed (    " +
                   "ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)     " +
                   "WHERE([duration] > (1000000) AND [cpu_time] > (200) AND" +
                   "[package0].[equal_boolean]([sqlserver].[is_system], (0)))), ADD EVENT sqlserver.sql_statement_completed (    ACTION(sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)     WHERE(" +
                   "[package0].[greater_than_int64]([duration], (1000000)) AND ([package0].[greater_than_uint64]([cpu_time],(200)) AND" +
                   "[package0].[greater_than_uint64]([logical_reads],(0)) ) AND [sqlserver].[is_system] = (0)))  " +
                   "ADD TARGET package0.ring_buffer(SET max_events_limit = (300), max_memory = (31040)) WITH(MAX_MEMORY = 4096 KB, EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = 10 SECONDS, MAX_EVENT_SIZE = 0 KB, MEMORY_PARTITION_MODE = NONE, TRACK_CAUSALITY = OFF, STARTUP_STATE = ON)  " +
                   "ALTER EVENT SESSION [SQLPlanner_long_queries] ON Database STATE = START;  " +
                   "set @msg = 'SUCCESS'  select @msg   End try " +
                   "begin catch select @msg = error_message()  select @msg    end catch       END ";

        // Escaped here for the same reason as in the deadlock script, because the managed branch
        // above needs no path.
        driveOrPath = EscapeSqlLiteral(driveOrPath);
        jobIdNoHyphens = EscapeSqlLiteral(jobIdNoHyphens);

        // The same exact "WINDOWS" test as in the deadlock script decides the file layout.
        var isLinux = osType != "WINDOWS";
        // Reuses the deadlock folder name, so on Windows both sessions write into one directory,
        // created by whichever script runs with sysadmin.
        var windowsBase = driveOrPath + ":\\SQLPlanner_dir_Deadlock_detect";
        // With job ID abc123 on drive "D", this gives
        // D:\SQLPlanner_dir_Deadlock_detect\SQLPlanner_long_queries_abc123.xel.
        var fileTarget = isLinux
            ? driveOrPath + "SQLPlanner_long_queries_" + jobIdNoHyphens + ".xel"
            : windowsBase + "\\SQLPlanner_long_queries_" + jobIdNoHyphens + ".xel";
        // The string starts with a space because it is appended directly after "end" in the
        // script; without that space the T-SQL tokens would run together.
        var createDir = (!isLinux && isSysAdmin)
            ? " EXEC master.sys.xp_create_subdir  '" + windowsBase + "'"
            : "";
        // Linux flushes events every 30 seconds and Windows every 10, and the value is spliced
        // unchanged into MAX_DISPATCH_LATENCY.
        var latency = isLinux ? "30 SECONDS" : "10 SECONDS";
        // Files here are capped at 100 by max_file_size, so up to 4 files are kept on Linux and 5
        // on Windows.
        var rolloverFiles = isLinux ? 4 : 5;

        // The version gate is written inline instead of using VersionGate but maps versions the
        // same way. Because the session is always dropped and recreated just before, START is
        // issued unconditionally. The server-scoped actions add collect_system_time and
        // session_nt_username to the set used by the managed variant.
        return "If cast((SELECT   CASE      WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000'     " +
               "WHEN CONVERT(VARCHAR(128),  SERVERPROPERTY('productversion')) like '9%' THEN '2005'  " +
               "WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.0%' THEN '2008'  " +
               "WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.5%' THEN '20082'     " +
               "WHEN CONVERT(VARCHAR(128),   SERVERPROPERTY('productversion')) like '11%' THEN '2012'  " +
               "WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12%' THEN '2014'     " +
               "WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13%'  THEN '2016'          " +
               "WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14%' THEN '2017'  " +
               "WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15%' THEN '2019'      " +
               "ELSE '2021'  END ) as int)  >= 2012  BEGIN declare @msg nvarchar(1000) = ''  begin try  IF EXISTS(SELECT name FROM sys.server_event_sessions WHERE name = 'SQLPlanner_long_queries')  " +
               "begin DROP EVENT SESSION SQLPlanner_long_queries ON SERVER; end" + createDir +
               "  CREATE EVENT SESSION [SQLPlanner_long_queries] ON SERVER " +
               "ADD EVENT sqlserver.rpc_completed(SET collect_statement = (1)    " +
               "ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)    " +
               "WHERE([package0].[greater_than_uint64]([duration], (1000000)) AND ([result] = (2) AND [package0].[greater_than_uint64]([logical_reads],(0)) AND " +
               "[package0].[greater_than_uint64]([cpu_time],(200))  ) AND [package0].[equal_boolean]([sqlserver].[is_system],(0)))), ADD EVENT sqlserver.sql_batch_completed (ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)    WHERE([duration] > (1000000) AND [cpu_time] > (200) AND " +
               "[package0].[equal_boolean]([sqlserver].[is_system], (0)))),  " +
               "ADD EVENT sqlserver.sql_statement_completed  " +
               "(ACTION(package0.collect_system_time, sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.database_name, sqlserver.plan_handle, sqlserver.session_id, sqlserver.session_nt_username, sqlserver.sql_text, sqlserver.transaction_id, sqlserver.transaction_sequence, sqlserver.tsql_stack, sqlserver.username)    WHERE([package0].[greater_than_int64]([duration], (1000000)) AND ([package0].[greater_than_uint64]([cpu_time],(200)) AND " +
               "[package0].[greater_than_uint64]([logical_reads],(0))  ) AND [sqlserver].[is_system] = (0)))   " +
               "ADD TARGET package0.asynchronous_file_target(SET filename = N'" + fileTarget + "', max_file_size = (100), max_rollover_files = (" + rolloverFiles + "))        " +
               "WITH(EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, MAX_DISPATCH_LATENCY = " + latency + ", STARTUP_STATE = ON)    " +
               "ALTER EVENT SESSION [SQLPlanner_long_queries] ON SERVER STATE = START; set @msg = 'SUCCESS'  select @msg   End try " +
               "begin catch select @msg = error_message()  select @msg    end catch       END ";
    }
}
