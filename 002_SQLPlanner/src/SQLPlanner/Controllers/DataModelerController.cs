/*
 * Serves the Data Modeler page and relays each of its JSON calls to IDataModelerService. Nearly
 * every endpoint hands its object IDs to Checked, which calls AuthorizeAsync with the caller's
 * user ID and runs the service call only when that returns null. Otherwise the refusal comes back
 * as an OperationResult with Success false. Endpoints that link several objects pass
 * requireSameProject true, so the objects must also belong to one model. Listing, creating,
 * importing and exporting whole models, and listing a server's databases, go to the service
 * without that check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Modeling;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

/// <summary>
/// The Data Modeler page and the JSON endpoints its script calls. Every call that names a model
/// object is checked first with AuthorizeAsync: the object must exist and belong to a model of the
/// signed-in user (or a shared one).
/// </summary>
[Authorize]
public class DataModelerController : Controller
{
    /// <summary>
    /// Every endpoint's work, including the access decision, is delegated to this service.
    /// </summary>
    private readonly IDataModelerService _svc;

    public DataModelerController(IDataModelerService svc)
    {
        _svc = svc;
    }

    /// <summary>
    /// The UserId claim wins; otherwise the session value is used with surrounding single quotes
    /// trimmed, so '42' becomes 42, and an empty string results when neither exists.
    /// </summary>
    private string GetUserId()
    {
        string? userId = User?.FindFirst("UserId")?.Value;
        if (!string.IsNullOrEmpty(userId)) return userId;
        return HttpContext.Session.GetString("_APP_User_ID")?.Trim('\'') ?? "";
    }

    /// <summary>Runs the call only when AuthorizeAsync accepts every reference; otherwise returns its reason.</summary>
    private async Task<IActionResult> Checked<T>(Func<Task<T>> call, bool requireSameProject, params (string Key, int Value)[] refs)
    {
        // A null result means every reference was accepted; otherwise it is the message shown to
        // the user.
        var denied = await _svc.AuthorizeAsync(refs, GetUserId(), requireSameProject);
        // A refusal still returns HTTP 200, with Success false in the body.
        if (denied != null) return Json(new OperationResult { Success = false, Message = denied });
        // The delegate is invoked only after the check, so a refused request never reaches the
        // service call.
        return Json(await call());
    }

    /// <summary>Opens the given model, or the user's most recently changed one.</summary>
    [HttpGet]
    public async Task<IActionResult> Index(int? projectId)
    {
        // The service's list order decides which model opens when no projectId is given.
        var projects = await _svc.ListProjectsAsync(GetUserId());
        // An ID that is not in the caller's list leaves current null, so the page gets ProjectId 0
        // and an empty name rather than another user's model.
        var current = projectId.HasValue ? projects.FirstOrDefault(p => p.ProjectID == projectId.Value) : projects.FirstOrDefault();
        ViewBag.ProjectId = current?.ProjectID ?? 0;
        ViewBag.ProjectName = current?.ProjectName ?? "";
        return View();
    }

    // ---------------------------------------------------------------- projects / diagram

    [HttpGet]
    public async Task<IActionResult> ListProjects() => Json(await _svc.ListProjectsAsync(GetUserId()));

    /// <summary>
    /// No object exists yet to check; the new model is created for the caller's user ID.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateProject(string projectName, string? dbType) =>
        Json(await _svc.CreateProjectAsync(projectName, GetUserId(), dbType));

    /// <summary>
    /// Access is checked against the project ID before the rename or database type change.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateProject(int projectId, string projectName, string? dbType) =>
        Checked(() => _svc.UpdateProjectAsync(projectId, projectName, dbType), false, ("project", projectId));

    /// <summary>
    /// The caller's user ID is passed to the service along with the checked project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> DeleteProject(int projectId) =>
        Checked(() => _svc.DeleteProjectAsync(projectId, GetUserId()), false, ("project", projectId));

    [HttpGet]
    public Task<IActionResult> GetDiagram(int projectId) =>
        Checked(() => _svc.GetDiagramAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// A missing or unreadable body becomes an empty position list rather than null.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SaveLayout(int projectId, [FromBody] List<TablePositionDto> positions) =>
        Checked(() => _svc.SaveLayoutAsync(projectId, positions ?? new List<TablePositionDto>()), false, ("project", projectId));

    // ---------------------------------------------------------------- tables / columns

    [HttpPost]
    public Task<IActionResult> AddTable(int projectId, string? schemaName, string tableName, int x, int y) =>
        Checked(() => _svc.AddTableAsync(projectId, schemaName, tableName, x, y), false, ("project", projectId));

    /// <summary>
    /// Table-level calls are checked by table ID alone, without the project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateTable(int tableId, string? schemaName, string tableName) =>
        Checked(() => _svc.UpdateTableAsync(tableId, schemaName, tableName), false, ("table", tableId));

    [HttpPost]
    public Task<IActionResult> DeleteTable(int tableId) =>
        Checked(() => _svc.DeleteTableAsync(tableId), false, ("table", tableId));

    [HttpGet]
    public Task<IActionResult> GetTable(int tableId) =>
        Checked(() => _svc.GetTableAsync(tableId), false, ("table", tableId));

    [HttpPost]
    public Task<IActionResult> AddColumn(int tableId, string columnName, string dataType, bool isPk, bool isNullable) =>
        Checked(() => _svc.AddColumnAsync(tableId, columnName, dataType, isPk, isNullable), false, ("table", tableId));

    /// <summary>
    /// Column-level calls are checked by column ID alone.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateColumn(int columnId, string columnName, string dataType, bool isPk, bool isNullable) =>
        Checked(() => _svc.UpdateColumnAsync(columnId, columnName, dataType, isPk, isNullable), false, ("column", columnId));

    [HttpPost]
    public Task<IActionResult> DeleteColumn(int columnId) =>
        Checked(() => _svc.DeleteColumnAsync(columnId), false, ("column", columnId));

    /// <summary>
    /// Sets the key, foreign-key and null flags together in one call.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SetColumnFlags(int columnId, bool isPk, bool isFk, bool isNullable) =>
        Checked(() => _svc.SetColumnFlagsAsync(columnId, isPk, isFk, isNullable), false, ("column", columnId));

    [HttpPost]
    public Task<IActionResult> SetColumnDefault(int columnId, string defaultValue) =>
        Checked(() => _svc.SetColumnDefaultAsync(columnId, defaultValue), false, ("column", columnId));

    // ---------------------------------------------------------------- relationships / table designer

    [HttpPost]
    public Task<IActionResult> AddRelationship(int projectId, int primaryTableId, int foreignTableId, bool isIdentifying) =>
        Checked(() => _svc.AddRelationshipAsync(projectId, primaryTableId, foreignTableId, isIdentifying), true,
            ("project", projectId), ("table", primaryTableId), ("table", foreignTableId));

    /// <summary>
    /// Relationship calls are checked by the relationship's own ID.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> DeleteRelationship(int relId) =>
        Checked(() => _svc.DeleteRelationshipAsync(relId), false, ("relationship", relId));

    [HttpGet]
    public Task<IActionResult> GetRelationship(int relId) =>
        Checked(() => _svc.GetRelationshipAsync(relId), false, ("relationship", relId));

    [HttpPost]
    public Task<IActionResult> SaveRelationship([FromBody] SaveRelationshipRequest req)
    {
        // The project and both tables are always checked; the relationship ID is added only when
        // it is above zero, so 0 saves a new relationship with just those three checks.
        var refs = new List<(string Key, int Value)> { ("project", req.ProjectId), ("table", req.PrimaryTableId), ("table", req.ForeignTableId) };
        if (req.RelId > 0) refs.Add(("relationship", req.RelId));
        // Passing true requires the two tables and any existing relationship to sit in the named
        // project.
        return Checked(() => _svc.SaveRelationshipAsync(req), true, refs.ToArray());
    }

    [HttpGet]
    public Task<IActionResult> GetTableDesign(int tableId) =>
        Checked(() => _svc.GetTableDesignAsync(tableId), false, ("table", tableId));

    /// <summary>
    /// Only the request's TableId is checked; everything else in the design travels in the body.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SaveTableDesign([FromBody] SaveTableDesignRequest req) =>
        Checked(() => _svc.SaveTableDesignAsync(req), false, ("table", req.TableId));

    // ---------------------------------------------------------------- databases / reverse engineering

    [HttpPost]
    public async Task<IActionResult> ListDatabases(string dbType, string host, string port, string serviceName, string authMode,
        string userId, string password, string? sslMode) =>
        Json(await _svc.ListDatabasesAsync(dbType, host, port, serviceName, authMode, userId, password, sslMode));

    /// <summary>
    /// The connection details go straight to the service; only the target project is checked.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> ReverseEngineer(int projectId, string dbType, string host, string port, string? serviceName,
        string authMode, string database, string userId, string password, string? sslMode) =>
        Checked(() => _svc.ReverseEngineerAsync(projectId, dbType, host, port, serviceName, authMode, database, userId, password, sslMode),
            false, ("project", projectId));

    /// <summary>
    /// replaceExisting is passed through unchanged; the check covers only the project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> ImportDdl(int projectId, string ddl, bool replaceExisting) =>
        Checked(() => _svc.ImportDdlAsync(projectId, ddl, replaceExisting), false, ("project", projectId));

    // ---------------------------------------------------------------- DDL / validation / comments

    [HttpGet]
    public Task<IActionResult> ExportDdl(int projectId, string dialect, bool? dropIfExists, bool? includeSchema, bool? includeComments, bool? includeViews)
    {
        // Each omitted query flag keeps the DdlOptions default, so passing only dropIfExists=true
        // changes that one setting.
        var options = new DdlOptions();
        options.DropIfExists = dropIfExists ?? options.DropIfExists;
        options.IncludeSchema = includeSchema ?? options.IncludeSchema;
        options.IncludeComments = includeComments ?? options.IncludeComments;
        options.IncludeViews = includeViews ?? options.IncludeViews;
        return Checked(() => _svc.ExportDdlAsync(projectId, dialect, options), false, ("project", projectId));
    }

    /// <summary>
    /// Validation runs against the checked project only.
    /// </summary>
    [HttpGet]
    public Task<IActionResult> ValidateModel(int projectId) =>
        Checked(() => _svc.ValidateModelAsync(projectId), false, ("project", projectId));

    [HttpPost]
    public Task<IActionResult> AddComment(int projectId, string text, int x, int y) =>
        Checked(() => _svc.AddCommentAsync(projectId, text, x, y), false, ("project", projectId));

    /// <summary>
    /// Comment calls are checked by comment ID; moving and resizing happen in the same update.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateComment(int commentId, string text, int x, int y, int width, int height) =>
        Checked(() => _svc.UpdateCommentAsync(commentId, text, x, y, width, height), false, ("comment", commentId));

    [HttpPost]
    public Task<IActionResult> DeleteComment(int commentId) =>
        Checked(() => _svc.DeleteCommentAsync(commentId), false, ("comment", commentId));

    // ---------------------------------------------------------------- groups

    [HttpGet]
    public Task<IActionResult> GetGroups(int projectId) =>
        Checked(() => _svc.GetGroupsAsync(projectId), false, ("project", projectId));

    [HttpPost]
    public Task<IActionResult> AddGroup(int projectId, string label, string colorHex, int x, int y, int width, int height) =>
        Checked(() => _svc.AddGroupAsync(projectId, label, colorHex, x, y, width, height), false, ("project", projectId));

    /// <summary>
    /// Group calls use the "group box" reference key with the group's ID.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateGroupBounds(int groupId, int x, int y, int width, int height) =>
        Checked(() => _svc.UpdateGroupBoundsAsync(groupId, x, y, width, height), false, ("group box", groupId));

    [HttpPost]
    public Task<IActionResult> UpdateGroup(int groupId, string label, string colorHex) =>
        Checked(() => _svc.UpdateGroupAsync(groupId, label, colorHex), false, ("group box", groupId));

    [HttpPost]
    public Task<IActionResult> DeleteGroup(int groupId) =>
        Checked(() => _svc.DeleteGroupAsync(groupId), false, ("group box", groupId));

    // ---------------------------------------------------------------- subject areas

    [HttpGet]
    public Task<IActionResult> GetSubjectAreas(int projectId) =>
        Checked(() => _svc.GetSubjectAreasAsync(projectId), false, ("project", projectId));

    [HttpPost]
    public Task<IActionResult> AddSubjectArea(int projectId, string areaName) =>
        Checked(() => _svc.AddSubjectAreaAsync(projectId, areaName), false, ("project", projectId));

    /// <summary>
    /// Subject area calls are checked by area ID.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> RenameSubjectArea(int areaId, string areaName) =>
        Checked(() => _svc.RenameSubjectAreaAsync(areaId, areaName), false, ("subject area", areaId));

    [HttpPost]
    public Task<IActionResult> DeleteSubjectArea(int areaId) =>
        Checked(() => _svc.DeleteSubjectAreaAsync(areaId), false, ("subject area", areaId));

    [HttpGet]
    public Task<IActionResult> GetAreaTables(int areaId) =>
        Checked(() => _svc.GetAreaTablesAsync(areaId), false, ("subject area", areaId));

    [HttpPost]
    public Task<IActionResult> SetAreaTables(int areaId, int[] tableIds)
    {
        // A missing array becomes empty, so only the area itself is checked and an empty
        // membership list is saved.
        tableIds ??= Array.Empty<int>();
        // Adds one table reference per ID, so every listed table must pass the check.
        var refs = new List<(string Key, int Value)> { ("subject area", areaId) };
        refs.AddRange(tableIds.Select(t => ("table", t)));
        // Passing true requires every listed table to sit in the same project as the area.
        return Checked(() => _svc.SetAreaTablesAsync(areaId, tableIds), true, refs.ToArray());
    }

    // ---------------------------------------------------------------- domains

    [HttpGet]
    public Task<IActionResult> GetDomains(int projectId) =>
        Checked(() => _svc.GetDomainsAsync(projectId), false, ("project", projectId));

    [HttpPost]
    public Task<IActionResult> AddDomain(int projectId, string domainName, string dataType, string defaultValue, string description) =>
        Checked(() => _svc.AddDomainAsync(projectId, domainName, dataType, defaultValue, description), false, ("project", projectId));

    /// <summary>
    /// Domain calls are checked by domain ID.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateDomain(int domainId, string domainName, string dataType, string defaultValue, string description) =>
        Checked(() => _svc.UpdateDomainAsync(domainId, domainName, dataType, defaultValue, description), false, ("domain", domainId));

    [HttpPost]
    public Task<IActionResult> DeleteDomain(int domainId) =>
        Checked(() => _svc.DeleteDomainAsync(domainId), false, ("domain", domainId));

    /// <summary>
    /// The typed value is passed unchanged; only the column is checked.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SetColumnDomain(int columnId, string typedValue) =>
        Checked(() => _svc.SetColumnDomainAsync(columnId, typedValue), false, ("column", columnId));

    // ---------------------------------------------------------------- views / definitions

    [HttpGet]
    public Task<IActionResult> GetViews(int projectId) =>
        Checked(() => _svc.GetViewsAsync(projectId), false, ("project", projectId));

    [HttpPost]
    public Task<IActionResult> AddView(int projectId, string? schemaName, string viewName, string definition, int x, int y) =>
        Checked(() => _svc.AddViewAsync(projectId, schemaName, viewName, definition, x, y), false, ("project", projectId));

    /// <summary>
    /// View calls are checked by view ID; the definition text passes through unchanged.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateView(int viewId, string? schemaName, string viewName, string definition) =>
        Checked(() => _svc.UpdateViewAsync(viewId, schemaName, viewName, definition), false, ("view", viewId));

    [HttpPost]
    public Task<IActionResult> UpdateViewPosition(int viewId, int x, int y) =>
        Checked(() => _svc.UpdateViewPositionAsync(viewId, x, y), false, ("view", viewId));

    [HttpPost]
    public Task<IActionResult> DeleteView(int viewId) =>
        Checked(() => _svc.DeleteViewAsync(viewId), false, ("view", viewId));

    /// <summary>
    /// Definition text for tables and columns is checked against the owning table or column ID.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SetTableDefinition(int tableId, string definition) =>
        Checked(() => _svc.SetTableDefinitionAsync(tableId, definition), false, ("table", tableId));

    [HttpPost]
    public Task<IActionResult> SetColumnDefinition(int columnId, string definition) =>
        Checked(() => _svc.SetColumnDefinitionAsync(columnId, definition), false, ("column", columnId));

    [HttpGet]
    public Task<IActionResult> GetTableDefinition(int tableId) =>
        Checked(() => _svc.GetTableDefinitionAsync(tableId), false, ("table", tableId));

    // ---------------------------------------------------------------- dictionary / discovery / compare

    [HttpGet]
    public Task<IActionResult> GenerateDataDictionary(int projectId) =>
        Checked(() => _svc.GenerateDataDictionaryAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// Discovery reads only the checked project.
    /// </summary>
    [HttpGet]
    public Task<IActionResult> DiscoverForeignKeys(int projectId) =>
        Checked(() => _svc.DiscoverForeignKeysAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// Both tables and both columns are checked, and passing true requires all of them to sit in
    /// the named project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CreateDiscoveredFk(int projectId, int parentTableId, int parentColumnId, int childTableId, int childColumnId) =>
        Checked(() => _svc.CreateDiscoveredFkAsync(projectId, parentTableId, parentColumnId, childTableId, childColumnId), true,
            ("project", projectId), ("table", parentTableId), ("column", parentColumnId), ("table", childTableId), ("column", childColumnId));

    /// <summary>
    /// Each project is checked separately and they need not be the same, so two different models
    /// can be compared.
    /// </summary>
    [HttpGet]
    public Task<IActionResult> CompareModels(int leftProjectId, int rightProjectId) =>
        Checked(() => _svc.CompareModelsAsync(leftProjectId, rightProjectId), false, ("project", leftProjectId), ("project", rightProjectId));

    /// <summary>
    /// Both projects must pass the check; direction may be null and is passed on as is.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> MergeModels(int leftProjectId, int rightProjectId, string? direction, bool applyDeletes) =>
        Checked(() => _svc.MergeModelsAsync(leftProjectId, rightProjectId, direction, applyDeletes), false, ("project", leftProjectId), ("project", rightProjectId));

    // ---------------------------------------------------------------- naming standards

    [HttpGet]
    public Task<IActionResult> GetNamingRules(int projectId) =>
        Checked(() => _svc.GetNamingRulesAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// All naming settings, including the length limit, pass unchanged to the service after the
    /// project check.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SaveNamingRules(int projectId, string tableCase, string columnCase, string tablePrefix,
        string viewPrefix, string indexPrefix, string fkPrefix, bool disallowSpaces, int maxLen) =>
        Checked(() => _svc.SaveNamingRulesAsync(projectId, tableCase, columnCase, tablePrefix, viewPrefix, indexPrefix, fkPrefix, disallowSpaces, maxLen),
            false, ("project", projectId));

    [HttpGet]
    public Task<IActionResult> CheckNamingRules(int projectId) =>
        Checked(() => _svc.CheckNamingRulesAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// Fixes are applied to the checked project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> ApplyNamingFixes(int projectId) =>
        Checked(() => _svc.ApplyNamingFixesAsync(projectId), false, ("project", projectId));

    // ---------------------------------------------------------------- snapshots / checkpoints / model files

    [HttpGet]
    public Task<IActionResult> SnapshotProject(int projectId) =>
        Checked(() => _svc.SnapshotProjectAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// The JSON text is handed to the service to restore into the checked project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> RestoreProject(int projectId, string json) =>
        Checked(() => _svc.RestoreProjectAsync(projectId, json), false, ("project", projectId));

    /// <summary>
    /// The caller's user ID is stored with the checkpoint through the service call.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> SaveCheckpoint(int projectId, string label) =>
        Checked(() => _svc.SaveCheckpointAsync(projectId, label, GetUserId()), false, ("project", projectId));

    [HttpGet]
    public Task<IActionResult> GetCheckpoints(int projectId) =>
        Checked(() => _svc.GetCheckpointsAsync(projectId), false, ("project", projectId));

    /// <summary>
    /// Checkpoint calls are checked by checkpoint ID, not by project.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> RestoreCheckpoint(int checkpointId) =>
        Checked(() => _svc.RestoreCheckpointAsync(checkpointId), false, ("checkpoint", checkpointId));

    [HttpPost]
    public Task<IActionResult> DeleteCheckpoint(int checkpointId) =>
        Checked(() => _svc.DeleteCheckpointAsync(checkpointId), false, ("checkpoint", checkpointId));

    /// <summary>
    /// Not routed through Checked; the service receives the caller's user ID along with the project
    /// ID.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ExportProject(int projectId) => Json(await _svc.ExportProjectAsync(projectId, GetUserId()));

    /// <summary>
    /// Not routed through Checked; the imported model is handed to the service with the caller's
    /// user ID.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ImportProject(string json) => Json(await _svc.ImportProjectAsync(json, GetUserId()));
}
