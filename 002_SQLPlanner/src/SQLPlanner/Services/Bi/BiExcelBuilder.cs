/*
 * Builds a complete .xlsx workbook in memory from a list of BiSheet objects and returns its bytes.
 * The sheet names are made valid and unique first, and those names are then reused in
 * workbook.xml. Numbered parts tie everything together: sheet i+1 is relationship rId(i+1) in the
 * workbook, and a sheet with a chart gets drawing, relationship and image parts with the same
 * number. Each entry is written and closed before the next one is created.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Writes sheets as an .xlsx workbook (Office Open XML, the minimal parts), one worksheet per
/// sheet with its column names as the first row. Numbers are written as numbers, everything else
/// as inline strings. A sheet's ChartPng is placed as a picture to the right of its grid.
/// </summary>
public static class BiExcelBuilder
{
    private const string SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PkgRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static byte[] Build(List<BiSheet> sheets)
    {
        // A workbook must hold at least one sheet.
        if (sheets == null || sheets.Count == 0) sheets = new List<BiSheet> { new BiSheet { Name = "Sheet1" } };
        var names = SheetNames(sheets);
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposal writes the zip's
        // central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var types = new System.Text.StringBuilder();
            types.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">")
                 .Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>")
                 .Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>")
                 .Append("<Default Extension=\"png\" ContentType=\"image/png\"/>")
                 .Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            for (int i = 1; i <= sheets.Count; i++)
            {
                types.Append("<Override PartName=\"/xl/worksheets/sheet").Append(i).Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                // Only sheets that pass HasChart get a drawing override; their numbers match the
                // drawing parts written later.
                if (HasChart(sheets[i - 1]))
                    types.Append("<Override PartName=\"/xl/drawings/drawing").Append(i).Append(".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
            }
            types.Append("</Types>");
            Part(zip, "[Content_Types].xml", types.ToString());
            Part(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");

            using (var xml = Xml(zip, "xl/workbook.xml"))
            {
                xml.WriteStartElement("workbook", SheetNs);
                // This declares the r prefix, so the relationship id attributes below are written
                // as r:id.
                xml.WriteAttributeString("xmlns", "r", null, RelNs);
                xml.WriteStartElement("sheets", SheetNs);
                for (int i = 0; i < sheets.Count; i++)
                {
                    xml.WriteStartElement("sheet", SheetNs);
                    xml.WriteAttributeString("name", names[i]);
                    xml.WriteAttributeString("sheetId", (i + 1).ToString(CultureInfo.InvariantCulture));
                    // The id rId(i+1) must match the relationship written for the same index in
                    // workbook.xml.rels below.
                    xml.WriteAttributeString("id", RelNs, "rId" + (i + 1));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            var rels = new System.Text.StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 1; i <= sheets.Count; i++)
                rels.Append("<Relationship Id=\"rId").Append(i).Append("\" Type=\"").Append(RelNs).Append("/worksheet\" Target=\"worksheets/sheet").Append(i).Append(".xml\"/>");
            rels.Append("</Relationships>");
            Part(zip, "xl/_rels/workbook.xml.rels", rels.ToString());

            for (int i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                using (var xml = Xml(zip, "xl/worksheets/sheet" + (i + 1) + ".xml"))
                {
                    xml.WriteStartElement("worksheet", SheetNs);
                    xml.WriteAttributeString("xmlns", "r", null, RelNs);
                    xml.WriteStartElement("sheetData", SheetNs);
                    // The column names form the first row, ahead of the data rows.
                    WriteRow(xml, sheet.Columns.Cast<object?>());
                    foreach (var row in sheet.Rows) WriteRow(xml, row);
                    xml.WriteEndElement();
                    if (HasChart(sheet))
                    {
                        xml.WriteStartElement("drawing", SheetNs);
                        // rId1 resolves through this sheet's own rels file, so every chart sheet
                        // can use the same id.
                        xml.WriteAttributeString("id", RelNs, "rId1");
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                // The chart parts are created only after the sheet's writer has been disposed,
                // which closes its entry first.
                if (HasChart(sheet)) WriteChart(zip, i + 1, sheet);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// A PNG longer than 24 bytes is enough to hold the IHDR width and height that WriteChart
    /// reads.
    /// </summary>
    private static bool HasChart(BiSheet s) => s.ChartPng != null && s.ChartPng.Length > 24;

    /// <summary>The picture's drawing part, its relationships and the PNG itself, anchored one column right of the grid.</summary>
    private static void WriteChart(ZipArchive zip, int n, BiSheet sheet)
    {
        var png = sheet.ChartPng!;
        // Width and height sit big-endian in the IHDR chunk; 9525 EMU per pixel at 96 dpi.
        long cx = (long)((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]) * 9525;
        long cy = (long)((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]) * 9525;
        // Anchor columns and rows are zero-based. With 3 columns, A to C, the picture starts at
        // index 4, which is column E, leaving D empty, and it starts on the second row.
        int col = sheet.Columns.Count + 1;
        Part(zip, "xl/worksheets/_rels/sheet" + n + ".xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"" + PkgRelNs + "\">" +
            "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/drawing\" Target=\"../drawings/drawing" + n + ".xml\"/></Relationships>");
        Part(zip, "xl/drawings/_rels/drawing" + n + ".xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"" + PkgRelNs + "\">" +
            "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/image\" Target=\"../media/image" + n + ".png\"/></Relationships>");
        Part(zip, "xl/drawings/drawing" + n + ".xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" " +
            "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"" + RelNs + "\"><xdr:oneCellAnchor>" +
            "<xdr:from><xdr:col>" + col + "</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>1</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>" +
            "<xdr:ext cx=\"" + cx + "\" cy=\"" + cy + "\"/><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"2\" name=\"Chart " + n + "\"/><xdr:cNvPicPr/></xdr:nvPicPr>" +
            "<xdr:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>" +
            "<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"" + cx + "\" cy=\"" + cy + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr>" +
            "</xdr:pic><xdr:clientData/></xdr:oneCellAnchor></xdr:wsDr>");
        using var img = zip.CreateEntry("xl/media/image" + n + ".png").Open();
        img.Write(png, 0, png.Length);
    }

    /// <summary>Excel's rules: at most 31 characters, none of []:*?/\ and unique ignoring case.</summary>
    private static List<string> SheetNames(List<BiSheet> sheets)
    {
        // Comparing names without regard to case catches names such as "Waits" and "waits".
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var s in sheets)
        {
            // For example, "Q1/Sales" becomes "Q1_Sales". Surrounding spaces and apostrophes are
            // trimmed off.
            var baseName = new string((s.Name ?? "").Select(c => "[]:*?/\\".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().Trim('\'');
            // A blank name becomes "Sheet" followed by its position; the loop below still handles
            // a clash with a name given explicitly.
            if (baseName.Length == 0) baseName = "Sheet" + (names.Count + 1);
            if (baseName.Length > 31) baseName = baseName.Substring(0, 31);
            var name = baseName;
            for (int n = 2; !used.Add(name); n++)
            {
                var suffix = " (" + n + ")";
                // A duplicate gets " (2)", then " (3)" and so on. For a 31-character name, the
                // base is cut to 27 characters so that name and suffix still fit in 31.
                name = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
            }
            names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// This works like the exporter's row writer, except that DateTime values have no milliseconds
    /// and the date text is also passed through Clean.
    /// </summary>
    private static void WriteRow(XmlWriter xml, IEnumerable<object?> cells)
    {
        xml.WriteStartElement("row", SheetNs);
        foreach (var v in cells)
        {
            xml.WriteStartElement("c", SheetNs);
            switch (v)
            {
                case null:
                    break;
                case byte or short or int or long or float or double or decimal:
                    xml.WriteElementString("v", SheetNs, Convert.ToString(v, CultureInfo.InvariantCulture));
                    break;
                default:
                    xml.WriteAttributeString("t", "inlineStr");
                    xml.WriteStartElement("is", SheetNs);
                    xml.WriteElementString("t", SheetNs, Clean(v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""));
                    xml.WriteEndElement();
                    break;
            }
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    // XML 1.0 has no place for most control characters; they are dropped.
    private static string Clean(string s) => string.Concat(s.Where(XmlConvert.IsXmlChar));

    // CloseOutput: the entry must be closed before the next one is created.
    private static XmlWriter Xml(ZipArchive zip, string name) =>
        XmlWriter.Create(zip.CreateEntry(name).Open(), new XmlWriterSettings { CloseOutput = true });

    private static void Part(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }
}
