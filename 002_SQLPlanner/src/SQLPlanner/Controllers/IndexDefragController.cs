/*
 * Lets a user connect to a SQL Server with SQL credentials, view index fragmentation statistics
 * and run defragmentation. Connect proves the credentials by listing databases. Only on success
 * does it save the connection state as JSON in session. Index, Data, Defrag and DefragSingle read
 * that state back through GetConnectState, and Disconnect deletes it. So Connect must come first,
 * or the data and defrag endpoints answer 400. Defrag and DefragSingle also require the Admin
 * role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;
using System.Text.Json;

namespace SQLPlanner.Controllers;

[Authorize]
public class IndexDefragController : Controller
{
    /// <summary>
    /// The single session key holding the serialized connection state. It is shared by Connect,
    /// Disconnect and GetConnectState.
    /// </summary>
    private const string ConnectSessionKey = "IndexDefrag_Connect";
    private readonly IIndexDefragService _service;
    private readonly ILogger<IndexDefragController> _logger;

    public IndexDefragController(IIndexDefragService service, ILogger<IndexDefragController> logger)
    {
        _service = service;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var model = new IndexDefragIndexViewModel();
        // With cached state, the database list is fetched again. If that fails, the page shows as
        // disconnected, but the session entry stays in place.
        var conn = GetConnectState();
        if (conn != null)
        {
            model.IsConnected = true;
            model.Server = conn.Server;
            model.UserId = conn.UserId;
            try
            {
                model.Databases = await _service.GetDatabasesAsync(conn);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to reload databases for cached session {Server}", conn.Server);
                model.IsConnected = false;
            }
        }
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Disconnect()
    {
        // Removing the key is enough to disconnect, because every other action treats a missing
        // key as not connected.
        HttpContext.Session.Remove(ConnectSessionKey);
        return Json(new { success = true });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Connect(string server, string userId, string password)
    {
        // Server and user are trimmed, while the password is passed as given and a null password
        // becomes an empty string.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(userId))
            return StatusCode(400, new { message = "Server and SQL user name are required." });

        var conn = new IndexDefragConnectState
        {
            Server = server.Trim(),
            UserId = userId.Trim(),
            Password = password ?? ""
        };
        try
        {
            // Databases are fetched before anything is stored, so only state that has connected
            // once is cached. A failure leaves any earlier session value untouched.
            var databases = await _service.GetDatabasesAsync(conn);
            HttpContext.Session.SetString(ConnectSessionKey, JsonSerializer.Serialize(conn));
            return Json(new { success = true, databases }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IndexDefrag connect failed for server {Server}.", server);
            return Json(new { success = false, message = "Connection failed: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Data([FromBody] IndexDefragFilter filter)
    {
        var conn = GetConnectState();
        if (conn == null)
            return StatusCode(400, new { message = "Not connected. Please connect to a server first." });

        try
        {
            // A missing body is replaced with a default filter.
            var rows = await _service.GetIndexStatsAsync(conn, filter ?? new IndexDefragFilter());
            return Json(new { rows }, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "IndexDefrag scan failed for server {Server}.", conn.Server);
            return StatusCode(500, new { message = "Failed to load fragmentation report: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Defrag([FromBody] IndexDefragCommandOptions options)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { message = "Only administrators may run index defragmentation." });

        var conn = GetConnectState();
        if (conn == null)
            return StatusCode(400, new { message = "Not connected. Please connect to a server first." });

        try
        {
            string result = await _service.DefragAsync(conn, options ?? new IndexDefragCommandOptions());
            // The service reports failure as text starting with ERROR instead of throwing, so
            // success is taken from that prefix without regard to case. For example, "error:
            // timeout" gives success false.
            bool ok = !result.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase);
            return Json(new { success = ok, message = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "IndexDefrag execution failed for server {Server}.", conn.Server);
            return Json(new { success = false, message = "Defrag failed: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DefragSingle([FromBody] IndexDefragSingleTargetOptions options, CancellationToken cancellationToken)
    {
        if (!User.IsInRole("Admin"))
            return StatusCode(403, new { message = "Only administrators may run index defragmentation." });

        var conn = GetConnectState();
        if (conn == null)
            return StatusCode(400, new { message = "Not connected. Please connect to a server first." });

        try
        {
            // cancellationToken is the request-abort token. Cancellation is caught first as
            // OperationCanceledException and reported without logging. That catch must stay above
            // the general one, or a cancel would be logged and shown as a failure.
            var result = await _service.DefragSingleAsync(conn, options ?? new IndexDefragSingleTargetOptions(), cancellationToken);
            return Json(result);
        }
        catch (OperationCanceledException)
        {
            // If options were null, the names fall back to empty strings so the result shape stays
            // the same.
            return Json(new IndexDefragSingleResult
            {
                Success = false,
                Message = "Operation cancelled by user.",
                FullName = options?.FullName ?? "",
                IndexName = options?.IndexName ?? ""
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "IndexDefrag single execution failed for server {Server}.", conn.Server);
            return Json(new IndexDefragSingleResult
            {
                Success = false,
                Message = "Defrag failed: " + ex.Message,
                FullName = options?.FullName ?? "",
                IndexName = options?.IndexName ?? ""
            });
        }
    }

    /// <summary>
    /// Returns null when the key is missing or empty. Deserialization uses default options, which
    /// matches the default-option Serialize in Connect, so it does not depend on JsonOpts.
    /// </summary>
    private IndexDefragConnectState? GetConnectState()
    {
        var json = HttpContext.Session.GetString(ConnectSessionKey);
        return string.IsNullOrEmpty(json)
            ? null
            : JsonSerializer.Deserialize<IndexDefragConnectState>(json);
    }

    /// <summary>
    /// The camel-case naming applies only to response bodies, not to the session copy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
