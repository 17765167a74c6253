/*
 * Shows one image in a window, loaded either from an absolute URI string or from an in-memory byte
 * array. Both constructors then set the localized title. Unusable input leaves the image empty
 * rather than failing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using LorleVan.Shared.Localization;

namespace IxlaZo.Chat.Windows
{
    /// <summary>
    /// Interaction logic for ImageViewer.xaml
    /// </summary>
    public partial class ImageViewer : Window
    {
        public ImageViewer()
        {
            InitializeComponent();
        }

        public ImageViewer(string imageUrl) : this()
        {
            // Relative or malformed strings fail TryCreate and are skipped, so the window opens
            // blank.
            if (!string.IsNullOrEmpty(imageUrl) && Uri.TryCreate(imageUrl, UriKind.Absolute, out Uri uriResult))
            {
                imageViewer.Source = new BitmapImage(uriResult);
            }
            this.Title = LocalizationHelper.GetString("ImageViewer_Title");
        }

        public ImageViewer(byte[] imageBytes) : this()
        {
            if (imageBytes != null && imageBytes.Length > 0)
            {
                using (var ms = new MemoryStream(imageBytes))
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is why the MemoryStream
                    // may be disposed when the using block ends.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    imageViewer.Source = bitmap;
                }
            }
            this.Title = LocalizationHelper.GetString("ImageViewer_Title");
        }
    }
}
