/*
 * Formats a DateTimeOffset as a "Last updated about ... ago" phrase measured against the local
 * clock, for one-way bindings; any other value shows as an empty string.
 */
namespace IxlaZo.Chat.Windows.Converters;

using System;
using System.Globalization;
using System.Windows.Data;

public class TimeAgoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTimeOffset time)
            return TimeAgo(time);
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private string TimeAgo(DateTimeOffset dto)
    {
        var timestamp = dto.LocalDateTime;
        TimeSpan ts = DateTime.Now - timestamp;

        // Years and months round up on any remainder: 400 days is 1 year plus 35 days, so it reads
        // 2 years, while exactly 365 days falls to the month branch as 12 months plus 5 days and
        // reads 13 months.
        if (ts.Days > 365)
        {
            var years = ts.Days / 365;
            if (ts.Days % 365 != 0)
                years++;
            return $"Last updated about {years} {(years == 1 ? "year" : "years")} ago";
        }

        if (ts.Days > 30)
        {
            var months = ts.Days / 30;
            if (ts.Days % 30 != 0)
                months++;
            return $"Last updated about {months} {(months == 1 ? "month" : "months")} ago";
        }

        if (ts.Days > 0)
            return $"Last updated about {ts.Days} {(ts.Days == 1 ? "day" : "days")} ago";
        // Below one day only the largest nonzero component is shown, so 1 hour 59 minutes reads as
        // 1 hour.
        if (ts.Hours > 0)
            return $"Last updated about {ts.Hours} {(ts.Hours == 1 ? "hour" : "hours")} ago";
        if (ts.Minutes > 0)
            return $"Last updated about {ts.Minutes} {(ts.Minutes == 1 ? "minute" : "minutes")} ago";
        if (ts.Seconds > 5)
            return $"Last updated about {ts.Seconds} seconds ago";
        // Anything under six seconds, and any future time, whose components are negative, reads as
        // just now.
        if (ts.Seconds <= 5)
            return "just now";

        return string.Empty;
    }
}
