// Stand-in for the Navisworks host API's document (Autodesk.Navisworks.Api): the host loads and shows documents;
// here a document is built in memory (the host's part: new Document, Models.Add, Application.SetActiveDocument)
// and keeps its selection, hidden state, colours, saved sets, clash tests and viewpoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop;

namespace Autodesk.Navisworks.Api
{
    public class Document
    {
        public Document(string fileName = null, Units units = Units.Meters)
        {
            CurrentFileName = fileName;
            Units = units;
            Models = new DocumentModels(this);
            SelectionSets = new DocumentSelectionSets(this);
            ActiveView = new View(this);
            State = new LcOpState(this);
        }

        internal DocumentClash Clash;
        internal int OpenTransactions;

        public string CurrentFileName { get; private set; }
        public string FileName => CurrentFileName;
        public string Title => CurrentFileName == null ? "Untitled" : Path.GetFileName(CurrentFileName);
        public string SuggestedFileName => CurrentFileName ?? "Untitled.nwd";
        public Units Units { get; }
        public bool IsClear => Models.Count == 0;
        public DocumentModels Models { get; }
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public DocumentSelectionSets SelectionSets { get; }
        public DocumentGrids Grids { get; } = new DocumentGrids();
        public View ActiveView { get; }
        public object State { get; }
        public bool IsActiveTransaction => OpenTransactions > 0;

        public Transaction BeginTransaction(string name) => new Transaction(this, name);

        /// <summary>Writes the list of the document's model files; the stand-in has no file format of its own.</summary>
        public void SaveFile(string path)
        {
            File.WriteAllLines(path, Models.Select(m => m.FileName));
            CurrentFileName = path;
        }

        public BoundingBox3D GetBoundingBox(bool ignoreHidden)
        {
            BoundingBox3D box = null;
            foreach (var item in Models.RootItems.SelectMany(r => r.DescendantsAndSelf))
                if (item.HasGeometry && !(ignoreHidden && item.AncestorsAndSelf.Any(a => a.IsHidden)))
                    foreach (var c in item.BoundingBox().Corners()) box = BoundingBox3D.Extend(box, c);
            return box;
        }

        public Comment CreateCommentWithUniqueId(string body, CommentStatus status, Assignee author) =>
            new Comment(body, status, author?.DisplayName);
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Document _doc;
        private readonly List<SavedItem> _tests, _sets;
        private bool _done;

        /// <summary>The outermost transaction keeps copies of the saved sets and clash tests to put back if it is not committed.</summary>
        internal Transaction(Document doc, string name)
        {
            _doc = doc;
            Name = name;
            if (doc.OpenTransactions++ == 0)
            {
                _tests = doc.GetClash().TestsData.Value.TestsRoot.Children.Select(c => c.CreateCopy()).ToList();
                _sets = doc.SelectionSets.RootItem.Children.Select(c => c.CreateCopy()).ToList();
            }
        }

        public string Name { get; }
        public void Commit() { if (!_done) { _done = true; _doc.OpenTransactions--; } }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _doc.OpenTransactions--;
            if (_tests == null) return;
            _doc.GetClash().TestsData.Value.TestsRoot.Children.Reset(_tests);
            _doc.SelectionSets.RootItem.Children.Reset(_sets);
        }
    }

    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Comment
    {
        internal Comment(string body, CommentStatus status, string author)
        {
            Body = body; Status = status; Author = author; Id = Guid.NewGuid(); CreationDate = DateTime.Now;
        }
        public Guid Id { get; }
        public string Body { get; }
        public CommentStatus Status { get; }
        public string Author { get; }
        public DateTime CreationDate { get; }
    }

    public class CommentCollection : IEnumerable<Comment>
    {
        private readonly List<Comment> _items = new List<Comment>();
        public int Count => _items.Count;
        public void Add(Comment c) => _items.Add(c);
        public void AddRange(IEnumerable<Comment> items) => _items.AddRange(items.ToList());
        public void CopyFrom(IEnumerable<Comment> items) { var copy = items.ToList(); _items.Clear(); _items.AddRange(copy); }
        public IEnumerator<Comment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Assignee : IDisposable
    {
        public string DisplayName { get; set; }
        public string InternalId { get; set; }
        public void Dispose() { }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> _models = new List<Model>();
        internal DocumentModels(Document doc) { }

        /// <summary>The host's part: appends a loaded model.</summary>
        public void Add(Model model) => _models.Add(model);

        public int Count => _models.Count;
        public IEnumerable<ModelItem> RootItems => _models.Select(m => m.RootItem);
        private IEnumerable<ModelItem> All => RootItems.SelectMany(r => r.DescendantsAndSelf);

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden) { foreach (var i in items.ToList()) i.IsHidden = hidden; }
        public void ResetAllHidden() { foreach (var i in All) i.IsHidden = false; }
        /// <summary>Models built here carry no hidden items of their own, so their state is "all shown".</summary>
        public void ResetAllHiddenToModelState() => ResetAllHidden();

        public void OverridePermanentColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) i.PermanentColor = color; }
        public void OverridePermanentTransparency(IEnumerable<ModelItem> items, double t) { foreach (var i in items) i.PermanentTransparency = t; }
        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) i.TemporaryColor = color; }
        public void OverrideTemporaryTransparency(IEnumerable<ModelItem> items, double t) { foreach (var i in items) i.TemporaryTransparency = t; }
        public void ResetPermanentMaterials(IEnumerable<ModelItem> items) { foreach (var i in items) { i.PermanentColor = null; i.PermanentTransparency = null; } }
        public void ResetTemporaryMaterials(IEnumerable<ModelItem> items) { foreach (var i in items) { i.TemporaryColor = null; i.TemporaryTransparency = null; } }
        public void ResetAllPermanentMaterials() => ResetPermanentMaterials(All);
        public void ResetAllTemporaryMaterials() => ResetTemporaryMaterials(All);

        public IEnumerator<Model> GetEnumerator() => _models.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
        public event EventHandler Changed;
        public bool IsEmpty => SelectedItems.Count == 0;
        public void Add(ModelItem item) { SelectedItems.Add(item); Changed?.Invoke(this, EventArgs.Empty); }
        public void AddRange(IEnumerable<ModelItem> items) { SelectedItems.AddRange(items); Changed?.Invoke(this, EventArgs.Empty); }
        public void Clear() { SelectedItems.Clear(); Changed?.Invoke(this, EventArgs.Empty); }
        public void CopyFrom(IEnumerable<ModelItem> items) { SelectedItems.CopyFrom(items); Changed?.Invoke(this, EventArgs.Empty); }
    }

    public class DocumentGrids
    {
        /// <summary>The host's part: the document's grid systems.</summary>
        public List<GridSystem> Systems { get; } = new List<GridSystem>();
        public GridSystem ActiveSystem { get; set; }
    }
}
