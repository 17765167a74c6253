/*
 * Result shapes for bulk clash updates: BulkResultDto and BulkFailureDto map the server JSON,
 * where each failure is an object carrying a clashId, while BulkResult holds plain id lists that
 * start empty so callers need no null checks.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxlaZo.Shared
{
    public class BulkResult
    {
        /// <summary>Clash ids the server updated.</summary>
        public List<string> Updated { get; set; } = new List<string>();

        /// <summary>Clash ids that were not updated.</summary>
        public List<string> FailedIds { get; set; } = new List<string>();
    }

    internal class BulkResultDto
    {
        [JsonProperty("updated")]
        public List<string> Updated { get; set; }

        [JsonProperty("failed")]
        public List<IxlaZo.Shared.BulkFailureDto> Failed { get; set; }
    }

    internal class BulkFailureDto
    {
        [JsonProperty("clashId")]
        public string ClashId { get; set; }
    }
}
