/*
 * Unit tests that pin the pure rules behind the job runner helpers, covering alert log matching,
 * backup age, database list parsing, postpone windows, licence counting, the DBCC verdict, restore
 * script text, log cleanup selection, mail throttle keys, job log text and the CSV and XLSX
 * exports. Each test calls a static helper with fixed inputs and compares the returned value. None
 * of them reaches a server, mailbox or disk; the workbook test only reads its own output back from
 * memory. The tests share no state, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DatabaseManager.Bi;
using Xunit;

namespace SQLTaskRunConsoleApp.Tests
{
    /// <summary>The rules of the classes written for the job runner: alert checks, DBCC verdict, restore, mail throttle, exports.</summary>
    public class JobRunnerRuleTests
    {
        /// <summary>
        /// Each alert kind gets at least one line it must match, and the same severity line is
        /// tried under two kinds, so a line counted as FATAL_ERROR must not also count as
        /// SEVERE_ERROR.
        /// </summary>
        [Theory]
        [InlineData("INVALID_LOGIN", "Login failed for user 'sa'. Reason: Password did not match.", true)]
        [InlineData("IO_TAKING_LONGER_THAN_15_SECONDS", "SQL Server has encountered 3 occurrence(s) of I/O requests taking longer than 15 seconds to complete", true)]
        [InlineData("FATAL_ERROR", "Error: 9001, Severity: 21, State: 1.", true)]
        [InlineData("FATAL_ERROR", "Error: 18456, Severity: 14, State: 8.", false)]
        [InlineData("SEVERE_ERROR", "Error: 1105, Severity: 17, State: 2.", true)]
        [InlineData("SEVERE_ERROR", "Error: 9001, Severity: 21, State: 1.", false)]
        [InlineData("CORRUPTION_ERROR", "Error: 824, Severity: 24, State: 2.", true)]
        [InlineData("MEMORY_PRESSURE", "A significant part of sql server process memory has been paged out.", true)]
        [InlineData("SQL_SERVER_FAILOVER", "The availability group database \"Sales\" is changing roles from \"PRIMARY\" to \"SECONDARY\"", true)]
        [InlineData("UNKNOWN", "Login failed", false)]
        public void ErrorLogLinesMatchTheirKind(string kind, string line, bool match)
        {
            Assert.Equal(match, AlertMethods.ErrorLogMatches(kind, line));
        }

        [Fact]
        public void BackupIsOverdueWhenMissingOrOlderThanAllowed()
        {
            // A fixed clock makes the age boundaries exact rather than dependent on when the test
            // runs.
            DateTime now = new DateTime(2026, 12, 13, 12, 0, 0);
            Assert.True(AlertMethods.IsBackupOverdue(null, now, 7, "DAY"));
            // A backup exactly seven days old is still on time, and one minute older is overdue,
            // so the limit itself is allowed. A null backup time is always overdue.
            Assert.False(AlertMethods.IsBackupOverdue(now.AddDays(-7), now, 7, "DAY"));
            Assert.True(AlertMethods.IsBackupOverdue(now.AddDays(-7).AddMinutes(-1), now, 7, "DAY"));
            Assert.True(AlertMethods.IsBackupOverdue(now.AddMinutes(-61), now, 60, "MINUTE"));
            Assert.False(AlertMethods.IsBackupOverdue(now.AddHours(-23), now, 24, "HOUR"));
        }

        [Fact]
        public void DatabaseListsAndSkippedDays()
        {
            // A doubled closing bracket inside a bracketed name is unescaped to a single bracket.
            Assert.Equal(new[] { "Sales", "HR]x" }, AlertMethods.ParseDbList("[Sales],[HR]]x]").ToArray());
            Assert.Equal(new[] { "Sales", "HR" }, AlertMethods.ParseDbList("Sales; HR").ToArray());
            // The bare placeholder text yields no databases at all rather than one database with
            // that name.
            Assert.Empty(AlertMethods.ParseDbList("DB_NameList"));
            // An abbreviated day name such as Sun is expected to match the full weekday.
            Assert.True(AlertMethods.IsExcludedDay("Saturday,Sun", DayOfWeek.Sunday));
            Assert.False(AlertMethods.IsExcludedDay("Saturday", DayOfWeek.Monday));
        }

        /// <summary>
        /// Two fields read as hours and minutes (2 × 60 + 30 = 150). With three fields the last one
        /// counts days (2 × 1440 = 2880). A bare number means minutes, and text that does not
        /// parse, or null, falls back to 60.
        /// </summary>
        [Theory]
        [InlineData("02:30", 150)]
        [InlineData("00:00:2", 2880)]
        [InlineData("45", 45)]
        [InlineData("Saturday,Sunday", 60)]
        [InlineData(null, 60)]
        public void OpenAlertsAreNotMailedAgainWithinThePostponeWindow(string value, int minutes)
        {
            Assert.Equal(minutes, (int)AlertMethods.PostponeWindow(value).TotalMinutes);
        }

        [Fact]
        public void LicensedServersCountHostsOrInstances()
        {
            // Host names compare case-insensitively, and a port or instance suffix is ignored.
            // Counting hosts gives SQL1 and SQL2, which is 2. Counting instances gives SQL1\A,
            // sql1\B and SQL2, which is 3, because SQL2 with and without a port is one instance.
            // The blank entry is never counted.
            var servers = new[] { "SQL1\\A", "sql1\\B", "SQL2,1433", "sql2", " " };
            Assert.Equal(2, AlertMethods.CountMonitored(servers, "PERPETUAL"));
            Assert.Equal(3, AlertMethods.CountMonitored(servers, "SUBSCRIPTION"));
        }

        [Fact]
        public void DbccVerdictCountsReportedErrorsAndSkipsInformationalLines()
        {
            int corrupt;
            var clean = new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(2593, "There are 12 rows in 1 pages for object \"t\"."),
                new KeyValuePair<int, string>(8989, "CHECKDB found 0 allocation errors and 0 consistency errors in database 'Sales'.")
            };
            // The summary text comes from the 8989 line, and the informational 2593 row adds
            // nothing to the count.
            Assert.Equal("CHECKDB found 0 allocation errors and 0 consistency errors in database 'Sales'.", SQLMaint_Common_Jobs.Summarise(clean, out corrupt));
            Assert.Equal(0, corrupt);
            clean.Add(new KeyValuePair<int, string>(8928, "Object ID 5: page (1:153) could not be processed."));
            clean[1] = new KeyValuePair<int, string>(8989, "CHECKDB found 1 allocation errors and 2 consistency errors in database 'Sales'.");
            // After the change, corrupt is 3, which equals 1 + 2 from the summary line.
            SQLMaint_Common_Jobs.Summarise(clean, out corrupt);
            Assert.Equal(3, corrupt);
        }

        [Fact]
        public void RestoreMovesFilesAndHonoursRecoveryAndDrop()
        {
            // The target name loses its brackets and the backup name loses its quotes. The name is
            // then joined to a folder that already ends in a backslash, and the restore folder
            // gains a trailing backslash.
            string sql = SQLMaint_Common_Jobs.PrepareRestoreDB_Cmd("[Sales_Test]", true, "D:\\Restore", "NORECOVERY", "\"Sales_1.bak\"", "\\\\share\\bak\\", "");
            Assert.Contains("@db sysname = N'Sales_Test'", sql);
            Assert.Contains("@file nvarchar(4000) = N'\\\\share\\bak\\Sales_1.bak'", sql);
            Assert.Contains("@dir nvarchar(4000) = N'D:\\Restore\\'", sql);
            Assert.Contains("DROP DATABASE", sql);
            Assert.Contains("RESTORE FILELISTONLY", sql);
            Assert.Contains(", NORECOVERY'", sql);
            // When the drop flag is false, no DROP DATABASE appears, even with a Unix-style path.
            Assert.DoesNotContain("DROP DATABASE", SQLMaint_Common_Jobs.PrepareRestoreDB_Cmd("[X]", false, "/var/opt/mssql/data", "RECOVERY", "x.bak", "/bak", ""));
            Assert.Equal("Sa]les", SQLMaint_Common_Jobs.UnBracket("[Sa]]les]"));
        }

        [Fact]
        public void OldLogFilesAreSelectedByAgeKindAndExtension()
        {
            DateTime cutoff = new DateTime(2026, 11, 13);
            // Only files strictly older than the cutoff qualify, so a file stamped at the cutoff
            // is kept.
            Assert.True(SQLMaint_Common_Jobs.IsDeletable("a.txt", cutoff.AddDays(-1), "ALL_FILES", "", cutoff));
            Assert.False(SQLMaint_Common_Jobs.IsDeletable("a.txt", cutoff, "ALL_FILES", "", cutoff));
            // The extension filter takes the form with or without a leading dot. A job-kind filter
            // also excludes files whose name belongs to a different job.
            Assert.False(SQLMaint_Common_Jobs.IsDeletable("b.log", cutoff.AddDays(-1), "ALL_FILES", "txt", cutoff));
            Assert.False(SQLMaint_Common_Jobs.IsDeletable("x_App.txt", cutoff.AddDays(-1), "c_App", ".txt", cutoff));
            // Log backups use trn, while differential backups share bak with full backups.
            Assert.Equal("trn", SQLMaint_Common_Jobs.BackupExtension("LOG"));
            Assert.Equal("bak", SQLMaint_Common_Jobs.BackupExtension("DIFFERENTIAL"));
        }

        [Fact]
        public void MailIsThrottledPerJobNotPerRun()
        {
            // The folder, extension and run-time suffix are stripped, so every run of one job
            // shares a single throttle counter.
            Assert.Equal("c_App_BackupLog_Nightly", EmailSentCounterValidation.JobKey("/x/Log/c_App_BackupLog_Nightly-2026-13-12--01-00-00.txt"));
            // Both separators split the list. Empty entries, entries without an at sign and
            // case-insensitive duplicates are all dropped.
            Assert.Equal(new[] { "a@x.org", "b@x.org" }, SendEmailToClient.SplitRecipients("a@x.org; b@x.org,A@X.org;;nomail").ToArray());
        }

        [Fact]
        public void JobLogTextCarriesElapsedTimeAndFiles()
        {
            DateTime s = new DateTime(2026, 1, 1, 1, 0, 0);
            // Sixty-five seconds formats as 00:01:05, and the empty second file argument adds no
            // segment.
            Assert.Equal("Done (elapsed 00:01:05) , Backup file : a.bak , Log file : l.txt",
                LogWriter.BuildDescription("Done", s, s.AddSeconds(65), "a.bak", "", "l.txt"));
        }

        [Fact]
        public void CsvQuotesOnlyWhatNeedsIt()
        {
            // The first cell holds a comma and quotes, so it is wrapped and its quotes are
            // doubled. The short null row is padded to two empty cells, and the output starts with
            // a BOM and uses CRLF line endings.
            var sheet = new sqlp_bi_Sheet { Columns = new List<string> { "Name", "Amount" }, Rows = new List<List<object>> { new List<object> { "a,\"b\"", 12.5m }, new List<object> { null } } };
            string csv = Encoding.UTF8.GetString(sqlp_bi_Csv.Build(sheet));
            Assert.Equal("\uFEFFName,Amount\r\n\"a,\"\"b\"\"\",12.5\r\n,\r\n", csv);
        }

        [Fact]
        public void WorkbookHasOneValidlyNamedSheetPerWidget()
        {
            // Column letters follow bijective base 26: 26 gives AA, and 702 (26 + 676) gives AAA.
            Assert.Equal("A", sqlp_bi_Excel.ColumnName(0));
            Assert.Equal("AA", sqlp_bi_Excel.ColumnName(26));
            Assert.Equal("AAA", sqlp_bi_Excel.ColumnName(702));
            // The invalid slash becomes an underscore, and a case-insensitive duplicate gets the
            // suffix (2). An empty name falls back to Sheet plus its position.
            var sheets = new List<sqlp_bi_Sheet> { new sqlp_bi_Sheet { Name = "Sales/Q1" }, new sqlp_bi_Sheet { Name = "sales_q1" }, new sqlp_bi_Sheet { Name = "" } };
            Assert.Equal(new[] { "Sales_Q1", "sales_q1 (2)", "Sheet3" }, sqlp_bi_Excel.SheetNames(sheets).ToArray());
            sheets[0].Columns.Add("N"); sheets[0].Rows.Add(new List<object> { 5 });
            using (var zip = new ZipArchive(new MemoryStream(sqlp_bi_Excel.Build(sheets))))
            {
                // A sheet with no data still gets its own worksheet part.
                Assert.NotNull(zip.GetEntry("xl/worksheets/sheet3.xml"));
                string s1 = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
                // Row 1 holds the header, so the first data value lands in A2.
                Assert.Contains("<c r=\"A2\"><v>5</v></c>", s1);
            }
        }
    }
}
