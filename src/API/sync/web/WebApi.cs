/*
 * Routes JavaScript calls for local web sockets, web servers, web socket servers and HTTP requests
 * to per-frame instance objects, and keeps every live instance in one static list. Each entry
 * point validates and parses the V8 arguments. It then either reuses an instance already
 * registered for the same frame and port or creates and registers a new one, and hands it to JS
 * through a callback or the return value. Instances leave the list when their V8 context is
 * released, or, for HTTP requests, when their Disposed event fires. A WebSocketBehavior subclass
 * forwards a server's events, tagged with its path, to a delegate.
 */
using CEFBrowserProcess.BrowserAPI.sync;
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.V8;
using ODKv2API;
using IxneVia.Client.CommonUtils.Web;
using Ixnevia.Cef.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.web
{
    /// <summary>
    /// Manager class for synced WebSocket, WebServerSocket(and WebServer).
    /// </summary>
    internal static class SyncWebApiManager
    {
        /// <summary>
        /// Holds every kind of instance, not only web sockets; the list has no locking, and every
        /// method here reads and changes it directly.
        /// </summary>
        static List<ISyncWebBaseInstance> _activeWebSockets = new List<ISyncWebBaseInstance>();

        private static bool? hasFWRule = null;

        public static void OnContextReleased(CefV8Context context, CefFrame frame)
        {
            if (context == null)
                return;
            // Removes and disposes every instance whose context matches the released one, and
            // every instance whose Context is null (the ?? true). The Disposed handler is detached
            // first, so Dispose cannot call Remove on the list while RemoveAll is running. If
            // IsSame or Dispose throws, that instance stays in the list.
            _activeWebSockets.RemoveAll(x =>
            {
                try
                {
                    if (x.Context?.IsSame(context) ?? true)
                    {
                        x.Disposed -= SyncInstanceObjectDisposed;
                        x.Dispose();
                        return true;
                    }
                }
                catch { }
                return false;
            });
        }

        public static void CreateWebSocket(CefV8Context context, CefFrame frame, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            try
            {
                // Parsing also hands back the callback, which receives the new or reused client
                // object.
                var options = ParseCreateWebSocketArgument(arguments, out CefV8Value callbackDescriptor);
                GetOrCreateWebSocket(context, frame, options, callbackDescriptor);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Every argument and the receiver are released whether creation succeeded or
                // threw.
                arguments.DisposeArray("CreateWebSocket");
                obj?.Dispose();
            }
        }

        public static void CreateWebServer(CefV8Context context, CefFrame frame, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            try
            {
                // The expected call is (port, callback); anything else throws before any server is
                // looked up.
                if (arguments == null || arguments.Length < 2 || !arguments[0].IsInt || !arguments[1].IsFunction)
                    throw new Exception("Expected (int port, function callback)");

                GetOrCreateWebServer(context, frame, arguments[0].GetIntValue(), arguments[1]);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                arguments.DisposeArray("CreateWebServer");
                obj?.Dispose();
            }
        }

        public static void CreateWebSocketServer(CefV8Context context, CefFrame frame, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            try
            {
                var @params = ParseCreateWebSocketServiceArgument(arguments);
                var instance = Add(new WebSocketServerInstance(context, frame));
                // This entry point returns the instance's JS object directly rather than through a
                // callback, and it always creates a new instance without looking for an existing
                // one.
                returnValue = instance.WebCefObject;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                arguments.DisposeArray("CreateWebSocketServer");
                obj?.Dispose();
            }
        }

        public static void SendHttpRequest(CefV8Context context, CefFrame frame, CefV8Value obj, CefV8Value[] arguments, ref CefV8Value returnValue)
        {
            HttpRequestInstance? instance = null;
            try
            {
                // The callback is taken from the last position, whatever the argument count.
                var args = arguments[arguments.Length - 1];
                if (!args.IsFunction)
                    throw new Exception("invalid callback parameter");

                // A non-local URL is answered at once with a failure result and no instance is
                // created. The arguments are released here because the finally block only releases
                // obj.
                if (!HttpRequest.IsLocalHostRequest(arguments[0].GetStringValue()))
                {
                    using (var result = Helpers.CreateBaseResultObject(false, "only localhost/127.0.0.1 is supported", true))
                        JavascriptHelper.ExecuteCallback(args, result);
                    arguments.DisposeArray("SendHttpRequest");
                    return;
                }

                instance = new HttpRequestInstance();
                // The handler is subscribed before Send, so the Dispose that follows the response
                // removes the instance from the list.
                instance.Disposed += SyncInstanceObjectDisposed;
                _activeWebSockets.Add(instance);
                instance.Send(arguments);
                arguments.DisposeArray("SendHttpRequest", true);
            }
            catch (Exception ex)
            {
                arguments.DisposeArray("SendHttpRequest");
                // If Send throws, for example on a bad method or a duplicate header key, disposing
                // raises Disposed and removes the instance from the list; the exception is then
                // rethrown to V8.
                instance?.Dispose();
                throw ex;
            }
            finally
            {
                obj?.Dispose();
            }
        }

        private static void SyncInstanceObjectDisposed(object sender, EventArgs e)
        {
            // Called through Disposed; a sender that is not an ISyncWebBaseInstance becomes
            // Remove(null), which removes nothing.
            _activeWebSockets.Remove(sender as ISyncWebBaseInstance);
        }

        static void GetOrCreateWebServer(CefV8Context context, CefFrame frame, int port, CefV8Value callback)
        {
            // Servers are keyed by frame identifier plus port: a second call with the same pair
            // gets the same server object, while a different port in the same frame gets a new
            // one.
            var instance = _activeWebSockets.FirstOrDefault(x => x is WebServerInstance a && a.FrameId == frame.Identifier && a.Port == port) as SyncWebBaseInstance;
            if (instance != null)
            {
                using (var result = Helpers.CreateBaseResultObject(null))
                {
                    result.SetValue("server", instance.WebCefObject, CefV8PropertyAttribute.None);
                    JavascriptHelper.ExecuteCallback(callback, result);
                }
                return;
            }

            instance = Add(new WebServerInstance(context, frame, port));
            using (var result = Helpers.CreateBaseResultObject(null))
            {
                result.SetValue("server", instance.WebCefObject, CefV8PropertyAttribute.None);
                JavascriptHelper.ExecuteCallback(callback, result);
            }
        }

        static void GetOrCreateWebSocket(CefV8Context context, CefFrame frame, WebSocketConnectionParams options, CefV8Value callback)
        {
            // Sockets are matched by frame and port, and an instance whose Options is null matches
            // port 0. A reused instance has its options replaced; DoConnect reads Options, so the
            // new values apply at its next connect.
            var instance = _activeWebSockets.FirstOrDefault(x => x is WebSocketInstance a && a.FrameId == frame.Identifier && options.Port == (a.Options?.Port ?? 0)) as WebSocketInstance;
            if (instance != null)
            {
                instance.Options = options;
                using (var result = Helpers.CreateBaseResultObject(null))
                {
                    result.SetValue("client", instance.WebCefObject, CefV8PropertyAttribute.None);
                    JavascriptHelper.ExecuteCallback(callback, result);
                }
                return;
            }

            instance = Add(new WebSocketInstance(context, frame, options));
            using (var result = Helpers.CreateBaseResultObject(null))
            {
                result.SetValue("client", instance.WebCefObject, CefV8PropertyAttribute.None);
                JavascriptHelper.ExecuteCallback(callback, result);
            }
        }

        static WebSocketConnectionParams ParseCreateWebSocketArgument(CefV8Value[] arguments, out CefV8Value callback)
        {
            callback = null;
            WebSocketConnectionParams options = new WebSocketConnectionParams();
            // The expected call is (options object, callback).
            if (arguments == null || arguments.Length < 2 || !arguments[0].IsObject || !arguments[1].IsFunction)
                throw new Exception("Expected (WebSocketConnectionParams options function callback)");

            callback = arguments[1];
            // Properties are looked up by the JSON names of the WebSocketConnectionParams members,
            // so the JS object must use the serialized names rather than the C# names.
            options.Port = arguments[0].GetIntValueForId(WebApiUtils.GetPropertyJsonName<WebSocketConnectionParams>(nameof(WebSocketConnectionParams.Port)));
            options.IsSecured = arguments[0].GetBoolValueForId(WebApiUtils.GetPropertyJsonName<WebSocketConnectionParams>(nameof(WebSocketConnectionParams.IsSecured)), false);
            using (var protocolsValue = arguments[0].GetValue(WebApiUtils.GetPropertyJsonName<WebSocketConnectionParams>(nameof(WebSocketConnectionParams.Protocols))))
            {
                // protocols is optional; if present it must be an array, and each element is read
                // as a string.
                if (protocolsValue != null)
                {
                    if (!protocolsValue.IsArray)
                        throw new Exception("expected 'protocols' to be array of strings");
                    var lst = new List<string>();
                    for (int i = 0; i < protocolsValue.GetArrayLength(); i++)
                    {
                        using var protocol = protocolsValue.GetValue(i);
                        lst.Add(protocol.GetStringValue());
                    }

                    options.Protocols = lst.ToArray();
                }
            }

            using (var credentialsValue = arguments[0].GetValue(WebApiUtils.GetPropertyJsonName<WebSocketConnectionParams>(nameof(WebSocketConnectionParams.Credentials))))
            {
                if (credentialsValue != null)
                {
                    // A credentials object, when present, is read into both fields by their JSON
                    // names.
                    options.Credentials = new LoginCredentials()
                    {
                        Password = credentialsValue.GetStringValueForId(WebApiUtils.GetPropertyJsonName<LoginCredentials>(nameof(LoginCredentials.Password))),
                        UserName = credentialsValue.GetStringValueForId(WebApiUtils.GetPropertyJsonName<LoginCredentials>(nameof(LoginCredentials.UserName)))
                    };
                }
            }

            return options;
        }

        static CreateWebSocketServerOptions ParseCreateWebSocketServiceArgument(CefV8Value[] arguments)
        {
            CreateWebSocketServerOptions options = new CreateWebSocketServerOptions();
            // An empty argument array yields default options.
            if (arguments != null && arguments.Length < 1)
                return options;

            if (!arguments[0].IsObject)
                throw new Exception("Expected (CreateWebSocketServerOptions? options)");

            // AllowUAC defaults to false when the property is absent.
            options.AllowUAC = arguments[0].GetBoolValueForId(WebApiUtils.GetPropertyJsonName<CreateWebSocketServerOptions>(nameof(CreateWebSocketServerOptions.AllowUAC)), false);
            return options;
        }

        /// <summary>
        /// Being generic, Add returns the instance with its own type, so callers can read
        /// WebCefObject without a cast.
        /// </summary>
        static T Add<T>(T instance) where T:ISyncWebBaseInstance
        {
            _activeWebSockets.Add(instance);
            return instance;
        }
    }

    /// <summary>
    /// Forwards open, message and close events to the delegate together with the service path this
    /// behavior was created for; errors go only to the base class.
    /// </summary>
    public class IxneviaWebSocketBehavior : WebSocketBehavior
    {
        private readonly IWebSocketBehaviorDelegate _delegate;

        private readonly string _path;

        public IxneviaWebSocketBehavior(string path, IWebSocketBehaviorDelegate @delegate)
        {
            _path = path;
            _delegate = @delegate;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            _delegate?.OnMessage(_path, e);
        }

        protected override void OnOpen()
        {
            // The delegate is told before the base handler runs, and a null delegate is simply
            // skipped.
            _delegate?.OnOpen(_path);
            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            _delegate?.OnClose(_path, e);
            base.OnClose(e);
        }

        protected override void OnError(ErrorEventArgs e)
        {
            base.OnError(e);
        }
    }
}
