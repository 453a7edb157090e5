using System;
using System.Collections.Generic;
using System.Globalization;

namespace DatabaseManager.Core
{
    /// <summary>An engine-neutral query plan: a flat list of nodes joined by ParentId.</summary>
    public class PlanTree
    {
        public string Engine { get; set; }
        /// <summary>"estimated" or "actual".</summary>
        public string Kind { get; set; }
        /// <summary>The statement or view the plan was read from.</summary>
        public string Source { get; set; }
        public List<PlanTreeNode> Nodes { get; set; } = new List<PlanTreeNode>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    public class PlanTreeNode
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Operation { get; set; }
        public string Options { get; set; }
        public string Object { get; set; }
        public double? Cost { get; set; }
        public double? Rows { get; set; }
        public double? Bytes { get; set; }
        public double? TimeSec { get; set; }
        public double? ActualRows { get; set; }
        public double? ActualMs { get; set; }
        public double? Loops { get; set; }
        public bool NeverExecuted { get; set; }
        /// <summary>Further details by label, in the order they were added.</summary>
        public List<KeyValuePair<string, string>> Props { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>Adds a detail; a null, DBNull or blank value is left out.</summary>
        public void Prop(string name, object value)
        {
            if (value == null || value == DBNull.Value) return;
            var s = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return;
            Props.Add(new KeyValuePair<string, string>(name, s.Trim()));
        }
    }
}
