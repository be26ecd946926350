/*
 * Exposes a local HTTP server to JavaScript through listen and close methods and an onRequest
 * event. Execute dispatches on the JS method name. listen creates and initialises the server on
 * the configured port only once; later calls just report the existing URL. Each received request
 * is forwarded to the onRequest JS callbacks as url, content and content type. Close and Dispose
 * unsubscribe and release the server, so a later listen can start it again.
 */
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.V8;
using ODKv2API;
using IxneVia.Client.CommonUtils.Web;
using System;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.web
{
    internal partial class WebServerInstance : SyncWebBaseInstance<IIxneviaWebServer>, IIxneviaWebServer
    {
        /// <summary>
        /// Null whenever the server is not listening.
        /// </summary>
        IxneviaOdkWebServer? _webServer;

        public WebServerInstance(CefV8Context context, CefFrame frame, int port) : base(context, frame)
        {
            // The port is fixed at construction, and the manager uses it with the frame identifier
            // to find this instance.
            Port = port;
        }

        public int Port { get; set; }

        protected override bool Execute(string name, CefV8Value[] arguments)
        {
            switch (name)
            {
                // Cases are nameof the JS-facing members, so renaming a member changes the JS
                // method name; unknown names return false.
                case nameof(listen):
                    Start(arguments);
                    break;
                case nameof(close):
                    Close(arguments);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private void Close(CefV8Value[] arguments)
        {
            if (_webServer == null)
                return;

            _webServer.RequestReceived -= WebServerOnRequestReceived;
            _webServer.Dispose();
            _webServer = null;
        }

        private void Start(CefV8Value[] arguments)
        {
            CefV8Value? callback = null;
            // The callback is optional; a first argument that is not a function is ignored.
            if (arguments != null && arguments.Length > 0 &&
                arguments[0].IsFunction)
            {
                callback = arguments[0];
            }

            // If the server is already running it is not restarted; the callback just gets its
            // current URL.
            if (_webServer != null)
            {
                using (var result = Helpers.CreateBaseResultObject(null, true))
                {
                    result.SetStringValue("url", _webServer.ServerPath);
                    callback?.ExecuteCallback(result);
                }
                return;
            }

            _webServer = new IxneviaOdkWebServer();
            // On failure the out string carries the error text, which becomes the error of the
            // failure result.
            if (!_webServer.Init(Port, out string serverUrl))
            {
                _webServer.Dispose();
                _webServer = null;
                using (var result = Helpers.CreateBaseResultObject(false, serverUrl, true))
                {
                    callback?.ExecuteCallback(result);
                }
                return;
            }

            // Removing before adding keeps the handler from being subscribed twice.
            _webServer.RequestReceived -= WebServerOnRequestReceived;
            _webServer.RequestReceived += WebServerOnRequestReceived;

            using (var result = Helpers.CreateBaseResultObject(null, true))
            {
                result.SetStringValue("url", _webServer.ServerPath);
                callback?.ExecuteCallback(result);
            }
        }

        private void WebServerOnRequestReceived(object sender, IxneviaOdkWebServer.RequestReceivedEventsArgs args)
        {

            // Exceptions from the JS callbacks are swallowed here and do not reach the server.
            try { _eventsHandler[nameof(onRequest)].InvokeCallbacksSync(new l<string, string, string>(args.Url, args.Content, args.ContentType)); }
            catch { }
        }

        public override void Dispose()
        {
            // Passing null is fine because Close never reads its arguments.
            Close(null);
            base.Dispose();
        }

        public event EventHandler onRequest = delegate { };
    }
}
