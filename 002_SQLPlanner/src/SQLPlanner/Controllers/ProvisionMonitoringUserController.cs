/*
 * Builds the monitoring-user provisioning page for four database engines. Index serves an empty
 * form. Refresh turns the posted form into a JSON bundle of engine-specific labels, option lists,
 * HTML permission bullets and a copy-able SQL script. Run passes the same inputs to
 * MonitoringUserProvisioner so the user is created directly. All branching per engine lives in
 * private static helpers keyed on the engine string ("SqlServer", "PostgreSQL", "MySQL", "Oracle")
 * and the hosting key, so an unknown engine gets empty strings or default lists rather than an
 * error. Refresh and Run apply the same Windows-auth and job-history rules, so the script shown
 * matches what Run creates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Shows the exact permissions the monitoring user needs (per engine), and can
    /// either hand back a copy-able CREATE script or, given an admin connection,
    /// create the user for you.
    ///
    /// Everything granted is <b>read-only</b>; read access to table data is only added
    /// when plan capture is selected.
    /// </summary>
    [Authorize]
    public class ProvisionMonitoringUserController : Controller
    {
        /// <summary>
        /// Page shell. Starts on the engine the user selects; the form posts back to
        /// <see cref="Refresh"/> to load the options that belong to that engine.
        /// </summary>
        [HttpGet]
        public IActionResult Index()
        {
            // Nothing engine-specific is worked out here; hosting options, SSL options, labels and
            // the script only arrive through Refresh.
            return View(new ProvisionMonitoringUserFormModel());
        }

        /// <summary>
        /// Returns the engine-specific bits of the page (hosting options, the SSL list,
        /// the label on the user field and the permission bullets) so the view can be
        /// driven by data instead of branching in Razor per engine.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Refresh(ProvisionMonitoringUserFormModel model)
        {
            // The engine and hosting strings are compared case-sensitively against fixed keys
            // throughout, so a value such as "sqlserver" matches no branch.
            var engine = model.Engine;
            var hosting = model.Hosting;
            // Windows auth counts only for SqlServer, so a WindowsAuth flag left over from an
            // earlier engine choice is ignored for the others.
            var win = engine == "SqlServer" && model.WindowsAuth;
            // Job history needs SqlServer and any hosting other than "azuredb". For example,
            // SqlServer + "azuredb" + JobHistory=true gives jobHistory=false, and
            // JobHistoryPossible=false lets the view turn the option off.
            var jobHistoryPossible = engine == "SqlServer" && hosting != "azuredb";
            var jobHistory = jobHistoryPossible && model.JobHistory;

            // Placeholders keep the preview script readable before anything is typed: a blank name
            // becomes "sqlplanner_monitor" and an empty password becomes the literal text
            // "<password>". The name is trimmed, but the password is used exactly as typed.
            var newUser = string.IsNullOrWhiteSpace(model.NewUser) ? "sqlplanner_monitor" : model.NewUser.Trim();
            var pwd = string.IsNullOrEmpty(model.NewPassword) ? "<password>" : model.NewPassword;

            // The gated jobHistory value goes to both PermissionBullets and BuildScript, so the
            // bullet list and the script always describe the same grants.
            var result = new ProvisionRefreshResult
            {
                PermissionListHtml = PermissionBullets(engine, hosting, model.PlanCapture, jobHistory),
                PermissionWhy      = PermissionWhy(engine),
                PlanCaptureNote    = PlanCaptureNote(engine),
                HostingNote        = HostingNote(engine, hosting),

                NewUserLabel   = win ? "Windows login (DOMAIN\\account)" : "New username",
                AdminDbLabel   = AdminDbLabel(engine),
                JobHistoryPossible = jobHistoryPossible,
                WindowsAuthAvailable = engine == "SqlServer",

                HostingOptions = HostingOptions(engine),
                SslOptions     = SslOptions(engine),

                Script = BuildScript(engine, hosting, newUser, pwd, win, model.PlanCapture, jobHistory)
            };

            // Refresh only computes text; it never connects to a database or writes to the
            // session.
            return Json(result);
        }

        /// <summary>
        /// Admin flow: connect with the admin credentials and run the generated script.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [AdminOnly]
        public IActionResult Run(ProvisionMonitoringUserFormModel model)
        {
            // Run uses no placeholder defaults, unlike Refresh. A null or whitespace-only name
            // becomes empty and is rejected below instead of turning into "sqlplanner_monitor".
            var newUser = (model.NewUser ?? "").Trim();
            var win     = model.Engine == "SqlServer" && model.WindowsAuth;

            // The checks run in order and the first failure returns success=false as a normal JSON
            // reply.
            if (string.IsNullOrEmpty(newUser))
                return Json(new { success = false, message = "Enter the new monitoring username first." });
            // A password is required unless the login is a SqlServer Windows login. The admin
            // password may be empty and is sent as "".
            if (!win && string.IsNullOrEmpty(model.NewPassword))
                return Json(new { success = false, message = "Enter a password for the new user (or choose Windows auth for SQL Server)." });
            // Only host and login are required for the admin connection; port and database may be
            // blank.
            if (string.IsNullOrEmpty(model.AdminHost) || string.IsNullOrEmpty(model.AdminUser))
                return Json(new { success = false, message = "Provide the admin host and login to run the commands." });

            try
            {
                // A blank or non-numeric port parses to 0; for example "abc" gives AdminPort=0.
                // Whatever 0 means is up to MonitoringUserProvisioner. The JobHistory expression
                // repeats the gate used in Refresh, so the user created matches the script that
                // was shown.
                var p = new MonitoringUserProvisioner
                {
                    Engine   = model.Engine,
                    Hosting  = model.Hosting,
                    AdminHost = model.AdminHost.Trim(),
                    AdminPort = int.TryParse((model.AdminPort ?? "").Trim(), out var port) ? port : 0,
                    AdminDb   = (model.AdminDb ?? "").Trim(),
                    AdminUser = model.AdminUser.Trim(),
                    AdminPassword = model.AdminPassword ?? "",
                    SslMode   = model.SslMode,
                    NewUser   = newUser,
                    NewPassword = model.NewPassword ?? "",
                    WindowsAuth = win,
                    PlanCapture = model.PlanCapture,
                    JobHistory  = model.Engine == "SqlServer" && model.Hosting != "azuredb" && model.JobHistory
                };
                // The session is written only after Execute returns; any exception it throws skips
                // those writes and goes to the catch below.
                p.Execute();

                // Carry the login forward so the Add-Server page can be pre-filled.
                HttpContext.Session.SetString("prov_engine", model.Engine);
                // The user name is stored trimmed, the same value that was passed to the
                // provisioner.
                HttpContext.Session.SetString("prov_user", newUser);
                // A Windows login with no password stores "", so whatever reads prov_pwd always
                // finds a string.
                HttpContext.Session.SetString("prov_pwd", model.NewPassword ?? "");
                // The Windows flag is stored as "1" or "0", because session values here are
                // strings.
                HttpContext.Session.SetString("prov_windows", win ? "1" : "0");

                // The message carries its own markup (<b>), so the user name is HTML-encoded
                // before being placed inside it.
                return Json(new { success = true, message = $"Monitoring user <b>{WebUtility.HtmlEncode(newUser)}</b> created successfully. Click \"Use this user on the Add-Server page\" to continue." });
            }
            catch (Exception ex)
            {
                // Any exception becomes a success=false reply. Its message is HTML-encoded for the
                // same reason, and the generated script is offered as a manual fallback.
                return Json(new { success = false, message = "Could not create the user: " + WebUtility.HtmlEncode(ex.Message) + "<br/><small>You can still run the commands above manually in your admin tool.</small>" });
            }
        }

        // ------------------------------------------------------------------
        // Per-engine lookup tables
        // ------------------------------------------------------------------

        private static List<KeyValuePair<string, string>> HostingOptions(string engine)
        {
            // "onprem" is always the first entry, and an unknown engine gets only that entry. Keys
            // such as "rds" and "azure" are reused across engines, so the other helpers always
            // test the engine and the hosting together.
            var opts = new List<KeyValuePair<string, string>>
            {
                new("onprem", "On-premise / self-managed")
            };
            // There is no default case; engines not listed keep the single "onprem" option.
            switch (engine)
            {
                case "SqlServer":
                    opts.Add(new("azuredb", "Azure SQL Database"));
                    opts.Add(new("azuremi", "Azure SQL Managed Instance"));
                    opts.Add(new("rds",     "Amazon RDS for SQL Server"));
                    break;
                case "PostgreSQL":
                    opts.Add(new("rds",   "Amazon RDS / Aurora PostgreSQL"));
                    opts.Add(new("azure", "Azure Database for PostgreSQL"));
                    opts.Add(new("gcp",   "Google Cloud SQL PostgreSQL"));
                    break;
                case "MySQL":
                    opts.Add(new("rds",   "Amazon RDS / Aurora MySQL"));
                    opts.Add(new("azure", "Azure Database for MySQL"));
                    opts.Add(new("gcp",   "Google Cloud SQL MySQL"));
                    break;
                case "Oracle":
                    opts.Add(new("rds", "Amazon RDS for Oracle"));
                    opts.Add(new("oci", "Oracle Cloud (OCI)"));
                    break;
            }
            return opts;
        }

        /// <summary>
        /// SSL levels differ: Oracle exposes the TCP/TCPS choice, SQL Server the Encrypt
        /// switch, and MySQL/PostgreSQL expose ssl-mode values.
        /// </summary>
        private static List<KeyValuePair<string, string>> SslOptions(string engine)
        {
            // The keys "None" and "Required" are shared by every engine and only the labels
            // change, so an SslMode value stays valid when the engine changes.
            if (engine == "Oracle")
                return new()
                {
                    new("None",     "None (TCP)"),
                    new("Required", "Required (TCPS)"),
                };

            if (engine == "SqlServer")
                return new()
                {
                    new("None",     "Default"),
                    new("Required", "Encrypt"),
                };

            // Every engine other than Oracle and SqlServer, including an unknown one, gets all
            // four ssl-mode keys; "VerifyCA" and "Preferred" appear only here.
            return new()
            {
                new("None",       "None"),
                new("Required",   "Required"),
                new("VerifyCA",   "Verify CA"),
                new("Preferred",  "Preferred"),
            };
        }

        /// <summary>
        /// Why query-plan capture needs more than the monitoring role, and what it costs.
        /// SQL Server plans come from the plan cache, so there is nothing to add there.
        /// </summary>
        private static string PlanCaptureNote(string engine) =>
            engine switch
            {
                "SqlServer" => "Not needed for SQL Server: plans are read from the plan cache through " +
                               "sys.dm_exec_query_plan, which VIEW SERVER STATE already covers.",

                "PostgreSQL" => "EXPLAIN reads the tables a statement touches, so the monitoring role needs " +
                                "SELECT on them. Without this, waits and execution counts still " +
                                "work but the Query Advisor shows \"permission denied\" instead of a plan.",

                "MySQL" => "EXPLAIN requires SELECT on the tables a statement touches. Without " +
                           "this, waits still work but no execution plans are captured.",

                "Oracle" => "EXPLAIN PLAN requires read rights on the objects a statement references. Without " +
                            "this, waits and v$sqlstats execution counts still work, but plan " +
                            "capture fails with ORA-00942.",

                _ => ""
            };

        /// <summary>
        /// A bulleted HTML list of every right the generated script grants.
        /// </summary>
        private static string PermissionBullets(string engine, string hosting, bool planCapture, bool jobHistory)
        {
            // Returns bare <li> items with no enclosing list element. An unknown engine yields an
            // empty string.
            var sb = new StringBuilder();
            switch (engine)
            {
                case "SqlServer":
                    // The "azuredb" branch never reads jobHistory (Refresh already forced it
                    // false). planCapture is ignored for SqlServer entirely, because plans come
                    // from the plan cache.
                    if (hosting == "azuredb")
                    {
                        sb.Append("<li><b>VIEW DATABASE STATE</b> &ndash; the database-scoped DMVs Azure SQL Database exposes (sys.dm_exec_requests, dm_exec_query_stats, dm_exec_sql_text, dm_exec_query_plan).</li>");
                        sb.Append("<li><b>VIEW DEFINITION</b> &ndash; object names behind plan and query metadata.</li>");
                        sb.Append("<li><i>SQL Agent job history is not available on Azure SQL Database.</i></li>");
                    }
                    else
                    {
                        sb.Append("<li><b>CONNECT SQL</b> &ndash; ability to connect to the instance.</li>");
                        sb.Append("<li><b>VIEW SERVER STATE</b> &ndash; the wait and session DMVs: <code>sys.dm_os_wait_stats</code>, <code>dm_os_waiting_tasks</code>, <code>dm_exec_requests</code>, <code>dm_exec_query_stats</code>, <code>dm_exec_sql_text</code>, <code>dm_exec_query_plan</code>, and <code>dm_xe_sessions</code> / <code>dm_xe_session_targets</code> for deadlock capture.</li>");
                        sb.Append("<li><b>VIEW ANY DEFINITION</b> &ndash; object and plan metadata behind captured statements.</li>");
                        sb.Append("<li><b>VIEW ANY DATABASE</b> &ndash; so <code>DB_NAME()</code> resolves for every database; without it the database column is blank for databases the login cannot open.</li>");
                        // These two bullets list the same grants as the msdb block SqlServerScript
                        // emits when jobHistory is true.
                        if (jobHistory)
                        {
                            sb.Append("<li><b>msdb: user + SQLAgentReaderRole</b> &ndash; read <b>all</b> SQL Agent jobs. Without this role a login only sees jobs it owns, which is none, so job history is empty.</li>");
                            sb.Append("<li><b>msdb: SELECT on <code>dbo.sysjobs</code> and <code>dbo.sysjobhistory</code></b>, plus <b>EXECUTE on <code>dbo.agent_datetime</code></b> &ndash; the exact objects the job-history collector reads to draw job markers on the timeline.</li>");
                        }
                        sb.Append("<li><i>Execution plans need no extra rights</i> &ndash; they are read from the plan cache, which VIEW SERVER STATE already covers.</li>");
                    }
                    break;
                case "PostgreSQL":
                    sb.Append("<li><b>LOGIN</b> &ndash; ability to connect.</li>");
                    sb.Append("<li><b>CONNECT</b> on each monitored database.</li>");
                    sb.Append("<li><b>pg_monitor</b> role &ndash; <code>pg_stat_activity</code> including other users' query text (without it, query text shows as blank), and <code>pg_stat_statements</code> for execution counts.</li>");
                    // Each engine's planCapture bullet describes the grant that the matching
                    // script adds in its plan-capture section.
                    if (planCapture)
                        sb.Append("<li><b>pg_read_all_data</b> (PostgreSQL 14+), or SELECT on the monitored schemas &ndash; EXPLAIN reads the tables a statement touches, so plan capture needs read rights on them.</li>");
                    sb.Append("<li><i>Extension:</i> <code>pg_stat_statements</code> must be created and pre-loaded for execution counts.</li>");
                    break;
                case "MySQL":
                    sb.Append("<li><b>PROCESS</b> &ndash; see <b>all</b> sessions and their current statements. Without it the collector only sees its own thread.</li>");
                    sb.Append("<li><b>SELECT on <code>performance_schema</code></b> &ndash; <code>threads</code>, <code>events_waits_current</code> and <code>events_statements_current</code>, the views the wait sampler reads.</li>");
                    sb.Append("<li><b>SELECT on <code>sys</code></b> &ndash; helper views.</li>");
                    if (planCapture)
                        sb.Append("<li><b>SELECT on the monitored schemas</b> &ndash; EXPLAIN requires read rights on the tables a statement references.</li>");
                    sb.Append("<li><i>Server setting:</i> Performance Schema must be enabled (<code>performance_schema=ON</code>).</li>");
                    break;
                case "Oracle":
                    sb.Append("<li><b>CREATE SESSION</b> &ndash; ability to connect.</li>");
                    sb.Append("<li><b>SELECT_CATALOG_ROLE</b> &ndash; <code>v$session</code> (wait sampling), <code>v$sql</code> (statement text), <code>v$sqlstats</code> (execution counts) and <code>v$version</code>. <code>SELECT ANY DICTIONARY</code> is an equivalent alternative.</li>");
                    if (planCapture)
                        sb.Append("<li><b>Read rights on the referenced objects</b> &ndash; EXPLAIN PLAN resolves the tables in a statement, so without them plan capture fails with ORA-00942. <code>PLAN_TABLE</code> itself is a public global temporary table and needs no grant.</li>");
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one sentence per engine for the page. The &amp;ndash; entity shows the text is
        /// inserted as HTML. An unknown engine gets "".
        /// </summary>
        private static string PermissionWhy(string engine) =>
            engine switch
            {
                "SqlServer"  => "These are read-only, server-scoped rights. No data access to user tables is granted.",
                "PostgreSQL" => "pg_monitor is a built-in read-only monitoring role &ndash; the least-privilege standard for observability tools.",
                "MySQL"      => "PROCESS + performance_schema SELECT are read-only and standard for monitoring; no schema data access is granted.",
                "Oracle"     => "SELECT_CATALOG_ROLE grants read-only access to the data dictionary and V$ views only.",
                _            => ""
            };

        /// <summary>
        /// The first matching engine/hosting pair wins. Every other pair falls through to the
        /// generic self-managed text, including "onprem", SqlServer with "azuremi" or "rds", and
        /// PostgreSQL with "gcp".
        /// </summary>
        private static string HostingNote(string engine, string hosting)
        {
            if (engine == "SqlServer" && hosting == "azuredb")
                return "Azure SQL Database has no server-level DMVs; the script uses VIEW DATABASE STATE and creates a contained user in the target database.";
            if (engine == "PostgreSQL" && hosting == "rds")
                return "On RDS/Aurora, pg_monitor is grantable by the rds_superuser admin. pg_stat_statements must be enabled via the parameter group.";
            if (engine == "PostgreSQL" && hosting == "azure")
                return "On Azure, connect as the server admin; pg_stat_statements is enabled via server parameters.";
            // The "is ... or ..." pattern applies only to hosting, so this reads as MySQL AND
            // (rds, azure or gcp).
            if (engine == "MySQL" && hosting is "rds" or "azure" or "gcp")
                return "Managed MySQL: the admin (e.g. RDS master user) can grant PROCESS and performance_schema SELECT; SUPER is not required.";
            if (engine == "Oracle" && hosting == "rds")
                return "Amazon RDS for Oracle: use the rdsadmin-provided procedures; SELECT_CATALOG_ROLE is grantable by the master user.";
            return "Standard self-managed instance: run as a superuser/sysadmin/DBA.";
        }

        /// <summary>
        /// SqlServer and any unknown engine share the default label.
        /// </summary>
        private static string AdminDbLabel(string engine) =>
            engine switch
            {
                "PostgreSQL" => "Maintenance DB (e.g. postgres)",
                "MySQL"      => "Database (optional)",
                "Oracle"     => "Service name / SID",
                _            => "Database (e.g. master)"
            };

        // ------------------------------------------------------------------
        // SQL script generation
        // ------------------------------------------------------------------

        private static string BuildScript(string engine, string hosting, string user, string pwd, bool windows, bool planCapture, bool jobHistory) =>
            engine switch
            {
                "SqlServer"  => SqlServerScript(hosting, user, pwd, windows, jobHistory),
                "PostgreSQL" => PostgresScript(hosting, user, pwd, planCapture),
                "MySQL"      => MySqlScript(user, pwd, planCapture),
                "Oracle"     => OracleScript(hosting, user, pwd, planCapture),
                _            => ""
            };

        /// <summary>
        /// Each identifier and literal gets the escaping that its T-SQL position needs before it is
        /// placed into the script.
        /// </summary>
        private static string SqlServerScript(string hosting, string user, string pwd, bool windows, bool jobHistory)
        {
            var sb = new StringBuilder();
            // The name is written inside [brackets], so each ] is doubled: "mon]x" becomes
            // [mon]]x].
            user = user.Replace("]", "]]");
            // The password sits inside a single-quoted literal, so quotes are doubled: it's
            // becomes 'it''s'.
            pwd = pwd.Replace("'", "''");

            // The "azuredb" branch returns early with a contained user in the current database: no
            // server login, no GO batches and no msdb block. Here the Windows flag produces FROM
            // EXTERNAL PROVIDER instead of FROM WINDOWS.
            if (hosting == "azuredb")
            {
                sb.AppendLine("/* Azure SQL Database -- run INSIDE the target database.");
                sb.AppendLine("   Azure SQL DB has no server-scoped DMVs, no msdb and no SQL Agent. */");
                sb.AppendLine();
                sb.AppendLine(windows
                    ? $"CREATE USER [{user}] FROM EXTERNAL PROVIDER;"
                    : $"CREATE USER [{user}] WITH PASSWORD = '{pwd}';");
                sb.AppendLine($"GRANT VIEW DATABASE STATE TO [{user}];");
                sb.AppendLine($"GRANT VIEW DEFINITION     TO [{user}];");
                return sb.ToString();
            }

            sb.AppendLine("/* SQL Server -- on-premise, Azure SQL Managed Instance or Amazon RDS.");
            sb.AppendLine("   Run as a sysadmin. Every grant below is READ-ONLY. */");
            sb.AppendLine();
            // Logins and server-scoped grants are issued from master; GO ends the batch so USE
            // takes effect before the CREATE LOGIN.
            sb.AppendLine("USE master;");
            sb.AppendLine("GO");
            sb.AppendLine();
            sb.AppendLine("-- 1. Login -----------------------------------------------------------");
            sb.AppendLine(windows
                ? $"CREATE LOGIN [{user}] FROM WINDOWS;"
                : $"CREATE LOGIN [{user}] WITH PASSWORD = '{pwd}';");
            sb.AppendLine($"GRANT CONNECT SQL TO [{user}];");
            sb.AppendLine();
            sb.AppendLine("-- 2. Wait, session and plan analysis ---------------------------------");
            sb.AppendLine("--    dm_os_wait_stats, dm_os_waiting_tasks, dm_exec_requests,");
            sb.AppendLine("--    dm_exec_query_stats, dm_exec_sql_text, dm_exec_query_plan,");
            sb.AppendLine("--    dm_xe_sessions + dm_xe_session_targets (deadlock capture)");
            sb.AppendLine($"GRANT VIEW SERVER STATE   TO [{user}];");
            sb.AppendLine();
            sb.AppendLine("-- 3. Object + plan metadata behind captured statements ---------------");
            sb.AppendLine($"GRANT VIEW ANY DEFINITION TO [{user}];");
            sb.AppendLine();
            sb.AppendLine("-- 4. So DB_NAME() resolves for every database ------------------------");
            sb.AppendLine("--    Without this the database column is blank for databases the");
            sb.AppendLine("--    login cannot open.");
            sb.AppendLine($"GRANT VIEW ANY DATABASE   TO [{user}];");
            // This GO closes the master batch before the optional USE msdb block, so the login
            // already exists when the msdb user is mapped to it.
            sb.AppendLine("GO");

            // The msdb block depends on the login created above, because CREATE USER ... FOR LOGIN
            // maps to it by the same name. It has to stay after step 1.
            if (jobHistory)
            {
                sb.AppendLine();
                sb.AppendLine("-- 5. SQL Agent job history (msdb) -----------------------------------");
                sb.AppendLine("--    Required for the job markers drawn on the wait-analysis timeline.");
                sb.AppendLine("--    SQLAgentReaderRole is what lets the login see ALL jobs; without it");
                sb.AppendLine("--    a login only sees jobs it owns, so job history comes back empty.");
                sb.AppendLine("USE msdb;");
                sb.AppendLine("GO");
                sb.AppendLine($"CREATE USER [{user}] FOR LOGIN [{user}];");
                sb.AppendLine($"ALTER ROLE SQLAgentReaderRole ADD MEMBER [{user}];");
                sb.AppendLine($"GRANT SELECT  ON dbo.sysjobs        TO [{user}];");
                sb.AppendLine($"GRANT SELECT  ON dbo.sysjobhistory  TO [{user}];");
                sb.AppendLine($"GRANT EXECUTE ON dbo.agent_datetime TO [{user}];");
                sb.AppendLine("GO");
                // The RDS note is added only when the msdb block is present, since it concerns
                // that block.
                if (hosting == "rds")
                {
                    sb.AppendLine();
                    sb.AppendLine("-- Amazon RDS: SQL Server Agent is available on Standard/Enterprise.");
                    sb.AppendLine("-- Run the msdb block as the RDS master user.");
                }
            }

            // This closing note is always added for every non-"azuredb" script, whether or not job
            // history was chosen.
            sb.AppendLine();
            sb.AppendLine("-- Execution plans need no extra rights: they are read from the plan");
            sb.AppendLine("-- cache via sys.dm_exec_query_plan, covered by VIEW SERVER STATE.");
            return sb.ToString();
        }

        private static string PostgresScript(string hosting, string user, string pwd, bool planCapture)
        {
            var sb = new StringBuilder();
            // The password goes into a single-quoted literal, so quotes are doubled. The role name
            // is inserted as given.
            pwd = pwd.Replace("'", "''");
            sb.AppendLine("/* PostgreSQL -- run as a superuser (rds_superuser on RDS/Aurora,");
            sb.AppendLine("   the server admin on Azure, postgres on self-managed). */");
            sb.AppendLine();
            sb.AppendLine("-- 1. Role ------------------------------------------------------------");
            sb.AppendLine($"CREATE ROLE {user} LOGIN PASSWORD '{pwd}';");
            sb.AppendLine();
            sb.AppendLine("-- 2. Monitoring rights -----------------------------------------------");
            sb.AppendLine("--    pg_monitor exposes other sessions' query text in pg_stat_activity");
            sb.AppendLine("--    and lets the role read pg_stat_statements. Without it query text");
            sb.AppendLine("--    comes back blank.");
            sb.AppendLine($"GRANT pg_monitor TO {user};");
            sb.AppendLine();
            sb.AppendLine("-- 3. Connect rights, once per monitored database ---------------------");
            // <your_database> is a literal placeholder, so this line has to be edited before the
            // script will run.
            sb.AppendLine($"GRANT CONNECT ON DATABASE <your_database> TO {user};");

            // With plan capture, the pg_read_all_data grant is active. The per-schema alternative
            // for older versions is emitted only as commented-out lines.
            if (planCapture)
            {
                sb.AppendLine();
                sb.AppendLine("-- 4. Execution-plan capture ------------------------------------------");
                sb.AppendLine("--    EXPLAIN reads the tables a statement touches, so the role needs");
                sb.AppendLine("--    SELECT on them. PostgreSQL 14 and later:");
                sb.AppendLine($"GRANT pg_read_all_data TO {user};");
                sb.AppendLine("--    PostgreSQL 13 and earlier -- repeat per schema:");
                sb.AppendLine($"-- GRANT USAGE ON SCHEMA public TO {user};");
                sb.AppendLine($"-- GRANT SELECT ON ALL TABLES IN SCHEMA public TO {user};");
                sb.AppendLine("-- ALTER DEFAULT PRIVILEGES IN SCHEMA public");
                sb.AppendLine($"--     GRANT SELECT ON TABLES TO {user};");
            }

            sb.AppendLine();
            sb.AppendLine("-- 5. Execution counts -------------------------------------------------");
            // CREATE EXTENSION is always emitted; hosting only chooses which preload instruction
            // follows. Any key other than rds, azure or gcp, including "onprem", gets the
            // self-managed line.
            sb.AppendLine("CREATE EXTENSION IF NOT EXISTS pg_stat_statements;");
            if (hosting == "rds")
                sb.AppendLine("-- RDS/Aurora: add pg_stat_statements to shared_preload_libraries in the parameter group.");
            else if (hosting == "azure")
                sb.AppendLine("-- Azure: enable pg_stat_statements in server parameters (shared_preload_libraries).");
            else if (hosting == "gcp")
                sb.AppendLine("-- Cloud SQL: set the cloudsql.enable_pg_stat_statements flag.");
            else
                sb.AppendLine("-- Self-managed: add 'pg_stat_statements' to shared_preload_libraries, then restart.");
            return sb.ToString();
        }

        private static string MySqlScript(string user, string pwd, bool planCapture)
        {
            var sb = new StringBuilder();
            // MySQL string literals treat backslash as an escape, so backslashes are doubled as
            // well as quotes: a\b'c becomes 'a\\b''c'. The same is applied to the user name
            // because it is quoted too.
            user = user.Replace("\\", "\\\\").Replace("'", "''");
            pwd = pwd.Replace("\\", "\\\\").Replace("'", "''");
            // The account is built once as 'user'@'%' (any host) and reused in every statement, so
            // all grants go to the same account.
            var who = $"'{user}'@'%'";
            sb.AppendLine("/* MySQL 5.7 / 8.x -- run as an admin (root, or the RDS master user). */");
            sb.AppendLine();
            sb.AppendLine("-- 1. User -------------------------------------------------------------");
            sb.AppendLine($"CREATE USER {who} IDENTIFIED BY '{pwd}';");
            sb.AppendLine();
            sb.AppendLine("-- 2. Monitoring rights ------------------------------------------------");
            sb.AppendLine("--    PROCESS is what lets the collector see OTHER sessions; without it");
            sb.AppendLine("--    it only sees its own thread.");
            sb.AppendLine($"GRANT PROCESS ON *.* TO {who};");
            sb.AppendLine("--    performance_schema.threads, events_waits_current,");
            sb.AppendLine("--    events_statements_current -- the wait sampler's source views.");
            sb.AppendLine($"GRANT SELECT ON performance_schema.* TO {who};");
            sb.AppendLine($"GRANT SELECT ON sys.* TO {who};");

            // With plan capture, SELECT ON *.* is the active grant. The per-schema line is emitted
            // commented out.
            if (planCapture)
            {
                sb.AppendLine();
                sb.AppendLine("-- 3. Execution-plan capture -------------------------------------------");
                sb.AppendLine("--    EXPLAIN requires SELECT on the tables a statement references.");
                sb.AppendLine("--    Broad but read-only:");
                sb.AppendLine($"GRANT SELECT ON *.* TO {who};");
                sb.AppendLine("--    Least-privilege alternative -- one line per monitored schema:");
                sb.AppendLine($"-- GRANT SELECT ON your_schema.* TO {who};");
            }

            sb.AppendLine();
            // FLUSH PRIVILEGES is always emitted after the grants, whether or not plan capture was
            // chosen.
            sb.AppendLine("FLUSH PRIVILEGES;");
            sb.AppendLine();
            sb.AppendLine("-- Server setting: Performance Schema must be ON (performance_schema=ON).");
            sb.AppendLine("-- Restrict the host part ('%') to the collector's address if your policy requires it.");
            return sb.ToString();
        }

        /// <summary>
        /// Hosting only changes the header comment; the grants are the same for every Oracle
        /// hosting.
        /// </summary>
        private static string OracleScript(string hosting, string user, string pwd, bool planCapture)
        {
            var sb = new StringBuilder();
            sb.AppendLine(hosting == "rds"
                ? "/* Amazon RDS for Oracle -- run as the master user. */"
                : "/* Oracle -- run as SYS or a DBA. On 12c+ run INSIDE the target PDB. */");
            sb.AppendLine();
            sb.AppendLine("-- 1. User -------------------------------------------------------------");
            // The password is placed between double quotes and the user name is written bare;
            // neither value is changed before it is inserted.
            sb.AppendLine($"CREATE USER {user} IDENTIFIED BY \"{pwd}\";");
            sb.AppendLine($"GRANT CREATE SESSION TO {user};");
            sb.AppendLine();
            sb.AppendLine("-- 2. Monitoring rights ------------------------------------------------");
            sb.AppendLine("--    v$session (waits), v$sql (statement text),");
            sb.AppendLine("--    v$sqlstats (execution counts), v$version");
            sb.AppendLine($"GRANT SELECT_CATALOG_ROLE TO {user};");
            sb.AppendLine("--    Equivalent alternative:");
            sb.AppendLine($"-- GRANT SELECT ANY DICTIONARY TO {user};");

            // With plan capture, SELECT ANY TABLE is the active grant. The per-object alternative
            // is emitted only as a comment.
            if (planCapture)
            {
                sb.AppendLine();
                sb.AppendLine("-- 3. Execution-plan capture -------------------------------------------");
                sb.AppendLine("--    EXPLAIN PLAN resolves the objects a statement references, so");
                sb.AppendLine("--    without read rights it fails with ORA-00942.");
                sb.AppendLine($"GRANT SELECT ANY TABLE TO {user};");
                sb.AppendLine("--    Least-privilege alternative -- one line per monitored schema object:");
                sb.AppendLine($"-- GRANT SELECT ON app_schema.table_name TO {user};");
                sb.AppendLine("--    PLAN_TABLE is a public global temporary table; no grant needed.");
            }
            return sb.ToString();
        }
    }
}
