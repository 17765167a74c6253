using System;
using System.Threading.Tasks;

namespace IxlaZo.Shared
{
    /// <summary>
    /// Lets only one token refresh run at a time. Callers that arrive while one runs share its
    /// result, and a caller whose tokens were already replaced since it observed them is told
    /// "refreshed" without a new refresh (so a refresh token is never spent twice).
    /// </summary>
    public class RefreshTokenCoordinator
    {
        private readonly object _gate = new object();
        private Task<bool> _inFlight;

        public Task<bool> RunAsync(string observedRefreshToken, string observedAccessToken,
            Func<string> currentRefreshToken, Func<string> currentAccessToken, Func<Task<bool>> refresh)
        {
            lock (_gate)
            {
                if (_inFlight != null) return _inFlight;
                var access = currentAccessToken();
                if (!string.IsNullOrEmpty(access)
                    && (access != observedAccessToken || currentRefreshToken() != observedRefreshToken))
                    return Task.FromResult(true);
                // Without a refresh token there is nothing to refresh with.
                if (string.IsNullOrEmpty(observedRefreshToken)) return Task.FromResult(false);
                var run = RunOnceAsync(refresh);
                // A refresh that finished synchronously has already cleared the slot.
                if (!run.IsCompleted) _inFlight = run;
                return run;
            }
        }

        private async Task<bool> RunOnceAsync(Func<Task<bool>> refresh)
        {
            try
            {
                return await refresh().ConfigureAwait(false);
            }
            finally
            {
                lock (_gate) _inFlight = null;
            }
        }
    }
}
