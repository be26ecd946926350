/*
 * Provides abstract bases for asynchronous IO functions exposed to JavaScript. There is one
 * non-generic base and one generic over a result type, and both also implement IOPluginFunction. A
 * further variant fixes the argument count at two, requiring a string first and a callback last.
 */
using CEFBrowserProcess.API.sync.common;
using System;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public abstract class AyncIOFunctionImplBase : AyncFunctionImplBase, IOPluginFunction
    {
        public static string GetName(Type type)
        {
            // Creates a throwaway instance only to read its FunctionName. The type therefore needs
            // a parameterless constructor and must implement IOPluginFunction, or the cast yields
            // null.
            var handler = Activator.CreateInstance(type) as IOPluginFunction;
            return handler.FunctionName;
        }
    }

    public abstract class AyncIOFunctionImpl<T> : AyncFunctionImpl<T>, IOPluginFunction where T : BaseResult, new()
    {
        public static string GetName(Type type)
        {
            var handler = Activator.CreateInstance(type) as IOPluginFunction;
            return handler.FunctionName;
        }
    }

    public abstract class CommonAyncFunctionImpl<T> : AyncIOFunctionImpl<T> where T : BaseResult, new()
    {
        public override int ArgumentsLength => 2;
        public override Tuple<bool, string> ValidateArguments(CefV8Value[] arguments)
        {
            // Base validation runs first, and a failure from it is returned unchanged.
            Tuple<bool, string> validArguments = base.ValidateArguments(arguments);
            if (!validArguments.Item1)
                return validArguments;

            // The callback check uses index ArgumentsLength - 1, so subclasses that raise the
            // count still have the callback checked in last position; with 4 arguments, index 3 is
            // checked.
            if (!arguments[0].IsString || !arguments[ArgumentsLength - 1].IsFunction || arguments[ArgumentsLength - 1].IsNull)
                return new Tuple<bool, string>(false,
                    $"Expected '1' Argument of type string, " +
                    $"and '{ArgumentsLength - 1}' of callback");

            return new Tuple<bool, string>(true, null);
        }
    }
}
