/*
 * Registers a custom method, named by argument 0, on the frame that received the message. It calls
 * the API's setCustomMethod inside CefUtils.SafeContextScope for that frame's V8 context, and
 * disposes the context once the call returns.
 */
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class SetCustomMethodHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.SetCustomMethod; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame, BrowserMessage messageType, CefProcessMessage message,
            SelrobexApi api, ref bool dispoeBrowser)
        {
            using (var v8Context = frame.V8Context)
            {
                CefUtils.SafeContextScope(v8Context, () =>
                {
                    using (var arguments = message.Arguments)
                    {
                        var functionName = arguments.GetString(0);
                        api.setCustomMethod(functionName, frame, v8Context);
                    }
                });
            }
            return true;
        }
    }
}
