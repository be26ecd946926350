// Replacement of the client's Ixnevia.Cef.Common.Protocol library type
// MessageRouterRendererBase: the renderer's router of browser-process messages (the client's own
// library, not in this repository).
using System;
using System.Collections.Generic;
using System.Linq;
using Xilium.CefGlue;

namespace Ixnevia.Cef.Common.Protocol
{
    public abstract class MessageRouterRendererBase
    {
        private static readonly Dictionary<string, BrowserMessage> s_ByName =
            Enum.GetValues(typeof(BrowserMessage)).Cast<BrowserMessage>().ToDictionary(m => m.ToString(), StringComparer.Ordinal);

        /// <summary>
        /// Hands the message to HandleRendererMessage with the BrowserMessage its name spells
        /// exactly; false, without the call, for a message of any other name.
        /// </summary>
        public bool HandleCEFMessage(CefBrowser browser, CefFrame frame, CefProcessMessage message)
        {
            var name = message?.Name;
            if (name == null || !s_ByName.TryGetValue(name, out var messageType))
            {
                return false;
            }
            return HandleRendererMessage(browser, frame, message, messageType);
        }

        protected abstract bool HandleRendererMessage(CefBrowser browser, CefFrame frame, CefProcessMessage message, BrowserMessage messageType);
    }
}
