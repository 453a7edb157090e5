/*
 * Plain data classes that mirror the license JSON. The LicenseConfig root holds the license type,
 * the trial install date, one entry per application and two machine identity fields. Dates are
 * stored as separate day, month and year integers.
 */
using System.Collections.Generic;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The parts are not validated. A default instance holds zeros, and LicenseChecker's DateTime
    /// construction throws on those.
    /// </summary>
    public class LicenseDate
    {
        public int Day { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
    }

    public class ApplicationLicense
    {
        public string AppName { get; set; }          // DBSERVERMONITOR, WINDOWSERVERMONITOR, etc.
        public int? LicensePurchasedQty { get; set; } // may be null for SCHEMACOMPARE
        public int? LicensePurchasedPerUserQty { get; set; } // for DBMANAGER
        public string LicensePurchased { get; set; } // "Y"/"N" for SCHEMACOMPARE
        public LicenseDate ValidUptoDate { get; set; }
    }

    public class MachineInfo
    {
        public string MachineName { get; set; }
        public string MacAddress { get; set; }
    }

    public class LicenseConfig
    {
        public string LicenseType { get; set; }      // "TRIAL"
        public LicenseDate InstallDate { get; set; } // TRIAL install
        public List<ApplicationLicense> Applications { get; set; }
        public MachineInfo MachineInfo { get; set; }
        public string FirstTimeSettingDone { get; set; }
    }

}
