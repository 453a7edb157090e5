/*
 * Reads and writes BI dashboards and their widgets in a SQL Server store, and decides what a user
 * may do with each dashboard. Each data method opens its own connection from the configured
 * connection string and disposes it before returning; only DeleteDashboard groups several
 * statements in one transaction. Permission checks combine three sources: ownership and
 * per-dashboard grants through EffectiveLevel, folder grants through FolderGrant, and the
 * IsAdminUser flag, which short-circuits them. IsAdminUser and UserGuid must be set on an instance
 * before its checks run, because folder grants are cached per dashboard for the instance's
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DatabaseManager.ClassLibrary;

namespace DatabaseManager.Bi
{
    /// <summary>Result of running a widget's query, capped at RowCap rows.</summary>
    public class BiExecResult
    {
        public System.Collections.Generic.List<string> Columns { get; set; }
        public System.Collections.Generic.List<System.Collections.Generic.List<object>> Rows { get; set; }
        public string ErrorMessage { get; set; }
        public bool Truncated { get; set; }
        public int RowCap { get; set; }
        public string Notice { get; set; }
        public bool FromCache { get; set; }
        public long AsOfMs { get; set; }
    }

    public class BiService
    {
        /// <summary>
        /// Read once in the constructor and shared by every Open call on this instance.
        /// </summary>
        private readonly string _cs;
        /// <summary>Cache of the caller's folder grant per dashboard, so the permission checks don't each
        /// re-query dbo.sqlp_bi_FolderPermissions.</summary>
        private readonly Dictionary<int, sqlp_bi_FolderGrant> _fgCache = new Dictionary<int, sqlp_bi_FolderGrant>();

        public BiService()
        {
            System.Configuration.ConnectionStringSettings cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
            // Fails at construction rather than at the first query, so a service without this
            // entry can never be created.
            if (cs == null) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found in web.config.");
            _cs = cs.ConnectionString;
        }

        /// <summary>
        /// Returns an already-open connection; the caller owns it and disposes it through its using
        /// block.
        /// </summary>
        private SqlConnection Open()
        {
            SqlConnection c = new SqlConnection(_cs);
            c.Open();
            return c;
        }

        /// <summary>
        /// The stored value is treated as UTC whatever Kind it came back with, then shown in the
        /// server's local time as two-digit day, abbreviated month name, four-digit year and
        /// 24-hour time; null or DBNull gives an empty string.
        /// </summary>
        private static string Fmt(object utc)
        {
            if (utc == null || utc == DBNull.Value) return "";
            DateTime dt = DateTime.SpecifyKind(Convert.ToDateTime(utc), DateTimeKind.Utc);
            dt = dt.ToLocalTime();
            return dt.ToString("dd MMM yyyy HH:mm");
        }
        // Unix-epoch milliseconds of a UTC timestamp.
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Null gives 0, so rows without a timestamp sort before every real one; the cast
        /// truncates, so a value 1.9 ms after the epoch yields 1.
        /// </summary>
        private static long Epochms(object utc)
        {
            if (utc == null || utc == DBNull.Value) return 0;
            DateTime dt = DateTime.SpecifyKind(Convert.ToDateTime(utc), DateTimeKind.Utc);
            return (long)(dt - Epoch).TotalMilliseconds;
        }
        /// <summary>
        /// Linear, case-insensitive scan of the reader's columns; it lets the readers below accept
        /// a table lacking ReportSettingsJson, FolderId or DatasetId instead of throwing on a
        /// missing column.
        /// </summary>
        private static bool HasColumn(System.Data.IDataRecord r, string name)
        {
            for (int k = 0; k < r.FieldCount; k++) if (string.Equals(r.GetName(k), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Highest of Full Control / Edit / View granted to <paramref name="userId"/> on this dashboard,
        /// or null if it has never been shared with them. Owners get FullControl implicitly.</summary>
        public string EffectiveLevel(int dashboardId, int userId)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // The CASE puts ownership ahead of any grant row; with a LEFT JOIN a non-owner
                // without a grant still gets a row, but with a NULL level.
                cmd.CommandText =
                    "SELECT CASE WHEN d.OwnerAppUserId=@u THEN 'FullControl' ELSE p.AccessLevel END " +
                    "FROM dbo.sqlp_bi_Dashboards d " +
                    "LEFT JOIN dbo.sqlp_bi_Permissions p ON p.DashboardId=d.DashboardId AND p.GrantedAppUserId=@u " +
                    "WHERE d.DashboardId=@d";
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = dashboardId });
                cmd.Parameters.Add(new SqlParameter("@u", SqlDbType.Int) { Value = userId });
                object v = cmd.ExecuteScalar();
                // Null covers two cases: no dashboard with that id (no row at all) and a dashboard
                // with no owner match and no grant.
                return (v == null || v == DBNull.Value) ? null : v.ToString();
            }
        }

        /// <summary>Admins bypass every check.</summary>
        public bool IsAdminUser { get; set; }
        /// <summary>The signed-in user's GUID, for matching dbo.sqlp_bi_FolderPermissions.AppUserGuid.</summary>
        public string UserGuid { get; set; }

        private sqlp_bi_FolderGrant FolderGrant(int dashboardId)
        {
            // Without a GUID no folder grant can match, so the lookup is skipped and nothing is
            // cached.
            if (string.IsNullOrEmpty(UserGuid)) return null;
            sqlp_bi_FolderGrant g;
            if (_fgCache.TryGetValue(dashboardId, out g)) return g;
            try { g = sqlp_bi_FolderPermStore.GetForDashboard(dashboardId, UserGuid); }
            catch { g = null; }   // if the grants table can't be read, fall back to dashboard-level permissions only
            // Stored even when null, so a failed or empty lookup is not retried for this dashboard
            // on this instance.
            _fgCache[dashboardId] = g;
            return g;
        }

        /// <summary>Open: owner, an admin, any dashboard-level grant, OR a read-ish folder grant (View/Edit/Delete)
        /// on the dashboard's folder. A create-only folder grant lets the user make dashboards there but not see them.</summary>
        public bool CanView(int d, int u)
        {
            // Any non-null level counts, whatever its text; the admin test comes first so admins
            // cost no query.
            if (IsAdminUser || EffectiveLevel(d, u) != null) return true;
            sqlp_bi_FolderGrant g = FolderGrant(d);
            // CanCreate alone is left out on purpose, as the summary says.
            return g != null && (g.CanView || g.CanWrite || g.CanDelete);
        }
        /// <summary>Design/save/rename/drill-through: owner, admin, Edit/FullControl dashboard grant, OR edit-level folder grant.</summary>
        public bool CanEdit(int d, int u)
        {
            if (IsAdminUser) return true;
            string e = EffectiveLevel(d, u);
            // Exact, case-sensitive string match against the values EffectiveLevel returns; "View"
            // and unknown levels fall through to the folder check.
            if (e == "Edit" || e == "FullControl") return true;
            sqlp_bi_FolderGrant g = FolderGrant(d);
            return g != null && g.CanWrite;
        }
        /// <summary>Delete the dashboard: owner, admin, FullControl dashboard grant, or delete-level folder grant.</summary>
        public bool CanDelete(int d, int u)
        {
            // Only the FullControl level passes at dashboard level; owners get it from
            // EffectiveLevel, while an Edit grant does not.
            if (IsAdminUser || EffectiveLevel(d, u) == "FullControl") return true;
            sqlp_bi_FolderGrant g = FolderGrant(d);
            return g != null && g.CanDelete;
        }
        /// <summary>Whether this user may CREATE a new dashboard in the given folder.</summary>
        public bool CanCreateInFolder(int folderId)
        {
            if (IsAdminUser) return true;
            // Folder ids of zero or below are refused for non-admins before any lookup.
            if (string.IsNullOrEmpty(UserGuid) || folderId <= 0) return false;
            // Reads the folder's grant directly instead of through the per-dashboard cache, and
            // any read failure denies creation.
            try { sqlp_bi_FolderGrant g = sqlp_bi_FolderPermStore.Get(folderId, UserGuid); return g != null && g.CanCreate; }
            catch { return false; }
        }

        /// <summary>Every dashboard the user owns or has been granted any access to (all for admins).
        /// Dashboards with no access are excluded entirely.</summary>
        public List<BiDashboardListItem> ListDashboards(int userId)
        {
            List<BiDashboardListItem> list = new List<BiDashboardListItem>();
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // The SELECT works out IsOwner and CanEdit in SQL so the list costs one round trip
                // instead of one EffectiveLevel and FolderGrant call per row; a missing folder row
                // shows as 'Home'.
                cmd.CommandText =
                    "SELECT d.DashboardId, d.Title, d.CreatedUtc, d.ModifiedUtc, d.FolderId, ISNULL(fo.Name,'Home') AS FolderName, " +
                    " (SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets w WHERE w.DashboardId = d.DashboardId) AS WidgetCount, " +
                    " CASE WHEN d.OwnerAppUserId=@u THEN 1 ELSE 0 END AS IsOwner, " +
                    " CASE WHEN d.OwnerAppUserId=@u OR p.AccessLevel IN ('Edit','FullControl') OR fp.CanWrite=1 THEN 1 ELSE 0 END AS CanEdit " +
                    "FROM dbo.sqlp_bi_Dashboards d " +
                    "LEFT JOIN dbo.sqlp_bi_Folders fo ON fo.FolderId=d.FolderId " +
                    "LEFT JOIN dbo.sqlp_bi_Permissions p ON p.DashboardId=d.DashboardId AND p.GrantedAppUserId=@u " +
                    "LEFT JOIN dbo.sqlp_bi_FolderPermissions fp ON fp.FolderId=d.FolderId AND fp.AppUserGuid=@guid " +
                    (IsAdminUser ? "" : "WHERE d.OwnerAppUserId=@u OR p.GrantedAppUserId=@u OR fp.CanView=1 OR fp.CanWrite=1 OR fp.CanDelete=1 ") +
                    "ORDER BY d.ModifiedUtc DESC";
                cmd.Parameters.Add(new SqlParameter("@u", SqlDbType.Int) { Value = userId });
                // The GUID goes through sqlp_bi_FolderPermStore.Norm before it is compared with
                // AppUserGuid; with no folder match the fp columns are NULL and their tests are
                // false.
                cmd.Parameters.Add(new SqlParameter("@guid", SqlDbType.NVarChar, 50) { Value = sqlp_bi_FolderPermStore.Norm(UserGuid) });
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new BiDashboardListItem
                        {
                            DashboardId = (int)r["DashboardId"],
                            Title = r["Title"].ToString(),
                            IsOwner = IsAdminUser || Convert.ToInt32(r["IsOwner"]) == 1,
                            CanEdit = IsAdminUser || Convert.ToInt32(r["CanEdit"]) == 1,
                            WidgetCount = Convert.ToInt32(r["WidgetCount"]),
                            CreatedText = Fmt(r["CreatedUtc"]),
                            ModifiedText = Fmt(r["ModifiedUtc"]),
                            CreatedSort = Epochms(r["CreatedUtc"]),
                            ModifiedSort = Epochms(r["ModifiedUtc"]),
                            FolderId = r["FolderId"] == DBNull.Value ? 0 : Convert.ToInt32(r["FolderId"]),
                            FolderName = r["FolderName"] as string
                        });
            }
            return list;
        }

        /// <summary>
        /// Returns null when no row has that id; the optional columns are read through HasColumn so
        /// older table layouts still load.
        /// </summary>
        public BiDashboard GetDashboard(int id)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM dbo.sqlp_bi_Dashboards WHERE DashboardId=@d";
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = id });
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read()) return new BiDashboard
                    {
                        DashboardId = (int)r["DashboardId"],
                        Title = r["Title"].ToString(),
                        Description = r["Description"] as string,
                        OwnerAppUserId = (int)r["OwnerAppUserId"],
                        ConnectionId = r["ConnectionId"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["ConnectionId"]),
                        LayoutJson = r["LayoutJson"] as string,
                        ReportSettingsJson = HasColumn(r, "ReportSettingsJson") ? r["ReportSettingsJson"] as string : null,
                        IsPublished = (bool)r["IsPublished"],
                        FolderId = HasColumn(r, "FolderId") && r["FolderId"] != DBNull.Value ? Convert.ToInt32(r["FolderId"]) : (int?)null,
                        ModifiedText = Fmt(r["ModifiedUtc"])
                    };
                }
            }
            return null;
        }

        public List<BiWidget> GetWidgets(int dashboardId)
        {
            List<BiWidget> list = new List<BiWidget>();
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // WidgetId breaks ties so widgets sharing a SortOrder keep a stable order.
                cmd.CommandText = "SELECT * FROM dbo.sqlp_bi_Widgets WHERE DashboardId=@d ORDER BY SortOrder, WidgetId";
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = dashboardId });
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new BiWidget
                        {
                            WidgetId = (int)r["WidgetId"],
                            DashboardId = (int)r["DashboardId"],
                            WidgetType = r["WidgetType"].ToString(),
                            Title = r["Title"] as string,
                            ConnectionId = r["ConnectionId"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["ConnectionId"]),
                            QueryText = r["QueryText"] as string,
                            LayoutJson = r["LayoutJson"] as string,
                            ChartConfigJson = r["ChartConfigJson"] as string,
                            CustomScriptJS = r["CustomScriptJS"] as string,
                            SortOrder = r["SortOrder"] == DBNull.Value ? 0 : (int)r["SortOrder"],
                            DatasetId = HasColumn(r, "DatasetId") && r["DatasetId"] != DBNull.Value
                                        ? (long?)Convert.ToInt64(r["DatasetId"]) : (long?)null
                        });
            }
            return list;
        }

        /// <summary>Keeps the dashboard's current Home/sub-folder when FolderId is null, so
        /// saving layout, settings or widgets never yanks a sub-folder dashboard back home.</summary>
        public int SaveDashboard(BiDashboard d, int userId)
        {
            // New dashboard: a positive FolderId is used, otherwise the Home folder id. Existing
            // one: a positive FolderId is used, otherwise DBNull, which the UPDATE's COALESCE
            // turns into keeping the current folder. For example, updating with FolderId 0 leaves
            // a dashboard in folder 7 in folder 7.
            object folder = d.DashboardId == 0
                ? (object)(d.FolderId.HasValue && d.FolderId.Value > 0 ? (object)d.FolderId.Value : (object)sqlp_bi_FolderStore.HomeId())
                : (d.FolderId.HasValue && d.FolderId.Value > 0 ? (object)d.FolderId.Value : (object)DBNull.Value);
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                if (d.DashboardId == 0)
                {
                    cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Dashboards(Title,Description,OwnerAppUserId,ConnectionId,LayoutJson,ReportSettingsJson,IsPublished,FolderId) VALUES(@t,@desc,@owner,@conn,@layout,@rs,@pub,@folder); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                    // The owner is written only on insert; updates never change OwnerAppUserId.
                    cmd.Parameters.Add(new SqlParameter("@owner", SqlDbType.Int) { Value = userId });
                }
                else
                {
                    // Description, ConnectionId and LayoutJson are overwritten even with NULL,
                    // while a null ReportSettingsJson or folder keeps the stored value; SELECT @id
                    // returns the given id even if no row matched.
                    cmd.CommandText = "UPDATE dbo.sqlp_bi_Dashboards SET Title=@t,Description=@desc,ConnectionId=@conn,LayoutJson=@layout,ReportSettingsJson=COALESCE(@rs,ReportSettingsJson),IsPublished=@pub,FolderId=COALESCE(@folder,FolderId),ModifiedUtc=SYSUTCDATETIME() WHERE DashboardId=@id; SELECT @id;";
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = d.DashboardId });
                }
                // A null title is saved as "Untitled" rather than NULL.
                cmd.Parameters.Add(new SqlParameter("@t", SqlDbType.NVarChar, 200) { Value = d.Title ?? "Untitled" });
                cmd.Parameters.Add(new SqlParameter("@desc", SqlDbType.NVarChar, 1000) { Value = (object)d.Description ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@conn", SqlDbType.BigInt) { Value = (object)d.ConnectionId ?? DBNull.Value });
                // A size of -1 makes the parameter nvarchar(max), so large layout and settings
                // JSON is not cut off.
                cmd.Parameters.Add(new SqlParameter("@layout", SqlDbType.NVarChar, -1) { Value = (object)d.LayoutJson ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@rs", SqlDbType.NVarChar, -1) { Value = (object)d.ReportSettingsJson ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@pub", SqlDbType.Bit) { Value = d.IsPublished });
                cmd.Parameters.Add(new SqlParameter("@folder", SqlDbType.Int) { Value = folder });
                // Either the new identity from SCOPE_IDENTITY, cast to int in SQL so this unboxing
                // cast works, or the id that was passed in.
                return (int)cmd.ExecuteScalar();
            }
        }
        /// <summary>
        /// Moves a dashboard to the given folder with no permission or existence check and without
        /// touching ModifiedUtc; callers do their own checks.
        /// </summary>
        public void SetFolder(int dashboardId, int folderId)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "UPDATE dbo.sqlp_bi_Dashboards SET FolderId=@f WHERE DashboardId=@id";
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = dashboardId });
                cmd.Parameters.Add(new SqlParameter("@f", SqlDbType.Int) { Value = folderId });
                cmd.ExecuteNonQuery();
            }
        }

        public int SaveWidget(BiWidget w)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // A WidgetId of zero means insert; any other value updates that row.
                if (w.WidgetId == 0)
                    cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Widgets(DashboardId,WidgetType,Title,ConnectionId,QueryText,DatasetId,LayoutJson,ChartConfigJson,CustomScriptJS,SortOrder) VALUES(@d,@type,@title,@conn,@q,@dsid,@layout,@cfg,@js,@sort); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                else
                {
                    // DashboardId is not in the SET list, so an update cannot move a widget to
                    // another dashboard; @d is still added below but is only used by the INSERT.
                    cmd.CommandText = "UPDATE dbo.sqlp_bi_Widgets SET WidgetType=@type,Title=@title,ConnectionId=@conn,QueryText=@q,DatasetId=@dsid,LayoutJson=@layout,ChartConfigJson=@cfg,CustomScriptJS=@js,SortOrder=@sort,ModifiedUtc=SYSUTCDATETIME() WHERE WidgetId=@id; SELECT @id;";
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = w.WidgetId });
                }
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = w.DashboardId });
                // A null type is stored as "bar".
                cmd.Parameters.Add(new SqlParameter("@type", SqlDbType.NVarChar, 40) { Value = w.WidgetType ?? "bar" });
                cmd.Parameters.Add(new SqlParameter("@title", SqlDbType.NVarChar, 200) { Value = (object)w.Title ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@conn", SqlDbType.BigInt) { Value = (object)w.ConnectionId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@dsid", SqlDbType.BigInt) { Value = (object)w.DatasetId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@q", SqlDbType.NVarChar, -1) { Value = (object)w.QueryText ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@layout", SqlDbType.NVarChar, -1) { Value = (object)w.LayoutJson ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@cfg", SqlDbType.NVarChar, -1) { Value = (object)w.ChartConfigJson ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@js", SqlDbType.NVarChar, -1) { Value = (object)w.CustomScriptJS ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@sort", SqlDbType.Int) { Value = w.SortOrder });
                // Returns the new identity on insert, or the given id on update whether or not a
                // row matched.
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Removes only the widget row, through one auto-committed statement on its own connection.
        /// </summary>
        public void DeleteWidget(int id) { NonQuery("DELETE FROM dbo.sqlp_bi_Widgets WHERE WidgetId=@id", id); }

        public void DeleteDashboard(int id)
        {
            using (SqlConnection cn = Open())
            using (SqlTransaction tx = cn.BeginTransaction())
            {
                try
                {
                    // Child rows go first: sub-reports found through their parent widget, then
                    // widgets, parameters and permissions, and the dashboard row last.
                    Exec(cn, tx, "DELETE s FROM dbo.sqlp_bi_SubReports s JOIN dbo.sqlp_bi_Widgets w ON w.WidgetId = s.ParentWidgetId WHERE w.DashboardId=@id", id);
                    Exec(cn, tx, "DELETE FROM dbo.sqlp_bi_Widgets WHERE DashboardId=@id", id);
                    Exec(cn, tx, "DELETE FROM dbo.sqlp_bi_Parameters WHERE DashboardId=@id", id);
                    Exec(cn, tx, "DELETE FROM dbo.sqlp_bi_Permissions WHERE DashboardId=@id", id);
                    Exec(cn, tx, "DELETE FROM dbo.sqlp_bi_Dashboards WHERE DashboardId=@id", id);
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        private static void Exec(SqlConnection cn, SqlTransaction tx, string sql, int id)
        {
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // SqlClient refuses to run a command on a connection with a pending local
                // transaction unless the command is enlisted in it.
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = id });
                cmd.ExecuteNonQuery();
            }
        }

        private void NonQuery(string sql, int id)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = id });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>All configured connections, for the designer's connection dropdown.</summary>
        public List<BiConnectionItem> ListConnections()
        {
            // When BiConnectionResolver.List is null an empty list is returned instead of invoking
            // it.
            if (BiConnectionResolver.List == null) return new System.Collections.Generic.List<BiConnectionItem>();
            return BiConnectionResolver.List();
        }
    }
}
