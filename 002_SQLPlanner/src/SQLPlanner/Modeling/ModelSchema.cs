namespace SQLPlanner.Modeling;

/// <summary>In-memory model of a project or a live database, as checked by ModelValidator.</summary>
public class ModelSchema
{
    /// <summary>Target engine id (see DbEngineCatalog); decides the dialect rules.</summary>
    public string DbType = "SqlServer";
    public List<ModelTable> Tables = new();
    public List<ModelView> Views = new();
}

public class ModelTable
{
    public string Schema = "dbo";
    public string Name = "";
    public string? Description;
    public List<ModelColumn> Columns = new();
    public List<ModelIndex> Indexes = new();
    public List<ModelCheck> Checks = new();
    public List<ModelForeignKey> ForeignKeys = new();

    /// <summary>
    /// schema.name, with an empty schema read as "dbo".
    /// </summary>
    public string FullName => (string.IsNullOrEmpty(Schema) ? "dbo" : Schema) + "." + Name;
}

public class ModelColumn
{
    public string Name = "";
    public string DataType = "";
    public bool IsPrimaryKey;
    public bool IsNullable;
    public bool IsIdentity;
    public int Ordinal;
    public string? DefaultValue;
    public string? Description;
}

/// <summary>Index; Columns may carry a trailing ASC/DESC.</summary>
public class ModelIndex
{
    public string Name = "";
    public bool IsUnique;
    public List<string> Columns = new();
}

public class ModelCheck
{
    public string Name = "";
    public string Expression = "";
}

public class ModelView
{
    public string Schema = "dbo";
    public string Name = "";
    public string Definition = "";
}

/// <summary>Foreign key; Columns[i] references RefColumns[i].</summary>
public class ModelForeignKey
{
    public string? Name;
    public string? RefSchema;
    public string RefTable = "";
    public List<string> Columns = new();
    public List<string> RefColumns = new();

    /// <summary>
    /// Column pairs in key order; an unmatched trailing column on either side is left out.
    /// </summary>
    public IEnumerable<(string FkColumn, string RefColumn)> Pairs()
    {
        for (int i = 0; i < Math.Min(Columns.Count, RefColumns.Count); i++)
            yield return (Columns[i], RefColumns[i]);
    }
}
