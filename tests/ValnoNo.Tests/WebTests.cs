/*
 * Checks the ixnevia.web API from an app page against real loopback sockets: an HTTP server, a
 * WebSocket server with named services, a WebSocket client, HTTP requests and argument errors.
 * Calls go through Session, and callbacks print "callback name [args]" lines. Until keeps running
 * renderer tasks so that asynchronous callbacks get printed, and Arg pulls out a callback's first
 * argument. Paths such as "$created.0.server" reach objects given to an earlier callback, or
 * stored under a name by Host.Call. Free ports come from FreePort, and Refused checks that a port
 * was closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace ValnoNo.Tests
{
    public class WebTests
    {
        /// <summary>
        /// F(name) turns this into {"$fn":"name"}, a page callback that prints its calls as
        /// "callback name [...]".
        /// </summary>
        private const string Fn = "{\"$fn\":\"%\"}";

        private static string F(string name) => Fn.Replace("%", name);

        /// <summary>A WebSocket peer on loopback: greets each client and keeps what it gets.</summary>
        private class Peer : WebSocketBehavior
        {
            /// <summary>
            /// Set by the service initializer in StartPeer, so every peer of one server writes to
            /// the test's queue.
            /// </summary>
            public ConcurrentQueue<string> Received;

            protected override void OnOpen() => Send("hello from peer");

            protected override void OnMessage(MessageEventArgs e) => Received.Enqueue(e.Data);

            protected override void OnClose(CloseEventArgs e) => Received.Enqueue("closed");
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is read back and released
        /// for the code under test to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static WebSocketServer StartPeer(ConcurrentQueue<string> received, out int port)
        {
            port = FreePort();
            var server = new WebSocketServer($"ws://127.0.0.1:{port}");
            // Each new connection gets a fresh Peer, and the initializer hands it the shared
            // queue.
            server.AddWebSocketService<Peer>("/", peer => peer.Received = received);
            server.Start();
            return server;
        }

        /// <summary>Runs renderer tasks until a line starts with each prefix (at most 5 s); the lines printed meanwhile.</summary>
        private static List<string> Until(Session s, params string[] prefixes)
        {
            var lines = new List<string>();
            var end = DateTime.UtcNow.AddSeconds(5);
            // Stops once every prefix has been seen in some line, or after 5 s. Lines printed
            // before the call are not included, so a callback that Session.Call already took is
            // missed.
            while (!prefixes.All(p => lines.Any(l => l.StartsWith(p))) && DateTime.UtcNow < end)
            {
                // Lets the renderer run its queued tasks for up to 50 ms, so that events from
                // socket threads print their callbacks.
                s.Host.Wait(50);
                lines.AddRange(s.Take());
            }
            return lines;
        }

        private static JToken Arg(IEnumerable<string> lines, string callback)
        {
            // Parses the first line printed for that callback and returns its first argument.
            return Session.Json(lines.First(l => l.StartsWith("callback " + callback + " ")), "callback " + callback + " ")[0];
        }

        /// <summary>
        /// A refused connection raises SocketException. Any successful connect means something
        /// still listens on the port.
        /// </summary>
        private static bool Refused(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        [Fact]
        public void WebServerListensReportsRequestsAndClosesItsPort()
        {
            var s = Session.App("webserverapp");
            var port = FreePort();
            // The created callback's first argument holds the server, which the following paths
            // reach as $created.0.server.
            s.Call("ixnevia.web.createWebServer", $"[{port},{F("created")}]");
            s.Call("$created.0.server.onRequest.addListener", $"[{F("request")}]");
            // Listening answers with the URL it serves: the loopback address, the port and a
            // trailing slash.
            var url = (string)Arg(s.Call("$created.0.server.listen", $"[{F("listening")}]"), "listening")["url"];
            Assert.Equal($"http://127.0.0.1:{port}/", url);

            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // UploadString sends a POST by default, with the body and content type that the
                // request event must report.
                client.UploadString(url + "hook?x=1", "{\"a\":1}");
            }
            // The request event comes from the server's thread, so the test waits for it with
            // Until.
            var request = Arg(Until(s, "callback request "), "request");
            Assert.Equal(url + "hook?x=1", (string)request["url"]);
            Assert.Equal("{\"a\":1}", (string)request["content"]);
            Assert.Equal("application/json", (string)request["contentType"]);

            // The same port in the same frame gives the same server: it already listens.
            s.Call("ixnevia.web.createWebServer", $"[{port},{F("again")}]");
            // A new createWebServer call on the same port in the same frame returns the existing
            // server, so listen succeeds and gives the same URL.
            var again = Arg(s.Call("$again.0.server.listen", $"[{F("listening")}]"), "listening");
            Assert.True((bool)again["success"]);
            Assert.Equal(url, (string)again["url"]);

            s.Call("$again.0.server.close");
            // Closing must free the port at once, with no wait.
            Assert.True(Refused(port));

            // A port that is taken fails each listen.
            var taken = new TcpListener(IPAddress.Loopback, port);
            taken.Start();
            s.Call("ixnevia.web.createWebServer", $"[{port},{F("busy")}]");
            Assert.False((bool)Arg(s.Call("$busy.0.server.listen", $"[{F("first")}]"), "first")["success"]);
            // A second listen on the busy port fails as well.
            Assert.False((bool)Arg(s.Call("$busy.0.server.listen", $"[{F("second")}]"), "second")["success"]);
            taken.Stop();
        }

        [Fact]
        public void WebSocketServerServesClientsOfItsServices()
        {
            var s = Session.App("wsserverapp");
            var port = FreePort();
            // The fourth argument stores the created server under the name wss, so the page can
            // reach it as $wss.
            s.Host.Call(s.Frame, "ixnevia.web.createWebSocketServer", "[]", "wss");
            foreach (var name in new[] { "onClientConnected", "onMessage", "onClientDisconnected" })
            {
                s.Call($"$wss.{name}.addListener", $"[{F(name)}]");
            }
            // The server accepts clients on one path for each service name.
            s.Call("$wss.open", $"[{{\"port\":{port},\"services\":[\"chat\",\"news\"]}}]");

            var got = new Dictionary<string, ConcurrentQueue<string>>();
            // Each client connects to its service's path and queues what it receives, keyed by
            // service.
            var clients = new[] { "chat", "news" }.Select(service =>
            {
                var client = new WebSocket($"ws://127.0.0.1:{port}/{service}");
                var queue = got[service] = new ConcurrentQueue<string>();
                client.OnMessage += (sender, e) => queue.Enqueue(e.Data);
                client.Connect();
                return client;
            }).ToArray();
            clients[0].Send("hi from chat");
            var lines = Until(s, "callback onClientConnected ", "callback onMessage ");
            // Both connections raise onClientConnected, and the message reports which service it
            // came from.
            Assert.Equal(2, lines.Count(l => l.StartsWith("callback onClientConnected ")));
            Assert.Contains("callback onMessage [{\"data\":\"hi from chat\",\"from\":\"chat\"}]", lines);

            // A send with no targets goes to every client. The second send, with ["news"], reaches
            // only the news client.
            s.Call("$wss.send", "[\"to all\"]");
            s.Call("$wss.send", "[\"to news\",[\"news\"]]");
            // Messages arrive on the clients' threads, so the test spins until news has 2 and chat
            // has 1.
            Assert.True(SpinWait.SpinUntil(() => got["news"].Count == 2 && got["chat"].Count == 1, 5000));
            Assert.Equal(new[] { "to all", "to news" }, got["news"]);
            Assert.Equal(new[] { "to all" }, got["chat"]);

            // A close from a client reports its service and the reason it gave.
            clients[0].Close(CloseStatusCode.Normal, "bye");
            Assert.Contains("callback onClientDisconnected [{\"from\":\"chat\",\"reason\":\"bye\"}]", Until(s, "callback onClientDisconnected "));

            s.Call("$wss.close");
            // Closing the server closes the remaining news client and frees the port.
            Assert.True(SpinWait.SpinUntil(() => clients[1].ReadyState == WebSocketState.Closed, 5000));
            Assert.True(Refused(port));
        }

        [Fact]
        public void WebSocketServerAnswersOpenAndRaisesOnClosedWhenThePageClosesIt()
        {
            var s = Session.App("wsserveropenapp");
            var port = FreePort();
            s.Host.Call(s.Frame, "ixnevia.web.createWebSocketServer", "[]", "wss");
            s.Call("$wss.onClosed.addListener", $"[{F("closed")}]");

            // The opened callback receives the open result.
            var opened = Arg(s.Call("$wss.open", $"[{{\"port\":{port},\"services\":[\"chat\"]}},{F("opened")}]"), "opened");
            // onClosed fires during the close call itself, so its line is among the lines that
            // call printed.
            var closed = s.Call("$wss.close");

            Assert.True((bool)opened["success"]);
            Assert.Contains(closed, l => l.StartsWith("callback closed "));
        }

        [Fact]
        public void WebSocketConnectsSendsReceivesAndCloses()
        {
            var received = new ConcurrentQueue<string>();
            var peer = StartPeer(received, out var port);
            var s = Session.App("wsclientapp");
            // Connects to the loopback peer's port with no subprotocols.
            s.Call("ixnevia.web.createWebSocket", $"[{{\"port\":{port},\"protocols\":[]}},{F("created")}]");
            foreach (var name in new[] { "onOpen", "onMessage", "onClosed" })
            {
                s.Call($"$created.0.client.{name}.addListener", $"[{F(name)}]");
            }

            // Host.Call leaves the output untaken, so Until below still sees the connected and
            // onOpen lines.
            s.Host.Call(s.Frame, "$created.0.client.connect", $"[{F("connected")}]");
            var lines = Until(s, "callback onOpen ", "callback onMessage ");
            Assert.True((bool)Arg(lines, "connected")["success"]);
            // The peer greets every client as soon as it opens, and the page sees this as a text
            // message.
            Assert.Contains("callback onMessage [{\"data\":\"hello from peer\",\"type\":\"text\"}]", lines);
            Assert.True((bool)Arg(s.Call("$created.0.client.send", $"[\"hi from page\",{F("sent")}]"), "sent")["success"]);
            s.Call("$created.0.client.close");
            // The peer first gets the page's message and then "closed" from the page's close.
            Assert.True(SpinWait.SpinUntil(() => received.Count == 2, 5000));
            Assert.Equal(new[] { "hi from page", "closed" }, received);

            // Closed by the peer.
            s.Host.Call(s.Frame, "$created.0.client.connect", $"[{F("connected")}]");
            Until(s, "callback onOpen ");
            // Stopping the server with CloseStatusCode.Away gives onClosed the code 1001 and the
            // reason.
            peer.Stop(CloseStatusCode.Away, "going away");
            Assert.Equal("{\"code\":1001,\"reason\":\"going away\"}", Arg(Until(s, "callback onClosed "), "onClosed").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void WebSocketSendCutOffByThePeerRaisesOnError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // A small receive window, so that the message can't be buffered whole before the reset.
            listener.Server.ReceiveBufferSize = 4096;
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // A raw peer: it completes the handshake, answers pings, and resets the connection at the first data frame.
            var peer = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var request = new StringBuilder();
                    while (!request.ToString().EndsWith("\r\n\r\n"))
                    {
                        request.Append((char)stream.ReadByte());
                    }
                    // The accept value is the base64 SHA-1 of the client key plus the fixed GUID
                    // that the WebSocket handshake defines.
                    var key = Regex.Match(request.ToString(), "Sec-WebSocket-Key: *(\\S+)").Groups[1].Value;
                    var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                    var head = new byte[2];
                    // Reads two-byte frame heads while the opcode in the low four bits is 9, a
                    // ping. The first frame with any other opcode ends the loop.
                    while (stream.Read(head, 0, 2) == 2 && (head[0] & 15) == 9)
                    {
                        // The rest of the ping is its payload length from the low seven bits,
                        // which assumes short pings, plus the four-byte mask that client frames
                        // carry.
                        var rest = new byte[4 + (head[1] & 127)];
                        for (var read = 0; read < rest.Length; read += stream.Read(rest, read, rest.Length - read)) { }
                        // Answers each ping with an empty pong frame.
                        stream.Write(new byte[] { 0x8A, 0 }, 0, 2);
                    }
                    // Lingering with a zero timeout makes the close that follows reset the
                    // connection instead of shutting it down normally.
                    client.LingerState = new LingerOption(true, 0);
                }
                listener.Stop();
            });
            var s = Session.App("wserrorapp");
            s.Call("ixnevia.web.createWebSocket", $"[{{\"port\":{port},\"protocols\":[]}},{F("created")}]");
            s.Call("$created.0.client.onError.addListener", $"[{F("onError")}]");
            s.Call("$created.0.client.connect", $"[{F("connected")}]");

            // Twelve million characters cannot fit in the small receive window, so the send is
            // still running when the peer resets.
            s.Host.Call(s.Frame, "$created.0.client.send", $"[\"{new string('x', 12000000)}\"]");
            Assert.True(peer.Wait(5000));
            // The interrupted send is reported through onError with this message.
            Assert.Equal("A send has been interrupted.", (string)Arg(Until(s, "callback onError "), "onError")["message"]);
        }

        [Fact]
        public void SendHttpRequestAnswersLoopbackAndRefusesOtherHosts()
        {
            var port = FreePort();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Serves one request: status 201 and a body of the method, the request body and the
            // X-Test header, separated by spaces.
            server.GetContextAsync().ContinueWith(t =>
            {
                var request = t.Result.Request;
                var body = Encoding.UTF8.GetBytes(request.HttpMethod + " " + new StreamReader(request.InputStream).ReadToEnd() + " " + request.Headers["X-Test"]);
                t.Result.Response.StatusCode = 201;
                t.Result.Response.OutputStream.Write(body, 0, body.Length);
                t.Result.Response.Close();
            });
            var s = Session.App("httpapp");

            // The arguments are URL, method, a list of key/value headers, body and callback.
            s.Host.Call(s.Frame, "ixnevia.web.sendHttpRequest", $"[\"http://127.0.0.1:{port}/api\",\"POST\",[{{\"key\":\"X-Test\",\"value\":\"yes\"}}],\"payload\",{F("answer")}]");
            var answer = Arg(Until(s, "callback answer "), "answer");
            server.Close();
            Assert.Equal(201, (int)answer["statusCode"]);
            Assert.Equal("POST payload yes", (string)answer["data"]);

            // A response that can't be read is reported too.
            server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            server.GetContextAsync().ContinueWith(t =>
            {
                // A charset the client cannot decode makes the response unreadable, and that is
                // reported with success false.
                t.Result.Response.ContentType = "text/plain; charset=bogus";
                t.Result.Response.OutputStream.Write(new byte[] { 65 }, 0, 1);
                t.Result.Response.Close();
            });
            s.Host.Call(s.Frame, "ixnevia.web.sendHttpRequest", $"[\"http://127.0.0.1:{port}/\",\"GET\",[],\"\",{F("unreadable")}]");
            var unreadable = Arg(Until(s, "callback unreadable "), "unreadable");
            server.Close();
            Assert.False((bool)unreadable["success"]);

            // Refused at once, before any request.
            var remote = s.Call("ixnevia.web.sendHttpRequest", $"[\"http://example.invalid/\",\"GET\",[],\"\",{F("remote")}]");
            Assert.Equal("only localhost/127.0.0.1 is supported", (string)Arg(remote, "remote")["error"]);
        }

        [Fact]
        public void ReleasingTheContextDisposesItsWebObjects()
        {
            var received = new ConcurrentQueue<string>();
            var peer = StartPeer(received, out var peerPort);
            int webPort = FreePort(), wssPort = FreePort();
            // Accepts connections but never answers, so the request below stays pending.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var s = Session.App("webreleaseapp");
            // A request still waiting for its answer goes with the context too.
            s.Call("ixnevia.web.sendHttpRequest", $"[\"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/\",\"GET\",[],\"\",{F("pending")}]");
            s.Call("ixnevia.web.createWebServer", $"[{webPort},{F("server")}]");
            s.Call("$server.0.server.listen");
            s.Host.Call(s.Frame, "ixnevia.web.createWebSocketServer", "[]", "wss");
            s.Call("$wss.open", $"[{{\"port\":{wssPort},\"services\":[\"s\"]}}]");
            s.Call("ixnevia.web.createWebSocket", $"[{{\"port\":{peerPort},\"protocols\":[]}},{F("socket")}]");
            s.Call("$socket.0.client.connect", $"[{F("connected")}]");
            var client = new WebSocket($"ws://127.0.0.1:{wssPort}/s");
            client.Connect();
            // The web server is listening before the release.
            Assert.False(Refused(webPort));

            // Releasing the frame must close the web server at once, close the WebSocket server's
            // client and close the client socket to the peer, which the peer sees as "closed".
            s.Host.Release(s.Frame);
            Assert.True(Refused(webPort));
            Assert.True(SpinWait.SpinUntil(() => client.ReadyState == WebSocketState.Closed && received.Contains("closed"), 5000));
            peer.Stop();
            silent.Stop();
        }

        [Theory]
        [InlineData("ixnevia.web.createWebServer", "[\"80\",{\"$fn\":\"cb\"}]", "Expected (int port, function callback)")]
        [InlineData("ixnevia.web.createWebSocket", "[80,{\"$fn\":\"cb\"}]", "Expected (WebSocketConnectionParams options function callback)")]
        [InlineData("ixnevia.web.createWebSocket", "[{\"port\":80,\"protocols\":\"chat\"},{\"$fn\":\"cb\"}]", "expected 'protocols' to be array of strings")]
        [InlineData("ixnevia.web.createWebSocketServer", "[80]", "Expected (CreateWebSocketServerOptions? options)")]
        [InlineData("ixnevia.web.sendHttpRequest", "[\"http://127.0.0.1:1/\",\"FETCH\",[],\"\",{\"$fn\":\"cb\"}]", "invalid 'method' parameter")]
        [InlineData("ixnevia.web.sendHttpRequest", "[\"http://127.0.0.1:1/\",\"GET\",[],\"\",5]", "invalid callback parameter")]
        [InlineData("$wss.open", "[{\"port\":80}]", "expected 'services' to be array of strings")]
        [InlineData("$wss.send", "[\"x\"]", "server is not running")]
        [InlineData("$wss.send", "[42]", "invalid argument, Expected (string message, string?[] targetOrigins)")]
        [InlineData("$c.0.client.connect", "[]", "invalid argument, Expected 1 callback argument")]
        [InlineData("$c.0.client.send", "[7]", "invalid argument, Expected (string message, function callback)")]
        public void WebArgumentErrorsReachThePage(string path, string args, string error)
        {
            // Creates $wss, not yet opened, and $c, a client that has not connected, so the paths
            // in the data rows exist. For example, "$wss.send" fails with "server is not running".
            var s = Session.App("webargsapp");
            s.Host.Call(s.Frame, "ixnevia.web.createWebSocketServer", "[]", "wss");
            s.Call("ixnevia.web.createWebSocket", $"[{{\"port\":1,\"protocols\":[]}},{F("c")}]");

            // Each bad call must print exactly one line, an uncaught Error carrying the expected
            // message.
            Assert.Equal(new[] { "exception Uncaught Error: " + error }, s.Call(path, args));
        }
    }
}
