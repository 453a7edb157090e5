/*
 * Stores saved report data sources in dbo.sqlp_bi_Connections and turns them into live
 * connections. List, Get and Save each open a short-lived SqlConnection from the
 * SQLPlanner_Compact_DB connection string and map rows through Read. Passwords are kept as
 * sqlp_bi_Crypto ciphertext and decrypted only when Get is asked to. Test and ListDatabases first
 * refill a blank password from the saved row, then branch on IsSqlServer. SQL Server goes straight
 * through SqlClient using sqlp_bi_QueryRunner.BuildSqlServerCs; other technologies go through
 * ProviderFactory after ToConnectionInfo. Resolve and ResolveList shape saved rows for provider
 * calls and pickers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using DatabaseManager.Core;
using DatabaseManager.Providers;

namespace DatabaseManager.Bi
{
    /// <summary>A connection a report widget can run its query against.</summary>
    public class sqlp_bi_Connection
    {
        public long   ConnectionId     { get; set; }
        public string Name             { get; set; }
        public string Technology       { get; set; }
        public string Host             { get; set; }
        /// <summary>
        /// Null when the stored port is missing, not a number, or zero or negative (see Read);
        /// BuildSqlServerCs then leaves the port out of the data source.
        /// </summary>
        public int?   Port             { get; set; }
        public string DefaultDatabase  { get; set; }
        public string AuthMode         { get; set; }   // Integrated | Sql
        public string Username         { get; set; }
        public string Password         { get; set; }   // only populated by Store.Get(id, includePassword:true)
        /// <summary>
        /// Read turns a NULL column into false; Save stores it as given and BuildSqlServerCs copies
        /// it to the Encrypt keyword.
        /// </summary>
        public bool   UseEncryption    { get; set; }
        public string Color            { get; set; }
        public bool   HasPassword      { get; set; }   // list view: saved but not exposed
    }

    public class sqlp_bi_TestResult
    {
        public bool   Ok { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// CRUD + connection building + live test for saved report data sources.
    /// SQL Server gets a direct SqlClient path (supports Windows/Integrated auth);
    /// everything else goes through ProviderFactory.GetProvider(ConnectionInfo).
    /// </summary>
    public static class sqlp_bi_ConnectionStore
    {
        /// <summary>
        /// Shared by the SELECTs in List and Get. Read looks every one of these columns up by name,
        /// EncryptedPassword included, so each name here must exist in the table.
        /// </summary>
        private const string COLS =
            "ConnectionId,Name,Technology,Host,Port,DefaultDatabase,AuthMode,Username,EncryptedPassword,UseEncryption,Color";

        /// <summary>
        /// Read again on every Open, so a missing entry makes each data call fail with this message
        /// rather than failing once at startup.
        /// </summary>
        private static string Cs
        {
            get
            {
                ConnectionStringSettings s = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (s == null) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found in web.config.");
                return s.ConnectionString;
            }
        }

        private static SqlConnection Open()
        {
            SqlConnection cn = new SqlConnection(Cs);
            cn.Open();
            return cn;
        }

        /// <summary>
        /// Treats both a .NET null and a database NULL as null, so Read needs only one kind of
        /// check per column.
        /// </summary>
        private static string Str(object v) { return v == null || v == DBNull.Value ? null : v.ToString(); }

        /// <summary>True when the technology string refers to Microsoft SQL Server (drives the SqlClient fast path + Windows/Integrated auth, which is SQL-Server only).</summary>
        public static bool IsSqlServer(string tech)
        {
            // Case-insensitive substring match on a null-safe copy: "Microsoft SQL Server" lowers
            // to "microsoft sql server" and matches "sql server", "MSSQL" matches "mssql", and
            // null becomes "" and returns false.
            string t = (tech ?? "").ToLowerInvariant();
            return t.Contains("sqlserver") || t.Contains("mssql") || t.Contains("sql server");
        }

        private static sqlp_bi_Connection Read(SqlDataReader r, bool includePassword)
        {
            sqlp_bi_Connection c = new sqlp_bi_Connection
            {
                ConnectionId    = Convert.ToInt64(r["ConnectionId"]),
                Name            = Str(r["Name"]),
                Technology      = Str(r["Technology"]),
                Host            = Str(r["Host"]),
                DefaultDatabase = Str(r["DefaultDatabase"]),
                AuthMode        = Str(r["AuthMode"]),
                Username        = Str(r["Username"]),
                UseEncryption   = r["UseEncryption"] != DBNull.Value && Convert.ToBoolean(r["UseEncryption"]),
                Color           = Str(r["Color"])
            };
            // The port is parsed from its string form so any numeric column type works. A value of
            // 0, a negative value or text leaves Port null instead of failing the read.
            if (r["Port"] != DBNull.Value)
            {
                int p;
                if (int.TryParse(Convert.ToString(r["Port"]), out p) && p > 0) c.Port = p;
            }
            string enc = Str(r["EncryptedPassword"]);
            // HasPassword is set from the ciphertext alone, so list views know a password exists
            // without it ever being decrypted.
            c.HasPassword = !string.IsNullOrEmpty(enc);
            if (includePassword && c.HasPassword)
            {
                // Any decryption failure, such as a changed key or malformed stored text, yields a
                // null Password rather than an exception, and HasPassword stays true.
                try { c.Password = sqlp_bi_Crypto.Decrypt(enc); } catch { c.Password = null; }
            }
            return c;
        }

        /// <summary>
        /// Reads with includePassword false, so listed items carry HasPassword but never a
        /// Password. Rows come back ordered by Name.
        /// </summary>
        public static List<sqlp_bi_Connection> List()
        {
            List<sqlp_bi_Connection> rows = new List<sqlp_bi_Connection>();
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT " + COLS + " FROM dbo.sqlp_bi_Connections ORDER BY Name";
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(Read(r, false));
            }
            return rows;
        }

        /// <summary>
        /// Returns null when no row has this id. Run, Resolve, Test and ListDatabases call it with
        /// includePassword true to get a usable login.
        /// </summary>
        public static sqlp_bi_Connection Get(long id, bool includePassword)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT " + COLS + " FROM dbo.sqlp_bi_Connections WHERE ConnectionId=@id";
                cmd.Parameters.AddWithValue("@id", id);
                using (SqlDataReader r = cmd.ExecuteReader())
                    if (r.Read()) return Read(r, includePassword);
            }
            return null;
        }

        /// <summary>Insert when ConnectionId==0, otherwise update. Blank Password on update keeps the existing one.</summary>
        public static long Save(sqlp_bi_Connection c, int userId)
        {
            // Checks run in this order and stop at the first failure, each with a user-facing
            // message; nothing touches the database until all pass.
            if (string.IsNullOrWhiteSpace(c.Name)) throw new Exception("Give the connection a name.");
            if (string.IsNullOrWhiteSpace(c.Host)) throw new Exception("Host is required.");
            if (string.IsNullOrWhiteSpace(c.Technology)) throw new Exception("Pick a database technology.");

            // Any AuthMode other than "Integrated" in some casing, null included, counts as
            // user/password and is written below as exactly "Sql".
            bool integrated = string.Equals(c.AuthMode, "Integrated", StringComparison.OrdinalIgnoreCase);
            if (integrated && !IsSqlServer(c.Technology))
                throw new Exception("Windows / Integrated authentication is only available for SQL Server.");
            if (!integrated && string.IsNullOrWhiteSpace(c.Username))
                throw new Exception("Username is required for user/password authentication.");

            // A blank Password leaves cipher null. On insert that stores NULL; on update
            // COALESCE(@pw, EncryptedPassword) keeps the ciphertext already saved.
            string cipher = null;
            if (!string.IsNullOrEmpty(c.Password)) cipher = sqlp_bi_Crypto.Encrypt(c.Password);

            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // ConnectionId 0 means a new row. Both statements end in a SELECT so ExecuteScalar
                // returns the id: the new one from SCOPE_IDENTITY, or the same id on update.
                if (c.ConnectionId == 0)
                {
                    cmd.CommandText =
                        "INSERT INTO dbo.sqlp_bi_Connections(Name,Technology,Host,Port,DefaultDatabase,AuthMode,Username,EncryptedPassword,UseEncryption,Color,OwnerAppUserId) " +
                        "VALUES(@n,@tech,@h,@p,@db,@auth,@u,@pw,@enc,@col,@owner); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
                    // The owning user is written only on insert; the UPDATE never changes it.
                    cmd.Parameters.AddWithValue("@owner", userId);
                }
                else
                {
                    cmd.CommandText =
                        "UPDATE dbo.sqlp_bi_Connections SET Name=@n,Technology=@tech,Host=@h,Port=@p,DefaultDatabase=@db,AuthMode=@auth,Username=@u," +
                        "EncryptedPassword=COALESCE(@pw,EncryptedPassword),UseEncryption=@enc,Color=@col,ModifiedUtc=SYSUTCDATETIME() WHERE ConnectionId=@id; SELECT CAST(@id AS BIGINT);";
                    cmd.Parameters.AddWithValue("@id", c.ConnectionId);
                }
                cmd.Parameters.AddWithValue("@pw", (object)cipher ?? DBNull.Value);
                // Only Name and Host are trimmed; Username and DefaultDatabase are stored exactly
                // as given, with null becoming a database NULL.
                cmd.Parameters.AddWithValue("@n", c.Name.Trim());
                cmd.Parameters.AddWithValue("@tech", c.Technology);
                cmd.Parameters.AddWithValue("@h", c.Host.Trim());
                cmd.Parameters.AddWithValue("@p", c.Port.HasValue ? (object)c.Port.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@db", (object)c.DefaultDatabase ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@auth", integrated ? "Integrated" : "Sql");
                cmd.Parameters.AddWithValue("@u", (object)c.Username ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@enc", c.UseEncryption);
                cmd.Parameters.AddWithValue("@col", (object)c.Color ?? DBNull.Value);

                try
                {
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
                catch (SqlException ex)
                {
                    // SQL Server raises 2627 and 2601 on duplicate keys in a unique constraint or
                    // unique index. Both are reported as a duplicate connection name; any other
                    // SQL error is rethrown unchanged.
                    if (ex.Number == 2627 || ex.Number == 2601)
                        throw new Exception("A connection named '" + c.Name + "' already exists.");
                    throw;
                }
            }
        }

        public static void Delete(long id)
        {
            using (SqlConnection cn = Open())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM dbo.sqlp_bi_Connections WHERE ConnectionId=@id";
                cmd.Parameters.AddWithValue("@id", id);
                // An id that matches no row deletes nothing and raises no error.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a saved connection onto the provider layer's ConnectionInfo. ServerId is 0, the
        /// connection's Name becomes ServerName and AuthMode is not passed on. Password is whatever
        /// the object holds, so a working login needs an object loaded with includePassword true.
        /// </summary>
        public static ConnectionInfo ToConnectionInfo(sqlp_bi_Connection c)
        {
            if (c == null) return null;
            return new ConnectionInfo
            {
                ServerId        = 0,
                Technology      = c.Technology,
                ServerName      = c.Name,
                Host            = c.Host,
                Port            = c.Port,
                Username        = c.Username,
                Password        = c.Password,
                DefaultDatabase = c.DefaultDatabase,
                UseEncryption   = c.UseEncryption,
                Color           = c.Color
            };
        }

        /// <summary>Load + decrypt a saved connection, shaped for ProviderFactory.</summary>
        public static ConnectionInfo Resolve(long connectionId)
        {
            // Yields null for an unknown id, because Get returns null and ToConnectionInfo passes
            // null through.
            sqlp_bi_Connection c = Get(connectionId, true);
            return ToConnectionInfo(c);
        }

        /// <summary>All saved connections as picker items, labelled with their technology.</summary>
        public static List<BiConnectionItem> ResolveList()
        {
            List<BiConnectionItem> list = new List<BiConnectionItem>();
            foreach (sqlp_bi_Connection c in List())
                list.Add(new BiConnectionItem { ConnectionId = c.ConnectionId, Name = c.Name + "  (" + c.Technology + ")" });
            return list;
        }

        /// <summary>
        /// Opens a real connection and runs a trivial query.
        /// If Password is blank (i.e. an edit dialog left it untouched) the saved, already-decrypted
        /// value is kept instead of being wiped before the test runs.
        /// SQL Server uses the direct SqlClient path; everything else builds via ProviderFactory.
        /// </summary>
        public static sqlp_bi_TestResult Test(sqlp_bi_Connection c)
        {
            try
            {
                // A new connection (id 0) has nothing to fall back on. For a saved one the
                // decrypted stored password is written into c itself, so the caller's object still
                // holds it after the test.
                if (string.IsNullOrEmpty(c.Password) && c.ConnectionId != 0)
                {
                    sqlp_bi_Connection saved = Get(c.ConnectionId, true);
                    if (saved != null) c.Password = saved.Password;
                }

                if (IsSqlServer(c.Technology))
                {
                    using (SqlConnection cn = new SqlConnection(sqlp_bi_QueryRunner.BuildSqlServerCs(c, null)))
                    {
                        cn.Open();
                        using (SqlCommand cmd = cn.CreateCommand())
                        {
                            // Counting online databases proves that both the login and a query
                            // work; the count is put into the success message.
                            cmd.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE state_desc='ONLINE'";
                            cmd.CommandTimeout = 30;
                            object o = cmd.ExecuteScalar();
                            return new sqlp_bi_TestResult { Ok = true, Message = "Connected. " + o + " online database(s)." };
                        }
                    }
                }
                // Only reached for non-SQL Server technologies; success means GetDatabases
                // returned, and a null list is reported as 0.
                var provider = ProviderFactory.GetProvider(ToConnectionInfo(c));
                var dbs = provider.GetDatabases();
                return new sqlp_bi_TestResult { Ok = true, Message = "Connected. " + (dbs == null ? 0 : dbs.Count) + " database(s)/schema(s) visible." };
            }
            catch (Exception ex)
            {
                // Every failure becomes Ok=false, including one while loading the saved password.
                // The inner exception's message is appended after a dash when there is one.
                string msg = ex.Message;
                if (ex.InnerException != null) msg += " — " + ex.InnerException.Message;
                return new sqlp_bi_TestResult { Ok = false, Message = msg };
            }
        }

        /// <summary>Database / schema names visible through a connection.</summary>
        public static List<string> ListDatabases(sqlp_bi_Connection c)
        {
            // Uses the same blank-password refill as Test but has no catch, so connection and
            // query errors reach the caller.
            if (string.IsNullOrEmpty(c.Password) && c.ConnectionId != 0)
            {
                sqlp_bi_Connection saved = Get(c.ConnectionId, true);
                if (saved != null) c.Password = saved.Password;
            }

            List<string> names = new List<string>();
            if (IsSqlServer(c.Technology))
            {
                using (SqlConnection cn = new SqlConnection(sqlp_bi_QueryRunner.BuildSqlServerCs(c, null)))
                {
                    cn.Open();
                    using (SqlCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sys.databases WHERE state_desc='ONLINE' ORDER BY name";
                        cmd.CommandTimeout = 30;
                        using (SqlDataReader r = cmd.ExecuteReader())
                            while (r.Read()) names.Add(Convert.ToString(r["name"]));
                    }
                }
                return names;
            }

            var provider = ProviderFactory.GetProvider(ToConnectionInfo(c));
            var dbs = provider.GetDatabases();
            if (dbs != null)
                foreach (var d in dbs) names.Add(Convert.ToString(d));
            return names;
        }
    }
}
