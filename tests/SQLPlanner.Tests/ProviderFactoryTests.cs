/*
 * Checks that ProviderFactory picks a provider from the Technology text of a ConnectionInfo by
 * substring. Product names and aliases land on the four providers, and any other text, or null,
 * throws NotSupportedException.
 */
using DatabaseManager.Core;
using DatabaseManager.Providers;
using Xunit;

namespace SQLPlanner.Tests
{
    public class ProviderFactoryTests
    {
        [Theory]
        [InlineData("PostgreSQL", typeof(PostgresProvider))]
        [InlineData("Amazon Redshift", typeof(PostgresProvider))]
        [InlineData("Greenplum", typeof(PostgresProvider))]
        [InlineData("ORACLE", typeof(OracleProvider))]
        [InlineData("MySQL", typeof(MySqlProvider))]
        [InlineData("MariaDB", typeof(MySqlProvider))]
        [InlineData("Percona Server", typeof(MySqlProvider))]
        [InlineData("SqlServer", typeof(SqlServerProvider))]
        [InlineData("MSSQL", typeof(SqlServerProvider))]
        [InlineData("Microsoft SQL Server", typeof(SqlServerProvider))]
        [InlineData("Oracle MySQL", typeof(OracleProvider))] // first match wins
        [InlineData("SQLite", typeof(NotSupportedException))]
        [InlineData(null, typeof(NotSupportedException))]
        public void GetProvider_ChoosesByTechnologySubstring(string? technology, Type expected)
        {
            object actual;
            // The exception is caught and used as the result, so a single IsType check covers
            // providers and the unsupported cases alike.
            try { actual = ProviderFactory.GetProvider(new ConnectionInfo { Technology = technology }); }
            catch (NotSupportedException e) { actual = e; }

            Assert.IsType(expected, actual);
        }
    }
}
