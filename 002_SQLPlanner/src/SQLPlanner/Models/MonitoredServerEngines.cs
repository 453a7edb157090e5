/*
 * Holds four engine names as string constants and two authentication modes as the byte codes 1 and
 * 2.
 */
namespace SQLPlanner.Models;

public static class MonitoredServerEngines
{
    public const string SqlServer = "SqlServer";
    public const string PostgreSQL = "PostgreSQL";
    public const string MySQL = "MySQL";
    public const string Oracle = "Oracle";
    public const byte AuthSql = 1;
    public const byte AuthWindows = 2;
}
