using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>
    /// One clash as a chat card: read from the server's card query, changed in place by the
    /// card's editors (optimistically, rolled back by the host on a refusal) and by refreshes.
    /// </summary>
    public class ClashCardItem : ObservableItem
    {
        // What the view holds for itself; a refresh from the server leaves these alone.
        private static readonly HashSet<string> LocalState = new HashSet<string>
        {
            nameof(IsSelected), nameof(IsViewed), nameof(ThumbnailBytes), nameof(IsEditingTitle), nameof(PendingTitle), nameof(IsTitleRenaming)
        };

        [JsonProperty("clashId")] public string ClashId { get => Get<string>(); set => Set(value); }
        [JsonProperty("clashGuid")] public string ClashGuid { get => Get<string>(); set => Set(value); }
        [JsonProperty("clashSetId")] public string ClashSetId { get => Get<string>(); set => Set(value); }
        [JsonProperty("clashNumber")] public int ClashNumber { get => Get<int>(); set => Set(value); }
        [JsonProperty("clashTitle")] public string Title { get => Get<string>(); set => Set(value); }
        [JsonProperty("titleEdited")] public bool TitleEdited { get => Get<bool>(); set => Set(value); }
        [JsonProperty("clashDescription")] public string Description { get => Get<string>(); set => Set(value); }
        [JsonProperty("clashTest")] public string ClashTest { get => Get<string>(); set => Set(value); }
        [JsonProperty("gridLocation")] public string GridLocation { get => Get<string>(); set => Set(value); }
        [JsonProperty("tags")] public List<string> Tags { get => Get<List<string>>(); set => Set(value); }
        [JsonProperty("webUrl")] public string WebUrl { get => Get<string>(); set => Set(value); }
        [JsonProperty("recommendedStatus")] public WorkflowOptionDto RecommendedStatus { get => Get<WorkflowOptionDto>(); set => Set(value); }
        [JsonProperty("recommendedPriority")] public WorkflowOptionDto RecommendedPriority { get => Get<WorkflowOptionDto>(); set => Set(value); }
        [JsonProperty("recommendedContact")] public ContactOptionDto RecommendedContact { get => Get<ContactOptionDto>(); set => Set(value); }
        [JsonProperty("dueDate")] public DateTimeOffset? DueDate { get => Get<DateTimeOffset?>(); set => Set(value); }
        [JsonProperty("isClosed")] public bool IsClosed { get => Get<bool>(); set => Set(value); }
        /// <summary>Locked against re-analysis: the matrix no longer overwrites its workflow values.</summary>
        [JsonProperty("userModified")] public bool UserModified { get => Get<bool>(); set => Set(value); }
        [JsonProperty("matchedClashRuleId")] public string MatchedRuleId { get => Get<string>(); set => Set(value); }
        /// <summary>The matched rule's label.</summary>
        [JsonProperty("matchedClashRule")] public string MatchedRule { get => Get<string>(); set => Set(value); }
        [JsonProperty("matchedRuleUrl")] public string MatchedRuleUrl { get => Get<string>(); set => Set(value); }
        [JsonProperty("matchedRuleAssignmentSource")] public string MatchedRuleAssignmentSource { get => Get<string>(); set => Set(value); }
        [JsonProperty("matchedRuleOverrideEvidence")] public string MatchedRuleOverrideEvidence { get => Get<string>(); set => Set(value); }
        [JsonProperty("matchedRuleOverrideFields")] public List<string> MatchedRuleOverrideFields { get => Get<List<string>>(); set => Set(value); }
        [JsonProperty("matchedRuleIsStale")] public bool MatchedRuleIsStale { get => Get<bool>(); set => Set(value); }
        [JsonProperty("matchedRuleIsMissing")] public bool MatchedRuleIsMissing { get => Get<bool>(); set => Set(value); }
        [JsonProperty("commentCount")] public int CommentCount { get => Get<int>(); set => Set(value); }
        [JsonProperty("comments")] public ObservableCollection<CommentDto> Comments { get; } = new ObservableCollection<CommentDto>();
        [JsonProperty("attachments")] public ObservableCollection<CardAttachmentItem> Attachments { get; } = new ObservableCollection<CardAttachmentItem>();
        [JsonProperty("hasViewpointImage")] public bool HasViewpointImage { get => Get<bool>(); set => Set(value); }

        [JsonIgnore] public byte[] ThumbnailBytes { get => Get<byte[]>(); set => Set(value); }
        [JsonIgnore] public bool IsSelected { get => Get<bool>(); set => Set(value); }
        /// <summary>The user has opened this clash in the model (Show).</summary>
        [JsonIgnore] public bool IsViewed { get => Get<bool>(); set => Set(value); }
        [JsonIgnore] public bool IsEditingTitle { get => Get<bool>(); set => Set(value); }
        /// <summary>The title being typed while IsEditingTitle.</summary>
        [JsonIgnore] public string PendingTitle { get => Get<string>(); set => Set(value); }
        [JsonIgnore] public bool IsTitleRenaming { get => Get<bool>(); set => Set(value); }

        public void BeginTitleEdit()
        {
            PendingTitle = Title;
            IsEditingTitle = true;
        }

        public void CancelTitleEdit() => IsEditingTitle = false;

        /// <summary>The trimmed typed title, when an edit is open and it says something new.</summary>
        public bool TryGetCommittedTitle(out string title)
        {
            title = PendingTitle?.Trim();
            return IsEditingTitle && !string.IsNullOrEmpty(title) && title != Title;
        }

        /// <summary>Takes the server's values of the same clash; the view's own state and loaded bytes stay.</summary>
        public void PatchFrom(ClashCardItem fresh)
        {
            CopyFrom(fresh, LocalState);
            Comments.Clear();
            foreach (var comment in fresh.Comments) Comments.Add(comment);
            foreach (var attachment in fresh.Attachments)
                if (!Attachments.Any(a => a.Id == attachment.Id)) Attachments.Add(attachment);
        }
    }

    /// <summary>A card list in the conversation: one query's cards, paged by "Show more".</summary>
    public class ClashCardListItem : ObservableItem
    {
        public ObservableCollection<ClashCardItem> Cards { get; } = new ObservableCollection<ClashCardItem>();
        /// <summary>The query that produced the list, without paging; "Show more" re-runs it.</summary>
        public string FilterJson { get => Get<string>(); set => Set(value); }
        /// <summary>The clash set the list's writes go to.</summary>
        public string ResolvedClashSetId { get => Get<string>(); set => Set(value); }
        public int Page { get => Get<int>(); set => Set(value); }
        public int PageSize { get => Get<int>(); set => Set(value); }
        /// <summary>How many clashes match the query in all.</summary>
        public int TotalCount { get => Get<int>(); set => Set(value); }
        public bool CanLoadMore { get => Get<bool>(); set => Set(value); }
        public bool IsRefreshing { get => Get<bool>(); set => Set(value); }
        /// <summary>The choices the cards' dropdowns offer.</summary>
        public ClashWorkflowOptions WorkflowOptions { get => Get<ClashWorkflowOptions>(); set => Set(value); }

        /// <summary>Adds a card unless the list shows that clash already (pages can overlap after edits).</summary>
        public void AddCard(ClashCardItem card)
        {
            if (card != null && !Cards.Any(c => c.ClashGuid == card.ClashGuid && c.ClashSetId == card.ClashSetId)) Cards.Add(card);
        }

        public void ClearSelection()
        {
            foreach (var card in Cards) card.IsSelected = false;
        }

        /// <summary>Takes a set's workflow vocabulary; statuses the web board retired are not offered.</summary>
        public void RefreshWorkflowOptions(ClashWorkflowOptions options)
        {
            options?.Statuses?.RemoveAll(s => WorkflowStatusPolicy.IsRetired(s.Id, s.Name));
            WorkflowOptions = options;
        }
    }

    /// <summary>Answer of a card query (ai/assistant/cards/query).</summary>
    public class ClashPreviewPayload
    {
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        [JsonProperty("filter")] public JObject Filter { get; set; }
        [JsonProperty("cards")] public List<ClashCardItem> Cards { get; set; } = new List<ClashCardItem>();
        [JsonProperty("page")] public int Page { get; set; }
        [JsonProperty("pageSize")] public int PageSize { get; set; }
        [JsonProperty("totalCount")] public int TotalCount { get; set; }
        [JsonProperty("workflowOptions")] public ClashWorkflowOptions WorkflowOptions { get; set; }
    }

    /// <summary>The workflow vocabulary of a clash set (its matrix's statuses and priorities, contacts, rules).</summary>
    public class ClashWorkflowOptions
    {
        [JsonProperty("statuses")] public List<WorkflowOptionDto> Statuses { get; set; } = new List<WorkflowOptionDto>();
        [JsonProperty("priorities")] public List<WorkflowOptionDto> Priorities { get; set; } = new List<WorkflowOptionDto>();
        [JsonProperty("contacts")] public List<ContactOptionDto> Contacts { get; set; } = new List<ContactOptionDto>();
        [JsonProperty("rules")] public List<RuleOptionDto> Rules { get; set; } = new List<RuleOptionDto>();
    }

    /// <summary>A matrix rule a card can be set to; picking it fills the workflow from its defaults.</summary>
    public class RuleOptionDto
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("webUrl")] public string WebUrl { get; set; }
        [JsonProperty("defaultStatus")] public WorkflowOptionDto DefaultStatus { get; set; }
        [JsonProperty("defaultPriority")] public WorkflowOptionDto DefaultPriority { get; set; }
        [JsonProperty("contact")] public ContactOptionDto Contact { get; set; }
        [JsonProperty("dueDays")] public int? DueDays { get; set; }
    }

    public class CommentDto
    {
        [JsonProperty("authorName")] public string AuthorName { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("createdAt")] public DateTimeOffset CreatedAt { get; set; }
    }

    /// <summary>An image attached to a clash; its bytes are downloaded once the card shows.</summary>
    public class CardAttachmentItem : ObservableItem
    {
        [JsonProperty("id")] public string Id { get => Get<string>(); set => Set(value); }
        [JsonProperty("caption")] public string Caption { get => Get<string>(); set => Set(value); }
        [JsonIgnore] public byte[] Bytes { get => Get<byte[]>(); set => Set(value); }
    }
}
