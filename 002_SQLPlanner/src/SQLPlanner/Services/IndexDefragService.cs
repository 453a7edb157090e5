/*
 * Connects to a SQL Server instance's master database with SQL login credentials. It lists the
 * databases that are online and in multi-user mode, gathers fragmentation statistics for the
 * indexes in the selected databases, and runs ALTER INDEX REORGANIZE or REBUILD on chosen indexes.
 * DefragAsync runs a batch of targets on one connection and returns a status string.
 * DefragSingleAsync runs one target and returns a structured result, turning failures and
 * cancellation into messages. Both defrag paths splice the table name into SQL only after it
 * matches the bracket-quoted pattern, and they bracket-escape the index name. Calls share no state
 * other than the logger.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public class IndexDefragService : IIndexDefragService
{
    /// <summary>
    /// Matches one to three bracketed parts joined by dots, where a part may hold any character
    /// except a lone ']', which must be doubled: "[db].[dbo].[Orders]" and "[a]]b]" match, while
    /// "dbo.Orders" and "[a]b]" do not.
    /// </summary>
    private static readonly Regex QuotedObjectName =
        new(@"^\[(?:[^\]]|\]\])+\](?:\.\[(?:[^\]]|\]\])+\]){0,2}$", RegexOptions.CultureInvariant);

    private readonly ILogger<IndexDefragService> _logger;

    public IndexDefragService(ILogger<IndexDefragService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Every call opens a new connection to master, and per-database work switches context with USE
    /// inside the SQL.
    /// </summary>
    private static string BuildConnectionString(IndexDefragConnectState conn) =>
        $"Data Source={conn.Server};Initial Catalog=master;User ID={conn.UserId};Password={conn.Password};" +
        "TrustServerCertificate=True;Encrypt=False;Connect Timeout=30;";

    public async Task<List<string>> GetDatabasesAsync(IndexDefragConnectState conn)
    {
        var names = new List<string>();

        await using var cn = new SqlConnection(BuildConnectionString(conn));
        // Uses the same state and access filter as the statistics cursor, so the list offered here
        // matches what a scan can reach.
        await using var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WITH (NOLOCK) " +
            "WHERE UPPER(state_desc) = 'ONLINE' AND UPPER(user_access_desc) = 'MULTI_USER' ORDER BY name", cn)
        {
            CommandTimeout = 60
        };

        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    public async Task<List<IndexDefragRow>> GetIndexStatsAsync(IndexDefragConnectState conn, IndexDefragFilter filter)
    {
        // Only 250, 500 or 1000 pass through, and any other value, including 0 or 100, becomes
        // 250.
        var topN = filter.TopN is 250 or 500 or 1000 ? filter.TopN : 250;

        // The temp table is dropped if it exists and then recreated, so every call starts from an
        // empty result set.
        const string BaseScript = @"
IF (SELECT OBJECT_ID('tempdb..#SQLPlanner_index_defragmentor_01012021')) IS NOT NULL
    DROP TABLE #SQLPlanner_index_defragmentor_01012021;
CREATE TABLE #SQLPlanner_index_defragmentor_01012021 (
    [DBNAME] [nvarchar](128) NULL, [schema_name] [nvarchar](128) NULL, [Table_name] [sysname] NULL,
    [parent_type] [nvarchar](2) NULL, [Index_name] [sysname] NULL, [type_desc] [nvarchar](60) NULL,
    [FragmentationPercent] [decimal](5, 1) NULL, [page_count] [bigint] NULL, [IndexSize_MB] [bigint] NULL,
    [rows] [bigint] NULL, FullName nvarchar(1000));

DECLARE @finalSQL NVARCHAR(4000), @dbname NVARCHAR(128);
DECLARE database_cursor CURSOR LOCAL FOR
    SELECT name FROM sys.databases WITH (NOLOCK)
    WHERE UPPER(state_desc) = 'ONLINE' AND UPPER(user_access_desc) = 'MULTI_USER'";

        var sql = BaseScript;
        var dbParams = new List<string>();
        // For two databases this appends " AND name IN (@Db0,@Db1)", so names are sent as
        // parameters rather than text, and an empty list scans all qualifying databases.
        if (filter.Databases.Count > 0)
        {
            for (var i = 0; i < filter.Databases.Count; i++)
            {
                dbParams.Add($"@Db{i}");
            }
            sql += $" AND name IN ({string.Join(",", dbParams)})";
        }

        // For each database the cursor builds dynamic SQL with USE QUOTENAME(@dbname) so the
        // catalog views resolve inside it, then inserts leaf-level in-row stats for enabled,
        // non-hypothetical index types 1 and 2 on objects of type U or V. Size is
        // page_count*8/1024 with integer division, so 1000 pages gives 7 MB. In the final SELECT,
        // each NULL parameter disables its filter.
        sql += @"
    ;
OPEN database_cursor;
FETCH NEXT FROM database_cursor INTO @dbname;
WHILE @@FETCH_STATUS = 0
BEGIN
    SET @finalSQL = N'USE ' + QUOTENAME(@dbname) + N'; INSERT INTO #SQLPlanner_index_defragmentor_01012021
        SELECT db_name(database_id) DBNAME, SCHEMA_NAME(o.[schema_id]) AS [schema_name], o.name AS Table_name,
               o.[type] AS parent_type, i.name, i.type_desc,
               CAST(s.avg_fragmentation_in_percent AS decimal(5,2)) FragmentationPercent, s.page_count,
               (s.page_count * 8) / 1024 IndexSize_MB, p.[rows],
               ''['' + db_name(database_id) + ''].['' + SCHEMA_NAME(o.[schema_id]) + ''].['' + o.name + '']''
        FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, NULL) s
        JOIN sys.partitions p ON s.[object_id] = p.[object_id] AND s.index_id = p.index_id AND s.partition_number = p.partition_number
        JOIN sys.indexes i ON i.[object_id] = s.[object_id] AND i.index_id = s.index_id
        JOIN sys.objects o ON o.[object_id] = i.[object_id]
        JOIN sys.data_spaces ds ON i.data_space_id = ds.data_space_id
        WHERE i.[type] IN (1, 2) AND i.is_disabled = 0 AND i.is_hypothetical = 0
            AND s.index_level = 0 AND s.alloc_unit_type_desc = ''IN_ROW_DATA'' AND o.[type] IN (''U'', ''V'')
        OPTION (RECOMPILE);';
    EXEC(@finalSQL);
    FETCH NEXT FROM database_cursor INTO @dbname;
END
CLOSE database_cursor;
DEALLOCATE database_cursor;

SELECT TOP (@TopN) * FROM #SQLPlanner_index_defragmentor_01012021
WHERE (@IndexNameLike IS NULL OR Index_name LIKE '%' + @IndexNameLike + '%')
    AND (@MinIndexSize IS NULL OR IndexSize_MB >= @MinIndexSize)
    AND (@MinFrag IS NULL OR FragmentationPercent >= @MinFrag)
ORDER BY FragmentationPercent DESC;";

        var rows = new List<IndexDefragRow>();
        await using var cn = new SqlConnection(BuildConnectionString(conn));
        // The two-hour timeout covers a physical-stats scan of every selected database in one
        // batch.
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 7200 };

        // Values are bound in the same order the @Db names were generated, so dbParams[i] pairs
        // with Databases[i].
        for (var i = 0; i < filter.Databases.Count; i++)
        {
            cmd.Parameters.AddWithValue(dbParams[i], filter.Databases[i]);
        }

        cmd.Parameters.AddWithValue("@TopN", topN);
        // Null filter values become DBNull so the "IS NULL OR" checks in the script skip that
        // condition.
        cmd.Parameters.AddWithValue("@IndexNameLike", (object?)filter.IndexNameLike ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@MinIndexSize", (object?)filter.MinIndexSizeMb ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@MinFrag", (object?)filter.MinFragmentationPercent ?? DBNull.Value);

        await cn.OpenAsync();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // NULL columns map to empty strings or 0 rather than failing the read.
            rows.Add(new IndexDefragRow
            {
                DbName = reader["DBNAME"] as string ?? "",
                SchemaName = reader["schema_name"] as string ?? "",
                TableName = reader["Table_name"] as string ?? "",
                IndexName = reader["Index_name"] as string ?? "",
                FullName = reader["FullName"] as string ?? "",
                FragmentationPercent = reader["FragmentationPercent"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["FragmentationPercent"]),
                PageCount = reader["page_count"] == DBNull.Value ? 0 : Convert.ToInt64(reader["page_count"]),
                IndexSizeMb = reader["IndexSize_MB"] == DBNull.Value ? 0 : Convert.ToInt64(reader["IndexSize_MB"]),
                Rows = reader["rows"] == DBNull.Value ? 0 : Convert.ToInt64(reader["rows"]),
            });
        }

        return rows;
    }

    public async Task<string> DefragAsync(IndexDefragConnectState conn, IndexDefragCommandOptions options)
    {
        // Validation problems come back as "ERROR:" strings instead of exceptions.
        if (options.Targets.Count == 0)
        {
            return "ERROR: Choose one or more indexes to defrag.";
        }

        // One badly quoted FullName rejects the whole batch before any statement runs.
        if (options.Targets.Any(t => !IsQuotedObjectName(t.FullName)))
        {
            return "ERROR: Invalid table name.";
        }

        // Any value other than exactly "REORGANIZE", including "reorganize" or null, selects
        // REBUILD, and FillFactor appears only in the rebuild clause.
        var operation = options.Operation == "REORGANIZE" ? "REORGANIZE" : "REBUILD";
        var operationClause = operation == "REBUILD"
            ? options.SortInTempDb
                ? $" REBUILD WITH (SORT_IN_TEMPDB = ON, FILLFACTOR = {options.FillFactor})"
                : $" REBUILD WITH (FILLFACTOR = {options.FillFactor})"
            : " REORGANIZE";

        var startedAt = DateTime.Now;

        await using var cn = new SqlConnection(BuildConnectionString(conn));
        await cn.OpenAsync();

        // Targets run one after another on the shared connection, and an exception from any of
        // them propagates with earlier targets already altered.
        foreach (var target in options.Targets)
        {
            // FullName goes in verbatim because the regex has already required it to be
            // bracket-quoted, while the index name is escaped by Bracket.
            var statement = $"ALTER INDEX {Bracket(target.IndexName)} ON {target.FullName} {operationClause};";
            await using var cmd = new SqlCommand(statement, cn) { CommandTimeout = 7200 };
            await cmd.ExecuteNonQueryAsync();
        }

        var elapsed = DateTime.Now - startedAt;
        // Minutes are truncated from the total and seconds are the remainder, so 125 seconds reads
        // "2 minutes and 5 seconds".
        return $"Defragmentation completed successfully in {(int)elapsed.TotalMinutes} minutes and {elapsed.Seconds} seconds.";
    }

    /// <summary>
    /// Performs a single ALTER INDEX REORGANIZE or REBUILD.
    /// Returns a structured result.
    /// </summary>
    public async Task<IndexDefragSingleResult> DefragSingleAsync(
        IndexDefragConnectState conn,
        IndexDefragSingleTargetOptions options,
        CancellationToken cancellationToken = default)
    {
        // The target names are copied up front so the caller can match every result, including
        // failures, to its index.
        var result = new IndexDefragSingleResult
        {
            FullName = options.FullName,
            IndexName = options.IndexName,
        };

        // Validation failures return before a connection is opened and leave ElapsedSeconds unset.
        if (string.IsNullOrWhiteSpace(options.FullName) || string.IsNullOrWhiteSpace(options.IndexName))
        {
            result.Success = false;
            result.Message = "Target table or index name is missing.";
            return result;
        }

        if (!IsQuotedObjectName(options.FullName))
        {
            result.Success = false;
            result.Message = "Invalid table name.";
            return result;
        }

        // The operation is chosen the same way as in DefragAsync: anything but exactly
        // "REORGANIZE" rebuilds.
        var operation = options.Operation == "REORGANIZE" ? "REORGANIZE" : "REBUILD";
        var operationClause = operation == "REBUILD"
            ? options.SortInTempDb
                ? $" REBUILD WITH (SORT_IN_TEMPDB = ON, FILLFACTOR = {options.FillFactor})"
                : $" REBUILD WITH (FILLFACTOR = {options.FillFactor})"
            : " REORGANIZE";

        // The timing includes opening the connection as well as running the statement.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            await using var cn = new SqlConnection(BuildConnectionString(conn));
            await cn.OpenAsync(cancellationToken);

            var statement = $"ALTER INDEX {Bracket(options.IndexName)} ON {options.FullName} {operationClause};";
            await using var cmd = new SqlCommand(statement, cn) { CommandTimeout = 7200 };
            // The token can cancel both the open and the execution, and either case lands in the
            // cancellation handler below.
            await cmd.ExecuteNonQueryAsync(cancellationToken);

            sw.Stop();
            result.Success = true;
            result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
            result.Message = $"{operation} completed in {sw.Elapsed.TotalSeconds:F1}s";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a failed result, neither rethrown nor logged.
            sw.Stop();
            result.Success = false;
            result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
            result.Message = "Operation cancelled by user.";
        }
        catch (Exception ex)
        {
            // Other errors return their message to the caller and are logged with the target
            // names.
            sw.Stop();
            result.Success = false;
            result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
            result.Message = ex.Message;
            _logger.LogError(ex, "Failed to defrag index {IndexName} on {FullName}", options.IndexName, options.FullName);
        }

        return result;
    }

    /// <summary>
    /// A null name never matches.
    /// </summary>
    private static bool IsQuotedObjectName(string? name) =>
        name != null && QuotedObjectName.IsMatch(name);

    /// <summary>
    /// Doubling ']' keeps the identifier inside one bracketed name: "ix]a" becomes "[ix]]a]".
    /// </summary>
    private static string Bracket(string identifier) =>
        "[" + identifier.Replace("]", "]]") + "]";
}
