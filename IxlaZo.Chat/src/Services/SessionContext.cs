/*
 * Holds the chat session state: the current session id, the list of past conversation summaries
 * and the ones the user picked. Each property raises PropertyChanged when it is assigned a
 * different value, so bound views refresh. LoadHistoricalChats fills HistoricalChats from
 * Global.ApiClient. CaptureActiveViewImage renders the active Navisworks view to a PNG on disk and
 * returns it as a frozen WPF image together with its path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using IxlaZo.Shared;
using Autodesk.Navisworks.Api;
using IxlaZo.Shared.Models;
using IxlaZo.Shared.Services;
using AppDocument = Autodesk.Navisworks.Api.Document;

namespace IxlaZo.Chat.Services
{
    public class SessionContext : ISessionContext, INotifyPropertyChanged
    {
        private string _currentSessionId;
        /// <summary>
        /// Both collections start as null, and HistoricalChats stays null until LoadHistoricalChats
        /// succeeds or a caller assigns it.
        /// </summary>
        private ObservableCollection<AIConversationSummary> _historicalChats;
        private ObservableCollection<AIConversationSummary> _selectedHistoricalChats;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising a change with no subscribers a no-op.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string CurrentSessionId
        {
           
            get => _currentSessionId;
            set
            {
                // Raises a change only on a real change, so bindings don't refresh for repeated
                // identical ids.
                if (_currentSessionId != value)
                {
                    _currentSessionId = value;
                    OnPropertyChanged(nameof(CurrentSessionId));
                }
            }
        }

        public ObservableCollection<AIConversationSummary> HistoricalChats
        {
            get => _historicalChats;
            set
            {
                // Reference comparison: replacing the collection with a new one always notifies,
                // even if its contents are equal.
                if (_historicalChats != value)
                {
                    _historicalChats = value;
                    OnPropertyChanged(nameof(HistoricalChats));
                }
            }
        }

        public ObservableCollection<AIConversationSummary> SelectedHistoricalChats
        {
            get => _selectedHistoricalChats;
            set
            {
                // Adding or removing items in the same collection does not pass through this
                // setter; only the collection's own CollectionChanged event reports those edits.
                if (_selectedHistoricalChats != value)
                {
                    _selectedHistoricalChats = value;
                    OnPropertyChanged(nameof(SelectedHistoricalChats));
                }
            }
        }

        private List<string> _fileArray = new List<string>();

        public SessionContext()
        {
        }

        /// <summary>
        /// If Global.ApiClient is null, the awaited call throws and the empty catch swallows it, so
        /// the method simply returns.
        /// </summary>
        public async System.Threading.Tasks.Task LoadHistoricalChats()
        {
            try
            {
                // Only replaces the collection when the call succeeds; otherwise the previous
                // history is kept and errors are swallowed.
                var (chats, ok) = await Global.ApiClient.GetConversationsAsync();
                if (ok && chats != null)
                    HistoricalChats = new ObservableCollection<AIConversationSummary>(chats);
            }
            catch (Exception)
            {
            }
        }

        public (BitmapImage image, string fileName) CaptureActiveViewImage()
        { 
             // Both the document and its ActiveView are used without a null check.
             AppDocument currentDoc = Autodesk.Navisworks.Api.Application.ActiveDocument;


            Bitmap image = null;


            // Always 1600x900, whatever the window's aspect ratio.
            image = currentDoc.ActiveView.GenerateImage(ImageGenerationStyle.ScenePlusOverlay, 1600, 900, false);


            // Files are saved beside the executing assembly in SavedViewpoints, which is created
            // on first use.
            var path = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "SavedViewpoints"
            );
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The name has one-second resolution, e.g. SavedView_yyyyMMdd_HHmmss.png, so two
            // captures in the same second get the same path.
            var fileName = Path.Combine(
                path,
                $"SavedView_{DateTime.Now:yyyyMMdd_HHmmss}.png"
            );
            // The bitmap is encoded to PNG in memory first, and the finished bytes are then
            // written to the file in one call.
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);


                // FileMode.Create truncates any existing file of the same name, so a same-second
                // capture replaces the earlier one.
                using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    var imageBytes = stream.ToArray();
                    fileStream.Write(imageBytes, 0, imageBytes.Length);
                }

            }
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(fileName, UriKind.Absolute);
            // OnLoad reads the file fully during EndInit, so the PNG is not held locked
            // afterwards.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            // Freezing makes the image read-only, so it can be handed to code on other threads.
            bitmapImage.Freeze();


            // The path is returned with the image so the caller can refer to the saved file later.
            return (bitmapImage, fileName);

        }

       
    }
}
