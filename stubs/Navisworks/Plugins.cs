// Stand-in for the Navisworks host API's plug-in part (Autodesk.Navisworks.Api.Plugins): the host that loads
// plug-ins is not available here, so this holds the attributes and base classes the project's plug-ins use.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class Plugin { }

    public abstract class CommandHandlerPlugin : Plugin
    {
        /// <summary>
        /// Unlike the host's CommandHandlerPlugin, this base class has no overridable
        /// CanExecuteCommand. A plug-in's command state cannot be overridden or checked against
        /// this stub, so only ExecuteCommand is ever reached.
        /// </summary>
        public abstract int ExecuteCommand(string name, params string[] parameters);
    }

    public abstract class DockPanePlugin : Plugin
    {
        public abstract System.Windows.Forms.Control CreateControlPane();
        public abstract void DestroyControlPane(System.Windows.Forms.Control pane);
        public bool Visible { get; set; }
    }

    public class PluginRecord
    {
        private readonly Type _type;
        internal PluginRecord(string name, string displayName, Type type) { Name = name; DisplayName = displayName; _type = type; }
        public string Name { get; }
        public string DisplayName { get; }
        public bool IsEnabled { get; set; } = true;
        public Plugin LoadedPlugin { get; private set; }
        public void LoadPlugin() { if (LoadedPlugin == null) LoadedPlugin = (Plugin)Activator.CreateInstance(_type); }
    }

    public class DockPanePluginRecord : PluginRecord
    {
        internal DockPanePluginRecord(string name, string displayName, Type type) : base(name, displayName, type) { }
    }

    public enum CallCanExecute { HasActiveDocument, NoActiveDocument }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StringsAttribute : Attribute { public StringsAttribute(string file) { File = file; } public string File { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute { public RibbonLayoutAttribute(string file) { File = file; } public string File { get; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }
        public string Id { get; }
        public CallCanExecute CallCanExecute { get; set; }
        public bool CanToggle { get; set; }
        public bool LoadForCanExecute { get; set; }
        public string Shortcut { get; set; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public bool FixedSize { get; set; }
        public bool AutoScroll { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
    }
}
