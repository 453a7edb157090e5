/*
 * View model for a query detail page. It carries the query and plan identifiers, the SQL text and
 * its load error, formatted statistics with replaceable labels, advisor and rewrite output, and
 * plan XML and graph data, alongside Show flags for each section. Values arrive preformatted as
 * strings.
 */
using SQLPlanner.Services;

namespace SQLPlanner.Models
{
    public class QueryDetailViewModel
    {
        public long ServerId { get; set; }
        public string HashHex { get; set; } = string.Empty;
        public string SqlText { get; set; } = string.Empty;
        public string SqlLoadError { get; set; } = string.Empty;
        public string PlanHashHex { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the neighbouring strings, ParamError has no initializer and starts null.
        /// </summary>
        public string ParamError { get; set; }

        public bool ShowNoPlanMessage { get; set; }
        public bool ShowDownloadPlanButton { get; set; }

        public string FindingsHtml { get; set; } = string.Empty;

        public bool ShowMissingIndex { get; set; }
        public string MissingIndexDdl { get; set; } = string.Empty;

        public bool ShowStats { get; set; }
        public bool ShowNoStats { get; set; }
        /// <summary>
        /// Each statistic has a matching Label property with a CPU, elapsed or reads default, so a
        /// caller can relabel a value without changing the set of properties.
        /// </summary>
        public string ExecCount { get; set; } = string.Empty;
        public string Worker { get; set; } = string.Empty;
        public string WorkerLabel { get; set; } = "CPU ms (total)";
        public string Elapsed { get; set; } = string.Empty;
        public string ElapsedLabel { get; set; } = "Elapsed ms (total)";
        public string Reads { get; set; } = string.Empty;
        public string ReadsLabel { get; set; } = "Logical reads (total)";
        public string AvgWorker { get; set; } = string.Empty;
        public string AvgWorkerLabel { get; set; } = "Avg CPU ms / exec";
        public string AvgElapsed { get; set; } = string.Empty;
        public string AvgElapsedLabel { get; set; } = "Avg elapsed ms / exec";
        public string AvgReads { get; set; } = string.Empty;
        public string AvgReadsLabel { get; set; } = "Avg reads / exec";
        public string StatsNote { get; set; } = string.Empty;

        /// <summary>
        /// Advisor content is a set of independent strings plus three flags; the index and rewrite
        /// flags are separate from ShowAdvisor, so each part can be switched on or off by itself.
        /// </summary>
        public bool ShowAdvisor { get; set; }
        public bool ShowAdvisorIndexes { get; set; }
        public bool ShowAdvisorRewrite { get; set; }
        public string AdvisorEngine { get; set; } = string.Empty;
        public string AdvisorSummaryHtml { get; set; } = string.Empty;
        public string AdvisorResourcesHtml { get; set; } = string.Empty;
        public string AdvisorPillsHtml { get; set; } = string.Empty;
        public string AdvisorOperatorsHtml { get; set; } = string.Empty;
        public string AdvisorFindingsHtml { get; set; } = string.Empty;
        public string AdvisorIndexesText { get; set; } = string.Empty;
        public string AdvisorRewriteTitle { get; set; } = string.Empty;
        public string AdvisorRewriteSql { get; set; } = string.Empty;
        public string AdvisorRewriteNote { get; set; } = string.Empty;

        /// <summary>
        /// This is the nested Result type of SqlRewriteEngine; it has no initializer, so it is null
        /// until assigned.
        /// </summary>
        public SqlRewriteEngine.Result Rewrites { get; set; }
        /// <summary>
        /// Defaults to "SQL Server" and is independent of Rewrites, so it keeps that text unless it
        /// is set for another engine.
        /// </summary>
        public string RewriteEngineLabel { get; set; } = "SQL Server";

        public bool ShowPlanView { get; set; }
        public string PlanKind { get; set; } = string.Empty;
        public string PlanXml { get; set; } = string.Empty;
        public string PlanGraphJson { get; set; } = string.Empty;
    }
}
