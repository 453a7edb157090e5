using System.Configuration;

namespace DatabaseManager.Bi
{
    /// <summary>SQLPlanner BI reporting settings (web.config appSettings).</summary>
    public static class sqlp_bi_Config
    {
        /// <summary>
        /// Command timeout (seconds) for widget query execution. 0 = no limit (wait for the query to
        /// finish, however long). Values outside 0..604800 fall back to the default.
        /// Override via appSettings "sqlp_bi_CommandTimeoutSeconds"; default is 86400 s (24 hours).
        /// </summary>
        public static int CommandTimeoutSeconds
        {
            // Read on every access, with no caching. 0 means no SqlClient timeout, and a value
            // such as -1 falls back to 86400.
            get
            {
                string v = ConfigurationManager.AppSettings["sqlp_bi_CommandTimeoutSeconds"];
                int n;
                if (!string.IsNullOrEmpty(v) && int.TryParse(v, out n) && n >= 0 && n <= 604800)
                    return n;
                return 86400;
            }
        }

        /// <summary>Connection pool size for SQL Server BI connections built by the runner.</summary>
        public static int MaxPoolSize { get { return 200; } }

        /// <summary>Default row cap for a widget query when none is given.</summary>
        public static int DefaultRowLimit { get { return 5000; } }
    }
}
