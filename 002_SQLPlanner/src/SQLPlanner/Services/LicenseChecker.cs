/*
 * Decides whether the license stored in the database belongs to this machine and, if so, whether
 * it is a trial that has run out. ValidateForCurrentMachineAsync reads the LIC_Config value,
 * decrypts it with CryptoEngine, deserializes it into LicenseConfig and compares its identifiers
 * with those HardwareHelper reports before checking the trial period. Every outcome, including
 * exceptions, is reported through a LicenseValidationResult rather than thrown. FindApp looks up
 * one application's entry in a config that has already been loaded.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SQLPlanner.Helpers;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>Validates that the license in the database matches this machine's hardware.</summary>
    public class LicenseChecker : ILicenseChecker
    {
        /// <summary>
        /// The key handed to CryptoEngine.Decrypt for the stored license text.
        /// </summary>
        private const string CryptoKey = "<license-crypto-key>";
        private readonly string _connectionString;

        public LicenseChecker(IConfiguration configuration)
        {
            // Same construction-time failure as the other services when the connection string is
            // missing.
            _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        }

        public async Task<LicenseValidationResult> ValidateForCurrentMachineAsync()
        {
            var result = new LicenseValidationResult();

            try
            {
                var encrypted = await GetLicenseConfigEncryptedFromDbAsync();
                // A missing row or a NULL or empty value marks the license invalid without
                // attempting decryption.
                if (string.IsNullOrEmpty(encrypted))
                {
                    result.IsValidForThisMachine = false;
                    result.Message = "No license configuration found in database.";
                    return result;
                }

                string json = CryptoEngine.Decrypt(encrypted, CryptoKey);
                // Deserialize returns null for JSON "null", so config may be null from here on.
                var config = JsonSerializer.Deserialize<LicenseConfig>(json);
                result.Config = config;

                var cpuId = HardwareHelper.GetCpuId();
                var osId = HardwareHelper.GetOsId();
                result.CurrentCpuId = cpuId;
                result.CurrentOsId = osId;

                // The config's MachineInfo.MachineName is compared with GetCpuId and its
                // MacAddress with GetOsId; both pairs are recorded on the result whatever the
                // outcome.
                var licenseCpuId = config?.MachineInfo?.MachineName;
                var licenseOsId = config?.MachineInfo?.MacAddress;
                result.LicenseCpuId = licenseCpuId;
                result.LicenseOsId = licenseOsId;

                // A pair matches only when both sides are non-empty and equal ignoring case, and
                // one matching pair is enough. For example, equal CPU ids with different OS ids
                // still count as valid.
                bool cpuMatches = !string.IsNullOrEmpty(licenseCpuId) && !string.IsNullOrEmpty(cpuId) &&
                    string.Equals(licenseCpuId, cpuId, StringComparison.OrdinalIgnoreCase);
                bool osMatches = !string.IsNullOrEmpty(licenseOsId) && !string.IsNullOrEmpty(osId) &&
                    string.Equals(licenseOsId, osId, StringComparison.OrdinalIgnoreCase);
                result.IsValidForThisMachine = cpuMatches || osMatches;

                if (!result.IsValidForThisMachine)
                {
                    result.Message = "License hardware IDs do not match this machine.";
                    return result;
                }

                if (config == null)
                {
                    result.Message = "License configuration is invalid.";
                    result.IsValidForThisMachine = false;
                    return result;
                }

                // LicenseType "TRIAL" in any letter case means a trial; any other value, including
                // null, takes the enterprise branch.
                result.IsTrial = string.Equals(config.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase);
                if (result.IsTrial)
                {
                    if (config.InstallDate != null)
                    {
                        // Only the date part is kept. The trial runs 30 days: install day D gives
                        // expiry D+30, and because the check below is strictly greater-than, D+30
                        // is still active and D+31 is expired.
                        var installDate = new DateTime(config.InstallDate.Year, config.InstallDate.Month, config.InstallDate.Day);
                        var expiryDate = installDate.AddDays(30);
                        result.TrialInstallDate = installDate;
                        result.TrialExpiryDate = expiryDate;

                        if (DateTime.Today > expiryDate)
                        {
                            result.IsTrialExpired = true;
                            result.Message = "Trial period has expired. Please purchase a license.";
                        }
                        else
                        {
                            result.IsTrialExpired = false;
                            result.Message = "Trial license is active.";
                        }
                    }
                    else
                    {
                        // A trial without an install date is treated as expired, while
                        // IsValidForThisMachine stays true.
                        result.IsTrialExpired = true;
                        result.Message = "Trial license has no valid install date.";
                    }
                }
                else
                {
                    result.IsTrialExpired = false;
                    result.Message = "Enterprise license is active.";
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, such as the query, decryption, malformed JSON or a hardware lookup,
                // is returned as invalid with the exception's message.
                result.IsValidForThisMachine = false;
                result.Message = "Error validating license: " + ex.Message;
                return result;
            }
        }

        public static ApplicationLicense? FindApp(LicenseConfig config, string appName)
        {
            // A null config or null Applications list yields null; otherwise the first
            // case-insensitive name match wins and later duplicates are ignored.
            if (config?.Applications == null) return null;
            foreach (var a in config.Applications)
                if (string.Equals(a.AppName, appName, StringComparison.OrdinalIgnoreCase))
                    return a;
            return null;
        }

        private async Task<string?> GetLicenseConfigEncryptedFromDbAsync()
        {
            await using var con = new SqlConnection(_connectionString);
            const string sql = "SELECT [Val] FROM [dbo].[ApplicationConfiguration] WHERE [Keys] = @Keys";
            await using var cmd = new SqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@Keys", "LIC_Config");
            await con.OpenAsync();
            var val = await cmd.ExecuteScalarAsync();
            // The 'as string' cast yields null both when no row exists and when Val is NULL.
            return val as string;
        }
    }
}
