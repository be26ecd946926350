/*
 * Describes a named IO plugin function: a bool and string argument check, then a run step.
 */
using System;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public interface IOPluginFunction
    {
        string FunctionName { get; }
        Tuple<bool, string> ValidateArguments(CefV8Value[] arguments);
        void Run(CefV8Value[] arguments);
    }
}
