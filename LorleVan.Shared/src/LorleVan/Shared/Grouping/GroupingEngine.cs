/*
 * Partitions clash items into named buckets by the values that a list of grouping rules picks from
 * each item. ComputeDetailed resolves one string per rule through ResolveValue, joins the strings
 * into a composite key and collects items that share a key into one GroupingBucket. Any item with
 * an unresolved value goes to a single no-value bucket instead. Buckets that reach minGroupSize
 * become groups, and the rest plus the no-value bucket become the ungrouped remainder; repeated
 * group names are then numbered. NumericBand turns numbers into labelled ranges, and
 * GroupingClashItem stores each side's properties under case-insensitive PropKey keys.
 */
using LorleVan.Shared.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorleVan.Shared.Grouping
{
    /// <summary>
    /// Category/property key compared with OrdinalIgnoreCase, so "Element"/"Name" and
    /// "element"/"NAME" address the same entry.
    /// </summary>
    internal readonly struct PropKey : IEquatable<PropKey>
    {
        public string Category { get; }
        public string Property { get; }

        /// <summary>
        /// Null parts become empty strings, so a null and an empty category or property make the
        /// same key.
        /// </summary>
        public PropKey(string category, string property)
        {
            Category = category ?? string.Empty;
            Property = property ?? string.Empty;
        }

        public bool Equals(PropKey other)
            => string.Equals(Category, other.Category, StringComparison.OrdinalIgnoreCase)
               && string.Equals(Property, other.Property, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj)
            => obj is PropKey other && Equals(other);

        /// <summary>
        /// Hashes through the same case-insensitive comparer as Equals, so keys that compare equal
        /// always hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            return (comparer.GetHashCode(Category) * 397) ^ comparer.GetHashCode(Property);
        }
    }

    /// <summary>
    /// A numeric range with optional lower and upper bounds, and the label that an in-range value
    /// resolves to.
    /// </summary>
    public sealed class NumericBand
    {
        public double? Min { get; set; }
        public double? Max { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// The range is half-open: Min is inclusive, Max is exclusive and a missing bound is
        /// unlimited. With Min 2.5 and Max 5, the value 2.5 matches but 5 does not.
        /// </summary>
        public bool Contains(double value)
        {
            if (Min.HasValue && value < Min.Value) return false;
            if (Max.HasValue && value >= Max.Value) return false;
            return true;
        }

        /// <summary>
        /// Splits the range of the finite values into bandCount equal-width bands with open-ended
        /// outer bands. For values 0 to 10 and four bands the span is 2.5, giving "&lt; 2.5",
        /// "2.5–5", "5–7.5" and "≥ 7.5". The first band has no Min and the last no Max, so values
        /// outside the seen range still land in a band.
        /// </summary>
        public static List<NumericBand> AutoSeed(IEnumerable<double> values, int bandCount, string labelPrefix = null)
        {
            // NaN and infinities are dropped before Min, Max and the span are taken; a null
            // sequence counts as empty and yields no bands.
            List<double> filtered = (values ?? Enumerable.Empty<double>())
                .Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
                .ToList();

            if (filtered.Count == 0)
                return new List<NumericBand>();

            double min = filtered.Min();
            double max = filtered.Max();

            // A band count of zero or less is treated as one.
            int count = Math.Max(1, bandCount);
            // When all values are equal or only one band is asked for, a single unbounded band is
            // returned. It is labelled "3" when every value is 3, or "0–10" for one band over 0 to
            // 10.
            if (min >= max || count == 1)
            {
                string label = Format(min) + (min < max ? "–" + Format(max) : string.Empty);
                return new List<NumericBand>
                {
                    new NumericBand { Min = null, Max = null, Label = Prefixed(labelPrefix, label) }
                };
            }

            double span = (max - min) / count;
            List<NumericBand> bands = new List<NumericBand>(count);
            for (int i = 0; i < count; i++)
            {
                double bandMin = min + (i * span);
                double bandMax = min + ((i + 1) * span);

                string label = i == 0
                    ? "< " + Format(bandMax)
                    : i == count - 1
                        ? "≥ " + Format(bandMin)
                        : Format(bandMin) + "–" + Format(bandMax);

                bands.Add(new NumericBand
                {
                    Min = i == 0 ? (double?)null : bandMin,
                    Max = i == count - 1 ? (double?)null : bandMax,
                    Label = Prefixed(labelPrefix, label)
                });
            }

            return bands;
        }

        /// <summary>
        /// Joins the trimmed prefix and the label with one space, and returns the label alone when
        /// the prefix is null or blank.
        /// </summary>
        public static string Prefixed(string prefix, string label)
            => string.IsNullOrWhiteSpace(prefix) ? label : prefix.Trim() + " " + label;

        /// <summary>
        /// Uses invariant culture and at most three decimals, so 2.5 prints as "2.5" on any machine
        /// and 1/3 prints as "0.333".
        /// </summary>
        private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One grouping dimension. A Source of GridLevel, ClashStatus or ClashDistance overrides Side
    /// and Bucketing. GridComponent is read only for GridLevel, Bands for ClashDistance and Bands
    /// bucketing, and NormalizePairOrder only for the Pair side.
    /// </summary>
    public sealed class GroupingRule
    {
        public string Category { get; set; }
        public string Property { get; set; }
        public GroupingSide Side { get; set; }
        public BucketingMode Bucketing { get; set; }
        public bool NormalizePairOrder { get; set; } = true;
        public List<NumericBand> Bands { get; set; }
        public GroupingSource Source { get; set; }
        public GridComponent GridComponent { get; set; } = GridComponent.GridLevel;
    }

    /// <summary>
    /// Per-clash input to the engine: location and status data plus the property values of the two
    /// clashing elements, kept apart for side A and side B.
    /// </summary>
    public sealed class GroupingClashItem
    {
        private readonly Dictionary<PropKey, string> _a = new Dictionary<PropKey, string>();
        private readonly Dictionary<PropKey, string> _b = new Dictionary<PropKey, string>();

        public Guid Guid { get; set; }
        public string Level { get; set; }
        public string GridRef { get; set; }
        public ClashStatus Status { get; set; }
        public string StatusLabel { get; set; }
        public double? DistanceMeters { get; set; }

        public GroupingClashItem SetClashData(ClashStatus status, string statusLabel, double? distanceMeters)
        {
            Status = status;
            StatusLabel = statusLabel;
            DistanceMeters = distanceMeters;
            return this;
        }

        public GroupingClashItem SetLocation(string level, string gridRef)
        {
            Level = level;
            GridRef = gridRef;
            return this;
        }

        /// <summary>
        /// Overwrites any earlier value stored under the same category and property, compared
        /// without case; the setters return the item so calls chain.
        /// </summary>
        public GroupingClashItem SetA(string category, string property, string value)
        {
            _a[new PropKey(category, property)] = value;
            return this;
        }

        public GroupingClashItem SetB(string category, string property, string value)
        {
            _b[new PropKey(category, property)] = value;
            return this;
        }

        /// <summary>
        /// Returns null when the property was never set for that side.
        /// </summary>
        public string GetA(string category, string property)
            => _a.TryGetValue(new PropKey(category, property), out string v) ? v : null;

        public string GetB(string category, string property)
            => _b.TryGetValue(new PropKey(category, property), out string v) ? v : null;
    }

    public sealed class GroupingBucket
    {
        public string CompositeKey { get; set; }
        public string Name { get; set; }
        public List<Guid> MemberGuids { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// Complete partition of the input: every input item appears in exactly one place.
    /// </summary>
    public sealed class GroupingComputation
    {
        public List<GroupingBucket> Groups { get; } = new List<GroupingBucket>();
        public List<GroupingBucket> Ungrouped { get; } = new List<GroupingBucket>();
    }

    public static class GroupingEngine
    {
        /// <summary>
        /// Serves both as a resolved value and as the marker ComputeDetailed tests for, so any rule
        /// yielding it sends the whole item to the no-value bucket.
        /// </summary>
        public const string NoValueToken = "(No value)";
        public const string PairSeparator = " × ";
        /// <summary>
        /// A control character joins the per-rule values, so the values ["A B","C"] and ["A","B C"]
        /// give different keys.
        /// </summary>
        private const string KeySeparator = "\u001F";

        /// <summary>
        /// Runs ComputeDetailed and returns only the qualifying groups, dropping the ungrouped
        /// remainder.
        /// </summary>
        public static IReadOnlyList<GroupingBucket> Compute(
            IReadOnlyList<GroupingClashItem> items,
            IReadOnlyList<GroupingRule> rules,
            string nameTemplate,
            string separator,
            int minGroupSize,
            string namePrefix = null)
            => ComputeDetailed(items, rules, nameTemplate, separator, minGroupSize, namePrefix).Groups;

        /// <summary>
        /// Computes the full partition: qualifying <see cref="GroupingComputation.Groups"/> and
        /// the <see cref="GroupingComputation.Ungrouped"/> remainder (groups below
        /// <paramref name="minGroupSize"/> plus <see cref="NoValueToken"/> members).
        /// </summary>
        public static GroupingComputation ComputeDetailed(
            IReadOnlyList<GroupingClashItem> items,
            IReadOnlyList<GroupingRule> rules,
            string nameTemplate,
            string separator,
            int minGroupSize,
            string namePrefix = null)
        {
            List<GroupingBucket> all = new List<GroupingBucket>();
            // Keys compare ordinally, so values that differ only in case form separate buckets,
            // even though property lookup ignores case.
            Dictionary<string, GroupingBucket> byKey = new Dictionary<string, GroupingBucket>(StringComparer.Ordinal);
            GroupingBucket noValueBucket = null;

            foreach (GroupingClashItem item in items)
            {
                List<string> values = new List<string>(rules.Count);
                foreach (GroupingRule rule in rules)
                    values.Add(ResolveValue(item, rule));

                // One unresolved rule value is enough to send the item to the shared no-value
                // bucket. That bucket is created on first use and is never split by the other rule
                // values.
                if (values.Any(v => v == NoValueToken))
                {
                    if (noValueBucket == null)
                        noValueBucket = new GroupingBucket { CompositeKey = NoValueToken, Name = NoValueToken };
                    noValueBucket.MemberGuids.Add(item.Guid);
                    continue;
                }

                // For rule values "Walls" and "Level 2", the key is "Walls", the separator, then
                // "Level 2". The bucket name is built once, from the first item with that key.
                string compositeKey = string.Join(KeySeparator, values);
                if (!byKey.TryGetValue(compositeKey, out GroupingBucket bucket))
                {
                    bucket = new GroupingBucket
                    {
                        CompositeKey = compositeKey,
                        Name = BuildName(values, nameTemplate, separator, namePrefix)
                    };
                    byKey[compositeKey] = bucket;
                    // all keeps buckets in first-seen order, which sets the order of Groups and
                    // Ungrouped and decides which duplicate name keeps its plain form.
                    all.Add(bucket);
                }
                bucket.MemberGuids.Add(item.Guid);
            }

            GroupingComputation result = new GroupingComputation();
            foreach (GroupingBucket bucket in all)
            {
                // With minGroupSize 2, a one-item bucket goes to Ungrouped; a minGroupSize of zero
                // or less keeps every keyed bucket as a group.
                if (bucket.MemberGuids.Count >= minGroupSize)
                    result.Groups.Add(bucket);
                else
                    result.Ungrouped.Add(bucket);
            }

            // The no-value bucket is added last, whatever its size.
            if (noValueBucket != null)
                result.Ungrouped.Add(noValueBucket);

            // Only qualifying groups are renamed; ungrouped buckets keep their built names.
            DisambiguateNames(result.Groups);
            return result;
        }

        /// <summary>
        /// Checks Source first, then the Pair side, then reads the A, B or Either value and applies
        /// band bucketing when requested. Pair values are never bucketed.
        /// </summary>
        private static string ResolveValue(GroupingClashItem item, GroupingRule rule)
        {
            if (rule.Source == GroupingSource.GridLevel)
                return ResolveGridLevel(item, rule.GridComponent);

            if (rule.Source == GroupingSource.ClashStatus)
                return ResolveStatus(item);

            if (rule.Source == GroupingSource.ClashDistance)
                return ResolveDistance(item, rule);

            if (rule.Side == GroupingSide.Pair)
                return ResolvePair(item, rule);

            string raw;
            switch (rule.Side)
            {
                case GroupingSide.A:
                    raw = item.GetA(rule.Category, rule.Property);
                    break;
                case GroupingSide.B:
                    raw = item.GetB(rule.Category, rule.Property);
                    break;
                // Either prefers side A and uses side B only when A is missing or blank.
                case GroupingSide.Either:
                    raw = item.GetA(rule.Category, rule.Property);
                    if (string.IsNullOrWhiteSpace(raw))
                        raw = item.GetB(rule.Category, rule.Property);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rule), rule.Side, "Unknown grouping side.");
            }

            if (rule.Bucketing == BucketingMode.Bands)
                return ResolveBand(raw, rule);

            // Trimming lets "Wall " and "Wall" share a bucket; blank values become NoValueToken.
            return string.IsNullOrWhiteSpace(raw) ? NoValueToken : raw.Trim();
        }

        /// <summary>
        /// A null result from the formatter becomes NoValueToken.
        /// </summary>
        private static string ResolveGridLevel(GroupingClashItem item, GridComponent component)
            => GridLocationValueFormatter.Format(item.Level, item.GridRef, component) ?? NoValueToken;

        /// <summary>
        /// A non-blank status label is used; otherwise the enum name of Status is returned.
        /// </summary>
        private static string ResolveStatus(GroupingClashItem item)
        {
            string label = item.StatusLabel;
            if (!string.IsNullOrWhiteSpace(label))
                return label.Trim();

            return item.Status.ToString();
        }

        /// <summary>
        /// The first band that contains the distance wins, so the order of Bands matters if bands
        /// overlap. A missing distance, missing bands or no matching band give NoValueToken.
        /// </summary>
        private static string ResolveDistance(GroupingClashItem item, GroupingRule rule)
        {
            if (!item.DistanceMeters.HasValue || rule.Bands == null) return NoValueToken;
            foreach (NumericBand band in rule.Bands)
            {
                if (band != null && band.Contains(item.DistanceMeters.Value))
                    return band.Label;
            }
            return NoValueToken;
        }

        private static string ResolvePair(GroupingClashItem item, GroupingRule rule)
        {
            string a = item.GetA(rule.Category, rule.Property);
            string b = item.GetB(rule.Category, rule.Property);

            // A missing side becomes NoValueToken inside the pair, as in "(No value) × Steel".
            // That string differs from NoValueToken, so the item is grouped normally and not sent
            // to the no-value bucket.
            string left = string.IsNullOrWhiteSpace(a) ? NoValueToken : a.Trim();
            string right = string.IsNullOrWhiteSpace(b) ? NoValueToken : b.Trim();

            // Ordering the two halves makes A "Steel" with B "Concrete", and the reverse, both
            // resolve to "Concrete × Steel".
            if (rule.NormalizePairOrder && string.Compare(left, right, StringComparison.OrdinalIgnoreCase) > 0)
            {
                string swap = left;
                left = right;
                right = swap;
            }

            return left + PairSeparator + right;
        }

        /// <summary>
        /// Parses with NumberStyles.Any and invariant culture, so "1,000.5" reads as 1000.5.
        /// Unparsable text, missing bands or no containing band give NoValueToken, and the first
        /// containing band wins.
        /// </summary>
        private static string ResolveBand(string raw, GroupingRule rule)
        {
            if (!string.IsNullOrWhiteSpace(raw) &&
                rule.Bands != null &&
                double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double numeric))
            {
                foreach (NumericBand band in rule.Bands)
                {
                    if (band != null && band.Contains(numeric))
                        return band.Label;
                }
            }

            return NoValueToken;
        }

        /// <summary>
        /// A non-empty template is filled positionally, so "{0} on {1}" with "Walls" and "Level 2"
        /// gives "Walls on Level 2". A template that string.Format rejects, such as one using {2}
        /// with two rules, falls back to joining the values with the separator, or with a space
        /// when the separator is null.
        /// </summary>
        private static string BuildName(List<string> values, string nameTemplate, string separator, string namePrefix)
        {
            string baseName;
            if (!string.IsNullOrEmpty(nameTemplate))
            {
                try
                {
                    baseName = string.Format(nameTemplate, values.Cast<object>().ToArray());
                }
                catch (FormatException)
                {
                    baseName = string.Join(separator ?? " ", values);
                }
            }
            else
            {
                baseName = string.Join(separator ?? " ", values);
            }

            // The prefix is prepended with no space added.
            return string.IsNullOrEmpty(namePrefix) ? baseName : namePrefix + baseName;
        }

        /// <summary>
        /// Numbers repeated group names case-insensitively, in list order. The first "Walls" stays,
        /// the next "walls" becomes "walls (2)" and a third becomes "Walls (3)". A null name is
        /// treated as empty.
        /// </summary>
        private static void DisambiguateNames(List<GroupingBucket> buckets)
        {
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (GroupingBucket bucket in buckets)
            {
                string baseName = bucket.Name ?? string.Empty;
                if (seen.TryGetValue(baseName, out int count))
                {
                    count++;
                    seen[baseName] = count;
                    bucket.Name = string.Format("{0} ({1})", baseName, count);
                }
                else
                {
                    seen[baseName] = 1;
                }
            }
        }
    }

    /// <summary>
    /// Saved grouping settings, read and written by Newtonsoft.Json under the lower-camel names
    /// shown. Unless the JSON says otherwise, the separator is " — " and groups need at least two
    /// items.
    /// </summary>
    public sealed class GroupingPreset
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("nameTemplate")] public string NameTemplate { get; set; }
        [JsonProperty("namePrefix")] public string NamePrefix { get; set; }
        [JsonProperty("ungroupExistingFirst")] public bool UngroupExistingFirst { get; set; }
        [JsonProperty("filter")] public GroupingFilter Filter { get; set; }
        [JsonProperty("rules")] public List<GroupingRule> Rules { get; set; } = new List<GroupingRule>();
        [JsonProperty("separator")] public string Separator { get; set; } = " — ";
        [JsonProperty("minGroupSize")] public int MinGroupSize { get; set; } = 2;
    }
}
