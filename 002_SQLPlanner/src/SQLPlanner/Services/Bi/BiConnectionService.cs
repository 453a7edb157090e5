/*
 * Stores external BI database connection records in dbo.sqlp_bi_Connections in the app database,
 * and passes connection details to BiSqlExecutor for testing and database listing. Each row read
 * goes through Read, which maps the columns and decrypts the password only when the caller asks
 * for it. SaveAsync validates the input, encrypts any new password with
 * BiConfig.ConnectionCryptoKey, then inserts or updates depending on ConnectionId. TestAsync and
 * ListDatabasesAsync first fill a blank password from the stored row when the target is unchanged.
 * Each method opens and disposes its own SqlConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi
{
    /// <summary>External BI database connections (sqlp_bi_Connections) backing the "On a registered
    /// network" network mode. Passwords are stored encrypted with the configured BI connection key.</summary>
    public class BiConnectionService
    {
        private readonly string _cs;
        private readonly BiConfig _config;
        private readonly BiSqlExecutor _executor;
        /// <summary>
        /// ListAsync and GetAsync both select these columns, so Read can index every one of them by
        /// name.
        /// </summary>
        private const string Cols = "ConnectionId,Name,Technology,Host,Port,DefaultDatabase,AuthMode,Username,EncryptedPassword,UseEncryption,Color";

        public BiConnectionService(IConfiguration configuration, BiConfig config, BiSqlExecutor executor)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _config = config;
            _executor = executor;
        }

        /// <summary>
        /// Null Name, Technology and Host become empty strings and a null AuthMode becomes "Sql".
        /// HasPassword reflects whether ciphertext is stored, even when includePassword is false
        /// and nothing is decrypted.
        /// </summary>
        private BiConnection Read(SqlDataReader r, bool includePassword)
        {
            var c = new BiConnection
            {
                ConnectionId = Convert.ToInt64(r["ConnectionId"]),
                Name = r["Name"] as string ?? "",
                Technology = r["Technology"] as string ?? "",
                Host = r["Host"] as string ?? "",
                DefaultDatabase = r["DefaultDatabase"] as string,
                AuthMode = r["AuthMode"] as string ?? "Sql",
                Username = r["Username"] as string,
                UseEncryption = r["UseEncryption"] != DBNull.Value && Convert.ToBoolean(r["UseEncryption"]),
                Color = r["Color"] as string
            };
            // Port is set only when the value parses as a positive int. For example, NULL or 0
            // leaves Port at the model's default.
            if (r["Port"] != DBNull.Value && int.TryParse(Convert.ToString(r["Port"]), out var p) && p > 0) c.Port = p;
            var enc = r["EncryptedPassword"] as string;
            c.HasPassword = !string.IsNullOrEmpty(enc);
            if (includePassword && c.HasPassword)
            {
                // If decryption throws, for example because the key has changed, Password is set
                // to null and the row is still returned.
                try { c.Password = AlertCryptoHelper.Decrypt(enc!, _config.ConnectionCryptoKey); }
                catch { c.Password = null; }
            }
            return c;
        }

        /// <summary>
        /// Rows are returned ordered by Name, and passwords are never decrypted here.
        /// </summary>
        public async Task<List<BiConnection>> ListAsync()
        {
            var list = new List<BiConnection>();
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand($"SELECT {Cols} FROM dbo.sqlp_bi_Connections ORDER BY Name", cn);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync()) list.Add(Read(rdr, includePassword: false));
            return list;
        }

        public async Task<List<BiConnectionItem>> ResolveListAsync()
        {
            var rows = await ListAsync();
            // Two spaces separate the name from the technology. For example, Name "Sales" with
            // Technology "T" becomes "Sales  (T)".
            return rows.Select(c => new BiConnectionItem { ConnectionId = c.ConnectionId, Name = c.Name + "  (" + c.Technology + ")" }).ToList();
        }

        public async Task<BiConnection?> GetAsync(long id, bool includePassword)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand($"SELECT {Cols} FROM dbo.sqlp_bi_Connections WHERE ConnectionId=@id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            await cn.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            return await rdr.ReadAsync() ? Read(rdr, includePassword) : null;
        }

        /// <summary>Create (ConnectionId == 0) or update. On update, a blank Password keeps the existing
        /// encrypted password. Returns the connection id.</summary>
        public async Task<long> SaveAsync(BiConnection c, int userId)
        {
            if (string.IsNullOrWhiteSpace(c.Name)) throw new InvalidOperationException("Give the connection a name.");
            if (string.IsNullOrWhiteSpace(c.Host)) throw new InvalidOperationException("Host is required.");
            if (string.IsNullOrWhiteSpace(c.Technology)) throw new InvalidOperationException("Pick a database technology.");
            // The check ignores case. Any AuthMode other than "Integrated" is stored as "Sql" when
            // the parameters are bound below.
            bool integrated = string.Equals(c.AuthMode, "Integrated", StringComparison.OrdinalIgnoreCase);
            if (integrated && !BiSqlExecutor.IsSqlServer(c.Technology))
                throw new InvalidOperationException("Windows / Integrated authentication is only available for SQL Server.");
            if (!integrated && string.IsNullOrWhiteSpace(c.Username))
                throw new InvalidOperationException("Username is required for user/password authentication.");

            // A null or empty password becomes a null @pw. On update, COALESCE then keeps the
            // stored ciphertext. On insert, NULL is stored, so the connection later reads back
            // with HasPassword false.
            string? encPw = string.IsNullOrEmpty(c.Password) ? null
                : AlertCryptoHelper.Encrypt(c.Password!, _config.ConnectionCryptoKey);

            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var cmd = cn.CreateCommand();
            // ConnectionId 0 means a new row and the insert returns SCOPE_IDENTITY(). The update
            // branch returns @id.
            if (c.ConnectionId == 0)
            {
                cmd.CommandText = @"INSERT INTO dbo.sqlp_bi_Connections(Name,Technology,Host,Port,DefaultDatabase,AuthMode,Username,EncryptedPassword,UseEncryption,Color,OwnerAppUserId)
                                    VALUES(@n,@tech,@h,@p,@db,@auth,@u,@pw,@enc,@col,@owner); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
                // OwnerAppUserId is written only on insert, so the update statement never changes
                // the owner.
                cmd.Parameters.AddWithValue("@owner", userId);
            }
            else
            {
                cmd.CommandText = @"UPDATE dbo.sqlp_bi_Connections SET Name=@n,Technology=@tech,Host=@h,Port=@p,DefaultDatabase=@db,AuthMode=@auth,Username=@u,
                                        EncryptedPassword=COALESCE(@pw,EncryptedPassword),UseEncryption=@enc,Color=@col,ModifiedUtc=SYSUTCDATETIME()
                                    WHERE ConnectionId=@id; SELECT CAST(@id AS BIGINT);";
                cmd.Parameters.AddWithValue("@id", c.ConnectionId);
            }
            cmd.Parameters.AddWithValue("@pw", (object?)encPw ?? DBNull.Value);
            // Name and Host are trimmed before storage, while Technology and Username are stored
            // as given.
            cmd.Parameters.AddWithValue("@n", c.Name.Trim());
            cmd.Parameters.AddWithValue("@tech", c.Technology);
            cmd.Parameters.AddWithValue("@h", c.Host.Trim());
            cmd.Parameters.AddWithValue("@p", (object?)c.Port ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@db", (object?)c.DefaultDatabase ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@auth", integrated ? "Integrated" : "Sql");
            cmd.Parameters.AddWithValue("@u", (object?)c.Username ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@enc", c.UseEncryption);
            cmd.Parameters.AddWithValue("@col", (object?)c.Color ?? DBNull.Value);
            try
            {
                object? result = await cmd.ExecuteScalarAsync();
                return Convert.ToInt64(result);
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // Unique index on Name — a clean, friendly message instead of a generic 500
                throw new InvalidOperationException($"A connection named '{c.Name}' already exists.");
            }
        }

        /// <summary>
        /// If no row has this id, nothing is deleted and no error is raised.
        /// </summary>
        public async Task DeleteAsync(long id)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_Connections WHERE ConnectionId=@id", cn);
            cmd.Parameters.AddWithValue("@id", id);
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Test a provider connection. Uses the supplied (possibly unsaved) details; if no password
        /// is supplied and the connection already exists with the same technology, host and port, falls back
        /// to the stored password.</summary>
        public async Task<BiConnectionTestResult> TestAsync(BiConnection c)
        {
            await ApplyStoredPasswordAsync(c);
            return await _executor.TestAsync(c);
        }

        public async Task<List<string>> ListDatabasesAsync(BiConnection c)
        {
            await ApplyStoredPasswordAsync(c);
            return await _executor.ListDatabasesAsync(c);
        }

        private async Task ApplyStoredPasswordAsync(BiConnection c)
        {
            // This returns early when a password was typed or the connection has never been saved,
            // because there is no stored secret to reuse.
            if (!string.IsNullOrEmpty(c.Password) || c.ConnectionId == 0) return;
            BiConnection? existing = await GetAsync(c.ConnectionId, includePassword: true);
            if (existing == null) return;
            // Technology and trimmed host are compared ignoring case, and Port must match exactly.
            // For example, a stored port of 1433 with a supplied port of null counts as a
            // different target, so the stored password is not sent.
            bool sameTarget =
                string.Equals(existing.Technology, c.Technology, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.Host.Trim(), c.Host?.Trim(), StringComparison.OrdinalIgnoreCase)
                && existing.Port == c.Port;
            if (sameTarget) c.Password = existing.Password;
        }
    }
}
