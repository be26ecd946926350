using CEFBrowserProcess.CEF;
using CEFBrowserProcess.V8;
using ODKv2API;
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.web
{
    internal partial class WebSocketInstance : SyncWebBaseInstance<IIxneviaWebSokcet>, IIxneviaWebSokcet
    {
        /// <summary>
        /// Null when there is no socket; DoClose always leaves it null.
        /// </summary>
        WebSocket? _webSocket;

        public WebSocketInstance(CefV8Context context, CefFrame frame, WebSocketConnectionParams options) : base(context, frame)
        {
            this.Options = options;
        }

        public WebSocketConnectionParams Options { get; set; }

        protected override bool Execute(string name, CefV8Value[] arguments)
        {
            switch (name)
            {
                case nameof(connect):
                    Connect(arguments);
                    break;
                case nameof(send):
                    Send(arguments);
                    break;
                case nameof(close):
                    Close(arguments);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private void Connect(CefV8Value[] arguments)
        {
            // Exactly one argument is accepted, and it must be the callback.
            if (arguments.Length != 1 || !arguments[0].IsFunction)
                throw new Exception("invalid argument, Expected 1 callback argument");

            CefV8Value callback = arguments[0];

            // A live socket is not reconnected; the callback gets Success true with the text
            // "already connected" in Error.
            if (_webSocket?.IsAlive ?? false)
            {
                using (var result = Helpers.CreateBaseResultObject(new JSFunctionBaseResult() { Success = true, Error = "already connected" }, true))
                {
                    callback.ExecuteCallback(result);
                }
                return;
            }

            try
            {
                // ConnectAsync does not wait for the handshake, so a success here only means the
                // attempt started; whether it opened is reported later through onOpen or onError.
                DoConnect();
                using (var result = Helpers.CreateBaseResultObject(null, true))
                {
                    callback.ExecuteCallback(result);
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while building or starting the socket reach here; they
                // are reported with their message as reason.
                using (var result = Helpers.CreateBaseResultObject(new JSFunctionBaseResult() { Success = false, Error = $"fail to connect" }, true))
                {
                    result.SetStringValue("reason", ex.Message);
                    callback.ExecuteCallback(result);
                }
            }
        }

        private void Send(CefV8Value[] arguments)
        {
            if (arguments.Length < 1 || !arguments[0].IsString)
                throw new Exception("invalid argument, Expected (string message, function callback)");

            // The optional second argument must be a function when it is given.
            CefV8Value callback = arguments.Length > 1 ? arguments[1] : null;
            if (callback != null && !callback.IsFunction)
                throw new Exception("invalid argument (2), Expected 'function'");

            try
            {
                // When there is no live socket, the callback, if any, gets a "disconnected"
                // failure and nothing is sent.
                if (!(_webSocket?.IsAlive == true))
                {
                    if (callback != null)
                    {
                        using (var result = Helpers.CreateBaseResultObject(new JSFunctionBaseResult() { Success = false, Error = $"disconnected" }, true))
                        {
                            callback.ExecuteCallback(result);
                        }
                    }
                    return;
                }

                // A null string value is sent as an empty message.
                _webSocket.Send(arguments[0].GetStringValue() ?? string.Empty);
                if (callback == null)
                    return;

                using (var result = Helpers.CreateBaseResultObject(null, true))
                {
                    callback.ExecuteCallback(result);
                }
            }
            catch (Exception ex)
            {
                if (callback == null)
                    return;

                // Send failures are reported with the same "fail to connect" error text, plus the
                // exception message as reason.
                using (var result = Helpers.CreateBaseResultObject(new JSFunctionBaseResult() { Success = false, Error = $"fail to connect" }, true))
                {
                    result.SetStringValue("reason", ex.Message);
                    callback.ExecuteCallback(result);
                }
            }
        }

        private void Close(CefV8Value[] arguments)
        {
            DoClose();
        }

        private void DoConnect()
        {
            // Any previous socket is detached and closed first, so only one socket ever raises
            // events into this instance.
            DoClose();

            var path = $"{(Options.IsSecured ? "wss" : "ws")}://127.0.0.1:{Options.Port}/";
            _webSocket = new WebSocket(path, Options.Protocols);
            _webSocket.OnOpen += OnWSOpen;
            _webSocket.OnClose += OnWSClose;
            _webSocket.OnError += OnWSError;
            _webSocket.OnMessage += OnWSMessage;
            if (Options.Credentials != null)
                _webSocket.SetCredentials(Options.Credentials.UserName, Options.Credentials.Password, true);
            if (Options.IsSecured)
            {
                // Secured connections are limited to TLS 1.2.
                _webSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                _webSocket.SslConfiguration.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                    (Object o, X509Certificate cert, X509Chain chain, SslPolicyErrors err) =>
                    {
                        return true;
                    });
            }
            _webSocket.ConnectAsync();
        }

        private void DoClose()
        {
            try
            {
                if (_webSocket == null)
                    return;

                // Handlers are detached before closing, so the close started here never reaches
                // OnWSClose and cannot re-enter DoClose.
                _webSocket.OnOpen -= OnWSOpen;
                _webSocket.OnClose -= OnWSClose;
                _webSocket.OnError -= OnWSError;
                _webSocket.OnMessage -= OnWSMessage;
                CloseWebSocket(_webSocket);
            }
            catch (Exception) { }
            finally
            {
                _webSocket = null;
            }
        }

        private static void CloseWebSocket(WebSocket webSocket)
        {
            try
            {
                if (webSocket == null)
                    return;

                // Only a connecting or open socket is closed, and CloseAsync does not wait for the
                // close handshake.
                if (webSocket.ReadyState == WebSocketState.Connecting || webSocket.ReadyState == WebSocketState.Open)
                    webSocket?.CloseAsync();
            }
            catch { }
        }

        private void OnWSError(object sender, ErrorEventArgs e)
        {
            try { _eventsHandler[nameof(onError)].InvokeCallbacksSync(new m<string, System.Exception>(e.Message, e.Exception)); }
            catch { }

            // An error, like a close, ends by dropping the socket, so the next send reports
            // "disconnected".
            DoClose();
        }

        private void OnWSMessage(object sender, MessageEventArgs e)
        {
            // Callback exceptions are swallowed so they cannot break websocket-sharp's event
            // dispatch.
            try { _eventsHandler[nameof(onMessage)].InvokeCallbacksSync(new n<string, string>(e.Data, GetMessageType(e))); }
            catch { }
        }

        private void OnWSOpen(object sender, EventArgs e)
        {
            try { _eventsHandler[nameof(onOpen)].InvokeCallbacksSync(new o()); }
            catch { }
        }

        private void OnWSClose(object sender, CloseEventArgs e)
        {
            try { _eventsHandler[nameof(onClosed)].InvokeCallbacksSync(new p<ushort, string>(e.Code, e.Reason)); }
            catch { }

            DoClose();
        }

        /// <summary>
        /// Ping is checked before binary; everything else, including text frames, is reported as
        /// "text".
        /// </summary>
        private static string GetMessageType(MessageEventArgs e)
        {
            if (e.IsPing)
                return "ping";
            if (e.IsBinary)
                return "binary";
            return "text";
        }

        public override void Dispose()
        {
            // The socket is closed and detached before the base instance is disposed.
            DoClose();
            base.Dispose();
        }

        public event EventHandler onMessage;
        public event EventHandler onError;
        public event EventHandler onOpen;
        public event EventHandler onClosed;
    }
}
