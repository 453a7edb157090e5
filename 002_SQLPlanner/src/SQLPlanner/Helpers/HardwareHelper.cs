/*
 * Reads two machine identifiers through WMI, which is Windows-only as the platform attribute
 * states: the ProcessorId of the first Win32_Processor instance and the SerialNumber of the first
 * Win32_OperatingSystem instance. Each method returns an empty string when no instance exists,
 * when the property is null, or when anything in the query throws, so callers cannot tell these
 * cases apart.
 */
using System.Management;
using System.Runtime.Versioning;

namespace SQLPlanner.Helpers;

[SupportedOSPlatform("windows")]
public static class HardwareHelper
{
    // Retrieves CPU ID
    public static string GetCpuId()
    {
        try
        {
            string cpuInfo = "";
            using (var mc = new ManagementClass("Win32_Processor"))
            {
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    cpuInfo = mo.Properties["ProcessorId"].Value?.ToString() ?? "";
                    // Stops after the first instance enumerated, so on a machine with several
                    // processors only one ProcessorId is read.
                    break;
                }
                return cpuInfo;
            }
        }
        catch
        {
            return "";
        }
    }

    // Retrieves OS Serial Number
    public static string GetOsId()
    {
        try
        {
            string osInfo = "";
            using (var mc = new ManagementClass("Win32_OperatingSystem"))
            {
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    osInfo = mo.Properties["SerialNumber"].Value?.ToString() ?? "";
                    break;
                }
                return osInfo;
            }
        }
        catch
        {
            return "";
        }
    }
}
