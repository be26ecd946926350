using CEFBrowserProcess.CEF;
using Ixnevia.ODK.Common.ODKv2API;
using System;
using System.Collections.Generic;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xilium.CefGlue;
using V8Helpers = CEFBrowserProcess.V8.Helpers;

namespace CEFBrowserProcess.API.sync.web
{
    internal class WebSocketServerInstance : SyncWebBaseInstance<IIxneviaWebSocketServer>, IIxneviaWebSocketServer, IWebSocketBehaviorDelegate
    {
        /// <summary>
        /// Null until open succeeds and again after close; each successful open creates a new
        /// server.
        /// </summary>
        private WebSocketServer _webSocketServer;

        public ODKv2API.WebSocketServerOptions Options { get; private set; }
        /// <summary>
        /// Each event starts with an empty handler, so it is never null.
        /// </summary>
        public event EventHandler onMessage = delegate { };
        public event EventHandler onClientConnected = delegate { };
        public event EventHandler onClientDisconnected = delegate { };
        public event EventHandler onClosed = delegate { };

        #region ctor

        public WebSocketServerInstance(CefV8Context context,
                                    CefFrame frame) : base(context, frame)
        {
        }
        #endregion

        #region Protected Functions
        /// <summary>
        /// Returns true for the three handled names and false for any other.
        /// </summary>
        protected override bool Execute(string name,
                                        CefV8Value[] arguments)
        {
            switch (name)
            {
                case "open":
                    Open(arguments);
                    break;
                case "send":
                    Send(arguments);
                    break;
                case "close":
                    Close(arguments);
                    break;
                    
                default:
                    return false;
            }
            return true;
        }

        private void Open(CefV8Value[] arguments)
        {
            CefV8Value callback;
            ODKv2API.WebSocketServerOptions options = ParseCreateWebSocketArgument(arguments, out callback);

            ODKv2API.JSFunctionBaseResult data = new ODKv2API.JSFunctionBaseResult();
            data.Success = true;

            // A second open while listening does not throw. It reports Success true with error
            // 'already running' and keeps the existing server and Options.
            if (_webSocketServer?.IsListening ?? false)
            {
                data.Error = "already running";
                using (CefV8Value cefData = V8Helpers.CreateBaseResultObject(data, true))
                    callback?.ExecuteCallback(cefData);

                return;
            }

            Options = options;
            try
            {
                _webSocketServer = new WebSocketServer(string.Format("ws://127.0.0.1:{0}", Options.Port));
                Options.Services.ForEach(path =>
                {
                    // The factory passes the path and this instance to each behaviour, which is
                    // how client events reach the delegate methods below.
                    _webSocketServer.AddWebSocketService("/" + path, () => new IxneviaWebSocketBehavior(path, this));
                });

                _webSocketServer.Start();
            }
            catch (Exception ex)
            {
                // A failure to create or start reaches the caller as a plain Exception with the
                // original message, and the callback is not run.
                throw new Exception(ex.Message);
            }

            using (CefV8Value cefData = V8Helpers.CreateBaseResultObject(data, true))
                callback?.ExecuteCallback(cefData);
        }

        private void Send(CefV8Value[] arguments)
        {
            // The message must be a string, and the server must exist, before anything is sent.
            if (arguments.Length < 1 || !arguments[0].IsString)
                throw new Exception("invalid argument, Expected (string message, string?[] targetOrigins)");

            if (null == _webSocketServer)
                throw new Exception("server is not running");

            CefV8Value services = arguments.Length > 1 ? arguments[1] : null;

            // A second argument, when present, must be an array. Without it, services is null and
            // the loop below runs zero times, because comparing i with a null length is false.
            if (services?.IsArray == false)
                throw new Exception("invalid argument (2), Expected 'array' or target services");

            //avoid duplicate for target origin
            HashSet<string> targetServices = new HashSet<string>();
            for (int i = 0; i < services?.GetArrayLength(); i++)
            {
                using (var cefValue = services.GetValue(i))
                    targetServices.Add(cefValue.GetStringValue());
            }

            try
            {
                var message = arguments[0].GetStringValue();
                //if no services specified, broadcast to all
                if (targetServices?.Count == 0)
                {
                    // An empty target set sends the message to every service. Otherwise only
                    // listed paths registered on the server receive it, and unknown names are
                    // skipped without error.
                    _webSocketServer.WebSocketServices?.BroadcastAsync(message, () =>
                    {
                    });
                }
                else
                {
                    targetServices?.ForEach(path =>
                    {
                        WebSocketServiceHost pathSession = null;
                        // The leading slash matches how paths were registered in Open.
                        if (_webSocketServer.WebSocketServices?.TryGetServiceHost("/" + path, out pathSession) == true)
                        {
                            pathSession?.Sessions?.BroadcastAsync(message, () =>
                            {
                            });
                        }
                    });
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private void Close(CefV8Value[] arguments = null)
        {
            // Stops and clears the server; with no server this does nothing. arguments is null
            // only when called from Dispose.
            var wasRunning = _webSocketServer?.IsListening ?? false;
            _webSocketServer?.Stop();
            _webSocketServer = null;

            // The page's close() of a running server raises onClosed; a dispose does not.
            if (wasRunning && arguments != null)
            {
                try
                {
                    // Exceptions from page callbacks are swallowed so the close still completes.
                    _eventsHandler["onClosed"].InvokeCallbacksSync(new { });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Validates (options, callback?) and reads port and services by the JSON property names of
        /// the ODKv2API types. Absent or non-array services throws. A non-function second argument
        /// also throws.
        /// </summary>
        private static ODKv2API.WebSocketServerOptions ParseCreateWebSocketArgument(CefV8Value[] arguments, out CefV8Value callback)
        {
            callback = null;
            ODKv2API.WebSocketServerOptions options = new ODKv2API.WebSocketServerOptions();
            if (null == arguments || arguments.Length < 1 || !arguments[0].IsObject)
                throw new Exception("invalid argument, expected first argument to be object (options, callback [optional])");

            if (arguments.Length > 1 && !arguments[1].IsFunction)
                throw new Exception("invalid argument, Expected second arguments to be function (options, callback [optional])");

            if (arguments.Length > 1)
                callback = arguments[1];

            options.Port = (int)arguments[0].GetIntValueForId(WebApiUtils.GetPropertyJsonName<ODKv2API.WebSocketConnectionParams>(nameof(ODKv2API.WebSocketConnectionParams.Port)));
            using (CefV8Value services = arguments[0].GetValue(WebApiUtils.GetPropertyJsonName<ODKv2API.WebSocketServerOptions>(nameof(ODKv2API.WebSocketServerOptions.Services))))
            {
                if (services?.IsArray != true)
                    throw new Exception("expected 'services' to be array of strings");

                // Each array element is read as a string and kept in order, so duplicate paths are
                // passed on as given.
                List<string> paths = new List<string>();
                for (int i = 0; i < services.GetArrayLength(); i++)
                {
                    using (var cefValue = services.GetValue(i))
                        paths.Add(cefValue.GetStringValue());
                }

                options.Services = paths.ToArray();
            }

            return options;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public override void Dispose()
        {
            // Close runs without arguments, so a dispose stops the server without raising
            // onClosed.
            Close();
            base.Dispose();
        }

        #endregion

        #region IWebSocketBehaviorDelegate
        /// <summary>
        /// Forwards each incoming message to onMessage with its text as data and the service path
        /// as from. Callback exceptions are swallowed and not passed back to the caller.
        /// </summary>
        public void OnMessage(string path, MessageEventArgs args)
        {
            try
            {
                _eventsHandler["onMessage"].InvokeCallbacksSync(new
                {
                    data = args.Data,
                    from = path
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises onClientConnected with the path of the service the client joined.
        /// </summary>
        public void OnOpen(string path)
        {
            try
            {
                _eventsHandler["onClientConnected"].InvokeCallbacksSync(new { from = path });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises onClientDisconnected with the service path and the close reason.
        /// </summary>
        public void OnClose(string path, CloseEventArgs args)
        {
            try
            {
                _eventsHandler["onClientDisconnected"].InvokeCallbacksSync(new
                {
                    from = path,
                    reason = args.Reason
                });
            }
            catch
            {
            }
        }
        #endregion

        #region IIxneviaWebSocketServer

        /// <summary>
        /// used for api completion
        /// </summary>
        /// <param name="callback"></param>
        public void open(ODKv2API.JSFunctionDescriptor callback)
        {
            // The page reaches open, send and close through Execute, so these interface methods
            // only throw.
            throw new NotSupportedException("open");
        }

        /// <summary>
        /// Attempts to close the socket
        /// </summary>
        public void close()
        {
            throw new NotSupportedException("close");
        }

        /// <summary>
        /// Attempts to send the message through the socket
        /// </summary>
        /// <param name="message"></param>
        /// <param name="callback"></param>
        public void send(string message, ODKv2API.JSFunctionDescriptor callback)
        {
            throw new NotSupportedException("send");
        }
        #endregion
    }
}
