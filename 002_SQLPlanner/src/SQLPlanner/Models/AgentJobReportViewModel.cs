/*
 * Shape of an agent job report: a response wraps a list of rows, and each row holds server, job,
 * step, outcome, retry and completion values as strings that default to empty.
 */
using System.Collections.Generic;

namespace SQLPlanner.Models
{
    public class AgentJobReportRow
    {
        public string ServerName { get; set; } = "";
        public string AgentJobId { get; set; } = "";
        public string AgentJobName { get; set; } = "";
        public string JobDescription { get; set; } = "";
        /// <summary>
        /// Step and retry numbers are strings too, so nothing in this type parses or orders them as
        /// numbers.
        /// </summary>
        public string StepId { get; set; } = "";
        public string StepName { get; set; } = "";
        public string JobExecResultMessage { get; set; } = "";
        public string LastRunOutcome { get; set; } = "";
        public string RetriesAttempt { get; set; } = "";
        public string JobCompletedDateTime { get; set; } = "";
    }

    public class AgentJobReportResponse
    {
        public List<AgentJobReportRow> Rows { get; set; } = new List<AgentJobReportRow>();
    }
}
