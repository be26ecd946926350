/*
 * Dispatches the two extension file functions by comparing the incoming hash with hash codes of
 * their full names. It creates a new function object for each call and runs it after validation.
 */
using Xilium.CefGlue;
using System;

namespace CEFBrowserProcess.API.sync.@extension.io
{
    public class FunctionsHandler : ISyncApiHandler
    {
        /// <summary>
        /// Computed once per process with string.GetHashCode, so the caller's hash must be produced
        /// the same way in the same process to match.
        /// </summary>
        readonly static int kReadTextFileSig = "ixnevia.extensions.io.readTextFile".GetHashCode();
        readonly static int kWriteTextFileSig = "ixnevia.extensions.io.writeTextFile".GetHashCode();

        public bool Execute(CefV8Context context, CefFrame frame, string fullFunctionName, int hash, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            int hashBase = hash;
            
            if (hashBase == kReadTextFileSig)
            {
                RunFunc(arguments, new ReadTextFile());
                return true;
            }
            else if (hashBase == kWriteTextFileSig)
            {
                RunFunc(arguments, new WriteTextFile());
                return true;
            }

            return false;

        }

        public void OnContextReleased(CefV8Context context, CefFrame frame) {}
              

        private static void RunFunc(CefV8Value[] argument, common.AyncFunctionImplBase func)
        {
            var validation = func.ValidateArguments(argument);
            if (!validation.Item1)
            {
                // Invalid arguments are thrown to the caller as an exception rather than returned
                // as a failed result.
                throw new Exception(validation.Item2);
            }
            func.Run(argument);
        }
    }
}
