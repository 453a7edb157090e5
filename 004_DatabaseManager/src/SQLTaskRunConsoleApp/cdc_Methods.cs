/*
 * Copies SQL Server change data capture rows and server-audit events from a monitored server into
 * the audit database named by the SQLPlanner_Compact_DB connection string, and runs that
 * database's maintenance procedures. PullCDCData reads the job's tracked objects. For each one it
 * computes an LSN window from the stored watermark, reads the change rows and pairs update before
 * and after images by LSN and sequence value. It then shapes the rows through the JSON and hex
 * helpers, bulk-copies them and stores the window's upper LSN. Actor events and correlation
 * follow, while each maintenance wrapper opens its own connection and discards its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// PULL engine for database CDC capture. Each scheduled SQL
    /// Task run executes PullCDCData, which reads change rows from the
    /// monitored database's CDC change tables via dynamically-built
    /// cdc.fn_cdc_get_all_changes_* calls and bulk-inserts them into
    /// Aud_CDC_DML_Data, then advances each tracked object's watermark via
    /// usp_Aud_CDC_Update_LastLSN.
    /// </summary>
    public class cdc_Methods
    {
        /// <summary>
        /// A capture instance name or column name is interpolated directly into
        /// a table-valued function call and a T-SQL bracketed identifier, and is
        /// not parameterisable. Accept only letters, digits and underscore -
        /// SQL Server's own essential character set for these identifiers -
        /// and reject everything else so a crafted name can never terminate
        /// the bracket and inject further T-SQL.
        /// </summary>
        private static string CDC_SanitizeIdentifier(string ident)
        {
            // Null and empty both map to empty text, which the caller treats as a rejection and
            // uses to skip the tracked object.
            if (string.IsNullOrEmpty(ident)) return "";
            // The pattern is anchored at both ends, so Sales_Orders passes unchanged, while one
            // space, dot, bracket or quote anywhere in the name makes the whole result empty.
            if (!Regex.IsMatch(ident, "^[A-Za-z0-9_]+$")) return "";
            return ident;
        }

        /// <summary>
        /// Converts a raw byte array to the canonical "0x..." uppercase-hex
        /// string format used when an LSN is stored as text.
        /// </summary>
        private static string CDC_BytesToHex(byte[] b)
        {
            // Null in gives null out, which the callers either store as JSON null or concatenate
            // as empty text.
            if (b == null) return null;
            // Capacity covers the prefix plus two hex digits per byte, so a 10-byte LSN gives a
            // 22-character string.
            var sb = new System.Text.StringBuilder("0x", b.Length * 2 + 2);
            // Each byte becomes two uppercase digits, so the bytes 00, 1A, FF give "0x001AFF";
            // leading zero bytes are kept, which keeps equal arrays mapped to equal text.
            for (int i = 0; i < b.Length; i++)
                sb.Append(b[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Serializes a data row's non-metadata cells into a JSON object
        /// string keyed by column name (the column set, not the __$ operation/
        /// LSN metadata, which the caller handles separately).
        /// </summary>
        private static string CDC_RowToJson(DataRow row, DataColumnCollection cols)
        {
            // Keys are the change table's column names, one entry per user column of the row.
            var dict = new Dictionary<string, object>();
            foreach (DataColumn c in cols)
            {
                // Skips every column whose name begins with two underscores, which covers the __$
                // CDC metadata columns and the __commit_time column added by the change query.
                if (c.ColumnName.StartsWith("__")) continue;
                object v = row[c.ColumnName];
                // Database NULL becomes JSON null, and binary values are stored as 0x hex text,
                // the same form used for LSN keys.
                if (v == null || v is DBNull) dict[c.ColumnName] = null;
                else if (v is byte[]) dict[c.ColumnName] = CDC_BytesToHex((byte[])v);
                else dict[c.ColumnName] = v;
            }
            // JavaScriptSerializer writes DateTime values in its \/Date(milliseconds)\/ form
            // rather than as ISO text, so readers of Before_Values and After_Values must parse
            // that form.
            return new JavaScriptSerializer().Serialize(dict);
        }

        /// <summary>
        /// Copies every row of dt into dbo.Aud_CDC_DML_Data over a new connection. Each source
        /// column maps to the destination column of the same name, so the destination needs a
        /// column for every name BuildCDCOutputTable defines.
        /// </summary>
        private static void CDC_BulkInsert(DataTable dt, string connString)
        {
            using (var conn = new SqlConnection(connString))
            {
                conn.Open();
                using (var bulk = new SqlBulkCopy(conn))
                {
                    bulk.DestinationTableName = "dbo.Aud_CDC_DML_Data";
                    // Timeout is in seconds: 9000 allows two and a half hours for the write.
                    bulk.BulkCopyTimeout = 9000;
                    foreach (DataColumn c in dt.Columns)
                        bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                    bulk.WriteToServer(dt);
                }
            }
        }

        /// <summary>
        /// Main pull entry point for a scheduled CDC audit job.
        /// </summary>
        public static void PullCDCData(string JobID, string ServerName, string UserID,
                                       string Password, string file_path)
        {
            // This one audit-database connection string is used to read tracked objects, store
            // changes, move watermarks and run correlation.
            string sqlPlannerConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            // Each row describes one tracked table: its id, database, schema, table, capture
            // instance, the three capture flags and the last pulled LSN.
            DataTable tracked = new DataTable();
            using (var compactConn = new SqlConnection(sqlPlannerConnString))
            using (var cmd = new SqlCommand("usp_Aud_CDC_Get_TrackedObjects_ForJob", compactConn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // new Guid throws a FormatException for a JobID that is not a GUID. This happens
                // outside any try block, so the exception reaches the caller before anything is
                // pulled.
                cmd.Parameters.AddWithValue("@JobID", new Guid(JobID));
                cmd.CommandTimeout = 9000;
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(tracked);
            }

            // Returning here also skips the actor pull and the correlation pass at the end of the
            // method.
            if (tracked.Rows.Count == 0)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: no tracked tables for job " + JobID, file_path);
                return;
            }

            // Objects are processed one at a time; an exception for one object is logged by the
            // catch below and the loop moves on to the next.
            foreach (DataRow tr in tracked.Rows)
            {
                long trackedObjectId = Convert.ToInt64(tr["TrackedObjectID"]);
                string dbName = tr["DatabaseName"].ToString();
                string schemaName = tr["SchemaName"].ToString();
                string tableName = tr["TableName"].ToString();
                string captureInstance = tr["CaptureInstance"].ToString();
                bool capInsert = Convert.ToBoolean(tr["Capture_Insert"]);
                bool capUpdate = Convert.ToBoolean(tr["Capture_Update"]);
                bool capDelete = Convert.ToBoolean(tr["Capture_Delete"]);
                // A NULL watermark means the object has never been pulled, and the window query
                // then starts from the capture instance's minimum LSN.
                byte[] lastLsn = tr["LastPulledLSN"] == DBNull.Value ? null : (byte[])tr["LastPulledLSN"];

                // Validate the capture instance name BEFORE it is embedded into SQL. It is not
                // parameterisable, and its only legitimate source (cdc.change_tables) cannot
                // contain anything outside [A-Za-z0-9_]. Rejecting anything else means a name
                // crafted with a closing bracket can never reach the dynamic T-SQL below.
                string ciSafe = CDC_SanitizeIdentifier(captureInstance);
                // An empty result means the name failed the character check; the object is logged
                // and skipped without touching its watermark.
                if (ciSafe.Length == 0)
                {
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: skipped invalid capture instance '" + captureInstance + "'", file_path);
                    continue;
                }

                // Each tracked object connects to its own database on the monitored server, using
                // the credentials passed in for the job.
                string connString = string.Format(
                    "Data Source={0};Initial Catalog={1};User ID={2};Password={3};Connection Timeout=60;",
                    ServerName, dbName, UserID, Password);

                try
                {
                    using (var db = new SqlConnection(connString))
                    {
                        db.Open();

                        // Compute the safe LSN window for this poll.
                        CDC_LsnRange lsn = new CDC_LsnRange();
                        // From is the LSN after the stored watermark, raised to the capture
                        // instance's minimum when cleanup has removed older changes; to is the
                        // database's current maximum. has_data is 0 when either bound is NULL, for
                        // example with an unknown capture instance, or when from is past max.
                        // Example: the last run stored max and nothing has committed since, so
                        // from = max + 1 > max and has_data is 0.
                        using (var cmd = new SqlCommand(
                            "DECLARE @min binary(10)=sys.fn_cdc_get_min_lsn(@ci); " +
                            "DECLARE @max binary(10)=sys.fn_cdc_get_max_lsn(); " +
                            "DECLARE @from binary(10); IF @last IS NULL SET @from=@min; " +
                            "ELSE BEGIN SET @from=sys.fn_cdc_increment_lsn(@last); IF @from < @min SET @from=@min; END " +
                            "SELECT @from AS from_lsn, @max AS to_lsn, CASE WHEN @min IS NULL OR @max IS NULL OR @from > @max THEN 0 ELSE 1 END AS has_data;", db))
                        {
                            // The capture instance travels as a parameter here, so only the
                            // function name in the change query needs the checked copy.
                            cmd.Parameters.AddWithValue("@ci", captureInstance);
                            // Sized to 10 bytes to match the binary(10) LSN type; DBNull sends the
                            // query into its IS NULL branch.
                            cmd.Parameters.Add("@last", SqlDbType.VarBinary, 10).Value = (object)lastLsn ?? DBNull.Value;
                            cmd.CommandTimeout = 300;
                            using (var rd = cmd.ExecuteReader())
                            {
                                if (rd.Read())
                                {
                                    // has_data arrives as an int column, and only the value 1
                                    // counts as data.
                                    lsn.HasData = Convert.ToInt32(rd["has_data"]) == 1;
                                    lsn.FromLsn = rd["from_lsn"] == DBNull.Value ? null : (byte[])rd["from_lsn"];
                                    lsn.ToLsn = rd["to_lsn"] == DBNull.Value ? null : (byte[])rd["to_lsn"];
                                }
                            }
                        }

                        // continue inside the using and try still disposes the connection, and it
                        // leaves the stored watermark unchanged.
                        if (!lsn.HasData || lsn.FromLsn == null || lsn.ToLsn == null)
                            continue; // nothing new since last pull

                        // Pull the change rows for this window.
                        DataTable changes = new DataTable();
                        // The capture instance is the only value spliced into the SQL text,
                        // because it forms part of the function name; the bounds are parameters
                        // copied into binary(10) variables. 'all update old' returns an operation
                        // 3 before image and an operation 4 after image for each update. Ordering
                        // by LSN, then sequence value, then operation puts each 3 directly ahead
                        // of its 4, which the pairing loop below depends on.
                        using (var cmd = new SqlCommand(
                            "DECLARE @f binary(10)=@fromLsn, @t binary(10)=@toLsn; " +
                            "SELECT sys.fn_cdc_map_lsn_to_time(__$start_lsn) AS __commit_time, * " +
                            "FROM cdc.fn_cdc_get_all_changes_" + ciSafe + "(@f,@t,N'all update old') " +
                            "ORDER BY __$start_lsn, __$seqval, __$operation;", db))
                        {
                            cmd.Parameters.Add("@fromLsn", SqlDbType.VarBinary, 10).Value = lsn.FromLsn;
                            cmd.Parameters.Add("@toLsn", SqlDbType.VarBinary, 10).Value = lsn.ToLsn;
                            // A large window is read into memory in one Fill, so the timeout
                            // matches the bulk copy's 9000 seconds.
                            cmd.CommandTimeout = 9000;
                            using (var da = new SqlDataAdapter(cmd))
                                da.Fill(changes);
                        }

                        // Key columns come from the capture instance's index in cdc.index_columns,
                        // in index order; with no rows, the key JSON of every change stays NULL.
                        var primaryKeys = new List<string>();
                        using (var cmd = new SqlCommand(
                            "SELECT ic.column_name FROM cdc.index_columns ic " +
                            "JOIN cdc.change_tables ct ON ic.object_id = ct.object_id " +
                            "WHERE ct.capture_instance = @ci ORDER BY ic.index_ordinal;", db))
                        {
                            cmd.Parameters.AddWithValue("@ci", captureInstance);
                            cmd.CommandTimeout = 120;
                            using (var rd = cmd.ExecuteReader())
                            {
                                while (rd.Read()) primaryKeys.Add(rd[0].ToString());
                            }
                        }

                        // Build the structured output DataTable to bulk insert.
                        DataTable output = BuildCDCOutputTable();
                        // Shared by the JSON and diff helpers, so every image is serialized
                        // against the same column list.
                        DataColumnCollection cdcCols = changes.Columns;

                        // Holds operation 3 before images until the matching operation 4 row
                        // arrives, keyed by the hex LSN and sequence value the two rows share.
                        var pendingUpdateBefore = new Dictionary<string, DataRow>();

                        foreach (DataRow r in changes.Rows)
                        {
                            int op = Convert.ToInt32(r["__$operation"]);
                            byte[] rowLsn = (byte[])r["__$start_lsn"];
                            byte[] rowSeq = (byte[])r["__$seqval"];
                            // A NULL commit time is carried through to ChangeDateTime as DBNull.
                            DateTime? commitTime = r["__commit_time"] != DBNull.Value
                                ? (DateTime?)Convert.ToDateTime(r["__commit_time"]) : null;
                            // A row with start LSN 0x0000002A00000100000C and seqval
                            // 0x0000002A000001000002 gets the key
                            // "0x0000002A00000100000C|0x0000002A000001000002", which is also the
                            // key of its partner image.
                            string seqKey = CDC_BytesToHex(rowLsn) + "|" + CDC_BytesToHex(rowSeq);

                            // Operation 3 rows never produce output on their own; they wait for
                            // the operation 4 row that follows. A before image still unmatched
                            // when the loop ends is dropped along with the dictionary.
                            if (op == 3)
                            {
                                pendingUpdateBefore[seqKey] = r;
                                continue;
                            }

                            string opName = null;
                            string before = null;
                            string after = null;
                            string changedCols = null;
                            // Key values are read from the row being emitted: the after image for
                            // inserts and updates, and the deleted image for deletes.
                            DataRow sourceRowForPk = r;

                            // CDC operation codes: 1 is a delete, 2 an insert, 3 an update before
                            // image and 4 an update after image; any other value is skipped.
                            if (op == 2) // INSERT
                            {
                                // Rows of a disabled operation produce no output but still lie
                                // inside the window, so the watermark later moves past them.
                                if (!capInsert) continue;
                                opName = "INSERT";
                                after = CDC_RowToJson(r, cdcCols);
                            }
                            else if (op == 1) // DELETE
                            {
                                if (!capDelete) continue;
                                opName = "DELETE";
                                before = CDC_RowToJson(r, cdcCols);
                            }
                            else if (op == 4) // UPDATE (after)
                            {
                                // With updates disabled the waiting before image is removed too,
                                // so it is not carried through the rest of the loop.
                                if (!capUpdate) { pendingUpdateBefore.Remove(seqKey); continue; }
                                opName = "UPDATE";
                                after = CDC_RowToJson(r, cdcCols);
                                DataRow beforeRow;
                                // Without a matching before image the update is stored with
                                // After_Values only, and Before_Values and ChangedColumns stay
                                // NULL.
                                if (pendingUpdateBefore.TryGetValue(seqKey, out beforeRow))
                                {
                                    before = CDC_RowToJson(beforeRow, cdcCols);
                                    changedCols = CDC_DiffColumns(beforeRow, r, cdcCols);
                                    pendingUpdateBefore.Remove(seqKey);
                                }
                            }
                            else
                                continue;

                            string pkJson = CDC_PkJson(sourceRowForPk, primaryKeys);
                            // One output row per emitted change: JobID and server come from the
                            // method's arguments, and the other fields come from the tracked
                            // object and the change row.
                            DataRow outRow = output.NewRow();
                            outRow["JobID"] = new Guid(JobID);
                            outRow["ServerAddress"] = ServerName;
                            outRow["DatabaseName"] = dbName;
                            outRow["SchemaName"] = schemaName;
                            outRow["TableName"] = tableName;
                            outRow["CaptureInstance"] = captureInstance;
                            outRow["OperationType"] = opName;
                            outRow["Change_LSN"] = rowLsn;
                            outRow["Seq_Val"] = rowSeq;
                            // Each optional value falls back to DBNull when it is null, so absent
                            // images, keys and times are stored as database NULL.
                            outRow["ChangeDateTime"] = (object)commitTime ?? DBNull.Value;
                            outRow["PrimaryKey_Values"] = (object)pkJson ?? DBNull.Value;
                            outRow["Before_Values"] = (object)before ?? DBNull.Value;
                            outRow["After_Values"] = (object)after ?? DBNull.Value;
                            outRow["ChangedColumns"] = (object)changedCols ?? DBNull.Value;
                            output.Rows.Add(outRow);
                        }

                        // Nothing is written when every change was filtered out or the window held
                        // only unmatched before images.
                        if (output.Rows.Count > 0)
                        {
                            CDC_BulkInsert(output, sqlPlannerConnString);
                            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: saved " + output.Rows.Count + " change(s) for " + dbName + "." + schemaName + "." + tableName, file_path);
                        }

                        // Advance the watermark only after the data is safely stored.
                        using (var compactConn = new SqlConnection(sqlPlannerConnString))
                        using (var cmd = new SqlCommand("usp_Aud_CDC_Update_LastLSN", compactConn))
                        {
                            // This runs whether or not any rows were inserted, so changes dropped
                            // by the capture flags are not read again on later runs.
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@TrackedObjectID", trackedObjectId);
                            // Stores the upper bound of this window; the next run starts one LSN
                            // after it.
                            cmd.Parameters.Add("@LastPulledLSN", SqlDbType.VarBinary, 10).Value = (object)lsn.ToLsn ?? DBNull.Value;
                            // DateTime.Now is the local time of the machine running this program,
                            // not the monitored server's time.
                            cmd.Parameters.AddWithValue("@LastPulledDateTime", DateTime.Now);
                            compactConn.Open();
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and no watermark is written, so the
                    // next run computes its window from the previous watermark.
                    LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC ERROR on " + dbName + "." + schemaName + "." + tableName + " : " + ex.Message, file_path);
                }
            }

            // Actor capture: pull native server-audit (sys.fn_get_audit_file)
            // events into Aud_CDC_Actor_Events once per run (server-level event
            // source, independent of which databases are tracked for DML capture).
            try
            {
                // Runs once after every tracked object has been processed, whatever each one's
                // outcome was.
                PullActorAuditData(JobID, ServerName, UserID, Password, file_path);
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: actor pull error - " + ex.Message, file_path);
            }

            // Correlate whatever is now sitting in the event store - including
            // actor rows pulled by an EARLIER run that the correlation pass has
            // never seen. This must run even on a poll that found zero fresh
            // data, or an actor event outside this run's pull window would
            // stay "Unresolved" forever.
            try
            {
                using (var compactConn = new SqlConnection(sqlPlannerConnString))
                using (var cmd = new SqlCommand("usp_Aud_CDC_Correlate_Actor", compactConn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@JobID", new Guid(JobID));
                    cmd.Parameters.AddWithValue("@WindowSeconds", 3);
                    cmd.CommandTimeout = 9000;
                    compactConn.Open();
                    cmd.ExecuteNonQuery();
                }
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: actor correlation completed for job " + JobID, file_path);
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: correlation error - " + ex.Message, file_path);
            }
        }

        /// <summary>
        /// Builds the empty table whose column names and types match the fields filled for each
        /// change and the destination columns of the bulk copy. Adding or renaming a column here
        /// requires the same name in dbo.Aud_CDC_DML_Data.
        /// </summary>
        private static DataTable BuildCDCOutputTable()
        {
            return new DataTable
            {
                Columns =
                {
                    { "JobID", typeof(Guid) },
                    { "ServerAddress", typeof(string) },
                    { "DatabaseName", typeof(string) },
                    { "SchemaName", typeof(string) },
                    { "TableName", typeof(string) },
                    { "CaptureInstance", typeof(string) },
                    { "OperationType", typeof(string) },
                    { "Change_LSN", typeof(byte[]) },
                    { "Seq_Val", typeof(byte[]) },
                    { "ChangeDateTime", typeof(DateTime) },
                    { "PrimaryKey_Values", typeof(string) },
                    { "Before_Values", typeof(string) },
                    { "After_Values", typeof(string) },
                    { "ChangedColumns", typeof(string) }
                }
            };
        }

        /// <summary>
        /// Builds a JSON object of one change row's key column values, or returns null when the
        /// capture instance has no key columns. Example: keys OrderID and LineNo with values 42 and
        /// 3 give {"OrderID":42,"LineNo":3}.
        /// </summary>
        private static string CDC_PkJson(DataRow row, List<string> pkCols)
        {
            if (pkCols == null || pkCols.Count == 0) return null;
            var dict = new Dictionary<string, object>();
            foreach (string c in pkCols)
            {
                // A key column absent from the change result is left out instead of failing on the
                // row lookup.
                if (!row.Table.Columns.Contains(c)) continue;
                object v = row[c];
                if (v is byte[]) v = CDC_BytesToHex((byte[])v);
                // Binary keys become hex text, and DBNull becomes JSON null.
                dict[c] = v is DBNull ? null : v;
            }
            return new JavaScriptSerializer().Serialize(dict);
        }

        /// <summary>
        /// Given a before-image row and an after-image row (same capture LSN
        /// set), returns a JSON array of the column names whose values differ.
        /// </summary>
        private static string CDC_DiffColumns(DataRow before, DataRow after, DataColumnCollection cols)
        {
            // Example: before {Qty:5, Note:NULL} and after {Qty:7, Note:NULL} give ["Qty"];
            // identical images give [].
            var diff = new List<string>();
            foreach (DataColumn c in cols)
            {
                if (c.ColumnName.StartsWith("__")) continue;
                object b = before[c.ColumnName];
                object a = after[c.ColumnName];
                // Two NULLs count as equal, and NULL against any value counts as a change.
                bool bNull = b == null || b is DBNull;
                bool aNull = a == null || a is DBNull;
                if (bNull && aNull) continue;
                if (bNull != aNull) { diff.Add(c.ColumnName); continue; }
                // Binary arrays are compared by content through their hex text, because Equals on
                // arrays compares references.
                if (b is byte[] && a is byte[])
                {
                    if (CDC_BytesToHex((byte[])b) != CDC_BytesToHex((byte[])a)) diff.Add(c.ColumnName);
                    continue;
                }
                // Other values use their own Equals, which compares value and type; both images
                // come from the same DataColumn, so they share a type.
                if (!b.Equals(a)) diff.Add(c.ColumnName);
            }
            return new JavaScriptSerializer().Serialize(diff);
        }

        /// <summary>
        /// Pulls native SQL Server server-audit events (written by
        /// SQLPlanner_ServerAudit) that fall after the actor-pull watermark and
        /// bulk-copies them into dbo.Aud_CDC_Actor_Events. Run once per CDC
        /// pull pass - the source is the server audit file, so it is
        /// independent of which databases are actually tracked for DML
        /// capture.
        /// </summary>
        public static void PullActorAuditData(string JobID, string ServerName, string UserID, string Password, string file_path)
        {
            // Events are stored per JobID, and the newest stored event time for the job becomes
            // the lower bound of this read.
            string sqlPlannerConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            // Watermark: UTC DateTime of the newest actor event already stored.
            DateTime lastPullTime;
            // With no events for the job yet, the bound falls back to 24 hours before the audit
            // database's UTC clock, so the first run reads at most one day of events.
            using (var compactConn = new SqlConnection(sqlPlannerConnString))
            using (var cmd = new SqlCommand("SELECT ISNULL(MAX([event_time]), DATEADD(HOUR,-24,GETUTCDATE())) FROM [Aud_CDC_Actor_Events] WITH(NOLOCK) WHERE [JobID]=@JobID", compactConn))
            {
                cmd.Parameters.AddWithValue("@JobID", new Guid(JobID));
                compactConn.Open();
                object o = cmd.ExecuteScalar();
                // The C# fallback mirrors the SQL one for a NULL or missing scalar.
                lastPullTime = (o == null || o is DBNull) ? DateTime.UtcNow.AddHours(-24) : Convert.ToDateTime(o);
            }

            // Connects to master on the monitored server, because the audit file and its
            // definition are read at server level.
            string monitoredConnString = string.Format(
                "Data Source={0};Initial Catalog=master;User ID={1};Password={2};Connection Timeout=60;",
                ServerName, UserID, Password);

            DataTable newData = new DataTable();
            using (var conn = new SqlConnection(monitoredConnString))
            {
                conn.Open();

                // Stays 0 when SERVERPROPERTY returns NULL, which turns all three optional columns
                // below into NULL placeholders.
                int productMajorVersion = 0;
                using (var vCmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS INT)", conn))
                {
                    object v = vCmd.ExecuteScalar();
                    productMajorVersion = (v == null || v is DBNull) ? 0 : Convert.ToInt32(v);
                }

                // client_ip exists on SQL2017+, host_name on SQL2019+. Older versions
                // are NULL for the column the source view doesn't expose - harmless
                // for correlation, which primarily needs login + event_time.
                string clientIpExpr = productMajorVersion >= 14 ? "[client_ip]" : "CAST(NULL AS NVARCHAR(64))  AS [client_ip]";
                // Each expression yields a column with the same name whether it is real or a NULL
                // placeholder, so the result keeps the same column names for the bulk copy
                // mappings. Example: major version 14 reads client_ip and application_name but
                // fills host_name with NULL.
                string appNameExpr = productMajorVersion >= 14 ? "[application_name]" : "CAST(NULL AS NVARCHAR(256)) AS [application_name]";
                string hostNameExpr = productMajorVersion >= 15 ? "[host_name]" : "CAST(NULL AS NVARCHAR(256)) AS [host_name]";

                // Diagnostics: report how many rows the provider sees and
                // why nothing may be flowing.
                string auditPathInfo = "";
                // Used only in the log line below: it holds the audit's folder, or message text
                // when no file audit with that name exists.
                using (var pCmd = new SqlCommand("SELECT ISNULL(MAX(log_file_path),'(no SQLPlanner_ServerAudit file-audit found)') FROM sys.server_file_audits WHERE name='SQLPlanner_ServerAudit'", conn))
                {
                    object pv = pCmd.ExecuteScalar();
                    auditPathInfo = (pv == null) ? "" : pv.ToString();
                }

                // The file pattern joins the audit's folder with the audit name and a wildcard, so
                // every .sqlaudit file of that audit is read. Server_Local_DateTime shifts the UTC
                // event_time by the server's current UTC offset in seconds. Example: at UTC+2,
                // DATEDIFF gives 7200, so 08:00 UTC becomes 10:00.
                using (var sCmd = new SqlCommand(
                    "DECLARE @file_loc nvarchar(500)=''; " +
                    "SELECT @file_loc = log_file_path + 'SQLPlanner_ServerAudit*.sqlaudit' FROM sys.server_file_audits WHERE name = 'SQLPlanner_ServerAudit'; " +
                    "SELECT [event_time], DATEADD(SS, DATEDIFF(SS, GETUTCDATE(), CURRENT_TIMESTAMP), [event_time]) AS [Server_Local_DateTime], " +
                    "[action_id],[session_id],[server_principal_name],[database_name],[schema_name],[object_name]," + clientIpExpr + "," + appNameExpr + "," + hostNameExpr + ",[statement] " +
                    "FROM sys.fn_get_audit_file(@file_loc, null, null) WHERE [event_time] > @lastTime;", conn))
                {
                    // The filter is strictly greater than the stored maximum, so the event that
                    // set the watermark is not copied again.
                    sCmd.Parameters.Add("@lastTime", SqlDbType.DateTime2).Value = lastPullTime;
                    sCmd.CommandTimeout = 9000;
                    using (var da = new SqlDataAdapter(sCmd))
                        da.Fill(newData);
                }

                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC actor: path='" + auditPathInfo + "', since(UTC)=" + lastPullTime.ToString("yyyy-MM-dd HH:mm:ss") + ", rows found=" + newData.Rows.Count, file_path);
            }

            // No rows means there is nothing to copy; the caller still runs correlation after this
            // returns.
            if (newData.Rows.Count == 0)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC actor: 0 audit events. Verify Server Audit [SQLPlanner_ServerAudit] is ON and the DB audit spec is capturing DML on the audited database.", file_path);
                return;
            }

            // Adding a column with a DefaultValue to a filled table sets that value on every
            // existing row, so each event is tagged with this job.
            var jobIdColumn = new DataColumn("JobID", typeof(Guid));
            jobIdColumn.DefaultValue = new Guid(JobID);
            newData.Columns.Add(jobIdColumn);

            // Maps by name like the DML copy, so every selected column plus JobID must exist in
            // dbo.Aud_CDC_Actor_Events.
            using (var sqlBulkCopy = new SqlBulkCopy(sqlPlannerConnString))
            {
                sqlBulkCopy.DestinationTableName = "dbo.Aud_CDC_Actor_Events";
                sqlBulkCopy.BulkCopyTimeout = 9000;
                foreach (DataColumn col in newData.Columns)
                    sqlBulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                sqlBulkCopy.WriteToServer(newData);
            }
            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " CDC: pulled " + newData.Rows.Count + " actor event(s) for job " + JobID, file_path);
        }

        // ---------------------------------------------------------------
        // Scheduled maintenance. Each is a light wrapper that runs one
        // engine procedure on the AUDIT database, so the filter cache, hash
        // chain, alert mail, actor enrichment, purge and archive all stay
        // current. Each swallows its own errors, so one failure never stops
        // the others or the audit.
        // ---------------------------------------------------------------
        public static void RefreshFilterCache()
        {
            try
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (var cmd = new SqlCommand("usp_Aud_RefreshFilterCache", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // @Force is passed as 0; any exception, including a missing connection string,
                    // is discarded by the empty catch.
                    cmd.Parameters.AddWithValue("@Force", 0);
                    cmd.CommandTimeout = 600;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs usp_Aud_Seal_Chain with no parameters and a one-hour timeout.
        /// </summary>
        public static void SealAuditChain()
        {
            try
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (var cmd = new SqlCommand("usp_Aud_Seal_Chain", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 3600;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs usp_Aud_Apply_Purge_Rules with no parameters and a timeout of 5800 seconds.
        /// </summary>
        public static void ApplyPurgeRules()
        {
            try
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (var cmd = new SqlCommand("usp_Aud_Apply_Purge_Rules", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 5800;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Evaluates the alert rules and emails each returned row's NotifyEmail,
        /// then marks every returned alert row as notified.
        /// usp_Aud_Alert_Evaluate returns one recipient per row, so a rule
        /// notified at both levels yields two rows and two mails.
        /// </summary>
        public static void EvaluateAuditAlerts()
        {
            try
            {
                string connString = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
                // Collects every returned AlertLogID, including rows with a blank NotifyEmail that
                // send no mail, so those rows are marked notified as well.
                var rows = new List<long>();
                using (var conn = new SqlConnection(connString))
                using (var cmd = new SqlCommand("usp_Aud_Alert_Evaluate", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 600;
                    conn.Open();
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            long id = Convert.ToInt64(rd["AlertLogID"]);
                            string toAddr = rd["NotifyEmail"] == DBNull.Value ? "" : rd["NotifyEmail"].ToString();
                            if (!string.IsNullOrWhiteSpace(toAddr))
                            {
                                string severity = rd["Severity"].ToString();
                                string rule = rd["RuleName"].ToString();
                                string subject = "[SQL Audit " + severity + "] " + rule;
                                // NULL columns come back from the reader as DBNull and print as
                                // empty text in the body.
                                string body =
                                    "Rule: " + rule + " (" + severity + ")" +
                                    "\r\nWhen: " + rd["EventTime"]?.ToString() +
                                    "\r\nServer: " + rd["ServerInstance"]?.ToString() + "   Database: " + rd["DatabaseName"]?.ToString() +
                                    "\r\nObject: " + rd["ObjectName"]?.ToString() +
                                    "\r\nLogin: " + rd["LoginName"]?.ToString() +
                                    "\r\nAction: " + rd["ActionId"]?.ToString() + "   Succeeded: " + rd["Succeeded"]?.ToString() +
                                    "\r\n\r\nStatement:\r\n" + (rd["Statement"] == DBNull.Value ? "" : rd["Statement"].ToString());
                                // Mail is sent while the reader is still open. An exception here
                                // ends the whole method in the empty catch, and none of the
                                // collected alerts is marked.
                                SendEmailToClient.SendEmail(toAddr, subject, body);
                            }
                            rows.Add(id);
                        }
                    }
                }
                // Marking waits until every row has been read, and it opens one connection per
                // alert.
                foreach (long id in rows)
                {
                    using (var conn = new SqlConnection(connString))
                    using (var cmd = new SqlCommand("usp_Aud_Alert_MarkNotified", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AlertLogID", id);
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs usp_Aud_Enrich_ServerAudit_Actor with no parameters and a 6000-second timeout.
        /// </summary>
        public static void EnrichServerAuditActor()
        {
            try
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (var cmd = new SqlCommand("usp_Aud_Enrich_ServerAudit_Actor", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 6000;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        public static void RunArchiveRetention()
        {
            try
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (var cmd = new SqlCommand("usp_Aud_Archive_Move_IfDue", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // No timeout: on large tables the archive move easily exceeds
                    // the 30s default and would otherwise never complete.
                    cmd.CommandTimeout = 0;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds one LSN window from the bounds query. HasData defaults to false, so a query that
        /// returns no row leaves the object skipped.
        /// </summary>
        private class CDC_LsnRange
        {
            public byte[] FromLsn;
            public byte[] ToLsn;
            public bool HasData;
        }
    }
}
