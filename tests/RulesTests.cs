/*
 * Tests two small policies: moving a grouping rule within its list, and picking a coordination
 * setup name from candidates.
 */
using System.Collections.Generic;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Services;
using Xunit;

namespace LorleVan.Tests
{
    public class RulesTests
    {
        [Fact]
        public void GroupingRuleMoveIsRefusedOffTheList()
        {
            var rules = new List<string> { "a", "b", "c" };
            // Moving index 1 by -1 swaps it with index 0.
            Assert.True(GroupingRuleOrderPolicy.TryMove(rules, 1, -1));
            Assert.Equal(new[] { "b", "a", "c" }, rules);
            // A move past either end is refused.
            Assert.False(GroupingRuleOrderPolicy.TryMove(rules, 0, -1));
            Assert.False(GroupingRuleOrderPolicy.TryMove(rules, 2, 1));
        }

        [Fact]
        public void CoordinationSetupNameDropsTrailingMatrixWord()
        {
            Assert.Equal("Profile", CoordinationSetupNameResolver.ResolveExistingName(" Profile ", "Saved", "X matrix", null));
            // Null and blank candidates are skipped. "Tower MATRIX" loses its trailing matrix word
            // regardless of case, and with every candidate null the default name is returned.
            Assert.Equal("Tower", CoordinationSetupNameResolver.ResolveExistingName(null, " ", "Tower MATRIX", "Suggested"));
            Assert.Equal("Coordination setup", CoordinationSetupNameResolver.ResolveExistingName(null, null, null, null));
        }
    }
}
