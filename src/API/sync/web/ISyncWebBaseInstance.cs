/*
 * Disposable web object bound to a V8 context, exposing its V8 value and a Disposed event.
 */
using System;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.web
{
    public interface ISyncWebBaseInstance : IDisposable
    {
        CefV8Context Context { get; }
        event EventHandler Disposed;
        CefV8Value WebCefObject { get; }
    }
}
