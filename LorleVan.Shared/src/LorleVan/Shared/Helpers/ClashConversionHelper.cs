/*
 * Converts Navisworks clash results into the shared NavClash record and into a
 * property-and-geometry upload payload. ConvertClashResultToNavClash fills the record, mapping
 * status and priority through the two switch methods and summarising each clashing item through
 * GetElementProperty. BuildElementPropertiesUpload gathers raw property lists, source metadata and
 * metre-based geometry for the same two items. A UnitConverter carries the document's unit factor
 * into every distance and point. The remaining helpers search an item's property categories by
 * display name, and they, like most code here, catch failures and return null, empty or default
 * values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LorleVan.Shared.Models;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using NLog;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Helpers
{
    public static class ClashConversionHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns null when anything throws (the exception is logged), so callers must null-check
        /// the result. The same userId is stamped on LastModifiedInfo and on the initial history
        /// entry. With no units the raw document-unit distance is stored unconverted.
        /// </summary>
        public static NavClash ConvertClashResultToNavClash(
            ClashResult clashResult,
            ClashTest clashTest,
            string userId,
            UnitConverter units,
            ClashResultGroup parentGroup = null)
        {
            try
            {
                // Convert the source-unit distance to metres once at the conversion boundary. The
                // unit converter defensively returns 1.0 for any unknown Navisworks Units enum value
                // (with a warning) so the conversion is safe even on a future SDK rev.
                var clashDistanceMeters = units != null
                    ? units.ToMeters(clashResult.Distance)
                    : clashResult.Distance;

                // Each call makes a fresh Id, so converting the same clash twice gives two records
                // that share ClashGuid but differ in Id. DateFound falls back to the current UTC
                // time when Navisworks has no creation time.
                var navClash = new NavClash
                {
                    Id = Guid.NewGuid().ToString(),
                    // Use Nav test name as the PartitionKey so all results from the same test
                    // land in the same partition.
                    PartitionKey = clashTest.DisplayName,
                    ClashGuid = clashResult.Guid.ToString(),
                    ClashTitle = clashResult.DisplayName,
                    ClashDescription = clashResult.Description,
                    ClashDistance = clashDistanceMeters,
                    ClashType = clashTest.TestType.ToString(),
                    ClashTest = clashTest.DisplayName,
                    ClashTestGuid = clashTest.Guid.ToString(),
                    Status = ConvertClashStatus(clashResult.Status),
                    Priority = ConvertClashPriority(clashResult.Priority),
                    DateFound = clashResult.CreatedTime ?? DateTime.UtcNow,
                    LastModifiedInfo = new ClashModificationInfo
                    {
                        ModifiedById = userId,
                        ModifiedTime = DateTimeOffset.UtcNow
                    },
                    History = new List<ClashHistoryEntry>(),
                    ElementA = GetElementProperty(clashResult.CompositeItem1),
                    ElementB = GetElementProperty(clashResult.CompositeItem2),
                    // The user organizes clashes into named groups (e.g. "Target Model: Structure" /
                    // "Other Models: Walls") that live INSIDE the test as ClashResultGroup wrappers.
                    // Server's dashboard uses NavGroupName to drive the per-discipline filter chips,
                    // so we populate it from whichever ClashResultGroup owns this clash. The result
                    // is left in the test directly (NavGroupName = null) when no wrapper is present.
                    NavGroupGuid = parentGroup?.Guid.ToString(),
                    NavGroupName = parentGroup?.DisplayName
                };

                // A new record starts with exactly one "Created" history entry. It reads UtcNow
                // separately from LastModifiedInfo, so the two timestamps can differ slightly.
                navClash.History.Add(new ClashHistoryEntry
                {
                    ChangeId = Guid.NewGuid().ToString(),
                    ModifiedById = userId,
                    ModifiedTime = DateTimeOffset.UtcNow,
                    FieldName = "Created",
                    PreviousValue = "",
                    NewValue = "Clash Set created"
                });

                return navClash;
            }
            catch (Exception ex)
            {
                // Catching here keeps one bad clash from aborting a batch; the caller sees only
                // the null.
                Logger.Error(ex, "Error converting ClashResult to NavClash");
                return null;
            }
        }

        /// <summary>
        /// The five named Navisworks states map one-to-one onto ClashStatus.
        /// </summary>
        public static ClashStatus ConvertClashStatus(ClashResultStatus status)
        {
            switch (status)
            {
                case ClashResultStatus.New:
                    return ClashStatus.New;
                case ClashResultStatus.Active:
                    return ClashStatus.Active;
                case ClashResultStatus.Reviewed:
                    return ClashStatus.Reviewed;
                case ClashResultStatus.Approved:
                    return ClashStatus.Approved;
                case ClashResultStatus.Resolved:
                    return ClashStatus.Resolved;
                // Any other status value, including one added in a later SDK, is reported as
                // Active rather than failing.
                default:
                    return ClashStatus.Active;
            }
        }

        /// <summary>
        /// Maps the integer priority 0, 1 and 2 to Low, Medium and High; any other value, such as
        /// -1 or 3, becomes Medium.
        /// </summary>
        public static ClashPriority ConvertClashPriority(int priority)
        {
            switch (priority)
            {
                case 0: return ClashPriority.Low;
                case 1: return ClashPriority.Medium;
                case 2: return ClashPriority.High;
                default: return ClashPriority.Medium;
            }
        }

        /// <summary>
        /// Always returns a non-null ElementProperty: blank for a null item, and if extraction
        /// throws part way, whatever fields were set before the failure stay set.
        /// </summary>
        public static ElementProperty GetElementProperty(ModelItem item)
        {
            var property = new ElementProperty();

            try
            {
                if (item == null) return property;

                // ResolveExtractionTarget may redirect to another item whose properties are read
                // instead; when it returns null the original item is kept.
                item = PropertyMappingManager.ResolveExtractionTarget(item) ?? item;
                // Defaults
                property.Name = item.DisplayName ?? "Unknown";
                // Name and Type start from the Navisworks display and class names so they are
                // never null, and the mapped values below replace them only when found.
                property.Type = item.ClassDisplayName ?? "Unknown";
                property.Layer = "";
                property.Discipline = string.Empty;

                // Use configurable property mappings
                var mappingConfig = PropertyMappingManager.GetConfigForModelItem(item);

                // Extract Element ID (critical for element selection)
                var elementId = PropertyMappingManager.ExtractPropertyValue(item, mappingConfig.GetElementIdIdentifier());
                // Each mapped value replaces the current one only when non-blank, so an item whose
                // mapped name is empty keeps its display name. ElementId and Category have no
                // default and stay unset when not found.
                if (!string.IsNullOrWhiteSpace(elementId))
                    property.ElementId = elementId;

                // Extract element category
                var category = PropertyMappingManager.ExtractPropertyValue(item, mappingConfig.GetCategoryIdentifier());
                if (!string.IsNullOrWhiteSpace(category))
                    property.Category = category;

                // Extract actual element name
                var name = PropertyMappingManager.ExtractPropertyValue(item, mappingConfig.GetNameIdentifier());
                if (!string.IsNullOrWhiteSpace(name))
                    property.Name = name;

                // Extract actual element type
                var type = PropertyMappingManager.ExtractPropertyValue(item, mappingConfig.GetTypeIdentifier());
                if (!string.IsNullOrWhiteSpace(type))
                    property.Type = type;

                // Extract level/layer
                var level = PropertyMappingManager.ExtractPropertyValue(item, mappingConfig.GetLayerLevelIdentifier());
                if (!string.IsNullOrWhiteSpace(level))
                    property.Layer = level;

                // Unlike the mapped values, the assignment fields are copied without a blank
                // check, so Discipline takes whatever Resolve returns.
                var assignment = NavisworksAssignmentContext.Resolve(item);
                property.Discipline = assignment.Discipline;
                property.SourceIdentity = assignment.SourceId;
                property.SourceLabel = assignment.SourceLabel;
                property.AssignmentProvenance = assignment.Provenance;
            }
            catch (Exception)
            {
                // Ignore property extraction errors and use defaults
            }

            return property;
        }

        /// <summary>
        /// Returns every property of the item as raw category, name and value entries; a null item
        /// gives an empty list. There is no try/catch here, so an exception from ReadProperties
        /// reaches the caller.
        /// </summary>
        public static List<ClashPropertyValue> ExtractAllElementProperties(ModelItem item)
        {
            var properties = new List<ClashPropertyValue>();
            if (item == null) return properties;

            foreach (ModelPropertyValue prop in NavisworksAssignmentContext.ReadProperties(item))
            {
                properties.Add(new ClashPropertyValue
                {
                    Category = prop.Property.Category,
                    Name = prop.Property.Name,
                    InternalCategory = prop.Property.InternalCategory,
                    InternalName = prop.Property.InternalName,
                    Value = prop.Value
                });
            }

            return properties;
        }

        /// <summary>
        /// ClashGuid is set in the initializer before ExtractClashGeometry runs because the
        /// geometry step uses it in its log messages.
        /// </summary>
        public static ClashElementPropertiesUpload BuildElementPropertiesUpload(ClashResult clashResult, UnitConverter units)
        {
            var upload = new ClashElementPropertiesUpload
            {
                ClashGuid = clashResult.Guid.ToString(),
                ElementA = ExtractAllElementProperties(clashResult.CompositeItem1),
                ElementB = ExtractAllElementProperties(clashResult.CompositeItem2),
                ElementAMetadata = SourceMetadata(clashResult.CompositeItem1),
                ElementBMetadata = SourceMetadata(clashResult.CompositeItem2)
            };

            // Geometry is filled in only when units is non-null; otherwise the bounding boxes,
            // ClashPoint and ClashDistanceMeters stay unset.
            ExtractClashGeometry(clashResult, units, upload);

            return upload;
        }

        /// <summary>
        /// Null item gives null metadata rather than an empty object, so the payload shows which
        /// side had no item.
        /// </summary>
        private static ModelSourceElementMetadata SourceMetadata(ModelItem item)
        {
            if (item == null) return null;
            var assignment = NavisworksAssignmentContext.Resolve(item);
            return new ModelSourceElementMetadata
            {
                SourceIdentity = assignment.SourceId,
                SourceLabel = assignment.SourceLabel,
                Discipline = assignment.Discipline,
                AssignmentProvenance = assignment.Provenance
            };
        }

        /// <summary>
        /// Each geometry piece is captured independently: ExtractBoundingBox catches its own errors
        /// and the point and distance have separate try blocks, so one failure leaves the other
        /// fields intact.
        /// </summary>
        private static void ExtractClashGeometry(ClashResult clashResult, UnitConverter units, ClashElementPropertiesUpload upload)
        {
            if (clashResult == null || units == null || upload == null) return;

            upload.ElementABoundingBox = ExtractBoundingBox(clashResult.CompositeItem1, units, upload.ClashGuid, "A");
            upload.ElementBBoundingBox = ExtractBoundingBox(clashResult.CompositeItem2, units, upload.ClashGuid, "B");

            try
            {
                // The clash centre becomes a metre-based double[3]; in a millimetre document a
                // centre of (1500, 200, 0) gives [1.5, 0.2, 0].
                upload.ClashPoint = units.ToMetersPoint(clashResult.Center);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Failed to extract ClashPoint for {ClashGuid}", upload.ClashGuid);
            }

            try
            {
                // Uses the same factor as ConvertClashResultToNavClash, so a 25 mm distance is
                // stored as 0.025 here as well.
                upload.ClashDistanceMeters = units.ToMeters(clashResult.Distance);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Failed to extract ClashDistanceMeters for {ClashGuid}", upload.ClashGuid);
            }
        }

        /// <summary>
        /// side is "A" or "B" and is used only to tell the two elements apart in the debug log.
        /// </summary>
        private static BoundingBox3DPayload ExtractBoundingBox(ModelItem item, UnitConverter units, string clashGuid, string side)
        {
            try
            {
                if (item == null) return null;
                // The box comes back in document units; both corners are scaled by the same
                // factor, so in feet a Min of (10, 0, 0) becomes [3.048, 0, 0].
                BoundingBox3D navBox = item.BoundingBox();
                if (navBox == null) return null;

                return new BoundingBox3DPayload
                {
                    Min = units.ToMetersPoint(navBox.Min),
                    Max = units.ToMetersPoint(navBox.Max)
                };
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Failed to extract bounding box for element {Side} of {ClashGuid}", side, clashGuid);
                return null;
            }
        }

        // ── Cross-SDK value formatting ─────────────────────────────────────────
        // VariantData is the Navisworks property value union (DisplayString, Int32, Double,
        // Boolean, ...). Numeric, date and point values are formatted with InvariantCulture so
        // the output is deterministic across locales.
        internal static string FormatPropertyValue(VariantData value)
        {
            // Type checks run in order and the first match wins; a null value or an unmatched type
            // yields null.
            if (value == null) return null;
            try
            {
                if (value.IsDisplayString)   return value.ToDisplayString();
                if (value.IsIdentifierString) return value.ToIdentifierString();
                // Boolean's ToString is culture-independent and yields "True" or "False".
                if (value.IsBoolean)         return value.ToBoolean().ToString();
                if (value.IsInt32)           return value.ToInt32().ToString(CultureInfo.InvariantCulture);
                if (value.IsDouble)          return value.ToDouble().ToString(CultureInfo.InvariantCulture);
                // Length, angle, area and volume values are written as bare numbers in whatever
                // units the property carries; no UnitConverter scaling is applied here.
                if (value.IsDoubleLength)    return value.ToDoubleLength().ToString(CultureInfo.InvariantCulture);
                if (value.IsDoubleAngle)     return value.ToDoubleAngle().ToString(CultureInfo.InvariantCulture);
                if (value.IsDoubleArea)      return value.ToDoubleArea().ToString(CultureInfo.InvariantCulture);
                if (value.IsDoubleVolume)    return value.ToDoubleVolume().ToString(CultureInfo.InvariantCulture);
                if (value.IsDateTime)        return value.ToDateTime().ToString(CultureInfo.InvariantCulture);
                // A named constant without a resolvable constant returns null through the
                // null-conditional.
                if (value.IsNamedConstant)   return value.ToNamedConstant()?.DisplayName;
                if (value.IsPoint3D)
                {
                    var p = value.ToPoint3D();
                    // Points are joined with a comma and space, so (1.5, 2, 0) becomes "1.5, 2, 0"
                    // under the invariant culture.
                    return p.X.ToString(CultureInfo.InvariantCulture) + ", "
                         + p.Y.ToString(CultureInfo.InvariantCulture) + ", "
                         + p.Z.ToString(CultureInfo.InvariantCulture);
                }
                if (value.IsPoint2D)
                {
                    var p = value.ToPoint2D();
                    return p.X.ToString(CultureInfo.InvariantCulture) + ", " + p.Y.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                // Fall through to null.
            }

            return null;
        }

        /// <summary>
        /// Removes a leading "name:" repeat from a value: with propertyName "Level", "Level: Level
        /// 2" becomes "Level 2". Without a colon straight after the name ("Level 2"), or with
        /// nothing after it ("Level:"), the original value is returned untouched.
        /// </summary>
        private static string StripRedundantNamePrefix(string value, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(propertyName)) return value;

            string trimmed = value.TrimStart();
            if (!trimmed.StartsWith(propertyName, StringComparison.OrdinalIgnoreCase)) return value;

            string remainder = trimmed.Substring(propertyName.Length).TrimStart();
            // The colon check keeps values that merely begin with the name, such as "Levels 3",
            // from being cut.
            if (!remainder.StartsWith(":")) return value;

            remainder = remainder.Substring(1).Trim();
            return remainder.Length > 0 ? remainder : value;
        }

        /// <summary>
        /// Returns the first property found in category order, so an earlier category wins over a
        /// better match later. Any exception returns null straight away, and the legacy search is
        /// then not attempted.
        /// </summary>
        public static DataProperty FindLocalizedProperty(ModelItem item, PropertyNameHelper.PropertyType propertyType)
        {
            try
            {
                if (item?.PropertyCategories == null) return null;

                // Get all variations of the property name
                string[] propertyNameVariations = PropertyNameHelper.GetPropertyNames(propertyType);

                // First try: Look for properties by exact name matches in all categories
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    foreach (DataProperty prop in category.Properties)
                    {
                        // Check if this property matches any of our possible names
                        foreach (string variation in propertyNameVariations)
                        {
                            // Three tests run per property: exact case-insensitive match against
                            // each name variation, the helper's match on the combined "Category
                            // Property" text, then the helper's match on the property name alone.
                            if (string.Equals(prop.DisplayName, variation, StringComparison.OrdinalIgnoreCase))
                            {
                                return prop;
                            }

                            // Also check using the helper method for language variations
                            if (PropertyNameHelper.IsPropertyNameMatch(category.DisplayName + " " + prop.DisplayName, propertyType))
                            {
                                return prop;
                            }
                            else if (PropertyNameHelper.IsPropertyNameMatch(prop.DisplayName, propertyType))
                            {
                                return prop;
                            }
                        }
                    }
                }

                // Second try: Try the legacy method with common category names in all languages
                return TryLegacyPropertySearch(item, propertyType);
            }
            catch (Exception)
            {
                // If anything fails, return null and continue with other properties
                return null;
            }
        }

        /// <summary>
        /// Searches category-major: every property name is tried under the first common category
        /// name before moving to the next, and the first hit is returned.
        /// </summary>
        public static DataProperty TryLegacyPropertySearch(ModelItem item, PropertyNameHelper.PropertyType propertyType)
        {
            if (item?.PropertyCategories == null) return null;

            try
            {
                // Get property names to check
                var propertyNames = PropertyNameHelper.GetPropertyNames(propertyType);

                // Common category names to check - includes language variations
                var categoryNames = PropertyNameHelper.GetCommonCategoryNames();

                // Check all combinations of categories and property names
                foreach (var categoryName in categoryNames)
                {
                    foreach (var propertyName in propertyNames)
                    {
                        // Relies on the Navisworks collection lookup, which needs both the
                        // category and property display names to match.
                        var property = item.PropertyCategories.FindPropertyByDisplayName(categoryName, propertyName);
                        if (property != null) return property;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive search over every category that returns the first matching DataProperty
        /// itself, not its value; a blank name returns null without searching.
        /// </summary>
        public static DataProperty FindPropertyByDisplayName(ModelItem item, string propertyName)
        {
            if (item?.PropertyCategories == null || string.IsNullOrWhiteSpace(propertyName)) return null;
            
            try
            {
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    foreach (DataProperty prop in category.Properties)
                    {
                        if (string.Equals(prop.DisplayName, propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            return prop;
                        }
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Formats with the value's own ToString, not FormatPropertyValue, so numbers and dates are
        /// not forced to the invariant culture. A null item throws inside the try and returns "".
        /// </summary>
        public static string GetPropertyValue(ModelItem modelItem, string propertyName)
        {
            try
            {
                foreach (PropertyCategory category in modelItem.PropertyCategories)
                {
                    foreach (DataProperty prop in category.Properties)
                    {
                        if (prop.DisplayName.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            return prop.Value.ToString();
                        }
                    }
                }
                // Not found and failure both give an empty string, so callers cannot tell the two
                // apart.
                return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
