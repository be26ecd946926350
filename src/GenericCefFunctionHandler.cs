/*
 * Forwards a page's call of an API function to the browser process. Execute checks permissions and
 * the argument count, warns when the function is obsolete, and then packs the full name, the
 * encoded arguments and the object id into an InvokeFunction message. Page functions are stored
 * per frame through OWCefRenderProcessHandler under a process-wide increasing id, and that id is
 * sent in their place. Other values are encoded by SetCefArg. The count limits and the permission
 * attribute come from the MethodInfo given to SetMethodParams; without one, no count limit applies
 * and no permission is required.
 */
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.Common;
using Ixnevia.Cef.Common.Protocol;
using Ixnevia.ODK.Common.Attributes;
using IxneVia.BL.Interfaces.ODKv2;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xilium.CefGlue;

namespace CEFBrowserProcess
{
    /// <summary>
    /// An asynchronous API function: the call goes to the browser process as InvokeFunction, and
    /// each function argument becomes a callback id that the browser answers with
    /// AsyncInvokeFunction.
    /// </summary>
    public class GenericCefFunctionHandler : CefV8Handler
    {
        /// <summary>
        /// Shared by every handler and increased with Interlocked, so concurrent calls get distinct
        /// ids. The first id given out is 1.
        /// </summary>
        private static int s_CallbackId = 0;

        protected int m_RequiredParams = 0;
        /// <summary>
        /// With m_RequiredParams at 0, the sum is int.MaxValue without overflow, so any count
        /// passes until SetMethodParams sets real limits.
        /// </summary>
        protected int m_OptionalParams = int.MaxValue;
        private readonly string m_Method;
        private readonly string m_ObjectId;
        private readonly string m_ObsoleteMessage;
        private MethodInfo m_MethodInfo;
        /// <summary>
        /// This flag is kept per handler, so each function warns at most once for as long as the
        /// handler lives.
        /// </summary>
        private bool m_WarningDisplayed = false;

        public string ObjectName { get; private set; }

        public GenericCefFunctionHandler(string objectName, string method, MethodInfo mi, string obsoleteMessage)
        {
            ObjectName = objectName;
            m_Method = method;
            m_ObsoleteMessage = obsoleteMessage;
            SetMethodParams(mi);
        }

        public GenericCefFunctionHandler(string objectName, string method, bool isOdkObject, string objectId, string obsoleteMessage)
            : this(objectName, method, (MethodInfo)null, obsoleteMessage)
        {
            // Only ODK objects carry an id. Other calls send an empty string in its place.
            m_ObjectId = isOdkObject ? objectId : null;
        }

        /// <summary>
        /// Without a method any number of arguments passes; optional parameters may be left out.
        /// </summary>
        public void SetMethodParams(MethodInfo mi)
        {
            m_MethodInfo = mi;
            if (mi == null)
            {
                return;
            }
            var parameters = mi.GetParameters();
            // For f(a, b, c = 1), this gives 1 optional and 2 required parameters, so 2 or 3
            // arguments pass.
            m_OptionalParams = parameters.Count(p => p.IsOptional);
            m_RequiredParams = parameters.Length - m_OptionalParams;
        }

        /// <summary>
        /// The rule of GenericCefObjectAccessor.Get: a missing permission refuses the call where
        /// permissions are enforced, and otherwise warns once in the page console.
        /// </summary>
        internal bool verifyPermissions(CefFrame frame, string name, ref string exception)
        {
            var required = m_MethodInfo?.GetCustomAttribute<RequiredPermissionsAttribute>()?.Permissions ?? Permissions.None;
            // Any one required flag held by the frame is enough. With A|B required, a frame that
            // holds only B passes.
            if (required == Permissions.None || (required & OWCefRenderProcessHandler.Instance.GetFramePermissions(frame)) != Permissions.None)
            {
                return true;
            }

            var sError = $"The function '{ObjectName}.{name}' requires the {required} permission.";
            // The call is refused when enforcement is switched on globally or when the attribute
            // includes EnforceOnProductionEnv.
            if (IxneviaCefRendererUtils.ENABLE_PERMISSIONS || (required & Permissions.EnforceOnProductionEnv) != 0)
            {
                exception = sError;
                return false;
            }
            if (!m_WarningDisplayed)
            {
                frame?.ExecuteJavaScript($"console.warn(\"{sError}\");", null, 0);
                m_WarningDisplayed = true;
            }
            return true;
        }

        internal string GetArgumentErrorMessage(CefV8Value[] args)
        {
            // With 2 required and 1 optional, this reads "2 to 3". With no MethodInfo, it reads "0
            // to 2147483647".
            var expected = m_OptionalParams == 0 ? $"{m_RequiredParams}" : $"{m_RequiredParams} to {m_RequiredParams + m_OptionalParams}";
            return $"The function '{ObjectName}.{m_Method}' expects {expected} arguments, got {args?.Length ?? 0}.";
        }

        internal static string ParamError(string name, int index, Type type, object value)
        {
            // A null value is printed as the text null.
            return $"The function '{name}' expects argument {index} of type {type.Name}, got '{value ?? "null"}'.";
        }

        /// <summary>
        /// Nothing is held per context here; the frame's callbacks are released with its Handlers.
        /// </summary>
        public virtual void Clear(CefV8Context context)
        {
        }

        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            returnValue = null;
            exception = null;

            using (CefV8Context context = CefV8Context.GetCurrentContext())
            using (CefFrame frame = context.GetFrame())
            {
                // Returning true with exception set makes V8 throw in the page. None of the
                // arguments are kept, so all of them are disposed.
                if (!verifyPermissions(frame, name, ref exception))
                {
                    JavascriptHelper.DisposeArray(name, arguments, false);
                    return true;
                }

                if (arguments.Length < m_RequiredParams || arguments.Length > m_RequiredParams + m_OptionalParams)
                {
                    exception = GetArgumentErrorMessage(arguments);
                    JavascriptHelper.DisposeArray(name, arguments, false);
                    return true;
                }

                // Unlike the permission warning, this one is printed on every call.
                if (!string.IsNullOrEmpty(m_ObsoleteMessage))
                {
                    frame.ExecuteJavaScript($"console.warn(\"{m_ObsoleteMessage}\");", null, 0);
                }

                string fullName = ObjectName + "." + m_Method;
                using (var message = MessagesFactory.CreateRendererMessage(RendererMessage.InvokeFunction))
                using (var messageArguments = message.Arguments)
                using (var callArguments = CefListValue.Create())
                {
                    var parameters = m_MethodInfo?.GetParameters();
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        var arg = arguments[i];
                        if (arg.IsFunction)
                        {
                            var callbackId = Interlocked.Increment(ref s_CallbackId);
                            // A fresh context handle is taken for the CefFunc, because the one in
                            // the using block is disposed when Execute returns.
                            OWCefRenderProcessHandler.Instance.setFunctionCallback(frame, callbackId, new CefFunc(fullName, CefV8Context.GetCurrentContext(), arg));
                            // The id takes the argument's own index, so list positions match the
                            // page's call.
                            callArguments.SetInt(i, callbackId);
                        }
                        else
                        {
                            // The declared parameter type, when known, guides how an array or
                            // object is converted.
                            SetCefArg(callArguments, i, arg, parameters != null && i < parameters.Length ? parameters[i].ParameterType : null);
                        }
                    }

                    messageArguments.SetString(0, fullName);
                    messageArguments.SetList(1, callArguments);
                    messageArguments.SetString(2, m_ObjectId ?? string.Empty);
                    // The message is sent without waiting, so returnValue stays null and the page
                    // gets undefined.
                    frame.SendProcessMessage(CefProcessId.Browser, message);
                }
                // With keepFunctions set, the function handles now held by CefFunc stay alive
                // while the rest are disposed.
                arguments.DisposeArray(name, true);
            }
            return true;
        }

        /// <summary>
        /// The form that CefFunc.GetAndConvertCefArg reads back: plain values natively, strings as
        /// "S_" and objects and arrays as "O_" followed by their JSON.
        /// </summary>
        private static void SetCefArg(CefListValue list, int index, CefV8Value arg, Type paramType)
        {
            if (arg.IsNull || arg.IsUndefined)
            {
                // Null and undefined both become a list null, so the receiver cannot tell them
                // apart.
                list.SetNull(index);
            }
            else if (arg.IsBool)
            {
                list.SetBool(index, arg.GetBoolValue());
            }
            else if (arg.IsInt)
            {
                // IsInt is checked before IsDouble, so 3 goes as an int and 3.5 as a double.
                list.SetInt(index, arg.GetIntValue());
            }
            else if (arg.IsDouble)
            {
                list.SetDouble(index, arg.GetDoubleValue());
            }
            else if (arg.IsString)
            {
                // The prefix keeps real strings apart from encoded JSON: the string "O_x" is sent
                // as "S_O_x".
                list.SetString(index, "S_" + arg.GetStringValue());
            }
            else if (arg.IsArray)
            {
                list.SetString(index, "O_" + Convertors.ConvertCefArrayToJArray(arg, paramType).ToString(Formatting.None));
            }
            else
            {
                // Every remaining V8 kind, not only plain objects, goes through the object
                // converter.
                list.SetString(index, "O_" + Convertors.ConvertCefObjectToJSON(arg, paramType));
            }
        }
    }
}
