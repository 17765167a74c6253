using System;
using System.Collections.Generic;

namespace LorleVan.Shared.Windows
{
    /// <summary>Manage lists and edits existing tests; Create opens straight on a new test.</summary>
    public enum ClashTestManagerMode { Manage, Create }

    public sealed class ClashTestManagerOptions
    {
        public ClashTestManagerMode Mode { get; set; }
        /// <summary>When set, only these tests are listed.</summary>
        public IReadOnlyCollection<Guid> ScopeTestIds { get; set; }
        public IReadOnlyCollection<Guid> InitiallySelectedTestIds { get; set; }
    }
}
