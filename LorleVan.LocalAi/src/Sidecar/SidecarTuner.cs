using System;
using System.IO;
using LorleVan.Shared.Settings;

namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>
   /// Picks how many requests the llama sidecar serves at once for a model file. Every slot holds
   /// its own context next to the weights, so large models and small machines get one slot.
   /// </summary>
   public static class SidecarTuner
   {
      private const long LargeModelBytes = 4L * 1024 * 1024 * 1024;

      public static int CalculateParallelSlots(string ggufPath)
      {
         if (new FileInfo(ggufPath).Length > LargeModelBytes)
            return 1;
         return Math.Max(1, Math.Min(LocalAiSettings.SidecarParallelSlots, Environment.ProcessorCount / 4));
      }
   }
}
