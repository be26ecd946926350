/*
 * Lets script code call .NET methods on a wrapped object. When V8 invokes the function, Execute
 * walks the candidate MethodInfo array in order and uses the first one whose parameters accept the
 * arguments. ConvertArgs turns each CefV8Value into a .NET value through ConvertArg and
 * ConvertArray, wraps script functions as delegates, and rejects a candidate on any mismatch.
 * Execute then finishes the conversion for JSON objects and enums, fills default parameter values,
 * invokes the method and turns the result back into a V8 value. Failures come back to V8 as the
 * exception text, and the receiver and non-function arguments are disposed after each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xilium.CefGlue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxneVia.BL.Interfaces.ODKv2;
using Ixnevia.ODK.Common;
using CEFBrowserProcess.Common;

namespace CEFBrowserProcess.V8
{
    class DynamicObjectFuncHandler : CefV8Handler
    {
        /// <summary>
        /// Candidate overloads, tried in array order; an earlier entry wins when several fit the
        /// same arguments.
        /// </summary>
        private readonly MethodInfo[] _methodInfo;
        /// <summary>
        /// Target object that every candidate is invoked on; its runtime type name appears in error
        /// messages.
        /// </summary>
        private readonly object _instance;

        /// <summary>
        /// Converters passed to Json.NET when a script object argument is deserialized into its
        /// parameter type in Execute. The base class adds none, so a subclass overrides this for
        /// types Json.NET cannot build by itself.
        /// </summary>
        protected virtual JsonConverter[] ExtraConverters
        {
            get { return new JsonConverter[] { }; }
        }

        public DynamicObjectFuncHandler(object instance, MethodInfo[] methodInfo)
        {
            _instance = instance;
            _methodInfo = methodInfo;
        }

        /// <summary>
        /// Always returns true, so CEF treats the call as handled. A failed call is signalled by a
        /// non-null exception, which V8 raises in script. A successful call whose result is null
        /// leaves returnValue null.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            returnValue = null;
            exception = null;

            object[] args = null;
            var type = _instance.GetType();
            bool isFunctionValid = false;
            // Text of the most recent invoke or result failure across candidates; it takes
            // priority over the ConvertArgs message in the final error.
            string lastTryException = "";
            object[] convertedArgs = null;
            try
            {
                foreach (var method in _methodInfo)
                {
                    var paramInfo = method.GetParameters();
                    // A parameter counts as required unless it carries both the HasDefault and
                    // Optional flags; for Foo(int a, int b = 5) only a is required.
                    var requiredParamInfo = paramInfo.Where((param) => ((param.Attributes | ParameterAttributes.HasDefault | ParameterAttributes.Optional) != param.Attributes)).ToArray();
                    args = null;
                    var targetParams = method.GetParameters();
                    // ConvertArgs indexes the target parameters by argument position, so a call
                    // with more arguments than this overload has parameters throws inside it and
                    // comes back as false. Each candidate overwrites exception, so only the last
                    // rejection message survives.
                    if (ConvertArgs(targetParams, arguments, name, out args, out exception))
                    {
                        // args has one entry per script argument, so this accepts the overload
                        // when the argument count lies between its required and total parameter
                        // counts. For example, Foo(int a, int b = 5) takes one or two arguments.
                        if ((requiredParamInfo.Count() <= args.Count()) && (args.Count() <= paramInfo.Count()))
                        {
                            convertedArgs = null;
                            // Sized to the full signature rather than the argument count, so the
                            // default-filling loop below has slots for omitted trailing
                            // parameters.
                            convertedArgs = new object[paramInfo.Length];
                            // convert arguments from Cef to .NET
                            for (int i = 0; i < args.Length; ++i)
                            {
                                Type paramType = paramInfo[i].ParameterType;
                                // JObject values come from ConvertArgs when a script object meets
                                // a class parameter. They are serialized and deserialized again so
                                // that Json.NET builds the parameter type, and an object parameter
                                // gets untyped deserialization.
                                if (args[i] is JObject)
                                {
                                    string json = JsonConvert.SerializeObject(args[i]);
                                    if (paramType == typeof(object))
                                    {
                                        convertedArgs[i] = (JsonConvert.DeserializeObject(json, null, this.ExtraConverters));
                                    }
                                    else
                                    {
                                        convertedArgs[i] = (JsonConvert.DeserializeObject(json, paramType, this.ExtraConverters));
                                    }
                                }
                                else if (paramType.IsEnum)
                                {
                                    // Enum parameters skip the type check in ConvertArgs, so a
                                    // string or an int arrives here raw.
                                    var enumStr = args[i] as string;
                                    if (enumStr != null)
                                    {
                                        try
                                        {
                                            // The parse is case-insensitive: "red" and "RED" both
                                            // give Color.Red, and Enum.Parse also accepts numeric
                                            // strings such as "2".
                                            convertedArgs[i] = Enum.Parse(paramType, enumStr, true);
                                        }
                                        catch
                                        {
                                            convertedArgs[i] = Enum.ToObject(paramType, 0); // Fallback mechanism to assign base enum value (usually unknown)
                                        }
                                    }
                                    else
                                    {
                                        // Values that are neither a string nor an int leave the
                                        // slot null.
                                        if (args[i] is int)
                                        {
                                            convertedArgs[i] = Enum.ToObject(paramType, (int)args[i]);
                                        }
                                    }
                                }
                                else
                                {
                                    // Numbers, strings, bools, arrays, delegates and null pass
                                    // through exactly as ConvertArgs produced them.
                                    convertedArgs[i] = args[i];
                                }
                            }

                            // fill defaut paramater values to fit target method signature
                            try
                            {
                                // Omitted trailing parameters take their declared defaults: Foo(1)
                                // on Foo(int a, int b = 5) invokes Foo(1, 5).
                                for (var paramNum = args.Length; paramNum < paramInfo.Count(); ++paramNum)
                                {
                                    convertedArgs[paramNum] = paramInfo[paramNum].DefaultValue;
                                }

                                // An exception thrown by the method itself arrives wrapped by
                                // reflection in the catch below, and the loop goes on to try the
                                // next candidate.
                                var res = method.Invoke(_instance, convertedArgs);

                                try
                                {
                                    if (res != null)
                                    {
                                        // A null result leaves returnValue null, and the call
                                        // still counts as a success.
                                        returnValue = CefFunc.ConvertAndSetValue(res, null, null);
                                    }
                                    // Set only after the result converts, so a conversion failure
                                    // here still produces the error in finally.
                                    isFunctionValid = true;
                                }
                                catch (Exception resException)
                                {
                                    RendererLogger.Instance.Error("Could not execute " + name + " on " + type.Name, resException);
                                    lastTryException = resException.ToString();
                                }

                                // Stops after the first candidate that was invoked, even when
                                // converting its result failed; later overloads are not tried in
                                // that case.
                                break;
                            }
                            catch (Exception methodException)
                            {
                                lastTryException = methodException.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RendererLogger.Instance.Error("Could not execute " + name + " on " + type.Name, ex);
            }
            finally
            {
                convertedArgs = null;

                // The detail text is the last invoke or result failure if there is one, otherwise
                // the last ConvertArgs message, otherwise a generic mismatch text. For example,
                // when no candidate fits two arguments the message reads "Failed to execute foo on
                // Bar with 2 arguments. details: arguments are not match".
                if (!isFunctionValid)
                {
                    exception = string.Format("Failed to execute {0} on {1} with {2} arguments. details: {3} ", name, type.Name, arguments.Length,
                        string.IsNullOrEmpty(lastTryException) ? (string.IsNullOrEmpty(exception) ? "arguments are not match" : exception) : lastTryException);
                    RendererLogger.Instance.LogError(exception);
                }

                // Runs on success and failure alike and releases the receiver handle passed in for
                // this call.
                if (obj != null)
                {
                    obj.Dispose();
                    obj = null;
                }

                if (arguments != null)
                {
                    foreach (var arg in arguments)
                    {
                        // Function arguments are not disposed, because ConvertArgs handed them to
                        // the PluginCefFunc objects behind the delegates the method received.
                        if (!arg.IsDisposed && !arg.IsFunction)
                        {
                            try
                            {
                                arg.Dispose();
                            }
                            catch (Exception ex)
                            {
                                // A dispose failure goes only to the disk log; the error reported
                                // to script was already set above.
                                lastTryException = string.Format("IxneviaPluginCefV8Handler handler function [{0}] dispose [{1}] arg error: {2}",
                                            name, arg.GetType().ToString(), ex.ToString());

                                Program.logErrorToDisk(lastTryException);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Converts the script arguments for one candidate, position by position, into
        /// i_ConvertedArgs. It returns false as soon as one argument cannot fit, with i_Exception
        /// set except for an array mismatch. Any exception, including an argument index past the
        /// candidate's parameter list, is caught and reported as false.
        /// </summary>
        private bool ConvertArgs(IList<ParameterInfo> i_TargetParams, IList<CefV8Value> i_Arguments, string i_Name, out object[] i_ConvertedArgs, out string i_Exception)
        {
            i_Exception = null;
            i_ConvertedArgs = null;

            i_ConvertedArgs = new object[i_Arguments.Count];
            object convertedArg = null;
            try
            {
                for (int index = 0; index < i_Arguments.Count; ++index)
                {
                    var targetArg = i_TargetParams[index].ParameterType;
                    var arg = i_Arguments[index];


                    convertedArg = null;

                    // A script array matches only an array parameter, and a non-array only a
                    // non-array parameter; this rejection leaves i_Exception null.
                    if (targetArg.IsArray != arg.IsArray)
                    {
                        return false;
                    }

                    // handle callbacks
                    if (arg.IsFunction)
                    {
                        // A script function needs a delegate parameter. The exact Action shapes
                        // below pick the PluginCefFunc method that the delegate is bound to.
                        if (typeof(MulticastDelegate).IsAssignableFrom(targetArg) == false)
                        {
                            i_Exception = GenericCefFunctionHandler.ParamError(i_Name, index, targetArg, null);
                            return false;
                        }

                        var actionType = string.Empty;
                        if (targetArg == typeof(Action<object>))
                        {
                            actionType = nameof(PluginCefFunc.ExecuteCallback);
                        }
                        else if (targetArg == typeof(Action<object, object>))
                        {
                            actionType = nameof(PluginCefFunc.ExecuteCallback2);
                        }
                        else if (targetArg == typeof(Action<object, object, object>))
                        {
                            actionType = nameof(PluginCefFunc.ExecuteCallback3);
                        }
                        else if (targetArg == typeof(Action<object, object, object, object>))
                        {
                            actionType = nameof(PluginCefFunc.ExecuteCallback4);
                        }
                        else if (targetArg == typeof(Action<object[]>))
                        {
                            actionType = nameof(PluginCefFunc.ExecuteCallbackArray);
                        }

                        if (string.IsNullOrEmpty(actionType))
                        {
                            i_Exception = string.Format("argument '{0}' error: unsupported .NET callback format. only the following callback are supported: ", index) +
                                "Action<object>, Action<objectobject>, Action<object, object, object>";
                            return false;
                        }

                        // The PluginCefFunc keeps the script function together with the current V8
                        // context, which the delegate uses when it calls back into script.
                        var hanlder = new PluginCefFunc(i_Name, CefV8Context.GetCurrentContext(), arg);

                        try
                        {
                            // Binds the instance method named by actionType to the delegate type;
                            // a signature mismatch throws and rejects the candidate.
                            convertedArg = Delegate.CreateDelegate(targetArg, hanlder, actionType);
                        }
                        catch (Exception ex)
                        {
                            hanlder = null;
                            i_Exception = "unsupported .NET callback format " +
                                string.Format("(func:'{0}' arg:'{1}' ex:{2}).", i_Name, index, ex.ToString());
                            return false;
                        }

                        i_ConvertedArgs[index] = convertedArg;
                        continue;
                    }

                    // An array parameter is converted with its element type, so int[] passes int
                    // and gets back an int[] built by ConvertArray. Other parameters pass their
                    // own type.
                    convertedArg = ConvertArg(arg, targetArg.IsArray ? targetArg.GetElementType() : targetArg);
                    // Null results, such as script null or undefined, skip the type check, and so
                    // do enum targets, which Execute resolves.
                    if (convertedArg != null && targetArg.BaseType != typeof(Enum))
                    {
                        var badValue = false;
                        // A script object for a parameter of another class goes on as a JObject,
                        // which Execute deserializes into the parameter type.
                        if (arg.IsObject && !arg.IsArray && targetArg.IsClass && !targetArg.IsInstanceOfType(convertedArg))
                        {
                            // ConvertArg returns a script object as a JSON string, so it is parsed
                            // here; for example, {x:1} for a Point parameter becomes a JObject.
                            convertedArg = JObject.Parse((string)convertedArg);
                        }
                        else if (targetArg.IsInstanceOfType(convertedArg) == false)
                        {
                            //pass int as uint in case input arg type is different then the required type
                            var isTargetArgUInt = targetArg == typeof(uint) || targetArg == typeof(int) || targetArg == typeof(long) || targetArg == typeof(ulong);
                            // Integer kinds are interchangeable, so a script 5 read as an int for
                            // a long parameter becomes 5L. Any other type mismatch, such as a
                            // string for an int, rejects the candidate.
                            var isConvertedArgUInt = convertedArg.GetType() == typeof(uint) || convertedArg.GetType() == typeof(int) || convertedArg.GetType() == typeof(uint)
                                || convertedArg.GetType() == typeof(long) || convertedArg.GetType() == typeof(ulong);
                            if (isTargetArgUInt && isConvertedArgUInt)
                            {
                                if (targetArg == typeof(ulong))
                                    convertedArg = Convert.ToUInt64(convertedArg);
                                else if (targetArg == typeof(long))
                                    convertedArg = Convert.ToInt64(convertedArg);
                                else if (targetArg == typeof(uint))
                                    convertedArg = Convert.ToUInt32(convertedArg);
                                else
                                    convertedArg = Convert.ToInt32(convertedArg);
                            }
                            else
                            {
                                badValue = true;
                            }
                        }

                        if (badValue == true)
                        {
                            i_Exception = GenericCefFunctionHandler.ParamError(i_Name, index, targetArg, convertedArg);
                            return false;
                        }
                    }

                    i_ConvertedArgs[index] = convertedArg;
                }
            }
            catch (Exception ex)
            {
                // Reports the value that was being converted when the exception hit. If the
                // exception came before the current argument was reset, this is still the previous
                // argument's value.
                i_Exception = string.Format("Convert args [{0}]: [{1}] [{2}] exception",
                    i_Name, convertedArg, convertedArg != null ? convertedArg.GetType().ToString() : "null");

                var convertedType = (convertedArg?.GetType().ToString() ?? "null");
                RendererLogger.Instance.Error(string.Format("Convert args [{0}]: [{1}] [{2}]", i_Name, convertedArg, convertedType), ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one V8 value as a .NET value, with i_ArrayBaseType as the target type or element
        /// type. The target type first picks the matching reader; if that fails, the value's own V8
        /// kind decides; finally numbers are coerced to the target numeric type. Arrays and objects
        /// return early, as an Array and as a JSON string.
        /// </summary>
        private object ConvertArg(CefV8Value i_Arg, Type i_ArrayBaseType)
        {
            object convertedArg = null;
            // Unsigned reads are allowed only when no target type is given or the target is uint
            // or ulong; for other targets a uint-kind value falls through to the later checks.
            bool isUIntValid = (i_ArrayBaseType == null || i_ArrayBaseType == typeof(ulong) || i_ArrayBaseType == typeof(uint));

            if (i_ArrayBaseType != null && !i_Arg.IsArray && !i_Arg.IsObject)
            {
                if ((i_ArrayBaseType == typeof(ulong) || i_ArrayBaseType == typeof(uint)) && i_Arg.IsUInt)
                {
                    convertedArg = i_Arg.GetUIntValue();
                }
                else if (i_ArrayBaseType == typeof(byte) && i_Arg.IsInt)
                {
                    convertedArg = (byte)i_Arg.GetIntValue();
                }
                else if (i_ArrayBaseType == typeof(double) && i_Arg.IsDouble)
                {
                    convertedArg = i_Arg.GetDoubleValue();
                }
                else if (i_ArrayBaseType == typeof(int) && i_Arg.IsInt)
                {
                    convertedArg = i_Arg.GetIntValue();
                }

                // This chain runs after the one above rather than as part of it. A long target
                // with a double value becomes Int64 through Convert, which rounds, so 2.7 gives 3.
                if (i_ArrayBaseType == typeof(long) && i_Arg.IsDouble)
                {
                    convertedArg = Convert.ToInt64(i_Arg.GetDoubleValue());
                }
                else if (i_ArrayBaseType == typeof(string) && i_Arg.IsString)
                {
                    convertedArg = i_Arg.GetStringValue();
                    // A null string from CEF becomes the empty string.
                    if (!(convertedArg as string != null))
                    {
                        convertedArg = String.Empty;
                    }
                }
                else if (i_ArrayBaseType == typeof(bool) && i_Arg.IsBool)
                {
                    convertedArg = i_Arg.GetBoolValue();
                }
            }

            // Target types not handled above, and values whose kind did not match the target, fall
            // back to the value's own kind.
            if (convertedArg == null)
            {
                if (i_Arg.IsString)
                {
                    convertedArg = i_Arg.GetStringValue();
                    if(!(convertedArg as string != null))
                    {
                        convertedArg = String.Empty;
                    }
                }
                else if (i_Arg.IsInt)
                {
                    var intVal = i_Arg.GetIntValue();
                    if(i_ArrayBaseType == typeof(byte))
                    {
                        convertedArg = (byte)intVal;
                    }
                    else
                    {
                        convertedArg = intVal;
                    }
                }
                else if (i_Arg.IsUInt && isUIntValid)
                {
                    convertedArg = i_Arg.GetUIntValue();
                }
                else if (i_Arg.IsDouble)
                {
                    convertedArg = i_Arg.GetDoubleValue();
                }
                else if (i_Arg.IsBool)
                {
                    convertedArg = i_Arg.GetBoolValue();
                }
                else if (i_Arg.IsArray)
                {
                    // Returned without the numeric coercion below; ConvertArray converts each
                    // element against the element type.
                    return ConvertArray(i_Arg, i_ArrayBaseType);
                }
                else if (i_Arg.IsObject)
                {
                    // Script objects come back as a JSON string, which ConvertArgs parses into a
                    // JObject for class parameters.
                    return Convertors.ConvertCefObjectToJSON(i_Arg);
                }
            }

            // Aligns the numeric type with the target: a script 7 read as an int becomes 7.0 for a
            // double parameter and 7u for a uint parameter. Convert throws on out-of-range values,
            // such as -1 for uint, and ConvertArgs turns that into a rejected candidate.
            if (convertedArg != null && i_ArrayBaseType != null)
            {
                if (convertedArg.GetType() != i_ArrayBaseType)
                {
                    if (i_ArrayBaseType == typeof(ulong))
                    {
                        convertedArg = Convert.ToUInt64(convertedArg);
                    }
                    else if (i_ArrayBaseType == typeof(long))
                    {
                        convertedArg = Convert.ToInt64(convertedArg);
                    }
                    else if (i_ArrayBaseType == typeof(uint))
                    {
                        convertedArg = Convert.ToUInt32(convertedArg);
                    }
                    else if (i_ArrayBaseType == typeof(int))
                    {
                        convertedArg = Convert.ToInt32(convertedArg);
                    }
                    else if (i_ArrayBaseType == typeof(double))
                    {
                        // A value that V8 holds as a double is read again as a double, rather than
                        // converting whatever was produced above.
                        if (i_Arg.IsDouble)
                        {
                            convertedArg = i_Arg.GetDoubleValue();
                        }
                        else
                        {
                            convertedArg = Convert.ToDouble(convertedArg);
                        }
                    }
                }
            }

            return convertedArg;
        }

        /// <summary>
        /// Builds an array of i_ArrayBaseType with one converted entry per script element. A nested
        /// array type passes its element type down, so each inner element is converted against it.
        /// </summary>
        private object ConvertArray(CefV8Value i_Arg, Type i_ArrayBaseType)
        {
            int i = 0;
            try
            {
                var arrLength = i_Arg.GetArrayLength();
                var returnedArray = Array.CreateInstance(i_ArrayBaseType, arrLength);

                var isEnum = i_ArrayBaseType.BaseType == typeof(Enum);

                for (i = 0; i < arrLength; i++)
                {
                    var convertedValue = ConvertArg(i_Arg.GetValue(i), i_ArrayBaseType.IsArray ? (Type)i_ArrayBaseType.GetElementType() : i_ArrayBaseType);
                    if (isEnum)
                    {
                        // Enum elements are parsed from the converted value's text, so both "Red"
                        // and 2 become Color.Red when Red is 2; matching here is case-sensitive.
                        convertedValue = Enum.Parse(i_ArrayBaseType, convertedValue.ToString());
                    }

                    returnedArray.SetValue(convertedValue, i);
                }

                return returnedArray;
            }
            catch (Exception ex)
            {
                // Logs the element type and the failing index before rethrowing, so ConvertArgs
                // still rejects the candidate.
                Program.logErrorToDisk(string.Format("ConvertArray error(type {0}, index {1}): {2}", i_ArrayBaseType, i, ex.ToString()));
                throw ex;
            }
        }
     
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// CEF calls this when the handler is released, and it runs the non-disposing path of
        /// Dispose.
        /// </summary>
        protected override void OnReleased()
        {
            Dispose(false);
        }
    }
}
