using System.IO;

namespace LorleVan.LocalAi.Storage
{
    /// <summary>
    /// Resolves the on-disk root for LorleVan's per-user data under
    /// <c>%LocalAppData%\LorleVan\</c>. All other storage helpers are
    /// thin layers on top of these path constants.
    /// </summary>
    public static class LocalAppData
    {
        /// <summary>
        /// The data tree root is named by this constant; the class summary's folder name does not
        /// match it.
        /// </summary>
        private const string AppFolder = "LorleVan";
        private const string ModelsFolder = "models";
        private const string SidecarFolder = "sidecar";
        private const string DbFolder = "db";

        /// <summary>
        /// Root of LorleVan's local-data tree, e.g.
        /// <c>C:\Users\&lt;u&gt;\AppData\Local\LorleVan\</c>.
        /// </summary>
        public static string Root
        {
            // Resolved on every access, so nothing is cached and each call reflects the current
            // user profile.
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), AppFolder); }
        }

        /// <summary>
        /// Folder holding downloaded GGUF model files.
        /// </summary>
        public static string Models
        {
            get { return Path.Combine(Root, ModelsFolder); }
        }

        /// <summary>
        /// Folder for sidecar files.
        /// </summary>
        public static string Sidecar
        {
            get { return Path.Combine(Root, SidecarFolder); }
        }

        /// <summary>
        /// Folder for local databases (LiteDB modification log).
        /// </summary>
        public static string Db
        {
            get { return Path.Combine(Root, DbFolder); }
        }

        /// <summary>
        /// Idempotent directory creation for the full tree. Safe to call
        /// at any time from any thread.
        /// </summary>
        public static void EnsureExists()
        {
            // CreateDirectory does nothing for a folder that already exists, so repeated calls are
            // harmless; Root is created first for clarity, though each later call would create it
            // anyway.
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Models);
            Directory.CreateDirectory(Sidecar);
            Directory.CreateDirectory(Db);
        }
    }
}
