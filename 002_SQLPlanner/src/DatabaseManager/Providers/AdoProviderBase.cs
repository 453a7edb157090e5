using DatabaseManager.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace DatabaseManager.Providers
{
    /// <summary>
    /// The ADO.NET work every provider shares: connections from the driver's factory, catalog
    /// lists, capped query results, diagrams, lineage and plan text. A provider supplies its
    /// factory, its connection string and its catalog SQL.
    /// </summary>
    public abstract class AdoProviderBase : IDatabaseProvider, IExplainProvider, ITuningProvider, IDiagramProvider, ILineageProvider
    {
        protected readonly ConnectionInfo _info;

        protected AdoProviderBase(ConnectionInfo info)
        {
            _info = info;
        }

        protected abstract DbProviderFactory Factory { get; }

        /// <summary>A null or empty name means the connection's default database.</summary>
        protected abstract string BuildConnectionString(string databaseName);

        /// <summary>One call per statement; engines whose drivers take a whole script keep it whole.</summary>
        protected virtual IList<string> SplitStatements(string script) => new List<string> { script };

        public abstract List<DatabaseObject> GetDatabases();
        public abstract List<DatabaseObject> GetTables(string databaseName);
        public abstract List<DatabaseObject> GetViews(string databaseName);
        public abstract List<DatabaseObject> GetProcedures(string databaseName);
        public abstract List<TableColumn> GetColumns(string databaseName, string tableName);
        public abstract string GetObjectScript(string databaseName, string objectName, string objectType);

        public virtual bool TestConnection()
        {
            try
            {
                using (OpenConnection()) return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs each statement of the script in turn on one connection; the first result set that
        /// has columns is returned, cut at limit rows. Failures come back in ErrorMessage.
        /// </summary>
        public virtual QueryResult ExecuteQuery(string databaseName, string query, int limit = 1000)
        {
            var res = new QueryResult();
            try
            {
                using (var conn = OpenConnection(databaseName))
                    foreach (var sql in SplitStatements(query))
                    {
                        if (string.IsNullOrWhiteSpace(sql)) continue;
                        using (var cmd = NewCommand(conn))
                        {
                            cmd.CommandText = sql;
                            using (var r = cmd.ExecuteReader())
                                do
                                {
                                    if (res.Data == null && r.FieldCount > 0) res.Data = ReadTable(r, limit);
                                } while (r.NextResult());
                        }
                    }
            }
            catch (Exception ex) { res.ErrorMessage = ex.Message; }
            return res;
        }

        /// <summary>The plain EXPLAIN of PostgreSQL and MySQL; engines with another form override it.</summary>
        public virtual ExplainResult ExplainPlan(string databaseName, string query)
        {
            var res = new ExplainResult();
            try
            {
                using (var conn = OpenConnection(databaseName))
                using (var cmd = NewCommand(conn))
                {
                    cmd.CommandText = "EXPLAIN " + query;
                    using (var r = cmd.ExecuteReader()) ReadExplain(r, res);
                }
            }
            catch (Exception ex) { res.ErrorMessage = ex.Message; }
            return res;
        }

        public virtual TuningPlan GetTuningPlan(string databaseName, string query, bool actual) =>
            new TuningPlan { ErrorMessage = "Tuning plans are not available for " + _info.Technology + "." };

        public virtual DiagramResult GetDatabaseDiagram(string databaseName) =>
            new DiagramResult { ErrorMessage = "Diagrams are not available for " + _info.Technology + "." };

        public virtual LineageResult GetObjectLineage(string databaseName, string objectName) =>
            new LineageResult { ErrorMessage = "Lineage is not available for " + _info.Technology + "." };

        // ---------------------------------------------------------------- helpers for providers

        protected DbConnection OpenConnection(string databaseName = null)
        {
            var conn = Factory.CreateConnection();
            conn.ConnectionString = BuildConnectionString(databaseName);
            try { conn.Open(); }
            catch { conn.Dispose(); throw; }
            return conn;
        }

        protected DbCommand NewCommand(DbConnection conn)
        {
            var cmd = conn.CreateCommand();
            // Oracle binds by position unless told otherwise; the catalog SQL names its
            // parameters and may use one name twice.
            var byName = cmd.GetType().GetProperty("BindByName");
            if (byName != null && byName.PropertyType == typeof(bool)) byName.SetValue(cmd, true);
            return cmd;
        }

        /// <summary>Oracle parameters are named without the ':' that marks them in the SQL text.</summary>
        protected void AddParam(DbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name.TrimStart(':');
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        /// <summary>"schema.object" gives schema; a name with no dot gives defaultValue.</summary>
        protected static string FirstPart(string name, string defaultValue)
        {
            int i = (name ?? "").IndexOf('.');
            return i > 0 ? name.Substring(0, i) : defaultValue;
        }

        /// <summary>The part after the last dot, or the whole name.</summary>
        protected static string LastPart(string name)
        {
            name = name ?? "";
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        /// <summary>The first column of each row, as objects of the given kind.</summary>
        protected List<DatabaseObject> Query1(string databaseName, string sql, string kind, Dictionary<string, object> p = null)
        {
            var list = new List<DatabaseObject>();
            Read(databaseName, sql, p, r =>
            {
                if (!r.IsDBNull(0)) list.Add(new DatabaseObject { Name = Convert.ToString(r.GetValue(0)), Type = kind });
            });
            return list;
        }

        /// <summary>Rows of (column name, data type).</summary>
        protected List<TableColumn> Columns(string databaseName, string sql, Dictionary<string, object> p)
        {
            var list = new List<TableColumn>();
            Read(databaseName, sql, p, r => list.Add(new TableColumn { ColumnName = Text(r, 0), DataType = Text(r, 1) }));
            return list;
        }

        /// <summary>
        /// tableSql gives (table, column, type, '1' for a primary key column); fkSql gives
        /// (table, column, referenced table, referenced column).
        /// </summary>
        protected DiagramResult BuildDiagram(string databaseName, string tableSql, Dictionary<string, object> tableParams,
                                             string fkSql, Dictionary<string, object> fkParams)
        {
            var res = new DiagramResult();
            try
            {
                var byName = new Dictionary<string, DiagramTable>(StringComparer.OrdinalIgnoreCase);
                Read(databaseName, tableSql, tableParams, r =>
                {
                    string name = Text(r, 0);
                    if (!byName.TryGetValue(name, out var t))
                    {
                        t = new DiagramTable { Name = name };
                        byName.Add(name, t);
                        res.Tables.Add(t);
                    }
                    t.Columns.Add(new DiagramColumn { Name = Text(r, 1), DataType = Text(r, 2), IsPrimaryKey = Text(r, 3) == "1" });
                });
                Read(databaseName, fkSql, fkParams, r => res.Relations.Add(new DiagramRelation
                {
                    FromTable = Text(r, 0), FromColumn = Text(r, 1), ToTable = Text(r, 2), ToColumn = Text(r, 3)
                }));
            }
            catch (Exception ex) { res.ErrorMessage = ex.Message; }
            return res;
        }

        /// <summary>Both queries give (schema or owner, name) rows and share the parameters.</summary>
        protected LineageResult BuildLineage(string databaseName, string upstreamSql, string downstreamSql, Dictionary<string, object> p)
        {
            var res = new LineageResult();
            try
            {
                Read(databaseName, upstreamSql, p, r => res.Upstream.Add(Text(r, 0) + "." + Text(r, 1)));
                Read(databaseName, downstreamSql, p, r => res.Downstream.Add(Text(r, 0) + "." + Text(r, 1)));
            }
            catch (Exception ex) { res.ErrorMessage = ex.Message; }
            return res;
        }

        /// <summary>The first column of every row, one line each (EXPLAIN output). Errors are thrown.</summary>
        protected string RunPlanText(string databaseName, string sql)
        {
            var sb = new StringBuilder();
            Read(databaseName, sql, null, r => sb.AppendLine(Text(r, 0)));
            return sb.ToString().TrimEnd();
        }

        /// <summary>Plan rows as text lines; several columns are joined with " | ".</summary>
        protected static void ReadExplain(DbDataReader r, ExplainResult res)
        {
            var sb = new StringBuilder();
            while (r.Read())
            {
                var cells = new string[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++) cells[i] = Text(r, i);
                sb.AppendLine(string.Join(" | ", cells));
            }
            res.PlanText = sb.ToString().TrimEnd();
        }

        private void Read(string databaseName, string sql, Dictionary<string, object> p, Action<DbDataReader> row)
        {
            using (var conn = OpenConnection(databaseName))
            using (var cmd = NewCommand(conn))
            {
                cmd.CommandText = sql;
                if (p != null)
                    foreach (var kv in p) AddParam(cmd, kv.Key, kv.Value);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) row(r);
            }
        }

        private static string Text(IDataRecord r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i));

        /// <summary>Up to limit rows; a repeated column name gets a number so the table accepts it.</summary>
        private static DataTable ReadTable(DbDataReader r, int limit)
        {
            var dt = new DataTable();
            for (int i = 0; i < r.FieldCount; i++)
            {
                string name = r.GetName(i);
                if (string.IsNullOrEmpty(name)) name = "Column" + (i + 1);
                string unique = name;
                for (int n = 2; dt.Columns.Contains(unique); n++) unique = name + n;
                dt.Columns.Add(unique, r.GetFieldType(i) ?? typeof(object));
            }
            var values = new object[r.FieldCount];
            while (dt.Rows.Count < limit && r.Read())
            {
                r.GetValues(values);
                dt.Rows.Add(values);
            }
            return dt;
        }
    }
}
