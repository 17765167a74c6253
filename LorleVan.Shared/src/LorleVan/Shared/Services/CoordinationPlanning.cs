/*
 * Converts a coordination package into native search definitions, checks that the package can be
 * resolved, and plans the changes that make the document match it. Definitions are hashed through
 * their JSON, so the planner can tell an unchanged artifact from a redefined one. Artifacts are
 * keyed by "set:" plus the set key or "test:" plus the rule id, and the readiness evaluator uses
 * the same scheme to find a rule's test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorleVan.Shared.Models;
using LorleVan.Shared.SearchSets;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    public static class CoordinationDefinitionHash
    {
        /// <summary>Lower-case SHA-256 hex of the value's JSON, so equal definitions hash alike.</summary>
        public static string ForObject(object value)
        {
            // The hash follows the serializer's output, so two definitions match only when they
            // serialize to the same text, including property order and null members. The result is
            // 64 hex characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// This is a plain mapping with no validation: null groups, and conditions without a property,
    /// are dropped silently rather than reported.
    /// </summary>
    public static class CoordinationMaterializationMapper
    {
        /// <summary>
        /// The package's search set as a native search definition: each condition is an exact
        /// property value, a group keeps its source and level scope, and groups stay ORed.
        /// </summary>
        public static SearchSetDefinition ToSearchSet(CoordinationSearchSetDefinition source) => new SearchSetDefinition
        {
            Name = source.Name,
            Groups = (source.Groups ?? new List<CoordinationSearchConditionGroup>()).Where(g => g != null).Select(g => new SearchConditionGroup
            {
                SourceId = g.SourceId,
                LevelIdentity = g.LevelIdentity,
                WholeSource = g.WholeSource,
                Conditions = (g.Conditions ?? new List<CoordinationSearchCondition>()).Where(c => c?.Property != null).Select(c => new SearchConditionDef
                {
                    Category = c.Property.Category,
                    Property = c.Property.Name,
                    InternalCategory = c.Property.InternalCategory,
                    InternalProperty = c.Property.InternalName,
                    Operator = SearchOperator.Equals,
                    Value = c.Value
                }).ToList()
            }).ToList()
        };
    }

    public static class CoordinationExplicitSearch
    {
        /// <summary>
        /// Every group must be scoped to one reviewed source of the mapping, and every test must
        /// name search sets of the package; otherwise the package cannot be searched explicitly.
        /// </summary>
        public static void ValidatePackage(MatrixExtractionMapping mapping, CoordinationMaterializationPackage package)
        {
            var sources = mapping?.SourceAssignments?.Sources ?? new List<ModelSourceAssignment>();
            var keys = new HashSet<string>((package?.SearchSets ?? new List<CoordinationSearchSetDefinition>()).Select(s => s.Key), StringComparer.Ordinal);
            foreach (var set in package?.SearchSets ?? new List<CoordinationSearchSetDefinition>())
                foreach (var group in set.Groups ?? new List<CoordinationSearchConditionGroup>())
                {
                    if (string.IsNullOrWhiteSpace(group.SourceId))
                        throw new InvalidOperationException("Refresh the setup: '" + set.Name + "' has a filter without a model source.");
                    // An id assigned to two models fails the same way as an unknown one, because
                    // the count under ordinal equality must be exactly 1.
                    if (sources.Count(x => x.SourceId == group.SourceId) != 1)
                        throw new InvalidOperationException("Refresh the setup: '" + set.Name + "' names a model source that is not assigned once.");
                }
            // A self-intersecting test needs only SetAKey; any other test needs both keys among
            // the package's set keys, compared case-sensitively. The first failure throws, so
            // later faults are not reported in the same call, and a null package throws nothing.
            foreach (var test in package?.ClashTests ?? new List<CoordinationClashTestDefinition>())
                if (!keys.Contains(test.SetAKey ?? string.Empty) || (!test.SelfIntersect && !keys.Contains(test.SetBKey ?? string.Empty)))
                    throw new InvalidOperationException("Refresh the setup: the test '" + test.Name + "' names a search set the package lacks.");
        }
    }

    public static class CoordinationReconciliationPlanner
    {
        /// <summary>
        /// Compares the package with what the binding installed and what the document holds: a
        /// missing artifact is created (or is a conflict when an untracked item already has its
        /// name), a drifted or redefined one updated, an installed one the package dropped removed,
        /// unless a set is still used by a test that stays.
        /// </summary>
        public static CoordinationReconcilePlan Plan(CoordinationMaterializationPackage package,
            List<CoordinationInstalledArtifact> installed, IEnumerable<CoordinationObservedArtifact> observed)
        {
            // When several installed records share a key, only the first is tracked and the rest
            // take no part in the plan.
            var tracked = (installed ?? new List<CoordinationInstalledArtifact>()).GroupBy(x => x.Key, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            var seen = (observed ?? Enumerable.Empty<CoordinationObservedArtifact>()).ToList();
            // Search sets come before clash tests, and the plan's items keep this order. Each hash
            // covers the whole definition, so any change to it, including the name, reads as a
            // redefinition.
            var desired = (package?.SearchSets ?? new List<CoordinationSearchSetDefinition>())
                .Select(s => (Key: "set:" + s.Key, s.Name, Kind: CoordinationManagedArtifactKind.SearchSet, Hash: CoordinationDefinitionHash.ForObject(s)))
                .Concat((package?.ClashTests ?? new List<CoordinationClashTestDefinition>())
                .Select(t => (Key: "test:" + t.RuleId, t.Name, Kind: CoordinationManagedArtifactKind.ClashTest, Hash: CoordinationDefinitionHash.ForObject(t))))
                .ToList();
            var plan = new CoordinationReconcilePlan();
            foreach (var d in desired)
            {
                var item = new CoordinationReconcileItem { Key = d.Key, DisplayName = d.Name, Kind = d.Kind, DesiredDefinitionHash = d.Hash };
                // An observed artifact counts as installed only when both its key and its native
                // id match the tracked record. An item with the right key but another id is not
                // live, so the artifact is planned as a create or a conflict.
                var live = tracked.TryGetValue(d.Key, out var mine) ? seen.FirstOrDefault(o => o.Key == d.Key && o.NativeId == mine.NativeId) : null;
                // The observed side marks items the setup did not create with the definition hash
                // "unmanaged"; such an item blocks creation rather than being overwritten.
                var foreign = seen.FirstOrDefault(o => o.Key == d.Key && o.DefinitionHash == "unmanaged");
                if (live == null && foreign != null)
                { item.Action = CoordinationReconcileAction.Conflict; item.NativeId = foreign.NativeId; item.Reason = "An item of this name exists that the setup did not create."; }
                else if (live == null) { item.Action = CoordinationReconcileAction.Create; item.Reason = "Not installed."; }
                else if (live.DefinitionHash == d.Hash) { item.Action = CoordinationReconcileAction.Unchanged; item.NativeId = live.NativeId; }
                else
                {
                    item.Action = CoordinationReconcileAction.Update; item.NativeId = live.NativeId;
                    // A "modified:" prefix on the observed hash means the item was edited in the
                    // document; any other difference means the package definition changed.
                    item.Reason = live.DefinitionHash.StartsWith("modified:", StringComparison.Ordinal) ? "Changed in the model." : "Changed in the matrix.";
                }
                plan.Items.Add(item);
            }
            var wanted = new HashSet<string>(desired.Select(d => d.Key), StringComparer.Ordinal);
            // Installed artifacts the package no longer wants are planned only when they are still
            // present in the document; ones already gone get no item.
            var obsolete = tracked.Values.Where(t => !wanted.Contains(t.Key))
                .Select(t => (Tracked: t, Live: seen.FirstOrDefault(o => o.Key == t.Key && o.NativeId == t.NativeId))).Where(x => x.Live != null).ToList();
            // These are the native ids of everything being removed, compared case-insensitively,
            // so references among removed artifacts do not keep each other in place.
            var removedTests = new HashSet<string>(obsolete.Where(x => x.Tracked.Kind == CoordinationManagedArtifactKind.ClashTest)
                .Select(x => x.Tracked.NativeId), StringComparer.OrdinalIgnoreCase);
            var removedSets = new HashSet<string>(obsolete.Where(x => x.Tracked.Kind == CoordinationManagedArtifactKind.SearchSet)
                .Select(x => x.Tracked.NativeId), StringComparer.OrdinalIgnoreCase);
            foreach (var (t, live) in obsolete)
            {
                // For example, an obsolete set referenced only by a test that is also obsolete is
                // removed; if the referencing test stays, the set becomes a conflict and is left
                // alone.
                bool used = live.ReferencedByTestIds.Any(id => !removedTests.Contains(id)) || live.ReferencedBySearchSetIds.Any(id => !removedSets.Contains(id));
                plan.Items.Add(new CoordinationReconcileItem
                {
                    Key = t.Key, DisplayName = t.Key, Kind = t.Kind, NativeId = t.NativeId,
                    Action = used ? CoordinationReconcileAction.Conflict : CoordinationReconcileAction.Remove,
                    Reason = used ? "No longer in the matrix, but still used by other tests or sets." : "No longer in the matrix."
                });
            }
            return plan;
        }
    }
}
