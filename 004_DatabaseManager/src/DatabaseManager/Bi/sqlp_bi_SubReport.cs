namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Mirrors the sqlp_bi_SubReports table: a drill-down from a row of a parent
    //  widget to a detail query (or to another dashboard).
    // ----------------------------------------------------------------------------
    public class sqlp_bi_SubReport
    {
        public int    SubReportId       { get; set; }
        public int    ParentWidgetId    { get; set; }
        /// <summary>The parent widget's dashboard (sqlp_bi_Widgets.DashboardId).</summary>
        public int    ParentDashboardId { get; set; }
        public string Title             { get; set; }
        /// <summary>How the detail opens, e.g. a modal table or another dashboard.</summary>
        public string RenderMode        { get; set; }
        /// <summary>Null when the drill-down runs its own query instead of opening a dashboard.</summary>
        public int?   ChildDashboardId  { get; set; }
        /// <summary>Null when no connection was chosen; Run then refuses to run.</summary>
        public long?  ChildConnectionId { get; set; }
        public string ChildQueryText    { get; set; }
        /// <summary>JSON map from the clicked row's columns to the detail query's parameters.</summary>
        public string ParamMapJson      { get; set; }
        /// <summary>The column whose cell starts the drill-down; empty = the whole row.</summary>
        public string TriggerColumn     { get; set; }
        public int    SortOrder         { get; set; }
        public bool   IsActive          { get; set; } = true;
    }
}
