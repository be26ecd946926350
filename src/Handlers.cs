/*
 * Holds, for one frame, its method handlers, its event handlers by name and its pending callbacks
 * by id. OnContextReleased empties all three when the frame's context goes away. Each handler is
 * cleared with that context before the lists are emptied, callbacks are disposed with true, and
 * null callbacks are skipped.
 */
using System.Collections.Generic;
using Xilium.CefGlue;

namespace CEFBrowserProcess
{
    /// <summary>
    /// The API handlers and pending callbacks of one frame.
    /// </summary>
    internal class Handlers
    {
        public List<GenericCefFunctionHandler> MethodHandlers { get; } = new List<GenericCefFunctionHandler>();
        public Dictionary<string, EventCefFunctionHandler> EventMethodHandlers { get; } = new Dictionary<string, EventCefFunctionHandler>();
        public Dictionary<int, CefFunc> FunctionCallbacks { get; } = new Dictionary<int, CefFunc>();

        public void OnContextReleased(CefV8Context context)
        {
            foreach (var handler in MethodHandlers)
            {
                handler.Clear(context);
            }
            MethodHandlers.Clear();

            foreach (var handler in EventMethodHandlers.Values)
            {
                handler.Clear(context);
            }
            EventMethodHandlers.Clear();

            foreach (var callback in FunctionCallbacks.Values)
            {
                callback?.Dispose(true);
            }
            FunctionCallbacks.Clear();
        }
    }
}
