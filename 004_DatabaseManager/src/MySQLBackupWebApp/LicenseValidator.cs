/*
 * Gives exception-throwing access to the stored license. GetLicenseConfig reads, decrypts and
 * deserializes LIC_Config, and the other two methods call it again each time, so every call
 * queries the database and decrypts anew. Unlike LicenseChecker, failures here surface as
 * exceptions, and the machine check requires both the stored machine name and the MAC address to
 * match the values from MachineInfoHelper.
 */
using Newtonsoft.Json;
using SQLTaskRunConsoleApp;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace MySQLBackupWebApp
{
    public class LicenseValidator
    {
        private readonly string _connectionString
         = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
        private const string CryptoKey = "CRYPTO_KEY_PLACEHOLDER";

        /// <summary>
        /// Reads encrypted license from DB, decrypts, deserializes into LicenseConfig.
        /// </summary>
        public LicenseConfig GetLicenseConfig()
        {
            string encryptedConfig = null;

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
                // Only the first returned row is read. A database NULL in Val becomes null through
                // the as-cast and triggers the not-found exception below.
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    encryptedConfig = reader["Val"] as string;
                }
            }
            

            if (string.IsNullOrEmpty(encryptedConfig))
                throw new InvalidOperationException("License configuration not found.");

            string json = CryptoEngine.Decrypt(encryptedConfig, CryptoKey);

            // JsonConvert is from Newtonsoft.Json
            return JsonConvert.DeserializeObject<LicenseConfig>(json);
        }

        /// <summary>
        /// Checks MachineInfo against current machine (e.g. MachineName and MacAddress).
        /// </summary>
        public bool IsValidForCurrentMachine()
        {
            LicenseConfig config = GetLicenseConfig();

            string currentMachineName = MachineInfoHelper.GetMachineName();
            string currentMac = MachineInfoHelper.GetMacAddress();

            // Throws if MachineInfo is null. Both fields must match case-insensitively, so a
            // different active network adapter alone makes the check fail.
            return
                string.Equals(config.MachineInfo.MachineName, currentMachineName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(config.MachineInfo.MacAddress, currentMac, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns license entry for a specific app, e.g. "DBSERVERMONITOR".
        /// </summary>
        public ApplicationLicense GetAppLicense(string appName)
        {
            LicenseConfig config = GetLicenseConfig();
            // Throws if Applications is null. Otherwise it returns the first entry whose name
            // matches case-insensitively, or null when none does.
            foreach (var app in config.Applications)
            {
                if (string.Equals(app.AppName, appName, StringComparison.OrdinalIgnoreCase))
                    return app;
            }
            return null;
        }


    }
}
