/*
 * Restores a saved project choice only if that exact id, compared ordinally and case-sensitively,
 * is still among the available ids. Otherwise it returns null, and a blank preference also gives
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.Services;

public static class ClashTestPickerProjectPolicy
{
    public static string RestorePreferredProjectId(
        IEnumerable<string> availableProjectIds,
        string preferredProjectId)
    {
        if (string.IsNullOrWhiteSpace(preferredProjectId))
        {
            return null;
        }

        // A null list counts as empty, so any preference is then dropped.
        var available = availableProjectIds ?? Enumerable.Empty<string>();
        return available.Any(id => string.Equals(
                id,
                preferredProjectId,
                StringComparison.Ordinal))
            ? preferredProjectId
            : null;
    }
}
