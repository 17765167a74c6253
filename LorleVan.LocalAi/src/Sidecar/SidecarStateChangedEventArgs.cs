using System;

namespace LorleVan.LocalAi.Sidecar
{
   public class SidecarStateChangedEventArgs : EventArgs
   {
      /// <summary>State the sidecar was in before this transition.</summary>
      public SidecarState OldState { get; }

      /// <summary>State the sidecar is now in.</summary>
      public SidecarState NewState { get; }

      /// <summary>Free-text detail about the transition (exit code, error message, etc.).</summary>
      public string Detail { get; }

      /// <param name="oldState">Previous state.</param>
      /// <param name="newState">Current state after this transition.</param>
      /// <param name="detail">Optional human-readable context.</param>
      public SidecarStateChangedEventArgs(SidecarState oldState, SidecarState newState, string detail)
      {
         // Detail may be null since the constructor accepts any string.
         OldState  = oldState;
         NewState  = newState;
         Detail    = detail;
      }
   }
}
