/*
 * An in-memory description of a database schema, holding the objects that are compared, filtered
 * and rendered elsewhere. SchemaModel keeps one case-insensitive dictionary per object kind. Table
 * details are nested inside each TableModel as lists of columns, indexes, foreign keys and check
 * constraints. Every constructor shown creates its collections empty, so callers can add entries
 * without null checks. Most types derive QualifiedName from Schema and Name, and FilterModelByKeys
 * matches on that value rather than on the dictionary key.
 */
using System;
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Holds the definition of one table column. The default, computed and identity details sit in
    /// separate properties next to the data type text.
    /// </summary>
    public class ColumnModel
    {
        public string Name { get; set; }
        public int OrdinalPosition { get; set; }
        public string DataType { get; set; } // e.g. nvarchar(50), decimal(18,2)
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }
        public long IdentitySeed { get; set; }
        public long IdentityIncrement { get; set; }
        public string Description { get; set; }   // column description (MS_Description property)
        public bool IsComputed { get; set; }
        public string ComputedDefinition { get; set; }
        public string DefaultDefinition { get; set; }
        public string DefaultConstraintName { get; set; }
        public string Collation { get; set; }
    }

    public class IndexModel
    {
        /// <summary>
        /// Both lock options start as allowed, which matches the SQL Server index defaults. Every
        /// other option starts at its type default: false, 0 or null.
        /// </summary>
        public IndexModel()
        {
            KeyColumns = new List<string>();
            IncludedColumns = new List<string>();
            AllowRowLocks = true;
            AllowPageLocks = true;
        }

        public string Name { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsClustered { get; set; }
        public List<string> KeyColumns { get; set; }
        public List<string> IncludedColumns { get; set; }
        public string FilterDefinition { get; set; }
        // index options - part of the index definition, so re-create the index when they change
        public bool PadIndex { get; set; }
        public bool StatisticsNoRecompute { get; set; }
        public bool IgnoreDupKey { get; set; }
        public bool AllowRowLocks { get; set; }
        public bool AllowPageLocks { get; set; }
        /// <summary>
        /// A value of 0 is the property's default. In SQL Server, a fill factor of 0 means the
        /// server default is used.
        /// </summary>
        public int FillFactor { get; set; }
        public string FileGroup { get; set; }             // ON [file group] of the index
        public bool IsDisabled { get; set; }
    }

    /// <summary>
    /// Both column lists start empty. The referenced table is named by ReferencedSchema and
    /// ReferencedTable separately, not by a qualified name.
    /// </summary>
    public class ForeignKeyModel
    {
        public ForeignKeyModel()
        {
            Columns = new List<string>();
            ReferencedColumns = new List<string>();
        }

        public string Name { get; set; }
        public List<string> Columns { get; set; }
        public string ReferencedSchema { get; set; }
        public string ReferencedTable { get; set; }
        public List<string> ReferencedColumns { get; set; }
        public string OnDelete { get; set; } // NO ACTION, CASCADE, SET NULL, SET DEFAULT
        public string OnUpdate { get; set; }
    }

    public class CheckConstraintModel
    {
        public string Name { get; set; }
        public string Definition { get; set; }
    }

    /// <summary>
    /// A table plus its nested parts. The constructor creates the four lists empty, so a table read
    /// without indexes or constraints still has usable empty lists.
    /// </summary>
    public class TableModel
    {
        public TableModel()
        {
            Columns = new List<ColumnModel>();
            Indexes = new List<IndexModel>();
            ForeignKeys = new List<ForeignKeyModel>();
            CheckConstraints = new List<CheckConstraintModel>();
        }

        public string Schema { get; set; }
        public string Name { get; set; }
        public List<ColumnModel> Columns { get; set; }
        public List<IndexModel> Indexes { get; set; }
        public List<ForeignKeyModel> ForeignKeys { get; set; }
        public List<CheckConstraintModel> CheckConstraints { get; set; }
        public string FileGroup { get; set; }             // ON [file group] of the table
        public string Description { get; set; }           // table description (MS_Description property)
        public bool IsTemporal { get; set; }              // system-versioned temporal table (SQL Server)

        /// <summary>
        /// With Schema "dbo" and Name "Orders" this gives "dbo.Orders". With a null or empty Schema
        /// it gives just "Orders", which changes the filter key to "Table::Orders".
        /// </summary>
        public string QualifiedName { get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; } }
    }

    /// <summary>
    /// One type serves every definition-text object: views, procedures, functions, triggers,
    /// packages, materialized views, user defined types and database-level objects. Kind tells them
    /// apart.
    /// </summary>
    public class ModuleModel
    {
        public DbObjectKind Kind { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; } // full normalized definition text
        public string QualifiedName { get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; } }
    }

    // SQL Server sequence object (schema-bound, independent of any column)
    public class SequenceModel
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }       // e.g. bigint
        /// <summary>
        /// The start, increment, min and max values are held as text, so this model places no
        /// numeric range limit on them.
        /// </summary>
        public string StartValue { get; set; }
        public string Increment { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public bool IsCycling { get; set; }
        public string QualifiedName { get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; } }
    }

    // SQL Server synonym - an alias pointing at another object (e.g. across databases)
    public class SynonymModel
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public string BaseObject { get; set; }     // resolved target, e.g. other_db.dbo.orders
        public string QualifiedName { get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; } }
    }

    // SQL Server user / login mapping in the database
    public class PrincipalModel
    {
        public string Name { get; set; }
        public string PrincipalType { get; set; }  // SQL_USER, WINDOWS_USER, WINDOWS_GROUP, EXTERNAL_USER...
        public string DefaultSchema { get; set; }
        /// <summary>
        /// Principals have no schema, so the qualified name is the bare Name. A filter key for a
        /// principal is therefore "Principal::" followed by that name.
        /// </summary>
        public string QualifiedName { get { return Name; } }
    }

    public class SchemaModel
    {
        public SchemaModel()
        {
            // Every dictionary ignores case when matching keys, so "dbo.Orders" and "DBO.ORDERS"
            // address the same entry, and a second assignment replaces the first.
            Tables = new Dictionary<string, TableModel>(StringComparer.OrdinalIgnoreCase);
            Views = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Procedures = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Functions = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Triggers = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            Sequences = new Dictionary<string, SequenceModel>(StringComparer.OrdinalIgnoreCase);
            Synonyms = new Dictionary<string, SynonymModel>(StringComparer.OrdinalIgnoreCase);
            Principals = new Dictionary<string, PrincipalModel>(StringComparer.OrdinalIgnoreCase);
            Packages = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            MaterializedViews = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            UserDefinedTypes = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            DbLevelObjects = new Dictionary<string, ModuleModel>(StringComparer.OrdinalIgnoreCase);
            ReadWarnings = new List<string>();
        }

        public string DatabaseName { get; set; }
        /// <summary>
        /// Starts empty and collects notes about optional objects that could not be read. The
        /// renderer's RenderReadNotes returns an empty string for a null or empty list of such
        /// notes.
        /// </summary>
        public List<string> ReadWarnings { get; set; }   // optional objects that could not be read (e.g. V$ views without privilege)
        public Dictionary<string, TableModel> Tables { get; set; }
        public Dictionary<string, ModuleModel> Views { get; set; }
        public Dictionary<string, ModuleModel> Procedures { get; set; }
        public Dictionary<string, ModuleModel> Functions { get; set; }
        public Dictionary<string, ModuleModel> Triggers { get; set; }
        public Dictionary<string, SequenceModel> Sequences { get; set; }
        public Dictionary<string, SynonymModel> Synonyms { get; set; }
        public Dictionary<string, PrincipalModel> Principals { get; set; }
        public Dictionary<string, ModuleModel> Packages { get; set; }            // Oracle packages
        public Dictionary<string, ModuleModel> MaterializedViews { get; set; }   // PostgreSQL/Oracle materialized views
        public Dictionary<string, ModuleModel> UserDefinedTypes { get; set; }    // user defined types (CREATE TYPE)
        public Dictionary<string, ModuleModel> DbLevelObjects { get; set; }      // database level objects (SQL Server DDL triggers, SCHEMABINDING views etc.)
    }
}
