/*
 * Forwards a new-tab request to the browser process as a NewBrowserTab renderer message. The
 * message carries this renderer's process id and the permissions integer from argument 0, passed
 * on unchanged, and is sent through the frame that received the request.
 */
using Process = System.Diagnostics.Process;
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class NewBrowserTabHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.NewBrowserTab; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame, BrowserMessage messageType, CefProcessMessage message,
            SelrobexApi api, ref bool dispoeBrowser)
        {
            using (var arguments = message.Arguments)
            {
                var permissions = arguments.GetInt(0);
                using (var msg = MessagesFactory.CreateRendererMessage(RendererMessage.NewBrowserTab))
                {
                    using (var args = msg.Arguments)
                    {
                        // The process id lets the browser process tell which renderer asked for
                        // the tab.
                        args.SetInt(0, Process.GetCurrentProcess().Id);
                        args.SetInt(1, permissions);
                        frame.SendProcessMessage(CefProcessId.Browser, msg);
                    }
                }
            }

            return true;
        }
    }
}
