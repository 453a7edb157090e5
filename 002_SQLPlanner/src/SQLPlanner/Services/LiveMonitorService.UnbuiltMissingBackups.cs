/*
 * Reads a per-database inventory from one SQL Server instance for the missing-backup view: state,
 * recovery model, page verify, compatibility level, flags, data and log sizes, and availability
 * group membership. A query that joins the availability group views runs first, and if executing
 * it throws, a simpler query without those joins takes its place. One read loop turns the rows
 * into MissingBackupDetailItem objects. The list is then handed, without waiting, to
 * EnrichDetailsWithBackupTimestampsAsync and also returned, so that method may still be working on
 * the same list after the caller gets it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        public async Task<List<MissingBackupDetailItem>> GetMissingBackupDetailsAsync(ServerDbInfo srv)
        {
            var details = new List<MissingBackupDetailItem>();
            
            try
            {
                // A 15 second connect timeout applies here; a failure to build the connection
                // string or to open the connection falls to the outer catch, and an empty list is
                // returned.
                var builder = BuildConnectionString(srv);
                builder.ConnectTimeout = 15;
                
                using (var conn = new SqlConnection(builder.ConnectionString))
                {
                    await conn.OpenAsync();
                    
                    // Full query, including availability group details
                    string standardQuery = @"
                        WITH LastBackups AS (
                            SELECT 
                                bs.database_name,
                                bs.type,
                                MAX(bs.backup_finish_date) AS last_finish_date
                            FROM msdb.dbo.backupset bs WITH (NOLOCK)
                            WHERE bs.database_name NOT IN ('tempdb')
                            GROUP BY bs.database_name, bs.type
                        )
                        SELECT 
                            d.name AS [DatabaseName],
                            d.state_desc AS [State],
                            d.recovery_model_desc AS [RecoveryModel],
                            d.page_verify_option_desc AS [PageVerify],
                            d.compatibility_level AS [CompatLevel],
                            d.is_read_only AS [IsReadOnly],
                            d.is_auto_shrink_on AS [IsAutoShrinkOn],
                            CAST(SUM(mf.size) * 8.0 / 1024 / 1024 AS DECIMAL(18,2)) AS [SizeGB],
                            CAST(SUM(CASE WHEN mf.type = 0 THEN mf.size ELSE 0 END) * 8.0 / 1024 / 1024 AS DECIMAL(18,2)) AS [DataSizeGB],
                            CAST(SUM(CASE WHEN mf.type = 1 THEN mf.size ELSE 0 END) * 8.0 / 1024 / 1024 AS DECIMAL(18,2)) AS [LogSizeGB],
                            CASE WHEN ar.group_id IS NOT NULL THEN 'Yes' ELSE 'No' END AS [IsInAG],
                            ar.group_id AS [AGGroupId],
                            ag.name AS [AGName],
                            arr.replica_server_name AS [ReplicaServerName]
                        FROM sys.databases d WITH (NOLOCK)
                        LEFT JOIN sys.master_files mf WITH (NOLOCK) ON d.database_id = mf.database_id
                        LEFT JOIN sys.dm_hadr_availability_replica_states ar WITH (NOLOCK) ON d.replica_id = ar.replica_id
                        LEFT JOIN sys.availability_replicas arr WITH (NOLOCK) ON ar.replica_id = arr.replica_id
                        LEFT JOIN sys.availability_groups ag WITH (NOLOCK) ON ar.group_id = ag.group_id
                        GROUP BY d.name, d.state_desc, d.recovery_model_desc, d.page_verify_option_desc, d.compatibility_level, d.is_read_only, d.is_auto_shrink_on, 
                                 ar.group_id, ag.name, arr.replica_server_name
                        ORDER BY SUM(mf.size) DESC";
                    
                    // Fallback query if the full query throws an exception
                    string fallbackQuery = @"
                        WITH LastBackups AS (
                            SELECT 
                                bs.database_name,
                                bs.type,
                                MAX(bs.backup_finish_date) AS last_finish_date
                            FROM msdb.dbo.backupset bs WITH (NOLOCK)
                            WHERE bs.backup_finish_date >= DATEADD(day, -60, GETDATE())
                            GROUP BY bs.database_name, bs.type
                        )
                        SELECT 
                            d.name AS [DatabaseName],
                            d.state_desc AS [State],
                            d.recovery_model_desc AS [RecoveryModel],
                            d.page_verify_option_desc AS [PageVerify],
                            d.compatibility_level AS [CompatLevel],
                            d.is_read_only AS [IsReadOnly],
                            d.is_auto_shrink_on AS [IsAutoShrinkOn],
                            CAST(SUM(mf.size) * 8.0 / 1024 / 1024 AS DECIMAL(18,2)) AS [SizeGB],
                            CAST(SUM(CASE WHEN mf.type = 0 THEN mf.size ELSE 0 END) * 8.0 / 1024 / 1024 AS DECIMAL(18,2)) AS [DataSizeGB],
                            CAST(SUM(CASE WHEN mf.type = 1 THEN mf.size ELSE 0 END) * 8.0 / 1024 / 1024 AS DECIMAL(18,2)) AS [LogSizeGB],
                            'No' AS [IsInAG],
                            NULL AS [AGGroupId],
                            'N/A' AS [AGName],
                            'N/A' AS [ReplicaServerName]
                        FROM sys.databases d WITH (NOLOCK)
                        LEFT JOIN sys.master_files mf WITH (NOLOCK) ON d.database_id = mf.database_id
                        GROUP BY d.name, d.state_desc, d.recovery_model_desc, d.page_verify_option_desc, d.compatibility_level, d.is_read_only, d.is_auto_shrink_on
                        ORDER BY SUM(mf.size) DESC";
                    
                    // Declared outside the try so that the single read loop below can use
                    // whichever reader, standard or fallback, was obtained.
                    Microsoft.Data.SqlClient.SqlDataReader reader = null;
                    try 
                    {
                        // The CommandTimeout of 15 seconds covers only this command's execution,
                        // separate from the connect timeout set earlier.
                        var cmd = new SqlCommand(standardQuery, conn) { CommandTimeout = 15 };
                        reader = await cmd.ExecuteReaderAsync();
                    }
                    catch (Exception innerEx)
                    {
                        // Any exception from the standard query leads here. The fallback runs on
                        // the same open connection. If the fallback also throws, the outer catch
                        // handles it and the list comes back empty.
                        System.Diagnostics.Debug.WriteLine($"[GetMissingBackupDetailsAsync] Standard query failed, using fallback query instead: {innerEx.Message}");
                        var fallbackCmd = new SqlCommand(fallbackQuery, conn) { CommandTimeout = 15 };
                        // The fallback returns the same column names and order as the standard
                        // query, with fixed values 'No', NULL and 'N/A' in the availability group
                        // columns, so the read loop needs no branch for which query ran.
                        reader = await fallbackCmd.ExecuteReaderAsync();
                    }
                    
                    // Disposing the reader here closes the result set whichever query produced it;
                    // the connection is disposed afterwards by the enclosing using.
                    using (reader)
                    {
                        while (await reader.ReadAsync())
                        {
                            string dbName = reader["DatabaseName"].ToString();
                            // tempdb is skipped here with a case-insensitive match, because
                            // sys.databases still lists it. The NOT IN filter in the queries' CTE
                            // applies only to backupset rows.
                            if (string.Equals(dbName, "tempdb", StringComparison.OrdinalIgnoreCase)) continue;
                            
                            // Each NULL column gets a fixed default: ONLINE, SIMPLE, CHECKSUM,
                            // compatibility level 150, false for the flags, 0 for sizes and "No"
                            // or "N/A" for availability group text.
                            string state = reader["State"] != DBNull.Value ? reader["State"].ToString() : "ONLINE";
                            string recoveryModel = reader["RecoveryModel"] != DBNull.Value ? reader["RecoveryModel"].ToString() : "SIMPLE";
                            string pageVerify = reader["PageVerify"] != DBNull.Value ? reader["PageVerify"].ToString() : "CHECKSUM";
                            int compatLevel = reader["CompatLevel"] != DBNull.Value ? Convert.ToInt32(reader["CompatLevel"]) : 150;
                            // Reading the bit column as an integer and comparing it to 1 gives
                            // true only for a set bit. A NULL short-circuits to false before
                            // Convert is called.
                            bool isReadOnly = reader["IsReadOnly"] != DBNull.Value && Convert.ToInt32(reader["IsReadOnly"]) == 1;
                            bool isAutoShrinkOn = reader["IsAutoShrinkOn"] != DBNull.Value && Convert.ToInt32(reader["IsAutoShrinkOn"]) == 1;
                            // Sizes come from sys.master_files page counts of 8 KB each. For
                            // example, 131072 pages gives 131072 × 8 = 1048576 KB, which divided
                            // by 1024 twice is 1.00 GB. File type 0 counts toward data size and
                            // type 1 toward log size. A database with no matching file rows has
                            // NULL sums and so gets 0 here.
                            decimal sizeGB = reader["SizeGB"] != DBNull.Value ? Convert.ToDecimal(reader["SizeGB"]) : 0;
                            decimal dataSizeGB = reader["DataSizeGB"] != DBNull.Value ? Convert.ToDecimal(reader["DataSizeGB"]) : 0;
                            decimal logSizeGB = reader["LogSizeGB"] != DBNull.Value ? Convert.ToDecimal(reader["LogSizeGB"]) : 0;
                            string isInAG = reader["IsInAG"] != DBNull.Value ? reader["IsInAG"].ToString() : "No";
                            // The cast to Guid? works because a non-NULL group_id is a
                            // uniqueidentifier, which the reader returns as a Guid. The fallback
                            // query always yields NULL here, so this stays null.
                            Guid? agGroupId = reader["AGGroupId"] != DBNull.Value ? (Guid?)reader["AGGroupId"] : null;
                            string agName = reader["AGName"] != DBNull.Value ? reader["AGName"].ToString() : "N/A";
                            string replicaServerName = reader["ReplicaServerName"] != DBNull.Value ? reader["ReplicaServerName"].ToString() : "N/A";
                            
                            var item = new MissingBackupDetailItem
                            {
                                DatabaseName = dbName,
                                State = state,
                                RecoveryModel = recoveryModel,
                                PageVerify = pageVerify,
                                CompatLevel = compatLevel,
                                IsReadOnly = isReadOnly,
                                IsAutoShrinkOn = isAutoShrinkOn,
                                SizeGB = sizeGB,
                                DataSizeGB = dataSizeGB,
                                LogSizeGB = logSizeGB,
                                IsInAG = isInAG,
                                AvailabilityGroupId = agGroupId,
                                AvailabilityGroupName = agName,
                                ReplicaServerName = replicaServerName
                            };
                            
                            // Rows arrive ordered by total file size, largest first, and the list
                            // keeps that order.
                            details.Add(item);
                        }
                    }
                }
                
                // Enrichment starts only when there is at least one database, and it receives the
                // server name and credentials directly instead of the ServerDbInfo object.
                if (details.Count > 0)
                {
                    // The task is discarded rather than awaited, so this method returns before
                    // enrichment finishes. An exception inside that task does not reach the catch
                    // below.
                    _ = Task.Run(async () => await EnrichDetailsWithBackupTimestampsAsync(srv.server, srv.username, srv.password, details));
                }
            }
            catch (Exception ex)
            {
                // Rows already added before a failure during reading stay in the list, so the
                // caller can receive a partial inventory. Enrichment is not started in that case,
                // because this catch is reached before the Count check runs.
                System.Diagnostics.Debug.WriteLine($"[GetMissingBackupDetailsAsync] Critical failure on server {srv.server}: {ex.Message}");
            }
            
            // The result is never null: it is empty on failure or when the server lists only
            // tempdb.
            return details;
        }
    }
}
