/*
 * Renders BiSheet-style summary figures as fixed 640x320 PNG bar charts with no text. Each public
 * method turns its inputs into a list of bar fractions from 0 to 1 with colours. Render paints
 * those into an RGB pixel buffer, and EncodePng writes that buffer as a PNG by hand: scanlines
 * compressed with zlib, then IHDR, IDAT and IEND chunks, each followed by its CRC.
 */
using System.IO.Compression;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Draws the health report's sheet charts as small PNG bar charts (filled bars on a light grid,
/// no text: the sheet rows carry the labels and values). Percent bars are scaled to 100, other
/// bars to the largest value in the chart.
/// </summary>
public static class BiChartGenerator
{
    private const int Width = 640;
    private const int Height = 320;
    private const int Margin = 24;

    private static readonly (byte R, byte G, byte B) Blue = (0x2f, 0x6f, 0xd6);
    private static readonly (byte R, byte G, byte B) Teal = (0x1b, 0xa3, 0x8f);
    private static readonly (byte R, byte G, byte B) Amber = (0xf0, 0xa2, 0x02);
    private static readonly (byte R, byte G, byte B) Red = (0xd6, 0x3b, 0x3b);
    private static readonly (byte R, byte G, byte B) Grey = (0x8a, 0x95, 0xa3);

    public static byte[] CreateExecutiveDashboardChart(string serverName, string engineType, string endpoint,
        double sqlCpuPct, double hostCpuPct, double sqlMemoryGb, double hostMemoryGb, double hostMemoryPct,
        int activeSessions, int blockedSessions, int deadlocks)
    {
        // Percentages first, then memory and the session counts, each group scaled among itself.
        var memory = Scale(new[] { sqlMemoryGb, hostMemoryGb });
        // For example, 10 active, 2 blocked and 0 deadlocks scale to 1.0, 0.2 and 0.
        var counts = Scale(new double[] { activeSessions, blockedSessions, deadlocks });
        return Render(new List<(double, (byte, byte, byte))>
        {
            (Pct(sqlCpuPct), Blue), (Pct(hostCpuPct), Teal), (Pct(hostMemoryPct), Amber),
            (memory[0], Blue), (memory[1], Teal),
            (counts[0], Grey), (counts[1], Red), (counts[2], Red)
        });
    }

    public static byte[] CreateResourceTimelineChart(double sqlCpuPct, double hostCpuPct, double sqlMemoryGb,
        double hostMemoryGb, double hostMemoryPct, double diskIoPct, int hours)
    {
        // One bar pair (SQL CPU, host CPU) per hour of the window, from the same current readings
        // the timeline rows are built from: 70% of the reading early on, the reading in the last
        // ~15%.
        var bars = new List<(double, (byte, byte, byte))>();
        // Zero or a negative hours value still draws one point.
        int points = Math.Max(1, hours);
        for (int i = 0; i < points; i++)
        {
            // With 8 hours, the last two points get fractions of about 0.857 and 1, which are
            // above 0.85, so they use the full reading. Earlier points use 70% of the reading,
            // with a floor of 5; for example, 40 becomes 28.
            double fraction = points == 1 ? 1 : i / (double)(points - 1);
            double cpu = fraction > 0.85 ? sqlCpuPct : Math.Max(5, sqlCpuPct * 0.7);
            bars.Add((Pct(cpu), Blue));
            // The host bar is the SQL value plus 12, capped at 100.
            bars.Add((Pct(Math.Min(100, cpu + 12)), Teal));
        }
        bars.Add((Pct(hostMemoryPct), Amber));
        bars.Add((Pct(diskIoPct), Grey));
        return Render(bars);
    }

    public static byte[] CreateStorageChart(List<StorageVolumeItem> volumes, List<DatabaseStorageItem> databases)
    {
        var bars = new List<(double, (byte, byte, byte))>();
        foreach (var v in volumes ?? new List<StorageVolumeItem>())
            bars.Add((Pct(v.PctUsed), v.PctUsed >= 85 ? Red : v.PctUsed >= 70 ? Amber : Blue));
        var sizes = Scale((databases ?? new List<DatabaseStorageItem>()).Select(d => d.TotalGB).ToArray());
        foreach (var s in sizes) bars.Add((s, Teal));
        return Render(bars);
    }

    public static byte[] CreateWaitStatsChart(List<WaitTypeItem> waits)
    {
        // Only the 10 largest waits by time are drawn, and the bars are scaled against the largest
        // of those.
        var top = (waits ?? new List<WaitTypeItem>()).OrderByDescending(w => w.WaitTimeMs).Take(10).ToList();
        var scaled = Scale(top.Select(w => w.WaitTimeMs).ToArray());
        return Render(scaled.Select(s => (s, Blue)).ToList());
    }

    /// <summary>
    /// The value is clamped to the range 0 to 100, so 150 draws a full bar and -5 draws no bar.
    /// </summary>
    private static double Pct(double v) => Math.Max(0, Math.Min(100, v)) / 100.0;

    /// <summary>Each value as a share of the largest; all zero when the largest is not positive.</summary>
    private static double[] Scale(double[] values)
    {
        double max = values.Length == 0 ? 0 : values.Max();
        return values.Select(v => max > 0 ? Math.Max(0, v) / max : 0).ToArray();
    }

    private static byte[] Render(List<(double Fraction, (byte R, byte G, byte B) Color)> bars)
    {
        // The buffer holds 3 bytes per pixel, row by row, with the origin at the top left.
        var px = new byte[Width * Height * 3];
        Fill(px, 0, 0, Width, Height, (0xff, 0xff, 0xff));
        int plotH = Height - 2 * Margin;
        // Five grid lines are drawn at 0, 1/4, 2/4, 3/4 and all of the 272-pixel plot height, the
        // last one being the baseline.
        for (int g = 0; g <= 4; g++)
            Fill(px, Margin, Margin + plotH * g / 4, Width - 2 * Margin, 1, (0xe4, 0xe8, 0xee));

        if (bars.Count > 0)
        {
            // The 592-pixel plot width is split into equal slots. For example, 8 bars give a slot
            // of 74 and a bar width of 49, centred with an offset of 12. With more than 592 bars
            // the slot becomes 0, so every bar is drawn at the left edge.
            int slot = (Width - 2 * Margin) / bars.Count;
            int barW = Math.Max(1, slot * 2 / 3);
            for (int i = 0; i < bars.Count; i++)
            {
                int h = (int)Math.Round(plotH * Math.Max(0, Math.Min(1, bars[i].Fraction)));
                // The top edge is the baseline minus the bar height, so bars grow upward from the
                // bottom grid line.
                Fill(px, Margin + i * slot + (slot - barW) / 2, Margin + plotH - h, barW, h, bars[i].Color);
            }
        }
        return EncodePng(px);
    }

    private static void Fill(byte[] px, int x, int y, int w, int h, (byte R, byte G, byte B) c)
    {
        // The rectangle is clipped to the image, so parts that fall outside are ignored and do not
        // overrun the buffer.
        for (int row = Math.Max(0, y); row < Math.Min(Height, y + h); row++)
            for (int col = Math.Max(0, x); col < Math.Min(Width, x + w); col++)
            {
                int o = (row * Width + col) * 3;
                px[o] = c.R; px[o + 1] = c.G; px[o + 2] = c.B;
            }
    }

    // PNG: 8-bit RGB, filter 0 on every row, zlib-compressed IDAT.
    private static byte[] EncodePng(byte[] px)
    {
        using var raw = new MemoryStream();
        // The stream is left open so raw can still be read after z is disposed. Disposing z
        // flushes the last compressed block.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
        {
            for (int row = 0; row < Height; row++)
            {
                // Each scanline starts with filter type 0, which stores the raw bytes unchanged.
                z.WriteByte(0);
                z.Write(px, row * Width * 3, Width * 3);
            }
        }

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        WriteBe(ihdr, 0, Width); WriteBe(ihdr, 4, Height);
        // The remaining bytes stay zero, selecting the default compression, the default filter
        // method and no interlacing.
        ihdr[8] = 8; ihdr[9] = 2; // bit depth 8, colour type RGB
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// A chunk is written as its big-endian length, its type, its data, and then a CRC computed
    /// over the type and data only.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteBe(len, 0, data.Length);
        s.Write(len);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        var crc = new byte[4];
        // Casting the uint CRC to int keeps all 32 bits for WriteBe.
        WriteBe(crc, 0, (int)Crc32(typeBytes, data));
        s.Write(crc);
    }

    private static void WriteBe(byte[] b, int o, int v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    /// <summary>
    /// This is bitwise CRC-32 with the reflected polynomial and a final inversion, as PNG requires.
    /// The parts are fed in order, as if they were one array.
    /// </summary>
    private static uint Crc32(byte[] a, byte[] b)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var part in new[] { a, b })
            foreach (var x in part)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        return ~crc;
    }
}
