/*
 * Stores and loads data-model diagrams (projects, tables, columns, relationships and free-text
 * comments) in SQL Server tables reached through one configured connection string. Every method
 * opens its own short-lived connection through Open, which on first use adds the IsIdentity column
 * to Diagram_Columns if it is missing. A static flag shared by all instances makes sure that check
 * runs only once, whether it succeeds or fails. Public methods never throw: they catch every
 * exception, log it, and report it through the result's Success and Message, or return whatever
 * list or diagram was built so far. Changes that touch several rows (saving the layout, deleting a
 * project or table) run in one transaction on one connection, so they commit or roll back
 * together.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using SQLPlanner.Modeling;

namespace SQLPlanner.Services;

/// <summary>
/// Connects the swimlane diagramming design (v5) to this app's own Data Modeler tables
/// (Diagram_Projects, Diagram_Tables, Diagram_Columns, Diagram_Relationships, Diagram_Comments),
/// which already live in the app's connection database. No external database is required.
/// </summary>
public partial class DataModelerService : IDataModelerService
{
    /// <summary>
    /// Taken from the "SQLPlanner_Compact_DB" connection string. The constructor throws when that
    /// setting is missing, so this value is never null after construction.
    /// </summary>
    private readonly string _cs;
    private readonly ILogger<DataModelerService> _logger;

    private const RegexOptions RxI = RegexOptions.IgnoreCase;
    private const RegexOptions RxIS = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string ModelFileFormat = "SQLPlanner.DataModel";

    public DataModelerService(IConfiguration configuration, ILogger<DataModelerService> logger)
    {
        // Throwing here means a missing setting shows up when the service is created, not on the
        // first query.
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _logger = logger;
    }

    /// <summary>
    /// Returns an already opened connection, and the caller owns and disposes it. The schema check
    /// runs before the connection is returned, so no query can run ahead of the IsIdentity upgrade
    /// attempt.
    /// </summary>
    private SqlConnection Open()
    {
        var conn = new SqlConnection(_cs);
        conn.Open();
        // A quick test without the lock. EnsureRepositorySchema tests the flag again under the
        // lock, so the upgrade runs at most once even when several requests open connections at
        // the same moment.
        if (!_schemaChecked)
        {
            EnsureRepositorySchema(conn);
        }

        return conn;
    }

    /// <summary>
    /// Static, so it is shared by every instance in the process and the upgrade is tried once per
    /// process, not once per request scope. Volatile, so a write by one thread is seen by the
    /// unlocked read in Open on other threads.
    /// </summary>
    private static volatile bool _schemaChecked;

    /// <summary>Garanterar att identitetsflaggan finns på tabellen Diagram_Columns.</summary>
    private void EnsureRepositorySchema(SqlConnection conn)
    {
        lock (_schemaLock)
        {
            // Another thread may have finished the upgrade while this one waited for the lock, so
            // the flag is checked again here.
            if (_schemaChecked)
            {
                return;
            }

            try
            {
                // COL_LENGTH returns NULL only when the column does not exist, so the ALTER runs
                // just once per database. The DEFAULT (0) fills existing rows, which lets the new
                // NOT NULL column be added to a table that already has data.
                using var cmd = new SqlCommand(
                    @"IF COL_LENGTH(N'dbo.Diagram_Columns', N'IsIdentity') IS NULL
                          ALTER TABLE dbo.Diagram_Columns ADD IsIdentity bit NOT NULL
                              CONSTRAINT DF_Diagram_Columns_IsIdentity DEFAULT (0);",
                    conn);
                cmd.ExecuteNonQuery();
                _schemaChecked = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Data Modeler repository upgrade (Diagram_Columns.IsIdentity) failed.");
                // Setting the flag even on failure means a failing upgrade is tried once and then
                // only appears in the log. Later reads of IsIdentity in GetDiagramAsync still
                // depend on the column being there.
                _schemaChecked = true; // försök inte om och om igen
            }
        }
    }

    /// <summary>All v5 swimlane-designs, newest first — own and shared (null owner).</summary>
    public async Task<List<ProjectInfo>> ListProjectsAsync(string? userId)
    {
        // Any failure is caught below, so callers can get an empty list or a partly filled one,
        // never an exception.
        var list = new List<ProjectInfo>();
        try
        {
            using var conn = Open();
            // The owner match strips single-quote characters from the stored OwnerUserId before
            // comparing it. Rows with a NULL owner are shared and show up for everyone. Style 120
            // formats ModifiedDate as "yyyy-mm-dd hh:mi:ss", which is exactly 19 characters.
            // ProjectID DESC breaks ties between rows with the same ModifiedDate.
            using var cmd = new SqlCommand(
                @"SELECT p.ProjectID, p.ProjectName, p.DBType,
                         CONVERT(varchar(19), p.ModifiedDate, 120) AS Modified,
                         (SELECT COUNT(1) FROM dbo.Diagram_Tables t WHERE t.ProjectID = p.ProjectID) AS Tables
                    FROM dbo.Diagram_Projects p
                   WHERE (REPLACE(p.OwnerUserId, '''', '') = @U OR p.OwnerUserId IS NULL)
                   ORDER BY p.ModifiedDate DESC, p.ProjectID DESC;", conn);
            // A null userId is sent as DBNull. The equality test then never matches, so only
            // unowned (NULL-owner) projects are returned.
            cmd.Parameters.Add("@U", System.Data.SqlDbType.NVarChar, 128).Value = (object?)userId ?? DBNull.Value;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // DBType holds the DbEngineId (SqlServer/MySql/PostgreSql); without a value SQL Server applies.
                list.Add(new ProjectInfo
                {
                    ProjectID = rdr.GetInt32(0),
                    ProjectName = rdr.GetString(1),
                    DBType = rdr.IsDBNull(2) ? "SqlServer" : rdr.GetString(2),
                    ModifiedDate = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                    TableCount = rdr.GetInt32(4)
                });
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error listing Data Modeler projects."); }
        return list;
    }

    // ==================================================================
    // v5 — Projects
    // ==================================================================
    public async Task<IdResult> CreateProjectAsync(string? projectName, string userId, string? dbType = null)
    {
        // Id keeps its default value unless the insert succeeds.
        var r = new IdResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                @"INSERT INTO dbo.Diagram_Projects (ProjectName, DBType, OwnerUserId, CreatedDate, ModifiedDate)
                  OUTPUT INSERTED.ProjectID
                  VALUES (@N, @T, @U, SYSUTCDATETIME(), SYSUTCDATETIME());", conn);
            // A blank or whitespace-only name becomes "New Model". Any other name is trimmed
            // before it is stored.
            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 400).Value = string.IsNullOrWhiteSpace(projectName) ? "New Model" : projectName.Trim();
            // Målplattformen: den valda motorns INTERNA id (SqlServer/MySql/PostgreSql) — namn i gränssnittet kan ändras utan att befintliga modeller förlorar sin dialekt.
            cmd.Parameters.Add("@T", System.Data.SqlDbType.NVarChar, 100).Value = DbEngineCatalog.Get(dbType).Id;
            cmd.Parameters.Add("@U", System.Data.SqlDbType.NVarChar, 128).Value = (object?)userId ?? DBNull.Value;
            // OUTPUT INSERTED.ProjectID returns the new identity value as the single scalar, which
            // is cast straight to int.
            r.Id = (int)(await cmd.ExecuteScalarAsync())!;
            r.Success = true;
            r.Message = "Project created.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error creating Data Modeler project.");
        }
        return r;
    }

    /// <summary>Deletes the project and everything in it (tables, columns, relationships, comments).</summary>
    public async Task<OperationResult> DeleteProjectAsync(int projectId, string? userId)
    {
        var r = new OperationResult();
        try
        {
            // Uppgifter är personliga men dela OK: modellen måste vara ägarens eller omärkt.
            if (!await UserOwnsProjectAsync(projectId, userId))
            {
                r.Success = false;
                r.Message = "You can only delete your own models.";
                return r;
            }

            using var conn = Open();
            // The cast is needed because BeginTransactionAsync returns the base DbTransaction
            // type. Passing conn and tx to DeleteProjectCoreAsync keeps all its deletes in this
            // one transaction. If anything throws before CommitAsync, disposing the uncommitted
            // transaction rolls it back.
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            await DeleteProjectCoreAsync(conn, tx, projectId);

            await tx.CommitAsync();
            // Always 1 on success, not the number of rows removed.
            r.Updated = 1;
            r.Success = true;
            r.Message = "Model deleted.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error deleting Data Modeler project {ProjectId}.", projectId);
        }
        return r;
    }

    public async Task<OperationResult> UpdateProjectAsync(int projectId, string? projectName, string? dbType)
    {
        var r = new OperationResult();
        try
        {
            // Projektnamnet får INTE klippas tyst. 400 är kolumnens faktiska gräns.
            var name = (projectName ?? "").Trim();
            // A name that is empty after trimming is rejected before any connection is opened.
            if (name.Length == 0)
            {
                r.Message = "Enter a model name.";
                return r;
            }

            // A name over the limit is refused instead of being cut down by the NVarChar(400)
            // parameter. For example, 401 characters gets this message, while exactly 400 passes.
            if (name.Length > 400)
            {
                r.Message = "The model name is longer than 400 characters.";
                return r;
            }

            const int NameMax = 400;
            // The stored value is the engine's Id. Its DisplayName is used only in the success
            // message.
            var engine = SQLPlanner.Modeling.DbEngineCatalog.Get(dbType);
            using var conn = Open();
            using var cmd = new SqlCommand(
                @"UPDATE dbo.Diagram_Projects SET ProjectName = @N, DBType = @T, ModifiedDate = SYSUTCDATETIME() WHERE ProjectID = @P;", conn);
            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, NameMax).Value = (object?)name ?? DBNull.Value;
            // Motorns interna id lagras, inte visningsnamnet.
            cmd.Parameters.Add("@T", System.Data.SqlDbType.NVarChar, 100).Value = engine.Id;
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            // Zero rows affected means no project has this ProjectID. No ownership check is made
            // here.
            r.Success = r.Updated > 0;
            r.Message = r.Success ? $"Model saved (target engine: {engine.DisplayName})." : "Model not found.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error updating project {ProjectId}.", projectId);
        }
        return r;
    }

    private async Task<bool> UserOwnsProjectAsync(int projectId, string? userId)
    {
        using var conn = Open();
        using var cmd = new SqlCommand(
            @"SELECT COUNT(1) FROM dbo.Diagram_Projects
               WHERE ProjectID = @P AND (REPLACE(OwnerUserId, '''', '') = @U OR OwnerUserId IS NULL);", conn);
        cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
        cmd.Parameters.Add("@U", System.Data.SqlDbType.NVarChar, 128).Value = (object?)userId ?? DBNull.Value;
        return (int)(await cmd.ExecuteScalarAsync())! > 0;
    }

    // ==================================================================
    // v5 — Diagram (model persistence)
    // ==================================================================
    public async Task<DiagramDto> GetDiagramAsync(int projectId)
    {
        // Returned even when the project row does not exist or an error happens part-way. The
        // caller then gets default header values and whatever collections were filled before the
        // failure.
        var diagram = new DiagramDto();
        // Maps TableID to its DTO, so the single column query below can attach each column to its
        // table in one pass.
        var tableIndex = new Dictionary<int, TableDto>();
        try
        {
            using var conn = Open();

            using (var cmd = new SqlCommand("SELECT ProjectName, DBType FROM dbo.Diagram_Projects WHERE ProjectID = @P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                // When no project row matches, the header fields keep their defaults, but the
                // queries below still run and simply return no rows.
                if (await rdr.ReadAsync())
                {
                    // A NULL DBType is passed to the catalog as null. The catalog's Id is stored
                    // back, so DBType always holds the catalog's canonical form.
                    var engine = SQLPlanner.Modeling.DbEngineCatalog.Get(rdr.IsDBNull(1) ? null : rdr.GetString(1));
                    diagram.ProjectID = projectId;
                    diagram.ProjectName = rdr.GetString(0);
                    diagram.DBType = engine.Id;
                    diagram.DBTypeName = engine.DisplayName;
                }
            }

            // Each reader is disposed at the end of its using block before the next command runs.
            // SqlClient allows only one open reader per connection unless MARS is enabled.
            using (var cmd = new SqlCommand(
                @"SELECT TableID, SchemaName, TableName, X_Position, Y_Position, BoxWidth
                    FROM dbo.Diagram_Tables WHERE ProjectID = @P ORDER BY SchemaName, TableName;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var t = new TableDto
                    {
                        TableID = rdr.GetInt32(0),
                        SchemaName = rdr.GetString(1),
                        TableName = rdr.GetString(2),
                        X_Position = rdr.GetInt32(3),
                        Y_Position = rdr.GetInt32(4),
                        BoxWidth = rdr.GetInt32(5)
                    };
                    diagram.Tables.Add(t);
                    tableIndex[t.TableID] = t;
                }
            }

            // Sorting by TableID and then OrdinalPosition makes each table's Columns list fill in
            // ordinal order.
            using (var cmd = new SqlCommand(
                @"SELECT c.ColumnID, c.TableID, c.ColumnName, c.DataType, c.IsPrimaryKey, c.IsForeignKey, c.IsNullable, c.IsIdentity
                    FROM dbo.Diagram_Columns c
                    JOIN dbo.Diagram_Tables t ON c.TableID = t.TableID
                   WHERE t.ProjectID = @P
                   ORDER BY c.TableID, c.OrdinalPosition;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var tableId = rdr.GetInt32(1);
                    // The join already limits rows to this project's tables, so every row normally
                    // finds its table. Rows that do not are skipped.
                    if (tableIndex.TryGetValue(tableId, out var t))
                    {
                        t.Columns.Add(new ColumnDto
                        {
                            ColumnID = rdr.GetInt32(0),
                            ColumnName = rdr.GetString(2),
                            DataType = rdr.GetString(3),
                            IsPrimaryKey = rdr.GetBoolean(4),
                            IsForeignKey = rdr.GetBoolean(5),
                            IsNullable = rdr.GetBoolean(6),
                            IsIdentity = rdr.GetBoolean(7)
                        });
                    }
                }
            }

            using (var cmd = new SqlCommand(
                @"SELECT RelID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, IsIdentifying, ConstraintName, ISNULL(Cardinality,'OneToMany')
                    FROM dbo.Diagram_Relationships WHERE ProjectID = @P ORDER BY RelID;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    diagram.Relationships.Add(new RelationshipDto
                    {
                        RelID = rdr.GetInt32(0),
                        PrimaryTableID = rdr.GetInt32(1),
                        ForeignTableID = rdr.GetInt32(2),
                        PrimaryColumnID = rdr.IsDBNull(3) ? null : rdr.GetInt32(3),
                        ForeignColumnID = rdr.IsDBNull(4) ? null : rdr.GetInt32(4),
                        IsIdentifying = rdr.GetBoolean(5),
                        ConstraintName = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                        Cardinality = rdr.GetString(7)
                    });
                }
            }

            using (var cmd = new SqlCommand(
                @"SELECT CommentID, CommentText, X_Position, Y_Position, ISNULL(BoxWidth,200), ISNULL(BoxHeight,100)
                    FROM dbo.Diagram_Comments WHERE ProjectID = @P;", conn))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    diagram.Comments.Add(new CommentDto
                    {
                        CommentID = rdr.GetInt32(0),
                        CommentText = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        X_Position = rdr.GetInt32(2),
                        Y_Position = rdr.GetInt32(3),
                        BoxWidth = rdr.GetInt32(4),
                        BoxHeight = rdr.GetInt32(5)
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading Data Modeler diagram {ProjectId}.", projectId);
        }

        return diagram;
    }

    public async Task<OperationResult> SaveLayoutAsync(int projectId, List<TablePositionDto> positions)
    {
        var result = new OperationResult();
        // An empty list returns success without opening a connection, so the project's
        // ModifiedDate is left unchanged.
        if (positions.Count == 0)
        {
            result.Success = true;
            result.Message = "Nothing to save.";
            return result;
        }

        try
        {
            using var conn = Open();
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

            // One command is built once, and only its parameter values change on each pass through
            // the loop.
            using (var cmd = new SqlCommand(
                @"UPDATE dbo.Diagram_Tables SET X_Position = @X, Y_Position = @Y
                   WHERE TableID = @TableID AND ProjectID = @ProjectID;", conn, tx))
            {
                cmd.Parameters.Add("@X", System.Data.SqlDbType.Int);
                cmd.Parameters.Add("@Y", System.Data.SqlDbType.Int);
                cmd.Parameters.Add("@TableID", System.Data.SqlDbType.Int);
                cmd.Parameters.Add("@ProjectID", System.Data.SqlDbType.Int).Value = projectId;

                foreach (var pos in positions)
                {
                    cmd.Parameters["@X"].Value = pos.X;
                    cmd.Parameters["@Y"].Value = pos.Y;
                    cmd.Parameters["@TableID"].Value = pos.TableId;
                    result.Updated += await cmd.ExecuteNonQueryAsync();
                }
            }

            // Stamped in the same transaction as the moves, so ListProjectsAsync's newest-first
            // order reflects layout edits.
            using (var cmd = new SqlCommand("UPDATE dbo.Diagram_Projects SET ModifiedDate = SYSUTCDATETIME() WHERE ProjectID = @P;", conn, tx))
            {
                cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                await cmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
            result.Success = true;
            result.Message = "Layout saved.";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            _logger.LogError(ex, "Error saving Data Modeler layout.");
        }
        return result;
    }

    public async Task<IdResult> AddTableAsync(int projectId, string? schemaName, string? tableName, int x, int y)
    {
        var r = new IdResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                @"INSERT INTO dbo.Diagram_Tables (ProjectID, SchemaName, TableName, X_Position, Y_Position)
                  OUTPUT INSERTED.TableID
                  VALUES (@P, @S, @N, @X, @Y);", conn);
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            // A blank schema becomes "dbo" and a blank table name becomes "NewTable". BoxWidth is
            // not given, so it takes whatever the table's column default is.
            cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName;
            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(tableName) ? "NewTable" : tableName;
            cmd.Parameters.Add("@X", System.Data.SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", System.Data.SqlDbType.Int).Value = y;
            r.Id = (int)(await cmd.ExecuteScalarAsync())!;
            r.Success = true;
            r.Message = "Table added.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error adding table.");
        }
        return r;
    }

    public async Task<OperationResult> UpdateTableAsync(int tableId, string? schemaName, string? tableName)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                "UPDATE dbo.Diagram_Tables SET SchemaName = @S, TableName = @N WHERE TableID = @T;", conn);
            cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName;
            cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 128).Value = tableName;
            cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = tableId;
            // Success is reported even when no row matched; Updated is 0 in that case.
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Table updated.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error updating table {TableId}.", tableId);
        }
        return r;
    }

    /// <summary>Deletes the table together with its columns, relationships and comments.</summary>
    public async Task<OperationResult> DeleteTableAsync(int tableId)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

            // Tabellens projekt hämtas före borttagningen
            var head = await TableHeadAsync(conn, tx, tableId);

            await DeleteTableCoreAsync(conn, tx, tableId);

            if (head is not null)
            {
                // Item1 of the head is passed to StampProjectAsync inside the transaction, so the
                // stamp commits or rolls back together with the delete.
                await StampProjectAsync(conn, tx, head.Value.Item1);
            }

            await tx.CommitAsync();
            // Reports 1 only when the table was found before the delete, and 0 for an unknown id,
            // which still counts as success.
            r.Updated = head is not null ? 1 : 0;
            r.Success = true;
            r.Message = "Table deleted.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error deleting table {TableId}.", tableId);
        }
        return r;
    }
}
