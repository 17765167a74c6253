/*
 * Builds the list of clash-naming standards offered to the user. Five built-in entries have
 * localized names, descriptions and examples; stored custom templates follow with a rendered
 * preview; a final Mixed entry joins the patterns and examples of the standards selected in
 * settings. Each entry is a tuple whose Example field holds the placeholder pattern and whose
 * ExampleOutput holds sample text. The service also derives, from the placeholders in a pattern,
 * which element properties must be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Services
{
    public static class NamingStandardTexts
    {
        public const string AiPreferredStructure = "AI preferred naming based on available information";

        /// <summary>
        /// Ignores case, surrounding whitespace and trailing dots, colons or spaces. For example, "
        /// AI preferred naming based on available information: " returns true.
        /// </summary>
        public static bool IsAiPreferredStructure(string structure)
        {
            if (string.IsNullOrWhiteSpace(structure)) return false;
            return string.Equals(structure.Trim().TrimEnd('.', ':', ' '), AiPreferredStructure, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    public class NamingStandardService
    {
        private List<(string Name, string Example, string Description, string ExampleOutput)> _namingStandards;

        public NamingStandardService()
        {
            InitializeNamingStandards();
        }

        /// <summary>
        /// Rebuilds the whole list. Localized names, custom templates and the Mixed selection are
        /// read only here, so later changes to them take effect only when this runs again.
        /// </summary>
        public void InitializeNamingStandards()
        {
            _namingStandards = new List<(string, string, string, string)>
            {
                (
                    LocalizationHelper.GetString("NamingStandard_Basic"),
                    "[Name1] vs. [Name2]",
                    LocalizationHelper.GetString("NamingStandard_Basic_Description"),
                    LocalizationHelper.GetString("NamingStandard_Basic_Example")
                ),
                (
                    LocalizationHelper.GetString("NamingStandard_DetailedDescriptive"),
                    "[Name1] ([Element1_Type/Category]) at [Level1/ Layer1] clashing with [Name2] ([Element2_Type/Category]) at [Level2/ Layer2]",
                    LocalizationHelper.GetString("NamingStandard_DetailedDescriptive_Description"),
                    LocalizationHelper.GetString("NamingStandard_DetailedDescriptive_Example")
                ),
                (
                    LocalizationHelper.GetString("NamingStandard_ComponentId"),
                    "[Element1_Type/Category] ([Element1_ID]) clashing with [Element2_Type/Category] ([Element2_ID])",
                    LocalizationHelper.GetString("NamingStandard_ComponentId_Description"),
                    LocalizationHelper.GetString("NamingStandard_ComponentId_Example")
                ),
                (
                    LocalizationHelper.GetString("NamingStandard_ByDiscipline"),
                    "[Name1] ([Discipline1]) clash with [Name2] ([Discipline2])",
                    LocalizationHelper.GetString("NamingStandard_ByDiscipline_Description"),
                    LocalizationHelper.GetString("NamingStandard_ByDiscipline_Example")
                )
                ,
                (
                    LocalizationHelper.GetString("NamingStandard_AiPreferred"),
                    NamingStandardTexts.AiPreferredStructure,
                    LocalizationHelper.GetString("NamingStandard_AiPreferred_Description"),
                    LocalizationHelper.GetString("NamingStandard_AiPreferred_Example")
                )
            };

            // User-authored templates are appended after the built-ins.
            var store = new CustomNamingStandardStore(null);
            // GetStandardByName returns the first entry with a given name, so a built-in entry
            // wins over a custom one with the same name.
            foreach (var custom in store.All)
            {
                _namingStandards.Add((
                    custom.Name,
                    custom.Template,
                    custom.Description ?? string.Empty,
                    NamingTemplatePreview.Render(custom.Template, NamingTemplatePreview.SampleValues())
                ));
            }

            // Resolve the standards the user selected into the Mixed standard.
            var includedNames = MixedComposition.SelectIncluded(
                _namingStandards.Select(x => x.Name).ToList(),
                Properties.Settings.Default.mixedIncludedStandards);
            // The Mixed entry is composed before it is added, so it never includes itself. Its
            // parts follow list order, not selection order, and if nothing is selected both
            // strings are empty.
            var included = _namingStandards.Where(x => includedNames.Contains(x.Name)).ToList();
            // Example: selecting Basic and By discipline gives "[Name1] vs. [Name2] or [Name1]
            // ([Discipline1]) clash with [Name2] ([Discipline2])".
            var mixedStructure = string.Join(" or ", included.Select(x => x.Example));
            var mixedExample = string.Join(" or ", included.Select(x => x.ExampleOutput));
            _namingStandards.Add((
                LocalizationHelper.GetString("NamingStandard_Mixed"),
                mixedStructure,
                LocalizationHelper.GetString("NamingStandard_Mixed_Description"),
                mixedExample
            ));
        }

        /// <summary>
        /// Returns true for any non-empty name that does not equal a built-in localized name,
        /// ignoring case. Mixed counts as built-in.
        /// </summary>
        public static bool IsCustomStandardName(string name)
        {
            return !string.IsNullOrEmpty(name) && !GetBuiltInNames().Any(b => string.Equals(b, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Names of the built-in standards.
        /// </summary>
        public static System.Collections.Generic.List<string> GetBuiltInNames()
        {
            return new System.Collections.Generic.List<string>
            {
                LocalizationHelper.GetString("NamingStandard_Basic"),
                LocalizationHelper.GetString("NamingStandard_DetailedDescriptive"),
                LocalizationHelper.GetString("NamingStandard_ComponentId"),
                LocalizationHelper.GetString("NamingStandard_ByDiscipline"),
                LocalizationHelper.GetString("NamingStandard_AiPreferred"),
                LocalizationHelper.GetString("NamingStandard_Mixed")
            };
        }

        /// <summary>
        /// Returns the live list, so changes a caller makes to it change this service's state.
        /// </summary>
        public List<(string Name, string Example, string Description, string ExampleOutput)> GetNamingStandards()
        {
            return _namingStandards;
        }

        /// <summary>
        /// Matches names exactly and case-sensitively. When nothing matches, FirstOrDefault yields
        /// the all-null tuple, which is returned as null.
        /// </summary>
        public (string Name, string Example, string Description, string ExampleOutput)? GetStandardByName(string name)
        {
            var standard = _namingStandards.FirstOrDefault(s => s.Name == name);
            return standard.Equals(default((string, string, string, string))) ? (((string, string, string, string)?)null) : standard;
        }

        /// <summary>
        /// Checks the pattern for placeholder substrings, ignoring case, and always includes Name.
        /// Example: "[Element1_Type/Category] ([Element1_ID]) clashing with …" gives Name, Type,
        /// Category and ElementId.
        /// </summary>
        public List<string> GetRequiredPropertiesForNamingStandard(string selectedNamingSample)
        {
            var requiredProperties = new List<string>();

            requiredProperties.Add("Name");

            if (string.IsNullOrEmpty(selectedNamingSample))
                return requiredProperties;

            string lower = selectedNamingSample.ToLower();

            // Level and layer placeholders both map to the single Layer property.
            if (lower.Contains("[level") || lower.Contains("[layer"))
            {
                requiredProperties.Add("Layer");
            }

            if (lower.Contains("[element"))
            {
                // Type and Category are always added together, even when the pattern mentions only
                // one of them.
                if (lower.Contains("_type") || lower.Contains("_category"))
                {
                    requiredProperties.Add("Type");
                    requiredProperties.Add("Category");
                }
            }

            // Any "_id" anywhere counts once some "[element" placeholder is present.
            if (lower.Contains("[element") && lower.Contains("_id"))
            {
                requiredProperties.Add("ElementId");
            }

            // Only require Discipline when the standard explicitly references it.
            if (lower.Contains("[discipline"))
            {
                requiredProperties.Add("Discipline");
            }

            // The [Source] placeholder asks for the formatted source label.
            if (lower.Contains("[source"))
            {
                requiredProperties.Add("SourceLabel");
            }

            return requiredProperties.Distinct().ToList();
        }
    }
}
