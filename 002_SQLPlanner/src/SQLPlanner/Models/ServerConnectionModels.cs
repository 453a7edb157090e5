namespace SQLPlanner.Models;

/// <summary>Result of saving or deleting a monitored server registration.</summary>
public class ServerConnectionSaveResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// <summary>Non-fatal problems, such as a scheduled task that could not be registered.</summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>One category of the General Menu dropdown.</summary>
public class NavCategory
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public List<NavItem> Items { get; set; } = new();
}

/// <summary>One General Menu entry: a Controller/Action pair or an ExternalUrl.</summary>
public class NavItem
{
    public string Text { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Controller { get; set; }
    public string? Action { get; set; }
    public string? ExternalUrl { get; set; }
}
