/*
 * Moves one rule by a signed offset in place. An index, offset or target out of range returns
 * false and leaves the list unchanged.
 */
using System.Collections.Generic;

namespace LorleVan.Shared.Grouping
{
    public static class GroupingRuleOrderPolicy
    {
        public static bool TryMove<T>(IList<T> rules, int currentIndex, int offset)
        {
            if (rules == null || currentIndex < 0 || currentIndex >= rules.Count || offset == 0)
                return false;

            int target = currentIndex + offset;
            if (target < 0 || target >= rules.Count)
                return false;

            T rule = rules[currentIndex];
            // Removing before inserting works in both directions: index 1 moved by +2 in [a,b,c,d]
            // gives [a,c,d,b].
            rules.RemoveAt(currentIndex);
            rules.Insert(target, rule);
            return true;
        }
    }
}
