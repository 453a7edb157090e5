using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace DatabaseManager.Bi
{
    /// <summary>Resolves the signed-in planner user.</summary>
    public static class sqlp_bi_User
    {
        // Cached per UserID for a few minutes so each request does not go back to the database.
        const int CacheSeconds = 300;
        static readonly ConcurrentDictionary<string, Info> _cache =
            new ConcurrentDictionary<string, Info>(StringComparer.OrdinalIgnoreCase);

        sealed class Info { public string Name; public bool IsAdmin; public DateTime Utc; public string Error; }

        /// <summary>True when the request is authenticated or the session holds a user id.</summary>
        public static bool IsSignedIn(System.Web.HttpContext ctx)
        {
            if (ctx == null) return false;
            // An authenticated request counts as signed in even with no session id. In that case
            // CurrentUserId returns 0.
            if (ctx.Request != null && ctx.Request.IsAuthenticated) return true;
            return !string.IsNullOrEmpty(CurrentUserGuid(ctx));
        }

        /// <summary>The chosen Application_User row's UserID, as text. Null when not logged in.</summary>
        public static string CurrentUserGuid(System.Web.HttpContext ctx)
        {
            if (ctx == null || ctx.Session == null) return null;

            object value = ctx.Session["_APP_User_ID"];
            if (value == null)
            {
                // Some modules read other session keys; accept them as fallbacks.
                foreach (var key in new[] { "AppUserId", "UserId", "LoggedInUserId" })
                {
                    if (ctx.Session[key] != null) { value = ctx.Session[key]; break; }
                }
            }
            var text = value == null ? null : Convert.ToString(value);
            // Strips braces and quotes so "{abc}" and "abc" resolve to the same user and cache
            // entry. A value that is only whitespace counts as not logged in.
            if (text != null)
                text = text.Trim().Trim('{', '}', '\'', '"').Trim();
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return null;
        }

        /// <summary>Looks up and caches the name and admin flag of the Application_User row for a UserID.</summary>
        static Info Resolve(string guid)
        {
            Info cached;
            // Entries older than CacheSeconds are looked up again. Failed lookups are cached too,
            // so a database error keeps showing for up to 5 minutes.
            if (_cache.TryGetValue(guid, out cached) && (DateTime.UtcNow - cached.Utc).TotalSeconds < CacheSeconds)
                return cached;

            var info = new Info { Name = null, IsAdmin = false, Utc = DateTime.UtcNow };
            try
            {
                var cs = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (cs != null)
                {
                    using (var cn = new SqlConnection(cs.ConnectionString))
                    using (var cmd = cn.CreateCommand())
                    {
                        // Both sides are compared as upper-case text, so the match ignores the
                        // case of the stored UserID and of the session value.
                        cmd.CommandText = "SELECT TOP 1 UserName, Is_AdminGroup FROM dbo.Application_User WHERE UPPER(CONVERT(NVARCHAR(50), UserID)) = @idText";
                        cmd.Parameters.Add(new SqlParameter("@idText", SqlDbType.NVarChar, 50)
                        {
                            Value = guid.Trim().Trim('{', '}', '\'', '"').ToUpperInvariant()
                        });
                        cmd.CommandTimeout = 10;
                        cn.Open();
                        using (var r = cmd.ExecuteReader())
                            if (r.Read())
                            {
                                info.Name = r["UserName"] as string;
                                info.IsAdmin = r["Is_AdminGroup"] != DBNull.Value && Convert.ToInt32(r["Is_AdminGroup"]) == 1;
                            }
                    }
                }
            }
            catch (Exception ex) { info.Error = ex.Message; }

            // Two requests for the same id may both query the database; the later write simply
            // replaces the earlier one.
            _cache[guid] = info;
            return info;
        }

        /// <summary>The Application_User name for this session's UserID; the id itself when no name is known.</summary>
        public static string CurrentUserName(System.Web.HttpContext ctx)
        {
            var guid = CurrentUserGuid(ctx);
            if (string.IsNullOrEmpty(guid)) return null;
            var info = Resolve(guid);
            return info == null || string.IsNullOrEmpty(info.Name) ? guid : info.Name;
        }

        /// <summary>True only when the Application_User row for this session's UserID has Is_AdminGroup = 1.</summary>
        public static bool IsAdmin(System.Web.HttpContext ctx)
        {
            var guid = CurrentUserGuid(ctx);
            if (string.IsNullOrEmpty(guid)) return false;
            var info = Resolve(guid);
            return info != null && info.IsAdmin;
        }

        /// <summary>Why the current user could not be resolved; null when it was.</summary>
        public static string LastResolveError(System.Web.HttpContext ctx)
        {
            var guid = CurrentUserGuid(ctx);
            if (string.IsNullOrEmpty(guid)) return "no session user id";
            var info = Resolve(guid);
            var error = info.Error;
            if (error == null)
                return string.IsNullOrEmpty(info.Name) ? "no Application_User row matched" : null;
            return error;
        }

        /// <summary>Deterministic positive int for a UserID string — for the WorkspaceId/
        /// OwnerUserId ownership columns and audit logging. The literal UUID is kept in the
        /// session and resolved to a display name separately.</summary>
        static int StableId(string s)
        {
            unchecked
            {
                int h = 23;
                var t = s.ToLowerInvariant();
                foreach (var c in t) h = h * 31 + c;
                // "| 1" forces an odd, nonzero result, so 0 stays free for "no user". For example,
                // "a" gives 23×31+97 = 810, which becomes 811.
                return Math.Abs(h) | 1;
            }
        }

        /// <summary>A deterministic positive int derived from the session user id, for the
        /// WorkspaceId/OwnerUserId ownership columns and audit logging. The session user id
        /// may be a UUID GUID (not an int), in which case it is hashed to a stable positive
        /// int rather than threading a GUID through an int column. Display name and admin
        /// state are resolved separately from Application_User.</summary>
        public static int CurrentUserId(System.Web.HttpContext ctx)
        {
            var guid = CurrentUserGuid(ctx);
            if (!string.IsNullOrEmpty(guid)) return StableId(guid);
            return 0;
        }
    }

    /// <summary>Filesystem locations for published reports and the audit log.</summary>
    public static class sqlp_bi_Paths
    {
        public const string DEFAULT_REPORT_DIR = @"C:\SQLMaintenancePlanner\Reports\Subscription_Reports";
        public const string DEFAULT_LOG_DIR    = @"C:\SQLMaintenancePlanner\Log";


        public static string ReportDir { get { return sqlp_bi_AppConfig.ReportPath; } }
        public static string LogDir    { get { return sqlp_bi_AppConfig.LogPath; } }
        public static int    RetentionDays { get { return sqlp_bi_AppConfig.RetentionDays; } }

        public static void Ensure(string dir)
        {
            // Failures are swallowed, so a caller writing into dir must cope with it still not
            // existing.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
        }

        public static string SafeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Report";
            var sb = new StringBuilder();
            foreach (var c in s)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            // Every other character becomes '_' and edge underscores are trimmed. " Sales Q1/2 "
            // becomes "Sales_Q1_2", and an all-symbol name becomes "Report". The result is capped
            // at 80 characters.
            var base_ = sb.ToString().Trim('_');
            if (base_.Length == 0) base_ = "Report";
            return base_.Length > 80 ? base_.Substring(0, 80) : base_;
        }

        /// <summary>
        /// Local time, day first, 14 digits. Names sorted as text therefore do not sort by time.
        /// </summary>
        public static string Stamp() { return DateTime.Now.ToString("ddMMyyyyHHmmss"); }
    }
}
