/*
 * Runs one widget's SQL against a saved connection and returns the rows as a BiExecResult. Run
 * loads the connection and its decrypted password from sqlp_bi_ConnectionStore, uses SqlClient for
 * SQL Server or a ProviderFactory provider for anything else, and copies the resulting DataTable
 * into column-name and row lists. Each value passes through ValueFormatter.Format on the way. Any
 * failure ends up in ErrorMessage instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DatabaseManager.Core;
using DatabaseManager.Providers;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Runs a widget's SQL against one saved connection:
    /// SQL Server gets a direct SqlClient connection string (supports Windows/Integrated auth);
    /// everything else goes through ProviderFactory.GetProvider(ConnectionInfo).
    /// </summary>
    public static class sqlp_bi_QueryRunner
    {
        /// <summary>Builds a SqlClient connection string for a SQL Server saved connection. database overrides DefaultDatabase when supplied.</summary>
        public static string BuildSqlServerCs(sqlp_bi_Connection c, string database)
        {
            bool integrated = string.Equals(c.AuthMode, "Integrated", StringComparison.OrdinalIgnoreCase);
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder();
            // Port goes after a comma in SqlClient's host,port form: Host "db01" with Port 1433
            // becomes "db01,1433", while a null or non-positive port leaves just "db01".
            b.DataSource = (c.Port.HasValue && c.Port.Value > 0) ? c.Host + "," + c.Port.Value : c.Host;
            // An explicit database wins, then DefaultDatabase, then "master", so a connection
            // always has an initial catalog.
            b.InitialCatalog = !string.IsNullOrEmpty(database)
                ? database
                : (string.IsNullOrEmpty(c.DefaultDatabase) ? "master" : c.DefaultDatabase);
            b.IntegratedSecurity = integrated;
            // Integrated logins send no user name or password, even if some are saved.
            if (!integrated)
            {
                b.UserID = c.Username;
                b.Password = c.Password;
            }
            b.Encrypt = c.UseEncryption;
            // Connecting gives up after 15 s; the much longer query limit is applied separately on
            // the command.
            b.ConnectTimeout = 15;
            b.MaxPoolSize = sqlp_bi_Config.MaxPoolSize;
            return b.ConnectionString;
        }

        public static BiExecResult Run(long connectionId, string sql, int limit)
        {
            // Lists start empty so callers get usable Columns and Rows even when an error is
            // reported.
            BiExecResult result = new BiExecResult { Columns = new List<string>(), Rows = new List<List<object>>() };
            try
            {
                if (string.IsNullOrWhiteSpace(sql))
                    throw new Exception("This widget has no SQL query yet.");
                if (connectionId == 0)
                    throw new Exception("Pick a connection (data source) for this widget first.");

                sqlp_bi_Connection c = sqlp_bi_ConnectionStore.Get(connectionId, true);
                if (c == null) throw new Exception("That connection no longer exists.");

                // Zero or negative means the caller gave no cap, so sqlp_bi_Config.DefaultRowLimit
                // (5000) applies.
                if (limit <= 0) limit = sqlp_bi_Config.DefaultRowLimit;

                DataTable dt;
                if (sqlp_bi_ConnectionStore.IsSqlServer(c.Technology))
                {
                    dt = RunSqlServer(c, sql, limit);
                }
                else
                {
                    dt = RunViaProvider(c, sql, limit);
                }

                // A null table produces an empty result with no error message.
                if (dt != null)
                {
                    foreach (DataColumn col in dt.Columns) result.Columns.Add(col.ColumnName);
                    foreach (DataRow row in dt.Rows)
                    {
                        List<object> shaped = new List<object>(dt.Columns.Count);
                        foreach (DataColumn col in dt.Columns)
                            shaped.Add(ValueFormatter.Format(row[col]));
                        result.Rows.Add(shaped);
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        private static DataTable RunSqlServer(sqlp_bi_Connection c, string sql, int limit)
        {
            DataTable dt = new DataTable();
            using (SqlConnection cn = new SqlConnection(BuildSqlServerCs(c, null)))
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                // From sqlp_bi_Config: 0 means no limit, and the default is 86400 s.
                cmd.CommandTimeout = sqlp_bi_Config.CommandTimeoutSeconds;
                cn.Open();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.SelectCommand.CommandTimeout = sqlp_bi_Config.CommandTimeoutSeconds;
                    // Loads at most limit rows, starting from the first record, so a query
                    // returning 2000 rows with limit 500 yields 500 rows.
                    da.Fill(0, limit, new DataTable[] { dt });
                }
            }
            return dt;
        }

        private static DataTable RunViaProvider(sqlp_bi_Connection c, string sql, int limit)
        {
            ConnectionInfo info = sqlp_bi_ConnectionStore.ToConnectionInfo(c);
            var provider = ProviderFactory.GetProvider(info);
            // The provider gets DefaultDatabase, which may be null, along with the row cap; how
            // the cap is applied is up to the provider.
            QueryResult qr = provider.ExecuteQuery(info.DefaultDatabase, sql, limit);
            // A provider error is turned into an exception so Run records it in ErrorMessage the
            // same way as any other failure.
            if (!string.IsNullOrEmpty(qr.ErrorMessage)) throw new Exception(qr.ErrorMessage);
            return qr.Data;
        }
    }
}
