/*
 * Turns the system_health ring buffer XML into deadlock reports sorted newest first and labels how
 * fine-grained their timestamps are. Each xml_deadlock_report event becomes one report holding its
 * inner deadlock element as XML text.
 */
using System.Globalization;
using System.Xml.Linq;
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    /// <summary>
    /// Reads the system_health ring_buffer target data: one report per xml_deadlock_report event,
    /// newest first. The ring buffer names no files, so XmlFiles stays empty. Unparsable XML leaves
    /// the result empty.
    /// </summary>
    private static void ParseDeadlockRingBufferXml(string xmlData, DeadlockRingBufferResult ring)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xmlData); }
        catch { return; }

        // -1 means no timestamp has been read yet. The value ends as the most fractional digits
        // seen on any event.
        int fractionDigits = -1;
        foreach (var ev in doc.Descendants("event").Where(e => (string?)e.Attribute("name") == "xml_deadlock_report"))
        {
            var stamp = (string?)ev.Attribute("timestamp") ?? "";
            // A stamp without an offset is taken as UTC, and one with an offset is converted to
            // UTC. An event with a missing or unreadable stamp is skipped entirely.
            if (!DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var eventTime))
                continue;

            int dot = stamp.IndexOf('.');
            // Only the digits right after the dot count, so ".1234567Z" gives 7 and ".123" gives
            // 3. A stamp with no dot counts as 0.
            if (dot >= 0) fractionDigits = Math.Max(fractionDigits, stamp.Substring(dot + 1).TakeWhile(char.IsDigit).Count());
            else fractionDigits = Math.Max(fractionDigits, 0);

            var deadlock = ev.Descendants("deadlock").FirstOrDefault();
            ring.Reports.Add(new DeadlockRingReport
            {
                EventTimeUtc = eventTime,
                EventTimeDisplay = eventTime.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture),
                DeadlockXml = deadlock?.ToString() ?? ""
            });
        }

        ring.Reports = ring.Reports.OrderByDescending(r => r.EventTimeUtc).ToList();
        ring.TotalDeadlocks = ring.Reports.Count;
        ring.XmlCount = ring.XmlFiles.Count;
        // Example: 7 digits is past 3, so the label reads "microsecond precision". -1, when no
        // event was kept, leaves the label empty.
        ring.TimestampPrecision = fractionDigits switch
        {
            < 0 => "",
            0 => "second precision",
            <= 3 => "millisecond precision",
            _ => "microsecond precision"
        };
    }
}
