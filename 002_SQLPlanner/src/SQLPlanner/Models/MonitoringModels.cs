namespace SQLPlanner.Models;

// ── Shared dropdown item ──────────────────────────────────────────────────────

public class ServerItem
{
    public string Value { get; set; } = "";
    public string Text { get; set; } = "";
}

// ── Dashboard ─────────────────────────────────────────────────────────────────

public class AlertRow
{
    public string Category { get; set; } = "";
    public string Comment { get; set; } = "";
    public string Remedy { get; set; } = "";
    public string RootCause { get; set; } = "";
    public bool IsCritical { get; set; }
}

public class DeadlockBlockingRow
{
    public string JobId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public long DeadlockCount { get; set; }
    public long BlockedCount { get; set; }
    public string Comment { get; set; } = "";
}

/// <summary>
/// Sizes are held as the text the report procedure returned; only the used percentage is numeric.
/// </summary>
public class DiskSpaceRow
{
    public string ServerAddress { get; set; } = "";
    public string DriveName { get; set; } = "";
    public string DriveSizeGB { get; set; } = "";
    public string UsedSpace { get; set; } = "";
    public string FreeSpaceGB { get; set; } = "";
    public int SpaceUsedPercent { get; set; }
}

public class AgentJobRow
{
    public string RunDate { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public string AgentJobName { get; set; } = "";
    public string LastRunOutcome { get; set; } = "";
    public string TotalCount { get; set; } = "";
    public string TotalDuration { get; set; } = "";
    public bool IsFailed { get; set; }
    public string JobId { get; set; } = "";
    public string AgentJobId { get; set; } = "";
}

public class AgentJobDetailRow
{
    public string JobCompletedDateTime { get; set; } = "";
    public string AgentJobName { get; set; } = "";
    public string StepName { get; set; } = "";
    public string LastRunOutcome { get; set; } = "";
    public string JobExecResultMessage { get; set; } = "";
    public string RetriesAttempt { get; set; } = "";
}

public class QueryCpuRangeRow
{
    public string Id { get; set; } = "";
    public string Range { get; set; } = "";
    public string SessionCount { get; set; } = "";
    public string TotalCpuTimeSec { get; set; } = "";
    public List<QueryCpuRangeDetailRow> Children { get; set; } = new();
}

public class QueryCpuRangeDetailRow
{
    public string JobId { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string SessionCount { get; set; } = "";
    public string TotalCpuTimeSec { get; set; } = "";
}

// ── Wait analysis ─────────────────────────────────────────────────────────────

public class TimeframeItem
{
    public string Value { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Selected { get; set; }
}

public class WaitAnalysisViewModel
{
    public List<ServerItem> Servers { get; set; } = new();
    public List<TimeframeItem> Timeframes { get; set; } = new();
    public string SelectedServer { get; set; } = "0";
    public bool ShowRegistration { get; set; }
    /// <summary>
    /// Null when the licence covers the monitored servers.
    /// </summary>
    public string? LicenseOverUsageMessage { get; set; }
}

/// <summary>
/// Serialized camelCase with nulls left out, so DrillRangeText only appears on a drilled view.
/// </summary>
public class WaitAnalysisDataResponse
{
    public ChartPayload Chart { get; set; } = new();
    /// <summary>
    /// Round-trip ("o") UTC bucket starts, in chart order; posted back to drill into a bar.
    /// </summary>
    public List<string> BucketStarts { get; set; } = new();
    public List<WaitGridRow> GridRows { get; set; } = new();
    public List<JobAnnotation> JobAnnotations { get; set; } = new();
    public List<WaitDatabaseItem> Databases { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalGridRows { get; set; }
    public bool ShowServerColumn { get; set; }
    public bool IsDrilled { get; set; }
    public string? DrillRangeText { get; set; }
}

public class WaitGridRow
{
    public string ServerName { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string SidVal { get; set; } = "";
    public string SqlHashHex { get; set; } = "";
    public string SqlText { get; set; } = "";
    public string WaitType { get; set; } = "";
    public string Engine { get; set; } = "SqlServer";
    public string Category { get; set; } = "";
    public long TotalWaitMs { get; set; }
    public decimal Pct { get; set; }
    /// <summary>
    /// ExecCount and Findings are null when the repository holds no stats or plan for the row.
    /// </summary>
    public long? ExecCount { get; set; }
    public string? Findings { get; set; }
}

public class WaitDatabaseItem
{
    public string Name { get; set; } = "";
    public long WaitMs { get; set; }
}

/// <summary>
/// A job run marker on the wait chart. Utc is the round-trip UTC time; Local is the same moment
/// in the chart's display zone.
/// </summary>
public class JobAnnotation
{
    public string Name { get; set; } = "";
    public string Utc { get; set; } = "";
    public string Local { get; set; } = "";
    public string Cat { get; set; } = "";
    public int? Dur { get; set; }
    public int? Status { get; set; }
}

// ── Wait alerts ───────────────────────────────────────────────────────────────

public class WaitAlertViewModel
{
    public List<WaitAlertRow> Alerts { get; set; } = new();
    public int TotalCount { get; set; }
    public int CriticalCount { get; set; }
    public int WarningCount { get; set; }
}

public class WaitAlertRow
{
    public long AlertId { get; set; }
    public long ServerId { get; set; }
    public string ServerName { get; set; } = "";
    public string Category { get; set; } = "";
    public DateTime IntervalUtc { get; set; }
    public int HourOfWeek { get; set; }
    public double ObservedMs { get; set; }
    public double BaselineMeanMs { get; set; }
    public double BaselineStdDevMs { get; set; }
    public double DeviationScore { get; set; }
    public string Method { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Status { get; set; } = "";
}

// ── Collector health ──────────────────────────────────────────────────────────

public class CollectorHealthViewModel
{
    public DateTime GeneratedUtc { get; set; }
    public int HealthyCount { get; set; }
    public int StaleCount { get; set; }
    public int DownCount { get; set; }
    public int InactiveCount { get; set; }
    public List<CollectorHealthRow> Servers { get; set; } = new();
}

/// <summary>
/// LastPolledUtc and LastWaitUtc are null when the collector has never written for the server.
/// </summary>
public class CollectorHealthRow
{
    public long ServerId { get; set; }
    public string FriendlyName { get; set; } = "";
    public string EngineType { get; set; } = "";
    public bool IsActive { get; set; }
    public int SampleIntervalMs { get; set; }
    public DateTime? LastPolledUtc { get; set; }
    public DateTime? LastWaitUtc { get; set; }
    public long? MinutesSincePoll { get; set; }
    public bool LeaseHeld { get; set; }
    public string Status { get; set; } = "";
}

// ── Query AI advisor ──────────────────────────────────────────────────────────

public class QueryAiStatusDto
{
    public bool Configured { get; set; }
    public bool Reachable { get; set; }
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public string Endpoint { get; set; } = "";
    /// <summary>
    /// Problem and Action are null while the AI is usable.
    /// </summary>
    public string? Problem { get; set; }
    public string? Action { get; set; }
}

/// <summary>
/// Cached as JSON in the analysis tables, so every member must round-trip through
/// System.Text.Json.
/// </summary>
public class QueryAiAnalysisDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string Verdict { get; set; } = "";
    public string Confidence { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Thinking { get; set; } = new();
    public List<QueryAiRootCause> RootCauses { get; set; } = new();
    public List<QueryAiChange> Changes { get; set; } = new();
    public string SuggestedSql { get; set; } = "";
    public bool RewriteOffered { get; set; }
    public bool SemanticsPreserved { get; set; } = true;
    public string SemanticsNote { get; set; } = "";
    public int EstimatedImprovementPct { get; set; }
    public string ImprovementBasis { get; set; } = "";
    /// <summary>
    /// The optimizer's own missing-index impact; null when the captured plan carried none.
    /// </summary>
    public double? OptimizerImpactPct { get; set; }
    public List<string> Indexes { get; set; } = new();
    public List<string> Risks { get; set; } = new();
    public List<string> Validation { get; set; } = new();
    public bool ValidationIsStandard { get; set; }
    public string Engine { get; set; } = "";
    public string Model { get; set; } = "";
    public string Provider { get; set; } = "";
    public DateTime? GeneratedUtc { get; set; }
    public int DurationMs { get; set; }
    public int TokensUsed { get; set; }
    public bool HadPlan { get; set; }
    public bool FromCache { get; set; }
    public string OriginalSql { get; set; } = "";
    public string? EvidenceUsed { get; set; }
    public QueryAiPlanRegression? PlanRegression { get; set; }
}

public class QueryAiRootCause
{
    public string Issue { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Impact { get; set; } = "";
}

public class QueryAiChange
{
    public string Change { get; set; } = "";
    public string Why { get; set; } = "";
    public string ExpectedGain { get; set; } = "";
}

/// <summary>
/// The Before and After figures stay null for a side that had no measured executions.
/// </summary>
public class QueryAiPlanRegression
{
    public int PlanCount { get; set; }
    public DateTime CurrentPlanFirstSeenUtc { get; set; }
    public DateTime PreviousPlanLastSeenUtc { get; set; }
    public long? BeforeExecutions { get; set; }
    public double? BeforeAvgElapsedMs { get; set; }
    public long? AfterExecutions { get; set; }
    public double? AfterAvgElapsedMs { get; set; }
    public bool HasMeasuredComparison { get; set; }
    public int? PctSlower { get; set; }
    public bool IsRegression { get; set; }
    public string Summary { get; set; } = "";
}

public class QueryRewriteDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string OriginalSql { get; set; } = "";
    public string EngineLabel { get; set; } = "";
    /// <summary>
    /// Why no rewrite is offered; empty when alternates were found.
    /// </summary>
    public string Declined { get; set; } = "";
    public List<QueryRewriteOptionDto> Alternates { get; set; } = new();
    public List<QueryRewriteFindingDto> Findings { get; set; } = new();
}

public class QueryRewriteOptionDto
{
    public string Sql { get; set; } = "";
    public string Approach { get; set; } = "";
    public string Rationale { get; set; } = "";
    public string TradeOff { get; set; } = "";
    public bool BusinessLogicPreserved { get; set; }
    public string BusinessLogicNote { get; set; } = "";
    public int GainPct { get; set; }
    public string IndexHintColumn { get; set; } = "";
}

public class QueryRewriteFindingDto
{
    public string Title { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Detail { get; set; } = "";
}

// ── AI Assistant ──────────────────────────────────────────────────────────────

public class AIAssistantAskRequest
{
    public string? JobID { get; set; }
    public string? Question { get; set; }
    /// <summary>
    /// "clear" wipes the session's chat history; anything else asks the question.
    /// </summary>
    public string? Action { get; set; }
}

public class AIAssistantAskResponse
{
    public bool Success { get; set; }
    public string? Answer { get; set; }
    public int TokensUsed { get; set; }
    public string? Error { get; set; }
    public List<AIAssistantChart> Charts { get; set; } = new();
}

public class AIMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
}

public class AIChatMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Type is the Chart.js chart type ("bar", "doughnut", ...).
/// </summary>
public class AIAssistantChart
{
    public string Title { get; set; } = "";
    public string Type { get; set; } = "bar";
    public WidgetChartData Data { get; set; } = new();
}

public class WidgetChartData
{
    public List<string> Labels { get; set; } = new();
    public string Unit { get; set; } = "";
    public List<WidgetChartDataset> Datasets { get; set; } = new();
}

/// <summary>
/// BackgroundColors colours each slice of a doughnut; line and bar series use the single colours.
/// </summary>
public class WidgetChartDataset
{
    public string Label { get; set; } = "";
    public List<double> Data { get; set; } = new();
    public string? BorderColor { get; set; }
    public string? BackgroundColor { get; set; }
    public List<string>? BackgroundColors { get; set; }
}

// ── AI dashboard ──────────────────────────────────────────────────────────────

public class CatalogEntry
{
    public int Id { get; set; }
    public string Section { get; set; } = "General";
    public string Purpose { get; set; } = "";
    public string QueryProcName { get; set; } = "";
    public string FromDateParam { get; set; } = "";
    public string ToDateParam { get; set; } = "";
    public string SourceFileLine { get; set; } = "";
    public string Notes { get; set; } = "";
    public string ExampleCommand { get; set; } = "";
    public string ValidationResult { get; set; } = "";
    public string WhyThisMatters { get; set; } = "";
}

/// <summary>
/// JobId "ALL" (or blank) runs the dashboard over every server the repository holds.
/// </summary>
public class AiDashboardRequest
{
    public string? JobId { get; set; }
    public string Prompt { get; set; } = "";
    /// <summary>
    /// The @FromDate/@ToDate window handed to the generated queries ends now and starts Days back.
    /// </summary>
    public int Days { get; set; } = 7;
}

public class AiDashboardResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Model { get; set; } = "";
    public List<AiDashboardWidget> Widgets { get; set; } = new();
}

/// <summary>
/// One result grid. Cell values travel as text so a grid posted back for export round-trips.
/// </summary>
public class AiDashboardWidget
{
    public string Title { get; set; } = "";
    public string ChartType { get; set; } = "table";
    public string Sql { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public List<List<string?>> Rows { get; set; } = new();
    public bool Truncated { get; set; }
    public string? Error { get; set; }
}

public class AiExportRequest
{
    public string? Title { get; set; }
    public List<AiExportSheet> Sheets { get; set; } = new();
}

public class AiExportSheet
{
    public string? Name { get; set; }
    public List<string>? Columns { get; set; }
    public List<List<string?>>? Rows { get; set; }
}

public class ReadOnlyUserProvisionRequest
{
    public string LoginName { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// True stores the credentials without creating the login on the server.
    /// </summary>
    public bool SaveOnly { get; set; }
}

public class ReadOnlyUserStatusDto
{
    public bool IsConfigured { get; set; }
    public string LoginName { get; set; } = "";
    public bool CanConnect { get; set; }
    public string Message { get; set; } = "";
    public string PermissionScript { get; set; } = "";
}
