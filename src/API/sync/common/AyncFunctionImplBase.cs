/*
 * Declares what callers use on a background function: validate the arguments, then run, plus a
 * name used in logging.
 */
using Xilium.CefGlue;
using System;

namespace CEFBrowserProcess.API.sync.common
{
    public abstract class AyncFunctionImplBase
    {
        public abstract Tuple<bool, string> ValidateArguments(CefV8Value[] arguments);
        public abstract void Run(CefV8Value[] arguments);

        public abstract string FunctionName { get; }
        
    }
    
}
