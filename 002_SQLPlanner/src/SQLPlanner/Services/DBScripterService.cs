/*
 * Reads the database and table names from a target SQL Server, and saves a scripting job for that
 * server into the application's own database. GetDatabasesAsync and GetTablesAsync each open a
 * short-lived connection built from the caller's DBScripterConnectState. SaveJobAsync reads the
 * script directory from the ApplicationConfiguration table. It then writes one JobMaster row and
 * one matching DB_Scripter row under a shared new JobID, inside a single transaction. The target
 * password is stored only after passing through CryptoEngine.Encrypt with the configured key.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public class DBScripterService : IDBScripterService
    {
        private readonly string _cs;
        private readonly string _cryptoKey;
        private readonly ILogger<DBScripterService> _logger;

        /// <summary>
        /// Throws InvalidOperationException at construction if either the application connection
        /// string or the encryption key is absent, so a half-configured service is never created.
        /// </summary>
        public DBScripterService(IConfiguration configuration, ILogger<DBScripterService> logger)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");

            _logger = logger;
        }

        /// <summary>
        /// Turns the user-supplied connection fields into a SQL Server connection string, with null
        /// fields becoming empty strings rather than causing an error.
        /// </summary>
        private static string BuildTargetConnectionString(DBScripterConnectState conn)
        {
            // A blank or whitespace DefaultDb falls back to master, so database listing works even
            // before the user has picked a database. ConnectTimeout is in seconds.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = conn.Server ?? "",
                InitialCatalog = string.IsNullOrWhiteSpace(conn.DefaultDb) ? "master" : conn.DefaultDb,
                UserID = conn.UserId ?? "",
                Password = conn.Password ?? "",
                ConnectTimeout = 30
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns the names of ONLINE databases in name order, so offline or restoring databases
        /// are not offered for scripting.
        /// </summary>
        public async Task<List<string>> GetDatabasesAsync(DBScripterConnectState conn)
        {
            var dbs = new List<string>();
            await using var cn = new SqlConnection(BuildTargetConnectionString(conn));
            await using var cmd = new SqlCommand(
                "select name from sys.databases where state_desc = 'ONLINE' order by name", cn)
            { CommandTimeout = 30 };
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                dbs.Add(reader.GetString(0));
            return dbs;
        }

        public async Task<List<string>> GetTablesAsync(DBScripterConnectState conn, string dbName)
        {
            var tables = new List<string>();
            // Doubling each ] keeps the name inside the bracketed identifier of the use statement;
            // for example a]b becomes [a]]b].
            string safeName = (dbName ?? "").Replace("]", "]]");
            await using var cn = new SqlConnection(BuildTargetConnectionString(conn));
            // The use statement switches the batch to the chosen database, so information_schema
            // lists that database's tables. The sysdiagrams table is excluded, and only base
            // tables are returned, so views are left out.
            await using var cmd = new SqlCommand(
                "use [" + safeName + "]; " +
                "SELECT TABLE_NAME FROM information_schema.tables " +
                "WHERE TABLE_TYPE = 'BASE TABLE' and TABLE_NAME <> 'sysdiagrams' " +
                "and TABLE_CATALOG = @DbName order by TABLE_NAME asc", cn)
            { CommandTimeout = 30 };
            // The unescaped name is compared against TABLE_CATALOG as a parameter, while the
            // escaped form is used only inside the identifier.
            cmd.Parameters.AddWithValue("@DbName", dbName ?? "");
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                tables.Add(reader.GetString(0));
            return tables;
        }

        /// <summary>
        /// Both inserts share one transaction, so a job is either saved as a JobMaster row and a
        /// DB_Scripter row together, or not at all.
        /// </summary>
        public async Task SaveJobAsync(DBScripterConnectState conn, DBScripterFormModel model)
        {
            string jobId = Guid.NewGuid().ToString();

            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Every command below is given this transaction. SqlClient rejects a command on a
            // connection with a pending transaction unless the command is enlisted in it.
            await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Prefix the file name with the configured script directory.
                string scriptLocation;
                {
                    await using var locCmd = new SqlCommand(
                        "SELECT val FROM [ApplicationConfiguration] " +
                        "WHERE [Keys] = 'DBSCRIPTSFILEPATH' AND [ParameterDetails] = 'DIRECTORY_TO_SAVE_SCRIPT_FILE'",
                        cn, tx);
                    // If no matching configuration row exists, ExecuteScalarAsync yields null, and
                    // the location becomes the empty string.
                    scriptLocation = (await locCmd.ExecuteScalarAsync())?.ToString() ?? "";
                }

                // A null or empty selection gives an empty string, because null > 0 is false. For
                // example, the selection ["Orders","Items"] is stored as Orders~#~Items.
                string tableString = model.SelectedTables?.Count > 0
                    ? string.Join("~#~", model.SelectedTables)
                    : "";

                // Plain concatenation with no separator added. The location "D:/out/" plus
                // "db.sql" gives "D:/out/db.sql", so the configured directory has to end with its
                // own separator. An empty location leaves just the file name.
                string scriptFileName = scriptLocation + model.ScriptFileName;

                // Insert into JobMaster first.
                await using (var cmd = new SqlCommand(
                    "Insert into [JobMaster] ([JobID],[JobName],[JobDescription],[JobType],[IsDeleted],SendEmailOn,JobExecutionStatusEmailRecepient) " +
                    "Values (@JobID,@JobName,@JobDescription,@JobType,@IsDeleted,@SendEmailOn,@JobExecutionStatusEmailRecepient)", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.Parameters.AddWithValue("@JobName", model.JobName);
                    cmd.Parameters.AddWithValue("@JobDescription", model.JobDescription ?? "");
                    // The job type is written as the fixed value 11 for every job saved here.
                    cmd.Parameters.AddWithValue("@JobType", 11);
                    cmd.Parameters.AddWithValue("@IsDeleted", 0);
                    cmd.Parameters.AddWithValue("@SendEmailOn", model.SendEmailOn);
                    cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", model.EmailAddress ?? "");
                    await cmd.ExecuteNonQueryAsync();
                }

                // Insert into DB_Scripter.
                await using (var cmd = new SqlCommand(
                    "INSERT INTO DB_Scripter (JobID,ServerAddress,UserID,Password,DefaultDBToConnect,DBSelectedForScript,SelectedTablesArray,S_OptionTableSchema,S_OptionTableData,S_OptionIncludeIfNotExists,S_OptionWithDependency,S_OptionIndexes,S_OptionDrops,ScriptFileName,Is_File_Single_Multi,ScriptFileLocation,EmailProfileID,SendEmailOn,IsDeleted,ExecuteOnOtherServer,OtherServerName,OtherServerUserID,OtherServerPwd,OtherServerDB,ScriptView,ScriptFunctions,ScriptSP,ScriptUserPermisn,JobExecutionStatusEmailRecepient,DeleteAfterNday,IsEnabledDeleteBackupFile) " +
                    "Values (@JobID,@ServerAddress,@UserID,@Password,@DefaultDBToConnect,@DBSelectedForScript,@SelectedTablesArray,@S_OptionTableSchema,@S_OptionTableData,@S_OptionIncludeIfNotExists,@S_OptionWithDependency,@S_OptionIndexes,@S_OptionDrops,@ScriptFileName,@Is_File_Single_Multi,@ScriptFileLocation,@EmailProfileID,@SendEmailOn,@IsDeleted,@ExecuteOnOtherServer,@OtherServerName,@OtherServerUserID,@OtherServerPwd,@OtherServerDB,@ScriptView,@ScriptFunctions,@ScriptSP,@ScriptUserPermisn,@JobExecutionStatusEmailRecepient,@DeleteAfterNday,@IsEnabledDeleteBackupFile)", cn, tx))
                {
                    cmd.Parameters.AddWithValue("@JobID", jobId);
                    cmd.Parameters.AddWithValue("@ServerAddress", conn.Server);
                    cmd.Parameters.AddWithValue("@UserID", conn.UserId);
                    // Only the encrypted form of the target password reaches the table, using the
                    // key read in the constructor.
                    cmd.Parameters.AddWithValue("@Password", CryptoEngine.Encrypt(conn.Password, _cryptoKey));
                    cmd.Parameters.AddWithValue("@DefaultDBToConnect", conn.DefaultDb ?? "");
                    cmd.Parameters.AddWithValue("@DBSelectedForScript", model.DbName);
                    cmd.Parameters.AddWithValue("@SelectedTablesArray", tableString);
                    cmd.Parameters.AddWithValue("@S_OptionTableSchema", model.ScriptSchema);
                    cmd.Parameters.AddWithValue("@S_OptionTableData", model.ScriptData);
                    cmd.Parameters.AddWithValue("@S_OptionIncludeIfNotExists", model.IncludeIfNotExists);
                    // Dependency scripting is always stored as off and index scripting as on; the
                    // form does not control these two options.
                    cmd.Parameters.AddWithValue("@S_OptionWithDependency", false);
                    cmd.Parameters.AddWithValue("@S_OptionIndexes", true);
                    cmd.Parameters.AddWithValue("@S_OptionDrops", model.ScriptDrops);
                    cmd.Parameters.AddWithValue("@ScriptFileName", scriptFileName);
                    cmd.Parameters.AddWithValue("@Is_File_Single_Multi", "SINGLE");
                    cmd.Parameters.AddWithValue("@ScriptFileLocation", scriptLocation);
                    cmd.Parameters.AddWithValue("@EmailProfileID", 1);
                    cmd.Parameters.AddWithValue("@SendEmailOn", model.SendEmailOn);
                    cmd.Parameters.AddWithValue("@IsDeleted", false);
                    cmd.Parameters.AddWithValue("@ExecuteOnOtherServer", false);
                    cmd.Parameters.AddWithValue("@OtherServerName", "");
                    cmd.Parameters.AddWithValue("@OtherServerUserID", "");
                    // Even the unused other-server password is stored in encrypted form, here an
                    // encrypted empty string.
                    cmd.Parameters.AddWithValue("@OtherServerPwd", CryptoEngine.Encrypt("", _cryptoKey));
                    cmd.Parameters.AddWithValue("@OtherServerDB", "");
                    cmd.Parameters.AddWithValue("@ScriptView", model.AllViews);
                    cmd.Parameters.AddWithValue("@ScriptFunctions", model.AllUserDefinedFunctions);
                    cmd.Parameters.AddWithValue("@ScriptSP", model.AllStoredProcedures);
                    cmd.Parameters.AddWithValue("@ScriptUserPermisn", model.AllUsersAndPermissions);
                    cmd.Parameters.AddWithValue("@JobExecutionStatusEmailRecepient", model.EmailAddress ?? "");
                    // When backup deletion is disabled, the day count is stored as 0, whatever
                    // number the form holds.
                    cmd.Parameters.AddWithValue("@DeleteAfterNday", model.DeleteBackupAfterNDays ? model.DeleteAfterNDays : 0);
                    cmd.Parameters.AddWithValue("@IsEnabledDeleteBackupFile", model.DeleteBackupAfterNDays);
                    await cmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
            }
            catch
            {
                // Rolls back, then rethrows the original exception, so the caller still sees the
                // failure and no partial job is left behind.
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
