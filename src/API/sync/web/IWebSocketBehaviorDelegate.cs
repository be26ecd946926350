/*
 * Callbacks for a WebSocket behavior's message, open and close events, each given a path string.
 */
using WebSocketSharp;

namespace CEFBrowserProcess.API.sync.web
{
    public interface IWebSocketBehaviorDelegate
    {
        void OnMessage(string path, MessageEventArgs args);
        void OnOpen(string path);
        void OnClose(string path, CloseEventArgs args);
    }
}
