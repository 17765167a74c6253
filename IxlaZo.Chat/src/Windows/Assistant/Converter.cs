using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxlaZo.Shared;
using IxlaZo.Shared.Helpers;

namespace IxlaZo.Chat.Windows.Assistant
{
    /// <summary>
    /// Turns an absolute-URL attachment source string into an <see cref="ImageSource"/>
    /// for the attachment thumbnails. Loads the image fully and freezes it so WPF can
    /// share it across threads.
    /// Returns <c>null</c> (not a broken image) when the URL is missing or malformed.
    /// </summary>
    public sealed class UrlToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var url = value as string;
            if (string.IsNullOrEmpty(url)) return null;
            // Relative paths and plain text fail here and give no thumbnail, rather than an
            // exception inside the binding.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole image during EndInit, so the bitmap no longer depends on the
            // source stream or file afterwards; Freeze relies on that.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = uri;
            bi.EndInit();
            // A frozen bitmap can be used by the UI thread even when the binding evaluates
            // elsewhere; an image still downloading cannot be frozen, so it is returned unfrozen.
            if (bi.CanFreeze) bi.Freeze();
            return bi;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Formats a DateTimeOffset into a short relative phrase (just now, minutes, hours,
    /// days, or a short date such as "Apr 3") for the conversation-list time label.
    /// Re-evaluated each binding pass, which is fine for a chat history where
    /// relative time is the point.
    /// </summary>
    public sealed class RelativeTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is System.DateTimeOffset src)) return string.Empty;
            var delta = System.DateTimeOffset.Now - src;
            // A timestamp slightly in the future, from clock skew between machines, is clamped so
            // it shows "just now" instead of a negative count.
            if (delta < System.TimeSpan.Zero) delta = System.TimeSpan.Zero;
            if (delta.TotalSeconds < 60) return AssistantChatView.Localize("Assistant_CodeBehind_RelativeJustNow");
            // Casts truncate: 59.9 minutes shows as 59, and 90 seconds shows as 1 minute.
            if (delta.TotalMinutes < 60) return string.Format(culture, AssistantChatView.Localize("Assistant_CodeBehind_RelativeMinutes"), (int)delta.TotalMinutes);
            if (delta.TotalHours < 24) return string.Format(culture, AssistantChatView.Localize("Assistant_CodeBehind_RelativeHours"), (int)delta.TotalHours);
            // Example: 6 days 23 hours still shows as 6 days; from exactly 7 days on, the short
            // date is used.
            if (delta.TotalDays < 7) return string.Format(culture, AssistantChatView.Localize("Assistant_CodeBehind_RelativeDays"), (int)delta.TotalDays);
            // Older than a week → absolute short date.
            return src.LocalDateTime.ToString("MMM d", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Maps a tag to a per-chip Brush, using the colour that TagColorHasher assigns
    /// to it. Used with a `parameter` of "background", "border", or "text" so the
    /// same converter feeds all three render paths.
    /// </summary>
    public sealed class TagBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unknown tag, or a colour that cannot be parsed, gives a transparent chip instead
            // of throwing.
            if (!ChipColorHelper.TryParse(TagColorHasher.BackgroundFor(value as string), out var color))
                return Brushes.Transparent;
            // A null or unrecognised parameter falls through to the background tint, so a chip
            // without a parameter still gets a tint.
            return (parameter as string ?? string.Empty).ToLowerInvariant() switch
            {
                // Border at 53% (136/255) — visible chip outline without glaring.
                "border" => ChipColorHelper.Frozen(136, color),
                // Text — full colour for darker hues, DarkInk on the bright end so the
                // chip label stays legible on its background tint.
                "text" => ChipColorHelper.Luminance(color) > 0.70 ? ChipColorHelper.DarkInk
                                                                  : ChipColorHelper.Frozen(color),
                // Background tint at 16% (40/255) — tag colour bleeds through.
                _ => ChipColorHelper.Frozen(40, color),
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converts a hex colour into a horizontal soft fade brush (transparent on the
    /// left, 15% tint on the right). Returns a transparent brush when the colour
    /// is missing or cannot be parsed.
    /// </summary>
    public sealed class StatusColorToFadeBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!ChipColorHelper.TryParse(value, out var c)) return Brushes.Transparent;
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.5),
                EndPoint = new Point(1.0, 0.5),
                GradientStops =
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B), 0.2),
                    new GradientStop(System.Windows.Media.Color.FromArgb(38, c.R, c.G, c.B), 1.0),
                },
            };
            // Frozen so the shared brush can be reused across threads and needs no change
            // tracking.
            brush.Freeze();
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shared palette + parse helper for the brush converters above: parses colour
    /// strings, computes luminance, and creates frozen brushes.
    /// </summary>
    internal static class ChipColorHelper
    {
        public static readonly SolidColorBrush Hairline = Frozen("#DFE3E8");
        public static readonly SolidColorBrush Muted    = Frozen("#6B7280");
        public static readonly SolidColorBrush DarkInk  = Frozen("#374151");

        public static bool TryParse(object value, out System.Windows.Media.Color color)
        {
            color = System.Windows.Media.Colors.Transparent;
            if (!(value is string s) || string.IsNullOrWhiteSpace(s)) return false;
            // ConvertFromString throws on bad input; every failure is reported as false, with
            // color left Transparent.
            try { color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(s); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Weighted sum of the channels divided by 255, giving 0 for black and 1 for white.
        /// </summary>
        public static double Luminance(System.Windows.Media.Color c) =>
            (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

        public static SolidColorBrush Frozen(System.Windows.Media.Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Throws when hex cannot be parsed, so pass only literal colours that are known to parse.
        /// </summary>
        public static SolidColorBrush Frozen(string hex) =>
            Frozen((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));

        public static SolidColorBrush Frozen(byte a, System.Windows.Media.Color c) =>
            Frozen(System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B));
    }
}
