using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LorleVan.Shared.ContextLibrary
{
    /// <summary>Stable identities of native context sources, scopes and uploads (lower-case SHA-256 hex).</summary>
    public static class NativeContextIdentity
    {
        /// <summary>
        /// Parts are written in the invariant culture and length-prefixed, so ("ab","c") and ("a","bc")
        /// differ and null differs from "".
        /// </summary>
        public static string Hash(params object[] parts)
        {
            var text = string.Concat((parts ?? new object[0]).Select(p =>
            {
                if (p == null) return "~;";
                var t = Convert.ToString(p, CultureInfo.InvariantCulture);
                return t.Length + ":" + t + ";";
            }));
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>Full path with one separator and lower case, as Windows paths compare.</summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { path = Path.GetFullPath(path); } catch (Exception) { }
            return path.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        }

        /// <summary>Ties bindings and journals to one user, environment, organization and federation.</summary>
        public static string Scope(string user, string environment, string organization, string federation) =>
            Hash("context-scope", user, environment, organization, federation);

        public static string SourceKey(string path, string locator, string sourceGuid, string federation) =>
            Hash("context-source", NormalizePath(path), locator, sourceGuid, federation);

        public static string Fingerprint(string sourceKey, string stamp, string units, IEnumerable<string> placement, string profile) =>
            Hash("context-fingerprint", sourceKey, stamp, units, profile, Hash((placement ?? Enumerable.Empty<string>()).ToArray<object>()));

        /// <summary>One source at one fingerprint under one scope and ownership.</summary>
        public static string CacheKey(string scope, string bindingScope, NativeContextSource source) =>
            Hash("context-cache", scope, bindingScope, source?.SourceKey, source?.Fingerprint);
    }
}
