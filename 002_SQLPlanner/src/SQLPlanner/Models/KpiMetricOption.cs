/*
 * Key and display label for one selectable KPI metric, both empty by default.
 */
namespace SQLPlanner.Models
{
    public class KpiMetricOption
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
    }
}
