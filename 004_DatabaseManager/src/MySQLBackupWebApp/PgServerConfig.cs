/*
 * Holds the connection settings for one PostgreSQL server: host, port, database, user, an already
 * decrypted password, an SSL flag and a sampling interval in seconds.
 */
using Npgsql;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public class PgServerConfig
    {
        public int    PgServerId        { get; set; }
        public string DisplayName       { get; set; }
        public string HostName          { get; set; }
        public int    Port              { get; set; }
        public string DatabaseName      { get; set; }
        public string UserName          { get; set; }
        public string DecryptedPassword { get; set; }
        public bool   UseSsl            { get; set; }
        public int    SampleFrequencySec { get; set; }
    }
}
