/*
 * Seeds and reads license data kept in the ApplicationConfiguration table of the repository
 * database. EnsureLicenseExistsAsync reads the ParameterDetails of the LIC_Config row. Only when
 * that value is "NA" does it build a 30-day trial LicenseConfig, serialize it to JSON, encrypt it
 * and write it back. UpdateInstallDateAsync rewrites a separate row, found by a fixed marker
 * value, with an encrypted license kind and date. GetLicenseInfoMessageAsync joins two user-facing
 * text rows into one message. The class keeps no state beyond the connection string and logger,
 * and each method opens and disposes its own connection.
 */
using Microsoft.Data.SqlClient;
using SQLPlanner.Config;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using System.Text.Json;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Runs once on startup: if the LIC_Config row is marked "NA", a 30-day
    /// TRIAL license with every application enabled is written.
    ///
    /// The license JSON is stored encrypted with the license configuration key,
    /// not as plain JSON.
    /// </summary>
    public class TrialLicenseService : ITrialLicenseService
    {
        /// <summary>Key used to encrypt the stored license configuration.</summary>
        private const string LicenseConfigCryptoKey = "LICENSE_CONFIG_KEY_PLACEHOLDER";

        /// <summary>
        /// Read once in the constructor; every method opens a fresh SqlConnection with it, so
        /// nothing is held open between calls.
        /// </summary>
        private readonly string _repositoryCs;
        private readonly ILogger<TrialLicenseService> _logger;

        public TrialLicenseService(IConfiguration configuration, ILogger<TrialLicenseService> logger)
        {
            // Throws at construction rather than on first use when the connection string is
            // missing, so the service cannot be created without it.
            _repositoryCs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException(
                    "Connection string 'SQLPlanner_Compact_DB' is not configured. Please set it in appsettings.json.");
            _logger = logger;
        }

        public async Task EnsureLicenseExistsAsync()
        {
            // Null when there is no LIC_Config row or its ParameterDetails is NULL; null never
            // equals "NA", so no trial is created in those cases.
            var details = await GetLicConfigParameterDetailsAsync();

            // Only the explicitly-marked "NA" placeholder gets a new trial;
            // expired or existing licenses are left as they are.
            if (string.Equals(details, "NA", StringComparison.OrdinalIgnoreCase))
            {
                await CreateAndSaveTrialLicenseAsync();
            }
        }

        private async Task<string?> GetLicConfigParameterDetailsAsync()
        {
            await using var cn = new SqlConnection(_repositoryCs);
            await using var cmd = new SqlCommand(
                "SELECT [ParameterDetails] FROM [dbo].[ApplicationConfiguration] WHERE [Keys] = @Keys;", cn);
            cmd.Parameters.AddWithValue("@Keys", "LIC_Config");
            await cn.OpenAsync();
            var result = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync returns the first column of the first row; a missing row (null)
            // and a NULL column (DBNull) are both folded into null for the caller.
            return result == null || result == DBNull.Value ? null : result.ToString();
        }

        private async Task CreateAndSaveTrialLicenseAsync()
        {
            var install = DateTime.Today;
            // AddDays rolls over month and year ends, e.g. an install on day 20 of a 31-day month
            // expires on day 19 of the next month; the resulting expiryDate object is shared by
            // all four application entries.
            var expiry = install.AddDays(30);

            var expiryDate = new LicenseDate
            {
                Day = expiry.Day,
                Month = expiry.Month,
                Year = expiry.Year
            };

            var config = new LicenseConfig
            {
                LicenseType = "TRIAL",
                InstallDate = new LicenseDate
                {
                    Day = install.Day,
                    Month = install.Month,
                    Year = install.Year
                },
                FirstTimeSettingDone = "YES",
                MachineInfo = new MachineInfo
                {
                    MachineName = HardwareHelper.GetCpuId(),
                    MacAddress = HardwareHelper.GetOsId()
                },
                Applications = new List<ApplicationLicense>
                {
                    new ApplicationLicense { AppName = "DBSERVERMONITOR",      LicensePurchasedQty = 10, LicensePurchased = "Y", ValidUptoDate = expiryDate },
                    new ApplicationLicense { AppName = "WINDOWSERVERMONITOR",  LicensePurchasedQty = 50, LicensePurchased = "Y", ValidUptoDate = expiryDate },
                    new ApplicationLicense { AppName = "SCHEMACOMPARE",        LicensePurchased = "Y", ValidUptoDate = expiryDate },
                    new ApplicationLicense { AppName = "DBMANAGER",            LicensePurchasedPerUserQty = 5, LicensePurchased = "Y", ValidUptoDate = expiryDate },
                }
            };

            // Uses default JsonSerializer options, so property names are written exactly as
            // declared on the models.
            var json = JsonSerializer.Serialize(config);

            // Stored encrypted, not plain JSON.
            var encrypted = CryptoEngine.Encrypt(json, LicenseConfigCryptoKey);

            await using var cn = new SqlConnection(_repositoryCs);
            // Setting ParameterDetails to 'TR' in the same statement replaces the "NA" marker,
            // which stops EnsureLicenseExistsAsync from issuing another trial on the next startup;
            // if no LIC_Config row exists the update touches zero rows and nothing reports it.
            await using var cmd = new SqlCommand(
                "UPDATE [dbo].[ApplicationConfiguration] SET [Val] = @Val, ParameterDetails = 'TR' WHERE [Keys] = @Keys;", cn);
            cmd.Parameters.AddWithValue("@Val", encrypted);
            cmd.Parameters.AddWithValue("@Keys", "LIC_Config");
            await cn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();

            // The format specifier in the template logs the expiry as a date without a time.
            _logger.LogInformation("Trial license created (30-day, expires {Expiry:yyyy-MM-dd}).", expiry);
        }


        // Keys for the encrypted install-date marker.
        private const string InstallDateMarkerKey = "OvTDuPMUsUGwfxBadPVZXjndTi1aDNYe";
        private const string InstallDateCryptoKey = "INSTALL_DATE_KEY_PLACEHOLDER";

        /// <summary>
        /// Both the license kind and today's date are encrypted with the same install-date key. The
        /// switch matches exactly and case-sensitively, so inputs such as "trial" or "PROFESSIONAL"
        /// fall to the default arm and store the encrypted text "UNKNOWN".
        /// </summary>
        public async Task UpdateInstallDateAsync(string trialOrProfessional)
        {
            // The encrypted license kind goes into [Keys], the encrypted
            // install date into [val].
            string encryptedVal = trialOrProfessional switch
            {
                "TRIAL"      => CryptoEngine.Encrypt("TRIAL",      InstallDateCryptoKey),
                "ENTERPRISE" => CryptoEngine.Encrypt("ENTERPRISE", InstallDateCryptoKey),
                _            => CryptoEngine.Encrypt("UNKNOWN",    InstallDateCryptoKey)
            };

            // The date becomes eight digits in year, month, day order, e.g. day 8 of month 3 ends
            // in 0308, before encryption.
            string encryptedKey = CryptoEngine.Encrypt(DateTime.Today.ToString("yyyyMMdd"), InstallDateCryptoKey);

            // Failures are logged, never thrown.
            try
            {
                // Only the database work sits inside the try; exceptions from the CryptoEngine
                // calls above still reach the caller.
                await using var cn = new SqlConnection(_repositoryCs);
                // The row is located by ParameterDetails equal to the marker constant, and the
                // update also rewrites its [Keys] column; when no row carries the marker, IF
                // EXISTS skips the update and nothing is written or logged.
                await using var cmd = new SqlCommand(
                    "IF EXISTS (SELECT 1 FROM [ApplicationConfiguration] WITH (NOLOCK) WHERE ParameterDetails = @Marker) " +
                    "UPDATE [ApplicationConfiguration] SET [val] = @Val, [Keys] = @Keys WHERE ParameterDetails = @Marker;", cn);
                cmd.Parameters.AddWithValue("@Marker", InstallDateMarkerKey);
                cmd.Parameters.AddWithValue("@Val", encryptedKey);
                cmd.Parameters.AddWithValue("@Keys", encryptedVal);
                await cn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not update install date license marker.");
            }
        }

        public async Task<string?> GetLicenseInfoMessageAsync()
        {
            try
            {
                await using var cn = new SqlConnection(_repositoryCs);
                // The subquery appends the LICENCE_EXCEEDED_INFO text, or '' when that row is
                // absent, to the LICENCE_INFO_TO_USER text; a missing main row or a NULL val gives
                // null. A subquery that returns more than one row raises an error, which the catch
                // turns into a warning and null.
                await using var cmd = new SqlCommand(
                    "SELECT [val] + ISNULL((SELECT [val] FROM [ApplicationConfiguration] WITH (NOLOCK) WHERE ParameterDetails = 'LICENCE_EXCEEDED_INFO'), '') " +
                    "FROM [ApplicationConfiguration] WITH (NOLOCK) WHERE ParameterDetails = 'LICENCE_INFO_TO_USER';", cn);
                await cn.OpenAsync();
                var result = await cmd.ExecuteScalarAsync();
                return result == null || result == DBNull.Value ? null : result.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load license info message.");
                // Callers get null both when nothing is configured and when the query fails, so
                // those two cases cannot be told apart.
                return null;
            }
        }
    }
}
