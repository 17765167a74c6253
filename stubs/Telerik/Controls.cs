// Stand-in for the Telerik UI for WPF controls the XAML names (telerik: prefix). Each is the nearest
// WPF control, so the markup's properties and events are the WPF ones.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadButton : Button { }

    public class RadRadioButton : RadioButton { }

    public class RadComboBox : ComboBox { }

    public class RadListBox : ListBox { }

    /// <summary>Holds its content; while IsBusy the content takes no input and shows the wait cursor.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false, (d, e) =>
            {
                var c = (RadBusyIndicator)d;
                var busy = (bool)e.NewValue;
                c.IsEnabled = !busy;
                c.Cursor = busy ? Cursors.Wait : null;
            }));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }
    }
}
