/*
 * Wraps a login-session DirectoryState in one lock and allows at most one fetch per Start. Begin
 * hands out a Request token, and Success or Failure apply a result only for that same token while
 * the refresher is enabled. Start clears the state and rearms. Because requested stays true after
 * completion, Begin returns null until Start is called again.
 */
namespace EllaVan
{
    internal sealed class DirectoryRefresh
    {
        private readonly object gate = new object();
        private readonly DirectoryState state = new DirectoryState(true);
        private Request pending;
        private bool enabled;
        private bool requested;

        internal void Start() { lock (gate) { state.Clear(); pending = null; enabled = true; requested = false; } }
        internal void Stop() { lock (gate) { state.Clear(); pending = null; enabled = false; } }

        internal Request Begin(long now)
        {
            lock (gate)
            {
                if (!enabled || requested) return null;
                requested = true;
                return pending = new Request();
            }
        }

        internal bool Success(Request request, string json, long now, int jitter)
        {
            lock (gate)
            {
                if (request == null || !ReferenceEquals(request, pending) || !enabled) return false;
                // Clearing pending in finally retires the token even when decoding throws, so a
                // second result for it is ignored.
                try { DirectoryDecoder.Accept(state, json, now); return true; }
                finally { pending = null; }
            }
        }

        internal bool Failure(Request request, int status, long now)
        {
            lock (gate)
            {
                if (request == null || !ReferenceEquals(request, pending) || !enabled) return false;
                pending = null;
                // Only 401 or 403 disables refreshing, clears the nodes and returns true. Calling
                // Stop here is allowed because the lock is re-entrant.
                if (status == 401 || status == 403) { Stop(); return true; }
                return false;
            }
        }

        internal DirectoryState.Node[] Visible(long now)
        {
            lock (gate) return state.Visible(now);
        }

        internal DirectoryState.Attempt[] Attempts(long now, string preferred)
        {
            lock (gate) return state.Attempts(now, preferred);
        }

        internal sealed class Request
        {
            internal Request() { }
        }
    }
}
