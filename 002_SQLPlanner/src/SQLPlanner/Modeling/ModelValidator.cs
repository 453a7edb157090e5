/*
 * Checks a model for problems that would otherwise only show up when its DDL runs, and returns
 * them all in one list instead of stopping at the first. Validate checks for duplicate table names
 * first, then walks each table and its columns, then checks views. For each table that has
 * columns, it also calls ValidateKeysAndConstraints, which checks identity columns, indexes, check
 * constraints and foreign keys. The engine family comes from DbEngineCatalog.FamilyOf on the
 * model's DbType, so an unknown type falls back to SQL Server rules and MySQL-only checks apply
 * only to MySQL-family engines. Err and Warn build every finding.
 */
using System.Text.RegularExpressions;

namespace SQLPlanner.Modeling;

/// <summary>A single validation finding. Errors block DDL generation.</summary>
public class ValidationIssueInternal
{
    public string Severity { get; set; } = ""; // Error | Warning
    /// <summary>
    /// Besides table and table.column, the target can read "table / index name", "table / check
    /// name" or "table / FK name", and table-level findings use the table's full name.
    /// </summary>
    public string Target { get; set; } = "";   // table or table.column
    public string Message { get; set; } = "";
}

/// <summary>
/// Model-level checks that a diagram alone would only catch at execution time
/// (missing PK, duplicate/unknown columns, reserved words, over-long identifiers).
/// </summary>
public static class ModelValidator
{
    // Words that need bracket-quoting in most SQL dialects.
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "user","order","table","select","from","where","key","group","index","column",
        "primary","foreign","check","default","cursor"
    };

    /// <summary>Common type names used to flag obvious typos; open-ended types are allowed.</summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // integers / numerics
        "int","integer","bigint","smallint","tinyint","mediumint","bit","bool","boolean",
        "decimal","numeric","dec","money","smallmoney","number","float","real","double",
        "binary_float","binary_double",
        // character
        "char","nchar","character","varchar","nvarchar","varchar2","nvarchar2","text","ntext",
        "tinytext","mediumtext","longtext","clob","nclob","string",
        // temporal
        "date","datetime","datetime2","smalldatetime","datetimeoffset","time","timestamp",
        "timestamptz","year","interval",
        // binary / large object
        "binary","varbinary","image","blob","tinyblob","mediumblob","longblob","bytea","raw","long",
        // misc
        "uniqueidentifier","guid","uuid","xml","json","jsonb","enum","set","serial","bigserial",
        "smallserial","rowversion","hierarchyid","geography","geometry","sql_variant"
    };

    /// <summary>
    /// Returns an empty list for a clean model. Issues come in a fixed order: duplicate tables
    /// first, then each table's own findings, then views. The length limit applies to the bare
    /// table, column or view name, never to the schema-qualified form.
    /// </summary>
    public static List<ValidationIssueInternal> Validate(ModelSchema model, int maxIdentifierLength = 128)
    {
        var issues = new List<ValidationIssueInternal>();

        // SQL permits duplicate names across schemas; only two tables in the same
        // schema conflict.
        foreach (var g in model.Tables
            .GroupBy(t => (string.IsNullOrEmpty(t.Schema) ? "dbo" : t.Schema) + "." + t.Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1))
        {
            // An empty schema counts as "dbo" and names compare case-insensitively, so a table
            // Orders with no schema and dbo.orders produce one error keyed "dbo.Orders" (the key
            // of the first in the group).
            issues.Add(Err(g.Key, $"Duplicate table name '{g.Key}' ({g.Count()} tables). Table names must be unique within a schema."));
        }

        foreach (var t in model.Tables)
        {
            if (t.Columns.Count == 0)
            {
                issues.Add(Err(t.FullName, "Table has no columns."));
                // A table with no columns skips every other check, including its indexes and
                // foreign keys.
                continue;
            }
            // No primary key is legal, so it is only a warning.
            if (!t.Columns.Any(c => c.IsPrimaryKey))
                issues.Add(Warn(t.FullName, "Table has no primary key."));

            // "Id" and "ID" count as duplicates; each duplicated name is reported once, however
            // many copies exist.
            foreach (var dup in t.Columns.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                issues.Add(Err(t.FullName, $"Duplicate column name '{dup.Key}'."));

            if (t.Name.Length > maxIdentifierLength)
                issues.Add(Warn(t.FullName, $"Table name exceeds {maxIdentifierLength} chars."));
            if (Reserved.Contains(t.Name))
                issues.Add(Warn(t.FullName, $"Table name '{t.Name}' is a reserved word."));

            foreach (var c in t.Columns)
            {
                var target = t.FullName + "." + c.Name;
                // The missing-type and unknown-type checks exclude each other, but the name-length
                // and reserved-word warnings below still run for the same column.
                if (string.IsNullOrWhiteSpace(c.DataType))
                    issues.Add(Err(target, "Column has no data type."));
                else if (!IsKnownType(c.DataType))
                    issues.Add(Err(target, $"Unrecognized data type '{c.DataType.Trim()}'. Pick a valid type from the list."));
                if (c.Name.Length > maxIdentifierLength)
                    issues.Add(Warn(target, $"Column name exceeds {maxIdentifierLength} chars."));
                if (Reserved.Contains(c.Name))
                    issues.Add(Warn(target, $"Column name '{c.Name}' is a reserved word."));
            }

            // Runs only for tables that have at least one column, because the empty-table case
            // continues above.
            ValidateKeysAndConstraints(model, t, issues);
        }

        // Views need their own unique name and, normally, a SELECT definition.
        foreach (var g in model.Views
            .GroupBy(v => (string.IsNullOrEmpty(v.Schema) ? "dbo" : v.Schema) + "." + v.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Views are grouped with the same "dbo" default as tables, so each group key is also
            // the target of all its findings.
            if (g.Count() > 1) issues.Add(Err(g.Key, $"Duplicate view name '{g.Key}'."));
            if (model.Tables.Any(t => string.Equals(t.FullName, g.Key, StringComparison.OrdinalIgnoreCase)))
                issues.Add(Err(g.Key, $"A view and a table share the name '{g.Key}'."));
            // Each blank view in a group adds its own warning, so duplicates can repeat one
            // message under the same target.
            foreach (var v in g)
                if (string.IsNullOrWhiteSpace(v.Definition))
                    issues.Add(Warn(g.Key, "View has no SELECT definition; it will be skipped by Generate DDL."));
            // Takes the text after the first dot, e.g. "sales.MonthlyTotals" gives
            // "MonthlyTotals".
            var viewBase = g.Key[(g.Key.IndexOf('.') + 1)..];
            if (viewBase.Length > maxIdentifierLength)
                issues.Add(Warn(g.Key, $"View name exceeds {maxIdentifierLength} chars."));
        }

        return issues;
    }

    /// <summary>True for object types an index cannot cover in most engines.</summary>
    private static bool IsMaxType(string? t) =>
        Regex.IsMatch(t ?? "", @"\(\s*max\s*\)|^(n?text|image|xml|json)\b", RegexOptions.IgnoreCase);

    /// <summary>Collapses casing/spacing so column-list equality ignores them.</summary>
    private static string NormType(string? t)
    {
        // "DECIMAL (10, 2)" becomes "decimal(10,2)". Only a bare "integer" maps to "int", so
        // "integer(11)" and "int(11)" still differ.
        var x = Regex.Replace((t ?? "").Trim().ToLowerInvariant(), @"\s+", "");
        return x == "integer" ? "int" : x;
    }

    /// <summary>Engine-consistency checks between keys/indexes/constraints and types.</summary>
    private static void ValidateKeysAndConstraints(ModelSchema model, ModelTable t, List<ValidationIssueInternal> issues)
    {
        // Keeps the first column for each case-insensitive name, so duplicate column names do not
        // make ToDictionary throw.
        var byName = t.Columns.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var family = DbEngineCatalog.FamilyOf(model.DbType);

        // Identity / auto-increment must be an integer column on every engine.
        foreach (var c in t.Columns.Where(c => c.IsIdentity &&
            !Regex.IsMatch(c.DataType ?? "", @"^(tinyint|smallint|int|integer|bigint|(decimal|numeric)\s*\(\s*\d+\s*(,\s*0\s*)?\))$", RegexOptions.IgnoreCase)))
            issues.Add(Err(t.FullName + "." + c.Name, $"Identity (auto-increment) column must be an integer type, not '{c.DataType}'."));
        // Counted apart from the type check, so two non-integer identity columns yield both
        // per-column errors and this one.
        if (t.Columns.Count(c => c.IsIdentity) > 1)
            issues.Add(Err(t.FullName, "Only one identity (auto-increment) column is allowed per table."));

        // MySQL refuses AUTO_INCREMENT on a column that is not the first in an index.
        if (family == "MySql")
            foreach (var c in t.Columns.Where(c => c.IsIdentity && !c.IsPrimaryKey
                     && !t.Indexes.Any(i => i.Columns.Count > 0 && string.Equals(
                         Regex.Replace(i.Columns[0], @"\s+(ASC|DESC)$", ""), c.Name, StringComparison.OrdinalIgnoreCase))))
                issues.Add(Err(t.FullName + "." + c.Name, "MySQL requires an AUTO_INCREMENT column to be the primary key or the first column of an index."));

        // Indexes (and therefore primary keys) cannot cover (max)/LOB columns.
        foreach (var c in t.Columns.Where(c => c.IsPrimaryKey && IsMaxType(c.DataType)))
            issues.Add(Err(t.FullName + "." + c.Name,
                $"Primary key column uses '{c.DataType}', which cannot be indexed. Use a sized type such as nvarchar(100)."));

        // The column set covered by the primary key, for duplicate-index detection.
        var pkSet = string.Join(",", t.Columns
            .Where(c => c.IsPrimaryKey).Select(c => c.Name.ToLowerInvariant()).OrderBy(x => x));

        // Duplicate index names collide in every dialect.
        foreach (var dup in t.Indexes.GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(Err(t.FullName, $"Duplicate index name '{dup.Key}'."));

        foreach (var idx in t.Indexes)
        {
            var where = t.FullName + " / index " + idx.Name;
            // An index with no columns skips the column and primary-key checks for that index.
            if (idx.Columns.Count == 0) { issues.Add(Err(where, "Index has no columns.")); continue; }
            // Trims each entry and removes a trailing ASC or DESC in any case, so "Name desc" is
            // matched against column Name.
            var show = idx.Columns.Select(c => Regex.Replace(c.Trim(), @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase)).ToList();
            foreach (var col in show)
            {
                // An unknown column is always an error. An indexed large-object column is an error
                // for the MySQL family and only a warning elsewhere.
                if (!byName.TryGetValue(col, out var mc))
                    issues.Add(Err(where, $"Index refers to column '{col}', which does not exist."));
                else if (IsMaxType(mc.DataType))
                    issues.Add(family == "MySql"
                        ? Err(where, $"Column '{col}' ({mc.DataType}) becomes TEXT/BLOB in MySQL and cannot be indexed without a prefix length.")
                        : Warn(where, $"Column '{col}' ({mc.DataType}) is a large-object type; most engines cannot index it."));
            }
            // An index over exactly the PK column set is a no-op the DDL generator skips.
            if (pkSet.Length > 0 && string.Join(",", show.Select(x => x.ToLowerInvariant()).OrderBy(x => x)) == pkSet)
                issues.Add(Warn(where, "Index duplicates the primary key; Generate DDL skips it."));
        }

        // Check constraints.
        foreach (var dup in t.Checks.GroupBy(k => k.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(Err(t.FullName, $"Duplicate check constraint name '{dup.Key}'."));
        // Blank check expressions are reported under the check's own target.
        foreach (var k in t.Checks.Where(k => string.IsNullOrWhiteSpace(k.Expression)))
            issues.Add(Err(t.FullName + " / check " + k.Name, "Check constraint has no expression."));

        foreach (var fk in t.ForeignKeys)
        {
            // An unnamed foreign key is labelled by its referenced table, e.g. "dbo.Orders / FK to
            // Customers".
            var where = t.FullName + " / " + (string.IsNullOrEmpty(fk.Name) ? "FK to " + fk.RefTable : fk.Name);
            // The referenced schema and the table's schema both default to "dbo" before comparing.
            // Foreign keys to tables outside the model get no further checks.
            var refTable = model.Tables.FirstOrDefault(p =>
                string.Equals(p.Name, fk.RefTable, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(string.IsNullOrEmpty(p.Schema) ? "dbo" : p.Schema,
                              string.IsNullOrEmpty(fk.RefSchema) ? "dbo" : fk.RefSchema,
                              StringComparison.OrdinalIgnoreCase));
            if (refTable is null) continue;

            // Materialised once because the pairs feed both the type comparison and the
            // referenced-set check.
            var pairs = fk.Pairs().ToList();
            foreach (var (col, refCol) in pairs)
            {
                // If the source column is missing, srcCol stays null and the type comparison is
                // skipped for that pair.
                byName.TryGetValue(col, out var srcCol);
                var rc = refTable.Columns.FirstOrDefault(c => string.Equals(c.Name, refCol, StringComparison.OrdinalIgnoreCase));
                // "int" against "INTEGER" passes, while "nvarchar(50)" against "nvarchar(100)"
                // warns.
                if (srcCol is not null && rc is not null && NormType(srcCol.DataType) != NormType(rc.DataType))
                    issues.Add(Warn(where, $"{col} ({srcCol.DataType}) references {refTable.Name}.{refCol} ({rc.DataType}); the types should match."));
            }

            // The referenced column set must be the referenced table's primary key or a
            // unique index, or the real database will reject the constraint.
            var refSet = string.Join(",", pairs.Select(p => p.Item2.ToLowerInvariant()).OrderBy(x => x));
            // Empty when the referenced table has no primary key, and then only a unique index can
            // satisfy the check.
            var refPk = string.Join(",", refTable.Columns.Where(c => c.IsPrimaryKey)
                .Select(c => c.Name.ToLowerInvariant()).OrderBy(x => x));
            // Both sides are lowercased and sorted, so order and case do not matter. References
            // (Code) match a unique index declared as "code ASC" because the direction suffix is
            // removed first.
            bool refOk =
                refSet == refPk ||
                refTable.Indexes.Any(i => i.IsUnique &&
                    string.Join(",", i.Columns.Select(c => Regex.Replace(c.Trim(), @"\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase).ToLowerInvariant()).OrderBy(x => x)) == refSet);
            // A foreign key with no pairs has an empty set and is not reported.
            if (refSet.Length > 0 && !refOk)
                issues.Add(Err(where, $"Referenced column(s) {refSet} are not the primary key or a unique index of {refTable.Name}; the database will reject this foreign key."));
        }
    }

    private static bool IsKnownType(string dataType)
    {
        if (string.IsNullOrWhiteSpace(dataType)) return false;
        // Strip the "(" and any size/precision to get the base type name.
        var t = dataType.Trim();
        int cut = t.IndexOfAny(new[] { '(', ' ' });
        // Cuts at the first "(" or space: "nvarchar(50)" gives "nvarchar" and "double precision"
        // gives "double". A value starting with "(" has cut 0, so the whole string is looked up
        // and fails.
        var baseType = (cut > 0 ? t[..cut] : t).Trim();
        return KnownTypes.Contains(baseType);
    }

    /// <summary>
    /// Err and Warn differ only in the severity text.
    /// </summary>
    private static ValidationIssueInternal Err(string target, string msg) =>
        new() { Severity = "Error", Target = target, Message = msg };
    private static ValidationIssueInternal Warn(string target, string msg) =>
        new() { Severity = "Warning", Target = target, Message = msg };
}
