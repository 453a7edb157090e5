// SQLPlanner.Data is imported by DataModelerService.15, LiveMonitorService.4/.11/.13 and the views'
// _ViewImports; none of the compiled code uses a type from it.
namespace SQLPlanner.Data
{
}
