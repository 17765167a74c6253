/*
 * Gathers in one JSON object what a scan needs to read class and discipline: the shared source
 * assignments, a single source property, per-source mappings, and one segment rule each for class
 * and discipline.
 */
using System.Collections.Generic;
using LorleVan.Shared.Services;
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    /// <summary>How a coordination scan reads each element's class and discipline for the matrix.</summary>
    public sealed class MatrixExtractionMapping
    {
        [JsonProperty("sourceAssignments")] public ModelSourceMappingSet SourceAssignments { get; set; }
        [JsonProperty("sourceProperty")] public PropertyKey SourceProperty { get; set; }
        /// <summary>
        /// Starts empty, so a new instance, or JSON that lacks this key, has no null list.
        /// </summary>
        [JsonProperty("perSource")] public List<PerSourceMapping> PerSource { get; set; } = new List<PerSourceMapping>();
        [JsonProperty("classSegment")] public SegmentRule ClassSegment { get; set; }
        [JsonProperty("disciplineSegment")] public SegmentRule DisciplineSegment { get; set; }
    }
}
