/*
 * Drives a sequential clash-test run. The constructor queues the distinct test ids, and the caller
 * repeatedly calls TakeNext and then records that id's outcome as a success, failure or missing
 * test. RequestStop only sets a flag, which takes effect at the next TakeNext, so the test in
 * progress still finishes and can be recorded. All counts are derived from the queue plus the
 * outcome list, so TotalCount stays fixed as ids move from one to the other as long as each taken
 * id is recorded exactly once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LorleVan.Shared.Services
{
    public sealed class ClashTestRunOutcome
    {
        public Guid TestId { get; set; }
        public ClashTestRunOutcomeKind Kind { get; set; }
        public string Error { get; set; }
    }

    public sealed class ClashTestRunQueuePresenter
    {
        private readonly Queue<Guid> _remaining;
        private bool _stopRequested;
        private readonly List<ClashTestRunOutcome> _outcomes = new List<ClashTestRunOutcome>();

        public ClashTestRunQueuePresenter(IEnumerable<Guid> testIds)
        {
            _remaining = new Queue<Guid>((testIds ?? Enumerable.Empty<Guid>()).Distinct());
        }

        public IReadOnlyList<ClashTestRunOutcome> Outcomes =>
            new ReadOnlyCollection<ClashTestRunOutcome>(_outcomes);

        public int TotalCount => _remaining.Count + _outcomes.Count;
        public int RemainingCount => _remaining.Count;
        public int CompletedCount => _outcomes.Count;
        public int SucceededCount => _outcomes.Count(x => x.Kind == ClashTestRunOutcomeKind.Succeeded);
        /// <summary>
        /// Every kind other than Succeeded counts as a failure, including Missing.
        /// </summary>
        public int FailedCount => _outcomes.Count(x => x.Kind != ClashTestRunOutcomeKind.Succeeded);
        public bool WasStopped { get; private set; }
        public bool IsComplete => _remaining.Count == 0 || WasStopped;

        public Guid? TakeNext()
        {
            if (_stopRequested)
            {
                // WasStopped becomes true only when ids were actually left unrun; a stop requested
                // after the last id was taken leaves it false and the run counts as finished
                // normally.
                WasStopped = _remaining.Count > 0;
                return null;
            }

            return _remaining.Count == 0 ? (Guid?)null : _remaining.Dequeue();
        }

        public void RequestStop()
        {
            _stopRequested = true;
        }

        public void RecordSuccess(Guid id)
        {
            Record(id, ClashTestRunOutcomeKind.Succeeded, null);
        }

        public void RecordFailure(Guid id, string error)
        {
            Record(id, ClashTestRunOutcomeKind.Failed, error);
        }

        public void RecordMissing(Guid id)
        {
            Record(id, ClashTestRunOutcomeKind.Missing, "The clash test no longer exists.");
        }

        private void Record(Guid id, ClashTestRunOutcomeKind kind, string error)
        {
            _outcomes.Add(new ClashTestRunOutcome { TestId = id, Kind = kind, Error = error });
        }
    }
}
