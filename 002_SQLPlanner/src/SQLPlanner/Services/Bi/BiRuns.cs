using System.Collections.Concurrent;

namespace SQLPlanner.Services.Bi
{
    /// <summary>
    /// Cancellation registry for in-flight report queries, keyed on the client-minted run
    /// id. Singleton so the widget run and a later stop request (a separate HTTP call)
    /// see the same entry.
    /// </summary>
    public class BiRuns
    {
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _runs = new();

        /// <summary>Register a run; cancel it with <see cref="Cancel"/> or when it completes.</summary>
        public CancellationTokenSource Register(string runId)
        {
            var cts = new CancellationTokenSource();
            // An empty runId still gets a source, but it is never registered, so Cancel can't
            // reach it. Registering the same id again replaces the earlier entry.
            if (!string.IsNullOrEmpty(runId)) _runs[runId] = cts;
            return cts;
        }

        /// <summary>A run finished - drop it from the registry and release the source.</summary>
        public void Done(string runId)
        {
            if (string.IsNullOrEmpty(runId)) return;
            // Only the caller that removes the entry disposes it. A Cancel that fetched it just
            // before removal lands in the catch below.
            if (_runs.TryRemove(runId, out var cts)) cts.Dispose();
        }

        /// <summary>
        /// Stop a run in flight. Returns whether anything was running under that id -
        /// false means it already finished (a benign race the caller ignores).
        /// </summary>
        public bool Cancel(string runId)
        {
            if (string.IsNullOrEmpty(runId)) return false;
            if (_runs.TryGetValue(runId, out var cts))
            {
                try { cts.Cancel(); } catch { /* already disposed mid-race */ }
                return true;
            }
            return false;
        }
    }
}
