/*
 * Connects to a target server as an administrator and creates a monitoring account with read-only
 * grants. The statements are chosen by Engine, Hosting and the PlanCapture and JobHistory flags.
 * The caller sets the properties and calls Execute, which dispatches to one per-engine method.
 * Each method opens its own connection and runs its statements in a fixed order, with no
 * transaction, so a failure leaves the earlier statements in effect.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Creates the read-only monitoring user on a target server with an admin login: the same
    /// rights the Provision Monitoring User page scripts, per engine and hosting. Names and
    /// passwords go in as parameters and are quoted by the server (QUOTENAME, format %I/%L, QUOTE,
    /// DBMS_ASSERT), never pasted into the text.
    /// </summary>
    public class MonitoringUserProvisioner
    {
        /// <summary>
        /// Execute matches this exactly and case-sensitively ("PostgreSQL", "MySQL"). Any other
        /// value throws NotSupportedException.
        /// </summary>
        public string Engine { get; set; } = "SqlServer";
        /// <summary>
        /// Only "azuredb" changes behaviour, and only on SQL Server.
        /// </summary>
        public string Hosting { get; set; } = "onprem";
        public string AdminHost { get; set; } = "";
        /// <summary>0 means the engine's default port.</summary>
        public int AdminPort { get; set; }
        /// <summary>
        /// The default is "master" on SQL Server and "postgres" on PostgreSQL. On MySQL no database
        /// is selected when this is empty. On Oracle it is the service name.
        /// </summary>
        public string AdminDb { get; set; } = "";
        public string AdminUser { get; set; } = "";
        public string AdminPassword { get; set; } = "";
        /// <summary>None, Required, VerifyCA or Preferred, as the page's SSL list offers them.</summary>
        public string SslMode { get; set; } = "None";
        public string NewUser { get; set; } = "";
        public string NewPassword { get; set; } = "";
        /// <summary>
        /// Only SQL Server reads this. It creates a login FROM WINDOWS, or on azuredb a user FROM
        /// EXTERNAL PROVIDER, and NewPassword is not used.
        /// </summary>
        public bool WindowsAuth { get; set; }
        /// <summary>
        /// This adds a broad read grant on PostgreSQL, MySQL and Oracle. SQL Server ignores it.
        /// </summary>
        public bool PlanCapture { get; set; }
        /// <summary>
        /// This is read only on SQL Server outside azuredb, where it adds an msdb user for job
        /// history.
        /// </summary>
        public bool JobHistory { get; set; }

        /// <summary>Throws on the first statement that fails; the message says what was refused.</summary>
        public void Execute()
        {
            switch (Engine)
            {
                case "SqlServer":  ExecuteSqlServer(); break;
                case "PostgreSQL": ExecutePostgres(); break;
                case "MySQL":      ExecuteMySql(); break;
                case "Oracle":     ExecuteOracle(); break;
                default: throw new NotSupportedException("Unknown database engine '" + Engine + "'.");
            }
        }

        // ------------------------------------------------------------------
        // SQL Server
        // ------------------------------------------------------------------

        private void ExecuteSqlServer()
        {
            // The port is appended with a comma, as SQL Server expects, so host "db1" with port
            // 1433 gives "db1,1433". Encrypt is Mandatory only for "Required"; VerifyCA and
            // Preferred fall to Optional, and the certificate is always trusted.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = AdminPort > 0 ? AdminHost + "," + AdminPort : AdminHost,
                InitialCatalog = string.IsNullOrEmpty(AdminDb) ? "master" : AdminDb,
                UserID = AdminUser,
                Password = AdminPassword,
                ConnectTimeout = 30,
                TrustServerCertificate = true,
                Encrypt = SslMode == "Required" ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional
            };
            using var cn = new SqlConnection(b.ConnectionString);
            cn.Open();

            // The Azure branch returns before any server-level statement, so no login is created
            // and the grants apply only to the database connected to.
            if (Hosting == "azuredb")
            {
                // Azure SQL Database: a contained user in the database connected to.
                RunSql(cn, WindowsAuth
                    ? "N'CREATE USER ' + QUOTENAME(@u) + N' FROM EXTERNAL PROVIDER;'"
                    : "N'CREATE USER ' + QUOTENAME(@u) + N' WITH PASSWORD = ' + QUOTENAME(@p, '''') + N';'");
                RunSql(cn, "N'GRANT VIEW DATABASE STATE TO ' + QUOTENAME(@u) + N';'");
                RunSql(cn, "N'GRANT VIEW DEFINITION TO ' + QUOTENAME(@u) + N';'");
                return;
            }

            // The login is created first, because every grant that follows names it.
            RunSql(cn, WindowsAuth
                ? "N'CREATE LOGIN ' + QUOTENAME(@u) + N' FROM WINDOWS;'"
                : "N'CREATE LOGIN ' + QUOTENAME(@u) + N' WITH PASSWORD = ' + QUOTENAME(@p, '''') + N';'");
            RunSql(cn, "N'GRANT CONNECT SQL TO ' + QUOTENAME(@u) + N';'");
            RunSql(cn, "N'GRANT VIEW SERVER STATE TO ' + QUOTENAME(@u) + N';'");
            RunSql(cn, "N'GRANT VIEW ANY DEFINITION TO ' + QUOTENAME(@u) + N';'");
            RunSql(cn, "N'GRANT VIEW ANY DATABASE TO ' + QUOTENAME(@u) + N';'");

            if (JobHistory)
            {
                // The whole batch runs inside one EXEC, so its USE msdb applies only there. The
                // user, role membership and grants all land in msdb, and the connection stays in
                // its database.
                RunSql(cn, "N'USE msdb; CREATE USER ' + QUOTENAME(@u) + N' FOR LOGIN ' + QUOTENAME(@u) + N'; " +
                           "ALTER ROLE SQLAgentReaderRole ADD MEMBER ' + QUOTENAME(@u) + N'; " +
                           "GRANT SELECT ON dbo.sysjobs TO ' + QUOTENAME(@u) + N'; " +
                           "GRANT SELECT ON dbo.sysjobhistory TO ' + QUOTENAME(@u) + N'; " +
                           "GRANT EXECUTE ON dbo.agent_datetime TO ' + QUOTENAME(@u) + N';'");
            }
        }

        /// <summary>Builds the statement on the server from the parameters, then runs it.</summary>
        private void RunSql(SqlConnection cn, string statementExpression)
        {
            // The server evaluates the expression into @s, and EXEC runs that text. QUOTENAME(@p,
            // '''') wraps the password in single quotes and doubles any quote inside it. @u and @p
            // are bound on every call, even when the expression uses only @u.
            using var cmd = new SqlCommand("DECLARE @s nvarchar(max) = " + statementExpression + "; EXEC (@s);", cn) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@u", NewUser);
            cmd.Parameters.AddWithValue("@p", NewPassword);
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------
        // PostgreSQL
        // ------------------------------------------------------------------

        private void ExecutePostgres()
        {
            var b = new NpgsqlConnectionStringBuilder
            {
                Host = AdminHost,
                Port = AdminPort > 0 ? AdminPort : 5432,
                Database = string.IsNullOrEmpty(AdminDb) ? "postgres" : AdminDb,
                Username = AdminUser,
                Password = AdminPassword,
                Timeout = 30,
                SslMode = SslMode switch
                {
                    "Required"  => Npgsql.SslMode.Require,
                    "VerifyCA"  => Npgsql.SslMode.VerifyCA,
                    "Preferred" => Npgsql.SslMode.Prefer,
                    _           => Npgsql.SslMode.Disable
                }
            };
            using var cn = new NpgsqlConnection(b.ConnectionString);
            cn.Open();

            // The role is created first, because the grants after it name it.
            RunPostgres(cn, "format('CREATE ROLE %I LOGIN PASSWORD %L', @u, @p)");
            RunPostgres(cn, "format('GRANT pg_monitor TO %I', @u)");
            // current_database() is the database connected to, which is AdminDb or "postgres".
            RunPostgres(cn, "format('GRANT CONNECT ON DATABASE %I TO %I', current_database(), @u)");
            if (PlanCapture)
                RunPostgres(cn, "format('GRANT pg_read_all_data TO %I', @u)");
            // This runs after the role exists. IF NOT EXISTS makes it do nothing when the
            // extension is already installed.
            using (var ext = new NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS pg_stat_statements", cn))
                ext.ExecuteNonQuery();
        }

        private void RunPostgres(NpgsqlConnection cn, string formatExpression)
        {
            string statement;
            using (var build = new NpgsqlCommand("SELECT " + formatExpression, cn))
            {
                build.Parameters.AddWithValue("u", NewUser);
                build.Parameters.AddWithValue("p", NewPassword);
                statement = (string)build.ExecuteScalar()!;
            }
            using var cmd = new NpgsqlCommand(statement, cn);
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------
        // MySQL
        // ------------------------------------------------------------------

        private void ExecuteMySql()
        {
            var b = new MySqlConnectionStringBuilder
            {
                Server = AdminHost,
                Port = (uint)(AdminPort > 0 ? AdminPort : 3306),
                UserID = AdminUser,
                Password = AdminPassword,
                ConnectionTimeout = 30,
                SslMode = SslMode switch
                {
                    "Required"  => MySqlSslMode.Required,
                    "VerifyCA"  => MySqlSslMode.VerifyCA,
                    "Preferred" => MySqlSslMode.Preferred,
                    _           => MySqlSslMode.None
                },
                AllowPublicKeyRetrieval = true,
                // @prov_sql is a session variable, not a command parameter.
                AllowUserVariables = true
            };
            if (!string.IsNullOrEmpty(AdminDb)) b.Database = AdminDb;
            using var cn = new MySqlConnection(b.ConnectionString);
            cn.Open();

            // The account is created for host '%', so it may connect from any host. QUOTE turns @u
            // and @p into quoted string literals.
            RunMySql(cn, "CONCAT('CREATE USER ', QUOTE(@u), '@''%'' IDENTIFIED BY ', QUOTE(@p))");
            RunMySql(cn, "CONCAT('GRANT PROCESS ON *.* TO ', QUOTE(@u), '@''%''')");
            RunMySql(cn, "CONCAT('GRANT SELECT ON performance_schema.* TO ', QUOTE(@u), '@''%''')");
            RunMySql(cn, "CONCAT('GRANT SELECT ON sys.* TO ', QUOTE(@u), '@''%''')");
            if (PlanCapture)
                RunMySql(cn, "CONCAT('GRANT SELECT ON *.* TO ', QUOTE(@u), '@''%''')");
            // FLUSH PRIVILEGES runs once, after all grants.
            using (var flush = new MySqlCommand("FLUSH PRIVILEGES", cn))
                flush.ExecuteNonQuery();
        }

        /// <summary>Builds the statement with QUOTE() from the parameters and runs it as a prepared statement.</summary>
        private void RunMySql(MySqlConnection cn, string statementExpression)
        {
            // Four statements run in one command. SET evaluates the CONCAT into @prov_sql, PREPARE
            // compiles that text and EXECUTE runs it. DEALLOCATE releases prov_stmt so the next
            // call can prepare the same name again.
            using var cmd = new MySqlCommand("SET @prov_sql = " + statementExpression + "; PREPARE prov_stmt FROM @prov_sql; EXECUTE prov_stmt; DEALLOCATE PREPARE prov_stmt;", cn);
            cmd.Parameters.AddWithValue("@u", NewUser);
            cmd.Parameters.AddWithValue("@p", NewPassword);
            cmd.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------
        // Oracle
        // ------------------------------------------------------------------

        private void ExecuteOracle()
        {
            // AdminDb holds the service name; Required switches to TCPS.
            string dataSource = SslMode == "Required"
                ? "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCPS)(HOST=" + AdminHost + ")(PORT=" + (AdminPort > 0 ? AdminPort : 2484) + "))" +
                  "(CONNECT_DATA=(SERVICE_NAME=" + AdminDb + ")))"
                : AdminHost + ":" + (AdminPort > 0 ? AdminPort : 1521) + "/" + AdminDb;
            var b = new OracleConnectionStringBuilder
            {
                DataSource = dataSource,
                UserID = AdminUser,
                Password = AdminPassword,
                ConnectionTimeout = 30
            };
            using var cn = new OracleConnection(b.ConnectionString);
            cn.Open();

            // ENQUOTE_NAME(:p, FALSE) wraps the password in double quotes without upper-casing it,
            // so mixed case survives. The user name goes through the default, which upper-cases
            // unquoted names.
            RunOracle(cn, "'CREATE USER ' || DBMS_ASSERT.ENQUOTE_NAME(:u) || ' IDENTIFIED BY ' || DBMS_ASSERT.ENQUOTE_NAME(:p, FALSE)");
            RunOracle(cn, "'GRANT CREATE SESSION TO ' || DBMS_ASSERT.ENQUOTE_NAME(:u)");
            RunOracle(cn, "'GRANT SELECT_CATALOG_ROLE TO ' || DBMS_ASSERT.ENQUOTE_NAME(:u)");
            if (PlanCapture)
                RunOracle(cn, "'GRANT SELECT ANY TABLE TO ' || DBMS_ASSERT.ENQUOTE_NAME(:u)");
        }

        private void RunOracle(OracleConnection cn, string statementExpression)
        {
            // BindByName matches :u and :p by name. :p is added only when the expression contains
            // it, and among these statements only CREATE USER does.
            using var cmd = new OracleCommand("BEGIN EXECUTE IMMEDIATE " + statementExpression + "; END;", cn) { BindByName = true };
            cmd.Parameters.Add(new OracleParameter("u", NewUser));
            if (statementExpression.Contains(":p"))
                cmd.Parameters.Add(new OracleParameter("p", NewPassword));
            cmd.ExecuteNonQuery();
        }
    }
}
