/*
 * Declares an empty internal class in the console application's namespace.
 */
namespace SQLTaskRunConsoleApp
{
    class DataSetAlertReports
    {
    }
}
