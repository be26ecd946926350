/*
 * Unregisters a JavaScript callback by id: argument 0 holds the id, and in each frame of the
 * browser a matching callback is disposed and removed from that frame's callback table. Every
 * frame is checked, so the id is cleared wherever it appears, and an unknown id changes nothing.
 */
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using System.Linq;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class RemoveCallbackFunction : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.RemoveFunctionCallback; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame, 
            BrowserMessage messageType, CefProcessMessage message, SelrobexApi api, ref bool dispoeBrowser)
        {
            var browserFrames = processHandler.getBrowserFrames(browser).ToArray();
            using (var arguments = message.Arguments)
            {
                for (var i = 0; i < browserFrames.Length; i++)
                {
                    var callbackId = arguments.GetInt(0);
                    if (processHandler.m_HandlersByFrameId.TryGetValue(browserFrames[i], out Handlers handlers)
                        && handlers != null
                        && handlers.FunctionCallbacks.TryGetValue(callbackId, out CefFunc func)
                        && func != null)
                    {
                        // Dispose comes before removal so that the table never drops a callback
                        // that is still undisposed.
                        func?.Dispose(true);
                        handlers.FunctionCallbacks.Remove(callbackId);
                    }
                }
                return true;
            }
        }
    }
}
