/*
 * Turns the panel's status and distance inputs into a GroupingFilter, or null when neither would
 * exclude anything. Duplicate statuses are dropped, and an empty status list adds no status rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Grouping
{
    public static class GroupingFilterPresenter
    {
        public static GroupingFilter Build(
            IEnumerable<ClashStatus> statuses,
            double? minimumDistanceInDocumentUnits,
            Func<double, double> toMeters)
        {
            var filter = new GroupingFilter
            {
                Statuses = (statuses ?? Enumerable.Empty<ClashStatus>()).Distinct().ToList()
            };

            // A zero or negative minimum counts as no minimum, so it never adds a distance gate.
            if (minimumDistanceInDocumentUnits.HasValue && minimumDistanceInDocumentUnits.Value > 0)
            {
                // Without a converter the value is stored as already in metres; a converter
                // multiplying by 0.3048 turns 10 into 3.048.
                filter.MinDistanceMeters = toMeters != null
                    ? toMeters(minimumDistanceInDocumentUnits.Value)
                    : minimumDistanceInDocumentUnits.Value;
            }

            // Returning null lets callers use the null-safe GroupingFilter.Matches, which then
            // passes every item.
            return filter.IsEmpty ? null : filter;
        }
    }
}
