/*
 * Shows a captured bitmap in a Telerik image editor so the user can mark it up and add a
 * description, then hands the result to a caller-supplied callback. On Send, the editor's current
 * bitmap is exported to PNG bytes through ImageService. The bytes, the description text and a
 * markup flag go to OnSendAsync, which must be set before the user clicks Send. A failed export, a
 * false result or an exception from the callback keeps the window open with the failure message
 * shown. A successful send, or having no callback at all, closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Media.Imaging;
using IxlaZo.Chat.Services;
using LorleVan.Shared.Localization;

namespace IxlaZo.Chat.Windows
{
    /// <summary>
    /// Interaction logic for AddImageWindow.xaml
    /// </summary>
    public partial class AddImageWindow : Window
    {
        /// <summary>
        /// Callback invoked by the Send button with the exported image bytes, the user description,
        /// and whether the image carries markup (the editor has undoable edits). Returns true when
        /// the send succeeded (the window closes); false keeps the window open with the
        /// "upload failed" message shown.
        /// </summary>
        public Func<byte[], string, bool, Task<bool>> OnSendAsync { get; set; }

        private readonly ImageService _imageService = new ImageService();

        public AddImageWindow(BitmapSource captured)
        {
            InitializeComponent();
            imageEditorUI.IsOpenButtonVisible = false;
            // With a null capture the editor stays empty, so Send finds no bitmap and only shows
            // the failure message.
            if (captured != null)
                imageEditorUI.Image = new RadBitmap(captured);
        }
        public void MultilineTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder stays visible for text made only of whitespace, not just for empty
            // text.
            PlaceholderText.Visibility = string.IsNullOrWhiteSpace(MultilineTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
        private void imageEditor_ImageEditorLoaded(object sender, System.EventArgs e)
        {
            imageEditorUI.ImageEditor.ScaleFactor = 0;
        }

      

        private void IncludeObjectsRadioButtons_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            RadRadioButton radioButton = sender as RadRadioButton;
            // Only tooltips that are non-empty strings are copied; any other tooltip leaves the
            // previous description text unchanged.
            if (radioButton != null && !string.IsNullOrEmpty(radioButton.ToolTip as string))
            {
                SelectionDescriptionTextBlock.Text = radioButton.ToolTip.ToString();

            }
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the message from an earlier failed attempt so it only reflects this attempt.
            UploadFailedText.Visibility = Visibility.Collapsed;
            var exportedImage = imageEditorUI.ImageEditor?.Image?.Bitmap;
            if (exportedImage == null || !_imageService.TryExportImage(exportedImage, "markup.png", out byte[] pngBytes))
            {
                UploadFailedText.Visibility = Visibility.Visible;
                return;
            }

            // Whitespace-only input is sent as an empty string; any other text is passed through
            // untrimmed.
            var userText = string.IsNullOrWhiteSpace(MultilineTextBox.Text) ? string.Empty : MultilineTextBox.Text;
            // Markup is inferred from undo history: a missing editor or history counts as no
            // markup.
            bool hasMarkup = imageEditorUI.ImageEditor?.History?.CanUndo ?? false;
            // With no callback, the exported bytes are discarded and the window simply closes.
            if (OnSendAsync == null)
            {
                this.Close();
                return;
            }

            // Disabling Send during the await stops a second click from starting an overlapping
            // send.
            SendButton.IsEnabled = false;
            bool succeeded;
            try
            {
                succeeded = await OnSendAsync(pngBytes, userText, hasMarkup);
            }
            catch (Exception exc)
            {
                // An exception is logged and handled exactly like a false result, so the window
                // stays open.
                Logger.Warn(exc, "AddImageWindow: OnSendAsync threw; treating as a failed send");
                succeeded = false;
            }
            finally
            {
                SendButton.IsEnabled = true;
            }

            if (succeeded)
                this.Close();
            else
                UploadFailedText.Visibility = Visibility.Visible;
        }
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
