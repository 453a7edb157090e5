/*
 * Declares a per-platform schema provider. It covers connection testing, database listing, schema
 * reading, and sync script generation from source and target models plus a comparison result.
 * Scripts come either as one string or as script units. They run through ExecuteScript, which
 * returns nothing, or through ExecuteScriptSafe, which returns a DeploymentResult.
 */
namespace SchemaComparison.Engine;

public interface ISchemaProvider
{
    DbPlatform Platform { get; }
    void TestConnection(ConnectionInfo connection);
    List<string> ListDatabases(ConnectionInfo connection);
    SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options);
    string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options);

    List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options);

    string GetScriptHeader(SchemaModel source, SchemaModel target);
    void ExecuteScript(ConnectionInfo target, string script);

    DeploymentResult ExecuteScriptSafe(ConnectionInfo target, string script);
}
