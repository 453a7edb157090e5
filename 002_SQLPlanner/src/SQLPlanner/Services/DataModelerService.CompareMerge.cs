/*
 * Finds likely foreign keys and compares or merges diagram models, reading and writing the
 * Diagram_Projects, Diagram_Tables, Diagram_Columns and Diagram_Relationships tables through
 * parameterized SqlCommands on a connection from Open. Discovery loads a project's tables, columns
 * and declared relationships into memory, then matches each column name against the primary keys
 * of the other tables. Accepting a suggestion inserts one relationship row and flags the child
 * column, both inside one transaction. Comparison loads two projects through LoadCmpModelAsync,
 * keyed by schema-qualified table name, and reports table and column differences. Merging reuses
 * the same loader and the CmpColChanged test to copy tables and columns from a source project into
 * a target inside one transaction, optionally deleting what the source lacks. Each public method
 * catches exceptions, logs them and returns a result object with Success false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class DataModelerService : IDataModelerService
{
    // ============================================================================
    // ==  FK DISCOVERY ============================================================
    // ============================================================================
    // Scans a model's existing columns for likely foreign keys using simple
    // deterministic naming/structure heuristics (no AI):
    //   a) A column named exactly like (or `<other>id`) another table's primary
    //      key, where this column isn't already a FK.
    //   b) A column named `<that-table-name> + <pk-name>`.
    // Results exclude anything already declared as a relationship. All queries
    // are parameterized.

    public async Task<FkDiscovery> DiscoverForeignKeysAsync(int projectId)
    {
        // The result object is returned on both paths; on failure it carries the exception message
        // and whatever items were added before the error.
        var res = new FkDiscovery();
        try
        {
            var tables = new List<DiscTable>();
            // Holds one "tableId|lowercased column name" key for the foreign side of every
            // relationship already declared in the project.
            var existing = new HashSet<string>();

            // The three reads share one connection, and each reader is disposed at the end of its
            // block before the next command runs.
            using (var conn = Open())
            {
                using (var cmd = new SqlCommand(
                    "SELECT TableID, SchemaName, TableName FROM dbo.Diagram_Tables WHERE ProjectID=@P;", conn))
                {
                    cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        tables.Add(new DiscTable { Id = rdr.GetInt32(0),
                            Schema = rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1),
                            Name = rdr.GetString(2) });
                }
                // Lets each column row be attached to its in-memory table by TableID.
                var byId = tables.ToDictionary(t => t.Id);

                using (var cmd = new SqlCommand(
                    @"SELECT c.ColumnID, c.TableID, c.ColumnName, c.IsPrimaryKey, c.IsForeignKey
                        FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID WHERE t.ProjectID=@P;", conn))
                {
                    cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                    {
                        var tid = rdr.GetInt32(1);
                        if (byId.TryGetValue(tid, out var tT))
                            tT.Cols.Add(new DiscCol { Id = rdr.GetInt32(0), Name = rdr.GetString(2),
                                Pk = rdr.GetBoolean(3), Fk = rdr.GetBoolean(4) });
                    }
                }

                using (var cmd = new SqlCommand(
                    @"SELECT r.ForeignTableID, c.ColumnName
                        FROM dbo.Diagram_Relationships r
                        LEFT JOIN dbo.Diagram_Columns c ON c.ColumnID = r.ForeignColumnID WHERE r.ProjectID=@P;", conn))
                {
                    cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                        existing.Add(rdr.GetInt32(0) + "|" + (rdr.IsDBNull(1) ? "*" : rdr.GetString(1).ToLowerInvariant()));
                }
            }

            foreach (var child in tables)
            foreach (var col in child.Cols)
            {
                // Columns already flagged IsForeignKey, or already the foreign side of a declared
                // relationship, are never suggested; the name is lowercased to match the keys
                // built above.
                if (col.Fk) continue;
                if (existing.Contains(child.Id + "|" + col.Name.ToLowerInvariant())) continue;
                var normC = NormId(col.Name);
                foreach (var parent in tables)
                {
                    if (parent.Id == child.Id) continue;
                    // Only the first column flagged as primary key is considered, so a table with
                    // a composite key is matched on one column only, and a table with no key can
                    // never be a parent.
                    var pk = parent.Cols.FirstOrDefault(c => c.Pk);
                    if (pk == null) continue;
                    var normPk = NormId(pk.Name);
                    var normP = NormId(parent.Name);
                    string? reason = null;
                    // The three rules are tried in order and the first match supplies the reason.
                    // The bare key-name rule skips columns that are themselves primary keys, so
                    // two tables keyed on same-named columns do not point at each other; the two
                    // concatenation rules still apply to key columns. Example: if the parent and
                    // key names normalize to "order" and "no", the second rule matches "orderno"
                    // and the third matches "orderid".
                    if (normC == normPk && !col.Pk) reason = "column name matches " + parent.Name + " primary key";
                    else if (normC == normP + normPk) reason = "matches <parent><pk> pattern";
                    else if (normC == normP + "id") reason = "matches <parent>id pattern";
                    if (reason == null) continue;
                    res.Items.Add(new FkSuggestion
                    {
                        ChildTableID = child.Id, ChildTable = child.Schema + "." + child.Name,
                        ChildColumnID = col.Id, ChildColumn = col.Name,
                        ParentTableID = parent.Id, ParentTable = parent.Schema + "." + parent.Name,
                        ParentColumnID = pk.Id, ParentColumn = pk.Name,
                        Reason = reason
                    });
                    // Stopping at the first matching parent limits each child column to one
                    // suggestion, taken from the parent that comes first in the order the table
                    // rows were read.
                    break;
                }
            }
            res.Success = true;
            // Example: three suggestions give "3 candidate relationship(s) found."
            res.Message = res.Items.Count == 0 ? "No candidate relationships found."
                : res.Items.Count + " candidate relationship(s) found.";
        }
        catch (Exception ex)
        {
            res.Success = false;
            res.Message = ex.Message;
            _logger.LogError(ex, "Error discovering FKs for project {ProjectId}.", projectId);
        }
        return res;
    }

    // ==  ACCEPT A DISCOVERED FK =================================================
    public async Task<OperationResult> CreateDiscoveredFkAsync(int projectId, int parentTableId,
        int parentColumnId, int childTableId, int childColumnId)
    {
        var r = new OperationResult();
        try
        {
            using (var conn = Open())
            {
                // Stays false when the child column row is missing or IsPrimaryKey is NULL, since
                // ExecuteScalar then returns null or DBNull.
                bool ident = false;
                string childName = "child", parentName = "parent";
                using (var cmd = new SqlCommand(
                    "SELECT IsPrimaryKey FROM dbo.Diagram_Columns WHERE ColumnID=@C;", conn))
                {
                    cmd.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = childColumnId;
                    var v = await cmd.ExecuteScalarAsync();
                    // A child column that is part of its own table's primary key makes the
                    // relationship identifying.
                    ident = v != null && v != DBNull.Value && (bool)v;
                }
                using (var cmd = new SqlCommand(
                    "SELECT TableName FROM dbo.Diagram_Tables WHERE TableID=@T;", conn))
                {
                    cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = childTableId;
                    var v = await cmd.ExecuteScalarAsync();
                    // The table names only feed the constraint name; if a table row is missing,
                    // the placeholders "child" and "parent" are used instead.
                    if (v != null) childName = v.ToString()!;
                }
                using (var cmd = new SqlCommand(
                    "SELECT TableName FROM dbo.Diagram_Tables WHERE TableID=@T;", conn))
                {
                    cmd.Parameters.Add("@T", System.Data.SqlDbType.Int).Value = parentTableId;
                    var v = await cmd.ExecuteScalarAsync();
                    if (v != null) parentName = v.ToString()!;
                }

                // The lookups above run outside the transaction. The insert and the flag update
                // run inside it, so an exception leaves the transaction uncommitted and disposing
                // it rolls both back.
                using var tx = await conn.BeginTransactionAsync();
                // Example: child table OrderLine and parent table Order give the base name
                // "FK_OrderLine_Order". It is passed to UniqueFkNameAsync together with an empty
                // exclusion array, and the returned name is stored as ConstraintName.
                var baseName = "FK_" + childName + "_" + parentName;
                var name = await UniqueFkNameAsync(conn, (SqlTransaction)tx, projectId, baseName, Array.Empty<int>());
                // The parent becomes the Primary side and the child the Foreign side of the row.
                // Cardinality is always written as OneToMany.
                using (var cmd = new SqlCommand(
                    @"INSERT INTO dbo.Diagram_Relationships
                      (ProjectID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, Cardinality, IsIdentifying, ConstraintName)
                  VALUES (@P,@Pt,@Ft,@Pc,@Fc,'OneToMany',@I,@Cn);", conn, (SqlTransaction)tx))
                {
                    cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
                    cmd.Parameters.Add("@Pt", System.Data.SqlDbType.Int).Value = parentTableId;
                    cmd.Parameters.Add("@Ft", System.Data.SqlDbType.Int).Value = childTableId;
                    cmd.Parameters.Add("@Pc", System.Data.SqlDbType.Int).Value = parentColumnId;
                    cmd.Parameters.Add("@Fc", System.Data.SqlDbType.Int).Value = childColumnId;
                    cmd.Parameters.Add("@I", System.Data.SqlDbType.Bit).Value = ident;
                    cmd.Parameters.Add("@Cn", System.Data.SqlDbType.NVarChar, 256).Value = name;
                    await cmd.ExecuteNonQueryAsync();
                }
                // Setting IsForeignKey makes later discovery runs skip this column through the
                // col.Fk check.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.Diagram_Columns SET IsForeignKey=1 WHERE ColumnID=@C;", conn, (SqlTransaction)tx))
                {
                    cmd.Parameters.Add("@C", System.Data.SqlDbType.Int).Value = childColumnId;
                    await cmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
                r.Success = true;
                r.Message = "Relationship created.";
            }
        }
        catch (Exception ex)
        {
            r.Success = false; r.Message = ex.Message;
            _logger.LogError(ex, "Error creating discovered FK.");
        }
        return r;
    }

    // ============================================================================
    // ==  MODEL COMPARE & MERGE ==================================================
    // ============================================================================
    // Compare two model versions (two Diagram_Projects rows) and optionally
    // merge all of one into the other.
    private async Task<Dictionary<string, CmpTable>> LoadCmpModelAsync(SqlConnection conn, int projectId)
    {
        // Keys are "schema.name" compared without regard to case, so two rows differing only in
        // case share one entry and the row read later wins; byId still holds both so their columns
        // can be attached.
        var tables = new Dictionary<string, CmpTable>(StringComparer.OrdinalIgnoreCase);
        var byId = new Dictionary<int, CmpTable>();
        using (var cmd = new SqlCommand(
            "SELECT TableID, SchemaName, TableName FROM dbo.Diagram_Tables WHERE ProjectID=@P;", conn))
        {
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var t = new CmpTable { TableID = rdr.GetInt32(0),
                    Schema = rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1),
                    Name = rdr.GetString(2) };
                tables[t.Schema + "." + t.Name] = t;
                byId[t.TableID] = t;
            }
        }
        // Rows arrive in OrdinalPosition order. The indexer assignment keeps the last row read
        // when a table has two columns under the same key. A NULL DataType becomes "", a NULL
        // OrdinalPosition becomes 0, and a NULL DefaultValue stays null.
        using (var cmd = new SqlCommand(
            @"SELECT c.ColumnID, c.TableID, c.ColumnName, c.DataType, c.IsPrimaryKey, c.IsNullable, c.OrdinalPosition, c.DefaultValue
                FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID=c.TableID WHERE t.ProjectID=@P ORDER BY c.OrdinalPosition;", conn))
        {
            cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                var tid = rdr.GetInt32(1);
                if (byId.TryGetValue(tid, out var tT))
                    tT.Cols[rdr.GetString(2)] = new CmpCol {
                        ColumnID = rdr.GetInt32(0), Name = rdr.GetString(2),
                        Type = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                        Pk = rdr.GetBoolean(4), Nullable = rdr.GetBoolean(5),
                        Ordinal = rdr.IsDBNull(6) ? 0 : rdr.GetInt32(6),
                        DefaultValue = rdr.IsDBNull(7) ? null : rdr.GetString(7) };
            }
        }
        return tables;
    }

    private static async Task<string> ProjNameAsync(SqlConnection conn, int projectId)
    {
        using var cmd = new SqlCommand(
            "SELECT ProjectName FROM dbo.Diagram_Projects WHERE ProjectID=@P;", conn);
        cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
        var v = await cmd.ExecuteScalarAsync();
        // When no project row exists, a label such as "Project 7" is returned instead.
        return v == null ? "Project " + projectId : v.ToString()!;
    }

    /// <summary>
    /// Types are compared after trimming and without regard to case, so "INT " equals "int".
    /// Ordinal and DefaultValue are not compared, so a column that differs only in position or
    /// default is reported as "same" and is not updated by a merge.
    /// </summary>
    private static bool CmpColChanged(CmpCol a, CmpCol b) =>
        !string.Equals((a.Type ?? "").Trim(), (b.Type ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
        || a.Pk != b.Pk || a.Nullable != b.Nullable;

    public async Task<CompareResult> CompareModelsAsync(int leftProjectId, int rightProjectId)
    {
        var result = new CompareResult();
        try
        {
            using var conn = Open();
            var left  = await LoadCmpModelAsync(conn, leftProjectId);
            var right = await LoadCmpModelAsync(conn, rightProjectId);
            result.LeftName  = await ProjNameAsync(conn, leftProjectId);
            result.RightName = await ProjNameAsync(conn, rightProjectId);

            // The union of both sides' table keys, sorted case-insensitively, gives the report an
            // alphabetical order by schema.name.
            var keys = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in left.Keys) keys.Add(k);
            foreach (var k in right.Keys) keys.Add(k);

            foreach (var k in keys)
            {
                bool inL = left.ContainsKey(k), inR = right.ContainsKey(k);
                var td = new TableDiff();
                // When the table exists on both sides, the left copy supplies the displayed schema
                // and name.
                var any = inL ? left[k] : right[k];
                td.Schema = any.Schema; td.Name = any.Name;
                if (inL && !inR) td.Status = "onlyLeft";
                else if (!inL && inR) td.Status = "onlyRight";
                else
                {
                    var lT = left[k]; var rT = right[k];
                    var allCols = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in lT.Cols.Keys) allCols.Add(c);
                    foreach (var c in rT.Cols.Keys) allCols.Add(c);
                    bool any2 = false;
                    foreach (var c in allCols)
                    {
                        bool cl = lT.Cols.ContainsKey(c), cr = rT.Cols.ContainsKey(c);
                        var cd = new ColDiff { Name = c };
                        // Column statuses are worded from the left model's point of view: "added"
                        // means the column exists only on the left, and "removed" means it exists
                        // only on the right. Only the present side's type is filled in.
                        if (cl && !cr) { cd.Status = "added"; cd.LeftType = lT.Cols[c].Type; any2 = true; }
                        else if (!cl && cr) { cd.Status = "removed"; cd.RightType = rT.Cols[c].Type; any2 = true; }
                        else
                        {
                            cd.LeftType = lT.Cols[c].Type; cd.RightType = rT.Cols[c].Type;
                            if (CmpColChanged(lT.Cols[c], rT.Cols[c]))
                            {
                                cd.Status = "changed"; any2 = true;
                                var parts = new List<string>();
                                // Each detail part reads right -> left. Example: right int NOT
                                // NULL against left bigint NULL gives "type int -> bigint,
                                // nullable False -> True".
                                if (!string.Equals((lT.Cols[c].Type ?? "").Trim(), (rT.Cols[c].Type ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                                    parts.Add("type " + rT.Cols[c].Type + " -> " + lT.Cols[c].Type);
                                if (lT.Cols[c].Pk != rT.Cols[c].Pk) parts.Add("PK " + rT.Cols[c].Pk + " -> " + lT.Cols[c].Pk);
                                if (lT.Cols[c].Nullable != rT.Cols[c].Nullable) parts.Add("nullable " + rT.Cols[c].Nullable + " -> " + lT.Cols[c].Nullable);
                                cd.Detail = string.Join(", ", parts);
                            }
                            else cd.Status = "same";
                        }
                        td.Columns.Add(cd);
                    }
                    td.Status = any2 ? "different" : "same";
                }
                result.Tables.Add(td);
            }
            // Tables marked onlyLeft, onlyRight and different all count toward the number of
            // tables that differ.
            var diffCount = result.Tables.Count(t => t.Status != "same");
            result.Success = true;
            result.Message = diffCount == 0 ? "The two models are identical." : diffCount + " table(s) differ.";
        }
        catch (Exception ex)
        {
            result.Success = false; result.Message = ex.Message;
            _logger.LogError(ex, "Error comparing models {Left}/{Right}.", leftProjectId, rightProjectId);
        }
        return result;
    }

    public async Task<OperationResult> MergeModelsAsync(int leftProjectId, int rightProjectId, string direction, bool applyDeletes)
    {
        var r = new OperationResult();
        // direction: leftToRight (default) or rightToLeft
        int srcId, tgtId;
        // Any direction other than "rightToLeft", in any letter case and including null, copies
        // left into right.
        if (string.Equals(direction, "rightToLeft", StringComparison.OrdinalIgnoreCase))
        { srcId = rightProjectId; tgtId = leftProjectId; }
        else { srcId = leftProjectId; tgtId = rightProjectId; }

        int tAdd = 0, cAdd = 0, cChg = 0, cDel = 0, tDel = 0;
        try
        {
            using var conn = Open();
            var src = await LoadCmpModelAsync(conn, srcId);
            var tgt = await LoadCmpModelAsync(conn, tgtId);
            // Both models are loaded before the transaction starts, so the loops work on
            // snapshots. Every write goes through the transaction, so a failure part way through
            // commits nothing, and the counters then go unreported.
            using var tx = await conn.BeginTransactionAsync();

            // ADD new tables
            foreach (var sk in src)
            {
                var sT = sk.Value;
                if (!tgt.TryGetValue(sk.Key, out var tT))
                {
                    // Columns of a newly added table are renumbered 0..n-1 in source ordinal
                    // order. Example: source ordinals 1, 3 and 7 become 0, 1 and 2.
                    var newId = await InsertCmpTableAsync(conn, (SqlTransaction)tx, tgtId, sT.Schema, sT.Name);
                    tAdd++;
                    int ord = 0;
                    foreach (var c in sT.Cols.Values.OrderBy(c => c.Ordinal))
                    { await InsertCmpColumnAsync(conn, (SqlTransaction)tx, newId, c, ord++); cAdd++; }
                    continue;
                }
                // existing table: add / update columns
                foreach (var c in sT.Cols.Values.OrderBy(c => c.Ordinal))
                {
                    // A column added to an existing table keeps the source Ordinal value as it is,
                    // unlike columns of new tables, which are renumbered.
                    if (!tT.Cols.TryGetValue(c.Name, out var tc))
                    { await InsertCmpColumnAsync(conn, (SqlTransaction)tx, tT.TableID, c, c.Ordinal); cAdd++; }
                    else if (CmpColChanged(c, tc))
                    { await UpdateCmpColumnAsync(conn, (SqlTransaction)tx, tc.ColumnID, c); cChg++; }
                }
                // With applyDeletes, target columns whose names have no match in the matching
                // source table are deleted.
                if (applyDeletes)
                    foreach (var tc in tT.Cols.Values)
                        if (!sT.Cols.ContainsKey(tc.Name))
                        { await DeleteCmpColumnAsync(conn, (SqlTransaction)tx, tc.ColumnID); cDel++; }
            }
            // Table deletions run after all additions and updates. Only tables present in the
            // target and absent from the source are removed.
            if (applyDeletes)
                foreach (var tk in tgt)
                    if (!src.ContainsKey(tk.Key))
                    { await DeleteCmpTableCascadeAsync(conn, (SqlTransaction)tx, tk.Value.TableID); tDel++; }

            await tx.CommitAsync();
            r.Success = true;
            // Updated is the sum of every added, changed and deleted table and column.
            r.Updated = tAdd + cAdd + cChg + cDel + tDel;
            // Example without deletes: "Merged: +1 tables, +4 cols, ~2 cols."
            r.Message = $"Merged: +{tAdd} tables, +{cAdd} cols, ~{cChg} cols" + (applyDeletes ? $", -{cDel} cols, -{tDel} tables" : "") + ".";
        }
        catch (Exception ex)
        {
            r.Success = false; r.Message = ex.Message;
            _logger.LogError(ex, "Error merging models.");
        }
        return r;
    }

    private static async Task<int> InsertCmpTableAsync(SqlConnection conn, SqlTransaction tx, int projectId, string schema, string name)
    {
        // A new table is placed at position 60,60 with width 200, and OUTPUT INSERTED.TableID
        // returns its new key as the scalar result.
        using var cmd = new SqlCommand(
            @"INSERT INTO dbo.Diagram_Tables (ProjectID, SchemaName, TableName, X_Position, Y_Position, BoxWidth) OUTPUT INSERTED.TableID VALUES (@P,@S,@N,60,60,200);", conn, tx);
        cmd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = projectId;
        // A null or empty schema is stored as "dbo", matching the default the loaders apply when
        // reading.
        cmd.Parameters.Add("@S", System.Data.SqlDbType.NVarChar, 128).Value = string.IsNullOrEmpty(schema) ? "dbo" : schema;
        cmd.Parameters.Add("@N", System.Data.SqlDbType.NVarChar, 128).Value = name;
        return (int)(await cmd.ExecuteScalarAsync())!;
    }
}
