/*
 * Delivers the result of an asynchronous native call to the JavaScript callback registered under
 * an integer id. The arguments are the callback id (0), the result list (1) and a flag marking a
 * repeating callback (2). Every frame of the browser is searched. A matching callback is executed
 * and, unless flagged, disposed and removed so the id cannot fire again.
 */
using System.Linq;
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class AsyncInvokeFunctionHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.AsyncInvokeFunction; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame, BrowserMessage messageType, CefProcessMessage message,
            SelrobexApi api, ref bool dispoeBrowser)
        {
            var browserFrames = processHandler.getBrowserFrames(browser).ToArray();
            using (var arguments = message.Arguments)
            {
                var callbackId = arguments.GetInt(0);

                // There is no break after a match, so every frame that holds this id receives the
                // result.
                for (var i = 0; i < browserFrames.Length; i++)
                {
                    Handlers handlers;
                    CefFunc lastCallback;
                    if (processHandler.m_HandlersByFrameId.TryGetValue(browserFrames[i], out handlers) &&
                        handlers.FunctionCallbacks.TryGetValue(callbackId, out lastCallback))
                    {
                        using (var callbackResult = arguments.GetList(1))
                        {
                            var isSyncCallback = arguments.GetBool(2);
                            lastCallback.Execute(callbackResult);
                            // When the flag is true the callback stays registered and can receive
                            // further results under the same id.
                            if (!isSyncCallback)
                            {
                                lastCallback.Dispose(true);
                                handlers.FunctionCallbacks.Remove(callbackId);
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
}
