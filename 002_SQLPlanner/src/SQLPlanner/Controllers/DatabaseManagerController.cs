/*
 * Serves the DB Manager page and its JSON endpoints, all scoped to the signed-in user through
 * AppUserId. Each action opens its own connection to the planner repository and filters
 * RegisteredServers and DbManager_Dashboards rows by that owner value. LoadServer turns an owned
 * server row into a ConnectionInfo with its password decrypted. WithProvider builds a provider
 * from it and turns any exception into a JSON error. SaveDashboard inserts the dashboard and, when
 * recipients are given, a schedule row and a recurring task named from the new id. DeleteDashboard
 * removes both rows and the task, deriving the same name.
 */
using System.Data;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using DatabaseManager.Core;
using DatabaseManager.Providers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// DB Manager (Query Studio): the signed-in user's registered servers (RegisteredServers), browsed
/// and queried through the DatabaseManager providers, and the queries saved as dashboards
/// (DbManager_Dashboards) whose reports 001 mails on schedule (DbManager_ScheduledReports, a
/// scheduled task with the argument DBManager_ReportGenerate|id, DbManager_ReportLog).
/// </summary>
[Authorize]
public class DatabaseManagerController : Controller
{
    /// <summary>
    /// Repository connection string; each action opens a fresh connection with it and disposes it
    /// when the action ends.
    /// </summary>
    private readonly string _plannerCs;
    /// <summary>
    /// SaveServer encrypts passwords with this key and LoadServer decrypts them with it, so it must
    /// stay the same for stored servers to remain usable.
    /// </summary>
    private readonly string _cryptoKey;
    /// <summary>
    /// Optional; when it is absent SaveDashboard hands an empty path to the task helper.
    /// </summary>
    private readonly string? _reportGeneratorPath;

    /// <summary>
    /// A missing connection string or key throws here, so every action of this controller fails
    /// before any query runs.
    /// </summary>
    public DatabaseManagerController(IConfiguration configuration)
    {
        _plannerCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
            ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        // The key 001 decrypts the server passwords with.
        _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
        _reportGeneratorPath = configuration["DbManager:ReportGeneratorPath"];
    }

    /// <summary>The licence usage counts DB Manager users by AppUserId stored as '&lt;userid&gt;', quotes included.</summary>
    private string AppUserId => "'" + User.FindFirst("UserId")?.Value + "'";

    /// <summary>
    /// Dashboard 42 gives "SQLMaint_DBManagerReport_42"; SaveDashboard and DeleteDashboard both go
    /// through this, so the names they register and delete agree.
    /// </summary>
    private static string TaskNameFor(long dashboardId) => "SQLMaint_DBManagerReport_" + dashboardId;

    [HttpGet]
    public IActionResult Index()
    {
        // Both queries share one connection, and each reader is disposed at the end of its using
        // block before the next command runs, because a SqlConnection without multiple active
        // result sets allows only one open reader.
        var model = new DatabaseManagerViewModel();
        using var cn = new SqlConnection(_plannerCs);
        cn.Open();
        using (var cmd = new SqlCommand("SELECT ServerId, ServerName, Technology, Host, Port, DefaultDatabase, Username, UseEncryption FROM RegisteredServers WHERE AppUserId = @u ORDER BY ServerName", cn))
        {
            cmd.Parameters.AddWithValue("@u", AppUserId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                model.Servers.Add(new RegisteredServerRow
                {
                    ServerId = Convert.ToInt32(r["ServerId"]),
                    ServerName = r["ServerName"] as string ?? "",
                    Technology = r["Technology"] as string ?? "",
                    Host = r["Host"] as string ?? "",
                    Port = r["Port"] == DBNull.Value ? null : Convert.ToInt32(r["Port"]),
                    DefaultDatabase = r["DefaultDatabase"] as string,
                    Username = r["Username"] as string ?? "",
                    UseEncryption = r["UseEncryption"] != DBNull.Value && Convert.ToBoolean(r["UseEncryption"]),
                });
        }
        // The LEFT JOIN keeps dashboards that have no schedule, with Recipients null; a dashboard
        // with several schedule rows would be listed once per row.
        using (var cmd = new SqlCommand(@"SELECT d.DashboardId, d.Name, d.ServerId, d.DbName, d.QueryText, d.LayoutJson, d.CreatedOn, s.Recipients
  FROM DbManager_Dashboards d LEFT JOIN DbManager_ScheduledReports s ON s.DashboardId = d.DashboardId
 WHERE d.AppUserId = @u ORDER BY d.Name", cn))
        {
            cmd.Parameters.AddWithValue("@u", AppUserId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                model.Dashboards.Add(new DbManagerDashboardRow
                {
                    DashboardId = Convert.ToInt64(r["DashboardId"]),
                    Name = r["Name"] as string ?? "",
                    ServerId = r["ServerId"] == DBNull.Value ? 0 : Convert.ToInt32(r["ServerId"]),
                    DbName = r["DbName"] as string,
                    QueryText = r["QueryText"] as string,
                    LayoutJson = r["LayoutJson"] as string,
                    CreatedOn = r["CreatedOn"] == DBNull.Value ? null : Convert.ToDateTime(r["CreatedOn"]),
                    Recipients = r["Recipients"] as string,
                });
        }
        return View(model);
    }

    // ---------------------------------------------------------------- registered servers

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult SaveServer(RegisteredServerForm form)
    {
        // Every save inserts a new row; nothing here updates an existing server. The response
        // carries the new id from SCOPE_IDENTITY, converted from its decimal result.
        if (string.IsNullOrWhiteSpace(form.ServerName) || string.IsNullOrWhiteSpace(form.Technology) || string.IsNullOrWhiteSpace(form.Host))
            return Json(new { success = false, error = "Name, technology and host are required." });
        using var cn = new SqlConnection(_plannerCs);
        using var cmd = new SqlCommand(@"INSERT INTO RegisteredServers (AppUserId, ServerName, Technology, Host, Port, DefaultDatabase, Username, EncryptedPassword, UseEncryption)
VALUES (@u, @n, @t, @h, @p, @d, @user, @pwd, @e); SELECT SCOPE_IDENTITY()", cn);
        cmd.Parameters.AddWithValue("@u", AppUserId);
        cmd.Parameters.AddWithValue("@n", form.ServerName.Trim());
        cmd.Parameters.AddWithValue("@t", form.Technology);
        cmd.Parameters.AddWithValue("@h", form.Host.Trim());
        cmd.Parameters.AddWithValue("@p", (object?)form.Port ?? DBNull.Value);
        // A blank default database is stored as NULL, not as an empty string.
        cmd.Parameters.AddWithValue("@d", string.IsNullOrWhiteSpace(form.DefaultDatabase) ? DBNull.Value : form.DefaultDatabase.Trim());
        cmd.Parameters.AddWithValue("@user", form.Username ?? "");
        // A missing password is encrypted as an empty string, so EncryptedPassword is always
        // written.
        cmd.Parameters.AddWithValue("@pwd", CryptoEngine.Encrypt(form.Password ?? "", _cryptoKey));
        cmd.Parameters.AddWithValue("@e", form.UseEncryption);
        cn.Open();
        return Json(new { success = true, serverId = Convert.ToInt32(cmd.ExecuteScalar()) });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult TestServer(int serverId)
    {
        // LoadServer returns null for another user's server as well as for a missing one, so both
        // cases give 404.
        var info = LoadServer(serverId);
        if (info == null) return NotFound();
        bool ok = ProviderFactory.GetProvider(info).TestConnection();
        return Json(new { success = ok, error = ok ? null : "Connection failed: check host, port, user name and password." });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult DeleteServer(int serverId)
    {
        using var cn = new SqlConnection(_plannerCs);
        using var cmd = new SqlCommand("DELETE FROM RegisteredServers WHERE ServerId = @id AND AppUserId = @u", cn);
        cmd.Parameters.AddWithValue("@id", serverId);
        cmd.Parameters.AddWithValue("@u", AppUserId);
        cn.Open();
        // The owner is part of the WHERE clause, so zero affected rows covers both an unknown id
        // and someone else's server.
        return cmd.ExecuteNonQuery() == 0 ? NotFound() : Json(new { success = true });
    }

    // ---------------------------------------------------------------- browse

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Databases(int serverId) =>
        WithProvider(serverId, p => Json(new { success = true, items = p.GetDatabases().Select(o => o.Name) }));

    /// <summary>kind is Table, View or Procedure.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Objects(int serverId, string db, string kind) =>
        WithProvider(serverId, p => Json(new
        {
            success = true,
            items = (kind == "View" ? p.GetViews(db) : kind == "Procedure" ? p.GetProcedures(db) : p.GetTables(db)).Select(o => o.Name)
        }));

    /// <summary>
    /// Columns are returned as name and type pairs only.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Columns(int serverId, string db, string table) =>
        WithProvider(serverId, p => Json(new { success = true, items = p.GetColumns(db, table).Select(c => new { name = c.ColumnName, type = c.DataType }) }));

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Script(int serverId, string db, string name, string type) =>
        WithProvider(serverId, p => Json(new { success = true, script = p.GetObjectScript(db, name, type) }));

    // ---------------------------------------------------------------- query

    /// <summary>Runs the query with the provider's row limit and returns the first result set's rows.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Query(int serverId, string db, string sql) =>
        WithProvider(serverId, p =>
        {
            // A provider-reported error becomes success false; a null Data becomes an empty table,
            // so columns and rows come back as empty arrays.
            var res = p.ExecuteQuery(db, sql);
            if (res.ErrorMessage != null) return Json(new { success = false, error = res.ErrorMessage });
            var data = res.Data ?? new DataTable();
            // NULL cells become JSON null, and other values are formatted with the invariant
            // culture, so 1.5 is sent as "1.5" whatever the server's locale.
            return Json(new
            {
                success = true,
                columns = data.Columns.Cast<DataColumn>().Select(c => c.ColumnName),
                rows = data.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(v => v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture))),
            });
        });

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Explain(int serverId, string db, string sql) =>
        WithProvider(serverId, p =>
        {
            // Only providers that also implement IExplainProvider can return a plan; for the rest
            // the answer is a plain failure, not an exception.
            if (p is not IExplainProvider explain)
                return Json(new { success = false, error = "This server's provider offers no plan." });
            var plan = explain.ExplainPlan(db, sql);
            return Json(new { success = plan.ErrorMessage == null, plan = plan.PlanText, error = plan.ErrorMessage });
        });

    // ---------------------------------------------------------------- dashboards

    /// <summary>
    /// Saves the query as a dashboard. With recipients it also saves the report's schedule row and
    /// registers the task that runs 001 with DBManager_ReportGenerate|id every IntervalMinutes.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult SaveDashboard(DbManagerDashboardForm form)
    {
        // The dashboard's server must belong to the user; otherwise nothing is saved and the
        // answer is 404.
        if (LoadServer(form.ServerId) == null) return NotFound();
        if (string.IsNullOrWhiteSpace(form.Name) || string.IsNullOrWhiteSpace(form.QueryText))
            return Json(new { success = false, error = "Name and query are required." });

        // 001 reads rawOn, rawCap and reportTitle from this text.
        var layout = JsonSerializer.Serialize(new { rawOn = form.RawOn, rawCap = form.RawCap, reportTitle = form.ReportTitle ?? "" },
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // The id from the dashboard insert keys the schedule row, the task name and the task
        // argument.
        long id;
        using (var cn = new SqlConnection(_plannerCs))
        {
            cn.Open();
            // CreatedOn is set by the database server in UTC, not from the web server's clock.
            using (var cmd = new SqlCommand(@"INSERT INTO DbManager_Dashboards (AppUserId, Name, ServerId, DbName, QueryText, LayoutJson, CreatedOn)
VALUES (@u, @n, @s, @d, @q, @l, GETUTCDATE()); SELECT SCOPE_IDENTITY()", cn))
            {
                cmd.Parameters.AddWithValue("@u", AppUserId);
                cmd.Parameters.AddWithValue("@n", form.Name.Trim());
                cmd.Parameters.AddWithValue("@s", form.ServerId);
                cmd.Parameters.AddWithValue("@d", (object?)form.DbName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@q", form.QueryText);
                cmd.Parameters.AddWithValue("@l", layout);
                id = Convert.ToInt64(cmd.ExecuteScalar());
            }
            // Without recipients the action returns here, so no schedule row is written and no
            // task is registered.
            if (string.IsNullOrWhiteSpace(form.Recipients))
                return Json(new { success = true, dashboardId = id });
            using (var cmd = new SqlCommand("INSERT INTO DbManager_ScheduledReports (DashboardId, Recipients, EmailSubject, IncludeData, MinRows) VALUES (@id, @r, @s, @i, @m)", cn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@r", form.Recipients.Trim());
                // A missing email subject is stored as NULL.
                cmd.Parameters.AddWithValue("@s", (object?)form.EmailSubject ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@i", form.IncludeData);
                cmd.Parameters.AddWithValue("@m", form.MinRows);
                cmd.ExecuteNonQuery();
            }
        }
        var warnings = new List<string>();
        // The task is registered after the repository connection has closed. The helper adds any
        // problems to warnings, which are returned to the client alongside success true.
        ScheduledTaskHelper.RegisterRecurringTask(TaskNameFor(id), "SQL Planner DB Manager report: " + form.Name.Trim(),
            _reportGeneratorPath ?? "", "DBManager_ReportGenerate|" + id, form.IntervalMinutes, warnings);
        return Json(new { success = true, dashboardId = id, taskName = TaskNameFor(id), warnings });
    }

    /// <summary>The dashboard's report runs, newest first.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult ReportLog(long dashboardId)
    {
        // Ownership is checked first, so another user's dashboard id gives 404 instead of its log.
        if (!OwnsDashboard(dashboardId)) return NotFound();
        var rows = new List<object>();
        using var cn = new SqlConnection(_plannerCs);
        using var cmd = new SqlCommand("SELECT Status, Recipients, Detail, CreatedOn FROM DbManager_ReportLog WHERE DashboardId = @id ORDER BY CreatedOn DESC", cn);
        cmd.Parameters.AddWithValue("@id", dashboardId);
        cn.Open();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new { status = r["Status"] as string, recipients = r["Recipients"] as string, detail = r["Detail"] as string, createdOn = r["CreatedOn"] == DBNull.Value ? null : Convert.ToDateTime(r["CreatedOn"]).ToString("yyyy-MM-dd HH:mm:ss") });
        return Json(new { success = true, rows });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult DeleteDashboard(long dashboardId)
    {
        // An unowned or unknown dashboard returns 404 before anything is deleted.
        if (!OwnsDashboard(dashboardId)) return NotFound();
        // One batch removes the schedule row and then the dashboard row for the same id.
        using (var cn = new SqlConnection(_plannerCs))
        using (var cmd = new SqlCommand("DELETE FROM DbManager_ScheduledReports WHERE DashboardId = @id; DELETE FROM DbManager_Dashboards WHERE DashboardId = @id", cn))
        {
            cmd.Parameters.AddWithValue("@id", dashboardId);
            cn.Open();
            cmd.ExecuteNonQuery();
        }
        // Deletes the task by the name SaveDashboard would have registered; this runs even when
        // the dashboard was saved without recipients and so never got a task.
        ScheduledTaskHelper.DeleteTask(TaskNameFor(dashboardId));
        return Json(new { success = true });
    }

    // ---------------------------------------------------------------- helpers

    private bool OwnsDashboard(long dashboardId)
    {
        // True when at least one dashboard row matches both the id and the current user.
        using var cn = new SqlConnection(_plannerCs);
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM DbManager_Dashboards WHERE DashboardId = @id AND AppUserId = @u", cn);
        cmd.Parameters.AddWithValue("@id", dashboardId);
        cmd.Parameters.AddWithValue("@u", AppUserId);
        cn.Open();
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>The user's server with its password decrypted, as 001 loads it; null when it is not theirs.</summary>
    private ConnectionInfo? LoadServer(int serverId)
    {
        // The owner filter makes this the ownership check for every action that uses a server; a
        // NULL EncryptedPassword is decrypted as an empty string.
        using var cn = new SqlConnection(_plannerCs);
        using var cmd = new SqlCommand("SELECT Technology, ServerName, Host, Port, Username, EncryptedPassword, DefaultDatabase, UseEncryption FROM RegisteredServers WHERE ServerId = @id AND AppUserId = @u", cn);
        cmd.Parameters.AddWithValue("@id", serverId);
        cmd.Parameters.AddWithValue("@u", AppUserId);
        cn.Open();
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new ConnectionInfo
        {
            ServerId = serverId,
            Technology = r["Technology"].ToString(),
            ServerName = r["ServerName"].ToString(),
            Host = r["Host"].ToString(),
            Port = r["Port"] == DBNull.Value ? null : Convert.ToInt32(r["Port"]),
            Username = r["Username"].ToString(),
            Password = CryptoEngine.Decrypt(r["EncryptedPassword"] == DBNull.Value ? "" : r["EncryptedPassword"].ToString(), _cryptoKey),
            DefaultDatabase = r["DefaultDatabase"] == DBNull.Value ? null : r["DefaultDatabase"].ToString(),
            UseEncryption = r["UseEncryption"] != DBNull.Value && Convert.ToBoolean(r["UseEncryption"]),
        };
    }

    /// <summary>Runs one provider call on the user's server; a catalog failure comes back as an error message.</summary>
    private IActionResult WithProvider(int serverId, Func<IDatabaseProvider, IActionResult> call)
    {
        // An unknown or foreign server gives 404 before any provider is built. Exceptions from the
        // factory or the call become success false with the exception message, returned with HTTP
        // status 200.
        var info = LoadServer(serverId);
        if (info == null) return NotFound();
        try { return call(ProviderFactory.GetProvider(info)); }
        catch (Exception ex) { return Json(new { success = false, error = ex.Message }); }
    }
}
