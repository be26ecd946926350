/*
 * Binds one .NET event of a plugin object, found through reflection, to the V8 callback handling
 * of EventCefFunctionHandler. RegisterToEvent subscribes a base-class invoker whose delegate shape
 * matches the event's argument count. Clear unsubscribes with that same shape, so the count
 * recorded at registration must match the live subscription. Dispose and OnReleased both go
 * through Clear before the base cleanup runs.
 */
using System.Reflection;
using Xilium.CefGlue;

namespace CEFBrowserProcess.V8
{
    class DynamicEventHandler : EventCefFunctionHandler
    {
        readonly EventInfo _eventInfo;
        readonly object _pluginInstance;

        public DynamicEventHandler(string path, EventInfo eventInfo, object instance, CefV8Value obj) : base(path)
        {
            _eventInfo = eventInfo;
            _pluginInstance = instance;
            fillEventObject(obj);
        }
        /// <summary>
        /// Zero until RegisterToEvent succeeds; with zero, Clear removes nothing.
        /// </summary>
        int eventHandler_param_count_;

        /// <summary>
        /// Only one to four arguments are supported; any other count returns false, subscribes
        /// nothing and leaves the stored count as it was. AddEventHandler throws when the delegate
        /// type does not fit the event's handler type.
        /// </summary>
        internal bool RegisterToEvent(int argumentsCount)
        {
            if (argumentsCount == 1)
            {
                _eventInfo.AddEventHandler(_pluginInstance, (System.Action<object>)InvokeCallbacksSync);
            }
            else if (argumentsCount == 2)
            {
                _eventInfo.AddEventHandler(_pluginInstance, (System.Action<object, object>)InvokeCallbacksSync2);
            }
            else if (argumentsCount == 3)
            {
                _eventInfo.AddEventHandler(_pluginInstance, (System.Action<object, object, object>)InvokeCallbacksSync3);
            }
            else if (argumentsCount == 4)
            {
                _eventInfo.AddEventHandler(_pluginInstance, (System.Action<object, object, object, object>)InvokeCallbacksSync4);
            }
            else
            {
                return false;
            }

            eventHandler_param_count_ = argumentsCount;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            Clear(null);

            base.Dispose(disposing);
        }

        public override void Clear(CefV8Context context)
        {
            if (_pluginInstance != null)
            {
                if (eventHandler_param_count_ == 1)
                {
                    // A new delegate to the same method and target equals the subscribed one, so
                    // removal finds it.
                    _eventInfo.RemoveEventHandler(_pluginInstance, (System.Action<object>)InvokeCallbacksSync);
                }
                else if (eventHandler_param_count_ == 2)
                {
                    _eventInfo.RemoveEventHandler(_pluginInstance, (System.Action<object, object>)InvokeCallbacksSync2);
                }
                else if (eventHandler_param_count_ == 3)
                {
                    _eventInfo.RemoveEventHandler(_pluginInstance, (System.Action<object, object, object>)InvokeCallbacksSync3);
                }
                else if (eventHandler_param_count_ == 4)
                {
                    _eventInfo.RemoveEventHandler(_pluginInstance, (System.Action<object, object, object, object>)InvokeCallbacksSync4);
                }
            }

            base.Clear(context);
        }
        protected override void OnReleased()
        {
            Dispose(false);
        }

    }
}
