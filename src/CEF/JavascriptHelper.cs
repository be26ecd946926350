/*
 * Moves values between V8 and host code: it parses JSON into V8 values, reads typed properties
 * with fallbacks, sets string and int properties, calls page callbacks and disposes argument
 * handles. Each getter fetches through GetValueForId and disposes that handle before returning, so
 * callers get plain .NET values and hold no V8 handle. Register replaces the process-wide Json.NET
 * defaults, so it affects every later JsonConvert call that relies on them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF
{
    /// <summary>
    /// Reads and writes V8 values for the host code.
    /// </summary>
    internal static class JavascriptHelper
    {
        /// <summary>
        /// JSON handed to pages keeps date strings as strings, as the page's JSON.parse does.
        /// </summary>
        public static void Register()
        {
            // Without this, Json.NET's default turns date-like strings into DateTime values.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        }

        /// <summary>
        /// Parses a JSON string value into a V8 value; empty or invalid JSON gives null.
        /// </summary>
        public static CefV8Value ParseV8Object(CefV8Context context, CefV8Value jsonString)
        {
            try
            {
                // A null from the conversion also becomes a V8 null, so callers never get a C#
                // null back.
                return CefFunc.ConvertAndSetValue(JsonConvert.DeserializeObject<JToken>(jsonString.GetStringValue()), null) ?? CefV8Value.CreateNull();
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the page gets null for bad JSON just as
                // for a JSON null.
                Program.logErrorToDisk($"ParseV8Object error: {ex.Message}");
                return CefV8Value.CreateNull();
            }
        }

        public static string GetStringValueForId(this CefV8Value obj, string id)
        {
            using (var value = GetValueForId(obj, id))
            {
                // A missing key, a target that is not an object, and a value that is not a string
                // all give null. The handle is disposed only after the string has been copied out.
                return value != null && value.IsString ? value.GetStringValue() : null;
            }
        }

        public static int GetIntValueForId(this CefV8Value obj, string id)
        {
            using (var value = GetValueForId(obj, id))
            {
                // A missing key and a real 0 both read as 0. A double such as 1.5 is not IsInt, so
                // it also gives 0.
                return value != null && value.IsInt ? value.GetIntValue() : 0;
            }
        }

        public static uint GetUIntValueForId(this CefV8Value obj, string id)
        {
            using (var value = GetValueForId(obj, id))
            {
                // A negative number such as -1 is not IsUInt, so it reads as 0.
                return value != null && value.IsUInt ? value.GetUIntValue() : 0;
            }
        }

        public static bool GetBoolValueForId(this CefV8Value obj, string id, bool defaultValue)
        {
            using (var value = GetValueForId(obj, id))
            {
                // A value of another type, such as the string "true", gives defaultValue.
                return value != null && value.IsBool ? value.GetBoolValue() : defaultValue;
            }
        }

        private static CefV8Value GetValueForId(CefV8Value obj, string id)
        {
            // HasValue is checked first, so an absent key creates no handle. A null return is
            // skipped by the callers' using blocks.
            return obj != null && obj.IsObject && obj.HasValue(id) ? obj.GetValue(id) : null;
        }

        public static void SetStringValue(this CefV8Value obj, string key, string value)
        {
            // The temporary handle is disposed after SetValue, and the property stays on the
            // object.
            using (var v8Value = CefV8Value.CreateString(value))
            {
                obj.SetValue(key, v8Value, CefV8PropertyAttribute.None);
            }
        }

        public static void SetIntValue(this CefV8Value obj, string key, int value)
        {
            using (var v8Value = CefV8Value.CreateInt(value))
            {
                obj.SetValue(key, v8Value, CefV8PropertyAttribute.None);
            }
        }

        /// <summary>
        /// Calls the page's callback with one result argument in the current context.
        /// </summary>
        public static void ExecuteCallback(this CefV8Value callback, CefV8Value result)
        {
            // A callback that is not a function, such as an omitted argument, is ignored silently.
            if (callback == null || !callback.IsFunction)
            {
                return;
            }
            // The callback's return value is disposed unread. The result handle is not disposed
            // here and stays with the caller.
            using (callback.ExecuteFunction(null, new[] { result }))
            {
            }
        }

        public static void DisposeArray(string name, CefV8Value[] args, bool keepFunctions)
        {
            args.DisposeArray(name, keepFunctions);
        }

        /// <summary>
        /// Disposes the argument handles; with keepFunctions the functions stay for a later call.
        /// </summary>
        public static void DisposeArray(this CefV8Value[] args, string name, bool keepFunctions = false)
        {
            if (args == null)
            {
                return;
            }
            foreach (var arg in args)
            {
                try
                {
                    // Null and already disposed entries are skipped, so a second pass over the
                    // same array is harmless. With keepFunctions, functions survive so a CefFunc
                    // can still call them later.
                    if (arg == null || arg.IsDisposed || (keepFunctions && arg.IsFunction))
                    {
                        continue;
                    }
                    arg.Dispose();
                }
                catch (Exception ex)
                {
                    // A failed dispose is logged, and the loop goes on with the remaining
                    // arguments.
                    Program.logErrorToDisk($"DisposeArray [{name}] error: {ex.Message}");
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                // An exception from action stops the loop, and later items are not visited.
                action(item);
            }
        }
    }
}
