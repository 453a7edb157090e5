/*
 * Reads one scripting job row from the local job store, connects to the job's source server with
 * its decrypted credentials, and builds a list of ScriptPart objects: one per table, view,
 * function and procedure, plus one for users and permissions. Each part is generated from SQL
 * Server catalog views over that single open connection, so every scripting helper must run while
 * it is open. The parts are then written to one timestamped .sql file or to one file per object.
 * They can optionally be replayed batch by batch on a second server, and old .sql files in the
 * output folder may finally be removed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Runs a database scripting job (JobType 11) as DB_Scripter describes it: scripts the chosen
    /// tables (schema with keys and indexes, optionally the data as INSERTs, DROPs first or
    /// IF NOT EXISTS guards), and when asked all views, functions, procedures and users with their
    /// permissions, into one .sql file or one file per object; optionally runs the script on another
    /// server; removes script files older than N days.
    /// </summary>
    public static class DB_Scripting
    {
        /// <summary>Key of the stored credentials (the one the web app encrypts them with).</summary>
        private static string CredentialKey { get { return SendEmailToClient.CredentialKey; } }

        /// <summary>
        /// Connection string of the local job store, read from the application config; reading it
        /// throws if that entry is absent.
        /// </summary>
        private static string CE_connString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>One scripted object: its file-safe name and its T-SQL.</summary>
        public class ScriptPart
        {
            /// <summary>
            /// Unbracketed schema.object name as found in the catalog; WriteScripts uses it as a
            /// header comment or, through SafeName, as a file name.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Holds one or more batches, each ending in a GO line, so SplitBatches can cut it back
            /// apart for replay.
            /// </summary>
            public string Sql { get; set; }
        }

        /// <summary>
        /// Runs in a fixed order: validate the id, load the job row, script, write files, replay,
        /// clean up. Nothing is caught here, so any failure (bad id, missing row, connection, query
        /// or file error) propagates and the later steps do not run.
        /// </summary>
        public static void ExecuteSpecificDBScripterJob(string jobId, int jobType, string jobName)
        {
            Guid id;
            // A non-GUID id is rejected before any database access.
            if (!Guid.TryParse(jobId, out id)) throw new ArgumentException("The job id " + jobId + " is not valid.");
            DataRow job;
            // The join returns a row only when neither the scripter row nor its master job is
            // deleted and the master's type equals jobType.
            using (SqlConnection conn = new SqlConnection(CE_connString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT TOP 1 D.* FROM DB_Scripter D WITH (NOLOCK) INNER JOIN JobMaster J WITH (NOLOCK) ON J.JobID = D.JobID " +
                "WHERE D.JobID = @JobID AND D.IsDeleted = 0 AND J.IsDeleted = 0 AND J.JobType = @JobType", conn))
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                cmd.Parameters.Add("@JobID", SqlDbType.UniqueIdentifier).Value = id;
                cmd.Parameters.Add("@JobType", SqlDbType.Int).Value = jobType;
                DataTable t = new DataTable();
                da.Fill(t);
                // An unknown id, a deleted job or a wrong type all end here with this message.
                if (t.Rows.Count == 0) throw new InvalidOperationException("No scripting job " + jobName + " (" + jobId + ") was found.");
                job = t.Rows[0];
            }

            // An empty DBSelectedForScript falls back to DefaultDBToConnect for the connection
            // only; db itself stays empty, which later means the files get no USE line.
            string db = Str(job, "DBSelectedForScript");
            // Uses SQL authentication with the stored user and the stored password, decrypted with
            // the same key used for all stored credentials.
            SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder
            {
                DataSource = Str(job, "ServerAddress"),
                InitialCatalog = string.IsNullOrEmpty(db) ? Str(job, "DefaultDBToConnect") : db,
                UserID = Str(job, "UserID"),
                Password = CryptoEngine.Decrypt(Str(job, "Password"), CredentialKey)
            };

            // Parts keep the order tables, views, functions, procedures, users; the single file
            // and the replay both follow it.
            List<ScriptPart> parts = new List<ScriptPart>();
            using (SqlConnection conn = new SqlConnection(cs.ConnectionString))
            {
                conn.Open();
                // A name without a schema can match several tables, e.g. Orders in dbo and in
                // sales gives two parts; a name that matches none adds nothing. With every table
                // option off, each match still adds a part whose Sql is empty.
                foreach (string table in SplitTables(Str(job, "SelectedTablesArray")))
                    foreach (KeyValuePair<string, string> t in FindTables(conn, table))
                        parts.Add(ScriptTable(conn, t.Key, t.Value, Bit(job, "S_OptionTableSchema"), Bit(job, "S_OptionTableData"),
                            Bit(job, "S_OptionIncludeIfNotExists"), Bit(job, "S_OptionIndexes"), Bit(job, "S_OptionDrops")));
                // One drops flag governs both tables and modules.
                if (Bit(job, "ScriptView")) parts.AddRange(ScriptModules(conn, "V", Bit(job, "S_OptionDrops")));
                if (Bit(job, "ScriptFunctions")) parts.AddRange(ScriptModules(conn, "FN", Bit(job, "S_OptionDrops")));
                if (Bit(job, "ScriptSP")) parts.AddRange(ScriptModules(conn, "P", Bit(job, "S_OptionDrops")));
                if (Bit(job, "ScriptUserPermisn")) parts.Add(ScriptUsersAndPermissions(conn));
            }

            // With no ScriptFileName, the file is named after the job inside ScriptFileLocation;
            // e.g. job "Nightly: A/B" gives the base name "Nightly_ A_B.sql" before the timestamp
            // is added.
            string fileName = Str(job, "ScriptFileName");
            string folder = Str(job, "ScriptFileLocation");
            if (string.IsNullOrEmpty(fileName)) fileName = Path.Combine(folder, SafeName(jobName) + ".sql");
            // Multi-file mode is chosen only when Is_File_Single_Multi equals MULTI in any letter
            // case; any other value, including empty, writes one file.
            WriteScripts(parts, fileName, string.Equals(Str(job, "Is_File_Single_Multi"), "MULTI", StringComparison.OrdinalIgnoreCase), db);

            // Replay needs both the flag and a server name; the target database defaults to master
            // when none is given.
            if (Bit(job, "ExecuteOnOtherServer") && !string.IsNullOrEmpty(Str(job, "OtherServerName")))
            {
                SqlConnectionStringBuilder other = new SqlConnectionStringBuilder
                {
                    DataSource = Str(job, "OtherServerName"),
                    InitialCatalog = string.IsNullOrEmpty(Str(job, "OtherServerDB")) ? "master" : Str(job, "OtherServerDB"),
                    UserID = Str(job, "OtherServerUserID"),
                    Password = CryptoEngine.Decrypt(Str(job, "OtherServerPwd"), CredentialKey)
                };
                using (SqlConnection conn = new SqlConnection(other.ConnectionString))
                {
                    conn.Open();
                    // Batches run in part order, each as its own command with no timeout; the
                    // first failing batch throws and the rest are skipped. The USE line exists
                    // only in the files, so the batches run in the connection's initial catalog.
                    foreach (ScriptPart p in parts)
                        foreach (string batch in SplitBatches(p.Sql))
                            using (SqlCommand cmd = new SqlCommand(batch, conn)) { cmd.CommandTimeout = 0; cmd.ExecuteNonQuery(); }
                }
            }

            // An empty or non-numeric DeleteAfterNday gives 0, which turns cleanup off even when
            // the flag is set.
            int days = Job_Int(job, "DeleteAfterNday");
            if (Bit(job, "IsEnabledDeleteBackupFile") && days > 0)
            {
                // Cleanup targets the folder of the configured file name, the same folder
                // WriteScripts wrote into.
                string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                SQLMaint_Common_Jobs.DeleteAppLogFileAfterNdaysIn(dir, ".sql", days);
            }
        }

        /// <summary>"Orders~#~Customers" -> Orders, Customers (blanks dropped).</summary>
        public static List<string> SplitTables(string selected)
        {
            List<string> list = new List<string>();
            // Null, empty or whitespace input yields an empty list, so no tables are scripted.
            if (string.IsNullOrWhiteSpace(selected)) return list;
            // Entries are trimmed and blank pieces are skipped, e.g. " A ~#~ ~#~B" gives A and B.
            foreach (string s in selected.Split(new[] { "~#~" }, StringSplitOptions.RemoveEmptyEntries))
                if (s.Trim().Length > 0) list.Add(s.Trim());
            return list;
        }

        /// <summary>Splits a script on lines holding only GO (any case).</summary>
        public static List<string> SplitBatches(string script)
        {
            List<string> batches = new List<string>();
            // Multiline makes ^ and $ match at every line, so GO must stand alone on its line; the
            // trailing \s* also absorbs the \r of CRLF endings. A line like "GO 5" does not split.
            // Empty batches are dropped, and null input gives an empty list.
            foreach (string b in Regex.Split(script ?? "", @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (b.Trim().Length > 0) batches.Add(b.Trim());
            return batches;
        }

        /// <summary>T-SQL literal of a value for an INSERT: NULL, numbers invariant, N'text' with quotes doubled, dates ISO, binary 0x.</summary>
        public static string SqlLiteral(object v)
        {
            // Null and DBNull both become NULL.
            if (v == null || v == DBNull.Value) return "NULL";
            if (v is bool) return (bool)v ? "1" : "0";
            // Each byte becomes two uppercase hex digits, e.g. {0x0A, 0xFF} gives 0x0AFF; an empty
            // array gives just 0x.
            if (v is byte[]) { StringBuilder sb = new StringBuilder("0x"); foreach (byte b in (byte[])v) sb.Append(b.ToString("X2")); return sb.ToString(); }
            // Written in the ISO form with a T separator and three fractional digits, so SQL
            // Server reads it the same whatever its language or date-format setting.
            if (v is DateTime) return "'" + ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            // zzz writes the offset as +hh:mm or -hh:mm.
            if (v is DateTimeOffset) return "'" + ((DateTimeOffset)v).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'";
            // The invariant culture keeps a period as the decimal point on any machine locale,
            // e.g. 1234.5m gives 1234.5.
            if (v is byte || v is short || v is int || v is long || v is decimal || v is double || v is float)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            if (v is Guid) return "'" + v + "'";
            // Strings and every type not handled above become a Unicode literal with single quotes
            // doubled, e.g. O'Brien gives N'O''Brien'.
            return "N'" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Resolves one listed name to schema and table pairs from sys.tables, ordered by schema
        /// name.
        /// </summary>
        private static List<KeyValuePair<string, string>> FindTables(SqlConnection conn, string name)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            string schema = null, table = name.Replace("[", "").Replace("]", "");
            int dot = table.IndexOf('.');
            // Brackets are stripped and the split is at the first dot, e.g. [sales].[Orders] gives
            // sales and Orders; a dot at position 0 is left in the table name.
            if (dot > 0) { schema = table.Substring(0, dot); table = table.Substring(dot + 1); }
            using (SqlCommand cmd = new SqlCommand("SELECT s.name, t.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.name = @t AND (@s IS NULL OR s.name = @s) ORDER BY s.name", conn))
            {
                cmd.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = table;
                // DBNull makes the @s IS NULL branch true, so every schema holding the table name
                // matches.
                cmd.Parameters.Add("@s", SqlDbType.NVarChar, 128).Value = (object)schema ?? DBNull.Value;
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(new KeyValuePair<string, string>(r.GetString(0), r.GetString(1)));
            }
            return list;
        }

        /// <summary>
        /// Builds one table's script in this order: optional DROP, CREATE TABLE with its primary
        /// key (optionally inside an existence guard), other indexes, then rows. Indexes are
        /// scripted only along with the schema part, but data can be scripted on its own.
        /// </summary>
        private static ScriptPart ScriptTable(SqlConnection conn, string schema, string table, bool schemaPart, bool data, bool ifNotExists, bool indexes, bool drops)
        {
            // full is the bracketed name for DDL and OBJECT_ID lookups; lit is plain schema.table
            // with quotes doubled for use inside N'...' literals.
            string full = Q(schema) + "." + Q(table);
            string lit = (schema + "." + table).Replace("'", "''");
            StringBuilder sb = new StringBuilder();
            // Type U limits the existence check to user tables.
            if (drops) sb.Append("IF OBJECT_ID(N'").Append(lit).Append("', N'U') IS NOT NULL DROP TABLE ").Append(full).Append(";\r\nGO\r\n");
            if (schemaPart)
            {
                StringBuilder create = new StringBuilder("CREATE TABLE " + full + " (\r\n");
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT c.name, ty.name AS type_name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, " +
                    "CAST(ic.seed_value AS bigint) AS seed, CAST(ic.increment_value AS bigint) AS incr, dc.definition AS default_def, cc.definition AS computed " +
                    "FROM sys.columns c JOIN sys.types ty ON ty.user_type_id = c.user_type_id " +
                    "LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id " +
                    "LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id " +
                    "LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id " +
                    "WHERE c.object_id = OBJECT_ID(@o) ORDER BY c.column_id", conn))
                {
                    // OBJECT_ID accepts the bracketed two-part name, so names holding dots or
                    // brackets still resolve.
                    cmd.Parameters.Add("@o", SqlDbType.NVarChar, 300).Value = full;
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        bool first = true;
                        while (r.Read())
                        {
                            // Columns are joined by a comma and CRLF, each indented four spaces.
                            create.Append(first ? "    " : ",\r\n    ").Append(Q(r.GetString(0))).Append(' ');
                            first = false;
                            // A computed column is written as AS plus its stored expression only;
                            // type, identity, nullability and default are skipped for it.
                            if (!r.IsDBNull(10)) { create.Append("AS ").Append(r.GetString(10)); continue; }
                            // sys.columns gives lengths in bytes; TypeText turns them into
                            // declared sizes.
                            create.Append(TypeText(r.GetString(1), Convert.ToInt32(r["max_length"]), Convert.ToInt32(r["precision"]), Convert.ToInt32(r["scale"])));
                            // Seed and increment were cast to bigint in the query; seed 1 and
                            // increment 1 give IDENTITY(1,1).
                            if (Convert.ToBoolean(r["is_identity"])) create.Append(" IDENTITY(").Append(r["seed"]).Append(',').Append(r["incr"]).Append(')');
                            create.Append(Convert.ToBoolean(r["is_nullable"]) ? " NULL" : " NOT NULL");
                            // The stored default definition is written as it is, and the
                            // constraint's own name is not kept.
                            if (!r.IsDBNull(9)) create.Append(" DEFAULT ").Append(r.GetString(9));
                        }
                    }
                }
                // The primary key becomes a table constraint after the last column; an empty
                // string means the table has none.
                string pk = KeyClause(conn, full);
                if (pk.Length > 0) create.Append(",\r\n    ").Append(pk);
                create.Append("\r\n);");
                // With the guard, every line break inside the CREATE gets four more spaces so the
                // statement sits indented under the IF; Replace changes create in place.
                if (ifNotExists) sb.Append("IF OBJECT_ID(N'").Append(lit).Append("', N'U') IS NULL\r\n").Append(create.Replace("\r\n", "\r\n    ")).Append("\r\nGO\r\n");
                else sb.Append(create).Append("\r\nGO\r\n");
                // Each index follows the table's GO as its own batch.
                if (indexes) sb.Append(IndexScript(conn, full));
            }
            // Rows are scripted even with the schema part off, for loading into an existing table.
            if (data) sb.Append(DataScript(conn, full));
            return new ScriptPart { Name = schema + "." + table, Sql = sb.ToString() };
        }

        /// <summary>The column type as written in CREATE TABLE: (n)varchar(max), decimal(p,s), datetime2(s)...</summary>
        public static string TypeText(string type, int maxLength, int precision, int scale)
        {
            // The name is lowercased first; types with no size, and any type not listed, are
            // written by name only.
            string t = type.ToLowerInvariant();
            switch (t)
            {
                case "varchar": case "char": case "varbinary": case "binary":
                    // A max_length of -1 means max.
                    return t + "(" + (maxLength == -1 ? "max" : maxLength.ToString()) + ")";
                case "nvarchar": case "nchar":
                    // nchar and nvarchar take two bytes per character, so max_length is halved,
                    // e.g. 100 bytes gives nvarchar(50).
                    return t + "(" + (maxLength == -1 ? "max" : (maxLength / 2).ToString()) + ")";
                case "decimal": case "numeric":
                    // Precision 18 and scale 2 give decimal(18,2).
                    return t + "(" + precision + "," + scale + ")";
                case "datetime2": case "time": case "datetimeoffset":
                    // These types hold their fractional-second precision in scale, e.g.
                    // datetime2(7).
                    return t + "(" + scale + ")";
                default:
                    return t;
            }
        }

        /// <summary>
        /// Builds the PRIMARY KEY clause from the key constraint's backing index, with columns in
        /// key order and DESC where the index sorts descending. kind is the index type, such as
        /// CLUSTERED or NONCLUSTERED.
        /// </summary>
        private static string KeyClause(SqlConnection conn, string full)
        {
            using (SqlCommand cmd = new SqlCommand(
                "SELECT k.name, i.type_desc, c.name, ic.is_descending_key FROM sys.key_constraints k " +
                "JOIN sys.indexes i ON i.object_id = k.parent_object_id AND i.index_id = k.unique_index_id " +
                "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
                "WHERE k.parent_object_id = OBJECT_ID(@o) AND k.type = 'PK' ORDER BY ic.key_ordinal", conn))
            {
                cmd.Parameters.Add("@o", SqlDbType.NVarChar, 300).Value = full;
                string name = null, kind = null;
                List<string> cols = new List<string>();
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) { name = r.GetString(0); kind = r.GetString(1); cols.Add(Q(r.GetString(2)) + (r.GetBoolean(3) ? " DESC" : "")); }
                if (name == null) return "";
                // A key PK_Orders on OrderId gives CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED
                // ([OrderId]).
                return "CONSTRAINT " + Q(name) + " PRIMARY KEY " + kind + " (" + string.Join(", ", cols.ToArray()) + ")";
            }
        }

        /// <summary>
        /// Scripts clustered and nonclustered rowstore indexes (types 1 and 2), leaving out those
        /// behind primary keys and unique constraints, one CREATE INDEX per batch. Within an index,
        /// key columns sort before included ones, in key order.
        /// </summary>
        private static string IndexScript(SqlConnection conn, string full)
        {
            StringBuilder sb = new StringBuilder();
            using (SqlCommand cmd = new SqlCommand(
                "SELECT i.name, i.is_unique, i.type_desc, c.name, ic.is_descending_key, ic.is_included_column FROM sys.indexes i " +
                "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
                "WHERE i.object_id = OBJECT_ID(@o) AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.type IN (1, 2) " +
                "ORDER BY i.name, ic.is_included_column, ic.key_ordinal, ic.index_column_id", conn))
            {
                cmd.Parameters.Add("@o", SqlDbType.NVarChar, 300).Value = full;
                string current = null, head = null;
                List<string> keys = new List<string>(), incl = new List<string>();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // A new name flushes the previous index, so one index's rows must be
                        // consecutive, which the ORDER BY on i.name ensures.
                        if (r.GetString(0) != current)
                        {
                            if (current != null) sb.Append(head).Append(" (").Append(string.Join(", ", keys.ToArray())).Append(')').Append(incl.Count > 0 ? " INCLUDE (" + string.Join(", ", incl.ToArray()) + ")" : "").Append(";\r\nGO\r\n");
                            current = r.GetString(0);
                            // type_desc supplies the kind, so the head reads e.g. CREATE UNIQUE
                            // NONCLUSTERED INDEX [IX_A] ON [dbo].[T].
                            head = "CREATE " + (r.GetBoolean(1) ? "UNIQUE " : "") + r.GetString(2) + " INDEX " + Q(current) + " ON " + full;
                            keys.Clear(); incl.Clear();
                        }
                        // Included columns carry no sort direction.
                        if (r.GetBoolean(5)) incl.Add(Q(r.GetString(3)));
                        else keys.Add(Q(r.GetString(3)) + (r.GetBoolean(4) ? " DESC" : ""));
                    }
                }
                // The last index has no following name to trigger its flush, so it is written
                // here.
                if (current != null) sb.Append(head).Append(" (").Append(string.Join(", ", keys.ToArray())).Append(')').Append(incl.Count > 0 ? " INCLUDE (" + string.Join(", ", incl.ToArray()) + ")" : "").Append(";\r\nGO\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one INSERT per row over every insertable column, wrapped in IDENTITY_INSERT ON
        /// and OFF when the table has an identity column, then one GO. A table with no rows still
        /// yields the GO and any IDENTITY_INSERT lines.
        /// </summary>
        private static string DataScript(SqlConnection conn, string full)
        {
            StringBuilder sb = new StringBuilder();
            bool identity;
            using (SqlCommand cmd = new SqlCommand("SELECT OBJECTPROPERTY(OBJECT_ID(@o), 'TableHasIdentity')", conn))
            {
                cmd.Parameters.Add("@o", SqlDbType.NVarChar, 300).Value = full;
                // OBJECTPROPERTY returns 1 only for a table with an identity column; a null result
                // counts as 0.
                identity = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            if (identity) sb.Append("SET IDENTITY_INSERT ").Append(full).Append(" ON;\r\n");
            // All rows are read in one pass and the whole script is built in memory.
            using (SqlCommand cmd = new SqlCommand("SELECT * FROM " + full, conn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                List<string> cols = new List<string>();
                List<int> ordinals = new List<int>();
                DataTable schema = r.GetSchemaTable();
                foreach (DataRow c in schema.Rows)
                {
                    // Computed and rowversion columns cannot be inserted.
                    bool readOnly = schema.Columns.Contains("IsReadOnly") && c["IsReadOnly"] != DBNull.Value && Convert.ToBoolean(c["IsReadOnly"])
                                    && !(schema.Columns.Contains("IsIdentity") && c["IsIdentity"] != DBNull.Value && Convert.ToBoolean(c["IsIdentity"]));
                    // Identity columns are read-only in the schema table but are kept, because
                    // IDENTITY_INSERT lets them be inserted.
                    if (readOnly) continue;
                    cols.Add(Q(Convert.ToString(c["ColumnName"])));
                    // ordinals holds reader positions of the kept columns, so values stay aligned
                    // with cols after skipped ones.
                    ordinals.Add(Convert.ToInt32(c["ColumnOrdinal"]));
                }
                string head = "INSERT INTO " + full + " (" + string.Join(", ", cols.ToArray()) + ") VALUES (";
                while (r.Read())
                {
                    sb.Append(head);
                    // A row (1, 'A') gives INSERT INTO [dbo].[T] ([Id], [Name]) VALUES (1, N'A');
                    for (int i = 0; i < ordinals.Count; i++) sb.Append(i == 0 ? "" : ", ").Append(SqlLiteral(r.GetValue(ordinals[i])));
                    sb.Append(");\r\n");
                }
            }
            if (identity) sb.Append("SET IDENTITY_INSERT ").Append(full).Append(" OFF;\r\n");
            sb.Append("GO\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Scripts every user module of one kind from sys.sql_modules, one part each, ordered by
        /// schema and name.
        /// </summary>
        private static List<ScriptPart> ScriptModules(SqlConnection conn, string kind, bool drops)
        {
            List<ScriptPart> parts = new List<ScriptPart>();
            // FN widens to all three function kinds, giving IN ('FN','IF','TF'); V or P gives a
            // single code.
            string types = kind == "FN" ? "'FN','IF','TF'" : "'" + kind + "'";
            using (SqlCommand cmd = new SqlCommand(
                "SELECT s.name, o.name, m.definition, o.type FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id " +
                "JOIN sys.sql_modules m ON m.object_id = o.object_id WHERE o.is_ms_shipped = 0 AND o.type IN (" + types + ") ORDER BY s.name, o.name", conn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string full = Q(r.GetString(0)) + "." + Q(r.GetString(1));
                    StringBuilder sb = new StringBuilder();
                    if (drops)
                    {
                        // Maps the kind to its DROP keyword; the existence check passes no type,
                        // so any object with that name matches.
                        string what = kind == "V" ? "VIEW" : kind == "P" ? "PROCEDURE" : "FUNCTION";
                        sb.Append("IF OBJECT_ID(N'").Append((r.GetString(0) + "." + r.GetString(1)).Replace("'", "''")).Append("') IS NOT NULL DROP ").Append(what).Append(' ').Append(full).Append(";\r\nGO\r\n");
                    }
                    // A null definition is written as a comment instead of a CREATE; otherwise the
                    // stored module text is written trimmed.
                    sb.Append(r.IsDBNull(2) ? "-- " + full + " is encrypted; its definition cannot be scripted." : r.GetString(2).Trim()).Append("\r\nGO\r\n");
                    parts.Add(new ScriptPart { Name = r.GetString(0) + "." + r.GetString(1), Sql = sb.ToString() });
                }
            }
            return parts;
        }

        /// <summary>
        /// Builds one part holding CREATE USER statements, role memberships and permissions, in
        /// that order, with a single GO at the end. principal_id above 4 leaves out the fixed
        /// principals dbo, guest, INFORMATION_SCHEMA and sys.
        /// </summary>
        private static ScriptPart ScriptUsersAndPermissions(SqlConnection conn)
        {
            StringBuilder sb = new StringBuilder();
            using (SqlCommand cmd = new SqlCommand(
                "SELECT p.name, sp.name AS login_name, p.default_schema_name FROM sys.database_principals p " +
                "LEFT JOIN sys.server_principals sp ON sp.sid = p.sid WHERE p.type IN ('S','U','G') AND p.principal_id > 4 ORDER BY p.name", conn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string user = r.GetString(0);
                    // Types S, U and G are SQL users, Windows users and Windows groups. Each user
                    // is created only if missing; its login is matched by SID, and a user with no
                    // matching login is created WITHOUT LOGIN.
                    sb.Append("IF DATABASE_PRINCIPAL_ID(N'").Append(user.Replace("'", "''")).Append("') IS NULL CREATE USER ").Append(Q(user));
                    sb.Append(r.IsDBNull(1) ? " WITHOUT LOGIN" : " FOR LOGIN " + Q(r.GetString(1)));
                    if (!r.IsDBNull(2)) sb.Append(" WITH DEFAULT_SCHEMA = ").Append(Q(r.GetString(2)));
                    sb.Append(";\r\n");
                }
            }
            // Keeps memberships whose member is not a fixed principal; the role itself may be a
            // fixed one such as db_owner.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT r.name, m.name FROM sys.database_role_members rm JOIN sys.database_principals r ON r.principal_id = rm.role_principal_id " +
                "JOIN sys.database_principals m ON m.principal_id = rm.member_principal_id WHERE m.principal_id > 4 ORDER BY r.name, m.name", conn))
            using (SqlDataReader r = cmd.ExecuteReader())
                while (r.Read()) sb.Append("ALTER ROLE ").Append(Q(r.GetString(0))).Append(" ADD MEMBER ").Append(Q(r.GetString(1))).Append(";\r\n");
            using (SqlCommand cmd = new SqlCommand(
                "SELECT p.state_desc, p.permission_name, p.class, OBJECT_SCHEMA_NAME(p.major_id), OBJECT_NAME(p.major_id), u.name FROM sys.database_permissions p " +
                "JOIN sys.database_principals u ON u.principal_id = p.grantee_principal_id WHERE u.principal_id > 4 AND p.class IN (0, 1) ORDER BY u.name", conn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // GRANT_WITH_GRANT_OPTION becomes GRANT plus a trailing WITH GRANT OPTION;
                    // other states are written as they are.
                    string state = r.GetString(0) == "GRANT_WITH_GRANT_OPTION" ? "GRANT" : r.GetString(0);
                    sb.Append(state).Append(' ').Append(r.GetString(1));
                    // Class 1 is an object permission and gets an ON clause; class 0 is
                    // database-wide and gets none. A class 1 row whose object name is null is
                    // written without ON.
                    if (Convert.ToInt32(r.GetValue(2)) == 1 && !r.IsDBNull(4)) sb.Append(" ON ").Append(Q(r.GetString(3))).Append('.').Append(Q(r.GetString(4)));
                    sb.Append(" TO ").Append(Q(r.GetString(5))).Append(r.GetString(0) == "GRANT_WITH_GRANT_OPTION" ? " WITH GRANT OPTION" : "").Append(";\r\n");
                }
            }
            sb.Append("GO\r\n");
            return new ScriptPart { Name = "UsersAndPermissions", Sql = sb.ToString() };
        }

        /// <summary>One file (the job's file name) or one file per object beside it, each starting with USE of the database.</summary>
        private static void WriteScripts(List<ScriptPart> parts, string fileName, bool multi, string db)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            // Creates the output folder if it is missing.
            Directory.CreateDirectory(dir);
            string use = string.IsNullOrEmpty(db) ? "" : "USE " + Q(db) + ";\r\nGO\r\n";
            // Both modes use one local-time stamp, so repeated runs write new files rather than
            // replace earlier ones.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (!multi)
            {
                // Single mode writes a header line and the USE batch, then each part under a
                // comment naming it.
                StringBuilder sb = new StringBuilder("-- Scripted by SQL Planner on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + use);
                foreach (ScriptPart p in parts) sb.Append("\r\n-- ").Append(p.Name).Append("\r\n").Append(p.Sql);
                string name = Path.GetFileNameWithoutExtension(fileName);
                // Keeps the configured folder and base name, appends the stamp, and always uses
                // .sql, so backup.txt becomes backup_ plus the stamp plus .sql; the text is UTF-8
                // with a byte order mark.
                File.WriteAllText(Path.Combine(dir, name + "_" + stamp + ".sql"), sb.ToString(), new UTF8Encoding(true));
                return;
            }
            // Multi mode writes each part to its own file named from SafeName of the part, each
            // starting with the USE batch.
            foreach (ScriptPart p in parts)
                File.WriteAllText(Path.Combine(dir, SafeName(p.Name) + "_" + stamp + ".sql"), use + p.Sql, new UTF8Encoding(true));
        }

        public static string SafeName(string name)
        {
            StringBuilder sb = new StringBuilder();
            // Replaces characters invalid in file names, plus both slashes and the colon, with
            // underscores; e.g. dbo.Orders stays dbo.Orders. Null or empty input gives script.
            foreach (char c in name ?? "") sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '\\' || c == '/' || c == ':' ? '_' : c);
            return sb.Length == 0 ? "script" : sb.ToString();
        }

        /// <summary>
        /// Brackets an identifier and doubles closing brackets, e.g. a]b gives [a]]b]; null gives
        /// [].
        /// </summary>
        private static string Q(string name) { return "[" + (name ?? "").Replace("]", "]]") + "]"; }
        /// <summary>
        /// A missing column or a null value reads as an empty string, so absent options behave as
        /// unset.
        /// </summary>
        private static string Str(DataRow r, string col) { return r.Table.Columns.Contains(col) && r[col] != DBNull.Value ? Convert.ToString(r[col]) : ""; }
        /// <summary>
        /// A missing column or a null value reads as false.
        /// </summary>
        private static bool Bit(DataRow r, string col) { return r.Table.Columns.Contains(col) && r[col] != DBNull.Value && Convert.ToBoolean(r[col]); }
        /// <summary>
        /// Non-numeric or empty text reads as 0.
        /// </summary>
        private static int Job_Int(DataRow r, string col) { int v; return int.TryParse(Str(r, col), out v) ? v : 0; }
    }
}
