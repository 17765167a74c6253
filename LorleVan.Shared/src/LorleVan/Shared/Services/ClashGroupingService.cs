/*
 * Groups clash results into ClashResultGroup folders inside Navisworks clash tests. Preview and
 * Apply both take a snapshot of each test, either directly or through the optional cache, then
 * pick the groupable items and run GroupingEngine over them. Preview only reports the resulting
 * counts. Apply plans every test first and then makes its edits inside one transaction.
 * ApplyExplicit syncs externally defined group definitions: it adopts, creates, renames, fills,
 * trims or deletes groups. All tree edits go through DocumentClashTests methods, and a failure for
 * one test or definition is recorded while the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Grouping;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Holds no state apart from the optional snapshot cache, so one instance can serve repeated
    /// Preview and Apply calls.
    /// </summary>
    public sealed class ClashGroupingService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// TestsInsertCopy inserts a copy of the group object passed in. CreateGroup therefore
        /// finds the inserted group by a unique name made from this prefix and a fresh guid, not by
        /// reference.
        /// </summary>
        private const string SentinelPrefix = "__CWGRP__";

        // Optional snapshot cache. When set, Preview/Apply pull from the cache instead of re-walking each test.
        // Set null to disable caching.
        public LorleVan.Shared.Grouping.GroupingSnapshotCache SnapshotCache { get; set; }

        /// <summary>
        /// Sends the same arguments either to the cache or straight to the adapter, so callers
        /// never branch on whether caching is enabled.
        /// </summary>
        private Grouping.ClashGroupingAdapter.Snapshot Snapshot(
            ClashTest test, bool includeGridLocation, Action<int, int> onProgress = null)
        {
            if (SnapshotCache == null)
                return Grouping.ClashGroupingAdapter.SnapshotTest(test, includeGridLocation, onProgress);
            return SnapshotCache.Get(test, includeGridLocation, onProgress);
        }

        /// <summary>
        /// Returns one preview per non-null test and makes no TestsData edits. A null tests list or
        /// preset gives an empty list. A cancellation seen before a test stops the loop and returns
        /// the previews built so far.
        /// </summary>
        public List<TestGroupingPreview> Preview(
            IReadOnlyList<ClashTest> tests,
            GroupingPreset preset,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null)
        {
            var previews = new List<TestGroupingPreview>();
            if (tests == null || preset == null) return previews;

            // A MinGroupSize of zero or below is raised to 1.
            int minSize = Math.Max(1, preset.MinGroupSize);
            // Grid and level location is only requested from the snapshot when some rule actually
            // groups by GridLevel.
            bool includeGridLocation = preset.Rules != null && preset.Rules.Any(r => r.Source == GroupingSource.GridLevel);
            int i = 0;

            foreach (var test in tests)
            {
                if (test == null) continue;
                if (isCancelled != null && isCancelled()) break;

                // Each test owns a band of 100 progress steps. For example, the third test (i = 2)
                // at snapshot progress 30 of 60 reports 200 + 50 = 250 out of tests.Count * 100.
                // The long cast keeps d * 100 from overflowing int.
                var baseStep = i * 100;
                var snapshot = Snapshot(test, includeGridLocation,
                    (d, t) => { if (t > 0) progress?.Invoke(baseStep + (int)((long)d * 100 / t), tests.Count * 100, test.DisplayName); });
                var items = SelectGroupableItems(snapshot, test, preset, out int filteredOut);
                var computed = GroupingEngine.ComputeDetailed(items, preset.Rules, preset.NameTemplate, preset.Separator, minSize, preset.NamePrefix);

                // Only buckets that met the minimum size are in Groups, so every other selected
                // item counts as ungrouped. For example, 12 items with 9 in groups gives 3
                // ungrouped.
                int grouped = computed.Groups.Sum(b => b.MemberGuids.Count);
                previews.Add(new TestGroupingPreview
                {
                    Test = test,
                    TestName = test.DisplayName,
                    Buckets = computed.Groups,
                    UngroupedBuckets = computed.Ungrouped,
                    GroupableCount = items.Count,
                    GroupedCount = grouped,
                    UngroupedCount = items.Count - grouped,
                    ExistingGroupCount = ((GroupItem)test).Children.OfType<ClashResultGroup>().Count(),
                    FilteredOutCount = filteredOut
                });
                // Skipped null tests do not advance i, so progress bands stay contiguous over the
                // tests actually processed.
                i++;
                progress?.Invoke(i * 100, tests.Count * 100, test.DisplayName);
            }
            return previews;
        }

        /// <summary>
        /// Plan for one test, computed before any edit. InScope holds the guids of the items
        /// selected for grouping, and UngroupInScope uses it to limit which results are pulled out
        /// of old groups.
        /// </summary>
        private struct TestWork
        {
            public ClashTest Test;
            public IReadOnlyList<GroupingBucket> Buckets;
            public HashSet<Guid> InScope;
            public int GroupedCount;
        }

        /// <summary>
        /// Runs in two phases. It first snapshots and computes buckets for every test without
        /// checking for cancellation, then applies all plans. A null doc, tests list or preset
        /// returns an empty result.
        /// </summary>
        public GroupingApplyResult Apply(
            Document doc,
            IReadOnlyList<ClashTest> tests,
            GroupingPreset preset,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null)
        {
            var result = new GroupingApplyResult();
            if (doc == null || tests == null || preset == null) return result;

            int minSize = Math.Max(1, preset.MinGroupSize);
            bool includeGridLocation = preset.Rules != null && preset.Rules.Any(r => r.Source == GroupingSource.GridLevel);
            var clashTests = doc.GetClash().TestsData;

            var plans = new List<TestWork>();
            int i = 0;
            foreach (var test in tests)
            {
                if (test == null) continue;
                var baseStep = i * 100;
                var snapshot = Snapshot(test, includeGridLocation,
                    (d, t) => { if (t > 0) progress?.Invoke(baseStep + (int)((long)d * 100 / t), tests.Count * 100, test.DisplayName); });
                // Incremented after the snapshot call, so the progress callback's captured
                // baseStep still holds the band for the current test.
                i++;
                var items = SelectGroupableItems(snapshot, test, preset, out _);
                var buckets = GroupingEngine.Compute(items, preset.Rules, preset.NameTemplate, preset.Separator, minSize, preset.NamePrefix);
                plans.Add(new TestWork
                {
                    Test = test,
                    Buckets = buckets,
                    InScope = new HashSet<Guid>(items.Select(x => x.Guid)),
                    GroupedCount = buckets.Sum(b => b.MemberGuids.Count)
                });
            }

            // The second phase reports one progress step per planned membership, so report counts
            // up to totalMoves unless the run is cancelled.
            int totalMoves = plans.Sum(p => p.GroupedCount);
            int report = 0;
            // A transaction is opened only when none is active. Otherwise the edits join the
            // caller's transaction, and committing is left to the caller.
            Transaction txn = doc.IsActiveTransaction ? null : doc.BeginTransaction("Group Clashes");
            try
            {
                foreach (var plan in plans)
                {
                    var test = plan.Test;
                    // Cancellation breaks out but still falls through to Commit, so tests and
                    // groups already finished stay applied.
                    if (isCancelled != null && isCancelled()) { result.Cancelled = true; break; }
                    // An exception inside one test is logged and recorded, and the loop continues.
                    // Edits already made for that test are not rolled back here.
                    try
                    {
                        if (preset.UngroupExistingFirst)
                            UngroupInScope(clashTests, test, plan.InScope);

                        foreach (var bucket in plan.Buckets)
                        {
                            if (isCancelled != null && isCancelled()) { result.Cancelled = true; break; }

                            // A group is created for every bucket, even when none of its members
                            // can be moved.
                            var group = CreateGroup(clashTests, test, bucket.Name);
                            if (group == null)
                            {
                                result.Errors.Add(test.DisplayName + ": could not create group '" + bucket.Name + "'.");
                                continue;
                            }
                            foreach (var guid in bucket.MemberGuids)
                            {
                                // MoveResultInto also returns true when the result is already in
                                // the group, so ResultsMoved counts those too. Skipped counts
                                // guids that were found nowhere in the test.
                                if (MoveResultInto(clashTests, test, group, guid)) result.ResultsMoved++;
                                else result.Skipped++;
                                report++;
                                progress?.Invoke(report, totalMoves, test.DisplayName);
                            }
                            result.GroupsCreated++;
                        }
                        result.TestsProcessed++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Grouping failed for test {Test}", test?.DisplayName);
                        result.Errors.Add(test?.DisplayName + ": " + ex.Message);
                    }
                }
                txn?.Commit();
            }
            catch (Exception ex)
            {
                // Reached when Commit or the plan loop itself throws. The transaction is then
                // disposed without a commit.
                Logger.Error(ex, "Grouping apply failed");
                result.Errors.Add(ex.Message);
            }
            finally
            {
                txn?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// With UngroupExistingFirst set, every snapshot item is a candidate, because results
        /// inside old groups are pulled back to the root first. Otherwise only items whose recorded
        /// parent is the test object itself (compared by reference) qualify. For example, 10 items
        /// with 4 at the root and no ungrouping gives 4 candidates. If the filter keeps 3,
        /// filteredOut is 1.
        /// </summary>
        private static List<Grouping.GroupingClashItem> SelectGroupableItems(
            Grouping.ClashGroupingAdapter.Snapshot snapshot, ClashTest test, GroupingPreset preset, out int filteredOut)
        {
            var all = preset.UngroupExistingFirst
                ? snapshot.Items.ToList()
                : snapshot.Items.Where(i => snapshot.ParentByGuid.TryGetValue(i.Guid, out var parent) && (object)parent == (object)test).ToList();
            var items = all.Where(i => GroupingFilter.Matches(preset.Filter, i)).ToList();
            filteredOut = all.Count - items.Count;
            return items;
        }

        /// <summary>
        /// Moves in-scope results out of every top-level group to the end of the test's root, then
        /// removes each group left empty. That includes groups that were already empty before the
        /// call.
        /// </summary>
        private static void UngroupInScope(DocumentClashTests clashTests, ClashTest test, HashSet<Guid> inScopeGuids)
        {
            // ToList copies the group list because TestsRemove changes test.Children during the
            // loop.
            foreach (var grp in ((GroupItem)test).Children.OfType<ClashResultGroup>().ToList())
            {
                int i = 0;
                while (i < grp.Children.Count)
                {
                    // The index stays put after a move, because the next child shifts into
                    // position i.
                    if (grp.Children[i] is ClashResult r && inScopeGuids.Contains(r.Guid))
                        clashTests.TestsMove(grp, i, test, test.Children.Count);
                    else
                        i++;
                }
                if (grp.Children.Count == 0)
                    clashTests.TestsRemove(test, grp);
            }
        }

        /// <summary>
        /// Appends a new group at the end of the test's children and renames it to the requested
        /// name. Returns null when the inserted copy cannot be found by its sentinel name.
        /// </summary>
        private static ClashResultGroup CreateGroup(DocumentClashTests clashTests, ClashTest test, string name)
        {
            var sentinel = SentinelPrefix + Guid.NewGuid().ToString("N");
            clashTests.TestsInsertCopy(test, test.Children.Count, new ClashResultGroup { DisplayName = sentinel });
            var group = ((GroupItem)test).Children.OfType<ClashResultGroup>().FirstOrDefault(g => g.DisplayName == sentinel);
            if (group != null)
                clashTests.TestsEditDisplayName(group, name);
            return group;
        }

        /// <summary>
        /// Searches three places in order: the destination group, where a match returns true
        /// without moving; the test's root; and then the test's other top-level groups. Nested
        /// groups are not searched. Returns false when the guid is not found.
        /// </summary>
        private static bool MoveResultInto(DocumentClashTests clashTests, ClashTest test, ClashResultGroup dest, Guid guid)
        {
            foreach (var child in ((GroupItem)dest).Children)
                if (child is ClashResult r && r.Guid == guid)
                    return true;

            // TestsMove takes a child index, so the position is counted while scanning instead of
            // keeping the object.
            int from = -1, idx = 0;
            foreach (var child in ((GroupItem)test).Children)
            {
                if (child is ClashResult r && r.Guid == guid) { from = idx; break; }
                idx++;
            }
            if (from >= 0)
            {
                // Appending at dest.Children.Count preserves the order in which members are moved
                // in.
                clashTests.TestsMove(test, from, dest, dest.Children.Count);
                return true;
            }

            foreach (var child in ((GroupItem)test).Children)
            {
                if (child is ClashResultGroup group && (object)group != (object)dest)
                {
                    int i = 0;
                    foreach (var c in group.Children)
                    {
                        if (c is ClashResult r && r.Guid == guid)
                        {
                            clashTests.TestsMove(group, i, dest, dest.Children.Count);
                            return true;
                        }
                        i++;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the matching result from the group to the end of the test's root. If the guid is
        /// not in the group, it does nothing.
        /// </summary>
        private static void MoveResultOutToRoot(DocumentClashTests clashTests, ClashTest test, ClashResultGroup group, Guid guid)
        {
            int idx = 0;
            foreach (var child in ((GroupItem)group).Children)
            {
                if (child is ClashResult r && r.Guid == guid)
                {
                    clashTests.TestsMove(group, idx, test, test.Children.Count);
                    return;
                }
                idx++;
            }
        }

        /// <summary>
        /// Processes each definition in one transaction. A DesiredOp of Delete, compared
        /// case-insensitively, removes all of the definition's known groups. Any other op makes the
        /// model's groups match the definition's member list, with at most one group per test. A
        /// null doc, tests list or defs list returns an empty result.
        /// </summary>
        public GroupApplyExplicitResult ApplyExplicit(
            Document doc,
            IReadOnlyList<ClashTest> tests,
            IReadOnlyList<PendingGroupSyncDto> defs,
            Action<int, int, string> progress = null,
            Func<bool> isCancelled = null,
            bool includeTestNameInGroupName = false)
        {
            var result = new GroupApplyExplicitResult();
            if (doc == null || tests == null || defs == null) return result;

            var clashTests = doc.GetClash().TestsData;

            // Map result guid -> test once.
            var resultToTest = new Dictionary<Guid, ClashTest>();
            // Built once before any edits, covering results at the root and one group level down.
            // If a guid appears in several tests, the later test wins.
            foreach (var t in tests)
            {
                if (t == null) continue;
                foreach (var child in ((GroupItem)t).Children)
                {
                    if (child is ClashResult r) { resultToTest[r.Guid] = t; continue; }
                    if (child is ClashResultGroup g)
                        foreach (var cc in g.Children)
                            if (cc is ClashResult r2) resultToTest[r2.Guid] = t;
                }
            }

            // Group guids already owned by some web group; these are never adopted by member match.
            var claimedGuids = new HashSet<Guid>();
            // Null definitions are skipped here. In the main loop, however, a null definition
            // throws inside the try and is reported as Failed.
            foreach (var d in defs)
            {
                if (d == null) continue;
                foreach (var s in d.NavGroupGuids ?? new List<string>())
                    if (Guid.TryParse(s, out var cg)) claimedGuids.Add(cg);
                if (Guid.TryParse(d.NavGroupGuid, out var cg2)) claimedGuids.Add(cg2);
            }

            int totalSteps = defs.Count;
            int step = 0;
            // Progress advances once per definition, including definitions that failed.
            Transaction txn = doc.IsActiveTransaction ? null : doc.BeginTransaction("Sync Clash Groups");
            try
            {
                foreach (var def in defs)
                {
                    if (isCancelled != null && isCancelled()) { result.Cancelled = true; break; }

                    try
                    {
                        // Collect every group guid known for this definition.
                        var knownGuids = new HashSet<Guid>();
                        foreach (var s in def.NavGroupGuids ?? new List<string>())
                            if (Guid.TryParse(s, out var kg)) knownGuids.Add(kg);
                        if (Guid.TryParse(def.NavGroupGuid, out var legacyG))
                            knownGuids.Add(legacyG);

                        if (string.Equals(def.DesiredOp, "Delete", StringComparison.OrdinalIgnoreCase))
                        {
                            // Remove every known instance.
                            foreach (var kg in knownGuids)
                                DeleteGroupByGuid(clashTests, tests, kg.ToString());
                            result.Reports.Add(new GroupSyncReportItemDto { WebGroupId = def.WebGroupId, Status = "Deleted" });
                        }
                        else
                        {
                            // Splits the members by owning test. For example, 5 guids with 3 in
                            // test A, 1 in test B and 1 unknown give byTest {A:3, B:1} and missing
                            // = 1. The missing count is reported only when no member resolves at
                            // all.
                            var byTest = new Dictionary<ClashTest, List<Guid>>();
                            int missing = 0;
                            foreach (var guidStr in def.MemberClashGuids ?? new List<string>())
                            {
                                if (!Guid.TryParse(guidStr, out var g) || !resultToTest.TryGetValue(g, out var t))
                                {
                                    missing++;
                                    continue;
                                }
                                if (!byTest.TryGetValue(t, out var list)) byTest[t] = list = new List<Guid>();
                                list.Add(g);
                            }

                            if (byTest.Count == 0)
                            {
                                result.Reports.Add(new GroupSyncReportItemDto
                                {
                                    WebGroupId = def.WebGroupId,
                                    Status = "Failed",
                                    Error = "No members found in the loaded model.",
                                    SkippedCount = missing
                                });
                            }
                            else
                            {
                                var keepGuids = new HashSet<Guid>();
                                foreach (var kv in byTest)
                                {
                                    var test = kv.Key;
                                    // With includeTestNameInGroupName set, each test's group is
                                    // named the definition name followed by the test's display
                                    // name in parentheses, so same-named groups in different tests
                                    // can be told apart.
                                    var testGroupName = includeTestNameInGroupName ? def.Name + " (" + test.DisplayName + ")" : def.Name;
                                    // Adopt an existing group by any known guid, else an unclaimed one that already holds a wanted member.
                                    var group = ((GroupItem)test).Children.OfType<ClashResultGroup>()
                                        .FirstOrDefault(x => knownGuids.Contains(x.Guid));
                                    // The fallback adopts a group that no definition claims but
                                    // that already holds a wanted member. This reuses the user's
                                    // existing folder instead of creating a duplicate.
                                    if (group == null)
                                    {
                                        var want = new HashSet<Guid>(kv.Value);
                                        group = ((GroupItem)test).Children.OfType<ClashResultGroup>()
                                            .FirstOrDefault(grp => !claimedGuids.Contains(grp.Guid) && grp.Children.OfType<ClashResult>().Any(r => want.Contains(r.Guid)));
                                    }
                                    if (group == null) group = CreateGroup(clashTests, test, testGroupName);

                                    int skippedInTest = 0;
                                    if (group != null)
                                    {
                                        // An ordinal comparison avoids issuing a rename edit when
                                        // the name already matches exactly.
                                        if (!string.Equals(group.DisplayName, testGroupName, StringComparison.Ordinal))
                                            clashTests.TestsEditDisplayName(group, testGroupName);
                                        foreach (var g in kv.Value)
                                            if (!MoveResultInto(clashTests, test, group, g)) skippedInTest++;

                                        // Un-assign anything in this test's group that isn't in the web group.
                                        var wanted = new HashSet<Guid>(kv.Value);
                                        // ToList takes the orphan guids first, because
                                        // MoveResultOutToRoot changes group.Children.
                                        foreach (var orphan in group.Children.OfType<ClashResult>()
                                                     .Where(r => !wanted.Contains(r.Guid)).Select(r => r.Guid).ToList())
                                            MoveResultOutToRoot(clashTests, test, group, orphan);
                                        // keepGuids protects this group from the stale-group
                                        // cleanup below. Adding it to claimedGuids stops later
                                        // definitions from adopting it by member match.
                                        keepGuids.Add(group.Guid);
                                        claimedGuids.Add(group.Guid);
                                    }

                                    // One report is added per test touched. A failed CreateGroup
                                    // reports Failed with a null NavGroupGuid.
                                    result.Reports.Add(new GroupSyncReportItemDto
                                    {
                                        WebGroupId = def.WebGroupId,
                                        NavGroupGuid = group?.Guid.ToString(),
                                        Status = group != null ? "Applied" : "Failed",
                                        Error = group == null ? "Could not create the group." : null,
                                        SkippedCount = skippedInTest
                                    });
                                }

                                // Remove known groups that were not reused.
                                foreach (var kg in knownGuids)
                                    if (!keepGuids.Contains(kg))
                                        DeleteGroupByGuid(clashTests, tests, kg.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "ApplyExplicit failed for web group {WebGroupId}", def?.WebGroupId);
                        result.Reports.Add(new GroupSyncReportItemDto
                        {
                            WebGroupId = def?.WebGroupId,
                            NavGroupGuid = def?.NavGroupGuid,
                            Status = "Failed",
                            Error = ex.Message
                        });
                    }

                    step++;
                    if (progress != null) progress(step, totalSteps, def?.Name);
                }
                // Per-definition failures are already caught inside the loop, so this commit still
                // runs after partial failures or a cancellation.
                txn?.Commit();
            }
            catch (Exception ex)
            {
                // A failure at this level is only logged. Reports already added remain in the
                // returned result.
                Logger.Error(ex, "ApplyExplicit run failed");
            }
            finally
            {
                txn?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Searches the tests in order and handles only the first top-level group with that guid.
        /// It moves every child of that group to the end of the test's root, then removes the
        /// group. Returns false for an unparsable guid or when no test holds the group.
        /// </summary>
        private static bool DeleteGroupByGuid(DocumentClashTests clashTests, IReadOnlyList<ClashTest> tests, string navGroupGuid)
        {
            if (!Guid.TryParse(navGroupGuid, out var guid)) return false;
            foreach (var t in tests)
            {
                var grp = ((GroupItem)t).Children.OfType<ClashResultGroup>().FirstOrDefault(g => g.Guid == guid);
                if (grp == null) continue;
                // Always moving index 0 works because each move shifts the remaining children down
                // by one.
                while (grp.Children.Count > 0)
                    clashTests.TestsMove(grp, 0, t, t.Children.Count);
                clashTests.TestsRemove(t, grp);
                return true;
            }
            return false;
        }
    }
}
