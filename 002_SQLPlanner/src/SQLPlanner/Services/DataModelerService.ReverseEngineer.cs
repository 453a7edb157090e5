/*
 * Lists the databases or schema owners on a source server, and rebuilds a project's Diagram_* rows
 * from a live read of a source schema. ListDatabasesAsync queries sys.databases directly for SQL
 * Server and hands other platforms to a provider from ProviderFactory. ReverseEngineerAsync reads
 * the whole source schema before touching the repository. It then works inside one repository
 * transaction: it clears the project, stamps its platform, and inserts tables, columns, indexes
 * and checks. After that it adds relationships, resolved through the ID maps built while inserting
 * tables, and finally views. Values too long for their columns are dropped, and each drop is
 * listed in the result message.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;
using SQLPlanner.Modeling;
using DbPlatform = SchemaComparison.Engine.DbPlatform;
using ProviderFactory = SchemaComparison.Engine.ProviderFactory;
using SqlServerSchemaProvider = SchemaComparison.Engine.SqlServerSchemaProvider;

namespace SQLPlanner.Services;

public partial class DataModelerService : IDataModelerService
{
    /// <summary>
    /// Connect to a source's platform and list its databases (SQL Server,
    /// PostgreSQL, MySQL) or schema owners (Oracle) — the values the live
    /// imports let you pick from.
    /// </summary>
    public async Task<DbListResult> ListDatabasesAsync(string dbType, string host, string port, string serviceName, string authMode, string userId, string password, string? sslMode = null)
    {
        // Both branches report through this object, so errors come back as Success = false with
        // the exception text rather than being thrown.
        var r = new DbListResult();
        try
        {
            var engine = DbEngineCatalog.Get(dbType);
            // The catalog entry's Id is parsed into a platform value, and that value picks between
            // the SQL Server branch and the provider branch.
            var platform = ParsePlatform(engine.Id);
            if (platform == DbPlatform.SqlServer)
            {
                // The SQL Server connection targets master, so listing works without naming a user
                // database first.
                var cs = BuildConnectionInfo(engine.Id, host, port, serviceName, authMode, "master", userId, password, sslMode);
                using var conn = new SqlConnection(new SqlServerSchemaProvider().BuildConnectionString(cs));
                await conn.OpenAsync();
                // database_id > 4 leaves out the four system databases, and state = 0 keeps only
                // ONLINE databases.
                using var cmd = new SqlCommand(
                    "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name;", conn);
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) r.Databases.Add(rdr.GetString(0));
            }
            else
            {
                // Other platforms get an empty database name, and the provider's synchronous
                // ListDatabases call runs on the thread pool.
                var connInfo = BuildConnectionInfo(engine.Id, host, port, serviceName, authMode, "", userId, password, sslMode);
                var provider = ProviderFactory.Create(platform);
                r.Databases = await Task.Run(() => provider.ListDatabases(connInfo));
            }
            r.Success = true;
            // Oracle results are counted as schema owners, and every other platform's results as
            // databases.
            r.Message = $"Connected to {engine.DisplayName}: {r.Databases.Count} " +
                        (platform == DbPlatform.Oracle ? "schema owner(s) found." : "database(s) found.");
        }
        catch (Exception ex)
        {
            // In the SQL Server branch, Databases may still hold names read before the error.
            r.Success = false;
            r.Message = ex.Message;
        }
        return r;
    }

    /// <summary>
    /// Replaces the project's Diagram_* objects with a live read of a source
    /// database: tables, columns, foreign keys, indexes, checks and views.
    /// The source is never written to.
    /// </summary>
    public async Task<OperationResult> ReverseEngineerAsync(
        int projectId, string dbType, string host, string port, string serviceName,
        string authMode, string database, string userId, string password, string? sslMode = null)
    {
        // Any exception below, including one from the live read, ends up in Message and the log
        // instead of propagating.
        var result = new OperationResult();
        try
        {
            // live read first (no DB writes in the repository yet) ...
            var engine = DbEngineCatalog.Get(dbType);
            // The source is read in full on the thread pool before the repository connection
            // opens. The returned warning is only appended to the final summary.
            var (live, warning) = await Task.Run(() =>
                ReadLiveSchema(engine.Id, host, port, serviceName, authMode, database, userId, password, sslMode));

            // Collects a description of each object dropped for size or a missing FK target; the
            // summary shows at most five of them.
            var skipped = new List<string>();
            using var repo = Open();
            // Every repository write below shares this transaction. If an exception happens before
            // CommitAsync, disposing the uncommitted SqlTransaction rolls it back, and the project
            // keeps its previous diagram.
            using var tx = (SqlTransaction)await repo.BeginTransactionAsync();

            // includeViews is true, so the project's old views are removed along with its tables.
            await ClearProjectObjectsAsync(repo, tx, projectId, includeViews: true);

            // ... then stamp the project with the source's platform
            using (var stampType = new SqlCommand(
                             "UPDATE dbo.Diagram_Projects SET DBType = @T, ModifiedDate = SYSDATETIME() WHERE ProjectID = @P;", repo, tx))
            {
                stampType.Parameters.Add("@T", SqlDbType.NVarChar, 50).Value = engine.Id;
                stampType.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                await stampType.ExecuteNonQueryAsync();
            }

            // tableIds maps a table's FullName, case-insensitively, to its new TableID. colIds
            // maps each TableID to a column-name → ColumnID dictionary. The relationship pass
            // depends on both.
            var tableIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var colIds = new Dictionary<int, Dictionary<string, int>>();
            // Tables per grid row are about √count, clamped to 3..6. For example, 10 tables gives
            // ceil(3.16) = 4, 1 table gives 3, and 50 tables gives 8, clamped to 6.
            int perRow = Math.Clamp((int)Math.Ceiling(Math.Sqrt(Math.Max(1, live.Tables.Count))), 3, 6);
            const int startX = 40;
            int y = 40, x0 = startX, rowHeight = 0, colInRow = 0;

            foreach (var t in live.Tables)
            {
                // Estimated box height is 46 plus 22 per column, so 5 columns gives 156. rowHeight
                // keeps the tallest box in the current row.
                int height = 46 + 22 * t.Columns.Count;
                // Columns of the grid are 320 units apart, starting at x = 40.
                int x = x0 + colInRow * 320;
                rowHeight = Math.Max(rowHeight, height);

                using var stampType = new SqlCommand(@"INSERT INTO dbo.Diagram_Tables (ProjectID, SchemaName, TableName, X_Position, Y_Position, Definition)
                      OUTPUT INSERTED.TableID
                      VALUES (@P, @S, @N, @X, @Y, @D);", repo, tx);
                stampType.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                stampType.Parameters.Add("@S", SqlDbType.NVarChar, 256).Value = t.Schema;
                stampType.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = t.Name;
                stampType.Parameters.Add("@X", SqlDbType.Int).Value = x;
                stampType.Parameters.Add("@Y", SqlDbType.Int).Value = y;
                stampType.Parameters.Add("@D", SqlDbType.NVarChar).Value = (object?)t.Description ?? DBNull.Value;
                // OUTPUT INSERTED.TableID returns the new table's identity, which keys the column,
                // index and check rows below.
                int tableId = (int)(await stampType.ExecuteScalarAsync())!;

                // wrap to the next row of the grid after `perRow` tables
                if (++colInRow >= perRow) { colInRow = 0; y += rowHeight + 60; rowHeight = 0; }

                // A later table with the same FullName (compared case-insensitively) would replace
                // the earlier entry.
                tableIds[t.FullName] = tableId;
                var thisCols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                colIds[tableId] = thisCols;

                foreach (var c in t.Columns)
                {
                    var def = c.DefaultValue;
                    // A default over 512 characters is stored as NULL rather than cut, because the
                    // column keeps only the rest of the column's data.
                    if (def is not null && def.Length > 512)
                    {
                        skipped.Add($"default of {t.Name}.{c.Name} (longer than 512 chars)");
                        def = null;
                    }
                    using var colCmd = new SqlCommand(
                        @"INSERT INTO dbo.Diagram_Columns (TableID, ColumnName, DataType, IsPrimaryKey, IsNullable, OrdinalPosition, DefaultValue, Description, IsIdentity)
                          OUTPUT INSERTED.ColumnID
                          VALUES (@T, @Name, @Type, @PK, @Null, @Ord, @Def, @Desc, @Id);", repo, tx);
                    colCmd.Parameters.Add("@Id", SqlDbType.Bit).Value = c.IsIdentity;
                    colCmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    colCmd.Parameters.Add("@Name", SqlDbType.NVarChar, 256).Value = c.Name;
                    colCmd.Parameters.Add("@Type", SqlDbType.NVarChar, 256).Value = c.DataType;
                    colCmd.Parameters.Add("@PK", SqlDbType.Bit).Value = c.IsPrimaryKey;
                    // A primary key column is always stored as not nullable, whatever the source
                    // reports.
                    colCmd.Parameters.Add("@Null", SqlDbType.Bit).Value = c.IsNullable && !c.IsPrimaryKey;
                    colCmd.Parameters.Add("@Ord", SqlDbType.Int).Value = c.Ordinal;
                    colCmd.Parameters.Add("@Def", SqlDbType.NVarChar, 512).Value = (object?)def ?? DBNull.Value;
                    colCmd.Parameters.Add("@Desc", SqlDbType.NVarChar).Value = (object?)c.Description ?? DBNull.Value;
                    // Records this column's new ID by name, so a foreign key column can be found
                    // later.
                    thisCols[c.Name] = (int)(await colCmd.ExecuteScalarAsync())!;
                }

                foreach (var ix in t.Indexes)
                {
                    string cols = string.Join(", ", ix.Columns);
                    // An index whose joined column list exceeds 1024 characters is skipped
                    // entirely, while a long index name is only truncated to 256.
                    if (cols.Length > 1024) { skipped.Add($"index {ix.Name} (column list too long)"); continue; }
                    using var ixCmd = new SqlCommand(
                        @"INSERT INTO dbo.Diagram_Indexes (TableID, IndexName, IsUnique, ColumnList) VALUES (@T, @N, @U, @L);", repo, tx);
                    ixCmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    ixCmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = Trunc(ix.Name, 256);
                    ixCmd.Parameters.Add("@U", SqlDbType.Bit).Value = ix.IsUnique;
                    ixCmd.Parameters.Add("@L", SqlDbType.NVarChar, 1024).Value = cols;
                    await ixCmd.ExecuteNonQueryAsync();
                }

                // A check whose expression exceeds 2048 characters is skipped whole rather than
                // truncated; only its name is cut to 256.
                foreach (var ck in t.Checks)
                {
                    // the source's own expression text, verbatim
                    if (ck.Expression.Length > 2048)
                    {
                        skipped.Add($"check {ck.Name} (expression longer than 2048 chars)");
                        continue;
                    }
                    using var ckCmd = new SqlCommand(
                        @"INSERT INTO dbo.Diagram_Checks (TableID, CheckName, Expression) VALUES (@T, @N, @E);", repo, tx);
                    ckCmd.Parameters.Add("@T", SqlDbType.Int).Value = tableId;
                    ckCmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = Trunc(ck.Name, 256);
                    ckCmd.Parameters.Add("@E", SqlDbType.NVarChar, 2048).Value = ck.Expression;
                    await ckCmd.ExecuteNonQueryAsync();
                }
            }
            // If the last row was only partly filled, y has not advanced yet. With 10 tables at 4
            // per row, two tables sit in the last row, so this moves y below them. An exact
            // multiple was already handled inside the loop.
            if (colInRow > 0) y += rowHeight + 60;          // views go below the last grid row

            // Relationships on the imported tables' own keys (FKs to tables
            // that weren't imported are skipped). PrimaryColumnID is the
            // referenced column, ForeignColumnID the child column — one
            // Diagram_Relationships row per column pair. Cardinality is 1:1
            // when the FK columns are the child's entire primary key or an
            // index of the child table is UNIQUE over exactly them;
            // identifying when every FK column is in the child's PK.
            int relCount = 0;
            foreach (var t in live.Tables)
            {
                foreach (var fk in t.ForeignKeys)
                {
                    // An empty referenced schema defaults to dbo when the target is looked up as
                    // "schema.table" in tableIds.
                    string refSchema = string.IsNullOrEmpty(fk.RefSchema) ? "dbo" : fk.RefSchema;
                    if (!tableIds.TryGetValue($"{refSchema}.{fk.RefTable}", out int tableId)
                        || !tableIds.TryGetValue(t.FullName, out int childTid))
                    {
                        skipped.Add($"foreign key {fk.Name} (references {refSchema}.{fk.RefTable}, which was not imported)");
                        continue;
                    }
                    var pairs = fk.Pairs().ToList();
                    // The relationship is identifying when every child column in the key is a
                    // primary key column of the child table. With no pairs, All returns true,
                    // while FkIsUnique returns false.
                    bool isIdentifying = pairs.All(p =>
                        t.Columns.Any(col => col.IsPrimaryKey
                            && string.Equals(col.Name, p.FkColumn, StringComparison.OrdinalIgnoreCase)));
                    // The constraint name is truncated to 256. An unnamed key with two or more
                    // pairs gets a generated name, so OrderLines → Orders becomes
                    // FK_OrderLines_Orders. An unnamed single-column key stays NULL.
                    string? cname = string.IsNullOrWhiteSpace(fk.Name) ? null : Trunc(fk.Name, 256);
                    string card = FkIsUnique(t, pairs.Select(p => p.FkColumn))
                        ? "OneToZeroOrOne" : "OneToMany";
                    if (cname == null && pairs.Count > 1)
                        cname = Trunc($"FK_{t.Name}_{fk.RefTable}", 256);   // shared across the composite pairs

                    foreach (var (childCol, parentCol) in pairs)
                    {
                        // TryGetValue leaves the ID at 0 when the column name is not found, and 0
                        // is then written as NULL for @PC or @FC.
                        colIds[childTid].TryGetValue(childCol, out int childColId);
                        colIds[tableId].TryGetValue(parentCol, out int parentColId);
                        using var stampType = new SqlCommand(
                            @"INSERT INTO dbo.Diagram_Relationships
                                  (ProjectID, PrimaryTableID, ForeignTableID, PrimaryColumnID, ForeignColumnID, Cardinality, IsIdentifying, ConstraintName)
                              VALUES (@P, @Pri, @For, @PC, @FC, @Card, @Ident, @Cn);", repo, tx);
                        stampType.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        stampType.Parameters.Add("@Pri", SqlDbType.Int).Value = tableId;
                        stampType.Parameters.Add("@For", SqlDbType.Int).Value = childTid;
                        stampType.Parameters.Add("@PC", SqlDbType.Int).Value = parentColId > 0 ? parentColId : DBNull.Value;
                        stampType.Parameters.Add("@FC", SqlDbType.Int).Value = childColId > 0 ? childColId : DBNull.Value;
                        stampType.Parameters.Add("@Card", SqlDbType.NVarChar, 40).Value = card;
                        stampType.Parameters.Add("@Ident", SqlDbType.Bit).Value = isIdentifying;
                        stampType.Parameters.Add("@Cn", SqlDbType.NVarChar, 256).Value = (object?)cname ?? DBNull.Value;
                        await stampType.ExecuteNonQueryAsync();
                        // The IsForeignKey flag is set only when the child column was actually
                        // resolved.
                        if (childColId > 0)
                        {
                            // mark the child column as a foreign key column
                            using var fkFlagCmd = new SqlCommand(
                                "UPDATE dbo.Diagram_Columns SET IsForeignKey = 1 WHERE ColumnID = @C;", repo, tx);
                            fkFlagCmd.Parameters.Add("@C", SqlDbType.Int).Value = childColId;
                            await fkFlagCmd.ExecuteNonQueryAsync();
                        }
                    }
                    // relCount counts foreign keys, not column pairs, so a composite key adds one.
                    relCount++;
                }
            }

            // views: properties only (the modeler has no view editor)
            int vx = startX;
            // Views go in a single row at the y below the grid, starting at x = 40 and 240 units
            // apart.
            foreach (var v in live.Views)
            {
                using var stampType = new SqlCommand(
                    @"INSERT INTO dbo.Diagram_Views (ProjectID, SchemaName, ViewName, Definition, X_Position, Y_Position)
                      VALUES (@P, @S, @N, @D, @X, @Y);", repo, tx);
                stampType.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                stampType.Parameters.Add("@S", SqlDbType.NVarChar, 256).Value = v.Schema;
                stampType.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = v.Name;
                stampType.Parameters.Add("@D", SqlDbType.NVarChar).Value = v.Definition;
                stampType.Parameters.Add("@X", SqlDbType.Int).Value = vx;
                stampType.Parameters.Add("@Y", SqlDbType.Int).Value = y;
                await stampType.ExecuteNonQueryAsync();
                vx += 240;
            }

            // Up to here nothing is visible outside the transaction, so a failure at any earlier
            // step leaves the project as it was.
            await tx.CommitAsync();
            result.Success = true;
            // Updated reports tables only, while the message also counts relationships, indexes,
            // checks and views.
            result.Updated = live.Tables.Count;
            var summary = new System.Text.StringBuilder();
            summary.Append($"Imported {live.Tables.Count} table(s), {relCount} relationship(s), {live.Tables.Sum(t => t.Indexes.Count)} index(es), {live.Tables.Sum(t => t.Checks.Count)} check(s) and {live.Views.Count} view(s) from {engine.DisplayName} / {database}.");
            if (warning != null) summary.Append($" {warning}");
            // With 7 skipped items, the message lists the first five and adds " (+2 more)".
            if (skipped.Count > 0) summary.Append($" Skipped: {string.Join("; ", skipped.Take(5))}{(skipped.Count > 5 ? $" (+{skipped.Count - 5} more)" : "")}.");
            result.Message = summary.ToString();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            // Only this method logs. ListDatabasesAsync returns its errors silently in the result.
            _logger.LogError(ex, "Error reverse-engineering into project {ProjectId}.", projectId);
        }
        return result;
    }

    /// <summary>
    /// Keeps the first n characters, so Trunc("abcdef", 4) gives "abcd". Strings of length n or
    /// less come back unchanged.
    /// </summary>
    static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// True when the child table's FK column set is provably 1:1-unique:
    /// the child's entire primary key, or an index flagged UNIQUE over
    /// exactly those columns.
    /// </summary>
    private static bool FkIsUnique(ModelTable child, IEnumerable<string> fkCols)
    {
        // Compares the Key of the foreign key columns against the Key of the child's primary key
        // columns, then against the Key of each unique index. An empty key never counts as unique.
        string k = Key(fkCols);
        if (k.Length == 0) return false;
        if (Key(child.Columns.Where(c => c.IsPrimaryKey).Select(c => c.Name)) == k) return true;
        return child.Indexes.Any(i => i.IsUnique && Key(i.Columns) == k);
    }

    /// <summary>Delete every Diagram_* row for a project (child rows first).</summary>
    private static async Task ClearProjectObjectsAsync(SqlConnection conn, SqlTransaction tx, int projectId, bool includeViews = false)
    {
        // The order matters. Indexes, checks, subject-area links and columns find their rows
        // through a subquery on Diagram_Tables, so they must be deleted before the table rows, or
        // they would no longer match.
        var statements = new List<string>
        {
            "DELETE FROM dbo.Diagram_Relationships WHERE ProjectID = @P;",
            "DELETE FROM dbo.Diagram_Indexes WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);",
            "DELETE FROM dbo.Diagram_Checks WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);",
            "DELETE FROM dbo.Diagram_SubjectAreaTables WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);",
            "DELETE FROM dbo.Diagram_Columns WHERE TableID IN (SELECT TableID FROM dbo.Diagram_Tables WHERE ProjectID = @P);",
            "DELETE FROM dbo.Diagram_Tables WHERE ProjectID = @P;"
        };
        // Views are removed only when the caller asks for it; by default they are left in place.
        if (includeViews)
            statements.Add("DELETE FROM dbo.Diagram_Views WHERE ProjectID = @P;");
        foreach (var sql in statements)
        {
            // Each statement runs inside the caller's transaction, so the deletes commit or roll
            // back together with the caller's inserts.
            using var cmd = new SqlCommand(sql, conn, tx);
            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
