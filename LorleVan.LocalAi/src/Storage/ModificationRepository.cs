using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LiteDB;
using NLog;

namespace LorleVan.LocalAi.Storage
{
    /// <summary>
    /// Strongly-typed entity recorded for each AI rename. The
    /// <see cref="UploadedUtc"/> field is <c>null</c> until the row has
    /// been uploaded.
    /// </summary>
    public class ModificationRecord
    {
        /// <summary>
        /// LiteDB persistent identifier.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }

        /// <summary>
        /// Original LorleVan clash GUID this rename applies to.
        /// </summary>
        public string OriginalGuid { get; set; }

        /// <summary>
        /// LorleVan user identifier of the proposer.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Final title chosen by the user after review/edits.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Source clash title given to the LLM.
        /// </summary>
        public string OriginalClashTitle { get; set; }

        /// <summary>
        /// Naming standard applied for this proposal.
        /// </summary>
        public string NamingStandard { get; set; }

        /// <summary>
        /// Naming structure applied for this proposal.
        /// </summary>
        public string NamingStructure { get; set; }

        /// <summary>
        /// Target language used for generation (e.g. <c>English</c>).
        /// </summary>
        public string TargetLanguage { get; set; }

        /// <summary>
        /// Whether the original clash title was included in the prompt.
        /// </summary>
        public bool IncludeOriginalClashTitle { get; set; }

        /// <summary>
        /// Whether the clash test name was included in the prompt.
        /// </summary>
        public bool IncludeClashTestName { get; set; }

        /// <summary>
        /// UTC timestamp of the rename.
        /// </summary>
        public DateTime DateUtc { get; set; }

        /// <summary>
        /// Timestamp at which the row was successfully uploaded, or
        /// <c>null</c> while it is still queued. This is the indexed lookup
        /// key for <see cref="ModificationRepository.GetPendingUploadAsync"/>.
        /// </summary>
        public DateTime? UploadedUtc { get; set; }

        /// <summary>
        /// File name of the Navisworks NWF/NWD open when the rename was recorded.
        /// </summary>
        public string NavisworksFileName { get; set; }

        /// <summary>
        /// Source-file path string from the active model.
        /// </summary>
        public string SourceFiles { get; set; }

        /// <summary>
        /// Whether the user manually edited the model suggestion before applying.
        /// </summary>
        public bool WasEdited { get; set; }

        /// <summary>
        /// Clash test name at the time the rename was recorded.
        /// </summary>
        public string ClashTestName { get; set; }

        /// <summary>
        /// UTC timestamp when the suggestion was applied.
        /// Null while the suggestion is still pending apply.
        /// </summary>
        public DateTime? AppliedUtc { get; set; }

        /// <summary>
        /// Workflow mode active when this suggestion was recorded.
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Update option selected by the user before applying.
        /// </summary>
        public string UpdateOption { get; set; }
    }

    /// <summary>
    /// Thin LiteDB repository for the single <c>modifications</c> collection.
    /// All methods are async-wrapped; the underlying LiteDB calls are
    /// synchronous so we offload to the thread pool to keep the UI
    /// thread free.
    /// </summary>
    public class ModificationRepository
    {
        private const string CollectionName = "modifications";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly LorleVanDb _db;

        /// <summary>
        /// Create a repository over the supplied database (or the singleton).
        /// </summary>
        /// <param name="db">
        /// The LiteDB wrapper. When <c>null</c>,
        /// <see cref="LorleVanDb.Instance"/> is used.
        /// </param>
        public ModificationRepository(LorleVanDb db = null)
        {
            _db = db ?? LorleVanDb.Instance;
            // Indexes are ensured on every construction, so this opens the database file at once.
            EnsureIndexes();
        }

        /// <summary>
        /// Insert a new modification row. The supplied record's
        /// <see cref="ModificationRecord.Id"/> is populated in place with
        /// a new <see cref="ObjectId"/> when unset.
        /// </summary>
        /// <param name="record">Record to insert.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="record"/> is null.
        /// </exception>
        public Task AppendAsync(ModificationRecord record)
        {
            return Task.Run(() =>
            {
                if (record == null) throw new ArgumentNullException(nameof(record));
                // ObjectId is a class, so an unset Id is null here, not an empty value.
                if (record.Id == null)
                {
                    record.Id = ObjectId.NewObjectId();
                }
                // A caller-set DateUtc is kept, so imported rows keep their original time.
                if (record.DateUtc == default(DateTime))
                {
                    record.DateUtc = DateTime.UtcNow;
                }

                _db.Collection<ModificationRecord>(CollectionName).Insert(record);
            });
        }

        /// <summary>
        /// Return every modification recorded against the supplied clash
        /// GUID, oldest first.
        /// </summary>
        /// <param name="originalGuid">Clash GUID to filter on.</param>
        public Task<IReadOnlyList<ModificationRecord>> GetForGuidAsync(string originalGuid)
        {
            return Task.Run<IReadOnlyList<ModificationRecord>>(() =>
            {
                var col = _db.Collection<ModificationRecord>(CollectionName);
                // Ordering happens in memory after the query, so every match is loaded before
                // sorting.
                return col.Find(r => r.OriginalGuid == originalGuid)
                          .OrderBy(r => r.DateUtc)
                          .ToList();
            });
        }

        /// <summary>
        /// Return up to <paramref name="batchSize"/> records whose
        /// <see cref="ModificationRecord.UploadedUtc"/> is null, oldest
        /// first.
        /// </summary>
        /// <param name="batchSize">Maximum rows to return.</param>
        public Task<IReadOnlyList<ModificationRecord>> GetPendingUploadAsync(int batchSize)
        {
            return Task.Run<IReadOnlyList<ModificationRecord>>(() =>
            {
                var col = _db.Collection<ModificationRecord>(CollectionName);
                // All pending rows are read and sorted before Take, so the batch is the oldest
                // pending by DateUtc.
                return col.Find(r => r.UploadedUtc == null)
                          .OrderBy(r => r.DateUtc)
                          .Take(batchSize)
                          .ToList();
            });
        }

        /// <summary>
        /// Stamp the supplied records as uploaded with the current UTC time.
        /// Safe to call with an empty collection (no-op).
        /// </summary>
        /// <param name="ids">LiteDB ids to mark.</param>
        public Task MarkUploadedAsync(IEnumerable<ObjectId> ids)
        {
            return Task.Run(() =>
            {
                var col = _db.Collection<ModificationRecord>(CollectionName);
                var now = DateTime.UtcNow;
                // Each id is read and written on its own; ids not found are skipped, and a failure
                // partway leaves earlier rows marked.
                foreach (var id in ids)
                {
                    var rec = col.FindById(id);
                    if (rec != null)
                    {
                        // One timestamp for the whole batch, so rows marked together share the
                        // same UploadedUtc.
                        rec.UploadedUtc = now;
                        col.Update(rec);
                    }
                }
            });
        }

        private void EnsureIndexes()
        {
            try
            {
                var col = _db.Collection<ModificationRecord>(CollectionName);
                // Non-unique, because one clash GUID can have many renames.
                col.EnsureIndex(r => r.OriginalGuid, false);
                col.EnsureIndex(r => r.UploadedUtc, false);
                col.EnsureIndex(r => r.DateUtc, false);
            }
            catch (Exception ex)
            {
                // A failed index does not stop construction; queries still run, just without the
                // index.
                Logger.Warn(ex, "Failed to ensure indexes on modifications collection");
            }
        }
    }
}
