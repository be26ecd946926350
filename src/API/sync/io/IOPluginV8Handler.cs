/*
 * Receives calls to the injected ixnevia.io functions. Execute checks the calling frame's Io
 * permission, then passes the name and arguments to IOPluginImpl.Execute. A denied permission, a
 * failed lookup or validation, or an exception becomes the exception text, which CEF raises in
 * JavaScript. Errors are logged with the frame URL.
 */
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.Common;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public class IOPluginV8Handler : CefV8Handler
    {
        /// <summary>
        /// Returns true on every path, so CEF treats the call as handled; returnValue stays null,
        /// the script gets undefined and receives results through its callback.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            returnValue = null;
            exception = null;
            try
            {

                // Checked first, so a frame lacking Io gets the permission error even for unknown
                // names.
                if (!HasPermission(IxneVia.BL.Interfaces.ODKv2.Permissions.Io))
                {
                    exception = "The function |ixnevia.io." + name + "| requires the |" + IxneVia.BL.Interfaces.ODKv2.Permissions.Io + "| permission.";
                    return true;
                }


                System.Tuple<bool, string> result = IOPluginImpl.Execute(name, arguments);
                if (!result.Item1)
                {
                    exception = result.Item2;
                }
            }
            catch (System.Exception e)
            {
                exception = "Internal Exception function '" + name + "': '" + e.Message + "'";
                LogError(name, e);
            }
            return true;
        }

        private static bool HasPermission(IxneVia.BL.Interfaces.ODKv2.Permissions permission)
        {
            try
            {
                using (CefV8Context v8Context = CefV8Context.GetCurrentContext())
                {
                    using (CefFrame frame = v8Context.GetFrame())
                    {
                        // No frame, or any error below, denies the call.
                        if (frame == null)
                            return false;

                        // Permissions are flags; the call is allowed when the Io bit is among the
                        // frame's permissions, whatever other bits are set.
                        if ((OWCefRenderProcessHandler.Instance.GetFramePermissions(frame) & permission) ==  0)
                        {                            
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                LogError($"check for '{ permission}' permission error", e);
                return false;
            }
        }

        private static void LogError(string name, System.Exception ex)
        {
            try
            {
                using (CefV8Context v8Context = CefV8Context.GetCurrentContext())
                {
                    using (CefFrame frame = v8Context.GetFrame())
                    {
                        // Falls back to "unknown" when there is no frame; errors while logging are
                        // swallowed so they cannot replace the exception text already set.
                        RendererLogger.Instance.Error("ixnevia.io." + name + " origin:" + (frame?.Url ?? "unknown") + " \n", ex);
                    }
                }
            }
            catch
            {

            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnReleased()
        {
            base.OnReleased();
        }
    }
}
