/*
 * Declares rendering of SQL text for one object, selected by kind and qualified name within a
 * schema model.
 */
namespace SchemaComparison.Engine;

public interface IObjectSqlRenderer
{
    string Render(DbObjectKind kind, SchemaModel model, string qualifiedName);
}
