// Stand-in for SQL Server: system procedures the product calls that the stand-in answers itself.
namespace SqlServerStandIn;

public static class Builtins
{
    /// <summary>True when name is a system procedure the stand-in runs; false for user procedures.</summary>
    public static bool TryRun(Engine engine, string name, ExecStmt e)
    {
        return false;
    }
}
