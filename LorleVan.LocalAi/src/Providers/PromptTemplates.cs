using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorleVan.LocalAi.Sidecar;
using LorleVan.Shared.Services;

namespace LorleVan.LocalAi.Providers
{
    /// <summary>
    /// Chat prompts for the local model. Titles are always written in English first; a second
    /// prompt translates them, since small models follow a naming structure best in English.
    /// </summary>
    public static class PromptTemplates
    {
        // A group can hold hundreds of items; the first few describe it well enough and keep the
        // prompt inside the sidecar's context window.
        private const int MaxItems = 10;

        private const string SystemPrompt =
            "You name clashes found by BIM clash detection. Write exactly one clash title in English that follows " +
            "the naming standard and structure given. Use only facts from the clash data. " +
            "Reply with the title alone on one line: no quotes, no label, no explanation.";

        public static IList<ChatMessage> BuildMessages(ClashTitleRequest request)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Naming standard: " + request.NamingStandard);
            sb.AppendLine("Structure: " + request.NamingStructure);
            if (!string.IsNullOrWhiteSpace(request.ClashTestName))
                sb.AppendLine("Clash test: " + request.ClashTestName);

            var items = request.ClashData?.ClashModelItems?.Where(i => i != null).ToList();
            if (items == null || items.Count == 0)
                sb.AppendLine("No element data is available.");
            else
            {
                sb.AppendLine(request.IsGroup
                    ? "A group of " + items.Count + " clashing elements:"
                    : "Clash between:");
                var n = 0;
                foreach (var i in items.Take(MaxItems))
                    sb.AppendLine(string.Format("{0}. Name: {1} | Type: {2} | Category: {3} | Discipline: {4} | Layer: {5} | Source file: {6}",
                        ++n, i.Name, i.Type, i.Category, i.Discipline, i.Layer, i.SourceFile));
            }

            if (!string.IsNullOrWhiteSpace(request.ClashData?.GridLocation))
                sb.AppendLine("Location: " + request.ClashData.GridLocation);
            sb.Append("Title:");

            return new List<ChatMessage> { ChatMessage.System(SystemPrompt), ChatMessage.User(sb.ToString()) };
        }

        public static IList<ChatMessage> BuildTranslationMessages(string title, string targetLanguage)
        {
            return new List<ChatMessage>
            {
                ChatMessage.System("You translate clash titles for construction coordination. Keep element names, sizes, " +
                    "codes and levels as they are. Reply with the translation alone on one line."),
                ChatMessage.User("Translate into the language with code \"" + targetLanguage + "\".\nTitle: " + title)
            };
        }

        /// <summary>True for a blank code (no translation asked) and for "en" or "en-XX".</summary>
        public static bool IsEnglishCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return true;
            code = code.Trim();
            return code.Equals("en", StringComparison.OrdinalIgnoreCase) || code.StartsWith("en-", StringComparison.OrdinalIgnoreCase);
        }
    }
}
