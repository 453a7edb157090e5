using System.Collections.Generic;

namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  One widget's result shaped for export: a name, the column headers and the
    //  rows. A failed widget is a sheet with the single column "Error" whose first
    //  cell holds the message.
    // ----------------------------------------------------------------------------
    public class sqlp_bi_Sheet
    {
        public string             Name    { get; set; }
        public List<string>       Columns { get; set; } = new List<string>();
        public List<List<object>> Rows    { get; set; } = new List<List<object>>();
    }
}
