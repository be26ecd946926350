// Replacement of the client's CommonUtils library type ParentProcessMonitor: ends this process when
// the process that started it is gone (the client's own library, not in this repository).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVia.Client.CommonUtils.Helper
{
    public static class ParentProcessMonitor
    {
        private const int kPollInterval = 500;

        /// <summary>
        /// A long-running task that watches the process with this id and calls Environment.Exit(0)
        /// once it has ended (at once if there is no such process).
        /// </summary>
        public static Task StartMonitorTask(int parentPid)
        {
            return Task.Factory.StartNew(() =>
            {
                while (IsRunning(parentPid))
                {
                    Thread.Sleep(kPollInterval);
                }
                Environment.Exit(0);
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
