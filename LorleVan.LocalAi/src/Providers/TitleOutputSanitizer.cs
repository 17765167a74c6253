using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorleVan.LocalAi.Providers
{
    /// <summary>
    /// Turns a small model's reply into a bare title: drops reasoning blocks, keeps the first
    /// non-empty line, removes labels, markdown, quotes and a closing period.
    /// </summary>
    public static class TitleOutputSanitizer
    {
        private static readonly Regex Think = new Regex(@"<think>.*?(</think>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Label = new Regex(@"^(clash\s+)?(title|name)\s*:\s*", RegexOptions.IgnoreCase);
        private static readonly char[] Wrappers = "\"'`*_#>-•“”‘’«» \t".ToCharArray();

        /// <summary>
        /// Returns "" when nothing usable is left, or when the model only repeated the naming
        /// structure it was given, so that the row fails instead of taking the instructions as title.
        /// </summary>
        public static string Clean(string raw, string namingStructure)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var line = Think.Replace(raw, string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => Label.Replace(l.Trim(Wrappers), string.Empty).Trim(Wrappers))
                .FirstOrDefault(l => l.Length > 0) ?? string.Empty;

            line = Regex.Replace(line, @"\s+", " ");
            if (line.EndsWith(".") && !line.EndsWith(".."))
                line = line.Substring(0, line.Length - 1).TrimEnd();

            if (!string.IsNullOrWhiteSpace(namingStructure)
                && string.Equals(line, namingStructure.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return line;
        }
    }
}
