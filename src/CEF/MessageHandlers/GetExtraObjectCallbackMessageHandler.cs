/*
 * Builds the result object for a request to load an extra plugin object and hands it to the
 * JavaScript callback waiting for it. Argument 0 is the callback id. Argument 1 is a list holding
 * the object name and a JSON ServiceObjectData, each with a two-character prefix removed. Inside
 * the main frame's V8 context the plugin API is created through the API object. A result object
 * carrying status, success, path, an optional error and the plugin itself is then passed to the
 * first frame callback registered under the id, which is disposed and removed.
 */
using CEFBrowserProcess.V8;
using Newtonsoft.Json;
using Ixnevia.Cef.Common.Protocol;
using System;
using System.IO;
using Xilium.CefGlue;
using CEFBrowserProcess.Common;

namespace CEFBrowserProcess.CEF.MessageHandlers
{
    internal class GetExtraObjectCallbackMessageHandler : IRendererMessageHandler
    {
        public BrowserMessage MessageType
        {
            get { return BrowserMessage.GetExtraObjectCallback; }
        }

        public bool HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame,
            BrowserMessage messageType, CefProcessMessage message, SelrobexApi api, ref bool dispoeBrowser)
        {
            using (var arguments = message.Arguments)
            {
                var callbackId = arguments.GetInt(0);
                using (var result = arguments.GetList(1))
                {
                    // Substring(2) drops the first two characters, so "xxmyPlugin" gives
                    // "myPlugin"; a string shorter than two characters throws here, outside the
                    // try blocks, and the exception reaches the dispatcher's catch.
                    var extraObjectName = result.GetString(0).Substring(2);
                    var serviceObjectData = JsonConvert.DeserializeObject<ServiceObjectData>(result.GetString(1).Substring(2));

                    var browserFrames = processHandler.getBrowserFrames(browser);
                    CefV8Value rootResult = null;
                    // V8 values are created in the main frame's context no matter which frame
                    // received the message.
                    using (var mainFrame = browser.GetMainFrame())
                    using (var context = mainFrame.V8Context)
                    {
                        CefV8Value pluginApi = null;
                        var contextEntered = false;
                        try
                        {
                            // With no context, or when entering fails, nothing is sent and the
                            // callback stays registered.
                            if (context == null || !context.Enter())
                            {
                                return true;
                            }
                            // Recorded so that the finally block exits only a context that was
                            // actually entered.
                            contextEntered = true;

                            rootResult = CefV8Value.CreateObject(null, null);
                            string error = null;
                            // A failed plugin creation is logged and its message kept, so
                            // JavaScript still gets a result with success false instead of never
                            // being called back.
                            try
                            {
                                pluginApi = api.CreatePluginApi(serviceObjectData, mainFrame, context);
                            }
                            catch (Exception e)
                            {
                                var extraObjectFileName = Path.GetFileName(serviceObjectData.AssemblyFile);
                                RendererLogger.Instance.Error("Failed creating extra object: " + extraObjectFileName + "!", e);
                                error = e.Message;
                            }

                            // status is "success" or "error" and success mirrors it as a boolean;
                            // path falls back to an empty string when AssemblyFile is null.
                            using (var status = CefV8Value.CreateString(pluginApi != null ? "success" : "error"))
                            using (var path = CefV8Value.CreateString(serviceObjectData.AssemblyFile ?? ""))
                            using (var success = CefV8Value.CreateBool(pluginApi != null))
                            {
                                rootResult?.SetValue("status", status, CefV8PropertyAttribute.None);
                                rootResult?.SetValue("success", success, CefV8PropertyAttribute.None);
                                rootResult?.SetValue("path", path, CefV8PropertyAttribute.None);
                                if (!string.IsNullOrEmpty(error))
                                {
                                    using (var errorObj = CefV8Value.CreateString(error))
                                    {
                                        rootResult?.SetValue("error", errorObj, CefV8PropertyAttribute.None);
                                    }
                                }
                                if (pluginApi != null)
                                {
                                    // The plugin is stored read-only under the stripped object
                                    // name, so script cannot replace it on the result object.
                                    rootResult?.SetValue(extraObjectName, pluginApi, CefV8PropertyAttribute.ReadOnly);
                                }
                            }

                            if (rootResult == null)
                            {
                                return true;
                            }

                            foreach (var frameId in browserFrames)
                            {
                                Handlers handlers;
                                CefFunc cefFunc;
                                if (processHandler.m_HandlersByFrameId.TryGetValue(frameId, out handlers)
                                    && handlers.FunctionCallbacks.TryGetValue(callbackId, out cefFunc))
                                {
                                    cefFunc.Execute(new[] { rootResult });
                                    cefFunc.Dispose(true);
                                    handlers.FunctionCallbacks.Remove(callbackId);
                                    // Unlike the async result handler, delivery stops at the first
                                    // frame that holds the id.
                                    break;
                                }
                            }

                            // The result object is released only after the callback has run with
                            // it.
                            rootResult.Dispose();
                            rootResult = null;
                        }
                        catch (Exception e)
                        {
                            RendererLogger.Instance.Error("Unhandled exception", e);
                        }
                        finally
                        {
                            // Errors from Exit are swallowed so they cannot mask the outcome
                            // already reached.
                            if (contextEntered)
                            {
                                try
                                {
                                    context?.Exit();
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
}
