using System.Windows.Media;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Tiny colour parser shared by the Navisworks Clash Manager rename dialog and the Revit
    /// ClashSets pane so folder/set pills look identical across the two hosts (and so the
    /// Revit-side code doesn't reach into the Navisworks namespace to reuse the same logic).
    /// </summary>
    public static class ColorHelper
    {
        public static Brush ToBrush(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return DefaultBrush;
            try
            {
                // Accepts anything ColorConverter parses, such as "#RRGGBB", "#AARRGGBB" or named
                // colours; otherwise the grey default.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return DefaultBrush;
            }
        }

        /// <summary>
        /// Picks a foreground colour that contrasts with the given background. Used by the
        /// status pill so it stays legible on every palette option.
        /// </summary>
        public static Brush PickForeground(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Brushes.Black;
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                // Weighted brightness from 0 to 1, e.g. pure red gives 0.299, so white text.
                double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                // The 0.55 cut makes mid tones take white text; alpha is ignored.
                return lum < 0.55 ? Brushes.White : Brushes.Black;
            }
            catch
            {
                return Brushes.Black;
            }
        }

        /// <summary>
        /// Shared single brush for the grey fallback, returned by every failed parse.
        /// </summary>
        private static readonly SolidColorBrush DefaultBrush = new SolidColorBrush(Color.FromRgb(158, 158, 158));
    }
}
