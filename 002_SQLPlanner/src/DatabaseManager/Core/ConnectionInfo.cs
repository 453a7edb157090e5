namespace DatabaseManager.Core
{
    /// <summary>
    /// A registered database server as the providers need it: where it is, how to sign in and
    /// which engine it runs. The password is held decrypted.
    /// </summary>
    public class ConnectionInfo
    {
        public int ServerId { get; set; }
        /// <summary>Engine name as registered (e.g. "PostgreSQL", "Oracle", "MySQL", "SQL Server").</summary>
        public string Technology { get; set; }
        public string ServerName { get; set; }
        public string Host { get; set; }
        /// <summary>Null means the engine's default port.</summary>
        public int? Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DefaultDatabase { get; set; }
        public bool UseEncryption { get; set; }
        public string Color { get; set; }
    }
}
