using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// What the title review window does with its session: generate for the chosen tests, let the
    /// reviewer accept, reject, edit or regenerate rows, apply the accepted titles through
    /// ClashUpdateService and put applied titles back. Without a review step (showApply false)
    /// generation applies at once.
    /// </summary>
    public sealed class TitleReviewPresenter
    {
        private readonly ClashUpdateService _service;
        private readonly ClashUpdateService.TitleRunSettings _settings;

        public TitleReviewPresenter(TitleGenerationSession session, ClashUpdateService service, ClashUpdateService.TitleRunSettings settings, bool showApply)
        {
            Session = session;
            _service = service;
            _settings = settings;
            ShowApply = showApply;
        }

        public TitleGenerationSession Session { get; }
        public bool ShowApply { get; }
        public ClashUpdateService.ApplyOutcome LastApply { get; private set; }
        public bool CanApply => Session.AcceptedRows.Count > 0;
        public bool CanRestore => Session.AppliedRows.Count > 0;

        public string Summary => $"{Session.GeneratedCount} generated · {Session.Rows.Count(r => r.Accepted)} accepted · {Session.RejectedCount} rejected · {Session.SkippedCount} skipped · {Session.FailedCount} failed · {Session.AppliedRows.Count} applied"
            + (Session.Halted ? " — stopped: " + Session.HaltMessage : string.Empty)
            + (string.IsNullOrEmpty(LastApply?.Error) ? string.Empty : " — " + LastApply.Error);

        /// <summary>Generates every test's titles, the expected work announced first so progress has its total; stops at a halting failure.</summary>
        public async Task GenerateAsync(IReadOnlyList<ClashTest> tests, CancellationToken ct)
        {
            foreach (var test in tests) Session.AddExpectedWork(_service.CountWorkItems(test, _settings));
            foreach (var test in tests)
            {
                if (ct.IsCancellationRequested || Session.Halted) break;
                await _service.GenerateAsync(Session, test, _settings, ct);
            }
            // Generated rows are kept before anything is written, so an interrupted review can be recovered.
            ClashUpdateService.SaveRecovery(Session, _settings);
            if (!ShowApply && !ct.IsCancellationRequested) await ApplyAsync();
        }

        public Task RegenerateAsync(IReadOnlyList<TitleReviewRow> rows, CancellationToken ct) => _service.GenerateRowsAsync(Session, rows, _settings, ct);

        public void Reject(IEnumerable<TitleReviewRow> rows) { foreach (var row in rows.ToList()) Session.Reject(row); }

        public void SetAccepted(IEnumerable<TitleReviewRow> rows, bool accepted) { foreach (var row in rows.ToList()) Session.SetAccepted(row, accepted); }

        public async Task<ClashUpdateService.ApplyOutcome> ApplyAsync()
        {
            LastApply = await _service.ApplyAsync(Session, _settings);
            ClashUpdateService.SaveRecovery(Session, _settings);
            return LastApply;
        }

        /// <summary>Puts back the original titles of the rows this session applied.</summary>
        public async Task<ClashUpdateService.ApplyOutcome> RestoreAsync()
        {
            LastApply = await _service.RestoreAppliedTitlesWithOutcomeAsync(Session, _settings);
            return LastApply;
        }
    }
}
