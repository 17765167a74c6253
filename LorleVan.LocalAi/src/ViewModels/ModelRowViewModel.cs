/*
 * Wraps one ModelInfo and derives the grid's text and button states from it, from the download
 * flag and from the globally selected model id. None of the derived values are stored, so Refresh
 * raises change notifications for all of them; setting IsDownloading calls it, and setting
 * Progress raises only ProgressText.
 */
using System;
using LorleVan.LocalAi.Models;
using LorleVan.Shared.Settings;

namespace LorleVan.LocalAi.ViewModels
{
    /// <summary>One catalog model in the Model Manager grid.</summary>
    public class ModelRowViewModel : ViewModelBase
    {
        private bool _isDownloading;
        private DownloadProgress _progress;

        public ModelRowViewModel(ModelInfo model)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
        }

        public ModelInfo Model { get; }
        public string Id => Model.Id;
        public string Name => Model.Name;
        public string Provider => Model.Provider;
        /// <summary>
        /// Binary units: 4,294,967,296 bytes / 1,073,741,824 = 4.0, shown as "4.0 GB".
        /// </summary>
        public string SizeText => (Model.SizeBytes / 1073741824.0).ToString("0.0") + " GB";
        public bool IsDownloaded => Model.IsDownloaded;
        /// <summary>
        /// Compared case-insensitively; a selected id whose model is not downloaded does not count
        /// as active.
        /// </summary>
        public bool IsActive => IsDownloaded && string.Equals(Id, LocalAiSettings.SelectedLocalModelId, StringComparison.OrdinalIgnoreCase);
        public bool CanDownload => !IsDownloaded && !IsDownloading;
        public bool CanDelete => IsDownloaded && !IsDownloading;
        public bool CanSetActive => IsDownloaded && !IsActive && !IsDownloading;

        public bool IsDownloading
        {
            get => _isDownloading;
            // Refresh runs only when the value really changed, as SetField returns false
            // otherwise.
            set { if (SetField(ref _isDownloading, value)) Refresh(); }
        }

        public DownloadProgress Progress
        {
            get => _progress;
            set { if (SetField(ref _progress, value)) OnPropertyChanged(nameof(ProgressText)); }
        }

        /// <summary>"done / total MB · speed MB/s · time left" while downloading.</summary>
        public string ProgressText
        {
            get
            {
                var p = _progress;
                if (p == null || !IsDownloading) return string.Empty;
                // 524,288,000 of 1,048,576,000 bytes gives "500 / 1000 MB"; at 2,097,152 bytes per
                // second " · 2.0 MB/s" is added.
                var text = string.Format("{0:0} / {1:0} MB", p.BytesDownloaded / 1048576.0, p.TotalBytes / 1048576.0);
                if (p.BytesPerSecond > 0) text += string.Format(" · {0:0.0} MB/s", p.BytesPerSecond / 1048576.0);
                // Only a positive time left is shown; hh holds the hours part only, so whole days
                // are not shown.
                if (p.EstimatedTimeRemaining is TimeSpan left && left > TimeSpan.Zero) text += " · " + left.ToString(@"hh\:mm\:ss");
                return text;
            }
        }

        /// <summary>Raises every derived state after the model, the download or the active setting changed.</summary>
        public void Refresh()
        {
            // ProgressText is included so that the progress text empties once IsDownloading turns
            // false.
            foreach (var name in new[] { nameof(IsDownloaded), nameof(IsActive), nameof(CanDownload), nameof(CanDelete), nameof(CanSetActive), nameof(ProgressText) })
                OnPropertyChanged(name);
        }
    }
}
