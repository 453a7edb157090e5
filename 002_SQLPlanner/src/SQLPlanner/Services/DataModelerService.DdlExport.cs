/*
 * Reads one project's diagram model from the dbo.Diagram_* tables over a single connection and
 * turns it into DdlTable and DdlView objects, which RepoDdlBuilder.Build renders with the engine
 * id looked up from the dialect. The queries run in a fixed order (tables, columns, indexes,
 * checks, relationships, then optional views), because each later step attaches rows to tables
 * found through tableById and resolves column IDs through colName. Relationship rows become
 * foreign keys grouped by constraint name, and GuessChildColumn fills in missing child columns.
 * Any exception is logged and returned as a failed ScriptResult rather than thrown.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Modeling;
using System.Data;

namespace SQLPlanner.Services
{
    public partial class DataModelerService : IDataModelerService
    {
        // Export the project's ERD to dialect-specific DDL. Views are opt-in.
        public async Task<ScriptResult> ExportDdlAsync(int projectId, string dialect, DdlOptions options)
        {
            var result = new ScriptResult();
            try
            {
                var tables = new List<DdlTable>();
                var views = new List<DdlView>();
                // Maps TableID to its DdlTable so that every later query can attach rows to the
                // right table; rows whose TableID is not in this map are dropped through
                // TryGetValue.
                var tableById = new Dictionary<int, DdlTable>();
                // Maps every ColumnID of the project to its column name, so relationship rows that
                // carry column IDs can be turned into names.
                var colName = new Dictionary<int, string>();
                using (var conn = Open())
                {
                    // Tables.
                    using (var cmd = new SqlCommand("SELECT TableID, SchemaName, TableName, Definition FROM dbo.Diagram_Tables WHERE ProjectID=@P ORDER BY TableID;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                // A null SchemaName falls back to "dbo"; TableName is read without
                                // a null check.
                                var t = new DdlTable { Schema = rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1), Name = rdr.GetString(2), Description = rdr.IsDBNull(3) ? null : rdr.GetString(3) };
                                tables.Add(t); tableById[rdr.GetInt32(0)] = t;
                            }
                    }
                    // Columns.
                    using (var cmd = new SqlCommand(
                        @"SELECT c.ColumnID, c.TableID, c.ColumnName, c.DataType, c.IsPrimaryKey, c.IsNullable, c.OrdinalPosition, c.DefaultValue, c.Description, c.IsIdentity
                    FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID = c.TableID
                   WHERE t.ProjectID = @P ORDER BY c.OrdinalPosition, c.ColumnID;", conn))
                    {
                        // The ORDER BY on OrdinalPosition and then ColumnID is global, so each
                        // table's Columns list is filled in ordinal order.
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                // colName is filled before the table lookup, so a column is named
                                // here whether or not its table was found.
                                var tid = rdr.GetInt32(1); var name = rdr.GetString(2); colName[rdr.GetInt32(0)] = name;
                                if (tableById.TryGetValue(tid, out var t))
                                    t.Columns.Add(new DdlColumn
                                    {
                                        Name = name,
                                        DataType = rdr.IsDBNull(3) ? "int" : rdr.GetString(3),
                                        IsPk = rdr.GetBoolean(4),
                                        IsNullable = rdr.GetBoolean(5),
                                        Ordinal = rdr.IsDBNull(6) ? 0 : rdr.GetInt32(6),
                                        DefaultValue = rdr.IsDBNull(7) ? null : rdr.GetString(7),
                                        Description = rdr.IsDBNull(8) ? null : rdr.GetString(8),
                                        IsIdentity = rdr.GetBoolean(9)
                                    });
                            }
                    }
                    // Indexes.
                    using (var cmd = new SqlCommand(
                        @"SELECT i.TableID, i.IndexName, i.IsUnique, i.ColumnList
                    FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID = i.TableID
                   WHERE t.ProjectID = @P ORDER BY i.IndexID;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                if (tableById.TryGetValue(rdr.GetInt32(0), out var t))
                                {
                                    var ix = new DdlIndex { Name = rdr.GetString(1), IsUnique = rdr.GetBoolean(2) };
                                    // ColumnList is a comma-separated string; a null value gives
                                    // an index with no columns, which is still added.
                                    var cols = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                                    foreach (var s in cols.Split(','))
                                    {
                                        var c = s.Trim();
                                        // Blank entries are dropped, so " A, ,B" yields the
                                        // columns A and B.
                                        if (c.Length > 0) ix.Columns.Add(c);
                                    }
                                    t.Indexes.Add(ix);
                                }
                            }
                    }
                    // Check constraints.
                    using (var cmd = new SqlCommand(
                        @"SELECT k.TableID, k.CheckName, k.Expression
                    FROM dbo.Diagram_Checks k JOIN dbo.Diagram_Tables t ON t.TableID = k.TableID
                   WHERE t.ProjectID = @P ORDER BY k.CheckID;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                                if (tableById.TryGetValue(rdr.GetInt32(0), out var t))
                                    t.Checks.Add(new DdlCheck { Name = rdr.GetString(1), Expression = rdr.IsDBNull(2) ? "" : rdr.GetString(2) });
                    }
                    // Relationships -> FKs, one per child table (composite-capable).
                    var fkByKey = new Dictionary<string, DdlFk>(StringComparer.OrdinalIgnoreCase);
                    // Records child table, child column, parent table and parent column, ignoring
                    // case, so the same column pair is emitted at most once across all
                    // relationships.
                    var pairSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // ISNULL turns missing column IDs into 0, which the loop treats as not set,
                    // and a null Cardinality into OneToMany.
                    using (var cmd = new SqlCommand(
                        @"SELECT RelID, PrimaryTableID, ForeignTableID, ISNULL(PrimaryColumnID,0), ISNULL(ForeignColumnID,0), ConstraintName, ISNULL(Cardinality,'OneToMany')
                    FROM dbo.Diagram_Relationships WHERE ProjectID = @P ORDER BY RelID;", conn))
                    {
                        cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                            while (await rdr.ReadAsync())
                            {
                                var relId = rdr.GetInt32(0); var pTable = rdr.GetInt32(1); var fTable = rdr.GetInt32(2);
                                var pCol = rdr.GetInt32(3); var fCol = rdr.GetInt32(4);
                                var cname = rdr.IsDBNull(5) ? null : rdr.GetString(5);
                                var card = rdr.GetString(6);
                                // The relationship is skipped if either the child or the parent
                                // table is not part of this project's tables.
                                if (!tableById.TryGetValue(fTable, out var child) || !tableById.TryGetValue(pTable, out var parent)) continue;

                                // Uses the given parent column if its ID is known; otherwise the
                                // parent's primary-key column with the lowest ordinal; otherwise
                                // its lowest-ordinal column. For example, with pCol 0 and columns
                                // Id (ordinal 1) and Code (ordinal 2, PK), the result is Code.
                                string? refCol = pCol > 0 && colName.TryGetValue(pCol, out var n1) ? n1 : parent.Columns.Where(c => c.IsPk).OrderBy(c => c.Ordinal).Select(c => c.Name).FirstOrDefault()
                                                ?? parent.Columns.OrderBy(c => c.Ordinal).Select(c => c.Name).FirstOrDefault();
                                // A parent table with no columns gives no referenced column, so
                                // the relationship is skipped.
                                if (string.IsNullOrEmpty(refCol)) continue;
                                // The child column comes from its ID when known; otherwise it is
                                // guessed from the child's column names, and the row is skipped if
                                // no guess matches.
                                string? childCol = fCol > 0 && colName.TryGetValue(fCol, out var n2) ? n2! : GuessChildColumn(child, parent.Name, refCol);
                                if (string.IsNullOrEmpty(childCol)) continue;
                                // skip a reflexive FK from a column to itself
                                if (pTable == fTable && string.Equals(childCol, refCol, StringComparison.OrdinalIgnoreCase)) continue;
                                // The pair key looks like "5|CustomerId|3|Id"; a repeat of the
                                // same mapping is ignored.
                                if (!pairSeen.Add(fTable + "|" + childCol + "|" + pTable + "|" + refCol)) continue; // already added

                                // Unnamed relationships get a per-row key, so they never merge.
                                // Rows with the same child, parent and constraint name share one
                                // key and build a composite FK, with columns appended in RelID
                                // order.
                                var key = string.IsNullOrWhiteSpace(cname) ? "rel#" + relId : fTable + "|" + pTable + "|" + cname;
                                if (!fkByKey.TryGetValue(key, out var fk))
                                {
                                    // Name may stay null, and Unique is taken from the first row's
                                    // cardinality only.
                                    fk = new DdlFk { Name = cname, RefSchema = parent.Schema, RefTable = parent.Name, Unique = card == "OneToOne" || card == "OneToZeroOrOne" };
                                    fkByKey[key] = fk; child.ForeignKeys.Add(fk);
                                }
                                // Columns and RefColumns are appended together, so position i in
                                // one matches position i in the other.
                                fk.Columns.Add(childCol);
                                fk.RefColumns.Add(refCol);
                            }
                    }

                    // Views (opt-in).
                    if (options.IncludeViews)
                    {
                        // ISNULL makes a missing view Definition an empty string, so GetString(2)
                        // needs no null check.
                        using (var cmd = new SqlCommand("SELECT SchemaName, ViewName, ISNULL(Definition,'') FROM dbo.Diagram_Views WHERE ProjectID=@P ORDER BY ViewID;", conn))
                        {
                            cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                            using (var rdr = await cmd.ExecuteReaderAsync())
                                while (await rdr.ReadAsync())
                                    views.Add(new DdlView { Schema = rdr.IsDBNull(0) ? "dbo" : rdr.GetString(0), Name = rdr.GetString(1), Definition = rdr.GetString(2) });
                        }
                    }
                }

                // The dialect is resolved only after all reads finish and the connection is
                // disposed.
                var db = DbEngineCatalog.Get(dialect);
                result.Script = RepoDdlBuilder.Build(tables, views, db.Id, options);
                result.Success = true;
                // With 4 tables and no views, the message ends in "4 table(s)."; the view count is
                // added only when it is above zero.
                result.Message = "Generated " + db.DisplayName + " DDL: " + tables.Count + " table(s)"
                    + (views.Count > 0 ? ", " + views.Count + " view(s)" : "") + ".";
            }
            catch (Exception ex)
            {
                // Failure keeps whatever Script was set before, and the caller sees only the
                // exception message.
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error exporting DDL for project {ProjectId}.", projectId);
            }
            return result;
        }

        /// <summary>
        /// Picks the child column that most likely refers to the parent table, returning the
        /// child's own spelling of the name, or null when nothing fits.
        /// </summary>
        private static string? GuessChildColumn(DdlTable child, string parentTable, string refCol)
        {
            var names = child.Columns.Select(c => c.Name).ToList();
            // Candidates in priority order; for parent "Customer" and refCol "Id" they are Id,
            // Customer_Id, CustomerId, Customer_id, Customerid and CustomerID.
            var cands = new List<string> { refCol, parentTable + "_" + refCol, parentTable + refCol, parentTable + "_id", parentTable + "id", parentTable + "ID" };
            foreach (var cand in cands)
            {
                // Both sides go through Norm before comparing, and the first candidate that
                // matches any child column wins.
                var hit = names.FirstOrDefault(n => Norm(n) == Norm(cand));
                if (hit != null) return hit;
            }
            // As a fallback, returns the first column whose normalized name contains both the
            // normalized parent name and "id"; a null here makes the caller skip the relationship.
            return names.FirstOrDefault(n => Norm(n).Contains(Norm(parentTable)) && Norm(n).Contains("id"));
        }
    }
}
