using System;
using System.Collections.Generic;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Viewer-side entry points that run a dashboard's widgets with the viewer's parameter values
    /// and shape the results for export (subscriptions, CSV/XLSX downloads).
    /// </summary>
    public static class sqlp_bi_Secure
    {
        /// <summary>
        /// Runs one widget of a dashboard: the widget's own connection (else the dashboard's), or
        /// its shared dataset's query and connection; then the widget's saved shaping
        /// (filters/sort/top-N of ChartConfigJson) on top.
        /// </summary>
        public static BiExecResult RunWidget(BiService svc, BiWidget w, int dashboardId, IDictionary<string, string> values, int limit)
        {
            long connId = w.ConnectionId ?? 0;
            string sql = w.QueryText;
            if (connId == 0)
            {
                BiDashboard d = svc.GetDashboard(dashboardId);
                connId = d == null ? 0 : (d.ConnectionId ?? 0);
            }
            // A shared dataset carries both the live query and its connection.
            if ((w.DatasetId ?? 0) > 0)
            {
                sqlp_bi_Dataset ds = sqlp_bi_DatasetStore.Get(w.DatasetId.Value);
                if (ds == null) return new BiExecResult { ErrorMessage = "This widget's shared dataset no longer exists.", Columns = new List<string>(), Rows = new List<List<object>>() };
                connId = ds.ConnectionId;
                sql = ds.QueryText;
            }
            BiExecResult res = sqlp_bi_Engine.RunWidget(connId, sql, dashboardId, values, limit);
            return sqlp_bi_DataOps.Apply(res, sqlp_bi_DataOps.FromChartConfig(w.ChartConfigJson));
        }

        /// <summary>
        /// One sheet per widget of the dashboard, in the dashboard's widget order. widgetId &gt; 0
        /// keeps that one widget only (an unknown id gives no sheets). Widgets with neither a query
        /// nor a dataset give no sheet; a failing widget gives a one-cell "Error" sheet so the rest
        /// of the export still completes.
        /// </summary>
        public static List<sqlp_bi_Sheet> BuildSheets(int dashboardId, IDictionary<string, string> values, int widgetId, int maxRows)
        {
            BiService svc = new BiService();
            List<sqlp_bi_Sheet> sheets = new List<sqlp_bi_Sheet>();
            foreach (BiWidget w in svc.GetWidgets(dashboardId))
            {
                if (widgetId > 0 && w.WidgetId != widgetId) continue;
                if (string.IsNullOrWhiteSpace(w.QueryText) && (w.DatasetId ?? 0) <= 0) continue;

                sqlp_bi_Sheet sheet = new sqlp_bi_Sheet { Name = string.IsNullOrWhiteSpace(w.Title) ? "Widget " + w.WidgetId : w.Title };
                BiExecResult res;
                try { res = RunWidget(svc, w, dashboardId, values, maxRows); }
                catch (Exception ex) { res = new BiExecResult { ErrorMessage = ex.Message }; }

                if (!string.IsNullOrEmpty(res.ErrorMessage))
                {
                    sheet.Columns.Add("Error");
                    sheet.Rows.Add(new List<object> { res.ErrorMessage });
                }
                else
                {
                    sheet.Columns = res.Columns ?? new List<string>();
                    sheet.Rows = res.Rows ?? new List<List<object>>();
                }
                sheets.Add(sheet);
            }
            return sheets;
        }
    }
}
