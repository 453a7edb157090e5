/*
 * Gathers execution statistics and plans from a SQL Server target for the queries whose 8-byte
 * query hashes the caller reports as waiting. Collect turns those hashes into "0x"-prefixed hex
 * strings, scans the top rows of sys.dm_exec_query_stats by worker time, sums matching rows per
 * query hash into StatRow and keeps one PlanRef per plan hash. It then fetches XML for a limited
 * number of plans the repository does not yet hold, runs each through PlanAnalyzer, and writes
 * stats and plans to the repository through ExecTvp. It returns the number of new plans written, 0
 * when no usable hash is given, or -1 with LastError set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SQLTaskRunConsoleApp.Shared;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// SQL Server query statistics collector for currently waiting queries.
    ///
    /// Reads the top rows of sys.dm_exec_query_stats on the target, keeps
    /// those whose query_hash is among the given waiting hashes, aggregates
    /// per-query stats and fetches plans not yet stored, then persists
    /// stats and analysed plans into the repository database. Runs
    /// synchronously per target; owns its own connection lifetime.
    /// </summary>
    public static class QueryInsightCollector
    {
        /// <summary>
        /// Per-query-hash totals summed over every matching stats row. The time fields hold
        /// milliseconds converted from the DMV's microsecond counters.
        /// </summary>
        private sealed class StatRow
        {
            public byte[] SqlHash;
            public long ExecutionCount;
            public long TotalWorkerTimeMs;
            public long TotalElapsedTimeMs;
            public long TotalLogicalReads;
        }

        /// <summary>
        /// Taken from the first stats row seen for a plan hash. Its handle is what FetchPlanXml
        /// asks the target for.
        /// </summary>
        private sealed class PlanRef
        {
            public byte[] PlanHash;   // 8 bytes
            public byte[] SqlHash;    // 8 bytes
            public byte[] PlanHandle; // varbinary(64)
        }

        /// <summary>
        /// A fetched plan together with the findings PlanAnalyzer produced from its XML, ready for
        /// UpsertPlans.
        /// </summary>
        private sealed class PlanRow
        {
            public byte[] PlanHash;
            public byte[] SqlHash;
            public string PlanXml;
            public PlanFindings Findings;
        }

        /// <summary>
        /// Only the 100 rows with the most worker time are read, so a waiting query outside them
        /// gets neither stats nor a plan in this call.
        /// </summary>
        private const int TopStatsRows = 100;
        /// <summary>
        /// At most 8 plans are fetched and analysed per call. Skipped or empty plans do not use up
        /// this budget.
        /// </summary>
        private const int NewPlanCap = 8;

        /// <summary>
        /// Holds the exception from the latest failed Collect call. It is cleared at the start of
        /// each call.
        /// </summary>
        public static Exception LastError = null;

        /// <summary>
        /// Rows with an all-zero query_hash are excluded on the target, matching the all-zero
        /// filter applied to the caller's hashes.
        /// </summary>
        private const string Step1Sql = @"SELECT TOP (@top)
                qs.query_hash,
                qs.query_plan_hash,
                qs.plan_handle,
                qs.execution_count,
                qs.total_worker_time,
                qs.total_elapsed_time,
                qs.total_logical_reads
            FROM sys.dm_exec_query_stats AS qs
            WHERE qs.query_hash <> 0x0000000000000000
            ORDER BY qs.total_worker_time DESC;";

        public static int Collect(MonitoredServer server, IEnumerable<byte[]> waitingHashes)
        {
            LastError = null;
            try
            {
                // Keys are built with Hex, so they compare ordinally with the Hex output for DMV
                // and repository rows. Null, wrong-length and all-zero hashes are dropped.
                HashSet<string> waitingHashSet = new HashSet<string>(
                    StringComparer.Ordinal);
                foreach (byte[] h in waitingHashes)
                {
                    if (h != null && h.Length == 8 && !IsAllZero(h))
                        waitingHashSet.Add(Hex(h));
                }
                // Returns before opening any connection when no usable hash remains.
                if (waitingHashSet.Count == 0)
                    return 0;

                DateTime nowUtc = DateTime.UtcNow;
                // Floored to the minute; for example, 08:15:42.3 becomes 08:15:00. All stats rows
                // of this call share it.
                DateTime intervalUtc = new DateTime(
                    nowUtc.Year, nowUtc.Month, nowUtc.Day,
                    nowUtc.Hour, nowUtc.Minute, 0, DateTimeKind.Utc);

                Dictionary<string, StatRow> stats =
                    new Dictionary<string, StatRow>(StringComparer.Ordinal);
                Dictionary<string, PlanRef> planRefs =
                    new Dictionary<string, PlanRef>(StringComparer.Ordinal);

                string targetConnStr = server.BuildTargetConnectionString(15);
                using (SqlConnection cn = new SqlConnection(targetConnStr))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(Step1Sql, cn))
                    {
                        cmd.CommandTimeout = 15;
                        cmd.Parameters.AddWithValue("@top", TopStatsRows);
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                byte[] sqlHash = r["query_hash"] as byte[];
                                byte[] planHash = r["query_plan_hash"] as byte[];
                                // Rows without an 8-byte query hash are skipped.
                                if (sqlHash == null || sqlHash.Length != 8) continue;

                                string sqlHex = Hex(sqlHash);
                                if (!waitingHashSet.Contains(sqlHex)) continue;

                                // A query hash can appear on several rows with different plans, so
                                // the loop adds to an existing StatRow instead of replacing it.
                                StatRow sr;
                                if (!stats.TryGetValue(sqlHex, out sr))
                                {
                                    sr = new StatRow { SqlHash = sqlHash };
                                    stats[sqlHex] = sr;
                                }
                                sr.ExecutionCount += Convert.ToInt64(r["execution_count"]);
                                // Each row is converted to milliseconds before summing, so
                                // truncation happens per row: two rows of 1500 microseconds add 1
                                // + 1 = 2 ms, not 3.
                                sr.TotalWorkerTimeMs += Convert.ToInt64(r["total_worker_time"]) / 1000;
                                sr.TotalElapsedTimeMs += Convert.ToInt64(r["total_elapsed_time"]) / 1000;
                                sr.TotalLogicalReads += Convert.ToInt64(r["total_logical_reads"]);

                                if (planHash != null && planHash.Length == 8)
                                {
                                    string planHex = Hex(planHash);
                                    // Rows arrive in descending worker time, so the handle kept is
                                    // from the costliest row for that plan hash.
                                    if (!planRefs.ContainsKey(planHex))
                                    {
                                        planRefs[planHex] = new PlanRef
                                        {
                                            PlanHash = planHash,
                                            SqlHash = sqlHash,
                                            PlanHandle = r["plan_handle"] as byte[]
                                        };
                                    }
                                }
                            }
                        }
                    }

                    // Plan retrieval: only hashes not already stored in the repository.
                    HashSet<string> knownPlanHashes = LoadKnownPlanHashes(server.ServerId);
                    List<PlanRow> newPlans = new List<PlanRow>();
                    int budget = NewPlanCap;
                    foreach (KeyValuePair<string, PlanRef> kv in planRefs)
                    {
                        // Known plans, rows without a handle and empty XML are skipped without
                        // spending the budget. Only a plan added to newPlans decrements it.
                        if (budget <= 0) break;
                        if (knownPlanHashes.Contains(kv.Key)) continue;
                        if (kv.Value.PlanHandle == null) continue;

                        // The stats reader is already disposed here, so this command can run on
                        // the same target connection. Running it while that reader was open would
                        // throw.
                        string xml = FetchPlanXml(cn, kv.Value.PlanHandle);
                        if (string.IsNullOrEmpty(xml)) continue;

                        PlanFindings findings = PlanAnalyzer.Analyze(xml);
                        newPlans.Add(new PlanRow
                        {
                            PlanHash = kv.Value.PlanHash,
                            SqlHash = kv.Value.SqlHash,
                            PlanXml = xml,
                            Findings = findings
                        });
                        budget--;
                    }

                    // Stats are written whenever a waiting query matched, even if no new plan was
                    // found. They go first, so a failure in UpsertPlans leaves them stored and the
                    // call returns -1.
                    if (stats.Count > 0)
                        UpsertStats(server.ServerId, intervalUtc, stats);

                    if (newPlans.Count > 0)
                        UpsertPlans(server.ServerId, newPlans);

                    // The count covers new plans only, so 0 can still mean stats were written.
                    return newPlans.Count;
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
                return -1;
            }
        }

        private static string FetchPlanXml(SqlConnection target, byte[] planHandle)
        {
            const string sql = "SELECT query_plan FROM sys.dm_exec_query_plan(@ph);";
            using (SqlCommand cmd = new SqlCommand(sql, target))
            {
                cmd.CommandTimeout = 15;
                cmd.Parameters.Add("@ph", SqlDbType.VarBinary, 64).Value = planHandle;
                object o = cmd.ExecuteScalar();
                // Returns null when the query yields no row or a NULL plan, which Collect treats
                // as nothing to store.
                return (o == null || o == DBNull.Value) ? null : Convert.ToString(o);
            }
        }

        private static HashSet<string> LoadKnownPlanHashes(long serverId)
        {
            // Each stored PlanHash is hex-encoded the same way as the planRefs keys, so Contains
            // compares like with like. This takes one repository round trip per call.
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT PlanHash FROM dbo.sqlp_wta_QueryPlans WHERE ServerId = @sid;", cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        set.Add(Hex((byte[])r["PlanHash"]));
                }
            }
            return set;
        }

        private static void UpsertStats(
            long serverId, DateTime intervalUtc, Dictionary<string, StatRow> stats)
        {
            DataTable tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("IntervalUtc", typeof(DateTime));
            tvp.Columns.Add("SqlHash", typeof(byte[]));
            tvp.Columns.Add("ExecutionCount", typeof(long));
            tvp.Columns.Add("TotalWorkerTimeMs", typeof(long));
            tvp.Columns.Add("TotalElapsedTimeMs", typeof(long));
            tvp.Columns.Add("TotalLogicalReads", typeof(long));

            foreach (StatRow sr in stats.Values)
            {
                tvp.Rows.Add(new object[] {
                    serverId, intervalUtc, sr.SqlHash,
                    sr.ExecutionCount, sr.TotalWorkerTimeMs,
                    sr.TotalElapsedTimeMs, sr.TotalLogicalReads });
            }

            ExecTvp("dbo.sqlp_wta_usp_UpsertQueryStats",
                "@Stats", "dbo.sqlp_wta_QueryStatsType", tvp);
        }

        private static void UpsertPlans(long serverId, List<PlanRow> plans)
        {
            // Values are filled positionally per row. A null XML, impact, DDL or token string
            // becomes DBNull.
            DataTable tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("PlanHash", typeof(byte[]));
            tvp.Columns.Add("SqlHash", typeof(byte[]));
            tvp.Columns.Add("PlanXml", typeof(string));
            tvp.Columns.Add("HasMissingIndex", typeof(bool));
            tvp.Columns.Add("MissingIndexImpact", typeof(decimal));
            tvp.Columns.Add("MissingIndexDdl", typeof(string));
            tvp.Columns.Add("HasImplicitConversion", typeof(bool));
            tvp.Columns.Add("HasScan", typeof(bool));
            tvp.Columns.Add("HasKeyLookup", typeof(bool));
            tvp.Columns.Add("HasSortSpill", typeof(bool));
            tvp.Columns.Add("Findings", typeof(string));

            foreach (PlanRow pr in plans)
            {
                PlanFindings f = pr.Findings;
                tvp.Rows.Add(new object[] {
                    serverId, pr.PlanHash, pr.SqlHash,
                    (object)pr.PlanXml ?? DBNull.Value,
                    f.HasMissingIndex,
                    (object)f.MissingIndexImpact ?? DBNull.Value,
                    (object)f.MissingIndexDdl ?? DBNull.Value,
                    f.HasImplicitConversion,
                    f.HasScan,
                    f.HasKeyLookup,
                    f.HasSortSpill,
                    (object)f.ToTokenString() ?? DBNull.Value });
            }

            ExecTvp("dbo.sqlp_wta_usp_UpsertQueryPlan",
                "@Plans", "dbo.sqlp_wta_QueryPlanType", tvp);
        }

        private static void ExecTvp(string proc, string paramName, string typeName, DataTable tvp)
        {
            // Each table goes over its own short-lived repository connection, separate from the
            // target connection Collect keeps open.
            using (SqlConnection cn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(proc, cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                SqlParameter p = cmd.Parameters.AddWithValue(paramName, tvp);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = typeName;
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static string RepositoryConnectionString
        {
            get
            {
                return System.Configuration.ConfigurationManager
                    .ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
            }
        }

        private static string Hex(byte[] b)
        {
            // BitConverter gives dash-separated uppercase pairs, so {0x1A, 0x2B} becomes "0x1A2B".
            return "0x" + BitConverter.ToString(b).Replace("-", string.Empty);
        }

        private static bool IsAllZero(byte[] b)
        {
            // An empty array counts as all zero; Collect checks for 8 bytes before calling it.
            for (int i = 0; i < b.Length; i++)
                if (b[i] != 0) return false;
            return true;
        }
    }
}
