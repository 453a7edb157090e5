using System.Collections.Generic;

namespace DatabaseManager.Bi
{
    // Input-form prompt for one of a report's parameters.
    //   ParamName  -> the @name placeholder in the report's SQL
    // SqlQueryForLookup + LookupConnectionId let a parameter's choices come from another database.
    public class sqlp_bi_Parameter
    {
        public long ParamId { get; set; }
        public int DashboardId { get; set; }
        public string ParamName { get; set; }
        public string DataType { get; set; }
        public string DefaultValue { get; set; }
        public string Label { get; set; }
        public string SqlQueryForLookup { get; set; }
        public long? LookupConnectionId { get; set; }
        public bool IsRequired { get; set; }
        public bool AllowMultiple { get; set; }
        /// <summary>
        /// Position of this prompt among the report's prompts.
        /// </summary>
        public int SortOrder { get; set; }
    }

    // One row from a lookup list (Value -> Label as it appears in a dropdown).
    public class sqlp_bi_LookupItem
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// The SQL text paired with its parameter values, keyed by name.
    /// </summary>
    public class sqlp_bi_BoundQuery
    {
        public string Sql { get; set; }
        public IDictionary<string, object> Parameters { get; set; }
    }
}
