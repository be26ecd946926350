using System;
using Ixnevia.ODK.Common.Attributes;
using Ixnevia.ODK.Common.ODKv2API;
using Newtonsoft.Json;
using ODKv2API;

namespace ODKv2API
{
    /// <summary>
    /// "ixnevia.web": every function is served on loopback by the synchronous web handlers.
    /// createWebServer and createWebSocket pass the object to the callback as "server" and
    /// "client"; createWebSocketServer returns it.
    /// </summary>
    public interface IIxneviaWeb
    {
        [SyncMethod]
        void createWebSocket(WebSocketConnectionParams connectionParams, JSFunctionDescriptor callback);
        [SyncMethod]
        void createWebServer(int port, JSFunctionDescriptor callback);
        [SyncMethod]
        IIxneviaWebSocketServer createWebSocketServer(CreateWebSocketServerOptions options = null);
        [SyncMethod]
        void sendHttpRequest(string url, HttpRequestMethods method, FetchHeader[] headers, string data, JSFunctionDescriptor callback);
    }

    public interface IIxneviaWebServer
    {
        void listen(JSFunctionDescriptor callback);
        void close();
        event EventHandler onRequest;
    }

    public interface IIxneviaWebSokcet
    {
        void connect(JSFunctionDescriptor callback);
        void send(string message, JSFunctionDescriptor callback);
        void close();
        event EventHandler onMessage;
        event EventHandler onError;
        event EventHandler onOpen;
        event EventHandler onClosed;
    }

    public enum HttpRequestMethods
    {
        GET,
        HEAD,
        POST,
        PUT,
        DELETE,
        CONNECT,
        OPTIONS,
        TRACE,
        PATCH
    }

    public interface FetchHeader
    {
        string key { get; }
        string value { get; }
    }

    public class WebSocketConnectionParams
    {
        [JsonProperty("port")]
        public int Port { get; set; }
        [JsonProperty("isSecured")]
        public bool IsSecured { get; set; }
        [JsonProperty("protocols")]
        public string[] Protocols { get; set; }
        [JsonProperty("credentials")]
        public LoginCredentials Credentials { get; set; }
    }

    public class LoginCredentials
    {
        [JsonProperty("userName")]
        public string UserName { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
    }

    public class CreateWebSocketServerOptions
    {
        [JsonProperty("allowUAC")]
        public bool AllowUAC { get; set; }
    }

    public class WebSocketServerOptions
    {
        [JsonProperty("port")]
        public int Port { get; set; }
        [JsonProperty("services")]
        public string[] Services { get; set; }
    }

    // The event payloads of the web objects, in the shape of the anonymous types they stand for.

    /// <summary>
    /// onRequest of the web server.
    /// </summary>
    public sealed class l<T1, T2, T3>
    {
        public l(T1 url, T2 content, T3 contentType)
        {
            this.url = url;
            this.content = content;
            this.contentType = contentType;
        }

        public T1 url { get; }
        public T2 content { get; }
        public T3 contentType { get; }
    }

    /// <summary>
    /// onError of the web socket. The exception goes to the page as its message (null without
    /// one): an exception object itself does not convert to a page value.
    /// </summary>
    public sealed class m<T1, T2> where T2 : Exception
    {
        public m(T1 message, T2 exception)
        {
            this.message = message;
            this.exception = exception?.Message;
        }

        public T1 message { get; }
        public string exception { get; }
    }

    /// <summary>
    /// onMessage of the web socket; type is "text", "binary" or "ping".
    /// </summary>
    public sealed class n<T1, T2>
    {
        public n(T1 data, T2 type)
        {
            this.data = data;
            this.type = type;
        }

        public T1 data { get; }
        public T2 type { get; }
    }

    /// <summary>
    /// onOpen of the web socket: it carries nothing.
    /// </summary>
    public sealed class o
    {
    }

    /// <summary>
    /// onClosed of the web socket. The close code goes to the page as a number.
    /// </summary>
    public sealed class p<T1, T2>
    {
        public p(T1 code, T2 reason)
        {
            this.code = Convert.ToInt32(code);
            this.reason = reason;
        }

        public int code { get; }
        public T2 reason { get; }
    }
}

namespace Ixnevia.ODK.Common.ODKv2API
{
    /// <summary>
    /// The object that ixnevia.web.createWebSocketServer returns.
    /// </summary>
    public interface IIxneviaWebSocketServer
    {
        void open(JSFunctionDescriptor callback);
        void send(string message, JSFunctionDescriptor callback);
        void close();
        event EventHandler onMessage;
        event EventHandler onClientConnected;
        event EventHandler onClientDisconnected;
        event EventHandler onClosed;
    }
}
