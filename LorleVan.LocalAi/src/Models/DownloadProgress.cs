using System;

namespace LorleVan.LocalAi.Models
{
    public enum DownloadState
    {
        Starting,
        Downloading,
        Verifying,
        Completed,
        Cancelled,
        Failed
    }

    /// <summary>One progress report of <see cref="ModelDownloader"/>; Failed reports carry only ErrorMessage.</summary>
    public class DownloadProgress
    {
        public string ModelId { get; set; }
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public DownloadState State { get; set; }
        public double BytesPerSecond { get; set; }
        public TimeSpan? EstimatedTimeRemaining { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>0–100 for the progress bar; 0 while the total is unknown.</summary>
        public double Percent => TotalBytes > 0 ? Math.Min(100, 100.0 * BytesDownloaded / TotalBytes) : 0;
    }
}
