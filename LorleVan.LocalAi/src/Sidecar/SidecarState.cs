namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>Life-cycle of a sidecar process, reported through SidecarStateChangedEventArgs.</summary>
   public enum SidecarState
   {
      Stopped,
      Starting,
      Ready,
      /// <summary>The process exited on its own or never became ready; the next use restarts it.</summary>
      Failed
   }
}
