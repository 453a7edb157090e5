/*
 * Mutable classes holding dashboard data: long-query and alert rows, drive-usage trends with
 * summary figures, and a chart payload of labels plus datasets, gathered into DashboardViewModel.
 * Most strings start empty and every list starts as a new empty list, so only the few members left
 * without an initializer begin as null.
 */
namespace SQLPlanner.Models;

/// <summary>
/// Every metric here is a string, so figures such as CPU seconds or read megabytes are held already
/// formatted; the four flags default to false.
/// </summary>
public class LongQueryDetailRow
{
    public bool ImplicitConversionFound { get; set; }
    public bool IndexScanFound { get; set; }
    public bool MissingIndexFound { get; set; }
    public bool HasPlan { get; set; }
    /// <summary>
    /// PlanToken and AiToken have no initializer, unlike the other strings, so they stay null until
    /// assigned.
    /// </summary>
    public string PlanToken { get; set; }
    public string AiToken { get; set; }
    public string DatabaseName { get; set; } = "";
    public string EventName { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public string CpuTimeSec { get; set; } = "";
    public string DurationSec { get; set; } = "";
    public string PhysicalReadsMb { get; set; } = "";
    public string LogicalReadsMb { get; set; } = "";
    public string WritesMb { get; set; } = "";
    public string RowCount { get; set; } = "";
    public string ExecutedCount { get; set; } = "";
    public string ClientAppName { get; set; } = "";
    public string ClientHostName { get; set; } = "";
    public string NtUserName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string SqlText { get; set; } = "";
    public string Statement { get; set; } = "";
    public string PlanHandle { get; set; } = "";
}

public class AlertDetailRow
{
    public string ServerAddress { get; set; } = "";
    public string FromTime { get; set; } = "";
    public string ToTime { get; set; } = "";
    public string Descriptions { get; set; } = "";
}

public class AlertDetailResponse
{
    public string CategoryName { get; set; } = "";
    public string Remedy { get; set; } = "";
    public string RootCause { get; set; } = "";
    /// <summary>
    /// Both lists start empty, so callers can add to them without creating them first.
    /// </summary>
    public List<AlertDetailRow> Rows { get; set; } = new();
    public List<ServerItem> Servers { get; set; } = new();
}

public class DriveTrendPoint
{
    public string T { get; set; } = "";
    public double UsedGb { get; set; }
    public double FreeGb { get; set; }
    public double TotalGb { get; set; }
    public double UsedPct { get; set; }
}

public class DriveTrendKpis
{
    public double CurrentUsedGb { get; set; }
    public double CurrentFreeGb { get; set; }
    public double TotalGb { get; set; }
    public double CurrentUsedPct { get; set; }
    public double ChangeGb { get; set; }
    public double ChangePctPoints { get; set; }
    /// <summary>
    /// Only these two figures are nullable, so they can hold no value while the other numbers
    /// default to zero.
    /// </summary>
    public double? GrowthPerDayGb { get; set; }
    public double? DaysToFull { get; set; }
    public double PeakUsedPct { get; set; }
    public string PeakAt { get; set; } = "";
    public string FirstAt { get; set; } = "";
    public string LastAt { get; set; } = "";
    public int Samples { get; set; }
}

public class DriveTrendResponse
{
    public string Server { get; set; } = "";
    public string Drive { get; set; } = "";
    public int Days { get; set; }
    /// <summary>
    /// Kpis has no initializer and is null until set.
    /// </summary>
    public DriveTrendKpis Kpis { get; set; }
    public List<DriveTrendPoint> Points { get; set; } = new();
}

public class DashboardViewModel
{
    public CpuChartPayload CpuChart { get; set; } = new();
    public List<AlertRow> Alerts { get; set; } = new();
    public List<DeadlockBlockingRow> DeadlockBlocking { get; set; } = new();
    public List<DiskSpaceRow> DiskSpace { get; set; } = new();
    public List<AgentJobRow> AgentJobs { get; set; } = new();
    public List<QueryCpuRangeRow> QueryCpuRanges { get; set; } = new();
    /// <summary>
    /// The license message is declared nullable and starts as null, unlike the chart and the five
    /// lists.
    /// </summary>
    public string? LicenseInfoMessage { get; set; }
}

public class CpuChartPayload
{
    public List<string> Labels { get; set; } = new();
    public List<CpuChartDataset> Datasets { get; set; } = new();
}

public class CpuChartDataset
{
    public string Label { get; set; } = "";
    /// <summary>
    /// Nullable entries let a dataset hold a point with no value.
    /// </summary>
    public List<double?> Data { get; set; } = new();
    /// <summary>
    /// A dataset keeps this hex color as its line color unless it is set.
    /// </summary>
    public string BorderColor { get; set; } = "#337ab7";
}
