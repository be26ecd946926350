/*
 * Runs a loopback HttpListener and, for each request, parses it with CrashMetaDataParser, raises
 * RequestReceived, then answers 200 when parsing succeeded or 400 when it failed. Init starts the
 * first asynchronous accept, and each completed accept starts the next one.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace CEFBrowserProcess.Crashpad
{
    /// <summary>
    /// Receives crash uploads on 127.0.0.1 and hands each request's metadata on; Metadata is null
    /// when the upload could not be parsed.
    /// </summary>
    class CrashpadWebServer
    {
        private HttpListener _listener;

        public event EventHandler<RequestReceivedEventsArgs> RequestReceived;

        public class RequestReceivedEventsArgs : EventArgs
        {
            public JObject Metadata { get; set; }
        }

        public bool Init(int port, out string error)
        {
            error = null;
            try
            {
                _listener = new HttpListener();
                // If the port is taken or cannot be bound, Start throws, and Init returns false
                // with the message.
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                _listener.BeginGetContext(OnRequest, null);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                // The next accept is queued before this request is handled. If EndGetContext
                // throws, for example once the listener has stopped, nothing more is queued and
                // the loop ends.
                _listener.BeginGetContext(OnRequest, null);
            }
            catch
            {
                return;
            }

            var parser = new CrashMetaDataParser(context, context.Request.InputStream);
            // Subscribers run on the listener's callback thread before the status is set, so the
            // uploader waits for them.
            RequestReceived?.Invoke(this, new RequestReceivedEventsArgs { Metadata = parser.Success ? parser.MetaData : null });
            context.Response.StatusCode = parser.Success ? 200 : 400;
            context.Response.Close();
        }
    }
}
