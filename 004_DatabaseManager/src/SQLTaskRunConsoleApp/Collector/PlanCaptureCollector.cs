using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using SQLTaskRunConsoleApp.Shared;

namespace SQLTaskRunConsoleApp.Collector
{
    /// <summary>
    /// Captures an execution plan for any query an engine handler has recorded into the
    /// repository's <c>*_QueryText</c> table but hasn't been planned yet.
    ///
    /// Up to MaxPlansPerRun pending statements are picked per call and run through the engine's
    /// own EXPLAIN machinery (Npgsql for PostgreSQL, MySql.Data for MySQL's JSON, ODP.NET for
    /// Oracle's plan table). Other engines have nothing to capture here.
    ///
    /// Failures here are never fatal to the sweep: a statement that can't be planned is stored
    /// with its reason, and an unexpected failure is reported through LastError.
    /// </summary>
    public static class PlanCaptureCollector
    {
        /// <summary>Upper bound on how many not-yet-planned statements a single capture call
        /// may EXPLAIN -- keeps a very busy workload's first full capture bounded rather than
        /// trying to plan hundreds of statements.</summary>
        private const int MaxPlansPerRun = 25;

        /// <summary>Most-recent exception thrown inside Capture, if any (null when it returned
        /// normally), so a genuine failure is visible rather than silently looking like
        /// "0 plans captured".</summary>
        public static Exception LastError;
        // Caps how many plannable operations of one PostgreSQL statement text are EXPLAINed.
        private const int MaxPgStatementsPerCapture = 10;

        /// <summary>
        /// Capture plans for this one server. Returns the number of plans written (0 = nothing
        /// pending, or nothing captured), or -1 if something went wrong.
        /// </summary>
        public static int Capture(MonitoredServer server)
        {
            // Reset first so an exception from an earlier call isn't reported for this server.
            LastError = null;
            try {
                switch (server.EngineType)
                {
                    case "PostgreSQL": return CapturePostgres(server);
                    case "MySQL":      return CaptureMySql(server);
                    case "Oracle":     return CaptureOracle(server);
                    // Engines without a capture path report 0, like a server with nothing pending,
                    // not -1.
                    default:           return 0;
                }
            } catch (Exception ex) {
                // Any exception that escapes the engine method ends here. Plans gathered before it
                // are not stored, because each engine stores only at its end.
                LastError = ex;
                return -1;
            }
        }

        /// <summary>
        /// Read on every use. A missing "SQLPlanner_Compact_DB" entry gives a
        /// NullReferenceException, which Capture turns into -1.
        /// </summary>
        private static string RepositoryCs =>
            ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        /// <summary>Hashes + texts the handler already recorded for this server that don't have a
        /// plan row yet, most-recently-seen first -- used for the MySQL/Oracle
        /// _QueryText/_QueryPlans tables.</summary>
        private static List<PendingQuery> GetPending(long serverId, string textTable, string planTable)
        {
            var results = new List<PendingQuery>();
            // The anti-join means any existing plan row for the hash, whatever it holds, keeps the
            // statement off this list, so MySQL and Oracle statements are not retried here. TOP
            // caps the batch at MaxPlansPerRun, newest first.
            string sql =
                "SELECT TOP (" + MaxPlansPerRun + ") t.QueryHash, t.QueryText " +
                "FROM dbo." + textTable + " t " +
                "LEFT JOIN dbo." + planTable + " p " +
                "  ON p.ServerId = t.ServerId AND p.QueryHash = t.QueryHash " +
                "WHERE t.ServerId = @sid " +
                "  AND p.QueryHash IS NULL " +
                "  AND t.QueryText IS NOT NULL " +
                "ORDER BY t.LastSeenUtc DESC;";
            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cn.Open();
                using (var rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        results.Add(new PendingQuery { Hash = (byte[])rdr["QueryHash"], Text = rdr["QueryText"] as string });
            }
            return results;
        }

        /// <summary>Hashes + texts recorded for a PostgreSQL server that have no plan row yet,
        /// or whose plan row holds no plan, was last tried more than 30 minutes ago and the
        /// statement has been seen since. Never-tried statements come first, then
        /// most-recently-seen.</summary>
        private static List<PendingQuery> GetPendingPostgres(long serverId)
        {
            var results = new List<PendingQuery>();
            // A failed PostgreSQL capture (a plan row without PlanText) is retried only when the
            // statement was seen after that attempt and the attempt is over 30 minutes old.
            // Example: tried at 10:00 and seen again at 10:20, it becomes pending again after
            // 10:30.
            string sql =
                "SELECT TOP (" + MaxPlansPerRun + ") t.QueryHash, t.QueryText, t.DatabaseName " +
                "FROM dbo.sqlp_pgwait_QueryText t " +
                "LEFT JOIN dbo.sqlp_pgwait_QueryPlans p " +
                "  ON p.ServerId = t.ServerId AND p.QueryHash = t.QueryHash " +
                "WHERE t.ServerId = @sid " +
                "  AND t.QueryText IS NOT NULL " +
                "  AND ( p.QueryHash IS NULL " +
                "     OR ( p.PlanText IS NULL AND t.LastSeenUtc > p.LastSeenUtc " +
                "          AND p.LastSeenUtc < DATEADD(MINUTE, -30, GETUTCDATE()) ) ) " +
                "ORDER BY CASE WHEN p.QueryHash IS NULL THEN 0 ELSE 1 END, t.LastSeenUtc DESC;";
            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cmd.Parameters.AddWithValue("@sid", serverId);
                cn.Open();
                using (var rdr = cmd.ExecuteReader())
                    while (rdr.Read())
                        results.Add(new PendingQuery
                        {
                            Hash = (byte[])rdr["QueryHash"],
                            Text = rdr["QueryText"] as string,
                            // Empty = no database context recorded -- falls back to the
                            // connection's default database.
                            DatabaseName = rdr["DatabaseName"] as string
                        });
            }
            return results;
        }

        private static void StorePlans(long serverId, string proc, string typeName, List<CapturedPlan> plans)
        {
            if (plans.Count == 0) return;
            var tvp = new DataTable();
            tvp.Columns.Add("ServerId", typeof(long));
            tvp.Columns.Add("QueryHash", typeof(byte[]));
            tvp.Columns.Add("PlanFormat", typeof(string));
            tvp.Columns.Add("PlanText", typeof(string));
            tvp.Columns.Add("CaptureError", typeof(string));
            foreach (var p in plans)
                tvp.Rows.Add(serverId, p.Hash, p.Format, (object)p.PlanText ?? DBNull.Value, (object)p.Error ?? DBNull.Value);
            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure })
            {
                var p = cmd.Parameters.AddWithValue("@Plans", tvp);
                // Structured together with TypeName makes SqlClient send the DataTable as a
                // table-valued parameter of that user-defined type.
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = typeName;
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Whether EXPLAIN can take this text at all: a single-statement query or DML
        /// (wrapping several statements in one EXPLAIN would risk executing the later ones).</summary>
        private static bool IsExplainable(string sql)
        {
            // Only the leading keyword is checked, after trimming, so text that begins with a
            // comment or "(" is refused.
            if (string.IsNullOrEmpty(sql)) return false;
            if (IsMultiStatement(sql)) return false;
            string trimmed = sql.TrimStart().ToUpperInvariant();
            return trimmed.StartsWith("SELECT") || trimmed.StartsWith("WITH") ||
                   trimmed.StartsWith("PERFORM") || trimmed.StartsWith("INSERT") ||
                   trimmed.StartsWith("UPDATE") || trimmed.StartsWith("DELETE") ||
                   trimmed.StartsWith("MERGE");
        }

        /// <summary>True when the text contains more than one command -- a non-whitespace character
        /// after the first ";".</summary>
        private static bool IsMultiStatement(string sql)
        {
            // "SELECT 1;" counts as one statement and "SELECT 1; SELECT 2" as two.
            int first = sql.IndexOf(';');
            if (first < 0) return false;
            return !string.IsNullOrWhiteSpace(sql.Substring(first + 1));
        }

        /// <summary>Refusal reason for a statement IsExplainable rejected.</summary>
        private static string NotExplainableReason(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return "Empty statement.";
            if (IsMultiStatement(sql))
                return "Multi-statement batch (contains more than one command); cannot safely " +
                    "generate a single plan without risking executing the later statements.";
            string up = sql.TrimStart().ToUpperInvariant();
            // "DO$" catches DO$$ written without a space.
            if (up.StartsWith("DO ") || up.StartsWith("DO$") || up.StartsWith("BEGIN"))
                return "Anonymous PL/pgSQL block (DO/BEGIN) has no single execution plan. " +
                    "Individual SELECTs inside it are captured separately.";
            if (up.StartsWith("SET ") || up.StartsWith("SHOW "))
                return "Session/utility command; no execution plan.";
            return "Statement type is not plannable.";
        }

        /// <summary>
        /// True for "SELECT ... INTO <var>" (MySQL), which stores into a stored-routine-local
        /// variable rather than producing a tabular result -- an EXPLAIN of just this one
        /// statement can't see that variable.
        /// </summary>
        private static bool IsMySqlSelectIntoVariable(string sql)
        {
            return !string.IsNullOrEmpty(sql) && MySqlSelectIntoVariableRegex.IsMatch(sql);
        }

        private static readonly Regex MySqlSelectIntoVariableRegex = new Regex(
            @"^\s*SELECT\b.*?\bINTO\s+@?[A-Za-z_][A-Za-z0-9_]*",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Opening $$ or $tag$ of a dollar-quoted body, anchored at the scan position.
        private static readonly Regex PgDollarTagRegex = new Regex(
            @"\G\$(?:[A-Za-z_][A-Za-z0-9_]*)?\$");

        private static int CapturePostgres(MonitoredServer server)
        {
            var pending = GetPendingPostgres(server.ServerId);
            if (pending.Count == 0) return 0;
            var plans = new List<CapturedPlan>();
            // One connection per recorded database; statements without a database context
            // use the connection's default one.
            var byDatabase = new Dictionary<string, List<PendingQuery>>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in pending)
            {
                // Null and empty database names share the "" bucket. The dictionary ignores case,
                // so "Sales" and "sales" share one connection.
                string key = string.IsNullOrEmpty(q.DatabaseName) ? "" : q.DatabaseName;
                List<PendingQuery> bucket;
                if (!byDatabase.TryGetValue(key, out bucket))
                    byDatabase[key] = bucket = new List<PendingQuery>();
                bucket.Add(q);
            }
            foreach (var group in byDatabase)
            {
                // "" goes back to null so the connection string builder falls back to the server
                // default.
                string dbName = group.Key.Length == 0 ? null : group.Key;
                NpgsqlConnection cn = null;
                try
                {
                    cn = new NpgsqlConnection(server.BuildPostgresConnectionString(MaxPgStatementsPerCapture, dbName));
                    cn.Open();
                }
                catch (Exception ex)
                {
                    // Fail these statements and move on rather than aborting -- one unreachable
                    // database must not take a server's other databases down with it.
                    string name = dbName ?? server.DefaultDatabase ?? "postgres";
                    foreach (var q in group.Value)
                        plans.Add(new CapturedPlan { Hash = q.Hash, Format = "pgjson",
                            Error = Trunc("Could not connect to database '" + name + "': " + ex.Message, 400) });
                    // The constructor may have succeeded before Open failed, and the using below
                    // is skipped, so the connection is disposed here.
                    if (cn != null) cn.Dispose();
                    continue;
                }
                using (cn)
                {
                    foreach (var q in group.Value)
                        plans.Add(CapturePostgresPlan(cn, q));
                }
            }
            // Rows are stored once, after every database. If an exception escapes before this
            // point, nothing from this call is stored and Capture returns -1.
            StorePlans(server.ServerId, "dbo.sqlp_pgwait_usp_UpsertQueryPlan", "dbo.sqlp_pgwait_QueryPlanType", plans);
            // The count includes error-only rows, so it is the number of rows written, not the
            // number of successful plans.
            return plans.Count;
        }

        // Leading EXPLAIN / EXPLAIN (options...) / EXPLAIN ANALYZE VERBOSE prefix, stripped before
        // the statement is planned again.
        private static readonly Regex PgExplainPrefixRegex = new Regex(
            @"^EXPLAIN\b\s*" +
            @"(?:\((?:[^()]|\([^()]*\))*\)\s*" +
            @"|(?:(?:ANALYZE|ANALYSE|VERBOSE)\b\s*)*)",
            RegexOptions.IgnoreCase);

        // CREATE [OR REPLACE] [GLOBAL|LOCAL] [TEMP|TEMPORARY|UNLOGGED] [MATERIALIZED] VIEW|TABLE ...
        // AS <SELECT|WITH|VALUES|TABLE>. The lazy gap skips CREATE VIEW's optional column list and
        // option list (WITH (security_barrier = true)).
        private static readonly Regex PgCreateAsRegex = new Regex(
            @"^CREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:GLOBAL|LOCAL)\s+)?" +
            @"(?:(?:TEMP|TEMPORARY|UNLOGGED|RECURSIVE)\s+)*" +
            @"(?:MATERIALIZED\s+VIEW|VIEW|TABLE)\b[\s\S]*?\bAS\s+(?=(?:SELECT|WITH|VALUES|TABLE)\b)",
            RegexOptions.IgnoreCase);

        // DECLARE name [BINARY] [ASENSITIVE|INSENSITIVE] [[NO] SCROLL] CURSOR [WITH|WITHOUT HOLD]
        // FOR <SELECT|WITH|VALUES|TABLE>.
        private static readonly Regex PgDeclareCursorRegex = new Regex(
            @"^DECLARE\s+[\s\S]*?\bCURSOR\b[\s\S]*?" +
            @"\bFOR\s+(?=(?:SELECT|WITH|VALUES|TABLE)\b)",
            RegexOptions.IgnoreCase);

        // Single trailing WITH [NO] DATA / WITH [CASCADED|LOCAL] CHECK OPTION clause, which is not
        // part of the body query.
        private static readonly Regex PgTrailingClauseRegex = new Regex(
            @"(?:\s+WITH\s+(?:NO\s+)?DATA|\s+WITH\s+(?:CASCADED\s+|LOCAL\s+)?CHECK\s+OPTION)\s*$",
            RegexOptions.IgnoreCase);

        // SET [SESSION|LOCAL] name {= | TO} value -- an ordinary session parameter, replayed under
        // SET LOCAL inside the capture transaction.
        static readonly Regex PgSettingRegex = new Regex(
            @"^SET\s+(?:SESSION\s+|LOCAL\s+)?([A-Za-z_][A-Za-z0-9_.]*)\s*(?:=|\s+TO\s+)\s*([\s\S]+?)\s*$",
            RegexOptions.IgnoreCase);

        // Conservative GUC value shapes (quoted literals, identifiers, numbers and comma-lists
        // thereof); anything fancier is simply not replayed.
        static readonly Regex PgSettingValueRegex = new Regex(
            @"^(?:'(?:[^']|'')*'|[A-Za-z0-9_.+\-]+)(?:\s*,\s*(?:'(?:[^']|'')*'|[A-Za-z0-9_.+\-]+))*$");

        // Placeholder numbers in a statement's own text.
        static readonly Regex PgParamRegex = new Regex(@"\$(\d+)\b");

        static readonly Regex PgTotalCostRegex = new Regex(@"""Total Cost""\s*:\s*([0-9.eE+\-]+)");

        // Settings that are never replayed: authorization changes and timeouts that could abort
        // the capture transaction.
        static readonly HashSet<string> PgUnsafeSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "role", "session_authorization", "session_replication_role",
            "statement_timeout", "lock_timeout", "idle_in_transaction_session_timeout",
            "idle_session_timeout", "transaction_timeout"
        };

        /// <summary>Result of normalizing one observed statement: session settings recorded with it
        /// (replayed under SET LOCAL), the operations to plan, and the reason when there are
        /// none.</summary>
        private sealed class PgPlanRequest
        {
            /// <summary>
            /// Operations are kept in text order. NoPlanReason is set only when Plannable ends up
            /// empty.
            /// </summary>
            public readonly List<string> Plannable = new List<string>();
            public readonly List<KeyValuePair<string, string>> Settings = new List<KeyValuePair<string, string>>();
            public string NoPlanReason;
        }

        /// <summary>
        /// Per-statement capture on the database's already-open connection: the recorded settings
        /// are replayed under SET LOCAL and every plannable operation is EXPLAINed inside a
        /// transaction that is rolled back at the end, keeping the plan with the highest total
        /// cost.
        /// </summary>
        private static CapturedPlan CapturePostgresPlan(NpgsqlConnection cn, PendingQuery q)
        {
            var captured = new CapturedPlan { Hash = q.Hash, Format = "pgjson" };
            PgPlanRequest request;
            // A parser exception becomes this statement's stored reason instead of ending the loop
            // over the database's statements.
            try { request = PreparePostgresPlan(q.Text); }
            catch (Exception ex)
            {
                captured.Error = Trunc("Could not parse the statement text: " + ex.Message, 400);
                return captured;
            }
            if (request.Plannable.Count == 0)
            {
                captured.Error = Trunc(request.NoPlanReason, 400);
                return captured;
            }
            string lastError = null;
            // Starts below zero so the first plan is kept even when its cost is 0 or couldn't be
            // read, because PgPlanTotalCost returns 0 in that case.
            double bestCost = -1;
            try
            {
                if (cn.State != ConnectionState.Open)
                    cn.Open();
                // The transaction scopes SET LOCAL and the savepoints. The final rollback discards
                // the settings, and plain EXPLAIN doesn't run the statement.
                using (var tx = cn.BeginTransaction())
                {
                    try
                    {
                        // Setting errors are ignored; the savepoint discards just the rejected
                        // setting.
                        foreach (var setting in request.Settings)
                            RunPgSavepointed(cn, tx, "SET LOCAL " + setting.Key + " = " + setting.Value, 0);
                        int planned = 0;
                        foreach (var stmt in request.Plannable)
                        {
                            // The post-increment stops after MaxPgStatementsPerCapture operations,
                            // failed ones included. With 12 operations only the first 10 are
                            // tried.
                            if (planned++ >= MaxPgStatementsPerCapture) break;
                            string err;
                            string plan = ExplainPostgres(cn, tx, stmt, out err);
                            if (plan == null)
                            {
                                // Only the first failure is kept for the reason.
                                if (lastError == null) lastError = err;
                                continue;
                            }
                            // The plan table holds one plan per statement, so keep the
                            // highest-cost operation's plan.
                            double cost = PgPlanTotalCost(plan);
                            // The comparison is strict, so on equal cost the earlier operation's
                            // plan stays.
                            if (cost > bestCost) { bestCost = cost; captured.PlanText = plan; }
                        }
                    }
                    finally
                    {
                        // Explicitly undo everything -- inside a try so an already-aborted
                        // transaction can't skip the rollback.
                        try { tx.Rollback(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when reopening, BeginTransaction or a savepoint call fails. An earlier
                // EXPLAIN error takes precedence.
                if (lastError == null) lastError = ex.Message;
            }
            // Error is set only when no operation produced a plan, so failures next to a kept plan
            // leave no trace.
            if (captured.PlanText == null)
                captured.Error = Trunc(DescribePgPlanFailure(lastError, q), 400);
            return captured;
        }

        /// <summary>EXPLAIN one normalized operation. First try: plain plan-only EXPLAIN. When that
        /// is refused because the statement carries unbound parameters, retry with
        /// EXPLAIN (GENERIC_PLAN), which PostgreSQL 16+ supports.</summary>
        private static string ExplainPostgres(NpgsqlConnection cn, NpgsqlTransaction tx, string stmt, out string error)
        {
            string plan = RunPgSavepointed(cn, tx, "EXPLAIN (FORMAT JSON, VERBOSE, COSTS ON) " + stmt, 0, out error);
            // A null plan with no error means the EXPLAIN ran but returned nothing, and then there
            // is no retry.
            if (plan != null || error == null) return plan;
            // The highest $n decides how many parameters are bound: "$1 ... $3" binds three even
            // if $2 never appears.
            int maxParam = 0;
            foreach (Match m in PgParamRegex.Matches(stmt))
            {
                int n;
                if (int.TryParse(m.Groups[1].Value, out n) && n > maxParam) maxParam = n;
            }
            // Npgsql puts the SQLSTATE at the start of a server error message, so codes are
            // matched in the text; the word "parameter" covers messages without one.
            bool paramRefusal = error.IndexOf("08P01", StringComparison.Ordinal) >= 0
                             || error.IndexOf("42P02", StringComparison.Ordinal) >= 0
                             || error.IndexOf("parameter", StringComparison.OrdinalIgnoreCase) >= 0;
            // Without placeholders, or without a parameter refusal, the first error stands.
            if (maxParam == 0 || !paramRefusal) return null;
            // One NULL value is bound per placeholder number, so the parameter count lines up with
            // the highest $n.
            plan = RunPgSavepointed(cn, tx, "EXPLAIN (GENERIC_PLAN, FORMAT JSON, VERBOSE, COSTS ON) " + stmt, maxParam, out string genericError);
            if (plan != null) { error = null; return plan; }
            // Servers before 16 reject the GENERIC_PLAN option itself, and that message is swapped
            // for a readable reason; any other failure is kept as it is.
            error = genericError != null && genericError.IndexOf("GENERIC_PLAN", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Parameterized statement ($1, $2, ...) captured without its values; planning it needs "
                  + "PostgreSQL 16 or later (EXPLAIN GENERIC_PLAN)."
                : genericError;
            return null;
        }

        private static void RunPgSavepointed(NpgsqlConnection cn, NpgsqlTransaction tx, string sql, int nullParameters)
            => RunPgSavepointed(cn, tx, sql, nullParameters, out _);

        private static string RunPgSavepointed(NpgsqlConnection cn, NpgsqlTransaction tx, string sql, int nullParameters, out string error)
        {
            error = null;
            // Each command runs under its own savepoint because in PostgreSQL one failed command
            // aborts the whole transaction. Rolling back to sqlp_plan keeps the transaction
            // usable, so a rejected setting or EXPLAIN doesn't stop the remaining operations of
            // this statement.
            tx.Save("sqlp_plan");
            try
            {
                using (var cmd = new NpgsqlCommand(sql, cn, tx))
                {
                    // Each command gets eight seconds. A timeout comes back as an ordinary error
                    // and is rolled back to the savepoint.
                    cmd.CommandTimeout = 8;
                    for (int i = 0; i < nullParameters; i++)
                        cmd.Parameters.Add(new NpgsqlParameter { Value = DBNull.Value });
                    object scalar = cmd.ExecuteScalar();
                    tx.Release("sqlp_plan");
                    // EXPLAIN (FORMAT JSON) returns one row with one column, read here as text.
                    // SET LOCAL returns no row, which gives null.
                    return scalar == null || scalar == DBNull.Value ? null : scalar.ToString();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // A rollback failure is swallowed. If the connection is gone, the next Save throws
                // and CapturePostgresPlan's outer catch records it.
                try { tx.Rollback("sqlp_plan"); } catch { }
                return null;
            }
        }

        /// <summary>The root plan node's total cost (the first "Total Cost" in the JSON output),
        /// used to pick the most expensive plan among a statement's operations.</summary>
        private static double PgPlanTotalCost(string planJson)
        {
            var m = PgTotalCostRegex.Match(planJson ?? "");
            double value;
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value : 0;
        }

        /// <summary>Readable explanation for a statement that produced no plan.</summary>
        private static string DescribePgPlanFailure(string error, PendingQuery q)
        {
            if (string.IsNullOrEmpty(error))
                return "PostgreSQL returned no plan for this statement.";
            string text = q.Text ?? "";
            // SQLSTATE 42601 at "end of input" on a long text points to truncation. The threshold
            // sits below 1024 because the server limit counts bytes while Length counts UTF-16
            // characters, and a 1024-byte cut containing multibyte characters is fewer than 1024
            // characters.
            if (error.IndexOf("42601", StringComparison.Ordinal) >= 0
                && error.IndexOf("end of input", StringComparison.OrdinalIgnoreCase) >= 0
                && text.Length >= 1000)
                return "Statement text looks truncated by PostgreSQL (pg_stat_activity keeps only " +
                    "track_activity_query_size bytes, default 1024), so it cannot be planned. Raise " +
                    "track_activity_query_size (server restart required) to capture full statements.";
            if (error.IndexOf("42P01", StringComparison.Ordinal) >= 0)
                return error + " -- the object was not found in database '" + (q.DatabaseName ?? "(server default)") +
                    "' when the plan was captured; it may be created or dropped by the same script.";
            return error;
        }

        /// <summary>
        /// Normalizes one observed PostgreSQL text into its plannable operations: EXPLAIN prefixes
        /// are stripped, safe SET commands become settings, other session commands are dropped and
        /// everything else is reduced to its plannable form where one exists.
        /// </summary>
        private static PgPlanRequest PreparePostgresPlan(string text)
        {
            var request = new PgPlanRequest();
            if (string.IsNullOrWhiteSpace(text))
            {
                request.NoPlanReason = "Empty statement.";
                return request;
            }
            string trimmed = text.TrimStart();
            if (trimmed.StartsWith("autovacuum:", StringComparison.OrdinalIgnoreCase))
            {
                request.NoPlanReason = "Autovacuum background worker (" + trimmed.Substring("autovacuum:".Length).Trim() +
                    "). This is PostgreSQL's automatic table maintenance, not a client query, so no execution plan " +
                    "exists. If its I/O competes with the workload, tune autovacuum_vacuum_cost_delay / " +
                    "autovacuum_vacuum_cost_limit or the table's autovacuum thresholds.";
                return request;
            }
            string firstUnplannable = null;
            foreach (string statement in SplitPgStatements(text))
            {
                // Only the first leading prefix is removed (count 1). A recorded EXPLAIN ANALYZE
                // is therefore planned with a plain EXPLAIN and not executed, and no EXPLAIN
                // EXPLAIN is ever sent.
                string stmt = PgExplainPrefixRegex.Replace(statement, "", 1).Trim();
                if (stmt.Length == 0) continue;
                // SET must be tested before IsPgSessionCommand, which also lists SET and would
                // drop it without replaying it. Forms without "=" or "TO", such as SET TIME ZONE
                // 'UTC', don't match here and are dropped as session commands.
                Match setting = PgSettingRegex.Match(stmt);
                if (setting.Success)
                {
                    string name = setting.Groups[1].Value;
                    string value = setting.Groups[2].Value.Trim();
                    // The value is spliced into SET LOCAL text, so only names outside
                    // PgUnsafeSettings with values in the shapes PgSettingValueRegex allows are
                    // kept. Others are dropped without making the statement unplannable.
                    if (!PgUnsafeSettings.Contains(name) && PgSettingValueRegex.IsMatch(value))
                        request.Settings.Add(new KeyValuePair<string, string>(name, value));
                    continue;
                }
                if (IsPgSessionCommand(stmt)) continue;
                string plannable = ToPgPlannable(stmt);
                if (plannable != null)
                    request.Plannable.Add(plannable);
                else if (firstUnplannable == null)
                    firstUnplannable = stmt;
            }
            // A reason is recorded only when nothing is plannable; unplannable statements next to
            // plannable ones are ignored.
            if (request.Plannable.Count == 0)
                request.NoPlanReason = firstUnplannable == null
                    ? "Session/utility commands only (SET / RESET / SHOW / transaction control); no execution plan."
                    : PgNoPlanReason(firstUnplannable);
            return request;
        }

        // Statement starters that end a line comment on a flattened (single-line) text.
        private static readonly Regex PgFlattenedCommentEndRegex = new Regex(
            @"--|(?<![A-Za-z0-9_])" +
            @"(?:SELECT|WITH|INSERT|UPDATE|DELETE|MERGE|VALUES|TABLE|CREATE|ALTER|DROP|TRUNCATE|" +
            @"SET|RESET|SHOW|EXPLAIN|DO|CALL|BEGIN|COMMIT|GRANT|REVOKE|DECLARE|PERFORM|VACUUM|ANALYZE|COPY)" +
            @"(?![A-Za-z0-9_])");

        /// <summary>Splits observed PostgreSQL text into top-level statements, honoring ";"
        /// terminators inside quoted strings, comments and $tag$ dollar-quoted bodies (function/DO
        /// sources carry their own semicolons).</summary>
        private static List<string> SplitPgStatements(string sql)
        {
            var statements = new List<string>();
            var sb = new StringBuilder();
            int i = 0, n = sql.Length;
            // Multi-line scripts end line comments at the newline; flattened one-line texts get the
            // statement-start-aware comment termination.
            bool flattened = sql.IndexOf('\n') < 0;
            while (i < n)
            {
                char c = sql[i];
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    i = SkipPgLineComment(sql, i, flattened);
                    sb.Append(' ');
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    // Block comments nest in PostgreSQL, so depth is tracked. An unclosed comment
                    // runs to the end of the text.
                    int depth = 1;
                    i += 2;
                    while (i < n && depth > 0)
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    }
                    sb.Append(' ');
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    // C-style escape sequences (\' \" ...) only exist behind an E prefix;
                    // everywhere else a backslash is plain data.
                    bool escapes = c == '\'' && i > 0 && (sql[i - 1] == 'E' || sql[i - 1] == 'e')
                        && (i == 1 || (!char.IsLetterOrDigit(sql[i - 2]) && sql[i - 2] != '_'));
                    sb.Append(c);
                    i++;
                    // An unterminated literal runs to the end of the text, so everything after it
                    // stays in one statement.
                    while (i < n)
                    {
                        char q = sql[i];
                        sb.Append(q);
                        // The escaped character is copied together with its backslash so that \'
                        // doesn't end the string.
                        if (escapes && q == '\\' && i + 1 < n) { sb.Append(sql[i + 1]); i += 2; continue; }
                        if (q == c)
                        {
                            // '' / "" doubled quotes are escapes, not terminators
                            if (i + 1 < n && sql[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                    continue;
                }
                if (c == '$')
                {
                    // \G pins the match to position i, and a tag must start with a letter or
                    // underscore, so a placeholder such as $1 doesn't open a dollar-quoted body.
                    var tag = PgDollarTagRegex.Match(sql, i);
                    if (tag.Success)
                    {
                        // The body ends only at the identical tag: in $fn$ ... $$ ... $fn$ the
                        // inner $$ doesn't close it. With no closing tag, the rest of the text
                        // becomes body.
                        int close = sql.IndexOf(tag.Value, i + tag.Length, StringComparison.Ordinal);
                        int bodyEnd = close < 0 ? n : close + tag.Length;
                        // The body is copied verbatim, including its own semicolons.
                        sb.Append(sql, i, bodyEnd - i);
                        i = bodyEnd;
                        continue;
                    }
                }
                if (c == ';')
                {
                    AddPgStatement(statements, sb);
                    i++;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            AddPgStatement(statements, sb);
            return statements;
        }

        /// <summary>
        /// End of a line comment starting at <paramref name="start"/>. When the text still contains
        /// a newline, the line's end decides; on flattened single-line texts the comment ends at the
        /// next comment or the next word that starts a statement, so that statement isn't swallowed.
        /// </summary>
        private static int SkipPgLineComment(string sql, int start, bool flattened)
        {
            int i = start + 2;
            if (!flattened)
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                return i;
            }
            // The lookarounds stop a keyword inside an identifier from ending the comment, so
            // "offset" doesn't match SET. The regex is case-sensitive, so only upper-case keywords
            // end it. Example: "-- note SELECT 1" ends before SELECT, which keeps "SELECT 1".
            Match end = PgFlattenedCommentEndRegex.Match(sql, i);
            // With no statement start after the comment, the rest of the text is comment.
            if (!end.Success)
                return sql.Length;
            return end.Index;
        }

        /// <summary>Adds the buffered statement, if not blank, and clears the buffer.</summary>
        private static void AddPgStatement(List<string> statements, StringBuilder sb)
        {
            string trimmed = sb.ToString().Trim();
            if (trimmed.Length > 0) statements.Add(trimmed);
            sb.Clear();
        }

        /// <summary>The first <paramref name="count"/> words of a statement, upper-cased.</summary>
        private static string PgLeadingWords(string stmt, int count)
        {
            // "(" separates words, so "SELECT(1)" yields SELECT. The upper-casing makes the
            // keyword lookups case-insensitive in effect.
            string[] words = stmt.Split(new char[] { ' ', '\t', '\r', '\n', '(' },
                StringSplitOptions.RemoveEmptyEntries);
            int take = Math.Min(count, words.Length);
            return take == 0 ? "" : string.Join(" ", words, 0, take).ToUpperInvariant();
        }

        // Session and transaction-control commands, skipped when normalizing.
        private static readonly HashSet<string> PgSessionCommands = new HashSet<string>(StringComparer.Ordinal)
        {
            "SET", "RESET", "SHOW", "DISCARD", "BEGIN", "START", "COMMIT", "END", "ROLLBACK", "ABORT",
            "SAVEPOINT", "RELEASE", "LISTEN", "UNLISTEN", "NOTIFY", "DEALLOCATE"
        };

        private static bool IsPgSessionCommand(string stmt) =>
            PgSessionCommands.Contains(PgLeadingWords(stmt, 1));

        /// <summary>The plannable form of one normalized statement, or null for commands EXPLAIN
        /// refuses: PERFORM becomes SELECT, and CREATE ... AS / DECLARE ... CURSOR FOR are reduced
        /// to their body query.</summary>
        private static string ToPgPlannable(string stmt)
        {
            switch (PgLeadingWords(stmt, 1))
            {
                case "SELECT":
                case "WITH":
                case "VALUES":
                case "TABLE":
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                case "MERGE":
                    return stmt;
                case "PERFORM":
                    // stmt is already trimmed and its first word is PERFORM in some letter case,
                    // so its first seven characters are replaced: "perform f(1)" becomes "SELECT
                    // f(1)".
                    return "SELECT" + stmt.TrimStart().Substring("PERFORM".Length);
                default:
                    // CREATE TABLE AS / [MATERIALIZED] VIEW and cursor declarations keep their
                    // body query; everything else stays a utility command EXPLAIN refuses.
                    Match ctas = PgCreateAsRegex.Match(stmt);
                    if (!ctas.Success)
                        ctas = PgDeclareCursorRegex.Match(stmt);
                    if (!ctas.Success)
                        return null;
                    // A trailing WITH NO DATA or WITH CHECK OPTION isn't part of the query:
                    // "CREATE TABLE t AS SELECT 1 WITH NO DATA" plans "SELECT 1".
                    string body = PgTrailingClauseRegex.Replace(stmt.Substring(ctas.Length), "").Trim();
                    return body.Length > 0 ? body : null;
            }
        }

        /// <summary>Reason stored for a PostgreSQL statement that has no plannable form.</summary>
        private static string PgNoPlanReason(string stmt)
        {
            string verb = PgLeadingWords(stmt, 1);
            switch (verb)
            {
                case "DO":
                    return "Anonymous PL/pgSQL block (DO) has no single execution plan. " +
                        "Individual SELECTs inside it are captured separately.";
                case "CALL":
                    return "Procedure call (CALL); PostgreSQL has no execution plan for the call itself. " +
                        "Statements the procedure runs are captured separately when they appear in wait samples.";
                case "EXECUTE":
                    return "EXECUTE of a prepared statement; its query text is not part of the captured " +
                        "statement, so it cannot be planned.";
                case "CREATE":
                case "ALTER":
                case "DROP":
                case "TRUNCATE":
                case "GRANT":
                case "REVOKE":
                case "COMMENT":
                case "REINDEX":
                case "CLUSTER":
                case "VACUUM":
                case "ANALYZE":
                case "ANALYSE":
                case "REFRESH":
                case "COPY":
                case "SECURITY":
                case "IMPORT":
                case "LOCK":
                case "CHECKPOINT":
                    return "DDL/maintenance command (" + PgLeadingWords(stmt, 2) +
                        "); PostgreSQL does not produce an execution plan for it.";
                default:
                    return "Statement type (" + verb + ") is not plannable.";
            }
        }

        private static int CaptureMySql(MonitoredServer server)
        {
            var pending = GetPending(server.ServerId, "sqlp_mywait_QueryText", "sqlp_mywait_QueryPlans");
            if (pending.Count == 0) return 0;
            var plans = new List<CapturedPlan>();
            string connectionString = server.BuildMySqlConnectionString(MaxPgStatementsPerCapture);
            foreach (var q in pending)
            {
                var captured = new CapturedPlan { Hash = q.Hash, Format = "myjson" };
                // Tested before IsExplainable, which would accept these because they start with
                // SELECT.
                if (IsMySqlSelectIntoVariable(q.Text))
                {
                    captured.Error = "References a stored-routine-local variable (SELECT ... INTO ...); " +
                        "not independently explainable outside that routine.";
                    plans.Add(captured);
                    continue;
                }
                if (!IsExplainable(q.Text))
                {
                    captured.Error = NotExplainableReason(q.Text);
                    plans.Add(captured);
                    continue;
                }
                try
                {
                    // A fresh connection per statement keeps one statement's failure or session
                    // state from carrying over to the next.
                    using (var cn = new MySqlConnection(connectionString))
                    {
                        cn.Open();
                        using (var setNames = new MySqlCommand("SET NAMES utf8mb4 COLLATE utf8mb4_general_ci", cn))
                            setNames.ExecuteNonQuery();
                        using (var explain = new MySqlCommand("EXPLAIN FORMAT=JSON " + q.Text, cn))
                        {
                            explain.CommandTimeout = 8;
                            object scalar = explain.ExecuteScalar();
                            captured.PlanText = scalar == null ? null : scalar.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (string.IsNullOrEmpty(captured.PlanText))
                    {
                        var mysqlError = ex as MySqlException;
                        // Error 1054 (unknown column) is reported as a likely reference to a
                        // routine-local variable.
                        if (mysqlError != null && mysqlError.Number == 1054)
                            captured.Error = "Could not generate a plan: this statement was captured from inside a " +
                                "stored routine and appears to reference one of its local variables, which don't " +
                                "exist outside that routine's execution context.";
                        else
                            captured.Error = Trunc(ex.Message, 400);
                    }
                }
                // Every pending statement gets a row, holding either a plan or a reason.
                plans.Add(captured);
            }
            StorePlans(server.ServerId, "dbo.sqlp_mywait_usp_UpsertQueryPlan", "dbo.sqlp_mywait_QueryPlanType", plans);
            return plans.Count;
        }

        private static int CaptureOracle(MonitoredServer server)
        {
            var pending = GetPending(server.ServerId, "sqlp_orwait_QueryText", "sqlp_orwait_QueryPlans");
            if (pending.Count == 0) return 0;
            var plans = new List<CapturedPlan>();
            // One connection serves all statements. If it can't open, the exception reaches
            // Capture and nothing is stored.
            using (var cn = new OracleConnection(server.BuildOracleConnectionString(MaxPgStatementsPerCapture)))
            {
                cn.Open();
                foreach (var q in pending)
                {
                    var captured = new CapturedPlan { Hash = q.Hash, Format = "orjson" };
                    if (!IsExplainable(q.Text))
                    {
                        captured.Error = NotExplainableReason(q.Text);
                        plans.Add(captured);
                        continue;
                    }
                    try
                    {
                        // The id comes from the first four bytes of the hash and tags this
                        // statement's rows in plan_table for reading and deleting. On a
                        // little-endian machine, bytes 07 00 00 00 give "SQP7". A hash shorter
                        // than four bytes throws here and is stored as an error.
                        string statementId = "SQP" + Math.Abs(BitConverter.ToInt32(q.Hash, 0)).ToString();
                        using (var explain = new OracleCommand("EXPLAIN PLAN SET STATEMENT_ID = '" + statementId + "' FOR " + q.Text, cn))
                        {
                            explain.CommandTimeout = 8;
                            explain.ExecuteNonQuery();
                        }
                        captured.PlanText = SerializeOraclePlan(cn, statementId);
                        // The rows are removed after reading, so a later capture under the same id
                        // doesn't find them mixed with its own.
                        using (var cleanup = new OracleCommand("DELETE FROM plan_table WHERE statement_id = '" + statementId + "'", cn))
                            cleanup.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        captured.Error = Trunc(ex.Message, 400);
                    }
                    plans.Add(captured);
                }
            }
            StorePlans(server.ServerId, "dbo.sqlp_orwait_usp_UpsertQueryPlan", "dbo.sqlp_orwait_QueryPlanType", plans);
            return plans.Count;
        }

        /// <summary>Reads one statement's rows from plan_table as a JSON array of plan nodes.</summary>
        private static string SerializeOraclePlan(OracleConnection cn, string stmtId)
        {
            // No rows yields "[]". Rows come in id order, and "parent" links each node to its
            // parent's id.
            var json = new StringBuilder("[");
            bool first = true;
            using (var cmd = new OracleCommand(
                "SELECT id, parent_id, operation, options, object_name, object_type, " +
                "       cardinality, cost, bytes, access_predicates, filter_predicates " +
                "FROM plan_table WHERE statement_id = :sid ORDER BY id", cn))
            {
                // ODP.NET binds parameters by position unless BindByName is set.
                cmd.BindByName = true;
                cmd.Parameters.Add("sid", stmtId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!first) json.Append(",");
                        first = false;
                        json.Append("{")
                            .Append("\"id\":").Append(JNum(rdr, 0)).Append(",")
                            .Append("\"parent\":").Append(JNum(rdr, 1)).Append(",")
                            .Append("\"op\":").Append(JStr(rdr, 2)).Append(",")
                            .Append("\"opt\":").Append(JStr(rdr, 3)).Append(",")
                            .Append("\"object\":").Append(JStr(rdr, 4)).Append(",")
                            .Append("\"objtype\":").Append(JStr(rdr, 5)).Append(",")
                            .Append("\"rows\":").Append(JNum(rdr, 6)).Append(",")
                            .Append("\"cost\":").Append(JNum(rdr, 7)).Append(",")
                            .Append("\"bytes\":").Append(JNum(rdr, 8)).Append(",")
                            .Append("\"access\":").Append(JStr(rdr, 9)).Append(",")
                            .Append("\"filter\":").Append(JStr(rdr, 10))
                            .Append("}");
                    }
                }
            }
            json.Append("]");
            return json.ToString();
        }

        private static string JStr(OracleDataReader r, int i)
        {
            if (r.IsDBNull(i)) return "null";
            string value = Convert.ToString(r.GetValue(i));
            // Backslashes are escaped first so the ones added for quotes aren't doubled. CR and LF
            // become spaces.
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        private static string JNum(OracleDataReader r, int i)
        {
            if (r.IsDBNull(i)) return "null";
            // Invariant culture keeps "." as the decimal separator, so 12.5 stays "12.5" on any
            // locale.
            return Convert.ToString(Convert.ToDecimal(r.GetValue(i)), CultureInfo.InvariantCulture);
        }

        private static string Trunc(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Length counts UTF-16 characters, so a 450-character message keeps its first 400.
            // Null and empty pass through unchanged.
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// DatabaseName is filled only by GetPendingPostgres.
        /// </summary>
        private sealed class PendingQuery
        {
            public byte[] Hash;
            public string Text;
            public string DatabaseName;
        }

        /// <summary>
        /// Format tags the JSON shape of PlanText: pgjson, myjson or orjson.
        /// </summary>
        private sealed class CapturedPlan
        {
            public byte[] Hash;
            public string Format;
            public string PlanText;
            public string Error;
        }
    }
}
