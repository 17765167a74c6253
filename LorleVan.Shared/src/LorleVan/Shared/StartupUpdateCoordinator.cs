using System;
using System.Threading;

namespace LorleVan.Shared
{
    /// <summary>
    /// Runs the update check once per process: subscribes to the feed's result first, then starts the
    /// check after a delay so it does not compete with the host's own start-up.
    /// </summary>
    public class StartupUpdateCoordinator
    {
        public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

        private readonly Action<TimeSpan, Action> _schedule;
        private readonly Action _subscribeFeedEvent;
        private readonly Action _startAutoUpdater;
        private int _started;

        public StartupUpdateCoordinator(Action<TimeSpan, Action> schedule, Action subscribeFeedEvent, Action startAutoUpdater)
        {
            _schedule = schedule;
            _subscribeFeedEvent = subscribeFeedEvent;
            _startAutoUpdater = startAutoUpdater;
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            _subscribeFeedEvent();
            _schedule(StartupDelay, _startAutoUpdater);
        }
    }

    /// <summary>Shows one update prompt at a time on the UI thread; a prompt arriving while one is shown is dropped.</summary>
    public class UpdatePromptCoordinator
    {
        private readonly Action<Action> _dispatch;
        private readonly Action<UpdatePrompt> _present;
        private int _showing;

        public UpdatePromptCoordinator(Action<Action> dispatch, Action<UpdatePrompt> present)
        {
            _dispatch = dispatch;
            _present = present;
        }

        /// <summary>False when the prompt was dropped (null, or another is being shown).</summary>
        public bool TryPresent(UpdatePrompt prompt)
        {
            if (prompt == null || Interlocked.CompareExchange(ref _showing, 1, 0) != 0) return false;
            try
            {
                _dispatch(() =>
                {
                    try { _present(prompt); }
                    finally { Interlocked.Exchange(ref _showing, 0); }
                });
            }
            catch
            {
                Interlocked.Exchange(ref _showing, 0);
                throw;
            }
            return true;
        }
    }
}
