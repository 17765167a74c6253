using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LorleVan.Shared.SearchSets;
using Newtonsoft.Json;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Names the sets a value split creates. A format holds {labelN} and {valueN} for dimension N
    /// (1-based, as the dimension rows show them) and {base} for the combined search's name.
    /// </summary>
    public static class ValueSplitNameFormatter
    {
        private static readonly Regex Token = new Regex(@"\{([^{}]*)\}");
        private static readonly Regex Known = new Regex(@"^(?:base|(label|value)([1-9][0-9]*))$");

        /// <summary>Values only, then labels with values; with a base name both are offered after the base first.</summary>
        public static List<string> SuggestedFormats(int dimensionCount, bool withBase)
        {
            var values = string.Join(" - ", Enumerable.Range(1, Math.Max(1, dimensionCount)).Select(i => "{value" + i + "}"));
            var labelled = string.Join(" - ", Enumerable.Range(1, Math.Max(1, dimensionCount)).Select(i => "{label" + i + "} {value" + i + "}"));
            return withBase ? new List<string> { "{base} - " + values, "{base} - " + labelled, values } : new List<string> { values, labelled };
        }

        /// <summary>Throws FormatException for a blank format, an unknown or out-of-range token, a stray brace, or no value token.</summary>
        public static void ValidateFormat(string format, int dimensionCount)
        {
            if (string.IsNullOrWhiteSpace(format)) throw new FormatException("Enter a name format.");
            bool anyValue = false;
            foreach (Match m in Token.Matches(format))
            {
                var known = Known.Match(m.Groups[1].Value);
                if (!known.Success) throw new FormatException("Unknown token " + m.Value + ". Use {base}, {labelN} or {valueN}.");
                if (known.Groups[2].Success && int.Parse(known.Groups[2].Value) > dimensionCount)
                    throw new FormatException(m.Value + " refers to a property that is not in the split (there are " + dimensionCount + ").");
                anyValue |= known.Groups[1].Value == "value";
            }
            if (Token.Replace(format, string.Empty).IndexOfAny(new[] { '{', '}' }) >= 0) throw new FormatException("The name format has an unmatched brace.");
            if (!anyValue) throw new FormatException("The name format needs at least one {valueN} token, or every set gets the same name.");
        }

        /// <summary>Fills the format; separators left dangling by an empty base are trimmed.</summary>
        public static string Format(string format, IList<ValueSplitDimension> dimensions, IList<ValueSplitChoice> choices, string baseText)
        {
            ValidateFormat(format, dimensions?.Count ?? 0);
            var text = Token.Replace(format, m =>
            {
                var k = Known.Match(m.Groups[1].Value);
                if (!k.Groups[2].Success) return baseText ?? string.Empty;
                int i = int.Parse(k.Groups[2].Value) - 1;
                return k.Groups[1].Value == "label" ? dimensions[i]?.Label ?? string.Empty : choices != null && i < choices.Count ? choices[i]?.Value ?? string.Empty : string.Empty;
            });
            return text.Trim(' ', '-', '_', '|', '–', '.');
        }
    }

    public sealed class ValueSplitNameFormat
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("format")] public string Format { get; set; }
        [JsonProperty("dimensionCount")] public int DimensionCount { get; set; }
    }

    /// <summary>The user's saved name formats, per number of split dimensions, in a JSON file beside the naming formats.</summary>
    public static class ValueSplitNameFormatStore
    {
        public static string FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaZo", "value-split-name-formats.json");

        public static List<ValueSplitNameFormat> Load(int dimensionCount) => ReadAll().Where(f => f.DimensionCount == dimensionCount).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>False, writing nothing, when the name is taken for this count and overwrite is not asked for.</summary>
        public static bool Save(string name, string format, int dimensionCount, bool overwrite)
        {
            ValueSplitNameFormatter.ValidateFormat(format, dimensionCount);
            var all = ReadAll();
            var existingIndex = all.FindIndex(f => Same(f, name, dimensionCount));
            if (existingIndex >= 0 && !overwrite) return false;
            var entry = new ValueSplitNameFormat { Name = name.Trim(), Format = format, DimensionCount = dimensionCount };
            if (existingIndex >= 0) all[existingIndex] = entry; else all.Add(entry);
            Write(all);
            return true;
        }

        public static void Delete(string name, int dimensionCount)
        {
            var all = ReadAll();
            if (all.RemoveAll(f => Same(f, name, dimensionCount)) > 0) Write(all);
        }

        private static bool Same(ValueSplitNameFormat f, string name, int count) => f.DimensionCount == count && string.Equals(f.Name?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase);

        // A missing or unreadable file reads as no saved formats, as the naming-format store does.
        private static List<ValueSplitNameFormat> ReadAll()
        {
            try { return File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<ValueSplitNameFormat>>(File.ReadAllText(FilePath)) ?? new List<ValueSplitNameFormat>() : new List<ValueSplitNameFormat>(); }
            catch (Exception) { return new List<ValueSplitNameFormat>(); }
        }

        private static void Write(List<ValueSplitNameFormat> all)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
        }
    }

    /// <summary>Turns the chosen values of each dimension into one search set per combination.</summary>
    public static class ValueSplitPlanner
    {
        /// <summary>The base search's name, or a name made from its conditions; empty when it has no included condition.</summary>
        public static string BaseNameSummary(SearchSetDefinition baseDefinition)
        {
            if (baseDefinition?.Groups == null || !baseDefinition.Groups.Any(g => g != null && g.GetActiveConditions().Count > 0)) return string.Empty;
            return !string.IsNullOrWhiteSpace(baseDefinition.Name) ? baseDefinition.Name.Trim() : SearchSetAutoNamer.Suggest(baseDefinition);
        }

        /// <summary>
        /// Every combination of one choice per dimension, each ANDed into every group of the base
        /// (or into one new group when the base has none). A model-source choice scopes the groups
        /// to its sources, one group per source. Throws when there are more combinations than
        /// <paramref name="maxCombinations"/>, so a careless split does not write thousands of sets.
        /// </summary>
        public static List<SearchSetDefinition> BuildCombinedDefinitions(List<ValueSplitDimension> dimensions, string namePrefix, SearchSetDefinition baseDefinition,
            bool sortValues, int maxCombinations, string nameFormat)
        {
            dimensions = dimensions ?? new List<ValueSplitDimension>();
            var choiceLists = dimensions.Select(d => (sortValues ? (d.Choices ?? new List<ValueSplitChoice>()).OrderBy(c => c.Value, StringComparer.OrdinalIgnoreCase) : d.Choices ?? Enumerable.Empty<ValueSplitChoice>()).ToList()).ToList();
            long total = choiceLists.Aggregate(1L, (n, l) => n * l.Count);
            if (dimensions.Count == 0 || total == 0) return new List<SearchSetDefinition>();
            if (total > maxCombinations) throw new InvalidOperationException("The selected values make " + total + " combinations; at most " + maxCombinations + " can be created at once.");
            string baseText = BaseNameSummary(baseDefinition);
            IEnumerable<List<ValueSplitChoice>> combos = new[] { new List<ValueSplitChoice>() };
            foreach (var list in choiceLists) combos = combos.SelectMany(c => list.Select(choice => new List<ValueSplitChoice>(c) { choice })).ToList();
            var result = new List<SearchSetDefinition>();
            foreach (var combo in combos)
            {
                var def = JsonConvert.DeserializeObject<SearchSetDefinition>(JsonConvert.SerializeObject(baseDefinition ?? new SearchSetDefinition()));
                def.Name = (namePrefix ?? string.Empty) + ValueSplitNameFormatter.Format(nameFormat, dimensions, combo, baseText);
                var groups = def.Groups.Count > 0 ? def.Groups : new List<SearchConditionGroup> { new SearchConditionGroup() };
                for (int i = 0; i < dimensions.Count; i++)
                {
                    var d = dimensions[i];
                    if (d.IsModelSource)
                    {
                        var ids = combo[i].SourceIds?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                        if (ids == null || ids.Count == 0) ids = new List<string> { null };
                        groups = groups.SelectMany(g => ids.Select(id =>
                        {
                            var copy = JsonConvert.DeserializeObject<SearchConditionGroup>(JsonConvert.SerializeObject(g));
                            copy.SourceId = id; copy.SourceName = combo[i].SourceName ?? combo[i].Value; copy.WholeSource = string.IsNullOrEmpty(copy.LevelIdentity);
                            return copy;
                        })).ToList();
                    }
                    else if (d.ConditionTemplate != null)
                        foreach (var g in groups)
                        {
                            var condition = JsonConvert.DeserializeObject<SearchConditionDef>(JsonConvert.SerializeObject(d.ConditionTemplate));
                            condition.Value = combo[i].Value;
                            g.Conditions.Add(condition);
                        }
                }
                def.Groups = groups;
                result.Add(def);
            }
            return result;
        }
    }
}
