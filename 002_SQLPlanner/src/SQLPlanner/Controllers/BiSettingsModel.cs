/*
 * Holds BI settings as plain mutable properties: three optional path or URL strings, plus four
 * integer limits that default to 30, 500, 600 and 86400.
 */
namespace SQLPlanner.Controllers;

public class BiSettingsModel
{
    public string? ReportPath          { get; set; }
    public string? LogPath             { get; set; }
    public string? ViewerUrl           { get; set; }
    public int    RetentionDays       { get; set; } = 30;
    public int    MaxRowsPerWidget    { get; set; } = 500;
    public int    CacheSeconds        { get; set; } = 600;
    public int    CommandTimeoutSeconds { get; set; } = 86400;
}
