/*
 * Reads and writes BI dataset definitions in the SQL Server database named by the
 * SQLPlanner_Compact_DB connection string. Each method opens its own connection, runs
 * parameterized SQL against dbo.sqlp_bi_Datasets and maps rows to BiDataset, with Fmt turning
 * timestamps into display text. SaveAsync both inserts and updates. DeleteAsync refuses to delete
 * while any row in dbo.sqlp_bi_Widgets still points at the dataset.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

public class BiDatasetService
{
    private readonly string _cs;

    /// <summary>
    /// Query text that starts with this marker identifies a file-backed dataset, which SaveAsync
    /// accepts with no SQL and no connection.
    /// </summary>
    public const string FileMarker = "#FILE#";

    public BiDatasetService(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
    }

    /// <summary>
    /// Treats the stored value as UTC, converts it to the server's local time and formats it as
    /// day, abbreviated month, year and 24-hour time. A null or DBNull value gives an empty string.
    /// </summary>
    private static string Fmt(object? v)
    {
        if (v == null || v == DBNull.Value)
            return "";
        var d = DateTime.SpecifyKind(Convert.ToDateTime(v), DateTimeKind.Utc).ToLocalTime();
        return d.ToString("dd MMM yyyy HH:mm");
    }

    /// <summary>
    /// Returns every dataset ordered by name. The correlated subquery counts the widgets that use
    /// each dataset, a count GetAsync leaves unset.
    /// </summary>
    public async Task<List<BiDataset>> ListAsync()
    {
        var list = new List<BiDataset>();
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand(@"
SELECT d.DatasetId,d.Name,d.Description,d.ConnectionId,d.QueryText,d.CreatedUtc,d.ModifiedUtc,
       (SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets w WHERE w.DatasetId=d.DatasetId) AS WidgetCount
  FROM dbo.sqlp_bi_Datasets d
 ORDER BY d.Name", cn);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync())
        {
            list.Add(new BiDataset
            {
                DatasetId = Convert.ToInt64(rdr["DatasetId"]),
                Name = rdr["Name"] as string ?? "",
                Description = rdr["Description"] as string,
                ConnectionId = Convert.ToInt64(rdr["ConnectionId"]),
                QueryText = rdr["QueryText"] as string ?? "",
                CreatedText = Fmt(rdr["CreatedUtc"]),
                ModifiedText = Fmt(rdr["ModifiedUtc"]),
                WidgetCount = Convert.ToInt32(rdr["WidgetCount"]),
            });
        }
        return list;
    }

    public async Task<BiDataset?> GetAsync(long datasetId)
    {
        // An id of zero or below returns null without running a query.
        if (datasetId <= 0)
            return null;
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand(@"
SELECT DatasetId,Name,Description,ConnectionId,QueryText,CreatedUtc,ModifiedUtc
  FROM dbo.sqlp_bi_Datasets WHERE DatasetId=@id", cn);
        cmd.Parameters.AddWithValue("@id", datasetId);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        if (!await rdr.ReadAsync())
            return null;
        return new BiDataset
        {
            DatasetId = Convert.ToInt64(rdr["DatasetId"]),
            Name = rdr["Name"] as string ?? "",
            Description = rdr["Description"] as string,
            ConnectionId = Convert.ToInt64(rdr["ConnectionId"]),
            QueryText = rdr["QueryText"] as string ?? "",
            CreatedText = Fmt(rdr["CreatedUtc"]),
            ModifiedText = Fmt(rdr["ModifiedUtc"]),
        };
    }

    /// <summary>
    /// Validates the input first, then inserts when DatasetId is 0 or updates otherwise, and
    /// returns the dataset's id either way.
    /// </summary>
    public async Task<long> SaveAsync(BiDataset d, int ownerUserId)
    {
        if (string.IsNullOrWhiteSpace(d.Name))
            throw new InvalidOperationException("Give the dataset a name.");

        var isFileQuery = (d.QueryText ?? "").StartsWith(FileMarker, StringComparison.Ordinal);
        if (!isFileQuery && string.IsNullOrWhiteSpace(d.QueryText))
            throw new InvalidOperationException("Enter a SQL query for this dataset.");
        if (!isFileQuery && d.ConnectionId <= 0)
            throw new InvalidOperationException("Pick a connection (data source) for this dataset.");

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = cn.CreateCommand();

        if (d.DatasetId == 0)
        {
            // A new row takes its owner here, and SCOPE_IDENTITY returns the id generated by this
            // insert.
            cmd.CommandText = @"
INSERT INTO dbo.sqlp_bi_Datasets(Name,Description,ConnectionId,QueryText,OwnerAppUserId)
VALUES(@n,@desc,@conn,@q,@owner);
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
            cmd.Parameters.AddWithValue("@owner", ownerUserId);
        }
        else
        {
            // An update stamps ModifiedUtc and leaves the owner as it was. It echoes @id back, so
            // the given id is returned even when no row matched.
            cmd.CommandText = @"
UPDATE dbo.sqlp_bi_Datasets
   SET Name=@n,Description=@desc,ConnectionId=@conn,QueryText=@q,ModifiedUtc=SYSUTCDATETIME()
 WHERE DatasetId=@id;
SELECT CAST(@id AS BIGINT);";
            cmd.Parameters.AddWithValue("@id", d.DatasetId);
        }
        // The name is stored trimmed, and a null description is sent as DBNull so the column holds
        // NULL. Size -1 makes @q an nvarchar(max).
        cmd.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 200).Value = d.Name.Trim();
        cmd.Parameters.Add("@desc", System.Data.SqlDbType.NVarChar, 1000).Value = (object?)d.Description ?? DBNull.Value;
        cmd.Parameters.Add("@conn", System.Data.SqlDbType.BigInt).Value = d.ConnectionId;
        cmd.Parameters.Add("@q", System.Data.SqlDbType.NVarChar, -1).Value = d.QueryText ?? "";
        try
        {
            return Convert.ToInt64(await cmd.ExecuteScalarAsync());
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            throw new InvalidOperationException($"A dataset named '{d.Name}' already exists.");
        }
    }

    /// <summary>
    /// Counts the dataset's widgets first and throws with that count if any remain. Only then does
    /// it delete; an id that matches no row deletes nothing.
    /// </summary>
    public async Task DeleteAsync(long datasetId)
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        await using (var check = new SqlCommand("SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets WHERE DatasetId=@id", cn))
        {
            check.Parameters.AddWithValue("@id", datasetId);
            var n = Convert.ToInt32(await check.ExecuteScalarAsync());
            if (n > 0)
                throw new InvalidOperationException(
                    $"This dataset is still used by {n} widget(s). Repoint or remove them before deleting it.");
        }

        await using (var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_Datasets WHERE DatasetId=@id", cn))
        {
            cmd.Parameters.AddWithValue("@id", datasetId);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
