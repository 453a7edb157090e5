/*
 * Records the outcome of running a deployment script statement by statement. The runner sets
 * TotalStatements and SupportsTransactionalDdl first. It then calls LogOk for each statement in
 * order and LogFail once for the failing one, and finally sets Succeeded and RolledBack. Summary
 * turns those fields into one sentence that states whether the target was changed.
 */
using System;
using System.Collections.Generic;

namespace SchemaComparison.Engine
{
    /// <summary>Outcome of ExecuteScriptSafe: how far the script got, whether it was rolled back,
    /// and one log line per statement.</summary>
    public class DeploymentResult
    {
        public bool Succeeded { get; set; }
        /// <summary>True when the whole script ran in one transaction that a failure undoes.</summary>
        public bool SupportsTransactionalDdl { get; set; }
        public bool RolledBack { get; set; }
        public int TotalStatements { get; set; }
        public int ExecutedStatements { get; set; }
        /// <summary>1-based position of the statement that failed; 0 when none failed.</summary>
        public int FailedStatementNumber { get; set; }
        public string ErrorMessage { get; set; } = "";
        public List<string> Log { get; set; } = new List<string>();

        /// <summary>
        /// Statements are numbered from 1 and logged in order, so the number of the last success is
        /// also the count executed. TotalStatements must already be set for the "[n/total]" prefix
        /// to be right.
        /// </summary>
        public void LogOk(int number, string statement)
        {
            ExecutedStatements = number;
            Log.Add("[" + number + "/" + TotalStatements + "] OK    " + FirstLine(statement));
        }

        public void LogFail(int number, string statement, Exception ex)
        {
            FailedStatementNumber = number;
            // The flattened exception text feeds both the log line below and Summary.
            ErrorMessage = SchemaCompareRenderer.Flatten(ex);
            Log.Add("[" + number + "/" + TotalStatements + "] FAIL  " + FirstLine(statement));
            Log.Add("        " + ErrorMessage);
        }

        public string Summary
        {
            get
            {
                if (Succeeded)
                    return "Deployment succeeded: " + ExecutedStatements + " of " + TotalStatements + " statement(s) executed" +
                           (SupportsTransactionalDdl ? " in one transaction." : ".");
                // A failed run ends one of three ways: rolled back, a transactional rollback that
                // did not complete, or a platform where the earlier statements stay committed.
                string s = "Deployment failed at statement " + FailedStatementNumber + " of " + TotalStatements + ": " + ErrorMessage.TrimEnd('.') + ".";
                if (RolledBack) return s + " The transaction was rolled back; the target was not changed.";
                if (SupportsTransactionalDdl) return s + " The rollback did not complete; check the target.";
                return s + " " + ExecutedStatements + " statement(s) before it were already applied and remain on the target (DDL commits automatically on this platform).";
            }
        }

        private static string FirstLine(string statement)
        {
            string s = (statement ?? "").Trim();
            int nl = s.IndexOfAny(new[] { '\r', '\n' });
            // Only the first line is kept. A statement "CREATE TABLE t (" followed by a line break
            // and more columns logs as "CREATE TABLE t ( ...". A single line still longer than 200
            // characters is cut again.
            if (nl >= 0) s = s.Substring(0, nl).TrimEnd() + " ...";
            return s.Length > 200 ? s.Substring(0, 200) + " ..." : s;
        }
    }
}
