/*
 * Opens provider-specific ADO.NET connections for a BiConnection and uses them to run widget SQL,
 * test connections and list databases. The technology string is matched by case-insensitive
 * substring to choose PostgreSQL, Oracle, MySQL or SQL Server. Each builder turns the host, port,
 * credentials, database and encryption flag into that provider's connection string. ExecuteAsync
 * goes through CreateConnection, binds the caller's parameters under the provider's marker, and
 * reads up to the row limit from the first result set that has columns, passing each value through
 * FormatValue. ExecuteAsync and TestAsync return failures inside their result objects, while
 * ListDatabasesAsync lets exceptions reach the caller.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi
{
    /// <summary>
    /// Runs the BI feature's parameterized widget SQL against a registered
    /// <see cref="BiConnection"/>.
    /// </summary>
    public class BiSqlExecutor
    {
        /// <summary>
        /// Supplies the default row limit and the command timeout, which ExecuteAsync reads on
        /// every call; TestAsync and ListDatabasesAsync do not use it.
        /// </summary>
        private readonly BiConfig _config;

        public BiSqlExecutor(BiConfig config)
        {
            _config = config;
        }

        public static bool IsSqlServer(string tech)
        {
            // A null technology becomes an empty string, so every Is* check returns false instead
            // of throwing. Matching is by substring, so a value such as "Azure SQL Server" also
            // matches.
            var t = (tech ?? "").ToLowerInvariant();
            return t.Contains("sqlserver") || t.Contains("mssql") || t.Contains("sql server");
        }

        private static bool IsPostgres(string tech)
        {
            var t = (tech ?? "").ToLowerInvariant();
            return t.Contains("postgre") || t.Contains("redshift") || t.Contains("greenplum");
        }

        private static bool IsOracle(string tech)
        {
            return (tech ?? "").ToLowerInvariant().Contains("oracle");
        }

        private static bool IsMySql(string tech)
        {
            var t = (tech ?? "").ToLowerInvariant();
            return t.Contains("mysql") || t.Contains("maria") || t.Contains("percona");
        }

        public static string BuildSqlServerCs(BiConnection c, string database)
        {
            // A positive port is appended after a comma, which is SQL Server's data-source syntax,
            // so host "db1" with port 1433 gives "db1,1433". A null or zero port leaves the host
            // alone. The catalog falls back to DefaultDatabase and then to "master".
            var b = new SqlConnectionStringBuilder
            {
                DataSource = (c.Port.HasValue && c.Port.Value > 0) ? $"{c.Host},{c.Port.Value}" : c.Host,
                InitialCatalog = !string.IsNullOrEmpty(database)
                    ? database
                    : (string.IsNullOrEmpty(c.DefaultDatabase) ? "master" : c.DefaultDatabase),
                IntegratedSecurity = string.Equals(c.AuthMode, "Integrated", StringComparison.OrdinalIgnoreCase),
                Encrypt = (SqlConnectionEncryptOption)c.UseEncryption,
                ConnectTimeout = 15,
                MaxPoolSize = 200,
            };
            // Username and password are set only when AuthMode is not "Integrated" (compared in
            // any case). With integrated auth, the stored credentials are ignored.
            if (!b.IntegratedSecurity)
            {
                b.UserID = c.Username ?? "";
                b.Password = c.Password ?? "";
            }
            return b.ConnectionString;
        }

        private static string BuildMySqlCs(BiConnection c, string database)
        {
            var db = string.IsNullOrEmpty(database) ? c.DefaultDatabase : database;
            var sb = new System.Text.StringBuilder();
            sb.Append("Server=").Append(c.Host).Append(';');
            sb.Append("Port=").Append(c.Port ?? 3306).Append(';');
            // Credentials go through the provider's builder, which quotes a user name or password
            // containing characters such as ';' or '='. Its output is then spliced into the
            // hand-built string.
            var cred = new MySqlConnectionStringBuilder { UserID = c.Username ?? "", Password = c.Password ?? "" };
            sb.Append(cred.ConnectionString).Append(';');
            // Database is emitted only when the argument or DefaultDatabase supplies one, so
            // otherwise the session starts with no default database.
            if (!string.IsNullOrEmpty(db)) sb.Append("Database=").Append(db).Append(';');
            // True demands a certificate and host-name check (VerifyFull); false lets the driver
            // use TLS when the server offers it (Preferred).
            sb.Append("SslMode=").Append(c.UseEncryption ? "VerifyFull" : "Preferred").Append(';');
            sb.Append("AllowPublicKeyRetrieval=True;");
            sb.Append("Connection Timeout=15;");
            sb.Append("Maximum Pool Size=").Append(200).Append(';');
            return sb.ToString();
        }

        private static string BuildPostgresCs(BiConnection c, string database)
        {
            // An explicit database argument wins. Only a null DefaultDatabase falls back to
            // "postgres"; an empty one is used as is.
            string db = !string.IsNullOrEmpty(database) ? database : (c.DefaultDatabase ?? "postgres");
            var cred = new NpgsqlConnectionStringBuilder { Username = c.Username, Password = c.Password };
            return $"Host={c.Host};Port={c.Port ?? 5432};{cred.ConnectionString};"
                 + $"Database={db};SSL Mode={(c.UseEncryption ? "VerifyFull" : "Prefer")};"
                 + $"Timeout=15;Maximum Pool Size={200};";
        }

        private static string BuildOracleCs(BiConnection c, string database)
        {
            var svc = string.IsNullOrEmpty(database) ? (c.DefaultDatabase ?? "") : database;
            // An explicit port always wins. Otherwise encryption picks both port and protocol:
            // Port null with UseEncryption true gives TCPS on 2484, and false gives TCP on 1521.
            var port = c.Port ?? (c.UseEncryption ? 2484 : 1521);
            var protocol = c.UseEncryption ? "TCPS" : "TCP";
            // The full connect descriptor is built inline, with the database argument or
            // DefaultDatabase used as the service name.
            var address = $"(DESCRIPTION=(ADDRESS=(PROTOCOL={protocol})(HOST={c.Host})(PORT={port}))(CONNECT_DATA=(SERVICE_NAME={svc})))";
            var cred = new OracleConnectionStringBuilder { UserID = c.Username ?? "", Password = c.Password ?? "" };
            return $"Data Source={address};{cred.ConnectionString};"

                 + $"Connection Timeout=15;Max Pool Size={200};";
        }

        /// <summary>
        /// supplies the provider-specific connection.
        /// Each provider has its own DbConnection type (Microsoft.Data.SqlClient,
        /// MySqlConnector, Npgsql, Oracle.ManagedDataAccess), so this builds the right one.
        /// </summary>
        public static DbConnection CreateConnection(BiConnection c, string database = null)
        {
            // Anything not recognized as PostgreSQL, Oracle or MySQL falls back to a SQL Server
            // connection, including a null technology. The connection is returned unopened, and
            // the caller disposes it.
            if (IsPostgres(c.Technology)) return new NpgsqlConnection(BuildPostgresCs(c, database));
            if (IsOracle(c.Technology)) return new OracleConnection(BuildOracleCs(c, database));
            if (IsMySql(c.Technology)) return new MySqlConnection(BuildMySqlCs(c, database));
            return new SqlConnection(BuildSqlServerCs(c, database));
        }

        /// <summary>Creates a provider-correct parameter for the command's provider.</summary>
        private static DbParameter CreateParameter(DbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // Only DateTime values get an explicit DbType; other values keep whatever type the
            // provider infers. A null value is sent as DBNull.Value, which is how ADO.NET
            // represents SQL NULL.
            if (value is DateTime) p.DbType = DbType.DateTime;
            p.Value = value ?? DBNull.Value;
            return p;
        }

        /// <summary>
        /// Executes one widget's resolved SQL and returns a grid-shaped result.
        /// <paramref name="limit"/> caps the number of rows returned to the
        /// browser; <see cref="BiExecResult.Truncated"/> is set when the true
        /// result had more rows than that.
        ///
        /// Values are converted to something Json-serializable (DBNull → null,
        /// DateTime → ISO 8601, byte[] → hex string) — not returned raw.
        /// </summary>
        public async Task<BiExecResult> ExecuteAsync(BiConnection conn, string sql,
            IDictionary<string, object> parameters, int limit, CancellationToken ct = default)
        {
            var result = new BiExecResult();
            // Blank or whitespace-only SQL returns an error result without opening any connection.
            if (string.IsNullOrWhiteSpace(sql))
            {
                result.ErrorMessage = "This widget has no SQL query yet.";
                return result;
            }
            // A zero or negative limit means the configured default is used.
            if (limit <= 0) limit = _config.DefaultRowLimit;

            // Oracle's named binds are ":name", not "@name"; the query is stored in
            // the "@Name" form and converted at execution time only.
            var execSql = IsOracle(conn.Technology) ? BiSqlTokenizer.ToOracleMarkers(sql) : sql;
            // Parameter keys are expected bare and are bound as marker plus key. For example, key
            // "Region" becomes "@Region", or ":Region" on Oracle.
            var marker = IsOracle(conn.Technology) ? ":" : "@";

            try
            {
                // No database is passed, so the connection's DefaultDatabase, or each provider's
                // fallback, applies.
                await using var cn = CreateConnection(conn);
                await cn.OpenAsync(ct);

                await using var cmd = cn.CreateCommand();
                cmd.CommandText = execSql;
                cmd.CommandTimeout = await _config.CommandTimeoutSecondsAsync();
                if (parameters != null)
                    foreach (var kv in parameters)
                        cmd.Parameters.Add(CreateParameter(cmd, marker + kv.Key, kv.Value));

                await using var rdr = await cmd.ExecuteReaderAsync(ct);

                // Walk past any non-row-set leading result (e.g. a SET statement)
                // to reach the first real one.
                while (rdr.FieldCount == 0 && await rdr.NextResultAsync(ct)) { }

                // Column names come from the first result set that has fields; later result sets
                // are never read. If no result set has fields, Columns and Rows stay empty.
                for (var i = 0; i < rdr.FieldCount; i++)
                    result.Columns.Add(rdr.GetName(i));

                var count = 0;
                while (await rdr.ReadAsync(ct))
                {
                    // The cap is checked after a successful read, so one row past the limit is
                    // fetched to learn that more exist. With limit 100 and 250 rows, 100 rows are
                    // kept, the 101st read sets Truncated and RowCap, and reading stops. Exactly
                    // 100 rows leaves Truncated false.
                    if (count >= limit)
                    {
                        result.Truncated = true;
                        result.RowCap = limit;
                        break;
                    }
                    var row = new List<object>(rdr.FieldCount);
                    for (var i = 0; i < rdr.FieldCount; i++)
                        row.Add(FormatValue(rdr.IsDBNull(i) ? null : rdr.GetValue(i)));
                    result.Rows.Add(row);
                    count++;
                }

                if (result.Truncated)
                    result.Notice = $"Showing the first {limit:N0} rows.";
            }
            catch (Exception ex)
            {
                // Connect, command, read and cancellation failures all become just the message.
                // Any columns or rows read before the failure stay in the result.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        public static object FormatValue(object v)
        {
            // Both null and DBNull.Value map to null, so raw reader values can be passed in
            // directly.
            if (v == null || v == DBNull.Value) return null;
            // DateTimes are written in invariant culture to millisecond precision with no zone
            // suffix, so their Kind is not carried into the output.
            if (v is DateTime dt) return dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            // Byte arrays become "0x" plus uppercase hex, so bytes 0x0A, 0xFF give "0x0AFF". Other
            // types pass through unchanged, including DateTimeOffset.
            if (v is byte[] bytes) return "0x" + Convert.ToHexString(bytes);
            return v;
        }

        // ---- Dispatch ------------------------------------------------------
        /// <summary>
        /// Connection test: open the connection and report what came back (for SQL
        /// Server, also the number of online databases). Never throws — a failure
        /// is folded into the result the same way <see cref="ExecuteAsync"/> folds
        /// theirs.
        /// </summary>
        public async Task<BiConnectionTestResult> TestAsync(BiConnection c)
        {
            try
            {
                // SQL Server connections are opened and also asked for their online-database
                // count, with a 30-second timeout. Every other technology only has to open.
                if (IsSqlServer(c.Technology))
                {
                    await using var cn = new SqlConnection(BuildSqlServerCs(c, null));
                    await cn.OpenAsync();
                    await using var cmd = cn.CreateCommand();
                    cmd.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE state_desc='ONLINE'";
                    cmd.CommandTimeout = 30;
                    var dbCount = await cmd.ExecuteScalarAsync();
                    return new BiConnectionTestResult { Ok = true, Message = $"Connected. {dbCount} online database(s)." };
                }
                await using (var cn = CreateConnection(c))
                {
                    await cn.OpenAsync();
                    return new BiConnectionTestResult { Ok = true, Message = "Connected successfully." };
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                // Appending the inner exception's message keeps the underlying cause when a
                // provider wraps another error, giving "outer — inner".
                if (ex.InnerException != null) msg += " — " + ex.InnerException.Message;
                return new BiConnectionTestResult { Ok = false, Message = msg };
            }
        }

        /// <summary>
        /// Every database on this connection's server, for the tile form's "database"
        /// picker.
        /// </summary>
        public async Task<List<string>> ListDatabasesAsync(BiConnection c)
        {
            // Nothing is caught here, unlike TestAsync, so connection and query errors propagate
            // to the caller.
            var names = new List<string>();
            // An unrecognized technology reaches the final MySQL branch here, not the SQL Server
            // fallback that CreateConnection uses.
            if (IsSqlServer(c.Technology))
            {
                await using var cn = new SqlConnection(BuildSqlServerCs(c, null));
                await cn.OpenAsync();
                await using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT name FROM sys.databases WHERE state_desc='ONLINE' ORDER BY name";
                cmd.CommandTimeout = 30;
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) names.Add(Convert.ToString(rdr[0]) ?? "");
            }
            else if (IsPostgres(c.Technology))
            {
                // Always connects to the "postgres" database whatever DefaultDatabase holds, and
                // the query leaves out template databases.
                await using var cn = new NpgsqlConnection(BuildPostgresCs(c, "postgres"));
                await cn.OpenAsync();
                await using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT datname FROM pg_database WHERE datistemplate=false ORDER BY datname";
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) names.Add(Convert.ToString(rdr[0]) ?? "");
            }
            else if (IsOracle(c.Technology))
            {
                // For Oracle, the list is the user names from all_users rather than databases.
                await using var cn = (OracleConnection)CreateConnection(c, null);
                await cn.OpenAsync();
                await using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT username FROM all_users ORDER BY username";
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) names.Add(Convert.ToString(rdr[0]) ?? "");
            }
            else
            {
                // SHOW DATABASES returns only the databases this login is allowed to see.
                await using var cn = new MySqlConnection(BuildMySqlCs(c, null));
                await cn.OpenAsync();
                await using var cmd = cn.CreateCommand();
                cmd.CommandText = "SHOW DATABASES";
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync()) names.Add(Convert.ToString(rdr[0]) ?? "");
            }
            return names;
        }
    }
}
