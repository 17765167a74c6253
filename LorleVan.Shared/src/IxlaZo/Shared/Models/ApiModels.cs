/*
 * Declares the JSON shapes the client exchanges with the server, plus a few result holders that
 * carry no JsonProperty names. Newtonsoft maps each attributed property to the name in its
 * attribute, so renaming a C# property leaves the wire name unchanged. Properties marked
 * NullValueHandling.Ignore are left out of a serialized request when null instead of being sent as
 * null. Unless a property is nullable or initialised, a missing key leaves the type's default.
 */
using System;
using System.Collections.Generic;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace IxlaZo.Shared.Models
{
    /// <summary>POST images/upload?resize=true (the bytes travel as base64).</summary>
    public class ByteArrayImageRequest
    {
        [JsonProperty("fileName")] public string FileName { get; set; }
        /// <summary>
        /// Newtonsoft writes a byte array as a base64 string, which is how the file travels inside
        /// the JSON body; the text is about a third larger than the file.
        /// </summary>
        [JsonProperty("fileBytes")] public byte[] FileBytes { get; set; }
    }

    public class UploadImageResponse
    {
        [JsonProperty("imageUrl")] public string ImageUrl { get; set; }
    }

    /// <summary>An item of GET projects.</summary>
    public class ProjectSummaryDto
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// Not nullable, so an item without lastUpdated deserializes to default(DateTimeOffset)
        /// rather than null.
        /// </summary>
        [JsonProperty("lastUpdated")] public DateTimeOffset LastUpdated { get; set; }
        /// <summary>
        /// Returning Name lets any control that shows items through ToString display the project
        /// name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>The answer to POST projects.</summary>
    public class ProjectDetailDto
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("createdTime")] public DateTimeOffset CreatedTime { get; set; }
        [JsonProperty("lastUpdated")] public DateTimeOffset LastUpdated { get; set; }
    }

    public class CreateProjectRequest
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }

    /// <summary>POST clash-sets/{id}/export[/async].</summary>
    public class ClashExportRequestDto
    {
        /// <summary>"xlsx", "csv" or "bcf".</summary>
        [JsonProperty("format")] public string Format { get; set; }
        /// <summary>
        /// Left out when null, so an export outside a coordination session sends no sessionId key
        /// at all.
        /// </summary>
        [JsonProperty("sessionId", NullValueHandling = NullValueHandling.Ignore)] public string SessionId { get; set; }
        /// <summary>Empty: the whole clash set.</summary>
        [JsonProperty("clashNumbers")] public List<int> ClashNumbers { get; set; } = new List<int>();
    }

    /// <summary>A downloaded export or report file, or why there is none.</summary>
    public class ClashExportDownloadResult
    {
        public byte[] Bytes { get; set; }
        public string FileName { get; set; }
        public string Error { get; set; }
        /// <summary>The synchronous export refused (413): run it as a background job.</summary>
        public bool TooLarge { get; set; }
        /// <summary>
        /// Needs both bytes and no error: bytes that come with an Error still count as failure,
        /// while a zero-length array with no Error counts as success; TooLarge alone leaves Success
        /// false.
        /// </summary>
        public bool Success => Bytes != null && Error == null;
    }

    /// <summary>A background export or report job.</summary>
    public class ClashExportJobResponseDto
    {
        [JsonProperty("jobId")] public string JobId { get; set; }
        /// <summary>"queued", "running", "completed", "completedWithErrors", "failed" or "cancelled".</summary>
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("errorSample")] public string ErrorSample { get; set; }
    }

    public class ClashExportSyncTooLargeResponseDto
    {
        [JsonProperty("message")] public string Message { get; set; }
    }

    /// <summary>A session report: a queued job, or the file itself.</summary>
    public class SessionReportStartResult
    {
        /// <summary>
        /// Unlike ClashExportDownloadResult there is no Success here, so a reader tells the job
        /// case from the file case by checking Job, Bytes and Error itself.
        /// </summary>
        public ClashExportJobResponseDto Job { get; set; }
        public byte[] Bytes { get; set; }
        public string FileName { get; set; }
        public string Error { get; set; }
    }

    /// <summary>A coordination (review) session of a clash set.</summary>
    public class CoordinationSessionDto
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        [JsonProperty("organizationId")] public string OrganizationId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        /// <summary>"Scheduled", "Active" or "Ended".</summary>
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("summaryStatus")] public string SummaryStatus { get; set; }
        /// <summary>
        /// Nullable, so an unstarted or unscheduled session reads as null rather than the default
        /// date.
        /// </summary>
        [JsonProperty("startedAt")] public DateTimeOffset? StartedAt { get; set; }
        [JsonProperty("scheduledStart")] public DateTimeOffset? ScheduledStart { get; set; }
        /// <summary>
        /// The counts are plain ints: a missing count reads as 0.
        /// </summary>
        [JsonProperty("reviewedCount")] public int ReviewedCount { get; set; }
        [JsonProperty("changeCount")] public int ChangeCount { get; set; }
        [JsonProperty("noteCount")] public int NoteCount { get; set; }
        [JsonProperty("decisionCount")] public int DecisionCount { get; set; }
        [JsonProperty("actionItemCount")] public int ActionItemCount { get; set; }
        /// <summary>
        /// Null when the server sends no summary.
        /// </summary>
        [JsonProperty("aiSummary")] public CoordinationSessionSummary AiSummary { get; set; }
        /// <summary>The session's activity timeline (reviews, notes, changes …).</summary>
        [JsonProperty("activity")] public List<IxlaZo.Shared.Services.SessionActivityEntry> Activity { get; set; }
    }

    public class CoordinationSessionSummary
    {
        [JsonProperty("text")] public string Text { get; set; }
    }

    /// <summary>An item of GET ai/conversations.</summary>
    public class AIConversationSummary
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        /// <summary>
        /// Nullable, so a conversation whose pinned flag is absent can be told apart from one
        /// explicitly unpinned.
        /// </summary>
        [JsonProperty("pinned")] public bool? Pinned { get; set; }
        [JsonProperty("createdTime")] public DateTime CreatedTime { get; set; }
    }

    public class AIConversation
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        /// <summary>
        /// Starts empty, so a new conversation can take messages without a null check; an explicit
        /// JSON null still replaces it with null.
        /// </summary>
        [JsonProperty("messages")] public List<Message> Messages { get; set; } = new List<Message>();
    }

    public class UpdateAIConversationClashSetIdDto
    {
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
    }

    /// <summary>
    /// No string converter is applied, so this is sent and read as a number (Text 0, Image 1,
    /// ImageWithComment 2); reordering the members changes what the server sees.
    /// </summary>
    public enum MessageType { Text, Image, ImageWithComment }

    /// <summary>A message of a stored conversation.</summary>
    public class Message
    {
        /// <summary>"User" or the assistant's name.</summary>
        [JsonProperty("sender")] public string Sender { get; set; }
        [JsonProperty("timestamp")] public DateTime Timestamp { get; set; }
        [JsonProperty("isHiddenMessage")] public bool IsHiddenMessage { get; set; }
        [JsonProperty("messageType")] public MessageType MessageType { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("additionalMessage")] public string AdditionalMessage { get; set; }
        [JsonProperty("imageUrl")] public string ImageUrl { get; set; }
        /// <summary>
        /// Null when the message has no extra details.
        /// </summary>
        [JsonProperty("additionalDetails")] public Dictionary<string, string> AdditionalDetails { get; set; }
    }

    /// <summary>Set by a call that the server refused outright, so the batch stops.</summary>
    public class ShouldCancel
    {
        /// <summary>
        /// A reference type, so a call handed this object can set Value and Reason and the caller
        /// holding the same instance sees them after the call returns.
        /// </summary>
        public bool Value { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>GET clash-sets/{id}/tags.</summary>
    public class TagLibraryResponse
    {
        /// <summary>
        /// Starts empty so an answer without tags still yields a usable list.
        /// </summary>
        [JsonProperty("tags")] public List<TagSummary> Tags { get; set; } = new List<TagSummary>();
    }

    public class TagSummary
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
    }

    public class PriorityOptionsResponse
    {
        /// <summary>
        /// Not initialised, unlike Tags: an answer without the key leaves this null.
        /// </summary>
        [JsonProperty("priorityOptions")] public List<ClashPriorityOption> PriorityOptions { get; set; }
    }

    public class StatusOptionsResponse
    {
        /// <summary>
        /// Likewise null when the answer lacks statusOptions.
        /// </summary>
        [JsonProperty("statusOptions")] public List<ClashStatusOption> StatusOptions { get; set; }
    }

    /// <summary>POST clash-sets/update-clashes.</summary>
    public class UpdateClashSetClashesDto
    {
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        [JsonProperty("clashes")] public List<NavClash> Clashes { get; set; }
        [JsonProperty("sourceUnits")] public string SourceUnits { get; set; }
        /// <summary>
        /// The nullable fields from here on are dropped when null, so an unbound or projectless
        /// publish sends only the keys it has.
        /// </summary>
        [JsonProperty("groupUpdateMode", NullValueHandling = NullValueHandling.Ignore)] public string GroupUpdateMode { get; set; }
        [JsonProperty("coordinationModelProfileId", NullValueHandling = NullValueHandling.Ignore)] public string CoordinationModelProfileId { get; set; }
        /// <summary>
        /// Nullable long so that "no revision" is omitted rather than sent as 0.
        /// </summary>
        [JsonProperty("coordinationModelProfileRevision", NullValueHandling = NullValueHandling.Ignore)] public long? CoordinationModelProfileRevision { get; set; }
        [JsonProperty("publishSourceSummary", NullValueHandling = NullValueHandling.Ignore)] public PublishSourceSummary PublishSourceSummary { get; set; }
        [JsonProperty("publishOperationId", NullValueHandling = NullValueHandling.Ignore)] public string PublishOperationId { get; set; }
        /// <summary>
        /// A plain bool, so it is always sent, as false unless set.
        /// </summary>
        [JsonProperty("publishUnbound")] public bool PublishUnbound { get; set; }
        [JsonProperty("projectlessModelSourceMapping", NullValueHandling = NullValueHandling.Ignore)] public ProjectlessModelSourceMappingSnapshot ProjectlessModelSourceMapping { get; set; }
    }

    /// <summary>POST sendtaskcompletedemail: tells the user by e-mail that a long task finished.</summary>
    public class SendCompletedNotification
    {
        [JsonProperty("taskName")] public string TaskName { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
