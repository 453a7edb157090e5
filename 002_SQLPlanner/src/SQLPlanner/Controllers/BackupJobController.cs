/*
 * Connect stores a serialized connection state in session, under one key for the source server and
 * another for the test server; PreviewSql and Save read it back, and Save clears both keys only
 * after it succeeds. Save runs its checks in a fixed order, and the first failure is the message
 * returned. It then writes the job header, the backup configuration, one row per database and the
 * optional test-restore row in a single transaction. The schedule task and schedule row are
 * written after the commit on the same open connection, so a failure there is reported while the
 * job rows already exist. The preview and the stored SQL come from the same BuildBackupSql call
 * for each database.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// Create SQL Backup Job: connect to a SQL Server (DB Scripter's connect step), choose databases and
/// backup options, optionally a test server each backup is restored and checked on (a second connect
/// step), preview the prepared SQL and save the job (JobType 1) with its schedule. The
/// schedule's task starts the job runner with the JobID; it runs each database's prepared SQL on
/// master and takes the scalar it returns as the backup file's name.
/// </summary>
[Authorize]
public class BackupJobController : Controller
{
    /// <summary>
    /// Connect writes the source server's state under this key; PreviewSql and Save read it through
    /// GetConnectState.
    /// </summary>
    private const string ConnectSessionKey = "BackupJob_Connect";
    /// <summary>
    /// A separate key, so connecting to the test server leaves the source server's state alone;
    /// Save reads it only when RestoreToAnotherTestSrvr is set.
    /// </summary>
    private const string TestConnectSessionKey = "BackupJob_TestServerConnect";
    /// <summary>
    /// Camel-case property names for the successful Connect reply only.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly IDBScripterService _connectService;
    private readonly ILogger<BackupJobController> _logger;
    private readonly string _plannerCs;
    /// <summary>
    /// Key for CryptoEngine.Encrypt on both stored passwords; the constructor throws if it or the
    /// planner connection string is missing, so the controller cannot be built without them.
    /// </summary>
    private readonly string _cryptoKey;
    /// <summary>
    /// May be null; it is handed unchanged to the schedule-task registration.
    /// </summary>
    private readonly string? _consoleAppPath;

    public BackupJobController(IDBScripterService connectService, ILogger<BackupJobController> logger, IConfiguration configuration)
    {
        _connectService = connectService;
        _logger = logger;
        _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
        _consoleAppPath = configuration["ConsoleApplicationPath"];
    }

    [HttpGet]
    public IActionResult Create() => View();

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Connect([FromBody] DBScripterConnectRequest req, [FromQuery] bool testServer = false)
    {
        // The role check comes before input validation, so a non-Admin gets 403 even for an
        // incomplete request.
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { error = "Read-Only Access: you do not have permission to perform this action." });
        if (string.IsNullOrWhiteSpace(req.ServerName) || string.IsNullOrWhiteSpace(req.UserId))
            return StatusCode(400, new { error = "Server and SQL user name are required." });

        // Server and user are trimmed, but the password is kept as typed and a null one becomes
        // empty; the state always starts on master.
        var conn = new DBScripterConnectState { Server = req.ServerName.Trim(), UserId = req.UserId.Trim(), Password = req.Password ?? "", DefaultDb = "master" };
        try
        {
            // Listing the databases doubles as the connection test. The state is stored only after
            // it succeeds, so a failed connect leaves any earlier state under that key in place.
            var databases = await _connectService.GetDatabasesAsync(conn);
            // testServer picks the key: ?testServer=true stores the restore target's state without
            // touching the source server's.
            HttpContext.Session.SetString(testServer ? TestConnectSessionKey : ConnectSessionKey, JsonSerializer.Serialize(conn));
            return Json(new { success = true, databases }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup job connect failed for server {Server}.", req.ServerName);
            // A connection failure returns 200 with success false and the exception message,
            // unlike the 403 and 400 replies for role and input problems.
            return Json(new { success = false, error = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult PreviewSql([FromBody] BackupJobSaveRequest model)
    {
        // Only the presence of the source state is checked; the generated SQL depends solely on
        // the request.
        if (GetConnectState() is null) return StatusCode(400, new { message = "Not connected. Please connect to a server first." });
        var error = ValidateOptions(model);
        if (error != "") return Json(new { success = false, message = error });
        // Scripts are separated by a GO line and a blank line. For example, Sales and HR give
        // Sales' script, then GO, then HR's script. The same separator joins the copy stored in
        // ShowPreparedSQL.
        return Json(new { success = true, sql = string.Join("\nGO\n\n", model.Databases.Select(db => BuildBackupSql(db, model))) });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save([FromBody] BackupJobSaveRequest model)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { message = "Read-Only Access: you do not have permission to perform this action." });

        var conn = GetConnectState();
        // Unlike PreviewSql, a missing state here returns 200 with success false rather than 400.
        if (conn is null) return Json(new { success = false, message = "Not connected. Please connect to a server first." });
        // Each later check runs only while error is still empty, so the message is the first
        // failure in this order: options, job name, schedule, test connection, then the test
        // restore paths.
        var error = ValidateOptions(model);
        if (error == "" && string.IsNullOrWhiteSpace(model.JobName)) error = "Job Name is required.";
        if (error == "") error = DBScripterController.ValidateSchedule(model.Schedule);
        // The test state is read only when the restore option is on, so a leftover test connection
        // is otherwise ignored.
        var test = model.RestoreToAnotherTestSrvr ? GetConnectState(TestConnectSessionKey) : null;
        if (error == "" && model.RestoreToAnotherTestSrvr && test is null) error = "Connect to the test server the backups are restored on.";
        // test is non-null only when the option is on, so these three values are required only for
        // a test restore.
        if (error == "" && test is not null && (string.IsNullOrWhiteSpace(model.SharedDirectoryPath) || string.IsNullOrWhiteSpace(model.TestServerRestoreDirectoryPath) || string.IsNullOrWhiteSpace(model.TestServerDBName)))
            error = "The test restore needs the shared directory, the test server's restore folder and the database name to restore as.";
        if (error != "") return Json(new { success = false, message = error });

        // A new GUID string shared by every row of this job and by the schedule.
        var jobId = Guid.NewGuid().ToString();
        // Built once, so the per-database rows and the combined ShowPreparedSQL text match.
        var commands = model.Databases.Select(db => BuildBackupSql(db, model)).ToList();
        try
        {
            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();
            // Every insert shares this transaction. An exception before CommitAsync disposes it
            // uncommitted, which rolls the inserts back, so no partial job is left.
            await using (var tx = (SqlTransaction)await cn.BeginTransactionAsync())
            {
                await using (var cmd = new SqlCommand(
                    "INSERT INTO [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient) " +
                    "VALUES (@JobID,@JobName,@JobDescription,1,0,@SendEmailOn,@Email)", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.Parameters.AddWithValue("@JobName", model.JobName.Trim());
                    cmd.Parameters.AddWithValue("@JobDescription", model.JobDescription ?? "");
                    cmd.Parameters.AddWithValue("@SendEmailOn", model.SendEmailOn);
                    // A null address is stored as an empty string, here and in the configuration
                    // row.
                    cmd.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                    await cmd.ExecuteNonQueryAsync();
                }

                await using (var cmd = new SqlCommand(
                    "INSERT INTO [BackupJobConfiguration] ([BackupID],[JobID],[ServerAddress],[UserID],[PWD],[DBName],[BackupType],[StorageLocationID],[StorageLocationPath]," +
                    "[Compression],[Copyonly],[continueonerror],[verifybackup],[performchecksum],[EncryptionEnabled],[EncryptionAlgorithm],[EncryptionCertificate]," +
                    "[IsEnabledDeleteBackupFile],[DeleteAfterNday],[RestoreToAnotherTestSrvr],[ShowPreparedSQL],[SendEmailOn],[JobExecutionStatusEmailRecepient],[IsDeleted]) " +
                    "VALUES (NEWID(),@JobID,@ServerAddress,@UserID,@PWD,@DBName,@BackupType,@StorageLocationID,@StorageLocationPath," +
                    "@Compression,@Copyonly,@ContinueOnError,@VerifyBackup,@PerformChecksum,@EncryptionEnabled,@EncryptionAlgorithm,@EncryptionCertificate," +
                    "@DeleteEnabled,@DeleteAfterNday,@RestoreToAnotherTestSrvr,@ShowPreparedSQL,@SendEmailOn,@Email,0)", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.Parameters.AddWithValue("@ServerAddress", conn.Server);
                    cmd.Parameters.AddWithValue("@UserID", conn.UserId);
                    // The source password is stored encrypted with the configured key.
                    cmd.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(conn.Password, _cryptoKey));
                    // All selected databases share one comma-joined value, for example "Sales,HR";
                    // the per-database rows below carry the SQL itself.
                    cmd.Parameters.AddWithValue("@DBName", string.Join(",", model.Databases));
                    cmd.Parameters.AddWithValue("@BackupType", model.BackupType);
                    cmd.Parameters.AddWithValue("@StorageLocationID", model.StorageLocationID);
                    cmd.Parameters.AddWithValue("@StorageLocationPath", model.StorageLocationPath.Trim());
                    cmd.Parameters.AddWithValue("@Compression", model.Compression);
                    cmd.Parameters.AddWithValue("@Copyonly", model.CopyOnly);
                    cmd.Parameters.AddWithValue("@ContinueOnError", model.ContinueOnError);
                    cmd.Parameters.AddWithValue("@VerifyBackup", model.VerifyBackup);
                    cmd.Parameters.AddWithValue("@PerformChecksum", model.PerformChecksum);
                    cmd.Parameters.AddWithValue("@EncryptionEnabled", model.EncryptionEnabled);
                    // Algorithm and certificate are stored only when encryption is on; otherwise
                    // both are empty strings, whatever the request sent.
                    cmd.Parameters.AddWithValue("@EncryptionAlgorithm", model.EncryptionEnabled ? model.EncryptionAlgorithm ?? "" : "");
                    cmd.Parameters.AddWithValue("@EncryptionCertificate", model.EncryptionEnabled ? model.EncryptionCertificate ?? "" : "");
                    cmd.Parameters.AddWithValue("@DeleteEnabled", model.IsEnabledDeleteBackupFile);
                    // Retention is stored as 0 days when deletion is off.
                    cmd.Parameters.AddWithValue("@DeleteAfterNday", model.IsEnabledDeleteBackupFile ? model.DeleteAfterNday : 0);
                    // Taken from test rather than the request flag; the two agree, because
                    // validation rejects the flag when no test state exists.
                    cmd.Parameters.AddWithValue("@RestoreToAnotherTestSrvr", test is not null);
                    cmd.Parameters.AddWithValue("@ShowPreparedSQL", string.Join("\nGO\n\n", commands));
                    cmd.Parameters.AddWithValue("@SendEmailOn", model.SendEmailOn);
                    cmd.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                    await cmd.ExecuteNonQueryAsync();
                }

                // One row per database: the runner runs each and takes its scalar as the file name.
                foreach (var sql in commands)
                {
                    await using var cmd = new SqlCommand("INSERT INTO [Backup_DB_One_OR_MultiDB_ForBackup] ([JobID],[ShowPreparedSQL]) VALUES (@JobID,@ShowPreparedSQL)", cn, tx);
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.Parameters.AddWithValue("@ShowPreparedSQL", sql);
                    await cmd.ExecuteNonQueryAsync();
                }

                // The runner copies each backup through the shared directory into the restore folder and
                // restores it there (SQLMaint_Common_Jobs.PrepareRestoreDB_Cmd) from these columns; it reads
                // TestServer_Restore_Command_Prepared but runs nothing from it, and deletes the shared copy
                // whenever the backup was written to the server's disk.
                if (test is not null)
                {
                    await using var cmd = new SqlCommand(
                        "INSERT INTO [BackupFile_Restore_Test_Server] ([JobID],[SharedDirectoryPath],[TestServerName],[TestServer_UserID],[TestServer_Password],[TestServer_DBName]," +
                        "[TestServer_DropDB_IfExists],[TestServer_RestoreDirectoryPath],[TestServer_PerformDBCCCheckDB],[TestServer_EnableDisableCmdShell],[TestServer_DeleteBakFile_FromSharedDir],[RestoreWithRecovery]) " +
                        "VALUES (@JobID,@SharedDirectoryPath,@TestServerName,@UserID,@PWD,@DBName,@DropDB,@RestoreDirectoryPath,@DBCC,@CmdShell,@DeleteBakFile,@RestoreWithRecovery)", cn, tx);
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.Parameters.AddWithValue("@SharedDirectoryPath", model.SharedDirectoryPath!.Trim());
                    cmd.Parameters.AddWithValue("@TestServerName", test.Server);
                    cmd.Parameters.AddWithValue("@UserID", test.UserId);
                    cmd.Parameters.AddWithValue("@PWD", CryptoEngine.Encrypt(test.Password, _cryptoKey));
                    cmd.Parameters.AddWithValue("@DBName", model.TestServerDBName!.Trim());
                    cmd.Parameters.AddWithValue("@DropDB", model.TestServerDropDBIfExists);
                    cmd.Parameters.AddWithValue("@RestoreDirectoryPath", model.TestServerRestoreDirectoryPath!.Trim());
                    cmd.Parameters.AddWithValue("@DBCC", model.TestServerPerformDBCCCheckDB);
                    cmd.Parameters.AddWithValue("@CmdShell", model.TestServerEnableDisableCmdShell);
                    cmd.Parameters.AddWithValue("@DeleteBakFile", model.StorageLocationID == "SERVER_DISK");
                    // Stored as the keyword RECOVERY or NORECOVERY rather than as a bit.
                    cmd.Parameters.AddWithValue("@RestoreWithRecovery", model.RestoreWithRecovery ? "RECOVERY" : "NORECOVERY");
                    await cmd.ExecuteNonQueryAsync();
                }
                // The commit comes before the scheduling work; from here on the job rows remain
                // even if scheduling throws.
                await tx.CommitAsync();
            }

            // The schedule as DB Scripter keeps it: a task that starts the runner with the JobID,
            // and its ScheduleDetailMaster row.
            var warnings = new List<string>();
            // The schedule receives the new JobId before it is registered and stored.
            model.Schedule.JobId = jobId;
            // The suffix is local time in yyyyMMddHHmmss, so saving the same job name again a
            // second or more later gives a different task name.
            var taskName = $"SQLMaint_Backup_{DBScripterController.SanitizeForTaskName(model.JobName.Trim())}_{DateTime.Now:yyyyMMddHHmmss}";
            // Anything added to warnings is returned joined by spaces as the success message.
            DBScripterController.RegisterDBScripterScheduleTask(_consoleAppPath, _logger, taskName, jobId, model.Schedule, warnings);
            // This runs after the transaction block on cn, which is still open.
            await DBScripterController.UpsertScheduleRowAsync(cn, jobId, model.Schedule, null, taskName, DBScripterController.BuildScheduleDescription(model.Schedule));

            // Both states are cleared only on success, so a failed save can be retried without
            // connecting again.
            HttpContext.Session.Remove(ConnectSessionKey);
            HttpContext.Session.Remove(TestConnectSessionKey);
            return Json(new { success = true, message = string.Join(" ", warnings), redirect = Url.Action("Index", "MonitoredJobList") + "#Maintenance_Jobs" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backup job save failed for server {Server}.", conn.Server);
            return Json(new { success = false, message = ex.Message });
        }
    }

    private DBScripterConnectState? GetConnectState(string key = ConnectSessionKey)
    {
        var json = HttpContext.Session.GetString(key);
        // Null when the key was never set or was removed by a successful Save.
        return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<DBScripterConnectState>(json);
    }

    /// <summary>Returns "" when the databases and options make a backup command.</summary>
    private static string ValidateOptions(BackupJobSaveRequest m)
    {
        if (m.Databases.Count == 0) return "Select at least one database to back up.";
        if (string.IsNullOrWhiteSpace(m.StorageLocationPath)) return "Enter the folder the backup files are written to.";
        if (m.EncryptionEnabled && (string.IsNullOrWhiteSpace(m.EncryptionAlgorithm) || string.IsNullOrWhiteSpace(m.EncryptionCertificate)))
            return "Encryption needs an algorithm and a server certificate.";
        return "";
    }

    /// <summary>
    /// One database's backup as the runner runs it on master: the file is named when it runs
    /// (database, backup type, date and time) in the storage folder, optionally verified, and its
    /// name is selected last. For example, FULL of Sales to C:\Backup gives
    /// C:\Backup\Sales_FULL_20260101_220000.bak and returns Sales_FULL_20260101_220000.bak.
    /// </summary>
    internal static string BuildBackupSql(string db, BackupJobSaveRequest m)
    {
        // Only LOG changes the statement and the extension. Any other BackupType gives BACKUP
        // DATABASE and .bak, and only DIFFERENTIAL adds an option.
        var log = m.BackupType == "LOG";
        var folder = m.StorageLocationPath.Trim();
        // A backslash is appended unless the path already ends in a separator, so C:\Backup
        // becomes C:\Backup\ while D:/bak/ is left as is.
        if (!folder.EndsWith('\\') && !folder.EndsWith('/')) folder += "\\";
        var options = new List<string>();
        if (m.BackupType == "DIFFERENTIAL") options.Add("DIFFERENTIAL");
        if (m.Compression) options.Add("COMPRESSION");
        if (m.CopyOnly) options.Add("COPY_ONLY");
        if (m.PerformChecksum) options.Add("CHECKSUM");
        if (m.ContinueOnError) options.Add("CONTINUE_AFTER_ERROR");
        // The certificate is bracket-quoted with any ] doubled, so a]b becomes [a]]b]; the
        // algorithm is inserted as given.
        if (m.EncryptionEnabled) options.Add($"ENCRYPTION (ALGORITHM = {m.EncryptionAlgorithm}, SERVER CERTIFICATE = [{m.EncryptionCertificate!.Replace("]", "]]")}])");

        var sb = new StringBuilder();
        // The name is computed on the server when the script runs: style 112 gives yyyymmdd, and
        // style 108 gives hh:mi:ss with the colons removed. Quotes in the database name are
        // doubled so it stays inside the N'' literal.
        sb.AppendLine($"DECLARE @FileName NVARCHAR(500) = N'{db.Replace("'", "''")}_{m.BackupType}_' + CONVERT(NVARCHAR(8), GETDATE(), 112) + N'_' + REPLACE(CONVERT(NVARCHAR(8), GETDATE(), 108), N':', N'') + N'.{(log ? "trn" : "bak")}';");
        sb.AppendLine($"DECLARE @FilePath NVARCHAR(1000) = N'{folder.Replace("'", "''")}' + @FileName;");
        // WITH is added only when some option exists; for example, compression with checksum gives
        // WITH COMPRESSION, CHECKSUM.
        sb.AppendLine($"BACKUP {(log ? "LOG" : "DATABASE")} [{db.Replace("]", "]]")}] TO DISK = @FilePath" + (options.Count > 0 ? " WITH " + string.Join(", ", options) : "") + ";");
        // Verification reads the same @FilePath and adds CHECKSUM only when the backup was taken
        // with it.
        if (m.VerifyBackup) sb.AppendLine("RESTORE VERIFYONLY FROM DISK = @FilePath" + (m.PerformChecksum ? " WITH CHECKSUM" : "") + ";");
        // This is the last statement, so the scalar is the bare file name, not the full path.
        sb.Append("SELECT @FileName;");
        return sb.ToString();
    }
}
