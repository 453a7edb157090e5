/*
 * Plain data holders that BiService fills from and writes to the dashboard, widget and connection
 * tables; they hold no logic, and JSON fields stay raw strings here.
 */
namespace DatabaseManager.Bi
{
    public class BiDashboard
    {
        public int DashboardId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int OwnerAppUserId { get; set; }
        public long? ConnectionId { get; set; }
        public string LayoutJson { get; set; }
        public string ReportSettingsJson { get; set; }
        public bool IsPublished { get; set; }
        /// <summary>
        /// Null or zero means no folder was picked: SaveDashboard then uses the Home folder on
        /// insert and keeps the current folder on update.
        /// </summary>
        public int? FolderId { get; set; }
        /// <summary>
        /// GetDashboard does not fill this, so it stays null on a dashboard loaded that way.
        /// </summary>
        public string FolderName { get; set; }
        public string ModifiedText { get; set; }
    }

    public class BiWidget
    {
        public int WidgetId { get; set; }
        public int DashboardId { get; set; }
        public string WidgetType { get; set; }
        public string Title { get; set; }
        public long? ConnectionId { get; set; }
        public long? DatasetId { get; set; }
        /// <summary>SQL to run.</summary>
        public string QueryText { get; set; }
        public string LayoutJson { get; set; }
        public string ChartConfigJson { get; set; }
        public string CustomScriptJS { get; set; }
        public int SortOrder { get; set; }
    }

    public class BiDashboardListItem
    {
        public int DashboardId { get; set; }
        public string Title { get; set; }
        public bool IsOwner { get; set; }
        public bool CanEdit { get; set; }
        public int WidgetCount { get; set; }
        /// <summary>
        /// Zero when the dashboard row has no folder, unlike the nullable FolderId on BiDashboard.
        /// </summary>
        public int FolderId { get; set; }
        public string FolderName { get; set; }
        public string CreatedText { get; set; }
        public string ModifiedText { get; set; }
        public long CreatedSort { get; set; }   // UTC epoch ms
        /// <summary>
        /// Same millisecond scale as CreatedSort, and zero when the timestamp is null.
        /// </summary>
        public long ModifiedSort { get; set; }
    }

    public class BiConnectionItem
    {
        public long ConnectionId { get; set; }
        public string Name { get; set; }
    }
}
