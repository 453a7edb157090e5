/*
 * Optional capability interfaces that a provider can implement next to IDatabaseProvider, each
 * adding operations addressed by database name. IAdvancedProvider bundles diagram, lineage and
 * multi-result support and adds a catalog lookup by kind. Explain and tuning stay separate
 * interfaces, so a provider can offer either without the rest.
 */
using System.Collections.Generic;
using DatabaseManager.Core;

namespace DatabaseManager.Core
{
    /// <summary>
    /// Optional interfaces a provider may implement beyond IDatabaseProvider.
    /// </summary>
    public interface IExplainProvider
    {
        ExplainResult ExplainPlan(string databaseName, string query);
    }

    /// <summary>Database diagram.</summary>
    public interface IDiagramProvider
    {
        DiagramResult GetDatabaseDiagram(string databaseName);
    }

    /// <summary>Lineage of a single object.</summary>
    public interface ILineageProvider
    {
        LineageResult GetObjectLineage(string databaseName, string objectName);
    }

    /// <summary>
    /// Executes a query that may return multiple result sets. Cancellable via the
    /// explicit cancelToken.
    /// </summary>
    public interface IMultiResultProvider
    {
        MultiQueryResult ExecuteQueryMulti(string databaseName, string query, int limit, string cancelToken);
    }

    /// <summary>
    /// Catalog of objects by kind, on top of diagram, lineage and multi-result support.
    /// </summary>
    public interface IAdvancedProvider : IDiagramProvider, ILineageProvider, IMultiResultProvider
    {
        /// <summary>
        /// kind is a free-form string; which values are accepted is decided by the implementing
        /// provider.
        /// </summary>
        List<DatabaseObject> GetCatalog(string databaseName, string kind);
    }

    /// <summary>
    /// Tuning plan for a query, estimated or actual.
    /// </summary>
    public interface ITuningProvider
    {
        TuningPlan GetTuningPlan(string databaseName, string query, bool actual);
    }
}
