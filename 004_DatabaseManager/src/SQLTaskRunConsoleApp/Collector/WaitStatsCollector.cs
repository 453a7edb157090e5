using SQLTaskRunConsoleApp.Shared;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Configuration;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// One sample pass over <b>a single monitored server</b>: samples the
    /// instance's waiting tasks on a cadence, aggregates them per minute in
    /// memory, and writes the minute's buckets with one bulk insert.
    ///
    /// <para>Wait stats are an instance-wide signal, so sampling is per server,
    /// not per database. The collector connects through
    /// <see cref="MonitoredServer.BuildTargetConnectionString(int)"/>; each
    /// sampled statement keeps its own database name in its bucket.</para>
    ///
    /// Per sample:
    /// <list type="number">
    ///   <item>Read the waiting-task snapshot: the request's <c>query_hash</c>,
    ///   the wait type, the database and the statement text.</item>
    ///   <item>Bucket each waiter by <c>(hash, wait_type, database)</c>; every key
    ///   seen in a sample is credited with the measured time until the next
    ///   sample.</item>
    /// </list>
    /// At the end of the minute window:
    /// <list type="number">
    ///   <item>Write the accumulated buckets with one bulk insert
    ///   (<c>usp_BulkInsert_MinutelyWaits</c>) and upsert the SQL text
    ///   (<c>usp_UpsertSqlText</c>).</item>
    ///   <item>Hand the buckets' hashes to <c>QueryInsightCollector</c>.</item>
    /// </list>
    ///
    /// <para><b>Scope:</b> user sessions only; benign background waits are filtered.</para>
    ///
    /// Safe to run concurrently: a per-server lease (<c>CollectorLeaseUntilUtc</c>)
    /// makes an overlapping pass a no-op instead of a blocked one.
    /// </summary>
    public static class WaitStatsCollector
    {
        // Lease duration in seconds; an expired lease lets the next pass proceed
        // even if the previous one never released it.
        private const int LeaseSeconds = 58;

        // Sampling stops this many seconds into the minute window.
        private const int CollectionWindowSeconds = 56;

        // Statement text is stored truncated to this many characters.
        private const int MaxTextChars = 4000;

        private static string RepositoryConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        // Benign idle waits filtered out of the sample: a sleeping LAZYWRITER is not real load.
        private static readonly string BenignWaitsCsv =
            "'SLEEP_TASK','LAZYWRITER_SLEEP','WAITFOR','BROKER_TASK_STOP','BROKER_TO_FLUSH','BROKER_EVENTHANDLER',"
          + "'CHECKPOINT_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH','XE_TIMER_EVENT','XE_DISPATCHER_WAIT',"
          + "'FT_IFTS_SCHEDULER_IDLE_WAIT','LOGMGR_QUEUE','CLR_AUTO_EVENT','DIRTY_PAGE_POLL',"
          + "'HADR_FILESTREAM_IOMGR_IOCOMPLETION','SQLTRACE_INCREMENTAL_FLUSH_SLEEP','ONDEMAND_TASK_QUEUE',"
          + "'DISPATCHER_QUEUE_SEMAPHORE','SP_SERVER_DIAGNOSTICS_SLEEP'";

        /// <summary>
        /// Run one pass over <b>one monitored server</b> (<paramref name="serverId"/>
        /// must be active): build the sampling connection from its repository row,
        /// sample until the minute window closes, write the bucket, and update
        /// <c>LastPolledUtc</c>. Returns rows written, -1 if the server's lease is
        /// already held by another pass (skipped), or -2 on error.
        /// </summary>
        public static long CollectAndStore(long serverId)
        {
            // Error log lands in the configured Log location (appSettings LogFilePath).
            string errorFile = WebConfigurationManager.AppSettings["LogFilePath"]
                + $"WaitAnalysis_Data_Pull_Error_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

            // One pass at a time per server; an overlapping fire just exits.
            bool leased;
            try
            {
                leased = TryAcquireLease(serverId);
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite($"\r{DateTime.Now}" +
                    $"Error: SQL Server Wait Analysis Monitor Error {ex.Message}", errorFile);
                return -2;
            }
            if (!leased)
                return -1;

            try
            {
                MonitoredServer server = LoadServer(serverId);
                if (server == null)
                    throw new InvalidOperationException($"ServerId {serverId} not found or inactive.");

                DateTime cycleStart = DateTime.UtcNow;
                // Minute window [minuteStart, minuteEnd): every pass for the same
                // minute computes identical bounds.
                DateTime minuteStart = new DateTime(cycleStart.Year, cycleStart.Month,
                    cycleStart.Day, cycleStart.Hour, cycleStart.Minute, 0, DateTimeKind.Utc);
                // Worked example: a pass starting at 10:15:07 UTC gets minuteStart 10:15:00 and
                // minuteEnd 10:15:56. A pass starting at 10:15:57 already has minuteEnd in the
                // past, so it takes only the first sample.
                DateTime minuteEnd = minuteStart.AddSeconds(CollectionWindowSeconds);

                // Zero or negative intervals fall back to one sample per second.
                int sampleMs = server.SampleIntervalMs > 0 ? server.SampleIntervalMs : 1000;

                // Bucket identity: the statement's hash + wait_type + sampled database.
                var buckets = new Dictionary<string, WaitAggregate>(StringComparer.Ordinal);

                // SQL text captured once per hash; upserted after the sampling loop.
                var texts = new Dictionary<string, SqlTextEntry>(StringComparer.Ordinal);

                string sampleSql = BuildSampleQuery();
                string connString = server.BuildTargetConnectionString(15);

                using (SqlConnection target = new SqlConnection(connString))
                {
                    target.Open();

                    // Platforms without the instance-wide wait DMVs are skipped
                    // without updating LastPolledUtc.
                    string unsupported = UnsupportedWaitPlatform(DetectEngineEdition(target));
                    if (unsupported != null)
                    {
                        LogWriter.LogWrite($"\r \n{DateTime.UtcNow} Wait analysis is not supported on this platform -- collection skipped for ServerId {serverId} ({server.HostName}): {unsupported}", errorFile);
                        // The finally block still releases the lease on this early return.
                        return 0;
                    }

                    // Stopwatch measures real elapsed time between samples on a
                    // monotonic clock, so a waiting key is credited with the
                    // interval that actually elapsed, not a flat interval per sample.
                    Stopwatch clock = Stopwatch.StartNew();
                    // The first sample is taken outside the loop so there is always a previous key
                    // set to credit. Each offset is read after the sample's reader is done, so the
                    // query's own run time is part of the interval.
                    HashSet<string> prevKeys = TakeOneSample(target, sampleSql, buckets, texts);
                    long prevOffsetMs = clock.ElapsedMilliseconds;
                    SleepInterval(sampleMs, minuteEnd);
                    // The loop ends on the wall clock, while credited time comes from the
                    // Stopwatch. When minuteEnd has already passed, the body never runs, and the
                    // last attribution can see a zero delta. Buckets from that sample are then
                    // written with zero time and zero count.
                    while (DateTime.UtcNow < minuteEnd)
                    {
                        HashSet<string> currKeys = TakeOneSample(target, sampleSql, buckets, texts);
                        long currOffsetMs = clock.ElapsedMilliseconds;
                        // The interval that just elapsed goes to the keys seen at the previous
                        // sample, not the current one. For samples at 0, 1020 and 2010 ms, a key
                        // seen only in the first sample gets 1020 ms and a count of 1.
                        Attribute(buckets, prevKeys, currOffsetMs - prevOffsetMs);
                        prevKeys = currKeys;
                        prevOffsetMs = currOffsetMs;
                        SleepInterval(sampleMs, minuteEnd);
                    }

                    // Credit the last observed sample with its interval, so the
                    // waiters seen last are not left uncounted.
                    Attribute(buckets, prevKeys, clock.ElapsedMilliseconds - prevOffsetMs);
                }

                // Both writes run after the target connection has closed. If either throws, the
                // catch returns -2 and LastPolledUtc is not updated. Rows already inserted by the
                // flush stay in the repository.
                long totalRows = FlushToRepository(server.ServerId, minuteStart, buckets);
                UpsertSqlText(server.ServerId, texts);

                // Update the heartbeat once the work has finished.
                UpdateLastPolled(server.ServerId);

                // Hand the buckets' hashes to the query insight collector; its
                // failures are logged and never fault this pass.
                var hashes = new List<byte[]>(buckets.Count);
                foreach (WaitAggregate bucket in buckets.Values)
                    hashes.Add(bucket.SqlHash);
                // The list holds one hash per bucket, not per query. A query waiting on two wait
                // types appears twice. The list can also contain the all-zero key and text
                // surrogates.
                QueryInsightCollector.Collect(server, hashes);
                // LastError is read right after Collect. A non-null value is only logged, and the
                // pass still returns totalRows.
                if (QueryInsightCollector.LastError != null)
                    LogWriter.LogWrite($"\r{DateTime.Now}" +
                        $" QueryInsight error: {QueryInsightCollector.LastError}", errorFile);

                return totalRows;
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite($"\r{DateTime.Now}" +
                    $"Error: SQL Server Wait Analysis Monitor Error {ex.Message}", errorFile);
                // Any failure, including an unknown or inactive server, surfaces only as -2 plus a
                // log line.
                return -2;
            }
            finally
            {
                // This runs for every path inside the try, including -2 and the
                // unsupported-platform return. The -1 path returns before the try, so a lease held
                // by another pass is never cleared here.
                ReleaseLease(serverId);
            }
        }

        /// <summary>
        /// Returns null when the endpoint exposes the instance-wide wait DMVs this
        /// collector samples, else a human-readable reason.
        /// </summary>
        private static string UnsupportedWaitPlatform(int engineEdition)
        {
            // Values are those returned by SERVERPROPERTY('EngineEdition'). Any other value,
            // including the 0 that DetectEngineEdition returns on failure, counts as supported and
            // sampling proceeds.
            switch (engineEdition)
            {
                case 5:
                    return "Azure SQL Database is a single-database service and does not "
                         + "expose the instance-wide wait DMVs this collector samples. Azure "
                         + "SQL Managed Instance, SQL Server on a VM (IaaS) and on-premises SQL "
                         + "Server are supported.";
                case 6:
                    return "Azure Synapse Analytics (dedicated SQL pool) does not expose the "
                         + "instance-wide wait DMVs this collector samples.";
                case 11:
                    return "Azure Synapse Analytics (serverless SQL pool) does not expose the "
                         + "instance-wide wait DMVs this collector samples.";
                default:
                    return null;
            }
        }

        private static int DetectEngineEdition(SqlConnection target)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT);", target))
                {
                    cmd.CommandTimeout = 5;
                    object val = cmd.ExecuteScalar();
                    // A NULL result or a failed query yields 0, which the caller treats as
                    // supported rather than aborting the pass.
                    return val == null || val == DBNull.Value ? 0 : Convert.ToInt32(val);
                }
            }
            catch (SqlException) { return 0; }
            catch (InvalidOperationException) { return 0; }
        }

        // Sample the instance's user-session wait population, excluding benign
        // background waits; the benign-wait CSV is a trusted literal, so inlining
        // it is safe. The statement text is cut from the batch text by the
        // request's statement offsets.
        private static string BuildSampleQuery()
        {
            // Statement offsets are byte positions into nvarchar text, hence the halving and the
            // +1 for 1-based SUBSTRING. An end offset of -1 means the end of the batch, and
            // DATALENGTH gives that in bytes. Example: offsets 20 and 59 give characters 11
            // through 30. The LEFT JOIN keeps waiting tasks that have no request row. Their hash,
            // database and text come back NULL, and the status test lets them through.
            return
            "SELECT\r\n" +
            "                r.query_hash                              AS query_hash,\r\n" +
            "                wt.wait_type                              AS wait_type,\r\n" +
            "                DB_NAME(r.database_id)                    AS db_name,\r\n" +
            "                SUBSTRING(st.text,\r\n" +
            "                    (r.statement_start_offset / 2) + 1,\r\n" +
            "                    ((CASE r.statement_end_offset\r\n" +
            "                          WHEN -1 THEN DATALENGTH(st.text)\r\n" +
            "                          ELSE r.statement_end_offset END\r\n" +
            "                      - r.statement_start_offset) / 2) + 1) AS stmt_text\r\n" +
            "            FROM sys.dm_os_waiting_tasks AS wt\r\n" +
            "            LEFT JOIN sys.dm_exec_requests AS r\r\n" +
            "                    ON wt.session_id = r.session_id\r\n" +
            "            OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) AS st\r\n" +
            "            WHERE wt.session_id > 50                       -- skip system sessions\r\n" +
            "              AND wt.session_id <> @@SPID                  -- skip ourselves\r\n" +
            "              AND (r.status IS NULL OR r.status <> 'background')\r\n" +
            "              AND wt.wait_type IS NOT NULL\r\n" +
            "              AND wt.wait_type NOT IN (" + BenignWaitsCsv + ");";
        }

        // Take one sample and fold it into the buckets + collect any new text.
        // Returns the set of distinct bucket keys seen in THIS sample.
        private static HashSet<string> TakeOneSample(
            SqlConnection target,
            string sampleSql,
            Dictionary<string, WaitAggregate> buckets,
            Dictionary<string, SqlTextEntry> texts)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            using (SqlCommand cmd = new SqlCommand(sampleSql, target))
            {
                cmd.CommandTimeout = 10;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string wait = r["wait_type"] as string;
                        // The query already excludes NULL wait types; this also drops empty ones.
                        if (string.IsNullOrEmpty(wait)) continue;

                        byte[] queryHash = r["query_hash"] as byte[];
                        string db       = r["db_name"] as string;
                        string stmtText = r["stmt_text"] as string;

                        bool isAdHoc;
                        byte[] hashBytes = EffectiveHash(queryHash, stmtText, out isAdHoc);
                        // Example: hash bytes 01 02 03 04 05 06 07 08 become "0x0102030405060708".
                        // This string is also the key for the text map.
                        string hashHex   = "0x" + BitConverter.ToString(hashBytes).Replace("-", string.Empty);

                        // Example key: "0x0102030405060708|PAGEIOLATCH_SH|Sales". A null database
                        // becomes the empty segment, and the bucket keeps DatabaseName as null.
                        string key = hashHex + "|" + wait + "|" + (db ?? string.Empty);
                        // The set collapses duplicates. Several tasks of one statement waiting on
                        // the same type in the same database count once per sample, so parallel
                        // waiters do not multiply the credited time.
                        keys.Add(key);
                        if (!buckets.TryGetValue(key, out WaitAggregate agg))
                        {
                            agg = new WaitAggregate
                            {
                                SqlHash      = hashBytes,
                                WaitType     = wait,
                                DatabaseName = db
                            };
                            buckets[key] = agg;
                        }

                        // The first text seen for a hash is kept for the whole pass. Later samples
                        // with different text for the same query_hash never replace it.
                        if (!texts.ContainsKey(hashHex))
                            texts[hashHex] = new SqlTextEntry
                            {
                                SqlHash = hashBytes, IsAdHoc = isAdHoc, SqlText = Truncate(stmtText, MaxTextChars)
                            };
                    }
                }
            }
            return keys;
        }

        // Credit the previous sample's distinct waits with deltaMs: TotalWaitTimeMs
        // accrues the same elapsed interval on every key seen in that sample, and
        // SampleCount increments once per sample in which the key appeared.
        private static void Attribute(
            Dictionary<string, WaitAggregate> buckets,
            HashSet<string> keys,
            long deltaMs)
        {
            // A zero or negative delta skips both the time and the count increment for every key.
            if (deltaMs <= 0)
                return;
            foreach (string key in keys)
            {
                if (buckets.TryGetValue(key, out WaitAggregate agg))
                {
                    agg.TotalWaitTimeMs += deltaMs;
                    agg.SampleCount += 1;
                }
            }
        }

        // Sleep the remainder of the sampling interval, but never past the window
        // close so the sample loop ends right at the boundary.
        private static void SleepInterval(int intervalMs, DateTime minuteEnd)
        {
            double ms = (minuteEnd - DateTime.UtcNow).TotalMilliseconds;
            if (ms <= 0) return;
            // Example: with 400 ms left and a 1000 ms interval, it sleeps 400 ms. The full
            // interval is slept regardless of how long the sample took, so the real cadence is the
            // interval plus the sample's run time.
            int sleep = (int)Math.Min(intervalMs, ms);
            if (sleep > 0) Thread.Sleep(sleep);
        }

        /// <summary>
        /// The effective hash for a sampled row: a non-zero 8-byte
        /// <c>query_hash</c> is used as-is; otherwise the row is treated as ad hoc
        /// and keyed by an 8-byte surrogate from the statement text, or by an
        /// all-zero key when there is no text.
        /// </summary>
        private static byte[] EffectiveHash(byte[] queryHash, string stmtText, out bool isAdHoc)
        {
            // A missing, wrong-length or all-zero query_hash counts as absent, and the row is
            // keyed as ad hoc.
            if (queryHash != null && queryHash.Length == 8 && !IsAllZero(queryHash))
            {
                isAdHoc = false;
                return queryHash;
            }
            isAdHoc = true;
            if (string.IsNullOrEmpty(stmtText))
                return new byte[8];   // no text: the all-zero key
            return SurrogateHash(stmtText);
        }

        // Surrogate = first 8 bytes of SHA-256 over the trimmed statement text
        // (UTF-16), so two callers that read the same text derive the same key.
        private static byte[] SurrogateHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Trimming makes texts that differ only in leading or trailing whitespace share a
                // key. Truncate trims the same way, so the stored text matches what was hashed, up
                // to 4000 characters.
                byte[] digest = sha.ComputeHash(Encoding.Unicode.GetBytes(text.Trim()));
                byte[] key = new byte[8];
                System.Buffer.BlockCopy(digest, 0, key, 0, 8);
                return key;
            }
        }

        private static bool IsAllZero(byte[] b)
        {
            for (int i = 0; i < b.Length; i++)
                if (b[i] != 0) return false;
            return true;
        }

        private static string Truncate(string s, int max)
        {
            // Empty or null text is stored as NULL via DBNull in UpsertSqlText.
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // Bulk one minute's buckets into the repository via
        // usp_BulkInsert_MinutelyWaits. Returns the procedure's scalar result,
        // or the number of rows sent when it returns none.
        private static int FlushToRepository(
            long serverId, DateTime intervalUtc, Dictionary<string, WaitAggregate> buckets)
        {
            // An empty minute makes no repository call and reports 0 rows.
            if (buckets.Count == 0) return 0;

            DataTable dt = new DataTable();
            dt.Columns.Add("ServerId", typeof(long));
            dt.Columns.Add("IntervalUtc", typeof(DateTime));
            dt.Columns.Add("SqlHash", typeof(byte[]));
            dt.Columns.Add("WaitType", typeof(string));
            dt.Columns.Add("DatabaseName", typeof(string));
            dt.Columns.Add("TotalWaitTimeMs", typeof(long));
            dt.Columns.Add("SampleCount", typeof(int));

            foreach (WaitAggregate agg in buckets.Values)
            {
                // Values are added by position and the table-valued parameter maps columns by
                // ordinal. The column order above must therefore match
                // dbo.sqlp_wta_MinutelyWaitType.
                dt.Rows.Add(serverId, intervalUtc,
                    agg.SqlHash, agg.WaitType, (object)agg.DatabaseName ?? DBNull.Value,
                    agg.TotalWaitTimeMs, agg.SampleCount);
            }

            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand("dbo.sqlp_wta_usp_BulkInsert_MinutelyWaits", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                var p = cmd.Parameters.AddWithValue("@Waits", dt);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.sqlp_wta_MinutelyWaitType";
                cn.Open();
                object result = cmd.ExecuteScalar();
                if (result == null || result == DBNull.Value) return dt.Rows.Count;
                return Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // Upsert the captured SQL text per (ServerId, SqlHash) via usp_UpsertSqlText.
        private static void UpsertSqlText(long serverId, Dictionary<string, SqlTextEntry> texts)
        {
            if (texts.Count == 0) return;

            DataTable dt = new DataTable();
            dt.Columns.Add("ServerId", typeof(long));
            dt.Columns.Add("SqlHash", typeof(byte[]));
            dt.Columns.Add("IsAdHoc", typeof(bool));
            dt.Columns.Add("SqlText", typeof(string));

            foreach (SqlTextEntry t in texts.Values)
                dt.Rows.Add(serverId, t.SqlHash, t.IsAdHoc, (object)t.SqlText ?? DBNull.Value);

            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand("dbo.sqlp_wta_usp_UpsertSqlText", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                var p = cmd.Parameters.AddWithValue("@Texts", dt);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.sqlp_wta_SqlTextType";
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        // -------- per-server lease (repository table CollectorLeaseUntilUtc) --------

        // Atomically claim a lease on the server. false = another pass holds it.
        private static bool TryAcquireLease(long serverId)
        {
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_Monitored_Servers" +
                " SET CollectorLeaseUntilUtc = DATEADD(SECOND, @lease, GETUTCDATE())" +
                " WHERE ServerId = @id AND IsActive = 1" +
                "   AND (CollectorLeaseUntilUtc IS NULL OR CollectorLeaseUntilUtc < GETUTCDATE());", cn))
            {
                // Expiry is computed from the repository server's clock, not this machine's. Both
                // the claim and the expiry test use GETUTCDATE.
                cmd.Parameters.AddWithValue("@lease", LeaseSeconds);
                cmd.Parameters.AddWithValue("@id", serverId);
                cn.Open();
                // Checking expiry and claiming happen in one UPDATE, so only one pass can change
                // the row. An inactive or unknown server also changes no row. That case therefore
                // reports -1, the same as a held lease.
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        private static void ReleaseLease(long serverId)
        {
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_Monitored_Servers SET CollectorLeaseUntilUtc = NULL WHERE ServerId = @id;", cn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        // Read one server's connection parameters + cadence from the repository
        // (null if inactive/absent).
        private static MonitoredServer LoadServer(long serverId)
        {
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT ServerId, FriendlyName, HostName, DefaultDatabase, AuthType,"
              + "        LoginName, EncryptedPassword, SampleIntervalMs"
              + " FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @id AND IsActive = 1;", cn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                cn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new MonitoredServer
                    {
                        ServerId          = (long)r["ServerId"],
                        FriendlyName      = r["FriendlyName"] as string,
                        HostName          = r["HostName"] as string,
                        DefaultDatabase   = r["DefaultDatabase"] as string,
                        AuthType          = Convert.ToByte(r["AuthType"]),
                        LoginName         = r["LoginName"] as string,
                        EncryptedPassword = r["EncryptedPassword"] as string,
                        SampleIntervalMs  = (int)r["SampleIntervalMs"]
                    };
                }
            }
        }

        // Record when the pass finished.
        private static void UpdateLastPolled(long serverId)
        {
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "UPDATE dbo.sqlp_wta_Monitored_Servers SET LastPolledUtc = GETUTCDATE() WHERE ServerId = @id;", cn))
            {
                cmd.Parameters.AddWithValue("@id", serverId);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private sealed class WaitAggregate
        {
            public byte[] SqlHash;
            public string WaitType;
            public string DatabaseName;
            public int SampleCount;
            public long TotalWaitTimeMs;
        }

        // One captured statement text per hash, held for the single
        // end-of-cycle upsert.
        private sealed class SqlTextEntry
        {
            public byte[] SqlHash;
            public bool IsAdHoc;
            public string SqlText;
        }
    }
}
