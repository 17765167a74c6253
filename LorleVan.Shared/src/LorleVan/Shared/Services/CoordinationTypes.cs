/*
 * Holds the shared data shapes of the coordination setup: enums that name how a stored binding
 * compares, which artifact kinds exist, what a reconcile step does and how ready a rule is, and
 * classes for source mappings, the scanned class inventory and the outcome and progress of a
 * repair pass. Only the mapping and inventory classes carry Newtonsoft.Json attributes, so only
 * they have fixed camelCase JSON names. The inventory is two levels deep: each class entry owns a
 * list of variants, one per exact source, value, class, discipline and level tuple.
 */
using System;
using System.Collections.Generic;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    /// <summary>How a stored setup binding compares with the loaded federation.</summary>
    public enum CoordinationBindingMatch { Match, FingerprintDrift, SourceMismatch, FederationMismatch }

    /// <summary>Search sets sort before the clash tests that use them.</summary>
    public enum CoordinationManagedArtifactKind { SearchSet, ClashTest }

    public enum CoordinationReconcileAction { Unchanged, Create, Update, Remove, Conflict }

    public enum CoordinationRuleReadinessState { Ready, NotRun, Modified, Missing, Skipped }

    /// <summary>Naming choices stored with a setup binding; none are offered yet, so it carries no values.</summary>
    public sealed class CoordinationArtifactNamingPreferences { }

    /// <summary>Where one source's class and discipline are read (for one source value when set).</summary>
    public sealed class PerSourceMapping
    {
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        /// <summary>
        /// Left out of the JSON when null, so a mapping that applies to the whole source is written
        /// without a sourceValue key.
        /// </summary>
        [JsonProperty("sourceValue", NullValueHandling = NullValueHandling.Ignore)] public string SourceValue { get; set; }
        [JsonProperty("classProperty")] public PropertyKey ClassProperty { get; set; }
        [JsonProperty("disciplineProperty")] public PropertyKey DisciplineProperty { get; set; }
    }

    /// <summary>One class (with its discipline) found by the coordination scan, with the exact tuples behind it.</summary>
    public sealed class CoordinationClassInventoryEntry
    {
        /// <summary>
        /// Omitted from the JSON when null, as on the variant below.
        /// </summary>
        [JsonProperty("assignmentProvenance", NullValueHandling = NullValueHandling.Ignore)] public ModelAssignmentProvenance AssignmentProvenance { get; set; }
        [JsonProperty("className")] public string ClassName { get; set; }
        [JsonProperty("discipline")] public string Discipline { get; set; }
        [JsonProperty("matchDiscipline")] public string MatchDiscipline { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("selected")] public bool Selected { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new entry serializes as an empty array rather than null
        /// and callers can add variants without a null check.
        /// </summary>
        [JsonProperty("variants")] public List<CoordinationInventoryVariant> Variants { get; set; } = new List<CoordinationInventoryVariant>();
    }

    /// <summary>
    /// One exact tuple behind a class entry; unlike PerSourceMapping, its sourceValue is written
    /// even when null.
    /// </summary>
    public sealed class CoordinationInventoryVariant
    {
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        [JsonProperty("sourceValue")] public string SourceValue { get; set; }
        [JsonProperty("rawClass")] public string RawClass { get; set; }
        [JsonProperty("rawDiscipline")] public string RawDiscipline { get; set; }
        [JsonProperty("resolvedDiscipline")] public string ResolvedDiscipline { get; set; }
        [JsonProperty("sourceLabel")] public string SourceLabel { get; set; }
        [JsonProperty("levelIdentity")] public string LevelIdentity { get; set; }
        [JsonProperty("levelProperty")] public PropertyKey LevelProperty { get; set; }
        [JsonProperty("levelValue")] public string LevelValue { get; set; }
        /// <summary>
        /// Omitted from the JSON when null, so older or partial tuples simply lack the key.
        /// </summary>
        [JsonProperty("assignmentProvenance", NullValueHandling = NullValueHandling.Ignore)] public ModelAssignmentProvenance AssignmentProvenance { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
    }

    /// <summary>What a repair pass did.</summary>
    public sealed class CoordinationMaterializationApplyResult
    {
        /// <summary>
        /// Carries no JSON attributes, so this result and the progress class below keep their C#
        /// property names if serialized.
        /// </summary>
        public CoordinationReconcilePlan Plan { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Removed { get; set; }
        public List<CoordinationInstalledArtifact> InstalledArtifacts { get; set; } = new List<CoordinationInstalledArtifact>();
        /// <summary>
        /// Get-only with an initializer, so code that builds the result fills these two ID lists in
        /// place and cannot replace them.
        /// </summary>
        public List<Guid> ActiveClashTestIds { get; } = new List<Guid>();
        public List<Guid> ChangedClashTestIds { get; } = new List<Guid>();
    }

    /// <summary>
    /// Overall Completed and Total sit beside separate counts for search sets and clash tests;
    /// Phase is free text.
    /// </summary>
    public sealed class CoordinationMaterializationProgress
    {
        public string Phase { get; set; }
        public int Completed { get; set; }
        public int Total { get; set; }
        public int SearchSetsCompleted { get; set; }
        public int SearchSetsTotal { get; set; }
        public int ClashTestsCompleted { get; set; }
        public int ClashTestsTotal { get; set; }
    }
}
