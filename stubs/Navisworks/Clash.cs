// Stand-in for the Navisworks host API's clash part (Autodesk.Navisworks.Api.Clash): the host's clash detective is
// not available here, so tests, result groups and results live in memory, are changed only through
// DocumentClashTests, and a run finds clashes from the items' bounding boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document doc) => doc.Clash ?? (doc.Clash = new DocumentClash(doc));
    }

    public class DocumentClash
    {
        internal DocumentClash(Document doc) { TestsData = new DocumentClashTests(doc); }
        public DocumentClashTests TestsData { get; }
    }

    public class DocumentClashTestsValue { public GroupItem TestsRoot { get; } = new FolderItem { DisplayName = "Tests" }; }

    public enum ClashTestType { Hard, Clearance }
    public enum ClashTestStatus { New, Ok, Old }
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public interface IClashResult
    {
        Assignee AssignedTo { get; }
        ClashResultStatus Status { get; }
        int Priority { get; }
        CommentCollection Comments { get; }
    }

    public class ClashSelection
    {
        public Selection Selection { get; internal set; } = new Selection();
        public bool SelfIntersect { get; set; }
        internal ClashSelection Copy() => new ClashSelection { Selection = Selection.Copy(), SelfIntersect = SelfIntersect };
    }

    public class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        public double Tolerance { get; set; }
        public DateTime? LastRun { get; internal set; }
        public ClashTestStatus Status { get; internal set; }
        public ClashSelection SelectionA { get; private set; } = new ClashSelection();
        public ClashSelection SelectionB { get; private set; } = new ClashSelection();

        protected override void CopyParts()
        {
            base.CopyParts();
            SelectionA = SelectionA.Copy();
            SelectionB = SelectionB.Copy();
        }

        internal override void CopyValues(SavedItem from)
        {
            base.CopyValues(from);
            var t = (ClashTest)from;
            TestType = t.TestType; Tolerance = t.Tolerance; SelectionA = t.SelectionA.Copy(); SelectionB = t.SelectionB.Copy();
        }
    }

    public class ClashResultGroup : GroupItem, IClashResult
    {
        public Assignee AssignedTo { get; internal set; }
        public ClashResultStatus Status { get; internal set; }
        public int Priority { get; internal set; }
        public string Description { get; internal set; }
        public CommentCollection Comments { get; internal set; } = new CommentCollection();

        protected override void CopyParts()
        {
            base.CopyParts();
            var c = new CommentCollection(); c.CopyFrom(Comments); Comments = c;
        }
    }

    public class ClashResult : SavedItem, IClashResult, IDisposable
    {
        /// <summary>The host's part: a result as a loaded document holds it.</summary>
        public ClashResult(string displayName, ModelItem item1, ModelItem item2, Point3D center, double distance)
        {
            DisplayName = displayName; Item1 = item1; Item2 = item2; Center = center; Distance = distance; CreatedTime = DateTime.Now;
        }

        public ModelItem Item1 { get; }
        public ModelItem Item2 { get; }
        public ModelItem CompositeItem1 => Item1?.FindFirstObjectAncestor() ?? Item1;
        public ModelItem CompositeItem2 => Item2?.FindFirstObjectAncestor() ?? Item2;
        public Point3D Center { get; internal set; }
        public double Distance { get; internal set; }
        public DateTime? CreatedTime { get; }
        public Assignee AssignedTo { get; internal set; }
        public ClashResultStatus Status { get; internal set; }
        public int Priority { get; internal set; }
        public string Description { get; internal set; }
        public CommentCollection Comments { get; internal set; } = new CommentCollection();
        public void Dispose() { }

        protected override void CopyParts() { var c = new CommentCollection(); c.CopyFrom(Comments); Comments = c; }
    }

    /// <summary>Every change to tests, groups and results goes through here, as in the host.</summary>
    public class DocumentClashTests
    {
        private readonly Document _doc;
        internal DocumentClashTests(Document doc) { _doc = doc; }
        public DocumentClashTestsValue Value { get; } = new DocumentClashTestsValue();

        public void TestsAddCopy(GroupItem parent, SavedItem item) => parent.Children.Insert(parent.Children.Count, item.CreateCopy());
        public void TestsInsertCopy(GroupItem parent, int index, SavedItem item) => parent.Children.Insert(index, item.CreateCopy());
        public void TestsReplaceWithCopy(GroupItem parent, int index, SavedItem item) { parent.Children.RemoveAt(index); parent.Children.Insert(index, item.CreateCopy()); }
        public void TestsEditTestFromCopy(ClashTest test, ClashTest copy) => test.CopyValues(copy);
        public void TestsEditDisplayName(SavedItem item, string name) => item.DisplayName = name;
        public void TestsEditResultDescription(IClashResult result, string text) => Edit(result, false, r => r.Description = text, g => g.Description = text);
        public void TestsEditResultComments(IClashResult result, CommentCollection comments) => Edit(result, false, r => r.Comments = Copy(comments), g => g.Comments = Copy(comments));

        // A group's status, assignee and priority reach its results too.
        public void TestsEditResultStatus(IClashResult result, ClashResultStatus status, Assignee by) => Edit(result, true, r => r.Status = status, g => g.Status = status);
        public void TestsEditResultAssignedTo(IClashResult result, Assignee to) => Edit(result, true, r => r.AssignedTo = Copy(to), g => g.AssignedTo = Copy(to));
        public void TestsEditResultPriority(IClashResult result, int priority) => Edit(result, true, r => r.Priority = priority, g => g.Priority = priority);

        public void TestsRemove(GroupItem parent, SavedItem item)
        {
            int i = parent.Children.IndexOf(item);
            if (i < 0) throw new ArgumentException("The item is not a child of the given parent.");
            parent.Children.RemoveAt(i);
        }

        public void TestsMove(GroupItem oldParent, int oldIndex, GroupItem newParent, int newIndex)
        {
            var item = oldParent.Children[oldIndex];
            oldParent.Children.RemoveAt(oldIndex);
            newParent.Children.Insert(newIndex, item);
        }

        private static CommentCollection Copy(CommentCollection c) { var n = new CommentCollection(); n.CopyFrom(c); return n; }
        private static Assignee Copy(Assignee a) => a == null ? null : new Assignee { DisplayName = a.DisplayName, InternalId = a.InternalId };

        private static void Edit(IClashResult target, bool intoGroup, Action<ClashResult> onResult, Action<ClashResultGroup> onGroup)
        {
            if (target is ClashResult c) onResult(c);
            if (target is ClashResultGroup g)
            {
                onGroup(g);
                if (intoGroup) foreach (var r in g.Children.OfType<ClashResult>()) onResult(r);
            }
        }

        /// <summary>
        /// Finds the pairs of geometry items (side A against side B, or A against itself) whose boxes overlap (hard) or come
        /// within the tolerance (clearance). Results still found keep their state; new pairs are added as New; results no
        /// longer found become Resolved.
        /// </summary>
        public void TestsRunTest(ClashTest test)
        {
            List<ModelItem> Side(ClashSelection s) => s.Selection.Resolve(_doc).SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Distinct().ToList();
            var a = Side(test.SelectionA);
            var b = test.SelectionA.SelfIntersect ? a : Side(test.SelectionB);
            var old = test.Children.SelectMany(c => c is ClashResultGroup g ? g.Children.Cast<SavedItem>() : new[] { c }).OfType<ClashResult>().ToList();
            var found = new HashSet<ClashResult>();
            int number = old.Count;
            var seen = new HashSet<Tuple<ModelItem, ModelItem>>();
            foreach (var i1 in a)
                foreach (var i2 in b)
                {
                    if (i1 == i2 || i1.Ancestors.Contains(i2) || i2.Ancestors.Contains(i1) || seen.Contains(Tuple.Create(i2, i1)) || !seen.Add(Tuple.Create(i1, i2))) continue;
                    BoundingBox3D p = i1.BoundingBox(), q = i2.BoundingBox();
                    double gap = Math.Max(Math.Max(Math.Max(p.Min.X - q.Max.X, q.Min.X - p.Max.X), Math.Max(p.Min.Y - q.Max.Y, q.Min.Y - p.Max.Y)),
                                          Math.Max(p.Min.Z - q.Max.Z, q.Min.Z - p.Max.Z));
                    if (test.TestType == ClashTestType.Hard ? gap >= -test.Tolerance : gap >= test.Tolerance) continue;
                    var center = new Point3D((Math.Max(p.Min.X, q.Min.X) + Math.Min(p.Max.X, q.Max.X)) / 2,
                        (Math.Max(p.Min.Y, q.Min.Y) + Math.Min(p.Max.Y, q.Max.Y)) / 2, (Math.Max(p.Min.Z, q.Min.Z) + Math.Min(p.Max.Z, q.Max.Z)) / 2);
                    var hit = old.FirstOrDefault(r => (r.Item1 == i1 && r.Item2 == i2) || (r.Item1 == i2 && r.Item2 == i1));
                    if (hit == null)
                        test.Children.Insert(test.Children.Count, hit = new ClashResult("Clash" + ++number, i1, i2, center, gap));
                    else { hit.Center = center; hit.Distance = gap; if (hit.Status == ClashResultStatus.Resolved) hit.Status = ClashResultStatus.Active; }
                    found.Add(hit);
                }
            foreach (var r in old.Where(r => !found.Contains(r))) r.Status = ClashResultStatus.Resolved;
            test.LastRun = DateTime.Now;
            test.Status = ClashTestStatus.Ok;
        }
    }
}
