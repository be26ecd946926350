/*
 * Answers ixnevia.windows.getMainWindow with the render process handler's main window value and
 * gives false for any other hash. It keeps nothing per context, so release does nothing.
 */
using CEFBrowserProcess.CEF;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.windows
{
    public class FunctionsHandler : ISyncApiHandler
    {
        readonly static int kGetMainWindowSig = "ixnevia.windows.getMainWindow".GetHashCode();

        public bool Execute(CefV8Context context, CefFrame frame, string fullFunctionName, int hash, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            if (hash != kGetMainWindowSig)
            {
                return false;
            }

            returnValue = OWCefRenderProcessHandler.Instance.MainBrowserWindow;
            return true;
        }

        public void OnContextReleased(CefV8Context context, CefFrame frame) {}
    }
}
