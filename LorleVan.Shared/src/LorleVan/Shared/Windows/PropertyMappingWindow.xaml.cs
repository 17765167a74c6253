/*
 * Keeps at most one property mapping window open through a static instance that the window's
 * Closed handler clears. Open either creates and shows a new window, with keyboard interop enabled
 * so it receives keys when opened modeless from a Windows Forms message loop, or restores and
 * activates the existing one. In both cases it then loads the requested model.
 */
using System.Windows;
using LorleVan.Shared.Windows;

namespace LorleVan.Shared.Windows
{
    public partial class PropertyMappingWindow : Window
    {
        private static PropertyMappingWindow _instance;

        public PropertyMappingWindow()
        {
            InitializeComponent();
            Closed += (s, e) =>
            {
                // The identity check keeps a closing old window from clearing a newer instance.
                if (_instance == this) _instance = null;
            };
        }

        public static void Open(string preselectedModel = null)
        {
            if (_instance == null)
            {
                _instance = new PropertyMappingWindow();
                System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(_instance);
                _instance.Show();
            }
            else
            {
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;
                _instance.Activate();
            }

            // Runs for new and reused windows alike, so a second Open call switches the open
            // window to the given model.
            _instance.LoadForModel(preselectedModel);
        }

        public void LoadForModel(string preselectedModel = null)
        {
            mappingControl.LoadForModel(preselectedModel);
        }
    }
}
