using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>A card's workflow field picked in its editor. Field: "status", "priority", "contact", "dueDate", "rule" or "restoreRuleValues".</summary>
    public class WorkflowFieldChange
    {
        public ClashCardItem Card { get; set; }
        public string Field { get; set; }
        public WorkflowOptionDto Option { get; set; }
        public ContactOptionDto Contact { get; set; }
        public DateTimeOffset? DueDate { get; set; }
        public RuleOptionDto Rule { get; set; }
    }

    /// <summary>One value set on every selected card of a list. Field: "status", "priority" or "contact".</summary>
    public class BulkFieldChange
    {
        public ClashCardListItem List { get; set; }
        public string Field { get; set; }
        public WorkflowOptionDto Option { get; set; }
        public ContactOptionDto Contact { get; set; }
        public bool KeepSelection { get; set; }
    }

    public class CommentAdd
    {
        public ClashCardItem Card { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Lock (or unlock) cards against re-analysis.</summary>
    public class AnalysisLockToggleRequest
    {
        public List<ClashCardItem> Cards { get; set; } = new List<ClashCardItem>();
        public bool TargetLocked { get; set; }
    }

    public class CloseToggleRequest
    {
        public List<ClashCardItem> Cards { get; set; } = new List<ClashCardItem>();
        public bool TargetClosed { get; set; }
    }

    /// <summary>Raised when a turn has ended well; ConversationTitle is set when the server named the conversation.</summary>
    public class TurnCompletedPayload
    {
        public string ConversationTitle { get; set; }
    }

    /// <summary>The scoped clash set's active coordination session, as the banner shows it and the turns send it.</summary>
    public class SessionStatusPayload
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        /// <summary>When it started (the planned start for a scheduled session).</summary>
        [JsonProperty("startedAt")] public DateTimeOffset? StartedAt { get; set; }
        [JsonProperty("reviewedCount")] public int ReviewedCount { get; set; }
        [JsonProperty("changeCount")] public int ChangeCount { get; set; }
        [JsonProperty("noteCount")] public int NoteCount { get; set; }
    }

    public class SessionEndedPayload
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        [JsonProperty("summaryStatus")] public string SummaryStatus { get; set; }
    }
}
