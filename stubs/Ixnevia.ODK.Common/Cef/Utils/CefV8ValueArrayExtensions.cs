// Replacement of the client's Ixnevia.Cef.Utils library extension ClearArray: releases an array of
// V8 value handles (the client's own library, not in this repository).
using Xilium.CefGlue;

namespace Ixnevia.Cef.Utils
{
    public static class CefV8ValueArrayExtensions
    {
        /// <summary>Disposes each handle of the array and sets its slot to null.</summary>
        public static void ClearArray(this CefV8Value[] values)
        {
            if (values == null)
            {
                return;
            }
            for (var i = 0; i < values.Length; i++)
            {
                values[i]?.Dispose();
                values[i] = null;
            }
        }
    }
}
