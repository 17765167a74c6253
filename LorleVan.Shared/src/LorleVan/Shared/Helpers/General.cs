namespace LorleVan.Shared.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    public static class General
    {
        /// <summary>
        /// Metres-to-internal scale shared by every caller; it stays 0 until SetUnitScale runs, and
        /// while it is 0 ToInternal returns 0 and FromInternal divides by zero.
        /// </summary>
        private static double _Units;

        /// <summary>
        /// Formats element properties to string
        /// </summary>
        /// <param name="properties">The properties to format</param>
        /// <returns>String representation</returns>
        public static string FormatElementPropertiesToString(IEnumerable<LorleVan.Shared.Models.ElementProperty> properties, Dictionary<string, object> metadata = null)
        {
            var sb = new StringBuilder();

            // Handle metadata first (test info, clash info, etc.)
            if (metadata != null && metadata.Any())
            {
                // Separate metadata by type
                var testInfo = metadata.Where(kvp => kvp.Key.StartsWith("Test_", StringComparison.OrdinalIgnoreCase)).ToList();
                var resultInfo = metadata.Where(kvp => kvp.Key.StartsWith("Result_", StringComparison.OrdinalIgnoreCase)).ToList();
                // Except relies on KeyValuePair equality, so only entries whose key and value both
                // match a Test_ or Result_ entry are removed from the remainder.
                var otherMetadata = metadata.Except(testInfo).Except(resultInfo).ToList();

                // Add test information section
                if (testInfo.Any())
                {
                    sb.AppendLine("### Clash Test Information");
                    foreach (var item in testInfo)
                    {
                        // Replace strips every "Test_" occurrence with case-sensitive matching, so
                        // a key such as "test_Name" is grouped here by the case-insensitive filter
                        // but keeps its prefix.
                        sb.AppendLine($"- **{item.Key.Replace("Test_", "")}**: {item.Value}");
                    }
                    sb.AppendLine();
                }

                // Add result information section
                if (resultInfo.Any())
                {
                    sb.AppendLine("### Clash Result Information");
                    foreach (var item in resultInfo)
                    {
                        sb.AppendLine($"- **{item.Key.Replace("Result_", "")}**: {item.Value}");
                    }
                    sb.AppendLine();
                }

                // Add other metadata
                if (otherMetadata.Any())
                {
                    sb.AppendLine("### Additional Metadata");
                    foreach (var item in otherMetadata)
                    {
                        sb.AppendLine($"- **{item.Key}**: {item.Value}");
                    }
                    sb.AppendLine();
                }
            }

            // With no properties only the metadata sections are returned, and Trim drops the
            // trailing blank line that each section adds.
            if (properties == null || !properties.Any())
                return sb.ToString().Trim();

            var propsList = properties.ToList();

            for (int i = 0; i < propsList.Count; i++)
            {
                var prop = propsList[i];
                // Reflection reads only public string instance properties, so numeric or nested
                // values on an element never appear in its table.
                var stringProperties = prop.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.PropertyType == typeof(string))
                    .Select(p => new { Name = p.Name, Value = (string)p.GetValue(prop) })
                    .Where(p => !string.IsNullOrWhiteSpace(p.Value))
                    .ToList();

                // An element whose string properties are all blank adds no heading or table at
                // all.
                if (stringProperties.Any())
                {
                    sb.AppendLine("###");
                    sb.AppendLine("| Property | Value |");
                    sb.AppendLine("|----------|-------|");

                    foreach (var x in stringProperties)
                    {
                        sb.AppendLine($"| {x.Name} | {x.Value} |");
                    }

                    // Add empty line between elements (except for the last one)
                    if (i < propsList.Count - 1)
                    {
                        // The separator is only skipped for the final list index, so if the last
                        // element has no string values the output still ends with a blank line,
                        // which the final Trim removes.
                        sb.AppendLine();
                    }
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Retrieves a Content Type from a given file path
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <returns>Content type as a string</returns>
        public static string GetContentType(string filePath)
        {
            // Matching is case-insensitive, so "photo.JPG" maps to image/jpeg; unknown or missing
            // extensions fall through to application/octet-stream.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Lightweight heuristic check that a string looks like Markdown.
        ///
        /// Returns <c>true</c> if the string contains any clear markdown syntax:
        /// headings (#...), bold/italic marks (**x**, x*x), list items (-, *, +, 1.),
        /// code fences (```...```), links or images ([text](url)), blockquotes (&gt;...),
        /// or pipe tables (| ... |).
        ///
        /// Plain prose with no markdown-bearing sentence structure will return <c>false</c>.
        /// </summary>
        public static bool LooksLikeMarkdown(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Multiline lets ^ anchor at every line start, so a heading, list item or fence on any
            // line counts.
            string[] patterns =
            {
                @"^#{1,6} ",
                @"(\*\*|__)[^\r\n]+\1",
                @"(\*|_)[^\r\n]+\1",
                @"^\s*[-*+] ",
                @"^\s*\d+\.\s",
                @"!\[[^\]]*\]\([^)]+\)",
                @"\[[^\]]+\]\([^)]+\)",
                @"^> ",
                @"^`{3,}",
                @"\|.*\|"
            };

            foreach (var p in patterns)
            {
                if (Regex.IsMatch(input, p, RegexOptions.Multiline))
                    return true;
            }

            return false;
        }

        public static void SetUnitScale(string units)
        {
            var unitScale = 1.0;

            // Comparison is exact and case-sensitive, so "meters" or "mm" takes the default scale
            // of 1.0.
            switch (units)
            {
                case "Centimeters":
                    unitScale = 100.0; // 1m = 100cm
                    break;
                case "Feet":
                    unitScale = 3.28084; // 1m ≈ 3.28084ft
                    break;
                case "Inches":
                    unitScale = 39.3701; // 1m ≈ 39.3701in
                    break;
                case "Kilometers":
                    unitScale = 0.001; // 1m = 0.001km
                    break;
                case "Meters":
                    unitScale = 1.0; // 1m = 1m
                    break;
                case "Micrometers":
                    unitScale = 1e6; // 1m = 1,000,000μm
                    break;
                case "Miles":
                    unitScale = 0.000621371; // 1m ≈ 0.000621371mi
                    break;
                case "Millimeters":
                    unitScale = 1000.0; // 1m = 1000mm
                    break;
                case "Mils":
                    unitScale = 39370.0787; // 1m ≈ 39370.0787mils
                    break;
                case "Yards":
                    unitScale = 1.09361; // 1m ≈ 1.09361yd
                    break;
                default:
                    unitScale = 1.0; // If unit is unknown, assume meters
                    break;
            }

            // This overwrites the shared scale for every later ToInternal and FromInternal call;
            // for example after "Millimeters", 2.5.ToInternal() gives 2500 and
            // 2500.0.FromInternal() gives 2.5.
            _Units = unitScale;
        }

        public static double ToInternal(this double meters) => meters * _Units;
        public static double FromInternal(this double intUnits) => intUnits / _Units;
    }
}
