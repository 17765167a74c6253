/*
 * Picks a display name for an existing setup: first a profile or persisted name, then the matrix
 * name without a trailing " matrix", then the suggested name, then a fixed default.
 */
using System;

namespace LorleVan.Shared.Services
{
    public static class CoordinationSetupNameResolver
    {
        public static string ResolveExistingName(
            string profileName, string persistedName, string matrixName, string suggestedName)
        {
            string profile = First(profileName, persistedName);
            if (profile != null) return profile;

            string matrix = Clean(matrixName);
            // "Tower A Matrix" becomes "Tower A"; the check ignores case.
            if (matrix != null && matrix.EndsWith(" matrix", StringComparison.OrdinalIgnoreCase))
                matrix = Clean(matrix.Substring(0, matrix.Length - " matrix".Length));
            return matrix ?? Clean(suggestedName) ?? "Coordination setup";
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed.
        /// </summary>
        static string First(params string[] values)
        {
            foreach (var value in values)
            {
                var clean = Clean(value);
                if (clean != null) return clean;
            }
            return null;
        }

        static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
