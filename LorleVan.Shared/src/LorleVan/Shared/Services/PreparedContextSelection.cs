using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.ContextLibrary;

namespace LorleVan.Shared.Services
{
    /// <summary>What a prepared publication does with the clash set's context models.</summary>
    public enum PreparedContextMode { Unchanged, Selected, RemoveAll }

    /// <summary>How one step of a prepared publication ended.</summary>
    public enum PreparedPublicationStepState { Completed, Skipped, Warning, Cancelled }

    public sealed class PreparedContextModelChoice
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsSelected { get; set; }
    }

    /// <summary>The context choice made before a publication starts, checked against the document again when it runs.</summary>
    public sealed class PreparedContextSelection
    {
        public PreparedContextMode Mode { get; set; }
        public List<string> SelectedNames { get; set; } = new List<string>();
        /// <summary>Reviewed library models to attach to the clash set, if any.</summary>
        public ContextLibraryPlan LibraryPlan { get; set; }

        /// <summary>Selected models must name models of the document (names compare without case).</summary>
        public void Validate(IEnumerable<string> availableNames)
        {
            if (Mode != PreparedContextMode.Selected) return;
            if (SelectedNames == null || !SelectedNames.Any(n => !string.IsNullOrWhiteSpace(n)))
                throw new InvalidOperationException("Select at least one context model, or choose to keep or remove the current context.");
            var available = new HashSet<string>(availableNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var missing = SelectedNames.Where(n => !available.Contains(n ?? "")).ToList();
            if (missing.Count > 0) throw new InvalidOperationException("Selected context models are no longer in the document: " + string.Join(", ", missing));
        }
    }
}
