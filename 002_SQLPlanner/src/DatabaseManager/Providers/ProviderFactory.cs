/*
 * Maps a free-form technology string to a provider by case-insensitive substring checks.
 */
using DatabaseManager.Core;
using System;

namespace DatabaseManager.Providers
{
    /// <summary>Picks the provider from the connection's technology.</summary>
    public static class ProviderFactory
    {
        public static IDatabaseProvider GetProvider(ConnectionInfo info)
        {
            // The checks run in order and the first match wins. For example, "Amazon Redshift"
            // lowercases to contain "redshift" and gets PostgresProvider. A null or unmatched
            // value throws NotSupportedException.
            string t = (info.Technology ?? "").ToLowerInvariant();
            if (t.Contains("postgre") || t.Contains("redshift") || t.Contains("greenplum"))
                return new PostgresProvider(info);
            if (t.Contains("oracle"))
                return new OracleProvider(info);
            if (t.Contains("mysql") || t.Contains("maria") || t.Contains("percona"))
                return new MySqlProvider(info);
            if (t.Contains("sqlserver") || t.Contains("mssql") || t.Contains("sql server"))
                return new SqlServerProvider(info);
            throw new NotSupportedException("Technology " + info.Technology + " is not supported.");
        }
    }
}
