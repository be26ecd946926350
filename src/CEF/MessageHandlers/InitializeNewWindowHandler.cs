/*
 * Applies window setup data from the browser process to the shared static browser info, then
 * reports the window details back. The arguments are app name (0), window name (1),
 * internal-injection flag (2), permissions (3), URL (5), favourite string (6) and a localhost flag
 * (7); index 4 is not read. The window is recorded as a frame entry, and a
 * ChangedExternalBrowserDetails message carrying the process id, window name, URL and favourite
 * value is sent back to the browser process.
 */
using System.Diagnostics;
using System.Linq;
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using IxneVia.BL.Interfaces.ODKv2;
using Xilium.CefGlue;
using Process = System.Diagnostics.Process;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class InitializeNewWindowHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.InitializeNewWindow; }
        }
        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame, BrowserMessage messageType, CefProcessMessage message,
            SelrobexApi api, ref bool dispoeBrowser)
        {
            var s_BrowserInfo = OWCefRenderProcessHandler.s_BrowserInfo;
            using (var arguments = message.Arguments)
            {
                OWCefRenderProcessHandler.s_BrowserInfo.AppName = arguments.GetString(0);
                var windowName = arguments.GetString(1);
                s_BrowserInfo.ShouldInjectInternal = arguments.GetBool(2);
                var permissions = (Permissions)arguments.GetInt(3);
                // Permissions are stored under key 0, not under this browser's identifier.
                OWCefRenderProcessHandler.s_BrowserToPermissions[0] = permissions;
                var url = arguments.GetString(5);
                var isFav = arguments.GetString(6);
                // When the flag is set, both loopback host names are added to the static top-level
                // domain whitelist.
                if (arguments.GetBool(7))
                {
                    OWCefRenderProcessHandler._whitelistedtopLevelDomains.Add("localhost");
                    OWCefRenderProcessHandler._whitelistedtopLevelDomains.Add("127.0.0.1");
                }

                // An unnamed frame entry already registered with the same URL is renamed in place.
                // Otherwise any entry with this window name is removed and replaced by a new one
                // tied to this browser, so a window name maps to one entry.
                var frameInfo = s_BrowserInfo.Frames
                    .FirstOrDefault(x => string.IsNullOrEmpty(x.Name) && x.Url == url);
                if (frameInfo == null)
                {
                    s_BrowserInfo.Frames.RemoveWhere(x => x.Name == windowName);
                    s_BrowserInfo.Frames.Add(new BrowserAdditionalInfo.FrameInfo
                    {
                        Name = windowName,
                        Url = url,
                        BrowserId = browser.Identifier
                    });
                }
                else
                {
                    frameInfo.Name = windowName;
                }
                using (var msg = MessagesFactory.CreateRendererMessage(RendererMessage.ChangedExternalBrowserDetails))
                {
                    using (var args = msg.Arguments)
                    {
                        args.SetInt(0, Process.GetCurrentProcess().Id);
                        args.SetString(1, windowName);
                        args.SetString(2, url);
                        args.SetString(3, isFav);
                        // The reply goes out through the frame that received this message.
                        frame.SendProcessMessage(CefProcessId.Browser, msg);
                    }
                }
            }
            return true;
        }
    }
}
