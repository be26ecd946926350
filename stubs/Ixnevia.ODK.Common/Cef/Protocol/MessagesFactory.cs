// Replacement of the client's Ixnevia.Cef.Common library type MessagesFactory: makes the process
// messages of the protocol (the client's own library, not in this repository).
using Xilium.CefGlue;

namespace Ixnevia.Cef.Common.Protocol
{
    public static class MessagesFactory
    {
        /// <summary>A new, empty process message named after the member, e.g. "IframeReleased".</summary>
        public static CefProcessMessage CreateRendererMessage(RendererMessage message)
        {
            return CefProcessMessage.Create(message.ToString());
        }
    }
}
