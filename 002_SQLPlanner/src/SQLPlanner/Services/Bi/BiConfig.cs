using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace SQLPlanner.Services.Bi
{
    /// <summary>BI_SETTING configuration read straight from
    /// dbo.ApplicationConfiguration (ParameterDetails='BI_SETTING'), the same
    /// pattern the app uses for ALERT_CONFIGURATION / ALERT_RECIPIENT.
    /// Viewer URL, path settings, retention, caps and cache — all live.
    /// Path settings fall back to appsettings Bi:* if a row is missing, then
    /// to a sane default.</summary>
    public class BiConfig
    {
        private readonly string _cs;
        private readonly IConfiguration _configuration;

        public BiConfig(IConfiguration configuration)
        {
            _configuration = configuration;
            _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                  ?? throw new InvalidOperationException(
                      "Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        public const int MaxPoolSize = 200;

        private async Task<string> GetRawAsync(string key)
        {
            await using var cn = new SqlConnection(_cs);
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 [val] FROM dbo.ApplicationConfiguration WHERE ParameterDetails='BI_SETTING' AND [Keys]=@k", cn);
            cmd.Parameters.AddWithValue("@k", key);
            await cn.OpenAsync();
            object? o = await cmd.ExecuteScalarAsync();
            // A missing row and a NULL value both come back as null, so callers' fallbacks and
            // parse defaults take over.
            return o == null || o == DBNull.Value ? null : o.ToString();
        }

        /// <summary>
        /// Null is stored as an empty string. GetRawAsync returns that as "" rather than null, so
        /// the path fallbacks below do not apply to a key set this way.
        /// </summary>
        public async Task SetAsync(string key, string value)
        {
            await using var cn = new SqlConnection(_cs);
            // Update if present, else insert
            await using var cmd = new SqlCommand(
                @"UPDATE dbo.ApplicationConfiguration SET [val]=@v WHERE ParameterDetails='BI_SETTING' AND [Keys]=@k;
                  IF @@ROWCOUNT=0 INSERT INTO dbo.ApplicationConfiguration([Keys],[val],[ParameterDetails]) VALUES(@k,@v,'BI_SETTING');", cn);
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", value ?? "");
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Lookup order is the BI_SETTING row, then appsettings Bi:ReportPath, then the fixed
        /// folder.
        /// </summary>
        public async Task<string> ReportPathAsync() => await GetRawAsync("ReportPath") ?? _configuration["Bi:ReportPath"]
            ?? @"C:\SQLMaintenancePlanner\Reports\Subscription_Reports";

        public async Task<string> LogPathAsync() => await GetRawAsync("LogPath") ?? _configuration["Bi:LogPath"]
            ?? @"C:\SQLMaintenancePlanner\Log";

        public async Task<int> RetentionDaysAsync()
        {
            var v = await GetRawAsync("ReportRetentionDays");
            // Unparsable or out-of-range text falls back to 30. For example, "0" or "abc" gives 30
            // and "90" gives 90.
            return int.TryParse(v, out var n) && n >= 1 && n <= 3650 ? n : 30;
        }

        public async Task<int> MaxRowsPerWidgetAsync()
        {
            var v = await GetRawAsync("MaxRowsPerWidget");
            return int.TryParse(v, out var n) && n >= 1 && n <= 100000 ? n : 500;
        }

        public async Task<int> CacheSecondsAsync()
        {
            var v = await GetRawAsync("CacheSeconds");
            // Unlike the other limits, 0 is accepted here. The range tops out at 86400 (one day),
            // and the default of 600 is ten minutes.
            return int.TryParse(v, out var n) && n >= 0 && n <= 86400 ? n : 600;
        }

        /// <summary>Maximum runtime (seconds) for a BI dashboard / widget / preview query,
        /// applied after the target connection opens. Extracts, complex analytical queries
        /// and schedule runs may legitimately run for a while, so this is deliberately long
        /// (default 24 hours). Stored as BI_SETTING CommandTimeoutSeconds, read live per run
        /// so a change applies without an app reload.</summary>
        public async Task<int> CommandTimeoutSecondsAsync()
        {
            var v = await GetRawAsync("CommandTimeoutSeconds");
            // 604800 is seven days. Anything outside 0–604800, such as -1, gives the 86400
            // default.
            return int.TryParse(v, out var n) && n >= 0 && n <= 604800 ? n : 86400;   // 0 = no timeout
        }

        public int DefaultRowLimit => 5000;
        public int ExportRowCap => 100000;

        /// <summary>
        /// There is no fallback, so a missing row yields null.
        /// </summary>
        public async Task<string> ViewerUrlAsync() => await GetRawAsync("ViewerUrl");

        /// <summary>Key used to encrypt external BI provider passwords stored in sqlp_bi_Connections.
        /// Read from the AlertCrypto section in appsettings.json.</summary>
        public string ConnectionCryptoKey => _configuration["AlertCrypto:BiConnectionKey"]
            ?? "REPLACE_WITH_BI_CONNECTION_KEY";
    }
}
