/*
 * Resolves the assistant's user text from the host's string catalog, keeping the built-in English
 * text whenever the lookup is missing, throws or has no entry. Format applies culture-aware
 * formatting on top of Get. ClientToolResultText builds each tool-result message through one
 * helper that prefixes the key with "Assistant_Tool_" and formats in the current culture, so the
 * server gets the user's language wherever the catalog has a translation. Messages ending in a
 * free-text argument trim trailing space, so an empty detail leaves no stray blank at the end.
 */
using System;
using System.Globalization;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>
    /// The assistant library's user text. The host points it at its string catalog; a key the
    /// catalog does not hold (it answers null, empty or the key itself) gives the English text.
    /// </summary>
    public static class AssistantDisplayStrings
    {
        /// <summary>
        /// Stays null until Configure runs; until then Get returns every fallback, because the
        /// null-conditional call below yields null. Configure replaces any earlier lookup.
        /// </summary>
        private static Func<string, string> _lookup;

        public static void Configure(Func<string, string> lookup) => _lookup = lookup;

        public static string Get(string key, string fallback)
        {
            string text = null;
            // Swallowing every exception here means a broken catalog can never stop a tool result
            // or error message from reaching the user.
            try { text = _lookup?.Invoke(key); }
            catch (Exception) { /* a failing catalog shows the English text */ }
            // Example: a lookup that echoes "Assistant_Tool_Unknown" for that same key counts as a
            // miss, so the English text is returned.
            return string.IsNullOrEmpty(text) || text == key ? fallback : text;
        }

        /// <summary>Get, then format; a translation whose placeholders don't fit the arguments falls back to the English text.</summary>
        public static string Format(string key, string fallback, CultureInfo culture, params object[] args)
        {
            // Example: a translation containing {2} when only one argument is passed throws
            // FormatException, so the English text is formatted instead. If the fallback itself
            // does not fit the arguments, that second exception is not caught.
            try { return string.Format(culture, Get(key, fallback), args); }
            catch (FormatException) { return string.Format(culture, fallback, args); }
        }
    }

    /// <summary>The texts client tools hand back to the server; the model passes them on to the user as they are.</summary>
    public static class ClientToolResultText
    {
        /// <summary>
        /// Example: UnknownTool looks up "Assistant_Tool_Unknown" and formats it with the tool name
        /// as {0}.
        /// </summary>
        private static string T(string key, string fallback, params object[] args)
            => AssistantDisplayStrings.Format("Assistant_Tool_" + key, fallback, CultureInfo.CurrentCulture, args);

        public static string UnknownTool(string name) => T("Unknown", "This client has no tool named \"{0}\".", name);
        public static string ToolTimedOut(string name) => T("TimedOut", "The tool \"{0}\" did not finish in time.", name);
        public static string ToolFailed(string name, string error) => T("Failed", "The tool \"{0}\" failed: {1}", name, error);

        public static string RefreshNoCards() => T("RefreshNoCards", "There are no clash cards in the conversation to refresh.");
        public static string RefreshSucceeded(int count) => T("RefreshSucceeded", "Refreshed {0} clash card(s) with the current server values.", count);
        public static string RefreshFailed() => T("RefreshFailed", "The clash cards could not be refreshed.");

        /// <summary>
        /// With an empty error, "The export could not be completed. " loses its trailing space.
        /// </summary>
        public static string ExportCouldNotComplete(string error) => T("ExportCouldNotComplete", "The export could not be completed. {0}", error).TrimEnd();
        public static string ExportFinishedAfterLimit() => T("ExportFinishedAfterLimit", "The export finished after the time limit, so it was not saved. Ask again to download it.");
        public static string ExportJobCouldNotStart() => T("ExportJobCouldNotStart", "The export job could not be started.");
        public static string ExportJobStopped(string status, string errorSample) => T("ExportJobStopped", "The export job stopped ({0}). {1}", status, errorSample).TrimEnd();
        public static string ExportJobTimedOut() => T("ExportJobTimedOut", "The export job did not finish in time.");
        public static string SaveDialogCancelled() => T("SaveDialogCancelled", "The user cancelled the save dialog; nothing was saved.");
        public static string ExportSaveFailed(string error) => T("ExportSaveFailed", "The export could not be saved: {0}", error);

        /// <summary>selectedCount 0: the whole clash set was exported.</summary>
        public static string ExportSaved(int selectedCount, string setName, string path, bool autoOpened)
        {
            // Any count of zero or less takes the whole-set wording. A null set name becomes ""
            // and the trim drops the trailing space, leaving "the clash set".
            var what = selectedCount > 0
                ? T("ExportSavedSome", "{0} clash(es)", selectedCount)
                : T("ExportSavedAll", "the clash set {0}", setName ?? "").TrimEnd();
            // Example: selectedCount 3 and autoOpened true give "Exported 3 clash(es) to {path}
            // and opened it."
            return autoOpened
                ? T("ExportSavedOpened", "Exported {0} to {1} and opened it.", what, path)
                : T("ExportSaved", "Exported {0} to {1}; no app is set to open the file.", what, path);
        }

        public static string ReportCouldNotStart(string error) => T("ReportCouldNotStart", "The session report could not be started. {0}", error).TrimEnd();
        public static string ReportCouldNotComplete(string error) => T("ReportCouldNotComplete", "The session report could not be completed. {0}", error).TrimEnd();
        public static string ReportFinishedAfterLimit() => T("ReportFinishedAfterLimit", "The session report finished after the time limit, so it was not saved. Ask again to download it.");
        public static string ReportJobStopped(string status, string errorSample) => T("ReportJobStopped", "The session report stopped ({0}). {1}", status, errorSample).TrimEnd();
        public static string ReportJobTimedOut() => T("ReportJobTimedOut", "The session report did not finish in time.");
        public static string ReportSaveFailed(string error) => T("ReportSaveFailed", "The session report could not be saved: {0}", error);

        /// <summary>
        /// When the file was not opened, the text says so, and the model passes that on to the
        /// user.
        /// </summary>
        public static string ReportSaved(string path, bool autoOpened) => autoOpened
            ? T("ReportSavedOpened", "Saved the session report to {0} and opened it.", path)
            : T("ReportSaved", "Saved the session report to {0}; no app is set to open the file.", path);
    }
}
