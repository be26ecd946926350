/*
 * Base class for every sub-process kind. It keeps the parsed command line and raw arguments,
 * starts watching the owner process during construction, and offers logging gated by DisableLog.
 * Derived classes implement Run and return the process exit code.
 */
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Helper;
using IxneVia.Client.CommonUtils.Utils;


using System;
using System.Threading.Tasks;

namespace CEFBrowserProcess.SubProcess
{
    abstract class IxneviaSubProcessBase : IDisposable
    {
        /// <summary>
        /// Static, so it holds the command line of the most recently constructed instance.
        /// </summary>
        public static RendererCommandLine CommandLine { get; private set; }
        public string[] Args { get; protected set; }
        protected bool DisableLog { get; set; }
        public Task WatchDogTask { get; protected set; }
        /// <summary>
        /// StartProcessMonitor is virtual and called here, so an override runs before the derived
        /// constructor body. DisableLog is also still false at this point.
        /// </summary>
        public IxneviaSubProcessBase(string[] args , RendererCommandLine commandLine)
        {
            CommandLine = commandLine;
            Args = args;

            StartProcessMonitor();
        }
        protected virtual void StartProcessMonitor()
        {
            // Without an owner process id above zero, neither the monitor nor the delayed
            // working-set clear is started.
            if (CommandLine == null || CommandLine.ParentPID <= 0)
            {
                return;
            }

            try
            {
                WatchDogTask = ParentProcessMonitor.StartMonitorTask(CommandLine.ParentPID);
            }
            catch
            {
            }

            ClearWorkingSetDelyTask();
        }

        public void ClearWorkingSetDelyTask()
        {
            {
                try
                {
                    // Fire-and-forget: the working set is cleared once, about 5 seconds later, on
                    // a continuation that nothing waits for.
                    Task.Delay(5000).ContinueWith(t =>
                    {
                        //Initialized Clear WorkingSet
                        MemoryController.ClearWorkingSet();
                    });

                }
                catch
                {
                }
            }
        }

        public virtual void Dispose()
        {
            try
            {
                // Task.Dispose throws while the task is still running; that exception is swallowed
                // here.
                WatchDogTask?.Dispose();
            }
            catch
            {
            }
        }
        public abstract int Run();

        public virtual void LogException(Exception ex)
        {
            try
            {
                if (DisableLog)
                {
                    return;
                }
                Common.RendererLogger.Instance.Error("exception" , ex);
            }
            catch
            {
            }
        }
        public virtual void LogError(string error)
        {
            try
            {
                if (DisableLog)
                {
                    return;
                }
                Common.RendererLogger.Instance.LogError(error);
            }
            catch
            {
            }
        }
    }
}
