using System;

namespace SchemaComparison.Engine
{
    /// <summary>One generated object: which object it is and the DDL that creates it.</summary>
    [Serializable]
    public class ScriptUnit
    {
        public string Key { get; set; }
        public DbObjectKind Kind { get; set; }
        public string Name { get; set; }
        public DiffStatus Status { get; set; }
        public string? Sql { get; set; }

        /// <summary>
        /// Leaves Key and the strings null. The caller must set Key itself.
        /// </summary>
        public ScriptUnit() { }

        public ScriptUnit(DbObjectKind kind, string name, DiffStatus status, string? sql)
        {
            Kind = kind; Name = name; Status = status; Sql = sql;
            // For example, View with "dbo.v" gives "View::dbo.v".
            Key = kind.ToString() + "::" + name;
        }
    }
}
