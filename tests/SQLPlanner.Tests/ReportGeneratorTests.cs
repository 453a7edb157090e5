/*
 * Runs ReportRunner.GenerateAsync end to end over a saved dashboard whose query reads a three-row
 * table on a local PostgreSQL server. Each test then checks the mail captured by the repository
 * fixture and the status written to DbManager_ReportLog. The report generator's namespace is
 * brought in through the ReportGenerator extern alias.
 */
extern alias ReportGenerator;
using ReportGenerator::DatabaseManagerReportGenerator;
using Npgsql;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>001: a saved Database Manager dashboard over a PostgreSQL table on this machine.</summary>
    [Collection("repository")]
    public class ReportGeneratorTests
    {
        private const string Postgres = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";
        private readonly RepositoryDatabase _db;

        public ReportGeneratorTests(RepositoryDatabase db) { _db = db; }

        /// <summary>
        /// Builds everything one run needs and returns the dashboard id. It recreates report_sales
        /// with amounts 120, 80 and 45 and registers the local server with its password encrypted
        /// under RepositoryDatabase.CryptoKey. It then saves the dashboard with a LayoutJson whose
        /// rawCap limits the table, and schedules a report to one recipient with the given MinRows.
        /// </summary>
        private long Dashboard(string recipient, int minRows, int rawCap = 100)
        {
            using (var pg = new NpgsqlConnection(Postgres))
            {
                pg.Open();
                // Dropping the table first makes every call start from the same three rows,
                // however many tests ran before.
                using var cmd = new NpgsqlCommand("DROP TABLE IF EXISTS report_sales; CREATE TABLE report_sales (region text, amount int); " +
                                                  "INSERT INTO report_sales VALUES ('North', 120), ('South', 80), ('East', 45);", pg);
                cmd.ExecuteNonQuery();
            }
            var serverId = Convert.ToInt32(_db.Execute(
                "INSERT INTO RegisteredServers (ServerName, Technology, Host, Port, DefaultDatabase, Username, EncryptedPassword, UseEncryption) " +
                "VALUES ('pg-local', 'PostgreSQL', '127.0.0.1', 5432, 'postgres', 'postgres', @p, 0); SELECT SCOPE_IDENTITY()",
                ("@p", CryptoEngine.Encrypt("postgres", RepositoryDatabase.CryptoKey))));
            var id = Convert.ToInt64(_db.Execute(
                "INSERT INTO DbManager_Dashboards (AppUserId, Name, ServerId, DbName, QueryText, LayoutJson, CreatedOn) " +
                "VALUES ('u1', 'Sales by region', @s, 'postgres', 'SELECT region, amount FROM report_sales ORDER BY amount DESC', @l, GETUTCDATE()); SELECT SCOPE_IDENTITY()",
                ("@s", serverId), ("@l", "{\"rawOn\":true,\"rawCap\":" + rawCap + "}")));
            // The subject template fills {dashboard} with the dashboard name and {rows} with the
            // row count, giving "Sales by region: 3 rows".
            _db.Execute("INSERT INTO DbManager_ScheduledReports (DashboardId, Recipients, EmailSubject, IncludeData, MinRows) VALUES (@d, @r, '{dashboard}: {rows} rows', 1, @m)",
                ("@d", id), ("@r", recipient), ("@m", minRows));
            return id;
        }

        [Fact]
        public async Task Report_RunsTheQuery_AndMailsRowsWithKpis()
        {
            // MinRows 0 lets a result of any size through to the mail.
            var id = Dashboard("sales@example.test", 0);

            await ReportRunner.GenerateAsync(_db.ConnectionString, RepositoryDatabase.CryptoKey, id, null);

            var mail = Assert.Single(_db.Mail.To("sales@example.test"));
            Assert.Equal("Sales by region: 3 rows", mail.Subject);
            var html = mail.HtmlBody;
            Assert.Contains(">North<", html);
            Assert.Contains(">120<", html);
            Assert.Contains(">East<", html);
            Assert.Contains("Rows</div>", html);
            Assert.Equal("OK", _db.Execute("SELECT Status FROM DbManager_ReportLog WHERE DashboardId = @d", ("@d", id)));
        }

        [Fact]
        public async Task Report_WithNoMoreRowsThanMinRows_IsSkipped()
        {
            // MinRows 3 against exactly 3 rows skips the report, so a report is sent only when the
            // row count exceeds MinRows.
            var id = Dashboard("skip@example.test", 3);

            await ReportRunner.GenerateAsync(_db.ConnectionString, RepositoryDatabase.CryptoKey, id, null);

            Assert.Empty(_db.Mail.To("skip@example.test"));
            Assert.Equal("SKIPPED", _db.Execute("SELECT Status FROM DbManager_ReportLog WHERE DashboardId = @d", ("@d", id)));
        }

        [Fact]
        public async Task Report_CountsTheRowsPastTheTableCap()
        {
            // rawCap 2 cuts the mailed table to two rows, while the subject and the note still
            // count all three.
            var id = Dashboard("capped@example.test", 2, rawCap: 2);

            await ReportRunner.GenerateAsync(_db.ConnectionString, RepositoryDatabase.CryptoKey, id, null);

            var mail = Assert.Single(_db.Mail.To("capped@example.test"));
            Assert.Equal("Sales by region: 3 rows", mail.Subject);
            Assert.Contains("Showing the first 2 of 3 rows.", mail.HtmlBody);
        }

    }
}
