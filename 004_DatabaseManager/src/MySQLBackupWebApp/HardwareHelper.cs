/*
 * Reads two hardware identifiers through WMI: the first processor's ProcessorId and the operating
 * system's SerialNumber, each returned as a string. Both methods catch every exception and return
 * an empty string, so callers must treat empty as "unknown" rather than as a real ID.
 */
using Npgsql;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public static class HardwareHelper
    {
        #region GetCpuIDDetail
        public static string GetCpuId()
        {
            try
            {
                string cpuId = "";
                using (var mc = new System.Management.ManagementClass("Win32_Processor"))
                {
                    // Only the first instance is used because the loop breaks after reading it, so
                    // on a machine with several processors the first one enumerated supplies the
                    // ID.
                    foreach (var mo in mc.GetInstances())
                    {
                        cpuId = mo.Properties["ProcessorId"].Value.ToString();
                        break;
                    }
                }
                return cpuId;
            }
            catch { return ""; }
        }
        #endregion


        #region GetOSIDDetail
        public static string GetOsId()
        {
            try
            {
                string osId = "";
                using (var mc = new System.Management.ManagementClass("Win32_OperatingSystem"))
                {
                    foreach (var mo in mc.GetInstances())
                    {
                        osId = mo.Properties["SerialNumber"].Value.ToString();
                        break;
                    }
                }
                return osId;
            }
            catch { return ""; }
        }
        #endregion

    }
}
