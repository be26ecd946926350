/*
 * Fires a named event in the renderer, where argument 0 is the event path and argument 1 the event
 * argument list. InvokeEvent, which is internal and static, visits each frame of the browser and
 * runs the callbacks registered for that path in the frame's handlers.
 */
using System.Linq;
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal sealed class InvokeEventHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.InvokeEvent; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame,
            BrowserMessage messageType, CefProcessMessage message, SelrobexApi api, ref bool dispoeBrowser)
        {
            using (var arguments = message.Arguments)
            {
                // The argument list is disposed only after InvokeEvent returns, which happens once
                // every frame's callbacks have run.
                using (var args = arguments.GetList(1))
                {
                    var eventPath = arguments.GetString(0);
                    return InvokeEvent(processHandler, browser, eventPath, args);
                }
            }
        }

        internal static bool InvokeEvent(OWCefRenderProcessHandler processHandler, CefBrowser browser,
            string eventPath, CefListValue eventArgs)
        {
            var frames = processHandler.getBrowserFrames(browser).ToArray();

            foreach (var frameId in frames)
            {
                // An exception in one frame's callbacks is swallowed so that the remaining frames
                // still receive the event.
                try
                {
                    EventCefFunctionHandler callback;
                    Handlers handlers;
                    if (!processHandler.m_HandlersByFrameId.TryGetValue(frameId, out handlers))
                    {
                        continue;
                    }
                    if (handlers.EventMethodHandlers.TryGetValue(eventPath, out callback))
                    {
                        callback.InvokeCallbacks(eventArgs);
                    }
                }
                catch
                {
                }
            }

            // Returns true even when no frame had a listener for the path.
            return true;
        }
    }
}
