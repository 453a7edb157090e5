/*
 * Builds connection strings for a monitored target server from one row of
 * dbo.sqlp_wta_Monitored_Servers in the repository database. LoadById reads an active row into the
 * properties; BuildConnectionStringForEngine then dispatches on EngineType to a builder for SQL
 * Server (via SqlConnectionStringBuilder), PostgreSQL, MySQL or Oracle. Each builder passes the
 * stored password through CryptoHelper.Decrypt, applies a port fallback and translates the SslMode
 * text (None, Required, VerifyCA, Preferred, compared case-insensitively) into that engine's TLS
 * settings. Column-presence helpers let the loader tolerate a table without the Port, TimeZoneId
 * or SslMode columns.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SQLTaskRunConsoleApp.Shared
{
    /// <summary>
    /// Wraps a row in dbo.sqlp_wta_Monitored_Servers (repository DB) plus the target
    /// connection strings built from it. Target may be SQL Server, PostgreSQL, MySQL
    /// or Oracle.
    /// </summary>
    public class MonitoredServer
    {
        /// <summary>
        /// Only AUTH_WINDOWS is tested explicitly, so any other AuthType value, including 0, takes
        /// the SQL login path.
        /// </summary>
        public const byte AUTH_SQL = 1;
        public const byte AUTH_WINDOWS = 2;

        /// <summary>
        /// EngineType is matched exactly against these constants in BuildConnectionStringForEngine;
        /// null, empty or unrecognised text falls to the SQL Server builder.
        /// </summary>
        public const string ENGINE_SQLSERVER = "SqlServer";
        public const string ENGINE_POSTGRES  = "PostgreSQL";
        public const string ENGINE_MYSQL     = "MySQL";
        public const string ENGINE_ORACLE    = "Oracle";

        public long ServerId { get; set; }
        public string FriendlyName { get; set; }
        public string HostName { get; set; }
        public string DefaultDatabase { get; set; }
        public byte AuthType { get; set; }                 // 1 = SQL, 2 = Windows
        public string LoginName { get; set; }
        public string EncryptedPassword { get; set; }
        public int SampleIntervalMs { get; set; }

        /// <summary>
        /// HostName goes into DataSource unchanged and Port is not consulted; an empty
        /// DefaultDatabase falls back to master.
        /// </summary>
        public string BuildTargetConnectionString(int connectTimeoutSeconds)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = HostName,
                InitialCatalog = string.IsNullOrEmpty(DefaultDatabase) ? "master" : DefaultDatabase,
                ConnectTimeout = connectTimeoutSeconds,
                ApplicationName = "SQLPlanner.Collector",
                Pooling = true
            };

            // Windows authentication sets no user or password, so the connection runs under the
            // process's Windows identity.
            if (AuthType == AUTH_WINDOWS)
            {
                b.IntegratedSecurity = true;
            }
            else
            {
                b.IntegratedSecurity = false;
                b.UserID = LoginName;
                // Unlike DecryptPassword, this calls CryptoHelper.Decrypt even when
                // EncryptedPassword is null or empty.
                b.Password = CryptoHelper.Decrypt(EncryptedPassword);
            }

            // SslMode is a property declared further down; null or empty counts as None.
            ApplySqlServerTls(b, SslMode, HostName);

            return b.ConnectionString;
        }

        /// <summary>
        /// Example: host "x.database.windows.net" with SslMode null is promoted to Required, giving
        /// Encrypt=true and TrustServerCertificate=false; the same null on host "sqlhost" leaves
        /// both flags untouched.
        /// </summary>
        internal static void ApplySqlServerTls(SqlConnectionStringBuilder b, string sslMode, string host)
        {
            string mode = string.IsNullOrEmpty(sslMode) ? "None" : sslMode.Trim();
            bool isAzure = LooksLikeAzureSqlEndpoint(host);

            // Only None (including null or empty) is promoted on Azure hosts; an unrecognised mode
            // there still reaches the default branch and sets nothing.
            if (isAzure && mode.Equals("None", StringComparison.OrdinalIgnoreCase))
                mode = "Required";

            switch (mode.ToLowerInvariant())
            {
                case "required":
                    b.Encrypt = true;
                    // Required trusts any server certificate except on Azure hosts, where the
                    // certificate is validated.
                    b.TrustServerCertificate = !isAzure;
                    break;
                case "verifyca":
                    b.Encrypt = true;
                    b.TrustServerCertificate = false;
                    break;
                case "preferred":
                    b.Encrypt = true;
                    b.TrustServerCertificate = true;
                    break;
                // None and unrecognised modes leave Encrypt and TrustServerCertificate at whatever
                // the builder already holds.
                default:
                    break;
            }
        }

        /// <summary>
        /// True when the host names an Azure SQL endpoint.
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        internal static bool LooksLikeAzureSqlEndpoint(string host)
        {
            // Substring match after trimming and lowercasing, so "srv.database.windows.net,1433"
            // also matches; null or empty is never Azure.
            if (string.IsNullOrEmpty(host)) return false;
            string h = host.Trim().ToLowerInvariant();
            return h.Contains(".database.windows.net")
                || h.Contains(".database.chinacloudapi.cn")
                || h.Contains(".database.usgovcloudapi.net")
                || h.Contains(".database.cloudapi.de")
                || h.Contains(".sql.azuresynapse.net");
        }

        /// <summary>
        /// Port, TimeZoneId and SslMode stay null when the repository table lacks those columns;
        /// TimeZoneId is not read by any builder here.
        /// </summary>
        public string EngineType { get; set; }
        public int? Port { get; set; }
        public string TimeZoneId { get; set; }
        public string SslMode { get; set; }

        /// <summary>
        /// Returns "" for a missing password without calling the decryptor, so the non-SQL Server
        /// builders emit an empty Password or Pwd value.
        /// </summary>
        private string DecryptPassword()
        {
            return string.IsNullOrEmpty(EncryptedPassword) ? "" : CryptoHelper.Decrypt(EncryptedPassword);
        }

        /// <summary>
        /// Example: secret is returned unchanged; p;ss comes back wrapped in double quotes; a"b
        /// becomes "a""b" with the inner quote doubled.
        /// </summary>
        private static string QuoteConnValue(string value)
        {
            value = value ?? "";
            // A plain value stays bare; one with ; ' " = or edge spaces is double-quoted, "" inside.
            if (value.IndexOfAny(new[] { ';', '\'', '"', '=' }) < 0 && value.Trim() == value)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Null, zero or negative Port falls back, e.g. Port=0 with fallback 5432 yields 5432.
        /// </summary>
        private int PortOr(int fallback)
        {
            return (Port.HasValue && Port.Value > 0) ? Port.Value : fallback;
        }

        public string BuildPostgresConnectionString(int timeoutSeconds)
        {
            return BuildPostgresConnectionString(timeoutSeconds, null);
        }

        /// <summary>
        /// Database choice is a non-empty databaseOverride, else DefaultDatabase, else postgres.
        /// Placeholder {5} appears twice, so connect and command timeouts are the same number of
        /// seconds; only the password goes through QuoteConnValue.
        /// </summary>
        public string BuildPostgresConnectionString(int timeoutSeconds, string databaseOverride)
        {
            string db = !string.IsNullOrEmpty(databaseOverride)
                ? databaseOverride
                : (string.IsNullOrEmpty(DefaultDatabase) ? "postgres" : DefaultDatabase);
            return string.Format(
                "Host={0};Port={1};Database={2};Username={3};Password={4};Timeout={5};CommandTimeout={5};{6}Pooling=true;",
                HostName, PortOr(5432), db, LoginName, QuoteConnValue(DecryptPassword()), timeoutSeconds,
                PostgresSslClause(SslMode));
        }

        /// <summary>
        /// SSL mode -> Npgsql connection-string clause. "None" and unknown values
        /// map to SSL Mode=Disable.
        /// </summary>
        public static string PostgresSslClause(string sslMode)
        {
            // Input is trimmed and lowercased first, so " VerifyCA " matches; Required and
            // Preferred trust any server certificate, VerifyCA does not.
            switch ((string.IsNullOrEmpty(sslMode) ? "None" : sslMode.Trim()).ToLowerInvariant())
            {
                case "required":  return "SSL Mode=Require;Trust Server Certificate=true;";
                case "verifyca":  return "SSL Mode=VerifyCA;";
                case "preferred": return "SSL Mode=Prefer;Trust Server Certificate=true;";
                default:          return "SSL Mode=Disable;";
            }
        }

        public string BuildMySqlConnectionString(int timeoutSeconds)
        {
            // With no DefaultDatabase the connection opens information_schema; the port falls back
            // to 3306 and the SSL clause sits before AllowPublicKeyRetrieval.
            string db = string.IsNullOrEmpty(DefaultDatabase) ? "information_schema" : DefaultDatabase;
            return string.Format(
                "Server={0};Port={1};Database={2};Uid={3};Pwd={4};Connection Timeout={5};{6}AllowPublicKeyRetrieval=true;Pooling=true;",
                HostName, PortOr(3306), db, LoginName, QuoteConnValue(DecryptPassword()), timeoutSeconds, MySqlSslClause(SslMode));
        }

        /// <summary>
        /// SSL mode -> MySQL Connector/NET connection-string clause (TLS 1.2).
        /// </summary>
        public static string MySqlSslClause(string sslMode)
        {
            // Same normalisation as PostgresSslClause; TlsVersion is pinned only when encryption
            // is requested.
            switch ((string.IsNullOrEmpty(sslMode) ? "None" : sslMode.Trim()).ToLowerInvariant())
            {
                case "required":  return "SslMode=Required;TlsVersion=TLS 1.2;";
                case "verifyca":  return "SslMode=VerifyCA;TlsVersion=TLS 1.2;";
                case "preferred": return "SslMode=Preferred;TlsVersion=TLS 1.2;";
                default:          return "SslMode=None;";
            }
        }

        public string BuildOracleConnectionString(int timeoutSeconds)
        {
            // The data source is built first because it may be a passed-through descriptor or a
            // generated one; only the password is quoted.
            string ds = BuildOracleDataSource();
            return string.Format("User Id={0};Password={1};Data Source={2};Connection Timeout={3};",
                LoginName, QuoteConnValue(DecryptPassword()), ds, timeoutSeconds);
        }

        /// <summary>
        /// Oracle Data Source tolerant of three inputs: a bare host (HostName + Port +
        /// Default DB as service name, or "SID:"/"SERVICE:" prefixed), EZ Connect
        /// ("host:1521/svc" or "host/svc"), or a full "(DESCRIPTION=...)" descriptor
        /// passed through verbatim. Missing port/db resolve to 1521 and service xe.
        /// </summary>
        private string BuildOracleDataSource()
        {
            // A null HostName is treated as empty, which then reaches the descriptor builder with
            // an empty HOST.
            string host = (HostName ?? "").Trim();
            if (host.StartsWith("(") && host.ToUpperInvariant().Contains("DESCRIPTION"))
                return host;    // full descriptor: trust it, never wrap again
            // Any host containing / or ( is returned unchanged, so Port, DefaultDatabase and
            // SslMode have no effect for it.
            if (host.Contains("/") || host.Contains("("))
                return host;    // EZ Connect form: host:port/service

            string dflt = (DefaultDatabase ?? "").Trim();
            string connectData;
            // Example: DefaultDatabase "SID:ORCL" gives (SID=ORCL); "SERVICE:pdb1" and plain
            // "pdb1" both give (SERVICE_NAME=pdb1); empty gives (SERVICE_NAME=xe).
            if (dflt.StartsWith("SID:", StringComparison.OrdinalIgnoreCase))
                connectData = "(SID=" + dflt.Substring(4).Trim() + ")";
            else if (dflt.StartsWith("SERVICE:", StringComparison.OrdinalIgnoreCase))
                connectData = "(SERVICE_NAME=" + dflt.Substring(8).Trim() + ")";
            else if (!string.IsNullOrEmpty(dflt))
                connectData = "(SERVICE_NAME=" + dflt + ")";
            else
                connectData = "(SERVICE_NAME=xe)";

            // TCPS for Required / VerifyCA, plain TCP otherwise.
            string mode = string.IsNullOrEmpty(SslMode) ? "None" : SslMode.Trim();
            // Preferred maps to plain TCP here, whereas the other engines turn encryption on for
            // it.
            string transport = mode.Equals("Required", StringComparison.OrdinalIgnoreCase)
                || mode.Equals("VerifyCA", StringComparison.OrdinalIgnoreCase) ? "TCPS" : "TCP";
            // Example: host dbhost, Port null, SslMode Required yields
            // (DESCRIPTION=(ADDRESS=(PROTOCOL=TCPS)(HOST=dbhost)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=xe))).
            return string.Format("(DESCRIPTION=(ADDRESS=(PROTOCOL={0})(HOST={1})(PORT={2}))(CONNECT_DATA={3}))",
                transport, host, PortOr(1521), connectData);
        }

        /// <summary>
        /// Connection string for this server's own engine.
        /// </summary>
        /// <param name="timeoutSeconds"></param>
        /// <returns></returns>
        public string BuildConnectionStringForEngine(int timeoutSeconds)
        {
            // The match is case-sensitive, so "postgresql" falls to the SQL Server builder rather
            // than the PostgreSQL one.
            switch (string.IsNullOrEmpty(EngineType) ? ENGINE_SQLSERVER : EngineType)
            {
                case ENGINE_POSTGRES: return BuildPostgresConnectionString(timeoutSeconds);
                case ENGINE_MYSQL:    return BuildMySqlConnectionString(timeoutSeconds);
                case ENGINE_ORACLE:   return BuildOracleConnectionString(timeoutSeconds);
                default:              return BuildTargetConnectionString(timeoutSeconds);
            }
        }

        /// <summary>
        /// Returns null when no row has this ServerId with IsActive = 1. ServerId and
        /// SampleIntervalMs are cast directly, so those columns must be present and non-null;
        /// fields read with as string become null on DBNull.
        /// </summary>
        public static MonitoredServer LoadById(long serverId, string repositoryConnectionString)
        {
            using (var conn = new SqlConnection(repositoryConnectionString))
            using (var cmd = new SqlCommand("SELECT * FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id AND IsActive = 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    // Only the first matching row is read.
                    if (!r.Read()) return null;
                    return new MonitoredServer
                    {
                        ServerId = (long)r["ServerId"],
                        FriendlyName = r["FriendlyName"] as string,
                        HostName = r["HostName"] as string,
                        DefaultDatabase = r["DefaultDatabase"] as string,
                        AuthType = Convert.ToByte(r["AuthType"]),
                        LoginName = r["LoginName"] as string,
                        EncryptedPassword = r["EncryptedPassword"] as string,
                        SampleIntervalMs = (int)r["SampleIntervalMs"],
                        EngineType = r["EngineType"] as string,
                        Port = ColIsNull(r, "Port") ? (int?)null : Convert.ToInt32(r["Port"]),
                        TimeZoneId = ColString(r, "TimeZoneId"),
                        SslMode = ColString(r, "SslMode")
                    };
                }
            }
        }

        /// <summary>
        /// Column-presence checks so SELECTs against a repository that lacks a column
        /// degrade to NULL/default instead of raising "Invalid column name".
        /// </summary>
        private static bool HasColumn(IDataRecord r, string name)
        {
            // Linear, case-insensitive scan of the column names; every optional-column read
            // rescans all fields.
            for (int i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static bool ColIsNull(IDataRecord r, string name)
        {
            // An absent column counts as NULL.
            return !HasColumn(r, name) || r[name] == DBNull.Value;
        }

        private static string ColString(IDataRecord r, string name)
        {
            // An absent column or DBNull yields null, and so does a non-string value through the
            // as cast.
            return (HasColumn(r, name) && r[name] != DBNull.Value) ? r[name] as string : null;
        }
    }
}
