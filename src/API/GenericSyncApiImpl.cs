/*
 * Dispatches synchronous JavaScript-to-native calls to a fixed, ordered list of handlers that the
 * static constructor builds once. It also forwards V8 context release to each of them. Execute
 * hashes the full function name once and offers the name, hash, receiver and arguments to each
 * handler in turn, stopping at the first one that reports it handled the call.
 */
using System.Collections.Generic;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API
{
    internal sealed class GenericSyncApiImpl
    {

        /// <summary>
        /// Order matters: the first handler whose Execute returns true wins, so a name claimed by
        /// two handlers always goes to the earlier one in this list.
        /// </summary>
        private static List<ISyncApiHandler> _syncApiHandler;


        static GenericSyncApiImpl()
        {
            _syncApiHandler = new List<ISyncApiHandler>();
            _syncApiHandler.Add(new sync.windows.FunctionsHandler());
            _syncApiHandler.Add(new sync.extension.io.FunctionsHandler());
            _syncApiHandler.Add(new sync.web.FunctionsHandler());
        }

        public static bool Execute(CefV8Context context, CefFrame frame, string fullFunctionName, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue)
        {
            // returnValue stays null when no handler claims the call, and false is returned in
            // that case.
            returnValue = null;
            // Computed once here and passed to every handler, so each handler can test the hash
            // before comparing names.
            var fullFunctionNameHashCode = fullFunctionName.GetHashCode();

            foreach (var apiHandler in _syncApiHandler)
            {
                if (apiHandler.Execute(context, frame, fullFunctionName, fullFunctionNameHashCode, obj, arguments, ref returnValue))
                {
                    return true;
                }
            }

            return false;
        }

        internal static void OnContextReleased(CefV8Context context)
        {
            if (context == null)
            {
                return;
            }

            // The frame taken from the context is disposed once all handlers have been notified,
            // so a handler must not keep a reference to it.
            using (var frame = context.GetFrame())
            {
                _syncApiHandler.ForEach(h =>
                {
                    h.OnContextReleased(context, frame);
                });
            }
        }

        /// <summary>
        /// Used when the caller already holds the frame; this overload neither fetches nor disposes
        /// it.
        /// </summary>
        internal static void OnContextReleased(CefV8Context context, CefFrame frame)
        {
            if (context == null)
            {
                return;
            }

            _syncApiHandler.ForEach(h =>
            {
                h.OnContextReleased(context, frame);
            });
        }
    }
}
