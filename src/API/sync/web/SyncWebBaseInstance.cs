using CEFBrowserProcess.API.sync.web;
using CEFBrowserProcess.CEF;
using System;
using System.Collections.Generic;
using Xilium.CefGlue;

namespace CEFBrowserProcess.BrowserAPI.sync
{
    /// <summary>
    /// A web object of one frame: its page object, the listeners of its events by event name, and
    /// its own handle to the frame's context (the caller's handle is disposed after the call).
    /// </summary>
    internal abstract class SyncWebBaseInstance : ISyncWebBaseInstance
    {
        protected readonly Dictionary<string, EventCefFunctionHandler> _eventsHandler = new Dictionary<string, EventCefFunctionHandler>();

        protected SyncWebBaseInstance(CefV8Context context, CefFrame frame)
        {
            Context = frame.V8Context;
            FrameId = frame.Identifier;
        }

        public CefV8Context Context { get; private set; }
        public string FrameId { get; private set; }
        public CefV8Value WebCefObject { get; protected set; }

        public event EventHandler Disposed;

        public virtual void Dispose()
        {
            Dispose(true);
            try { Disposed?.Invoke(this, EventArgs.Empty); }
            catch { }
            Disposed = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            foreach (var handler in _eventsHandler.Values)
            {
                handler.Clear(Context);
            }
            _eventsHandler.Clear();
            WebCefObject?.Dispose();
            WebCefObject = null;
            Context?.Dispose();
            Context = null;
        }
    }
}

namespace CEFBrowserProcess.API.sync.web
{
    /// <summary>
    /// WebCefObject gets one function per method of T, each routed to Execute by name, and one
    /// event object (addListener/removeListener) per event of T, raised through _eventsHandler.
    /// </summary>
    internal abstract class SyncWebBaseInstance<T> : BrowserAPI.sync.SyncWebBaseInstance
    {
        private class MethodHandler : CefV8Handler
        {
            private readonly SyncWebBaseInstance<T> m_Instance;

            public MethodHandler(SyncWebBaseInstance<T> i_Instance)
            {
                m_Instance = i_Instance;
            }

            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = null;
                exception = null;
                try
                {
                    return m_Instance.Execute(name, arguments);
                }
                catch (Exception e)
                {
                    exception = e.Message;
                    return true;
                }
                finally
                {
                    arguments.DisposeArray(name);
                }
            }
        }

        protected SyncWebBaseInstance(CefV8Context context, CefFrame frame) : base(context, frame)
        {
            WebCefObject = CefV8Value.CreateObject(null, null);
            var handler = new MethodHandler(this);
            foreach (var mi in typeof(T).GetMethods())
            {
                if (mi.IsSpecialName)
                    continue;
                using (var function = CefV8Value.CreateFunction(mi.Name, handler))
                {
                    WebCefObject.SetValue(mi.Name, function, CefV8PropertyAttribute.None);
                }
            }

            foreach (var ei in typeof(T).GetEvents())
            {
                using (var eventObj = CefV8Value.CreateObject(null, null))
                {
                    // The page's listeners are called from here: the browser has no part in them.
                    _eventsHandler[ei.Name] = new EventCefFunctionHandler(ei.Name, eventObj, ei) { DisableBrowserMessage = true };
                    WebCefObject.SetValue(ei.Name, eventObj, CefV8PropertyAttribute.None);
                }
            }
        }

        /// <summary>
        /// Runs the page's call of the function name; false when this object has no such function.
        /// </summary>
        protected abstract bool Execute(string name, CefV8Value[] arguments);
    }
}
