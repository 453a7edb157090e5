/*
 * Reads and writes the BI settings, resolving each one from dbo.ApplicationConfiguration rows
 * whose Keys start with SQLP_BI_, then from web.config appSettings, then from a built-in default.
 * Load fills a case-insensitive dictionary once under a lock and keeps it until Reload clears it.
 * Set writes one row and calls Reload, so the next Get reads the table again. Get and GetInt feed
 * the typed properties at the end, and other BI classes call GetInt for their own keys, such as
 * the cache's SQLP_BI_CacheSeconds.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Central read of the BI settings (report path, log path, viewer URL, ...).
    /// Source of truth is dbo.ApplicationConfiguration; web.config is the
    /// fallback, then a built-in default.
    /// </summary>
    public static class sqlp_bi_AppConfig
    {
        public const string KEY_VIEWER_URL     = "SQLP_BI_BiViewURL";
        public const string KEY_REPORT_PATH    = "SQLP_BI_ReportPath";
        public const string KEY_LOG_PATH       = "SQLP_BI_LogPath";
        public const string KEY_RETENTION      = "SQLP_BI_ReportRetentionDays";
        public const string KEY_TIMEOUT        = "SQLP_BI_CommandTimeoutSeconds";
        public const string KEY_MAXROWS        = "SQLP_BI_MaxRowsPerWidget";

        private static readonly object _lock = new object();
        /// <summary>
        /// Shared across threads and only read or replaced inside _lock.
        /// </summary>
        private static Dictionary<string, string> _cache;   // null = not loaded yet

        private static string Cs
        {
            get
            {
                ConnectionStringSettings s = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                return s != null ? s.ConnectionString : null;
            }
        }

        /// <summary>Re-read from the database on next access (after a Save).</summary>
        public static void Reload()
        {
            lock (_lock) { _cache = null; }
        }

        private static Dictionary<string, string> Load()
        {
            lock (_lock)
            {
                if (_cache != null)
                    return _cache;

                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string cs = Cs;
                    if (!string.IsNullOrEmpty(cs))
                    {
                        using (SqlConnection cn = new SqlConnection(cs))
                        using (SqlCommand cmd = cn.CreateCommand())
                        {
                            // Only SQLP_BI_ keys are loaded, so a Get for any other key misses the
                            // dictionary and goes on to appSettings.
                            cmd.CommandText = "SELECT [Keys],[val] FROM dbo.ApplicationConfiguration WHERE [Keys] LIKE 'SQLP_BI_%'";
                            cmd.CommandTimeout = 30;
                            cn.Open();
                            using (SqlDataReader r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    string k = r["Keys"] as string;
                                    // Keys are trimmed and a NULL val becomes "", which Get then
                                    // treats as unset.
                                    if (!string.IsNullOrEmpty(k)) map[k.Trim()] = r["val"] as string ?? "";
                                }
                        }
                    }
                }
                catch
                {
                    // DB unavailable -- fall through to fallbacks below.
                }
                // Stored even when the query failed, so an unreachable database leaves an empty
                // map in place and is not retried until Reload.
                _cache = map;
                return _cache;
            }
        }

        /// <summary>DB ApplicationConfiguration -> web.config appSettings -> fallback.</summary>
        public static string Get(string key, string fallback)
        {
            string v;
            // A stored value that is empty or only whitespace falls through to appSettings, so a
            // blank row can't override web.config or the default.
            if (Load().TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v))
                return v.Trim();

            string a = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(a))
                return a.Trim();

            return fallback;
        }

        public static int GetInt(string key, int fallback, int min, int max)
        {
            string v = Get(key, null);
            int n;
            // Unparsable, missing and out-of-range values all give the fallback: RetentionDays
            // with "0" is below its minimum of 1 and returns 30, as does "abc".
            if (int.TryParse(v, out n) && n >= min && n <= max) return n;
            return fallback;
        }

        /// <summary>Upsert one key into ApplicationConfiguration.</summary>
        public static void Set(string key, string value, string details)
        {
            string cs = Cs;
            if (string.IsNullOrEmpty(cs)) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found.");
            using (SqlConnection cn = new SqlConnection(cs))
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // Upsert in one batch: an existing key has only its val updated and keeps its
                // ParameterDetails, and details are written only when a new row is inserted.
                cmd.CommandText =
                    "IF EXISTS (SELECT 1 FROM dbo.ApplicationConfiguration WHERE [Keys]=@k)   UPDATE dbo.ApplicationConfiguration SET [val]=@v WHERE [Keys]=@k; " +
                    "ELSE   INSERT INTO dbo.ApplicationConfiguration([Keys],[val],[ParameterDetails]) VALUES(@k,@v,@d);";
                cmd.Parameters.Add(new SqlParameter("@k", System.Data.SqlDbType.NVarChar, 250) { Value = key });
                cmd.Parameters.Add(new SqlParameter("@v", System.Data.SqlDbType.NVarChar, 4000) { Value = value == null ? (object)DBNull.Value : (object)value });
                cmd.Parameters.Add(new SqlParameter("@d", System.Data.SqlDbType.NVarChar, 100)  { Value = details == null ? (object)DBNull.Value : (object)details });
                cn.Open();
                cmd.ExecuteNonQuery();
            }
            // Drops the cache so the value just written is visible on the next read.
            Reload();
        }

        /// <summary>Resolved setting values, each with its built-in default.</summary>
        public static string ViewerUrl     { get { return Get(KEY_VIEWER_URL, "http://localhost/sqlplanner/BiView.aspx"); } }
        /// <summary>
        /// Trailing backslashes are removed so callers can append their own separator:
        /// "D:\Reports\" becomes "D:\Reports".
        /// </summary>
        public static string ReportPath    { get { return Get(KEY_REPORT_PATH, @"C:\SQLMaintenancePlanner\Reports\Subscription_Reports").TrimEnd('\\'); } }
        public static string LogPath       { get { return Get(KEY_LOG_PATH, @"C:\SQLMaintenancePlanner\Log").TrimEnd('\\'); } }
        public static int    RetentionDays { get { return GetInt(KEY_RETENTION, 30, 1, 3650); } }
        public static int    MaxRowsPerWidget { get { return GetInt(KEY_MAXROWS, 500, 1, 100000); } }
    }
}
