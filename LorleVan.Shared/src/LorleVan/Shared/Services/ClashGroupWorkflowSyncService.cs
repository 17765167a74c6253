/*
 * Rolls the workflow fields of clash results up to the clash groups that hold them. Apply walks
 * each group of each test returned by GetTests, and for a group containing at least one clash
 * whose Guid is in the given set it snapshots every child, aggregates their status, priority and
 * assignee into a rollup, and writes the differing fields (plus an optional comment) to the group
 * through DocumentClashTests. Because the code treats those group edits as able to alter the
 * children, each child is copied before editing and replaced afterwards, falling back to rewriting
 * the snapshot fields one by one when a copy cannot be put back. It returns how many groups were
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using NLog;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Holds no instance state; the only shared member is the static logger.
    /// </summary>
    public sealed class ClashGroupWorkflowSyncService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns 0 without touching anything when any argument object is null or the synced set
        /// is empty. The three sync flags gate each field independently, and the comment is added
        /// whenever addComment is set and commentText is not blank, even if no field differs. A
        /// group that throws is logged and skipped, so the remaining groups are still processed.
        /// </summary>
        public int Apply(
            Document doc,
            DocumentClashTests clashTests,
            ISet<Guid> syncedClashGuids,
            bool syncPriority,
            bool syncStatus,
            bool syncContact,
            bool addComment,
            string commentText,
            string authorName)
        {
            if (doc == null || clashTests == null ||
                syncedClashGuids == null || syncedClashGuids.Count == 0)
            {
                return 0;
            }

            var synced = 0;

            foreach (ClashTest test in LorleVan.Shared.Helpers.NavCompat.GetTests(clashTests))
            {
                // Groups and their children are copied to lists first, so edits and child
                // replacements inside the loop do not change the collections being enumerated.
                foreach (var group in test.Children
                    .OfType<ClashResultGroup>()
                    .ToList())
                {
                    var children = group.Children
                        .OfType<ClashResult>()
                        .ToList();

                    // Empty groups are skipped: they have nothing to aggregate and cannot hold a
                    // synced clash.
                    if (children.Count == 0) continue;

                    // One synced child is enough to roll up the whole group, unsynced children
                    // included.
                    var containsSyncedClash = children.Any(c =>
                        syncedClashGuids.Contains(c.Guid));

                    if (!containsSyncedClash)
                    {
                        continue;
                    }

                    try
                    {
                        // Index is the position within this ClashResult-only list, and it is the
                        // slot later passed to TestsReplaceWithCopy.
                        var originalChildren = children
                            .Select((clash, index) => Snapshot(clash, index))
                            .ToList();

                        var rollup = GroupWorkflowRollup.Aggregate(
                            originalChildren.Select(s => s.Value));

                        // A null rollup leaves the group unchanged and uncounted.
                        if (rollup == null) continue;

                        var status = ToNavisworksStatus(rollup.Status);
                        // Without assignee consensus the target is an empty value, so a group that
                        // currently has an assignee gets written with an empty id and name.
                        var assignee = rollup.HasAssigneeConsensus
                            ? new AssigneeValue
                            {
                                InternalId = rollup.AssigneeId,
                                DisplayName = rollup.Assignee
                            }
                            : new AssigneeValue();
                        // Each change flag needs its sync switch and a real difference, so
                        // matching fields cost no edit; priority is left alone whenever the rollup
                        // carries none.
                        var changeStatus = syncStatus && group.Status != status;
                        var changeAssignee = syncContact && !SameAssignee(ReadAssignee(group), assignee);
                        var changePriority = syncPriority &&
                            rollup.Priority.HasValue &&
                            group.Priority != rollup.Priority.Value;
                        var shouldEditGroup = changeStatus ||
                            changeAssignee ||
                            (addComment && !string.IsNullOrWhiteSpace(commentText)) ||
                            changePriority;

                        // Groups with nothing to change are not counted as synced.
                        if (!shouldEditGroup)
                        {
                            continue;
                        }

                        // A comment-only edit skips the copy-and-replace step; only status,
                        // priority and assignee edits trigger it.
                        var shouldRestoreChildren = changeStatus ||
                            changeAssignee ||
                            changePriority;
                        if (shouldRestoreChildren)
                        {
                            // Copies are taken before any group edit so they hold the children's
                            // original state. If one copy fails, those already made are disposed
                            // and the exception reaches the outer catch, so the group is skipped
                            // with no edits applied.
                            try
                            {
                                foreach (var child in originalChildren)
                                {
                                    child.Copy = child.Clash.CreateCopy() as ClashResult;
                                }
                            }
                            catch
                            {
                                foreach (var child in originalChildren)
                                {
                                    child.Copy?.Dispose();
                                }
                                throw;
                            }
                        }

                        // Edits run in the order status, priority, assignee, comment; the finally
                        // block restores children even if one of them throws, after which the
                        // outer catch logs the group as failed.
                        try
                        {
                            if (changeStatus)
                            {
                                EditStatus(clashTests, group, status, authorName);
                            }

                            if (changePriority)
                            {
                                clashTests.TestsEditResultPriority(group, rollup.Priority.Value);
                            }

                            if (changeAssignee)
                            {
                                EditAssignee(clashTests, group, assignee);
                            }

                            if (addComment && !string.IsNullOrWhiteSpace(commentText))
                            {
                                // Existing group comments are copied into a new collection and the
                                // new one appended, so they survive when the whole collection is
                                // passed to TestsEditResultComments.
                                var comments = new CommentCollection();
                                comments.CopyFrom(group.Comments);
                                comments.Add(LorleVan.Shared.Helpers.NavCompat.CreateCommentWithAuthor(
                                    doc,
                                    commentText,
                                    CommentStatus.New,
                                    authorName));
                                clashTests.TestsEditResultComments(group, comments);
                            }
                        }
                        finally
                        {
                            // Each child is restored separately: a successful TestsReplaceWithCopy
                            // puts back the entire clash; otherwise only the fields changed on the
                            // group are rewritten from the snapshot, each inside its own
                            // TryRestore so one failure does not stop the rest.
                            foreach (var snapshot in originalChildren)
                            {
                                var preserved = false;
                                if (shouldRestoreChildren && snapshot.Copy != null)
                                {
                                    try
                                    {
                                        clashTests.TestsReplaceWithCopy(
                                            group,
                                            snapshot.Index,
                                            snapshot.Copy);
                                        preserved = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(
                                            ex,
                                            "Failed to restore complete clash {ClashGuid} after rolling up group {GroupGuid}; falling back to workflow fields",
                                            snapshot.Clash.Guid,
                                            group.Guid);
                                    }
                                    finally
                                    {
                                        // The copy is disposed whether the replace succeeded or
                                        // failed, so no copy outlives this group.
                                        snapshot.Copy.Dispose();
                                    }
                                }

                                if (preserved)
                                {
                                    continue;
                                }

                                if (changeStatus)
                                {
                                    TryRestore(
                                        () => EditStatus(clashTests, snapshot.Clash, snapshot.Status, authorName),
                                        "status",
                                        snapshot.Clash.Guid,
                                        group.Guid);
                                }
                                // Priority is restored only when the snapshot holds a value.
                                if (changePriority && snapshot.Priority.HasValue)
                                {
                                    TryRestore(
                                        () => clashTests.TestsEditResultPriority(
                                            snapshot.Clash,
                                            snapshot.Priority.Value),
                                        "priority",
                                        snapshot.Clash.Guid,
                                        group.Guid);
                                }
                                if (changeAssignee)
                                {
                                    TryRestore(
                                        () => EditAssignee(
                                            clashTests,
                                            snapshot.Clash,
                                            snapshot.Assignee),
                                        "assignee",
                                        snapshot.Clash.Guid,
                                        group.Guid);
                                }
                            }
                        }

                        // Reached after restoration, whose failures are caught and logged rather
                        // than thrown.
                        synced++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(
                            ex,
                            "Failed to roll up workflow values for clash group {GroupGuid} in test {TestName}",
                            group.Guid,
                            test.DisplayName);
                    }
                }
            }

            return synced;
        }

        /// <summary>
        /// Runs one fallback restore and logs a failure instead of rethrowing, so the remaining
        /// fields and children still get restored.
        /// </summary>
        private static void TryRestore(
            Action restore,
            string field,
            Guid clashGuid,
            Guid groupGuid)
        {
            try
            {
                restore();
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    "Failed to restore {Field} on clash {ClashGuid} after rolling up group {GroupGuid}",
                    field,
                    clashGuid,
                    groupGuid);
            }
        }

        /// <summary>
        /// When either side has a non-blank internal id, both ids must be present and ordinally
        /// equal and the display names must also match ignoring case; otherwise display names alone
        /// decide. For example ids u1 and u1 with names Ann and " ann " match after trimming, while
        /// id u1 against no id differs even with identical names. Two empty values match, since
        /// null equals null.
        /// </summary>
        private static bool SameAssignee(AssigneeValue left, AssigneeValue right)
        {
            var leftId = Normalize(left?.InternalId);
            var rightId = Normalize(right?.InternalId);
            if (leftId != null || rightId != null)
            {
                return leftId != null &&
                    rightId != null &&
                    string.Equals(leftId, rightId, StringComparison.Ordinal) &&
                    string.Equals(
                        Normalize(left?.DisplayName),
                        Normalize(right?.DisplayName),
                        StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(
                Normalize(left?.DisplayName),
                Normalize(right?.DisplayName),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Captures the raw Navisworks values used for fallback restoration and, in Value, the
        /// converted form handed to the rollup.
        /// </summary>
        private static ChildSnapshot Snapshot(ClashResult clash, int index)
        {
            int? priority = clash.Priority;
            var assignee = ReadAssignee(clash);
            return new ChildSnapshot
            {
                Index = index,
                Clash = clash,
                Status = clash.Status,
                Priority = priority,
                Assignee = assignee,
                Value = new GroupWorkflowChild
                {
                    Status = LorleVan.Shared.Helpers.ClashConversionHelper.ConvertClashStatus(clash.Status),
                    Priority = priority,
                    Assignee = assignee.DisplayName,
                    AssigneeId = assignee.InternalId
                }
            };
        }

        /// <summary>
        /// Any status outside the five listed values maps to Active.
        /// </summary>
        private static ClashResultStatus ToNavisworksStatus(LorleVan.Shared.Models.ClashStatus status)
        {
            switch (status)
            {
                case LorleVan.Shared.Models.ClashStatus.New:
                    return ClashResultStatus.New;
                case LorleVan.Shared.Models.ClashStatus.Active:
                    return ClashResultStatus.Active;
                case LorleVan.Shared.Models.ClashStatus.Reviewed:
                    return ClashResultStatus.Reviewed;
                case LorleVan.Shared.Models.ClashStatus.Approved:
                    return ClashResultStatus.Approved;
                case LorleVan.Shared.Models.ClashStatus.Resolved:
                    return ClashResultStatus.Resolved;
                default:
                    return ClashResultStatus.Active;
            }
        }

        /// <summary>
        /// The Assignee from AssignedTo is disposed on leaving the using block, so its strings are
        /// copied into a plain AssigneeValue first; a missing assignee becomes an empty value.
        /// </summary>
        private static AssigneeValue ReadAssignee(IClashResult result)
        {
            using (var assignee = result.AssignedTo)
            {
                return assignee == null
                    ? new AssigneeValue()
                    : new AssigneeValue
                    {
                        InternalId = assignee.InternalId,
                        DisplayName = assignee.DisplayName
                    };
            }
        }

        /// <summary>
        /// Builds a temporary Assignee with null fields replaced by empty strings and disposes it
        /// after the edit call.
        /// </summary>
        private static void EditAssignee(
            DocumentClashTests clashTests,
            IClashResult result,
            AssigneeValue value)
        {
            using (var assignee = new Assignee
            {
                InternalId = value?.InternalId ?? string.Empty,
                DisplayName = value?.DisplayName ?? string.Empty
            })
            {
                clashTests.TestsEditResultAssignedTo(result, assignee);
            }
        }

        /// <summary>
        /// Blank or whitespace strings become null and others are trimmed, so " Ann " equals "Ann"
        /// and "" equals null.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Passes the author name, or an empty string when null, as an Assignee alongside the new
        /// status.
        /// </summary>
        private static void EditStatus(
            DocumentClashTests clashTests,
            IClashResult result,
            ClashResultStatus status,
            string authorName)
        {
            using (var assignee = new Assignee
            {
                DisplayName = authorName ?? string.Empty
            })
            {
                clashTests.TestsEditResultStatus(result, status, assignee);
            }
        }

        /// <summary>
        /// Per-child state for one group; Copy is set only when children are being restored and is
        /// disposed in the restoring finally block.
        /// </summary>
        private sealed class ChildSnapshot
        {
            public int Index { get; set; }
            public ClashResult Clash { get; set; }
            public ClashResult Copy { get; set; }
            public ClashResultStatus Status { get; set; }
            public int? Priority { get; set; }
            public AssigneeValue Assignee { get; set; }
            public GroupWorkflowChild Value { get; set; }
        }

        /// <summary>
        /// Plain copy of an assignee's id and name, detached from the disposable Navisworks
        /// Assignee.
        /// </summary>
        private sealed class AssigneeValue
        {
            public string InternalId { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
