/*
 * JSON shapes for a clash-data count and for the matrices that depend on one clash set, each
 * listed by id and name; DependentMatrices starts empty, so an absent key yields an empty list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IxlaZo.Shared
{
    public class ClashDataCountResponse
    {
        [JsonProperty("count")]
        public int Count { get; set; }
    }

    public class DependentMatricesResponse
    {
        [JsonProperty("clashSetId")]
        public string ClashSetId { get; set; }

        [JsonProperty("dependentMatrices")]
        public List<DependentMatrixDto> DependentMatrices { get; set; } = new List<DependentMatrixDto>();
    }

    public class DependentMatrixDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
