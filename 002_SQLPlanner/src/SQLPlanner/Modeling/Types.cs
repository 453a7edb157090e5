namespace SQLPlanner.Modeling;

/// <summary>Column as carried into the DDL generator.</summary>
public class DdlColumn
{
    public string Name = "";
    public string DataType = "";
    /// <summary>
    /// Marks a primary-key member; DdlIndex holds only the non-key indexes.
    /// </summary>
    public bool IsPk;
    public bool IsNullable;
    public string? DefaultValue;
    public int Ordinal;
    public string? Description;
    public bool IsIdentity;
}

/// <summary>Secondary (non-primary-key) index carried into the DDL generator.</summary>
public class DdlIndex
{
    public string Name = "";
    public bool IsUnique;
    public List<string> Columns = new();
}

/// <summary>CHECK constraint carried into the DDL generator.</summary>
public class DdlCheck
{
    public string Name = "";
    public string Expression = "";
}

public class DdlFk
{
    public string? Name;
    public string? RefSchema;
    public string RefTable = "";
    public List<string> Columns = new();
    public List<string> RefColumns = new();
    public bool Unique;
}

public class DdlTable
{
    /// <summary>
    /// Defaults to "dbo", the same schema the validator assumes when one is empty.
    /// </summary>
    public string Schema = "dbo";
    public string Name = "";
    public string? Description;
    public List<DdlColumn> Columns = new();
    public List<DdlIndex> Indexes = new();
    public List<DdlCheck> Checks = new();
    public List<DdlFk> ForeignKeys = new();
}

/// <summary>Database view carried into the DDL generator.</summary>
public class DdlView
{
    public string Schema = "dbo";
    public string Name = "";
    public string Definition = "";
}

public class DdlOptions
{
    /// <summary>
    /// Off by default, so the script drops nothing unless asked.
    /// </summary>
    public bool DropIfExists;
    public bool IncludeSchema = true;
    public bool IncludeComments = true;
    public bool IncludeViews = true;
}
