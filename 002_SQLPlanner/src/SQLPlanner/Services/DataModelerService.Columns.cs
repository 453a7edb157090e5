/*
 * Handles single edits made on the diagram: loading one table with its columns, adding, updating,
 * flagging and deleting columns, and adding or deleting relationships. Each public method opens
 * its own connection, catches every exception, logs it and returns a result whose Success and
 * Message the caller reads. A validation failure returns early with only a message set. Edits that
 * touch more than one row run in one transaction and call StampProjectAsync for the owning project
 * before committing. A return before the commit disposes the transaction unfinished, so nothing is
 * written. DeleteColumnAsync and SaveTableDesignAsync both call DetachColumnAsync before removing
 * a column row.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>Single table, column and relationship edits from the diagram.</summary>
public partial class DataModelerService : IDataModelerService
{
    /// <summary>
    /// Returns null both for an unknown id and for a logged failure, so callers cannot tell the two
    /// apart. A NULL schema name is shown as dbo. Columns are ordered by OrdinalPosition with
    /// ColumnID breaking ties, which matches the positions SaveTableDesignAsync writes from 1.
    /// </summary>
    public async Task<TableEditDto?> GetTableAsync(int tableId)
    {
        try
        {
            // Both readers run in turn on the same connection. Each reader is disposed at the end
            // of its using block before the next command executes, because a connection without
            // multiple active result sets allows only one open reader.
            using var conn = Open();
            TableEditDto? dto = null;
            using (var cmd = new SqlCommand("SELECT TableID, ProjectID, SchemaName, TableName FROM dbo.Diagram_Tables WHERE TableID = @T;", conn))
            {
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                    dto = new TableEditDto { TableID = rdr.GetInt32(0), ProjectID = rdr.GetInt32(1), SchemaName = rdr.IsDBNull(2) ? "dbo" : rdr.GetString(2), TableName = rdr.GetString(3) };
            }
            // With no table row, the column query is skipped entirely.
            if (dto == null) return null;

            using (var cmd = new SqlCommand(
                @"SELECT ColumnID, ColumnName, DataType, IsPrimaryKey, IsForeignKey, IsNullable, IsIdentity
                    FROM dbo.Diagram_Columns WHERE TableID = @T ORDER BY OrdinalPosition, ColumnID;", conn))
            {
                cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    dto.Columns.Add(new ColumnDto
                    {
                        ColumnID = rdr.GetInt32(0),
                        ColumnName = rdr.GetString(1),
                        DataType = rdr.GetString(2),
                        IsPrimaryKey = rdr.GetBoolean(3),
                        IsForeignKey = rdr.GetBoolean(4),
                        IsNullable = rdr.GetBoolean(5),
                        IsIdentity = rdr.GetBoolean(6)
                    });
            }
            return dto;
        }
        catch (Exception ex)
        {
            // Any read failure, such as GetString on a NULL column, ends here and also yields
            // null.
            _logger.LogError(ex, "Error loading table {TableId}.", tableId);
            return null;
        }
    }

    /// <summary>
    /// Trims the name and refuses an empty one before any connection is opened. A blank data type
    /// becomes int, so "" and "  " both store "int". r.Id carries whatever InsertColumnAsync
    /// returns for the new row.
    /// </summary>
    public async Task<IdResult> AddColumnAsync(int tableId, string columnName, string dataType, bool isPk, bool isNullable)
    {
        var r = new IdResult();
        try
        {
            var name = (columnName ?? "").Trim();
            if (name.Length == 0) { r.Message = "Enter a column name."; return r; }
            using var conn = Open();
            // BeginTransactionAsync returns a DbTransaction; the cast is needed because the
            // SqlCommand constructors used with it take a SqlTransaction.
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            var head = await TableHeadAsync(conn, tx, tableId);
            // Returning inside the using scope disposes the uncommitted transaction, so nothing is
            // inserted.
            if (head == null) { r.Message = "The table no longer exists."; return r; }
            r.Id = await InsertColumnAsync(conn, tx, tableId, name, string.IsNullOrWhiteSpace(dataType) ? "int" : dataType.Trim(), isPk, false, isNullable);
            // The stamp runs inside the same transaction, so it commits or rolls back together
            // with the insert.
            await StampProjectAsync(conn, tx, head.Value.projectId);
            await tx.CommitAsync();
            r.Success = true;
            r.Message = "Column added.";
        }
        catch (Exception ex)
        {
            // The raw exception text becomes the message shown to the caller.
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error adding column to table {TableId}.", tableId);
        }
        return r;
    }

    /// <summary>
    /// Runs a single UPDATE with no transaction. r.Updated is the affected row count, so Success
    /// true with Updated 0 means no column had that id. The name and type are trimmed the same way
    /// as in AddColumnAsync.
    /// </summary>
    public async Task<OperationResult> UpdateColumnAsync(int columnId, string columnName, string dataType, bool isPk, bool isNullable)
    {
        var r = new OperationResult();
        try
        {
            var name = (columnName ?? "").Trim();
            if (name.Length == 0) { r.Message = "Enter a column name."; return r; }
            using var conn = Open();
            using var cmd = new SqlCommand(
                "UPDATE dbo.Diagram_Columns SET ColumnName = @N, DataType = @D, IsPrimaryKey = @PK, IsNullable = @Null WHERE ColumnID = @C;", conn);
            cmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = name;
            cmd.Parameters.Add("@D", SqlDbType.NVarChar, 256).Value = string.IsNullOrWhiteSpace(dataType) ? "int" : dataType.Trim();
            cmd.Parameters.Add("@PK", SqlDbType.Bit).Value = isPk;
            // A primary key column is always stored as not nullable.
            cmd.Parameters.Add("@Null", SqlDbType.Bit).Value = !isPk && isNullable;
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
            // ExecuteNonQueryAsync returns the number of rows changed: 1 for a found column,
            // otherwise 0.
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Column updated.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error updating column {ColumnId}.", columnId);
        }
        return r;
    }

    /// <summary>Deletes the column, the relationships that use it and its entries in the table's index lists.</summary>
    public async Task<OperationResult> DeleteColumnAsync(int columnId)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            // tableId stays 0 when the SELECT finds no row, and the next check reads that as a
            // missing column.
            int tableId = 0; string name = "";
            using (var cmd = new SqlCommand("SELECT TableID, ColumnName FROM dbo.Diagram_Columns WHERE ColumnID = @C;", conn, tx))
            {
                cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
                using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync()) { tableId = rdr.GetInt32(0); name = rdr.GetString(1); }
            }
            if (tableId == 0) { r.Message = "The column no longer exists."; return r; }
            // head may be null here. The delete still goes ahead and only the project stamp is
            // skipped.
            var head = await TableHeadAsync(conn, tx, tableId);
            // Detaching first clears the relationships and index entries that name the column, in
            // the same transaction, before its row is removed.
            await DetachColumnAsync(conn, tx, columnId, tableId, name);
            await ExecAsync(conn, tx, "DELETE FROM dbo.Diagram_Columns WHERE ColumnID = @C;", p => p.Add("@C", SqlDbType.Int).Value = columnId);
            if (head != null) await StampProjectAsync(conn, tx, head.Value.projectId);
            await tx.CommitAsync();
            // Fixed at 1 rather than taken from the DELETE's row count.
            r.Updated = 1;
            r.Success = true;
            r.Message = "Column deleted.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error deleting column {ColumnId}.", columnId);
        }
        return r;
    }

    /// <summary>The only call that sets the FK flag. A primary key column is stored as not nullable.</summary>
    public async Task<OperationResult> SetColumnFlagsAsync(int columnId, bool isPk, bool isFk, bool isNullable)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var cmd = new SqlCommand(
                "UPDATE dbo.Diagram_Columns SET IsPrimaryKey = @PK, IsForeignKey = @FK, IsNullable = @Null WHERE ColumnID = @C;", conn);
            cmd.Parameters.Add("@PK", SqlDbType.Bit).Value = isPk;
            cmd.Parameters.Add("@FK", SqlDbType.Bit).Value = isFk;
            // Example: isPk true with isNullable true stores IsNullable 0; isPk false keeps
            // isNullable as passed.
            cmd.Parameters.Add("@Null", SqlDbType.Bit).Value = !isPk && isNullable;
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Column saved.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error setting flags of column {ColumnId}.", columnId);
        }
        return r;
    }

    /// <summary>An empty default is stored as NULL; longer than 512 characters is refused.</summary>
    public async Task<OperationResult> SetColumnDefaultAsync(int columnId, string defaultValue)
    {
        var r = new OperationResult();
        try
        {
            // The length limit applies to the trimmed text. "   " becomes "" and is stored as
            // NULL; 513 characters after trimming are refused before any connection opens.
            var def = (defaultValue ?? "").Trim();
            if (def.Length > 512) { r.Message = "The default is longer than 512 characters."; return r; }
            using var conn = Open();
            using var cmd = new SqlCommand("UPDATE dbo.Diagram_Columns SET DefaultValue = @D WHERE ColumnID = @C;", conn);
            cmd.Parameters.Add("@D", SqlDbType.NVarChar, 512).Value = def.Length == 0 ? DBNull.Value : def;
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
            r.Updated = await cmd.ExecuteNonQueryAsync();
            r.Success = true;
            r.Message = "Default saved.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error setting default of column {ColumnId}.", columnId);
        }
        return r;
    }

    /// <summary>
    /// Links parent to child: every primary key column of the parent is mapped to the child column of
    /// the same name, which is created when missing (a self-reference gets "Parent" + name).
    /// </summary>
    public async Task<IdResult> AddRelationshipAsync(int projectId, int primaryTableId, int foreignTableId, bool isIdentifying)
    {
        var r = new IdResult();
        try
        {
            // A relationship from a table to itself is a self-reference. It may not be
            // identifying, and its child columns get the "Parent" prefix.
            bool selfRef = primaryTableId == foreignTableId;
            if (isIdentifying && selfRef) { r.Message = "A self-referencing relationship cannot be identifying."; return r; }
            using var conn = Open();
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            var ph = await TableHeadAsync(conn, tx, primaryTableId);
            var fh = await TableHeadAsync(conn, tx, foreignTableId);
            // Both tables are read inside the transaction. A missing table, or one whose projectId
            // differs from the argument, stops the method before any write.
            if (ph == null || fh == null) { r.Message = "Parent or child table no longer exists."; return r; }
            if (ph.Value.projectId != projectId || fh.Value.projectId != projectId) { r.Message = "Both tables must belong to this model."; return r; }
            // Only the parent's primary key columns take part. One pair is built for each of them,
            // so a two-column key gives two relationship rows.
            var pk = (await TableColumnsAsync(conn, tx, primaryTableId)).Where(c => c.IsPrimaryKey).ToList();
            if (pk.Count == 0) { r.Message = ph.Value.table + " has no primary key to refer to."; return r; }
            var childCols = await TableColumnsAsync(conn, tx, foreignTableId);

            var pairs = new List<(int primaryColumnId, int foreignColumnId)>();
            foreach (var pc in pk)
            {
                // Example: a parent key column Id gives the child column Id, or ParentId when the
                // table refers to itself.
                var name = selfRef ? "Parent" + pc.ColumnName : pc.ColumnName;
                // Names match case-insensitively. An existing child column is reused as it is,
                // even if its data type differs from the parent column's.
                var existing = childCols.FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
                // A missing child column is created with the parent column's data type. It is
                // flagged as primary key exactly when the relationship is identifying, and
                // nullable only when it is not identifying. It also gets true in the slot
                // AddColumnAsync passes false.
                int fid = existing?.ColumnID
                          ?? await InsertColumnAsync(conn, tx, foreignTableId, name, pc.DataType, isIdentifying, true, !isIdentifying);
                pairs.Add((pc.ColumnID, fid));
            }
            // The base name is "FK_" + child table + "_" + parent table, e.g. FK_Orders_Customers.
            // UniqueFkNameAsync receives that base and an empty id array.
            var constraint = await UniqueFkNameAsync(conn, tx, projectId, "FK_" + fh.Value.table + "_" + ph.Value.table, Array.Empty<int>());
            var newIds = new List<int>();
            // Writes one row per pair, all sharing the constraint name and the cardinality
            // "OneToMany". The new row ids are collected into newIds.
            await InsertRelRowsAsync(conn, tx, projectId, primaryTableId, foreignTableId, pairs, isIdentifying, "OneToMany", constraint, newIds);
            await StampProjectAsync(conn, tx, projectId);
            await tx.CommitAsync();
            // The first inserted row's id stands for the whole relationship.
            r.Id = newIds[0];
            r.Success = true;
            r.Message = $"Relationship {constraint} added.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error adding relationship in project {ProjectId}.", projectId);
        }
        return r;
    }

    /// <summary>Deletes the relationship with every row of its foreign key (composite keys share the constraint name).</summary>
    public async Task<OperationResult> DeleteRelationshipAsync(int relId)
    {
        var r = new OperationResult();
        try
        {
            using var conn = Open();
            using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            // The group holds the ids of every row of the same key. An empty group means relId is
            // gone.
            var group = await RelGroupAsync(conn, tx, relId);
            if (group.Count == 0) { r.Message = "The relationship no longer exists."; return r; }
            int projectId = 0;
            using (var cmd = new SqlCommand("SELECT ProjectID FROM dbo.Diagram_Relationships WHERE RelID = @R;", conn, tx))
            {
                cmd.Parameters.Add("@R", SqlDbType.Int).Value = relId;
                // The project id is read from the relId row itself, before the group is deleted.
                projectId = (int)(await cmd.ExecuteScalarAsync())!;
            }
            // All rows of the group go in one statement. The empty lambda adds no parameters.
            // Updated is the count DeleteRelationshipsWhereAsync returns.
            r.Updated = await DeleteRelationshipsWhereAsync(conn, tx, "RelID IN (" + IdList(group) + ")", _ => { });
            await StampProjectAsync(conn, tx, projectId);
            await tx.CommitAsync();
            r.Success = true;
            r.Message = "Relationship deleted.";
        }
        catch (Exception ex)
        {
            r.Success = false;
            r.Message = ex.Message;
            _logger.LogError(ex, "Error deleting relationship {RelId}.", relId);
        }
        return r;
    }

    /// <summary>
    /// Before a column is deleted: removes every foreign key that uses it (all rows of each key) and
    /// drops it from the table's index column lists; an index left without columns is deleted.
    /// </summary>
    private static async Task DetachColumnAsync(SqlConnection conn, SqlTransaction tx, int columnId, int tableId, string columnName)
    {
        // Collects every relationship row where the column is either the parent or the child side.
        var relIds = new List<int>();
        using (var cmd = new SqlCommand("SELECT RelID FROM dbo.Diagram_Relationships WHERE PrimaryColumnID = @C OR ForeignColumnID = @C;", conn, tx))
        {
            cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync()) relIds.Add(rdr.GetInt32(0));
        }
        // A HashSet so that rows of one composite key, reached through several rel ids, are listed
        // and deleted once.
        var group = new HashSet<int>();
        foreach (var rid in relIds)
            group.UnionWith(await RelGroupAsync(conn, tx, rid));
        // When no relationship uses the column, the delete is skipped.
        if (group.Count > 0)
            await DeleteRelationshipsWhereAsync(conn, tx, "RelID IN (" + IdList(group) + ")", _ => { });

        var lists = new List<(int Id, string List)>();
        using (var cmd = new SqlCommand("SELECT IndexID, ISNULL(ColumnList,'') FROM dbo.Diagram_Indexes WHERE TableID = @T;", conn, tx))
        {
            cmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                // Example: deleting column Id from the list "Name DESC, Id" gives the items "Name
                // DESC" and "Id". Names are compared after StripDir, so "Name DESC" is kept and
                // the stored list becomes "Name DESC".
                var items = rdr.GetString(1).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                var kept = items.Where(s => !string.Equals(StripDir(s), columnName, StringComparison.OrdinalIgnoreCase)).ToList();
                // Only indexes whose list actually changed are recorded, each rejoined with ", ".
                if (kept.Count != items.Count) lists.Add((rdr.GetInt32(0), string.Join(", ", kept)));
            }
        }
        // The writes wait until the reader above is closed, because the connection cannot run
        // another command while that reader is open.
        foreach (var (id, list) in lists)
        {
            // An index left with no columns is deleted rather than saved with an empty list.
            if (list.Length == 0)
                await ExecAsync(conn, tx, "DELETE FROM dbo.Diagram_Indexes WHERE IndexID = @I;", p => p.Add("@I", SqlDbType.Int).Value = id);
            else
                await ExecAsync(conn, tx, "UPDATE dbo.Diagram_Indexes SET ColumnList = @L WHERE IndexID = @I;", p =>
                {
                    p.Add("@L", SqlDbType.NVarChar, 1024).Value = list;
                    p.Add("@I", SqlDbType.Int).Value = id;
                });
        }
    }

    /// <summary>Order-insensitive key of a column set (see Canon).</summary>
    private static string Key(IEnumerable<string> cols) => Canon(cols);

    /// <summary>Name form used to match column names (see Alnum).</summary>
    private static string Norm(string s) => Alnum(s);
}
