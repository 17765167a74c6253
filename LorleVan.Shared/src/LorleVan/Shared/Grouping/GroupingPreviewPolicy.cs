/*
 * Allows a preview only with at least one selected test and one valid rule.
 */
namespace LorleVan.Shared.Grouping
{
    public static class GroupingPreviewPolicy
    {
        public static bool CanPreview(int selectedTestCount, int validRuleCount)
            => selectedTestCount > 0 && validRuleCount > 0;
    }
}
