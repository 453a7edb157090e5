/*
 * Stores a project's modeling metadata in dbo.Diagram_* tables through parameterized SqlClient
 * commands: groups, subject areas with their table membership, domains that columns can link to,
 * and saved view definitions. Each method gets its own connection from Open() and runs one or a
 * few statements. Read methods return a list, and write methods fill an OperationResult or
 * IdResult with Success, Message and a count. Every exception is caught, logged through _logger
 * and turned into that return value, so nothing is thrown to callers. Replacing an area's
 * membership and updating a domain run inside a transaction, and domain changes flow into
 * Diagram_Columns through UpdateDomainAsync, DeleteDomainAsync and SetColumnDomainAsync.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class DataModelerService : IDataModelerService
    {
        // ------------------------------------------------------------------ //
        // GROUPS
        // ------------------------------------------------------------------ //
        public async Task<OperationResult> DeleteGroupAsync(int groupId)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                // Removing the curated layer never touches the tables themselves.
                using var cmd = new SqlCommand("DELETE FROM dbo.Diagram_Groups WHERE GroupID=@G;", conn);
                cmd.Parameters.Add("@G", SqlDbType.Int).Value = groupId;
                // Updated is the number of Diagram_Groups rows removed, so an unknown group id
                // gives 0 and still reports success.
                result.Updated = await cmd.ExecuteNonQueryAsync();
                result.Success = true;
                result.Message = "Group removed. Tables inside it are untouched.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error deleting group {GroupId}.", groupId);
            }
            return result;
        }

        // ------------------------------------------------------------------ //
        // SUBJECT AREAS
        // ------------------------------------------------------------------ //
        public async Task<List<SubjectAreaDto>> GetSubjectAreasAsync(int projectId)
        {
            // Rows are added as the reader advances, so an error partway through returns the rows
            // already read. A failed load and a project with no areas both come back as a list,
            // with no exception.
            var list = new List<SubjectAreaDto>();
            try
            {
                using var conn = Open();
                // TableCount is a correlated count of membership rows per area, so an area with no
                // tables still appears with a count of 0. Areas are sorted by name.
                const string sql = @"SELECT a.AreaID, a.ProjectID, a.AreaName,
                         (SELECT COUNT(*) FROM dbo.Diagram_SubjectAreaTables m WHERE m.AreaID = a.AreaID) AS TableCount
                    FROM dbo.Diagram_SubjectAreas a WHERE a.ProjectID=@P ORDER BY a.AreaName;";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                // The reader ordinals 0 to 3 follow the SELECT list above, so reordering that list
                // means reordering these reads.
                while (await rdr.ReadAsync())
                    list.Add(new SubjectAreaDto
                    {
                        AreaID = rdr.GetInt32(0),
                        ProjectID = rdr.GetInt32(1),
                        AreaName = rdr.GetString(2),
                        TableCount = rdr.GetInt32(3)
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading subject areas for project {ProjectId}.", projectId);
            }
            return list;
        }

        public async Task<IdResult> AddSubjectAreaAsync(int projectId, string areaName)
        {
            var result = new IdResult();
            try
            {
                using var conn = Open();
                using var cmd = new SqlCommand(
                    "INSERT INTO dbo.Diagram_SubjectAreas (ProjectID, AreaName) OUTPUT INSERTED.AreaID VALUES (@P,@N);", conn);
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                // A blank or whitespace-only name becomes "New Area". Any other name is stored
                // trimmed, so "  Sales " is saved as "Sales".
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value =
                    string.IsNullOrWhiteSpace(areaName) ? "New Area" : areaName.Trim();
                // OUTPUT INSERTED.AreaID makes the INSERT return the new key as a single value,
                // and the cast unboxes it as an int.
                result.Id = (int)await cmd.ExecuteScalarAsync();
                result.Success = true;
                result.Message = "Subject area created.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error adding subject area.");
            }
            return result;
        }

        public async Task<OperationResult> RenameSubjectAreaAsync(int areaId, string areaName)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                using var cmd = new SqlCommand(
                    "UPDATE dbo.Diagram_SubjectAreas SET AreaName=@N WHERE AreaID=@A;", conn);
                // Blank names fall back to "Area" here, not to "New Area" as on insert. Other
                // names are trimmed.
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value =
                    string.IsNullOrWhiteSpace(areaName) ? "Area" : areaName.Trim();
                cmd.Parameters.Add("@A", SqlDbType.Int).Value = areaId;
                // Updated is 1 when the area exists and 0 when it does not, and both cases report
                // success.
                result.Updated = await cmd.ExecuteNonQueryAsync();
                result.Success = true;
                result.Message = "Renamed.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error renaming subject area {AreaId}.", areaId);
            }
            return result;
        }

        public async Task<OperationResult> DeleteSubjectAreaAsync(int areaId)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                // Membership rows go before the area row, so no Diagram_SubjectAreaTables row is
                // left pointing at a removed AreaID. The two deletes are separate commands on the
                // same connection.
                using (var del = new SqlCommand("DELETE FROM dbo.Diagram_SubjectAreaTables WHERE AreaID=@A;", conn))
                {
                    del.Parameters.Add("@A", SqlDbType.Int).Value = areaId;
                    await del.ExecuteNonQueryAsync();
                }
                using (var del = new SqlCommand("DELETE FROM dbo.Diagram_SubjectAreas WHERE AreaID=@A;", conn))
                {
                    del.Parameters.Add("@A", SqlDbType.Int).Value = areaId;
                    // Only the area delete is counted, so Updated is 1 or 0 no matter how many
                    // memberships were removed.
                    result.Updated = await del.ExecuteNonQueryAsync();
                }
                result.Success = true;
                result.Message = "Subject area deleted.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error deleting subject area {AreaId}.", areaId);
            }
            return result;
        }

        public async Task<List<int>> GetAreaTablesAsync(int areaId)
        {
            var list = new List<int>();
            try
            {
                using var conn = Open();
                // No ORDER BY is used, so ids come back in server order. Duplicates written by
                // SetAreaTablesAsync come back as duplicates.
                using var cmd = new SqlCommand(
                    "SELECT TableID FROM dbo.Diagram_SubjectAreaTables WHERE AreaID=@A;", conn);
                cmd.Parameters.Add("@A", SqlDbType.Int).Value = areaId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) list.Add(rdr.GetInt32(0));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading area tables for {AreaId}.", areaId);
            }
            return list;
        }

        public async Task<OperationResult> SetAreaTablesAsync(int areaId, int[] tableIds)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                // Disposing the transaction without CommitAsync rolls it back, so a failure never
                // commits a half-replaced membership.
                using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
                // Membership is replaced wholesale: all existing rows for the area are removed,
                // then the given ids are inserted. A null or empty array therefore clears the
                // area.
                using (var del = new SqlCommand("DELETE FROM dbo.Diagram_SubjectAreaTables WHERE AreaID=@A;", conn, tx))
                {
                    del.Parameters.Add("@A", SqlDbType.Int).Value = areaId;
                    await del.ExecuteNonQueryAsync();
                }
                // Each id is inserted as given, duplicates included, with one round trip per id;
                // five ids cost one delete plus five inserts. If an insert fails, the delete and
                // earlier inserts are rolled back and the result reports failure.
                if (tableIds != null)
                    foreach (var tid in tableIds)
                    {
                        using var ins = new SqlCommand(
                            "INSERT INTO dbo.Diagram_SubjectAreaTables (AreaID, TableID) VALUES (@A,@T);", conn, tx);
                        ins.Parameters.Add("@A", SqlDbType.Int).Value = areaId;
                        ins.Parameters.Add("@T", SqlDbType.Int).Value = tid;
                        await ins.ExecuteNonQueryAsync();
                    }
                await tx.CommitAsync();
                result.Success = true;
                result.Message = "Membership saved.";
                // Updated counts the ids passed in, not the rows the server reported. For [4, 4,
                // 9] it is 3, and for null it is 0.
                result.Updated = tableIds?.Length ?? 0;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error setting area tables for {AreaId}.", areaId);
            }
            return result;
        }

        // ------------------------------------------------------------------ //
        // DOMAINS
        // ------------------------------------------------------------------ //
        public async Task<List<DomainDto>> GetDomainsAsync(int projectId)
        {
            var list = new List<DomainDto>();
            try
            {
                using var conn = Open();
                // UsedBy counts the Diagram_Columns rows whose DomainID points at this domain.
                // These are the columns that UpdateDomainAsync retypes and DeleteDomainAsync
                // unlinks.
                const string sql = @"SELECT d.DomainID, d.DomainName, d.DataType, d.DefaultValue, d.Description,
                         (SELECT COUNT(*) FROM dbo.Diagram_Columns c WHERE c.DomainID = d.DomainID) AS UsedBy
                    FROM dbo.Diagram_Domains d WHERE d.ProjectID=@P ORDER BY d.DomainName;";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                // A NULL DataType is read as an empty string. NULL DefaultValue and Description
                // stay null, so callers can test those two for absence.
                while (await rdr.ReadAsync())
                    list.Add(new DomainDto
                    {
                        DomainID = rdr.GetInt32(0),
                        DomainName = rdr.GetString(1),
                        DataType = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        DefaultValue = rdr.IsDBNull(3) ? null : rdr.GetString(3),
                        Description = rdr.IsDBNull(4) ? null : rdr.GetString(4),
                        UsedBy = rdr.GetInt32(5)
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading domains for project {ProjectId}.", projectId);
            }
            return list;
        }

        public async Task<IdResult> AddDomainAsync(int projectId, string domainName, string dataType,
                                                    string defaultValue, string description)
        {
            var result = new IdResult();
            try
            {
                using var conn = Open();
                const string sql = @"INSERT INTO dbo.Diagram_Domains (ProjectID, DomainName, DataType, DefaultValue, Description)
                  OUTPUT INSERTED.DomainID VALUES (@P,@N,@T,@D,@S);";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                // Name and type are stored trimmed, and null becomes an empty string rather than
                // NULL. The default is trimmed too, but the description is stored exactly as
                // given.
                cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = (domainName ?? "").Trim();
                cmd.Parameters.Add("@T", SqlDbType.NVarChar, 128).Value = (dataType ?? "").Trim();
                // Only null or "" becomes SQL NULL. A whitespace-only default passes this check
                // and is trimmed to '', which SetColumnDomainAsync later treats the same as NULL.
                cmd.Parameters.Add("@D", SqlDbType.NVarChar, 256).Value =
                    string.IsNullOrEmpty(defaultValue) ? (object)DBNull.Value : defaultValue.Trim();
                cmd.Parameters.Add("@S", SqlDbType.NVarChar, 512).Value =
                    string.IsNullOrEmpty(description) ? (object)DBNull.Value : description;
                result.Id = (int)await cmd.ExecuteScalarAsync();
                result.Success = true;
                result.Message = "Domain created.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error adding domain.");
            }
            return result;
        }

        /// <summary>Rename / retype / re-default a domain; the new type
        /// cascades to the columns under it. One transaction.</summary>
        public async Task<OperationResult> UpdateDomainAsync(int domainId, string domainName, string dataType,
                                                              string defaultValue, string description)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                // Both updates share this transaction. If either command throws before
                // CommitAsync, disposing the transaction discards the domain change and the column
                // change together.
                using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.Diagram_Domains SET DomainName=@N, DataType=@T, DefaultValue=@D, Description=@S WHERE DomainID=@I;", conn, tx))
                {
                    // Parameter handling matches AddDomainAsync: name and type are trimmed, the
                    // default is NULL only when null or empty, and the description is untrimmed.
                    cmd.Parameters.Add("@N", SqlDbType.NVarChar, 128).Value = (domainName ?? "").Trim();
                    cmd.Parameters.Add("@T", SqlDbType.NVarChar, 128).Value = (dataType ?? "").Trim();
                    cmd.Parameters.Add("@D", SqlDbType.NVarChar, 256).Value =
                        string.IsNullOrEmpty(defaultValue) ? (object)DBNull.Value : defaultValue.Trim();
                    cmd.Parameters.Add("@S", SqlDbType.NVarChar, 512).Value =
                        string.IsNullOrEmpty(description) ? (object)DBNull.Value : description;
                    cmd.Parameters.Add("@I", SqlDbType.Int).Value = domainId;
                    // The row count for the domain row is discarded. An unknown domainId still
                    // runs the column update and reports success.
                    await cmd.ExecuteNonQueryAsync();
                }
                // Only DataType is pushed down to the columns. Each column keeps its own
                // DefaultValue, even when the domain default changed.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.Diagram_Columns SET DataType=@T WHERE DomainID=@I;", conn, tx))
                {
                    cmd.Parameters.Add("@T", SqlDbType.NVarChar, 128).Value = (dataType ?? "").Trim();
                    cmd.Parameters.Add("@I", SqlDbType.Int).Value = domainId;
                    // Updated is the count of linked columns and feeds the message. A domain used
                    // by three columns yields "Domain saved; 3 column(s) updated."
                    result.Updated = await cmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
                result.Success = true;
                result.Message = "Domain saved; " + result.Updated + " column(s) updated.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error updating domain {DomainId}.", domainId);
            }
            return result;
        }

        /// <summary>Delete a domain; the columns under it keep their last type and default.</summary>
        public async Task<OperationResult> DeleteDomainAsync(int domainId)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();
                // Columns are unlinked before the domain row is deleted, so none keeps the id of a
                // missing domain. Their DataType and DefaultValue are not touched. The two
                // statements run without a transaction.
                using (var cmd = new SqlCommand("UPDATE dbo.Diagram_Columns SET DomainID=NULL WHERE DomainID=@I;", conn))
                {
                    cmd.Parameters.Add("@I", SqlDbType.Int).Value = domainId;
                    await cmd.ExecuteNonQueryAsync();
                }
                using (var cmd = new SqlCommand("DELETE FROM dbo.Diagram_Domains WHERE DomainID=@I;", conn))
                {
                    cmd.Parameters.Add("@I", SqlDbType.Int).Value = domainId;
                    // Updated reports only the domain delete, 1 or 0, not how many columns were
                    // unlinked.
                    result.Updated = await cmd.ExecuteNonQueryAsync();
                }
                result.Success = true;
                result.Message = "Domain deleted (columns kept their types).";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error deleting domain {DomainId}.", domainId);
            }
            return result;
        }

        /// <summary>
        /// Link a column to a domain by name, looked up inside the column's project.
        /// An unknown name drops the link and keeps the column's type.
        /// </summary>
        public async Task<OperationResult> SetColumnDomainAsync(int columnId, string typedValue)
        {
            var result = new OperationResult();
            try
            {
                using var conn = Open();

                // A domainId of 0 means no match, and the branch below tests for it with domainId
                // > 0.
                int domainId = 0;
                string domType = null, domDefault = null;
                using (var cmd = new SqlCommand(
                    @"SELECT TOP 1 d.DomainID, d.DataType, d.DefaultValue
                    FROM dbo.Diagram_Domains d
                    JOIN dbo.Diagram_Tables t  ON t.ProjectID = d.ProjectID
                    JOIN dbo.Diagram_Columns c ON c.TableID   = t.TableID
                   WHERE c.ColumnID=@C AND LOWER(d.DomainName)=LOWER(@V);", conn))
                {
                    cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
                    // The lookup goes from the column to its table to that table's ProjectID, so
                    // only domains of the column's project can match. The match is
                    // case-insensitive through LOWER on both sides, and the typed text is trimmed,
                    // so " date_key " finds "Date_Key".
                    cmd.Parameters.Add("@V", SqlDbType.NVarChar, 128).Value = (typedValue ?? "").Trim();
                    using var rdr = await cmd.ExecuteReaderAsync();
                    // If no domain matches, or the column id does not exist, no row comes back and
                    // domainId stays 0.
                    if (await rdr.ReadAsync())
                    {
                        domainId = rdr.GetInt32(0);
                        domType = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                        domDefault = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                    }
                }

                if (domainId > 0)
                {
                    // The domain's DataType overwrites the column's type. The domain default is
                    // used only when the column has none: a column whose default is NULL or ''
                    // takes the domain default, such as '0', while one holding 'x' keeps 'x'.
                    using var cmd = new SqlCommand(
                        @"UPDATE dbo.Diagram_Columns
                         SET DomainID=@D, DataType=@T,
                             DefaultValue = CASE WHEN (DefaultValue IS NULL OR DefaultValue='') THEN @DF ELSE DefaultValue END
                       WHERE ColumnID=@C;", conn);
                    cmd.Parameters.Add("@D", SqlDbType.Int).Value = domainId;
                    // A domain with a NULL DataType sets the column's DataType to NULL. A NULL
                    // domain default turns an empty column default into NULL.
                    cmd.Parameters.Add("@T", SqlDbType.NVarChar, 128).Value = (object)domType ?? DBNull.Value;
                    cmd.Parameters.Add("@DF", SqlDbType.NVarChar, 256).Value = (object)domDefault ?? DBNull.Value;
                    cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
                    result.Updated = await cmd.ExecuteNonQueryAsync();
                    result.Message = "Domain applied.";
                }
                else
                {
                    // Unknown name: keep the raw type, drop the link.
                    using var cmd = new SqlCommand(
                        "UPDATE dbo.Diagram_Columns SET DomainID=NULL WHERE ColumnID=@C;", conn);
                    // The typed text is never written into DataType on this path; only the link is
                    // cleared, and Updated is not assigned.
                    cmd.Parameters.Add("@C", SqlDbType.Int).Value = columnId;
                    await cmd.ExecuteNonQueryAsync();
                    result.Message = "Raw type kept.";
                }
                // Success is set on both branches, so an unmatched name is not reported as an
                // error.
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                _logger.LogError(ex, "Error setting column domain for {ColumnId}.", columnId);
            }
            return result;
        }

        // ------------------------------------------------------------------ //
        // VIEWS — SELECT-as-view definitions
        // ------------------------------------------------------------------ //
        public async Task<List<ViewDto>> GetViewsAsync(int projectId)
        {
            var list = new List<ViewDto>();
            try
            {
                using var conn = Open();
                using var cmd = new SqlCommand(
                    "SELECT ViewID, SchemaName, ViewName, Definition, X_Position, Y_Position FROM dbo.Diagram_Views WHERE ProjectID=@P ORDER BY ViewName;", conn);
                cmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    list.Add(new ViewDto
                    {
                        ViewID = rdr.GetInt32(0),
                        SchemaName = rdr.IsDBNull(1) ? "dbo" : rdr.GetString(1),
                        ViewName = rdr.GetString(2),
                        Definition = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                        X_Position = rdr.IsDBNull(4) ? 60 : rdr.GetInt32(4),
                        Y_Position = rdr.IsDBNull(5) ? 60 : rdr.GetInt32(5)
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading views for project {ProjectId}.", projectId);
            }
            return list;
        }
    }
}
