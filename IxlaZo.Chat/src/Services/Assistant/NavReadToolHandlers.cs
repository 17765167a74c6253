using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Navisworks;

namespace IxlaZo.Chat.Services.Assistant
{
    /// <summary>
    /// Client tools that read the open model for the assistant: what is selected, and an image of
    /// the current view (uploaded, so the server can look at it by URL).
    /// </summary>
    public static class NavReadToolHandlers
    {
        // A long selection is summed up rather than listed item by item.
        private const int MaxListedItems = 25;

        public static void RegisterAll(ClientToolDispatcher tools, Dispatcher modelThread, ImageService images)
        {
            tools.Register("get_selection", _ => OnModelThread(modelThread, DescribeSelection));
            tools.Register("get_viewpoint_image", async _ =>
            {
                byte[] png = null;
                var error = await OnModelThread(modelThread, () => CaptureView(out png));
                if (png == null) return error;
                var url = await images.UploadImageAsync(png, "viewpoint.png").ConfigureAwait(false);
                return url == null
                    ? T("ViewpointUploadFailed", "The image of the current view could not be uploaded.")
                    : T("ViewpointImage", "The current view: ![Current view]({0})", url);
            });
        }

        /// <summary>
        /// Runs a tool's work on the thread that owns the model and hands its text (or its error) back
        /// to the waiting turn, off that thread.
        /// </summary>
        internal static Task<string> OnModelThread(Dispatcher modelThread, Func<string> work)
        {
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            modelThread.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            }));
            return done.Task;
        }

        internal static string T(string key, string fallback, params object[] args)
            => AssistantDisplayStrings.Format("Assistant_Tool_" + key, fallback, CultureInfo.CurrentCulture, args);

        private static string DescribeSelection()
        {
            if (Application.ActiveDocument == null) return T("NoModelOpen", "No model is open in Navisworks.");
            var items = NavMethods.GetSelectedModelItems().ToList();
            if (items.Count == 0) return T("NothingSelected", "Nothing is selected in the model.");
            var lines = items.Take(MaxListedItems).Select(i => "- " + i.DisplayName
                + (string.IsNullOrEmpty(i.ClassDisplayName) ? "" : " (" + i.ClassDisplayName + ")")
                + (NavMethods.GetSourceFileNameRecursive(i) is string file && file.Length > 0 ? ", " + Path.GetFileName(file) : ""));
            var more = items.Count > MaxListedItems ? "\n" + T("SelectionMore", "… and {0} more.", items.Count - MaxListedItems) : "";
            return T("Selection", "{0} item(s) selected:", items.Count) + "\n" + string.Join("\n", lines) + more;
        }

        /// <summary>The active view as PNG bytes (the same size as a markup capture); the text says why there are none.</summary>
        private static string CaptureView(out byte[] png)
        {
            png = null;
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear) return T("NoModelOpen", "No model is open in Navisworks.");
            using (var image = doc.ActiveView.GenerateImage(ImageGenerationStyle.ScenePlusOverlay, 1600, 900, false))
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            return null;
        }
    }
}
