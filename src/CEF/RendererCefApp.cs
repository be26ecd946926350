/*
 * Sets up the renderer-side CEF app: it can stop in a debugger on startup, hands CEF the shared
 * render-process handler singleton, and appends two command-line switches.
 */
using System;
using System.Diagnostics;
using Xilium.CefGlue;
using Ixnevia.Cef.Common;

namespace CEFBrowserProcess.CEF
{
    public class RendererCefApp : IxneviaCefApp
    {
        public RendererCefApp(string[] args)
        {
            InitRenderProcessHandler(args);
        }

        private void InitRenderProcessHandler(string[] args)
        {
            foreach (var arg in args)
            {
                // Case-insensitive match. An attached debugger breaks immediately; otherwise a
                // debugger launch is requested.
                if (arg.Equals("-break-on-startup", StringComparison.OrdinalIgnoreCase))
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    else
                    {
                        Debugger.Launch();
                    }
                }
            }

        }

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return OWCefRenderProcessHandler.Instance;
        }

        protected override void ApplyCefCommandLineParameters(CefCommandLine commandLine, string[] i_ExtraParameters)
        {
            commandLine.AppendSwitch("plugin-policy", "allow");
            commandLine.AppendSwitch("process-per-site");
        }
    }
}
