using System;
using System.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Assignment-relative filters are evaluated once against one source
    /// NativeCAD document. The existing independent-set materializer then
    /// expands that source's scoped definitions into ordinary searches.
    /// </summary>
    public static class CoordinationSearchScopes
    {
        /// <summary>
        /// Returns no branches for a set with no scoped group, or one that a single search already
        /// covers. Otherwise it returns one branch per distinct scope key, ordered so that keys and
        /// numbering are stable.
        /// </summary>
        public static System.Collections.Generic.List<LorleVan.Shared.Models.CoordinationSearchSetDefinition> Branches(
            LorleVan.Shared.Models.CoordinationSearchSetDefinition source)
        {
            if (source?.Groups == null || !source.Groups.Any(
                    x => x != null && (x.WholeSource || !string.IsNullOrWhiteSpace(x.SourceId) || !string.IsNullOrWhiteSpace(x.LevelIdentity))))
                return new System.Collections.Generic.List<LorleVan.Shared.Models.CoordinationSearchSetDefinition>();
            // A scoped set with no branch conditions is one ordinary
            // whole-source search. Suppressing the one-child self-clone is
            // essential: Guid+Hash would otherwise emit the same search twice
            // and Run & Publish would correctly reject the preview as a
            // duplicate physical result identity.
            if (LorleVan.Shared.SearchSets.AssignmentSearchPlan.CanUseSingleSearch(CoordinationMaterializationMapper.ToSearchSet(source)))
                return new System.Collections.Generic.List<LorleVan.Shared.Models.CoordinationSearchSetDefinition>();
            return source.Groups
                .GroupBy(x => LorleVan.Shared.SearchSets.AssignmentSearchPlan.ScopeKey(x.SourceId, x.LevelIdentity, x.WholeSource))
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select((group, index) => new LorleVan.Shared.Models.CoordinationSearchSetDefinition
                {
                    Key = source.Key + ":scope:" + CoordinationDefinitionHash.ForObject(group.Key),
                    Name = source.Name + " - branch " + (index + 1),
                    Folder = source.Folder + " - scoped filters",
                    Groups = group.ToList()
                }).ToList();
        }

        public static LorleVan.Shared.Models.CoordinationMaterializationPackage Expand(
            LorleVan.Shared.Models.CoordinationMaterializationPackage source)
        {
            // The JSON round trip makes a deep copy, so adding branches never changes the caller's
            // package.
            var package = Newtonsoft.Json.JsonConvert.DeserializeObject<LorleVan.Shared.Models.CoordinationMaterializationPackage>(
                Newtonsoft.Json.JsonConvert.SerializeObject(source));
            var original = package.SearchSets.ToList();
            // Ordinal key set: a branch whose key already exists in the package is not added
            // again, so running Expand twice adds nothing new.
            var keys = new System.Collections.Generic.HashSet<string>(original.Select(x => x.Key), StringComparer.Ordinal);
            foreach (var set in original)
                foreach (var branch in Branches(set))
                    if (keys.Add(branch.Key)) package.SearchSets.Add(branch);
            return package;
        }
    }
}
