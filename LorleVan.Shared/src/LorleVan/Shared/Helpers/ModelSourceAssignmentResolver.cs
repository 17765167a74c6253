/*
 * Resolves an assignment's source label and discipline for one element into a
 * ResolvedModelSourceAssignment, recording diagnostics for unresolvable fields instead of
 * throwing. Resolve picks a level override matching the given level, falls back field by field to
 * the assignment's own bindings, then calls ResolveBinding once per field with a shared
 * diagnostics list. ResolveBinding returns typed values directly. For property bindings it filters
 * the element's properties through PropertyMatches, requires exactly one distinct non-blank value,
 * and cuts that value with the binding's segment. Provenance records the mapping id, revision,
 * trimmed level and the binding modes used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Helpers
{
    public static class ModelSourceAssignmentResolver
    {
        /// <summary>
        /// Diagnostic codes stored in ModelSourceMappingDiagnostic.Code, one per failure kind in
        /// ResolveBinding; the missing code covers both an absent value and one that is blank after
        /// segmenting.
        /// </summary>
        public const string InvalidBindingMode = "invalid_binding_mode";
        public const string BindingRequired = "binding_required";
        public const string TypedValueRequired = "typed_value_required";
        public const string PropertyRequired = "property_required";
        public const string PropertyValueMissing = "property_value_missing";
        public const string PropertyValueAmbiguous = "property_value_ambiguous";

        public static ResolvedModelSourceAssignment Resolve(
            ModelSourceAssignment assignment,
            string levelIdentity,
            IReadOnlyCollection<ModelPropertyValue> properties,
            string mappingId = null,
            long mappingRevision = 0)
        {
            if (assignment == null) throw new ArgumentNullException(nameof(assignment));
            // A blank levelIdentity skips overrides entirely. Otherwise the first non-null
            // override whose trimmed identity equals the trimmed level, ignoring case, wins, and
            // later duplicates are ignored.
            var levelOverride = string.IsNullOrWhiteSpace(levelIdentity)
                ? null
                : assignment.LevelOverrides?.FirstOrDefault(x =>
                    x != null && string.Equals(x.LevelIdentity?.Trim(), levelIdentity.Trim(), StringComparison.OrdinalIgnoreCase));
            // Each field falls back on its own, so an override that sets only a discipline binding
            // still uses the assignment's source label binding.
            var source = levelOverride?.SourceLabelBinding ?? assignment.SourceLabelBinding;
            var discipline = levelOverride?.DisciplineBinding ?? assignment.DisciplineBinding;
            var diagnostics = new List<ModelSourceMappingDiagnostic>();
            // Both calls append to the same list, so source label diagnostics come before
            // discipline ones; a field that fails resolves to null.
            var sourceLabel = ResolveBinding(source, properties, ModelAssignmentField.SourceLabel, assignment.SourceId, levelIdentity, diagnostics);
            var resolvedDiscipline = ResolveBinding(discipline, properties, ModelAssignmentField.Discipline, assignment.SourceId, levelIdentity, diagnostics);
            return new ResolvedModelSourceAssignment
            {
                SourceId = assignment.SourceId,
                SourceLabel = sourceLabel,
                Discipline = resolvedDiscipline,
                Diagnostics = diagnostics,
                Provenance = new ModelAssignmentProvenance
                {
                    MappingId = mappingId,
                    MappingRevision = mappingRevision,
                    SourceId = assignment.SourceId,
                    LevelIdentity = string.IsNullOrWhiteSpace(levelIdentity) ? null : levelIdentity.Trim(),
                    SourceLabelMode = source?.Mode ?? ModelLabelBindingMode.Unspecified,
                    DisciplineMode = discipline?.Mode ?? ModelLabelBindingMode.Unspecified
                }
            };
        }

        private static string ResolveBinding(
            ModelLabelBinding binding,
            IReadOnlyCollection<ModelPropertyValue> properties,
            ModelAssignmentField field,
            string sourceId,
            string levelIdentity,
            ICollection<ModelSourceMappingDiagnostic> diagnostics)
        {
            // Checks run in order: absent or unspecified, undefined enum value such as a cast
            // integer, typed value, then property. The first failure adds exactly one diagnostic
            // and returns null.
            if (binding == null || binding.Mode == ModelLabelBindingMode.Unspecified)
            {
                diagnostics.Add(Error(BindingRequired, field, sourceId, levelIdentity, $"Choose how {FieldName(field)} is supplied."));
                return null;
            }
            if (!Enum.IsDefined(typeof(ModelLabelBindingMode), binding.Mode))
            {
                diagnostics.Add(Error(InvalidBindingMode, field, sourceId, levelIdentity, "The binding mode is not supported."));
                return null;
            }
            if (binding.Mode == ModelLabelBindingMode.TypedValue)
            {
                var typed = binding.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(typed)) return typed;
                diagnostics.Add(Error(TypedValueRequired, field, sourceId, levelIdentity, $"Type a non-blank {FieldName(field)} value."));
                return null;
            }
            // Any other defined mode besides TypedValue and ModelProperty also lands here and is
            // reported as property_required, as is a property binding with no usable key.
            if (binding.Mode != ModelLabelBindingMode.ModelProperty || !ValidProperty(binding.Property))
            {
                diagnostics.Add(Error(PropertyRequired, field, sourceId, levelIdentity, $"Choose a model property for {FieldName(field)}."));
                return null;
            }

            // Null properties count as an empty list. Values are trimmed, blanks dropped, then
            // compared ordinally, so "A " and "A" are one value while "a" and "A" are two and give
            // property_value_ambiguous.
            var values = (properties ?? Array.Empty<ModelPropertyValue>())
                .Where(x => x != null && PropertyMatches(x.Property, binding.Property))
                .Select(x => x.Value?.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (values.Count == 0)
            {
                diagnostics.Add(Error(PropertyValueMissing, field, sourceId, levelIdentity, $"The selected {FieldName(field)} property has no value on this element."));
                return null;
            }
            if (values.Count > 1)
            {
                diagnostics.Add(Error(PropertyValueAmbiguous, field, sourceId, levelIdentity, $"The selected {FieldName(field)} property resolves to more than one value."));
                return null;
            }
            // A single value can still become blank after segment extraction, which reuses the
            // missing code with its own message.
            var extracted = Services.CoordinationInventoryAccumulator.Segment(values[0], binding.Segment);
            if (!string.IsNullOrWhiteSpace(extracted)) return extracted;
            diagnostics.Add(Error(PropertyValueMissing, field, sourceId, levelIdentity, $"The selected {FieldName(field)} property resolves to a blank value."));
            return null;
        }

        /// <summary>
        /// A key is usable when it has either an internal name or a display name.
        /// </summary>
        internal static bool ValidProperty(PropertyKey property) => property != null &&
            (!string.IsNullOrWhiteSpace(property.InternalName) || !string.IsNullOrWhiteSpace(property.Name));

        /// <summary>
        /// When the selected key has an internal name, only internal name and internal category are
        /// compared and display fields are ignored. A blank selected category matches any candidate
        /// category. Reached only after ValidProperty, so selected is non-null.
        /// </summary>
        internal static bool PropertyMatches(PropertyKey candidate, PropertyKey selected)
        {
            if (candidate == null) return false;
            if (!string.IsNullOrWhiteSpace(selected.InternalName))
                return string.Equals(candidate.InternalName?.Trim(), selected.InternalName.Trim(), StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(selected.InternalCategory)
                        || string.Equals(candidate.InternalCategory?.Trim(), selected.InternalCategory.Trim(), StringComparison.OrdinalIgnoreCase));
            return string.Equals(candidate.Name?.Trim(), selected.Name?.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(selected.Category)
                    || string.Equals(candidate.Category?.Trim(), selected.Category.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// AffectedCount is fixed at 1 because each diagnostic covers a single element field; blank
        /// ids are stored as null and others trimmed.
        /// </summary>
        private static ModelSourceMappingDiagnostic Error(string code, ModelAssignmentField field, string sourceId, string levelIdentity, string message) =>
            new ModelSourceMappingDiagnostic { Code = code, Field = field, SourceId = NullIfBlank(sourceId), LevelIdentity = NullIfBlank(levelIdentity), AffectedCount = 1, Message = message };

        private static string FieldName(ModelAssignmentField field) => field == ModelAssignmentField.SourceLabel ? "source label" : "discipline";
        private static string NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
