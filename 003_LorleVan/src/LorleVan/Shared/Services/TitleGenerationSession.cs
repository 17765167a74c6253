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
        Skipped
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
        /// HaltRun.
        /// </summary>
        public static TitleResult Ok(string title) => new TitleResult { Outcome = TitleOutcome.Success, Title = title };

        public static TitleResult Fail(string error, bool haltRun = false) =>
            new TitleResult { Outcome = TitleOutcome.Failed, Error = error, HaltRun = haltRun };

        public static TitleResult Skip(string reason) =>
            new TitleResult { Outcome = TitleOutcome.Skipped, Error = reason };
    }

    /// <summary>Review/apply state per row.</summary>
    public enum ReviewRowStatus
    {
        Generated,
        Edited,
        RejectedByUser,
        FailedDuringAi,
        FailedDuringMapping,
        Applied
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
}
