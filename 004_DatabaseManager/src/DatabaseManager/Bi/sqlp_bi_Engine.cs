/*
 * Runs SQL against SQL Server, MySQL, PostgreSQL or Oracle through ADO.NET provider factories and
 * turns the result into the column and row lists that dashboards render. KindOf maps a
 * connection's technology text to an engine, and FactoryFor supplies that engine's factory,
 * finding the non-SQL Server drivers by reflection. BuildConnectionString and ToOracleMarkers
 * adapt connection details and parameter syntax per engine. Execute reads up to a row limit and
 * records whether more rows existed. RunWidget wraps this with the shared result cache, parameter
 * binding and error capture, and ApplyCap turns the recorded cap into a notice for the user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Cross-dialect execution via ADO.NET only — NO manufacturer admin tooling,
    //  so this works from any context. SQL Server uses System.Data.SqlClient.
    // ----------------------------------------------------------------------------
    public static class sqlp_bi_Engine
    {
        public static sqlp_bi_EngineKind KindOf(string technology)
        {
            // Matching is by substring in a fixed order, so any text containing 'redshift' is
            // treated as Postgres. Null, empty or unrecognised text falls through to SQL Server.
            string t = (technology ?? "").ToLowerInvariant();
            if (t.Contains("postgre") || t.Contains("redshift") || t.Contains("greenplum")) return sqlp_bi_EngineKind.Postgres;
            if (t.Contains("oracle")) return sqlp_bi_EngineKind.Oracle;
            if (t.Contains("mysql") || t.Contains("maria") || t.Contains("percona")) return sqlp_bi_EngineKind.MySql;
            return sqlp_bi_EngineKind.SqlServer;
        }

        public static string Marker(sqlp_bi_EngineKind kind)
        {
            // Execute puts this prefix on each parameter name. The colon matches what
            // ToOracleMarkers writes into Oracle SQL; every other engine uses @.
            return kind == sqlp_bi_EngineKind.Oracle ? ":" : "@";
        }

        // Locate a ProviderFactory at runtime without bundling admin assemblies —
        // reflect into the driver assembly if (and only if) it is present.
        private static DbProviderFactory Reflect(params string[] typeNames)
        {
            // Each name is assembly-qualified. With throwOnError false, Type.GetType returns null
            // when the type or assembly is missing, other exceptions are swallowed, and the next
            // candidate is tried. The factory comes from the type's public static Instance field.
            foreach (var tn in typeNames)
            {
                Type t = null;
                try { t = Type.GetType(tn, false); } catch { }
                if (t == null) continue;
                FieldInfo f = t.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                if (f == null) continue;
                object v = f.GetValue(null);
                var pf = v as DbProviderFactory;
                if (pf != null) return pf;
            }
            return null;
        }

        public static DbProviderFactory FactoryFor(sqlp_bi_EngineKind kind)
        {
            switch (kind)
            {
                case sqlp_bi_EngineKind.SqlServer:
                    return System.Data.SqlClient.SqlClientFactory.Instance;
                case sqlp_bi_EngineKind.MySql:
                    {
                        // MySqlConnector is tried before MySql.Data. If neither loads, the error
                        // names both.
                        var f = Reflect("MySqlConnector.MySqlConnectorFactory, MySqlConnector",
                            "MySql.Data.MySqlClient.MySqlClientFactory, MySql.Data");
                        if (f == null) throw new Exception("MySQL driver not found (MySqlConnector or MySql.Data).");
                        return f;
                    }
                case sqlp_bi_EngineKind.Postgres:
                    {
                        var f = Reflect("Npgsql.NpgsqlFactory, Npgsql");
                        if (f == null) throw new Exception("PostgreSQL driver not found (Npgsql).");
                        return f;
                    }
                // Covers Oracle and any kind not listed above.
                default:
                    {
                        var f = Reflect("Oracle.ManagedDataAccess.Client.OracleClientFactory, Oracle.ManagedDataAccess");
                        if (f == null) throw new Exception("Oracle driver not found (Oracle.ManagedDataAccess).");
                        return f;
                    }
            }
        }

        public static string BuildConnectionString(sqlp_bi_Connection c, string database)
        {
            sqlp_bi_EngineKind kind = KindOf(c.Technology);
            // A blank database argument falls back to DefaultDatabase for the MySQL, PostgreSQL
            // and Oracle branches. The SQL Server builder receives the argument exactly as passed.
            string db = string.IsNullOrEmpty(database) ? c.DefaultDatabase : database;
            if (kind == sqlp_bi_EngineKind.SqlServer)
                return sqlp_bi_QueryRunner.BuildSqlServerCs(c, database);

            var sb = new StringBuilder();
            if (kind == sqlp_bi_EngineKind.MySql)
            {
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Server", c.Host); sb.Append(';');
                // Values are quoted as needed. Ports default to 3306, 5432 or 1521 when Port is
                // null.
                sb.Append("Port=").Append(c.Port.HasValue ? c.Port.Value : 3306).Append(';');
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Uid", c.Username); sb.Append(';');
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Pwd", c.Password); sb.Append(';');
                if (!string.IsNullOrEmpty(db)) { DbConnectionStringBuilder.AppendKeyValuePair(sb, "Database", db); sb.Append(';'); }
                // Encryption maps to SslMode Required or None. Public key retrieval is always
                // allowed, and the pool size comes from sqlp_bi_Config.
                sb.Append("SslMode=").Append(c.UseEncryption ? "Required" : "None").Append(';');
                sb.Append("AllowPublicKeyRetrieval=True;");
                sb.Append("Connection Timeout=15;");
                sb.Append("Maximum Pool Size=").Append(sqlp_bi_Config.MaxPoolSize).Append(';');
            }
            else if (kind == sqlp_bi_EngineKind.Postgres)
            {
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Host", c.Host); sb.Append(';');
                sb.Append("Port=").Append(c.Port.HasValue ? c.Port.Value : 5432).Append(';');
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Username", c.Username); sb.Append(';');
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", c.Password); sb.Append(';');
                // With no database given, PostgreSQL connects to the postgres database.
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Database", string.IsNullOrEmpty(db) ? "postgres" : db); sb.Append(';');
                sb.Append("Timeout=15;");
                sb.Append("Maximum Pool Size=").Append(sqlp_bi_Config.MaxPoolSize).Append(';');
                if (c.UseEncryption) sb.Append("SSL Mode=Require;");
            }
            else
            {
                int port = c.Port.HasValue ? c.Port.Value : 1521;
                // Oracle takes a full connect descriptor in Data Source, with the database as
                // SERVICE_NAME. Host, port and database are written into the descriptor text as
                // given.
                string desc = "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + c.Host + ")(PORT=" + port + "))(CONNECT_DATA=(SERVICE_NAME=" + db + ")))";
                sb.Append("Data Source=").Append(desc).Append(';');
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "User Id", c.Username); sb.Append(';');
                DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", c.Password); sb.Append(';');
                sb.Append("Connection Timeout=15;");
                sb.Append("Max Pool Size=").Append(sqlp_bi_Config.MaxPoolSize).Append(';');
            }
            return sb.ToString();
        }

        // Rewrite @name to :name for Oracle — but ONLY outside string literals.
        public static string ToOracleMarkers(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            var sb = new StringBuilder(sql.Length + 8);
            bool inLit = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char ch = sql[i];
                // Every single quote flips the literal state, so an escaped '' flips it twice and
                // leaves it unchanged.
                if (ch == '\'') { inLit = !inLit; sb.Append(ch); continue; }
                if (!inLit && ch == '@' && i + 1 < sql.Length)
                {
                    char nx = sql[i + 1];
                    // Only an @ followed by a letter or underscore is rewritten. WHERE a=@id AND
                    // b='x@y' becomes WHERE a=:id AND b='x@y', while @1 and a trailing @ stay as
                    // they are.
                    if (char.IsLetter(nx) || nx == '_') { sb.Append(':'); continue; }
                }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        public static DataTable Execute(sqlp_bi_Connection c, string sql, IDictionary<string, object> parameters, int limit)
        {
            // Same as the full overload, without registering the command for cancellation.
            return Execute(c, sql, parameters, limit, null);
        }

        // Registers the live command under runId so it can be cancelled.
        public static DataTable Execute(sqlp_bi_Connection c, string sql, IDictionary<string, object> parameters, int limit, string runId)
        {
            sqlp_bi_EngineKind kind = KindOf(c.Technology);
            DbProviderFactory factory = FactoryFor(kind);
            int timeout = sqlp_bi_Config.CommandTimeoutSeconds;
            // A limit of zero or below means the configured default.
            if (limit <= 0) limit = sqlp_bi_Config.DefaultRowLimit;

            var dt = new DataTable();
            using (DbConnection conn = factory.CreateConnection())
            {
                conn.ConnectionString = BuildConnectionString(c, null);
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = (kind == sqlp_bi_EngineKind.Oracle) ? ToOracleMarkers(sql) : sql;
                    cmd.CommandTimeout = timeout;
                    if (kind == sqlp_bi_EngineKind.Oracle)
                    {
                        // The Oracle managed provider binds by position unless BindByName is set.
                        // Setting it by reflection gives named binding without a compile-time
                        // reference, and a command type without the property is left alone.
                        PropertyInfo bb = cmd.GetType().GetProperty("BindByName");
                        if (bb != null && bb.CanWrite) bb.SetValue(cmd, true, null);
                    }
                    if (parameters != null)
                    {
                        string m = Marker(kind);
                        foreach (var kv in parameters)
                        {
                            DbParameter p = cmd.CreateParameter();
                            // Names get the engine's marker, so key region becomes @region or
                            // :region. Null values go as DBNull, and DateTime values are given an
                            // explicit DbType.
                            p.ParameterName = m + kv.Key;
                            p.Value = kv.Value ?? (object)DBNull.Value;
                            if (kv.Value is DateTime) p.DbType = DbType.DateTime;
                            cmd.Parameters.Add(p);
                        }
                    }
                    conn.Open();
                    // Registration starts only after Open succeeds, and the finally clears it
                    // whether reading succeeds or throws.
                    if (!string.IsNullOrEmpty(runId)) sqlp_bi_Runs.Register(runId, cmd);
                    try
                    {
                        using (DbDataReader rdr = cmd.ExecuteReader())
                        {
                            for (int i = 0; i < rdr.FieldCount; i++)
                                dt.Columns.Add(new DataColumn(UniqueName(dt, rdr.GetName(i), i), typeof(object)));
                            int rows = 0;
                            // rows < limit is tested before Read, so the loop stops at the cap
                            // without consuming an extra row.
                            while (rows < limit && rdr.Read())
                            {
                                DataRow row = dt.NewRow();
                                for (int i = 0; i < rdr.FieldCount; i++) row[i] = rdr.GetValue(i);
                                dt.Rows.Add(row);
                                rows++;
                            }
                            // read-past-the-cap proof: were more rows left once we stopped at
                            // `limit`? Stored on the table so the caller can tell the user the
                            // result was capped instead of silently applying a TOP/LIMIT.
                            bool trunc = rows >= limit && rdr.Read();
                            // With limit 1000 and 1500 rows available, the loop stops at 1000 and
                            // the extra Read succeeds, so the flag is true; with exactly 1000 rows
                            // that Read fails and the flag is false. ApplyCap reads both stored
                            // values.
                            dt.ExtendedProperties["sqlp_bi_Truncated"] = trunc;
                            dt.ExtendedProperties["sqlp_bi_RowCap"]    = limit;
                        }
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(runId)) sqlp_bi_Runs.Done(runId);
                    }
                }
            }
            return dt;
        }

        private static string UniqueName(DataTable dt, string name, int index)
        {
            // A blank name becomes Column plus its 1-based position. A taken name gets _2, _3 and
            // so on, so two Total columns become Total and Total_2.
            if (string.IsNullOrEmpty(name)) name = "Column" + (index + 1);
            string candidate = name;
            int n = 1;
            while (dt.Columns.Contains(candidate)) candidate = name + "_" + (++n);
            return candidate;
        }

        // The result cache sits here so every caller shares it.
        // forceLive bypasses *reading* a fresh entry but still repopulates it.
        public static BiExecResult RunWidget(long connectionId, string sql, int dashboardId, IDictionary<string, string> rawParamValues, int limit)
        {
            // The shorter overloads default forceLive to false and runId to null.
            return RunWidget(connectionId, sql, dashboardId, rawParamValues, limit, false);
        }

        public static BiExecResult RunWidget(long connectionId, string sql, int dashboardId, IDictionary<string, string> rawParamValues, int limit, bool forceLive)
        {
            return RunWidget(connectionId, sql, dashboardId, rawParamValues, limit, forceLive, null);
        }

        public static BiExecResult RunWidget(long connectionId, string sql, int dashboardId, IDictionary<string, string> rawParamValues, int limit, bool forceLive, string runId)
        {
            // The default limit is resolved before building the cache key, so a call with 0 and
            // one with the default limit share an entry.
            int effLimit = limit <= 0 ? sqlp_bi_Config.DefaultRowLimit : limit;
            string ck = sqlp_bi_Cache.BuildKey(connectionId, sql, effLimit, rawParamValues);
            // forceLive only skips this read; the fresh result below still replaces the cached
            // entry.
            if (!forceLive)
            {
                BiExecResult hit = sqlp_bi_Cache.Get(ck);
                if (hit != null) return hit;
            }

            var res = new BiExecResult { Columns = new List<string>(), Rows = new List<List<object>>() };
            try
            {
                // Validation and execution errors are caught below and returned as ErrorMessage
                // with empty columns and rows, so callers get a result rather than an exception.
                if (string.IsNullOrWhiteSpace(sql)) throw new Exception("This widget has no SQL query yet.");
                if (connectionId == 0) throw new Exception("Pick a connection (data source) for this widget first.");
                sqlp_bi_Connection conn = sqlp_bi_ConnectionStore.Get(connectionId, true);
                if (conn == null) throw new Exception("That connection no longer exists.");

                // The SQL and parameters passed to Execute come from Bind, not from sql directly.
                sqlp_bi_BoundQuery b = sqlp_bi_ParamStore.Bind(dashboardId, sql, rawParamValues);
                DataTable dt = Execute(conn, b.Sql, b.Parameters, effLimit, runId);
                foreach (DataColumn col in dt.Columns) res.Columns.Add(col.ColumnName);
                foreach (DataRow row in dt.Rows)
                {
                    var oneRow = new List<object>(dt.Columns.Count);
                    // Each value goes through sqlp_bi_Value.Format, so dates, GUIDs, time spans
                    // and binary arrive as display text.
                    foreach (DataColumn col in dt.Columns) oneRow.Add(sqlp_bi_Value.Format(row[col]));
                    res.Rows.Add(oneRow);
                }
                ApplyCap(res, dt);
            }
            catch (Exception ex)
            {
                res.ErrorMessage = ex.Message;
            }
            res.FromCache = false;
            res.AsOfMs    = sqlp_bi_Cache.NowMs();
            // Failed results are cached and returned the same way as successes, marked FromCache
            // false and stamped with the current time.
            sqlp_bi_Cache.Put(ck, res);
            return res;
        }

        // Surfaces the read-past-the-cap result the same way for both entry points.
        internal static void ApplyCap(BiExecResult res, DataTable dt)
        {
            // Nothing changes unless Execute stored a true sqlp_bi_Truncated flag. RowCap falls
            // back to the row count when the stored cap is not an int.
            if (res == null || dt == null || dt.ExtendedProperties == null) return;
            object t = dt.ExtendedProperties["sqlp_bi_Truncated"];
            if (!(t is bool) || !((bool)t)) return;
            object cap = dt.ExtendedProperties["sqlp_bi_RowCap"];
            int shown  = cap is int ? (int)cap : res.Rows.Count;
            res.Truncated = true;
            res.RowCap    = shown;
            // N0 adds the current culture's group separator, so a cap of 1000 shows as 1,000 in
            // English cultures.
            res.Notice    = "Showing the first " + shown.ToString("N0") + " rows — the query returned more. Add a filter or parameter to narrow the result.";
        }
    }

    // ----------------------------------------------------------------------------
    //  Render path for DBNull / dates / GUIDs / time spans / binary values.
    // ----------------------------------------------------------------------------
    public static class sqlp_bi_Value
    {
        public static object Format(object val)
        {
            // DBNull and null both become null, so callers see a single empty marker.
            if (val == null || val == DBNull.Value) return null;
            if (val is DateTime) return ((DateTime)val).ToString("yyyy-MM-dd HH:mm:ss");
            if (val is Guid) return ((Guid)val).ToString();
            if (val is TimeSpan) return ((TimeSpan)val).ToString();
            byte[] bytes = val as byte[];
            // Binary values are shown by length only, never by content.
            if (bytes != null) return "0x… (" + bytes.Length + " bytes)";
            return val; // numbers / booleans serialize as native JSON
        }
    }
}
