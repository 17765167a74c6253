using System;
using System.Threading;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>
    /// One LorleVan operation at a time changes the document: Run &amp; Publish, titles, grouping,
    /// search sets and context publishing all take this gate and hold it across their awaits.
    /// </summary>
    public static class RunPublishOperationGate
    {
        private static Lease holder;

        public static bool IsHeld => Volatile.Read(ref holder) != null;

        /// <summary>A lease that releases the gate when disposed, or null while another operation holds it.</summary>
        public static IDisposable TryEnter()
        {
            var lease = new Lease();
            return Interlocked.CompareExchange(ref holder, lease, null) == null ? lease : null;
        }

        private sealed class Lease : IDisposable
        {
            // Only the current holder releases, so disposing a lease twice cannot free a later holder's gate.
            public void Dispose() => Interlocked.CompareExchange(ref holder, null, this);
        }
    }
}
