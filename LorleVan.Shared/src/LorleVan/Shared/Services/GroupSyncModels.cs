/*
 * Holds readiness results for checking a coordination setup against live clash tests: per-test
 * state, per-rule state, and an overall result with rules, issues, warnings, affected test ids and
 * a repair plan. The rule and overall types have internal setters, so only their own assembly
 * fills them. Their collections default to empty arrays instead of null.
 */
using System;
using System.Collections.Generic;

namespace LorleVan.Shared.Services
{
    public sealed class CoordinationLiveTestReadiness
    {
        public Guid TestId { get; set; }
        public bool ResultsCurrent { get; set; }
        public List<string> DefinitionIssues { get; set; } = new List<string>();
    }

    public sealed class CoordinationRuleReadiness
    {
        public string RuleId { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>
        /// Nullable, so a rule can be reported without a linked native test.
        /// </summary>
        public Guid? NativeTestId { get; internal set; }
        public CoordinationRuleReadinessState State { get; internal set; }
        public bool Included { get; internal set; }
        public bool ResultsCurrent { get; internal set; }
        public IReadOnlyList<string> Reasons { get; internal set; } = Array.Empty<string>();
    }

    public sealed class CoordinationReadinessResult
    {
        public CoordinationBindingMatch? SourceMatch { get; internal set; }
        public bool CanUseSetup { get; internal set; }
        public IReadOnlyList<CoordinationRuleReadiness> Rules { get; internal set; } = Array.Empty<CoordinationRuleReadiness>();
        public IReadOnlyList<string> Issues { get; internal set; } = Array.Empty<string>();
        public IReadOnlyList<string> Warnings { get; internal set; } = Array.Empty<string>();
        /// <summary>
        /// Empty by default, so callers can enumerate these without null checks.
        /// </summary>
        public IReadOnlyCollection<Guid> AffectedTestIds { get; internal set; } = Array.Empty<Guid>();
        public IReadOnlyCollection<Guid> MissingIncludedTestIds { get; internal set; } = Array.Empty<Guid>();
        public CoordinationReconcilePlan RepairPlan { get; internal set; }
    }
}
