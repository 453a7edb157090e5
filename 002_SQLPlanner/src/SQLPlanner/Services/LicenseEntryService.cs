/*
 * Reads and writes the encrypted license text stored under the LIC_Config key of
 * ApplicationConfiguration, and gathers the host and user lists counted against a license. Each
 * method opens its own connection from the connection string read at construction and runs one
 * query. No state is shared between calls besides that string. NULL column values come back as
 * empty strings, and lists are deduplicated only by the queries' own UNION or DISTINCT.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>Data access for License Entry: ApplicationConfiguration and usage counts.</summary>
    public class LicenseEntryService : ILicenseEntryService
    {
        private readonly string _cs;

        public LicenseEntryService(IConfiguration configuration)
        {
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB") ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        /// <summary>
        /// Returns null when no LIC_Config row exists or its Val is NULL.
        /// </summary>
        public async Task<string?> GetLicenseConfigEncryptedAsync()
        {
            await using var con = new SqlConnection(_cs);
            await using var cmd = new SqlCommand("SELECT [Val] FROM [dbo].[ApplicationConfiguration] WHERE [Keys] = @Keys", con);
            cmd.Parameters.AddWithValue("@Keys", "LIC_Config");
            await con.OpenAsync();
            var val = await cmd.ExecuteScalarAsync();
            return val as string;
        }

        public async Task SaveLicenseConfigEncryptedAsync(string encryptedJson)
        {
            await using var con = new SqlConnection(_cs);
            // Only updates an existing row: if no LIC_Config row exists, nothing is written and no
            // error is raised. ParameterDetails is set to 'EN' along with the value.
            await using var cmd = new SqlCommand("UPDATE [dbo].[ApplicationConfiguration] SET [Val] = @Val, ParameterDetails = 'EN' WHERE [Keys] = @Keys", con);
            cmd.Parameters.AddWithValue("@Val", encryptedJson);
            cmd.Parameters.AddWithValue("@Keys", "LIC_Config");
            await con.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<string>> GetDbServerUsageAsync()
        {
            var list = new List<string>();
            // Combines active monitored hosts with every AlertMe address, with no active filter on
            // the AlertMe side; UNION merges names found in both.
            const string sql = @"
            SELECT HostName
            FROM sqlp_wta_Monitored_Servers WITH (NOLOCK)
            WHERE IsActive = 1
            UNION
            SELECT ServerAddress AS HostName
            FROM AlertMe WITH (NOLOCK)";

            await using var con = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(sql, con);
            await con.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(rdr["HostName"] as string ?? "");
            return list;
        }

        public async Task<List<string>> GetWinServerUsageAsync()
        {
            var list = new List<string>();
            // Only enabled servers, each DNS host name once.
            const string sql = @"
            SELECT DISTINCT DNSHostName
            FROM MonitoredServers WITH (NOLOCK)
            WHERE IsEnabled = 1";

            await using var con = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(sql, con);
            await con.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(rdr["DNSHostName"] as string ?? "");
            return list;
        }

        public async Task<List<DbManagerUsageRow>> GetDbManagerUsageAsync()
        {
            var list = new List<DbManagerUsageRow>();
            // In T-SQL '''' is a single quote, so each user id is wrapped in quotes before the
            // join. For example, userid 42 becomes '42', and only RegisteredServers rows whose
            // AppUserId holds that quoted text match. DISTINCT keeps one row per user.
            const string sql = @"
            SELECT DISTINCT r.AppUserId, au.UserName
            FROM RegisteredServers r WITH (NOLOCK)
            INNER JOIN
            (
                SELECT '''' + CAST(userid AS VARCHAR(100)) + '''' AS userid, username
                FROM Application_User WITH (NOLOCK)
            ) au
            ON r.AppUserId = au.userid";

            await using var con = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(sql, con);
            await con.OpenAsync();
            await using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
                list.Add(new DbManagerUsageRow
                {
                    AppUserId = rdr["AppUserId"]?.ToString() ?? "",
                    UserName = rdr["UserName"] as string ?? ""
                });
            return list;
        }
    }
}
