/*
 * Keeps saved search-set presets in a single JSON string in the application settings, either in a
 * shared "legacy" scope or scoped to one document path. SearchSetPresetLibrary is the in-memory
 * form: Parse reads either the older flat name-to-definition JSON or the version 2 record, and
 * ToJson writes the version 2 record back. SearchSetPresetStore wraps each public operation in one
 * locked read–modify–write cycle: it parses the settings value, mutates a fresh library, and saves
 * the settings again. Preset names are compared without regard to case in every scope, and
 * definitions are cloned on the way in and out, so callers never hold the library's own instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorleVan.Shared.Properties;
using Newtonsoft.Json.Linq;
using NLog;

namespace LorleVan.Shared.SearchSets
{
    using Settings = LorleVan.Shared.Properties.Settings;
/// <summary>
/// In-memory preset library with one legacy dictionary and a list of per-document buckets, each
/// keyed by a normalized path.
/// </summary>
public sealed class SearchSetPresetLibrary
    {
        /// <summary>
        /// Only this record version is accepted by Parse, and ToJson always writes it.
        /// </summary>
        private const int CurrentVersion = 2;
        /// <summary>
        /// Presets with no document scope, keyed case-insensitively; ToJson always writes this
        /// dictionary, even when it is empty.
        /// </summary>
        private readonly Dictionary<string, SearchSetDefinition> legacy;
        /// <summary>
        /// Per-document buckets; at most one bucket per path, compared case-insensitively after
        /// NormalizePath.
        /// </summary>
        private readonly List<FileBucket> files;

        /// <summary>
        /// Used only by Parse; a null list of buckets becomes an empty list.
        /// </summary>
        private SearchSetPresetLibrary(
            Dictionary<string, SearchSetDefinition> legacy, List<FileBucket> files)
        {
            // CloneCaseInsensitive re-keys with a case-insensitive comparer and clones each definition.
            // Dictionaries from deserialization or from callers therefore never share instances
            // with the library.
            this.legacy = CloneCaseInsensitive(legacy);
            this.files = files ?? new List<FileBucket>();
        }

        /// <summary>
        /// An empty or whitespace string gives an empty library. A missing or non-integer "version"
        /// means the whole object is read as the older flat format, where every top-level property
        /// is a preset. An integer version other than 2 throws instead of being read.
        /// </summary>
        public static SearchSetPresetLibrary Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new SearchSetPresetLibrary(null, null);
            var root = JObject.Parse(json);
            var version = root["version"];
            if (version == null || version.Type != JTokenType.Integer)
                return new SearchSetPresetLibrary(root.ToObject<
                    Dictionary<string, SearchSetDefinition>>(
                    Newtonsoft.Json.JsonSerializer.Create(SearchSetSerialization.Settings)), null);
            if ((int)version != CurrentVersion)
                throw new Newtonsoft.Json.JsonSerializationException(
                    "Unsupported search-set preset library version.");
            // Version 2 path: the buckets are normalized and merged so the library's
            // one-bucket-per-path rule holds even when the stored JSON breaks it.
            var record = root.ToObject<LibraryRecord>(
                Newtonsoft.Json.JsonSerializer.Create(SearchSetSerialization.Settings));
            var byPath = new List<FileBucket>();
            foreach (var bucket in record.Files ?? new List<FileBucket>())
            {
                // Buckets with no path are dropped, because NormalizePath would throw on them.
                if (bucket == null || string.IsNullOrWhiteSpace(bucket.DocumentPath))
                    continue;
                var path = NormalizePath(bucket.DocumentPath);
                // Paths are compared without case, so "C:\Site\A.nwf" and "c:\site\a.nwf\" end up
                // in the same bucket.
                var existing = byPath.FirstOrDefault(b => PathsEqual(b.DocumentPath, path));
                if (existing == null)
                    byPath.Add(new FileBucket {
                        DocumentPath = path, Presets = CloneCaseInsensitive(bucket.Presets) });
                else
                    // A library could contain both spellings. Prefer
                    // the first normalized copy and retain any unique entries.
                    foreach (var pair in CloneCaseInsensitive(bucket.Presets))
                        if (!existing.Presets.ContainsKey(pair.Key))
                            existing.Presets.Add(pair.Key, pair.Value);
            }
            return new SearchSetPresetLibrary(record.Legacy, byPath);
        }
        /// <summary>
        /// Buckets left with no presets are not written; the legacy scope is written even when
        /// empty.
        /// </summary>
        public string ToJson()
        {
            return SearchSetSerialization.Serialize(new LibraryRecord {
                Version = CurrentVersion,
                Legacy = legacy,
                Files = files.Where(f => f.Presets.Count > 0).ToList() });
        }
        /// <summary>
        /// Returns a case-insensitive deep copy, so changes made by the caller reach the library
        /// only through a save call.
        /// </summary>
        public Dictionary<string, SearchSetDefinition> LoadLegacy()
        {
            return CloneCaseInsensitive(legacy);
        }
        /// <summary>
        /// A path with no bucket gives an empty dictionary; an invalid path throws from
        /// NormalizePath.
        /// </summary>
        public Dictionary<string, SearchSetDefinition> LoadForFile(string documentPath)
        {
            return CloneCaseInsensitive(FindFile(documentPath)?.Presets);
        }
        /// <summary>
        /// Replaces the whole legacy scope with a cloned copy of the given presets; a null argument
        /// empties it.
        /// </summary>
        public void SaveAllLegacy(Dictionary<string, SearchSetDefinition> presets)
        {
            Replace(legacy, presets);
        }
        /// <summary>
        /// Replaces the whole preset set for one document; passing an empty or null dictionary
        /// removes that document's bucket through RemoveEmptyFiles.
        /// </summary>
        public void SaveAllForFile(Dictionary<string, SearchSetDefinition> presets, string documentPath)
        {
            var path = NormalizePath(documentPath);
            var bucket = FindFile(path);
            if (bucket == null)
            {
                bucket = new FileBucket { DocumentPath = path, Presets = CloneCaseInsensitive(presets) };
                files.Add(bucket);
            }
            else
            {
                Replace(bucket.Presets, presets);
            }
            RemoveEmptyFiles();
        }
        /// <summary>
        /// Adds or overwrites named definitions in the legacy scope (null path) or in a document's
        /// scope, and counts each outcome. Names match without case, so with overwriteExisting
        /// false and "A" already stored, the input "A", "a", "B" gives Skipped 2 and Added 1.
        /// </summary>
        public MutationResult SaveMany(
            IEnumerable<SearchSetDefinition> definitions, bool overwriteExisting,
            string documentPath = null)
        {
            var result = new MutationResult();
            if (definitions == null)
                return result;
            // Filter the whole request before changing the in-memory tally.
            var work = definitions
                .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Name)).ToList();
            if (work.Count == 0) return result;
            // Created only after at least one usable definition is known, so a rejected request
            // leaves no empty bucket behind.
            var bucket = GetBucket(documentPath, create: true);
            foreach (var definition in work)
            {
                var existed = bucket.ContainsKey(definition.Name);
                if (existed && !overwriteExisting) { result.Skipped++; continue; }
                // Stores a clone, so later changes to the caller's object do not reach the
                // library.
                bucket[definition.Name] = SearchSetSerialization.Clone(definition);
                if (existed) result.Overwritten++; else result.Added++;
            }
            return result;
        }
        /// <summary>
        /// Returns how many names were actually removed; blank names and names not found count as
        /// zero.
        /// </summary>
        public int DeleteMany(IEnumerable<string> names, string documentPath = null)
        {
            if (names == null) return 0;
            // For a document with no bucket this is a throwaway empty dictionary, so nothing is
            // removed and no bucket is created.
            var bucket = GetBucket(documentPath, create: false);
            var removed = 0;
            foreach (var name in names)
                if (!string.IsNullOrWhiteSpace(name) && bucket.Remove(name)) removed++;
            RemoveEmptyFiles();
            return removed;
        }
        /// <summary>
        /// Returns false for blank names, an unknown old name, or a new name already used by
        /// another preset in the same scope.
        /// </summary>
        public bool Rename(string oldName, string newName, string documentPath = null)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return false;
            var bucket = GetBucket(documentPath, create: false);
            SearchSetDefinition definition;
            if (!bucket.TryGetValue(oldName, out definition)) return false;
            // A rename that changes only letter case is allowed even though ContainsKey would find
            // the old entry.
            if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)
                && bucket.ContainsKey(newName)) return false;
            // Removing before re-adding makes the stored key take the new spelling; assigning over
            // the existing key alone would keep the old casing.
            bucket.Remove(oldName);
            definition.Name = newName;
            bucket[newName] = definition;
            return true;
        }
        /// <summary>
        /// Lists only documents that still have presets, sorted by file name and then by full path,
        /// so two "Site.nwf" files in different folders stay in a fixed order.
        /// </summary>
        public List<FileScopeInfo> ListFileScopes()
        {
            return files
                .Where(f => f.Presets.Count > 0)
                .Select(f => new FileScopeInfo {
                    DocumentPath = f.DocumentPath,
                    DisplayName = System.IO.Path.GetFileName(f.DocumentPath),
                    Count = f.Presets.Count })
                .OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.DocumentPath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Turns a rooted path into a full path with no trailing separator, so one document always
        /// maps to one key. Example: "C:\Models\..\Site\A.nwf\" becomes "C:\Models\Site\A.nwf",
        /// while a drive root such as "C:\" keeps its separator. Blank input throws
        /// ArgumentException.
        /// </summary>
        public static string NormalizePath(string documentPath)
        {
            if (string.IsNullOrWhiteSpace(documentPath))
                throw new ArgumentException("A saved federated file path is required.", "documentPath");
            var trimmed = documentPath.Trim();
            // Do not accept a bare filename or drive-relative path: GetFullPath
            // would silently anchor it to the caller's current working folder.
            if (!Path.IsPathRooted(trimmed))
                throw new ArgumentException("A full federated file path is required.", "documentPath");
            var full = Path.GetFullPath(trimmed);
            var root = Path.GetPathRoot(full);
            // The root is left as it is, because trimming its separator would change which
            // location it names.
            if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full;
        }
        private static bool PathsEqual(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Normalizes first, so callers may pass any spelling of the path.
        /// </summary>
        private FileBucket FindFile(string documentPath)
        {
            var path = NormalizePath(documentPath);
            return files.FirstOrDefault(f => PathsEqual(f.DocumentPath, path));
        }
        /// <summary>
        /// A null path selects the legacy scope itself; otherwise the document's live bucket, a new
        /// bucket when create is true, or a detached empty dictionary when it is false.
        /// </summary>
        private Dictionary<string, SearchSetDefinition> GetBucket(string documentPath, bool create)
        {
            if (documentPath == null) return legacy;
            var bucket = FindFile(documentPath);
            if (bucket != null) return bucket.Presets;
            if (!create) return CloneCaseInsensitive(null);
            bucket = new FileBucket {
                DocumentPath = NormalizePath(documentPath),
                Presets = CloneCaseInsensitive(null) };
            files.Add(bucket);
            return bucket.Presets;
        }
        /// <summary>
        /// Keeps the invariant that a bucket in the list holds at least one preset after save and
        /// delete operations.
        /// </summary>
        private void RemoveEmptyFiles()
        {
            files.RemoveAll(f => f.Presets.Count == 0);
        }
        /// <summary>
        /// Builds a new case-insensitive dictionary and clones each non-null definition, keeping
        /// null values as null. Keys that differ only by case collapse into one entry that holds
        /// the later value. A null source gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, SearchSetDefinition> CloneCaseInsensitive(
            Dictionary<string, SearchSetDefinition> source)
        {
            var comparer = StringComparer.OrdinalIgnoreCase;
            var result = new Dictionary<string, SearchSetDefinition>(comparer);
            if (source != null)
                foreach (var pair in source)
                    result[pair.Key] = pair.Value == null
                        ? null : SearchSetSerialization.Clone(pair.Value);
            return result;
        }
        /// <summary>
        /// Clears the target and fills it in place, so references to the target dictionary, such as
        /// a bucket's Presets, remain valid.
        /// </summary>
        private static void Replace(
            Dictionary<string, SearchSetDefinition> target,
            Dictionary<string, SearchSetDefinition> source)
        {
            // Copied before Clear so that, if source and target are the same dictionary, the
            // entries are not lost.
            var normalized = CloneCaseInsensitive(source);
            target.Clear();
            foreach (var pair in normalized) target.Add(pair.Key, pair.Value);
        }
        /// <summary>
        /// Counts from SaveMany; each usable definition is counted once in exactly one of the three
        /// properties.
        /// </summary>
        public sealed class MutationResult
        {
            public int Added { get; set; }
            public int Overwritten { get; set; }
            public int Skipped { get; set; }
        }
        /// <summary>
        /// Summary row for one document scope, with DisplayName being the file-name part of the
        /// path.
        /// </summary>
        public sealed class FileScopeInfo
        {
            public string DocumentPath { get; set; }
            public string DisplayName { get; set; }
            public int Count { get; set; }
        }
        /// <summary>
        /// The version 2 JSON shape: version number, legacy presets, and the list of document
        /// buckets.
        /// </summary>
        private sealed class LibraryRecord
        {
            [Newtonsoft.Json.JsonProperty("version")]
            public int Version { get; set; }
            [Newtonsoft.Json.JsonProperty("legacy")]
            public Dictionary<string, SearchSetDefinition> Legacy { get; set; }
            [Newtonsoft.Json.JsonProperty("files")]
            public List<FileBucket> Files { get; set; }
        }
        /// <summary>
        /// One document scope as stored in JSON; Presets may be null after deserialization and is
        /// replaced with a case-insensitive copy by Parse.
        /// </summary>
        private sealed class FileBucket
        {
            [Newtonsoft.Json.JsonProperty("documentPath")]
            public string DocumentPath { get; set; }
            [Newtonsoft.Json.JsonProperty("presets")]
            public Dictionary<string, SearchSetDefinition> Presets { get; set; }
        }
    }
/// <summary>
/// Static entry point that persists the library in the settings value. Every operation runs under
/// one lock and reads the settings fresh, so concurrent callers in the process cannot overwrite
/// each other's changes.
/// </summary>
public static class SearchSetPresetStore
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards every read–modify–write cycle so the parse, mutation and save of one call are not
        /// interleaved with another.
        /// </summary>
        private static readonly object Sync = new object();
        public static Dictionary<string, SearchSetDefinition> LoadForFile(string documentPath)
        {
            // Validated before the lock and outside the try, so a bad path throws
            // ArgumentException to the caller instead of being logged and turned into an empty
            // result.
            SearchSetPresetLibrary.NormalizePath(documentPath);
            lock (Sync)
            {
                // A read or parse failure, such as an unsupported version, is logged and an empty
                // case-insensitive dictionary is returned.
                try { return Read().LoadForFile(documentPath); }
                catch (Exception e) { Logger.Error(e, "Failed to load search-set presets for file"); return Empty(); }
            }
        }
        public static Dictionary<string, SearchSetDefinition> LoadLegacy()
        {
            lock (Sync)
            {
                try { return Read().LoadLegacy(); }
                catch (Exception e) { Logger.Error(e, "Failed to load legacy search-set presets"); return Empty(); }
            }
        }
        /// <summary>
        /// Returns only the legacy scope, not the per-document presets.
        /// </summary>
        public static Dictionary<string, SearchSetDefinition> LoadAll() { return LoadLegacy(); }
        public static List<SearchSetPresetLibrary.FileScopeInfo> ListFileScopes()
        {
            lock (Sync)
            {
                try { return Read().ListFileScopes(); }
                catch (Exception e) {
                    Logger.Error(e, "Failed to list search-set preset file scopes");
                    return new List<SearchSetPresetLibrary.FileScopeInfo>();
                }
            }
        }
        /// <summary>
        /// Document-scoped writes pass throwOnFailure, so save errors reach the caller after being
        /// logged.
        /// </summary>
        public static void SaveAllForFile(
            Dictionary<string, SearchSetDefinition> presets, string documentPath)
        {
            SearchSetPresetLibrary.NormalizePath(documentPath);
            Modify(library => library.SaveAllForFile(presets, documentPath), throwOnFailure: true);
        }
        public static void SaveAllLegacy(Dictionary<string, SearchSetDefinition> presets)
        {
            // Legacy writes log failures and do not throw.
            Modify(library => library.SaveAllLegacy(presets));
        }
        public static void SaveAll(Dictionary<string, SearchSetDefinition> presets) { SaveAllLegacy(presets); }
        /// <summary>
        /// Blank-named or null definitions are ignored silently, but only after the path has been
        /// checked.
        /// </summary>
        public static void Save(SearchSetDefinition def, string documentPath)
        {
            SearchSetPresetLibrary.NormalizePath(documentPath);
            if (def == null || string.IsNullOrWhiteSpace(def.Name)) return;
            SaveMany(new[] { def }, overwriteExisting: true, documentPath: documentPath);
        }
        public static void Save(SearchSetDefinition def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.Name)) return;
            SaveMany(new[] { def }, overwriteExisting: true);
        }
        /// <summary>
        /// Legacy-scope save; failures are logged and the returned counts stay zero.
        /// </summary>
        public static SaveManyResult SaveMany(IEnumerable<SearchSetDefinition> defs, bool overwriteExisting)
        {
            return SaveManyCore(defs, overwriteExisting, null, false);
        }
        public static SaveManyResult SaveMany(
            IEnumerable<SearchSetDefinition> defs, bool overwriteExisting, string documentPath)
        {
            SearchSetPresetLibrary.NormalizePath(documentPath);
            return SaveManyCore(defs, overwriteExisting, documentPath, throwOnFailure: true);
        }
        /// <summary>
        /// Shared by both SaveMany overloads; a null path selects the legacy scope.
        /// </summary>
        private static SaveManyResult SaveManyCore(
            IEnumerable<SearchSetDefinition> defs, bool overwriteExisting,
            string documentPath, bool throwOnFailure)
        {
            var result = new SaveManyResult();
            if (defs == null) return result;
            lock (Sync)
            {
                try
                {
                    var library = Read();
                    var outcome = library.SaveMany(defs, overwriteExisting, documentPath);
                    // Settings are saved only when something changed, so a request made up
                    // entirely of skips does not rewrite the stored value.
                    if (outcome.Added + outcome.Overwritten > 0) Write(library);
                    result.Added = outcome.Added; result.Overwritten = outcome.Overwritten;
                    result.Skipped = outcome.Skipped;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to save search-set presets");
                    // Rethrows the original exception for document-scoped calls; legacy calls
                    // instead return whatever counts were set before the failure.
                    if (throwOnFailure) throw;
                }
            }
            return result;
        }
        /// <summary>
        /// Path is validated by the DeleteMany overload this calls.
        /// </summary>
        public static void Delete(string name, string documentPath)
        {
            DeleteMany(new[] { name }, documentPath);
        }
        public static void Delete(string name) { DeleteMany(new[] { name }); }
        public static int DeleteMany(IEnumerable<string> names)
        {
            return DeleteManyCore(names, null, false);
        }
        public static int DeleteMany(IEnumerable<string> names, string documentPath)
        {
            SearchSetPresetLibrary.NormalizePath(documentPath);
            return DeleteManyCore(names, documentPath, throwOnFailure: true);
        }
        /// <summary>
        /// Returns the number removed, or zero when names is null or when a legacy-scope failure
        /// was swallowed.
        /// </summary>
        private static int DeleteManyCore(
            IEnumerable<string> names, string documentPath, bool throwOnFailure)
        {
            if (names == null) return 0;
            var removed = 0;
            lock (Sync)
            {
                try
                {
                    var library = Read();
                    removed = library.DeleteMany(names, documentPath);
                    // Written only when at least one preset was removed; removing a document's
                    // last preset also drops its bucket from the stored JSON.
                    if (removed > 0) Write(library);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to delete search-set presets");
                    if (throwOnFailure) throw;
                }
            }
            return removed;
        }
        public static void Rename(string oldName, string newName, string documentPath)
        {
            SearchSetPresetLibrary.NormalizePath(documentPath);
            RenameCore(oldName, newName, documentPath, throwOnFailure: true);
        }
        public static void Rename(string oldName, string newName)
        {
            RenameCore(oldName, newName, null, false);
        }
        /// <summary>
        /// Blank names return before the settings are read. A rename refused by the library, for
        /// example because the new name is taken, is not reported to the caller.
        /// </summary>
        private static void RenameCore(
            string oldName, string newName, string documentPath, bool throwOnFailure)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return;
            lock (Sync)
            {
                try
                {
                    var library = Read();
                    if (library.Rename(oldName, newName, documentPath)) Write(library);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to rename search-set preset");
                    if (throwOnFailure) throw;
                }
            }
        }
        /// <summary>
        /// Runs a mutation on a freshly read library and always writes the result, even when the
        /// mutation changed nothing.
        /// </summary>
        private static void Modify(Action<SearchSetPresetLibrary> mutation, bool throwOnFailure = false)
        {
            lock (Sync)
            {
                try { var library = Read(); mutation(library); Write(library); }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to save search-set preset library");
                    if (throwOnFailure) throw;
                }
            }
        }
        /// <summary>
        /// Parsing can throw for malformed JSON or an unsupported version; each caller catches this
        /// inside its own try.
        /// </summary>
        private static SearchSetPresetLibrary Read()
        {
            return SearchSetPresetLibrary.Parse(Settings.Default.SearchSetPresets);
        }
        /// <summary>
        /// Stores the JSON and then persists the settings; both steps happen inside the caller's
        /// lock.
        /// </summary>
        private static void Write(SearchSetPresetLibrary library)
        {
            Settings.Default.SearchSetPresets = library.ToJson();
            Settings.Default.Save();
        }
        /// <summary>
        /// Case-insensitive like the library's own dictionaries, so lookups behave the same after a
        /// failed load.
        /// </summary>
        private static Dictionary<string, SearchSetDefinition> Empty()
        {
            return new Dictionary<string, SearchSetDefinition>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Writes one definition as a top-level JSON object, the single-preset format that
        /// ImportManyFromFile also accepts.
        /// </summary>
        public static void ExportToFile(SearchSetDefinition def, string path)
        {
            File.WriteAllText(path, SearchSetSerialization.Serialize(def));
        }
        /// <summary>
        /// Reads only the single-object format; a list file written by ExportManyToFile is not
        /// accepted here.
        /// </summary>
        public static SearchSetDefinition ImportFromFile(string path)
        {
            return SearchSetSerialization.Deserialize<SearchSetDefinition>(File.ReadAllText(path));
        }
        public static void ExportManyToFile(IEnumerable<SearchSetDefinition> defs, string path)
        {
            // Always write a list (even with 0 or 1 item) so the importer can
            // round-trip without ambiguity.
            File.WriteAllText(path, SearchSetSerialization.Serialize(
                (defs ?? Enumerable.Empty<SearchSetDefinition>()).ToList()));
        }
        /// <summary>
        /// Accepts both export formats and always returns a list, which is empty when
        /// deserialization yields null.
        /// </summary>
        public static List<SearchSetDefinition> ImportManyFromFile(string path)
        {
            var text = File.ReadAllText(path);
            // A list file starts with "[" after whitespace; otherwise it is a
            // single preset stored at the top level (the ExportToFile format).
            if (text != null && text.TrimStart().StartsWith("["))
                return SearchSetSerialization.Deserialize<List<SearchSetDefinition>>(text)
                       ?? new List<SearchSetDefinition>();
            // A null result means the file held no preset, and it becomes an empty list rather
            // than a list holding null.
            var one = SearchSetSerialization.Deserialize<SearchSetDefinition>(text);
            return one == null ? new List<SearchSetDefinition>() : new List<SearchSetDefinition> { one };
        }
        /// <summary>Result of <see cref="SaveMany(IEnumerable{SearchSetDefinition}, bool)"/>.</summary>
        public sealed class SaveManyResult { public int Added { get; set; } public int Overwritten { get; set; } public int Skipped { get; set; } }
    }
}
