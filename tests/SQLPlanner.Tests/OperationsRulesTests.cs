/*
 * Checks operations rules that need no server, mostly by reflecting into private static helpers.
 * Specs calls one of AlertController's threshold builders and copies each returned item's
 * Category, Param1, Param2, Required and IntervalHours into a local record, so whole rows compare
 * by value. Because the builders, the bracketed list helpers and the duration text are private, a
 * rename or signature change shows up as a null from GetMethod. The formatter, time zone, ticket
 * and ServiceNow types are called directly.
 */
using System.Collections;
using System.Reflection;
using SQLPlanner.Controllers;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>
    /// The operations rules that need no server: which threshold rows a monitoring job writes, the
    /// alert duration text, DelimitedTextFormatter, TzDisplay and the ITSM ticket rules.
    /// </summary>
    public class OperationsRulesTests
    {
        // ── Alert threshold rows (AlertController's private builders) ─────────

        private record Spec(string Category, string Param1, string Param2, bool Required, int IntervalHours);

        /// <summary>
        /// Finds the builder by name, invokes it with args and reads the five properties from each
        /// item by name, whatever the item's type; a missing or null property throws during the
        /// lookup.
        /// </summary>
        private static List<Spec> Specs(string method, params object[] args)
        {
            var m = typeof(AlertController).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
            var list = new List<Spec>();
            foreach (var s in (IEnumerable)m.Invoke(null, args)!)
            {
                var t = s.GetType();
                object P(string n) => t.GetProperty(n)!.GetValue(s)!;
                list.Add(new Spec((string)P("Category"), (string)P("Param1"), (string)P("Param2"), (bool)P("Required"), (int)P("IntervalHours")));
            }
            return list;
        }

        /// <summary>
        /// Assert.Single fails when the category is missing or written twice, so every lookup also
        /// checks that the category appears once.
        /// </summary>
        private static Spec Row(List<Spec> specs, string category) => Assert.Single(specs, s => s.Category == category);

        [Fact]
        public void CreateRows_FollowTheFormChecksAndValues()
        {
            var m = new AlertFormModel
            {
                CpuCheck = true, CpuUsagePercent = 85, CpuUsageMinute = 15,
                DeadlockCheck = false, BlockThresholdSeconds = 45,
                FullBackupCheck = true, FullBackupDatabases = new() { "Sales", "HR" }, FullBackupDays = 3,
                DiffBackupCheck = false, DiffBackupDatabases = new() { "Sales" },
            };

            // The two flags are false for the non-Azure case and true for creation, which the
            // later tests vary.
            var specs = Specs("BuildThresholdSpecs", m, false, true);

            // CPU stores the percent in Param1 and the minutes in Param2 as text, is required, and
            // has interval 0.
            Assert.Equal(new Spec("CPU", "85", "15", true, 0), Row(specs, "CPU"));
            // An unchecked deadlock alert keeps no blocking threshold.
            Assert.Equal(new Spec("DEADLOCK_BLOCKING", "NOT_REQUIRED", "NOT_REQUIRED", false, 20), Row(specs, "DEADLOCK_BLOCKING"));
            // Selected databases are stored bracketed and comma-joined, with the day count in
            // Param2 and a one-hour interval.
            Assert.Equal(new Spec("FULL_BACKUP_MISSING_ALERT_ONLY", "[Sales],[HR]", "3", true, 1), Row(specs, "FULL_BACKUP_MISSING_ALERT_ONLY"));
            // An unchecked backup alert stores the placeholder list, not the selected databases.
            Assert.Equal("DB_NameList", Row(specs, "DIFF_BACKUP_MISSING_ALERT_ONLY").Param1);

            // Checking the deadlock alert moves the 45 seconds into Param2 and makes the row
            // required, while Param1 stays NOT_REQUIRED.
            m.DeadlockCheck = true;
            Assert.Equal(new Spec("DEADLOCK_BLOCKING", "NOT_REQUIRED", "45", true, 20), Row(Specs("BuildThresholdSpecs", m, false, true), "DEADLOCK_BLOCKING"));
        }

        [Fact]
        public void CreateRows_AddThePullCategoriesOnlyAtCreate_AndAzurePullsMdfSizeMoreOften()
        {
            var m = new AlertFormModel { MdfSizeCheck = true, MdfCheckDatabases = new() { "A" }, MdfFreePercent = 20 };

            var created = Specs("BuildThresholdSpecs", m, false, true);
            var notCreate = Specs("BuildThresholdSpecs", m, false, false);

            // SERVER_CONFIGURATION is written with empty parameters on a 24-hour interval, and
            // only when the create flag is set.
            Assert.Equal(new Spec("SERVER_CONFIGURATION", "", "", true, 24), Row(created, "SERVER_CONFIGURATION"));
            Assert.DoesNotContain(notCreate, s => s.Category is "SERVER_CONFIGURATION" or "STORED_PROC" or "HIGH_VLF");
            // No category is written twice.
            Assert.Equal(created.Count, created.Select(s => s.Category).Distinct().Count());

            // MDFSIZE stores the bracketed list and the free percent, with an interval of 12
            // hours, or 2 when the Azure flag is set.
            Assert.Equal(new Spec("MDFSIZE", "[A]", "20", true, 12), Row(created, "MDFSIZE"));
            Assert.Equal(2, Row(Specs("BuildThresholdSpecs", m, true, true), "MDFSIZE").IntervalHours);
        }

        [Fact]
        public void EditRows_KeepTheBlockingSecondsAndExcludedAgentJobs()
        {
            var m = new AlertFormModel
            {
                DeadlockCheck = false, BlockThresholdSeconds = 60,
                ExcludeAgentJobCheck = true, ExcludeAgentJobNames = new() { "Nightly ETL", "Purge" },
            };

            var specs = Specs("BuildEditThresholdSpecs", m);

            // Editing writes the blocking row with an empty Param1 and a 5-hour interval, unlike
            // creation's NOT_REQUIRED and 20, and it keeps the seconds even though the alert is
            // unchecked.
            Assert.Equal(new Spec("DEADLOCK_BLOCKING", "", "60", false, 5), Row(specs, "DEADLOCK_BLOCKING"));
            // Excluded agent job names are comma-joined without brackets, unlike database lists.
            Assert.Equal(new Spec("AGENT_JOB_STATS", "Nightly ETL,Purge", "NOT_REQUIRED", true, 2), Row(specs, "AGENT_JOB_STATS"));
        }

        [Fact]
        public void DatabaseLists_RoundTripThroughTheBracketedForm()
        {
            var bracketed = typeof(AlertController).GetMethod("Bracketed", BindingFlags.NonPublic | BindingFlags.Static)!;
            var parse = typeof(AlertController).GetMethod("ParseDbList", BindingFlags.NonPublic | BindingFlags.Static)!;

            // Bracketed wraps each name and joins them with commas, and ParseDbList strips them
            // back to the same list.
            var text = (string)bracketed.Invoke(null, new object?[] { new List<string> { "Sales", "HR" } })!;
            Assert.Equal("[Sales],[HR]", text);
            Assert.Equal(new List<string> { "Sales", "HR" }, (List<string>)parse.Invoke(null, new object?[] { text })!);
            // An empty list gives an empty string, and the DB_NameList placeholder parses to no
            // databases, matching the unchecked backup row above.
            Assert.Equal("", (string)bracketed.Invoke(null, new object?[] { new List<string>() })!);
            Assert.Empty((List<string>)parse.Invoke(null, new object?[] { "DB_NameList" })!);
        }

        [Theory]
        [InlineData(45, "45 min")]
        [InlineData(60, "01:00 (hh:mm)")]
        [InlineData(135, "02:15 (hh:mm)")]
        [InlineData(1500, "25:00 (hh:mm)")]
        public void AlertDuration_IsMinutesBelowAnHour_ThenHoursAndMinutes(int minutes, string expected)
        {
            // Below 60 minutes the text is plain minutes; from 60 on it is hours and minutes, and
            // hours go past 24 without rolling into days, so 1500 becomes 25:00.
            var m = typeof(WindowsServerHealthService).GetMethod("FormatAlertDuration", BindingFlags.NonPublic | BindingFlags.Static)!;
            Assert.Equal(expected, (string)m.Invoke(null, new object[] { minutes })!);
        }

        // ── DelimitedTextFormatter ────────────────────────────────────────────

        private const string Deadlock =
            "DEADLOCK VICTIM IN STOREDPROCEDURE: *|-|-|* Resource objectname: dbo.Orders *|-|-|* Lock_Mode: X *|-|-|* Owner ID: none *|-|-|* spid: 55";

        [Fact]
        public void IsDelimited_OnlyForTheStarPipeMarkers()
        {
            // The opening star-pipe-dash run alone marks text as delimited; plain pipes and dashes
            // elsewhere do not, and null gives false.
            Assert.True(DelimitedTextFormatter.IsDelimited("a *|-|-|* b"));
            Assert.True(DelimitedTextFormatter.IsDelimited("a *|- b"));
            Assert.False(DelimitedTextFormatter.IsDelimited("a | b - c"));
            Assert.False(DelimitedTextFormatter.IsDelimited(null));
        }

        [Fact]
        public void FormatCompact_ShowsTitleObjectAndLock()
        {
            var nl = Environment.NewLine;
            // The compact form keeps the leading title in brackets, then Object from objectname
            // and Lock from Lock_Mode, joined with Environment.NewLine.
            Assert.Equal("[DEADLOCK VICTIM IN STOREDPROCEDURE]" + nl + "Object: dbo.Orders" + nl + "Lock: X",
                DelimitedTextFormatter.FormatCompact(Deadlock));
        }

        [Fact]
        public void FormatFull_ListsEveryKeyWithNoneValuesDropped()
        {
            var nl = Environment.NewLine;
            // The full form heads with the title and drops the Owner ID entry whose value is none.
            // It turns underscores into spaces and capitalizes each word, and spid is shown as
            // SPID.
            Assert.Equal(
                "=== DEADLOCK VICTIM IN STOREDPROCEDURE ===" + nl + nl +
                "• Resource Objectname: dbo.Orders" + nl +
                "• Lock Mode: X" + nl +
                "• SPID: 55",
                DelimitedTextFormatter.FormatFull(Deadlock));
            // a long run of markers that no closing star ends
            var formatted = Task.Run(() => DelimitedTextFormatter.FormatFull("*" + string.Concat(Enumerable.Repeat("|-", 30)) + " x *|-| y"));
            Assert.True(formatted.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal("x" + nl + "y", formatted.Result);

        }


        [Fact]
        public void FormatCompact_WithoutAnObject_KeepsThreeEntriesCappedAtFiftyChars()
        {
            var longValue = new string('q', 60);
            var raw = $"*|-|-|* wait_time: 10 *|-|-|* login_name: {longValue} *|-|-|* host_name: web1 *|-|-|* status: suspended";
            var nl = Environment.NewLine;

            // With no object entry the compact form shows the first three entries, so status is
            // left out. The 60-character login is cut to 47 characters plus three dots, 50 in all.
            Assert.Equal("Wait Time: 10" + nl + "Login Name: " + new string('q', 47) + "..." + nl + "Host Name: web1",
                DelimitedTextFormatter.FormatCompact(raw));
            // Whitespace-only input formats to an empty string.
            Assert.Equal("", DelimitedTextFormatter.FormatCompact("   "));
        }

        // ── TzDisplay ─────────────────────────────────────────────────────────

        [Fact]
        public void ZoneForServer_FallsBackToLocal_WithoutAUsableConnection()
        {
            // A null, blank or unparsable connection string makes ZoneForServer return the
            // machine's local zone, and ViewerZone gives the local zone here as well.
            Assert.Equal(TimeZoneInfo.Local, TzDisplay.ZoneForServer(1, null));
            Assert.Equal(TimeZoneInfo.Local, TzDisplay.ZoneForServer(1, "  "));
            Assert.Equal(TimeZoneInfo.Local, TzDisplay.ZoneForServer(1, "this is not a connection string"));
            Assert.Equal(TimeZoneInfo.Local, TzDisplay.ViewerZone());
        }

        [Fact]
        public void ToZone_TreatsUnspecifiedTimesAsUtc()
        {
            // A fixed +05:30 zone with no daylight rules, so 10:00 UTC converts to 15:30 on any
            // date.
            var plus530 = TimeZoneInfo.CreateCustomTimeZone("Test+05:30", TimeSpan.FromMinutes(330), "Test+05:30", "Test+05:30");
            var expected = new DateTime(2024, 3, 1, 15, 30, 0);

            // An Unspecified time is treated as UTC, giving the same 15:30 as the UTC-kind input.
            Assert.Equal(expected, TzDisplay.ToZone(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Unspecified), plus530));
            Assert.Equal(expected, TzDisplay.ToZone(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc), plus530));
        }

        // ── ITSM ──────────────────────────────────────────────────────────────

        [Theory]
        [InlineData("", true)]
        [InlineData("   ", true)]
        [InlineData("9d385017c611228701d22104cc95c371", false)]
        public void TicketRow_OpensAnIncidentOnlyWhileItHasNoSysId(string sysId, bool canCreate)
        {
            // CanCreateTicket is true only while the sys ID is empty or whitespace.
            Assert.Equal(canCreate, new ItsmTicketRow { TicketItsmSysId = sysId }.CanCreateTicket);
        }

        [Fact]
        public void ServiceNow_NeedsUrlUserAndPassword_BeforeAClientIsBuilt()
        {
            // With the URL, user and password all set, IsConfigured is true, and a client can then
            // be constructed and disposed.
            var full = new ServiceNowConfig { InstanceUrl = "http://127.0.0.1:9/", Username = "u", Password = "p" };
            Assert.True(full.IsConfigured);
            using (new ServiceNowClient(full)) { }

            // Each config lacks one part: the URL, the username, or a usable password, since
            // whitespace counts as missing. Each is reported as not configured, and the
            // constructor throws InvalidOperationException.
            foreach (var partial in new[]
            {
                new ServiceNowConfig { Username = "u", Password = "p" },
                new ServiceNowConfig { InstanceUrl = "http://127.0.0.1:9/", Password = "p" },
                new ServiceNowConfig { InstanceUrl = "http://127.0.0.1:9/", Username = "u", Password = " " },
            })
            {
                Assert.False(partial.IsConfigured);
                Assert.Throws<InvalidOperationException>(() => new ServiceNowClient(partial));
            }
        }
    }
}
