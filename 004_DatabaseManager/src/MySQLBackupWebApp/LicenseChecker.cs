/*
 * Decides whether the license stored in the database fits this machine and whether its trial has
 * run out. ValidateForCurrentMachine loads the encrypted LIC_Config value through
 * GetLicenseConfigEncryptedFromDb, decrypts it with CryptoEngine, deserializes it into a
 * LicenseConfig, and compares the stored IDs with the ones HardwareHelper reads now. Every
 * outcome, including exceptions, is returned as a filled LicenseValidationResult with a Message
 * rather than thrown.
 */
using Newtonsoft.Json;
using SQLTaskRunConsoleApp;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace MySQLBackupWebApp
{
    public class LicenseChecker
    {
        private readonly string _connectionString
            = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        /// <summary>
        /// The writer classes in this document pass the same constant to CryptoEngine.Encrypt.
        /// </summary>
        private const string CryptoKey = "CRYPTO_KEY_PLACEHOLDER";

        public LicenseValidationResult ValidateForCurrentMachine()
        {
            var result = new LicenseValidationResult();

            try
            {
                // 1) Read encrypted license JSON from ApplicationConfiguration
                string encryptedJson = GetLicenseConfigEncryptedFromDb();

                if (string.IsNullOrEmpty(encryptedJson))
                {
                    result.IsValidForThisMachine = false;
                    result.Message = "No license configuration found in database.";
                    return result;
                }

                // 2) Decrypt and deserialize
                string json = CryptoEngine.Decrypt(encryptedJson, CryptoKey);
                LicenseConfig config = JsonConvert.DeserializeObject<LicenseConfig>(json);
                result.Config = config;

                // 3) Current hardware IDs
                string currentCpuId = HardwareHelper.GetCpuId();
                string currentOsId = HardwareHelper.GetOsId();
                result.CurrentCpuId = currentCpuId;
                result.CurrentOsId = currentOsId;

                // 4) Hardware IDs stored in license JSON
                string licenseCpuId = null;
                string licenseOsId = null;

                // When config or its MachineInfo is null, both stored IDs stay null, so neither
                // match below can succeed and the method returns the hardware mismatch message.
                if (config != null && config.MachineInfo != null)
                {
                    // MachineName and MacAddress are read here as the CPU ID and the OS serial;
                    // SetTrialLicenseService writes those hardware IDs into these same two fields.
                    licenseCpuId = config.MachineInfo.MachineName;
                    licenseOsId = config.MachineInfo.MacAddress;
                }

                result.LicenseCpuId = licenseCpuId;
                result.LicenseOsId = licenseOsId;

                // Validate machine:
                bool cpuMatches =
                    !string.IsNullOrEmpty(licenseCpuId) &&
                    !string.IsNullOrEmpty(currentCpuId) &&
                    string.Equals(licenseCpuId, currentCpuId, StringComparison.OrdinalIgnoreCase);

                // An empty ID on either side never counts as a match, so an empty string from a
                // failed WMI read cannot match an empty stored value.
                bool osMatches =
                    !string.IsNullOrEmpty(licenseOsId) &&
                    !string.IsNullOrEmpty(currentOsId) &&
                    string.Equals(licenseOsId, currentOsId, StringComparison.OrdinalIgnoreCase);

                // One matching ID is enough. For example, if the CPU ID differs but the OS serial
                // is unchanged, the license still passes.
                result.IsValidForThisMachine = cpuMatches || osMatches;

                if (!result.IsValidForThisMachine)
                {
                    result.Message = "License hardware IDs do not match this machine.";
                    return result;
                }

                // 5) Trial / expiry logic — from config root
                if (config == null)
                {
                    result.Message = "License configuration is invalid.";
                    result.IsValidForThisMachine = false;
                    return result;
                }

                // Any other LicenseType, including null, takes the non-trial branch and is
                // reported as an enterprise license.
                result.IsTrial = string.Equals(
                    config.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase);

                if (result.IsTrial)
                {
                    if (config.InstallDate != null)
                    {
                        // new DateTime throws for out-of-range parts, such as Month 0 from an
                        // unset LicenseDate. The catch below turns that into an invalid result.
                        DateTime install = new DateTime(
                            config.InstallDate.Year,
                            config.InstallDate.Month,
                            config.InstallDate.Day);

                        // With install day D, expiry is D+30. Because the check below is strictly
                        // greater-than, day D+30 is still active and D+31 is expired.
                        DateTime expiry = install.AddDays(30);
                        result.TrialInstallDate = install;
                        result.TrialExpiryDate = expiry;

                        // An expired trial leaves IsValidForThisMachine true, so callers must
                        // check IsTrialExpired separately.
                        if (DateTime.Today > expiry)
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
                        // A trial with no install date is treated as already expired.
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
                result.IsValidForThisMachine = false;
                result.Message = "Error validating license: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns null when no LIC_Config row exists, or when Val is a database NULL or not a
        /// string, because the as-cast yields null for those values. A new connection is opened and
        /// disposed on each call.
        /// </summary>
        private string GetLicenseConfigEncryptedFromDb()
        {
            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = @"
SELECT [Val]
FROM [dbo].[ApplicationConfiguration]
WHERE [Keys] = @Keys";

                cmd.Parameters.AddWithValue("@Keys", "LIC_Config");

                conn.Open();
                object result = cmd.ExecuteScalar();

                return result as string;
            }
        }


    }



}
