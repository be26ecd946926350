/*
 * Runs an action inside a V8 context only when the context is non-null, valid and entered; it
 * returns false when skipped or when the action throws, swallowing the exception.
 */
using System;
using Xilium.CefGlue;

namespace CEFBrowserProcess
{
    class CefUtils
    {
        public static bool SafeContextScope(CefV8Context context, Action action)
        {
            bool res = true;
            if ((context != null) && (context.IsValid) && context.Enter())
            {
                try
                {
                    action();
                }
                catch
                {
                    res = false;
                }
                finally
                {
                    // Exit always follows a successful Enter, even when the action throws.
                    context.Exit();
                }
            }
            else
                res = false;

            return res;
        }
    }
}
