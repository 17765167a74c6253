using System;
using Autodesk.Navisworks.Api;

namespace LorleVan.Shared.Services
{
    /// <summary>How a clash test's selections are made up.</summary>
    public enum ClashTestSelectionKind { Missing, SelfIntersection, SavedSetPair, Complex }

    public enum ClashTestDefinitionIssueCode
    {
        MissingName, DuplicateName, MissingTestType, InvalidTolerance, MissingSetA, MissingSetB, SelectionsMustDiffer
    }

    public enum ClashTestRunOutcomeKind { Succeeded, Failed, Missing }

    /// <summary>A saved selection or search set offered as a clash test selection.</summary>
    public sealed class ClashTestSavedSetOption
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>Folder path and name, e.g. "Structure / Beams".</summary>
        public string DisplayPath { get; set; }
        public SavedItem Item { get; set; }
    }
}
