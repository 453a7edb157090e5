// SQLPlanner.Utility is imported by the views' _ViewImports (the compiled Help views
// NotificationSetting and ScriptingAutomation); none of the compiled code uses a type from it.
namespace SQLPlanner.Utility
{
}
