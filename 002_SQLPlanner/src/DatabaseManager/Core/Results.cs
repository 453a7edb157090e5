using System.Collections.Generic;
using System.Data;

namespace DatabaseManager.Core
{
    /// <summary>A catalog entry (database, table, view or procedure) of the kind named by Type.</summary>
    public class DatabaseObject
    {
        public string Name { get; set; }
        public string Type { get; set; }

        public override string ToString() => Name;
    }

    public class TableColumn
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }
    }

    /// <summary>The first result set of a query, capped at the caller's row limit.</summary>
    public class QueryResult
    {
        public DataTable Data { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class MultiQueryResult
    {
        public List<QueryResult> Results { get; set; } = new List<QueryResult>();
        public string ErrorMessage { get; set; }
    }

    public class ExplainResult
    {
        /// <summary>The engine's plan output, one line per row.</summary>
        public string PlanText { get; set; }
        public PlanTree Tree { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class TuningPlan
    {
        /// <summary>How Raw is written (e.g. "pg-json", "oracle-text", "mysql-tree").</summary>
        public string Format { get; set; }
        public string Raw { get; set; }
        public PlanTree Tree { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>Tables with their columns, and the foreign keys between them.</summary>
    public class DiagramResult
    {
        public List<DiagramTable> Tables { get; set; } = new List<DiagramTable>();
        public List<DiagramRelation> Relations { get; set; } = new List<DiagramRelation>();
        public string ErrorMessage { get; set; }
    }

    public class DiagramTable
    {
        public string Name { get; set; }
        public List<DiagramColumn> Columns { get; set; } = new List<DiagramColumn>();
    }

    public class DiagramColumn
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public bool IsPrimaryKey { get; set; }
    }

    public class DiagramRelation
    {
        public string FromTable { get; set; }
        public string FromColumn { get; set; }
        public string ToTable { get; set; }
        public string ToColumn { get; set; }
    }

    /// <summary>Objects one object depends on (Upstream) and objects that depend on it (Downstream), as "schema.name".</summary>
    public class LineageResult
    {
        public List<string> Upstream { get; set; } = new List<string>();
        public List<string> Downstream { get; set; } = new List<string>();
        public string ErrorMessage { get; set; }
    }
}
