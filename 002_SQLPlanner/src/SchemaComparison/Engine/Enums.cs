/*
 * Defines the object kinds, database platforms, diff statuses and risk severities used by the
 * schema comparison engine. Each member carries an explicit number, so its value does not depend
 * on declaration order.
 */
namespace SchemaComparison.Engine;

public enum DbObjectKind
{
    Table = 0,
    View = 1,
    StoredProcedure = 2,
    Function = 3,
    Trigger = 4,
    Sequence = 5,
    Synonym = 6,
    Principal = 7,
    Package = 8,
    MaterializedView = 9,
    UserDefinedType = 10,
    DbLevelObject = 11
}

public enum DbPlatform
{
    SqlServer = 0,
    MySql = 1,
    PostgreSql = 2,
    Oracle = 3
}

public enum DiffStatus
{
    OnlyInSource = 0,
    OnlyInTarget = 1,
    Different = 2,
    Identical = 3
}

public enum RiskSeverity
{
    Info = 0,
    Warning = 1,
    DataLoss = 2
}
