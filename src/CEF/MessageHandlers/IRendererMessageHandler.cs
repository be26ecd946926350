/*
 * Contract for renderer-process handlers that each declare one BrowserMessage type and handle
 * matching CEF process messages, returning a bool and able to set dispoeBrowser by reference.
 */
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal interface IRendererMessageHandler
    {
        BrowserMessage MessageType { get; }
        bool HandleMessage(
            OWCefRenderProcessHandler processHandler,
            CefBrowser browser,
            CefFrame frame,
            BrowserMessage messageType,
            CefProcessMessage message,
            SelrobexApi api,
            ref bool dispoeBrowser);
    }
}
