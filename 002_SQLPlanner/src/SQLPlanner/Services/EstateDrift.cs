using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Checks shared by the estate probes, imported with "using static".
    /// </summary>
    public static class EstateDrift
    {
        /// <summary>
        /// Compares a value harvested by the collector with the one the instance reports now.
        /// Drift is recorded only when both values are non-blank and still differ after trimming,
        /// ignoring case.
        /// </summary>
        public static void RecordDrift(string label, string stored, string live, ServerEstateDetailDto dto)
        {
            if (!string.IsNullOrWhiteSpace(stored) && !string.IsNullOrWhiteSpace(live)
                && !string.Equals(stored.Trim(), live.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                dto.Drift.Add($"{label}: snapshot says \"{stored}\", instance reports \"{live}\"");
            }
        }
    }
}
