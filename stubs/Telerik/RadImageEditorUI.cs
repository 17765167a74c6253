// Stand-in for Telerik's image editor (RadImageEditorUI, its editor and history): it shows the image;
// no markup tools, so there is never anything to undo.
using System;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Media.Imaging;

namespace Telerik.Windows.Controls
{
    public class RadImageEditorUI : ContentControl
    {
        public RadImageEditorUI()
        {
            Content = ImageEditor;
            Loaded += (s, e) => ImageEditorLoaded?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ImageEditorLoaded;

        public RadImageEditor ImageEditor { get; } = new RadImageEditor();

        public bool IsOpenButtonVisible { get; set; } = true;

        public RadBitmap Image
        {
            get => ImageEditor.Image;
            set => ImageEditor.Image = value;
        }
    }

    /// <summary>Shows the image; ScaleFactor 0 fits it to the available space.</summary>
    public class RadImageEditor : Image
    {
        private RadBitmap _image;
        private double _scaleFactor = 1;

        public ImageHistory History { get; } = new ImageHistory();

        public RadBitmap Image
        {
            get => _image;
            set { _image = value; Source = value?.Bitmap; }
        }

        public double ScaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                Stretch = value == 0 ? Stretch.Uniform : Stretch.None;
                LayoutTransform = value == 0 ? Transform.Identity : new ScaleTransform(value, value);
            }
        }
    }

    public class ImageHistory
    {
        public bool CanUndo { get; internal set; }
    }
}

namespace Telerik.Windows.Media.Imaging
{
    /// <summary>Stand-in for Telerik's RadBitmap: a writable copy of the source image.</summary>
    public class RadBitmap
    {
        public RadBitmap(System.Windows.Media.Imaging.BitmapSource source)
        {
            Bitmap = new System.Windows.Media.Imaging.WriteableBitmap(source);
        }

        public System.Windows.Media.Imaging.WriteableBitmap Bitmap { get; }
    }
}
