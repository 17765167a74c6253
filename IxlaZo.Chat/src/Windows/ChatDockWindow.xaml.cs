using System.Windows;
using System.Windows.Controls;
using Autodesk.Navisworks.Api;

#if NAVISWORKS

namespace IxlaZo.Chat.Windows
{
    public partial class ChatDockWindow : System.Windows.Controls.UserControl
    {
        public static Document navDocument { get; set; }


        public ChatDockWindow()
        {
            InitializeComponent();
        }
    }
}

#endif
