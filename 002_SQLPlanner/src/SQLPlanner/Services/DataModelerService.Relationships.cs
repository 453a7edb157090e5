/*
 * Loads and saves foreign-key relationships between two tables of one project, and reads a table's
 * full design: columns, indexes, checks and a summary of its relationships. A relationship is
 * stored as one Diagram_Relationships row per column pair, and the rows of a composite key are
 * handled as a group of RelIDs. Saving runs in one transaction. It validates the mapping, deletes
 * the group's old rows, creates any requested child columns, inserts the new rows, updates the
 * flags on the child columns and stamps the project before committing. Reads open their own
 * connection, log failures and return null on error.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text.RegularExpressions;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Plain foreign keys between existing tables and single-table column/index/check designing.
    /// Writes stamp the project so its concurrency token advances.
    /// </summary>
    public partial class DataModelerService : IDataModelerService
    {
        /// <summary>
        /// Inserts one row per (primary, foreign) column pair and appends each generated RelID to
        /// newIds in pair order. The caller must pass its open connection and transaction so the
        /// rows commit or roll back with the rest of the save.
        /// </summary>
        private static async Task InsertRelRowsAsync(SqlConnection conn, SqlTransaction tx, int projectId, int primaryTableId,
            int foreignTableId, IEnumerable<(int primaryColumnId, int foreignColumnId)> pairs, bool isIdentifying,
            string cardinality, string? constraintName, List<int> newIds)
        {
            foreach (var (primaryColumnId, foreignColumnId) in pairs)
            {
                using var cmd = new SqlCommand(
                    @"INSERT INTO dbo.Diagram_Relationships
                      (ProjectID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, Cardinality, IsIdentifying, ConstraintName)
                  OUTPUT INSERTED.RelID
                  VALUES (@P, @Pri, @For, @PC, @FC, @Card, @Ident, @Cn);", conn, tx);
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                cmd.Parameters.Add("@Pri", SqlDbType.Int).Value = primaryTableId;
                cmd.Parameters.Add("@For", SqlDbType.Int).Value = foreignTableId;
                // A column id of zero or less is stored as NULL rather than as an invalid
                // reference.
                cmd.Parameters.Add("@PC", SqlDbType.Int).Value = primaryColumnId > 0 ? primaryColumnId : DBNull.Value;
                cmd.Parameters.Add("@FC", SqlDbType.Int).Value = foreignColumnId > 0 ? foreignColumnId : DBNull.Value;
                cmd.Parameters.Add("@Card", SqlDbType.NVarChar, 40).Value = cardinality;
                cmd.Parameters.Add("@Ident", SqlDbType.Bit).Value = isIdentifying;
                cmd.Parameters.Add("@Cn", SqlDbType.NVarChar, 256).Value = (object?)constraintName ?? DBNull.Value;
                // OUTPUT INSERTED.RelID makes ExecuteScalar return the new key of this single-row
                // insert.
                newIds.Add((int)(await cmd.ExecuteScalarAsync())!);

                // identifying relationships force the child key into the child's primary key
                if (foreignColumnId > 0)
                    await ExecAsync(conn, tx, isIdentifying
                        ? "UPDATE dbo.Diagram_Columns SET IsForeignKey = 1, IsPrimaryKey = 1, IsNullable = 0 WHERE ColumnID = @C;"
                        : "UPDATE dbo.Diagram_Columns SET IsForeignKey = 1 WHERE ColumnID = @C;",
                        p => p.Add("@C", SqlDbType.Int).Value = foreignColumnId);
            }
        }

        /// <summary>
        /// Rebuilds an editable view of the relationship that contains relId, including every row
        /// of a composite key. Returns null when relId has no group or when any step throws.
        /// </summary>
        public async Task<RelationshipEditDto?> GetRelationshipAsync(int relId)
        {
            try
            {
                using var conn = Open();
                // With no transaction (null) this is a plain read. An empty group means the
                // relationship no longer exists.
                var group = await RelGroupAsync(conn, null, relId);
                if (group.Count == 0)
                    return null;
                var dto = new RelationshipEditDto { RelID = relId };
                // IdList output is concatenated into the IN list, so only the integer ids from
                // RelGroupAsync should reach it. ORDER BY RelID keeps the pairs in insertion
                // order.
                using (var cmd = new SqlCommand(@"SELECT RelID, ProjectID, PrimaryTableID, ForeignTableID, ISNULL(PrimaryColumnID,0), ISNULL(ForeignColumnID,0),
                         IsIdentifying, Cardinality, ConstraintName
                    FROM dbo.Diagram_Relationships WHERE RelID IN (" + IdList(group) + ") ORDER BY RelID;", conn))
                using (var rdr = await cmd.ExecuteReaderAsync())
                    while (await rdr.ReadAsync())
                    {
                        // The header fields are overwritten on every row, so the last row's values
                        // win. Rows of one group are expected to agree on these fields.
                        dto.ProjectID = rdr.GetInt32(1);
                        dto.PrimaryTableID = rdr.GetInt32(2);
                        dto.ForeignTableID = rdr.GetInt32(3);
                        dto.IsIdentifying = rdr.GetBoolean(6);
                        // A NULL Cardinality is read as "OneToMany", the same default that
                        // SaveRelationshipAsync applies.
                        dto.Cardinality = rdr.IsDBNull(7) ? "OneToMany" : rdr.GetString(7);
                        dto.ConstraintName = rdr.IsDBNull(8) ? null : rdr.GetString(8);
                        // ISNULL in the query turns missing column ids into 0, so a pair with 0
                        // has no column on that side.
                        dto.Pairs.Add(new RelColumnPairDto { PrimaryColumnID = rdr.GetInt32(4), ForeignColumnID = rdr.GetInt32(5) });
                    }
                var ph = await TableHeadAsync(conn, null, dto.PrimaryTableID);
                var fh = await TableHeadAsync(conn, null, dto.ForeignTableID);
                // If either table has been deleted, its name comes back empty instead of failing
                // the load.
                dto.PrimaryTableName = ph?.table ?? "";
                dto.ForeignTableName = fh?.table ?? "";
                dto.PrimaryColumns = await TableColumnsAsync(conn, null, dto.PrimaryTableID);
                dto.ForeignColumns = await TableColumnsAsync(conn, null, dto.ForeignTableID);
                return dto;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading relationship {RelId}.", relId);
                return null;
            }
        }

        /// <summary>
        /// Validates every pair before writing anything. The first invalid pair ends the call with
        /// Success false and a user-facing message. Early returns happen before any write, and
        /// disposing the uncommitted transaction rolls it back. A RelId above zero edits an
        /// existing relationship by replacing its whole group of rows.
        /// </summary>
        public async Task<IdResult> SaveRelationshipAsync(SaveRelationshipRequest req)
        {
            var r = new IdResult();
            try
            {
                // An empty mapping is rejected here. This guarantees that newIds has at least one
                // element when it is read on success.
                if (req.Pairs == null || req.Pairs.Count == 0) { r.Message = "Map at least one parent column to a child column."; return r; }
                // A null or unrecognised cardinality is replaced by "OneToMany" instead of being
                // rejected.
                var card = Cardinalities.Contains(req.Cardinality ?? "") ? req.Cardinality! : "OneToMany";
                using var conn = Open();
                using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
                var ph = await TableHeadAsync(conn, tx, req.PrimaryTableId);
                var fh = await TableHeadAsync(conn, tx, req.ForeignTableId);
                if (ph == null || fh == null) { r.Message = "Parent or child table no longer exists."; return r; }
                // Both tables must belong to the request's project, so one relationship cannot
                // link two models.
                if (ph.Value.projectId != req.ProjectId || fh.Value.projectId != req.ProjectId) { r.Message = "Both tables must belong to this model."; return r; }
                var pcols = (await TableColumnsAsync(conn, tx, req.PrimaryTableId)).ToDictionary(c => c.ColumnID);
                var fcols = await TableColumnsAsync(conn, tx, req.ForeignTableId);
                var fById = fcols.ToDictionary(c => c.ColumnID);
                // For a self-reference, the parent and child columns come from the same table,
                // which needs the extra checks below.
                bool selfRef = req.PrimaryTableId == req.ForeignTableId;
                var oldGroup = req.RelId > 0 ? await RelGroupAsync(conn, tx, req.RelId) : new List<int>();
                // Names are compared case-insensitively. The set therefore catches the same child
                // column selected twice, a new name entered twice, and differences in letter case
                // only.
                var mentioned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var warnings = new List<string>();
                foreach (var p in req.Pairs)
                {
                    if (!pcols.TryGetValue(p.PrimaryColumnID, out var pc)) { r.Message = "A parent column in the mapping is not a column of " + ph.Value.table + "."; return r; }
                    // A ForeignColumnID above zero selects an existing child column. Zero or less
                    // asks for a new column named by NewColumnName.
                    if (p.ForeignColumnID > 0)
                    {
                        if (!fById.TryGetValue(p.ForeignColumnID, out var fc)) { r.Message = "A child column in the mapping is not a column of " + fh.Value.table + "."; return r; }
                        if (selfRef && fc.ColumnID == pc.ColumnID) { r.Message = $"A self-referencing key cannot map {pc.ColumnName} to itself; pick or create a separate column (e.g. Parent{pc.ColumnName})."; return r; }
                        if (!mentioned.Add(fc.ColumnName)) { r.Message = $"Child column {fc.ColumnName} is mapped twice."; return r; }
                        // A type mismatch does not stop the save. It is collected and reported
                        // after success, with types compared after NormType normalises them.
                        if (!string.Equals(NormType(fc.DataType), NormType(pc.DataType), StringComparison.OrdinalIgnoreCase)) warnings.Add($"{fh.Value.table}.{fc.ColumnName} ({fc.DataType}) vs {ph.Value.table}.{pc.ColumnName} ({pc.DataType})");
                    }
                    else
                    {
                        var nn = (p.NewColumnName ?? "").Trim();
                        if (nn.Length == 0) { r.Message = $"Enter a name for the new child column that will hold {pc.ColumnName}."; return r; }
                        if (nn.Length > 128) { r.Message = $"Column name {nn} is longer than 128 characters."; return r; }
                        // A new name that already exists on the child table is rejected. The user
                        // has to select the existing column instead.
                        if (fcols.Any(c => string.Equals(c.ColumnName, nn, StringComparison.OrdinalIgnoreCase))) { r.Message = $"{fh.Value.table} already has a column named {nn}; select it instead of creating it."; return r; }
                        if (!mentioned.Add(nn)) { r.Message = $"Child column {nn} is mapped twice."; return r; }
                    }
                }
                // This runs after the pair loop, so a self-referencing identifying request with a
                // bad pair reports the pair error first.
                if (req.IsIdentifying && selfRef) { r.Message = "A self-referencing relationship cannot be identifying."; return r; }
                var constraint = string.IsNullOrWhiteSpace(req.ConstraintName) ? null : req.ConstraintName!.Trim();
                if (constraint != null && constraint.Length > 128) { r.Message = "Constraint name is longer than 128 characters."; return r; }
                if (constraint != null && await FkNameTakenAsync(conn, tx, req.ProjectId, constraint, oldGroup))
                { r.Message = $"Another foreign key in this model is already named {constraint}."; return r; }
                // With no name given, one is derived as FK_<child>_<parent>. For example, child
                // Orders and parent Customers give FK_Orders_Customers, which UniqueFkNameAsync
                // then makes unique within the project.
                constraint ??= await UniqueFkNameAsync(conn, tx, req.ProjectId, "FK_" + fh.Value.table + "_" + ph.Value.table, oldGroup);

                // The old rows are deleted inside the same transaction, so a failure later in the
                // save brings them back when the transaction rolls back.
                if (oldGroup.Count > 0) // editing a composite key means replacing its rows
                    await DeleteRelationshipsWhereAsync(conn, tx, "RelID IN (" + IdList(oldGroup) + ")", _ => { });

                var pairs = new List<(int primaryColumnId, int foreignColumnId)>();
                foreach (var p in req.Pairs)
                {
                    var fid = p.ForeignColumnID;
                    if (fid <= 0)
                    {
                        // pcols lookup cannot fail here because the validation loop already
                        // confirmed every PrimaryColumnID.
                        var pc = pcols[p.PrimaryColumnID];
                        // The new child column copies the parent column's DataType. Its flags
                        // follow IsIdentifying, and the resulting id replaces the zero in the
                        // pair.
                        fid = await InsertColumnAsync(conn, tx, req.ForeignTableId, p.NewColumnName!.Trim(), pc.DataType, req.IsIdentifying, true, !req.IsIdentifying);
                    }
                    pairs.Add((p.PrimaryColumnID, fid));
                }
                var newIds = new List<int>();
                await InsertRelRowsAsync(conn, tx, req.ProjectId, req.PrimaryTableId, req.ForeignTableId, pairs, req.IsIdentifying, card, constraint, newIds);
                // Stamping the project advances its concurrency token, so other editors see that
                // the model changed.
                await StampProjectAsync(conn, tx, req.ProjectId);
                await tx.CommitAsync();
                // The first inserted row's RelID identifies the saved group.
                r.Id = newIds[0];
                r.Success = true;
                r.Message = $"Relationship {constraint} saved." + (warnings.Count > 0 ? " Type mismatch: " + string.Join("; ", warnings) + "." : "");
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
                _logger.LogError(ex, "Error saving relationship.");
            }
            return r;
        }

        /// <summary>
        /// Normalises a type name for comparison only: it trims, lowercases, removes all whitespace
        /// and maps "integer" to "int". For example, "NVARCHAR (50)" becomes "nvarchar(50)". Null
        /// becomes an empty string.
        /// </summary>
        private static string NormType(string? t) =>
            Regex.Replace((t ?? "").Trim().ToLowerInvariant(), @"\s+", "") switch
            {
                "integer" => "int",
                var x => x
            };

        /// <summary>
        /// Builds the designer view of one table with five sequential queries on one connection. It
        /// returns null when the table is missing or a query throws.
        /// </summary>
        public async Task<TableDesignDto?> GetTableDesignAsync(int tableId)
        {
            try
            {
                using var conn = Open();
                TableDesignDto? dto = null;
                // The join brings in the project's DBType. A NULL DBType falls back to
                // "SqlServer".
                using (var cmd = new SqlCommand(@"SELECT t.TableID, t.ProjectID, p.DBType, t.SchemaName, t.TableName, t.Definition
                    FROM dbo.Diagram_Tables t JOIN dbo.Diagram_Projects p ON p.ProjectID = t.ProjectID
                   WHERE t.TableID = @T;", conn))
                {
                    cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    if (await rdr.ReadAsync())
                        dto = new TableDesignDto
                        {
                            TableID = rdr.GetInt32(0),
                            ProjectID = rdr.GetInt32(1),
                            DBType = rdr.IsDBNull(2) ? "SqlServer" : rdr.GetString(2),
                            SchemaName = rdr.GetString(3),
                            TableName = rdr.GetString(4),
                            Description = rdr.IsDBNull(5) ? null : rdr.GetString(5)
                        };
                }
                // A missing table stops here, before the column, index, check and relationship
                // queries run.
                if (dto == null) return null;

                // Columns are sorted by OrdinalPosition, with ColumnID breaking ties.
                using (var cmd = new SqlCommand(@"SELECT ColumnID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, DefaultValue, Description, DomainID, IsIdentity
                    FROM dbo.Diagram_Columns WHERE TableID = @T ORDER BY OrdinalPosition, ColumnID;", conn))
                {
                    cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        dto.Columns.Add(new ColumnDesignDto
                        {
                            ColumnID = rdr.GetInt32(0),
                            ColumnName = rdr.GetString(1),
                            DataType = rdr.GetString(2),
                            IsPrimaryKey = rdr.GetBoolean(3),
                            IsForeignKey = rdr.GetBoolean(4),
                            IsNullable = rdr.GetBoolean(5),
                            DefaultValue = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                            Description = rdr.IsDBNull(7) ? null : rdr.GetString(7),
                            DomainID = rdr.IsDBNull(8) ? (int?)null : rdr.GetInt32(8),
                            IsIdentity = rdr.GetBoolean(9)
                        });
                }
                using (var cmd = new SqlCommand("SELECT IndexID, IndexName, IsUnique, ColumnList FROM dbo.Diagram_Indexes WHERE TableID = @T ORDER BY IndexID;", conn))
                {
                    cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        dto.Indexes.Add(new IndexDesignDto { IndexID = rdr.GetInt32(0), IndexName = rdr.GetString(1), IsUnique = rdr.GetBoolean(2), ColumnList = rdr.IsDBNull(3) ? "" : rdr.GetString(3) });
                }
                using (var cmd = new SqlCommand("SELECT CheckID, CheckName, Expression FROM dbo.Diagram_Checks WHERE TableID = @T ORDER BY CheckID;", conn))
                {
                    cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        dto.Checks.Add(new CheckDesignDto { CheckID = rdr.GetInt32(0), CheckName = rdr.GetString(1), Expression = rdr.IsDBNull(2) ? "" : rdr.GetString(2) });
                }
                // every relationship of this table, one row per drawn relationship (composite keys — several rows
                // sharing a non-NULL ConstraintName — collapse into a single row that renders x -> y pairs).
                // ConstraintName can be NULL for a single column-level relationship row, so it's coalesced to its
                // numeric RelID fallback before being compared (NULL = NULL is never true in SQL).
                using (var cmd = new SqlCommand(@"SELECT MIN(r.RelID), CASE WHEN r.PrimaryTableID = @T THEN 'parent' ELSE 'child' END,
                         CASE WHEN r.PrimaryTableID = @T THEN ft.TableName ELSE pt.TableName END,
                         ISNULL(r.ConstraintName, ''),
                         STUFF((SELECT ', ' + ISNULL(fc.ColumnName,'?') + ' -> ' + ISNULL(pc.ColumnName,'?')
                                  FROM dbo.Diagram_Relationships r2
                                  LEFT JOIN dbo.Diagram_Columns fc ON fc.ColumnID = r2.ForeignColumnID
                                  LEFT JOIN dbo.Diagram_Columns pc ON pc.ColumnID = r2.PrimaryColumnID
                                 WHERE r2.ProjectID = r.ProjectID AND r2.PrimaryTableID = r.PrimaryTableID AND r2.ForeignTableID = r.ForeignTableID
                                   AND ISNULL(r2.ConstraintName, CONVERT(nvarchar(20), r2.RelID)) = ISNULL(r.ConstraintName, CONVERT(nvarchar(20), r.RelID))
                                 ORDER BY r2.RelID FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '')
                    FROM dbo.Diagram_Relationships r
                    JOIN dbo.Diagram_Tables pt ON pt.TableID = r.PrimaryTableID
                    JOIN dbo.Diagram_Tables ft ON ft.TableID = r.ForeignTableID
                   WHERE r.PrimaryTableID = @T OR r.ForeignTableID = @T
                   GROUP BY r.ProjectID, r.PrimaryTableID, r.ForeignTableID, pt.TableName, ft.TableName,
                            ISNULL(r.ConstraintName, CONVERT(nvarchar(20), r.RelID)), r.ConstraintName
                   ORDER BY 2, 3;", conn))
                {
                    cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        dto.Relationships.Add(new RelationshipSummaryDto
                        {
                            RelID = rdr.GetInt32(0),
                            Direction = rdr.GetString(1),
                            OtherTable = rdr.GetString(2),
                            ConstraintName = rdr.GetString(3),
                            Columns = rdr.IsDBNull(4) ? "" : rdr.GetString(4)
                        });
                }
                return dto;
            }
            catch (Exception ex)
            {
                // Any failure is logged with the table id and reported as null, the same result as
                // a missing table.
                _logger.LogError(ex, "Error loading table design {TableId}.", tableId);
                return null;
            }
        }
    }
}
