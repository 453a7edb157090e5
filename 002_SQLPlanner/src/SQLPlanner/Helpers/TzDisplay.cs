using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace SQLPlanner.Helpers;

public static class TzDisplay
{
    /// <summary>Timezone to display times in: the monitored server's saved TimeZoneId.
    /// Falls back to the local time zone (never throws) if the server's id, or its
    /// connection string, can't be resolved.</summary>
    public static TimeZoneInfo ZoneForServer(long serverId, string? connectionString)
    {
        // With no connection string there is no lookup: the local zone is returned without opening
        // a connection.
        if (string.IsNullOrWhiteSpace(connectionString)) return TimeZoneInfo.Local;
        // A connection, query or zone-data failure ends in the catch below, so time display never
        // fails because of this lookup.
        try
        {
            using var conn = new SqlConnection(connectionString);
            using var cmd  = new SqlCommand(
                "SELECT TimeZoneId FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @sid;", conn);
            cmd.Parameters.AddWithValue("@sid", serverId);
            conn.Open();
            var result = cmd.ExecuteScalar();
            if (result != null && result != DBNull.Value)
            {
                var id = result.ToString();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // Ids come from the host OS time zone list. A saved id this machine doesn't
                    // know is treated like a missing one.
                    try { return TimeZoneInfo.FindSystemTimeZoneById(id!); }
                    catch (TimeZoneNotFoundException) { /* bad saved value - fall through */ }
                }
            }
        }
        catch { /* best-effort */ }
        return TimeZoneInfo.Local;
    }

    /// <summary>The local time zone of the machine running the application.</summary>
    public static TimeZoneInfo ViewerZone() => TimeZoneInfo.Local;

    /// <summary>Converts a UTC DateTime to the given timezone; an unspecified Kind is treated as UTC.</summary>
    public static DateTime ToZone(DateTime utc, TimeZoneInfo tz)
    {
        // Callers must not pass DateTimeKind.Local values: ConvertTimeFromUtc throws
        // ArgumentException for them.
        if (utc.Kind == DateTimeKind.Unspecified)
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
    }
}
