/*
 * Prepares a search package from a setup mapping. It returns a copy in which each group keeps only
 * its class and discipline conditions and is marked whole-source or level-scoped from the source's
 * overrides. Prepare first validates the package, then resolves each group's source assignment and
 * per-source settings, throwing when reviewed data is missing. It then filters the conditions and
 * drops groups that have become identical. Matches decides property identity for the filtering and
 * the checks.
 */
using System;
using System.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Removes level-scope conditions that the explicit-search planner will
    /// not execute. A whole-source lineage set remains selectable and
    /// republishable, so its previous phantom filter would otherwise be
    /// persisted with no source-level coverage.
    /// </summary>
    public static class CoordinationSetupSearchPolicy
    {
        public static LorleVan.Shared.Models.CoordinationMaterializationPackage Prepare(
            LorleVan.Shared.Models.MatrixExtractionMapping mapping,
            LorleVan.Shared.Models.CoordinationMaterializationPackage package)
        {
            // The JSON round-trip leaves the caller's package untouched. When the mapping has no
            // source assignments, the copy is returned unchanged.
            var prepared = Newtonsoft.Json.JsonConvert.DeserializeObject<LorleVan.Shared.Models.CoordinationMaterializationPackage>(
                Newtonsoft.Json.JsonConvert.SerializeObject(package));
            if (mapping?.SourceAssignments == null) return prepared;
            CoordinationExplicitSearch.ValidatePackage(mapping, prepared);
            foreach (var set in prepared.SearchSets)
            {
                foreach (var group in set.Groups)
                {
                    // SingleOrDefault throws if two sources share one SourceId.
                    var source = mapping.SourceAssignments.Sources.SingleOrDefault(x => x.SourceId == group.SourceId);
                    var perSource = mapping.PerSource.FirstOrDefault(x => x.SourceId == group.SourceId);
                    if (source == null || perSource?.ClassProperty == null)
                    {
                        throw new System.InvalidOperationException(
                            "Refresh the setup: a search set has no reviewed source or class property.");
                    }
                    // The level override is matched case-insensitively, and its discipline binding
                    // takes precedence over the source's own.
                    var level = source.LevelOverrides?.FirstOrDefault(
                        x => string.Equals(x.LevelIdentity, group.LevelIdentity, System.StringComparison.OrdinalIgnoreCase));
                    var discipline = level?.DisciplineBinding ?? source.DisciplineBinding;
                    if (discipline == null || discipline.Mode == LorleVan.Shared.Models.ModelLabelBindingMode.None)
                    {
                        throw new System.InvalidOperationException(
                            "Review the source discipline assignment before creating search sets.");
                    }
                    // For modes other than ModelProperty this stays null, so Matches returns false
                    // for it and only class conditions survive the filter.
                    var disciplineProperty = discipline.Mode == LorleVan.Shared.Models.ModelLabelBindingMode.ModelProperty
                        ? discipline.Property
                        : null;
                    // Each group must contain its class condition, plus a discipline condition
                    // when discipline comes from a model property.
                    if (!group.Conditions.Any(x => Matches(x.Property, perSource.ClassProperty))
                        || (discipline.Mode == LorleVan.Shared.Models.ModelLabelBindingMode.ModelProperty
                            && (disciplineProperty == null
                                || !group.Conditions.Any(x => Matches(x.Property, disciplineProperty)))))
                    {
                        throw new System.InvalidOperationException(
                            "Refresh the setup scan: '" + set.Name + "' does not contain its selected class or reviewed discipline property.");
                    }
                    group.Conditions = group.Conditions
                        .Where(x => Matches(x.Property, perSource.ClassProperty)
                            || Matches(x.Property, disciplineProperty))
                        .ToList();
                    // A source counts as whole-source when no level override carries a label or
                    // discipline binding. Clearing LevelIdentity then makes groups that differed
                    // only by level identical.
                    group.WholeSource = source.LevelOverrides == null
                        || !source.LevelOverrides.Any(x => x.SourceLabelBinding != null || x.DisciplineBinding != null);
                    if (group.WholeSource)
                        group.LevelIdentity = null;
                }
                // Groups are compared by their serialized JSON, and the first of each is kept. For
                // example, two groups for one source that differed only by level collapse into
                // one.
                set.Groups = set.Groups
                    .GroupBy(x => Newtonsoft.Json.JsonConvert.SerializeObject(x), StringComparer.Ordinal)
                    .Select(x => x.First())
                    .ToList();
            }
            return prepared;
        }

        /// <summary>
        /// Compares internal category and name case-sensitively when all four are present.
        /// Otherwise it compares display category and name ignoring case, so "Item"/"Type" matches
        /// "item"/"TYPE". A null key never matches.
        /// </summary>
        private static bool Matches(
            LorleVan.Shared.Models.PropertyKey left,
            LorleVan.Shared.Models.PropertyKey right)
        {
            if (left == null || right == null) return false;
            if (!string.IsNullOrWhiteSpace(left.InternalCategory)
                && !string.IsNullOrWhiteSpace(left.InternalName)
                && !string.IsNullOrWhiteSpace(right.InternalCategory)
                && !string.IsNullOrWhiteSpace(right.InternalName))
            {
                return left.InternalCategory == right.InternalCategory
                    && left.InternalName == right.InternalName;
            }
            return string.Equals(left.Category, right.Category, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Name, right.Name, System.StringComparison.OrdinalIgnoreCase);
        }

    }
}
