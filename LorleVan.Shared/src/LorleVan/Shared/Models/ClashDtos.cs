/*
 * Newtonsoft.Json shapes for the clash data the web API exchanges: stored clashes and their edits,
 * viewpoint cameras, context-tile manifests, grid uploads, per-clash element properties, matrix
 * priority and status options, and contacts, plus one locally kept title-history record. Each wire
 * field is named explicitly by its JsonProperty attribute, so a C# property can be renamed without
 * changing the JSON. The two enum fields of a clash travel as names rather than numbers. Lists
 * that start with an empty initializer serialise as [] when never filled, while uninitialised
 * references such as NavClash.History stay null when their key is absent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LorleVan.Shared.Models
{
    /// <summary>A native clash result as the web API stores it (clash-sets/update-clashes, clash-sets/{id}/clashes/{cid}).</summary>
    public sealed class NavClash
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("partitionKey")] public string PartitionKey { get; set; }
        [JsonProperty("clashGuid")] public string ClashGuid { get; set; }
        [JsonProperty("clashTitle")] public string ClashTitle { get; set; }
        [JsonProperty("clashDescription")] public string ClashDescription { get; set; }
        [JsonProperty("clashDistance")] public double ClashDistance { get; set; }
        [JsonProperty("clashType")] public string ClashType { get; set; }
        [JsonProperty("clashTest")] public string ClashTest { get; set; }
        [JsonProperty("clashTestGuid")] public string ClashTestGuid { get; set; }
        /// <summary>
        /// Nullable, so a response without dateFound, or with null, reads as null rather than
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("dateFound")] public DateTime? DateFound { get; set; }
        [JsonProperty("navGroupGuid")] public string NavGroupGuid { get; set; }
        [JsonProperty("navGroupName")] public string NavGroupName { get; set; }
        /// <summary>
        /// The converter writes the member name, for example "Reviewed", not its number; reading a
        /// name that ClashStatus lacks makes deserialisation throw.
        /// </summary>
        [JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))] public ClashStatus Status { get; set; }
        /// <summary>
        /// Also written by name, so "High" travels rather than 2, and reordering ClashPriority does
        /// not change the wire text.
        /// </summary>
        [JsonProperty("priority"), JsonConverter(typeof(StringEnumConverter))] public ClashPriority Priority { get; set; }
        [JsonProperty("lastModifiedInfo")] public ClashModificationInfo LastModifiedInfo { get; set; }
        /// <summary>
        /// No initializer, unlike the manifest and grid lists, so a clash read without history has
        /// History null and callers must check before enumerating.
        /// </summary>
        [JsonProperty("history")] public List<ClashHistoryEntry> History { get; set; }
        [JsonProperty("elementA")] public ElementProperty ElementA { get; set; }
        [JsonProperty("elementB")] public ElementProperty ElementB { get; set; }
    }

    /// <summary>The editable fields of one stored clash (PUT clash-sets/{id}/clashes/{cid}).</summary>
    public sealed class UpdateNavClashDto
    {
        /// <summary>
        /// With NullValueHandling.Ignore, a null title is left out of the request body entirely; an
        /// empty string is still sent as "".
        /// </summary>
        [JsonProperty("clashTitle", NullValueHandling = NullValueHandling.Ignore)] public string ClashTitle { get; set; }
        /// <summary>
        /// Same handling as the title: setting only one of the two fields sends a body with just
        /// that key.
        /// </summary>
        [JsonProperty("clashDescription", NullValueHandling = NullValueHandling.Ignore)] public string ClashDescription { get; set; }
    }

    /// <summary>The camera of a clash viewpoint, in world coordinates.</summary>
    public sealed class NavCamera
    {
        /// <summary>
        /// Plain arrays; the type enforces no length, so a malformed response is not rejected here.
        /// </summary>
        [JsonProperty("eye")] public double[] Eye { get; set; }
        [JsonProperty("direction")] public double[] Direction { get; set; }
        [JsonProperty("up")] public double[] Up { get; set; }
        [JsonProperty("isPerspective")] public bool IsPerspective { get; set; }
        [JsonProperty("fieldOfViewDeg")] public double FieldOfViewDeg { get; set; }
        [JsonProperty("viewToWorldScale")] public double ViewToWorldScale { get; set; }
    }

    /// <summary>The context tiles (surrounding-model GLBs) published for a clash set.</summary>
    public sealed class ContextManifest
    {
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; }
        [JsonProperty("publishedAt")] public DateTimeOffset PublishedAt { get; set; }
        /// <summary>
        /// Fully qualified because the element type lives in the Services namespace; starting as an
        /// empty list makes a new manifest serialise "sourceModels": [] instead of null.
        /// </summary>
        [JsonProperty("sourceModels")] public List<LorleVan.Shared.Services.ContextManifestSourceModel> SourceModels { get; set; } = new List<LorleVan.Shared.Services.ContextManifestSourceModel>();
        [JsonProperty("tiles")] public List<ContextManifestTile> Tiles { get; set; } = new List<ContextManifestTile>();
    }

    public sealed class ContextManifestTile
    {
        /// <summary>
        /// Identifies the tile within the manifest's Tiles list.
        /// </summary>
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("sourceModel")] public string SourceModel { get; set; }
        [JsonProperty("levelBand")] public string LevelBand { get; set; }
        [JsonProperty("spatialKey")] public string SpatialKey { get; set; }
        /// <summary>
        /// Anchor and the bounds are unchecked arrays, read as they arrive.
        /// </summary>
        [JsonProperty("anchor")] public double[] Anchor { get; set; }
        [JsonProperty("boundsMin")] public double[] BoundsMin { get; set; }
        [JsonProperty("boundsMax")] public double[] BoundsMax { get; set; }
        /// <summary>
        /// Long, so tiles past 2 GB of bytes or triangles still fit.
        /// </summary>
        [JsonProperty("bytes")] public long Bytes { get; set; }
        [JsonProperty("triangleCount")] public long TriangleCount { get; set; }
        [JsonProperty("estimatedGpuBytes")] public long EstimatedGpuBytes { get; set; }
        [JsonProperty("contentHash")] public string ContentHash { get; set; }
    }

    /// <summary>The clash set a title batch belongs to.</summary>
    public sealed class ClashSetModel
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    /// <summary>Levels and grid lines of the document, in metres (PUT clash-sets/{id}/grid).</summary>
    public sealed class GridUpload
    {
        /// <summary>
        /// Both lists start empty, so a document without grid data uploads {"levels": [], "lines":
        /// []}.
        /// </summary>
        [JsonProperty("levels")] public List<GridLevelUpload> Levels { get; set; } = new List<GridLevelUpload>();
        [JsonProperty("lines")] public List<GridLineUpload> Lines { get; set; } = new List<GridLineUpload>();
    }

    public sealed class GridLevelUpload
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("elevation")] public double Elevation { get; set; }
    }

    public sealed class GridLineUpload
    {
        [JsonProperty("label")] public string Label { get; set; }
        /// <summary>
        /// Endpoints of one grid line; the array length is not fixed by the type.
        /// </summary>
        [JsonProperty("start")] public double[] Start { get; set; }
        [JsonProperty("end")] public double[] End { get; set; }
    }

    /// <summary>The element properties of one clash (POST clash-sets/{id}/element-properties, a list).</summary>
    public sealed class ClashElementPropertiesUpload
    {
        /// <summary>
        /// Ties this upload to a NavClash through the same clash GUID string.
        /// </summary>
        [JsonProperty("clashGuid")] public string ClashGuid { get; set; }
        [JsonProperty("clashDistanceMeters")] public double ClashDistanceMeters { get; set; }
        [JsonProperty("clashPoint")] public double[] ClashPoint { get; set; }
        [JsonProperty("elementAMetadata")] public ModelSourceElementMetadata ElementAMetadata { get; set; }
        [JsonProperty("elementBMetadata")] public ModelSourceElementMetadata ElementBMetadata { get; set; }
        /// <summary>
        /// Property lists for each side; unlike the grid lists they have no initializer and
        /// serialise as null when not set.
        /// </summary>
        [JsonProperty("elementA")] public List<ClashPropertyValue> ElementA { get; set; }
        [JsonProperty("elementB")] public List<ClashPropertyValue> ElementB { get; set; }
        /// <summary>
        /// Boxes of elements A and B, null when not set.
        /// </summary>
        [JsonProperty("elementABoundingBox")] public BoundingBox3DPayload ElementABoundingBox { get; set; }
        [JsonProperty("elementBBoundingBox")] public BoundingBox3DPayload ElementBBoundingBox { get; set; }
    }

    /// <summary>A priority of a clash matrix ({id, name, color, displayOrder}).</summary>
    public sealed class ClashPriorityOption
    {
        /// <summary>
        /// Same four fields as ClashStatusOption; the two classes differ only by type.
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("color")] public string Color { get; set; }
        /// <summary>
        /// An int sort key for display; nothing here checks it is unique.
        /// </summary>
        [JsonProperty("displayOrder")] public int DisplayOrder { get; set; }
    }

    /// <summary>A workflow status of a clash matrix ({id, name, color, displayOrder}).</summary>
    public sealed class ClashStatusOption
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("color")] public string Color { get; set; }
        [JsonProperty("displayOrder")] public int DisplayOrder { get; set; }
    }

    /// <summary>A person clashes can be assigned to.</summary>
    public sealed class Contact
    {
        /// <summary>
        /// Id is what an assignment refers to; the other fields are for display.
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("company")] public string Company { get; set; }
    }

    /// <summary>One applied clash title, kept in the local title history.</summary>
    public sealed class TitleAuditEntry
    {
        /// <summary>
        /// No JsonProperty attributes here, so any JSON written from this record uses the C#
        /// property names as they are.
        /// </summary>
        public string OriginalGuid { get; set; }
        public string Title { get; set; }
        public string OriginalClashTitle { get; set; }
        public string NamingStandard { get; set; }
        public string NamingStructure { get; set; }
        public string TargetLanguage { get; set; }
        public bool IncludeOriginalClashTitle { get; set; }
        public bool IncludeClashTestName { get; set; }
        public string NavisworksFileName { get; set; }
        /// <summary>
        /// One string, not a list, so several source files share a single text value.
        /// </summary>
        public string SourceFiles { get; set; }
        public bool WasEdited { get; set; }
        public string ClashTestName { get; set; }
        /// <summary>"cloud" or "local".</summary>
        public string Mode { get; set; }
        /// <summary>
        /// A free string; no enum limits its values.
        /// </summary>
        public string UpdateOption { get; set; }
    }
}
