/*
 * Plain data holders for a grouping editor: enum value and display pairs, a preview tree of tests
 * and their groups, and BandRow. BandRow turns a NumericBand into invariant-culture text fields
 * for editing and parses them back. When no label is typed, it builds a range label from the
 * bounds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Windows;

public sealed class EnumChoice
{
    public object Value { get; set; }
    public string Display { get; set; }
}

/// <summary>Tree node used by the Grouping Studio's live preview pane.</summary>
public sealed class GroupPreviewNode
{
    public string Display { get; set; }
    public List<GroupPreviewNode> Children { get; set; } = new();
}

public sealed class TestPreviewNode
{
    public string TestName { get; set; }
    public int GroupCount { get; set; }
    public int GroupedCount { get; set; }
    public int UngroupedCount { get; set; }
    public int FilteredOutCount { get; set; }
    /// <summary>
    /// Only TestName and the first three counts are passed to the format; FilteredOutCount is not
    /// shown in Display.
    /// </summary>
    public string Display => string.Format(LocalizationHelper.GetString("ClashGrouping_TreeTestSummary"), TestName, GroupCount, GroupedCount, UngroupedCount);
    public List<GroupPreviewNode> Groups { get; set; } = new();
}

public sealed class BandRow
{
    public string MinText { get; set; }
    public string MaxText { get; set; }
    public string Label { get; set; }
    /// <summary>
    /// A null band or a null bound becomes an empty string, and "0.######" keeps up to six decimals
    /// without trailing zeros, e.g. 2.50 gives "2.5" and 3 gives "3".
    /// </summary>
    public static BandRow From(NumericBand band) => new()
    {
        MinText = band?.Min?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty,
        MaxText = band?.Max?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty,
        Label = band?.Label ?? string.Empty
    };
    public NumericBand ToBand(string labelPrefix = null)
    {
        // Text that does not parse, including an empty field, becomes an open (null) bound rather
        // than an error, so clearing a field removes that limit.
        double? min = double.TryParse(MinText, NumberStyles.Any, CultureInfo.InvariantCulture, out var lo) ? lo : null;
        double? max = double.TryParse(MaxText, NumberStyles.Any, CultureInfo.InvariantCulture, out var hi) ? hi : null;
        return new()
        {
            Min = min,
            Max = max,
            Label = string.IsNullOrWhiteSpace(Label) ? RangeLabel(min, max, labelPrefix) : Label
        };
    }

    /// <summary>
    /// Labels use up to three decimals, e.g. min 1 and max 2.25 give "1–2.25", only max 5 gives
    /// "&lt; 5", only min 5 gives "≥ 5", and neither gives "(all)". The result is then combined
    /// with labelPrefix by NumericBand.Prefixed.
    /// </summary>
    private static string RangeLabel(double? min, double? max, string labelPrefix = null)
    {
        string value(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        string baseLabel;
        if (min == null && max != null) baseLabel = "< " + value(max.Value);
        else if (min != null && max == null) baseLabel = "≥ " + value(min.Value);
        else if (min != null && max != null) baseLabel = value(min.Value) + "–" + value(max.Value);
        else baseLabel = "(all)";
        return NumericBand.Prefixed(labelPrefix, baseLabel);
    }
}
