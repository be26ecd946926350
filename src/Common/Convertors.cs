/*
 * Converts values between CEF V8 and Newtonsoft JSON in both directions. Outbound,
 * ConvertCefObjectToJObject and ConvertCefArrayToJArray walk a V8 value recursively, calling each
 * other for nested values and GetPrimitive for leaves, optionally guided by a .NET type whose
 * property and element types decide how numbers are read. Inbound, CreateObjectFromJson
 * deserializes a string and rebuilds a V8 object or array through CefFunc.ConvertAndSetValue,
 * giving up on the whole result if any element fails. ParseJson wraps CEF's own JSON parser.
 */
using CEFBrowserProcess.IxneviaCef;
using Ixnevia.Cef;
using Xilium.CefGlue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxneVia.Client.CommonUtils.Utils;
using System;
using System.Reflection;

namespace CEFBrowserProcess.Common
{
  public  class Convertors
    {
        public static string ConvertCefObjectToJSON(CefV8Value arg, Type paramType = null)
        {
            var obj = ConvertCefObjectToJObject(arg, paramType);
            return obj.ToString(Formatting.None);
        }

        /// <summary>
        /// Each child value is disposed once converted. When paramType is given, each key is looked
        /// up as a public property of that name, and that property's type is passed to nested
        /// conversions and to GetPrimitive. A key with no matching property is converted untyped.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject ConvertCefObjectToJObject(CefV8Value arg , Type paramType = null)
        {
            var json = new Newtonsoft.Json.Linq.JObject();
            foreach (var key in arg.GetKeys())
            {
                using (var val = arg.GetValue(key))
                {
                    var propInfo = paramType != null ? paramType.GetProperty(key) : null;

                    // Functions have no JSON form, so their keys are left out of the result.
                    if (val.IsFunction)
                    {
                        continue;
                    }

                    // Tested before IsObject so that arrays become a JArray rather than being
                    // walked as keyed objects.
                    if (val.IsArray)
                    {
                        json[key] = ConvertCefArrayToJArray(val , propInfo != null ? propInfo.PropertyType : null);
                        continue;
                    }

                    if (val.IsObject)
                    {
                        json[key] = ConvertCefObjectToJObject(val , propInfo != null ? propInfo.PropertyType : null);
                        continue;
                    }

                    //primitive case
                    json[key] = GetPrimitive(val , propInfo);
                }
            }
            
            return json;
        }

        public static DateTime ConvertWebKitTime(long webkitEpoch)
        {
            // Subtracts a fixed offset and divides by 1,000,000 with integer division, dropping
            // any remainder. The quotient is read as Unix seconds in UTC.
            return DateTimeOffset.FromUnixTimeSeconds((webkitEpoch - 11644473600000000L) / 1000000L).UtcDateTime;
        }

        /// <summary>
        /// Null, bool, string and date values map directly. A number with a known, non-string
        /// property type is read by that type: uint or ulong as unsigned, double or float as
        /// double, any other type as int.
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken GetPrimitive(Xilium.CefGlue.CefV8Value v , PropertyInfo paramInfo = null)
        {
            Newtonsoft.Json.Linq.JToken val = null;
            if (v.IsNull)
            {
                val = null;
            }
            else if (v.IsBool)
            {
                val = v.GetBoolValue();
            }
            else if (v.IsString)
            {
                val = v.GetStringValue();
            }
            else if(v.IsDate)
            {
                val = ConvertWebKitTime(v.GetDateValue().Ticks);
            }
            else
            {
                var type = paramInfo != null ? paramInfo.PropertyType : null;
                bool maybeInt = v.IsInt || v.IsUInt || v.IsDouble;
                if (type != null && maybeInt && type != typeof(string))
                {
                    if (type == typeof(ulong) || type == typeof(uint))
                    {
                        return v.GetUIntValue();
                    }

                    if (type == typeof(double) || type == typeof(float))
                    {
                        return v.GetDoubleValue();
                    }

                    return v.GetIntValue();
                }

                // Reached when no usable type is known, which includes every array element because
                // ConvertCefArrayToJArray passes no property info. Examples: 3.5 keeps its
                // fraction and stays 3.5, -2.0 becomes long -2, and 7.0 becomes ulong 7.
                var d = v.GetDoubleValue();
                if (d - Math.Floor(d) != 0)
                {
                    return d;
                }
                if (d < 0)
                {
                    return (long)d;
                }
                else
                {
                    return (ulong)d;
                }
            }
            return val;
        }

        /// <summary>
        /// Type.GetElementType yields a type only for .NET arrays, so a List&lt;T&gt; target gives
        /// untyped elements. Null entries stay null, nested arrays and objects recurse, and
        /// everything else goes through GetPrimitive.
        /// </summary>
        public static Newtonsoft.Json.Linq.JArray ConvertCefArrayToJArray(CefV8Value val , Type paramType = null)
        {
            var arr = new Newtonsoft.Json.Linq.JArray();
            for (int i = 0; i < val.GetArrayLength(); i++)
            {
                using CefV8Value obj = val.GetValue(i);

                var objParamType = paramType != null ? paramType.GetElementType() : null;
                if (obj.IsNull)
                {
                    arr.Add(null);
                }
                else if (obj.IsArray)
                {
                    arr.Add(ConvertCefArrayToJArray(obj , objParamType));
                }
                else if(obj.IsObject)
                {
                    arr.Add(ConvertCefObjectToJObject(obj , objParamType));
                }
                else
                {
                    //value types
                    arr.Add(GetPrimitive(obj));
                }
            }
            return arr;
        }

        /// <summary>
        /// the application is responsible for releasing the reference
        /// </summary>
        /// <example>
        /// using(var obj = ParseJson("")) { }
        /// </example>
        public static CefValue ParseJson(string value)
        {
            // Null or empty input and any parse exception both return null, so a caller cannot
            // tell empty JSON from invalid JSON. Trailing commas are accepted.
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                
                return CefRuntime.ParseJson(value, CefJsonParserOptions.AllowTrailingCommas);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only a JObject or JArray result produces a V8 value; any other deserialized result
        /// returns null. Both builders receive a null accessor.
        /// </summary>
        internal static CefV8Value CreateObjectFromJson(ref string strVal, CefFunc i_Func = null)
        {
            object val = JsonUtils.Deserialize(ref strVal);
            if (val == null)
                return null;

            if (val is JObject)
            {
                GenericJsonAccessor accessor = null;
                return CreateCefObjectFromJavascriptObject(val as JObject, accessor, i_Func);
            }
            else if (val is JArray)
            {
                GenericJsonAccessor accessor = null;
                return CreateCefObjectFromArray(val as JArray, accessor, i_Func);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// All or nothing: if any member converts to null, the partly built object is disposed and
        /// null is returned. Each converted value is disposed after SetValue has copied it in.
        /// </summary>
        internal static CefV8Value CreateCefObjectFromJavascriptObject(
            JObject jsObj, CefV8Accessor accessor, CefFunc i_Func = null)
        {
            var obj = CefV8Value.CreateObject(accessor);
            foreach (var pair in jsObj)
            {
                using (var valIn = CefFunc.ConvertAndSetValue(pair.Value, accessor, i_Func, false))
                {
                    if (valIn == null)
                    {
                        obj.Dispose();
                        obj = null;
                        break;
                    }

                    obj.SetValue(pair.Key, valIn);
                }
            }
            return obj;
        }

        /// <summary>
        /// Follows the same all-or-nothing rule, with the V8 array created at full length and then
        /// filled index by index.
        /// </summary>
        internal static CefV8Value CreateCefObjectFromArray(
            JArray array, CefV8Accessor accessor, CefFunc i_Func = null )
        {
            var size = array.Count;
            var arr = CefV8Value.CreateArray(size);
            for (int i = 0; i < size; i++)
            {
                using (var valIn = CefFunc.ConvertAndSetValue(array[i], accessor, i_Func, false))
                {
                    if (valIn == null)
                    {
                        arr.Dispose();
                        arr = null;
                        break;
                    }

                    arr.SetValue(i, valIn);
                }
            }
            return arr;
        }
    }
}
