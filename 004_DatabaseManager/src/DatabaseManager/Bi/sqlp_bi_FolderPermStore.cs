/*
 * Reads and writes per-user folder rights (view, create, write, delete) in
 * dbo.sqlp_bi_FolderPermissions, and lists the active application users those rights can be
 * granted to. Each public method opens its own connection through Open and closes it before
 * returning. User GUIDs pass through Norm when Set stores them and when Get and GetForDashboard
 * match them. Users normalises the UserID values it returns in the same way, so a GUID taken from
 * Users matches a stored grant. Read turns one result row into a grant object for all three
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseManager.Bi
{
    // Folder permissions - each user's rights on each folder. Users are identified by their
    // SQLPlanner_USER_GUID, normalised with Norm before every lookup.
    public static class sqlp_bi_FolderPermStore
    {
        /// <summary>
        /// The connection string is looked up on every access and never cached. A missing entry
        /// throws before any connection is made.
        /// </summary>
        private static string Cs
        {
            get
            {
                ConnectionStringSettings s = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (s == null) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found in web.config.");
                return s.ConnectionString;
            }
        }

        /// <summary>
        /// Returns a connection that is already open. The caller owns it and must dispose it, as
        /// each method here does with a using block.
        /// </summary>
        private static SqlConnection Open()
        {
            SqlConnection c = new SqlConnection(Cs);
            c.Open();
            return c;
        }

        /// <summary>SQLPlanner_USER_GUID is stored upper-cased and without braces or quotes - normalise on every read/write so casing/decoration never breaks a lookup.</summary>
        public static string Norm(string guid)
        {
            // Null or empty input gives an empty string, which Set treats as a missing user and
            // rejects.
            if (string.IsNullOrEmpty(guid)) return "";
            // Whitespace is trimmed, then any mix of braces and quotes at either end, then
            // whitespace again, before upper-casing, so " {ab-12}' " becomes "AB-12".
            return guid.Trim().Trim('{', '}', '\'', '"').Trim().ToUpperInvariant();
        }

        /// <summary>
        /// ListForFolder, Get and GetForDashboard all select these same seven columns and share
        /// this mapping. A NULL AppUserGuid or UserName becomes null through the as-cast.
        /// </summary>
        private static sqlp_bi_FolderGrant Read(IDataRecord r)
        {
            return new sqlp_bi_FolderGrant
            {
                FolderId = Convert.ToInt32(r["FolderId"]),
                AppUserGuid = r["AppUserGuid"] as string,
                UserName = r["UserName"] as string,
                CanView = Convert.ToBoolean(r["CanView"]),
                CanCreate = Convert.ToBoolean(r["CanCreate"]),
                CanWrite = Convert.ToBoolean(r["CanWrite"]),
                CanDelete = Convert.ToBoolean(r["CanDelete"])
            };
        }

        /// <summary>
        /// Returns every grant on the folder ordered by user name, or an empty list when the folder
        /// has none.
        /// </summary>
        public static List<sqlp_bi_FolderGrant> ListForFolder(int folderId)
        {
            List<sqlp_bi_FolderGrant> list = new List<sqlp_bi_FolderGrant>();
            using (SqlConnection c = Open()) using (SqlCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT FolderId,AppUserGuid,UserName,CanView,CanCreate,CanWrite,CanDelete FROM dbo.sqlp_bi_FolderPermissions WHERE FolderId=@f ORDER BY UserName";
                cmd.Parameters.Add(new SqlParameter("@f", SqlDbType.Int) { Value = folderId });
                using (SqlDataReader r = cmd.ExecuteReader()) while (r.Read()) list.Add(Read(r));
            }
            return list;
        }

        public static sqlp_bi_FolderGrant Get(int folderId, string guid)
        {
            using (SqlConnection c = Open()) using (SqlCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT FolderId,AppUserGuid,UserName,CanView,CanCreate,CanWrite,CanDelete FROM dbo.sqlp_bi_FolderPermissions WHERE FolderId=@f AND AppUserGuid=@g";
                cmd.Parameters.Add(new SqlParameter("@f", SqlDbType.Int) { Value = folderId });
                cmd.Parameters.Add(new SqlParameter("@g", SqlDbType.NVarChar, 50) { Value = Norm(guid) });
                // Only the first row is read. Null means this user has no grant row on the folder.
                using (SqlDataReader r = cmd.ExecuteReader()) return r.Read() ? Read(r) : null;
            }
        }

        /// <summary>A user's rights on the folder that owns dashboard DashboardId. Null = no grant row for that user on that folder.</summary>
        public static sqlp_bi_FolderGrant GetForDashboard(int dashboardId, string guid)
        {
            using (SqlConnection c = Open()) using (SqlCommand cmd = c.CreateCommand())
            {
                // The user filter sits in the JOIN, so no row comes back when the dashboard does
                // not exist or when the user has no grant on its folder. Both cases return null.
                cmd.CommandText = "SELECT fp.FolderId,fp.AppUserGuid,fp.UserName,fp.CanView,fp.CanCreate,fp.CanWrite,fp.CanDelete FROM dbo.sqlp_bi_Dashboards d JOIN dbo.sqlp_bi_FolderPermissions fp ON fp.FolderId=d.FolderId AND fp.AppUserGuid=@g WHERE d.DashboardId=@d";
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = dashboardId });
                cmd.Parameters.Add(new SqlParameter("@g", SqlDbType.NVarChar, 50) { Value = Norm(guid) });
                using (SqlDataReader r = cmd.ExecuteReader()) return r.Read() ? Read(r) : null;
            }
        }

        public static void Set(int folderId, string guid, string userName, bool view, bool create, bool write, bool delete)
        {
            string g = Norm(guid);
            // The check runs on the normalised value, so a GUID made only of braces or quotes is
            // rejected, as well as null or empty.
            if (folderId <= 0 || string.IsNullOrEmpty(g)) throw new Exception("A folder and user are required.");

            using (SqlConnection c = Open()) using (SqlCommand cmd = c.CreateCommand())
            {
                // Clearing all four flags deletes the grant instead of storing an all-false row,
                // so a later Get returns null for this user.
                if (!view && !create && !write && !delete)
                {
                    // No rights at all - just remove the row.
                    cmd.CommandText = "DELETE FROM dbo.sqlp_bi_FolderPermissions WHERE FolderId=@f AND AppUserGuid=@g";
                }
                else
                {
                    // Update the existing row, or insert one when there is none.
                    cmd.CommandText = "UPDATE dbo.sqlp_bi_FolderPermissions SET UserName=@un,CanView=@v,CanCreate=@c,CanWrite=@w,CanDelete=@x WHERE FolderId=@f AND AppUserGuid=@g; IF @@ROWCOUNT=0 INSERT INTO dbo.sqlp_bi_FolderPermissions(FolderId,AppUserGuid,UserName,CanView,CanCreate,CanWrite,CanDelete) VALUES(@f,@g,@un,@v,@c,@w,@x);";
                    // An empty or null user name is stored as NULL.
                    cmd.Parameters.Add(new SqlParameter("@un", SqlDbType.NVarChar, 200) { Value = (object)(string.IsNullOrEmpty(userName) ? (object)DBNull.Value : userName) });
                    cmd.Parameters.Add(new SqlParameter("@v", SqlDbType.Bit) { Value = view });
                    cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.Bit) { Value = create });
                    cmd.Parameters.Add(new SqlParameter("@w", SqlDbType.Bit) { Value = write });
                    cmd.Parameters.Add(new SqlParameter("@x", SqlDbType.Bit) { Value = delete });
                }
                // These are added after the branch because both the DELETE and the
                // update-or-insert statement filter on folder and user.
                cmd.Parameters.Add(new SqlParameter("@f", SqlDbType.Int) { Value = folderId });
                cmd.Parameters.Add(new SqlParameter("@g", SqlDbType.NVarChar, 50) { Value = g });
                cmd.ExecuteNonQuery();
            }
        }

        public static List<sqlp_bi_AppUserRef> Users()
        {
            List<sqlp_bi_AppUserRef> list = new List<sqlp_bi_AppUserRef>();
            using (SqlConnection c = Open()) using (SqlCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT UserID, UserName, Is_AdminGroup FROM dbo.Application_User WHERE (Is_Deleted IS NULL OR Is_Deleted=0) ORDER BY UserName";
                // A NULL Is_AdminGroup counts as not admin, and only the value 1 sets IsAdmin.
                // UserID goes through Norm so the Guid can be passed straight to Set.
                using (SqlDataReader r = cmd.ExecuteReader()) while (r.Read()) list.Add(new sqlp_bi_AppUserRef { Guid = Norm(Convert.ToString(r["UserID"])), UserName = r["UserName"] as string, IsAdmin = r["Is_AdminGroup"] != DBNull.Value && Convert.ToInt32(r["Is_AdminGroup"]) == 1 });
            }
            return list;
        }
    }
}
