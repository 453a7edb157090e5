/*
 * Shapes for a specific-alert listing: each row holds job, server, time-window and description
 * values as strings that default to empty, and the response sends those rows together with a list
 * of server dropdown entries.
 */
using System.Collections.Generic;

namespace SQLPlanner.Models
{
    public class SpecificAlertRow
    {
        public string JobID { get; set; } = "";
        public string ServerAddress { get; set; } = "";
        public string FromTime { get; set; } = "";
        public string ToTime { get; set; } = "";
        public string Descriptions { get; set; } = "";
    }

    public class SpecificAlertResponse
    {
        public List<SpecificAlertRow> Rows { get; set; } = new List<SpecificAlertRow>();
        public List<ServerDropdownItem> Servers { get; set; } = new List<ServerDropdownItem>();
    }
}
