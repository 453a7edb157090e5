/*
 * Turns query rows into long-query AI subjects and gets a replay token for each one. It makes a
 * single AiSubjectStore.IssueMany call, so the session list is loaded and saved only once. Each
 * row's values come from the caller's read delegate. Each issued token goes back through setToken.
 * Rows that have neither SQL text nor a statement produce no subject, and setToken is not called
 * for them.
 */
using Microsoft.AspNetCore.Http;

namespace SQLPlanner.Services
{
    /// <summary>
    /// Shared "token for the Ask-AI replay" builder for the query row DTOs.
    /// </summary>
    public static class AiSubjectTokens
    {
        /// <summary>
        /// The read tuple separates this builder from any one row DTO. Any row type that can supply
        /// these fields can use it.
        /// </summary>
        public static void IssueForQueryRows<T>(
            ISession session, Guid jobId, string serverName, IEnumerable<T> rows,
            Func<T, (string Database, string SqlText, string Statement,
                        string PlanHandle, bool HasPlan, bool ImplicitConversion, bool IndexScan,
                        bool MissingIndex, string CpuTime, string Duration, string PhysicalReads,
                        string LogicalReads, string Writes, string RowsAffected,
                        string ExecCount, string LastExecTime, string ClientApp)> read,
            Action<T, string> setToken)
        {
            AiSubjectStore.IssueMany(session, rows, row =>
            {
                var r = read(row);
                // Returning null tells IssueMany to skip this row, so the row is left without a
                // token.
                if (string.IsNullOrWhiteSpace(r.SqlText) && string.IsNullOrWhiteSpace(r.Statement))
                    return null;
                var metrics = new List<string>();
                // A metric is dropped when it is blank or exactly "0". For example, CpuTime "1.25"
                // becomes "CPU time: 1.25 s", while "0" is left out and "0.0" is kept.
                void add(string label, string value, string unit = "")
                { if (!string.IsNullOrWhiteSpace(value) && value != "0") metrics.Add(label + ": " + value + unit); }
                add("CPU time", r.CpuTime, " s");
                add("Duration", r.Duration, " s");
                add("Physical reads", r.PhysicalReads, " MB");
                add("Logical reads", r.LogicalReads, " MB");
                add("Writes", r.Writes, " MB");
                add("Rows affected", r.RowsAffected);
                add("Execution count", r.ExecCount);
                if (!string.IsNullOrWhiteSpace(r.LastExecTime)) metrics.Add("Captured at: " + r.LastExecTime);
                if (!string.IsNullOrWhiteSpace(r.ClientApp)) metrics.Add("Client application: " + r.ClientApp);
                // SqlText and Statement are copied here, but AiSubjectStore.Clip empties both
                // whenever PlanHandle is non-empty, because for those rows the text is re-read by
                // handle.
                return new AiSubjectStore.AiSubject
                {
                    Kind = AiSubjectStore.KindLongQuery, JobId = jobId, ServerName = serverName,
                    Database = r.Database, PlanHandle = r.PlanHandle,
                    HasPlan = r.HasPlan, ImplicitConversion = r.ImplicitConversion, IndexScan = r.IndexScan,
                    MissingIndex = r.MissingIndex,
                    SqlText = r.SqlText, Statement = r.Statement, Metrics = metrics
                };
            }, setToken);
        }
    }
}
