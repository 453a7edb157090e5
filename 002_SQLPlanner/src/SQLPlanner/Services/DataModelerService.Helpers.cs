/*
 * Helpers for a SQL Server–backed diagram model store, all using ADO.NET commands against the
 * dbo.Diagram_* tables. A JSON project import creates a new project and its tables, columns,
 * relationships and comments in one transaction, translating the file's own keys into freshly
 * generated database IDs. An access check resolves referenced rows to their projects before a
 * write and confirms the caller owns each one. The remaining static helpers take an already open
 * connection and transaction from the caller, so that relationship, table and project deletes,
 * constraint-name reservation, column inserts and modified-date stamps all commit or roll back
 * together with the caller's other work.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class DataModelerService : IDataModelerService
    {
        /// <summary>
        /// Returns an IdResult carrying the new ProjectID on success, or Success false with a
        /// message. Whitespace-only or unparseable-to-null input is refused before any connection
        /// is opened.
        /// </summary>
        private async Task<IdResult> ImportLegacyProjectAsync(string json, string? userId)
        {
            var r = new IdResult();
            try
            {
                if (string.IsNullOrWhiteSpace(json)) { r.Success = false; r.Message = "Invalid or empty file."; return r; }
                var x = JsonSerializer.Deserialize<XProject>(json);
                if (x is null) { r.Success = false; r.Message = "Invalid or empty file."; return r; }

                using var conn = Open();
                // Every insert below is enlisted in this transaction, so an exception before
                // CommitAsync leaves nothing behind, because disposing an uncommitted
                // SqlTransaction rolls it back.
                using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

                using var cmdP = new SqlCommand(
                    @"INSERT INTO dbo.Diagram_Projects (ProjectName, DBType, OwnerUserId, CreatedDate, ModifiedDate)
                  OUTPUT INSERTED.ProjectID VALUES (@N, @T, @U, SYSUTCDATETIME(), SYSUTCDATETIME());", conn, tx);
                // A named project gets a suffix, so "Sales" is stored as "Sales (imported)"; a
                // missing or empty name becomes "Imported Model".
                cmdP.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = string.IsNullOrEmpty(x.ProjectName) ? "Imported Model" : x.ProjectName + " (imported)";
                cmdP.Parameters.Add("@T", SqlDbType.NVarChar, 32).Value = string.IsNullOrEmpty(x.DBType) ? "SqlServer" : x.DBType;
                cmdP.Parameters.Add("@U", SqlDbType.NVarChar, 128).Value = (object?)userId ?? DBNull.Value;
                // OUTPUT INSERTED.ProjectID makes the scalar result the generated key, which every
                // child insert below needs.
                int newProjectId = (int)(await cmdP.ExecuteScalarAsync())!;

                // These maps translate keys from the file into the new database IDs, because
                // relationships in the file point at tables and columns by those file keys. A
                // repeated key overwrites its earlier entry, so the last row with that key wins.
                var tableIdMap = new Dictionary<int, int>();
                var colIdMap = new Dictionary<int, int>();
                foreach (var t in x.Tables)
                {
                    using var cmdT = new SqlCommand(
                        @"INSERT INTO dbo.Diagram_Tables (ProjectID, SchemaName, TableName, X_Position, Y_Position, BoxWidth)
                      OUTPUT INSERTED.TableID VALUES (@P, @S, @N, @X, @Y, @W);", conn, tx);
                    cmdT.Parameters.Add("@P", SqlDbType.Int).Value = newProjectId;
                    cmdT.Parameters.Add("@S", SqlDbType.NVarChar, 128).Value = t.Schema ?? "dbo";
                    cmdT.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = t.Name ?? "Table";
                    cmdT.Parameters.Add("@X", SqlDbType.Int).Value = t.X;
                    cmdT.Parameters.Add("@Y", SqlDbType.Int).Value = t.Y;
                    // A width of zero or less is replaced with 240, so a file with Width 0 still
                    // yields a drawable box.
                    cmdT.Parameters.Add("@W", SqlDbType.Int).Value = t.Width <= 0 ? 240 : t.Width;
                    int newTableId = (int)(await cmdT.ExecuteScalarAsync())!;
                    // Registered right after the insert so the relationship pass can look the
                    // table up by its file key.
                    tableIdMap[t.Key] = newTableId;

                    foreach (var c in t.Columns)
                    {
                        using var cmdC = new SqlCommand(
                            @"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrdinalPosition)
                          OUTPUT INSERTED.ColumnID VALUES (@T, @N, @D, @PK, @FK, @NL, @O);", conn, tx);
                        cmdC.Parameters.Add("@T", SqlDbType.Int).Value = newTableId;
                        cmdC.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = c.Name ?? "col";
                        cmdC.Parameters.Add("@D", SqlDbType.NVarChar, 128).Value = c.DataType ?? "int";
                        cmdC.Parameters.Add("@PK", SqlDbType.Bit).Value = c.IsPk;
                        cmdC.Parameters.Add("@FK", SqlDbType.Bit).Value = c.IsFk;
                        cmdC.Parameters.Add("@NL", SqlDbType.Bit).Value = c.IsNullable;
                        cmdC.Parameters.Add("@O", SqlDbType.Int).Value = c.Ordinal;
                        int newColId = (int)(await cmdC.ExecuteScalarAsync())!;
                        // colIdMap spans all tables, so column keys are looked up project-wide
                        // rather than per table.
                        colIdMap[c.Key] = newColId;
                    }
                }

                foreach (var m in x.Relationships)
                {
                    // A relationship whose primary or foreign table key was not imported is
                    // skipped silently instead of failing the whole import.
                    if (!tableIdMap.ContainsKey(m.PrimaryTableKey) || !tableIdMap.ContainsKey(m.ForeignTableKey)) continue;
                    using var cmdR = new SqlCommand(
                        @"INSERT INTO dbo.Diagram_Relationships (ProjectID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, Cardinality, IsIdentifying, ConstraintName)
                      VALUES (@P, @PT, @FT, @PC, @FC, @C, @I, @CN);", conn, tx);
                    cmdR.Parameters.Add("@P", SqlDbType.Int).Value = newProjectId;
                    cmdR.Parameters.Add("@PT", SqlDbType.Int).Value = tableIdMap[m.PrimaryTableKey];
                    cmdR.Parameters.Add("@FT", SqlDbType.Int).Value = tableIdMap[m.ForeignTableKey];
                    // Column keys of zero or below, or keys not found in colIdMap, are stored as
                    // NULL, so the relationship is kept at table level without a column link.
                    cmdR.Parameters.Add("@PC", SqlDbType.Int).Value = m.PrimaryColumnKey > 0 && colIdMap.TryGetValue(m.PrimaryColumnKey, out var pc) ? (object)pc : DBNull.Value;
                    cmdR.Parameters.Add("@FC", SqlDbType.Int).Value = m.ForeignColumnKey > 0 && colIdMap.TryGetValue(m.ForeignColumnKey, out var fc) ? (object)fc : DBNull.Value;
                    cmdR.Parameters.Add("@C", SqlDbType.NVarChar, 32).Value = m.Cardinality ?? "OneToMany";
                    cmdR.Parameters.Add("@I", SqlDbType.Bit).Value = m.IsIdentifying;
                    cmdR.Parameters.Add("@CN", SqlDbType.NVarChar, 128).Value = (object?)m.ConstraintName ?? DBNull.Value;
                    await cmdR.ExecuteNonQueryAsync();
                }

                // Comment inserts have their own catch: a failure is logged, the remaining
                // comments are not attempted, and execution still reaches the commit with the
                // tables and relationships.
                if (x.Comments.Count > 0)
                {
                    try
                    {
                        foreach (var q in x.Comments)
                        {
                            using var cmdQ = new SqlCommand(
                                @"INSERT INTO dbo.Diagram_Comments (ProjectID, CommentText, X_Position, Y_Position, BoxWidth, BoxHeight, CreatedDate)
                              VALUES (@P, @TX, @X, @Y, @W, @H, SYSUTCDATETIME());", conn, tx);
                            cmdQ.Parameters.Add("@P", SqlDbType.Int).Value = newProjectId;
                            cmdQ.Parameters.Add("@TX", SqlDbType.NVarChar).Value = q.Text ?? "";
                            cmdQ.Parameters.Add("@X", SqlDbType.Int).Value = q.X;
                            cmdQ.Parameters.Add("@Y", SqlDbType.Int).Value = q.Y;
                            // Missing or non-positive sizes default to 200 by 100.
                            cmdQ.Parameters.Add("@W", SqlDbType.Int).Value = q.Width <= 0 ? 200 : q.Width;
                            cmdQ.Parameters.Add("@H", SqlDbType.Int).Value = q.Height <= 0 ? 100 : q.Height;
                            await cmdQ.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception cex) { _logger.LogWarning(cex, "Error importing comments into project {ProjectId}.", newProjectId); }
                }

                await tx.CommitAsync();
                // Id is assigned only here, after the commit has returned.
                r.Id = newProjectId; r.Success = true; r.Message = "Model imported.";
            }
            catch (Exception ex) { r.Success = false; r.Message = ex.Message; _logger.LogError(ex, "Error importing project."); }
            return r;
        }

        /// <summary>
        /// Rejects a write if any referenced row belongs to a project the caller doesn't own (or a
        /// row that no longer exists). When <paramref name="requireSameProject"/> is set, all
        /// references must also belong to one common project. Returns null when the caller may
        /// proceed, otherwise the reason for refusing.
        /// </summary>
        public async Task<string?> AuthorizeAsync(IReadOnlyCollection<(string Key, int Value)> refs, string? userId, bool requireSameProject)
        {
            // An empty set of references needs no lookup and is allowed straight away.
            if (refs.Count == 0) return null;
            try
            {
                var projects = new HashSet<int>();
                using var conn = Open();
                // Distinct drops repeated (kind, id) pairs so the same row is not queried twice.
                foreach (var (kind, id) in refs.Distinct())
                {
                    // A kind with no entry in ProjectOfSql runs no query and adds no project, so
                    // it cannot cause a refusal.
                    if (!ProjectOfSql.TryGetValue(kind, out var sql)) continue;
                    using var cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add("@I", SqlDbType.Int).Value = id;
                    object? obj = await cmd.ExecuteScalarAsync();
                    // The lookup query yields the owning ProjectID; no row or NULL means the
                    // referenced row is gone, and the reason names the kind.
                    if (obj is null || obj is DBNull) return $"The {kind} you are working with no longer exists. Refresh the model and try again.";
                    projects.Add((int)obj);
                }
                // Example: a table in project 4 and a column in project 7 give projects {4, 7},
                // which is refused when requireSameProject is true and otherwise goes on to the
                // ownership checks.
                if (requireSameProject && projects.Count > 1) return "The objects in this request belong to different models.";
                foreach (var pid in projects)
                {
                    // Ownership is checked once per distinct project, and the first project the
                    // user does not own ends the check.
                    if (!await UserOwnsProjectAsync(pid, userId)) return "This model belongs to another user.";
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Data Modeler access check failed.");
                // A failure returns a non-null reason, so callers treat an error as a refusal
                // rather than as permission.
                return "Could not verify access to this model: " + ex.Message;
            }
        }

        /// <summary>
        /// Deletes every relationship matching the given WHERE clause and clears ForeignColumn IsForeignKey
        /// on the affected foreign columns when they no longer have any relationship. Returns the count.
        /// </summary>
        private static async Task<int> DeleteRelationshipsWhereAsync(SqlConnection conn, SqlTransaction tx, string where, Action<SqlParameterCollection> bind)
        {
            // The where text is placed into both the capture and the DELETE, so the bind callback
            // must supply every parameter it uses. Foreign column IDs are captured before the
            // delete because they can no longer be read afterwards. @@ROWCOUNT is read immediately
            // after the DELETE, before the UPDATE resets it. NOT EXISTS keeps IsForeignKey set on
            // a column that another surviving relationship still uses.
            string sql = $@"DECLARE @cols TABLE (ColumnID int);
            INSERT INTO @cols SELECT ForeignColumnID FROM dbo.Diagram_Relationships WHERE ({where}) AND ForeignColumnID IS NOT NULL;
            DELETE FROM dbo.Diagram_Relationships WHERE ({where});
            DECLARE @n int = @@ROWCOUNT;
            UPDATE c SET IsForeignKey = 0
              FROM dbo.Diagram_Columns c JOIN @cols x ON x.ColumnID = c.ColumnID
             WHERE NOT EXISTS (SELECT 1 FROM dbo.Diagram_Relationships r WHERE r.ForeignColumnID = c.ColumnID);
            SELECT @n;";
            using var cmd = new SqlCommand(sql, conn, tx);
            bind(cmd.Parameters);
            object? result = await cmd.ExecuteScalarAsync();
            // The final SELECT @n is the scalar returned, so the count covers deleted
            // relationships only, not updated columns.
            return result is null ? 0 : (int)result;
        }

        /// <summary>The RelIDs forming one foreign key: the clicked relationship plus any edges that
        /// share its ConstraintName within the same parent/child pair (they may use different
        /// primary columns, so matching the name alone could delete an unrelated FK).</summary>
        private static async Task<List<int>> RelGroupAsync(SqlConnection conn, SqlTransaction tx, int relId)
        {
            // Example: rel 10 and rel 11 both named FK_A between the same parent and child give
            // [10, 11]. A relationship with a null or empty name yields only itself, and an
            // unknown relId yields an empty list.
            var ids = new List<int>();
            using var cmd = new SqlCommand(
                @"SELECT r2.RelID
                FROM dbo.Diagram_Relationships r
                JOIN dbo.Diagram_Relationships r2
                  ON r2.ProjectID = r.ProjectID AND r2.PrimaryTableID = r.PrimaryTableID AND r2.ForeignTableID = r.ForeignTableID
                 AND (r2.RelID = r.RelID OR (ISNULL(r.ConstraintName,'') <> '' AND r2.ConstraintName = r.ConstraintName))
               WHERE r.RelID = @R
               ORDER BY r2.RelID;", conn, tx);
            cmd.Parameters.Add("@R", SqlDbType.Int).Value = relId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync()) ids.Add(rdr.GetInt32(0));
            return ids;
        }

        /// <summary>
        /// Invariant culture keeps the digits free of locale formatting, so the comma-joined text
        /// can be placed inside a SQL IN (...) list.
        /// </summary>
        private static string IdList(IEnumerable<int> ids) => string.Join(",", ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        /// <summary>
        /// The bind callback fills the parameters before execution, and the affected-row count is
        /// discarded.
        /// </summary>
        private static async Task ExecAsync(SqlConnection conn, SqlTransaction tx, string sql, Action<SqlParameterCollection> bind)
        {
            using var cmd = new SqlCommand(sql, conn, tx);
            bind(cmd.Parameters);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Sets the project's ModifiedDate to the server's UTC time; it runs on the caller's
        /// transaction, so the stamp commits or rolls back with the edit.
        /// </summary>
        private static Task StampProjectAsync(SqlConnection conn, SqlTransaction tx, int projectId) =>
            ExecAsync(conn, tx, "UPDATE dbo.Diagram_Projects SET ModifiedDate = SYSUTCDATETIME() WHERE ProjectID = @P;", p => p.Add("@P", SqlDbType.Int).Value = projectId);

        /// <summary>Removes a sort direction (ASC/DESC) from a single ORDER BY token so it can be re-appended afterwards.</summary>
        private static string StripDir(string token) => Regex.Replace(token.Trim(), @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase);

        private static async Task DeleteTableCoreAsync(SqlConnection conn, SqlTransaction tx, int tableId)
        {
            // Relationships go first, through the helper, so foreign-key flags on columns in other
            // tables are cleared when this table's removal leaves them without any relationship.
            await DeleteRelationshipsWhereAsync(conn, tx, "PrimaryTableID = @T OR ForeignTableID = @T",
                p => p.Add("@T", SqlDbType.Int).Value = tableId);
            // Indexes, checks, subject-area links and columns are deleted before the
            // Diagram_Tables row itself, all in one batch.
            await ExecAsync(conn, tx,
                @"DELETE FROM dbo.Diagram_Indexes WHERE TableID = @T;
              DELETE FROM dbo.Diagram_Checks WHERE TableID = @T;
              DELETE FROM dbo.Diagram_SubjectAreaTables WHERE TableID = @T;
              DELETE FROM dbo.Diagram_Columns WHERE TableID = @T;
              DELETE FROM dbo.Diagram_Tables WHERE TableID = @T;",
                p => p.Add("@T", SqlDbType.Int).Value = tableId);
        }

        private static async Task DeleteProjectCoreAsync(SqlConnection conn, SqlTransaction tx, int projectId)
        {
            // The per-table deletes select TableIDs through subqueries on Diagram_Tables, so they
            // must run before the table rows are deleted. Subject-area links are removed by table
            // or by area before the areas themselves, and the project row goes last. Relationships
            // are deleted directly, since all of the project's columns go as well and no
            // IsForeignKey flags need clearing.
            await ExecAsync(conn, tx,
                @"DELETE FROM dbo.Diagram_Relationships WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Indexes WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);
              DELETE FROM dbo.Diagram_Checks WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);
              DELETE FROM dbo.Diagram_SubjectAreaTables
               WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P)
                  OR AreaID IN (SELECT AreaID FROM dbo.Diagram_SubjectAreas WHERE ProjectID = @P);
              DELETE FROM dbo.Diagram_SubjectAreas WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Columns WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);
              DELETE FROM dbo.Diagram_Tables WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Views WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Comments WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Groups WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Domains WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_NamingRules WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Checkpoints WHERE ProjectID = @P;
              DELETE FROM dbo.Diagram_Projects WHERE ProjectID = @P;",
                p => p.Add("@P", SqlDbType.Int).Value = projectId);
        }

        private static async Task<List<RelColumnInfo>> TableColumnsAsync(SqlConnection conn, SqlTransaction tx, int tableId)
        {
            var list = new List<RelColumnInfo>();
            using var cmd = new SqlCommand(
                "SELECT ColumnID, ColumnName, DataType, IsPrimaryKey, IsNullable FROM dbo.Diagram_Columns WHERE TableID = @T ORDER BY OrdinalPosition, ColumnID;", conn, tx);
            cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(new RelColumnInfo { ColumnID = rdr.GetInt32(0), ColumnName = rdr.GetString(1), DataType = rdr.GetString(2), IsPrimaryKey = rdr.GetBoolean(3), IsNullable = rdr.GetBoolean(4) });
            return list;
        }

        private static async Task<(int projectId, string Schema, string table)?> TableHeadAsync(SqlConnection conn, SqlTransaction tx, int tableId)
        {
            using var cmd = new SqlCommand("SELECT ProjectID, SchemaName, TableName FROM dbo.Diagram_Tables WHERE TableID = @T;", conn, tx);
            cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
            using var rdr = await cmd.ExecuteReaderAsync();
            // Null means no table has that ID, letting callers tell a missing table apart from one
            // with an empty name.
            if (!await rdr.ReadAsync()) return null;
            return (rdr.GetInt32(0), rdr.GetString(1), rdr.GetString(2));
        }

        /// <summary>Reserves a constraint name for the model: the wanted name with whitespace flattened to
        /// underscores (cut to 120 characters), or a numeric alias (_2, _3, ...) when that name is already
        /// taken by another FK in the project. Companion edges of the same FK
        /// (<paramref name="excludeRelIds"/>) never block the name.</summary>
        private static async Task<string> UniqueFkNameAsync(SqlConnection conn, SqlTransaction tx, int projectId, string wanted, IReadOnlyCollection<int> excludeRelIds)
        {
            // The set ignores case, so FK_Order and fk_order count as the same name.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT RelID, ConstraintName FROM dbo.Diagram_Relationships WHERE ProjectID = @P AND ISNULL(ConstraintName,'') <> '';", conn, tx))
            {
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    if (!excludeRelIds.Contains(rdr.GetInt32(0))) used.Add(rdr.GetString(1));
            }
            // Example: "  FK  Order Cust " trims to "FK  Order Cust", which becomes
            // "FK_Order_Cust".
            string baseName = Regex.Replace(wanted.Trim(), @"\s+", "_");
            if (baseName.Length > 120) baseName = baseName.Substring(0, 120);
            if (!used.Contains(baseName)) return baseName;
            // With FK_X and FK_X_2 already used, the loop returns FK_X_3. The suffix is appended
            // after the 120-character cut, so an aliased name can be a few characters longer than
            // 120. The loop always ends because the used set is finite.
            for (int i = 2; ; i++)
                if (!used.Contains(baseName + "_" + i)) return baseName + "_" + i;
        }

        /// <summary>Whether naming the constraint <paramref name="name"/> would collide with an existing one
        /// (in which case it gets a _2/_3 alias). Used by callers to surface that in their status message.</summary>
        private static async Task<bool> FkNameTakenAsync(SqlConnection conn, SqlTransaction tx, int projectId, string name, IReadOnlyCollection<int> excludeRelIds)
        {
            string final = await UniqueFkNameAsync(conn, tx, projectId, name, excludeRelIds);
            // True when the reserved name differs, ignoring case, from the whitespace-flattened
            // request. Example: "FK X" while FK_X is taken reserves FK_X_2, so the result is true.
            return !string.Equals(final, Regex.Replace(name.Trim(), @"\s+", "_"), StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<int> InsertColumnAsync(SqlConnection conn, SqlTransaction tx, int tableId, string name, string dataType, bool isPk, bool isFk, bool isNullable)
        {
            using var cmd = new SqlCommand(
                @"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrdinalPosition)
              OUTPUT INSERTED.ColumnID
              VALUES (@T, @N, @D, @PK, @FK, @Null, (SELECT ISNULL(MAX(OrdinalPosition),0)+1 FROM dbo.Diagram_Columns WHERE TableID=@T));", conn, tx);
            cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
            cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = name;
            cmd.Parameters.Add("@D", SqlDbType.NVarChar, 256).Value = dataType;
            cmd.Parameters.Add("@PK", SqlDbType.Bit).Value = isPk;
            cmd.Parameters.Add("@FK", SqlDbType.Bit).Value = isFk;
            // A primary-key column is always stored as not nullable, whatever isNullable says.
            cmd.Parameters.Add("@Null", SqlDbType.Bit).Value = isPk ? false : isNullable;
            object? result = await cmd.ExecuteScalarAsync();
            // OUTPUT INSERTED.ColumnID makes the scalar the new column's ID.
            return (int)result!;
        }
    }
}
