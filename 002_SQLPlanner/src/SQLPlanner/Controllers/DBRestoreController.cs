/*
 * Restores a SQL Server database from a backup file that sits on the target host, through a page
 * workflow. Connect tests the credentials against master and saves them in session, and the JSON
 * endpoints read that state to list backup history and browse the host's drives and folders. Each
 * endpoint opens its own short-lived connection from the saved credentials instead of keeping one
 * open. BuildRestoreSql produces one script: PreviewSql shows it with literal paths, and Restore
 * runs it with parameters, so both validate the form the same way. Every JSON endpoint reports
 * failure as ok=false with a message instead of throwing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Restores a Microsoft SQL Server database from a backup file on the SQL Server host.
    /// The restore runs on the app server's SqlConnection to "master".
    ///
    /// The "Browse" endpoints list the SQL Server host's drives and directories
    /// (xp_fixeddrives / xp_dirtree) for picking a backup file or a data/log destination folder.
    /// </summary>
    [Authorize]
    public class DBRestoreController : Controller
    {
        /// <summary>
        /// Session key under which Connect stores the JSON-serialized ConnectState; every endpoint
        /// except Index and PreviewSql reads it back and treats its absence as an expired session.
        /// </summary>
        private const string ConnectSessionKey = "dbrestore_connect_state";

        private readonly string _plannerCs;

        public DBRestoreController(IConfiguration configuration, ILogger<DBRestoreController> logger)
        {
            // A missing connection string makes construction throw, so a request to this
            // controller fails at once rather than running with a null value.
            _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }
        private readonly ILogger<DBRestoreController> _logger;

        /// <summary>
        /// A null naming policy keeps property names exactly as declared (e.g. ServerName,
        /// BackupStartDate) in the session JSON and in the responses that pass these options;
        /// case-insensitive reading lets stored state round-trip whatever the casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Credentials saved by a successful Connect; later endpoints reconnect with these values
        /// rather than with fresh form input.
        /// </summary>
        private class ConnectState
        {
            public string ServerName { get; set; } = "";
            public string UserID { get; set; } = "";
            public string Password { get; set; } = "";
        }

        private void SaveState(object s) => HttpContext.Session.SetString(ConnectSessionKey, JsonSerializer.Serialize(s, JsonOpts));
        /// <summary>
        /// Returns null when nothing was saved this session, which callers turn into the "session
        /// expired" error.
        /// </summary>
        private ConnectState? GetState()
        {
            var json = HttpContext.Session.GetString(ConnectSessionKey);
            return json is null ? null : JsonSerializer.Deserialize<ConnectState>(json, JsonOpts);
        }

        /// <summary>
        /// Builds a SQL authentication connection string; null parts become empty strings instead
        /// of throwing, and ConnectTimeout is in seconds, so an unreachable server fails after
        /// about a minute.
        /// </summary>
        private static string ProdConn(string server, string db, string user, string pwd)
            => new SqlConnectionStringBuilder
            {
                DataSource = server ?? "",
                InitialCatalog = db ?? "",
                UserID = user ?? "",
                Password = pwd ?? "",
                ConnectTimeout = 60,
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Optional
            }.ConnectionString;

        /// <summary>
        /// Allows only letters, digits, underscore, space, $, #, dot and hyphen, so quotes and
        /// brackets are rejected: "Sales_Copy" passes while "x]; DROP" fails.
        /// </summary>
        private static bool IsSafeIdentifier(string s) => !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^[A-Za-z0-9_ \$\#\.\-]+$");
        /// <summary>
        /// Wraps a name as a bracketed identifier and doubles any closing bracket: "my]db" becomes
        /// "[my]]db]".
        /// </summary>
        private static string QN(string ident) => "[" + ident.Replace("]", "]]") + "]";

        [HttpGet]
        public IActionResult Index() => View(new DBRestoreFormModel());

        [HttpPost, ValidateAntiForgeryToken, AdminOnly]
        public async Task<IActionResult> Connect(DBRestoreFormModel model)
        {
            try
            {
                // Connects to master only to prove that the server and credentials work; a null
                // password is sent as empty.
                await using var cn = new SqlConnection(ProdConn(model.ServerName, "master", model.UserID, model.Password ?? ""));
                await cn.OpenAsync();
                // Reached only after OpenAsync succeeds; on failure neither this flag nor the
                // session changes, so state saved by an earlier Connect stays in place.
                model.Connected = true;
                SaveState(new ConnectState { ServerName = model.ServerName, UserID = model.UserID, Password = model.Password ?? "" });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DB restore connect failed for {Server}.", model.ServerName);
                model.StatusIsError = true;
                model.StatusMessage = "Connection failed: " + ex.Message;
            }
            // Both outcomes re-render Index with the posted model, so the form keeps its values.
            return View("Index", model);
        }

        /// <summary>
        /// Lists the distinct database names present in the msdb backup history on the SQL Server
        /// host, as a JSON endpoint.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> BackupDatabases()
        {
            var state = GetState();
            // Without saved state there are no credentials to connect with, so the call stops
            // here.
            if (state is null) return Json(new { ok = false, error = "Your connection session expired -- please Connect again." });
            try
            {
                await using var cn = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password));
                await cn.OpenAsync();
                // Joining backupset to backupmediafamily lists only databases with a recorded
                // backup file; DISTINCT collapses the repeats that multiple backups of one
                // database produce.
                await using var cmd = new SqlCommand("SELECT distinct database_name FROM msdb.dbo.backupset b WITH(NOLOCK) INNER JOIN msdb.dbo.backupmediafamily mf WITH(NOLOCK) ON b.media_set_id = mf.media_set_id ORDER BY database_name", cn);
                var names = new List<string>();
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) names.Add(r.GetString(0));
                return Json(new { ok = true, databases = names });
            }
            catch (Exception ex) { return Json(new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// The 300 most recent backupset history rows for a specific database, filtered by backup
        /// type (D = Full, I = Differential, L = Log).
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> BackupHistory(string database, string type)
        {
            var state = GetState();
            if (state is null) return Json(new { ok = false, error = "Your connection session expired -- please Connect again." });
            if (type != "D" && type != "I" && type != "L") return Json(new { ok = false, error = "Invalid backup type filter." });
            try
            {
                await using var cn = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password));
                await cn.OpenAsync();
                // TOP 300 with ORDER BY backup_start_date DESC keeps the newest backups; the CASE
                // turns the one-letter type code into a label, and position is the backup set's
                // index inside its file.
                await using var cmd = new SqlCommand("SELECT top 300 backup_start_date, backup_finish_date, mf.physical_device_name BackupFileLocation, database_name, name descrption, server_name, backup_size, CASE WHEN upper(b.[type])='D' THEN 'Full Database' WHEN upper(b.[type])='I' THEN 'Differential database' WHEN upper(b.[type])='L' THEN 'Log' WHEN upper(b.[type])='F' THEN 'File or filegroup' WHEN upper(b.[type])='G' THEN 'Differential file' WHEN upper(b.[type])='P' THEN 'Partial' WHEN upper(b.[type])='Q' THEN 'Differential partial' END BackupType, position FROM msdb.dbo.backupset b WITH(NOLOCK) INNER JOIN msdb.dbo.backupmediafamily mf WITH(NOLOCK) ON b.media_set_id = mf.media_set_id WHERE upper(b.[type]) = @Type AND Upper(database_name) = @DbName ORDER BY backup_start_date DESC", cn);
                cmd.Parameters.AddWithValue("@Type", type);
                // Both sides are uppercased, so "sales" matches history recorded as "Sales"; a
                // null name is sent as an empty string rather than a null parameter.
                cmd.Parameters.AddWithValue("@DbName", (database ?? "").ToUpperInvariant());
                var rows = new List<MsdbBackupSetRow>();
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Null columns become empty strings. Dates are formatted as "yyyy-MM-dd
                    // HH:mm:ss" and backup_size gets thousands separators, e.g. 1048576 becomes
                    // "1,048,576" under a culture that uses commas.
                    rows.Add(new MsdbBackupSetRow
                    {
                        BackupStartDate = r["backup_start_date"] is DateTime d1 ? d1.ToString("yyyy-MM-dd HH:mm:ss") : "",
                        BackupFinishDate = r["backup_finish_date"] is DateTime d2 ? d2.ToString("yyyy-MM-dd HH:mm:ss") : "",
                        BackupFileLocation = r["BackupFileLocation"] as string ?? "",
                        DatabaseName = r["database_name"] as string ?? "",
                        Description = r["descrption"] as string ?? "",
                        ServerName = r["server_name"] as string ?? "",
                        BackupSize = r["backup_size"] == DBNull.Value ? "" : Convert.ToDouble(r["backup_size"]).ToString("N0"),
                        BackupType = r["BackupType"] as string ?? "",
                        Position = r["position"]?.ToString() ?? ""
                    });
                }
                // Passing JsonOpts keeps the MsdbBackupSetRow property names as declared, e.g.
                // BackupFileLocation, instead of camelCasing them.
                return Json(new { ok = true, rows }, JsonOpts);
            }
            catch (Exception ex) { return Json(new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Lists the SQL Server host's fixed drive roots (xp_fixeddrives) -- the browser's top
        /// folder-picker level.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> BrowseRoots()
        {
            var state = GetState();
            if (state is null) return Json(new { ok = false, error = "Your connection session expired -- please Connect again." });
            try
            {
                await using var cn = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password));
                await cn.OpenAsync();
                // xp_fixeddrives returns a drive letter and free megabytes for each fixed drive;
                // the table variable captures that output so that only the letter, with a colon
                // appended, comes back.
                await using var cmd = new SqlCommand("Declare @DriveList table(DriveName nvarchar(5), MBFree numeric(16,2)) Insert into @DriveList EXEC master..xp_fixeddrives select DriveName+':' from @DriveList", cn);
                var nodes = new List<BrowseFolderNode>();
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var letter = r.GetString(0); // e.g. "C:"
                    // The trailing backslash lets Path go straight to BrowseChildren: "C:" yields
                    // Path "C:\".
                    nodes.Add(new BrowseFolderNode { Name = letter, Path = letter + "\\" });
                }
                return Json(new { ok = true, nodes }, JsonOpts);
            }
            catch (Exception ex) { return Json(new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Lists a specific directory's own immediate children (folders and files, per xp_dirtree's
        /// own Is_File flag) -- clicking a folder row in the browser expands it via an AJAX call
        /// here for its children.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> BrowseChildren(string path)
        {
            var state = GetState();
            if (state is null) return Json(new { ok = false, error = "Your connection session expired -- please Connect again." });
            try
            {
                await using var cn = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password));
                await cn.OpenAsync();
                // xp_dirtree with depth 1 and file flag 1 returns only the immediate entries of
                // @folderpath, files included, each with its Is_File marker.
                await using var cmd = new SqlCommand("Declare @DirNames table(DriveName nvarchar(500), Depth int, Is_File int) insert into @DirNames EXEC master.dbo.xp_dirtree @folderpath, 1, 1 select DriveName, Is_File from @DirNames", cn);
                cmd.Parameters.AddWithValue("@folderpath", path);
                var nodes = new List<object>();
                // Normalizes to one trailing backslash before joining, so "D:\Backups" and
                // "D:\Backups\" both give child paths like "D:\Backups\a.bak". A null path throws
                // here, inside the try, and comes back as ok=false.
                var basePath = path.EndsWith('\\') ? path : path + "\\";
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var name = r.GetString(0);
                    // A null Is_File counts as a folder.
                    var isFile = !r.IsDBNull(1) && r.GetInt32(1) == 1;
                    nodes.Add(new { name, path = basePath + name, isFile });
                }
                return Json(new { ok = true, nodes });
            }
            catch (Exception ex) { return Json(new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Builds the actual RESTORE script text -- shared by PreviewSql (displays it for review)
        /// and Restore (executes it) so the two can never drift apart. The backup file path and
        /// destination folders are passed as the @P_Path / @P_DataPath / @P_LogPath parameters;
        /// the database name is validated and inlined as a quoted identifier.
        /// </summary>
        private static (string Sql, string FilePath, string DataPath, string LogPath, string? Error) BuildRestoreSql(DBRestoreFormModel m)
        {
            // Checks run in this order and the first failure is returned as Error with the other
            // parts empty, so callers must test Error before using Sql.
            if (string.IsNullOrWhiteSpace(m.DatabaseName)) return ("", "", "", "", "Please enter the database name to create.");
            if (!IsSafeIdentifier(m.DatabaseName)) return ("", "", "", "", "Database name contains characters that are not allowed.");
            if (string.IsNullOrWhiteSpace(m.BackupFilePath)) return ("", "", "", "", "Please select a backup file to restore from.");
            if (string.IsNullOrWhiteSpace(m.DataFileLocation)) return ("", "", "", "", "Please select a data (mdf) file destination folder.");
            if (string.IsNullOrWhiteSpace(m.LogFileLocation)) return ("", "", "", "", "Please select a log (ldf) file destination folder.");

            // The trailing backslash lets the script append logical names directly: "E:\Data"
            // becomes "E:\Data\".
            var dataPath = m.DataFileLocation.EndsWith('\\') ? m.DataFileLocation : m.DataFileLocation + "\\";
            var logPath = m.LogFileLocation.EndsWith('\\') ? m.LogFileLocation : m.LogFileLocation + "\\";
            // When recovery is off, NORECOVERY is added so further differential or log backups can
            // be applied afterwards.
            var recoveryClause = !m.WithRecovery ? ",NORECOVERY " : "";
            var replaceClause = m.WithReplace ? ",REPLACE " : "";
            // KEEP_REPLICATION is emitted only together with recovery; when WithRecovery is false
            // the KeepReplication setting has no effect.
            var keepReplicationClause = m.KeepReplication && m.WithRecovery ? ",KEEP_REPLICATION " : "";
            // The bracketed name is later embedded inside a T-SQL string literal, which is why the
            // script below doubles its quotes again.
            var qDbName = QN(m.DatabaseName);

            // The script reads the backup's file list with RESTORE FILELISTONLY into a temp table,
            // builds a RESTORE DATABASE statement with one MOVE per file, and executes it
            // dynamically. SnapshotUrl is added on major version 13 and above so the table matches
            // the FILELISTONLY output there. @PathLiteral doubles quotes because the path is
            // spliced into dynamic SQL. Data files keep their extension through
            // RIGHT(PhysicalName,4), so logical name Sales from Sales.mdf moves to
            // E:\Data\Sales.mdf, while log files always get .ldf. WITH FILE = 1 restores the first
            // backup set in the file.
            return ("DECLARE @Path VARCHAR(1000) = @P_Path, @RestoreDataPath NVARCHAR(max) = @P_DataPath, @RestoreLogPath NVARCHAR(max) = @P_LogPath " +
                     "DECLARE @PathLiteral NVARCHAR(max) = REPLACE(@Path, '''', '''''') " +
                     "Create Table #TABLERestoreCK (LogicalName VARCHAR(128), [PhysicalName] VARCHAR(128), [Type] VARCHAR(1), [FileGroupName] VARCHAR(128), [Size] VARCHAR(128), [MaxSize] VARCHAR(128), [FileId] VARCHAR(128), [CreateLSN] VARCHAR(128), [DropLSN] VARCHAR(128), [UniqueId] VARCHAR(128), [ReadOnlyLSN] VARCHAR(128), [ReadWriteLSN] VARCHAR(128), [BackupSizeInBytes] VARCHAR(128), [SourceBlockSize] VARCHAR(128), [FileGroupId] VARCHAR(128), [LogGroupGUID] VARCHAR(128), [DifferentialBaseLSN] VARCHAR(128), [DifferentialBaseGUID] VARCHAR(128), [IsReadOnly] VARCHAR(128), [IsPresent] VARCHAR(128), [TDEThumbprint] VARCHAR(128)) " +
                     "if (SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS INT)) >= 13 alter Table #TABLERestoreCK add SnapshotUrl VARCHAR(528) " +
                     "INSERT INTO #TABLERestoreCK EXEC('RESTORE FILELISTONLY FROM DISK=''' + @PathLiteral + '''') " +
                     "DECLARE @restoreScript NVARCHAR(max) = 'RESTORE DATABASE " + qDbName.Replace("'", "''") + " FROM DISK =''' + @PathLiteral + ''' WITH FILE = 1 ' " +
                     "SELECT @restoreScript += CHAR(10) + ' ,MOVE ''' + REPLACE(LogicalName, '''', '''''') + ''' TO ''' + REPLACE(@RestoreDataPath + LogicalName + RIGHT(PhysicalName,4), '''', '''''') + '''' FROM #TABLERestoreCK WHERE Type = 'D' " +
                     "SELECT @restoreScript += ' ,MOVE ''' + REPLACE(LogicalName, '''', '''''') + ''' TO ''' + REPLACE(@RestoreLogPath + LogicalName + '.ldf', '''', '''''') + '''' FROM #TABLERestoreCK WHERE Type = 'L' " +
                     $"SET @restoreScript += ' , NOUNLOAD {recoveryClause}{replaceClause}{keepReplicationClause}, STATS = 10 ' " +
                     "exec (@restoreScript) " +
                     "Drop Table #TABLERestoreCK",
                    m.BackupFilePath, dataPath, logPath, null);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public IActionResult PreviewSql(DBRestoreFormModel model)
        {
            // Runs the same validation as Restore but needs no session or connection, so it works
            // before Connect.
            var (script, _, dataPath, logPath, error) = BuildRestoreSql(model);
            if (error is not null) return Json(new { ok = false, error });
            // Replace the parameter references with the actual quoted literal values, so the
            // preview is a single readable, copy-pasteable RESTORE script rather than a
            // parameterized fragment (Restore itself parameterizes instead) -- single quotes
            // inside the path literals need doubling here, since this is shown as raw SQL.
            var display = script
                .Replace("@P_Path", "'" + model.BackupFilePath.Replace("'", "''") + "'")
                .Replace("@P_DataPath", "'" + dataPath.Replace("'", "''") + "'")
                .Replace("@P_LogPath", "'" + logPath.Replace("'", "''") + "'");
            return Json(new { ok = true, sql = display });
        }

        [HttpPost, ValidateAntiForgeryToken, AdminOnly]
        public async Task<IActionResult> Restore(DBRestoreFormModel model)
        {
            var state = GetState();
            // The restore always runs on the session's server; a form whose ServerName differs is
            // rejected rather than sent there.
            if (state is null || state.ServerName != model.ServerName)
                return Json(new { ok = false, error = "Your connection session expired -- please Connect again before restoring." });

            var (script, filePath, dataPath, logPath, error) = BuildRestoreSql(model);
            if (error is not null) return Json(new { ok = false, error });

            // Logged before execution, so the attempt is recorded even when the restore then
            // fails.
            _logger.LogInformation("Restore starting: server={Server} db={Db} backupFile={File} replace={Replace} recovery={Recovery}",
                state.ServerName, model.DatabaseName, filePath, model.WithReplace, model.WithRecovery);
            try
            {
                await using var cn = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password));
                // CommandTimeout is in seconds; this large value lets long restores finish without
                // the client abandoning them.
                await using var cmd = new SqlCommand(script, cn) { CommandTimeout = 999000 };
                // Parameter names must match the @P_ references that BuildRestoreSql declares in
                // the script.
                cmd.Parameters.AddWithValue("@P_Path", filePath);
                cmd.Parameters.AddWithValue("@P_DataPath", dataPath);
                cmd.Parameters.AddWithValue("@P_LogPath", logPath);
                await cn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
                _logger.LogInformation("Restore completed: server={Server} db={Db}", state.ServerName, model.DatabaseName);
                return Json(new { ok = true, message = "Database restored successfully." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Restore failed: server={Server} db={Db}", state.ServerName, model.DatabaseName);
                // The SQL Server error text goes back to the page after the "Restore failed:"
                // prefix.
                return Json(new { ok = false, error = "Restore failed: " + ex.Message });
            }
        }
    }
}
