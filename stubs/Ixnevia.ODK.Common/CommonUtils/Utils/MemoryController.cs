// Replacement of the client's CommonUtils library type MemoryController: garbage collection and
// working-set trimming (the client's own library, not in this repository). Collections are
// throttled by an interval; trimming hands freed memory back to the system (SetProcessWorkingSetSize
// on Windows, glibc's malloc_trim elsewhere).
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class MemoryController
    {
        /// <summary>The least time between two collections, in milliseconds.</summary>
        public const int kGCCollectMinInterval = 10 * 1000;

        private const int kClearWorkingSetDelay = 3 * 1000;
        private static readonly object s_Sync = new object();
        private static DateTime s_LastCollect = DateTime.MinValue;

        public static bool PerformGCCollect(bool blocking)
        {
            return PerformGCCollect(kGCCollectMinInterval, blocking);
        }

        /// <summary>
        /// Collects every generation unless the last collection of this class was less than
        /// minIntervalMs ago (0 always collects). Returns whether it collected.
        /// </summary>
        public static bool PerformGCCollect(int minIntervalMs, bool blocking)
        {
            lock (s_Sync)
            {
                var now = DateTime.UtcNow;
                if ((now - s_LastCollect).TotalMilliseconds < minIntervalMs)
                {
                    return false;
                }
                s_LastCollect = now;
            }

            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking);
            if (blocking)
            {
                GC.WaitForPendingFinalizers();
            }
            return true;
        }

        /// <summary>Collects, then returns the process's unused memory to the system.</summary>
        public static void ClearWorkingSet()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var current = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        SetProcessWorkingSetSize(current.Handle, (IntPtr)(-1), (IntPtr)(-1));
                    }
                }
                else
                {
                    malloc_trim(UIntPtr.Zero);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // a system without the call keeps its working set
            }
        }

        /// <summary>Clears the working set a few seconds later, on a pool thread.</summary>
        public static Task ClearWorkingSetDelyAsync()
        {
            return Task.Delay(kClearWorkingSetDelay).ContinueWith(t => ClearWorkingSet());
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumSize, IntPtr maximumSize);

        [DllImport("libc")]
        private static extern int malloc_trim(UIntPtr pad);
    }
}
