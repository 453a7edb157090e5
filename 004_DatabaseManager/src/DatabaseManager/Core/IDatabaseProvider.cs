/*
 * Base contract every database provider meets: connectivity check, object listing per database,
 * column lookup, query execution and script retrieval for a named object.
 */
using System.Collections.Generic;

namespace DatabaseManager.Core
{
    public interface IDatabaseProvider
    {
        bool TestConnection();
        List<DatabaseObject> GetDatabases();
        List<DatabaseObject> GetTables(string databaseName);
        List<DatabaseObject> GetViews(string databaseName);
        List<DatabaseObject> GetProcedures(string databaseName);
        List<TableColumn> GetColumns(string databaseName, string tableName);
        /// <summary>
        /// The 1000-row default applies only when the call is made through this interface type.
        /// </summary>
        QueryResult ExecuteQuery(string databaseName, string query, int limit = 1000);
        string GetObjectScript(string databaseName, string objectName, string objectType);
    }
}
