/*
 * Shapes for a database health analysis response: a growth trend that reuses DbSizeTrendRow,
 * table-space rows used for both the trend and the overall lists, and overall database size rows,
 * with all sizes kept as strings.
 */
using System.Collections.Generic;

namespace SQLPlanner.Models
{
    public class DbHealthTableSpaceRow
    {
        public string TableName { get; set; } = "";
        public string RowCounts { get; set; } = "";
        public string ReservedMB { get; set; } = "";
        public string DataMB { get; set; } = "";
        public string IndexSizeMB { get; set; } = "";
        public string UnusedMB { get; set; } = "";
        public string AsOnDatetime { get; set; } = "";
        public string DBName { get; set; } = "";
    }

    public class DbHealthOverallRow
    {
        public string DB_Names { get; set; } = "";
        public string TotalSizeGB { get; set; } = "";
        public string DataSizeGB { get; set; } = "";
        public string LogSizeGB { get; set; } = "";
        public string AsOnDate { get; set; } = "";
        public string MaxDataSizeGB { get; set; } = "";
        public string MaxLogSizeGB { get; set; } = "";
    }

    public class AnalyzeDbHealthResponse
    {
        /// <summary>
        /// DbSizeTrendRow is declared with the storage models, so this growth list and
        /// DbDriveStorageResponse.DbSizeTrend share one row shape.
        /// </summary>
        public List<DbSizeTrendRow> DbGrowthTrend { get; set; } = new List<DbSizeTrendRow>();
        public List<DbHealthTableSpaceRow> TableSpaceTrend { get; set; } = new List<DbHealthTableSpaceRow>();
        /// <summary>
        /// Uses the same row type as TableSpaceTrend, so the two lists are told apart only by which
        /// property holds them.
        /// </summary>
        public List<DbHealthTableSpaceRow> TableSpaceOverall { get; set; } = new List<DbHealthTableSpaceRow>();
        public List<DbHealthOverallRow> DbSpaceOverall { get; set; } = new List<DbHealthOverallRow>();
    }
}
