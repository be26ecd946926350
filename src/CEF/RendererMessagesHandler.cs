/*
 * Routes messages from the browser process to handlers keyed by BrowserMessage type. Eight types
 * map to separate handler classes, and eight more map to this instance, which serves them through
 * its explicit IRendererMessageHandler implementation. HandleRendererMessage finds the handler,
 * runs it with the process handler and API object given to the constructor and logs any exception.
 * It then disposes the browser and frame unless the handler cleared the dispose flag. Unknown
 * types, and handlers returning false, are reported as unhandled.
 */
using System;
using System.Collections.Generic;
using IxneVia.BL.Interfaces.ODKv2;
using CEFBrowserProcess.V8;
using Ixnevia.Cef.Common.Protocol;
using CEFBrowserProcess.CEF.MessageHandlers;
using Xilium.CefGlue;

namespace CEFBrowserProcess.CEF
{
    internal class RendererMessagesHandler : MessageRouterRendererBase, IRendererMessageHandler
    {
        private readonly OWCefRenderProcessHandler _processHandler;
        private readonly SelrobexApi _ixneviaApi;
        /// <summary>
        /// An instance field, so each router builds its own table of handler objects.
        /// </summary>
        private Dictionary<BrowserMessage, IRendererMessageHandler> _messageHandlers = new Dictionary<BrowserMessage, IRendererMessageHandler>()
        {
            {BrowserMessage.ExecuteJavascript, new ExecuteJavascriptMessageHandler()},
            {BrowserMessage.InvokeEvent, new InvokeEventHandler()},
            {BrowserMessage.AsyncInvokeFunction, new AsyncInvokeFunctionHandler()},
            {BrowserMessage.SetCustomMethod, new SetCustomMethodHandler()},
            {BrowserMessage.InitializeNewWindow, new InitializeNewWindowHandler()},
            {BrowserMessage.NewBrowserTab, new NewBrowserTabHandler()},
            {BrowserMessage.GetExtraObjectCallback, new GetExtraObjectCallbackMessageHandler()},
            {BrowserMessage.RemoveFunctionCallback, new RemoveCallbackFunction()}
        };
        public RendererMessagesHandler(OWCefRenderProcessHandler processHandler,
            SelrobexApi ixneviaApi): base()
        {
            _processHandler = processHandler;
            _ixneviaApi = ixneviaApi;
            // These entries need this, so they are added in the constructor; Add throws if a type
            // is already present.
            _messageHandlers.Add(BrowserMessage.GetCurrentUser, this);
            _messageHandlers.Add(BrowserMessage.XForwardResult, this);
            _messageHandlers.Add(BrowserMessage.SetSettings, this);
            _messageHandlers.Add(BrowserMessage.MediaCallback, this);
            _messageHandlers.Add(BrowserMessage.SetWindowContentScript, this);
            _messageHandlers.Add(BrowserMessage.SetMatchesContentScript, this);
            _messageHandlers.Add(BrowserMessage.UpdateHostedAppPermission, this);
            _messageHandlers.Add(BrowserMessage.UpdateExtensionMediaFolder, this);
        }

        protected override bool HandleRendererMessage(CefBrowser browser, CefFrame frame, CefProcessMessage message, BrowserMessage messageType)
        {
            IRendererMessageHandler processer;
            if (!_messageHandlers.TryGetValue(messageType, out processer))
            {
                return false;
            }

            // Starts as true, so the browser and frame are disposed after handling unless the
            // handler sets it to false.
            bool disoseBrowser = true;
            try
            {
                // A false result returns before disposal, leaving the browser and frame undisposed
                // and the message reported unhandled.
                if (!processer.HandleMessage(_processHandler, browser, frame, messageType, message, _ixneviaApi, ref disoseBrowser))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception is logged and the message is still treated as handled, with
                // disposal still following.
                Common.RendererLogger.Instance.Error("message '" + messageType.ToString() + "' error", e);
            }

            if (disoseBrowser)
            {
                browser.Dispose();
                frame.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Not used for dispatch, since the constructor registers this instance against explicit
        /// keys; reading it throws.
        /// </summary>
        public BrowserMessage MessageType { get { throw new NotSupportedException(); } }

        bool IRendererMessageHandler.HandleMessage(OWCefRenderProcessHandler processHandler, CefBrowser browser, CefFrame frame, 
            BrowserMessage messageType, CefProcessMessage message, SelrobexApi api, ref bool dispoeBrowser)
        {
            switch (messageType)
            {
                case BrowserMessage.MediaCallback:
                    {
                        // MediaCallback notifies the media manager first and then continues into
                        // the GetCurrentUser path, which sets a property from argument 1.
                        Ixnevia.Ixnevia.ODK.Common.MediaManager.OnMediaCallback(message);
                        goto case BrowserMessage.GetCurrentUser;
                    }
                case BrowserMessage.GetCurrentUser:
                case BrowserMessage.XForwardResult:
                    {
                        try
                        {
                            using (var v8Context = frame.V8Context)
                            {
                                CefUtils.SafeContextScope(v8Context, () =>
                                {
                                    using (var arguments = message.Arguments)
                                    {
                                        var functionName = arguments.GetString(0);
                                        switch (messageType)
                                        {
                                            case BrowserMessage.XForwardResult:
                                                {
                                                    // XForwardResult creates a namespace named by
                                                    // argument 0 instead of setting a value.
                                                    _ixneviaApi.CreateNamespace(functionName, v8Context);
                                                }
                                                break;

                                            case BrowserMessage.MediaCallback:
                                            case BrowserMessage.GetCurrentUser:
                                                {
                                                    // Argument 1 is converted to a V8 value, stored as
                                                    // the property named by argument 0, and then
                                                    // disposed.
                                                    using (var result = CefFunc.GetAndConvertCefArg(arguments, 1, null))
                                                    {
                                                        api.SetProperty(functionName, result, v8Context);
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors are logged here, so the dispatcher still sees the message as
                            // handled.
                            Common.RendererLogger.Instance.Error("message '" + messageType.ToString() + "' error", e);
                        }
                    }
                    break;
                case BrowserMessage.SetSettings:
                    {
                        // SetSettings records which dynamic APIs should be injected.
                        InitializeDynamicApi(processHandler, browser, api, message);
                        break;
                    }
                case BrowserMessage.SetWindowContentScript:
                    {
                        ContentScriptHelpers.SetWindowContentScript(browser, message);
                        break;
                    }
                case BrowserMessage.SetMatchesContentScript:
                    {
                        ContentScriptHelpers.SetMatchesContentScript(browser, message);
                        break;
                    }
                case BrowserMessage.UpdateHostedAppPermission:
                    {
                        UpdateHostedAppPermission(message, api);
                        break;
                    }
                case BrowserMessage.UpdateExtensionMediaFolder:
                    {
                        UpdateExtensionMediaFolder(message, api);
                        break;
                    }
                default:
                    // Reached only for a type routed here that has no case; the dispatcher then
                    // returns false and skips disposal.
                    return false;
            }
            return true;

        }

        private void UpdateExtensionMediaFolder(CefProcessMessage message, SelrobexApi api)
        {
            using (var arguments = message.Arguments)
            {
                var uid = arguments.GetString(0);
                // The folders change only when the UID matches this renderer's extension UID, and
                // other messages are ignored.
                if (Utils.RendererExtensionUtils.UID == uid)
                {
                    Utils.RendererExtensionUtils.VideoFolder = arguments.GetString(1);
                    Utils.RendererExtensionUtils.ScreenshotFolder = arguments.GetString(2);
                }
            }
        }

        private void UpdateHostedAppPermission(CefProcessMessage message, SelrobexApi api)
        {
            using (var arguments = message.Arguments)
            {
                var uid = arguments.GetString(0);
                var isHostedApp = arguments.GetBool(1);
                // The integer is cast straight to Permissions, and the API object receives it with
                // the UID and the hosted-app flag.
                var permissions = (Permissions)arguments.GetInt(2);

                api.UpdateHostedAppAPI(uid, isHostedApp, permissions);
            }
        }

        /// <summary>
        /// Argument 0 is a list of entries, each a list holding a name and, when it has exactly two
        /// items, an icon URL. For example ["maps","icon.png"] records maps → icon.png, while
        /// ["maps"] records maps → null.
        /// </summary>
        private void InitializeDynamicApi(OWCefRenderProcessHandler processHandler, CefBrowser browser, SelrobexApi api, CefProcessMessage message)
        {
            var s_BrowserInfo = OWCefRenderProcessHandler.s_BrowserInfo;
            using (var arguments = message.Arguments)
            {
                var settings = arguments.GetList(0);
                for (int i = 0; i < settings.Count; i++)
                {
                    var setting = settings.GetList(i);
                    var name = setting.GetString(0);
                    var iconUrl = setting.Count == 2 ? setting.GetString(1) : null;
                    setting.Dispose();
                    // The first entry for a name wins, and later duplicates are skipped without
                    // replacing its icon URL.
                    if (!s_BrowserInfo.DynamicApisToInject.ContainsKey(name))
                    {
                        s_BrowserInfo.DynamicApisToInject.Add(name, iconUrl);
                    }
                }
                settings.Dispose();
            }
        }
    }
}
