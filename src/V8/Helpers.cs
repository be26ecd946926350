/*
 * Shared helpers for V8 injection. They build the standard result object returned to script, and
 * report errors and warnings to the renderer log and the page console. They also decide whether a
 * command-line feature hides a member, and build deprecation messages from Obsolete attributes.
 */
using System;
using System.Reflection;
using Xilium.CefGlue;
using Newtonsoft.Json;
using Ixnevia.ODK.Common;
using Ixnevia.ODK.Common.Attributes;
using CEFBrowserProcess.Common;
using CEFBrowserProcess.SubProcess;
using ODKv2API;

namespace CEFBrowserProcess.V8
{
    internal sealed class Helpers
    {
        /// <summary>
        /// The error defaults to an empty string, so this overload always adds an error key, even
        /// on success.
        /// </summary>
        internal static CefV8Value CreateBaseResultObject(bool success, string error = "", bool includeOldConvention = true)
        {
            return CreateBaseResultObject(new JSFunctionBaseResult { Success = success, Error = error }, includeOldConvention);
        }

        /// <summary>
        /// Returns a new object that the caller owns, such as {success:false, error:"x",
        /// status:"error"}. A null baseResult means success with no error key, and
        /// includeOldConvention false drops the status key.
        /// </summary>
        internal static CefV8Value CreateBaseResultObject(JSFunctionBaseResult baseResult = null, bool includeOldConvention = true)
        {
            var res = CefV8Value.CreateObject(null, null);
            
            bool success = baseResult?.Success ?? true;

            using (var successResult = CefV8Value.CreateBool(success))
            {
                res.SetValue("success", successResult, CefV8PropertyAttribute.None);
            }
            
            if (baseResult?.Error != null)
            {
                using (var error = CefV8Value.CreateString(baseResult.Error))
                {
                    res.SetValue("error", error, CefV8PropertyAttribute.None);
                }
            }

            if (includeOldConvention)
            {
                using (var status = CefV8Value.CreateString(success ? "success" : "error"))
                {
                    res.SetValue("status", status, CefV8PropertyAttribute.None);
                }
            }

            return res;
        }

        internal static void ReportError(CefFrame frame, string error, string details = null)
        {
            try
            {
                RendererLogger.Instance.LogError(error + (string.IsNullOrEmpty(details) ? "" : " details: " + details));
                if (frame == null)
                {
                    return; // src frame may be null
                }

                using (var v8Ctx = frame.V8Context)
                {
                    // Script runs only inside the frame's entered context, and Exit is called only
                    // after a successful Enter. JsonConvert.ToString quotes and escapes the text,
                    // so quotes or newlines in error cannot break the console.error call.
                    // Exceptions are swallowed, so reporting never disturbs the caller.
                    if (v8Ctx != null && v8Ctx.Enter())
                    {
                        frame.ExecuteJavaScript(string.Format("console.error({0});", JsonConvert.ToString(error)), null, 0);
                        v8Ctx.Exit();
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Unlike ReportError, this writes only to the page console of the current V8 context and
        /// not to the log.
        /// </summary>
        internal static void ReportWarn(string message)
        {
            try
            {
                using (var v8Ctx = CefV8Context.GetCurrentContext())
                {
                    if (v8Ctx?.Enter() == true)
                    {
                        using (var frame = v8Ctx.GetFrame())
                        {
                            frame?.ExecuteJavaScript(string.Format("console.warn({0});", JsonConvert.ToString(message)), null, 0);
                        }

                        v8Ctx.Exit();
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns true, hiding the member, only when it carries InjectionByFeature and the process
        /// command line lacks that feature. Without a command line nothing is hidden.
        /// </summary>
        internal static bool PreventInectionByFeature(MemberInfo member)
        {
            if ((member == null) || (IxneviaSubProcessBase.CommandLine == null))
            {
                return false;
            }

            var featureAtt = member.GetCustomAttribute<InjectionByFeatureAttribute>();
            if (featureAtt == null)
            {
                return false;
            }

            return IxneviaSubProcessBase.CommandLine.HasFeature(featureAtt.Feature) == false;
        }


        /// <summary>
        /// Any exception while reading the attribute yields null.
        /// </summary>
        internal static String GetObsoleteMessage(MemberInfo info, string apiPath = null)
        {
            try
            {
                return GetObsoleteMessage((System.ObsoleteAttribute)info.GetCustomAttribute(typeof(System.ObsoleteAttribute)), apiPath);
            }
            catch
            {
                return null;
            }
        }

        static String GetObsoleteMessage(System.ObsoleteAttribute att, string apiPath = null)
        {
            if (att == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(apiPath))
            {
                return att.Message;
            }

            // apiPath "api.foo" with the message "Use bar" gives "api.foo is deprecated. Use bar";
            // without apiPath the bare message is returned.
            return apiPath + " is deprecated. " + att.Message;
        }
    }
}
