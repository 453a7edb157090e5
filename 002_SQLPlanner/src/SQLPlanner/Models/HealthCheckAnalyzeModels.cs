/*
 * Row shapes for health-check reports on disk space, database space, AlwaysOn replicas and
 * AlwaysOn databases, plus two AlwaysOn response wrappers. Most values are strings that default to
 * empty; only the used-space percentages are numeric, int for drives and decimal for databases.
 */
using System.Collections.Generic;

namespace SQLPlanner.Models
{
    public class ReportDiskSpaceRow
    {
        public string ServerAddress { get; set; } = "";
        public string Drive_Name { get; set; } = "";
        public string Drive_Size_GB { get; set; } = "";
        public string UsedSpace { get; set; } = "";
        public string Free_Space_GB { get; set; } = "";
        /// <summary>
        /// Int, so this holds whole percentages only, while the GB columns beside it are strings.
        /// </summary>
        public int Space_Used_Percent { get; set; }
    }

    public class DbSpaceReportRow
    {
        public string ServerAddress { get; set; } = "";
        public string DB_Names { get; set; } = "";
        public string TotalSize_GB { get; set; } = "";
        public string DataSize_GB { get; set; } = "";
        public string Max_Data_Size_GB { get; set; } = "";
        /// <summary>
        /// Decimal keeps fractional percentages, unlike the int drive percentage in
        /// ReportDiskSpaceRow.
        /// </summary>
        public decimal Data_Space_Used_Percent { get; set; }
        public string Log_Size_GB { get; set; } = "";
        public string Max_Log_Size_GB { get; set; } = "";
        public decimal Log_Space_Used_Percent { get; set; }
        public string Comment { get; set; } = "";
    }

    public class AlwaysOnReplicaRow
    {
        public string JobID { get; set; } = "";
        public string Availability_Group_Name { get; set; } = "";
        public string Availability_Replica_Server_Name { get; set; } = "";
        /// <summary>
        /// Property names mix casing styles; renaming any of them changes the member name that
        /// callers and any by-name serialization see.
        /// </summary>
        public string role_desc { get; set; } = "";
        public string failover_mode_desc { get; set; } = "";
        public string replica_synchronization_health_desc { get; set; } = "";
        public string connected_state_desc { get; set; } = "";
        public string availability_mode_desc { get; set; } = "";
        public string Server_Name { get; set; } = "";
        public string PulldateTime { get; set; } = "";
    }

    public class AlwaysOnDbRow
    {
        public string PullDateTime { get; set; } = "";
        public string replica_server_name { get; set; } = "";
        public string Availability_DBName { get; set; } = "";
        public string database_synchronization_health_desc { get; set; } = "";
        public string database_synchronization_state_desc { get; set; } = "";
        public string FailoverReady { get; set; } = "";
        public string is_suspended { get; set; } = "";
        public string suspend_reason_desc { get; set; } = "";
        /// <summary>
        /// Lag is a string here, unlike the double SecondaryLagSeconds in the historical error
        /// detail row.
        /// </summary>
        public string secondary_lag_seconds { get; set; } = "";
        public string Remedy { get; set; } = "";
    }

    public class AlwaysOnDashboardResponse
    {
        public List<AlwaysOnReplicaRow> Replicas { get; set; } = new List<AlwaysOnReplicaRow>();
        /// <summary>
        /// Refresh time is carried as text rather than a DateTime, so its format is whatever the
        /// producer writes.
        /// </summary>
        public string RefreshedAt { get; set; } = "";
    }

    public class AlwaysOnDbDetailResponse
    {
        public List<AlwaysOnDbRow> Databases { get; set; } = new List<AlwaysOnDbRow>();
    }
}
