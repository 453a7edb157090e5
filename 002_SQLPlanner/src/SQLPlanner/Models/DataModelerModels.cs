/*
 * Data classes passed to and from the Data Modeler: projects, whole diagrams, the single-table and
 * relationship designers, validation, comparison, naming checks, snapshots and exports. A diagram
 * is one DiagramDto holding tables, relationships and free comments, and relationships point at
 * tables and columns by int id rather than by reference. The designer types come in read and save
 * pairs, and each save request carries only a subset of what was read. The result types derive
 * from OperationResult and add their payload, such as a script, HTML or JSON text. Engine ids are
 * strings that default to "SqlServer".
 */
namespace SQLPlanner.Models;

// Data Modeler (IDataModelerService) projects, diagrams, designers and results.

public class ProjectInfo
{
    /// <summary>
    /// ModifiedDate is text, not a DateTime, and TableCount travels with the list row as a plain
    /// count.
    /// </summary>
    public int ProjectID { get; set; }
    public string ProjectName { get; set; } = "";
    /// <summary>Target engine id (DbEngineCatalog), "SqlServer" when none is stored.</summary>
    public string DBType { get; set; } = "SqlServer";
    public string ModifiedDate { get; set; } = "";
    public int TableCount { get; set; }
}

public class DiagramDto
{
    public int ProjectID { get; set; }
    public string ProjectName { get; set; } = "";
    public string DBType { get; set; } = "SqlServer";
    public string DBTypeName { get; set; } = "";
    public List<TableDto> Tables { get; set; } = new();
    public List<RelationshipDto> Relationships { get; set; } = new();
    public List<CommentDto> Comments { get; set; } = new();
}

public class TableDto
{
    public int TableID { get; set; }
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = "";
    /// <summary>
    /// X_Position, Y_Position and BoxWidth place the table box and give no height. TablePositionDto
    /// carries a table's position under the names X and Y instead.
    /// </summary>
    public int X_Position { get; set; }
    public int Y_Position { get; set; }
    public int BoxWidth { get; set; }
    public List<ColumnDto> Columns { get; set; } = new();
}

public class ColumnDto
{
    public int ColumnID { get; set; }
    public string ColumnName { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsPrimaryKey { get; set; }
    public bool IsForeignKey { get; set; }
    public bool IsNullable { get; set; }
    public bool IsIdentity { get; set; }
}

public class RelationshipDto
{
    public int RelID { get; set; }
    /// <summary>
    /// The table ids are plain ints, while the column ids are nullable, so a relationship can be
    /// held without naming a column pair. Cardinality starts as "OneToMany".
    /// </summary>
    public int PrimaryTableID { get; set; }
    public int ForeignTableID { get; set; }
    public int? PrimaryColumnID { get; set; }
    public int? ForeignColumnID { get; set; }
    public bool IsIdentifying { get; set; }
    public string? ConstraintName { get; set; }
    public string Cardinality { get; set; } = "OneToMany";
}

public class CommentDto
{
    public int CommentID { get; set; }
    public string CommentText { get; set; } = "";
    public int X_Position { get; set; }
    public int Y_Position { get; set; }
    public int BoxWidth { get; set; }
    /// <summary>
    /// Unlike tables, comments carry both a width and a height.
    /// </summary>
    public int BoxHeight { get; set; }
}

public class TablePositionDto
{
    /// <summary>
    /// Carries only one table's id and coordinates, with none of its columns.
    /// </summary>
    public int TableId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}

/// <summary>One table with its columns, as GetTableAsync reads it.</summary>
public class TableEditDto
{
    /// <summary>
    /// Unlike TableDto, this carries ProjectID and no position fields.
    /// </summary>
    public int TableID { get; set; }
    public int ProjectID { get; set; }
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = "";
    public List<ColumnDto> Columns { get; set; } = new();
}

public class DbListResult : OperationResult
{
    /// <summary>
    /// Adds a list of database names to the inherited result fields. The list starts empty, not
    /// null.
    /// </summary>
    public List<string> Databases { get; set; } = new();
}

public class ScriptResult : OperationResult
{
    public string Script { get; set; } = "";
}

public class ValidationIssue
{
    /// <summary>"Error" or "Warning".</summary>
    public string Severity { get; set; } = "";
    /// <summary>
    /// Target names the object the issue concerns and Message holds the text. ValidationResult
    /// collects these issues in its Issues list.
    /// </summary>
    public string Target { get; set; } = "";
    public string Message { get; set; } = "";
}

public class ValidationResult : OperationResult
{
    public List<ValidationIssue> Issues { get; set; } = new();
}

public class GroupDto
{
    public int GroupID { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// The colour is stored as hex text, and X, Y, Width and Height give the group's box.
    /// </summary>
    public string ColorHex { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public class SubjectAreaDto
{
    public int AreaID { get; set; }
    public int ProjectID { get; set; }
    public string AreaName { get; set; } = "";
    public int TableCount { get; set; }
}

public class DomainDto
{
    public int DomainID { get; set; }
    public string DomainName { get; set; } = "";
    public string DataType { get; set; } = "";
    public string? DefaultValue { get; set; }
    public string? Description { get; set; }
    /// <summary>Columns linked to the domain.</summary>
    public int UsedBy { get; set; }
}

public class ViewDto
{
    public int ViewID { get; set; }
    public string SchemaName { get; set; } = "dbo";
    public string ViewName { get; set; } = "";
    /// <summary>
    /// Views carry a position but no BoxWidth, unlike tables.
    /// </summary>
    public string Definition { get; set; } = "";
    public int X_Position { get; set; }
    public int Y_Position { get; set; }
}

public class TableDefDto
{
    public int TableID { get; set; }
    /// <summary>
    /// Pairs a table's Definition with one Description per column, matched to columns by ColumnID
    /// through ColDefDto.
    /// </summary>
    public string Definition { get; set; } = "";
    public List<ColDefDto> Columns { get; set; } = new();
}

public class ColDefDto
{
    public int ColumnID { get; set; }
    public string Description { get; set; } = "";
}

public class ReportResult : OperationResult
{
    public string Html { get; set; } = "";
    public string FileName { get; set; } = "";
}

public class FkDiscovery : OperationResult
{
    public List<FkSuggestion> Items { get; set; } = new();
}

public class FkSuggestion
{
    /// <summary>
    /// Each suggestion names both ends twice: by table and column id, and by display name. Reason
    /// holds the explanation as text.
    /// </summary>
    public int ChildTableID { get; set; }
    public string ChildTable { get; set; } = "";
    public int ChildColumnID { get; set; }
    public string ChildColumn { get; set; } = "";
    public int ParentTableID { get; set; }
    public string ParentTable { get; set; } = "";
    public int ParentColumnID { get; set; }
    public string ParentColumn { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class CompareResult : OperationResult
{
    /// <summary>
    /// LeftName and RightName label the two sides, and every TableDiff and ColDiff Status is read
    /// against them. For example, onlyLeft means the table exists on the left side only.
    /// </summary>
    public string LeftName { get; set; } = "";
    public string RightName { get; set; } = "";
    public List<TableDiff> Tables { get; set; } = new();
}

public class TableDiff
{
    public string Schema { get; set; } = "dbo";
    public string Name { get; set; } = "";
    /// <summary>onlyLeft, onlyRight, different or same.</summary>
    public string Status { get; set; } = "";
    public List<ColDiff> Columns { get; set; } = new();
}

public class ColDiff
{
    public string Name { get; set; } = "";
    /// <summary>added, removed, changed or same.</summary>
    public string Status { get; set; } = "";
    /// <summary>
    /// LeftType and RightType are both nullable, so either side's type can be absent.
    /// </summary>
    public string? LeftType { get; set; }
    public string? RightType { get; set; }
    public string? Detail { get; set; }
}

/// <summary>Per-project naming standard. The defaults are the rules of a project without a row.</summary>
public class NamingRulesDto
{
    /// <summary>
    /// A new instance holds exactly the defaults: both cases "Any", every prefix empty,
    /// DisallowSpaces false and MaxLen 128.
    /// </summary>
    public string TableCase { get; set; } = "Any";
    public string ColumnCase { get; set; } = "Any";
    public string TablePrefix { get; set; } = "";
    public string ViewPrefix { get; set; } = "";
    public string IndexPrefix { get; set; } = "";
    public string FkPrefix { get; set; } = "";
    public bool DisallowSpaces { get; set; }
    public int MaxLen { get; set; } = 128;
}

public class NamingIssue
{
    public string ObjectType { get; set; } = "";
    public string Target { get; set; } = "";
    public string Issue { get; set; } = "";
    /// <summary>
    /// Suggestion is nullable, so an issue may come with no proposed name.
    /// </summary>
    public string? Suggestion { get; set; }
}

public class SnapshotResult : OperationResult
{
    public string Json { get; set; } = "";
}

public class CheckpointDto
{
    public int CheckpointID { get; set; }
    public string Label { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string CreatedDate { get; set; } = "";
    /// <summary>
    /// CreatedBy and CreatedDate are text, and SizeKB is a whole number.
    /// </summary>
    public int SizeKB { get; set; }
}

public class ExportResult : OperationResult
{
    public string Json { get; set; } = "";
    public string FileName { get; set; } = "";
}

public class RelColumnInfo
{
    /// <summary>
    /// A column as offered for pairing in a relationship: its type plus the primary-key and
    /// nullability flags.
    /// </summary>
    public int ColumnID { get; set; }
    public string ColumnName { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsPrimaryKey { get; set; }
    public bool IsNullable { get; set; }
}

/// <summary>One parent-to-child column pair of a foreign key. ForeignColumnID 0 asks for a new child column named NewColumnName.</summary>
public class RelColumnPairDto
{
    /// <summary>
    /// For example, PrimaryColumnID 7 with ForeignColumnID 12 links two existing columns.
    /// PrimaryColumnID 7 with ForeignColumnID 0 and NewColumnName "CustomerID" asks for a new child
    /// column.
    /// </summary>
    public int PrimaryColumnID { get; set; }
    public int ForeignColumnID { get; set; }
    public string? NewColumnName { get; set; }
}

public class RelationshipEditDto
{
    /// <summary>
    /// Holds the relationship with both table names and the full column lists of both tables. Pairs
    /// is a list, so one relationship can map several column pairs.
    /// </summary>
    public int RelID { get; set; }
    public int ProjectID { get; set; }
    public int PrimaryTableID { get; set; }
    public int ForeignTableID { get; set; }
    public string PrimaryTableName { get; set; } = "";
    public string ForeignTableName { get; set; } = "";
    public bool IsIdentifying { get; set; }
    public string Cardinality { get; set; } = "OneToMany";
    public string? ConstraintName { get; set; }
    public List<RelColumnPairDto> Pairs { get; set; } = new();
    public List<RelColumnInfo> PrimaryColumns { get; set; } = new();
    public List<RelColumnInfo> ForeignColumns { get; set; } = new();
}

public class SaveRelationshipRequest
{
    /// <summary>0 for a new relationship, otherwise any RelID of the foreign key being edited.</summary>
    public int RelId { get; set; }
    public int ProjectId { get; set; }
    public int PrimaryTableId { get; set; }
    public int ForeignTableId { get; set; }
    public bool IsIdentifying { get; set; }
    /// <summary>
    /// Unlike RelationshipEditDto, Cardinality is nullable here with no default. The request sends
    /// only ids and Pairs, with no table names or column lists.
    /// </summary>
    public string? Cardinality { get; set; }
    public string? ConstraintName { get; set; }
    public List<RelColumnPairDto> Pairs { get; set; } = new();
}

public class TableDesignDto
{
    public int TableID { get; set; }
    public int ProjectID { get; set; }
    public string DBType { get; set; } = "SqlServer";
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = "";
    public string? Description { get; set; }
    public List<ColumnDesignDto> Columns { get; set; } = new();
    public List<IndexDesignDto> Indexes { get; set; } = new();
    public List<CheckDesignDto> Checks { get; set; } = new();
    /// <summary>
    /// Relationships holds read-only summaries. SaveTableDesignRequest has no such list, so
    /// relationships are not part of the table-design save body.
    /// </summary>
    public List<RelationshipSummaryDto> Relationships { get; set; } = new();
}

public class ColumnDesignDto
{
    /// <summary>0 for a column added in the designer.</summary>
    public int ColumnID { get; set; }
    public string ColumnName { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsPrimaryKey { get; set; }
    public bool IsForeignKey { get; set; }
    public bool IsNullable { get; set; }
    public string? DefaultValue { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// DomainID links the column to a DomainDto by id and is null for a column with no domain.
    /// </summary>
    public int? DomainID { get; set; }
    public bool IsIdentity { get; set; }
}

public class IndexDesignDto
{
    public int IndexID { get; set; }
    public string IndexName { get; set; } = "";
    public bool IsUnique { get; set; }
    /// <summary>Comma-separated columns, each optionally followed by DESC.</summary>
    public string ColumnList { get; set; } = "";
}

public class CheckDesignDto
{
    public int CheckID { get; set; }
    public string CheckName { get; set; } = "";
    public string Expression { get; set; } = "";
}

public class RelationshipSummaryDto
{
    public int RelID { get; set; }
    /// <summary>"parent" or "child": the role of the designed table.</summary>
    public string Direction { get; set; } = "";
    public string OtherTable { get; set; } = "";
    public string ConstraintName { get; set; } = "";
    /// <summary>"child -> parent" column pairs.</summary>
    public string Columns { get; set; } = "";
}

public class SaveTableDesignRequest
{
    /// <summary>
    /// Compared with TableDesignDto, the request drops ProjectID, DBType and Relationships, and
    /// sends Definition where the design has Description.
    /// </summary>
    public int TableId { get; set; }
    public string SchemaName { get; set; } = "dbo";
    public string TableName { get; set; } = "";
    public string? Definition { get; set; }
    public List<ColumnDesignDto> Columns { get; set; } = new();
    public List<IndexDesignDto> Indexes { get; set; } = new();
    public List<CheckDesignDto> Checks { get; set; } = new();
}
