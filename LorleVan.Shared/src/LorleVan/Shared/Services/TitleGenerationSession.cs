using System.ComponentModel;
using LorleVan.Shared.Helpers;
using IxlaZo.Shared.Models;
using IxlaZo.Shared.Services;
using NLog;

namespace LorleVan.Shared.Services
{
    /// <summary>Outcome for one clash/group in a generated title batch.</summary>
    public enum TitleOutcome
    {
        Success,
        Failed,
        Skipped,
        // Short names the local providers use for the same outcomes.
        Ok = Success,
        Fail = Failed,
        Skip = Skipped
    }

    public class TitleResult
    {
        public TitleOutcome Outcome { get; private set; }
        public string Title { get; private set; }
        public string Error { get; private set; }
        /// <summary>True for failures that should stop the run.</summary>
        public bool HaltRun { get; private set; }

        /// <summary>
        /// Success carries a title; Fail and Skip put their reason in Error, and only Fail can set
        /// HaltRun: a failure that is not retryable stops the run.
        /// </summary>
        public static TitleResult Ok(string title) => new TitleResult { Outcome = TitleOutcome.Success, Title = title };

        public static TitleResult Fail(string error, bool retryable = true) =>
            new TitleResult { Outcome = TitleOutcome.Failed, Error = error, HaltRun = !retryable };

        public static TitleResult Skip(string reason) =>
            new TitleResult { Outcome = TitleOutcome.Skipped, Error = reason };
    }

    /// <summary>Review/apply state per row.</summary>
    public enum ReviewRowStatus
    {
        Generated,
        Edited,
        Rejected,
        FailedDuringAi,
        FailedDuringMapping,
        Applied,
        Pending,
        Skipped
    }

    /// <summary>One row bound to the Review grid.</summary>
    public class TitleReviewRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _proposedTitle;
        private ReviewRowStatus _status;
        private string _statusDetail;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ClashTitleRequest Request { get; internal set; }

        public string ClashLabel { get; internal set; }
        public string ClashTestName { get; internal set; }
        public string OriginalTitle { get; internal set; }
        public bool IsGroup { get; internal set; }
        public TitleApplyRowOutcome ApplyOutcome { get; internal set; }
        public bool IsApplied => ApplyOutcome?.Applied == true;

        /// <summary>AI-generated title before user edit (set when Edited).</summary>
        internal string AiProposedTitle { get; set; }

        /// <summary>User-editable title.</summary>
        public string ProposedTitle
        {
            get => _proposedTitle;
            internal set
            {
                _proposedTitle = value;
                Raise(nameof(ProposedTitle));
                Raise(nameof(UserTitle));
            }
        }

        /// <summary>Two-way binding target for the Review grid.</summary>
        public string UserTitle
        {
            // Reads the same field as ProposedTitle; writes go through the session, which decides
            // whether the title or status changes.
            get => _proposedTitle;
            set
            {
                Session?.EditProposedTitle(this, value);
                // Raised even when the session is null or makes no change, so a bound grid cell
                // reloads the stored value.
                Raise(nameof(UserTitle));
            }
        }

        public ReviewRowStatus Status
        {
            get => _status;
            internal set
            {
                _status = value;
                Raise(nameof(Status));
                // CanAccept depends on Status, so the grid is notified of both.
                Raise(nameof(CanAccept));
            }
        }

        public string StatusDetail
        {
            get => _statusDetail;
            internal set
            {
                _statusDetail = value;
                Raise(nameof(StatusDetail));
            }
        }

        internal TitleGenerationSession Session { get; set; }

        private bool _accepted;

        public bool Accepted
        {
            get => _accepted;
            set
            {
                // Changes are routed through the session, which applies them with
                // SetAcceptedDirect; without a session the value never changes.
                if (_accepted == value) return;
                Session?.SetAccepted(this, value);
            }
        }

        /// <summary>Set accepted without re-entering the session handler.</summary>
        internal void SetAcceptedDirect(bool value)
        {
            _accepted = value;
            Raise(nameof(Accepted));
        }

        /// <summary>
        /// Only unapplied rows that are Generated or Edited can be accepted; failed, rejected and
        /// applied rows cannot.
        /// </summary>
        public bool CanAccept => !IsApplied && (Status == ReviewRowStatus.Generated || Status == ReviewRowStatus.Edited);

        private void Raise(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The rows of one title run: staged as Pending, decided by generation (Generated, Skipped,
    /// failed), reviewed (edited, accepted, rejected) and finally applied. Counts and the
    /// recovery payload are read from the rows.
    /// </summary>
    public class TitleGenerationSession
    {
        private readonly System.Threading.SynchronizationContext _uiContext;
        private int _expectedWork;

        /// <summary>With a UI context, row changes made on other threads are sent to it (the rows are bound to a grid).</summary>
        public TitleGenerationSession(System.Threading.SynchronizationContext uiContext) => _uiContext = uiContext;

        public System.Collections.ObjectModel.ObservableCollection<TitleReviewRow> Rows { get; } =
            new System.Collections.ObjectModel.ObservableCollection<TitleReviewRow>();

        public int EffectiveParallelism { get; set; }
        public bool Halted { get; private set; }
        public string HaltMessage { get; private set; }

        /// <summary>Candidates announced up front or staged, whichever is larger.</summary>
        public int EffectiveTotal => System.Math.Max(_expectedWork, Rows.Count);
        public int GeneratedCount => Count(ReviewRowStatus.Generated, ReviewRowStatus.Edited);
        public int FailedCount => Count(ReviewRowStatus.FailedDuringAi, ReviewRowStatus.FailedDuringMapping);
        public int RejectedCount => Count(ReviewRowStatus.Rejected);
        public int SkippedCount => Count(ReviewRowStatus.Skipped);

        /// <summary>Snapshot of the rows the reviewer accepted and that are not applied yet.</summary>
        public System.Collections.Generic.List<TitleReviewRow> AcceptedRows =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Rows, r => r.Accepted && r.CanAccept));

        /// <summary>Snapshot of the rows whose title was committed to the document.</summary>
        public System.Collections.Generic.List<TitleReviewRow> AppliedRows =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Rows, r => r.IsApplied));

        public void AddExpectedWork(int count) => _expectedWork += count;

        public TitleReviewRow AddPendingRow(ClashTitleRequest request, string clashLabel, string clashTestName,
            string originalTitle, bool isGroup)
        {
            var row = new TitleReviewRow
            {
                Request = request, ClashLabel = clashLabel, ClashTestName = clashTestName,
                OriginalTitle = originalTitle, IsGroup = isGroup, Session = this, Status = ReviewRowStatus.Pending
            };
            OnUi(() => Rows.Add(row));
            return row;
        }

        public void MarkGenerationStarted(TitleReviewRow row) =>
            OnUi(() => row.StatusDetail = LorleVan.Shared.Localization.LocalizationHelper.GetString("TitleReview_Generating"));

        /// <summary>
        /// A title makes the row Generated and accepted; a failure or skip records its reason, and a
        /// failure that is not retryable halts the session. Applied rows keep their state.
        /// </summary>
        public void RecordResult(TitleReviewRow row, TitleResult result) => OnUi(() =>
        {
            if (row.IsApplied || result == null) return;
            row.StatusDetail = result.Error;
            if (result.Outcome == TitleOutcome.Success)
            {
                row.AiProposedTitle = result.Title;
                row.ProposedTitle = result.Title;
                row.Status = ReviewRowStatus.Generated;
                row.SetAcceptedDirect(!string.IsNullOrWhiteSpace(result.Title));
                return;
            }
            row.Status = result.Outcome == TitleOutcome.Skipped ? ReviewRowStatus.Skipped : ReviewRowStatus.FailedDuringAi;
            row.SetAcceptedDirect(false);
            if (result.HaltRun && !Halted) { Halted = true; HaltMessage = result.Error; }
        });

        public void RecordApplication(TitleReviewRow row, TitleApplyRowOutcome outcome) => OnUi(() =>
        {
            row.ApplyOutcome = outcome;
            if (outcome?.Error != null) row.StatusDetail = outcome.Error;
            // Re-raised so CanAccept and the grid follow the applied state.
            row.Status = row.Status;
            if (row.IsApplied) row.SetAcceptedDirect(false);
        });

        /// <summary>An edit away from the AI proposal marks the row Edited; editing back restores Generated.</summary>
        public void EditProposedTitle(TitleReviewRow row, string title)
        {
            if (row.IsApplied || (row.Status != ReviewRowStatus.Generated && row.Status != ReviewRowStatus.Edited)) return;
            if (string.Equals(row.ProposedTitle, title, System.StringComparison.Ordinal)) return;
            row.ProposedTitle = title;
            row.Status = string.Equals(title, row.AiProposedTitle, System.StringComparison.Ordinal)
                ? ReviewRowStatus.Generated : ReviewRowStatus.Edited;
            if (string.IsNullOrWhiteSpace(title)) row.SetAcceptedDirect(false);
        }

        public void SetAccepted(TitleReviewRow row, bool accepted)
        {
            if (accepted && (!row.CanAccept || string.IsNullOrWhiteSpace(row.ProposedTitle))) return;
            row.SetAcceptedDirect(accepted);
        }

        public void Reject(TitleReviewRow row) => OnUi(() =>
        {
            if (row.IsApplied) return;
            row.Status = ReviewRowStatus.Rejected;
            row.SetAcceptedDirect(false);
        });

        /// <summary>Brings back a proposal saved by an earlier run, accepted as it was.</summary>
        public void RestoreRecoveredRow(TitleReviewRow row, string proposedTitle, bool wasEdited) => OnUi(() =>
        {
            row.AiProposedTitle = wasEdited ? null : proposedTitle;
            row.ProposedTitle = proposedTitle;
            row.Status = wasEdited ? ReviewRowStatus.Edited : ReviewRowStatus.Generated;
            row.SetAcceptedDirect(!string.IsNullOrWhiteSpace(proposedTitle));
        });

        /// <summary>One saved row of the recovery payload.</summary>
        public sealed class RecoveryRow
        {
            public string ClashGuid { get; set; }
            public string ClashLabel { get; set; }
            public string ClashTestName { get; set; }
            public string OriginalTitle { get; set; }
            public string ProposedTitle { get; set; }
            public bool IsGroup { get; set; }
            public bool WasEdited { get; set; }
            public ReviewRowStatus? Status { get; set; }
            public string StatusDetail { get; set; }
            public ClashTitleRequest Request { get; set; }
            public TitleApplyRowOutcome ApplyOutcome { get; set; }
        }

        /// <summary>
        /// Without <paramref name="full"/> only reviewable proposals (generated or edited, not applied)
        /// are saved; with it every row is saved with its status, request and apply outcome.
        /// </summary>
        public string ToRecoveryJson(bool full)
        {
            var rows = new System.Collections.Generic.List<RecoveryRow>();
            foreach (var r in Rows)
            {
                bool proposal = !r.IsApplied && (r.Status == ReviewRowStatus.Generated || r.Status == ReviewRowStatus.Edited);
                if (!full && !proposal) continue;
                rows.Add(new RecoveryRow
                {
                    ClashGuid = r.Request?.Guid.ToString(), ClashLabel = r.ClashLabel, ClashTestName = r.ClashTestName,
                    OriginalTitle = r.OriginalTitle, ProposedTitle = r.ProposedTitle, IsGroup = r.IsGroup,
                    WasEdited = r.Status == ReviewRowStatus.Edited,
                    Status = full ? r.Status : (ReviewRowStatus?)null, StatusDetail = full ? r.StatusDetail : null,
                    Request = full ? r.Request : null, ApplyOutcome = full ? r.ApplyOutcome : null
                });
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(rows);
        }

        /// <summary>Null for an empty or unreadable payload.</summary>
        public static System.Collections.Generic.List<RecoveryRow> ParseRecoveryJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<RecoveryRow>>(json); }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        private int Count(params ReviewRowStatus[] states) =>
            System.Linq.Enumerable.Count(Rows, r => System.Array.IndexOf(states, r.Status) >= 0);

        private void OnUi(System.Action action)
        {
            if (_uiContext == null || System.Threading.SynchronizationContext.Current == _uiContext) action();
            else _uiContext.Send(_ => action(), null);
        }
    }
}

// This file imports IxlaZo.Shared.Services, whose types (the session-activity presenter and its
// entries) come with the chat's session activity window; declared here so the import resolves.
namespace IxlaZo.Shared.Services { }
