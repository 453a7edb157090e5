namespace SQLPlanner.Models;

/// <summary>The DB Manager page: the signed-in user's registered servers and saved dashboards.</summary>
public class DatabaseManagerViewModel
{
    public List<RegisteredServerRow> Servers { get; set; } = new();
    public List<DbManagerDashboardRow> Dashboards { get; set; } = new();
}

/// <summary>A RegisteredServers row as the page lists it (the password stays in the table).</summary>
public class RegisteredServerRow
{
    public int ServerId { get; set; }
    public string ServerName { get; set; } = "";
    public string Technology { get; set; } = "";
    public string Host { get; set; } = "";
    public int? Port { get; set; }
    public string? DefaultDatabase { get; set; }
    public string Username { get; set; } = "";
    public bool UseEncryption { get; set; }
}

/// <summary>A RegisteredServers row as the Save form posts it; Password is plain text until saved.</summary>
public class RegisteredServerForm : RegisteredServerRow
{
    public string? Password { get; set; }
}

/// <summary>A DbManager_Dashboards row with its DbManager_ScheduledReports row, if any.</summary>
public class DbManagerDashboardRow
{
    public long DashboardId { get; set; }
    public string Name { get; set; } = "";
    public int ServerId { get; set; }
    public string? DbName { get; set; }
    public string? QueryText { get; set; }
    public string? LayoutJson { get; set; }
    public DateTime? CreatedOn { get; set; }
    public string? Recipients { get; set; }
}

/// <summary>
/// The Save Dashboard form: the query, the layout 001 reads (rawOn, rawCap, reportTitle) and, when
/// Recipients is given, the mailed report's schedule row and the task's interval.
/// </summary>
public class DbManagerDashboardForm
{
    public int ServerId { get; set; }
    public string? DbName { get; set; }
    public string Name { get; set; } = "";
    public string QueryText { get; set; } = "";
    public bool RawOn { get; set; }
    public int RawCap { get; set; } = 1000;
    public string? ReportTitle { get; set; }
    public string? Recipients { get; set; }
    public string? EmailSubject { get; set; }
    public bool IncludeData { get; set; }
    public int MinRows { get; set; }
    public int IntervalMinutes { get; set; } = 1440;
}
