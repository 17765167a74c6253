// Stand-in for the Navisworks host API's model tree (Autodesk.Navisworks.Api): the host loads models into a tree
// of items with property categories; here the tree is built in memory by the caller (the host's part).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public abstract class NativeHandle { }

    public class Model
    {
        /// <summary>The host's part: a loaded file whose tree starts at <paramref name="root"/>.</summary>
        public Model(string fileName, ModelItem root, Units units = Units.Meters)
        {
            FileName = SourceFileName = fileName;
            RootItem = root;
            root.OwnerModel = this;
            Units = units;
        }
        public string FileName { get; }
        public string SourceFileName { get; set; }
        public ModelItem RootItem { get; }
        public Guid SourceGuid { get; set; } = Guid.NewGuid();
        public Transform3D Transform { get; set; }
        public Units Units { get; }
    }

    public class ModelItem : NativeHandle
    {
        private readonly List<ModelItem> _children = new List<ModelItem>();
        internal Model OwnerModel;
        internal Color TemporaryColor, PermanentColor;
        internal double? TemporaryTransparency, PermanentTransparency;

        /// <summary>The host's part: an item with its own geometry box (in its local space), or none.</summary>
        public ModelItem(string displayName, string className = null, BoundingBox3D geometry = null)
        {
            DisplayName = displayName;
            ClassName = ClassDisplayName = className ?? string.Empty;
            Geometry = geometry;
        }

        /// <summary>The host's part: adds a child and returns it.</summary>
        public ModelItem Add(ModelItem child) { child.Parent = this; _children.Add(child); return child; }

        /// <summary>The host's part: sets a property; internal names default to the display names.</summary>
        public ModelItem SetProperty(string category, string property, VariantData value, string categoryName = null, string propertyName = null)
        {
            PropertyCategories.Set(new NamedConstant(categoryName ?? category, category), new NamedConstant(propertyName ?? property, property), value);
            return this;
        }

        public BoundingBox3D Geometry { get; set; }
        /// <summary>Marks the item the host counts as an object (the item that carries an element's properties).</summary>
        public bool IsObject { get; set; }
        public string DisplayName { get; set; }
        public string ClassName { get; set; }
        public string ClassDisplayName { get; set; }
        public Guid InstanceGuid { get; set; }
        public Transform3D Transform { get; set; }
        /// <summary>
        /// The setter is internal, so callers cannot hide an item. An item stays unhidden unless
        /// this stub's own code sets it, whereas in the host this property follows what the user
        /// has hidden.
        /// </summary>
        public bool IsHidden { get; internal set; }
        public ModelItem Parent { get; private set; }
        /// <summary>The nearest model whose root is this item or an ancestor (models can be nested in a federation).</summary>
        public Model Model => AncestorsAndSelf.FirstOrDefault(i => i.OwnerModel != null)?.OwnerModel;
        /// <summary>True for the root item of a loaded model.</summary>
        public bool HasModel => OwnerModel != null;
        public bool HasGeometry => Geometry != null;
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        public IEnumerable<ModelItem> Children => _children.AsReadOnly();
        public IEnumerable<ModelItem> Ancestors { get { for (var p = Parent; p != null; p = p.Parent) yield return p; } }
        public IEnumerable<ModelItem> AncestorsAndSelf => new[] { this }.Concat(Ancestors);
        public IEnumerable<ModelItem> Descendants => _children.SelectMany(c => c.DescendantsAndSelf);
        public IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(Descendants);

        public ModelItem FindFirstObjectAncestor() => AncestorsAndSelf.FirstOrDefault(i => i.IsObject);

        /// <summary>World box of the item's own and its descendants' geometry; null when there is none.</summary>
        public BoundingBox3D BoundingBox()
        {
            BoundingBox3D box = null;
            foreach (var i in DescendantsAndSelf.Where(d => d.HasGeometry))
                foreach (var c in i.Geometry.Corners())
                    box = BoundingBox3D.Extend(box, i.Transform == null ? c : i.Transform.Apply(c));
            return box;
        }
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();
        public int Count => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Add(ModelItem item) { if (!_items.Contains(item)) _items.Add(item); }
        public void AddRange(IEnumerable<ModelItem> items) { foreach (var i in items.ToList()) Add(i); }
        public bool Contains(ModelItem item) => _items.Contains(item);
        public void Remove(ModelItem item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public void CopyFrom(IEnumerable<ModelItem> items) { var copy = items.ToList(); _items.Clear(); AddRange(copy); }

        /// <summary>Becomes the fewest items that cover everything in the document outside the current items.</summary>
        public void Invert(Document doc)
        {
            var kept = new HashSet<ModelItem>(_items);
            var above = new HashSet<ModelItem>(_items.SelectMany(i => i.Ancestors));
            var result = new List<ModelItem>();
            void Walk(ModelItem m)
            {
                if (kept.Contains(m)) return;
                if (above.Contains(m)) foreach (var c in m.Children) Walk(c);
                else result.Add(m);
            }
            foreach (var root in doc.Models.RootItems) Walk(root);
            _items.Clear();
            _items.AddRange(result);
        }

        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyCategoryCollection : IEnumerable<PropertyCategory>
    {
        private readonly List<PropertyCategory> _items = new List<PropertyCategory>();
        public PropertyCategory FindCategoryByDisplayName(string name) => _items.FirstOrDefault(c => c.DisplayName == name);
        public PropertyCategory FindCategoryByName(string name) => _items.FirstOrDefault(c => c.Name == name);
        public DataProperty FindPropertyByDisplayName(string category, string property) => FindCategoryByDisplayName(category)?.Properties.FindPropertyByDisplayName(property);

        internal void Set(NamedConstant category, NamedConstant property, VariantData value)
        {
            var cat = FindCategoryByName(category.Name);
            if (cat == null) _items.Add(cat = new PropertyCategory(category.Name, category.DisplayName));
            cat.Properties.Set(property, value);
        }

        public IEnumerator<PropertyCategory> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyCategory
    {
        internal PropertyCategory(string name, string displayName) { Name = name; DisplayName = displayName; }
        public string Name { get; }
        public string DisplayName { get; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();
    }

    public class DataPropertyCollection : IEnumerable<DataProperty>
    {
        private readonly List<DataProperty> _items = new List<DataProperty>();
        public DataProperty FindPropertyByDisplayName(string name) => _items.FirstOrDefault(p => p.DisplayName == name);
        public DataProperty FindPropertyByName(string name) => _items.FirstOrDefault(p => p.Name == name);

        internal void Set(NamedConstant property, VariantData value)
        {
            _items.RemoveAll(p => p.Name == property.Name);
            _items.Add(new DataProperty(property.Name, property.DisplayName, value));
        }

        public IEnumerator<DataProperty> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DataProperty
    {
        internal DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName; Value = value; }
        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    public class NamedConstant
    {
        public NamedConstant(string name, string displayName) { Name = name; DisplayName = displayName; }
        public string Name { get; }
        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    public enum VariantDataType
    {
        None, Boolean, DateTime, DisplayString, Double, DoubleAngle, DoubleArea, DoubleLength, DoubleVolume,
        IdentifierString, Int32, NamedConstant, Point2D, Point3D
    }

    public class VariantData
    {
        private readonly object _value;

        /// <summary>The host's part: a typed value (string, bool, int, double, DateTime, NamedConstant, Point2D or Point3D).</summary>
        public VariantData(VariantDataType type, object value) { DataType = type; _value = value; }

        public static VariantData FromDisplayString(string value) => new VariantData(VariantDataType.DisplayString, value);
        public static VariantData FromDouble(double value) => new VariantData(VariantDataType.Double, value);

        public VariantDataType DataType { get; }
        public bool IsBoolean => DataType == VariantDataType.Boolean;
        public bool IsDateTime => DataType == VariantDataType.DateTime;
        public bool IsDisplayString => DataType == VariantDataType.DisplayString;
        public bool IsDouble => DataType == VariantDataType.Double;
        public bool IsDoubleAngle => DataType == VariantDataType.DoubleAngle;
        public bool IsDoubleArea => DataType == VariantDataType.DoubleArea;
        public bool IsDoubleLength => DataType == VariantDataType.DoubleLength;
        public bool IsDoubleVolume => DataType == VariantDataType.DoubleVolume;
        public bool IsIdentifierString => DataType == VariantDataType.IdentifierString;
        public bool IsInt32 => DataType == VariantDataType.Int32;
        public bool IsNamedConstant => DataType == VariantDataType.NamedConstant;
        public bool IsPoint2D => DataType == VariantDataType.Point2D;
        public bool IsPoint3D => DataType == VariantDataType.Point3D;

        public bool ToBoolean() => (bool)_value;
        public DateTime ToDateTime() => (DateTime)_value;
        public string ToDisplayString() => ToString();
        public double ToDouble() => Convert.ToDouble(_value, CultureInfo.InvariantCulture);
        public double ToDoubleAngle() => ToDouble();
        public double ToDoubleArea() => ToDouble();
        public double ToDoubleLength() => ToDouble();
        public double ToDoubleVolume() => ToDouble();
        public string ToIdentifierString() => (string)_value;
        public int ToInt32() => (int)_value;
        public NamedConstant ToNamedConstant() => (NamedConstant)_value;
        public Point2D ToPoint2D() => (Point2D)_value;
        public Point3D ToPoint3D() => (Point3D)_value;

        /// <summary>True for the numeric kinds, which searches compare as numbers.</summary>
        internal bool IsNumber => _value is double || _value is int;
        /// <summary>
        /// Gives only the value, in invariant culture, or an empty string for null. The host's
        /// VariantData.ToString puts the data type in front of the value (for example
        /// "DisplayString:" and then the text). Code that compares or shows ToString results
        /// therefore sees different strings here than in the host.
        /// </summary>
        public override string ToString() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
