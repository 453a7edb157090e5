/*
 * Stores drill-down definitions for report widgets in dbo.sqlp_bi_SubReports and runs their detail
 * queries. Every read joins sqlp_bi_Widgets to fill in the parent's DashboardId, and all reads
 * share one column list and one row mapper. Save checks the render mode and the fields that mode
 * needs, then inserts or updates and returns the row id. Run finds the child connection and binds
 * only the parameters the detail query names, taking each value from the clicked row and coercing
 * it to a narrower type. It returns formatted cells, or an error message in place of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DatabaseManager.Bi
{
    public static class sqlp_bi_SubReportStore
    {
        /// <summary>
        /// Shared select list. Every query that uses it must alias SubReports as s and Widgets as
        /// w. Read looks columns up by name, so their order here does not matter.
        /// </summary>
        const string COLS = "s.SubReportId,s.ParentWidgetId,s.Title,s.RenderMode,s.ChildDashboardId,s.ChildConnectionId,s.ChildQueryText,s.ParamMapJson,s.TriggerColumn,s.SortOrder,s.IsActive,w.DashboardId";

        /// <summary>
        /// Throws when the connection string is missing, so every store call fails loudly. The
        /// usage store returns null in the same case.
        /// </summary>
        static string Cs
        {
            get
            {
                var cs = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (cs == null) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found in web.config.");
                return cs.ConnectionString;
            }
        }
        /// <summary>
        /// Returns an already opened connection. The caller owns it and disposes it through a using
        /// block.
        /// </summary>
        static SqlConnection Open() { var c = new SqlConnection(Cs); c.Open(); return c; }

        /// <summary>
        /// A C# null becomes DBNull, so a nullable ChildDashboardId or ChildConnectionId that is
        /// unset writes NULL.
        /// </summary>
        static SqlParameter P(string n, System.Data.SqlDbType t, object v)
        { return new SqlParameter(n, t) { Value = v == null ? (object)DBNull.Value : v }; }
        /// <summary>
        /// An empty string is stored as NULL too, not as ''. A size of -1 makes the parameter
        /// NVARCHAR(MAX).
        /// </summary>
        static SqlParameter PS(string n, string v, int size)
        { return new SqlParameter(n, System.Data.SqlDbType.NVarChar, size) { Value = string.IsNullOrEmpty(v) ? (object)DBNull.Value : v }; }

        /// <summary>
        /// A NULL SortOrder reads as 0 and a NULL IsActive counts as active. The two child ids are
        /// set only when the column is not NULL, so they stay null otherwise, which Save and Run
        /// test for.
        /// </summary>
        static sqlp_bi_SubReport Read(System.Data.SqlClient.SqlDataReader r)
        {
            var s = new sqlp_bi_SubReport
            {
                SubReportId      = Convert.ToInt32(r["SubReportId"]),
                ParentWidgetId   = Convert.ToInt32(r["ParentWidgetId"]),
                ParentDashboardId= Convert.ToInt32(r["DashboardId"]),
                Title            = r["Title"] as string,
                RenderMode       = r["RenderMode"] as string,
                ChildQueryText   = r["ChildQueryText"] as string,
                ParamMapJson     = r["ParamMapJson"] as string,
                TriggerColumn    = r["TriggerColumn"] as string,
                SortOrder        = r["SortOrder"] == DBNull.Value ? 0 : Convert.ToInt32(r["SortOrder"]),
                IsActive         = r["IsActive"] == DBNull.Value || Convert.ToBoolean(r["IsActive"])
            };
            if (r["ChildDashboardId"] != DBNull.Value) s.ChildDashboardId = Convert.ToInt32(r["ChildDashboardId"]);
            if (r["ChildConnectionId"] != DBNull.Value) s.ChildConnectionId = Convert.ToInt64(r["ChildConnectionId"]);
            return s;
        }

        public static List<sqlp_bi_SubReport> ListForWidget(int widgetId)
        {
            var list = new List<sqlp_bi_SubReport>();
            using (var cn = Open())
            using (var cmd = cn.CreateCommand())
            {
                // Returns inactive rows too, for editing a widget's list. SubReportId breaks ties
                // in SortOrder.
                cmd.CommandText = "SELECT " + COLS + " FROM dbo.sqlp_bi_SubReports s JOIN dbo.sqlp_bi_Widgets w ON w.WidgetId = s.ParentWidgetId WHERE s.ParentWidgetId=@w ORDER BY s.SortOrder, s.SubReportId";
                cmd.Parameters.Add(P("@w", System.Data.SqlDbType.Int, widgetId));
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(Read(r));
            }
            return list;
        }

        public static List<sqlp_bi_SubReport> ListForDashboard(int dashboardId)
        {
            var list = new List<sqlp_bi_SubReport>();
            using (var cn = Open())
            using (var cmd = cn.CreateCommand())
            {
                // Only active drill-downs, grouped by widget, for rendering a whole dashboard.
                cmd.CommandText = @"SELECT " + COLS + @" FROM dbo.sqlp_bi_SubReports s JOIN dbo.sqlp_bi_Widgets w ON w.WidgetId = s.ParentWidgetId WHERE w.DashboardId=@d AND s.IsActive=1 ORDER BY s.ParentWidgetId, s.SortOrder";
                cmd.Parameters.Add(P("@d", System.Data.SqlDbType.Int, dashboardId));
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(Read(r));
            }
            return list;
        }

        public static sqlp_bi_SubReport Get(int subReportId)
        {
            using (var cn = Open())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = @"SELECT " + COLS + @" FROM dbo.sqlp_bi_SubReports s JOIN dbo.sqlp_bi_Widgets w ON w.WidgetId = s.ParentWidgetId WHERE s.SubReportId=@id";
                cmd.Parameters.Add(P("@id", System.Data.SqlDbType.Int, subReportId));
                // Returns null when no row has that id.
                using (var r = cmd.ExecuteReader()) return r.Read() ? Read(r) : null;
            }
        }

        public static int Save(sqlp_bi_SubReport s)
        {
            // A ParentWidgetId of 0 means the parent widget has not been saved yet, so there is
            // nothing to attach to.
            if (s.ParentWidgetId == 0) throw new Exception("Save the report before adding a drill-down.");
            // A null mode defaults to Popup. The comparison is case-sensitive, so "popup" is
            // rejected.
            var mode = s.RenderMode == null ? "Popup" : s.RenderMode;
            if (mode != "Popup" && mode != "ExpandBelow" && mode != "DrillThrough")
                throw new Exception("Render mode must be Popup, ExpandBelow or DrillThrough.");

            // DrillThrough needs only a target dashboard; the other two modes need a query and a
            // connection. Fields the chosen mode does not need are still written as given.
            if (mode == "DrillThrough")
            {
                if (s.ChildDashboardId == null || s.ChildDashboardId.Value == 0)
                    throw new Exception("Choose the report to drill through to.");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(s.ChildQueryText)) throw new Exception("Enter the detail query for this drill-down.");
                if (s.ChildConnectionId == null || s.ChildConnectionId.Value == 0) throw new Exception("Choose the connection the detail query runs on.");
            }

            using (var cn = Open())
            using (var cmd = cn.CreateCommand())
            {
                // A SubReportId of 0 means insert, and SCOPE_IDENTITY yields the new id. The
                // update selects @id back, so both branches return the id through ExecuteScalar.
                // @w is bound in both branches but only the INSERT uses it, so an update never
                // moves a drill-down to another widget.
                if (s.SubReportId == 0)
                {
                    cmd.CommandText = @"INSERT INTO dbo.sqlp_bi_SubReports(ParentWidgetId,Title,RenderMode,ChildDashboardId,ChildConnectionId,ChildQueryText,ParamMapJson,TriggerColumn,SortOrder,IsActive) VALUES(@w,@t,@m,@cd,@cc,@q,@pm,@tc,@so,@ia); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                }
                else
                {
                    cmd.CommandText = @"UPDATE dbo.sqlp_bi_SubReports SET Title=@t,RenderMode=@m,ChildDashboardId=@cd,ChildConnectionId=@cc,ChildQueryText=@q,ParamMapJson=@pm,TriggerColumn=@tc,SortOrder=@so,IsActive=@ia WHERE SubReportId=@id; SELECT @id;";
                    cmd.Parameters.Add(P("@id", System.Data.SqlDbType.Int, s.SubReportId));
                }
                cmd.Parameters.Add(P("@w", System.Data.SqlDbType.Int, s.ParentWidgetId));
                cmd.Parameters.Add(PS("@t", s.Title, 200));
                cmd.Parameters.Add(PS("@m", mode, 20));
                cmd.Parameters.Add(P("@cd", System.Data.SqlDbType.Int, s.ChildDashboardId));
                cmd.Parameters.Add(P("@cc", System.Data.SqlDbType.BigInt, s.ChildConnectionId));
                // -1 sends the query text and the parameter map as NVARCHAR(MAX).
                cmd.Parameters.Add(PS("@q", s.ChildQueryText, -1));
                cmd.Parameters.Add(PS("@pm", s.ParamMapJson, -1));
                cmd.Parameters.Add(PS("@tc", s.TriggerColumn, 200));
                cmd.Parameters.Add(P("@so", System.Data.SqlDbType.Int, s.SortOrder));
                cmd.Parameters.Add(P("@ia", System.Data.SqlDbType.Bit, s.IsActive));
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Deleting an id that does not exist affects no rows and raises no error.
        /// </summary>
        public static void Delete(int subReportId)
        {
            using (var cn = Open())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM dbo.sqlp_bi_SubReports WHERE SubReportId=@id";
                cmd.Parameters.Add(P("@id", System.Data.SqlDbType.Int, subReportId));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a drill-down's detail query with the clicked row's parameter values.
        /// <paramref name="values"/> maps a parameter's name to the value the user clicked.</summary>
        public static BiExecResult Run(sqlp_bi_SubReport sub, IDictionary<string, string> values, int limit)
        {
            // The lists are created up front, so callers get non-null Columns and Rows even when
            // an error is reported.
            var result = new BiExecResult { Columns = new List<string>(), Rows = new List<List<object>>() };
            // Every failure, including these checks, ends up in ErrorMessage. Run itself does not
            // throw.
            try
            {
                if (sub == null) throw new Exception("That drill-down no longer exists.");
                if (!sub.IsActive) throw new Exception("This drill-down is switched off.");
                if (string.IsNullOrWhiteSpace(sub.ChildQueryText)) throw new Exception("This drill-down has no detail query.");
                if (sub.ChildConnectionId == null) throw new Exception("This drill-down has no connection.");

                var conn = sqlp_bi_ConnectionStore.Get(sub.ChildConnectionId.Value, true);
                if (conn == null) throw new Exception("The drill-down connection no longer exists.");

                // Pass only the parameters the detail query uses
                var used = sqlp_bi_ParamStore.UsedParamNames(sub.ChildQueryText);
                var bind = new Dictionary<string, object>();
                // Each name the query uses is matched against values without regard to case. A
                // name with no value binds DBNull through Coerce(null). Values the query does not
                // use are ignored.
                foreach (var name in used)
                {
                    string raw = null;
                    if (values != null)
                        foreach (var kv in values)
                            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { raw = kv.Value; break; }
                    bind[name] = Coerce(raw);
                }

                // A limit of zero or less falls back to the configured default row limit.
                var dt = sqlp_bi_Engine.Execute(conn, sub.ChildQueryText, bind, limit <= 0 ? sqlp_bi_Config.DefaultRowLimit : limit);
                foreach (System.Data.DataColumn c in dt.Columns) result.Columns.Add(c.ColumnName);
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    var cells = new List<object>(dt.Columns.Count);
                    // Each cell passes through sqlp_bi_Value.Format before it leaves this method.
                    foreach (System.Data.DataColumn c in dt.Columns) cells.Add(sqlp_bi_Value.Format(row[c]));
                    result.Rows.Add(cells);
                }
            }
            catch (Exception ex) { result.ErrorMessage = ex.Message; }
            return result;
        }

        // A clicked cell arrives as text; give SQL the narrowest type it will accept so an IN (...) or a
        // date comparison works. Plain strings stay strings — which is what they were in the data.
        static object Coerce(string s)
        {
            // Checks run from narrowest to widest. Empty text or the literal "NULL" gives DBNull,
            // "42" gives long 42, "3.5" fails the integer parse and gives decimal 3.5. Date
            // parsing uses the invariant culture and needs at least 8 characters, so short text
            // such as "1/2" stays a string. Anything else is passed on unchanged.
            if (string.IsNullOrEmpty(s) || s == "NULL") return DBNull.Value;
            long l;
            if (long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out l)) return l;
            decimal d;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
            DateTime dt;
            if (s.Length >= 8 && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return dt;
            return s;
        }
    }
}
