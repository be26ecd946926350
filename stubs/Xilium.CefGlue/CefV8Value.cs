// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the V8 values: CefV8Value handles over shared values (V8Data),
// their property attributes and the CefBaseTime of dates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue
{
    /// <summary>
    /// Models V8 values as shared V8Data records that any number of CefV8Value handles point to. An
    /// object remembers the context that was current when it was made, and its handles stop working
    /// once that context is no longer live. Accessor properties and function calls go out to the
    /// host's CefV8Accessor and CefV8Handler. An exception string they report is kept on the
    /// calling handle for GetException.
    /// </summary>
    [Flags]
    public enum CefV8PropertyAttribute
    {
        None = 0,
        ReadOnly = 1 << 0,
        DontEnum = 1 << 1,
        DontDelete = 1 << 2,
    }

    /// <summary>A point in time as microseconds since 1601-01-01 UTC.</summary>
    public struct CefBaseTime
    {
        public CefBaseTime(long ticks)
        {
            Ticks = ticks;
        }

        public long Ticks { get; }
    }

    internal enum V8Kind { Undefined, Null, Bool, Number, String, Date, Object, Array, Function, ArrayBuffer }

    /// <summary>One property: a data value, or (Value null) a property served by the object's accessor.</summary>
    internal sealed class V8Property
    {
        public V8Data Value;
        public CefV8PropertyAttribute Attribute;
    }

    /// <summary>A value inside the engine; any number of handles may point to it.</summary>
    internal sealed class V8Data
    {
        public readonly V8Kind Kind;
        public readonly object Primitive;             // bool, double, string or date ticks
        public readonly V8ContextData Context;        // the context an object was made in
        public readonly bool UserCreated;             // made through CefV8Value.Create*
        public readonly List<string> Order = new List<string>();
        public readonly Dictionary<string, V8Property> Props = new Dictionary<string, V8Property>();
        public readonly List<V8Data> Items = new List<V8Data>();
        public string Name;
        public CefV8Handler Handler;
        public CefV8Accessor Accessor;
        public CefUserData UserData;
        public byte[] Bytes;

        public V8Data(V8Kind kind, object primitive = null, V8ContextData context = null, bool userCreated = false)
        {
            Kind = kind;
            Primitive = primitive;
            Context = context;
            UserCreated = userCreated;
        }

        public static V8Data Undefined => new V8Data(V8Kind.Undefined);

        public bool IsObject => Kind >= V8Kind.Object;

        public double Number => Kind == V8Kind.Number ? (double)Primitive : 0;

        public bool IsWhole(double min, double max) => Kind == V8Kind.Number && Number == Math.Floor(Number) && Number >= min && Number <= max;

        public static bool TryIndex(string key, out int index) =>
            int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index.ToString(CultureInfo.InvariantCulture) == key;

        public V8Data ItemAt(int index) => index < Items.Count ? Items[index] ?? Undefined : Undefined;

        public void SetItem(int index, V8Data value)
        {
            while (Items.Count <= index)
            {
                Items.Add(null);
            }
            Items[index] = value;
        }

        public void Put(string key, V8Property property)
        {
            if (!Props.ContainsKey(key))
            {
                Order.Add(key);
            }
            Props[key] = property;
        }

        public void Remove(string key)
        {
            Props.Remove(key);
            Order.Remove(key);
        }
    }

    /// <summary>
    /// A handle to a V8 value. Dispose ends this handle only; the value lives on in whatever holds it.
    /// </summary>
    public sealed class CefV8Value : IDisposable
    {
        internal readonly V8Data m_data;
        private bool m_disposed;
        private CefV8Exception m_exception;

        internal CefV8Value(V8Data data)
        {
            m_data = data;
        }

        internal static CefV8Value Wrap(V8Data data) => data == null ? null : new CefV8Value(data);

        private static CefV8Value Create(V8Kind kind, object primitive = null) =>
            new CefV8Value(new V8Data(kind, primitive, kind >= V8Kind.Object ? V8ContextData.Current : null, kind >= V8Kind.Object));

        public static CefV8Value CreateUndefined() => Create(V8Kind.Undefined);

        public static CefV8Value CreateNull() => Create(V8Kind.Null);

        public static CefV8Value CreateBool(bool value) => Create(V8Kind.Bool, value);

        public static CefV8Value CreateInt(int value) => Create(V8Kind.Number, (double)value);

        public static CefV8Value CreateUInt(uint value) => Create(V8Kind.Number, (double)value);

        public static CefV8Value CreateDouble(double value) => Create(V8Kind.Number, value);

        public static CefV8Value CreateDate(CefBaseTime value) => Create(V8Kind.Date, value.Ticks);

        public static CefV8Value CreateString(string value) => Create(V8Kind.String, value ?? "");

        public static CefV8Value CreateObject(CefV8Accessor accessor = null, CefV8Interceptor interceptor = null)
        {
            // Here an interceptor makes CreateObject throw NotSupportedException, whereas CEF
            // creates the object and sends its named and indexed property access to the
            // interceptor.
            if (interceptor != null)
            {
                throw new NotSupportedException("The CEF stand-in has no interceptors.");
            }
            var value = Create(V8Kind.Object);
            value.m_data.Accessor = accessor;
            return value;
        }

        public static CefV8Value CreateArray(int length)
        {
            var value = Create(V8Kind.Array);
            for (var i = 0; i < length; i++)
            {
                value.m_data.Items.Add(null);
            }
            return value;
        }

        public static CefV8Value CreateFunction(string name, CefV8Handler handler)
        {
            if (handler == null)
            {
                return null;
            }
            var value = Create(V8Kind.Function);
            value.m_data.Name = name ?? "";
            value.m_data.Handler = handler;
            return value;
        }

        public static CefV8Value CreateArrayBufferWithCopy(IntPtr buffer, ulong length)
        {
            if (buffer == IntPtr.Zero && length > 0)
            {
                return null;
            }
            var value = Create(V8Kind.ArrayBuffer);
            value.m_data.Bytes = new byte[checked((int)length)];
            if (length > 0)
            {
                Marshal.Copy(buffer, value.m_data.Bytes, 0, (int)length);
            }
            return value;
        }

        private V8Data D => m_disposed ? throw new ObjectDisposedException(nameof(CefV8Value)) : m_data;

        // The object behind this handle, or null when it is no object or no longer usable.
        private V8Data Obj => D.IsObject && IsValid ? m_data : null;

        public bool IsDisposed => m_disposed;

        public bool IsValid => !m_disposed && (m_data.Context == null || m_data.Context.Live);

        public bool IsUndefined => D.Kind == V8Kind.Undefined;

        public bool IsNull => D.Kind == V8Kind.Null;

        public bool IsBool => D.Kind == V8Kind.Bool;

        public bool IsInt => D.IsWhole(int.MinValue, int.MaxValue);

        public bool IsUInt => D.IsWhole(0, uint.MaxValue);

        public bool IsDouble => D.Kind == V8Kind.Number;

        public bool IsDate => D.Kind == V8Kind.Date;

        public bool IsString => D.Kind == V8Kind.String;

        public bool IsObject => D.IsObject;

        public bool IsArray => D.Kind == V8Kind.Array;

        public bool IsFunction => D.Kind == V8Kind.Function;

        public bool IsUserCreated => Obj?.UserCreated ?? false;

        public CefV8Exception GetException() => m_exception;

        public bool IsSame(CefV8Value that)
        {
            if (that == null || !that.IsValid || !IsValid || that.m_data.Kind != m_data.Kind)
            {
                return false;
            }
            return m_data.IsObject ? that.m_data == m_data : Equals(that.m_data.Primitive, m_data.Primitive);
        }

        public bool GetBoolValue() => D.Kind == V8Kind.Bool && (bool)m_data.Primitive;

        public int GetIntValue() => IsInt ? (int)m_data.Number : IsUInt ? unchecked((int)(uint)m_data.Number) : 0;

        public uint GetUIntValue() => IsUInt ? (uint)m_data.Number : IsInt ? unchecked((uint)(int)m_data.Number) : 0;

        public double GetDoubleValue() => D.Number;

        public CefBaseTime GetDateValue() => D.Kind == V8Kind.Date ? new CefBaseTime((long)m_data.Primitive) : default(CefBaseTime);

        public string GetStringValue() => D.Kind == V8Kind.String ? (string)m_data.Primitive : null;

        public int GetArrayLength() => Obj?.Kind == V8Kind.Array ? m_data.Items.Count : 0;

        public bool HasValue(string key)
        {
            var d = Obj;
            if (d == null || key == null)
            {
                return false;
            }
            return d.Kind == V8Kind.Array && V8Data.TryIndex(key, out var index) ? index < d.Items.Count : d.Props.ContainsKey(key);
        }

        public bool HasValue(int index) => index >= 0 && HasValue(index.ToString(CultureInfo.InvariantCulture));

        public bool DeleteValue(string key)
        {
            var d = Obj;
            if (d == null || key == null)
            {
                return false;
            }
            if (d.Kind == V8Kind.Array && V8Data.TryIndex(key, out var index))
            {
                if (index < d.Items.Count)
                {
                    d.Items[index] = null;
                }
                return true;
            }
            if (d.Props.TryGetValue(key, out var property))
            {
                if ((property.Attribute & CefV8PropertyAttribute.DontDelete) != 0)
                {
                    return false;
                }
                d.Remove(key);
            }
            return true;
        }

        public CefV8Value GetValue(int index) => index < 0 ? null : GetValue(index.ToString(CultureInfo.InvariantCulture));

        public CefV8Value GetValue(string key)
        {
            var d = Obj;
            if (d == null || key == null)
            {
                return null;
            }
            m_exception = null;
            if (d.Kind == V8Kind.Array && V8Data.TryIndex(key, out var index))
            {
                return Wrap(d.ItemAt(index));
            }
            if (!d.Props.TryGetValue(key, out var property))
            {
                return Wrap(V8Data.Undefined);
            }
            if (property.Value != null)
            {
                return Wrap(property.Value);
            }
            var handled = d.Accessor.Get(key, Wrap(d), out var returnValue, out var exception);
            return Answer(handled, returnValue, exception);
        }

        /// <summary>
        /// What a handler's answer gives the page: null with the exception kept, its value, or
        /// undefined.
        /// </summary>
        private CefV8Value Answer(bool handled, CefV8Value returnValue, string exception)
        {
            if (handled && exception != null)
            {
                m_exception = CefV8Exception.Thrown(exception);
                return null;
            }
            return Wrap(handled && returnValue != null ? returnValue.m_data : V8Data.Undefined);
        }

        public bool SetValue(int index, CefV8Value value) => index >= 0 && SetValue(index.ToString(CultureInfo.InvariantCulture), value);

        public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute = CefV8PropertyAttribute.None)
        {
            var d = Obj;
            if (d == null || key == null || value == null || !value.IsValid)
            {
                return false;
            }
            m_exception = null;
            if (d.Kind == V8Kind.Array && V8Data.TryIndex(key, out var index))
            {
                d.SetItem(index, value.m_data);
                return true;
            }
            d.Props.TryGetValue(key, out var property);
            if (attribute == CefV8PropertyAttribute.None && property != null)
            {
                // A plain assignment: accessors get it through Set, read-only values ignore it.
                if (property.Value == null)
                {
                    if ((property.Attribute & CefV8PropertyAttribute.ReadOnly) == 0
                        && d.Accessor.Set(key, Wrap(d), Wrap(value.m_data), out var exception) && exception != null)
                    {
                        m_exception = CefV8Exception.Thrown(exception);
                        return false;
                    }
                }
                else if ((property.Attribute & CefV8PropertyAttribute.ReadOnly) == 0)
                {
                    property.Value = value.m_data;
                }
                return true;
            }
            // A definition: a property that can't be deleted can't be redefined either.
            if (property != null && (property.Attribute & CefV8PropertyAttribute.DontDelete) != 0
                && (property.Value == null || property.Attribute != attribute
                    || ((attribute & CefV8PropertyAttribute.ReadOnly) != 0 && property.Value != value.m_data)))
            {
                return false;
            }
            d.Put(key, new V8Property { Value = value.m_data, Attribute = attribute });
            return true;
        }

        /// <summary>Registers a property served by the accessor the object was created with.</summary>
        public bool SetValue(string key, CefV8PropertyAttribute attribute = CefV8PropertyAttribute.None)
        {
            var d = Obj;
            if (d == null || key == null || d.Accessor == null)
            {
                return false;
            }
            d.Put(key, new V8Property { Attribute = attribute });
            return true;
        }

        public bool TryGetKeys(out string[] keys)
        {
            var d = Obj;
            keys = d == null ? null : Enumerable.Range(0, d.Kind == V8Kind.Array ? d.Items.Count : 0)
                .Where(i => d.Items[i] != null)
                .Select(i => i.ToString(CultureInfo.InvariantCulture))
                .Concat(d.Order.Where(k => (d.Props[k].Attribute & CefV8PropertyAttribute.DontEnum) == 0))
                .ToArray();
            return keys != null;
        }

        public string[] GetKeys() => TryGetKeys(out var keys) ? keys : throw new InvalidOperationException("The value is no object.");

        public bool SetUserData(CefUserData userData)
        {
            var d = Obj;
            if (d == null || !d.UserCreated)
            {
                return false;
            }
            d.UserData = userData;
            return true;
        }

        public CefUserData GetUserData() => Obj?.UserData;

        /// <summary>
        /// Calls the function with obj as this (the current context's global when null). An exception
        /// makes it return null and is kept for GetException.
        /// </summary>
        public CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments)
        {
            var d = Obj;
            var context = V8ContextData.Current ?? d?.Context;
            if (d == null || d.Kind != V8Kind.Function || context == null || !context.Live
                || (obj != null && (!obj.IsValid || !obj.m_data.IsObject))
                || (arguments != null && arguments.Any(a => a == null || !a.IsValid)))
            {
                return null;
            }
            var args = (arguments ?? new CefV8Value[0]).Select(a => new CefV8Value(a.m_data)).ToArray();
            V8ContextData.Enter(context);
            try
            {
                m_exception = null;
                var handled = d.Handler.Execute(d.Name, Wrap(obj?.m_data ?? context.Global), args, out var returnValue, out var exception);
                return Answer(handled, returnValue, exception);
            }
            finally
            {
                V8ContextData.Exit(context);
            }
        }

        public void Dispose()
        {
            m_disposed = true;
        }
    }
}
