/*
 * Carries the identifiers and management URIs of a long-running server operation as read from
 * JSON: a status query URI for polling plus URIs to send events, terminate, purge history and
 * restart, with clash set id, job id and status.
 */
using Newtonsoft.Json;

namespace IxlaZo.Shared
{
    public class HttpManagementPayload
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("clashSetId")]
        public string ClashSetId { get; set; }

        [JsonProperty("statusQueryGetUri")]
        public string StatusQueryGetUri { get; set; }

        [JsonProperty("sendEventPostUri")]
        public string SendEventPostUri { get; set; }

        [JsonProperty("terminatePostUri")]
        public string TerminatePostUri { get; set; }

        [JsonProperty("purgeHistoryDeleteUri")]
        public string PurgeHistoryDeleteUri { get; set; }

        [JsonProperty("restartPostUri")]
        public string RestartPostUri { get; set; }

        [JsonProperty("jobId")]
        public string JobId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
