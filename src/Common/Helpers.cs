using Ixnevia.Cef;
using Xilium.CefGlue;
using System;
using System.Reflection;

using Ixnevia.ODK.Common.Attributes;
using IxneviaAttributes = Ixnevia.ODK.Common.Attributes;
using CEFBrowserProcess.IxneviaCef;

namespace CEFBrowserProcess.Common
{
    /// <summary>
    /// Helpers Common class
    /// </summary>
    public static class Helpers
    {

        /// <summary>
        /// Checks if a type has an attribute
        /// </summary>
        /// <typeparam name="T">Type to check if contains Attribute T</typeparam>
        /// <param name="eventInfo">Metadata information of the passed Type</param>
        /// <returns>True if Type contains Attribute T, False if not</returns>
        public static bool HasAttribute<T>(this EventInfo eventInfo) where T : System.Attribute
        {
           // Returns false when the lookup throws. That includes more than one T applied to the
           // event.
           bool isReadOnly = false;
            try
            {
                isReadOnly = (System.Attribute.GetCustomAttribute(eventInfo, typeof(T)) as T) != null;
            }
            catch { }
            return isReadOnly;
        }

        /// <summary>
        /// Check if member have attribute
        /// </summary>
        /// <typeparam name="T">Type to check if contains Attribute T</typeparam>
        /// <param name="memberInfo">Metadata information of the passed Type</param>
        /// <returns>True if Type contains Attribute T, False if not</returns>
        public static bool HasAttribute<T>(this MemberInfo memberInfo) where T : System.Attribute
        {
            // Inherited attributes count too. If several T attributes are applied, the lookup
            // throws AmbiguousMatchException and this returns false.
            bool isReadOnly = false;
            try
            {
                isReadOnly = (System.Attribute.GetCustomAttribute(memberInfo, typeof(T)) as T) != null;
            }
            catch { }
            return isReadOnly;
        }
    }
}
