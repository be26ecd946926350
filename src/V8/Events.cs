/*
 * Exposes .NET events as script objects. The first Inject walks a type and all its interfaces and
 * skips feature-gated events. It creates one object per remaining event under the parent,
 * registers an EventCefFunctionHandler for it with the render process handler keyed by frame and
 * full path, and injects related enum types. The second Inject serves plugin objects: events whose
 * delegate takes more than kMaxDelegateHanlderParams parameters are skipped. Each remaining event
 * gets a DynamicEventHandler, subscribed with its parameter count and kept by the accessor.
 */
using System;
using System.Reflection;
using IxneVia.BL.Interfaces.ODKv2;
using Ixnevia.ODK.Common;
using CEFBrowserProcess.CEF;
using Xilium.CefGlue;

namespace CEFBrowserProcess.V8
{
    class Events
    {
		// currently maximum of 4 handler prameters are supported, but can be easily increased if needed
		const int kMaxDelegateHanlderParams = 4;

		internal static void Inject(CefFrame frame, CefV8Value parent, string path, Type type, string obsoleteMessage = null)
        {
            // GetInterfaces returns every implemented interface, so events declared on interfaces
            // are injected at the same path as the type's own events.
            var events = type.GetEvents();
            var implInterfaces = type.GetInterfaces();
            foreach (var inf in implInterfaces)
            {
                Inject(frame, parent, path, inf, obsoleteMessage);
            }

            foreach (var ei in events)
            {
                if (Helpers.PreventInectionByFeature(ei))
                {
                    continue;
                }

                addEvent(frame, parent, path, ei.Name, ei, obsoleteMessage);
                Enums.ensureRelatedTypesInjected(parent, path, ei);
            }
        }

        internal static void Inject(DynamicObjectAccessor accesor, CefFrame frame, CefV8Value parent, string path, Type type, bool isPlugin = false)
        {
            var events = type.GetEvents();

            foreach (var ei in events)
            {
                // EventHandler<T> gives two types, the sender and T. A delegate with five
                // parameters is skipped here without any error.
                var parmTypes = GetDelegateParameterTypes(ei.EventHandlerType);
                if (parmTypes.Length > kMaxDelegateHanlderParams)
                {
                    continue;
                }

                string fullPath;
                // Path "plugin" and event "onChange" give "plugin.onChange", while an empty path
                // gives just "onChange".
                if (!String.IsNullOrEmpty(path))
                {
                    fullPath = path + "." + ei.Name;
                }
                else
                {
                    fullPath = ei.Name;
                }

                using (var evtObj = CefV8Value.CreateObject(null, null))
                {
                    var handler = new DynamicEventHandler(fullPath, ei, accesor.PluginInstance, evtObj);
					handler.IsPluginHandler = isPlugin;
					handler.RegisterToEvent(parmTypes.Length);

                    accesor.AddEventHandler(handler);

                    parent.SetValue(ei.Name, evtObj, CefV8PropertyAttribute.None);
                }
            }
        }

        private static Type[] GetDelegateParameterTypes(Type d)
        {
            // Only types whose direct base is MulticastDelegate are accepted; any other type
            // throws, which aborts the plugin Inject for the whole type.
            if (d.BaseType != typeof(MulticastDelegate))
                throw new ApplicationException("Not a delegate.");

            MethodInfo invoke = d.GetMethod("Invoke");
            if (invoke == null)
                throw new ApplicationException("Not a delegate.");

            ParameterInfo[] parameters = invoke.GetParameters();
            Type[] typeParameters = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                typeParameters[i] = parameters[i].ParameterType;
            }

            return typeParameters;
        }

        private static void addEvent(CefFrame frame, CefV8Value parent, string path, string name, EventInfo ei, string obsoleteMessage = null)
        {
            // Always joined with a dot: "api.games" and "onUpdated" give "api.games.onUpdated",
            // and an empty path gives ".onUpdated".
            var fullWmVarName = string.Format("{0}.{1}", path, name);
            var attribute = CefV8PropertyAttribute.None;

            using (var propObj = CefV8Value.CreateObject(null, null))
            {
                var handler = new EventCefFunctionHandler(fullWmVarName, propObj, ei, obsoleteMessage);
                // Registration is keyed by frame identifier, so the same path in another frame
                // gets its own handler.
                OWCefRenderProcessHandler.Instance.AddEventFunctionHanlder(frame.Identifier, fullWmVarName, handler);
                parent.SetValue(name, propObj, attribute);
            }
        }

        private static void ReportUnsupportedEvent(CefFrame frame, string plugin, EventInfo ei)
        {
            string error = string.Format("Injecting plugin event error: {0}.{1} - too many paramters (up to {2})", plugin, ei.Name, kMaxDelegateHanlderParams);
            Helpers.ReportError(frame, error);
        }
    }
}
