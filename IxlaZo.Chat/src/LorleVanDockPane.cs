/*
 * Registers a resizable Navisworks dock pane that shows a WPF ChatDockWindow inside a WinForms
 * ElementHost, building the host when the pane opens and disposing it when the pane closes.
 */
using Autodesk.Navisworks.Api.Plugins;
using IxlaZo.Chat.Windows;
using System.Windows.Forms.Integration;
using WinFormsControl = System.Windows.Forms.Control;

namespace IxlaZo.Chat
{
    [Plugin("LorleVanDockPane",
            "VelsaRo",
            DisplayName = "IxlaZo",
            ToolTip = "")]
    [DockPanePlugin(755, 575, FixedSize = false, AutoScroll = true, MinimumWidth = 450, MinimumHeight = 280)]
    public class LorleVanDockPane : DockPanePlugin
    {
        public override WinFormsControl CreateControlPane()
        {
            var host = new ElementHost();

            if (host.Child == null)
                host.Child = new ChatDockWindow();

            host.AutoSize = true;

            host.Dock = System.Windows.Forms.DockStyle.Right;
            // Forces the WinForms handle to exist before the host is handed back to Navisworks.
            host.CreateControl();

            return host;
        }

        public override void DestroyControlPane(WinFormsControl pane)
        {
            // Releases the ElementHost that CreateControlPane built.
            pane.Dispose();
        }
    }
}
