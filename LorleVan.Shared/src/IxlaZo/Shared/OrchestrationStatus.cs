using Newtonsoft.Json;
using System;

namespace IxlaZo.Shared
{
    /// <summary>
    /// Upserted and Failed stay 0 when the reply omits them, so a missing count reads as zero.
    /// </summary>
    public class ElementPropertiesUploadResult
    {
        [JsonProperty("clashSetId")]
        public string ClashSetId { get; set; }

        [JsonProperty("upserted")]
        public int Upserted { get; set; }

        [JsonProperty("failed")]
        public int Failed { get; set; }

        [JsonProperty("errorSample")]
        public string ErrorSample { get; set; }
    }

    /// <summary>
    /// The nullable counters and timestamps stay null when the service omits them, so null means
    /// unknown, not zero.
    /// </summary>
    public class OrchestrationStatus
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("instanceId")]
        public string InstanceId { get; set; }

        [JsonProperty("runtimeStatus")]
        public string RuntimeStatus { get; set; }

        [JsonProperty("clashSetId")]
        public string ClashSetId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>High-level lifecycle state of the analysis.</summary>
        [JsonProperty("lifecycleState")]
        public string LifecycleState { get; set; }

        /// <summary>True when polling should stop.</summary>
        [JsonProperty("isTerminal")]
        public bool? IsTerminal { get; set; }

        /// <summary>
        /// Typed as object, these receive whatever JSON arrives: an object, an array or a
        /// primitive.
        /// </summary>
        [JsonProperty("input")]
        public object Input { get; set; }

        [JsonProperty("customStatus")]
        public object CustomStatus { get; set; }

        [JsonProperty("output")]
        public object Output { get; set; }

        /// <summary>
        /// A missing key leaves DateTime.MinValue, and a JSON null fails deserialization because
        /// DateTime is non-nullable. LastUpdatedTime behaves the same way.
        /// </summary>
        [JsonProperty("createdTime")]
        public DateTime CreatedTime { get; set; }

        [JsonProperty("lastUpdatedTime")]
        public DateTime LastUpdatedTime { get; set; }

        /// <summary>
        /// Total number of clashes being processed in the orchestration
        /// </summary>
        [JsonProperty("totalClashes")]
        public int? TotalClashes { get; set; }

        /// <summary>
        /// Number of clashes that have been processed so far
        /// </summary>
        [JsonProperty("processedClashes")]
        public int? ProcessedClashes { get; set; }

        /// <summary>
        /// Progress of the orchestration
        /// </summary>
        [JsonProperty("progress")]
        public double? Progress { get; set; }

        /// <summary>Count of processed items that failed.</summary>
        [JsonProperty("failedCount")]
        public int? FailedCount { get; set; }

        /// <summary>Short error sample when the analysis orchestration fails.</summary>
        [JsonProperty("errorSample")]
        public string ErrorSample { get; set; }

        /// <summary>Heartbeat timestamp (when present).</summary>
        [JsonProperty("heartbeatAt")]
        public DateTimeOffset? HeartbeatAt { get; set; }

        /// <summary>When the analysis orchestration was submitted (queued).</summary>
        [JsonProperty("queueEnteredAt")]
        public DateTimeOffset? QueueEnteredAt { get; set; }
    }
}
