/*
 * Shapes for an AlwaysOn historical error view: filter option lists, summary rows that each nest
 * their own detail rows, a flat detail list and a KPI block, all combined in one response object.
 * Every list and nested object starts non-null, so a response with no data still carries empty
 * collections and default KPI values.
 */
using System.Collections.Generic;

namespace SQLPlanner.Models
{
    /// <summary>
    /// Each filter dimension is an independent string list, and nothing here links a replica server
    /// to its availability group.
    /// </summary>
    public class AlwaysOnHistoricalErrorFilterData
    {
        public List<string> Servers { get; set; } = new List<string>();
        public List<string> AvailabilityGroups { get; set; } = new List<string>();
        public List<string> ReplicaServers { get; set; } = new List<string>();
        public List<string> Roles { get; set; } = new List<string>();
    }

    public class AlwaysOnHistoricalErrorSummaryRow
    {
        /// <summary>
        /// Counts are int while most other fields are strings, so dates such as PullDate stay in
        /// whatever text form the producer writes.
        /// </summary>
        public int OccuranceCount { get; set; }
        public string JobID { get; set; } = "";
        public string PullDate { get; set; } = "";
        public string AvailabilityGroupName { get; set; } = "";
        public string AvailabilityReplicaServerName { get; set; } = "";
        public string RoleDesc { get; set; } = "";
        public string HealthDesc { get; set; } = "";
        public string AvailabilityModeDesc { get; set; } = "";
        /// <summary>
        /// Each summary row owns a separate detail list, initialised empty, which is distinct from
        /// the response-level DetailRows list.
        /// </summary>
        public List<AlwaysOnHistoricalErrorDetailRow> ChildDetails { get; set; } = new List<AlwaysOnHistoricalErrorDetailRow>();
    }

    public class AlwaysOnHistoricalErrorDetailRow
    {
        public string JobID { get; set; } = "";
        public string PullDateTime { get; set; } = "";
        public string AvailabilityGroupName { get; set; } = "";
        public string AvailabilityReplicaServerName { get; set; } = "";
        public string RoleDesc { get; set; } = "";
        public string AvailabilityDBName { get; set; } = "";
        public string SyncHealthDesc { get; set; } = "";
        public string SyncStateDesc { get; set; } = "";
        public string OperationalStateDesc { get; set; } = "";
        public string ConnectedStateDesc { get; set; } = "";
        public string ReplicaSyncHealthDesc { get; set; } = "";
        public string IsSuspended { get; set; } = "";
        public string LastConnectErrorDesc { get; set; } = "";
        public string FailoverReady { get; set; } = "";
        public string FailoverModeDesc { get; set; } = "";
        public string DatabaseStateDesc { get; set; } = "";
        public string SuspendReasonDesc { get; set; } = "";
        /// <summary>
        /// The lag is a double here, whereas AlwaysOnDbRow in the health-check models keeps
        /// secondary lag as a string.
        /// </summary>
        public double SecondaryLagSeconds { get; set; }
        public string Remedy { get; set; } = "";
        public int OccuranceCount { get; set; }
    }

    public class AlwaysOnHistoricalErrorKpiData
    {
        public int TotalErrorOccurrences { get; set; }
        public int ImpactedDatabasesCount { get; set; }
        public int SuspendedDatabasesCount { get; set; }
        /// <summary>
        /// Defaults to the text "None" rather than empty, so a KPI block with nothing filled in
        /// still shows a reason value.
        /// </summary>
        public string PrimarySuspendReason { get; set; } = "None";
        public double MaxSecondaryLagSeconds { get; set; }
    }

    public class AlwaysOnHistoricalErrorResponse
    {
        public AlwaysOnHistoricalErrorKpiData Kpis { get; set; } = new AlwaysOnHistoricalErrorKpiData();
        public List<AlwaysOnHistoricalErrorSummaryRow> SummaryRows { get; set; } = new List<AlwaysOnHistoricalErrorSummaryRow>();
        public List<AlwaysOnHistoricalErrorDetailRow> DetailRows { get; set; } = new List<AlwaysOnHistoricalErrorDetailRow>();
    }
}
