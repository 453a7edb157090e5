/*
 * Writes a trial license into the LIC_Config row and binds it to this machine through the CPU ID
 * and OS serial from HardwareHelper. CreateAndSaveTrialLicense builds a LicenseConfig dated today
 * whose four application entries are marked purchased, with fixed quantities and a shared 30-day
 * ValidUptoDate. SaveLicenseConfig then serializes the config, encrypts it with the shared key and
 * updates the row.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using Newtonsoft.Json;
using SQLTaskRunConsoleApp;


namespace MySQLBackupWebApp
{
    public class SetTrialLicenseService
    {
        // Use the same DB connection name as in your license code
        private readonly string _connectionString
            = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        private const string CryptoKey = "CRYPTO_KEY_PLACEHOLDER";


        public void CreateAndSaveTrialLicense()
        {
            // Set install date to today and compute expiry (+30 days)
            DateTime installDate = DateTime.Today.Date;
            // Installing on day D gives ValidUptoDate D+30, the same span LicenseChecker uses for
            // trial expiry.
            DateTime expiryDate = installDate.AddDays(30);

            // Build LicenseConfig object
            LicenseConfig config = new LicenseConfig();
            config.LicenseType = "TRIAL";

            // ----- Root peramitors -------
            config.InstallDate = new LicenseDate
            {
                Day = installDate.Day,
                Month = installDate.Month,
                Year = installDate.Year
            };

            config.FirstTimeSettingDone = "YES";

            // The hardware IDs are stored in MachineName and MacAddress because LicenseChecker
            // reads those two fields as the CPU and OS IDs. If both WMI reads fail, both values
            // are empty and LicenseChecker can never match this license.
            config.MachineInfo = new MachineInfo
            {
                MachineName = HardwareHelper.GetCpuId(), //store CPu iD here
                MacAddress = HardwareHelper.GetOsId() //Store Os Id Here
            };

            // Common valid-upto date
            LicenseDate license30days = new LicenseDate
            {
                Day = expiryDate.Day,
                Month = expiryDate.Month,
                Year = expiryDate.Year
            };

            // All four entries reference the same LicenseDate instance; serialization writes a
            // separate copy of it into each entry.
            config.Applications = new List<ApplicationLicense>();


            config.Applications.Add(new ApplicationLicense
            {
                AppName = "DBSERVERMONITOR",
                LicensePurchasedQty = 10,
                LicensePurchased = "Y",
                ValidUptoDate = license30days
            });

            config.Applications.Add(new ApplicationLicense
            {
                AppName = "WINDOWSERVERMONITOR",
                LicensePurchasedQty = 50,
                LicensePurchased = "Y",
                ValidUptoDate = license30days
            });

            config.Applications.Add(new ApplicationLicense
            {
                AppName = "SCHEMACOMPARE",
                LicensePurchased = "Y",
                ValidUptoDate = license30days
            });

            config.Applications.Add(new ApplicationLicense
            {
                AppName = "DBMANAGER",
                LicensePurchasedPerUserQty = 5,
                LicensePurchased = "Y",
                ValidUptoDate = license30days
            });

            // Serialize, encrypt, and save
            SaveLicenseConfig(config);
        }

        private void SaveLicenseConfig(LicenseConfig config)
        {
            // Rejects null before any serialization or database work.
            if (config == null) throw new ArgumentNullException("config");

            // JSON + encryption
            string json = JsonConvert.SerializeObject(config); //Convert to Json
            string encryptedJson = CryptoEngine.Encrypt(json, CryptoKey);

            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                // Besides the value, ParameterDetails is set to TR. As with LicenseService, if no
                // LIC_Config row exists nothing is written and no error is raised.
                cmd.CommandText = @"
                    UPDATE [dbo].[ApplicationConfiguration]
                    SET [Val] = @Val , ParameterDetails = 'TR'
                    WHERE [Keys] = @Keys";

                cmd.Parameters.AddWithValue("@Val", encryptedJson);
                cmd.Parameters.AddWithValue("@Keys", "LIC_Config");

                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

    }
}
