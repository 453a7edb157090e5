/*
 * Builds a fresh trial license for the current machine and writes it, encrypted, into the
 * LIC_Config row of ApplicationConfiguration. InitializeTrialLicense assembles a LicenseConfig
 * with a 30-day expiry, four application entries with zero quantities, and the machine name and
 * MAC address from MachineInfoHelper. It then serializes the config to compact JSON, encrypts it
 * with CryptoEngine and hands the result to SaveLicenseConfigEncrypted.
 */
using Newtonsoft.Json;
using SQLTaskRunConsoleApp;
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public class LicenseService
    {
        private readonly string _connectionString;
        private const string CryptoKey = "CRYPTO_KEY_PLACEHOLDER";

        public LicenseService()
        {
            // If the named connection string is absent, the indexer returns null and reading
            // ConnectionString throws, so construction fails.
            _connectionString =
                ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
        }

        /// <summary>
        /// Create initial TRIAL license for current machine and save encrypted JSON.
        /// </summary>
        public void InitializeTrialLicense()
        {
            DateTime installDate = DateTime.Today;
            // One expiry is computed and shared by every entry. Installing on day D gives each
            // entry a ValidUptoDate of D+30, the same span LicenseChecker allows.
            DateTime expiryDate = installDate.AddDays(30);

            LicenseDate installLicenseDate = new LicenseDate
            {
                Day = installDate.Day,
                Month = installDate.Month,
                Year = installDate.Year
            };

            LicenseDate expiryLicenseDate = new LicenseDate
            {
                Day = expiryDate.Day,
                Month = expiryDate.Month,
                Year = expiryDate.Year
            };

            // Build default LicenseConfig for TRIAL
            var config = new LicenseConfig
            {
                LicenseType = "TRIAL",
                InstallDate = installLicenseDate,
                Applications = new System.Collections.Generic.List<ApplicationLicense>
        {
            new ApplicationLicense
            {
                // Each entry sets only the quantity field that suits it: counts for the two
                // monitors, a Y/N flag for SCHEMACOMPARE and a per-user count for DBMANAGER. Unset
                // nullable fields serialize as null. The MachineInfo below holds the real machine
                // name and MAC, which LicenseValidator.IsValidForCurrentMachine compares against.
                AppName = "DBSERVERMONITOR",
                LicensePurchasedQty = 0,
                ValidUptoDate = expiryLicenseDate
            },
            new ApplicationLicense
            {
                AppName = "WINDOWSERVERMONITOR",
                LicensePurchasedQty = 0,
                ValidUptoDate = expiryLicenseDate
            },
            new ApplicationLicense
            {
                AppName = "SCHEMACOMPARE",
                LicensePurchased = "N",
                ValidUptoDate = expiryLicenseDate
            },
            new ApplicationLicense
            {
                AppName = "DBMANAGER",
                LicensePurchasedPerUserQty = 0,
                ValidUptoDate = expiryLicenseDate
            },
        },
                MachineInfo = new MachineInfo
                {
                    MachineName = MachineInfoHelper.GetMachineName(),
                    MacAddress = MachineInfoHelper.GetMacAddress()
                },
                FirstTimeSettingDone = "YES"
            };

            // Serialize to JSON
            string json = JsonConvert.SerializeObject(
                config,
                Formatting.None
            );

            // Encrypt
            string encryptedJson = CryptoEngine.Encrypt(json, CryptoKey);

            // Save encrypted string into ApplicationConfiguration table
            SaveLicenseConfigEncrypted(encryptedJson);
        }


        /// <summary>
        /// Only an existing LIC_Config row is updated. If the row is absent, zero rows are affected
        /// and no error is raised.
        /// </summary>
        private void SaveLicenseConfigEncrypted(string encryptedJson)
        {
            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = @"
UPDATE [dbo].[ApplicationConfiguration]
SET [Val] = @Val
WHERE [Keys] = @Keys";

                cmd.Parameters.AddWithValue("@Val", encryptedJson);
                cmd.Parameters.AddWithValue("@Keys", "LIC_Config");

                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

    }
}
