/*
 * Registers a client tool that takes clash GUIDs, then selects and frames both clashing items of
 * each clash found in the active document. The work runs on the model thread through
 * OnModelThread, and each reply is a localized text from T. captureViewedClash is told only when
 * exactly one clash was asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using IxlaZo.Shared.Assistant;
using LorleVan.Shared.Navisworks;
using Newtonsoft.Json.Linq;
using static IxlaZo.Chat.Services.Assistant.NavReadToolHandlers;

namespace IxlaZo.Chat.Services.Assistant
{
    /// <summary>Client tools that act on the open model for the assistant: show clashes (select both sides and frame them).</summary>
    public static class NavActToolHandlers
    {
        /// <param name="captureViewedClash">Remembers a single shown clash as the chat's active clash, as the card's Show does.</param>
        public static void RegisterAll(ClientToolDispatcher tools, Dispatcher modelThread, Action<string> captureViewedClash)
        {
            // {"clashGuids": ["…", …]}
            tools.Register("show_clashes", args => OnModelThread(modelThread, () =>
            {
                var doc = Application.ActiveDocument;
                if (doc == null || doc.IsClear) return T("NoModelOpen", "No model is open in Navisworks.");
                // Blank and repeated GUIDs are dropped, so ["a","a",""] counts as one requested
                // clash; a missing or non-array argument gives an empty list.
                var guids = (args["clashGuids"] as JArray)?.Values<string>().Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().ToList() ?? new List<string>();
                var items = new ModelItemCollection();
                var found = 0;
                foreach (var guid in guids)
                {
                    var (item1, item2) = NavMethods.GetClashItemsByGuid(guid);
                    // A clash counts as found when either side resolves, and a missing side is
                    // simply not selected.
                    if (item1 == null && item2 == null) continue;
                    found++;
                    if (item1 != null) items.Add(item1);
                    if (item2 != null) items.Add(item2);
                }
                if (found == 0) return T("ClashesNotFound", "None of these clashes is in the open model.");
                doc.CurrentSelection.CopyFrom(items);
                doc.ActiveView.FocusOnCurrentSelection();
                // By this point that single GUID was found, because found is above zero.
                if (guids.Count == 1) captureViewedClash?.Invoke(guids[0]);
                return T("ClashesShown", "Selected and framed {0} of {1} clash(es) ({2} items) in the model.", found, guids.Count, items.Count);
            }));
        }
    }
}
