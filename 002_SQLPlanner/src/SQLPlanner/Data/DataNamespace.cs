// SQLPlanner.Data is imported by DataModelerService.TableDesign, LiveMonitorService.MySqlLive/.PostgreSqlLive/.SqlServerLive and the views'
// _ViewImports; none of the compiled code uses a type from it.
namespace SQLPlanner.Data
{
}
