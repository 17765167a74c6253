/*
 * Turns an item count into a WPF Visibility for bindings, where the count may come from an int, a
 * collection or any enumerable. The converter parameter chooses which counts show the element;
 * without one, only a count of zero is visible. Conversion is one-way only.
 */
#region

using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

#endregion

namespace IxlaZo.Chat.Windows.Converters;

[ValueConversion(typeof(int), typeof(Visibility))]
public class CountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// EmptyShown is visible at 0, NonEmptyShown above 0, ZeroOrOneShown at 1 or less, and
    /// MoreThanOneShown at 2 or more; a count of 1 is visible only under NonEmptyShown and
    /// ZeroOrOneShown.
    /// </summary>
    public enum CountToVisibilityMode
    {
        EmptyShown,
        NonEmptyShown,
        ZeroOrOneShown,
        MoreThanOneShown
    }

    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (value == null)
            return Visibility.Collapsed;

        int count;

        if (value is int intValue)
        {
            count = intValue;
        }
        else if (value is ICollection collection)
        {
            count = collection.Count;
        }
        else if (value is IEnumerable enumerable)
        {
            count = enumerable.Cast<object>().Count();
        }
        else
        {
            // Any other value stays collapsed, whatever the mode.
            return Visibility.Collapsed;
        }

        var mode = CountToVisibilityMode.EmptyShown;

        // The parameter may be the enum value itself or text parsed case-insensitively, such as
        // "nonemptyshown" from XAML; text that does not parse leaves EmptyShown in place.
        if (parameter != null)
        {
            if (parameter is CountToVisibilityMode directMode)
            {
                mode = directMode;
            }
            else if (Enum.TryParse<CountToVisibilityMode>(parameter.ToString(), true, out var parsedMode))
            {
                mode = parsedMode;
            }
        }

        switch (mode)
        {
            case CountToVisibilityMode.NonEmptyShown:
                return count > 0 ? Visibility.Visible : Visibility.Collapsed;

            case CountToVisibilityMode.ZeroOrOneShown:
                return count <= 1 ? Visibility.Visible : Visibility.Collapsed;

            case CountToVisibilityMode.MoreThanOneShown:
                return count > 1 ? Visibility.Visible : Visibility.Collapsed;

            default:
                return count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException("ConvertBack is not supported");
    }
}
