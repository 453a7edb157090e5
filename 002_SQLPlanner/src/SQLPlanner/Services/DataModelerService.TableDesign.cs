/*
 * Saves the whole table designer form in one transaction and exports a project as a JSON file.
 * SaveTableDesignAsync trims and checks every column, index line and check constraint, and returns
 * on the first problem before any write. It then updates the table row and deletes dropped columns
 * through DetachColumnAsync. Kept columns are updated in place, so their ids and the relationships
 * on them survive; new columns are inserted, and all index and check rows of the table are
 * replaced. ExportProjectAsync checks ownership, reads the project head and parses the
 * SnapshotProjectAsync JSON into the file model. It then adds domains, groups and naming rules and
 * serializes the file with ModelFileJson.
 */
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SQLPlanner.Data;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Stores, loads, exports and snapshots the source model of the Data Modeler:
    /// projects, tables, columns, indexes, relationships, check constraints, domains, groups.
    /// </summary>
    public partial class DataModelerService : IDataModelerService
    {
        /// <summary>
        /// Writes the whole validated table design in one transaction.
        /// Validates everything before the first write and keeps the ids of existing columns.
        /// </summary>
        public async Task<OperationResult> SaveTableDesignAsync(SaveTableDesignRequest req)
        {
            // Fail only sets Success and Message, so every failing check below also has to return
            // r itself.
            var r = new OperationResult();
            try
            {
                var tname = (req.TableName ?? "").Trim();
                // A blank schema name becomes dbo, matching what GetTableAsync shows for a NULL
                // schema.
                var sname = string.IsNullOrWhiteSpace(req.SchemaName) ? "dbo" : req.SchemaName.Trim();
                if (tname.Length == 0) { Fail("Enter a table name."); return r; }
                if (tname.Length > 128 || sname.Length > 128) { Fail("Table and schema names are limited to 128 characters."); return r; }

                // A null column list is treated as empty and refused by the next check.
                var cols = req.Columns ?? new List<ColumnDesignDto>();
                if (cols.Count == 0) { Fail("Add at least one column."); return r; }

                // Validate all columns before touching the model.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Writes the trimmed name and type back into the request's DTOs. Every later step,
                // and the rows saved, therefore use the trimmed values.
                for (int i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    c.ColumnName = (c.ColumnName ?? "").Trim();
                    c.DataType = (c.DataType ?? "").Trim();
                    if (c.ColumnName.Length == 0) { Fail($"Column {i + 1} has no name."); return r; }
                    if (c.ColumnName.Length > 128) { Fail($"Column name {c.ColumnName} is longer than 128 characters."); return r; }
                    // The HashSet ignores case, so "Id" and "ID" count as the same name.
                    if (!names.Add(c.ColumnName)) { Fail($"Column name {c.ColumnName} is used twice."); return r; }
                    if (c.DataType.Length == 0) { Fail($"Column {c.ColumnName} has no data type."); return r; }
                    // The type must be at most 128 characters and must also match TypeShape.
                    if (c.DataType.Length > 128 || !TypeShape.IsMatch(c.DataType)) { Fail($"Data type '{c.DataType}' of column {c.ColumnName} is not valid (examples: int, nvarchar(100), decimal(18,2))."); return r; }
                    // The length is measured after trimming, which is the form saved further down.
                    if (c.DefaultValue != null && c.DefaultValue.Trim().Length > 512) { Fail($"Default of column {c.ColumnName} is longer than 512 characters."); return r; }
                    // Accepts int, bigint, decimal(18,0), numeric(10) and similar. Rejects
                    // decimal(18,2), nvarchar(10) or any type with extra words.
                    if (c.IsIdentity && !Regex.IsMatch(c.DataType, @"^(tinyint|smallint|int|integer|bigint|(decimal|numeric)\s*\(\s*\d+\s*(,\s*0\s*)?\))$", RegexOptions.IgnoreCase))
                    {
                        Fail($"Identity column {c.ColumnName} must be an integer type (int, bigint, smallint, tinyint or decimal(p,0)).");
                        return r;
                    }
                }
                if (cols.Count(c => c.IsIdentity) > 1) { Fail("A table can have only one identity (auto-increment) column."); return r; }

                using var conn = Open();
                using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

                // The project id comes from the stored table row, not from the request.
                var head = await TableHeadAsync(conn, tx, req.TableId);
                if (head == null) { Fail("The table no longer exists."); return r; }
                int projectId = head.Value.projectId;

                // Another table with the same name would make the model ambiguous.
                using (var cmd = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.Diagram_Tables WHERE ProjectID = @P AND TableID <> @T AND SchemaName = @S AND TableName = @N;", conn, tx))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    cmd.Parameters.Add("@T", SqlDbType.Int).Value = req.TableId;
                    cmd.Parameters.Add("@S", SqlDbType.NVarChar, 256).Value = sname;
                    cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = tname;
                    // TableID <> @T excludes the table itself, so saving under its current name
                    // passes.
                    if ((int)await cmd.ExecuteScalarAsync() > 0)
                    {
                        Fail($"This model already has a table named {sname}.{tname}.");
                        return r;
                    }
                }

                // The current rows keyed by ColumnID. Request columns with ColumnID > 0 are edits
                // of these rows, and any other id marks a new column.
                var existing = (await TableColumnsAsync(conn, tx, req.TableId)).ToDictionary(c => c.ColumnID);

                // Edited rows must still belong to this table.
                foreach (var c in cols)
                    if (c.ColumnID > 0 && !existing.ContainsKey(c.ColumnID))
                    {
                        Fail($"Column {c.ColumnName} no longer belongs to this table. Reopen the designer.");
                        return r;
                    }

                // Renamed columns: keys and index lines pointing at the old name follow the rename.
                var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The comparison is ordinal, so a case-only change such as id to Id counts as a
                // rename. The map is keyed by the old name, ignoring case.
                foreach (var c in cols)
                    if (c.ColumnID > 0 && !string.Equals(existing[c.ColumnID].ColumnName, c.ColumnName, StringComparison.Ordinal))
                        renamed[existing[c.ColumnID].ColumnName] = c.ColumnName;
                // The set of final column names, compared without case, used to check index
                // columns.
                var newNames = new HashSet<string>(cols.Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);

                // Index lines: keep columns as given (plus direction).
                var indexes = new List<(string Name, bool Unique, string List)>();
                var indexNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dto in req.Indexes ?? new List<IndexDesignDto>())
                {
                    var iname = (dto.IndexName ?? "").Trim();
                    // Example: "CustName DESC, Id" is split into "CustName DESC" and "Id"; blank
                    // items are dropped.
                    var raw = (dto.ColumnList ?? "").Split(',')
                        .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                    if (iname.Length == 0 && raw.Count == 0) continue;   // empty leftover line
                    if (iname.Length == 0) { Fail("An index has no name."); return r; }
                    if (!indexNames.Add(iname)) { Fail($"Index name {iname} is used twice."); return r; }
                    if (raw.Count == 0) { Fail($"Index {iname} has no columns."); return r; }
                    var norm = new List<string>();
                    foreach (var item in raw)
                    {
                        // Example: "CustName DESC" gives col "CustName" with desc true. If
                        // CustName was renamed to CustomerName, col becomes CustomerName, since
                        // the renamed map applies only when the name is not already a final name.
                        var col = StripDir(item);
                        bool desc = Regex.IsMatch(item, @"\sDESC$", RegexOptions.IgnoreCase);
                        if (!newNames.Contains(col) && renamed.TryGetValue(col, out var nn)) col = nn;
                        if (!newNames.Contains(col)) { Fail($"Index {iname} refers to column {col}, which is not in the table."); return r; }
                        // Takes the casing of the designer's own column, so "customername desc" is
                        // stored as "CustomerName DESC".
                        var canon = cols.First(c => string.Equals(c.ColumnName, col, StringComparison.OrdinalIgnoreCase)).ColumnName;
                        norm.Add(canon + (desc ? " DESC" : ""));
                    }
                    var list = string.Join(", ", norm);
                    // 1024 is the size of the ColumnList parameter the insert uses.
                    if (list.Length > 1024 || iname.Length > 128) { Fail($"Index {iname} is too long."); return r; }
                    indexes.Add((iname, dto.IsUnique, list));
                }

                var checks = new List<(string Name, string Expr)>();
                var checkNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dto in req.Checks ?? new List<CheckDesignDto>())
                {
                    var cname = (dto.CheckName ?? "").Trim();
                    var expr = (dto.Expression ?? "").Trim();
                    // Lines with neither name nor expression are skipped as blank leftovers.
                    if (cname.Length == 0 && expr.Length == 0) continue;
                    if (cname.Length == 0) { Fail("A check constraint has no name."); return r; }
                    if (!checkNames.Add(cname)) { Fail($"Check constraint name {cname} is used twice."); return r; }
                    if (expr.Length == 0) { Fail($"Check constraint {cname} has no expression."); return r; }
                    // The limits match the parameter sizes in the insert: 2048 for the expression,
                    // and names within the 128 allowed.
                    if (expr.Length > 2048 || cname.Length > 128) { Fail($"Check constraint {cname} is too long."); return r; }
                    checks.Add((cname, expr));
                }

                // --- Apply ---
                await ExecAsync(conn, tx,
                    "UPDATE dbo.Diagram_Tables SET SchemaName = @S, TableName = @N, Definition = @D WHERE TableID = @T;",
                    p =>
                    {
                        // Table row first: new schema, name and definition.
                        p.Add("@S", SqlDbType.NVarChar, 256).Value = sname;
                        p.Add("@N", SqlDbType.NVarChar, 256).Value = tname;
                        // A null definition is stored as NULL.
                        p.Add("@D", SqlDbType.NVarChar).Value = (object?)req.Definition ?? DBNull.Value;
                        p.Add("@T", SqlDbType.Int).Value = req.TableId;
                    });

                // Columns: remove dropped, update kept, insert new.
                var keepIds = new HashSet<int>(cols.Where(c => c.ColumnID > 0).Select(c => c.ColumnID));
                // Every stored column whose id was not sent is dropped. Its relationships and
                // index entries are detached before its row is deleted.
                foreach (var gone in existing.Values.Where(c => !keepIds.Contains(c.ColumnID)))
                {
                    await DetachColumnAsync(conn, tx, gone.ColumnID, req.TableId, gone.ColumnName);
                    await ExecAsync(conn, tx, "DELETE FROM dbo.Diagram_Columns WHERE ColumnID = @C;",
                        p => p.Add("@C", SqlDbType.Int).Value = gone.ColumnID);
                }
                // The loop index gives OrdinalPosition, so the designer's order becomes 1, 2, 3
                // and so on.
                for (int i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    // A blank default or description is stored as NULL, and a DomainID that is
                    // null, 0 or negative is stored as NULL.
                    object def = string.IsNullOrWhiteSpace(c.DefaultValue) ? DBNull.Value : c.DefaultValue!.Trim();
                    object desc = string.IsNullOrWhiteSpace(c.Description) ? DBNull.Value : c.Description!.Trim();
                    object dom = c.DomainID is > 0 ? c.DomainID.Value : DBNull.Value;
                    if (c.ColumnID > 0)
                    {
                        // IsForeignKey stays 1 while any relationship row uses this column as its
                        // child side, even if the designer sent false. Unticking the flag does not
                        // hide a live foreign key.
                        await ExecAsync(conn, tx,
                            @"UPDATE dbo.Diagram_Columns
                             SET ColumnName = @N, DataType = @D, IsPrimaryKey = @PK, IsNullable = @Null, OrdinalPosition = @O,
                                 DefaultValue = @Def, Description = @Desc, DomainID = @Dom, IsIdentity = @Id,
                                 IsForeignKey = CASE WHEN @FK = 1 OR EXISTS (SELECT 1 FROM dbo.Diagram_Relationships r WHERE r.ForeignColumnID = @C) THEN 1 ELSE 0 END
                           WHERE ColumnID = @C;",
                            p => { Col(p, c, i, def, desc, dom); p.Add("@C", SqlDbType.Int).Value = c.ColumnID; });
                    }
                    else
                    {
                        // New columns get fresh ids from the insert. Their ids are not read back.
                        await ExecAsync(conn, tx,
                            @"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrdinalPosition, DefaultValue, Description, DomainID, IsIdentity)
                          VALUES (@T, @N, @D, @PK, @FK, @Null, @O, @Def, @Desc, @Dom, @Id);",
                            p => Col(p, c, i, def, desc, dom));
                    }
                }

                // Both lists are wiped in one batch and rewritten from the validated request. An
                // index or check left out of the request is therefore removed.
                await ExecAsync(conn, tx,
                    "DELETE FROM dbo.Diagram_Indexes WHERE TableID = @T; DELETE FROM dbo.Diagram_Checks WHERE TableID = @T;",
                    p => p.Add("@T", SqlDbType.Int).Value = req.TableId);
                foreach (var it in indexes)
                    await ExecAsync(conn, tx,
                        "INSERT INTO dbo.Diagram_Indexes (TableID, IndexName, IsUnique, ColumnList) VALUES (@T, @N, @U, @L);",
                        p =>
                        {
                            p.Add("@T", SqlDbType.Int).Value = req.TableId;
                            p.Add("@N", SqlDbType.NVarChar, 256).Value = it.Name;
                            p.Add("@U", SqlDbType.Bit).Value = it.Unique;
                            p.Add("@L", SqlDbType.NVarChar, 1024).Value = it.List;
                        });
                foreach (var it in checks)
                    await ExecAsync(conn, tx,
                        "INSERT INTO dbo.Diagram_Checks (TableID, CheckName, Expression) VALUES (@T, @N, @E);",
                        p =>
                        {
                            p.Add("@T", SqlDbType.Int).Value = req.TableId;
                            p.Add("@N", SqlDbType.NVarChar, 256).Value = it.Name;
                            p.Add("@E", SqlDbType.NVarChar, 2048).Value = it.Expr;
                        });

                // The stamp shares the transaction, so it commits only when every write above
                // succeeded.
                await StampProjectAsync(conn, tx, projectId);
                await tx.CommitAsync();

                r.Success = true;
                // Updated is the number of columns sent, not the number of rows touched.
                r.Updated = cols.Count;
                r.Message = $"Saved {tname}: {cols.Count} column(s), {indexes.Count} index(es), {checks.Count} check(s).";
            }
            catch (Exception ex)
            {
                // Any exception after the transaction began leaves it uncommitted, so disposing it
                // undoes every write.
                r.Success = false;
                r.Message = ex.Message;
                _logger.LogError(ex, "Error saving table design {TableId}.", req.TableId);
            }
            return r;

            // Declared after the return statement; local functions are callable anywhere in the
            // method.
            void Fail(string message) { r.Success = false; r.Message = message; }

            // Parameters of one column row; OrdinalPosition follows the designer's order from 1.
            void Col(SqlParameterCollection p, ColumnDesignDto c, int i, object def, object desc, object dom)
            {
                p.Add("@T", SqlDbType.Int).Value = req.TableId;
                p.Add("@N", SqlDbType.NVarChar, 256).Value = c.ColumnName;
                p.Add("@D", SqlDbType.NVarChar, 256).Value = c.DataType;
                p.Add("@PK", SqlDbType.Bit).Value = c.IsPrimaryKey;
                p.Add("@FK", SqlDbType.Bit).Value = c.IsForeignKey;
                // A primary key column is always written as not nullable, whatever the designer
                // sent.
                p.Add("@Null", SqlDbType.Bit).Value = !c.IsPrimaryKey && c.IsNullable;
                // i is zero-based, so the first column gets position 1.
                p.Add("@O", SqlDbType.Int).Value = i + 1;
                p.Add("@Def", SqlDbType.NVarChar, 512).Value = def;
                p.Add("@Desc", SqlDbType.NVarChar).Value = desc;
                p.Add("@Dom", SqlDbType.Int).Value = dom;
                p.Add("@Id", SqlDbType.Bit).Value = c.IsIdentity;
            }
        }

        /// <summary>Exports a project's source model with its domains, groups and naming rules as a JSON file.</summary>
        public async Task<ExportResult> ExportProjectAsync(int projectId, string userId)
        {
            var res = new ExportResult();
            try
            {
                // Ownership is checked before anything is read, and a foreign project returns with
                // only a message.
                if (!await UserOwnsProjectAsync(projectId, userId))
                { res.Success = false; res.Message = "You can only export your own models."; return res; }

                var file = new ModelFileV2();
                // The connection and reader live only in this block, so they are released before
                // the calls below.
                using (var conn = Open())
                using (var cmd = new SqlCommand("SELECT ProjectName, DBType FROM dbo.Diagram_Projects WHERE ProjectID=@P;", conn))
                {
                    cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    if (!await rdr.ReadAsync())
                    { res.Success = false; res.Message = "Model not found."; return res; }
                    file.ProjectName = rdr.GetString(0);
                    // A NULL DBType is exported as "SqlServer".
                    file.DBType = rdr.IsDBNull(1) ? "SqlServer" : rdr.GetString(1);
                }

                // A failed snapshot passes its own message through unchanged.
                var snap = await SnapshotProjectAsync(projectId);
                if (!snap.Success) { res.Success = false; res.Message = snap.Message; return res; }
                // A JSON null gives an empty SnapModel instead of a null model.
                file.Model = JsonSerializer.Deserialize<SnapModel>(snap.Json) ?? new SnapModel();

                file.Domains = await GetDomainsAsync(projectId);
                file.Groups = await GetGroupsAsync(projectId);
                file.NamingRules = await GetNamingRulesAsync(projectId);

                res.Json = JsonSerializer.Serialize(file, ModelFileJson);
                // The file name is the SafeFileName result for the project name plus the fixed
                // ".sqlplanner.json" suffix.
                res.FileName = SafeFileName(file.ProjectName) + ".sqlplanner.json";
                res.Success = true;
                // The counts come from the parsed model and the domain list, not from extra
                // queries.
                res.Message = $"Exported {file.Model.Tables.Count} table(s), {file.Model.Views.Count} view(s), {file.Domains.Count} domain(s).";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = ex.Message;
                _logger.LogError(ex, "Error exporting project {ProjectId}.", projectId);
            }
            return res;
        }
    }
}
