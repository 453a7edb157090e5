/*
 * Supplies the machine name and a MAC address for the license code in LicenseService and
 * LicenseValidator.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace MySQLBackupWebApp
{
    public static class MachineInfoHelper
    {

        public static string GetMachineName()
        {
            return System.Environment.MachineName;
        }

        public static string GetMacAddress()
        {
            // Takes the first interface that is up and not loopback, in the order the system lists
            // them. The result can therefore change as adapters go up or down, and it is empty
            // when none qualifies.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();

            return mac ?? string.Empty;
        }

    }
}
