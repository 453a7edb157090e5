/*
 * Serves the create and edit screens for a SQL Server monitoring job and stores the job in the
 * planner database. Both flows depend on session state in a fixed order. Connect signs in to the
 * monitored server and stores a ConnectState, and Save or SaveEdit refuse to write unless that
 * state exists and names the same JobID. Editing adds an earlier step, OpenEdit, which stores the
 * chosen job id for Edit, Connect and SaveEdit to read. After its database transaction commits,
 * Save starts capture scripts, registers scheduled tasks and launches a first pull, reporting
 * their failures as warnings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Task = System.Threading.Tasks.Task;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// Every action needs a signed-in user. The state-changing POST actions also carry AdminOnly
    /// and antiforgery validation, and Save and SaveEdit check the Admin role again themselves
    /// before writing anything.
    /// </summary>
    [Authorize]
    public class AlertController : Controller
    {
        /// <summary>
        /// Session slot for the serialized ConnectState. Connect and ConnectEditAsync write it on
        /// success, and Save and SaveEdit read it. OpenEdit, Edit and ConnectEditAsync remove it
        /// before a fresh attempt, and Save removes it after a successful create, so each create
        /// needs its own Connect.
        /// </summary>
        private const string SessionKey = "alert_connect_state";
        // The edited job is kept under its own key so it survives the Connect round trip, which clears SessionKey.
        private const string EditJobSessionKey = "alert_edit_jobid";

        /// <summary>
        /// Connection string for the planner's own database, which holds JobMaster, AlertMe, the
        /// threshold rows and the schedule rows. Connections to monitored servers are built per
        /// request by BuildAuthConnectionString instead.
        /// </summary>
        private readonly string _plannerCs;
        private readonly string _monitoredServerCryptoKey;
        /// <summary>
        /// Key handed to CryptoEngine.Encrypt when a login password is written to AlertMe.Pwd by
        /// Save or SaveEdit.
        /// </summary>
        private readonly string _cryptoEngineKey;
        /// <summary>
        /// Optional path of the console application. When it is blank, RegisterScheduledTask adds a
        /// warning, while EnsureRollupTask and TryExecuteConsoleAppNow simply return without doing
        /// anything.
        /// </summary>
        private readonly string? _consoleAppPath;
        private readonly ILicenseChecker _licenseChecker;
        private readonly ILogger<AlertController> _logger;

        public AlertController(IConfiguration configuration, ILicenseChecker licenseChecker, ILogger<AlertController> logger)
        {
            // Missing configuration throws here, so the controller cannot be constructed and no
            // action runs without the planner connection string and the encryption key.
            _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _monitoredServerCryptoKey = configuration["AlertCrypto:MonitoredServerKey"] ?? "<monitored-server-key>";
            _cryptoEngineKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _consoleAppPath = configuration["ConsoleApplicationPath"];
            _licenseChecker = licenseChecker;
            _logger = logger;
        }

        /// <summary>Which monitoring job is currently being edited (edit session only).</summary>
        private string? GetEditJobId()
        {
            // Reads the job id stored by OpenEdit and reformats it. For example, an upper-case
            // GUID comes back in the lower-case hyphenated form that Guid.ToString() produces. A
            // missing or malformed value yields null, and every caller treats null as an expired
            // edit session.
            var raw = HttpContext.Session.GetString(EditJobSessionKey);
            return Guid.TryParse(raw, out var id) ? id.ToString() : null;
        }

        /// <summary>
        /// Property names are written exactly as declared, so GetConnectState reads back the same
        /// names that SaveConnectState wrote.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = null
        };

        /// <summary>
        /// Snapshot of the last successful Connect, kept in session between requests. It carries
        /// the typed password as entered, so Save can reconnect to run capture scripts and can
        /// store the password encrypted. Save and SaveEdit take the server, login and OS type from
        /// here rather than from the posted form.
        /// </summary>
        private class ConnectState
        {
            public string JobID { get; set; } = "";
            public string ServerName { get; set; } = "";
            public string AuthType { get; set; } = "";
            public string UserID { get; set; } = "";
            public string Password { get; set; } = "";
            public string DefaultDBtoConnect { get; set; } = "";
            public string OsType { get; set; } = "";
            public bool IsSysAdmin { get; set; }
            public string HostName { get; set; } = "";
            public string SqlHostName { get; set; } = "";
            public string AzureDbCsv { get; set; } = "";
            /// <summary>
            /// Only the edit-mode Connect fills this list. SaveEdit copies it back onto the form,
            /// because LoadForEditAsync does not query the monitored server.
            /// </summary>
            public List<string> AvailableDatabases { get; set; } = new();
        }

        /// <summary>
        /// One row of AlertMe_Threshold_Definition. Category maps to CategoryName, Param1 and
        /// Param2 to Parameter1 and Parameter2, and Required to ThresholdRequired. IntervalHours
        /// becomes PullData_Interval_Hour, but only when a row is inserted.
        /// </summary>
        private record ThresholdSpec(string Category, string Param1, string Param2, bool Required, int IntervalHours);

        /// <summary>
        /// Replaces whatever state was stored before, so only the most recent Connect can be saved.
        /// </summary>
        private void SaveConnectState(ConnectState s) =>
            HttpContext.Session.SetString(SessionKey, JsonSerializer.Serialize(s, JsonOpts));

        private ConnectState? GetConnectState()
        {
            var json = HttpContext.Session.GetString(SessionKey);
            // Null when the session never held a Connect or has lost it; both Save actions then
            // ask the user to connect again.
            return json == null ? null : JsonSerializer.Deserialize<ConnectState>(json, JsonOpts);
        }

        /// <summary>GET /Alert/Create.</summary>
        [HttpGet]
        public async Task<IActionResult> Create()
        {
            // The gate returns a redirect result when the license is invalid, lacks the monitoring
            // app or is an expired trial. A null result lets the action continue.
            if (await CheckLicenseGateAsync() is { } gate) return gate;
            var model = new AlertFormModel();
            // Only the customer dropdown is loaded here. Server lists, drives and databases stay
            // empty until Connect succeeds.
            await PopulateCustomerNamesAsync(model);
            return View(model);
        }

        /// <summary>PostBack from the Monitored Job List modal -- hands off to Edit().</summary>
        [HttpPost, ValidateAntiForgeryToken, AdminOnly]
        public IActionResult OpenEdit(string jobId)
        {
            // Clearing the connect state means a Save cannot reuse credentials from a job that was
            // being edited or created earlier.
            HttpContext.Session.Remove(SessionKey); // start a fresh connect for this job's server
            // A malformed id removes any earlier edit id, so Edit redirects back to the job list
            // instead of opening a stale job.
            if (Guid.TryParse(jobId, out var id))
                HttpContext.Session.SetString(EditJobSessionKey, id.ToString());
            else
                HttpContext.Session.Remove(EditJobSessionKey);
            // Post-redirect-get: Edit reads the id from session, so the id never appears in the
            // URL.
            return RedirectToAction(nameof(Edit));
        }

        /// <summary>GET /Alert/Edit - loads an existing monitoring job into the form; the user reviews
        /// settings and authenticates themselves with Connect before Save commits any changes.</summary>
        [HttpGet]
        public async Task<IActionResult> Edit()
        {
            // Edit re-checks the license gate that Create also applies, because Edit is reachable
            // by a direct GET.
            if (await CheckLicenseGateAsync() is { } gate) return gate;
            var jobId = GetEditJobId();
            if (jobId == null)
            {
                TempData["Error"] = "No monitoring job selected. Choose a job from the Monitored Job List and click Edit Alert.";
                return RedirectToAction("Index", "MonitoredJobList");
            }
            // LoadForEditAsync returns null when the job is deleted, is not an alert job or does
            // not exist; all of these redirect with the same message.
            var model = await LoadForEditAsync(jobId);
            if (model == null)
            {
                TempData["Error"] = "Monitoring job not found.";
                return RedirectToAction("Index", "MonitoredJobList");
            }
            // The form opens disconnected and without a stored login. The user must run Connect
            // before SaveEdit will accept the changes.
            HttpContext.Session.Remove(SessionKey);
            model.Connected = false;
            return View(model);
        }

        /// <summary>PostBack from the "Connect" button -- authenticates against the typed server/login and
        /// loads everything the view needs.</summary>
        [HttpPost, ValidateAntiForgeryToken, AdminOnly]
        public async Task<IActionResult> Connect(AlertFormModel model)
        {
            // Customers are loaded first so that every view returned below, including the error
            // paths, has its dropdown filled.
            await PopulateCustomerNamesAsync(model);
            // The posted IsEdit flag routes to ConnectEditAsync, which reloads the job from the
            // database and takes only the login fields from the form.
            if (model.IsEdit)
            {
                var jobId = GetEditJobId();
                if (jobId == null)
                {
                    TempData["Error"] = "Your edit session expired. Choose the job again from the Monitored Job List.";
                    return RedirectToAction("Index", "MonitoredJobList");
                }
                return await ConnectEditAsync(model, jobId);
            }

            if (model.AuthType == "Windows Authentication" && !model.UserID.Contains('\\'))
            {
                model.StatusMessage = "Please enter user name in a format: Domain_name OR Computer_name\\UserName";
                model.StatusIsError = true;
                // IsEdit is false on this path, so the ternary always picks the Create view.
                return View(model.IsEdit ? "Edit" : "Create", model);
            }

            // The license quantity check applies only to new jobs; the edit branch above has
            // already returned.
            if (await CheckOverUsageAsync() is { } overUsageMessage)
            {
                model.StatusMessage = overUsageMessage;
                model.StatusIsError = true;
                return View(model.IsEdit ? "Edit" : "Create", model);
            }

            // IsEdit is false here, so every Connect generates a fresh Guid. A second Connect
            // therefore replaces the JobID in both the form and the session, and Save compares the
            // two.
            string jobIdNew = model.IsEdit && !string.IsNullOrEmpty(model.JobID) ? model.JobID : Guid.NewGuid().ToString();
            // A null password is passed as an empty string so that the connection-string builder
            // always receives text.
            string connStr = BuildAuthConnectionString(model.AuthType, model.ServerName, model.DefaultDBtoConnect,
                model.UserID, model.Password ?? "");

            try
            {
                // The connection is opened with the typed credentials. A login, network or query
                // failure anywhere below jumps to the catch and leaves no new state in session.
                await using var cn = new SqlConnection(connStr);
                await cn.OpenAsync();

                // Classifies the server. If @@version mentions Windows the result is WINDOWS,
                // which wins over Linux because it is tested second. With neither, EngineEdition 5
                // or 8 gives the two managed names, and any other edition gives its number as
                // text. A null result falls back to WINDOWS.
                model.OsType = await ExecScalarStringAsync(cn,
                    "DECLARE @version nvarchar(500) = '' , @OS_Found_ID int , @OS_Name nvarchar(100) ='OTHERS' " +
                    "SELECT @version = @@version  SELECT @OS_Found_ID = CHARINDEX('Linux', @version)   " +
                    "if (@OS_Found_ID > 0) Set @OS_Name = 'LINUX'  " +
                    "SELECT @OS_Found_ID = CHARINDEX('Windows', @version)   " +
                    "if (@OS_Found_ID > 0) Set @OS_Name = 'WINDOWS'  " +
                    "if (@OS_Name = 'OTHERS' )   " +
                    "select @OS_Name =  case when SERVERPROPERTY('EngineEdition') = 5 then 'SQL Database (ManagedDB)' " +
                    "    when SERVERPROPERTY('EngineEdition') = 8 then 'Azure SQL Managed Instance'       " +
                    "          else cast(SERVERPROPERTY('EngineEdition') as nvarchar(10)) end " +
                    "SELECT @OS_Name OS_Type  ") ?? "WINDOWS";

                // Records whether the typed login is a sysadmin. Save later passes this flag to
                // the extended-event script builders.
                model.IsSysAdmin = await ExecIsSysAdminAsync(cn, model.UserID);
                // The machine name fills both HostName and SqlHostName in the stored state.
                model.HostName = await ExecScalarStringAsync(cn, "Select serverproperty('machinename');") ?? "";
                // Only ONLINE databases are offered for selection on the create form.
                model.AvailableDatabases = await ExecStringListAsync(cn,
                    "select Name from sys.databases where state_desc = 'ONLINE' ");
                // System and sample databases are removed by substring, ignoring case. A database
                // named "Sales_msdb_copy" or "mastermind" is dropped too, because it contains
                // "msdb" or "master".
                var excludeAlways = new[] { "ReportServer", "ReportServerTempDB", "tempdb", "model", "resource", "master", "AdventureWorks", "msdb" };
                var filteredDbs = model.AvailableDatabases.Where(d => !excludeAlways.Any(x => d.Contains(x, StringComparison.OrdinalIgnoreCase))).ToList();
                // Each check gets its own copy of the list, so unticking a database for one check
                // leaves the other checks untouched.
                model.MdfCheckDatabases = new List<string>(filteredDbs);
                model.LdfCheckDatabases = new List<string>(filteredDbs);
                model.StorageAnalysisDatabases = new List<string>(filteredDbs);
                model.FullBackupDatabases = filteredDbs.Where(d => !d.Equals("tempdb", StringComparison.OrdinalIgnoreCase)).ToList();
                model.DiffBackupDatabases = filteredDbs.Where(d => !new[] { "tempdb", "master", "model" }.Any(x => d.Equals(x, StringComparison.OrdinalIgnoreCase))).ToList();
                // Log backups start from the same selection as differential backups.
                model.LogBackupDatabases = new List<string>(model.DiffBackupDatabases);
                // This exact string, produced by the OS query for EngineEdition 5, is what every
                // later branch tests to tell Azure SQL Database apart.
                model.IsAzureManagedDb = model.OsType == "SQL Database (ManagedDB)";

                // Only Windows hosts get drive letters, read through xp_fixeddrives into a table
                // variable. The first drive returned becomes the default location for capture
                // files.
                if (model.OsType == "WINDOWS")
                {
                    model.AvailableDrives = await ExecStringListAsync(cn,
                        "Declare @DirNames table(DriveName nvarchar(10), MBfreeSpace int) " +
                        "insert into @DirNames EXEC master.dbo.xp_fixeddrives select DriveName from @DirNames");
                    model.ExtendedDataDrive = model.AvailableDrives.FirstOrDefault();
                }
                else if (model.IsAzureManagedDb)
                {
                    // For Azure SQL Database every online database except master is selectable,
                    // taken from the unfiltered list, and all of them start selected.
                    model.AvailableAzureDatabases = model.AvailableDatabases.Where(d => !d.Equals("master", StringComparison.OrdinalIgnoreCase)).ToList();
                    model.AzureDatabases = new List<string>(model.AvailableAzureDatabases);
                    model.ExtendedDataLocationCheck = false;
                }
                else
                {
                    // Linux and any other non-Azure host get a filesystem path instead of a drive
                    // letter.
                    model.ExtendedDataPathNonWindows = "/tmp/";
                }

                // Defaults for new alerts.
                if (model.IsAzureManagedDb)
                {
                    // On Azure SQL Database the drive, backup, wait, agent and performance-counter
                    // checks start switched off. The ExtendedDataLocationCheck was already cleared
                    // in the branch above.
                    model.DiskDriveCheck = false; model.FullBackupCheck = false; model.DiffBackupCheck = false;
                    model.LogBackupCheck = false; model.WaitsAnalysisCheck = false; model.EnableAgentCheck = false;
                    model.MonitorPerfCntCheck = false; model.MonitorPerfCntValue = "NO";
                }
                else
                {
                    // On every other host these checks start switched on, and capture to the
                    // extended-data location is enabled.
                    model.DiskDriveCheck = true; model.FullBackupCheck = true; model.DiffBackupCheck = true;
                    model.LogBackupCheck = true; model.WaitsAnalysisCheck = true; model.EnableAgentCheck = true;
                    model.ExtendedDataLocationCheck = true; model.MonitorPerfCntCheck = true; model.MonitorPerfCntValue = "YES";
                }

                model.JobID = jobIdNew;
                model.Connected = true;
                // The duplicate check runs only for new jobs and matches ServerAddress exactly. A
                // hit marks the form as an error but still saves the state; Save repeats the check
                // and then refuses.
                model.DuplicateScheduleExists = !model.IsEdit && await IsAlertDataPullScheduleAvailableAsync(model.ServerName);
                if (model.DuplicateScheduleExists)
                {
                    model.StatusMessage = $"There is already a Monitoring job defined on server: {model.ServerName}, edit this alert instead.";
                    model.StatusIsError = true;
                }

                // The state leaves AvailableDatabases empty; the create flow never reads it back
                // from session.
                SaveConnectState(new ConnectState
                {
                    JobID = jobIdNew,
                    ServerName = model.ServerName,
                    AuthType = model.AuthType,
                    UserID = model.UserID,
                    Password = model.Password ?? "",
                    DefaultDBtoConnect = model.DefaultDBtoConnect,
                    OsType = model.OsType,
                    IsSysAdmin = model.IsSysAdmin,
                    HostName = model.HostName,
                    SqlHostName = model.HostName
                });
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user and logged together with the server
                // name. The model keeps whatever it had before the failure.
                model.StatusMessage = "Connection failed: " + ex.Message;
                model.StatusIsError = true;
                _logger.LogWarning(ex, "Alert Connect failed for server {Server}", model.ServerName);
            }

            return View(model.IsEdit ? "Edit" : "Create", model);
        }

        /// <summary>Edit-mode Connect: authenticates with the server/login the user just typed and keeps the
        /// job's settings exactly as loaded by LoadForEditAsync; only Save persists changes.</summary>
        private async Task<IActionResult> ConnectEditAsync(AlertFormModel posted, string jobId)
        {
            // Settings are always reloaded from the database, so edits typed into the form before
            // clicking Connect are discarded.
            var model = await LoadForEditAsync(jobId);
            if (model == null)
            {
                TempData["Error"] = "Monitoring job not found.";
                return RedirectToAction("Index", "MonitoredJobList");
            }

            // A blank authentication choice keeps the type stored with the job.
            model.AuthType = string.IsNullOrWhiteSpace(posted.AuthType) ? model.AuthType : posted.AuthType;
            model.UserID = posted.UserID?.Trim() ?? "";
            // A blank default database becomes master, for example an empty field connects to
            // master on the monitored server.
            model.DefaultDBtoConnect = string.IsNullOrWhiteSpace(posted.DefaultDBtoConnect) ? "master" : posted.DefaultDBtoConnect.Trim();
            model.Connected = false;
            // Clearing the state before trying means that a failed Connect leaves SaveEdit nothing
            // to accept.
            HttpContext.Session.Remove(SessionKey);

            if (model.AuthType == "Windows Authentication" && !model.UserID.Contains('\\'))
            {
                model.StatusMessage = "Please enter user name in a format: Domain_name OR Computer_name\\UserName";
                model.StatusIsError = true;
                return View("Edit", model);
            }

            // The password is taken only from this post; LoadForEditAsync always blanks it.
            var password = posted.Password ?? "";
            string connStr = BuildAuthConnectionString(model.AuthType, model.ServerName, model.DefaultDBtoConnect,
                model.UserID, password);

            try
            {
                await using var cn = new SqlConnection(connStr);
                await cn.OpenAsync();

                model.IsSysAdmin = await ExecIsSysAdminAsync(cn, model.UserID);
                model.HostName = await ExecScalarStringAsync(cn, "Select serverproperty('machinename');") ?? "";
                // Unlike the create path, this lists every database, online or not, sorted by
                // name.
                model.AvailableDatabases = await ExecStringListAsync(cn, "select name from sys.databases order by name");

                // OsType here is the stored value from AlertMe, not a fresh detection from the
                // server.
                if (model.IsAzureManagedDb)
                {
                    model.AvailableAzureDatabases = model.AvailableDatabases.Where(d => !d.Equals("master", StringComparison.OrdinalIgnoreCase)).ToList();
                    // The Azure selection comes from the saved CSV, so the databases that were
                    // ticked before stay ticked.
                    model.AzureDatabases = await LoadAzureDbNamesAsync(jobId);
                }

                model.Connected = true;
                model.StatusMessage = $"Connected to {model.ServerName}. Review the alert settings and click Save to apply them (including the login above).";
                model.StatusIsError = false;

                // AvailableDatabases is stored in session so that SaveEdit can rebuild the form
                // lists without reconnecting.
                SaveConnectState(new ConnectState
                {
                    JobID = jobId,
                    ServerName = model.ServerName,
                    AuthType = model.AuthType,
                    UserID = model.UserID,
                    Password = password,
                    DefaultDBtoConnect = model.DefaultDBtoConnect,
                    OsType = model.OsType,
                    IsSysAdmin = model.IsSysAdmin,
                    HostName = model.HostName,
                    SqlHostName = model.HostName,
                    AvailableDatabases = model.AvailableDatabases
                });
            }
            catch (Exception ex)
            {
                model.StatusMessage = "Connection failed: " + ex.Message;
                model.StatusIsError = true;
                _logger.LogWarning(ex, "Alert Edit Connect failed for server {Server}", model.ServerName);
            }

            return View("Edit", model);
        }

        /// <summary>
        /// Returns the Azure databases saved for a job.
        /// </summary>
        private async Task<List<string>> LoadAzureDbNamesAsync(string jobId)
        {
            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand(
                "SELECT ISNULL(AzureManagedSQLDB_Name,'NA') FROM [AlertMe] WITH (NOLOCK) WHERE JobID = @JobID", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            // A missing row or a NULL column both produce an empty or placeholder string here.
            var csv = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
            // Splits the stored CSV and drops the placeholder; for example "db1, db2" gives [db1,
            // db2], and NULL, read as 'NA', gives an empty list.
            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Where(s => s != "NA").ToList();
        }

        /// <summary>PostBack from the Create page -- writes the new monitoring job (JobMaster, AlertMe, its threshold
        /// rows and the data-pull schedule) for the server Connect authenticated against, starts the capture
        /// sessions on that server and registers the scheduled data pull.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [AdminOnly]
        public async Task<IActionResult> Save(AlertFormModel model)
        {
            // Forcing IsEdit to false keeps a tampered hidden field from sending this post down
            // the edit rendering.
            model.IsEdit = false;
            await PopulateCustomerNamesAsync(model);

            // The role is checked here as well as through AdminOnly, and the Create view shows the
            // refusal.
            if (!User.IsInRole("Admin"))
            {
                model.StatusMessage = "Only administrators may create monitoring jobs.";
                model.StatusIsError = true;
                return View("Create", model);
            }

            // The session state must exist and carry the same JobID as the posted form, compared
            // without case. A form left over from an earlier Connect, or from another tab, is
            // rejected.
            var state = GetConnectState();
            if (state == null || !string.Equals(state.JobID, model.JobID, StringComparison.OrdinalIgnoreCase))
            {
                model.Connected = false;
                model.StatusMessage = "Your connection session expired -- please click Connect again before saving.";
                model.StatusIsError = true;
                return View("Create", model);
            }

            // From here on, the server, login and OS type come from the session rather than the
            // post, so Save writes exactly what Connect signed in with.
            var jobId = state.JobID;
            var userId = state.UserID;
            var password = state.Password;
            var authType = state.AuthType;
            model.JobID = jobId;
            model.ServerName = state.ServerName;
            model.AuthType = state.AuthType;
            model.UserID = state.UserID;
            model.DefaultDBtoConnect = state.DefaultDBtoConnect;
            model.OsType = state.OsType;
            model.IsAzureManagedDb = state.OsType == "SQL Database (ManagedDB)";
            model.IsSysAdmin = state.IsSysAdmin;
            model.HostName = state.HostName;
            model.Connected = true;

            // Azure databases are checked through a stored procedure. Every other server is
            // checked for an existing data-pull schedule on the same address.
            model.DuplicateScheduleExists = model.IsAzureManagedDb
                ? await IsAzureManagedDbAlreadyMonitoredAsync(model.ServerName)
                : await IsAlertDataPullScheduleAvailableAsync(model.ServerName);
            if (model.DuplicateScheduleExists)
            {
                model.StatusMessage = $"There is already a Monitoring job defined on server: {model.ServerName}, edit this alert instead.";
                model.StatusIsError = true;
                return View("Create", model);
            }

            // The capture location is empty for Azure SQL Database, a drive letter on Windows with
            // "C" as the fallback, and a path elsewhere with "/tmp/" as the fallback.
            var driveOrPath = model.IsAzureManagedDb ? ""
                : model.OsType == "WINDOWS" ? (model.ExtendedDataDrive ?? "C") : (model.ExtendedDataPathNonWindows ?? "/tmp/");
            // The timestamp makes each schedule name unique per second. Sanitizing turns
            // characters such as '\' in a named instance into '_', so "HOST\INST" becomes
            // "HOST_INST".
            var scheduleName = SanitizeForTaskName("SQLMaint_AlertDataPull_" + model.ServerName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"));

            try
            {
                await using (var cn = new SqlConnection(_plannerCs))
                {
                    await cn.OpenAsync();
                    // All five writes below share this transaction. Either the job, its AlertMe
                    // row, its thresholds and its schedule are all committed, or none are.
                    await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();

                    // JobType is always 8 for these jobs. LoadForEditAsync and SaveEdit filter on
                    // the same value, so a row with another type is invisible to this controller.
                    await using (var cmd = new SqlCommand(
                        "insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient,Cust_ID) " +
                        "values (@JobID,@JobName,@JobDescription,8,0,0,@JobExecutionStatusEmailRecepient,@Cust_ID)", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@JobID", jobId);
                        cmd.Parameters.AddWithValue("@JobName", AsParam(model.JobName));
                        cmd.Parameters.AddWithValue("@JobDescription", "");
                        cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", AsParam(model.EmailAddress));
                        // A blank customer choice is stored as NULL rather than as an empty id.
                        cmd.Parameters.AddWithValue("@Cust_ID", string.IsNullOrWhiteSpace(model.CustId) ? DBNull.Value : model.CustId);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    await using (var cmd = new SqlCommand(
                        "insert into [AlertMe] ([JobID],[ServerAddress],[UserID],[Pwd],[DBName],[SendEmailOn],[EmailProfileID],JobExecutionStatusEmailRecepient," +
                        "Extended_Event_File_Drive_Location,SQL_Hosted_OSType,AzureManagedSQLDB_Name,PULL_QRY_PLAN_DATA,Login_Authentication_Type,IsDeleted) " +
                        "values (@JobID,@ServerAddress,@UserID,@Pwd,@DBName,@SendEmailOn,@EmailProfileID,@JobExecutionStatusEmailRecepient," +
                        "@Extended_Event_File_Drive_Location,@SQL_Hosted_OSType,@AzureManagedSQLDB_Name,@PULL_QRY_PLAN_DATA,@Login_Authentication_Type,0)", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@JobID", jobId);
                        cmd.Parameters.AddWithValue("@ServerAddress", model.ServerName);
                        cmd.Parameters.AddWithValue("@UserID", AsParam(userId));
                        // An empty password, such as for an integrated login, is stored as NULL.
                        // Any other password is encrypted with the configured key.
                        cmd.Parameters.AddWithValue("@Pwd", string.IsNullOrEmpty(password) ? (object)DBNull.Value : CryptoEngine.Encrypt(password, _cryptoEngineKey));
                        cmd.Parameters.AddWithValue("@DBName", AsParam(model.DefaultDBtoConnect));
                        cmd.Parameters.AddWithValue("@SendEmailOn", 0);
                        cmd.Parameters.AddWithValue("@EmailProfileID", 1);
                        cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", AsParam(model.EmailAddress));
                        cmd.Parameters.AddWithValue("@Extended_Event_File_Drive_Location", driveOrPath);
                        cmd.Parameters.AddWithValue("@SQL_Hosted_OSType", AsParam(model.OsType));
                        // Azure databases are saved as a plain comma-joined list, for example
                        // "db1,db2", which LoadAzureDbNamesAsync splits back. Other servers store
                        // an empty string.
                        cmd.Parameters.AddWithValue("@AzureManagedSQLDB_Name", model.IsAzureManagedDb ? string.Join(",", model.AzureDatabases ?? new List<string>()) : "");
                        // Plan pulling is stored as true only when the box is ticked and the
                        // chosen value is "1".
                        cmd.Parameters.AddWithValue("@PULL_QRY_PLAN_DATA", model.PullExecPlanCheck && model.PullExecPlanValue == "1");
                        cmd.Parameters.AddWithValue("@Login_Authentication_Type", AsParam(authType));
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Create writes every threshold row with a direct INSERT, including the
                    // create-only pull categories.
                    foreach (var spec in BuildThresholdSpecs(model, model.IsAzureManagedDb, isCreate: true))
                        await InsertOrUpdateThresholdAsync(cn, tx, jobId, spec, "INSERT");

                    // This runs after the threshold inserts because it updates the DIFF_BACKUP row
                    // those inserts just created.
                    await using (var cmd = new SqlCommand(
                        "update AlertMe_Threshold_Definition set [Notification_postpone_HowLong_HH_MM_DD] = @SkipDaysToNotify " +
                        "where JobID = @JobID and CategoryName = 'DIFF_BACKUP_MISSING_ALERT_ONLY'", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@JobID", jobId);
                        // The selected days are joined with commas. An empty or null selection
                        // stores an empty string, which LoadForEditAsync reads back as no days.
                        cmd.Parameters.AddWithValue("@SkipDaysToNotify", string.Join(",", model.DiffBackupExcludeDays ?? new List<string>()));
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // IsDataPullType = 1 marks this as the data-pull schedule. Both duplicate
                    // detection and the later schedule-name lookup rely on that flag.
                    await using (var cmd = new SqlCommand(
                        "insert into [ScheduleDetailMaster] ([JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency],IsDataPullType) " +
                        "values (@JobID,@ScheduleName,@ScheduleStartDateTime,@Sch_Description,@Frequency,1)", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@JobID", jobId);
                        cmd.Parameters.AddWithValue("@ScheduleName", scheduleName);
                        // The start time is stored as text in local time, formatted year-first.
                        cmd.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@Sch_Description", $"Monitoring data collector, pull from SQL server every {model.Frequency} minute(s)");
                        cmd.Parameters.AddWithValue("@Frequency", model.Frequency.ToString());
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Everything after the commit changes the monitored server or the local
                    // machine and cannot be rolled back; problems there are collected as warnings.
                    await tx.CommitAsync();
                }

                // Capture sessions on the monitored server: per database for Azure SQL Database, server-wide otherwise.
                var saveWarnings = new List<string>();
                // The scripts receive the job id without hyphens.
                var jobIdNoHyphens = jobId.Replace("-", "");
                // Azure SQL Database gets one long-query capture per selected database, each on
                // its own connection to that database.
                if (model.IsAzureManagedDb)
                {
                    foreach (var db in model.AzureDatabases ?? new List<string>())
                    {
                        // This reuses the stored login but swaps the initial catalog for the
                        // database being set up.
                        var captureState = new ConnectState { AuthType = authType, ServerName = model.ServerName, UserID = userId, Password = password, DefaultDBtoConnect = db };
                        // An empty location is passed for Azure, matching the empty capture
                        // location saved in AlertMe.
                        var result = await TryRunExtendedEventScriptAsync(captureState, ExtendedEventScripts.BuildLongQueriesScript(state.OsType, state.IsSysAdmin, "", jobIdNoHyphens));
                        if (result != "SUCCESS") saveWarnings.Add($"Long query capture on database {db}: {result}");
                    }
                }
                else if (model.ExtendedDataLocationCheck)
                {
                    if (model.DeadlockCheck)
                    {
                        var result = await TryRunExtendedEventScriptAsync(state, ExtendedEventScripts.BuildDeadlockScript(state.OsType, state.IsSysAdmin, driveOrPath, jobIdNoHyphens));
                        if (result != "SUCCESS") saveWarnings.Add($"Deadlock capture: {result}");
                    }
                    var longQueries = await TryRunExtendedEventScriptAsync(state, ExtendedEventScripts.BuildLongQueriesScript(state.OsType, state.IsSysAdmin, driveOrPath, jobIdNoHyphens));
                    if (longQueries != "SUCCESS") saveWarnings.Add($"Long query capture: {longQueries}");
                }

                // Both integrated login types count as Windows logins. Their typed name and
                // password become the scheduled task's run-as account.
                var isWindowsLogin = authType is "Windows Authentication" or "Azure Active Directory - Integrated";
                // The console application receives the job id as its only argument, every
                // Frequency minutes.
                RegisterScheduledTask(scheduleName, model.Frequency, jobId, isWindowsLogin, userId, password, saveWarnings);
                // The shared rollup task is only needed when wait analysis is ticked, and it is
                // left alone if it already points at this console path.
                if (model.WaitsAnalysisCheck)
                    EnsureRollupTask(saveWarnings);
                // Starts one pull right away instead of waiting for the first scheduled run.
                TryExecuteConsoleAppNow(jobId, saveWarnings);

                // Removing the state after success means a repeated post of this form fails the
                // JobID check instead of inserting the same job twice.
                HttpContext.Session.Remove(SessionKey);
                model.StatusIsError = false;
                model.StatusMessage = $"Alert & Monitor Plan on server {model.ServerName} created." +
                    (saveWarnings.Count > 0 ? " Warnings: " + string.Join(" | ", saveWarnings) : "");
                return View("Create", model);
            }
            catch (Exception ex)
            {
                // Failures during the transaction reach this catch. An uncommitted transaction is
                // rolled back when it is disposed, so no partial job remains.
                _logger.LogError(ex, "Alert Save failed for server {Server}", model.ServerName);
                model.StatusMessage = "Save failed: " + ex.Message;
                model.StatusIsError = true;
                return View("Create", model);
            }
        }

        /// <summary>PostBack from the Edit page -- updates an existing monitoring job in place
        /// rather than creating a new one.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [AdminOnly]
        public async Task<IActionResult> SaveEdit(AlertFormModel model)
        {
            // IsEdit is forced to true so that the Edit view renders even if the hidden field was
            // altered.
            model.IsEdit = true;
            await PopulateCustomerNamesAsync(model);

            if (!User.IsInRole("Admin"))
            {
                model.StatusMessage = "Only administrators may edit monitoring jobs.";
                model.StatusIsError = true;
                return View("Edit", model);
            }

            // The job id comes from session, not the form, so a post cannot retarget another job.
            var jobId = GetEditJobId();
            if (jobId == null)
            {
                TempData["Error"] = "Your edit session expired. Choose the job again from the Monitored Job List.";
                return RedirectToAction("Index", "MonitoredJobList");
            }
            model.JobID = jobId;

            // Without a matching Connect for this job, the form is reloaded from the database and
            // the posted changes are dropped.
            var state = GetConnectState();
            if (state == null || !string.Equals(state.JobID, jobId, StringComparison.OrdinalIgnoreCase))
            {
                var reloaded = await LoadForEditAsync(jobId);
                if (reloaded == null) { TempData["Error"] = "Monitoring job not found."; return RedirectToAction("Index", "MonitoredJobList"); }
                reloaded.StatusMessage = "Your connection session expired -- please click Connect again before saving.";
                reloaded.StatusIsError = true;
                return View("Edit", reloaded);
            }

            // As in Save, the server, login and OS type come from the session state.
            var userId = state.UserID;
            var password = state.Password;
            var authType = state.AuthType;
            model.ServerName = state.ServerName;
            model.AuthType = state.AuthType;
            model.UserID = state.UserID;
            model.DefaultDBtoConnect = state.DefaultDBtoConnect;
            model.OsType = state.OsType;
            model.IsAzureManagedDb = state.OsType == "SQL Database (ManagedDB)";
            model.IsSysAdmin = state.IsSysAdmin;
            model.HostName = state.HostName;
            model.AvailableDatabases = state.AvailableDatabases;
            model.Connected = true;

            // The stored job supplies the original frequency, which decides below whether the task
            // is re-registered. The job name and agent job names are also taken from it, so posted
            // values for these are ignored.
            var originalJob = await LoadForEditAsync(jobId);
            var originalFrequency = originalJob?.Frequency ?? model.Frequency;
            if (originalJob != null)
            {
                model.JobName = originalJob.JobName;
                model.AgentJobNames = originalJob.AgentJobNames;
            }

            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                await cn.OpenAsync();
                await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();

                // Only the recipient address of JobMaster changes; the job name stays as created.
                await using (var cmd = new SqlCommand(
                    "update [JobMaster] set JobExecutionStatusEmailRecepient = @JobExecutionStatusEmailRecepient where JobID = @JobID and JobType = 8", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", model.JobID);
                    cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", AsParam(model.EmailAddress));
                    await cmd.ExecuteNonQueryAsync();
                }

                // The login, password, default database, recipient and plan-pull flag are
                // rewritten. The server address is left unchanged.
                await using (var cmd = new SqlCommand(
                    "update [AlertMe] set [UserID]=@UserID,[Pwd]=@Pwd,[DBName]=@DBName,[SendEmailOn]=@SendEmailOn, " +
                    "JobExecutionStatusEmailRecepient=@JobExecutionStatusEmailRecepient,PULL_QRY_PLAN_DATA = @PULL_QRY_PLAN_DATA, " +
                    "Login_Authentication_Type=@Login_Authentication_Type where JobID =@JobID", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", model.JobID);
                    cmd.Parameters.AddWithValue("@UserID", AsParam(userId));
                    // Encrypted exactly as Save does, with an empty password stored as NULL.
                    cmd.Parameters.AddWithValue("@Pwd", string.IsNullOrEmpty(password) ? (object)DBNull.Value : CryptoEngine.Encrypt(password, _cryptoEngineKey));
                    cmd.Parameters.AddWithValue("@DBName", AsParam(model.DefaultDBtoConnect));
                    cmd.Parameters.AddWithValue("@SendEmailOn", 0);
                    cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", AsParam(model.EmailAddress));
                    cmd.Parameters.AddWithValue("@PULL_QRY_PLAN_DATA", model.PullExecPlanCheck && model.PullExecPlanValue == "1");
                    cmd.Parameters.AddWithValue("@Login_Authentication_Type", AsParam(authType));
                    await cmd.ExecuteNonQueryAsync();
                }

                // UPDATE mode updates each category in place and inserts it only if no row
                // matched. The IntervalHours in the edit specs therefore matter only for
                // categories that were missing.
                foreach (var spec in BuildEditThresholdSpecs(model))
                    await InsertOrUpdateThresholdAsync(cn, tx, model.JobID, spec, "UPDATE");

                // This must follow the threshold updates, since it changes the same DIFF_BACKUP
                // row.
                await using (var cmd = new SqlCommand(
                    "update AlertMe_Threshold_Definition set [Notification_postpone_HowLong_HH_MM_DD] = @SkipDaysToNotify " +
                    "where JobID = @JobID and CategoryName = 'DIFF_BACKUP_MISSING_ALERT_ONLY'", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", model.JobID);
                    cmd.Parameters.AddWithValue("@SkipDaysToNotify", string.Join(",", model.DiffBackupExcludeDays ?? new List<string>()));
                    await cmd.ExecuteNonQueryAsync();
                }

                // Only 1, 2, 5 or 10 minutes change the stored frequency. For example, a posted 3
                // leaves both the schedule row and the task as they were.
                var frequency = model.Frequency;
                if (frequency is 1 or 2 or 5 or 10)
                {
                    await using var cmd = new SqlCommand(
                        "update [ScheduleDetailMaster] set [Frequency] = @Frequency where JobID = @JobID and IsDataPullType = 1", cn, tx);
                    cmd.Parameters.AddWithValue("@Frequency", frequency.ToString());
                    cmd.Parameters.AddWithValue("@JobID", model.JobID);
                    await cmd.ExecuteNonQueryAsync();
                }

                // The database changes are committed before any scheduled task is touched, so a
                // failed task update leaves the saved settings in place.
                await tx.CommitAsync();

                // A changed frequency, or a Windows login whose credentials are part of the task registration,
                // re-registers the scheduled data-pull task.
                var saveWarnings = new List<string>();
                // A Windows login re-registers the task even when the frequency is unchanged,
                // because the task stores the login's credentials.
                var isWindowsLogin = authType is "Windows Authentication" or "Azure Active Directory - Integrated";
                var frequencyIsScheduledType = frequency is 1 or 2 or 5 or 10;
                if (frequencyIsScheduledType && (model.Frequency != originalFrequency || isWindowsLogin))
                {
                    // The task name is the one recorded by Save, taken from the newest data-pull
                    // schedule of the non-deleted job.
                    var editTaskName = await GetDataPullScheduleNameAsync(model.JobID);
                    if (!string.IsNullOrEmpty(editTaskName))
                        RegisterScheduledTask(editTaskName, model.Frequency, model.JobID, isWindowsLogin, userId, password, saveWarnings);
                    else
                        saveWarnings.Add("No data-pull schedule is recorded for this job, so the scheduled task was not updated.");
                }

                // Long-query capture is run again for each selected Azure database.
                if (model.IsAzureManagedDb)
                {
                    foreach (var db in model.AzureDatabases ?? new List<string>())
                    {
                        var captureState = new ConnectState { AuthType = authType, ServerName = model.ServerName, UserID = userId, Password = password, DefaultDBtoConnect = db };
                        var result = await TryRunExtendedEventScriptAsync(captureState, ExtendedEventScripts.BuildLongQueriesScript(state.OsType, state.IsSysAdmin, "", model.JobID.Replace("-", "")));
                        if (result != "SUCCESS") saveWarnings.Add($"Long query capture on database {db}: {result}");
                    }
                }

                // Reload from the freshly saved state.
                var refreshed = await LoadForEditAsync(model.JobID) ?? model;
                // LoadForEditAsync blanks the login fields, so the session values are restored to
                // keep the form connected.
                refreshed.AuthType = state.AuthType;
                refreshed.UserID = state.UserID;
                refreshed.DefaultDBtoConnect = state.DefaultDBtoConnect;
                refreshed.IsSysAdmin = state.IsSysAdmin;
                refreshed.HostName = state.HostName;
                refreshed.AvailableDatabases = state.AvailableDatabases;
                if (refreshed.IsAzureManagedDb)
                {
                    // Azure choices are rebuilt from the database list stored at Connect, minus
                    // master, and from the saved CSV.
                    refreshed.AvailableAzureDatabases = state.AvailableDatabases.Where(d => !d.Equals("master", StringComparison.OrdinalIgnoreCase)).ToList();
                    refreshed.AzureDatabases = await LoadAzureDbNamesAsync(model.JobID);
                }
                refreshed.Connected = true;
                refreshed.StatusIsError = false;
                refreshed.StatusMessage = $"Alert & Monitor Plan on server {state.ServerName} updated." +
                    (saveWarnings.Count > 0 ? " Warnings: " + string.Join(" | ", saveWarnings) : "");
                return View("Edit", refreshed);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Alert SaveEdit failed for job {JobId}", model.JobID);
                model.StatusMessage = "Save failed: " + ex.Message;
                model.StatusIsError = true;
                return View("Edit", model);
            }
        }

        /// <summary>Comma-separated list of bracketed names, or an empty string when nothing is selected.</summary>
        private static string Bracketed(IEnumerable<string>? items)
            => items is null || !items.Any() ? "" : string.Join(",", items.Select(i => $"[{i}]"));

        /// <summary>Every threshold row a new alert writes; isCreate adds the create-time pull categories.</summary>
        private static List<ThresholdSpec> BuildThresholdSpecs(AlertFormModel m, bool isAzure, bool isCreate)
        {
            // Each spec is (category, Parameter1, Parameter2, required, pull interval in hours).
            // Database lists are bracketed, for example [A],[B]. A backup check that is off stores
            // "DB_NameList", which ParseDbList reads back as no databases. The MDFSIZE interval is
            // 2 hours on Azure and 12 hours otherwise.
            var specs = new List<ThresholdSpec>
            {
                new("CPU", m.CpuUsagePercent.ToString(), m.CpuUsageMinute.ToString(), m.CpuCheck, 0),
                new("DISKDRIVE", m.DriveSpacePercent.ToString(), "NOT_REQUIRED", m.DiskDriveCheck, 1),
                new("RAM", m.RamUsesPercent.ToString(), m.RamHours.ToString(), m.RamCheck, 0),
                new("SQLLOGERROR", m.SqlLogMinutes.ToString(), "NOT_REQUIRED", m.SqlLogCheck, 1),
                new("MDFSIZE", Bracketed(m.MdfCheckDatabases), m.MdfFreePercent.ToString(), m.MdfSizeCheck, isAzure ? 2 : 12),
                new("LDFSIZE", Bracketed(m.LdfCheckDatabases), m.LdfFreePercent.ToString(), m.LdfSizeCheck, 12),
                new("CONNECTIVITY", "", "NOT_REQUIRED", m.ConnectionCheck, 0),
                new("DEADLOCK_BLOCKING", "NOT_REQUIRED", m.DeadlockCheck ? m.BlockThresholdSeconds.ToString() : "NOT_REQUIRED", m.DeadlockCheck, 20),
                new("FULL_BACKUP_MISSING_ALERT_ONLY", m.FullBackupCheck ? Bracketed(m.FullBackupDatabases) : "DB_NameList", m.FullBackupDays.ToString(), m.FullBackupCheck, 1),
                new("DIFF_BACKUP_MISSING_ALERT_ONLY", m.DiffBackupCheck ? Bracketed(m.DiffBackupDatabases) : "DB_NameList", m.DiffBackupHours.ToString(), m.DiffBackupCheck, 2),
                new("LOG_BACKUP_MISSING_ALERT_ONLY", m.LogBackupCheck ? Bracketed(m.LogBackupDatabases) : "DB_NameList", m.LogBackupMinutes.ToString(), m.LogBackupCheck, 20),
                new("DATABASE_IO_LATENCY", "", "", m.DbIoLatencyCheck, 20),
                new("IO_TAKING_LONGER_THAN_15_SECONDS", "30", "", m.IoTakingLongerCheck, 20),
                new("CORRUPTION ERROR", "60", "", m.CorruptionErrorCheck, 20),
                new("OPERATING SYSTEM ERROR", "60", "", m.OsErrorCheck, 20),
                new("FATAL ERROR", "60", "", m.FatalErrorCheck, 20),
                new("SEVERE ERROR", "60", "", m.SevereErrorCheck, 20),
                new("MEMORY PRESSURE", "120", "", m.MemoryPressureCheck, 20),
                new("INVALID_LOGIN", "300", "", m.InvalidLoginCheck, 20),
                new("SERVER_REBOOTED", "10", "", m.ServerRebootedCheck, 20),
                new("ALWAYSON_SECONDARY_LAG_DELAY", "60", "", m.AoSecLagCheck, 20),
                new("SQL_SERVER_FAILOVER", "10", "", m.SqlFailoverCheck, 20),
                new("AO_SUSPENDED_FROM_REASONS", "60", "", m.AoSuspendedCheck, 20),
                new("MISSING LOG BLOCK IN ALWAYS ON DB", "60", "", m.MissingLogBlockAoCheck, 20),
            };

            // These categories are written only at creation. The edit specs leave them untouched,
            // although Edit still loads several of them back onto the form.
            if (isCreate)
            {
                specs.Add(new("DBSTORAGEMONITORING", Bracketed(m.StorageAnalysisDatabases), "NOT_REQUIRED", m.StorageAnalysisCheck, 12));
                specs.Add(new("STORED_PROC", "AVG_CPU", "10", true, 2));
                specs.Add(new("BACKUP_HISTORY", "", "", true, 5));
                specs.Add(new("SERVER_CONFIGURATION", "", "", true, 24));
                specs.Add(new("SRVR_PERF_QRY_DURATIONWISE", "", "", true, 2));
                specs.Add(new("DB_IO_STATS", "", "", true, 10));
                specs.Add(new("MONITOR_PERF_COUNT_RPT", m.MonitorPerfCntValue, "", m.MonitorPerfCntCheck, 10));
                specs.Add(new("AGENT_JOB_STATS", "", "", m.EnableAgentCheck, 20));
                specs.Add(new("OFFLINE_DB", "", "", m.EnableAgentCheck, 20));
                specs.Add(new("BUFFER_CACHE_HIT_RATIO_LOW", m.BufferCacheLowThreshold.ToString(), "", m.BufferCacheLowCheck, 10));
                specs.Add(new("HIGH_VLF", m.VlfSizeGb.ToString(), m.VlfCount.ToString(), m.VlfCheck, 6));
            }
            return specs;
        }

        /// <summary>Every threshold row an Edit-mode save updates.</summary>
        private static List<ThresholdSpec> BuildEditThresholdSpecs(AlertFormModel m)
        {
            // The categories match EditThresholdBindings, minus the create-only ones. OFFLINE_DB
            // stores bracketed exclusions, while AGENT_JOB_STATS stores a plain comma list that
            // ParseDbList also accepts.
            return new List<ThresholdSpec>
            {
                new("CPU", m.CpuUsagePercent.ToString(), m.CpuUsageMinute.ToString(), m.CpuCheck, 0),
                new("DISKDRIVE", m.DriveSpacePercent.ToString(), "NOT_REQUIRED", m.DiskDriveCheck, 4),
                new("RAM", m.RamUsesPercent.ToString(), m.RamHours.ToString(), m.RamCheck, 0),
                new("SQLLOGERROR", m.SqlLogMinutes.ToString(), "NOT_REQUIRED", m.SqlLogCheck, 0),
                new("MDFSIZE", Bracketed(m.MdfCheckDatabases), m.MdfFreePercent.ToString(), m.MdfSizeCheck, 4),
                new("LDFSIZE", Bracketed(m.LdfCheckDatabases), m.LdfFreePercent.ToString(), m.LdfSizeCheck, 4),
                new("CONNECTIVITY", "", "NOT_REQUIRED", m.ConnectionCheck, 0),
                new("DEADLOCK_BLOCKING", "", m.BlockThresholdSeconds.ToString(), m.DeadlockCheck, 5),
                new("DBSTORAGEMONITORING", Bracketed(m.StorageAnalysisDatabases), "NOT_REQUIRED", m.StorageAnalysisCheck, 4),
                new("FULL_BACKUP_MISSING_ALERT_ONLY", Bracketed(m.FullBackupDatabases), m.FullBackupDays.ToString(), m.FullBackupCheck, 1),
                new("DIFF_BACKUP_MISSING_ALERT_ONLY", Bracketed(m.DiffBackupDatabases), m.DiffBackupHours.ToString(), m.DiffBackupCheck, 8),
                new("LOG_BACKUP_MISSING_ALERT_ONLY", Bracketed(m.LogBackupDatabases), m.LogBackupMinutes.ToString(), m.LogBackupCheck, 4),
                new("OFFLINE_DB", Bracketed(m.OfflineDbExcludeDatabases), "20", m.OfflineDbCheck, 20),
                new("AGENT_JOB_STATS", string.Join(",", m.ExcludeAgentJobNames ?? new List<string>()), "NOT_REQUIRED", m.ExcludeAgentJobCheck, 2),
                new("DATABASE_IO_LATENCY", "", "", m.DbIoLatencyCheck, 2),
                new("IO_TAKING_LONGER_THAN_15_SECONDS", "30", "", m.IoTakingLongerCheck, 2),
                new("CORRUPTION ERROR", "60", "", m.CorruptionErrorCheck, 2),
                new("OPERATING SYSTEM ERROR", "60", "", m.OsErrorCheck, 2),
                new("FATAL ERROR", "60", "", m.FatalErrorCheck, 2),
                new("SEVERE ERROR", "60", "", m.SevereErrorCheck, 2),
                new("MEMORY PRESSURE", "120", "", m.MemoryPressureCheck, 2),
                new("INVALID_LOGIN", "300", "", m.InvalidLoginCheck, 2),
                new("SERVER_REBOOTED", "10", "", m.ServerRebootedCheck, 2),
                new("ALWAYSON_SECONDARY_LAG_DELAY", "60", "", m.AoSecLagCheck, 2),
                new("SQL_SERVER_FAILOVER", "10", "", m.SqlFailoverCheck, 2),
                new("AO_SUSPENDED_FROM_REASONS", "60", "", m.AoSuspendedCheck, 2),
                new("MISSING LOG BLOCK IN ALWAYS ON DB", "60", "", m.MissingLogBlockAoCheck, 2),
            };
        }

        /// <summary>
        /// Returns the newest data-pull schedule name of a job that is not deleted, or null when
        /// there is none.
        /// </summary>
        private async Task<string?> GetDataPullScheduleNameAsync(string jobId)
        {
            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 S.ScheduleName FROM JobMaster J WITH (NOLOCK) INNER JOIN ScheduleDetailMaster S WITH (NOLOCK) " +
                "ON J.JobID = S.JobID WHERE J.IsDeleted = 0 AND J.JobID = @JobID AND S.IsDataPullType = 1 ORDER BY S.CreateDateTime DESC", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            // No row gives a null scalar, so the method returns null and SaveEdit adds a warning.
            return (await cmd.ExecuteScalarAsync())?.ToString();
        }

        /// <summary>Updates the (JobID, CategoryName) row of AlertMe_Threshold_Definition, inserting it when
        /// no row was updated or when an insert is requested.</summary>
        private static async Task InsertOrUpdateThresholdAsync(SqlConnection cn, SqlTransaction tx, string jobId,
            ThresholdSpec spec, string insUpd)
        {
            // Any mode other than "UPDATE" skips the update and inserts directly; this is how Save
            // adds its rows.
            if (insUpd == "UPDATE")
            {
                await using var upd = new SqlCommand(
                    "update AlertMe_Threshold_Definition set Parameter1=@Parameter1,Parameter2=@Parameter2, ThresholdRequired=@ThresholdRequired " +
                    "where JobID=@JobID and CategoryName=@CategoryName", cn, tx);
                upd.Parameters.AddWithValue("@JobID", jobId);
                upd.Parameters.AddWithValue("@CategoryName", spec.Category);
                upd.Parameters.AddWithValue("@Parameter1", spec.Param1);
                upd.Parameters.AddWithValue("@Parameter2", spec.Param2);
                upd.Parameters.AddWithValue("@ThresholdRequired", spec.Required);

                // When one or more rows are affected, the row existed and nothing is inserted.
                // Zero rows fall through to the insert, which repairs jobs missing a category.
                if (await upd.ExecuteNonQueryAsync() > 0) return;
            }
            await using var cmd = new SqlCommand(
                "INSERT INTO AlertMe_Threshold_Definition (JobID,CategoryName,Parameter1,Parameter2, ThresholdRequired, CreatedBy, " +
                "PullData_Interval_Hour, PullData_LastPullDateTime) VALUES (@JobID,@CategoryName,@Parameter1,@Parameter2,@ThresholdRequired,@CreatedBy,@PullData_Interval_Hour,@PullData_LastPullDateTime)", cn, tx);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.Parameters.AddWithValue("@CategoryName", spec.Category);
            cmd.Parameters.AddWithValue("@Parameter1", spec.Param1);
            cmd.Parameters.AddWithValue("@Parameter2", spec.Param2);
            cmd.Parameters.AddWithValue("@ThresholdRequired", spec.Required);
            // CreatedBy always receives this literal text.
            cmd.Parameters.AddWithValue("@CreatedBy", "CreatedBy");
            cmd.Parameters.AddWithValue("@PullData_Interval_Hour", spec.IntervalHours);
            // The last-pull time is set one day before the save, rather than left empty.
            cmd.Parameters.AddWithValue("@PullData_LastPullDateTime", DateTime.Now.AddDays(-1));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Loads everything the Edit form needs: the job's AlertMe/JobMaster row, its data-pull
        /// frequency, every threshold row mapped back onto the form, and the agent job names.
        /// Does NOT touch Session.</summary>
        private async Task<AlertFormModel?> LoadForEditAsync(string jobId)
        {
            // The model starts from its own defaults. Any threshold field whose row is missing or
            // unparsable keeps that default.
            var model = new AlertFormModel { IsEdit = true, JobID = jobId };

            await using var cn = new SqlConnection(_plannerCs);
            await cn.OpenAsync();

            // Only active rows with JobType 8 are found, and no row means the method returns null.
            await using (var cmd = new SqlCommand(
                "SELECT A.ServerAddress, A.UserID, A.DBName, A.SendEmailOn, A.JobExecutionStatusEmailRecepient, " +
                "J.JobDescription, J.JobName, A.Login_Authentication_Type, A.SQL_Hosted_OSType, A.PULL_QRY_PLAN_DATA " +
                "FROM [AlertMe] A WITH (NOLOCK) INNER JOIN [JobMaster] J WITH (NOLOCK) ON A.JobID = J.JobID " +
                "WHERE A.IsDeleted = 0 AND J.JobType = 8 AND J.JobID = @JobID", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await using var reader = await cmd.ExecuteReaderAsync();
                // Each reader is disposed before the next command runs on this same connection,
                // because the connection can serve only one open reader at a time.
                if (!await reader.ReadAsync()) return null;
                model.ServerName = reader["ServerAddress"] as string ?? "";
                // The stored login and password are never sent to the form. Connect must supply
                // them again before SaveEdit.
                model.UserID = "";
                model.DefaultDBtoConnect = reader["DBName"] as string ?? "master";
                model.Password = "";
                model.PasswordIsEncrypted = false;
                model.EmailAddress = reader["JobExecutionStatusEmailRecepient"] as string ?? "";
                model.JobName = reader["JobName"] as string ?? "";
                model.AuthType = reader["Login_Authentication_Type"] as string ?? "SQL Server Authentication";
                model.OsType = reader["SQL_Hosted_OSType"] as string ?? "";
                model.IsAzureManagedDb = model.OsType == "SQL Database (ManagedDB)";
                // Plan pulling is shown as ticked, with the value "1" or "0". The stored value
                // counts as on when it is a true bool or the text "1", "True" or "YES", and NULL
                // counts as off.
                var pullPlan = reader["PULL_QRY_PLAN_DATA"];
                model.PullExecPlanCheck = true;
                var pullPlanBool = pullPlan != DBNull.Value && (pullPlan is bool ? (bool)pullPlan : pullPlan.ToString() is "1" or "True" or "YES");
                model.PullExecPlanValue = pullPlanBool ? "1" : "0";
            }
            // Defaults to 2 minutes when the job has no data-pull schedule.
            model.Frequency = await GetScheduleFrequencyAsync(cn, jobId);

            // One query per category. A missing row reports (false, "", ""), which switches the
            // check off and keeps the field defaults.
            foreach (var (category, apply) in EditThresholdBindings(model))
            {
                var row = await LoadThresholdAsync(cn, jobId, category);
                apply(row.Required, row.Predict1, row.Predict2);
            }

            // The excluded days for differential backups come from the postpone column that Save
            // and SaveEdit write.
            await using (var cmd = new SqlCommand(
                "SELECT TOP 1 Notification_postpone_HowLong_HH_MM_DD FROM AlertMe_Threshold_Definition WITH (NOLOCK) " +
                "WHERE JobID=@JobID AND CategoryName='DIFF_BACKUP_MISSING_ALERT_ONLY'", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                var raw = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
                model.DiffBackupExcludeDays = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }

            // Agent job names come from a stored procedure; a failure leaves the list empty
            // instead of failing the load.
            model.AgentJobNames = await LoadAgentJobNamesAsync(jobId);
            await PopulateCustomerNamesAsync(model);

            return model;
        }

        /// <summary>Every threshold category the Edit form shows, paired with a writer that takes the row's
        /// (Required, Parameter1, Parameter2) and applies it to the matching form fields.</summary>
        private static IEnumerable<(string Category, Action<bool, string, string> Apply)> EditThresholdBindings(AlertFormModel m)
        {
            // Each entry pairs a category with a lambda that writes onto the captured model m. The
            // sequence is lazy, so the values land on m only as LoadForEditAsync walks it.
            yield return ("CPU", (ok, p1, p2) => { m.CpuCheck = ok; m.CpuUsagePercent = ParseIntOr(p1, m.CpuUsagePercent); m.CpuUsageMinute = ParseIntOr(p2, m.CpuUsageMinute); });
            yield return ("DISKDRIVE", (ok, p1, _) => { m.DiskDriveCheck = ok; m.DriveSpacePercent = ParseIntOr(p1, m.DriveSpacePercent); });
            yield return ("RAM", (ok, p1, p2) => { m.RamCheck = ok; m.RamUsesPercent = ParseIntOr(p1, m.RamUsesPercent); m.RamHours = ParseIntOr(p2, m.RamHours); });
            yield return ("SQLLOGERROR", (ok, p1, _) => { m.SqlLogCheck = ok; m.SqlLogMinutes = ParseIntOr(p1, m.SqlLogMinutes); });
            yield return ("MDFSIZE", (ok, p1, p2) => { m.MdfSizeCheck = ok; m.MdfCheckDatabases = ParseDbList(p1); m.MdfFreePercent = ParseIntOr(p2, m.MdfFreePercent); });
            yield return ("LDFSIZE", (ok, p1, p2) => { m.LdfSizeCheck = ok; m.LdfCheckDatabases = ParseDbList(p1); m.LdfFreePercent = ParseIntOr(p2, m.LdfFreePercent); });
            yield return ("CONNECTIVITY", (ok, _, _) => m.ConnectionCheck = ok);
            yield return ("DEADLOCK_BLOCKING", (ok, _, p2) => { m.DeadlockCheck = ok; m.BlockThresholdSeconds = ParseIntOr(p2, m.BlockThresholdSeconds); });
            yield return ("OFFLINE_DB", (ok, p1, _) => { m.OfflineDbCheck = ok; m.OfflineDbExcludeDatabases = ParseDbList(p1); });
            yield return ("MISSING LOG BLOCK IN ALWAYS ON DB", (ok, _, _) => m.MissingLogBlockAoCheck = ok);
            yield return ("FULL_BACKUP_MISSING_ALERT_ONLY", (ok, p1, p2) => { m.FullBackupCheck = ok; m.FullBackupDatabases = ParseDbList(p1); m.FullBackupDays = ParseIntOr(p2, m.FullBackupDays); });
            yield return ("DIFF_BACKUP_MISSING_ALERT_ONLY", (ok, p1, p2) => { m.DiffBackupCheck = ok; m.DiffBackupDatabases = ParseDbList(p1); m.DiffBackupHours = ParseIntOr(p2, m.DiffBackupHours); });
            yield return ("LOG_BACKUP_MISSING_ALERT_ONLY", (ok, p1, p2) => { m.LogBackupCheck = ok; m.LogBackupDatabases = ParseDbList(p1); m.LogBackupMinutes = ParseIntOr(p2, m.LogBackupMinutes); });
            yield return ("DATABASE_IO_LATENCY", (ok, _, _) => m.DbIoLatencyCheck = ok);
            yield return ("IO_TAKING_LONGER_THAN_15_SECONDS", (ok, _, _) => m.IoTakingLongerCheck = ok);
            yield return ("CORRUPTION ERROR", (ok, _, _) => m.CorruptionErrorCheck = ok);
            yield return ("OPERATING SYSTEM ERROR", (ok, _, _) => m.OsErrorCheck = ok);
            yield return ("FATAL ERROR", (ok, _, _) => m.FatalErrorCheck = ok);
            yield return ("SEVERE ERROR", (ok, _, _) => m.SevereErrorCheck = ok);
            yield return ("MEMORY PRESSURE", (ok, _, _) => m.MemoryPressureCheck = ok);
            yield return ("INVALID_LOGIN", (ok, _, _) => m.InvalidLoginCheck = ok);
            yield return ("SERVER_REBOOTED", (ok, _, _) => m.ServerRebootedCheck = ok);
            yield return ("ALWAYSON_SECONDARY_LAG_DELAY", (ok, _, _) => m.AoSecLagCheck = ok);
            yield return ("SQL_SERVER_FAILOVER", (ok, _, _) => m.SqlFailoverCheck = ok);
            yield return ("AO_SUSPENDED_FROM_REASONS", (ok, _, _) => m.AoSuspendedCheck = ok);
            yield return ("DBSTORAGEMONITORING", (ok, p1, _) => { m.StorageAnalysisCheck = ok; m.StorageAnalysisDatabases = ParseDbList(p1); });
            // An empty stored value keeps the model's existing performance-counter value.
            yield return ("MONITOR_PERF_COUNT_RPT", (ok, p1, _) => { m.MonitorPerfCntCheck = ok; m.MonitorPerfCntValue = string.IsNullOrEmpty(p1) ? m.MonitorPerfCntValue : p1; });
            // One stored flag drives both agent check boxes, and Parameter1 fills the excluded
            // agent job names.
            yield return ("AGENT_JOB_STATS", (ok, p1, _) => { m.EnableAgentCheck = ok; m.ExcludeAgentJobCheck = ok; m.ExcludeAgentJobNames = ParseDbList(p1); });
            yield return ("BUFFER_CACHE_HIT_RATIO_LOW", (ok, p1, _) => { m.BufferCacheLowCheck = ok; m.BufferCacheLowThreshold = ParseIntOr(p1, m.BufferCacheLowThreshold); });
            yield return ("HIGH_VLF", (ok, p1, p2) => { m.VlfCheck = ok; m.VlfSizeGb = ParseIntOr(p1, m.VlfSizeGb); m.VlfCount = ParseIntOr(p2, m.VlfCount); });
        }

        /// <summary>
        /// For example, "85" gives 85, while "" or "NOT_REQUIRED" return the fallback.
        /// </summary>
        private static int ParseIntOr(string s, int fallback) => int.TryParse(s, out var v) ? v : fallback;

        /// <summary>
        /// Reverses Bracketed. "[A], [B]" gives [A, B], a plain "A,B" also gives [A, B], and null,
        /// blank or "DB_NameList" gives an empty list.
        /// </summary>
        private static List<string> ParseDbList(string? bracketedCsv)
        {
            if (string.IsNullOrWhiteSpace(bracketedCsv) || bracketedCsv == "DB_NameList") return new();
            // Brackets are trimmed after splitting, and names left empty, such as "[]", are
            // dropped.
            return bracketedCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => s.Trim('[', ']')).Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// Reads one threshold row as (Required, Parameter1, Parameter2).
        /// </summary>
        private static async Task<(bool Required, string Predict1, string Predict2)> LoadThresholdAsync(SqlConnection cn, string jobId, string category)
        {
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 ThresholdRequired, Parameter1, Parameter2 FROM AlertMe_Threshold_Definition " +
                "WHERE JobID=@JobID AND CategoryName=@CategoryName", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            cmd.Parameters.AddWithValue("@CategoryName", category);
            await using var reader = await cmd.ExecuteReaderAsync();
            // A missing row yields a switched-off check with empty parameters.
            if (!await reader.ReadAsync()) return (false, "", "");
            // Required is true only for a non-NULL value that converts to true. NULL parameters
            // become empty strings.
            return (!reader.IsDBNull(0) && Convert.ToBoolean(reader.GetValue(0)),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2));
        }

        /// <summary>
        /// The newest data-pull schedule decides the frequency.
        /// </summary>
        private async Task<int> GetScheduleFrequencyAsync(SqlConnection cn, string jobId)
        {
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 S.Frequency FROM JobMaster J WITH (NOLOCK) INNER JOIN ScheduleDetailMaster S WITH (NOLOCK) " +
                "ON J.JobID = S.JobID WHERE J.JobID = @JobID AND S.IsDataPullType = 1 ORDER BY S.CreateDateTime DESC", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            var v = await cmd.ExecuteScalarAsync();
            // A missing or non-numeric frequency yields 2.
            return v != null && int.TryParse(v.ToString(), out var f) ? f : 2;
        }

        /// <summary>Agent job names for this job, from usp_param_AgentJob's AGENT_JOB_NAME parameter type.</summary>
        private async Task<List<string>> LoadAgentJobNamesAsync(string jobId)
        {
            // Any failure is logged, and the names read so far are returned.
            var names = new List<string>();
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                // Calls usp_param_AgentJob asking for the AGENT_JOB_NAME parameter type of this
                // job.
                await using var cmd = new SqlCommand("exec [usp_param_AgentJob] @paramType = @ParamType, @JobID = @JobID", cn);
                cmd.Parameters.AddWithValue("@ParamType", "AGENT_JOB_NAME");
                cmd.Parameters.AddWithValue("@JobID", jobId);
                await cn.OpenAsync();
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    names.Add(reader["AgentJobName"]?.ToString() ?? "");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "LoadAgentJobNamesAsync failed for job {JobId}", jobId);
            }
            return names;
        }

        /// <summary>Builds the ADO.NET connection string for whichever authentication method the admin picked.</summary>
        private static string BuildAuthConnectionString(string authType, string server, string db, string userId, string password)
        {
            // Server and database come straight from the caller. Null values become empty strings,
            // which leave those settings unset.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server ?? "",
                InitialCatalog = db ?? ""
            };
            // Unrecognized authentication types fall to the default branch and sign in with the
            // user name and password.
            switch (authType)
            {
                // Entra password login sends the typed name and password, and encryption stays at
                // the library default.
                case "Azure Active Directory - Password":
                    builder["Authentication"] = "Active Directory Password";
                    builder.UserID = userId ?? "";
                    builder.Password = password ?? "";
                    break;
                // Entra integrated login uses the identity of the web process and ignores the
                // typed name and password.
                case "Azure Active Directory - Integrated":
                    builder["Authentication"] = "Active Directory Integrated";
                    break;
                // Windows login also uses the process identity; the typed user name is not part of
                // this connection string.
                case "Windows Authentication":
                    builder.IntegratedSecurity = true;
                    builder.TrustServerCertificate = true;
                    builder.Encrypt = false;
                    break;
                // SQL Server logins send the name and password. Like Windows logins, they skip
                // certificate validation and turn encryption off.
                default:
                    builder.UserID = userId ?? "";
                    builder.Password = password ?? "";
                    builder.TrustServerCertificate = true;
                    builder.Encrypt = false;
                    break;
            }
            return builder.ConnectionString;
        }

        private static async Task<string?> ExecScalarStringAsync(SqlConnection cn, string sql)
        {
            await using var cmd = new SqlCommand(sql, cn);
            var v = await cmd.ExecuteScalarAsync();
            // Text of the first column of the first row, or null when the query returns no rows.
            return v?.ToString();
        }

        private static async Task<bool> ExecIsSysAdminAsync(SqlConnection cn, string userId)
        {
            await using var cmd = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin', @UserID)", cn);
            cmd.Parameters.AddWithValue("@UserID", userId);
            var v = await cmd.ExecuteScalarAsync();
            // IS_SRVROLEMEMBER yields 1, 0 or NULL. Only 1 counts as sysadmin, so an unknown login
            // reads as false.
            return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
        }

        private static async Task<List<string>> ExecStringListAsync(SqlConnection cn, string sql)
        {
            var list = new List<string>();
            await using var cmd = new SqlCommand(sql, cn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(reader.GetValue(0)?.ToString() ?? "");
            return list;
        }

        /// <summary>Is there already a data-pull schedule for an alert on this exact ServerAddress
        /// (Azure SQL Databases excluded).</summary>
        private async Task<bool> IsAlertDataPullScheduleAvailableAsync(string serverAddress)
        {
            // Used by Connect and by Save for servers that are not Azure SQL Database.
            await using var cn = new SqlConnection(_plannerCs);
            await using var cmd = new SqlCommand(
                "select top 1 1 from [ScheduleDetailMaster] S inner join [AlertMe] A on S.JobID = A.JobID " +
                "Where A.ServerAddress=@ServerAddress and S.[IsDataPullType]=1 and A.SQL_Hosted_OSType <> 'SQL Database (ManagedDB)'", cn);
            cmd.Parameters.AddWithValue("@ServerAddress", serverAddress);
            await cn.OpenAsync();
            var value = await cmd.ExecuteScalarAsync();
            // Any matching row makes the server a duplicate. The address must match exactly, so
            // "HOST" and "HOST\INST" are treated as different servers.
            return value != null;
        }

        /// <summary>Asks usp_get_value_for_application whether this Azure SQL Database is already monitored.</summary>
        private async Task<bool> IsAzureManagedDbAlreadyMonitoredAsync(string serverAddress)
        {
            // A failing procedure reports "not monitored", which lets Save continue.
            try
            {
                await using var cn = new SqlConnection(_plannerCs);
                await using var cmd = new SqlCommand("exec usp_get_value_for_application @JobID, @CategoryName, @Parameter", cn);
                // The server address is passed in the procedure's @JobID parameter.
                cmd.Parameters.AddWithValue("@JobID", serverAddress);
                cmd.Parameters.AddWithValue("@CategoryName", "IS_AZURE_SQLMDB_MONITORING_EXISTS");
                cmd.Parameters.AddWithValue("@Parameter", "");
                await cn.OpenAsync();
                var value = await cmd.ExecuteScalarAsync();
                // Only a result of "YES", ignoring case, counts as already monitored.
                return string.Equals(value?.ToString(), "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Blocks Connect once the monitored server count exceeds the licensed quantity by more than one.</summary>
        private async Task<string?> CheckOverUsageAsync()
        {
            // The licensed quantity is read from the DBSERVERMONITOR entry of the license
            // configuration.
            var validation = await _licenseChecker.ValidateForCurrentMachineAsync();
            var appCfg = LicenseChecker.FindApp(validation.Config, "DBSERVERMONITOR");
            int licensedQty = appCfg?.LicensePurchasedQty ?? int.MaxValue;
            int currentCount = await GetDbServerCurrentUsageCountAsync();
            // Blocking starts at two servers over the licensed quantity. With 5 licensed, 6
            // monitored servers still connect and 7 are refused.
            if (currentCount > licensedQty + 1)
                return $"Your licensed quantity ({licensedQty}) for DB Server Monitoring has been reached (currently monitoring {currentCount} servers). " +
                       "Please contact your account representative to increase your license.";
            return null;
        }

        private async Task<int> GetDbServerCurrentUsageCountAsync()
        {
            // Counts distinct server names across active monitored servers and all AlertMe rows.
            await using var cn = new SqlConnection(_plannerCs);
            await using var cmd = new SqlCommand(
                "select count(*) from (select HostName from sqlp_wta_Monitored_Servers with(nolock) where IsActive = 1 " +
                "union select ServerAddress as HostName from AlertMe with(nolock)) x", cn);
            await cn.OpenAsync();
            var result = await cmd.ExecuteScalarAsync();
            // UNION removes duplicates, so a server present in both tables counts once.
            return result == null ? 0 : Convert.ToInt32(result);
        }

        private async Task<IActionResult?> CheckLicenseGateAsync()
        {
            // Redirects to the license error page when the license does not match this machine or
            // lacks the monitoring app.
            var validation = await _licenseChecker.ValidateForCurrentMachineAsync();
            if (!validation.IsValidForThisMachine) return RedirectToAction("Error", "License");
            if (LicenseChecker.FindApp(validation.Config, "DBSERVERMONITOR") == null)
                return RedirectToAction("Error", "License");
            if (validation.IsTrial && validation.IsTrialExpired)
            {
                // An expired trial carries its dates to the Expired page through TempData.
                TempData["TrialInstallDate"] = validation.TrialInstallDate;
                TempData["TrialExpiryDate"] = validation.TrialExpiryDate;
                return RedirectToAction("Expired", "License");
            }
            return null;
        }

        private async Task PopulateCustomerNamesAsync(AlertFormModel model)
        {
            try
            {
                // Customer options are read from vw_get_cust_details, sorted by name.
                await using var cn = new SqlConnection(_plannerCs);
                await using var cmd = new SqlCommand("SELECT Cust_ID, CustName FROM [vw_get_cust_details] WITH (NOLOCK) ORDER BY CustName", cn);
                await cn.OpenAsync();
                await using var reader = await cmd.ExecuteReaderAsync();
                var options = new List<SelectListItem>();
                while (await reader.ReadAsync())
                {
                    var id = reader["Cust_ID"]?.ToString() ?? "";
                    var name = reader["CustName"]?.ToString() ?? "";
                    options.Add(new SelectListItem(name, id));
                }
                // Options are assigned only after every row is read. On failure the model keeps
                // whatever options it had.
                model.CustomerOptions = options;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PopulateCustomerNamesAsync failed");
            }
        }

        /// <summary>
        /// Maps a null string to DBNull.Value for ADO.NET parameters; empty strings pass through
        /// unchanged.
        /// </summary>
        private static object AsParam(string? value) => value is null ? DBNull.Value : value;

        /// <summary>Runs an extended-event script on the monitored server and returns its scalar result,
        /// "SUCCESS" when it returns nothing, or the error message on failure.</summary>
        private async Task<string> TryRunExtendedEventScriptAsync(ConnectState state, string script)
        {
            // Never throws: any failure, whether connecting or running, comes back as the
            // exception message, which callers add to their warnings.
            try
            {
                var connStr = BuildAuthConnectionString(state.AuthType, state.ServerName, state.DefaultDBtoConnect,
                    state.UserID, state.Password);
                await using var cn = new SqlConnection(connStr);
                await cn.OpenAsync();
                // Scripts get up to 60 seconds.
                await using var cmd = new SqlCommand(script, cn) { CommandType = CommandType.Text, CommandTimeout = 60 };
                var result = await cmd.ExecuteScalarAsync();
                // A script that returns no rows counts as "SUCCESS". Any other text returned is
                // treated by the callers as a failure message.
                return result?.ToString() ?? "SUCCESS";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Replaces characters Task Scheduler rejects in task names with '_'.</summary>
        private static string SanitizeForTaskName(string raw)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(raw)) return raw;
            var sanitized = raw.ToCharArray();
            // Each of these nine characters becomes '_', and the string keeps its length.
            var forbidden = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            for (var i = 0; i < sanitized.Length; i++)
                if (Array.IndexOf(forbidden, sanitized[i]) >= 0) sanitized[i] = '_';
            return new string(sanitized);
        }

        /// <summary>Creates/updates the repeating scheduled task that runs the console application with this
        /// alert's JobID, under the Windows login when given, otherwise under SYSTEM, falling back to the
        /// current process identity when access is denied.</summary>
        private void RegisterScheduledTask(string taskName, int intervalMinutes, string args, bool isWindowsAuth,
            string user, string password, List<string> warnings)
        {
            // Without a console path there is nothing to schedule, so a warning is added and
            // nothing is registered.
            if (string.IsNullOrWhiteSpace(_consoleAppPath))
            {
                warnings.Add($"Scheduled task '{taskName}' not registered: ConsoleApplicationPath is not configured.");
                return;
            }

            try
            {
                // TaskService talks to the Windows Task Scheduler of this machine and is disposed
                // when the method ends.
                using var ts = new TaskService();
                var td = ts.NewTask();
                td.RegistrationInfo.Description = $"SQL Planner data pull: {taskName}";
                // The task first fires now and repeats every intervalMinutes, with at least 1, so
                // 0 or a negative value becomes every minute.
                td.Triggers.Add(new TimeTrigger
                {
                    StartBoundary = DateTime.Now,
                    Repetition = { Interval = TimeSpan.FromMinutes(Math.Max(1, intervalMinutes)) }
                });
                // The action runs the console application with the job id as its argument.
                td.Actions.Add(new ExecAction(_consoleAppPath, args, null));

                // Windows logins register under that account, but only when both the name and
                // password are present; otherwise the SYSTEM path below is used.
                if (isWindowsAuth && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password))
                {
                    try
                    {
                        // CreateOrUpdate replaces a task of the same name, which is how SaveEdit
                        // changes the frequency or credentials.
                        ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate,
                            user, password, TaskLogonType.Password, null);
                        return;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                    {
                        // Without the rights to register under the given login, fall back to the current process identity.
                        var current = System.OperatingSystem.IsWindows()
                            ? WindowsIdentity.GetCurrent().Name
                            : Environment.UserName;
                        // After an access-denied failure, matched by the exception filter, the
                        // task runs as the current process identity with an interactive token,
                        // which needs no password.
                        td.Principal.UserId = current;
                        td.Principal.LogonType = TaskLogonType.InteractiveToken;
                        ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate,
                            current, null, TaskLogonType.InteractiveToken, null);
                        return;
                    }
                }

                // Used for SQL Server and Entra password logins, and for Windows logins missing a
                // name or password.
                try
                {
                    td.Principal.UserId = "NT AUTHORITY\\SYSTEM";
                    td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate,
                        "NT AUTHORITY\\SYSTEM", null, TaskLogonType.ServiceAccount, null);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    // Fallback to parent process identity if ServiceAccount SYSTEM registration is denied
                    var current = System.OperatingSystem.IsWindows()
                        ? WindowsIdentity.GetCurrent().Name
                        : Environment.UserName;
                    // When SYSTEM registration is also denied, the task falls back to the current
                    // process identity.
                    td.Principal.UserId = current;
                    td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    ts.RootFolder.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate,
                        current, null, TaskLogonType.InteractiveToken, null);
                }
            }
            catch (Exception ex)
            {
                // Other failures, including a failure inside a fallback registration, end here as
                // a warning, so the save still reports success.
                warnings.Add($"Scheduled task '{taskName}' registration failed: {ex.Message} (Run Visual Studio or IIS as Administrator to register tasks under SYSTEM)");
                _logger.LogWarning(ex, "RegisterScheduledTask failed for {TaskName}", taskName);
            }
        }

        /// <summary>SQLMaint_wait_Rollupjob_Every15minute -- registered only when missing
        /// or when it already exists pointing at a different console-app path.</summary>
        private void EnsureRollupTask(List<string> warnings)
        {
            // Returns silently without a console path, unlike RegisterScheduledTask, which adds a
            // warning.
            if (string.IsNullOrWhiteSpace(_consoleAppPath)) return;
            try
            {
                using var ts = new TaskService();
                // The rollup task has a fixed name and is shared by all jobs on this machine.
                var task = ts.GetTask("SQLMaint_wait_Rollupjob_Every15minute");
                if (task != null)
                {
                    // An existing task whose first action already runs this console path, compared
                    // ignoring case, is left untouched.
                    var action = task.Definition.Actions.Count > 0 ? task.Definition.Actions[0] as ExecAction : null;
                    if (action != null && string.Equals(action.Path, _consoleAppPath, StringComparison.OrdinalIgnoreCase))
                        return;
                }

                // Otherwise the task is created, or overwritten so that it points at the current
                // console path.
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "SQLMaint 15-Minute Wait Rollup Job";
                td.Triggers.Add(new TimeTrigger
                {
                    StartBoundary = DateTime.Now,
                    Repetition = { Interval = TimeSpan.FromMinutes(15) }
                });
                // The console application receives this fixed argument instead of a job id, and
                // the task repeats every 15 minutes.
                td.Actions.Add(new ExecAction(_consoleAppPath, "WAIT_ANALYSIS_ROLLUPJOB_EVERY15MINUTE", null));
                try
                {
                    td.Principal.UserId = "NT AUTHORITY\\SYSTEM";
                    td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    ts.RootFolder.RegisterTaskDefinition("SQLMaint_wait_Rollupjob_Every15minute", td, TaskCreation.CreateOrUpdate,
                        "NT AUTHORITY\\SYSTEM", null, TaskLogonType.ServiceAccount, null);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) || ex.Message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
                {
                    // Fallback to parent process identity if ServiceAccount SYSTEM registration is denied
                    var current = System.OperatingSystem.IsWindows()
                        ? WindowsIdentity.GetCurrent().Name
                        : Environment.UserName;
                    td.Principal.UserId = current;
                    td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    ts.RootFolder.RegisterTaskDefinition("SQLMaint_wait_Rollupjob_Every15minute", td, TaskCreation.CreateOrUpdate,
                        current, null, TaskLogonType.InteractiveToken, null);
                }
            }
            catch (Exception ex)
            {
                // Failures become a warning on the save message and are logged.
                warnings.Add($"15-minute rollup task registration failed: {ex.Message} (Run as Administrator to register tasks)");
                _logger.LogWarning(ex, "EnsureRollupTask failed");
            }
        }

        /// <summary>Starts one immediate data pull instead of waiting for the scheduled task's first run.</summary>
        private void TryExecuteConsoleAppNow(string jobId, List<string> warnings)
        {
            // Without a console path no immediate pull is started, and no warning is added.
            if (string.IsNullOrWhiteSpace(_consoleAppPath)) return;
            try
            {
                // The process starts directly, with no shell and no window, and receives the job
                // id as its only argument.
                var psi = new ProcessStartInfo
                {
                    FileName = _consoleAppPath,
                    Arguments = jobId,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Disposing the Process object releases the handle only; the started program keeps
                // running.
                using var p = new Process { StartInfo = psi };
                p.Start();
                // fire-and-forget -- never blocks the HTTP response waiting on the full pull to finish.
            }
            catch (Exception ex)
            {
                // A start failure, such as a missing file, becomes a warning; the job itself is
                // already saved.
                warnings.Add($"Immediate first data pull could not be started: {ex.Message}");
                _logger.LogWarning(ex, "TryExecuteConsoleAppNow failed for job {JobId}", jobId);
            }
        }
    }
}
