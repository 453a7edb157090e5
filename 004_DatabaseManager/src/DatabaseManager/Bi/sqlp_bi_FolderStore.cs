/*
 * Manages BI folders in dbo.sqlp_bi_Folders: it lists them with their dashboard counts, creates
 * and renames them, and deletes them. HomeId finds the folder named Home with the lowest id and
 * inserts one when none exists. List and Delete always call HomeId first, and Save calls it when
 * renaming, so these calls can create Home as a side effect. Delete moves the folder's dashboards
 * into Home and removes the folder inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// List fills this row shape. IsHome is true only for the folder whose id matches HomeId, and
    /// ReportCount is the number of dashboards whose FolderId points at the folder.
    /// </summary>
    public class sqlp_bi_Folder { public int FolderId { get; set; } public string Name { get; set; } public int ReportCount { get; set; } public bool IsHome { get; set; } }

    // Folders. Home is the default folder that always exists (it is created on demand).
    // It can never be renamed or deleted, and deleting any other folder just re-homes its reports into Home.
    public static class sqlp_bi_FolderStore
    {
        private static string Cs
        {
            get
            {
                ConnectionStringSettings s = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (s == null) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found in web.config.");
                return s.ConnectionString;
            }
        }

        private static SqlConnection Open()
        {
            SqlConnection c = new SqlConnection(Cs);
            c.Open();
            return c;
        }

        public static int HomeId()
        {
            using (SqlConnection c = Open())
            using (SqlCommand cmd = c.CreateCommand())
            {
                // Home is found by name. When several rows carry that name, the lowest FolderId
                // wins.
                cmd.CommandText = "SELECT TOP 1 FolderId FROM dbo.sqlp_bi_Folders WHERE Name='Home' ORDER BY FolderId";
                object o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value) return Convert.ToInt32(o);
                // The same command is reused. SCOPE_IDENTITY gives the id generated by this
                // INSERT, so the new Home id is returned directly.
                cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Folders(Name) VALUES('Home'); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public static List<sqlp_bi_Folder> List()
        {
            int home = HomeId();
            List<sqlp_bi_Folder> list = new List<sqlp_bi_Folder>();
            using (SqlConnection c = Open())
            using (SqlCommand cmd = c.CreateCommand())
            {
                // The CASE puts Home first and the other folders follow by name. The subquery
                // counts dashboards per folder, so an empty folder shows 0.
                cmd.CommandText = "SELECT f.FolderId, f.Name, " +
                    " (SELECT COUNT(*) FROM dbo.sqlp_bi_Dashboards d WHERE d.FolderId=f.FolderId) AS ReportCount" +
                    " FROM dbo.sqlp_bi_Folders f ORDER BY CASE WHEN f.FolderId=@home THEN 0 ELSE 1 END, f.Name";
                cmd.Parameters.Add(new SqlParameter("@home", SqlDbType.Int) { Value = home });
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int fid = Convert.ToInt32(r["FolderId"]);
                        list.Add(new sqlp_bi_Folder { FolderId = fid, Name = r["Name"] as string, ReportCount = Convert.ToInt32(r["ReportCount"]), IsHome = (fid == home) });
                    }
                }
            }
            return list;
        }

        /// <summary>folderId=0 to create. Returns the new/existing FolderId. Rejects duplicate names (the UNIQUE index on Name) and any attempt to rename Home.</summary>
        public static int Save(int folderId, string name, int userId)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Exception("Give the folder a name.");
            name = name.Trim();
            // The name is trimmed before this check. With folderId 0 the check is skipped and
            // HomeId is not called for a new folder.
            if (folderId != 0 && folderId == HomeId()) throw new Exception("The Home folder cannot be renamed.");

            using (SqlConnection c = Open())
            using (SqlCommand cmd = c.CreateCommand())
            {
                if (folderId == 0)
                {
                    // A new folder records the creating user; userId is used only on this path.
                    cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Folders(Name,CreatedByAppUserId) VALUES(@n,@u); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                    cmd.Parameters.Add(new SqlParameter("@u", SqlDbType.Int) { Value = userId });
                }
                else
                {
                    // SELECT @id echoes the id back, so both branches return their result through
                    // ExecuteScalar.
                    cmd.CommandText = "UPDATE dbo.sqlp_bi_Folders SET Name=@n WHERE FolderId=@id; SELECT @id;";
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = folderId });
                }
                cmd.Parameters.Add(new SqlParameter("@n", SqlDbType.NVarChar, 200) { Value = name });
                try { return Convert.ToInt32(cmd.ExecuteScalar()); }
                catch (SqlException sex)
                {
                    // 2627 and 2601 are SQL Server's unique constraint and unique index violation
                    // numbers. Any other SQL error is rethrown unchanged.
                    if (sex.Number == 2627 || sex.Number == 2601) throw new Exception("A folder named '" + name + "' already exists.");
                    throw;
                }
            }
        }

        public static void Delete(int folderId)
        {
            int home = HomeId();
            // Ids of zero or below are rejected with the same message used for Home.
            if (folderId <= 0 || folderId == home) throw new Exception("The Home folder cannot be deleted.");

            using (SqlConnection c = Open())
            using (SqlTransaction tx = c.BeginTransaction())
            {
                try
                {
                    // Dashboards move to Home before the folder row is removed, in one
                    // transaction. If either step fails, both are rolled back and the error is
                    // rethrown.
                    using (SqlCommand e = c.CreateCommand()) { e.Transaction = tx; e.CommandText = "UPDATE dbo.sqlp_bi_Dashboards SET FolderId=@home WHERE FolderId=@id"; e.Parameters.Add(new SqlParameter("@home", SqlDbType.Int) { Value = home }); e.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = folderId }); e.ExecuteNonQuery(); }
                    using (SqlCommand cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM dbo.sqlp_bi_Folders WHERE FolderId=@id"; cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = folderId }); cmd.ExecuteNonQuery(); }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }
    }
}
