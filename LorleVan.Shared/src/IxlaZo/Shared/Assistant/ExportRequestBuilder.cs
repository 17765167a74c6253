using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxlaZo.Shared.Models;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>What an export or session-report tool call resolved to, or why it cannot run (Error, passed to the model as it is).</summary>
    public class ExportRequestBuild
    {
        public string Error { get; set; }
        public bool Success => Error == null;
        public string ClashSetId { get; set; }
        public string SessionId { get; set; }
        public ClashExportRequestDto Request { get; set; }
        /// <summary>How many clashes the export names; 0 for a whole clash set.</summary>
        public int SelectedCount { get; set; }

        internal static ExportRequestBuild Fail(string key, string fallback, params object[] args)
            => new ExportRequestBuild { Error = AssistantDisplayStrings.Format("Assistant_Export_" + key, fallback, CultureInfo.CurrentCulture, args) };
    }

    /// <summary>
    /// Turns the export_clashes tool's arguments into a request. Scope: "selected" (the ticked
    /// cards), "visible" (every card shown), "all" (the whole set); clash numbers, when given,
    /// name the clashes themselves. The clash set is the cards' own, else the one in focus.
    /// </summary>
    public static class ExportRequestBuilder
    {
        private static readonly string[] Formats = { "xlsx", "csv", "bcf" };

        /// <summary>Reads clashNumbers (numbers or "#12"-style strings); returns an error text, or null.</summary>
        public static string ParseClashNumbers(JArray values, out List<int> numbers)
        {
            numbers = new List<int>();
            foreach (var value in values ?? new JArray())
            {
                var text = value.ToString().Trim().TrimStart('#');
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
                    return AssistantDisplayStrings.Format("Assistant_Export_BadNumber", "clashNumbers must hold clash numbers such as 12; \"{0}\" is not one.", CultureInfo.CurrentCulture, value);
                if (!numbers.Contains(number)) numbers.Add(number);
            }
            return null;
        }

        public static ExportRequestBuild Build(string format, string scope, List<int> numbers, string fileName, List<ClashCardItem> cards, string scopedClashSetId)
        {
            // A file name like "open.csv" says the format when the call did not.
            var ext = string.IsNullOrWhiteSpace(fileName) ? "" : Path.GetExtension(fileName.Trim()).TrimStart('.');
            format = (string.IsNullOrWhiteSpace(format) ? (ext.Length > 0 ? ext : "xlsx") : format).Trim().ToLowerInvariant();
            if (!Formats.Contains(format))
                return ExportRequestBuild.Fail("BadFormat", "\"{0}\" is not an export format; use xlsx, csv or bcf.", format);

            cards = cards ?? new List<ClashCardItem>();
            numbers = numbers ?? new List<int>();
            List<ClashCardItem> chosen = null;
            switch ((scope ?? "").Trim().ToLowerInvariant())
            {
                case "selected":
                    chosen = cards.Where(c => c.IsSelected).ToList();
                    if (chosen.Count == 0) return ExportRequestBuild.Fail("NoneSelected", "No clash cards are selected; select some or export the whole clash set.");
                    break;
                case "visible":
                    chosen = cards;
                    if (chosen.Count == 0) return ExportRequestBuild.Fail("NoneShown", "No clash cards are shown in the conversation; export the whole clash set instead.");
                    break;
                case "":
                case "all":
                    break;
                default:
                    return ExportRequestBuild.Fail("BadScope", "\"{0}\" is not an export scope; use selected, visible or all.", scope);
            }
            // Numbers named in the call win over the scope's cards.
            if (numbers.Count > 0) chosen = null;

            var sets = (chosen ?? cards).Select(c => c.ClashSetId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            string setId;
            if (chosen != null)
            {
                if (sets.Count > 1) return ExportRequestBuild.Fail("ManySets", "The clashes come from {0} clash sets; export one clash set at a time.", sets.Count);
                setId = sets.FirstOrDefault();
            }
            else setId = !string.IsNullOrEmpty(scopedClashSetId) ? scopedClashSetId : sets.Count == 1 ? sets[0] : null;
            if (setId == null) return ExportRequestBuild.Fail("NoSet", "No clash set is in focus; pick one before exporting.");

            var clashNumbers = chosen?.Select(c => c.ClashNumber).Distinct().ToList() ?? numbers;
            return new ExportRequestBuild
            {
                ClashSetId = setId,
                Request = new ClashExportRequestDto { Format = format, ClashNumbers = clashNumbers },
                SelectedCount = clashNumbers.Count
            };
        }
    }

    /// <summary>Resolves the export_session_report tool's session: the ids it names, else the host's active session and focused set.</summary>
    public static class SessionReportRequestBuilder
    {
        public static ExportRequestBuild Build(string sessionId, string clashSetId, string activeSessionId, string scopedClashSetId)
        {
            var session = !string.IsNullOrWhiteSpace(sessionId) ? sessionId.Trim() : activeSessionId;
            var set = !string.IsNullOrWhiteSpace(clashSetId) ? clashSetId.Trim() : scopedClashSetId;
            if (string.IsNullOrEmpty(session)) return ExportRequestBuild.Fail("NoSession", "No coordination session is active; name the session to report on.");
            if (string.IsNullOrEmpty(set)) return ExportRequestBuild.Fail("NoSessionSet", "No clash set is in focus; name the session's clash set.");
            return new ExportRequestBuild { SessionId = session, ClashSetId = set };
        }
    }
}
