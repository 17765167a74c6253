/*
 * Decides whether an installed coordination setup can be used as it stands. It checks the binding
 * against the loaded sources, then rates each clash test of the package against the live tests and
 * the pending repair plan, and folds the ratings into blocking issues and warnings. Rules are
 * matched to tests through the binding's "test:" artifact key and its native id, and the setup is
 * usable only when no issue was raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Services
{
    public static class CoordinationReadinessEvaluator
    {
        /// <summary>
        /// Whether the installed setup can be used as it stands: the models must be the ones it was
        /// made for, and every included rule's test must exist unchanged. Stale results and drifted
        /// source files are warnings; tests that need a run or a repair are the affected ones.
        /// </summary>
        public static CoordinationReadinessResult Evaluate(CoordinationMaterializationPackage package, CoordinationProfileBinding binding,
            CoordinationReconcilePlan plan, List<CoordinationLiveTestReadiness> tests, IEnumerable<Guid> includedTestIds, PublishSourceSummary currentSources)
        {
            var live = (tests ?? new List<CoordinationLiveTestReadiness>()).GroupBy(t => t.TestId).ToDictionary(g => g.Key, g => g.First());
            // A null list means there is no inclusion filter, so every installed test counts as
            // included; an empty list includes none.
            var included = includedTestIds == null ? null : new HashSet<Guid>(includedTestIds);
            var issues = new List<string>();
            var warnings = new List<string>(package?.Warnings ?? new List<string>());
            // When a binding exists but there are no current sources, match stays null and no
            // source issue or warning is raised.
            CoordinationBindingMatch? match = binding == null || currentSources == null ? (CoordinationBindingMatch?)null : CoordinationBindingValidator.Validate(binding, currentSources);
            if (binding == null) issues.Add("The coordination setup is not installed in this model.");
            else if (match == CoordinationBindingMatch.FederationMismatch) issues.Add("The setup was made for another federation.");
            else if (match == CoordinationBindingMatch.SourceMismatch) issues.Add("The loaded models differ from the models of the setup.");
            else if (match == CoordinationBindingMatch.FingerprintDrift) warnings.Add("Models changed since the setup was installed; rescan to refresh it.");

            // Each skipped rule id must be unique, since ToDictionary throws on duplicate keys; a
            // null id is stored as empty.
            var skipped = (package?.SkippedRules ?? new List<CoordinationSkippedRule>()).ToDictionary(r => r.RuleId ?? string.Empty, r => r.Reason, StringComparer.Ordinal);
            var rules = new List<CoordinationRuleReadiness>();
            foreach (var rule in package?.ClashTests ?? new List<CoordinationClashTestDefinition>())
            {
                var artifact = binding?.Artifacts?.FirstOrDefault(a => a.Kind == CoordinationManagedArtifactKind.ClashTest && a.Key == "test:" + rule.RuleId);
                Guid? nativeId = Guid.TryParse(artifact?.NativeId, out var id) ? id : (Guid?)null;
                live.TryGetValue(id, out var test);
                // Any plan item for this test other than Unchanged means it awaits a create,
                // update, removal or conflict.
                var pending = plan?.Items.FirstOrDefault(i => i.Key == "test:" + rule.RuleId && i.Action != CoordinationReconcileAction.Unchanged);
                var readiness = new CoordinationRuleReadiness
                {
                    RuleId = rule.RuleId, Name = rule.Name, NativeTestId = test == null ? null : nativeId,
                    Included = test != null && (included == null || included.Contains(test.TestId)),
                    ResultsCurrent = test?.ResultsCurrent == true
                };
                // States are checked in order: Skipped, then Missing, then Modified, then NotRun,
                // otherwise Ready. Modified reasons prefer the test's own definition issues over
                // the plan's reason.
                if (skipped.TryGetValue(rule.RuleId ?? string.Empty, out var why)) { readiness.State = CoordinationRuleReadinessState.Skipped; readiness.Reasons = new[] { why ?? "Skipped by the matrix." }; }
                else if (test == null) { readiness.State = CoordinationRuleReadinessState.Missing; readiness.Reasons = new[] { "The clash test is not installed." }; }
                else if (test.DefinitionIssues.Count > 0 || pending != null)
                { readiness.State = CoordinationRuleReadinessState.Modified; readiness.Reasons = test.DefinitionIssues.Count > 0 ? test.DefinitionIssues.ToArray() : new[] { pending.Reason ?? "Needs repair." }; }
                else if (!test.ResultsCurrent) { readiness.State = CoordinationRuleReadinessState.NotRun; readiness.Reasons = new[] { "Run the test to get current results." }; }
                else readiness.State = CoordinationRuleReadinessState.Ready;
                rules.Add(readiness);
            }
            // A missing rule has no live test, so it is never Included. With no filter it is still
            // counted here; with a filter it adds no issue, and filter ids without a live test are
            // listed in MissingIncludedTestIds instead.
            foreach (var rule in rules.Where(r => r.Included || (included == null && r.State == CoordinationRuleReadinessState.Missing)))
            {
                // Missing and Modified block use of the setup, and NotRun only warns with its
                // single reason; Skipped and Ready add nothing.
                if (rule.State == CoordinationRuleReadinessState.Missing || rule.State == CoordinationRuleReadinessState.Modified)
                    issues.Add(rule.Name + ": " + string.Join(" ", rule.Reasons));
                else if (rule.State == CoordinationRuleReadinessState.NotRun) warnings.Add(rule.Name + ": " + rule.Reasons[0]);
            }
            if (plan != null && plan.Count(CoordinationReconcileAction.Conflict) > 0)
                warnings.Add("Some items have names the setup did not create; they are left unchanged.");
            // Affected tests are those that are included, installed and not Ready, which covers
            // tests needing a run or a repair and installed tests the matrix skipped.
            return new CoordinationReadinessResult
            {
                SourceMatch = match,
                CanUseSetup = issues.Count == 0,
                Rules = rules,
                Issues = issues,
                Warnings = warnings,
                AffectedTestIds = rules.Where(r => r.Included && r.NativeTestId.HasValue && r.State != CoordinationRuleReadinessState.Ready)
                    .Select(r => r.NativeTestId.Value).ToList(),
                MissingIncludedTestIds = included == null ? new List<Guid>() : included.Where(t => !live.ContainsKey(t)).ToList(),
                RepairPlan = plan
            };
        }
    }
}
