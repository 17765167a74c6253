using System;
using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    /// <summary>The tokens a naming template may hold and their rendering.</summary>
    public static class NamingTemplatePreview
    {
        public static readonly IReadOnlyList<string> KnownTokens = new[]
        {
            "[Name1]", "[Name2]", "[Element1_Type/Category]", "[Element2_Type/Category]", "[Element1_ID]", "[Element2_ID]",
            "[Level1/ Layer1]", "[Level2/ Layer2]", "[Discipline1]", "[Discipline2]", "[Source1]", "[Source2]"
        };

        public static Dictionary<string, string> SampleValues() => new Dictionary<string, string>
        {
            ["[Name1]"] = "Chilled Water Pipe", ["[Name2]"] = "Steel Beam",
            ["[Element1_Type/Category]"] = "Pipes", ["[Element2_Type/Category]"] = "Structural Framing",
            ["[Element1_ID]"] = "1001", ["[Element2_ID]"] = "2001",
            ["[Level1/ Layer1]"] = "Level 2", ["[Level2/ Layer2]"] = "Level 2",
            ["[Discipline1]"] = "Mechanical", ["[Discipline2]"] = "Structural",
            ["[Source1]"] = "MEP.nwc", ["[Source2]"] = "STR.nwc"
        };

        /// <summary>Replaces each known token (any case) by its value; other text stays as written.</summary>
        public static string Render(string template, Dictionary<string, string> values)
        {
            var text = template ?? string.Empty;
            foreach (var token in KnownTokens)
                if (values != null && values.TryGetValue(token, out var value))
                    text = ReplaceIgnoreCase(text, token, value ?? string.Empty);
            return text;
        }

        internal static string ReplaceIgnoreCase(string text, string token, string value)
        {
            for (int i = text.IndexOf(token, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(token, i + value.Length, StringComparison.OrdinalIgnoreCase))
                text = text.Substring(0, i) + value + text.Substring(i + token.Length);
            return text;
        }
    }

    /// <summary>Renders a custom naming template from the clash's own properties, without a model.</summary>
    public static class DeterministicTitleRenderer
    {
        /// <summary>
        /// False for groups, for fewer than two items, and when a token the template uses has no
        /// value on this clash; the caller then asks the title provider.
        /// </summary>
        public static bool TryRender(ClashTitleRequest request, out string title)
        {
            title = null;
            var items = request?.ClashData?.ClashModelItems;
            var template = request?.NamingStructure;
            if (request == null || request.IsGroup || items == null || items.Count < 2 || string.IsNullOrWhiteSpace(template)) return false;
            var values = new Dictionary<string, string>();
            for (int n = 1; n <= 2; n++)
            {
                var item = items[n - 1] ?? new ClashModelItem();
                values[$"[Name{n}]"] = item.Name;
                values[$"[Element{n}_Type/Category]"] = string.IsNullOrWhiteSpace(item.Type) ? item.Category : item.Type;
                values[$"[Element{n}_ID]"] = item.ElementId;
                values[$"[Level{n}/ Layer{n}]"] = string.IsNullOrWhiteSpace(request.ClashData.GridLocation) ? item.Layer : request.ClashData.GridLocation;
                values[$"[Discipline{n}]"] = item.Discipline;
                values[$"[Source{n}]"] = item.SourceLabel;
            }
            if (values.Any(v => string.IsNullOrWhiteSpace(v.Value) && template.IndexOf(v.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                return false;
            title = NamingTemplatePreview.Render(template, values).Trim();
            return title.Length > 0;
        }
    }

    /// <summary>The naming standards the Mixed standard is made of, saved as a JSON list of names.</summary>
    public static class MixedComposition
    {
        /// <summary>Names in list order; without a saved choice every standard is included.</summary>
        public static List<string> SelectIncluded(List<string> allNames, string saved)
        {
            if (string.IsNullOrWhiteSpace(saved)) return allNames.ToList();
            List<string> chosen;
            try { chosen = JsonConvert.DeserializeObject<List<string>>(saved) ?? new List<string>(); }
            catch (JsonException) { return allNames.ToList(); }
            return allNames.Where(n => chosen.Contains(n, StringComparer.Ordinal)).ToList();
        }

        public static string Serialize(IEnumerable<string> names) => JsonConvert.SerializeObject(names.ToList());
    }
}
