/*
 * Writes an .xlsx package by hand with ZipArchive. The package holds the content types, the
 * package and workbook relationships, a workbook listing the sheets, a two-entry style sheet and
 * one worksheet part per sheet. SheetNames first produces names Excel accepts. Position i then
 * ties each sheet to sheet<i>.xml, sheetId i and relationship rId<i>, and the style sheet takes
 * the next free id. SheetXml and Cell write cells as numbers, booleans or inline strings, so no
 * shared string table is needed. Xml escapes all text and attribute values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Sheets as an .xlsx workbook (Office Open XML, written directly): one worksheet per sheet,
    /// a bold header row, numbers as numbers, everything else as inline text.
    /// </summary>
    public static class sqlp_bi_Excel
    {
        /// <summary>
        /// Returns the whole file as bytes. A null or empty list still yields a valid workbook with
        /// one empty sheet named Report.
        /// </summary>
        public static byte[] Build(List<sqlp_bi_Sheet> sheets)
        {
            // A workbook must hold at least one worksheet.
            if (sheets == null || sheets.Count == 0) sheets = new List<sqlp_bi_Sheet> { new sqlp_bi_Sheet { Name = "Report" } };
            List<string> names = SheetNames(sheets);

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives disposing the archive. The
                // archive writes its central directory on dispose, which is why ToArray runs only
                // after this block closes.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    StringBuilder types = new StringBuilder();
                    types.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
                         .Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">")
                         .Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>")
                         .Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>")
                         .Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>")
                         .Append("<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                    // Each worksheet part needs its own override entry, numbered from 1 to match
                    // the part names written at the end.
                    for (int i = 1; i <= sheets.Count; i++)
                        types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i).Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    types.Append("</Types>");
                    Put(zip, "[Content_Types].xml", types.ToString());

                    Put(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                        "</Relationships>");

                    StringBuilder wb = new StringBuilder();
                    StringBuilder rels = new StringBuilder();
                    wb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
                      .Append("<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
                    rels.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
                        .Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                    // With three sheets this gives sheetId and rId 1 to 3, and the styles
                    // relationship below becomes rId4.
                    for (int i = 1; i <= sheets.Count; i++)
                    {
                        wb.Append("<sheet name=\"").Append(Xml(names[i - 1])).Append("\" sheetId=\"").Append(i).Append("\" r:id=\"rId").Append(i).Append("\"/>");
                        rels.Append("<Relationship Id=\"rId").Append(i).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet").Append(i).Append(".xml\"/>");
                    }
                    wb.Append("</sheets></workbook>");
                    rels.Append("<Relationship Id=\"rId").Append(sheets.Count + 1).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
                    rels.Append("</Relationships>");
                    Put(zip, "xl/workbook.xml", wb.ToString());
                    Put(zip, "xl/_rels/workbook.xml.rels", rels.ToString());

                    // Style 0 = normal, style 1 = bold (the header row).
                    Put(zip, "xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                        "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
                        "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                        "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
                        "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
                        "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>" +
                        "</styleSheet>");

                    // Part names use the same 1-based numbering that the workbook relationships
                    // point to.
                    for (int i = 0; i < sheets.Count; i++)
                        Put(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", SheetXml(sheets[i]));
                }
                return ms.ToArray();
            }
        }

        private static string SheetXml(sqlp_bi_Sheet sh)
        {
            // Missing columns or rows give a sheet holding only an empty header row.
            List<string> cols = sh.Columns ?? new List<string>();
            List<List<object>> rows = sh.Rows ?? new List<List<object>>();
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
              .Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            sb.Append("<row r=\"1\">");
            // The header row is row 1 with style 1 (bold), so data rows start at row 2.
            for (int c = 0; c < cols.Count; c++) Cell(sb, c, 1, cols[c], 1);
            sb.Append("</row>");
            for (int r = 0; r < rows.Count; r++)
            {
                sb.Append("<row r=\"").Append(r + 2).Append("\">");
                List<object> row = rows[r] ?? new List<object>();
                // Only as many values as there are columns are written. Extra values in a row are
                // dropped, and a short row leaves the remaining cells absent.
                for (int c = 0; c < cols.Count && c < row.Count; c++) Cell(sb, c, r + 2, row[c], 0);
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        private static void Cell(StringBuilder sb, int col, int row, object v, int style)
        {
            // Null and DBNull produce no cell element at all, so the cell stays empty.
            if (v == null || v == DBNull.Value) return;
            string r = ColumnName(col) + row;
            string s = style == 1 ? " s=\"1\"" : "";
            // Booleans use the b type with 1 or 0.
            if (v is bool)
            { sb.Append("<c r=\"").Append(r).Append("\" t=\"b\"").Append(s).Append("><v>").Append((bool)v ? "1" : "0").Append("</v></c>"); return; }
            // Numeric types are written without a type attribute and with invariant formatting, so
            // a decimal comma never reaches the file. char is not in this list and is written as
            // text.
            if (v is byte || v is short || v is int || v is long || v is float || v is double || v is decimal || v is sbyte || v is ushort || v is uint || v is ulong)
            {
                sb.Append("<c r=\"").Append(r).Append("\"").Append(s).Append("><v>")
                  .Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("</v></c>");
                return;
            }
            // Dates are written as text in a fixed format, not as Excel date serials. Everything
            // else uses its invariant string form.
            string text = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            // Excel holds at most 32,767 characters in a cell.
            if (text.Length > 32767) text = text.Substring(0, 32767);
            // xml:space="preserve" keeps the leading and trailing spaces of the text.
            sb.Append("<c r=\"").Append(r).Append("\" t=\"inlineStr\"").Append(s).Append("><is><t xml:space=\"preserve\">")
              .Append(Xml(text)).Append("</t></is></c>");
        }

        /// <summary>0 -> A, 25 -> Z, 26 -> AA, 701 -> ZZ, 702 -> AAA.</summary>
        public static string ColumnName(int index)
        {
            string name = "";
            // Bijective base 26. For index 27, n starts at 28, and the remainder step gives B.
            // Then n becomes 1, which gives A, and the loop stops at 0, so the result is AB.
            for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        /// <summary>
        /// Worksheet names Excel accepts: no []:*?/\ , at most 31 characters, not empty, and unique
        /// ignoring case ("Sales", "Sales (2)", ...).
        /// </summary>
        public static List<string> SheetNames(List<sqlp_bi_Sheet> sheets)
        {
            List<string> names = new List<string>();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sheets.Count; i++)
            {
                StringBuilder clean = new StringBuilder();
                // Each forbidden character or control character becomes an underscore, so "Q1/Q2"
                // becomes "Q1_Q2".
                foreach (char ch in (sheets[i].Name ?? "").Trim())
                    clean.Append("[]:*?/\\".IndexOf(ch) >= 0 || char.IsControl(ch) ? '_' : ch);
                // Leading and trailing apostrophes are removed after the cleanup.
                string baseName = clean.ToString().Trim('\'');
                // An empty result takes its position: the third sheet with no usable name becomes
                // Sheet3.
                if (baseName.Length == 0) baseName = "Sheet" + (i + 1);
                if (baseName.Length > 31) baseName = baseName.Substring(0, 31);
                string name = baseName;
                // used.Add fails on a name already taken, ignoring case. The number then grows
                // until a free name is found, and the base is cut so the total stays within 31.
                // For example, a 31-character base becomes its first 27 characters plus " (2)".
                for (int n = 2; !used.Add(name); n++)
                {
                    string suffix = " (" + n + ")";
                    name = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
                }
                names.Add(name);
            }
            return names;
        }

        private static string Xml(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    // Apostrophes are left unescaped; every attribute written in this file is
                    // quoted with double quotes.
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    default:
                        // Control characters other than tab, CR and LF are not allowed in XML 1.0.
                        if (ch < 0x20 && ch != '\t' && ch != '\r' && ch != '\n') sb.Append(' ');
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void Put(ZipArchive zip, string path, string content)
        {
            ZipArchiveEntry e = zip.CreateEntry(path, CompressionLevel.Optimal);
            using (Stream s = e.Open())
            {
                // Parts are written as UTF-8 without a byte order mark, matching the encoding
                // their XML declarations state.
                byte[] b = new UTF8Encoding(false).GetBytes(content);
                s.Write(b, 0, b.Length);
            }
        }
    }
}
