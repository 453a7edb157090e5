/*
 * Carries the outcome of LicenseChecker.ValidateForCurrentMachine: the pass/fail flags, the trial
 * dates, the stored and current hardware IDs for diagnosis, the decrypted config, and a display
 * message.
 */
using System;

namespace MySQLBackupWebApp
{
    public class LicenseValidationResult
    {
        public bool IsValidForThisMachine { get; set; }
        public bool IsTrial { get; set; }
        public bool IsTrialExpired { get; set; }

        public DateTime? TrialInstallDate { get; set; }
        public DateTime? TrialExpiryDate { get; set; }

        public string LicenseCpuId { get; set; }
        public string LicenseOsId { get; set; }
        public string CurrentCpuId { get; set; }
        public string CurrentOsId { get; set; }

        public LicenseConfig Config { get; set; }

        public string Message { get; set; }
    }

}
