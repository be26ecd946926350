// Replacement of the client's CommonUtils library type IxneviaOdkWebServer: the web server a page
// opens on the loopback address (the client's own library, not in this repository). The work is
// HttpListener's; each request is answered 200 with an empty body and reported by RequestReceived.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace IxneVia.Client.CommonUtils.Web
{
    public class IxneviaOdkWebServer : IDisposable
    {
        public class RequestReceivedEventsArgs : EventArgs
        {
            public RequestReceivedEventsArgs(string url, string content, string contentType)
            {
                Url = url;
                Content = content;
                ContentType = contentType;
            }

            public string Url { get; }

            public string Content { get; }

            public string ContentType { get; }
        }

        private HttpListener m_Listener;

        public event EventHandler<RequestReceivedEventsArgs> RequestReceived;

        /// <summary>The server's address, "http://127.0.0.1:&lt;port&gt;/", once it listens.</summary>
        public string ServerPath { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1:port. On success urlOrError is the server's address; on
        /// failure (port taken, not allowed, already started) it is the error's message.
        /// </summary>
        public bool Init(int port, out string urlOrError)
        {
            if (m_Listener != null)
            {
                urlOrError = "the server is already listening on " + ServerPath;
                return false;
            }

            var prefix = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ArgumentException || ex is System.Net.Sockets.SocketException)
            {
                listener.Close();
                urlOrError = ex.Message;
                return false;
            }

            m_Listener = listener;
            ServerPath = prefix;
            urlOrError = prefix;
            Task.Run(() => AcceptLoop(listener));
            return true;
        }

        public void Dispose()
        {
            var listener = m_Listener;
            m_Listener = null;
            if (listener == null)
            {
                return;
            }
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                string content;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? System.Text.Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.Close();
                RequestReceived?.Invoke(this, new RequestReceivedEventsArgs(request.Url.ToString(), content, request.ContentType));
            }
            catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // the client went away
            }
        }
    }
}
