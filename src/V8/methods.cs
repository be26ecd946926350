/*
 * Turns .NET types and objects into JavaScript objects inside a CEF render process by reflection,
 * and decides which of them each new V8 context receives. Methods registers public methods as V8
 * functions; when a name is already on the target object, the new function goes into a shared
 * overload array instead. SelrobexApi reads the command line in Init, then on each context
 * creation injects the global APIs, the dynamic namespaces and the command-line types, chosen from
 * the frame URL and the registered hosted-app permissions. Dynamic API instances and plugin
 * instances are shared across frames, with per-frame accessors keyed by frame identifier.
 * OnContextReleased drops a frame's accessors and disposes plugins that no frame uses any longer.
 */
using Ixnevia.ODK.Common.Attributes;
using IxneVia.BL.Interfaces.ODKv2;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Xilium.CefGlue;

namespace CEFBrowserProcess.V8
{
    /// <summary>
    /// Builds V8 function properties from reflected methods, either as static-style handlers bound
    /// by path or as handlers bound to a live instance.
    /// </summary>
    class Methods
    {
        /// <summary>
        /// Name of the property on a parent object that holds extra functions whose names were
        /// already taken on that parent.
        /// </summary>
        public const string k_IxneviaMethodOverloading = "OW_METHOD_OVERLOADING";
        /// <summary>
        /// Treats two methods as equal when their names match, so same-named overloads can be
        /// grouped.
        /// </summary>
        private class Comparer : IEqualityComparer<MethodInfo>
        {
            public bool Equals(MethodInfo x, MethodInfo y)
            {
                return x.Name == y.Name;
            }

            public int GetHashCode(MethodInfo obj)
            {
                return obj.GetHashCode();
            }

        }
        /// <summary>
        /// Registers the interface bases first and then the type's own declared public instance
        /// methods, so a method declared on both a base and the type lands once as the named
        /// property and once in the overload array.
        /// </summary>
        internal static void Inject(CefFrame frame, CefV8Value parent, string path, Type type, string obsoleteMessage = null)
        {
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            // Only the direct interfaces: each injects its own bases.
            foreach (var current in type.GetInterfaces().Except(type.GetInterfaces().SelectMany(i => i.GetInterfaces())))
            {
                Inject(frame, parent, path, current, obsoleteMessage);
            }
            // Get all the methods for this type and build them into the parent object
            foreach (var mi in methods)
            {
                // IsSpecialName drops property accessors and event add/remove methods, which
                // Properties and Events handle; methods the feature check marks are also left out.
                if (!mi.IsSpecialName && !Helpers.PreventInectionByFeature(mi))
                {
                    SetCustomMethod(frame, parent, path, mi.Name, mi, obsoleteMessage);
                }
            }
        }

        /// <summary>
        /// Instance-bound variant used for dynamic APIs and plugins: the handler calls the given
        /// object rather than routing by path.
        /// </summary>
        internal static void Inject(Object instance, CefFrame frame, CefV8Value parent, string path, Type type, string obsoleteMessage = null)
        {
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            foreach (var mi in methods.Where(x=>!x.IsSpecialName).Distinct(new Comparer()))
            {
                // Each selected method is registered with the full array of public, non-special
                // methods that share its name, so the handler can pick among overloads at call
                // time.
                SetCustomMethod(instance,frame, parent, path, mi.Name, methods.Where(x=>!x.IsSpecialName && x.Name==mi.Name).ToArray(), null);
            }
            
        }
        /// <summary>
        /// The function property is written before the null check, so a null array still produces a
        /// callable property; only the per-method parameter setup is skipped.
        /// </summary>
        private static void SetCustomMethod(Object instance, CefFrame frame, CefV8Value parent, string parentPath, string name, MethodInfo[] miArray, string obsoleteMessage = null)
        {
            DynamicObjectFuncHandler handler = new DynamicObjectFuncHandler(instance, miArray);
            // The using releases only the local handle; the function stays reachable through the
            // parent property.
            using (var customMethod = CefV8Value.CreateFunction(name, handler))
            {
                parent.SetValue(name, customMethod, CefV8PropertyAttribute.None);
            }

            if (miArray == null)
                return;

            foreach (var mi in miArray)
            {
                Enums.ensureCustomMethodParameters(parentPath, parent, mi);
            }
        }


        /// <summary>
        /// mi may be null (setCustomMethod passes null), in which case no sync attribute is found
        /// and the asynchronous generic handler is used.
        /// </summary>
        internal static void SetCustomMethod(CefFrame frame, CefV8Value parent, string parentPath, string name, MethodInfo mi, string obsoleteMessage = null)
        {
            GenericCefFunctionHandler handler = null;
            if (mi?.GetCustomAttribute<SyncMethodAttribute>() != null)
            {
                handler = new GenericSyncCefFunctionHandler(parentPath, name, mi);
            }
            else
            {
                handler = new GenericCefFunctionHandler(parentPath, name, mi, obsoleteMessage);
            }
            using (var customMethod = CefV8Value.CreateFunction(name, handler))
            {
                // The handler is recorded under the frame identifier, tying its lifetime to that
                // frame in the render-process handler.
                CEF.OWCefRenderProcessHandler.Instance.AddFunctionHandler(frame.Identifier, handler);
                // A second method with an existing name does not replace the first; it is appended
                // to the overload array on the same parent.
                if (parent.HasValue(name))
                {
                    //overload methd
                    CefV8Value methodsArray;
                    if (parent.HasValue(k_IxneviaMethodOverloading))
                    {
                        methodsArray = parent.GetValue(k_IxneviaMethodOverloading);
                    }
                    else
                    {
                        methodsArray = CefV8Value.CreateArray(0);
                        parent.SetValue(k_IxneviaMethodOverloading, methodsArray, CefV8PropertyAttribute.None);
                    }
                    // The slot is the first index with no value, or the array length when every
                    // slot is filled. Example: length 2 with both slots set gives index 2, an
                    // append.
                    int index = 0;
                    for (; index < methodsArray.GetArrayLength(); index++)
                    {
                        if (!methodsArray.HasValue(index))
                            break;
                        
                    }
                    methodsArray.SetValue(index,customMethod);
                    
                      
                    // The array handle is disposed whether it was created or read here. It stays
                    // reachable through the parent property.
                    methodsArray.Dispose();

                }
                else
                {
                    parent.SetValue(name, customMethod, CefV8PropertyAttribute.None);
                }
                // Runs for both the direct and the overload case, so parameter setup is done for
                // every registered method.
                Enums.ensureCustomMethodParameters(parentPath, parent, mi);
            }
        }
    }
    /// <summary>
    /// Holds the per-process injection state and serves as the callback invoker handed to dynamic
    /// API constructors.
    /// </summary>
    class SelrobexApi : ICallbackInvoker
    {
        /// <summary>
        /// Compared against the frame URL host to recognise the store browser, which receives the
        /// store API and internal access.
        /// </summary>
        public const string kStoreUid = "ojgnfnbjckbpfaciphphehonokbggjhpnnoafack";
        /// <summary>
        /// Name of the hidden global property recreated before each global API is attached.
        /// </summary>
        private const string kODKInernalObject = "___odkinternal___";
        class HostedAppIFramePermisions
        {
            public bool AllowInternal;
            public Permissions Permissions;
        }
        /// <summary>
        /// Set only by the ow-allow-internal command-line switch; it is the default internal-access
        /// decision for frames whose host is not registered.
        /// </summary>
        private bool _allowInternalApi = false;
        /// <summary>
        /// Types from --owapi= arguments, injected into every context, including frames with no
        /// URL.
        /// </summary>
        List<Type> _typesForInjection = new List<Type>();
        /// <summary>
        /// Keyed by URL host; filled by UpdateHostedAppAPI and read on context creation and by
        /// GetFramePermissions.
        /// </summary>
        Dictionary<string, HostedAppIFramePermisions> _hostedAppsApiPermission = new Dictionary<string, HostedAppIFramePermisions>();

        /// <summary>
        /// Namespace to init-data text, from the ow-dynamic JSON argument.
        /// </summary>
        private Dictionary<string, string> _dynamicApisToInject = new Dictionary<string, string>();
        /// <summary>
        /// One instance per namespace, created on first injection and reused by every later frame.
        /// </summary>
        private Dictionary<string, Object> _dynamicInstnces = new Dictionary<string, Object>();
        /// <summary>
        /// Keyed by frame identifier; each injection of a dynamic namespace into a frame adds one
        /// accessor.
        /// </summary>
        private Dictionary<string, List<DynamicObjectAccessor>> _frameDynamicAccessors = new Dictionary<string, List<DynamicObjectAccessor>>();
        /// <summary>
        /// One instance per plugin type name, shared by all frames.
        /// </summary>
        private Dictionary<string, Object> _pluginInstnces = new Dictionary<string, Object>();
        /// <summary>
        /// Plugin type name to a map from frame identifier to that frame's accessor; an empty inner
        /// map means no frame still uses the plugin.
        /// </summary>
        private Dictionary<string, Dictionary<string, DynamicObjectAccessor>> _pluginInstncesPerFrame = new Dictionary<string, Dictionary<string, DynamicObjectAccessor>>();
        /// <summary>
        /// Set once any context with a URL has received the global APIs; nothing here resets it.
        /// </summary>
        public bool HasAPI { get; set; }
        Assembly _apiAssembly = null;
        public SelrobexApi(CEF.OWCefRenderProcessHandler handler)
        {

        }

        /// <summary>
        /// SingleOrDefault returns null when no loaded assembly has the simple name and throws when
        /// more than one does.
        /// </summary>
        private static Assembly GetAssemblyByName(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().
                   SingleOrDefault(assembly => assembly.GetName().Name == name);
        }

        /// <summary>
        /// Must run before contexts are created: InjectDynamicApi returns early while the API
        /// assembly is unset, and the type list and flags come only from the command line.
        /// </summary>
        public void Init()
        {
            ParsCommandLine(Environment.GetCommandLineArgs());
            _apiAssembly = GetAssemblyByName("Ixnevia.ODK.Common");
        }
        /// <summary>
        /// Decides what a new context receives. A frame with no URL gets only the command-line
        /// types. Otherwise internal access starts from the command-line flag. A registered
        /// hosted-app host replaces that value, and the ixnevia scheme always turns it on.
        /// </summary>
        public void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            var url = frame.Url;
            // The Uri constructor throws on a relative or malformed URL, so only absolute URLs
            // reach the permission checks.
            Uri uri = string.IsNullOrEmpty(url) ? null : new Uri(url);

            using (CefV8Value global = context.GetGlobal())
            {

                if (uri == null)
                {
                    InjectTypes(global, frame);
                    return;
                }
                bool allowInternal = _allowInternalApi;
                HostedAppIFramePermisions framePermission;
                if (_hostedAppsApiPermission.TryGetValue(uri.Host,out framePermission))
                {
                    allowInternal = framePermission.AllowInternal;
                }
                // Example: a store host over https with no registration has allowInternal false,
                // yet the call passes true for internal and true for store.
                bool isStoreBrowser = uri.Host == kStoreUid;
                allowInternal |= uri.Scheme == "ixnevia";
                InjectGlobalAPIs(global, frame, allowInternal|isStoreBrowser,isStoreBrowser);
                // Order matters for shared names: the global APIs go first, then dynamic
                // namespaces, then command-line types.
                HasAPI = true;
                InjectDynamicApis(global, frame);
                InjectTypes(global, frame);
            }
        }
        public void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            // Release order: this frame's dynamic accessors first, then its plugin accessors and
            // any plugins left unused, and finally the sync API state.
            ReleaseDynamicAcceesor(frame);
            ReleaseDynamicPlugins(frame);
            API.sync.SyncAPIFactory.OnContextReleased(context, frame);
            API.GenericSyncApiImpl.OnContextReleased(context,frame);
        }
     
        public CefV8Value CreatePluginApi(ServiceObjectData pluginData, CefFrame frame, CefV8Context context)
        {
            Object instance = null;
            // The plugin object is created once per type name; a second frame asking for the same
            // type shares it.
            if (!_pluginInstnces.TryGetValue(pluginData.Type, out instance))
            {
                instance = CreatePluginInstance(pluginData,frame);
                if (instance == null)
                {
                    // CreatePluginInstance has already reported the cause; the throw stops any V8
                    // object being built without a target.
                    throw new Exception("Failed to create plugin instance");
                }
                _pluginInstnces[pluginData.Type] = instance;
            }

            Dictionary<string, DynamicObjectAccessor> perFrameInstances = null;
            if (!_pluginInstncesPerFrame.TryGetValue(pluginData.Type, out perFrameInstances))
            {
                perFrameInstances = new Dictionary<string, DynamicObjectAccessor>();
                _pluginInstncesPerFrame[pluginData.Type] = perFrameInstances;
            }

            DynamicObjectAccessor accessor = null;
            // Repeated requests from the same frame return the same V8 object rather than building
            // a new one.
            if (perFrameInstances.TryGetValue(frame.Identifier, out accessor) && accessor!=null)
            {
                return accessor.V8Value;
            }

            accessor = new DynamicObjectAccessor(pluginData.Type, instance, null);
            // The accessor is created before the object and given the V8 value afterwards, because
            // the object needs the accessor at creation.
            var pluginApi = CefV8Value.CreateObject(accessor,null);
            accessor.V8Value = pluginApi;
            perFrameInstances[frame.Identifier] = accessor;
            // An empty path places properties, methods and events at the root of the plugin
            // object.
            Properties.Inject(accessor, frame, pluginApi, "", instance.GetType());
            Methods.Inject(instance, frame, pluginApi, "", instance.GetType(),null);
            Events.Inject(accessor, frame, pluginApi, "", instance.GetType(),true);
            return pluginApi;
        }

        public void CreateNamespace(string path, CefV8Context context)
        {
            if (context == null)
                return;

            try
            {
                using (CefV8Value global = context.GetGlobal())
                {
                    if (global == null)
                        return;

                    // The returned handle is disposed at once; the created objects stay attached
                    // to the global.
                    using (var obj = getInternalObject(global, path, true, null))
                    { 
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.ReportError(null, "CreateNamespace error: " + path, ex.ToString());
            }
        }

        internal bool IsHostedFrame(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            return _hostedAppsApiPermission.ContainsKey(host);
        }

        public void setCustomMethod(string path, CefFrame frame, CefV8Context context)
        {
            if (context == null)
                return;

            try
            {
                using (CefV8Value global = context.GetGlobal())
                {
                    if (global == null)
                        return;
                    // Example: "a.b.c" gives parent path "a.b" and method name "c". The parent
                    // must already exist, since lookup does not create it.
                    string[] names = path.Split('.');
                    string parentPath = string.Join(".", names, 0, names.Length - 1);
                    string methodName = names[names.Length - 1];
                    using (var parent = getInternalObject(global, parentPath, false, null))
                    {
                        if (parent != null)
                        {
                            // A null MethodInfo produces an asynchronous generic handler routed by
                            // parentPath and methodName.
                            Methods.SetCustomMethod(frame, parent, parentPath, methodName, null, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.ReportError(null, "CreateNamespace error: " + path, ex.ToString());
            }

        }
        /// <summary>
        /// Replaces any earlier entry for the host; contexts already created keep what they were
        /// given, while later contexts and permission lookups see the new values.
        /// </summary>
        internal void UpdateHostedAppAPI(string hostedUID, bool allowInternalAPI, Permissions permissions)
        {
            _hostedAppsApiPermission[hostedUID] = new HostedAppIFramePermisions {
                AllowInternal = allowInternalAPI,
                Permissions = permissions
            };
        }

  
        public void SetProperty(string path, CefV8Value val, CefV8Context context)
        {
            if (context == null)
                return;

            try
            {
                using (CefV8Value global = context.GetGlobal())
                {
                    if (global == null)
                        return;
                    string[] names = path.Split('.');
                    // Example: "a.b.c" gives parent path "a.b", created along the way if missing,
                    // and property "c".
                    string parentPath = string.Join(".", names, 0, names.Length - 1);
                    string segment = names[names.Length - 1];

                    // A path without a dot names a property of the global itself.
                    using (var parent = names.Length > 1 ? getInternalObject(global, parentPath, true, null) : null)
                    {
                        (parent ?? global).SetValue(segment, val, CefV8PropertyAttribute.None);
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.ReportError(null, "CreateNamespace error: " + path, ex.ToString());
            }
        }
        /// <summary>
        /// A failure in one dynamic API is reported, and the remaining namespaces are still
        /// injected.
        /// </summary>
        internal void InjectDynamicApis(CefV8Value global,CefFrame frame)
        {
            foreach (var pair in _dynamicApisToInject)
            {
                try
                {
                    InjectDynamicApi(global, frame, pair.Key, pair.Value);
                }catch (Exception ex)
                {
                    Helpers.ReportError(null, "InjectDynamicApi error: " + pair.Key, ex.ToString());
                }
            }
        }

        private void InjectDynamicApi(CefV8Value global, CefFrame frame, string apiNamespace, string initData)
        {
            if (_apiAssembly == null)
                return;

            // The first class in the API assembly whose DynamicApi attribute names this namespace
            // is chosen; with no match the namespace is skipped.
            var dynamicApiType = _apiAssembly.GetTypes().FirstOrDefault(t => t.IsClass &&t.GetCustomAttributes().Any(a=>a is DynamicApi && (a as DynamicApi).ApiNamespace== apiNamespace));

            if (dynamicApiType == null)
                return;

            Object dynamicApi = null;
            if (!_dynamicInstnces.TryGetValue(apiNamespace, out dynamicApi))
            {
                // The type needs a constructor taking the init string and this invoker; initData
                // is used only when the instance is first created.
                dynamicApi = _dynamicInstnces[apiNamespace] = Activator.CreateInstance(dynamicApiType, new object[] { initData, this });
            }

            // A new accessor is made for every frame even though the instance is shared, so each
            // frame's V8 objects have their own accessor.
            DynamicObjectAccessor accessor = new DynamicObjectAccessor(apiNamespace, dynamicApi, null);

            List<DynamicObjectAccessor> accessors = null;
            if (!_frameDynamicAccessors.TryGetValue(frame.Identifier, out accessors))
            {
                accessors = new List<DynamicObjectAccessor>();
                _frameDynamicAccessors[frame.Identifier] = accessors;
            }
            accessors.Add(accessor);
                      
            // Every segment missing from the namespace path is created with this accessor;
            // existing segments keep theirs.
            using (CefV8Value parent = getInternalObject(global, apiNamespace, true, accessor))
            {
                Properties.Inject(accessor, frame, parent, apiNamespace, dynamicApiType);
                Methods.Inject(dynamicApi, frame, parent, apiNamespace, dynamicApiType, null);
                Events.Inject(accessor, frame, parent, apiNamespace, dynamicApiType,false);
            }
        }
        /// <summary>
        /// The first type that throws ends the loop for all the types after it; the error is
        /// reported.
        /// </summary>
        private void InjectTypes(CefV8Value global,CefFrame frame)
        {
            try
            {
                foreach (var t in _typesForInjection)
                {
                    // An InjectedName attribute replaces the class name as the global property
                    // name.
                    InjectedNameAttribute[] n = (InjectedNameAttribute[])t.GetCustomAttributes(typeof(InjectedNameAttribute), false);
                    string name = t.Name;
                    if (n.Length > 0)
                    {
                        name = n[0].Name;
                    }
                    InjectGlobalAPI(global, frame, name, t);
                }
            }catch (Exception ex)
            {
                Helpers.ReportError(null, "InjectTypes error", ex.ToString());
            }
        }
        private void InjectGlobalAPIs(CefV8Value global,CefFrame frame,bool includeInternal,bool includeStore)
        {
            if (includeInternal)
            {
                // Internal and store APIs are added only when requested; the base ixnevia API is
                // added for every frame with a URL.
                InjectGlobalAPI(global, frame, "ixneviaInternal", typeof(ODKv2API.IIxneviaInternalApi));
            }
            if (includeStore)
            {
                InjectGlobalAPI(global, frame, "IxneviaStore", typeof(ODKv2API.IStoreApi));
            }
            InjectGlobalAPI(global, frame, "ixnevia", typeof(ODKv2API.IIxneviaAPI));
            
            // Extensions depend on the raw URL prefix, a case-sensitive text test separate from
            // the parsed scheme check in OnContextCreated.
            if(frame.Url.StartsWith("ixnevia://"))
            {
                InjectGlobalAPI(global,frame, "IxneviaExtensions", typeof(ODKv2API.IIxneviaExtensions));
            }
        }
        private void InjectGlobalAPI(CefV8Value global,CefFrame frame,string name,Type type)
        {
            // Script cannot overwrite, enumerate or delete these globals.
            var attrs = CefV8PropertyAttribute.None | CefV8PropertyAttribute.ReadOnly | CefV8PropertyAttribute.DontEnum | CefV8PropertyAttribute.DontDelete;
            using (CefV8Value odkInernalObject = CefV8Value.CreateObject(null, null))
            {
                global.SetValue(kODKInernalObject, odkInernalObject, attrs);
            }
            // CreateApi hands back a new handle; after SetValue the global holds the object and
            // the local handle is released.
            using (CefV8Value customAPI = CreateApi(frame, name, type))
            {
                global.SetValue(name, customAPI, attrs);
            }
        }
        
        /// <summary>
        /// Recognised forms are --ow-allow-internal, --owapi=&lt;type name&gt;,
        /// --ow-dynamic=&lt;json&gt; and --ow-permissions=&lt;integer&gt;; every other argument is
        /// ignored.
        /// </summary>
        private void ParsCommandLine(string[] args)
        {
            if (args == null || args.Count() == 0)
            {
                return;
            }

            foreach (string s in args)
            {
                if (s == ConevtArgsString("ow-allow-internal"))
                {
                    _allowInternalApi = true;
                    continue;
                }
                if (s.StartsWith("--owapi="))
                {
                    // Type.GetType returns null for a name it cannot resolve; that name is skipped.
                    Type apiImplementationType = Type.GetType(s.Substring("--owapi=".Length));
                    if (apiImplementationType != null)
                        _typesForInjection.Add(apiImplementationType);
                    continue;
                }
                if (s.StartsWith(ConevtArgsString("ow-dynamic")))
                {
                    // The prefix test uses "--ow-dynamic" and the cut uses "--ow-dynamic=".
                    // Example: --ow-dynamic={"ns":"x"} yields {"ns":"x"}.
                    string json = s.Substring(ConevtArgsString("ow-dynamic",true).Length);
                    InitDynamicApi(json);
                    continue;
                }
                if(s.StartsWith(ConevtArgsString("ow-permissions")))
                {
                    string ixneviaPermissions = s.Substring(ConevtArgsString("ow-permissions", true).Length);
                    InitIxneviaPermission(ixneviaPermissions);
                    continue;
                }
            }
        }

        private void InitIxneviaPermission(string ixneviaPermissions)
        {
            if (string.IsNullOrEmpty(ixneviaPermissions))
                return;
            try
            {
                // Example: "3" becomes Permissions 3 in entry 0; a non-numeric value throws inside
                // the try and the entry is left as it was.
                var perm = (Permissions)int.Parse(ixneviaPermissions);
                CEF.OWCefRenderProcessHandler.s_BrowserToPermissions[0] = perm;
            }
            catch
            {
            }
        }

        private void InitDynamicApi(string json)
        {
            try
            {
              
                // Non-object JSON, such as an array, gives a null JObject and adds no namespaces.
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                var token = obj as Newtonsoft.Json.Linq.JObject;
                if (token == null)
                    return;
              
                foreach (var p in token)
                {
                    try
                    {
                        // Each property name becomes a namespace. A string value keeps its raw
                        // text ({"ns":"x"} stores x); an object value is stored as JSON text. A
                        // repeated key replaces the earlier value.
                        _dynamicApisToInject[p.Key] = p.Value.ToString();
                    }catch(Exception e)
                    {
                        Program.logErrorToDisk(string.Format("Dynamic Api parse error [{0}]: {1}", p.Key, e.ToString()));
                    }
                }
            }catch(Exception e)
            {
                Program.logErrorToDisk(string.Format("InitDynamicApi Dynamic error [{0}]: {1}", json, e.ToString()));
            }
        }
        /// <summary>
        /// Only the frame's accessor list is dropped; the shared dynamic instances stay in
        /// _dynamicInstnces for later frames.
        /// </summary>
        private void ReleaseDynamicAcceesor(CefFrame frame)
        {
            try
            {
                List<DynamicObjectAccessor> accessors = null;
                if (!_frameDynamicAccessors.TryGetValue(frame.Identifier, out accessors))
                {
                    return;
                }

                if (accessors == null)
                    return;

                accessors.Clear();

                _frameDynamicAccessors.Remove(frame.Identifier);
            }
            catch (Exception ex)
            {
                Helpers.ReportError(null, "ReleaseDynamicAcceesor error: " + frame.Url, ex.ToString());
            }
        }
        private void ReleaseDynamicPlugins(CefFrame frame)
        {
            try
            {
                // Pass one clears the accessor's V8 value and removes this frame from every
                // plugin's frame map.
                foreach (var dict in _pluginInstncesPerFrame.Values)
                {
                    DynamicObjectAccessor accessor = null;
                    if (dict.TryGetValue(frame.Identifier, out accessor) && accessor != null)
                    {
                        accessor.V8Value = null;
                    }
                    dict.Remove(frame.Identifier);
                }

                // ToList takes a snapshot so entries can be removed from the dictionary inside the
                // loop.
                foreach (var kvp in _pluginInstnces.ToList())
                {
                    // Example: plugin used by frames 1 and 2; releasing frame 1 leaves count 1 and
                    // keeps it; releasing frame 2 leaves 0, so it is disposed and removed, and the
                    // next request creates a new instance.
                    if (!_pluginInstncesPerFrame.ContainsKey(kvp.Key) || _pluginInstncesPerFrame[kvp.Key].Count() <= 0)
                    {
                        
                        Object instance = null;
                        _pluginInstnces.TryGetValue(kvp.Key, out instance);
                        if (instance != null)
                        {
                            Type type = instance.GetType();
                            try
                            {
                                // GetInterfaceMap throws when the type does not implement
                                // IDisposable, and GetMethod throws when Dispose is overloaded;
                                // either way the catch skips disposal.
                                InterfaceMapping m = type.GetInterfaceMap(typeof(IDisposable));

                                MethodInfo dispose = type.GetMethod("Dispose");
                                // Dispose is invoked only when the public Dispose is the
                                // IDisposable implementation.
                                if (dispose == m.TargetMethods[0])
                                {
                                    dispose.Invoke(instance, null);
                                }
                            }
                            catch (Exception)
                            {

                            }
                            
                        }
                        _pluginInstnces.Remove(kvp.Key);
                        _pluginInstncesPerFrame.Remove(kvp.Key);
                    }   
                }
            }
            catch (Exception ex)
            {
                Helpers.ReportError(null, "ReleaseDynamicPlugins error: " + frame.Url, ex.ToString());
            }
        }
        /// <summary>
        /// Example: ("ow-dynamic", true) gives "--ow-dynamic=", and ("ow-allow-internal") gives
        /// "--ow-allow-internal".
        /// </summary>
        private static String ConevtArgsString(string arg, bool addValue = false)
        {
            return "--" + arg + (addValue?"=":string.Empty);
        }

        /// <summary>
        /// The caller owns the returned handle; the sync factory is told about the API after all
        /// members are in place.
        /// </summary>
        internal static CefV8Value CreateApi(CefFrame frame, string name,Type type,string obsoleteMessage=null)
        {
            var odkAPI = CefV8Value.CreateObject(null, null);
            Inject(frame, odkAPI, name, type, obsoleteMessage);
            API.sync.SyncAPIFactory.OnAPICreated(name, odkAPI);   
            return odkAPI;
        }

        internal static void Inject(CefFrame frame, CefV8Value top, string name, Type type, string obsoleteMessage = null)
        {
            Properties.Inject(frame, top, name, type, obsoleteMessage);
            Methods.Inject(frame, top, name, type, obsoleteMessage);
            Events.Inject(frame, top, name, type, obsoleteMessage);
        }
        /// <summary>
        /// Walks a dotted path, creating missing segments when create is set. The toplevel handle
        /// is never disposed; each intermediate handle is. Example: "a.b" on an empty global with
        /// create builds a, then b inside a, disposes a's handle and returns b. The caller disposes
        /// the result.
        /// </summary>
        internal  static CefV8Value getInternalObject(CefV8Value toplevel, String objectPath, bool create = false, CefV8Accessor accessor = null)
        {
            string[] segments = objectPath.Split('.');
            CefV8Value obj = toplevel;
            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];

                if (!obj.HasValue(segment))
                {
                    if (!create)
                    {
                        // Without create, the first missing segment ends the walk with null.
                        return null;
                    }
                    using (var partial = CefV8Value.CreateObject(accessor, null))
                    {
                        obj.SetValue(segment, partial, CefV8PropertyAttribute.None);
                    }
                }

                var newObj = obj?.GetValue(segment);
                // A segment holding undefined also ends the walk with null, after its handles are
                // released.
                if(newObj==null ||newObj.IsUndefined)
                {
                    newObj?.Dispose();
                    if (obj != toplevel)
                        obj.Dispose();
                    return null;
                }
                if (obj  != null && obj != toplevel)
                {
                    obj.Dispose();
                }
                obj = newObj;
            }

            return obj;
        }

        private static object CreatePluginInstance(ServiceObjectData data, CefFrame frame)
        {
            Type type = null;
            try
            {

                // Passing true to GetType makes a missing type throw, so it is reported here
                // rather than returning null.
                type = Assembly.LoadFrom(data.AssemblyFile).GetType(data.Type, true);
            }
            catch (Exception e)
            {
                Helpers.ReportError(frame, $"Fail to load plugin [{System.IO.Path.GetFileName(data.AssemblyFile)}] instance: {e.GetType()} type:{data?.Type}", e.ToString());
                return null;
            }

            Object instance = null; ;
            // A positive window handle first tries the constructor that takes it; if that fails,
            // the parameterless constructor is used instead.
            if (data.NativeWindowHandle > 0)
            {
                try
                {
                    instance = Activator.CreateInstance(type, data.NativeWindowHandle);
                }
                catch
                {

                }
            }

            try
            {
                if (instance == null)
                {
                    instance = Activator.CreateInstance(type);
                }

            }
            catch (Exception e)
            {
                Helpers.ReportError(frame, $"Fail to create plugin [{(type!=null?type.ToString():"uknown type")}] instance: {e.GetType()} ", e.ToString());
                return null;
            }
            return instance;
        }
        #region ICallbackInvoker

        /// <summary>
        /// Returns false with default permissions when the URL has no host or the host is not
        /// registered; otherwise returns the stored permissions for that host.
        /// </summary>
        internal bool GetFramePermissions(string frameUrl, out Permissions permissions)
        {
            permissions = default(Permissions);
            CefUrlParts urlParts;
            CefRuntime.ParseUrl(frameUrl, out urlParts);
            if (string.IsNullOrEmpty(urlParts.Host))
                return false;

            HostedAppIFramePermisions framePermissions;
            if (!_hostedAppsApiPermission.TryGetValue(urlParts.Host, out framePermissions))
                return false;

            permissions = framePermissions.Permissions;
            return true;
        }

        /// <summary>
        /// Hands work from dynamic APIs to the renderer thread, where V8 values can be used.
        /// </summary>
        void ICallbackInvoker.Invoke(Action<object> task, object args)
        {
            Ixnevia.Cef.CefUtils.RunTaskOnRendererThread(task, args);
        }

        #endregion
    }
}
