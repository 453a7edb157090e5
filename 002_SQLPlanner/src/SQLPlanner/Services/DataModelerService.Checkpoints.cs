/*
 * Restores a project's diagram model from a JSON snapshot and manages checkpoints that hold such
 * snapshots. A restore deserializes the JSON into a SnapModel and then, inside one transaction,
 * deletes the project's model rows with ClearProjectDeepAsync and reinserts them with
 * WriteSnapshotAsync, committing only after both finish. Saving a checkpoint captures the current
 * model through SnapshotProjectAsync and stores that JSON in a Diagram_Checkpoints row. Restoring
 * a checkpoint first saves an automatic checkpoint of the current state and then runs the same
 * project restore. Every public method catches and logs exceptions: the write operations report
 * failure through Success and Message, while the checkpoint list simply comes back with whatever
 * rows were read.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using System.Data;
using System.Text;
using System.Text.Json;

namespace SQLPlanner.Services;

// =============================================================================================
// File:        Services/DataModelerService.cs
// Role:        Full backup / restore and versioned checkpoints, stored in SQL Server through ADO.NET.
//
// Format:      A backup is one JSON document holding the whole model — every table, column, index, CHECK,
//              relationship, comment, subject area and view — keyed by the ORIGINAL ids. Keeping the old
//              ids is what makes relationships and subject-area memberships restorable: they are remapped
//              from old ids to the newly inserted ids as the rows go back in.
//              A checkpoint stores the same JSON, kept as a NVARCHAR(MAX) row in Diagram_Checkpoints.
// =============================================================================================

public partial class DataModelerService : IDataModelerService
{
    /// <summary>
    /// Replaces the whole model of projectId with the snapshot in json.
    /// </summary>
    public async Task<OperationResult> RestoreProjectAsync(int projectId, string json)
    {
        var r = new OperationResult();
        try
        {
            // A null or empty string, or JSON that deserializes to null, returns the "could not be
            // read" result before any connection is opened. Malformed JSON makes the deserializer
            // throw, so the catch below reports the parser's message instead.
            if (string.IsNullOrEmpty(json))
            {
                r.Success = false;
                r.Message = "Snapshot could not be read.";
                return r;
            }
            var snap = JsonSerializer.Deserialize<SnapModel>(json);
            if (snap == null)
            {
                r.Success = false;
                r.Message = "Snapshot could not be read.";
                return r;
            }
            using SqlConnection conn = Open();
            // The clear and the write share this transaction. If any insert throws, disposing the
            // uncommitted transaction rolls it back, so the project keeps its previous model
            // rather than ending up half emptied.
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            await ClearProjectDeepAsync(conn, tx, projectId);
            // Passing null as the domain map keeps each column's DomainID exactly as it is stored
            // in the snapshot.
            await WriteSnapshotAsync(conn, tx, projectId, snap, null);
            await tx.CommitAsync();
            r.Success = true;
            r.Message = "Restored.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error restoring project {ProjectId}.", projectId);
        }
        return r;
    }

    // Full write of a snapshot into a project. Used for both backup-restore and checkpoint-restore.
    // Caller is responsible for having emptied the project (or for the project being empty).
    private static async Task WriteSnapshotAsync(SqlConnection conn, SqlTransaction tx, int projectId, SnapModel snap, Dictionary<int,int>? domainMap)
    {
        // Tables are written first because every later insert needs their new ids. tMap and cMap
        // collect old-to-new ids so relationships and subject-area memberships can be rewired once
        // all tables exist. If the snapshot repeats an old id, the later entry overwrites the
        // earlier one in the map.
        var tMap = new Dictionary<int,int>(); // old table id → new
        var cMap = new Dictionary<int,int>(); // old column id → new

        foreach (var t in snap.Tables)
        {
            int newT;
            using (SqlCommand cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Tables (ProjectID, SchemaName, TableName, Definition, X_Position, Y_Position, BoxWidth)
                  OUTPUT INSERTED.TableID VALUES (@P,@S,@N,@D,@X,@Y,@W);", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                cmd.Parameters.Add("@S", SqlDbType.NVarChar, 256).Value = t.Schema;
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = t.Name;
                // A null or empty definition is stored as SQL NULL rather than as an empty string.
                cmd.Parameters.Add("@D", SqlDbType.NVarChar).Value = string.IsNullOrEmpty(t.Def) ? (object)DBNull.Value : t.Def!;
                cmd.Parameters.Add("@X", SqlDbType.Int).Value = t.X;
                cmd.Parameters.Add("@Y", SqlDbType.Int).Value = t.Y;
                cmd.Parameters.Add("@W", SqlDbType.Int).Value = t.W;
                // OUTPUT INSERTED.TableID returns the new identity value as a single scalar, which
                // is cast straight to int.
                newT = (int)(await cmd.ExecuteScalarAsync())!;
            }
            tMap[t.Id] = newT;

            // Columns are inserted in ascending Ord, so the new ColumnIDs follow the display
            // order. OrderBy is stable, so columns with equal Ord keep their snapshot order.
            var columnsByOrdinal = t.Cols.OrderBy(x => x.Ord);
            foreach (var c in columnsByOrdinal)
            {
                using SqlCommand cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrdinalPosition, DefaultValue, Description, DomainID, IsIdentity)
                      OUTPUT INSERTED.ColumnID VALUES (@T,@N,@D,@PK,@FK,@NU,@O,@DF,@DS,@DM,@ID);", conn, tx);
                cmd.Parameters.Add("@ID", SqlDbType.Bit).Value = c.Ident;
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = newT;
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = c.Name;
                // A column that has no type in the snapshot falls back to int.
                cmd.Parameters.Add("@D", SqlDbType.NVarChar, 256).Value = c.Type ?? "int";
                cmd.Parameters.Add("@PK", SqlDbType.Bit).Value = c.Pk;
                cmd.Parameters.Add("@FK", SqlDbType.Bit).Value = c.Fk;
                cmd.Parameters.Add("@NU", SqlDbType.Bit).Value = c.Nul;
                cmd.Parameters.Add("@O", SqlDbType.Int).Value = c.Ord;
                cmd.Parameters.Add("@DF", SqlDbType.NVarChar, 512).Value = string.IsNullOrEmpty(c.Defv) ? (object)DBNull.Value : c.Defv!;
                cmd.Parameters.Add("@DS", SqlDbType.NVarChar).Value = string.IsNullOrEmpty(c.Descr) ? (object)DBNull.Value : c.Descr!;
                // DomainID resolution works in three steps. With no Dom the value is NULL. With a
                // null domainMap the old id is kept. Otherwise the mapped id is used, and an id
                // missing from the map becomes NULL. Example: Dom=7 with map {7→42} writes 42, but
                // with map {3→9} it writes NULL.
                cmd.Parameters.Add("@DM", SqlDbType.Int).Value = c.Dom.HasValue
                    ? (domainMap == null ? (object)c.Dom.Value : domainMap.TryGetValue(c.Dom.Value, out var nd) ? (object)nd : DBNull.Value)
                    : DBNull.Value;
                // The new id is recorded so relationship endpoints can later be translated from
                // old column ids to new ones.
                cMap[c.Id] = (int)(await cmd.ExecuteScalarAsync())!;
            }

            // Index column lists and CHECK expressions are copied verbatim as text, so no id
            // remapping applies to them.
            foreach (var r in t.Idx)
            {
                using SqlCommand cmd = new SqlCommand("INSERT INTO dbo.Diagram_Indexes (TableID, IndexName, IsUnique, ColumnList) VALUES (@T,@N,@U,@C);", conn, tx);
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = newT;
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = r.Name;
                cmd.Parameters.Add("@U", SqlDbType.Bit).Value = r.Uniq;
                cmd.Parameters.Add("@C", SqlDbType.NVarChar, 1024).Value = r.Cols;
                await cmd.ExecuteNonQueryAsync();
            }
            foreach (var k in t.Chk)
            {
                using SqlCommand cmd = new SqlCommand("INSERT INTO dbo.Diagram_Checks (TableID, CheckName, Expression) VALUES (@T,@N,@E);", conn, tx);
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = newT;
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = k.Name;
                cmd.Parameters.Add("@E", SqlDbType.NVarChar, 2048).Value = k.Expr;
                await cmd.ExecuteNonQueryAsync();
            }
        }

        // Relationships — both tables must have been restored, otherwise the arrow is dropped.
        foreach (var r in snap.Rels)
        {
            if (!tMap.ContainsKey(r.Pt) || !tMap.ContainsKey(r.Ft)) continue;
            using SqlCommand cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Relationships
                      (ProjectID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, Cardinality, IsIdentifying, ConstraintName)
                  VALUES (@P,@Pt,@Ft,@Pc,@Fc,@Ca,@I,@Cn);", conn, tx);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            cmd.Parameters.Add("@Pt", SqlDbType.Int).Value = tMap[r.Pt];
            cmd.Parameters.Add("@Ft", SqlDbType.Int).Value = tMap[r.Ft];
            // A column endpoint that is absent or was not restored is written as NULL, while the
            // relationship itself is still kept because both tables exist. Example: Pc=15 with no
            // key 15 in cMap stores PrimaryColumnID as NULL.
            cmd.Parameters.Add("@Pc", SqlDbType.Int).Value = (r.Pc.HasValue && cMap.ContainsKey(r.Pc.Value)) ? (object)cMap[r.Pc.Value] : DBNull.Value;
            cmd.Parameters.Add("@Fc", SqlDbType.Int).Value = (r.Fc.HasValue && cMap.ContainsKey(r.Fc.Value)) ? (object)cMap[r.Fc.Value] : DBNull.Value;
            // A missing cardinality defaults to OneToMany, and a null constraint name becomes SQL
            // NULL.
            cmd.Parameters.Add("@Ca", SqlDbType.NVarChar, 32).Value = r.Card ?? "OneToMany";
            cmd.Parameters.Add("@I", SqlDbType.Bit).Value = r.Ident;
            cmd.Parameters.Add("@Cn", SqlDbType.NVarChar, 256).Value = (object?)r.Cn ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync();
        }

        // Comments and views carry no ids that other rows refer to, so they are inserted as they
        // are, without any mapping.
        foreach (var c in snap.Comments)
        {
            using SqlCommand cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Comments (ProjectID, CommentText, X_Position, Y_Position, BoxWidth, BoxHeight) VALUES (@P,@T,@X,@Y,@W,@H);", conn, tx);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            cmd.Parameters.Add("@T", SqlDbType.NVarChar).Value = c.Text;
            cmd.Parameters.Add("@X", SqlDbType.Int).Value = c.X;
            cmd.Parameters.Add("@Y", SqlDbType.Int).Value = c.Y;
            cmd.Parameters.Add("@W", SqlDbType.Int).Value = c.W;
            cmd.Parameters.Add("@H", SqlDbType.Int).Value = c.H;
            await cmd.ExecuteNonQueryAsync();
        }

        // Each subject area gets a new id from OUTPUT INSERTED.AreaID, and that id is used for its
        // membership rows.
        foreach (var a in snap.Areas)
        {
            int newA;
            using (SqlCommand cmd = new SqlCommand("INSERT INTO dbo.Diagram_SubjectAreas (ProjectID, AreaName) OUTPUT INSERTED.AreaID VALUES (@P,@N);", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = a.Name;
                newA = (int)(await cmd.ExecuteScalarAsync())!;
            }
            foreach (var tid in a.Tids)
            {
                // A membership that points at a table not written above is skipped silently, so an
                // area can come back with fewer tables, or none at all.
                if (!tMap.TryGetValue(tid, out var nt)) continue;
                using SqlCommand cmd = new SqlCommand("INSERT INTO dbo.Diagram_SubjectAreaTables (AreaID, TableID) VALUES (@A,@T);", conn, tx);
                cmd.Parameters.Add("@A", SqlDbType.Int).Value = newA;
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = nt;
                await cmd.ExecuteNonQueryAsync();
            }
        }

        foreach (var v in snap.Views)
        {
            using SqlCommand cmd = new SqlCommand("INSERT INTO dbo.Diagram_Views (ProjectID, SchemaName, ViewName, Definition, X_Position, Y_Position) VALUES (@P,@S,@N,@D,@X,@Y);", conn, tx);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            cmd.Parameters.Add("@S", SqlDbType.NVarChar, 256).Value = v.Schema;
            cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = v.Name;
            cmd.Parameters.Add("@D", SqlDbType.NVarChar).Value = v.Def;
            cmd.Parameters.Add("@X", SqlDbType.Int).Value = v.X;
            cmd.Parameters.Add("@Y", SqlDbType.Int).Value = v.Y;
            await cmd.ExecuteNonQueryAsync();
        }
    }

    // Deletes the whole model but keeps the project row.
    private static async Task ClearProjectDeepAsync(SqlConnection conn, SqlTransaction tx, int projectId)
    {
        // Order respects the foreign keys.
        string[] sql = {
            "DELETE m FROM dbo.Diagram_SubjectAreaTables m JOIN dbo.Diagram_SubjectAreas a ON a.AreaID=m.AreaID WHERE a.ProjectID=@P;",
            "DELETE FROM dbo.Diagram_SubjectAreas WHERE ProjectID=@P;",
            "DELETE FROM dbo.Diagram_Relationships WHERE ProjectID=@P;",
            "DELETE i FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID=i.TableID WHERE t.ProjectID=@P;",
            "DELETE k FROM dbo.Diagram_Checks k JOIN dbo.Diagram_Tables t ON t.TableID=k.TableID WHERE t.ProjectID=@P;",
            "DELETE c FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID WHERE t.ProjectID=@P;",
            "DELETE FROM dbo.Diagram_Views WHERE ProjectID=@P;",
            "DELETE FROM dbo.Diagram_Comments WHERE ProjectID=@P;",
            "DELETE FROM dbo.Diagram_Tables WHERE ProjectID=@P;",
        };
        // Each statement runs in the caller's transaction with the same @P value, so a failure
        // part way through leaves these deletions uncommitted along with everything else.
        // Diagram_Checkpoints is not in the list, so a project's checkpoints survive a restore.
        foreach (var q in sql)
        {
            using SqlCommand cmd = new SqlCommand(q, conn, tx);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Captures the current model as JSON and stores it as a new checkpoint row, returning the new
    /// CheckpointID in Id. A failed or empty capture stops before anything is inserted. The insert
    /// runs on its own connection without a transaction.
    /// </summary>
    public async Task<IdResult> SaveCheckpointAsync(int projectId, string label, string userId)
    {
        var r = new IdResult();
        try
        {
            var snapshot = await SnapshotProjectAsync(projectId);
            if (!snapshot.Success || string.IsNullOrEmpty(snapshot.Json))
            {
                r.Success = false;
                r.Message = "Could not capture the model: " + snapshot.Message;
                return r;
            }
            using SqlConnection conn = Open();
            using SqlCommand cmd = new SqlCommand(@"INSERT INTO dbo.Diagram_Checkpoints (ProjectID, Label, CreatedBy, CreatedDate, SnapshotJson)
                  OUTPUT INSERTED.CheckpointID VALUES (@P,@L,@U,GETDATE(),@J);", conn);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            // A blank or whitespace-only label becomes "Checkpoint " followed by the application
            // server's local time as year-month-day hour:minute. Any other label is trimmed.
            // CreatedDate, by contrast, comes from the database server's GETDATE().
            cmd.Parameters.Add("@L", SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(label)
                ? "Checkpoint " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                : label.Trim();
            // An empty user id is stored as NULL, and GetCheckpointsAsync turns it back into an
            // empty string through ISNULL.
            cmd.Parameters.Add("@U", SqlDbType.NVarChar, 128).Value = string.IsNullOrEmpty(userId) ? (object)DBNull.Value : userId;
            cmd.Parameters.Add("@J", SqlDbType.NVarChar).Value = snapshot.Json;
            r.Id = (int)(await cmd.ExecuteScalarAsync())!;
            r.Success = true;
            r.Message = "Checkpoint saved.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error saving checkpoint for project {ProjectId}.", projectId);
        }
        return r;
    }

    /// <summary>
    /// Lists the project's checkpoints newest first without loading their JSON. On an error it logs
    /// and returns whatever rows had been read so far.
    /// </summary>
    public async Task<List<CheckpointDto>> GetCheckpointsAsync(int projectId)
    {
        var list = new List<CheckpointDto>();
        try
        {
            using SqlConnection conn = Open();
            using SqlCommand cmd = new SqlCommand(@"SELECT CheckpointID, Label, ISNULL(CreatedBy,''), CreatedDate, ISNULL(DATALENGTH(SnapshotJson)/1024,0)
                    FROM dbo.Diagram_Checkpoints WHERE ProjectID=@P ORDER BY CreatedDate DESC;", conn);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            using SqlDataReader rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // DATALENGTH counts bytes and returns bigint for NVARCHAR(MAX), hence GetInt64. At
                // two bytes per character and with integer division, 3000 characters is 6000 bytes
                // and shows as 5 KB. Snapshots under 1024 bytes show as 0.
                list.Add(new CheckpointDto
                {
                    CheckpointID = rdr.GetInt32(0),
                    Label = rdr.GetString(1),
                    CreatedBy = rdr.GetString(2),
                    CreatedDate = rdr.GetDateTime(3).ToString("yyyy-MM-dd HH:mm"),
                    SizeKB = Convert.ToInt32(rdr.GetInt64(4))
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading checkpoints for project {ProjectId}.", projectId);
        }
        return list;
    }

    /// <summary>
    /// Restores a checkpoint by id in three steps: it reads the checkpoint's project, JSON and
    /// label, saves an automatic checkpoint of the current model, then runs RestoreProjectAsync.
    /// The reading connection is closed before either call, because each of them opens its own.
    /// </summary>
    public async Task<OperationResult> RestoreCheckpointAsync(int checkpointId)
    {
        var r = new OperationResult();
        try
        {
            int projectId = 0;
            string? json = null;
            string label = "";
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = new SqlCommand("SELECT ProjectID, SnapshotJson, Label FROM dbo.Diagram_Checkpoints WHERE CheckpointID=@C;", conn))
            {
                cmd.Parameters.Add("@C", SqlDbType.Int).Value = checkpointId;
                using SqlDataReader rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    projectId = rdr.GetInt32(0);
                    json = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                    label = rdr.GetString(2);
                }
            }
            // projectId stays 0 when no row matches, which is how a missing checkpoint is
            // detected. A row with NULL or empty JSON is treated the same way.
            if (projectId == 0 || string.IsNullOrEmpty(json))
            {
                r.Success = false;
                r.Message = "Checkpoint not found.";
                return r;
            }

            // Keep the current state first, so the restore itself can be undone.
            var saved = await SaveCheckpointAsync(projectId, "Auto: before restoring '" + label + "'", "");
            // If the safety checkpoint cannot be written, nothing is restored and its message is
            // passed back to the caller.
            if (!saved.Success)
            {
                r.Success = false;
                r.Message = saved.Message;
                return r;
            }
            // The automatic checkpoint is already committed at this point, so it remains even if
            // the restore below fails. Repeated restores therefore keep adding checkpoint rows.
            var restored = await RestoreProjectAsync(projectId, json);
            if (!restored.Success)
            {
                r.Success = false;
                r.Message = restored.Message;
                return r;
            }
            r.Success = true;
            r.Message = "Restored checkpoint '" + label + "'.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error restoring checkpoint {CheckpointId}.", checkpointId);
        }
        return r;
    }

    public async Task<OperationResult> DeleteCheckpointAsync(int checkpointId)
    {
        var r = new OperationResult();
        try
        {
            using SqlConnection conn = Open();
            using SqlCommand cmd = new SqlCommand("DELETE FROM dbo.Diagram_Checkpoints WHERE CheckpointID=@C;", conn);
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = checkpointId;
            // Deleting an unknown id is not an error: Success is true and Updated is 0. A caller
            // that needs to know whether a row existed must check Updated.
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Checkpoint deleted.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error deleting checkpoint {CheckpointId}.", checkpointId);
        }
        return r;
    }

    /// <summary>
    /// Replaces every character that is not a Unicode letter or digit with an underscore, so the
    /// length stays the same and accented letters are kept. Null or empty input gives "model".
    /// Example: "Sales DB v2" becomes "Sales_DB_v2".
    /// </summary>
    private static string SafeFileName(string s)
    {
        if (string.IsNullOrEmpty(s)) return "model";
        var sb = new StringBuilder();
        foreach (var ch in s)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.ToString();
    }
}
