/*
 * Extension methods on ISession that let callers issue AI tokens from the session object. Each one
 * passes its arguments unchanged to AiSubjectStore, QueryPlanLinkStore or AiSubjectTokens, so how
 * null arguments, empty sequences and duplicates are handled is decided by those stores alone.
 */
using Microsoft.AspNetCore.Http;

namespace SQLPlanner.Services
{
    /// <summary>
    /// The token stores called on the session itself (HttpContext.Session.IssueMany(...)); each
    /// passes straight to the static store method of the same name.
    /// </summary>
    public static class AiSessionExtensions
    {
        public static void IssueMany<T>(this ISession session, IEnumerable<T> items,
            Func<T, AiSubjectStore.AiSubject> build, Action<T, string> setToken)
            => AiSubjectStore.IssueMany(session, items, build, setToken);

        /// <summary>
        /// The method is generic over T so callers can pass their own row type, with delegates that
        /// read the plan key fields and write each issued token back onto its item.
        /// </summary>
        public static void IssueTokens<T>(this ISession session, Guid jobId, IEnumerable<T> items,
            Func<T, bool> hasPlan,
            Func<T, (string Db, string Handle, bool ImplicitConversion, bool IndexScan, bool MissingIndex)> key,
            Action<T, string> setToken)
            => QueryPlanLinkStore.IssueTokens(session, jobId, items, hasPlan, key, setToken);

        /// <summary>
        /// The read delegate flattens a caller's row into the seventeen values the token store
        /// takes. The metric values, such as CPU time and reads, are passed as strings rather than
        /// numbers.
        /// </summary>
        public static void IssueForQueryRows<T>(
            this ISession session, Guid jobId, string serverName, IEnumerable<T> rows,
            Func<T, (string Database, string SqlText, string Statement,
                        string PlanHandle, bool HasPlan, bool ImplicitConversion, bool IndexScan,
                        bool MissingIndex, string CpuTime, string Duration, string PhysicalReads,
                        string LogicalReads, string Writes, string RowsAffected,
                        string ExecCount, string LastExecTime, string ClientApp)> read,
            Action<T, string> setToken)
            => AiSubjectTokens.IssueForQueryRows(session, jobId, serverName, rows, read, setToken);
    }
}
