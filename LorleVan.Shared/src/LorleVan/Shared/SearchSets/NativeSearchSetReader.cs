using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// Reads Navisworks saved search sets into LorleVan definitions.
    /// </summary>
    public static class NativeSearchSetReader
    {
        /// <summary>
        /// A set qualifies only when it carries a search; plain item selections have no conditions
        /// to translate, so Read returns null for them.
        /// </summary>
        public static bool IsImportable(SelectionSet set)
        {
            if (set == null) return false;
            return set.HasSearch;
        }

        /// <summary>
        /// Read the raw condition tree from a native set.
        /// Conditions whose comparison has no LorleVan equivalent are reported back to the
        /// caller instead of being dropped, so the import is honest about what it kept.
        /// </summary>
        public static NativeSetImportResult Read(SelectionSet set)
        {
            // Null means nothing to import, not an empty definition; callers must tell this apart
            // from a result whose conditions were all refused.
            if (!IsImportable(set)) return null;

            Search search = set.Search;
            if (search == null) return null;

            List<RawNativeCondition> raws = new List<RawNativeCondition>();
            // Condition order is kept as stored because StartsGroup flags only make sense relative
            // to the conditions before them.
            for (int i = 0; i < search.SearchConditions.Count; i++)
            {
                SearchCondition cond = search.SearchConditions[i];
                // Null entries are skipped, so the raw list can be shorter than the native
                // condition count.
                if (cond == null) continue;
                raws.Add(MapCondition(cond));
            }

            SearchScopeDef scope = MapScope(search, out bool simplified);

            // The assembler builds the report from the raw conditions; the scope flag is set
            // afterwards because MapScope works on the search, not on the conditions.
            SearchSetDefinition def = NativeSearchSetAssembler.Assemble(set.DisplayName, scope, raws, out NativeSetImportReport report);
            report.ScopeSimplified = simplified;

            return new NativeSetImportResult { Definition = def, Report = report };
        }

        // ---------- conditions ----------

        private static RawNativeCondition MapCondition(SearchCondition cond)
        {
            SearchConditionOptions opts = cond.Options;
            // Negation is folded into the operator below rather than kept as a flag, so every
            // operator here must have an inclusive opposite or be refused.
            bool negate = opts.HasFlag(SearchConditionOptions.NegateCondition);

            RawNativeCondition raw = new RawNativeCondition
            {
                Category = cond.CategoryCombinedName?.DisplayName,
                Property = cond.PropertyCombinedName?.DisplayName,
                StartsGroup = opts.HasFlag(SearchConditionOptions.StartGroup),
                IgnoreCase = opts.HasFlag(SearchConditionOptions.IgnoreStringValueCase)
            };

            // Matching mode. Internal-name matching is kept when the flags demand it;
            // otherwise we fall back to the display labels.
            bool byInternalCategory = opts.HasFlag(SearchConditionOptions.IgnoreCategoryDisplayName)
                                   && !opts.HasFlag(SearchConditionOptions.IgnoreCategoryName);
            // Internal matching means the display-name flag is set and the internal-name flag is
            // not. Both flags set, or neither, falls through to display matching.
            bool byInternalProperty = opts.HasFlag(SearchConditionOptions.IgnorePropertyDisplayName)
                                   && !opts.HasFlag(SearchConditionOptions.IgnorePropertyName);

            // Category and property must agree on the matching mode; only the both-internal case
            // reads internal names.
            if (byInternalCategory && byInternalProperty)
            {
                raw.InternalCategory = cond.CategoryCombinedName?.Name;
                raw.InternalProperty = cond.PropertyCombinedName?.Name;

                // A condition without its internal identities is refused rather than
                // silently falling back to a display label.
                if (string.IsNullOrWhiteSpace(raw.InternalCategory) ||
                    string.IsNullOrWhiteSpace(raw.InternalProperty))
                {
                    raw.UnsupportedReason = Describe(raw.Category, raw.Property, "missing internal property identity");
                    return raw;
                }

                // Keep the human-readable labels too when the host supplied them.
                if (string.IsNullOrWhiteSpace(raw.Category)) raw.Category = raw.InternalCategory;
                // A blank display label is filled from the internal name so reports and Describe
                // still have something readable.
                if (string.IsNullOrWhiteSpace(raw.Property)) raw.Property = raw.InternalProperty;
            }
            else if (byInternalCategory || byInternalProperty)
            {
                // One side internal and the other by label cannot be expressed, so the condition
                // is returned with a reason and no operator.
                raw.UnsupportedReason = Describe(raw.Category, raw.Property, "mixed internal/display matching");
                return raw;
            }

            string reason;
            // A null operator always comes with a reason, so UnsupportedReason is set whenever
            // Operator is null.
            SearchOperator? op = MapOperator(cond.Comparison, negate, out reason);
            raw.Operator = op;

            if (!op.HasValue)
            {
                raw.UnsupportedReason = Describe(raw.Category, raw.Property, reason);
                return raw;
            }

            // Only conditions with an operator get a value; Defined and Undefined still read one
            // here, and it may be null.
            raw.Value = SearchOperatorInfo.IsNumeric(op.Value)
                ? ReadNumericValue(cond.Value)
                : ReadDisplayValue(cond.Value);

            return raw;
        }

        /// <summary>
        /// Native comparison ⇒ inclusive operator (before any negation).
        /// </summary>
        private static SearchOperator? MapOperator(SearchConditionComparison cmp, bool negate, out string reason)
        {
            reason = null;
            // Negated conditions map to their opposite only where the opposite is an operator;
            // Contains, wildcard and the numeric comparisons have none, so negating them is
            // refused.
            switch (cmp)
            {
                case SearchConditionComparison.Equal:
                    return negate ? SearchOperator.NotEquals : SearchOperator.Equals;
                case SearchConditionComparison.NotEqual:
                    // !=  is the opposite of ==
                    return negate ? SearchOperator.Equals : SearchOperator.NotEquals;

                case SearchConditionComparison.HasPropertyName:
                    // "property is defined"
                    return negate ? SearchOperator.Undefined : SearchOperator.Defined;
                case SearchConditionComparison.DoesNotHavePropertyName:
                    // "property is not defined"
                    return negate ? SearchOperator.Defined : SearchOperator.Undefined;

                case SearchConditionComparison.Contains:
                    if (negate) { reason = "negated 'contains'"; return null; }
                    return SearchOperator.Contains;

                case SearchConditionComparison.HasWildcardMatch:
                    if (negate) { reason = "negated wildcard"; return null; }
                    return SearchOperator.Wildcard;

                case SearchConditionComparison.GreaterThan:
                    return Numeric(SearchOperator.GreaterThan, negate, out reason);
                case SearchConditionComparison.GreaterThanOrEqual:
                    return Numeric(SearchOperator.GreaterThanOrEqual, negate, out reason);
                case SearchConditionComparison.LessThan:
                    return Numeric(SearchOperator.LessThan, negate, out reason);
                case SearchConditionComparison.LessThanOrEqual:
                    return Numeric(SearchOperator.LessThanOrEqual, negate, out reason);

                case SearchConditionComparison.DoesNotExistInCategory:
                case SearchConditionComparison.ExistsInCategory:
                    // "has category" / "does not have category" is a presence test, not a
                    // value comparison.
                    reason = "category-presence condition";
                    return null;

                case SearchConditionComparison.SameTypeAs:
                    reason = "same-type condition";
                    return null;

                case SearchConditionComparison.DateTimeWithinTheLast:
                case SearchConditionComparison.DateTimeWithinTheNext:
                    reason = "date-within condition";
                    return null;

                // Comparisons not listed are refused with the enum name as the reason, so new host
                // comparisons show up in the report instead of being mapped wrongly.
                default:
                    reason = cmp.ToString();
                    return null;
            }
        }

        private static SearchOperator? Numeric(SearchOperator op, bool negate, out string reason)
        {
            reason = null;
            // Negated "greater than" would be "less than or equal" only when the property has a
            // value, so it is refused rather than flipped.
            if (negate) { reason = "negated numeric comparison"; return null; }
            return op;
        }

        // ---------- values ----------

        /// <summary>
        /// For numeric comparisons the value comes from the numeric payload — using
        /// ToDisplayString() would be culture/unit dependent.
        /// </summary>
        private static string ReadNumericValue(VariantData v)
        {
            // A missing value or VariantDataType.None gives null rather than "0".
            if (v == null || v.DataType == VariantDataType.None) return null;
            try
            {
                // ToDouble reads the payload independent of the display string; the number
                // is returned as invariant text.
                double d = v.ToDouble();
                // Invariant text so that, for example, 2.5 is stored as "2.5" on a machine whose
                // culture writes "2,5".
                return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadDisplayValue(VariantData v)
        {
            if (v == null || v.DataType == VariantDataType.None) return null;
            try
            {
                return v.ToDisplayString();
            }
            catch
            {
                return null;
            }
        }

        // ---------- scope ----------

        /// <summary>
        /// A native set is a global search: it targets whole-model content. Explicit
        /// selection sources are reported as a simplification, not ignored silently.
        /// </summary>
        private static SearchScopeDef MapScope(Search search, out bool simplified)
        {
            simplified = false;

            SearchScopeDef scope = new SearchScopeDef
            {
                Kind = SearchScopeKind.WholeModel,
                Depth = MapDepth(search.Locations),
                PruneBelowMatch = search.PruneBelowMatch
            };

            // No search locations cannot be expressed, so depth falls back to SelfAndDescendants
            // and the import is flagged as simplified.
            if (search.Locations == SearchLocations.None)
                simplified = true;

            // Explicit selection sources have no LorleVan counterpart.
            try
            {
                Selection sel = search.Selection;
                if (sel != null && (sel.HasExplicitSelection || sel.HasSelectionSources))
                    simplified = true;
            }
            catch { }

            return scope;
        }

        /// <summary>
        /// Any location value other than exactly Self or Descendants, including combined flags,
        /// maps to SelfAndDescendants.
        /// </summary>
        private static SearchLocationDepth MapDepth(SearchLocations loc)
        {
            if (loc == SearchLocations.Self) return SearchLocationDepth.Self;
            if (loc == SearchLocations.Descendants) return SearchLocationDepth.Descendants;
            return SearchLocationDepth.SelfAndDescendants;
        }

        private static string Describe(string category, string property, string reason)
        {
            // Trim removes the joiner when one side is null or empty, e.g. category "Item" with no
            // property gives "Item", not "Item · ".
            string label = string.Join(" · ", new[] { category, property }).Trim(' ', '·');
            // With both labels blank the text reads "condition (reason)".
            if (string.IsNullOrWhiteSpace(label)) label = "condition";
            return string.IsNullOrEmpty(reason) ? label : label + " (" + reason + ")";
        }
    }
}
