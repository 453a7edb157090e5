/*
 * Tests LicenseChecker's FindApp lookup on an in-memory licence. It also checks that validation
 * against an unreachable repository returns an invalid, non-trial result carrying the error
 * message instead of throwing.
 */
using Microsoft.Extensions.Configuration;
using MySQLBackupWebApp;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    // ValidateForCurrentMachineAsync reads the licence from the repository database and the machine
    // ids from WMI, so without a database only its error rule and FindApp can be tested.
    public class LicenseCheckerTests
    {
        /// <summary>
        /// Two applications with different quantities, so a match can be recognised by its count.
        /// </summary>
        private static LicenseConfig Licence() => new LicenseConfig
        {
            LicenseType = "TRIAL",
            Applications = new List<ApplicationLicense>
            {
                new ApplicationLicense { AppName = "DBSERVERMONITOR", LicensePurchasedQty = 10 },
                new ApplicationLicense { AppName = "WINDOWSERVERMONITOR", LicensePurchasedQty = 50 }
            }
        };

        [Fact]
        public void FindApp_MatchesNameIgnoringCase()
        {
            // "windowServerMonitor" must still find WINDOWSERVERMONITOR and yield its 50 licences.
            var app = LicenseChecker.FindApp(Licence(), "windowServerMonitor");

            Assert.NotNull(app);
            Assert.Equal(50, app.LicensePurchasedQty);
        }

        [Fact]
        public void FindApp_UnlicensedAppOrNoApplications_IsNull()
        {
            Assert.Null(LicenseChecker.FindApp(Licence(), "SCHEMACOMPARE"));
            // A licence whose Applications was never set, and a null licence, must both give null
            // rather than throw.
            Assert.Null(LicenseChecker.FindApp(new LicenseConfig(), "DBSERVERMONITOR"));
            Assert.Null(LicenseChecker.FindApp(null, "DBSERVERMONITOR"));
        }

        [Fact]
        public async Task Validate_WhenLicenceCannotBeRead_IsInvalidAndDoesNotThrow()
        {
            // Points at port 1 of the loopback address with a two-second timeout, so reading the
            // licence fails quickly and the checker's error path runs.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:SQLPlanner_Compact_DB"] = "Data Source=127.0.0.1,1;Connect Timeout=2;Encrypt=False"
            }).Build();

            var result = await new LicenseChecker(config).ValidateForCurrentMachineAsync();

            Assert.False(result.IsValidForThisMachine);
            // No licence was read, so it is not reported as a trial either.
            Assert.False(result.IsTrial);
            Assert.StartsWith("Error validating license:", result.Message);
        }
    }
}
