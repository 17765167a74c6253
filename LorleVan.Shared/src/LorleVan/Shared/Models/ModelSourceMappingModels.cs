/*
 * Defines the JSON shapes for a project's model-source mapping set, its save and validate
 * requests, the per-field bindings and the provenance stamped on resolved elements, plus the
 * checks run on a definition. ValidateDefinition walks the sources, flags blank or repeated ids,
 * and, for each source that passes, hands its two bindings and each level override's two to Check,
 * which adds at most one diagnostic per binding. FindUnconfirmedRebindings pairs draft sources
 * with confirmed ones by id and reports file or path changes that are not listed as confirmed.
 * Both return diagnostic lists rather than throwing, so an empty list means no rule failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LorleVan.Shared.Models
{
    /// <summary>The shared source assignments of one organization/project/federation (model-source-mappings).</summary>
    public sealed class ModelSourceMappingSet
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("partitionKey")] public string PartitionKey { get; set; }
        [JsonProperty("organizationId")] public string OrganizationId { get; set; }
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("federationIdentity")] public string FederationIdentity { get; set; }
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("revision")] public long Revision { get; set; }
        /// <summary>
        /// Starts empty, so a new set serializes with an empty sources array rather than null.
        /// </summary>
        [JsonProperty("sources")] public List<ModelSourceAssignment> Sources { get; set; } = new List<ModelSourceAssignment>();
        [JsonProperty("createdAt")] public DateTimeOffset CreatedAt { get; set; }
        [JsonProperty("updatedAt")] public DateTimeOffset UpdatedAt { get; set; }
        /// <summary>Taken from the response's ETag header and sent back as If-Match on save.</summary>
        [JsonProperty("etag", NullValueHandling = NullValueHandling.Ignore)] public string ETag { get; set; }
    }

    /// <summary>
    /// FindUnconfirmedRebindings matches ConfirmedRebindings against SourceId exactly and
    /// case-sensitively, so an id confirmed as "A1" does not cover a draft source "a1".
    /// </summary>
    public sealed class SaveModelSourceMappingsRequest
    {
        /// <summary>The revision the draft was made from; 0 for a first save.</summary>
        [JsonProperty("expectedRevision")] public long ExpectedRevision { get; set; }
        /// <summary>
        /// Defaults to 1, the only schema version ValidateDefinition accepts. Any other value adds
        /// unsupported_schema, but the sources are still checked.
        /// </summary>
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("sources")] public List<ModelSourceAssignment> Sources { get; set; } = new List<ModelSourceAssignment>();
        /// <summary>Source ids whose physical file change the user confirmed.</summary>
        [JsonProperty("confirmedRebindings")] public List<string> ConfirmedRebindings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Carries the schema version and sources, which is exactly what ValidateDefinition takes,
    /// without the revision or the rebinding list of a save.
    /// </summary>
    public sealed class ValidateModelSourceMappingsRequest
    {
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("sources")] public List<ModelSourceAssignment> Sources { get; set; } = new List<ModelSourceAssignment>();
    }

    public sealed class ModelSourceMappingValidationResult
    {
        [JsonProperty("valid")] public bool Valid { get; set; }
        [JsonProperty("diagnostics")] public List<ModelSourceMappingDiagnostic> Diagnostics { get; set; } = new List<ModelSourceMappingDiagnostic>();
    }

    /// <summary>One model source (file) and how its source label and discipline are supplied.</summary>
    public sealed class ModelSourceAssignment
    {
        /// <summary>
        /// Uniqueness is checked after trimming and ignoring case, so " S1" and "s1" collide. A
        /// blank id fails the same check.
        /// </summary>
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        /// <summary>
        /// Compared with the confirmed mapping ignoring case. A change here or in RelativePath
        /// counts as a rebinding, and two nulls count as equal.
        /// </summary>
        [JsonProperty("sourceFileName")] public string SourceFileName { get; set; }
        [JsonProperty("relativePath")] public string RelativePath { get; set; }
        [JsonProperty("sourceLabelBinding")] public ModelLabelBinding SourceLabelBinding { get; set; }
        [JsonProperty("disciplineBinding")] public ModelLabelBinding DisciplineBinding { get; set; }
        /// <summary>
        /// An override's bindings may be missing or Unspecified without a diagnostic, unlike the
        /// source's own two, which are required.
        /// </summary>
        [JsonProperty("levelOverrides")] public List<ModelSourceLevelOverride> LevelOverrides { get; set; } = new List<ModelSourceLevelOverride>();
    }

    /// <summary>Bindings that replace the source's own on one level.</summary>
    public sealed class ModelSourceLevelOverride
    {
        /// <summary>
        /// Copied into LevelIdentity of every diagnostic raised for this override's bindings.
        /// </summary>
        [JsonProperty("levelIdentity")] public string LevelIdentity { get; set; }
        [JsonProperty("levelLabel")] public string LevelLabel { get; set; }
        [JsonProperty("sourceLabelBinding")] public ModelLabelBinding SourceLabelBinding { get; set; }
        [JsonProperty("disciplineBinding")] public ModelLabelBinding DisciplineBinding { get; set; }
    }

    /// <summary>
    /// Unspecified is the default value 0, so a binding whose mode is never set counts as missing.
    /// Check reports any value outside these four as invalid_binding_mode.
    /// </summary>
    public enum ModelLabelBindingMode { Unspecified, None, TypedValue, ModelProperty }

    public enum ModelAssignmentField { SourceLabel, Discipline }

    /// <summary>A typed value, or a model property (optionally one segment of its value).</summary>
    public sealed class ModelLabelBinding
    {
        [JsonProperty("mode")] public ModelLabelBindingMode Mode { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        /// <summary>
        /// Read only in ModelProperty mode, where Check requires a non-blank InternalName or Name.
        /// The category fields are not checked.
        /// </summary>
        [JsonProperty("property")] public PropertyKey Property { get; set; }
        /// <summary>
        /// Optional. When set, Check requires a non-empty Delimiter and a PartIndex of 0 or more in
        /// any mode, but only after the mode-specific tests have passed.
        /// </summary>
        [JsonProperty("segment")] public SegmentRule Segment { get; set; }
    }

    public sealed class PropertyKey
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("internalCategory")] public string InternalCategory { get; set; }
        [JsonProperty("internalName")] public string InternalName { get; set; }
    }

    /// <summary>Takes part <see cref="PartIndex"/> of a value split at <see cref="Delimiter"/>, counted from the end when <see cref="FromEnd"/>.</summary>
    public sealed class SegmentRule
    {
        /// <summary>
        /// Tested with IsNullOrEmpty, so a single space is an accepted delimiter.
        /// </summary>
        [JsonProperty("delimiter")] public string Delimiter { get; set; }
        [JsonProperty("partIndex")] public int PartIndex { get; set; }
        [JsonProperty("fromEnd")] public bool FromEnd { get; set; }
    }

    public sealed class ModelSourceMappingDiagnostic
    {
        [JsonProperty("code")] public string Code { get; set; }
        /// <summary>
        /// Defaults to SourceLabel, so diagnostics that never set it (unsupported_schema,
        /// invalid_source_id, unconfirmed_rebinding) carry SourceLabel as their field.
        /// </summary>
        [JsonProperty("field")] public ModelAssignmentField Field { get; set; }
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        [JsonProperty("levelIdentity")] public string LevelIdentity { get; set; }
        /// <summary>
        /// Diagnostics built in this file set 1, except unsupported_schema, which leaves it at 0.
        /// </summary>
        [JsonProperty("affectedCount")] public int AffectedCount { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        /// <summary>Display names of affected elements, for the message shown to the user.</summary>
        [JsonIgnore] public List<string> Examples { get; set; } = new List<string>();
    }

    /// <summary>Which mapping revision and binding modes produced an element's source label and discipline.</summary>
    public sealed class ModelAssignmentProvenance
    {
        [JsonProperty("mappingId")] public string MappingId { get; set; }
        [JsonProperty("mappingRevision")] public long MappingRevision { get; set; }
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        [JsonProperty("levelIdentity", NullValueHandling = NullValueHandling.Ignore)] public string LevelIdentity { get; set; }
        [JsonProperty("sourceLabelMode")] public ModelLabelBindingMode SourceLabelMode { get; set; }
        [JsonProperty("disciplineMode")] public ModelLabelBindingMode DisciplineMode { get; set; }
    }

    /// <summary>The rules a mapping definition must meet before it is saved.</summary>
    public static class ModelSourceMappingSemantics
    {
        /// <summary>
        /// Checks the schema version, that every source has a unique id, and that every binding
        /// (the source's and each level override's) says how its value is supplied.
        /// </summary>
        public static List<ModelSourceMappingDiagnostic> ValidateDefinition(int schemaVersion, List<ModelSourceAssignment> sources)
        {
            var result = new List<ModelSourceMappingDiagnostic>();
            // A wrong version does not stop the source checks below, so one call can return
            // several diagnostics.
            if (schemaVersion != 1)
                result.Add(new ModelSourceMappingDiagnostic { Code = "unsupported_schema", Message = "The mapping schema version " + schemaVersion + " is not supported." });
            // Ids are stored trimmed and compared ignoring case. The first occurrence claims an
            // id, and each later duplicate is reported.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources ?? new List<ModelSourceAssignment>())
            {
                // Null entries are skipped without a diagnostic.
                if (source == null) continue;
                // Example: ids "S1", " s1 " and "" give two invalid_source_id diagnostics, for the
                // second and the third. The continue means those sources' bindings are not
                // checked.
                if (string.IsNullOrWhiteSpace(source.SourceId) || !seen.Add(source.SourceId.Trim()))
                {
                    // The message falls back to "A source" when the file name is null.
                    result.Add(new ModelSourceMappingDiagnostic { Code = "invalid_source_id", SourceId = source.SourceId, AffectedCount = 1, Message = (source.SourceFileName ?? "A source") + " needs a unique source id." });
                    continue;
                }
                // Both of a source's own bindings are required, so required is true here and false
                // for overrides.
                Check(source.SourceLabelBinding, ModelAssignmentField.SourceLabel, source, null, true, result);
                Check(source.DisciplineBinding, ModelAssignmentField.Discipline, source, null, true, result);
                foreach (var level in source.LevelOverrides ?? new List<ModelSourceLevelOverride>())
                {
                    if (level == null) continue;
                    // An override may leave a field to the source's own binding.
                    Check(level.SourceLabelBinding, ModelAssignmentField.SourceLabel, source, level.LevelIdentity, false, result);
                    Check(level.DisciplineBinding, ModelAssignmentField.Discipline, source, level.LevelIdentity, false, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Sources whose file name or path differs from the confirmed mapping are rebindings; each one
        /// the user has not confirmed is reported.
        /// </summary>
        public static List<ModelSourceMappingDiagnostic> FindUnconfirmedRebindings(List<ModelSourceAssignment> confirmed, List<ModelSourceAssignment> draft, IEnumerable<string> confirmedRebindings)
        {
            // A null list means nothing is confirmed, so every changed source is reported.
            var accepted = new HashSet<string>(confirmedRebindings ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var result = new List<ModelSourceMappingDiagnostic>();
            foreach (var source in draft ?? new List<ModelSourceAssignment>())
            {
                // Pairs by id ignoring case. If the confirmed list repeats an id, the first entry
                // is the baseline.
                var before = confirmed?.FirstOrDefault(c => c != null && source != null && string.Equals(c.SourceId, source.SourceId, StringComparison.OrdinalIgnoreCase));
                // Sources new to the draft, null entries and confirmed ids are skipped. Sources
                // removed from the draft are never visited, because only the draft is walked.
                if (before == null || accepted.Contains(source.SourceId)) continue;
                // Both fields are compared ignoring case, so renaming "A.nwc" to "a.NWC" is not a
                // rebinding.
                if (!string.Equals(before.SourceFileName, source.SourceFileName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(before.RelativePath, source.RelativePath, StringComparison.OrdinalIgnoreCase))
                    result.Add(new ModelSourceMappingDiagnostic { Code = "unconfirmed_rebinding", SourceId = source.SourceId, AffectedCount = 1, Message = (before.SourceFileName ?? source.SourceId) + " now points at another file. Confirm the change before saving." });
            }
            return result;
        }

        /// <summary>
        /// Tests run in a fixed order and the first failure sets the only code. For example, a
        /// TypedValue binding with a blank Value and a bad segment reports only
        /// typed_value_required.
        /// </summary>
        private static void Check(ModelLabelBinding binding, ModelAssignmentField field, ModelSourceAssignment source, string level, bool required, List<ModelSourceMappingDiagnostic> result)
        {
            string code = null;
            // A missing or Unspecified binding yields binding_required only when required. For an
            // override it yields no code at all.
            if (binding == null || binding.Mode == ModelLabelBindingMode.Unspecified) code = required ? "binding_required" : null;
            else if (!Enum.IsDefined(typeof(ModelLabelBindingMode), binding.Mode)) code = "invalid_binding_mode";
            else if (binding.Mode == ModelLabelBindingMode.TypedValue && string.IsNullOrWhiteSpace(binding.Value)) code = "typed_value_required";
            else if (binding.Mode == ModelLabelBindingMode.ModelProperty && (binding.Property == null
                || (string.IsNullOrWhiteSpace(binding.Property.InternalName) && string.IsNullOrWhiteSpace(binding.Property.Name)))) code = "property_required";
            else if (binding.Segment != null && (string.IsNullOrEmpty(binding.Segment.Delimiter) || binding.Segment.PartIndex < 0)) code = "invalid_segment";
            if (code == null) return;
            var name = field == ModelAssignmentField.SourceLabel ? "source label" : "discipline";
            result.Add(new ModelSourceMappingDiagnostic
            {
                Code = code, Field = field, SourceId = source.SourceId, LevelIdentity = level, AffectedCount = 1,
                Message = (source.SourceFileName ?? source.SourceId) + ": the " + name + " binding is incomplete (" + code + ")."
            });
        }
    }
}
