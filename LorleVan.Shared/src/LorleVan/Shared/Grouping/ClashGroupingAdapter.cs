using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Grouping
{
    /// <summary>
    /// Snapshots a clash test's results into <see cref="GroupingClashItem"/> form for the
    /// grouping panel.
    /// </summary>
    public static class ClashGroupingAdapter
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// How many results pass between progress callbacks.
        /// </summary>
        private const int ProgressStride = 25;

        public static string StatusLabel(ClashStatus status)
        {
            string key;
            switch (status)
            {
                case ClashStatus.New: key = "ClashGrouping_StatusNew"; break;
                case ClashStatus.Active: key = "ClashGrouping_StatusActive"; break;
                case ClashStatus.Reviewed: key = "ClashGrouping_StatusReviewed"; break;
                case ClashStatus.Approved: key = "ClashGrouping_StatusApproved"; break;
                case ClashStatus.Resolved: key = "ClashGrouping_StatusResolved"; break;
                // Statuses outside the five mapped ones display their enum name without
                // localisation.
                default: return status.ToString();
            }

            string label = LocalizationHelper.GetString(key);
            // A missing or blank translation falls back to the enum name, so the label is never
            // empty.
            return string.IsNullOrWhiteSpace(label) ? status.ToString() : label;
        }

        /// <summary>
        /// Walks the test once and returns one projected item per result, paired with the live
        /// result object and its current parent group.
        /// </summary>
        /// <remarks>
        /// Grid-location fields are read through the active document's grid system; without a
        /// document or grid system, items carry no grid location.
        /// </remarks>
        /// <param name="onProgress">
        /// Reports <c>(results projected, total results)</c> every 25 results and at the end.
        /// </param>
        public static Snapshot SnapshotTest(ClashTest test, bool includeGridLocation,
            Action<int, int> onProgress = null)
        {
            var snapshot = new Snapshot();
            if (test == null)
                return snapshot;

            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // The grid system is resolved once per snapshot, not per result.
            GridSystem system = includeGridLocation
                ? GridLocationResolver.ResolveSystem(document)
                : null;
            UnitConverter converter = null;
            try
            {
                // Without a document, or when unit resolution throws, the converter stays null and
                // distances are kept in raw document units rather than metres.
                if (document != null)
                    converter = new UnitConverter(document.Units);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not resolve document units for grouping; distances will be raw doc units");
            }

            int total = 0;
            // Counting needs a full extra pass over the test, so it is skipped when nobody
            // listens. This count includes duplicate Guids that Add later skips.
            if (onProgress != null)
            {
                foreach (SavedItem child in test.Children)
                {
                    if (child is ClashResultGroup groupChild)
                    {
                        foreach (SavedItem nested in groupChild.Children)
                        {
                            if (nested is ClashResult)
                                total++;
                        }
                    }
                    else if (child is ClashResult)
                        total++;
                }
            }

            int done = 0;
            void Step()
            {
                if (onProgress == null)
                    return;
                done++;
                // With 60 results, callbacks fire at 25, 50 and 60. The final call fires only if
                // done reaches total; a skipped duplicate is still stepped, so counts stay
                // aligned.
                if (done % ProgressStride == 0 || done == total)
                    onProgress(done, total);
            }

            // Only two levels are walked: top-level results and results inside a top-level group.
            // Deeper nesting is not visited.
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResultGroup group)
                {
                    foreach (SavedItem nested in group.Children)
                    {
                        if (nested is ClashResult nestedResult)
                        {
                            Add(snapshot, nestedResult, group, system, converter);
                            Step();
                        }
                    }
                }
                else if (child is ClashResult result)
                {
                    // An ungrouped result's parent is the test itself.
                    Add(snapshot, result, test, system, converter);
                    Step();
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Projects a single result. Property fields read the clash's A/B composite items; a
        /// missing side contributes nothing.
        /// </summary>
        /// <param name="units">
        /// When supplied, distances are converted to metres; otherwise they stay in document units.
        /// </param>
        public static GroupingClashItem ToItem(ClashResult result, GridSystem system = null,
            UnitConverter units = null)
        {
            var item = new GroupingClashItem
            {
                Guid = result.Guid
            };

            // Side A is filled before side B; each side writes only to its own property set.
            FillSide(item, result.CompositeItem1, sideA: true);
            FillSide(item, result.CompositeItem2, sideA: false);

            ClashStatus status = ClashConversionHelper.ConvertClashStatus(result.Status);
            double? distance = units != null
                ? units.ToMeters(result.Distance)
                : result.Distance;
            item.SetClashData(status, StatusLabel(status), distance);

            if (system != null)
            {
                // Center is in document coordinates; the resolver works on it without unit
                // conversion.
                GridLocationParts location = GridLocationResolver.Resolve(system, result.Center);
                if (location != null)
                    item.SetLocation(location.Level, location.GridRef);
            }

            return item;
        }

        private static void Add(Snapshot snapshot, ClashResult result, GroupItem parent,
            GridSystem system, UnitConverter converter)
        {
            Guid guid = result.Guid;
            // The first occurrence of a Guid wins, so the three collections stay one-to-one.
            if (snapshot.LiveByGuid.ContainsKey(guid))
                return;

            snapshot.Items.Add(ToItem(result, system, converter));
            snapshot.LiveByGuid[guid] = result;
            snapshot.ParentByGuid[guid] = parent;
        }

        private static void FillSide(GroupingClashItem item, ModelItem modelItem, bool sideA)
        {
            if (modelItem == null)
                return;

            foreach (ClashPropertyValue property in ClashConversionHelper.ExtractAllElementProperties(modelItem))
            {
                // Properties without a category or name cannot be keyed and are dropped, but an
                // empty value is kept.
                if (property == null
                    || string.IsNullOrEmpty(property.Category)
                    || string.IsNullOrEmpty(property.Name))
                    continue;

                if (sideA)
                    item.SetA(property.Category, property.Name, property.Value);
                else
                    item.SetB(property.Category, property.Name, property.Value);
            }
        }

        public sealed class Snapshot
        {
            /// <summary>
            /// Projected results.
            /// </summary>
            public List<GroupingClashItem> Items { get; } = new List<GroupingClashItem>();

            /// <summary>Live result per projected item, keyed by result Guid.</summary>
            public Dictionary<Guid, ClashResult> LiveByGuid { get; } = new Dictionary<Guid, ClashResult>();

            /// <summary>The group each result currently lives in, keyed by result Guid.</summary>
            public Dictionary<Guid, GroupItem> ParentByGuid { get; } = new Dictionary<Guid, GroupItem>();
        }
    }
}
