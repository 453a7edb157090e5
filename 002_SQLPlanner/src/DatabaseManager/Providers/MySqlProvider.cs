using DatabaseManager.Core;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace DatabaseManager.Providers
{
    /// <summary>
    /// MySQL, MariaDB and Percona through MySqlConnector, or a registered MySql.Data. Databases
    /// are schemas.
    /// </summary>
    public class MySqlProvider : AdoProviderBase
    {
        public MySqlProvider(ConnectionInfo info) : base(info) { }

        private bool IsMariaDb => (_info.Technology ?? "").IndexOf("maria", StringComparison.OrdinalIgnoreCase) >= 0;

        protected override DbProviderFactory Factory =>
            DbFactoryResolver.Get("MySql.Data.MySqlClient", "MySqlConnector.MySqlConnectorFactory, MySqlConnector");

        protected override string BuildConnectionString(string databaseName)
        {
            string db = !string.IsNullOrEmpty(databaseName) ? databaseName : _info.DefaultDatabase;
            var b = new StringBuilder();
            b.Append("Server=").Append(_info.Host).Append(';');
            // 3306 is MySQL's default port.
            b.Append("Port=").Append(_info.Port.HasValue ? _info.Port.Value : 3306).Append(';');
            b.Append("User ID=").Append(_info.Username).Append(';');
            DbConnectionStringBuilder.AppendKeyValuePair(b, "Password", _info.Password ?? "");
            b.Append(';');

            if (!string.IsNullOrEmpty(db)) b.Append("Database=").Append(db).Append(';');
            b.Append("Connection Timeout=15;");
            b.Append("Maximum Pool Size=").Append(DbTuning.MaxPoolSize).Append(';');
            b.Append("SslMode=").Append(_info.UseEncryption ? "Required" : "None").Append(';');
            return b.ToString();
        }

        public override List<DatabaseObject> GetDatabases() =>
            Query1(null, "SELECT schema_name FROM information_schema.schemata ORDER BY schema_name", "Database");

        public override List<DatabaseObject> GetTables(string databaseName) =>
            Query1(databaseName, "SELECT table_name FROM information_schema.tables WHERE table_schema = @db AND table_type = 'BASE TABLE' ORDER BY table_name", "Table",
                   new Dictionary<string, object> { { "@db", databaseName } });

        public override List<DatabaseObject> GetViews(string databaseName) =>
            Query1(databaseName, "SELECT table_name FROM information_schema.views WHERE table_schema = @db ORDER BY table_name", "View",
                   new Dictionary<string, object> { { "@db", databaseName } });

        public override List<DatabaseObject> GetProcedures(string databaseName) =>
            Query1(databaseName, "SELECT routine_name FROM information_schema.routines WHERE routine_schema = @db AND routine_type = 'PROCEDURE' ORDER BY routine_name", "Procedure",
                   new Dictionary<string, object> { { "@db", databaseName } });

        public override List<TableColumn> GetColumns(string databaseName, string tableName) =>
            Columns(databaseName,
                "SELECT column_name, column_type FROM information_schema.columns WHERE table_schema = @db AND table_name = @t ORDER BY ordinal_position",
                new Dictionary<string, object> { { "@db", FirstPart(tableName, databaseName) }, { "@t", LastPart(tableName) } });

        /// <summary>SHOW CREATE gives the DDL in its second column (tables, views) or third (routines).</summary>
        public override string GetObjectScript(string databaseName, string objectName, string objectType)
        {
            try
            {
                string kind = (objectType ?? "Table").ToUpperInvariant();
                if (kind != "VIEW" && kind != "PROCEDURE" && kind != "FUNCTION" && kind != "TRIGGER") kind = "TABLE";
                string name = "`" + FirstPart(objectName, databaseName).Replace("`", "``") + "`.`" + LastPart(objectName).Replace("`", "``") + "`";
                using (var conn = OpenConnection(databaseName))
                using (var cmd = NewCommand(conn))
                {
                    cmd.CommandText = "SHOW CREATE " + kind + " " + name;
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return "-- definition not found for " + objectName;
                        int col = kind == "TABLE" || kind == "VIEW" ? 1 : 2;
                        return r.IsDBNull(col) ? "-- definition not available" : Convert.ToString(r.GetValue(col));
                    }
                }
            }
            catch (Exception ex) { return "-- " + ex.Message; }
        }

        /// <summary>
        /// Actual plans on MySQL come from EXPLAIN ANALYZE's tree text; MariaDB has ANALYZE
        /// FORMAT=JSON instead. Estimated plans are EXPLAIN FORMAT=JSON on both.
        /// </summary>
        public override TuningPlan GetTuningPlan(string databaseName, string query, bool actual)
        {
            string engine = IsMariaDb ? "MariaDB" : "MySQL";
            bool tree = actual && !IsMariaDb;
            var plan = new TuningPlan { Format = tree ? "mysql-tree" : "mysql-json" };
            try
            {
                plan.Raw = RunPlanText(databaseName, (tree ? "EXPLAIN ANALYZE " : actual ? "ANALYZE FORMAT=JSON " : "EXPLAIN FORMAT=JSON ") + query);
                plan.Tree = tree ? PlanTreeBuilder.FromMySqlTreeText(plan.Raw, true) : PlanTreeBuilder.FromMySqlJson(plan.Raw, engine);
            }
            catch (Exception e) { plan.ErrorMessage = e.Message; }
            return plan;
        }
    }
}
