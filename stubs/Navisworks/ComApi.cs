// Stand-in for the Navisworks host's COM API and its bridge (Autodesk.Navisworks.Api.ComApi and
// Autodesk.Navisworks.Api.Interop.ComApi): the host's COM objects are not available here, so plain objects give the
// same reads over the in-memory document: an item's geometry as the triangles of its box, its placement matrix,
// the clash tests and results, saved views, and an image exporter that writes a blank picture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEObjectType { eObjectType_nwOpView }
    public enum nwEVertexProperty { eNORMAL }

    public interface InwBase { string ObjectName { get; } }
    public interface InwOpClashElement : InwBase { IEnumerable Tests(); }
    public interface InwOclClashTest { string name { get; } IEnumerable results(); }
    public interface InwOclTestResult { string name { get; } InwNvViewPoint GetSuitableViewPoint(); }
    public interface InwNvViewPoint { object Copy(); }
    public interface InwNvAnonView { InwNvViewPoint ViewPoint { get; set; } }
    public interface InwOpView { string name { get; set; } InwNvAnonView anonview { get; } }
    public interface InwSavedViewsColl { void Add(InwOpView view); object Last(); void RemoveLast(); }
    public interface InwOaProperty { string name { get; } object value { get; set; } }
    public interface InwOaPropertyVec { IEnumerable Properties(); }
    public interface InwOaPath { }
    public interface InwOaPath3 : InwOaPath { InwNodeFragsColl Fragments(); }
    public interface InwNodeFragsColl : IEnumerable { }
    public interface InwSimpleVertex { object coord { get; } object normal { get; } }
    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }
    public interface InwOaFragment3
    {
        object GetLocalToWorldMatrix();
        void GenerateSimplePrimitives(nwEVertexProperty properties, InwSimplePrimitivesCB callback);
    }

    public interface InwOpState10
    {
        IEnumerable Plugins();
        InwOaPropertyVec GetIOPluginOptions(string plugin);
        object ObjectFactory(nwEObjectType type);
        InwSavedViewsColl SavedViews();
        void ApplyView(InwOpView view);
        void DriveIOPlugin(string plugin, string path, InwOaPropertyVec options);
    }
}

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        private static NwState _state;
        /// <summary>The COM state of the active document.</summary>
        public static InwOpState10 State => _state?.Doc == Application.ActiveDocument ? _state : (_state = new NwState(Application.ActiveDocument));
        public static InwOaPath ToInwOaPath(ModelItem item) => new NwPath(item);
    }

    internal class NwState : InwOpState10
    {
        internal readonly Document Doc;
        private readonly NwViews _views = new NwViews();
        public NwState(Document doc) { Doc = doc; }

        public IEnumerable Plugins() => new object[] { new NwClashElement(Doc) };
        /// <summary>
        /// The plugin name is ignored here. Each call gives a fresh list holding only the image
        /// format option, set to JPEG, whereas the host returns the named plugin's own options.
        /// </summary>
        public InwOaPropertyVec GetIOPluginOptions(string plugin) => new NwPropertyVec();
        /// <summary>
        /// The type argument is ignored here and a view is always made, whereas the host's factory
        /// builds an object of the requested type.
        /// </summary>
        public object ObjectFactory(nwEObjectType type) => new NwView();
        public InwSavedViewsColl SavedViews() => _views;
        public void ApplyView(InwOpView view) { if (((NwView)view).anonview.ViewPoint is NwViewPoint vp) Doc.CurrentViewpoint.CopyFrom(vp.Value); }

        /// <summary>The image exporter: writes a blank picture in the chosen format.</summary>
        public void DriveIOPlugin(string plugin, string path, InwOaPropertyVec options)
        {
            string format = options.Properties().Cast<InwOaProperty>().FirstOrDefault(p => p.name == "export.image.format")?.value as string;
            // Either separator counts, so a Windows path names the same missing folder here as on Windows.
            string dir = System.IO.Path.GetDirectoryName(path.Replace('\\', '/'));
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir)) throw new System.IO.DirectoryNotFoundException(path);
            // The plugin name and every option other than the format are ignored, whereas the host
            // runs whichever plugin is named. The picture is always 800 by 600, and any format
            // value other than the PNG one gives JPEG.
            using (var image = new Bitmap(800, 600))
                image.Save(path, format == "lcodpexpng" ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }

    internal class NwProperty : InwOaProperty { public string name { get; set; } public object value { get; set; } }
    internal class NwPropertyVec : InwOaPropertyVec
    {
        private readonly List<NwProperty> _items = new List<NwProperty> { new NwProperty { name = "export.image.format", value = "lcodpexjpg" } };
        public IEnumerable Properties() => _items;
    }

    internal class NwViewPoint : InwNvViewPoint { public Viewpoint Value; public object Copy() => new NwViewPoint { Value = Value.CreateCopy() }; }
    internal class NwAnonView : InwNvAnonView { public InwNvViewPoint ViewPoint { get; set; } }
    internal class NwView : InwOpView { public string name { get; set; } public InwNvAnonView anonview { get; } = new NwAnonView(); }
    internal class NwViews : InwSavedViewsColl
    {
        private readonly List<InwOpView> _items = new List<InwOpView>();
        public void Add(InwOpView view) => _items.Add(view);
        public object Last() => _items.Last();
        public void RemoveLast() => _items.RemoveAt(_items.Count - 1);
    }

    internal class NwClashElement : InwOpClashElement
    {
        private readonly Document _doc;
        public NwClashElement(Document doc) { _doc = doc; }
        public string ObjectName => "nwOpClashElement";
        public IEnumerable Tests() => _doc.GetClash().TestsData.Value.TestsRoot.Children.OfType<ClashTest>().Select(t => new NwClashTest(t)).ToList();
    }

    internal class NwClashTest : InwOclClashTest
    {
        private readonly ClashTest _test;
        public NwClashTest(ClashTest test) { _test = test; }
        public string name => _test.DisplayName;
        public IEnumerable results() => _test.Children.SelectMany(c => c is ClashResultGroup g ? g.Children.Cast<SavedItem>() : new[] { c })
            .OfType<ClashResult>().Select(r => new NwTestResult(r)).ToList();
    }

    /// <summary>The suitable viewpoint looks at the result's centre from the front right top.</summary>
    internal class NwTestResult : InwOclTestResult
    {
        private readonly ClashResult _result;
        public NwTestResult(ClashResult result) { _result = result; }
        public string name => _result.DisplayName;
        public InwNvViewPoint GetSuitableViewPoint()
        {
            var vp = new Viewpoint();
            BoundingBox3D box = null;
            foreach (var i in new[] { _result.Item1, _result.Item2 }.Where(i => i != null))
                foreach (var c in i.BoundingBox()?.Corners() ?? Enumerable.Empty<Point3D>()) box = BoundingBox3D.Extend(box, c);
            vp.LookAt(box ?? new BoundingBox3D(_result.Center, _result.Center), 1, -1, 1);
            return new NwViewPoint { Value = vp };
        }
    }

    /// <summary>An item's path: ArrayData is the child index at each level below the model root.</summary>
    internal class NwPath : InwOaPath3
    {
        private readonly ModelItem _item;
        public NwPath(ModelItem item) { _item = item; }
        public Array ArrayData => _item.AncestorsAndSelf.Reverse().Skip(1).Select(i => i.Parent.Children.ToList().IndexOf(i)).ToArray();
        public InwNodeFragsColl Fragments() => new NwFragments(_item.HasGeometry ? new[] { new NwFragment(_item, this) } : new NwFragment[0]);
    }

    internal class NwFragments : InwNodeFragsColl
    {
        private readonly NwFragment[] _items;
        public NwFragments(NwFragment[] items) { _items = items; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    internal class NwMatrix { public Array Matrix { get; set; } }
    internal class NwVertex : InwSimpleVertex { public object coord { get; set; } public object normal { get; set; } }

    /// <summary>The item's geometry: its local box as twelve triangles, placed by the item's transform.</summary>
    internal class NwFragment : InwOaFragment3
    {
        private readonly ModelItem _item;
        public NwFragment(ModelItem item, NwPath path) { _item = item; this.path = path; }
        public NwPath path { get; }

        /// <summary>Column-major 4x4: the linear part by columns, then the translation.</summary>
        public object GetLocalToWorldMatrix()
        {
            var t = _item.Transform;
            if (t == null) return new NwMatrix { Matrix = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } };
            var m = new double[16];
            for (int col = 0; col < 3; col++)
                for (int row = 0; row < 3; row++) m[col * 4 + row] = t.Linear.Get(row, col);
            m[12] = t.Translation.X; m[13] = t.Translation.Y; m[14] = t.Translation.Z; m[15] = 1;
            return new NwMatrix { Matrix = m };
        }

        public void GenerateSimplePrimitives(nwEVertexProperty properties, InwSimplePrimitivesCB callback)
        {
            BoundingBox3D b = _item.Geometry;
            double[] xs = { b.Min.X, b.Max.X }, ys = { b.Min.Y, b.Max.Y }, zs = { b.Min.Z, b.Max.Z };
            // Each face: the fixed axis, its side, and the four corners in order around the face.
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side < 2; side++)
                {
                    var corners = new[] { (0, 0), (1, 0), (1, 1), (0, 1) }.Select(uv =>
                    {
                        int[] idx = new int[3];
                        idx[axis] = side; idx[(axis + 1) % 3] = uv.Item1; idx[(axis + 2) % 3] = uv.Item2;
                        var normal = new double[3]; normal[axis] = side == 0 ? -1 : 1;
                        return new NwVertex { coord = new[] { xs[idx[0]], ys[idx[1]], zs[idx[2]] }, normal = normal };
                    }).ToArray();
                    if (side == 0) Array.Reverse(corners);
                    callback.Triangle(corners[0], corners[1], corners[2]);
                    callback.Triangle(corners[0], corners[2], corners[3]);
                }
        }
    }
}
