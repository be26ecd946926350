/*
 * Runs a CEF child process. It loads the CEF runtime, hands control to CefRuntime.ExecuteProcess
 * with a RendererCefApp, and turns each failure into its own exit code. It is the default for any
 * process type the factory does not match, and the crash handler builds on it.
 */
using Xilium.CefGlue;
using IxneVia.Client.CommonUtils.Helper;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Utils;
using IxneVia.Client.CommonUtils.SharedFramework;

using CEFBrowserProcess.CEF;
using CEFBrowserProcess.Common;


using System;

namespace CEFBrowserProcess.SubProcess
{
    class CEFSubProcess : IxneviaSubProcessBase
    {
        public CEFSubProcess(string[] args , RendererCommandLine commandLine) : base(args , commandLine)
        {
            // Logging stays on only for the renderer type; any other type, including none, runs
            // without logging.
            DisableLog = commandLine.ProcessType != "renderer";
        }

        /// <summary>
        /// Exit codes: 1 for a missing native library, 2 for a CEF runtime error and 3 for any
        /// other load failure, with the specific catches ordered before the general one. Execution
        /// that throws gives 999, a child exit code is passed through, and 0 is returned when
        /// ExecuteProcess gives -1.
        /// </summary>
        public override int Run()
        {
            try
            {
                if (IxneviaSubProcessBase.CommandLine.ProcessType == "ppapi")
                {
                    NativeMethods.LoadLibrary("OWExplorerLauncher.dll");
                }

                CefRuntime.Load();
            }
            catch (DllNotFoundException ex)
            {
                LogException(ex);
                return 1;
            }
            catch (CefRuntimeException ex)
            {
                LogException(ex);
                return 2;
            }
            catch (Exception ex)
            {
                LogException(ex);
                return 3;
            }

            var mainArgs = new CefMainArgs(Args);
            var app = new RendererCefApp(Args);

            MemoryController.ClearWorkingSet();
            try
            {
                var exitCode = CefRuntime.ExecuteProcess(mainArgs, app, IntPtr.Zero);
                // CEF returns -1 when the process is not a child process type. Only a real child
                // exit code triggers shutdown and is returned.
                if (exitCode != -1)
                {
                    CefRuntime.Shutdown(false);
                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                System.Threading.Thread.Sleep(2 * 1000); // yield for 2 seconds
                try
                {
                    CefRuntime.Shutdown(false);
                }
                catch
                {
                }

                return 999;
            }

            return 0;
        }
    }
}
