// Stand-in for the Navisworks host API (Autodesk.Navisworks.Api): the real one exists only inside the host
// program, so this keeps the host's state in memory with only the members the project's files call.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        private static Document _active;
        public static Document ActiveDocument => _active;
        public static Document MainDocument => _active;
        public static event EventHandler ActiveDocumentChanged;
        public static ApplicationGui Gui { get; } = new ApplicationGui();
        public static ApplicationOptions Options { get; } = new ApplicationOptions();
        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();

        /// <summary>The host's part: makes a loaded document the active one (null closes it).</summary>
        public static void SetActiveDocument(Document doc)
        {
            _active = doc;
            ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
        }

        private static readonly Stack<Progress> _progress = new Stack<Progress>();
        public static Progress BeginProgress(string title) { var p = new Progress(title); _progress.Push(p); return p; }
        public static void EndProgress() { if (_progress.Count > 0) _progress.Pop(); }
    }

    public class ApplicationGui
    {
        public ApplicationMainWindow MainWindow { get; } = new ApplicationMainWindow();
        /// <summary>The host account id; the host sets it on sign-in, empty means signed out.</summary>
        public string SignInUserId { get; set; }
    }

    public class ApplicationMainWindow { public IntPtr Handle { get; set; } }

    public class ApplicationOptions { public GridOptions Grids { get; } = new GridOptions(); }
    public class GridOptions { public bool Enabled { get; set; } = true; public bool XRayMode { get; set; } }

    public class Progress
    {
        public Progress(string title) { Title = title; }
        public string Title { get; }
        public double Fraction { get; private set; }
        /// <summary>The host's part: a user pressing Cancel.</summary>
        public bool IsCanceled { get; set; }
        public bool Update(double fraction) { Fraction = fraction; return !IsCanceled; }
    }

    /// <summary>Plug-ins are found as the host finds them: classes carrying [Plugin] in the loaded assemblies.</summary>
    public class ApplicationPlugins
    {
        private readonly Dictionary<string, PluginRecord> _records = new Dictionary<string, PluginRecord>();

        public IEnumerable<PluginRecord> PluginRecords
        {
            get
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                    {
                        if (t.IsAbstract || !typeof(Plugin).IsAssignableFrom(t)) continue;
                        var attr = (PluginAttribute)Attribute.GetCustomAttribute(t, typeof(PluginAttribute));
                        if (attr == null) continue;
                        string id = attr.Name + "." + attr.DeveloperId;
                        if (!_records.ContainsKey(id))
                            _records[id] = typeof(DockPanePlugin).IsAssignableFrom(t) ? new DockPanePluginRecord(id, attr.DisplayName, t) : new PluginRecord(id, attr.DisplayName, t);
                    }
                }
                return _records.Values.ToList();
            }
        }

        public PluginRecord FindPlugin(string id) => PluginRecords.FirstOrDefault(r => r.Name == id);
    }
}
