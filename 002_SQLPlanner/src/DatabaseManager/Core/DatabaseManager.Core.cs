/*
 * Declares the contracts a database back end implements. IDatabaseProvider covers connection
 * testing, object listing, column lookup, query execution and script retrieval. Diagram, lineage,
 * multi-result, explain and tuning support each sit in a separate one-method interface.
 * IAdvancedProvider bundles three of those with a catalog lookup, so explain and tuning must be
 * implemented on their own.
 */
using System.Collections.Generic;

namespace DatabaseManager.Core;

public interface IAdvancedProvider : IDiagramProvider, ILineageProvider, IMultiResultProvider
{
    List<DatabaseObject> GetCatalog(string databaseName, string kind);
}

public interface IDatabaseProvider
{
    bool TestConnection();
    List<DatabaseObject> GetDatabases();
    List<DatabaseObject> GetTables(string databaseName);
    List<DatabaseObject> GetViews(string databaseName);
    List<DatabaseObject> GetProcedures(string databaseName);
    List<TableColumn> GetColumns(string databaseName, string tableName);
    /// <summary>
    /// A caller that omits limit passes 1000.
    /// </summary>
    QueryResult ExecuteQuery(string databaseName, string query, int limit = 1000);
    string GetObjectScript(string databaseName, string objectName, string objectType);
}

public interface IDiagramProvider
{
    DiagramResult GetDatabaseDiagram(string databaseName);
}

public interface IExplainProvider
{
    ExplainResult ExplainPlan(string databaseName, string query);
}

public interface ILineageProvider
{
    LineageResult GetObjectLineage(string databaseName, string objectName);
}

public interface IMultiResultProvider
{
    MultiQueryResult ExecuteQueryMulti(string databaseName, string query, int limit, string cancelToken);
}

public interface ITuningProvider
{
    TuningPlan GetTuningPlan(string databaseName, string query, bool actual);
}
