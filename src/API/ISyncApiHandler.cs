/*
 * Contract for handlers that run synchronous V8 calls by function name and signature, and react to
 * context release.
 */
using Xilium.CefGlue;

namespace CEFBrowserProcess.API
{
    public interface ISyncApiHandler
    {
        bool Execute(CefV8Context context, CefFrame frame, string fullFunctionName, int funcSig, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue);
        void OnContextReleased(CefV8Context context, CefFrame frame);
    }
}
