/*
 * Data shapes that travel as JSON with a clash: its change history, who last changed it, the raw
 * element properties uploaded with it and its box. Newtonsoft maps each property to the camelCase
 * name in its attribute, and none of the classes holds logic.
 */
using System;
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    /// <summary>One change in a clash's server-side history.</summary>
    public sealed class ClashHistoryEntry
    {
        [JsonProperty("changeId")] public string ChangeId { get; set; }
        [JsonProperty("modifiedById")] public string ModifiedById { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the time's UTC offset with the value.
        /// </summary>
        [JsonProperty("modifiedTime")] public DateTimeOffset ModifiedTime { get; set; }
        [JsonProperty("fieldName")] public string FieldName { get; set; }
        /// <summary>
        /// Previous and new values are strings, whatever the type of the field that changed.
        /// </summary>
        [JsonProperty("previousValue")] public string PreviousValue { get; set; }
        [JsonProperty("newValue")] public string NewValue { get; set; }
    }

    public sealed class ClashModificationInfo
    {
        [JsonProperty("modifiedById")] public string ModifiedById { get; set; }
        [JsonProperty("modifiedTime")] public DateTimeOffset ModifiedTime { get; set; }
    }

    /// <summary>One raw element property uploaded with a clash, by display and internal names.</summary>
    public sealed class ClashPropertyValue
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// Internal names sit beside display names, since display names can differ with the host's
        /// language.
        /// </summary>
        [JsonProperty("internalCategory")] public string InternalCategory { get; set; }
        [JsonProperty("internalName")] public string InternalName { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
    }

    /// <summary>An axis-aligned box in metres, as [x, y, z] corners.</summary>
    public sealed class BoundingBox3DPayload
    {
        [JsonProperty("min")] public double[] Min { get; set; }
        [JsonProperty("max")] public double[] Max { get; set; }
    }
}
