/*
 * Runs a JavaScript string sent from the browser process in a target frame, where argument 0 is
 * the code and argument 1 the frame name. A null name selects the main frame. A name with no
 * matching frame yields null, and the code is then dropped without error.
 */
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class ExecuteJavascriptMessageHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.ExecuteJavascript; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame,
            BrowserMessage messageType, CefProcessMessage message, SelrobexApi api, ref bool dispoeBrowser)
        {
            using (var arguments = message.Arguments)
            {
                var code = arguments.GetString(0);
                var frameName = arguments.GetString(1);
                using (var cefFrame =
                    frameName == null
                        ? browser.GetMainFrame()
                        : browser.GetFrameByName(frameName))
                {
                    // The script is run with a null script URL and a start line of 0.
                    cefFrame?.ExecuteJavaScript(code, null, 0);
                }
            }
            return true;
        }
    }
}
