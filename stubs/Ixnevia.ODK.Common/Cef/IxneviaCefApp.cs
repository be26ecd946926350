// Replacement of the client's Ixnevia.Cef.Common library type IxneviaCefApp: the client's base of
// every CEF application object (the client's own library, not in this repository).
using Xilium.CefGlue;

namespace Ixnevia.Cef.Common
{
    public abstract class IxneviaCefApp : CefApp
    {
        /// <summary>
        /// Lets the application change the command line before CEF reads it; the extra parameters
        /// are the command line's arguments that are not switches.
        /// </summary>
        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            ApplyCefCommandLineParameters(commandLine, commandLine.GetArguments());
        }

        protected virtual void ApplyCefCommandLineParameters(CefCommandLine commandLine, string[] extraParameters)
        {
        }
    }
}
