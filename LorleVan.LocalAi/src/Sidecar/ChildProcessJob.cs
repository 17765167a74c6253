using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NLog;

namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>
   /// A Windows job object that kills its processes when the host process ends, so a crashed host
   /// leaves no sidecar behind. Elsewhere there is no job object and TryAssign does nothing.
   /// </summary>
   public sealed class ChildProcessJob
   {
      private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
      private const int ExtendedLimitInformation = 9;
      private const uint KillOnJobClose = 0x2000;

      public static ChildProcessJob Default { get; } = new ChildProcessJob();

      private readonly IntPtr _handle;

      private ChildProcessJob()
      {
         if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;
         try
         {
            var handle = CreateJobObject(IntPtr.Zero, null);
            var limits = new ExtendedLimits { LimitFlags = KillOnJobClose };
            if (handle != IntPtr.Zero && SetInformationJobObject(handle, ExtendedLimitInformation, ref limits, Marshal.SizeOf(typeof(ExtendedLimits))))
               _handle = handle;
         }
         catch (Exception e)
         {
            Logger.Warn(e, "Could not create the sidecar job object");
         }
      }

      /// <summary>False when there is no job object or the process could not join it.</summary>
      public bool TryAssign(Process process)
      {
         if (_handle == IntPtr.Zero || process == null)
            return false;
         try { return AssignProcessToJobObject(_handle, process.Handle); }
         catch (Exception e) { Logger.Debug(e, "Could not assign the sidecar to the job object"); return false; }
      }

      // JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, the I/O counters, then four sizes.
      [StructLayout(LayoutKind.Sequential)]
      private struct ExtendedLimits
      {
         public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
         public uint LimitFlags;
         public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
         public uint ActiveProcessLimit;
         public UIntPtr Affinity;
         public uint PriorityClass, SchedulingClass;
         public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
         public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
      }

      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

      [DllImport("kernel32.dll")]
      private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

      [DllImport("kernel32.dll")]
      private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
   }
}
