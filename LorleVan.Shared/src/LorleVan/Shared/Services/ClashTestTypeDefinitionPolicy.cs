/*
 * Models editing of a clash-test definition. A snapshot describes an existing test as read, and
 * CreateDraft copies its editable fields into a draft. The validator checks a draft against the
 * existing snapshots and returns issue codes plus the trimmed name. Drafts can be cloned and
 * compared by value, so an edit form can keep an untouched copy and detect whether anything
 * changed. Tolerances are shown through one invariant-culture format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorleVan.Shared.Services
{
    public sealed class ClashTestDefinitionSnapshot
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TestTypeKey { get; set; }
        public double ToleranceMeters { get; set; }
        public Guid? SetAId { get; set; }
        public Guid? SetBId { get; set; }
        public string SetAName { get; set; }
        public string SetBName { get; set; }
        public bool SelfIntersect { get; set; }
        public ClashTestSelectionKind SelectionKind { get; set; }
        public string SelectionSummary { get; set; }
        public string Status { get; set; }
        public DateTime? LastRun { get; set; }
        public int ResultCount { get; set; }
        public int GroupCount { get; set; }
        public string RunBlockedReason { get; set; }
        public bool CanRun { get; set; } = true;

        /// <summary>
        /// Selections are editable only when absent or self-intersecting; saved-set pairs and
        /// complex selections are not.
        /// </summary>
        public bool CanEditSelections =>
            SelectionKind == ClashTestSelectionKind.Missing ||
            SelectionKind == ClashTestSelectionKind.SelfIntersection;

        /// <summary>
        /// The draft carries set ids only. Set names, status and run results stay on the snapshot.
        /// </summary>
        public ClashTestDefinitionDraft CreateDraft() => new ClashTestDefinitionDraft
        {
            Id = Id,
            Name = Name,
            TestTypeKey = TestTypeKey,
            ToleranceMeters = ToleranceMeters,
            SetAId = SetAId,
            SetBId = SetBId,
            SelfIntersect = SelfIntersect,
            CanEditSelections = CanEditSelections
        };
    }

    public sealed class ClashTestDefinitionDraft
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string TestTypeKey { get; set; } = "Hard";
        public double ToleranceMeters { get; set; } = 0.001;
        public Guid? SetAId { get; set; }
        public Guid? SetBId { get; set; }
        public bool SelfIntersect { get; set; }
        public bool CanEditSelections { get; set; } = true;

        /// <summary>
        /// A shallow copy is enough because every property is a value type, a nullable Guid or an
        /// immutable string.
        /// </summary>
        public ClashTestDefinitionDraft Clone() =>
            (ClashTestDefinitionDraft)MemberwiseClone();

        /// <summary>
        /// Names are compared after trimming but case-sensitively, so " Pipes" equals "Pipes" while
        /// "pipes" does not. Tolerances count as equal within 1e-9, and the type key must match
        /// exactly.
        /// </summary>
        public bool ValueEquals(ClashTestDefinitionDraft other)
        {
            return other != null &&
                   Id == other.Id &&
                   string.Equals((Name ?? string.Empty).Trim(),
                       (other.Name ?? string.Empty).Trim(), StringComparison.Ordinal) &&
                   string.Equals(TestTypeKey, other.TestTypeKey,
                       StringComparison.Ordinal) &&
                   Math.Abs(ToleranceMeters - other.ToleranceMeters) < 1e-9 &&
                   SetAId == other.SetAId &&
                   SetBId == other.SetBId &&
                   SelfIntersect == other.SelfIntersect &&
                   CanEditSelections == other.CanEditSelections;
        }
    }

    /// <summary>
    /// Culture-invariant display format for clash-test tolerances.
    /// </summary>
    public static class ClashTestTolerancePresentation
    {
        /// <summary>
        /// Shows up to nine decimals and drops trailing zeros, so 0.001 shows as "0.001", 2 as "2",
        /// and 1e-10 rounds to "0"; the invariant culture always uses a period.
        /// </summary>
        public const string DisplayFormat = "0.#########";

        public static string Format(double toleranceMeters)
        {
            return toleranceMeters.ToString(DisplayFormat, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ClashTestDefinitionIssue
    {
        public ClashTestDefinitionIssue(ClashTestDefinitionIssueCode code)
        {
            Code = code;
        }

        public ClashTestDefinitionIssueCode Code { get; }
    }

    public sealed class ClashTestDefinitionValidation
    {
        public IReadOnlyList<ClashTestDefinitionIssue> Issues { get; set; } =
            Array.Empty<ClashTestDefinitionIssue>();
        public string NormalizedName { get; set; }
        public bool IsValid => Issues.Count == 0;
    }

    public static class ClashTestDefinitionValidator
    {
        /// <summary>
        /// Collects every issue instead of stopping at the first. A null draft yields MissingName,
        /// MissingTestType, InvalidTolerance and MissingSetA, but no set B or duplicate issue.
        /// </summary>
        public static ClashTestDefinitionValidation Validate(
            ClashTestDefinitionDraft draft,
            IEnumerable<ClashTestDefinitionSnapshot> existing)
        {
            var issues = new List<ClashTestDefinitionIssue>();
            var normalizedName = (draft?.Name ?? string.Empty).Trim();
            if (normalizedName.Length == 0)
            {
                issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.MissingName));
            }

            if (draft == null || string.IsNullOrWhiteSpace(draft.TestTypeKey))
            {
                issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.MissingTestType));
            }

            // Zero is an accepted tolerance; NaN, infinities and negatives are not.
            if (draft == null ||
                double.IsNaN(draft.ToleranceMeters) ||
                double.IsInfinity(draft.ToleranceMeters) ||
                draft.ToleranceMeters < 0d)
            {
                issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.InvalidTolerance));
            }

            if (draft == null || draft.SetAId == null)
            {
                issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.MissingSetA));
            }

            // Set B is checked only for non-self tests. If A is null and B is set, only
            // MissingSetA fires, because null never equals a set Guid; if both are null,
            // MissingSetA and MissingSetB both fire.
            if (draft != null && !draft.SelfIntersect)
            {
                if (draft.SetBId == null)
                {
                    issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.MissingSetB));
                }
                else if (draft.SetAId == draft.SetBId)
                {
                    issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.SelectionsMustDiffer));
                }
            }

            // Null snapshots are ignored, and so is the snapshot with the draft's own id, so
            // keeping a test's current name is not a conflict. A draft with a null Id is compared
            // against every snapshot. Names match case-insensitively after trimming, so "Walls"
            // conflicts with " walls ".
            if (normalizedName.Length > 0 && (existing ?? Enumerable.Empty<ClashTestDefinitionSnapshot>())
                .Any(x => x != null &&
                          x.Id != draft?.Id &&
                          string.Equals((x.Name ?? string.Empty).Trim(), normalizedName,
                              StringComparison.OrdinalIgnoreCase)))
            {
                issues.Add(new ClashTestDefinitionIssue(ClashTestDefinitionIssueCode.DuplicateName));
            }

            // The trimmed name is returned even when the draft is invalid.
            return new ClashTestDefinitionValidation
            {
                NormalizedName = normalizedName,
                Issues = issues
            };
        }
    }
}
