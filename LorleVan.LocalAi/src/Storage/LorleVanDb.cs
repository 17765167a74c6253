using System;
using System.IO;
using LiteDB;
using NLog;

namespace LorleVan.LocalAi.Storage
{
    /// <summary>
    /// LiteDB wrapper scoped to LorleVan's AI modification log. Single
    /// shared <see cref="LorleVanDb"/> instance lives behind
    /// <see cref="Instance"/>; all consumers go through it so the
    /// connection is opened once and reused.
    /// </summary>
    public class LorleVanDb : IDisposable
    {
        private const string DbFileName = "audit.db";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static LorleVanDb _instance;
        private static readonly object _instanceGate = new object();

        private readonly object _gate = new object();
        private LiteDatabase _db;

        /// <summary>
        /// Process-singleton database. Lazy-initialised on first use.
        /// </summary>
        public static LorleVanDb Instance
        {
            get
            {
                // Double-checked lock: the fast path skips locking once the singleton is built.
                if (_instance != null) return _instance;
                lock (_instanceGate)
                {
                    if (_instance == null)
                    {
                        // Disposing the singleton only closes its connection; the next Database
                        // access reopens it.
                        _instance = new LorleVanDb();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Absolute path of the open <c>audit.db</c> file.
        /// </summary>
        public string FilePath
        {
            get { return Path.Combine(LocalAppData.Db, DbFileName); }
        }

        /// <summary>
        /// Lazily-opened LiteDB instance.
        /// </summary>
        public LiteDatabase Database
        {
            get
            {
                lock (_gate)
                {
                    if (_db == null)
                    {
                        LocalAppData.EnsureExists();
                        // Shared mode lets more than one process open the same file, opening and
                        // closing it around each operation.
                        _db = new LiteDatabase("Filename=" + FilePath + ";Connection=Shared");
                        Logger.Debug("Opened LiteDB at {Path}", FilePath);
                    }
                    return _db;
                }
            }
        }

        /// <summary>
        /// Convenience accessor that mirrors LiteDB's
        /// <see cref="LiteDatabase.GetCollection{T}(string, BsonAutoId)"/>
        /// but goes through the singleton so the connection is reused.
        /// </summary>
        /// <typeparam name="T">Document type.</typeparam>
        /// <param name="name">Collection name.</param>
        public ILiteCollection<T> Collection<T>(string name)
        {
            // Ids are generated as ObjectId to match ModificationRecord.Id.
            return Database.GetCollection<T>(name, BsonAutoId.ObjectId);
        }

        /// <summary>
        /// Dispose the open database. Safe to call multiple times.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_db != null)
                {
                    _db.Dispose();
                    _db = null;
                }
            }
        }
    }
}
