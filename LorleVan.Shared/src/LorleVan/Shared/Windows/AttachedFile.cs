/*
 * Holds one file chosen for a bug report and shows its byte size as a short text scaled to B, KB,
 * MB or GB.
 */
namespace LorleVan.Shared.Windows
{
    public class AttachedFile
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        
        public string FileSizeDisplay
        {
            get
            {
                return FormatFileSize(FileSize);
            }
        }
        
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double len = bytes;
            // Divides by 1024 until below 1024 or at GB, so 1536 gives "1.5 KB", 1024 gives "1
            // KB", and larger sizes stay in GB.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }
    }
}
