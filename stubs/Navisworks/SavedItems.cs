// Stand-in for the Navisworks host API's saved items and selection sets (Autodesk.Navisworks.Api): the host keeps
// saved sets, folders and clash tests in trees of saved items; here those trees live in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem : NativeHandle
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; internal set; } = Guid.NewGuid();
        public virtual bool IsGroup => false;
        public GroupItem Parent { get; internal set; }

        /// <summary>A detached deep copy keeping the Guid.</summary>
        public SavedItem CreateCopy()
        {
            var copy = (SavedItem)MemberwiseClone();
            copy.Parent = null;
            copy.CopyParts();
            return copy;
        }

        /// <summary>Replaces the parts a copy must not share with the original.</summary>
        protected virtual void CopyParts() { }

        /// <summary>Takes the values of <paramref name="from"/>, keeping identity, place and children.</summary>
        internal virtual void CopyValues(SavedItem from) => DisplayName = from.DisplayName;

        public override string ToString() => DisplayName;
    }

    public class SavedItemCollection : IEnumerable<SavedItem>
    {
        private readonly List<SavedItem> _items = new List<SavedItem>();
        private readonly GroupItem _owner;
        internal SavedItemCollection(GroupItem owner) { _owner = owner; }

        public int Count => _items.Count;
        public SavedItem this[int index] => _items[index];
        public int IndexOf(SavedItem item) => _items.IndexOf(item);

        internal void Insert(int index, SavedItem item) { item.Parent = _owner; _items.Insert(Math.Min(Math.Max(index, 0), _items.Count), item); }
        internal void RemoveAt(int index) { _items[index].Parent = null; _items.RemoveAt(index); }
        internal void Reset(IEnumerable<SavedItem> items) { _items.Clear(); foreach (var i in items) Insert(_items.Count, i); }

        public IEnumerator<SavedItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupItem : SavedItem
    {
        public GroupItem() { Children = new SavedItemCollection(this); }
        public override bool IsGroup => true;
        public SavedItemCollection Children { get; private set; }

        protected override void CopyParts()
        {
            var children = Children.ToList();
            Children = new SavedItemCollection(this);
            Children.Reset(children.Select(c => c.CreateCopy()));
        }

        /// <summary>The first item with the Guid in this tree (this group included).</summary>
        internal SavedItem Find(Guid guid)
        {
            if (Guid == guid) return this;
            foreach (var c in Children)
            {
                var hit = c is GroupItem g ? g.Find(guid) : c.Guid == guid ? c : null;
                if (hit != null) return hit;
            }
            return null;
        }
    }

    public class FolderItem : GroupItem { }

    public class SelectionSet : SavedItem
    {
        private ModelItemCollection _items;

        /// <summary>A search set, whose items are found anew each time it is used.</summary>
        public SelectionSet(Search search) { Search = search; }
        /// <summary>A set of fixed items.</summary>
        public SelectionSet(ModelItemCollection items) { _items = new ModelItemCollection(); _items.CopyFrom(items); }

        public Search Search { get; private set; }
        public bool HasSearch => Search != null;
        internal IEnumerable<ModelItem> Resolve(Document doc, int depth) => HasSearch ? Search.Evaluate(doc, depth) : _items;

        public bool ValueEquals(SelectionSet other) => other != null && DisplayName == other.DisplayName
            && (HasSearch ? other.HasSearch && Search.ValueEquals(other.Search)
                          : !other.HasSearch && _items.SequenceEqual(other._items));

        protected override void CopyParts()
        {
            if (HasSearch) Search = Search.Copy();
            else { var items = _items; _items = new ModelItemCollection(); _items.CopyFrom(items); }
        }

        internal override void CopyValues(SavedItem from)
        {
            base.CopyValues(from);
            var copy = (SelectionSet)from.CreateCopy();
            Search = copy.Search;
            _items = copy._items;
        }
    }

    /// <summary>A reference to a saved set or folder, resolved in the document when used.</summary>
    public class SelectionSource
    {
        internal SelectionSource(Guid target) { Target = target; }
        internal Guid Target { get; }
    }

    public class SelectionSourceCollection : IEnumerable<SelectionSource>
    {
        private readonly List<SelectionSource> _items = new List<SelectionSource>();
        public int Count => _items.Count;
        public void Add(SelectionSource source) => _items.Add(source);
        public bool ValueEquals(SelectionSourceCollection other) => other != null && _items.Select(s => s.Target).SequenceEqual(other._items.Select(s => s.Target));
        public IEnumerator<SelectionSource> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>What a search or clash side starts from: everything, fixed items, or saved sets.</summary>
    public class Selection
    {
        private bool _all;
        private ModelItemCollection _items = new ModelItemCollection();
        public SelectionSourceCollection SelectionSources { get; private set; } = new SelectionSourceCollection();

        public bool HasExplicitSelection => _items.Count > 0;
        public bool HasSelectionSources => SelectionSources.Count > 0;
        public bool IsClear => !_all && !HasExplicitSelection && !HasSelectionSources;

        public void SelectAll() { Clear(); _all = true; }
        public void CopyFrom(IEnumerable<ModelItem> items) { Clear(); _items.CopyFrom(items); }
        public void CopyFrom(SelectionSourceCollection sources) { Clear(); foreach (var s in sources) SelectionSources.Add(s); }
        private void Clear() { _all = false; _items = new ModelItemCollection(); SelectionSources = new SelectionSourceCollection(); }

        internal Selection Copy()
        {
            var copy = new Selection { _all = _all };
            copy._items.CopyFrom(_items);
            foreach (var s in SelectionSources) copy.SelectionSources.Add(s);
            return copy;
        }

        internal bool ValueEquals(Selection other) => _all == other._all && _items.SequenceEqual(other._items) && SelectionSources.ValueEquals(other.SelectionSources);

        /// <summary>The items this selection stands for in the document (saved sets are resolved now).</summary>
        internal IEnumerable<ModelItem> Resolve(Document doc, int depth = 0)
        {
            if (_all) return doc.Models.RootItems;
            var result = new List<ModelItem>(_items);
            foreach (var s in SelectionSources) Collect(doc, doc.SelectionSets.RootItem.Find(s.Target), result, depth);
            return result.Distinct();
        }

        private static void Collect(Document doc, SavedItem item, List<ModelItem> into, int depth)
        {
            if (depth > 32) return; // a set whose search names itself would never end
            if (item is SelectionSet set) into.AddRange(set.Resolve(doc, depth + 1));
            else if (item is GroupItem g) foreach (var c in g.Children) Collect(doc, c, into, depth + 1);
        }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentSelectionSets
    {
        private readonly Document _doc;
        internal DocumentSelectionSets(Document doc) { _doc = doc; }

        public GroupItem RootItem { get; } = new FolderItem { DisplayName = "Sets" };
        public SavedItemCollection Value => RootItem.Children;

        public void AddCopy(SavedItem item) => AddCopy(RootItem, item);
        public void AddCopy(GroupItem parent, SavedItem item) => parent.Children.Insert(parent.Children.Count, item.CreateCopy());
        public void ReplaceWithCopy(GroupItem parent, int index, SavedItem item) { parent.Children.RemoveAt(index); parent.Children.Insert(index, item.CreateCopy()); }
        public SelectionSource CreateSelectionSource(SavedItem item) => new SelectionSource(item.Guid);
        public SavedItem ResolveGuid(Guid guid) => RootItem.Find(guid);

        public bool Remove(SavedItem item)
        {
            var parent = item.Parent;
            int index = parent?.Children.IndexOf(item) ?? -1;
            if (index < 0) return false;
            parent.Children.RemoveAt(index);
            return true;
        }

        public void Move(GroupItem oldParent, int oldIndex, GroupItem newParent, int newIndex)
        {
            var item = oldParent.Children[oldIndex];
            oldParent.Children.RemoveAt(oldIndex);
            newParent.Children.Insert(newIndex, item);
        }
    }
}
