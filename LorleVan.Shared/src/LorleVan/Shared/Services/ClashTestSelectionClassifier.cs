/*
 * Maps selection flags to a kind: Missing when set A is absent, or when set B is absent for a
 * non-self test. SelfIntersection or SavedSetPair apply when every needed selection resolves to a
 * saved set, and anything else is Complex. For example, a self-intersect test whose A resolves is
 * SelfIntersection whatever B says.
 */
namespace LorleVan.Shared.Services
{
    public static class ClashTestSelectionClassifier
    {
        public static ClashTestSelectionKind Classify(
            bool selfIntersect,
            bool hasSelectionA,
            bool hasSelectionB,
            bool resolvesSetA,
            bool resolvesSetB)
        {
            if (!hasSelectionA || (!selfIntersect && !hasSelectionB))
            {
                return ClashTestSelectionKind.Missing;
            }

            if (selfIntersect && resolvesSetA)
            {
                return ClashTestSelectionKind.SelfIntersection;
            }

            if (!selfIntersect && resolvesSetA && resolvesSetB)
            {
                return ClashTestSelectionKind.SavedSetPair;
            }

            return ClashTestSelectionKind.Complex;
        }
    }
}
