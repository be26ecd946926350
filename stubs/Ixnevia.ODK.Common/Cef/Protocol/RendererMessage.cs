// Replacement of the client's Ixnevia.Cef.Common library type RendererMessage: the names of the
// process messages a renderer sends to the browser process (the client's own library, not in this
// repository).
namespace Ixnevia.Cef.Common.Protocol
{
    public enum RendererMessage
    {
        InvokeFunction,
        EventListenerAdded,
        EventListenerRemoved,
        NewBrowserTab,
        ChangedExternalBrowserDetails,
        IframeReleased
    }
}
