/*
 * Unit tests with no database: the XLSX audit exporter, and the compliance-scope actions of
 * AuditController. The export test writes five rows at two per file, zips the files, and reads the
 * sheet XML back to check headers, empty cells and numeric cells. The compliance test hands the
 * controller a recording wizard and checks which scope requests reach it.
 */
using System.Data;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Controllers;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    public class AuditTests
    {
        /// <summary>
        /// The SpreadsheetML main namespace; rows and cells in sheet1.xml are found only with it.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        [Fact]
        public void Export_SplitsRowsOverFiles_WithHeaderRowInEach()
        {
            var table = new DataTable();
            table.Columns.Add("ServerAddress", typeof(string));
            table.Columns.Add("Rows", typeof(long));
            for (int i = 1; i <= 5; i++) table.Rows.Add(i == 3 ? DBNull.Value : "srv" + i, i * 10L);
            var dir = Path.Combine(Path.GetTempPath(), "audit-export-" + Guid.NewGuid().ToString("N"));

            // The last argument is the number of data rows per file: five rows at two each gives
            // three files holding 2, 2 and 1 rows.
            var files = AuditXlsxExporter.ExportReader(table.CreateDataReader(), new[] { "ServerAddress", "Rows" }, dir, "AuditExport", 2);
            var zip = Path.Combine(dir, "AuditExport.zip");
            AuditXlsxExporter.ZipFiles(files, zip);

            Assert.Equal(new[] { "AuditExport_1.xlsx", "AuditExport_2.xlsx", "AuditExport_3.xlsx" }, files.Select(Path.GetFileName));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(3, archive.Entries.Count);
            // The second file holds data rows 3 and 4 after its own header row, hence three rows.
            var rows = SheetRows(files[1]);
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "ServerAddress", "Rows" }, rows[0].Select(c => c.Value));
            // The third data row had no server: its cell is empty, and numbers stay numbers.
            Assert.Equal("", rows[1][0].Value);
            // A cell without a t attribute is a number in SpreadsheetML, so the long value was
            // written as a number, not as text.
            Assert.Null(rows[1][1].Attribute("t"));
            Assert.Equal("30", rows[1][1].Value);
            Assert.Equal("srv4", rows[2][0].Value);
        }

        /// <summary>
        /// Reads only the first worksheet of a file and returns each row's cells in order.
        /// </summary>
        private static List<List<XElement>> SheetRows(string xlsx)
        {
            using var zip = ZipFile.OpenRead(xlsx);
            using var s = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open();
            return XDocument.Load(s).Descendants(Ns + "row").Select(r => r.Elements(Ns + "c").ToList()).ToList();
        }

        [Fact]
        public async Task ComplianceScope_NeedsDatabaseAndTable_AndSuggestionsGetDefaultNotes()
        {
            var wizard = new RecordingWizard();
            // Only the wizard dependency is real; the two actions tested here must work without
            // the others.
            var controller = new AuditController(null!, null!, null!, null!, null!, null!, null!, wizard, null!, NullLogger<AuditController>.Instance);

            // A table name of only a space counts as missing, so the request is refused and
            // nothing reaches the wizard.
            var rejected = await controller.AddManualScope(new AuditComplianceAddScopeRequest { Regulation = "GDPR", DatabaseName = "Sales", TableName = " " });
            Assert.Contains("\"success\":false", JsonSerializer.Serialize(((JsonResult)rejected).Value));
            Assert.Empty(wizard.Added);

            // The first suggestion has no notes and gets "auto-suggested"; the second sends an
            // explicit empty string, which is kept as it is.
            await controller.ApplySuggested("[{\"regulation\":\"GDPR\",\"databaseName\":\"Sales\",\"tableName\":\"Customer\"},"
                                          + "{\"regulation\":\"GDPR\",\"databaseName\":\"Sales\",\"tableName\":\"Orders\",\"notes\":\"\"}]");
            Assert.Equal(new[] { "auto-suggested", "" }, wizard.Added.Select(a => a.Notes));
        }

        /// <summary>
        /// Records every AddScopeAsync request and answers every other member with an empty result.
        /// </summary>
        private sealed class RecordingWizard : IAuditComplianceWizardService
        {
            public List<AuditComplianceAddScopeRequest> Added { get; } = new();
            public Task AddScopeAsync(AuditComplianceAddScopeRequest request) { Added.Add(request); return Task.CompletedTask; }
            public Task<List<AuditComplianceScopeRow>> GetScopeAsync() => Task.FromResult(new List<AuditComplianceScopeRow>());
            public Task<List<string>> GetRegulationsAsync() => Task.FromResult(new List<string>());
            public Task<List<AuditComplianceSuggestRow>> ScanSuggestAsync(string regulation) => Task.FromResult(new List<AuditComplianceSuggestRow>());
            public Task DeleteScopeAsync(long scopeId) => Task.CompletedTask;
        }
    }
}
