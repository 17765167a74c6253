using System;
using System.Collections.Generic;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>Where a captured view goes and what it is called. Kind: "markup" when drawn on, else "screenshot".</summary>
    public class CaptureDecision
    {
        public bool Attach { get; set; }
        public string Kind { get; set; }
        public string Caption { get; set; }
        /// <summary>The clash the session note is written on (null: the capture joins the session only).</summary>
        public string NoteClashId { get; set; }
        public string NoteText { get; set; }

        internal static string KindOf(bool edited) => edited ? "markup" : "screenshot";

        internal static string Clean(string caption) => string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();
    }

    /// <summary>A capture taken from a clash card is attached to that clash.</summary>
    public static class ClashCapturePublisher
    {
        public static CaptureDecision Decide(string clashId, bool edited, string caption) => new CaptureDecision
        {
            Attach = !string.IsNullOrEmpty(clashId),
            Kind = CaptureDecision.KindOf(edited),
            Caption = CaptureDecision.Clean(caption)
        };
    }

    /// <summary>
    /// A capture taken while a coordination session is active joins the session; when the chat is
    /// on a clash, a note on that clash points at it (a note needs text, so a blank caption gets one).
    /// </summary>
    public static class SessionCapturePublisher
    {
        public static CaptureDecision Decide(string sessionId, bool edited, string contextClashId, string caption)
        {
            var decision = new CaptureDecision { Attach = !string.IsNullOrEmpty(sessionId), Kind = CaptureDecision.KindOf(edited), Caption = CaptureDecision.Clean(caption) };
            if (decision.Attach && !string.IsNullOrEmpty(contextClashId))
            {
                decision.NoteClashId = contextClashId;
                decision.NoteText = decision.Caption ?? (edited
                    ? AssistantDisplayStrings.Get("Assistant_Capture_MarkupNote", "Marked-up view attached.")
                    : AssistantDisplayStrings.Get("Assistant_Capture_ScreenshotNote", "Screenshot attached."));
            }
            return decision;
        }
    }

    /// <summary>
    /// Marks clashes reviewed in the active coordination session as the user looks at them: once
    /// per clash, on Show or edit, or when a clash stays selected in the model for DwellTime. The
    /// session id is kept for captures even when the organisation has auto-marking off.
    /// </summary>
    public class SessionReviewCapture
    {
        /// <summary>How long a clash must stay selected to count as looked at.</summary>
        public static readonly TimeSpan DwellTime = TimeSpan.FromSeconds(2);

        private readonly HashSet<string> _marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _autoMark;
        private string _dwellGuid;
        private DateTimeOffset _dwellSince;

        public string ActiveSessionId { get; private set; }

        public void SessionStarted(string sessionId, bool autoMarkReviewed)
        {
            if (ActiveSessionId != sessionId) _marked.Clear();
            ActiveSessionId = sessionId;
            _autoMark = autoMarkReviewed;
            _dwellGuid = null;
        }

        public void SessionCleared()
        {
            ActiveSessionId = null;
            _autoMark = false;
            _dwellGuid = null;
            _marked.Clear();
        }

        /// <summary>True the first time a clash is looked at in a session that marks; the caller then marks it.</summary>
        public bool ShouldMark(string clashGuid)
            => ActiveSessionId != null && _autoMark && !string.IsNullOrEmpty(clashGuid) && _marked.Add(clashGuid);

        /// <summary>Called every tick with the clash selected in the model (null: none); returns a clash now due to be marked, else null.</summary>
        public string ObserveActiveClash(string clashGuid, DateTimeOffset now)
        {
            if (string.IsNullOrEmpty(clashGuid) || !string.Equals(clashGuid, _dwellGuid, StringComparison.OrdinalIgnoreCase))
            {
                _dwellGuid = clashGuid;
                _dwellSince = now;
                return null;
            }
            return now - _dwellSince >= DwellTime && ShouldMark(clashGuid) ? clashGuid : null;
        }
    }
}
