/*
 * Contract for named API groups injected onto a V8 root object, with cleanup on context release.
 */
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync
{
    internal interface ISyncAPICreator
    {
        string Namespace { get; }
        void InjectAPI(CefV8Value root);
        void OnContextReleased(CefV8Context context, CefFrame frame);
    }
}
