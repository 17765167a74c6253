using System;
using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Models;
using Newtonsoft.Json;

namespace IxlaZo.Shared.Services
{
    /// <summary>One event of a coordination session's persisted activity timeline.</summary>
    public class SessionActivityEntry
    {
        /// <summary>"Started", "Ended", "Review", "Note", "Annotation", "Change", "Decision" or "ActionItem".</summary>
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("timestamp")] public DateTimeOffset Timestamp { get; set; }
        /// <summary>"Web", "Navisworks", "Guest" or "System".</summary>
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("viaAssistant")] public bool ViaAssistant { get; set; }
        [JsonProperty("performerName")] public string PerformerName { get; set; }
        /// <summary>The performer has left the organisation since.</summary>
        [JsonProperty("isFormerMember")] public bool IsFormerMember { get; set; }
        [JsonProperty("clashNumber")] public int? ClashNumber { get; set; }
        [JsonProperty("annotationAction")] public string AnnotationAction { get; set; }
        [JsonProperty("annotationTitle")] public string AnnotationTitle { get; set; }
        [JsonProperty("field")] public string Field { get; set; }
        [JsonProperty("fromValue")] public string FromValue { get; set; }
        [JsonProperty("toValue")] public string ToValue { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("owner")] public string Owner { get; set; }
        [JsonProperty("dueAt")] public DateTimeOffset? DueAt { get; set; }
        [JsonProperty("isDone")] public bool IsDone { get; set; }
    }

    /// <summary>The part of a timeline a window shows, and what the whole timeline holds for its filters.</summary>
    public class SessionActivityWindowResult
    {
        public List<SessionActivityEntry> Entries { get; set; }
        /// <summary>Older entries match the filter but are outside the limit.</summary>
        public bool HasEarlier { get; set; }
        public List<string> ObservedKinds { get; set; }
        public List<string> ObservedSources { get; set; }
    }

    /// <summary>
    /// A session's activity timeline, oldest first, and its filtered windows: the newest `limit`
    /// entries of a kind and source. Started and Ended are one kind to filter by, "Lifecycle".
    /// </summary>
    public static class CoordinationSessionActivityPresenter
    {
        private static readonly string[] KindOrder = { "Lifecycle", "Review", "Note", "Annotation", "Change", "Decision", "ActionItem" };

        public static List<SessionActivityEntry> Build(CoordinationSessionDto session)
            => (session?.Activity ?? new List<SessionActivityEntry>()).Where(e => e != null).OrderBy(e => e.Timestamp).ToList();

        public static SessionActivityWindowResult Window(List<SessionActivityEntry> activity, string kind, string source, int limit)
        {
            activity = activity ?? new List<SessionActivityEntry>();
            var matching = activity.Where(e => (kind == null || FilterKind(e.Kind) == kind) && (source == null || e.Source == source)).ToList();
            var kinds = activity.Select(e => FilterKind(e.Kind)).Where(k => k != null).Distinct().ToList();
            return new SessionActivityWindowResult
            {
                Entries = matching.Skip(Math.Max(0, matching.Count - limit)).ToList(),
                HasEarlier = matching.Count > limit,
                ObservedKinds = kinds.OrderBy(k => Array.IndexOf(KindOrder, k) is int i && i >= 0 ? i : KindOrder.Length).ToList(),
                ObservedSources = activity.Select(e => e.Source).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList()
            };
        }

        private static string FilterKind(string kind) => kind == "Started" || kind == "Ended" ? "Lifecycle" : kind;
    }
}
