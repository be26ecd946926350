/*
 * Holds the registry of ixnevia.io functions and runs calls against it. The static constructor
 * registers each function type under the name AyncIOFunctionImplBase.GetName gives it, along with
 * the enums exposed to scripts. Execute looks up a name, creates a new function object, validates
 * the arguments and starts the function. The outcome reaches the script later through its
 * callback, so Execute reports only whether the call started.
 */
using CEFBrowserProcess.API.sync.io.enums;
using CEFBrowserProcess.Common;
using Xilium.CefGlue;
using System;
using System.Collections.Generic;

namespace CEFBrowserProcess.API.sync.io
{
    /// <summary>
    /// entry point for ixnevia.io 
    /// </summary>
    public sealed class IOPluginImpl
    {
        /// <summary>
        /// Maps names to function types; filled in the static constructor and not changed
        /// afterwards.
        /// </summary>
        private static Dictionary<string, Type> _methods;
        private static List<Tuple<string, Type>> _enums;
        static IOPluginImpl()
        {
            _methods = new Dictionary<string, Type>();
            _enums = new List<Tuple<String, Type>>();
            AddFunctionType(typeof(DirImpl));
            AddFunctionType(typeof(PathExistImpl));
            AddFunctionType(typeof(ReadTextFileImpl));
            AddFunctionType(typeof(ListenOnFileImpl));
            AddFunctionType(typeof(StopFileListenerImpl));
            AddFunctionType(typeof(ReadBinaryFileImpl));
            _enums.Add(new Tuple<string, Type>("encoding", typeof(encoding)));
            _enums.Add(new Tuple<string, Type>("fileListenerState", typeof(fileListenerState)));
        }

        /// <summary>
        /// register an ixnevia.io function 
        /// </summary>
        private static void AddFunctionType(Type func)
        {
            try
            {
                // Dictionary.Add throws on a duplicate name, so a second type with the same name
                // is logged and skipped, and the first keeps the name.
                _methods.Add(AyncIOFunctionImplBase.GetName(func), func);
            }
            catch (Exception e)
            {
                RendererLogger.Instance.Error("Error register ixnevia.io '" + func.ToString() + "' ", e);
            }
        }

        /// <summary>
        /// available methods of ixnevia.io (read only)
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Methods
        {
            get
            {
                // Returns the live key collection, which InjectMethods enumerates to create one
                // function per name.
                return _methods.Keys;
            }
        }

        public static System.Collections.Generic.List<Tuple<string, Type>> Enums
        {
            get
            {
                return _enums;
            }
        }

        public static Tuple<bool, string> Execute(string name, CefV8Value[] arguments)
        {
            Type type = null;
            if (!_methods.TryGetValue(name, out type))
            {
                return new Tuple<bool, string>(false, "Unknown function '" + name + "'");
            }

            // A new instance per call keeps each call's arguments, callback and context apart; the
            // type needs a public parameterless constructor.
            IOPluginFunction function = (IOPluginFunction)Activator.CreateInstance(type);
            Tuple<bool, string> validationResult = function.ValidateArguments(arguments);
            if (!validationResult.Item1)
            {
                return validationResult;
            }
            function.Run(arguments);

            return new Tuple<bool, string>(true, null);
        }
    }
}
