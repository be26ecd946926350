// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the classes that host code derives from to serve V8 values:
// function handlers, property accessors, user data and the array buffer release callback.
using System;

namespace Xilium.CefGlue
{
    /// <summary>Serves the calls of functions made with CefV8Value.CreateFunction.</summary>
    public abstract class CefV8Handler
    {
        protected internal abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>Called when the engine lets go of the handler (never here: there is no garbage collection of page objects).</summary>
        protected virtual void OnReleased()
        {
        }
    }

    /// <summary>Serves the properties registered with CefV8Value.SetValue(key, attribute).</summary>
    public abstract class CefV8Accessor
    {
        protected internal abstract bool Get(string name, CefV8Value obj, out CefV8Value returnValue, out string exception);

        protected internal abstract bool Set(string name, CefV8Value obj, CefV8Value value, out string exception);

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual void OnReleased()
        {
        }
    }

    /// <summary>Only the type exists: objects with interceptors are not made here.</summary>
    public abstract class CefV8Interceptor
    {
    }

    /// <summary>Data that host code attaches to an object it created.</summary>
    public abstract class CefUserData
    {
        protected object SyncRoot => this;

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public abstract class CefV8ArrayBufferReleaseCallback
    {
        protected internal abstract void ReleaseBuffer(IntPtr buffer);
    }
}
