using System;

namespace LorleVan.Shared.Services
{
    /// <summary>Where one accepted row got to when titles were written into the document.</summary>
    public enum TitleCommitStatus
    {
        NotAttempted,
        /// <summary>Written inside the open transaction; not yet committed.</summary>
        Written,
        Committed,
        Failed
    }

    /// <summary>The apply result of one row, kept on the row and in the recovery payload.</summary>
    public class TitleApplyRowOutcome
    {
        public Guid ClashGuid { get; set; }
        public TitleCommitStatus CommitStatus { get; set; }
        public string WrittenTitle { get; set; }
        public string Error { get; set; }
        /// <summary>Only a committed write counts as applied.</summary>
        public bool Applied => CommitStatus == TitleCommitStatus.Committed;
    }
}
