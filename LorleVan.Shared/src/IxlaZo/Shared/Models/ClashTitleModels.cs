using System;
using System.Collections.Generic;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace IxlaZo.Shared.Models
{
    /// <summary>Which clashes that were renamed before may be renamed again.</summary>
    public enum UpdatePreviouslyByOption { None, GUID, ClashSet, ByMe, Own, Any, PreferredActions, Ignore }

    /// <summary>Where a generated title is written.</summary>
    public enum UpdateClashOption { ByTitle, ByComment, ByDescription }

    /// <summary>What a title run renames (IndividualOnly must stay 0).</summary>
    public enum ClashTitleScope { IndividualOnly = 0, IndividualAndGroups, GroupsOnly, TestsOnly }

    /// <summary>The clash a title is generated for ("clashdata").</summary>
    public class ClashModel
    {
        [JsonProperty("gridLocation")] public string GridLocation { get; set; }
        [JsonProperty("clashModelItems")] public List<ClashModelItem> ClashModelItems { get; set; } = new List<ClashModelItem>();
    }

    /// <summary>One element of a clash, with the mapped properties the title is made from.</summary>
    public class ClashModelItem
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("elementId")] public string ElementId { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("layer")] public string Layer { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("discipline")] public string Discipline { get; set; }
        [JsonProperty("sourceIdentity")] public string SourceIdentity { get; set; }
        [JsonProperty("sourceLabel")] public string SourceLabel { get; set; }
        [JsonProperty("assignmentProvenance", NullValueHandling = NullValueHandling.Ignore)] public ModelAssignmentProvenance AssignmentProvenance { get; set; }
        [JsonProperty("sourceFile")] public string SourceFile { get; set; }
    }
}
