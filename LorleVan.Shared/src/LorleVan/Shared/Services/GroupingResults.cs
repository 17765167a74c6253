using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Services
{
    /// <summary>Counts of one grouping pass over the selected tests.</summary>
    public sealed class GroupingApplyResult
    {
        public int TestsProcessed { get; set; }
        public int GroupsCreated { get; set; }
        public int ResultsMoved { get; set; }
        public int Skipped { get; set; }
        public bool Cancelled { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }

    /// <summary>What grouping would do to one test.</summary>
    public sealed class TestGroupingPreview
    {
        public ClashTest Test { get; set; }
        public string TestName { get; set; }
        public List<GroupingBucket> Buckets { get; set; } = new List<GroupingBucket>();
        public List<GroupingBucket> UngroupedBuckets { get; set; } = new List<GroupingBucket>();
        public int GroupableCount { get; set; }
        public int GroupedCount { get; set; }
        public int UngroupedCount { get; set; }
        public int ExistingGroupCount { get; set; }
        public int FilteredOutCount { get; set; }
    }

    /// <summary>The workflow values of one clash inside a group.</summary>
    public sealed class GroupWorkflowChild
    {
        public ClashStatus Status { get; set; }
        public int? Priority { get; set; }
        public string Assignee { get; set; }
        public string AssigneeId { get; set; }
    }

    public static class GroupWorkflowRollup
    {
        public sealed class Result
        {
            public ClashStatus Status { get; set; }
            public int? Priority { get; set; }
            public bool HasAssigneeConsensus { get; set; }
            public string Assignee { get; set; }
            public string AssigneeId { get; set; }
        }

        private static readonly ClashStatus[] Progress =
            { ClashStatus.New, ClashStatus.Active, ClashStatus.Reviewed, ClashStatus.Approved, ClashStatus.Resolved };

        /// <summary>
        /// A group is as far along as its least advanced clash (New next to any other status counts
        /// as Active), takes its most urgent priority, and keeps an assignee only when all its
        /// clashes share one. Null without children.
        /// </summary>
        public static Result Aggregate(IEnumerable<GroupWorkflowChild> children)
        {
            var list = (children ?? Enumerable.Empty<GroupWorkflowChild>()).Where(c => c != null).ToList();
            if (list.Count == 0) return null;
            var status = list.Select(c => c.Status).OrderBy(s => System.Array.IndexOf(Progress, s)).First();
            if (status == ClashStatus.New && list.Any(c => c.Status != ClashStatus.New)) status = ClashStatus.Active;
            var assignees = list.Select(c => new { Id = c.AssigneeId ?? string.Empty, Name = c.Assignee ?? string.Empty })
                .Select(a => a.Id.Length > 0 ? "id:" + a.Id : "name:" + a.Name.Trim().ToLowerInvariant()).Distinct().Count();
            return new Result
            {
                Status = status,
                Priority = list.Where(c => c.Priority.HasValue).Select(c => c.Priority).Max(),
                HasAssigneeConsensus = assignees == 1,
                Assignee = list[0].Assignee,
                AssigneeId = list[0].AssigneeId
            };
        }
    }
}
