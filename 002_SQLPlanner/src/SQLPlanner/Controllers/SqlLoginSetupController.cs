/*
 * Sets up a Windows login for monitoring in two steps. GenerateScript builds a T-SQL script of
 * server-level and msdb grants for the entered login and remembers that login in session;
 * ExecuteScript then connects to master with the posted SQL login and runs whatever script text is
 * posted, batch by batch. The optional db_backupoperator and CONTROL SERVER grants use the login
 * held in session, not one read from the script, so GenerateScript must have run earlier in the
 * same session before either option is ticked. Failures during execution are logged and returned
 * as a JSON message, never thrown.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SQLPlanner.Helpers;
using SQLPlanner.Models;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Builds the script that creates a Windows login with the monitoring permissions, and runs it
    /// against a SQL Server with an admin SQL login. The optional backup and audit rights are
    /// granted at execution, for the login the last generated script was built for.
    /// </summary>
    [Authorize]
    public class SqlLoginSetupController : Controller
    {
        /// <summary>
        /// Session key linking the two steps; each successful GenerateScript overwrites it, so the
        /// optional grants follow the most recent generation.
        /// </summary>
        private const string WindowsUserSessionKey = "sls_windows_user";

        private readonly ILogger<SqlLoginSetupController> _logger;

        public SqlLoginSetupController(ILogger<SqlLoginSetupController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Index() => View(new SqlLoginSetupFormModel());

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult GenerateScript(SqlLoginSetupFormModel model)
        {
            // A null login becomes empty and surrounding spaces are dropped, so "  DOMAIN\User "
            // is stored and scripted as "DOMAIN\User", and a blank entry is rejected before
            // anything is saved.
            var user = (model.WindowsUser ?? "").Trim();
            if (user.Length == 0)
                return Json(new { success = false, message = "Enter the Windows login (DOMAIN\\User) first." });

            HttpContext.Session.SetString(WindowsUserSessionKey, user);
            return Json(new { success = true, message = "Script generated. Review it, then execute it on the SQL Server.", script = BuildScript(user) });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [AdminOnly]
        public async Task<IActionResult> ExecuteScript(SqlLoginSetupFormModel model)
        {
            if (string.IsNullOrWhiteSpace(model.ServerName) || string.IsNullOrWhiteSpace(model.UserId))
                return Json(new { success = false, message = "Server name and SQL user id are required." });
            if (string.IsNullOrWhiteSpace(model.Script))
                return Json(new { success = false, message = "Generate the script first." });

            // Falls back to empty when no script was generated in this session; that blocks the
            // request only when an optional permission is ticked, since the posted script needs no
            // session value.
            var user = HttpContext.Session.GetString(WindowsUserSessionKey) ?? "";
            if ((model.BackupPermission || model.AuditPermission) && user.Length == 0)
                return Json(new { success = false, message = "Generate the script first, so the optional permissions know which login to grant." });

            // Connects to master with a 30-second connect timeout; a missing password is sent as
            // an empty string rather than null.
            var cs = new SqlConnectionStringBuilder
            {
                DataSource = model.ServerName.Trim(),
                InitialCatalog = "master",
                UserID = model.UserId.Trim(),
                Password = model.Password ?? "",
                ConnectTimeout = 30,
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Optional
            }.ConnectionString;

            // All batches and grants share one connection and no transaction, so when a later step
            // throws, earlier batches stay applied and the remaining steps are skipped.
            try
            {
                await using var cn = new SqlConnection(cs);
                await cn.OpenAsync();

                // The script is run batch by batch, as SSMS runs it: GO on a line of its own ends a batch.
                foreach (var batch in Regex.Split(model.Script, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    // Splitting leaves blank pieces, for instance the line break after the final
                    // GO of a generated script, and these are skipped rather than sent as empty
                    // commands; each real batch then gets up to 300 seconds.
                    if (batch.Trim().Length == 0) continue;
                    await using var cmd = new SqlCommand(batch, cn) { CommandTimeout = 300 };
                    await cmd.ExecuteNonQueryAsync();
                }

                if (model.BackupPermission)
                {
                    // db_backupoperator is a database role, so the login is mapped and added in every
                    // online user database.
                    const string backupSql =
                        "DECLARE @db sysname, @s nvarchar(max); " +
                        "DECLARE dbs CURSOR LOCAL FAST_FORWARD FOR SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE'; " +
                        "OPEN dbs; FETCH NEXT FROM dbs INTO @db; " +
                        "WHILE @@FETCH_STATUS = 0 BEGIN " +
                        "SET @s = N'USE ' + QUOTENAME(@db) + N'; IF USER_ID(' + QUOTENAME(@User, '''') + N') IS NULL CREATE USER ' + QUOTENAME(@User) + N' FOR LOGIN ' + QUOTENAME(@User) + N'; ALTER ROLE [db_backupoperator] ADD MEMBER ' + QUOTENAME(@User) + N';'; " +
                        "EXEC (@s); FETCH NEXT FROM dbs INTO @db; END " +
                        "CLOSE dbs; DEALLOCATE dbs;";
                    // The whole loop runs on the server in one command. The cursor skips database
                    // ids 1 to 4, the system databases, and anything not ONLINE; for each
                    // remaining database it builds a dynamic USE, creates a user only when none
                    // exists by that name, and adds it to the role. QUOTENAME with a quote
                    // character turns @User into a string literal, and plain QUOTENAME into a
                    // bracketed name.
                    await using var cmd = new SqlCommand(backupSql, cn) { CommandTimeout = 300 };
                    // The login comes from session, so the optional rights go to the generated
                    // login even if the posted script names another.
                    cmd.Parameters.AddWithValue("@User", user);
                    await cmd.ExecuteNonQueryAsync();
                }

                if (model.AuditPermission)
                {
                    // GRANT cannot take a variable as the grantee, so the statement is built as
                    // text around the bracketed name and run through EXEC.
                    await using var cmd = new SqlCommand("DECLARE @s nvarchar(max) = N'GRANT CONTROL SERVER TO ' + QUOTENAME(@User) + N';'; EXEC (@s);", cn);
                    cmd.Parameters.AddWithValue("@User", user);
                    await cmd.ExecuteNonQueryAsync();
                }

                return Json(new { success = true, message = "Script executed successfully on " + model.ServerName.Trim() + "." });
            }
            catch (Exception ex)
            {
                // Only the server name is logged alongside the exception; the caller receives the
                // exception message text.
                _logger.LogWarning(ex, "SQL login setup script failed on {Server}.", model.ServerName);
                return Json(new { success = false, message = "Script failed: " + ex.Message });
            }
        }

        /// <summary>The core permissions the page lists as always applied, for one Windows login.</summary>
        private static string BuildScript(string windowsUser)
        {
            // Two escaped forms of the same name: a bracketed identifier with ] doubled, and an
            // N'' literal with ' doubled. For DOMAIN\O'Br]en these give [DOMAIN\O'Br]]en] and
            // N'DOMAIN\O''Br]en'.
            var login = "[" + windowsUser.Replace("]", "]]") + "]";
            var literal = "N'" + windowsUser.Replace("'", "''") + "'";
            var sb = new StringBuilder();
            sb.AppendLine("USE master;");
            sb.AppendLine("GO");
            sb.AppendLine("-- Create Login if it does not exist");
            // The existence check lets the script run again on a server where the login already
            // exists without failing at this step.
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = {literal})");
            sb.AppendLine($"    CREATE LOGIN {login} FROM WINDOWS;");
            sb.AppendLine("GO");
            sb.AppendLine("-- Create Extended Event sessions (expensive queries, deadlocks, blocking, waits)");
            sb.AppendLine($"GRANT ALTER ANY EVENT SESSION TO {login};");
            sb.AppendLine("-- Read server state and databases state");
            sb.AppendLine($"GRANT VIEW SERVER STATE TO {login};");
            sb.AppendLine($"GRANT VIEW ANY DATABASE TO {login};");
            sb.AppendLine("-- Read server configuration and object metadata");
            sb.AppendLine($"GRANT VIEW ANY DEFINITION TO {login};");
            sb.AppendLine("GO");
            sb.AppendLine("-- Read SQL Server log");
            // xp_readerrorlog lives in master, so the login needs a database user there before
            // EXECUTE can be granted; the USER_ID check skips creation when one exists.
            sb.AppendLine($"IF USER_ID({literal}) IS NULL CREATE USER {login} FOR LOGIN {login};");
            sb.AppendLine($"GRANT EXECUTE ON sys.xp_readerrorlog TO {login};");
            sb.AppendLine("GO");
            // The job and backup history objects live in msdb, which needs its own user for the
            // login before the role membership and SELECT grants can apply.
            sb.AppendLine("USE msdb;");
            sb.AppendLine("GO");
            sb.AppendLine($"IF USER_ID({literal}) IS NULL CREATE USER {login} FOR LOGIN {login};");
            sb.AppendLine("-- Read agent job status");
            sb.AppendLine($"ALTER ROLE SQLAgentReaderRole ADD MEMBER {login};");
            sb.AppendLine($"GRANT SELECT ON dbo.sysjobs TO {login};");
            sb.AppendLine($"GRANT SELECT ON dbo.sysjobhistory TO {login};");
            sb.AppendLine($"GRANT SELECT ON dbo.sysjobactivity TO {login};");
            sb.AppendLine($"GRANT EXECUTE ON dbo.agent_datetime TO {login};");
            sb.AppendLine("-- Read all backup history");
            sb.AppendLine($"GRANT SELECT ON dbo.backupset TO {login};");
            sb.AppendLine($"GRANT SELECT ON dbo.backupmediafamily TO {login};");
            sb.AppendLine($"GRANT SELECT ON dbo.backupmediaset TO {login};");
            sb.AppendLine("GO");
            return sb.ToString();
        }
    }
}
