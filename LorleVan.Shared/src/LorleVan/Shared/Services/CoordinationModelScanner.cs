/*
 * Builds a distinct class/discipline inventory from the loaded Navisworks source models without
 * running clash tests. EnumerateSources groups the document's source models into
 * CoordinationScanSource records that hold a descriptor and their root items. Scan or ScanAsync
 * then walks every descendant of those roots, reads each item's class through the per-source
 * mapping and its source label and discipline through the saved assignments, and merges identical
 * tuples into counted entries. Items whose assignment cannot be resolved are tallied rather than
 * kept, and any tally aborts the scan. CoordinationScanIssue turns resolution diagnostics into the
 * text of those tallies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Services
{
    /// <summary>Formats a diagnostic set without ever inventing a missing discipline value.</summary>
    public static class CoordinationScanIssue
    {
        /// <summary>
        /// Joins one line per diagnostic into a single message; the optional assignment only adds
        /// the bound property's name to the label of each line.
        /// </summary>
        public static string Describe(
            IEnumerable<ModelSourceMappingDiagnostic> diagnostics,
            ModelSourceAssignment assignment = null)
        {
            // A null sequence and null entries are both skipped, so either one ends up in the
            // fallback message.
            var messages = (diagnostics ?? Enumerable.Empty<ModelSourceMappingDiagnostic>())
                .Where(diagnostic => diagnostic != null)
                .Select(diagnostic =>
                {
                    // Only source-label and discipline diagnostics look up a binding; any other
                    // field gets none, so it carries no property suffix.
                    ModelLabelBinding binding = diagnostic.Field == ModelAssignmentField.SourceLabel
                        ? assignment?.SourceLabelBinding
                        : diagnostic.Field == ModelAssignmentField.Discipline ? assignment?.DisciplineBinding : null;
                    // Lines are compared after formatting, so two diagnostics with the same field,
                    // property and message collapse into one.
                    return FieldName(diagnostic.Field) + PropertyName(binding) + ": " + diagnostic.Message;
                })
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // With no usable diagnostics, a generic blank-value message is returned rather than an
            // empty string.
            return messages.Count > 0
                ? string.Join("; ", messages)
                : "Source label or discipline is blank.";
        }

        /// <summary>
        /// Maps the field to a lowercase label; any field other than the two named ones is reported
        /// as "mapping".
        /// </summary>
        private static string FieldName(ModelAssignmentField field)
        {
            switch (field)
            {
                case ModelAssignmentField.Discipline: return "discipline";
                case ModelAssignmentField.SourceLabel: return "source label";
                default: return "mapping";
            }
        }

        /// <summary>
        /// Returns an empty string unless the binding reads a model property, so fixed-value
        /// bindings add nothing to the message.
        /// </summary>
        private static string PropertyName(ModelLabelBinding binding)
        {
            PropertyKey key = binding?.Mode == ModelLabelBindingMode.ModelProperty ? binding.Property : null;
            if (key == null) return string.Empty;

            // Display names are preferred, and internal names are used only when the display name
            // is blank.
            string name = string.IsNullOrWhiteSpace(key.Name) ? key.InternalName : key.Name;
            string category = string.IsNullOrWhiteSpace(key.Category) ? key.InternalCategory : key.Category;
            // For example, category "Identity Data" and name "Discipline" give " (Identity Data /
            // Discipline)"; a blank category on both forms gives " (Discipline)".
            return string.IsNullOrWhiteSpace(category)
                ? " (" + name + ")"
                : " (" + category + " / " + name + ")";
        }
    }

    /// <summary>One loaded source model in a coordination federation.</summary>
    public sealed class CoordinationScanSource
    {
        public CoordinationModelSourceDescriptor Descriptor { get; set; }

        /// <summary>
        /// Starts as an empty list, so scans and lookups that loop over Roots skip a source that
        /// was given no roots.
        /// </summary>
        internal List<ModelItem> Roots { get; set; } = new List<ModelItem>();
    }

    /// <summary>Bounded, UI-safe evidence for an in-flight scan.</summary>
    public sealed class CoordinationScanProgress
    {
        public string SourceName { get; set; }
        /// <summary>
        /// While a source is being walked this holds its zero-based index; the report sent after
        /// the source finishes holds index plus one.
        /// </summary>
        public int SourcesCompleted { get; set; }
        public int SourceCount { get; set; }
        public long ItemsVisited { get; set; }
        public int DistinctTuples { get; set; }
    }

    /// <summary>
    /// Reads every loaded Navisworks model independently. No clash tests are run.
    /// </summary>
    public static class CoordinationModelScanner
    {
        /// <summary>Matches the immediate model roots promoted by context publishing.</summary>
        public static List<CoordinationScanSource> EnumerateSources(Document doc)
        {
            // A null document yields an empty list, which both scans treat as zero sources.
            if (doc == null) return new List<CoordinationScanSource>();

            // Models that share a source identity become one scan source, so a source split across
            // several roots is counted once, with all of its roots.
            return ContextModelPublishService.EnumerateSourceModels(doc)
                .GroupBy(x => NavisworksAssignmentContext.GetSourceIdentity(x.Root), StringComparer.Ordinal)
                .Select(group =>
                {
                    List<ContextModelPublishService.ContextSourceModel> models = group.ToList();
                    // The first model in the group supplies the display name and file path for the
                    // whole group.
                    ContextModelPublishService.ContextSourceModel first = models[0];
                    // Only the second element of the returned pair is kept as the descriptor
                    // fingerprint.
                    string fingerprint = ContextModelPublishService.FingerprintForGroup(models, doc).Item2;
                    string path = SafeModelPath(first.Model);
                    // Size and modification time are filled in only when the path names an
                    // existing file; otherwise both stay null.
                    FileInfo info = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                        ? new FileInfo(path)
                        : null;
                    // Null roots are dropped, and the resulting list is sorted by display name,
                    // ignoring case, so sources are scanned in a stable order.
                    return new CoordinationScanSource
                    {
                        Descriptor = new CoordinationModelSourceDescriptor
                        {
                            SourceId = group.Key,
                            DisplayName = first.Name,
                            RelativePath = string.IsNullOrWhiteSpace(path) ? null : Path.GetFileName(path),
                            SizeBytes = info?.Length,
                            ModifiedAt = info != null ? (DateTimeOffset?)info.LastWriteTimeUtc : null,
                            Fingerprint = fingerprint
                        },
                        Roots = models.Select(x => x.Root).Where(x => x != (ModelItem)null).ToList()
                    };
                })
                .OrderBy(x => x.Descriptor.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Derives an identity for the federation: a saved document is keyed by its full path, and
        /// an unsaved one by its set of source ids.
        /// </summary>
        public static string FederationIdentity(Document doc, IEnumerable<CoordinationScanSource> sources)
        {
            string current = doc?.CurrentFileName;
            // The path is lowercased, so different casings of one saved file give the same
            // identity; the source ids are sorted, so source order does not matter.
            string basis = string.IsNullOrWhiteSpace(current)
                ? "unsaved|" + string.Join("|", (sources ?? Enumerable.Empty<CoordinationScanSource>())
                    .Select(x => x.Descriptor.SourceId).OrderBy(x => x, StringComparer.Ordinal))
                : Path.GetFullPath(current).ToLowerInvariant();
            return ContextPublishPlanner.Fingerprint("coordination-federation|" + basis, 0, 0);
        }

        /// <summary>
        /// Synchronous scan. The asynchronous overload yields to the dispatcher between
        /// bounded batches so native work can remain on the UI thread.
        /// </summary>
        public static List<CoordinationClassInventoryEntry> Scan(
            IReadOnlyList<CoordinationScanSource> sources,
            MatrixExtractionMapping mapping,
            IProgress<CoordinationScanProgress> progress,
            CancellationToken cancellationToken)
        {
            // The scan cannot resolve source labels or disciplines without saved assignments, so
            // it refuses to start.
            if (mapping == null || mapping.SourceAssignments == null)
            {
                throw new InvalidOperationException("Save confirmed source and discipline assignments before scanning this federation.");
            }

            // The tuples dictionary holds one entry per distinct tuple key, and unresolved holds
            // one count per aggregated issue text.
            var tuples = new Dictionary<string, CoordinationRawInventoryTuple>(StringComparer.Ordinal);
            var unresolved = new Dictionary<string, int>(StringComparer.Ordinal);
            long visited = 0;
            for (int sourceIndex = 0; sourceIndex < (sources?.Count ?? 0); sourceIndex++)
            {
                CoordinationScanSource source = sources[sourceIndex];
                PerSourceMapping perSource = ResolveMapping(mapping, source.Descriptor.SourceId, source.Descriptor.DisplayName);
                if (perSource == null)
                    throw new InvalidOperationException("Configure explicit mappings for source " + source.Descriptor.DisplayName + ".");
                // A new set is created for each source and shared across that source's roots when
                // it is passed to TryReadClass.
                var seenTargets = new HashSet<ModelItem>();
                foreach (ModelItem root in source.Roots)
                {
                    IEnumerable<ModelItem> descendants;
                    // Only reading DescendantsAndSelf is guarded; if that read throws, the root is
                    // skipped without any report.
                    try { descendants = root.DescendantsAndSelf; } catch { continue; }
                    foreach (ModelItem item in descendants)
                    {
                        // The test uses the value from before the increment, so it fires on items
                        // 1, 1025, 2049 and so on, checking for cancellation and reporting
                        // progress once per 1024 items.
                        if ((visited++ & 1023) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            progress?.Report(new CoordinationScanProgress
                            {
                                SourceName = source.Descriptor.DisplayName,
                                SourcesCompleted = sourceIndex,
                                SourceCount = sources.Count,
                                ItemsVisited = visited,
                                DistinctTuples = tuples.Count
                            });
                        }

                        // Items for which TryReadClass returns false are skipped before any
                        // assignment is resolved, so they never count as unresolved.
                        string rawClass;
                        if (!CoordinationInventoryTargetPolicy.TryReadClass(
                                item, root, candidate => Read(candidate, perSource.ClassProperty), seenTargets, out rawClass))
                            continue;
                        // A null tuple means the item's assignment failed; ReadTuple has already
                        // counted it in unresolved.
                        CoordinationRawInventoryTuple tuple = ReadTuple(item, source, mapping, perSource, rawClass, unresolved);
                        if (tuple == null) continue;
                        // The unit separator keeps the fields apart, so "A" + "BC" and "AB" + "C"
                        // produce different keys; SourceLabel and the other fields left out of the
                        // key do not split entries.
                        string key = string.Join("\u001F", new[] { tuple.SourceId, tuple.SourceValue, tuple.RawClass,
                            tuple.RawDiscipline, tuple.LevelIdentity, tuple.LevelValue, tuple.ResolvedDiscipline });
                        CoordinationRawInventoryTuple existing;
                        if (tuples.TryGetValue(key, out existing)) existing.Count++;
                        else
                        {
                            // The limit is checked only when a new key would be added, so at most
                            // 10,000 distinct tuples are kept while repeats of existing keys still
                            // add to the counts.
                            if (tuples.Count >= 10000)
                                throw new InvalidOperationException("The scan reached the 10,000 unique class/discipline combination safety limit. Choose a coarser class property.");
                            tuples.Add(key, tuple);
                        }
                    }
                }
                // Reported after each source so that the completed count reaches the total even
                // when a source has fewer items than one batch.
                progress?.Report(new CoordinationScanProgress
                {
                    SourceName = source.Descriptor.DisplayName,
                    SourcesCompleted = sourceIndex + 1,
                    SourceCount = sources.Count,
                    ItemsVisited = visited,
                    DistinctTuples = tuples.Count
                });
            }

            // A cancellation raised after the last batch check still stops the scan before any
            // inventory is built.
            cancellationToken.ThrowIfCancellationRequested();
            // A single unresolved element rejects the whole scan, and the message lists each
            // aggregated issue with its element count.
            if (unresolved.Count > 0)
            {
                throw new InvalidOperationException(
                    "Assignments are unresolved; no inventory was saved. " +
                    string.Join("; ", unresolved.Select(x => x.Key + ": " + x.Value + " elements")));
            }
            return CoordinationInventoryAccumulator.Build(tuples.Values, mapping.ClassSegment, mapping.DisciplineSegment, 10000);
        }

        /// <summary>
        /// Asynchronous scan. It yields to the WPF dispatcher at background priority, so
        /// Navisworks receives input and paint work between short inspection bursts
        /// while preserving its required main-thread API affinity.
        /// </summary>
        public static async Task<List<CoordinationClassInventoryEntry>> ScanAsync(
            IReadOnlyList<CoordinationScanSource> sources,
            MatrixExtractionMapping mapping,
            IProgress<CoordinationScanProgress> progress,
            CancellationToken cancellationToken)
        {
            // Same preconditions, tuple keys and limits as Scan; the difference is that it awaits
            // the dispatcher between batches and between sources.
            if (mapping == null || mapping.SourceAssignments == null)
            {
                throw new InvalidOperationException("Save confirmed source and discipline assignments before scanning this federation.");
            }

            var tuples = new Dictionary<string, CoordinationRawInventoryTuple>(StringComparer.Ordinal);
            var unresolved = new Dictionary<string, int>(StringComparer.Ordinal);
            long visited = 0;
            int sourceIndex = 0;
            while (sourceIndex < (sources?.Count ?? 0))
            {
                CoordinationScanSource source = sources[sourceIndex];
                    PerSourceMapping perSource = ResolveMapping(mapping, source.Descriptor.SourceId, source.Descriptor.DisplayName);
                    if (perSource == null)
                        throw new InvalidOperationException("Configure explicit mappings for source " + source.Descriptor.DisplayName + ".");
                    var seenTargets = new HashSet<ModelItem>();
                    foreach (ModelItem root in source.Roots)
                    {
                        IEnumerable<ModelItem> descendants;
                        try { descendants = root.DescendantsAndSelf; } catch { continue; }
                        foreach (ModelItem item in descendants)
                        {
                            // The batch is half the size used by Scan: the test fires on items 1,
                            // 513, 1025 and so on.
                            if ((visited++ & 511) == 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (progress != null)
                                {
                                    progress.Report(new CoordinationScanProgress
                                    {
                                        SourceName = source.Descriptor.DisplayName,
                                        SourcesCompleted = sourceIndex,
                                        SourceCount = sources.Count,
                                        ItemsVisited = visited,
                                        DistinctTuples = tuples.Count
                                    });
                                }
                                // Awaiting Dispatcher.Yield at Background priority lets queued
                                // input and rendering run before the loop resumes on the
                                // dispatcher thread.
                                await Dispatcher.Yield(DispatcherPriority.Background);
                            }

                            string rawClass;
                            if (!CoordinationInventoryTargetPolicy.TryReadClass(
                                    item, root, candidate => Read(candidate, perSource.ClassProperty), seenTargets,
                                    out rawClass))
                                continue;
                            CoordinationRawInventoryTuple tuple = ReadTuple(item, source, mapping, perSource, rawClass, unresolved);
                            if (tuple == null) continue;

                            string key = string.Join("\u001F", new[] { tuple.SourceId, tuple.SourceValue, tuple.RawClass,
                                tuple.RawDiscipline, tuple.LevelIdentity, tuple.LevelValue, tuple.ResolvedDiscipline });
                            CoordinationRawInventoryTuple existing;
                            if (tuples.TryGetValue(key, out existing)) existing.Count++;
                            else
                            {
                                if (tuples.Count >= 10000)
                                    throw new InvalidOperationException("The scan reached the 10,000 unique class/discipline combination safety limit. Choose a coarser class property.");
                                tuples.Add(key, tuple);
                            }
                        }
                    }
                    progress?.Report(new CoordinationScanProgress
                    {
                        SourceName = source.Descriptor.DisplayName,
                        SourcesCompleted = sourceIndex + 1,
                        SourceCount = sources.Count,
                        ItemsVisited = visited,
                        DistinctTuples = tuples.Count
                    });
                // Also yields after each source's final report, before moving on to the next
                // source.
                await Dispatcher.Yield(DispatcherPriority.Background);
                sourceIndex++;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (unresolved.Count > 0)
            {
                throw new InvalidOperationException(
                    "Assignments are unresolved; no inventory was saved. " +
                    string.Join("; ", unresolved.Select(x => x.Key + ": " + x.Value + " elements")));
            }
            return CoordinationInventoryAccumulator.Build(tuples.Values, mapping.ClassSegment, mapping.DisciplineSegment, 10000);
        }

        /// <summary>Resolves a category/property selected from the loaded model into its API identity.</summary>
        public static PropertyKey ResolvePropertyKey(IEnumerable<CoordinationScanSource> sources, string categoryDisplayName, string propertyDisplayName)
        {
            // Starts with the display names as given, so when nothing matches the caller still
            // receives a key that holds display names only.
            var result = new PropertyKey
            { Category = categoryDisplayName ?? string.Empty, Name = propertyDisplayName ?? string.Empty };
            foreach (CoordinationScanSource source in sources ?? Enumerable.Empty<CoordinationScanSource>())
            {
                foreach (ModelItem root in source.Roots)
                {
                    IEnumerable<ModelItem> descendants;
                    try { descendants = root.DescendantsAndSelf; } catch { continue; }
                    foreach (ModelItem item in descendants)
                    {
                        try
                        {
                            // Category and property display names are compared ignoring case; the
                            // first item anywhere in the sources that has both wins.
                            PropertyCategory category = item.PropertyCategories.FirstOrDefault(x =>
                                string.Equals(x.DisplayName, categoryDisplayName, StringComparison.OrdinalIgnoreCase));
                            DataProperty prop = category?.Properties.FirstOrDefault(x =>
                                string.Equals(x.DisplayName, propertyDisplayName, StringComparison.OrdinalIgnoreCase));
                            // Items without the property are passed over; any exception thrown
                            // while reading an item is swallowed and the search moves to the next
                            // item.
                            if (prop == (DataProperty)null) continue;
                            // Copies the internal names that Read and ReadBindingProperty try
                            // first, before falling back to display names.
                            result.InternalCategory = category.Name;
                            result.InternalName = prop.Name;
                            return result;
                        }
                        catch { }
                    }
                }
            }
            // Reached when no item has the property; InternalCategory and InternalName are then
            // left unset.
            return result;
        }

        /// <summary>
        /// Picks the per-source mapping, first by exact, case-sensitive SourceId.
        /// </summary>
        private static PerSourceMapping ResolveMapping(
            MatrixExtractionMapping mapping, string sourceId, string sourceName)
        {
            // Structured sources own their exact labels. Only discipline mappings from the
            // original document (which have no structured source list) use legacy label matching.
            PerSourceMapping exact = mapping?.PerSource?.FirstOrDefault(x => string.Equals(x.SourceId, sourceId, StringComparison.Ordinal));
            if (exact != null) return exact;
            // Both scans reject a null SourceAssignments before they get here, so for them a
            // missing SourceId match ends with null and the scan throws.
            if (mapping?.SourceAssignments != null) return null;
            exact = mapping?.PerSource?.FirstOrDefault(x => string.Equals(x.SourceValue, sourceName, StringComparison.Ordinal));
            // Without assignments, the fallback is an exact match on the source's display name,
            // and after that the only per-source entry when exactly one exists.
            return exact ?? (mapping?.PerSource?.Count == 1 ? mapping.PerSource[0] : null);
        }

        /// <summary>
        /// Builds one inventory tuple for an item, or records it as unresolved and returns null.
        /// </summary>
        private static CoordinationRawInventoryTuple ReadTuple(
            ModelItem item, CoordinationScanSource source, MatrixExtractionMapping mapping,
            PerSourceMapping perSource, string rawClass, IDictionary<string, int> unresolved)
        {
            // An item counts as unresolved when resolution returns null, reports any diagnostic,
            // or leaves the source label or discipline blank.
            ResolvedModelSourceAssignment resolved = NavisworksAssignmentContext.Resolve(item, mapping.SourceAssignments);
            if (resolved == null || resolved.Diagnostics.Count > 0 ||
                string.IsNullOrWhiteSpace(resolved.SourceLabel) || string.IsNullOrWhiteSpace(resolved.Discipline))
            {
                string sourceLabel = source.Descriptor.DisplayName + " [" + source.Descriptor.SourceId + "]";
                ModelSourceAssignment assignment = mapping.SourceAssignments?.Sources?.FirstOrDefault(x => x.SourceId == source.Descriptor.SourceId);
                string prefix = sourceLabel + ": " +
                    CoordinationScanIssue.Describe(resolved?.Diagnostics, assignment);
                string issue = prefix + " (example: " + item.DisplayName + ")";
                // The first failing item stores its issue with its own name as the example, and
                // later failures with the same prefix reuse that key. For example, "Wall A" stores
                // "S [id]: msg (example: Wall A)" with a count of 1, and "Wall B" then raises that
                // count to 2.
                string aggregateIssue = unresolved.Keys.FirstOrDefault(key => key.StartsWith(prefix + " (", StringComparison.Ordinal)) ?? issue;
                int count;
                unresolved[aggregateIssue] = unresolved.TryGetValue(aggregateIssue, out count) ? count + 1 : 1;
                return null;
            }

            // The level identity selects a level override, matched ignoring case, whose discipline
            // binding replaces the source-wide one.
            string levelIdentity = NavisworksAssignmentContext.GetLevelIdentity(item);
            ModelSourceAssignment catalogSource = mapping.SourceAssignments?.Sources
                .FirstOrDefault(x => x.SourceId == source.Descriptor.SourceId);
            ModelSourceLevelOverride levelOverride = catalogSource?.LevelOverrides?
                .FirstOrDefault(x => string.Equals(x.LevelIdentity, levelIdentity, StringComparison.OrdinalIgnoreCase));
            // RawDiscipline is read from the model only for property-mode bindings; any other
            // binding leaves it null.
            ModelLabelBinding rawDiscipline = levelOverride?.DisciplineBinding ?? catalogSource?.DisciplineBinding;
            return new CoordinationRawInventoryTuple
            {
                SourceId = source.Descriptor.SourceId,
                SourceValue = mapping.SourceProperty == null ? perSource.SourceValue : Read(item, mapping.SourceProperty),
                SourceLabel = resolved.SourceLabel,
                LevelIdentity = levelIdentity,
                LevelProperty = null,
                LevelValue = null,
                RawClass = rawClass,
                RawDiscipline = rawDiscipline?.Mode == ModelLabelBindingMode.ModelProperty
                    ? ReadBindingProperty(item, rawDiscipline.Property)
                    : null,
                ResolvedDiscipline = resolved.Discipline,
                AssignmentProvenance = resolved.Provenance,
                Count = 1
            };
        }

        /// <summary>
        /// Looks for the value under both internal names first, comparing them exactly, and then
        /// under the display names, ignoring case.
        /// </summary>
        private static string ReadBindingProperty(ModelItem item, PropertyKey key)
        {
            if (key == null) return null;
            IReadOnlyCollection<ModelPropertyValue> values = NavisworksAssignmentContext.ReadProperties(item);
            // The internal-name lookup is attempted only when both internal names are set;
            // otherwise value stays null and the display-name lookup runs.
            ModelPropertyValue value = !string.IsNullOrWhiteSpace(key.InternalCategory)
                && !string.IsNullOrWhiteSpace(key.InternalName)
                ? values.FirstOrDefault(x => string.Equals(x.Property.InternalCategory, key.InternalCategory, StringComparison.Ordinal)
                    && string.Equals(x.Property.InternalName, key.InternalName, StringComparison.Ordinal))
                : null;
            if (value == null)
            {
                value = values.FirstOrDefault(x =>
                    string.Equals(x.Property.Category, key.Category, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Property.Name, key.Name, StringComparison.OrdinalIgnoreCase));
            }
            return value?.Value;
        }

        /// <summary>
        /// Returns a property's display string, or null when the item, the key or the property is
        /// missing, or when reading throws.
        /// </summary>
        private static string Read(ModelItem item, PropertyKey key)
        {
            if (item == (ModelItem)null || key == null) return null;
            try
            {
                DataProperty prop = null;
                // Internal names are tried first, and only when both are present.
                if (!string.IsNullOrWhiteSpace(key.InternalCategory) && !string.IsNullOrWhiteSpace(key.InternalName))
                {
                    prop = item.PropertyCategories.FindCategoryByName(key.InternalCategory)
                        ?.Properties.FindPropertyByName(key.InternalName);
                }
                // Falls back to the display category and name when the internal lookup was skipped
                // or found nothing.
                if (prop == (DataProperty)null)
                    prop = item.PropertyCategories.FindPropertyByDisplayName(key.Category, key.Name);
                return prop?.Value?.ToDisplayString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers FileName and falls back to SourceFileName; if reading either one throws, the
        /// result is null, so EnumerateSources leaves the path and file details empty.
        /// </summary>
        private static string SafeModelPath(Model model)
        {
            try { return model?.FileName ?? model?.SourceFileName; }
            catch { return null; }
        }
    }
}
