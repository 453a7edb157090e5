/*
 * Stores BI report folders and per-user folder grants in SQL Server, opening a new connection for
 * each call. Most operations first resolve the Home folder id through HomeIdAsync, which creates
 * Home if it is missing, so listing, renaming and deleting can all treat that id specially.
 * Deleting a folder moves its dashboards to Home and then removes the folder row, both in one
 * transaction. Grants are matched on a folder id and a user GUID passed through Norm, and
 * UsersAsync hands out GUIDs in that same form, so a GUID picked from its list matches the stored
 * grant rows.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>Folder tree + per-folder AML-grant permissions. A dashboard inherits its
/// folder's grant (Power BI style) — exactly one row per (FolderId, AppUserGuid). The
/// Home folder is permanent and cannot be deleted; deleting a folder moves its reports
/// to Home rather than orphaning them.</summary>
public class BiFolderService
{
    /// <summary>
    /// Read once from configuration; construction throws if the connection string is absent, so
    /// every method can assume it is set.
    /// </summary>
    private readonly string _cs;
    public BiFolderService(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB") ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");

    /// <summary>The permanent Home folder id — created on first use if the seed was missed.</summary>
    public async Task<int> HomeIdAsync()
    {
        using var cn = new SqlConnection(_cs);
        // Home is found by name, not by a fixed id; if several folders are named Home, the lowest
        // FolderId wins.
        using var cmd = new SqlCommand("SELECT TOP 1 FolderId FROM dbo.sqlp_bi_Folders WHERE Name='Home' ORDER BY FolderId", cn);
        await cn.OpenAsync();
        var v = await cmd.ExecuteScalarAsync();
        if (v != null) return Convert.ToInt32(v);
        // No Home yet — the schema seed didn't run on this install. Create it now.
        using var make = new SqlCommand("INSERT INTO dbo.sqlp_bi_Folders(Name) VALUES('Home'); SELECT CAST(SCOPE_IDENTITY() AS INT);", cn);
        // The insert and SCOPE_IDENTITY run in one batch, so the id returned is the one this
        // insert produced.
        return Convert.ToInt32(await make.ExecuteScalarAsync());
    }

    public async Task<List<BiFolder>> ListAsync()
    {
        // Home is resolved first, on its own connection, so the ORDER BY can put it first with the
        // rest sorted by name. ReportCount is a correlated count of the dashboards in each folder.
        int home = await HomeIdAsync();
        var list = new List<BiFolder>();
        using var cn = new SqlConnection(_cs); using var cmd = new SqlCommand(
            "SELECT f.FolderId, f.Name, (SELECT COUNT(*) FROM dbo.sqlp_bi_Dashboards d WHERE d.FolderId=f.FolderId) AS ReportCount " +
            "FROM dbo.sqlp_bi_Folders f ORDER BY CASE WHEN f.FolderId=@home THEN 0 ELSE 1 END, f.Name", cn);
        cmd.Parameters.AddWithValue("@home", home);
        await cn.OpenAsync(); using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(new BiFolder { FolderId = Convert.ToInt32(rdr["FolderId"]), Name = rdr["Name"] as string ?? "", ReportCount = Convert.ToInt32(rdr["ReportCount"]), IsHome = Convert.ToInt32(rdr["FolderId"]) == home });
        return list;
    }

    /// <summary>Create (folderId==0) or rename a folder, owned by userId.</summary>
    public async Task<int> SaveAsync(int folderId, string name, int userId)
    {
        // Blank or whitespace names are rejected before any database work. The stored name is
        // trimmed.
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Give the folder a name.");
        int home = await HomeIdAsync();
        // A folderId of 0 means create, so only a nonzero id equal to Home is refused here.
        if (folderId != 0 && folderId == home) throw new InvalidOperationException("The Home folder cannot be renamed.");
        using var cn = new SqlConnection(_cs);
        using var cmd = cn.CreateCommand();
        if (folderId == 0)
        {
            cmd.CommandText = "INSERT INTO dbo.sqlp_bi_Folders(Name,CreatedByAppUserId) VALUES(@n,@u); SELECT CAST(SCOPE_IDENTITY() AS INT);";
            cmd.Parameters.AddWithValue("@u", userId);
        }
        else
        {
            // SELECT @id returns the passed id even when no row matched, so renaming an unknown id
            // returns that id without raising an error.
            cmd.CommandText = "UPDATE dbo.sqlp_bi_Folders SET Name=@n WHERE FolderId=@id; SELECT @id;";
            cmd.Parameters.AddWithValue("@id", folderId);
        }
        cmd.Parameters.AddWithValue("@n", name.Trim());
        await cn.OpenAsync();
        // SQL Server numbers 2601 and 2627 are unique index and unique constraint violations. They
        // are reported as a duplicate name using the untrimmed input.
        try { return Convert.ToInt32(await cmd.ExecuteScalarAsync()); }
        catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
        { throw new InvalidOperationException($"A folder named '{name}' already exists."); }
    }

    public async Task DeleteAsync(int folderId)
    {
        // Ids of zero or below are rejected before Home is looked up.
        if (folderId <= 0) throw new InvalidOperationException("Invalid folder.");
        int home = await HomeIdAsync();
        if (folderId == home) throw new InvalidOperationException("The Home folder cannot be deleted.");
        using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Both statements share this transaction, so the reports are moved and the folder is
        // deleted together, or neither change is kept.
        using var tx = await cn.BeginTransactionAsync();
        try
        {
            // Move the folder's reports home first, so deleting a folder never orphans
            // or loses a report.
            using (var move = new SqlCommand("UPDATE dbo.sqlp_bi_Dashboards SET FolderId=@home WHERE FolderId=@id", cn, (SqlTransaction)tx))
            { move.Parameters.AddWithValue("@home", home); move.Parameters.AddWithValue("@id", folderId); await move.ExecuteNonQueryAsync(); }
            // The dashboards have already been moved, so no dashboard still points at the folder
            // that is being deleted.
            using (var move = new SqlCommand("DELETE FROM dbo.sqlp_bi_Folders WHERE FolderId=@id", cn, (SqlTransaction)tx))
            { move.Parameters.AddWithValue("@id", folderId); await move.ExecuteNonQueryAsync(); }
            await tx.CommitAsync();
        }
        catch
        {
            // The rollback undoes the move as well. The original exception is then rethrown
            // unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

    // ---------- folder permissions ----------

    public static string Norm(string? guid) => (guid ?? "").Trim().Trim('{', '}', '\'', '"').ToUpperInvariant();

    public async Task<List<BiFolderGrant>> ListForFolderAsync(int folderId)
    {
        var list = new List<BiFolderGrant>();
        using var cn = new SqlConnection(_cs); using var cmd = new SqlCommand(
            "SELECT FolderId,AppUserGuid,UserName,CanView,CanCreate,CanWrite,CanDelete FROM dbo.sqlp_bi_FolderPermissions WHERE FolderId=@f ORDER BY UserName", cn);
        cmd.Parameters.AddWithValue("@f", folderId);
        await cn.OpenAsync(); using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(ReadGrant(rdr));
        return list;
    }

    /// <summary>
    /// Columns are read by name, so every query feeding this must select these seven columns. A
    /// null UserName stays null, and a null AppUserGuid becomes an empty string.
    /// </summary>
    private static BiFolderGrant ReadGrant(SqlDataReader r) => new()
    {
        FolderId = Convert.ToInt32(r["FolderId"]), AppUserGuid = r["AppUserGuid"] as string ?? "", UserName = r["UserName"] as string,
        CanView = Convert.ToBoolean(r["CanView"]), CanCreate = Convert.ToBoolean(r["CanCreate"]),
        CanWrite = Convert.ToBoolean(r["CanWrite"]), CanDelete = Convert.ToBoolean(r["CanDelete"])
    };

    /// <summary>The grant a user holds on a dashboard, via its folder. Null = no access.</summary>
    public async Task<BiFolderGrant?> GetForDashboardAsync(int dashboardId, string? guid)
    {
        // The inner join returns a row only when the dashboard exists and its folder has a grant
        // for this GUID. Either missing piece gives null, which means no access.
        using var cn = new SqlConnection(_cs); using var cmd = new SqlCommand(
            "SELECT fp.FolderId,fp.AppUserGuid,fp.UserName,fp.CanView,fp.CanCreate,fp.CanWrite,fp.CanDelete " +
            "FROM dbo.sqlp_bi_Dashboards d JOIN dbo.sqlp_bi_FolderPermissions fp ON fp.FolderId=d.FolderId AND fp.AppUserGuid=@g WHERE d.DashboardId=@d", cn);
        cmd.Parameters.AddWithValue("@d", dashboardId); cmd.Parameters.AddWithValue("@g", Norm(guid));
        await cn.OpenAsync(); using var rdr = await cmd.ExecuteReaderAsync();
        // Only the first row is read.
        return await rdr.ReadAsync() ? ReadGrant(rdr) : null;
    }

    public async Task SetAsync(int folderId, string guid, string? userName, bool view, bool create, bool write, bool delete)
    {
        if (folderId <= 0) throw new InvalidOperationException("Invalid folder.");
        if (string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException("Pick a user.");
        // Norm trims spaces, braces and quotes and upper-cases the result. For example, "{ab-cd}"
        // becomes "AB-CD", so different spellings of one GUID share one grant row.
        string g = Norm(guid);
        using var cn = new SqlConnection(_cs); await cn.OpenAsync();
        // When all four flags are false, the grant row is deleted instead of being stored with
        // every flag off. A missing row already means no access.
        if (!view && !create && !write && !delete)
        {
            using var del = new SqlCommand("DELETE FROM dbo.sqlp_bi_FolderPermissions WHERE FolderId=@f AND AppUserGuid=@g", cn);
            del.Parameters.AddWithValue("@f", folderId); del.Parameters.AddWithValue("@g", g);
            await del.ExecuteNonQueryAsync();
            return;
        }
        // Update first and insert only if no row was updated, so each folder and GUID pair ends up
        // with at most one row from this method. UserName is overwritten on every save.
        using var cmd = new SqlCommand(
            "UPDATE dbo.sqlp_bi_FolderPermissions SET UserName=@un,CanView=@v,CanCreate=@c,CanWrite=@w,CanDelete=@x WHERE FolderId=@f AND AppUserGuid=@g; " +
            "IF @@ROWCOUNT=0 INSERT INTO dbo.sqlp_bi_FolderPermissions(FolderId,AppUserGuid,UserName,CanView,CanCreate,CanWrite,CanDelete) VALUES(@f,@g,@un,@v,@c,@w,@x);", cn);
        cmd.Parameters.AddWithValue("@f", folderId); cmd.Parameters.AddWithValue("@g", g);
        cmd.Parameters.AddWithValue("@un", (object?)userName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@v", view); cmd.Parameters.AddWithValue("@c", create); cmd.Parameters.AddWithValue("@w", write); cmd.Parameters.AddWithValue("@x", delete);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<BiAppUserRef>> UsersAsync()
    {
        var list = new List<BiAppUserRef>();
        using var cn = new SqlConnection(_cs); using var cmd = new SqlCommand(
            "SELECT UserID, UserName, Is_AdminGroup FROM dbo.Application_User WHERE (Is_Deleted IS NULL OR Is_Deleted=0) ORDER BY UserName", cn);
        await cn.OpenAsync(); using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(new BiAppUserRef { Guid = Norm(Convert.ToString(rdr["UserID"])), UserName = rdr["UserName"] as string, IsAdmin = rdr["Is_AdminGroup"] != DBNull.Value && Convert.ToBoolean(rdr["Is_AdminGroup"]) });
        return list;
    }
}
