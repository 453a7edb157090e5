/*
 * Chooses a database provider by matching lower-cased substrings in the connection's Technology
 * text, so any text containing, say, "maria" gets the MySQL provider. Null Technology becomes an
 * empty string and ends in NotSupportedException.
 */
using DatabaseManager.ClassLibrary;
using DatabaseManager.Core;
using System.Data.SqlClient;

namespace DatabaseManager.Providers
{
    /// <summary>Selects the right provider for the connection's Technology.</summary>
    public static class ProviderFactory
    {
        public static IDatabaseProvider GetProvider(ConnectionInfo info)
        {
            string tech = (info.Technology ?? "").ToLowerInvariant();
            // Tests run in this order and the first match wins: text containing both "mysql" and
            // "sql server" gets the MySQL provider.
            if (tech.Contains("postgre") || tech.Contains("redshift") || tech.Contains("greenplum")) return new PostgresProvider(info);
            if (tech.Contains("oracle")) return new OracleProvider(info);
            if (tech.Contains("mysql") || tech.Contains("maria") || tech.Contains("percona")) return new MySqlProvider(info);
            if (tech.Contains("sqlserver") || tech.Contains("mssql") || tech.Contains("sql server")) return new SqlServerProvider(info);
            throw new System.NotSupportedException("Technology " + info.Technology + " is not supported.");
        }
    }
}
