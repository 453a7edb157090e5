/*
 * Stores and reads BI dashboards and their widgets in SQL Server tables, and decides what a given
 * user may view, edit, delete or create. Each method opens its own connection from the configured
 * connection string, runs parameterized commands, and disposes everything before returning, so no
 * state is shared between calls. Access is resolved in a fixed order: the admin flag, then
 * ownership by numeric user id, then a per-dashboard permission row for that id, then folder
 * grants that the folder service looks up by user guid. The listing applies the same rules row by
 * row so each item carries its own edit and delete flags. Times are stored as UTC and turned into
 * local-time display text.
 */
using Microsoft.Data.SqlClient;

namespace SQLPlanner.Services.Bi
{
    public class BiDashboardService
    {
        /// <summary>
        /// Read once in the constructor and reused to open a fresh connection in every method.
        /// </summary>
        private readonly string _cs;
        private readonly BiFolderService _folders;

        public BiDashboardService(Microsoft.Extensions.Configuration.IConfiguration configuration, BiFolderService folders)
        {
            // A missing connection string fails when the service is constructed rather than on the
            // first query.
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _folders = folders;
        }

        /// <summary>
        /// Returns an empty string for null or DBNull; otherwise stamps the value as UTC whatever
        /// Kind it came with and converts it to the server's local zone. For example, 14:30 stored
        /// on a server at UTC+2 renders as "… 16:30".
        /// </summary>
        private static string Fmt(object v)
        {
            if (v == null || v == DBNull.Value) return "";
            var d = DateTime.SpecifyKind(Convert.ToDateTime(v), DateTimeKind.Utc).ToLocalTime();
            return d.ToString("dd MMM yyyy HH:mm");
        }

        // ===== Dashboards =====
        public async Task<List<Models.BiDashboardListItem>> ListDashboardsAsync(int userId, string userGuid, bool isAdmin)
        {
            var list = new List<Models.BiDashboardListItem>();
            var users = await _folders.UsersAsync();
            // Owner names are keyed by the id that BiUserId.StableId derives from each user's
            // guid, which is then matched against OwnerAppUserId; ToDictionary throws if two users
            // yield the same id.
            var ownerNames = users.ToDictionary(u => BiUserId.StableId(u.Guid), u => u.UserName);
            using var cn = new SqlConnection(_cs);
            // Dashboards come newest-modified first, with the widget count from a correlated
            // subquery. The permission join is limited to the caller, so AccessLevel is null when
            // they have no grant, and each extra matching permission row would repeat the
            // dashboard.
            using var cmd = new SqlCommand(
                "SELECT d.DashboardId,d.Title,d.Description,d.OwnerAppUserId,d.FolderId,f.Name AS FolderName,d.ModifiedUtc,d.CreatedUtc," +
                "(SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets w WHERE w.DashboardId=d.DashboardId) AS WidgetCount," +
                "p.AccessLevel" +
                " FROM dbo.sqlp_bi_Dashboards d" +
                " LEFT JOIN dbo.sqlp_bi_Folders f ON f.FolderId=d.FolderId" +
                " LEFT JOIN dbo.sqlp_bi_Permissions p ON p.DashboardId=d.DashboardId AND p.GrantedAppUserId=@u" +
                " ORDER BY d.ModifiedUtc DESC", cn);
            cmd.Parameters.AddWithValue("@u", userId);
            await cn.OpenAsync();
            using var rdr = await cmd.ExecuteReaderAsync();
            // Normalized once here and reused for every folder lookup in the loop.
            var g = BiFolderService.Norm(userGuid);
            while (await rdr.ReadAsync())
            {
                int owner = Convert.ToInt32(rdr["OwnerAppUserId"]);
                bool isOwner = owner == userId;
                string? access = rdr["AccessLevel"] as string;
                int? folderId = rdr["FolderId"] == DBNull.Value ? (int?)null : Convert.ToInt32(rdr["FolderId"]);
                // Grant levels rank View < Edit < FullControl: edit needs Edit or FullControl,
                // delete needs FullControl. A non-owner with an Edit grant gets CanEdit true and
                // CanDelete false.
                bool canEdit = isAdmin || isOwner || access == "Edit" || access == "FullControl";
                bool canDelete = isAdmin || isOwner || access == "FullControl";
                // Effective folder rights for viewers (not owner/admin) with no report grant
                if (!isAdmin && !isOwner && access == null && folderId != null)
                {
                    // Issues one extra folder-service call per qualifying row. Any grant row, even
                    // View, skips this folder check in the listing.
                    var fg = await _folders.GetForDashboardAsync(Convert.ToInt32(rdr["DashboardId"]), g);
                    if (fg != null)
                    {
                        canEdit = canEdit || fg.CanWrite;
                        canDelete = canDelete || fg.CanDelete;
                    }
                }
                list.Add(new Models.BiDashboardListItem
                {
                    DashboardId = Convert.ToInt32(rdr["DashboardId"]),
                    Title = rdr["Title"] as string ?? "",
                    Description = rdr["Description"] as string,
                    FolderId = folderId,
                    FolderName = rdr["FolderName"] as string,
                    OwnerAppUserId = owner,
                    OwnerName = ownerNames.TryGetValue(owner, out var on) ? on : null,
                    IsOwner = isOwner,
                    CanEdit = canEdit,
                    CanDelete = canDelete,
                    WidgetCount = Convert.ToInt32(rdr["WidgetCount"]),
                    CreatedText = Fmt(rdr["CreatedUtc"]),
                    ModifiedText = Fmt(rdr["ModifiedUtc"]),
                });
            }
            return list;
        }

        /// <summary>
        /// Returns null when no row has this id; no access check is made here, so callers use
        /// CanViewAsync separately.
        /// </summary>
        public async Task<Models.BiDashboard?> GetDashboardAsync(int dashboardId)
        {
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("SELECT DashboardId,Title,Description,OwnerAppUserId,ConnectionId,LayoutJson,GlobalParamsJson,IsPublished,CreatedUtc,ModifiedUtc,ReportSettingsJson,FolderId FROM dbo.sqlp_bi_Dashboards WHERE DashboardId=@id", cn);
            cmd.Parameters.AddWithValue("@id", dashboardId);
            await cn.OpenAsync();
            using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync()) return null;
            return ReadDashboard(rdr);
        }

        /// <summary>
        /// The reader must be on a row that has every column selected in GetDashboardAsync. Only
        /// ModifiedUtc is stamped as UTC; CreatedUtc keeps whatever Kind the reader gives.
        /// </summary>
        private static Models.BiDashboard ReadDashboard(SqlDataReader r)
        {
            var modified = DateTime.SpecifyKind(Convert.ToDateTime(r["ModifiedUtc"]), DateTimeKind.Utc);
            return new Models.BiDashboard
            {
                DashboardId = Convert.ToInt32(r["DashboardId"]),
                Title = r["Title"] as string ?? "",
                Description = r["Description"] as string,
                OwnerAppUserId = Convert.ToInt32(r["OwnerAppUserId"]),
                ConnectionId = r["ConnectionId"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["ConnectionId"]),
                LayoutJson = r["LayoutJson"] as string,
                GlobalParamsJson = r["GlobalParamsJson"] as string,
                IsPublished = Convert.ToBoolean(r["IsPublished"]),
                CreatedUtc = Convert.ToDateTime(r["CreatedUtc"]),
                ModifiedUtc = modified,
                ReportSettingsJson = r["ReportSettingsJson"] as string,
                FolderId = r["FolderId"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["FolderId"]),
                ModifiedText = Fmt(r["ModifiedUtc"]),
            };
        }

        /// <summary>
        /// An id of 0 inserts a new row owned by userId and returns the new identity. Any other id
        /// updates that row and returns the same id even if no row matched. Owner is never changed
        /// on update, so userId matters only for inserts.
        /// </summary>
        public async Task<int> SaveDashboardAsync(Models.BiDashboard d, int userId)
        {
            // Blank or whitespace titles are replaced on the caller's object before saving.
            if (string.IsNullOrWhiteSpace(d.Title)) d.Title = "Untitled report";
            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            using var cmd = cn.CreateCommand();
            if (d.DashboardId == 0)
            {
                // SCOPE_IDENTITY gives the identity created in this batch, cast to INT so
                // ExecuteScalar's result converts directly.
                cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Dashboards(Title,Description,OwnerAppUserId,ConnectionId,LayoutJson,GlobalParamsJson,IsPublished,ReportSettingsJson,FolderId) VALUES(@t,@desc,@owner,@conn,@layout,@gparams,@pub,@settings,@folder); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                cmd.Parameters.AddWithValue("@owner", userId);
            }
            else
            {
                // ModifiedUtc is set by the database clock, not from the model.
                cmd.CommandText = "UPDATE dbo.sqlp_bi_Dashboards SET Title=@t,Description=@desc,ConnectionId=@conn,LayoutJson=@layout,GlobalParamsJson=@gparams,IsPublished=@pub,ReportSettingsJson=@settings,FolderId=@folder,ModifiedUtc=SYSUTCDATETIME() WHERE DashboardId=@id; SELECT @id;";
                cmd.Parameters.AddWithValue("@id", d.DashboardId);
            }
            // Trimming happens after the blank check, so a stored title is never empty.
            cmd.Parameters.AddWithValue("@t", d.Title.Trim());
            cmd.Parameters.AddWithValue("@desc", (object?)d.Description ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@conn", d.ConnectionId.HasValue ? (object)d.ConnectionId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@layout", (object?)d.LayoutJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gparams", (object?)d.GlobalParamsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@pub", d.IsPublished);
            cmd.Parameters.AddWithValue("@settings", (object?)d.ReportSettingsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@folder", d.FolderId.HasValue ? (object)d.FolderId.Value : DBNull.Value);
            var id = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(id);
        }

        /// <summary>
        /// No access check and no error when the id does not exist; the command simply affects zero
        /// rows.
        /// </summary>
        public async Task DeleteDashboardAsync(int dashboardId)
        {
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_Dashboards WHERE DashboardId=@id", cn);
            cmd.Parameters.AddWithValue("@id", dashboardId);
            await cn.OpenAsync(); await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A folder id of 0 or less stores NULL, taking the dashboard out of any folder;
        /// ModifiedUtc is bumped either way.
        /// </summary>
        public async Task SetFolderAsync(int dashboardId, int folderId)
        {
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("UPDATE dbo.sqlp_bi_Dashboards SET FolderId=@f, ModifiedUtc=SYSUTCDATETIME() WHERE DashboardId=@id", cn);
            cmd.Parameters.AddWithValue("@f", folderId <= 0 ? (object)DBNull.Value : folderId);
            cmd.Parameters.AddWithValue("@id", dashboardId);
            await cn.OpenAsync(); await cmd.ExecuteNonQueryAsync();
        }

        // ===== Widgets =====
        private static BiWidget ReadWidget(SqlDataReader r) => new BiWidget
        {
            WidgetId = Convert.ToInt32(r["WidgetId"]),
            DashboardId = Convert.ToInt32(r["DashboardId"]),
            WidgetType = r["WidgetType"] as string ?? "table",
            Title = r["Title"] as string,
            ConnectionId = r["ConnectionId"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["ConnectionId"]),
            QueryText = r["QueryText"] as string,
            LayoutJson = r["LayoutJson"] as string,
            ChartConfigJson = r["ChartConfigJson"] as string,
            CustomScriptJS = r["CustomScriptJS"] as string,
            SortOrder = Convert.ToInt32(r["SortOrder"]),
            DatasetId = r["DatasetId"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["DatasetId"]),
        };

        /// <summary>
        /// Ordered by SortOrder, with WidgetId breaking ties so widgets with equal sort values keep
        /// a stable order.
        /// </summary>
        public async Task<List<BiWidget>> GetWidgetsAsync(int dashboardId)
        {
            var list = new List<BiWidget>();
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("SELECT WidgetId,DashboardId,WidgetType,Title,ConnectionId,QueryText,LayoutJson,ChartConfigJson,CustomScriptJS,SortOrder,DatasetId FROM dbo.sqlp_bi_Widgets WHERE DashboardId=@d ORDER BY SortOrder,WidgetId", cn);
            cmd.Parameters.AddWithValue("@d", dashboardId);
            await cn.OpenAsync();
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync()) list.Add(ReadWidget(rdr));
            return list;
        }

        /// <summary>
        /// Same insert-or-update switch as SaveDashboardAsync: WidgetId 0 inserts and returns the
        /// new identity, otherwise the row is updated and the given id is returned. The update also
        /// writes DashboardId, so it can move a widget to another dashboard.
        /// </summary>
        public async Task<int> SaveWidgetAsync(BiWidget w)
        {
            using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            using var cmd = cn.CreateCommand();
            if (w.WidgetId == 0)
                cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Widgets(DashboardId,WidgetType,Title,ConnectionId,QueryText,LayoutJson,ChartConfigJson,CustomScriptJS,SortOrder,DatasetId) VALUES(@d,@type,@t,@conn,@q,@layout,@chart,@js,@sort,@ds); SELECT CAST(SCOPE_IDENTITY() AS INT);";
            else
            {
                cmd.CommandText = "UPDATE dbo.sqlp_bi_Widgets SET DashboardId=@d,WidgetType=@type,Title=@t,ConnectionId=@conn,QueryText=@q,LayoutJson=@layout,ChartConfigJson=@chart,CustomScriptJS=@js,SortOrder=@sort,DatasetId=@ds,ModifiedUtc=SYSUTCDATETIME() WHERE WidgetId=@id; SELECT @id;";
                cmd.Parameters.AddWithValue("@id", w.WidgetId);
            }
            cmd.Parameters.AddWithValue("@d", w.DashboardId);
            // A missing type is saved as "table", matching the default ReadWidget uses on read.
            cmd.Parameters.AddWithValue("@type", string.IsNullOrEmpty(w.WidgetType) ? "table" : w.WidgetType);
            cmd.Parameters.AddWithValue("@t", (object?)w.Title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@conn", w.ConnectionId.HasValue ? (object)w.ConnectionId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@q", (object?)w.QueryText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@layout", (object?)w.LayoutJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@chart", (object?)w.ChartConfigJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@js", (object?)w.CustomScriptJS ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sort", w.SortOrder);
            cmd.Parameters.AddWithValue("@ds", w.DatasetId.HasValue ? (object)w.DatasetId.Value : DBNull.Value);
            var id = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(id);
        }

        /// <summary>
        /// Deletes by widget id only, with no check of which dashboard it belongs to.
        /// </summary>
        public async Task DeleteWidgetAsync(int widgetId)
        {
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_Widgets WHERE WidgetId=@id", cn);
            cmd.Parameters.AddWithValue("@id", widgetId);
            await cn.OpenAsync(); await cmd.ExecuteNonQueryAsync();
        }

        // ===== Access =====
        // Returns (ownerId, permAccess, folderId) or null when the dashboard does not exist.
        private async Task<(int ownerId, string? permAccess, int? folderId)?> LoadAccessRowAsync(int dashboardId, int userId)
        {
            // The permission join is filtered to this user, so at most the caller's own grant
            // level comes back alongside owner and folder.
            using var cn = new SqlConnection(_cs);
            using var cmd = new SqlCommand(
                "SELECT d.OwnerAppUserId, d.FolderId, p.AccessLevel FROM dbo.sqlp_bi_Dashboards d" +
                " LEFT JOIN dbo.sqlp_bi_Permissions p ON p.DashboardId=d.DashboardId AND p.GrantedAppUserId=@u" +
                " WHERE d.DashboardId=@id", cn);
            cmd.Parameters.AddWithValue("@id", dashboardId);
            cmd.Parameters.AddWithValue("@u", userId);
            await cn.OpenAsync();
            using var rdr = await cmd.ExecuteReaderAsync();
            if (!await rdr.ReadAsync()) return null;
            int owner = Convert.ToInt32(rdr["OwnerAppUserId"]);
            // Null means the user has no dashboard grant at all.
            string? access = rdr["AccessLevel"] as string;
            int? folder = rdr["FolderId"] == DBNull.Value ? (int?)null : Convert.ToInt32(rdr["FolderId"]);
            return (owner, access, folder);
        }

        /// <summary>Can the given user view the dashboard? Returns true for admins, owners, any access level, or a folder view grant.</summary>
        public async Task<bool> CanViewAsync(int dashboardId, int userId, string userGuid, bool isAdmin)
        {
            // Checks run from cheapest to most costly, and the folder service is reached only when
            // every earlier rule has failed.
            if (isAdmin) return true;
            var row = await LoadAccessRowAsync(dashboardId, userId);
            // A missing dashboard denies access to non-admins.
            if (row == null) return false;
            if (row.Value.ownerId == userId) return true;
            // Any of the three grant levels allows viewing.
            if (row.Value.permAccess == "View" || row.Value.permAccess == "Edit" || row.Value.permAccess == "FullControl")
                return true;
            // Dashboards outside a folder cannot gain access through folder grants.
            if (row.Value.folderId != null)
            {
                var g = await _folders.GetForDashboardAsync(dashboardId, userGuid);
                // A null grant from the folder service counts as no access.
                if (g?.CanView == true) return true;
            }
            return false;
        }

        /// <summary>Can the given user edit (or otherwise modify) the dashboard?</summary>
        public async Task<bool> CanEditAsync(int dashboardId, int userId, string userGuid, bool isAdmin)
        {
            // Same sequence as CanViewAsync with stricter levels: a user holding only a View grant
            // still falls through to the folder check and may gain edit rights from a folder write
            // grant.
            if (isAdmin) return true;
            var row = await LoadAccessRowAsync(dashboardId, userId);
            if (row == null) return false;
            if (row.Value.ownerId == userId) return true;
            // View alone is not enough; Edit or FullControl is required.
            if (row.Value.permAccess == "Edit" || row.Value.permAccess == "FullControl") return true;
            if (row.Value.folderId != null)
            {
                var g = await _folders.GetForDashboardAsync(dashboardId, userGuid);
                if (g?.CanWrite == true) return true;
            }
            return false;
        }

        /// <summary>Can the given user delete the dashboard?</summary>
        public async Task<bool> CanDeleteAsync(int dashboardId, int userId, string userGuid, bool isAdmin)
        {
            // Same sequence again; only ownership, FullControl or a folder delete grant allow
            // deletion.
            if (isAdmin) return true;
            var row = await LoadAccessRowAsync(dashboardId, userId);
            if (row == null) return false;
            if (row.Value.ownerId == userId) return true;
            // Edit grants do not allow deletion.
            if (row.Value.permAccess == "FullControl") return true;
            if (row.Value.folderId != null)
            {
                var g = await _folders.GetForDashboardAsync(dashboardId, userGuid);
                if (g?.CanDelete == true) return true;
            }
            return false;
        }

        /// <summary>
        /// Creating is allowed for admins, outside any folder, and in the home folder; any other
        /// folder needs a grant with CanCreate for this user.
        /// </summary>
        public async Task<bool> CanCreateInFolderAsync(int folderId, string userGuid, bool isAdmin)
        {
            if (isAdmin) return true;
            if (folderId <= 0) return true; // no folder = home (anyone)
            // The home folder id is fetched from the folder service on each call.
            int home = await _folders.HomeIdAsync();
            if (folderId == home) return true; // home is always creatable
            var grants = await _folders.ListForFolderAsync(folderId);
            var g = BiFolderService.Norm(userGuid);
            // Only the caller's guid is normalized here, so the match relies on grant guids
            // already being stored in that normalized form.
            return grants.Any(x => x.AppUserGuid == g && x.CanCreate);
        }
    }
}
