using System.Collections.Generic;
using Xilium.CefGlue;

namespace CEFBrowserProcess.IxneviaCef
{
    /// <summary>
    /// Accessor for objects built from JSON: keeps the values set through it by name.
    /// </summary>
    internal class GenericJsonAccessor : CefV8Accessor
    {
        private readonly Dictionary<string, CefV8Value> m_Values = new Dictionary<string, CefV8Value>();

        protected override bool Get(string name, CefV8Value obj, out CefV8Value returnValue, out string exception)
        {
            exception = null;
            return m_Values.TryGetValue(name, out returnValue);
        }

        protected override bool Set(string name, CefV8Value obj, CefV8Value value, out string exception)
        {
            exception = null;
            m_Values[name] = value;
            return true;
        }
    }
}
