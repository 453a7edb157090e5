/*
 * Seeds a PostgreSQL sales table and a repository report for it, runs the BI runner's entry point
 * the way its scheduled task would, and checks the mail and the LastStatus that the run leaves
 * behind. Subscription inserts rows in dependency order: the connection first, then the dashboard
 * that points at it, then the widget and the subscription that point at the dashboard. RunAsync
 * sets the runner's configuration through environment variables and clears them afterwards. Main
 * is non-public, so RunAsync reaches it through reflection. Both tests share the
 * RepositoryDatabase fixture of the "repository" collection.
 */
using System.Reflection;
using System.Security.Cryptography;
using Npgsql;
using SQLPlanner.Services;
using Xunit;
using BiRunner = SQLPlanner.BiReportRunner.Program;

namespace SQLPlanner.Tests
{
    /// <summary>003: one BI subscription run through the runner's host, over a PostgreSQL table on this machine.</summary>
    [Collection("repository")]
    public class BiReportRunnerTests
    {
        private const string Postgres = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";
        /// <summary>
        /// A new random 32-byte key, Base64-encoded, is made for each test run. The stored
        /// connection password is encrypted with it, and the runner is handed the same key, so
        /// decryption works only when both sides use this value.
        /// </summary>
        private static readonly string BiKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        private readonly RepositoryDatabase _db;

        public BiReportRunnerTests(RepositoryDatabase db) { _db = db; }

        /// <summary>A report with one table widget over bi_runner_sales, on a BI connection to PostgreSQL, and a subscription to it.</summary>
        private int Subscription(string recipient, bool active)
        {
            using (var pg = new NpgsqlConnection(Postgres))
            {
                pg.Open();
                // The table is dropped and rebuilt on every call, so each test sees exactly three
                // rows. Sorted by amount descending, they come out as North (120), South (80),
                // East (45).
                using var cmd = new NpgsqlCommand("DROP TABLE IF EXISTS bi_runner_sales; CREATE TABLE bi_runner_sales (region text, amount int); " +
                                                  "INSERT INTO bi_runner_sales VALUES ('North', 120), ('South', 80), ('East', 45);", pg);
                cmd.ExecuteNonQuery();
            }
            // SCOPE_IDENTITY returns the new ConnectionId. The GUID suffix keeps connection names
            // distinct across repeated runs.
            var connectionId = Convert.ToInt64(_db.Execute(
                "INSERT INTO sqlp_bi_Connections (Name, Technology, Host, Port, DefaultDatabase, AuthMode, Username, EncryptedPassword, UseEncryption, OwnerAppUserId) " +
                "VALUES (@n, 'PostgreSQL', '127.0.0.1', 5432, 'postgres', 'Sql', 'postgres', @p, 0, 1); SELECT SCOPE_IDENTITY()",
                ("@n", "pg-runner-" + Guid.NewGuid().ToString("N")), ("@p", AlertCryptoHelper.Encrypt("postgres", BiKey))));
            var dashboardId = Convert.ToInt32(_db.Execute(
                "INSERT INTO sqlp_bi_Dashboards (Title, OwnerAppUserId, ConnectionId, IsPublished) VALUES ('Regional sales', 1, @c, 1); SELECT SCOPE_IDENTITY()",
                ("@c", connectionId)));
            _db.Execute("INSERT INTO sqlp_bi_Widgets (DashboardId, WidgetType, Title, ConnectionId, QueryText, SortOrder) " +
                        "VALUES (@d, 'table', 'Sales by region', @c, 'SELECT region, amount FROM bi_runner_sales ORDER BY amount DESC', 0)",
                ("@d", dashboardId), ("@c", connectionId));
            // The subject template fills {ReportName} and {RowCount}: with the title "Regional
            // sales" and three rows it should read "Regional sales: 3 rows". MinRowsThreshold 0
            // lets the mail go out at any row count, and the active flag is the only value that
            // differs between the two tests.
            return Convert.ToInt32(_db.Execute(
                "INSERT INTO sqlp_bi_Subscriptions (DashboardId, Recipients, Subject, ScheduleType, ExportFormat, MinRowsThreshold, MaxRowsPerWidget, " +
                "IncludeData, IncludeSubReports, IncludeCharts, IsActive, CreatedByAppUserId) " +
                "VALUES (@d, @r, '{ReportName}: {RowCount} rows', 'Daily', 'HTML', 0, 500, 1, 0, 0, @a, 1); SELECT SCOPE_IDENTITY()",
                ("@d", dashboardId), ("@r", recipient), ("@a", active)));
        }

        /// <summary>Runs the subscription as the scheduled task does: the runner's Main, its settings pointed at this repository.</summary>
        private async Task<int> RunAsync(int subscriptionId)
        {
            // Double underscores map to configuration sections
            // (ConnectionStrings:SQLPlanner_Compact_DB) in .NET configuration. This overrides
            // whatever appsettings.json the runner's host loads.
            Environment.SetEnvironmentVariable("ConnectionStrings__SQLPlanner_Compact_DB", _db.ConnectionString);
            Environment.SetEnvironmentVariable("AlertCrypto__BiConnectionKey", BiKey);
            // which appsettings.json the test's output folder holds depends on build order: the key is set here too
            Environment.SetEnvironmentVariable("CryptoEngine__EncryptionKey", RepositoryDatabase.CryptoKey);
            try
            {
                // The single argument "BIReport_Subscription|<id>" is the same string that the
                // scheduled task's action passes.
                var main = typeof(BiRunner).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
                return await (Task<int>)main.Invoke(null, new object[] { new[] { "BIReport_Subscription|" + subscriptionId } })!;
            }
            finally
            {
                // These are cleared in finally so that a failing run does not leave settings
                // behind for other tests in the same process.
                Environment.SetEnvironmentVariable("ConnectionStrings__SQLPlanner_Compact_DB", null);
                Environment.SetEnvironmentVariable("AlertCrypto__BiConnectionKey", null);
                Environment.SetEnvironmentVariable("CryptoEngine__EncryptionKey", null);
            }
        }

        [Fact]
        public async Task Subscription_RunsTheWidgetQuery_AndMailsItsRows()
        {
            var id = Subscription("bi-sales@example.test", active: true);

            Assert.Equal(0, await RunAsync(id));

            // Assert.Single checks that exactly one mail reached the recipient and also returns
            // it.
            var mail = Assert.Single(_db.Mail.To("bi-sales@example.test"));
            Assert.Equal("Regional sales: 3 rows", mail.Subject);
            var html = mail.HtmlBody;
            // Matching ">text<" checks that each value appears as element content in the HTML, not
            // merely somewhere in the markup.
            Assert.Contains(">Sales by region<", html);
            Assert.Contains(">region<", html);
            Assert.Contains(">North<", html);
            Assert.Contains(">120<", html);
            Assert.Contains(">East<", html);
            Assert.Equal("Success", _db.Execute("SELECT LastStatus FROM sqlp_bi_Subscriptions WHERE SubscriptionId = @id", ("@id", id)));
        }

        [Fact]
        public async Task InactiveSubscription_SendsNothing()
        {
            var id = Subscription("bi-inactive@example.test", active: false);

            Assert.Equal(0, await RunAsync(id));

            // An inactive subscription still exits with 0, but it records Skipped and sends no
            // mail.
            Assert.Empty(_db.Mail.To("bi-inactive@example.test"));
            Assert.Equal("Skipped", _db.Execute("SELECT LastStatus FROM sqlp_bi_Subscriptions WHERE SubscriptionId = @id", ("@id", id)));
        }
    }
}
