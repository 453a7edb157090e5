/*
 * Builds an in-memory model of a diagram project from the Diagram_* tables, checks it against the
 * identifier limit of the project's target engine, and returns one sorted list of issues. It also
 * reads and writes the project's comment notes and groups. In ValidateModelAsync the
 * table-and-column query has to run first: the dictionaries it fills tie the later index, check
 * and relationship rows to their tables and columns. Every method opens its own connection with
 * the class's Open, catches any exception, logs it through _logger, and reports failure in its
 * result object instead of throwing.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Modeling;

namespace SQLPlanner.Services;

public partial class DataModelerService : IDataModelerService
{
    /// <summary>
    /// Success is set to true whenever loading and validation finish, even when errors are found.
    /// It is false only when an exception is caught, and then Message carries the exception text.
    /// Callers must read Issues to learn whether the model is valid.
    /// </summary>
    public async Task<ValidationResult> ValidateModelAsync(int projectId)
    {
        var result = new ValidationResult();
        try
        {
            // Assemble the in-memory model from the project tables
            var model = new ModelSchema();
            // Keyed by TableID so the later queries can attach indexes, checks and foreign keys to
            // the right table. Rows whose TableID is not in this map are skipped.
            var byId = new Dictionary<int, ModelTable>();
            // Keyed by ColumnID. Relationships store column ids, so this map lets them find both
            // the column and the table that owns it.
            var colById = new Dictionary<int, (ModelTable tbl, ModelColumn col)>();

            using (var conn = Open())
            {
                using (var cmd = new SqlCommand("SELECT DBType FROM dbo.Diagram_Projects WHERE ProjectID = @P;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    // A missing project row or a NULL DBType becomes null after the `as string`,
                    // so the model falls back to "SqlServer".
                    model.DbType = await cmd.ExecuteScalarAsync() as string ?? "SqlServer";
                }

                // The LEFT JOIN keeps tables that have no columns: such a table comes back as one
                // row with NULL column fields. The ORDER BY puts each table's rows together and
                // its columns in ordinal order.
                using (var cmd = new SqlCommand(@"SELECT t.TableID, t.SchemaName, t.TableName,
                         c.ColumnID, c.ColumnName, c.DataType, c.IsPrimaryKey, c.IsNullable, c.OrdinalPosition, c.IsIdentity
                    FROM dbo.Diagram_Tables t
                    LEFT JOIN dbo.Diagram_Columns c ON c.TableID = t.TableID
                   WHERE t.ProjectID = @P
                   ORDER BY t.TableID, c.OrdinalPosition;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            int tid = rdr.GetInt32(0);
                            // A table comes back once per column, so the ModelTable is created
                            // only on its first row.
                            if (!byId.TryGetValue(tid, out var mt))
                            {
                                mt = new ModelTable { Schema = rdr.GetString(1), Name = rdr.GetString(2) };
                                byId[tid] = mt;
                                model.Tables.Add(mt);
                            }
                            // A NULL ColumnID is the placeholder row for a table with no columns.
                            // The table stays in the model with an empty Columns list.
                            if (!rdr.IsDBNull(3))
                            {
                                var col = new ModelColumn
                                {
                                    Name = rdr.GetString(4),
                                    DataType = rdr.GetString(5),
                                    IsPrimaryKey = rdr.GetBoolean(6),
                                    IsNullable = rdr.GetBoolean(7),
                                    Ordinal = rdr.GetInt32(8),
                                    IsIdentity = rdr.GetBoolean(9),
                                };
                                mt.Columns.Add(col);
                                colById[rdr.GetInt32(3)] = (mt, col);
                            }
                        }
                    }
                }

                // A NULL ColumnList becomes '', so the split below gives an empty column list
                // rather than failing.
                using (var cmd = new SqlCommand(@"SELECT i.TableID, i.IndexName, i.IsUnique, ISNULL(i.ColumnList,'')
                    FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID = i.TableID WHERE t.ProjectID = @P;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                            if (byId.TryGetValue(rdr.GetInt32(0), out var mt))
                                mt.Indexes.Add(new ModelIndex
                                {
                                    Name = rdr.GetString(1),
                                    IsUnique = rdr.GetBoolean(2),
                                    Columns = rdr.GetString(3).Split(',')
                                        .Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
                                });
                }

                // A NULL check expression is passed to the model as an empty string.
                using (var cmd = new SqlCommand(@"SELECT k.TableID, k.CheckName, ISNULL(k.Expression,'')
                    FROM dbo.Diagram_Checks k JOIN dbo.Diagram_Tables t ON t.TableID = k.TableID WHERE t.ProjectID = @P;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                            if (byId.TryGetValue(rdr.GetInt32(0), out var mt))
                                mt.Checks.Add(new ModelCheck
                                {
                                    Name = rdr.GetString(1),
                                    Expression = rdr.GetString(2),
                                });
                }

                // Views attach to the model directly, not to a table. A NULL schema is treated as
                // "dbo".
                using (var cmd = new SqlCommand(
                    "SELECT SchemaName, ViewName, ISNULL(Definition,'') FROM dbo.Diagram_Views WHERE ProjectID = @P;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                            model.Views.Add(new ModelView
                            {
                                Schema = rdr.IsDBNull(0) ? "dbo" : rdr.GetString(0),
                                Name = rdr.GetString(1),
                                Definition = rdr.GetString(2),
                            });
                }

                // Foreign keys, rebuilt from the relationships with their column mapping.
                // A relationship with no mapping becomes a validation issue below.
                var extra = new List<ValidationIssue>();
                // Groups relationship rows into a single ModelForeignKey. Several rows with the
                // same table pair and constraint name form one composite key. Keys compare
                // case-insensitively.
                var fkByKey = new Dictionary<string, ModelForeignKey>(StringComparer.OrdinalIgnoreCase);
                // For each constraint name, records the "primaryId|foreignId" pair it was last
                // seen on. Names compare case-insensitively, so "FK_A" and "fk_a" count as the
                // same name.
                var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // ISNULL turns an unmapped column id into 0, which is tested below. ORDER BY RelID
                // fixes the column order inside composite keys and the order in which issues are
                // found.
                using (var cmd = new SqlCommand(@"SELECT RelID, PrimaryTableID, ForeignTableID, ISNULL(PrimaryColumnID,0), ISNULL(ForeignColumnID,0), ConstraintName
                    FROM dbo.Diagram_Relationships WHERE ProjectID = @P ORDER BY RelID;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using (var rdr = await cmd.ExecuteReaderAsync())
                        while (await rdr.ReadAsync())
                        {
                            int relId = rdr.GetInt32(0);
                            int pTbl = rdr.GetInt32(1), fTbl = rdr.GetInt32(2);
                            int pCol = rdr.GetInt32(3), fCol = rdr.GetInt32(4);
                            string? cname = rdr.IsDBNull(5) ? null : rdr.GetString(5);
                            // If either table is not among this project's loaded tables, the row
                            // is reported as an Error and left out of the model. With no
                            // constraint name, the target falls back to "relationship #" plus the
                            // id.
                            if (!byId.TryGetValue(pTbl, out var primary) || !byId.TryGetValue(fTbl, out var foreign))
                            {
                                extra.Add(new ValidationIssue
                                {
                                    Severity = "Error",
                                    Target = cname ?? "relationship #" + relId,
                                    Message = "Relationship points at a table that no longer exists. Delete it.",
                                });
                                continue;
                            }
                            string target = foreign.FullName + " / " + (cname ?? "FK to " + primary.Name);
                            // A 0 column id means the side was never mapped. The row becomes a
                            // Warning and adds no foreign key to the model.
                            if (pCol == 0 || fCol == 0)
                            {
                                extra.Add(new ValidationIssue
                                {
                                    Severity = "Warning",
                                    Target = target,
                                    Message = "Relationship has no key columns mapped; Generate DDL will guess them. Double-click the line to map the columns.",
                                });
                                continue;
                            }
                            // Both columns must exist, and each must belong to the table on its
                            // side of the relationship. This is checked by comparing ModelTable
                            // instances. Otherwise the row is an Error and is skipped.
                            if (!colById.TryGetValue(pCol, out var pc) || !colById.TryGetValue(fCol, out var fc2)
                                || pc.tbl != primary || fc2.tbl != foreign)
                            {
                                extra.Add(new ValidationIssue
                                {
                                    Severity = "Error",
                                    Target = target,
                                    Message = "Relationship maps a column that is missing or belongs to another table. Edit or delete the relationship.",
                                });
                                continue;
                            }
                            // Same constraint name used for different table pairs is an error.
                            string groupKey = cname != null ? pTbl + "|" + fTbl + "|" + cname : "rel#" + relId;
                            // The name is reported as a duplicate when the pair it was last
                            // recorded for differs from this row's pair. The row is still added
                            // below under its own groupKey.
                            if (cname != null && names.TryGetValue(cname, out var owner) && owner != (pTbl + "|" + fTbl))
                                extra.Add(new ValidationIssue
                                {
                                    Severity = "Error",
                                    Target = target,
                                    Message = "Constraint name '" + cname + "' is used by more than one foreign key.",
                                });
                            // Overwrites the owner, so later rows are compared with the most
                            // recent pair that used this name.
                            if (cname != null) names[cname] = pTbl + "|" + fTbl;
                            if (!fkByKey.TryGetValue(groupKey, out var fk))
                            {
                                fk = new ModelForeignKey { Name = cname, RefSchema = primary.Schema, RefTable = primary.Name };
                                fkByKey[groupKey] = fk;
                                foreign.ForeignKeys.Add(fk);
                            }
                            // Columns and RefColumns grow together, so position i in each list
                            // forms one column pair of the key.
                            fk.Columns.Add(fc2.col.Name);       // source: the FK side
                            fk.RefColumns.Add(pc.col.Name);     // referenced: the PK side
                        }
                }

                // Identifier limit depends on the engine the project targets.
                string family = DbEngineCatalog.FamilyOf(model.DbType);
                // Oracle projects get 30, PostgreSql 63, MySql 64, and every other family 128. The
                // limit is passed to the validator.
                int limit = family == "Oracle" ? 30 : family == "PostgreSql" ? 63 : family == "MySql" ? 64 : 128;
                // ModelValidator checks the assembled model against the limit. Relationship
                // problems found while loading are kept apart in extra and merged afterwards.
                var issues = ModelValidator.Validate(model, limit);

                // Validator issues are copied into ValidationIssue and joined with the loading
                // issues. Errors sort first, then issues are ordered by target name. Issues with
                // equal keys keep their earlier order, since LINQ ordering is stable.
                result.Issues = issues
                    .Select(i => new ValidationIssue { Severity = i.Severity, Target = i.Target, Message = i.Message })
                    .Concat(extra)
                    .OrderBy(i => i.Severity == "Error" ? 0 : 1)
                    .ThenBy(i => i.Target)
                    .ToList();

                result.Success = true;
                int errors = result.Issues.Count(i => i.Severity == "Error");
                // Any severity other than "Error" is counted as a warning. For example, 3 issues
                // of which 2 are errors give "2 error(s), 1 warning(s).". With no issues, the
                // message names the table count and the engine's display name.
                result.Message = result.Issues.Count == 0
                    ? "No issues found (" + model.Tables.Count + " table(s) checked against " + DbEngineCatalog.Get(model.DbType).DisplayName + " rules)."
                    : errors + " error(s), " + (result.Issues.Count - errors) + " warning(s).";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            _logger.LogError(ex, "Error validating project {ProjectId}.", projectId);
        }
        return result;
    }

    // ========== COMMENTS / NOTES ==========
    public async Task<IdResult> AddCommentAsync(int projectId, string text, int x, int y)
    {
        // Inserts a note box with a fixed 200×100 size and the current server time. The new
        // CommentID comes back through OUTPUT INSERTED and is returned in Id.
        var r = new IdResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                @"INSERT INTO dbo.Diagram_Comments (ProjectID, CommentText, X_Position, Y_Position, BoxWidth, BoxHeight, CreatedDate)
                  OUTPUT INSERTED.CommentID
                  VALUES (@P, @TX, @X, @Y, 200, 100, GETDATE());", conn);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            // Null or empty text is stored as "New note". Whitespace-only text is stored as given.
            cmd.Parameters.Add("@TX", SqlDbType.NVarChar).Value = string.IsNullOrEmpty(text) ? "New note" : text;
            cmd.Parameters.Add("@X", SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", SqlDbType.Int).Value = y;
            r.Id = (int)await cmd.ExecuteScalarAsync();
            r.Success = true;
            r.Message = "Comment added.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error adding comment.");
        }
        return r;
    }

    /// <summary>
    /// Replaces the text, position and size of one note. Updated holds the number of rows affected,
    /// so an unknown id gives 0 while Success is still true.
    /// </summary>
    public async Task<OperationResult> UpdateCommentAsync(int commentId, string text, int x, int y, int width, int height)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                @"UPDATE dbo.Diagram_Comments SET CommentText=@TX, X_Position=@X, Y_Position=@Y, BoxWidth=@W, BoxHeight=@H
                   WHERE CommentID=@C;", conn);
            // Null text is stored as an empty string; unlike AddCommentAsync, no "New note"
            // default is used.
            cmd.Parameters.Add("@TX", SqlDbType.NVarChar).Value = text ?? "";
            cmd.Parameters.Add("@X", SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", SqlDbType.Int).Value = y;
            // A width or height of zero or less falls back to 200 or 100, the same box size that
            // AddCommentAsync inserts.
            cmd.Parameters.Add("@W", SqlDbType.Int).Value = width <= 0 ? 200 : width;
            cmd.Parameters.Add("@H", SqlDbType.Int).Value = height <= 0 ? 100 : height;
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = commentId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Comment updated.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error updating comment {CommentId}.", commentId);
        }
        return r;
    }

    /// <summary>
    /// Updated is 0 when no note has this id. Success is still true in that case.
    /// </summary>
    public async Task<OperationResult> DeleteCommentAsync(int commentId)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand("DELETE FROM dbo.Diagram_Comments WHERE CommentID=@C;", conn);
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = commentId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Comment deleted.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error deleting comment {CommentId}.", commentId);
        }
        return r;
    }

    // ========== GROUPS ==========
    public async Task<List<GroupDto>> GetGroupsAsync(int projectId)
    {
        // The list is returned even when the query fails. The caller then gets an empty or partly
        // filled list, and the error appears only in the log.
        var list = new List<GroupDto>();
        try
        {
            using var conn = Open();
            // A NULL label reads as '' and a NULL colour reads as '#3b7dd8', the same default
            // colour used when adding and updating groups.
            using var cmd = new SqlCommand(
                @"SELECT GroupID, ISNULL(Label,''), ISNULL(ColorHex,'#3b7dd8'), X_Position, Y_Position, Width, Height
                    FROM dbo.Diagram_Groups WHERE ProjectID=@P ORDER BY GroupID;", conn);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(new GroupDto
                {
                    GroupID = rdr.GetInt32(0),
                    Label = rdr.GetString(1),
                    ColorHex = rdr.GetString(2),
                    X = rdr.GetInt32(3),
                    Y = rdr.GetInt32(4),
                    Width = rdr.GetInt32(5),
                    Height = rdr.GetInt32(6),
                });
        }
        catch (Exception ex) { _logger.LogError(ex, "Error loading groups for project {ProjectId}.", projectId); }
        return list;
    }

    /// <summary>
    /// Inserts a group box and returns its new GroupID through OUTPUT INSERTED.
    /// </summary>
    public async Task<IdResult> AddGroupAsync(int projectId, string label, string colorHex, int x, int y, int width, int height)
    {
        var r = new IdResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                @"INSERT INTO dbo.Diagram_Groups (ProjectID, Label, ColorHex, X_Position, Y_Position, Width, Height)
                  OUTPUT INSERTED.GroupID VALUES (@P,@L,@C,@X,@Y,@W,@H);", conn);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            // A blank label becomes "New group", and any other label is trimmed. The parameter is
            // declared as NVarChar(128).
            cmd.Parameters.Add("@L", SqlDbType.NVarChar, 128).Value = string.IsNullOrWhiteSpace(label) ? "New group" : label.Trim();
            cmd.Parameters.Add("@C", SqlDbType.NVarChar, 16).Value = string.IsNullOrWhiteSpace(colorHex) ? "#3b7dd8" : colorHex.Trim();
            cmd.Parameters.Add("@X", SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", SqlDbType.Int).Value = y;
            // A size of 40 or less is replaced by a default: width 40 becomes 420, while width 41
            // is kept. Height follows the same rule with a default of 300.
            cmd.Parameters.Add("@W", SqlDbType.Int).Value = width <= 40 ? 420 : width;
            cmd.Parameters.Add("@H", SqlDbType.Int).Value = height <= 40 ? 300 : height;
            r.Id = (int)await cmd.ExecuteScalarAsync();
            r.Success = true;
            r.Message = "Group added.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error adding group."); }
        return r;
    }

    /// <summary>
    /// Stores the bounds exactly as given, with no minimum-size defaults like those in
    /// AddGroupAsync. Message is left unset on success, and Updated is 0 for an unknown id.
    /// </summary>
    public async Task<OperationResult> UpdateGroupBoundsAsync(int groupId, int x, int y, int width, int height)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                "UPDATE dbo.Diagram_Groups SET X_Position=@X, Y_Position=@Y, Width=@W, Height=@H WHERE GroupID=@G;", conn);
            cmd.Parameters.Add("@X", SqlDbType.Int).Value = x;
            cmd.Parameters.Add("@Y", SqlDbType.Int).Value = y;
            cmd.Parameters.Add("@W", SqlDbType.Int).Value = width;
            cmd.Parameters.Add("@H", SqlDbType.Int).Value = height;
            cmd.Parameters.Add("@G", SqlDbType.Int).Value = groupId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error updating group bounds {GroupId}.", groupId); }
        return r;
    }

    /// <summary>
    /// Changes only the label and colour, leaving position and size as they are.
    /// </summary>
    public async Task<OperationResult> UpdateGroupAsync(int groupId, string label, string colorHex)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand("UPDATE dbo.Diagram_Groups SET Label=@L, ColorHex=@C WHERE GroupID=@G;", conn);
            // A null label becomes an empty string after trimming. An empty label is stored as is,
            // unlike AddGroupAsync, which substitutes "New group".
            cmd.Parameters.Add("@L", SqlDbType.NVarChar, 128).Value = (label ?? "").Trim();
            // A blank colour resets to the default '#3b7dd8'; any other value is trimmed.
            cmd.Parameters.Add("@C", SqlDbType.NVarChar, 16).Value = string.IsNullOrWhiteSpace(colorHex) ? "#3b7dd8" : colorHex.Trim();
            cmd.Parameters.Add("@G", SqlDbType.Int).Value = groupId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Group updated.";
        }
        catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error updating group {GroupId}.", groupId); }
        return r;
    }
}
