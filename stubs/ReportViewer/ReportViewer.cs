// Stand-in, not Microsoft's ReportViewer: the members of Microsoft.Reporting.WebForms that 004's
// Program calls (ReportViewer, ProcessingMode, LocalReport.ReportPath/DataSources/Refresh/Render,
// ReportDataSource). Render writes each data source's rows as tab-separated text (UTF-8), whatever
// format is asked for; the .rdlc layout at ReportPath is not read.
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Text;

namespace Microsoft.Reporting.WebForms
{
    public enum ProcessingMode { Local = 0, Remote = 1 }

    public sealed class ReportDataSource
    {
        public ReportDataSource(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public sealed class ReportDataSourceCollection : Collection<ReportDataSource> { }

    public sealed class LocalReport
    {
        public string ReportPath { get; set; }
        public ReportDataSourceCollection DataSources { get; } = new ReportDataSourceCollection();

        public void Refresh() { }

        public byte[] Render(string format)
        {
            var sb = new StringBuilder();
            foreach (ReportDataSource ds in DataSources)
            {
                var table = ds.Value as DataTable;
                sb.Append(ds.Name).Append("\r\n");
                if (table == null) continue;
                for (int c = 0; c < table.Columns.Count; c++)
                    sb.Append(c == 0 ? "" : "\t").Append(table.Columns[c].ColumnName);
                sb.Append("\r\n");
                foreach (DataRow row in table.Rows)
                {
                    for (int c = 0; c < table.Columns.Count; c++)
                        sb.Append(c == 0 ? "" : "\t").Append(Convert.ToString(row[c]));
                    sb.Append("\r\n");
                }
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }

    public sealed class ReportViewer
    {
        public ProcessingMode ProcessingMode { get; set; }
        public LocalReport LocalReport { get; } = new LocalReport();
    }
}
