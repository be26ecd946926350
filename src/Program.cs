using CEFBrowserProcess.Common;
using CEFBrowserProcess.SubProcess;
using System;

namespace CEFBrowserProcess
{
    /// <summary>
    /// Entry point of every subprocess kind; the exit code is the subprocess result.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (var subProcess = SubProcessFactory.Create(args))
            {
                return subProcess.Run();
            }
        }

        internal static void logErrorToDisk(string i_Error)
        {
            RendererLogger.Instance.LogError(i_Error);
        }

        internal static void logExceptionToDisk(Exception i_Exception)
        {
            RendererLogger.Instance.Error("exception", i_Exception);
        }
    }
}
