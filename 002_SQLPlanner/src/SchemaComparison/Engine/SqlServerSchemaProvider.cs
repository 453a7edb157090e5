/*
 * Reads the schema of a SQL Server database into a SchemaModel, and runs deployment scripts
 * against a target database. ReadSchema opens one connection and calls the private readers in a
 * fixed order: tables first, so that the later readers for columns, indexes, keys and constraints
 * can find each row's owning TableModel by its "schema.table" key and attach to it. Views,
 * procedures, functions, triggers, sequences, synonyms, principals, user-defined types and
 * database-level objects fill their own dictionaries in the model, each only when its kind is
 * included in the options. Script text comes from SqlServerScriptGenerator. Both execution paths
 * split the script on GO lines with SplitOnGo and run every piece in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SchemaComparison.Engine
{
    /// <summary>
    ///     Schema provider for Microsoft SQL Server using Microsoft.Data.SqlClient (no Windows-only dependency).
    /// </summary>
    public class SqlServerSchemaProvider : ISchemaProvider
    {
        /// <summary>
        /// Fixed identity of this provider; callers can tell it apart from other ISchemaProvider
        /// implementations without checking the type.
        /// </summary>
        public DbPlatform Platform
        {
            get { return DbPlatform.SqlServer; }
        }

        /// <summary>
        /// Every other public method opens its connection with the string built here, so the login,
        /// timeout and encryption rules below apply to all of them.
        /// </summary>
        public string BuildConnectionString(ConnectionInfo c)
        {
            var b = new SqlConnectionStringBuilder();
            b.DataSource = c.Server;
            // An empty database name leaves InitialCatalog unset, so the login's default database
            // is used.
            if (!string.IsNullOrEmpty(c.Database)) b.InitialCatalog = c.Database;
            // With integrated security the UserName and Password are never copied into the string.
            if (c.UseIntegratedSecurity)
            {
                b.IntegratedSecurity = true;
            }
            else
            {
                b.IntegratedSecurity = false;
                b.UserID = c.UserName;
                b.Password = c.Password;
            }
            // A zero or negative timeout falls back to 30 seconds, so a ConnectionInfo whose
            // timeout was never set still connects.
            b.ConnectTimeout = c.ConnectTimeoutSeconds > 0 ? c.ConnectTimeoutSeconds : 30;
            // SSL mode -> Encrypt / TrustServerCertificate
            b.TrustServerCertificate = true;
            // Disable gives Optional encryption. VerifyFull gives Mandatory encryption and
            // validates the server certificate. Any other normalized value, including Require,
            // gives Mandatory encryption but keeps the TrustServerCertificate = true set above, so
            // the certificate is not validated.
            switch (c.NormalizedSslMode)
            {
                case "Disable":
                    b.Encrypt = SqlConnectionEncryptOption.Optional;
                    break;
                case "VerifyFull":
                    b.Encrypt = SqlConnectionEncryptOption.Mandatory;
                    b.TrustServerCertificate = false;
                    break;
                default: // Require
                    b.Encrypt = SqlConnectionEncryptOption.Mandatory;
                    break;
            }
            return b.ConnectionString;
        }

        /// <summary>
        /// Succeeds only when Open returns; a failed login or an unreachable server surfaces as the
        /// exception from Open. The connection is disposed right away.
        /// </summary>
        public void TestConnection(ConnectionInfo connection)
        {
            using (var conn = new SqlConnection(BuildConnectionString(connection)))
            {
                conn.Open();
            }
        }

        /// <summary>
        /// Returns the names of databases whose state is 0 (online), sorted by name; other states
        /// are left out. Errors are passed on to the caller unchanged.
        /// </summary>
        public List<string> ListDatabases(ConnectionInfo connection)
        {
            try
            {
                var list = new List<string>();
                // Connects to master instead of the configured database, so the list can be read
                // even when that database is missing or not yet chosen.
                ConnectionInfo c = connection.CloneForDatabase("master");
                using (var conn = new SqlConnection(BuildConnectionString(c)))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 ORDER BY name;", conn))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) list.Add(r.GetString(0));
                    }
                }
                return list;
            }
            catch (Exception)
            {
                throw;
            }
        }

        // ------------------------------------------------------------------
        // Schema read
        // ------------------------------------------------------------------
        public SchemaModel ReadSchema(ConnectionInfo connection, ComparisonOptions options)
        {
            // A null options object is replaced by a default one, so the IsKindIncluded and
            // ReportProgress calls below never see null.
            if (options == null) options = new ComparisonOptions();
            var model = new SchemaModel();
            // The model takes the database name from the ConnectionInfo as passed in, not from the
            // server.
            model.DatabaseName = connection.Database;
            using (var conn = new SqlConnection(BuildConnectionString(connection)))
            {
                conn.Open();
                // Tables and their child objects (always needed for Tables/Columns/Indexes/Keys/Constraints)
                if (options.IsKindIncluded(DbObjectKind.Table))
                {
                    // Each stage first reports 0 with a total of -1 while it reads, then reports
                    // the final count as both the done and the total values.
                    options.ReportProgress("Reading tables", 0, -1);
                    // ReadTables must run first: ReadTableStorage, ReadColumns, ReadIdentity,
                    // ReadIndexes, ReadForeignKeys and ReadCheckConstraints all skip any row whose
                    // table key is not already in model.Tables.
                    ReadTables(conn, model);
                    options.ReportProgress("Tables", model.Tables.Count, model.Tables.Count);
                    ReadTableStorage(conn, model);
                    options.ReportProgress("Reading columns", 0, -1);
                    ReadColumns(conn, model);
                    // Runs after ReadColumns because column descriptions are attached to
                    // ColumnModel objects that must already exist. ReadIdentity comes after
                    // ReadColumns for the same reason.
                    ReadDescriptionsAndTemporal(conn, model);
                    ReadIdentity(conn, model);
                    options.ReportProgress("Reading indexes & keys", 0, -1);
                    ReadIndexes(conn, model);
                    ReadForeignKeys(conn, model);
                    ReadCheckConstraints(conn, model);
                }
                if (options.IsKindIncluded(DbObjectKind.View))
                {
                    options.ReportProgress("Reading views", 0, -1);
                    // The type code string goes through BuildTypeInClause to become the SQL IN
                    // list. Functions pass five codes so that scalar, inline, table-valued and CLR
                    // functions all land in model.Functions.
                    ReadModules(conn, model, "V", DbObjectKind.View, model.Views);
                    options.ReportProgress("Views", model.Views.Count, model.Views.Count);
                }
                if (options.IsKindIncluded(DbObjectKind.StoredProcedure))
                {
                    options.ReportProgress("Reading stored procedures", 0, -1);
                    ReadModules(conn, model, "P", DbObjectKind.StoredProcedure, model.Procedures);
                    options.ReportProgress("Stored procedures", model.Procedures.Count, model.Procedures.Count);
                }
                if (options.IsKindIncluded(DbObjectKind.Function))
                {
                    options.ReportProgress("Reading functions", 0, -1);
                    ReadModules(conn, model, "FN,IF,TF,FS,FT", DbObjectKind.Function, model.Functions);
                    options.ReportProgress("Functions", model.Functions.Count, model.Functions.Count);
                }
                if (options.IsKindIncluded(DbObjectKind.Trigger))
                {
                    options.ReportProgress("Reading triggers", 0, -1);
                    ReadModules(conn, model, "TR", DbObjectKind.Trigger, model.Triggers);
                    options.ReportProgress("Triggers", model.Triggers.Count, model.Triggers.Count);
                }
                // These later kinds report no progress. Only ReadUserDefinedTypes and
                // ReadDbLevelObjects turn read failures into ReadWarnings; the other readers let
                // exceptions escape ReadSchema.
                if (options.IsKindIncluded(DbObjectKind.Sequence)) ReadSequences(conn, model);
                if (options.IsKindIncluded(DbObjectKind.Synonym)) ReadSynonyms(conn, model);
                if (options.IsKindIncluded(DbObjectKind.Principal)) ReadPrincipals(conn, model);
                if (options.IsKindIncluded(DbObjectKind.UserDefinedType)) ReadUserDefinedTypes(conn, model);
                if (options.IsKindIncluded(DbObjectKind.DbLevelObject)) ReadDbLevelObjects(conn, model);
            }
            return model;
        }

        public string GenerateSyncScript(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            // A new generator is created for each call, so no generator state is carried from one
            // script to the next.
            var gen = new SqlServerScriptGenerator(options);
            return gen.Generate(source, target, result);
        }

        public List<ScriptUnit> GenerateScriptUnits(SchemaModel source, SchemaModel target, ComparisonResult result, ComparisonOptions options)
        {
            var gen = new SqlServerScriptGenerator(options);
            return gen.GenerateUnits(source, target, result);
        }

        public string GetScriptHeader(SchemaModel source, SchemaModel target)
        {
            // The header is built with default options, so it does not depend on the caller's
            // comparison settings.
            var gen = new SqlServerScriptGenerator(new ComparisonOptions());
            return gen.BuildHeader(source, target);
        }

        /// <summary>
        /// Runs each non-empty GO batch as its own command inside one transaction, and commits only
        /// after every batch succeeds.
        /// </summary>
        public void ExecuteScript(ConnectionInfo target, string script)
        {
            var batches = SplitOnGo(script);
            using (var conn = new SqlConnection(BuildConnectionString(target)))
            {
                conn.Open();
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (string batch in batches)
                        {
                            string b = batch.Trim();
                            if (b.Length == 0) continue;
                            using (var cmd = new SqlCommand(b, conn, tx))
                            {
                                // A CommandTimeout of 0 lets each batch run with no time limit, so
                                // long DDL such as index rebuilds is not cut off.
                                cmd.CommandTimeout = 0;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        tx.Commit();
                    }
                    catch
                    {
                        // Any exception thrown by Rollback is discarded, so the caller always
                        // receives the exception from the failing batch.
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        ///     Executes a deployment script SQL Server-style: the whole script is treated as ONE all-or-nothing batch.
        ///     A single transaction wraps every statement, <c>SET XACT_ABORT ON</c> guarantees that any runtime error rolls
        ///     the entire transaction back and aborts, and on ANY error the transaction is explicitly rolled back so NO
        ///     database change is left behind.
        /// </summary>
        public DeploymentResult ExecuteScriptSafe(ConnectionInfo target, string script)
        {
            // Unlike ExecuteScript, this method does not throw on SQL errors. It reports the
            // outcome through the DeploymentResult: Succeeded, the failing statement, and whether
            // the rollback worked.
            var result = new DeploymentResult();
            result.SupportsTransactionalDdl = true; // we always run one begin..commit transaction
            // GO-split into runnable statements for reporting/granular error reporting — they still run
            // inside ONE transaction, so execution (and whole-batch rollback) stays SQL Server-style.
            var batches = SplitOnGo(script);
            // Statements are trimmed, and empty ones are dropped before counting. TotalStatements
            // and the positions passed to LogOk and LogFail therefore count only runnable
            // statements. For example, "A\nGO\n\nGO\nB" gives two statements, not three.
            var statements = new List<string>();
            foreach (string b in batches)
            {
                if (b.Trim().Length > 0) statements.Add(b.Trim());
            }
            result.TotalStatements = statements.Count;

            using (var conn = new SqlConnection(BuildConnectionString(target)))
            {
                conn.Open();
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    // done is incremented before each statement runs, so inside the catch block it
                    // is the 1-based position of the statement that failed.
                    int done = 0;
                    try
                    {
                        // Make any runtime error abort + roll back the whole batch automatically.
                        using (var setCmd = new SqlCommand("SET XACT_ABORT ON;", conn, tx))
                        {
                            // This runs inside the transaction before any user statement, so it
                            // covers every statement that follows on this connection.
                            setCmd.ExecuteNonQuery();
                        }
                        foreach (string stmt in statements)
                        {
                            done++;
                            using (var cmd = new SqlCommand(stmt, conn, tx))
                            {
                                cmd.CommandTimeout = 0;
                                cmd.ExecuteNonQuery();
                            }
                            result.LogOk(done, stmt);
                        }
                        tx.Commit();
                        result.Succeeded = true;
                    }
                    catch (Exception ex)
                    {
                        // The range check protects the lookup. If the SET command fails, done is
                        // still 0 and an empty string is logged in place of a statement. If
                        // statement 3 of 5 fails, statements[2] is logged and ExecutedStatements
                        // becomes 2.
                        result.LogFail(done, done >= 1 && done <= statements.Count ? statements[done - 1] : "", ex);
                        result.ExecutedStatements = done - 1; // committed nothing
                        try
                        {
                            // RolledBack records whether the explicit rollback completed. If the
                            // rollback throws, that exception is swallowed and RolledBack is set
                            // to false.
                            tx.Rollback();
                            result.RolledBack = true;
                        }
                        catch { result.RolledBack = false; }
                    }
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Tables, module registration and user-defined (alias/table) types
        // ------------------------------------------------------------------
        void ReadTables(SqlConnection conn, SchemaModel model)
        {
            // System-shipped tables are excluded. Each TableModel is stored under its
            // QualifiedName, and that key is what the later readers rebuild as "schema.table".
            const string sql = @"SELECT s.name, t.name FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var t = new TableModel();
                    t.Schema = r.GetString(0);
                    t.Name = r.GetString(1);
                    model.Tables[t.QualifiedName] = t;
                }
            }
            }
        }

        void AddModule(SchemaModel model, Dictionary<string, ModuleModel> dict, DbObjectKind kind, string schema, string name, string def)
        {
            // With an empty schema the key is the bare name, which lets database-level objects
            // without a schema share a dictionary with schema-qualified ones. All keys are
            // lower-cased, so names that differ only by case overwrite each other.
            string q = string.IsNullOrEmpty(schema) ? name : schema + "." + name;
            var m = new ModuleModel();
            m.Kind = kind;
            m.Schema = schema;
            m.Name = name;
            m.Definition = def;
            dict[q.ToLowerInvariant()] = m;
        }

        void ReadUserDefinedTypes(SqlConnection conn, SchemaModel model)
        {
            // Scalar alias types (CREATE TYPE x FROM base NULL/NOT NULL)
            try
            {
                // For each alias type, the self-join finds the built-in type with the same
                // system_type_id whose user_type_id equals its own system_type_id, which is the
                // base type. If no such row exists, base_name is NULL and the code below falls
                // back to sql_variant.
                string sql = @"SELECT s.name AS sch, t.name AS nm, bt.name AS base_name, t.max_length, t.precision, t.scale, t.is_nullable
FROM sys.types t JOIN sys.schemas s ON t.schema_id = s.schema_id
LEFT JOIN sys.types bt ON t.system_type_id = bt.system_type_id AND bt.is_user_defined = 0 AND bt.user_type_id = bt.system_type_id
WHERE t.is_user_defined = 1 AND t.is_table_type = 0;";
                using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string sch = r.GetString(0);
                        string nm = r.GetString(1);
                        string baseName = r.IsDBNull(2) ? "sql_variant" : r.GetString(2);
                        // NULL length, precision or scale are read as 0 before BuildTypeText
                        // formats them. For example, a base of decimal with precision 10 and scale
                        // 4 becomes "decimal(10,4)", and the definition reads CREATE TYPE [s].[n]
                        // FROM decimal(10,4) NOT NULL; when is_nullable is false or NULL.
                        string typeText = BuildTypeText(baseName, r.IsDBNull(3) ? (short)0 : r.GetInt16(3), r.IsDBNull(4) ? (byte)0 : r.GetByte(4), r.IsDBNull(5) ? (byte)0 : r.GetByte(5));
                        bool nullable = !r.IsDBNull(6) && r.GetBoolean(6);
                        string def = "CREATE TYPE [" + sch + "].[" + nm + "] FROM " + typeText + (nullable ? " NULL" : " NOT NULL") + ";";
                        AddModule(model, model.UserDefinedTypes, DbObjectKind.UserDefinedType, sch, nm, def);
                    }
                }
                }
            }
            catch (Exception ex)
            {
                // A failure here only adds a warning. The table-type pass below still runs, and so
                // does the rest of ReadSchema.
                model.ReadWarnings.Add("User-defined (alias) types could not be read (" + ex.Message + "). Procedures/tables that use them may fail to deploy - script the types manually.");
            }
            // User-defined TABLE types
            try
            {
                string sql = @"SELECT s.name AS sch, tt.name AS nm, tt.type_table_object_id AS oid
FROM sys.table_types tt JOIN sys.schemas s ON tt.schema_id = s.schema_id;";
                // The table types are first buffered as (schema, name, object id) triples, and the
                // reader is closed. Only then is a column query issued for each type, because a
                // SqlConnection without MARS cannot run a new command while a reader is still
                // open.
                var shells = new List<string[]>();
                using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read()) shells.Add(new string[] { r.GetString(0), r.GetString(1), r.GetInt32(2).ToString() });
                }
                }
                foreach (string[] sh in shells)
                {
                    var cols = new List<string>();
                    // The object id is an integer taken from the server and is inlined directly
                    // into the query. Columns come back in column_id order, so the generated
                    // CREATE TYPE ... AS TABLE keeps the declared column order.
                    string colSql = "SELECT c.name, ty.name AS tn, c.max_length, c.precision, c.scale, c.is_nullable " +
                        "FROM sys.columns c JOIN sys.types ty ON c.user_type_id = ty.user_type_id WHERE c.object_id = " + sh[2] + " ORDER BY c.column_id;";
                    using (var cmd = new SqlCommand(colSql, conn)) { cmd.CommandTimeout = 0;
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string ttn = BuildTypeText(r.GetString(1), r.IsDBNull(2) ? (short)0 : r.GetInt16(2), r.IsDBNull(3) ? (byte)0 : r.GetByte(3), r.IsDBNull(4) ? (byte)0 : r.GetByte(4));
                            bool nullable = !r.IsDBNull(5) && r.GetBoolean(5);
                            cols.Add("    [" + r.GetString(0) + "] " + ttn + (nullable ? " NULL" : " NOT NULL"));
                        }
                    }
                    }
                    // Column lines are joined with ",\r\n" inside the parentheses, which gives one
                    // column per line in the stored definition.
                    string def = "CREATE TYPE [" + sh[0] + "].[" + sh[1] + "] AS TABLE (\r\n" + string.Join(",\r\n", cols.ToArray()) + "\r\n);";
                    AddModule(model, model.UserDefinedTypes, DbObjectKind.UserDefinedType, sh[0], sh[1], def);
                }
            }
            catch (Exception ex)
            {
                model.ReadWarnings.Add("User-defined TABLE types could not be read (" + ex.Message + "). Procedures that use them may fail to deploy - script the table types manually.");
            }
        }

        /// <summary>
        /// Formats the same way as NormalizeType, but keeps the casing of baseName, while
        /// NormalizeType returns a lower-cased name. nvarchar and nchar lengths are halved because
        /// max_length is stored in bytes: 100 gives nvarchar(50). A length of -1 gives "max".
        /// </summary>
        static string BuildTypeText(string baseName, short maxLen, byte prec, byte scale)
        {
            string b = baseName.ToLowerInvariant();
            if (b == "varchar" || b == "char" || b == "varbinary" || b == "binary")
                return baseName + "(" + (maxLen == -1 ? "max" : maxLen.ToString()) + ")";
            if (b == "nvarchar" || b == "nchar")
                return baseName + "(" + (maxLen == -1 ? "max" : (maxLen / 2).ToString()) + ")";
            if (b == "decimal" || b == "numeric")
                return baseName + "(" + prec.ToString() + "," + scale.ToString() + ")";
            if (b == "datetime2" || b == "time" || b == "datetimeoffset")
                return baseName + "(" + scale.ToString() + ")";
            return baseName;
        }

        // ------------------------------------------------------------------
        // Database-level objects (best-effort definition capture for DROP/CREATE)
        // ------------------------------------------------------------------
        void ReadDbLevelObjects(SqlConnection conn, SchemaModel model)
        {
            // Each kind is read through SafeRead, so one failing catalog query becomes a warning
            // and does not stop the others. Names get prefixes such as "PF:" and "PS:" with an
            // empty schema, so all kinds can share the DbLevelObjects dictionary without key
            // clashes. Several definitions are only comments that name the object for manual
            // deployment.
            SafeRead(conn, model, "partition functions", "SELECT pf.name, pf.function_id FROM sys.partition_functions pf", delegate(SqlDataReader r) {
                string nm = r.GetString(0);
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, "", "PF:" + nm, "/* Partition function [" + nm + "] - review boundary values before deploying. */");
            });
            SafeRead(conn, model, "partition schemes", "SELECT ps.name, pf.name AS pfname FROM sys.partition_schemes ps JOIN sys.partition_functions pf ON ps.function_id = pf.function_id", delegate(SqlDataReader r) {
                string nm = r.GetString(0);
                string pf = r.GetString(1);
                // The generated scheme maps every partition to PRIMARY, whatever filegroups the
                // source uses, and the inline comment in the definition asks for that mapping to
                // be reviewed.
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, "", "PS:" + nm, "CREATE PARTITION SCHEME [" + nm + "] AS PARTITION [" + pf + "] ALL TO ([PRIMARY]); /* review filegroup mapping */");
            });
            // The XML schema collection named 'sys' is excluded. The collection body is read with
            // xml_schema_namespace and stored as the definition; a NULL body becomes an empty
            // string.
            SafeRead(conn, model, "XML schema collections", "SELECT s.name AS sch, x.name AS nm, CONVERT(NVARCHAR(MAX), xml_schema_namespace(s.name, x.name)) AS body FROM sys.xml_schema_collections x JOIN sys.schemas s ON x.schema_id = s.schema_id WHERE x.name <> 'sys'", delegate(SqlDataReader r) {
                string sch = r.GetString(0);
                string nm = r.GetString(1);
                string body = r.IsDBNull(2) ? "" : r.GetString(2);
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, sch, "XSC:" + nm, body);
            });
            SafeRead(conn, model, "CLR assemblies", "SELECT name, permission_set_desc FROM sys.assemblies WHERE is_user_defined = 1", delegate(SqlDataReader r) {
                string nm = r.GetString(0);
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, "", "ASM:" + nm, "/* CLR assembly [" + nm + "] present (permission set " + (r.IsDBNull(1) ? "" : r.GetString(1)) + "). Binary not scripted - deploy the assembly manually. */");
            });
            SafeRead(conn, model, "full-text catalogs", "SELECT name FROM sys.fulltext_catalogs", delegate(SqlDataReader r) {
                string nm = r.GetString(0);
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, "", "FTC:" + nm, "CREATE FULLTEXT CATALOG [" + nm + "]; /* review before deploying */");
            });
            // The LIKE pattern is built by concatenating two literals in SQL, and it excludes
            // services whose names contain "//sql/".
            SafeRead(conn, model, "Service Broker services", "SELECT name FROM sys.services WHERE name NOT LIKE '%//' + 'sql/%'", delegate(SqlDataReader r) {
                string nm = r.GetString(0);
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, "", "SVC:" + nm, "/* Service Broker service [" + nm + "] present. Not scripted - deploy manually if needed. */");
            });
            // TOP 1 means at most one entry is recorded, even when several memory-optimized
            // filegroups exist.
            SafeRead(conn, model, "memory-optimized filegroups", "SELECT TOP 1 name FROM sys.filegroups WHERE type = 'FX'", delegate(SqlDataReader r) {
                string nm = r.GetString(0);
                AddModule(model, model.DbLevelObjects, DbObjectKind.DbLevelObject, "", "MOFG:" + nm, "/* Memory-optimized filegroup [" + nm + "] present. Memory-optimized specifics are not scripted - configure manually. */");
            });
        }

        /// <summary>
        /// Runs onRow once for each result row. Any exception, whether from the query or from
        /// onRow, is turned into a ReadWarnings entry named by what. Rows that were handled before
        /// the failure stay in the model.
        /// </summary>
        void SafeRead(SqlConnection conn, SchemaModel model, string what, string sql, Action<SqlDataReader> onRow)
        {
            try
            {
                using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
                using (SqlDataReader r = cmd.ExecuteReader()) { while (r.Read()) onRow(r); }
                }
            }
            catch (Exception ex)
            {
                model.ReadWarnings.Add(what + " could not be read (" + ex.Message + "). If these exist, deploy them manually.");
            }
        }

        // ------------------------------------------------------------------
        // Descriptions (extended properties) and temporal/system-versioned tables
        // ------------------------------------------------------------------
        void ReadDescriptionsAndTemporal(SqlConnection conn, SchemaModel model)
        {
            // MS_Description extended properties for user tables and columns
            try
            {
                // Reads only MS_Description properties of class 1 on user tables. The LEFT JOIN
                // leaves the column name NULL when minor_id is 0, so such a row holds the table's
                // own description. A row with a positive minor_id carries the matching column
                // name.
                const string sql = @"SELECT s.name, t.name, c.name, CAST(ep.value AS nvarchar(4000))
FROM sys.extended_properties ep
JOIN sys.tables t ON ep.major_id = t.object_id
JOIN sys.schemas s ON t.schema_id = s.schema_id
LEFT JOIN sys.columns c ON ep.minor_id > 0 AND c.object_id = t.object_id AND c.column_id = ep.minor_id
WHERE ep.class = 1 AND ep.name = 'MS_Description' AND t.is_ms_shipped = 0;";
                using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string key = r.GetString(0) + "." + r.GetString(1);
                        // The key is lower-cased before lookup. Description rows for tables
                        // missing from model.Tables are skipped.
                        key = key.ToLowerInvariant();
                        if (!model.Tables.ContainsKey(key)) continue;
                        var tm = model.Tables[key];
                        string desc = r.IsDBNull(3) ? null : r.GetString(3);
                        if (r.IsDBNull(2))
                        {
                            tm.Description = desc;
                        }
                        else
                        {
                            string colName = r.GetString(2);
                            foreach (var col in tm.Columns)
                            {
                                // Column names are matched without regard to case, and only the
                                // first match gets the description. A column not found in
                                // tm.Columns is silently ignored.
                                if (string.Equals(col.Name, colName, StringComparison.OrdinalIgnoreCase)) { col.Description = desc; break; }
                            }
                        }
                    }
                }
                }
            }
            catch (Exception ex)
            {
                model.ReadWarnings.Add("Table/column descriptions could not be read (" + ex.Message + "). Comparison continues without them.");
            }
            // temporal (system-versioned)
            try
            {
                // temporal_type = 2 selects the current tables of system-versioned pairs. Their
                // history tables are not flagged as temporal.
                const string sql = @"SELECT s.name, t.name FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.is_ms_shipped = 0 AND t.temporal_type = 2;";
                using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string key = (r.GetString(0) + "." + r.GetString(1)).ToLowerInvariant();
                        if (model.Tables.ContainsKey(key)) model.Tables[key].IsTemporal = true;
                    }
                }
                }
            }
            catch { }
        }

        void ReadTableStorage(SqlConnection conn, SchemaModel model)
        {
            // index_id 0 (heap) or 1 (clustered index) gives the data space where the table's rows
            // are stored, and its name becomes the table's FileGroup. A table has exactly one of
            // these, so at most one row comes back per table.
            const string sql = @"SELECT s.name, t.name, ds.name FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
JOIN sys.indexes i ON i.object_id = t.object_id AND i.index_id IN (0,1)
JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id WHERE t.is_ms_shipped = 0;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string key = r.GetString(0) + "." + r.GetString(1);
                    if (model.Tables.ContainsKey(key) && !r.IsDBNull(2)) model.Tables[key].FileGroup = r.GetString(2);
                }
            }
            }
        }

        // ------------------------------------------------------------------
        // Columns
        // ------------------------------------------------------------------
        void ReadColumns(SqlConnection conn, SchemaModel model)
        {
            // One row per column of every user table, in column_id order within each table, so
            // Columns.Add keeps the declared order. The LEFT JOINs add the computed-column
            // expression and the default constraint when there are any.
            const string sql = @"SELECT s.name, t.name, c.name, ty.name, c.max_length, c.precision, c.scale,
       c.is_nullable, c.is_identity, c.is_computed, c.column_id,
       cc.definition, dc.definition, dc.name, c.collation_name
FROM sys.tables t
JOIN sys.schemas s ON t.schema_id = s.schema_id
JOIN sys.columns c ON c.object_id = t.object_id
JOIN sys.types ty ON c.user_type_id = ty.user_type_id
LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name, c.column_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string tkey = r.GetString(0) + "." + r.GetString(1);
                    if (!model.Tables.ContainsKey(tkey)) continue;
                    var col = new ColumnModel();
                    col.Name = r.GetString(2);
                    // user_type_id is joined, so a column of an alias type reports the alias name;
                    // for such a name NormalizeType returns just the lower-cased name with no
                    // length.
                    col.DataType = NormalizeType(r.GetString(3), r.GetInt16(4), r.GetByte(5), r.GetByte(6));
                    col.IsNullable = r.GetBoolean(7);
                    col.IsIdentity = r.GetBoolean(8);
                    col.IsComputed = r.GetBoolean(9);
                    col.OrdinalPosition = r.GetInt32(10);
                    col.ComputedDefinition = r.IsDBNull(11) ? null : r.GetString(11);
                    col.DefaultDefinition = r.IsDBNull(12) ? null : r.GetString(12);
                    col.DefaultConstraintName = r.IsDBNull(13) ? null : r.GetString(13);
                    // Collation stays null for columns that have no collation, such as numeric
                    // columns.
                    col.Collation = r.IsDBNull(14) ? null : r.GetString(14);
                    model.Tables[tkey].Columns.Add(col);
                }
            }
            }
        }

        void ReadIdentity(SqlConnection conn, SchemaModel model)
        {
            // ic.seed_value and increment_value are sql_variant, so they are read with GetValue
            // and converted to long. NULL becomes 1 for both.
            const string sql = @"SELECT s.name, t.name, c.name, ic.seed_value, ic.increment_value
FROM sys.identity_columns ic
JOIN sys.tables t ON ic.object_id = t.object_id
JOIN sys.schemas s ON t.schema_id = s.schema_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string tkey = r.GetString(0) + "." + r.GetString(1);
                    if (!model.Tables.ContainsKey(tkey)) continue;
                    var tm = model.Tables[tkey];
                    foreach (var col in tm.Columns)
                    {
                        // No break follows a match, so every column whose name matches without
                        // regard to case gets the seed and increment.
                        if (string.Equals(col.Name, r.GetString(2), StringComparison.OrdinalIgnoreCase))
                        {
                            col.IdentitySeed = r.IsDBNull(3) ? 1 : Convert.ToInt64(r.GetValue(3));
                            col.IdentityIncrement = r.IsDBNull(4) ? 1 : Convert.ToInt64(r.GetValue(4));
                        }
                    }
                }
            }
            }
        }

        void ReadIndexes(SqlConnection conn, SchemaModel model)
        {
            // i.type <> 0 leaves heaps out. The sort puts key columns (is_included_column = 0)
            // before included ones, in key_ordinal order, so KeyColumns is appended in key order.
            // sys.stats is joined by name to pick up the no_recompute flag.
            const string sql = @"SELECT s.name, t.name, i.name, i.is_unique, i.is_primary_key, i.type_desc,
       i.filter_definition, ic.key_ordinal, ic.is_included_column,
       ic.is_descending_key, col.name,
       i.fill_factor, i.is_padded, i.ignore_dup_key, i.allow_row_locks,
       i.allow_page_locks, i.is_disabled, ds.name, st.no_recompute
FROM sys.indexes i
JOIN sys.tables t ON i.object_id = t.object_id
JOIN sys.schemas s ON t.schema_id = s.schema_id
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id
LEFT JOIN sys.stats st ON st.object_id = i.object_id AND st.name = i.name
WHERE i.type <> 0 AND t.is_ms_shipped = 0
ORDER BY s.name, t.name, i.name, ic.is_included_column, ic.key_ordinal, ic.index_column_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string tkey = r.GetString(0) + "." + r.GetString(1);
                    if (!model.Tables.ContainsKey(tkey)) continue;
                    var tm = model.Tables[tkey];
                    // A NULL index name is skipped, so only named indexes are recorded.
                    string idxName = r.IsDBNull(2) ? null : r.GetString(2);
                    if (idxName == null) continue;
                    // An index spans one row per column. All rows of an index resolve to the same
                    // IndexModel, and each row rewrites the same index-level properties with
                    // identical values, so only the column lists grow.
                    IndexModel idx = FindOrAddIndex(tm, idxName);
                    idx.IsUnique = r.GetBoolean(3);
                    idx.IsPrimaryKey = r.GetBoolean(4);
                    idx.IsClustered = string.Equals(r.GetString(5), "CLUSTERED", StringComparison.OrdinalIgnoreCase);
                    idx.FilterDefinition = r.IsDBNull(6) ? null : r.GetString(6);
                    // A NULL fill factor becomes 0. Row and page locks default to allowed when
                    // NULL, while the other flags default to false.
                    idx.FillFactor = r.IsDBNull(11) ? 0 : Convert.ToInt32(r.GetValue(11));
                    idx.PadIndex = !r.IsDBNull(12) && Convert.ToBoolean(r.GetValue(12));
                    idx.IgnoreDupKey = !r.IsDBNull(13) && Convert.ToBoolean(r.GetValue(13));
                    idx.AllowRowLocks = r.IsDBNull(14) || Convert.ToBoolean(r.GetValue(14));
                    idx.AllowPageLocks = r.IsDBNull(15) || Convert.ToBoolean(r.GetValue(15));
                    idx.IsDisabled = !r.IsDBNull(16) && Convert.ToBoolean(r.GetValue(16));
                    idx.FileGroup = r.IsDBNull(17) ? null : r.GetString(17);
                    idx.StatisticsNoRecompute = !r.IsDBNull(18) && Convert.ToBoolean(r.GetValue(18));
                    bool isIncluded = r.GetBoolean(8);
                    string colName = r.GetString(10);
                    if (isIncluded)
                    {
                        idx.IncludedColumns.Add(colName);
                    }
                    else
                    {
                        bool desc = r.GetBoolean(9);
                        // Key columns store their sort direction in the entry itself, for example
                        // "OrderDate DESC". Included columns store only the name.
                        idx.KeyColumns.Add(colName + (desc ? " DESC" : " ASC"));
                    }
                }
            }
            }
        }

        void ReadForeignKeys(SqlConnection conn, SchemaModel model)
        {
            // One row per column pair of each foreign key, ordered by constraint_column_id, so
            // Columns and ReferencedColumns are filled in step. Index k of one list matches index
            // k of the other.
            const string sql = @"SELECT s.name, t.name, fk.name, cpa.name, rs.name, rt.name, rcol.name,
       fk.delete_referential_action_desc, fk.update_referential_action_desc, fkc.constraint_column_id
FROM sys.foreign_keys fk
JOIN sys.tables t ON fk.parent_object_id = t.object_id
JOIN sys.schemas s ON t.schema_id = s.schema_id
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
JOIN sys.columns cpa ON cpa.object_id = fkc.parent_object_id AND cpa.column_id = fkc.parent_column_id
JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id
JOIN sys.schemas rs ON rt.schema_id = rs.schema_id
JOIN sys.columns rcol ON rcol.object_id = fkc.referenced_object_id AND rcol.column_id = fkc.referenced_column_id
ORDER BY s.name, t.name, fk.name, fkc.constraint_column_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string tkey = r.GetString(0) + "." + r.GetString(1);
                    if (!model.Tables.ContainsKey(tkey)) continue;
                    var tm = model.Tables[tkey];
                    string fkName = r.GetString(2);
                    ForeignKeyModel fk = FindOrAddForeignKey(tm, fkName);
                    // Referenced schema, table and actions are the same on every row of a key and
                    // are simply reassigned each time.
                    fk.Columns.Add(r.GetString(3));
                    fk.ReferencedSchema = r.GetString(4);
                    fk.ReferencedTable = r.GetString(5);
                    fk.ReferencedColumns.Add(r.GetString(6));
                    fk.OnDelete = r.IsDBNull(7) ? null : r.GetString(7);
                    fk.OnUpdate = r.IsDBNull(8) ? null : r.GetString(8);
                }
            }
            }
        }

        void ReadCheckConstraints(SqlConnection conn, SchemaModel model)
        {
            // Check constraints of tables missing from model.Tables are dropped by the key check
            // below. The definition is kept as the text the server returns.
            const string sql = @"SELECT s.name, t.name, cc.name, cc.definition FROM sys.check_constraints cc
JOIN sys.tables t ON cc.parent_object_id = t.object_id JOIN sys.schemas s ON t.schema_id = s.schema_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string tkey = r.GetString(0) + "." + r.GetString(1);
                    if (!model.Tables.ContainsKey(tkey)) continue;
                    var c = new CheckConstraintModel();
                    c.Name = r.GetString(2);
                    c.Definition = r.IsDBNull(3) ? null : r.GetString(3);
                    model.Tables[tkey].CheckConstraints.Add(c);
                }
            }
            }
        }

        void ReadModules(SqlConnection conn, SchemaModel model, string typeCsv, DbObjectKind kind, Dictionary<string, ModuleModel> target)
        {
            string inClause = BuildTypeInClause(typeCsv);
            // RTRIM is needed because sys.objects.type is a padded two-character value: a
            // procedure's type is 'P ' and would not equal 'P'. The module definition text is read
            // from sys.sql_modules.
            string sql = "SELECT s.name, o.name, m.definition FROM sys.sql_modules m " + "JOIN sys.objects o ON m.object_id = o.object_id " +
                         "JOIN sys.schemas s ON o.schema_id = s.schema_id " + "WHERE o.is_ms_shipped = 0 AND RTRIM(o.type) IN (" + inClause +
                         ") ORDER BY s.name, o.name;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var m = new ModuleModel();
                    m.Kind = kind;
                    m.Schema = r.GetString(0);
                    m.Name = r.GetString(1);
                    m.Definition = r.IsDBNull(2) ? null : r.GetString(2);
                    // Entries are keyed by QualifiedName, so a later row with the same key
                    // replaces an earlier one.
                    target[m.QualifiedName] = m;
                }
            }
            }
        }

        void ReadSequences(SqlConnection conn, SchemaModel model)
        {
            // The sequence values are converted to varchar(40) on the server, so they reach the
            // model as text whatever numeric type the sequence uses.
            const string sql = @"SELECT s.name, sq.name, ty.name,
       CONVERT(varchar(40), sq.start_value), CONVERT(varchar(40), sq.increment),
       CONVERT(varchar(40), sq.minimum_value), CONVERT(varchar(40), sq.maximum_value), sq.is_cycling
FROM sys.sequences sq JOIN sys.schemas s ON sq.schema_id = s.schema_id
JOIN sys.types ty ON sq.user_type_id = ty.user_type_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var seq = new SequenceModel();
                    seq.Schema = r.GetString(0);
                    seq.Name = r.GetString(1);
                    seq.DataType = r.IsDBNull(2) ? null : r.GetString(2);
                    seq.StartValue = r.IsDBNull(3) ? null : r.GetString(3);
                    seq.Increment = r.IsDBNull(4) ? null : r.GetString(4);
                    seq.MinValue = r.IsDBNull(5) ? null : r.GetString(5);
                    seq.MaxValue = r.IsDBNull(6) ? null : r.GetString(6);
                    seq.IsCycling = !r.IsDBNull(7) && r.GetBoolean(7);
                    model.Sequences[seq.QualifiedName] = seq;
                }
            }
            }
        }

        void ReadSynonyms(SqlConnection conn, SchemaModel model)
        {
            // base_object_name is kept as the exact text stored for the synonym, which can include
            // server and database parts.
            const string sql = @"SELECT s.name, sy.name, sy.base_object_name
FROM sys.synonyms sy JOIN sys.schemas s ON sy.schema_id = s.schema_id;";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var syn = new SynonymModel();
                    syn.Schema = r.GetString(0);
                    syn.Name = r.GetString(1);
                    syn.BaseObject = r.IsDBNull(2) ? null : r.GetString(2);
                    model.Synonyms[syn.QualifiedName] = syn;
                }
            }
            }
        }

        void ReadPrincipals(SqlConnection conn, SchemaModel model)
        {
            // Only SQL users, Windows users and groups, and user-defined roles are read. Fixed
            // roles, principal_id 1 through 4, and the listed built-in names are excluded.
            const string sql = @"SELECT dp.name, dp.type_desc, dp.default_schema_name
FROM sys.database_principals dp
WHERE dp.is_fixed_role = 0 AND dp.principal_id > 4 AND dp.type IN ('S','U','G','R')
  AND dp.name NOT IN ('guest','INFORMATION_SCHEMA','sys');";
            using (var cmd = new SqlCommand(sql, conn)) { cmd.CommandTimeout = 0;
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var p = new PrincipalModel();
                    p.Name = r.GetString(0);
                    p.PrincipalType = r.IsDBNull(1) ? null : r.GetString(1);
                    p.DefaultSchema = r.IsDBNull(2) ? null : r.GetString(2);
                    model.Principals[p.QualifiedName] = p;
                }
            }
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        static IndexModel FindOrAddIndex(TableModel tm, string name)
        {
            // A linear scan with case-insensitive name matching. This is enough here because a
            // table has only a handful of indexes, and it lets successive reader rows join the
            // same IndexModel.
            foreach (var i in tm.Indexes) { if (string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) return i; }
            var idx = new IndexModel();
            idx.Name = name;
            tm.Indexes.Add(idx);
            return idx;
        }

        static ForeignKeyModel FindOrAddForeignKey(TableModel tm, string name)
        {
            // Works the same way as FindOrAddIndex: the first row of a foreign key creates the
            // model, and later rows with the same name add their column pairs to it.
            foreach (var f in tm.ForeignKeys) { if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f; }
            var fk = new ForeignKeyModel();
            fk.Name = name;
            tm.ForeignKeys.Add(fk);
            return fk;
        }

        static string BuildTypeInClause(string typeCsv)
        {
            // Each comma-separated code is trimmed and single-quoted: "FN, IF" becomes
            // "'FN','IF'". Only the fixed type codes passed by ReadSchema reach this method.
            string[] parts = typeCsv.Split(',');
            var items = new List<string>();
            foreach (string p in parts) items.Add("'" + p.Trim() + "'");
            return string.Join(",", items.ToArray());
        }

        /// <summary>
        ///     Converts sys.columns metadata into a friendly T-SQL type spec, e.g. varchar(50), nvarchar(max), decimal(18,2).
        /// </summary>
        public static string NormalizeType(string typeName, short maxLength, byte precision, byte scale)
        {
            // ReadColumns uses this for every table column. Length -1 means max. Unicode lengths
            // are halved from bytes, so max_length 100 gives nvarchar(50). Decimals give
            // decimal(18,2) for precision 18 and scale 2. Any type not listed, including alias
            // types, returns its lower-cased name with no size.
            string t = typeName.ToLowerInvariant();
            switch (t)
            {
                case "varchar":
                case "char":
                case "varbinary":
                case "binary":
                    return t + "(" + (maxLength == -1 ? "max" : maxLength.ToString()) + ")";
                case "nvarchar":
                case "nchar":
                    return t + "(" + (maxLength == -1 ? "max" : (maxLength / 2).ToString()) + ")";
                case "decimal":
                case "numeric":
                    return t + "(" + precision + "," + scale + ")";
                case "datetime2":
                case "time":
                case "datetimeoffset":
                    // For datetime2, time and datetimeoffset, the fractional-seconds precision
                    // comes from the scale column, so scale 7 gives datetime2(7).
                    return t + "(" + scale + ")";
                default:
                    return t;
            }
        }

        /// <summary>
        ///     Splits a script on lines containing only "GO" (case-insensitive), mirroring SSMS batch behaviour.
        /// </summary>
        public static List<string> SplitOnGo(string script)
        {
            // A null or empty script yields an empty list, so both execute methods then run
            // nothing. With a transaction that means an empty commit.
            var batches = new List<string>();
            if (string.IsNullOrEmpty(script)) return batches;
            // CRLF is reduced to LF before splitting, so the same script splits the same way
            // whichever line endings it uses. AppendLine then re-adds the environment newline to
            // each kept line.
            string normalized = script.Replace("\r\n", "\n");
            string[] lines = normalized.Split('\n');
            var current = new StringBuilder();
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // Only a line whose trimmed text is exactly GO, in any case, separates batches.
                // "GO 5" or GO followed by a comment stays inside the batch. Two GO lines in a row
                // produce an empty batch, which the callers trim and skip.
                if (string.Equals(trimmed, "GO", StringComparison.OrdinalIgnoreCase))
                {
                    batches.Add(current.ToString());
                    current = new StringBuilder();
                }
                else
                {
                    current.AppendLine(line);
                }
            }
            // Text after the last GO becomes a final batch. A script ending in GO adds no trailing
            // empty batch.
            if (current.Length > 0) batches.Add(current.ToString());
            return batches;
        }
    }
}
