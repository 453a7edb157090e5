/*
 * Lists the online databases on a target SQL Server, builds a T-SQL maintenance batch from the
 * form choices, and stores a job record for that batch in the application's own database. Target
 * connections are built from the connect state on each call, while saving uses the configured
 * connection string. BuildSqlCommand only returns text. SaveJobAsync receives that text as
 * sqlCommand and writes it together with the job settings, so callers build the batch before
 * saving. Nothing here runs the batch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public class IndexShrinkDbService : IIndexShrinkDbService
    {
        /// <summary>
        /// Connection string for the application's database, used only by SaveJobAsync;
        /// GetDatabasesAsync connects to the target server instead.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Key passed to CryptoEngine.Encrypt so the target password is stored encrypted.
        /// </summary>
        private readonly string _cryptoKey;
        private readonly ILogger<IndexShrinkDbService> _logger;

        public IndexShrinkDbService(IConfiguration configuration, ILogger<IndexShrinkDbService> logger)
        {
            // Both settings are required: a missing value throws InvalidOperationException in the
            // constructor, so the service cannot be created without them.
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
            _logger = logger;
        }

        // ---------------------------------------------------------------
        // Target DB connection helper
        // ---------------------------------------------------------------
        private static string BuildTargetConnectionString(IndexShrinkDbConnectState conn) =>
            new SqlConnectionStringBuilder
            {
                DataSource = conn.Server ?? "",
                InitialCatalog = string.IsNullOrWhiteSpace(conn.DefaultDb) ? "master" : conn.DefaultDb,
                UserID = conn.UserId ?? "",
                Password = conn.Password ?? "",
                TrustServerCertificate = true,
                Encrypt = false,
                ConnectTimeout = 30
            }.ConnectionString;

        // ---------------------------------------------------------------
        // GetDatabasesAsync
        // ---------------------------------------------------------------
        public async Task<List<string>> GetDatabasesAsync(IndexShrinkDbConnectState conn)
        {
            // Connects through the helper, which uses master when DefaultDb is blank, so the
            // catalog query works before any database has been chosen; the result is empty if no
            // database is ONLINE.
            var list = new List<string>();
            await using var cn = new SqlConnection(BuildTargetConnectionString(conn));
            const string sql = @"select name from sys.databases where state_desc = 'ONLINE' order by name";
            await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
            // Open and query failures are not caught here and reach the caller.
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(reader.GetString(0));
            return list;
        }

        // ---------------------------------------------------------------
        // BuildSqlCommand
        // ---------------------------------------------------------------
        public string BuildSqlCommand(IndexShrinkDbFormModel model)
        {
            // Two escapings for two contexts: ']' is doubled for the bracketed identifier and a
            // single quote is doubled for string literals, so a name like a]b'c becomes [a]]b'c]
            // and 'a]b''c'. If DbName is null, both are null and nothing is appended, which yields
            // "Use []".
            var dbIdentifier = model.DbName?.Replace("]", "]]");
            var dbLiteral = model.DbName?.Replace("'", "''");

            var sb = new StringBuilder();
            // The batch starts with USE, so every later statement, including the unqualified
            // procedure and table names, resolves in the chosen database.
            sb.Append(" Use [").Append(dbIdentifier).Append("] ");

            if (model.ShrinkDb)
            {
                // DATAFILE and LOGFILE shrink each file of that type one by one; any other value,
                // including null, shrinks the whole database with 1 percent target free space.
                switch (model.ShrinkLevel)
                {
                    case "DATAFILE":
                        // The select concatenates one DBCC SHRINKFILE per matching row of
                        // sys.master_files into @sql, and exec then runs them all; target size 0
                        // with TRUNCATEONLY releases only unused space at the end of each file.
                        sb.Append(" Declare @sql nvarchar(max)=''; select @sql=@sql+  'DBCC SHRINKFILE (N'''+mf.name+''' , 0, TRUNCATEONLY) ' from sys.master_files mf INNER JOIN sys.databases db ON db.database_id = mf.database_id where db.name = '")
                          .Append(dbLiteral)
                          .Append("' and type_desc = 'ROWS' ; exec (@sql) ");
                        break;
                    case "LOGFILE":
                        sb.Append(" Declare @sql nvarchar(max)=''; select @sql=@sql+  'DBCC SHRINKFILE (N'''+mf.name+''' , 0, TRUNCATEONLY) ' from sys.master_files mf INNER JOIN sys.databases db ON db.database_id = mf.database_id where db.name = '")
                          .Append(dbLiteral)
                          .Append("' and type_desc = 'LOG' ; exec (@sql) ");
                        break;
                    default:
                        sb.Append(" DBCC SHRINKDATABASE(N'").Append(dbLiteral).Append("', 1 ) ");
                        break;
                }
            }

            if (model.RebuildIndex)
            {
                // The online option is spliced into the WITH clause; for example, FillFactor 80
                // with online gives "REBUILD WITH (FILLFACTOR =80,ONLINE = ON )", and without it
                // "(FILLFACTOR =80 )".
                string onlinePart = model.RebuildWithOnline ? ",ONLINE = ON " : " ";
                // Generates one ALTER INDEX ALL statement plus a PRINT for each user table (type
                // 'u', is_ms_shipped 0), with schema and table bracketed; the doubled quotes
                // become single quotes inside the dynamic text.
                sb.Append(" Declare @rebuild_sql nvarchar(max)=''; select @rebuild_sql=@rebuild_sql+ 'ALTER INDEX ALL ON ['+ s.name+ '].['+ o.name+']")
                  .Append($" REBUILD WITH (FILLFACTOR ={model.FillFactor}{onlinePart}) ; Print ''Rebuilding of Index on table - '+  o.name +' completed. ''; ' ")
                  .Append("from sys.objects o inner join sys.schemas s on o.schema_id = s.schema_id where type='u' and is_ms_shipped=0; exec (@rebuild_sql) ");
            }

            if (model.ReorganizeIndex)
            {
                // sp_msforeachtable substitutes each table name for ?, and the trailing SELECT
                // returns a fixed message as a result set.
                sb.Append(" Exec sp_msforeachtable 'ALTER INDEX ALL ON ? Reorganize '  Select 'Index successfully Reorganized for all tables.' ");
            }

            if (model.UpdateStats)
            {
                // FULLSCAN builds statistics from every row rather than a sample.
                sb.Append("  EXEC sp_MSForEachTable 'UPDATE STATISTICS ? WITH FULLSCAN;' ");
            }

            if (model.PurgeMonitoringData)
            {
                // Retention defaults to 10 days and is overridden by the ApplicationConfiguration
                // value when that key exists; SaveJobAsync writes that same key.
                sb.Append("  DECLARE @retain_days int = 10 ; SELECT @retain_days = [val] FROM [ApplicationConfiguration] WITH(NOLOCK) WHERE [Keys] = 'PURGE_OLD_MONITORING_DATA'; EXEC [usp_purge_old_monitoring_data] @retain_days ");
            }

            if (model.RefreshParamCache)
            {
                sb.Append(" exec [usp_get_WaitType_Param_for_WaitType] null,'ALL_WAITTYPE_DB_POPULATE_PARAM_CACHE'  ");
            }

            // The options are independent and are appended in a fixed order; with none set, the
            // batch is only the USE statement.
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // SaveJobAsync — transactional dual INSERT
        //   1. INSERT into dbo.[Index_Shrink_Stats]
        //   2. INSERT into dbo.[JobMaster]
        // ---------------------------------------------------------------
        public async Task SaveJobAsync(IndexShrinkDbConnectState conn, IndexShrinkDbFormModel model, string sqlCommand)
        {
            // A single GUID keys the rows in both tables so the job and its settings can be
            // joined.
            string jobId = Guid.NewGuid().ToString();

            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Both commands share this transaction, so either both rows are saved or neither is.
            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();

            try
            {
                // --- Step 1: INSERT into dbo.[Index_Shrink_Stats] ---
                const string idxSql =
                    "Insert into [Index_Shrink_Stats] ([JobID],[ServerAddress],[UserID],[PWD],[DBName]," +
                    "[JobExecutionStatusEmailRecepient],[CreatedDateTime],[ShrikDBRequired],[ShinkDB_AtWhichLevel]," +
                    "[ReorganiseIndexRequired],[UpdateStatsRequired],[RebuildIndexRequired],[Fill_factor]," +
                    "[REBUILDIndex_WithOnline],[IsDeleted],[SQLCommand]) " +
                    "values (@JobID,@ServerAddress,@UserID,@PWD,@DBName,@JobExecutionStatusEmailRecepient," +
                    "@CreatedDateTime,@ShrikDBRequired,@ShinkDB_AtWhichLevel,@ReorganiseIndexRequired," +
                    "@UpdateStatsRequired,@RebuildIndexRequired,@Fill_factor,@REBUILDIndex_WithOnline,0,@SQLCommand)";

                await using var cmd1 = new SqlCommand(idxSql, cn, tx);
                cmd1.Parameters.AddWithValue("@JobID",                          jobId);
                cmd1.Parameters.AddWithValue("@ServerAddress",                  conn.Server);
                cmd1.Parameters.AddWithValue("@UserID",                         conn.UserId);
                // Only the password is transformed before storage; the other connection fields are
                // stored as given.
                cmd1.Parameters.AddWithValue("@PWD",                            CryptoEngine.Encrypt(conn.Password, _cryptoKey));
                cmd1.Parameters.AddWithValue("@DBName",                         model.DbName);
                cmd1.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", model.EmailAddress ?? "");
                cmd1.Parameters.AddWithValue("@CreatedDateTime",                DateTime.Now);
                cmd1.Parameters.AddWithValue("@ShrikDBRequired",                model.ShrinkDb);
                // Settings that depend on a disabled option are blanked: the level becomes "" when
                // shrink is off, and the fill factor becomes 0 and online becomes false when
                // rebuild is off.
                cmd1.Parameters.AddWithValue("@ShinkDB_AtWhichLevel",           model.ShrinkDb ? model.ShrinkLevel ?? "" : "");
                cmd1.Parameters.AddWithValue("@ReorganiseIndexRequired",        model.ReorganizeIndex);
                cmd1.Parameters.AddWithValue("@UpdateStatsRequired",            model.UpdateStats);
                cmd1.Parameters.AddWithValue("@RebuildIndexRequired",           model.RebuildIndex);
                cmd1.Parameters.AddWithValue("@Fill_factor",                    model.RebuildIndex ? model.FillFactor : 0);
                cmd1.Parameters.AddWithValue("@REBUILDIndex_WithOnline",        model.RebuildIndex && model.RebuildWithOnline);
                cmd1.Parameters.AddWithValue("@SQLCommand",                     sqlCommand);
                await cmd1.ExecuteNonQueryAsync();

                // --- Step 2: INSERT into dbo.[JobMaster] + purge retention UPDATE (8 params) ---
                // JobType=3 hard-coded — Index Shrink Job
                const string jmSql =
                    "Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient) " +
                    "Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient); " +
                    "update [ApplicationConfiguration] set val = @retain_days where [Keys] = 'PURGE_OLD_MONITORING_DATA'";

                // Besides inserting the job, this command overwrites the PURGE_OLD_MONITORING_DATA
                // setting with PurgeRetainDays, the value the purge step reads when the batch
                // runs.
                await using var cmd2 = new SqlCommand(jmSql, cn, tx);
                cmd2.Parameters.AddWithValue("@JobID",                          jobId);
                cmd2.Parameters.AddWithValue("@JobName",                        model.JobName);
                cmd2.Parameters.AddWithValue("@JobDescription",                 model.JobDescription ?? "");
                cmd2.Parameters.AddWithValue("@JobType",                        3);  // Index Shrink Job
                cmd2.Parameters.AddWithValue("@IsDeleted",                      0);
                cmd2.Parameters.AddWithValue("@SendEmailOn",                    model.SendEmailOn);
                cmd2.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", model.EmailAddress ?? "");
                cmd2.Parameters.AddWithValue("@retain_days",                    model.PurgeRetainDays);
                await cmd2.ExecuteNonQueryAsync();

                await tx.CommitAsync();
            }
            catch
            {
                // A failure in either command rolls back both and rethrows the original exception.
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
