using System;
using System.IO;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace HostExample
{
    /// <summary>
    /// Plays the host: creates the WPF application, opens a small model in the Navisworks stand-in, loads the two
    /// plug-ins from Plugins/, creates MainApplication and runs the ribbon command named on the command line.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "ID_Tab_1_Panel_2_SplitButton_1";
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose };
            Autodesk.Navisworks.Api.Application.SetActiveDocument(BuildDocument());

            var plugins = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            foreach (var name in new[] { "IxlaZo", "IxlaZo.Chat" })
                Assembly.LoadFrom(Path.Combine(plugins, name, name + ".dll"));
            var record = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorleVan.co.velsaro");
            record.LoadPlugin();
            ((CommandHandlerPlugin)record.LoadedPlugin).ExecuteCommand(command);

            // A modeless window (search sets, clash titles) keeps the example running until it is closed.
            if (app.Windows.Count > 0) app.Run();
        }

        /// <summary>Two models whose walls and beams overlap, as the host would load them.</summary>
        private static Document BuildDocument()
        {
            var doc = new Document(Path.Combine(Path.GetTempPath(), "HostExample.nwf"));
            foreach (var (file, category, x) in new[] { ("Arch.nwc", "Walls", 0.0), ("Struct.nwc", "Structural Framing", 0.5) })
            {
                var root = new ModelItem(file);
                var level = root.Add(new ModelItem("Level 1"));
                for (int i = 0; i < 3; i++)
                {
                    var box = new BoundingBox3D(new Point3D(x + i * 3, 0, 0), new Point3D(x + i * 3 + 1, 1, 3));
                    level.Add(new ModelItem(category + " " + i, category, box) { IsObject = true, InstanceGuid = Guid.NewGuid() })
                        .SetProperty("Item", "Name", VariantData.FromDisplayString(category + " " + i))
                        .SetProperty("Item", "Layer", VariantData.FromDisplayString("Level 1"))
                        .SetProperty("Item", "Source File", VariantData.FromDisplayString(file))
                        .SetProperty("Element", "Category", VariantData.FromDisplayString(category));
                }
                doc.Models.Add(new Model(file, root));
            }
            return doc;
        }
    }
}
