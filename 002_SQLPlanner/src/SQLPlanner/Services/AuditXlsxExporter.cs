/*
 * Writes the rows of a DbDataReader into one or more minimal .xlsx files, each holding a single
 * sheet named Audit, then can bundle those files into one zip. Rows are written straight to the
 * zip entry as they are read, so memory use does not grow with the row count. A new file is
 * started whenever rowsPerFile rows have been written. The reader must already be open and not yet
 * advanced, because ExportReader makes the first Read call itself.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace SQLPlanner.Services;

/// <summary>
/// Streams an export reader into .xlsx files of at most rowsPerFile rows each (one sheet per
/// file, a header row first), then zips them. Cells are inline strings or numbers, so no shared
/// string table is kept in memory.
/// </summary>
public static class AuditXlsxExporter
{
    private const string SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static List<string> ExportReader(DbDataReader reader, string[] headers, string dir, string baseName, int rowsPerFile)
    {
        Directory.CreateDirectory(dir);
        // Zero or a negative value falls back to 500000 rows per file.
        if (rowsPerFile <= 0) rowsPerFile = 500000;
        var files = new List<string>();
        // Reading one row ahead lets the loops know whether data remains before starting another
        // file.
        bool more = reader.Read();
        // A header-only file is still written when the reader has no rows.
        do
        {
            // Files are numbered from 1, as in baseName_1.xlsx and baseName_2.xlsx. ZipFile.Open
            // in Create mode throws if the path already exists, so a stale file of the same name
            // stops the export.
            var path = Path.Combine(dir, $"{baseName}_{files.Count + 1}.xlsx");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                WritePackageParts(zip);
                // Every file has exactly one worksheet part, and the fixed package parts point to
                // sheet1.xml.
                using var xml = XmlWriter.Create(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
                xml.WriteStartElement("worksheet", SheetNs);
                xml.WriteStartElement("sheetData", SheetNs);
                WriteRow(xml, headers);
                // This buffer is reused for every row, and its length follows the reader's column
                // count, not the number of headers.
                var values = new object[reader.FieldCount];
                // For example, with rowsPerFile 2 and 5 rows, the files hold 2, 2 and 1 rows. With
                // exactly 4 rows, only two files are written, because the read after the fourth
                // row sets more to false and the do-while ends.
                for (int n = 0; more && n < rowsPerFile; n++)
                {
                    // Columns are read in order, as a sequential-access reader requires.
                    for (int i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
                    // A null entry still writes an empty cell, which keeps later values in their
                    // columns, since cells carry no explicit reference.
                    WriteRow(xml, values);
                    more = reader.Read();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            files.Add(path);
        } while (more);
        return files;
    }

    public static void ZipFiles(List<string> files, string zipPath)
    {
        // The old archive is deleted first because Create mode fails on an existing file, so this
        // call overwrites it.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Entries are named by bare file name, so the archive is flat.
        foreach (var f in files) zip.CreateEntryFromFile(f, Path.GetFileName(f));
    }

    /// <summary>
    /// Numeric primitives become number cells, written with the invariant culture so 3.5 is never
    /// written as 3,5. DateTime values become text with milliseconds. Anything else, including
    /// bool, becomes cleaned inline text.
    /// </summary>
    private static void WriteRow(XmlWriter xml, object?[] cells)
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
                    xml.WriteElementString("t", SheetNs, v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : Clean(Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""));
                    xml.WriteEndElement();
                    break;
            }
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    // XML 1.0 has no place for most control characters; they are dropped.
    private static string Clean(string s) => string.Concat(s.Where(XmlConvert.IsXmlChar));

    /// <summary>
    /// These parts are the same in every file: the content types, the root relationship to the
    /// workbook, a workbook with one sheet, and that sheet's relationship to sheet1.xml.
    /// </summary>
    private static void WritePackageParts(ZipArchive zip)
    {
        Part(zip, "[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Part(zip, "_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part(zip, "xl/workbook.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"" + SheetNs + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            "<sheets><sheet name=\"Audit\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Part(zip, "xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
    }

    /// <summary>
    /// StreamWriter writes UTF-8, which matches the encoding each part declares. Disposing the
    /// writer closes the entry stream.
    /// </summary>
    private static void Part(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }
}
