using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// One sheet as CSV (RFC 4180): a header line, then one line per row, CRLF line ends, UTF-8
    /// with a byte-order mark so Excel opens accents correctly.
    /// </summary>
    public static class sqlp_bi_Csv
    {
        public static byte[] Build(sqlp_bi_Sheet sheet)
        {
            StringBuilder sb = new StringBuilder();
            List<string> cols = (sheet == null ? null : sheet.Columns) ?? new List<string>();
            List<List<object>> rows = (sheet == null ? null : sheet.Rows) ?? new List<List<object>>();

            for (int i = 0; i < cols.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Field(cols[i])); }
            sb.Append("\r\n");
            foreach (List<object> row in rows)
            {
                // A short row is padded with empty fields so every line has the header's width.
                for (int i = 0; i < cols.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Field(row != null && i < row.Count ? row[i] : null));
                }
                sb.Append("\r\n");
            }
            byte[] bom = Encoding.UTF8.GetPreamble();
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] all = new byte[bom.Length + body.Length];
            Buffer.BlockCopy(bom, 0, all, 0, bom.Length);
            Buffer.BlockCopy(body, 0, all, bom.Length, body.Length);
            return all;
        }

        /// <summary>
        /// One field. Numbers and dates use the invariant culture ("12.5", "2026-01-31 13:00:00"),
        /// so the file reads the same on any locale. A field with a comma, quote, CR or LF is
        /// quoted, its quotes doubled; null is an empty field.
        /// </summary>
        public static string Field(object v)
        {
            if (v == null || v == DBNull.Value) return "";
            string s;
            if (v is DateTime) s = ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            else if (v is IFormattable) s = ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
            else s = Convert.ToString(v, CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
