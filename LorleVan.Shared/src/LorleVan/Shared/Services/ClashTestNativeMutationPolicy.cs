using System;

namespace LorleVan.Shared.Services
{
    public static class ClashTestNativeMutationPolicy
    {
        /// <summary>
        /// Resolves a native Navisworks object by its identifier, mutates it and
        /// resolves it again, so the caller always receives a fresh reference.
        /// Returns null when the object cannot be resolved before the mutation.
        /// </summary>
        public static T RunAndReacquire<T>(
            Guid id,
            Func<Guid, T> resolve,
            Action<T> mutate) where T : class
        {
            if (resolve == null)
            {
                throw new ArgumentNullException(nameof(resolve));
            }

            if (mutate == null)
            {
                throw new ArgumentNullException(nameof(mutate));
            }

            // A null first resolve means the mutation is never run.
            var before = resolve(id);
            if (before == null)
            {
                return null;
            }

            mutate(before);
            // The second resolve can itself return null if the object is gone after the mutation.
            return resolve(id);
        }
    }
}
