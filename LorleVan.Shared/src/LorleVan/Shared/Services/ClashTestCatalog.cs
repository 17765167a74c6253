/*
 * Reads the clash tests of the active Navisworks document and turns each into an unselected
 * TestData row. For each test it walks the direct children once, flattening result groups into
 * their results to collect clash GUIDs and to count groups and clashes. The class keeps no state
 * apart from its logger, and a missing document or missing clash data stops the load with an
 * exception.
 */
using IxlaZo.Shared.Models;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Helpers;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using NLog;
using System;
using System.Collections.Generic;

namespace LorleVan.Shared.Services
{
    public static class ClashTestCatalog
    {
        /// <summary>
        /// Receives the warning for each test that is skipped because it could not be read.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds one picker row per clash test in the active document, all unselected. Throws when
        /// there is no document or no clash data; a test that fails to read is logged and skipped,
        /// so the list can be shorter than the document's test count.
        /// </summary>
        public static List<TestData> LoadFromActiveDocument()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException(
                    LocalizationHelper.GetString("Error_NoActiveDocument"));
            }

            // The null-conditional also covers a document without a clash part, so both cases
            // raise the same localized error.
            var clash = doc.GetClash();
            if (clash?.TestsData == null)
            {
                throw new InvalidOperationException(
                    LocalizationHelper.GetString("Error_NoClashTestData"));
            }

            var tests = new List<TestData>();
            foreach (ClashTest test in NavCompat.GetTests(clash.TestsData))
            {
                try
                {
                    var groupCount = 0;
                    var clashCount = 0;
                    // Flat list of result GUIDs across groups and ungrouped results, so callers
                    // need not walk groups again.
                    var allClashGuids = new List<string>();

                    // Direct children are either result groups or single results; null children
                    // are ignored.
                    foreach (SavedItem child in test.Children)
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        if (child is ClashResultGroup group)
                        {
                            groupCount++;
                            // Adds the group's size, including null entries, though only non-null
                            // entries get a GUID below.
                            clashCount += group.Children.Count;
                            foreach (SavedItem groupChild in group.Children)
                            {
                                if (groupChild != null)
                                {
                                    allClashGuids.Add(groupChild.Guid.ToString());
                                }
                            }
                        }
                        else if (child is ClashResult single)
                        {
                            // Not added to clashCount, because an ungrouped result is already
                            // counted in test.Children.Count.
                            allClashGuids.Add(single.Guid.ToString());
                        }
                    }

                    tests.Add(new TestData
                    {
                        IsSelected = false,
                        TestName = test.DisplayName ?? LocalizationHelper.GetString("TestInfo_UnnamedTest"),
                        TestType = test.TestType.ToString(),
                        Guid = test.Guid.ToString(),
                        NumOfClashes = test.Children.Count + clashCount - groupCount,
                        NumOfGroups = groupCount,
                        AllClashGuids = allClashGuids,
                        Information = groupCount == 1
                            ? LocalizationHelper.GetString("TestInfo_OneGroup")
                            : groupCount > 1
                                ? LocalizationHelper.GetFormattedString("TestInfo_MultipleGroups", groupCount)
                                : LocalizationHelper.GetString("TestInfo_NoGroups")
                    });
                }
                catch (Exception ex)
                {
                    // A failure in one test must not abort the whole load.
                    Logger.Warn(ex, "Could not read clash test {TestName}", test.DisplayName);
                }
            }

            return tests;
        }
    }
}
