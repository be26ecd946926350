/*
 * Routes four synchronous ixnevia.web calls to SyncWebApiManager by comparing the incoming hash
 * with the hash of each full function name. It also passes a context release on to the manager. A
 * matched call has the manager fill returnValue and reports true. An unknown hash reports false
 * and leaves returnValue untouched.
 */
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.web
{
    public class FunctionsHandler : ISyncApiHandler
    {
        /// <summary>
        /// Computed once, when the type is first used. A match needs the caller's hash to equal
        /// GetHashCode of the same full name within this process.
        /// </summary>
        readonly static int kCreateWebSocketSig = "ixnevia.web.createWebSocket".GetHashCode();
        readonly static int kCreateWebServerSig = "ixnevia.web.createWebServer".GetHashCode();
        readonly static int kCreateWebSocketServerSig = "ixnevia.web.createWebSocketServer".GetHashCode();
        readonly static int kSendHttpRequestSig = "ixnevia.web.sendHttpRequest".GetHashCode();

        public bool Execute(CefV8Context context, CefFrame frame, string fullFunctionName, int hash, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            if (hash == kCreateWebSocketSig)
            {
                SyncWebApiManager.CreateWebSocket(context, frame, obj, arguments, ref returnValue);
            }
            else if (hash == kCreateWebServerSig)
            {
                SyncWebApiManager.CreateWebServer(context, frame, obj, arguments, ref returnValue);
            }
            else if (hash == kCreateWebSocketServerSig)
            {
                SyncWebApiManager.CreateWebSocketServer(context, frame, obj, arguments, ref returnValue);
            }
            else if (hash == kSendHttpRequestSig)
            {
                SyncWebApiManager.SendHttpRequest(context, frame, obj, arguments, ref returnValue);
            }
            else
            {
                // None of the four names matched, so the call is not handled here.
                return false;
            }

            return true;
        }

        public void OnContextReleased(CefV8Context context, CefFrame frame)
        {
            SyncWebApiManager.OnContextReleased(context, frame);
        }
    }
}
