using System;
using System.Collections.Concurrent;
using System.Data.Common;

namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Registry of report queries in flight, keyed on the run id the browser mints,
    //  so a later "Stop" request can cancel the command that is running.
    // ----------------------------------------------------------------------------
    public static class sqlp_bi_Runs
    {
        private static readonly ConcurrentDictionary<string, DbCommand> _runs = new ConcurrentDictionary<string, DbCommand>();

        /// <summary>Registers a running command. The same id registered again replaces the earlier entry.</summary>
        public static void Register(string runId, DbCommand cmd)
        {
            if (string.IsNullOrEmpty(runId) || cmd == null) return;
            _runs[runId] = cmd;
        }

        /// <summary>The run finished (or failed): forget it.</summary>
        public static void Done(string runId)
        {
            if (string.IsNullOrEmpty(runId)) return;
            DbCommand cmd;
            _runs.TryRemove(runId, out cmd);
        }

        /// <summary>
        /// Cancels the command running under that id. False when nothing runs under it any more
        /// (it finished first, which the caller treats as done).
        /// </summary>
        public static bool Cancel(string runId)
        {
            if (string.IsNullOrEmpty(runId)) return false;
            DbCommand cmd;
            if (!_runs.TryGetValue(runId, out cmd)) return false;
            try { cmd.Cancel(); }
            catch (Exception) { /* the command completed between the lookup and the cancel */ }
            return true;
        }

        public static bool IsRunning(string runId)
        {
            return !string.IsNullOrEmpty(runId) && _runs.ContainsKey(runId);
        }
    }
}
