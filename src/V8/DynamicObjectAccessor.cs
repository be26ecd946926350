/*
 * Exposes a plugin object's properties to V8 as read-only values and tracks the event handlers and
 * V8 object created for it. Only names added through AddProperty can be read; Get looks up the
 * public property of that name on the plugin's runtime type, reads it and converts the value for
 * V8. Set handles no writes. Clear, reached from disposal, release or assigning null to V8Value,
 * unsubscribes every tracked handler, empties both collections and disposes the held V8 value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xilium.CefGlue;

namespace CEFBrowserProcess.V8
{
    class DynamicObjectAccessor : CefV8Accessor
    {
        public readonly string Namespace;
        readonly object _pluginInstance;
        /// <summary>
        /// The V8 object for this namespace; V8Value allows it to be set only once.
        /// </summary>
        private CefV8Value _value;
        readonly HashSet<string> _properties = new HashSet<string>();
        readonly List<DynamicEventHandler> _eventHandlers = new List<DynamicEventHandler>();

        public DynamicObjectAccessor(string apiNamespace, object plugin, CefV8Value value = null)
        {
            Namespace = apiNamespace;
            _pluginInstance = plugin;
            _value = value;
        }

        #region CefV8Accessor
        protected override bool Get(string name, CefV8Value obj, out CefV8Value returnValue, out string exception)
        {
            exception = null;
            returnValue = null;
            // Names never registered are rejected even when the plugin type has such a property.
            if (!_properties.Contains(name))
            {
                exception = String.Format("can't find '{0}' property", name);
                return false;
            }

            // Looked up by reflection on every read; a registered name the type lacks gives the
            // same error as an unregistered one.
            PropertyInfo property = _pluginInstance.GetType().GetProperties().FirstOrDefault(x => x.Name == name);
            if (property == null)
            {
                returnValue = null;
                exception = String.Format("can't find '{0}' property", name);
                return false;
            }

            try
            {
                object nativeVal = property.GetValue(_pluginInstance);
                try
                {
                    // A null property value leaves returnValue null and still returns true.
                    if (nativeVal != null)
                    {
                        returnValue = CefFunc.ConvertAndSetValue(nativeVal, null, null, false);
                    }
                }
                catch (Exception exc)
                {
                    // Conversion failures are logged to disk and passed back to V8 as the
                    // exception text.
                    returnValue = null;
                    exception = String.Format("'{0}' failed to covert value: {1}", name, exc.ToString());
                    Program.logErrorToDisk(exception);
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Reached when the property getter itself throws; the message names the property
                // as namespace.name, e.g. "ns.prop".
                returnValue = null;
                exception = String.Format("plugin Exception: '{0}' failed to covert value: {1}", Namespace + "." + name, exc.ToString());
                Program.logErrorToDisk(exception);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false for every name with no exception text, so no write is handled here.
        /// </summary>
        protected override bool Set(string name, CefV8Value obj, CefV8Value value, out string exception)
        {
            exception = null;
            return false;
        }
        #endregion // CefV8Accessor

        #region Internal
        internal void AddProperty(string name)
        {
            _properties.Add(name);
        }

        internal void AddEventHandler(DynamicEventHandler handler)
        {
            // Null handlers are ignored, so Clear never meets a null entry.
            if (handler == null) return;
            _eventHandlers.Add(handler);
        }

        protected override void Dispose(bool disposing)
        {
            Clear();

            base.Dispose(disposing);
        }

        void Clear()
        {
            foreach (var handler in _eventHandlers)
            {
                // Unsubscribes each handler from its plugin event before the list is emptied.
                handler.Clear(null);
            }
            _properties.Clear();
            _eventHandlers.Clear();
            // Skips a value that is already disposed, so it is never disposed twice.
            if (_value != null && !_value.IsDisposed)
            {
                _value.Dispose();
                _value = null;
            }
        }
        #endregion // Internal

        public object PluginInstance
        {
            get
            {
                return _pluginInstance;
            }
        }

        public CefV8Value V8Value
        {
            get
            {
                return _value;
            }
            internal set
            {
                // A second non-null value throws with the namespace. To replace the value, assign
                // null first; that runs Clear, which also drops every registered property and
                // event handler.
                if (_value != null && value != null)
                {
                    throw new Exception("Cef Value already created: " + Namespace);
                }
                if (value == null)
                {
                    Clear();
                }

                _value = value;
            }
        }
        /// <summary>
        /// Release from V8 takes the same path as disposal, so handlers are unsubscribed either
        /// way.
        /// </summary>
        protected override void OnReleased()
        {
            Dispose(false);
        }

    }
}
