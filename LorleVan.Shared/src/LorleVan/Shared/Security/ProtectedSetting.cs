using System;
using System.Security.Cryptography;
using System.Text;
using LorleVan.Shared.Properties;

namespace LorleVan.Shared.Security
{
    using Settings = LorleVan.Shared.Properties.Settings;
    public static class ProtectedSetting
    {
        /// <summary>
        /// Protects text with Windows Data Protection for the current user and returns it as
        /// Base64. Returns null for null or empty text.
        /// </summary>
        public static string Protect(string plaintext)
        {
            // Null and empty both return null, so a caller cannot tell a cleared value from a
            // missing one; Save turns either into an empty string.
            if (string.IsNullOrEmpty(plaintext))
            {
                return null;
            }

            // Protection is bound to the current Windows user, so only that user on this machine
            // can read the Base64 result back.
            byte[] protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plaintext),
                null,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Returns null for an empty, malformed, or otherwise undecryptable value.
        /// </summary>
        public static string Unprotect(string protectedBase64)
        {
            // Whitespace-only input is also treated as nothing stored, so an empty setting loads
            // as null rather than throwing.
            if (string.IsNullOrWhiteSpace(protectedBase64))
            {
                return null;
            }

            try
            {
                byte[] revealed = ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedBase64),
                    null,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(revealed);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Persists the refresh token in the current Windows user's settings, protected with
    /// the current user's Windows Data Protection scope. Clearing the refresh token rewrites
    /// the value in place rather than deleting the settings file.
    /// </summary>
    public static class RefreshTokenStore
    {
        /// <summary>
        /// Writes a refresh token, or an empty string to clear one, persisting it immediately.
        /// Uses <see cref="RefreshTokenPersistence.Replace"/> so a write that cannot be persisted
        /// is rolled back rather than leaving the in-memory setting ahead of the file.
        /// </summary>
        public static void Save(string refreshToken)
        {
            // Holds the protected Base64 text, or an empty string when there is no token, because
            // Protect returns null for empty input.
            string protectedOrEmpty = ProtectedSetting.Protect(refreshToken) ?? string.Empty;
            RefreshTokenPersistence.Replace(
                protectedOrEmpty,
                () => Settings.Default.RefreshToken,
                value => Settings.Default.RefreshToken = value,
                () => Settings.Default.Save());
        }

        /// <summary>
        /// Returns null when nothing is stored or the stored value cannot be decrypted, so callers
        /// must handle a missing token.
        /// </summary>
        public static string Load()
        {
            return ProtectedSetting.Unprotect(Settings.Default.RefreshToken);
        }

        /// <summary>
        /// Rewrites the stored refresh token to empty without deleting the settings file,
        /// through the same safe path as <see cref="Save(string)"/>.
        /// </summary>
        public static void Clear()
        {
            // Writes an empty string directly, skipping Protect, which would only return null for
            // it.
            RefreshTokenPersistence.Replace(
                string.Empty,
                () => Settings.Default.RefreshToken,
                value => Settings.Default.RefreshToken = value,
                () => Settings.Default.Save());
        }
    }

    /// <summary>
    /// Makes a refresh-token settings write atomic against persistence failure.
    /// <para>
    /// Assigning a settings property changes the in-memory value only; the value reaches the file
    /// when it is persisted. On failure the previous value is restored and persisted again, so an
    /// attempt either succeeds or leaves the setting as it was, and the original failure is rethrown.
    /// </para>
    /// </summary>
    public static class RefreshTokenPersistence
    {
        public static void Replace(
            string replacement,
            Func<string> readCurrent,
            Action<string> writeCurrent,
            Action persist)
        {
            // All three delegates are checked before any write, so a bad argument never leaves the
            // setting half-changed.
            if (readCurrent == null)
            {
                throw new ArgumentNullException(nameof(readCurrent));
            }

            if (writeCurrent == null)
            {
                throw new ArgumentNullException(nameof(writeCurrent));
            }

            if (persist == null)
            {
                throw new ArgumentNullException(nameof(persist));
            }

            // Capture the old value before writing, because it is the only copy left for the
            // rollback.
            string previous = readCurrent();
            // From here the in-memory setting is ahead of the file until persist succeeds.
            writeCurrent(replacement);
            try
            {
                persist();
            }
            catch
            {
                // Restore and save again so the file and memory both go back to the previous
                // value.
                try
                {
                    writeCurrent(previous);
                    persist();
                }
                catch
                {
                    // The original persistence failure is the one worth reporting; a rollback that
                    // also fails must not mask it or throw again from inside the handler.
                }

                // A bare throw rethrows the original persistence failure with its stack, not any
                // rollback error.
                throw;
            }
        }
    }
}
