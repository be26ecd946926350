/*
 * Installs the ixnevia.io API on a JavaScript object. InjectAPI adds one V8 function for each name
 * registered in IOPluginImpl, all sharing a single IOPluginV8Handler. It then builds an enums
 * object whose members map each enum value's name to the same string. OnContextReleased forwards
 * the released context to ListenOnFileImpl.
 */
using CEFBrowserProcess.Common;
using Xilium.CefGlue;
using System;

namespace CEFBrowserProcess.API.sync.io
{
    internal class IOPluginAPICreator : ISyncAPICreator
    {
        public string Namespace
        {
            get { return "ixnevia.io"; }
        }

        public void InjectAPI(CefV8Value root)
        {
            this.InjectMethods(root);
            this.InjectEnums(root);
        }

        public void OnContextReleased(CefV8Context context, CefFrame frame)
        {
            ListenOnFileImpl.OnContextReleased(context);
        }

        private void InjectMethods(CefV8Value root)
        {
            IOPluginV8Handler handler = new IOPluginV8Handler();
            foreach (string method in IOPluginImpl.Methods)
            {
                InjectMethod(root, handler, method);
            }
        }

        private void InjectEnums(CefV8Value root)
        {
            // This is IOPluginImpl's own static list, not a copy; nothing is added when it is null
            // or empty.
            System.Collections.Generic.List<Tuple<string, Type>> enums = IOPluginImpl.Enums;

            if (enums == null || enums.Count == 0)
            {
                return;
            }

            // Without an enums object under root, no enum is injected.
            using (CefV8Value ixneviaIOEnumsObj = V8.SelrobexApi.getInternalObject(root, "enums"))
            {

                if (ixneviaIOEnumsObj == null)
                {
                    return;
                }

                foreach (Tuple<string, Type> tuple in enums)
                {
                    string enumName = tuple.Item1;
                    using (CefV8Value subEnumV8 = V8.SelrobexApi.getInternalObject(ixneviaIOEnumsObj, enumName))
                    {

                        // Each member becomes a string property named after itself, e.g.
                        // enums.encoding.UTF8 is "UTF8", so scripts pass names that Enum.TryParse
                        // can read back.
                        foreach (object item in Enum.GetValues(tuple.Item2))
                        {
                            using (CefV8Value v8Value = CefV8Value.CreateString(item.ToString()))
                            {
                                subEnumV8.SetValue(item.ToString(), v8Value, CefV8PropertyAttribute.None);
                            }
                        }
                    }
                }
            }
        }

        private static void InjectMethod(CefV8Value root, CefV8Handler handler, string name)
        {
            // Scripts cannot delete or overwrite the injected functions.
            const CefV8PropertyAttribute attributes = CefV8PropertyAttribute.DontDelete | CefV8PropertyAttribute.ReadOnly;

            // The wrapper is disposed after SetValue; the property on root keeps the function.
            using (CefV8Value func = CefV8Value.CreateFunction(name, handler))
            {
                root.SetValue(name, func, attributes);
            }
        }
    }
}
