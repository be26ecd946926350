/*
 * Injects script-side enum objects for the enum types an API method or event touches, under
 * enums.<name> in the top-level object. Scanning starts from a method's parameters and RelatedType
 * attributes, or from an event handler's Invoke method. From there it descends through nullable
 * wrappers, array elements, public properties of ODKv2API-namespace types, and the generic
 * arguments of JSFunctionDescriptor subclasses. Each enum is checked against its injection
 * namespace and Browsable attribute, created once, and filled with member values as ints, JSON
 * names or member names. The static s_TypesInScan set is shared by all calls and guards the
 * recursion against types that refer back to themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using Newtonsoft.Json;
using Xilium.CefGlue;
using IxneVia.BL.Interfaces.ODKv2;
using Ixnevia.ODK.Common;
using Ixnevia.ODK.Common.Attributes;
using CEFBrowserProcess.Common;
using ODKv2API;

namespace CEFBrowserProcess.V8
{
    static class Enums
    {
        // API namespace and callback payload types being scanned on the current path, so that
        // types that refer back to themselves are not scanned again.
        private static readonly HashSet<Type> s_TypesInScan = new HashSet<Type>();

        /// <summary>
        /// Entry point for a method: its own RelatedType attributes come first, then each
        /// parameter's type and attributes. The return type is reached only through RelatedType
        /// attributes.
        /// </summary>
        internal static void ensureCustomMethodParameters(string parentPath, CefV8Value toplevel, MethodInfo mi)
        {
            if (mi == null)
            {
                return;
            }

            ensureRelatedTypesInjected(toplevel, parentPath, mi);

            foreach (var param in mi.GetParameters())
            {
                ensureEnumsInjected(parentPath, toplevel, param.ParameterType);
                ensureRelatedTypesInjected(toplevel, parentPath, param);
            }
        }

        internal static void ensureCustomMethodParameters(string parentPath, CefV8Value toplevel, EventInfo mi)
        {
            if( mi == null)
            {
                return;
            }

            // The callback is the event handler's Invoke method; add and remove are not scanned.
            var cbs = new[] { mi.EventHandlerType?.GetMethod("Invoke") };

            if (cbs == null)
            {
                return;
            }

            // The null check for each callback happens in the MethodInfo overload, so an event
            // without a handler type does nothing.
            foreach (var cb in cbs)
            {
                ensureCustomMethodParameters(parentPath, toplevel, cb);
            }
        }

        internal static void ensureRelatedTypesInjected(CefV8Value toplevel, string path, ICustomAttributeProvider attributeProvider)
        {
            if (attributeProvider == null || toplevel == null)
            {
                return;
            }

            RelatedTypeAttribute[] relatedTypes = (RelatedTypeAttribute[])attributeProvider.GetCustomAttributes(typeof(RelatedTypeAttribute), true);

            if(relatedTypes == null)
            {
                return;
            }

            // Each attribute's RelatedType is scanned like a parameter type, so it may be an enum,
            // an array, a nullable or an API type.
            foreach(var relatedType in relatedTypes)
            {
                if (relatedType.RelatedType == null)
                {
                    continue;
                }

                ensureEnumsInjected(path, toplevel, relatedType.RelatedType);
            }
        }

        private static void ensureEnumsInjected(string parentPath, CefV8Value toplevel, Type type)
        {
            // Nullable wrappers are unwrapped first, so a Color? parameter injects Color.
            Type underlyingType = Nullable.GetUnderlyingType(type);

            if (underlyingType != null)
            {
                type = underlyingType;
            }

            string typeName = getTypeName(type);

            if (type.IsEnum)
            {
                createEnumObject(toplevel, parentPath, typeName, type);
            }
            else if (!type.IsPrimitive && !(type == typeof(string)) && type.IsArray)
            {
                // Arrays recurse into their element type, so Color[][] goes down to Color; other
                // non-enum types outside the API namespace are not scanned.
                ensureEnumsInjected(parentPath, toplevel, type.GetElementType());
            }
            else if (type.Namespace == "ODKv2API")
            {
                // For API namespace types, an existing internal object with the injected name, or
                // the type being scanned already on this path, marks the type as visited. This
                // stops recursion through types that refer back to themselves.
                using (var internalObj = SelrobexApi.getInternalObject(toplevel, typeName))
                {
                    // scanning is true only when no injected object with the type's name exists
                    // and the type is not already on the current path. Add also records the type
                    // for the nested calls.
                    bool scanning = internalObj == null && s_TypesInScan.Add(type);
                    try
                    {
                        if (!scanning)
                        {
                            return;
                        }

                        foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        {
                            ensureEnumsInjected(parentPath, toplevel, prop.PropertyType);
                            ensureRelatedTypesInjected(toplevel, parentPath, prop);
                        }
                    }
                    finally
                    {
                        // Only the call that added the type removes it, and only that call goes on
                        // to the generic callback scan, which runs after the properties and off
                        // the path set.
                        if (scanning)
                        {
                            s_TypesInScan.Remove(type);
                            ensureFunctionCallbackTypes(parentPath, toplevel, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans only generic subclasses of JSFunctionDescriptor, whose generic arguments'
        /// properties may carry enums used by callbacks. Errors are logged to disk and not
        /// rethrown, so one bad type does not stop the injection.
        /// </summary>
        private static void ensureFunctionCallbackTypes(string parentPath, CefV8Value toplevel, Type type)
        {
            try
            {
                if (type.IsGenericType == false)
                {
                    return;
                }

                if (type.IsSubclassOf(typeof(JSFunctionDescriptor)) == false)
                {
                    return;
                }

                IterateTypeProperties(parentPath, toplevel, type);
            }
            catch (Exception ex)
            {
                Program.logErrorToDisk(string.Format("add callbacks types error [{0}]: {1} {2}", parentPath, type.FullName, ex.ToString()));
            }
        }

        private static void IterateTypeProperties(string parentPath, CefV8Value toplevel, Type type)
        {
            //figure out arguments
            foreach (var arg in type.GetGenericArguments())
            {
                // Checks each generic argument's public instance properties; nested generic
                // arguments are not examined.
                var props = arg.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                if (props != null)
                {
                    EnumTypeProperites(parentPath, toplevel, props);
                }
            }
        }

        /// <summary>
        /// Enumerate enum properties in type
        /// </summary>
        private static void EnumTypeProperites(string parentPath, CefV8Value toplevel, PropertyInfo[] props)
        {
            if (props == null)
            {
                return;
            }

            foreach (var prop in props)
            {
                var pt = prop.PropertyType;
                if (pt.IsEnum)
                {
                    // Enum properties inject their enum under the same parent path.
                    var typeName = getTypeName(pt);
                    createEnumObject(toplevel, parentPath, typeName, pt);
                }
                else if (pt.IsInterface && s_TypesInScan.Add(pt))
                {
                    // Interface properties are walked recursively, once on a path. Class-typed
                    // properties are not.
                    var subProps = pt.GetProperties();
                    EnumTypeProperites(parentPath, toplevel, subProps);
                    s_TypesInScan.Remove(pt);
                }
            }
        }

        /// <summary>
        /// Ignores non-enum types and enums tied to another injection namespace. An existing
        /// enums.&lt;name&gt; object is left untouched, so the first injection of a name wins;
        /// otherwise the object is fetched again with true and filled. Related types on the enum
        /// are scanned even when the enum itself is hidden by Browsable(false).
        /// </summary>
        private static void createEnumObject(CefV8Value toplevel, string parentPath, string name, Type type)
        {
            if (!type.IsEnum)
            {
                return;
            }

            if (IsInDesignatedNamespace(type, parentPath) == false)
            {
                return;
            }

            var browsable = GetBrowsableAttribute(type);
            // don't create enum if its browsable attribute is set to false
            if (browsable == null || browsable.Browsable == true)
            {
                // Uses the injected name, so an enum Color whose single InjectedName attribute
                // names it Colour lands at enums.Colour.
                var enumPath = "enums." + getTypeName(type);
                using (var enumObj = SelrobexApi.getInternalObject(toplevel, enumPath))
                {
                    if (enumObj != null)
                    {
                        return;
                    }
                }

                using (var enumObj = SelrobexApi.getInternalObject(toplevel, enumPath, true))
                {
                    PopulateEnumObject(enumObj, type);
                }
            }

            ensureRelatedTypesInjected(toplevel, parentPath, type);
        }

        /// <summary>
        /// Get browsable attributes from a type or member
        /// </summary>
        private static BrowsableAttribute GetBrowsableAttribute(MemberInfo member)
        {
            var att = (BrowsableAttribute)Attribute.GetCustomAttribute(member, typeof(BrowsableAttribute), false);
            return att;
        }

        /// <summary>
        /// Populate an enumeration object with enum's properties
        /// </summary>
        private static void PopulateEnumObject(CefV8Value enumObj, Type type)
        {
            // The public static members of an enum are its values. Members marked Browsable(false)
            // are skipped, and names already on the object are kept.
            foreach (var member in type.GetMembers(BindingFlags.Static | BindingFlags.Public))
            {
                var browsable = GetBrowsableAttribute(member);
                if (browsable != null && browsable.Browsable == false)
                {
                    continue;
                }

                if (!enumObj.HasValue(member.Name))
                {
                    SetEnumMemberValue(enumObj, type, member);
                }
            }
        }


        private static void SetEnumMemberValue(CefV8Value enumObj, Type enumType, MemberInfo member)
        {
            // member.DeclaringType is the enum itself, so the attributes are read from the enum
            // type. With InjectValues the number is used: Level.Low = 1 gives enums.Level.Low ===
            // 1. An enum whose underlying type is not int fails the unboxing cast in GetTypeValue
            // and falls through to the string forms.
            if (member.DeclaringType.HasAttribute<InjectValuesAttribute>() && GetTypeValue(enumType, member.Name, out int code))
            {
                using (var value = CefV8Value.CreateInt(code))
                {
                    enumObj.SetValue(member.Name, value, CefV8PropertyAttribute.None);
                }

                return;
            }

            // With InjectjsonValues the JsonProperty name is used, so a member Low named "low"
            // gives "low".
            if (member.DeclaringType.HasAttribute<InjectjsonValuesAttribute>())
            {
                string value = GetJsonPropertyValueFromEnumMember(member);
                if (value != null)
                {
                    using (var cefValue = CefV8Value.CreateString(value))
                    {
                        enumObj.SetValue(member.Name, cefValue, CefV8PropertyAttribute.None);
                    }

                    return;
                }
                // If json attribute doesn't exist (returned null above), fallback to inject enum's string
                SetEnumMemberValueString(enumObj, member);
            }
            else
            {
                SetEnumMemberValueString(enumObj, member);
            }
        }

        private static void SetEnumMemberValueString(CefV8Value enumObj, MemberInfo member)
        {
            using (var value = CefV8Value.CreateString(member.Name))
            {
                enumObj.SetValue(member.Name, value, CefV8PropertyAttribute.None);
            }
        }

        private static string GetJsonPropertyValueFromEnumMember(MemberInfo member)
        {
            var jsonAtt = Attribute.GetCustomAttribute(member, typeof(JsonPropertyAttribute)) as JsonPropertyAttribute;
            if (jsonAtt != null)
            {
                return jsonAtt.PropertyName;
            }
            return null;
        }

        /// <summary>
        /// Checks whether the enum type may be injected under the given namespace.
        /// </summary>
        private static bool IsInDesignatedNamespace(Type type, string @namespace)
        {
            // Enums without the attribute are allowed under any path; enums with it are allowed
            // only when parentPath equals its namespace exactly.
            if (type.HasAttribute<InjectionNamespaceAttribute>())
            {
                //we have injection namespace on the enum type (via namespace attribute)
                //Confirm we are top-level under the namespace
                if (type.GetCustomAttribute<InjectionNamespaceAttribute>(false)?.Namespace != @namespace)
                {
                    return false;
                }
            }

            return true;
        }

        private static string getTypeName(Type type)
        {
            string name = type.Name;

            InjectedNameAttribute[] IType = (InjectedNameAttribute[])type.GetCustomAttributes(typeof(InjectedNameAttribute), false);

            // Only a single InjectedName attribute declared on the type itself replaces the CLR
            // name.
            if (IType.Length == 1)
            {
                name = IType[0].Name;
            }
            return name;
        }

        private static bool GetTypeValue(Type type, string name, out int value)
        {
            try
            {
                // Any parse or cast failure returns false, with value set to 0.
                value = (int)Enum.Parse(type, name);
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }
    }
}
