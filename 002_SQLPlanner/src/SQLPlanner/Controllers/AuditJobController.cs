/*
 * Sets up and removes SQL Server auditing on remote servers and records each audit job in a
 * planner database. Each job kind uses connect-then-save: a connect action opens the target
 * server, fills the form and keeps the credentials, OS type and any table selection as JSON in
 * session. The save action reads that state back, checks it matches the form, changes the target
 * server, then writes JobMaster, AuditMe_Cred and related rows in one planner transaction. New
 * jobs also get a ScheduleDetailMaster row and a recurring task that runs the console app with the
 * job id. DeleteJob removes tasks and rows and can purge captured data.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using SQLPlanner.Services;
using TaskService = Microsoft.Win32.TaskScheduler.TaskService;
using ExecAction = Microsoft.Win32.TaskScheduler.ExecAction;

namespace SQLPlanner.Controllers;

/// <summary>
/// SQL Audit management.
///
/// Index shows two tables:
///   - Server-Level   : JobType=21, rows in AuditMe_Cred
///   - CDC            : JobType=22, rows in Aud_CDC_Tracked_Object
///
/// Create Server-Level (two-step flow):
///   1. ConnectServerLevel -- detect server OS, fetch Audit Group names, check if
///      SQLPlanner_ServerAudit already exists. Connection details are kept in
///      session until the job is saved.
///   2. SaveServerLevelJob -- creates the server audit object, JobMaster + AuditMe_Cred +
///      AlertMe_Threshold_Definition + ScheduleDetailMaster rows, and registers a
///      recurring Windows scheduled task that runs the console app.
///
/// CDC jobs follow the same connect / select / save flow (ConnectCdc, CdcTables,
/// CdcColumns, CdcAddSelected, SaveCdcJob). DeleteJob removes either kind.
/// </summary>
[Authorize]
public class AuditJobController : Controller
{
    /// <summary>
    /// Session key for the server-level connect state. Create and edit share it, and EditJobId
    /// inside the state tells them apart. It is separate from the CDC key, so a server-level
    /// connect and a CDC connect in the same session keep their own credentials.
    /// </summary>
    private const string SrvrSessionKey = "audit_srvrlvl_connect_state";
    /// <summary>
    /// Session key for the CDC connect state. That state also carries the working table selection
    /// that CdcAddSelected and CdcRemoveSelected change between requests and that SaveCdcJob
    /// finally reads.
    /// </summary>
    private const string CdcSessionKey = "audit_cdc_connect_state";
    /// <summary>
    /// Planner database connection string, used for JobMaster, AuditMe_Cred, schedules, tracked
    /// objects and the captured audit data read by Index and purged by DeleteJob.
    /// </summary>
    private readonly string _plannerCs;
    /// <summary>
    /// Key handed to CryptoEngine for every Encrypt of a saved target-server password and for the
    /// Decrypt in LoadCdcJobAsync. Both sides must use this same value for a stored password to
    /// round-trip.
    /// </summary>
    private readonly string _cryptoKey;
    /// <summary>
    /// Console application path, or null when the setting is missing. In that case
    /// FireConsoleAppNow returns without starting anything and RegisterDataPullTask passes an empty
    /// path to the helper.
    /// </summary>
    private readonly string _consoleAppPath;
    private readonly ILogger<AuditJobController> _logger;
    /// <summary>
    /// Shared by session storage and JSON responses. It gives camelCase names to the page and reads
    /// case-insensitively, so the objectsJson posted to CdcAddSelected binds whatever property
    /// casing the client uses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
        { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Fails at construction when the planner connection string or the encryption key is missing,
    /// so no action can run without them. The console path alone may be absent.
    /// </summary>
    public AuditJobController(IConfiguration configuration, ILogger<AuditJobController> logger)
    {
        _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                     ?? throw new InvalidOperationException(
                         "Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
        _consoleAppPath = configuration["ConsoleApplicationPath"];
        _logger = logger;
    }

    /// <summary>
    /// Serializes the whole object under the key and replaces any earlier value. A state object
    /// obtained from GetState is a separate deserialized copy, so any change to it only persists
    /// after this is called again.
    /// </summary>
    private void SaveState(string key, object s) =>
        HttpContext.Session.SetString(key, JsonSerializer.Serialize(s, JsonOpts));

    /// <summary>
    /// Returns null when the key is absent: never connected, session expired, or state removed
    /// after a successful save. The save and CDC grid actions answer null with a "connect again"
    /// message.
    /// </summary>
    private T? GetState<T>(string key) where T : class
    {
        var json = HttpContext.Session.GetString(key);
        return json == null ? null : JsonSerializer.Deserialize<T>(json, JsonOpts);
    }

    // Session payload for the in-flight server-level connect.
    private class SrvrConnectState
    {
        public string ServerName { get; set; } = "";
        public string UserID { get; set; } = "";
        /// <summary>
        /// Plain-text password as typed at connect time; it is encrypted only when written into
        /// AuditMe_Cred.Pwd.
        /// </summary>
        public string Password { get; set; } = "";
        /// <summary>
        /// Result of DetectOsTypeAsync. It picks drive letter versus folder path on save and is
        /// stored in SQL_Hosted_OSType.
        /// </summary>
        public string OsType { get; set; } = "";
        public string? EditJobId { get; set; }   // set while editing an existing audit job
    }

    // Session payload for the in-flight CDC connect and the working table selection.
    private class CdcConnectState
    {
        public string ServerName { get; set; } = "";
        public string UserID { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// Defaults to WINDOWS, and none of the CDC connect paths set it; SaveCdcJob detects the OS
        /// itself on the target server instead of reading this.
        /// </summary>
        public string OsType { get; set; } = "WINDOWS";
        /// <summary>
        /// Working list of tables to capture. CdcAddSelected merges into it, CdcRemoveSelected
        /// removes by position, and SaveCdcJob reads it. On edit it is seeded from the job's
        /// enabled tracked rows.
        /// </summary>
        public List<CdcObjectSelection> Selected { get; set; } = new();
        /// <summary>
        /// JobID being edited, or null for a new job. SaveCdcJob refuses to save when this differs
        /// from the posted EditJobId, so a session prepared for one job cannot save into another.
        /// </summary>
        public string? EditJobId { get; set; }
    }

    /// <summary>
    /// Snapshot of a saved CDC job built by LoadCdcJobAsync. Password holds the decrypted text and
    /// Tracked the job's enabled rows from Aud_CDC_Tracked_Object.
    /// </summary>
    private sealed record CdcJobRecord(
        string JobName, string ServerName, string UserID, string Password,
        string? CustId, string? Category, string? Email, List<CdcObjectSelection> Tracked);

    // Builds the connection string for the target server.
    private static string ProdConn(string server, string db, string user, string pwd) =>
        new SqlConnectionStringBuilder
        {
            DataSource = server ?? "",
            InitialCatalog = db ?? "",
            UserID = user ?? "",
            Password = pwd ?? "",
            ConnectTimeout = 60,
            TrustServerCertificate = true,
            Encrypt = false
        }.ConnectionString;

    /// <summary>Detects Windows vs Linux vs Azure SQL Managed DB on the prod server.</summary>
    private static async Task<string> DetectOsTypeAsync(SqlConnection cn)
    {
        // The Windows test runs after the Linux test, so a version string containing both words
        // ends as WINDOWS. When neither word appears, engine edition 5 and 8 map to the two
        // managed names and any other edition comes back as its number in text. Callers compare
        // the result against the exact strings WINDOWS, LINUX and 'SQL Database (ManagedDB)'.
        const string sql = """
            DECLARE @version nvarchar(500) = '' , @OS_Found_ID int , @OS_Name nvarchar(100) ='OTHERS' SELECT @version = @@version  SELECT @OS_Found_ID = CHARINDEX('Linux', @version)   if (@OS_Found_ID > 0) Set @OS_Name = 'LINUX'  SELECT @OS_Found_ID = CHARINDEX('Windows', @version)   if (@OS_Found_ID > 0) Set @OS_Name = 'WINDOWS'  if (@OS_Name = 'OTHERS' )   select @OS_Name =  case when SERVERPROPERTY('EngineEdition') = 5 then 'SQL Database (ManagedDB)'     when SERVERPROPERTY('EngineEdition') = 8 then 'Azure SQL Managed Instance'           else cast(SERVERPROPERTY('EngineEdition') as nvarchar(10)) end  SELECT @OS_Name OS_Type  
            """;
        // Runs on the caller's already open connection, which is never closed here; the caller
        // owns it.
        await using var cmd = new SqlCommand(sql, cn);
        var result = await cmd.ExecuteScalarAsync();
        // A null scalar falls back to WINDOWS, so the callers then treat the server as
        // drive-letter based.
        return result?.ToString() ?? "WINDOWS";
    }

    /// <summary>Loads the fixed drive list on the prod server.</summary>
    private static async Task<List<string>> LoadDrivesAsync(SqlConnection cn)
    {
        var drives = new List<string>();
        // xp_fixeddrives yields one row per fixed drive with its free space. The table variable
        // captures that result so only the drive column is returned. BuildCreateServerAuditSql
        // later appends the colon and folder to the value.
        const string sql = """
            Declare @DirNames table(DriveName nvarchar(10), MBfreeSpace int) insert into @DirNames EXEC master.dbo.xp_fixeddrives select DriveName from @DirNames
            """;
        // The caller's connection must have no other open reader while this runs.
        await using var cmd = new SqlCommand(sql, cn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) drives.Add(r.GetString(0));
        // An empty list means no drives were reported; the create flows then fall back to drive C.
        return drives;
    }

    /// <summary>
    /// Loads the Audit Group names from the planner DB via
    /// usp_get_audit_setting_for_App with @type = 'SRVR_LVL_ACTION_GROUP_NAME'
    /// for the given category list.
    /// </summary>
    private async Task<List<AuditGroupRow>> LoadAuditGroupsAsync(string categoryCsv)
    {
        // Each row becomes one checkbox on the form; callers decide which start ticked.
        var rows = new List<AuditGroupRow>();
        await using var cn = new SqlConnection(_plannerCs);
        // Category is a comma-separated list as built by BuildCategoryCsv, for example
        // 'DDL,LOGIN'.
        await using var cmd = new SqlCommand("usp_get_audit_setting_for_App", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("@Category", categoryCsv);
        cmd.Parameters.AddWithValue("@type", "SRVR_LVL_ACTION_GROUP_NAME");
        // A fresh planner connection per call, closed when the method returns.
        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Description stays null when the column is NULL; Selected is not set here, and each
            // caller sets it afterwards.
            rows.Add(new AuditGroupRow
            {
                ActionGroupName = r["Action_group_name"].ToString() ?? "",
                Description = r["Aud_Grp_Description"] as string
            });
        }
        return rows;
    }

    /// <summary>Loads enterprise customer (CustId, Name) pairs from vw_get_cust_details.</summary>
    private async Task<List<KeyValuePair<string, string>>> LoadCustomersAsync()
    {
        var list = new List<KeyValuePair<string, string>>();
        await using var cn = new SqlConnection(_plannerCs);
        // Key is Cust_ID and value CustName. Ordering by name gives the dropdown an alphabetical
        // list.
        await using var cmd = new SqlCommand("SELECT Cust_ID, CustName FROM [vw_get_cust_details] WITH(NOLOCK) ORDER BY CustName", cn);
        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Null values become empty strings, so every pair has non-null text on both sides.
            list.Add(new KeyValuePair<string, string>(
                r["Cust_ID"].ToString() ?? "",
                r["CustName"].ToString() ?? ""));
        }
        return list;
    }

    /// <summary>Register the console-app as a recurring scheduled task.</summary>
    private void RegisterDataPullTask(string taskName, string args, List<string> warnings) =>
        ScheduledTaskHelper.RegisterRecurringTask(
            taskName, $"SQL Planner audit data pull: {taskName}", _consoleAppPath ?? "",
            args, 10, warnings);

    /// <summary>
    /// Starts the console app once with the job id as its only argument, so the first data pull
    /// does not wait for the scheduled task. It does not wait for the process to exit. A start
    /// failure is only logged, so the save still reports success. Disposing the Process object
    /// afterwards releases the handle without stopping the child.
    /// </summary>
    private void FireConsoleAppNow(string jobId)
    {
        // No configured path means no immediate run; the job still exists and its scheduled task,
        // if any, was registered with an empty path.
        if (string.IsNullOrWhiteSpace(_consoleAppPath)) return;
        try
        {
            using var p = new System.Diagnostics.Process();
            p.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = _consoleAppPath, Arguments = jobId,
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            p.Start();
        }
        catch (Exception ex)
        {
            // Logged at warning level only; the caller never sees this failure.
            _logger.LogWarning(ex, "First data-pull invocation failed for job {JobId}.", jobId);
        }
    }

    /// <summary>Quotes a SQL identifier with brackets.</summary>
    private static string QN(string ident) => "[" + ident.Replace("]", "]]") + "]";

    /// <summary>Returns the selected group names that are not known Audit Group names.</summary>
    private async Task<List<string>> FindUnknownAuditGroupsAsync(IEnumerable<string> selected)
    {
        // Checks against all four categories regardless of which boxes the form had ticked, so any
        // group the planner procedure knows passes.
        var groups = await LoadAuditGroupsAsync("DDL,LOGIN,OPERATION,SECURITY");
        // Trimmed, case-insensitive set, so ' failed_login_group ' posted by the page matches
        // FAILED_LOGIN_GROUP from the planner.
        var known = groups.Select(g => g.ActionGroupName.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The check matters because the group names are written as plain text into ADD (...)
        // clauses of the audit specification DDL. Only names returned by the planner procedure
        // reach that text.
        return selected.Where(g => !known.Contains(g.Trim())).ToList();
    }

    // ----------------------- Index ---------------------------------------

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var model = new AuditJobsIndexModel();
        // LastEvent comes from the CDC DML data for type 22 and from the server audit data
        // otherwise. The inner join means only jobs with an AuditMe_Cred row appear. The aggregate
        // inside OUTER APPLY always returns one row, so each such job appears once, with zero
        // counts for server-level jobs.
        const string sql = """
            SELECT J.JobID, J.JobType, A.ServerAddress, J.JobName, C.CustName, J.Server_Category,
                   T.TrackedTables, T.TrackedDatabases,
                   CASE WHEN J.JobType = 22
                        THEN (SELECT MAX(ChangeDateTime) FROM Aud_CDC_DML_Data WITH(NOLOCK) WHERE JobID = J.JobID)
                        ELSE (SELECT MAX(server_local_datetime) FROM Aud_Srvr_AuditSpecification_Data WITH(NOLOCK) WHERE JobID = J.JobID) END AS LastEvent
              FROM JobMaster J WITH(NOLOCK)
              JOIN AuditMe_Cred A WITH(NOLOCK) ON A.JobID = J.JobID
              LEFT JOIN vw_get_cust_details C WITH(NOLOCK) ON C.Cust_ID = J.Cust_ID
              OUTER APPLY (SELECT COUNT(*) AS TrackedTables, COUNT(DISTINCT DatabaseName) AS TrackedDatabases
                             FROM Aud_CDC_Tracked_Object WITH(NOLOCK) WHERE JobID = J.JobID AND IsEnabled = 1) T
             WHERE J.JobType IN (21, 22) AND J.IsDeleted = 0
             ORDER BY A.ServerAddress, J.JobName
            """;
        // One connection and one reader serve the whole list, so the page costs a single round
        // trip.
        await using var cn = new SqlConnection(_plannerCs);
        await using var cmd = new SqlCommand(sql, cn);
        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // LastEventCaptured stays null when no data row exists yet for the job, for example
            // right after creation.
            var row = new AuditJobListRow
            {
                JobId = r["JobID"].ToString() ?? "",
                JobType = Convert.ToInt32(r["JobType"]),
                ServerAddress = r["ServerAddress"].ToString() ?? "",
                JobName = r["JobName"].ToString() ?? "",
                Customer = r["CustName"] as string,
                Category = r["Server_Category"] as string,
                TrackedTables = Convert.ToInt32(r["TrackedTables"]),
                TrackedDatabases = Convert.ToInt32(r["TrackedDatabases"]),
                LastEventCaptured = r["LastEvent"] != DBNull.Value ? Convert.ToDateTime(r["LastEvent"]) : (DateTime?)null
            };
            // Only 21 and 22 pass the WHERE, so everything that isn't 22 is a server-level job.
            if (row.JobType == 22) model.Cdc.Add(row);
            else model.ServerLevel.Add(row);
        }
        return View(model);
    }

    // ----------------------- Create: Server-Level ------------------------

    [HttpGet]
    public IActionResult CreateServerLevel() => View(new CreateServerLevelAuditFormModel());

    /// <summary>
    /// Step 1 of server-level create. It validates the typed credentials by opening master and
    /// refuses servers that already have the planner's audit specification. It then fills drives,
    /// groups and customers and stores the connection in session. Any exception, including a failed
    /// login, comes back as a status message on the same view.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> ConnectServerLevel(CreateServerLevelAuditFormModel model)
    {
        try
        {
            // Opens master because only server-scoped catalog views and extended procedures are
            // used here. A null password is sent as an empty one.
            await using var cn = new SqlConnection(ProdConn(model.ServerName, "master", model.UserID, model.Password ?? ""));
            await cn.OpenAsync();

            // Check whether an audit already exists on this server.
            await using (var cmd = new SqlCommand("select 'YES' Aud_Found from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification'", cn))
            {
                // ExecuteScalar gives null when no row matches, so any value means the
                // specification already exists and creation stops; changes go through
                // EditServerLevel instead.
                var found = await cmd.ExecuteScalarAsync();
                if (found != null)
                {
                    model.AlreadyExists = true;
                    model.StatusIsError = true;
                    model.StatusMessage = "Server already has SQL Planner Audit definition. To make a change, use Edit Audit Job instead.";
                    return View("CreateServerLevel", model);
                }
            }

            // The OS type decides what storage choice the form offers and is kept in session for
            // the save.
            var osType = await DetectOsTypeAsync(cn);
            // Only Windows offers drive letters. Linux and any other non-managed type get '/tmp/'
            // as a folder path, and the 'SQL Database (ManagedDB)' type gets neither.
            if (osType == "WINDOWS")
                model.AvailableDrives = await LoadDrivesAsync(cn);
            else if (osType != "SQL Database (ManagedDB)")
                model.ExtendedDataPathNonWindows = "/tmp/";
            model.IsWindows = osType == "WINDOWS";
            // Preselects the first drive, or null when no drives were loaded; SaveServerLevelJob
            // then falls back to 'C'.
            model.SelectedDrive = model.AvailableDrives.FirstOrDefault();
            // Groups are filtered by the category boxes posted with the connect form. For example,
            // only DDL and SECURITY ticked gives 'DDL,SECURITY'.
            model.Groups = await LoadAuditGroupsAsync(BuildCategoryCsv(model.CategoryDdl, model.CategoryLogin, model.CategoryOperation, model.CategorySecurity));
            // Every returned group starts ticked, so the user unticks what should not be audited.
            foreach (var g in model.Groups) g.Selected = true;
            model.Customers = await LoadCustomersAsync();
            // Tells the view to show step 2; it is reached only when every lookup above succeeded.
            model.Connected = true;

            // Written only after all lookups succeeded. A failure above leaves whatever session
            // state existed before.
            SaveState(SrvrSessionKey, new SrvrConnectState
            {
                ServerName = model.ServerName,
                UserID = model.UserID,
                Password = model.Password ?? "",
                OsType = osType
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Server-level audit connect failed for {Server}.", model.ServerName);
            model.StatusIsError = true;
            // The raw exception text, such as a login failure message, is what the user sees.
            model.StatusMessage = ex.Message;
        }
        return View("CreateServerLevel", model);
    }

    /// <summary>
    /// AJAX refresh of the group list when category boxes change. It returns all rows ticked, or
    /// success=false with the error text. No connect state is needed because the groups come from
    /// the planner database.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> FilterAuditGroups(bool ddl, bool login, bool operation, bool security)
    {
        try
        {
            var rows = await LoadAuditGroupsAsync(BuildCategoryCsv(ddl, login, operation, security));
            foreach (var r in rows) r.Selected = true;
            // JsonOpts gives the page camelCase property names such as actionGroupName and
            // selected.
            return Json(new { success = true, rows }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error filtering audit groups.");
            // The error reply uses default serializer settings, not JsonOpts.
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Fixed order DDL, LOGIN, OPERATION, SECURITY. For example, (true, false, true, false) gives
    /// 'DDL,OPERATION', and all false gives an empty string.
    /// </summary>
    private static string BuildCategoryCsv(bool ddl, bool login, bool operation, bool security)
    {
        var list = new List<string>();
        if (ddl) list.Add("DDL");
        if (login) list.Add("LOGIN");
        if (operation) list.Add("OPERATION");
        if (security) list.Add("SECURITY");
        return string.Join(",", list);
    }

    /// <summary>
    /// Step 2 of server-level create, answered as JSON. Order matters: first the server audit and
    /// its specification are created on the target, then the planner rows are written in a
    /// transaction, then the schedule. A failure on the target leaves no planner rows, while a
    /// later failure leaves the audit objects on the server.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> SaveServerLevelJob(CreateServerLevelAuditFormModel model, [FromForm] List<string> selectedGroups)
    {
        // Checked in code as well, so a non-admin caller gets a JSON message the page can show.
        if (!User.IsInRole("Admin"))
            return Json(new { success = false, message = "Only administrators may create audit jobs." });

        // The posted server must equal the connected one, so credentials verified for one server
        // cannot be saved against another.
        var state = GetState<SrvrConnectState>(SrvrSessionKey);
        if (state == null || state.ServerName != model.ServerName)
            return Json(new { success = false, message = "Your connection session expired -- please Connect again before saving." });
        // An empty selection would leave the specification with no ADD clauses, so it is refused
        // before any server change.
        if (selectedGroups.Count == 0)
            return Json(new { success = false, message = "Please select at least one Audit Group name." });

        var unknown = await FindUnknownAuditGroupsAsync(selectedGroups);
        if (unknown.Count > 0)
            return Json(new { success = false, message = "Unknown Audit Group name(s): " + string.Join(", ", unknown) });

        // Only LINUX uses a folder path. Every other OS type, the managed ones included, uses a
        // drive letter with 'C' as the fallback when none was chosen.
        var driveName = state.OsType == "LINUX"
            ? (model.ExtendedDataPathNonWindows ?? "/tmp/")
            : (model.SelectedDrive ?? "C");

        // Collects non-fatal problems from task registration; they are appended to the success
        // message.
        var warnings = new List<string>();
        try
        {
            // Step 1: create audit object on the prod server.
            await using (var pc = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password)))
            {
                await pc.OpenAsync();
                // The generated batch does nothing when SQLPlanner_ServerAudit already exists, so
                // a server that had an audit before only gets its specification replaced.
                await using var create = new SqlCommand(BuildCreateServerAuditSql(state.OsType, driveName), pc);
                await create.ExecuteScalarAsync();

                // Example: ['FAILED_LOGIN_GROUP', 'AUDIT_CHANGE_GROUP'] gives 'ADD
                // (FAILED_LOGIN_GROUP),ADD (AUDIT_CHANGE_GROUP)'.
                var addClause = string.Join(",", selectedGroups.Select(g => $"ADD ({g.Trim()})"));
                await using var spec = new SqlCommand(
                    $"if exists (select 1 from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') begin ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE=OFF); DROP SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification]; end; CREATE SERVER AUDIT SPECIFICATION SQLPlanner_ServerAudit_Specification FOR SERVER AUDIT SQLPlanner_ServerAudit {addClause} WITH (STATE = ON);", pc);
                // Any existing specification is switched off and dropped first, because it cannot
                // be recreated under the same name while it exists. The new one is created already
                // ON.
                await spec.ExecuteNonQueryAsync();
            }

            // Step 2: record the job + AuditMe_Cred + threshold definition.
            string jobId = Guid.NewGuid().ToString();
            // Both ids are new GUID strings. JobID ties together the JobMaster, AuditMe_Cred,
            // threshold and schedule rows.
            string auditMeId = Guid.NewGuid().ToString();

            await using var pcDb = new SqlConnection(_plannerCs);
            await pcDb.OpenAsync();
            // The three planner inserts share one transaction, so a job row never exists without
            // its credentials and threshold rows.
            await using var tx = (SqlTransaction)await pcDb.BeginTransactionAsync();
            try
            {
                await using var jm = new SqlCommand(
                    "Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient,Cust_ID,Server_Category) Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient,@Cust_ID,@Server_Category)", pcDb, tx);
                jm.Parameters.AddWithValue("@JobID", jobId);
                jm.Parameters.AddWithValue("@JobName", model.JobName ?? "");
                jm.Parameters.AddWithValue("@JobDescription", "");
                jm.Parameters.AddWithValue("@JobType", 21);
                jm.Parameters.AddWithValue("@IsDeleted", 0);
                jm.Parameters.AddWithValue("@SendEmailOn", 0);
                jm.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", model.EmailAddress ?? "");
                // A blank customer becomes DB NULL, which the LEFT JOIN in Index shows as no
                // customer.
                jm.Parameters.AddWithValue("@Cust_ID", string.IsNullOrWhiteSpace(model.CustId) ? DBNull.Value : model.CustId);
                jm.Parameters.AddWithValue("@Server_Category", model.ServerCategory);
                await jm.ExecuteNonQueryAsync();

                await using var ac = new SqlCommand(
                    "Insert into [AuditMe_Cred] ([AuditMeID] , [JobID], [ServerAddress],[UserID],[Pwd],[DBName],[SendEmailOn],[EmailProfileID],JobExecutionStatusEmailRecepient,Extended_Event_File_Drive_Location,SQL_Hosted_OSType,AzureManagedSQLDB_Name) Values (@AuditMeID , @JobID, @ServerAddress,@UserID,@Pwd,@DBName,@SendEmailOn,@EmailProfileID,@JobExecutionStatusEmailRecepient,@Extended_Event_File_Drive_Location,@OS_Type_WhereSQLHosted,@AzureManagedSQLDB_Name) ", pcDb, tx);
                ac.Parameters.AddWithValue("@AuditMeID", auditMeId);
                ac.Parameters.AddWithValue("@JobID", jobId);
                ac.Parameters.AddWithValue("@ServerAddress", state.ServerName);
                ac.Parameters.AddWithValue("@UserID", state.UserID);
                // Only the encrypted form of the password is written; LoadCdcJobAsync decrypts
                // saved passwords with the same key.
                ac.Parameters.AddWithValue("@Pwd", CryptoEngine.Encrypt(state.Password, _cryptoKey));
                ac.Parameters.AddWithValue("@DBName", "master");
                ac.Parameters.AddWithValue("@SendEmailOn", 0);
                ac.Parameters.AddWithValue("@EmailProfileID", 1);
                ac.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", model.EmailAddress ?? "");
                // A drive letter such as 'D' for Windows, or a folder path such as '/tmp/' for
                // Linux.
                ac.Parameters.AddWithValue("@Extended_Event_File_Drive_Location", driveName);
                ac.Parameters.AddWithValue("@OS_Type_WhereSQLHosted", state.OsType);
                ac.Parameters.AddWithValue("@AzureManagedSQLDB_Name", "");
                await ac.ExecuteNonQueryAsync();

                // Register the threshold/data-pull definition; the last pull time
                // starts at yesterday.
                await using var th = new SqlCommand(
                    "INSERT INTO AlertMe_Threshold_Definition (JobID,CategoryName,Parameter1 ,Parameter2, ThresholdRequired, CreatedBy, PullData_Interval_Hour, PullData_LastPullDateTime) VALUES (@JobID,@CategoryName,@Parameter1 ,@Parameter2,@ThresholdRequired,@CreatedBy,@PullData_Interval_Hour,@PullData_LastPullDateTime)", pcDb, tx);
                th.Parameters.AddWithValue("@JobID", jobId);
                th.Parameters.AddWithValue("@CategoryName", "SERVER_AUDIT_DATA");
                th.Parameters.AddWithValue("@Parameter1", "");
                th.Parameters.AddWithValue("@Parameter2", "");
                th.Parameters.AddWithValue("@ThresholdRequired", true);
                th.Parameters.AddWithValue("@CreatedBy", "");
                th.Parameters.AddWithValue("@PullData_Interval_Hour", 10);
                // Stored as text in yyyy-MM-dd HH:mm:ss, exactly one day before the local save
                // time. For example, saving at 14:05:00 stores 14:05:00 of the previous day.
                th.Parameters.AddWithValue("@PullData_LastPullDateTime", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));
                await th.ExecuteNonQueryAsync();

                await tx.CommitAsync();
            }
            catch
            {
                // Rolls back and rethrows so the outer catch reports the error; the audit objects
                // already created on the target server remain.
                await tx.RollbackAsync();
                throw;
            }

            // Step 3: register a data-pull schedule for this server (if none exists yet).
            bool autoDataPull = await IsAuditDataPullScheduleAvailableAsync(pcDb, state.ServerName);
            if (!autoDataPull)
            {
                // The name doubles as the scheduled task name. For example, job 'Prod' gives
                // 'SQLMaint_AuditDataPull_Prod_' plus a 14-digit local timestamp, which keeps
                // names distinct unless two saves fall in the same second.
                string schedName = "SQLMaint_AuditDataPull_" + model.JobName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                // Runs outside the transaction above, so it is written only after the job rows
                // have committed.
                await using var sc = new SqlCommand(
                    "Insert into [ScheduleDetailMaster]([JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency], IsDataPullType) Values( @JobID, @ScheduleName, @ScheduleStartDateTime, 'Audit Data collector , pull from SQL server ,at every minute frequency ' , @Frequency, 1)", pcDb);
                sc.Parameters.AddWithValue("@JobID", jobId);
                sc.Parameters.AddWithValue("@ScheduleName", schedName);
                sc.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sc.Parameters.AddWithValue("@Frequency", 10);
                await sc.ExecuteNonQueryAsync();

                // The task runs the console app with the job id as its argument. That id is also
                // what DeleteJob's fallback scan searches task arguments for.
                RegisterDataPullTask(schedName, jobId, warnings);
            }

            // Runs for every new job, including jobs that got no schedule because their server
            // already had one.
            FireConsoleAppNow(jobId);
            // Clearing the state forces a fresh Connect before another save.
            HttpContext.Session.Remove(SrvrSessionKey);
            return Json(new
            {
                success = true,
                message = "Server Level Audit Job Successfully Created." +
                    (warnings.Count > 0 ? " " + string.Join(" ", warnings) : "")
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating server-level audit job for {Server}.", state.ServerName);
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Builds a batch that creates and enables SQLPlanner_ServerAudit only when it does not exist,
    /// and selects 'Success' or 'Already_Exists'. For Windows with drive 'D', the folder is
    /// D:\SQLPlanner_Audit\ plus the instance name (LOCALHOST for a default instance) and a
    /// trailing backslash, created with xp_create_subdir. For Linux the path is used as given.
    /// </summary>
    private static string BuildCreateServerAuditSql(string osType, string driveOrPath)
    {
        // The drive/path lands inside a T-SQL literal and then inside dynamic SQL;
        // quotes have no place in a drive letter or folder path.
        driveOrPath = (driveOrPath ?? "").Replace("'", "");
        // The Windows value closes the T-SQL literal and concatenates
        // SERVERPROPERTY('InstanceName'), so the instance part of @folder_name is computed on the
        // target server, not here.
        string folder = osType == "LINUX" ? driveOrPath : $"{driveOrPath}:\\SQLPlanner_Audit\\' + cast(isnull(SERVERPROPERTY ('InstanceName'),'LOCALHOST') as nvarchar(100)) + '\\";
        // Windows only: the folder tree is created before the audit points at it. The Linux path
        // is used without being created.
        string createFolder = osType == "LINUX" ? "" : "EXEC master.sys.xp_create_subdir @folder_name ";
        // @quotes holds one single quote, so the dynamic CREATE SERVER AUDIT receives FILEPATH =
        // N'<folder>'. Files are capped at ten of 50 MB each, and ON_FAILURE = CONTINUE keeps the
        // server running if audit writes fail.
        return
$"if not exists (select 1 from sys.server_audits where name = 'SQLPlanner_ServerAudit') begin " +
$"  declare @folder_name nvarchar(400) = '' " +
$"declare @sql nvarchar(2000) = '' " +
$"declare @quotes nvarchar(10) = ''''  " +
$"SELECT @folder_name = '{folder}'   " +
$"{createFolder}  set @sql = '    CREATE SERVER AUDIT [SQLPlanner_ServerAudit]  " +
$"TO FILE(FILEPATH = N'+@quotes+@folder_name+@quotes+',MAXSIZE = 50 MB  ,MAX_FILES = 10 ,RESERVE_DISK_SPACE = OFF ) " +
$"WITH (QUEUE_DELAY = 2000, ON_FAILURE = CONTINUE)  " +
$"ALTER SERVER AUDIT [SQLPlanner_ServerAudit] WITH (STATE = ON) '     exec(@sql) " +
$"Select 'Success' end else Select 'Already_Exists' ";
    }

    /// <summary>
    /// Looks for any active server-level data-pull schedule on this server address whose OS type is
    /// not the managed database type. The match is on the address text, so 'SRV1' and 'SRV1,1433'
    /// count as different servers.
    /// </summary>
    private static async Task<bool> IsAuditDataPullScheduleAvailableAsync(SqlConnection cn, string serverAddress)
    {
        const string sql =
            "select top 1 1 from [ScheduleDetailMaster] S inner join [AuditMe_Cred] A on S.JobID = A.JobID inner join [JobMaster] J on S.JobID = J.JobID " +
            "Where A.ServerAddress=@ServerAddress and S.[IsDataPullType]=1 and J.JobType = 21 and J.IsDeleted = 0 and A.SQL_Hosted_OSType <> 'SQL Database (ManagedDB)'";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@ServerAddress", serverAddress);
        // The scalar is null when no row exists, which gives false.
        return await cmd.ExecuteScalarAsync() != null;
    }

    /// <summary>
    /// Audit job picker for the Edit Audit dialog: non-deleted jobs of the given
    /// JobType, labelled "server | job name (description)".
    /// </summary>
    private async Task<List<KeyValuePair<string, string>>> LoadAuditJobPickerAsync(int jobType)
    {
        var list = new List<KeyValuePair<string, string>>();
        await using var cn = new SqlConnection(_plannerCs);
        // The label starts as 'server | job name', with an empty job name part when JobName is
        // NULL.
        const string sql = """
            select Aud.JobID, Aud.ServerAddress + ' | ' + isnull(J.JobName,'') ServerAddress, J.JobDescription from AuditMe_Cred Aud with(nolock)
            inner join JobMaster J with(nolock) on Aud.JobID = J.JobID where J.JobType = @JobType and J.IsDeleted = 0 order by Aud.ServerAddress
            """;
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@JobType", jobType);
        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The aliased ServerAddress column already holds the combined label.
            var label = r["ServerAddress"].ToString() ?? "";
            int ord = r.GetOrdinal("JobDescription");
            var desc = r.IsDBNull(ord) ? "" : r.GetString(ord);
            // The description is appended only when it is not blank, e.g. 'SRV1 | Prod
            // (nightly)'.
            if (!string.IsNullOrWhiteSpace(desc)) label += "  (" + desc + ")";
            list.Add(new KeyValuePair<string, string>(r["JobID"].ToString() ?? "", label));
        }
        return list;
    }

    // ----------------------- Edit: Server-Level --------------------------

    /// <summary>
    /// GET with no jobId loads just the picker page; GET with a jobId prefills the
    /// form from JobMaster + AuditMe_Cred. The user still has to press Connect to
    /// load the server's current audit groups before saving.
    /// </summary>
    [HttpGet]
    [AdminOnly]
    public async Task<IActionResult> EditServerLevel(string? jobId)
    {
        // The picker is always loaded, so every return below has a populated list.
        var model = new EditServerLevelAuditFormModel();
        model.AuditJobs = await LoadAuditJobPickerAsync(21);
        // Without a jobId only the picker is shown.
        if (string.IsNullOrEmpty(jobId)) return View(model);

        await using var cn = new SqlConnection(_plannerCs);
        const string sql = """
            select ServerAddress,UserID , JobName,j.JobExecutionStatusEmailRecepient, j.JobType from AuditMe_Cred c with(nolock)
            inner join JobMaster j with(nolock) on c.JobID = j.JobID where c.JobID = @JobID
            """;
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@JobID", jobId);
        await cn.OpenAsync();
        await using var r = await cmd.ExecuteReaderAsync();
        // An unknown jobId leaves the form empty apart from the picker.
        if (await r.ReadAsync())
        {
            if (Convert.ToInt32(r["JobType"]) == 22)
                return RedirectToAction(nameof(CreateCdc), new { jobId });   // CDC jobs go to the combined CDC flow
            model.JobId = jobId;
            model.ServerName = r["ServerAddress"].ToString() ?? "";
            model.UserID = r["UserID"].ToString() ?? "";
            model.JobName = r["JobName"].ToString() ?? "";
            model.EmailAddress = r["JobExecutionStatusEmailRecepient"] as string;
        }
        return View(model);
    }

    /// <summary>Connect for edit: reload the picker list and the server's current audit groups.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> EditServerLevel(EditServerLevelAuditFormModel model)
    {
        // Reloaded on this post so the view always has the picker, whatever else fails below.
        model.AuditJobs = await LoadAuditJobPickerAsync(21);
        if (string.IsNullOrEmpty(model.JobId))
        {
            model.StatusIsError = true;
            model.StatusMessage = "Please select a server / audit job first.";
            return View(nameof(EditServerLevel), model);
        }

        try
        {
            // Uses the credentials typed now, not the saved ones, so a changed password is
            // verified here before it replaces the stored one.
            await using var cn = new SqlConnection(ProdConn(model.ServerName, "master", model.UserID, model.Password ?? ""));
            await cn.OpenAsync();
            var osType = await DetectOsTypeAsync(cn);
            // Loads every category and ticks all four category boxes, so any group already on the
            // server can find its checkbox.
            model.Groups = await LoadAuditGroupsAsync("DDL,LOGIN,OPERATION,SECURITY");
            model.CategoryDdl = model.CategoryLogin = model.CategoryOperation = model.CategorySecurity = true;

            // Detect the groups already configured on the server's audit spec, and tick the
            // matching checkboxes.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reads the action names of the planner's specification. An empty result means either
            // no specification or no permission to see it; the message below reports it as missing
            // privilege.
            await using (var cmd = new SqlCommand(
                "select audit_action_name from sys.server_audit_specification_details S inner join sys.server_audit_specifications A on S.server_specification_id = A.server_specification_id where name = 'SQLPlanner_ServerAudit_Specification'", cn))
            {
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) existing.Add(r.GetString(0).Trim());
            }
            if (existing.Count == 0)
            {
                model.StatusIsError = true;
                model.StatusMessage = "Error - Ensure User has Admin Priviledge, Could not read Server's Audit setting.";
                return View(nameof(EditServerLevel), model);
            }
            // Ticks exactly the groups present on the server. Server groups missing from the
            // planner list get no checkbox, so saving recreates the specification without them.
            foreach (var g in model.Groups) g.Selected = existing.Contains(g.ActionGroupName.Trim());
            model.Connected = true;

            // EditJobId marks this state as an edit. The password typed here is the one
            // re-encrypted into AuditMe_Cred on save.
            SaveState(SrvrSessionKey, new SrvrConnectState
            {
                ServerName = model.ServerName, UserID = model.UserID,
                Password = model.Password ?? "", OsType = osType, EditJobId = model.JobId
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Edit server-level audit connect failed for {Server}.", model.ServerName);
            model.StatusIsError = true;
            model.StatusMessage = ex.Message;
        }
        return View(nameof(EditServerLevel), model);
    }

    /// <summary>
    /// Edit save. It recreates the specification with the ticked groups, updates JobMaster and
    /// AuditMe_Cred in one transaction, then adds a data-pull schedule only if this job has none.
    /// The server audit itself is not created here, so it must already exist for CREATE SERVER
    /// AUDIT SPECIFICATION ... FOR SERVER AUDIT to succeed.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> SaveEditServerLevelJob(EditServerLevelAuditFormModel model, [FromForm] List<string> selectedGroups)
    {
        if (!User.IsInRole("Admin"))
            return Json(new { success = false, message = "Only administrators may edit audit jobs." });

        var state = GetState<SrvrConnectState>(SrvrSessionKey);
        // JobId comes from the form; an empty one is treated like an expired session.
        if (state == null || state.ServerName != model.ServerName || string.IsNullOrEmpty(model.JobId))
            return Json(new { success = false, message = "Your connection session expired -- please Connect again before saving." });
        if (selectedGroups.Count == 0)
            return Json(new { success = false, message = "Please select at least one Audit Group name." });
        var unknown = await FindUnknownAuditGroupsAsync(selectedGroups);
        if (unknown.Count > 0)
            return Json(new { success = false, message = "Unknown Audit Group name(s): " + string.Join(", ", unknown) });

        try
        {
            // Recreate the server audit spec with only the checked groups (DROP + CREATE
            // with the right ADD list).
            var addClause = string.Join(",", selectedGroups.Select(g => $"ADD ({g.Trim()})"));
            // The same DROP-then-CREATE batch as the create flow, built from the ticked groups
            // only.
            await using (var pc = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password)))
            {
                await pc.OpenAsync();
                await using var spec = new SqlCommand(
                    $"if exists (select 1 from sys.server_audit_specifications where name = 'SQLPlanner_ServerAudit_Specification') begin ALTER SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification] WITH (STATE=OFF); DROP SERVER AUDIT SPECIFICATION [SQLPlanner_ServerAudit_Specification]; end; CREATE SERVER AUDIT SPECIFICATION SQLPlanner_ServerAudit_Specification FOR SERVER AUDIT SQLPlanner_ServerAudit {addClause} WITH (STATE = ON);", pc);
                await spec.ExecuteNonQueryAsync();
            }

            await using (var pcDb = new SqlConnection(_plannerCs))
            {
                await pcDb.OpenAsync();
                await using var tx = (SqlTransaction)await pcDb.BeginTransactionAsync();
                try
                {
                    // The JobType = 21 condition limits the update to server-level jobs.
                    await using var jm = new SqlCommand(
                        "update JobMaster set JobName = @JobName , JobExecutionStatusEmailRecepient = @Email where JobID = @JobID and JobType = 21",
                        pcDb, tx);
                    jm.Parameters.AddWithValue("@JobID", model.JobId);
                    jm.Parameters.AddWithValue("@JobName", model.JobName ?? "");
                    jm.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                    await jm.ExecuteNonQueryAsync();

                    await using var ac = new SqlCommand(
                        "Update [AuditMe_Cred] set [UserID]=@UserID,[Pwd]=@Pwd, JobExecutionStatusEmailRecepient = @Email where JobID = @JobID",
                        pcDb, tx);
                    ac.Parameters.AddWithValue("@JobID", model.JobId);
                    ac.Parameters.AddWithValue("@UserID", state.UserID);
                    // Re-encrypts the password from this connect, so the stored credential becomes
                    // the one just verified against the server.
                    ac.Parameters.AddWithValue("@Pwd", CryptoEngine.Encrypt(state.Password, _cryptoKey));
                    ac.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                    await ac.ExecuteNonQueryAsync();

                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }

                // Ensure there is a data-pull schedule for THIS job (matched by its JobID,
                // not by any data-pull schedule on the server).
                bool hasPullSchedule = await HasJobDataPullScheduleAsync(pcDb, model.JobId);
                if (!hasPullSchedule)
                {
                    // A null JobName falls back to 'ServerAudit' in the schedule and task name.
                    string schedName = "SQLMaint_AuditDataPull_" + (model.JobName ?? "ServerAudit").Trim() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    await using var sc = new SqlCommand(
                        "Insert into [ScheduleDetailMaster]([JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency], IsDataPullType) Values( @JobID, @ScheduleName, @ScheduleStartDateTime, 'Audit Data collector , pull from SQL server ,at every minute frequency ' , @Frequency, 1)", pcDb);
                    sc.Parameters.AddWithValue("@JobID", model.JobId);
                    sc.Parameters.AddWithValue("@ScheduleName", schedName);
                    sc.Parameters.AddWithValue("@ScheduleStartDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    sc.Parameters.AddWithValue("@Frequency", 10);
                    await sc.ExecuteNonQueryAsync();

                    var warns = new List<string>();
                    RegisterDataPullTask(schedName, model.JobId, warns);
                }
            }

            // Starts an immediate pull after every successful edit.
            FireConsoleAppNow(model.JobId);
            HttpContext.Session.Remove(SrvrSessionKey);
            return Json(new { success = true, message = "Server Level Audit Job Successfully Altered." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error altering server-level audit job {JobId}.", model.JobId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>True when the given JobID already has a data-pull schedule.</summary>
    private static async Task<bool> HasJobDataPullScheduleAsync(SqlConnection cn, string jobId)
    {
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 1 FROM [ScheduleDetailMaster] WHERE [JobID] = @JobID AND [IsDataPullType] = 1", cn);
        cmd.Parameters.AddWithValue("@JobID", jobId);
        return await cmd.ExecuteScalarAsync() != null;
    }

    // ----------------------- CDC (two-step enterprise flow) ---------------

    [HttpGet]
    public async Task<IActionResult> CreateCdc(string? jobId)
    {
        // With no jobId, any signed-in user gets an empty form for a new job; the connect and save
        // steps carry the admin attribute.
        if (string.IsNullOrEmpty(jobId))
            return View(new CreateCdcAuditFormModel());
        // Editing decrypts saved credentials below, so non-admins are refused here.
        if (!User.IsInRole("Admin"))
            return Forbid();

        // Edit an existing CDC job: prefill the form from the saved job, decrypt its
        // credentials and restore its tracked tables, then try to connect straight away.
        var model = new CreateCdcAuditFormModel
        {
            Customers = await LoadCustomersAsync()
        };
        // Null when the job is missing, soft-deleted, or not a CDC job.
        var job = await LoadCdcJobAsync(jobId);
        if (job == null)
        {
            model.StatusIsError = true;
            model.StatusMessage = "That CDC audit job no longer exists. Pick one from Audit Jobs, or create a new one below.";
            return View(model);
        }

        // Fills in server, name, customer, category and email. The new model's UserID is blank, so
        // the saved user is used.
        ApplyCdcJob(model, job, jobId);
        // The job's tracked tables become the starting grid.
        model.SelectedObjects = job.Tracked;
        // Remember the prefilled credentials so a database selection later in step 2
        // reuses them.
        SaveState(CdcSessionKey, new CdcConnectState
        {
            ServerName = job.ServerName, UserID = job.UserID, Password = job.Password,
            Selected = job.Tracked, EditJobId = jobId
        });
        // A failed connect keeps the prefilled form and asks for the password again.
        try
        {
            // On success the form shows the prerequisites and database list immediately. The
            // session state saved above already holds the decrypted password, so step 2 calls work
            // although the page never receives it.
            await ConnectCdcServerAsync(model, job.UserID, job.Password);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CDC edit auto-connect failed for {Server}.", job.ServerName);
            model.StatusIsError = true;
            model.StatusMessage =
                $"Couldn't connect to {job.ServerName} with the saved credentials ({ex.Message}). " +
                "Re-enter the SQL user/password and press Connect to edit this job.";
        }
        return View(model);
    }

    /// <summary>Step 1: connect to the prod server, check prerequisites, list databases.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> ConnectCdc(CreateCdcAuditFormModel model)
    {
        // The customer list is loaded for every render of the view, including the error returns
        // below.
        model.Customers = await LoadCustomersAsync();
        var password = model.Password ?? "";
        model.Password = null;   // never re-echo the credential back into the page
        AuditJobController.CdcJobRecord? job = null;
        // Edit flow: the password may be left blank on the form. Fall back to the
        // saved credentials and refresh every saved field from the job.
        if (!string.IsNullOrEmpty(model.EditJobId))
        {
            // Edit: the job is re-read, so a missing job is reported. Saved fields replace the
            // posted ones, except a non-blank UserID.
            job = await LoadCdcJobAsync(model.EditJobId);
            if (job == null)
            {
                model.EditJobId = null;
                model.StatusIsError = true;
                model.StatusMessage = "That CDC audit job no longer exists.";
                return View("CreateCdc", model);
            }
            ApplyCdcJob(model, job, model.EditJobId!);
            // A blank password on edit keeps the saved one. A typed one replaces it for this
            // connect and, after saving, in AuditMe_Cred.
            if (string.IsNullOrEmpty(password)) password = job.Password;
            // Keep the session's working selection when it already belongs to this job;
            // otherwise seed it from the job's tracked tables.
            var existingState = GetState<CdcConnectState>(CdcSessionKey);
            // Keeping the session's list preserves tables added or removed before a reconnect.
            // EditJobId is compared case-insensitively because GUID text can differ in case.
            model.SelectedObjects = existingState != null &&
                string.Equals(existingState.EditJobId, model.EditJobId, StringComparison.OrdinalIgnoreCase)
                ? existingState.Selected
                : job.Tracked;
        }
        try
        {
            // Throws on any connection failure, so the session state below is written only after a
            // successful connect.
            await ConnectCdcServerAsync(model, model.UserID, password);
            // The password stored is the typed one or, on edit with a blank field, the decrypted
            // saved one.
            SaveState(CdcSessionKey, new CdcConnectState
            {
                ServerName = model.ServerName, UserID = model.UserID, Password = password,
                Selected = model.SelectedObjects, EditJobId = model.EditJobId
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CDC audit connect failed for {Server}.", model.ServerName);
            model.StatusIsError = true;
            model.StatusMessage = ex.Message;
        }
        return View("CreateCdc", model);
    }

    /// <summary>
    /// Reads the job and its credentials, then its enabled tracked tables, on one open connection.
    /// The first reader is disposed at the end of its using block before the second command runs,
    /// because a SqlConnection allows one open reader at a time by default.
    /// </summary>
    private async Task<CdcJobRecord?> LoadCdcJobAsync(string jobId)
    {
        const string sql = """
            SELECT j.JobName, a.ServerAddress, a.UserID, a.Pwd, j.Cust_ID, j.Server_Category, j.JobExecutionStatusEmailRecepient
              FROM JobMaster j JOIN AuditMe_Cred a ON a.JobID=j.JobID WHERE j.JobID=@JobID AND j.JobType=22 AND j.IsDeleted=0
            """;

        await using var cn = new SqlConnection(_plannerCs);
        await cn.OpenAsync();

        CdcJobRecord job;
        await using (var cmd = new SqlCommand(sql, cn))
        {
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await using var r = await cmd.ExecuteReaderAsync();
            // No row means the job is missing, soft-deleted, or not a CDC job.
            if (!await r.ReadAsync()) return null;
            // The stored password is decrypted here, so this record and everything built from it
            // carry plain text.
            job = new CdcJobRecord(
                r["JobName"]?.ToString() ?? "", r["ServerAddress"]?.ToString() ?? "",
                r["UserID"]?.ToString() ?? "", CryptoEngine.Decrypt(r["Pwd"].ToString() ?? "", _cryptoKey),
                r["Cust_ID"] == DBNull.Value ? null : r["Cust_ID"].ToString(),
                r["Server_Category"] as string, r["JobExecutionStatusEmailRecepient"] as string,
                new List<CdcObjectSelection>());
        }

        // Tracked tables live in Aud_CDC_Tracked_Object per (database, schema, table).
        const string trackedSql = """
            SELECT DatabaseName,SchemaName,TableName,Capture_Insert,Capture_Update,Capture_Delete,Capture_Select
              FROM Aud_CDC_Tracked_Object WHERE JobID=@JobID AND IsEnabled=1 ORDER BY DatabaseName,SchemaName,TableName
            """;
        await using (var cmd = new SqlCommand(trackedSql, cn))
        {
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await using var r = await cmd.ExecuteReaderAsync();
            // The query reads no column list and no key flag. Restored rows therefore get Columns
            // '(all)' and HasPK true, and SaveCdcJob would enable any such table that is not
            // tracked yet with all columns and net changes.
            while (await r.ReadAsync())
                job.Tracked.Add(new CdcObjectSelection
                {
                    DatabaseName = r.GetString(0), SchemaName = r.GetString(1), TableName = r.GetString(2),
                    Ins = r.GetBoolean(3), Upd = r.GetBoolean(4), Del = r.GetBoolean(5), Sel = r.GetBoolean(6),
                    Columns = "(all)", HasPK = true
                });
        }
        return job;
    }

    /// <summary>Copies the saved CDC job's server/creds/category/email onto the form.</summary>
    private static void ApplyCdcJob(CreateCdcAuditFormModel model, CdcJobRecord job, string jobId)
    {
        // Marks the form as editing this job, which ConnectCdc and SaveCdcJob then rely on.
        model.EditJobId = jobId;
        model.JobName = job.JobName;
        model.ServerName = job.ServerName;
        // A UserID already typed on the form wins over the saved one.
        model.UserID = string.IsNullOrWhiteSpace(model.UserID) ? job.UserID : model.UserID;
        model.CustId = job.CustId;
        // A blank saved category keeps the form's current category.
        if (!string.IsNullOrEmpty(job.Category)) model.ServerCategory = job.Category;
        model.EmailAddress = job.Email;
    }

    /// <summary>
    /// Opens master with the given credentials, builds a prerequisite message and fills
    /// model.Databases. Any connect or query failure other than the agent check propagates to the
    /// caller, and Connected then stays false.
    /// </summary>
    private static async Task ConnectCdcServerAsync(CreateCdcAuditFormModel model, string userId, string password)
    {
        await using var cn = new SqlConnection(ProdConn(model.ServerName, "master", userId, password));
        await cn.OpenAsync();

        // prereq: edition + version + agent status
        string edition = "";
        string agent = "unknown";
        int major = 0;
        int engine = 0;
        // Edition, major version and engine edition come back in one row. If no row is read, major
        // and engine stay 0 and the check below reports CDC as possibly unsupported.
        const string pq = "SELECT CAST(SERVERPROPERTY('Edition') AS NVARCHAR(200)) AS Edition, CAST(SERVERPROPERTY('ProductMajorVersion') AS INT) AS MajorVer, CAST(SERVERPROPERTY('EngineEdition') AS INT) AS EngineEdition;";
        await using (var cmd = new SqlCommand(pq, cn))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                edition = r["Edition"].ToString() ?? "";
                major = Convert.ToInt32(r["MajorVer"]);
                engine = Convert.ToInt32(r["EngineEdition"]);
            }
        }
        try
        {
            // xp_servicecontrol reports the SQL Server Agent service state as text. Any failure,
            // such as missing permission, is caught and turned into a note to verify by hand.
            await using var cmd = new SqlCommand("DECLARE @s TABLE(st NVARCHAR(100)); INSERT INTO @s EXEC master.dbo.xp_servicecontrol N'QUERYSTATE',N'SQLSERVERAGENT'; SELECT TOP 1 st FROM @s;", cn);
            var s = await cmd.ExecuteScalarAsync();
            if (s != null) agent = s.ToString() ?? "unknown";
        }
        catch { agent = "could not query (verify manually)"; }

        // Counted as supported when the major version is at least 13, or when the engine edition
        // is 5 or 8, the two editions DetectOsTypeAsync names as managed.
        var cdcSupported = (major >= 13) || engine == 5 || engine == 8;
        model.PrereqMessage = $"Connected. Edition: {edition} | Version major: {major} | SQL Agent: {agent}. ";
        // The agent note is skipped for engine editions 5 and 8, and whenever the state text
        // contains 'Running'. A state such as 'Stopped.' or 'unknown' triggers it.
        if (!cdcSupported)
            model.PrereqMessage += "WARNING: this edition/version may not support CDC.";
        else if (!agent.Contains("Running", StringComparison.OrdinalIgnoreCase) && engine != 5 && engine != 8)
            model.PrereqMessage += "NOTE: make sure SQL Server Agent is running, or CDC capture won't populate.";
        // Cleared so the list holds only this server's databases, whatever the bound model
        // carried.
        model.Databases.Clear();

        // user databases that are online, writable and not snapshots
        await using (var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND source_database_id IS NULL AND is_read_only = 0 ORDER BY name", cn))
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync()) model.Databases.Add(r.GetString(0));
        }
        // Set last, so it stays false when any query above throws.
        model.Connected = true;
    }

    /// <summary>Tables for a database, plus an ownership check of that database.</summary>
    [HttpGet]
    public async Task<IActionResult> CdcTables(string database)
    {
        // Uses the session's server and credentials, not anything posted, to open the chosen
        // database.
        var state = GetState<CdcConnectState>(CdcSessionKey);
        if (state == null) return Json(new { success = false, message = "Session expired -- press Connect again." });
        // SafeIdent returns '' for names with characters other than letters, digits, '_', space,
        // '.' or '-'. For example, 'Sales-2' passes and 'Sales;x' is refused before any
        // connection.
        if (string.IsNullOrEmpty(SafeIdent(database))) return Json(new { success = false, message = "Unsupported database name: " + database });
        try
        {
            // InitialCatalog is the chosen database, so the table query and the owner check both
            // run inside it.
            await using var cn = new SqlConnection(ProdConn(state.ServerName, database, state.UserID, state.Password));
            await cn.OpenAsync();
            var tables = new List<CdcTableRow>();
            // Skips system-shipped tables and the cdc schema's change tables. The row count sums
            // only partitions of the heap or clustered index (index_id 0 or 1), so nonclustered
            // indexes don't multiply it.
            await using (var cmd = new SqlCommand(
                "SELECT s.name, t.name, " +
                "CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i WHERE i.object_id = t.object_id AND i.is_primary_key = 1) THEN 1 ELSE 0 END AS bit), " +
                "ISNULL((SELECT SUM(p.rows) FROM sys.partitions p WHERE p.object_id = t.object_id AND p.index_id IN (0,1)), 0), " +
                "t.is_tracked_by_cdc " +
                "FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id " +
                "WHERE t.is_ms_shipped = 0 AND s.name <> 'cdc' ORDER BY s.name, t.name", cn) { CommandTimeout = 120 })
            {
                await using (var r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync()) tables.Add(new CdcTableRow
                    {
                        SchemaName = r.GetString(0), TableName = r.GetString(1),
                        HasPK = r.GetBoolean(2), RowCount = Convert.ToInt64(r[3]),
                        CdcEnabled = r.GetBoolean(4)
                    });
                }
                // Ownership check for the selected database, on the same connection.
                // Just a warning -- the client shows it so the user can fix it before saving.
                var owner = await CheckCdcDbOwnerAsync(cn);
                // Advisory at this step: tables are returned even when the check fails, together
                // with fixLogin for the page's fix action.
                return Json(new { success = true, tables, ownerCheck = new { ok = owner.Ok, message = owner.Message, fixLogin = owner.FixLogin, fixIsSameOwner = owner.FixIsSameOwner } });
            }
        }
        catch (Exception ex) { return Json(new { success = false, message = ex.Message }); }
    }

    /// <summary>
    /// Result of checking whether CDC can be turned on for the current database:
    /// when not Ok, FixLogin is the login to hand the database ownership to.
    /// </summary>
    private sealed record CdcDbOwnerCheck(bool Ok, string Message, string FixLogin, bool FixIsSameOwner);

    private static async Task<CdcDbOwnerCheck> CheckCdcDbOwnerAsync(SqlConnection cnInDb)
    {
        const string sql =
            "DECLARE @dboOk bit = 1; " +
            "IF IS_SRVROLEMEMBER('sysadmin') = 1 " +
            "AND NOT EXISTS (SELECT 1 FROM sys.databases WHERE name = DB_NAME() AND is_cdc_enabled = 1) BEGIN " +
            "  BEGIN TRY EXECUTE AS USER = 'dbo'; REVERT; END TRY BEGIN CATCH SET @dboOk = 0; END CATCH END; " +
            "SELECT @dboOk, " +
            "  CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.server_principals sp WHERE sp.sid = d.owner_sid) THEN 1 ELSE 0 END AS bit), " +
            "  (SELECT sp.name FROM sys.server_principals sp WHERE sp.sid = d.owner_sid), " +
            "  (SELECT sp.name FROM sys.server_principals sp WHERE sp.sid = 0x01) " +
            "FROM sys.databases d WHERE d.name = DB_NAME()";
        await using var cmd = new SqlCommand(sql, cnInDb);
        await using var r = await cmd.ExecuteReaderAsync();
        // No row for the current database is treated as fine, with nothing to fix.
        if (!await r.ReadAsync()) return new CdcDbOwnerCheck(Ok: true, Message: "", FixLogin: "", FixIsSameOwner: true);
        bool dboOk = r.GetBoolean(0);
        bool ownerResolves = r.GetBoolean(1);
        string ownerLogin = r.IsDBNull(2) ? "" : r.GetString(2);
        // The login holding the well-known sa SID (0x01), whatever it is named now.
        string saLogin = r.IsDBNull(3) ? "sa" : r.GetString(3);
        if (dboOk) return new CdcDbOwnerCheck(Ok: true, Message: "", FixLogin: "", FixIsSameOwner: true);
        // The database name comes from the connection and is used only in the message text.
        var dbName = cnInDb.Database;
        // FixIsSameOwner true means re-assigning the database to its current owner login; false
        // means handing ownership to the sa-SID login.
        return ownerResolves
            ? new CdcDbOwnerCheck(
                Ok: false,
                Message: $"CDC can't be switched on in {dbName} yet: its internal owner user (dbo) isn't linked to its owner login {ownerLogin}. " +
                         "This is typical of a database restored from another server.",
                FixLogin: ownerLogin,
                FixIsSameOwner: true)
            : new CdcDbOwnerCheck(
                Ok: false,
                Message: $"CDC can't be switched on in {dbName} yet: its owner isn't a valid login on this server. " +
                         "This is typical of a database restored from another server.",
                FixLogin: saLogin,
                FixIsSameOwner: false);
    }

    /// <summary>
    /// Re-sets the database owner to the login <see cref="CheckCdcDbOwnerAsync"/>
    /// proposes, so CDC can be enabled.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> CdcFixDbOwner(string database)
    {
        // Needs the CDC connect state; the owner change runs with the session's credentials.
        var state = GetState<CdcConnectState>(CdcSessionKey);
        if (state == null) return Json(new { success = false, message = "Session expired -- press Connect again." });
        if (string.IsNullOrEmpty(SafeIdent(database))) return Json(new { success = false, message = "Unsupported database name: " + database });
        try
        {
            await using var cn = new SqlConnection(ProdConn(state.ServerName, database, state.UserID, state.Password));
            await cn.OpenAsync();
            var before = await CheckCdcDbOwnerAsync(cn);   // the same connection, already inside `database`
            // Returns success without changing anything when the check already passes. That
            // includes every non-sysadmin login, for which the check always reports Ok.
            if (before.Ok) return Json(new { success = true, message = "The database owner is already fine." });
            // QN brackets both names, e.g. login 'CORP\svc' becomes [CORP\svc]. For a same-owner
            // result this re-assigns the current owner, which is the relink the check message
            // describes.
            await using (var cmd = new SqlCommand($"ALTER AUTHORIZATION ON DATABASE::{QN(database)} TO {QN(before.FixLogin)};", cn))
                await cmd.ExecuteNonQueryAsync();
            // The owner change is logged with database, server and login.
            _logger.LogInformation("CDC: re-set owner of {Db} on {Server} to {Login}.", database, state.ServerName, before.FixLogin);
            // Re-checks on the same connection and returns the new message when the change did not
            // clear the failure.
            var after = await CheckCdcDbOwnerAsync(cn);
            return after.Ok
                ? Json(new { success = true, message = $"Owner of {database} re-set to {before.FixLogin}. You can add its tables now." })
                : Json(new { success = false, message = after.Message });
        }
        catch (Exception ex) { return Json(new { success = false, message = "Couldn't re-set the owner: " + ex.Message }); }
    }

    /// <summary>Columns of a table with their type and primary-key flag.</summary>
    [HttpGet]
    public async Task<IActionResult> CdcColumns(string database, string schema, string table)
    {
        var state = GetState<CdcConnectState>(CdcSessionKey);
        if (state == null) return Json(new { success = false, message = "Session expired -- press Connect again." });
        // Only the database name is pattern-checked; schema and table reach the server as a
        // parameter to OBJECT_ID.
        if (string.IsNullOrEmpty(SafeIdent(database))) return Json(new { success = false, message = "Unsupported database name: " + database });
        try
        {
            await using var cn = new SqlConnection(ProdConn(state.ServerName, database, state.UserID, state.Password));
            await cn.OpenAsync();
            var columns = new List<object>();
            const string sql = """
                SELECT c.name, TYPE_NAME(c.user_type_id),
                       CAST(CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                                              WHERE i.object_id = c.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS bit)
                  FROM sys.columns c WHERE c.object_id = OBJECT_ID(@full) ORDER BY c.column_id
                """;
            // safe identifier composition
            await using var cmd = new SqlCommand(sql, cn);
            // QN doubles closing brackets, so schema 'dbo' and table 'Order]Lines' give
            // '[dbo].[Order]]Lines]', which OBJECT_ID resolves as one two-part name. An unknown
            // name yields NULL and an empty column list.
            cmd.Parameters.AddWithValue("@full", QN(schema) + "." + QN(table));
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) columns.Add(new { name = r.GetString(0), type = r.IsDBNull(1) ? "" : r.GetString(1), isPk = r.GetBoolean(2) });
            return Json(new { success = true, columns });
        }
        catch (Exception ex) { return Json(new { success = false, message = ex.Message }); }
    }

    /// <summary>
    /// Returns the name unchanged when it is non-empty and made only of ASCII letters, digits,
    /// underscore, space, dot and hyphen. Anything else, null included, gives '', which every
    /// caller tests with IsNullOrEmpty.
    /// </summary>
    private static string SafeIdent(string? s) =>
        string.IsNullOrEmpty(s) || !Regex.IsMatch(s, @"^[A-Za-z0-9_ \.\-]+$") ? "" : s;

    /// <summary>Persist the working set (called after each add; client side collects selections).</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult CdcAddSelected(string objectsJson)
    {
        // No admin check here; only the session list changes, and SaveCdcJob is admin-only.
        var state = GetState<CdcConnectState>(CdcSessionKey);
        if (state == null) return Json(new { success = false, message = "Session expired." });
        // The payload is a JSON array of selections; a JSON null gives an empty list and nothing
        // changes.
        var objs = JsonSerializer.Deserialize<List<CdcObjectSelection>>(objectsJson, JsonOpts) ?? new();
        foreach (var o in objs)
        {
            // Merge by identity: re-adding a table overwrites its operations and
            // columns/PK flag.
            var existing = state.Selected.FirstOrDefault(
                x => x.DatabaseName == o.DatabaseName && x.SchemaName == o.SchemaName && x.TableName == o.TableName);
            // The identity match is case-sensitive on database, schema and table, so 'dbo.Orders'
            // and 'DBO.Orders' become two entries.
            if (existing == null) state.Selected.Add(o);
            else
            {
                existing.Ins = o.Ins; existing.Upd = o.Upd; existing.Del = o.Del; existing.Sel = o.Sel;
                existing.Columns = o.Columns; existing.HasPK = o.HasPK;
            }
        }
        // Must be saved back, since the state object is a deserialized copy of the session value.
        SaveState(CdcSessionKey, state);
        return Json(new { success = true, selected = state.Selected }, JsonOpts);
    }

    /// <summary>Remove one row from the working table-to-capture grid (by index).</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult CdcRemoveSelected(int index)
    {
        var state = GetState<CdcConnectState>(CdcSessionKey);
        if (state == null) return Json(new { success = false, message = "Session expired." });
        // Index is the position in the current session list. Out-of-range values are ignored and
        // the unchanged list is returned; for example, index 3 on a three-item list removes
        // nothing.
        if (index >= 0 && index < state.Selected.Count) state.Selected.RemoveAt(index);
        SaveState(CdcSessionKey, state);
        return Json(new { success = true, selected = state.Selected }, JsonOpts);
    }

    /// <summary>
    /// Final Save: creates the CDC capture instances on the target server, the
    /// matching database audit specification, JobMaster + AuditMe_Cred +
    /// Aud_CDC_Tracked_Object + ScheduleDetailMaster rows and the scheduled task.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> SaveCdcJob(CreateCdcAuditFormModel model)
    {
        // Checked in code as well, so a non-admin caller gets a JSON message.
        if (!User.IsInRole("Admin"))
            return Json(new { success = false, message = "Only administrators may create/edit CDC audit jobs." });

        var state = GetState<CdcConnectState>(CdcSessionKey);
        // EditJobId must match as well, with blank and null treated as equal, so a create session
        // cannot save into an edit and an edit session cannot create a new job.
        if (state == null || state.ServerName != model.ServerName
            || !string.Equals(state.EditJobId ?? "", model.EditJobId ?? "", StringComparison.OrdinalIgnoreCase))
            return Json(new { success = false, message = "Your connection session expired -- please Connect again before saving." });
        // At least one table is required before any server change.
        if (state.Selected.Count == 0)
            return Json(new { success = false, message = "Add at least one table to capture." });
        // A table staged with every operation unticked has nothing to capture.
        if (state.Selected.FirstOrDefault(o => !o.Ins && !o.Upd && !o.Del && !o.Sel) is { } emptyOp)
            return Json(new { success = false, message = $"{emptyOp.DatabaseName}.{emptyOp.SchemaName}.{emptyOp.TableName} has no operations selected -- tick at least one, or remove the table." });
        // The job name is trimmed on write, so a name of only spaces is refused here.
        if (string.IsNullOrWhiteSpace(model.JobName))
            return Json(new { success = false, message = "Enter a job name." });

        // Edit keeps the existing JobID; create makes a new GUID. auditMeId is used only by the
        // create insert.
        bool isEdit = !string.IsNullOrEmpty(model.EditJobId);
        string jobId = isEdit ? model.EditJobId! : Guid.NewGuid().ToString();
        string auditMeId = Guid.NewGuid().ToString();

        try
        {
            // Tables grouped by database.
            var byDb = state.Selected.GroupBy(o => o.DatabaseName).ToDictionary(g => g.Key, g => g.ToList());
            // First makes sure SQLPlanner_ServerAudit exists, because each database audit
            // specification below is created FOR SERVER AUDIT [SQLPlanner_ServerAudit].
            await using (var pc = new SqlConnection(ProdConn(state.ServerName, "master", state.UserID, state.Password)))
            {
                await pc.OpenAsync();
                // The OS is detected again rather than read from session, whose OsType is never
                // set in the CDC flow.
                var osType = await DetectOsTypeAsync(pc);
                string drive;
                // Linux uses /tmp/; every other type, managed ones included, uses the first fixed
                // drive or 'C'.
                if (osType == "LINUX")
                    drive = "/tmp/";
                else
                {
                    var drives = await LoadDrivesAsync(pc);
                    drive = drives.FirstOrDefault() ?? "C";   // first available drive on the server
                }
                await using var create = new SqlCommand(BuildCreateServerAuditSql(osType, drive), pc);
                await create.ExecuteScalarAsync();
            }

            // All target-server work runs per database before any planner write. A failure here,
            // such as the owner check or CDC enablement, aborts the save with no planner change,
            // while tables already enabled in earlier databases stay enabled.
            foreach (var (db, objs) in byDb)
            {
                // Database names are rechecked because they come from the session list, which
                // CdcAddSelected filled from client JSON.
                if (string.IsNullOrEmpty(SafeIdent(db))) throw new Exception("Invalid database name: " + db);

                await using (var pc = new SqlConnection(ProdConn(state.ServerName, db, state.UserID, state.Password)))
                {
                    await pc.OpenAsync();

                    // Ownership guard for the target database: abort when CDC can't be enabled.
                    var owner = await CheckCdcDbOwnerAsync(pc);
                    // The same check as step 2, but fatal here: saving stops at the first database
                    // that would fail CDC enablement.
                    if (!owner.Ok) throw new Exception(owner.Message + " Choose the database in step 2 and use \"Fix database owner\", then save again.");

                    // Enables CDC on the database only once. When a database named rdsadmin
                    // exists, msdb.dbo.rds_cdc_enable_db is called instead of
                    // sys.sp_cdc_enable_db.
                    await using (var cmd = new SqlCommand(
                        "DECLARE @dbn sysname = DB_NAME(); IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE name = DB_NAME() AND is_cdc_enabled = 1) " +
                        "BEGIN IF DB_ID('rdsadmin') IS NOT NULL EXEC msdb.dbo.rds_cdc_enable_db @db_name = @dbn; ELSE EXEC sys.sp_cdc_enable_db; END", pc))
                        await cmd.ExecuteNonQueryAsync();

                    // Tables already tracked by CDC are left as they are. Changing columns or
                    // operations for such a table updates only the planner rows and the audit
                    // specification.
                    foreach (var o in objs)
                    {
                        // Capture instance name: schema + "_" + table.
                        string ci = o.SchemaName + "_" + o.TableName;

                        // @captured_column_list: null = (all); PK columns are always included.
                        string list = "NULL";
                        // '(all)' or blank means every column. Otherwise primary-key columns come
                        // first, then the chosen columns not already listed. For example, PK Id
                        // with Columns 'Name, [Email], id' gives [Id],[Name],[Email], because 'id'
                        // matches Id case-insensitively.
                        if (!string.IsNullOrWhiteSpace(o.Columns) && o.Columns.Trim() != "(all)")
                        {
                            var cols = await GetPrimaryKeyColumnsAsync(pc, o.SchemaName, o.TableName);
                            foreach (var c in o.Columns.Split(',').Select(c => c.Trim().Trim('[', ']')).Where(c => c.Length > 0))
                                if (!cols.Contains(c, StringComparer.OrdinalIgnoreCase)) cols.Add(c);
                            // Brackets each name, doubles any quote, and wraps the list in N'...'
                            // because it is pasted into the command text as a literal.
                            list = "N'" + string.Join(",", cols.Select(QN)).Replace("'", "''") + "'";
                        }
                        // Net changes need a row identity, so tables without a PK enable
                        // with supports_net_changes = 0.
                        string supportNet = o.HasPK ? "1" : "0";
                        // The OBJECT_ID test uses the bracketed name, so it finds the same table
                        // sp_cdc_enable_table targets. @role_name NULL enables capture without a
                        // gating role.
                        await using (var cmd = new SqlCommand(
                            $"IF NOT EXISTS (SELECT 1 FROM sys.tables t WHERE t.object_id = OBJECT_ID(@full) AND t.is_tracked_by_cdc = 1) EXEC sys.sp_cdc_enable_table @source_schema=@sch, @source_name=@tbl, @role_name=NULL, @capture_instance=@cap, @supports_net_changes={supportNet}, @captured_column_list={list};", pc))
                        {
                            cmd.Parameters.AddWithValue("@full", QN(o.SchemaName) + "." + QN(o.TableName));
                            cmd.Parameters.AddWithValue("@sch", o.SchemaName);
                            cmd.Parameters.AddWithValue("@tbl", o.TableName);
                            cmd.Parameters.AddWithValue("@cap", ci);
                            // Enabling CDC on a large table can take a while, so this command gets
                            // 300 seconds instead of the default 30.
                            cmd.CommandTimeout = 300;
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }

                    // (re)create the matching database audit specification
                    await using (var cmd = new SqlCommand(BuildAuditSpecSql(objs), pc))
                        await cmd.ExecuteNonQueryAsync();
                }
            }

            // -------- Edit-only: stop tracking tables the user just unticked -------
            if (isEdit)
                await ReconcileRemovedTablesAsync(jobId, state);

            // All planner writes for the job happen in one transaction, after the target servers
            // have been changed.
            await using (var pc = new SqlConnection(_plannerCs))
            {
                await pc.OpenAsync();
                await using var tx = (SqlTransaction)await pc.BeginTransactionAsync();
                try
                {
                    if (!isEdit)
                    {
                        // New job: JobType 22, not deleted, and no email sending are written as
                        // literals.
                        await using var jm = new SqlCommand(
                            "INSERT INTO [JobMaster]([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient,Cust_ID,Server_Category) VALUES(@JobID,@JobName,'',22,0,0,@Email,@Cust,@Cat)", pc, tx);
                        jm.Parameters.AddWithValue("@JobID", jobId);
                        jm.Parameters.AddWithValue("@JobName", model.JobName!.Trim());
                        jm.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                        jm.Parameters.AddWithValue("@Cust", string.IsNullOrWhiteSpace(model.CustId) ? DBNull.Value : model.CustId);
                        jm.Parameters.AddWithValue("@Cat", model.ServerCategory);
                        await jm.ExecuteNonQueryAsync();

                        await using var ac = new SqlCommand(
                            "INSERT INTO [AuditMe_Cred]([AuditMeID],[JobID],[ServerAddress],[UserID],[Pwd],[DBName],[SendEmailOn],[EmailProfileID],JobExecutionStatusEmailRecepient,SQL_Hosted_OSType) VALUES(@AuditMeID,@JobID,@Srv,@Usr,@Pwd,'master',0,1,@Email,@OS)", pc, tx);
                        ac.Parameters.AddWithValue("@AuditMeID", auditMeId);
                        ac.Parameters.AddWithValue("@JobID", jobId);
                        ac.Parameters.AddWithValue("@Srv", state.ServerName);
                        ac.Parameters.AddWithValue("@Usr", state.UserID);
                        ac.Parameters.AddWithValue("@Pwd", CryptoEngine.Encrypt(state.Password, _cryptoKey));
                        ac.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                        ac.Parameters.AddWithValue("@OS", "WINDOWS");
                        await ac.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // Edit updates name, customer, category and email; the stored server
                        // address is kept.
                        await using var jm = new SqlCommand(
                            "UPDATE [JobMaster] SET JobName=@JobName, Cust_ID=@Cust, Server_Category=@Cat, JobExecutionStatusEmailRecepient=@Email WHERE JobID=@JobID", pc, tx);
                        jm.Parameters.AddWithValue("@JobName", model.JobName!.Trim());
                        jm.Parameters.AddWithValue("@Cust", string.IsNullOrWhiteSpace(model.CustId) ? DBNull.Value : model.CustId);
                        jm.Parameters.AddWithValue("@Cat", model.ServerCategory);
                        jm.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                        jm.Parameters.AddWithValue("@JobID", jobId);
                        await jm.ExecuteNonQueryAsync();

                        // The password stored is the one in the session: either retyped at connect
                        // or the decrypted saved one.
                        await using var ac = new SqlCommand("UPDATE [AuditMe_Cred] SET UserID=@Usr, Pwd=@Pwd, JobExecutionStatusEmailRecepient=@Email WHERE JobID=@JobID", pc, tx);
                        ac.Parameters.AddWithValue("@Usr", state.UserID);
                        ac.Parameters.AddWithValue("@Pwd", CryptoEngine.Encrypt(state.Password, _cryptoKey));
                        ac.Parameters.AddWithValue("@Email", model.EmailAddress ?? "");
                        ac.Parameters.AddWithValue("@JobID", jobId);
                        await ac.ExecuteNonQueryAsync();
                    }

                    // Upsert per selected table. Existing rows, disabled ones included, are
                    // updated and re-enabled, and new ones are inserted. Rows of removed tables
                    // were already deleted by ReconcileRemovedTablesAsync.
                    foreach (var kv in state.Selected)
                    {
                        await using var cmd = new SqlCommand(
                            @"IF EXISTS (SELECT 1 FROM Aud_CDC_Tracked_Object WHERE JobID=@JobID AND DatabaseName=@Db AND SchemaName=@Sch AND TableName=@Tbl)
                                UPDATE Aud_CDC_Tracked_Object SET Capture_Insert=@Ins,Capture_Update=@Upd,Capture_Delete=@Del,Capture_Select=@Sel,IsEnabled=1
                                WHERE JobID=@JobID AND DatabaseName=@Db AND SchemaName=@Sch AND TableName=@Tbl
                              ELSE
                                INSERT INTO Aud_CDC_Tracked_Object(JobID,ServerAddress,DatabaseName,SchemaName,TableName,CaptureInstance,Capture_Insert,Capture_Update,Capture_Delete,Capture_Select,IsEnabled)
                                VALUES(@JobID,@Srv,@Db,@Sch,@Tbl,@Cap,@Ins,@Upd,@Del,@Sel,1)", pc, tx);
                        cmd.Parameters.AddWithValue("@JobID", jobId);
                        cmd.Parameters.AddWithValue("@Srv", state.ServerName);
                        cmd.Parameters.AddWithValue("@Db", kv.DatabaseName);
                        cmd.Parameters.AddWithValue("@Sch", kv.SchemaName);
                        cmd.Parameters.AddWithValue("@Tbl", kv.TableName);
                        // Same capture instance name as used on the server: schema + "_" + table.
                        cmd.Parameters.AddWithValue("@Cap", kv.SchemaName + "_" + kv.TableName);
                        cmd.Parameters.AddWithValue("@Ins", kv.Ins); cmd.Parameters.AddWithValue("@Upd", kv.Upd);
                        cmd.Parameters.AddWithValue("@Del", kv.Del); cmd.Parameters.AddWithValue("@Sel", kv.Sel);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // The commit covers job, credentials and every tracked row together.
                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }

                // Only new jobs get a schedule and task; an edited job keeps the ones it already
                // has.
                if (!isEdit)
                {
                    // For example, job 'Orders' gives 'SQLMaint_CDCDataPull_Orders_' plus a
                    // 14-digit local timestamp.
                    string schedName = "SQLMaint_CDCDataPull_" + model.JobName!.Trim() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    await using var sc = new SqlCommand(
                        "INSERT INTO [ScheduleDetailMaster]([JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency],IsDataPullType) VALUES(@JobID,@Name,@Start,'CDC DML pull from SQL server',@Freq,1)", pc);
                    sc.Parameters.AddWithValue("@JobID", jobId);
                    sc.Parameters.AddWithValue("@Name", schedName);
                    sc.Parameters.AddWithValue("@Start", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    sc.Parameters.AddWithValue("@Freq", 10);
                    await sc.ExecuteNonQueryAsync();

                    var warns = new List<string>();
                    RegisterDataPullTask(schedName, jobId, warns);
                }
            }

            // Starts an immediate pull for both create and edit.
            FireConsoleAppNow(jobId);
            HttpContext.Session.Remove(CdcSessionKey);
            return Json(new { success = true, message = isEdit ? "CDC Audit Job updated." : "CDC Audit Job created and scheduled." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving CDC audit job for {Server}.", state.ServerName);
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>Primary-key column names of a table on the prod server.</summary>
    private static async Task<List<string>> GetPrimaryKeyColumnsAsync(SqlConnection cn, string schema, string table)
    {
        // Key columns in key order, from sys.index_columns.key_ordinal. The list is empty for a
        // table without a primary key, which makes the captured list just the chosen columns.
        var cols = new List<string>();
        await using var cmd = new SqlCommand(
            "SELECT c.name FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
            "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
            "WHERE i.object_id = OBJECT_ID(@full) AND i.is_primary_key = 1 ORDER BY ic.key_ordinal", cn);
        cmd.Parameters.AddWithValue("@full", QN(schema) + "." + QN(table));   // safe identifier composition
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) cols.Add(r.GetString(0));
        return cols;
    }

    /// <summary>
    /// One specification per database covers every table of this save in that database, so
    /// rebuilding it drops actions for tables no longer in the list. For example, dbo.Orders with
    /// Sel and dbo.Items without it give three ADD clauses: INSERT,UPDATE,DELETE on each and SELECT
    /// on Orders. The CREATE is wrapped in EXEC('...'), so quotes in the clause text are doubled.
    /// </summary>
    private static string BuildAuditSpecSql(List<CdcObjectSelection> tablesInDb)
    {
        var adds = new List<string>();
        foreach (var o in tablesInDb)
        {
            // INSERT/UPDATE/DELETE are needed for the actor/timestamp "CDC events"
            // rows (CDC does not identify BY WHOM), SELECT only when requested.
            adds.Add($"ADD (INSERT,UPDATE,DELETE ON OBJECT::{QN(o.SchemaName)}.{QN(o.TableName)} BY [public])");
            if (o.Sel) adds.Add($"ADD (SELECT ON OBJECT::{QN(o.SchemaName)}.{QN(o.TableName)} BY [public])");
        }
        string body = string.Join(", ", adds);
        return "IF EXISTS (SELECT 1 FROM sys.database_audit_specifications WHERE name='SQLPlanner_DBAudit_Spec') " +
               "BEGIN ALTER DATABASE AUDIT SPECIFICATION [SQLPlanner_DBAudit_Spec] WITH (STATE=OFF); DROP DATABASE AUDIT SPECIFICATION [SQLPlanner_DBAudit_Spec]; END; " +
               "EXEC('CREATE DATABASE AUDIT SPECIFICATION [SQLPlanner_DBAudit_Spec] FOR SERVER AUDIT [SQLPlanner_ServerAudit] " + body.Replace("'", "''") + " WITH (STATE=ON);');";
    }

    /// <summary>
    /// Edit-only: for previously tracked tables the user removed, stop CDC capture on
    /// the server (sp_cdc_disable_table) and drop their Aud_CDC_Tracked_Object rows.
    /// Failures on the prod side are ignored or logged, not fatal.
    /// </summary>
    private async Task ReconcileRemovedTablesAsync(string jobId, CdcConnectState state)
    {
        // Reads the previously enabled tracked rows; SaveCdcJob calls this before its planner
        // transaction upserts the current selection.
        var prev = new List<(string Db, string Sch, string Tbl, string Cap)>();
        await using (var cn = new SqlConnection(_plannerCs))
        {
            await using var cmd = new SqlCommand(
                "SELECT DatabaseName,SchemaName,TableName,CaptureInstance FROM Aud_CDC_Tracked_Object WHERE JobID=@JobID AND IsEnabled=1", cn);
            cmd.Parameters.AddWithValue("@JobID", jobId);
            await cn.OpenAsync();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) prev.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        }

        foreach (var p in prev)
        {
            // Matching is case-sensitive, in the same way CdcAddSelected merges entries.
            bool stillSelected = state.Selected.Any(
                x => x.DatabaseName == p.Db && x.SchemaName == p.Sch && x.TableName == p.Tbl);
            if (stillSelected) continue;

            // Target-server failures are swallowed, so one unreachable database does not stop
            // removal of its planner row.
            try
            {
                await using var pc = new SqlConnection(ProdConn(state.ServerName, p.Db, state.UserID, state.Password));
                await pc.OpenAsync();
                await using var cmd = new SqlCommand(
                    "IF EXISTS (SELECT 1 FROM sys.tables t WHERE t.object_id=OBJECT_ID(@full) AND t.is_tracked_by_cdc=1) " +
                    "EXEC sys.sp_cdc_disable_table @source_schema=@sch,@source_name=@tbl,@capture_instance=@cap;", pc);
                cmd.Parameters.AddWithValue("@full", p.Sch + "." + p.Tbl);
                cmd.Parameters.AddWithValue("@sch", p.Sch);
                cmd.Parameters.AddWithValue("@tbl", p.Tbl);
                cmd.Parameters.AddWithValue("@cap", p.Cap);
                await cmd.ExecuteNonQueryAsync();
            }
            catch { /* capture instance may already be gone / database unavailable */ }

            // Each row is deleted on its own planner connection, outside SaveCdcJob's transaction,
            // so the removal stands even if that transaction later rolls back.
            await using var cn = new SqlConnection(_plannerCs);
            await using (var cmd = new SqlCommand(
                "DELETE FROM Aud_CDC_Tracked_Object WHERE JobID=@JobID AND DatabaseName=@Db AND SchemaName=@Sch AND TableName=@Tbl", cn))
            {
                cmd.Parameters.AddWithValue("@JobID", jobId);
                cmd.Parameters.AddWithValue("@Db", p.Db);
                cmd.Parameters.AddWithValue("@Sch", p.Sch);
                cmd.Parameters.AddWithValue("@Tbl", p.Tbl);
                await cn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // Drop the database audit specification on prod databases that no longer
        // track any table.
        var remainingDbs = state.Selected.Select(x => x.DatabaseName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Databases that had tracked tables but have none selected now lose
        // SQLPlanner_DBAudit_Spec. Databases still in use had theirs rebuilt earlier in
        // SaveCdcJob. The comparison here is case-insensitive.
        foreach (var db in prev.Select(p => p.Db).Distinct(StringComparer.OrdinalIgnoreCase).Where(d => !remainingDbs.Contains(d)))
        {
            try
            {
                await using var pc = new SqlConnection(ProdConn(state.ServerName, db, state.UserID, state.Password));
                await pc.OpenAsync();
                await using var cmd = new SqlCommand(
                    "IF EXISTS (SELECT 1 FROM sys.database_audit_specifications WHERE name='SQLPlanner_DBAudit_Spec') " +
                    "BEGIN ALTER DATABASE AUDIT SPECIFICATION [SQLPlanner_DBAudit_Spec] WITH (STATE=OFF); DROP DATABASE AUDIT SPECIFICATION [SQLPlanner_DBAudit_Spec]; END;", pc);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not drop SQLPlanner_DBAudit_Spec in {Db} on {Server}.", db, state.ServerName); }
        }
    }

    // ----------------------- Delete --------------------------------------

    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> DeleteJob([FromForm] string jobId, [FromForm] bool deleteHistoricalData)
    {
        if (!User.IsInRole("Admin"))
            return Json(new { success = false, message = "Only administrators may delete audit jobs." });
        // Refused before any lookup, so an empty id never reaches the deletes.
        if (string.IsNullOrWhiteSpace(jobId))
            return Json(new { success = false, message = "Invalid Job ID." });

        string jobName = "";
        string jobType = "";
        string serverAddress = "";
        // Scheduled task names equal ScheduleName values, because RegisterDataPullTask is called
        // with the schedule name.
        var taskNamesToRemove = new List<string>();

        try
        {
            // Load auxiliary details (Job name, type, server, task names)
            await using (var cn = new SqlConnection(_plannerCs))
            {
                // The LEFT JOIN keeps a job findable even without an AuditMe_Cred row;
                // ServerAddress is then DBNull and becomes ''.
                await using var cmdJob = new SqlCommand(
                    "SELECT J.JobID, J.JobName, J.JobType, A.ServerAddress FROM JobMaster J WITH(NOLOCK) LEFT JOIN AuditMe_Cred A WITH(NOLOCK) ON J.JobID = A.JobID WHERE J.JobID = @JobID AND J.JobType IN (21, 22)", cn);
                cmdJob.Parameters.AddWithValue("@JobID", jobId);
                await cn.OpenAsync();
                await using (var reader = await cmdJob.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        jobName = reader["JobName"].ToString() ?? "";
                        // Kept as the text '21' or '22' for the branches below.
                        jobType = Convert.ToInt32(reader["JobType"]).ToString();
                        serverAddress = reader["ServerAddress"]?.ToString() ?? "";
                    }
                    else
                    {
                        return Json(new { success = false, message = "Audit job not found or already deleted." });
                    }
                }

                // Read before the planner rows are deleted, since the names are gone afterwards.
                await using var cmdSchedules = new SqlCommand(
                    "SELECT ScheduleName FROM ScheduleDetailMaster WITH(NOLOCK) WHERE JobID = @JobID", cn);
                cmdSchedules.Parameters.AddWithValue("@JobID", jobId);
                await using (var reader = await cmdSchedules.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var t = reader["ScheduleName"].ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(t)) taskNamesToRemove.Add(t);
                    }
                }
            }

            // Remove via ScheduledTaskHelper
            foreach (var taskName in taskNamesToRemove)
            {
                // Stop, then delete. Each failure is logged and the loop moves on to the next
                // task.
                try 
                {
                    ScheduledTaskHelper.StopRunningTask(taskName);
                    ScheduledTaskHelper.DeleteTask(taskName);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to remove scheduled task {Task} for Job {JobId}.", taskName, jobId);
                }
            }

            // Fallback scan for any scheduled tasks referencing the JobID
            try
            {
                // A second pass over tasks whose name or action arguments contain the JobID. It
                // catches tasks whose schedule row was missing, since data-pull tasks are
                // registered with the JobID as their arguments. Every failure here is logged or
                // ignored.
                using var taskService = new TaskService();
                var tasksToKill = taskService.RootFolder.AllTasks
                    .Where(t => t.Name.Contains(jobId, StringComparison.OrdinalIgnoreCase) ||
                                t.Definition.Actions.OfType<ExecAction>().Any(a => a.Arguments != null && a.Arguments.Contains(jobId, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                foreach (var ct in tasksToKill)
                {
                    try { ct.Stop(); } catch { }
                    try { taskService.RootFolder.DeleteTask(ct.Name, false); } catch { }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Task Scheduler scan/cleanup failed for JobId {JobId}.", jobId);
            }

            // Atomic SQL planner cleanup
            await using (var cnPlanner = new SqlConnection(_plannerCs))
            {
                // Schedules, credentials and, for CDC, tracked objects are deleted and JobMaster
                // is soft-deleted in one transaction. Index stops listing the job only when all of
                // these succeed.
                await cnPlanner.OpenAsync();
                await using var tx = (SqlTransaction)await cnPlanner.BeginTransactionAsync();
                try
                {
                    await using (var cmdSched = new SqlCommand("DELETE FROM [ScheduleDetailMaster] WHERE [JobID] = @JobID", cnPlanner, tx))
                    {
                        cmdSched.Parameters.AddWithValue("@JobID", jobId);
                        await cmdSched.ExecuteNonQueryAsync();
                    }

                    await using (var cmdCred = new SqlCommand("DELETE FROM [AuditMe_Cred] WHERE [JobID] = @JobID", cnPlanner, tx))
                    {
                        cmdCred.Parameters.AddWithValue("@JobID", jobId);
                        await cmdCred.ExecuteNonQueryAsync();
                    }

                    if (jobType == "22")
                    {
                        await using (var cmdTracked = new SqlCommand("DELETE FROM [Aud_CDC_Tracked_Object] WHERE [JobID] = @JobID", cnPlanner, tx))
                        {
                            cmdTracked.Parameters.AddWithValue("@JobID", jobId);
                            await cmdTracked.ExecuteNonQueryAsync();
                        }
                    }

                    // A soft delete keeps the JobMaster row; only the optional purge below removes
                    // it.
                    await using (var cmdJob1 = new SqlCommand("UPDATE [JobMaster] SET [IsDeleted] = 1 WHERE [JobID] = @JobID", cnPlanner, tx))
                    {
                        cmdJob1.Parameters.AddWithValue("@JobID", jobId);
                        await cmdJob1.ExecuteNonQueryAsync();
                    }

                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            }

            // Schedule background purge of historical audit data
            if (deleteHistoricalData)
            {
                // Fire-and-forget: the response returns at once, and the lambda uses only captured
                // strings and fields, not the request. Its errors reach only the log.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogInformation("Starting background purge of historical audit data for {JobName} ({JobId}).", jobName, jobId);
                        await using var bgCn = new SqlConnection(_plannerCs);
                        await bgCn.OpenAsync();

                        if (jobType == "21")
                        {
                            // Deletes in batches of 10000 until a batch removes nothing, which
                            // keeps each statement small. CommandTimeout 0 lets the loop run
                            // without a client timeout.
                            await using var cmd = new SqlCommand(@"
                                SET NOCOUNT ON;
                                DECLARE @r INT = 1;
                                WHILE @r > 0
                                BEGIN
                                    DELETE TOP (10000) FROM [Aud_Srvr_AuditSpecification_Data] WHERE [JobID] = @JobID;
                                    SET @r = @@ROWCOUNT;
                                END", bgCn) { CommandTimeout = 0 };
                            cmd.Parameters.AddWithValue("@JobID", jobId);
                            await cmd.ExecuteNonQueryAsync();
                        }
                        else if (jobType == "22")
                        {
                            await using var cmd = new SqlCommand(@"
                                SET NOCOUNT ON;
                                DECLARE @r INT = 1;
                                WHILE @r > 0
                                BEGIN
                                    DELETE TOP (10000) FROM [Aud_CDC_DML_Data] WHERE [JobID] = @JobID;
                                    SET @r = @@ROWCOUNT;
                                END", bgCn) { CommandTimeout = 0 };
                            cmd.Parameters.AddWithValue("@JobID", jobId);
                            await cmd.ExecuteNonQueryAsync();

                            // Actor events for the job are removed in a single statement.
                            await using var cmdActor = new SqlCommand("DELETE FROM [Aud_CDC_Actor_Events] WHERE [JobID] = @JobID", bgCn) { CommandTimeout = 0 };
                            cmdActor.Parameters.AddWithValue("@JobID", jobId);
                            await cmdActor.ExecuteNonQueryAsync();
                        }

                        // Also purge logs and JobMaster entry if exists
                        try
                        {
                            // The log and JobMaster deletes are best-effort; their failures are
                            // ignored.
                            await using var cmdLog = new SqlCommand("DELETE FROM [JobLog] WHERE [JobID] = @JobID", bgCn) { CommandTimeout = 300 };
                            cmdLog.Parameters.AddWithValue("@JobID", jobId);
                            await cmdLog.ExecuteNonQueryAsync();
                        }
                        catch { }

                        try
                        {
                            // Reached only on the purge path, so without a purge the soft-deleted
                            // JobMaster row stays.
                            await using var cmdMaster = new SqlCommand("DELETE FROM [JobMaster] WHERE [JobID] = @JobID", bgCn) { CommandTimeout = 300 };
                            cmdMaster.Parameters.AddWithValue("@JobID", jobId);
                            await cmdMaster.ExecuteNonQueryAsync();
                        }
                        catch { }

                        _logger.LogInformation("Background purge of historical audit data completed for {JobName} ({JobId}).", jobName, jobId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Background purge of historical audit data failed for {JobName} ({JobId}).", jobName, jobId);
                    }
                });
            }

            // The message states whether historical data was kept or is being purged.
            var successMsg = deleteHistoricalData
                ? $"Audit job '{jobName}' and scheduled task were deleted. Historical audit data is being purged in the background."
                : $"Audit job '{jobName}' and scheduled task were deleted successfully. Historical audit data was retained.";

            return Json(new { success = true, message = successMsg });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting audit job {JobId}.", jobId);
            return Json(new { success = false, message = "Error deleting audit job: " + ex.Message });
        }
    }
}
