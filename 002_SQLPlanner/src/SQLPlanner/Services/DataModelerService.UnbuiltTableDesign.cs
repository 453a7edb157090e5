/*
 * Saves an edited table design in one transaction: after validating the request, it rewrites the
 * table row and then brings the table's columns, indexes and design steps in line with the
 * request. Columns the request no longer carries are unlinked first. Their relationships are
 * deleted, and their names are taken out of the table's stored index column lists, before the
 * column rows are deleted. Remaining columns are updated or inserted in request order. Indexes and
 * design steps are wiped and reinserted. An exception inside the main block rolls everything back
 * and is returned as a failed result.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using SQLPlanner.Data;
using SQLPlanner.Infrastructure;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class DataModelerService : IDataModelerService
{
    /// <summary>Deletes the relationships that use a column and removes the column from the table's index column lists (case-insensitive match of the token).</summary>
    private static async Task UnlinkColumnFromIndexListsAsync(SqlConnection conn, SqlTransaction tx, int tableId, int columnId, string columnName)
    {
        // Matches the column on either end of a relationship, so links where it is the referenced
        // key and links where it references another column are both found.
        const string qRels = @"SELECT RelID FROM dbo.Diagram_Relationships WHERE PrimaryColumnID = @C OR ForeignColumnID = @C;";
        var relIds = new List<int>();
        // The IDs are read to the end before any other command runs, because this connection and
        // transaction are reused for the follow-up queries.
        await using (var cmd = new SqlCommand(qRels, conn, tx))
        {
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                relIds.Add(r.GetInt32(0));
        }

        // Each found RelID is widened to the IDs RelGroupAsync returns for it, and the set merges
        // overlapping groups so every RelID appears once in the IN list.
        var relToDelete = new HashSet<int>();
        foreach (var rid in relIds)
        {
            var group = await RelGroupAsync(conn, tx, rid);
            foreach (var g in group)
                relToDelete.Add(g);
        }

        // The guard keeps an empty set from ever reaching the IN list; the callback passed below
        // does nothing.
        if (relToDelete.Count > 0)
        {
            await DeleteRelationshipsWhereAsync(
                conn,
                tx,
                "RelID IN (" + IdList(relToDelete) + ")",
                _ => { });
        }

        // Changes are only collected while the reader is open and are applied after it is
        // disposed.
        var inds = new List<(int IndexId, string List)>();
        const string qInd = @"SELECT IndexID, ColumnList FROM dbo.Diagram_Indexes WHERE TableID = @T;";
        await using (var cmd = new SqlCommand(qInd, conn, tx))
        {
            cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A NULL column list is handled like an empty one.
                var cl = r.IsDBNull(1) ? "" : r.GetString(1);
                // Tokens are compared after StripDir, ignoring case, so removing column "b" from
                // the list "A,b" leaves ["A"].
                var parts = cl.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && !string.Equals(StripDir(s), columnName, StringComparison.OrdinalIgnoreCase)).ToList();
                var b = string.Join(", ", parts);
                // The new list is compared with the trimmed original, so a list like "A,B" is
                // rewritten as "A, B" even when the column was not in it.
                if (!string.Equals(b, cl.Trim(), StringComparison.Ordinal))
                    inds.Add((r.GetInt32(0), b));
            }
        }

        foreach (var (id, list) in inds)
        {
            // An index left with no columns is deleted rather than stored with an empty list.
            if (list.Length == 0)
                await ExecAsync(conn, tx, @"DELETE FROM dbo.Diagram_Indexes WHERE IndexID = @I;", p => p.Add("@I", SqlDbType.Int).Value = id);
            else
                await ExecAsync(conn, tx, @"UPDATE dbo.Diagram_Indexes SET ColumnList = @L WHERE IndexID = @I;", p =>
                {
                    p.Add("@L", SqlDbType.NVarChar, 1024).Value = list;
                    p.Add("@I", SqlDbType.Int).Value = id;
                });
        }
    }

    /// <summary>
    /// Validation failures return before any connection is opened. Later failures inside the try
    /// come back with Success false and the exception message.
    /// </summary>
    public async Task<OperationResult> SaveTableDesignAsync(SaveTableDesignRequest req)
    {
        var r = new OperationResult();
        if (string.IsNullOrWhiteSpace(req.TableName))
        {
            r.Success = false;
            r.Message = "Table name is required.";
            return r;
        }

        // A blank schema falls back to dbo; names are stored trimmed.
        var sname = string.IsNullOrWhiteSpace(req.SchemaName) ? "dbo" : req.SchemaName.Trim();
        var tname = req.TableName.Trim();
        if (req.Columns == null || req.Columns.Count == 0)
        {
            r.Success = false;
            r.Message = "At least one column is required.";
            return r;
        }

        // A positive ColumnID marks an existing column to keep and update. Zero or negative means
        // a new column, which is inserted further down.
        var keepIds = new HashSet<int>();
        for (var i = 0; i < req.Columns.Count; i++)
        {
            var col = req.Columns[i];
            if (col.ColumnID > 0)
                keepIds.Add(col.ColumnID);
        }

        // This uses the same test as the insert loop below, so a design that passes is sure to get
        // at least one unique index inserted.
        if (!req.Indexes.Any(ix =>
            ix.IsUnique
            && ix.ColumnNames.Count > 0
            && ix.ColumnNames.All(cn => !string.IsNullOrWhiteSpace(cn))))
        {
            r.Success = false;
            r.Message =
                "Every design must have at least one unique index (Columns tab). Each unique index needs at least one column; only ‘A row’ and ‘A column’ sections apply model rules. Table-only Indexes are not used by the Planner or system tables.";
            return r;
        }

        await using var c = await Db.OpenAsync();
        // Every statement below, including the helper calls, runs on this connection and
        // transaction, so a rollback undoes all of them.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync();

        const string tableExists = @"SELECT 1 FROM dbo.Diagram_Tables WHERE TableID = @T";
        // This existence check sits outside the try, so an error here reaches the caller. A
        // missing table rolls back the still-empty transaction before returning.
        await using (var cmd = new SqlCommand(tableExists, c, tx))
        {
            cmd.Parameters.Add("@T", SqlDbType.Int).Value = req.TableId;
            if (await cmd.ExecuteScalarAsync() == null)
            {
                await tx.RollbackAsync();
                r.Success = false;
                r.Message = "Table not found.";
                return r;
            }
        }
        try
        {
            const string upTable = @"UPDATE dbo.Diagram_Tables SET TableName=@N, SchemaName=@S, TableComment=@D, DateModified=GETDATE() WHERE TableID=@T;";
            await ExecAsync(c, tx, upTable, p =>
            {
                p.Add("@S", SqlDbType.NVarChar, 256).Value = sname;
                p.Add("@N", SqlDbType.NVarChar, 256).Value = tname;
                p.Add("@D", SqlDbType.NVarChar).Value = string.IsNullOrWhiteSpace(req.Description) ? (object)DBNull.Value : req.Description.Trim();
                p.Add("@T", SqlDbType.Int).Value = req.TableId;
            });
            // This is called with the same transaction before any column is touched, so it is
            // undone with the rest on failure.
            await TableDesignSchemaSync.EnsureColumnSequenceTriggerAsync(c, tx, req.TableId);

            var desiredIds = keepIds;
            // The current columns are read inside the transaction, so the comparison below sees
            // the table as this save found it.
            var existing = await Load(c, tx, req.TableId);
            foreach (var ex in existing)
            {
                // Unlinking must come before the DELETE below, while each dropped column's ID and
                // name can still be matched in relationships and index lists.
                if (!desiredIds.Contains(ex.ColumnID))
                    await UnlinkColumnFromIndexListsAsync(c, tx, req.TableId, ex.ColumnID, ex.ColumnName);
            }

            // With no kept IDs the NOT IN clause is omitted and every column of the table is
            // deleted. With kept IDs {3, 7}, only columns other than 3 and 7 are removed.
            var deleteCols = "DELETE FROM dbo.Diagram_Columns WHERE TableID = @T " + (desiredIds.Count == 0 ? "" : $" AND ColumnID NOT IN ({IdList(desiredIds)})");
            await ExecAsync(c, tx, deleteCols, p => p.Add("@T", SqlDbType.Int).Value = req.TableId);

            var orderIndex = 0;
            foreach (var c0 in req.Columns)
            {
                // OrderIndex is rebuilt 1-based from request order, so three columns get 1, 2 and
                // 3 whatever their old positions were.
                orderIndex++;
                var o = orderIndex;
                object? def = string.IsNullOrWhiteSpace(c0.DefaultValue) ? DBNull.Value : c0.DefaultValue.Trim();
                object? desc = string.IsNullOrWhiteSpace(c0.ColumnDescription) ? DBNull.Value : c0.ColumnDescription.Trim();
                // A null, zero or negative VocabularyID is stored as NULL.
                object? dom = c0.VocabularyID is > 0 ? c0.VocabularyID : DBNull.Value;
                if (c0.ColumnID > 0)
                {
                    // The TableID condition means a ColumnID that belongs to another table updates
                    // nothing.
                    const string up = @"UPDATE dbo.Diagram_Columns SET ColumnName=@N, DataType=@D, IsPrimaryKey=@PK, IsNullable=@Null, OrderIndex=@O, DefaultValue=@Def, ColumnDescription=@Desc, VocabularyID=@Dom, IsForeignKey=@FK, IsIdentity=@Id WHERE ColumnID=@C AND TableID=@T;";
                    await ExecAsync(c, tx, up, p =>
                    {
                        p.Add("@N", SqlDbType.NVarChar, 256).Value = c0.ColumnName;
                        p.Add("@D", SqlDbType.NVarChar, 256).Value = c0.DataType;
                        p.Add("@PK", SqlDbType.Bit).Value = c0.IsPrimaryKey;
                        // A primary-key column is always stored as not nullable, whatever
                        // IsNullable says.
                        p.Add("@Null", SqlDbType.Bit).Value = !c0.IsPrimaryKey && c0.IsNullable;
                        p.Add("@O", SqlDbType.Int).Value = o;
                        p.Add("@Def", SqlDbType.NVarChar, 512).Value = def;
                        p.Add("@Desc", SqlDbType.NVarChar).Value = desc;
                        p.Add("@Dom", SqlDbType.Int).Value = dom;
                        p.Add("@FK", SqlDbType.Bit).Value = c0.IsForeignKey;
                        p.Add("@Id", SqlDbType.Bit).Value = c0.IsIdentity;
                        p.Add("@C", SqlDbType.Int).Value = c0.ColumnID;
                        p.Add("@T", SqlDbType.Int).Value = req.TableId;
                    });
                }
                else
                {
                    const string ins = @"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, OrderIndex, DefaultValue, ColumnDescription, VocabularyID, IsIdentity) VALUES (@T, @N, @D, @PK, @FK, @Null, @O, @Def, @Desc, @Dom, @Id);";
                    await ExecAsync(c, tx, ins, p =>
                    {
                        p.Add("@T", SqlDbType.Int).Value = req.TableId;
                        p.Add("@N", SqlDbType.NVarChar, 256).Value = c0.ColumnName;
                        p.Add("@D", SqlDbType.NVarChar, 256).Value = c0.DataType;
                        p.Add("@PK", SqlDbType.Bit).Value = c0.IsPrimaryKey;
                        p.Add("@FK", SqlDbType.Bit).Value = c0.IsForeignKey;
                        p.Add("@Null", SqlDbType.Bit).Value = !c0.IsPrimaryKey && c0.IsNullable;
                        p.Add("@O", SqlDbType.Int).Value = o;
                        p.Add("@Def", SqlDbType.NVarChar, 512).Value = def;
                        p.Add("@Desc", SqlDbType.NVarChar).Value = desc;
                        p.Add("@Dom", SqlDbType.Int).Value = dom;
                        p.Add("@Id", SqlDbType.Bit).Value = c0.IsIdentity;
                    });
                }
            }

            // Indexes are not diffed: all of the table's rows are deleted and rebuilt from the
            // request.
            await ExecAsync(c, tx, @"DELETE FROM dbo.Diagram_Indexes WHERE TableID=@T", p => p.Add("@T", SqlDbType.Int).Value = req.TableId);
            foreach (var ix in req.Indexes)
            {
                // Indexes with no columns or with a blank column name are dropped without error.
                if (ix.ColumnNames.Count == 0 || ix.ColumnNames.Any(string.IsNullOrWhiteSpace))
                    continue;

                var list = string.Join(", ", ix.ColumnNames.Select(x => x.Trim()));
                // An unnamed index is stored as "IX".
                var iName = string.IsNullOrWhiteSpace(ix.Name) ? "IX" : ix.Name!.Trim();
                const string insI = @"INSERT INTO dbo.Diagram_Indexes (TableID, IndexName, IsUnique, ColumnList) VALUES (@T, @N, @U, @L);";
                await ExecAsync(c, tx, insI, p =>
                {
                    p.Add("@T", SqlDbType.Int).Value = req.TableId;
                    p.Add("@N", SqlDbType.NVarChar, 256).Value = iName;
                    p.Add("@U", SqlDbType.Bit).Value = ix.IsUnique;
                    p.Add("@L", SqlDbType.NVarChar, 1024).Value = list;
                });
            }

            await ExecAsync(c, tx, @"DELETE FROM dbo.Diagram_DesignSteps WHERE TableID=@T", p => p.Add("@T", SqlDbType.Int).Value = req.TableId);

            // Steps that NormalizeDesignStep turns into null are dropped. The rest are sorted by
            // their requested SortOrder, with ties broken by step name; inputs (10,"A"), (5,"C"),
            // (5,"B") are inserted as B, C, A.
            var orderedSteps = req.DesignSteps
                .Select((item) => (Original: item, Normalized: NormalizeDesignStep(item)))
                .Where(x => x.Normalized is not null)
                .Select(x => (x.Original.SortOrder, Normalized: x.Normalized!))
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Normalized.StepName)
                .Select(x => x.Normalized);

            // SortOrder is assigned by the database as the table's current maximum plus one.
            // Because the steps were just deleted, the first insert gets ISNULL(NULL,-1)+1 = 0 and
            // the rest follow as 1, 2 and so on.
            const string insS = @"INSERT INTO dbo.Diagram_DesignSteps (TableID, StepName, Expression, SortOrder) SELECT @T, @N, @E, ISNULL(MAX(SortOrder), -1) + 1 FROM dbo.Diagram_DesignSteps WHERE TableID = @T;";
            foreach (var st in orderedSteps)
            {
                await ExecAsync(c, tx, insS, p =>
                {
                    p.Add("@T", SqlDbType.Int).Value = req.TableId;
                    p.Add("@N", SqlDbType.NVarChar, 256).Value = st.StepName;
                    p.Add("@E", SqlDbType.NVarChar, 2048).Value = st.Expression;
                });
            }

            // Only a commit makes the table, column, index and step changes visible together.
            await tx.CommitAsync();
            r.Message = "Design saved.";
            return r;
        }
        catch (Exception ex)
        {
            // The rollback has its own try, so a failed rollback cannot hide the original
            // exception.
            try
            {
                await tx.RollbackAsync();
            }
            catch
            {
            }

            r.Success = false;
            // The caller receives the raw exception message as the failure text.
            r.Message = ex.Message;
            return r;
        }
    }
}
