using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>One clash set in the picker, with its two lines of text built here so every host shows the same.</summary>
    public class ClashSetPickerRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProjectName { get; set; }
        public string MatrixId { get; set; }
        public string MatrixName { get; set; }
        public string AnalysisText { get; set; }
        public string DetailText { get; set; }
        /// <summary>
        /// A null or empty matrix id means no matrix.
        /// </summary>
        public bool HasMatrix => !string.IsNullOrEmpty(MatrixId);

        /// <summary>The analysis state as a short phrase; a set without a matrix cannot be analysed, whatever its status says.</summary>
        public static string BuildAnalysisText(string analysisStatus, bool hasMatrix)
        {
            if (!hasMatrix) return AssistantDisplayStrings.Get("Assistant_Picker_NoMatrix", "No matrix");
            // Matching trims and ignores case, so " Completed " reads "Analyzed". Null, empty and
            // unknown statuses fall to "Not analyzed". Both spellings of cancel are accepted.
            switch ((analysisStatus ?? "").Trim().ToLowerInvariant())
            {
                case "completed": return AssistantDisplayStrings.Get("Assistant_Picker_Analyzed", "Analyzed");
                case "failed": return AssistantDisplayStrings.Get("Assistant_Picker_AnalysisFailed", "Analysis failed");
                case "canceled":
                case "cancelled": return AssistantDisplayStrings.Get("Assistant_Picker_AnalysisCanceled", "Analysis canceled");
                case "queued":
                case "pending":
                case "running":
                case "inprogress": return AssistantDisplayStrings.Get("Assistant_Picker_Analyzing", "Analyzing…");
                default: return AssistantDisplayStrings.Get("Assistant_Picker_NotAnalyzed", "Not analyzed");
            }
        }

        /// <summary>E.g. "Tower A · 42 clashes · 3 tests · updated 2 h ago · shared with 4"; unknown parts are left out.</summary>
        public static string BuildDetailText(int clashCount, int testCount, DateTimeOffset lastUpdated, int sharedWithUserCount, string projectName, DateTimeOffset now)
        {
            var culture = CultureInfo.CurrentCulture;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(projectName)) parts.Add(projectName);
            // The clash count always appears, even at 0. Tests and sharing appear only when above
            // zero.
            parts.Add(AssistantDisplayStrings.Format("Assistant_Picker_Clashes", "{0} clashes", culture, clashCount));
            if (testCount > 0) parts.Add(AssistantDisplayStrings.Format("Assistant_Picker_Tests", "{0} tests", culture, testCount));
            // A missing date arrives as default(DateTimeOffset) and says nothing.
            if (lastUpdated != default(DateTimeOffset)) parts.Add(AssistantDisplayStrings.Format("Assistant_Picker_Updated", "updated {0}", culture, Ago(now - lastUpdated, lastUpdated, culture)));
            if (sharedWithUserCount > 0) parts.Add(AssistantDisplayStrings.Format("Assistant_Picker_Shared", "shared with {0}", culture, sharedWithUserCount));
            // With no project, tests, date or sharing, the line is just "0 clashes".
            return string.Join(" · ", parts);
        }

        private static string Ago(TimeSpan delta, DateTimeOffset when, CultureInfo culture)
        {
            // A negative delta, from a date in the future or a skewed clock, also reads "just
            // now".
            if (delta < TimeSpan.FromMinutes(1)) return AssistantDisplayStrings.Get("Assistant_Picker_JustNow", "just now");
            // Units are truncated, not rounded. For example, 59.9 minutes reads "59 min ago", and
            // 47 hours reads "1 d ago".
            if (delta < TimeSpan.FromHours(1)) return AssistantDisplayStrings.Format("Assistant_Picker_MinutesAgo", "{0} min ago", culture, (int)delta.TotalMinutes);
            if (delta < TimeSpan.FromDays(1)) return AssistantDisplayStrings.Format("Assistant_Picker_HoursAgo", "{0} h ago", culture, (int)delta.TotalHours);
            if (delta < TimeSpan.FromDays(7)) return AssistantDisplayStrings.Format("Assistant_Picker_DaysAgo", "{0} d ago", culture, (int)delta.TotalDays);
            // From seven days on, the absolute local date is shown as day, short month and year in
            // the given culture.
            return when.ToLocalTime().ToString("d MMM yyyy", culture);
        }
    }
}
