/*
 * Produces clash images and camera data inside Navisworks, through two routes. The COM route works
 * in two calls that must run in order: ApplyClashViewpoint adds a saved view named "temp-view" and
 * applies it, then ExportAppliedClashViewpoint renders the view through the "lcodpimage" plugin
 * and removes the last saved view. The .NET API routes (SaveClashImage, CaptureClashViewpointPng,
 * GetClashViewpoint) share one isolation pattern: hide everything off the clash items' ancestor
 * paths, paint item1 red and item2 green, set the camera, and render a 500x500 solid-wireframe
 * frame. BuildCameraFrom turns the viewpoint used into a NavCamera in meters. The static
 * _captureDiagBudget counter, set by ResetCaptureDiagnostics, decides which
 * CaptureClashViewpointPng calls also write diagnostic logs.
 */
namespace Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using Autodesk.Navisworks.Api;
    using Autodesk.Navisworks.Api.Clash;
    using Autodesk.Navisworks.Api.ComApi;
    using Autodesk.Navisworks.Api.DocumentParts;
    using Autodesk.Navisworks.Api.Interop.ComApi;
    using NLog;
    using Document = Autodesk.Navisworks.Api.Document;

    public static class ImageHelper
    {
        /// <summary>
        /// Shared logger for this class; some capture methods fetch the class logger again with
        /// GetCurrentClassLogger instead of using this field.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Number of upcoming CaptureClashViewpointPng calls that still write diagnostic logs.
        /// ResetCaptureDiagnostics sets it, and each call that finds it above zero decreases it by
        /// one, so zero or a negative value turns the logging off.
        /// </summary>
        private static int _captureDiagBudget;

        /// <summary>
        /// Finds the named clash test, then the named result inside it, and applies a copy of that
        /// result's suitable viewpoint as a new saved view. If no test or result matches, nothing
        /// is applied and no message is shown. The added view is expected to be removed later by
        /// ExportAppliedClashViewpoint.
        /// </summary>
        public static void ApplyClashViewpoint(string issueName, string clashTestName)
        {
            InwOpState10 state = ComApiBridge.State;
            InwOpClashElement clashElement = null;
            // Scans the COM plugins and stops at the first one whose ObjectName is
            // "nwOpClashElement"; the clash tests are reached only through that plugin.
            foreach (InwBase plugin in state.Plugins())
            {
                if (plugin.ObjectName == "nwOpClashElement")
                {
                    clashElement = (InwOpClashElement)plugin;
                    break;
                }
            }

            // Without the clash plugin there are no tests to search, so a localized message is
            // shown and the method returns before any options are touched.
            if (clashElement == null)
            {
                System.Windows.Forms.MessageBox.Show(LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_NoClashData"));
                return;
            }

            // Only the "export.image.format" property of the image plugin's option vector is
            // changed; every other option keeps its current value.
            InwOaPropertyVec options = state.GetIOPluginOptions("lcodpimage");

            foreach (InwOaProperty option in options.Properties())
            {
                switch (option.name)
                {
                    case "export.image.format":
                        option.value = "lcodpexpng";
                        break;
                }
            }

            try
            {

                // Both sides are lowered before comparing, so "Test A" matches "test a". A null
                // name throws here and ends up in the catch below.
                foreach (InwOclClashTest test in clashElement.Tests())
                {
                    if (test.name.ToLower() == clashTestName.ToLower())
                    {
                        foreach (InwOclTestResult testResult in test.results())
                        {
                            if(testResult.name.ToLower() == issueName.ToLower())
                            {
                                // The view object comes from the COM object factory so that it can
                                // be added to the document's saved views.
                                InwOpView inwOpView = (InwOpView)state.ObjectFactory(nwEObjectType.eObjectType_nwOpView);

                                inwOpView.name = "temp-view";
                                // Copy() gives the new view its own viewpoint object instead of
                                // sharing the one owned by the test result.
                                inwOpView.anonview.ViewPoint = (InwNvViewPoint)testResult.GetSuitableViewPoint().Copy();

                                state.SavedViews().Add(inwOpView);

                                // The last saved view is taken to be the one just added, and it is
                                // applied to the active view.
                                state.ApplyView((InwOpView)state.SavedViews().Last());


                                // Only the first result whose name matches is applied.
                                break;
                            }
                        }

                        // The search stops after the first matching test, even if none of its
                        // results matched issueName.
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the test search is inside this try, so an error during plugin lookup or
                // option setup reaches the caller instead of this handler.
                Logger.Error(ex, "Failed to export final clash image");
                System.Windows.MessageBox.Show(LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_UnexpectedError"), LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_Title"));
            }
        }

        /// <summary>
        /// Renders the currently applied view to Desktop\"New folder"\&lt;clashResultName&gt;.PNG
        /// through the COM image plugin, then removes the last saved view. It relies on
        /// ApplyClashViewpoint having run just before.
        /// </summary>
        public static void ExportAppliedClashViewpoint(string clashResultName)
        {
            InwOpState10 state = ComApiBridge.State;
            InwOpClashElement clashElement = null;
            // Same plugin lookup as in ApplyClashViewpoint. It is done here only to report missing
            // clash data before any export.
            foreach (InwBase plugin in state.Plugins())
            {
                if (plugin.ObjectName == "nwOpClashElement")
                {
                    clashElement = (InwOpClashElement)plugin;
                    break;
                }
            }

            if (clashElement == null)
            {
                System.Windows.Forms.MessageBox.Show(LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_NoClashData"));
                return;
            }

            // The PNG format is set on this vector, and the same vector is then handed to
            // DriveIOPlugin below.
            InwOaPropertyVec options = state.GetIOPluginOptions("lcodpimage");

            foreach (InwOaProperty option in options.Properties())
            {
                switch (option.name)
                {
                    case "export.image.format":
                        option.value = "lcodpexpng";
                        break;
                }
            }

            int exportedFiles = 0;
            try
            {
                // CreateDirectory does nothing if the folder already exists. clashResultName is
                // used as the file name unchanged, so a name with characters not allowed in paths
                // throws into the catch.
                string exportDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "New folder");
                Directory.CreateDirectory(exportDir);
                // DriveIOPlugin writes whatever the active view shows now, so the viewpoint must
                // already have been applied.
                state.DriveIOPlugin(
                    "lcodpimage",
                    System.IO.Path.Combine(exportDir, $"{clashResultName}" + ".PNG"),
                    options);

                // The temporary view that ApplyClashViewpoint added is removed, which assumes it
                // is still the last saved view.
                state.SavedViews().RemoveLast();
            }
            catch (Exception ex)
            {
                // If the export throws, RemoveLast is skipped and "temp-view" stays among the
                // saved views.
                Logger.Error(ex, "Failed to export final clash image");
                System.Windows.MessageBox.Show(LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_UnexpectedError"), LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_Title"));
            }

            exportedFiles++;
        }

        /// <summary>
        /// Isolates the clash's two items, paints them, renders a 500x500 image and writes it to
        /// Desktop\navexports\&lt;test name&gt;\&lt;result name&gt;.png. Hidden items are reset at
        /// the end, but the red and green permanent colours stay. On failure,
        /// RestoreModelAfterFailure clears both hiding and colours.
        /// </summary>
        public static void SaveClashImage(Document doc, ClashResult result, ClashTest test)
        {
            try
            {
                ModelItem item1 = result.Item1;
                ModelItem item2 = result.Item2;
                // Position matters: the first entry (Item1) is painted red and the second (Item2)
                // green further down.
                ModelItemCollection clashItems = new ModelItemCollection
                {
                    item1,
                    item2
                };

                doc.CurrentSelection.Clear();
                doc.CurrentSelection.CopyFrom(clashItems);
                // Focus happens before anything is hidden, so the camera frames both items within
                // the full model.
                doc.ActiveView.FocusOnCurrentSelection();

                // Hiding starts from a fully visible model, so leftovers from an earlier capture
                // do not change the sibling calculation.
                doc.Models.ResetAllHidden();

                ModelItemCollection modelItemsToHide = new ModelItemCollection();
                ModelItemCollection modelItemsToIgnore = new ModelItemCollection();

                // Collects the keep-set: each selected item together with all of its ancestors and
                // descendants.
                foreach (ModelItem itemToZoomTo in doc.CurrentSelection.SelectedItems)
                {
                    if (itemToZoomTo.AncestorsAndSelf != null)
                    {
                        modelItemsToIgnore.AddRange(itemToZoomTo.AncestorsAndSelf);
                    }

                    if (itemToZoomTo.Descendants != null)
                    {
                        modelItemsToIgnore.AddRange(itemToZoomTo.Descendants);
                    }
                }

                // Gathers every sibling at every level of the kept paths. Example: for tree R > A
                // > {B, C} plus R > D, with clash item B, the keep-set is {R, A, B}, and the
                // parents' children give {A, D, B, C}.
                foreach (ModelItem keptItem in modelItemsToIgnore)
                {
                    if (!ModelItem.ReferenceEquals(keptItem.Parent, null))
                    {
                        modelItemsToHide.AddRange(keptItem.Parent.Children);
                    }
                }

                // Removing the keep-set from the siblings leaves only branches off the paths; in
                // the example this leaves {C, D}.
                foreach (ModelItem itemToIgnore in modelItemsToIgnore)
                {
                    modelItemsToHide.Remove(itemToIgnore);
                }

                // Captured after focusing and before hiding, so it holds the camera that frames
                // the clash items.
                Viewpoint viewpoint = doc.CurrentViewpoint.Value;

                doc.Models.SetHidden(modelItemsToHide, true);
                // Also hides every direct child of each model root that is in neither set, such as
                // top-level branches of models that contain no clash item.
                doc.Models.SetHidden(doc.Models.SelectMany(c => c.RootItem.Children).Except(modelItemsToHide).Except(modelItemsToIgnore), true);

                doc.CurrentSelection.Clear();

                // The copy is taken from the viewpoint captured after focusing, so the render
                // settings are applied to the focused camera. LookFromFrontRightTop then reorients
                // the view.
                Viewpoint newViewpoint = viewpoint.CreateCopy();


                // Render style and lighting are changed on a copy, and the copy is then pushed
                // back through CopyFrom.
                newViewpoint.RenderStyle = ViewpointRenderStyle.SolidWireframe;
                newViewpoint.Lighting = ViewpointLighting.FullBright;

                // Clears colour overrides from earlier captures, so only this clash's two items
                // are coloured.
                doc.Models.ResetAllPermanentMaterials();
                doc.CurrentViewpoint.CopyFrom(newViewpoint);

                var red = Autodesk.Navisworks.Api.Color.Red;
                var green = Autodesk.Navisworks.Api.Color.Green;

                // ElementAtOrDefault returns null when the collection is shorter, so a missing
                // entry is skipped. Only the item itself is painted, not its descendants.
                if (!ModelItem.ReferenceEquals(clashItems.ElementAtOrDefault(0), null))
                {
                    doc.Models.OverridePermanentColor(new[] { clashItems.ElementAtOrDefault(0) }, red);
                }

                if (!ModelItem.ReferenceEquals(clashItems.ElementAtOrDefault(1), null))
                {
                    doc.Models.OverridePermanentColor(new[] { clashItems.ElementAtOrDefault(1) }, green);
                }

                // RequestDelayedRedraw asks for a repaint so that the hiding, colours and new
                // orientation show in the generated frame.
                doc.ActiveView.LookFromFrontRightTop();
                doc.ActiveView.RequestDelayedRedraw(ViewRedrawRequests.Default);

                // The 500x500 size and the solid-wireframe style are fixed; the last argument is
                // passed as false.
                Bitmap image = doc.ActiveView.GenerateImage(ImageGenerationStyle.SolidWireframe, 500, 500, false);

                // The trailing backslash lets the file name be joined by plain concatenation. The
                // test's display name becomes the folder and the result's display name the file.
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "navexports", test.DisplayName) + @"\";
                string filename = path + result.DisplayName + ".png";

                using (var memStream = new System.IO.MemoryStream())
                {
                    // CreateDirectory returns the directory's info, and the file is written only
                    // when that directory exists.
                    if (Directory.CreateDirectory(path).Exists)
                    {
                        // FileMode.Create overwrites an earlier image of the same clash.
                        using (var fileStream = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
                        {
                            // The bitmap is first encoded to PNG in memory, and those bytes are
                            // then copied into the file.
                            image.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                            var binImage = memStream.ToArray();

                            fileStream.Write(binImage, 0, binImage.Length);
                        }
                    }
                }

                // Unhides everything once the file is written; the colour overrides stay until
                // materials are reset.
                doc.Models.ResetAllHidden();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to capture clash image");
                RestoreModelAfterFailure(doc);
            }
        }

        /// <summary>
        /// Build <see cref="LorleVan.Shared.Models.NavCamera"/> from the given viewpoint.
        /// </summary>
        private static LorleVan.Shared.Models.NavCamera BuildCameraFrom(Document doc, Viewpoint focused)
        {
            // Any failure while reading the viewpoint or converting units returns null, so callers
            // get an image without a camera.
            try
            {
                // The converter is built from the document's units, so the eye position and the
                // orthographic extent come out in meters whatever units the model uses.
                var unit = new LorleVan.Shared.Helpers.UnitConverter(doc.Units);
                // World-space eye, converted to meters.
                double[] eye = unit.ToMetersPoint(focused.Position);

                // The four rotation components are passed unchanged to ClashCameraMath, which
                // derives the forward and up vectors.
                var r = focused.Rotation;
                double[] dir = LorleVan.Shared.Helpers.ClashCameraMath.ForwardFromQuaternion(r.A, r.B, r.C, r.D);
                double[] up = LorleVan.Shared.Helpers.ClashCameraMath.UpFromQuaternion(r.A, r.B, r.C, r.D);

                bool perspective = focused.Projection == ViewpointProjection.Perspective;
                var nav = new LorleVan.Shared.Models.NavCamera
                {
                    Eye = eye,
                    Direction = dir,
                    Up = up,
                    IsPerspective = perspective,
                };
                if (perspective)
                {
                    // A viewpoint without a focal distance passes 0, and ClashCameraMath combines
                    // it with HeightField to give the vertical field of view.
                    double focal = focused.HasFocalDistance ? focused.FocalDistance : 0;
                    nav.FieldOfViewDeg = LorleVan.Shared.Helpers.ClashCameraMath.VerticalFovDegrees(focused.HeightField, focal);
                }
                else
                {
                    // Orthographic: HeightField is the visible vertical extent
                    // in world units; convert to meters.
                    nav.ViewToWorldScale = unit.ToMeters(focused.HeightField);
                }
                return nav;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// PRIMARY capture path. Drives the Navisworks NATIVE UI - select the
        /// clash via <see cref="LorleVan.Shared.Navisworks.NavMethods.SetViewPoint"/>
        /// (the same call the pin-point "double-click" action uses), letting
        /// NAVISWORKS itself choose and apply the viewpoint, then grab the
        /// active view and copy ITS OWN current viewpoint for the camera.
        /// </summary>
        public static byte[] CaptureClashViewpointViaNativeView(Document doc, string clashGuid, out LorleVan.Shared.Models.NavCamera camera,
            ModelItem item1 = null, ModelItem item2 = null)
        {
            // Clearing camera first means every early return leaves it null. A null document or an
            // empty GUID returns null without touching the view.
            camera = null;
            if (doc == null || string.IsNullOrEmpty(clashGuid)) return null;
            try
            {
                // 1. Let Navisworks select the clash and apply its own viewpoint.
                LorleVan.Shared.Navisworks.NavMethods.SetViewPoint(clashGuid, false);

                // Pumping messages before and after a 150 ms pause gives the UI time to apply the
                // viewpoint chosen by SetViewPoint before it is read back. The pause blocks the
                // calling thread, and errors from DoEvents are ignored.
                try { System.Windows.Forms.Application.DoEvents(); } catch { }

                System.Threading.Thread.Sleep(150);
                
                try { System.Windows.Forms.Application.DoEvents(); } catch { }

                // 2. Read back the camera Navisworks itself is now using.
                camera = BuildCameraFrom(doc, doc.CurrentViewpoint.Value.CreateCopy());

                // 3. Grab the frame.
                System.Drawing.Bitmap image = doc.ActiveView.GenerateImage(ImageGenerationStyle.SolidWireframe, 500, 500, false);
                // camera has already been set at this point, so a null image still leaves the out
                // value filled.
                if (image == null) return null;
                // Both the bitmap and the stream are disposed once the PNG bytes are copied out.
                using (image)
                using (var ms = new System.IO.MemoryStream())
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                // If the failure happens after step 2, camera keeps the value it was given there,
                // while null is returned for the image.
                NLog.LogManager.GetCurrentClassLogger().Warn(ex,
                    "Native-view capture failed for clash {Guid}; caller falls back", clashGuid);
                return null;
            }
        }

        /// <summary>
        /// Produces PNG bytes of the isolated, painted clash and the NavCamera that matches the
        /// rendered frame. The order matters: reset hiding, optionally align natively, reset
        /// materials, select and isolate, paint, orient and focus, read the camera, clear the
        /// selection, repaint in the temporary tier, then render. It returns null if the document
        /// is null, both items are null, no image is produced, or any step throws.
        /// </summary>
        public static byte[] CaptureClashViewpointPng(Document doc,
            ModelItem item1, ModelItem item2, out LorleVan.Shared.Models.NavCamera camera,
            string clashGuid = null)
        {
            camera = null;
            if (doc == null) return null;
            try
            {
                var clashItems = new ModelItemCollection();
                if (item1 != null) clashItems.Add(item1);
                if (item2 != null) clashItems.Add(item2);
                // Null items are left out, so a single surviving item is painted red and no item
                // is painted green.
                if (clashItems.Count == 0) return null;

                // Each call made while the budget is positive uses up one unit; the same flag then
                // controls every diagnostic log in this call.
                bool diag = _captureDiagBudget > 0;
                if (diag)
                {
                    _captureDiagBudget--;
                    LogCaptureItemDiag("Item1", item1);
                    LogCaptureItemDiag("Item2", item2);
                }

                // Ends any native highlight left from an earlier capture; failures are ignored so
                // that capture goes on.
                try { LorleVan.Shared.Navisworks.NavMethods.EndClashNativeHighlight(); } catch { }

                // Reset hidden state before painting models.
                doc.Models.ResetAllHidden();

                // When a GUID is given, a native highlight is tried. Its result is only logged,
                // and the capture continues either way.
                if (!string.IsNullOrEmpty(clashGuid))
                {
                    bool aligned = false;
                    try { aligned = LorleVan.Shared.Navisworks.NavMethods.TryHighlightClashNative(clashGuid); }
                    catch (Exception ex) { NLog.LogManager.GetCurrentClassLogger().Debug(ex, "Native highlight align failed"); }
                    if (diag) NLog.LogManager.GetCurrentClassLogger().Info("CaptureDiag: native align applied={Applied}", aligned);
                }

                // Reset materials after native alignment, before painting.
                doc.Models.ResetAllPermanentMaterials();
                // Temporary colours are cleared as well as permanent ones; an error in this reset
                // alone is ignored.
                try { doc.Models.ResetAllTemporaryMaterials(); } catch { }

                doc.CurrentSelection.Clear();
                // The selection is what FocusOnCurrentSelection frames further down.
                doc.CurrentSelection.CopyFrom(clashItems);

                var modelItemsToHide = new ModelItemCollection();
                var modelItemsToIgnore = new ModelItemCollection();
                // Same sibling-hiding isolation as SaveClashImage, but it walks clashItems
                // directly, which already has the null items removed.
                foreach (ModelItem itemToZoomTo in clashItems)
                {
                    if (itemToZoomTo.AncestorsAndSelf != null) modelItemsToIgnore.AddRange(itemToZoomTo.AncestorsAndSelf);
                    if (itemToZoomTo.Descendants != null) modelItemsToIgnore.AddRange(itemToZoomTo.Descendants);
                }
                foreach (ModelItem keptItem in modelItemsToIgnore)
                    if (!ModelItem.ReferenceEquals(keptItem.Parent, null)) modelItemsToHide.AddRange(keptItem.Parent.Children);
                foreach (ModelItem itemToIgnore in modelItemsToIgnore) modelItemsToHide.Remove(itemToIgnore);

                doc.Models.SetHidden(modelItemsToHide, true);
                doc.Models.SetHidden(
                    doc.Models.SelectMany(c => c.RootItem.Children).Except(modelItemsToHide).Except(modelItemsToIgnore),
                    true);

                var red = Autodesk.Navisworks.Api.Color.Red;
                var green = Autodesk.Navisworks.Api.Color.Green;

                var firstClashItem = clashItems.ElementAtOrDefault(0);
                var secondClashItem = clashItems.ElementAtOrDefault(1);
                if (!ModelItem.ReferenceEquals(firstClashItem, null))
                    doc.Models.OverridePermanentColor(firstClashItem.DescendantsAndSelf, red);
                if (!ModelItem.ReferenceEquals(secondClashItem, null))
                    doc.Models.OverridePermanentColor(secondClashItem.DescendantsAndSelf, green);

                if (diag)
                {
                    try
                    {
                        var i1 = clashItems.ElementAtOrDefault(0);
                        var i2 = clashItems.ElementAtOrDefault(1);
                        // Logs whether each item or any of its ancestors is still hidden after
                        // isolation, together with how many siblings were hidden.
                        Logger.Info("CaptureDiag paint: item1 hidden={H1} (anyAncestorHidden={A1}), item2 hidden={H2} (anyAncestorHidden={A2}), siblingsToHide={SibCount}",
                            i1?.IsHidden,
                            i1 == null ? (object)null : i1.Ancestors.Any(a => a.IsHidden),
                            i2?.IsHidden,
                            i2 == null ? (object)null : i2.Ancestors.Any(a => a.IsHidden),
                            modelItemsToHide.Count);
                    }
                    catch (Exception ex) { Logger.Debug(ex, "CaptureDiag paint-state failed"); }
                }

                // Apply the viewpoint after painting.
                doc.ActiveView.LookFromFrontRightTop();
                // The view is oriented first and then framed, so the focus step fits the selection
                // from the front-right-top direction.
                doc.ActiveView.FocusOnCurrentSelection();

                // Capture the camera once the final view is established.
                var newViewpoint = doc.CurrentViewpoint.Value.CreateCopy();
                // The same copy is applied to the view and turned into the camera, so the returned
                // camera matches the frame that gets rendered.
                newViewpoint.Lighting = ViewpointLighting.FullBright;
                doc.CurrentViewpoint.CopyFrom(newViewpoint);
                camera = BuildCameraFrom(doc, newViewpoint);

                // Clear the selection before taking the image.
                doc.CurrentSelection.Clear();
                // After the selection is cleared, the items are painted again in the temporary
                // tier on top of the permanent colours; failures there are only logged.
                try { doc.Models.ResetAllTemporaryMaterials(); } catch (Exception ex) { if (diag) Logger.Info("CaptureDiag: temp-material reset threw: {Msg}", ex.Message); }
                try
                {
                    if (!ModelItem.ReferenceEquals(firstClashItem, null))
                        doc.Models.OverrideTemporaryColor(firstClashItem.DescendantsAndSelf, red);
                    if (!ModelItem.ReferenceEquals(secondClashItem, null))
                        doc.Models.OverrideTemporaryColor(secondClashItem.DescendantsAndSelf, green);
                }
                catch (Exception ex) { Logger.Debug(ex, "Temporary-tier paint failed"); }

                // image
                doc.ActiveView.RequestDelayedRedraw(ViewRedrawRequests.Default);
                // A null image returns null before the hidden state is reset.
                Bitmap image = doc.ActiveView.GenerateImage(ImageGenerationStyle.SolidWireframe, 500, 500, false);
                if (image == null) return null;
                byte[] png;
                using (var ms = new System.IO.MemoryStream())
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    png = ms.ToArray();
                }

                // Hidden items are reset only here, after a successful encode. The colours stay,
                // and the catch below only logs.
                doc.Models.ResetAllHidden();
                return png;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Clash image capture failed");
                return null;
            }
        }

        /// <summary>
        /// Runs the same select, focus, isolate and paint sequence as SaveClashImage without
        /// producing an image. It returns a copy of the viewpoint taken after focusing, with
        /// full-bright lighting.
        /// </summary>
        public static Viewpoint GetClashViewpoint(Document doc, ClashResult result, ClashTest test)
        {
            // A new, default Viewpoint is returned if a failure happens before the copy is made
            // further down.
            Viewpoint view = new Viewpoint();
            try
            {
                ModelItem item1 = result.Item1;
                ModelItem item2 = result.Item2;
                ModelItemCollection clashItems = new ModelItemCollection
                {
                    item1,
                    item2
                };

                doc.CurrentSelection.Clear();
                doc.CurrentSelection.CopyFrom(clashItems);
                doc.ActiveView.FocusOnCurrentSelection();

                doc.Models.ResetAllHidden();

                ModelItemCollection modelItemsToHide = new ModelItemCollection();
                ModelItemCollection modelItemsToIgnore = new ModelItemCollection();

                foreach (ModelItem itemToZoomTo in doc.CurrentSelection.SelectedItems)
                {
                    if (itemToZoomTo.AncestorsAndSelf != null)
                    {
                        modelItemsToIgnore.AddRange(itemToZoomTo.AncestorsAndSelf);
                    }

                    if (itemToZoomTo.Descendants != null)
                    {
                        modelItemsToIgnore.AddRange(itemToZoomTo.Descendants);
                    }
                }

                foreach (ModelItem keptItem in modelItemsToIgnore)
                {
                    if (!ModelItem.ReferenceEquals(keptItem.Parent, null))
                    {
                        modelItemsToHide.AddRange(keptItem.Parent.Children);
                    }
                }

                foreach (ModelItem itemToIgnore in modelItemsToIgnore)
                {
                    modelItemsToHide.Remove(itemToIgnore);
                }

                Viewpoint viewpoint = doc.CurrentViewpoint.Value;

                doc.Models.SetHidden(modelItemsToHide, true);
                doc.Models.SetHidden(doc.Models.SelectMany(c => c.RootItem.Children).Except(modelItemsToHide).Except(modelItemsToIgnore), true);

                doc.CurrentSelection.Clear();

                // The returned viewpoint is the one captured after focusing, with full-bright
                // lighting, and not the final oriented view.
                view = viewpoint.CreateCopy();
                view.Lighting = ViewpointLighting.FullBright;

                doc.Models.ResetAllPermanentMaterials();
                // Applying the full-bright copy here means the view shows the same lighting as the
                // viewpoint returned to the caller.
                doc.CurrentViewpoint.CopyFrom(view);

                var red = Autodesk.Navisworks.Api.Color.Red;
                var green = Autodesk.Navisworks.Api.Color.Green;

                if (!ModelItem.ReferenceEquals(clashItems.ElementAtOrDefault(0), null))
                {
                    doc.Models.OverridePermanentColor(new[] { clashItems.ElementAtOrDefault(0) }, red);
                }

                if (!ModelItem.ReferenceEquals(clashItems.ElementAtOrDefault(1), null))
                {
                    doc.Models.OverridePermanentColor(new[] { clashItems.ElementAtOrDefault(1) }, green);
                }

                // The view is reoriented after the copy was taken, so the returned viewpoint does
                // not include this orientation.
                doc.ActiveView.LookFromFrontRightTop();
                doc.ActiveView.RequestDelayedRedraw(ViewRedrawRequests.Default);



                // Unhides the model before returning; the red and green colours stay applied.
                doc.Models.ResetAllHidden();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to prepare clash viewpoint");
                RestoreModelAfterFailure(doc);
            }

            return view;
        }

        /// <summary>
        /// Shows every item again and drops the clash colours after a capture failed part-way.
        /// </summary>
        private static void RestoreModelAfterFailure(Document doc)
        {
            // Both resets are skipped when doc is null. A failure here is logged only at Debug
            // level, so it does not replace the error that caused the restore.
            try
            {
                doc?.Models.ResetAllHidden();
                doc?.Models.ResetAllPermanentMaterials();
            }
            catch (Exception resetEx)
            {
                Logger.Debug(resetEx, "Failed to restore model state after a failed capture");
            }
        }
        /// <summary>
        /// Enables capture diagnostics logging for the next
        /// <paramref name="clashesToLog"/> clashes.
        /// </summary>
        public static void ResetCaptureDiagnostics(int clashesToLog = 6)
        {
            // The default of 6 logs diagnostics for the next six CaptureClashViewpointPng calls;
            // zero or a negative value turns them off at once.
            _captureDiagBudget = clashesToLog;
        }

        /// <summary>
        /// Logs the item's name, class, geometry flag, first object ancestor
        /// and its full ancestor chain.
        /// </summary>
        private static void LogCaptureItemDiag(string label, ModelItem item)
        {
            // Each lookup has its own guard, so one failing property still lets the rest be
            // logged.
            try
            {
                if (item == null) { Logger.Info("CaptureDiag {Label}: item is NULL", label); return; }

                // Full ancestor chain root->item so we see exactly how deep the
                // real object sits rather than only the first few levels.
                string chain;
                try
                {
                    // Reverse puts the root first. An unnamed node is shown by its class, for
                    // example "Model > (unnamed:Group) > Pipe".
                    chain = string.Join(" > ", item.AncestorsAndSelf
                        .Reverse()
                        .Select(a => string.IsNullOrEmpty(a.DisplayName)
                            ? ("(unnamed:" + a.ClassDisplayName + ")") : a.DisplayName));
                }
                catch { chain = "(chain unavailable)"; }

                ModelItem firstObj = null;
                // If the ancestor lookup fails, firstObj stays null and the log shows "(null)".
                try { firstObj = item.FindFirstObjectAncestor(); } catch { }

                Logger.Info("CaptureDiag {Label}: name='{Name}' class='{Class}' hasGeom={HasGeom} firstObjAncestor='{FirstObj}' chain: {Chain}",
                    label, item.DisplayName, item.ClassDisplayName, item.HasGeometry,
                    firstObj == null ? "(null)" : firstObj.DisplayName, chain);
            }
            catch (Exception ex) { Logger.Debug(ex, "CaptureDiag failed for {Label}", label); }
        }

    }
}
