using System.Globalization;
using System.Text;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>Writes one sheet as RFC 4180 CSV, UTF-8 with a byte-order mark so Excel reads it as UTF-8.</summary>
public static class BiCsvBuilder
{
    public static byte[] Build(BiSheet sheet)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", sheet.Columns.Select(Field))).Append("\r\n");
        foreach (var row in sheet.Rows)
            sb.Append(string.Join(",", row.Select(v => Field(Convert.ToString(v, CultureInfo.InvariantCulture))))).Append("\r\n");
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        return Encoding.UTF8.GetPreamble().Concat(body).ToArray();
    }

    // A field holding a comma, quote or line break is quoted, with quotes doubled.
    private static string Field(string? s)
    {
        s ??= "";
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
