/*
 * Keeps upload recovery state on disk, with one folder per hashed scope key and one subfolder per
 * request Guid. Save writes a request's journal.json. Load reads it back and checks that it
 * matches the requested scope and request. Pending scans a scope for journals whose export
 * finished but whose upload did not. Tiles sit beside the journal, named by a hash of their key.
 * Each scope also keeps one bindings.json map, and journal and binding writes go through
 * AtomicWrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LorleVan.Shared.ContextLibrary
{
    /// <summary>Minimal resumable record for a context upload request.</summary>
    public sealed class ContextLibraryJournalRecord
    {
        public string ScopeKey { get; set; }
        public NativeContextReservation Reservation { get; set; }
        public NativeContextUploadState State { get; set; }
        /// <summary>
        /// Pending returns a record only when this is true and Completed is false.
        /// </summary>
        public bool ExportComplete { get; set; }
        public bool Completed { get; set; }
        public List<string> Destinations { get; set; } = new List<string>();
        public List<string> AttachedDestinations { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>Durable, scope-bound capture of recovery journals, exported tiles and
    /// model bindings; exposes explicit request recovery.</summary>
    public sealed class ContextLibraryStore
    {
        private readonly string root;
        /// <summary>
        /// Serializes journal and binding file access within this instance only; WriteTile,
        /// ReadTile and Pending do not take it.
        /// </summary>
        private readonly object sync = new object();
        public ContextLibraryStore(string directory = null)
        {
            // With no directory given, data goes under the user's local application data folder.
            root = directory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorleVan", "ContextLibrary");
        }
        private string ScopePath(string scope) { return Path.Combine(root, NativeContextIdentity.Hash(scope)); }
        private string RequestPath(string scope, string requestId)
        {
            Guid id;
            // The id must parse as a Guid. Formatting it as "N" (32 hex digits, no hyphens or
            // braces) gives every spelling of the same Guid a single folder.
            if (!Guid.TryParse(requestId, out id)) throw new InvalidOperationException("Invalid context recovery request identifier.");
            return Path.Combine(ScopePath(scope), id.ToString("N"));
        }
        public void Save(ContextLibraryJournalRecord record)
        {
            if (record?.Reservation == null || string.IsNullOrWhiteSpace(record.ScopeKey))
                throw new InvalidOperationException("Incomplete context recovery record.");
            lock (sync)
                AtomicWrite(Path.Combine(RequestPath(record.ScopeKey, record.Reservation.RequestId), "journal.json"),
                    JsonConvert.SerializeObject(record));
        }
        public ContextLibraryJournalRecord Load(string scope, string requestId)
        {
            lock (sync)
            {
                var path = Path.Combine(RequestPath(scope, requestId), "journal.json");
                if (!File.Exists(path)) return null;
                var r = JsonConvert.DeserializeObject<ContextLibraryJournalRecord>(File.ReadAllText(path));
                // The folder is found by hashed scope and normalized Guid, but this ordinal string
                // check also needs the caller's scope and request id to equal the stored strings
                // exactly.
                if (r?.ScopeKey != scope || r.Reservation?.RequestId != requestId)
                    throw new InvalidOperationException("Context recovery belongs to another account or request.");
                return r;
            }
        }
        public IReadOnlyList<ContextLibraryJournalRecord> Pending(string scope)
        {
            var scopeDirectory = ScopePath(scope);
            if (!Directory.Exists(scopeDirectory)) return new List<ContextLibraryJournalRecord>();
            // Searches every request subfolder of the scope, and re-checks each stored ScopeKey
            // against the one asked for.
            return Directory.EnumerateFiles(scopeDirectory, "journal.json", SearchOption.AllDirectories)
                .Select(file => JsonConvert.DeserializeObject<ContextLibraryJournalRecord>(File.ReadAllText(file)))
                .Where(x => x != null && x.ScopeKey == scope && !x.Completed && x.ExportComplete).ToList();
        }
        public void WriteTile(string scope, string requestId, string key, byte[] bytes)
        {
            var dir = RequestPath(scope, requestId);
            Directory.CreateDirectory(dir);
            // Hashing the key gives every tile key a usable file name, and writing the same key
            // again replaces the same file.
            var file = Path.Combine(dir, NativeContextIdentity.Hash(key) + ".glb");
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                // Same temp-then-replace pattern as AtomicWrite, so a reader never sees a
                // half-written tile.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public byte[] ReadTile(string scope, string requestId, string key)
        {
            // Throws if no tile was written for this key.
            return File.ReadAllBytes(Path.Combine(RequestPath(scope, requestId), NativeContextIdentity.Hash(key) + ".glb"));
        }
        public string GetBinding(string scope, string projectId, string sourceKey)
        {
            // Gives null when no asset is bound for this project and source.
            lock (sync) { string v; ReadBindings(scope).TryGetValue(NativeContextIdentity.Hash(projectId, sourceKey), out v); return v; }
        }
        public void Bind(string scope, string projectId, string sourceKey, string assetId)
        {
            lock (sync)
            {
                // Read, change and write happen under one lock, so two Bind calls on this instance
                // cannot drop each other's entries; an existing binding is overwritten.
                var bindings = ReadBindings(scope);
                bindings[NativeContextIdentity.Hash(projectId, sourceKey)] = assetId;
                AtomicWrite(Path.Combine(ScopePath(scope), "bindings.json"), JsonConvert.SerializeObject(bindings));
            }
        }
        private Dictionary<string, string> ReadBindings(string scope)
        {
            var f = Path.Combine(ScopePath(scope), "bindings.json");
            if (!File.Exists(f)) return new Dictionary<string, string>();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(f))
                   ?? throw new InvalidOperationException("The native model bindings could not be read.");
        }
        private static void AtomicWrite(string file, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var t = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace needs an existing target, so a first write moves the temp file into
            // place instead; no backup is kept, and the finally removes a temp file left by a
            // failed step.
            try { File.WriteAllText(t, contents); if (File.Exists(file)) File.Replace(t, file, null); else File.Move(t, file); }
            finally { if (File.Exists(t)) File.Delete(t); }
        }
    }
}
