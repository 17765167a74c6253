using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using static Autodesk.Navisworks.Api.Interop.LcClClashResultHighlighter;
using System.Runtime.InteropServices;
using System.IO;
using Telerik.Windows.Controls;
using LorleVan.Shared.Windows;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using NLog;

namespace LorleVan.Shared.Navisworks
{
	/// <summary>
	/// Provides helper methods for working with Autodesk Navisworks, including model item discovery,
	/// category/property extraction, clash handling, and selection management. This class exposes
	/// utilities to query Navisworks documents, retrieve category and property metadata, analyze
	/// clash tests, and perform basic selection and filtering operations.
	/// </summary>
	public static class NavMethods
	{
		private class CategoryPropertyValueComparer : IEqualityComparer<CategoryPropertyValue>
		{
			public bool Equals(CategoryPropertyValue x, CategoryPropertyValue y)
			{
				// Null never equals anything, including another null. GetHashCode for null is 0
				// only so the set can store it.
				if (x == null || y == null)
					return false;
				return x.Equals(y);
			}

			public int GetHashCode(CategoryPropertyValue obj)
			{
				if (obj == null) return 0;
				return obj.GetHashCode();
			}
		}

		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		// Session-scoped caches for discovery scans, keyed by document.
		private static Dictionary<string, Dictionary<string, List<string>>> _availablePropertiesCache = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);
		private static Dictionary<string, List<string>> _uniqueValuesCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Returns the active document name when cached discovery results exist for it,
		/// or null when no cached discovery result exists for the current active document.
		/// </summary>
		public static string GetCachedPropertiesDocumentName()
		{
			try
			{
				var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
				if (doc == null || doc.IsClear || string.IsNullOrWhiteSpace(doc.FileName))
					return null;

				string key = AvailablePropertiesDocumentKey(doc);
				// The cache is keyed by fingerprint, so replacing a model file on disk makes this
				// return null until the document is scanned again.
				return _availablePropertiesCache.ContainsKey(key) ? doc.FileName : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns true when discovery results exist for the active document.
		/// </summary>
		public static bool HasCachedProperties()
		{
			return GetCachedPropertiesDocumentName() != null;
		}

		/// <summary>
		/// Clear all cached discovery data.
		/// </summary>
		public static void ClearAvailablePropertiesCache()
		{
			_availablePropertiesCache.Clear();
			_uniqueValuesCache.Clear();
		}

		/// <summary>
		/// Clear cached data that belongs to one Navisworks document.
		/// </summary>
		public static void ClearAvailablePropertiesCache(string documentFileName)
		{
			if (!string.IsNullOrWhiteSpace(documentFileName))
			{
				// Removes keys that equal the name or start with the name plus "|", which matches
				// every fingerprinted key built for this document.
				foreach (var key in _availablePropertiesCache.Keys
					.Where(k => string.Equals(k, documentFileName, StringComparison.OrdinalIgnoreCase) ||
								k.StartsWith(documentFileName + "|", StringComparison.OrdinalIgnoreCase))
					.ToList())
				{
					_availablePropertiesCache.Remove(key);
				}
			}
			// This runs even when documentFileName is null or blank. A null name gives the prefix
			// "|", and only keys that begin with "|" match it.
			string prefix = documentFileName + "|";
			foreach (var key in _uniqueValuesCache.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
			{
				_uniqueValuesCache.Remove(key);
			}
		}

		/// <summary>
		/// Include model path, length and last-write time because Navisworks can keep the same
		/// logical document name after a referenced file is replaced on disk.
		/// </summary>
		private static string AvailablePropertiesDocumentKey(Autodesk.Navisworks.Api.Document doc)
		{
			var source = doc?.FileName ?? string.Empty;
			var fingerprints = new List<string>();
			try
			{
				foreach (Autodesk.Navisworks.Api.Model model in doc.Models)
				{
					string path = null;
					try { path = model?.FileName ?? model?.SourceFileName; } catch { }
					long length = 0;
					long writeTicks = 0;
					try
					{
						if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
						{
							var info = new FileInfo(path);
							length = info.Length;
							writeTicks = info.LastWriteTimeUtc.Ticks;
						}
					}
					catch { }
					fingerprints.Add((path ?? string.Empty) + ":" + length.ToString() + ":" + writeTicks.ToString());
				}
			}
			catch { }
			// The key is the document name, then "|", then one "path:length:ticks" entry per model
			// joined by ";" and sorted, so model order does not change the key. A model whose file
			// is missing or unreadable still adds an entry with length and ticks of 0.
			return source + "|" + string.Join(";", fingerprints.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Recursively walks up the ModelItem parent chain to find the first item that has a non-empty SourceFileName.
		/// Navisworks only guarantees Model is available at root-child level; deeper Geometry/Solid/Mesh children
		/// often return null Model, so this helper is always the correct call rather than direct property access.
		/// </summary>
		public static string GetSourceFileNameRecursive(ModelItem item)
		{
			if (item == null) return string.Empty;

			try
			{
				// Model is checked first, and the parent chain is walked only when this item gives
				// no non-empty source name. Exceptions count as "not found" at each step.
				if (item.Model != null && !string.IsNullOrWhiteSpace(item.Model.SourceFileName))
					return item.Model.SourceFileName;
			}
			catch (Exception) { }

			// Walk up the parent chain only if this item didn't have one.
			try
			{
				if (item.Parent != null)
					return GetSourceFileNameRecursive(item.Parent);
			}
			catch (Exception) { }

			return string.Empty;
		}

		/// <summary>
		/// Walks up the ModelItem parent chain and returns the root-level ModelItem, the item whose
		/// Model property is non-null (i.e. a direct child of Document.Models.RootItems). This is the
		/// correct object to pass to Document.Models.SetHidden for a whole-model toggle.
		///
		/// Why this helper exists: Navisworks only populates ModelItem.Model at the root-child level.
		/// Grid/Level/Line/group intermediate items in a real IFC tree return Model == null, and any
		/// code that reads item.Model directly will skip those items.
		/// </summary>
		public static ModelItem GetModelRootNode(ModelItem item)
		{
			ModelItem current = item;
			while (current != null)
			{
				try
				{
					// Returns the first ancestor, or the item itself, whose Model is non-null.
					// Returns null if a Parent read throws or the chain ends.
					if (current.Model != null)
						return current;
				}
				catch (Exception) { }
				try
				{
					current = current.Parent;
				}
				catch (Exception)
				{
					break;
				}
			}
			return null;
		}

		/// <summary>
		/// Unified method to get all model item categories.
		/// </summary>
        public static List<CategoryPropertyValue> GetAllModelItemCategories(
			string customCategoryProperty = null,
			IxlaZo.Shared.Models.PropertyMappingConfig propertyMappingConfig = null,
			string disciplineCategory = null,
			string disciplineProperty = null)
        {
			// Helper function to create a unique signature for a ModelItem
			// GUIDs can be null/empty; such an item has no signature, as its name and child count
			// can be shared by other items
			string GetItemSignature(ModelItem item)
			{
				string guidString = item.InstanceGuid.ToString();
				if (string.IsNullOrEmpty(guidString) || guidString == Guid.Empty.ToString())
				{
					return null;
				}
				return guidString;
			}

            try
            {
                Autodesk.Navisworks.Api.Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (document == null || document.IsClear)
                {
                    System.Windows.Forms.MessageBox.Show(LocalizationHelper.GetString("Error_NoActiveDocument"), LocalizationHelper.GetString("Error_Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return new List<CategoryPropertyValue>();
                }

                var uniqueCategories = new HashSet<CategoryPropertyValue>(new CategoryPropertyValueComparer());
				var processed = new HashSet<string>();
                var stack = new Stack<ModelItem>();

                // Collect all valid root items
                foreach (ModelItem root in document.Models.RootItems)
                {
                    if (root != null)
                        stack.Push(root);
                }

                // True when the document has at least one root item to scan
                bool HasModelItems = stack.Count > 0;

                // All stack items are processed without filtering during extraction;
                // filtering only happens on the final results.
                while (stack.Count > 0)
                {
                    ModelItem item = stack.Pop();
                    if (item == null) continue;

					// Items are deduplicated by InstanceGuid. A GUID-less item is always processed,
					// since the tree walk reaches each item once.
					string sig = GetItemSignature(item);
					if (sig != null && !processed.Add(sig))
						continue;

					// Extract properties from this item
					try
					{
						if (item.PropertyCategories != null)
						{
							// If specific category property is selected, filter by it
							if (!string.IsNullOrWhiteSpace(customCategoryProperty))
							{
								// Handle "All" case - extract all properties from all categories
								if (string.Equals(customCategoryProperty, "All", StringComparison.OrdinalIgnoreCase))
								{
									foreach (var category in item.PropertyCategories)
									{
										foreach (var property in category.Properties)
										{
											string value = property.Value?.IsDisplayString ?? false 
												? property.Value.ToDisplayString() 
												: property.Value?.ToString();
											
											if (!string.IsNullOrWhiteSpace(value))
											{
												uniqueCategories.Add(new CategoryPropertyValue
												{
													Category = category.DisplayName,
													Property = property.DisplayName,
													Value = value,
													Discipline = ExtractDisciplineFromItem(item, propertyMappingConfig, disciplineCategory, disciplineProperty)
												});
											}
										}
									}
								}
								else
								{
									// Match the property display name in any category
									foreach (var category in item.PropertyCategories)
									{
										foreach (var property in category.Properties)
										{
											if (string.Equals(property.DisplayName, customCategoryProperty, StringComparison.OrdinalIgnoreCase))
											{
												string value = property.Value?.IsDisplayString ?? false 
													? property.Value.ToDisplayString() 
													: property.Value?.ToString();
												
												if (!string.IsNullOrWhiteSpace(value))
												{
													uniqueCategories.Add(new CategoryPropertyValue
													{
														Category = category.DisplayName,
														Property = property.DisplayName,
														Value = value,
														Discipline = ExtractDisciplineFromItem(item, propertyMappingConfig, disciplineCategory, disciplineProperty)
													});
												}
											}
										}
									}
								}
							}
							else
							{
								// Default behavior: extract from element category properties
								string[] elementCategoryPropertyNames = PropertyNameHelper.GetPropertyNames(PropertyNameHelper.PropertyType.ElementCategory, null);
								string[] elementCategoryCategoryNames = PropertyNameHelper.GetCommonCategoryNames();

								// Extract element category properties
								foreach (var category in item.PropertyCategories)
								{
									if (elementCategoryCategoryNames.Any(name => string.Equals(category.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
									{
										foreach (var property in category.Properties)
										{
											// A property matches when its name is one of the
											// element-category names or is exactly IfcClass,
											// compared ignoring case.
											if (elementCategoryPropertyNames.Any(name => string.Equals(property.DisplayName, name, StringComparison.OrdinalIgnoreCase)) ||
												string.Equals(property.DisplayName, "IfcClass", StringComparison.OrdinalIgnoreCase))
											{
												string value = property.Value?.IsDisplayString ?? false 
													? property.Value.ToDisplayString() 
													: property.Value?.ToString();
												
												if (!string.IsNullOrWhiteSpace(value))
												{
													uniqueCategories.Add(new CategoryPropertyValue
													{
														Category = category.DisplayName,
														Property = property.DisplayName,
														Value = value,
														Discipline = ExtractDisciplineFromItem(item, propertyMappingConfig, disciplineCategory, disciplineProperty)
													});
												}
											}
										}
									}
								}
							}
						}
					}
					catch (Exception)
					{
						// Continue processing other items even if one fails
					}

					// Process children (even if parent had no property categories, children might have them)
					if (item.Children != null && item.Children.Count() > 0)
					{
						foreach (var child in item.Children)
						{
							if (child != null)
								stack.Push(child);
						}
					}
				}

				// If no results found and no custom property was requested, try fallback to SelectCategoryPropertyDialog
				if (uniqueCategories.Count == 0 && HasModelItems && string.IsNullOrWhiteSpace(customCategoryProperty))
				{
					// Try to get all available properties and show dialog
					var allAvailableProperties = GetAllAvailableProperties(document, false);
					if (allAvailableProperties != null && allAvailableProperties.Count > 0)
					{
						// Show SelectCategoryPropertyDialog as fallback
						var dialog = new SelectCategoryPropertyDialog(allAvailableProperties);
						bool? result = dialog.ShowDialog();
						
						if (result == true && !string.IsNullOrWhiteSpace(dialog.SelectedProperty))
						{
							// User selected a property, extract it
							return GetAllModelItemCategories(dialog.SelectedProperty);
						}
					}
				}

				// Filter out empty values, tagged values, dwg links, grids, levels and lines
				return uniqueCategories
					.Where(x => !string.IsNullOrWhiteSpace(x.Value))
					.Where(x => !x.Value.Contains("<"))
					.Where(x => !x.Value.Contains(">"))
					.Where(x => !x.Value.Contains(".dwg"))
					.Where(x => !x.Value.Equals("Grids", StringComparison.OrdinalIgnoreCase))
					.Where(x => !x.Value.Equals("Levels", StringComparison.OrdinalIgnoreCase))
					.Where(x => !x.Value.Equals("Lines", StringComparison.OrdinalIgnoreCase))
					.Where(x => !x.Value.Equals("Center Line", StringComparison.OrdinalIgnoreCase))
					.OrderBy(x => x.Category)
					.ThenBy(x => x.Property)
					.ThenBy(x => x.Value)
					.ToList();
            }
            catch (Exception)
            {
                // Return empty list if any error occurs
                return new List<CategoryPropertyValue>();
            }
        }

		/// <summary>
		/// Resolves the discipline of a ModelItem through the assignment context.
		/// </summary>
		private static string ExtractDisciplineFromItem(ModelItem item, IxlaZo.Shared.Models.PropertyMappingConfig config, string disciplineCategory = null, string disciplineProperty = null)
		{
			if (item == null)
				return null;
		
			// The config and discipline name arguments are ignored, and the discipline comes only
			// from the assignment context.
			return NavisworksAssignmentContext.Resolve(item).Discipline;
		}

		/// <summary>
		/// Retrieves all available property categories and their property names from the active Navisworks document.
		/// Scans all model items and extracts unique category names and property names from each item's PropertyCategories.
		/// This is used to populate the first selection dialog dropdowns.
		/// </summary>
		/// <param name="doc">The active Navisworks Document.</param>
		/// <returns>Dictionary where Key is Category Display Name, and Value is list of Property Display Names.</returns>
		private static Dictionary<string, List<string>> GetAllAvailableProperties(Autodesk.Navisworks.Api.Document doc, bool forceRefresh = false)
		{
			var categoryToProperties = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			bool scanCompleted = true;
			string documentCacheKey = null;
			Autodesk.Navisworks.Api.Progress progress = null;

			try
			{
				if (doc == null || doc.IsClear)
					return new Dictionary<string, List<string>>();

				documentCacheKey = AvailablePropertiesDocumentKey(doc);
				if (!forceRefresh &&
					!string.IsNullOrWhiteSpace(documentCacheKey) &&
					_availablePropertiesCache.TryGetValue(documentCacheKey, out var cached))
				{
					return cached;
				}

				try { progress = Autodesk.Navisworks.Api.Application.BeginProgress(LocalizationHelper.GetString("NavMethods_ScanningModelProperties")); } catch { }

				try
				{
					// Use a stack for depth-first traversal
					var stack = new Stack<ModelItem>();
					var processed = new HashSet<ModelItem>();
					int visitedCount = 0;
					// The estimate only scales the progress bar, e.g. 3 root items give 3000. It
					// is clamped to at least 1 so the division below never divides by zero, and
					// the bar stops at 100% once the count is passed.
					int estimatedMaxVisits = Math.Max(1, doc.Models.RootItems.Count() * 1000); // rough heuristic

					// Prefer direct references to published models. RootItems are leaves for
					// Facility/AGS-style files, whose descendants are not reachable from RootItems.
					var rootsToScan = ContextModelPublishService.EnumerateSourceModels(doc)
						.Select(source => source.Root)
						.Where(root => root != null)
						.ToList();
					// When no published source models are found, the scan falls back to the
					// document root items.
					if (rootsToScan.Count == 0)
						rootsToScan.AddRange(doc.Models.RootItems.Where(root => root != null));

					foreach (var root in rootsToScan)
					{
						stack.Push(root);
					}

					// Walk model-item graphs to discover available category/property names
					while (stack.Count > 0)
					{
						ModelItem item = stack.Pop();
						// The processed set holds ModelItem references. An item reachable through
						// two parents is read only once.
						if (item == null || !processed.Add(item))
							continue;

						visitedCount++;

						// Get all property categories for this item
						try
						{
							if (item.PropertyCategories != null)
							{
								foreach (var category in item.PropertyCategories)
								{
									string categoryDisplayName = category.DisplayName;
									if (string.IsNullOrWhiteSpace(categoryDisplayName))
										continue;

									if (!categoryToProperties.TryGetValue(categoryDisplayName, out var propertySet))
									{
										propertySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
										categoryToProperties[categoryDisplayName] = propertySet;
									}

									// Add all property display names for this category
									foreach (var property in category.Properties)
									{
										if (!string.IsNullOrWhiteSpace(property.DisplayName))
										{
											propertySet.Add(property.DisplayName);
										}
									}
								}
							}
						}
						catch (Exception)
						{
							// Continue processing other items even if one item's properties can't be read
						}

						// Push children to stack for continued traversal
						if (item.Children != null && item.Children.Count() > 0)
						{
							foreach (var child in item.Children)
							{
								if (child != null)
									stack.Push(child);
							}
						}

						// Update progress periodically
						if (visitedCount % 500 == 0)
						{
							double pct = Math.Min(1.0, (double)visitedCount / estimatedMaxVisits);
							progress?.Update(pct);
							if (progress != null && progress.IsCanceled)
							{
								scanCompleted = false;
								break;
							}
							System.Windows.Forms.Application.DoEvents();
						}
					}
				}
				finally
				{
					if (progress != null)
						Autodesk.Navisworks.Api.Application.EndProgress();
				}

				// Convert to Dictionary<string, List<string>> format with sorted property names
				var result = categoryToProperties.ToDictionary(
					kvp => kvp.Key,
					kvp => kvp.Value.OrderBy(p => p).ToList()
				);

				// The key is built a second time after the scan rather than reusing
				// documentCacheKey. If a model file changed on disk while the scan ran, the result
				// is stored under the newer fingerprint.
				string documentKey = AvailablePropertiesDocumentKey(doc);
				// Cancelled scans and empty results are not cached, so the next call scans again
				// instead of returning a partial or empty dictionary.
				if (scanCompleted && !string.IsNullOrWhiteSpace(documentKey) && result.Count > 0)
					_availablePropertiesCache[documentKey] = result;

				return result;
			}
			catch (Exception)
			{
				return new Dictionary<string, List<string>>();
			}
		}

		/// <summary>
		/// Public wrapper for GetAllAvailableProperties that uses the active document.
		/// </summary>
		/// <param name="forceRefresh">When true, re-scans even if a cached result exists.</param>
		public static Dictionary<string, List<string>> GetAllAvailablePropertiesForCategorySelection(bool forceRefresh = false)
		{
			try
			{
				Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
				if (doc == null || doc.IsClear)
					return new Dictionary<string, List<string>>();

				return GetAllAvailableProperties(doc, forceRefresh);
			}
			catch (Exception)
			{
				return new Dictionary<string, List<string>>();
			}
		}

		/// <summary>
		/// Retrieves lean lookup values for one category/property path across the model.
		/// Empty result means there are no values for that path; truncated means the source exceeds cap.
		/// </summary>
		public static List<string> GetUniquePropertyValues(string categoryDisplayName, string propertyDisplayName, int cap = 1000)
		{
			bool truncated;
			return GetUniquePropertyValues(categoryDisplayName, propertyDisplayName, out truncated, cap);
		}

		/// <summary>
		/// Retrieves lean lookup values for one category/property path across the model.
		/// Empty result means there are no values for that path; truncated means the source exceeds cap.
		/// </summary>
		public static List<string> GetUniquePropertyValues(string categoryDisplayName, string propertyDisplayName, out bool truncated, int cap = 1000, int maxVisited = 50000)
		{
			truncated = false;
			try
			{
				if (string.IsNullOrWhiteSpace(categoryDisplayName) || string.IsNullOrWhiteSpace(propertyDisplayName))
					return new List<string>();

                Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
				if (doc == null || doc.IsClear)
					return new List<string>();

				// Cap and maxVisited are part of the key, so the same path queried with different
				// limits is cached separately. The key starts with doc.FileName, not the
				// fingerprint, so ClearAvailablePropertiesCache(name) removes these entries by the
				// "name|" prefix.
				string normalizedCacheKey = string.Format(
					"{0}|{1}|{2}|{3}|{4}",
					doc.FileName,
					categoryDisplayName,
					propertyDisplayName,
					cap,
					maxVisited);

				if (_uniqueValuesCache.TryGetValue(normalizedCacheKey, out var cachedValues))
				{
					// A cached list was stored only when the visit cap was not hit, so on a cache
					// hit the list alone decides truncation: it is truncated when it holds cap
					// values.
					truncated = cachedValues.Count >= cap;
					return cachedValues;
				}

				var uniqueValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				var stack = new Stack<ModelItem>();
				foreach (ModelItem root in doc.Models.RootItems)
				{
					if (root != null)
						stack.Push(root);
				}

				int visited = 0;
				// The walk stops at cap distinct values or at maxVisited popped items, whichever
				// comes first. With the defaults that is 1000 values or 50000 items.
				while (stack.Count > 0 && uniqueValues.Count < cap && visited < maxVisited)
				{
					ModelItem item = stack.Pop();
					visited++;

					if (item?.PropertyCategories != null)
					{
						foreach (PropertyCategory category in item.PropertyCategories)
						{
							if (!string.Equals(category.DisplayName, categoryDisplayName, StringComparison.OrdinalIgnoreCase))
								continue;

							foreach (DataProperty property in category.Properties)
							{
								if (!string.Equals(property.DisplayName, propertyDisplayName, StringComparison.OrdinalIgnoreCase))
									continue;

								string value = ClashConversionHelper.FormatPropertyValue(property.Value);
								if (!string.IsNullOrWhiteSpace(value))
									uniqueValues.Add(value);
							}
						}
					}

					if (item?.Children != null)
					{
						foreach (ModelItem child in item.Children)
						{
							if (child != null)
								stack.Push(child);
						}
					}
				}

				// The visit cap counts as truncation only when items were still waiting on the
				// stack. Those results are not cached, so a later call can try again.
				bool hiddenVisitCapReached = visited >= maxVisited && stack.Count > 0;
				truncated = uniqueValues.Count >= cap || hiddenVisitCapReached;
				var result = uniqueValues
					.OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
					.Take(cap)
					.ToList();

				// A document with no file name is never cached, because its key would start with
				// an empty name.
				if (!string.IsNullOrWhiteSpace(doc.FileName) && !hiddenVisitCapReached)
					_uniqueValuesCache[normalizedCacheKey] = result;

				return result;
			}
			catch (Exception)
			{
				return new List<string>();
			}
		}

        public static string GetSelectedClashTest()
        {
            LcClCurrentIssue currentIssue = LcClCurrentIssue.GetInstance((LcOpState)Autodesk.Navisworks.Api.Application.MainDocument.State);
            currentIssue.GetCurrentTest();
            SavedItem issue = currentIssue.GetCurrentIssueAsSavedItem();

            if (issue == null)
                return "";

            return issue.Guid.ToString();
        }

        public static (Dictionary<string, object>, ModelItemCollection, ModelItemCollection) GetClashModelItems(string clashGuid)
        {
            DocumentClash clash = Autodesk.Navisworks.Api.Application.ActiveDocument.GetClash();
            var testsData = clash.TestsData;

            var clashTestInfo = new Dictionary<string, object>();
            var combinedModelItems = new ModelItemCollection();
            var itemsA = new ModelItemCollection();
            var itemsB = new ModelItemCollection();

            foreach (ClashTest test in NavCompat.GetTests(testsData))
            {
                foreach (SavedItem item in test.Children)
                {
					if (item.IsGroup)
					{
						var group = item as ClashResultGroup;
						// Only one level of group is searched here, unlike FindClashResultByGuid,
						// which recurses through nested groups.
						foreach (ClashResult result in group.Children)
						{
							if (result.Guid.ToString() == clashGuid)
							{
								clashTestInfo = GetClashTestInfo(test, result);
								if (result.CompositeItem1 != null)
								{
									combinedModelItems.Add(result.CompositeItem1);
									itemsA.Add(result.CompositeItem1);
								}
								if (result.CompositeItem2 != null)
								{
									combinedModelItems.Add(result.CompositeItem2);
									itemsB.Add(result.CompositeItem2);
								}
								break;
							}
						}
					}
					else
					{
						var result = item as ClashResult;
						if (result.Guid.ToString() == clashGuid)
						{
							clashTestInfo = GetClashTestInfo(test, result);
							if (result.CompositeItem1 != null)
							{
								combinedModelItems.Add(result.CompositeItem1);
								itemsA.Add(result.CompositeItem1);
							}
							if (result.CompositeItem2 != null)
							{
								combinedModelItems.Add(result.CompositeItem2);
								itemsB.Add(result.CompositeItem2);
							}
							break;
						}
					}

					// The search stops once two items are found. A clash with only one composite
					// item keeps scanning later tests, even after its GUID has matched.
					if (combinedModelItems.Count == 2)
						break;
				}

                if (combinedModelItems.Count == 2)
                    break;
            }

            return (clashTestInfo, itemsA, itemsB);
        }

		#region Clash Properties Methods
		public static List<string> GetClashModelItemsCategory(
            ModelItem modelItem1, ModelItem modelItem2)
        {
            var categories = new List<string>();

            DataProperty FindCategoryProperty(ModelItem item)
            {
                if (item?.PropertyCategories == null)
                    return null;
                string[] elementCategoryPropertyNames = PropertyNameHelper.GetPropertyNames(PropertyNameHelper.PropertyType.ElementCategory, null);
                string[] elementCategoryCategoryNames = PropertyNameHelper.GetCommonCategoryNames();
                foreach (string categoryName in elementCategoryCategoryNames)
                {
                    foreach (string propertyName in elementCategoryPropertyNames)
                    {
                        DataProperty searchResult = item.PropertyCategories.FindPropertyByDisplayName(
                            categoryName,
                            propertyName
                        );
                        if (searchResult != null)
                            return searchResult;
                    }
                    DataProperty searchResult2 = item.PropertyCategories.FindPropertyByDisplayName(
                        categoryName,
                        "IfcClass"
                    );
                    if (searchResult2 != null)
                        return searchResult2;
                }
                return null;
            }

            if (modelItem1 != null)
            {
                var categoryProp1 = FindCategoryProperty(modelItem1);
                if (categoryProp1 != null)
                {
                    categories.Add(categoryProp1.Value.ToDisplayString());
                }
            }

            if (modelItem2 != null)
            {
                var categoryProp2 = FindCategoryProperty(modelItem2);
                if (categoryProp2 != null)
                {
                    categories.Add(categoryProp2.Value.ToDisplayString());
                }
            }

            return categories;
		}

		/// <summary>
		/// Extracts the class category/property values of the clashing items of the given clash tests.
		/// </summary>
		public static List<CategoryPropertyValue> GetClashResultItemsCategory(List<ClashTest> clashTests, string classProperty = null, 
			IxlaZo.Shared.Models.PropertyMappingConfig propertyMappingConfig = null, string classCategory = null,
			string disciplineCategory = null, string disciplineProperty = null)
		{
			if (clashTests == null || clashTests.Count == 0)
				return new List<CategoryPropertyValue>();

			NavisworksAssignmentContext.ValidateTests(clashTests);

			var uniqueCategories = new HashSet<CategoryPropertyValue>(new CategoryPropertyValueComparer());

			// Helper function to extract categories from a ClashResult item
			void ExtractCategoryProperties(ModelItem item)
			{
				if (item?.PropertyCategories == null)
					return;

				string discipline = NavisworksAssignmentContext.Resolve(item).Discipline;

				// The class value is read from the explicit class category (matched by display name)
				// and the property chosen from the combo.
				string classCategoryValue = null;
				string classCategoryCategory = null;
				string classCategoryProperty = null;
				// An item adds a value only when both classCategory and classProperty are set.
				// Otherwise the result stays empty.
				if (!string.IsNullOrWhiteSpace(classCategory) && !string.IsNullOrWhiteSpace(classProperty))
				{
					foreach (var category in item.PropertyCategories)
					{
						if (classCategoryValue != null)
							break;
						if (!string.Equals(category.DisplayName, classCategory, StringComparison.OrdinalIgnoreCase))
							continue;

						foreach (var property in category.Properties)
						{
							if (!string.Equals(property.DisplayName, classProperty, StringComparison.OrdinalIgnoreCase))
								continue;
							if (property.Value == null)
								break;

							// Only the first matching category and property are used. A null value
							// stops the search in that category without adding anything.
							classCategoryValue = property.Value.IsDisplayString
								? property.Value.ToDisplayString()
								: property.Value.ToString();
							classCategoryCategory = category.DisplayName;
							classCategoryProperty = property.DisplayName;
							break;
						}
					}

					// Add the class-category pair together with the item's discipline.
					if (!string.IsNullOrWhiteSpace(classCategoryValue))
					{
						uniqueCategories.Add(new CategoryPropertyValue
						{
							Category = classCategoryCategory,
							Property = classCategoryProperty,
							Value = classCategoryValue,
							Discipline = discipline
						});
					}
				}
			}

			Autodesk.Navisworks.Api.Progress progress = null;
			try { progress = Autodesk.Navisworks.Api.Application.BeginProgress(LocalizationHelper.GetString("NavMethods_ExtractingCategories")); } catch { }
			try
			{
				int processedTests = 0;
				int totalTests = clashTests.Count;
				int processedResults = 0;
				DateTime lastYield = DateTime.Now;

			foreach (var test in clashTests)
			{
				if (test == null) continue;

				// Cancel check and progress update per test
				if (progress != null && progress.IsCanceled) break;
				processedTests++;
				// Progress counts tests, not results, e.g. the 2nd of 4 tests reports 0.5. Tests
				// that are null are skipped and never counted.
				double pct = (double)processedTests / totalTests;
				progress?.Update(pct);

				foreach (var item in test.Children)
				{
					// Cancel check per result — lazy children collection may yield
					// thousands of items for very large clash sets
					if (progress != null && progress.IsCanceled) break;
					try
					{
						if (item.IsGroup)
						{
							var group = item as ClashResultGroup;
							if (group?.Children != null)
							{
								foreach (ClashResult result in group.Children)
								{
									// The null check is on Item1/Item2, but the properties are
									// read from CompositeItem1/CompositeItem2.
									if (result?.Item1 != null)
										ExtractCategoryProperties(result.CompositeItem1);
									if (result?.Item2 != null)
										ExtractCategoryProperties(result.CompositeItem2);

									// Yield periodically to keep UI responsive
									processedResults++;
									// UI events are pumped every 50 results, or when more than 500
									// ms have passed since the last yield.
									if (processedResults % 50 == 0 || (DateTime.Now - lastYield).TotalMilliseconds > 500)
									{
										System.Windows.Forms.Application.DoEvents();
										lastYield = DateTime.Now;
									}
								}
							}
						}
						else
						{
							var result = item as ClashResult;
							if (result != null)
							{
								if (result.Item1 != null)
									ExtractCategoryProperties(result.CompositeItem1);
								if (result.Item2 != null)
									ExtractCategoryProperties(result.CompositeItem2);

								// Yield periodically
								processedResults++;
								if (processedResults % 50 == 0 || (DateTime.Now - lastYield).TotalMilliseconds > 500)
								{
									System.Windows.Forms.Application.DoEvents();
									lastYield = DateTime.Now;
								}
							}
						}
					}
					catch (Exception)
					{
						// Continue processing other items even if one fails
					}
				}
			}
			}
			catch (Exception)
			{
				// Return what we have even if there's an error
			}
			finally
			{
				if (progress != null)
					Autodesk.Navisworks.Api.Application.EndProgress();
			}

			// Return as list - deduplicated using HashSet<CategoryPropertyValue>
			return uniqueCategories.ToList();
		}

		#endregion
		#region General Methods
		public static bool CheckNavDocExist()
        {
            bool navDocumentExists = false;

            if (Autodesk.Navisworks.Api.Application.ActiveDocument != null)
            {
                if (Autodesk.Navisworks.Api.Application.ActiveDocument.Models.Count() > 0)
                {
                    navDocumentExists = true;
                }
                else
                {
                    MessageBox.Show(LocalizationHelper.GetString("Error_NoModelsLoaded"), LocalizationHelper.GetString("Error_Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    navDocumentExists = false;
                }
            }
            else
            {
                MessageBox.Show(LocalizationHelper.GetString("Error_NoActiveDocument"), LocalizationHelper.GetString("Error_Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                navDocumentExists = false;
            }

            return navDocumentExists;
        }
        #endregion
        public static Dictionary<string, object> GetClashTestInfo(
            ClashTest clashTest,
            ClashResult clashResult
        )
        {
            // CheckNavDocExist can show a message box. When no document or model exists, this
            // method returns null instead of throwing.
            if (CheckNavDocExist())
            {
                if (clashTest == null)
                    throw new ArgumentNullException("clashTest");
                if (clashResult == null)
                    throw new ArgumentNullException("clashResult");

                var result = new Dictionary<string, object>
                {
                    // ClashTest properties
                    { "Test_Name", clashTest.DisplayName },
                    { "Test_Tolerance", clashTest.Tolerance },
                    { "Test_Status", clashTest.Status.ToString() },
                    { "Test_Type", clashTest.TestType.ToString() },
                    { "Test_LastRun", clashTest.LastRun },
                    { "Test_DocumentUnits", Autodesk.Navisworks.Api.Application.ActiveDocument.Units.ToString() },
                    // ClashResult properties
                    { "Clash_TestName", clashResult.DisplayName },
                    { "Clash_Status", clashResult.Status.ToString() },
                    { "Clash_Distance", clashResult.Distance },
                    // ModelItem details for each item in the clash
                    { "Clash_Item1_Name", clashResult.Item1?.DisplayName },
                    { "Clash_Item1_BoundingBox", clashResult.Item1?.BoundingBox()?.Min },

                    { "Clash_Item2_Name", clashResult.Item2?.DisplayName },
                    { "Clash_Item2_BoundingBox", clashResult.Item2?.BoundingBox()?.Min },
                };

                return result;
            }
            return null;
        }

		public static string GetPriorityLabel(int priority)
		{
			// Priorities 0 to 2 map to labels. Any other value, including negative ones, gives
			// "Unknown".
			switch (priority)
			{
				case 0: return "Low";
				case 1: return "Medium";
				case 2: return "High";
				default: return "Unknown";
			}
		}

		/// <summary>
		/// Highlights the clash by its GUID using Navisworks' native clash result highlighter.
		/// Returns true when a native highlight was applied; returns false when the GUID isn't
		/// found or the Autodesk API isn't available so the caller can fall back to the legacy
		/// color override (SetViewPoint grey/green/red temporary color path).
		/// </summary>
		public static bool TryHighlightClashNative(string clashGuid)
		{
			if (string.IsNullOrEmpty(clashGuid)) return false;
			try
			{
				Autodesk.Navisworks.Api.Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
				if (document == null) return false;

				// The cache lookup comes first. On a miss, every clash test is searched
				// recursively through nested groups.
				if (TryGetCachedClash(clashGuid, out ClashTest cachedTest, out SavedItem cachedClash))
				{
					LcClClashResultHighlighter highlighter = LcClClashResultHighlighter.GetInstance((LcOpState)Autodesk.Navisworks.Api.Application.MainDocument.State);
					// Any running highlight session is ended before a new one starts on the test.
					if (highlighter.IsResultHighlighting()) highlighter.EndResultHighlighting();
					highlighter.BeginResultHighlighting(cachedTest);
					highlighter.HighlightResult(cachedClash, cachedTest);
					return true;
				}

				DocumentClash clash = document.GetClash();
				var tests = clash.TestsData;
				foreach (ClashTest test in NavCompat.GetTests(tests))
				{
					foreach (SavedItem item in test.Children)
					{
						SavedItem clashResult = FindClashResultByGuid(item, clashGuid);
						if (clashResult == null) continue;
						// HighlightResult takes the test and the clash result as a SavedItem.
						LcClClashResultHighlighter highlighter =
							LcClClashResultHighlighter.GetInstance((LcOpState)Autodesk.Navisworks.Api.Application.MainDocument.State);
						if (highlighter.IsResultHighlighting())
							highlighter.EndResultHighlighting();
						highlighter.BeginResultHighlighting(test);
						highlighter.HighlightResult(clashResult, test);
						return true;
					}
				}
				Logger.Info("TryHighlightClashNative: no native ClashResult matched GUID {0}", clashGuid);
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "TryHighlightClashNative failed for GUID {0}; caller will fall back", clashGuid);
				// Clear any session the failed call may have left open so the fallback path actually runs.
				try { EndClashNativeHighlight(); } catch { }
			}
			return false;
		}

		/// <summary>
		/// Build a per-GUID index of all ClashResult leaves in the active document so single-clash
		/// lookups (highlight, items-by-guid) avoid a full scan per call.
		/// </summary>
		private static Dictionary<string, (ClashTest, SavedItem)> _clashLookupCache = null;

		public static void BuildClashLookupCache()
		{
			var newCache = new Dictionary<string, (ClashTest, SavedItem)>(StringComparer.OrdinalIgnoreCase);
			try
			{
				Autodesk.Navisworks.Api.Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
				if (document != null)
				{
					var tests = document.GetClash().TestsData;
					foreach (ClashTest test in NavCompat.GetTests(tests))
						CollectClashResultsForCache(test, test.Children, newCache);
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "BuildClashLookupCache failed; lookups fall back to full scans");
			}
			// The field is always replaced, even after a failure, so a partial build becomes the
			// cache. Lookups that miss it still fall back to a full scan.
			_clashLookupCache = newCache;
			Logger.Info("Clash lookup cache built: {Count} results", newCache.Count);
		}

		public static void ClearClashLookupCache()
		{
			// Setting the cache to null sends all lookups to full scans until
			// BuildClashLookupCache is called again.
			_clashLookupCache = null;
		}

		private static void CollectClashResultsForCache(ClashTest test, SavedItemCollection children, Dictionary<string, (ClashTest, SavedItem)> cache)
		{
			foreach (SavedItem item in children)
			{
				if (item.IsGroup)
				{
					var group = item as ClashResultGroup;
					if (group != null)
						CollectClashResultsForCache(test, group.Children, cache);
				}
				else
				{
					var result = item as ClashResult;
					if (result == null) continue;
					// Keys are GUID strings compared ignoring case. When a GUID appears twice, the
					// later result overwrites the earlier one.
					try { cache[result.Guid.ToString()] = (test, item); }
					catch { }
				}
			}
		}

		private static bool TryGetCachedClash(string clashGuid, out ClashTest test, out SavedItem result)
		{
			test = null;
			result = null;
			var cache = _clashLookupCache;
			if (cache == null || !cache.TryGetValue(clashGuid, out var tuple)) return false;
			try
			{
				// The cached entry is checked again against its GUID. If reading it throws, the
				// lookup is reported as a miss and the caller scans instead.
				if (tuple.Item2 is ClashResult cr && cr.Guid.ToString() == clashGuid)
				{
					test = tuple.Item1;
					result = tuple.Item2;
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Returns the two ModelItems (Item1, Item2) of a clash by GUID.
		/// Either item may be null when the clash references a non-geometric source.
		/// </summary>
		public static (ModelItem, ModelItem) GetClashItemsByGuid(string clashGuid)
		{
			if (!string.IsNullOrEmpty(clashGuid))
			{
				try
				{
					if (TryGetCachedClash(clashGuid, out ClashTest cachedTest, out SavedItem cachedSaved))
					{
						// Casting cannot fail here, because TryGetCachedClash returns true only
						// when the entry is a ClashResult.
						ClashResult cachedResult = (ClashResult)cachedSaved;
						return (cachedResult.Item1, cachedResult.Item2);
					}

					Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
					if (doc != null)
					{
						foreach (SavedItem test in NavCompat.GetTests(doc.GetClash().TestsData))
						{
							foreach (SavedItem child in ((ClashTest)test).Children)
							{
								if (FindClashResultByGuid(child, clashGuid) is ClashResult result)
									return (result.Item1, result.Item2);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Debug(ex, "GetClashItemsByGuid failed for {Guid}", clashGuid);
				}
			}
			return (null, null);
		}

		public static void EndClashNativeHighlight()
		{
			try
			{
				LcClClashResultHighlighter highlighter = LcClClashResultHighlighter.GetInstance(
					(LcOpState)Autodesk.Navisworks.Api.Application.MainDocument.State);
				if (highlighter.IsResultHighlighting())
					highlighter.EndResultHighlighting();
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "EndClashNativeHighlight failed");
			}
		}

		/// <summary>
		/// Reads the HideOther flag from Navisworks' singleton clash highlighter.
		/// True = active clash highlight hides geometry that does not touch the highlighted clash
		/// (the Navisworks "Hide" isolation mode). False = the "Dim" mode.
		/// </summary>
		public static bool GetIsolationHideOther()
		{
			try
			{
				return LcClClashResultHighlighter.GetInstance(
					(LcOpState)Autodesk.Navisworks.Api.Application.MainDocument.State)
					.DisplaySettings.HideOther;
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "GetIsolationHideOther failed; defaulting to dim");
				// A read failure returns the Dim mode.
				return false;
			}
		}

		/// <summary>
		/// Sets the HideOther / DimOther flags of the clash highlighter display settings;
		/// DimOther is always set to the opposite of HideOther.
		/// </summary>
		public static void SetIsolationHideOther(bool hideOther)
		{
			try
			{
				LcClClashDisplaySettings settings = LcClClashResultHighlighter.GetInstance(
					(LcOpState)Autodesk.Navisworks.Api.Application.MainDocument.State).DisplaySettings;
				settings.HideOther = hideOther;
				// DimOther is always the inverse of hideOther, so the two modes never turn on
				// together.
				settings.DimOther = !hideOther;
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "SetIsolationHideOther({0}) failed", hideOther);
			}
		}

		private static SavedItem FindClashResultByGuid(SavedItem item, string clashGuid)
		{
			if (item == null) return null;
			if (item.IsGroup)
			{
				if (item is ClashResultGroup group)
				{
					foreach (SavedItem child in group.Children)
					{
						SavedItem found = FindClashResultByGuid(child, clashGuid);
						if (found != null) return found;
					}
				}
				return null;
			}
			if (item is ClashResult cr)
			{
				// Comparison uses the exact Guid.ToString() text and is case-sensitive, unlike the
				// cache lookup.
				if (cr.Guid.ToString() == clashGuid) return cr;
			}
			return null;
		}

		public static Viewpoint SetViewPoint(string clashGuid, bool isGroup = false)
		{
			Viewpoint vp = new Viewpoint();
			try
			{
				// End any prior native clash highlight session so the temporary-color path lands cleanly.
				EndClashNativeHighlight();

				// Preferred path: native Autodesk Clash Highlighter. Falls back to the legacy
				// per-item temporary-color override list if the clash GUID isn't found.
				if (TryHighlightClashNative(clashGuid))
					return vp;

				// Legacy fallback: color the clash items red/green via temporary colors and
				// dim the rest in grey.
				Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
				doc.CurrentSelection.Clear();
				// Clear hidden items
				doc.Models.ResetAllHiddenToModelState();
				doc.Models.ResetAllHidden();
				// Clear all colors
				doc.Models.ResetAllPermanentMaterials();
				doc.Models.ResetAllTemporaryMaterials();

				DocumentClash clash = doc.GetClash();
				var tests = clash.TestsData;
				var clashItemsCombined = new ModelItemCollection();
				var clashItemsFirst = new ModelItemCollection();
				var clashItemsSecond = new ModelItemCollection();
				foreach (SavedItem item in NavCompat.GetTests(tests))
				{
					foreach (SavedItem testChild in ((ClashTest)item).Children)
					{
						if (testChild.IsGroup)
						{
							var group = testChild as ClashResultGroup;
							foreach (ClashResult clashResult in group.Children)
							{
								if (clashResult.Guid.ToString() == clashGuid)
								{
									if (clashResult.Item1 != null)
									{
										clashItemsCombined.Add(clashResult.Item1);
										clashItemsFirst.Add(clashResult.Item1);
										// Item2 is added to the second list here and again below,
										// so clashItemsSecond can hold it twice. Only
										// clashItemsCombined is used for coloring.
										clashItemsSecond.Add(clashResult.Item2);
									}

									if (clashResult.Item2 != null)
									{
										clashItemsCombined.Add(clashResult.Item2);
										clashItemsSecond.Add(clashResult.Item2);
									}

									break;
								}
							}
						}
						else
						{
							var clashResult = testChild as ClashResult;
							if (clashResult.Guid.ToString() == clashGuid)
							{
								if (clashResult.Item1 != null)
								{
									clashItemsCombined.Add(clashResult.Item1);
									clashItemsFirst.Add(clashResult.Item1);
									clashItemsSecond.Add(clashResult.Item2);
								}

								if (clashResult.Item2 != null)
								{
									clashItemsCombined.Add(clashResult.Item2);
									clashItemsSecond.Add(clashResult.Item2);
								}

								break;
							}
						}

						if (clashItemsCombined.Count == 2)
							break;
					}

					if (clashItemsCombined.Count == 2)
						break;
				}

				Viewpoint originalViewpoint = doc.CurrentViewpoint.Value;
				if (clashItemsCombined.Count > 0)
				{
					ModelItemCollection otherItems = new ModelItemCollection();
					otherItems.CopyFrom(clashItemsCombined);
					// otherItems becomes every document item except the clash items. It is hidden
					// and then unhidden below, and the net effect is only the temporary grey color
					// at 0.95 transparency.
					otherItems.Invert(doc);
					doc.Models.SetHidden(otherItems, true);

					// Select the two clashing items for focus
					doc.CurrentSelection.CopyFrom(clashItemsCombined);

					// Apply colors for the clashing items and others
					Color redColor = Color.Red;
					Color greenColor = Color.Green;
					Color midGreyColor = Color.FromByteRGB(169, 169, 169);

					doc.Models.SetHidden(otherItems, false);

					// The first item in the collection gets red and the second green. Both are
					// forced to zero transparency.
					if (!Autodesk.Navisworks.Api.NativeHandle.ReferenceEquals(clashItemsCombined.ElementAtOrDefault(0), null))
						doc.Models.OverrideTemporaryColor(new[] { clashItemsCombined.ElementAtOrDefault(0) }, redColor);
					if (!Autodesk.Navisworks.Api.NativeHandle.ReferenceEquals(clashItemsCombined.ElementAtOrDefault(1), null))
						doc.Models.OverrideTemporaryColor(new[] { clashItemsCombined.ElementAtOrDefault(1) }, greenColor);
			
					if(!Autodesk.Navisworks.Api.NativeHandle.ReferenceEquals(clashItemsCombined.ElementAtOrDefault(0), null))
						doc.Models.OverrideTemporaryTransparency(new[] { clashItemsCombined.ElementAtOrDefault(0) }, 0.0);
					if (!Autodesk.Navisworks.Api.NativeHandle.ReferenceEquals(clashItemsCombined.ElementAtOrDefault(1), null))
						doc.Models.OverrideTemporaryTransparency(new[] { clashItemsCombined.ElementAtOrDefault(1) }, 0.0);

					if (!Autodesk.Navisworks.Api.NativeHandle.ReferenceEquals(otherItems, null))
						doc.Models.OverrideTemporaryTransparency(otherItems, 0.95);
					if (!Autodesk.Navisworks.Api.NativeHandle.ReferenceEquals(otherItems, null))
						doc.Models.OverrideTemporaryColor(otherItems, midGreyColor);
				}

				// The viewpoint is copied and set to Shaded without changing the camera. The
				// returned copy reflects that shaded state.
				Viewpoint operative = originalViewpoint.CreateCopy();
				operative.RenderStyle = ViewpointRenderStyle.Shaded;
				doc.CurrentViewpoint.CopyFrom(operative);
				vp = doc.CurrentViewpoint.CreateCopy();
			}
			catch (AccessViolationException)
			{
			}
			catch (Exception)
			{
			}

			// Return the current viewpoint
			return vp;
		}

		/// <summary>
		/// Get the current document selected objects
		/// </summary>
		public static ModelItemCollection GetSelectedModelItems()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.CurrentSelection == null)
                return new ModelItemCollection(); // Return empty collection instead of null

            return doc.CurrentSelection.SelectedItems;
        }

        /// <summary>
        /// Get all properties of the selected Navisworks model items
        /// </summary>
        public static List<ElementProperty> GetModelItemProperties(ModelItemCollection modelItems)
        {
            List<ElementProperty> elementProperties = new List<ElementProperty>();

            foreach (ModelItem item in modelItems)
            {
                // When no extraction target is resolved, the item itself is used.
                var target = PropertyMappingManager.ResolveExtractionTarget(item) ?? item;
                elementProperties.Add(ClashConversionHelper.GetElementProperty(target));
            }

            return elementProperties;
        }
        
        public static void GetVisibleItemsPlugin()
        {
            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;

            if (document == null || document.IsClear)
            {
                MessageBox.Show(LocalizationHelper.GetString("Error_NoActiveDocument"), LocalizationHelper.GetString("Error_Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Autodesk.Navisworks.Api.View activeView = document.ActiveView;
            if (activeView == null)
            {
                MessageBox.Show(LocalizationHelper.GetString("Error_NoActiveView"), LocalizationHelper.GetString("Error_Title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Simple test: Get all model items and check IsHidden
            List<ModelItem> visibleItems = new List<ModelItem>();
            
            try
            {
                // Get all model items recursively from all root items
                visibleItems = document.Models.RootItems
                    .SelectMany(root => root.DescendantsAndSelf) // Flatten the tree recursively
                    .Where(item => item.HasGeometry && !item.IsHidden)
                    .ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(LocalizationHelper.GetString("Error_QueryingItems"), ex.Message), 
                    LocalizationHelper.GetString("Error_Title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Display results
            StringBuilder resultMessage = new StringBuilder();
            resultMessage.AppendLine(string.Format(LocalizationHelper.GetString("VisibleItems_Found"), visibleItems.Count));
            resultMessage.AppendLine();
            resultMessage.AppendLine(LocalizationHelper.GetString("VisibleItems_Note"));
            resultMessage.AppendLine(LocalizationHelper.GetString("VisibleItems_NoGeometricChecks"));
            resultMessage.AppendLine("  - " + LocalizationHelper.GetString("VisibleItems_CameraFrustum"));
            resultMessage.AppendLine("  - " + LocalizationHelper.GetString("VisibleItems_ClippingPlanes"));
            resultMessage.AppendLine("  - " + LocalizationHelper.GetString("VisibleItems_SectionBoxes"));
            resultMessage.AppendLine();
            
            if (visibleItems.Any())
            {
                resultMessage.AppendLine(LocalizationHelper.GetString("VisibleItems_FirstItems"));
                foreach (var item in visibleItems.Take(10))
                {
                    string name = !string.IsNullOrEmpty(item.DisplayName) ? item.DisplayName : item.ClassDisplayName;
                    resultMessage.AppendLine($"- {name}");
                }
            }
            else
            {
                resultMessage.AppendLine(LocalizationHelper.GetString("VisibleItems_NoItemsFound"));
            }

            // Show results to user
            MessageBox.Show(resultMessage.ToString(), LocalizationHelper.GetString("VisibleItems_ReportTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

		public static string GetNavDocTitle()
		{
			string docTitle = string.Empty;
			// Get the path of the currently open Navisworks file
			try
			{
				docTitle = Autodesk.Navisworks.Api.Application.MainDocument.Title;
				// The title read first is replaced, so the file name is always the result. An
				// empty string is returned only when reading throws.
				docTitle = Autodesk.Navisworks.Api.Application.MainDocument.FileName;
			}
			catch (Exception) { }

			return docTitle;
		}

		/// <summary>
		/// Alternative method that collects all visible (non-hidden) items from the active document.
		/// This method recursively traverses the model tree and collects all visible items.
		/// </summary>
		/// <returns>List of visible ModelItems</returns>
		public static List<ModelItem> GetVisibleItems()
		{
			List<ModelItem> visibleItems = new List<ModelItem>();

			try
			{
				// Get all root items from the document
				var rootItems = Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems;

				// Recursively collect all visible (non-hidden) items
				foreach (ModelItem rootItem in rootItems)
				{
					// A hidden item's whole subtree is skipped. The walk stops at the first item
					// with geometry, so its children are never added.
					if (!rootItem.IsHidden)
					{
						// Check if this item has geometry (is an actual model element)
						if (rootItem.HasGeometry)
						{
							visibleItems.Add(rootItem);
						}
						else
						{
							// Navigate into children
							CollectVisibleItems(visibleItems, rootItem);
						}
					}
				}
			}
			catch (Exception)
			{
				// If there's an error during collection, return what we have so far
				// This prevents the method from failing completely due to one problematic item
			}

			return visibleItems;
		}

		/// <summary>
		/// Recursively collects all visible items from a parent ModelItem and its children.
		/// </summary>
		/// <param name="visibleItems">List to store visible items</param>
		/// <param name="item">Current item to process</param>
		private static void CollectVisibleItems(List<ModelItem> visibleItems, ModelItem item)
		{
			foreach (ModelItem childItem in item.Children)
			{
				if (!childItem.IsHidden)
				{
					if (childItem.HasGeometry)
					{
						// This is an actual model element
						visibleItems.Add(childItem);
					}
					else
					{
						// Navigate into children
						CollectVisibleItems(visibleItems, childItem);
					}
				}
			}
		}
	}
}
