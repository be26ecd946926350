/*
 * Exposes a .NET method as a synchronous JavaScript function. Execute checks the calling frame's
 * permissions, then checks the argument count against the required and optional counts, then
 * passes the call to GenericSyncApiImpl.Execute under the name ObjectName.name. A rejected call
 * disposes its arguments and returns true with exception set, and a thrown exception becomes that
 * message. Clear tells GenericSyncApiImpl the context is released before the base cleanup, and
 * OnReleased disposes the handler after the base release.
 */
using CEFBrowserProcess.API;
using CEFBrowserProcess.CEF;
using System;
using System.Reflection;
using Xilium.CefGlue;

namespace CEFBrowserProcess
{
    internal class GenericSyncCefFunctionHandler : GenericCefFunctionHandler
    {
        public GenericSyncCefFunctionHandler(string object_name, string method, MethodInfo mi) : base(object_name, method, mi, null) 
            
        {
        }

        public override void Clear(CefV8Context context)
        {
            GenericSyncApiImpl.OnContextReleased(context);
            base.Clear(context);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnReleased()
        {
            base.OnReleased();
            this.Dispose(true);
        }

        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            returnValue = null;
            exception = null;

            // The using blocks dispose the context and frame handles on every return path,
            // including the early rejections.
            using (CefV8Context context = CefV8Context.GetCurrentContext())
            using (CefFrame frame = context.GetFrame())
            {
                if (!verifyPermissions(frame, name, ref exception))
                {
                    JavascriptHelper.DisposeArray(name, arguments, false);
                    return true;
                }

                // For example, with 1 required and 2 optional parameters, 1 to 3 arguments pass,
                // while 0 or 4 are rejected.
                if (arguments.Length < m_RequiredParams || arguments.Length > m_RequiredParams + m_OptionalParams)
                {
                    exception = GetArgumentErrorMessage(arguments);
                    JavascriptHelper.DisposeArray(name, arguments, false);
                    return true;
                }

                // For example, an ObjectName of "app" and a name of "run" give "app.run".
                string fullName = ObjectName + "." + name;
                try
                {
                    return GenericSyncApiImpl.Execute(context, frame, fullName, obj, arguments, out returnValue);
                }
                catch (Exception e)
                {
                    // Returning true with exception set makes CEF throw this message in JavaScript
                    // instead of letting the .NET exception escape.
                    exception = e.Message;
                    return true;
                }
            }
        }
    }
}
