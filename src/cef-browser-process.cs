/*
 * Exposes .NET-side values and events to JavaScript in a CEF renderer process.
 * GenericCefObjectAccessor keeps named V8 values with required permissions and serves them to
 * script through its accessor Get, then releases them and its owner object in Clear.
 * EventCefFunctionHandler attaches addListener and removeListener functions to a JS event object
 * and stores each listener as a CefFunc in a locked list. It notifies the browser process of
 * listener changes and runs the callbacks either directly or through CefTask objects posted to the
 * renderer thread; InjectedTargetEventHandler posts such a task per event and finds its handler by
 * frame id and event path. PluginCefFunc and ServiceObjectData support the plugin path and the
 * JSON description of a service object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CommandLine;
using Xilium.CefGlue;
using System.Reflection;
using Ixnevia.Cef.Common;
using Ixnevia.Cef.Common.Protocol;
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.V8;
using IxneVia.BL.Interfaces.ODKv2;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils;
using CEFBrowserProcess.Common;

namespace CEFBrowserProcess
{
    /// <summary>
    /// Serves values from m_Values to script through CEF's accessor callbacks; values enter only
    /// through the public Set overload, never from script.
    /// </summary>
    internal class GenericCefObjectAccessor : CefV8Accessor
    {
        /// <summary>
        /// V8 object this accessor is attached to; Clear deletes each held key from it and then
        /// disposes it.
        /// </summary>
        private CefV8Value owner_;
        private bool m_WarningDisplayed = false;
        
        /// <summary>
        /// Assigning a second time logs to disk but still overwrites; after Clear the field is null
        /// again, so a later assignment logs nothing.
        /// </summary>
        internal CefV8Value Value { get { return owner_; } set { if (owner_ != null) Program.logErrorToDisk(string.Format("Accessor [{0}] already has value", Path)); owner_ = value; } }
        private Dictionary<string, CefV8Value> m_Values = new Dictionary<string, CefV8Value>();
        /// <summary>
        /// Required permission flags per property name; a missing entry or Permissions.None means
        /// no check.
        /// </summary>
        private Dictionary<string, Permissions> m_Permissions = new Dictionary<string, Permissions>();
        public GenericCefObjectAccessor(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Releases all held values and the owner before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Clear();
            m_Values.Clear();
            m_Permissions.Clear();
            base.Dispose(disposing);
        }


        /// <summary>
        /// Returns true on every path so CEF treats the property as handled; failures reach script
        /// as the exception string, and an unknown name yields "not found".
        /// </summary>
        protected override bool Get(string name, CefV8Value obj, out CefV8Value returnValue, out string exception)
        {          
            try
            {
                if (!m_Values.TryGetValue(name, out returnValue))
                {
                    exception = $"Property '{name}' not found.";
                    return true;
                }
                // Access is denied only when the required flags share no bit with
                // BrowserPermissions, e.g. required Read|Write with browser Read gives a non-zero
                // intersection and passes.
                if(m_Permissions.TryGetValue(name, out Permissions defPermissions) && defPermissions != Permissions.None)
                {
                    if ((defPermissions & BrowserPermissions) == Permissions.None)
                    {
                        var sError = $"The property '{Path}.{name}' requires the {defPermissions} permission.";
                        // ENABLE_PERMISSIONS is false as declared, so only properties flagged
                        // EnforceOnProductionEnv are blocked; the rest fall through to a warning
                        // and still return the value.
                        if (IxneviaCefRendererUtils.ENABLE_PERMISSIONS || (defPermissions & Permissions.EnforceOnProductionEnv) != 0)
                        {
                            exception = sError;
                            returnValue = null;
                            return true;
                        }
                        else if(!m_WarningDisplayed)
                        {
                            // m_WarningDisplayed is per accessor instance, so only the first
                            // denied property on that accessor logs a console warning; returnValue
                            // keeps the value found above.
                            using (var c = CefV8Context.GetCurrentContext())
                            {
                                if(c != null)
                                {
                                    using(var f  = c.GetFrame())
                                    {
                                        f?.ExecuteJavaScript($"console.warn(\"{sError}\");", null, 0);
                                        m_WarningDisplayed = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a script exception carrying the full exception text, with
                // no value returned.
                exception = ex.ToString();
                returnValue = null;
                return true;
            }
            exception = null;
            return true;
        }

        /// <summary>
        /// Assignments from script are reported as handled but nothing is stored.
        /// </summary>
        protected override bool Set(string name, CefV8Value obj, CefV8Value value, out string exception)
        {
            exception = null;
            return true;
        }

        /// <summary>
        /// Same name replaces the earlier value and its permissions.
        /// </summary>
        public void Set(string name, CefV8Value value, Permissions permissions)
        {
            m_Values[name] = value;
            m_Permissions[name] = permissions;
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public CefV8Value Get(string name)
        {
            m_Values.TryGetValue(name, out var ret);
            
            return ret;
        }
        public string Path { get; set; }
        public Permissions BrowserPermissions { get; set; }
        public override string ToString()
        {
            return Path;
        }
        /// <summary>
        /// For each entry: dispose the value, remove the property from a live owner, then call
        /// AfterDisposeValue; errors are swallowed so cleanup continues, and the owner is disposed
        /// last.
        /// </summary>
        public virtual void Clear()
        {
            try
            {
                foreach (var v in m_Values)
                {
                    DisposeValue(v.Value);

                    if (owner_ != null && !owner_.IsDisposed)
                    {
                        try
                        {
                            // Deletion failures are ignored because the owner may already be
                            // unusable.
                            owner_.DeleteValue(v.Key);
                        }
                        catch
                        {

                        }
                    }
                    // The hook's return value is ignored here; subclasses use it for per-name
                    // cleanup.
                    AfterDisposeValue(v.Key, v.Value);
                }
            }
            catch { }

            try
            {
                // The owner is disposed only after all its properties were deleted above.
                if (owner_ != null && !owner_.IsDisposed)
                {
                    DisposeValue(owner_);
                }
            }
            catch { }

            m_Values.Clear();
            m_Permissions.Clear();
            owner_ = null;
        }
        protected virtual bool AfterDisposeValue(string name, CefV8Value cefV8Value)
        {
            return true;
        }

        /// <summary>
        /// Clears user data, disposes the elements of a user-created array, then disposes the value
        /// itself; returns false only when an exception was logged.
        /// </summary>
        internal static bool DisposeValue(CefV8Value cefV8Value)
        {
            bool ret = true;

            try
            {
                if (!cefV8Value.IsDisposed)
                {
                    if (cefV8Value.GetUserData() != null)
                    {
                        cefV8Value.SetUserData(null);
                    }
                    string[] keys = null;
                    try
                    {
                        // These early returns count already disposed or invalid values as success
                        // and skip Dispose.
                        if (cefV8Value.IsDisposed) return true;
                        if (!cefV8Value.IsValid) return true;
                        if (cefV8Value.IsUserCreated)
                        {
                            // Keys are fetched for any user-created value, but children are
                            // disposed below only when it is an array.
                            cefV8Value.TryGetKeys(out keys);
                        }
                    }
                    catch (Exception ex)
                    {
                        Program.logErrorToDisk($"Dispose cef Value: {ex.ToString()}");
                        return false;
                    }
                    if (keys != null)
                    {
                        if (cefV8Value.IsArray)
                        {
                            foreach (var key in keys)
                            {
                                if (cefV8Value.HasValue(key))
                                {
                                    var o = cefV8Value.GetValue(key);
                                    if (o != null && o.IsValid && !o.IsDisposed)
                                    {
                                        o.SetUserData(null);
                                        o.Dispose();
                                    }
                                }
                            }
                        }
                    }

                    cefV8Value.Dispose();
                }

            }
            catch (Exception ex)
            {
                Program.logErrorToDisk($"Dispose cef Value [general]: {ex.ToString()}");
                return false;
            }
            return ret;
        }
    }
    /// <summary>
    /// User data on a V8 value that points back to its accessor through a WeakReference, so it does
    /// not keep the accessor alive; all access is under SyncRoot.
    /// </summary>
    internal class ObjectAccessorUserData : CefUserData
    {
        public WeakReference accessor_ = null;

        /// <summary>
        /// Yields null when never set or when the accessor has been collected.
        /// </summary>
        public GenericCefObjectAccessor Accessor
        {
            get
            {
                lock(SyncRoot)
                {
                    if (accessor_ == null)
                        return null;
                    if (!accessor_.IsAlive)
                        return null;
                    return accessor_.Target as GenericCefObjectAccessor;
                }
            }
            set
            {
                lock(SyncRoot) 
                    accessor_ = new WeakReference(value);
            }
        }

        /// <summary>
        /// The Accessor getter locks SyncRoot again, which is allowed because C# lock is reentrant
        /// on the same thread; setting Accessor to null wraps null in a new WeakReference.
        /// </summary>
        public void Clear()
        {
            lock (SyncRoot)
            {
                if (Accessor != null)
                {
                    this.accessor_.Target = null;
                    Accessor = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock(SyncRoot)
                Clear();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Hides the base Dispose and passes disposing as false, so Clear still runs before base
        /// disposal.
        /// </summary>
        public new void Dispose()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// A template instance holding frame id and event path; each event posts a fresh copy carrying
    /// its own argument, so concurrent events never share m_Arg.
    /// </summary>
    internal class InjectedTargetEventHandler : CefTask
    {
        private string m_FrameId = null;
        private string m_EventPath = null;
        private object m_Arg = null;
        public InjectedTargetEventHandler(string i_FrameId, string i_EventPath)
        {
            m_FrameId = i_FrameId;
            m_EventPath = i_EventPath;
        }

        public void handleInjectedTargetEvent(object arg)
        {
            InjectedTargetEventHandler handler = new InjectedTargetEventHandler(m_FrameId, m_EventPath);
            handler.m_Arg = arg;
            // Queues the copy on the renderer thread, where V8 callbacks must run.
            CefRuntime.PostTask(CefThreadId.Renderer, handler);
        }

        protected override void Execute()
        {
            // Looks up the frame's handlers on the renderer thread; if the frame or event path is
            // not registered, the event is dropped silently.
            if (OWCefRenderProcessHandler.Instance.m_HandlersByFrameId.TryGetValue(m_FrameId, out Handlers handlers))
            {
                if (handlers.EventMethodHandlers.TryGetValue(m_EventPath, out EventCefFunctionHandler evtHandler))
                {
                    evtHandler.InvokeCallbacks(m_Arg);
                }
            }
            // Releases the argument once dispatch is done.
            m_Arg = null;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
    internal class IxneviaCefRendererUtils
    {
        /// <summary>
        /// Being false, GenericCefObjectAccessor.Get blocks only EnforceOnProductionEnv properties
        /// and merely warns for the others.
        /// </summary>
        internal static readonly bool ENABLE_PERMISSIONS = false;
    }

    /// <summary>
    /// CefFunc used for plugin listeners; the finalizer and explicit Dispose share one path, and
    /// SuppressFinalize prevents a second run.
    /// </summary>
    internal class PluginCefFunc : CefFunc
    {
        ~PluginCefFunc()
        {
            Dispose();
        }
        public PluginCefFunc(string name, CefV8Context context, CefV8Value value) : base(name, context, value, false)
        {
        }
        public override void Dispose()
        {
            _markToDispose = true;
            base.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tries ConvertAndSetValueNoDotnet first; if that returns null, Json.NET tokens are
        /// detected by type name and re-parsed from their text, and any other object goes through
        /// createCefObjectFromDotNetObject; failures are logged and yield null.
        /// </summary>
        protected override CefV8Value CreateToCefValue(object value, CefV8Accessor accessor, CefFunc i_Func = null)
        {
            CefV8Value o = null;
            try
            {
                o = CefFunc.ConvertAndSetValueNoDotnet(value, accessor, i_Func);
                if (o == null)
                {
                    var type = value?.GetType().Name;
                    if (value != null)
                    {
                        // Matching on the simple type name, then ToString and Parse rebuilds the
                        // token before conversion.
                        if (type == "JObject")
                        {
                            return CefFunc.ConvertAndSetValue(Newtonsoft.Json.Linq.JObject.Parse(value.ToString()), accessor, i_Func, false);
                        }
                        if (type == "JArray")
                        {
                            return CefFunc.ConvertAndSetValue(Newtonsoft.Json.Linq.JArray.Parse(value.ToString()), accessor, i_Func, false);
                        }
                        if (type == "JValue")
                        {
                            return CefFunc.ConvertAndSetValue(Newtonsoft.Json.Linq.JToken.Parse(value.ToString()), accessor, i_Func, false);
                        }
                    }
                    o = CefFunc.createCefObjectFromDotNetObject(value, accessor, true);
                }              
            }
            catch(Exception ex)
            {
                var sVal = value?.ToString() ?? "null";
                RendererLogger.Instance.Error("CreateToCefValue error: " + sVal, ex);
            }
            return o;
        }
    }

    /// <summary>
    /// Maps the JSON keys "class", "file" and "hwnd"; equality ignores the window handle.
    /// </summary>
    internal class ServiceObjectData
    {
        [JsonProperty("class")]
        public string Type { get; set; }

        [JsonProperty("file")]
        public string AssemblyFile { get; set; }

        [JsonProperty("hwnd")]
        public int NativeWindowHandle { get; set; }

        public override bool Equals(object obj)
        {
            // Equal when class and file match, so two entries differing only in hwnd compare
            // equal.
            if (obj is ServiceObjectData other == false)
                return false;
            return other.Type == this.Type && other.AssemblyFile == this.AssemblyFile;
        }

        public override int GetHashCode()
        {
            // Hash built from the same two fields as Equals; a null field becomes empty, e.g. Type
            // "A" with null file hashes "A|".
            return (Type + "|" + AssemblyFile).GetHashCode();

        }
    }

    /// <summary>
    /// V8 handler behind an event object's addListener and removeListener; each listener is wrapped
    /// in a CefFunc and kept in m_Callbacks.
    /// </summary>
    public class EventCefFunctionHandler : CefV8Handler
    {
        internal const string k_AddEventListenerMethodName = "addListener";
        internal const string k_RemoveEventListenerMethodName = "removeListener";

        private string m_EventName;
        public bool IsPluginHandler { get; set; }

        public string ObsoleteMessage { get; private set; }
        public bool DisableBrowserMessage { get; set; }

        /// <summary>
        /// info is null here, so only the given obsoleteMessage applies; the public constructors
        /// chain here and apply their EventInfo again.
        /// </summary>
        protected EventCefFunctionHandler(string name, string obsoleteMessage = null)
        {
            m_EventName = name;
            ApplyAttributes(null, obsoleteMessage);
        }

        public EventCefFunctionHandler(string name, EventInfo info, string obsoleteMessage = null) : this(name)
        {
            ApplyAttributes(info, obsoleteMessage);
        }

        public EventCefFunctionHandler(EventInfo info, string obsoleteMessage = null) : this(info.Name)
        {
            ApplyAttributes(info, obsoleteMessage);
        }

        public EventCefFunctionHandler(string name, CefV8Value obj, EventInfo info = null, string obsoleteMessage = null) : this(name)
        {
            ApplyAttributes(info, obsoleteMessage);
            fillEventObject(obj);
        }

        /// <summary>
        /// finally runs even after the early return or an exception, so a message read from info
        /// wins and the argument is the fallback.
        /// </summary>
        private void ApplyAttributes(EventInfo info, string obsoleteMessage = null)
        {
            try
            {
                if (info == null)
                    return;
                ObsoleteMessage = V8.Helpers.GetObsoleteMessage(info, m_EventName);
                return;
            }
            catch { }
            finally
            {
                ObsoleteMessage = ObsoleteMessage ?? obsoleteMessage;
            }
        }

        protected override void Dispose(bool disposing)
        {
            Clear(null);
            base.Dispose(disposing);
        }
        /// <summary>
        /// When CEF releases the handler, full disposal runs, which disposes and clears every
        /// callback.
        /// </summary>
        protected override void OnReleased()
        {
            base.OnReleased();
            base.Dispose(true);
        }

        /// <summary>
        /// Both functions share this handler and Execute tells them apart by name; the local
        /// references are disposed after being stored on the object.
        /// </summary>
        internal void fillEventObject(CefV8Value eventObj)
        {
            var addListener = CefV8Value.CreateFunction(k_AddEventListenerMethodName, this);
            var removeListener = CefV8Value.CreateFunction(k_RemoveEventListenerMethodName, this);

            eventObj.SetValue(k_AddEventListenerMethodName, addListener, CefV8PropertyAttribute.None);
            eventObj.SetValue(k_RemoveEventListenerMethodName, removeListener, CefV8PropertyAttribute.None);

            addListener.Dispose();
            removeListener.Dispose();
        }

        /// <summary>
        /// Always returns true with no value, so script receives undefined; a call with no
        /// arguments does nothing, and errors are logged with the frame URL rather than raised in
        /// script.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            returnValue = null;
            exception = null;

            if (arguments == null || !arguments.Any())
                return true;

            try
            {
                if (name == k_AddEventListenerMethodName)
                {
                    // The obsolete warning is written to the console on every addListener call.
                    if (!string.IsNullOrEmpty(ObsoleteMessage))
                    {
                        using(var ctx = CefV8Context.GetCurrentContext())
                        using(var frame = ctx?.GetFrame())
                            frame?.ExecuteJavaScript($"console.warn(\"{ObsoleteMessage}\");", null, 0);
                    }
                    lock(m_CallbacksLockObject)
                    {
                        // Only the first argument is used as the listener.
                        var handler = AddCefFuncEventHanlder(name, arguments[0]);
                        m_Callbacks?.Add(handler);
                        SendListenerChangedMessage(true);
                    }
                }
                else if (name == k_RemoveEventListenerMethodName)
                {
                    lock(m_CallbacksLockObject)
                    {
                        // Walks backwards so RemoveAt does not shift unvisited entries; only the
                        // last matching entry is removed, e.g. a function added twice needs two
                        // removeListener calls.
                        for (int i = m_Callbacks.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                var handler = m_Callbacks[i];
                                if (handler.Value.IsSame(arguments[0]))
                                {
                                    handler.Dispose(true);
                                    m_Callbacks.RemoveAt(i);
                                    SendListenerChangedMessage(false);
                                    return true;
                                }
                            }
                            catch(Exception ex)
                            {
                                RendererLogger.Instance.Error("remove Listener '" + m_EventName + "' error", ex);
                                try
                                {
                                    // A callback that throws during comparison is dropped anyway.
                                    m_Callbacks.RemoveAt(i);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                using (var ctx = CefV8Context.GetCurrentContext())
                using(var frame = ctx?.GetFrame())
                {
                    RendererLogger.Instance.Error("add\\remove  Listener '" + m_EventName + "' (" + (frame?.Url ?? "null") + ") error", ex);
                }
            }
            return true;
        }

        private CefFunc AddCefFuncEventHanlder(string name, CefV8Value value)
        {
            var eventName = string.Format("{0}.{1}", m_EventName, name);
            if (IsPluginHandler)
                return new PluginCefFunc(eventName, CefV8Context.GetCurrentContext(), value);
            
            return new CefFunc(eventName, CefV8Context.GetCurrentContext(), value, false);
        }

        /// <summary>
        /// Tells the browser process the event name, frame identifier, and the URL only for
        /// non-main frames; skipped for plugin handlers or when DisableBrowserMessage is set.
        /// </summary>
        private void SendListenerChangedMessage(bool i_IsAdded)
        {
            if (IsPluginHandler || DisableBrowserMessage)
                return;
            
            using (var c = CefV8Context.GetCurrentContext())
            using (var f = c.GetFrame())
            {
                if (f == null)
                    return;

                using (var pMessage = MessagesFactory.CreateRendererMessage(i_IsAdded ? RendererMessage.EventListenerAdded : RendererMessage.EventListenerRemoved))
                using (var list = pMessage.Arguments)
                {
                    list.SetString(0, m_EventName);
                    list.SetString(1, f?.Identifier ?? "");
                    // ?? binds tighter than ?:, so this reads (IsMain ?? true) ? "" : Url, and a
                    // main frame sends an empty string.
                    list.SetString(2, f?.IsMain ?? true ? "" : f?.Url);
                    if(f == null)
                        return;
                    f.SendProcessMessage(CefProcessId.Browser, pMessage);
                }
            }
        }

        /// <summary>
        /// The list and array overloads run a snapshot and skip callbacks with a null Context; an
        /// exception ends the loop for that call.
        /// </summary>
        internal void InvokeCallbacks(CefListValue i_ListValue)
        {
            try
            {
                lock (m_CallbacksLockObject)
                {
                    foreach (var i in m_Callbacks.ToArray())
                    {
                        if (i.Context != null)
                            i.Execute(i_ListValue);
                    }
                }                    
            }
            catch 
            { 
            }
        }  

        internal void InvokeCallbacks(object[] i_Args)
        {
            try
            {
                lock (m_CallbacksLockObject)
                {
                    foreach (var c in m_Callbacks.ToArray())
                    {
                        if (c.Context != null)
                            c.Execute(i_Args, false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Iterates the live list under the lock and calls every callback regardless of Context; an
        /// exception stops the remaining ones.
        /// </summary>
        internal void InvokeCallbacks(object i_Arg)
        {
            try
            {
                lock (m_CallbacksLockObject)
                {
                    foreach (var c in m_Callbacks)
                    {
                        c.ExecuteCallback(i_Arg);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// These helpers pack arguments into an array and queue them; none invokes callbacks
        /// directly.
        /// </summary>
        internal void InvokeCallbacksSync(object i_Arg)
        {
            var args = new object[] { i_Arg };
            InvokeCallbacksSync(args);
        }

        internal void InvokeCallbacksSync2(object i_Arg1, object i_Arg2)
        {
            var args = new object[] { i_Arg1, i_Arg2 };
            InvokeCallbacksSync(args);
        }

        internal void InvokeCallbacksSync3(object i_Arg1, object i_Arg2, object i_Arg3)
        {
            var args = new object[] { i_Arg1, i_Arg2, i_Arg3 };
            InvokeCallbacksSync(args);
        }

        internal void InvokeCallbacksSync4(object i_Arg1, object i_Arg2, object i_Arg3, object i_Arg4)
        {
            var args = new object[] { i_Arg1, i_Arg2, i_Arg3, i_Arg4 };
            InvokeCallbacksSync(args);
        }

        internal void InvokeCallbacksSync(object[] args)
        {
            // Posts nothing when the list is empty; with a null list the comparison is false and a
            // task is still posted.
            if (m_Callbacks?.Count == 0)
                return;
            var handler = new EventSyncTask(this, args);
            CefRuntime.PostTask(CefThreadId.Renderer, handler);
        }

        /// <summary>
        /// Carries handler and arguments to the renderer thread, then drops both references after
        /// running.
        /// </summary>
        private class EventSyncTask : CefTask
        {
            private object[] m_Arg = null;
            private EventCefFunctionHandler m_Handler = null;
            public EventSyncTask(EventCefFunctionHandler i_Handler, object[] i_Arg)
            {
                m_Handler = i_Handler;
                m_Arg = i_Arg;
            }

            protected override void Execute()
            {                
                m_Handler.InvokeCallbacks(m_Arg);
                m_Arg = null;
                m_Handler = null;
            }
        }

        /// <summary>
        /// Guarded by m_CallbacksLockObject for adding, removing, invoking and clearing.
        /// </summary>
        private List<CefFunc> m_Callbacks = new List<CefFunc>();
        private object m_CallbacksLockObject = new object();

        /// <summary>
        /// Disposes each wrapper, logging failures so the rest are still disposed, then empties the
        /// list; called from Dispose.
        /// </summary>
        public virtual void Clear(CefV8Context context)
        {
            lock (m_CallbacksLockObject)
            {
                foreach (var v in m_Callbacks)
                {
                    try
                    {
                        v.Dispose(true);
                    }
                    catch (Exception ex)
                    {
                        Program.logErrorToDisk("clear function handler callback [" + m_EventName + "] :" + ex.ToString());
                    }                        
                }
                m_Callbacks.Clear();
            }
        }
    }
}
