using System;

namespace SchemaComparison.Engine
{
    /// <summary>Where one side of a comparison lives and how to sign in. Kept in the session as JSON,
    /// so every stored value is a settable property.</summary>
    public class ConnectionInfo
    {
        public DbPlatform Platform { get; set; }
        public string Server { get; set; }
        /// <summary>0 means the platform's default port.</summary>
        public int Port { get; set; }
        public string Database { get; set; }
        public bool UseIntegratedSecurity { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>As chosen on the page: Default, Disable, Prefer, Require or VerifyFull.</summary>
        public string SslMode { get; set; } = "Default";
        /// <summary>0 means the providers' default of 30 seconds.</summary>
        public int ConnectTimeoutSeconds { get; set; }

        /// <summary>SslMode reduced to one of Default, Disable, Prefer, Require, VerifyFull.</summary>
        public string NormalizedSslMode
        {
            get
            {
                switch ((SslMode ?? "").Trim().Replace("-", "").Replace("_", "").ToLowerInvariant())
                {
                    case "disable": case "disabled": case "none": return "Disable";
                    case "prefer": case "preferred": return "Prefer";
                    case "require": case "required": return "Require";
                    case "verifyfull": return "VerifyFull";
                    default: return "Default";
                }
            }
        }

        /// <summary>A copy pointing at another database on the same server.</summary>
        public ConnectionInfo CloneForDatabase(string database)
        {
            var copy = (ConnectionInfo)MemberwiseClone();
            copy.Database = database;
            return copy;
        }
    }
}
