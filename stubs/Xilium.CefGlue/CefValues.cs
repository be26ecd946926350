// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the typed containers that travel between processes (CefValue,
// CefListValue, CefDictionaryValue, CefProcessMessage) and their mapping to and from JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xilium.CefGlue
{
    /// <summary>
    /// Keeps every value as a plain .NET object in the shapes CefData lists, and the handle classes
    /// wrap those objects. Getters hand out handles over the same list or dictionary, while Copy
    /// and SetList store deep copies. CefData also turns JSON into such values and back: whole
    /// numbers in int range become Int, and byte arrays are written as base64 strings.
    /// </summary>
    public enum CefValueType
    {
        Invalid,
        Null,
        Bool,
        Int,
        Double,
        String,
        Binary,
        Dictionary,
        List,
    }

    public enum CefProcessId
    {
        Browser,
        Renderer,
    }

    /// <summary>
    /// The entries are null, bool, int, double, string, byte[], List&lt;object&gt; (a list) and
    /// SortedDictionary&lt;string, object&gt; (a dictionary, its keys in order as CEF keeps them).
    /// </summary>
    internal static class CefData
    {
        public static CefValueType TypeOf(object value)
        {
            switch (value)
            {
                case null: return CefValueType.Null;
                case bool _: return CefValueType.Bool;
                case int _: return CefValueType.Int;
                case double _: return CefValueType.Double;
                case string _: return CefValueType.String;
                case byte[] _: return CefValueType.Binary;
                case List<object> _: return CefValueType.List;
                default: return CefValueType.Dictionary;
            }
        }

        public static SortedDictionary<string, object> NewDictionary() => new SortedDictionary<string, object>(StringComparer.Ordinal);

        public static object Copy(object value)
        {
            switch (value)
            {
                case byte[] bytes: return bytes.ToArray();
                case List<object> list: return list.Select(Copy).ToList();
                case SortedDictionary<string, object> dictionary:
                    var copy = NewDictionary();
                    foreach (var pair in dictionary)
                    {
                        copy[pair.Key] = Copy(pair.Value);
                    }
                    return copy;
                default: return value;
            }
        }

        /// <summary>Parses one JSON text; dates stay strings.</summary>
        public static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read())
                {
                    throw new JsonReaderException("Additional text after the JSON value.");
                }
                return token;
            }
        }

        /// <summary>Whole numbers in int range become Int, other numbers Double.</summary>
        public static object FromJson(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined: return null;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.Integer:
                    var number = (double)token;
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                case JTokenType.Float: return (double)token;
                case JTokenType.Array: return token.Select(FromJson).ToList();
                case JTokenType.Object:
                    var dictionary = NewDictionary();
                    foreach (var property in ((JObject)token).Properties())
                    {
                        dictionary[property.Name] = FromJson(property.Value);
                    }
                    return dictionary;
                default: return token.ToString();
            }
        }

        public static JToken ToJson(object value)
        {
            switch (value)
            {
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case List<object> list: return new JArray(list.Select(ToJson));
                case SortedDictionary<string, object> dictionary: return new JObject(dictionary.Select(p => new JProperty(p.Key, ToJson(p.Value))));
                default: return new JValue(value);
            }
        }
    }

    /// <summary>One value; a list or dictionary in it is shared with where it came from.</summary>
    public sealed class CefValue : IDisposable
    {
        private readonly object m_value;

        internal CefValue(object value)
        {
            m_value = value;
        }

        public CefValueType GetValueType() => CefData.TypeOf(m_value);

        public bool GetBool() => m_value is bool b && b;

        public int GetInt() => m_value is int i ? i : 0;

        public double GetDouble() => m_value is int i ? i : m_value is double d ? d : 0;

        public string GetString() => m_value as string;

        public CefDictionaryValue GetDictionary() => m_value is SortedDictionary<string, object> d ? new CefDictionaryValue(d) : null;

        public CefListValue GetList() => m_value is List<object> l ? new CefListValue(l) : null;

        public void Dispose()
        {
        }
    }

    /// <summary>A handle to a list; setting a list or dictionary into it stores a copy.</summary>
    public sealed class CefListValue : IDisposable
    {
        internal readonly List<object> m_items;

        internal CefListValue(List<object> items)
        {
            m_items = items;
        }

        public static CefListValue Create() => new CefListValue(new List<object>());

        public int Count => m_items.Count;

        public CefListValue Copy() => new CefListValue((List<object>)CefData.Copy(m_items));

        private object At(int index) => index >= 0 && index < m_items.Count ? m_items[index] : null;

        public CefValueType GetValueType(int index) => index >= 0 && index < m_items.Count ? CefData.TypeOf(m_items[index]) : CefValueType.Invalid;

        public CefValue GetValue(int index) => index >= 0 && index < m_items.Count ? new CefValue(m_items[index]) : null;

        public bool GetBool(int index) => new CefValue(At(index)).GetBool();

        public int GetInt(int index) => new CefValue(At(index)).GetInt();

        public double GetDouble(int index) => new CefValue(At(index)).GetDouble();

        public string GetString(int index) => At(index) as string;

        public CefListValue GetList(int index) => new CefValue(At(index)).GetList();

        public CefDictionaryValue GetDictionary(int index) => new CefValue(At(index)).GetDictionary();

        private bool Set(int index, object value)
        {
            if (index < 0)
            {
                return false;
            }
            while (m_items.Count <= index)
            {
                m_items.Add(null);
            }
            m_items[index] = value;
            return true;
        }

        public bool SetNull(int index) => Set(index, null);

        public bool SetBool(int index, bool value) => Set(index, value);

        public bool SetInt(int index, int value) => Set(index, value);

        public bool SetDouble(int index, double value) => Set(index, value);

        public bool SetString(int index, string value) => Set(index, value ?? "");

        /// <summary>
        /// Always stores a deep copy and leaves value usable. CEF instead takes over a list that
        /// has no owner and invalidates the passed reference, copying only a list that is already
        /// owned elsewhere.
        /// </summary>
        public bool SetList(int index, CefListValue value) => value != null && Set(index, CefData.Copy(value.m_items));

        public void Dispose()
        {
        }
    }

    /// <summary>A handle to a dictionary; its keys come in order.</summary>
    public sealed class CefDictionaryValue : IDisposable
    {
        internal readonly SortedDictionary<string, object> m_items;

        internal CefDictionaryValue(SortedDictionary<string, object> items)
        {
            m_items = items;
        }

        public bool HasKey(string key) => key != null && m_items.ContainsKey(key);

        public string[] GetKeys() => m_items.Keys.ToArray();

        private object At(string key) => key != null && m_items.TryGetValue(key, out var value) ? value : null;

        public CefValueType GetValueType(string key) => HasKey(key) ? CefData.TypeOf(m_items[key]) : CefValueType.Invalid;

        public CefValue GetValue(string key) => HasKey(key) ? new CefValue(m_items[key]) : null;

        public CefListValue GetList(string key) => new CefValue(At(key)).GetList();

        public void Dispose()
        {
        }
    }

    /// <summary>A named message with an argument list; Arguments is a handle to that very list.</summary>
    public sealed class CefProcessMessage : IDisposable
    {
        private readonly List<object> m_arguments;

        private CefProcessMessage(string name, List<object> arguments)
        {
            Name = name;
            m_arguments = arguments;
        }

        public static CefProcessMessage Create(string name) => new CefProcessMessage(name ?? "", new List<object>());

        public string Name { get; }

        public CefListValue Arguments => new CefListValue(m_arguments);

        public CefProcessMessage Copy() => new CefProcessMessage(Name, (List<object>)CefData.Copy(m_arguments));

        public void Dispose()
        {
        }
    }
}
